using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Checks for reviewed mends (group C).</summary>
    [Collection("game")]
    public class TmpGcTests
    {
        private readonly StartedGame m_game;

        public TmpGcTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Shapechange cast again while shaped lasts its own time, not the first cast's.</summary>
        [Fact]
        public void ShapechangeCastAgainKeepsTheNewShapeForItsFullTime()
        {
            var v = Me.GetComponent<WildShapeVisual>();
            var traits = Me.GetComponent<FairyTraits>();
            Assert.NotNull(v);
            m_game.Type("race Fairy"); // a fairy may hold a beast's shape
            try
            {
                FefShapechange.Take(Me, "wolf", 3f, traits);
                Start.Host.RunFrames(60);
                FefShapechange.Take(Me, "wolf", 30f, traits);
                Start.Host.RunFrames(4 * 60);
                Assert.True(v.Active, "the second shape ended at the first cast's deadline");
            }
            finally
            {
                if (v.Active) v.Exit();
                FefBuffs.Remove(Me, "Shapechange");
                m_game.Type("race none");
            }
        }
    }
}
