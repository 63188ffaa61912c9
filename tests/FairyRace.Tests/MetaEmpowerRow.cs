using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The hand-coded spell bolts take the sorcerer's Empowered metamagic and the warlock's Agonizing Blast.
    /// </summary>
    [Collection("game")]
    public class MetaEmpowerRow
    {
        private readonly StartedGame m_game;

        public MetaEmpowerRow(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>The damage the one bolt in flight was spawned with (the bolt lives 1.2 s with nothing ahead).</summary>
        private static HitData.DamageTypes Bolt()
            => (HitData.DamageTypes)typeof(FairySpellProjectile).GetField("_damage", BindingFlags.NonPublic | BindingFlags.Instance)
                .GetValue(UnityEngine.Object.FindObjectsOfType<FairySpellProjectile>().Single());

        /// <summary>An Empowered Fire Bolt (Z) flies with a quarter more fire than a plain one.</summary>
        [Fact]
        public void EmpoweredFireBoltRow()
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
                m_game.Type("fef level set me 3");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!wait 1.2");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Metamagic: Empowered");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                float plain = Bolt().m_fire;
                m_game.Type("!wait 5");
                Assert.Contains("Metamagic: Empowered on your next spell.", m_game.Type("!key G"));
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.True(plain > 0f);
                Assert.Equal(plain * 1.25f, Bolt().m_fire, 3);
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                m_game.Type("!wait 1.5"); // the bolt burns out
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>With Agonizing Blast picked, each Eldritch Blast beam carries the CHA modifier twice more.</summary>
        [Fact]
        public void AgonizingBlastRow()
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
                m_game.Type("class Warlock");
                m_game.Type("fef abilities set me CHA 18"); // +4
                m_game.Type("fef level set me 2"); // one beam
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!wait 1.2");
                Assert.True(FefClassFeatures.HasInvocation(Me, "AgonizingBlast")); // a default pick
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                float with = Bolt().m_blunt;
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Agonizing Blast"); // unpicked
                m_game.Type("!click X");
                Assert.False(FefClassFeatures.HasInvocation(Me, "AgonizingBlast"));
                m_game.Type("!wait 8");
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                Assert.Equal(Bolt().m_blunt + 2 * FifthEd.Mod(Me, Abil.CHA), with, 3);
                Assert.Equal(4, FifthEd.Mod(Me, Abil.CHA));
            }
            finally
            {
                m_game.Type("!wait 1.5"); // the beam burns out
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
