using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The build, magic, rules, combat and DM jobs (groups A to D and I of ../shared/jobs.md) as a player
    /// reaches them: typed into the console. Each job's test comes first in its group, then the rules it rests on.
    /// </summary>
    [Collection("game")]
    public class RulesTests
    {
        private readonly StartedGame m_game;

        public RulesTests(StartedGame game)
        {
            m_game = game;
        }

        // ---- A. Build and progression (job 1 is in StartTests, 3 in SlipTests, 5 in GameRulesTests, 10's reset in JoinTests) ----

        /// <summary>Job 2: a score typed in gives its modifier.</summary>
        [Fact]
        public void AnAbilityScoreSetGivesItsModifier()
        {
            try
            {
                Assert.Contains("STR 15 (+2)", m_game.Type("fef abilities set me str 15"));
            }
            finally
            {
                m_game.Type("fef abilities set me str 11");
            }
        }

        /// <summary>Job 4: a Wizard's school waits for the class's second level.</summary>
        [Fact]
        public void ASubclassSwitchesOnAtItsClassLevel()
        {
            m_game.Type("class Wizard");
            try
            {
                Assert.Contains("School of Evocation (inactive until level 2)", m_game.Type("subclass Evocation"));
                Assert.Contains("[active=none]", m_game.Type("subclass status"));
                m_game.Type("fef level set me 3");
                Assert.Contains("[active=Evocation]", m_game.Type("subclass status"));
            }
            finally
            {
                m_game.Type("subclass none");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 6: a Sage's background gives two languages to pick.</summary>
        [Fact]
        public void ABackgroundGivesItsLanguagePicks()
        {
            Assert.DoesNotContain("Picks left", m_game.Type("fef language"));
            m_game.Type("fef background set me Sage");
            try
            {
                Assert.Contains("background Sage", m_game.Type("fef info me"));
                Assert.Contains("Picks left from your background: 2", m_game.Type("fef language"));
            }
            finally
            {
                m_game.Type("fef background reset me");
            }
        }

        /// <summary>Job 6: an Acolyte takes Eikthyr's power at its boss stone (E); the power key (F) starts it, and it is
        /// ready again in 0.8 of the power's cooldown.</summary>
        [Fact]
        public void AnAcolytesForsakenPowerReturnsSooner()
        {
            Player me = Start.Host.LocalPlayer;
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // a pause menu another test left open takes the keys
            }
            m_game.Type("fef background set me Acolyte");
            m_game.Type("fef dev cmd spawn BossStone_Eikthyr 2");
            try
            {
                Assert.Contains("Forsaken power: GP_Eikthyr", m_game.Type("!key E"));
                Assert.Contains("GP_Eikthyr is on; ready again in " + (0.8f * me.m_guardianSE.m_cooldown).ToString("0") + " s", m_game.Type("!key F"));
                Assert.NotNull(me.GetSEMan().GetStatusEffect(me.m_guardianSE.NameHash()));
            }
            finally
            {
                if (me.m_guardianSE != null)
                {
                    me.GetSEMan().RemoveStatusEffect(me.m_guardianSE.NameHash(), true);
                }
                me.m_guardianPowerCooldown = 0f;
                me.SetGuardianPower("");
                m_game.Type("fef dev cmd kill");
                m_game.Type("fef background reset me");
            }
        }

        /// <summary>Job 7: the level set gives the feat picks and spell tier of that level.</summary>
        [Fact]
        public void ALevelSetGivesItsFeatPicksAndSpellTier()
        {
            Assert.Contains("You are now level 5", m_game.Type("fef level set me 5"));
            try
            {
                Assert.Contains("character level 5/20, 2 feat pick(s) available, spell tier 3 unlocked.", m_game.Type("level"));
            }
            finally
            {
                m_game.Type("fef level reset me");
                m_game.Type("fef despawn");
            }
        }

        /// <summary>Job 8: the level-up panel sums up what the levels gave, names the new feature and offers the improvement.</summary>
        [Fact]
        public void TheLevelUpPanelSumsUpTheNewLevel()
        {
            m_game.Type("class Barbarian");
            m_game.Type("fef level set me 2");
            try
            {
                m_game.Type("levelup");
                Assert.Contains("New: Reckless Attack", GUI.WindowText("Level 2!"));
                Assert.True(GUI.HostClick("Continue"));
                Start.Host.RunFrames(3);
                m_game.Type("fef level reset me");
                m_game.Type("class Fighter");
                m_game.Type("fef level set me 5");
                m_game.Type("levelup");
                Assert.True(FefLevelUp.IsOpen);
                string panel = GUI.WindowText("Level 5!");
                Assert.Contains("Proficiency bonus is now +3", panel);
                Assert.Contains("Hit points: +", panel);
                Assert.Contains("Take the improvement", panel);
                Assert.True(GUI.HostClick("Close (feat instead)"));
                Start.Host.RunFrames(3);
                Assert.False(FefLevelUp.IsOpen);
            }
            finally
            {
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        // ---- B. Abilities and magic (job 11 is in GameRulesTests) ----

        /// <summary>Job 12 (rules): how many spells a class picks at a level, one row per branch of the class tables.</summary>
        [Theory]
        [InlineData("Wizard", 5, "int", 16, FefSpellPrep.Kind.Prepared, 8, 4)]
        [InlineData("Cleric", 1, "wis", 8, FefSpellPrep.Kind.Prepared, 1, 3)]
        [InlineData("Paladin", 1, "cha", 16, FefSpellPrep.Kind.Prepared, 0, 0)]
        [InlineData("Paladin", 5, "cha", 16, FefSpellPrep.Kind.Prepared, 5, 0)]
        [InlineData("Runesmith", 3, "int", 14, FefSpellPrep.Kind.Prepared, 4, 2)]
        [InlineData("Bard", 10, "cha", 11, FefSpellPrep.Kind.Known, 14, 4)]
        [InlineData("Fighter", 5, "int", 11, FefSpellPrep.Kind.None, 0, 0)]
        public void TheClassTableSetsHowManySpellsArePickedAtALevel(string cls, int level, string ability, int score,
            FefSpellPrep.Kind kind, int spells, int cantrips)
        {
            Player p = Start.Host.LocalPlayer;
            m_game.Type("class " + cls);
            m_game.Type("fef level set me " + level);
            m_game.Type("fef abilities set me " + ability + " " + score);
            try
            {
                Assert.Equal(kind, FefSpellPrep.KindOf(p));
                Assert.Equal(spells, FefSpellPrep.BaseLimit(p));
                Assert.Equal(cantrips, FefSpellPrep.CantripLimit(p));
                Assert.Equal(cls == "Wizard" ? 6 + 2 * (level - 1) : 0, FefSpellPrep.BookBase(p));
            }
            finally
            {
                m_game.Type("fef abilities set me " + ability + " 11");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 13: a surge row typed in is the row that happens.</summary>
        [Fact]
        public void AWildMagicSurgeAppliesTheRowRolled()
        {
            Assert.Contains("d100 = 14: a wave of healing washes over you.", m_game.Type("fef surge 14"));
        }

        // ---- C. The 5e rules layer ----

        /// <summary>Job 19: a save adds the proficiency bonus for the class's save proficiencies only (Wizard: INT and WIS).</summary>
        [Fact]
        public void ASaveAddsTheProficiencyBonusOfTheClassSavesOnly()
        {
            m_game.Type("class Wizard");
            m_game.Type("fef level set me 5");
            m_game.Type("fef abilities set me int 16");
            m_game.Type("fef abilities set me str 11");
            m_game.Type("fef abilities set me wis 11");
            try
            {
                Assert.Matches(@"INT save \(DM\) \d+\+6 = \d+ vs DC 40", m_game.Type("fef save me int 40"));
                Assert.Matches(@"WIS save \(DM\) \d+\+3 = ", m_game.Type("fef save me wis 40"));
                Assert.Matches(@"STR save \(DM\) \d+\+0 = ", m_game.Type("fef save me str 40"));
            }
            finally
            {
                m_game.Type("fef abilities set me int 11");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
        }

        /// <summary>Job 19 (rules): a failed save is rerolled once with Inspiration.</summary>
        [Fact]
        public void InspirationRerollsOneFailedSaveAndIsThenSpent()
        {
            m_game.Type("fef inspire me");
            Assert.EndsWith("- success", m_game.Type("fef save me dex 1"));
            Assert.True(FefDm.HasInspiration(Start.Host.LocalPlayer));
            string first = m_game.Type("fef save me dex 40");
            Assert.Contains(", Inspiration ", first);
            Assert.Contains("- failure", first);
            Assert.False(FefDm.HasInspiration(Start.Host.LocalPlayer));
            Assert.DoesNotContain("Inspiration", m_game.Type("fef save me dex 40"));
        }

        /// <summary>Job 20: DMG madness: the first failure shakes, the third brings long-term madness and disadvantage on WIS saves.</summary>
        [Fact]
        public void FailedMadnessSavesBuildUpToLongTermMadness()
        {
            Assert.Contains("Madness isn't in play", m_game.Type("fef madness me"));
            m_game.Type("fef uninspire me");
            m_game.Type("fef config set HouseRules.Madness true");
            try
            {
                Assert.Contains("Shaken by a horror", m_game.Type("fef madness save me 30"));
                Assert.Contains("Short-term madness", m_game.Type("fef madness save me 30"));
                Assert.Contains("Long-term madness", m_game.Type("fef madness save me 30"));
                Assert.Contains("3 failed madness save(s) today; long-term madness", m_game.Type("fef madness me"));
                Assert.Matches(@"WIS save \(DM\) \d+/\d+\+0 = \d+ vs DC 30 \(madness: disadvantage\)", m_game.Type("fef save me wis 30"));
                Assert.Contains("0 failed madness save(s) today.", m_game.Type("fef madness cure me"));
                Assert.DoesNotContain("madness", m_game.Type("fef save me wis 30"));
            }
            finally
            {
                m_game.Type("fef madness cure me");
                m_game.Type("fef config set HouseRules.Madness false");
                FefCond.Remove(Start.Host.LocalPlayer, Cond.Frightened);
                FefCond.Remove(Start.Host.LocalPlayer, Cond.Stunned);
            }
        }

        /// <summary>Job 21: at 0 HP the character is downed, and the DM gets them back up.</summary>
        [Fact]
        public void ADownedCharacterIsRevivedByTheDm()
        {
            Assert.Contains("fefdownme is off", m_game.Type("fefdownme"));
            m_game.Type("fef config set DebugDownedCommand true");
            try
            {
                Assert.Contains("You're down! Making death saving throws", m_game.Type("fefdownme"));
                Assert.Contains("Player is back up.", m_game.Type("fef revive me"));
                Assert.False(Start.Host.LocalPlayer.IsDead());
            }
            finally
            {
                m_game.Type("fef heal me");
                m_game.Type("fef config set DebugDownedCommand false");
            }
        }

        /// <summary>Job 22: a reaction switched off stays off.</summary>
        [Fact]
        public void AReactionSwitchedOffIsListedOff()
        {
            Assert.Contains("Opportunity Attack (on)", m_game.Type("fef reaction list me"));
            try
            {
                Assert.Contains("Opportunity Attack is off.", m_game.Type("fef reaction off me OpportunityAttack"));
                Assert.Contains("Opportunity Attack (off)", m_game.Type("fef reaction list me"));
            }
            finally
            {
                m_game.Type("fef reaction on me OpportunityAttack");
            }
        }

        /// <summary>Job 23: a class the DM turns off leaves the allowed list until turned on.</summary>
        [Fact]
        public void AClassTurnedOffLeavesTheAllowedList()
        {
            try
            {
                Assert.Contains("Turned off (1): Bard", m_game.Type("fef class disable Bard"));
                Assert.Contains("Allowed classes (12/13)", m_game.Type("fef class list"));
            }
            finally
            {
                Assert.Contains("Turned off (0): none", m_game.Type("fef class enable Bard"));
            }
        }

        // ---- D. Turn-based combat and DM control ----

        /// <summary>Job 26: the DM starts a fight and ends it; a fight left with no foe ends itself once initiative is rolled.</summary>
        [Fact]
        public void ATurnBasedFightEndsByTheDmOrWhenNoFoeIsLeft()
        {
            // The wild's own spawns are taken away first, so no foe is near.
            Character.GetAllCharacters().FindAll(c => !c.IsPlayer()).ForEach(c => ZNetScene.instance.Destroy(c.gameObject));
            Start.Host.RunFrames(1);
            Assert.Contains("Roll for initiative!", m_game.Type("fef combat start"));
            Assert.Matches(@"#1 +\d+ +Player \(player\)", m_game.Type("fef combat list"));
            Assert.Contains("Fight over after 0 round(s). Ended by the DM.", m_game.Type("fef combat end"));
            Assert.False(FefCombat.Active);

            Assert.Contains("Roll for initiative!", m_game.Type("fef combat start"));
            Start.Host.RunFrames(300); // initiative is rolled for 2.5 s
            string later = string.Join("\n", Start.Host.Drain());
            Assert.Contains("Your turn!", later);
            Assert.Contains("The fight is over", later);
            Assert.False(FefCombat.Active);
            Assert.Contains("No turn limits on you right now.", m_game.Type("fef turn status"));
        }

        /// <summary>Job 26 (rules): a turn's budget, with Dash spending the Action.</summary>
        [Fact]
        public void ATurnBudgetSpendsTheActionOnDash()
        {
            Assert.Contains("turn budget: 30/30 ft, action 1, bonus 1", m_game.Type("fef budget me on"));
            try
            {
                Assert.Contains("Dash: +30 ft this turn.", m_game.Type("fef turn dash"));
                Assert.Contains("This turn: 60/60 ft, action 0, bonus 1", m_game.Type("fef turn status"));
                Assert.Contains("No action left.", m_game.Type("fef turn dodge"));
            }
            finally
            {
                m_game.Type("fef budget me off");
            }
            Assert.Contains("No turn limits on you right now.", m_game.Type("fef turn status"));
        }

        /// <summary>Job 27: a player the DM pauses is paused until let go.</summary>
        [Fact]
        public void APlayerTheDmFreezesIsPausedUntilUnfrozen()
        {
            try
            {
                Assert.Contains("paused by the DM.", m_game.Type("fef freeze me"));
                Assert.Contains("You: paused by the DM", m_game.Type("fef freeze status"));
            }
            finally
            {
                m_game.Type("fef unfreeze me");
            }
            Assert.Contains("You: free", m_game.Type("fef freeze status"));
        }

        // ---- I. DM, story and worlds (jobs 49 to 51 are in SlipTests and AiDmTests, 53 to 55 in RealmTests) ----

        /// <summary>Job 48.</summary>
        [Fact]
        public void FefHelpListsTheSubcommandGroups()
        {
            string help = m_game.Type("fef help");
            Assert.Contains("Type fef help <command> for one group.", help);
            foreach (string group in new[] { "dm", "announce", "encounter", "check", "save", "inspire", "turn", "combat",
                "budget", "madness", "feat", "class", "subclass", "level", "abilities", "spells", "xp", "heal" })
            {
                Assert.Contains("\n  fef " + group + " ", help);
            }

            string[] lines = m_game.Type("fef help combat").Split('\n').Where(l => l.StartsWith("  fef ")).ToArray();
            Assert.Contains("  fef combat start  -  Start a turn-based fight where you stand", lines[0]);
            Assert.All(lines, l => Assert.StartsWith("  fef combat ", l));
            Assert.Contains("no command \"nosuch\"", m_game.Type("fef help nosuch"));
            Assert.Contains("unknown command \"nosuch\"", m_game.Type("fef nosuch"));
        }

        /// <summary>Job 48: Tab in the console's input line completes a fef word from the plug-in's own list;
        /// Return runs the line and empties the input.</summary>
        [Fact]
        public void TabInTheConsoleCompletesAFefWordAndReturnRunsIt()
        {
            m_game.Type("!type Console = fef rac");
            try
            {
                m_game.Type("!key Tab");
                Assert.Contains("[console] fef race\n", m_game.Type("!screen"));
                Assert.Equal(m_game.Type("fef race").Trim(), m_game.Type("!key Return").Trim());
                Assert.DoesNotContain("[console]", m_game.Type("!screen"));
            }
            finally
            {
                m_game.Type("!type Console = ");
            }
        }

        /// <summary>Job 48 (rules): the DM's announcement, and an encounter budgeted for the party's level.</summary>
        [Fact]
        public void TheDmAnnouncesAndBudgetsAnEncounterForThePartysLevel()
        {
            Assert.Contains("Announced: The bridge creaks", m_game.Type("fef announce The bridge creaks"));
            Assert.Equal("The bridge creaks", FefDm.LastAnnounce);
            m_game.Type("fef level set me 3");
            try
            {
                Assert.Contains("Encounter (hard) for 1 player of level 3: budget 225 XP", m_game.Type("fef encounter me hard"));
            }
            finally
            {
                m_game.Type("fef level reset me");
            }
        }

        /// <summary>Job 52: a quest the DM adds is on the campaign's list until done.</summary>
        [Fact]
        public void AQuestAddedIsOnTheListUntilDone()
        {
            Match added = Regex.Match(m_game.Type("fef quest add Find the silver ring"), @"Quest #(\d+) added: Find the silver ring");
            Assert.True(added.Success);
            string id = added.Groups[1].Value;
            try
            {
                Assert.Contains("#" + id + " Find the silver ring", m_game.Type("fef quest list"));
            }
            finally
            {
                m_game.Type("fef quest remove " + id);
            }
            Assert.DoesNotContain("Find the silver ring", m_game.Type("fef quest list"));
        }

        /// <summary>The creature saves' subclass rules, Legendary Resistance, and the check rules
        /// (Eagle's advantage, Flash of Genius, Dark One's Own Luck, Tool Expertise, Improved Abjuration) reach the rolls.</summary>
        [Fact]
        public void CreatureSaveAndCheckRulesReachTheGame()
        {
            Player me = Start.Host.LocalPlayer;
            var data = me.m_customData;
            var keep = new Dictionary<string, string>(data);
            if (Menu.IsVisible())
            {
                m_game.Type("!key Escape"); // the pause menu holds the keys back
            }
            Character Spawned(string name) => Character.GetAllCharacters().Where(c => !c.IsPlayer() && c.name.StartsWith(name))
                .OrderBy(c => Vector3.Distance(c.transform.position, me.transform.position)).First(); // not one another test left far off
            string Save(Character c) // a magic DEX save, as a spell asks it
            {
                FefSaves.Creature(c, Abil.DEX, 10, true, "test", out string line);
                return line;
            }
            try
            {
                m_game.Type("class Barbarian");
                m_game.Type("fef subclass set me EagleSpirit");
                m_game.Type("fef level set me 6");
                Assert.Matches(@"Perception \d+/\d+", m_game.Type("fef check me Perception 15"));

                m_game.Type("class Warlock");
                m_game.Type("fef subclass set me Fiend");
                m_game.Type("fef level set me 6");
                string luck = "";
                for (int i = 0; i < 40 && !luck.Contains("Dark One's Own Luck +"); i++)
                {
                    luck = m_game.Type("fef check me Athletics 20");
                }
                Assert.Contains("Dark One's Own Luck +", luck);

                m_game.Type("class Runesmith");
                m_game.Type("fef level set me 7");
                m_game.Type("fef abilities set me int 20");
                string flash = "";
                for (int i = 0; i < 80 && !flash.Contains("Flash of Genius +"); i++)
                {
                    flash = m_game.Type("fef check me History 20");
                }
                Assert.Contains("Flash of Genius +", flash);
                m_game.Type("fef config set LockedChestChance 100");
                m_game.Type("fef dev cmd spawn TreasureChest_meadows 2");
                int tools = FifthEd.Mod(me, Abil.DEX) + 2 * FifthEd.ProficiencyBonus(me);
                Assert.Matches(@"DEX check \d+\+" + tools + " ", m_game.Type("!key E"));
                if (InventoryGui.IsVisible())
                {
                    m_game.Type("!key Tab"); // a picked lock opens the chest
                }
                m_game.Type("fef dev cmd kill");

                m_game.Type("class Sorcerer");
                m_game.Type("fef subclass set me ChaosSorcery");
                m_game.Type("fef level set me 6");
                m_game.Type("fef dev cmd spawn Greydwarf 2");
                for (int i = 0; i < 10 && !m_game.Type("!key LeftShift+G").Contains("Bend Luck"); i++) { }
                Assert.Contains("Bend Luck: ", m_game.Type("!key G"));
                Assert.Matches(@"STR save \(Shove .*\) \d+-[1-4] = ", m_game.Type("fef turn shove"));

                m_game.Type("class Wizard");
                m_game.Type("fef subclass set me Abjuration");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef level set me 10");
                m_game.Type("fef dev cmd spawn Charred_Mage 6");
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(me);
                int abjure = FifthEd.Mod(me, FifthEd.CastingAbility(me)) + FifthEd.ProficiencyBonus(me) / 2 + FifthEd.ProficiencyBonus(me);
                FefReactions.ResetForTest(); // a Shield the mage's attack took holds the reaction for a round
                FefReactions.TryCounterspell(Spawned("Charred_Mage")); // what the mage's cast asks
                Assert.Matches(@"check \d+\+" + abjure + " = .* - Counterspell", FefDiceLog.Lines.Last(l => l.EndsWith("- Counterspell")));

                m_game.Type("fef dev cmd spawn Greydwarf 3");
                Character grey = Spawned("Greydwarf");
                m_game.Type("class Cleric");
                m_game.Type("fef subclass set me Light");
                m_game.Type("fef level set me 17");
                FairyCombat.CurrentSpell = FairyAbility.SacredFlame;
                try
                {
                    Assert.Matches(@"test\) \d+/\d+", Save(grey));
                }
                finally
                {
                    FairyCombat.CurrentSpell = null;
                }

                m_game.Type("class Fighter");
                m_game.Type("fef subclass set me Spellblade");
                m_game.Type("fef level set me 10");
                var sword = new HitData { m_skill = Skills.SkillType.Swords };
                sword.m_damage.m_slash = 1f;
                FefSubclassLadder.Attacker(me, grey, sword); // what a sword hit tells the ladder
                Assert.Matches(@"test\) \d+/\d+", Save(grey));

                m_game.Type("class Rogue");
                m_game.Type("fef subclass set me Spellthief");
                m_game.Type("fef level set me 9");
                m_game.Type("fefcond invisible 30 self");
                Assert.Matches(@"test\) \d+/\d+", Save(grey));
                FefCond.Remove(me, Cond.Invisible);

                m_game.Type("fef dev cmd spawn Eikthyr 3");
                Character eikthyr = Spawned("Eikthyr");
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(FefSaves.Creature(eikthyr, Abil.DEX, 99, true, "Sacred Flame", out string line));
                    Assert.EndsWith("vs DC 99, Legendary Resistance: succeeds instead", line);
                }
                Assert.False(FefSaves.Creature(eikthyr, Abil.DEX, 99, true, "Sacred Flame", out string fourth));
                Assert.EndsWith("vs DC 99", fourth);
            }
            finally
            {
                FefCond.Remove(me, Cond.Invisible);
                m_game.Type("fef config set LockedChestChance 40");
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef dev cmd kill"); // the last spawned creature; each spawn removed the one before
                m_game.Type("fef heal me");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep) data[kv.Key] = kv.Value;
            }
        }
    }
}
