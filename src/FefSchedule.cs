using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FairyRace
{
    // The realm's own clock and the townsfolk's day. With LiveClock on, a place that is not a deep realm
    // follows the world's hour; otherwise it keeps the realm's own time, and the four periods are read off
    // that hour. Each NPC's plan for the period comes from its job: work by day, the tavern or home in the
    // evening, home at night, and guards mostly on patrol.
    public static class FefSchedule
    {
        public static ConfigEntry<bool> Live, Work, Guards;
        public static int Walks = 0, Arrivals = 0, Hidden = 0, Woken = 0, Swings = 0, GuardHits = 0, Alarms = 0, Attached = 0;
        public const float Join = 6f;
        public static float TestFrac = -1f; // admin TEST HOUR for tests
        public static string LastRoute = "";

        public static void Init(ConfigFile cfg)
        {
            Live = cfg.Bind("3 Realm Forge", "LiveClock", false,
                FairyRacePlugin.AdminOnly("Realm Forge places follow the world's clock instead of keeping the hour they were made at, and their townsfolk keep a day: work by day, the tavern in the evening, home at night."));
            Work = cfg.Bind("3 Realm Forge", "TownWork", true,
                FairyRacePlugin.AdminOnly("Townsfolk at work: tool swings, smiths at the forge, farmers tending the fields, guards walking a round by the gate."));
            Guards = cfg.Bind("3 Realm Forge", "GuardsFight", true,
                FairyRacePlugin.AdminOnly("Town guards go for hostile creatures that come into their place (outside turn-based fights)."));
        }

        public static bool LiveClock => Live != null && Live.Value;
        public static bool WorkOn => FefLife2.On && (Work == null || Work.Value);
        public static bool GuardsOn => WorkOn && (Guards == null || Guards.Value);

        // ---- the clock ----------------------------------------------------------------------------------
        public static FefSlot SlotAt(float frac)
        {
            // Wraps any hour fraction into 0..1 first, so 1.3 reads as 0.3 (Morning) and -0.1 as
            // 0.9 (Night).
            frac -= Mathf.Floor(frac);
            // Night spans midnight: from 0.86 up to 1 and from 0 up to 0.24, so it is the only
            // period split in two.
            if (frac < 0.24f || frac >= 0.86f) return FefSlot.Night;
            if (frac < 0.40f) return FefSlot.Morning;
            if (frac < 0.72f) return FefSlot.Work;
            return FefSlot.Evening;
        }

        public static float Frac(Realm r)
        {
            // Any TestFrac of zero or more overrides every realm and the live clock alike.
            if (TestFrac >= 0f) return TestFrac;
            // A deep realm never follows the world's hour, even with LiveClock on; a null realm
            // does follow it.
            if (LiveClock && EnvMan.instance != null && (r == null || r.AnchorMode != "deep")) return EnvMan.instance.GetDayFraction();
            // Without a realm clock the hour is 0.5, which SlotAt reads as Work.
            return r?.Time == null ? 0.5f : (float)r.Time.Frac;
        }

        public static FefSlot Slot(Realm r) => SlotAt(Frac(r));

        // ---- jobs and plans, pure ------------------------------------------------------------------------
        // The job is read off what the authored role says. Governor, bard and landlady keep the default
        // round, deliberately. Guard/watchman and soldier and sentry: bandits are the one thing that may not
        // be guards, so a 'Turncoat Watchman' stays on the default round.
        public static string JobOf(string role)
        {
            var r = (role ?? "").ToLowerInvariant();
            // Patterns match substrings of the lowered role, so 'blacksmith' hits 'smith' and
            // 'watchman' hits 'watch'.
            bool M(string pat) => System.Text.RegularExpressions.Regex.IsMatch(r, pat);
            // Excluded roles are matched first, so 'Turncoat Watchman' returns no job before the
            // guard pattern can see 'watch'.
            if (M("bandit|turncoat|smuggler|prisoner")) return "";
            if (M("guard|watch|soldier|sentry|warden|captain|marshal")) return "guard";
            // Order decides ties: a role matching several patterns gets the first job listed.
            if (M("farmer|farmhand|gardener|shepherd|herder")) return "farmer";
            if (M("miner|prospector")) return "miner";
            if (M("woodcut|lumber|forester")) return "woodcutter";
            if (M("smith|forge|armou?rer|smelter")) return "smith";
            return "";
        }

        // What someone does next. `tavern` is whether this place has one worth sitting in; where it has none
        // the evening sends people home, and guards keep patrolling.
        public static string Plan(string job, FefSlot slot, int roll, bool tavern, bool workplace)
        {
            // Guards go home at night only on a roll below 30, and reach the tavern only in the
            // evening, where one exists, on a roll below 35.
            if (job == "guard")
                return slot == FefSlot.Night ? (roll < 30 ? "home" : "patrol")
                     : slot == FefSlot.Evening ? (tavern && roll < 35 ? "tavern" : "patrol")
                     : "patrol";
            // Any other non-empty job: work all day where a workplace exists, otherwise errands in
            // the morning and strolling in the work period.
            if (job.Length > 0)
            {
                if (slot == FefSlot.Night) return "home";
                if (slot == FefSlot.Evening) return tavern && roll < 60 ? "tavern" : "home";
                return workplace ? "work" : (slot == FefSlot.Morning ? "errand" : "stroll");
            }
            // No job: the default round, with the evening tavern on a roll below 50.
            if (slot == FefSlot.Night) return "home";
            if (slot == FefSlot.Morning) return "errand";
            if (slot == FefSlot.Evening) return tavern && roll < 50 ? "tavern" : "home";
            return roll < 50 ? "stroll" : "errand";
        }

        // ---- the roads -----------------------------------------------------------------------------------
        // A straight line between two castings passes through the middle of whatever is between them. The
        // layout's sidewalks are polylines that the lots were cast along, so a walk too long to go straight is
        // routed on that graph: the node nearest each end, Dijkstra between them for the shortest road, then
        // on to the destination. A route is only used when it is not much longer than walking there; a place
        // with no road between the two points keeps the straight line, and so does anyone already close.
        class Graph
        {
            public readonly List<Vector2> P = new List<Vector2>();
            public readonly List<List<int>> Adj = new List<List<int>>();
        }
        /// <summary>
        /// The graph is built once per layout and lives as long as that layout; later changes to
        /// its roads are not picked up.
        /// </summary>
        static readonly ConditionalWeakTable<RLayout, Graph> s_graphs = new ConditionalWeakTable<RLayout, Graph>();

        static Graph GraphOf(RLayout L)
        {
            if (s_graphs.TryGetValue(L, out var g)) return g;
            g = new Graph();
            var road = new List<int>();
            int ri = 0;
            foreach (var r in L.Roads ?? new List<List<double[]>>())
            {
                // prev is reset per road so the last point of one road is not chained to the first
                // of the next; road ids count from 1.
                int prev = -1; ri++;
                foreach (var pt in r)
                {
                    // A malformed point is skipped without resetting prev, so the points on either
                    // side of it are still linked.
                    if (pt == null || pt.Length < 2) continue;
                    int k = g.P.Count;
                    g.P.Add(new Vector2((float)pt[0], (float)pt[1]));
                    g.Adj.Add(new List<int>());
                    road.Add(ri);
                    if (prev >= 0) { g.Adj[prev].Add(k); g.Adj[k].Add(prev); }
                    prev = k;
                }
            }
            // Nodes of different roads that come within six metres of each other are joined, so a walk can
            // cross from one road to the next.
            for (int i = 0; i < g.P.Count; i++)
              for (int j = i + 1; j < g.P.Count; j++)
                if (road[i] != road[j] && (g.P[i] - g.P[j]).sqrMagnitude < 36f && !g.Adj[i].Contains(j))
                { g.Adj[i].Add(j); g.Adj[j].Add(i); }
            s_graphs.Add(L, g);
            return g;
        }

        public static List<Vector2> RoadRoute(RLayout L, Vector2 from, Vector2 to)
        {
            var direct = new List<Vector2> { to };
            float dist = (to - from).magnitude;
            // Short walks, and places without a layout, go straight.
            if (L == null || dist < 15f) return direct;
            var g = GraphOf(L);
            int a = Nearest(g, from), b = Nearest(g, to);
            // If either end is more than 40 m from any road node, the road is of no use and the
            // walk goes straight.
            if (a < 0 || b < 0 || (g.P[a] - from).magnitude > 40f || (g.P[b] - to).magnitude > 40f) return direct;
            int n = g.P.Count;
            var dd = new float[n]; var par = new int[n]; var done = new bool[n];
            for (int i = 0; i < n; i++) { dd[i] = float.MaxValue; par[i] = -1; }
            dd[a] = 0f;
            for (;;)
            {
                int u = -1; float best = float.MaxValue;
                for (int i = 0; i < n; i++) if (!done[i] && dd[i] < best) { best = dd[i]; u = i; }
                // Stops once the destination node is settled, or when no unsettled node is
                // reachable (u stays -1).
                if (u < 0 || u == b) break;
                done[u] = true;
                foreach (int v in g.Adj[u]) { float nd = dd[u] + (g.P[u] - g.P[v]).magnitude; if (nd < dd[v]) { dd[v] = nd; par[v] = u; } }
            }
            // The two end nodes lie on unconnected roads, so the walk goes straight.
            if (dd[b] == float.MaxValue) return direct;
            // The road walk may be at most 2.5 times the straight distance plus 20 m: for 20 m
            // straight, up to 70 m of road is allowed.
            if ((g.P[a] - from).magnitude + dd[b] + (to - g.P[b]).magnitude > dist * 2.5f + 20f) return direct;
            var way = new List<Vector2>();
            // Follows parents back from the destination node; the start node's parent is -1, which
            // ends the loop, so the start node is included.
            for (int k = b; k >= 0; k = par[k]) way.Add(g.P[k]);
            way.Reverse();
            var outv = new List<Vector2>(way);
            outv.Add(to);
            return outv;
        }

        static int Nearest(Graph g, Vector2 p)
        {
            int best = -1; float bd = float.MaxValue;
            for (int i = 0; i < g.P.Count; i++) { float d = (g.P[i] - p).sqrMagnitude; if (d < bd) { bd = d; best = i; } }
            return best;
        }

        // ---- casting points from the layout a realm was generated from -----------------------------------
        public static RStruct Building(Realm r, params string[] modules)
        {
            var L = r?.Layout;
            if (L == null) return null;
            // Returns the first usable struct in layout order; modules must match exactly, with a
            // null module compared as an empty string.
            return L.Structs.FirstOrDefault(s => s != null && !s.Burnt && !s.Ghost && !s.Field && !s.Tent
                && modules.Any(m => (s.Module ?? "") == m));
        }

        // The front of a struct, side metres across it, `out_` metres out from its front face; and the yaw
        // that faces back at it.
        public static Vector2 Front(RStruct s, float out_, float side, out Quaternion face)
        {
            // The struct's yaw is applied negated; the local point sits on -z, half the depth plus
            // out_ beyond the centre.
            var local = Quaternion.Euler(0f, -s.Rot, 0f) * new Vector3(side, 0f, -(s.D / 2f + out_));
            var dir = new Vector3(-local.x, 0f, -local.z); // back at the building
            // dir is only near zero when side is zero and out_ cancels half the depth; then no
            // facing is derived.
            face = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            return new Vector2(s.X + local.x, s.Z + local.z);
        }

        public static List<Vector2> FieldSpots(RStruct f, System.Random rng)
        {
            var rot = Quaternion.Euler(0f, -f.Rot, 0f);
            var spots = new List<Vector2>();
            foreach (var t in new[] { new Vector2(-0.3f, -0.3f), new Vector2(0.3f, -0.3f), new Vector2(0.3f, 0.3f), new Vector2(-0.3f, 0.3f) })
            {
                // The four spots sit at 30% of the width and depth from the centre, each jittered
                // by up to half a metre per axis before rotation.
                var w = rot * new Vector3(t.x * f.W + (float)(rng.NextDouble() - .5), 0f, t.y * f.D + (float)(rng.NextDouble() - .5));
                spots.Add(new Vector2(f.X + w.x, f.Z + w.z));
            }
            return spots;
        }

        // Every two seconds: drop the gone routines and give the hidden ones a chance to wake.
        static float s_next;
        public static void Tick()
        {
            // Throttles the pass to once every two seconds of game time.
            if (Time.time < s_next) return;
            s_next = Time.time + 2f;
            // Runs backwards so RemoveAt does not skip the entry that slides into the freed index.
            for (int i = FefRoutine.All.Count - 1; i >= 0; i--)
            {
                var r = FefRoutine.All[i];
                if (r == null) { FefRoutine.All.RemoveAt(i); continue; }
                if (r.IsHidden) r.MaybeWake();
            }
        }

        // ---- status ----------------------------------------------------------------------------------------
        public static string Status()
        {
            var pl = Player.m_localPlayer;
            var inst = pl != null ? FefRealm.InstanceAt(pl.transform.position) : null;
            var sb = new System.Text.StringBuilder();
            sb.Append("Clock: ").Append(LiveClock ? "live (the world's)" : "each place keeps its own hour")
              .Append(". Town work ").Append(WorkOn ? "on" : "off").Append(", guards ").Append(GuardsOn ? "fight" : "stand by").Append('.');
            if (inst != null)
            {
                var f = Frac(inst.Realm);
                sb.Append("\nHere (").Append(inst.Realm.Name).Append("): ")
                  .Append(Slot(inst.Realm).ToString().ToLowerInvariant())
                  .Append(" (").Append(f.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)).Append(")");
                // Only routines whose NPC data is present and who stand inside this instance, with
                // the 1.6 margin, are listed.
                var mine = FefRoutine.All.Where(x => x != null && x.Npc != null && x.Npc.Npc != null && inst.Contains(x.transform.position, 1.6f)).ToList();
                // At most 14 are written out; the rest are counted on one line.
                foreach (var r in mine.Take(14))
                    sb.Append("\n  ").Append(r.Npc.Npc.Name).Append(" (").Append(r.Npc.Npc.Role).Append("): ").Append(r.Doing)
                      .Append(r.IsHidden ? ", indoors" : "");
                if (mine.Count > 14) sb.Append("\n  ... and ").Append(mine.Count - 14).Append(" more");
            }
            sb.Append("\nWalks ").Append(Walks).Append(", arrivals ").Append(Arrivals).Append(", indoors for the night ").Append(Hidden)
              .Append(", tool swings ").Append(Swings).Append(", alarms ").Append(Alarms).Append(", guard blows ").Append(GuardHits).Append('.');
            return sb.ToString();
        }
    }

    // The tool swing: try the attack clip of what they carry, then a clip for the job, then Interact. Only
    // parameters the NPC's own Animator controller declares are set, because SetTrigger on a missing one
    // floods the log.
    public static class FefWorkAnim
    {
        static readonly System.Collections.Generic.Dictionary<UnityEngine.RuntimeAnimatorController, System.Collections.Generic.HashSet<string>> s_params
            = new System.Collections.Generic.Dictionary<UnityEngine.RuntimeAnimatorController, System.Collections.Generic.HashSet<string>>();

        public static bool Has(Animator a, string name)
        {
            if (a == null || string.IsNullOrEmpty(name) || a.runtimeAnimatorController == null) return false;
            if (!s_params.TryGetValue(a.runtimeAnimatorController, out var set))
            {
                set = new System.Collections.Generic.HashSet<string>();
                try { foreach (var p in a.parameters) set.Add(p.name); } catch { /* a controller the client lacks */ }
                // An empty read is not cached, so the next call tries the controller again instead
                // of reporting every parameter missing for good.
                if (set.Count == 0) return false; // nothing read: do not cache the emptiness against it
                s_params[a.runtimeAnimatorController] = set;
            }
            return set.Contains(name);
        }

        static readonly System.Collections.Generic.Dictionary<string, string> s_attack = new System.Collections.Generic.Dictionary<string, string>();
        public static string AttackOf(string item)
        {
            if (string.IsNullOrEmpty(item)) return "";
            if (s_attack.TryGetValue(item, out var v)) return v;
            var it = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            v = it?.m_itemData?.m_shared?.m_attack?.m_attackAnimation ?? "";
            // The lookup result, even an empty one, is cached only once ObjectDB exists; before
            // that each call retries.
            if (ObjectDB.instance != null) s_attack[item] = v; // not before the DB is up
            return v;
        }

        // What to try, best first: the attack of the carried tool, then those of the job's usual tools, each
        // as named and then with a 0 appended, and Interact last.
        public static System.Collections.Generic.IEnumerable<string> Candidates(string job, string right)
        {
            var a = new System.Collections.Generic.List<string> { AttackOf(right) };
            switch (job)
            {
                case "farmer": a.Add(AttackOf("Hoe")); a.Add(AttackOf("Cultivator")); break;
                case "miner": a.Add(AttackOf("PickaxeAntler")); a.Add(AttackOf("PickaxeBronze")); break;
                case "woodcutter": a.Add(AttackOf("AxeStone")); a.Add(AttackOf("AxeFlint")); break;
                case "guard": a.Add(AttackOf("SpearBronze")); a.Add(AttackOf("AxeBronze")); break;
                case "smith": a.Add(AttackOf("Hammer")); break;
            }
            // Empty attack names are dropped and duplicates kept once, so a carried tool that is
            // also a job tool is tried only once.
            foreach (var n in a.Where(x => !string.IsNullOrEmpty(x)).Distinct())
            { yield return n; yield return n + "0"; }
            yield return "interact";
        }

        public static bool Swing(Animator a, string job, string right)
        {
            foreach (var c in Candidates(job, right))
                if (Has(a, c)) { try { a.SetTrigger(c); FefSchedule.Swings++; return true; } catch { } }
            return false;
        }

        // The use animation of the forge, or else of the workbench, for a smith's crafting; 0 when neither
        // has one.
        static int s_forge = -1;
        public static int ForgeUse()
        {
            // Zero is cached only after the scene was searched; while ZNetScene is missing, 0 is
            // returned and the search runs again next time.
            if (s_forge >= 0) return s_forge;
            if (ZNetScene.instance == null) return 0;
            foreach (var pname in new[] { "forge", "piece_workbench" })
            {
                var st = ZNetScene.instance.GetPrefab(pname)?.GetComponent<CraftingStation>();
                if (st != null && st.m_useAnimation != 0) { s_forge = st.m_useAnimation; return s_forge; }
            }
            s_forge = 0; return 0;
        }
        /// <summary>
        /// The crafting value is set only where the controller declares that parameter.
        /// </summary>
        public static void Crafting(Animator a, int v) { if (Has(a, "crafting")) { try { a.SetInteger("crafting", v); } catch { } } }
    }
}
