/*
 * Sorts item classes into light kinds and gives each class a drain profile. It also holds the
 * per-player key and cache helpers that the drain loop of this partial Harmony patch class relies
 * on. A kind comes from an explicit light-kind item property when that names a non-default kind;
 * otherwise it comes from name, DisplayType and Class hints, after schematic-like items are
 * excluded. The kind picks intrinsic defaults, item properties override them, and the finished
 * profile is cached by class id, as are the exclusion, tier-UI and hide-quality answers.
 * Light-state keys begin with the entity id and a section tag, which lets per-player cleanup
 * remove them by prefix, and ClearAllRuntimeCaches empties every cache at once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace ItemWearSystem
{
    [HarmonyPatch(typeof(EntityPlayerLocal))]
    [HarmonyPatch("Update")]
    public static partial class HandheldLightDurabilityPatch
    {
        private const int DrainPerTick = 1;
        internal const string CandleFirstPersonParticleName = "p_candle_firstperson";
        private const float HeldCandleVisualEnsureIntervalSeconds = 0.12f;
        private const float HeldWarmTintIntervalSeconds = 0.2f;
        internal const string ThirdPartyFlashlightLaserComboMeshName = "m9flashlightlasercombo";
        private const float ToolbeltNotifyBarStep = 0.01f;

        /// <summary>Clears cached held-flame sub-transform lookups.</summary>
        private static void ClearHeldFlameSubTransformResolveCache()
        {
            HeldFlameSubTransformResolveCache.Clear();
        }

        /// <summary>
        /// Joins the root's instance id, formatted with the invariant culture, and the hint with a
        /// separator character, so the same hint under two different held roots gives two keys. For
        /// instance id 5012 and hint "flame" the key is "5012", the separator, then "flame".
        /// </summary>
        private static string HeldFlameSubTransformCacheKey(Transform heldRoot, string hint)
        {
            return heldRoot.GetInstanceID().ToString(CultureInfo.InvariantCulture) + "\u001F" + hint;
        }

        /// <summary>
        /// Walks from resolved up through its parents and returns true when heldRoot is met, so a
        /// transform found earlier can be checked for still belonging to the same held object. A
        /// resolved equal to heldRoot counts as under it. Unity's overloaded == makes a destroyed
        /// transform compare equal to null, so destroyed inputs return false.
        /// </summary>
        private static bool IsTransformStillUnderHeldRoot(Transform resolved, Transform heldRoot)
        {
            if (resolved == null || heldRoot == null) return false;
            for (Transform t = resolved; t != null; t = t.parent)
            {
                if (t == heldRoot) return true;
            }
            return false;
        }

        /// <summary>
        /// Drops the held-flame visual probe prefetch recorded for this entity.
        /// </summary>
        private static void ForgetHeldFlameVisualProbePrefetchForEntity(int entityId)
        {
            HeldFlameVisualProbePrefetchByEntityId.Remove(entityId);
        }

        /// <summary>
        /// Gives identity hashes of the ItemValue objects in slots 0 and 8, or 0 when the array is
        /// null, too short or the slot is empty. RuntimeHelpers.GetHashCode ignores any overridden
        /// GetHashCode, so the value changes when a different object is placed in the slot even if
        /// its contents are equal. The uint casts reject negative and too-large indices in one
        /// comparison.
        /// </summary>
        private static void GetHeadRowItemIdentityHashes(ItemValue[] slots, out int headId, out int clothId)
        {
            headId = 0;
            clothId = 0;
            if (slots == null) return;
            const int headIdx = 0;
            const int clothIdx = 8;
            if ((uint)headIdx < (uint)slots.Length && slots[headIdx] != null)
                headId = RuntimeHelpers.GetHashCode(slots[headIdx]);
            if ((uint)clothIdx < (uint)slots.Length && slots[clothIdx] != null)
                clothId = RuntimeHelpers.GetHashCode(slots[clothIdx]);
        }

        /// <summary>
        /// Returns 0 for a null array. Helmet/NVG indices past the array and hosts without a
        /// modifications array add nothing to the hash, while every mod slot of a present host runs
        /// one xor-multiply step. Adding, removing, swapping or reordering mods therefore changes
        /// the signature.
        /// </summary>
        private static long ComputeHeadRowsModAttachmentTypeSignature(ItemValue[] slots)
        {
            if (slots == null) return 0L;
            // FNV-1a over the ordered mod item types of the helmet/NVG slots; empty mod slots hash as type 0.
            long h = unchecked((long)1469598103934665603UL);
            for (int hi = 0; hi < HelmetNvgEquipmentSlotIndices.Length; hi++)
            {
                int idx = HelmetNvgEquipmentSlotIndices[hi];
                if ((uint)idx >= (uint)slots.Length) continue;
                ItemValue host = slots[idx];
                ItemValue[] mods = host?.modifications;
                if (mods == null) continue;
                for (int i = 0; i < mods.Length; i++)
                {
                    ItemValue m = mods[i];
                    int type = m != null ? m.type : 0;
                    // unchecked lets the multiply wrap on overflow instead of throwing when the
                    // build checks arithmetic overflow.
                    unchecked
                    {
                        h ^= type;
                        h *= 1099511628211L;
                    }
                }
            }
            return h;
        }

        /// <summary>
        /// Each call returns a fresh defaults object for the kind. The first string becomes the
        /// profile Id, which BuildLightStateKey writes into every per-light key, so renaming one
        /// such as "torch" leaves keys already recorded under the old id unmatched. Any kind
        /// without its own case, Default included, uses the shared default fuel list.
        /// </summary>
        private static IntrinsicLightDefaults GetIntrinsicDefaults(LightDrainKind kind)
        {
            switch (kind)
            {
                case LightDrainKind.Torch:
                    return new IntrinsicLightDefaults(
                        "torch",
                        1f,
                        100f,
                        TorchFuelItem,
                        false,
                        true,
                        false);
                case LightDrainKind.Candle:
                    return new IntrinsicLightDefaults(
                        "candle",
                        1f,
                        100f,
                        CandleFuelItem,
                        false,
                        true,
                        false);
                case LightDrainKind.BurningShaft:
                    return new IntrinsicLightDefaults(
                        "burning_shaft",
                        1f,
                        100f,
                        BurningShaftFuelItem,
                        true,
                        true,
                        false);
                case LightDrainKind.MeleeFlashlight:
                    return new IntrinsicLightDefaults(
                        "melee_flashlight02",
                        1f,
                        50f,
                        MeleeFlashlightFuelItem,
                        true,
                        false,
                        true);
                case LightDrainKind.Helmet:
                    return new IntrinsicLightDefaults(
                        "helmet_light",
                        1f,
                        200f,
                        HelmetFuelItem,
                        true,
                        false,
                        false);
                case LightDrainKind.NVG:
                    return new IntrinsicLightDefaults(
                        "NVG",
                        1f,
                        200f,
                        NVGFuelItem,
                        true,
                        false,
                        false);
                case LightDrainKind.GunFlashlight:
                    return new IntrinsicLightDefaults(
                        "gun_flashlight",
                        1f,
                        100f,
                        GunFlashlightFuelItem,
                        true,
                        false,
                        false);
                case LightDrainKind.GunLaser:
                    return new IntrinsicLightDefaults(
                        "gun_laser",
                        1f,
                        100f,
                        GunLaserFuelItem,
                        true,
                        false,
                        false);
                case LightDrainKind.Watch:
                    return new IntrinsicLightDefaults(
                        "watch",
                        1f,
                        5f,
                        WatchFuelItem,
                        false,
                        false,
                        false);
                default:
                    return new IntrinsicLightDefaults(
                        "default",
                        1f,
                        DrainPerTick,
                        SharedDefaultFuelItems,
                        false,
                        false,
                        false);
            }
        }

        /// <summary>
        /// Maps an item property value to a kind after trimming and lowering it, so " Gun_Laser "
        /// and "gunlaser" both give GunLaser. Null, empty or unknown text returns false with kind
        /// Default. "default" returns true with Default, which ResolveLightDrainKindFromItem still
        /// treats as no override.
        /// </summary>
        private static bool TryParseLightKindFromProperty(string raw, out LightDrainKind kind)
        {
            kind = LightDrainKind.Default;
            if (string.IsNullOrEmpty(raw)) return false;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "default":
                    kind = LightDrainKind.Default;
                    return true;
                case "torch":
                    kind = LightDrainKind.Torch;
                    return true;
                case "candle":
                    kind = LightDrainKind.Candle;
                    return true;
                case "burning_shaft":
                case "burningshaft":
                    kind = LightDrainKind.BurningShaft;
                    return true;
                case "melee_flashlight":
                case "meleeflashlight":
                    kind = LightDrainKind.MeleeFlashlight;
                    return true;
                case "helmet_light":
                case "helmetlight":
                    kind = LightDrainKind.Helmet;
                    return true;
                case "nvg_light":
                case "nvg":
                    kind = LightDrainKind.NVG;
                    return true;
                case "gunflashlight":
                case "gun_flashlight":
                    kind = LightDrainKind.GunFlashlight;
                    return true;
                case "gun_laser":
                case "gunlaser":
                    kind = LightDrainKind.GunLaser;
                    return true;
                case "watch":
                    kind = LightDrainKind.Watch;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Every item property read in this file goes through this one helper, so all keys are
        /// looked up the same way.
        /// </summary>
        private static bool TryGetItemPropertyString(ItemClass ic, string key, out string value)
        {
            return FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(ic, key, out value);
        }

        /// <summary>
        /// Tries keys in array order and stops at the first one that has a value. That value is
        /// returned even if the caller later fails to parse it, so a bad value under an earlier key
        /// hides a good one under a later key. A null or empty key array returns false.
        /// </summary>
        private static bool TryGetItemPropertyStringAny(ItemClass ic, string[] keys, out string value)
        {
            value = null;
            if (keys == null || keys.Length == 0) return false;
            for (int i = 0; i < keys.Length; i++)
            {
                if (TryGetItemPropertyString(ic, keys[i], out string candidate))
                {
                    value = candidate;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Overlays item properties on a profile already filled with intrinsic defaults. Any
        /// property that is absent, or for the two numbers fails invariant-culture float parsing,
        /// leaves the default in place.
        /// </summary>
        private static void ApplyRealismLightProperties(ItemClass ic, LightDrainProfile p)
        {
            if (ic == null) return;

            if (TryGetItemPropertyStringAny(ic, PropDrainIntervalKeys, out string sInterval)
                && float.TryParse(sInterval, NumberStyles.Float, CultureInfo.InvariantCulture, out float fInterval))
            {
                p.DrainIntervalSeconds = fInterval;
            }

            if (TryGetItemPropertyStringAny(ic, PropDrainPerTickKeys, out string sDrain)
                && float.TryParse(sDrain, NumberStyles.Float, CultureInfo.InvariantCulture, out float fDrain))
            {
                p.DrainPerTick = fDrain;
            }

            if (TryGetItemPropertyStringAny(ic, PropFuelItemsKeys, out string sFuels))
            {
                // Commas and semicolons both separate names: "fuelA; fuelB,," splits to "fuelA"
                // and " fuelB", then trims to "fuelA" and "fuelB". A value with no names at all,
                // such as ",;", keeps the default fuel list.
                string[] parts = sFuels.Split(new[] { ',', ';' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0)
                {
                    for (int j = 0; j < parts.Length; j++) parts[j] = parts[j].Trim();
                    p.FuelItemNames = parts;
                }
            }

            if (TryGetItemPropertyStringAny(ic, PropLightFuelAmountKeys, out string sFuelAmt))
            {
                TryApplyLightFuelAmountProperty(p, sFuelAmt);
            }

            // A present value sets the flag outright: "TRUE", "1" or "Yes" give true, and anything
            // else, such as "on" or "0", gives false and so can turn off a default of true. The
            // same rule holds for the flame-style and melee flags below.
            if (TryGetItemPropertyStringAny(ic, PropRequiresToggleKeys, out string sToggle))
            {
                p.RequiresFlashlightToggle =
                    string.Equals(sToggle, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sToggle, "1", StringComparison.Ordinal)
                    || string.Equals(sToggle, "yes", StringComparison.OrdinalIgnoreCase);
            }

            if (TryGetItemPropertyStringAny(ic, PropFlameStyleKeys, out string sFlame))
            {
                p.IsFlameStyle =
                    string.Equals(sFlame, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sFlame, "1", StringComparison.Ordinal)
                    || string.Equals(sFlame, "yes", StringComparison.OrdinalIgnoreCase);
            }

            if (TryGetItemPropertyStringAny(ic, PropMeleeHeldKeys, out string sMelee))
            {
                p.IsMeleeFlashlight =
                    string.Equals(sMelee, "true", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sMelee, "1", StringComparison.Ordinal)
                    || string.Equals(sMelee, "yes", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Starts from the kind's intrinsic defaults, applies item property overrides, and returns
        /// a new profile object each call. The fuel name array is cloned so the profile never holds
        /// the same array as the defaults, and an in-place change to one list cannot reach other
        /// profiles.
        /// </summary>
        private static LightDrainProfile BuildLightDrainProfile(ItemClass ic, LightDrainKind kind)
        {
            IntrinsicLightDefaults d = GetIntrinsicDefaults(kind);

            LightDrainProfile p = new LightDrainProfile
            {
                Kind = kind,
                Id = d.LegacyId,
                DrainIntervalSeconds = d.DrainIntervalSeconds,
                DrainPerTick = d.DrainPerTick,
                FuelItemNames = (string[])d.FuelItemNames.Clone(),
                FuelAmountPerRefill = 1,
                FuelAmountsPerRefill = null,
                RequiresFlashlightToggle = d.RequiresFlashlightToggle,
                IsFlameStyle = d.IsFlameStyle,
                IsMeleeFlashlight = d.IsMeleeFlashlight
            };

            ApplyRealismLightProperties(ic, p);
            // Runs after the overrides, so a burning shaft always requires the toggle whatever its
            // properties say.
            if (kind == LightDrainKind.BurningShaft)
                p.RequiresFlashlightToggle = true;
            return p;
        }

        /// <summary>
        /// True only when the item's Class property is ItemClassTorch, compared without regard to
        /// case.
        /// </summary>
        private static bool ItemClassXmlIsItemClassTorch(ItemClass ic)
        {
            return ic != null
                   && TryGetItemPropertyString(ic, "Class", out string cls)
                   && string.Equals(cls, "ItemClassTorch", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits ItemClassTorch items into candles and torches. A name or DisplayType containing
        /// "candle" in any case gives Candle, and everything else gives Torch.
        /// </summary>
        private static LightDrainKind ResolveAmbiguousItemClassTorchKind(ItemClass ic)
        {
            string name = ic?.Name ?? string.Empty;
            if (name.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Candle;
            if (TryGetItemPropertyString(ic, "DisplayType", out string dt)
                && !string.IsNullOrEmpty(dt) && dt.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Candle;
            return LightDrainKind.Torch;
        }

        /// <summary>
        /// True once base-game <c>ItemClass.list</c> exists and the id of <paramref name="ic"/> indexes into it.
        /// Per-class results are only cached for such classes.
        /// </summary>
        private static bool ItemClassCatalogReady(ItemClass ic)
        {
            // The uint cast turns a negative id into a huge value, so id -1 fails the test just as
            // an id equal to the list length does.
            return ic != null && ItemClass.list != null && (uint)ic.Id < (uint)ItemClass.list.Length;
        }

        /// <summary>
        /// Schematics and similar recipe-unlock items should never drain as lights. Matches
        /// Realism/TFP naming (<c>*Schematic</c> prefix/suffix, Group XML containing SchematicsOnly).
        /// </summary>
        private static bool ItemClassExcludesFromHeldLightHandling(ItemClass ic)
        {
            // Answers from the cache when possible. Before the catalog is ready the answer is
            // recomputed on every call and not stored, so an early lookup cannot pin a result to
            // an id.
            if (ic == null) return false;
            if (ExcludeHeldLightByClassId.TryGetValue(ic.Id, out bool cached))
                return cached;

            bool excluded = ItemClassExcludesFromHeldLightHandlingUncached(ic);
            if (ItemClassCatalogReady(ic))
                ExcludeHeldLightByClassId[ic.Id] = excluded;
            return excluded;
        }

        private static bool ItemClassExcludesFromHeldLightHandlingUncached(ItemClass ic)
        {
            // Runtime type names are matched case-sensitively, while the item names and XML values
            // below are matched ignoring case.
            string typeName = ic.GetType().Name;
            if (typeName.IndexOf("Schematic", StringComparison.Ordinal) >= 0)
                return true;
            // Skill magazines are progression items, never lights.
            if (typeName.IndexOf("SkillMagazine", StringComparison.Ordinal) >= 0)
                return true;
            // Books are not lights; exclude by runtime type.
            if (typeName.IndexOf("ItemClassBook", StringComparison.Ordinal) >= 0)
                return true;

            string itemName = ic.Name ?? string.Empty;
            if (itemName.StartsWith("schematic", StringComparison.OrdinalIgnoreCase))
                return true;
            if (itemName.EndsWith("Schematic", StringComparison.OrdinalIgnoreCase))
                return true;

            // XML-declared recipe-unlock parents (e.g. RealisticSchematic, SchematicBase).
            if (TryGetItemPropertyString(ic, "Extends", out string ext)
                && ext.IndexOf("schematic", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (TryGetItemPropertyString(ic, "Group", out string grp)
                && (grp.IndexOf("SchematicsOnly", StringComparison.OrdinalIgnoreCase) >= 0
                    // Reading pickups carry Group "SchematicsOnly,TCReading"; they are never lights.
                    || grp.IndexOf("TCReading", StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            return false;
        }

        /// <summary>
        /// Order decides the result when several hints match. Exclusion and wall fuel light block
        /// items come first and both give Default. Then come watch names, candle by name or
        /// DisplayType, the meleeToolTorch name, the ItemClassTorch Class, a torch DisplayType, and
        /// the fixed tool and mod names. A name containing both "candle" and "torch" therefore
        /// resolves to Candle, because the candle test runs first.
        /// </summary>
        private static LightDrainKind ResolveLightDrainKindHeuristic(ItemClass ic)
        {
            if (ItemClassExcludesFromHeldLightHandling(ic))
                return LightDrainKind.Default;

            string name = ic?.Name ?? string.Empty;
            // Wall fuel light block items stay Default here. The tier-UI and hide-quality checks
            // test them by name on their own.
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(name))
                return LightDrainKind.Default;

            // Name and DisplayType hints first, then the <c>ItemClassTorch</c> Class XML.
            if (name.IndexOf("WatchwithCompas", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Watch;
            if (name.IndexOf("PocketWatch", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Watch;
            // Runs ahead of the ItemClassTorch Class check, so candles declared with that Class
            // resolve to Candle without reaching the ambiguous-torch split.
            if (name.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Candle;
            if (TryGetItemPropertyString(ic, "DisplayType", out string displayTypeVal) &&
                !string.IsNullOrEmpty(displayTypeVal) &&
                displayTypeVal.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Candle;

            if (name.IndexOf("meleeToolTorch", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Torch;

            if (ItemClassXmlIsItemClassTorch(ic))
                return ResolveAmbiguousItemClassTorchKind(ic);

            if (TryGetItemPropertyString(ic, "DisplayType", out string dtVal)
                && !string.IsNullOrEmpty(dtVal)
                && dtVal.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Torch;

            if (name.IndexOf("meleeToolFlashlight02", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.MeleeFlashlight;

            if (name.IndexOf("modArmorHelmetLight", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.Helmet;
            if (name.IndexOf("modArmorNightVision", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.NVG;

            if (name.IndexOf("modMeleeClubBurningShaft", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.BurningShaft;

            if (name.IndexOf("modGunFlashlight", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.GunFlashlight;
            if (name.IndexOf("modGunLaserSight", StringComparison.OrdinalIgnoreCase) >= 0)
                return LightDrainKind.GunLaser;

            // Any remaining item that declares a light source is a held light.
            if (ItemDefinesLightSource(ic))
            {
                // Fallback for items that declare a light source but match none of the fixed
                // names. A laser-suggesting configured path wins first. A laser-only name then
                // gives GunLaser, and a name suggesting a flashlight, with or without a laser,
                // gives GunFlashlight. After that come the torch Class and the candle and torch
                // hints, else Default.
                if (ItemConfiguredPathSuggestsLaser(ic))
                    return LightDrainKind.GunLaser;
                if (NameSuggestsGunLaserMod(name) && !NameSuggestsGunFlashlightMod(name))
                    return LightDrainKind.GunLaser;
                if (NameSuggestsGunFlashlightMod(name))
                    return LightDrainKind.GunFlashlight;
                if (NameSuggestsGunLaserMod(name))
                    return LightDrainKind.GunLaser;

                if (ItemClassXmlIsItemClassTorch(ic))
                    return ResolveAmbiguousItemClassTorchKind(ic);

                if (name.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LightDrainKind.Candle;
                if (TryGetItemPropertyString(ic, "DisplayType", out string displayType)
                    && !string.IsNullOrEmpty(displayType)
                    && displayType.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LightDrainKind.Candle;
                if (name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0)
                    return LightDrainKind.Torch;
                return LightDrainKind.Default;
            }

            return LightDrainKind.Default;
        }

        /// <summary>
        /// The heuristic always runs, but an item property naming any kind other than Default
        /// replaces its answer. An unparsable value, or "default", leaves the heuristic result.
        /// </summary>
        private static LightDrainKind ResolveLightDrainKindFromItem(ItemClass ic)
        {
            LightDrainKind heuristic = ResolveLightDrainKindHeuristic(ic);

            if (ic != null
                && TryGetItemPropertyStringAny(ic, PropLightKindKeys, out string raw)
                && TryParseLightKindFromProperty(raw, out LightDrainKind parsed)
                && parsed != LightDrainKind.Default)
            {
                return parsed;
            }

            return heuristic;
        }

        private static LightDrainProfile ResolveProfileForAnyLight(ItemValue itemValue)
        {
            return ResolveProfileForItemClass(itemValue?.ItemClass);
        }

        /// <summary>
        /// Profiles are built once per class id, and the same object is handed to every later
        /// caller, so changing a returned profile changes it for every item of that class. Unlike
        /// the bool caches, this one is filled even before the catalog is ready. A null class gets
        /// the shared intrinsic default profile.
        /// </summary>
        private static LightDrainProfile ResolveProfileForItemClass(ItemClass ic)
        {
            if (ic == null)
                return IntrinsicDefaultLightProfile;

            int classId = ic.Id;
            if (_profileCacheByType.TryGetValue(classId, out LightDrainProfile cached))
                return cached;

            LightDrainProfile profile = BuildLightDrainProfile(ic, ResolveLightDrainKindFromItem(ic));
            _profileCacheByType[classId] = profile;
            return profile;
        }

        /// <summary>
        /// True for wall fuel light block items and for item classes that resolve to a light kind.
        /// </summary>
        internal static bool ItemClassShouldForceHeldLightTierUi(ItemClass ic)
        {
            // A null catalog returns false before the cache is consulted, and ids outside the
            // catalog return false without being cached.
            if (ic == null || ItemClass.list == null)
                return false;
            if (ForceHeldLightTierUiByClassId.TryGetValue(ic.Id, out bool cached))
                return cached;
            if (ic.Id < 0 || ic.Id >= ItemClass.list.Length)
                return false;
            bool result = ItemClassShouldForceHeldLightTierUiUncached(ic);
            if (ItemClassCatalogReady(ic))
                ForceHeldLightTierUiByClassId[ic.Id] = result;
            return result;
        }

        private static bool ItemClassShouldForceHeldLightTierUiUncached(ItemClass ic)
        {
            if (ItemClassExcludesFromHeldLightHandling(ic))
                return false;
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(ic.Name))
                return true;
            // Any kind other than Default, taken from the cached profile, forces the tier UI.
            return ResolveProfileForItemClass(ic).Kind != LightDrainKind.Default;
        }

        /// <summary>
        /// True for wall fuel light block items and flame lights (torch, candle, burning shaft),
        /// whose quality number is hidden in the item UI.
        /// </summary>
        internal static bool ItemClassShouldHideFuelLightQualityNumber(ItemClass ic)
        {
            // Uses the same null, range and catalog-ready guards as the tier-UI check, with its
            // own cache.
            if (ic == null || ItemClass.list == null)
                return false;
            if (HideFuelLightQualityNumberByClassId.TryGetValue(ic.Id, out bool cached))
                return cached;
            if (ic.Id < 0 || ic.Id >= ItemClass.list.Length)
                return false;
            bool result = ItemClassShouldHideFuelLightQualityNumberUncached(ic);
            if (ItemClassCatalogReady(ic))
                HideFuelLightQualityNumberByClassId[ic.Id] = result;
            return result;
        }

        private static bool ItemClassShouldHideFuelLightQualityNumberUncached(ItemClass ic)
        {
            if (ItemClassExcludesFromHeldLightHandling(ic))
                return false;
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(ic.Name))
                return true;
            LightDrainKind kind = ResolveProfileForItemClass(ic).Kind;
            // Only the flame kinds hide the number. Flashlights, helmet lights, NVG, lasers and
            // watches keep it even though they resolve to light kinds.
            return kind == LightDrainKind.Torch || kind == LightDrainKind.Candle || kind == LightDrainKind.BurningShaft;
        }

        /// <summary>
        /// Exact, case-sensitive names of the UI bindings that show a quality number or its colour.
        /// </summary>
        internal static bool IsFuelLightQualityBinding(string bindingName)
        {
            return bindingName == "itemcount"
                   || bindingName == "durabilitytext"
                   || bindingName == "durabilitycolor";
        }

        /// <summary>
        /// Returns true only when it has written a replacement: itemcount and durabilitytext become
        /// empty, and durabilitycolor becomes the formatted neutral fuel bar colour. Any other
        /// binding, a null class, or an item that keeps its quality number returns false and leaves
        /// value unchanged, so the caller keeps its own value.
        /// </summary>
        internal static bool TrySuppressFuelLightQualityUiBindings(ItemClass ic, string bindingName, ref string value)
        {
            if (ic == null || !IsFuelLightQualityBinding(bindingName))
                return false;
            if (!ItemClassShouldHideFuelLightQualityNumber(ic))
                return false;

            if (string.Equals(bindingName, "itemcount", StringComparison.Ordinal)
                || string.Equals(bindingName, "durabilitytext", StringComparison.Ordinal))
            {
                value = string.Empty;
                return true;
            }

            if (string.Equals(bindingName, "durabilitycolor", StringComparison.Ordinal))
            {
                value = NeutralFuelBarColorFormatter.Format(NeutralFuelBarColor);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The durability target's profile wins when it resolves to a real kind, for example when
        /// the target and the held root are different items. Only when the target's kind is Default
        /// does the held root's profile apply, and that may be Default too.
        /// </summary>
        private static LightDrainProfile ResolveProfileForHeldLight(ItemValue heldRoot, ItemValue durabilityTarget)
        {
            LightDrainProfile profile = ResolveProfileForAnyLight(durabilityTarget);
            if (profile.Kind != LightDrainKind.Default)
                return profile;
            return ResolveProfileForAnyLight(heldRoot);
        }

        /// <summary>
        /// True when the item's class resolves to BurningShaft through the same cached profile, so
        /// an explicit light-kind property can also make an item count.
        /// </summary>
        internal static bool IsBurningShaftMod(ItemValue itemValue)
        {
            if (itemValue == null) return false;
            LightDrainProfile profile = ResolveProfileForAnyLight(itemValue);
            return profile != null && profile.Kind == LightDrainKind.BurningShaft;
        }

        /// <summary>
        /// Each kind has its own player CVar name. MeleeFlashlight, Default and a null profile all
        /// share HeldFlashlightOff, so those states read and write the same CVar.
        /// </summary>
        private static string GetLightCVarName(LightDrainProfile profile)
        {
            if (profile == null) return "HeldFlashlightOff";
            switch (profile.Kind)
            {
                case LightDrainKind.Torch:
                    return "TorchOff";
                case LightDrainKind.Candle:
                    return "CandleOff";
                case LightDrainKind.BurningShaft:
                    return "BurningShaftOff";
                case LightDrainKind.MeleeFlashlight:
                    return "HeldFlashlightOff";
                case LightDrainKind.GunFlashlight:
                    return "GunFlashlightOff";
                case LightDrainKind.GunLaser:
                    return "GunLaserOff";
                case LightDrainKind.Helmet:
                    return "HelmetLightOff";
                case LightDrainKind.Watch:
                    return "WatchLcdOff";
                case LightDrainKind.NVG:
                    return "NVGOff";
                default:
                    return "HeldFlashlightOff";
            }
        }

        /// <summary>
        /// Sets every CVar in AllHeldLightCvars to 0. A null player is ignored.
        /// </summary>
        private static void ClearAllHeldLightCvars(EntityPlayer player)
        {
            if (player == null) return;
            var cvars = LightDurabilityConstants.AllHeldLightCvars;
            for (int i = 0; i < cvars.Length; i++)
                player.SetCVar(cvars[i], 0f);
        }

        /// <summary>
        /// Removes state, refuel, and empty-visual bookkeeping for held and helmet-attached lights of this player only.
        /// </summary>
        private static void ClearHeldLightRuntimeKeysForPlayer(EntityPlayer player)
        {
            // Keys start with the entity id and a section tag, as BuildLightStateKey produces
            // them. For entity 17 the prefix is "17:held:", which cannot match keys of entity 171
            // because the colon follows the id directly. Only the four per-light dictionaries are
            // cleaned, and entity-keyed caches are left as they are.
            if (player == null) return;
            string prefix = player.entityId.ToString();
            RemoveRuntimeKeysWithPrefix(LastDrainByLightKey, prefix + ":held:");
            RemoveRuntimeKeysWithPrefix(LastRefuelAttemptByLightKey, prefix + ":held:");
            RemoveRuntimeKeysWithPrefix(LastSuccessfulRefuelByLightKey, prefix + ":held:");
            RemoveRuntimeKeysWithPrefix(LastEmptyVisualEnforceByLightKey, prefix + ":held:");
            RemoveRuntimeKeysWithPrefix(LastDrainByLightKey, prefix + ":helmetAtt:");
            RemoveRuntimeKeysWithPrefix(LastRefuelAttemptByLightKey, prefix + ":helmetAtt:");
            RemoveRuntimeKeysWithPrefix(LastSuccessfulRefuelByLightKey, prefix + ":helmetAtt:");
            RemoveRuntimeKeysWithPrefix(LastEmptyVisualEnforceByLightKey, prefix + ":helmetAtt:");
        }

        /// <summary>
        /// Empties every cache this class keeps, including the class-id keyed profiles and flags,
        /// the name caches, and the caches of RemoteLightVisualSyncPatch and the attached-prefab
        /// fast path. Everything is then rebuilt from current item data on next use.
        /// </summary>
        internal static void ClearAllRuntimeCaches()
        {
            LastDrainByLightKey.Clear();
            LastRefuelAttemptByLightKey.Clear();
            LastSuccessfulRefuelByLightKey.Clear();
            LastEmptyVisualEnforceByLightKey.Clear();
            LastHoldingStateByEntity.Clear();
            ToolbeltNotifiedFillByEntity.Clear();
            CandleHeldAttachmentRefreshDueFrame.Clear();
            HeldFlameSubTransformResolveCache.Clear();
            HeldFlameVisualProbePrefetchByEntityId.Clear();
            LastHeldCandleVisualEnsureRealtime.Clear();
            CandleChargedVisualStableByEntityId.Clear();
            HelmetLightTickSkipByEntityId.Clear();
            LastHeldWarmTintRealtimeByEntityId.Clear();
            _profileCacheByType.Clear();
            ExcludeHeldLightByClassId.Clear();
            LightWearFuelXmlByClassId.Clear();
            InherentFuelLightByClassId.Clear();
            ForceHeldLightTierUiByClassId.Clear();
            HideFuelLightQualityNumberByClassId.Clear();
            FuelPlacedSyncIdentifiers.ClearNameCaches();
            _lightStateKeyCache.Clear();
            _maxUsesCache.Clear();
            // -1 marks no frame as cached, so the next lookup refills the max-uses cache.
            _maxUsesCacheFrame = -1;
            _configuredLightNameCache.Clear();
            AttachedPrefabRequirementEvalFastPath.BumpGenerationAndClear();
            RemoteLightVisualSyncPatch.ClearCaches();
            ClearWatchEmissionStateCache();
        }

        /// <summary>
        /// Keys are collected first and removed after the loop, because removing from a Dictionary
        /// while enumerating it throws InvalidOperationException. The list is allocated only once a
        /// key matches, and null or empty inputs return at once.
        /// </summary>
        private static void RemoveRuntimeKeysWithPrefix(Dictionary<string, float> source, string keyPrefix)
        {
            if (source == null || source.Count == 0 || string.IsNullOrEmpty(keyPrefix))
                return;

            List<string> keysToRemove = null;
            foreach (KeyValuePair<string, float> kvp in source)
            {
                string key = kvp.Key;
                if (string.IsNullOrEmpty(key) || !key.StartsWith(keyPrefix, StringComparison.Ordinal))
                    continue;
                if (keysToRemove == null)
                    keysToRemove = new List<string>(4);
                keysToRemove.Add(key);
            }

            if (keysToRemove == null)
                return;
            for (int i = 0; i < keysToRemove.Count; i++)
                source.Remove(keysToRemove[i]);
        }

        /// <summary>
        /// Sets every CVar in AllLightCvars to 0. A null player is ignored.
        /// </summary>
        internal static void ClearAllLightCvars(EntityPlayer player)
        {
            if (player == null) return;
            var cvars = LightDurabilityConstants.AllLightCvars;
            for (int i = 0; i < cvars.Length; i++)
                player.SetCVar(cvars[i], 0f);
        }

        /// <summary>
        /// Builds the per-light key used by the drain, refuel and empty-visual dictionaries. The
        /// string is cached under a packed long, so the concatenation happens once per combination.
        /// For entity 17, profile Id "torch", slot 3 and quality 4 the key is
        /// "17:held:torch:slot3:q4", and the default arguments give ":slot-1:q-1".
        /// </summary>
        private static string BuildLightStateKey(
            EntityPlayer player,
            LightDrainProfile profile,
            int heldSlot = -1,
            int heldQuality = -1)
        {
            if (player == null) return string.Empty;
            // Cache by entity, profile id, slot and quality so the key string is not rebuilt every frame.
            int profileIdHash = profile?.Id?.GetHashCode() ?? 0;
            // The entity id is shifted above the profile hash bits. Adding 2048 and 256 makes the
            // -1 defaults positive before they are mixed in by the multiply-by-397 steps, so slot
            // -1 enters as 2047.
            long key = (((long)player.entityId) << 33) ^ (uint)profileIdHash;
            key = (key * 397L) ^ (uint)(heldSlot + 2048);
            key = (key * 397L) ^ (uint)(heldQuality + 256);
            if (_lightStateKeyCache.TryGetValue(key, out string cached))
                return cached;
            // A null profile or Id becomes "default" in the text, while the hash part uses 0.
            string profileId = profile?.Id ?? "default";
            string stateKey = player.entityId + ":held:" + profileId
                             + ":slot" + heldSlot.ToString()
                             + ":q" + heldQuality.ToString();
            _lightStateKeyCache[key] = stateKey;
            return stateKey;
        }
    }
}
