using BepInEx.Configuration;

namespace FairyRace
{
    /// <summary>
    /// 1.3.7: natural healing waits out a turn-based fight (unless the server allows it), realm
    /// portals have a fare, and the DM can take a campaign back one chapter.
    /// </summary>
    public static class FefV137
    {
        public static ConfigEntry<bool> HealInFight;
        public static ConfigEntry<int> PortalCost;
        static bool s_told;

        public static void Init(ConfigFile cfg)
        {
            HealInFight = cfg.Bind("2 Turn-based", "NaturalHealingInFights", false, FairyRacePlugin.AdminOnly(
                "Food keeps healing you during a turn-based fight. Off: natural healing waits until the fight ends, and auras heal once a round."));
            PortalCost = cfg.Bind("3 Realm Forge", "PortalTravelCost", 0, FairyRacePlugin.AdminOnly(
                "Coins to travel to a realm through a realm portal (0 = free)."));
        }

        public static void Commands()
        {
            FefAdmin.Add("campaign back", "DM: undo the last chapter advance - the chapter before opens again.", true)
                .Local = a => FefAdmin.Out(FefRealmPlus.ChapterBack());
        }

        /// <summary>Tells the player once per fight that their natural healing is waiting.</summary>
        public static void Tick(Player p)
        {
            bool held = p != null && (HealInFight == null || !HealInFight.Value) && FefRoundHeal.InTbFight(p);
            if (held && !s_told) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Natural healing waits until the fight is over."));
            s_told = held;
        }
    }
}
