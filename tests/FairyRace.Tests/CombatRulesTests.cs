using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Rules of groups C, D and H of ../shared/jobs.md that combat rests on: the dice (jobs 19 and 47), saves and
    /// damage types (19), the turn budget and a creature's turn (26), round-gated heals, and falls (11).
    /// </summary>
    [Collection("game")]
    public class CombatRulesTests
    {
        private readonly StartedGame m_game;

        public CombatRulesTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>A creature of its own kind, so its cached 5e profile belongs to this test alone.</summary>
        private static Character Creature(string name, out FefProfile profile)
        {
            var c = new GameObject(name).AddComponent<Character>();
            c.m_name = name;
            profile = FefCreatures.Of(c);
            profile.Mods = new int[6];
            return c;
        }

        /// <summary>Job 19.</summary>
        [Fact]
        public void D20RollsCoverOneToTwentyAndAdvantageKeepsTheHigherDie()
        {
            var faces = new bool[21];
            for (int i = 0; i < 400; i++)
            {
                int straight = FifthEdCombat.RollD20(0, out int none);
                Assert.Equal(0, none);
                Assert.InRange(straight, 1, 20);
                faces[straight] = true;
                Assert.True(FifthEdCombat.RollD20(1, out int other) >= other);
                Assert.True(FifthEdCombat.RollD20(-1, out other) <= other);
                Assert.InRange(other, 1, 20);
            }
            Assert.All(Enumerable.Range(1, 20), f => Assert.True(faces[f], "face " + f + " never rolled"));
        }

        /// <summary>
        /// Job 47's /roll (typed as a chat line in HostTests): spaces and a subtracted modifier, one d20 when
        /// nothing is given, and one refused spec per check it fails.
        /// </summary>
        [Fact]
        public void ChatDiceAddTheModifierToTheRolledDice()
        {
            Match m = Regex.Match(FairyDice.Roll("3d8 - 2"), @"^rolls 3d8-2: (\d) \+ (\d) \+ (\d) - 2 = (-?\d+)$");
            Assert.True(m.Success);
            Assert.Equal(Enumerable.Range(1, 3).Sum(g => int.Parse(m.Groups[g].Value)) - 2, int.Parse(m.Groups[4].Value));
            Assert.Matches(@"^rolls d20: \d+", FairyDice.Roll(""));
            foreach (string bad in new[] { "abc", "0d6", "21d6", "2d1" })
            {
                Assert.Null(FairyDice.Roll(bad));
            }
        }

        /// <summary>Job 19: the log of the rolls shown on screen.</summary>
        [Fact]
        public void TheDiceLogKeepsTheNewestEightyRolls()
        {
            FefDiceLog.Add("");
            for (int i = 0; i < 85; i++)
            {
                FefDiceLog.Add("dicelog test roll " + i);
            }
            Assert.Equal(FefDiceLog.MaxLines, FefDiceLog.Lines.Count);
            Assert.Matches(@"^\d\d:\d\d:\d\d  dicelog test roll 5$", FefDiceLog.Lines[0]);
            Assert.EndsWith("  dicelog test roll 84", FefDiceLog.Lines.Last());
        }

        /// <summary>
        /// Job 19, a creature's save: d20 + ability modifier + the CR's proficiency bonus where it is proficient;
        /// advantage against magic with Magic Resistance; an immune condition is saved at once; a
        /// paralysed creature fails STR and DEX saves. Each goes to the dice log.
        /// </summary>
        [Fact]
        public void ACreatureSaveAddsItsProficiencyAndFollowsItsTraits()
        {
            Character c = Creature("FefRulesTestOgre", out FefProfile p);
            try
            {
                p.Cr = 8f;
                p.Mods[(int)Abil.DEX] = 1;
                p.SaveProfs.Add(Abil.DEX);

                Assert.False(FefSaves.Creature(c, Abil.DEX, 40, false, null, out string line));
                Assert.Matches(@"^FefRulesTestOgre DEX save \d+\+4 = \d+ vs DC 40$", line);
                Assert.EndsWith("Failure: " + line, FefDiceLog.Lines.Last());
                Assert.True(FefSaves.Creature(c, Abil.CON, 1, false, "Shatter", out line));
                Assert.Matches(@"^FefRulesTestOgre CON save \(Shatter\) \d+\+0 = ", line);

                p.MagicResistance = true;
                FefSaves.Creature(c, Abil.WIS, 10, true, null, out line);
                Match adv = Regex.Match(line, @"save (\d+)/(\d+)\+0 = ");
                Assert.True(adv.Success, line);
                Assert.True(int.Parse(adv.Groups[1].Value) >= int.Parse(adv.Groups[2].Value));
                FefSaves.Creature(c, Abil.WIS, 10, false, null, out line);
                Assert.DoesNotContain("/", line);

                p.CondImmune.Add(Cond.Charmed);
                Assert.True(FefSaves.Creature(c, Abil.WIS, 40, true, null, out line, Cond.Charmed));
                Assert.EndsWith("immune to charmed", line);

                FefCond.Apply(c, Cond.Paralyzed, 30f);
                Assert.False(FefSaves.Creature(c, Abil.DEX, 1, false, null, out line));
                Assert.Contains("fails automatically (helpless)", line);
                Assert.True(FefSaves.Creature(c, Abil.WIS, 1, false, null, out line));
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
        }

        /// <summary>
        /// Job 19, 5e damage types on the game's fields, and a creature's resistance, immunity and
        /// vulnerability to the types that share a field (the game applies its own for the rest).
        /// </summary>
        [Fact]
        public void DamageTypesRideTheirFieldsAndSharedTypesFollowTheCreaturesTraits()
        {
            Assert.Equal(10f, FefDamage.Make(Dmg5.Thunder, 10f).m_blunt);
            Assert.Equal(10f, FefDamage.Make(Dmg5.Acid, 10f).m_poison);
            Assert.Equal(10f, FefDamage.Make(Dmg5.Radiant, 10f).m_spirit);
            Assert.Equal(10f, FefDamage.Make(Dmg5.Cold, 10f).m_frost);
            Assert.Equal(10f, FefDamage.Make(Dmg5.Psychic, 10f).m_damage);

            var hit = new HitData();
            hit.m_damage.m_slash = 5f;
            hit.m_damage.m_fire = 8f;
            Assert.Equal(Dmg5.Fire, FefDamage.FromHit(hit));
            FefDamage.TagHit(hit, Dmg5.Psychic);
            Assert.Equal(Dmg5.Psychic, FefDamage.FromHit(hit));

            Character c = Creature("FefRulesTestGolem", out FefProfile p);
            try
            {
                p.Resist.Add(Dmg5.Thunder);
                p.Immune.Add(Dmg5.Psychic);
                p.Vuln.Add(Dmg5.Force);
                p.Resist.Add(Dmg5.Fire);
                Func<Dmg5, float, HitData> Hit = (t, n) =>
                {
                    var h = new HitData { m_damage = FefDamage.Make(t, n) };
                    h.m_damage.m_fire += 6f;
                    return h;
                };

                hit = Hit(Dmg5.Thunder, 10f);
                Assert.Equal("resists thunder", FefDamage.ApplyTrueDamageTraits(c, hit, Dmg5.Thunder));
                Assert.Equal(5f, hit.m_damage.m_blunt);
                Assert.Equal(6f, hit.m_damage.m_fire);
                hit = Hit(Dmg5.Psychic, 10f);
                Assert.Equal("immune to psychic", FefDamage.ApplyTrueDamageTraits(c, hit, Dmg5.Psychic));
                Assert.Equal(0f, hit.m_damage.m_damage);
                hit = Hit(Dmg5.Force, 10f);
                Assert.Equal("vulnerable to force", FefDamage.ApplyTrueDamageTraits(c, hit, Dmg5.Force));
                Assert.Equal(20f, hit.m_damage.m_damage);
                hit = Hit(Dmg5.Fire, 10f);
                Assert.Null(FefDamage.ApplyTrueDamageTraits(c, hit, Dmg5.Fire));
                Assert.Equal(16f, hit.m_damage.m_fire);

                bool was = FefDamage.TrueTypes.Value;
                FefDamage.TrueTypes.Value = false;
                try
                {
                    hit = Hit(Dmg5.Force, 10f);
                    Assert.Null(FefDamage.ApplyTrueDamageTraits(c, hit, Dmg5.Force));
                    Assert.Equal(10f, hit.m_damage.m_damage);
                }
                finally
                {
                    FefDamage.TrueTypes.Value = was;
                }

                // Radiant rides the spirit field, which only undead feel: on the living it moves to plain damage.
                p.Resist.Add(Dmg5.Radiant);
                hit = Hit(Dmg5.Radiant, 8f);
                Assert.Equal("resists radiant", FefDamage.ApplyRadiantBonus(c, hit, Dmg5.Radiant));
                Assert.Equal(0f, hit.m_damage.m_spirit);
                Assert.Equal(4f, hit.m_damage.m_damage);
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
        }

        /// <summary>
        /// Job 26, 2014 turn: Dash and Disengage take the hasted action before the Action, Dodge only the Action;
        /// Use an Object takes the free interaction, then the hasted action, then the Action.
        /// </summary>
        [Fact]
        public void TheHastedActionIsSpentFirstButNeverOnDodge()
        {
            var b = new FefBudget { SpeedFt = 30f, HasteActions = 1 };
            Assert.Equal("free", b.Interact(true));
            Assert.Equal("haste", b.Interact(false));
            Assert.Equal("haste", b.Interact(true));
            Assert.Equal("action", b.Interact(true));
            Assert.Null(b.Interact(true));
            Assert.False(b.Spent);
            b.Bonus = 0;
            b.UsedFt = 29.97f;
            Assert.True(b.Spent);

            b = new FefBudget { SpeedFt = 30f, HasteActions = 1 };
            Assert.True(b.SpendLimitedAction());
            Assert.Equal(0, b.HasteActions);
            Assert.Equal(1, b.Actions);
            Assert.True(b.SpendLimitedAction());
            Assert.False(b.SpendLimitedAction());

            // The typed dodge in RulesTests has no hasted action left; here one is, and Dodge still refuses it.
            FefTurnBudget.Local = new FefBudget { SpeedFt = 30f, Actions = 0, HasteActions = 1 };
            try
            {
                Assert.Equal("No action left.", FefTurnBudget.Dodge());
                Assert.Equal(1, FefTurnBudget.Local.HasteActions);
            }
            finally
            {
                FefTurnBudget.Local = null;
            }
        }

        /// <summary>Job 26: a Greydwarf spawned ahead walks up to the player on its turn of a fight and swings at them.</summary>
        [Fact]
        public void ACreatureMovesAndSwingsOnItsTurn()
        {
            m_game.Type("fef dev cmd spawn Greydwarf 6");
            try
            {
                m_game.Type("fef combat start");
                FefCombat.LastCreatureTurn = "";
                // initiative is rolled for 2.5 s; the player's own turn is passed on
                for (int i = 0; i < 30 && !FefCombat.LastCreatureTurn.Contains(": done after"); i++)
                {
                    m_game.Type(FefCombat.MyTurn ? "fef combat next" : "!wait 0.5");
                }
                Assert.Matches(@"^\$enemy_greydwarf: done after .*, moved [1-9]\d* ft, swings 1, attacks left 0", FefCombat.LastCreatureTurn);
            }
            finally
            {
                m_game.Type("fef combat end");
                m_game.Type("fef dev cmd kill");
                m_game.Type("fef revive me");
                m_game.Type("fef heal me");
            }
        }

        /// <summary>Job 26: a Greydwarf the DM takes out of the fight with fef combat remove stays out (the 2 s join scan doesn't bring it back) while the other fights on.</summary>
        [Fact]
        public void ACreatureTakenOutOfTheFightStaysOut()
        {
            m_game.Type("fef spawn me Greydwarf 2");
            try
            {
                m_game.Type("fef combat start");
                m_game.Type("!wait 2");
                string n = Regex.Match(m_game.Type("fef combat list"), @"#(\d+) +\d+  \[enemy greydwarf\]").Groups[1].Value;
                Assert.Contains("leaves the fight", m_game.Type("fef combat remove #" + n));
                m_game.Type("!wait 3");
                string list = m_game.Type("fef combat list");
                Assert.Single(Regex.Matches(list, @"greydwarf\](?! - out)"));
            }
            finally
            {
                m_game.Type("fef combat end");
                m_game.Type("fef despawn");
                m_game.Type("fef revive me");
                m_game.Type("fef heal me");
            }
        }

        /// <summary>Job 11: the same 20 m drop leaves a gliding Fairy unhurt and downs a Human (flight ended, race changed in the air).</summary>
        [Fact]
        public void ATwentyMetreFallDownsAHumanButNotAGlidingFairy()
        {
            m_game.Type("race Fairy");
            float hp = Me.GetHealth();
            try
            {
                m_game.Type("!key F");
                m_game.Type("!key Space 3.4");
                m_game.Type("!key F");
                m_game.Type("!wait 15");
                Assert.True(Me.GetHealth() >= hp, Me.GetHealth() + " HP after the glide, " + hp + " before");
                m_game.Type("!key F");
                m_game.Type("!key Space 3.4");
                m_game.Type("!key F");
                m_game.Type("race Human");
                Assert.Contains("You're down!", m_game.Type("!wait 4"));
            }
            finally
            {
                m_game.Type("fef revive me");
                m_game.Type("fef heal me");
                m_game.Type("race none");
            }
        }

        /// <summary>Job 26: regeneration gated to once a round; out of a fight it waits for the next six-second round.</summary>
        [Fact]
        public void ARoundGatedHealComesOncePerRound()
        {
            Player p = Start.Host.LocalPlayer;
            string key = "rulestest-" + Guid.NewGuid().ToString("N");
            Assert.True(FefRoundHeal.OncePerRound(p, key));
            Assert.False(FefRoundHeal.OncePerRound(p, key));
            Assert.True(FefRoundHeal.OncePerRound(p, key + "-other"));
            Start.Host.RunFrames(361);
            Assert.True(FefRoundHeal.OncePerRound(p, key));
            Assert.False(FefRoundHeal.OncePerRound(null, key));
        }

        /// <summary>Job 27: a player the DM pauses doesn't walk with W until let go.</summary>
        [Fact]
        public void APlayerTheDmPausesDoesNotWalk()
        {
            m_game.Type("!goto 0 0");
            Vector3 at = Me.transform.position;
            try
            {
                m_game.Type("fef freeze me");
                m_game.Type("!key W 1");
                Assert.True(Vector3.Distance(at, Me.transform.position) < 0.5f, "walked to " + Me.transform.position + " while paused");
                m_game.Type("fef unfreeze me");
                m_game.Type("!key W 1");
                Assert.True(Vector3.Distance(at, Me.transform.position) > 2f, "stood at " + Me.transform.position + " when let go");
            }
            finally
            {
                m_game.Type("fef unfreeze me");
                m_game.Type("!goto 0 0");
            }
        }
        /// <summary>Job 28: a shove that the tamed Lox fails slides it back the 2.9 m the forced move gives, once.</summary>
        [Fact]
        public void AShoveSlidesTheFoeOnceItsDistance()
        {
            m_game.Type("!goto 0 0");
            m_game.Type("fef dev cmd spawn Lox 3");
            m_game.Type("fef dev cmd saddle on");
            m_game.Type("!look 0 -10");
            Vector3 at = FefDevLoop.LastSpawn.transform.position;
            FefSaves.TestFailAll = true;
            try
            {
                Assert.Contains("You shove", m_game.Type("fef turn shove push"));
                m_game.Type("!wait 1");
                Vector3 moved = FefDevLoop.LastSpawn.transform.position - at;
                Assert.InRange(new Vector2(moved.x, moved.z).magnitude, 2.6f, 3.2f);
            }
            finally
            {
                FefSaves.TestFailAll = false;
                m_game.Type("!look 0 10");
                m_game.Type("fef dev cmd kill");
            }
        }

        /// <summary>Job 28: a rider whose mount is gone from under them lands on the ground.</summary>
        [Fact]
        public void ARiderFallsWhenTheMountIsGone()
        {
            m_game.Type("!goto 0 0");
            m_game.Type("fef dev cmd spawn Lox 3");
            m_game.Type("fef dev cmd saddle on");
            m_game.Type("!wait 1");
            FefMounted.TestRoll = 15;
            try
            {
                string dbg = "";
                for (int i = 0; i < 3 && !Me.IsRiding(); i++) // as the player does when E found no seat
                {
                    m_game.Type("!goto Lox");
                    m_game.Type("!look 0 20");
                    dbg += m_game.Type("!key E") + m_game.Type("!wait 1") + " attack " + Me.InAttack() + ", hover " + Me.GetHoverInteractable()?.name + "; ";
                }
                Assert.True(Me.IsRiding(), dbg);
                m_game.Type("fef dev cmd kill");
                m_game.Type("!wait 1");
                Assert.False(Me.IsRiding());
                Assert.Equal("Your mount goes down and you hit the ground.", FefMounted.Last);
            }
            finally
            {
                FefMounted.TestRoll = -1;
                Me.StopDoodadControl();
                m_game.Type("!look 0 -20");
                m_game.Type("!goto 0 0");
            }
        }

        /// <summary>
        /// Job 15: Empowered armed on the Features tab is paid for by the next cast (one sorcery point) and used up
        /// by it; armed with no points left it doesn't apply.
        /// </summary>
        [Fact]
        public void MetamagicIsSpentOnceAndCleared()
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
                m_game.Type("fef level set me 3");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("!wait 1.2");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Metamagic: Empowered");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                int left = FifthEd.ResourceLeft(Me, "SorceryPoints");
                Assert.True(left >= 2, "sorcery points " + left);
                Assert.Contains("Metamagic: Empowered on your next spell.", m_game.Type("!key G"));
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.Equal(left - 1, FifthEd.ResourceLeft(Me, "SorceryPoints"));
                m_game.Type("!wait 5");
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                Assert.Equal(left - 1, FifthEd.ResourceLeft(Me, "SorceryPoints"));
                for (int i = 0; i < 6 && FifthEd.ResourceLeft(Me, "SorceryPoints") > 0; i++)
                {
                    Assert.Contains("Metamagic: Empowered on your next spell.", m_game.Type("!key G")); // not "cleared": the cast used it up
                    m_game.Type("!wait 5");
                    m_game.Type("!key Z");
                }
                Assert.Equal(0, FifthEd.ResourceLeft(Me, "SorceryPoints"));
                Assert.Contains("Metamagic: Empowered on your next spell.", m_game.Type("!key G"));
                m_game.Type("!wait 5");
                Assert.Contains("Not enough sorcery points.", m_game.Type("!key Z"));
                Assert.Null(FefClassFeatures.ArmedMeta);
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Each metamagic option a sorcerer 17 arms does what its text says, and Agonizing Blast adds to each beam.
        /// </summary>
        [Fact]
        public void MetamagicOptionsAndAgonizingBlastReachTheGame()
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
                m_game.Type("!goto 0 0");
                m_game.Type("!look 0 " + (Me.m_lookPitch + 60f).ToString(System.Globalization.CultureInfo.InvariantCulture)); // up, so a bolt flies its full time
                m_game.Type("class Sorcerer");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef level set me 17"); // 17 points pay every row
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef config set ConcentrationDivisor 1");
                m_game.Type("!wait 1.2");

                Arm("Quickened");
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                m_game.Type("!wait 0.3");
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                m_game.Type("!wait 0.3");
                Assert.Contains("Fire Bolt is recharging", m_game.Type("!key Z"));
                Pick(FairyAbility.MageArmor, 1); // a levelled spell
                Arm("Quickened");
                m_game.Type("!key P");
                m_game.Type("!wait 0.3");
                Assert.DoesNotContain("is recharging", m_game.Type("!key P"));

                m_game.Type("!wait 5"); // the bolts burn out
                Assert.Contains("A mote of fire streaks out!", m_game.Type("!key Z"));
                float plain = Bolt().m_fire;
                m_game.Type("!wait 5");
                Arm("Empowered");
                m_game.Type("!key Z");
                Assert.Equal(plain * 1.25f, Bolt().m_fire, 3);
                m_game.Type("!look 0 -60");

                var before = Character.GetAllCharacters().ToList();
                m_game.Type("fef spawn me Greydwarf 2");
                var two = Character.GetAllCharacters().Except(before).ToList();
                two[1].transform.position = two[0].transform.position + Vector3.right * 3f;
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.Blight, 4);
                m_game.Type("!goto Greydwarf");
                Arm("Twinned");
                string twinned = m_game.Type("!key P") + m_game.Type("!wait 0.5");
                Assert.True(two.All(c => c.IsDead() || c.GetHealth() < c.GetMaxHealth()), "one Greydwarf is unhurt: " + twinned + string.Join(", ", Character.GetAllCharacters().Select(c => c.m_name + " " + c.GetHealth() + " at " + c.transform.position)));
                m_game.Type("fef despawn");

                m_game.Type("!key L"); // Heightened and Careful in place of Twinned
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Twinned");
                m_game.Type("!click Heightened");
                m_game.Type("!click Careful");
                m_game.Type("!click X");
                m_game.Type("fef dev cmd spawn Greydwarf 2");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.HoldPerson, 2);
                Arm("Heightened");
                m_game.Type("!goto Greydwarf");
                m_game.Type("!key P");
                Assert.Matches(@" WIS save \(HoldPerson\) \d+/\d+[+-]", FefDiceLog.Lines.Last(l => l.Contains(" WIS save ")));
                m_game.Type("fef dev cmd kill");

                m_game.Type("fef heal me");
                Pick(FairyAbility.FogCloud, 1);
                m_game.Type("!look 0 -25");
                Arm("Careful");
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.FogCloud, Me.GetComponent<FairyTraits>().Concentrating);
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                Assert.Matches(@"\(concentration\) \d+/\d+[+-]", FefDiceLog.Lines.Last(l => l.Contains("CON save (concentration)")));
                Pick(FairyAbility.Blur, 2); // a concentration spell of its own code, cast without Careful: one die
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.Blur, Me.GetComponent<FairyTraits>().Concentrating);
                m_game.Type("fef heal me");
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() });
                m_game.Type("!wait 0.5");
                Assert.Matches(@"\(concentration\) \d+[+-]", FefDiceLog.Lines.Last(l => l.Contains("CON save (concentration)")));

                m_game.Type("!look 0 85");
                m_game.Type("class Warlock");
                m_game.Type("fef abilities set me CHA 18"); // +4
                m_game.Type("fef level set me 2"); // one beam
                m_game.Type("!wait 5");
                Assert.True(FefClassFeatures.HasInvocation(Me, "AgonizingBlast")); // a default pick
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                float with = Bolt().m_blunt;
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click More class choices");
                m_game.Type("!click Open the choices list");
                m_game.Type("!click * Agonizing Blast");
                m_game.Type("!click X");
                m_game.Type("!wait 8");
                Assert.Contains("Eldritch Blast!", m_game.Type("!key Z"));
                Assert.Equal(Bolt().m_blunt + 2 * 4, with, 3);
            }
            finally
            {
                FefClassFeatures.ClearMeta();
                Me.GetComponent<FairyTraits>().EndConcentrationByChoice();
                Me.GetComponent<FairyTraits>().ResetSpellCooldownForTest(FairyAbility.FireBolt);
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view, wherever the test stopped
                m_game.Type("!wait 1.5"); // the last bolt burns out
                m_game.Type("fef despawn");
                m_game.Type("fef config reset ConcentrationDivisor");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }

        /// <summary>Arms a metamagic option: picked in the Journal's Features, then G.</summary>
        private void Arm(string option)
        {
            m_game.Type("!key L");
            m_game.Type("!click Features");
            m_game.Type("!click Metamagic: " + option);
            m_game.Type("!click Select feature");
            m_game.Type("!click X");
            Assert.Contains("Metamagic: " + option + " on your next spell.", m_game.Type("!key G"));
        }

        /// <summary>The damage the one spell bolt in flight was spawned with.</summary>
        private static HitData.DamageTypes Bolt()
            => (HitData.DamageTypes)typeof(FairySpellProjectile).GetField("_damage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(UnityEngine.Object.FindObjectsOfType<FairySpellProjectile>().Single());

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

        /// <summary>
        /// The subclass ladder's attack, AC and spell rules in play, one row each: Zealous Presence gives
        /// advantage, Stalker's Flurry rolls a miss again, Elixir of Resilience adds AC, Potent Cantrip deals half on
        /// a save, Split Enchantment takes a second creature, Focused Conjuration keeps concentration through a hit.
        /// </summary>
        [Fact]
        public void AttackAndSpellRulesReachTheGame()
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
            FefProfile gob = null;
            int wis = 0;
            try
            {
                m_game.Type("!goto 0 0");
                m_game.Type("class Barbarian");
                m_game.Type("fef abilities set me DEX 16"); // scores of its own: Session Zero doesn't open over the keys
                m_game.Type("fef subclass set me Fervent");
                m_game.Type("fef level set me 10");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Zealous Presence");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                m_game.Type("fef dev cmd spawn Greydwarf 2");
                m_game.Type("!goto Greydwarf");
                Assert.Contains("Zealous Presence!", m_game.Type("!key G"));
                m_game.Type("!key Mouse0");
                m_game.Type("!wait 1");
                Assert.Contains("(advantage: zealous presence)", FefDiceLog.Lines.Last(l => l.Contains("  Attack d20")));

                m_game.Type("class Ranger");
                m_game.Type("fef subclass set me NightWarden");
                m_game.Type("fef level set me 11");
                Character tough = FefDevLoop.LastSpawn.GetComponent<Character>();
                tough.SetMaxHealth(100000f); // AC 19, so swings miss, and it outlasts them
                tough.SetHealth(100000f);
                DamageText.instance.m_shown.Clear();
                for (int i = 0; i < 100 && !DamageText.instance.m_shown.Any(t => t.Contains("stalker's flurry")); i++)
                {
                    m_game.Type("fef heal me");
                    m_game.Type("!goto Greydwarf");
                    m_game.Type("!key Mouse0");
                    m_game.Type("!wait 1");
                }
                Assert.True(DamageText.instance.m_shown.Any(t => t.StartsWith("Bonus: Hit - stalker's flurry ")),
                    string.Join("; ", FefDiceLog.Lines.Where(l => l.Contains("  Attack d20")).TakeLast(20)));
                m_game.Type("fef dev cmd kill");

                m_game.Type("class Runesmith");
                m_game.Type("fef subclass set me Alchemist");
                m_game.Type("fef level set me 3");
                m_game.Type("!key L");
                m_game.Type("!click Features");
                m_game.Type("!click Experimental Elixir");
                m_game.Type("!click Select feature");
                m_game.Type("!click X");
                FefSubclassLadder.TestElixir = 2; // resilience
                m_game.Type("!key G");
                m_game.Type("!key L");
                Assert.Contains("Elixir of Resilience +1", m_game.Type("!screen"));
                m_game.Type("!click X");

                m_game.Type("class Wizard");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef subclass set me Evocation");
                m_game.Type("fef level set me 6");
                m_game.Type("fef dev cmd spawn Greydwarf 2");
                m_game.Type("!goto Greydwarf");
                Character target = FefDevLoop.LastSpawn.GetComponent<Character>();
                gob = FefCreatures.Of(target);
                wis = gob.Mods[(int)Abil.WIS];
                gob.Mods[(int)Abil.WIS] = 50; // it makes every WIS save
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.DeathKnell, 0);
                m_game.Type("!goto Greydwarf");
                float before = target.GetHealth();
                m_game.Type("!key P");
                m_game.Type("!wait 0.5");
                Assert.True(target.GetHealth() < before, "a made save took all of Toll the Dead's damage");
                gob.Mods[(int)Abil.WIS] = wis;
                gob = null;
                m_game.Type("fef dev cmd kill");

                m_game.Type("fef subclass set me Enchantment");
                m_game.Type("fef level set me 10");
                m_game.Type("fef spawn me Greydwarf 2");
                m_game.Type("!goto Greydwarf");
                FefSaves.TestFailAll = true;
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.HideousLaughter, 1);
                m_game.Type("!goto Greydwarf");
                string laugh = m_game.Type("!key P");
                Assert.True(Character.GetAllCharacters().Count(c => !c.IsPlayer() && FefCond.Has(c, Cond.Incapacitated)) == 2, laugh + m_game.Type("!screen"));
                FefSaves.TestFailAll = false;
                m_game.Type("fef despawn");

                m_game.Type("fef subclass set me Conjuration");
                m_game.Type("fef config set ConcentrationDivisor 1");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.FogCloud, 1);
                m_game.Type("!look 0 -25");
                m_game.Type("!key P");
                Assert.Equal(FairyAbility.FogCloud, Me.GetComponent<FairyTraits>().Concentrating);
                Me.Damage(new HitData { m_damage = { m_blunt = 40f }, m_point = Me.GetCenterPoint() }); // a hit no save can meet
                m_game.Type("!wait 0.5");
                Assert.Equal(FairyAbility.FogCloud, Me.GetComponent<FairyTraits>().Concentrating);
            }
            finally
            {
                if (gob != null) gob.Mods[(int)Abil.WIS] = wis;
                FefSaves.TestFailAll = false;
                FefSubclassLadder.TestElixir = -1;
                FefBuffs.Remove(Me, FefSubclassLadder.ResilienceKey);
                Me.GetComponent<FairyTraits>().EndConcentrationByChoice();
                m_game.Type("!look 0 " + Me.m_lookPitch.ToString(System.Globalization.CultureInfo.InvariantCulture)); // a level view, wherever the test stopped
                m_game.Type("fef config reset ConcentrationDivisor");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef dev cmd kill");
                m_game.Type("fef despawn");
                m_game.Type("fef heal me");
                m_game.Type("!goto 0 0");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
