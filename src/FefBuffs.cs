/*
 * Keeps short timed flags for the local player alone, each keyed by id with an expiry in
 * Time.time. Calls for any other player are ignored or return false.
 */
using System.Collections.Generic;
using UnityEngine;

// Short timed flags; only the local player gets one.

namespace FairyRace
{
    public static class FefBuffs
    {
        /// <summary>
        /// One shared map rather than one per player; expired entries stay until they are replaced,
        /// removed or cleared, and Has treats them as absent.
        /// </summary>
        static readonly Dictionary<string, float> s_until = new Dictionary<string, float>();

        public static void Add(Player p, string id, float seconds)
        {
            if (p != Player.m_localPlayer) return;
            // Adding an id again replaces its expiry rather than extending it.
            s_until[id] = Time.time + seconds;
        }

        public static bool Has(Player p, string id)
            => p == Player.m_localPlayer && s_until.TryGetValue(id, out float t)
               && Time.time < t;

        public static void Clear() => s_until.Clear();

        public static void Remove(Player p, string id)
        {
            if (p == Player.m_localPlayer) s_until.Remove(id);
        }

        public static bool Consume(Player p, string id)
        {
            // Consume reports the flag once and then drops it.
            bool had = Has(p, id);
            if (had) s_until.Remove(id);
            return had;
        }
    }
}
