/*
 * Registers craftable worn items (boots, cloak, ring), usable items (wand, pearl), one
 * spell-scroll item per ScrollSpells entry and the Revivify scroll, then hands the English strings
 * collected in Loc to the localization manager. Use goes through the Humanoid.UseItem prefix into
 * TryUse, which tells items apart only by their drop prefab name. Per-item state lives in each
 * item's m_customData: the wand's "fef_charges" count and the pearl's "fef_used" flag, which
 * Recharge resets across the inventory and the bag. A chest-loot postfix adds a random scroll from
 * ScrollSpells to treasure chests.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// Fairy magic items: the SRD spell scrolls, the Wand of Magic Missiles (7 charges),
/// the Pearl of Power (once per rest, regains a spell slot), the
/// Boots of Striding and Springing (speed + jump), the Cloak of Elvenkind (stealth),
/// and the Ring of Feather Falling (no fall damage). The worn items apply their stats
/// through equip status effects.
public static class FairyMagicItems
{
    /// <summary>
    /// These prefab names are also the lookup keys: TryUse, Recharge and RandomWondrousPrefab
    /// compare drop prefab names against them, and Worn/Usable lowercase them into text tokens,
    /// e.g. "FEF_BootsOfStriding" becomes "$fef_bootsofstriding".
    /// </summary>
    public const string Boots = "FEF_BootsOfStriding";
    public const string Cloak = "FEF_CloakOfElvenkind";
    public const string Ring = "FEF_RingOfFeatherFalling";
    public const string Wand = "FEF_WandOfMagicMissiles";
    public const string Pearl = "FEF_PearlOfPower";
    /// <summary>
    /// A wand with no stored "fef_charges" value counts as full, and Recharge writes this number
    /// back.
    /// </summary>
    public const int WandCharges = 7;

    /// <summary>The spells that have a scroll, in order. (The Revivify scroll is separate:
    /// it is crafted and accepted by ScrollSpell, but not part of the loot table.)</summary>
    public static readonly FairyAbility[] ScrollSpells = {
        FairyAbility.MagicMissile, FairyAbility.Shield, FairyAbility.CureWounds,
        FairyAbility.MistyStep, FairyAbility.Invisibility, FairyAbility.Fireball,
        FairyAbility.LightningBolt, FairyAbility.Fly, FairyAbility.Haste,
        FairyAbility.MassHealingWord, FairyAbility.HealSpell,
        FairyAbility.IceStorm, FairyAbility.BurningHands, FairyAbility.Thunderwave,
        FairyAbility.GuidingBolt, FairyAbility.HealingWord, FairyAbility.Bless,
        FairyAbility.FaerieFire, FairyAbility.MageArmor,
        FairyAbility.FeatherFall, FairyAbility.Jump, FairyAbility.Longstrider,
        FairyAbility.ExpeditiousRetreat, FairyAbility.HoldPerson, FairyAbility.Shatter,
        FairyAbility.ScorchingRay, FairyAbility.Aid, FairyAbility.Blur, FairyAbility.SpiritualWeapon,
        FairyAbility.LesserRestoration,
        FairyAbility.CallLightning, FairyAbility.SpiritGuardians, FairyAbility.Stoneskin,
        FairyAbility.ConeOfCold, FairyAbility.FlameStrike, FairyAbility.MassCureWounds,
        FairyAbility.ChainLightning, FairyAbility.Sunbeam };

    /// <summary>Prefab name of a spell scroll.</summary>
    public static string ScrollPrefab(FairyAbility a) => "FEF_Scroll_" + a;
    /// <summary>The spell a scroll casts, or null.</summary>
    public static FairyAbility? ScrollSpell(ItemDrop.ItemData item)
    {
        // A null item, or one with no drop prefab, is never a scroll.
        if (item?.m_dropPrefab == null) return null;
        string n = item.m_dropPrefab.name;
        // The cheap prefix test filters out most items before the list scan below.
        if (!n.StartsWith("FEF_Scroll_")) return null;
        // Revivify is tested on its own because it is not in ScrollSpells.
        if (n == RevivifyScroll) return FairyAbility.Revivify;
        // Compares against each built prefab name in turn; a name with the prefix but no matching
        // spell yields null.
        foreach (FairyAbility a in ScrollSpells) if (n == ScrollPrefab(a)) return a;
        return null;
    }
    /// <summary>Name of the Revivify scroll (accepted by TryUse, not in the loot table).</summary>
    public static readonly string RevivifyScroll =
        ScrollPrefab(FairyAbility.Revivify);

    /// <summary>A random scroll prefab for loot tables.</summary>
    public static string RandomScrollPrefab() =>
        ScrollPrefab(ScrollSpells[UnityEngine.Random.Range(0, ScrollSpells.Length)]);
    /// <summary>
    /// Picks one of the five wondrous items with equal chance.
    /// </summary>
    public static string RandomWondrousPrefab()
    {
        string[] all = { Boots, Cloak, Ring, Wand, Pearl };
        return all[UnityEngine.Random.Range(0, all.Length)];
    }

    public static void Register()
    {
        // An exception skips the rest of the registrations and the AddEnglish call and is only
        // logged; the unsubscribe after the catch still runs.
        try
        {
            // ---------------- equippable items ----------------
            Worn(Boots, "BeltStrength", "Boots of Striding and Springing",
                "Light boots that put a spring in every step: +15% movement speed and higher jumps. (Feet slot: wear them with a belt or ring.)",
                FairyStatusEffects.Striding,
                "piece_workbench", 3,
                R("TrollHide", 4), R("DeerHide", 8), R("GreydwarfEye", 10), R("Feathers", 6));
            // Built on a cape prefab, unlike the boots and ring, which are both built from
            // BeltStrength.
            Worn(Cloak, "CapeDeerHide", "Cloak of Elvenkind",
                "A grey-green cloak that blends into any shadow: creatures see and hear you less easily.",
                FairyStatusEffects.Elvenkind,
                "piece_workbench", 3,
                R("DeerHide", 6), R("Guck", 4), R("Thistle", 10), R("Bloodbag", 4));
            Worn(Ring, "BeltStrength", "Ring of Feather Falling",
                "Falls feel like floating down on a breeze: you take no fall damage. (Utility slot.)",
                FairyStatusEffects.FeatherFall,
                "forge", 2,
                R("Silver", 4), R("Feathers", 20), R("FreezeGland", 4));
            // ---------------- usable items ----------------
            // The wand's charges and the pearl's use come back on a rest (Recharge).
            Usable(Wand, "Wood", "Wand of Magic Missiles",
                "Use it to fire Magic Missile, no Eitr needed. " + WandCharges +
                " charges; it recharges whenever you become Rested.",
                "icon_spell_magicmissile", "piece_workbench", 4,
                R("FineWood", 4), R("Crystal", 2), R("SurtlingCore", 2), R("Silver", 1));
            // The pearl is crafted at the mage table at level 1.
            Usable(Pearl, "Amber",
                "Pearl of Power", "Use it once per rest to recover every spell's free cast.",
                "icon_spell_magearmor", "piece_magetable", 1,
                R("AmberPearl", 3), R("Crystal", 2), R("Eitr", 5));

            // Scrolls: one usable item per spell, cast with no Eitr and no class needed.
            // Each is a copy of Leather Scraps with the spell's own icon. Cast via Humanoid.UseItem.
            foreach (FairyAbility a in ScrollSpells)
            {
                // Token from the lowercased enum name, e.g. MagicMissile gives
                // "fef_item_scroll_magicmissile" and "$fef_item_scroll_magicmissile_desc".
                string p = "fef_item_scroll_" + a.ToString().ToLowerInvariant();
                // Enabled is false, so these scrolls get no active recipe; they come from the
                // chest loot patch below.
                ItemConfig cfg = new ItemConfig { Name = "$" + p, Description = "$" + p + "_desc", Enabled = false };
                // When no embedded sprite is found, the icon of the base LeatherScraps prefab is
                // left in place.
                Sprite icon = FairyEmbeddedIcons.GetSprite(FairyTraits.IconFor(a));
                if (icon != null) cfg.Icons = new[] { icon };
                CustomItem ci = new CustomItem(ScrollPrefab(a), "LeatherScraps", cfg);
                FefSrdItemModels.Apply(ci.ItemPrefab, "SpellScroll");   // paper-scroll model
                FefPotionModels.ApplyScroll(ci, a);
                // Shared data is edited after the CustomItem is built and before AddItem registers
                // it.
                var sh = ci.ItemDrop.m_itemData.m_shared;
                sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                // Loot scrolls stack to 10, while Revivify stacks to 5.
                sh.m_maxStackSize = 10;
                sh.m_weight = 0.1f;
                sh.m_value = 20;
                sh.m_teleportable = true;
                ItemManager.Instance.AddItem(ci);
                // Pretty turns the enum name into the display label used in both strings.
                string label = Pretty(a);
                Loc[p] = "Scroll of " + label;
                Loc[p + "_desc"] = "Read it (use it) to cast " + label + " once. Anyone can read it: no Eitr, no class needed. The scroll crumbles afterwards.";
            }
            // Registered before AddEnglish so its two strings are in Loc when they are handed
            // over.
            RegisterRevivifyScroll();
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), Loc);
        }
        catch (System.Exception e)
        {
            Jotunn.Logger.LogWarning($"FairyMagicItems: registration failed: {e}");
        }
        // Unsubscribing makes Register run only once even when the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
    }

    /// <summary>
    /// The Revivify scroll, crafted at the workbench (level 3) from 200 coins, 5 leather
    /// scraps and a ruby; stacks to 5.
    /// </summary>
    private static void RegisterRevivifyScroll()
    {
        ItemConfig cfg = new ItemConfig
        {
            Name = "$fef_item_scroll_revivify",
            Description = "$fef_item_scroll_revivify_desc",
            CraftingStation = "piece_workbench",
            MinStationLevel = 3,
            Amount = 1,
            Requirements = new[] { R("Coins", 200), R("LeatherScraps", 5), R("Ruby", 1) }
        };
        var revIcon = FairyEmbeddedIcons.GetSprite(FairyTraits.IconFor(FairyAbility.Revivify));
        if (revIcon != null) cfg.Icons = new[] { revIcon };
        CustomItem ci = new CustomItem(RevivifyScroll, "LeatherScraps", cfg);
        FefSrdItemModels.Apply(ci.ItemPrefab, "SpellScroll");   // paper-scroll model
        FefPotionModels.ApplyScroll(ci, FairyAbility.Revivify);
        var sh = ci.ItemDrop.m_itemData.m_shared;
        sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        sh.m_maxStackSize = 5;
        sh.m_weight = 0.1f;
        // Value 0, unlike the loot scrolls at 20.
        sh.m_value = 0;
        sh.m_teleportable = true;
        ItemManager.Instance.AddItem(ci);
        Loc["fef_item_scroll_revivify"] = "Scroll of Revivify";
        Loc["fef_item_scroll_revivify_desc"] = "Keep it on your hotbar (the top row of your inventory): when you would die, the scroll burns away and you get back up with a third of your health - no tombstone, no lost skills. One scroll per death.\nRead it (use it) to cast Revivify on a fallen ally instead.";
    }

    /// <summary>
    /// Inserts a space before every uppercase letter after the first, e.g. "MassHealingWord" gives
    /// "Mass Healing Word"; HealSpell is special-cased to "Heal".
    /// </summary>
    public static string Pretty(FairyAbility a)
    {
        if (a == FairyAbility.HealSpell) return "Heal";
        var sb = new System.Text.StringBuilder();
        string n = a.ToString();
        for (int i = 0; i < n.Length; i++)
        {
            char c = n[i];
            // Adjacent capitals each get a space, so an acronym would be split letter by letter.
            if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Amount per upgrade level is 0 and recover is true for every requirement here.
    /// </summary>
    private static RequirementConfig R(string item, int amount) =>
        new RequirementConfig(item, amount, 0, true);

    /// <summary>
    /// seHash selects the status effect template that becomes the item's equip effect.
    /// </summary>
    private static void Worn(string prefab, string basePrefab, string name, string desc, int seHash,
        string station, int level, params RequirementConfig[] reqs)
    {
        string p = prefab.ToLowerInvariant();
        ItemConfig cfg = new ItemConfig
        {
            Name = "$" + p, Description = "$" + p + "_desc",
            CraftingStation = station, MinStationLevel = level, Amount = 1,
            Requirements = reqs
        };
        CustomItem ci = new CustomItem(prefab, basePrefab, cfg);
        FefGear.Apply(ci, prefab);
        var sh = ci.ItemDrop.m_itemData.m_shared;
        sh.m_equipStatusEffect = FairyStatusEffects.Template(seHash);
        // Set effects and the set name from the base prefab are cleared so only the fairy effect
        // applies.
        sh.m_setStatusEffect = null;
        sh.m_setName = "";
        sh.m_value = 0;                        // not vendible
        ItemManager.Instance.AddItem(ci);
        Loc[p] = name;
        Loc[p + "_desc"] = desc;
    }

    private static void Usable(string prefab, string basePrefab, string name, string desc,
        string icon, string station, int level, params RequirementConfig[] reqs)
    {
        string p = prefab.ToLowerInvariant();
        ItemConfig cfg = new ItemConfig
        {
            Name = "$" + p, Description = "$" + p + "_desc",
            CraftingStation = station, MinStationLevel = level, Amount = 1,
            Requirements = reqs
        };
        Sprite sprite = FairyEmbeddedIcons.GetSprite(icon);
        if (sprite != null) cfg.Icons = new[] { sprite };
        CustomItem ci = new CustomItem(prefab, basePrefab, cfg);
        // Only the wand gets its own model; the pearl keeps the Amber base model.
        if (prefab == Wand) FefSrdItemModels.Apply(ci.ItemPrefab, "WandMagicMissiles");   // wand model
        var sh = ci.ItemDrop.m_itemData.m_shared;
        sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
        // Stack size 1 keeps charges and the used flag attached to a single item.
        sh.m_maxStackSize = 1;
        sh.m_weight = 0.5f;
        sh.m_value = 0;                        // not vendible
        sh.m_teleportable = true;
        ItemManager.Instance.AddItem(ci);
        Loc[p] = name;
        Loc[p + "_desc"] = desc;
    }

    /// <summary>Use a fairy item on the local player. True = consumed (or message shown).</summary>
    public static bool TryUse(Player p, ItemDrop.ItemData item)
    {
        // Returning false lets the vanilla UseItem go ahead; true blocks it.
        if (p == null || item?.m_dropPrefab == null) return false;
        string name = item.m_dropPrefab.name;
        FairyTraits ft = p.GetComponent<FairyTraits>();
        FairyAbility? scroll = ScrollSpell(item);
        if (scroll != null)
        {
            // Without FairyTraits the use is still swallowed and the scroll is kept.
            if (ft == null) return true;
            if (!ft.CastFromItem(scroll.Value)) return true;   // the cast failed: keep the scroll
            ((Humanoid)p).GetInventory().RemoveItem(item, 1);
            FairyJournal.Log(p, "Read a " + Localization.instance.Localize(item.m_shared.m_name));
            return true;
        }
        if (name == Wand)
        {
            // A missing or unparsable value means full charges; e.g. "3" casts, stores "2" and
            // shows "2 charges left".
            int ch = item.m_customData.TryGetValue("fef_charges", out string v) && int.TryParse(v, out int c) ? c : WandCharges;
            // At zero no cast is tried and the message still counts as handled.
            if (ch <= 0) { p.Message(MessageHud.MessageType.Center, FefLoc.L("The wand is spent. It recharges after a long rest.")); return true; }
            // A failed cast returns before the decrement, so no charge is spent.
            if (ft == null || !ft.CastFromItem(FairyAbility.MagicMissile)) return true;
            // Stored without a culture argument, whereas the int.TryParse above also uses the
            // current culture.
            item.m_customData["fef_charges"] = (ch - 1).ToString();
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Wand of Magic Missiles: " + (ch - 1) + " charges left"));
            return true;
        }
        if (name == Pearl)
        {
            // Only the exact value "1" marks the pearl as spent; Recharge removes the key.
            if (item.m_customData.TryGetValue("fef_used", out string v) && v == "1")
            {
                // A rest (Recharge clears this flag) restores the pearl.
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The pearl's light is dim. It recovers after a long rest."));
                return true;
            }
            // The flag is set before the regain attempt, so a use that regains nothing still
            // spends the pearl until the next rest.
            item.m_customData["fef_used"] = "1";
            // Regain a 3rd-level spell slot, or its Eitr for Eitr casters.
            bool fairy = FifthEd.UsesEitr(p);
            bool regained = FifthEd.RegainSlot(p, 3);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(
                regained ? (fairy ? "The Pearl of Power glows: you regain " + FefEitrCasting.Cost(3) + " Eitr." : "The Pearl of Power glows: you regain a spell slot.")
                         : (fairy ? "The Pearl of Power glows, but your Eitr is full." : "The Pearl of Power glows, but you have no spent slots to regain.")));
            return true;
        }
        // Any other item falls through to the vanilla use.
        return false;
    }

    /// <summary>Rest: recharge everything carried - the wand, the pearl and the other
    /// recharging items.</summary>
    public static void Recharge(Player p)
    {
        if (p == null) return;
        // Copying into a new list lets the bag's items be appended without touching the
        // inventory's own list.
        var items = new List<ItemDrop.ItemData>(((Humanoid)p).GetInventory().GetAllItems());
        var bag = FairyBagOfHolding.Bag;
        // The bag is read from a static field, not from this player.
        if (bag != null) items.AddRange(bag.GetAllItems());   // the bag's contents too
        foreach (ItemDrop.ItemData it in items)
        {
            if (it?.m_dropPrefab == null) continue;
            // Charges are reset to the full WandCharges, not increased.
            if (it.m_dropPrefab.name == Wand) it.m_customData["fef_charges"] = WandCharges.ToString();
            if (it.m_dropPrefab.name == Pearl) it.m_customData.Remove("fef_used");
            // Every item, wand and pearl included, is also passed to the SRD recharge.
            FefSrdItems.Recharge(it);
        }
    }

    /// <summary>
    /// Shared string table filled by Worn, Usable, the scroll loop and RegisterRevivifyScroll, then
    /// read once by AddEnglish.
    /// </summary>
    private static readonly Dictionary<string, string> Loc = new Dictionary<string, string>();
}

/// <summary>
/// Item use interception: the local player's fairy magic items are used through TryUse.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
public static class FairyMagicItems_UseItem_Patch
{
    /// <summary>
    /// Returns false, skipping vanilla UseItem, only when TryUse reports the item handled.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
    {
        // Other humanoids, and players who are not local, always get the vanilla behaviour.
        if (__instance != Player.m_localPlayer) return true;
        return !FairyMagicItems.TryUse((Player)__instance, item);
    }
}

/// <summary>Treasure chests have a 15% chance to hold a random spell scroll.</summary>
[HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
public static class FairyMagicItems_ChestLoot_Patch
{
    /// <summary>
    /// Runs after the container's default items are generated.
    /// </summary>
    private static void Postfix(Container __instance)
    {
        // Only containers whose prefab name starts with "TreasureChest" take part.
        if (!PrefabNames.Of(__instance.gameObject).StartsWith("TreasureChest")) return;
        // Random.value is in 0..1, so the scroll roll passes about 15% of the time.
        if (UnityEngine.Random.value > 0.15f) return;
        // ObjectDB may be missing, and an unknown prefab name gives null; both skip the add.
        UnityEngine.GameObject ip = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FairyMagicItems.RandomScrollPrefab()) : null;
        if (ip != null) __instance.GetInventory().AddItem(ip, 1);
    }
}
