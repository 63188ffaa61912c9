using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Far Caster and Eldritch Spear lengthen the bolts of the Z key.</summary>
    [Collection("game")]
    public class TmpBoltsTests
    {
        private readonly StartedGame m_game;

        public TmpBoltsTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>
        /// Rows: a Fire Bolt with Far Caster flies twice as far; a warlock's Eldritch Blast with Eldritch Spear flies
        /// 2.5 times as far.
        /// </summary>
        [Fact]
        public void FarCasterAndEldritchSpearLengthenTheBolts()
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
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt); // a wait left by another test
                Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject)); // nothing for a bolt to hit
                m_game.Type("!goto -700 700");
                m_game.Type("!look 0 " + (Me.m_lookPitch + 60f).ToString(System.Globalization.CultureInfo.InvariantCulture)); // up, so a bolt flies its full time
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 5");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef featslot set me 1");
                m_game.Type("!wait 1.2");

                // Far Caster: a Fire Bolt flies twice as far
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                float plain = Reach();
                m_game.Type("!wait 4");
                Assert.Contains("gained the feat FarCaster", string.Join("\n", m_game.Type("fef feat grant me FarCaster")));
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.InRange(Reach() / plain, 1.9f, 2.1f);
                m_game.Type("fef feat revoke me FarCaster");

                // Eldritch Spear: Z's beam flies 2.5 times as far
                m_game.Type("class Warlock");
                m_game.Type("fef level set me 2"); // one beam
                m_game.Type("!wait 5");
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                plain = Reach();
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Agonizing Blast");
                m_game.Type("!click Eldritch Spear");
                m_game.Type("!click X");
                Assert.True(FefClassFeatures.HasInvocation(Me, "EldritchSpear"));
                m_game.Type("!wait 8");
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                Assert.InRange(Reach() / plain, 2.4f, 2.6f);
            }
            finally
            {
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt);
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view, wherever the test stopped
                m_game.Type("!wait 2.5"); // the last bolt burns out
                m_game.Type("fef feat revoke me FarCaster");
                m_game.Type("fef featslot set me 0");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                m_game.Type("!goto 0 0");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>How far from where it set out (3 m ahead of the eye) the one spell bolt in flight gets before it burns out.</summary>
        private static float Reach()
        {
            Vector3 from = Me.GetEyePoint() + Me.GetLookDir() * 3f;
            float far = 0f;
            for (int i = 0; i < 600; i++)
            {
                var bolt = UnityEngine.Object.FindObjectsOfType<FairySpellProjectile>().SingleOrDefault();
                if (bolt == null)
                {
                    break;
                }
                far = Vector3.Distance(from, bolt.transform.position);
                Start.Host.RunFrames(1);
            }
            return far;
        }
    }
}
