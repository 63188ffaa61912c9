using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>How many items of a name (null = any), quality (negative = any) and, optionally, at least the current world level an inventory holds.</summary>
        internal static int RawCount(Inventory inv, string name, int quality, bool matchWorldLevel)
        {
            // A null name counts every item; a negative quality counts every quality.
            int n = 0;
            foreach (var it in inv.GetAllItems())
            {
                if (name != null && it.m_shared.m_name != name) continue;
                if (quality >= 0 && quality != it.m_quality) continue;
                if (matchWorldLevel && it.m_worldLevel < Game.m_worldLevel) continue;
                n += it.m_stack;
            }
            return n;
        }

        /// <summary>Moves up to <paramref name="amount"/> items of a kind from the bag to the pack so the craft's own RemoveItem can take them.</summary>
        internal static void PullToInventory(string name, int amount)
        {
            var p = Player.m_localPlayer; var bag = Bag;
            if (p == null || bag == null || amount <= 0) return;
            // Iterates a copy, since each withdrawal can remove a stack from the bag.
            foreach (var it in bag.GetAllItems().Where(i => i.m_shared.m_name == name).ToList())
            {
                if (amount <= 0) break;
                int take = Mathf.Min(amount, it.m_stack);
                // Success is measured by the pack's count of the name, so a withdrawal cut short
                // by a full pack reduces amount only by what landed.
                int before = RawCount(p.GetInventory(), name, -1, false);
                Withdraw(it, take);
                amount -= RawCount(p.GetInventory(), name, -1, false) - before;
            }
        }
    }
}
