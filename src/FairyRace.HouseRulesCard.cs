using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // the Table rules card: its text for the commands and its Journal page.
    public static partial class FefHouseRules
    {
        /// <summary>
        /// Falls back to the bare key when the setting isn't registered, so the label is never
        /// looked up on a null entry.
        /// </summary>
        public static string Label(Rule r)
        {
            ConfigEntryBase e = Entry(r);
            return e == null ? KeyOf(r) : FefSettingsCatalog.Label(e);
        }
        // the card body: what this table changed, read live.
        public static List<string> CardLines() =>
            Deviations().Select(r => Label(r) + " (" + Entry(r).GetSerializedValue() + "): " + r.House).ToList();

        // the card as plain text, shared by the commands (the Discord post too).
        public static string CardText()
        {
            // Deviations only yields rules with a registered entry, so the Entry(r) call in
            // CardLines is never null here.
            List<string> lines = CardLines();
            if (lines.Count == 0) return "Table rules: played by the book (every rule with a 2014 setting is at it).";
            StringBuilder sb = new StringBuilder("Table rules - " + lines.Count + " differ from the 2014 book:");
            foreach (string l in lines) sb.Append("\n- ").Append(l);
            return sb.ToString();
        }

        // a one-line summary: the names of the rules that differ from the book, read live.
        public static string CardSummary()
        {
            // Reads the settings afresh on every call, so the summary always reflects the current
            // values.
            string[] names = Deviations().Select(Label).ToArray();
            return names.Length == 0
                ? "Table rules: played by the book."
                : "Table rules that differ from the book: " + string.Join(", ", names) + ". Details: Journal > Campaign.";
        }

        // the frame and line count of the last DrawCard, so the journal pages can lay out to it.
        public static int DrawnFrame = -1, DrawnLines = -1;

        public static void DrawCard(GUIStyle h, GUIStyle small)
        {
            List<string> lines = CardLines();
            // Recorded before drawing, so the journal pages can tell whether this frame's card was
            // drawn and how many lines it took.
            DrawnFrame = Time.frameCount; DrawnLines = lines.Count;
            GUILayout.Label(FefLoc.L("Table rules"), h);
            if (lines.Count == 0) GUILayout.Label(FefLoc.L("Played by the book: every rule with a 2014 setting is at it."), small);
            else
            {
                GUILayout.Label(FefLoc.L("Where this table differs from the 2014 book (Settings > House Rules lists every rule):"), small);
                // Each line is passed through localisation as a whole, including its live value.
                foreach (string l in lines) GUILayout.Label(FefLoc.L("- " + l), small);
            }
            GUILayout.Space(10f);
        }
    }
}
