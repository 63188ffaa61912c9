/*
 * Shows each player a note describing how their class kit changed, once per save. Text maps a
 * class id to a fixed line. ShowOnce, called when the player spawns, checks and sets a flag
 * through CD and then posts the localized note to chat and the top-left message area.
 */
using HarmonyLib;
using UnityEngine;
using static FairyRace.CD;

namespace FairyRace
{
    public static class FefPhbKitNote
    {
        /// <summary>
        /// Any value stored under this key marks the note as already shown.
        /// </summary>
        public const string Flag = "fef_kitnote_f51b";

        /// <summary>Text for a class kit update, or null.</summary>
        public static string Text(string cls)
        {
            switch (cls)
            {
                case "Fighter": return "Giant's Might and Weapon Mastery are gone. Z is Second Wind, X is Action Surge (level 2).";
                case "Monk": return "Hand of Healing is gone. X is Flurry of Blows (level 2); the Way of the Open Hand gets Wholeness of Body at 6.";
                case "Rogue": return "Blink Strike is gone. Cunning Action from level 2: Z Dash, X Hide.";
                case "Bard": return "Bardic Inspiration gives another player a die for their next attack roll or save; the heal is Song of Rest; the +5% damage is gone.";
                case "Cleric": return "Radiant Smite and Divine Ward are gone.";
                case "Druid": return "Nature's Ward is gone.";
                case "Ranger": return "Colossus Slayer is the Hunter's only.";
                case "Sorcerer": return "Fire resistance is the Draconic Bloodline's, from level 6.";
                case "Warlock": return "Stamina on a kill is gone (the Fiend keeps Dark One's Blessing); Otherworldly Leap (X) is an invocation from level 9.";
                case "Wizard": return "Warding Shield is the School of Warding's; Grim Harvest is the School of Grave Arts'.";
                case "Runesmith": return "Eldritch Cannon is the Siegesmith's; Armor Plating and Efficient Systems are gone.";
            }
            // Unknown classes and null get no note.
            return null;
        }

        /// <summary>The update note (chat and message), if one has not been shown
        /// this save, or null.</summary>
        public static string ShowOnce(Player p)
        {
            if (p == null || p != Player.m_localPlayer)
                return null;
            // The flag is set before the class is checked, so a class with no note still counts as
            // shown and never gets one later, even after the class changes.
            if (CD.Get(p, Flag, null) != null) return null;
            CD.Set(p, Flag, "1");
            string line = Text(PlayerClass.Get(p));
            if (line == null) return null;
            string msg = FefLoc.F("Class kit update (by the Player's Handbook): {0}", FefLoc.L(line));
            try
            {
                // The message is wrapped in a rich-text colour tag; chat failures are swallowed so
                // the on-screen message still appears.
                Chat.instance?.AddString("<color=#ffc864>" + msg + "</color>");
            }
            catch { }
            p.Message(MessageHud.MessageType.TopLeft, msg);
            return msg;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class Player_OnSpawned_KitNote_Patch
    {
        static void Postfix(Player __instance)
        {
            // One try covers both calls, so an exception in ShowOnce also skips the subclass slot
            // offer.
            try { FefPhbKitNote.ShowOnce(__instance); FefSubclassSlots.Offer(__instance); } catch { }
        }
    }
}
