using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Decision cooldown for the starter: after choosing their race and class, players must visit
    /// a trader (Haldor, Hildir, etc.) to change them. Character-scoped (m_customData), so switching
    /// characters offers a new starter set.
    /// </summary>
    public static class ChoiceLock
    {
        public const string RaceKey = "fef_lock_race";
        public const string ClassKey = "fef_lock_class";

        public const string Message = "Already chosen. Visit a trader (Haldor, Hildir...) and use Reset Race, Class & Feats to change it.";

        private static bool Flag(Player p, string k) =>
            p != null && p.m_customData != null && p.m_customData.ContainsKey(k);

        /// <summary>
        /// Race counts as locked once a race is stored or the lock flag was set, so either one
        /// alone blocks a new choice.
        /// </summary>
        public static bool RaceLocked(Player p) => p != null &&
            (Race.Get(p) != null || Flag(p, RaceKey));

        /// <summary>
        /// Same rule as race: a stored class or the class flag is enough to lock.
        /// </summary>
        public static bool ClassLocked(Player p) => p != null &&
            (PlayerClass.Get(p) != null || Flag(p, ClassKey));

        public static bool SubclassLocked(Player p) => p != null &&
            // Set alongside the class choice at the starter; no separate flag needed.
            Subclass.GetStored(p) != null;

        /// <summary>
        /// Only the key's presence is checked, so the stored value does not matter.
        /// </summary>
        public static void MarkRace(Player p)  { if (p?.m_customData != null) p.m_customData[RaceKey] = "1"; }
        public static void MarkClass(Player p) { if (p?.m_customData != null) p.m_customData[ClassKey] = "1"; }

        /// <summary>
        /// Removes both lock flags; a stored race or class still locks until it is cleared as well.
        /// </summary>
        public static void Clear(Player p)
        {
            if (p?.m_customData == null) return;
            p.m_customData.Remove(RaceKey);
            p.m_customData.Remove(ClassKey);
        }
    }
}
