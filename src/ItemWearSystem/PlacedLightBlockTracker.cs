/*
 * Keeps per-cell fuel state for placed light blocks and forces their world visuals to match it.
 * Burn data lives in a TileEntityPlacedFuelLight at the block or its multiblock parent, while
 * static collections hold the cells that must look dark, the wear stashed at pickup, and the kill
 * and heal requests queued from callbacks. TickPlacedLights drains those queues in a fixed order:
 * create missing tile entities, apply queued kills, then at most once a second re-darken empty
 * cells. A kill turns a lantern off in place but swaps a torch or candle for an unlit block or
 * air, and only the server changes blocks, while clients just darken visuals. Wear leaves the
 * world either through the pickup stash or through the consume helpers, which remove the tile
 * entity.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace ItemWearSystem
{
    /// <summary>
    /// All state below is static and process-wide, so it outlives a world unless OnWorldUnload
    /// clears it.
    /// </summary>
    internal static class PlacedLightBlockTracker
    {
        /// <summary>
        /// Set only while FlushDeferredKills walks the kill lists, so any nested call returns at
        /// once instead of iterating lists that are about to be cleared.
        /// </summary>
        private static bool _flushingDeferred;
        /// <summary>
        /// Zero means no sweep has run yet, so the first ReinforceEmptyVisuals call always sweeps;
        /// ClearAllMemory resets it to zero.
        /// </summary>
        private static float _lastVisualSweepTime;
        private const float VisualSweepIntervalSeconds = 1f;

        /// <summary>
        /// Bit flags cached per block id in _blockLightFlags; the two bits are independent, so one
        /// block can carry both.
        /// </summary>
        private const byte BlockFlagPlacedFuel = 1 << 0;
        private const byte BlockFlagPlayerFlameTint = 1 << 1;

        /// <summary>
        /// Keyed by world position; StashWearFromTeAt writes it before a pickup removes the block,
        /// and the consume and peek helpers read it when no tile entity is left.
        /// </summary>
        private static readonly Dictionary<Vector3i, StashedWear> _pickupStash = new Dictionary<Vector3i, StashedWear>();
        /// <summary>
        /// Cells whose light must look off; the mark helpers add and remove entries, and
        /// ReinforceEmptyVisuals prunes cells that no longer hold a depleted fuel light.
        /// </summary>
        private static readonly HashSet<Vector3i> _emptyDarkCells = new HashSet<Vector3i>();
        /// <summary>
        /// Cells waiting for a kill; QueueDeferredKill keeps at most one entry per position.
        /// </summary>
        private static readonly List<Vector3i> _deferredKillPos = new List<Vector3i>(16);
        /// <summary>
        /// Reflection handle to the non-public checkParticles; if the lookup finds nothing it stays
        /// null and RestartBlockParticles does nothing.
        /// </summary>
        private static readonly MethodInfo BlockParticleCheckParticles = AccessTools.Method(typeof(BlockParticle), "checkParticles", new[] { typeof(WorldBase), typeof(Vector3i), typeof(BlockValue) });
        /// <summary>
        /// Block id to flag byte, filled lazily by GetBlockLightFlags and emptied on world unload.
        /// </summary>
        private static readonly Dictionary<int, byte> _blockLightFlags = new Dictionary<int, byte>();
        /// <summary>
        /// Positions queued by QueueTeHealIfPlayerLight; the same position may appear more than
        /// once until HealPlayerLightsWithoutTe drains the list.
        /// </summary>
        private static readonly List<Vector3i> _teHealCandidates = new List<Vector3i>();
        /// <summary>
        /// Intensity of each lit plain light, one that no LightLOD drives, from before its block
        /// entity was switched off; switching the block entity on gives it back.
        /// </summary>
        private static readonly Dictionary<Light, float> _plainLightIntensityBeforeOff = new Dictionary<Light, float>();

        /// <summary>
        /// Wear captured from a tile entity at pickup, held until the item or a re-placed block
        /// claims it.
        /// </summary>
        private struct StashedWear
        {
            /// <summary>
            /// Fraction of fuel used; when passed back into TrackPlacedBlock, values at or above
            /// 0.9999 count as burnt out.
            /// </summary>
            internal float WearFraction;
            /// <summary>
            /// StashWearFromTeAt never stores zero here; a tile entity with no max uses is stashed
            /// as 600.
            /// </summary>
            internal int MaxUseTimes;
            /// <summary>Quality tier mirrored from the stack at placement; 0 = no override (falls back to reading the stack).</summary>
            internal int PlacedQuality;
        }

        /// <summary>True if this block should auto-burn once placed as part of the world.</summary>
        internal static bool IsPlacedFuelLightBlock(BlockValue bv)
        {
            // Air and block values without a Block are rejected before the flag lookup, so
            // GetBlockLightFlags never sees them from here.
            return !bv.isair
                && bv.Block != null
                && (GetBlockLightFlags(bv.Block) & BlockFlagPlacedFuel) != 0;
        }

        /// <summary>
        /// Works out the flag byte once per block id from the block name and caches it, so each
        /// later call is a dictionary hit.
        /// </summary>
        private static byte GetBlockLightFlags(Block block)
        {
            if (block == null)
            {
                return 0;
            }

            var id = block.blockID;
            // Zero results are cached too, so ordinary blocks never repeat the name tests.
            if (_blockLightFlags.TryGetValue(id, out var cached))
            {
                return cached;
            }

            var name = block.GetBlockName();
            byte flags = 0;
            // A jack-o'-lantern name takes this branch and the tint branch below, so it ends with
            // both bits set.
            if (FuelPlacedSyncIdentifiers.BlockNameIsPumpkinJackOLanternPlaced(name)
                || FuelPlacedSyncIdentifiers.BlockNameMatchesFuelLightPlaced(name))
            {
                flags |= BlockFlagPlacedFuel;
            }

            // Substring tests ignore case: a block named candleWallLightPlayer gets the tint bit
            // even when none of the fuel-name helpers match it.
            if (!string.IsNullOrEmpty(name)
                && (name.IndexOf("wallTorchLightPlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("candleWallLightPlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("candleTableLightPlayer", StringComparison.OrdinalIgnoreCase) >= 0
                    || FuelPlacedSyncIdentifiers.BlockNameIsLanternOld(name)
                    || FuelPlacedSyncIdentifiers.BlockNameIsPumpkinJackOLanternPlaced(name)))
            {
                flags |= BlockFlagPlayerFlameTint;
            }

            _blockLightFlags[id] = flags;
            return flags;
        }

        /// <summary>
        /// Only TryApplyWarmPlayerTorchLightTint reads this bit; it decides which lights get the
        /// warm flame colour.
        /// </summary>
        private static bool IsPlayerFlameTintBlock(BlockValue bv)
        {
            return !bv.isair
                && bv.Block != null
                && (GetBlockLightFlags(bv.Block) & BlockFlagPlayerFlameTint) != 0;
        }

        /// <summary>
        /// Returns null when there is no world, no tile entity at the cell, or a tile entity of
        /// some other type, since the as-cast yields null.
        /// </summary>
        internal static TileEntityPlacedFuelLight GetTe(Vector3i worldPos)
        {
            var world = GameManager.Instance?.World;
            if (world == null)
            {
                return null;
            }

            return world.GetTileEntity(worldPos) as TileEntityPlacedFuelLight;
        }

        /// <summary>A lantern may keep its TE at the anchor while the block only holds the child's metadata.</summary>
        internal static TileEntityPlacedFuelLight GetTeOrParent(Vector3i blockPos, BlockValue blockValue)
        {
            var te = GetTe(blockPos);
            if (te != null)
            {
                return te;
            }

            // Only child cells of a multiblock are redirected to their parent; a plain block or
            // the parent cell with no tile entity yields null.
            if (blockValue.Block != null
                && blockValue.Block.isMultiBlock
                && blockValue.ischild)
            {
                var parentPos = blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue);
                return GetTe(parentPos);
            }

            return null;
        }

        /// <summary>
        /// Returns the tile entity already at the cell or creates one; returns null without
        /// creating anything when the world or the cell's chunk is not available.
        /// </summary>
        internal static TileEntityPlacedFuelLight EnsureTe(Vector3i worldPos)
        {
            var existing = GetTe(worldPos);
            if (existing != null)
            {
                return existing;
            }

            var world = GameManager.Instance?.World;
            if (world == null)
            {
                return null;
            }

            var chunk = world.GetChunkFromWorldPos(worldPos) as Chunk;
            if (chunk == null)
            {
                return null;
            }

            var te = new TileEntityPlacedFuelLight(chunk);
            // The tile entity stores its chunk-local position, converted from the world position.
            te.localChunkPos = World.toBlock(worldPos);
            chunk.AddTileEntity(te);
            // Flags the chunk as changed so the new tile entity is kept with it.
            chunk.isModified = true;
            return te;
        }

        /// <summary>Optional: records metadata taken from the item at placement.</summary>
        internal static void TrackPlacedBlock(
            Vector3i position,
            BlockValue bv,
            float wearFraction,
            int maxUseTimes,
            float drainPerTick,
            float drainIntervalSeconds = 1f,
            int placedQuality = 0)
        {
            // Blocks without the placed-fuel flag get no tile entity at all.
            if (!IsPlacedFuelLightBlock(bv))
            {
                return;
            }

            var te = EnsureTe(position);
            if (te == null)
            {
                return;
            }

            // Overwrites the burn state every call, even on an existing tile entity, so the last
            // caller's values win.
            te.InitFromWear(wearFraction, maxUseTimes, drainPerTick, drainIntervalSeconds, placedQuality);

            // A wear of 0.99995 counts as burnt out here, the same as 1.
            bool depleted = wearFraction >= 0.9999f;
            bool lantern = FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(bv.Block?.GetBlockName());

            // A spent torch or candle is not marked dark because it will be replaced; the block
            // change waits for the next TickPlacedLights.
            if (depleted && !lantern)
            {
                QueueDeferredKill(position);
                return;
            }

            // A spent lantern is marked dark now so its light stays off until the queued flush
            // turns the block off.
            if (depleted && lantern)
            {
                MarkEmptyDarkCell(position, empty: true);
                QueueDeferredKill(position);
                return;
            }

            // Live fuel clears any dark mark left at this cell from earlier.
            MarkEmptyDarkCell(position, empty: false);
        }

        /// <summary>Captures the TE's wear before the block is removed (pickup).</summary>
        internal static void StashWearFromTeAt(Vector3i position)
        {
            // Does nothing when the cell has no tile entity, so an earlier stash at the same
            // position is kept.
            var te = GetTe(position);
            if (te == null)
            {
                return;
            }

            // Quality is clamped to 1..6 and anything non-positive becomes 1; a tile entity
            // quality of 9 is stashed as 6.
            var quality = te.PlacedQuality > 0 ? Mathf.Clamp(te.PlacedQuality, 1, 6) : 1;
            _pickupStash[position] = new StashedWear
            {
                WearFraction = te.WearFraction,
                MaxUseTimes = te.MaxUseTimes > 0 ? te.MaxUseTimes : 600,
                PlacedQuality = quality
            };
        }

        /// <summary>
        /// Out values are all zero when nothing is stashed; with consume false the entry stays, so
        /// a peek can be followed by a consume.
        /// </summary>
        private static bool TryTakeStash(Vector3i position, bool consume, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            wearFraction = 0f;
            maxUseTimes = 0;
            placedQuality = 0;
            if (!_pickupStash.TryGetValue(position, out var s))
            {
                return false;
            }

            wearFraction = s.WearFraction;
            maxUseTimes = s.MaxUseTimes;
            placedQuality = s.PlacedQuality;
            if (consume)
            {
                _pickupStash.Remove(position);
            }

            return true;
        }

        /// <summary>
        /// Marks the cell dark even for a torch or candle, then queues a kill; the flush decides
        /// lantern or not from the block the cell holds then.
        /// </summary>
        internal static void OnTeLoadedEmpty(TileEntityPlacedFuelLight te)
        {
            if (te == null)
            {
                return;
            }

            var pos = te.ToWorldPos();
            MarkEmptyDarkCell(pos, empty: true);
            QueueDeferredKill(pos);
        }

        /// <summary>
        /// Lanterns are marked dark and queued to be turned off; every other fuel light is queued
        /// to be extinguished.
        /// </summary>
        internal static void OnTeBecameEmpty(World world, Vector3i pos, BlockValue bv)
        {
            if (world == null || bv.isair)
            {
                return;
            }

            if (FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(bv.Block?.GetBlockName()))
            {
                MarkEmptyDarkCell(pos, empty: true);
                QueueDeferredKill(pos);
                return;
            }

            QueueDeferredKill(pos);
        }

        /// <summary>
        /// Linear search keeps one entry per position, so queuing a cell twice leaves a single
        /// entry.
        /// </summary>
        private static void QueueDeferredKill(Vector3i pos)
        {
            for (var i = 0; i < _deferredKillPos.Count; i++)
            {
                if (_deferredKillPos[i].Equals(pos))
                {
                    return;
                }
            }

            _deferredKillPos.Add(pos);
        }

        /// <summary>
        /// Applies the queued kills and empties the queue; it returns early, leaving the queue
        /// intact for a later tick, when there is nothing to do, a flush is already running, or no
        /// world is loaded.
        /// </summary>
        private static void FlushDeferredKills()
        {
            if (_flushingDeferred || _deferredKillPos.Count == 0)
            {
                return;
            }

            var world = GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }

            // Read once so every entry in this flush takes the same server or client path.
            var authority = HasWorldAuthority();
            _flushingDeferred = true;
            try
            {
                for (var i = 0; i < _deferredKillPos.Count; i++)
                {
                    var pos = _deferredKillPos[i];
                    var current = world.GetBlock(pos);
                    // Lantern or not is read from the block there now: a tile entity loaded
                    // before its block queued its kill while the cell still held air.
                    var lantern = FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(current.Block?.GetBlockName());
                    // Cells that no longer hold a placed fuel light, because they were broken or
                    // already replaced, and lanterns refuelled since the kill was queued are
                    // skipped without error.
                    if (!IsPlacedFuelLightBlock(current) || (lantern && !MustStayDarkAt(pos, current)))
                    {
                        continue;
                    }

                    // Clients change no blocks; they only darken what they show and leave the
                    // block change to the server.
                    if (!authority)
                    {
                        ForceEmptyDarkVisual(world, pos, current);
                        continue;
                    }

                    if (lantern)
                    {
                        TurnOffPlacedFuelLight(world, pos, current);
                    }
                    else
                    {
                        ExtinguishExhaustedTorchOrCandle(world, pos, current);
                    }
                }

                // Cleared only after the loop finishes; if an exception escapes, the entries stay
                // queued while finally still resets the re-entry flag.
                _deferredKillPos.Clear();
            }
            finally
            {
                _flushingDeferred = false;
            }
        }

        /// <summary>Torch/candle: downgrade to the unlit anchor block (column) or to air (candle).</summary>
        internal static void ExtinguishExhaustedTorchOrCandle(World world, Vector3i pos, BlockValue current)
        {
            // Picks the replacement block: candles become air, stick-style torches become the
            // unlit stick block, other blocks fall back to their downgrade block, and air is used
            // when none of these apply.
            if (world == null || current.isair)
            {
                return;
            }

            var name = current.Block?.GetBlockName();
            var block = current.Block;
            var next = BlockValue.Air;

            if (block != null)
            {
                if (FuelPlacedSyncIdentifiers.BlockNameIsPlacedCandle(name))
                {
                    next = BlockValue.Air;
                }
                else
                {
                    Block unlitStick = null;
                    // The swap keeps rotation and only the two lowest meta bits of the lit block.
                    if (FuelPlacedSyncIdentifiers.BlockNameSuggestsStickUnlitSwap(name))
                    {
                        unlitStick = Block.GetBlockByName(FuelPlacedSyncIdentifiers.UnlitStickBlockName);
                    }

                    if (unlitStick != null)
                    {
                        next = new BlockValue((uint)unlitStick.blockID)
                        {
                            rotation = current.rotation,
                            meta = (byte)(current.meta & 3)
                        };
                    }
                    else if (!block.DowngradeBlock.isair)
                    {
                        next = block.DowngradeBlock;
                        next.rotation = current.rotation;
                    }
                }
            }

            // Lights are switched off before the block is replaced, while the old block entity can
            // still be found at the cell.
            SetBlockEntityLightLods(world, pos, enabled: false);
            world.SetBlockRPC(pos, next);
            // The cell no longer holds a fuel light, so its dark mark and tile entity are dropped.
            MarkEmptyDarkCell(pos, empty: false);
            ForgetPlacedBlockAt(pos);
        }

        /// <summary>
        /// Runs the three jobs in order: tile entities are created for queued player lights, then
        /// queued kills are applied, then empty cells are re-darkened at most once a second.
        /// </summary>
        internal static void TickPlacedLights()
        {
            HealPlayerLightsWithoutTe();
            FlushDeferredKills();
            ReinforceEmptyVisuals();
        }

        /// <summary>
        /// Queues only parent cells of placed fuel lights whose name contains player, and only
        /// where this side has world authority.
        /// </summary>
        internal static void QueueTeHealIfPlayerLight(Vector3i pos, BlockValue bv)
        {
            if (bv.ischild || !IsPlacedFuelLightBlock(bv) || !HasWorldAuthority())
            {
                return;
            }

            var name = bv.Block.GetBlockName();
            if (name == null || name.IndexOf("player", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return;
            }

            _teHealCandidates.Add(pos);
        }

        /// <summary>
        /// Gives full fuel to queued player lights that still have no tile entity.
        /// </summary>
        private static void HealPlayerLightsWithoutTe()
        {
            if (_teHealCandidates.Count == 0)
            {
                return;
            }

            var world = GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }

            // The list is copied and cleared before the loop, so any positions queued while the
            // batch runs wait for the next tick.
            var batch = _teHealCandidates.ToArray();
            _teHealCandidates.Clear();

            for (var i = 0; i < batch.Length; i++)
            {
                var pos = batch[i];
                var bv = world.GetBlock(pos);
                if (bv.ischild || !IsPlacedFuelLightBlock(bv))
                {
                    continue;
                }

                // Any tile entity at the cell, even of another type, means the cell is skipped.
                if (world.GetTileEntity(pos) != null)
                {
                    continue;
                }

                // Burn values are resolved for quality 1, and wear 0 means the light starts with
                // full fuel.
                ResolvePlacedBurnParams(bv, 1, out int maxUse, out float drainTick, out float drainInterval);
                TrackPlacedBlock(pos, bv, 0f, maxUse, drainTick, drainInterval, placedQuality: 1);
            }
        }

        /// <summary>
        /// True when no ConnectionManager exists or this process is the server; clients get false.
        /// </summary>
        internal static bool HasWorldAuthority()
        {
            var cm = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return cm == null || cm.IsServer;
        }

        /// <summary>
        /// Must run on world unload, since every collection here is static and would otherwise
        /// carry positions into the next world.
        /// </summary>
        internal static void OnWorldUnload()
        {
            ClearAllMemory();
        }

        private static void ClearAllMemory()
        {
            _pickupStash.Clear();
            _teHealCandidates.Clear();
            _emptyDarkCells.Clear();
            _deferredKillPos.Clear();
            _lastVisualSweepTime = 0f;
            _blockLightFlags.Clear();
            _plainLightIntensityBeforeOff.Clear();
            // Also empties the handheld-light caches, so both sides start over together.
            HandheldLightDurabilityPatch.ClearAllRuntimeCaches();
        }

        internal static void ClearStashAt(Vector3i position)
        {
            _pickupStash.Remove(position);
        }

        /// <summary>
        /// Clears the stash at the cell and, for a multiblock child, also at its parent, where a
        /// lantern's tile entity sits.
        /// </summary>
        internal static void ClearStashForPlacedFuelBlock(Vector3i blockPos, BlockValue blockValue)
        {
            ClearStashAt(blockPos);
            if (blockValue.Block != null
                && blockValue.Block.isMultiBlock
                && blockValue.ischild)
            {
                ClearStashAt(blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue));
            }
        }

        /// <summary>
        /// Builds burn values in layers: fixed defaults of 600 uses, drain 100 and interval 1, then
        /// values read from the fuel item matched to this block or from the block's own properties,
        /// and a final guard so none of the three comes back zero or negative.
        /// </summary>
        internal static void ResolvePlacedBurnParams(BlockValue bv, int placedQuality, out int maxUseTimes, out float drainPerTick, out float drainInterval)
        {
            maxUseTimes = 600;
            drainPerTick = FuelPlacedSyncIdentifiers.PlacedDefaultDrainPerTick;
            drainInterval = 1f;
            if (!FuelPlacedSyncIdentifiers.TryResolveHeldFuelItemValueFromPlacedBlock(bv, out var iv))
            {
                // When no item matches the block, only the block's own properties can change the
                // defaults.
                TryReadBurnPropsFromBlock(bv.Block, placedQuality, ref maxUseTimes, ref drainPerTick, ref drainInterval);
                return;
            }

            // A placed quality above zero replaces the item's own quality before any tier lookup.
            if (placedQuality > 0)
            {
                iv.Quality = (ushort)placedQuality;
            }

            var ic = iv.ItemClass;
            if (ic != null
                && FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(ic, LightDurabilityShared.DegradationMaxProperty, out var degStr)
                && !string.IsNullOrEmpty(degStr))
            {
                // Tier order is placedQuality, then the item's quality clamped to 1..6, then 1: an
                // item of quality 8 with no placed quality picks tier 6.
                var qForTier = placedQuality > 0
                    ? placedQuality
                    : (iv.HasQuality ? Mathf.Clamp(iv.Quality, 1, 6) : 1);
                var tierMax = LightDurabilityShared.GetTierDegradationMax(
                    degStr.Split(new[] { ',' }),
                    qForTier > 0 ? qForTier : 1);
                if (tierMax > 0)
                {
                    maxUseTimes = tierMax;
                }
            }
            else
            {
                // Without a DegradationMax property the max uses come from the stack, and a result
                // of zero keeps the default.
                var fromStack = HandheldLightDurabilityPatch.ResolveMaxUses(iv);
                if (fromStack > 0)
                {
                    maxUseTimes = fromStack;
                }
            }

            // Parsing uses the invariant culture, so 0.5 reads the same on every system locale; a
            // missing, unparsable or non-positive value falls back to the stack-derived drain.
            if (FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(ic, "LightDrainPerTick", out var drainTickStr)
                && float.TryParse(drainTickStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dT)
                && dT > 0f)
            {
                drainPerTick = dT;
            }
            else
            {
                drainPerTick = HandheldLightDurabilityPatch.GetDrainPerTickForPlacedFuelLightStack(iv);
            }

            if (FuelPlacedSyncIdentifiers.TryGetPropertyStringFromItemOrBlock(ic, "LightDrainInterval", out var drainIntStr)
                && float.TryParse(drainIntStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dIv)
                && dIv > 0f)
            {
                drainInterval = dIv;
            }
            else
            {
                drainInterval = HandheldLightDurabilityPatch.GetDrainIntervalSecondsForPlacedFuelLightStack(iv);
            }

            // Final guards, so callers never get a zero or negative value even when a
            // stack-derived value is bad.
            if (drainInterval <= 0f)
            {
                drainInterval = 1f;
            }

            if (drainPerTick <= 0f)
            {
                drainPerTick = FuelPlacedSyncIdentifiers.PlacedDefaultDrainPerTick;
            }

            if (maxUseTimes <= 0)
            {
                maxUseTimes = 600;
            }
        }

        /// <summary>
        /// Only overwrites a value whose property is present, parses and is positive; otherwise the
        /// caller's value stays, and a block without properties leaves all three unchanged.
        /// </summary>
        private static void TryReadBurnPropsFromBlock(Block block, int placedQuality, ref int maxUseTimes, ref float drainPerTick, ref float drainInterval)
        {
            if (block?.Properties == null)
            {
                return;
            }

            var degStr = block.Properties.GetString(LightDurabilityShared.DegradationMaxProperty);
            if (!string.IsNullOrEmpty(degStr))
            {
                // With no placed quality the first tier is used.
                var q = placedQuality > 0 ? placedQuality : 1;
                var tierMax = LightDurabilityShared.GetTierDegradationMax(
                    degStr.Split(new[] { ',' }),
                    q);
                if (tierMax > 0)
                {
                    maxUseTimes = tierMax;
                }
            }

            var drainTickStr = block.Properties.GetString("LightDrainPerTick");
            if (!string.IsNullOrEmpty(drainTickStr)
                && float.TryParse(drainTickStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dT)
                && dT > 0f)
            {
                drainPerTick = dT;
            }

            var drainIntStr = block.Properties.GetString("LightDrainInterval");
            if (!string.IsNullOrEmpty(drainIntStr)
                && float.TryParse(drainIntStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dIv)
                && dIv > 0f)
            {
                drainInterval = dIv;
            }
        }

        /// <summary>
        /// A missing tile entity reads as fully worn, 1.
        /// </summary>
        private static float ComputeWearFraction(TileEntityPlacedFuelLight te)
        {
            if (te == null)
            {
                return 1f;
            }

            return te.WearFraction;
        }

        /// <summary>
        /// Depends only on the tile entity's BatteryDepleted flag, not on _emptyDarkCells.
        /// </summary>
        internal static bool MustStayDarkAt(Vector3i blockPos, BlockValue blockValue)
        {
            var te = GetTeOrParent(blockPos, blockValue);
            return te != null && te.BatteryDepleted;
        }

        /// <summary>
        /// Checks in order: the LOD's own cell in the dark set, then the multiblock parent in the
        /// set, then the tile entity's depleted flag; a positive tile entity result is added to the
        /// set, so the next check for that cell is a hash lookup.
        /// </summary>
        internal static bool IsEmptyDarkLanternCellCandidate(LightLOD lod)
        {
            if (lod == null)
            {
                return false;
            }

            var bed = lod.bed;
            // A LOD whose bed is null always counts as lit, which is why BindLightLodBedsAt hands
            // block entity data to LODs before they are checked.
            if (bed == null)
            {
                return false;
            }

            var pos = bed.pos;
            if (_emptyDarkCells.Contains(pos))
            {
                return true;
            }

            var bv = bed.blockValue;
            if (bv.Block != null && bv.Block.isMultiBlock && bv.ischild)
            {
                var parent = bv.Block.multiBlockPos.GetParentPos(pos, bv);
                if (_emptyDarkCells.Contains(parent))
                {
                    return true;
                }

                // From here on the parent position is used, since a lantern's tile entity sits at
                // its anchor.
                pos = parent;
            }

            if (!IsPlacedFuelLightBlock(bv))
            {
                return false;
            }

            if (MustStayDarkAt(pos, bv))
            {
                MarkEmptyDarkCell(pos, empty: true);
                return true;
            }

            return false;
        }

        internal static void MarkEmptyDarkCell(Vector3i position, bool empty)
        {
            if (empty)
            {
                _emptyDarkCells.Add(position);
            }
            else
            {
                _emptyDarkCells.Remove(position);
            }
        }

        /// <summary>
        /// Throttled on real time: once a sweep has run, calls within 1 second return at once, and
        /// the timer is updated before the world check, so a missing world also waits a full
        /// second.
        /// </summary>
        private static void ReinforceEmptyVisuals()
        {
            var now = Time.realtimeSinceStartup;
            if (_lastVisualSweepTime > 0f && now - _lastVisualSweepTime < VisualSweepIntervalSeconds)
            {
                return;
            }

            _lastVisualSweepTime = now;

            var world = GameManager.Instance?.World;
            if (world == null || _emptyDarkCells.Count == 0)
            {
                return;
            }

            // Iterates a copy because MarkEmptyDarkCell removes entries during the loop, which is
            // not allowed while enumerating the HashSet itself.
            var sweep = new List<Vector3i>(_emptyDarkCells);
            for (var i = 0; i < sweep.Count; i++)
            {
                var pos = sweep[i];
                var bv = world.GetBlock(pos);
                // Cells whose block is gone or replaced are pruned.
                if (!IsPlacedFuelLightBlock(bv))
                {
                    MarkEmptyDarkCell(pos, empty: false);
                    continue;
                }

                var te = GetTe(pos);
                // Cells that were refuelled, or that lost their tile entity, are pruned so their
                // light may come back.
                if (te == null || !te.BatteryDepleted)
                {
                    MarkEmptyDarkCell(pos, empty: false);
                    continue;
                }

                ForceEmptyDarkVisual(world, pos, bv);
                // If the block still has the bit that TurnOnPlacedFuelLight sets and this side has
                // authority, the block itself is turned off as well as its visuals.
                if ((bv.meta & 2) != 0 && HasWorldAuthority())
                {
                    TurnOffPlacedFuelLight(world, pos, bv);
                }
            }
        }

        /// <summary>
        /// Returns true only when fuel items were consumed and the lantern relit; blocks that
        /// cannot be refuelled and lanterns still holding fuel leave the inventory untouched.
        /// </summary>
        internal static bool TryBatteryRefuelLanternAt(EntityPlayer player, WorldBase worldBase, Vector3i blockPos, BlockValue blockValue)
        {
            if (player == null || worldBase == null)
            {
                return false;
            }

            if (!FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(blockValue.Block?.GetBlockName()))
            {
                return false;
            }

            // Multiblock children resolve to the parent cell, where the tile entity and light
            // state live.
            var anchor = blockPos;
            if (blockValue.Block != null && blockValue.Block.isMultiBlock && blockValue.ischild)
            {
                anchor = blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue);
            }

            var te = GetTe(anchor);
            if (te == null)
            {
                // Without a tile entity, the consumed items' wear value becomes the starting wear
                // of a newly created tile entity at the anchor.
                if (!HandheldLightDurabilityPatch.TryConsumeFuelItemsForBlock(player, blockValue, out _, out var addWear0, out var quality0))
                {
                    return false;
                }

                var q0 = quality0 > 0 ? quality0 : 1;
                RegisterLanternRefuelCharge(anchor, blockValue, addWear0, q0);
                // Falls back to the game's world when the given WorldBase is not a World; if
                // neither exists the charge is kept but the light is not switched on.
                var w0 = worldBase as World ?? GameManager.Instance?.World;
                if (w0 != null)
                {
                    TurnOnPlacedFuelLight(w0, anchor, w0.GetBlock(anchor));
                }

                return true;
            }

            // A lantern with fuel left is refused before any item is consumed.
            if (!te.BatteryDepleted)
            {
                return false;
            }

            if (!HandheldLightDurabilityPatch.TryConsumeFuelItemsForBlock(player, blockValue, out _, out var addWear, out var quality))
            {
                return false;
            }

            // Quality preference is the consumed item's, then the tile entity's, then 1: an item
            // quality of 0 with a tile entity quality of 4 gives 4.
            var q = quality > 0 ? quality : te.PlacedQuality > 0 ? te.PlacedQuality : 1;
            ResolvePlacedBurnParams(blockValue, q, out int maxUse, out float drainPerTick, out float drainInterval);
            te.RefuelFromWear(addWear, maxUse, drainPerTick, drainInterval, q);
            MarkEmptyDarkCell(anchor, empty: false);

            var w = worldBase as World ?? GameManager.Instance?.World;
            if (w != null)
            {
                TurnOnPlacedFuelLight(w, anchor, w.GetBlock(anchor));
            }

            return true;
        }

        internal static bool IsLanternBatteryDepletedAt(Vector3i blockPos, BlockValue blockValue)
        {
            return MustStayDarkAt(blockPos, blockValue);
        }

        /// <summary>
        /// Normalises quality to at least 1, resolves burn values for it, and records the charge as
        /// a fresh placement.
        /// </summary>
        private static void RegisterLanternRefuelCharge(Vector3i position, BlockValue bv, float wearFraction, int placedQuality)
        {
            if (placedQuality <= 0)
            {
                placedQuality = 1;
            }

            ResolvePlacedBurnParams(bv, placedQuality, out int maxUse, out float drainPerTick, out float drainInterval);
            TrackPlacedBlock(position, bv, wearFraction, maxUse, drainPerTick, drainInterval, placedQuality);
        }

        /// <summary>
        /// Switches the block to its unlit state and darkens its visuals; blocks without the
        /// placed-fuel flag are left alone.
        /// </summary>
        internal static void TurnOffPlacedFuelLight(World world, Vector3i pos, BlockValue bv)
        {
            if (world == null || bv.isair || !IsPlacedFuelLightBlock(bv))
            {
                return;
            }

            var next = bv;
            if (bv.Block is BlockLight lightBlock)
            {
                next = lightBlock.SetLightState(world, pos, bv, false);
            }
            else
            {
                // Blocks that are not BlockLight keep their lit state in meta, so the bit that
                // TurnOnPlacedFuelLight sets is cleared.
                next.meta = (byte)(next.meta & ~2);
            }

            // The block is only sent when its raw data changed, so turning off an already dark
            // lantern sends no block update.
            if (next.rawData != bv.rawData)
            {
                world.SetBlockRPC(pos, next);
            }

            // The cell is marked dark and darkened locally whether or not the block changed.
            MarkEmptyDarkCell(pos, empty: true);
            ForceEmptyDarkVisual(world, pos, next);
        }

        /// <summary>
        /// Clears a depleted flag on the tile entity first, so the empty-cell checks stop forcing
        /// the light off, then sets the lit state and re-enables light, audio and particles.
        /// </summary>
        internal static void TurnOnPlacedFuelLight(World world, Vector3i pos, BlockValue bv)
        {
            if (world == null || bv.isair)
            {
                return;
            }

            var te = GetTe(pos);
            if (te != null && te.BatteryDepleted)
            {
                te.BatteryDepleted = false;
                te.setModified();
            }

            MarkEmptyDarkCell(pos, empty: false);

            var next = bv;
            if (bv.Block is BlockLight lightBlock)
            {
                next = lightBlock.SetLightState(world, pos, bv, true);
            }
            else
            {
                next.meta = (byte)(next.meta | 2);
            }

            // Unlike TurnOffPlacedFuelLight, the block is always sent, even when its state did not
            // change.
            world.SetBlockRPC(pos, next);
            // Runs after the block update; SetLightLodOn still turns off any LOD whose cell still
            // counts as empty.
            SetBlockEntityLightLods(world, pos, enabled: true);
            RestartBlockParticles(world, pos, next);
        }

        /// <summary>
        /// Darkens only what this process shows and changes no block, so clients can use it without
        /// world authority.
        /// </summary>
        internal static void ForceEmptyDarkVisual(World world, Vector3i pos, BlockValue bv)
        {
            if (world == null || bv.isair)
            {
                return;
            }

            MarkEmptyDarkCell(pos, empty: true);
            // Binding comes first so the LODs switched off next carry block entity data for later
            // empty-cell checks.
            BindLightLodBedsAt(world, pos);
            SetBlockEntityLightLods(world, pos, enabled: false);
            KillAllBlockEntityLights(world, pos);
        }

        /// <summary>
        /// Switches off every LightLOD and Light under the block entity, inactive ones included,
        /// starting with the child named MainLight searched deep and then as a direct child.
        /// </summary>
        private static void KillAllBlockEntityLights(World world, Vector3i pos)
        {
            var chunk = world.GetChunkFromWorldPos(pos) as Chunk;
            if (chunk == null)
            {
                return;
            }

            var bed = chunk.GetBlockEntity(pos);
            if (bed?.transform == null)
            {
                return;
            }

            var mainLight = bed.transform.FindInChildren("MainLight") ?? bed.transform.Find("MainLight");
            if (mainLight != null)
            {
                var lod = mainLight.GetComponent<LightLOD>();
                if (lod != null)
                {
                    lod.SetBlockEntityData(bed);
                    SetLightLodOff(lod);
                }
            }

            var allLods = bed.transform.GetComponentsInChildren<LightLOD>(true);
            if (allLods != null)
            {
                for (var i = 0; i < allLods.Length; i++)
                {
                    if (allLods[i] == null)
                    {
                        continue;
                    }

                    allLods[i].SetBlockEntityData(bed);
                    SetLightLodOff(allLods[i]);
                }
            }

            var allLights = bed.transform.GetComponentsInChildren<Light>(true);
            if (allLights != null)
            {
                for (var i = 0; i < allLights.Length; i++)
                {
                    if (allLights[i] == null)
                    {
                        continue;
                    }

                    allLights[i].enabled = false;
                    allLights[i].intensity = 0f;
                }
            }
        }

        /// <summary>
        /// Calls the non-public checkParticles through reflection with the new block value; any
        /// exception it throws is swallowed.
        /// </summary>
        private static void RestartBlockParticles(WorldBase world, Vector3i pos, BlockValue bv)
        {
            if (world == null || bv.isair || !(bv.Block is BlockParticle particle))
            {
                return;
            }

            if (BlockParticleCheckParticles == null)
            {
                return;
            }

            try
            {
                BlockParticleCheckParticles.Invoke(particle, new object[] { world, pos, bv });
            }
            catch
            {
                // Nonstandard particle blocks vary; ignore.
            }
        }

        /// <summary>
        /// Hands each LightLOD under the cell's block entity its block entity data; inactive
        /// children are included.
        /// </summary>
        private static void BindLightLodBedsAt(WorldBase worldBase, Vector3i pos)
        {
            // Falls back to the game's world when the argument is not a World.
            var world = worldBase as World ?? GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }

            var chunk = world.GetChunkFromWorldPos(pos) as Chunk;
            if (chunk == null)
            {
                return;
            }

            var bed = chunk.GetBlockEntity(pos);
            if (bed?.transform == null)
            {
                return;
            }

            var lods = bed.transform.GetComponentsInChildren<LightLOD>(true);
            if (lods == null)
            {
                return;
            }

            for (var i = 0; i < lods.Length; i++)
            {
                if (lods[i] != null)
                {
                    lods[i].SetBlockEntityData(bed);
                }
            }
        }

        /// <summary>
        /// Applies only to wall torches and candles, and only while their tile entity reports them
        /// depleted; lanterns are handled by ShouldBlockParticleCheck.
        /// </summary>
        internal static bool ShouldBlockHeatMapTick(Vector3i blockPos, BlockValue blockValue)
        {
            if (blockValue.isair || blockValue.Block == null)
            {
                return false;
            }

            var name = blockValue.Block.GetBlockName();
            if (!FuelPlacedSyncIdentifiers.BlockNameIsWallTorchLight(name)
                && !FuelPlacedSyncIdentifiers.BlockNameIsPlacedCandle(name))
            {
                return false;
            }

            return MustStayDarkAt(blockPos, blockValue);
        }

        /// <summary>
        /// Shared on/off switch for a cell's block entity; it returns quietly when the chunk or the
        /// block entity's transform is missing.
        /// </summary>
        private static void SetBlockEntityLightLods(World world, Vector3i pos, bool enabled)
        {
            if (world == null)
            {
                return;
            }

            var chunk = world.GetChunkFromWorldPos(pos) as Chunk;
            if (chunk == null)
            {
                return;
            }

            var bed = chunk.GetBlockEntity(pos);
            if (bed?.transform == null)
            {
                return;
            }

            if (enabled)
            {
                // MainLight is re-activated first so its LOD is reached by the search below, which
                // includes inactive children.
                var mainLight = bed.transform.FindInChildren("MainLight") ?? bed.transform.Find("MainLight");
                if (mainLight != null && !mainLight.gameObject.activeSelf)
                {
                    mainLight.gameObject.SetActive(true);
                }
            }

            var lods = bed.transform.GetComponentsInChildren<LightLOD>(true);
            if (lods != null)
            {
                for (var i = 0; i < lods.Length; i++)
                {
                    var lod = lods[i];
                    if (lod == null)
                    {
                        continue;
                    }

                    lod.SetBlockEntityData(bed);
                    if (enabled)
                    {
                        if (lod.gameObject != null && !lod.gameObject.activeSelf)
                        {
                            lod.gameObject.SetActive(true);
                        }

                        SetLightLodOn(lod);
                    }
                    else
                    {
                        SetLightLodOff(lod);
                    }
                }
            }

            if (!enabled)
            {
                // Every Light component is disabled with zero intensity, including lights not
                // driven by a LOD, whose lit intensity is kept for the on path.
                var lights = bed.transform.GetComponentsInChildren<Light>(true);
                if (lights != null)
                {
                    for (var i = 0; i < lights.Length; i++)
                    {
                        if (lights[i] == null)
                        {
                            continue;
                        }

                        if (lights[i].enabled && lights[i].intensity > 0f && lights[i].GetComponent<LightLOD>() == null)
                        {
                            _plainLightIntensityBeforeOff[lights[i]] = lights[i].intensity;
                        }

                        lights[i].enabled = false;
                        lights[i].intensity = 0f;
                    }
                }

                var particles = bed.transform.GetComponentsInChildren<ParticleSystem>(true);
                if (particles != null)
                {
                    for (var i = 0; i < particles.Length; i++)
                    {
                        if (particles[i] == null)
                        {
                            continue;
                        }

                        // Emission stops and live particles are cleared at once, then the objects
                        // are deactivated.
                        particles[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                        particles[i].gameObject.SetActive(false);
                    }
                }

                SetBlockAudioPlayersEnabled(bed.transform, false);
                var gm = world.GetGameManager() as GameManager;
                // The game's own block particle effect at this cell is removed too, so nothing
                // stays lit from outside the block entity.
                if (gm != null && gm.HasBlockParticleEffect(pos))
                {
                    gm.RemoveBlockParticleEffect(pos);
                }
            }
            else
            {
                // Plain lights that the off path darkened get their intensity back; LOD lights
                // were switched on above.
                var lights = bed.transform.GetComponentsInChildren<Light>(true);
                for (var i = 0; i < lights.Length; i++)
                {
                    if (lights[i] != null && _plainLightIntensityBeforeOff.Remove(lights[i], out var intensity))
                    {
                        lights[i].enabled = true;
                        lights[i].intensity = intensity;
                    }
                }

                // Particle objects are only re-activated here; RestartBlockParticles in
                // TurnOnPlacedFuelLight restarts the block's particle effect.
                var particles = bed.transform.GetComponentsInChildren<ParticleSystem>(true);
                if (particles != null)
                {
                    for (var i = 0; i < particles.Length; i++)
                    {
                        if (particles[i] == null)
                        {
                            continue;
                        }

                        if (!particles[i].gameObject.activeSelf)
                        {
                            particles[i].gameObject.SetActive(true);
                        }
                    }
                }

                SetBlockAudioPlayersEnabled(bed.transform, true);
            }
        }

        /// <summary>
        /// Only writes enabled where it differs, inactive children included.
        /// </summary>
        private static void SetBlockAudioPlayersEnabled(Transform root, bool enabled)
        {
            var audioPlayers = root.GetComponentsInChildren<AudioPlayer>(true);
            if (audioPlayers == null)
            {
                return;
            }

            for (var i = 0; i < audioPlayers.Length; i++)
            {
                if (audioPlayers[i] != null && audioPlayers[i].enabled != enabled)
                {
                    audioPlayers[i].enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Turns the LOD off on every layer it drives: switch state, light intensity and range,
        /// emissive colour, lit root object, audio and its volume, and finally the component
        /// itself.
        /// </summary>
        internal static void SetLightLodOff(LightLOD lod)
        {
            if (lod == null)
            {
                return;
            }

            lod.bSwitchedOn = false;
            lod.SwitchOnOff(false, true);

            var light = lod.GetLight();
            if (light != null)
            {
                light.enabled = false;
                light.intensity = 0f;
                light.range = 0f;
            }

            lod.SetEmissiveColor(false);
            if (lod.LitRootObject != null)
            {
                lod.LitRootObject.SetActive(false);
            }

            if (lod.audioPlayer != null)
            {
                lod.audioPlayer.enabled = false;
            }

            lod.cyclingAudioHandle?.SetVolume(0f);
            // Disabling the component stops Unity calling its update methods, so it cannot switch
            // itself back on.
            lod.enabled = false;
        }

        /// <summary>
        /// Refuses cells that still count as empty and turns them off instead, so a stale on
        /// request cannot relight a depleted lantern.
        /// </summary>
        private static void SetLightLodOn(LightLOD lod)
        {
            if (lod == null)
            {
                return;
            }

            if (IsEmptyDarkLanternCellCandidate(lod))
            {
                SetLightLodOff(lod);
                return;
            }

            lod.enabled = true;
            lod.bSwitchedOn = true;
            lod.SwitchOnOff(true, true);

            if (lod.LitRootObject != null)
            {
                lod.LitRootObject.SetActive(true);
            }

            var lightComp = lod.GetLight();
            // Only the enabled flag is set back; intensity and range are not written here.
            if (lightComp != null)
            {
                lightComp.enabled = true;
            }

            if (lod.audioPlayer != null)
            {
                lod.audioPlayer.enabled = true;
            }

            lod.SetEmissiveColor(true);
            TryApplyWarmPlayerTorchLightTint(lod);
        }

        /// <summary>
        /// Sets the warm flame colour on switched-on LODs of blocks carrying the tint flag, except
        /// where the cell still counts as empty.
        /// </summary>
        internal static void TryApplyWarmPlayerTorchLightTint(LightLOD lod)
        {
            if (lod == null || !lod.bSwitchedOn)
            {
                return;
            }

            BlockValue bv;
            if (lod.bed != null)
            {
                bv = lod.bed.blockValue;
            }
            else
            {
                var world = GameManager.Instance?.World;
                if (world == null)
                {
                    return;
                }

                // Without a bed, the block is looked up from the LOD's transform position plus
                // Origin.position, converted to a block position.
                bv = world.GetBlock(World.worldToBlockPos(lod.transform.position + Origin.position));
            }

            if (!IsPlayerFlameTintBlock(bv))
            {
                return;
            }

            if (IsEmptyDarkLanternCellCandidate(lod))
            {
                return;
            }

            var light = lod.GetLight();
            if (light == null)
            {
                return;
            }

            light.color = LightDurabilityConstants.WarmFlameLightColor;
        }

        /// <summary>
        /// Only switch-on requests can be blocked; switch-off requests always pass.
        /// </summary>
        internal static bool ShouldBlockLightLodSwitchOn(LightLOD lod, bool on)
        {
            return on && lod != null && IsEmptyDarkLanternCellCandidate(lod);
        }

        /// <summary>
        /// Limited to blocks that support refuelling, and true only while the tile entity reports
        /// them depleted.
        /// </summary>
        internal static bool ShouldBlockParticleCheck(Vector3i blockPos, BlockValue blockValue)
        {
            if (blockValue.isair || blockValue.Block == null)
            {
                return false;
            }

            if (!FuelPlacedSyncIdentifiers.BlockNameSupportsPlacedRefuel(blockValue.Block?.GetBlockName()))
            {
                return false;
            }

            return MustStayDarkAt(blockPos, blockValue);
        }

        /// <summary>
        /// A tile entity takes precedence: its values are read, the cell's dark mark and any stash
        /// there are dropped, and the tile entity is removed; only without one is the stash taken
        /// and consumed.
        /// </summary>
        internal static bool TryConsumeWearForPosition(Vector3i position, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            wearFraction = 0f;
            maxUseTimes = 0;
            placedQuality = 0;

            var te = GetTe(position);
            if (te != null)
            {
                // Taken as stored, so this can be 0, unlike the stash, which never holds 0.
                maxUseTimes = te.MaxUseTimes;
                placedQuality = te.PlacedQuality > 0 ? te.PlacedQuality : 1;
                wearFraction = ComputeWearFraction(te);
                MarkEmptyDarkCell(position, empty: false);
                _pickupStash.Remove(position);
                RemoveTeAt(position);
                return true;
            }

            return TryTakeStash(position, consume: true, out wearFraction, out maxUseTimes, out placedQuality);
        }

        /// <summary>
        /// Same lookup order as TryConsumeWearForPosition, but nothing is removed, so the same wear
        /// can still be consumed afterwards.
        /// </summary>
        private static bool TryPeekWearAtPosition(Vector3i position, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            wearFraction = 0f;
            maxUseTimes = 0;
            placedQuality = 0;

            var te = GetTe(position);
            if (te != null)
            {
                maxUseTimes = te.MaxUseTimes;
                placedQuality = te.PlacedQuality > 0 ? te.PlacedQuality : 1;
                wearFraction = ComputeWearFraction(te);
                return true;
            }

            return TryTakeStash(position, consume: false, out wearFraction, out maxUseTimes, out placedQuality);
        }

        internal static bool TryPeekWearAtWorldPos(Vector3i position, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            return TryPeekWearAtPosition(position, out wearFraction, out maxUseTimes, out placedQuality);
        }

        /// <summary>
        /// Tries the cell first and the multiblock parent only when the cell yields nothing.
        /// </summary>
        internal static bool TryPeekWearForPlacedFuelBlock(Vector3i blockPos, BlockValue blockValue, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            if (TryPeekWearAtPosition(blockPos, out wearFraction, out maxUseTimes, out placedQuality))
            {
                return true;
            }

            if (blockValue.Block != null
                && blockValue.Block.isMultiBlock
                && blockValue.ischild
                && TryPeekWearAtPosition(blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue), out wearFraction, out maxUseTimes, out placedQuality))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same order as the peek: a child cell falls back to its parent, and whatever is found
        /// there is removed.
        /// </summary>
        internal static bool TryConsumeWearForPlacedFuelBlock(Vector3i blockPos, BlockValue blockValue, out float wearFraction, out int maxUseTimes, out int placedQuality)
        {
            if (TryConsumeWearForPosition(blockPos, out wearFraction, out maxUseTimes, out placedQuality))
            {
                return true;
            }

            if (blockValue.Block != null
                && blockValue.Block.isMultiBlock
                && blockValue.ischild
                && TryConsumeWearForPosition(blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue), out wearFraction, out maxUseTimes, out placedQuality))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Drops the dark mark and the tile entity at one cell; any pickup stash there is left
        /// alone.
        /// </summary>
        internal static void ForgetPlacedBlockAt(Vector3i position)
        {
            MarkEmptyDarkCell(position, empty: false);
            RemoveTeAt(position);
        }

        private static void RemoveTeAt(Vector3i position)
        {
            var world = GameManager.Instance?.World;
            if (world == null)
            {
                return;
            }

            var chunk = world.GetChunkFromWorldPos(position) as Chunk;
            if (chunk == null)
            {
                return;
            }

            // Only a tile entity of type TileEntityPlacedFuelLight is removed, addressed by its
            // chunk-local position.
            chunk.RemoveTileEntityAt<TileEntityPlacedFuelLight>(world, World.toBlock(position));
        }

        /// <summary>
        /// Forgets both the given cell and, for a multiblock child, its parent anchor.
        /// </summary>
        internal static void ForgetPlacedFuelBlockAtWorldPos(Vector3i blockPos, BlockValue blockValue)
        {
            ForgetPlacedBlockAt(blockPos);
            if (blockValue.Block != null
                && blockValue.Block.isMultiBlock
                && blockValue.ischild)
            {
                ForgetPlacedBlockAt(blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue));
            }
        }
    }
}
