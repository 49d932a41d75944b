/*
 * Tracks wear on a held light and refills it from fuel items the player carries.
 * ApplyDurabilityDrain raises UseTimes on the durability target, which is either the held root or
 * one of its modifications, and writes it back through TrySetUseTimesOnHeldLightTarget. It then
 * commits the stack to the toolbelt, skipping notifications for small fill changes.
 * TryConsumeFuelAndRefill tries fuel names in order, removes the required count, resets UseTimes
 * to zero and re-equips the item; the placed-block path instead takes charged fuel from the held
 * slot, then the other toolbelt slots, then the bag. The remaining helpers find flame transforms
 * from hints and configured paths, with a cache, and switch off their particles and lights.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ItemWearSystem
{
public static partial class HandheldLightDurabilityPatch
{
    /// <summary>
    /// Only the transform's own object is checked; activeInHierarchy is false whenever any ancestor
    /// is inactive, and a null transform counts as not active.
    /// </summary>
    static bool IsTransformVisuallyActive(Transform t)
    {
        if (t == null || t.gameObject == null)
            return false;
        return t.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Resolves a transform the way item XML paths are written. A parent of "#HeldItemRoot" (any
    /// case) anchors at the held model. Any other non-empty parent name is searched as an active
    /// descendant of the player root, and an empty parent means the player root itself. The result
    /// is null when the parent cannot be found.
    /// </summary>
    static Transform FindTransformLikeXml(EntityPlayerLocal player, string parentTransform, string transformPath)
    {
        if (player == null || string.IsNullOrEmpty(transformPath))
            return null;

        Transform parent;
        if (string.Equals(parentTransform, "#HeldItemRoot", StringComparison.OrdinalIgnoreCase))
        {
            parent = player.inventory?.HeldModel();
        }
        else if (!string.IsNullOrEmpty(parentTransform))
        {
            parent = GameUtils.FindDeepChildActive(player.RootTransform, parentTransform);
        }
        else
        {
            parent = player.RootTransform;
        }

        if (parent == null)
            return null;
        return GameUtils.FindDeepChild(parent, transformPath);
    }

    /// <summary>Adds a positive amount to the target's UseTimes (capped at its max uses) and commits the held stack.</summary>
    static void ApplyDurabilityDrain(EntityPlayer player, Inventory inv, ItemStack holdingStack, float amount, ItemValue explicitTarget)
    {
        // A non-positive amount returns at once, so this path only ever adds wear and never
        // repairs.
        if (amount <= 0f || player == null || inv == null || holdingStack == null || holdingStack.IsEmpty())
            return;

        ItemValue heldRoot = holdingStack.itemValue;
        if (heldRoot == null || heldRoot.ItemClass == null)
            return;

        // An explicit target wins; otherwise the target is derived from the held root and may be
        // one of its modifications rather than the root itself.
        ItemValue target = explicitTarget ?? GetLightDurabilityTarget(heldRoot);
        if (target == null)
            return;

        // Items without a positive use cap have no wear track and are left untouched.
        int maxUses = ResolveMaxUses(target);
        if (maxUses <= 0)
            return;
        // A mechanically faulted light keeps its current wear.
        if (LightMechanicalFault.IsMechanicallyFaulted(target))
            return;

        float maxF = maxUses;
        // Example: maxUses 100, UseTimes 95, amount 10 gives cur 95 and next 100, because 105 is
        // clamped to the cap, so fill becomes 0.
        float cur = Mathf.Clamp(target.UseTimes, 0f, maxF);
        float next = Mathf.Clamp(cur + amount, 0f, maxF);
        // For the local player the raw useTimes field is written instead of the UseTimes property.
        bool quietUse = player is EntityPlayerLocal;
        // The write goes into the matching value inside heldRoot; the target is written directly
        // only when no match is found there.
        if (!TrySetUseTimesOnHeldLightTarget(heldRoot, target, next, quietUse))
            SetUseTimes(target, next, quietUse);
        holdingStack.itemValue = heldRoot;

        // Fill is the remaining fraction: 25 uses spent out of 100 gives 1 - 0.25 = 0.75.
        float fill = 1f - (next / maxF);
        CommitHoldingStackLight(player, inv, holdingStack, fill);
    }

    /// <summary>When fill &gt; 0 and the fill changed by less than ToolbeltNotifyBarStep since the last notice, only physicalItemValue is updated, without OnToolbeltChangedInternal.</summary>
    static void CommitHoldingStackLight(EntityPlayer player, Inventory inv, ItemStack holdingStack, float fill)
    {
        // While holding data still points at this same stack, only a clone of the item value is
        // stored, and the toolbelt event may be skipped.
        var holdingData = inv.holdingItemData;
        if (holdingData != null && holdingData.itemStack == holdingStack && holdingData.physicalItemValue != null)
        {
            holdingData.physicalItemValue = holdingStack.itemValue.Clone();
            // The toolbelt event is throttled per entity. A change smaller than
            // ToolbeltNotifyBarStep from the last notified fill returns early. A fill of 0 never
            // takes this early return, so the empty state is always shown.
            if (fill > 0f && ToolbeltNotifiedFillByEntity.TryGetValue(player.entityId, out float lastFillOut) &&
                Mathf.Abs(lastFillOut - fill) < ToolbeltNotifyBarStep)
                return;
            // Only fills that actually trigger a notification are recorded, so the next comparison
            // is against what the bar last showed.
            ToolbeltNotifiedFillByEntity[player.entityId] = fill;
        }
        else
            inv.SetItem(inv.holdingItemIdx, holdingStack);
        inv.CallOnToolbeltChangedInternal();
    }

    /// <summary>After SetItem, Reequip refreshes the held model, then OnToolbeltChangedInternal runs.</summary>
    static void CommitHoldingStack(Inventory inv, ItemStack holdingStack)
    {
        // Unlike CommitHoldingStackLight, this always writes the slot and re-equips, so the held
        // model is rebuilt; the refuel path uses it.
        inv.SetItem(inv.holdingItemIdx, holdingStack);
        ReequipHeld(inv);
        inv.CallOnToolbeltChangedInternal();
    }

    /// <summary>Unless a switch is under way, unequips the current item and reconciles, which attaches the held item again.</summary>
    static void ReequipHeld(Inventory inv)
    {
        // Nothing happens during an item switch. Otherwise the current equip is removed and
        // Reconcile attaches the held item again.
        var hand = inv.Hand;
        if (hand.IsSwitching)
            return;
        if (hand.equipped != null)
            hand.Unequip();
        hand.Reconcile();
    }

    internal static void NotifyInventoryToolbeltSlotWearUpdated(
        EntityPlayer player, Inventory inv, int slotIndex, ItemStack stack)
    {
        if (inv == null || stack == null || stack.IsEmpty())
            return;

        // The slot is always written back, but a re-equip happens only when it is the held slot.
        inv.SetItem(slotIndex, stack);
        if (slotIndex == inv.holdingItemIdx)
            ReequipHeld(inv);
        inv.CallOnToolbeltChangedInternal();
        // The remaining steps apply only to the held slot of a local player.
        if (slotIndex != inv.holdingItemIdx)
            return;

        if (!(player is EntityPlayerLocal local))
            return;

        ItemValue iv = stack.itemValue;
        if (iv == null)
            return;
        ItemValue target = GetLightDurabilityTarget(iv);
        // Only lights whose profile kind is a handheld flame rig go on to the CVar reset and the
        // visual checks.
        if (target == null || !IsHandheldFlameRigKind(ResolveProfileForAnyLight(target).Kind))
            return;

        local.SetCVar(GetLightCVarName(ResolveProfileForHeldLight(iv, target)), 0f);
        EnsureHandheldFlameRigVisualsEnabled(local, iv, target);

        // A candle with uses left, meaning UseTimes is below the cap by more than 1e-6, gets an
        // attachment refresh; a fully burnt candle does not.
        if (IsDrainProfileCandle(target))
        {
            int mx = ResolveMaxUses(target);
            if (mx > 0 && Mathf.Clamp(target.UseTimes, 0f, mx) < mx - 1e-6f)
                ScheduleCandleHeldAttachmentRefresh(local);
        }
    }

    /// <summary>
    /// Returns true only when fuel was removed and the light is not faulted afterwards. Mechanical
    /// faults and the per-lightKey cooldown block the attempt before any fuel is touched.
    /// </summary>
    static bool TryConsumeFuelAndRefill(EntityPlayer player, ItemStack holdingStack, ItemValue durabilityTarget, LightDrainProfile profile, string lightKey)
    {
        if (player == null || holdingStack == null || holdingStack.IsEmpty() || durabilityTarget == null)
            return false;

        if (LightMechanicalFault.IsMechanicallyFaulted(durabilityTarget))
            return false;
        if (!CanConsumeFuelNow(player, lightKey))
            return false;

        ItemValue heldRoot = holdingStack.itemValue;
        if (heldRoot == null)
            return false;
        // The profile's own fuel list is used when it has entries; otherwise the shared default
        // list applies.
        string[] fuelNames = profile != null ? profile.FuelItemNames : null;
        if (fuelNames == null || fuelNames.Length == 0)
            fuelNames = SharedDefaultFuelItems;

        // Fuel names are tried in order. The first one the player holds enough of is used, and
        // later names are never touched.
        for (int fi = 0; fi < fuelNames.Length; fi++)
        {
            ItemValue fuel = ItemClass.GetItem(fuelNames[fi]);
            if (fuel?.ItemClass == null)
                continue;

            // A fresh ItemValue built from the class id alone is used for both counting and
            // removal.
            var fuelIv = new ItemValue(fuel.ItemClass.Id);
            int needN = GetFuelConsumeCount(profile, fi);
            // The full amount must be on hand. Example: needN 2 with only 1 carried skips to the
            // next fuel name.
            if (!(GetAggregateFuelItemCount(player, fuelIv) >= needN))
                continue;

            // Removal goes one unit at a time; a false result moves on to the next fuel name.
            if (TryRemoveFuelFromPlayer(player, fuelIv, needN))
            {
                // Zero UseTimes means a full light. This write uses the non-quiet property path.
                float z = 0f;
                if (!TrySetUseTimesOnHeldLightTarget(heldRoot, durabilityTarget, z))
                    durabilityTarget.UseTimes = z;
                holdingStack.itemValue = heldRoot;
                // Committing with a re-equip rebuilds the held visuals after the refill.
                CommitHoldingStack(player.inventory, holdingStack);
                // Starts the cooldown that CanConsumeFuelNow checks for this lightKey.
                MarkFuelConsumed(player, lightKey);
                // The fault roll runs after the fuel is spent, so a fault here returns false even
                // though fuel was consumed.
                LightMechanicalFault.TryRollFaultAfterSuccessfulRefuel(
                    player, holdingStack, heldRoot, durabilityTarget);
                if (profile != null && profile.Kind == LightDrainKind.Candle)
                    ScheduleCandleHeldAttachmentRefresh(player);
                if (LightMechanicalFault.IsMechanicallyFaulted(durabilityTarget))
                    return false;
                return true; // fuel taken
            }
        }

        return false; // no fuel available
    }

    /// <summary>
    /// The quiet path sets the raw useTimes field; the other path goes through the UseTimes
    /// property.
    /// </summary>
    static void SetUseTimes(ItemValue iv, float value, bool quiet)
    {
        if (quiet) iv.useTimes  = value;
        else       iv.UseTimes = value;
    }

    /// <summary>UseTimes often lives on a child ItemValue of the held light (its modifications), not on heldRoot; it is written back into heldRoot.modifications by instance or by type. quiet=true writes .useTimes (raw).</summary>
    static bool TrySetUseTimesOnHeldLightTarget(ItemValue heldRoot, ItemValue durabilityTarget, float newUseTimes, bool quiet = false)
    {
        // Matching runs in this order: the same instance, the same type as the root, the same
        // instance among the modifications, then the first modification of the same type. Example:
        // a root holding a battery modification as its target differs in type from the target, so
        // the modifications are searched.
        if (heldRoot == null || durabilityTarget == null)
            return false;

        if (object.ReferenceEquals(heldRoot, durabilityTarget))
        {
            SetUseTimes(heldRoot, newUseTimes, quiet);
            return true;
        }

        // A type match on the root writes the root, even when the target is a different instance.
        if (heldRoot.type == durabilityTarget.type)
        {
            SetUseTimes(heldRoot, newUseTimes, quiet);
            return true;
        }

        var mods = heldRoot.modifications;
        if (mods == null)
            return false;

        for (int i = 0; i < mods.Length; i++)
        {
            if (mods[i] != null && object.ReferenceEquals(mods[i], durabilityTarget))
            {
                SetUseTimes(mods[i], newUseTimes, quiet);
                mods[i] = mods[i];
                heldRoot.modifications = mods;
                return true;
            }
        }

        // The type fallback covers a target that is a separate instance of a modification's type;
        // only the first non-null match is written.
        for (int i = 0; i < mods.Length; i++)
        {
            ItemValue m = mods[i];
            if (m == null)
                continue;
            if (m.type != durabilityTarget.type)
                continue;
            SetUseTimes(m, newUseTimes, quiet);
            mods[i] = m;
            heldRoot.modifications = mods;
            return true;
        }
        // A false result makes callers write the target directly.
        return false;
    }

    /// <summary>The <c>LightFuelAmount</c> property: one whole number, or a comma-separated amount per fuel in the order of <c>LightFuelItems</c>. Invalid or unset text changes nothing. Several entries go to <see cref="LightDrainProfile.FuelAmountsPerRefill"/>, and <see cref="LightDrainProfile.FuelAmountPerRefill"/> is set to the first (for summaries and debugging).</summary>
    static void TryApplyLightFuelAmountProperty(LightDrainProfile p, string fuelAmtRaw)
    {
        // Example: "2,1" gives [2,1], so per-refill is 2 with per-fuel amounts aligned; "0,3"
        // drops the 0 and leaves the single value 3; "abc" changes nothing. Every value is capped
        // at 9999.
        if (string.IsNullOrWhiteSpace(fuelAmtRaw) || p == null)
            return;

        // Commas and semicolons both separate entries, and empty pieces are dropped.
        string[] parts = fuelAmtRaw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        var parsed = new List<int>(parts.Length);
        for (int i = 0; i < parts.Length; i++)
        {
            string t = parts[i]?.Trim();
            if (string.IsNullOrEmpty(t))
                continue;
            // Unparsable and non-positive entries are dropped silently, which shifts positions:
            // "x,3,4" becomes [3,4], and 3 then pairs with the first fuel name.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) && v > 0)
                parsed.Add(Mathf.Min(v, 9999));
        }

        if (parsed.Count == 0)
            return;
        // A single value clears any earlier per-fuel array, so the scalar applies to every fuel.
        if (parsed.Count == 1)
        {
            p.FuelAmountPerRefill = parsed[0];
            p.FuelAmountsPerRefill = null;
            return;
        }

        p.FuelAmountPerRefill = parsed[0] > 0 ? parsed[0] : 1;
        AlignFuelAmountsToFuelNames(p, parsed);
    }

    static void AlignFuelAmountsToFuelNames(LightDrainProfile p, List<int> parsed)
    {
        if (p == null || parsed == null || parsed.Count == 0)
            return;

        // Alignment depends on FuelItemNames being set before this call; with no names, the
        // per-fuel array is cleared.
        int nf = p.FuelItemNames?.Length ?? 0;
        if (nf == 0)
        {
            p.FuelAmountsPerRefill = null;
            return;
        }

        // Example: three fuel names with parsed [2,5] give [2,5,5], because the last amount
        // repeats; one fuel name with [2,5] gives [2].
        int np = parsed.Count;
        var aligned = new int[nf];
        for (int i = 0; i < nf; i++)
        {
            int src = (i < np) ? parsed[i] : parsed[np - 1];
            aligned[i] = src <= 0 ? 1 : Mathf.Min(src, 9999);
        }

        p.FuelAmountsPerRefill = aligned;
    }

    /// <summary>
    /// Precedence is the per-fuel entry, then the single amount, then 1. The result always lies in
    /// 1..9999, and a null profile means 1.
    /// </summary>
    static int GetFuelConsumeCount(LightDrainProfile profile, int fuelIndex)
    {
        if (profile == null)
            return 1;
        if (profile.FuelAmountsPerRefill != null && fuelIndex >= 0 && fuelIndex < profile.FuelAmountsPerRefill.Length)
        {
            int v = profile.FuelAmountsPerRefill[fuelIndex];
            return v <= 0 ? 1 : Mathf.Min(v, 9999);
        }
        if (profile.FuelAmountPerRefill <= 0)
            return 1;
        return Mathf.Min(profile.FuelAmountPerRefill, 9999);
    }

    /// <summary>
    /// A positive count from the UI inventory is returned as is. Otherwise the toolbelt and bag
    /// counts are summed. A player that is not local is cast to null before the UI lookup.
    /// </summary>
    static int GetAggregateFuelItemCount(EntityPlayer player, ItemValue fuelIv)
    {
        if (player == null || fuelIv?.ItemClass == null)
            return 0;

        XUiM_PlayerInventory inv = LocalPlayerUI.GetUIForPlayer(player as EntityPlayerLocal)?.xui?.PlayerInventory;
        if (inv != null)
        {
            int fromUi = inv.GetItemCount(fuelIv);
            if (fromUi > 0)
                return fromUi;
        }

        return (player.inventory?.GetItemCount(fuelIv) ?? 0) + (player.bag?.GetItemCount(fuelIv) ?? 0);
    }

    /// <summary>
    /// A non-positive count is treated as 1. Removal stops at the first failed unit, and units
    /// already taken are kept.
    /// </summary>
    static bool TryRemoveFuelFromPlayer(EntityPlayer player, ItemValue fuelIv, int count)
    {
        if (count <= 0)
            count = 1;
        for (int k = 0; k < count; k++)
        {
            if (!TryRemoveOneFuelFromPlayer(player, fuelIv))
                return false;
        }
        return true;
    }

    /// <summary>Whether a fuel stack still has charge: UseTimes below its max uses; with no max uses it counts as charged.</summary>
    static bool StackHasPlacedRefuelCharge(ItemValue iv)
    {
        // Example: with a cap of 10, UseTimes 10 has no charge and 9.5 still has charge.
        if (iv?.ItemClass == null)
            return false;
        int maxU = ResolveMaxUses(iv);
        if (maxU <= 0)
            return true;
        return Mathf.Clamp(iv.UseTimes, 0f, maxU) < maxU - 1e-6f;
    }

    /// <summary>
    /// Quality is 0 for items without quality and otherwise clamped to 1..6. Wear is UseTimes
    /// divided by the cap: 5 of 20 gives 0.25.
    /// </summary>
    static void ReadPlacedRefuelFuelWear(ItemValue iv, out float wearFraction, out int quality)
    {
        wearFraction = 0f;
        quality = 0;
        if (iv == null)
            return;
        if (iv.HasQuality)
        {
            int q = iv.Quality;
            quality = q > 0 ? Mathf.Clamp(q, 1, 6) : 1;
        }
        int maxU = ResolveMaxUses(iv);
        if (maxU > 0 && iv.UseTimes > 0f)
            wearFraction = Mathf.Clamp01(iv.UseTimes / maxU);
    }

    /// <summary>
    /// Search order is the held slot, then the other toolbelt slots from last to first, then the
    /// bag from last to first. Only charged stacks are taken, and wear and quality are read before
    /// the decrement.
    /// </summary>
    static bool TryRemoveOnePlacedRefuelFuel(EntityPlayer player, ItemValue fuelTemplate, out float wearFraction, out int quality)
    {
        wearFraction = 0f;
        quality = 0;
        if (player == null || fuelTemplate?.ItemClass == null)
            return false;
        int type = fuelTemplate.type;

        Inventory inv = player.inventory;
        if (inv != null)
        {
            int len = inv.Length;
            int idx = inv.holdingItemIdx;
            // This bounds check keeps a holdingItemIdx outside the toolbelt from being used as a
            // slot.
            if (idx >= 0 && idx <= len - 1 && TryPopPlacedRefuelFuelFromInvSlot(inv, idx, type, out wearFraction, out quality))
                return true;
            for (int slot = len - 1; slot >= 0; slot--)
            {
                if (slot == idx)
                    continue;
                if (TryPopPlacedRefuelFuelFromInvSlot(inv, slot, type, out wearFraction, out quality))
                    return true;
            }
        }

        Bag bag = player.bag;
        if (bag != null)
        {
            for (int slot = bag.SlotCount - 1; slot >= 0; slot--)
            {
                ItemStack s = bag.ItemGrid[slot];
                if (s == null || s.IsEmpty() || s.itemValue == null || s.itemValue.type != type)
                    continue;
                if (!StackHasPlacedRefuelCharge(s.itemValue))
                    continue;
                ReadPlacedRefuelFuelWear(s.itemValue, out wearFraction, out quality);
                // One unit is taken; an emptied slot receives a clone of Empty instead of a
                // zero-count stack.
                s.count--;
                bag.SetSlot(slot, s.count <= 0 ? ItemStack.Empty.Clone() : s);
                return true;
            }
        }

        // Fuel with a use cap must come from a charged stack. The generic removal does not check
        // charge, so it is used only for fuel without a cap, which reports zero wear and quality.
        if (ResolveMaxUses(fuelTemplate) > 0)
            return false;
        return TryRemoveOneFuelFromPlayer(player, fuelTemplate);
    }

    /// <summary>
    /// Applies the same type and charge test as the bag loop, for a single toolbelt slot.
    /// </summary>
    static bool TryPopPlacedRefuelFuelFromInvSlot(Inventory inv, int slot, int fuelType, out float wearFraction, out int quality)
    {
        wearFraction = 0f;
        quality = 0;
        ItemStack s = inv.GetItem(slot);
        if (s == null || s.IsEmpty() || s.itemValue == null || s.itemValue.type != fuelType)
            return false;
        if (!StackHasPlacedRefuelCharge(s.itemValue))
            return false;
        ReadPlacedRefuelFuelWear(s.itemValue, out wearFraction, out quality);
        s.count--;
        inv.SetItem(slot, s.count <= 0 ? ItemStack.Empty.Clone() : s);
        return true;
    }

    /// <summary>On success, gives the fuel name used and the wear fraction and quality of the first fuel unit consumed.</summary>
    internal static bool TryConsumeFuelItemsForBlock(
        EntityPlayer player,
        BlockValue blockValue,
        out string usedFuelName,
        out float consumedWearFraction,
        out int consumedQuality)
    {
        // The outputs are reset first, so a false result always leaves null and zeros.
        usedFuelName = null;
        consumedWearFraction = 0f;
        consumedQuality = 0;
        if (player == null || blockValue.Block == null)
            return false;

        ItemClass blockItemTemplate = null;
        // The fuel item is taken from the placed-block mapping first; otherwise the item named
        // after the block is used.
        if (FuelPlacedSyncIdentifiers.TryResolveHeldFuelItemValueFromPlacedBlock(
                blockValue,
                out ItemValue heldItemForBlock) &&
            heldItemForBlock?.ItemClass != null)
        {
            blockItemTemplate = heldItemForBlock.ItemClass;
        }
        else
            blockItemTemplate = ItemClass.GetItem(blockValue.Block.GetBlockName())?.ItemClass;

        string[] fuelNames = null;
        if (blockItemTemplate != null &&
            TryGetItemPropertyStringAny(blockItemTemplate, PropFuelItemsKeys, out string fuelRaw) &&
            !string.IsNullOrEmpty(fuelRaw))
        {
            fuelNames = fuelRaw.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < fuelNames.Length; i++)
                fuelNames[i] = fuelNames[i].Trim();
        }

        // Without a fuel list on the item, a single fixed fuel name is used.
        if (fuelNames == null || fuelNames.Length == 0)
            fuelNames = new[] { "resource9VBattery" };

        // Only the first comma-separated entry counts here, with no 9999 cap. Example: "3;2" fails
        // to parse as a whole, so the count stays 1.
        int consumeCount = 1;
        if (blockItemTemplate != null &&
            TryGetItemPropertyStringAny(blockItemTemplate, PropLightFuelAmountKeys, out string fuelAmtRaw) &&
            !string.IsNullOrWhiteSpace(fuelAmtRaw))
        {
            string first = fuelAmtRaw.Split(',')[0].Trim();
            if (int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cc) && cc > 0)
                consumeCount = cc;
        }

        // For each fuel name, up to consumeCount units are removed, and even a partial removal
        // succeeds. Example: a count of 3 with only 2 charged units removes 2 and returns true.
        for (int fi = 0; fi < fuelNames.Length; fi++)
        {
            if (string.IsNullOrEmpty(fuelNames[fi]))
                continue;
            ItemValue fuel = ItemClass.GetItem(fuelNames[fi]);
            if (fuel?.ItemClass == null || fuel.IsEmpty())
                continue;

            float firstWear = 0f;
            int firstQuality = 0;
            bool anyRemoved = false;
            for (int k = 0; k < consumeCount; k++)
            {
                if (!TryRemoveOnePlacedRefuelFuel(player, fuel, out float w, out int q))
                    break;
                anyRemoved = true;
                // Only the first removed unit's wear and quality are reported.
                if (k == 0)
                {
                    firstWear = w;
                    firstQuality = q;
                }
            }

            if (!anyRemoved)
                continue;

            consumedWearFraction = firstWear;
            consumedQuality = firstQuality;
            usedFuelName = fuelNames[fi];
            return true;
        }

        return false;
    }

    /// <inheritdoc cref="TryConsumeFuelItemsForBlock(EntityPlayer, BlockValue, out string, out float, out int)" />
    internal static bool TryConsumeFuelItemsForBlock(EntityPlayer player, BlockValue blockValue, out string usedFuelName)
    {
        // Same search and removal, with wear and quality discarded.
        return TryConsumeFuelItemsForBlock(player, blockValue, out usedFuelName, out _, out _);
    }

    /// <summary>
    /// Removal order is the UI inventory when it holds any, then toolbelt DecItem, then bag
    /// DecItem, each taking one unit.
    /// </summary>
    static bool TryRemoveOneFuelFromPlayer(EntityPlayer player, ItemValue fuelIv)
    {
        if (player == null || fuelIv.ItemClass == null)
            return false;

        XUiM_PlayerInventory inv = LocalPlayerUI.GetUIForPlayer(player as EntityPlayerLocal)?.xui?.PlayerInventory;
        if (inv != null && inv.GetItemCount(fuelIv) > 0)
        {
            inv.RemoveItem(new ItemStack(fuelIv, 1));
            return true;
        }

        if ((player.inventory?.DecItem(fuelIv, 1, false, null) ?? 0) > 0)
            return true;

        return (player.bag?.DecItem(fuelIv, 1, false, null) ?? 0) > 0;
    }

    /// <summary>
    /// Duplicates are checked case-insensitively, and the first spelling is kept in its insertion
    /// position.
    /// </summary>
    static void AppendUniqueFlameName(List<string> dst, string s)
    {
        if (dst == null || string.IsNullOrEmpty(s))
            return;
        for (int i = 0; i < dst.Count; i++)
        {
            if (string.Equals(dst[i], s, StringComparison.OrdinalIgnoreCase))
                return;
        }

        dst.Add(s);
    }

    /// <summary>
    /// The list is cleared first so callers can reuse it. Order is the built-in hints, then the
    /// target's LightSource and ActivateObject paths, then the held root's paths when it is a
    /// different instance. The list stays empty for a null target or a kind that is not a flame
    /// rig.
    /// </summary>
    internal static void FillFlameRootNameList(ItemValue heldRootIv, ItemValue flameTarget, List<string> dst)
    {
        if (dst == null)
            return;
        dst.Clear();

        if (flameTarget == null)
            return;

        if (!IsHandheldFlameRigKind(ResolveProfileForAnyLight(flameTarget).Kind))
            return;

        string[] hints = LightDurabilityConstants.HeldFlameVisualTransformHints;
        for (int hi = 0; hi < hints.Length; hi++)
            AppendUniqueFlameName(dst, hints[hi]);

        // Then add the paths that LightSource / ActivateObject configure on the target's and the held root's ItemClass
        ItemClass targetClass = flameTarget.ItemClass;
        if (targetClass?.Properties != null)
        {
            AddConfiguredLightPathTokens(targetClass.Properties.GetString("LightSource"), dst);
            AddConfiguredLightPathTokens(targetClass.Properties.GetString("ActivateObject"), dst);
        }
        if (heldRootIv != null && !ReferenceEquals(heldRootIv, flameTarget))
        {
            if (heldRootIv.ItemClass?.Properties != null)
            {
                AddConfiguredLightPathTokens(heldRootIv.ItemClass.Properties.GetString("LightSource"), dst);
                AddConfiguredLightPathTokens(heldRootIv.ItemClass.Properties.GetString("ActivateObject"), dst);
            } 
        }
    }

    /// <summary>
    /// Both the full configured string and its last segment are added. Example: "Rig\\Flame" adds
    /// "Rig\\Flame" and "Flame", and a trailing slash adds no leaf.
    /// </summary>
    static void AddConfiguredLightPathTokens(string configuredName, List<string> dst)
    {
        if (string.IsNullOrEmpty(configuredName) || dst == null)
            return;
        AppendUniqueFlameName(dst, configuredName);
        string n = configuredName.Replace('\\', '/');
        int slash = n.LastIndexOf('/');
        if (slash >= 0 && slash + 1 < n.Length)
            AppendUniqueFlameName(dst, n.Substring(slash + 1));
    }

    /// <summary>
    /// FindDeepChild by path first; when that finds nothing, only names containing candle are matched as a name substring in the heldRoot subtree (the shallowest hit wins).
    /// Results are cached by heldRoot + hint and dropped once stale.
    /// </summary>
    internal static Transform FindFlameSubTransform(Transform heldRoot, string hint)
    {
        if (heldRoot == null || string.IsNullOrEmpty(hint))
            return null;
        // A cached hit is reused only while it still sits under this heldRoot; a stale entry is
        // removed and resolved again.
        string cacheKey = HeldFlameSubTransformCacheKey(heldRoot, hint);
        if (HeldFlameSubTransformResolveCache.TryGetValue(cacheKey, out Transform cached))
        {
            if (cached != null && IsTransformStillUnderHeldRoot(cached, heldRoot))
                return cached;
            HeldFlameSubTransformResolveCache.Remove(cacheKey);
        }

        Transform direct = GameUtils.FindDeepChild(heldRoot, hint);
        if (direct != null)
        {
            HeldFlameSubTransformResolveCache[cacheKey] = direct;
            return direct;
        }

        // Backslashes are normalized, and only the last path segment is used for the substring
        // fallback.
        string h = hint.Replace('\\', '/');
        h = h.Trim();
        int s = h.LastIndexOf('/');
        string name = s >= 0 ? h.Substring(s + 1) : h;
        if (string.IsNullOrEmpty(name))
            return null;
        // Names without candle get no substring fallback
        if (name.IndexOf("candle", StringComparison.OrdinalIgnoreCase) < 0 &&
            !string.Equals(name, CandleFirstPersonParticleName, StringComparison.OrdinalIgnoreCase))
            return null;

        Transform best = null;
        // Inactive objects are searched too. When one match contains another, the outer one is
        // kept: with matches "Candle" and "Candle/candle_flame", best ends as "Candle". Of
        // unrelated matches, the first found stays.
        foreach (var t in heldRoot.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            if (t == null)
                continue;
            string objectName = t.gameObject?.name ?? string.Empty;
            if (objectName.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            if (best == null || best.IsChildOf(t))
                best = t;
        }
        // Misses are not cached, so a failed lookup scans the tree again on every call.
        if (best != null)
            HeldFlameSubTransformResolveCache[cacheKey] = best;
        return best;
    }

    /// <summary>
    /// Counts the steps from t up to ancestor: t itself gives 0, a direct child 1. If ancestor is
    /// not on the chain, the count runs to the scene root.
    /// </summary>
    static int TransformDepthUnder(Transform t, Transform ancestor)
    {
        int c = 0;
        for (Transform n = t; n != null && n != ancestor; n = n.parent)
            c++;
        return c;
    }

    /// <summary>Destroys every object under heldRoot whose name contains p_candle_firstperson or candle_firstperson (any case).</summary>
    internal static void DestroyHeldCandleFirstPersonParticleRoots(Transform heldRoot)
    {
        if (heldRoot == null)
            return;
        // Matching is a case-insensitive substring test on object names, and inactive objects are
        // included.
        List<Transform> fps = null;
        foreach (var t in heldRoot.GetComponentsInChildren<Transform>(includeInactive: true))
        {
            if (t == null)
                continue;
            string n = t.gameObject?.name ?? string.Empty;
            if (n.IndexOf(CandleFirstPersonParticleName, StringComparison.OrdinalIgnoreCase) < 0 &&
                n.IndexOf("candle_firstperson", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            fps ??= new List<Transform>(4);
            fps.Add(t);
        }

        if (fps == null || fps.Count == 0)
            return;
        // Deeper objects are destroyed before shallower ones
        fps.Sort((a, b) => TransformDepthUnder(b, heldRoot).CompareTo(TransformDepthUnder(a, heldRoot)));
        for (int i = 0; i < fps.Count; i++)
        {
            Transform t = fps[i];
            if (t == null)
                continue;
            // Unity defers Destroy to the end of the frame, so the null checks in this loop do not
            // see objects destroyed earlier in the same call.
            UnityEngine.Object.Destroy(t.gameObject);
        }
    }

    /// <summary>For an empty candle, explicitly switches off every <c>Light</c> in the whole held tree.</summary>
    internal static void DisableAllLightsUnderHeldForEmptyCandle(Transform heldRoot)
    {
        if (heldRoot == null)
            return;
        // Including inactive objects turns off lights under disabled children as well, so they
        // stay off if those children are enabled later.
        Light[] ls = heldRoot.GetComponentsInChildren<Light>(includeInactive: true);
        if (ls == null)
            return;
        for (int i = 0; i < ls.Length; i++)
        {
            if (ls[i] != null)
                ls[i].enabled = false;
        }
    }

    /// <summary>
    /// Switches off a flame visual subtree: particles stopped and cleared, lights off, then SetActive(false).
    /// </summary>
    internal static void DisableFlameVisualRoot(Transform t)
    {
        if (t == null)
            return;
        // An already inactive subtree is skipped entirely, and its lights and particles are left
        // as they are.
        if (!t.gameObject.activeInHierarchy)
            return;
        ParticleSystem[] psArr = t.GetComponentsInChildren<ParticleSystem>(includeInactive: true);
        if (psArr != null)
        {
            for (int i = 0; i < psArr.Length; i++)
            {
                ParticleSystem p = psArr[i];
                if (p == null)
                    continue;
                // Stopping with children clears live particles. Emission is then disabled and each
                // particle object deactivated, so reactivating the root alone does not show them.
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var em = p.emission;
                em.enabled = false;
                p.gameObject.SetActive(false);
            }
        }
        Light[] lights = t.GetComponentsInChildren<Light>(includeInactive: true);
        if (lights != null)
        {
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] != null)
                    lights[i].enabled = false;
            }
        }
        t.gameObject.SetActive(false);
    }

    /// <summary>Switches off only lights and particles, **without** SetActive(false) on the tree.</summary>
    internal static void DisableFlameVisualEffectsOnly(Transform t)
    {
        // Unlike DisableFlameVisualRoot, this also runs on inactive subtrees and leaves every
        // object, particle objects included, active; lights are switched off before particles
        // stop.
        if (t == null)
            return;
        Light[] lights = t.GetComponentsInChildren<Light>(includeInactive: true);
        if (lights != null)
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null)
                    lights[i].enabled = false;
        ParticleSystem[] psArr = t.GetComponentsInChildren<ParticleSystem>(includeInactive: true);
        if (psArr != null)
        {
            for (int i = 0; i < psArr.Length; i++)
            {
                ParticleSystem p = psArr[i];
                if (p == null)
                    continue;
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var em = p.emission;
                em.enabled = false;
            }
        }
    }
}
}
