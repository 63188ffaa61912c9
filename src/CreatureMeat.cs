/*
 * Holds one creature's meat drop: raw and cooked ids that become FEF_SRD_ prefab names, a drop
 * count range, a drop chance and a cook time.
 */
namespace FairyRace
{
    // Raw and cooked meat a bestiary creature drops.
    public class CreatureMeat
    {
        public string Creature;
        public string Raw;
        public string Cooked;
        public bool Iron;
        public string RawPrefab { get { return "FEF_SRD_" + Raw; } }
        public string CookedPrefab { get { return "FEF_SRD_" + Cooked; } }
        public int Min = 1;
        public int Max = 2;
        public float Chance = 0.8f;
        public float CookTime = 25f;
    }
}
