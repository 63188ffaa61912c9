using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The melee feats read beside their siblings where a hit reaches a creature.</summary>
    [Collection("game")]
    public class TmpMeleeTests
    {
        private readonly StartedGame m_game;

        public TmpMeleeTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>A hit of 10 from the player; returns the health it took.</summary>
        private static float Hit(Character target, Skills.SkillType skill, bool slash = false)
        {
            var hit = new HitData { m_skill = skill, m_point = target.GetCenterPoint(), m_dir = target.transform.position - Me.transform.position };
            if (slash) hit.m_damage.m_slash = 10f;
            else hit.m_damage.m_blunt = 10f;
            hit.SetAttacker(Me);
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }

        /// <summary>
        /// Shieldwall Guard's swing staggers a Greydwarf; Mead-Hall Brawler's unarmed hit deals 1.25 times;
        /// Cleaver's slashing hit slows; Battering Rush's hit while running deals 1.25 times and pushes.
        /// </summary>
        [Fact]
        public void MeleeFeatsStaggerHitHarderSlowAndPush()
        {
            m_game.Type("!goto -700 300");
            m_game.Type("fef config set Combat.DiceRolls false"); // no d20: each hit deals the same
            m_game.Type("fef dev cmd spawn Greydwarf 1");
            Character gd = FefDevLoop.LastSpawn.GetComponent<Character>();
            gd.SetMaxHealth(100000f); // no stagger from damage, and it outlasts the hits
            gd.SetHealth(100000f);
            try
            {
                m_game.Type("feat ShieldwallGuard");
                m_game.Type("!goto Greydwarf");
                m_game.Type("!key W 0.15"); // a step into the fists' reach
                m_game.Type("!key Mouse0");
                m_game.Type("!wait 0.3");
                Assert.True(gd.GetHealth() < 100000f, "the swing missed");
                Assert.True(gd.IsStaggering(), "Shieldwall Guard's hit didn't stop it");
                m_game.Type("feat ShieldwallGuard off");
                m_game.Type("!wait 1.2");

                float plain = Hit(gd, Skills.SkillType.Unarmed);
                m_game.Type("feat MeadHallBrawler");
                Assert.Equal(plain * 1.25f, Hit(gd, Skills.SkillType.Unarmed), 2);
                Assert.Equal(plain, Hit(gd, Skills.SkillType.Clubs), 2);
                m_game.Type("feat MeadHallBrawler off");

                int slow = "SE_FairyFrostSlow".GetStableHashCode();
                m_game.Type("feat Cleaver");
                Hit(gd, Skills.SkillType.Clubs);
                Assert.False(gd.GetSEMan().HaveStatusEffect(slow));
                Hit(gd, Skills.SkillType.Swords, true);
                Assert.True(gd.GetSEMan().HaveStatusEffect(slow), "Cleaver's slash didn't slow it");
                m_game.Type("feat Cleaver off");

                m_game.Type("feat BatteringRush");
                m_game.Type("!goto Greydwarf");
                Assert.Equal(plain, Hit(gd, Skills.SkillType.Clubs), 2);
                Input.SetKey(KeyCode.W, true); // the player sprints at it
                Input.SetKey(KeyCode.LeftShift, true);
                m_game.Type("!wait 0.2");
                Assert.True(Me.IsRunning());
                Vector3 at = gd.transform.position;
                Assert.Equal(plain * 1.25f, Hit(gd, Skills.SkillType.Clubs), 2);
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                m_game.Type("!wait 0.5");
                Assert.True(Vector3.Distance(at, gd.transform.position) > 1f, "pushed " + Vector3.Distance(at, gd.transform.position) + " m");
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                foreach (string f in new[] { "ShieldwallGuard", "MeadHallBrawler", "Cleaver", "BatteringRush" })
                {
                    m_game.Type("feat " + f + " off");
                }
                m_game.Type("fef config set Combat.DiceRolls true");
                m_game.Type("fef dev cmd kill");
                m_game.Type("fef heal me");
                m_game.Type("!goto 0 0");
            }
        }
    }
}
