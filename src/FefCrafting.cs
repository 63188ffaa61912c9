/*
 * Runs one crafting project per player, stored between calls as a pipe-joined string under Key
 * through CD. Day is the entry point: it abandons, or asks Start to pick the recipe, check
 * proficiency and tools, and price it through Materials, which takes the coin and trophies and
 * sets the day count. It then adds one day and, once Done reaches Need, clears the record and puts
 * the item in the inventory.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Crafting at a workbench: one project at a time, worked a day at a time. Scrolls
    /// take Arcana and a spell you can cast; potions take an herbalism kit or alchemist's supplies;
    /// magic items take Arcana. Coin, days and monster trophies scale with the spell level or the
    /// item's rarity.</summary>
    public static class FefCrafting
    {
        public const string Key = "fef_craft"; // Kind|Prefab|Name|Done|Need

        /// <summary>
        /// Finished counts items actually handed over; TestFree skips the proficiency, tool and
        /// material checks and charges nothing.
        /// </summary>
        public static int Finished;
        public static bool TestFree;

        private class Project { public string Kind, Prefab, Name; public int Done, Need; }

        private static Project Get(Player p)
        {
            var s = CD.Get(p, Key, "") ?? "";
            var f = s.Split('|');
            if (f.Length < 5) return null;
            return new Project
            {
                Kind = f[0], Prefab = f[1], Name = f[2],
                Done = int.Parse(f[3], CultureInfo.InvariantCulture),
                Need = int.Parse(f[4], CultureInfo.InvariantCulture),
            };
        }
        /// <summary>
        /// Pipes in the name become spaces, so the stored string always splits back into the five
        /// fields Get expects; a null project clears the key.
        /// </summary>
        private static void Put(Player p, Project j)
            => CD.Set(p, Key, j == null ? null
                : string.Join("|", j.Kind, j.Prefab, j.Name.Replace("|", " "),
                    j.Done.ToString(CultureInfo.InvariantCulture), j.Need.ToString(CultureInfo.InvariantCulture)));

        public static string Status(Player p)
        {
            var j = Get(p);
            return j == null ? "No crafting project. fef downtime craft scroll <spell> | potion <potion> | item <magic item>."
                : "Crafting " + j.Name + ": " + j.Done + "/" + j.Need + " days.";
        }

        /// <summary>A day's work - called from the downtime verb's event loop. An empty slot with a
        /// command starts the project; a day's work advances it, and finishing it hands over the item
        /// (returned to the caller for the briefing line).</summary>
        public static string Day(Player p, string what)
        {
            what = (what ?? "").Trim();
            var j = Get(p);
            if (what.Equals("abandon", StringComparison.OrdinalIgnoreCase))
            {
                if (j == null) return "fef: nothing to abandon.";
                Put(p, null); return "fef: you set aside the " + j.Name + " (the materials are spent).";
            }
            // A command is only accepted with no project open. A new project falls through to the
            // day's work, so starting it also counts its first day: a common potion (Need 1) is
            // finished by the same call.
            if (what.Length > 0)
            {
                if (j != null) return "fef: you're already making " + j.Name + " (" + j.Done + "/" + j.Need + " days). fef downtime craft abandon drops it.";
                var err = Start(p, what, out j);
                if (j == null) return "fef: " + err;
            }
            if (j == null) return "fef: " + Status(p);
            j.Done++;
            if (j.Done < j.Need) { Put(p, j); return "A day's work on the " + j.Name + " (" + j.Done + "/" + j.Need + ")."; }
            // Finished: hand over the item.
            Put(p, null);
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(j.Prefab) : null;
            if (prefab == null) return "fef: the " + j.Name + " is finished, but " + j.Prefab + " doesn't exist any more.";
            if (!p.GetInventory().AddItem(prefab, 1))
            {
                // Stored again with Done at Need; the next call without a command adds a day,
                // still meets Done >= Need and retries the hand-over.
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
            // Splits on the first space only: "scroll cure wounds" gives kind "scroll" and name
            // "cure wounds".
            var parts = what.Split(new[] { ' ' }, 2);
            var kind = parts[0].ToLowerInvariant();
            var name = parts.Length > 1 ? parts[1] : "";

            if (kind == "scroll")
            {
                // The cast to nullable lets FirstOrDefault yield null on no match; a spell matches
                // by its enum name or its spell-data name, both compared as slugs.
                var spell = FairyMagicItems.ScrollSpells.Cast<FairyAbility?>().FirstOrDefault(s =>
                    Slug(s.Value.ToString()) == Slug(name)
                    || (FefSpellData.TryGet(s.Value, out var sp) && Slug(sp.Name) == Slug(name)));
                if (spell == null)
                    return "no scroll of \"" + name + "\". Scrolls: " + string.Join(", ",
                        FairyMagicItems.ScrollSpells.Select(x =>
                            FefSpellData.TryGet(x, out var sp) ? sp.Name : x.ToString()).ToArray()) + ".";
                if (!TestFree && !FefSkills.Proficient(p, Skill.Arcana)) return "scribing a scroll takes proficiency in Arcana.";
                if (!TestFree && !FefSpellPrep.Usable(p, spell.Value)) return "you can only scribe a spell you can cast.";
                var lv = FefSpellData.TryGet(spell.Value, out var s2) ? s2.Level : 1;
                // Level 0 is priced as level 1. At level 3 a scroll costs 150 coins and, by the
                // next line, takes 3 days; level 6 and above cost 1000.
                int secret = lv <= 1 ? 25 : lv == 2 ? 75 : lv == 3 ? 150 : lv == 4 ? 300 : lv == 5 ? 500 : 1000;
                int secretDays = Mathf.Max(1, lv);
                j = new Project { Kind = "scroll", Prefab = FairyMagicItems.ScrollPrefab(spell.Value),
                                  Name = "Scroll of " + FairyMagicItems.Pretty(spell.Value) };
                return Materials(p, ref j, secret, secretDays, 0);
            }
            if (kind != "potion" && kind != "item")
                return "craft a scroll, a potion or an item: fef downtime craft scroll <spell> | potion <potion> | item <magic item>.";

            // A potion or a magic item from the SRD item list.
            var want = Slug(name);
            // The first match in list order wins. A query of four or more letters and digits also
            // matches the end of a name, so "healing" finds "Potion of Healing".
            var match = FefSrdItemsData.Items.FirstOrDefault(x =>
                (Slug(x.Id) == want || Slug(x.Name) == want
                 || (want.Length >= 4 && Slug(x.Name).EndsWith(want)))
                && (kind == "potion" ? x.Kind == SrdKind.Potion : (x.Kind == SrdKind.Worn || x.Kind == SrdKind.Charged)));
            if (match == null) return "no " + kind + " called \"" + name + "\".";
            // A missing rarity counts as uncommon; any rarity not named below gets the top tier.
            var rare = (match.Rarity ?? "uncommon").ToLowerInvariant();
            if (rare == "legendary" || rare == "artifact")
                return "a " + rare + " item can't be made at a workbench.";
            if (kind == "potion")
            {
                if (!TestFree && !FefTools.Has(p, "herbalism kit") && !FefTools.Has(p, "alchemist's supplies"))
                    return "brewing takes an herbalism kit or alchemist's supplies (train one with fef downtime train).";
                int days = rare == "common" ? 1 : rare == "uncommon" ? 2 : rare == "rare" ? 4 : 8;
                int gold = rare == "common" ? 50 : rare == "uncommon" ? 150 : rare == "rare" ? 500 : 1500;
                j = new Project { Kind = "potion", Prefab = match.Prefab, Name = match.Name };
                return Materials(p, ref j, gold, days, 0);
            }
            if (!TestFree && !FefSkills.Proficient(p, Skill.Arcana)) return "making a magic item takes proficiency in Arcana.";
            // Common and uncommon share a tier (4 days, 300 coins, 1 trophy); rare is 8, 1500 and
            // 2; anything else is 16, 5000 and 3.
            int mDays = rare == "common" || rare == "uncommon" ? 4 : rare == "rare" ? 8 : 16;
            int mGold = rare == "common" || rare == "uncommon" ? 300 : rare == "rare" ? 1500 : 5000;
            int mTrophy = rare == "common" || rare == "uncommon" ? 1 : rare == "rare" ? 2 : 3;
            // Days and coin go by reference, so the values AdeptCost leaves are what Materials
            // charges and stores as Need.
            FefRunesmith.AdeptCost(p, rare, ref mDays, ref mGold);
            j = new Project { Kind = "item", Prefab = match.Prefab, Name = match.Name };
            return Materials(p, ref j, mGold, mDays, mTrophy);
        }

        /// <summary>Materials: the coin, plus monster trophies as exotic materials. On a shortfall
        /// the project is dropped and the reason returned.</summary>
        private static string Materials(Player p, ref Project j, int gold, int days, int trophy)
        {
            // Coin and trophies are both checked before either is spent, so a shortfall costs
            // nothing. A failure nulls j, which Day reports as an error.
            if (!TestFree)
            {
                if (FenringTalk.CountCoins(p) < gold)
                { var err = "the " + j.Name + " needs " + gold + " coins of materials."; j = null; return err; }
                if (Trophies(p) < trophy)
                { var err = "the " + j.Name + " needs " + trophy + " monster troph" + (trophy == 1 ? "y" : "ies") + " as exotic materials."; j = null; return err; }
                FenringTalk.SpendCoins(p, gold);
                TakeTrophies(p, trophy);
            }
            j.Need = days;
            return null;
        }
        /// <summary>
        /// Sums stack sizes of items whose drop prefab starts with "Trophy": stacks of 2 and 5
        /// count as 7.
        /// </summary>
        private static int Trophies(Player p)
            => p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null
                && i.m_dropPrefab.name.StartsWith("Trophy")).Sum(i => i.m_stack);
        private static void TakeTrophies(Player p, int n)
        {
            var inv = p.GetInventory();
            // Matches are copied to a list before removal. Stacks drain in inventory order until n
            // is met, so 3 taken from stacks of 2 and 5 takes 2, then 1.
            foreach (var it in inv.GetAllItems().Where(i => i.m_dropPrefab != null
                && i.m_dropPrefab.name.StartsWith("Trophy")).ToList())
            { if (n <= 0) break; var take = Mathf.Min(n, it.m_stack); inv.RemoveItem(it, take); n -= take; }
        }
        /// <summary>
        /// Lowercases and keeps only letters and digits: "Alchemist's Supplies" becomes
        /// "alchemistssupplies", and null gives an empty slug.
        /// </summary>
        private static string Slug(string s) => new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }
}
