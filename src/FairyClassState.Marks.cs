namespace FairyRace
{
    public partial class FairyClassState
    {
        /// <summary>Hunter's Mark is a spell now: a creature is marked while the spell's mark lasts on it.</summary>
        public bool IsHunterMarked(Character c) => c != null && FefVisuals.HasMark(c, "huntersmark");

        /// <summary>Giant's Might left the fighter's kit (its pool is 0 at every level), so it is never on.</summary>
        public bool GiantsMightOn => false;
    }
}
