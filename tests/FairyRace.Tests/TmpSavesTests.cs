using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class TmpSavesTests
    {
        private readonly StartedGame m_game;

        public TmpSavesTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>
        /// The two save feats in play: Battle Mage rolls the concentration save after a hit with two dice,
        /// Fortune's Favored rolls a failed save again, then waits a minute before it does so again.
        /// </summary>
        [Fact]
        public void BattleMageAndFortunesFavoredReachTheSaves()
        {
            var data = Me.m_customData;
            var keep = new System.Collections.Generic.Dictionary<string, string>(data);
            Vector3 at = Me.transform.position;
            var fx = Me.GetComponent<FairyFeatsExtraState>();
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
                fx.LuckyReadyAt = 0f; // a wait left by another test
                Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
                m_game.Type("!goto -300 300"); // a spot no other test uses
                m_game.Type("fef uninspire me");
                m_game.Type("class Wizard");
                m_game.Type("fef level set me 4");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef config set ConcentrationDivisor 1");
                m_game.Type("!wait 1.2");

                // Battle Mage: the concentration save after a hit rolls two dice.
                Assert.Contains("BattleMage granted", m_game.Type("feat BattleMage on"));
                Pick(FairyAbility.FogCloud, 1);
                m_game.Type("!look 0 -25");
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.FogCloud, Me.GetComponent<FairyTraits>().Concentrating);
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                Assert.Matches(@"\(concentration\) \d+/\d+[+-]", FefDiceLog.Lines.Last(l => l.Contains("CON save (concentration)")));

                // Fortune's Favored: a failed save is rolled again, then not again until the wait is over.
                Assert.Contains("FortunesFavored granted", m_game.Type("feat FortunesFavored on"));
                Assert.Contains(", Fortune's Favored ", m_game.Type("fef save me dex 40"));
                Assert.DoesNotContain("Fortune's Favored", m_game.Type("fef save me dex 40"));
                m_game.Type("!wait 61");
                Assert.Contains(", Fortune's Favored ", m_game.Type("fef save me dex 40"));
            }
            finally
            {
                fx.LuckyReadyAt = 0f;
                Me.GetComponent<FairyTraits>().EndConcentrationByChoice();
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view
                m_game.Type("feat BattleMage off");
                m_game.Type("feat FortunesFavored off");
                m_game.Type("fef config reset ConcentrationDivisor");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                m_game.Type(System.FormattableString.Invariant($"!goto {at.x} {at.z}"));
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>Presses O until the spellbook's pick (after a jump to the spell's level) is the spell.</summary>
        private void Pick(FairyAbility spell, int level)
        {
            m_game.Type("!key LeftControl+O");
            m_game.Type("!key " + level);
            m_game.Type("!key LeftControl+O");
            for (int i = 0; i < 40 && Me.GetComponent<FairyTraits>().SelectedSpellForHud != spell; i++)
            {
                m_game.Type("!key O");
            }
            Assert.Equal(spell, Me.GetComponent<FairyTraits>().SelectedSpellForHud);
        }
    }
}
