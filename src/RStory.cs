using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>What a realm is about: the hook the players hear, and the DM's side of it.</summary>
    public class RStory
    {
        public string Hook, Complication, Secret;
        public List<RFaction> Factions = new List<RFaction>();
        public List<string> Treasure = new List<string>();
    }
}
