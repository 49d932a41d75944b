/*
 * The start: does the host's part. It builds a world with a local player holding a lit torch and
 * carrying fuel, loads the mod from its assembly as the host does, opens the main menu, runs
 * frames and prints the torch's wear and TorchOff cvar as they change, then runs "iw_perf 2".
 */
using System;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            World world = GameHost.StartWorld();
            ItemClass torch = ItemClass.Register(new ItemClass(), "meleeToolTorch");
            torch.Properties.SetValue("LightDrainPerTick", "10");
            torch.Properties.SetValue("LightDrainInterval", "1");
            torch.Properties.SetValue("LightFuelItem", "resourceCloth");
            torch.Properties.SetValue("DegradationMax", "60,60,60,60,60,60");
            torch.Init();
            ItemClass cloth = ItemClass.Register(new ItemClass(), "resourceCloth");

            EntityPlayerLocal player = GameHost.SpawnPlayer<EntityPlayerLocal>(world, 171);
            player.inventory.SetItem(0, new ItemStack(new ItemValue(torch.Id) { Quality = 3, Activated = true }, 1));
            player.inventory.SetItem(1, new ItemStack(new ItemValue(cloth.Id), 1));
            player.inventory.SetHoldingItemIdx(0);
            player.inventory.SetHeldModel(BuildTorchModel());

            GameHost.LoadMod(typeof(ItemWear.Zipp0osItemWear).Assembly);
            new XUiC_MainMenu().OnOpen();

            string last = null;
            for (int frame = 0; frame < 20 * 30; frame++)
            {
                GameHost.Frame();
                ItemValue held = player.inventory.holdingItemItemValue;
                string now = $"wear {held.UseTimes:0}/{held.MaxUseTimes}, TorchOff {player.GetCVar("TorchOff"):0}, cloth {player.inventory.GetItemCount(new ItemValue(cloth.Id))}";
                if (now != last)
                {
                    Console.WriteLine($"t={Time.time:0.0}s {now}");
                    last = now;
                }
            }

            GameHost.RunConsoleCommand("iw_perf 2");
            GameHost.RunSeconds(4f);
        }

        /// <summary>A held torch model: a mesh with a light source and a flame particle.</summary>
        private static Transform BuildTorchModel()
        {
            GameObject root = new GameObject("meleeToolTorch");
            GameObject lightSource = new GameObject("lightSource");
            lightSource.transform.SetParent(root.transform);
            lightSource.AddComponent<Light>();
            GameObject flames = new GameObject("Flames");
            flames.transform.SetParent(root.transform);
            flames.AddComponent<ParticleSystem>().Play();
            return root.transform;
        }
    }
}
