/*
 * Runs an in-game self-test as a chain of named steps and, separately, a tour that builds and
 * visits a list of realms. Each step is a label, an action and a number handed to the caller's
 * Step function; actions fail by throwing through E, and Fef sends an admin command line and logs
 * its reply. Steps share locals captured by their lambdas, such as the spawned creatures, the
 * built realm instance and the starting position. Later steps read what earlier ones set, so the
 * sequence only works when the steps run in the order they are yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v1.29.0 self-test: items on hotbar keys (and the keys are settings), ending concentration
    /// on purpose, the charm spells taking only the right creatures, the party window's longer
    /// range, realm prefabs/environments existing in this world, the realm generator matching
    /// the web page's picks for the listed combinations, and building, entering and leaving a realm.
    /// </summary>
    public static class FefSelfTest129
    {
        /// <summary>
        /// Turns a failed check into an exception carrying the message, which is how every step
        /// reports failure to whatever runs the step.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Hands each object from Steps through one at a time, so the caller can drive the test as
        /// a coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }

        // ------------------------------------------------------------------- realm generator data

        /// <summary>n random realm lines (name and no locks), for a fuzz run.</summary>
        public static string[] Sample(int n)
        {
            // Each line is "rs " plus one of these words plus a number, so every sampled realm
            // falls under the "rs " prefix that the tour cleanup removes.
            var defs = new[] { "ash", "barrow", "cinder", "dusk", "elder", "fen", "gale", "hollow", "iron", "jade", "kettle", "lark", "moss", "night", "oak", "pike", "quill", "rune", "salt", "thorn", "umber", "vale", "wolf", "yew" };
            var ls = new List<string>();
            // Seeded from the tick count, so two calls made at different moments give different
            // samples.
            var r = new System.Random(Environment.TickCount);
            // Next(100, 999) excludes its upper bound, so the number runs from 100 to 998, for
            // example "rs moss412|". The trailing bar leaves empty build arguments when the tour
            // splits the line.
            for (int i = 0; i < n; i++) ls.Add($"rs {defs[r.Next(defs.Length)]}{r.Next(100, 999)}|");
            return ls.ToArray();
        }

        /// <summary>Builds, opens and photographs each realm on the tour list, then goes home.</summary>
        public static IEnumerator RunTour(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var x in TourSteps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Walks TourList in order: a "!strolls" line watches the townsfolk, a "!rm " line removes
        /// named "pol" realms, and any other line is built, opened and checked with a picture. The
        /// player is sent home at the end.
        /// </summary>
        private static IEnumerable<object> TourSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Clears realms left by earlier tours, whose seeds start with "tour", "pol " or "rs ",
            // so the builds below do not meet stale records under the same names.
            yield return Step("tour: clean up", () =>
            {
                // ToList takes a snapshot first, because removing realms while enumerating the
                // live record list could change it mid-loop.
                foreach (var q in FefRealm.Records.ToList())
                    if (q.Seed.StartsWith("tour") || q.Seed.StartsWith("pol ") || q.Seed.StartsWith("rs "))
                        Fef("realm remove " + q.Key, Log);
            }, 1f);
            // TourList is read only when the iterator reaches this loop, so whichever array is
            // assigned to it before then is the one toured.
            foreach (var line in TourList)
            {
                if (line.StartsWith("!strolls"))
                {
                    // Counter baselines taken before the wait; the later check looks only at the
                    // difference, so walking done before this point is not counted.
                    float m0 = FefStroll.Moved; int p0 = FefStroll.Plans, f0 = FefStroll.Fallbacks;
                    // The empty action leaves the 45 s window free for the townsfolk to walk.
                    yield return Step("tour strolls: townsfolk walking for 45 s", () => { }, 45f);
                    yield return Step("tour strolls: they walked planned routes", () =>
                    {
                        Log("    in 45 s: " + (FefStroll.Plans - p0) + " routes planned, " + (FefStroll.Fallbacks - f0)
                            + " without a route, " + (FefStroll.Moved - m0).ToString("0.0") + " m walked");
                        E(FefStroll.Plans - p0 > 0, "no stroll was planned");
                        // Requires more than 3 m of total walking in the window, on top of at
                        // least one planned route.
                        E(FefStroll.Moved - m0 > 3f, "nobody walked");
                    }, 0.1f);
                    continue;
                }
                if (line.StartsWith("!rm "))
                {
                    // The text after "!rm " is a comma list of bare names, for example "!rm
                    // fishing,market".
                    var names = line.Substring(4).Split(',');
                    // A realm goes only when its seed equals "pol " plus one of the names, so
                    // "fishing" removes "pol fishing" and leaves every other realm alone.
                    yield return Step("tour remove " + line.Substring(4), () => { foreach (var q in FefRealm.Records.ToList()) if (names.Any(n => q.Seed == "pol " + n)) Fef("realm remove " + q.Key, Log); }, 1f);
                    continue;
                }
                // p[0] is the realm name and p[1] its build arguments; a line without a bar would
                // leave no p[1] to read.
                var p = line.Split('|');
                // Every tour realm is built at level 5, whatever the line says.
                yield return Step("tour build " + p[0], () => Fef("realm build " + p[0] + " " + p[1] + " level=5", Log), 1f);
                // Spaces in the name become underscores so it goes to the command as one word, for
                // example "tour castle" becomes "tour_castle".
                yield return Step("tour open " + p[0], () => Fef("realm open " + p[0].Replace(' ', '_'), Log), 11f);
                yield return Step("tour shot " + p[0], () =>
                {
                    // The step fails unless the shot command's reply contains "Saved".
                    E(Fef("realm shot", Log).Contains("Saved"), "no pictures");
                    Fef("realm info " + p[0].Replace(' ', '_'), Log);
                    Log("    strolls so far: " + FefStroll.Plans + " routes planned, " + FefStroll.Fallbacks + " without a route, " + FefStroll.Moved.ToString("0") + " m walked");
                    // what is big here
                    var inst = FefRealm.InstanceAt(player.transform.position);
                    // The player may not be inside any realm yet, in which case the key and anchor
                    // line is skipped.
                    if (inst != null)
                        Log("    key " + inst.Key + " anchor " + inst.Anchor.ToString("0") + (FefRealmBuild.OddRegion(inst.Anchor.x, inst.Anchor.z, 0f) ? " (Deep North / Ashlands look!)" : ""));
                    if (inst?.Root != null)
                        foreach (var r in inst.Root.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            var bb = r.bounds;
                            // Only renderers at least 60 units across on the x axis are logged, so
                            // the log lists the few large meshes rather than every prop.
                            if (bb.size.x < 60) continue;
                            var mf = r.GetComponent<MeshFilter>();
                            // Heights are given relative to the realm anchor, so a value of 0
                            // means level with the anchor.
                            Log("    big: " + r.name + " mat " + (r.sharedMaterial != null ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-")
                                + " y " + (bb.min.y - inst.Anchor.y).ToString("0.0") + ".." + (bb.max.y - inst.Anchor.y).ToString("0.0")
                                + " size " + bb.size.ToString("0") + " verts " + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0)
                                + " enabled " + r.enabled);
                        }
                }, 1f);
            }
            // Leaving is the final step, so the tour ends with the player out of the last realm
            // opened.
            yield return Step("tour: go home", () => Fef("realm leave", Log), 11f);
        }

        /// <summary>
        /// Sends one command line through FefAdmin.RunForTest and returns the reply trimmed.
        /// Callers test the reply text with Contains, so the result depends on the wording of those
        /// replies.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var r = FefAdmin.RunForTest(line).Trim();
            // Each line of a multi-line reply is indented under the command in the log.
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        /// <summary>
        /// Turns lock text such as "biome=feywild,time=dusk" into a dictionary with two keys, biome
        /// and time. Empty text gives an empty dictionary because empty parts are dropped.
        /// </summary>
        private static Dictionary<string, string> Locks(string s)
        {
            var d = new Dictionary<string, string>();
            // Each part must contain an '='. When a key appears twice, the later value wins
            // because the indexer overwrites.
            foreach (var part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            { var kv = part.Split('='); d[kv[0]] = kv[1]; }
            return d;
        }

        /// <summary>
        /// Covers hotbar keys, concentration, charm rules, party range, realm data and the
        /// generator, and finally builds a village, enters it, checks it from inside, leaves it and
        /// removes it.
        /// </summary>
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("v129 item hotbar keys are settings", () =>
            {
                // FefItemHotkeys.Enabled is the on/off setting and Keys holds one setting per
                // slot; all eight slots must exist.
                E(FefItemHotkeys.Enabled != null, "no [Hotkeys] ItemSlotKeys");
                for (int i = 0; i < 8; i++)
                    E(FefItemHotkeys.Keys[i] != null, "no [Hotkeys] ItemSlot" + (i + 1));
                // Exactly eight keybinds whose id starts with "Item slot" must appear, no more and
                // no fewer.
                E(FairyKeybinds.All.Count(b => b.Id.StartsWith("Item slot")) == 8, "item slots missing from the hotkeys list");
                E(FairyKeybinds.All.Any(b => b.Id == "End concentration"), "End concentration missing from the hotkeys list");
                // The player's own setting is saved here and put back in the finally block, even
                // if a check inside throws.
                bool was = FefItemHotkeys.Enabled.Value;
                try
                {
                    FefItemHotkeys.Enabled.Value = false;
                    // With the item keys off, slot 1 must show an empty label and the Hotbar1
                    // button must not report a press.
                    E(FefItemHotkeys.Label(1) == "", "label should be blank with the item keys off");
                    E(!ZInput.GetButtonDown("Hotbar1"), "Hotbar1 still fires with the item keys off");
                }
                finally { FefItemHotkeys.Enabled.Value = was; }
                Log("  item slot 1 key: " + FairyKeybinds.Describe(FefItemHotkeys.Keys[0]) + ", label '" + FefItemHotkeys.Label(1) + "'");
            }, 0.2f);

            yield return Step("v129 ending concentration on purpose", () =>
            {
                var traits = player.GetComponent<FairyTraits>();
                E(traits != null, "no FairyTraits");
                // An active combat is ended first, so the concentration checks below start from
                // the normal out-of-combat state.
                if (FefCombat.Active) Log("  " + FefAdmin.RunForTest("combat end").Trim());
                // Clears any concentration left from before, so the first cast begins from
                // nothing.
                traits.EndConcentration(false);
                traits.DebugCast(FairyAbility.Bless);
                E(traits.Concentrating == FairyAbility.Bless, "not concentrating on Bless after casting it (" + traits.Concentrating + ")");
                // Casting the same spell a second time while concentrating on it must end the
                // concentration.
                traits.CastAbilityDirect(FairyAbility.Bless);
                E(!traits.Concentrating.HasValue, "recasting Bless didn't end it (" + traits.Concentrating + ")");
                traits.DebugCast(FairyAbility.Bless);
                // The third path: Bless is cast again and then ended through the same call the
                // end-concentration key uses.
                traits.EndConcentrationByChoice();
                E(!traits.Concentrating.HasValue, "the end-concentration key didn't end it");
            }, 0.5f);

            // These are captured by the spawn step and read by the next one, which also destroys
            // them. If the spawn step throws, the next one finds them missing.
            GameObject boar = null, grey = null, tame = null;
            yield return Step("v129 charm spells: spawn a boar, a greydwarf and a tame wolf", () =>
            {
                // Creatures appear 25 m ahead of the player and 1 m up, with the greydwarf 4 m to
                // the right and the wolf 4 m to the left, so they do not spawn inside each other.
                var at = player.transform.position + player.transform.forward * 25f + Vector3.up;
                boar = Spawn("Boar", at);
                grey = Spawn("Greydwarf", at + Vector3.right * 4f);
                tame = Spawn("Wolf", at + Vector3.left * 4f);
                E(boar != null && grey != null && tame != null, "couldn't spawn the test creatures");
                // If the wolf prefab has no Tameable component, no taming happens.
                tame.GetComponent<Tameable>()?.Tame();
            }, 1.5f);

            yield return Step("v129 charm spells only take the right creatures", () =>
            {
                try
                {
                    var boarC = boar.GetComponent<Character>();
                    var greyC = grey.GetComponent<Character>();
                    var wolfC = tame.GetComponent<Character>();
                    // A boar must be charmable as a beast but not as a humanoid, and a greydwarf
                    // must not be charmable as a beast.
                    E(FairyTraits.Charmable(boarC, CreatureType.Beast), "a boar should be charmable as a beast");
                    E(!FairyTraits.Charmable(boarC, CreatureType.Humanoid), "Charm Person must not take a boar");
                    E(!FairyTraits.Charmable(greyC, CreatureType.Beast), "Animal Friendship / Speak with Animals must not take a greydwarf");
                    // This passes when the wolf is not charmable as a beast or is not tamed, so it
                    // only fails for a wolf that is both tamed and charmable.
                    E(!FairyTraits.Charmable(wolfC, CreatureType.Beast) || !wolfC.IsTamed(), "a tame wolf must not be charmable");
                    // A null creature type is used here, and the player must still come back as
                    // not charmable.
                    E(!FairyTraits.Charmable(player, null), "players must not be charmable");
                    Log("  boar beast=" + FairyTraits.Charmable(boarC, CreatureType.Beast) + " greydwarf type=" + FefCreatures.Of(greyC)?.Type
                        + " wolf tamed=" + wolfC.IsTamed());
                }
                finally
                {
                    // Cleanup runs even when a check fails. Networked objects are destroyed
                    // through their ZNetView and anything else through Unity; null entries are
                    // skipped.
                    foreach (var go in new[] { boar, grey, tame })
                    {
                        if (go == null) continue;
                        var nview = go.GetComponent<ZNetView>();
                        if (nview != null && nview.IsValid()) nview.Destroy();
                        else UnityEngine.Object.Destroy(go);
                    }
                }
            }, 0.5f);

            yield return Step("v129 party window reaches three times as far", () =>
            {
                float range = FefPartyFar.Range();
                // 300 m is the lower bound accepted as three times the old reach.
                E(range >= 300f, "party range too short: " + range);
                // Ticks once before reading the cards, so the count reflects the current range;
                // the count is only logged, never checked.
                FefPartyFar.Tick(player);
                var cards = FefPartyWindow.Cards(player);
                Log("  party card range " + Mathf.RoundToInt(range) + " m, cards now " + cards.Count);
            }, 0.2f);

            yield return Step("v129 realm data: every table has 10+ entries", () =>
            {
                // Ensure loads the realm tables, and the step stops here with LoadError if they do
                // not load.
                E(FefRealmData.Ensure(), "data didn't load: " + FefRealmData.LoadError);
                var counts = new Dictionary<string, int>
                {
                    { "biomes", FefRealmData.Biomes.Count }, { "times", FefRealmData.Times.Count }, { "weather", FefRealmData.Weather.Count },
                    { "ambiance", FefRealmData.Ambiance.Count }, { "hooks", FefRealmData.Hooks.Count }, { "landmarks", FefRealmData.Landmarks.Length },
                    { "factions", FefRealmData.Factions.Count }, { "complications", FefRealmData.Complications.Length },
                };
                // One count is added per site kind, for example "sites:village", so a kind with
                // fewer than ten sites fails on its own.
                foreach (var k in FefRealmData.Kinds)
                    counts["sites:" + k.Id] = FefRealmData.Sites.Count(s => s.Kind == k.Id);
                var tav = FefRealmData.TavernGen;
                E(tav != null, "no tavern tables");
                counts["tavern drinks"] = tav.Drinks.Count;
                counts["tavern food"] = tav.Food.Count;
                counts["tavern games"] = tav.Games.Count;
                counts["tavern keepers"] = tav.Keepers.Length;
                counts["tavern patrons"] = tav.Patrons.Length;
                counts["tavern rumours"] = tav.Rumors.Count;
                counts["tavern events"] = tav.Events.Length;
                counts["tavern trouble"] = tav.Trouble.Length;
                counts["tavern features"] = tav.Features.Length;
                Log("  " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value)));
                // Every table is held to the same bar: fewer than 10 entries in any of them fails,
                // and all short tables are named in one message.
                var few = counts.Where(kv => kv.Value < 10).Select(kv => kv.Key).ToList();
                E(few.Count == 0, "fewer than 10: " + string.Join(", ", few));
            }, 0.1f);

            yield return Step("v129 realm generator matches the web page (realmgen.js)", () =>
            {
                // Each fixture holds a seed, lock text and level, followed by the values the web
                // generator produced for that input.
                foreach (var f in Fixtures)
                {
                    var realm = FefRealmGen.Generate(f[0], Locks(f[1]), int.Parse(f[2]));
                    // got lists the same fields as want, so the logged diff can be read column by
                    // column.
                    var got = string.Join(" | ", new object[] { realm.Name, realm.Site.Id, realm.Biome.Id, realm.Time.Id, realm.Weather.Id, realm.Amb.Id, realm.Landmark,
                        realm.Npcs[0].Name, realm.Layout.Structs.Count, realm.Layout.Walls.Count, realm.Veg.Count, realm.Story.Hook });
                    var want = string.Join(" | ", f.Skip(3));
                    // The got and want lines are added to the log only when the two strings
                    // differ.
                    Log("  " + f[0] + ": " + realm.Name + " (" + realm.Site.Name + ", " + realm.Biome.Name + ")" + (got == want ? "" : "\n    got  " + got + "\n    want " + want));
                    // Name, site, biome, time, weather, ambiance, landmark, first NPC and hook
                    // must match exactly. Wall and vegetation counts take part only in the logged
                    // diff, not in the check.
                    E(realm.Name == f[3] && realm.Site.Id == f[4] && realm.Biome.Id == f[5] && realm.Time.Id == f[6] && realm.Weather.Id == f[7]
                        && realm.Amb.Id == f[8] && realm.Landmark == f[9] && realm.Npcs[0].Name == f[10] && realm.Story.Hook == f[14], f[0] + " differs from realmgen.js");
                    // The structure count may differ by one in either direction, so a fixture
                    // value of 17 accepts 16, 17 or 18.
                    E(Math.Abs(realm.Layout.Structs.Count - int.Parse(f[11])) <= 1, f[0] + ": structures " + realm.Layout.Structs.Count + " vs " + f[11]);
                }
            }, 0.1f);

            yield return Step("v129 every variant in every biome rolls and places its buildings", () =>
            {
                // rolls also sets the level: 1 + rolls % 20 cycles through levels 1 to 20 across
                // the site and biome pairs.
                int rolls = 0;
                var lost = new List<string>();
                foreach (var site in FefRealmData.Sites)
                    foreach (var biome in FefRealmData.Biomes)
                    {
                        // Site and biome are locked, so every site is tried in every biome, and
                        // the seed names the pair, for example "st-port-coast".
                        var realm = FefRealmGen.Generate("st-" + site.Id + "-" + biome.Id,
                            new Dictionary<string, string> { { "site", site.Id }, { "biome", biome.Id } }, 1 + rolls % 20);
                        rolls++;
                        // A structure counts as placed only when its Key is above zero. Fewer
                        // placed structures than the realm's Keys means a named building found no
                        // spot.
                        int placed = realm.Layout.Structs.Count(x => x.Key > 0);
                        if (placed < realm.Keys.Count) lost.Add(site.Id + "/" + biome.Id + " " + placed + "/" + realm.Keys.Count);
                    }
                // Only the first ten failing pairs are printed; the count in the failure message
                // covers all of them.
                Log("  " + rolls + " rolls" + (lost.Count > 0 ? "; missing buildings: " + string.Join(", ", lost.Take(10)) : ""));
                E(lost.Count == 0, lost.Count + " rolls lost named buildings");
            }, 0.1f);

            yield return Step("v129 prefab and environment names", () =>
            {
                // Names are compared case-insensitively, and the set removes duplicates shared
                // between biomes and kits.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var b in FefRealmData.Biomes)
                    foreach (var n in b.Trees.Concat(b.Rocks).Concat(b.Pick)) names.Add(n);
                foreach (var kit in FefRealmData.Kits.Values)
                    foreach (var n in new[] { kit.Wall, kit.Floor, kit.Roof, kit.Ridge, kit.Door, kit.Pole, kit.Beam, kit.Stair, kit.Fence, kit.Palisade, kit.Gate }) names.Add(n);
                foreach (var n in FefRealmData.PropPrefabs.Values) names.Add(n);
                // Extra names checked along with the tables, kept in this list.
                foreach (var n in new[] { "stone_wall_2x1", "stone_wall_4x2", "stone_wall_1x1", "stone_floor_2x2", "stone_pillar", "stone_arch", "stone_stair", "piece_table",
                    "piece_table_oak", "piece_bench01", "hearth", "fire_pit", "barrell", "piece_walltorch", "Cart", "Karve", "VikingShip", "Haldor", "Hildir", "BogWitch",
                    "portal_wood", "sign", "piece_chest_wood", "Oak1", "Rock_3" }) names.Add(n);
                var missing = names.Where(x => ZNetScene.instance.GetPrefab(x) == null).OrderBy(x => x).ToList();
                Log("  " + (names.Count - missing.Count) + "/" + names.Count + " prefabs found" + (missing.Count > 0 ? "; missing: " + string.Join(", ", missing) : ""));
                // When something is missing, prefabs containing each of these words are listed, at
                // most 60 per word, to help spot a renamed prefab.
                if (missing.Count > 0)
                    foreach (var w in new[] { "chest", "barrel", "grausten", "offer", "grave", "ashland", "swamp", "root", "tree", "rock", "crypt", "banner", "table", "torch", "bench", "pillar", "throne", "sign" })
                        Log("  prefabs with \"" + w + "\": " + string.Join(", ", ZNetScene.instance.m_prefabs
                            .Where(g => g != null && g.name.ToLowerInvariant().Contains(w)).Select(g => g.name).OrderBy(x => x).Take(60)));
                // Environment names used by weather and biome entries are checked against what
                // EnvMan holds, ignoring case.
                var envNames = new HashSet<string>(EnvMan.instance.m_environments.Select(e => e.m_name), StringComparer.OrdinalIgnoreCase);
                var wanted = FefRealmData.Weather.Select(x => x.Env).Concat(FefRealmData.Biomes.Select(b => b.Env)).Distinct().ToList();
                var lacking = wanted.Where(x => !envNames.Contains(x)).ToList();
                Log("  environments: " + (wanted.Count - lacking.Count) + "/" + wanted.Count + " found"
                    + (lacking.Count > 0 ? "; missing: " + string.Join(", ", lacking) + " (have: " + string.Join(", ", envNames.OrderBy(x => x)) + ")" : ""));
                // Up to a quarter may be missing: with 40 names, 10 missing passes and 11 fails.
                E(missing.Count * 4 <= names.Count, "more than a quarter of the prefab names are missing");
                // Up to a third may be missing: with 12 wanted, 4 lacking passes and 5 fails.
                E(lacking.Count * 3 <= wanted.Count, "more than a third of the environment names are missing");
            }, 0.1f);

            yield return Step("v129 roll", () =>
            {
                // "wolfsong" at level 5 is the first fixture, whose name is Durul Abbey, so the
                // command and the generator must agree.
                string r = Fef("realm roll wolfsong level=5", Log);
                E(r.Contains("Durul Abbey") && r.Contains("Hook:"), "roll didn't print the place");
                r = Fef("tavern roll ale-1", Log);
                E(r.Contains("Drinks:") && r.Contains("Keeper:"), "tavern roll didn't print the menu");
                // An unknown biome in the locks must be refused with a message rather than rolled.
                r = Fef("realm roll x biome=nowhere", Log);
                E(r.Contains("no biome called"), "bad lock not refused");
            }, 0.1f);

            yield return Step("v129 start outside", () =>
            {
                // Leaves any realm the player is already in, so the position saved later is a
                // point in the world outside.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait is chosen when the iterator reaches this line: 12 if the player is still
            // inside a realm, otherwise 0.1.
            yield return Step("v129 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            yield return Step("v129 build", () =>
            {
                // Removes realms left by an earlier run, so "selftest village" is built fresh
                // rather than found stale.
                foreach (var q in FefRealm.Records.ToList())
                    if (q.Seed.StartsWith("selftest")) Fef("realm remove " + q.Key, Log);
                E(Fef("realm build selftest village kind=village biome=meadows time=noon weather=clear level=3", Log).Contains("Built realm"), "build failed");
            }, 2f);

            // Shared with the later steps: inst is the built village and start is where the player
            // stood before entering it.
            FefRealmBuild.Instance inst = null;
            Vector3 start = player.transform.position;
            yield return Step("v129 realm has ground", () =>
            {
                // The name is resolved to a record, and the record's key then finds the built
                // instance.
                var rec = FefRealm.Resolve("selftest village");
                E(rec != null, "the new realm isn't in the list");
                inst = FefRealm.Find(rec.Key);
                E(inst != null && inst.Root != null, "no shell built");
                RaycastHit hit;
                // Casts from 5 m above the entry straight down for up to 30 m, only against the
                // static_solid layer, so only solid ground under the entry counts.
                E(Physics.Raycast(inst.Entry + Vector3.up * 5f, Vector3.down, out hit, 30f, LayerMask.GetMask("static_solid")), "no ground under the entry");
                Log("  ground at entry: " + (hit.point.y - inst.Anchor.y).ToString("0.00") + " m (anchor " + inst.Anchor + ")");
                E(Fef("realm list", Log).Contains("selftest village"), "list doesn't show it");
                // Real time is used, so the logged build time is wall-clock milliseconds.
                float t0 = Time.realtimeSinceStartup;
                FefRealmBuild.BuildDetails(inst);
                int count = inst.Details != null ? inst.Details.GetComponentsInChildren<Transform>(true).Length : 0;
                Log("  details: " + count + " transforms (" + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms); templates "
                    + FefRealmBuild.TemplateCount + "; ground shader " + FefRealmBuild.GroundShaderName);
                // A built village with 200 transforms or fewer counts as almost empty.
                E(count > 200, "almost nothing was built");
                E(FefRealmBuild.GroundShaderName == "Standard", "ground isn't using the Standard shader: " + FefRealmBuild.GroundShaderName);
            }, 0.5f);

            yield return Step("v129 open (teleport in)", () =>
            {
                // start is taken again right before the teleport, so the return check compares
                // against the spot the player was sent from.
                start = player.transform.position;
                Fef("realm open selftest_village", Log);
            }, 12f);

            yield return Step("v129 inside: weather, time, ground", () =>
            {
                var here = FefRealm.InstanceAt(player.transform.position);
                E(here != null && here == inst, "not inside the realm after opening it (at " + player.transform.position + ")");
                // The environment the realm should force is worked out from the realm, and the
                // runner must be forcing that exact one.
                string env = FefSeason.EnvOf(inst.Realm);
                E(FefRealmRunner.ForcedEnv == env, "weather not forced: " + FefRealmRunner.ForcedEnv + " (wanted " + env + ")");
                // Noon is a debug time of 0.5, and a difference of up to 0.01 is accepted,
                // matching the time=noon the village was built with.
                E(EnvMan.instance.m_debugTimeOfDay && Mathf.Abs(EnvMan.instance.m_debugTime - 0.5f) < 0.01f, "time of day not set to noon");
                // Being more than 5 m below the anchor counts as having fallen through the realm.
                E(player.transform.position.y > inst.Anchor.y - 5f, "fell below the realm");
                Log("  " + Fef("realm here", Log));
                Fef("realm shot", Log);
            }, 1f);

            yield return Step("v129 sea-level realms sit on open water", () =>
            {
                // A second realm is built here with site=port, which gives at least one realm to
                // check.
                E(Fef("realm build selftest harbour site=port level=3", Log).Contains("Built realm"), "port build failed");
                int seaCount = 0;
                // Every stored realm is regenerated from its record, and only those whose
                // AnchorMode is "edge" are checked.
                foreach (var rec in FefRealm.Records.ToList())
                {
                    var realm = FefRealm.Gen(rec);
                    if (realm.AnchorMode != "edge") continue;
                    seaCount++;
                    // OpenSea is given the record's slot and the realm, and must say the spot is
                    // clear of real land.
                    E(FefRealm.OpenSea(rec.Slot, realm), realm.Name + " (slot " + rec.Slot + ") overlaps real land");
                }
                Log("  sea-level realms checked: " + seaCount);
                // The harbour is removed right away, so it does not stay around for the later
                // steps.
                Fef("realm remove selftest_harbour", Log);
            }, 1f);

            yield return Step("v129 the villagers talk (barks)", () =>
            {
                // Only villagers whose Realm is this village count; NPCs from other realms are
                // ignored.
                var npcs = UnityEngine.Object.FindObjectsOfType<FefRealmNpc>().Where(n => n.Realm == inst.Realm).ToList();
                E(npcs.Count > 0, "no villagers in the realm");
                int lines = 0;
                // At most four villagers are asked, six times each, and empty barks are skipped.
                foreach (var npc in npcs.Take(4))
                    for (int i = 0; i < 6; i++)
                    {
                        string bark = npc.Bark();
                        if (string.IsNullOrEmpty(bark)) continue;
                        lines++;
                        // Only each villager's first bark is logged, and only when that first one
                        // is not empty.
                        if (i == 0) Log("  " + npc.Npc.Name + ": " + bark);
                    }
                // On average four of the six calls must give a line: with three villagers, at
                // least 12 of 18.
                E(lines >= npcs.Take(4).Count() * 4, "too few bark lines: " + lines);
            }, 0.5f);

            yield return Step("v129 encounter", () =>
            {
                string r = Fef("realm encounter 1", Log);
                // Either a spawn or a social encounter passes.
                E(r.Contains("Spawned") || r.Contains("social"), "encounter didn't spawn");
                // Clears what the encounter spawned before the next step.
                Fef("despawn", Log);
            }, 2f);

            yield return Step("v129 tavern build + menu", () =>
            {
                E(Fef("tavern build selftest tavern biome=blackforest level=3", Log).Contains("Built realm"), "tavern build failed");
                string menu = Fef("tavern menu selftest tavern", Log);
                // The one-word form selftest_tavern must also work for realm info, and the reply
                // must include the rumours.
                E(Fef("realm info selftest_tavern", Log).Contains("Rumours"), "info (one-word realm name) failed");
                E(menu.Contains("Drinks:"), "no menu");
            }, 2f);

            yield return Step("v129 leave", () => Fef("realm leave", Log), 12f);

            yield return Step("v129 back home, weather released", () =>
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "still inside the realm");
                // The player must be back within 30 m of the spot saved before the teleport.
                E(Vector3.Distance(player.transform.position, start) < 30f, "didn't come back to where we started: " + player.transform.position + " vs " + start);
                // Both the forced environment and the debug time of day must be released once
                // outside.
                E(FefRealmRunner.ForcedEnv == null && !EnvMan.instance.m_debugTimeOfDay, "weather/time still forced outside the realm");
            }, 0.5f);

            yield return Step("v129 remove", () =>
            {
                // Removes every record whose seed starts with selftest, which covers the village
                // and the tavern.
                foreach (var q in FefRealm.Records.ToList())
                    if (q.Seed.StartsWith("selftest")) Fef("realm remove " + q.Key, Log);
                E(!FefRealm.Records.Any(r => r.Seed.StartsWith("selftest")), "remove left records behind");
            }, 1f);
        }

        /// <summary>
        /// Returns null when the scene has no prefab by that name. Otherwise it places a copy at
        /// the spot with no rotation.
        /// </summary>
        private static GameObject Spawn(string prefabName, Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return null;
            return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        }

        // name, locks text, level, then the JS object: name|site|biome|time|weather|ambiance|landmark|npc|structs|walls|veg|hook
        private static readonly string[][] Fixtures = new[]
        {
            new[] { "wolfsong", "", "5", "Durul Abbey", "monastery", "underdark", "midnight", "fog", "haunted", "fairy ring", "Kildrak", "17", "5", "62",
              "Every night at the same hour, a bell rings from the fairy ring, and each time one more person sleeps and does not wake." },
            new[] { "emberfall-2231", "", "3", "Velmoor", "banditcamp", "ashlands", "twilight", "ash", "omen", "standing stone", "Selene", "10", "15", "66",
              "The informant offers a Scroll of Revivify to anyone who will clear the loot cache of whatever moved in last week." },
            new[] { "bonefen-7781", "kind=castle", "8", "Ashton Keep", "keep", "badlands", "dusk", "rain", "feytouched", "witch's tree", "Aldous Thatcher", "18", "5", "50",
              "A dying stranger presses a map into your hand. It marks the barracks with an X and the word 'don't'." },
            new[] { "saltmarsh", "site=port", "2", "Port Freyfjord", "port", "coast", "midnight", "fog", "wedding", "giant runestone", "Ragna Oakheart", "66", "0", "37",
              "The well water has turned red. The priest says it is a sign; the sailor says it is poison." },
            new[] { "starwell-1002", "biome=feywild,time=dusk", "12", "The Mirrith Stones", "stones", "feywild", "dusk", "rain", "idyll", "drowned bell tower", "Keyleth Starbrook", "5", "0", "84",
              "The The Circle of Thorns wants the party to steal a ledger from the Altar stone before the tax collector arrives." },
            new[] { "The Black Keep", "", "6", "Sabhollow", "burnedvillage", "ashlands", "predawn", "gale", "paranoid", "standing stone", "Carmilla", "15", "0", "64",
              "Wolves walk on two legs at the edge of the firelight, and someone in Sabhollow is feeding them." },
            new[] { "ale-1", "kind=tavern", "4", "The Sign of the Serpent", "roadinn", "deepnorth", "witching", "gale", "fervor", "black lake", "Sigurd", "6", "0", "66",
              "The ghost of the founder appears in The Sign of the Serpent and asks the party to finish what they started." },
            new[] { "ale-3", "kind=tavern", "4", "Crown's Rest", "brewpub", "mountain", "midmorning", "storm", "wedding", "black lake", "Torvald", "6", "0", "121",
              "A dying stranger presses a map into your hand. It marks the cold cellar with an X and the word 'don't'." },
            new[] { "Grimfrost", "site=stilts", "7", "Redhollow", "stilts", "swamp", "predawn", "clear", "paranoid", "burned windmill", "Cora Greaves", "12", "0", "64",
              "A wanted poster carries the face of one of the party, and the reward is very generous." },
            new[] { "moot", "kind=ruin", "1", "Mothhollow Crypt", "crypt", "feywild", "midmorning", "fog", "mourning", "burial mound", "Sorrel Puddlehop", "5", "25", "83",
              "Raiders took the Runed Hearthstone and three prisoners. The grave keeper will pay double for the prisoners." },
        };

        // tour lines: realm name|build arguments; "!strolls" watches the townsfolk, "!rm a,b" removes "pol" realms
        public static readonly string[] Tour = new[]
        {
            "tour castle|site=concentric biome=plains time=afternoon weather=clear",
            "tour town|site=market biome=meadows time=morning weather=clear",
            "tour tavern|kind=tavern site=meadhall biome=blackforest time=dusk weather=clear",
            "tour stilts|site=stilts biome=swamp time=noon weather=fog",
            "tour port|site=port biome=coast time=noon weather=clear",
            "tour ruin|site=ruinedcastle biome=mountain time=golden weather=snow",
            "tour camp|site=goblincamp biome=plains time=noon weather=clear",
            "tour deep|site=mining biome=underdark",
        };

        /// <summary>
        /// Each line builds one village, town, castle, ruin, camp or tavern layout under a "pol"
        /// name, which a "!rm" line can remove later.
        /// </summary>
        public static readonly string[] Tour2 = new[]
        {
            "pol fishing|kind=village site=fishing biome=coast time=morning weather=clear",
            "pol farming|kind=village site=farming biome=meadows time=noon weather=clear",
            "pol logging|kind=village site=logging biome=blackforest time=afternoon weather=overcast",
            "pol stilts|kind=village site=stilts biome=swamp time=dusk weather=fog",
            "pol cliffside|kind=village site=cliffside biome=mountain time=morning weather=snow",
            "pol druids|kind=village site=druids biome=feywild time=golden weather=mist",
            "pol market|kind=town site=market biome=meadows time=noon weather=clear",
            "pol rivertown|kind=town site=rivertown biome=plains time=afternoon weather=clear",
            "pol forgetown|kind=town site=forgetown biome=ashlands time=dusk weather=ash",
            "pol capital|kind=town site=capital biome=plains time=noon weather=clear",
            "pol templetown|kind=town site=templetown biome=mistlands time=morning weather=mist",
            "pol motte|kind=castle site=motte biome=meadows time=noon weather=clear",
            "pol dwarvenhold|kind=castle site=dwarvenhold biome=mountain time=noon weather=clear",
            "pol lakecastle|kind=castle site=lakecastle biome=meadows time=golden weather=clear",
            "pol wizardtower|kind=castle site=wizardtower biome=shadowfell time=twilight weather=darkness",
            "pol elvenruin|kind=ruin site=elvenruin biome=feywild time=noon weather=clear",
            "pol shipgrave|kind=ruin site=shipgrave biome=coast time=noon weather=fog",
            "pol crypt|kind=ruin site=crypt biome=shadowfell time=midnight weather=clear",
            "pol goblincamp|kind=camp site=goblincamp biome=badlands time=noon weather=clear",
            "pol caravan|kind=camp site=caravan biome=deepnorth time=noon weather=blizzard",
            "pol roadinn|kind=tavern site=roadinn biome=meadows time=dusk weather=clear",
            "pol gambling|kind=tavern site=gambling biome=plains time=nightfall weather=clear",
            "pol ashtavern|kind=tavern site=ashtavern biome=ashlands time=nightfall weather=ash",
            "pol mine|kind=ruin site=mine biome=underdark",
        };

        /// <summary>
        /// Picks four lines from Tour2: forgetown, ashtavern, market and farming.
        /// </summary>
        public static readonly string[] Tour3 = new[] { Tour2[8], Tour2[22], Tour2[6], Tour2[1] };

        /// <summary>
        /// Tour is the default. Assigning another array, such as Tour2, Tour3 or Fix139, before the
        /// tour starts changes which realms it visits.
        /// </summary>
        public static string[] TourList = Tour;

        /// <summary>
        /// Realms under the "rs" prefix, with a "!strolls" pause after the capital so the townsfolk
        /// can be watched in a large town.
        /// </summary>
        public static readonly string[] Fix139 = new[]
        {
            "rs stones1|kind=ruin site=stones biome=meadows time=noon weather=clear",
            "rs stones2|kind=ruin site=stones biome=feywild time=morning weather=clear",
            "rs spire|kind=castle site=wizardtower biome=mountain time=noon weather=clear",
            "rs capital|kind=town site=capital biome=plains time=noon weather=clear",
            "!strolls",
            "rs burned|kind=ruin site=burnedvillage biome=blackforest time=noon weather=clear",
            "rs lair|kind=camp site=lair biome=mountain time=noon weather=clear",
            "rs bandit|kind=castle site=banditfort biome=meadows time=noon weather=clear",
            "rs ringfort|kind=castle site=ringfort biome=blackforest time=noon weather=clear",
            "rs concentric|kind=castle site=concentric biome=plains time=noon weather=clear",
            "rs ruined|kind=castle site=ruinedcastle biome=swamp time=noon weather=clear",
        };
    }
}
