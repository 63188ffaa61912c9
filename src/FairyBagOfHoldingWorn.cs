using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>True when <paramref name="p"/> is currently wearing/holding this item - equipped, flagged as equipped, parked in a pouch or
        /// otherwise parked by the worn stash.</summary>
        public static bool IsWorn(Player p, ItemDrop.ItemData it) =>
            p != null && it != null && (p.IsItemEquiped(it) || it.m_equipped || FefWornStash.PouchOf(it) >= 0 || FefWornStash.IsParked(p, it));

        /// <summary>Kinds that must STAY in the pack: favorites + everything currently worn. The shared reason for both Restock and DepositAll's keep-list.</summary>
        public static HashSet<string> KeepStackKinds(Player p)
        {
            // Starts from favourites, then adds the name of every worn item in the pack.
            var kinds = new HashSet<string>(s_favorites);
            var inv = p != null ? p.GetInventory() : null;
            if (inv != null) foreach (var it in inv.GetAllItems())
                    if (it?.m_shared != null && IsWorn(p, it)) kinds.Add(it.m_shared.m_name);
            return kinds;
        }

        /// <summary>How much of each listed kind the inventory holds beyond one full stack.</summary>
        public static Dictionary<string, int> ExcessOverOneStack(Inventory inv, HashSet<string> kinds)
        {
            var total = new Dictionary<string, int>(); var cap = new Dictionary<string, int>();
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && kinds.Contains(it.m_shared.m_name))
                { total.TryGetValue(it.m_shared.m_name, out int t0); total[it.m_shared.m_name] = t0 + it.m_stack; cap[it.m_shared.m_name] = Mathf.Max(1, it.m_shared.m_maxStackSize); }
            var excess = new Dictionary<string, int>();
            // Excess is the total minus one stack cap; e.g. 130 arrows with cap 100 leaves 30 to
            // put away.
            foreach (var kv in total) excess[kv.Key] = Mathf.Max(0, kv.Value - cap[kv.Key]);
            return excess;
        }

        /// <summary>"Put in": deposit every carried item outside the hotbar that isn't worn, a quest item or a bag, keeping favorite and worn kinds back
        /// down to one stack so stacks slim down instead of emptying out.</summary>
        public static int DepositAll()
        {
            var p = Player.m_localPlayer;
            if (p == null || Store == null) return 0;
            var inv = p.GetInventory();
            var keepKinds = KeepStackKinds(p);
            var excess = ExcessOverOneStack(inv, keepKinds);
            int moved = 0;
            // Smallest stacks go first, so a kept kind keeps its larger stacks in the pack.
            foreach (var it in inv.GetAllItems().OrderBy(i => i.m_stack).ToList())
            {
                // Row 0 is the hotbar and is never deposited.
                if (it == null || it.m_gridPos.y == 0) continue;
                if (IsWorn(p, it) || IsBagItem(it) || it.m_shared.m_questItem) continue;
                if (InventoryGui.instance != null && InventoryGui.instance.m_dragItem == it) continue;  // mid-drag ghost - moving it would dupe the drop
                if (keepKinds.Contains(it.m_shared.m_name))
                {
                    excess.TryGetValue(it.m_shared.m_name, out int x);
                    if (x <= 0) continue;   // no more than one stack of this kind left: leave it
                    int take = Mathf.Min(x, it.m_stack);
                    // A take equal to the whole stack is passed as -1 so Deposit moves the item
                    // itself rather than a clone.
                    Deposit(it, take >= it.m_stack ? -1 : take);
                    excess[it.m_shared.m_name] = x - take;
                    moved += take;
                }
                else { moved += it.m_stack; Deposit(it); }
            }

            if (moved == 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing to put in"));
            return moved;
        }

        /// <summary>Tops up the carried inventory from the open store: for each favorite or worn stackable kind, withdraws until the pack holds one
        /// full stack of it.</summary>
        public static int Restock()
        {
            var p = Player.m_localPlayer;
            var bag = Store;
            if (p == null || bag == null) return 0;
            var inv = p.GetInventory();
            int moved = 0, stacks = 0;
            bool stuck = false;

            var keep = KeepStackKinds(p);
            foreach (var name in keep)
            {
                // The reference copy comes from the pack when possible, otherwise from the store;
                // its quality decides which sources are preferred.
                var like = inv.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name) ?? bag.GetAllItems().FirstOrDefault(i => i.m_shared.m_name == name);
                if (like == null || like.m_shared.m_maxStackSize <= 1) continue;
                int have = RawCount(inv, name, -1, false);
                // The target is one full stack in the pack; kinds already at or above it are
                // skipped.
                int room = like.m_shared.m_maxStackSize - have;
                if (room <= 0) continue;

                // Within a kind, prefer sources of the same quality as the reference copy.
                int kindBefore = have;
                foreach (var src in bag.GetAllItems().Where(i => i.m_shared.m_name == name).OrderByDescending(i => i.m_quality == like.m_quality).ToList())
                {
                    if (room <= 0) break;
                    int srcBefore = RawCount(inv, name, -1, false);   // measured directly on the destination rather than predicted, so a too-large Withdraw
                    Withdraw(src, Mathf.Min(room, src.m_stack));      // that the pack can't fully swallow still credits whatever actually landed
                    int added = RawCount(inv, name, -1, false) - srcBefore;
                    if (added <= 0) { stuck = true; break; }
                    room -= added;
                }

                // Gain is measured on the pack across all sources, so the report counts only what
                // really arrived.
                int kindGained = RawCount(inv, name, -1, false) - kindBefore;
                if (kindGained > 0) { moved += kindGained; stacks++; }
            }

            Repack();

            if (moved > 0)
            {
                string noun = moved == 1 ? "item" : "items", kinds = stacks == 1 ? "kind" : "kinds";
                string msg = FefLoc.L("Restocked " + moved + " " + noun + " (" + stacks + " " + kinds + ")" + (stuck ? " - your inventory is full" : ""));
                p.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
            }
            else p.Message(MessageHud.MessageType.Center, FefLoc.L(stuck ? "$inventory_full" : "Nothing to restock"), 0, null);
            return moved;
        }
    }
}
