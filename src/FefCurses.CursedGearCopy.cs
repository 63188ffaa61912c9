using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

// Cursed equipment: a cursed weapon or item, once equipped, cannot be put down (the game refuses to unequip it and refuses
// a replacement over it) until its curse is broken, and its mischief runs until then. A curse cannot be spotted by looking
// at the item; only Identify, Detect Magic or a rest with it reveals it.
public static class FefCurses
{
    public class Curse { public string Id, Name, Desc; public bool Weapon; }

    public static readonly Curse[] All = new[]
    {
        new Curse { Id = "thirst", Name = "Thirsting", Desc = "each blow you strike costs you 2 health", Weapon = true },
        new Curse { Id = "dull", Name = "Dulled", Desc = "its blows do a quarter less damage", Weapon = true },
        new Curse { Id = "frailty", Name = "Frailty", Desc = "you take 15% more damage while you wear it", Weapon = false },
        new Curse { Id = "burden", Name = "Burden", Desc = "everything costs you a quarter more stamina while you wear it", Weapon = false },
    };

    public const string Key = "fef_curse";          // item customdata: the curse's Id, set at loot time
    public const string IdentKey = "fef_ident";     // ... set when identified
    public const string AuraKey = "fef_aura";       // ... Detect Magic's bare glimpse - a malign aura, not its name
    public const float LootChance = 0.125f;         // one loot roll in 8
    public static bool TestLoot;                    // every loot roll curses the item
    public static int Clung, Refused, Broken, Identified;

    public static Curse Of(ItemDrop.ItemData it)
    {
        var d = it?.m_customData;
        // A stored Id that matches no entry in All gives null, so the item counts as uncursed
        // everywhere.
        return d != null && d.TryGetValue(Key, out var id) ? All.FirstOrDefault(c => c.Id == id) : null;
    }
    public static bool Known(ItemDrop.ItemData it) => it?.m_customData != null && it.m_customData.ContainsKey(IdentKey);
    public static bool IsWeapon(ItemDrop.ItemData it) => it != null && it.IsWeapon();

    // A loot roll may curse a dropped item.
    public static void MaybeCurse(ItemDrop.ItemData it)
    {
        if (it == null) return;
        // Random.value lies in [0,1], so an item is cursed when the roll is under 0.125, one in 8.
        // TestLoot skips the roll entirely.
        if (!TestLoot && UnityEngine.Random.value >= LootChance) return;
        // Only curses of the item's own kind are drawn. All holds two weapon and two non-weapon
        // curses, so pick always has two entries; if one kind were ever emptied, pick would be
        // empty and indexing it would throw.
        var pick = All.Where(c => c.Weapon == IsWeapon(it)).ToArray();
        it.m_customData[Key] = pick[UnityEngine.Random.Range(0, pick.Length)].Id;
    }

    // Everything a player is wearing/holding that is equipped.
    public static IEnumerable<ItemDrop.ItemData> Worn(Player p) =>
        p == null ? Enumerable.Empty<ItemDrop.ItemData>() : p.GetInventory().GetAllItems().Where(i => i.m_equipped);
    public static bool Wearing(Player p, string id) => Worn(p).Any(i => Of(i)?.Id == id);
    /// <summary>
    /// Only the first cursed weapon found is used. A second cursed weapon in the other hand has no
    /// effect.
    /// </summary>
    public static ItemDrop.ItemData CursedWeapon(Player p) => Worn(p).FirstOrDefault(i => IsWeapon(i) && Of(i) != null);

    public static void OnEquip(Player p, ItemDrop.ItemData it)
    {
        var c = Of(it);
        if (c == null) return;
        // Equipping alone identifies the item, so its tooltip names the curse from then on.
        it.m_customData[IdentKey] = "1";              // the wearer knows at once what it does - they just cannot get it off
        Clung++;
        p.Message(MessageHud.MessageType.Center, FefLoc.L($"A chill runs through you - {Localization.instance.Localize(it.m_shared.m_name)} is cursed ({c.Name}: {c.Desc})! It won't let you go."));
        FefCampaign.Log("CAMPAIGN", $"{p.GetPlayerName()} takes up a cursed item.");
    }

    // Does this worn item resist its wearer putting it back down? A cursed item equipped and carried stays put until its curse is broken.
    public static bool Clings(Player p, ItemDrop.ItemData it) =>
        p != null && it != null && it.m_equipped && Of(it) != null && p.GetInventory().ContainsItem(it);

    // An item about to be equipped in a hand or on the body, where another piece still worn carries a curse: the new one is refused.
    public static ItemDrop.ItemData Blocking(Player p, ItemDrop.ItemData incoming)
    {
        if (p == null || incoming == null || !incoming.IsEquipable()) return null;
        foreach (var held in Worn(p))
            if (held != incoming && Of(held) != null && ((IsHand(held) && IsHand(incoming)) || held.m_shared.m_itemType == incoming.m_shared.m_itemType))
                return held;
        return null;
    }
    static bool IsHand(ItemDrop.ItemData it) => it.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool;

    // The items that hold magic - an enchantment, a curse, a sentience or an artifact name.
    public static bool IsMagic(ItemDrop.ItemData it) =>
        FefSrdItems.EnchOf(it) != null || Of(it) != null || FefSentient.Mind(it) != null || FefArtifact.NameOf(it) != null;

    // The Identify spell: every piece of magic you carry is revealed at once - what it does, plus the curse on
    // it (a curse still holds you). Returns the chat line.
    public static string Identify(Player p)
    {
        // An empty string with a null player means there is no chat line.
        if (p == null) return "";
        var found = p.GetInventory().GetAllItems().Where(IsMagic).ToList();
        if (found.Count == 0) return "Identify: nothing you carry holds any magic.";
        var lines = new List<string>();
        foreach (var it in found)
        {
            // Identify marks every magic item, cursed or not. The curse still holds, and only
            // Break removes it.
            it.m_customData[IdentKey] = "1";              // the full reveal: enchantment AND curse
            Identified++;
            var c = Of(it);
            var mind = FefSentient.Mind(it);
            var ench = FefSrdItems.EnchOf(it);
            lines.Add(Localization.instance.Localize(it.m_shared.m_name) + (ench != null ? $" - {ench.Name}" : "") + (mind != null ? $", sentient ({mind.Name})" : "") + (c != null ? $", CURSED: {c.Name} - {c.Desc}" : ""));
        }
        return "Identify: " + string.Join("; ", lines) + ".";
    }
    // Detect Magic: a faint reveal - the wearer senses that a carried item holds a malign enchantment
    // (AuraKey); what it does takes Identify or a rest. Returns how many things shimmer.
    public static int Sense(Player p)
    {
        int n = 0;
        if (p == null) return 0;
        // Only cursed items get the aura mark; other magic items are not marked.
        foreach (var it in p.GetInventory().GetAllItems().Where(i => Of(i) != null))
        {
            it.m_customData[AuraKey] = "1";
            n++;
        }
        if (n > 0) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Detect Magic: a malign aura clings to " + n + " thing" + (n == 1 ? "" : "s") + " you carry."));
        return n;
    }

    // Identify-by-use - what a rest reveals: a magic item worn or held through a short rest comes to be known, its curse with it.
    public static string OnShortRest(Player p)
    {
        // Worn returns nothing for a null player, so this returns null rather than throwing. Items
        // already known are not counted again.
        var learned = Worn(p).Where(i => IsMagic(i) && !Known(i)).ToList();
        foreach (var it in learned)
        {
            it.m_customData[IdentKey] = "1";
            Identified++;
        }
        // Null means nothing was learned, so there is no chat line.
        return learned.Count == 0 ? null : "Resting with it, you come to know " + string.Join(", ", learned.Select(i => Localization.instance.Localize(i.m_shared.m_name)).ToArray()) + ".";
    }

    // Remove Curse: the curse on everything carried is lifted, and the item is yours to take off again.
    public static int Break(Player p)
    {
        int n = 0;
        if (p == null) return 0;
        // The matches are copied to a list first, so the customData edits below run over a fixed
        // set.
        foreach (var it in p.GetInventory().GetAllItems().Where(i => Of(i) != null).ToList())
        {
            // IdentKey is left behind. Known stays true, but Tooltip also needs Of to be non-null,
            // so the item shows nothing once the curse is broken.
            it.m_customData.Remove(Key);
            it.m_customData.Remove(AuraKey);
            n++;
            Broken++;
        }
        if (n > 0) p.Message(MessageHud.MessageType.Center, FefLoc.L("The curse on what you carry breaks. It's yours to take off again."));
        return n;
    }

    // The tooltip piece: once identified, a curse names itself; a sensed curse shows only a faint aura; otherwise nothing.
    public static string Tooltip(ItemDrop.ItemData it)
    {
        var c = Of(it);
        if (c != null && Known(it)) return "<color=#ff6a5a>Cursed - " + c.Name + ": " + c.Desc + ". It won't come off by your hand once taken up (Remove Curse).</color>";
        // The aura line shows only while the curse is unidentified, since the Known check above
        // takes precedence.
        if (c != null && it.m_customData.ContainsKey(AuraKey)) return "<color=#c08ad0>A faint malign aura.</color>";
        return null;                                        // the curse hides
    }
}

// A cursed item refuses to be put down or lined over: equipping over it and toggling it off are refused.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
public static class FefCurses_Equip_Patch
{
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only the local player is checked. Equips by other players or creatures run the original
        // untouched.
        if (__instance is not Player p || p != Player.m_localPlayer || item == null) return true;
        var over = FefCurses.Blocking(p, item);
        if (over == null) return true;
        FefCurses.Refused++;
        p.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize(over.m_shared.m_name) + " won't let you go - it is cursed."));
        // Skipping the original with a false result makes the equip fail, so the cursed piece
        // stays worn.
        __result = false; return false;
    }
    static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
    {
        // This runs only after a successful equip of a cursed item. An exception in OnEquip is
        // swallowed so the equip still counts.
        if (!__result || __instance is not Player p || p != Player.m_localPlayer || item == null || FefCurses.Of(item) == null) return;
        try { FefCurses.OnEquip(p, item); } catch { }
    }
}
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.ToggleEquipped))]
public static class FefCurses_Toggle_Patch
{
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (__instance is not Player p || p != Player.m_localPlayer || !FefCurses.Clings(p, item)) return true;
        FefCurses.Refused++;
        p.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize(item.m_shared.m_name) + " won't let you go - it is cursed."));
        // The original is skipped, so the item stays equipped, while the caller sees the toggle as
        // handled.
        __result = true; return false;  // reported as handled
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
public static class FefCurses_PlayerToggle_Patch
{
    // Same refusal on the Player's own ToggleEquipped.
    static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Player has its own ToggleEquipped, so the refusal is repeated here. Skipping either
        // patch would let that path unequip the item.
        if (__instance != Player.m_localPlayer || !FefCurses.Clings(__instance, item)) return true;
        FefCurses.Refused++;
        __instance.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize(item.m_shared.m_name) + " won't let you go - it is cursed."));
        __result = true; return false;
    }
}

// The curse's mischief in combat, for the local player only: a cursed weapon dulls or drains its wielder, a frailty curse adds damage taken.
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefCurses_Damage_Patch
{
    static void Prefix(Character __instance, HitData hit)
    {
        var p = Player.m_localPlayer;
        if (p == null || hit == null) return;
        try
        {
            // This covers only hits the local player deals to someone else. Self-inflicted hits
            // fall to the frailty branch.
            if (hit.GetAttacker() == p && __instance != p)
            {
                var c = FefCurses.Of(FefCurses.CursedWeapon(p));
                // Modify scales every damage type. For example, a 40-damage blow lands as 30.
                if (c?.Id == "dull") hit.m_damage.Modify(0.75f);
                else if (c?.Id == "thirst" && p.GetHealth() > 3f) p.SetHealth(p.GetHealth() - 2f);
            }
            else if (__instance == p && FefCurses.Wearing(p, "frailty")) hit.m_damage.Modify(1.15f);
        }
        catch { }
    }
}
[HarmonyPatch(typeof(Player), nameof(Player.UseStamina))]
public static class FefCurses_Stamina_Patch
{
    static void Prefix(Player __instance, ref float v)
    {
        // Only positive costs are raised, so refunds or zero costs pass unchanged. For example, a
        // cost of 20 becomes 25.
        if (__instance == Player.m_localPlayer && v > 0f && FefCurses.Wearing(__instance, "burden")) v *= 1.25f;
    }
}

// The curse reads on the item itself: its line is appended to the item's tooltip.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
public static class FefCurses_Tooltip_Patch
{
    static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        // Any exception is swallowed, so the game's own tooltip is always returned.
        try { var t = FefCurses.Tooltip(item); if (t != null) __result += "\n\n" + t; } catch { }
    }
}
