/*
 * Shows a top-left prompt naming the character-sheet key when the player's spent feat picks are
 * below those available, checking at most once every 300 seconds.
 */
using UnityEngine;

namespace FairyRace
{
    // Reminds a character with an unspent feat pick at most every five minutes.
    public static class FairyFeatReminder
    {
        private static float s_next;
        public static void Tick(Player p)
        {
            if (Time.time < s_next) { return; }
            // The timer advances before the component check, so a player without FairyFeatState is
            // not checked again for another 300 seconds.
            s_next = Time.time + 300f;
            FairyFeatState st = p.GetComponent<FairyFeatState>();
            if (st == null) { return; }
            int avail = PlayerLevel.FeatPicksAvailable(p);
            if (st.PicksSpent < avail)
            {
                p.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L("You have a feat to choose! Open the character sheet ("
                    + FairyKeybinds.Describe(FairyRacePlugin.CharacterSheetKey) + ") > Feats."));
            }
        }
    }
}
