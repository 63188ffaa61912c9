using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The self-test typed into the console puts back what its steps changed on the character.</summary>
    [Collection("game")]
    public class Tmp61StaTests
    {
        private readonly StartedGame m_game;

        public Tmp61StaTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>uipick2 picks Neutral Good for its pages; a character that never chose an alignment has none afterwards.</summary>
        [Fact]
        public void TheUipick2SelftestLeavesACharacterWithNoAlignmentWithoutOne()
        {
            string had = Me.m_customData.TryGetValue(FefAlignment.Key, out string a) ? a : null;
            Me.m_customData.Remove(FefAlignment.Key);
            try
            {
                m_game.Type("selftest uipick2");
                for (int i = 0; i < 6000 && FairySelfTest.Running; i += 10)
                {
                    Start.Host.RunFrames(10);
                }
                Assert.False(FairySelfTest.Running, "selftest still running");
                Assert.Contains("PASS uipick2: everything put back", FairySelfTest.Lines);
                Assert.False(FefAlignment.HasChosen(Me), "the character kept the alignment " + FefAlignment.Get(Me));
                Assert.Contains("alignment U", m_game.Type("fef info me"));
            }
            finally
            {
                if (had != null)
                {
                    FefAlignment.Set(Me, had, true);
                }
            }
        }
    }
}
