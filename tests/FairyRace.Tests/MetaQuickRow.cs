using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Quickened metamagic: the armed cast starts no recast wait, the next one waits again.
    /// </summary>
    [Collection("game")]
    public class MetaQuickRow
    {
        private readonly StartedGame m_game;

        public MetaQuickRow(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        [Fact]
        public void QuickenedRow()
        {
            var data = Me.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape");
            }
            if (FefSessionZero.IsOpen)
            {
                m_game.Type("!click Later");
            }
            try
            {
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt); // a wait left by another row
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16");
                m_game.Type("fef level set me 3");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!wait 1.2");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Metamagic: Quickened");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                int left = FifthEd.ResourceLeft(Me, "SorceryPoints");
                Assert.True(left >= 2, "sorcery points " + left);
                Assert.Contains("Metamagic: Quickened on your next spell.", m_game.Type("!key G"));
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.Equal(left - 2, FifthEd.ResourceLeft(Me, "SorceryPoints"));
                m_game.Type("!wait 0.3");
                string second = m_game.Type("!key Z");
                Assert.DoesNotContain("Fire Bolt is recharging", second);
                Assert.Contains("A mote of fire streaks out!", second);
                m_game.Type("!wait 0.3");
                Assert.Contains("Fire Bolt is recharging", m_game.Type("!key Z"));
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt);
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
