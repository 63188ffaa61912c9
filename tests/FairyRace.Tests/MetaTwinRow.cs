using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The Twinned and Careful metamagic options in play: a twinned single-target spell hits a second creature, and
    /// a concentration cast Careful keeps its save with advantage.
    /// </summary>
    [Collection("game")]
    public class MetaTwinRow
    {
        private readonly StartedGame m_game;

        public MetaTwinRow(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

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

        /// <summary>Twinned Blight hurts both Greydwarfs standing 3 m apart.</summary>
        [Fact]
        public void TwinnedRow()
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
                m_game.Type("!goto 0 0");
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 10");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!wait 1.2");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Metamagic: Twinned");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                var before = Character.GetAllCharacters().ToList();
                m_game.Type("fef spawn me Greydwarf 2");
                var two = Character.GetAllCharacters().Except(before).ToList();
                Assert.Equal(2, two.Count);
                two[1].transform.position = two[0].transform.position + Vector3.right * 3f;
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.Blight, 4);
                m_game.Type("!goto Greydwarf");
                Assert.Contains("Metamagic: Twinned on your next spell.", m_game.Type("!key G"));
                string cast = m_game.Type("!key P");
                m_game.Type("!wait 0.5");
                Assert.True(two.All(c => c.IsDead() || c.GetHealth() < c.GetMaxHealth()), cast + m_game.Type("!screen"));
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef despawn");
                m_game.Type("fef heal me");
                m_game.Type("!goto 0 0");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>Fog Cloud cast Careful rolls its concentration save with two dice, and a Blur cast after it without Careful with one.</summary>
        [Fact]
        public void CarefulRow()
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
                m_game.Type("!goto 0 0");
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 10");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef config set ConcentrationDivisor 1");
                m_game.Type("!wait 1.2");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Quickened"); // a fourth option needs one of the three defaults unpicked
                m_game.Type("!click Careful");
                m_game.Type("!click Metamagic: Careful");
                m_game.Type("!click X");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.FogCloud, 1);
                m_game.Type("!look 0 -25");
                Assert.Contains("Metamagic: Careful on your next spell.", m_game.Type("!key G"));
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.FogCloud, Me.GetComponent<FairyTraits>().Concentrating);
                var old = FefDiceLog.Lines.ToList();
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                string save = FefDiceLog.Lines.Except(old).Last(l => l.Contains("CON save (concentration)"));
                Assert.Matches(@"\(concentration\) \d+/\d+[+-]", save);
                Pick(FairyAbility.Blur, 2); // a concentration spell of its own code, cast without Careful: one die
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.Blur, Me.GetComponent<FairyTraits>().Concentrating);
                m_game.Type("fef heal me");
                old = FefDiceLog.Lines.ToList();
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                Assert.Matches(@"\(concentration\) \d+[+-]", FefDiceLog.Lines.Except(old).Last(l => l.Contains("CON save (concentration)")));
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                Me.GetComponent<FairyTraits>().EndConcentrationByChoice();
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view, wherever the test stopped
                m_game.Type("fef config reset ConcentrationDivisor");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
