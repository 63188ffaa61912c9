using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>"Bag of Holding" (item-bagofholding): an item whose use opens YOUR personal bottomless chest - an inventory only the wearer can touch,
    /// with no slot/weight limits, whose contents count as part of the wearer for crafting and building (BagCounts below) and die/respawn with them.</summary>
    public static partial class FairyBagOfHolding
    {
        /// <summary>The craftable container's prefab name.</summary>
        public const string PrefabName = "FEF_BagOfHolding";
        /// <summary>Display-name token (also the bag inventory's title).</summary>
        public const string NameToken = "$fef_item_bagofholding";
        /// <summary>
        /// Key under the player's custom data holding the bag contents as base64; changing it
        /// orphans every existing saved bag.
        /// </summary>
        private const string SaveKey = "fef_bag";
        /// <summary>Inventory width and height: 10 columns, height 2000 - effectively unlimited vertical space.</summary>
        private const int BagWidth = 10, BagHeight = 2000;
        /// <summary>
        /// The cached bag belongs to s_owner only; Bag reloads whenever the local player differs,
        /// so one character's bag never shows for another.
        /// </summary>
        private static Inventory s_bag;
        private static Player s_owner;
        /// <summary>
        /// Set while Load fills the inventory so the change events it fires don't save a half-read
        /// bag over the stored one.
        /// </summary>
        private static bool s_loading;

        /// <summary>The open chest's UI panel.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>True while the bag's search box has keyboard focus (so its shortcuts don't fire while you're typing).</summary>
        public static bool SearchFocused { get; internal set; }

        /// <summary>Create and register the bag item's prefab: 10 LeatherScraps + 6 DeerHide + 2 TrollHide + 10 GreydwarfEye at the Workbench (level 2),
        /// stacking to 1.</summary>
        public static void RegisterItem()
        {
            try
            {
                // Registration runs at most once; a second call finds the prefab and returns
                // before adding a duplicate item.
                if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
                ItemConfig cfg = new ItemConfig { Name = NameToken, Description = "$fef_item_bagofholding_desc", CraftingStation = CraftingStations.Workbench, MinStationLevel = 2, Amount = 1 };
                cfg.AddRequirement(new RequirementConfig("LeatherScraps", 10, 0, true));
                cfg.AddRequirement(new RequirementConfig("DeerHide", 6, 0, true));
                cfg.AddRequirement(new RequirementConfig("TrollHide", 2, 0, true));
                cfg.AddRequirement(new RequirementConfig("GreydwarfEye", 10, 0, true));
                var sprite = FairyEmbeddedIcons.GetSprite("icon_item_bagofholding");
                if (sprite != null) cfg.Icons = new Sprite[] { sprite };
                var item = new CustomItem(PrefabName, "LeatherScraps", cfg);
                // Cloned from LeatherScraps, so the shared data is overridden below to make the
                // bag a single, light, teleportable misc item.
                var shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                shared.m_maxStackSize = 1;
                shared.m_weight = 1f;
                shared.m_teleportable = true; shared.m_value = 0;
                FefGear.Apply(item, PrefabName);
                ItemManager.Instance.AddItem(item);
                FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new System.Collections.Generic.Dictionary<string, string>
                {
                    { "fef_item_bagofholding", "Bag of Holding" },
                    { "fef_item_bagofholding_desc", "A small pouch that opens onto a much larger space. Use it to open your personal, bottomless chest: only you can reach inside, it has no slot limit, and anything stored in it can be used for building and crafting from anywhere. Its contents weigh nothing and stay with you on death. It hangs at your hip while you carry it." }
                });
                Jotunn.Logger.LogInfo("FairyBagOfHolding: registered \"" + PrefabName + "\".");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't register the item: " + e); }
        }

        /// <summary>True for the craftable Bag of Holding item itself.</summary>
        public static bool IsBagItem(ItemDrop.ItemData item) => item != null && item.m_shared != null && item.m_shared.m_name == NameToken;

        /// <summary>The wearer's bag contents, loaded from their custom data on first use and saved on every change.</summary>
        public static Inventory Bag
        {
            get
            {
                var p = Player.m_localPlayer;
                if (p == null) return null;
                // A null cache or a different owner forces a reload from that player's custom
                // data.
                if (s_bag == null || s_owner != p) Load(p);
                return s_bag;
            }
        }

        /// <summary>
        /// Replaces the cached bag with a fresh one for p and reads its saved contents, favourites
        /// and sort mode; a failed read leaves an empty bag instead of throwing.
        /// </summary>
        public static void Load(Player p)
        {
            s_owner = p;
            s_bag = new Inventory(NameToken, null, BagWidth, BagHeight);
            s_loading = true;
            try
            {
                string data;
                if (p != null && p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out data) && !string.IsNullOrEmpty(data))
                    s_bag.Load(new ZPackage(data));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairyBagOfHolding: couldn't read the saved bag: " + e.Message); }
            finally { s_loading = false; }
            // Favourites and sort mode are per character, so the previous owner's values are
            // dropped before the new ones are read.
            s_favorites.Clear(); s_sortMode = SortMode.Type;
            if (p != null && p.m_customData != null)
            {
                string favs, sortStr;
                if (p.m_customData.TryGetValue(FavKey, out favs) && !string.IsNullOrEmpty(favs))
                    foreach (string k in favs.Split('|')) if (k.Length > 0) s_favorites.Add(k);
                // The stored sort number is clamped into the enum range, so a bad value becomes
                // Type or Amount rather than an undefined mode.
                if (p.m_customData.TryGetValue(SortKey, out sortStr) && int.TryParse(sortStr, out int so))
                    s_sortMode = (SortMode)Mathf.Clamp(so, 0, (int)SortMode.Amount);
            }
            // Hooked only after loading ends, so every later change to the bag is written back to
            // the owner's custom data.
            s_bag.m_onChanged += Save;
        }

        /// <summary>
        /// Writes the bag, favourites and sort mode into the owner's custom data; an empty bag or
        /// an empty favourite set removes its key instead of storing nothing.
        /// </summary>
        private static void Save()
        {
            if (s_loading || s_owner == null || s_bag == null) return;
            if (s_owner.m_customData == null) s_owner.m_customData = new Dictionary<string, string>();
            if (s_bag.NrOfItems() == 0) s_owner.m_customData.Remove(SaveKey);
            else
            {
                var pkg = new ZPackage();
                s_bag.Save(pkg);
                s_owner.m_customData[SaveKey] = pkg.GetBase64();
            }
            if (s_favorites.Count == 0) s_owner.m_customData.Remove(FavKey);
            else s_owner.m_customData[FavKey] = string.Join("|", s_favorites);
            s_owner.m_customData[SortKey] = ((int)s_sortMode).ToString();
        }
    }
}
