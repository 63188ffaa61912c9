namespace FairyRace.Fef
{
    /// <summary>
    /// Who counts as on a player's side when PvP is in play: everyone while either of the two has
    /// PvP off, and otherwise only the same player or a member of the same party.
    /// </summary>
    public static class NoxCompat
    {
        public static bool SameTeam(Player a, Player b)
        {
            if (a == null || b == null) return false;
            if (a == b || !a.IsPVPEnabled() || !b.IsPVPEnabled()) return true;
            string party = FefParty.PartyOf(a);
            return party != null && party == FefParty.PartyOf(b);
        }
    }
}
