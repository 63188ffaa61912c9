/*
 * Stores a secondary class id in CustomData with a ZDO mirror for other clients. Get reads the
 * mirror on non-owning clients. On the owner it hides a stored secondary equal to the primary
 * class. Set stores and mirrors the choice, and journals it when it is not null.
 */
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Multiclass: a secondary class taken alongside the primary one.
    public static class FairyMulticlass
    {
        public const string Key = "fef_multiclass";
        public const int MinLevel = 4;
        public const int SpellLevelDelay = 3;

        public static string Get(Player p)
        {
            if (p == null)
            {
                return null;
            }
            string s;
            // Only a valid view owned by another client reads the mirror; a player with a missing
            // or invalid view falls through to CustomData.
            if (p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner())
            {
                string m = CD.ReadMirror(p, Key);
                return string.IsNullOrEmpty(m) ? null : m;
            }
            s = CD.Get(p, Key);
            return s == PlayerClass.Get(p) ? null : s; // secondary must differ from primary
        }

        public static void Set(Player p, string cls)
        {
            CD.Set(p, Key, cls);
            CD.Mirror(p, Key, cls);
            // Set(p, null) removes the stored secondary and mirrors "", and journals nothing.
            if (cls != null)
            {
                FairyJournal.Log(p, "Began training as a " + cls);
            }
        }
    }
}
