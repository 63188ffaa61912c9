using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Equipment hiding, per slot, saved with the character.
    ///
    /// The mechanism is the visual model: a hidden slot just isn't equipped
    /// visually. The item still exists, still does its job — this is vanity.
    ///
    /// <para>State rides in the player's own data under fef_hide, as a
    /// comma-joined list of keys (see <see cref="Keys"/>). Default shows
    /// everything; hiding is the named thing.</para></summary>
    public static class FefGearHide
    {
        /// <summary>
        /// A missing or empty entry means every slot is shown.
        /// </summary>
        public const string DataKey = "fef_hide";

        // Slot keys the hide list may hold.
        public static readonly string[] Keys = { "head", "cape", "chest", "legs", "feet", "util", "trinket" };

        public static bool Hidden(Player p, string key)
        {
            if (p == null || !p.m_customData.TryGetValue(DataKey, out string v) || string.IsNullOrEmpty(v)) return false;
            // Each entry must match exactly, so a key never matches inside a longer one.
            foreach (var k in v.Split(',')) if (k == key) return true;
            return false;
        }

        internal static bool IsLocal(VisEquipment ve)
        {
            var p = Player.m_localPlayer;
            // Comparing with the local player's own VisEquipment means remote players' models
            // always get their real gear.
            return p != null && ve != null && p.m_visEquipment == ve;
        }

        /// <summary>The local player's slot is hidden? — the SetXItem prefixes
        /// ask this, so a hand-equip, a re-draw, or a vanity swap doesn't put
        /// the gear back.</summary>
        internal static bool HiddenFor(VisEquipment ve, string key)
        {
            return IsLocal(ve) && Hidden(Player.m_localPlayer, key);
        }

        /// <summary>Hide / show one slot. Persists on the player, then
        /// refreshes the model.</summary>
        public static void Set(Player p, string key, bool hide)
        {
            if (p == null) return;
            var keys = new List<string>();
            if (p.m_customData.TryGetValue(DataKey, out var v) && !string.IsNullOrEmpty(v))
            {
                keys.AddRange(v.Split(','));
            }
            // This drops earlier copies of the key and empty entries, so each key appears at most
            // once. For example, hiding head on "head,,cape" gives "cape,head".
            keys.RemoveAll(k => k == key || string.IsNullOrEmpty(k));
            if (hide) keys.Add(key);
            // An empty list removes the entry instead of storing an empty string, which restores
            // the show-everything default.
            if (keys.Count == 0) p.m_customData.Remove(DataKey);
            else p.m_customData[DataKey] = string.Join(",", keys.ToArray());
            Refresh(p);
        }

        /// <summary>Flip one slot's hidden state.</summary>
        public static void Toggle(Player p, string key) => Set(p, key, !Hidden(p, key));

        /// <summary>Re-run the body setup and re-apply the worn boots, so the
        /// hide state takes effect on the model.</summary>
        public static void Refresh(Player p)
        {
            try
            {
                p.SetupEquipment();
                // Boots go through the mod's own setter rather than the body setup, so they are
                // re-applied separately.
                FefGear.SetBoots(p, FefBootsSlot.Worn(p));
            }
            catch (System.Exception ex) { global::Jotunn.Logger.LogWarning("Gear hide: refresh: " + ex.Message); }
        }
    }

    /// <summary>Hide one slot at its VisEquipment setter. Remote players
    /// are never touched: it's the wearer's own vanity.</summary>
    [HarmonyPatch(typeof(VisEquipment), "SetChestItem")]
    public static class FefGearHide_Chest { private static void Prefix(VisEquipment __instance, ref int itemHash) { if (itemHash != 0 && FefGearHide.HiddenFor(__instance, "chest")) itemHash = 0; } }

    /// <summary>
    /// Like the chest patch, each hash setter passes zero through and turns any other hash for a
    /// hidden local slot into 0. Every re-equip of that slot then stays hidden.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "SetLegItem")]
    public static class FefGearHide_Legs { private static void Prefix(VisEquipment __instance, ref int itemHash) { if (itemHash != 0 && FefGearHide.HiddenFor(__instance, "legs")) itemHash = 0; } }

    [HarmonyPatch(typeof(VisEquipment), "SetHelmetItem")]
    public static class FefGearHide_Head { private static void Prefix(VisEquipment __instance, ref int itemHash) { if (itemHash != 0 && FefGearHide.HiddenFor(__instance, "head")) itemHash = 0; } }

    /// <summary>Valheim calls the cape the shoulder slot here.</summary>
    [HarmonyPatch(typeof(VisEquipment), "SetShoulderItem")]
    public static class FefGearHide_Cape { private static void Prefix(VisEquipment __instance, ref int itemHash) { if (itemHash != 0 && FefGearHide.HiddenFor(__instance, "cape")) itemHash = 0; } }

    [HarmonyPatch(typeof(VisEquipment), "SetUtilityItem")]
    public static class FefGearHide_Util { private static void Prefix(VisEquipment __instance, ref int itemHash) { if (itemHash != 0 && FefGearHide.HiddenFor(__instance, "util")) itemHash = 0; } }

    /// <summary>
    /// The trinket setter takes a name instead of a hash, so the hidden value is an empty string.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "SetTrinketItem")]
    public static class FefGearHide_Trinket { private static void Prefix(VisEquipment __instance, ref string name) { if (!string.IsNullOrEmpty(name) && FefGearHide.HiddenFor(__instance, "trinket")) name = ""; } }

    /// <summary>The boots go through the mod's own setter.</summary>
    [HarmonyPatch(typeof(FefGear), "SetBoots")]
    public static class FefGearHide_Boots
    {
        private static void Prefix(Humanoid h, ref ItemDrop.ItemData boots)
        {
            // Only the local player's boots are dropped. Null boots need no change.
            if (boots != null && h is Player p && p == Player.m_localPlayer && FefGearHide.Hidden(p, "feet"))
                boots = null;
        }
    }
}
