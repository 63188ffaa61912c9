/*
 * Stores per-character string values in the player's m_customData dictionary, with int and float
 * helpers on top. Floats are written and parsed in the invariant culture, so saved values read
 * back the same under any locale. Mirror and ReadMirror copy chosen values into the player's
 * network ZDO under a stable hash of the key, so other peers can read values that live only in the
 * owner's CustomData. Only the owning client writes the mirror; any client can read it.
 */
using System.Collections.Generic;
using System.Globalization;

namespace FairyRace
{
    // Per-character values kept in the player's custom data, plus ZDO mirrors that other clients can read.
    internal static class CD
    {
        /// <summary>
        /// Key-to-hash memo shared by every Hash call; it is not trimmed entry by entry, only
        /// emptied wholesale once it passes 4096 entries.
        /// </summary>
        private static readonly Dictionary<string, int> s_hash = new Dictionary<string, int>();

        public static string Get(Player p, string key, string def = null)
        {
            // A null player or a player with no dictionary yet reads as the default, the same as a
            // missing key.
            if (p?.m_customData == null)
            {
                return def;
            }
            string value;
            if (!p.m_customData.TryGetValue(key, out value))
            {
                return def;
            }
            return value;
        }

        public static void Set(Player p, string key, string value)
        {
            if (p == null)
            {
                return;
            }
            if (p.m_customData == null)
            {
                p.m_customData = new Dictionary<string, string>();
            }
            // A null value deletes the key instead of storing null, so a later Get returns its
            // default again.
            if (value == null)
            {
                p.m_customData.Remove(key);
                return;
            }
            p.m_customData[key] = value;
        }

        public static int GetInt(Player p, string key)
        {
            int value;
            // Absent keys read as "0"; unparsable text such as "abc" also yields 0, so counters
            // never throw.
            return int.TryParse(Get(p, key, "0"), out value) ? value : 0;
        }

        public static void Add(Player p, string key, int n = 1)
        {
            // Read-modify-write: a key holding "4" with n = 3 becomes "7", and an unparsable value
            // restarts from 0 before adding.
            Set(p, key, (GetInt(p, key) + n).ToString());
        }

        public static float GetFloat(Player p, string key)
        {
            float value;
            return float.TryParse(Get(p, key, "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0f;
        }

        public static void SetFloat(Player p, string key, float v)
        {
            Set(p, key, v.ToString(CultureInfo.InvariantCulture));
        }

        // cached stable hashes; the cache is reset if it grows too large
        public static int Hash(string key)
        {
            if (key == null)
            {
                return StringExtensionMethods.GetStableHashCode(key);
            }
            int hash;
            if (!s_hash.TryGetValue(key, out hash))
            {
                hash = StringExtensionMethods.GetStableHashCode(key);
                // The cache is cleared before the insert, so the key just computed survives;
                // earlier entries are recomputed on their next use.
                if (s_hash.Count > 4096)
                {
                    s_hash.Clear();
                }
                s_hash[key] = hash;
            }
            return hash;
        }

        // owner only: writes the value to the player's ZDO so remote peers can read it
        public static void Mirror(Player p, string key, string value)
        {
            // Non-owners and invalid views return without writing; only the owner's ZDO write is
            // meant to reach peers. Null becomes "" on the ZDO.
            if (p?.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
            {
                return;
            }
            p.m_nview.GetZDO().Set(Hash(key), value ?? "");
        }

        public static string ReadMirror(Player p, string key)
        {
            if (p?.m_nview == null || !p.m_nview.IsValid())
            {
                return "";
            }
            // Missing view, invalid view and never-written key all return "", so callers cannot
            // tell "unset" from an empty value.
            return p.m_nview.GetZDO().GetString(Hash(key), "");
        }
    }
}
