namespace FairyRace
{
    /// <summary>A numbered place on the DM's map: a keyed building.</summary>
    public class RKey
    {
        public int No;
        public string Title;
        /// <summary>The plain word for the place ("smithy", "elder"); a person's word stands for their house.</summary>
        public string Label;
        public string Module;
        public string Desc;
    }
}
