using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The rules, combat and DM jobs as a player reaches them: typed into the console.</summary>
    [Collection("game")]
    public class RulesTests
    {
        private readonly StartedGame m_game;

        public RulesTests(StartedGame game)
        {
            m_game = game;
        }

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
                m_game.Type("fef despawn");
            }
        }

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

        /// <summary>A save adds the proficiency bonus for the class's save proficiencies only (Wizard: INT and WIS).</summary>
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

        /// <summary>The DM starts a fight and ends it; a fight left with no foe ends itself once initiative is rolled.</summary>
        [Fact]
        public void ATurnBasedFightEndsByTheDmOrWhenNoFoeIsLeft()
        {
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

        /// <summary>DMG madness: the first failure shakes, the third brings long-term madness and disadvantage on WIS saves.</summary>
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

        [Fact]
        public void AFeatTurnedOnIsOnTheCharacterUntilTurnedOff()
        {
            Assert.Contains("Tough granted", m_game.Type("feat Tough on"));
            try
            {
                Assert.Contains("[x] Tough", m_game.Type("feat list"));
                Assert.Contains("feats: Tough.", m_game.Type("fef info me"));
            }
            finally
            {
                Assert.Contains("Tough removed", m_game.Type("feat Tough off"));
            }
            Assert.Contains("[ ] Tough", m_game.Type("feat list"));
        }

        [Fact]
        public void ClassSubclassLevelAndScoresTypedInAreOnTheSheet()
        {
            m_game.Type("class Cleric");
            try
            {
                Assert.Contains("current class = Cleric", m_game.Type("class status"));
                m_game.Type("fef level set me 4");
                m_game.Type("subclass Life");
                m_game.Type("fef abilities set me wis 14");
                string info = m_game.Type("fef info me");
                Assert.Contains("Cleric", info);
                Assert.Contains("level 4", info);
                Assert.Contains("WIS 14 (+2)", info);
                Assert.Contains("Life", m_game.Type("subclass status"));
            }
            finally
            {
                m_game.Type("fef abilities set me wis 11");
                m_game.Type("subclass none");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
            }
            Assert.Contains("current class = (none)", m_game.Type("class status"));
        }

        /// <summary>
        /// PHB spells known / prepared and cantrips at a class level: known from the class table,
        /// prepared = ability modifier + level (a Paladin's and a Runesmith's half level), at least one.
        /// </summary>
        [Theory]
        [InlineData("Wizard", 5, "int", 16, FefSpellPrep.Kind.Prepared, 8, 4)]
        [InlineData("Cleric", 1, "wis", 8, FefSpellPrep.Kind.Prepared, 1, 3)]
        [InlineData("Paladin", 1, "cha", 16, FefSpellPrep.Kind.Prepared, 0, 0)]
        [InlineData("Paladin", 5, "cha", 16, FefSpellPrep.Kind.Prepared, 5, 0)]
        [InlineData("Runesmith", 3, "int", 14, FefSpellPrep.Kind.Prepared, 4, 2)]
        [InlineData("Bard", 10, "cha", 11, FefSpellPrep.Kind.Known, 14, 4)]
        [InlineData("Sorcerer", 4, "cha", 11, FefSpellPrep.Kind.Known, 5, 5)]
        [InlineData("Ranger", 1, "wis", 11, FefSpellPrep.Kind.Known, 0, 0)]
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
    }
}
