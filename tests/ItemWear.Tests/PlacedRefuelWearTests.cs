/*
 * Placed fuel lights as a player meets them: an empty lantern offers refuel and take,
 * refuels from carried fuel or says what it needs; a partly burnt light that is picked up,
 * destroyed or harvested gives back an item with its remaining wear and quality; looking at a
 * placed light adds its fuel or battery status to the host's prompt. Each test starts from
 * InitMod (TestHost), places the light with Block.PlaceBlock while holding its item and lets the
 * host's frames burn it.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ItemWearSystem;
using UnityEngine;
using Xunit;
using static ItemWear.Tests.TestHost;

namespace ItemWear.Tests
{
    /// <summary>
    /// Each test places a light built by this class's LightBlock with some uses spent, lets frames
    /// burn it, then acts as a player would (block commands, pickup, damage, harvest, looking) and
    /// checks the tile entity, block state and items given back.
    /// </summary>
    public class PlacedRefuelWearTests
    {
        /// <summary>
        /// Shared by every test and never reset, so each block and fuel item registered through it
        /// gets a name no earlier test used; registrations are global.
        /// </summary>
        private static int next;

        /// <summary>Registers a block of a light kind with properties, a lit model and its own item.</summary>
        private static T LightBlock<T>(string kind, params string[] keyValues) where T : Block, new()
        {
            // Prefix increment: the first block is named kind + "Refuel1".
            T block = Block.Register(new T(), kind + "Refuel" + ++next);
            // Reads keyValues as key, value pairs; an odd last key has no value and the i + 1
            // bound skips it.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                block.Properties.SetValue(keyValues[i], keyValues[i + 1]);
            }
            // LitBlockModel gives the model the MainLight child that MainLight() reads.
            block.ModelFactory = _ => TestHost.LitBlockModel(block.blockName);
            // The item shares the block's name, which Place uses to find it.
            ItemClass.Register(new ItemClassBlock(), block.blockName);
            return block;
        }

        /// <summary>Holds the block's item with some uses spent and places the block with it.</summary>
        private static BlockValue Place(EntityPlayerLocal player, Block block, Vector3i pos, float useTimes, int quality = 1)
        {
            ItemValue iv = TestHost.Hold(player, ItemClass.GetItemClass(block.blockName), false, quality);
            // Set after Hold and before placing, so the tile entity starts from these spent uses.
            iv.UseTimes = useTimes;
            block.PlaceBlock(player.world, new BlockPlacement.Result(pos, new BlockValue((uint)block.blockID)), player);
            return player.world.GetBlock(pos);
        }

        /// <summary>The light of the block model now standing at a cell.</summary>
        private static Light MainLight(Vector3i pos)
        {
            // Reads whatever model stands at the cell now, so it still works after a model
            // rebuild.
            BlockEntityData bed = GameManager.Instance.World.GetChunkFromWorldPos(pos).GetBlockEntity(pos);
            return bed.transform.Find("MainLight").GetComponent<Light>();
        }

        [Fact]
        public void EmptyLanternOffersRefuelAndTakeAndRefuelsOnlyFromCarriedFuel()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            ItemClass oil = TestHost.Item("lampOil" + ++next);
            Localization.Entries[oil.Name] = "Lamp oil";
            // Max 60 at 10 uses a tick; placed with 54 spent, 6 are left and the first tick
            // empties it.
            BlockLight lantern = LightBlock<BlockLight>("lanternOld", "DegradationMax", "60", "LightDrainPerTick", "10", "LightFuelItem", oil.Name);
            Vector3i pos = new Vector3i(5, 10, 5);
            Place(player, lantern, pos, 54f);
            GameHost.RunSeconds(2f);

            BlockValue bv = world.GetBlock(pos);
            Assert.True(Te(pos).BatteryDepleted);
            Assert.False(MainLight(pos).enabled);
            Assert.True(lantern.HasBlockActivationCommands(world, bv, pos, player));
            // The empty lantern offers "refuel" and "take", in this order.
            Assert.Equal(new[] { "refuel", "take" }, lantern.GetBlockActivationCommands(world, bv, pos, player).Select(c => c.text));

            // With no oil carried, refuel still returns true but only names the fuel by its
            // localized name and leaves the lantern dark.
            Assert.True(lantern.OnBlockActivated("refuel", world, pos, bv, player));
            Assert.Equal("Need Lamp oil.", GameManager.Instance.Tooltips.Last());
            Assert.True(Te(pos).BatteryDepleted);
            Assert.False(MainLight(pos).enabled);

            // One oil in any bag slot is enough; it is used up and the burn restarts full: 60 uses
            // at 10 a tick is 6 ticks, expected as 6 s.
            player.bag.SetSlot(3, new ItemStack(new ItemValue(oil.Id), 1));
            Assert.True(lantern.OnBlockActivated("refuel", world, pos, world.GetBlock(pos), player));
            Assert.Equal("Refueled.", GameManager.Instance.Tooltips.Last());
            Assert.Equal(0, player.bag.GetItemCount(new ItemValue(oil.Id)));
            Assert.False(Te(pos).BatteryDepleted);
            Assert.Equal(6f, Te(pos).RemainingSeconds, 3);
            // Bit 2 of meta is set again, the bit dark placed lights have cleared; the light
            // itself turns on over the following frames.
            Assert.NotEqual(0, world.GetBlock(pos).meta & 2);
            GameHost.RunSeconds(1f);
            Assert.True(MainLight(pos).enabled);
            // A lit lantern offers no commands.
            Assert.False(lantern.HasBlockActivationCommands(world, world.GetBlock(pos), pos, player));
        }

        [Fact]
        public void EmptyBatteryLanternWithoutBatteryAsksForOneAndTakePicksItUpSpent()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            // Tier maxima by quality; quality 3 gives 300, so placing with 300 spent leaves it
            // empty. With no LightFuelItem, the default activation asks for a battery.
            BlockLight lantern = LightBlock<BlockLight>("lanternBattery", "DegradationMax", "100,200,300");
            Vector3i pos = new Vector3i(3, 8, 40);
            BlockValue bv = Place(player, lantern, pos, 300f, quality: 3);
            GameHost.Frame();

            Assert.True(lantern.OnBlockActivated(world, pos, bv, player));
            Assert.Equal("Need a battery.", GameManager.Instance.Tooltips.Last());
            Assert.False(MainLight(pos).enabled);

            // Take removes block and tile entity and gives back the lantern item with its quality
            // and all 300 uses spent, not a fresh one.
            Assert.True(lantern.OnBlockActivated("take", world, pos, world.GetBlock(pos), player));
            Assert.True(world.GetBlock(pos).isair);
            Assert.Null(Te(pos));
            ItemValue taken = player.bag.ItemGrid.Single(s => !s.IsEmpty()).itemValue;
            Assert.Equal(lantern.blockName, taken.ItemClass.Name);
            Assert.Equal(3, taken.Quality);
            Assert.Equal(300f, taken.UseTimes);
        }

        [Theory]
        [InlineData("wallTorchLightPlayer", true)]
        [InlineData("candleTableLightPlayer", false)]
        public void PickingUpAPartlyBurntLightGivesItsRemainingWearAndQuality(string kind, bool torch)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            string[] burn = { "DegradationMax", "100,200,300", "LightDrainPerTick", "10" };
            // The held torch item gets the same burn values, so both it and the block read quality
            // 3 as 300.
            TestHost.Item("meleeToolTorch", burn);
            Block block = torch ? LightBlock<BlockTorch>(kind, burn) : LightBlock<Block>(kind, burn);
            Vector3i pos = new Vector3i(20, 12, -7);
            Place(player, block, pos, 75f, quality: 3);
            // 300 − 75 = 225 uses left at 10 a tick is 22.5 ticks, expected as 22.5 s.
            Assert.Equal(22.5f, Te(pos).RemainingSeconds, 3);
            GameHost.RunSeconds(3f);
            // Wear starts at 75/300 = 0.25; three seconds add about 30 uses, so it passes 0.3,
            // showing the burn was counted before pickup.
            float wear = Te(pos).WearFraction;

            // The pickup turns the live wear fraction back into uses against the tier max: wear ×
            // 300.
            GameManager.Instance.PickupBlockServer(pos, world.GetBlock(pos), player.entityId, null);

            ItemValue taken = player.bag.ItemGrid.Single(s => !s.IsEmpty()).itemValue;
            Assert.Equal(block.blockName, taken.ItemClass.Name);
            Assert.Equal(3, taken.Quality);
            Assert.True(wear > 0.3f);
            Assert.Equal(wear * 300f, taken.UseTimes, 3);
            Assert.True(world.GetBlock(pos).isair);
            Assert.Null(Te(pos));
        }

        [Fact]
        public void DestroyingAPartlyBurntTorchDropsItWithItsWearAndLaterDropsStayAsTheyWere()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            string[] burn = { "DegradationMax", "100,200,300", "LightDrainPerTick", "10" };
            TestHost.Item("meleeToolTorch", burn);
            BlockTorch torch = LightBlock<BlockTorch>("wallTorchLightPlayer", burn);
            Vector3i pos = new Vector3i(-4, 6, 9);
            // Quality 2 gives a 200 max.
            Place(player, torch, pos, 50f, quality: 2);
            GameHost.RunSeconds(2f);
            float wear = Te(pos).WearFraction;
            BlockValueRef hit = new BlockValueRef(pos);

            // 40 damage leaves the torch standing: no drop, tile entity still there.
            torch.OnBlockDamaged(world, pos, world.GetBlock(pos), 40, player.entityId, hit);
            Assert.Empty(GameManager.Instance.DroppedItems);
            Assert.NotNull(Te(pos));

            // Damage that breaks it drops one item carrying quality 2 and wear × 200 uses, and
            // removes block and tile entity.
            torch.OnBlockDamaged(world, pos, world.GetBlock(pos), 100, player.entityId, hit);
            ItemValue dropped = Assert.Single(GameManager.Instance.DroppedItems).itemValue;
            Assert.Equal(torch.blockName, dropped.ItemClass.Name);
            Assert.Equal(2, dropped.Quality);
            Assert.Equal(wear * 200f, dropped.UseTimes, 3);
            Assert.True(world.GetBlock(pos).isair);
            Assert.Null(Te(pos));

            // A later drop of a fresh torch item at the same cell keeps 0 uses: the broken torch's
            // wear goes to its own drop only.
            ItemValue fresh = ItemClass.GetItem(torch.blockName);
            GameManager.Instance.ItemDropServer(new ItemStack(fresh, 1), pos.ToVector3(), Vector3.zero, player.entityId, 60f, false);
            Assert.Equal(0f, fresh.UseTimes);
        }

        [Fact]
        public void HarvestAfterTheTorchIsGoneTakesItsStashedWearOnceAndOnlyForTheTorchItem()
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            World world = player.world;
            string[] burn = { "DegradationMax", "100,200,300", "LightDrainPerTick", "10" };
            // The harvest rewards the held torch item, not the block's own item.
            ItemClass heldTorch = TestHost.Item("meleeToolTorch", burn);
            BlockTorch torch = LightBlock<BlockTorch>("wallTorchLightPlayer", burn);
            ItemClass candleItem = ItemClass.GetItemClass(LightBlock<Block>("candleWallLightPlayer", burn).blockName);
            Vector3i pos = new Vector3i(7, 7, 7);
            BlockValue bv = Place(player, torch, pos, 100f, quality: 2);
            GameHost.RunSeconds(2f);
            float wear = Te(pos).WearFraction;
            // Setting air directly removes block and tile entity with no drop; the wear is kept
            // aside for the harvest below.
            world.SetBlockRPC(pos, BlockValue.Air);
            Assert.Null(Te(pos));

            // The attack details describe a killing hit on the torch's cell with the torch's block
            // value.
            ItemActionData action = new ItemActionData { holder = player };
            action.attackDetails.bKilled = true;
            action.attackDetails.bBlockHit = true;
            action.attackDetails.hitRef = new BlockValueRef(pos);
            action.attackDetails.blockBeingDamaged = bv;
            ItemValue candle = new ItemValue(candleItem.Id);
            ItemValue first = new ItemValue(heldTorch.Id) { Quality = 1 };
            ItemValue second = new ItemValue(heldTorch.Id) { Quality = 1 };
            // The candle item comes first and gets nothing; the first torch item takes the stashed
            // wear and quality 2 over its own 1; the second finds the stash already used.
            GameUtils.collectHarvestedItem(action, candle, 1, 1f);
            GameUtils.collectHarvestedItem(action, first, 1, 1f);
            GameUtils.collectHarvestedItem(action, second, 1, 1f);

            Assert.Equal(0f, candle.UseTimes);
            Assert.Equal(wear * 200f, first.UseTimes, 3);
            Assert.Equal(2, first.Quality);
            Assert.Equal(0f, second.UseTimes);
            // All three items still reach the bag, each as its own stack.
            Assert.Equal(3, player.bag.ItemGrid.Count(s => !s.IsEmpty()));
        }

        [Theory]
        [InlineData("lanternOld", "Fuel", "Fuel empty, add Lamp oil (E).")]
        [InlineData("lanternBattery", "Battery", "Battery empty, insert Lamp oil (E).")]
        public void LookingAtAPlacedLightShowsItsFuelAfterTheHostPromptUntilLookingAway(string kind, string label, string emptyText)
        {
            EntityPlayerLocal player = TestHost.NewPlayer();
            ItemClass oil = TestHost.Item("lampOil" + ++next);
            Localization.Entries[oil.Name] = "Lamp oil";
            // Max 600 at 10 a tick is 60 s full; placed with 300 spent it reads 50% and 0:30.
            BlockLight lantern = LightBlock<BlockLight>(kind, "DegradationMax", "600", "LightDrainPerTick", "10", "LightFuelItem", oil.Name);
            Vector3i pos = new Vector3i(30, 9, 30);
            Place(player, lantern, pos, 300f);
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(player);
            XUiC_InteractionPrompt prompt = ui.xui.FindWindowGroupByName(XUiC_InteractionPrompt.ID).GetChildByType<XUiC_InteractionPrompt>();

            player.MoveController.FocusBoxPosition = pos;
            // The host sets its own prompt; the mod appends its status after "  |  ".
            XUiC_InteractionPrompt.SetText(ui, "Use [E]");
            Assert.Equal("Use [E]  |  " + label + " 50% (0:30)", Plain(prompt.Text));
            GameHost.RunSeconds(15f);
            // The ranges allow for frame timing around the 15 s mark.
            Assert.Matches("^Use \\[E\\]  \\|  " + label + " 2[5-6]% \\(0:1[5-6]\\)$", Plain(prompt.Text));

            // Looking at the next cell restores the host's text exactly, with no marker left.
            player.MoveController.FocusBoxPosition = new Vector3i(31, 9, 30);
            GameHost.RunSeconds(1f);
            Assert.Equal("Use [E]", prompt.Text);

            player.MoveController.FocusBoxPosition = pos;
            // 16 s more passes the 30 s that were left, so the empty text replaces the whole
            // prompt; the battery lantern words it "insert" but still names its fuel item.
            GameHost.RunSeconds(16f);
            Assert.Equal(emptyText, Plain(prompt.Text));

            // After the refuel the status shows a full burn less the 1 s that passed.
            player.bag.SetSlot(0, new ItemStack(new ItemValue(oil.Id), 1));
            lantern.OnBlockActivated("refuel", player.world, pos, player.world.GetBlock(pos), player);
            GameHost.RunSeconds(1f);
            Assert.Matches("^Use \\[E\\]  \\|  " + label + " 9[89]% \\((0:59|1:00)\\)$", Plain(prompt.Text));
        }

        /// <summary>Prompt text without the mod's zero-width marker and colour tags.</summary>
        private static string Plain(string text)
        {
            // The hex class is upper case only, so a lower-case colour tag would stay in the text.
            return Regex.Replace(text, "\u200B|\\[[0-9A-F]{6}\\]|\\[-\\]", string.Empty);
        }
    }
}
