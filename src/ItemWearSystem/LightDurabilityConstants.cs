/*
 * Fixed values of the light wear code: the warm colour given to flame lights, the transform names
 * that hold flame visuals on held and remote player models, and the player cvars that the light
 * ticks write, listed so they can all be reset to 0 at once.
 */
using System.Linq;
using UnityEngine;

namespace ItemWearSystem
{
    /// <summary>
    /// Colour, transform names and cvar names shared by the held, remote and placed light code.
    /// </summary>
    internal static class LightDurabilityConstants
    {
        /// <summary>
        /// Orange of a candle or torch flame (roughly a 1900 K source), put on the lights of held
        /// flame items and of placed torches, candles, the old lantern and the jack-o'-lantern.
        /// </summary>
        internal static readonly Color WarmFlameLightColor = new Color(1f, 0.58f, 0.16f);

        /// <summary>
        /// Transforms that hold only flame visuals, never the item's mesh, so they can be switched
        /// off whole: the first-person candle particles, the Flames part and plain flame or fire
        /// roots.
        /// </summary>
        internal static readonly string[] FlameVisualRootNames =
        {
            HandheldLightDurabilityPatch.CandleFirstPersonParticleName,
            "Flames",
            "flame",
            "fire"
        };

        /// <summary>
        /// Built-in names searched on a held torch, candle or burning shaft before its configured
        /// paths: the flame roots above, then lightSource, which shares its transform with the mesh
        /// and so only has its effects switched off.
        /// </summary>
        internal static readonly string[] HeldFlameVisualTransformHints =
            FlameVisualRootNames.Concat(new[] { "lightSource" }).ToArray();

        /// <summary>
        /// Cvars of lights in the hand: the empty flag of each held kind and the burning-shaft lit
        /// flag, which would otherwise stay at 1 after the shaft is put away.
        /// </summary>
        internal static readonly string[] AllHeldLightCvars =
        {
            "TorchOff",
            "CandleOff",
            "BurningShaftOff",
            "HeldFlashlightOff",
            "GunFlashlightOff",
            "GunLaserOff",
            "WatchLcdOff",
            "BurningShaftLit"
        };

        /// <summary>
        /// Every light cvar: the held ones, the helmet light and night vision empty flags, and the
        /// per-second drain rate, which the next tick publishes again.
        /// </summary>
        internal static readonly string[] AllLightCvars =
            AllHeldLightCvars.Concat(new[] { "HelmetLightOff", "NVGOff", LightDurabilityShared.LightDrainPerSecondCvar }).ToArray();
    }
}
