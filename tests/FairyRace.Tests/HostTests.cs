using System;
using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class HostTests
    {
        private readonly StartedGame m_game;

        public HostTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>A chat line reaches the chat's commands and its answer is printed; a key opens the
        /// character sheet, a click on a tab label changes what the screen shows.</summary>
        [Fact]
        public void AChatLineRollsAndAKeyOpensTheSheetWhoseTabsAClickChanges()
        {
            Assert.Matches(@"rolls 2d6\+3: \d \+ \d \+ 3 = \d+", m_game.Type("/roll 2d6+3"));
            m_game.Type("!key L");
            string sheet = m_game.Type("!screen");
            Assert.Contains("Feats", sheet);
            Assert.DoesNotContain("Feat picks:", sheet);
            m_game.Type("!click Feats");
            string feats = m_game.Type("!screen");
            m_game.Type("!key L");
            Assert.Contains("Feat picks:", feats);
        }
    }
}
