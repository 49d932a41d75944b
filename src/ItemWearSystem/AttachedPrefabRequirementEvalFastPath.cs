/*
 * Generation counter for the requirement checks of prefabs attached to a held item. Those checks
 * read the held-light cvars, so the held-light tick bumps the generation whenever it resets those
 * cvars: on a change of held item, when the player stops holding a light, and when all runtime
 * caches are cleared. No requirement result is cached in this assembly, so a bump has nothing
 * else to drop.
 */
namespace ItemWearSystem
{
    /// <summary>
    /// Generation of the attached-prefab requirement checks.
    /// </summary>
    internal static class AttachedPrefabRequirementEvalFastPath
    {
        /// <summary>Raised by every bump; wraps around instead of overflowing.</summary>
        private static int _generation;

        /// <summary>
        /// Starts a new generation, so the next check is evaluated against the cvars as they are
        /// now.
        /// </summary>
        internal static void BumpGenerationAndClear()
        {
            unchecked
            {
                _generation++;
            }
        }
    }
}
