using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The special fights, epic monsters and companions (jobs 28, 29 and 34 to 37 of ../shared/jobs.md, and a rule of job 26) as a
    /// player reaches them: typed lines, keys and clicks. Each job's test comes first, then the rules it rests on.
    /// </summary>
    [Collection("game")]
    public class CreatureAndCompanionTests
    {
        private readonly StartedGame m_game;

        public CreatureAndCompanionTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        private void GoBack(Vector3 at)
        {
            m_game.Type(string.Format(System.Globalization.CultureInfo.InvariantCulture, "!goto {0} {1}", at.x, at.z));
        }

        /// <summary>A free companion (the DM's spawn) beside the player: its name and itself.</summary>
        private FefHireling SpawnCompanion(out string name)
        {
            name = Regex.Match(m_game.Type("fef companion spawn male Human Fighter"), @"fef: (\w+) \(").Groups[1].Value;
            Start.Host.RunFrames(2);
            return FefHire.FindMine(Me, name);
        }

        /// <summary>Lets the companion go and takes up what it leaves on the ground.</summary>
        private void Dismiss(string name)
        {
            FefHireling h = FefHire.FindMine(Me, name);
            Vector3 at = h != null ? h.transform.position : Me.transform.position;
            m_game.Type("fef companion dismiss " + name);
            foreach (ItemDrop drop in ItemDrop.s_instances.Where(d => d != null && Vector3.Distance(d.transform.position, at) < 4f).ToList())
            {
                drop.GetComponent<ZNetView>().Destroy();
            }
        }

        // ---- D. Special combat, legendary and epic monsters ----

        /// <summary>Job 26 (rules): a fight's rating counts the foes caught by surprise (two kobolds: 50 XP, doubled for a party of one).</summary>
        [Fact]
        public void AFightsRatingCountsTheFoesCaughtBySurprise()
        {
            var before = Character.GetAllCharacters().ToList();
            m_game.Type("fef freeze creatures"); // held still, the kobolds don't notice the player before the fight
            m_game.Type("fefmonster spawn Kobold 1 2");
            var kobolds = Character.GetAllCharacters().Except(before).ToList();
            try
            {
                m_game.Type("fef combat start");
                Start.Host.RunFrames(180); // initiative is rolled for 2.5 s
                Assert.Contains("Kobold - surprised", m_game.Type("fef combat list"));
                int xp = int.Parse(Regex.Match(m_game.Type("fef encounter rate"), @"This fight looks \w+ \((\d+) XP").Groups[1].Value);
                Assert.True(xp >= 100, xp + " XP");
            }
            finally
            {
                m_game.Type("fef combat end");
                m_game.Type("fef unfreeze creatures");
                kobolds.ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
            }
        }

        /// <summary>Job 28: standing on a ship's deck, its sheet gives the armour class of its kind.</summary>
        [Fact]
        public void AShipsSheetGivesTheArmourClassOfItsKind()
        {
            Vector3 was = Me.transform.position;
            Assert.Contains("Stand on a ship", m_game.Type("fef ship"));
            m_game.Type("!goto 0 4900");
            try
            {
                m_game.Type("fef dev cmd spawn Karve 0");
                Start.Host.RunFrames(2);
                Assert.Contains("Karve: AC 13, hull 100%", m_game.Type("fef ship"));
            }
            finally
            {
                m_game.Type("fef dev cmd kill");
                GoBack(was);
            }
        }

        /// <summary>
        /// Job 28 (riding): a rider whose Animal Handling check fails slides off once; the slide is no fall from
        /// a mount that died under them.
        /// </summary>
        [Fact]
        public void AFailedMountingCheckIsNoFallFromADeadMount()
        {
            m_game.Type("fef abilities set me wis 1");
            GameObject boar = Object.Instantiate(ZNetScene.instance.GetPrefab("FEF_GiantBoar"), Me.transform.position + Me.transform.right * 3f, Quaternion.identity);
            try
            {
                Tameable tame = boar.GetComponent<Tameable>();
                tame.Tame();
                tame.SetSaddle(true);
                int throws = FefMounted.Throws;
                for (int i = 0; i < 10 && !FefMounted.Last.StartsWith("The lox balks"); i++)
                {
                    Me.StopDoodadControl();
                    Start.Host.RunFrames(35);
                    throws = FefMounted.Throws;
                    tame.m_saddle.Interact(Me, false, false);
                    Start.Host.RunFrames(35);
                }
                Assert.StartsWith("The lox balks", FefMounted.Last);
                Assert.False(Me.IsRiding());
                Start.Host.RunFrames(35);
                Assert.StartsWith("The lox balks", FefMounted.Last);
                Assert.Equal(throws, FefMounted.Throws);
            }
            finally
            {
                Me.StopDoodadControl();
                boar.GetComponent<ZNetView>().Destroy();
                m_game.Type("fef abilities set me wis 10");
            }
        }

        /// <summary>
        /// Job 31 (riding): a tamed Giant Boar given its saddle from the hotbar is mounted with E on its seat; W rides it
        /// forward with the player on it, and Mouse0 from the saddle is a saddle strike; with a bow it gets the rider off.
        /// </summary>
        [Fact]
        public void ATamedBoarSaddledFromTheHotbarIsRidden()
        {
            Vector3 was = Me.transform.position;
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // a pause menu another test left open takes the keys
            }
            m_game.Type("fef dev cmd spawn FEF_GiantBoar 3");
            Tameable tame = FefDevLoop.LastSpawn.GetComponent<Tameable>();
            m_game.Type("!look 0 40"); // up at the seat on its back
            try
            {
                tame.Tame();
                m_game.Type("fef give me FEF_GiantBoarSaddle");
                ItemDrop.ItemData saddle = Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_GiantBoarSaddle");
                Assert.True(Me.GetInventory().MoveItemToThis(Me.GetInventory(), saddle, 1, 0, 0));
                m_game.Type("!goto Boar");
                m_game.Type("!key 1");
                Assert.True(tame.HaveSaddle());
                FefMounted.TestRoll = 15;
                m_game.Type("!key E");
                Assert.True(Me.IsRiding());
                Vector3 at = tame.transform.position;
                m_game.Type("!key W 2");
                Assert.True(Vector3.Distance(tame.transform.position, at) > 3f);
                Assert.True(Vector3.Distance(Me.transform.position, tame.m_saddle.m_attachPoint.position) < 0.1f);
                FefMounted.LastStrike = "";
                m_game.Type("!key Mouse0");
                Assert.NotEqual("", FefMounted.LastStrike);
                Assert.True(Me.IsRiding());
                m_game.Type("fef give me Bow 1");
                m_game.Type("fef dev cmd equip Bow");
                m_game.Type("!key Mouse0");
                Assert.False(Me.IsRiding()); // job 28: a bow's attack is left to the game, which gets the rider off
            }
            finally
            {
                FefMounted.TestRoll = -1;
                Me.StopDoodadControl();
                ItemDrop.ItemData bow = Me.GetInventory().GetItem("$item_bow", -1, false);
                if (bow != null)
                {
                    Me.UnequipItem(bow, false);
                    Me.GetInventory().RemoveItem(bow);
                }
                m_game.Type("!look 0 -40");
                m_game.Type("fef dev cmd kill");
                GoBack(was);
            }
        }

        /// <summary>Job 29: the DM wakes the Tarrasque, once a world; it comes from out of reach.</summary>
        [Fact]
        public void TheTarrasqueWakesOnceAWorld()
        {
            Assert.Contains("The Tarrasque sleeps.", m_game.Type("fef tarrasque"));
            try
            {
                Assert.Contains("The ground splits and the Tarrasque wakes! It is coming", m_game.Type("fef tarrasque wake"));
                Assert.InRange(Vector3.Distance(FefEpicBosses.LastTarrasque.transform.position, Me.transform.position), 70f, 90f);
                Assert.Contains("The Tarrasque is awake and roaming.", m_game.Type("fef tarrasque"));
                Assert.Contains("The Tarrasque has already woken on this world.", m_game.Type("fef tarrasque wake"));
            }
            finally
            {
                if (FefEpicBosses.LastTarrasque != null)
                {
                    FefEpicBosses.LastTarrasque.GetComponent<ZNetView>().Destroy();
                }
                ZoneSystem.instance.RemoveGlobalKey(FefEpicBosses.Woke);
            }
        }

        // ---- F. Companions ----

        /// <summary>Job 34: at a trader, talk (E), ask to hire, hire anyone willing: the coins go and the companion is yours.</summary>
        [Fact]
        public void ATraderHiresOutACompanionForItsPrice()
        {
            m_game.Type("fef dev cmd spawn Haldor 2");
            m_game.Type("fef give me Coins 260");
            string name = null;
            try
            {
                m_game.Type("!key E");
                m_game.Type("!click Hire a companion");
                name = Regex.Match(m_game.Type("!click Hire for 250 coins"), @"(\w+) joins you").Groups[1].Value;
                Assert.NotEqual("", name);
                Assert.Contains("  " + name + " - ", m_game.Type("fef companion list"));
                Assert.Equal(10, Me.GetInventory().CountItems("$item_coins"));
            }
            finally
            {
                if (!string.IsNullOrEmpty(name))
                {
                    Dismiss(name);
                }
                Me.GetInventory().RemoveItem("$item_coins", Me.GetInventory().CountItems("$item_coins"));
                m_game.Type("fef dev cmd kill");
                FefHireWindow.Close();
            }
        }

        /// <summary>Job 35: a companion told to stay waits where it stands while you walk off, until recalled.</summary>
        [Fact]
        public void ACompanionToldToStayWaitsUntilRecalled()
        {
            Vector3 was = Me.transform.position;
            FefHireling h = SpawnCompanion(out string name);
            try
            {
                Vector3 stood = h.transform.position;
                Assert.Contains(name + " waits here.", m_game.Type("fef companion stay " + name));
                GoBack(was + new Vector3(30f, 0f, 0f));
                Start.Host.RunFrames(180);
                // the order reaches it within its second's tick: a step or two, then it stands
                Assert.True(Vector3.Distance(h.transform.position, stood) < 5f, "walked to " + h.transform.position);
                Assert.Contains(name + " comes back to you.", m_game.Type("fef companion recall " + name));
                Assert.True(Vector3.Distance(h.transform.position, Me.transform.position) < 5f);
            }
            finally
            {
                Dismiss(name);
                GoBack(was);
            }
        }

        /// <summary>Job 36: in the companion's window (E) a job and Pick a chest; the window gives way, and E on a chest makes it theirs.</summary>
        [Fact]
        public void ACompanionGetsAJobAtTheChestPicked()
        {
            SpawnCompanion(out string name);
            try
            {
                m_game.Type("!key E");
                m_game.Type("!click Work");
                m_game.Type("!click Guard");
                Assert.Contains("Look at a chest and press E", m_game.Type("!click Pick a chest"));
                m_game.Type("fef dev cmd spawn piece_chest_wood 2");
                Assert.Contains(name + " will work from this chest (guarding, 25 m around it)", m_game.Type("!key E"));
            }
            finally
            {
                FefHirelingWindow.Close();
                Dismiss(name);
                m_game.Type("fef dev cmd kill");
            }
        }

        /// <summary>Job 37: a worn item clicked in the companion's gear list comes off.</summary>
        [Fact]
        public void AWornItemClickedInTheGearListComesOff()
        {
            FefHireling h = SpawnCompanion(out string name);
            try
            {
                Assert.NotNull(h.Hum.m_helmetItem);
                m_game.Type("!key E");
                m_game.Type("!click [worn]  " + Localization.instance.Localize(h.Hum.m_helmetItem.m_shared.m_name));
                Assert.Null(h.Hum.m_helmetItem);
                Assert.Contains("helmet ,", m_game.Type("fef companion debug"));
            }
            finally
            {
                FefHirelingWindow.Close();
                Dismiss(name);
            }
        }

        /// <summary>A swim-speed race and a roving ranger swim faster (the race for less stamina), a conjured
        /// summon's health follows Spellcasting, and mass heals reach a hurt summon.</summary>
        [Fact]
        public void SummonAndSwimRulesReachTheGame()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            Vector3 at = Me.transform.position;
            Skills.Skill casting = Me.GetSkills().GetSkill(FefSpellcastingSkill.Type);
            float skill = casting.m_level;
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // the pause menu holds the keys back
            }
            void Later()
            {
                m_game.Type("!wait 2.5"); // Session Zero opens on its own once a class is picked
                if (FefSessionZero.IsOpen) m_game.Type("!click Later");
            }
            float[] Swim() // metres and stamina of 5 s swimming forward
            {
                m_game.Type("!goto 0 5200");
                m_game.Type("!wait 1");
                m_game.Type("fef heal me");
                float z = Me.transform.position.z, stamina = Me.GetStamina();
                m_game.Type("!key W 5");
                return new[] { Me.transform.position.z - z, stamina - Me.GetStamina() };
            }
            int Hp() => int.Parse(Regex.Match(m_game.Type("fef summons list"), @"(\d+)/\d+ hp").Groups[1].Value);
            try
            {
                m_game.Type("race Human");
                float[] human = Swim();
                m_game.Type("race Triton");
                float[] triton = Swim();
                Assert.True(triton[0] > human[0] + 2f, "Triton " + triton[0] + " m, Human " + human[0] + " m");
                Assert.True(triton[1] < human[1] - 5f, "Triton " + triton[1] + " stamina, Human " + human[1]);

                m_game.Type("race Human");
                m_game.Type("fef config set OptionalClassFeatures true");
                m_game.Type("class Ranger");
                m_game.Type("fef level set me 6");
                Later();
                Assert.True(Swim()[0] > human[0] + 2f, "Roving does not swim faster");

                GoBack(new Vector3(300f, 0f, 0f));
                m_game.Type("class Druid");
                m_game.Type("fef level set me 5");
                m_game.Type("fef config set SpellSystem Eitr");
                Later();
                m_game.Type("!look 0 -30");
                var hp = new List<int>();
                foreach (float level in new[] { 0f, 50f })
                {
                    casting.m_level = level;
                    FefEitrCasting.Fill(Me);
                    m_game.Type("!key LeftControl+O");
                    m_game.Type("!key 3");
                    m_game.Type("!key LeftControl+O");
                    m_game.Type("!key O");
                    m_game.Type("!key P");
                    m_game.Type("!click 2 x CR 1");
                    m_game.Type("!wait 7.5"); // the 4 s call, then a round of the pets' level scaling (2 s)
                    hp.Add(Hp());
                    m_game.Type("fef summons dismiss");
                }
                Assert.True(hp[1] > hp[0], "summon health " + hp[0] + " at skill 0, " + hp[1] + " at 50");

                m_game.Type("class Cleric");
                m_game.Type("fef level set me 9");
                FefEitrCasting.Fill(Me);
                m_game.Type("!key LeftControl+O");
                m_game.Type("!key 3");
                m_game.Type("!key LeftControl+O");
                Assert.Contains("A skeleton claws its way up", m_game.Type("!key P"));
                m_game.Type("!wait 2.5"); // the pets' level scaling
                int full = Hp();
                foreach (string[] spell in new[] { new[] { "3", "6", "Words of restoration ring out!" }, new[] { "5", "3", "A wave of healing energy washes out!" } })
                {
                    m_game.Type("fef dev cmd cpoke 20");
                    m_game.Type("fef heal me");
                    int hurt = Hp();
                    Assert.True(hurt < full);
                    FefEitrCasting.Fill(Me);
                    m_game.Type("!key LeftControl+O");
                    m_game.Type("!key " + spell[0]);
                    m_game.Type("!key LeftControl+O");
                    for (int i = 0; i < int.Parse(spell[1]); i++)
                    {
                        m_game.Type("!key O");
                    }
                    Assert.Contains(spell[2], m_game.Type("!key P"));
                    Assert.True(Hp() > hurt, "summon health " + hurt + " before the heal, " + Hp() + " after");
                }
            }
            finally
            {
                casting.m_level = skill;
                m_game.Type("fef summons dismiss");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef config set OptionalClassFeatures false");
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                m_game.Type("race Human");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
                GoBack(at);
            }
        }
    }
}
