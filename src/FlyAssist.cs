namespace FairyRace
{
    /// <summary>The steered flight a FefWingedWalker runs while airborne; None leaves it to the AI.</summary>
    public enum FlyAssist
    {
        None,
        Climb,
        Hover,
        Descend
    }
}
