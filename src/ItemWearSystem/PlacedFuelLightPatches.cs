/*
 * Harmony patches that keep spent placed fuel lights dark, add refuel and take commands to them,
 * and move wear and quality between the held item, the placed block and the stacks that come back
 * from pickup, destruction or harvest. On placement, a Prefix snapshots the held item's wear
 * fraction and quality, and the Postfix hands them to PlacedLightBlockTracker once the block
 * exists. Pickup, destroy and harvest paths first stash the placed block's wear, then peek it onto
 * the resulting stack, and then consume or forget it. Destroy drops keep a stack of contexts that
 * is pushed in the DropItemsOnEvent Prefix and popped in its Postfix, so ItemDropServer calls made
 * in between know which block they came from.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

#endregion


namespace ItemWearSystem;

/// <summary>
///     Skips the heat map tick of placed fuel light blocks that must stay dark and keeps their visual empty.
/// </summary>
[HarmonyPatch(typeof(BlockTorchHeatMap), nameof(BlockTorchHeatMap.UpdateTick))]
[HarmonyPatch(new[]
{
    typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(bool), typeof(ulong), typeof(GameRandom)
})]
public static class BlockTorchHeatMapEmptyUpdateTickPatch
{
    // Returning true lets the game's own heat map tick run. Every other path returns false and
    // skips it, so a block that must stay dark gets no heat map update.
    private static bool Prefix(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, bool _bRandomTick,
        ulong _ticksIfLoaded, GameRandom _rnd)
    {
        if (!PlacedLightBlockTracker.ShouldBlockHeatMapTick(_blockPos, _blockValue))
        {
            return true;
        }

        // The passed WorldBase may not be a World, so this falls back to the game manager's world.
        // With no world at all the tick is still skipped; only the visual reset is lost.
        var world = _world as World ?? GameManager.Instance?.World;
        if (world == null)
        {
            return false;
        }

        PlacedLightBlockTracker.ForceEmptyDarkVisual(world, _blockPos, _blockValue);
        return false;
    }
}

[HarmonyPatch(typeof(World), nameof(World.UnloadWorld))]
public static class WorldUnloadPlacedFuelLightsPatch
{
    private static void Prefix()
    {
        PlacedLightBlockTracker.OnWorldUnload();
    }
}

[HarmonyPatch(typeof(LightLOD), nameof(LightLOD.SwitchOnOff), new[] { typeof(bool), typeof(bool) })]
public static class LightLODEmptySwitchOnOffPatch
{
    // The requested state _isOn goes to the tracker, which decides whether this switch must be
    // refused. When it must, the tracker turns the light off instead of the game's switch running.
    private static bool Prefix(LightLOD __instance, bool _isOn)
    {
        if (!PlacedLightBlockTracker.ShouldBlockLightLodSwitchOn(__instance, _isOn))
        {
            return true;
        }

        PlacedLightBlockTracker.SetLightLodOff(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(LightLOD), nameof(LightLOD.FrameUpdate), new[] { typeof(Vector3) })]
public static class LightLODEmptyFrameUpdatePatch
{
    // __state records whether this Prefix forced the light off and skipped FrameUpdate, and the
    // Postfix reads it. It is set to false first, so a normal frame leaves it false.
    private static bool Prefix(LightLOD __instance, ref bool __state)
    {
        __state = false;
        if (!PlacedLightBlockTracker.IsEmptyDarkLanternCellCandidate(__instance))
        {
            return true;
        }

        PlacedLightBlockTracker.SetLightLodOff(__instance);
        __state = true;
        return false;
    }

    // Harmony runs the Postfix even when the Prefix returned false. The __state check keeps the
    // warm tint off a light that was just forced off.
    private static void Postfix(LightLOD __instance, bool __state)
    {
        if (!__state)
        {
            PlacedLightBlockTracker.TryApplyWarmPlayerTorchLightTint(__instance);
        }
    }
}

[HarmonyPatch(typeof(Block), nameof(Block.OnBlockEntityTransformAfterActivated))]
public static class BlockEntityActivatedEmptyFuelLightPatch
{
    /// <summary>
    /// Runs after the game activates the block entity transform. Child cells are skipped, and only
    /// non-child placed fuel lights that must stay dark get their visual reset to the empty state.
    /// </summary>
    private static void Postfix(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        if (_blockValue.ischild || !PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
        {
            return;
        }

        if (!PlacedLightBlockTracker.MustStayDarkAt(_blockPos, _blockValue))
        {
            return;
        }

        var world = _world as World ?? GameManager.Instance?.World;
        if (world != null)
        {
            PlacedLightBlockTracker.ForceEmptyDarkVisual(world, _blockPos, _blockValue);
        }
    }
}

[HarmonyPatch(typeof(BlockParticle), nameof(BlockParticle.checkParticles))]
public static class BlockParticleEmptyCheckParticlesPatch
{
    /// <summary>
    /// When the tracker blocks particles at this position, any particle effect already there is
    /// removed and the game's check is skipped. A dark light therefore loses an existing effect and
    /// gets no new one from this check.
    /// </summary>
    private static bool Prefix(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        if (!PlacedLightBlockTracker.ShouldBlockParticleCheck(_blockPos, _blockValue))
        {
            return true;
        }

        // Prefers the game manager behind the passed world and falls back to the singleton. With
        // neither, the original check is still skipped.
        var gm = (_world as World)?.GetGameManager() as GameManager ?? GameManager.Instance;
        if (gm != null && gm.HasBlockParticleEffect(_blockPos))
        {
            gm.RemoveBlockParticleEffect(_blockPos);
        }

        return false;
    }
}

/// <summary>
/// Shared activation logic for both OnBlockActivated overloads. The command strings must match the
/// names in BlockFuelLightGetActivationCommandsPatch's RefuelThenTake list, and comparisons ignore
/// case.
/// </summary>
internal static class BlockLanternBatteryRefuelActivateShared
{
    internal const string TakeCommand = "take";
    internal const string RefuelCommand = "refuel";

    internal static bool IsTakeCommand(string commandName)
    {
        return !string.IsNullOrEmpty(commandName)
               && commandName.Equals(TakeCommand, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsRefuelCommand(string commandName)
    {
        return !string.IsNullOrEmpty(commandName)
               && commandName.Equals(RefuelCommand, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns a Harmony Prefix value: true lets the original OnBlockActivated run, and false means
    /// it was handled here with result as the return value. Only blocks that support placed refuel
    /// and are tracked as depleted are handled. On such a block, take picks it up or drops it,
    /// while refuel or no command tries a refuel and shows a success or need tooltip. Any other
    /// command, and any command on a lit light, falls through to the game.
    /// </summary>
    internal static bool TryHandle(string commandName, WorldBase world, Vector3i blockPos, BlockValue blockValue,
        EntityPlayerLocal player, ref bool result)
    {
        if (player == null || blockValue.Block == null ||
            !FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(blockValue.Block.GetBlockName()))
        {
            return true;
        }

        // Read once before branching, because both the take branch and the refuel branch depend on
        // the light being depleted.
        var depleted = PlacedLightBlockTracker.IsLanternBatteryDepletedAt(blockPos, blockValue);
        if (IsTakeCommand(commandName))
        {
            // Take on a lit light is left to the game's own handling.
            if (!depleted)
            {
                return true;
            }

            blockValue.Block.PickupOrDrop(world, blockPos, blockValue, player, true);
            result = true;
            return false;
        }

        if (depleted)
        {
            // A null or empty command comes from the four-argument overload, so plain activation
            // of a depleted light also tries a refuel.
            if (IsRefuelCommand(commandName) || string.IsNullOrEmpty(commandName))
            {
                // Read before the refuel attempt, so the tooltip wording follows the block that
                // was activated.
                var batteryPlaced =
                    FuelPlacedSyncIdentifiers.BlockNameIsBatteryPlacedLantern(blockValue.Block.GetBlockName());
                if (PlacedLightBlockTracker.TryBatteryRefuelLanternAt(player, world, blockPos, blockValue))
                {
                    GameManager.ShowTooltip(player, FormatRefuelOkTooltip(batteryPlaced), false, false, 0f);
                    result = true;
                    return false;
                }

                // A failed refuel still counts as handled, so the game's own activation never runs
                // on a depleted light from here.
                GameManager.ShowTooltip(player, FormatRefuelNeedTooltip(blockValue.Block, batteryPlaced), false, false,
                    0f);
                result = true;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the localized text when the key exists and otherwise the English fallback, so a
    /// missing localization entry never shows a raw key.
    /// </summary>
    private static string LocOr(string key, string fallback)
    {
        return !string.IsNullOrEmpty(key) && Localization.Exists(key, false)
            ? Localization.Get(key, false)
            : fallback;
    }

    private static string FormatRefuelOkTooltip(bool battery)
    {
        return battery
            ? LocOr("placedFuelLightBatteryReplaced", "Battery replaced.")
            : LocOr("placedFuelLightRefueled", "Refueled.");
    }

    /// <summary>
    /// When a primary fuel display name is found, the message names that item, using the battery
    /// wording, the lit-item wording (when BlockNameIsPumpkinJackOLanternPlaced matches) or the
    /// fuel wording. Without a name it falls back to a generic battery or fuel message. Only
    /// whether itemDisplay is non-empty matters; the lookup's bool is discarded.
    /// </summary>
    private static string FormatRefuelNeedTooltip(Block block, bool battery)
    {
        var blockName = block?.GetBlockName();
        _ = PlacedFuelLightLookPrompt.TryGetPrimaryFuelDisplayName(block, out var itemDisplay);
        if (!string.IsNullOrEmpty(itemDisplay))
        {
            if (battery)
            {
                // Invariant culture affects only how {0} is substituted; the localized template
                // supplies the language.
                return string.Format(CultureInfo.InvariantCulture,
                    LocOr("placedFuelLightNeedBatteryItem", "Need {0}."), itemDisplay);
            }

            return FuelPlacedSyncIdentifiers.BlockNameIsPumpkinJackOLanternPlaced(blockName)
                ? string.Format(CultureInfo.InvariantCulture,
                    LocOr("placedFuelLightNeedChargedItem", "Need a lit {0}."), itemDisplay)
                : string.Format(CultureInfo.InvariantCulture,
                    LocOr("placedFuelLightNeedFuelItem", "Need {0}."), itemDisplay);
        }

        return battery
            ? LocOr("placedFuelLightNeedBattery", "Need a battery.")
            : LocOr("placedFuelLightNeedFuel", "Need fuel.");
    }
}

[HarmonyPatch(typeof(Block), nameof(Block.HasBlockActivationCommands))]
public static class BlockFuelLightHasActivationCommandsPatch
{
    /// <summary>
    /// Only turns false into true. A block that already has commands is left alone, and a depleted
    /// refuelable light gains commands, so its prompts can appear even when the game offered none.
    /// </summary>
    private static void Postfix(
        WorldBase _world,
        BlockValue _blockValue,
        Vector3i _blockPos,
        EntityAlive _entityFocusing,
        ref bool __result)
    {
        if (__result || _blockValue.Block == null)
        {
            return;
        }

        if (!FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(_blockValue.Block.GetBlockName()))
        {
            return;
        }

        if (!PlacedLightBlockTracker.IsLanternBatteryDepletedAt(_blockPos, _blockValue))
        {
            return;
        }

        __result = true;
    }
}

[HarmonyPatch(typeof(Block), nameof(Block.GetBlockActivationCommands))]
public static class BlockFuelLightGetActivationCommandsPatch
{
    /// <summary>
    /// One shared array is returned for every depleted refuelable light, so callers all receive the
    /// same instance. Its names must match TakeCommand and RefuelCommand in
    /// BlockLanternBatteryRefuelActivateShared.
    /// </summary>
    private static readonly BlockActivationCommand[] RefuelThenTake =
    {
        new(BlockLanternBatteryRefuelActivateShared.RefuelCommand, "campfire", true),
        new(BlockLanternBatteryRefuelActivateShared.TakeCommand, "hand", true)
    };

    private static void Postfix(
        Block __instance,
        WorldBase _world,
        BlockValue _blockValue,
        Vector3i _blockPos,
        EntityAlive _entityFocusing,
        ref BlockActivationCommand[] __result)
    {
        if (__instance == null || _blockValue.Block == null)
        {
            return;
        }

        if (!FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(_blockValue.Block.GetBlockName()))
        {
            return;
        }

        if (!PlacedLightBlockTracker.IsLanternBatteryDepletedAt(_blockPos, _blockValue))
        {
            return;
        }

        // Replaces the game's list entirely, so a depleted light offers only refuel and take, in
        // that order.
        __result = RefuelThenTake;
    }
}

[HarmonyPatch(typeof(Block))]
[HarmonyPatch(nameof(Block.OnBlockActivated))]
[HarmonyPatch(new[] { typeof(string), typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal)
})]
public static class BlockLanternBatteryRefuelActivatedPatch
{
    // Covers the overload that passes the chosen command name through to TryHandle.
    private static bool Prefix(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue,
        EntityPlayerLocal _player, ref bool __result)
    {
        return BlockLanternBatteryRefuelActivateShared.TryHandle(_commandName, _world, _blockPos, _blockValue, _player,
            ref __result);
    }
}

[HarmonyPatch(typeof(Block))]
[HarmonyPatch(nameof(Block.OnBlockActivated))]
[HarmonyPatch(new[] { typeof(WorldBase), typeof(Vector3i), typeof(BlockValue), typeof(EntityPlayerLocal) })]
public static class BlockLanternBatteryRefuelActivatedSimplePatch
{
    private static bool Prefix(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player,
        ref bool __result)
    {
        // No command name exists in this overload, so null is passed and TryHandle treats plain
        // activation of a depleted light as a refuel attempt.
        return BlockLanternBatteryRefuelActivateShared.TryHandle(null, _world, _blockPos, _blockValue, _player,
            ref __result);
    }
}

[HarmonyPatch(typeof(Block))]
[HarmonyPatch(nameof(Block.PlaceBlock))]
public static class BlockPlaceLightTrackPatch
{
    /// <summary>
    /// Carries data from the Prefix to the Postfix of the same PlaceBlock call. ThreadStatic keeps
    /// placements on different threads apart. Both halves reset it, so a placement that is not a
    /// light never reuses stale data.
    /// </summary>
    [ThreadStatic] private static HeldFuelPlaceSnapshot _heldFuelSnap;

    private static void Prefix(EntityAlive _ea)
    {
        // Cleared first, so every early return leaves an invalid snapshot.
        _heldFuelSnap = default;
        var held = _ea?.inventory?.holdingItemStack;
        if (held == null || held.IsEmpty())
        {
            return;
        }

        var iv = held.itemValue;
        if (iv == null)
        {
            return;
        }

        // Wall light block items and light-capable held items are both snapshotted. Anything else
        // returns with Valid false.
        var isWallBlockItem = FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(iv.ItemClass?.Name);
        if (!isWallBlockItem && !HandheldLightDurabilityPatch.LooksLikeLightCapableItem(iv))
        {
            return;
        }

        float wearFraction = 0f;
        // Wear is the used fraction of the maximum uses, clamped to 0..1; for example, 30 uses of
        // 120 gives 0.25. A non-positive maximum or zero uses leaves 0, which also avoids dividing
        // by zero.
        var maxUses = HandheldLightDurabilityPatch.ResolveMaxUses(iv);
        if (maxUses > 0 && iv.UseTimes > 0f)
        {
            wearFraction = Mathf.Clamp01(iv.UseTimes / maxUses);
        }

        // 0 means no quality. A positive quality is clamped to 1..6, so quality 8 becomes 6, and
        // an item that has quality but reports 0 is treated as 1.
        var placedQuality = 0;
        var itemQuality = iv.Quality;
        if (itemQuality > 0)
        {
            placedQuality = Mathf.Clamp(itemQuality, 1, 6);
        }
        else if (iv.HasQuality)
        {
            placedQuality = 1;
        }

        _heldFuelSnap = new HeldFuelPlaceSnapshot { Valid = true, WearFraction = wearFraction, PlacedQuality = placedQuality };
    }

    /// <summary>
    /// Valid tells a real snapshot apart from the default value, since a snapshot with zero wear
    /// and zero quality is also possible.
    /// </summary>
    private struct HeldFuelPlaceSnapshot
    {
        internal bool Valid;
        internal float WearFraction;
        internal int PlacedQuality;
    }

    private static void Postfix(BlockPlacement.Result _result, EntityAlive _ea)
    {
        // Read and cleared at once, so the next placement starts empty even if this one returns
        // early.
        var snap = _heldFuelSnap;
        _heldFuelSnap = default;

        if (_ea == null)
        {
            return;
        }

        var world = GameManager.Instance?.World;
        var placedBlock = _result.blockValue;
        // A placed decoPumpkinJackOLantern is replaced by its _player variant, keeping rotation
        // and meta. The block is then read back from the world, so later checks and tracking see
        // what was actually set.
        if (world != null && placedBlock.Block != null &&
            string.Equals(placedBlock.Block.GetBlockName(), "decoPumpkinJackOLantern", StringComparison.OrdinalIgnoreCase))
        {
            var swap = Block.GetBlockByName(FuelPlacedSyncIdentifiers.JackOLanternPlacedBlockName, false);
            if (swap != null)
            {
                var swapped = new BlockValue((uint)swap.blockID)
                {
                    rotation = placedBlock.rotation,
                    meta = placedBlock.meta
                };
                world.SetBlockRPC(_result.blockPos, swapped);
                placedBlock = world.GetBlock(_result.blockPos);
            }
        }

        // Air, meaning nothing ended up at the position, or a block the tracker does not handle
        // gets no tracking.
        if (placedBlock.isair || !PlacedLightBlockTracker.IsPlacedFuelLightBlock(placedBlock))
        {
            return;
        }

        // Without a valid snapshot the light starts unworn. A quality of 0 or less becomes 1, so
        // every tracked light has a quality of at least 1.
        var wear = snap.Valid ? snap.WearFraction : 0f;
        var placedQ = snap.Valid ? snap.PlacedQuality : 0;
        if (placedQ <= 0)
        {
            placedQ = 1;
        }

        // Quality, maximum fuel and burn rate are resolved from the block and quality before
        // tracking, and the raw placedQ is passed alongside the resolved quality.
        PlacedLightBlockTracker.ResolvePlacedBurnParams(placedBlock, placedQ, out var resolvedQuality, out var fuelMax,
            out var burnRate);
        PlacedLightBlockTracker.TrackPlacedBlock(_result.blockPos, placedBlock, wear, resolvedQuality, fuelMax,
            burnRate, placedQ);
    }
}

/// <summary>
///     Decides which inventory items can take wear from placed block metadata.
/// </summary>
internal static class PlacedFuelLightInventoryWearHelper
{
    /// <summary>True when <see cref="ItemValue.UseTimes" /> should take durability-based wear for this stack (PlayerTorch + lantern packs).</summary>
    internal static bool ItemAcceptsPlacedFuelWearRestore(ItemValue iv)
    {
        if (iv?.ItemClass == null)
        {
            return false;
        }

        // Wall light block items qualify by name alone, before the handheld light check.
        if (FuelPlacedSyncIdentifiers.ItemNameIsWallFuelLightBlockItem(iv.ItemClass.Name))
        {
            return true;
        }

        return HandheldLightDurabilityPatchResolve.IsLight(iv);
    }
}

internal static class PlacedFuelLightPickupWearRestore
{
    /// <summary>
    /// Puts the placed block's wear on the stack a pickup returns. When the picker is the local
    /// player holding an item of the same type that is a handheld flame rig durability target, the
    /// held toolbelt slot is also notified of the wear update.
    /// </summary>
    internal static void ApplyPeekToPickupResult(ref ItemStack result, WorldBase world, Vector3i blockPos,
        BlockValue blockValue, int entityId)
    {
        if (result == null || result.IsEmpty() || result.itemValue == null)
        {
            return;
        }

        if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(blockValue))
        {
            return;
        }

        // Only a peek is done here; TryConsumeWearForPlacedFuelBlock runs later in the
        // PickupBlockServer Postfix and in the harvest patch.
        if (!PlacedLightBlockTracker.TryPeekWearForPlacedFuelBlock(blockPos, blockValue, out var wear01,
                out var quality, out var watts))
        {
            return;
        }

        HandheldLightDurabilityPatch.ApplyPlacedFuelWearToItemValue(result.itemValue, wear01, quality, watts);

        // Entity lookup needs a concrete World. For any other world the method ends after the wear
        // has been applied to the stack.
        if (!(world is World w))
        {
            return;
        }

        if (!(w.GetEntity(entityId) is EntityPlayerLocal p) || p.inventory == null)
        {
            return;
        }

        var hs = p.inventory.holdingItemStack;
        var iv = result.itemValue;
        if (hs != null && !hs.IsEmpty() && iv != null && hs.itemValue != null && hs.itemValue.type == iv.type &&
            HandheldLightDurabilityPatch.IsHandheldFlameRigDurabilityTarget(iv))
        {
            HandheldLightDurabilityPatch.NotifyInventoryToolbeltSlotWearUpdated(p, p.inventory,
                p.inventory.holdingItemIdx, hs);
        }
    }
}

[HarmonyPatch(typeof(Block), nameof(Block.OnBlockPickedUp))]
public static class BlockPickedUpWearRestorePatch
{
    /// <summary>
    /// Patches Block's pickup result with the placed wear.
    /// </summary>
    private static void Postfix(ref ItemStack __result, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue,
        int _entityId)
    {
        PlacedFuelLightPickupWearRestore.ApplyPeekToPickupResult(ref __result, _world, _blockPos, _blockValue,
            _entityId);
    }
}

[HarmonyPatch(typeof(BlockTorch), nameof(BlockTorch.OnBlockPickedUp))]
public static class BlockTorchPickedUpWearRestorePatch
{
    /// <summary>
    /// BlockTorch overrides OnBlockPickedUp, so its result gets the same restore through its own
    /// patch.
    /// </summary>
    private static void Postfix(ref ItemStack __result, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue,
        int _entityId)
    {
        PlacedFuelLightPickupWearRestore.ApplyPeekToPickupResult(ref __result, _world, _blockPos, _blockValue,
            _entityId);
    }
}

internal static class GameManagerPickupPlacedFuelWearShared
{
    /// <summary>
    /// Runs after the pickup and discards every output of the consume call. Its only effect is that
    /// the tracked wear is consumed once the pickup result has already peeked it.
    /// </summary>
    internal static void PostfixBody(Vector3i _blockPos, BlockValue _blockValue, int _entityId)
    {
        if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
        {
            return;
        }

        _ = PlacedLightBlockTracker.TryConsumeWearForPlacedFuelBlock(_blockPos, _blockValue, out _, out _, out _);
    }

    /// <summary>Prefer the held torch/lantern item type over the placed block's own item.</summary>
    internal static int ResolvePickedUpItemTypeId(BlockValue blockValue)
    {
        // The _player variant maps back to the plain decoPumpkinJackOLantern item, matching the
        // swap done at placement. Otherwise the held fuel item resolved from the block wins, then
        // the block's own item. 0 means no item could be resolved.
        if (blockValue.Block != null &&
            string.Equals(blockValue.Block.GetBlockName(), FuelPlacedSyncIdentifiers.JackOLanternPlacedBlockName,
                StringComparison.OrdinalIgnoreCase))
        {
            var jack = ItemClass.GetItem(FuelPlacedSyncIdentifiers.JackOLanternItemName, false);
            if (jack?.ItemClass != null)
            {
                return jack.type;
            }
        }

        if (FuelPlacedSyncIdentifiers.TryResolveHeldFuelItemValueFromPlacedBlock(blockValue, out var heldIv))
        {
            return heldIv.type;
        }

        var iv = blockValue.ToItemValue();
        return iv?.ItemClass == null ? 0 : iv.type;
    }
}

/// <summary>
///     On the world authority, stashes placed-light wear before a block pickup and consumes it afterwards.
/// </summary>
[HarmonyPatch(typeof(GameManager), "PickupBlockServer", new[]
{
    typeof(Vector3i), typeof(BlockValue), typeof(int), typeof(PlatformUserIdentifierAbs)
})]
public static class GameManagerPickupPlacedFuelWearPatch
{
    // Only the side with world authority stashes and consumes wear. The stash happens before the
    // original pickup runs, while the block is still in place.
    private static void Prefix(Vector3i _blockPos, BlockValue _blockValue)
    {
        if (!PlacedLightBlockTracker.HasWorldAuthority())
        {
            return;
        }

        if (PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
        {
            PlacedLightBlockTracker.StashWearFromTeAt(_blockPos);
        }
    }

    private static void Postfix(Vector3i _blockPos, BlockValue _blockValue, int _playerId)
    {
        if (!PlacedLightBlockTracker.HasWorldAuthority())
        {
            return;
        }

        GameManagerPickupPlacedFuelWearShared.PostfixBody(_blockPos, _blockValue, _playerId);
    }
}

/// <summary>
///     Tracks the placed fuel lights being destroyed so their dropped stacks receive the placed wear.
/// </summary>
internal static class PlacedFuelLightBlockDropSession
{
    /// <summary>
    /// Stack of destroy contexts with the innermost last. It is a plain static list with no
    /// locking, so each push must be paired with a pop on the same call path.
    /// </summary>
    private static readonly List<DestroyFuelCtx> ActiveDestroyFuelContexts = new();

    /// <summary>
    ///     Nested <c>Block.DropItemsOnEvent</c> calls are appended (e.g. golden child then parent); never drop-level overwrite.
    /// </summary>
    internal static void PushDestroyDropContext(Vector3i blockPos, BlockValue blockValue)
    {
        ActiveDestroyFuelContexts.Add(new DestroyFuelCtx(blockPos, blockValue));
    }

    /// <summary>Always call from the matching Postfix so a stale context cannot apply to the wrong block later.</summary>
    internal static void PopDestroyDropContext()
    {
        // An empty stack is ignored, so an unmatched pop does nothing.
        if (ActiveDestroyFuelContexts.Count == 0)
        {
            return;
        }

        // Pops the innermost context and forgets its tracked block and stash, because the block's
        // drops are finished by the time the pop happens.
        var ctx = ActiveDestroyFuelContexts[ActiveDestroyFuelContexts.Count - 1];
        ActiveDestroyFuelContexts.RemoveAt(ActiveDestroyFuelContexts.Count - 1);
        PlacedLightBlockTracker.ForgetPlacedFuelBlockAtWorldPos(ctx.Pos, ctx.BlockValue);
        PlacedLightBlockTracker.ClearStashForPlacedFuelBlock(ctx.Pos, ctx.BlockValue);
    }

    /// <summary>
    /// Acts only while a destroy context is open, and always uses the innermost one. Wear for the
    /// exact block value is tried first, then any wear recorded at the position regardless of block
    /// value. Only items that accept placed wear are changed.
    /// </summary>
    internal static void TryApplyWearToDroppedLightStack(ItemStack stack)
    {
        if (ActiveDestroyFuelContexts.Count == 0 || stack == null || stack.IsEmpty() || stack.itemValue == null)
        {
            return;
        }

        if (!PlacedFuelLightInventoryWearHelper.ItemAcceptsPlacedFuelWearRestore(stack.itemValue))
        {
            return;
        }

        var ctx = ActiveDestroyFuelContexts[ActiveDestroyFuelContexts.Count - 1];
        if (!PlacedLightBlockTracker.TryPeekWearForPlacedFuelBlock(ctx.Pos, ctx.BlockValue, out var wear01,
                out var quality, out var watts) &&
            !PlacedLightBlockTracker.TryPeekWearAtWorldPos(ctx.Pos, out wear01, out quality, out watts))
        {
            return;
        }

        HandheldLightDurabilityPatch.ApplyPlacedFuelWearToItemValue(stack.itemValue, wear01, quality, watts);
    }

    /// <summary>
    /// Position and block value captured when a drop begins; the fields are readonly, so a context
    /// cannot change while it is on the stack.
    /// </summary>
    internal readonly struct DestroyFuelCtx
    {
        internal readonly Vector3i Pos;
        internal readonly BlockValue BlockValue;

        internal DestroyFuelCtx(Vector3i pos, BlockValue blockValue)
        {
            Pos = pos;
            BlockValue = blockValue;
        }
    }
}

/// <summary>
///     Stashes placed-light wear right before a hit destroys the block.
/// </summary>
[HarmonyPatch(typeof(Block), nameof(Block.OnBlockDamaged))]
public static class BlockOnBlockDamagedFuelLightWearStashPatch
{
    /// <summary>
    /// Stashes only on the hit that takes damage from below MaxDamage to at least MaxDamage. With
    /// MaxDamage 100, damage 90 plus 10 points stashes, 90 plus 5 does not, and an already-broken
    /// 100 is skipped.
    /// </summary>
    private static void Prefix(BlockValueRef _bvRef, BlockValue _blockValue, int _damagePoints)
    {
        if (_blockValue.isair || !PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
        {
            return;
        }

        var block = _blockValue.Block;
        if (block == null)
        {
            return;
        }

        var dmg = _blockValue.damage;
        if (dmg >= block.MaxDamage)
        {
            return;
        }

        if (dmg + _damagePoints < block.MaxDamage)
        {
            return;
        }

        if (!_bvRef.TryGetBlockPos(out var pos))
        {
            return;
        }

        PlacedLightBlockTracker.StashWearFromTeAt(pos);
        // For a multi-block child, the parent position is stashed too, so wear is kept whether it
        // is recorded at the hit cell or at the parent.
        if (block.isMultiBlock && _blockValue.ischild)
        {
            PlacedLightBlockTracker.StashWearFromTeAt(block.multiBlockPos.GetParentPos(pos, _blockValue));
        }
    }
}

/// <summary>
///     Wear for harvested items: the hit block, not the held item, identifies the placed light.
/// </summary>
[HarmonyPatch(typeof(GameUtils), nameof(GameUtils.collectHarvestedItem))]
public static class GameUtilsCollectHarvestedFuelLightWearPatch
{
    /// <summary>
    /// Acts only when a kill hit a block and the harvested item accepts placed wear. The position
    /// comes from the hit reference when it is a block position, and from the raycast hit
    /// otherwise. Wear is applied only if the item type matches what picking up the hit block would
    /// give. The tracked wear is then consumed.
    /// </summary>
    private static void Prefix(ItemActionData _actionData, ItemValue _iv)
    {
        if (_iv?.ItemClass == null || _actionData?.attackDetails == null)
        {
            return;
        }

        if (!_actionData.attackDetails.bKilled || !_actionData.attackDetails.bBlockHit)
        {
            return;
        }

        if (!PlacedFuelLightInventoryWearHelper.ItemAcceptsPlacedFuelWearRestore(_iv))
        {
            return;
        }

        var attackDetails = _actionData.attackDetails;
        var pos = attackDetails.raycastHitPosition;
        if (attackDetails.hitRef.Type == BlockValueRefType.BlockPosition)
        {
            pos = attackDetails.hitRef.BlockPosition;
        }

        var hitBlock = attackDetails.blockBeingDamaged;
        if (!PlacedLightBlockTracker.TryPeekWearForPlacedFuelBlock(pos, hitBlock, out var wear01, out var quality,
                out var watts) &&
            !PlacedLightBlockTracker.TryPeekWearAtWorldPos(pos, out wear01, out quality, out watts))
        {
            return;
        }

        // 0 disables the type check, so for air or an unresolvable block any accepting item takes
        // the wear.
        var expectedType = 0;
        if (!hitBlock.isair)
        {
            expectedType = GameManagerPickupPlacedFuelWearShared.ResolvePickedUpItemTypeId(hitBlock);
        }

        if (expectedType != 0 && _iv.type != expectedType)
        {
            return;
        }

        HandheldLightDurabilityPatch.ApplyPlacedFuelWearToItemValue(_iv, wear01, quality, watts);
        _ = PlacedLightBlockTracker.TryConsumeWearForPlacedFuelBlock(pos, hitBlock, out _, out _, out _);
    }
}

[HarmonyPatch(typeof(Block), nameof(Block.DropItemsOnEvent))]
public static class BlockDropItemsFuelLightSessionPatch
{
    /// <summary>
    /// Only Destroy and Fall events of placed fuel lights open a context. The drop position is
    /// turned into a block position, the wear there is stashed, and a context is pushed for the
    /// ItemDropServer calls made while the original runs.
    /// </summary>
    private static void Prefix(WorldBase _world, BlockValue _blockValue, EnumDropEvent _eEvent, float _overallProb, Vector3 _dropPos, Vector3 _randomPosAdd, float _lifetime, int _entityId, bool _bGetSameItemIfNoneFound)
    {
        if (_blockValue.isair)
        {
            return;
        }

        switch (_eEvent)
        {
            case EnumDropEvent.Destroy:
            case EnumDropEvent.Fall:
            {
                if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
                {
                    return;
                }

                var centerPos = World.worldToBlockPos(_dropPos);
                PlacedLightBlockTracker.StashWearFromTeAt(centerPos);
                PlacedFuelLightBlockDropSession.PushDestroyDropContext(centerPos, _blockValue);
                break;
            }
        }
    }

    /// <summary>
    /// Uses the same filters as the Prefix, so every pushed context gets exactly one matching pop.
    /// </summary>
    private static void Postfix(WorldBase _world, BlockValue _blockValue, EnumDropEvent _eEvent, float _overallProb, Vector3 _dropPos, Vector3 _randomPosAdd, float _lifetime, int _entityId, bool _bGetSameItemIfNoneFound)
    {
        if (_blockValue.isair)
        {
            return;
        }

        switch (_eEvent)
        {
            case EnumDropEvent.Destroy:
            case EnumDropEvent.Fall:
            {
                if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(_blockValue))
                {
                    return;
                }

                PlacedFuelLightBlockDropSession.PopDestroyDropContext();
                break;
            }
        }
    }
}

/// <summary>
///     Applies the wear of a placed fuel light being destroyed to the stack it drops.
/// </summary>
[HarmonyPatch(typeof(GameManager), nameof(GameManager.ItemDropServer), new[]
{
    typeof(ItemStack), typeof(Vector3), typeof(Vector3), typeof(int), typeof(float), typeof(bool)
})]
public static class GameManagerItemDropPlacedFuelWearPatch
{
    // Runs before every server item drop; with no open destroy context it changes nothing.
    private static void Prefix(ItemStack _itemStack)
    {
        PlacedFuelLightBlockDropSession.TryApplyWearToDroppedLightStack(_itemStack);
    }
}
