/*
 * Turns burnt buildings in a Realm Forge place into rebuild projects and tracks each one as a
 * realm flag holding "wood,stone,work" or "done". Give runs on the interacting client: it takes
 * wood and stone from the inventory or spends stamina on work, and only sends a pipe-separated
 * "rb" message. ServerAdd folds such increments into the flag, capped at each target, and logs
 * when a project or the whole place is finished. On the scene side, a Harmony patch on
 * BuildDetails stands finished structures up before a fresh build and then adds builder's piles or
 * residents. Tick watches the realm state serial so Refresh can swap piles for rebuilt structures
 * in places already built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // On-site rebuilding. A burnt structure in a Realm Forge place can be raised again: bring wood and stone to its builder's pile,
    // then lend a hand with a hammer. Finish it and it stands again, with a resident outside.

    public static class FefRebuild2
    {
        /// <summary>
        /// One rebuild target, recomputed on every Projects call. Idx is the structure's position
        /// in Layout.Structs, or -1 for the town heart, which has a null S. Wood, Stone and Work
        /// are the targets that progress is capped at.
        /// </summary>
        public class Project
        {
            public int Idx;
            public RStruct S;
            public string Name;
            public int Wood, Stone, Work;
        }

        /// <summary>
        /// Flag key for a project's progress: -1 gives "rbtown" and 3 gives "rb3". The invariant
        /// culture keeps the digits the same on every peer.
        /// </summary>
        public static string Flag(int idx) { return idx < 0 ? "rbtown" : "rb" + idx.ToString(CultureInfo.InvariantCulture); }

        // A burnt building is the project; fields, tents and wagons aren't. The keep itself can't be rebuilt.
        public static bool Rebuildable(Realm r, RStruct s)
        {
            // Only a burnt, real building counts. Ghosts, fields, tents and wagons never become
            // projects.
            if (r == null || r.Layout == null || s == null || !s.Burnt || s.Ghost || s.Field || s.Tent || s.Wagon) return false;
            // The keep is the struct with Key 1, or the first struct if there is none.
            RStruct keep = (r.Layout.Structs.FirstOrDefault(x => x.Key == 1)) ?? r.Layout.Structs.FirstOrDefault();
            if (ReferenceEquals(s, keep)) return false;
            return s.Module != "tavern" && s.Module != "longhouse" && s.Module != "hall";
        }

        /// <summary>
        /// Lists every project for the realm keyed by key, in layout order. The town heart comes
        /// last when the "fell" flag is set. Progress is keyed by struct index, so reordering
        /// Layout.Structs would attach saved progress to a different building.
        /// </summary>
        public static List<Project> Projects(Realm r, string key)
        {
            List<Project> ps = new List<Project>();
            if (r == null || r.Layout == null) return ps;
            for (int i = 0; i < r.Layout.Structs.Count; i++)
            {
                RStruct s = r.Layout.Structs[i];
                bool burnt = Rebuildable(r, s);
                // A finished structure is no longer burnt once BeforeBuild has run, so Rebuildable
                // rejects it. This check keeps it listed, so Status and AfterBuild still see it as
                // done.
                bool done = !s.Burnt && FefRealmPlus.Get(key, Flag(i)) == "done";
                if (!burnt && !done) continue;
                // Costs by module: towers, keeps and gatehouses need 10 wood, 30 stone and 6 work;
                // smithy, temple and chapel need 15, 20 and 6; anything else needs 20, 10 and 4.
                bool tall = s.Module == "tower" || s.Module == "tower_small" || s.Module == "keep" || s.Module == "gatehouse";
                bool work = s.Module == "smithy" || s.Module == "temple" || s.Module == "chapel";
                ps.Add(new Project { Idx = i, S = s, Name = ((s.Label ?? "burnt " + s.Module).Trim()),
                    Wood = tall ? 10 : (work ? 15 : 20), Stone = tall ? 30 : (work ? 20 : 10), Work = tall || work ? 6 : 4 });
            }
            // The ruined heart has no struct, so S stays null and Door falls back to the layout
            // entry.
            if (FefRealmPlus.Has(key, "fell")) ps.Add(new Project { Idx = -1, Name = "the ruined heart of " + r.Name, Wood = 30, Stone = 20, Work = 6 });
            return ps;
        }

        public static bool Done(string key, int idx) { return FefRealmPlus.Get(key, Flag(idx)) == "done"; }

        /// <summary>
        /// Reads the flag back as three counters. "done" reports every target as met; otherwise
        /// missing fields count as 0, so "12,5" yields {12, 5, 0}.
        /// </summary>
        public static int[] Progress(string key, Project pr)                      // { wood, stone, work }
        {
            string at = FefRealmPlus.Get(key, Flag(pr.Idx));
            if (at == "done") return new int[] { pr.Wood, pr.Stone, pr.Work };
            string[] v = (at ?? "").Split(',');
            return new[] { v.Length > 0 ? FefRep.I(v[0]) : 0, v.Length > 1 ? FefRep.I(v[1]) : 0, v.Length > 2 ? FefRep.I(v[2]) : 0 };
        }

        /// <summary>
        /// True while any campaign objective in this realm still has fewer kills than it needs;
        /// Give refuses all work until then.
        /// </summary>
        public static bool Unsafe(string key)                                     // never raise walls in the middle of the trouble
        {
            return FefRealmPlus.Objectives.Any(o => o.Realm == key && o.Kills < o.Need);
        }

        /// <summary>
        /// Example output: "burnt smithy: wood 15/15, stone 4/20, work 0/6."
        /// </summary>
        public static string Status(string key, Project pr)
        {
            if (Done(key, pr.Idx)) return pr.Name + ": rebuilt.";
            int[] v = Progress(key, pr);
            return pr.Name + ": wood " + v[0] + "/" + pr.Wood + ", stone " + v[1] + "/" + pr.Stone + ", work " + v[2] + "/" + pr.Work + ".";
        }

        // Applied on every peer (the forge tells them); idempotent.
        public static void ServerAdd(string key, int idx, int wood, int stone, int work, string who)
        {
            // A realm that isn't cached yields no projects, and a finished project is left alone,
            // so the call changes nothing then.
            Realm r = FefRep.RealmOfCached(key);
            Project pr = Projects(r, key).FirstOrDefault(x => x.Idx == idx);
            if (pr == null || Done(key, idx)) return;
            int[] v = Progress(key, pr);
            // Negative amounts are ignored and totals stop at the target: with 15 of 20 wood,
            // adding 8 stores 20.
            v[0] = Mathf.Min(pr.Wood, v[0] + Mathf.Max(0, wood));
            v[1] = Mathf.Min(pr.Stone, v[1] + Mathf.Max(0, stone));
            if (v[0] >= pr.Wood && v[1] >= pr.Stone) v[2] = Mathf.Min(pr.Work, v[2] + Mathf.Max(0, work));   // labour only counts once there's stuff to work
            bool finished = v[0] >= pr.Wood && v[1] >= pr.Stone && v[2] >= pr.Work;
            // Writing "done" replaces the counters, and Progress then reports the full targets.
            FefRealmPlus.SetFlag(key, Flag(idx), finished ? "done" : (v[0] + "," + v[1] + "," + v[2]));
            if (!finished) return;
            // The project name gets a capital first letter; the builder's name is appended only
            // when one was sent.
            FefCampaign.Log("REALM", (idx < 0 ? "The heart of " + r.Name + " is rebuilt" : char.ToUpperInvariant(pr.Name[0]) + pr.Name.Substring(1) + " in " + r.Name + " stands again") + (string.IsNullOrEmpty(who) ? "." : " (" + who + " set the last beam)."));
            // Projects is recomputed after the flag write, so the project just finished counts as
            // done here; "restored" is set once every project is done.
            if (Projects(r, key).All(x => Done(key, x.Idx)))
            {
                FefRealmPlus.SetFlag(key, "restored", "1");
                FefCampaign.Log("REALM", r.Name + " is restored. Its people won't forget who did it.");
            }
        }

        // The client's own move (E at the site): tops up the materials from inventory - or, once the materials are in, lends effort.
        public static string Give(Player p, string key, int idx)
        {
            if (p == null) return "fef: no character loaded.";
            // The instance must be loaded by key; without it there is no project and Give stops.
            FefRealmBuild.Instance inst = FefRealm.Find(key);
            Project pr = inst == null ? null : Projects(inst.Realm, key).FirstOrDefault(x => x.Idx == idx);
            if (pr == null) return "There's nothing to rebuild here.";
            if (Done(key, idx)) return pr.Name + " already stands again.";
            if (Unsafe(key)) return "Not while the place's threat is still about. Deal with it first.";
            int[] v = Progress(key, pr);
            Inventory inv = p.GetInventory();
            // Materials phase: each material adds the smaller of what's still needed and what is
            // carried. For example, with 7 of 20 wood stored and 30 carried, 13 wood is taken.
            if (v[0] < pr.Wood || v[1] < pr.Stone)
            {
                int addW = Mathf.Min(pr.Wood - v[0], Count(inv, "Wood")), addS = Mathf.Min(pr.Stone - v[1], Count(inv, "Stone"));
                if (addW + addS == 0) return Status(key, pr) + " Bring wood and stone.";
                // Items are counted by drop prefab name ("Wood", "Stone") but removed by item name
                // token.
                if (addW > 0) inv.RemoveItem("$item_wood", addW, -1, true);
                if (addS > 0) inv.RemoveItem("$item_stone", addS, -1, true);
                // Fields run key, idx, wood, stone, work, player name, in the same order as
                // ServerAdd's parameters. Give never writes progress itself.
                FefV171Story.Send("rb|" + key + "|" + idx + "|" + addW + "|" + addS + "|0|" + FefRep.Clean(p.GetPlayerName()));
                return Last = "You add " + (addW > 0 ? addW + " wood" : "") + (addW > 0 && addS > 0 ? " and " : "") + (addS > 0 ? addS + " stone" : "") + " to " + pr.Name + ".";
            }
            // Work phase: a hammer is matched by drop prefab name. FefRebuildTest.Allow skips the
            // hammer and stamina checks, but stamina is still spent.
            bool hammer = inv.GetAllItems().Any(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "Hammer");
            if (!hammer && !FefRebuildTest.Allow) return "The materials are in. Bring a hammer and lend a hand.";
            if (p.GetStamina() < 25f && !FefRebuildTest.Allow) return "You're too tired to work. Rest a moment.";
            p.UseStamina(25f);
            bool craft = FefTools.Has(p, "carpenter's tools") || FefTools.Has(p, "mason's tools");
            // Carrying carpenter's or mason's tools passes 1 instead of 0 to the Athletics check
            // at 10. A pass adds 2 work and a failure adds 1.
            bool good = FefSkills.Check(p, Skill.Athletics, 10, "Rebuilding", out string line, craft ? 1 : 0, true);
            int add = good ? 2 : 1;
            FefV171Story.Send("rb|" + key + "|" + idx + "|0|0|" + add + "|" + FefRep.Clean(p.GetPlayerName()));
            // Judged on the progress read before sending: at 5/6 work, adding 1 finishes the
            // build, and this player gets the counter and journal entry.
            if (v[2] + add >= pr.Work) { CD.Add(p, "fef_rebuilt", 1); FairyJournal.Log(p, "Rebuilt " + pr.Name + " in " + inst.Realm.Name + "."); }
            return Last = "(" + line + ") " + (good ? "Good, solid work." : "Slow going, but it's going.") + " Work " + Mathf.Min(pr.Work, v[2] + add) + "/" + pr.Work + (v[2] + add >= pr.Work ? " - it's done!" : ".");
        }

        /// <summary>
        /// Text of the last successful contribution message from Give.
        /// </summary>
        public static string Last = "";

        /// <summary>
        /// Total stack size of inventory items whose drop prefab has this name.
        /// </summary>
        private static int Count(Inventory inv, string prefab) { return inv.GetAllItems().Where(it => it.m_dropPrefab != null && it.m_dropPrefab.name == prefab).Sum(it => it.m_stack); }

        /// <summary>
        /// Summary for wherever the player stands: every project's status, with a warning while
        /// Unsafe holds.
        /// </summary>
        public static string Text(Player p)
        {
            FefRealmBuild.Instance inst = p == null ? null : FefRealm.InstanceAt(p.transform.position);
            if (inst == null) return "Stand in a Realm Forge place to see what can be rebuilt there.";
            List<Project> ps = Projects(inst.Realm, inst.Key);
            if (ps.Count == 0) return "Nothing in " + inst.Realm.Name + " needs rebuilding.";
            return inst.Realm.Name + (FefRealmPlus.Has(inst.Key, "restored") ? " (restored)" : "") + (Unsafe(inst.Key) ? " - deal with the threat here before you rebuild" : "") + ":\n  " + string.Join("\n  ", ps.Select(x => Status(inst.Key, x))) + "\nE at a builder's pile brings wood and stone, then lends a hand (with a hammer).";
        }

        // ---- the build ----

        public static int Applied, Residents, Piles;

        /// <summary>
        /// Runs only before a fresh build (see the patch). Rebuildable is tested before clearing
        /// Burnt because it requires a burnt structure.
        /// </summary>
        public static void BeforeBuild(FefRealmBuild.Instance inst)
        {
            // Structures whose rebuild is done are built standing rather than burnt.
            RLayout L = inst.Realm?.Layout;
            if (L == null) return;
            for (int i = 0; i < L.Structs.Count; i++)
            {
                if (!L.Structs[i].Burnt || !Done(inst.Key, i) || !Rebuildable(inst.Realm, L.Structs[i])) continue;
                L.Structs[i].Burnt = false; Applied++;
            }
        }

        /// <summary>
        /// Finished projects get a resident, except the town heart, which gets none; unfinished
        /// ones get a builder's pile.
        /// </summary>
        public static void AfterBuild(FefRealmBuild.Instance inst, Transform parent)
        {
            foreach (Project pr in Projects(inst.Realm, inst.Key)) if (Done(inst.Key, pr.Idx)) { if (pr.Idx >= 0) Resident(inst, pr, parent); }
            else Pile(inst, pr, parent);
        }

        /// <summary>
        /// Reflected handle to FefRealmBuild's Structure method. If it isn't found, Refresh still
        /// updates flags and residents but raises no new geometry.
        /// </summary>
        private static readonly MethodInfo s_structure = AccessTools.Method(typeof(FefRealmBuild), "Structure");

        /// <summary>
        /// A point in front of the structure. The local offset is 1.2 sideways and out_ beyond half
        /// the depth toward -z, turned by the struct's rotation: with D 8 and out_ 2.2 the offset
        /// is (1.2, 0, -6.2).
        /// </summary>
        private static Vector3 Door(FefRealmBuild.Instance inst, Project pr, float out_)
        {
            if (pr.Idx < 0) { double[] e = inst.Realm.Layout.Entry; return inst.World(e[0] + 3.5, e[1] + 2.5, 0); }
            Quaternion q = Quaternion.Euler(0, -(float)pr.S.Rot, 0);
            Vector3 o = new Vector3((float)pr.S.X, 0, (float)pr.S.Z) + q * new Vector3(1.2f, 0, -(float)pr.S.D / 2f - out_);
            return inst.World(o.x, o.z, 0);
        }

        /// <summary>
        /// The name "rb_pile_&lt;idx&gt;" is what Refresh looks up to remove the pile once the
        /// project is done.
        /// </summary>
        private static void Pile(FefRealmBuild.Instance inst, Project pr, Transform parent)
        {
            Vector3 p = Door(inst, pr, 2.2f);
            GameObject pile = new GameObject("rb_pile_" + pr.Idx);
            pile.transform.SetParent(parent, false);
            pile.transform.position = p;
            pile.transform.rotation = pr.S != null ? Quaternion.Euler(0, -(float)pr.S.Rot, 0) : Quaternion.identity;
            RealmTpl log = FefRealmBuild.Tpl("wood_pole_log", "wood_pole", "wood_beam");
            // Three logs at x -0.5, 0 and 0.5, the middle one 0.35 higher; none are placed if no
            // log template exists.
            for (int i = 0; i < 3 && log != null; i++) FefRealmBuild.PlacePivot(log, p + pile.transform.rotation * new Vector3(-0.5f + i * 0.5f, 0.25f + (i == 1 ? 0.35f : 0), 0), pile.transform.rotation * Quaternion.Euler(90, 0, 0), new Vector3(1, 0.6f, 1), pile.transform).name = "rb_log";
            BoxCollider bc = pile.AddComponent<BoxCollider>();
            bc.size = new Vector3(1.8f, 1.0f, 1.2f); bc.center = new Vector3(0, 0.5f, 0);
            // The collider makes the pile hoverable, and the site carries the key and index used
            // by Give.
            FefRebuildSite site = pile.AddComponent<FefRebuildSite>(); site.Key = inst.Key; site.Idx = pr.Idx;
            Piles++;
        }

        public static string RoleFor(RStruct s)
        {
            // Smithy gives smith, temple or chapel gives priest, tall buildings give watchman;
            // everything else, including a null struct, gives settler.
            return s == null ? "settler" : s.Module == "smithy" ? "smith" : (s.Module == "temple" || s.Module == "chapel") ? "priest" : (s.Module == "tower" || s.Module == "tower_small" || s.Module == "keep" || s.Module == "gatehouse") ? "watchman" : "settler";
        }

        /// <summary>
        /// The RNG is seeded from the realm seed and "rebuild/&lt;idx&gt;", so every build makes
        /// the same resident. Gender picks the culture's F or M name list, with fixed fallback
        /// names when that list is missing or empty.
        /// </summary>
        public static RNpc ResidentFor(Realm r, Project pr)
        {
            RealmRng rng = new RealmRng(r.Seed, "rebuild/" + pr.Idx);
            bool f = rng.Chance(0.5);
            string name = FefRealmData.Cultures != null && FefRealmData.Cultures.TryGetValue(r.Culture ?? "common", out RCulture cu) && (f ? cu.F : cu.M) != null && (f ? cu.F : cu.M).Length > 0 ? rng.Pick(f ? cu.F : cu.M) : (f ? "Ase" : "Bjorn");
            string race = FefRealmData.Races != null && FefRealmData.Races.Length > 0 ? rng.Pick(FefRealmData.Races) : "Human";
            return new RNpc { Name = name, Race = race, Role = RoleFor(pr.S), Trait = "came back when the walls went up again", Want = "wants to keep the place standing this time", Secret = "", At = pr.S?.Label };
        }

        private static void Resident(FefRealmBuild.Instance inst, Project pr, Transform parent)
        {
            // The marker object created below is what makes repeat passes return here.
            if (parent.Find("rb_resident_" + pr.Idx) != null) return;          // one per build pass
            RNpc n = ResidentFor(inst.Realm, pr);
            // NPC id 900 plus the index, standing in front of the door and facing away from the
            // building. If spawning fails, no marker is made and the next pass tries again.
            if (FefStoryNpc.Spawn(inst, n, 900 + pr.Idx, Door(inst, pr, 1.6f), Quaternion.Euler(0, -(float)pr.S.Rot + 180, 0), parent) == null) return;
            GameObject g = new GameObject("rb_resident_" + pr.Idx); g.transform.SetParent(parent, false);   // guard so the refresh pass doesn't stack them
            Residents++;
        }

        /// <summary>
        /// Updates a place already built: removes piles of finished projects, then replaces
        /// still-burnt geometry with a standing structure and adds a resident.
        /// </summary>
        public static void Refresh(FefRealmBuild.Instance inst)
        {
            if (inst == null || inst.Details == null) return;
            Transform t = inst.Details.transform;
            foreach (Project pr in Projects(inst.Realm, inst.Key)) if (Done(inst.Key, pr.Idx))
                {
                    Transform old = t.Find("rb_pile_" + pr.Idx); if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                    // Still burnt in the layout means the details were built before the project
                    // finished.
                    if (pr.Idx >= 0 && pr.S.Burnt)
                    {
                        Vector2 m = new Vector2((float)pr.S.X, (float)pr.S.Z);
                        // Burnt pieces are children named after the struct's label or module whose
                        // ground position, relative to the anchor, lies within 0.05 of the
                        // struct's.
                        foreach (Transform c in t) { Vector3 d0 = c.position - inst.Anchor; if (c.name == (pr.S.Label ?? pr.S.Module)) { if ((new Vector2(d0.x, d0.z) - m).magnitude < 0.05f) UnityEngine.Object.Destroy(c.gameObject); } }
                        // Cleared before the rebuild so the layout matches what BeforeBuild
                        // produces on the next full build.
                        pr.S.Burnt = false;
                        if (s_structure != null)
                        {
                            Realm ow = FefRealmBuild.Current; FefRealmBuild.Instance ox = FefRealmBuild.CurInst;
                            // Structure works from FefRealmBuild.Current and CurInst, so they
                            // point at this instance for the call and are put back in finally,
                            // even on failure.
                            try { FefRealmBuild.Current = inst.Realm; FefRealmBuild.CurInst = inst; s_structure.Invoke(null, new object[] { inst, pr.S, inst.Realm.Kit, new RealmRng(inst.Realm.Seed, "rebuild/" + pr.Idx), t }); }
                            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: rebuild: " + (e.InnerException ?? e).Message); }
                            finally { FefRealmBuild.Current = ow; FefRealmBuild.CurInst = ox; }
                        }
                        Applied++;
                    }
                    if (pr.Idx >= 0) Resident(inst, pr, t);
                }
        }

        /// <summary>
        /// The last state serial handled; -1 makes the first Tick run.
        /// </summary>
        private static int s_serial = -1;
        public static void Tick()
        {
            if (s_serial == FefRealmPlus.StateSerial) return;
            s_serial = FefRealmPlus.StateSerial;
            // Only places with built details are refreshed; a failure is logged per place, so the
            // others still update.
            foreach (FefRealmBuild.Instance inst in FefRealm.Instances.Values) if (inst.Details != null) { try { Refresh(inst); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: rebuild refresh: " + e.Message); } }
        }
    }

    // E at a builder's pile: bring materials to it, or once they're in, lend a hand.
    public class FefRebuildSite : MonoBehaviour, Hoverable, Interactable
    {
        public string Key;
        public int Idx;
        /// <summary>
        /// Time before which further presses are ignored.
        /// </summary>
        private float m_next;
        /// <summary>
        /// Looked up fresh on each use; null once the instance or project is gone, which blanks the
        /// hover text.
        /// </summary>
        private FefRebuild2.Project Pr => FefRealm.Find(Key)?.Realm is Realm r ? FefRebuild2.Projects(r, Key).FirstOrDefault(x => x.Idx == Idx) : null;
        /// <summary>
        /// The prompt shows "Bring wood and stone" until both materials are full, then "Lend a hand
        /// (hammer)".
        /// </summary>
        public string GetHoverText() { FefRebuild2.Project pr = Pr; if (pr == null) return ""; int[] v = FefRebuild2.Progress(Key, pr); bool needs = v[0] < pr.Wood || v[1] < pr.Stone; return FefLoc.L(FefRealmNpc.Loc("A builder's pile - " + pr.Name + "\nwood " + v[0] + "/" + pr.Wood + ", stone " + v[1] + "/" + pr.Stone + ", work " + v[2] + "/" + pr.Work + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (needs ? "Bring wood and stone" : "Lend a hand (hammer)"))); }
        public string GetHoverName() { return FefLoc.L("Builder's pile"); }
        public float GetHoverOffset() { return 0.6f; }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap, not a hold, by the local player counts, at most once every 2.5 seconds.
            if (hold || !(user is Player p) || p != Player.m_localPlayer || Time.time < m_next) return false;
            m_next = Time.time + 2.5f;
            p.Message(MessageHud.MessageType.Center, FefLoc.L(FefRebuild2.Give(p, Key, Idx)));
            return true;
        }
    }

    /// <summary>
    /// Hooks FefRealmBuild.BuildDetails to add rebuild state around the scene build.
    /// </summary>
    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefRebuild2_Build_Patch
    {
        private static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // The state is true only when there were no details before the call, so BeforeBuild
            // and AfterBuild run on fresh builds only.
            __state = inst != null && inst.Details == null;
            if (!__state) return;
            try { FefRebuild2.BeforeBuild(inst); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: rebuild: " + e.Message); }
        }

        private static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            // Also skipped when the build produced no details.
            if (!__state || inst == null || inst.Details == null) return;
            try { FefRebuild2.AfterBuild(inst, inst.Details.transform); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: rebuild: " + e.Message); }
        }
    }
}
