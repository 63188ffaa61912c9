using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Worn equipment may leave the inventory grid: it is parked in rows below the grid,
    /// freeing those cells, and moves back into the grid when it is no longer worn or the option
    /// is off and there is room. Items on the hotbar row stay put unless they carry a pouch.
    /// The option stays off while another mod that resizes the player inventory is loaded.
    /// A pouch is recorded on the item as a custom-data entry.</summary>
    public static class FefWornStash
    {
        /// <summary>How many rows the worn set gets: 2.</summary>
        public const int ParkedRows = 2;
        /// <summary>Custom-data key that records an item's pouch.</summary>
        public const string PouchKey = "fef_pouch";
        /// <summary>
        /// Worked out once and cached for the session; the plugin list is read only on first use.
        /// </summary>
        static bool? s_conflict;
        /// <summary>Whether worn items leave the grid.</summary>
        public static BepInEx.Configuration.ConfigEntry<bool> LeaveGrid;
        /// <summary>Bind the option. Call from Awake.</summary>
        public static void Bind(ConfigFile cfg)
        {
            LeaveGrid = cfg.Bind("1 Interface", "WornItemsLeaveGrid", true,
                "Worn equipment leaves the inventory grid (it shows in the character panel's slots instead), freeing those cells. "
                + "Items on the hotbar row stay put. Turned off automatically when another mod resizes the player inventory.");
        }
        /// <summary>True when another mod that resizes the player inventory is loaded; the option then stays off.</summary>
        public static bool Conflict
        {
            get
            {
                if (s_conflict.HasValue) return s_conflict.Value;
                bool conflict = false;
                try
                {
                    // by plugin GUID, whatever the file is called
                    foreach (var pi in BepInEx.Bootstrap.Chainloader.PluginInfos.Keys)
                    {
                        string g = pi.ToLowerInvariant();
                        // Matched by substring of the lower-cased GUID.
                        if (g.Contains("extendedplayerinventory") || g.Contains("equipmentandquickslots") || g.Contains("equipmentslots"))
                        { conflict = true; break; }
                    }
                }
                catch { }
                if (conflict) Jotunn.Logger.LogInfo("[FEF inv] another inventory mod resizes the player inventory: worn items stay in the grid");
                s_conflict = conflict;
                return conflict;
            }
        }
        /// <summary>The pouch recorded on the item, or -1.</summary>
        public static int PouchOf(ItemDrop.ItemData it)
        {
            string s;
            // A missing or unparseable entry gives -1.
            if (it?.m_customData == null || !it.m_customData.TryGetValue(PouchKey, out s)) return -1;
            int k;
            return int.TryParse(s, out k) ? k : -1;
        }
        /// <summary>Records the item's pouch; a negative one clears it.</summary>
        public static void SetPouch(ItemDrop.ItemData it, int k)
        {
            if (it == null) return;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            if (k < 0) it.m_customData.Remove(PouchKey);
            else it.m_customData[PouchKey] = k.ToString();
        }
        static bool Held(Player p, ItemDrop.ItemData it)
        {
            // An item counts as held when it is worn or carries a pouch.
            return p.IsItemEquiped(it) || PouchOf(it) >= 0;
        }
        /// <summary>True while the option is on, no other inventory mod conflicts and the inventory UI is enabled.</summary>
        public static bool Active
        {
            // An option not yet bound counts as on.
            get { return (LeaveGrid == null || LeaveGrid.Value) && !Conflict && (FefInventoryUi.Enabled == null || FefInventoryUi.Enabled.Value); }
        }
        /// <summary>How many items currently sit below the grid.</summary>
        public static int Parked(Inventory inv)
        {
            if (inv == null) return 0;
            int n = 0, h = inv.m_height;
            // Any row at or beyond m_height is outside the grid.
            foreach (var i in inv.m_inventory) if (i.m_gridPos.y >= h) n++;
            return n;
        }
        static Vector2i FreeParked(Inventory inv)
        {
            int h = inv.m_height, w = inv.m_width;
            // Scans the parked rows row by row, left to right; (-1, -1) when they are full.
            for (int y = h; y < h + ParkedRows; y++) for (int x = 0; x < w; x++)
            if (inv.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
        /// <summary>True when the item is in the grid, or the grid has an empty cell for it.</summary>
        public static bool RoomFor(Player p, ItemDrop.ItemData it)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null || it == null) return false;
            if (it.m_gridPos.y < inv.m_height) return true;
            if (inv.FindEmptySlot(inv.TopFirst(it)).x >= 0) return true;
            return false;
        }
        /// <summary>True while the item is out of the grid (parked by this add-on).</summary>
        public static bool IsParked(Player p, ItemDrop.ItemData it)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            return inv != null && it != null && it.m_gridPos.y >= inv.m_height;
        }
        static bool s_busy;
        static float s_next;
        /// <summary>Keep the worn set parked while the option is on: anything worn, or carrying a pouch, moves from the grid to the rows below it,
        /// and anything below the grid that is no longer held moves back into the grid when there is room.
        /// An item worn on the hotbar row (y = 0) stays there unless it carries a pouch. Runs at most twice a second unless forced.</summary>
        public static void Reconcile(Player p, bool force = false)
        {
            // s_busy stops re-entry from calls made while reconciling. Only the living local
            // player is handled.
            if (s_busy || p == null || p != Player.m_localPlayer || p.IsDead()) return;
            if (!force && Time.unscaledTime < s_next) return;
            // Unscaled time keeps the throttle running when game time is slowed or paused.
            s_next = Time.unscaledTime + 0.5f;
            Inventory inv = p.GetInventory();
            if (inv == null || inv.m_height <= 0) return;
            s_busy = true;
            try
            {
            bool moved = false;
            bool active = FefWornStash.Active;
            int h = inv.m_height;
            // The snapshot is taken once, so items parked by the first loop count as below the
            // grid in the second and stay there while held.
            var items = inv.m_inventory.ToArray();
                // a worn item in the grid goes under it
                if (active) foreach (var i in items)
                {
                    if (i.m_gridPos.y >= h) continue;
                    // Only an item with a pouch, or a worn one off the hotbar row, is parked.
                    if (PouchOf(i) < 0 && (i.m_gridPos.y == 0 || !p.IsItemEquiped(i))) continue;
                    var free = FreeParked(inv);
                    // With the parked rows full, the rest stay in the grid.
                    if (free.x < 0) break;
                    i.m_gridPos = free; moved = true;
                }
                foreach (var it in items)
                {
                    // Items in the grid are no longer waiting.
                    if (it.m_gridPos.y < h) { waiting.Remove(it); continue; }
                    // While inactive, every parked item goes back into the grid as room allows.
                    if (active && Held(p, it)) { waiting.Remove(it); continue; }
                    var spot = inv.FindEmptySlot(inv.TopFirst(it));
                    if (spot.x >= 0)
                    {
                        if (Verbose)
                            Jotunn.Logger.LogInfo("[FEF inv] back into the grid: " + it.m_shared.m_name
                                + " -> " + spot.x + "," + spot.y);
                        it.m_gridPos = spot; waiting.Remove(it); moved = true;
                    }
                    else if (!waiting.ContainsKey(it))
                    { waiting[it] = Time.unscaledTime; Jotunn.Logger.LogInfo("[FEF inv] waiting for room: " + it.m_shared.m_name + " equipped=" + it.m_equipped); }
                }
                // Items that left the inventory are dropped from the waiting list.
                if (waiting.Count > 0) foreach (var i in waiting.Keys.ToArray()) if (!inv.ContainsItem(i)) waiting.Remove(i);
                // One change notice covers all moves made in this pass.
                if (moved) inv.Changed(false, false);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("[FEF inv] worn items: " + e.Message); }
            finally { s_busy = false; }
        }
        /// <summary>Worn items waiting for room to go back in.</summary>
        public static int Waiting(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return 0;
            int n = 0, h = inv.m_height;
            foreach (var i in inv.m_inventory)
                if (i.m_gridPos.y >= h && !(Active && Held(p, i))) n++;
            return n;
        }
        static readonly Dictionary<ItemDrop.ItemData, float> waiting
            = new Dictionary<ItemDrop.ItemData, float>();
        public static bool Verbose = false;
        /// <summary>What is parked and where - for the toolkit's report.</summary>
        public static string Describe(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return "no inventory";
            var parts = inv.m_inventory.Where(i => i.m_gridPos.y >= inv.m_height)
                .Select(i => Localization.instance.Localize(i.m_shared.m_name) + "@" + i.m_gridPos.x + "," + i.m_gridPos.y);
            return "active=" + Active + " size=" + inv.m_width + "x" + inv.m_height
                + " parked: " + string.Join(", ", parts);
        }
    }
    /// <summary>Re-checks the worn set right after something is equipped.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class FefWornStash_Equip_Patch
    {
        static void Postfix(Humanoid __instance)
        { if (__instance is Player p && p == Player.m_localPlayer) FefWornStash.Reconcile(p, true); }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class FefWornStash_Unequip_Patch
    {
        static void Postfix(Humanoid __instance)
        { if (__instance is Player p && p == Player.m_localPlayer) FefWornStash.Reconcile(p, true); }
    }
    /// <summary>Covers every other path that changes equipment - the Reconcile throttle keeps this to two checks a second client-side.</summary>
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefWornStash_Tick_Patch
    {
        /// <summary>
        /// Not forced, so the half-second throttle applies.
        /// </summary>
        static void Postfix(Player __instance)
        { if (__instance == Player.m_localPlayer) FefWornStash.Reconcile(__instance); }
    }
    /// <summary>Items parked below the grid take up no grid cells when something comes to be added.</summary>
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
        new Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
    public static class FefWornStash_CanAdd_Patch
    {
        static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Acts only when the game's own check refused.
            if (__result || item == null) return;
            int parked = FefWornStash.Parked(__instance);
            if (parked == 0) return;
            // A stack of zero or less means the item's whole stack.
            if (stack <= 0) stack = item.m_stack;
            // Parked items are left out of the count; e.g. an 8x4 grid with 30 items, 3 of them
            // parked, has 32 - 27 = 5 free cells.
            int free = __instance.m_width * __instance.m_height - (__instance.m_inventory.Count - parked);
            // Room in matching stacks plus full stacks in free cells must cover the amount.
            __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                + free * item.m_shared.m_maxStackSize >= stack;
        }
    }
}
