using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Self-test scopes that change the character put it back however their steps end.</summary>
    [Collection("game")]
    public class Tmp61StbTests
    {
        private readonly StartedGame m_game;

        public Tmp61StbTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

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

        private static void FinishSelftest()
        {
            for (int i = 0; i < 6000 && FairySelfTest.Running; i += 10)
            {
                Start.Host.RunFrames(10);
            }
            Assert.False(FairySelfTest.Running, "selftest still running");
            Start.Host.Drain();
        }

        /// <summary>
        /// The sheet closed (L) while uipick has every pick used up: the greyed check fails, and that step still
        /// puts the character's own feats back, not the ones the test switched on.
        /// </summary>
        [Fact]
        public void UipickPutsTheFeatsBackInTheStepWhoseCheckFails()
        {
            FairyFeatState st = Me.GetComponent<FairyFeatState>();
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
            VisEquipment vis = Me.GetComponent<VisEquipment>();
            int model0 = vis.m_modelIndex;
            Me.SetPlayerModel(1);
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
                Me.SetPlayerModel(model0);
                m_game.Type("!wait 2"); // the restored character's health settles before the next test
            }
        }
    }
}
