/*
 * Connects to the companion watch mod by reflection, and only when an assembly with its name is
 * loaded. Register copies two static methods of HandheldLightDurabilityPatch into static delegate
 * fields on the watch mod's callbacks type, so the watch can ask whether the held light is
 * depleted and can apply battery visuals. TryResetWatchLcdHudEmissionAccentState calls a reset
 * method on the watch side and does nothing when that mod is absent. Failures only log warnings.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ItemWear
{
    internal static class PocketWatchWearRegistration
    {
        private const string PocketWatchAssemblyName = "PocketWatch";
        private const string CallbacksTypeName = "WatchHud.PocketWatchItemWearCallbacks";
        private const string LcdAccentTypeName = "WatchHud.PocketWatchLcdHudMaterialAccent";

        /// <summary>
        /// Cached after the first successful lookup. While the watch mod is missing it stays null,
        /// and the lookup repeats on every call.
        /// </summary>
        private static MethodInfo _resetLcdAccentMethod;

        internal static void Register()
        {
            try
            {
                Type callbacksType = ResolvePocketWatchType(CallbacksTypeName);
                if (callbacksType == null)
                {
                    // No watch mod is loaded, so there is nothing to wire and nothing is logged.
                    return;
                }

                MethodInfo depleted = typeof(ItemWearSystem.HandheldLightDurabilityPatch).GetMethod(
                    "IsHeldLightDepleted",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo batteryVisuals = typeof(ItemWearSystem.HandheldLightDurabilityPatch).GetMethod(
                    "ApplyWatchBatteryVisualsForHeldRoot",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

                // The || short-circuits, so if the first field cannot be set, the second is not
                // tried.
                if (!TryAssignDelegate(callbacksType, "IsHeldLightDepleted", depleted)
                    || !TryAssignDelegate(callbacksType, "ApplyWatchBatteryVisualsForHeldRoot", batteryVisuals))
                {
                    UnityEngine.Debug.LogWarning("[Rensavex's ItemWear] PocketWatch callbacks found but delegate wiring failed.");
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Rensavex's ItemWear] PocketWatch hooks not registered: {ex.Message}");
            }
        }

        internal static void TryResetWatchLcdHudEmissionAccentState()
        {
            try
            {
                if (_resetLcdAccentMethod == null)
                {
                    _resetLcdAccentMethod = ResolvePocketWatchType(LcdAccentTypeName)?.GetMethod(
                        "ResetWatchLcdHudEmissionAccentState",
                        BindingFlags.Static | BindingFlags.Public);
                }

                _resetLcdAccentMethod?.Invoke(null, null);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Rensavex's ItemWear] PocketWatch LCD accent reset skipped: {ex.Message}");
            }
        }

        private static bool TryAssignDelegate(Type callbacksType, string fieldName, MethodInfo target)
        {
            if (callbacksType == null || target == null)
            {
                return false;
            }

            FieldInfo field = callbacksType.GetField(
                fieldName,
                BindingFlags.Static | BindingFlags.Public);
            if (field == null)
            {
                return false;
            }

            // CreateDelegate throws if the method's signature does not match the field's delegate
            // type; the catch in Register turns that into a warning.
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, target));
            return true;
        }

        private static Type ResolvePocketWatchType(string fullTypeName)
        {
            return FindLoadedAssembly(PocketWatchAssemblyName)?.GetType(fullTypeName, throwOnError: false);
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches, or null if none does.
        /// </summary>
        private static Assembly FindLoadedAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (assemblies[i].GetName().Name == simpleName)
                {
                    return assemblies[i];
                }
            }

            return null;
        }
    }
}
