using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// A folk that always flies fights with its strike (job 30), and Harness Divine Power keeps the Channel
    /// Divinity when there is no slot to give back (job 23).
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

        /// <summary>Job 23: a cleric with no spent slot who harnesses divine power keeps the Channel Divinity for Turn Undead.</summary>
        [Fact]
        public void HarnessWithNoSpentSlotKeepsTheChannelDivinity()
        {
            m_game.Type("fef config set OptionalClassFeatures true");
            m_game.Type("class Cleric");
            m_game.Type("fef level set me 3");
            m_game.Type("!wait 2.5"); // Session Zero opens on its own once a class is picked
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            try
            {
                FifthEd.LongRest(Me);
                for (int i = 0; i < 6 && FefClassFeatures.Selected(Me)?.Id != "HarnessDivinePower"; i++)
                {
                    m_game.Type("!key LeftShift+G");
                }
                Assert.Contains("you have no spent slot to regain", m_game.Type("!key G"));
                Assert.Equal(1, FifthEd.ResourceLeft(Me, "ChannelDivinity"));
                m_game.Type("!wait 1");
                m_game.Type("!key LeftShift+G");
                Assert.Contains("Turn Undead!", m_game.Type("!key G"));
            }
            finally
            {
                m_game.Type("fef config set OptionalClassFeatures false");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                FifthEd.LongRest(Me);
            }
        }
    }
}
