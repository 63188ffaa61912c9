/*
 * Runs an in-game self-test as a chain of steps, each handed to the caller's Step function as a
 * name, an action and a float; steps with empty actions, such as the 45-second stroll, rely on
 * that float alone to let time pass. Run drives Steps, which checks item hotkeys, concentration,
 * charm targets, party range, realm data and the generator, then builds, enters, leaves and
 * removes a test realm. RunTour drives TourSteps, which builds, opens and photographs every entry
 * of TourList. Checks go through E, which throws with a message, and admin commands go through
 * Fef, which logs and returns their output. Several locals are written by one step's lambda and
 * read by a later one, so the steps must keep their order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// v129 checks: item hotkeys, concentration, charm spells, the party window, and realms: generated, built, lit and livened.
    /// Includes a head-to-head of the generator against the web page ('realmgen.js'), a roll of every site in every biome
    /// with a check that every named building actually lands, and a check that the prefab and environment names the data
    /// uses all exist in this game.
    /// </summary>
    public static class FefSelfTest129
    {
        /// <summary>
        /// Every check is a single call: a false condition throws an Exception carrying the
        /// message, so the first failed check ends the current step's action.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Wraps the Steps iterator as an IEnumerator so a coroutine runner can drive it; each
        /// object yielded is whatever Step returned for that step.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Forwards each value unchanged, so the caller sees one yield per Step call in Steps.
            foreach (var x in Steps(player, Step, Log)) yield return x;
        }
        /// <summary>
        /// Runs one admin command line through FefAdmin.RunForTest and returns its trimmed output
        /// for Contains checks, logging the command with a "  &gt; fef " prefix.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            var o = FefAdmin.RunForTest(line).Trim();
            // Indents every output line by four spaces so multi-line command output stays grouped
            // under its command in the log.
            Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
            return o;
        }
        /// <summary>
        /// Parses a comma-separated lock string into a dictionary, e.g. "biome=feywild,time=dusk"
        /// gives {biome: feywild, time: dusk}. An empty string gives an empty dictionary because
        /// empty entries are dropped.
        /// </summary>
        static Dictionary<string, string> Locks(string s)
        {
            var d = new Dictionary<string, string>();
            // A repeated key keeps its last value. An entry with no '=' makes p[1] throw, and
            // anything after a second '=' is dropped.
            foreach (var kv in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) { var p = kv.Split('='); d[p[0]] = p[1]; }
            return d;
        }

        static readonly string[][] Fixtures = new[]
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
                    "Raiders took the Runed Hearthstone and three prisoners. The grave keeper will pay double for the prisoners." }
        };

        /// <summary>A tour of one place of each kind.</summary>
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

        /// <summary>Villages, towns, castles, ruins, camps and taverns, one of each site.</summary>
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
        /// Picks Tour2 entries 8, 22, 6 and 1, which are forgetown, ashtavern, market and farming.
        /// It must stay declared after Tour2, because static fields initialise in order and Tour2
        /// would still be null above it.
        /// </summary>
        public static readonly string[] Tour3 = new[] { Tour2[8], Tour2[22], Tour2[6], Tour2[1] };

        /// <summary>What to walk: Tour, Tour2, Tour3, Fix139 or another list.</summary>
        public static string[] TourList = Tour;

        /// <summary>
        /// Entries starting with '!' are directives that TourSteps handles instead of building a
        /// realm. "!strolls" follows the capital entry, so the stroll check runs after the capital
        /// realm has just been opened.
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

        /// <summary>Random realm names for a tour: 'rs ', a word and a number.</summary>
        public static string[] Sample(int n)
        {
            // There are 24 words. Each name picks one of them and adds a three-digit number.
            var words = new[] { "ash", "barrow", "cinder", "dusk", "elder", "fen", "gale", "hollow", "iron", "jade", "kettle", "lark",
                                "moss", "night", "oak", "pike", "quill", "rune", "salt", "thorn", "umber", "vale", "wolf", "yew" };
            var list = new List<string>();
            // Seeding from the tick count gives different names on each run, so repeated tours
            // rarely reuse a realm name.
            var rnd = new System.Random(Environment.TickCount);
            // rnd.Next(100, 999) yields 100 to 998, so an entry looks like "rs moss417|". The
            // trailing '|' gives TourSteps an empty lock part, and the realm is built with no
            // locks.
            for (int i = 0; i < n; i++) list.Add("rs " + words[rnd.Next(words.Length)] + rnd.Next(100, 999) + "|");
            return list.ToArray();
        }

        /// <summary>Builds, opens and photographs each realm in TourList, then goes home.</summary>
        public static IEnumerator RunTour(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Forwards each value from TourSteps, one per Step call.
            foreach (var x in TourSteps(player, Step, Log)) yield return x;
        }

        /// <summary>
        /// Yields one cleanup step, then three steps per realm entry (build, open, shot) or the
        /// step set of a directive, and finally a step that leaves the realm.
        /// </summary>
        static IEnumerable<object> TourSteps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            yield return Step("tour: clean up", () =>
            {
                // Iterates a ToList copy of Records, so removing realms inside the loop does not
                // touch the collection being walked. The prefixes "tour", "pol " and "rs " cover
                // every name used by Tour, Tour2, Tour3, Fix139 and Sample, which clears leftovers
                // from earlier tours.
                foreach (var r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("tour") || r.Seed.StartsWith("pol ") || r.Seed.StartsWith("rs ")) Fef("realm remove " + r.Key, Log);
            }, 1f);
            foreach (var t in TourList)
            {
                // The FefStroll counters are cumulative statics. The baselines are read when the
                // iterator reaches this branch, before the waiting step, so the differences logged
                // afterwards count only this 45-second window.
                if (t.StartsWith("!strolls"))
                {
                    // Everybody assigned a home steps out and walks for forty-five seconds.
                    float moved0 = FefStroll.Moved; int plans0 = FefStroll.Plans, fb0 = FefStroll.Fallbacks;
                    // The action is empty and only the 45-second float is passed, so this step
                    // only waits.
                    yield return Step("tour strolls: townsfolk walking for 45 s", () => { }, 45f);
                    yield return Step("tour strolls: they walked planned routes", () =>
                    {
                        Log("    in 45 s: " + (FefStroll.Plans - plans0) + " routes planned, " + (FefStroll.Fallbacks - fb0) + " without a route, " + (FefStroll.Moved - moved0).ToString("0.0") + " m walked");
                        // At least one route must have been planned in the window. Routes that
                        // fell back are logged but do not fail the check.
                        E(FefStroll.Plans - plans0 > 0, "no stroll was planned");
                        // The threshold is over 3 m in total across all walkers, not per walker.
                        E(FefStroll.Moved - moved0 > 3f, "nobody walked");
                    }, 0.1f);
                    continue;
                }
                // "!rm a,b" removes realms whose seed is exactly "pol a" or "pol b", so it only
                // matches names built from Tour2-style entries.
                if (t.StartsWith("!rm "))
                {
                    var names = t.Substring(4).Split(',');
                    yield return Step("tour remove " + t.Substring(4), () =>
                    {
                        foreach (var r in FefRealm.Records.ToList()) if (names.Any(n => r.Seed == "pol " + n)) Fef("realm remove " + r.Key, Log);
                    }, 1f);
                    continue;
                }
                // p[0] is the realm name, such as "tour castle", and p[1] is the space-separated
                // lock list, which the build command receives verbatim.
                var p = t.Split('|');
                // The build command takes the name with its space, but open and info below take it
                // with spaces turned into underscores, e.g. "tour_castle".
                yield return Step("tour build " + p[0], () => Fef("realm build " + p[0] + " " + p[1] + " level=5", Log), 1f);
                // Opening uses the longest float in the tour, 11, before the next step photographs
                // the player's surroundings.
                yield return Step("tour open " + p[0], () => Fef("realm open " + p[0].Replace(' ', '_'), Log), 11f);
                yield return Step("tour shot " + p[0], () =>
                {
                    // The shot command must report "Saved". Otherwise the step fails with "no
                    // pictures".
                    E(Fef("realm shot", Log).Contains("Saved"), "no pictures");
                    Fef("realm info " + p[0].Replace(' ', '_'), Log);
                    Log("    strolls so far: " + FefStroll.Plans + " routes planned, " + FefStroll.Fallbacks + " without a route, " + FefStroll.Moved.ToString("0") + " m walked");
                    // Looks up the realm by the player's position rather than by name. If the
                    // player is not inside any realm, br is null and the diagnostics below are
                    // skipped.
                    var br = FefRealm.InstanceAt(player.transform.position);
                    if (br != null) Log("    key " + br.Key + " anchor " + br.Anchor.ToString("0") + (FefRealmBuild.OddRegion(br.Anchor.x, br.Anchor.z, 0f) ? " (Deep North / Ashlands look!)" : ""));
                    if (br != null && br.Root != null)
                        foreach (var r in br.Root.GetComponentsInChildren<MeshRenderer>(true))
                        {
                            var b = r.bounds;
                            // Only renderers at least 60 units wide on x are logged, to list the
                            // large meshes such as ground or water planes. Their heights are
                            // reported relative to the realm anchor.
                            if (b.size.x < 60) continue;
                            var mf = r.GetComponent<MeshFilter>();
                            Log("    big: " + r.name + " mat " + (r.sharedMaterial != null ? r.sharedMaterial.name + "/" + r.sharedMaterial.shader.name : "-") + " y " + (b.min.y - br.Anchor.y).ToString("0.0") + ".." + (b.max.y - br.Anchor.y).ToString("0.0") + " size " + b.size.ToString("0") + " verts " + (mf != null && mf.sharedMesh != null ? mf.sharedMesh.vertexCount : 0) + " enabled " + r.enabled);
                        }
                }, 1f);
            }
            // Leaves the last opened realm so the tour ends where the player started.
            yield return Step("tour: go home", () => Fef("realm leave", Log), 11f);
        }

        /// <summary>
        /// Steps run in a fixed order. Later ones read inst, start and the spawned creatures set by
        /// earlier ones, and the realm steps assume realm data loads in the data-table step.
        /// </summary>
        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // v129 item hotbar keys are configurable rather than a prefix, and default off.
            yield return Step("v129 item hotbar keys are settings", () =>
            {
                // Enabled and the eight Keys entries are config entries that must be registered.
                // The keybind list must hold exactly eight "Item slot" bindings plus "End
                // concentration".
                E(FefItemHotkeys.Enabled != null, "no [Hotkeys] ItemSlotKeys");
                for (int i = 0; i < 8; i++) E(FefItemHotkeys.Keys[i] != null, "no [Hotkeys] ItemSlot" + (i + 1));
                E(FairyKeybinds.All.Count(b => b.Id.StartsWith("Item slot")) == 8, "item slots missing from the hotkeys list");
                E(FairyKeybinds.All.Any(b => b.Id == "End concentration"), "End concentration missing from the hotkeys list");
                // Keeps the user's setting so the finally block restores it even if a check
                // throws.
                var was = FefItemHotkeys.Enabled.Value;
                try
                {
                    // With the item keys off Jotunn's hotbar button is restored on the spot.
                    FefItemHotkeys.Enabled.Value = false;
                    // Label is 1-based while Keys is 0-based, which is why slot 1's label pairs
                    // with Keys[0] below.
                    E(FefItemHotkeys.Label(1) == "", "label should be blank with the item keys off");
                    E(!ZInput.GetButtonDown("Hotbar1"), "Hotbar1 still fires with the item keys off");
                }
                finally { FefItemHotkeys.Enabled.Value = was; }
                Log("  item slot 1 key: " + FairyKeybinds.Describe(FefItemHotkeys.Keys[0]) + ", label '" + FefItemHotkeys.Label(1) + "'");
            }, 0.2f);

            // v129 ending a concentration spell on purpose works: casting the same spell twice and the keybind both end it.
            yield return Step("v129 ending concentration on purpose", () =>
            {
                // The player must carry a FairyTraits component, since every spell call below goes
                // through it.
                var ft = player.GetComponent<FairyTraits>();
                E(ft != null, "no FairyTraits");
                // An armoured wildshape or a live combat must not block the debug cast.
                if (FefCombat.Active) Log("  " + FefAdmin.RunForTest("combat end").Trim());
                // Clears the local turn budget and any running concentration so the first cast
                // starts from a known state.
                FefTurnBudget.Local = null;
                ft.EndConcentration(false);
                // Resets the last-blocked diagnostics, so the long failure message on the next
                // check reports only what blocked this cast.
                FefDownedLock.LastBlocked = null; FefTurnBudget.LastBlocked = null;
                ft.DebugCast(FairyAbility.Bless);
                E(ft.Concentrating == FairyAbility.Bless, "not concentrating on Bless after casting it (" + ft.Concentrating + ") downedLock=" + FefDownedLock.LastBlocked + " budget=" + FefTurnBudget.LastBlocked + " budgetLocal=" + (FefTurnBudget.Local != null) + " heldLocal=" + FefFreeze.LocalHeld + " armour=" + FefArmorRules.Untrained(player) + " wildshape=" + FairyTraits.WildShapeBlocksCasting(player) + " blessActive=" + ft.IsConcentrationSpellActive(FairyAbility.Bless) + " spent=" + ft.LastCastSpent + " combat=" + FefCombat.Active);
                // Casting the spell already being concentrated on must end concentration rather
                // than refresh it.
                ft.CastAbilityDirect(FairyAbility.Bless);
                E(ft.Concentrating == null, "recasting Bless didn't end it (" + ft.Concentrating + ")");
                // Recasting ended Bless; cast it again for the key.
                ft.DebugCast(FairyAbility.Bless);
                // The end-concentration keybind path must also leave Concentrating null.
                ft.EndConcentrationByChoice();
                E(ft.Concentrating == null, "the end-concentration key didn't end it");
            }, 0.5f);
            // v129 Charm Person and Animal Friendship are enchantment of a humanoid and a beast.
            GameObject boar = null, grey = null, tame = null;
            yield return Step("v129 charm spells: spawn a boar, a greydwarf and a tame wolf", () =>
            {
                // The spawn point is 25 m ahead of the player and 1 m up. The greydwarf and wolf
                // sit 4 m along the world x axis either side of the boar, not relative to the
                // player's facing.
                var at = player.transform.position + player.transform.forward * 25f + Vector3.up;
                UnityEngine.GameObject Spawn(string n, Vector3 o)
                {
                    var pfb = ZNetScene.instance.GetPrefab(n);
                    // Returns null when the prefab name is unknown, which the check below turns
                    // into a failure.
                    return pfb != null ? Object.Instantiate(pfb, at + o, Quaternion.identity) : null;
                }
                boar = Spawn("Boar", Vector3.zero); grey = Spawn("Greydwarf", Vector3.right * 4); tame = Spawn("Wolf", Vector3.left * 4);
                E(boar != null && grey != null && tame != null, "couldn't spawn the test creatures");
                // Tames the wolf only if it has a Tameable component. Otherwise the call is
                // skipped through the null-conditional.
                tame.GetComponent<Tameable>()?.Tame();
            }, 1.5f);
            yield return Step("v129 charm spells only take the right creatures", () =>
            {
                try
                {
                    var cb = boar.GetComponent<Character>(); var cg = grey.GetComponent<Character>(); var ct = tame.GetComponent<Character>();
                    E(FairyTraits.Charmable(cb, CreatureType.Beast), "a boar should be charmable as a beast");
                    E(!FairyTraits.Charmable(cb, CreatureType.Humanoid), "Charm Person must not take a boar");
                    E(!FairyTraits.Charmable(cg, CreatureType.Beast), "Animal Friendship / Speak with Animals must not take a greydwarf");
                    // The check passes if the wolf is either not charmable or not tamed, so it
                    // fails only for a wolf that is both tamed and charmable.
                    E(!FairyTraits.Charmable(ct, CreatureType.Beast) || !ct.IsTamed(), "a tame wolf must not be charmable");
                    // A null creature type is passed for the player, so players must be refused
                    // regardless of type.
                    E(!FairyTraits.Charmable(player, null), "players must not be charmable");
                    Log("  boar beast=" + FairyTraits.Charmable(cb, CreatureType.Beast) + " greydwarf type=" + FefCreatures.Of(cg)?.Type + " wolf tamed=" + ct.IsTamed());
                }
                finally { foreach (var c in new[] { boar, grey, tame }) if (c != null) { var z = c.GetComponent<ZNetView>(); if (z != null && z.IsValid()) z.Destroy(); else Object.Destroy(c); } }
            }, 0.5f);
            // v129 the party window follows simulation distance: it reaches three times as far.
            yield return Step("v129 party window reaches three times as far", () =>
            {
                // The near simulation distance defaults to 2 and keeps that value if reading the
                // synced distance throws.
                var range = FefPartyFar.Range();
                float near = 2f;
                try { if (ZNet.instance != null) near = ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance; } catch { }
                // With a positive MaxDistance config, the range must reach it within 0.5 m.
                // Otherwise it must cover three times (near + 0.5) 64 m zones and be at least 288
                // m. For example, near = 2 needs 3 × 2.5 × 64 = 480 m, and near at or below 1
                // needs 3 × 1.5 × 64 = 288 m.
                E((FefPartyWindow.MaxDistance != null && FefPartyWindow.MaxDistance.Value > 0f) ? range >= FefPartyWindow.MaxDistance.Value - 0.5f : range >= 3f * (Mathf.Max(1f, near) + 0.5f) * 64f - 0.5f && range >= 288f,
                    "party range too short: " + range + " (near simulation distance " + near + ")");
                // Ticks the far-party tracker once before counting cards, so the logged card count
                // reflects the current range.
                FefPartyFar.Tick(player);
                var cards = FefPartyWindow.Cards(player);
                Log("  party card range " + Mathf.RoundToInt(range) + " m, cards now " + cards.Count);
            }, 0.2f);

            yield return Step("v129 realm data: every table has 10+ entries", () =>
            {
                // Ensure loads the realm tables and returns false on failure. Every later realm
                // step reads FefRealmData, so this step has to pass first.
                E(FefRealmData.Ensure(), "data didn't load: " + FefRealmData.LoadError);
                var counts = new Dictionary<string, int>
                {
                    { "biomes", FefRealmData.Biomes.Count }, { "times", FefRealmData.Times.Count },
                    { "weather", FefRealmData.Weather.Count }, { "ambiance", FefRealmData.Ambiance.Count },
                    { "hooks", FefRealmData.Hooks.Count }, { "landmarks", FefRealmData.Landmarks.Length },
                    { "factions", FefRealmData.Factions.Count }, { "complications", FefRealmData.Complications.Length },
                };
                // Sites are counted per kind, so each kind needs ten sites of its own, not ten
                // overall.
                foreach (var k in FefRealmData.Kinds) counts["sites:" + k.Id] = FefRealmData.Sites.Count(s => s.Kind == k.Id);
                var tg = FefRealmData.TavernGen; E(tg != null, "no tavern tables");
                counts["tavern drinks"] = tg.Drinks.Count; counts["tavern food"] = tg.Food.Count; counts["tavern games"] = tg.Games.Count;
                counts["tavern keepers"] = tg.Keepers.Length; counts["tavern patrons"] = tg.Patrons.Length; counts["tavern rumours"] = tg.Rumors.Count;
                counts["tavern events"] = tg.Events.Length; counts["tavern trouble"] = tg.Trouble.Length; counts["tavern features"] = tg.Features.Length;
                Log("  " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value)));
                // Lists every table under ten entries at once, so a single failure reports all
                // short tables.
                var few = counts.Where(kv => kv.Value < 10).Select(kv => kv.Key).ToList();
                E(few.Count == 0, "fewer than 10: " + string.Join(", ", few));
            }, 0.1f);

            yield return Step("v129 realm generator matches the web page (realmgen.js)", () =>
            {
                foreach (var f in Fixtures)
                {
                    // Each fixture row is generated from its seed, its parsed locks and its level,
                    // e.g. "starwell-1002" with biome feywild, time dusk and level 12.
                    var r = FefRealmGen.Generate(f[0], Locks(f[1]), int.Parse(f[2]));
                    var got = string.Join(" | ", new object[] { r.Name, r.Site.Id, r.Biome.Id, r.Time.Id, r.Weather.Id, r.Amb.Id, r.Landmark, r.Npcs[0].Name, r.Layout.Structs.Count, r.Layout.Walls.Count, r.Veg.Count, r.Story.Hook });
                    // Skip(3) drops seed, locks and level, leaving the twelve expected values in
                    // the same order as got.
                    var want = string.Join(" | ", f.Skip(3));
                    Log("  " + f[0] + ": " + r.Name + " (" + r.Site.Name + ", " + r.Biome.Name + ")" + (got == want ? "" : "\n    got  " + got + "\n    want " + want));
                    // Names, ids, landmark, first NPC and hook must match exactly. Wall and
                    // vegetation counts are only shown in the got/want log line, never asserted.
                    E(r.Name == f[3] && r.Site.Id == f[4] && r.Biome.Id == f[5] && r.Time.Id == f[6] && r.Weather.Id == f[7] && r.Amb.Id == f[8] && r.Landmark == f[9] && r.Npcs[0].Name == f[10] && r.Story.Hook == f[14], f[0] + " differs from realmgen.js");
                    // The structure count may differ from the fixture by one, e.g. 17 expected
                    // accepts 16 to 18.
                    E(Math.Abs(r.Layout.Structs.Count - int.Parse(f[11])) <= 1, f[0] + ": structures " + r.Layout.Structs.Count + " vs " + f[11]);
                }
            }, 0.1f);

            yield return Step("v129 every variant in every biome rolls and places its buildings", () =>
            {
                int rolls = 0;
                var lost = new List<string>();
                foreach (var site in FefRealmData.Sites)
                    foreach (var biome in FefRealmData.Biomes)
                    {
                        // Rolls every site in every biome with both locked. The level cycles 1 to
                        // 20 through 1 + rolls % 20, so roll 0 uses level 1, roll 19 uses level 20
                        // and roll 20 returns to level 1.
                        var r = FefRealmGen.Generate("st-" + site.Id + "-" + biome.Id, new Dictionary<string, string> { { "site", site.Id }, { "biome", biome.Id } }, 1 + rolls % 20);
                        rolls++;
                        // A structure counts as a placed named building when its Key is above
                        // zero. A roll loses buildings when fewer are placed than r.Keys names.
                        var placed = r.Layout.Structs.Count(x => x.Key > 0);
                        if (placed < r.Keys.Count) lost.Add(site.Id + "/" + biome.Id + " " + placed + "/" + r.Keys.Count);
                    }
                // Only the first ten losses are listed, but the failure reports the full count.
                Log("  " + rolls + " rolls" + (lost.Count > 0 ? "; missing buildings: " + string.Join(", ", lost.Take(10)) : ""));
                E(lost.Count == 0, lost.Count + " rolls lost named buildings");
            }, 0.1f);

            yield return Step("v129 prefab and environment names", () =>
            {
                // The set ignores case, so names differing only in case are checked once, using
                // the spelling added first.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var bi in FefRealmData.Biomes)
                    foreach (var n in bi.Trees.Concat(bi.Rocks).Concat(bi.Pick)) names.Add(n);
                foreach (var kit in FefRealmData.Kits.Values)
                    foreach (var n in new[] { kit.Wall, kit.Floor, kit.Roof, kit.Ridge, kit.Door, kit.Pole, kit.Beam, kit.Stair, kit.Fence, kit.Palisade, kit.Gate }) names.Add(n);
                foreach (var n in FefRealmData.PropPrefabs.Values) names.Add(n);
                // Adds the fixed pieces, props and traders that the builder is checked against
                // alongside the data-driven names.
                foreach (var n in new[] { "stone_wall_2x1", "stone_wall_4x2", "stone_wall_1x1", "stone_floor_2x2", "stone_pillar", "stone_arch", "stone_stair",
                                          "piece_table", "piece_table_oak", "piece_bench01", "hearth", "fire_pit", "barrell", "piece_walltorch", "Cart", "Karve",
                                          "VikingShip", "Haldor", "Hildir", "BogWitch", "portal_wood", "sign", "piece_chest_wood", "Oak1", "Rock_3" }) names.Add(n);
                var missing = names.Where(x => ZNetScene.instance.GetPrefab(x) == null).OrderBy(x => x).ToList();
                Log("  " + (names.Count - missing.Count) + "/" + names.Count + " prefabs found" + (missing.Count > 0 ? "; missing: " + string.Join(", ", missing) : ""));
                // Only when something is missing does it log, for each hint word, up to 60 prefab
                // names containing it, to help pick replacement names.
                if (missing.Count > 0)
                    foreach (var word in new[] { "chest", "barrel", "grausten", "offer", "grave", "ashland", "swamp", "root", "tree", "rock", "crypt", "banner", "table", "torch", "bench", "pillar", "throne", "sign" })
                        Log("  prefabs with \"" + word + "\": " + string.Join(", ", ZNetScene.instance.m_prefabs.Where(g => g != null && g.name.ToLowerInvariant().Contains(word)).Select(g => g.name).OrderBy(x => x).Take(60)));
                // Environment names are compared without regard to case against EnvMan's list.
                var envNames = new HashSet<string>(EnvMan.instance.m_environments.Select(env => env.m_name), StringComparer.OrdinalIgnoreCase);
                // Takes the environments named by weather entries and by biomes, each counted
                // once.
                var wanted = FefRealmData.Weather.Select(we => we.Env).Concat(FefRealmData.Biomes.Select(x => x.Env)).Distinct().ToList();
                var absent = wanted.Where(x => !envNames.Contains(x)).ToList();
                Log("  environments: " + (wanted.Count - absent.Count) + "/" + wanted.Count + " found" + (absent.Count > 0 ? "; missing: " + string.Join(", ", absent) + " (have: " + string.Join(", ", envNames.OrderBy(x => x)) + ")" : ""));
                // A quarter of the prefab names may be missing, e.g. 25 of 100 passes and 26
                // fails. Environments allow up to a third.
                E(missing.Count * 4 <= names.Count, "more than a quarter of the prefab names are missing");
                E(absent.Count * 3 <= wanted.Count, "more than a third of the environment names are missing");
            }, 0.1f);

            yield return Step("v129 roll", () =>
            {
                // This matches the first fixture row (wolfsong at level 5 gives Durul Abbey), so
                // changing that row or the generator affects both checks.
                var o = Fef("realm roll wolfsong level=5", Log);
                E(o.Contains("Durul Abbey") && o.Contains("Hook:"), "roll didn't print the place");
                o = Fef("tavern roll ale-1", Log);
                E(o.Contains("Drinks:") && o.Contains("Keeper:"), "tavern roll didn't print the menu");
                // An unknown biome lock must be refused with a "no biome called" message.
                o = Fef("realm roll x biome=nowhere", Log);
                E(o.Contains("no biome called"), "bad lock not refused");
            }, 0.1f);
            yield return Step("v129 start outside", () =>
            {
                // Leaves any realm the player is in, so the build and open steps below start from
                // the real world.
                if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
            }, 1f);
            // The wait is computed when the iterator reaches this statement, not inside a lambda:
            // 12 if the player is still inside a realm, 0.1 otherwise.
            yield return Step("v129 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);
            yield return Step("v129 build", () =>
            {
                // Removes "selftest" realms left by an earlier run, so the name below resolves to
                // the freshly built realm.
                foreach (var r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("selftest")) Fef("realm remove " + r.Key, Log);
                E(Fef("realm build selftest village kind=village biome=meadows time=noon weather=clear level=3", Log).Contains("Built realm"), "build failed");
            }, 2f);

            // inst is set in the ground step and read by every later realm check. start is reset
            // just before teleporting so the return check measures from that spot.
            FefRealmBuild.Instance inst = null;
            var start = player.transform.position;
            yield return Step("v129 realm has ground", () =>
            {
                // Resolve takes the spaced name and returns a record whose key Find uses to reach
                // the built instance.
                var rec = FefRealm.Resolve("selftest village");
                E(rec != null, "the new realm isn't in the list");
                inst = FefRealm.Find(rec.Key);
                E(inst != null && inst.Root != null, "no shell built");
                RaycastHit hit;
                // Casts 30 m down from 5 m above the entry on the static_solid layer, so there
                // must be collidable ground within 25 m below the entry.
                E(Physics.Raycast(inst.Entry + Vector3.up * 5f, Vector3.down, out hit, 30f, LayerMask.GetMask("static_solid")), "no ground under the entry");
                Log("  ground at entry: " + (hit.point.y - inst.Anchor.y).ToString("0.00") + " m (anchor " + inst.Anchor + ")");
                E(Fef("realm list", Log).Contains("selftest village"), "list doesn't show it");
                // Times BuildDetails with real time and requires over 200 transforms under
                // Details, counting inactive ones.
                var t0 = Time.realtimeSinceStartup;
                FefRealmBuild.BuildDetails(inst);
                var built = inst.Details != null ? inst.Details.GetComponentsInChildren<Transform>(true).Length : 0;
                Log("  details: " + built + " transforms (" + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms); templates " + FefRealmBuild.TemplateCount + "; ground shader " + FefRealmBuild.GroundShaderName);
                E(built > 200, "almost nothing was built");
                E(FefRealmBuild.GroundShaderName == "Standard", "ground isn't using the Standard shader: " + FefRealmBuild.GroundShaderName);
            }, 0.5f);
            yield return Step("v129 open (teleport in)", () =>
            {
                start = player.transform.position;
                Fef("realm open selftest_village", Log);
            }, 12f);
            yield return Step("v129 inside: weather, time, ground", () =>
            {
                var here = FefRealm.InstanceAt(player.transform.position);
                // ReferenceEquals requires the realm the player stands in to be the same instance
                // found in the ground step, not just one with the same name.
                E(here != null && ReferenceEquals(here, inst), "not inside the realm after opening it (at " + player.transform.position + ")");
                var env = FefSeason.EnvOf(inst.Realm);
                // The forced environment must equal the one FefSeason derives for this realm's
                // rolled data.
                E(FefRealmRunner.ForcedEnv == env, "weather not forced: " + FefRealmRunner.ForcedEnv + " (wanted " + env + ")");
                // The realm was built with time=noon, which must show as debug time of day at 0.5
                // within 0.01.
                E(EnvMan.instance.m_debugTimeOfDay && Mathf.Abs(EnvMan.instance.m_debugTime - 0.5f) < 0.01f, "time of day not set to noon");
                // The player may stand at most 5 m below the anchor before counting as fallen
                // through.
                E(player.transform.position.y > inst.Anchor.y - 5f, "fell below the realm");
                Log("  " + Fef("realm here", Log));
                Fef("realm shot", Log);
            }, 1f);
            yield return Step("v129 sea-level realms sit on open water", () =>
            {
                // Builds a port, which is expected to roll an edge anchor so the loop below has at
                // least one sea-level realm to check.
                E(Fef("realm build selftest harbour site=port level=3", Log).Contains("Built realm"), "port build failed");
                int checkedSea = 0;
                foreach (var rec in FefRealm.Records.ToList())
                {
                    // Regenerates each record and checks every edge-anchored realm that exists,
                    // not only the harbour.
                    var r = FefRealm.Gen(rec);
                    if (r.AnchorMode != "edge") continue;
                    checkedSea++;
                    if (!FefRealm.OpenSea(rec.Slot, r))
                    {
                        // The anchor and world height are computed only to explain the failure.
                        // The E(false) call always throws here.
                        var a = FefRealmBuild.AnchorFor(rec.Slot, "edge");
                        var wg = WorldGenerator.instance;
                        E(false, r.Name + " (slot " + rec.Slot + ") overlaps real land; anchor " + a.x.ToString("0") + "," + a.z.ToString("0") + " height " + wg.GetHeight(a.x, a.z).ToString("0.0") + ", seed " + WorldGenerator.instance.GetType().Name + " world " + (ZNet.World != null ? ZNet.World.m_name + "/" + ZNet.World.m_seedName : "?"));
                    }
                }
                Log("  sea-level realms checked: " + checkedSea);
                // Removes the harbour by its underscored name, leaving the village for the
                // following steps.
                Fef("realm remove selftest_harbour", Log);
            }, 1f);
            yield return Step("v129 the villagers talk (barks)", () =>
            {
                // Villagers are matched to this realm by reference on the Realm object, so NPCs
                // from other realms are ignored.
                var npcs = Object.FindObjectsOfType<FefRealmNpc>().Where(n => ReferenceEquals(n.Realm, inst.Realm)).ToList();
                E(npcs.Count > 0, "no villagers in the realm");
                int lines = 0;
                // Barks up to four villagers six times each, logging only the first non-empty line
                // per villager.
                foreach (var npc in npcs.Take(4))
                    for (int i = 0; i < 6; i++)
                    {
                        var line = npc.Bark();
                        if (!string.IsNullOrEmpty(line))
                        {
                            lines++;
                            if (i == 0) Log("  " + npc.Npc.Name + ": " + line);
                        }
                    }
                // Requires on average four non-empty lines per villager tried, e.g. 4 villagers
                // need 16 of 24 barks.
                E(lines >= npcs.Take(4).Count() * 4, "too few bark lines: " + lines);
            }, 0.5f);
            yield return Step("v129 encounter", () =>
            {
                var o = Fef("realm encounter 1", Log);
                // Either a spawned fight or a social encounter passes. Despawning afterwards
                // clears what was spawned.
                E(o.Contains("Spawned") || o.Contains("social"), "encounter didn't spawn");
                Fef("despawn", Log);
            }, 2f);
            yield return Step("v129 tavern build + menu", () =>
            {
                E(Fef("tavern build selftest tavern biome=blackforest level=3", Log).Contains("Built realm"), "tavern build failed");
                var menu = Fef("tavern menu selftest tavern", Log);
                // Info takes the underscored name, "selftest_tavern", and must list rumours.
                E(Fef("realm info selftest_tavern", Log).Contains("Rumours"), "info (one-word realm name) failed");
                E(menu.Contains("Drinks:"), "no menu");
            }, 2f);
            yield return Step("v129 leave", () => Fef("realm leave", Log), 12f);
            // Back home, the player must be within 30 m of where they stood before opening, with
            // forced weather and debug time both released.
            yield return Step("v129 back home, weather released", () =>
            {
                E(FefRealm.InstanceAt(player.transform.position) == null, "still inside the realm");
                E(Vector3.Distance(player.transform.position, start) < 30f, "didn't come back to where we started: " + player.transform.position + " vs " + start);
                E(FefRealmRunner.ForcedEnv == null && !EnvMan.instance.m_debugTimeOfDay, "weather/time still forced outside the realm");
            }, 0.5f);
            yield return Step("v129 remove", () =>
            {
                foreach (var r in FefRealm.Records.ToList())
                    if (r.Seed.StartsWith("selftest")) Fef("realm remove " + r.Key, Log);
                // Confirms that no record with a "selftest" seed survives the removals.
                E(!FefRealm.Records.Any(r => r.Seed.StartsWith("selftest")), "remove left records behind");
            }, 1f);
            yield return Step("v129 encounter tables: Deep North, epic bosses, 8 per biome by CR", () =>
            {
                foreach (var bi in FefRealmData.Biomes)
                {
                    // Each biome lists at most eight creatures in non-decreasing CR, so equal CRs
                    // next to each other pass.
                    E(bi.Creatures.Count <= 8, bi.Id + " has " + bi.Creatures.Count + " creatures");
                    for (int j = 1; j < bi.Creatures.Count; j++)
                        E(bi.Creatures[j].Cr >= bi.Creatures[j - 1].Cr, bi.Id + " isn't ordered by CR at " + bi.Creatures[j].Name);
                }
                var north = FefRealmData.Biomes.First(x => x.Id == "deepnorth");
                Log("  deepnorth: " + string.Join(", ", north.Creatures.Select(c => c.Name + " " + c.Cr + " (" + c.Id + ")")));
                foreach (var id in new[] { "Moose", "Elaking", "TrollFrost", "JotunWitch", "JotunWarrior", "JotunWarriorDualWield" })
                {
                    E(north.Creatures.Any(c => c.Id == id), "deepnorth lacks " + id);
                    // Each required Deep North creature must also resolve to a prefab in the
                    // running game.
                    E(FefDm.CreaturePrefab(id) != null, id + " isn't a prefab in this game");
                }
                E(FefRealmData.Biomes.First(x => x.Id == "isles").Creatures.Any(c => c.Id == "Kraken"), "no Kraken in the isles");
                E(FefRealmData.Biomes.First(x => x.Id == "water").Creatures.Any(c => c.Id == "Kraken"), "no Kraken on the Plane of Water");
                E(FefRealmData.Biomes.First(x => x.Id == "ashlands").Creatures.Any(c => c.Id == "PurpleWorm"), "no Purple Worm in the Ashlands");
                E(FefRealmData.Biomes.All(x => x.Creatures.All(c => c.Id != "Tarrasque")), "the Tarrasque is on an encounter table");
                E(FefRealmGen.SeaCreature("Kraken") && FefRealmGen.SeaCreature("PurpleWorm") && !FefRealmGen.SeaCreature("JotunWarrior"), "the swimmers aren't known as swimmers");
                // Checks the XP table at CR 16, 23 and 30: 15000, 50000 and 155000.
                E(FefRealmGen.Xp(16d) == 15000 && FefRealmGen.Xp(23d) == 50000 && FefRealmGen.Xp(30d) == 155000, "XP for CR 16-30 missing");
                int land = 0, sea = 0;
                // Makes 3 biomes × 25 seeds × 2 levels = 150 rolls.
                foreach (var biome in new[] { "ashlands", "isles", "water" })
                    for (int i = 0; i < 25; i++)
                        foreach (var level in new[] { 1, 20 })
                        {
                            var r = FefRealmGen.Generate("selftest-swim-" + biome + "-" + i, new Dictionary<string, string> { { "biome", biome } }, level);
                            // Swimmers are non-social encounters whose creature SeaCreature
                            // accepts.
                            var swimmers = r.Encounters.Where(e => !e.Social && FefRealmGen.SeaCreature(e.Id)).ToList();
                            if (r.AnchorMode == "edge") sea++; else land++;
                            // A swimmer may only appear in an edge-anchored realm. Each swimmer
                            // encounter must hold exactly one creature.
                            E(r.AnchorMode == "edge" || swimmers.Count == 0, r.Name + " (" + biome + ", " + r.AnchorMode + ") rolled " + string.Join(", ", swimmers.Select(e => e.Creature)) + " on dry ground");
                            E(swimmers.All(e => e.Count == 1), r.Name + " rolled " + string.Join(", ", swimmers.Select(e => e.Count + " x " + e.Creature)));
                        }
                Log("  " + land + " land and " + sea + " sea realms rolled; no swimmer on land, none in a group");
                // At least one land realm must have rolled, or the no-swimmer-on-land rule,
                // including the Purple Worm in the Ashlands, was never exercised.
                E(land > 0, "no land realm rolled to check the Purple Worm against");
            }, 0.2f);
        }
    }
}
