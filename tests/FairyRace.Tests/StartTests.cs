using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The start, and the jobs of groups E to K of ../shared/jobs.md (and job 1) as a player types them:
    /// one short test a job, grouped by job group.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        private readonly StartedGame m_game;

        public StartTests(StartedGame game)
        {
            m_game = game;
        }

        [Fact]
        public void HelpListsThePlugInsCommands()
        {
            string help = m_game.Type("help");
            Assert.Contains("fef - ", help);
            Assert.Contains("selftest - ", help);
            Assert.Contains("race - ", help);
        }

        /// <summary>Job 1: the race typed in is the player's, with its darkvision.</summary>
        [Fact]
        public void ARaceTypedIntoTheConsoleIsTheRaceThePlayerHas()
        {
            Assert.Contains("source none.", m_game.Type("fef dv"));
            m_game.Type("race Tiefling");
            try
            {
                Assert.Contains("Tiefling", m_game.Type("race status"));
                Assert.Contains("source Tiefling 18 m.", m_game.Type("fef dv"));
            }
            finally
            {
                m_game.Type("race none");
            }
        }

        // ---- E. Creatures and world (job 31 is in RealmTests, 32 and 33 in GameRulesTests) ----

        /// <summary>Job 30: a bestiary creature's entry, from its challenge rating to its traits.</summary>
        [Fact]
        public void TheBestiaryDescribesACreature()
        {
            string info = m_game.Type("fefmonster info Kobold");
            Assert.Contains("Kobold (CR 1/8, Small humanoid", info);
            Assert.Contains("Abilities: PackTactics, SunlightSensitivity", info);
        }

        // ---- H. Party and multiplayer (job 46 is in JoinTests, 47 in HostTests) ----

        /// <summary>Job 45.</summary>
        [Fact]
        public void ThePartyLootRuleSetIsTheRuleInForce()
        {
            try
            {
                m_game.Type("fef party loot roundrobin");
                Assert.Contains("Loot rule: RoundRobin (drops set aside 60 s).", m_game.Type("fef party loot"));
            }
            finally
            {
                m_game.Type("fef party loot free");
            }
            Assert.Contains("Loot rule: FreeForAll.", m_game.Type("fef party loot"));
        }

        // ---- I. DM, story and worlds (jobs 48 and 52 are in RulesTests, 53 to 55 in RealmTests, 57 in GameRulesTests) ----
        // ---- J. Build tools ----

        /// <summary>Job 58: the terrain reset works on the 64 m zone around the point typed.</summary>
        [Fact]
        public void ATerrainResetTakesTheZoneAroundThePoint()
        {
            Assert.Contains("Terrain in zone 2,-1 (around 128, -64):", m_game.Type("fef terrain reset 100 -70"));
        }

        // ---- K. Settings, support, tooling (job 63 is in GameRulesTests, 66 in SelfTestTests) ----

        /// <summary>Job 59: a value written into the .cfg file between two starts is the value the plug-in reads.</summary>
        [Fact]
        public void ASettingEditedBetweenTwoStartsIsReadBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "fairyrace-cfg-" + Guid.NewGuid().ToString("N"));
            StartedGame.RunStart(root, "fef config get MaxSpeed");
            string cfg = Path.Combine(root, "BepInEx", "config", "alvovex.fifthedition.cfg");
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), @"(?m)^MaxSpeed = .*$", "MaxSpeed = 21.5"));
            string second = StartedGame.RunStart(root, "fef config get MaxSpeed");
            Directory.Delete(root, true);
            Assert.Matches(@"MaxSpeed\D*21\.5", second);
        }

        /// <summary>Job 60: the translators' template holds every string it counts.</summary>
        [Fact]
        public void TheLanguageTemplateHoldsEveryString()
        {
            Match m = Regex.Match(m_game.Type("fefexportlang"), @"Wrote (.+\.json) \((\d+) strings\)");
            Assert.True(m.Success);
            var strings = (Dictionary<string, object>)FefJson.Parse(File.ReadAllText(m.Groups[1].Value));
            Assert.Equal(int.Parse(m.Groups[2].Value), strings.Count);
            Assert.Equal("Close", strings["fairy_charsheet_close"]);
        }

        /// <summary>Job 61: the bug report names the character as it is; F7's saved report lists two errors typed before it.</summary>
        [Fact]
        public void TheBugReportNamesTheCharacterAndTheErrors()
        {
            m_game.Type("race Tiefling");
            string screen;
            try
            {
                Assert.Contains("\nCharacter: Tiefling (no class), level 1,", m_game.Type("fefbug"));
                m_game.Type("racelook turn abc");
                m_game.Type("racelook zoom xyz");
                m_game.Type("!key F7");
                m_game.Type("!click Save file");
                screen = m_game.Type("!screen");
            }
            finally
            {
                m_game.Type("!key F7");
                m_game.Type("race none");
            }
            string report = File.ReadAllText(Regex.Match(screen, @"Saved to (\S+)").Groups[1].Value);
            Assert.Contains("The input string 'abc'", report);
            Assert.Contains("The input string 'xyz'", report);
        }

        /// <summary>Job 62: the exported classes read back with their hit dice and saves.</summary>
        [Fact]
        public void TheExportedClassesReadBack()
        {
            Match m = Regex.Match(m_game.Type("fefexport"), @"fefexport: (.+) \(\d+ spells, (\d+) classes");
            Assert.True(m.Success);
            var classes = ((List<object>)FefJson.Parse(File.ReadAllText(Path.Combine(m.Groups[1].Value, "classes.json"))))
                .Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(int.Parse(m.Groups[2].Value), classes.Count);
            Dictionary<string, object> wizard = classes.Single(c => (string)c["id"] == "Wizard");
            Assert.Equal(6.0, wizard["hitDie"]);
            Assert.Equal(new List<object> { "INT", "WIS" }, wizard["saves"]);
        }

        /// <summary>Job 64: a timed run writes its report when it ends.</summary>
        [Fact]
        public void AProfileRunWritesItsReport()
        {
            Assert.Contains("(label \"starttest\")", m_game.Type("fefperf 1 starttest"));
            Start.Host.RunFrames(400);
            Match done = Regex.Match(string.Join("\n", Start.Host.Drain()), @"fefperf done: (\S+fef-perf-starttest\.txt)");
            Assert.True(done.Success);
            Assert.Matches(@"(?m)^Frames: \d+ in ", File.ReadAllText(done.Groups[1].Value));
        }

        /// <summary>Job 65: the looks written out for tuning are the looks read back.</summary>
        [Fact]
        public void ExportedRaceLooksAreReadBack()
        {
            Match wrote = Regex.Match(m_game.Type("racelook export"), @"racelook: wrote (\S+)");
            try
            {
                Assert.True(wrote.Success);
                Match loaded = Regex.Match(m_game.Type("racelook reload"), @"racelook: loaded (\d+) looks from (\S+)");
                Assert.Equal(wrote.Groups[1].Value, loaded.Groups[2].Value);
                Assert.True(int.Parse(loaded.Groups[1].Value) > 0);
            }
            finally
            {
                m_game.Type("racelook unexport");
            }
        }
    }
}
