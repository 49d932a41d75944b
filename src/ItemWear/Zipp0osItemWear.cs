/*
 * Mod entry point: wires the companion watch callbacks, then applies every Harmony patch in this
 * assembly under the id that IwPerf filters on. Any failure is logged and rethrown.
 */
using System;
using UnityEngine;
using HarmonyLib;
using ItemWearSystem;

namespace ItemWear
{
    public class Zipp0osItemWear : IModApi
    {
        public void InitMod(Mod modInstance)
        {
            try
            {
                PocketWatchWearRegistration.Register();
                new Harmony("com.rensavex.itemwear").PatchAll();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Rensavex's ItemWear] InitMod failed: {ex}");
                throw;
            }
        }
    }

    /// <summary>
    /// Logs when the main menu opens; IwPerf leaves this patch out.
    /// </summary>
    [HarmonyPatch(typeof(XUiC_MainMenu), nameof(XUiC_MainMenu.OnOpen))]
    public static class MainMenuPatch
    {
        static void Postfix()
        {
            UnityEngine.Debug.Log("[Rensavex's ItemWear] Mod is loaded.");
        }
    }
}
