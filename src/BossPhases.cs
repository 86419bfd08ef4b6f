using System;
using System.Collections.Generic;

namespace MinePortal
{
    /// <summary>
    /// The outcome of one <see cref="BossPhases.Step"/>: the deepest phase seen, whether any chain
    /// member is alive, whether to raise the final one, whether the round is cleared, and which
    /// member to spawn next (-1 = none) at what level.
    /// </summary>
    internal sealed class PhaseStep
    {
        public int Seen;
        public bool AnyAlive;
        public bool RaiseFinal;
        public bool Cleared;
        public int SpawnNext = -1;
        public int SpawnLevel;
    }

    /// <summary>
    /// Pure logic for the multi-boss dungeon run: the effective phase chain and the
    /// round-rule state machine. Unity-free so the rules are unit-testable.
    /// </summary>
    internal static class BossPhases
    {
        /// <summary>
        /// The round's boss chain: the first boss, then its successors (<paramref name="successors"/>)
        /// in order, de-duplicated. Empty or unset for a single-boss round.
        /// </summary>
        public static string[] Parse(string boss, string successors)
        {
            // Successors are parsed first because without any the round has a single boss and the
            // chain stays empty even when a boss is set.
            List<string> chain = new List<string>();
            AddParts(chain, successors);
            if (chain.Count == 0)
                return new string[0];
            List<string> all = new List<string>();
            AddParts(all, boss);
            // A successor equal to the boss or to an earlier successor is dropped, e.g. boss "A"
            // with "B, A, C" gives [A, B, C].
            foreach (string p in chain)
                if (!all.Contains(p))
                    all.Add(p);
            return all.ToArray();
        }

        private static void AddParts(List<string> list, string csv)
        {
            if (csv == null)
                return;
            foreach (string part in csv.Split(','))
            {
                string p = part.Trim();
                // Empty pieces and repeats are skipped, compared ordinally and case-sensitively.
                if (p.Length > 0 && !list.Contains(p))
                    list.Add(p);
            }
        }

        /// <summary>Index of <paramref name="prefab"/> in <paramref name="chain"/>, or -1.</summary>
        public static int IndexOf(string[] chain, string prefab)
        {
            if (chain == null || prefab == null)
                return -1;
            for (int i = 0; i < chain.Length; i++)
                if (string.Equals(chain[i], prefab, StringComparison.Ordinal))
                    return i;
            return -1;
        }

        /// <summary>
        /// One round-rule evaluation. Returns the new progress markers and whether to
        /// spawn a next boss: the next chain member at level 1, or the round's final boss
        /// at its original level once the rest of the chain is cleared.
        /// </summary>
        public static PhaseStep Step(string[] chain, int seen,
            IEnumerable<KeyValuePair<string, int>> alive, int finalLevel,
            float noPhaseSeconds, float gapSeconds, bool ready)
        {
            PhaseStep r = new PhaseStep { Seen = seen };
            if (chain == null || chain.Length == 0)
                return r;
            int finalIdx = chain.Length - 1;
            int deepest = -1;
            bool finalLeveled = false;
            // Alive members are counted before the ready check, so AnyAlive is reported even when
            // no progress is made.
            if (alive != null)
            {
                foreach (KeyValuePair<string, int> e in alive)
                {
                    int idx = IndexOf(chain, e.Key);
                    if (idx < 0)
                        continue;
                    r.AnyAlive = true;
                    if (idx > deepest)
                        deepest = idx;
                    // Only the final member alive below finalLevel asks for a raise.
                    if (idx == finalIdx && e.Value < finalLevel)
                        finalLeveled = true;
                }
            }

            // Until ready, Seen stays as passed in, and RaiseFinal, Cleared and SpawnNext stay
            // unset.
            if (!ready)
                return r;

            // Seen only moves forward, to the deepest chain member seen alive.
            if (deepest > r.Seen)
                r.Seen = deepest;
            r.RaiseFinal = finalLeveled;
            if (!r.AnyAlive)
            {
                // A cleared round needs the final member seen and nothing from the chain alive.
                if (r.Seen == finalIdx)
                    r.Cleared = true;
                else if (r.Seen >= 0 && noPhaseSeconds >= gapSeconds)
                {
                    r.SpawnNext = r.Seen + 1;
                    // For chain [A, B, C] with Seen 0, B spawns at level 1; with Seen 1, C spawns
                    // at finalLevel.
                    r.SpawnLevel = r.SpawnNext == finalIdx ? finalLevel : 1;
                }
            }
            return r;
        }

        /// <summary>
        /// Whether a prefab's star level stays below the configured one. Boss chain
        /// members and NoStarPrefabs patterns are never leveled.
        /// </summary>
        public static bool KeepsLevel(string prefab, string[] chain, string noStarPrefabs)
        {
            // A missing name never keeps its level.
            if (string.IsNullOrEmpty(prefab))
                return false;
            if (IndexOf(chain, prefab) >= 0)
                return true;
            return MatchesAny(prefab, noStarPrefabs);
        }

        /// <summary>
        /// Comma-separated patterns: exact prefab name, or a name ending with * for a
        /// prefix match (e.g. Skeleton_* catches every skeleton variant).
        /// </summary>
        public static bool MatchesAny(string prefab, string patterns)
        {
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(patterns))
                return false;
            string[] parts = patterns.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length == 0)
                    continue;
                // A lone "*" has an empty prefix and so matches every prefab.
                if (p[p.Length - 1] == '*')
                {
                    if (prefab.StartsWith(p.Substring(0, p.Length - 1), StringComparison.Ordinal))
                        return true;
                }
                else if (string.Equals(prefab, p, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
    }
}
