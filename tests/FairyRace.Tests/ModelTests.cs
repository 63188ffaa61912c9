using System.Linq;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The item models an SRD item's prefab takes (FefSrdItems hands them to FefPotionModels.ApplyPotion).</summary>
    [Collection("game")]
    public class ModelTests
    {
        public ModelTests(StartedGame game)
        {
        }

        /// <summary>The tier-1 potions and the spellcasting foci each get a model of their own, not the generic bottle.</summary>
        [Fact]
        public void TierOnePotionsAndFociGetTheirOwnModels()
        {
            Vector3[] bottle = FefPotionModels.Potion("NoSuchItem", Color.red).V.ToArray();
            foreach (string id in FefSrdItemsData.F1Ids.Concat(FefSrdItemsData.F12Ids))
            {
                GearMesh m = FefPotionModels.Potion(id, Color.red);
                Assert.False(m.Empty, id);
                Assert.False(m.V.SequenceEqual(bottle), id + " is the generic bottle");
            }
        }
    }
}
