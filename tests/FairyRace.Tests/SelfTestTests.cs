using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Job 66 (group K): the self-test typed into the console, a scope running its steps and logging PASS and FAIL lines, and the dev loop.</summary>
    [Collection("game")]
    public class SelfTestTests
    {
        private readonly StartedGame m_game;

        public SelfTestTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Runs frames until the run and its restore are done; returns what the console printed meanwhile.</summary>
        private static string FinishSelftest()
        {
            for (int i = 0; i < 6000 && FairySelfTest.Running; i += 10)
            {
                Start.Host.RunFrames(10);
            }
            Assert.False(FairySelfTest.Running, "selftest still running");
            return string.Join("\n", Start.Host.Drain());
        }

        private string LogOutput()
        {
            using (var s = new FileStream(Path.Combine(m_game.Root, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }

        [Fact]
        public void ASelftestScopeRunsItsStepsAndLogsPassLines()
        {
            string printed = m_game.Type("selftest ScopesSelf");
            Assert.Contains("selftest: running scope 'scopesself'", printed);
            Assert.True(FairySelfTest.Running);
            string again = m_game.Type("selftest scopesself");
            Assert.StartsWith("selftest: already running.", again);
            printed += again + FinishSelftest();

            Assert.Contains("selftest done: 3 passed, 0 failed", printed);
            Assert.Equal("start scope=scopesself", FairySelfTest.Lines[0].Substring(0, 22));
            Assert.Contains("PASS scopesself: the registry sees this scope", FairySelfTest.Lines);
            Assert.Contains("PASS scopesself: a nested run through the registry gets its filter", FairySelfTest.Lines);
            Assert.Contains("[SELFTEST] PASS scopesself: the filter is passed through", LogOutput());
        }

        /// <summary>
        /// With the squeeze-off table switched off, sqset's first step must fail: its FAIL line carries
        /// the reason, the later steps still run, and the summary counts both and repeats the failure.
        /// </summary>
        [Fact]
        public void AFailingStepLogsAFailLineWithItsReasonAndTheRunGoesOn()
        {
            RaceModel.SqSetOn = false;
            string printed;
            try
            {
                printed = m_game.Type("selftest sqset") + FinishSelftest();
            }
            finally
            {
                RaceModel.SqSetOn = true;
            }

            string fail = "FAIL sqset: rowed pairs return off: MoonbloodHide_m bronze not off";
            Assert.Contains(fail, FairySelfTest.Lines);
            Assert.Contains("PASS sqset: dev switch off ignores the table", FairySelfTest.Lines);
            Assert.Contains("selftest done: 2 passed, 1 failed, 0 damaging spells hit nothing.\n  " + fail, printed);
            Assert.Contains("[SELFTEST] " + fail, LogOutput());
        }

        /// <summary>Job 66's dev loop: a dev command line typed in runs and reports what it read off the player.</summary>
        [Fact]
        public void ADevCommandLineRunsAndReports()
        {
            string ran = m_game.Type("fef dev cmd plhp");
            Player p = Start.Host.LocalPlayer;
            Assert.Contains("ok plhp " + p.GetHealth().ToString("0.0", CultureInfo.InvariantCulture) + " / "
                + p.GetMaxHealth().ToString("0.0", CultureInfo.InvariantCulture), ran);
            Assert.Contains("\ndone 1 commands, 0 failed", ran);
            Assert.Contains("\ndone 1 commands, 1 failed", m_game.Type("fef dev cmd nosuch"));
        }

        /// <summary>uipick2 picks Neutral Good for its pages; a character that never chose an alignment has none afterwards.</summary>
        [Fact]
        public void TheUipick2SelftestLeavesACharacterWithNoAlignmentWithoutOne()
        {
            string had = Start.Host.LocalPlayer.m_customData.TryGetValue(FefAlignment.Key, out string a) ? a : null;
            Start.Host.LocalPlayer.m_customData.Remove(FefAlignment.Key);
            try
            {
                m_game.Type("selftest uipick2");
                for (int i = 0; i < 6000 && FairySelfTest.Running; i += 10)
                {
                    Start.Host.RunFrames(10);
                }
                Assert.False(FairySelfTest.Running, "selftest still running");
                Assert.Contains("PASS uipick2: everything put back", FairySelfTest.Lines);
                Assert.False(FefAlignment.HasChosen(Start.Host.LocalPlayer), "the character kept the alignment " + FefAlignment.Get(Start.Host.LocalPlayer));
                Assert.Contains("alignment U", m_game.Type("fef info me"));
            }
            finally
            {
                if (had != null)
                {
                    FefAlignment.Set(Start.Host.LocalPlayer, had, true);
                }
            }
        }

        /// <summary>Runs frames until the self-test has logged a line for the step; returns that line.</summary>
        private static string RunUntilStep(string step)
        {
            for (int i = 0; i < 3000; i++)
            {
                string line = FairySelfTest.Lines.LastOrDefault(l => l.EndsWith(step) || l.Contains(step + ": "));
                if (line != null) return line;
                Start.Host.RunFrames(1);
            }
            Assert.Fail("no line for " + step);
            return null;
        }

        /// <summary>
        /// The sheet closed (L) while uipick has every pick used up: the greyed check fails, and that step still
        /// puts the character's own feats back, not the ones the test switched on.
        /// </summary>
        [Fact]
        public void UipickPutsTheFeatsBackInTheStepWhoseCheckFails()
        {
            FairyFeatState st = Start.Host.LocalPlayer.GetComponent<FairyFeatState>();
            bool hadTough = st.Owns(FairyFeat.Tough);
            m_game.Type("feat Tough on");
            try
            {
                FairyFeat[] mine = st.Active.OrderBy(f => f).ToArray();
                m_game.Type("selftest uipick");
                Assert.StartsWith("PASS", RunUntilStep("uipick: picks used up: the primary button is greyed with a reason"));
                m_game.Type("!key L");
                Assert.StartsWith("FAIL uipick: greyed with a reason: page not up", RunUntilStep("uipick: greyed with a reason"));
                Assert.Equal(mine, st.Active.OrderBy(f => f).ToArray());
                Assert.StartsWith("PASS", RunUntilStep("uipick: class and level put back"));
                FinishSelftest();
            }
            finally
            {
                if (!hadTough) m_game.Type("feat Tough off");
                m_game.Type("!wait 2"); // the restored character's health settles before the next test
            }
        }

        /// <summary>
        /// racewings on a build whose Owlkin body does not show: its steps fail, and the run still reaches its
        /// restore, so the body the character had and the wings' own open/fold come back.
        /// </summary>
        [Fact]
        public void RacewingsWithNoOwlkinBodyStillPutsTheBodyAndWingsBack()
        {
            VisEquipment vis = Start.Host.LocalPlayer.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            Start.Host.LocalPlayer.SetPlayerModel(1);
            try
            {
                m_game.Type("selftest racewings");
                FinishSelftest();
                Assert.Contains("PASS racewings: restore", FairySelfTest.Lines);
                Assert.Equal(1, vis.m_modelIndex);
                Assert.Equal(-1, RaceModel.WingForce);
            }
            finally
            {
                Start.Host.LocalPlayer.SetPlayerModel(model0);
                m_game.Type("!wait 2"); // the restored character's health settles before the next test
            }
        }

        /// <summary>Job 66: the force-delete between scopes keeps the tamed animal the round started with and clears a new one.</summary>
        [Fact]
        public void TheForceDeleteKeepsTheRoundsTamedAnimal()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            string name = profile.GetName();
            string flag = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-autoselftest.txt");
            Vector3 was = Me.transform.position;
            GameObject kept = null, late = null;
            try
            {
                profile.SetName(FefTestInventory.TestCharacter);
                File.WriteAllText(flag, "cleanslate2");
                m_game.Type("!goto 3000 -3000"); // away from what other tests place
                string friends = System.Text.RegularExpressions.Regex.Match(FefScopeReset.Snapshot(Me), @"(\d+) companions/tamed").Groups[1].Value;
                kept = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Me.transform.position + Me.transform.right * 3f, Quaternion.identity);
                kept.GetComponent<Tameable>().Tame();
                Assert.Contains(int.Parse(friends) + 1 + " companions/tamed nearby", FefScopeReset.Snapshot(Me)); // those of earlier tests count too
                late = Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), Me.transform.position - Me.transform.right * 3f, Quaternion.identity);
                late.GetComponent<Tameable>().Tame();
                FefScopeReset.ForceDelete(Me);
                Start.Host.RunFrames(2);
                Assert.True(kept != null && kept.GetComponent<ZNetView>().IsValid());
                Assert.True(late == null || !late.GetComponent<ZNetView>().IsValid());
            }
            finally
            {
                if (kept != null) kept.GetComponent<ZNetView>().Destroy();
                profile.SetName(name);
                File.Delete(flag);
                FefScopeReset.Snapshot(Me); // refused now: drops the snapshot
                m_game.Type("!goto " + was.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + was.z.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }
    }
}
