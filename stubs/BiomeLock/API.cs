// Stand-in for the BiomeLock plug-in's public API: the progression keys this player holds.
using System.Collections.Generic;

namespace BiomeLockAPI
{
    public static class API
    {
        private static readonly HashSet<string> Keys = new(System.StringComparer.OrdinalIgnoreCase);

        public static bool HasProgressionKey(string key) { lock (Keys) return Keys.Contains(key); }

        /// <summary>Grants a key, as defeating the boss would (the game's `setkey`).</summary>
        public static void AddProgressionKey(string key) { lock (Keys) Keys.Add(key); }
    }
}
