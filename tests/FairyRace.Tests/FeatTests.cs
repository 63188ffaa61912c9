using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Job 5's passive feats, each taken with the feat command and read where the game deals with it.</summary>
    [Collection("game")]
    public class FeatTests
    {
        private readonly StartedGame m_game;

        public FeatTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>
        /// A row a feat: Battle Mage's concentration save rolls two dice; Fortune's Favored rolls a failed save again,
        /// then waits; Element-Bound's spell and Venomcrafter's poison reach a resistant Shambling Mound in full; Far
        /// Caster's Fire Bolt and Eldritch Spear's beam fly farther; Shieldwall Guard's hit stops a Greydwarf;
        /// Mead-Hall Brawler's fists hit harder; Cleaver's slash slows; Battering Rush's hit while running hits
        /// harder and pushes; Witch Hunter takes less from a Charred Mage; Seasoned Rider's Lox takes less; War
        /// Chief's night in a bed gives +15 max health.
        /// </summary>
        [Fact]
        public void EachPassiveFeatDoesWhatItsTextSays()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            var fx = Me.GetComponent<FairyFeatsExtraState>();
            var traits = Me.GetComponent<FairyTraits>();
            string bound = FairyRacePlugin.ElementBoundType.Value.ToString();
            double clock = ZNet.instance.GetTimeSeconds();
            var mine = new List<GameObject>();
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
                traits.ResetSpellCooldownForTest(FairyAbility.FireBolt);
                traits.ResetSpellCooldownForTest(FairyAbility.FogCloud); // the metamagic test casts it too
                Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
                m_game.Type("!goto -300 300"); // a spot no other test uses
                m_game.Type("fef uninspire me");
                m_game.Type("class Wizard");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 5");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef config set ConcentrationDivisor 1");
                m_game.Type("!wait 1.2");

                // Battle Mage: the concentration save after a hit rolls two dice.
                Assert.Contains("BattleMage granted", m_game.Type("feat BattleMage on"));
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.FogCloud, 1);
                m_game.Type("!look 0 -25");
                string cast = m_game.Type("!key P");
                Assert.True(traits.Concentrating == FairyAbility.FogCloud, cast);
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                Assert.Matches(@"\(concentration\) \d+/\d+[+-]", FefDiceLog.Lines.Last(l => l.Contains("CON save (concentration)")));
                traits.EndConcentrationByChoice();
                m_game.Type("fef heal me");
                Level();

                // Fortune's Favored: a failed save is rolled again, then not again until the wait is over.
                m_game.Type("feat FortunesFavored on");
                Assert.Contains(", Fortune's Favored ", m_game.Type("fef save me dex 40"));
                Assert.DoesNotContain("Fortune's Favored", m_game.Type("fef save me dex 40"));

                // Element-Bound: Fire Bolt with fire set lands twice what it does with frost set on a mound that resists
                // fire and poison; Venomcrafter: Serpentblood's Poison Spray (no spell) twice what it does without.
                m_game.Type("fef config set Combat.DiceRolls false"); // no d20 to double, halve or miss a hit
                m_game.Type("feat MagicInitiate on");
                m_game.Type("feat ElementBound on");
                m_game.Type("race Serpentblood");
                m_game.Type("fef spawn me ShamblingMound 1");
                Character mound = Character.GetAllCharacters().Single(c => !c.IsPlayer());
                Assert.Equal(HitData.DamageModifier.Resistant, mound.GetDamageModifiers().m_fire);
                m_game.Type("fef freeze nearest ShamblingMound"); // it doesn't down the player between casts
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.FireBolt, 0);
                m_game.Type("fef config set ElementBoundType Frost");
                float resisted = Taken(mound, "P", h => h.m_fire);
                m_game.Type("fef config set ElementBoundType Fire");
                traits.ResetSpellCooldownForTest(FairyAbility.FireBolt);
                Assert.Equal(2f * resisted, Taken(mound, "P", h => h.m_fire), 3);
                resisted = Taken(mound, "H", h => h.m_poison);
                m_game.Type("feat Venomcrafter on");
                m_game.Type("!wait 6.5");
                Assert.Equal(2f * resisted, Taken(mound, "H", h => h.m_poison), 3);
                m_game.Type("fef unfreeze nearest ShamblingMound");
                m_game.Type("fef despawn");
                m_game.Type("race none");
                m_game.Type("feat none");

                // Far Caster: a Fire Bolt flies twice as far.
                Level();
                m_game.Type("!look 0 " + (Me.m_lookPitch + 60f).ToString(CultureInfo.InvariantCulture)); // up, so a bolt flies its full time
                m_game.Type("class Sorcerer");
                m_game.Type("!wait 2.5");
                traits.ResetSpellCooldownForTest(FairyAbility.FireBolt);
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                float plain = Reach();
                m_game.Type("!wait 4");
                m_game.Type("feat FarCaster on");
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.InRange(Reach() / plain, 1.9f, 2.1f);
                m_game.Type("feat FarCaster off");

                // Eldritch Spear: Z's beam flies 2.5 times as far.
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
                m_game.Type("!wait 8");
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                Assert.InRange(Reach() / plain, 2.4f, 2.6f);
                Level();
                m_game.Type("!wait 2.5"); // the beam burns out
                m_game.Type("class none");

                // Shieldwall Guard: a hit stops a Greydwarf (with health enough to take no stagger from damage).
                m_game.Type("!goto -700 300"); // clear ground for the push
                m_game.Type("fef dev cmd spawn Greydwarf 1");
                Character gd = FefDevLoop.LastSpawn.GetComponent<Character>();
                gd.SetMaxHealth(100000f);
                gd.SetHealth(100000f);
                m_game.Type("fef freeze nearest Greydwarf"); // its blows don't down the player between the rows
                m_game.Type("feat ShieldwallGuard on");
                Hit(gd, Skills.SkillType.Unarmed);
                Assert.True(gd.IsStaggering(), "Shieldwall Guard's hit didn't stop it");
                m_game.Type("feat ShieldwallGuard off");
                m_game.Type("!wait 1.2");

                // Mead-Hall Brawler: an unarmed hit deals a quarter more, a club's the same.
                plain = Hit(gd, Skills.SkillType.Unarmed);
                m_game.Type("feat MeadHallBrawler on");
                Assert.Equal(plain * 1.25f, Hit(gd, Skills.SkillType.Unarmed), 2);
                Assert.Equal(plain, Hit(gd, Skills.SkillType.Clubs), 2);
                m_game.Type("feat MeadHallBrawler off");

                // Cleaver: a slashing hit slows, a club's doesn't.
                int slow = "SE_FairyFrostSlow".GetStableHashCode();
                m_game.Type("feat Cleaver on");
                Hit(gd, Skills.SkillType.Clubs);
                Assert.False(gd.GetSEMan().HaveStatusEffect(slow));
                Hit(gd, Skills.SkillType.Swords, true);
                Assert.True(gd.GetSEMan().HaveStatusEffect(slow), "Cleaver's slash didn't slow it");
                m_game.Type("feat Cleaver off");

                // Battering Rush: standing the hit is the same; sprinting at it, a quarter more and a push.
                m_game.Type("feat BatteringRush on");
                m_game.Type("!goto Greydwarf");
                Assert.Equal(plain, Hit(gd, Skills.SkillType.Clubs), 2);
                Input.SetKey(KeyCode.W, true);
                Input.SetKey(KeyCode.LeftShift, true);
                m_game.Type("!wait 0.2");
                Assert.True(Me.IsRunning());
                Assert.Equal(plain * 1.25f, Hit(gd, Skills.SkillType.Clubs), 2);
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                Assert.NotNull(gd.GetComponent<FefSlide>()); // the push's slide (how far it goes depends on what stands behind)
                m_game.Type("feat BatteringRush off");
                ZNetScene.instance.Destroy(gd.gameObject);
                m_game.Type("fef heal me");

                // Witch Hunter: a Charred Mage's hit takes 30% less.
                m_game.Type("fef dev cmd spawn Charred_Mage 6");
                Character mage = FefDevLoop.LastSpawn.GetComponent<Character>();
                mine.Add(mage.gameObject);
                plain = Drop(Me, mage);
                m_game.Type("feat WitchHunter on");
                Assert.Equal(plain * 0.7f, Drop(Me, mage), 3);
                ZNetScene.instance.Destroy(mage.gameObject);

                // Seasoned Rider: the Lox the player rides takes 30% less.
                m_game.Type("fef dev cmd spawn Lox 3");
                Character lox = FefDevLoop.LastSpawn.GetComponent<Character>();
                mine.Add(lox.gameObject);
                m_game.Type("fef dev cmd saddle on");
                m_game.Type("!wait 1");
                FefMounted.TestRoll = 15;
                m_game.Type("!goto Lox");
                m_game.Type("!look 0 20");
                m_game.Type("!key E");
                m_game.Type("!look 0 -20");
                Assert.True(Me.IsRiding());
                plain = Drop(lox, null); // the rider's own blow would be a mounted one
                m_game.Type("feat SeasonedRider on");
                Assert.Equal(plain * 0.7f, Drop(lox, null), 3);
                Me.StopDoodadControl();

                // War Chief: a night in a bed gives +15 max health.
                ZNet.instance.SetNetTime(clock + 10 * EnvMan.instance.m_dayLengthSec); // a day no other test slept on
                float max = Me.GetMaxHealth();
                m_game.Type("feat WarChief on");
                m_game.Type("fef dev cmd spawn bed 2");
                mine.Add(FefDevLoop.LastSpawn);
                m_game.Type("fef time night");
                Assert.Contains("Long rest", m_game.Type("!key E"));
                m_game.Type("!wait 1");
                Assert.Matches(@"health \d+/" + (max + 15) + ",", m_game.Type("fef info me"));
            }
            finally
            {
                Input.SetKey(KeyCode.W, false);
                Input.SetKey(KeyCode.LeftShift, false);
                fx.LuckyReadyAt = 0f;
                FefMounted.TestRoll = -1;
                Me.StopDoodadControl();
                traits.EndConcentrationByChoice();
                traits.ResetSpellCooldownForTest(FairyAbility.FireBolt);
                FefBuffs.Remove(Me, "WarChief");
                Level();
                m_game.Type("!wait 2.5"); // the last bolt burns out
                m_game.Type("fef unfreeze nearest ShamblingMound");
                m_game.Type("fef unfreeze nearest Greydwarf");
                Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
                mine.FindAll(go => go != null).ForEach(go => ZNetScene.instance.Destroy(go));
                ZNet.instance.SetNetTime(clock);
                m_game.Type("feat none");
                m_game.Type("fef config set ElementBoundType " + bound);
                m_game.Type("fef config set Combat.DiceRolls true");
                m_game.Type("fef config reset ConcentrationDivisor");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef revive me");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("race none");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep)
                {
                    data[kv.Key] = kv.Value;
                }
                Me.GetComponent<FairyFeatState>().ReloadFromSave();
                m_game.Type("!goto 0 0");
            }
        }

        /// <summary>A level view, wherever the test looked.</summary>
        private void Level()
        {
            m_game.Type("!look 0 " + Me.m_lookPitch.ToString(CultureInfo.InvariantCulture));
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

        /// <summary>Presses the key that casts at the creature; the part of the hit it took in one element.</summary>
        private float Taken(Character target, string key, System.Func<HitData.DamageTypes, float> part)
        {
            target.m_lastHit = null;
            m_game.Type("!goto ShamblingMound");
            m_game.Type("!key " + key);
            m_game.Type("!wait 0.3");
            Assert.NotNull(target.m_lastHit);
            Assert.True(part(target.m_lastHit.m_damage) > 0f);
            return part(target.m_lastHit.m_damage);
        }

        /// <summary>How far from where it set out (3 m ahead of the eye) the one spell bolt in flight gets before it burns out.</summary>
        private static float Reach()
        {
            Vector3 from = Me.GetEyePoint() + Me.GetLookDir() * 3f;
            float far = 0f;
            for (int i = 0; i < 600; i++)
            {
                var bolt = Object.FindObjectsOfType<FairySpellProjectile>().SingleOrDefault();
                if (bolt == null)
                {
                    break;
                }
                far = Vector3.Distance(from, bolt.transform.position);
                Start.Host.RunFrames(1);
            }
            return far;
        }

        /// <summary>A hit of 10 from the player; returns the health it took.</summary>
        private static float Hit(Character target, Skills.SkillType skill, bool slash = false)
        {
            var hit = new HitData { m_skill = skill, m_point = target.GetCenterPoint(), m_dir = target.transform.position - Me.transform.position };
            if (slash)
            {
                hit.m_damage.m_slash = 10f;
            }
            else
            {
                hit.m_damage.m_blunt = 10f;
            }
            hit.SetAttacker(Me);
            float before = target.GetHealth();
            target.Damage(hit);
            return before - target.GetHealth();
        }

        /// <summary>The health a 10-fire hit (from by, if given) takes off c at full health, with the same dice every time.</summary>
        private static float Drop(Character c, Character by)
        {
            c.SetHealth(c.GetMaxHealth());
            float before = c.GetHealth();
            Random.InitState(7);
            c.Damage(new HitData { m_damage = { m_fire = 10f }, m_point = c.GetCenterPoint(), m_dir = Vector3.forward, m_attacker = by != null ? by.GetZDOID() : ZDOID.None });
            return before - c.GetHealth();
        }
    }
}
