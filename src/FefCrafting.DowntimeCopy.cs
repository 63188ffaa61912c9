/*
 * Runs one downtime crafting project per player, kept as a single pipe-separated string written
 * with CD.Set under Key and read back with CD.Get on every call. Day reads the command and does
 * one of three things: abandons the project, starts one through Start, or adds a day of work. It
 * then saves or clears the stored project. When the days done reach the days needed, it clears the
 * record and adds the item to the inventory, putting the record back if the inventory is full.
 * Start matches the request, checks proficiency or tools, works out days, coins and trophies, and
 * takes the materials up front unless TestFree is set.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Downtime crafting: scrolls, potions and magic items. A scroll takes a day per spell
/// level (at least one) and coins by level; potions and magic items take days and coins
/// by rarity, and magic items also a monster trophy or more as exotic materials.
/// Legendary and artifact items can't be made. A project runs one at a time,
/// `fef downtime craft` each day; abandoning loses the materials spent.
/// </summary>
public static class FefCrafting
{
    /// <summary>
    /// Key under which the project string is stored; a null value clears it.
    /// </summary>
    public const string Key = "fef_craft";
    /// <summary>
    /// Done counts days already worked and Need the days required; Prefab is the item that is
    /// spawned on completion.
    /// </summary>
    private class Project { public string Kind, Prefab, Name; public int Done, Need; }

    /// <summary>
    /// Counts only projects whose item actually reached the inventory.
    /// </summary>
    public static int Finished;

    /// <summary>Skips the proficiency, tool and material checks, for tests.</summary>
    public static bool TestFree;

    /// <summary>
    /// Expects Kind|Prefab|Name|Done|Need; an empty or shorter string splits into fewer than five
    /// fields and means no project.
    /// </summary>
    private static Project Get(Player p)
    {
        string raw = CD.Get(p, Key, "") ?? "";
        string[] f = raw.Split('|');
        if (f.Length < 5) return null;
        return new Project { Kind = f[0], Prefab = f[1], Name = f[2],
            Done = int.Parse(f[3], CultureInfo.InvariantCulture),
            Need = int.Parse(f[4], CultureInfo.InvariantCulture) };
    }

    /// <summary>
    /// A null project clears the record; pipes in Name become spaces so the name cannot add fields,
    /// e.g. "A|B" is saved as "A B".
    /// </summary>
    private static void Put(Player p, Project j)
        => CD.Set(p, Key, j == null ? null : string.Join("|", j.Kind, j.Prefab,
            j.Name.Replace("|", " "), j.Done.ToString(CultureInfo.InvariantCulture),
            j.Need.ToString(CultureInfo.InvariantCulture)));

    public static string Status(Player p)
    {
        Project j = Get(p);
        return j == null ? "No crafting project. fef downtime craft scroll <spell> | potion <potion> | item <magic item>."
            : $"Crafting {j.Name}: {j.Done}/{j.Need} days.";
    }

    /// <summary>One day's crafting, or start a project ("scroll Fireball") if none is
    /// running, or "abandon" to drop it.</summary>
    public static string Day(Player p, string what)
    {
        // A null or blank command counts as a day's work on the current project.
        what = (what ?? "").Trim();
        Project j = Get(p);
        // Abandoning gives nothing back, because Start has already spent the coins and trophies.
        if (what.Equals("abandon", StringComparison.OrdinalIgnoreCase))
        {
            if (j == null) return "fef: nothing to abandon.";
            Put(p, null);
            return "fef: you set aside the " + j.Name + " (the materials are spent).";
        }
        if (what.Length > 0)
        {
            // Any other text is a start request, refused while a project runs, so only one exists
            // at a time.
            if (j != null) return "fef: you're already making " + j.Name + " (" + j.Done + "/" + j.Need + " days). fef downtime craft abandon drops it.";
            // On failure j stays null and err holds the reason; on success Done is 0 and the first
            // day is worked in this same call.
            string err = Start(p, what, out j);
            if (j == null) return "fef: " + err;
        }
        if (j == null) return "fef: " + Status(p);
        // Example: a level-3 scroll has Need 3, so the starting call gives 1/3 and two more calls
        // finish it.
        j.Done++;
        if (j.Done < j.Need) { Put(p, j); return "A day's work on the " + j.Name + " (" + j.Done + "/" + j.Need + ")."; }
        // The record is cleared before the item is made; a missing prefab loses the project for
        // good.
        Put(p, null);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(j.Prefab) : null;
        if (prefab == null) return "fef: the " + j.Name + " is finished, but " + j.Prefab + " doesn't exist any more.";
        if (!p.GetInventory().AddItem(prefab, 1))
        {
            // Done is restored at or above Need, so the next call finishes again.
            Put(p, j);
            return "fef: the " + j.Name + " is finished, but your inventory is full. Make room and run fef downtime craft again.";
        }
        Finished++;
        p.Message(MessageHud.MessageType.Center, FefLoc.L("You finish the " + j.Name + "!"));
        return "Finished: " + j.Name + ".";
    }

    private static string Start(Player p, string what, out Project j)
    {
        j = null;
        Project job;
        // Splits at the first space only: "scroll Magic Missile" gives kind "scroll" and name
        // "Magic Missile".
        string[] bits = what.Split(new[] { ' ' }, 2);
        string kind = bits[0].ToLowerInvariant(), name = bits.Length > 1 ? bits[1] : "";
        int days, cost, trophies = 0;
        switch (kind)
        {
            case "scroll":
            {
                // Slug comparison ignores case, spaces and punctuation and accepts either the enum
                // name or the spell's display name.
                string want = Slug(name);
                FairyAbility? sp = FairyMagicItems.ScrollSpells.Cast<FairyAbility?>()
                    .FirstOrDefault(x => Slug(x.Value.ToString()) == want || (FefSpellData.TryGet(x.Value, out FefSpell s) && Slug(s.Name) == want));
                if (sp == null) return "no scroll of \"" + name + "\". Scrolls: "
                    + string.Join(", ", FairyMagicItems.ScrollSpells.Select(x => FefSpellData.TryGet(x, out FefSpell s) ? s.Name : x.ToString()).ToArray()) + ".";
                if (!TestFree && !FefSkills.Proficient(p, Skill.Arcana)) return "scribing a scroll takes proficiency in Arcana.";
                if (!TestFree && !FefSpellPrep.Usable(p, sp.Value)) return "you can only scribe a spell you can cast.";
                // A spell with no data counts as level 1.
                int level = FefSpellData.TryGet(sp.Value, out FefSpell ss) ? ss.Level : 1;
                // a day per spell level, minimum one day
                days = Mathf.Max(1, level);
                // Coins by level: 0–1 cost 25, 2 cost 75, 3 cost 150, 4 cost 300, 5 cost 500,
                // higher 1000; a level-0 spell still takes one day.
                cost = level <= 1 ? 25 : level == 2 ? 75 : level == 3 ? 150 : level == 4 ? 300 : level == 5 ? 500 : 1000;
                job = new Project { Kind = "scroll", Prefab = FairyMagicItems.ScrollPrefab(sp.Value), Name = "Scroll of " + FairyMagicItems.Pretty(sp.Value) };
                break;
            }
            case "potion":
            case "item":
            {
                string want = Slug(name);
                // Matches Id, Name, or a name ending in a query of four or more characters,
                // filtered by kind; the first item in list order wins, so "healing" takes
                // whichever healing potion comes first.
                SrdItemDef d = FefSrdItemsData.Items.FirstOrDefault(x => (Slug(x.Id) == want || Slug(x.Name) == want
                    || (want.Length >= 4 && Slug(x.Name).EndsWith(want)))
                    && (kind == "potion" ? x.Kind == SrdKind.Potion : x.Kind == SrdKind.Worn || x.Kind == SrdKind.Charged));
                if (d == null) return "no " + kind + " called \"" + name + "\".";
                // A missing rarity is treated as uncommon.
                string r = (d.Rarity ?? "uncommon").ToLowerInvariant();
                if (r == "legendary" || r == "artifact") return "a " + r + " item can't be made at a workbench.";
                if (kind == "potion")
                {
                    if (!TestFree && !FefTools.Has(p, "herbalism kit") && !FefTools.Has(p, "alchemist's supplies"))
                        return "brewing takes an herbalism kit or alchemist's supplies (train one with fef downtime train).";
                    // Potions: common 1 day/50 coins, uncommon 2/150, rare 4/500, any other rarity
                    // 8/1500.
                    days = r == "common" ? 1 : r == "uncommon" ? 2 : r == "rare" ? 4 : 8;
                    cost = r == "common" ? 50 : r == "uncommon" ? 150 : r == "rare" ? 500 : 1500;
                }
                else
                {
                    if (!TestFree && !FefSkills.Proficient(p, Skill.Arcana)) return "making a magic item takes proficiency in Arcana.";
                    // Items: common or uncommon 4 days/300 coins/1 trophy, rare 8/1500/2, any
                    // other rarity 16/5000/3.
                    days = r == "common" || r == "uncommon" ? 4 : r == "rare" ? 8 : 16;
                    cost = r == "common" || r == "uncommon" ? 300 : r == "rare" ? 1500 : 5000;
                    trophies = r == "common" || r == "uncommon" ? 1 : r == "rare" ? 2 : 3;
                }
                job = new Project { Kind = kind, Prefab = d.Prefab, Name = d.Name };
                break;
            }
            default: return "craft a scroll, a potion or an item: fef downtime craft scroll <spell> | potion <potion> | item <magic item>.";
        }
        if (!TestFree)
        {
            // Both checks run before anything is spent, so a refusal takes nothing.
            if (FenringTalk.CountCoins(p) < cost) return "the " + job.Name + " needs " + cost + " coins of materials.";
            if (Trophies(p) < trophies) return "the " + job.Name + " needs " + trophies + " monster troph" + (trophies == 1 ? "y" : "ies") + " as exotic materials.";
            FenringTalk.SpendCoins(p, cost);
            TakeTrophies(p, trophies);
        }
        // Need is set here, after every check has passed.
        job.Need = days;
        j = job;
        return null;
    }

    /// <summary>Monster trophies in hand, any kind.</summary>
    private static int Trophies(Player p) => p.GetInventory().GetAllItems()
        .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("Trophy")).Sum(i => i.m_stack);

    /// <summary>
    /// Takes from trophy stacks in inventory order, splitting a stack if needed; ToList fixes the
    /// list before any removal.
    /// </summary>
    private static void TakeTrophies(Player p, int n)
    {
        Inventory inv = p.GetInventory();
        foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name.StartsWith("Trophy")).ToList())
        {
            if (n <= 0) return;
            int take = Mathf.Min(n, it.m_stack);
            inv.RemoveItem(it, take);
            n -= take;
        }
    }

    /// <summary>
    /// Keeps only lowercase letters and digits: "Cure Wounds" becomes "curewounds", and null
    /// becomes "".
    /// </summary>
    private static string Slug(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
