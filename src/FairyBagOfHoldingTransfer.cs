using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>True for two stackable items of the same name, quality, world level and variant.</summary>
        private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel && a.m_variant == b.m_variant && a.m_shared.m_maxStackSize > 1;

        /// <summary>Moves <paramref name="amount"/> (or all, if negative) of a carried item into the open store; quest items and the bag itself are refused.</summary>
        public static void Deposit(ItemDrop.ItemData item, int amount = -1)
        {
            var p = Player.m_localPlayer; var store = Store;
            if (p == null || store == null || item == null) return;
            var inv = p.GetInventory();
            // Only items actually in the player's pack are accepted, so nothing is created from an
            // item reference held elsewhere.
            if (!inv.ContainsItem(item)) return;
            if (item.m_shared.m_questItem || IsBagItem(item)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("That can't go in the Bag of Holding."), 0, null); return; }
            // Unequipped before removal so a worn piece doesn't stay equipped after leaving the
            // pack.
            p.RemoveEquipAction(item);
            p.UnequipItem(item, false);
            if (amount < 0 || amount >= item.m_stack)
            {
                inv.RemoveItem(item);
                AddToBag(item);
            }
            else
            {
                // A partial deposit splits off a clone of the requested size and leaves the rest
                // in the pack.
                var part = item.Clone();
                part.m_stack = amount;
                inv.RemoveItem(item, amount);
                AddToBag(part);
            }
            Repack();
        }

        /// <summary>Moves <paramref name="amount"/> (or all, if negative) of a stored item into the pack, as much as the pack has room for.</summary>
        public static void Withdraw(ItemDrop.ItemData item, int amount = -1)
        {
            var p = Player.m_localPlayer;
            // Takes from the bound companion chest only when it holds the item; otherwise from the
            // personal bag.
            var from = s_store != null && item != null && s_store.ContainsItem(item) ? s_store : Bag;
            if (p == null || from == null || item == null || !from.ContainsItem(item)) return;
            var inv = p.GetInventory();
            int n = amount < 0 ? item.m_stack : Mathf.Min(amount, item.m_stack);
            if (!inv.CanAddItem(item, n))
            {
                // Room is empty slots times stack cap plus space in matching stacks; e.g. 2 free
                // slots, cap 50, 10 spare makes 110.
                int room = inv.GetEmptySlots() * item.m_shared.m_maxStackSize + FreeStackSpace(inv, item);
                n = Mathf.Min(n, room);
                if (n <= 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("$inventory_full"), 0, null); return; }
            }
            if (n >= item.m_stack) inv.MoveItemToThis(from, item);
            else
            {
                var part = item.Clone();
                part.m_stack = n;
                // The source is reduced only after the pack accepts the split, so a failed add
                // never loses items.
                if (inv.AddItem(part)) from.RemoveItem(item, n);
            }
            Repack();
        }

        /// <summary>Room left in the inventory's existing stacks of the same name, quality and world level.</summary>
        private static int FreeStackSpace(Inventory inv, ItemDrop.ItemData like)
        {
            int n = 0;
            foreach (var it in inv.GetAllItems())
                if (it.m_shared.m_name == like.m_shared.m_name && it.m_quality == like.m_quality && it.m_worldLevel == like.m_worldLevel)
                    n += Mathf.Max(0, it.m_shared.m_maxStackSize - it.m_stack);
            return n;
        }

        /// <summary>Pulls up to <paramref name="amount"/> of a bag kind (same name+quality+worldlevel+variant, across stacks) back into the pack.</summary>
        public static void WithdrawKind(ItemDrop.ItemData like, int amount)
        {
            var store = Store; var p = Player.m_localPlayer;
            if (store == null || p == null || like == null) return;
            // Unstackable kinds are moved as the single given item.
            if (like.m_shared.m_maxStackSize <= 1) { Withdraw(like); return; }
            int left = amount < 0 ? int.MaxValue : amount;
            foreach (var it in store.GetAllItems().Where(i => SameKind(i, like)).ToList())
            {
                if (left <= 0) break;
                int before = it.m_stack;
                Withdraw(it, Mathf.Min(left, it.m_stack));
                // An item that left the store counts as fully moved; one still there counts only
                // the difference in its stack.
                int moved = before - (store.ContainsItem(it) ? it.m_stack : 0);
                if (moved <= 0) break;   // pack full - later stacks would fail the same way
                left -= moved;
            }
        }

        /// <summary>How many of the bag kind there are (summing across the kind's stacks) - 0 or 1 for an unstackable kind.</summary>
        public static int CountKind(ItemDrop.ItemData like)
        {
            var bag = Store;
            if (bag == null || like == null) return 0;
            // An unstackable kind is just the one item, counted by identity.
            if (like.m_shared.m_maxStackSize <= 1) return bag.ContainsItem(like) ? 1 : 0;
            int n = 0;
            foreach (var it in bag.GetAllItems()) if (SameKind(it, like)) n += it.m_stack;
            return n;
        }

        /// <summary>Permanently destroys every bag stack of the kind (the same rule the bag's stacking uses); returns the total destroyed.</summary>
        public static int DestroyKind(ItemDrop.ItemData like)
        {
            var bag = Store;
            if (bag == null || like == null) return 0;
            int n = 0;
            if (like.m_shared.m_maxStackSize <= 1) { if (bag.ContainsItem(like)) { n = like.m_stack; bag.RemoveItem(like); } }
            else foreach (var it in bag.GetAllItems().Where(i => SameKind(i, like)).ToList()) { n += it.m_stack; bag.RemoveItem(it); }
            Repack();
            return n;
        }

        /// <summary>Permanently destroys <paramref name="amount"/> (or all, if negative) of <paramref name="item"/> in <paramref name="from"/> -
        /// any inventory, not just the player's own. Returns how many were destroyed; refuses quest items and the bag item itself.</summary>
        public static int DestroyFromInventory(ItemDrop.ItemData item, Inventory from, int amount)
        {
            var p = Player.m_localPlayer;
            if (p == null || item == null || from == null || !from.ContainsItem(item)) return 0;
            if (item.m_shared.m_questItem || IsBagItem(item)) { p.Message(MessageHud.MessageType.Center, FefLoc.L("That can't be destroyed here."), 0, null); return 0; }
            // Only the player's own pack can hold worn gear, so other inventories skip
            // unequipping.
            if (from == p.GetInventory()) { p.RemoveEquipAction(item); p.UnequipItem(item, false); }  // a worn piece must leave equipment before leaving the pack
            int n = amount < 0 || amount >= item.m_stack ? item.m_stack : amount;
            if (n >= item.m_stack) from.RemoveItem(item);
            else from.RemoveItem(item, n);
            return n;
        }
    }
}
