/*
 * Mod start: InitMod applies every patch class of the mod under its Harmony id, and opening
 * the main menu logs that the mod is loaded.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ItemWear.Tests
{
    public class ModStartTests
    {
        [Fact]
        public void InitModAppliesEveryPatchClassAndMainMenuLogsLoaded()
        {
            TestHost.NewWorld();
            Assembly mod = typeof(Zipp0osItemWear).Assembly;
            var patchClasses = mod.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                .ToHashSet();
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes))
                .Where(p => p.owner == "com.rensavex.itemwear")
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();

            Assert.True(patchClasses.Count > 30);
            Assert.Empty(patchClasses.Except(applied));

            Debug.Lines.Clear();
            new XUiC_MainMenu().OnOpen();
            Assert.Contains("[Rensavex's ItemWear] Mod is loaded.", Debug.Lines);
        }
    }
}
