using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Model-only helm hide, applied where VisEquipment sets the helmet item.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.SetHelmetItem))]
    public static class FefHelmHide_Patch
    {
        /// <summary>
        /// A Harmony prefix runs first, so zeroing the ref hash makes the original draw no helmet.
        /// </summary>
        static void Prefix(VisEquipment __instance, ref int itemHash) => FefHelmHide.Prefix(__instance, ref itemHash);
    }

    public static class FefHelmHide
    {
        static readonly Dictionary<int, bool> s_keep = new Dictionary<int, bool>();

        /// <summary>Circlet-like items by prefab name.</summary>
        public static bool IsCircletName(string name) =>
            !string.IsNullOrEmpty(name) && (name.Contains("Circlet") || name.Contains("Headband") || name.Contains("Crown"));

        static bool KeepDrawn(int hash)
        {
            if (s_keep.TryGetValue(hash, out var k)) return k;
            var pre = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (pre == null) return false; // unknown prefab: not cached, asked again next time
            k = IsCircletName(pre.name);
            s_keep[hash] = k;
            return k;
        }

        /// <summary>
        /// Hash 0 means no item and is never looked up.
        /// </summary>
        public static bool IsCircletHash(int hash) => hash != 0 && KeepDrawn(hash);

        public static bool Active(Player p)
        {
            // With both toggles off, skip the race lookup.
            if (!RaceModel.HideHelmets && !RaceModel.HideCirclets) return false;
            if (p == null || p.m_visEquipment == null) return false;
            string race = Race.Get(p);
            if (string.IsNullOrEmpty(race)) return false;
            return RaceModel.PrefabFor(race, p.m_visEquipment.m_modelIndex) != null;
        }

        /// <summary>Circlets and helmets ride separate toggles.</summary>
        public static bool Hides(Player p, int hash)
        {
            if (hash == 0 || !Active(p)) return false;
            return KeepDrawn(hash) ? RaceModel.HideCirclets : RaceModel.HideHelmets;
        }

        // Zero the incoming hash on the local player's visual equipment only.
        internal static void Prefix(VisEquipment ve, ref int itemHash)
        {
            var lp = Player.m_localPlayer;
            // Other players' equipment is left as sent; a zero hash has nothing to hide.
            if (itemHash == 0 || lp == null || lp.m_visEquipment != ve) return;
            if (Hides(lp, itemHash)) itemHash = 0;
        }

        static Player s_player;
        static bool s_applied;
        static bool s_appliedSet;

        /// <summary>Refreshes the gear when the hide state of the local player changes.</summary>
        public static void Tick(Player p)
        {
            if (p == null || p != Player.m_localPlayer) return;
            bool on = Active(p);
            // A new player instance forces the first Tick to refresh.
            if (s_player != p) { s_player = p; s_appliedSet = false; }
            // Refresh only when Active flips; a toggle change while Active stays true needs Reset.
            if (s_appliedSet && on == s_applied) return;
            s_appliedSet = true;
            s_applied = on;
            FefGearHide.Refresh(p);
        }

        /// <summary>Makes the next Tick refresh again.</summary>
        public static void Reset() { s_appliedSet = false; }
    }
}
