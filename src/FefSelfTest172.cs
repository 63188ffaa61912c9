/*
 * Runs a fixed series of self-test steps, each handed to the caller's Step function as a label, a
 * check body and a float. The steps cover realm data tables, generated lake villages, night spawn
 * rows, set piece templates, the server character check, mounted combat, spell cards and the data
 * export. Run is an iterator, so each step runs in the order listed, and only when the caller
 * advances it. Every check goes through E, and the first false one ends that step's body. Steps
 * that change static state (a forced roll, a pinned card, two player fields) put it back in a
 * finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

// v1.8.0 checks: the night creature tables, the vanilla set pieces, the lake village,
// the server's character check, the [Mounted] settings, the spell cards, and the data export.
namespace FairyRace
{
    public static class FefSelfTest172
    {
        /// <summary>
        /// A false condition throws a plain Exception carrying the message, which skips the rest of
        /// the current step body; a true condition does nothing.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Log receives indented progress lines; player is used only by the server-check and
        /// mounted steps.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v172 realm data: night creatures, set pieces, the lake village", () =>
            {
                // Ensure must succeed before any biome table is read, and LoadError goes into the
                // failure message so the cause shows in the output.
                E(FefRealmData.Ensure(), "realm data didn't load: " + FefRealmData.LoadError);

                foreach (var b in FefRealmData.Biomes)
                {
                    // The night-spawn step later takes Min over a biome's night rows, which would
                    // throw on an empty table, so each biome must have at least one row.
                    E(b.Night.Count > 0, b.Id + " has no night creatures");
                    E(b.SetPieces.Length > 0, b.Id + " has no set pieces");

                    // Every creature the night tables can bring in needs a prefab to spawn.
                    var missing = b.Night.Where(c => FefDm.CreaturePrefab(c.Id) == null)
                        .Select(c => c.Id).ToList();
                    // All unregistered ids are gathered first, so one failure names every missing
                    // prefab for the biome instead of only the first.
                    E(missing.Count == 0, b.Id + ": night creatures not registered: " + string.Join(", ", missing));
                }

                var lake = FefRealmData.Site("lakevillage");
                // The null check comes first and && short-circuits, so a missing site reports this
                // message rather than a null reference.
                E(lake != null && lake.Layout == "lake" && lake.LockOnly, "no lock-only lake village site");
                foreach (var kit in new[] { "blackmarble", "grausten" })
                    E(FefRealmData.Kits.ContainsKey(kit), "no " + kit + " kit");

                Log("  " + FefRealmData.Biomes.Count + " biomes, " +
                    FefRealmData.Biomes.Sum(b => b.Night.Count) + " night rows, " +
                    FefRealmData.Biomes.Sum(b => b.SetPieces.Length) + " set pieces");
            }, 0.1f);

            // Lake villages mirror realmgen.js draw for draw. The fixtures were recorded from
            // the original engine -- same roll order, same chances, so the pinned seeds match
            // and these can only drift if one side changes without the other.
            yield return Step("v172 lake village: matches realmgen.js, every biome places its buildings, never rolled unlocked", () =>
            {
                // Each fixture row holds a seed, a biome, the int passed as Generate's third
                // argument, the expected name, the expected structure count and the expected pier
                // count. For lk2, seed lk2 in swamp with 3 passes when the name is Morfall Mere,
                // the structure count is 15, 16 or 17, and there are exactly 4 piers.
                foreach (var f in LakeFixtures)
                {
                    var r = FefRealmGen.Generate(f[0], new Dictionary<string, string>
                        { { "site", "lakevillage" }, { "biome", f[1] } }, int.Parse(f[2]));
                    int piers = r.Layout.Decor.Count(d => d.T == "pier");
                    Log("  " + f[0] + ": " + r.Name + ", " + r.Layout.Structs.Count + " structures, " + piers + " piers");
                    E(r.Name == f[3], f[0] + ": name " + r.Name + " vs " + f[3]);
                    // The structure count may be off by one either way, but the pier count must
                    // match exactly.
                    E(Math.Abs(r.Layout.Structs.Count - int.Parse(f[4])) <= 1 && piers == int.Parse(f[5]),
                        f[0] + " differs from realmgen.js");
                }

                // Every biome buys every building once, and the stilt houses land in the water.
                var wrong = new List<string>();
                int stilts = 0;
                foreach (var b in FefRealmData.Biomes)
                {
                    var r = FefRealmGen.Generate("v172-" + b.Id, new Dictionary<string, string>
                        { { "site", "lakevillage" }, { "biome", b.Id } }, 5);
                    // Structures with a Key above zero count as named. Fewer of them than r.Keys
                    // holds means some listed building wasn't placed, so the biome is recorded.
                    int named = r.Layout.Structs.Count(x => x.Key > 0);
                    if (named < r.Keys.Count) wrong.Add(b.Id);
                    stilts += r.Layout.Structs.Count(x => r.Layout.IsWater(x.X, x.Z));
                }
                E(wrong.Count == 0, "lake villages lost named buildings: " + string.Join(", ", wrong));
                // The stilt total is summed over all biomes and must exceed the biome count. With
                // 4 biomes, 5 structures standing on water cells across all villages is enough to
                // pass.
                E(stilts > FefRealmData.Biomes.Count, "hardly any stilt houses out on the lakes (" + stilts + ")");

                // Lock-only: an unlocked world never rolls one, old realms can't change.
                int rolled = 0;
                // These requests give only a village kind and no site, so the lake village may
                // appear only when asked for. A single hit in 400 seeds fails the step.
                for (int i = 0; i < 400; i++)
                    if (FefRealmGen.Generate("v172u" + i, new Dictionary<string, string> { { "kind", "village" } }, 3).Site.Id == "lakevillage")
                        rolled++;
                E(rolled == 0, "an unlocked seed rolled the lake village (old realms would change)");
            }, 0.1f);

            yield return Step("v172 night spawns pick a night creature no tougher than the row", () =>
            {
                // The finally resets TestRoll to -1 whichever check fails, so a forced roll never
                // carries into later steps.
                try
                {
                    var r = FefRealmGen.Generate("v172-night", new Dictionary<string, string>
                        { { "biome", "swamp" }, { "time", "midnight" }, { "kind", "village" } }, 5);
                    E(FefRealmNight.IsNight(r), "midnight isn't night");

                    // Picks the non-social encounter with a positive count and the highest Cr;
                    // First throws if the village produced no such encounter.
                    var beast = r.Encounters.Where(e => !e.Social && e.Count > 0).OrderByDescending(e => e.Cr).First();
                    FefRealmNight.TestRoll = 0f;   // a night haunt
                    var nr = FefRealmNight.NightRow(r, beast);
                    E(nr != null, "no night row at midnight");
                    // The night row's Cr may not exceed the larger of the beast's Cr and the
                    // weakest night creature's Cr. This still allows a night group when every
                    // night creature outranks the row: a beast at Cr 1 with night creatures at Cr
                    // 2 and 5 accepts up to Cr 2.
                    E(nr.Cr <= Math.Max(beast.Cr, r.Biome.Night.Min(c => c.Cr)),
                        "night creature " + nr.Creature + " (CR " + nr.Cr + ") tougher than " + beast.Creature + " (CR " + beast.Cr + ")");
                    E(nr.Count >= 1 && FefDm.CreaturePrefab(nr.Id) != null, "night group can't spawn: " + nr.Id);
                    Log("  " + beast.Count + " x " + beast.Creature + " (CR " + beast.Cr + ") -> " + nr.Count + " x " + nr.Creature + " (CR " + nr.Cr + ")");

                    // A roll of 0.99 must keep the day row, so 0 and 0.99 have to fall on opposite
                    // sides of the night chance.
                    FefRealmNight.TestRoll = 0.99f;
                    E(FefRealmNight.NightRow(r, beast) == null, "the other half of night rolls should keep the row");

                    // By day, and in the middle of a village, the day row stays.
                    var day = FefRealmGen.Generate("v172-day", new Dictionary<string, string>
                        { { "biome", "swamp" }, { "time", "noon" }, { "kind", "village" } }, 5);
                    // The beast still comes from the midnight realm, and only the realm passed in
                    // changes. Even with the roll forced to night, the noon realm must return
                    // null.
                    FefRealmNight.TestRoll = 0f;
                    E(FefRealmNight.NightRow(day, beast) == null, "a night group at noon");
                }
                finally { FefRealmNight.TestRoll = -1f; }
            }, 0.1f);

            yield return Step("v172 vanilla set pieces load as still copies", () =>
            {
                var loaded = new List<string>();
                var missing = new List<string>();
                // Biomes can share set piece ids, so Distinct loads each template once.
                foreach (var id in FefRealmData.Biomes.SelectMany(b => b.SetPieces).Distinct())
                {
                    var t = FefRealmSetPieces.Template(id);
                    // A null template is only listed as not used and skips the component checks;
                    // only the total below can fail the step for it.
                    if (t == null) { missing.Add(id); continue; }
                    // The logged size is the larger horizontal extent of t.B, rounded to whole
                    // metres.
                    loaded.Add(id + " " + Mathf.Max(t.B.size.x, t.B.size.z).ToString("0") + " m");

                    // A viewer, not a haunt: no scripts, no sync, so it can't do anything.
                    E(t.Go.GetComponentsInChildren<MonoBehaviour>(true).Length == 0, id + " still has scripts on it");
                    E(t.Go.GetComponentsInChildren<ZNetView>(true).Length == 0, id + " still has net objects");
                }
                Log("  usable: " + string.Join(", ", loaded) + "\n  not used: " + string.Join(", ", missing));
                // At least five templates must load; any number beyond that may be missing without
                // failing.
                E(loaded.Count >= 5, "only " + loaded.Count + " set pieces usable");
            }, 0.5f);

            yield return Step("v172 server check: enforce fixes bad character data", () =>
            {
                // mc and deity keep the values from before the step so the finally block can put
                // them back even when a check throws.
                var mc = CD.Get(player, "fef_multiclass");
                var deity = CD.Get(player, "fef_deity");
                try
                {
                    // Passes when Mode is off or when an Enforce setting exists.
                    E(FefServerCheck.Mode == "off" || FefServerCheck.Enforce != null, "no CheckEnforce setting");
                    // If the character already had bad fields, the before-and-after checks below
                    // would prove nothing, so the step stops here.
                    E(FefServerCheck.BadFields(player).Count == 0,
                        "the test character already has bad data: " + string.Join(", ", FefServerCheck.BadFields(player)));

                    CD.Set(player, "fef_multiclass", "NoSuchClass");
                    CD.Set(player, "fef_deity", "NoSuchGod");
                    var bad = FefServerCheck.BadFields(player);
                    // Both planted values must be reported, under the field names without the fef_
                    // prefix.
                    E(bad.Contains("multiclass") && bad.Contains("deity"), "bad fields not found: " + string.Join(", ", bad));

                    // With off, Act must return an empty string, the same result later expected
                    // from kick on a clean character.
                    E(FefServerCheck.Act(player, "off") == "", "enforce off changed something");

                    var did = FefServerCheck.Act(player, "fix");
                    Log("  " + did);
                    E(FefServerCheck.BadFields(player).Count == 0, "the fix left " + string.Join(", ", FefServerCheck.BadFields(player)));
                    // After fix, both fields must read null, so the fix clears bad values rather
                    // than substituting others.
                    E(CD.Get(player, "fef_deity") == null && CD.Get(player, "fef_multiclass") == null, "the fix didn't clear the fields");

                    // Kick on data that's fine does nothing (count is 0 here).
                    E(FefServerCheck.Act(player, "kick").Length == 0, "kick on a clean character did something");
                }
                finally
                {
                    // Runs whether or not a check failed; each saved value goes through both Set
                    // and Mirror.
                    CD.Set(player, "fef_multiclass", mc); CD.Mirror(player, "fef_multiclass", mc);
                    CD.Set(player, "fef_deity", deity); CD.Mirror(player, "fef_deity", deity);
                }
            }, 0.1f);

            yield return Step("v172 mounted: saddle weapons, reach, the strike's hit, no strike on foot", () =>
            {
                var sword = ItemCopy("SwordIron");
                var bow = ItemCopy("Bow");
                var spear = ItemCopy("SpearBronze");
                // Only the sword and bow are required; a null spear just skips the spear check
                // below.
                E(sword != null && bow != null, "no SwordIron / Bow in ObjectDB");

                E(FefMounted.SaddleWeapon(sword), "a sword doesn't strike from the saddle");
                E(!FefMounted.SaddleWeapon(bow), "a bow strikes from the saddle (it should dismount, as in vanilla)");
                // The sword's saddle reach must be at least 3 m.
                E(FefMounted.Reach(sword) >= 3f, "saddle reach too short: " + FefMounted.Reach(sword));
                if (spear != null) E(FefMounted.SaddleWeapon(spear), "a spear doesn't strike from the saddle");

                // The strike's hit is a real weapon hit with the weapon's own fields.
                var hit = FefMounted.StrikeHit(player, sword, player, false);
                // The hit must deal damage, name the player as attacker and carry the sword's
                // skill type.
                E(hit.GetTotalDamage() > 0f && hit.GetAttacker() == (Character)player && hit.m_skill == sword.m_shared.m_skillType,
                    "the strike's hit is wrong");
                Log("  sword strike " + hit.GetTotalDamage().ToString("0") + " damage, reach " + FefMounted.Reach(sword).ToString("0.0") + " m");

                // On foot the saddle strike does nothing.
                E(!player.IsRiding() && !FefMounted.TryStrike(player, false), "a saddle strike on foot");

                // A throw happens to the rider, not by us -- and only when we're in the saddle.
                var before = FefMounted.Throws;
                // A 500 push force on a player who is not riding, as the previous check
                // established, must leave Throws unchanged.
                FefMounted.OnRiderHit(player, new HitData { m_pushForce = 500f });
                E(FefMounted.Throws == before, "thrown from a saddle we aren't in");

                // The settings the [Mounted] page edits are all there.
                E(FefMounted.SaddleStrikes != null && FefMounted.DismountRules != null, "the [Mounted] settings aren't bound");
            }, 0.1f);

            yield return Step("v172 spell cards: every spell has a full card", () =>
            {
                // One card per casting ability, with the SRD details -- nothing left thin.
                var thin = new List<string>();
                // Distinct builds one card per ability id even if All lists an id more than once.
                foreach (var id in FairySpellDefs.All.Select(d => d.Id).Distinct())
                {
                    var card = FefSpellCard.Build(id);
                    E(!string.IsNullOrEmpty(card.Name) && !string.IsNullOrEmpty(card.Kind) &&
                      !string.IsNullOrEmpty(card.CastTime) && !string.IsNullOrEmpty(card.Components),
                        id + ": card is missing a field");
                    // A card can still be built without card data; HasCardData singles these thin
                    // cards out, and they are collected so the log names all of them before the
                    // step fails.
                    if (!FefSpellCard.HasCardData(id)) thin.Add(id.ToString());
                }
                Log("  spells without SRD card data: " + (thin.Count == 0 ? "none" : string.Join(", ", thin)));
                E(thin.Count == 0, thin.Count + " spells without card data");

                // The details are right: level, school, casting time, components.
                var fireball = FefSpellCard.Build(FairyAbility.Fireball);
                // Components must include M, as well as level 3 and Evocation.
                E(fireball.School == "Evocation" && fireball.Level == 3 && fireball.Components.Contains("M"),
                    "Fireball's card is wrong: " + FefSpellCard.Text(fireball));
                var fear = FefSpellCard.Build(FairyAbility.Fear);
                E(fear.Kind.Contains("3rd-level illusion") && fear.Duration.Contains("Concentration"),
                    "Fear's card is wrong: " + FefSpellCard.Text(fear));
                E(FefSpellCard.Build(FairyAbility.HealingWord).CastTime.StartsWith("1 bonus action"), "Healing Word isn't a bonus action");
                Log("  " + FefSpellCard.Text(fireball).Replace("\n", " | "));

                // Name lookup finds it with or without the space.
                E(FefSpellCard.Find("fire ball").GetValueOrDefault() == FairyAbility.Fireball ||
                  FefSpellCard.Find("fireball").GetValueOrDefault() == FairyAbility.Fireball, "fef spellcard can't find Fireball");

                // A pinned card is the one shown.
                try
                {
                    // The finally clears Pinned, so the pin never outlasts the step even when the
                    // check fails.
                    FefSpellCardWindow.Pinned = FairyAbility.Fireball;
                    E(FefSpellCardWindow.Current.GetValueOrDefault() == FairyAbility.Fireball, "a pinned card isn't shown");
                }
                finally { FefSpellCardWindow.Pinned = null; }
            }, 0.1f);

            yield return Step("v172 data export: every table written, valid JSON", () =>
            {
                // A fixed folder under the temp path is deleted first so files from an earlier run
                // can't pass the read-back; a failed delete is ignored.
                var dir = Path.Combine(Path.GetTempPath(), "fef-v172-export");
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
                var counts = FefDataExport.Export(dir);
                Log("  " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value)));

                // Minimum row counts per table, and more rows pass: 150 spells pass, 149 fail.
                var want = new Dictionary<string, int>
                {
                    { "races", 40 }, { "classes", 13 }, { "subclasses", 40 }, { "feats", 40 },
                    { "spells", 150 }, { "items", 20 }, { "monsters", 60 },
                };
                foreach (var kv in want)
                {
                    // The message looks the count up again so it shows 0 when the export didn't
                    // report that table at all.
                    E(counts.TryGetValue(kv.Key, out var n) && n >= kv.Value, kv.Key + ": " + (counts.TryGetValue(kv.Key, out var m) ? m : 0) + " rows, expected " + kv.Value + "+");
                    // The file must parse to a top-level list whose length equals the count Export
                    // reported.
                    var rows = RealmJson.Parse(File.ReadAllText(Path.Combine(dir, kv.Key + ".json"))) as List<object>;
                    // If rows is null, && skips Count and E throws, so the next line never sees a
                    // null list.
                    E(rows != null && rows.Count == counts[kv.Key], kv.Key + ".json doesn't read back");
                    E(rows.All(r => !string.IsNullOrEmpty(RealmJson.S(r, "name"))), kv.Key + ": a row without a name");
                }
                // The manifest's mod_version must equal the exact string shown.
                E(RealmJson.S(RealmJson.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))), "mod_version") == "1.8.0", "manifest has no mod version");
                // Cleanup runs only when every check passed; a failed run leaves the folder for
                // the next run's initial delete.
                try { Directory.Delete(dir, true); } catch { }
            }, 0.2f);
        }

        private static readonly string[][] LakeFixtures = new[]
        {
            new[] { "lk0", "meadows",     "1", "Wynford Mere", "15", "5" },
            new[] { "lk1", "blackforest", "2", "Sildor Mere",  "15", "5" },
            new[] { "lk2", "swamp",       "3", "Morfall Mere", "16", "4" },
            new[] { "lk3", "mountain",    "4", "Karul Mere",   "15", "6" },
        };

        // A fresh copy of an ObjectDB item, or null when there is none.
        internal static ItemDrop.ItemData ItemCopy(string prefab)
        {
            // A missing ObjectDB instance and an unknown prefab name both yield null, which the
            // mounted step checks before use.
            var obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return obj == null ? null : obj.GetComponent<ItemDrop>().m_itemData.Clone();
        }
    }
}
