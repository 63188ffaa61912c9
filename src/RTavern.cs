/*
 * Holds a tavern's evening as public fields with no logic; each list starts empty rather than
 * null, while the single values start at their defaults.
 */
using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>What a tavern serves tonight and who drinks there.</summary>
    public class RTavern
    {
        public RQuality Quality;
        public string Keeper;
        public List<RDrink> Drinks = new List<RDrink>();
        /// <summary>
        /// Food dishes use RDrink, the same row type as the drinks.
        /// </summary>
        public List<RDrink> Food = new List<RDrink>();
        public RGame Game;
        public List<string> Patrons = new List<string>();
        public List<string> Features = new List<string>();
        public string Song;
        public List<RRumor> Rumors = new List<RRumor>();
        public string Event, Trouble;
    }
}
