/*
 * Reloads a turret from a set of inventories: Find picks one ammo kind the turret allows and some
 * inventory holds, then Load moves items of that kind into the turret one at a time until it is
 * full or they run out. Wants reports whether a turret has fallen below half its capacity.
 */
using System.Collections.Generic;
using System.Linq;

namespace FairyRace
{
    /// <summary>
    /// Turret reloading: finds an accepted ammo kind in a set of inventories
    /// and feeds it into the turret.
    /// </summary>
    public static class FefTurretAmmo
    {
        /// <summary>
        /// Running total of rounds Load has fed into any turret.
        /// </summary>
        public static int Loaded;

        /// <summary>Ammo kinds a turret accepts (its allowed list).</summary>
        public static IEnumerable<string> Allowed(Turret t)
            => t.m_allowedAmmo.Where(a => a.m_ammo != null).Select(a => a.m_ammo.name);

        /// <summary>
        /// Uses integer halving: with m_maxAmmo 40, a turret holding 19 wants a reload and one
        /// holding 20 does not; zero capacity never wants one.
        /// </summary>
        public static bool Wants(Turret t)
            => t != null && t.m_maxAmmo > 0 && t.GetAmmo() < t.m_maxAmmo / 2;

        /// <summary>Best ammo kind in the purse (currently loaded kind first).</summary>
        public static string Find(Turret t, IEnumerable<Inventory> purse)
        {
            ZNetView view = t.GetComponent<ZNetView>();
            string loaded = view != null && view.IsValid() && t.GetAmmo() > 0
                ? view.GetZDO().GetString(ZDOVars.s_ammoType, "") : "";
            // A turret that already holds ammo is topped up only with that kind, so Find returns
            // null when no inventory has it.
            foreach (string name in Allowed(t).OrderBy(n => n != loaded ? 1 : 0))
            {
                if (loaded.Length > 0 && name != loaded) continue;   // only add the loaded kind
                foreach (Inventory inv in purse)
                    if (inv != null && inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name))
                        return name;
            }
            return null;
        }

        public static int Load(Turret t, IEnumerable<Inventory> purse)
        {
            string name = Find(t, purse);
            if (name == null) return 0;
            ZNetView view = t.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return 0;
            // Example: capacity 20 holding 5 gives room 15, so at most 15 items are removed, each
            // with its own RPC.
            int room = t.m_maxAmmo - t.GetAmmo(), did = 0;
            foreach (Inventory inv in purse)
            {
                if (inv == null) continue;
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name).ToList())
                    while (did < room && it.m_stack > 0)
                    {
                        view.InvokeRPC("RPC_AddAmmo", name);
                        inv.RemoveItem(it, 1);
                        did++;
                        if (it.m_stack <= 0) break;
                    }
                if (did >= room) break;
            }
            Loaded += did;
            return did;
        }
    }
}
