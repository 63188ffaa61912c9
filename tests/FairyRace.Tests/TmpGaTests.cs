using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>Group A's mends, seen in play.</summary>
    [Collection("game")]
    public class TmpGaTests
    {
        private readonly StartedGame m_game;

        public TmpGaTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        /// <summary>Mending restores a worn quality 3 sword to its quality's full durability, not the base one.</summary>
        [Fact]
        public void MendingRestoresAWornItemToItsQualitysFullDurability()
        {
            var data = Me.m_customData;
            var keep = new Dictionary<string, string>(data);
            var traits = Me.GetComponent<FairyTraits>();
            Inventory inv = Me.GetInventory();
            var had = inv.GetAllItems().ToList();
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
                traits.ResetSpellCooldownForTest(FairyAbility.Mending);
                m_game.Type("class Wizard");
                m_game.Type("fef abilities set me DEX 16");
                m_game.Type("fef level set me 5");
                m_game.Type("fef config set SpellSystem Eitr");
                m_game.Type("fef give me SwordIron 1");
                ItemDrop.ItemData sword = inv.GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
                sword.m_quality = 3;
                Me.EquipItem(sword, false);
                sword.m_durability = sword.m_shared.m_maxDurability; // worn: below quality 3's maximum
                m_game.Type("!wait 1.2");
                FefEitrCasting.Fill(Me);
                Pick(FairyAbility.Mending, 0);
                m_game.Type("!key P");
                Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            }
            finally
            {
                traits.ResetSpellCooldownForTest(FairyAbility.Mending);
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Except(had).ToList())
                {
                    Me.UnequipItem(i, false);
                    inv.RemoveItem(i);
                }
                m_game.Type("fef config set SpellSystem PlayerChoice");
                m_game.Type("fef level reset me");
                m_game.Type("class none");
                data.Clear();
                foreach (var kv in keep)
                {
                    data[kv.Key] = kv.Value;
                }
                Me.GetComponent<FairyFeatState>().ReloadFromSave();
            }
        }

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
    }
}
