/*
 * Three interactable components and two Harmony patches make up the undercroft. The trapdoor and
 * the ladder pass a local player's use to FefUndercroft.Descend or FefUndercroft.Ascend with their
 * realm Key, and show the returned text in the centre of the screen. The reliquary pays out once
 * per realm Key, recorded through the "undercroft_loot" entry in FefRealmPlus. One patch places
 * the undercroft after FefRealmBuild.BuildDetails, but only when that call is the one that created
 * Details. The other passes each death seen by the owning peer to FefUndercroft.OnDeath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace FairyRace
{
    // Undercrofts for Realm Forge realms: a trapdoor leads down, a ladder (or, at the end, a stair)
    // leads back up, and a reliquary below holds the loot, kept by a guardian while it lives.
    public class FefTrapdoor : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;

        public string GetHoverText()
        {
            return FefLoc.L(FefRealmNpc.Loc("A heavy trapdoor, iron-bound\n[<color=yellow><b>$KEY_Use</b></color>] Go down"));
        }

        public string GetHoverName() { return FefLoc.L("Trapdoor"); }
        public float GetHoverOffset() { return 0.3f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Only a plain tap by the local player acts; holds and other characters return false,
            // so the use is not treated as handled.
            if (hold || p == null || p != Player.m_localPlayer) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefUndercroft.Descend(p, Key)), 0, null);
            return true;
        }
    }

    public class FefUndercroftLadder : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        /// <summary>
        /// When set, the hover text and name read as a stair instead of a ladder; climbing still
        /// goes through Ascend either way.
        /// </summary>
        public bool Exit;

        public string GetHoverText()
        {
            return FefLoc.L(FefRealmNpc.Loc((Exit ? "A stair up into the light" : "A ladder up") + "\n[<color=yellow><b>$KEY_Use</b></color>] Climb up"));
        }

        public string GetHoverName() { return FefLoc.L(Exit ? "Stair" : "Ladder"); }
        public float GetHoverOffset() { return 0.3f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefUndercroft.Ascend(p, Key)), 0, null);
            return true;
        }
    }

    public class FefReliquary : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;

        public string GetHoverText()
        {
            // The hover text and Open both check the same "undercroft_loot" flag, so the text
            // switches to "(empty)" once the reliquary has been looted.
            return FefLoc.L(FefRealmNpc.Loc("A stone reliquary\n" + (FefRealmPlus.Has(Key, "undercroft_loot") ? "(empty)" : "[<color=yellow><b>$KEY_Use</b></color>] Open it")));
        }

        public string GetHoverName() { return FefLoc.L("Reliquary"); }
        public float GetHoverOffset() { return 0.5f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            if (hold || p == null || p != Player.m_localPlayer) return false;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(Open(p)), 0, null);
            return true;
        }

        // Coins, a mead and a trinket by the realm's level, then magic loot of its tier.
        public string Open(Player p)
        {
            if (FefRealmPlus.Has(Key, "undercroft_loot")) return "Empty - someone got here first. (You did.)";
            Character guardian = FefUndercroft.LastGuardian;
            // The guardian blocks the reliquary only when all of these hold: it is alive, the
            // realm's "undercroft" value is not "slain", it stands within 12 m, and
            // FefUndercroftTest.Allow is off.
            if (guardian != null && !guardian.IsDead() && FefRealmPlus.Get(Key, "undercroft") != "slain"
                && Vector3.Distance(guardian.transform.position, transform.position) < 12f && !FefUndercroftTest.Allow)
                return "The guardian won't let you near it.";
            // The looted flag is sent before any item is added.
            FefRealmPlus.Send("set|" + Key + "|undercroft_loot|1");
            // Level is at least 1, and 1 when the realm can't be found. At level 6: 180 coins, a
            // minor mead, a silver necklace and 1 + 6/6 = 2 magic items.
            int level = Mathf.Max(1, FefRealm.Find(Key)?.Realm?.Level ?? 1);
            int coins = 30 * level;
            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                GameObject coin = db.GetItemPrefab("Coins");
                if (coin != null) p.GetInventory().AddItem(coin, coins);
                GameObject mead = db.GetItemPrefab(level >= 5 ? "MeadHealthMedium" : "MeadHealthMinor");
                if (mead != null) p.GetInventory().AddItem(mead, 1);
                GameObject gem = db.GetItemPrefab(level >= 8 ? "Ruby" : level >= 4 ? "SilverNecklace" : "Amber");
                if (gem != null) p.GetInventory().AddItem(gem, 1);
            }
            CD.Add(p, "fef_undercrofts", 1);
            FefUndercroft.LastLoot = coins + " coins, a healing mead and a " + (level >= 8 ? "ruby" : level >= 4 ? "silver necklace" : "lump of amber");
            // Integer division sets the magic count: levels 1 to 5 give one item, 6 to 11 give
            // two, 12 to 17 give three.
            List<string> magic = FefUndercroftC1.GiveLoot(p, FefUndercroftC1.Tier(level), 1 + level / 6);
            FefUndercroftC1.LastMagic = magic;
            if (magic.Count > 0) FefUndercroft.LastLoot += ", and " + string.Join(", ", magic.ToArray());
            return "The reliquary holds " + FefUndercroft.LastLoot + ".";
        }
    }

    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefUndercroft_Build_Patch
    {
        static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // Records whether Details was absent before the call, so Postfix places an undercroft
            // only on the call that created it.
            __state = inst != null && inst.Details == null;
        }

        static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            if (!__state || inst == null || inst.Details == null) return;
            // A failure is logged as a warning, so the realm build still finishes.
            try { FefUndercroft.Place(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: undercroft: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefUndercroft_Death_Patch
    {
        static void Prefix(Character __instance)
        {
            // Only the peer that owns the dying character reports it. Errors are swallowed so the
            // game's own death handling still runs.
            try { if (__instance.m_nview != null && __instance.m_nview.IsOwner()) FefUndercroft.OnDeath(__instance); }
            catch { }
        }
    }
}
