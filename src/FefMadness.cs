/*
 * Runs the optional madness rule for the local player. A Harmony postfix on Player.Update calls
 * Tick, which counts seconds spent where Dread finds a cause and calls Save once the configured
 * interval passes. Save rolls a WIS save through FefSaves; on a failure it raises the day's count
 * and applies the matching stage, storing the count, flaws and babble deadline through CD under
 * the fef_mad keys. WisDisadvantage and Babbling read those values, OnLongRest and Cure clear
 * them, and the admin commands show status, force saves and cure.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Madness (an optional DMG rule). A place of dread - the Shadowfell, the Mistlands at night - or a
    /// horror the DM names calls for a WIS save. Failures add up over the day: the second gives
    /// short-term madness (a few moments frightened, stunned or babbling), the third long-term madness
    /// (a flaw, and disadvantage on WIS saves until a long rest), the fifth indefinite madness (a
    /// flaw that stays until cured - Greater Restoration, or the DM).
    /// </summary>
    public static class FefMadness
    {
        /// <summary>
        /// Null until Init binds it, so On reads false before then.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> Seconds;

        /// <summary>
        /// Text of the most recent save's outcome; the "madness save" command returns it to the
        /// caller.
        /// </summary>
        public static string LastLine = "";

        private const string FailsKey = "fef_mad_fails";
        private const string LongKey = "fef_mad_long";
        private const string IndefKey = "fef_mad_indef";
        private const string BabbleKey = "fef_mad_babble";

        /// <summary>
        /// Long-term flaws: once one is chosen, it is reused until a long rest clears it.
        /// </summary>
        private static readonly string[] LongFlaws =
        {
            "Being drunk keeps me sane.",
            "I keep whatever I find.",
            "I try to become more like someone else I know.",
            "I must bend the truth to stay liked.",
            "Achieving my goal is the only thing that matters.",
            "I find it hard to care about anything around me.",
            "I can't stand being judged by others.",
            "I am the smartest, wisest, strongest, fastest and most beautiful person I know.",
            "I am convinced powerful enemies are hunting me.",
            "There's only one person I can trust, and only I can see them.",
        };

        private static readonly string[] IndefiniteFlaws =
        {
            "I obsess over a secret the dark showed me.",
            "I hear a voice nobody else hears, and I answer it.",
            "Nothing can be allowed to touch me with bare skin.",
            "I count everything, and lose count, and start again.",
            "The dead walk beside me, and they are unhappy.",
        };

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "Madness", false, FairyRacePlugin.AdminOnly(
                "Madness (an optional DMG rule): the Shadowfell, the Mistlands at night and horror tales call for WIS saves against madness."));
            Seconds = cfg.Bind("2 House Rules", "MadnessSeconds", 120f, FairyRacePlugin.AdminOnly(
                "Seconds between madness saves while you stay in a place of dread."));
        }

        private static bool On => Enabled != null && Enabled.Value;

        public static int FailsToday(Player p) => CD.GetInt(p, FailsKey);

        public static string LongFlaw(Player p) => CD.Get(p, LongKey, null);

        public static string Indefinite(Player p) => CD.Get(p, IndefKey, null);

        /// <summary>Long-term and indefinite madness give disadvantage on WIS saves.</summary>
        public static bool WisDisadvantage(Player p)
        {
            return On && p != null && (LongFlaw(p) != null || Indefinite(p) != null);
        }

        /// <summary>Babbling: no spellcasting until the moment passes (game time).</summary>
        public static bool Babbling(Player p)
        {
            if (p == null || ZNet.instance == null)
            {
                return false;
            }
            // The stored value is a ZNet game-time deadline in seconds; zero, or a deadline
            // already passed, means no babbling.
            float until = CD.GetFloat(p, BabbleKey);
            return until > 0f && ZNet.instance.GetTimeSeconds() < until;
        }

        /// <summary>What dreads the player where they stand, with the save's DC; null when nothing does.</summary>
        public static string Dread(Player p, out int dc)
        {
            dc = 0;
            if (p == null)
            {
                return null;
            }
            // The Shadowfell is checked first, so it gives DC 15 even where the Mistlands rule
            // would also apply.
            if (FefPlanes.PlaneAt(p.transform.position) == "shadowfell")
            {
                dc = 15;
                return "the despair of the Shadowfell";
            }
            // Applies only at night in the Mistlands; with no EnvMan instance the night check is
            // skipped and nothing dreads.
            if (Heightmap.FindBiome(p.transform.position) == Heightmap.Biome.Mistlands && EnvMan.instance != null && EnvMan.IsNight())
            {
                dc = 12;
                return "the things moving in the night mist";
            }
            return null;
        }

        /// <summary>A WIS save against madness; a failure counts toward the day's madness. True = the mind held.</summary>
        public static bool Save(Player p, string cause, int dc)
        {
            if (p == null)
            {
                return true;
            }
            // The roll text comes back through roll and is appended to every outcome message.
            bool ok = FefSaves.PlayerSave(p, Abil.WIS, dc, true, "madness: " + cause, out string roll);
            if (ok)
            {
                LastLine = "Held against " + cause + ": " + roll;
                p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(LastLine));
                return true;
            }
            // Failures escalate by count: the first only shakes, the second gives a short-term
            // effect, the third and fourth long-term madness, and the fifth or later indefinite
            // madness. Each failure from the fifth on picks and stores a fresh indefinite flaw.
            int fails = FailsToday(p) + 1;
            CD.Set(p, FailsKey, fails.ToString());
            if (fails >= 5)
            {
                string flaw = Pick(IndefiniteFlaws);
                CD.Set(p, IndefKey, flaw);
                LastLine = "Indefinite madness from " + cause + ": \"" + flaw + "\" (" + roll + ")";
                FairyJournal.Log(p, "Indefinite madness: " + flaw);
            }
            else if (fails >= 3)
            {
                // Reusing the stored flaw keeps a fourth failure from swapping the flaw chosen at
                // the third.
                string flaw = LongFlaw(p) ?? Pick(LongFlaws);
                CD.Set(p, LongKey, flaw);
                LastLine = "Long-term madness from " + cause + ": \"" + flaw + "\" - disadvantage on WIS saves until a long rest (" + roll + ")";
                FairyJournal.Log(p, "Long-term madness: " + flaw);
            }
            else if (fails == 2)
            {
                LastLine = "Short-term madness from " + cause + ": " + ShortTerm(p) + " (" + roll + ")";
            }
            else
            {
                LastLine = "Shaken by " + cause + " - one more failure today brings madness (" + roll + ")";
            }
            p.Message(MessageHud.MessageType.Center, FefLoc.L(LastLine));
            return false;
        }

        /// <summary>One short-term madness: a few moments of it.</summary>
        private static string ShortTerm(Player p)
        {
            // Integer Range excludes its upper bound, so 0, 1 and 2 are equally likely, and the
            // default case is the babble.
            switch (UnityEngine.Random.Range(0, 3))
            {
                case 0:
                    FefCond.Apply(p, Cond.Frightened, 30f);
                    return "you are frightened of everything around you";
                case 1:
                    FefCond.Apply(p, Cond.Stunned, 6f);
                    return "you freeze, stunned, staring at nothing";
                default:
                    if (ZNet.instance != null)
                    {
                        // Babbling lasts 60 seconds of ZNet time, as checked by Babbling; without
                        // ZNet the message is still returned but no deadline is stored.
                        CD.SetFloat(p, BabbleKey, (float)(ZNet.instance.GetTimeSeconds() + 60.0));
                    }
                    return "you babble, and no spell will come";
            }
        }

        /// <summary>
        /// Integer Range excludes the maximum, so every index of a non-empty list can be picked.
        /// </summary>
        private static string Pick(string[] list) => list[UnityEngine.Random.Range(0, list.Length)];

        /// <summary>A long rest ends the day's failures, short-term and long-term madness; indefinite madness stays.</summary>
        public static void OnLongRest(Player p)
        {
            if (p == null)
            {
                return;
            }
            // Setting each key to null clears it; IndefKey is left set.
            CD.Set(p, FailsKey, null);
            CD.Set(p, LongKey, null);
            CD.Set(p, BabbleKey, null);
        }

        /// <summary>Every madness gone (Greater Restoration, or the DM).</summary>
        public static void Cure(Player p)
        {
            if (p == null)
            {
                return;
            }
            // Reuses the long-rest clearing, then also drops the indefinite flaw.
            OnLongRest(p);
            CD.Set(p, IndefKey, null);
        }

        public static string Status(Player p)
        {
            if (!On)
            {
                return "Madness isn't in play on this world (fef config set HouseRules.Madness true).";
            }
            if (p == null)
            {
                return "no character.";
            }
            string s = p.GetPlayerName() + ": " + FailsToday(p) + " failed madness save(s) today";
            // Each part appears only when present, e.g. "Name: 3 failed madness save(s) today;
            // long-term madness: ...".
            if (LongFlaw(p) != null) s += "; long-term madness: \"" + LongFlaw(p) + "\"";
            if (Indefinite(p) != null) s += "; indefinite madness: \"" + Indefinite(p) + "\"";
            if (Babbling(p)) s += "; babbling";
            return s + ".";
        }

        /// <summary>
        /// Shared by every call to Tick. s_tick throttles the body to once a second, and s_in
        /// counts the seconds spent in dread.
        /// </summary>
        private static float s_tick, s_in;

        /// <summary>In a place of dread, a save every Seconds.</summary>
        internal static void Tick(Player p)
        {
            if (Time.time < s_tick)
            {
                return;
            }
            // From here on the body runs at most once per real-time second, so each increment of
            // s_in is one second.
            s_tick = Time.time + 1f;
            // With the rule off, a self-test running or the player dead, the count resets and the
            // interval starts over.
            if (!On || FairySelfTest.Running || p.IsDead())
            {
                s_in = 0f;
                return;
            }
            string cause = Dread(p, out int dc);
            if (cause == null)
            {
                // Stepping out of dread also resets the count, so the full interval must pass in
                // one stretch.
                s_in = 0f;
                return;
            }
            s_in += 1f;
            // The interval is at least 10 seconds: a setting of 5 still waits 10 seconds, and the
            // default waits 120.
            if (s_in < Mathf.Max(10f, Seconds != null ? Seconds.Value : 120f))
            {
                return;
            }
            s_in = 0f;
            Save(p, cause, dc);
        }

        public static void Commands()
        {
            FefAdmin.Add("madness", "Madness (optional rule): where it stands for a character.").With(FefArg.Player, "player", true)
                .Apply = (p, a) => Status(p);
            FefAdmin.Add("madness save", "Call for a WIS save against madness (a DC, or what dreads them where they stand; DC 12 otherwise).", true)
                .With(FefArg.Player, "player", true, FefArg.Int, "dc", false).Range(5, 30)
                .Apply = (p, a) =>
                {
                    if (!On) return Status(p);
                    string cause = Dread(p, out int dc) ?? "a horror";
                    // A given DC overrides the one from Dread; a[1] is the argument after the
                    // player.
                    if (a.Length > 1) dc = int.Parse(a[1], System.Globalization.CultureInfo.InvariantCulture);
                    // With no dread and no DC given, dc is still 0 here, so the save uses DC 12;
                    // in the Shadowfell with no DC given it stays 15.
                    if (dc <= 0) dc = 12;
                    Save(p, cause, dc);
                    return LastLine;
                };
            FefAdmin.Add("madness cure", "Cure every madness (as Greater Restoration).", true).With(FefArg.Player, "player", true)
                .Apply = (p, a) => { Cure(p); return "madness cured. " + Status(p); };
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefMadness_Tick_Patch
    {
        private static void Postfix(Player __instance)
        {
            // Update runs for every Player object; only the local one is ticked.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // Exceptions are logged as warnings so a failure in the madness tick does not escape
            // into Player.Update.
            try { FefMadness.Tick(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("madness: " + e.Message); }
        }
    }
}
