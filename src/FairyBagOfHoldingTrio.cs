using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>Debug: adds <paramref name="kinds"/> random stacks drawn from ObjectDB (skipping items without an icon or name, quest items and the bag
        /// item itself) at quality 1, the current world level, a random stack size and full durability, then re-sorts. Returns how many were added.</summary>
        public static int DebugFill(int kinds)
        {
            // Touching Bag also loads it, so the check ensures the local player's bag is ready
            // before items are added.
            if (ObjectDB.instance == null || Bag == null) return 0;
            var pool = new List<ItemDrop>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                var id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var shared = id != null && id.m_itemData != null ? id.m_itemData.m_shared : null;
                if (shared == null || shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null) continue;
                if (string.IsNullOrEmpty(shared.m_name) || shared.m_questItem || shared.m_name == NameToken) continue;
                pool.Add(id);
            }
            var rng = new System.Random();
            int added = 0;
            for (int i = 0; i < kinds && pool.Count > 0; i++)
            {
                var prefab = pool[rng.Next(pool.Count)];
                var item = prefab.m_itemData.Clone();
                item.m_dropPrefab = prefab.gameObject;
                item.m_worldLevel = (byte)Game.m_worldLevel;
                item.m_quality = 1;
                // Stack size is 1 to the item's cap inclusive; an unstackable item always gets 1.
                item.m_stack = Mathf.Max(1, rng.Next(1, Mathf.Max(1, item.m_shared.m_maxStackSize) + 1));
                if (item.m_shared.m_useDurability) item.m_durability = item.m_shared.m_maxDurability;
                // Fills Store, which is the personal bag here since Store is unbound outside an
                // open companion bind.
                AddToBag(item);
                added++;
            }
            Repack();
            return added;
        }

        /// <summary>Open the bag panel (the vanilla inventory opens alongside).</summary>
        public static void Open()
        {
            var p = Player.m_localPlayer;
            var gui = InventoryGui.instance;
            if (p == null || gui == null || Bag == null) return;
            if (p.IsDead() || p.InCutscene() || p.IsTeleporting()) return;
            // Another open container is closed first so the inventory screen shows only the bag
            // beside the pack.
            if (gui.IsContainerOpen()) gui.CloseContainer();
            if (!InventoryGui.IsVisible()) gui.Show(null, 1);
            IsOpen = true;
            s_store = null;                                     // personal chest (a companion bind is per-open)
            Repack();
            FairyBagOfHoldingGui.Ensure().OnOpened(p);
        }

        /// <summary>Close the bag panel.</summary>
        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            s_store = null;
            SearchFocused = false;
            FairyBagOfHoldingGui.Ensure().OnClosed();
        }
    }
}
