using UnityEngine;

namespace FairyRace
{
    public static partial class FairyBagOfHolding
    {
        /// <summary>
        /// Set only while a companion chest is bound to the open panel; null means the personal
        /// bag.
        /// </summary>
        private static Inventory s_store;
        private static string s_storeTitle;

        /// <summary>The PERSONAL chest, or a companion's chest while the open is bound to one; Bag stays the personal chest.</summary>
        public static Inventory Store => s_store ?? Bag;
        /// <summary>True while the open is bound to a companion's chest.</summary>
        public static bool StoreIsCompanion => s_store != null;

        /// <summary>The title bound alongside the store; "Bag of Holding" while unbound (the Bag chest).</summary>
        public static string StoreTitle => s_store == null ? "Bag of Holding" : s_storeTitle;
        /// <summary>Opens the bag UI, then binds it to <paramref name="store"/> under <paramref name="title"/> and re-sorts it.</summary>
        public static void OpenStore(Inventory store, string title)
        {
            if (store == null) return;
            // Open resets the binding to the personal chest, so the companion store is bound
            // afterwards, and only if the panel really opened.
            Open();
            if (!IsOpen) return;
            s_store = store;
            s_storeTitle = title ?? "Chest";
            Repack();
        }
    }
}
