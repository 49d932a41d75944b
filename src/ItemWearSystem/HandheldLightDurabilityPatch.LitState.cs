/*
 * Decides which items count as wear-tracked lights, whether a held light is currently on for drain
 * purposes, and keeps the held model's lights and flame effects switched on and warmly tinted.
 * IsHeldLightOnForDrain picks a check by the resolved drain profile: activation flags, visible
 * Light components, laser or flashlight transforms on the gun, or the flame roots of torches,
 * candles and burning shafts. Per-entity dictionaries keyed by entityId hold shared state: tint
 * throttling, the last winning flame root, the candle "verified lit" cache and the frame when a
 * candle re-equip is due. FlameRootNameWorkList is a shared scratch list that several methods
 * refill, so these calls must not be interleaved. For candles,
 * MaintainHeldCandleVisualsWhenCharged may schedule a refresh, and
 * ProcessPendingCandleHeldAttachmentRefresh carries it out on a later frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace ItemWearSystem
{
    public static partial class HandheldLightDurabilityPatch
    {
        /// <summary>True when the item itself or any of its modifications is a fuel-wear light.</summary>
        internal static bool LooksLikeLightCapableItem(ItemValue itemValue)
        {
            // The root item is checked first, so a light item returns without scanning its
            // modifications.
            if (RootItemIsFuelWearLight(itemValue)) return true;
            // A null itemValue yields null here through the null-conditional, so the method
            // returns false instead of throwing.
            ItemValue[] mods = itemValue?.modifications;
            if (mods == null) return false;
            for (int i = 0; i < mods.Length; i++)
            {
                // Any single light mod is enough, so a weapon with a flashlight attachment counts
                // as light-capable even if the weapon itself is not a light.
                if (RootItemIsFuelWearLight(mods[i])) return true;
            }
            return false;
        }

        /// <summary>True when <paramref name="value"/> contains any known handheld-light keyword (see LightNameTokens).</summary>
        private static bool ContainsAnyToken(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < LightNameTokens.Length; i++)
            {
                // The match is a case-insensitive substring test that stops at the first hit, so
                // the order of LightNameTokens affects only speed, not the result.
                if (value.IndexOf(LightNameTokens[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static bool ItemDefinesLightSource(ItemValue itemValue) => ItemDefinesLightSource(itemValue?.ItemClass);

        private static bool ItemDefinesLightSource(ItemClass ic)
        {
            // Only the presence of the LightSource property matters here; its value is discarded.
            return ic != null && TryGetItemPropertyString(ic, "LightSource", out string _);
        }

        /// <summary>True for a torch item class, or when the DisplayType property contains "torch".</summary>
        private static bool ItemClassIsTorchLike(ItemClass ic)
        {
            // DisplayType is consulted only when the class check fails; the substring test is
            // case-insensitive, so any display type containing "Torch" in any casing qualifies.
            return ic != null && (
                ItemClassXmlIsItemClassTorch(ic) ||
                (TryGetItemPropertyString(ic, "DisplayType", out string display) &&
                 !string.IsNullOrEmpty(display) &&
                 display.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0));
        }

        private static bool ItemConfiguredPathSuggestsLaser(ItemValue itemValue) => ItemConfiguredPathSuggestsLaser(itemValue?.ItemClass);

        private static bool ItemConfiguredPathSuggestsLaser(ItemClass ic)
        {
            if (ic?.Properties == null) return false;
            // A missing property is treated as an empty string so IndexOf cannot throw; either
            // LightSource or ActivateObject mentioning "laser" is enough.
            string p = ic.Properties.GetString("LightSource") ?? string.Empty;
            if (p.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string act = ic.Properties.GetString("ActivateObject") ?? string.Empty;
            return act.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool NameSuggestsGunFlashlightMod(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("modGunFlashlight", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool NameSuggestsGunLaserMod(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (name.IndexOf("modGunLaserSight", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (name.IndexOf("lasersight", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Any name containing "laser" matches at this step, so the two more specific tests
            // above only return earlier for the same names.
            if (name.IndexOf("laser", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private static bool ModMatchesGunFlashlightSlot(ItemValue mod)
        {
            if (mod?.ItemClass == null) return false;
            string modName = mod.ItemClass.Name ?? string.Empty;
            if (NameSuggestsGunFlashlightMod(modName)) return true;
            // This is the fallback for mods not named as gun flashlights: defining LightSource
            // qualifies them unless the name mentions a laser. For example, a mod named
            // modGunLaserSight that also defines LightSource is rejected here and accepted by
            // ModMatchesGunLaserSlot.
            return ItemDefinesLightSource(mod) && !NameSuggestsGunLaserMod(modName);
        }

        private static bool ModMatchesGunLaserSlot(ItemValue mod)
        {
            if (mod?.ItemClass == null) return false;
            string modName = mod.ItemClass.Name ?? string.Empty;
            // A mod whose name lacks "laser" but whose LightSource or ActivateObject path contains
            // it matches this slot and also the flashlight slot above.
            return NameSuggestsGunLaserMod(modName) || ItemConfiguredPathSuggestsLaser(mod);
        }

        private static void AddHeldLightTargetIfNew(ItemValue v)
        {
            if (v == null) return;
            // Duplicates are detected by reference, not by value, so two distinct ItemValue
            // objects with equal contents are both added; the scan is linear in the list size.
            for (int i = 0; i < _reusableTargetList.Count; i++)
            {
                if (ReferenceEquals(_reusableTargetList[i], v)) return;
            }
            _reusableTargetList.Add(v);
        }

        /// <summary>True when the light's drain profile needs the flashlight toggle; items without a class default to true.</summary>
        private static bool RequiresFlashlightToggleToDrain(ItemValue held)
        {
            // Items without a class are treated as toggle-driven, so they never take the
            // always-draining branch of IsHeldLightOnForDrain.
            if (held?.ItemClass == null) return true;
            return ResolveProfileForAnyLight(held).RequiresFlashlightToggle;
        }

        /// <summary>True when the drain profile marks the item as a melee flashlight.</summary>
        private static bool IsMeleeHandheldFlashlight(ItemValue held)
        {
            if (held?.ItemClass == null) return false;
            return ResolveProfileForAnyLight(held).IsMeleeFlashlight;
        }

        /// <summary>Re-enables <c>lightSource</c> and every configured light transform, with their Light components, on the held model.</summary>
        private static void EnsureHandheldFlashlightVisualsEnabled(EntityPlayerLocal player, ItemValue held)
        {
            // The held model is the root for every transform search below; if nothing is held,
            // nothing is changed.
            if (player?.inventory == null || held?.ItemClass == null) return;
            Transform heldRoot = player.inventory.HeldModel();
            if (heldRoot == null) return;
            Transform ls = GameUtils.FindDeepChild(heldRoot, "lightSource");
            if (ls != null)
            {
                // Only the lightSource object itself is activated; inactive GameObjects further
                // down stay inactive even though their Light components are enabled.
                if (!ls.gameObject.activeSelf) ls.gameObject.SetActive(true);
                // The includeInactive flag also collects Lights under inactive children, so their
                // enabled flag is already set when those children become active.
                Light[] defLights = ls.GetComponentsInChildren<Light>(true);
                if (defLights != null)
                {
                    for (int i = 0; i < defLights.Length; i++)
                    {
                        if (defLights[i] != null) defLights[i].enabled = true;
                    }
                }
            }
            foreach (string raw in CollectConfiguredLightNames(held))
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // Backslashes are normalised, and the full path is tried first with the leaf name
                // as a fallback. For example, "Handle\flame" becomes "Handle/flame" and then
                // "flame" if the full path is not found.
                string normalized = raw.Replace('\\', '/');
                Transform t = GameUtils.FindDeepChild(heldRoot, normalized);
                if (t == null)
                {
                    int lastSlash = normalized.LastIndexOf('/');
                    string leaf = lastSlash >= 0 ? normalized.Substring(lastSlash + 1) : normalized;
                    t = GameUtils.FindDeepChild(heldRoot, leaf);
                }
                if (t == null) continue;
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                Light[] lights = t.GetComponentsInChildren<Light>(true);
                if (lights == null) continue;
                for (int j = 0; j < lights.Length; j++)
                {
                    if (lights[j] != null) lights[j].enabled = true;
                }
            }
        }

        /// <summary>Torch / candle / burning shaft: re-enable configured flame transforms, their Lights and particles.</summary>
        private static void EnsureHandheldFlameRigVisualsEnabled(EntityPlayerLocal player, ItemValue heldRootIv, ItemValue flameTarget)
        {
            if (player?.inventory == null || heldRootIv == null || flameTarget == null) return;
            LightDrainKind kind = ResolveProfileForAnyLight(flameTarget).Kind;
            if (!IsHandheldFlameRigKind(kind)) return;

            // A toggle-driven burning shaft gets only the forced warm tint; its rig is never
            // re-enabled here, so its on/off state stays with the toggle.
            if (kind == LightDrainKind.BurningShaft && RequiresFlashlightToggleToDrain(flameTarget))
            {
                Transform heldRootToggled = player.inventory.HeldModel();
                if (heldRootToggled != null)
                    TryApplyWarmHeldFlameLightTint(heldRootToggled, heldRootIv, flameTarget, true);
                return;
            }

            int maxUses = ResolveMaxUses(flameTarget);
            if (maxUses > 0)
            {
                // UseTimes is clamped to [0, max], and reaching max means exhausted. For example,
                // with max 100 and UseTimes 130 the charge clamps to 100, so the empty-hand
                // visuals are enforced instead of relighting the flame. When max is 0 or less, the
                // exhaustion test is skipped.
                var curBurn = Mathf.Clamp(flameTarget.UseTimes, 0f, maxUses);
                if (curBurn >= maxUses)
                {
                    var profExhausted = ResolveProfileForHeldLight(heldRootIv, flameTarget);
                    EnforceEmptyHandLightVisuals(player, heldRootIv, flameTarget, profExhausted);
                    return;
                }
            }

            Transform heldRoot = player.inventory.HeldModel();
            if (heldRoot == null) return;
            var drainProfile = ResolveProfileForHeldLight(heldRootIv, flameTarget);
            // The profile's light CVar is reset to 0 before the flame visuals are restored.
            player.SetCVar(GetLightCVarName(drainProfile), 0f);

            // Tint first; stop when the rig already shows an active light or particle.
            TryApplyWarmHeldFlameLightTint(heldRoot, heldRootIv, flameTarget, true);
            // This check fills FlameRootNameWorkList itself, so it must run before the fill below;
            // calling it inside the loop would overwrite the list being iterated.
            if (IsHandheldFlameRigVisualActive(player, heldRootIv, flameTarget, heldRoot))
                return;

            FillFlameRootNameList(heldRootIv, flameTarget, FlameRootNameWorkList);
            for (int i = 0; i < FlameRootNameWorkList.Count; i++)
            {
                // Roots that are missing from the model are skipped; each root found is activated,
                // and its Lights and particles are switched back on.
                Transform sub = FindFlameSubTransform(heldRoot, FlameRootNameWorkList[i]);
                if (sub == null) continue;
                if (!sub.gameObject.activeSelf) sub.gameObject.SetActive(true);
                ReEnableLightsAndParticlesUnder(sub);
            }
            // A second forced tint colours any Lights that were just re-enabled and might still
            // carry another colour.
            TryApplyWarmHeldFlameLightTint(heldRoot, heldRootIv, flameTarget, true);
        }

        /// <summary>
        /// Sets every Light under the held model to the warm flame color for torch, candle and burning-shaft
        /// items. Throttled per entity unless forced.
        /// </summary>
        private static void TryApplyWarmHeldFlameLightTint(Transform heldRoot, ItemValue heldRootIv, ItemValue flameTarget) =>
            TryApplyWarmHeldFlameLightTint(heldRoot, heldRootIv, flameTarget, false);

        private static void TryApplyWarmHeldFlameLightTint(
            Transform heldRoot,
            ItemValue heldRootIv,
            ItemValue flameTarget,
            bool force)
        {
            if (heldRoot == null || flameTarget == null) return;
            LightDrainKind kind = ResolveProfileForAnyLight(flameTarget).Kind;
            // Only flame kinds are tinted, so flashlights and lasers keep their own light colour.
            if (kind != LightDrainKind.Torch && kind != LightDrainKind.Candle && kind != LightDrainKind.BurningShaft)
                return;

            EntityPlayerLocal local = heldRoot.GetComponentInParent<EntityPlayerLocal>();
            // The throttle key is the owning player's entityId, or the transform's instance id
            // when the model has no EntityPlayerLocal parent.
            int entityId = local != null ? local.entityId : heldRoot.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            // A forced call skips the interval check but still records its time, so it also delays
            // the next unforced tint.
            if (!force &&
                LastHeldWarmTintRealtimeByEntityId.TryGetValue(entityId, out float lastT) &&
                now - lastT < HeldWarmTintIntervalSeconds)
                return;
            LastHeldWarmTintRealtimeByEntityId[entityId] = now;
            ApplyWarmColorToLightsUnder(heldRoot);
        }

        /// <summary>Sets all Lights under <paramref name="root"/> to <see cref="LightDurabilityConstants.WarmFlameLightColor"/>.</summary>
        private static void ApplyWarmColorToLightsUnder(Transform root)
        {
            if (root == null) return;
            // Inactive Lights are included, so lights enabled later already have the warm colour.
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            if (lights == null) return;
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                lights[i].color = LightDurabilityConstants.WarmFlameLightColor;
            }
        }

        private static bool SubtreeHasActiveHandheldFlameRigVisual(Transform root)
        {
            // An inactive root counts as unlit regardless of its children.
            if (root == null || !root.gameObject.activeInHierarchy)
                return false;
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            if (lights != null)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    Light lit = lights[i];
                    // A Light counts only when it is enabled and its GameObject is active in the
                    // hierarchy; an enabled Light on a hidden object does not count.
                    if (lit != null && lit.enabled && lit.gameObject.activeInHierarchy)
                        return true;
                }
            }
            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                {
                    ParticleSystem ps = systems[i];
                    if (ps == null || !ps.gameObject.activeInHierarchy)
                        continue;
                    // A particle system counts only with emission enabled and either playing or
                    // still holding live particles, so a stopped system with lingering particles
                    // still counts as lit.
                    if (!ps.emission.enabled)
                        continue;
                    if (ps.isPlaying || ps.particleCount > 0)
                        return true;
                }
            }
            return false;
        }

        private static void ReEnableLightsAndParticlesUnder(Transform root)
        {
            if (root == null) return;
            Light[] allLights = root.GetComponentsInChildren<Light>(true);
            if (allLights != null)
            {
                for (int j = 0; j < allLights.Length; j++)
                {
                    // Inactive Lights are collected too, but their GameObjects are not activated
                    // here.
                    if (allLights[j] != null && !allLights[j].enabled) allLights[j].enabled = true;
                }
            }

            ParticleSystem[] systems = root.GetComponentsInChildren<ParticleSystem>(true);
            if (systems == null) return;
            for (int j = 0; j < systems.Length; j++)
            {
                ParticleSystem ps = systems[j];
                if (ps == null) continue;
                // Each particle system's own GameObject is activated, but inactive parents between
                // it and the root are left alone.
                if (!ps.gameObject.activeSelf) ps.gameObject.SetActive(true);
                var em = ps.emission;
                if (!em.enabled) em.enabled = true;
                // Play(true) also starts child particle systems.
                if (!ps.isPlaying) ps.Play(true);
            }
        }

        /// <summary>
        /// Decides whether a held light counts as on for drain. Lights without a toggle drain until exhausted
        /// (watches always, flame rigs while visibly lit); toggled lights are checked by their profile kind.
        /// </summary>
        private static bool IsHeldLightOnForDrain(EntityPlayer player, ItemValue heldRoot, ItemValue durabilityTarget)
        {
            // This branch covers lights that drain without a toggle. A null target also enters it
            // because RequiresFlashlightToggleToDrain is never reached.
            if (durabilityTarget == null || !RequiresFlashlightToggleToDrain(durabilityTarget))
            {
                int straightLineMax = ResolveMaxUses(durabilityTarget);
                if (straightLineMax > 0)
                {
                    var straightLineBurnCharge = Mathf.Clamp(durabilityTarget.UseTimes, 0f, straightLineMax);
                    // An exhausted light never counts as on. For example, with max 50 and UseTimes
                    // 50 this returns false before any visual check.
                    if (straightLineBurnCharge >= straightLineMax) return false;
                }
                if (player is EntityPlayerLocal localStraightLine)
                {
                    if (ResolveProfileForAnyLight(durabilityTarget).Kind == LightDrainKind.Watch)
                        return true;
                    return IsHandheldFlameRigVisualActive(localStraightLine, heldRoot, durabilityTarget);
                }
                // For non-local players no model check is made, so a charged light without a
                // toggle always drains.
                return true;
            }

            if (player is EntityPlayerLocal loc && heldRoot != null)
            {
                LightDrainProfile prof = ResolveProfileForAnyLight(durabilityTarget);
                // Gun lights are judged by the weapon model's transforms, not by the attachment's
                // Activated flag.
                if (prof.Kind == LightDrainKind.GunLaser)
                    return IsGunLaserSightActiveForDrain(loc);
                if (prof.Kind == LightDrainKind.GunFlashlight)
                    return IsGunFlashlightActiveForDrain(loc);
                if (IsHandheldFlameRigKind(prof.Kind))
                {
                    if (RequiresFlashlightToggleToDrain(durabilityTarget))
                    {
                        // A toggle-driven flame rig follows its Activated flag instead of its
                        // visuals.
                        return durabilityTarget.Activated;
                    }
                    return IsHandheldFlameRigVisualActive(loc, heldRoot, durabilityTarget);
                }

                // All other kinds count as on when the held model shows an enabled Light under
                // lightSource or under a configured light transform.
                return IsHeldConfiguredLightVisualActive(loc, heldRoot);
            }

            // Remote players, or calls without a held root, fall back to the activation flags of
            // the target or the root item.
            return IsItemValueActivated(durabilityTarget) || IsItemValueActivated(heldRoot);
        }

        private static bool IsItemValueActivated(ItemValue iv) => iv?.Activated == true;

        /// <summary>Helmet light mod counts as on while it is activated.</summary>
        private static bool IsHelmetLightOnForDrain(ItemValue helmetMod)
        {
            return IsItemValueActivated(helmetMod);
        }

        /// <summary>Night-vision light mod counts as on while it is activated.</summary>
        private static bool IsNVGLightOnForDrain(ItemValue NVGMod)
        {
            return IsItemValueActivated(NVGMod);
        }

        private static bool IsHeldConfiguredLightVisualActive(EntityPlayerLocal player, ItemValue held)
        {
            if (player?.inventory == null || held == null) return false;

            Transform heldRoot = player.inventory.HeldModel();
            if (heldRoot == null) return false;

            Transform ls = GameUtils.FindDeepChild(heldRoot, "lightSource");
            if (ls != null && ls.gameObject.activeInHierarchy)
            {
                // With includeInactive false, only Lights on active objects are found, and the
                // first one found must also be enabled.
                Light defLight = ls.GetComponentInChildren<Light>(false);
                if (defLight != null && defLight.enabled) return true;
            }

            foreach (string raw in CollectConfiguredLightNames(held))
            {
                if (string.IsNullOrEmpty(raw)) continue;
                // lightSource was already checked above, so it is skipped here.
                if (string.Equals(raw, "lightSource", StringComparison.OrdinalIgnoreCase)) continue;

                string normalized = raw.Replace('\\', '/');
                Transform t = GameUtils.FindDeepChild(heldRoot, normalized);
                if (t == null)
                {
                    int lastSlash = normalized.LastIndexOf('/');
                    string leaf = lastSlash >= 0 ? normalized.Substring(lastSlash + 1) : normalized;
                    t = GameUtils.FindDeepChild(heldRoot, leaf);
                }

                // Unlike the enabling method, an inactive match is skipped rather than activated,
                // so this method only reads state.
                if (t == null || !t.gameObject.activeInHierarchy) continue;
                Light bl = t.GetComponentInChildren<Light>(false);
                if (bl != null && bl.enabled) return true;
            }

            return false;
        }

        private static bool IsHandheldFlameRigVisualActive(EntityPlayerLocal player, ItemValue heldRootIv, ItemValue flameTarget) =>
            IsHandheldFlameRigVisualActive(player, heldRootIv, flameTarget, null);

        private static bool IsHandheldFlameRigVisualActive(
            EntityPlayerLocal player,
            ItemValue heldRootIv,
            ItemValue flameTarget,
            Transform heldRootIfKnown)
        {
            if (player?.inventory == null || heldRootIv == null || flameTarget == null)
                return false;

            LightDrainKind kind = ResolveProfileForAnyLight(flameTarget).Kind;
            if (!IsHandheldFlameRigKind(kind))
                return false;

            Transform heldRoot = heldRootIfKnown != null ? heldRootIfKnown : player.inventory.HeldModel();
            if (heldRoot == null)
                return false;

            FillFlameRootNameList(heldRootIv, flameTarget, FlameRootNameWorkList);
            int fn = FlameRootNameWorkList.Count;
            // Without flame roots, the item can never be reported as lit.
            if (fn == 0) return false;

            int entityId = player.entityId;
            // Identity hashes tie the cache entry to these exact ItemValue objects; swapping in
            // another instance with the same contents misses the cache.
            int heldRootHash = RuntimeHelpers.GetHashCode(heldRootIv);
            int flameTargetHash = RuntimeHelpers.GetHashCode(flameTarget);

            // The cached index is used only when both identities match and the index still fits
            // the freshly filled list.
            if (HeldFlameVisualProbePrefetchByEntityId.TryGetValue(entityId, out HeldFlameVisualProbePrefetch prefetch) &&
                prefetch.HeldRootIdentityHash == heldRootHash &&
                prefetch.FlameTargetIdentityHash == flameTargetHash &&
                prefetch.WinningHintIndex >= 0 &&
                prefetch.WinningHintIndex < fn)
            {
                Transform winningRoot = FindFlameSubTransform(heldRoot, FlameRootNameWorkList[prefetch.WinningHintIndex]);
                if (SubtreeHasActiveHandheldFlameRigVisual(winningRoot))
                {
                    return true;
                }

                // A cached root that is no longer lit is dropped, and the full scan below searches
                // every root again.
                HeldFlameVisualProbePrefetchByEntityId.Remove(entityId);
            }

            for (int i = 0; i < fn; i++)
            {
                Transform r = FindFlameSubTransform(heldRoot, FlameRootNameWorkList[i]);
                if (SubtreeHasActiveHandheldFlameRigVisual(r))
                {
                    // The first lit root's index is remembered, so the next probe for the same
                    // item checks it before scanning.
                    HeldFlameVisualProbePrefetchByEntityId[entityId] = new HeldFlameVisualProbePrefetch
                    {
                        HeldRootIdentityHash = heldRootHash,
                        FlameTargetIdentityHash = flameTargetHash,
                        WinningHintIndex = i
                    };
                    return true;
                }
            }

            return false;
        }

        /// <summary>Weapon laser: counts as on when its model, line renderer or bright emission is visible.</summary>
        private static bool IsGunLaserSightActiveForDrain(EntityPlayerLocal player)
        {
            if (player?.inventory == null) return false;
            ItemValue gun = player.inventory.holdingItemStack?.itemValue;
            if (GetGunLaserSightMod(gun) == null) return false;

            // The probes run in a fixed order, and the first visually active transform ends the
            // search.
            if (IsTransformVisuallyActive(FindTransformLikeXml(player, "#HeldItemRoot", "gunlaser/gunlaser")))
                return true;
            for (int pi = 0; pi < ThirdPartyGunLaserTransformPaths.Length; pi++)
            {
                if (IsTransformVisuallyActive(FindTransformLikeXml(player, "#HeldItemRoot", ThirdPartyGunLaserTransformPaths[pi])))
                    return true;
            }
            if (IsTransformVisuallyActive(FindTransformLikeXml(player, "Side", "gun_laser")))
                return true;

            // The combo mesh counts when it has an enabled, active LineRenderer or bright laser
            // emission under it.
            Transform comboRoot = FindTransformLikeXml(player, "#HeldItemRoot", ThirdPartyFlashlightLaserComboMeshName);
            if (comboRoot != null && comboRoot.gameObject.activeInHierarchy)
            {
                LineRenderer[] lrs = comboRoot.GetComponentsInChildren<LineRenderer>(true);
                if (lrs != null)
                {
                    for (int i = 0; i < lrs.Length; i++)
                    {
                        LineRenderer lr = lrs[i];
                        if (lr != null && lr.enabled && lr.gameObject.activeInHierarchy)
                            return true;
                    }
                }

                if (HasBrightThirdPartyLaserEmissionUnder(comboRoot))
                    return true;
            }

            // As a last resort, the whole held model is searched for bright laser emission.
            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot != null && HasBrightThirdPartyLaserEmissionUnder(heldRoot))
                return true;

            return false;
        }

        /// <summary>Weapon flashlight child: model/light only, never attachment <see cref="ItemValue"/> state.</summary>
        private static bool IsGunFlashlightActiveForDrain(EntityPlayerLocal player)
        {
            if (player?.inventory == null) return false;
            ItemValue gun = player.inventory.holdingItemStack?.itemValue;
            // Without a gun flashlight mod on the held item, the weapon's light visuals are
            // ignored.
            if (GetGunFlashlightMod(gun) == null) return false;

            if (IsTransformVisuallyActive(FindTransformLikeXml(player, "#HeldItemRoot", "flashlight_lightSource")))
                return true;
            for (int fi = 0; fi < ThirdPartyGunFlashlightTransformPaths.Length; fi++)
            {
                if (IsTransformVisuallyActive(FindTransformLikeXml(player, "#HeldItemRoot", ThirdPartyGunFlashlightTransformPaths[fi])))
                    return true;
            }
            if (IsTransformVisuallyActive(FindTransformLikeXml(player, "Side", "lightSource")))
                return true;
            // The same lightSource name is tried under Side first and then under the held item
            // root.
            if (IsTransformVisuallyActive(FindTransformLikeXml(player, "#HeldItemRoot", "lightSource")))
                return true;

            Transform comboRoot = FindTransformLikeXml(player, "#HeldItemRoot", ThirdPartyFlashlightLaserComboMeshName);
            if (comboRoot != null && comboRoot.gameObject.activeInHierarchy &&
                HasBrightThirdPartyFlashlightEmissionUnder(comboRoot))
                return true;

            // As a last resort, the whole held model is searched for bright flashlight emission.
            Transform heldRoot = player.inventory?.HeldModel();
            if (heldRoot != null && HasBrightThirdPartyFlashlightEmissionUnder(heldRoot))
                return true;

            return false;
        }

        internal static bool IsDrainProfileGunFlashlight(ItemValue v) =>
            ResolveProfileForAnyLight(v).Kind == LightDrainKind.GunFlashlight;

        internal static bool IsDrainProfileGunLaser(ItemValue v) =>
            ResolveProfileForAnyLight(v).Kind == LightDrainKind.GunLaser;

        internal static bool IsDrainProfileCandle(ItemValue v)
        {
            return v != null && ResolveProfileForAnyLight(v).Kind == LightDrainKind.Candle;
        }

        internal static void ScheduleCandleHeldAttachmentRefresh(EntityPlayer player)
        {
            if (player == null) return;
            // A later request overwrites an earlier one, so each player has at most one pending
            // refresh, due on the next frame.
            CandleHeldAttachmentRefreshDueFrame[player.entityId] = Time.frameCount + 1;
        }

        /// <summary>Runs a scheduled re-equip of a held candle once its frame is due, then restores the flame visuals while charge remains.</summary>
        private static void ProcessPendingCandleHeldAttachmentRefresh(EntityPlayerLocal local)
        {
            if (local == null || local.inventory == null) return;
            if (!CandleHeldAttachmentRefreshDueFrame.TryGetValue(local.entityId, out int dueFrame))
                return;
            if (Time.frameCount < dueFrame) return;

            // The entry is removed before the checks below, so each scheduled refresh runs at most
            // once, even when it returns early.
            CandleHeldAttachmentRefreshDueFrame.Remove(local.entityId);

            ItemStack heldStack = local.inventory.holdingItemStack;
            if (heldStack == null || heldStack.IsEmpty()) return;

            ItemValue target = GetLightDurabilityTarget(heldStack.itemValue);
            // The refresh is applied only if a candle is still held when it becomes due.
            if (!IsDrainProfileCandle(target)) return;

            Inventory inv = local.inventory;
            // The held item is re-equipped, and then the toolbelt-changed handling runs, before
            // the flame is restored.
            ReequipHeld(inv);
            inv.CallOnToolbeltChangedInternal();

            int chMax = ResolveMaxUses(target);
            if (chMax <= 0) return;
            var curBurn = Mathf.Clamp(target.UseTimes, 0f, chMax);
            // An exhausted candle is re-equipped but not relit.
            if (curBurn >= chMax) return;

            EnsureHandheldFlameRigVisualsEnabled(local, heldStack.itemValue, target);
        }

        /// <summary>
        /// Keeps the flame visuals of a held candle with charge left switched on: skips while recently verified,
        /// re-enables <c>p_candle_firstperson</c> when present, otherwise schedules a throttled re-equip.
        /// </summary>
        internal static void MaintainHeldCandleVisualsWhenCharged(
            EntityPlayerLocal player,
            ItemValue heldRoot,
            ItemValue flameTarget)
        {
            if (player == null || heldRoot == null || flameTarget == null) return;
            if (!IsDrainProfileCandle(flameTarget)) return;
            // A dedicated server renders no visuals, so there is nothing to maintain.
            if (GameManager.IsDedicatedServer) return;

            int chMax = ResolveMaxUses(flameTarget);
            if (chMax <= 0) return;
            var curBurn = Mathf.Clamp(flameTarget.UseTimes, 0f, chMax);
            if (curBurn >= chMax) return;

            int entityId = player.entityId;
            int heldRootHash = RuntimeHelpers.GetHashCode(heldRoot);
            int targetHash = RuntimeHelpers.GetHashCode(flameTarget);
            float now = Time.realtimeSinceStartup;
            // A lit state verified for the same two ItemValue objects less than 0.15 seconds ago
            // skips all model work.
            if (CandleChargedVisualStableByEntityId.TryGetValue(entityId, out CandleChargedVisualStableState stable) &&
                stable.HeldRootIdentity == heldRootHash &&
                stable.FlameTargetIdentity == targetHash &&
                now - stable.LastVerifiedOkRealtime < 0.15f)
                return;

            Inventory inv = player.inventory;
            var heldActual = inv?.HeldModel();
            if (heldActual == null)
            {
                // Without a held model the cache is cleared, so the next call checks again in
                // full.
                CandleChargedVisualStableByEntityId.Remove(entityId);
                return;
            }
            if (IsHandheldFlameRigVisualActive(player, heldRoot, flameTarget, heldActual))
            {
                // The tint here is unforced, so it is throttled per entity.
                TryApplyWarmHeldFlameLightTint(heldActual, heldRoot, flameTarget);
                CandleChargedVisualStableByEntityId[entityId] = new CandleChargedVisualStableState
                {
                    LastVerifiedOkRealtime = now,
                    HeldRootIdentity = heldRootHash,
                    FlameTargetIdentity = targetHash
                };
                return;
            }

            // The lit state could not be confirmed, so the cache is cleared and the flame is
            // restored below.
            CandleChargedVisualStableByEntityId.Remove(entityId);

            // When the candle particle object exists in the model, enabling it and the rig is
            // enough, and no re-equip is scheduled.
            Transform candleFlameParticle = FindFlameSubTransform(heldActual, CandleFirstPersonParticleName);
            if (candleFlameParticle != null)
            {
                if (!candleFlameParticle.gameObject.activeSelf)
                    candleFlameParticle.gameObject.SetActive(true);
                EnsureHandheldFlameRigVisualsEnabled(player, heldRoot, flameTarget);
                return;
            }

            float now2 = Time.realtimeSinceStartup;
            // Re-equips are throttled per entity by HeldCandleVisualEnsureIntervalSeconds,
            // measured in real time.
            if (LastHeldCandleVisualEnsureRealtime.TryGetValue(entityId, out float lastT) &&
                now2 - lastT < HeldCandleVisualEnsureIntervalSeconds)
                return;
            LastHeldCandleVisualEnsureRealtime[entityId] = now2;

            // The re-equip is only scheduled here, while the rig is enabled right away for the
            // current frame.
            ScheduleCandleHeldAttachmentRefresh(player);
            EnsureHandheldFlameRigVisualsEnabled(player, heldRoot, flameTarget);
        }

        private static bool IsHandheldFlameRigKind(LightDrainKind kind) =>
            kind == LightDrainKind.Torch || kind == LightDrainKind.Candle || kind == LightDrainKind.BurningShaft;

        internal static bool FlamePathCoLocatesMeshWithLight(string pathHint)
        {
            if (string.IsNullOrEmpty(pathHint)) return false;
            // Only the trimmed leaf name is compared. For example, "Handle\lightSource " becomes
            // leaf "lightSource" and returns true, while "Handle/lightSourceGlow" returns false.
            string normalized = pathHint.Replace('\\', '/').Trim();
            int slash = normalized.LastIndexOf('/');
            string leaf = slash >= 0 ? normalized.Substring(slash + 1) : normalized;
            return string.Equals(leaf, "lightSource", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsHandheldFlameRigDurabilityTarget(ItemValue v) =>
            v != null && IsHandheldFlameRigKind(ResolveProfileForAnyLight(v).Kind);
    }
}
