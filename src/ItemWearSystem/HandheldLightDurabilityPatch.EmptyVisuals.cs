/*
 * Switches off every visible sign of light on the held item, and for watches it saves and later
 * restores their glow. EnforceEmptyHandLightVisuals is the entry point. It throttles work per
 * light key and then sends each profile kind to helpers that deactivate named transforms, disable
 * Light components, stop flame particles, black out emissive materials and clear laser line
 * renderers. Four pieces of static state are shared: the per-key timestamps, the reusable
 * FlameRootNameWorkList, the configured-name cache keyed by item and mod types, and the watch
 * snapshots keyed by held model instance ID. The watch path needs a set order of calls: the first
 * empty call takes a snapshot and strips the glow, later empty calls strip it again, and a
 * non-empty call restores the glow and drops the snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ItemWearSystem {
    public static partial class HandheldLightDurabilityPatch {
        /// <summary>
        /// Returns at once when the player or profile is missing, so these callers never touch
        /// visuals without a resolved drain profile.
        /// </summary>
        private static void EnforceEmptyHandLightVisuals(EntityPlayerLocal player, ItemValue heldRootItem, ItemValue durabilityTarget, LightDrainProfile profile) {
            if (player == null || profile == null) {
                return;
            }

            // Quality feeds the throttle key, so variants of one item get separate keys; for
            // example, quality 9 clamps to 6 and 0 clamps to 1 on items that have quality, while
            // items without quality always use 0.
            int qForKey = heldRootItem != null && heldRootItem.HasQuality ? Mathf.Clamp(heldRootItem.Quality, 1, 6) : 0;
            // A missing inventory gives slot -1, so the key still builds and the throttle still
            // applies.
            string lightKey = BuildLightStateKey(player, profile, player.inventory?.holdingItemIdx ?? -1, qForKey);
            float now = Time.realtimeSinceStartup;
            // Real time ignores the game time scale; with a last run at 10.0 s, a call at 10.5 s
            // is skipped and one at 10.9 s runs.
            if (LastEmptyVisualEnforceByLightKey.TryGetValue(lightKey, out float last) && now - last < 0.85f) {
                return;
            }

            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot == null) {
                return;
            }

            // The timestamp is written only after a held model exists, so a call made while the
            // model is still missing does not block the next attempt for 0.85 s.
            LastEmptyVisualEnforceByLightKey[lightKey] = now;

            switch (profile.Kind) {
                case LightDrainKind.Torch:
                case LightDrainKind.Candle:
                case LightDrainKind.BurningShaft:
                    // Candle first-person particle roots are removed before the generic particle
                    // pass, which only disables what it finds.
                    if (profile.Kind == LightDrainKind.Candle) {
                        DestroyHeldCandleFirstPersonParticleRoots(heldRoot);
                    }

                    // Removes or deactivates the player's Flames part and the held lightSource for
                    // every flame-style kind, not only burning shafts.
                    ForceDisableBurningShaftVisuals(player);
                    ForceDisableHeldParticles(heldRoot, heldRootItem);
                    // The list is refilled here because ForceDisableHeldParticles on the previous
                    // line overwrites the same shared FlameRootNameWorkList.
                    FillFlameRootNameList(heldRootItem, durabilityTarget, FlameRootNameWorkList);
                    for (int fi = 0; fi < FlameRootNameWorkList.Count; fi++) {
                        Transform flame = FindFlameSubTransform(heldRoot, FlameRootNameWorkList[fi]);
                        if (flame == null) {
                            continue;
                        }

                        // Passing true includes lights on inactive children, so those lights stay
                        // off even if their object is reactivated later.
                        Light[] lights = flame.GetComponentsInChildren<Light>(true);
                        if (lights == null) {
                            continue;
                        }

                        for (int i = 0; i < lights.Length; i++) {
                            if (lights[i] != null) {
                                lights[i].enabled = false;
                            }
                        }
                    }

                    // Candles also get a blanket pass over every light under the held model,
                    // beyond the flame roots handled above.
                    if (profile.Kind == LightDrainKind.Candle) {
                        DisableAllLightsUnderHeldForEmptyCandle(heldRoot);
                    }

                    break;
                case LightDrainKind.MeleeFlashlight:
                    ForceDisableHeldItemLightSourceTransform(player, heldRoot);
                    break;
                case LightDrainKind.GunFlashlight:
                    // Turns off the flashlight transforms first, then blacks out matching emissive
                    // materials directly on the held model.
                    ForceDisableGunFlashlightVisuals(player);
                    SuppressThirdPartyGunFlashlightEmissiveMaterials(heldRoot);
                    break;
                case LightDrainKind.GunLaser:
                    ForceDisableGunLaserSightVisuals(player);
                    break;
                case LightDrainKind.Watch:
                    ForceDisableHeldItemLightSourceTransform(player, heldRoot);
                    break;
                default:
                    // For an unrecognised kind, torch-class items get only their flame effects
                    // disabled, which keeps their meshes visible; all other items fall back to the
                    // configured light transforms.
                    if (ItemClassXmlIsItemClassTorch(heldRootItem?.ItemClass)) {
                        FillFlameRootNameList(heldRootItem, durabilityTarget, FlameRootNameWorkList);
                        for (int z = 0; z < FlameRootNameWorkList.Count; z++) {
                            Transform flameTorchish = FindFlameSubTransform(heldRoot, FlameRootNameWorkList[z]);
                            if (flameTorchish != null) {
                                DisableFlameVisualEffectsOnly(flameTorchish);
                            }
                        }
                    } else {
                        ForceDisableHeldItemLightSourceTransform(player, heldRoot);
                    }

                    break;
            }
        }

        /// <summary>
        /// With no item, every known flame root name is tried. Otherwise only items whose
        /// durability target resolves to a handheld flame rig are handled, so gun and flashlight
        /// particles are left alone.
        /// </summary>
        private static void ForceDisableHeldParticles(Transform heldRoot, ItemValue held) {
            if (heldRoot == null) {
                return;
            }

            if (held == null) {
                string[] allNames = LightDurabilityConstants.FlameVisualRootNames;
                for (int i = 0; i < allNames.Length; i++) {
                    DisableFlameVisualRoot(FindFlameSubTransform(heldRoot, allNames[i]));
                }

                return;
            }

            ItemValue durSource = GetLightDurabilityTarget(held);
            if (durSource == null ||
                !IsHandheldFlameRigKind(ResolveProfileForAnyLight(durSource).Kind)) {
                return;
            }

            // Overwrites the shared FlameRootNameWorkList, so callers must refill it before they
            // iterate it again.
            FillFlameRootNameList(held, durSource, FlameRootNameWorkList);
            for (int i = 0; i < FlameRootNameWorkList.Count; i++) {
                string path = FlameRootNameWorkList[i];
                Transform t = FindFlameSubTransform(heldRoot, path);
                if (t == null) {
                    continue;
                }

                // Where a path holds both the mesh and the light, deactivating the whole root
                // would also hide the mesh, so only the effects are turned off.
                if (FlamePathCoLocatesMeshWithLight(path)) {
                    DisableFlameVisualEffectsOnly(t);
                    continue;
                }

                DisableFlameVisualRoot(t);
            }
        }

        /// <summary>
        /// Overload for callers that have only the player; it does nothing while no held model
        /// exists.
        /// </summary>
        internal static void ForceDisableHeldItemLightSourceTransform(EntityPlayerLocal player) {
            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot != null) {
                ForceDisableHeldItemLightSourceTransform(player, heldRoot);
            }
        }

        /// <summary>
        /// Gathers candidate transform names from item properties, mods and flame roots. Each name
        /// that resolves under the held model is then either dimmed (effects only) or fully
        /// deactivated.
        /// </summary>
        private static void ForceDisableHeldItemLightSourceTransform(EntityPlayerLocal player, Transform heldRoot) {
            ItemValue held = player.inventory?.holdingItemStack?.itemValue;
            if (held == null) {
                return;
            }

            LightDrainProfile profile = ResolveProfileForAnyLight(held);
            // A melee flashlight is recognised either by its kind or by the profile flag, because
            // either one is enough to deactivate lightSource fully.
            bool isMeleeFlashlight = profile.Kind == LightDrainKind.MeleeFlashlight
                                     || profile.IsMeleeFlashlight;
            bool isGunLightMod = GetGunFlashlightMod(held) != null || GetGunLaserSightMod(held) != null;
            // The set returned here is the cached instance, so the flame root names added below
            // stay in that cache entry for this item and mod combination.
            HashSet<string> names = CollectConfiguredLightNames(held);
            ItemValue dur = GetLightDurabilityTarget(held);
            if (dur != null && IsHandheldFlameRigKind(ResolveProfileForAnyLight(dur).Kind)) {
                FillFlameRootNameList(held, dur, FlameRootNameWorkList);
                for (int i = 0; i < FlameRootNameWorkList.Count; i++) {
                    names.Add(FlameRootNameWorkList[i]);
                }
            }

            foreach (string name in names) {
                if (string.IsNullOrEmpty(name)) {
                    continue;
                }

                // Backslashes are normalised, so a configured "Side\lightSource" is searched as
                // "Side/lightSource".
                string path = name.Replace('\\', '/');
                Transform t = GameUtils.FindDeepChild(heldRoot, path);
                if (t == null) {
                    // If the full path is not found, the search falls back to the last segment;
                    // for example, "a/b/lightSource" is retried as "lightSource".
                    int lastSlash = path.LastIndexOf('/');
                    string leaf = lastSlash >= 0 ? path.Substring(lastSlash + 1) : path;
                    t = GameUtils.FindDeepChild(heldRoot, leaf);
                }

                if (t == null) {
                    continue;
                }

                int sep = path.LastIndexOf('/');
                string seg = sep >= 0 ? path.Substring(sep + 1) : path;
                // A plain lightSource on a torch-like item only has its effects disabled, while
                // melee flashlights and guns with light or laser mods get the object deactivated.
                if (string.Equals(seg, "lightSource", StringComparison.OrdinalIgnoreCase)
                    && !isMeleeFlashlight
                    && !isGunLightMod) {
                    DisableFlameVisualEffectsOnly(t);
                    continue;
                }

                t.gameObject.SetActive(false);
                // After deactivating, a parent named as a gun flashlight mod may also be
                // deactivated, but only when the item carries such a mod.
                DisableImmediateFlashlightParent(t, held);
            }
        }

        /// <summary>
        /// Builds the case-insensitive set of transform names to switch off, always seeded with
        /// "lightSource", and caches it under a key made from the item and mod types.
        /// </summary>
        private static HashSet<string> CollectConfiguredLightNames(ItemValue held) {
            long key = BuildConfiguredLightNamesCacheKey(held);
            if (_configuredLightNameCache.TryGetValue(key, out HashSet<string> cached)) {
                return cached;
            }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "lightSource" };
            AddConfiguredLightNamesFromItem(held, seen);
            ItemValue[] mods = held?.modifications;
            if (mods != null) {
                for (int i = 0; i < mods.Length; i++) {
                    ItemValue mod = mods[i];
                    if (mod == null) {
                        continue;
                    }

                    // A mod matching both slots contributes both the flashlight and the laser name
                    // sets.
                    bool isFlashlightMod = ModMatchesGunFlashlightSlot(mod);
                    bool isLaserMod = ModMatchesGunLaserSlot(mod);
                    if (isFlashlightMod || isLaserMod) {
                        AddConfiguredLightNamesFromItem(mod, seen);

                        if (isFlashlightMod) {
                            AddThirdPartyGunFlashlightTransformLeaves(seen);
                        }

                        if (isLaserMod) {
                            AddThirdPartyGunLaserTransformLeaves(seen);
                        }
                    }
                }
            }

            // The stored set is the same object that is returned, so later edits by callers change
            // the cached entry.
            _configuredLightNameCache[key] = seen;
            return seen;
        }

        /// <summary>
        /// Folds the item type and each mod type into one long; a null item gives 0 and a null mod
        /// counts as type 0.
        /// </summary>
        private static long BuildConfiguredLightNamesCacheKey(ItemValue held) {
            if (held == null) {
                return 0L;
            }

            long key = held.type;
            ItemValue[] mods = held.modifications;
            if (mods != null) {
                for (int i = 0; i < mods.Length; i++) {
                    // Multiplication binds tighter than XOR. Worked example with type 10 and mods
                    // [3, null]: 10*397 = 3970, and 3970^3 = 3969; then 3969*397 = 1575693, and ^0
                    // leaves 1575693.
                    key = key * 397L ^ (mods[i]?.type ?? 0);
                }
            }

            return key;
        }

        private static void AddConfiguredLightNamesFromItem(ItemValue itemValue, HashSet<string> names) {
            DynamicProperties dp = itemValue?.ItemClass?.Properties;
            if (dp == null || names == null) {
                return;
            }

            // Both the LightSource and ActivateObject properties name transforms that light the
            // item, so both are collected.
            AddNameAndLeaf(dp.GetString("LightSource"), names);
            AddNameAndLeaf(dp.GetString("ActivateObject"), names);
        }

        /// <summary>
        /// Adds the raw name plus its last segment; "Side\lightSource" adds itself unchanged and
        /// "lightSource", while "a/" adds no leaf because nothing follows the slash.
        /// </summary>
        private static void AddNameAndLeaf(string configuredName, HashSet<string> names) {
            if (string.IsNullOrEmpty(configuredName) || names == null) {
                return;
            }

            names.Add(configuredName);
            string normalized = configuredName.Replace('\\', '/');
            int lastSlash = normalized.LastIndexOf('/');
            if (lastSlash >= 0 && lastSlash + 1 < normalized.Length) {
                names.Add(normalized.Substring(lastSlash + 1));
            }
        }

        /// <summary>
        /// A null set is ignored, but the leaves array is read without a check and must be
        /// non-null.
        /// </summary>
        private static void AddTransformLeavesToSet(HashSet<string> names, string[] leaves) {
            if (names == null) {
                return;
            }

            for (int i = 0; i < leaves.Length; i++) {
                names.Add(leaves[i]);
            }
        }

        /// <summary>
        /// Both short leaves and full paths go in, because the lookup loop tries the whole path
        /// first and then the leaf.
        /// </summary>
        private static void AddThirdPartyGunFlashlightTransformLeaves(HashSet<string> names) {
            AddTransformLeavesToSet(names, ThirdPartyGunFlashlightTransformLeaves);
            AddTransformLeavesToSet(names, ThirdPartyGunFlashlightTransformPaths);
        }

        private static void AddThirdPartyGunLaserTransformLeaves(HashSet<string> names) {
            AddTransformLeavesToSet(names, ThirdPartyGunLaserTransformLeaves);
            AddTransformLeavesToSet(names, ThirdPartyGunLaserTransformPaths);
        }

        /// <summary>
        /// Strips the suffixes Unity adds to runtime material names; "Glass (Clone) (Instance)"
        /// loses " (Instance)" first and then " (Clone)", giving "Glass".
        /// </summary>
        private static string NormalizeRuntimeMaterialName(string materialName) {
            if (string.IsNullOrEmpty(materialName)) {
                return materialName;
            }

            string normalized = materialName;
            int instanceIdx = normalized.IndexOf(" (Instance)", StringComparison.Ordinal);
            if (instanceIdx >= 0) {
                normalized = normalized.Substring(0, instanceIdx);
            }
            int cloneIdx = normalized.IndexOf(" (Clone)", StringComparison.Ordinal);
            if (cloneIdx >= 0) {
                normalized = normalized.Substring(0, cloneIdx);
            }

            return normalized;
        }

        /// <summary>
        /// A match is a case-insensitive substring of the normalised name, so any hint contained
        /// anywhere in the name counts.
        /// </summary>
        private static bool MaterialNameMatchesAnyHint(string materialName, string[] hints) {
            materialName = NormalizeRuntimeMaterialName(materialName);
            if (string.IsNullOrEmpty(materialName)) {
                return false;
            }

            for (int h = 0; h < hints.Length; h++) {
                if (materialName.IndexOf(hints[h], StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads sharedMaterials, so the check creates no material instances. A material counts as
        /// bright when its emission has a component above 0.02, or, when it has no emission colour,
        /// when its emission keyword is on.
        /// </summary>
        private static bool HasBrightEmissionUnderByHints(Transform root, string[] hints) {
            if (root == null) {
                return false;
            }

            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null) {
                return false;
            }

            for (int ri = 0; ri < renderers.Length; ri++) {
                Renderer r = renderers[ri];
                // Renderers are gathered including inactive ones, but only those active in the
                // hierarchy are judged, so hidden parts never report brightness.
                if (r == null || !r.gameObject.activeInHierarchy) {
                    continue;
                }

                Material[] mats = r.sharedMaterials;
                if (mats == null) {
                    continue;
                }

                for (int mi = 0; mi < mats.Length; mi++) {
                    Material m = mats[mi];
                    if (m == null || !MaterialNameMatchesAnyHint(m.name, hints)) {
                        continue;
                    }

                    if (m.HasProperty("_EmissionColor")) {
                        Color ec = m.GetColor("_EmissionColor");
                        // For example, emission (0.01, 0.03, 0) has a maximum of 0.03, which
                        // exceeds 0.02 and counts as bright.
                        if (ec.maxColorComponent > 0.02f) {
                            return true;
                        }
                    } else if (m.IsKeywordEnabled("_EMISSION")) {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool HasBrightThirdPartyFlashlightEmissionUnder(Transform root) {
            return HasBrightEmissionUnderByHints(root, ThirdPartyGunFlashlightMaterialNameHints);
        }

        private static bool HasBrightThirdPartyLaserEmissionUnder(Transform root) {
            return HasBrightEmissionUnderByHints(root, ThirdPartyGunLaserMaterialNameHints);
        }

        /// <summary>
        /// Uses renderer.materials, which gives per-renderer copies, so shared material assets are
        /// not altered. No previous values are recorded here, unlike the watch path.
        /// </summary>
        private static void SuppressEmissiveMaterialsByHints(Transform heldRoot, string[] hints) {
            if (heldRoot == null) {
                return;
            }

            Renderer[] renderers = heldRoot.GetComponentsInChildren<Renderer>(true);
            if (renderers == null) {
                return;
            }

            for (int ri = 0; ri < renderers.Length; ri++) {
                Renderer r = renderers[ri];
                if (r == null) {
                    continue;
                }

                Material[] mats = r.materials;
                if (mats == null) {
                    continue;
                }

                bool changed = false;
                for (int mi = 0; mi < mats.Length; mi++) {
                    Material m = mats[mi];
                    if (m == null || !MaterialNameMatchesAnyHint(m.name, hints)) {
                        continue;
                    }

                    if (m.HasProperty("_EmissionColor")) {
                        m.SetColor("_EmissionColor", Color.black);
                    }

                    // The keyword is disabled even on materials without an emission colour
                    // property, because some shaders use only the keyword.
                    m.DisableKeyword("_EMISSION");
                    // EmissiveIsBlack stops the material from contributing emitted light to global
                    // illumination.
                    m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    changed = true;
                }

                if (changed) {
                    // The array is written back only when a material in it was changed.
                    r.materials = mats;
                }
            }
        }

        internal static void SuppressThirdPartyGunFlashlightEmissiveMaterials(Transform heldRoot) {
            SuppressEmissiveMaterialsByHints(heldRoot, ThirdPartyGunFlashlightMaterialNameHints);
        }

        internal static void SuppressThirdPartyGunLaserEmissiveMaterials(Transform heldRoot) {
            SuppressEmissiveMaterialsByHints(heldRoot, ThirdPartyGunLaserMaterialNameHints);
        }

        /// <summary>
        /// Drops every saved watch snapshot and resets the watch HUD emission accent, so the next
        /// empty call takes a fresh snapshot.
        /// </summary>
        internal static void ClearWatchEmissionStateCache() {
            _watchRootStripStateByHeldRoot.Clear();
            ItemWear.PocketWatchWearRegistration.TryResetWatchLcdHudEmissionAccentState();
        }

        /// <summary>
        /// A null renderer counts as an LCD renderer so that the snapshot pass skips it. Otherwise
        /// the renderer and each of its parents is checked for "lcd_runtime" in its name.
        /// </summary>
        private static bool IsWatchHudRuntimeLcdRenderer(Renderer r) {
            if (r == null) {
                return true;
            }

            for (Transform t = r.transform; t != null; t = t.parent) {
                string tn = t.name ?? string.Empty;
                if (tn.IndexOf("lcd_runtime", StringComparison.OrdinalIgnoreCase) >= 0) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Has three states keyed by held model. A non-empty battery restores and forgets the
        /// snapshot. An empty battery with a snapshot re-strips the recorded layers without taking
        /// a new snapshot, which would capture black as the original. An empty battery without a
        /// snapshot records and strips the glow.
        /// </summary>
        internal static void ApplyWatchBatteryVisualsForHeldRoot(Transform heldRoot, bool batteryEmpty) {
            if (heldRoot == null) {
                return;
            }

            // A newly built held model has a new instance ID, so it starts with no saved state.
            int key = heldRoot.GetInstanceID();

            if (!batteryEmpty) {
                // There is nothing to restore when the watch was never stripped or the snapshot is
                // incomplete.
                if (!_watchRootStripStateByHeldRoot.TryGetValue(key, out WatchRootStripState prevF) ||
                    prevF is not {Initialized: true}) {
                    return;
                }

                for (int mi = 0; mi < prevF.MatLayers.Count; mi++) {
                    WatchMatLayer mm = prevF.MatLayers[mi];
                    if (mm?.R == null) {
                        continue;
                    }

                    Material[] mats = mm.R.materials;
                    // The materials are fetched again and the saved index is bounds-checked,
                    // because the renderer's material count may have changed since the snapshot.
                    if (mats == null || mm.MatIndex < 0 || mm.MatIndex >= mats.Length) {
                        continue;
                    }

                    Material tm = mats[mm.MatIndex];
                    if (tm == null) {
                        continue;
                    }

                    if (tm.HasProperty("_EmissionColor")) {
                        tm.SetColor("_EmissionColor", mm.Emission);
                    }

                    // The keyword is put back to its recorded state instead of always being
                    // enabled, so materials that glowed only through colour stay that way.
                    if (mm.HadEmissionKeyword) {
                        tm.EnableKeyword("_EMISSION");
                    } else {
                        tm.DisableKeyword("_EMISSION");
                    }

                    if (mm.SavedGi) {
                        tm.globalIlluminationFlags = mm.GiFlags;
                    }

                    // Writing the array back makes the renderer use the restored copies.
                    mm.R.materials = mats;
                }

                for (int bi = 0; bi < prevF.LightLayers.Count; bi++) {
                    WatchLightLayer ll = prevF.LightLayers[bi];
                    if (ll?.L != null) {
                        // Each light returns to its recorded enabled flag, so lights that were
                        // already off stay off.
                        ll.L.enabled = ll.WasEnabled;
                    }
                }

                // Removing the entry means the next empty call takes a fresh snapshot of the
                // restored state.
                _watchRootStripStateByHeldRoot.Remove(key);
                return;
            }

            if (_watchRootStripStateByHeldRoot.TryGetValue(key, out WatchRootStripState prevE) &&
                prevE is {Initialized: true}) {
                /* Still empty: honour earlier strip without resnapshotting. */
                for (int mi = 0; mi < prevE.MatLayers.Count; mi++) {
                    WatchMatLayer mm = prevE.MatLayers[mi];
                    if (mm?.R == null) {
                        continue;
                    }

                    Material[] mats = mm.R.materials;
                    if (mats == null || mm.MatIndex < 0 || mm.MatIndex >= mats.Length) {
                        continue;
                    }

                    Material tm = mats[mm.MatIndex];
                    if (tm == null || !tm.HasProperty("_EmissionColor")) {
                        continue;
                    }

                    tm.SetColor("_EmissionColor", Color.black);
                    tm.DisableKeyword("_EMISSION");
                    tm.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    mm.R.materials = mats;
                }

                // Every recorded light is turned off again, whatever its saved state was.
                for (int bi = 0; bi < prevE.LightLayers.Count; bi++) {
                    if (prevE.LightLayers[bi]?.L != null) {
                        prevE.LightLayers[bi].L.enabled = false;
                    }
                }

                return;
            }

            // This is the first empty call for this model: each glowing material and each light is
            // recorded, then dimmed.
            var ws = new WatchRootStripState();
            Renderer[] renderers = heldRoot.GetComponentsInChildren<Renderer>(true);
            if (renderers != null) {
                for (int ri = 0; ri < renderers.Length; ri++) {
                    Renderer r = renderers[ri];
                    if (r == null) {
                        continue;
                    }

                    // Renderers with a TextMesh are skipped so that watch text keeps its
                    // appearance.
                    if (r.GetComponent<TextMesh>() != null) {
                        continue;
                    }

                    if (IsWatchHudRuntimeLcdRenderer(r)) {
                        continue;
                    }

                    Material[] mats = r.materials;
                    if (mats == null) {
                        continue;
                    }

                    for (int mi = 0; mi < mats.Length; mi++) {
                        Material mat = mats[mi];
                        if (mat == null || !mat.HasProperty("_EmissionColor")) {
                            continue;
                        }

                        Color em = mat.GetColor("_EmissionColor");
                        bool had = mat.IsKeywordEnabled("_EMISSION");
                        // For example, emission (0.01, 0, 0) with the keyword off is treated as
                        // not glowing and is not recorded, but the same colour with the keyword on
                        // is recorded.
                        if (em.maxColorComponent < 0.02f && !had) {
                            continue;
                        }

                        ws.MatLayers.Add(new WatchMatLayer {
                            R = r,
                            MatIndex = mi,
                            Emission = em,
                            HadEmissionKeyword = had,
                            GiFlags = mat.globalIlluminationFlags,
                            SavedGi = true
                        });

                        mat.SetColor("_EmissionColor", Color.black);
                        mat.DisableKeyword("_EMISSION");
                        mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                    }

                    // Written back for every renderer that has a materials array, even when none
                    // of its materials changed.
                    r.materials = mats;
                }
            }

            // Lights on inactive children are included and their enabled flags saved, so a restore
            // brings back exactly the earlier state.
            Light[] lights = heldRoot.GetComponentsInChildren<Light>(true);
            if (lights != null) {
                for (int li = 0; li < lights.Length; li++) {
                    Light light = lights[li];
                    if (light == null) {
                        continue;
                    }

                    ws.LightLayers.Add(new WatchLightLayer {
                        L = light,
                        WasEnabled = light.enabled
                    });
                    light.enabled = false;
                }
            }

            // Initialized marks the snapshot as complete; both the restore path and the re-strip
            // path check it.
            ws.Initialized = true;
            _watchRootStripStateByHeldRoot[key] = ws;
        }

        /// <summary>
        /// Finds the flashlight-and-laser combo mesh by name. Each line renderer under it is
        /// disabled, has its points cleared and its object deactivated.
        /// </summary>
        internal static void ForceDisableLineRenderersUnderThirdPartyCombo(Transform heldRoot) {
            if (heldRoot == null) {
                return;
            }

            Transform combo = GameUtils.FindDeepChild(heldRoot, ThirdPartyFlashlightLaserComboMeshName);
            if (combo == null) {
                return;
            }

            LineRenderer[] lines = combo.GetComponentsInChildren<LineRenderer>(true);
            if (lines == null) {
                return;
            }

            for (int i = 0; i < lines.Length; i++) {
                LineRenderer lr = lines[i];
                if (lr == null) {
                    continue;
                }

                lr.enabled = false;
                // Zero positions removes any beam already drawn, even if something enables the
                // renderer again.
                lr.positionCount = 0;
                lr.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Acts only when the held item carries a gun flashlight mod. The immediate parent is
        /// deactivated when its name contains "modGunFlashlight".
        /// </summary>
        private static void DisableImmediateFlashlightParent(Transform t, ItemValue held) {
            if (GetGunFlashlightMod(held) == null) {
                return;
            }

            Transform parent = t?.parent;
            if (parent == null) {
                return;
            }

            string pn = parent.name ?? string.Empty;
            if (pn.IndexOf("modGunFlashlight", StringComparison.OrdinalIgnoreCase) >= 0) {
                parent.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns early unless the item has a flashlight or laser mod. It then deactivates the
        /// built-in and third-party flashlight transforms, blacks out matching emissive materials,
        /// and finally tries the short leaf names.
        /// </summary>
        internal static void ForceDisableGunFlashlightVisuals(EntityPlayerLocal player) {
            if (player == null) {
                return;
            }

            ItemValue held = player.inventory?.holdingItemStack?.itemValue;
            if (held == null) {
                return;
            }

            if (GetGunFlashlightMod(held) == null && GetGunLaserSightMod(held) == null) {
                return;
            }

            ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", "flashlight_lightSource");
            for (int i = 0; i < ThirdPartyGunFlashlightTransformPaths.Length; i++) {
                ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", ThirdPartyGunFlashlightTransformPaths[i]);
            }

            // The lightSource under the player's Side transform is switched off along with the one
            // on the held model.
            ForceSetTransformInactiveLikeXml(player, "Side", "lightSource");
            ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", "lightSource");
            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot != null) {
                SuppressThirdPartyGunFlashlightEmissiveMaterials(heldRoot);
                for (int i = 0; i < ThirdPartyGunFlashlightTransformLeaves.Length; i++) {
                    ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", ThirdPartyGunFlashlightTransformLeaves[i]);
                }
            }
        }

        /// <summary>
        /// Unlike the flashlight version, this runs without checking for a laser mod on the held
        /// item.
        /// </summary>
        internal static void ForceDisableGunLaserSightVisuals(EntityPlayerLocal player) {
            if (player == null) {
                return;
            }

            ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", "gunlaser/gunlaser");
            for (int i = 0; i < ThirdPartyGunLaserTransformPaths.Length; i++) {
                ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", ThirdPartyGunLaserTransformPaths[i]);
            }

            ForceSetTransformChildrenInactiveLikeXml(player, "Side", "gun_laser");
            Transform heldRoot = player.inventory?.HeldModel();
            // This call checks for a null held model itself, so it sits outside the null check
            // below.
            ForceDisableLineRenderersUnderThirdPartyCombo(heldRoot);
            if (heldRoot != null) {
                SuppressThirdPartyGunLaserEmissiveMaterials(heldRoot);
                for (int i = 0; i < ThirdPartyGunLaserTransformLeaves.Length; i++) {
                    ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", ThirdPartyGunLaserTransformLeaves[i]);
                }
            }
        }

        internal static void ForceDisableBurningShaftVisuals(EntityPlayerLocal player) {
            if (player == null) {
                return;
            }

            // RemovePart on "Flames" is tried first; if it throws, the part is only set inactive.
            try {
                player.RemovePart("Flames");
            } catch {
                player.SetPartActive("Flames", false);
            }

            ForceSetTransformInactiveLikeXml(player, "#HeldItemRoot", "lightSource");

            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot == null) {
                return;
            }

            // Particle systems are gathered including inactive ones and matched case-insensitively
            // by "flame", "fire", "burn" or "candle" in their names; for example, "CandleFlame_fp"
            // matches.
            ParticleSystem[] particles = heldRoot.GetComponentsInChildren<ParticleSystem>(true);
            if (particles == null) {
                return;
            }

            for (int i = 0; i < particles.Length; i++) {
                ParticleSystem ps = particles[i];
                if (ps == null) {
                    continue;
                }

                string n = ps.gameObject.name ?? string.Empty;
                if (n.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("burn", StringComparison.OrdinalIgnoreCase) >= 0
                    || n.IndexOf("candle", StringComparison.OrdinalIgnoreCase) >= 0) {
                    // StopEmittingAndClear removes particles already alive, the disabled emission
                    // module keeps the system from emitting again, and deactivation hides it.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                    ps.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// "#HeldItemRoot" means the held model. Any other name is looked up among active
        /// descendants of the player root, and an empty name means the root itself.
        /// </summary>
        private static Transform ResolveLikeXmlParent(EntityPlayerLocal player, string parentTransform) {
            if (string.Equals(parentTransform, "#HeldItemRoot", StringComparison.OrdinalIgnoreCase)) {
                return player.inventory?.HeldModel();
            }

            return !string.IsNullOrEmpty(parentTransform)
                ? GameUtils.FindDeepChildActive(player.RootTransform, parentTransform)
                : player.RootTransform;
        }

        /// <summary>
        /// Deactivates the found target and also disables every light under it, including inactive
        /// ones, so reactivating the object does not bring the light back.
        /// </summary>
        private static void ForceSetTransformInactiveLikeXml(EntityPlayerLocal player, string parentTransform, string transformPath) {
            if (player == null || string.IsNullOrEmpty(transformPath)) {
                return;
            }

            Transform parent = ResolveLikeXmlParent(player, parentTransform);
            if (parent == null) {
                return;
            }

            Transform target = GameUtils.FindDeepChild(parent, transformPath);
            if (target == null) {
                return;
            }

            target.gameObject.SetActive(false);
            Light[] lights = target.GetComponentsInChildren<Light>(true);
            if (lights == null) {
                return;
            }

            for (int i = 0; i < lights.Length; i++) {
                if (lights[i] != null) {
                    lights[i].enabled = false;
                }
            }
        }
    }
}
