using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Job 19's rests as a player takes them: sitting (/sit) by a burning fire for a short rest, sleeping in a bed at
    /// night for a long rest.
    /// </summary>
    [Collection("game")]
    public class RestTests
    {
        private readonly StartedGame m_game;

        public RestTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Job 19: a short rest seated by a fire spends a hit die on lost health; a night in a bed brings it back.</summary>
        [Fact]
        public void ASeatBesideAFireGivesAShortRestAndANightInABedALongOne()
        {
            double clock = ZNet.instance.GetTimeSeconds();
            m_game.Type("class Fighter");
            m_game.Type("fef config set ShortRestSeconds 3");
            try
            {
                Me.SetHealth(Me.GetMaxHealth() / 2f);
                m_game.Type("fef dev cmd spawn fire_pit 2");
                Assert.Contains("Short rest: stay seated by the fire for 3 s", m_game.Type("/sit"));
                Assert.Contains("Short rest finished. Spent 1 hit die (0 left).", m_game.Type("!wait 4"));
                m_game.Type("/wave");
                Me.SetHealth(1f);
                m_game.Type("fef dev cmd spawn bed 2");
                m_game.Type("fef time morning");
                Assert.Contains("You can only sleep at night", m_game.Type("!key E"));
                m_game.Type("fef time night");
                Assert.Contains("Long rest: health, spell slots and abilities restored.", m_game.Type("!key E"));
                Assert.False(Me.IsSleeping());
                Assert.Equal(Me.GetMaxHealth(), Me.GetHealth());
                Assert.Equal(1, FifthEd.HitDiceLeft(Me));
            }
            finally
            {
                m_game.Type("/wave");
                m_game.Type("fef dev cmd kill");
                ZNet.instance.SetNetTime(clock);
                m_game.Type("fef config set ShortRestSeconds 60");
                m_game.Type("fef heal me");
                m_game.Type("class none");
                m_game.Type("!goto 0 0");
            }
        }
    }
}
