using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// A folk that always flies fights with its strike (job 30).
    /// </summary>
    [Collection("game")]
    public class Tmp61RulesTests
    {
        private readonly StartedGame m_game;

        public Tmp61RulesTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Job 30: an Imp always flies and has only its strike; spawned beside the player, it hits them.</summary>
        [Fact]
        public void AnImpThatAlwaysFliesAttacksWithItsStrike()
        {
            var before = Character.GetAllCharacters().ToList();
            m_game.Type("fef heal me");
            m_game.Type("fefmonster spawn Imp 1 1");
            Character imp = Character.GetAllCharacters().Except(before).Single();
            try
            {
                Assert.True(imp.IsFlying());
                for (int i = 0; i < 16 && Me.GetHealth() >= Me.GetMaxHealth(); i++)
                {
                    m_game.Type("!wait 0.5");
                }
                Assert.True(Me.GetHealth() < Me.GetMaxHealth(), "the Imp never attacked");
            }
            finally
            {
                ZNetScene.instance.Destroy(imp.gameObject);
                m_game.Type("fef heal me");
            }
        }
    }
}
