using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FairyRace;
using UnityEngine;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// The jobs of groups G (items and inventory) and H (party and multiplayer) of ../shared/jobs.md as a
    /// player types them, with the rules they rest on. Job 39's fefitem give is in ContentTests, job 40's models
    /// in GearTests, job 46 in JoinTests, job 47 in HostTests.
    /// </summary>
    [Collection("game")]
    public class ItemAndPartyTests
    {
        private readonly StartedGame m_game;

        public ItemAndPartyTests(StartedGame game)
        {
            m_game = game;
        }

        private static Player Me => Start.Host.LocalPlayer;

        private ItemDrop.ItemData Give(string prefab, int amount = 1)
        {
            m_game.Type("fef give me " + prefab + " " + amount);
            return Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
        }

        private static void TakeAway(params string[] prefabs)
        {
            foreach (ItemDrop.ItemData item in Me.GetInventory().GetAllItems().FindAll(i => i.m_dropPrefab != null && prefabs.Contains(i.m_dropPrefab.name)))
            {
                Me.UnequipItem(item, false);
                Me.GetInventory().RemoveItem(item);
            }
        }

        /// <summary>Puts the item on the first hotbar slot, as dragging it there does.</summary>
        private static void OnHotbarSlot1(ItemDrop.ItemData item)
        {
            Assert.True(Me.GetInventory().MoveItemToThis(Me.GetInventory(), item, item.m_stack, 0, 0));
        }

        // ---- G. Items and inventory ----

        /// <summary>Job 38: the bag used from the hotbar opens its window, takes what the player carries, and closes on the next use.</summary>
        [Fact]
        public void TheBagOfHoldingUsedFromTheHotbarTakesTheInventory()
        {
            ItemDrop.ItemData bag = Give("FEF_BagOfHolding");
            try
            {
                OnHotbarSlot1(bag);
                Give("Wood", 20);
                int inBag = FairyBagOfHolding.Bag.CountItems("$item_wood");
                m_game.Type("!key 1");
                Assert.True(FairyBagOfHolding.IsOpen);
                m_game.Type("!click Put in everything");
                Assert.Equal(inBag + 20, FairyBagOfHolding.Bag.CountItems("$item_wood"));
                Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
                Assert.Contains(bag, Me.GetInventory().GetAllItems());
                m_game.Type("!key 1");
                Assert.False(FairyBagOfHolding.IsOpen);
            }
            finally
            {
                FairyBagOfHolding.Close();
                InventoryGui.instance.Hide();
                FairyBagOfHolding.Bag.RemoveItem("$item_wood", 20);
                TakeAway("FEF_BagOfHolding", "Wood");
            }
        }

        /// <summary>Job 38: in the inventory (Tab) the bag docks under the grid, and a click on a row takes its stack out.</summary>
        [Fact]
        public void ARowClickedInTheBagOfHoldingTakesTheStackOut()
        {
            Give("FEF_BagOfHolding");
            Give("Wood", 20);
            try
            {
                m_game.Type("!key Tab");
                m_game.Type("!click Put in everything");
                Assert.Equal(0, Me.GetInventory().CountItems("$item_wood"));
                m_game.Type("!click [item_wood]");
                Assert.Equal(20, Me.GetInventory().CountItems("$item_wood"));
                Assert.Equal(0, FairyBagOfHolding.Bag.CountItems("$item_wood"));
            }
            finally
            {
                FairyBagOfHolding.Close();
                InventoryGui.instance.Hide();
                FairyBagOfHolding.Bag.RemoveItem("$item_wood", 20);
                TakeAway("FEF_BagOfHolding", "Wood");
            }
        }

        /// <summary>Job 38: the bag's stock counts toward crafting: at a workbench the hammer built, a recipe whose
        /// materials all lie in the bag is crafted from them.</summary>
        [Fact]
        public void CraftingAtAWorkbenchTakesTheMaterialsFromTheBag()
        {
            var materials = new Dictionary<string, int> { { "LeatherScraps", 10 }, { "DeerHide", 6 }, { "TrollHide", 2 }, { "GreydwarfEye", 10 } };
            foreach (KeyValuePair<string, int> m in materials)
            {
                Give(m.Key, m.Value);
            }
            m_game.Type("fef dev cmd equip Hammer");
            ItemDrop.ItemData hammer = Me.GetRightItem();
            List<CraftingStation> before = CraftingStation.m_allStations.ToList();
            CraftingStation bench = null;
            try
            {
                m_game.Type("!key Mouse1");
                m_game.Type("!click [piece_workbench]");
                m_game.Type("!key Mouse0");
                bench = CraftingStation.m_allStations.Except(before).Single(s => s.GetComponent<ZNetView>().IsValid());
                m_game.Type("!key E");
                Assert.Same(bench, Me.GetCurrentCraftingStation());
                FairyBagOfHolding.Open();
                m_game.Type("!click Put in everything");
                Assert.All(materials, m => Assert.Equal(0, Me.GetInventory().CountItems("$item_" + m.Key.ToLowerInvariant())));
                m_game.Type("!click Crafting");
                m_game.Type("!click Bag of Holding");
                m_game.Type("!click Craft");
                Assert.Single(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_BagOfHolding");
                Assert.All(materials, m => Assert.Equal(0, FairyBagOfHolding.Bag.CountItems("$item_" + m.Key.ToLowerInvariant())));
            }
            finally
            {
                FairyBagOfHolding.Close();
                InventoryGui.instance.Hide();
                foreach (KeyValuePair<string, int> m in materials)
                {
                    FairyBagOfHolding.Bag.RemoveItem("$item_" + m.Key.ToLowerInvariant(), m.Value);
                }
                if (bench != null)
                {
                    ZNetScene.instance.Destroy(bench.gameObject);
                }
                TakeAway(new[] { "FEF_BagOfHolding", "Hammer" }.Concat(materials.Keys).ToArray());
                Start.Host.RunFrames(1);
            }
        }

        /// <summary>Job 39: a charged SRD item used from the hotbar casts its spell and spends a charge.</summary>
        [Fact]
        public void AWandUsedFromTheHotbarSpendsACharge()
        {
            m_game.Type("fefitem give WandFireballs");
            ItemDrop.ItemData wand = Me.GetInventory().GetAllItems().Last(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_WandFireballs");
            try
            {
                OnHotbarSlot1(wand);
                Assert.Contains("[top-left] Wand of Fireballs: 6 charges left", m_game.Type("!key 1"));
            }
            finally
            {
                TakeAway("FEF_SRD_WandFireballs");
            }
        }

        /// <summary>Job 40: every armory item counts toward the total it is shown against, the relics too.</summary>
        [Fact]
        public void TheArmoryCountsItsRelicsInItsTotal()
        {
            Assert.Matches(@"Armory: (\d+)/\1 items", m_game.Type("fef armory"));
        }

        /// <summary>Job 40: a belt put on from the hotbar is built on the character's body, and a ring on the trinket slot too.</summary>
        [Fact]
        public void WornGearIsBuiltOnTheBody()
        {
            ItemDrop.ItemData belt = Give("FEF_SRD_BeltHillGiant");
            try
            {
                OnHotbarSlot1(belt);
                m_game.Type("!key 1");
                Assert.True(Me.IsItemEquiped(belt));
                Assert.Matches(@"Rebuilt [1-9]\d* pieces of gear\.", m_game.Type("fef gear refresh"));
                Assert.Single(Me.GetComponentsInChildren<FefGearWear>(), w => w.ItemId == "BeltHillGiant" && w.Pieces > 0);
                ItemDrop.ItemData ring = Give("FEF_SRD_RingProtection");
                OnHotbarSlot1(ring);
                m_game.Type("!key 1");
                Assert.Single(Me.GetComponentsInChildren<FefGearWear>(), w => w.ItemId == "RingProtection" && w.Pieces > 0);
            }
            finally
            {
                TakeAway("FEF_SRD_BeltHillGiant", "FEF_SRD_RingProtection");
                Start.Host.RunFrames(2);
            }
        }

        /// <summary>Job 41: with attunement on, a magic weapon in hand waits for the bond; attuning binds it, unattuning lets it go.</summary>
        [Fact]
        public void AttuningBindsTheEnchantedWeaponInHand()
        {
            ItemDrop.ItemData sword = Give("SwordIron");
            try
            {
                Me.EquipItem(sword, false);
                m_game.Type("fefitem enchant FlameTongue");
                m_game.Type("fef config set Attunement true");
                Assert.Null(FefAttune.Active(sword));
                Assert.Contains("Attuned 0/3:\n  1. Flame Tongue", m_game.Type("fef attune"));
                Assert.Contains("you are attuned", m_game.Type("fef attune 1"));
                Assert.Contains("1. Flame Tongue ([item_swordiron]) - attuned", m_game.Type("fef attune"));
                Assert.NotNull(FefAttune.Active(sword));
                Assert.Contains("No item like that needs attunement.", m_game.Type("fef attune 2"));
                Assert.Contains("fade", m_game.Type("fef unattune 1"));
                Assert.Null(FefAttune.Active(sword));
            }
            finally
            {
                m_game.Type("fef config set Attunement false");
                TakeAway("SwordIron");
            }
        }

        /// <summary>Job 41: the Sun Blade in hand takes its slayer bonus (x1.5 against the undead) on the game's Draugr as on the plug-in's zombie.</summary>
        [Fact]
        public void TheSunBladeSlaysADraugrAsAZombie()
        {
            List<ItemDrop.ItemData> before = Me.GetInventory().GetAllItems().ToList();
            Assert.Contains("Given: Sun Blade.", m_game.Type("fef relic grant SunBlade 2"));
            ItemDrop.ItemData blade = Me.GetInventory().GetAllItems().Except(before).Single();
            try
            {
                Me.EquipItem(blade, false);
                foreach (string foe in new[] { "FEF_Zombie", "Draugr" })
                {
                    m_game.Type("fef dev cmd spawn " + foe + " 3");
                    Assert.True(FefSrdItems.SlayerMatches(FefAttune.Active(Me.GetCurrentWeapon()), FefDevLoop.LastSpawn.GetComponent<Character>()), foe);
                }
            }
            finally
            {
                m_game.Type("fef dev cmd kill");
                Me.UnequipItem(blade, false);
                Me.GetInventory().RemoveItem(blade);
            }
        }

        /// <summary>Job 42: a magic item crafted under a tavern's roof takes its coins and a trophy and works its first day;
        /// the day is spent after that.</summary>
        [Fact]
        public void DowntimeCraftingInATavernSpendsTheMaterialsAndADay()
        {
            Assert.Contains("Downtime needs a roof: a tavern or your own home.", m_game.Type("fef downtime craft item boots of elvenkind"));
            string background = FairyBackgrounds.Get(Me);
            string key = Regex.Match(m_game.Type("fef tavern build crafttest"), @"Built realm (\d+):").Groups[1].Value;
            try
            {
                m_game.Type("fef realm open " + key);
                m_game.Type("fef background set me Sage");
                Give("TrophyDeer");
                int coins = FenringTalk.CountCoins(Me);
                Give("Coins", 300);
                Assert.Contains("A day's work on the Boots of Elvenkind (1/4).", m_game.Type("fef downtime craft item boots of elvenkind"));
                Assert.Equal(coins, FenringTalk.CountCoins(Me));
                Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TrophyDeer");
                Assert.Contains("You've already spent today's downtime.", m_game.Type("fef downtime craft potion healing"));
            }
            finally
            {
                FefCrafting.Day(Me, "abandon");
                Me.m_customData.Remove(FefDowntime.DayKey);
                m_game.Type(string.IsNullOrEmpty(background) ? "fef background reset me" : "fef background set me " + background);
                TakeAway("TrophyDeer");
                m_game.Type("fef realm leave");
                Start.Host.RunFrames(300);
                m_game.Type("fef realm remove " + key);
            }
        }

        /// <summary>Job 42: an enchanted sword upgraded at a forge (the Upgrade tab, the sword, Craft) is a new sword of
        /// quality 2 in the old one's slot, and keeps its enchantment.</summary>
        [Fact]
        public void AnUpgradedSwordKeepsItsEnchantmentInItsSlot()
        {
            m_game.Type("fef dev cmd equip FEF_ARM_Shortsword");
            ItemDrop.ItemData sword = Me.GetRightItem();
            Vector2i slot = sword.m_gridPos;
            try
            {
                m_game.Type("fefitem enchant FlameTongue");
                Give("Bronze", 3);
                Give("Wood", 1);
                Give("LeatherScraps", 1);
                m_game.Type("fef dev cmd spawn forge 2");
                m_game.Type("!key E");
                m_game.Type("!click Upgrade");
                m_game.Type("!click Shortsword #2");
                m_game.Type("!click Craft");
                ItemDrop.ItemData upgraded = Me.GetInventory().GetItemAt(slot.x, slot.y);
                Assert.NotSame(sword, upgraded);
                Assert.Equal(2, upgraded.m_quality);
                Assert.Equal("FlameTongue", FefSrdItems.EnchOf(upgraded)?.Id);
            }
            finally
            {
                InventoryGui.instance.Hide();
                m_game.Type("fef dev cmd kill");
                TakeAway("FEF_ARM_Shortsword", "Bronze", "Wood", "LeatherScraps");
            }
        }

        /// <summary>Job 42: E on a smelter, with two kinds of ore carried, opens the station's picker; Add 1 feeds that ore.</summary>
        [Fact]
        public void ASmelterUsedWithTwoOresOpensThePickerThatFeedsIt()
        {
            Give("CopperOre", 2);
            Give("TinOre");
            try
            {
                m_game.Type("fef dev cmd spawn smelter 2");
                Smelter smelter = Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None).Single();
                m_game.Type("!key E");
                Assert.True(FairyStationPicker.IsOpen);
                m_game.Type("!click Add 1 #2");
                Assert.Equal(1, smelter.GetQueueSize());
                Assert.Equal(0, Me.GetInventory().CountItems("$item_tinore"));
            }
            finally
            {
                m_game.Type("!click Close");
                m_game.Type("fef dev cmd kill");
                TakeAway("CopperOre", "TinOre");
            }
        }

        /// <summary>Job 43: Tab opens the inventory with the plug-in's character panel, its stats and the carried weight.</summary>
        [Fact]
        public void TabOpensTheInventoryWithTheCharacterPanel()
        {
            try
            {
                m_game.Type("!key Tab");
                string screen = m_game.Type("!screen");
                Assert.True(FefInventoryUi.Built);
                Assert.Contains("Character Sheet", screen);
                Assert.Matches(@"\n\d+\nHEALTH\n", screen);
                Assert.Matches(@"WEIGHT  \d+ / \d+", screen);
            }
            finally
            {
                InventoryGui.instance.Hide();
            }
        }

        /// <summary>Job 43: an item slot's key is the one set for it; the digit it had before no longer uses the slot.</summary>
        [Fact]
        public void AnItemSlotAnswersToTheKeySetForIt()
        {
            ItemDrop.ItemData sword = Give("SwordIron");
            try
            {
                OnHotbarSlot1(sword);
                m_game.Type("fef config set Hotkeys.ItemSlot1 Alpha9");
                m_game.Type("!key 1");
                Assert.False(Me.IsItemEquiped(sword));
                m_game.Type("!key 9");
                Assert.True(Me.IsItemEquiped(sword));
            }
            finally
            {
                m_game.Type("fef config set Hotkeys.ItemSlot1 Alpha1");
                TakeAway("SwordIron");
            }
        }

        // ---- H. Party and multiplayer ----

        /// <summary>Brings Bob online beside the player for the check, then takes him offline, out of any party.</summary>
        private void WithBob(System.Action check)
        {
            m_game.Type("!player Bob");
            try
            {
                check();
            }
            finally
            {
                m_game.Type("/party leave");
                Player bob = Player.GetAllPlayers().Find(p => p != Me && p.GetPlayerName() == "Bob");
                ZNet.instance.InternalKick(ZNet.instance.GetPeers().Find(p => p.m_playerName == "Bob"));
                ZNetScene.instance.Destroy(bob.gameObject);
            }
        }

        /// <summary>Job 44: inviting an online player by the start of their name founds a party that party chat reaches.</summary>
        [Fact]
        public void AnInviteFoundsAPartyThatPartyChatReaches()
        {
            Assert.Contains("you're not in a party", m_game.Type("/p hello"));
            WithBob(() =>
            {
                Assert.Contains("no player named Nobody is online.", m_game.Type("/party invite Nobody"));
                Assert.Contains("invited Bob to your party.", m_game.Type("/party invite bo"));
                Assert.Contains("your party: " + Me.GetPlayerName(), m_game.Type("/party list"));
                Assert.Contains("[Party]</color> " + Me.GetPlayerName() + ": hello", m_game.Type("/p hello"));
            });
            Assert.Contains("you're not in a party.", m_game.Type("/party list"));
        }

        /// <summary>Job 45: in a party the bag window switches to the party's Chest of Holding, which the server keeps:
        /// what is put in is there again when it is opened anew.</summary>
        [Fact]
        public void ThePartysChestOfHoldingKeepsWhatIsPutIn()
        {
            WithBob(() =>
            {
                m_game.Type("/party invite Bob");
                try
                {
                    Give("Wood", 10);
                    FairyBagOfHolding.Open();
                    m_game.Type("!click Chest of Holding");
                    Assert.True(FefPartyBag.IsParty(FairyBagOfHolding.Store));
                    m_game.Type("!click Put in everything");
                    m_game.Type("!click Back to my bag");
                    Assert.False(FefPartyBag.IsParty(FairyBagOfHolding.Store));
                    m_game.Type("!click Chest of Holding");
                    Assert.True(FefPartyBag.IsParty(FairyBagOfHolding.Store));
                    Assert.Equal(10, FairyBagOfHolding.Store.CountItems("$item_wood"));
                }
                finally
                {
                    FairyBagOfHolding.Close();
                    InventoryGui.instance.Hide();
                    TakeAway("Wood");
                }
            });
        }

        /// <summary>Job 42: a potion finished into a full pack is not lost: the project waits until there is room.</summary>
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
