/*
 * Names that tie placed fuel lights to their blocks and items. Every block or item name is sorted
 * once into a set of flags by case-insensitive name tests (wall torch, placed candle, old oil
 * lantern, battery lantern, placed jack-o'-lantern, torch stick), and the flags are cached per name
 * until ClearNameCaches. A lantern, meaning the old oil lantern, any other lantern (a battery
 * lantern) or the placed jack-o'-lantern, is refuelled in place; wall torches and placed candles
 * burn out instead. The class also maps a placed block back to the held light item it came from,
 * reads a property from an item class or, failing that, from the block it places, and gives the
 * fallback drain for a placed light's item.
 */
using System;
using System.Collections.Generic;

namespace ItemWearSystem
{
    /// <summary>
    /// Name tests and lookups shared by the placed-light tracker, the held-light patches and the
    /// look prompt.
    /// </summary>
    internal static class FuelPlacedSyncIdentifiers
    {
        /// <summary>
        /// Block the server puts in place of a burnt-out torch, keeping its rotation and the two
        /// lowest meta bits. When no block has this name the tracker uses the torch's downgrade
        /// block, or air.
        /// </summary>
        internal const string UnlitStickBlockName = "unlitStick";

        /// <summary>Part of every wall torch block name, as in wallTorchLightPlayer.</summary>
        private const string WallTorchLightToken = "wallTorchLight";

        /// <summary>Part of the wall candle's block name, candleWallLightPlayer.</summary>
        private const string CandleWallLightToken = "candleWallLight";

        /// <summary>Part of the table candle's block name, candleTableLightPlayer.</summary>
        private const string CandleTableLightToken = "candleTableLight";

        /// <summary>
        /// Part of the old oil lantern's block name; it burns a flame and gets the warm tint.
        /// </summary>
        private const string LanternOldToken = "lanternOld";

        /// <summary>Part of every lantern name, the jack-o'-lantern included.</summary>
        private const string LanternToken = "lantern";

        /// <summary>
        /// Part of both jack-o'-lantern names, which keeps them out of the battery lanterns.
        /// </summary>
        private const string JackOLanternToken = "JackOLantern";

        /// <summary>
        /// The jack-o'-lantern item, which places the plain jack-o'-lantern block.
        /// </summary>
        internal const string JackOLanternItemName = "decoPumpkinJackOLantern";

        /// <summary>
        /// The block that the placement patch puts in the world instead of the plain one.
        /// </summary>
        internal const string JackOLanternPlacedBlockName = "decoPumpkinJackOLantern_player";

        /// <summary>Any torch name asks for the unlit stick when it burns out.</summary>
        private const string TorchToken = "torch";

        /// <summary>The held torch item that a placed wall torch stands for.</summary>
        private const string HeldTorchItemName = "meleeToolTorch";

        /// <summary>
        /// Drain per tick of a placed light whose item gives no positive value; the same 100 that
        /// ResolvePlacedBurnParams and the tile entity use for every placed kind.
        /// </summary>
        internal const float PlacedDefaultDrainPerTick = 100f;

        /// <summary>
        /// What a name stands for; one name can carry several flags, e.g. a torch name is both a
        /// wall torch and a stick swap.
        /// </summary>
        [Flags]
        private enum NameFlags
        {
            None = 0,
            WallTorchLight = 1 << 0,
            PlacedCandle = 1 << 1,
            LanternOld = 1 << 2,
            BatteryLantern = 1 << 3,
            JackOLanternPlaced = 1 << 4,
            JackOLanternItem = 1 << 5,
            StickUnlitSwap = 1 << 6
        }

        /// <summary>
        /// Blocks that burn down once placed; the placed jack-o'-lantern is tested on its own by
        /// the tracker.
        /// </summary>
        private const NameFlags FuelLightPlacedMask =
            NameFlags.WallTorchLight | NameFlags.PlacedCandle | NameFlags.LanternOld | NameFlags.BatteryLantern;

        /// <summary>
        /// Lanterns, which are switched off and refuelled in place rather than replaced.
        /// </summary>
        private const NameFlags PlacedRefuelMask =
            NameFlags.LanternOld | NameFlags.BatteryLantern | NameFlags.JackOLanternPlaced;

        /// <summary>
        /// Items of the placed fuel light blocks, which share their block's name, plus the
        /// jack-o'-lantern item whose placement is swapped for the placed block.
        /// </summary>
        private const NameFlags WallFuelLightBlockItemMask =
            FuelLightPlacedMask | NameFlags.JackOLanternPlaced | NameFlags.JackOLanternItem;

        /// <summary>
        /// Flags per block or item name, zero results included, so each name is tested once until
        /// ClearNameCaches empties it.
        /// </summary>
        private static readonly Dictionary<string, NameFlags> NameFlagsByName =
            new Dictionary<string, NameFlags>(StringComparer.Ordinal);

        /// <summary>
        /// True for wall torches, placed candles, the old oil lantern and battery lanterns.
        /// </summary>
        internal static bool BlockNameMatchesFuelLightPlaced(string blockName)
        {
            return (GetNameFlags(blockName) & FuelLightPlacedMask) != 0;
        }

        /// <summary>
        /// True for lanterns: the old oil lantern, battery lanterns and the placed jack-o'-lantern.
        /// </summary>
        internal static bool BlockNameSupportsPlacedRefuel(string blockName)
        {
            return (GetNameFlags(blockName) & PlacedRefuelMask) != 0;
        }

        /// <summary>True when the name contains candleWallLight or candleTableLight.</summary>
        internal static bool BlockNameIsPlacedCandle(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.PlacedCandle) != 0;
        }

        /// <summary>True when the name contains wallTorchLight.</summary>
        internal static bool BlockNameIsWallTorchLight(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.WallTorchLight) != 0;
        }

        /// <summary>
        /// True for a lantern that is neither the old oil lantern nor a jack-o'-lantern; such a
        /// lantern runs on batteries, the fuel a block refuel falls back to when no fuel is listed.
        /// </summary>
        internal static bool BlockNameIsBatteryPlacedLantern(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.BatteryLantern) != 0;
        }

        /// <summary>True when the name contains lanternOld.</summary>
        internal static bool BlockNameIsLanternOld(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.LanternOld) != 0;
        }

        /// <summary>True only for decoPumpkinJackOLantern_player, in any case.</summary>
        internal static bool BlockNameIsPumpkinJackOLanternPlaced(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.JackOLanternPlaced) != 0;
        }

        /// <summary>True for any name containing torch.</summary>
        internal static bool BlockNameSuggestsStickUnlitSwap(string blockName)
        {
            return (GetNameFlags(blockName) & NameFlags.StickUnlitSwap) != 0;
        }

        /// <summary>
        /// True for the item of a placed fuel light block or of the placed jack-o'-lantern, and for
        /// the plain jack-o'-lantern item.
        /// </summary>
        internal static bool ItemNameIsWallFuelLightBlockItem(string itemName)
        {
            return (GetNameFlags(itemName) & WallFuelLightBlockItemMask) != 0;
        }

        /// <summary>
        /// Maps a placed block to the held item it stands for: a wall torch to the held torch and
        /// the placed jack-o'-lantern to the jack-o'-lantern item. Returns false, with a null item,
        /// for other blocks or when that item does not exist.
        /// </summary>
        internal static bool TryResolveHeldFuelItemValueFromPlacedBlock(BlockValue blockValue, out ItemValue heldItem)
        {
            heldItem = null;
            string blockName = blockValue.Block?.GetBlockName();
            string itemName;
            if (BlockNameIsWallTorchLight(blockName))
            {
                itemName = HeldTorchItemName;
            }
            else if (BlockNameIsPumpkinJackOLanternPlaced(blockName))
            {
                itemName = JackOLanternItemName;
            }
            else
            {
                return false;
            }

            ItemValue template = ItemClass.GetItem(itemName, false);
            if (template?.ItemClass == null)
            {
                return false;
            }

            // A fresh value, so callers can set its quality without touching the template.
            heldItem = new ItemValue(template.ItemClass.Id);
            return true;
        }

        /// <summary>
        /// Reads a non-empty property from the item class, or else from the block a block item
        /// places. A null class or an empty value in both returns false with a null value.
        /// </summary>
        internal static bool TryGetPropertyStringFromItemOrBlock(ItemClass itemClass, string key, out string value)
        {
            value = null;
            if (itemClass == null)
            {
                return false;
            }

            string raw = itemClass.Properties?.GetString(key);
            if (string.IsNullOrEmpty(raw) && itemClass.IsBlock())
            {
                raw = itemClass.GetBlock()?.Properties?.GetString(key);
            }

            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            value = raw;
            return true;
        }

        /// <summary>
        /// Last fallback of the placed-light drain per tick. Torches, candles and lanterns share the
        /// same placed default, so the class name does not change it.
        /// </summary>
        internal static float DefaultDrainPerTickForPlacedItemClassName(string itemClassName)
        {
            return PlacedDefaultDrainPerTick;
        }

        /// <summary>
        /// Forgets every cached name answer, so names are tested again on next use.
        /// </summary>
        internal static void ClearNameCaches()
        {
            NameFlagsByName.Clear();
        }

        /// <summary>
        /// Cached flags for a name; a null or empty name has none and is not cached.
        /// </summary>
        private static NameFlags GetNameFlags(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return NameFlags.None;
            }

            if (NameFlagsByName.TryGetValue(name, out NameFlags cached))
            {
                return cached;
            }

            NameFlags flags = ComputeNameFlags(name);
            NameFlagsByName[name] = flags;
            return flags;
        }

        /// <summary>Runs every name test on a non-empty name.</summary>
        private static NameFlags ComputeNameFlags(string name)
        {
            NameFlags flags = NameFlags.None;
            if (Contains(name, WallTorchLightToken))
            {
                flags |= NameFlags.WallTorchLight;
            }

            if (Contains(name, CandleWallLightToken) || Contains(name, CandleTableLightToken))
            {
                flags |= NameFlags.PlacedCandle;
            }

            bool lanternOld = Contains(name, LanternOldToken);
            if (lanternOld)
            {
                flags |= NameFlags.LanternOld;
            }

            if (Contains(name, LanternToken) && !lanternOld && !Contains(name, JackOLanternToken))
            {
                flags |= NameFlags.BatteryLantern;
            }

            if (string.Equals(name, JackOLanternPlacedBlockName, StringComparison.OrdinalIgnoreCase))
            {
                flags |= NameFlags.JackOLanternPlaced;
            }

            if (string.Equals(name, JackOLanternItemName, StringComparison.OrdinalIgnoreCase))
            {
                flags |= NameFlags.JackOLanternItem;
            }

            if (Contains(name, TorchToken))
            {
                flags |= NameFlags.StickUnlitSwap;
            }

            return flags;
        }

        /// <summary>Case-insensitive substring test, like the tracker's own name tests.</summary>
        private static bool Contains(string name, string token)
        {
            return name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
