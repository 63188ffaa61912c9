using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
namespace FairyRace
{
    // the VOICE: each chapter of the campaign is given a goal that fits where it
    // stands in the arc - the first is a hook, one in the middle is the turn,
    // the one before the end is the last stand - and every chapter after the
    // first opens with an omen from the tale's theme. The last chapter is the
    // end and keeps its own text.
    public static class FefTaleStory
    {
        /// <summary>
        /// Fills only {agents}, {place}, {vfirst}, {villain} and {mac}; any other placeholder is
        /// left in the text. A null t becomes an empty string, and a null villain reads "the
        /// enemy".
        /// </summary>
        public static string Fx(string t, RCampaign c, string place)
        {
            var th = FefTale.ThemeOf(c);
            return (t ?? "").Replace("{agents}", th.Agents).Replace("{place}", place)
                .Replace("{vfirst}", FefTale.VFirst(c)).Replace("{villain}", c.Villain ?? "the enemy")
                .Replace("{mac}", th.Mac);
        }

        // a chapter's Title is "<task>: <place>" - everything after the first ": "
        // is where it's happening, which is what the story should keep talking
        // about instead of the task title.
        public static string PlaceOf(RChapter ch)
        {
            // With Title "Hunt: Oakvale" PlaceOf gives "Oakvale"; a title without ": " is returned
            // whole, including null.
            var t = ch.Title ?? "";
            int i = t.IndexOf(": ", System.StringComparison.Ordinal);
            // Substring starts at i + 2 to skip both the colon and the space.
            return i < 0 ? ch.Title : t.Substring(i + 2);
        }

        static readonly string[] FirstGoals = { "{agents} have come to {place}. Find out what is happening there - someone needs help.", "Something is wrong in {place}: {agents} were seen on the road. Go and learn what they want.", "A plea for help came from {place}. Answer it, and find out who {agents} serve." };
        static readonly string[] MidGoals  = { "The trail of {agents} leads to {place}. Talk to the people there and learn where the enemy hides.", "{place} is next in {vfirst}'s path. Find out what they want with it before it's too late.", "Word comes from {place}: {agents} again. Follow the trail, and listen to the people who stayed." };
        static readonly string[] TurnGoals = { "In {place}, the truth about {vfirst} is waiting to be found. Ask the right people.", "{place} holds a piece of the answer - and a piece of {mac}. Find both." };
        static readonly string[] LastStandGoals = { "{place} is the last thing standing between {villain} and everything else. Learn the way in - and hold it.", "At {place} you'll find {vfirst}'s right hand. Learn where they wait, and end it." };

        public static void Voice(RCampaign c)
        {
            // An empty campaign is left as planned.
            if (c == null || c.Chapters.Count == 0) return;
            if (FefTale.Dialogue != null && !FefTale.Dialogue.Value) return;
            var th = FefTale.ThemeOf(c);
            // Seeded from the campaign seed with its own "voice" stream, so the same world always
            // gets the same lines, independent of other draws.
            var rng = new RealmRng(c.Seed, "voice");
            int n = c.Chapters.Count;
            // The turn sits at the midpoint, but never before index 1. With n = 5 it is at 2 and
            // the last stand at 3; with n = 3 the last-stand rule is off and the turn at 1 is also
            // n - 2.
            int piv = Mathf.Max(1, n / 2);
            for (int i = 0; i < n - 1; i++)          // the LAST chapter is the end, not a stop on the road
            {
                var ch = c.Chapters[i];
                string place = PlaceOf(ch);
                // Order matters: first beats last stand, and last stand beats turn when both land
                // on the same index.
                string[] pool = i == 0 ? FirstGoals
                              : (i == n - 2 && n > 3) ? LastStandGoals
                              : (i == piv ? TurnGoals : MidGoals);
                ch.Goal = Fx(rng.Pick(pool), c, place);
                // The first chapter keeps its own intro; later ones open with an omen and name the
                // next place.
                if (i > 0) ch.Intro = Fx(rng.Pick(th.Omens), c, place) + " The road leads on to " + place + ".";
            }
        }
    }

    [HarmonyPatch(typeof(FefRealmPlus), "Plan")]
    public static class FefTale_Plan_Patch
    {
        // after the plan exists, make its chapters SAY something different per world
        // instead of four copies of the same sentence.
        static void Postfix(RCampaign __result)
        {
            // A null campaign result is ignored inside Voice.
            try { FefTaleStory.Voice(__result); }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("fef tale: voice: " + e.Message); }
        }
    }

    // the recap opens with the tale's name and tagline, and closes with what the
    // world calls you and what to do next.
    [HarmonyPatch(typeof(FefPreviously), "Build")]
    public static class FefTale_Previously_Patch
    {
        static void Postfix(ref string __result)
        {
            try
            {
                var c = FefRealmPlus.Campaign;
                // A null recap is left as is; as with the epilogue, a null Dialogue setting counts
                // as enabled.
                if (__result == null || c == null || (FefTale.Dialogue != null && !FefTale.Dialogue.Value)) return;
                var th = FefTale.ThemeOf(c);
                string epithet = FefTale.Epithet();
                string head = th.Name + ": " + FefTale.Fill(th.Tagline, c, null, null, null);
                // "the strangers" is treated as having no epithet yet, so no line is added for it.
                string known = epithet != "the strangers" ? "The world calls you " + epithet + "." : "";
                // The hint is shown only while unfinished chapters remain, with an empty name when
                // no local player exists.
                string next = c.Current < c.Chapters.Count
                    ? "What now: " + FefDmTalk.HintText(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "", null, c)
                    : "";
                __result = head + "\n" + __result + (known.Length > 0 ? "\n" + known : "") + (next.Length > 0 ? "\n" + next : "");
            }
            catch { }
        }
    }

    // guard the pacing: while a party member's realm is held, skip it.
    [HarmonyPatch(typeof(FefAutoDm), "Pacing")]
    public static class FefTale_Pacing_Patch
    {
        /// <summary>
        /// Returning false skips the original Pacing entirely; a null party, or an exception here,
        /// lets it run.
        /// </summary>
        static bool Prefix(List<FefAutoDm.Member> party)
        {
            try { return party == null || !party.Any(m => m.Realm != null && FefTale.IsHeld(m.Realm)); }
            catch { return true; }
        }
    }

    // every tale gets its own atmosphere: name, tagline, mood, who serves the
    // villain, what they're after, and the lines the DM draws from.
    public class TaleTheme
    {
        public string Id, Name, Tagline, Mood, Agents, Mac;
        public string[] Pieces;
        public string[] Motives;
        public string[] Hooks;
        public string[] Clues;
        public string[] Taunts;
        public string[] OnMerciful, OnRuthless;
        public string[] Omens;
        public string[] Twists;
        public string[] Lore1, Lore2, Lore3;
        public string[] ParleyOpen, ParleyBargain, ParleyRedeem;
        public string[] Gossip;
        public string EndMercy, EndRuthless, EndBalanced;
        public string[] Words;
        /// <summary>
        /// Defaults to a warm amber when a theme sets no colour.
        /// </summary>
        public Color Glow = new Color(1f, 0.8f, 0.4f);
    }
}
