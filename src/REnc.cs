namespace FairyRace
{
    /// <summary>One row of a realm's encounter table: Count of one creature, or a social scene.</summary>
    public class REnc
    {
        public string Creature;
        public string Id;
        public double Cr;
        public int Count;
        public bool Social;
        /// <summary>One of them alone is already more than the budget.</summary>
        public bool Deadly;
    }
}
