/*
 * Generation counter and result cache for the requirement checks of prefabs attached to a held
 * item. Those checks read the held-light cvars, so the held-light tick bumps the generation and
 * drops every cached result whenever it resets those cvars: on a change of held item, when the
 * player stops holding a light, and when all runtime caches are cleared.
 */
using System.Collections.Generic;

namespace ItemWearSystem
{
    /// <summary>
    /// Cached attached-prefab requirement results, valid for one generation.
    /// </summary>
    internal static class AttachedPrefabRequirementEvalFastPath
    {
        /// <summary>Raised by every bump; wraps around instead of overflowing.</summary>
        private static int _generation;

        /// <summary>
        /// Requirement results of the current generation, keyed by requirement hash.
        /// </summary>
        private static readonly Dictionary<int, bool> ResultsByRequirement = new Dictionary<int, bool>();

        /// <summary>
        /// Starts a new generation and forgets every cached result, so the next check is evaluated
        /// against the cvars as they are now.
        /// </summary>
        internal static void BumpGenerationAndClear()
        {
            unchecked
            {
                _generation++;
            }

            ResultsByRequirement.Clear();
        }
    }
}
