namespace FairyRace
{
    /// <summary>The kinds of leg a companion route is made of (FefNavWp.Kind); bit 0 of FefNavState.KindMask is walk.</summary>
    public static class FefNav
    {
        /// <summary>Plain walking.</summary>
        public const byte WALK = 0;
    }
}
