using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class TmpGbTests
    {
        private readonly StartedGame m_game;

        public TmpGbTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>A potion finished into a full pack is not lost: the project waits until there is room.</summary>
        [Fact]
        public void ACraftFinishedIntoAFullPackWaitsForRoom()
        {
            var inv = Me.GetInventory();
            var before = new HashSet<ItemDrop.ItemData>(inv.GetAllItems());
            Me.m_customData.TryGetValue(FefCrafting.Key, out string saved);
            bool free = FefCrafting.TestFree;
            try
            {
                FefCrafting.TestFree = true;
                Me.m_customData.Remove(FefCrafting.Key);
                GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
                while (inv.GetEmptySlots() > 0)
                {
                    Assert.True(inv.AddItem(wood, 50));
                }
                int potions = inv.CountItems("$item_fef_srd_potionclimbing");
                string r = FefCrafting.Day(Me, "potion climbing");
                Assert.DoesNotContain("Finished", r);
                Assert.StartsWith("Crafting", FefCrafting.Status(Me));

                foreach (var it in inv.GetAllItems().Where(i => !before.Contains(i)).ToList())
                {
                    inv.RemoveItem(it);
                }
                r = FefCrafting.Day(Me, "");
                Assert.StartsWith("Finished", r);
                Assert.Equal(1, inv.GetAllItems().Count(i => !before.Contains(i) && i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_PotionClimbing"));
            }
            finally
            {
                foreach (var it in inv.GetAllItems().Where(i => !before.Contains(i)).ToList())
                {
                    inv.RemoveItem(it);
                }
                if (saved != null) Me.m_customData[FefCrafting.Key] = saved; else Me.m_customData.Remove(FefCrafting.Key);
                FefCrafting.TestFree = free;
            }
        }
    }
}
