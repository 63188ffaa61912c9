using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Beginner mode: a per-character flag with a feat-point allowance that grows with level.
    //   - can become the default for newly generated characters when the host opts in.
    public static class FairyBeginnerMode
    {
        public const string Key = "fef_beginner";
        public static ConfigEntry<bool> DefaultForNewCharacters;

        /// <summary>
        /// Only the exact string "1" means on; missing or any other value is off.
        /// </summary>
        public static bool On(Player p) => CD.Get(p, Key, "0") == "1";

        public static void Set(Player p, bool on)
        {
            CD.Set(p, Key, on ? "1" : "0");
        }

        // allowance of feat points (not mana): +2 per level above 1
        public static int Allowance(Player p) => 3 + 2 * Mathf.Max(0, PlayerLevel.Level(p) - 1);
    }
}
