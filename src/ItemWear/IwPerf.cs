/*
 * Measures the CPU time, call counts and approximate garbage of the mod's own hook methods over a
 * few seconds of play, then prints a report. The command calls Run, which starts the Measure
 * coroutine. Measure calls WrapAll to put TimeStart and TimeEnd around every patch method the mod
 * owns, plus a fixed list of inner methods, under a separate Harmony id so that all timers come
 * off together. TimeStart and TimeEnd add into per-hook frame totals, and the coroutine calls
 * EndFrame once per frame to fold those totals into sums, worsts and spike counts. All counters
 * are static and shared, Measure resets them at its start, and only one measurement runs at a
 * time.
 */
using HarmonyLib;
using UnityEngine;
using ItemWearSystem;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;

namespace ItemWear
{
    /// <summary>
    /// Times and counts the ItemWear hooks for a while and reports their cost per frame.
    /// </summary>
    public static class IwPerf
    {
        /// <summary>
        /// Per-call state that Harmony carries from TimeStart to TimeEnd. A Time of zero means the
        /// call was not timed. Outer marks a call made while no other timed hook was running, so
        /// only such calls go into the frame total.
        /// </summary>
        public struct Mark
        {
            internal long Time; internal long Memory; internal bool Outer;
        }

        /// <summary>
        /// Totals for one wrapped method. FrameMs collects the current frame, and EndFrame folds it
        /// into SumMs, WorstMs and Spikes. Inner marks entries that come from InnerParts, which are
        /// reported in a separate list.
        /// </summary>
        private sealed class Hook
        {
            internal string Name;
            internal bool Inner;
            internal bool TrackAlloc;
            internal double FrameMs;
            internal double SumMs;
            internal double WorstMs;
            internal long Calls;
            internal long Alloc;
            internal int Spikes;
        }

        private const string ItemWearHarmonyId = "com.rensavex.itemwear";
        private const string PerfHarmonyId = "com.rensavex.itemwear.perf";
        // a frame with more hook time than this counts as a spike
        private const double SpikeMs = 0.5;

        /// <summary>
        /// Methods called from within the hooks, which are timed as well. A name that no longer
        /// resolves, or that resolves to several overloads, is counted as failed and does not stop
        /// the run.
        /// </summary>
        private static readonly (Type Type, string Name)[] InnerParts = new[]
        {
            (typeof(HandheldLightDurabilityPatch), "RunDurabilityTick"),
            (typeof(HandheldLightDurabilityPatch), "RunHelmetLightDurabilityTick"),
            (typeof(HandheldLightDurabilityPatch), "EnsureLightDrainCvar"),
            (typeof(HandheldLightDurabilityPatch), "CollectAllHeldLightTargets"),
            (typeof(HandheldLightDurabilityPatch), "RunSingleHeldTargetTick"),
            (typeof(HandheldLightDurabilityPatch), "IsHeldLightOnForDrain"),
            (typeof(HandheldLightDurabilityPatch), "ApplyDurabilityDrain"),
            (typeof(HandheldLightDurabilityPatch), "CommitHoldingStack"),
            (typeof(HandheldLightDurabilityPatch), "CommitHoldingStackLight"),
            (typeof(Inventory), "CallOnToolbeltChangedInternal"),
            (typeof(HandheldLightDurabilityPatch), "TryConsumeFuelAndRefill"),
            (typeof(HandheldLightDurabilityPatch), "EnforceEmptyHandLightVisuals"),
            (typeof(HandheldLightDurabilityPatch), "EnsureHandheldFlameRigVisualsEnabled"),
            (typeof(HandheldLightDurabilityPatch), "EnsureHandheldFlashlightVisualsEnabled"),
            (typeof(HandheldLightDurabilityPatch), "MaintainHeldCandleVisualsWhenCharged"),
            (typeof(HandheldLightDurabilityPatch), "ApplyWatchBatteryVisualsForHeldRoot"),
            (typeof(PlacedLightBlockTracker), "TickPlacedLights"),
            (typeof(HandheldLightDurabilityPatch), "ProcessPendingCandleHeldAttachmentRefresh"),
            (typeof(PlacedFuelLightLookPrompt), "TickRefresh"),
        };

        /// <summary>
        /// Keyed by the wrapped method, which is what Harmony passes in as __originalMethod, so
        /// TimeStart and TimeEnd find their entry without a name lookup.
        /// </summary>
        private static readonly Dictionary<MethodBase, Hook> Hooks = new Dictionary<MethodBase, Hook>();
        private static bool timing;
        private static bool running;
        private static int mainThread;
        /// <summary>
        /// Nesting level of timed calls on the main thread; it is reset every frame.
        /// </summary>
        private static int depth;
        /// <summary>
        /// Incremented with Interlocked because other threads write it.
        /// </summary>
        private static long offThreadCalls;
        private static double totalFrame;
        private static double totalSum;
        private static double totalWorst;
        /// <summary>
        /// Cost of one Stopwatch.GetTimestamp call in ms, subtracted from every timed call.
        /// </summary>
        private static double timerCostMs;
        private static int timedFrames;
        private static int totalSpikes;

        /// <summary>
        /// Harmony prefix placed on every wrapped method. A call outside a timing frame, or on a
        /// thread other than the one Measure ran on, leaves Time at zero so that TimeEnd ignores
        /// it; off-thread calls are only counted. The timestamp is taken last so that the
        /// dictionary lookup and the memory read are not charged to the method.
        /// </summary>
        private static void TimeStart(MethodBase __originalMethod, out Mark __state)
        {
            __state = default(Mark);
            if (!timing)
            {
                return;
            }
            if (Thread.CurrentThread.ManagedThreadId != mainThread)
            {
                Interlocked.Increment(ref offThreadCalls);
                return;
            }
            if (Hooks.TryGetValue(__originalMethod, out Hook h) && h.TrackAlloc)
            {
                __state.Memory = GC.GetTotalMemory(false);
            }
            __state.Outer = depth == 0;
            depth++;
            __state.Time = Stopwatch.GetTimestamp();
        }

        private static void TimeEnd(MethodBase __originalMethod, Mark __state)
        {
            if (__state.Time == 0L)
            {
                return;
            }
            long end = Stopwatch.GetTimestamp();
            depth--;
            if (Hooks.TryGetValue(__originalMethod, out Hook h))
            {
                // Converts ticks to milliseconds, subtracts the timer's own cost and clamps at
                // zero. With a 10,000,000 Hz stopwatch, 3,000 ticks give 0.3 ms, and a call
                // shorter than the timer cost counts as 0.
                double ms = (end - __state.Time) * 1000.0 / Stopwatch.Frequency - timerCostMs;
                if (ms < 0.0)
                {
                    ms = 0.0;
                }
                h.FrameMs += ms;
                h.Calls++;
                // Only outermost calls go into the frame total, because a nested hook's time is
                // already inside its caller's time.
                if (__state.Outer)
                {
                    totalFrame += ms;
                }
                if (h.TrackAlloc)
                {
                    // The heap can shrink if a collection runs during the call, so only growth is
                    // counted, and the figure is approximate.
                    long spent = GC.GetTotalMemory(false) - __state.Memory;
                    if (spent > 0L)
                    {
                        h.Alloc += spent;
                    }
                }
            }
        }

        /// <summary>
        /// Measure calls this once per frame after its yield, so every hook call of that frame has
        /// already been added.
        /// </summary>
        private static void EndFrame()
        {
            timedFrames++;
            // Resetting depth stops a call whose TimeEnd never ran from leaving depth above zero.
            // Otherwise no later call would count as outermost, and the frame total would stay at
            // zero.
            depth = 0;
            foreach (Hook h in Hooks.Values)
            {
                h.SumMs += h.FrameMs;
                if (h.FrameMs > h.WorstMs)
                {
                    h.WorstMs = h.FrameMs;
                }
                if (h.FrameMs > SpikeMs)
                {
                    h.Spikes++;
                }
                h.FrameMs = 0.0;
            }
            totalSum += totalFrame;
            if (totalFrame > totalWorst)
            {
                totalWorst = totalFrame;
            }
            if (totalFrame > SpikeMs)
            {
                totalSpikes++;
            }
            totalFrame = 0.0;
        }

        // the stopwatch calls put inside every hook are charged to the hook,
        // so their own cost per call is measured here and taken off
        private static double MeasureTimerCost()
        {
            long begin = Stopwatch.GetTimestamp();
            long keep = 0L;
            // Summing the timestamps keeps the loop's calls in use. The result is the average per
            // call: for example, 4 ms over 200,000 calls gives 0.00002 ms, or 20 ns.
            for (int i = 0; i < 200000; i++)
            {
                keep += Stopwatch.GetTimestamp();
            }
            long end = Stopwatch.GetTimestamp();
            return keep == 0L ? 0.0 : (end - begin) * 1000.0 / Stopwatch.Frequency / 200000.0;
        }

        /// <summary>
        /// Returns the number of methods wrapped. It counts in failed the inner parts that could
        /// not be found and any method Harmony refused to patch. It wraps the mod's patch methods
        /// themselves, not the game methods they patch, so each line of the report is one prefix,
        /// postfix or finalizer.
        /// </summary>
        private static int WrapAll(Harmony perf, out int failed)
        {
            Hooks.Clear();
            failed = 0;
            var found = new List<(MethodBase Method, string Name, bool Inner, bool Alloc)>();
            foreach (MethodBase m in Harmony.GetAllPatchedMethods())
            {
                Patches patches = Harmony.GetPatchInfo(m);
                if (patches == null)
                {
                    continue;
                }
                string stem = m.DeclaringType?.Name + "." + m.Name;
                // Patches on the player's update methods run every frame, so their garbage is
                // tracked as well; all other patches get only time and calls.
                bool perFrame = m.DeclaringType != null && typeof(EntityPlayer).IsAssignableFrom(m.DeclaringType)
                    && (m.Name == "Update" || m.Name == "LateUpdate" || m.Name == "OnUpdateLive");
                AddOwned(found, patches.Prefixes, stem + " prefix", perFrame);
                AddOwned(found, patches.Postfixes, stem + " postfix", perFrame);
                AddOwned(found, patches.Finalizers, stem + " finalizer", perFrame);
            }
            // the parts called inside the player update are timed too
            foreach ((Type type, string name) in InnerParts)
            {
                MethodInfo m = null;
                try
                {
                    m = AccessTools.Method(type, name);
                }
                catch (AmbiguousMatchException)
                {
                }
                if (m == null)
                {
                    failed++;
                    continue;
                }
                found.Add((m, name, true, true));
            }
            var timeStart = new HarmonyMethod(typeof(IwPerf), "TimeStart");
            var timeEnd = new HarmonyMethod(typeof(IwPerf), "TimeEnd");
            // A method already in Hooks is skipped. A patch method used on several targets is
            // therefore wrapped once and keeps the name of the first target found.
            foreach ((MethodBase method, string name, bool inner, bool perFrame) in found)
            {
                if (Hooks.ContainsKey(method))
                {
                    continue;
                }
                try
                {
                    perf.Patch(method, prefix: timeStart, postfix: timeEnd);
                    // The entry is added only after Patch succeeds, so Hooks holds just the
                    // methods that really carry the timers.
                    Hooks[method] = new Hook { Name = name, Inner = inner, TrackAlloc = perFrame };
                }
                catch (Exception)
                {
                    failed++;
                }
            }
            return Hooks.Count;
        }

        private static void AddOwned(List<(MethodBase, string, bool, bool)> into, IEnumerable<Patch> patches, string name, bool perFrame)
        {
            foreach (Patch p in patches)
            {
                // Only patches under the mod's own Harmony id are kept. MainMenuPatch is left out
                // because it only logs when the menu opens.
                if (p.owner != ItemWearHarmonyId || p.PatchMethod.DeclaringType == typeof(MainMenuPatch))
                {
                    continue;
                }
                into.Add((p.PatchMethod, name + " (" + p.PatchMethod.DeclaringType?.Name + ")", false, perFrame));
            }
        }

        /// <summary>
        /// Refuses to start a second measurement. Otherwise it runs Measure as a coroutine on the
        /// game manager, so Measure advances once per frame on the main thread.
        /// </summary>
        internal static void Run(float seconds)
        {
            if (running)
            {
                Out("iw_perf: already measuring");
                return;
            }
            GameManager.Instance.StartCoroutine(Measure(seconds, true));
        }

        /// <summary>
        /// Coroutine that resets the shared counters, wraps the hooks, times them for the given
        /// seconds and prints the report. The alone flag decides whether a tooltip is also shown to
        /// the player. The running check here also covers callers that start the coroutine
        /// directly.
        /// </summary>
        public static IEnumerator Measure(float seconds, bool alone)
        {
            if (running)
            {
                yield break;
            }
            running = true;
            // Captured here because the coroutine runs on the main thread, where the measured
            // hooks are expected to run.
            mainThread = Thread.CurrentThread.ManagedThreadId;
            depth = 0;
            offThreadCalls = 0L;
            totalWorst = totalSum = totalFrame = 0.0;
            timedFrames = totalSpikes = 0;
            timerCostMs = MeasureTimerCost();
            EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
            string holding = player?.inventory?.holdingItemStack?.itemValue?.ItemClass?.Name ?? "nothing";
            var perf = new Harmony(PerfHarmonyId);
            int wrapped = WrapAll(perf, out int failed);
            Out($"iw_perf: timing {wrapped} ItemWear hooks" + (failed > 0 ? $" ({failed} could not be wrapped)" : "")
                + $" for {seconds:0} s, holding {holding}. Stand still.");
            try
            {
                // let the patch settle before measuring
                float settleEnd = Time.realtimeSinceStartup + 1f;
                // A second of untimed frames comes first, so the work of applying the patches is
                // not counted.
                while (Time.realtimeSinceStartup < settleEnd)
                {
                    yield return null;
                }
                float end = Time.realtimeSinceStartup + seconds;
                while (Time.realtimeSinceStartup < end)
                {
                    // timing is set before each yield and EndFrame runs after it, so each pass of
                    // the loop measures exactly one frame.
                    timing = true;
                    yield return null;
                    EndFrame();
                }
            }
            finally
            {
                // The timers are taken off and running is cleared whenever the loop is left,
                // including when the iterator is disposed before it finishes.
                timing = false;
                perf.UnpatchAll(PerfHarmonyId);
                running = false;
            }
            // At least 1, so the averages cannot divide by zero.
            int frames = Mathf.Max(1, timedFrames);
            Out($"iw_perf: ItemWear on the CPU each frame: avg {totalSum / frames:0.0000} ms, worst {totalWorst:0.000} ms, "
                + $"{totalSpikes} of {timedFrames} frames over {SpikeMs} ms (holding {holding})");
            var list = new List<Hook>(Hooks.Values);
            // Sorted by total time, most expensive first.
            list.Sort((a, b) => b.SumMs.CompareTo(a.SumMs));
            foreach (Hook h in list)
            {
                if (h.Calls == 0L || h.Inner)
                {
                    continue;
                }
                Out($"  {h.Name}: avg {h.SumMs / frames:0.0000} ms, worst {h.WorstMs:0.000} ms, {h.Calls / (double)frames:0.#} calls/frame"
                    + (h.TrackAlloc ? $", ~{h.Alloc / (double)frames / 1024.0:0.00} KB garbage/frame" : "") + SpikeText(h));
            }
            Out("  parts of the player update (nested: a part's time is also in the one calling it):");
            foreach (Hook h in list)
            {
                if (!h.Inner || h.Calls <= 0L)
                {
                    continue;
                }
                Out($"    {h.Name}: avg {h.SumMs / frames:0.0000} ms, worst {h.WorstMs:0.000} ms, {h.Calls / (double)frames:0.##} calls/frame, "
                    + $"~{h.Alloc / (double)frames / 1024.0:0.00} KB garbage/frame{SpikeText(h)}");
            }
            // Counts the wrapped hooks that were never called; inner parts are left out of this
            // figure.
            int idle = 0;
            foreach (Hook h in list)
            {
                if (h.Calls == 0L && !h.Inner)
                {
                    idle++;
                }
            }
            Out($"  {idle} more hooks were not called in this time; {offThreadCalls} calls on other threads were not timed");
            // timerCostMs is in ms, so multiplying by 1,000,000 gives nanoseconds.
            Out($"  (times are with the stopwatch's own ~{timerCostMs * 1000000.0:0} ns per call taken off; garbage is approximate)");
            if (alone && player != null)
            {
                GameManager.ShowTooltip(player, $"iw_perf: ItemWear takes {totalSum / frames:0.000} ms per frame. Results in the console (F1)", (string[])null, "ui_challenge_complete");
            }
        }

        private static string SpikeText(Hook hook)
        {
            return hook.Spikes <= 0 ? "" : $", {hook.Spikes} frames over {SpikeMs} ms";
        }

        /// <summary>
        /// Writes each line both to the game console and to the Unity log.
        /// </summary>
        private static void Out(string s)
        {
            SdtdConsole.Instance.Output(s);
            UnityEngine.Debug.Log("[iw_perf] " + s);
        }
    }

    public class ConsoleCmdIwPerf : ConsoleCmdAbstract
    {
        public override bool IsExecuteOnClient
        {
            get { return true; }
        }

        public override string[] getCommands()
        {
            return new[] { "iw_perf" };
        }

        public override string getDescription()
        {
            return "ItemWear cost: iw_perf [seconds, default 5]. CPU per hook and calls per frame, garbage of the per-frame player update";
        }

        /// <summary>
        /// A missing or unparsable first argument keeps the 5-second default, and a parsed value is
        /// clamped to 2–60 s. The invariant culture makes a decimal point parse the same under
        /// every locale.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            float seconds = 5f;
            if (_params.Count > 0 && float.TryParse(_params[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
            {
                seconds = Mathf.Clamp(parsed, 2f, 60f);
            }
            IwPerf.Run(seconds);
        }
    }
}
