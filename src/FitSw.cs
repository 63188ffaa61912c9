namespace FairyRace
{
    /// <summary>
    /// The per-body fit switches of the race bodies. The value is the index into
    /// RaceModel.FitDefaults and the dev override table, and the name is the word a FitRows row
    /// lists (with a leading '-' to turn the switch off).
    /// </summary>
    public enum FitSw
    {
        GearFitRadial,
        Girth,
        PushOut,
        RingFine,
        Anchor,
        TailSkip,
        HardPart,
        SkirtScale,
        ReadableCarry,
        Legacy,
        BodyNoWings,
        SlimArm,
        ArmSector,
        CollarFit,
        SqueezeSmooth,
        PaintSmooth,
        SkirtMask,
        RingFit,
        TrunkReach
    }
}
