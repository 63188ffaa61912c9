/*
 * Marks found weapons and armour with a curse id in the item's custom data, and tracks whether it
 * is identified or its aura has been sensed under two more keys. The static helpers read those
 * keys, and Harmony patches act on them for the local player only. The patches refuse equips and
 * unequips that a worn cursed item forbids, scale damage and stamina for the worn curses, and
 * append curse text to tooltips. Identify, Detect Magic, a short rest and Remove Curse are the
 * calls that add or clear these keys.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace {
// ============ CURSED LOOT ============
// Small, usually unknown curses on weapons and armour the party finds. A cursed
// thing equips and won't leave your hand; the Remove Curse spell frees it. Taking
// it up, Identify, or resting with the item worn tells you what it is.

public static class FefCurses {
    /// <summary>
    /// Holds the curse Id; an entry whose value matches no Id in All makes Of return null, as if
    /// uncursed.
    /// </summary>
    public const string Key = "fef_curse";
    /// <summary>
    /// Only the presence of this key counts; the stored "1" is never read.
    /// </summary>
    public const string IdentKey = "fef_ident";
    public const string AuraKey = "fef_aura"; // seen by Detect Magic: it IS magic
    public const float LootChance = 0.125f; // about 1 in 8 found weapons/armour
    public static bool TestLoot;            // test hook: curse every find

    public class Curse {
        public string Id, Name, Desc;
        public bool Weapon; // false = armour
    }
    public static readonly Curse[] All = new[] {
        new Curse{ Id="thirst",  Name="Thirsting", Desc="each blow you strike costs you 2 health", Weapon=true  },
        new Curse{ Id="dull",    Name="Dulled",    Desc="its blows do a quarter less damage",       Weapon=true  },
        new Curse{ Id="frailty", Name="Frailty",   Desc="you take 15% more damage while you wear it", Weapon=false },
        new Curse{ Id="burden",  Name="Burden",    Desc="everything costs you a quarter more stamina while you wear it", Weapon=false },
    };
    /// <summary>
    /// Plain counters: Clung counts cursed equips, Refused blocked equips or unequips, Broken
    /// curses lifted, and Identified reveals (an item identified twice counts twice).
    /// </summary>
    public static int Clung, Refused, Broken, Identified; // observable

    /// <summary>
    /// Null item, null custom data or no Key entry all give null, so callers can pass anything.
    /// </summary>
    public static Curse Of(ItemDrop.ItemData it) {
        string id;
        if (it != null && it.m_customData != null && it.m_customData.TryGetValue(Key, out id))
            return All.FirstOrDefault(c => c.Id == id);
        return null;
    }
    public static bool Known(ItemDrop.ItemData it) {
        return it != null && it.m_customData != null && it.m_customData.ContainsKey(IdentKey);
    }
    public static bool IsWeapon(ItemDrop.ItemData it) { return it != null && it.IsWeapon(); }

    // Found gear may be cursed; weapons get weapon curses, armour armour curses.
    public static void MaybeCurse(ItemDrop.ItemData it) {
        if (it == null) return;
        // Random.value lies in [0,1), so a value below 0.125 lets the roll through; TestLoot skips
        // the roll entirely.
        if (!TestLoot && Random.value >= LootChance) return;
        // Any item that is not a weapon draws from the armour pool; with two curses per pool,
        // Random.Range(0, 2) yields index 0 or 1, since the int overload excludes the upper bound.
        Curse[] pool = All.Where(c => c.Weapon == IsWeapon(it)).ToArray();
        it.m_customData[Key] = pool[Random.Range(0, pool.Length)].Id;
    }

    public static IEnumerable<ItemDrop.ItemData> Worn(Player p) {
        return p == null ? Enumerable.Empty<ItemDrop.ItemData>()
            : p.GetInventory().GetAllItems().Where(i => i.m_equipped);
    }
    public static bool Wearing(Player p, string id) {
        return Worn(p).Any(i => Of(i)?.Id == id);
    }
    public static ItemDrop.ItemData CursedWeapon(Player p) {
        // Returns the first cursed weapon in inventory order; only its curse drives the damage
        // patch, even if several are worn.
        return Worn(p).FirstOrDefault(i => IsWeapon(i) && Of(i) != null);
    }
    // A cursed item equips and won't leave the hand until remove-curse.
    public static void OnEquip(Player p, ItemDrop.ItemData it) {
        Curse c = Of(it);
        if (c == null) return;
        // Equipping reveals the curse, so Tooltip then shows the full curse text rather than the
        // aura line.
        it.m_customData[IdentKey] = "1";
        Clung++;
        p.Message(MessageHud.MessageType.Center,
            FefLoc.L("A chill runs through you - " + Localization.instance.Localize(it.m_shared.m_name)
            + " is cursed (" + c.Name + ": " + c.Desc + ")! It won't let you go."));
        FefCampaign.Log("CAMPAIGN", p.GetPlayerName() + " takes up a cursed item.");
    }
    public static bool Clings(Player p, ItemDrop.ItemData it) {
        // The item must still be equipped and held in the player's inventory for the unequip
        // guards to hold it.
        return p != null && it != null && it.m_equipped && Of(it) != null
            && p.GetInventory().ContainsItem(it);
    }
    // A worn cursed item blocks whatever would take its place: any hand item
    // for a cursed hand item, or an item of the same type.
    public static ItemDrop.ItemData Blocking(Player p, ItemDrop.ItemData incoming) {
        // Non-equipable items are never blocked, and the loop returns the first worn cursed item
        // that conflicts.
        if (p == null || incoming == null || !incoming.IsEquipable()) return null;
        foreach (ItemDrop.ItemData worn in Worn(p)) {
            // Skips the incoming item itself, so toggling the cursed item against itself is never
            // treated as a conflict here.
            if (worn == incoming) continue;
            if (Of(worn) == null) continue;
            // Example: a cursed one-handed sword blocks equipping a shield or a bow, since all are
            // hand types; a cursed helmet blocks only another item of the helmet type.
            if (IsHand(worn) && IsHand(incoming)) return worn;
            if (worn.m_shared.m_itemType == incoming.m_shared.m_itemType) return worn;
        }
        return null;
    }
    static bool IsHand(ItemDrop.ItemData it) {
        var t = it.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || t == ItemDrop.ItemData.ItemType.Bow
            || t == ItemDrop.ItemData.ItemType.Shield
            || t == ItemDrop.ItemData.ItemType.Torch
            || t == ItemDrop.ItemData.ItemType.Tool;
    }

    // ---- magic items and Identify / Detect Magic ----
    public static bool IsMagic(ItemDrop.ItemData it) {
        // An item counts as magic if any one of the four sources reports something, so uncursed
        // enchanted gear is included.
        return FefSrdItems.EnchOf(it) != null || Of(it) != null
            || FefSentient.Mind(it) != null || FefArtifact.NameOf(it) != null;
    }
    // Spell: Identify. Names every magic item carried, with its enchantment,
    // mind and curse, no roll.
    public static string Identify(Player p) {
        if (p == null) return "";
        // Marks every carried magic item as known, even ones already known, and lists them joined
        // by "; ".
        var magic = p.GetInventory().GetAllItems().Where(IsMagic).ToList();
        if (magic.Count == 0) return "Identify: nothing you carry holds any magic.";
        var lines = new List<string>();
        foreach (var it in magic) {
            it.m_customData[IdentKey] = "1";
            Identified++;
            Curse c = Of(it);
            SentientMind mind = FefSentient.Mind(it);
            SrdEnch en = FefSrdItems.EnchOf(it);
            lines.Add(Localization.instance.Localize(it.m_shared.m_name)
                + (en != null ? " - " + en.Name : "")
                + (mind != null ? ", sentient (" + mind.Name + ")" : "")
                + (c != null ? ", CURSED: " + c.Name + " - " + c.Desc : ""));
        }
        return "Identify: " + string.Join("; ", lines.ToArray()) + ".";
    }
    // Spell: Detect Magic. Senses a malign aura on every cursed thing you carry.
    public static int Sense(Player p) {
        int n = 0;
        if (p != null) {
            // Tags only cursed items; the aura key lets Tooltip show the faint aura line before
            // the curse is known.
            foreach (var i in p.GetInventory().GetAllItems().Where(i => Of(i) != null)) {
                i.m_customData[AuraKey] = "1";
                n++;
            }
        }
        // When p is null, n stays 0, so the message line is never reached with a null player.
        if (n > 0) p.Message(MessageHud.MessageType.TopLeft,
            FefLoc.L("Detect Magic: a malign aura clings to " + n + " thing"
            + (n == 1 ? "" : "s") + " you carry."));
        return n;
    }
    // Resting with a worn piece of magic reveals it.
    public static string OnShortRest(Player p) {
        // Only worn, still-unknown magic items are revealed; null is returned when there is
        // nothing new to tell.
        var magic = Worn(p).Where(i => IsMagic(i) && !Known(i)).ToList();
        foreach (var i in magic) { i.m_customData[IdentKey] = "1"; Identified++; }
        return magic.Count == 0 ? null
            : "Resting with it, you come to know " + string.Join(", ",
                magic.Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray()) + ".";
    }
    // Spell: Remove Curse. Frees everything you carry.
    public static int Break(Player p) {
        int n = 0;
        if (p == null) return 0;
        foreach (var i in p.GetInventory().GetAllItems().Where(i => Of(i) != null).ToList()) {
            // Once Key is gone, Of returns null, so Clings and Blocking release the item; IdentKey
            // is left in place.
            i.m_customData.Remove(Key);
            i.m_customData.Remove(AuraKey);
            n++;
            Broken++;
        }
        if (n > 0) p.Message(MessageHud.MessageType.Center,
            FefLoc.L("The curse on what you carry breaks. It's yours to take off again."));
        return n;
    }
    public static string Tooltip(ItemDrop.ItemData it) {
        Curse c = Of(it);
        // Known curses show the full text; unknown ones show only the aura line, and only after
        // Detect Magic has tagged them.
        if (c != null && Known(it))
            return "<color=#ff6a5a>Cursed - " + c.Name + ": " + c.Desc + ". It won't come off by your hand once taken up (Remove Curse).</color>";
        if (c != null && it.m_customData.ContainsKey(AuraKey))
            return "<color=#c08ad0>A faint malign aura.</color>";
        return null;
    }
}

[HarmonyPatch(typeof(Humanoid), "EquipItem")]
public static class FefCurses_Equip_Patch {
    /// <summary>
    /// Returning false skips the original EquipItem, and setting __result to false reports the
    /// equip as failed.
    /// </summary>
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
        var p = __instance as Player;
        // Other players and NPCs go through untouched.
        if (p == null || p != Player.m_localPlayer || item == null) return true;
        ItemDrop.ItemData block = FefCurses.Blocking(p, item);
        if (block != null) {
            FefCurses.Refused++;
            p.Message(MessageHud.MessageType.Center,
                FefLoc.L(Localization.instance.Localize(block.m_shared.m_name) + " won't let you go - it is cursed."));
            __result = false;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Runs OnEquip only after a successful equip; errors in it are swallowed so the equip still
    /// stands.
    /// </summary>
    static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
        if (!__result) return;
        var p = __instance as Player;
        if (p == null || p != Player.m_localPlayer || item == null) return;
        if (FefCurses.Of(item) == null) return;
        try { FefCurses.OnEquip(p, item); } catch { }
    }
}
[HarmonyPatch(typeof(Humanoid), "ToggleEquipped")]
public static class FefCurses_Toggle_Patch {
    /// <summary>
    /// Setting __result to true while skipping the original makes the toggle report as handled, yet
    /// the item stays worn.
    /// </summary>
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
        var p = __instance as Player;
        if (p == null || p != Player.m_localPlayer || !FefCurses.Clings(p, item)) return true;
        FefCurses.Refused++;
        p.Message(MessageHud.MessageType.Center,
            FefLoc.L(Localization.instance.Localize(item.m_shared.m_name) + " won't let you go - it is cursed."));
        __result = true; // the press is handled; it just stays worn
        return false;
    }
}
[HarmonyPatch(typeof(Player), "ToggleEquipped")]
public static class FefCurses_PlayerToggle_Patch {
    // The inventory grid calls Player.ToggleEquipped, so the player's own
    // version is guarded as well.
    static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result) {
        if (__instance != Player.m_localPlayer || !FefCurses.Clings(__instance, item)) return true;
        FefCurses.Refused++;
        __instance.Message(MessageHud.MessageType.Center,
            FefLoc.L(Localization.instance.Localize(item.m_shared.m_name) + " won't let you go - it is cursed."));
        __result = true;
        return false;
    }
}
[HarmonyPatch(typeof(Character), "Damage")]
public static class FefCurses_Damage_Patch {
    /// <summary>
    /// Runs for every character struck and changes the hit before the original applies it.
    /// </summary>
    static void Prefix(Character __instance, HitData hit) {
        Player p = Player.m_localPlayer;
        if (p == null || hit == null) return;
        try {
            // On the player's own outgoing hits, Dulled scales every damage type by 0.75 (40
            // becomes 30). Thirsting takes 2 health only while health is above 3, so 3.5 drops to
            // 1.5 and 3 costs nothing.
            if (hit.GetAttacker() == p && __instance != p) {
                FefCurses.Curse c = FefCurses.Of(FefCurses.CursedWeapon(p));
                if (c?.Id == "dull") { hit.m_damage.Modify(0.75f); }
                else if (c?.Id == "thirst" && p.GetHealth() > 3f) p.SetHealth(p.GetHealth() - 2f);
            } else if (__instance == p && FefCurses.Wearing(p, "frailty")) {
                // On hits the player takes, Frailty scales damage by 1.15, so 20 becomes 23.
                hit.m_damage.Modify(1.15f);
            }
        } catch { }
    }
}
[HarmonyPatch(typeof(Player), "UseStamina")]
public static class FefCurses_Stamina_Patch {
    /// <summary>
    /// Because v is passed by ref, the scaled value is what the original deducts: Burden turns a
    /// cost of 10 into 12.5. Costs of zero or below pass unchanged.
    /// </summary>
    static void Prefix(Player __instance, ref float v) {
        if (__instance != Player.m_localPlayer || v <= 0f) return;
        if (FefCurses.Wearing(__instance, "burden")) v = v * 1.25f;
    }
}
/// <summary>
/// The explicit parameter types pick the one GetTooltip overload whose signature matches this list.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
    new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
public static class FefCurses_Tooltip_Patch {
    static void Postfix(ItemDrop.ItemData item, ref string __result) {
        try {
            string extra = FefCurses.Tooltip(item);
            // The curse line is appended after a blank line; items with no curse text keep their
            // tooltip unchanged.
            if (extra != null) __result = __result + "\n\n" + extra;
        } catch { }
    }
}
}
