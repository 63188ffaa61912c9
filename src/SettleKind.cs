namespace FairyRace
{
    /// <summary>How FefRealmBuild.Settle sets a piece on the ground.</summary>
    public enum SettleKind { Rigid, Small, Tree, Upright }
}
