using System.Collections.Generic;

namespace FairyRace
{
    /// <summary>A generated realm: the place, its people, its story and its layout, all drawn from one seed and
    /// its locks by FefRealmGen.Generate.</summary>
    public class Realm
    {
        public string Seed;
        public string Name;
        /// <summary>One line for the build report: the name, the site and the biome.</summary>
        public string Summary;
        public int Level;
        /// <summary>The XP a medium fight for a party of four at Level may cost.</summary>
        public int Budget;
        public RKind Kind;
        public RSite Site;
        public RBiome Biome;
        public RTime Time;
        public RWeather Weather;
        public RAmb Amb;
        public RKit Kit;
        /// <summary>The key of FefRealmData.Cultures that names the people.</summary>
        public string Culture;
        public string Landmark;
        /// <summary>True when the locked site and the locked biome don't belong together.</summary>
        public bool Unusual;
        /// <summary>"edge" (on the sea), "deep" (under the ground) or "float" (anywhere else).</summary>
        public string AnchorMode;
        public string[] ReadAloud = new string[0];
        public RStory Story = new RStory();
        public List<RNpc> Npcs = new List<RNpc>();
        public List<RKey> Keys = new List<RKey>();
        public List<REnc> Encounters = new List<REnc>();
        public List<RVeg> Veg = new List<RVeg>();
        public List<RProp> Props = new List<RProp>();
        /// <summary>Null unless the place serves drink.</summary>
        public RTavern Tavern;
        public RLayout Layout = new RLayout();
    }
}
