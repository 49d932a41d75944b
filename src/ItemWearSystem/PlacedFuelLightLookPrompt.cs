/*
 * Adds a fuel or battery status to the interaction prompt while the local player looks at a placed
 * fuel light. Text reaches TryAugmentPromptText in two ways: through the postfix on
 * XUiC_InteractionPrompt.SetText, and through TickRefresh every half second, which keeps the
 * countdown moving without a new SetText. The zero-width marker lets each pass find its own
 * earlier text and strip it before adding the new status, so statuses never stack. For an empty
 * light the whole prompt is replaced, with the game's text kept in cachedVanillaPrompt so it can
 * return once the light has fuel again. suppressAugmentPostfix stops TickRefresh's own SetText
 * call from being augmented a second time.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
    internal static class PlacedFuelLightLookPrompt
    {
        /// <summary>Zero-width marker that prefixes our own status text in the interaction prompt.</summary>
        private const string StatusMarker = "\u200B";

        /// <summary>
        /// The separator contains the marker, so a search for it only matches text this class
        /// appended.
        /// </summary>
        private const string StatusSep = "  |  \u200B";

        /// <summary>
        /// Unscaled seconds since the last refresh; it is reset to 0 once it reaches 0.5.
        /// </summary>
        private static float refreshAccum;

        private static bool suppressAugmentPostfix;

        /// <summary>
        /// The game's prompt text, kept while an empty light's status replaces it.
        /// </summary>
        private static string cachedVanillaPrompt;

        /// <summary>
        /// Text is reached by reflection. If the property is not found, reads yield null and
        /// ApplyAugmentedText does nothing.
        /// </summary>
        private static readonly PropertyInfo PromptTextProperty =
            AccessTools.Property(typeof(XUiC_InteractionPrompt), "Text");

        /// <summary>
        /// Colour stops for the percentage: red at 0, yellow at half, green when full.
        /// </summary>
        private static readonly Color PctGreen = new Color(0.28f, 0.9f, 0.28f);
        private static readonly Color PctYellow = new Color(1f, 0.84f, 0.12f);
        private static readonly Color PctRed = new Color(0.95f, 0.18f, 0.14f);

        internal static string TryAugmentPromptText(LocalPlayerUI playerUi, string text)
        {
            if (string.IsNullOrEmpty(text) || playerUi == null)
            {
                return text;
            }

            EntityPlayerLocal player = playerUi.entityPlayer;
            if (player == null)
            {
                return text;
            }

            World world = GameManager.Instance?.World;
            if (world == null)
            {
                return text;
            }

            TileEntityPlacedFuelLight te;
            BlockValue bv;
            if (!TryFindFuelLightTe(player, world, out te, out bv))
            {
                // When the player is not looking at a light, any status left from an earlier pass
                // is removed and the rest is kept.
                return StripOurStatusSuffix(text);
            }

            bool depleted = te.BatteryDepleted || te.RemainingSeconds <= 0f;
            string statusLine = FormatStatusLine(bv, te, depleted);
            if (string.IsNullOrEmpty(statusLine))
            {
                return StripOurStatusSuffix(text);
            }

            if (depleted)
            {
                // If the text is already the standalone status, the cache keeps the earlier game
                // prompt instead of being overwritten with this class's own text.
                if (!IsOurStandaloneStatus(text))
                {
                    cachedVanillaPrompt = StripOurStatusSuffix(text);
                }

                // An empty light shows only the status, led by the marker so later passes can
                // recognise it.
                return StatusMarker + statusLine;
            }

            string head = StripOurStatusSuffix(text);
            if (IsOurStandaloneStatus(head))
            {
                // On leaving the empty state the prompt still holds the standalone status, so the
                // cached game prompt is restored as the head.
                head = cachedVanillaPrompt;
            }

            if (string.IsNullOrEmpty(head) || IsOurStandaloneStatus(head))
            {
                // With no usable head, the status is shown on its own.
                return StatusMarker + statusLine;
            }

            // The result ends in separator plus status, so the next pass strips it back to the
            // head alone.
            return head + StatusSep + statusLine;
        }

        internal static void TickRefresh(EntityPlayerLocal player)
        {
            if (player == null)
            {
                return;
            }

            // Unscaled time keeps the half-second rhythm independent of the game's time scale.
            refreshAccum += Time.unscaledDeltaTime;
            if (refreshAccum < 0.5f)
            {
                return;
            }

            refreshAccum = 0f;
            LocalPlayerUI playerUi = LocalPlayerUI.GetUIForPlayer(player);
            if (playerUi?.xui == null)
            {
                return;
            }

            XUiC_InteractionPrompt prompt = FindPrompt(playerUi);
            if (prompt == null)
            {
                return;
            }

            string current = PromptTextProperty?.GetValue(prompt, null) as string;
            if (string.IsNullOrEmpty(current))
            {
                // With no prompt shown, the cache is cleared so an old game prompt cannot reappear
                // on the next light.
                cachedVanillaPrompt = null;
                return;
            }

            string augmented = TryAugmentPromptText(playerUi, current);
            // Text that would not change is not set again.
            if (string.IsNullOrEmpty(augmented) || augmented == current)
            {
                return;
            }

            // SetText runs the postfix; the flag makes that postfix skip the already augmented
            // text, and finally clears the flag even if SetText throws.
            suppressAugmentPostfix = true;
            try
            {
                XUiC_InteractionPrompt.SetText(playerUi, augmented);
            }
            finally
            {
                suppressAugmentPostfix = false;
            }
        }

        internal static bool ShouldSkipAugmentPostfix()
        {
            return suppressAugmentPostfix;
        }

        internal static void ApplyAugmentedText(LocalPlayerUI playerUi, string augmented)
        {
            XUiC_InteractionPrompt prompt = FindPrompt(playerUi);
            if (prompt == null || PromptTextProperty == null)
            {
                return;
            }

            // Writing the property directly instead of calling SetText keeps the postfix from
            // running again.
            PromptTextProperty.SetValue(prompt, augmented, null);
        }

        private static XUiC_InteractionPrompt FindPrompt(LocalPlayerUI playerUi)
        {
            return playerUi?.xui?.FindWindowGroupByName(XUiC_InteractionPrompt.ID)?.GetChildByType<XUiC_InteractionPrompt>();
        }

        private static string StripOurStatusSuffix(string text)
        {
            // Cuts at the first separator, so head plus separator plus status becomes head. Text
            // without the separator comes back unchanged.
            int idx = text.IndexOf(StatusSep, StringComparison.Ordinal);
            if (idx < 0)
            {
                return text;
            }

            return text.Substring(0, idx);
        }

        private static string SkipLeadingNguiOpenTags(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            int i = 0;
            // Skips leading colour tags such as [RRGGBB], [RRGGBBAA] and the closing [-]. For
            // example, "[FF0000][-]X" becomes "X". Any other bracket content, or an unclosed
            // bracket, ends the scan.
            while (i < s.Length && s[i] == '[')
            {
                int close = s.IndexOf(']', i + 1);
                if (close < 0)
                {
                    break;
                }

                string inner = s.Substring(i + 1, close - i - 1);
                if (inner != "-" && !IsNguiHexColor(inner))
                {
                    break;
                }

                i = close + 1;
            }

            return i == 0 ? s : s.Substring(i);
        }

        private static bool IsNguiHexColor(string inner)
        {
            // Only six or eight hex digits, in either case, count as a colour.
            if (inner == null || (inner.Length != 6 && inner.Length != 8))
            {
                return false;
            }

            for (int i = 0; i < inner.Length; i++)
            {
                char c = inner[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryFindFuelLightTe(
            EntityPlayerLocal player,
            World world,
            out TileEntityPlacedFuelLight te,
            out BlockValue bv)
        {
            te = null;
            bv = BlockValue.Air;

            // Three positions are probed in order: the move controller's focus box, then the last
            // hit block, then the current hit. The first one that yields a light wins.
            // Vector3i.zero stands for no position and is never probed.
            Vector3i movePos = player.MoveController != null ? player.MoveController.FocusBoxPosition : Vector3i.zero;
            WorldRayHitInfo hit = player.HitInfo;

            TryTeAt(world, movePos, ref te, ref bv);
            if (te != null)
            {
                return true;
            }

            if (hit == null)
            {
                return false;
            }

            if (hit.lastBlockPos != Vector3i.zero)
            {
                TryTeAt(world, hit.lastBlockPos, ref te, ref bv);
            }

            if (te != null)
            {
                return true;
            }

            if (hit.hit.blockPos != Vector3i.zero)
            {
                TryTeAt(world, hit.hit.blockPos, ref te, ref bv);
            }

            return te != null;
        }

        private static void TryTeAt(
            World world,
            Vector3i pos,
            ref TileEntityPlacedFuelLight te,
            ref BlockValue bv)
        {
            // Returns early when an earlier probe already found a light or when there is no
            // position.
            if (pos == Vector3i.zero || te != null)
            {
                return;
            }

            BlockValue candidate = world.GetBlock(pos);
            if (candidate.isair)
            {
                return;
            }

            // A child cell of a multi-block is redirected to its parent, which holds the block's
            // tile entity.
            if (candidate.Block != null && candidate.Block.isMultiBlock && candidate.ischild)
            {
                pos = candidate.Block.multiBlockPos.GetParentPos(pos, candidate);
                candidate = world.GetBlock(pos);
            }

            if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(candidate))
            {
                return;
            }

            TileEntityPlacedFuelLight found = PlacedLightBlockTracker.GetTe(pos);
            // A qualifying block that has no tile entity yet shows no status.
            if (found == null)
            {
                return;
            }

            te = found;
            bv = candidate;
        }

        private static bool IsOurStandaloneStatus(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Text that contains the separator is a head with the appended suffix, not a
            // standalone status.
            if (text.IndexOf(StatusSep, StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            // Colour tags in front of the text are skipped before checking for the marker.
            return SkipLeadingNguiOpenTags(text).StartsWith(StatusMarker, StringComparison.Ordinal);
        }

        private static string FormatStatusLine(BlockValue bv, TileEntityPlacedFuelLight te, bool depleted)
        {
            string blockName = bv.Block?.GetBlockName();
            bool isBattery = FuelPlacedSyncIdentifiers.BlockNameIsBatteryPlacedLantern(blockName);

            // Empty-state text is picked in this order: battery with or without a named item,
            // candle style with a named item, then generic fuel with or without one. A
            // candle-style light without a named item uses the generic fuel text.
            if (depleted)
            {
                string emptyLabel = WrapNguiColor("empty", PctRed);
                if (isBattery)
                {
                    string requiredName;
                    if (TryGetPrimaryFuelDisplayName(bv.Block, out requiredName))
                    {
                        string fmt = LocOr("placedFuelLightBatteryEmptyWithItem", "Battery {0}, insert {1} (E).");
                        return string.Format(CultureInfo.InvariantCulture, fmt, emptyLabel, requiredName);
                    }

                    string fmtAlt = LocOr("placedFuelLightBatteryEmpty", "Battery {0}, replace with (E).");
                    return string.Format(CultureInfo.InvariantCulture, fmtAlt, emptyLabel);
                }

                string requiredFuelName;
                bool hasFuelItem = TryGetPrimaryFuelDisplayName(bv.Block, out requiredFuelName);
                bool candleStyle = IsCandleStylePlacedFuelLight(bv.Block, blockName);

                if (candleStyle && hasFuelItem)
                {
                    string fmtBurnoutCandle = LocOr("placedFuelLightCandleEmptyWithItem", "Flame {0}, insert {1} (E).");
                    return string.Format(CultureInfo.InvariantCulture, fmtBurnoutCandle, emptyLabel, requiredFuelName);
                }

                if (hasFuelItem)
                {
                    string fmt = LocOr("placedFuelLightFuelEmptyWithItem", "Fuel {0}, add {1} (E).");
                    return string.Format(CultureInfo.InvariantCulture, fmt, emptyLabel, requiredFuelName);
                }

                string fmtEmpty = LocOr("placedFuelLightFuelEmpty", "Fuel {0}, refill with (E).");
                return string.Format(CultureInfo.InvariantCulture, fmtEmpty, emptyLabel);
            }

            // The prompt rounds to the nearest percent, while MarkBurnProgress rounds up; 0.742
            // remaining shows 74 here and counts as 75 there.
            float remainingFrac = Mathf.Clamp01(1f - te.WearFraction);
            int pct = Mathf.Clamp(Mathf.RoundToInt(remainingFrac * 100f), 0, 100);
            string remainingText = FormatRemainingTime(te.RemainingSeconds);
            string pctColored = WrapNguiColor(pct.ToString(CultureInfo.InvariantCulture), ColorForRemainingFraction(remainingFrac));
            // Localised formats take the coloured percent as {0} and the remaining time as {1}.
            string fmtActive = isBattery
                ? LocOr("placedFuelLightBatteryStatus", "Battery {0}% ({1})")
                : LocOr("placedFuelLightFuelStatus", "Fuel {0}% ({1})");
            return string.Format(CultureInfo.InvariantCulture, fmtActive, pctColored, remainingText);
        }

        private static Color ColorForRemainingFraction(float remaining01)
        {
            remaining01 = Mathf.Clamp01(remaining01);
            // Example: 0.75 is halfway from yellow to green, 0.25 is halfway from red to yellow,
            // and 0.5 is plain yellow.
            if (remaining01 >= 0.5f)
            {
                return Color.Lerp(PctYellow, PctGreen, (remaining01 - 0.5f) / 0.5f);
            }

            return Color.Lerp(PctRed, PctYellow, remaining01 / 0.5f);
        }

        private static string WrapNguiColor(string text, Color color)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The [-] tag closes the colour so the rest of the prompt keeps its own colouring.
            return "[" + ToNguiHex(color) + "]" + text + "[-]";
        }

        private static string ToNguiHex(Color c)
        {
            // Alpha is dropped. Example: PctRed gives 242, 46 and 36, written as F22E24.
            int r = Mathf.Clamp(Mathf.RoundToInt(c.r * 255f), 0, 255);
            int g = Mathf.Clamp(Mathf.RoundToInt(c.g * 255f), 0, 255);
            int b = Mathf.Clamp(Mathf.RoundToInt(c.b * 255f), 0, 255);
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", r, g, b);
        }

        private static string LocOr(string key, string fallback)
        {
            // A missing key falls back to the built-in text. A localised string is used as a
            // format too, so it must keep the same placeholders.
            if (!string.IsNullOrEmpty(key) && Localization.Exists(key, false))
            {
                return Localization.Get(key, false);
            }

            return fallback;
        }

        internal static bool TryGetPrimaryFuelDisplayName(Block block, out string displayName)
        {
            displayName = null;
            if (block == null)
            {
                return false;
            }

            // Lookup order: the block's LightFuelItems, then its LightFuelItem, then the same two
            // properties on the item named like the block, or on the fuel item resolved from the
            // placed block when there is one.
            string raw = null;
            if (block.Properties != null)
            {
                raw = block.Properties.GetString("LightFuelItems");
                if (string.IsNullOrEmpty(raw))
                {
                    raw = block.Properties.GetString("LightFuelItem");
                }
            }

            ItemClass sourceClass = ItemClass.GetItem(block.GetBlockName(), false)?.ItemClass;
            if (string.IsNullOrEmpty(raw)
                && FuelPlacedSyncIdentifiers.TryResolveHeldFuelItemValueFromPlacedBlock(new BlockValue((uint)block.blockID), out var resolved)
                && resolved?.ItemClass != null)
            {
                sourceClass = resolved.ItemClass;
            }

            if (string.IsNullOrEmpty(raw) && sourceClass != null)
            {
                if (FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(sourceClass, "LightFuelItems", out string propsList))
                {
                    raw = propsList;
                }
                else if (FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(sourceClass, "LightFuelItem", out string propsOne))
                {
                    raw = propsOne;
                }
            }

            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }

            // Only the first entry of a list split on commas or semicolons is shown; "itemA;
            // itemB" gives itemA.
            string first = raw.Split(',', ';')[0].Trim();
            if (string.IsNullOrEmpty(first))
            {
                return false;
            }

            // The item name doubles as its localisation key. Without a translation the raw name is
            // shown.
            ItemClass ic = ItemClass.GetItemClass(first, false);
            if (ic != null && Localization.Exists(ic.Name, false))
            {
                displayName = Localization.Get(ic.Name, false);
            }
            else
            {
                displayName = first;
            }

            return !string.IsNullOrEmpty(displayName);
        }

        private static bool IsCandleStylePlacedFuelLight(Block block, string blockName)
        {
            // A light is candle style if its name matches first, then if LightKind contains candle
            // in any case, then if FlameStyle is true.
            if (FuelPlacedSyncIdentifiers.BlockNameIsPumpkinJackOLanternPlaced(blockName))
            {
                return true;
            }

            if (FuelPlacedSyncIdentifiers.BlockNameIsPlacedCandle(blockName))
            {
                return true;
            }

            if (block?.Properties == null)
            {
                return false;
            }

            string kind = block.Properties.GetString("LightKind");
            if (!string.IsNullOrEmpty(kind) && kind.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            string flameStyle = block.Properties.GetString("FlameStyle");
            return !string.IsNullOrEmpty(flameStyle) && string.Equals(flameStyle, "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string FormatRemainingTime(float seconds)
        {
            // Rounds up, so any fraction of a second still counts as one. Example: 75.2 becomes
            // 76, shown as 1:16. Negative input shows 0:00.
            int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
            int minutes = total / 60;
            int secs = total % 60;
            // From one hour on, seconds are dropped. Example: 3725 seconds is 62 minutes, shown as
            // 1h02m.
            if (minutes >= 60)
            {
                int hours = minutes / 60;
                minutes %= 60;
                return string.Format(CultureInfo.InvariantCulture, "{0}h{1:D2}m", hours, minutes);
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:D2}", minutes, secs);
        }
    }

    [HarmonyPatch(typeof(XUiC_InteractionPrompt), nameof(XUiC_InteractionPrompt.SetText))]
    public static class InteractionPromptFuelLightLookPatch
    {
        private static void Postfix(LocalPlayerUI _playerUi, string _text)
        {
            // This is set while TickRefresh calls SetText with text it has already augmented.
            if (PlacedFuelLightLookPrompt.ShouldSkipAugmentPostfix())
            {
                return;
            }

            if (_playerUi?.xui == null || string.IsNullOrEmpty(_text))
            {
                return;
            }

            string augmented = PlacedFuelLightLookPrompt.TryAugmentPromptText(_playerUi, _text);
            if (string.IsNullOrEmpty(augmented) || augmented == _text)
            {
                return;
            }

            // The text is applied through the property, so this postfix is not entered again.
            PlacedFuelLightLookPrompt.ApplyAugmentedText(_playerUi, augmented);
        }
    }
}
