/*
 * Small helpers that the held-light patches, the MaxUseTimes patches and the placed-light tracker
 * share: reading an item's DegradationMax text, picking the entry for a quality tier from it, and
 * publishing the per-second drain rate cvar that the drain loop falls back on.
 */
using System.Globalization;
using UnityEngine;

namespace ItemWearSystem
{
    /// <summary>
    /// Max-use and drain-rate helpers shared by the light wear code.
    /// </summary>
    internal static class LightDurabilityShared
    {
        /// <summary>Item property holding the comma list of max uses per quality tier.</summary>
        internal const string DegradationMaxProperty = "DegradationMax";

        /// <summary>
        /// Player cvar the drain loop reads when a light's profile has no drain per tick.
        /// </summary>
        internal const string LightDrainPerSecondCvar = "$LightDrainPerSecond";

        /// <summary>
        /// One use per second: the drain loop's DrainPerTick of 1, and the rate it assumes while
        /// the cvar is 0.
        /// </summary>
        internal const float LightDrainPerSecond = 1f;

        /// <summary>
        /// Reads DegradationMax from the item class, or from the block a block item places. False,
        /// with a null text, when neither has a non-empty value.
        /// </summary>
        internal static bool TryGetDegradationMaxRaw(ItemClass itemClass, out string raw)
        {
            return FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(itemClass, DegradationMaxProperty, out raw);
        }

        /// <summary>
        /// Returns the max uses for a quality from the split DegradationMax list, entry 1 being
        /// quality 1. Quality is clamped into the list, so with "300,600" quality 0 reads 300 and
        /// quality 5 reads 600. An entry that is not a whole number gives 0, which every caller
        /// treats as "no tier value" and replaces with its own default.
        /// </summary>
        internal static int GetTierDegradationMax(string[] tiers, int quality)
        {
            int index = Mathf.Clamp(quality, 1, tiers.Length) - 1;
            return int.TryParse(tiers[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) ? max : 0;
        }

        /// <summary>
        /// Sets the local player's $LightDrainPerSecond cvar to one use per second.
        /// </summary>
        internal static void PushLightDrainCvar(EntityPlayerLocal player)
        {
            player.SetCVar(LightDrainPerSecondCvar, LightDrainPerSecond);
        }
    }
}
