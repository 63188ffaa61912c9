using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The sorcerer's Heightened metamagic in play.</summary>
    [Collection("game")]
    public class MetaHeightRow
    {
        private readonly StartedGame m_game;

        public MetaHeightRow(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Heightened armed with G: the first creature's save against the next spell rolls two dice (disadvantage).</summary>
        [Fact]
        public void HeightenedRow()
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
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 10");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!key L"); // the three default picks are full: Twinned makes room for Heightened
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Twinned");
                m_game.Type("!click Heightened");
                m_game.Type("!click X");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Metamagic: Heightened");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                m_game.Type("fef dev cmd spawn Greydwarf 2");
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                m_game.Type("!key LeftControl+O"); // Hold Person picked in the spellbook
                m_game.Type("!key 2");
                m_game.Type("!key LeftControl+O");
                for (int i = 0; i < 40 && Me.GetComponent<FairyTraits>().SelectedSpellForHud != FairyAbility.HoldPerson; i++)
                {
                    m_game.Type("!key O");
                }
                Assert.Contains("Metamagic: Heightened on your next spell.", m_game.Type("!key G"));
                m_game.Type("!goto Greydwarf");
                m_game.Type("!key P");
                string save = FefDiceLog.Lines.LastOrDefault(l => l.Contains(" WIS save ")) ?? "no save line";
                Assert.Matches(@" WIS save \(HoldPerson\) \d+/\d+[+-]", save);
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef dev cmd kill");
                m_game.Type("!goto 0 0");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
