/*
 * Test helper: loads the mod once for the whole run, as the host does (companion watch assembly
 * first, then InitMod), and gives each test a fresh world with a local player. The previous world
 * is unloaded through World.UnloadWorld, so the mod's per-world state is cleared between tests.
 */
using System;
using ItemWearSystem;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ItemWear.Tests
{
    internal static class TestHost
    {
        private static bool loaded;
        private static int nextEntityId = 100;

        /// <summary>Unloads the last world, starts a new one and loads the mod on first use.</summary>
        internal static World NewWorld()
        {
            GameManager.Instance?.World?.UnloadWorld(true);
            World world = GameHost.StartWorld();
            if (!loaded)
            {
                // The watch assembly must be loaded before InitMod looks for it.
                _ = typeof(WatchHud.PocketWatchItemWearCallbacks).Assembly;
                GameHost.LoadMod(typeof(Zipp0osItemWear).Assembly);
                loaded = true;
            }
            return world;
        }

        /// <summary>A new world with a local player in it.</summary>
        internal static EntityPlayerLocal NewPlayer()
        {
            return GameHost.SpawnPlayer<EntityPlayerLocal>(NewWorld(), nextEntityId++);
        }

        /// <summary>A remote player in the current world.</summary>
        internal static EntityPlayer NewRemotePlayer()
        {
            return GameHost.SpawnPlayer<EntityPlayer>(GameManager.Instance.World, nextEntityId++);
        }

        /// <summary>Registers an item class under the name with its properties; each call gives a new class id.</summary>
        internal static ItemClass Item(string name, params string[] keyValues)
        {
            ItemClass ic = new ItemClass();
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                ic.Properties.SetValue(keyValues[i], keyValues[i + 1]);
            }
            return ItemClass.Register(ic, name);
        }

        /// <summary>Makes a GameObject under a parent and returns its transform.</summary>
        internal static Transform Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent);
            return go.transform;
        }

        /// <summary>A block model with a LightLOD light named MainLight and a playing flame.</summary>
        internal static Transform LitBlockModel(string name)
        {
            Transform root = new GameObject(name).transform;
            Transform main = Child(root, "MainLight");
            main.gameObject.AddComponent<Light>();
            main.gameObject.AddComponent<LightLOD>();
            Child(root, "Flames").gameObject.AddComponent<ParticleSystem>().Play();
            return root;
        }

        /// <summary>The placed fuel light tile entity at a cell of the current world, or null.</summary>
        internal static TileEntityPlacedFuelLight Te(Vector3i pos)
        {
            return GameManager.Instance.World.GetTileEntity(pos) as TileEntityPlacedFuelLight;
        }

        /// <summary>Puts the item in toolbelt slot 0, holds it and gives it a model with a light and a flame.</summary>
        internal static ItemValue Hold(EntityPlayerLocal player, ItemClass ic, bool activated = true, int quality = 1)
        {
            ItemValue iv = new ItemValue(ic.Id) { Quality = (ushort)quality, Activated = activated };
            player.inventory.SetItem(0, new ItemStack(iv, 1));
            player.inventory.SetHoldingItemIdx(0);
            Transform root = new GameObject(ic.Name).transform;
            Child(root, "lightSource").gameObject.AddComponent<Light>();
            Child(root, "Flames").gameObject.AddComponent<ParticleSystem>().Play();
            player.inventory.SetHeldModel(root);
            return iv;
        }
    }
}
