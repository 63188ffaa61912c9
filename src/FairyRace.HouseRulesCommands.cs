namespace FairyRace
{
    // the `houserules` commands: show the card locally, or have the server post it to Discord.
    public static partial class FefHouseRules
    {
        public static void Commands()
        {
            // The plain command is not marked admin-only (false) and only prints locally.
            FefAdmin.Add("houserules", "The Table rules card: the house rules that differ from the 2014 book.", false).Local =
                a => FefAdmin.Out(CardText());
            FefCmd c = FefAdmin.Add("houserules discord", "DM: post the Table rules card to Discord.", true);
            // The Discord variant runs on the server, so the card there reflects the server's
            // settings.
            c.Local = a => FefAdmin.ServerLocal(c, a);
            c.Server = a => FefDmRecap.PostEmbed("Table rules", CardText(), "Table rules");
        }
    }
}
