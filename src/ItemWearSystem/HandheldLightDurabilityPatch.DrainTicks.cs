/*
 * Makes held, weapon-mounted and helmet lights use up fuel while lit, refill them from carried
 * fuel when empty, and switch them off with matching visuals when refilling fails. Each local
 * frame runs the helmet tick, then the held-item tick, then the placed-light and prompt refreshes.
 * A light's fill is its UseTimes: the value rises as fuel burns, and the light counts as empty
 * once the clamped value reaches its max uses. The ticks share static dictionaries keyed by
 * per-light strings: last drain time, last refuel attempt, last holding state and the helmet skip
 * cache. Only the local player drains fuel, refills or edits item values; other players only get
 * cvar and visual upkeep.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using System.Globalization;

namespace ItemWearSystem
{
    public static partial class HandheldLightDurabilityPatch
    {
        /// <summary>
        /// Builds the per-attachment key for the drain and refuel dictionaries, joining entity id,
        /// profile id, equipment slot and mod index, e.g. "171:helmetAtt:default:eq0:m2" for a
        /// profile with no id, so two lamps on different slots or mod indexes keep separate timers.
        /// </summary>
        private static string BuildHelmetAttachmentDrainKey(
            EntityPlayer player,
            LightDrainProfile profile,
            int equipSlotIndex,
            int modIndex)
        {
            if (player == null) return string.Empty;
            return player.entityId + ":helmetAtt:" + (profile?.Id ?? "default") + ":eq" + equipSlotIndex +
                   ":m" + modIndex;
        }

        // ---------------------------------------------------------------------
        //
        //  MAIN LOOP — called every frame (Postfix on EntityPlayerLocal.Update)
        //
        // ---------------------------------------------------------------------

        private static void Postfix(EntityPlayerLocal __instance)
        {
            // The durability tick runs before the placed-light, candle-refresh and look-prompt
            // steps, so those steps see this frame's item activation and fill.
            RunDurabilityTick(__instance, allowVisuals: true);
            PlacedLightBlockTracker.TickPlacedLights();
            ProcessPendingCandleHeldAttachmentRefresh(__instance);
            PlacedFuelLightLookPrompt.TickRefresh(__instance);
        }

        /// <summary>
        /// Clears per-entity holding tracking when this player no longer holds any light target
        /// (mirrors the teardown in <see cref="RunDurabilityTick"/> when <c>light</c> is empty).
        /// </summary>
        private static void ForgetHeldLightSessionIfTracked(EntityPlayer player, int entityId)
        {
            // Remove returns false once the entity is no longer tracked, so the teardown below
            // runs only on the first frame after the player stops holding a light, not on every
            // empty-handed frame.
            if (!LastHoldingStateByEntity.Remove(entityId))
            {
                return;
            }

            AttachedPrefabRequirementEvalFastPath.BumpGenerationAndClear();
            ClearHeldFlameSubTransformResolveCache();
            ForgetHeldFlameVisualProbePrefetchForEntity(entityId);
            ClearAllHeldLightCvars(player);
            ClearHeldLightRuntimeKeysForPlayer(player);
        }

        /// <summary>
        /// Per-frame held-light driver: drains the helmet attachments first, then finds every light
        /// target on the held item and ticks each one, and finally updates the burning-shaft cvar
        /// and candle visuals. Any exception is logged as a warning and swallowed, so a failure
        /// costs one tick rather than breaking the player update.
        /// </summary>
        internal static void RunDurabilityTick(EntityPlayer player, bool allowVisuals)
        {
            try
            {
                if (player == null || player.inventory == null) return;
                // Server/host may simulate remote players — never drain or edit held-light ItemValues there.
                bool drainAuthority = HasHeldLightDrainAuthority(player);

                Inventory inv = player.inventory;
                EnsureLightDrainCvar(player);
                // The helmet tick runs before the held-item checks because a headlamp or night
                // vision must drain even when the hands are empty.
                RunHelmetLightDurabilityTick(player, inv, allowVisuals, drainAuthority);

                ItemStack stack = inv.holdingItemStack;
                int entityId = player.entityId;
                if (stack == null || stack.IsEmpty() || stack.itemValue == null || stack.itemValue.ItemClass == null)
                {
                    ForgetHeldLightSessionIfTracked(player, entityId);
                    return;
                }

                ItemValue held = stack.itemValue;
                int itemType = held.type;
                int holdingIdx = inv.holdingItemIdx;
                // Quality is clamped to 1..6 and becomes 0 for items without quality, so it always
                // fits the 4 bits it is shifted into below.
                int qualityInState = held.HasQuality ? Mathf.Clamp(held.Quality, 1, 6) : 0;
                // Packs slot, quality and item type into one int for change detection. For example
                // slot 2, quality 3, type 500 gives (2<<24) ^ (3<<20) ^ 500 = 33554432 + 3145728 +
                // 500 = 36700660, and switching slot, quality or item makes a different value and
                // triggers the reset branch.
                int holdingState = (holdingIdx << 24) ^ (qualityInState << 20) ^ itemType;
                // The list returned here is shared and rebuilt by every CollectAllHeldLightTargets
                // call, so it must be read fully before anything calls that method again.
                List<ItemValue> targets = CollectAllHeldLightTargets(held);
                if (targets.Count == 0)
                {
                    ForgetHeldLightSessionIfTracked(player, entityId);
                    return;
                }

                // A new or changed holding state throws away all cached cvars, runtime keys and
                // visual caches so nothing carries over from the previous item.
                if (!LastHoldingStateByEntity.TryGetValue(entityId, out int previousState) || previousState != holdingState)
                {
                    LastHoldingStateByEntity[entityId] = holdingState;
                    ClearAllHeldLightCvars(player);
                    ClearHeldLightRuntimeKeysForPlayer(player);
                    ClearWatchEmissionStateCache();
                    ClearHeldFlameSubTransformResolveCache();
                    ForgetHeldFlameVisualProbePrefetchForEntity(entityId);
                    LastHeldWarmTintRealtimeByEntityId.Remove(entityId);
                    AttachedPrefabRequirementEvalFastPath.BumpGenerationAndClear();
                    for (int hi = 0; hi < targets.Count; hi++)
                    {
                        LightDrainProfile hProfile = ResolveProfileForHeldLight(held, targets[hi]);
                        string hKey = BuildLightStateKey(player, hProfile, holdingIdx, qualityInState);
                        // Back-dating the last drain by one full interval makes the first tick
                        // after switching items drain right away instead of waiting a whole
                        // interval, and removing the refuel entries lifts the 0.35 second refuel
                        // throttle for the new item.
                        LastDrainByLightKey[hKey] = Time.realtimeSinceStartup - hProfile.DrainIntervalSeconds;
                        LastRefuelAttemptByLightKey.Remove(hKey);
                        LastSuccessfulRefuelByLightKey.Remove(hKey);
                    }

                    // Only arm rig visuals when the item’s drain UseTimes need a live tick; never blind-enable HandheldFlashlight.
                    if (player is EntityPlayerLocal visualRigPlayer)
                    {
                        // Each target is checked separately, so a gun carrying both a flame-rig
                        // and a non-flame light only arms visuals for the flame one.
                        for (int ri = 0; ri < targets.Count; ri++)
                        {
                            ItemValue hTarget = targets[ri];
                            if (hTarget == null) continue;
                            LightDrainProfile hProf = ResolveProfileForAnyLight(hTarget);
                            if (!IsHandheldFlameRigKind(hProf.Kind)) continue;
                            int mx = ResolveMaxUses(hTarget);
                            if (mx <= 0) continue;
                            // A UseTimes below max means some fuel is left; an empty rig stays
                            // dark until it is refilled.
                            float uClamped = Mathf.Clamp(hTarget.UseTimes, 0f, mx);
                            if (uClamped < mx)
                            {
                                EnsureHandheldFlameRigVisualsEnabled(visualRigPlayer, held, hTarget);
                            }
                        }
                    }
                }

                // Each target is ticked in turn, then checked after its tick, so a light that just
                // ran empty and was switched off does not count as lit.
                bool anyShaftLit = false;
                for (int ti = 0; ti < targets.Count; ti++)
                {
                    RunSingleHeldTargetTick(player, inv, stack, held, targets[ti], allowVisuals, drainAuthority);
                    ItemValue litAfter = targets[ti];
                    if (litAfter != null && litAfter.Activated && IsBurningShaftMod(litAfter) &&
                        !IsLightValueDepleted(litAfter))
                    {
                        anyShaftLit = true;
                    }
                }
                float wantBurningShaftLit = anyShaftLit ? 1f : 0f;
                // The cvar is written only when its value changes, which avoids a SetCVar call
                // every frame.
                if (player.GetCVar("BurningShaftLit") != wantBurningShaftLit)
                {
                    player.SetCVar("BurningShaftLit", wantBurningShaftLit);
                }

                // Candle upkeep uses the single preferred target from GetLightDurabilityTarget,
                // not the whole target list.
                if (allowVisuals && player is EntityPlayerLocal localBurnHold && stack != null && !stack.IsEmpty())
                {
                    ItemValue holdRoot = stack.itemValue;
                    ItemValue burnHoldTarget = GetLightDurabilityTarget(holdRoot);
                    if (burnHoldTarget != null)
                    {
                        MaintainHeldCandleVisualsWhenCharged(localBurnHold, holdRoot, burnHoldTarget);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Realism Overhaul] HandheldLightDurabilityPatch failed: " + e.Message);
            }
        }

        /// <summary>
        /// Only the local player entity may drain or refill; on a host, remote players being
        /// simulated get false here.
        /// </summary>
        private static bool HasHeldLightDrainAuthority(EntityPlayer player)
        {
            return player is EntityPlayerLocal;
        }

        /// <summary>
        /// Ticks one held light target through three cases: empty, where it tries a throttled
        /// refuel or switches the light off; lit with fuel left, where it re-arms visuals and
        /// clears the empty cvar; and due, where it applies whole drain intervals. The light's cvar
        /// from GetLightCVarName is left at 1 while empty and 0 while fuel remains.
        /// </summary>
        private static void RunSingleHeldTargetTick(
            EntityPlayer player,
            Inventory inv,
            ItemStack holdingStack,
            ItemValue held,
            ItemValue durabilityTarget,
            bool allowVisuals,
            bool drainAuthority)
        {
            // Wall-mounted fuel light block items are left to the placed-light tracker and are
            // never drained here.
            if (durabilityTarget?.ItemClass != null &&
                FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(durabilityTarget.ItemClass.Name))
            {
                return;
            }

            LightDrainProfile profile = ResolveProfileForHeldLight(held, durabilityTarget);
            // Uses the same quality band as the holding state in RunDurabilityTick, so this tick
            // and the reset branch build the same key for a light.
            int qualityBand = held != null && held.HasQuality ? Mathf.Clamp(held.Quality, 1, 6) : 0;
            string lightKey = BuildLightStateKey(player, profile, inv?.holdingItemIdx ?? -1, qualityBand);
            bool isHeldLightOn = IsHeldLightOnForDrain(player, held, durabilityTarget);

            int durabilityMaxUses = ResolveMaxUses(durabilityTarget);
            if (durabilityMaxUses > 0)
            {
                float pFuelClamped = Mathf.Clamp(durabilityTarget.UseTimes, 0f, durabilityMaxUses);
                // Empty means the clamped use count has reached max uses, e.g. max 100 with
                // UseTimes 100 or more.
                bool pFuelIsEmpty = pFuelClamped >= durabilityMaxUses;

                if (pFuelIsEmpty)
                {
                    float now = Time.realtimeSinceStartup;
                    bool playerCanRefuel = PlayerHasKnownFuel(player, profile);
                    bool isToggle = RequiresFlashlightToggleToDrain(durabilityTarget);
                    // Toggle-driven lights only try to refuel while switched on; other lights try
                    // whenever the player carries usable fuel.
                    bool tryRefuel = drainAuthority && playerCanRefuel && (!isToggle || isHeldLightOn);
                    // Refuel attempts are throttled to at most one per 0.35 seconds per light key.
                    if (tryRefuel && LastRefuelAttemptByLightKey.TryGetValue(lightKey, out float lastAttempt) &&
                        (now - lastAttempt) < 0.35f)
                    {
                        tryRefuel = false;
                    }

                    // The attempt time is stamped only when a refuel is actually tried, so a
                    // throttled frame does not push the next allowed attempt back.
                    if (tryRefuel)
                    {
                        LastRefuelAttemptByLightKey[lightKey] = now;
                    }

                    if (tryRefuel && TryConsumeFuelAndRefill(player, holdingStack, durabilityTarget, profile, lightKey))
                    {
                        // A successful refill clears the empty cvar and returns at once; the next
                        // frame finds fuel and resumes normal draining.
                        player.SetCVar(GetLightCVarName(profile), 0f);
                        return;
                    }

                    if (drainAuthority && (isHeldLightOn || !isToggle) && playerCanRefuel)
                    {
                        LastDrainByLightKey[lightKey] = now;
                    }

                    if (allowVisuals && player is EntityPlayerLocal localPlayerEmpty)
                    {
                        EnforceEmptyHandLightVisuals(localPlayerEmpty, held, durabilityTarget, profile);
                    }

                    // Failing a refill switches the light off and writes the stack back to the
                    // inventory, and only the drain authority may edit the item.
                    if (drainAuthority && durabilityTarget != null && durabilityTarget.Activated)
                    {
                        durabilityTarget.Activated = false;
                        holdingStack.itemValue = held;
                        CommitHoldingStack(inv, holdingStack);
                    }

                    player.SetCVar(GetLightCVarName(profile), 1f);
                    LastDrainByLightKey[lightKey] = now;
                    return;
                }

                // For handheld flame rigs, re-arm visuals while idle drain is in progress (e.g. first-person swing
                // clears transforms).
                if (allowVisuals && player is EntityPlayerLocal rigPlayerIdle && held != null && durabilityTarget != null &&
                    IsHandheldFlameRigKind(ResolveProfileForAnyLight(durabilityTarget).Kind) &&
                    (!RequiresFlashlightToggleToDrain(durabilityTarget) || isHeldLightOn))
                {
                    EnsureHandheldFlameRigVisualsEnabled(rigPlayerIdle, held, durabilityTarget);
                }

                if (allowVisuals && player is EntityPlayerLocal localLightIdle && isHeldLightOn &&
                    IsMeleeHandheldFlashlight(held) && Mathf.Clamp(durabilityTarget.UseTimes, 0f, durabilityMaxUses) < durabilityMaxUses)
                {
                    EnsureHandheldFlashlightVisualsEnabled(localLightIdle, held);
                }

                string idleCvarName = GetLightCVarName(profile);
                // The empty cvar is reset only when it is not already 0.
                if (player.GetCVar(idleCvarName) != 0f)
                {
                    player.SetCVar(idleCvarName, 0f);
                }
            }

            // A toggle light that is switched off keeps its last drain time at now, so switching
            // it on later does not charge for the time it was off.
            if (RequiresFlashlightToggleToDrain(durabilityTarget) && !isHeldLightOn)
            {
                LastDrainByLightKey[lightKey] = Time.realtimeSinceStartup;
                return;
            }

            // Non-authority players stop here: they get the cvar and visual upkeep above but never
            // change UseTimes.
            if (!drainAuthority)
            {
                return;
            }

            float secondsNow = Time.realtimeSinceStartup;
            // With no stored time, the light is back-dated one interval so its first tick drains
            // immediately.
            if (!LastDrainByLightKey.TryGetValue(lightKey, out float lastDrainTime))
            {
                lastDrainTime = secondsNow - profile.DrainIntervalSeconds;
                LastDrainByLightKey[lightKey] = lastDrainTime;
            }

            float elapsedSeconds = secondsNow - lastDrainTime;
            if (elapsedSeconds < profile.DrainIntervalSeconds)
            {
                return;
            }

            // Whole intervals only, capped at 10. For example an interval of 2 s with 7.5 s
            // elapsed gives floor(3.75) = 3 ticks; 40 s elapsed would give 20, cut to 10. Time
            // left over past the last whole tick is dropped because the key is set to now.
            int elapsedTicks = Mathf.FloorToInt(elapsedSeconds / profile.DrainIntervalSeconds);
            elapsedTicks = Mathf.Min(elapsedTicks, 10);
            float durabilityDrain = GetLightDrainForElapsedTicks(player, profile, elapsedTicks);
            ApplyDurabilityDrain(player, inv, holdingStack, durabilityDrain, durabilityTarget);
            LastDrainByLightKey[lightKey] = secondsNow;
        }

        /// <summary>
        /// Ticks one headlamp or night-vision mod on an equipment slot, following the same steps as
        /// the held tick: reset the timer while off, try a throttled refill when empty or switch it
        /// off, and otherwise drain by whole intervals. isHelmetLight picks the HeadLight part or
        /// the NightVision screen effect as the visual to restore or hide.
        /// </summary>
        private static void RunSingleHelmetAttachmentDurabilityTick(
            EntityPlayer player,
            Inventory inv,
            bool allowVisuals,
            bool drainAuthority,
            ItemValue[] slots,
            int equipSlotIndex,
            ItemValue equipped,
            ItemValue[] mods,
            int modIndex,
            ItemValue modIv,
            bool isHelmetLight,
            float now)
        {
            if (player == null || modIv == null || modIndex < 0 || equipSlotIndex < 0 || mods == null ||
                equipped == null || slots == null)
            {
                return;
            }

            bool modOn = IsItemValueActivated(modIv);
            LightDrainProfile profile = ResolveProfileForAnyLight(modIv);
            if (profile == null) return;

            string drainKey = BuildHelmetAttachmentDrainKey(player, profile, equipSlotIndex, modIndex);
            if (!modOn)
            {
                // Holding the drain time at now while the mod is off means switching it on starts
                // a fresh interval.
                LastDrainByLightKey[drainKey] = now;
                return;
            }

            int maxU = ResolveMaxUses(modIv);
            if (maxU <= 0)
            {
                return;
            }

            float curU = Mathf.Clamp(modIv.UseTimes, 0f, maxU);
            if (curU >= maxU)
            {
                // A mechanically faulted mod is never refilled, even when fuel is carried.
                bool tryRefill = !LightMechanicalFault.IsMechanicallyFaulted(modIv) &&
                                 drainAuthority && PlayerHasKnownFuel(player, profile);
                if (tryRefill && LastRefuelAttemptByLightKey.TryGetValue(drainKey, out float lastRf) &&
                    (now - lastRf) < 0.35f)
                {
                    tryRefill = false;
                }

                // As in the held path, the attempt time is recorded only when a refill is
                // actually tried.
                if (tryRefill)
                {
                    LastRefuelAttemptByLightKey[drainKey] = now;
                }

                if (tryRefill &&
                    TryRefillHelmetLight(player, slots, equipSlotIndex, equipped, mods, modIndex, modIv, profile,
                        drainKey))
                {
                    if (allowVisuals && player is EntityPlayerLocal lp)
                    {
                        if (isHelmetLight)
                        {
                            lp.SetPartActive("HeadLight", true);
                        }
                        else
                        {
                            // Restores night vision at full strength; the 0.7 argument is passed
                            // through to the screen effect manager as given.
                            lp.ScreenEffectManager.SetScreenEffect("NightVision", 1f, 0.7f);
                        }
                    }

                    player.SetCVar(GetLightCVarName(profile), 0f);
                    return;
                }

                if (allowVisuals && player is EntityPlayerLocal lpe)
                {
                    if (isHelmetLight)
                    {
                        lpe.SetPartActive("HeadLight", false);
                    }
                    else
                    {
                        lpe.ScreenEffectManager.SetScreenEffect("NightVision", 0f, 0f);
                    }
                }

                // An empty mod that cannot be refilled is switched off and written back into the
                // equipment slot through its mod array, and only the drain authority does this.
                if (drainAuthority && modIv.Activated)
                {
                    modIv.Activated = false;
                    CommitHelmetLightModToEquipment(player, slots, equipSlotIndex, equipped, mods, modIndex, modIv);
                }

                player.SetCVar(GetLightCVarName(profile), 1f);
                LastDrainByLightKey[drainKey] = now;
                return;
            }

            string helmetCVarName = GetLightCVarName(profile);
            // Clears the empty cvar whenever fuel remains, before the authority check, so remote
            // simulations also show the light as having fuel.
            if (player.GetCVar(helmetCVarName) != 0f)
            {
                player.SetCVar(helmetCVarName, 0f);
            }

            if (!drainAuthority)
            {
                return;
            }

            // Unlike the held path, a first-seen attachment starts its timer at now, so its first
            // drain comes one full interval after switching on.
            if (!LastDrainByLightKey.TryGetValue(drainKey, out float lastDr))
            {
                lastDr = now;
                LastDrainByLightKey[drainKey] = lastDr;
            }

            float elapsedH = now - lastDr;
            if (elapsedH < profile.DrainIntervalSeconds)
            {
                return;
            }

            int elapsedH_Ticks = Mathf.FloorToInt(elapsedH / profile.DrainIntervalSeconds);
            elapsedH_Ticks = Mathf.Min(elapsedH_Ticks, 10);
            float drainH = GetLightDrainForElapsedTicks(player, profile, elapsedH_Ticks);
            // With zero drain the stored time is left unchanged, so elapsed time keeps adding up,
            // though later ticks are still capped at 10.
            if (drainH <= 0f)
            {
                return;
            }

            // Drain raises UseTimes toward max uses; reaching max sends the mod into the empty
            // branch on the next frame.
            modIv.UseTimes = Mathf.Clamp(curU + drainH, 0f, maxU);
            LastDrainByLightKey[drainKey] = now;
        }

        /// <summary>
        /// While a headlamp/NVG is lit, <see cref="LastDrainByLightKey"/> only advances when at least one
        /// whole tick accrues. Call this when the combined helmet light does not tick this frame so sub-tick
        /// realtime never bursts-drain after a gap (e.g. toggling one headlamp off and on).
        /// </summary>
        private static void SyncHelmetAttachmentIdleDrainKey(
            EntityPlayer player,
            ItemValue modIv,
            int equipSlotIndex,
            int modIndex,
            float now)
        {
            // A null mod or negative slot or mod index means that attachment was not found, so
            // there is no key to sync.
            if (modIv == null || equipSlotIndex < 0 || modIndex < 0)
            {
                return;
            }

            LightDrainProfile profile = ResolveProfileForAnyLight(modIv);
            if (profile == null) return;
            LastDrainByLightKey[BuildHelmetAttachmentDrainKey(player, profile, equipSlotIndex, modIndex)] = now;
        }

        /// <summary>
        /// Snapshots the equipment slots into one reused static buffer, with empty slots as null.
        /// The buffer is rebuilt only when the slot count changes, and every call overwrites it, so
        /// callers must not keep the array across calls.
        /// </summary>
        private static ItemValue[] EquipmentItems(Equipment equipment)
        {
            if (equipment == null)
            {
                return null;
            }

            int n = equipment.GetSlotCount();
            if (_equipmentItemsBuffer.Length != n)
            {
                _equipmentItemsBuffer = new ItemValue[n];
            }

            var arr = _equipmentItemsBuffer;
            for (int i = 0; i < arr.Length; i++)
            {
                ItemValue slot = equipment.GetSlotItem(i);
                arr[i] = slot.IsEmpty() ? null : slot;
            }

            return arr;
        }

        /// <summary>Drains headlamp/NVG inside Tactical Helmets etc. equipped on the helm slot (runs even when nothing is held).</summary>
        private static void RunHelmetLightDurabilityTick(EntityPlayer player, Inventory inv, bool allowVisuals, bool drainAuthority)
        {
            if (player == null || inv == null) return;

            ItemValue[] slotsSnapshot = EquipmentItems(player.equipment);
            GetHeadRowItemIdentityHashes(slotsSnapshot, out int headIdent, out int clothingIdent);
            long modSig = ComputeHeadRowsModAttachmentTypeSignature(slotsSnapshot);
            int entityId = player.entityId;
            // Skipping happens only when the last search found no helmet or night-vision mod; once
            // one exists, every frame runs the full tick so it keeps draining.
            if (HelmetLightTickSkipByEntityId.TryGetValue(entityId, out HelmetLightTickSkipState prev) &&
                !prev.HadHelmetOrNvgMod &&
                prev.HeadItemIdentity == headIdent &&
                prev.ClothingHeadItemIdentity == clothingIdent &&
                prev.ModAttachmentTypeSig == modSig)
            {
                return;
            }

            if (!TryGetHelmetLightModLocation(
                    player,
                    out ItemValue[] slots,
                    out int headEquipmentSlotIndex,
                    out ItemValue head,
                    out ItemValue[] helmetMods,
                    out int helmetModIndex,
                    out ItemValue helmetLightMod,
                    out int nvgSlotIndex,
                    out ItemValue nvgEquipped,
                    out ItemValue[] nvgMods,
                    out int nvgModIndex,
                    out ItemValue nvgMod))
            {
                // The skip record is stored on both paths, so the cache always reflects the latest
                // head items and mod signature.
                HelmetLightTickSkipByEntityId[entityId] = new HelmetLightTickSkipState
                {
                    HeadItemIdentity = headIdent,
                    ClothingHeadItemIdentity = clothingIdent,
                    ModAttachmentTypeSig = modSig,
                    HadHelmetOrNvgMod = false
                };
                return;
            }

            HelmetLightTickSkipByEntityId[entityId] = new HelmetLightTickSkipState
            {
                HeadItemIdentity = headIdent,
                ClothingHeadItemIdentity = clothingIdent,
                ModAttachmentTypeSig = modSig,
                HadHelmetOrNvgMod = true
            };

            float now = Time.realtimeSinceStartup;
            bool headlampOn = helmetLightMod != null && IsHelmetLightOnForDrain(helmetLightMod);
            bool nvgOn = nvgMod != null && IsNVGLightOnForDrain(nvgMod);
            // With both lights off, both timers are synced to now so neither drains a burst when
            // switched back on.
            if (!headlampOn && !nvgOn)
            {
                SyncHelmetAttachmentIdleDrainKey(player, helmetLightMod, headEquipmentSlotIndex,
                    helmetModIndex, now);
                SyncHelmetAttachmentIdleDrainKey(player, nvgMod, nvgSlotIndex,
                    nvgModIndex, now);
                return;
            }

            // The headlamp is ticked only when all four of its location values were found.
            if (helmetLightMod != null && helmetMods != null && headEquipmentSlotIndex >= 0 && helmetModIndex >= 0)
            {
                RunSingleHelmetAttachmentDurabilityTick(
                    player,
                    inv,
                    allowVisuals,
                    drainAuthority,
                    slots,
                    headEquipmentSlotIndex,
                    head,
                    helmetMods,
                    helmetModIndex,
                    helmetLightMod,
                    isHelmetLight: true,
                    now);
            }

            // The night-vision entry is ticked with the mod array and slot index found by the
            // clothing scan, kept separate from the headlamp's.
            if (nvgMod != null && nvgMods != null && nvgSlotIndex >= 0 && nvgModIndex >= 0)
            {
                RunSingleHelmetAttachmentDurabilityTick(
                    player,
                    inv,
                    allowVisuals,
                    drainAuthority,
                    slots,
                    nvgSlotIndex,
                    nvgEquipped,
                    nvgMods,
                    nvgModIndex,
                    nvgMod,
                    isHelmetLight: false,
                    now);
            }
        }

        // =====================================================================
        //
        //  HELPERS
        //
        // =====================================================================

        /// <summary>
        /// Root held stack can take Oil/Biofuel burn-down (inherent fuel light, or a mod that defines a light source).
        /// </summary>
        internal static bool RootItemIsFuelWearLight(ItemValue itemValue)
        {
            if (itemValue?.ItemClass == null)
            {
                return false;
            }

            if (ItemClassIsInherentFuelWearLight(itemValue.ItemClass))
            {
                return true;
            }

            if (ItemClassExcludesFromHeldLightHandling(itemValue.ItemClass) ||
                FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(itemValue.ItemClass.Name))
            {
                return false;
            }

            return itemValue.IsMod &&
                   ItemDefinesLightSource(itemValue.ItemClass);
        }

        /// <summary>
        /// Root <see cref="ItemClass"/> can take Oil/Biofuel burn-down without a gun/laser slot (callers must check <see cref="IsItemValueActivated"/>).
        /// Torch is enforced even when light-kind props are missing.
        /// </summary>
        internal static bool ItemClassIsInherentFuelWearLight(ItemClass ic)
        {
            if (ic == null)
            {
                return false;
            }

            // Cache the result per class id only once the catalog is materialized.
            if (InherentFuelLightByClassId.TryGetValue(ic.Id, out bool primed))
            {
                return primed;
            }

            bool value = ItemClassIsInherentFuelWearLightUncached(ic);
            if (ItemClassCatalogReady(ic))
            {
                InherentFuelLightByClassId[ic.Id] = value;
            }

            return value;
        }

        /// <summary>
        /// Checks in order: exclusions and wall block items reject; then a non-default light-kind
        /// property, a name token, torch branding, or a light source backed by fuel-wear XML
        /// accepts. The first match decides.
        /// </summary>
        private static bool ItemClassIsInherentFuelWearLightUncached(ItemClass ic)
        {
            if (ItemClassExcludesFromHeldLightHandling(ic))
            {
                return false;
            }

            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(ic.Name))
            {
                return false;
            }

            if (TryGetItemPropertyStringAny(ic, PropLightKindKeys, out string prop) &&
                TryParseLightKindFromProperty(prop, out LightDrainKind parsed) &&
                parsed != LightDrainKind.Default)
            {
                return true;
            }

            if (ContainsAnyToken(ic.Name ?? string.Empty))
            {
                return true;
            }

            // Torch: XML may omit drain idle props; still treat as fuel light when branding matches.
            if (ItemClassIsTorchLike(ic))
            {
                return true;
            }

            // Unmodded prefabs often omit explicit torch/lamp tokens from <c>Name</c>. Require burn/fuel XML so
            // generic <c>StickyLight</c> healing tools are not treated like Oil-able held lamps.
            if (ItemDefinesLightSource(ic) && ItemClassHasLightWearFuelXml(ic))
            {
                return true;
            }

            return false;
        }

        private static void EnsureLightDrainCvar(EntityPlayer player)
        {
            if (player == null) return;

            // Only the local player can push the drain-rate cvar; for other players it stays as it
            // is and GetLightDrainForElapsedTicks falls back to 1.
            if (player.GetCVar(LightDurabilityShared.LightDrainPerSecondCvar) <= 0f)
            {
                if (player is EntityPlayerLocal localPlayer)
                {
                    LightDurabilityShared.PushLightDrainCvar(localPlayer);
                }
            }
        }

        /// <summary>
        /// Returns the UseTimes increase for a number of whole intervals. A positive DrainPerTick
        /// wins, e.g. 0.5 per tick over 3 ticks gives 1.5. Otherwise the per-second cvar is used,
        /// with 1 when the cvar is 0 or missing, and it is multiplied by the tick count rather than
        /// by seconds. Zero or fewer ticks gives 0.
        /// </summary>
        private static float GetLightDrainForElapsedTicks(
            EntityPlayer player,
            LightDrainProfile profile,
            int elapsedTicks)
        {
            if (elapsedTicks <= 0)
            {
                return 0f;
            }

            if (profile != null && profile.DrainPerTick > 0f)
            {
                return profile.DrainPerTick * elapsedTicks;
            }

            EnsureLightDrainCvar(player);
            float drainPerSecond = player?.GetCVar(LightDurabilityShared.LightDrainPerSecondCvar) ?? 0f;
            if (drainPerSecond <= 0f)
            {
                drainPerSecond = LightDurabilityShared.LightDrainPerSecond;
            }

            return drainPerSecond * elapsedTicks;
        }

        internal static ItemValue GetLightDurabilityTargetForRefuel(ItemValue held)
        {
            return GetLightDurabilityTarget(held);
        }

        /// <summary>
        /// True if any distinct flashlight / laser / light-capable mod or held root needs an explicit
        /// Flashlight action (F) for drain. Matches per-slot rules in <see cref="RequiresFlashlightToggleToDrain"/>.
        /// </summary>
        internal static bool RequiresFActivationForTarget(ItemValue held)
        {
            if (held?.ItemClass == null)
            {
                return false;
            }

            List<ItemValue> all = CollectAllHeldLightTargets(held);
            int n = all.Count;
            // The shared target list is copied into its own array before the checks run.
            ItemValue[] targets = n <= 0 ? System.Array.Empty<ItemValue>() : new ItemValue[n];
            for (int i = 0; i < n; i++)
            {
                targets[i] = all[i];
            }

            for (int ti = 0; ti < targets.Length; ti++)
            {
                ItemValue t = targets[ti];
                if (t != null && RequiresFlashlightToggleToDrain(t))
                {
                    return true;
                }
            }

            ItemValue durabilityTarget = GetLightDurabilityTarget(held);
            if (durabilityTarget != null && RequiresFlashlightToggleToDrain(durabilityTarget))
            {
                return true;
            }

            return RequiresFlashlightToggleToDrain(held);
        }

        /// <summary>
        /// Placed-light drain per tick, in priority order: a positive item property parsed with
        /// invariant culture, then a positive profile DrainPerTick, then the default for the placed
        /// class name; 100 when there is no item class.
        /// </summary>
        internal static float GetDrainPerTickForPlacedFuelLightStack(ItemValue itemValue)
        {
            if (itemValue?.ItemClass == null) return FuelPlacedSyncIdentifiers.PlacedDefaultDrainPerTick;
            if (TryGetItemPropertyStringAny(
                    itemValue.ItemClass, PropDrainPerTickKeys, out string dptRaw) &&
                float.TryParse(dptRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out float dpt) &&
                dpt > 0f)
            {
                return dpt;
            }

            ItemValue tgt = GetLightDurabilityTarget(itemValue) ?? itemValue;
            LightDrainProfile prof = ResolveProfileForHeldLight(itemValue, tgt);
            if (prof != null && prof.DrainPerTick > 0f) return prof.DrainPerTick;
            return FuelPlacedSyncIdentifiers.DefaultDrainPerTickForPlacedItemClassName(itemValue.ItemClass.Name);
        }

        /// <summary>
        /// Uses the profile's drain interval if positive, else 1 second, and 1 second when there is
        /// no item class.
        /// </summary>
        internal static float GetDrainIntervalSecondsForPlacedFuelLightStack(ItemValue itemValue)
        {
            if (itemValue?.ItemClass == null) return 1f;
            ItemValue tgt = GetLightDurabilityTarget(itemValue) ?? itemValue;
            LightDrainProfile prof = ResolveProfileForHeldLight(itemValue, tgt);
            if (prof != null && prof.DrainIntervalSeconds > 0f) return prof.DrainIntervalSeconds;
            return 1f;
        }

        /// <summary>
        /// Immediately refills the preferred empty target from carried fuel, trying the profile's
        /// fuel names in order and using the first one the player has enough of. Returns false when
        /// nothing was consumed, and also after a successful refill if the fault roll leaves the
        /// light faulted, even though fuel was used.
        /// </summary>
        internal static bool TryImmediateHeldRefill(EntityPlayer player, ItemStack holdingStack)
        {
            if (player == null || holdingStack == null || holdingStack.IsEmpty() || holdingStack.itemValue == null)
            {
                return false;
            }

            ItemValue heldRoot = holdingStack.itemValue;
            ItemValue target = GetPreferredRefillTarget(heldRoot);
            if (target == null) return false;

            LightDrainProfile profile = ResolveProfileForHeldLight(heldRoot, target);
            string stateKey = BuildLightStateKey(
                player,
                profile,
                player?.inventory?.holdingItemIdx ?? -1,
                holdingStack?.itemValue != null && holdingStack.itemValue.HasQuality
                    ? Mathf.Clamp(holdingStack.itemValue.Quality, 1, 6)
                    : 0);

            int maxUses = ResolveMaxUses(target);
            if (maxUses <= 0) return false;
            if (LightMechanicalFault.IsMechanicallyFaulted(target)) return false;
            // CanConsumeFuelNow and MarkFuelConsumed share the state key, so rapid repeated calls
            // for the same light are limited by whatever rule that pair applies.
            if (!CanConsumeFuelNow(player, stateKey)) return false;

            string[] fuels = profile?.FuelItemNames;
            if (fuels == null || fuels.Length == 0)
            {
                fuels = SharedDefaultFuelItems;
            }

            for (int i = 0; i < fuels.Length; i++)
            {
                ItemValue fuelValue = ItemClass.GetItem(fuels[i]);
                if (fuelValue?.ItemClass == null) continue;
                ItemValue requiredFuel = new ItemValue(fuelValue.ItemClass.Id);
                // The fuel's index in the list picks its consume count, so each fuel type can cost
                // a different number of items.
                int fuelNeeded = GetFuelConsumeCount(profile, i);
                if (GetAggregateFuelItemCount(player, requiredFuel) < fuelNeeded) continue;
                if (!TryRemoveFuelFromPlayer(player, requiredFuel, fuelNeeded)) continue;

                // If the helper cannot set UseTimes through the held stack, the target is zeroed
                // directly.
                if (!TrySetUseTimesOnHeldLightTarget(heldRoot, target, 0f, false))
                {
                    target.UseTimes = 0f;
                }

                holdingStack.itemValue = heldRoot;
                // The stack is committed before the fault roll, so the refill is saved even if the
                // roll then faults the light.
                CommitHoldingStack(player.inventory, holdingStack);
                MarkFuelConsumed(player, stateKey);
                LightMechanicalFault.TryRollFaultAfterSuccessfulRefuel(player, holdingStack, heldRoot, target);
                if (profile.Kind == LightDrainKind.Candle)
                {
                    ScheduleCandleHeldAttachmentRefresh(player);
                }

                if (LightMechanicalFault.IsMechanicallyFaulted(target))
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// After an activation toggle from a script, force light visuals if the held flashlight is not depleted.
        /// </summary>
        internal static void EnsureHeldLightVisualsAfterToggle(EntityPlayerLocal player, ItemValue held)
        {
            if (player == null || held == null) return;
            if (!IsMeleeHandheldFlashlight(held)) return;
            if (IsHeldLightDepleted(held)) return;
            EnsureHandheldFlashlightVisualsEnabled(player, held);
        }

        /// <summary>
        /// Picks which attachment a refill should fill: an empty laser first, then an empty
        /// flashlight, otherwise the normal durability target. For example a gun with a half-full
        /// flashlight and an empty laser refills the laser, although the default order would pick
        /// the flashlight.
        /// </summary>
        private static ItemValue GetPreferredRefillTarget(ItemValue heldRoot)
        {
            if (heldRoot == null) return null;

            // If both attachments exist and only one is empty, K should recharge that one directly.
            ItemValue laser = GetGunLaserSightMod(heldRoot);
            if (laser != null)
            {
                int laserMax = ResolveMaxUses(laser);
                if (laserMax > 0 && Mathf.Clamp(laser.UseTimes, 0f, laserMax) >= laserMax)
                {
                    return laser;
                }
            }

            ItemValue flashlight = GetGunFlashlightMod(heldRoot);
            if (flashlight != null)
            {
                int flashMax = ResolveMaxUses(flashlight);
                if (flashMax > 0 && Mathf.Clamp(flashlight.UseTimes, 0f, flashMax) >= flashMax)
                {
                    return flashlight;
                }
            }

            return GetLightDurabilityTarget(heldRoot);
        }

        /// <summary>
        /// Burn-down / drain target for the held stack: Realism gun attach slots first (FlashlightAttachment,
        /// LaserSightAttachment), then custom per-part drain when applicable, then light-capable installed mods.
        /// </summary>
        internal static ItemValue GetLightDurabilityTarget(ItemValue held)
        {
            if (held == null || held.ItemClass == null) return null;
            ItemValue flash = GetGunFlashlightMod(held);
            if (flash != null)
            {
                return flash;
            }

            ItemValue laser = GetGunLaserSightMod(held);
            if (laser != null)
            {
                return laser;
            }

            if (HeldRootIsOwnLightDrainTarget(held))
            {
                return held;
            }

            ItemValue[] modsSnap = held.modifications;
            if (modsSnap != null)
            {
                for (int i = 0; i < modsSnap.Length; i++)
                {
                    ItemValue mod = modsSnap[i];
                    if (mod?.ItemClass == null) continue;
                    if (RootItemIsFuelWearLight(mod) ||
                        ModMatchesGunFlashlightSlot(mod) ||
                        ModMatchesGunLaserSlot(mod))
                    {
                        return mod;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the list of light targets for the held item in a reused static list, cleared on
        /// every call. Gun flashlight and laser slots take priority; if either is present, the root
        /// and other mods are not added.
        /// </summary>
        internal static List<ItemValue> CollectAllHeldLightTargets(ItemValue held)
        {
            _reusableTargetList.Clear();
            if (held == null || held.ItemClass == null) return _reusableTargetList;

            ItemValue flash = GetGunFlashlightMod(held);
            if (flash != null)
            {
                AddHeldLightTargetIfNew(flash);
            }

            ItemValue laser = GetGunLaserSightMod(held);
            if (laser != null)
            {
                AddHeldLightTargetIfNew(laser);
            }

            if (_reusableTargetList.Count > 0)
            {
                return _reusableTargetList;
            }

            // A root that is its own light target is the only entry; its installed mods are not
            // scanned.
            if (HeldRootIsOwnLightDrainTarget(held))
            {
                _reusableTargetList.Add(held);
                return _reusableTargetList;
            }

            ItemValue[] modsSnap = held.modifications;
            if (modsSnap != null)
            {
                for (int i = 0; i < modsSnap.Length; i++)
                {
                    ItemValue mod = modsSnap[i];
                    if (mod?.ItemClass == null) continue;
                    if (RootItemIsFuelWearLight(mod) ||
                        ModMatchesGunFlashlightSlot(mod) ||
                        ModMatchesGunLaserSlot(mod))
                    {
                        AddHeldLightTargetIfNew(mod);
                    }
                }
            }

            return _reusableTargetList;
        }

        /// <summary>
        /// Decides whether the held item itself burns fuel, by name token, torch branding,
        /// fuel-wear XML or a light kind. Gun flashlight and laser kinds are excluded because those
        /// drain as attachments, not as the held root.
        /// </summary>
        private static bool HeldRootIsOwnLightDrainTarget(ItemValue held)
        {
            if (held?.ItemClass == null) return false;
            if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(held.ItemClass.Name)) return false;

            if (ContainsAnyToken(held.ItemClass.Name ?? string.Empty) || ItemClassIsTorchLike(held.ItemClass))
            {
                return true;
            }

            if (ItemClassHasLightWearFuelXml(held.ItemClass))
            {
                return true;
            }

            LightDrainKind kind = ResolveLightDrainKindFromItem(held.ItemClass);
            return kind != LightDrainKind.Default &&
                   kind != LightDrainKind.GunFlashlight &&
                   kind != LightDrainKind.GunLaser;
        }

        /// <summary>
        /// Returns the first installed mod that matches the gun flashlight slot, or null when the
        /// item has no mods.
        /// </summary>
        internal static ItemValue GetGunFlashlightMod(ItemValue held)
        {
            ItemValue[] mods = held != null ? held.modifications : null;
            if (mods == null) return null;
            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                if (ModMatchesGunFlashlightSlot(mod)) return mod;
            }
            return null;
        }

        /// <summary>
        /// Returns the first installed mod that matches the gun laser slot, or null when there is
        /// none.
        /// </summary>
        internal static ItemValue GetGunLaserSightMod(ItemValue held)
        {
            ItemValue[] mods = held != null ? held.modifications : null;
            if (mods == null) return null;
            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                if (ModMatchesGunLaserSlot(mod)) return mod;
            }
            return null;
        }
    }
}
