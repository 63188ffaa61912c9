namespace FairyRace
{
    /// <summary>
    /// One playable race: its id, its display name token and the traits the body, movement and
    /// damage code read from it.
    /// </summary>
    public class RaceDef
    {
        public readonly string Id;
        /// <summary>"$fairy_race_&lt;id&gt;_name".</summary>
        public readonly string DisplayNameToken;
        /// <summary>Body size against the human (1 = Medium; below 1 = Small).</summary>
        public float ScaleMultiplier = 1f;
        /// <summary>Added to the stealth factor.</summary>
        public float StealthBonus;
        public float CarryWeightMultiplier = 1f;
        public RaceDamageEffect ResistEffect = RaceDamageEffect.None;
        public RaceDamageKind ResistKind;
        public bool CanFly;
        public bool HasHorns;
        public bool HasShell;
        public bool HasTrunk;

        public RaceDef(string id, string displayNameToken)
        {
            Id = id;
            DisplayNameToken = displayNameToken;
        }
    }
}
