/*
 * Placed fuel lights: placing a light while holding its item keeps the item's
 * wear and quality in a tile entity that burns down over game ticks and survives save, read and
 * network sync; an empty placed light goes dark and stays dark (lantern switched off, torch or
 * candle swapped); unloading the world forgets every placed and held light. Plus the rules they
 * rest on: item wear to burn seconds and back, tier max by quality, what each kind becomes when
 * spent.
 */
using System;
using System.IO;
using ItemWearSystem;
using UnityEngine;
using Xunit;
using static ItemWear.Tests.TestHost;

namespace ItemWear.Tests
{
    public class PlacedLightTests
    {
        /// <summary>Registers a light block whose model has a MainLight (LightLOD and Light) and a flame.</summary>
        private static Block LightBlock(Type kind, string name)
        {
            Block block = Block.Register((Block)Activator.CreateInstance(kind), name);
            block.ModelFactory = _ => TestHost.LitBlockModel(name);
            return block;
        }

        /// <summary>The held torch a wall torch stands for: one use a second, 60 to 240 uses by tier.</summary>
        private static ItemClass Torch()
        {
            return TestHost.Item("meleeToolTorch", "DegradationMax", "60,90,120,150,180,240", "LightDrainPerTick", "1", "LightDrainInterval", "1");
        }

        /// <summary>A placed-light block with its own block item; it burns 20 s, one use a second.</summary>
        private static Block FuelBlock(Type kind, string name)
        {
            Block block = LightBlock(kind, name);
            block.Properties.SetValue("DegradationMax", "20");
            block.Properties.SetValue("LightDrainPerTick", "1");
            block.Properties.SetValue("LightDrainInterval", "1");
            ItemClass.Register(new ItemClassBlock(), name);
            return block;
        }

        /// <summary>Places the block for the entity as the host does when it clicks.</summary>
        private static BlockValue Place(EntityAlive ea, Block block, Vector3i pos, byte rotation = 0, byte meta = 0)
        {
            BlockValue bv = new BlockValue((uint)block.blockID) { rotation = rotation, meta = meta };
            block.PlaceBlock(ea.world, new BlockPlacement.Result(pos, bv), ea);
            return ea.world.GetBlock(pos);
        }

        /// <summary>The LightLOD of the block model at a cell of the current world.</summary>
        private static LightLOD Lod(Vector3i pos)
        {
            return GameManager.Instance.World.GetChunkFromWorldPos(pos).GetBlockEntity(pos).transform.GetComponentInChildren<LightLOD>(true);
        }

        [Fact]
        public void PlacedTorchKeepsItemWearAndBurnsDownOverGameTicks()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            Block wallTorch = LightBlock(typeof(BlockTorchHeatMap), "wallTorchLightPlayer");
            Block holder = LightBlock(typeof(Block), "torchHolderWood");
            TestHost.Hold(player, Torch(), quality: 3).UseTimes = 30f;

            Place(player, wallTorch, new Vector3i(21, 5, 37));
            Place(player, holder, new Vector3i(22, 5, 37));

            TileEntityPlacedFuelLight te = Te(new Vector3i(21, 5, 37));
            Assert.Equal(0.25f, te.WearFraction, 3);
            Assert.Equal(3, te.PlacedQuality);
            Assert.Equal(90f, te.RemainingSeconds, 2);
            Assert.Null(Te(new Vector3i(22, 5, 37)));

            GameHost.RunSeconds(10f);
            Assert.Equal(80f, te.RemainingSeconds, 1);
            Assert.Equal(1f / 3f, te.WearFraction, 2);
        }

        [Theory]
        [InlineData(3, 30f, 120, 90f, false)]
        [InlineData(0, 0f, 60, 60f, false)]
        [InlineData(9, 0f, 240, 240f, false)]
        [InlineData(3, 119.995f, 120, 0f, true)]
        public void PlacedFuelFollowsItemWearAndQualityTier(int quality, float useTimes, int tierMax, float seconds, bool depleted)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            Block wallTorch = LightBlock(typeof(BlockTorchHeatMap), "wallTorchLightPlayer");
            TestHost.Hold(player, Torch(), quality: quality).UseTimes = useTimes;

            Place(player, wallTorch, new Vector3i(3, 9, 4));

            TileEntityPlacedFuelLight te = Te(new Vector3i(3, 9, 4));
            Assert.Equal(tierMax, te.MaxUseTimes);
            Assert.Equal(tierMax, te.FullBurnDuration, 2);
            Assert.Equal(seconds, te.RemainingSeconds, 2);
            Assert.Equal(depleted, te.BatteryDepleted);
            Assert.Equal(depleted ? 1f : useTimes / tierMax, te.WearFraction, 3);
        }

        [Fact]
        public void PlacedFuelReadsBackFromSaveAndFromAClientPackageForAMissingTileEntity()
        {
            Vector3i cell = new Vector3i(40, 7, 8);
            Vector3i spentCell = new Vector3i(41, 7, 8);
            EntityPlayerLocal player = TestHost.NewPlayer();
            Block wallTorch = LightBlock(typeof(BlockTorchHeatMap), "wallTorchLightPlayer");
            Block lantern = FuelBlock(typeof(BlockLight), "lanternOldPlayer");
            TestHost.Hold(player, ItemClass.GetItemClass("lanternOldPlayer")).UseTimes = 20f;
            BlockValue spent = Place(player, lantern, spentCell, meta: 2);
            TestHost.Hold(player, Torch(), quality: 4).UseTimes = 75f;
            BlockValue bv = Place(player, wallTorch, cell);
            GameHost.RunSeconds(3f);
            TileEntityPlacedFuelLight saved = Te(cell);
            MemoryStream save = new MemoryStream();
            player.world.GetChunkFromWorldPos(cell).WriteTileEntities(new BinaryWriter(save));
            NetPackageTileEntity package = new NetPackageTileEntity(saved, (int)bv.type);

            // A new world holds the block but not its tile entity.
            World world = TestHost.NewWorld();
            world.SetBlockRPC(cell, bv);
            package.ProcessPackage(world, GameManager.Instance);
            TileEntityPlacedFuelLight synced = Te(cell);
            save.Position = 0;
            world.GetChunkFromWorldPos(cell).ReadTileEntities(new BinaryReader(save));
            TileEntityPlacedFuelLight loaded = Te(cell);

            foreach (TileEntityPlacedFuelLight te in new[] { synced, loaded })
            {
                Assert.Equal(saved.RemainingSeconds, te.RemainingSeconds);
                Assert.Equal(saved.FullBurnDuration, te.FullBurnDuration);
                Assert.Equal(saved.MaxUseTimes, te.MaxUseTimes);
                Assert.Equal(4, te.PlacedQuality);
                Assert.False(te.BatteryDepleted);
            }
            Assert.Equal(saved.LastTickTime, loaded.LastTickTime);
            Assert.Equal(cell, loaded.ToWorldPos());

            // The spent lantern's tile entity was read before its block was set: once the player
            // is back and frames run, it stays in place, off.
            world.SetBlockRPC(spentCell, spent);
            GameHost.SpawnPlayer<EntityPlayerLocal>(world, player.entityId);
            GameHost.Frame();
            Assert.Equal(spent.type, world.GetBlock(spentCell).type);
            Assert.Equal(0, world.GetBlock(spentCell).meta & 2);
            Assert.True(Te(spentCell).BatteryDepleted);
        }

        [Fact]
        public void BurntOutLanternStaysDarkAndTorchIsSwappedForItsUnlitBlock()
        {
            Vector3i lanternCell = new Vector3i(50, 4, 50);
            Vector3i torchCell = new Vector3i(52, 4, 50);
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            Block.Register(new Block(), "unlitStick");
            Block lantern = FuelBlock(typeof(BlockParticle), "lanternOldPlayer");
            BlockTorchHeatMap wallTorch = (BlockTorchHeatMap)LightBlock(typeof(BlockTorchHeatMap), "wallTorchLightPlayer");
            TestHost.Hold(player, ItemClass.GetItemClass("lanternOldPlayer")).UseTimes = 15f;
            Place(player, lantern, lanternCell);
            TestHost.Hold(player, Torch()).UseTimes = 55f;
            Place(player, wallTorch, torchCell);

            for (int i = 0; i < 200 && !(Te(lanternCell).BatteryDepleted && Te(torchCell).BatteryDepleted); i++)
            {
                GameHost.Frame();
            }
            BlockTorchHeatMap.HeatTicks.Remove(torchCell);
            wallTorch.UpdateTick(world, torchCell, world.GetBlock(torchCell), false, 0UL, new GameRandom());
            Assert.False(BlockTorchHeatMap.HeatTicks.ContainsKey(torchCell));

            GameHost.Frame();

            Assert.Equal("unlitStick", world.GetBlock(torchCell).Block.GetBlockName());
            Assert.Null(Te(torchCell));
            BlockValue dark = world.GetBlock(lanternCell);
            Assert.Equal(lantern.blockID, (int)dark.type);
            LightLOD lod = Lod(lanternCell);
            lod.SwitchOnOff(true, true);
            Assert.False(lod.bSwitchedOn || lod.GetLight().enabled);
            // The host's LOD turns itself back on, as it does from a lit block state.
            lod.bSwitchedOn = true;
            lod.enabled = true;
            lod.FrameUpdate(Vector3.zero);
            Assert.False(lod.GetLight().enabled);
            GameManager.Instance.BlockParticleEffects.Remove(lanternCell);
            ((BlockParticle)lantern).checkParticles(world, lanternCell, dark);
            Assert.DoesNotContain(lanternCell, GameManager.Instance.BlockParticleEffects);

            world.GetChunkFromWorldPos(lanternCell).RebuildBlockEntity(lanternCell, dark);
            Transform model = world.GetChunkFromWorldPos(lanternCell).GetBlockEntity(lanternCell).transform;
            Lod(lanternCell).FrameUpdate(Vector3.zero);
            Assert.False(model.GetComponentInChildren<Light>(true).enabled);
            Assert.False(model.GetComponentInChildren<ParticleSystem>(true).isPlaying);
            Assert.DoesNotContain(lanternCell, GameManager.Instance.BlockParticleEffects);
        }

        [Theory]
        [InlineData(typeof(BlockLight), "lanternOldPlayer", "lanternOldPlayer", false)]
        [InlineData(typeof(BlockTorchHeatMap), "wallTorchLightPlayer", "unlitStick", false)]
        [InlineData(typeof(BlockTorchHeatMap), "candleWallLightPlayer", null, false)]
        [InlineData(typeof(BlockTorchHeatMap), "wallTorchLightPlayer", "unlitStick", true)]
        public void SpentLightPlacedGoesDarkByKind(Type kind, string name, string becomes, bool dedicatedServer)
        {
            Vector3i cell = new Vector3i(9, 3, 12);
            World world = TestHost.NewWorld();
            EntityPlayer player = dedicatedServer ? TestHost.NewRemotePlayer() : GameHost.SpawnPlayer<EntityPlayerLocal>(world, 800);
            Block.Register(new Block(), "unlitStick");
            Block block = FuelBlock(kind, name);
            block.DowngradeBlock = new BlockValue((uint)Block.Register(new Block(), "candleStub").blockID);
            ItemValue spent = new ItemValue(ItemClass.GetItemClass(name).Id) { UseTimes = 20f };
            player.inventory.SetItem(0, new ItemStack(spent, 1));
            player.inventory.SetHoldingItemIdx(0);
            Place(player, block, cell, rotation: 3, meta: 2);

            GameManager.IsDedicatedServer = dedicatedServer;
            try
            {
                GameHost.Frame();
            }
            finally
            {
                GameManager.IsDedicatedServer = false;
            }

            BlockValue now = world.GetBlock(cell);
            Assert.Equal(becomes, now.Block?.GetBlockName());
            if (becomes == name)
            {
                Assert.Equal(0, now.meta & 2);
                Assert.True(Te(cell).BatteryDepleted);
            }
            else
            {
                Assert.Null(Te(cell));
                Assert.Equal(becomes == null ? 0 : 3, now.rotation);
            }
        }

        [Fact]
        public void UnloadWorldForgetsPlacedLightsStashesAndHeldLightState()
        {
            Vector3i queued = new Vector3i(60, 2, 60);
            Vector3i stashed = new Vector3i(62, 2, 60);
            Vector3i darkened = new Vector3i(64, 2, 60);
            World world = TestHost.NewWorld();
            EntityPlayerLocal player = GameHost.SpawnPlayer<EntityPlayerLocal>(world, 900);
            ItemClass torch = Torch();
            Block wallTorch = LightBlock(typeof(BlockTorchHeatMap), "wallTorchLightPlayer");
            Block lantern = FuelBlock(typeof(BlockLight), "lanternOldPlayer");
            ItemClass lanternItem = ItemClass.GetItemClass("lanternOldPlayer");
            // World 1: a held torch burns, a spent torch waits for its swap, a broken lantern's
            // wear is stashed and a spent lantern is dark.
            ItemValue held = TestHost.Hold(player, torch);
            GameHost.Frame();
            held.UseTimes = 60f;
            Place(player, wallTorch, queued);
            TestHost.Hold(player, lanternItem).UseTimes = 10f;
            Place(player, lantern, stashed);
            world.SetBlockRPC(stashed, BlockValue.Air);
            TestHost.Hold(player, lanternItem).UseTimes = 20f;
            Place(player, lantern, darkened);

            // World 2, 30 s later, same cells and same player id: nothing of world 1 acts.
            world = TestHost.NewWorld();
            GameHost.RunSeconds(30f);
            player = GameHost.SpawnPlayer<EntityPlayerLocal>(world, 900);
            world.SetBlockRPC(darkened, new BlockValue((uint)lantern.blockID));
            Lod(darkened).SetBlockEntityData(world.GetChunkFromWorldPos(darkened).GetBlockEntity(darkened));
            Lod(darkened).SwitchOnOff(true, true);
            Assert.True(Lod(darkened).GetLight().enabled);
            world.SetBlockRPC(stashed, new BlockValue((uint)lantern.blockID));
            GameManager.Instance.PickupBlockServer(stashed, world.GetBlock(stashed), 900, null);
            Assert.Equal(lanternItem.Id, player.bag.ItemGrid[0].itemValue.type);
            Assert.Equal(0f, player.bag.ItemGrid[0].itemValue.UseTimes);
            held = TestHost.Hold(player, torch);
            Place(player, wallTorch, queued);
            int toolbeltEvents = player.inventory.ToolbeltChangedCount;

            GameHost.Frame();

            Assert.Equal(wallTorch.blockID, (int)world.GetBlock(queued).type);
            // One drain interval on the first frame, not the ten an old drain time would give,
            // and the toolbelt hears of it as it did of world 1's same first step.
            Assert.Equal(1f, held.UseTimes);
            Assert.Equal(toolbeltEvents + 1, player.inventory.ToolbeltChangedCount);
        }
    }
}
