/*
 * Tracks wear, fuel and a random jam flag on light items and on the light mods attached to them,
 * and hooks the game through Harmony so those states change what the player sees and can do. After
 * a refuel the item's break chance is rolled; a jam stores a metadata flag and pins UseTimes at
 * the maximum, so it reads as empty. The radial menu, late-frame visual sweep and stealth light
 * level then treat that "UseTimes at max" state as off. Max-use counts come from per-tier
 * DegradationMax text and are cached in static dictionaries keyed by item type and quality.
 * Quality bar, number and colour patches decide how tiers show for fuel lights.
 */
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
    public static partial class HandheldLightDurabilityPatch
    {
        /// <summary>
        /// Keeps the jam state as an int metadata entry on a single ItemValue node, where any
        /// non-zero value means jammed. A jammed node also has UseTimes set to its maximum, so the
        /// durability checks elsewhere treat it as empty without needing to know about the flag.
        /// </summary>
        internal static class LightMechanicalFault
        {
            internal const string MetaKey = "HnWatchMechFault";
            private const float DefaultBreakChanceAfterRefuel = 0f;

            /// <summary>
            /// Candidate item property names for the break chance, passed together to
            /// TryGetItemPropertyStringAny.
            /// </summary>
            private static readonly string[] BreakChancePropertyKeys = { "RealismRefuelBreakChance", "BreakChance" };

            /// <summary>
            /// A node can only carry a jam if it looks light-capable and has a positive max-use
            /// count; with a zero maximum there would be no "empty" UseTimes value to pin it to.
            /// </summary>
            internal static bool IsFaultEligibleNode(ItemValue iv)
            {
                if (iv?.ItemClass == null)
                {
                    return false;
                }

                return LooksLikeLightCapableItem(iv) && ResolveMaxUses(iv) > 0;
            }

            internal static bool IsMechanicallyFaulted(ItemValue iv)
            {
                // The eligibility check runs first, so a stray flag left on a node that is no
                // longer eligible is ignored rather than reported.
                return IsFaultEligibleNode(iv) && iv.TryGetMetadata(MetaKey, out int v) && v != 0;
            }

            /// <summary>
            /// Walks the root and then its modifications depth-first, returning on the first jammed
            /// node. A jammed light mod on a weapon therefore counts as a jam of the whole held
            /// item, and null children end on the root == null check.
            /// </summary>
            internal static bool TreeHasMechanicalFault(ItemValue root)
            {
                if (root == null)
                {
                    return false;
                }

                if (IsMechanicallyFaulted(root))
                {
                    return true;
                }

                ItemValue[] m = root.modifications;
                if (m == null)
                {
                    return false;
                }

                for (int i = 0; i < m.Length; i++)
                {
                    if (TreeHasMechanicalFault(m[i]))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Clearing resets the flag to 0 and UseTimes to 0, which is full, so a repaired light
            /// also comes back fully fuelled. Ineligible nodes are left alone.
            /// </summary>
            internal static void ClearFaultOnNode(ItemValue iv)
            {
                if (iv == null || !IsFaultEligibleNode(iv))
                {
                    return;
                }

                iv.SetMetadata(MetaKey, 0, "int");
                if (ResolveMaxUses(iv) > 0)
                {
                    iv.UseTimes = 0f;
                }
            }

            /// <summary>
            /// Clears every node in the tree, not only the first jammed one, so no nested mod keeps
            /// a flag after repair. Null entries in modifications are skipped.
            /// </summary>
            internal static void ClearFaultTree(ItemValue root)
            {
                if (root == null)
                {
                    return;
                }

                ClearFaultOnNode(root);
                ItemValue[] m = root.modifications;
                if (m == null)
                {
                    return;
                }

                for (int i = 0; i < m.Length; i++)
                {
                    if (m[i] != null)
                    {
                        ClearFaultTree(m[i]);
                    }
                }
            }

            /// <summary>
            /// A missing or blank property gives 0, which TryApplyFaultRoll reads as "never jam".
            /// </summary>
            private static float ReadBreakChance(ItemClass ic)
            {
                if (ic == null)
                {
                    return DefaultBreakChanceAfterRefuel;
                }

                if (!TryGetItemPropertyStringAny(ic, BreakChancePropertyKeys, out string raw) ||
                    string.IsNullOrWhiteSpace(raw))
                {
                    return DefaultBreakChanceAfterRefuel;
                }

                return ParseBreakChanceRaw(raw);
            }

            /// <summary>
            /// Accepts a fraction or a percentage and always returns a value in 0..1. Examples:
            /// "25%" gives 0.25, "0.3" gives 0.3, "30" gives 0.3, "150" gives 1, "-0.5" gives 0.
            /// Text that fails to parse, such as "0,3" under the invariant culture, gives 0.
            /// </summary>
            internal static float ParseBreakChanceRaw(string raw)
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return 0f;
                }

                string t = raw.Trim();
                // With a trailing percent sign the number is always divided by 100, so "0.5%"
                // gives 0.005 instead of being read as a fraction.
                if (t.EndsWith("%", System.StringComparison.Ordinal))
                {
                    t = t.TrimEnd('%').Trim();
                    if (float.TryParse(t,
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out float percentValue))
                    {
                        return Mathf.Clamp01(percentValue / 100f);
                    }

                    return 0f;
                }

                if (!float.TryParse(t,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out float v))
                {
                    return 0f;
                }

                // Only values above 1 are treated as percentages. "1" therefore means certain
                // jamming, while "1.5" means 1.5% and gives 0.015.
                if (v > 1f)
                {
                    return Mathf.Clamp01(v / 100f);
                }

                return Mathf.Clamp01(v);
            }

            /// <summary>
            /// Only the local player sees the tooltip. A localized text is used when the key
            /// exists, otherwise an English fallback.
            /// </summary>
            private static void NotifyFaultApplied(EntityPlayer player, ItemValue faultedNode, float chance, float roll,
                string context)
            {
                if (player is not EntityPlayerLocal local)
                {
                    return;
                }

                string msg = Localization.Exists("ttItemNeedsRepair", false)
                    ? Localization.Get("ttItemNeedsRepair", false)
                    : "Item jammed. Repair required.";
                GameManager.ShowTooltip(local, msg, false, false, 0f);
            }

            /// <summary>
            /// Skips nodes that are ineligible or already jammed, and skips a chance of 0 or less.
            /// Otherwise it jams when the random roll is at or below the chance: with a chance of
            /// 0.1, a roll of 0.07 jams and a roll of 0.12 does not. The out values stay 0 until a
            /// roll is actually made.
            /// </summary>
            private static bool TryApplyFaultRoll(EntityPlayer player, ItemValue durabilityTarget, out float chance,
                out float roll)
            {
                chance = 0f;
                roll = 0f;
                if (!IsFaultEligibleNode(durabilityTarget) || IsMechanicallyFaulted(durabilityTarget))
                {
                    return false;
                }

                chance = ReadBreakChance(durabilityTarget.ItemClass);
                if (chance <= 0f)
                {
                    return false;
                }

                // Unity's Random.value can return exactly 1, so only a chance of 1 is sure to jam
                // on every roll.
                roll = Random.value;
                if (roll > chance)
                {
                    return false;
                }

                int maxUses = ResolveMaxUses(durabilityTarget);
                if (maxUses <= 0)
                {
                    return false;
                }

                // The flag and the maximum use count are written together, so the jammed node also
                // reads as empty to every depletion check.
                durabilityTarget.SetMetadata(MetaKey, 1, "int");
                durabilityTarget.UseTimes = maxUses;
                return true;
            }

            /// <summary>
            /// Runs after a handheld refuel has succeeded. The jammed UseTimes has to be written
            /// back into the held root tree, and the stack committed to the inventory, or the jam
            /// would only exist on a copy that is never saved.
            /// </summary>
            internal static void TryRollFaultAfterSuccessfulRefuel(EntityPlayer player, ItemStack holdingStack,
                ItemValue heldRoot, ItemValue durabilityTarget)
            {
                if (player?.inventory == null || holdingStack == null || holdingStack.IsEmpty())
                {
                    return;
                }

                if (!TryApplyFaultRoll(player, durabilityTarget, out float chance, out float roll))
                {
                    return;
                }

                // If the held tree holds no node matching the target, the target itself is pinned
                // at its maximum so the jam still applies to it.
                if (!TrySetUseTimesOnHeldLightTarget(heldRoot, durabilityTarget, durabilityTarget.UseTimes, false))
                {
                    durabilityTarget.UseTimes = ResolveMaxUses(durabilityTarget);
                }

                // The root has to be placed back on the stack before CommitHoldingStack, so the
                // commit carries the modified tree.
                holdingStack.itemValue = heldRoot;
                CommitHoldingStack(player.inventory, holdingStack);
                NotifyFaultApplied(player, durabilityTarget, chance, roll, "refuel");
            }

            /// <summary>
            /// Helmet counterpart of the handheld roll: the jammed helmet mod is written back
            /// through the given equipment slot and mod index instead of the toolbelt.
            /// </summary>
            internal static void TryRollFaultAfterHelmetRefuel(EntityPlayer player, ItemValue[] slots, int slotIndex,
                ItemValue equipped, ItemValue[] mods, int modIndex, ItemValue helmetMod)
            {
                if (player?.equipment == null || helmetMod == null)
                {
                    return;
                }

                if (!TryApplyFaultRoll(player, helmetMod, out float chance, out float roll))
                {
                    return;
                }

                CommitHelmetLightModToEquipment(player, slots, slotIndex, equipped, mods, modIndex, helmetMod);
                NotifyFaultApplied(player, helmetMod, chance, roll, "helmet refuel");
            }
        }

        /// <summary>
        /// Holds a realtime stamp together with the identity hashes of the held root and flame
        /// target it was recorded for.
        /// </summary>
        private struct CandleChargedVisualStableState
        {
            internal float LastVerifiedOkRealtime;
            internal int HeldRootIdentity;
            internal int FlameTargetIdentity;
        }

        /// <summary>
        /// Holds the identity hashes of a held root and flame target with the index of the hint
        /// that matched them.
        /// </summary>
        private struct HeldFlameVisualProbePrefetch
        {
            internal int HeldRootIdentityHash;
            internal int FlameTargetIdentityHash;
            internal int WinningHintIndex;
        }

        /// <summary>
        /// Holds head-item identities, a signature of attached mod types and whether a helmet or
        /// NVG mod was present, for comparison between ticks.
        /// </summary>
        private struct HelmetLightTickSkipState
        {
            public int HeadItemIdentity;
            public int ClothingHeadItemIdentity;
            public long ModAttachmentTypeSig;
            public bool HadHelmetOrNvgMod;
        }

        /// <summary>
        /// Explicit values keep each kind's number fixed even if members are reordered.
        /// </summary>
        private enum LightDrainKind
        {
            Default = 0,
            Torch = 1,
            Candle = 2,
            BurningShaft = 3,
            MeleeFlashlight = 4,
            Helmet = 5,
            NVG = 6,
            GunFlashlight = 7,
            GunLaser = 8,
            Watch = 9
        }
    }

    /// <summary>
    /// For player inventories the game's light level is replaced entirely by the wear-aware value;
    /// other entities keep the vanilla result.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "GetLightLevel")]
    public static class InventoryGetLightLevelStealthMeterPatch
    {
        private static void Postfix(Inventory __instance, ref float __result)
        {
            EntityPlayer player = __instance?.entity as EntityPlayer;
            if (player == null)
            {
                return;
            }

            __result = HandheldLightDurabilityPatch.ComputeStealthLightLevelRespectingItemWearDepletion(player,
                __instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_Radial), "handleActivatableItemCommand")]
    public static class XUiC_RadialBurningShaftVisualBridge
    {
        /// <summary>
        /// Returning false skips the game's own toggle. Helmet and NVG mods, other lights and
        /// burning-shaft mods each follow their own branch, and any exception falls back to vanilla
        /// behaviour.
        /// </summary>
        private static bool Prefix(XUiC_Radial __instance, int _commandIndex)
        {
            try
            {
                if (__instance == null)
                {
                    return true;
                }

                EntityPlayerLocal player = __instance.xui?.playerUI?.entityPlayer;
                if (player == null)
                {
                    return true;
                }

                System.Collections.Generic.List<ItemValue> list = __instance.activatableItemPool;
                if (list == null || _commandIndex < 0 || _commandIndex >= list.Count)
                {
                    return true;
                }

                ItemValue activatable = list[_commandIndex];
                string activatableClassName = activatable?.ItemClass?.Name ?? string.Empty;
                // Helmet light and night vision mods are matched by a case-insensitive substring
                // of the class name. They are checked against fuel the player carries rather than
                // the held item.
                if (activatableClassName.IndexOf("modArmorHelmetLight", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                    activatableClassName.IndexOf("modArmorNightVision", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Only switching on is ever blocked; switching off always passes through to
                    // vanilla.
                    if (!activatable.Activated)
                    {
                        // Blocked when the mod is jammed, or when it is empty and the player has
                        // no known fuel to refill it with.
                        if (HandheldLightDurabilityPatch.LightMechanicalFault.IsMechanicallyFaulted(activatable) ||
                            (HandheldLightDurabilityPatch.IsLightValueDepleted(activatable) &&
                             !HandheldLightDurabilityPatch.PlayerHasKnownFuelForMod(player, activatable)))
                        {
                            HandheldLightDurabilityPatch.ShowLightCannotTurnOnTooltip(player, null, activatable);
                            return false;
                        }
                    }

                    return true;
                }

                ItemValue holding = player.inventory?.holdingItemItemValue;
                if (holding == null)
                {
                    return true;
                }

                // Lights that are not burning-shaft mods keep the vanilla toggle and are only
                // gated on jam and on being empty without fuel.
                if (!HandheldLightDurabilityPatch.IsBurningShaftMod(activatable))
                {
                    if (!activatable.Activated && HandheldLightDurabilityPatchResolve.IsLight(activatable))
                    {
                        if (HandheldLightDurabilityPatch.LightMechanicalFault.IsMechanicallyFaulted(activatable) ||
                            (HandheldLightDurabilityPatch.IsLightValueDepleted(activatable) &&
                             !HandheldLightDurabilityPatch.PlayerHasKnownFuelForTarget(player, holding, activatable)))
                        {
                            HandheldLightDurabilityPatch.ShowLightCannotTurnOnTooltip(player, holding, activatable);
                            return false;
                        }
                    }

                    return true;
                }

                // The burning-shaft path performs the toggle itself. The shared event parameters
                // are primed with the player's context first, so the activate and deactivate
                // events see the correct self entity.
                MinEventParams.CopyTo(player.MinEventContext, MinEventParams.CachedEventParam);
                MinEventParams.CachedEventParam.Self = player;

                // The radial's own pool is cleared and refilled in place so the command index maps
                // onto a fresh list. If the index now falls outside it, nothing is toggled and
                // vanilla stays skipped.
                list.Clear();
                player.CollectActivatableItems(list);
                if (_commandIndex >= list.Count)
                {
                    return false;
                }

                ItemValue vanillaMatch = list[_commandIndex];
                if (vanillaMatch == null || !HandheldLightDurabilityPatch.IsBurningShaftMod(vanillaMatch))
                {
                    return false;
                }

                // When switching on, an empty shaft is refilled first if the player has known
                // fuel. Depletion is then checked again, so a refill that did not happen still
                // blocks activation.
                bool nextActivated = !vanillaMatch.Activated;
                if (nextActivated)
                {
                    ItemStack heldStack = player.inventory?.holdingItemStack;
                    bool hasKnownFuel = HandheldLightDurabilityPatch
                        .PlayerHasKnownFuelForTarget(player, holding, vanillaMatch);
                    if (HandheldLightDurabilityPatch.IsLightValueDepleted(vanillaMatch) && hasKnownFuel && heldStack != null)
                    {
                        HandheldLightDurabilityPatch.TryImmediateHeldRefill(player, heldStack);
                    }

                    if (HandheldLightDurabilityPatch.IsLightValueDepleted(vanillaMatch) ||
                        HandheldLightDurabilityPatch.LightMechanicalFault.IsMechanicallyFaulted(vanillaMatch))
                    {
                        HandheldLightDurabilityPatch.ShowLightCannotTurnOnTooltip(player, holding, vanillaMatch);
                        return false;
                    }
                }

                // The event is fired before Activated is changed, with the held item set as the
                // event's item value.
                MinEventTypes evt = nextActivated
                    ? MinEventTypes.onSelfItemActivate
                    : MinEventTypes.onSelfItemDeactivate;
                MinEventParams.CachedEventParam.ItemValue = holding;
                vanillaMatch.FireEvent(evt, MinEventParams.CachedEventParam);
                vanillaMatch.Activated = nextActivated;

                // Marking the stats dirty and raising the toolbelt change lets the UI and player
                // stats pick up the new activation state.
                player.bPlayerStatsChanged = true;
                player.inventory?.CallOnToolbeltChangedInternal();
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning(
                    $"[Realism Overhaul] Burning-shaft activation override failed; falling back to vanilla: {ex.Message}");
                return true;
            }

            // After a handled toggle vanilla must not run, or it would flip Activated a second
            // time and undo the change.
            return false;
        }
    }

    [HarmonyPatch(typeof(EntityPlayerLocal), "LateUpdate")]
    public static class HandheldLightVisualLateEnforcePatch
    {
        /// <summary>
        /// Time of the last flame sweep. The -1000 start lets the first sweep run at once.
        /// </summary>
        private static float _lastEmptyFlameTransformSweepTime = -1000f;

        /// <summary>
        /// Runs after the player's own LateUpdate each frame and only acts when the held light's
        /// target has reached its maximum use count, so an empty or jammed light loses its beams,
        /// emissive materials and flames even if other code turned them back on.
        /// </summary>
        private static void Postfix(EntityPlayerLocal __instance)
        {
            EntityPlayerLocal player = __instance;
            if (player == null || player.inventory == null)
            {
                return;
            }

            ItemStack holdStack = player.inventory.holdingItemStack;
            if (holdStack == null || holdStack.IsEmpty() || holdStack.itemValue == null)
            {
                return;
            }

            ItemValue durabilityTarget = HandheldLightDurabilityPatch.GetLightDurabilityTarget(holdStack.itemValue);
            if (durabilityTarget == null)
            {
                return;
            }

            int maxUses = HandheldLightDurabilityPatch.ResolveMaxUses(durabilityTarget);
            if (maxUses <= 0)
            {
                return;
            }

            // Clamping and then comparing against the maximum minus float.Epsilon means it only
            // goes on at a full count. With a maximum of 600, UseTimes of 599.5 returns early,
            // while 600 or more proceeds.
            float useTimes = Mathf.Clamp(durabilityTarget.UseTimes, 0f, maxUses);
            if (useTimes < maxUses - float.Epsilon)
            {
                return;
            }

            Transform held = player.inventory.HeldModel();
            if (held == null)
            {
                return;
            }

            ItemValue rigRoot = holdStack.itemValue;

            // Gun flashlight and laser suppression run on every qualifying frame; only the flame
            // sweep below is throttled.
            if (HandheldLightDurabilityPatch.IsDrainProfileGunFlashlight(durabilityTarget))
            {
                HandheldLightDurabilityPatch.SuppressThirdPartyGunFlashlightEmissiveMaterials(held);
            }

            if (HandheldLightDurabilityPatch.IsDrainProfileGunLaser(durabilityTarget))
            {
                HandheldLightDurabilityPatch.ForceDisableLineRenderersUnderThirdPartyCombo(held);
                HandheldLightDurabilityPatch.SuppressThirdPartyGunLaserEmissiveMaterials(held);
            }

            if (!HandheldLightDurabilityPatch.IsHandheldFlameRigDurabilityTarget(durabilityTarget))
            {
                return;
            }

            float clock = Time.realtimeSinceStartup;
            // Flame sweeps run at most once every 0.2 seconds of real time, because they search
            // the held model by name.
            if (clock - _lastEmptyFlameTransformSweepTime < 0.2f)
            {
                return;
            }

            _lastEmptyFlameTransformSweepTime = clock;
            // FlameRootNameWorkList is a shared list that FillFlameRootNameList refills for every
            // sweep, so it must not be kept between calls.
            HandheldLightDurabilityPatch.FillFlameRootNameList(rigRoot, durabilityTarget, HandheldLightDurabilityPatch.FlameRootNameWorkList);
            System.Collections.Generic.List<string> flameRootNames = HandheldLightDurabilityPatch.FlameRootNameWorkList;
            for (int i = 0; i < flameRootNames.Count; i++)
            {
                string rootName = flameRootNames[i];
                Transform flameRoot = HandheldLightDurabilityPatch.FindFlameSubTransform(held, rootName);
                if (flameRoot == null)
                {
                    continue;
                }

                // When the flame path shares its transform with the mesh, only the effects are
                // turned off so the item stays visible; this runs even if the root is inactive.
                // Other flame roots are disabled whole, and only while still active in the
                // hierarchy.
                bool particlesOnlyFlame = HandheldLightDurabilityPatch.FlamePathCoLocatesMeshWithLight(rootName);
                bool shouldRunFlameDisable = particlesOnlyFlame || flameRoot.gameObject.activeInHierarchy;
                if (!shouldRunFlameDisable)
                {
                    continue;
                }

                if (particlesOnlyFlame)
                {
                    HandheldLightDurabilityPatch.DisableFlameVisualEffectsOnly(flameRoot);
                }
                else
                {
                    HandheldLightDurabilityPatch.DisableFlameVisualRoot(flameRoot);
                }
            }

            // Empty candles also have first-person particle roots destroyed and every light under
            // the held model disabled, on top of the flame-root handling.
            if (HandheldLightDurabilityPatch.IsDrainProfileCandle(durabilityTarget))
            {
                HandheldLightDurabilityPatch.DestroyHeldCandleFirstPersonParticleRoots(held);
                HandheldLightDurabilityPatch.DisableAllLightsUnderHeldForEmptyCandle(held);
            }
        }
    }

    internal static class BlockItemShowQuality
    {
        /// <summary>
        /// True only when the block's ShowQuality property is present and parses as true.
        /// </summary>
        internal static bool BlockDeclaresShowQuality(Block block)
        {
            if (block?.Properties == null)
            {
                return false;
            }

            string raw = block.Properties.GetString(ItemClass.PropShowQuality);
            return !string.IsNullOrEmpty(raw) && StringParsers.ParseBool(raw, 0, -1, true);
        }

        internal static bool WantsQualityUi(ItemClass ic)
        {
            if (ic == null)
            {
                return false;
            }

            if (ic.ShowQualityBar)
            {
                return true;
            }

            return ic.IsBlock() && BlockDeclaresShowQuality(ic.GetBlock());
        }

        /// <summary>
        /// Gives a block item a quality bar when its block asks for one. The stack size is capped
        /// at 1 so each unit keeps its own quality and wear; items that already show a bar are left
        /// untouched.
        /// </summary>
        internal static void ApplyFromBlockIfNeeded(ItemClassBlock ic)
        {
            if (ic == null || ic.ShowQualityBar)
            {
                return;
            }

            if (!BlockDeclaresShowQuality(ic.GetBlock()))
            {
                return;
            }

            ic.ShowQualityBar = true;
            if (ic.Stacknumber != null && ic.Stacknumber.Value > 1)
            {
                ic.Stacknumber.Value = 1;
            }
        }
    }

    [HarmonyPatch(typeof(ItemClassBlock), "Init")]
    public static class ItemClassBlockInitShowQualityFromBlockPatch
    {
        /// <summary>
        /// Runs once per block item class right after Init, when the block's properties can be
        /// read.
        /// </summary>
        private static void Postfix(ItemClassBlock __instance)
        {
            BlockItemShowQuality.ApplyFromBlockIfNeeded(__instance);
        }
    }

    [HarmonyPatch(typeof(ItemClass), "get_HasQuality")]
    public static class ItemClassHasQualityHeldLightPatch
    {
        /// <summary>
        /// Per-thread guard: the helpers called below may read HasQuality again, which would
        /// re-enter this postfix and recurse. Because it is ThreadStatic, other threads are never
        /// blocked by it.
        /// </summary>
        [System.ThreadStatic] private static bool _suppressHeldLightHasQualityPostfix;

        /// <summary>
        /// Runs after other postfixes and can only raise false to true, so it never removes quality
        /// from an item that already reports it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemClass __instance, ref bool __result)
        {
            if (__result)
            {
                return;
            }

            if (_suppressHeldLightHasQualityPostfix)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            _suppressHeldLightHasQualityPostfix = true;
            try
            {
                if (!HandheldLightDurabilityPatch.ItemClassShouldForceHeldLightTierUi(__instance))
                {
                    return;
                }

                if (!BlockItemShowQuality.WantsQualityUi(__instance))
                {
                    return;
                }

                // Quality is forced only when the class qualifies for the held-light tier display
                // and also wants a quality bar.
                __result = true;
            }
            finally
            {
                _suppressHeldLightHasQualityPostfix = false;
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemStack), "GetBindingValueInternal")]
    public static class ItemStackHideFuelLightQualityNumberPatch
    {
        /// <summary>
        /// Leaves every binding unchanged except the fuel-light quality bindings, which the helper
        /// may rewrite for fuel-light classes.
        /// </summary>
        private static void Postfix(XUiC_ItemStack __instance, string _bindingName, ref string _value)
        {
            if (!HandheldLightDurabilityPatch.IsFuelLightQualityBinding(_bindingName))
            {
                return;
            }

            ItemStack stack = __instance?.ItemStack;
            if (stack == null || stack.IsEmpty() || stack.itemValue?.ItemClass == null)
            {
                return;
            }

            HandheldLightDurabilityPatch.TrySuppressFuelLightQualityUiBindings(stack.itemValue.ItemClass, _bindingName,
                ref _value);
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemStack), "bindingDurabilityColor")]
    public static class ItemStackFuelLightBarColorPatch
    {
        /// <summary>
        /// Fuel lights get a neutral bar colour in place of the tier colour, to go with their
        /// hidden tier number.
        /// </summary>
        private static void Postfix(XUiC_ItemStack __instance, ref Color __result)
        {
            ItemClass ic = __instance?.ItemStack?.itemValue?.ItemClass;
            if (ic != null && HandheldLightDurabilityPatch.ItemClassShouldHideFuelLightQualityNumber(ic))
            {
                __result = HandheldLightDurabilityPatch.NeutralFuelBarColor;
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_ItemInfoWindow), "GetBindingValueInternal")]
    public static class ItemInfoWindowHideFuelLightQualityUiPatch
    {
        private static void Postfix(XUiC_ItemInfoWindow __instance, string bindingName, ref string value)
        {
            if (!HandheldLightDurabilityPatch.IsFuelLightQualityBinding(bindingName))
            {
                return;
            }

            // With no item stack in the window, the class the window was opened for is used
            // instead.
            ItemClass ic = __instance?.itemStack?.itemValue?.ItemClass ?? __instance?.itemClass;
            if (ic == null)
            {
                return;
            }

            HandheldLightDurabilityPatch.TrySuppressFuelLightQualityUiBindings(ic, bindingName, ref value);
        }
    }

    [HarmonyPatch(typeof(ItemValue), "get_MaxUseTimes")]
    public static class ItemValueMaxUseTimesRealismPatch
    {
        /// <summary>
        /// Caches results by item type shifted left 9 bits, OR'd with 256 when the item is a light
        /// (its own class or an attached mod) and with quality, which is 0 to 6 and fits the low
        /// byte. Type 1234 at quality 3 without a light, for example, gives the key 631811. A
        /// stored -1 means "let vanilla decide". The cache is never cleared.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, int> _maxUseTimesCache = new();

        /// <summary>
        /// Returning false skips vanilla and uses __result, while returning true lets the game
        /// compute the value. Both a cache hit and a fresh computation follow this rule.
        /// </summary>
        private static bool Prefix(ItemValue __instance, ref int __result)
        {
            if (__instance == null || __instance.ItemClass == null)
            {
                return true;
            }

            // Lights and wall fuel block items take their quality from
            // LightWearQualityForMaxCache. Other items with quality are clamped to 1..6, and items
            // without quality use 0.
            bool isLight = HandheldLightDurabilityPatchResolve.IsLight(__instance);
            int quality = isLight ||
                          FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(__instance.ItemClass.Name)
                ? HandheldLightDurabilityPatch.LightWearQualityForMaxCache(__instance)
                : __instance.HasQuality
                    ? Mathf.Clamp(__instance.Quality, 1, 6)
                    : 0;
            long key = ((long)__instance.type << 9) | (isLight ? 256L : 0L) | (uint)quality;
            if (_maxUseTimesCache.TryGetValue(key, out int cached))
            {
                if (cached < 0)
                {
                    return true;
                }

                __result = cached;
                return false;
            }

            int computed = ComputeMaxUseTimes(__instance, quality);
            _maxUseTimesCache[key] = computed;
            if (computed < 0)
            {
                return true;
            }

            __result = computed;
            return false;
        }

        /// <summary>
        /// Tried in order: the tier maximum for wall fuel block items, then the light-wear tier
        /// maximum, then the light base maximum. Items that are neither lights nor fuel-wear
        /// classes return -1 so vanilla applies.
        /// </summary>
        private static int ComputeMaxUseTimes(ItemValue item, int quality)
        {
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(item.ItemClass.Name) &&
                LightDurabilityShared.TryGetDegradationMaxRaw(item.ItemClass, out string wallDegText))
            {
                // Quality 0 is read as tier 1, so an item without quality still gets the first
                // tier entry.
                int wq = quality > 0 ? quality : 1;
                int wallTierDeg = LightDurabilityShared.GetTierDegradationMax(wallDegText.Split(new[] { ',' }), wq);
                if (wallTierDeg > 0)
                {
                    return wallTierDeg;
                }
            }

            if (HandheldLightDurabilityPatch.ShouldApplyLightWearDegradationMax(item) &&
                LightDurabilityShared.TryGetDegradationMaxRaw(item.ItemClass, out string wearDeg))
            {
                int wearQuality = quality > 0 ? quality : 1;
                // This changes the item itself: a quality item below 1 is raised to quality 1
                // before its tier is looked up.
                if (item.HasQuality && item.Quality < 1)
                {
                    item.Quality = 1;
                    wearQuality = 1;
                }

                int wearTierDeg =
                    LightDurabilityShared.GetTierDegradationMax(wearDeg.Split(new[] { ',' }), wearQuality);
                // A tier value of 0 or less falls through to the next source rather than being
                // returned.
                if (wearTierDeg > 0)
                {
                    return wearTierDeg;
                }
            }

            bool isLightItem = HandheldLightDurabilityPatchResolve.IsLight(item);
            if (!isLightItem && !HandheldLightDurabilityPatch.ItemClassHasLightWearFuelXml(item.ItemClass))
            {
                return -1;
            }

            return HandheldLightDurabilityPatchResolve.MaxUsesForLightBaseOrModWithoutTierHit(item);
        }
    }

    [HarmonyPatch(typeof(ItemValue), "get_MaxUseTimesUI")]
    public static class ItemValueMaxUseTimesUiRealismPatch
    {
        /// <summary>
        /// The UI maximum mirrors the wear maximum for lights and wall fuel items, so the bar and
        /// the real limit agree; a non-positive wear maximum leaves the vanilla value.
        /// </summary>
        private static void Postfix(ItemValue __instance, ref int __result)
        {
            if (__instance == null || __instance.ItemClass == null)
            {
                return;
            }

            if (!HandheldLightDurabilityPatchResolve.IsLight(__instance) &&
                !FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(__instance.ItemClass.Name))
            {
                return;
            }

            int realismMax = __instance.MaxUseTimes;
            if (realismMax > 0)
            {
                __result = realismMax;
            }
        }
    }

    internal static class HandheldLightDurabilityPatchResolve
    {
        /// <summary>
        /// True if the item's own class is a fuel-wear light, or if any direct modification is.
        /// Only one level of modifications is checked.
        /// </summary>
        internal static bool IsLight(ItemValue itemValue)
        {
            if (itemValue?.ItemClass == null)
            {
                return false;
            }

            if (ItemValueClassIsLight(itemValue.ItemClass))
            {
                return true;
            }

            ItemValue[] cm = itemValue.modifications;
            if (cm == null)
            {
                return false;
            }

            for (int i = 0; i < cm.Length; i++)
            {
                ItemValue m = cm[i];
                if (m?.ItemClass != null &&
                    (ItemValueClassIsLight(m.ItemClass) || HandheldLightDurabilityPatch.RootItemIsFuelWearLight(m)))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool ItemValueClassIsLight(ItemClass ic)
        {
            if (ic == null)
            {
                return false;
            }

            if (HandheldLightDurabilityPatch.ItemClassHasLightWearFuelXml(ic))
            {
                return true;
            }

            return HandheldLightDurabilityPatch.ItemClassIsInherentFuelWearLight(ic);
        }

        /// <summary>
        /// Returns the tier's DegradationMax entry when it is positive, otherwise 600. A quality
        /// item is treated as 1..6, and one stored below 1 is raised to 1 on the item. Results are
        /// cached per type and quality, so later changes to item XML are not picked up.
        /// </summary>
        internal static int MaxUsesForLightBaseOrModWithoutTierHit(ItemValue itemValue)
        {
            if (itemValue?.ItemClass == null)
            {
                return 0;
            }

            int quality = itemValue.HasQuality ? Mathf.Clamp(itemValue.Quality, 1, 6) : 1;
            if (itemValue.HasQuality && itemValue.Quality < 1)
            {
                itemValue.Quality = (ushort)quality;
            }

            long key = ((long)itemValue.type << 8) | (uint)quality;
            if (_lightMaxUsesCache.TryGetValue(key, out int cached))
            {
                return cached;
            }

            int max = 600;
            if (LightDurabilityShared.TryGetDegradationMaxRaw(itemValue.ItemClass, out string degText))
            {
                int tierDeg = LightDurabilityShared.GetTierDegradationMax(degText.Split(new[] { ',' }), quality);
                if (tierDeg > 0)
                {
                    max = tierDeg;
                }
            }

            _lightMaxUsesCache[key] = max;
            return max;
        }

        /// <summary>
        /// Filled on first lookup, shared by all callers and never cleared; its keys use the same
        /// type/quality packing as the MaxUseTimes cache.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, int> _lightMaxUsesCache = new();
    }
}
