/*
 * Tracks wear on handheld, worn and weapon-mounted lights. A light's wear limit comes from a
 * quality-tier degradation list, with per-frame caching. A light counts as depleted once its
 * UseTimes reaches that limit. Depletion removes the light from the stealth light sum, blocks
 * switching on toggle lights, and picks which throttled tooltip explains why a light stays off.
 * Helmet and night-vision light mods are found in equipment slots 0 and 8 and refilled from
 * inventory fuel, with a one-second cooldown per light key. All state lives in static dictionaries
 * keyed by class id, type-and-quality, entity id or light key string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
    public static partial class HandheldLightDurabilityPatch
    {
        /// <summary>
        /// Deactivates every direct child of the transform found at transformPath under the
        /// resolved parent, and disables all Light components beneath those children. The target
        /// transform itself stays active. A null player, an empty path, or a parent or target that
        /// cannot be found ends the call without changes.
        /// </summary>
        private static void ForceSetTransformChildrenInactiveLikeXml(
            EntityPlayerLocal player,
            string parentTransform,
            string transformPath
        )
        {
            if (player == null || string.IsNullOrEmpty(transformPath))
            {
                return;
            }

            Transform parent = ResolveLikeXmlParent(player, parentTransform);
            if (parent == null)
            {
                return;
            }

            Transform target = GameUtils.FindDeepChildActive(parent, transformPath);
            if (target == null)
            {
                return;
            }

            // Deactivating a child does not change childCount; the snapshot only fixes the loop
            // bound before the loop starts.
            int childCountSnapshot = target.childCount;
            for (int i = 0; i < childCountSnapshot; i++)
            {
                Transform child = target.GetChild(i);
                if (child == null)
                {
                    continue;
                }

                child.gameObject.SetActive(false);
                // includeInactive is true because the child was just deactivated, so without it
                // the lights under it would not be returned and would stay enabled.
                Light[] childLights = child.GetComponentsInChildren<Light>(true);
                if (childLights != null)
                {
                    for (int li = 0; li < childLights.Length; li++)
                    {
                        if (childLights[li] != null) childLights[li].enabled = false;
                    }
                }
            }
        }

        /// <summary>True if this item class declares any light-drain XML property (drain per tick, drain interval or light kind).</summary>
        internal static bool ItemClassHasLightWearFuelXml(ItemClass ic)
        {
            // A class without a property table can never declare the drain keys, so false is
            // returned without caching.
            if (ic?.Properties == null)
            {
                return false;
            }

            if (LightWearFuelXmlByClassId.TryGetValue(ic.Id, out bool cached))
            {
                return cached;
            }

            bool result =
                   TryGetItemPropertyStringAny(ic, PropDrainPerTickKeys, out _)
                || TryGetItemPropertyStringAny(ic, PropDrainIntervalKeys, out _)
                || TryGetItemPropertyStringAny(ic, PropLightKindKeys, out _);
            // The result is stored only once ItemClassCatalogReady reports true. An answer
            // computed before then is recomputed on later calls instead of being kept.
            if (ItemClassCatalogReady(ic)) LightWearFuelXmlByClassId[ic.Id] = result;
            return result;
        }

        /// <summary>
        /// Whether the quality-tier light-wear maximum used by <see cref="ResolveMaxUses"/> applies to this item.
        /// </summary>
        internal static bool ShouldApplyLightWearDegradationMax(ItemValue item)
        {
            // The checks run in order and the first match decides. Held-light exclusions and wall
            // fuel light block items return false; wall items get their limit from the separate
            // branch at the top of ResolveMaxUses.
            if (item?.ItemClass == null)
            {
                return false;
            }

            if (ItemClassExcludesFromHeldLightHandling(item.ItemClass))
            {
                return false;
            }

            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(item.ItemClass.Name))
            {
                return false;
            }

            if (ItemClassHasLightWearFuelXml(item.ItemClass))
            {
                return true;
            }

            if (RootItemIsFuelWearLight(item))
            {
                return true;
            }

            // Torch-like classes count only when the value is not itself a mod, so a torch-class
            // mod needs the XML or root-item checks above to qualify.
            if (ItemClassIsTorchLike(item.ItemClass) && !item.IsMod)
            {
                return true;
            }

            return false;
        }

        internal static int LightWearQualityForMaxCache(ItemValue itemValue)
        {
            // A null item is treated as quality 1, and the result always falls within 1..6. For
            // example, quality 0 gives 1 and quality 9 gives 6.
            int q = itemValue == null ? 1 : itemValue.Quality;
            if (q < 1)
            {
                q = 1;
            }

            return UnityEngine.Mathf.Clamp(q, 1, 6);
        }

        /// <summary>
        /// Returns the wear limit that UseTimes is measured against; 0 means the item has no wear
        /// limit. The value comes from the first of these that applies: the tier maximum for wall
        /// fuel light items, the tier maximum for items that pass
        /// ShouldApplyLightWearDegradationMax, the rounded MaxUseTimes, 600 for light-wear items,
        /// and otherwise 0.
        /// </summary>
        internal static int ResolveMaxUses(ItemValue itemValue)
        {
            if (itemValue == null || itemValue.ItemClass == null)
            {
                return 0;
            }

            // The cache lives for a single frame, so changes to item data are seen on the next
            // frame at the latest.
            int frame = Time.frameCount;
            if (frame != _maxUsesCacheFrame)
            {
                _maxUsesCache.Clear();
                _maxUsesCacheFrame = frame;
            }

            int q = LightWearQualityForMaxCache(itemValue);
            // The type goes in the high bits and the clamped quality in the low byte. For example,
            // type 42 at quality 3 gives 42<<8|3 = 10755, so each quality of the same item caches
            // its own limit.
            long key = ((long)itemValue.type << 8) | (uint)q;
            if (_maxUsesCache.TryGetValue(key, out int cachedMax))
            {
                return cachedMax;
            }

            string raw;
            // The raw degradation value is split on commas and a tier entry is chosen for quality
            // q. A missing, null or non-positive result falls through to the later branches.
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(itemValue.ItemClass.Name)
                && LightDurabilityShared.TryGetDegradationMaxRaw(itemValue.ItemClass, out raw)
                && LightDurabilityShared.GetTierDegradationMax(raw.Split(','), q) is int wallFuelMax
                && wallFuelMax > 0)
            {
                _maxUsesCache[key] = wallFuelMax;
                return wallFuelMax;
            }

            if (ShouldApplyLightWearDegradationMax(itemValue))
            {
                if (LightDurabilityShared.TryGetDegradationMaxRaw(itemValue.ItemClass, out string raw2))
                {
                    int tierQuality = q;
                    // This lookup writes quality 1 back into an item stored with quality below 1,
                    // so the tier entry and later reads agree with the clamped key.
                    if (itemValue.Quality < 1)
                    {
                        itemValue.Quality = 1;
                        tierQuality = 1;
                    }

                    if (LightDurabilityShared.GetTierDegradationMax(raw2.Split(','), tierQuality) is int tierMax
                        && tierMax > 0)
                    {
                        _maxUsesCache[key] = tierMax;
                        return tierMax;
                    }
                }
            }

            // MaxUseTimes is rounded, so 0.4 becomes 0 and falls through to the 600 default or to
            // 0.
            int rounded = UnityEngine.Mathf.RoundToInt(itemValue.MaxUseTimes);
            int resolved;
            if (rounded > 0)
            {
                resolved = rounded;
            }
            else if (ShouldApplyLightWearDegradationMax(itemValue))
            {
                // MaxUseTimes often stays 0 for torches/gun-mods despite UseTimes 0..MaxUse on XML.
                resolved = 600;
            }
            else
            {
                resolved = 0;
            }

            _maxUsesCache[key] = resolved;
            return resolved;
        }

        /// <summary>
        /// Converts a stored wear fraction back into UseTimes for an item, first setting its
        /// quality from placedQuality. Quality is settled before the limit is resolved, so
        /// ResolveMaxUses sees the new tier.
        /// </summary>
        internal static void ApplyPlacedFuelWearToItemValue(
            ItemValue iv,
            float wearFraction,
            int storedMax,
            int placedQuality = 0)
        {
            if (iv == null)
            {
                return;
            }

            if (placedQuality > 0 && iv.HasQuality)
            {
                int wantQ = UnityEngine.Mathf.Clamp(placedQuality, 1, 6);
                // When the quality changes or there is no modifications array, a fresh ItemValue
                // at that quality supplies the seed, modifications and cosmetic mods. Any existing
                // mods on iv are replaced.
                if (iv.Quality != wantQ || iv.modifications == null)
                {
                    ItemValue fresh = new ItemValue(iv.type, wantQ, wantQ);
                    iv.Quality = fresh.Quality;
                    iv.Seed = fresh.Seed;
                    iv.modifications = fresh.modifications;
                    iv.cosmeticMods = fresh.cosmeticMods;
                }
                else
                {
                    iv.Quality = (ushort)wantQ;
                }
            }
            else if (placedQuality > 0)
            {
                iv.Quality = (ushort)UnityEngine.Mathf.Clamp(
                    placedQuality,
                    1,
                    6);
            }
            else if (iv.HasQuality)
            {
                // With no placed quality, an item that has quality is reset to 1.
                iv.Quality = 1;
            }

            // A positive storedMax takes priority over the resolved limit. For example, fraction
            // 0.25 with storedMax 800 gives UseTimes 200, and fraction 1.5 is clamped to 800.
            int denom = storedMax > 0 ? storedMax : ResolveMaxUses(iv);
            if (denom <= 0)
            {
                return;
            }

            iv.UseTimes = UnityEngine.Mathf.Clamp(wearFraction * denom, 0f, denom);
        }

        internal static bool IsHeldLightDepleted(ItemValue held)
        {
            // The held item is first mapped to the value that carries its wear, which may be an
            // attached mod rather than the held item itself.
            return IsLightTargetDepleted(GetLightDurabilityTarget(held));
        }

        internal static bool IsLightValueDepleted(ItemValue target)
        {
            return IsLightTargetDepleted(target);
        }

        /// <summary>
        /// A null target or an item with no wear limit is never depleted. Otherwise, with limit
        /// 600, UseTimes 600 or more counts as depleted and 599.5 does not.
        /// </summary>
        private static bool IsLightTargetDepleted(ItemValue target)
        {
            if (target == null)
            {
                return false;
            }

            int maxUses = ResolveMaxUses(target);
            if (maxUses <= 0)
            {
                return false;
            }

            float clampedUse = UnityEngine.Mathf.Clamp(target.UseTimes, 0f, maxUses);
            return clampedUse >= maxUses;
        }

        /// <summary>
        /// Sums the light values of activated items and the held item for the stealth meter,
        /// leaving out lights whose wear has depleted them.
        /// </summary>
        internal static float ComputeStealthLightLevelRespectingItemWearDepletion(
            EntityPlayer player,
            Inventory inv)
        {
            if (player == null || inv == null)
            {
                return 0f;
            }

            // The static scratch list is shared, so this method must not run on two threads or be
            // re-entered while the list is being filled.
            List<ItemValue> buffer = LightLevelActivatableScratch;
            buffer.Clear();

            player.CollectActivatableItems(buffer);
            float sum = 0f;
            for (int i = 0; i < buffer.Count; i++)
            {
                ItemValue iv = buffer[i];
                if (iv == null || !iv.Activated)
                {
                    continue;
                }

                // Depleted activated lights add nothing to the sum, while lights with no wear
                // limit always add their class lightValue.
                if (ShouldSuppressClassLightValueForStealthMeter(iv))
                {
                    continue;
                }

                ItemClass cls = iv.ItemClass;
                if (cls == null)
                {
                    continue;
                }

                sum += cls.lightValue;
            }

            ItemClass held = inv.holdingItem;
            ItemValue heldRoot = inv.holdingItemStack?.itemValue; // may be empty ItemValue
            // Both the AlwaysActive class value and the LightValue property override are dropped
            // only when every wear-limited light on the held item is depleted.
            if (held != null && held.AlwaysActive != null && held.AlwaysActive.Value)
            {
                if (!ShouldSuppressHeldStealthMeterXmlExtras(heldRoot))
                {
                    sum += held.lightValue;
                }
            }

            ItemValue itemVal = inv.holdingItemItemValue;
            if (itemVal != null)
            {
                // The override is parsed with the invariant culture, so "0.5" reads the same
                // whatever the system locale is. Text that cannot be parsed is ignored.
                string lv = itemVal.GetPropertyOverride("LightValue", string.Empty);
                if (lv.Length > 0
                    && !ShouldSuppressHeldStealthMeterXmlExtras(heldRoot)
                    && float.TryParse(
                        lv,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out float parsed))
                {
                    sum += parsed;
                }
            }

            // The total is clamped to 0..1. For example, 0.6 from a helmet light plus 0.5 from a
            // held torch gives 1.
            return Mathf.Clamp01(sum);
        }

        private static bool ShouldSuppressClassLightValueForStealthMeter(ItemValue itemValue)
        {
            // Only items whose class emits light can be suppressed; a zero lightValue adds nothing
            // anyway.
            if (itemValue?.ItemClass == null || itemValue.ItemClass.lightValue <= 0f)
            {
                return false;
            }

            // When no separate durability target exists, the activated item's own wear is checked.
            ItemValue target = GetLightDurabilityTarget(itemValue) ?? itemValue;
            if (ResolveMaxUses(target) <= 0)
            {
                return false;
            }

            return IsLightTargetDepleted(target);
        }

        /// <summary>
        /// Returns true only when the held item's light-emitting targets are all wear-limited and
        /// all depleted. Targets with no lightValue are skipped, and a target without a wear limit
        /// stops suppression immediately.
        /// </summary>
        private static bool ShouldSuppressHeldStealthMeterXmlExtras(ItemValue heldRoot)
        {
            if (heldRoot == null || heldRoot.IsEmpty())
            {
                return false;
            }

            List<ItemValue> targets = CollectAllHeldLightTargets(heldRoot);
            if (targets.Count == 0)
            {
                // When no light targets are collected, the decision falls back to the single
                // durability target, or to the root item.
                ItemValue target = GetLightDurabilityTarget(heldRoot) ?? heldRoot;
                if (target?.ItemClass == null || target.ItemClass.lightValue <= 0f)
                {
                    return false;
                }

                if (ResolveMaxUses(target) <= 0)
                {
                    return false;
                }

                return IsLightTargetDepleted(target);
            }

            bool sawWearableLight = false;
            for (int i = 0; i < targets.Count; i++)
            {
                ItemValue target = targets[i];
                if (target?.ItemClass == null || target.ItemClass.lightValue <= 0f)
                {
                    continue;
                }

                if (ResolveMaxUses(target) <= 0)
                {
                    return false;
                }

                sawWearableLight = true;
                // One live light is enough to keep the held extras counted. For example, a gun
                // with a depleted flashlight and a charged laser returns false.
                if (!IsLightTargetDepleted(target))
                {
                    return false;
                }
            }

            // If no target emitted light, nothing is suppressed.
            return sawWearableLight;
        }

        /// <summary>
        /// Returns false only when at least one target needs a flashlight toggle and every such
        /// target is depleted with no usable fuel in inventory. Null input, no targets, or no
        /// toggle-style targets all allow switching on.
        /// </summary>
        internal static bool CanAnyHeldToggleLightTurnOn(EntityPlayer player, ItemValue heldRoot)
        {
            if (player == null || heldRoot == null)
            {
                return true;
            }

            List<ItemValue> targets = CollectAllHeldLightTargets(heldRoot);
            if (targets == null || targets.Count == 0)
            {
                return true;
            }

            bool anyToggleLight = false;
            for (int i = 0; i < targets.Count; i++)
            {
                ItemValue target = targets[i];
                if (target == null)
                {
                    continue;
                }

                LightDrainProfile prof = ResolveProfileForHeldLight(heldRoot, target);
                if (prof == null || !prof.RequiresFlashlightToggle)
                {
                    continue;
                }

                anyToggleLight = true;
                // Fuel in inventory lets a depleted light switch on, because refuelling can happen
                // once it is active.
                if (!IsLightTargetDepleted(target) || PlayerHasKnownFuel(player, prof))
                {
                    return true;
                }
            }

            return !anyToggleLight;
        }

        internal static void ShowEmptyToggleLightTooltip(EntityPlayerLocal player, ItemValue held)
        {
            if (player == null || held == null)
            {
                return;
            }

            // The first target that is mechanically faulted or depleted is the one the tooltip
            // names. Without one, the durability target, and then the held item, is used.
            ItemValue empty = null;
            List<ItemValue> all = CollectAllHeldLightTargets(held);
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    ItemValue t = all[i];
                    if (t != null && (LightMechanicalFault.IsMechanicallyFaulted(t) || IsLightTargetDepleted(t)))
                    {
                        empty = t;
                        break;
                    }
                }
            }

            ShowLightCannotTurnOnTooltip(player, held, empty ?? GetLightDurabilityTarget(held) ?? held);
        }

        internal static void ShowLightCannotTurnOnTooltip(
            EntityPlayerLocal player,
            ItemValue heldRoot,
            ItemValue light)
        {
            if (player == null || light?.ItemClass == null)
            {
                return;
            }

            // One realtime timestamp is shared by all lights, so any two tooltips less than 0.35
            // seconds apart show only the first.
            float now = Time.realtimeSinceStartup;
            if (now - _lastEmptyToggleTooltipRealtime < 0.35f)
            {
                return;
            }

            _lastEmptyToggleTooltipRealtime = now;

            string lightName = light.ItemClass.GetLocalizedItemName();
            string message;
            // A mechanical fault takes priority over an empty message, even when the light is also
            // depleted.
            if (LightMechanicalFault.IsMechanicallyFaulted(light))
            {
                message = FormatLoc("ttLightBroken", "{0} is broken. Repair it to use again.", lightName);
            }
            else
            {
                LightDrainProfile profile = heldRoot != null
                    ? ResolveProfileForHeldLight(heldRoot, light)
                    : ResolveProfileForAnyLight(light);
                // Only the first fuel in the profile, or in the shared default list, is named in
                // the message, together with the count GetFuelConsumeCount gives for index 0.
                string[] fuelNames = profile?.FuelItemNames;
                if (fuelNames == null || fuelNames.Length == 0)
                {
                    fuelNames = SharedDefaultFuelItems;
                }

                string fuelName = fuelNames[0];
                ItemClass fuel = ItemClass.GetItemClass(fuelName, false);
                string fuelText = fuel != null
                    ? fuel.GetLocalizedItemName()
                    : fuelName;
                string needText = GetFuelConsumeCount(profile, 0) + "x " + fuelText;
                // A fuel whose item name contains "Battery" or "18650", in any letter case, gets
                // the battery wording; every other fuel gets the fuel wording.
                bool isBattery =
                    fuelName.IndexOf("Battery", StringComparison.OrdinalIgnoreCase) >= 0
                    || fuelName.IndexOf("18650", StringComparison.OrdinalIgnoreCase) >= 0;
                message = isBattery
                    ? FormatLoc("ttLightBatteryEmptyNeed", "{0}: battery empty. Need {1}.", lightName, needText)
                    : FormatLoc("ttLightFuelEmptyNeed", "{0}: out of fuel. Need {1}.", lightName, needText);
            }

            GameManager.ShowTooltip(player, message, false);
        }

        internal static bool PlayerHasKnownFuelForMod(EntityPlayer player, ItemValue mod)
        {
            return PlayerHasKnownFuel(player, ResolveProfileForAnyLight(mod));
        }

        private static string FormatLoc(string key, string fallback, params object[] args)
        {
            // Localized text is used as a composite format string with the same arguments as the
            // fallback, so it may use only placeholders up to the number of arguments passed.
            string format = Localization.Exists(key)
                ? Localization.Get(key)
                : fallback;
            return string.Format(format, args);
        }

        /// <summary>
        /// Equipment indices searched for helmet and night-vision light mods; an index beyond the
        /// equipment array is skipped.
        /// </summary>
        private static readonly int[] HelmetNvgEquipmentSlotIndices = { 0, 8 };

        /// <summary>
        /// Every out value is reset first, so a false return leaves them all at null or -1. Mods
        /// are matched by name substring, and a later match overwrites an earlier one, so the last
        /// helmet light and the last night-vision mod found are reported.
        /// </summary>
        private static bool TryGetHelmetLightModLocation(
            EntityPlayer player,
            out ItemValue[] slots,
            out int helmetSlotIndex,
            out ItemValue helmetEquipped,
            out ItemValue[] helmetMods,
            out int helmetModIndex,
            out ItemValue helmetMod,
            out int nvgSlotIndex,
            out ItemValue nvgEquipped,
            out ItemValue[] nvgMods,
            out int nvgModIndex,
            out ItemValue NVGMod)
        {
            slots = null;
            helmetSlotIndex = -1;
            helmetEquipped = null;
            helmetMods = null;
            helmetModIndex = -1;
            helmetMod = null;
            nvgSlotIndex = -1;
            nvgEquipped = null;
            nvgMods = null;
            nvgModIndex = -1;
            NVGMod = null;

            slots = EquipmentItems(player?.equipment);
            if (slots == null)
            {
                return false;
            }

            for (int slotIx = 0; slotIx < HelmetNvgEquipmentSlotIndices.Length; slotIx++)
            {
                int idx = HelmetNvgEquipmentSlotIndices[slotIx];
                if (idx < 0 || idx >= slots.Length)
                {
                    continue;
                }

                ItemValue equipped = slots[idx];
                if (equipped?.ItemClass == null)
                {
                    continue;
                }

                ItemValue[] mods = equipped.modifications;
                if (mods == null)
                {
                    continue;
                }

                for (int i = 0; i < mods.Length; i++)
                {
                    ItemValue mod = mods[i];
                    if (mod == null || mod.ItemClass == null)
                    {
                        continue;
                    }

                    string modName = mod.ItemClass.Name;
                    if (modName.IndexOf("modArmorHelmetLight", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        helmetSlotIndex = idx;
                        helmetEquipped = equipped;
                        helmetMods = mods;
                        helmetModIndex = i;
                        helmetMod = mod;
                        // The continue means a mod name containing both substrings is recorded
                        // only as the helmet light.
                        continue;
                    }

                    if (modName.IndexOf("modArmorNightVision", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        nvgSlotIndex = idx;
                        nvgEquipped = equipped;
                        nvgMods = mods;
                        nvgModIndex = i;
                        NVGMod = mod;
                    }
                }
            }

            return helmetMod != null || NVGMod != null;
        }

        /// <summary>
        /// Refills a helmet light mod by taking fuel from the player. Fuels are tried in profile
        /// order, falling back to the shared default list. It refuses when the mod is faulted or
        /// the light key is still on its cooldown.
        /// </summary>
        private static bool TryRefillHelmetLight(
            EntityPlayer player,
            ItemValue[] slots,
            int slotIndex,
            ItemValue equipped,
            ItemValue[] mods,
            int modIndex,
            ItemValue helmetMod,
            LightDrainProfile profile,
            string lightKey)
        {
            if (helmetMod == null)
            {
                return false;
            }
            if (LightMechanicalFault.IsMechanicallyFaulted(helmetMod))
            {
                return false;
            }

            if (!CanConsumeFuelNow(player, lightKey))
            {
                return false;
            }

            string[] fuelNames = profile?.FuelItemNames;
            if (fuelNames == null || fuelNames.Length == 0)
            {
                fuelNames = SharedDefaultFuelItems;
            }

            for (int fi = 0; fi < fuelNames.Length; fi++)
            {
                ItemValue fIv = ItemClass.GetItem(fuelNames[fi], false);
                if (fIv?.ItemClass == null)
                {
                    continue;
                }

                ItemValue fuel = new ItemValue(fIv.ItemClass.Id, false);
                int need = GetFuelConsumeCount(profile, fi);
                // The count is checked before removal, so an attempt that would only partly
                // succeed does not start on that fuel.
                if (GetAggregateFuelItemCount(player, fuel) >= need && TryRemoveFuelFromPlayer(player, fuel, need))
                {
                    // Wear resets fully to 0, the mod is written back into its helmet, and the
                    // cooldown is stamped before the fault roll.
                    helmetMod.UseTimes = 0f;
                    CommitHelmetLightModToEquipment(player, slots, slotIndex, equipped, mods, modIndex, helmetMod);
                    MarkFuelConsumed(player, lightKey);
                    LightMechanicalFault.TryRollFaultAfterHelmetRefuel(
                        player, slots, slotIndex, equipped, mods, modIndex, helmetMod);
                    // If the roll faults the mod, false is returned even though the fuel has
                    // already been consumed and wear reset.
                    return !LightMechanicalFault.IsMechanicallyFaulted(helmetMod);
                }
            }

            return false;
        }

        /// <summary>
        /// Only successful refuels start the cooldown. For example, a refuel at 100.0 s blocks
        /// further refuels until realtime passes 101.0 s, since the comparison is strictly greater.
        /// </summary>
        private static bool CanConsumeFuelNow(EntityPlayer player, string lightKey)
        {
            if (player == null || string.IsNullOrEmpty(lightKey))
            {
                return false;
            }

            float now = Time.realtimeSinceStartup;
            if (!LastSuccessfulRefuelByLightKey.TryGetValue(lightKey, out float lastFuel))
            {
                return true;
            }

            return now - lastFuel > 1f;
        }

        private static void MarkFuelConsumed(EntityPlayer player, string lightKey)
        {
            if (player == null || string.IsNullOrEmpty(lightKey))
            {
                return;
            }

            LastSuccessfulRefuelByLightKey[lightKey] = Time.realtimeSinceStartup;
        }

        private static void CommitHelmetLightModToEquipment(
            EntityPlayer player,
            ItemValue[] slots,
            int slotIndex,
            ItemValue equipped,
            ItemValue[] mods,
            int modIndex,
            ItemValue helmetMod)
        {
            // Invalid indices or a null array leave the equipment untouched. On success the array
            // is reassigned so the helmet item's modifications property receives the updated mod.
            if (player?.equipment == null || slots == null || mods == null || slotIndex < 0 || modIndex < 0)
            {
                return;
            }

            mods[modIndex] = helmetMod;
            equipped.modifications = mods;
        }

        internal static bool PlayerHasKnownFuel(EntityPlayer player)
        {
            return PlayerHasKnownFuel(player, IntrinsicDefaultLightProfile);
        }

        internal static bool PlayerHasKnownFuelForTarget(EntityPlayer player, ItemValue heldRoot, ItemValue durabilityTarget)
        {
            return PlayerHasKnownFuel(player, ResolveProfileForHeldLight(heldRoot, durabilityTarget));
        }

        private static bool PlayerHasKnownFuel(EntityPlayer player, LightDrainProfile profile)
        {
            return PlayerHasKnownFuelUncached(player, profile);
        }

        /// <summary>
        /// True when any listed fuel is present in at least the count GetFuelConsumeCount gives for
        /// its index. Names that do not resolve to an item class are skipped.
        /// </summary>
        private static bool PlayerHasKnownFuelUncached(EntityPlayer player, LightDrainProfile profile)
        {
            if (player == null)
            {
                return false;
            }

            string[] fuelNames = profile?.FuelItemNames;
            if (fuelNames == null || fuelNames.Length == 0)
            {
                fuelNames = SharedDefaultFuelItems;
            }

            for (int fi = 0; fi < fuelNames.Length; fi++)
            {
                int need = GetFuelConsumeCount(profile, fi);
                ItemValue fIv = ItemClass.GetItem(fuelNames[fi], false);
                if (fIv?.ItemClass == null)
                {
                    continue;
                }

                ItemValue fuel = new ItemValue(fIv.ItemClass.Id, false);
                if (GetAggregateFuelItemCount(player, fuel) >= need)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Drain and refuel settings for one kind of light. The order of FuelItemNames sets the
        /// order in which fuels are tried and the index passed to GetFuelConsumeCount.
        /// </summary>
        private sealed class LightDrainProfile
        {
            internal LightDrainKind Kind;
            internal string Id;
            internal float DrainIntervalSeconds;
            internal float DrainPerTick;
            internal string[] FuelItemNames;
            internal int FuelAmountPerRefill;
            internal int[] FuelAmountsPerRefill;
            internal bool RequiresFlashlightToggle;
            internal bool IsFlameStyle;
            internal bool IsMeleeFlashlight;
        }

        /// <summary>
        /// Built-in drain settings for a light, held as an immutable value alongside its LegacyId.
        /// </summary>
        private readonly struct IntrinsicLightDefaults
        {
            internal readonly string LegacyId;
            internal readonly float DrainIntervalSeconds;
            internal readonly float DrainPerTick;
            internal readonly string[] FuelItemNames;
            internal readonly bool RequiresFlashlightToggle;
            internal readonly bool IsFlameStyle;
            internal readonly bool IsMeleeFlashlight;

            internal IntrinsicLightDefaults(
                string legacyId,
                float drainIntervalSeconds,
                float drainPerTick,
                string[] fuelItemNames,
                bool requiresFlashlightToggle,
                bool isFlameStyle,
                bool isMeleeFlashlight)
            {
                LegacyId = legacyId;
                DrainIntervalSeconds = drainIntervalSeconds;
                DrainPerTick = drainPerTick;
                FuelItemNames = fuelItemNames;
                RequiresFlashlightToggle = requiresFlashlightToggle;
                IsFlameStyle = isFlameStyle;
                IsMeleeFlashlight = isMeleeFlashlight;
            }
        }

        /// <summary>
        /// Per held root, records material emission layers and light enabled states. Initialized
        /// marks whether the capture has already run.
        /// </summary>
        private sealed class WatchRootStripState
        {
            internal bool Initialized;
            internal readonly List<WatchMatLayer> MatLayers;
            internal readonly List<WatchLightLayer> LightLayers;

            internal WatchRootStripState()
            {
                MatLayers = new List<WatchMatLayer>(8);
                LightLayers = new List<WatchLightLayer>(2);
            }
        }

        /// <summary>
        /// Values captured from one material slot of a renderer: emission colour, emission keyword
        /// presence and global illumination flags, with SavedGi noting whether those flags were
        /// stored.
        /// </summary>
        private sealed class WatchMatLayer
        {
            internal Renderer R;
            internal int MatIndex;
            internal Color Emission;
            internal bool HadEmissionKeyword;
            internal MaterialGlobalIlluminationFlags GiFlags;
            internal bool SavedGi;
        }

        /// <summary>
        /// One light and whether it was enabled when captured.
        /// </summary>
        private sealed class WatchLightLayer
        {
            internal Light L;
            internal bool WasEnabled;
        }

        /// <summary>
        /// Item-name fragments listed as lights. The helmet and night-vision entries are the same
        /// substrings that TryGetHelmetLightModLocation searches for.
        /// </summary>
        private static readonly string[] LightNameTokens =
        {
            "meleeToolFlashlight02",
            "meleeToolTorch",
            "torch",
            "candle",
            "modGunFlashlight",
            "modGunFlashlights",
            "modArmorHelmetLight",
            "modArmorNightVision",
            "modMeleeClubBurningShaft",
            "modGunLaserSight",
            "modGunLaserSights",
            "WatchwithCompas",
            "PocketWatch"
        };

        /// <summary>
        /// Material and transform names used to find the glow and light objects of third-party gun
        /// flashlight and laser attachments.
        /// </summary>
        private static readonly string[] ThirdPartyGunFlashlightMaterialNameHints = { "flashlight02_glow" };
        internal static readonly string[] ThirdPartyGunFlashlightTransformLeaves = { "flashlight02_glow" };
        private static readonly string[] ThirdPartyGunLaserMaterialNameHints = { "attachment_laser_glow" };
        internal static readonly string[] ThirdPartyGunLaserTransformLeaves = { "attachment_laser_glow" };
        internal static readonly string[] ThirdPartyGunFlashlightTransformPaths =
        {
            "flashlight_lightSource_3rdPV"
        };
        internal static readonly string[] ThirdPartyGunLaserTransformPaths =
        {
            "gunlaser_3rdPV/gunlaser_3rdPV"
        };

        /// <summary>
        /// Each array lists alternative XML property names for one setting, tried by
        /// TryGetItemPropertyStringAny. For example, a fuel list may be declared as either
        /// LightFuelItem or LightFuelItems.
        /// </summary>
        private static readonly string[] PropLightKindKeys = { "LightKind" };
        private static readonly string[] PropDrainIntervalKeys =
        {
            "LightDrainInterval"
        };
        private static readonly string[] PropDrainPerTickKeys = { "LightDrainPerTick" };
        private static readonly string[] PropFuelItemsKeys = { "LightFuelItem", "LightFuelItems" };
        private static readonly string[] PropLightFuelAmountKeys = { "LightFuelAmount" };
        private static readonly string[] PropRequiresToggleKeys = { "RequiresToggle" };
        private static readonly string[] PropFlameStyleKeys = { "FlameStyle" };
        private static readonly string[] PropMeleeHeldKeys = { "LightMeleeHeld" };

        /// <summary>
        /// Fallback fuels used whenever a profile lists none. Order matters: refills try them first
        /// to last, and the tooltip names ammoGasCan.
        /// </summary>
        private static readonly string[] SharedDefaultFuelItems = { "ammoGasCan", "resourceAnimalFat", "resourceOil", "carBattery", "resourcePaint", "resource9VBattery" };
        private static readonly string[] TorchFuelItem = { "ammoGasCan" };
        private static readonly string[] CandleFuelItem = { "resourceOil" };
        private static readonly string[] BurningShaftFuelItem = { "ammoGasCan" };
        private static readonly string[] MeleeFlashlightFuelItem = { "resourcePaint" };
        private static readonly string[] HelmetFuelItem = { "resourceAnimalFat" };
        private static readonly string[] NVGFuelItem = { "resourceAnimalFat" };
        private static readonly string[] GunFlashlightFuelItem = { "resourcePaint" };
        private static readonly string[] GunLaserFuelItem = { "carBattery" };
        private static readonly string[] WatchFuelItem = { "carBattery", "resourcePaint" };

        /// <summary>
        /// Per-class boolean caches keyed by ItemClass.Id, which avoid repeated property lookups.
        /// </summary>
        private static readonly Dictionary<int, bool> ExcludeHeldLightByClassId = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> LightWearFuelXmlByClassId = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> InherentFuelLightByClassId = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> ForceHeldLightTierUiByClassId = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> HideFuelLightQualityNumberByClassId = new Dictionary<int, bool>();
        /// <summary>
        /// Static initializers in one file run in the order they are written, so this profile is
        /// built after every field above it.
        /// </summary>
        private static readonly LightDrainProfile IntrinsicDefaultLightProfile =
            BuildLightDrainProfile(null, LightDrainKind.Default);

        private static readonly Dictionary<int, LightDrainProfile> _profileCacheByType =
            new Dictionary<int, LightDrainProfile>();
        /// <summary>
        /// Timestamps keyed by light key string. LastSuccessfulRefuelByLightKey alone drives the
        /// one-second refuel cooldown in CanConsumeFuelNow.
        /// </summary>
        private static readonly Dictionary<string, float> LastDrainByLightKey = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> LastRefuelAttemptByLightKey = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> LastSuccessfulRefuelByLightKey =
            new Dictionary<string, float>();
        private static readonly Dictionary<int, int> LastHoldingStateByEntity = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> CandleHeldAttachmentRefreshDueFrame =
            new Dictionary<int, int>();
        private static readonly Dictionary<string, float> LastEmptyVisualEnforceByLightKey =
            new Dictionary<string, float>();
        private static readonly Dictionary<string, Transform> HeldFlameSubTransformResolveCache =
            new Dictionary<string, Transform>(48, StringComparer.Ordinal);

        private static readonly Dictionary<int, HeldFlameVisualProbePrefetch> HeldFlameVisualProbePrefetchByEntityId =
            new Dictionary<int, HeldFlameVisualProbePrefetch>(4);

        internal static readonly List<string> FlameRootNameWorkList = new List<string>(24);

        /// <summary>
        /// Reused by the stealth light sum so each call avoids a new list allocation.
        /// </summary>
        private static readonly List<ItemValue> LightLevelActivatableScratch = new List<ItemValue>(32);

        internal static readonly UnityEngine.Color32 NeutralFuelBarColor = new UnityEngine.Color32(232, 168, 72, 255);

        private static readonly CachedStringFormatterXuiRgbaColor NeutralFuelBarColorFormatter =
            new CachedStringFormatterXuiRgbaColor();

        private static readonly Dictionary<long, string> _lightStateKeyCache = new Dictionary<long, string>();
        private static ItemValue[] _equipmentItemsBuffer = new ItemValue[0];
        private static readonly List<ItemValue> _reusableTargetList = new List<ItemValue>(4);
        private static readonly Dictionary<int, float> ToolbeltNotifiedFillByEntity = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastHeldCandleVisualEnsureRealtime =
            new Dictionary<int, float>();

        private static readonly Dictionary<int, CandleChargedVisualStableState>
            CandleChargedVisualStableByEntityId = new Dictionary<int, CandleChargedVisualStableState>();
        private static readonly Dictionary<long, HashSet<string>> _configuredLightNameCache =
            new Dictionary<long, HashSet<string>>();
        private static readonly Dictionary<int, float> LastHeldWarmTintRealtimeByEntityId =
            new Dictionary<int, float>();
        private static readonly Dictionary<int, WatchRootStripState> _watchRootStripStateByHeldRoot =
            new Dictionary<int, WatchRootStripState>();

        private static readonly Dictionary<int, HelmetLightTickSkipState> HelmetLightTickSkipByEntityId =
            new Dictionary<int, HelmetLightTickSkipState>();

        /// <summary>
        /// Holds limits keyed by type and quality. It is emptied whenever ResolveMaxUses runs in a
        /// frame other than _maxUsesCacheFrame, whose starting value of -1 forces a clear on the
        /// first call.
        /// </summary>
        private static readonly Dictionary<long, int> _maxUsesCache = new Dictionary<long, int>();
        private static int _maxUsesCacheFrame = -1;

        /// <summary>
        /// Starts far in the past so the first tooltip always passes the 0.35 second throttle.
        /// </summary>
        private static float _lastEmptyToggleTooltipRealtime = -1000f;
    }
}
