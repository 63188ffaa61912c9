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

        /// <summary>A given saddle lands in the bottom row; picked up in the inventory window and dropped
        /// on the empty slot 3 it is in the hotbar, and key 3 saddles the tamed lox ahead.</summary>
        [Fact]
        public void AGivenSaddleDroppedOnHotbarSlot3SaddlesTheBeastAhead()
        {
            m_game.Type("fef give me SaddleLox");
            try
            {
                m_game.Type("!key Tab");
                m_game.Type("!click [item_saddlelox]");
                m_game.Type("!click slot 3");
                m_game.Type("!key Tab");
                Assert.Contains("(2,0) SaddleLox x1", m_game.Type("fef testinv"));
                m_game.Type("fef dev cmd spawn Lox 3");
                UnityEngine.GameObject lox = FefDevLoop.LastSpawn;
                lox.GetComponent<Tameable>().Tame();
                m_game.Type("!key 3");
                Assert.True(lox.GetComponent<ZNetView>().GetZDO().GetBool("HaveSaddle"));
                Assert.DoesNotContain("SaddleLox", m_game.Type("fef testinv"));
            }
            finally
            {
                if (InventoryGui.IsVisible())
                {
                    m_game.Type("!key Tab");
                }
                m_game.Type("fef dev cmd kill");
                Inventory inventory = Player.m_localPlayer.GetInventory();
                inventory.RemoveItem(inventory.GetItem("SaddleLox", -1, true));
            }
        }
    }
}
