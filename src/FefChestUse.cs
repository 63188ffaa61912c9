using System.Linq;
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Taking from chests: what a Take all moved and what stayed behind for want of room (said out
    /// loud, so nothing seems lost), and whether a chest is in use - open here, open on another
    /// machine, or a Companion's Chest with its window up - so a companion leaves it alone.
    /// </summary>
    public static class FefChestUse
    {
        public static int LastMoved;
        public static int LastLeft;
        public static long LastOwnerBefore;
        public static long LastOwnerAfter;
        /// <summary>What the player was told after the last Take all; null when everything fitted.</summary>
        public static string LastMessage;

        /// <summary>Units in a bag store: anonymous counts and unique records together.</summary>
        public static int ItemCount(BagBox box)
        {
            return box == null ? 0 : (int)box.S.Units;
        }

        /// <summary>Units in an inventory, every stack counted in full.</summary>
        public static int ItemCount(Inventory inv)
        {
            return inv == null ? 0 : inv.GetAllItems().Sum(i => i.m_stack);
        }

        /// <summary>Records a Take all and tells the player what stayed behind.</summary>
        public static void Report(int before, int after, int left, long ownerBefore, long ownerAfter, string what)
        {
            LastMoved = before - after;
            LastLeft = left;
            LastOwnerBefore = ownerBefore;
            LastOwnerAfter = ownerAfter;
            LastMessage = left > 0 ? "No room for " + left + " items - they stay in the " + what + "." : null;
            if (LastMessage != null)
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, FefLoc.L(LastMessage));
            }
        }

        /// <summary>True while the bag window is open on this store (a Companion's Chest).</summary>
        public static bool StoreOpen(BagBox box)
        {
            return box != null && FairyBagOfHolding.IsOpen && FairyBagOfHolding.StoreIsCompanion && FairyBagOfHolding.Store == box;
        }

        /// <summary>
        /// True while somebody uses the chest: its own in-use flag or the shared one on its network
        /// object (open on another machine), the inventory window on it here, or for a Companion's
        /// Chest its bag window. Looking never claims the chest.
        /// </summary>
        public static bool InUse(Container c)
        {
            if (c == null)
            {
                return false;
            }
            if (c.IsInUse())
            {
                return true;
            }
            if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                return true;
            }
            if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == c)
            {
                return true;
            }
            return FefCompanionChest.Is(c) && StoreOpen(FefCompanionChest.StoreOf(FefCompanionChest.CompanionOf(c)));
        }

        internal static string NameOf(Container c)
        {
            string n = c != null ? c.m_name : "";
            if (Localization.instance != null && !string.IsNullOrEmpty(n))
            {
                n = Localization.instance.Localize(n);
            }
            return string.IsNullOrEmpty(n) ? "chest" : n;
        }
    }

    /// <summary>The vanilla Take all: counts what moved and reports what stayed.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnTakeAll))]
    public static class FefChestUse_TakeAll_Patch
    {
        private static void Prefix(InventoryGui __instance, out int __state)
        {
            Container c = __instance.m_currentContainer;
            __state = c != null ? FefChestUse.ItemCount(c.GetInventory()) : -1;
            FefChestUse.LastOwnerBefore = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetOwner() : 0L;
        }

        private static void Postfix(InventoryGui __instance, int __state)
        {
            Container c = __instance.m_currentContainer;
            if (c == null || __state < 0)
            {
                return;
            }
            int after = FefChestUse.ItemCount(c.GetInventory());
            long owner = c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO().GetOwner() : 0L;
            FefChestUse.Report(__state, after, after, FefChestUse.LastOwnerBefore, owner, FefChestUse.NameOf(c));
        }
    }
}
