/*
 * Keeps the fuel state of one placed light: seconds of burn left, the full burn length they are
 * measured against, quality and a depleted flag, all carried through read and write. Placing or
 * refuelling sets this state through InitFromWear, which turns the item's wear into seconds. Each
 * UpdateTick measures the game ticks since LastTickTime, burns that many seconds off and, once
 * nothing is left, marks the light depleted and hands its position to PlacedLightBlockTracker.
 * WearFraction turns the state back into a 0 to 1 wear value, used for percent tracking and the
 * look prompt.
 */
using UnityEngine;

namespace ItemWearSystem
{
    /// <summary>
    /// Tile entity for fuel- or battery-powered light sources placed as blocks, whose fuel is part of persistent game data.
    /// </summary>
    public sealed class TileEntityPlacedFuelLight : TileEntity
    {
        /// <summary>
        /// Persistent writes put this ahead of the fields; read skips the trailing boolean only for
        /// version 1 data, which lacks it.
        /// </summary>
        private const ushort LocalVersion = 2;

        /// <summary>
        /// Cast to TileEntityType to tag this class in stored data; the InstantiateFromRead prefix
        /// matches the same value to construct it.
        /// </summary>
        public const byte TypeId = 91;

        /// <summary>Remaining burn time in seconds.</summary>
        public float RemainingSeconds;

        /// <summary>
        /// Seconds a full load lasts. WearFraction divides by it, so InitFromWear and read keep it
        /// above zero.
        /// </summary>
        public float FullBurnDuration = 1f;
        public int MaxUseTimes = 600;

        /// <summary>
        /// InitFromWear stores 1 to 6; read clamps loaded values to 0 to 6.
        /// </summary>
        public int PlacedQuality;

        public bool BatteryDepleted;

        /// <summary>
        /// Game tick of the last burn step. Zero means there is no reference yet, and the next tick
        /// then burns nothing.
        /// </summary>
        public ulong LastTickTime;

        /// <summary>
        /// Whole percent last pushed through setModified. The starting value of -1 makes the first
        /// burn step always push. Clone and CopyFrom do not copy it.
        /// </summary>
        private int lastSyncedPercent = -1;

        public TileEntityPlacedFuelLight(Chunk chunk)
            : base(chunk)
        {
        }

        public override TileEntityType GetTileEntityType()
        {
            return (TileEntityType)TypeId;
        }

        public override bool IsActive(World world)
        {
            return !BatteryDepleted && RemainingSeconds > 0f;
        }

        public override TileEntity Clone()
        {
            return new TileEntityPlacedFuelLight(chunk)
            {
                localChunkPos = localChunkPos,
                RemainingSeconds = RemainingSeconds,
                FullBurnDuration = FullBurnDuration,
                MaxUseTimes = MaxUseTimes,
                PlacedQuality = PlacedQuality,
                BatteryDepleted = BatteryDepleted,
                LastTickTime = LastTickTime
            };
        }

        public override void CopyFrom(TileEntity other)
        {
            TileEntityPlacedFuelLight o = other as TileEntityPlacedFuelLight;
            // A tile entity of any other type leaves this one unchanged.
            if (o == null)
            {
                return;
            }
            localChunkPos = o.localChunkPos;
            RemainingSeconds = o.RemainingSeconds;
            FullBurnDuration = o.FullBurnDuration;
            MaxUseTimes = o.MaxUseTimes;
            PlacedQuality = o.PlacedQuality;
            BatteryDepleted = o.BatteryDepleted;
            LastTickTime = o.LastTickTime;
        }

        /// <summary>0 = new, 1 = fully worn (depleted).</summary>
        public float WearFraction
        {
            get
            {
                if (BatteryDepleted)
                {
                    return 1f;
                }
                // A zero duration and an empty tank both read as fully worn, which also avoids
                // dividing by zero.
                if (FullBurnDuration <= 0f || RemainingSeconds <= 0f)
                {
                    return 1f;
                }
                // Example: 1.5 of 6 seconds left gives 1 - 0.25 = 0.75.
                return Mathf.Clamp01(1f - (RemainingSeconds / FullBurnDuration));
            }
        }

        /// <summary>
        /// Initialize from vanilla item <c>Wear</c> on placement (0 = new, 1 = fully worn).
        /// </summary>
        public void InitFromWear(float wearFraction, int maxUseTimes, float drainPerTick, float drainIntervalSeconds, int placedQuality)
        {
            // Non-positive inputs fall back to 600 uses, a drain of 100 per step and one-second
            // steps.
            float maxUse = maxUseTimes > 0 ? maxUseTimes : 600f;
            float drain = drainPerTick > 0f ? drainPerTick : FuelPlacedSyncIdentifiers.PlacedDefaultDrainPerTick;
            float sec = drainIntervalSeconds > 0f ? drainIntervalSeconds : 1f;
            // Full duration = UseTimes / drain * seconds.
            float fullDuration = (maxUse / drain) * sec;
            // With the defaults this is 600 / 100 * 1 = 6 seconds. The guard keeps the divisor
            // used by WearFraction positive.
            if (fullDuration <= 0f)
            {
                fullDuration = 1f;
            }

            FullBurnDuration = fullDuration;
            MaxUseTimes = maxUseTimes > 0 ? maxUseTimes : 600;
            PlacedQuality = placedQuality > 0 ? Mathf.Clamp(placedQuality, 1, 6) : 1;

            // Wear within 0.0001 of 1 counts as empty, so float rounding on a spent item cannot
            // leave a sliver of burn time.
            bool depleted = wearFraction >= 0.9999f;
            // Example: wear 0.25 on a 6-second duration leaves 4.5 seconds.
            float remaining = fullDuration * Mathf.Clamp01(1f - wearFraction);
            if (depleted)
            {
                remaining = 0f;
            }
            else if (remaining <= 0f)
            {
                // A light that is not depleted always gets a small positive remainder, so the next
                // tick does not treat it as empty.
                remaining = 0.05f;
            }

            RemainingSeconds = remaining;
            BatteryDepleted = depleted;
            // Restarting the tick reference here means time before placement or refuelling is
            // never burned.
            LastTickTime = GameTimer.Instance != null ? GameTimer.Instance.ticks : 0UL;
            setModified();
        }

        public void SetRemainingFraction(float fraction)
        {
            // Scales the stored full duration. A fraction of 0 or below marks the light depleted.
            // LastTickTime is not touched.
            RemainingSeconds = FullBurnDuration * Mathf.Clamp01(fraction);
            BatteryDepleted = RemainingSeconds <= 0f;
            setModified();
        }

        public void RefuelFromWear(float wearFraction, int maxUseTimes, float drainPerTick, float drainIntervalSeconds, int placedQuality)
        {
            // Clamping keeps wear above 1 away from InitFromWear. Refuelling resets the whole
            // state, including quality and the tick reference.
            InitFromWear(Mathf.Clamp01(wearFraction), maxUseTimes, drainPerTick, drainIntervalSeconds, placedQuality);
        }

        public override void OnLoad()
        {
            base.OnLoad();
            // With no saved tick, counting starts now. With a saved tick, the first tick after
            // load burns all the time the timer advanced since it was saved.
            if (LastTickTime == 0UL && GameTimer.Instance != null)
            {
                LastTickTime = GameTimer.Instance.ticks;
            }
            // RebuildTileEntities often calls OnLoad before the block sits at m_blocks[pos] off-thread; the main-thread
            // BlockLoaded path is OnBlockLoaded (postfix) + server watch-tick backfill.
            if (BatteryDepleted || RemainingSeconds <= 0f)
            {
                PlacedLightBlockTracker.OnTeLoadedEmpty(this);
            }
        }

        public override void UpdateTick(World world)
        {
            base.UpdateTick(world);
            // Elapsed time needs the game timer; this return happens before LastTickTime moves.
            if (world == null || GameTimer.Instance == null)
            {
                return;
            }

            ulong now = GameTimer.Instance.ticks;
            // Converts the tick difference to seconds at 20 ticks per second, so 100 ticks burn 5
            // seconds. The subtraction is done in whole ticks, signed, before the conversion.
            float elapsed = LastTickTime > 0UL ? ((long)now - (long)LastTickTime) / 20f : 0f;
            // The reference moves forward even when the steps below return early, so those ticks
            // are never burned later.
            LastTickTime = now;

            Vector3i pos = ToWorldPos();
            BlockValue here = world.GetBlock(pos);
            // Burning happens only while the block at this position is one the tracker counts as a
            // placed fuel light.
            if (!PlacedLightBlockTracker.IsPlacedFuelLightBlock(here))
            {
                return;
            }

            // Already empty: the flag and the seconds are made to agree, and the tracker is told
            // again on every such tick.
            if (BatteryDepleted || RemainingSeconds <= 0f)
            {
                if (!BatteryDepleted)
                {
                    BatteryDepleted = true;
                    RemainingSeconds = 0f;
                    setModified();
                }
                PlacedLightBlockTracker.OnTeBecameEmpty(world, pos, here);
                return;
            }

            // Zero elapsed happens on the first tick that has no reference.
            if (elapsed <= 0f)
            {
                return;
            }

            // Example: 4.5 seconds left minus 5 elapsed drops below zero and falls through to
            // depletion.
            RemainingSeconds -= elapsed;
            if (RemainingSeconds > 0f)
            {
                MarkBurnProgress();
                return;
            }

            RemainingSeconds = 0f;
            BatteryDepleted = true;
            setModified();
            PlacedLightBlockTracker.OnTeBecameEmpty(world, pos, here);
        }

        private void MarkBurnProgress()
        {
            // The ceiling keeps any fraction of a percent counted upward; 0.742 remaining gives
            // 75.
            int percent = Mathf.CeilToInt((1f - WearFraction) * 100f);
            if (percent == lastSyncedPercent)
            {
                // When the percent is unchanged, only the chunk is marked modified; setModified
                // runs only when the whole percent changes.
                SetChunkModified();
                return;
            }

            lastSyncedPercent = percent;
            setModified();
        }

        public override void read(PooledBinaryReader br, StreamModeRead streamMode)
        {
            base.read(br, streamMode);
            ushort version = 1;
            // A version number is present only in persistent data that uses local versioning; all
            // other data is read as version 1.
            if (streamMode == StreamModeRead.Persistency && UseLocalVersioning())
            {
                version = br.ReadUInt16();
            }

            RemainingSeconds = br.ReadSingle();
            FullBurnDuration = br.ReadSingle();
            MaxUseTimes = br.ReadInt32();
            PlacedQuality = br.ReadInt32();
            BatteryDepleted = br.ReadBoolean();
            ulong savedTick = br.ReadUInt64();
            // Data from a client never moves LastTickTime, so the receiving side keeps its own
            // tick reference. The value is still read to keep the stream aligned.
            if (streamMode != StreamModeRead.FromClient)
            {
                LastTickTime = savedTick;
            }

            // The trailing boolean is read and discarded; only persistent version 1 data lacks it.
            if (streamMode != StreamModeRead.Persistency || !UseLocalVersioning() || version >= 2)
            {
                br.ReadBoolean();
            }

            // Out-of-range stored values are pulled back to the same defaults InitFromWear uses.
            if (FullBurnDuration <= 0f)
            {
                FullBurnDuration = 1f;
            }

            if (MaxUseTimes <= 0)
            {
                MaxUseTimes = 600;
            }

            if (PlacedQuality < 0)
            {
                PlacedQuality = 0;
            }
            else if (PlacedQuality > 6)
            {
                PlacedQuality = 6;
            }
        }

        public override void write(PooledBinaryWriter bw, StreamModeWrite streamMode)
        {
            base.write(bw, streamMode);
            // Only persistent writes begin with the version number, matching the layout read
            // expects.
            if (streamMode == StreamModeWrite.Persistency)
            {
                bw.Write(LocalVersion);
            }

            bw.Write(RemainingSeconds);
            bw.Write(FullBurnDuration);
            bw.Write(MaxUseTimes);
            bw.Write(PlacedQuality);
            bw.Write(BatteryDepleted);
            bw.Write(LastTickTime);
            // Placeholder boolean that fills the version-2 slot read consumes.
            bw.Write(false);
        }
    }
}
