namespace FairyRace
{
    /// <summary>A tree, rock or plant: T is "tree", "rock" or "plant".</summary>
    public class RVeg
    {
        public string T;
        public string Prefab;
        public double X, Z, S;
    }
}
