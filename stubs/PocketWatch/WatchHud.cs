/*
 * Stand-in for the companion watch mod (not the real mod): the callbacks type whose delegate
 * fields the item-wear mod fills, and the LCD accent reset that it calls on item switch and
 * unload, counting its calls.
 */
using System;
using UnityEngine;

namespace WatchHud
{
    /// <summary>Delegates the watch calls to ask the item-wear mod about the held light.</summary>
    public static class PocketWatchItemWearCallbacks
    {
        /// <summary>True when the held light item is out of fuel.</summary>
        public static Func<ItemValue, bool> IsHeldLightDepleted;

        /// <summary>Strips (true) or restores (false) the watch model's lit look under a held root.</summary>
        public static Action<Transform, bool> ApplyWatchBatteryVisualsForHeldRoot;
    }

    /// <summary>The watch LCD's emission accent.</summary>
    public static class PocketWatchLcdHudMaterialAccent
    {
        /// <summary>Times the accent state was reset.</summary>
        public static int ResetCount;

        public static void ResetWatchLcdHudEmissionAccentState()
        {
            ResetCount++;
        }
    }
}
