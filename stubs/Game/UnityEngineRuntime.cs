/*
 * Stand-in for the Unity engine, written only so the mod can be built and tested without the
 * game. It is not the real engine. This file holds what the engine's player loop would drive:
 * MonoBehaviour with its coroutines, the frame clock (Time), the log (Debug) and Random. Nothing
 * here runs by itself; the test host advances it one frame at a time through the stand-in-only
 * hooks Time.Advance and MonoBehaviour.StepCoroutines, and reads the log from Debug.Lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Base class for script components. It can run coroutines, which the host steps once a frame
    /// through <see cref="StepCoroutines"/>.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        private static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>
        /// Starts a coroutine owned by this behaviour. As in the engine, the routine runs at once up
        /// to its first yield; if it has not finished by then it is registered and resumes once per
        /// <see cref="StepCoroutines"/> call.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }

            var coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
            {
                lock (running)
                {
                    running.Add(coroutine);
                }
            }

            return coroutine;
        }

        /// <summary>
        /// Stand-in-only hook for the host's frame step: resumes every registered coroutine once.
        /// Any yielded value, null included, waits exactly one frame. Finished coroutines are
        /// removed. A coroutine whose owner has been destroyed, or whose game object is no longer
        /// active in the hierarchy, is stopped and its iterator disposed (which runs its finally
        /// blocks). Coroutines started during this call get their first resume on the next call.
        /// </summary>
        public static void StepCoroutines()
        {
            Coroutine[] snapshot;
            lock (running)
            {
                snapshot = running.ToArray();
            }

            foreach (Coroutine coroutine in snapshot)
            {
                bool keep = coroutine.OwnerCanRun ? coroutine.Step() : coroutine.Abandon();
                if (!keep)
                {
                    lock (running)
                    {
                        running.Remove(coroutine);
                    }
                }
            }
        }
    }

    /// <summary>Handle of a coroutine started with <see cref="MonoBehaviour.StartCoroutine"/>.</summary>
    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// False once the owner is destroyed or its game object is not active in the hierarchy.
        /// </summary>
        internal bool OwnerCanRun =>
            !owner.IsDestroyed && (owner.gameObject is null || owner.gameObject.activeInHierarchy);

        /// <summary>
        /// Resumes the routine once and returns whether it is still running. An exception ends the
        /// coroutine and is logged as an error, as the engine does.
        /// </summary>
        internal bool Step()
        {
            try
            {
                return routine.MoveNext();
            }
            catch (Exception ex)
            {
                Debug.LogError(ex.ToString());
                return false;
            }
        }

        /// <summary>Disposes the routine if it can be disposed; always returns false.</summary>
        internal bool Abandon()
        {
            if (routine is IDisposable disposable)
            {
                try
                {
                    disposable.Dispose();
                }
                catch (Exception ex)
                {
                    Debug.LogError(ex.ToString());
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The frame clock. All values are plain static state that only <see cref="Advance"/> changes,
    /// so a test sees exactly the time it stepped.
    /// </summary>
    public static class Time
    {
        private static double elapsed;
        private static double unscaledElapsed;

        /// <summary>Seconds since start-up; moves with <see cref="Advance"/> like the real clock would.</summary>
        public static float realtimeSinceStartup => (float)unscaledElapsed;

        /// <summary>Game time in seconds at the start of this frame.</summary>
        public static float time => (float)elapsed;

        /// <summary>Length of the last frame in seconds.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Length of the last frame in seconds, independent of any time scale.</summary>
        public static float unscaledDeltaTime { get; private set; }

        /// <summary>Number of frames stepped so far.</summary>
        public static int frameCount { get; private set; }

        /// <summary>
        /// Stand-in-only hook for the host's frame step: ends the current frame after
        /// <paramref name="seconds"/> and starts the next one, moving every value above.
        /// </summary>
        public static void Advance(float seconds)
        {
            if (float.IsNaN(seconds) || seconds < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds), "A frame cannot last a negative or NaN time.");
            }

            elapsed += seconds;
            unscaledElapsed += seconds;
            deltaTime = seconds;
            unscaledDeltaTime = seconds;
            frameCount++;
        }
    }

    /// <summary>
    /// The log. Every message goes to Console.Out and is also kept in <see cref="Lines"/>.
    /// </summary>
    public static class Debug
    {
        /// <summary>
        /// Stand-in-only: every line logged so far, in order. Warnings start with "Warning: " and
        /// errors with "Error: ". Tests may read or clear it; lock it when other threads log.
        /// </summary>
        public static List<string> Lines { get; } = new List<string>();

        public static void Log(object message)
        {
            Write(string.Empty, message);
        }

        public static void LogWarning(object message)
        {
            Write("Warning: ", message);
        }

        public static void LogError(object message)
        {
            Write("Error: ", message);
        }

        private static void Write(string prefix, object message)
        {
            string line = prefix + (message?.ToString() ?? "Null");
            lock (Lines)
            {
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }
    }

    /// <summary>Random numbers from a shared <see cref="System.Random"/>.</summary>
    public static class Random
    {
        private static readonly object gate = new object();
        private static System.Random generator = new System.Random();

        /// <summary>A random number from 0 to 1.</summary>
        public static float value
        {
            get
            {
                lock (gate)
                {
                    return (float)generator.NextDouble();
                }
            }
        }
    }
}
