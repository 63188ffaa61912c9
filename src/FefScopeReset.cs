/*
 * Resets the test character between selftest scope runs and puts it back to a baseline taken once
 * per round. Snapshot stores the baseline in the shared s_snap. Before runs the Reset coroutine
 * unless the scope keeps state, and After retakes the baseline following such a scope. Reset runs
 * guarded steps on the character, then on nearby world content, waits for the player to settle on
 * the ground, and writes its summary to LastLine. DeepClean is a shorter pass meant to run before
 * the snapshot. SetRound fixes RoundProtected for the whole round, and that flag gates every
 * force-delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Resets the test character between scope runs in one session: end temporary effects
    // and spells, clear exhaustion, reset hit points and resources, remove test items
    // from the inventory and the ground, and remove new nearby companions/hirelings and
    // tamed animals. A snapshot is taken when the round starts, and the character's
    // identity (race/class/subclass/feats/customisation) is put back to exactly its state
    // then. Every step is guarded: a failed step must not stop the rest.
    public static class FefScopeReset
    {
        /// <summary>
        /// Radius, in world units, for removing creatures and test items on the ground. Both checks
        /// skip anything farther than this from the player.
        /// </summary>
        public const float CreatureRadius = 90f;
        /// <summary>
        /// Cap in real seconds on the settle loop at the end of Reset.
        /// </summary>
        public const float MaxSettle = 5f;
        /// <summary>
        /// Radius for ForceDelete. The comparison is strict, so an object exactly 150 units away is
        /// left alone.
        /// </summary>
        public const float ForceDeleteRadius = 150f;

        /// <summary>
        /// The round's baseline; null means none has been taken. Snapshot sets it to null when the
        /// player is not allowed. The restore and removal steps read it without a null check, so
        /// Reset takes a snapshot first when none exists.
        /// </summary>
        static Snap s_snap;

        // Scopes whose whole point is state that survives across scopes: skip the reset
        // before them and take a fresh snapshot after them.
        public static readonly HashSet<string> KeepStateScopes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "roundtrip139",
            "rtcheck",
        };
        /// <summary>
        /// True when the scope's base name is in KeepStateScopes, or when its registry entry has
        /// KeepState set. An empty or null base name gives false.
        /// </summary>
        public static bool KeepsState(string scope)
        {
            // All lookups use the form returned by FefScopes.Base, not the raw scope string.
            string s = FefScopes.Base(scope);
            if (string.IsNullOrEmpty(s)) return false;
            if (KeepStateScopes.Contains(s)) return true;
            FefScopes.Entry e = FefScopes.Get(s);
            return e != null && e.KeepState;
        }

        /// <summary>
        /// Count of inventory entries (not stack sizes) that the last Reset or DeepClean emptied.
        /// </summary>
        public static int LastItemsCleared;
        /// <summary>
        /// Objects removed by the first and second force-delete passes of the last Reset or
        /// DeepClean.
        /// </summary>
        public static int LastForce1;
        public static int LastForce2;
        /// <summary>
        /// Set only by Reset. The time includes the two-frame wait between the passes.
        /// </summary>
        public static float LastForceSeconds;

        // Scopes that need standing objects: the force-delete is skipped for them.
        // A scope matches by its base name, by one of these prefixes, or by its
        // registry entry's name or number.
        public static readonly string[] NoForceDeletePrefixes = new string[] { "maze", "flymaze", "realm", "nav" };

        /// <summary>
        /// Case-insensitive map from a scope name or number to a description. Only the keys are
        /// checked, through ContainsKey. The text explains why the scope needs its objects
        /// standing.
        /// </summary>
        public static readonly Dictionary<string, string> NoForceDelete = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "v151", "grand maze course (maze, megamaze, mazewalk)" },
            { "v152", "deep labyrinths (maze2)" },
            { "v153", "shifting labyrinths (maze3)" },
            { "v154", "labyrinth (maze4)" },
            { "v155", "labyrinth (flymaze)" },
            { "v157", "labyrinth (maze5)" },
            { "v173", "labyrinth (maze6)" },
            { "v227", "labyrinth (maze7)" },
            { "v276", "stacked labyrinths (maze8)" },
            { "v286", "walking labyrinths (maze9)" },
            { "v280", "stacked sky labyrinths (flymaze2)" },
            { "v287", "sky labyrinths (flymaze3)" },
            { "v296", "sky labyrinths (flymaze4)" },
            { "gauntlet", "the pathing gauntlet course: obstacles are trees, rocks, pieces" },
            { "v150", "the pathing gauntlet course" },
            { "paths", "companion pathing obstacle course (trees, rocks, pieces)" },
            { "paths140", "harder companion pathing course" },
            { "v145", "pathing obstacle course" },
            { "v149", "harder pathing course" },
            { "round139", "includes the pathing course (v145)" },
            { "round140", "includes the pathing courses (v149, gauntlet)" },
            { "ribbonnav", "ribbon navigation over placed pieces" },
            { "v129", "Realm Forge buildings" },
            { "v135", "realm memory, quest board" },
            { "v136", "campaign files: built places" },
            { "campaignfiles", "built campaign places (v136)" },
            { "v137", "realm hover text and shops (standing realm buildings)" },
            { "v163", "realm fixes: standing realm buildings" },
            { "v213", "a finished campaign's places come down (they must stand first)" },
            { "v214", "campaign2: sub-quest places" },
            { "campaign2", "sub-quest places" },
            { "v218", "campaign relics in realm places" },
            { "relics", "campaign relics in realm places" },
            { "v260", "Realm Forge chests" },
            { "theftmark", "Realm Forge chests" },
            { "v262", "realm audit: standing realm buildings" },
            { "v263", "realm template calibration" },
            { "dungeon", "the undercroft dungeon (rooms)" },
            { "v228", "the undercroft dungeon" },
            { "v235", "naval adventures: boats and docks" },
            { "planes", "planar realms (placed locations)" },
            { "v234", "planar realms" },
            { "siege", "siege warfare: walls and pieces" },
            { "v229", "siege: walls and pieces" },
            { "epic", "epic boss arena (boss stones/altars)" },
            { "v233", "epic bosses: arena" },
            { "chase2", "a chase over the terrain's trees and rocks" },
            { "v216", "chase over trees and rocks" },
            { "shrines", "Wayshrines/Druid Groves (location proxies, trees)" },
            { "v202", "shrines: location proxies" },
            { "work", "companions chop trees and mine rocks that stand there" },
            { "v142", "companion jobs on trees/rocks/pickables" },
            { "work2", "companions keep working: trees and rocks" },
            { "v174", "companion jobs: trees and rocks" },
            { "round160", "v175 vegetation the test checks" },
            { "v175", "vegetation (Beech, Bush) the test checks" },
            { "bestiaryb3", "the dryad scope looks at a tree" },
            { "v290", "bestiary B3: the tree the dryad uses" },
            { "deepnorth", "deep north biome features" },
            { "deepnorthdump", "deep north biome features" },
            { "hazards", "terrain hazards" },
            { "terrainreset", "terrain modifiers that must stay" },
            { "portal", "portal pieces / locations" },
            { "world151", "world features of the 1.5.1 round" },
            { "v170", "world features of the 1.5.1 round" },
        };

        /// <summary>
        /// Checks run in this order: exact key, prefix, then the registry entry's Name or Number.
        /// Prefix matching is ordinal and case-sensitive, while the dictionary ignores case. For
        /// example, "mazewalk" matches the "maze" prefix, and a scope whose entry Number is "v151"
        /// matches through the entry.
        /// </summary>
        public static bool SkipsForceDelete(string scope)
        {
            string s = FefScopes.Base(scope);
            if (string.IsNullOrEmpty(s)) return false;
            if (NoForceDelete.ContainsKey(s)) return true;
            foreach (string p in NoForceDeletePrefixes) if (s.StartsWith(p, StringComparison.Ordinal)) return true;
            FefScopes.Entry e = FefScopes.Get(s);
            return e != null && (e.Name != null && NoForceDelete.ContainsKey(e.Name) || e.Number != null && NoForceDelete.ContainsKey(e.Number));
        }

        // A round skips the force-delete when any of its scopes needs standing objects.
        public static void SetRound(IEnumerable<string> scopes)
        {
            // A null list gives false. The flag keeps its value until the next SetRound call.
            RoundProtected = scopes != null && scopes.Any(sc => SkipsForceDelete(sc));
        }
        /// <summary>
        /// DeepClean reads this flag alone, because it has no scope to test.
        /// </summary>
        public static bool RoundProtected;

        /// <summary>
        /// The retake happens only when a log callback is given, because Snapshot is called while
        /// the message is built. With a null log, the old baseline stays.
        /// </summary>
        public static void After(Player p, string scope, Action<string> log)
        {
            if (KeepsState(scope) && s_snap != null && log != null)
                log(Snapshot(p) + " (retaken after " + scope + ")");
        }

        // Resets before a scope, unless the scope keeps state across scopes.
        public static IEnumerator Before(Player p, string scope, Action<string> log)
        {
            // The log here is optional, unlike in After.
            if (KeepsState(scope)) { log?.Invoke("reset: skipped before " + scope + " (it keeps state across scopes)"); yield break; }
            // Before must itself run as a Unity coroutine. Yielding the Reset enumerator runs it
            // as a nested coroutine to completion before Before finishes.
            yield return Reset(p, log, scope);
        }

        /// <summary>
        /// Summary line of the last Reset, including the skip message when the player was not
        /// allowed.
        /// </summary>
        public static string LastLine { get; private set; }
        /// <summary>
        /// Total time of the last Reset, settle included. LastSettleSeconds is the settle wait
        /// alone.
        /// </summary>
        public static float LastSeconds { get; private set; }
        public static float LastSettleSeconds { get; private set; }

        public static bool HasSnapshot { get { return s_snap != null; } }

        // Only the test character, and only while the automatic selftest is requested
        // or running in this session.
        static bool Allowed(Player p)
        {
            // Both Snapshot and ForceDelete depend on this check. Neither does anything to a
            // player who fails it.
            if (p == null) return false;
            if (!(FairyAutoSelftest.Requested || FairyAutoSelftest.LiveRunning)) return false;
            return FefTestInventory.IsTestCharacter();
        }

        // ── the baseline snapshot ─────────────────────────────────

        sealed class Snap
        {
            /// <summary>
            /// Copy of the custom data at snapshot time, without the exhaustion key.
            /// </summary>
            public Dictionary<string, string> Data;
            public string Race;
            public string Class;
            public string Sub;
            /// <summary>
            /// Body model index from VisEquipment. It is 0 when the player has no VisEquipment.
            /// </summary>
            public int Model;
            public string Beard;
            public string Hair;
            public Vector3 Skin;
            public Vector3 HairColor;
            /// <summary>
            /// X component of the "Visual" child's local scale. It is 1 when that child is missing.
            /// </summary>
            public float Scale;
            public bool Attached;
            /// <summary>
            /// Only the count of active foods is kept. Reset uses it to decide whether foods may be
            /// cleared.
            /// </summary>
            public int Foods;
            public HashSet<FairyFeat> Feats = new HashSet<FairyFeat>();
            /// <summary>
            /// ZDO ids of the friendly characters present at snapshot time. These are kept by
            /// RemoveCreatures and ForceDelete.
            /// </summary>
            public HashSet<ZDOID> Friends = new HashSet<ZDOID>();
            /// <summary>
            /// Prefab keys, not item instances. Any worn test item with the same key counts as
            /// already worn.
            /// </summary>
            public HashSet<string> Worn = new HashSet<string>();
        }

        // The prefab key of an item: the drop prefab name, or else the item's shared name.
        static string PrefabOf(ItemDrop.ItemData it)
        {
            // An item that has no drop prefab is keyed by its shared name instead.
            return it.m_dropPrefab != null ? it.m_dropPrefab.name : it.m_shared.m_name;
        }

        static float VisualScale(Player p)
        {
            Transform v = p.transform.Find("Visual");
            return v != null ? v.localScale.x : 1f;
        }

        static bool Friendly(Player p, Character c)
        {
            // Friendly means tamed, in the Players faction, or a hireling whose OwnerId equals
            // this player's id. Hirelings owned by someone else do not count.
            if (c.IsTamed() || c.m_faction == Character.Faction.Players) return true;
            FefHireling h = c.GetComponent<FefHireling>();
            return h != null && h.OwnerId == p.GetPlayerID();
        }

        public static string Snapshot(Player p)
        {
            // Clearing s_snap here makes HasSnapshot false, so no older baseline stays in use for
            // a player who is not allowed.
            if (!Allowed(p)) { s_snap = null; return "reset: snapshot skipped (not the test character, or the selftest flag is off)"; }
            Snap s = new Snap();
            // A separate dictionary, so later changes to the player's data do not change the
            // baseline.
            s.Data = p.m_customData != null ? new Dictionary<string, string>(p.m_customData) : new Dictionary<string, string>();
            s.Race = Race.Get(p);
            s.Class = PlayerClass.Get(p);
            s.Sub = Subclass.GetStored(p);
            s.Model = p.m_visEquipment != null ? p.m_visEquipment.m_modelIndex : 0;
            s.Beard = p.GetBeard();
            s.Hair = p.GetHair();
            s.Skin = p.m_skinColor;
            s.HairColor = p.m_hairColor;
            s.Scale = VisualScale(p);
            s.Attached = p.IsAttached();
            s.Foods = p.GetFoods().Count;
            // Because the key is missing from the baseline, RestoreIdentity never brings
            // exhaustion back.
            s.Data.Remove("fef_exh"); // exhaustion is managed by the reset itself
            FairyFeatState fs = p.GetComponent<FairyFeatState>();
            if (fs != null)
                foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                    if (fs.Owns(f)) s.Feats.Add(f);
            // Companions/hirelings/tamed animals that exist now are the round's own; later
            // arrivals are cleared between scopes.
            foreach (Character c in Character.GetAllCharacters())
            {
                // Characters without a valid network view have no ZDO id to record, so they are
                // skipped.
                if (c == null || c.IsPlayer() || c.m_nview == null || !c.m_nview.IsValid()) continue;
                if (!Friendly(p, c)) continue;
                s.Friends.Add(c.m_nview.GetZDO().m_uid);
            }
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                if (it.m_equipped || p.IsItemEquiped(it)) s.Worn.Add(PrefabOf(it));
            s_snap = s;
            return "reset: snapshot of " + p.GetPlayerName()
                + ": race " + (s.Race ?? "none") + ", class " + (s.Class ?? "none") + ", scale " + s.Scale.ToString("0.00")
                + ", " + s.Data.Count + " custom data keys, " + s.Feats.Count + " feats, " + s.Friends.Count + " companions/tamed nearby";
        }

        // ── the reset ─────────────────────────────────────────────

        public static IEnumerator Reset(Player p, Action<string> log, string scope = null)
        {
            // When the player is not allowed, LastLine still records the skip. The other Last*
            // values keep their old values.
            if (!Allowed(p)) { LastLine = "reset: skipped (not the test character, or the selftest flag is off)"; log?.Invoke(LastLine); yield break; }
            // Allowed has just passed, so this call always leaves s_snap non-null. Every later
            // step that reads s_snap depends on this.
            if (s_snap == null) log?.Invoke(Snapshot(p) + " (none taken at the round start)");
            float t0 = Time.realtimeSinceStartup;
            List<string> did = new List<string>();

            // Every step runs through this wrapper. An exception is recorded in the summary as
            // "<name> failed (...)", and the remaining steps still run.
            void Step(string what, Action a)
            {
                try { a(); } catch (Exception e) { did.Add(what + " failed (" + e.GetType().Name + ": " + e.Message + ")"); }
            }

            // ── phase 1: the character ──

            Step("windows", () => { int n = CloseWindows(); if (n > 0) did.Add(n + " windows closed"); });
            // Riding stops only if the player was not attached at snapshot time. Foods are cleared
            // only when the snapshot had none, so a baseline with foods leaves the current foods
            // as they are. Debug flight is always turned off.
            Step("ride", () => { if (p.IsAttached() && !s_snap.Attached) { p.AttachStop(); did.Add("ride stopped"); } if (s_snap.Foods == 0 && p.GetFoods().Count > 0) { int fc = p.GetFoods().Count; p.ClearFood(); did.Add(fc + " foods cleared"); } if (p.m_debugFly) { p.m_debugFly = false; did.Add("debug flight off"); } });
            Step("effects", () => { int n = EndEffects(p); if (n > 0) did.Add(n + " status effects/spells ended"); });
            Step("exhaustion", () => { ZeroExhaustion(p, did); });
            // Identity runs after exhaustion. ZeroExhaustion has already removed "fef_exh", so the
            // custom-data comparison does not count that key.
            Step("identity", () => { RestoreIdentity(p, did); });
            Step("body", () => { RestoreBody(p, did); });

            // ── phase 2: the world and the physics ──

            Step("items", () => { RemoveItems(p, did); });
            // Creatures go after items and before the inventory is emptied.
            Step("creatures", () => { RemoveCreatures(p, did); });
            // This empties whatever is left, including worn test items that RemoveItems kept.
            // LastItemsCleared counts the entries present at this point.
            Step("bags", () => { int n = ClearInventory(p); if (n > 0) did.Add("inventory emptied (" + n + " items)"); LastItemsCleared = n; });
            float force0 = Time.realtimeSinceStartup;
            int f1 = 0, f2 = 0;
            // A round flagged in SetRound suppresses both passes, even for scopes that don't need
            // standing objects themselves.
            bool doForce = !RoundProtected && !SkipsForceDelete(scope);
            if (!doForce) did.Add("force-delete skipped (scope needs standing objects)");
            if (doForce) Step("forcedelete1", () => { f1 = ForceDelete(p); });
            // Two frames pass so the destroys from the first pass can complete before the player
            // is read again and the second pass scans.
            yield return null;
            yield return null;
            // The player is read again after the frames, because the local player may be gone by
            // then.
            p = Player.m_localPlayer;
            // A second pass catches what only became loose after the first one.
            if (p != null && f1 > 0) Step("forcedelete2", () => { f2 = ForceDelete(p); });
            LastForce1 = f1; LastForce2 = f2; LastForceSeconds = Time.realtimeSinceStartup - force0;
            if (f1 > 0 || f2 > 0) did.Add("force-deleted " + f1 + " + " + f2 + " objects within " + ForceDeleteRadius.ToString("0") + " m (" + LastForceSeconds.ToString("0.0") + " s)");
            // Without a player, the coroutine stops here and LastLine and LastSeconds keep their
            // previous values.
            if (p == null) yield break;
            Step("vitals", () => {
                // The tolerance is 0.5. Health at 99.6 of 100 is not reported as low, but the next
                // line still fills it.
                bool low = p.GetHealth() < p.GetMaxHealth() - 0.5f || p.GetStamina() < p.GetMaxStamina() - 0.5f || (p.GetMaxEitr() > 0 && p.GetEitr() < p.GetMaxEitr() - 0.5f);
                // Eitr is added only when the player has any maximum eitr.
                p.SetHealth(p.GetMaxHealth()); p.AddStamina(p.GetMaxStamina()); if (p.GetMaxEitr() > 0) p.AddEitr(p.GetMaxEitr());
                if (low) did.Add("health/stamina/eitr full");
            });

            // ── settle: wait until we are on the ground in a loaded zone,
            // capped at MaxSettle seconds ──
            float tSnap = Time.realtimeSinceStartup - t0;
            // The loop polls once per frame. Because of polls >= 2, it yields at least two frames
            // even when the player is already settled: polls 0 and 1 fail the test, and the loop
            // breaks on the third check.
            float settle0 = Time.realtimeSinceStartup;
            int polls = 0;
            while (Time.realtimeSinceStartup - settle0 < MaxSettle)
            {
                p = Player.m_localPlayer;
                if (p == null) break;
                // Without a ZoneSystem the zone counts as loaded.
                bool zoneOk = ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(p.transform.position);
                // Swimming, being in water or riding all count as standing.
                bool standing = p.IsOnGround() || p.IsSwimming() || p.InWater() || p.IsAttached();
                if (!p.IsTeleporting() && zoneOk && standing && polls >= 2) break;
                polls++;
                yield return null;
            }
            // This includes the frames spent waiting on polls, so even an immediate settle takes a
            // small amount of time.
            float settle = Time.realtimeSinceStartup - settle0;
            // The same conditions are tested again after the loop. This shows whether the loop
            // ended by settling or by hitting the time cap.
            if (p != null && (p.IsTeleporting() || (!p.IsOnGround() && !p.IsSwimming() && !p.InWater() && !p.IsAttached())))
                did.Add("not settled after " + MaxSettle.ToString("0") + " s (teleporting " + p.IsTeleporting() + ", on ground " + p.IsOnGround() + ")");
            else if (settle > 0.15f) did.Add("waited " + settle.ToString("0.0") + " s for ground");

            LastSeconds = Time.realtimeSinceStartup - t0;
            LastSettleSeconds = settle;
            // The milliseconds shown are tSnap, the time before the settle began, not the total in
            // LastSeconds.
            LastLine = "reset: " + (did.Count > 0 ? string.Join(", ", did) : "nothing to do") + " (" + (tSnap * 1000).ToString("0") + " ms)";
            log?.Invoke(LastLine);
        }

        // ── parts ──

        public static int LastExhaustionBefore;
        /// <summary>
        /// Returns the exhaustion level that was stored before the reset. If the value cannot be
        /// parsed, it reports 0 but still removes the key. FefExhaustion.Sync is called even when
        /// there was no key.
        /// </summary>
        public static int ZeroExhaustion(Player p, List<string> did)
        {
            int before = 0;
            string raw = null;
            bool any = p.m_customData != null && p.m_customData.TryGetValue("fef_exh", out raw);
            if (any) int.TryParse(raw, out before);
            LastExhaustionBefore = before;
            // The did list may be null, so callers outside Reset can use this without a summary.
            if (any) { p.m_customData.Remove("fef_exh"); did?.Add("exhaustion " + before + " -> 0"); }
            FefExhaustion.Sync(p);
            return before;
        }

        // Unequips everything, then empties the inventory.
        public static int ClearInventory(Player p)
        {
            // The count is taken before unequipping and is a number of entries, not a sum of stack
            // sizes.
            Inventory inv = p.GetInventory();
            int n = inv.GetAllItems().Count;
            // The list is copied first, so unequipping does not change the collection while it is
            // being walked.
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
            {
                // A failure to unequip one item is swallowed, so the rest of the items and
                // RemoveAll still run.
                if (it.m_equipped || p.IsItemEquiped(it)) { try { p.UnequipItem(it, false); } catch { } }
            }
            inv.RemoveAll();
            return n;
        }

        // ── the restore to the baseline snapshot ──

        static void RestoreIdentity(Player p, List<string> did)
        {
            Snap s = s_snap;
            // Custom data first: the race/class switches below read from it. Keys a scope
            // added are removed, values a scope changed go back.
            string curRace = Race.Get(p), curClass = PlayerClass.Get(p), curSub = Subclass.GetStored(p);
            // A missing dictionary is created so the comparison below has something to compare.
            if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
            Dictionary<string, string> cd = p.m_customData;
            // Collects keys whose value differs or that are missing from the baseline, plus
            // baseline keys that are now absent. For example, current {a:1,b:2} against baseline
            // {a:1,c:3} gives [b, c].
            List<string> bad = cd.Keys.Where(k => !s.Data.TryGetValue(k, out string v) || v != cd[k]).Concat(s.Data.Keys.Where(k => !cd.ContainsKey(k))).Distinct().ToList();
            // A single difference replaces all the content with the baseline. The dictionary
            // object itself is kept.
            if (bad.Count > 0) { cd.Clear(); foreach (var kv in s.Data) cd[kv.Key] = kv.Value; }
            // The current race, class and subclass were read before the data was replaced, so each
            // switch is based on the values the scope left behind.
            if (curRace != s.Race) Race.Set(p, s.Race);
            if (curClass != s.Class) PlayerClass.Set(p, s.Class);
            if (curSub != s.Sub) Subclass.Set(p, s.Sub);
            // Feats, only the feats whose state differs.
            FairyFeatState fs = p.GetComponent<FairyFeatState>();
            int featResets = 0;
            if (fs != null)
                foreach (FairyFeat f in Enum.GetValues(typeof(FairyFeat)))
                {
                    bool want = s.Feats.Contains(f);
                    // Only feats whose owned state differs from the baseline are toggled, and each
                    // toggle counts as one reset.
                    if (fs.Owns(f) != want) { fs.SetActive(f, want); featResets++; }
                }
            if (curRace != s.Race) did.Add("race " + (curRace ?? "none") + "->" + (s.Race ?? "none"));
            if (curClass != s.Class) did.Add("class " + (curClass ?? "none") + "->" + (s.Class ?? "none"));
            if (curSub != s.Sub) did.Add("subclass " + (curSub ?? "none") + "->" + (s.Sub ?? "none"));
            // The race and class keys are left out of this report because their changes are
            // already reported above. At most six key names are listed.
            var extra = bad.Where(k => k != "fairyrace.class" && k != "fairyrace.race").ToList();
            if (extra.Count > 0) did.Add(extra.Count + " custom data keys back (" + string.Join(" ", extra.Take(6)) + (extra.Count > 6 ? " ..." : "") + ")");
            if (featResets > 0) did.Add(featResets + " feats back");
        }

        // Body model, hair, skin and the visual scale.
        static void RestoreBody(Player p, List<string> did)
        {
            Snap s = s_snap;
            VisEquipment vg = p.m_visEquipment;
            // The log entry is added before SetModel, so it shows the old index.
            if (vg != null && vg.m_modelIndex != s.Model) { did.Add("body " + vg.m_modelIndex + "->" + s.Model); vg.SetModel(s.Model); }
            if (p.GetBeard() != s.Beard) { did.Add("beard back"); p.SetBeard(s.Beard); }
            if (p.GetHair() != s.Hair) { did.Add("hair back"); p.SetHair(s.Hair); }
            // Colours are compared as Vector3 values.
            if (p.m_skinColor != s.Skin) { did.Add("skin colour back"); p.SetSkinColor(s.Skin); }
            if (p.m_hairColor != s.HairColor) { did.Add("hair colour back"); p.SetHairColor(s.HairColor); }
            float sc = VisualScale(p);
            // Changes of 0.01 or less are ignored.
            if (Mathf.Abs(sc - s.Scale) > 0.01f)
            {
                float baseH = FefRaceShape.HeightFor(p);
                // The target scale is divided by the race's base height. For example, a baseline
                // scale of 0.5 with a base height of 0.5 passes 1. A base height of 0.01 or less
                // is treated as 1.
                RaceVisuals.ApplyScale(p, s.Scale / (baseH > 0.01f ? baseH : 1f));
                // The value after "->" is measured again after ApplyScale, so it shows what was
                // actually applied.
                did.Add("scale " + sc.ToString("0.##") + "->" + VisualScale(p).ToString("0.##"));
            }
            bool invis = false;
            // If the condition check throws, the player counts as not invisible. Invisibility is
            // only reported here, not removed.
            try { invis = FefCond.Has(p, Cond.Invisible); } catch { }
            if (invis) did.Add("still invisible (no timer found)");
        }

        // ── world content ──

        static void RemoveItems(Player p, List<string> did)
        {
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData> gone = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
            {
                // Only items that FefTestInventory marks as test-made are touched in this loop.
                if (!FefTestInventory.TestMade(it)) continue;
                bool worn = it.m_equipped || p.IsItemEquiped(it);
                // Matching is by prefab key, so a worn test item with the same key as one worn at
                // snapshot time is kept.
                if (worn && s_snap.Worn.Contains(PrefabOf(it))) continue; // it was already worn at snapshot time
                // The item is unequipped before it is removed, so equipment is not left pointing
                // at a removed item.
                if (worn) p.UnequipItem(it, false);
                inv.RemoveItem(it);
                gone.Add(it);
            }
            // The report groups items by prefab key and sums stack sizes. Three stacks of 20 of
            // one prefab show as that key x60. At most five groups are listed, then "...".
            if (gone.Count > 0)
                did.Add("removed " + gone.Count + " items (" + string.Join(", ", gone.GroupBy(PrefabOf).Take(5).Select(g => g.Key + " x" + g.Sum(i => i.m_stack))) + (gone.GroupBy(PrefabOf).Count() > 5 ? " ..." : "") + ")");
            // Test items lying on the ground nearby.
            int n = 0;
            // The list is copied because destroying drops can change s_instances while it is being
            // walked.
            foreach (ItemDrop d in ItemDrop.s_instances.ToList())
            {
                if (d == null || d.m_itemData == null) continue;
                if (Vector3.Distance(d.transform.position, p.transform.position) > CreatureRadius) continue;
                if (!FefTestInventory.TestMade(d.m_itemData)) continue;
                ZNetView nv = d.GetComponent<ZNetView>();
                // A networked drop claims ownership and is removed through its network view.
                // Without a valid view, only the local GameObject is destroyed.
                if (nv != null && nv.IsValid()) { nv.ClaimOwnership(); nv.Destroy(); }
                else UnityEngine.Object.Destroy(d.gameObject);
                n++;
            }
            if (n > 0) did.Add(n + " test items picked off the ground");
        }

        /// <summary>
        /// Hirelings are handled first, by ownership and without a radius limit. Other characters
        /// are then handled within CreatureRadius.
        /// </summary>
        static void RemoveCreatures(Player p, List<string> did)
        {
            Vector3 here = p.transform.position;
            int hostile = 0, tamed = 0, hire = 0;
            // Hirelings that arrived after the snapshot go first.
            foreach (FefHireling h in FefHire.Mine(p).ToList())
            {
                ZNetView nv = h.GetComponent<ZNetView>();
                // Hirelings recorded in the snapshot stay hired.
                if (nv == null || !nv.IsValid() || s_snap.Friends.Contains(nv.GetZDO().m_uid)) continue;
                h.Quit("selftest reset");
                hire++;
            }
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                // Every hireling is skipped here, whoever its owner is, because the loop above
                // handled this player's hirelings.
                if (c.GetComponent<FefHireling>() != null) continue;
                if (Vector3.Distance(c.transform.position, here) > CreatureRadius) continue;
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid()) continue;
                bool known = s_snap.Friends.Contains(nv.GetZDO().m_uid);
                // Tamed characters are removed unless they are in the snapshot. Untamed characters
                // in the Players faction are always kept. Every other untamed character is
                // removed, whether it is hostile or not, and counted as "hostile".
                if (c.IsTamed())
                {
                    if (known) continue;
                    tamed++;
                }
                else
                {
                    if (c.m_faction == Character.Faction.Players) continue;
                    hostile++;
                }
                // Ownership is claimed first so this client can remove the object through the
                // network view. The character is removed, not killed.
                nv.ClaimOwnership();
                nv.Destroy();
            }
            if (hostile > 0) did.Add("killed " + hostile + " creatures within " + CreatureRadius.ToString("0") + " m");
            if (hire > 0) did.Add(hire + " companions dismissed");
            if (tamed > 0) did.Add(tamed + " tamed animals removed");
        }

        // Exhaustion, inventory and the force-delete on their own, before the round's snapshot.
        public static System.Collections.IEnumerator DeepClean(Player p, Action<string> log)
        {
            // This does no identity, effect or creature work, and it does not update LastLine or
            // LastForceSeconds.
            if (!Allowed(p)) yield break;
            float t0 = Time.realtimeSinceStartup;
            List<string> did = new List<string>();
            try { ZeroExhaustion(p, did); } catch (Exception e) { did.Add("exhaustion failed (" + e.Message + ")"); }
            int n = 0;
            try { n = ClearInventory(p); if (n > 0) did.Add("inventory emptied (" + n + " items)"); } catch (Exception e) { did.Add("bags failed (" + e.Message + ")"); }
            int f1 = 0, f2 = 0;
            // Only the round flag decides here, because DeepClean has no scope.
            if (RoundProtected) did.Add("force-delete skipped (scope needs standing objects)");
            else
            {
                try { f1 = ForceDelete(p); } catch (Exception e) { did.Add("forcedelete failed (" + e.Message + ")"); }
            }
            // Two frames pass before the second pass, as in Reset. The extra frame below gives the
            // final deletes time before the log line.
            yield return null; yield return null;
            p = Player.m_localPlayer;
            if (p != null && f1 > 0)
            {
                try { f2 = ForceDelete(p); } catch (Exception e) { did.Add("forcedelete 2 failed (" + e.Message + ")"); }
            }
            yield return null;
            LastItemsCleared = n;
            LastForce1 = f1; LastForce2 = f2;
            log?.Invoke("reset: deep clean before the snapshot: " + (did.Count > 0 ? string.Join(", ", did) : "nothing to do")
                + "; force-deleted " + f1 + " + " + f2 + " objects (" + (Time.realtimeSinceStartup - t0).ToString("0.0") + " s)");
        }

        // Destroys every object near the player that has a Destructible or a ZNetView,
        // except the game, the player, the valkyrie, locations, dungeons and their rooms,
        // route stones, the snapshot's companions and tamed animals, the start temple and boss stones.
        public static int ForceDelete(Player p)
        {
            // Returns 0 when the player is not allowed or there is no ZNetScene.
            if (!Allowed(p) || ZNetScene.instance == null) return 0;
            Vector3 here = p.transform.position;
            int n = 0;
            // Scans every loaded GameObject, so the cost grows with the whole scene, not just the
            // radius.
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(GameObject)))
            {
                GameObject go = o as GameObject; if (go == null) continue;
                if (Vector3.Distance(go.transform.position, here) >= ForceDeleteRadius) continue;
                // Each exclusion checks the object and its parents, so child objects of kept
                // things are also kept.
                if (go.GetComponentInParent<Game>() != null) continue;
                if (go.GetComponentInParent<Player>() != null) continue;
                if (go.GetComponentInParent<Valkyrie>() != null) continue;
                if (go.GetComponentInParent<LocationProxy>() != null) continue;
                if (go.GetComponentInParent<Room>() != null) continue;
                if (go.GetComponentInParent<Vegvisir>() != null) continue;
                if (go.GetComponentInParent<DungeonGenerator>() != null) continue;
                // Companions, hirelings and tamed animals of the round's snapshot are kept.
                Character ch = go.GetComponentInParent<Character>();
                // Snapshot friends are protected only while a snapshot exists. Without one, nearby
                // companions and tamed animals are deleted too.
                if (ch != null && s_snap != null && ch.m_nview != null && ch.m_nview.IsValid() && s_snap.Friends.Contains(ch.m_nview.GetZDO().m_uid)) continue;
                // The last exclusion matches names in the object's transform path, so any object
                // under a path containing these names is kept.
                string path = Utils.GetPath(go.transform);
                if (path.Contains("StartTemple") || path.Contains("BossStone")) continue;
                Destructible d = go.GetComponent<Destructible>();
                ZNetView nv = go.GetComponent<ZNetView>();
                // A Destructible is destroyed through DestroyNow, even if the object also has a
                // network view. Otherwise a networked object goes through ZNetScene. Objects with
                // neither are left and not counted.
                if (d != null) { d.DestroyNow(); n++; continue; }
                if (nv != null) { ZNetScene.instance.Destroy(go); n++; continue; }
            }
            return n;
        }

        /// <summary>
        /// Counts only windows that were open and closed without throwing. Shrinking the large map
        /// counts as closing one.
        /// </summary>
        static int CloseWindows()
        {
            int n = 0;
            // Each close is guarded on its own, so one failure does not stop the others.
            void C(bool open, Action close) { if (!open) return; try { close(); n++; } catch { } }
            C(InventoryGui.instance != null && InventoryGui.IsVisible(), () => InventoryGui.instance.Hide());
            C(StoreGui.instance != null && StoreGui.IsVisible(), () => StoreGui.instance.Hide());
            C(TextInput.instance != null && TextInput.IsVisible(), () => TextInput.instance.Hide());
            C(Menu.instance != null && Menu.IsVisible(), () => Menu.instance.Hide());
            C(Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large, () => Minimap.instance.SetMapMode(Minimap.MapMode.Small));
            C(FefHirelingWindow.Visible, FefHirelingWindow.Close);
            C(FefRibbon.Visible, () => FefRibbon.CloseExcept(null));
            C(FefSettingsWindow.Visible, FefSettingsWindow.Close);
            C(FairyCharacterSheetPanel.IsOpen, FairyCharacterSheetPanel.Close);
            // Companion inventory windows are closed without being counted.
            try { FefInventoryUi.CloseAllCompanions(); } catch { }
            return n;
        }

        /// <summary>
        /// Returns how many effects were ended. Each source adds to the count.
        /// </summary>
        static int EndEffects(Player p)
        {
            int n = 0;
            WildShapeVisual ws = p.GetComponent<WildShapeVisual>();
            if (ws != null && ws.Active) { ws.Exit(); n++; }
            FairyTraits tr = p.GetComponent<FairyTraits>();
            if (tr != null)
            {
                // Either an enlarged or a reduced state is switched off with one call and counted
                // once.
                if (tr.Enlarged || tr.Reduced) { tr.ToggleEnlarge(false); n++; }
            }
            // Running *Until*/*ExpiresAt* float fields on our own components on this
            // character are set to zero.
            Assembly mine = typeof(FefScopeReset).Assembly;
            // Time.time is game time, so these fields are only treated as running when they hold
            // Time.time-based timestamps.
            float now = Time.time;
            foreach (MonoBehaviour mb in p.GetComponents<MonoBehaviour>())
            {
                // Only components from this mod's assembly are inspected.
                if (mb == null || mb.GetType().Assembly != mine) continue;
                // The loop walks up the type hierarchy while the type stays in this assembly.
                // DeclaredOnly makes sure each level's fields are read exactly once.
                for (Type t = mb.GetType(); t != null && t.Assembly == mine; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Only writable float fields qualify. Readonly fields are skipped.
                        if (f.FieldType != typeof(float) || f.IsInitOnly) continue;
                        string fn = f.Name;
                        if (!(fn.EndsWith("Until", StringComparison.OrdinalIgnoreCase) || fn.EndsWith("ExpiresAt", StringComparison.OrdinalIgnoreCase))) continue;
                        // A timer with a value of now or earlier has already expired and stays as
                        // it is. For example, a field at now+10 becomes 0.
                        if ((float)f.GetValue(mb) <= now) continue;
                        f.SetValue(mb, 0f); n++;
                    }
            }
            // The concentration count is added as returned.
            n += FefSpellData.ClearConcentration();
            // A running combat is ended and counted as one effect.
            if (FefCombat.Active) { FefCombat.ServerEnd("selftest reset"); n++; }
            // Timed status effects.
            SEMan se = p.GetSEMan();
            if (se != null)
                foreach (StatusEffect se2 in se.GetStatusEffects().Where(x => x != null && x.m_ttl > 0).ToList())
                    if (se.RemoveStatusEffect(se2, true)) n++;
            return n;
        }
    }
}
