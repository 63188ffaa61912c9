using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Healing in a turn-based fight follows the round: no food healing while the fight runs, and
    /// auras, regeneration and the like heal once a round rather than on their own clock.
    /// </summary>
    public static class FefRoundHeal
    {
        /// <summary>How many times food healing was held back in a fight this session.</summary>
        public static int Blocked;

        /// <summary>Character and key to the round it last healed in.</summary>
        private static readonly Dictionary<string, int> s_lastRound = new Dictionary<string, int>();

        /// <summary>True while the character stands inside a running turn-based fight.</summary>
        public static bool InTbFight(Character c)
        {
            return c != null && FefCombat.Active && FefCombat.InFight(c.transform.position);
        }

        /// <summary>
        /// The round in force: the fight's round, or outside a fight a six-second round of the game
        /// clock, so a round-gated heal still waits a round.
        /// </summary>
        private static int CurrentRound()
        {
            if (FefCombat.Active)
            {
                return FefCombat.Round;
            }
            return -1 - Mathf.FloorToInt(Time.time / 6f);
        }

        /// <summary>True the first time a character asks under this key in a round, false after.</summary>
        public static bool OncePerRound(Character c, string key)
        {
            if (c == null)
            {
                return false;
            }
            string k = c.GetZDOID() + "|" + (c is Player p ? p.GetPlayerID().ToString() : "") + "|" + key;
            int round = CurrentRound();
            if (s_lastRound.TryGetValue(k, out int last) && last == round)
            {
                return false;
            }
            // The table is cleared when it grows large; stale rounds only ever let a heal through.
            if (s_lastRound.Count > 2048)
            {
                s_lastRound.Clear();
            }
            s_lastRound[k] = round;
            return true;
        }

        /// <summary>True while the player's food healing is held back: inside a turn-based fight, unless the server lets it heal (NaturalHealingInFights).</summary>
        public static bool Block(Player p)
        {
            if ((FefV137.HealInFight != null && FefV137.HealInFight.Value) || !InTbFight(p))
            {
                return false;
            }
            Blocked++;
            return true;
        }
    }
}
