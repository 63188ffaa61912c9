using System.Collections.Generic;
using System.Text.RegularExpressions;
using FairyRace;
using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class Tmp61NetTests
    {
        private readonly StartedGame m_game;

        public Tmp61NetTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>A thief caught at a watched village chest who presses E on it again at once rolls again: the chest
        /// opens only if that roll goes unseen.</summary>
        [Fact]
        public void ACaughtThiefWhoTriesTheChestAgainRollsAgain()
        {
            Match built = Regex.Match(m_game.Type("fef realm build tw site=village level=3"), @"Built realm (\d+):");
            Assert.True(built.Success);
            string key = built.Groups[1].Value;
            Dictionary<string, string> rep = FefRealmPlus.Mem(FefRep.RepKey);
            rep.TryGetValue("notoriety", out string notoriety);
            try
            {
                m_game.Type("fef realm open " + key);
                Start.Host.RunFrames(300); // the trip in
                Assert.Contains("m from $piece_chest_wood", m_game.Type("!goto chest"));
                string first = "";
                for (int i = 0; i < 20 && !first.Contains("Thief!"); i++)
                {
                    if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); // an unseen lift opened it
                    FefRep_Theft_Patch.ResetThrottle();
                    first = m_game.Type("!key E");
                }
                Assert.Contains("Thief!", first);
                Assert.False(InventoryGui.IsVisible());

                string second = m_game.Type("!key E");
                Assert.Contains("Lifting the lid unseen", second);
                Assert.Equal(second.Contains("Nobody notices"), InventoryGui.IsVisible());
            }
            finally
            {
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                if (notoriety == null) rep.Remove("notoriety"); else rep["notoriety"] = notoriety;
                FefRealmPlus.Mem(key).Remove("crime");
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }
    }
}
