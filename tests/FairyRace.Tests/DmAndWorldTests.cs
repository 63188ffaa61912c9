using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The jobs of group I of ../shared/jobs.md (DM, story and worlds) that had no test yet, and the rules they rest on.</summary>
    [Collection("game")]
    public class DmAndWorldTests
    {
        private readonly StartedGame m_game;

        public DmAndWorldTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Job 50: a narration (the AI brain's narrate tool runs fef announce) is a chat line for the table and a line in the campaign journal.</summary>
        [Fact]
        public void ANarrationReachesTheChatAndTheCampaignJournal()
        {
            string said = m_game.Type("fef announce Mist curls over the old road.");
            Assert.Contains("Dungeon Master</color>: Mist curls over the old road.", said);
            Assert.EndsWith("DM: Mist curls over the old road.", m_game.Type("fef journal 1"));
        }
    }
}
