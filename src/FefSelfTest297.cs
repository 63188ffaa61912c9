/*
 * Runs a performance bench as a coroutine. It picks the scenarios from a filter, and for each one
 * it sets up a test place with creatures, companions, a generated town, a flying mount or UI
 * switching. It then records frame times over a clean window, and over a second window with the
 * fefperf profiler running. Each run adds a FefPerfBench.Scenario to the shared FefPerfBench.Run
 * list, which holds its times, notes, sampler and profiler result; Judge then fills in its budget
 * lines. P9 always runs first and times load stamps and first spawns. Midday, clear weather and
 * god mode are held during the runs and restored at the end, before the report is written and any
 * FAIL line fails the last step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Phase 8 performance bench. <c>fefselftest perfbench [filter]</c> - several scenarios,
/// each measured clean (own frame times) and with fefperf on (same window), each twice,
/// then a report and the budget check. filter = scenario ids joined by +.
/// </summary>
public static class FefSelfTest297
{
    /// <summary>
    /// Level given to every P3 ring creature, both at setup and when the churn callback respawns
    /// one; it also appears in the scenario notes.
    /// </summary>
    public const int FoeLevel = 3;

    /// <summary>
    /// Scenario ids that actually run. An empty filter runs all of them. An id that is known but
    /// not listed here is logged as not built and skipped, so P10 only ever produces that log line.
    /// </summary>
    private static readonly string[] Built = new[] { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9" };

    /// <summary>
    /// Warm-up seconds before the clean window (P4 uses 10 instead). The same value is reused as
    /// extra slack when waiting for fefperf, and as the northward distance of the fallback field.
    /// </summary>
    public const float Warm = 20;
    /// <summary>
    /// Length in seconds of each measured window, clean and profiled alike; P4 uses 30 instead.
    /// </summary>
    public const float Window = 60;
    /// <summary>
    /// Each scenario, and each P4 biome, is measured this many times as separate Scenario entries
    /// numbered from 1.
    /// </summary>
    public const int Reps = 2;

    /// <summary>
    /// Every id that Run looks up must have an entry here, because both the skipped-scenario log
    /// and the scenario title index this dictionary directly.
    /// </summary>
    private static readonly Dictionary<string, string> Titles = new()
    {
        { "P1", "Idle at the base, no creatures nearby" },
        { "P2", "Realm Forge town with townsfolk" },
        { "P3", "Combat: 4 companions against 12 bestiary creatures with real models" },
        { "P4", "Per biome, normal spawns" },
        { "P5", "Stress: 40 real-model creatures in view" },
        { "P6", "Flying a mount at speed" },
        { "P7", "Races: 4 generated races, full gear" },
        { "P8", "UI: inventory, Character tab, codex, crafting" },
        { "P9", "Load: menu, world, first spawns" },
        { "P10", "Multiplayer: host + client" },
    };

    /// <summary>Fixed test place.</summary>
    private static readonly Vector3 Home = new(-21, 0, -24);
    /// <summary>Open field candidates: the first in this order with a reasonably level area
    /// above the water and outside realms wins.</summary>
    private static readonly Vector3[] FieldCandidates =
    {
        new(-21, 0, 30), new(35, 0, -24), new(-75, 0, -24), new(-21, 0, -80), new(30, 0, 30),
    };

    /// <summary>
    /// Twelve entries, one per P3 ring slot. SpawnFoe picks an entry by slot index, so a creature
    /// respawned by the churn callback is always the same kind as the one it replaces.
    /// </summary>
    private static readonly string[] Foes =
    {
        "GiantRat", "GiantSpider", "GiantFrog", "GiantPoisonousSnake", "PhaseSpider",
        "GiantRat", "GiantSpider", "GiantFrog", "GiantPoisonousSnake", "GiantRat",
        "GiantSpider", "PhaseSpider",
    };

    /// <summary>
    /// P4 runs once per entry as a sub-scenario, so six biomes at two reps each gives twelve P4
    /// runs. A biome the world doesn't have is dropped from the report.
    /// </summary>
    private static readonly Heightmap.Biome[] Biomes =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
        Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
    };

    /// <summary>
    /// Assertion used inside step actions: it throws with the message, so the rest of that action
    /// is not run.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Sends an admin command line through FefAdmin.RunForTest and logs the line together with the
    /// reply it returns.
    /// </summary>
    private static void Fef(string line, Action<string> Log)
    {
        string msg = FefAdmin.RunForTest(line);
        Log("  > " + line + ": " + msg);
    }

    /// <summary>Creature ids whose real-model prefab is loaded, in ordinal order.</summary>
    private static List<string> StressIds()
    {
        // Merges both id sources. Distinct keeps an id found in both sources only once.
        IEnumerable<string> all = FefCreatureModels.Applied.Concat(FefCreaturePartModels.Ids).Distinct();
        // Keeps only ids whose "FEF_" prefab the scene knows. With no ZNetScene the filter rejects
        // every id and the list is empty.
        var ids = all.Where(i => ZNetScene.instance != null && ZNetScene.instance.GetPrefab("FEF_" + i) != null).ToList();
        // An ordinal sort gives the same order on every machine and culture, so P5's 40 spawns and
        // P9's spawn sequence repeat identically between runs.
        ids.Sort(StringComparer.Ordinal);
        return ids;
    }

    /// <summary>
    /// Fixed settings: local time fixed at midday, clear weather.
    /// </summary>
    private static void Fixed(bool on)
    {
        // Does nothing without an environment manager. Run calls this with true at each scenario
        // setup and with false once in the final step.
        EnvMan env = EnvMan.instance;
        if (env == null) return;
        env.m_debugTimeOfDay = on;
        env.m_debugTime = 0.5f;
        env.SetForceEnvironment(on ? "Clear" : "");
    }

    /// <summary>Terrain height (falls back to the generator).</summary>
    private static float WorldY(Vector3 p)
    {
        float y;
        // Prefers the ground height of a loaded zone. Otherwise it falls back to the world
        // generator's height, and to a flat 40 if neither system exists.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out y))
            return y;
        var wg = WorldGenerator.instance;
        return wg == null ? 40 : wg.GetHeight(p.x, p.z);
    }

    /// <summary>Ground for props near foot level.</summary>
    private static float Ground(Vector3 p) => WorldY(p);

    /// <summary>Picks the fight field: level land above the water and away from realms.</summary>
    private static Vector3 PickField(Action<string> Log)
    {
        // Sea level comes from the zone system, or defaults to 30 when there is none.
        float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
        // Candidates are tried in array order and the first one that passes is used, so reordering
        // the array changes where P3, P5, P6 and P7 take place.
        foreach (Vector3 cand in FieldCandidates)
        {
            var wg = WorldGenerator.instance;
            // Without a world generator no candidate can be measured, so the loop stops and the
            // Home-based fallback below is used.
            if (wg == null) break;
            float h = wg.GetHeight(cand.x, cand.z);
            float lo = h, hi = h;
            // Samples eight points 45 degrees apart on a 9 m circle, plus the centre, and tracks
            // their lowest and highest height. For example, a centre at 35 with ring heights from
            // 33 to 38 gives lo 33, hi 38 and a spread of 5, so that field is rejected.
            for (int i = 0; i < 8; i++)
            {
                Vector3 radial = Quaternion.Euler(0, i * 45, 0) * new Vector3(0, 0, 9);
                float wgh = wg.GetHeight(cand.x + radial.x, cand.z + radial.z);
                lo = Mathf.Min(lo, wgh);
                hi = Mathf.Max(hi, wgh);
            }

            // A field is accepted only if even its lowest point is more than 0.5 m above the sea,
            // the spread is under 4 m, and no realm instance covers the centre. With the sea at
            // 30, a lowest point of 30.4 already fails.
            if (lo > sea + 0.5f && hi - lo < 4 && FefRealm.InstanceAt(cand) == null)
            {
                Log("  field " + cand.ToString("0") + " (ground " + h.ToString("0.0") + ", spread " + (hi - lo).ToString("0.0") + " m)");
                // The returned y is the generator height of the centre, not the zone ground height
                // that WorldY would give.
                return new Vector3(cand.x, h, cand.z);
            }

            Log("  field " + cand.ToString("0") + " skipped (lowest " + lo.ToString("0.0") + ", spread " + (hi - lo).ToString("0.0") + ")");
        }

        // When every candidate fails, the field is Home moved Warm metres north, at (-21, ground,
        // -4).
        return new Vector3(Home.x, WorldY(Home), Home.z + Warm);
    }

    /// <summary>Spawns creature <paramref name="i"/> in the P3 ring, level 3. Null if the
    /// prefab wasn't built.</summary>
    private static Character SpawnFoe(int i, Vector3 center, Action<string> Log)
    {
        // The slot index wraps over Foes, so slot i and slot i + 12 get the same kind.
        string id = Foes[i % Foes.Length];
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_" + id) : null;
        if (prefab == null)
        {
            Log?.Invoke("  no prefab FEF_" + id);
            return null;
        }

        // Slot i sits at i * 30 degrees, so twelve slots close the circle. Even slots are 5 m out
        // and odd slots 7 m out. The ring's centre is 4 m north of the field centre; slot 3, for
        // instance, lands at 90 degrees, 7 m out, at field centre + (7, 0, 4).
        Vector3 off = Quaternion.Euler(0, i * 30, 0) * new Vector3(0, 0, 5 + ((i % 2) * 2));
        Vector3 pos = center + off + new Vector3(0, 0, 4);
        pos.y = Ground(pos) + 0.3f;
        // Looking along -off turns each creature toward the ring's own centre.
        var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-off));
        var ch = go.GetComponent<Character>();
        // Returns null both when the prefab is missing and when the instance has no Character;
        // only a Character gets the level.
        if (ch != null) ch.SetLevel(FoeLevel);
        return ch;
    }

    /// <summary>
    /// Networked objects with a valid view are claimed first and then destroyed through ZNetScene.
    /// Anything else is destroyed with plain Unity Destroy, and null is ignored.
    /// </summary>
    private static void Remove(GameObject go)
    {
        if (go == null) return;
        var zn = go.GetComponent<ZNetView>();
        if (zn != null && zn.IsValid())
        {
            zn.ClaimOwnership();
            ZNetScene.instance.Destroy(go);
        }
        else
            UnityEngine.Object.Destroy(go);
    }

    private static void ClearDrops(Vector3 c, float r)
    {
        // Scans every ItemDrop in the scene and compares squared distances, so no square root is
        // taken; with r = 40 the limit is 1600.
        foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (d != null && (d.transform.position - c).sqrMagnitude < r * r)
                Remove(d.gameObject);
    }

    /// <summary>
    /// P9: the launch and world load times (reported, no budget), then each real-model
    /// creature kind and the four companion classes spawned once, 30 m away, timing
    /// Instantiate plus the next frame, and removed again.
    /// </summary>
    private static IEnumerator P9(Player player, FefSelfTest120.StepFn Step, Action<string> Log, FefPerfBench.Scenario s)
    {
        // P9 is one run with no reps and no clean or profiled window. Its report holds only the
        // timing entries added below.
        s.Where = "the base; each first spawn 30 m away, then removed";
        yield return Step("perfbench P9: launch and world load times", () =>
        {
            Log("  " + FefPerfLoadStamps.Summary());
            // Only positive stamps are recorded. The launch stamp is optional, but a missing
            // world-load stamp fails the step.
            if (FefPerfLoadStamps.LaunchToMenuMs > 0)
                s.Times.Add(new KeyValuePair<string, double>("launch to main menu", FefPerfLoadStamps.LaunchToMenuMs));
            if (FefPerfLoadStamps.WorldLoadMs > 0)
                s.Times.Add(new KeyValuePair<string, double>("world start to first frame in the world", FefPerfLoadStamps.WorldLoadMs));
            E(FefPerfLoadStamps.WorldLoadMs > 0, "no world load stamp (" + FefPerfLoadStamps.Summary() + ")");
            Vector3 at = Home;
            at.y = WorldY(at);
            // God mode is turned on here; Run's final step puts back the state it saved before any
            // scenario.
            player.SetGodMode(true);
            player.TeleportTo(at + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
        }, 8);

        var first = new List<KeyValuePair<string, float>>();
        List<string> stress = StressIds();
        // All first spawns happen at the same spot, 30 m north of Home.
        Vector3 spot = Home + new Vector3(0, 0, 30);

        foreach (string id in stress)
        {
            // The ids were already filtered for loaded prefabs; the null check only guards against
            // a prefab that has disappeared since then.
            var prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
            if (prefab == null) continue;
            Vector3 pos = spot;
            pos.y = WorldY(pos) + 0.3f;
            // The stopwatch covers only Instantiate. The length of the frame after the yield is
            // added to it, so 12 ms for Instantiate plus a 40 ms frame records 52, which then
            // counts as over 50 ms.
            var sw = Stopwatch.StartNew();
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            float inst = (float)sw.Elapsed.TotalMilliseconds;
            yield return null; // into the game's frame
            float next = Time.unscaledDeltaTime * 1000;
            first.Add(new KeyValuePair<string, float>(id, inst + next));
            // The extra yield after Remove keeps the destruction out of the frame that the next
            // kind's spawn measures.
            Remove(go);
            yield return null;
        }

        // The four companion classes are timed the same way, with FefHire.Spawn taking the place
        // of Instantiate.
        foreach (string p in new[] { "Fighter", "Cleric", "Wizard", "Paladin" })
        {
            Vector3 cp = spot;
            cp.y = WorldY(cp);
            var sw = Stopwatch.StartNew();
            Character hire = FefHire.Spawn(player, new HireSpec { Name = "Bench " + p, Race = "Human", Class = p }, cp, cp);
            float inst = (float)sw.Elapsed.TotalMilliseconds;
            yield return null;
            float next = Time.unscaledDeltaTime * 1000;
            first.Add(new KeyValuePair<string, float>("companion " + p, inst + next));
            if (hire != null) Remove(hire.gameObject);
            yield return null;
        }

        // End is stamped before the report step, so the report step's own time falls outside the
        // scenario.
        s.End = DateTime.Now;

        yield return Step("perfbench P9: first spawns", () =>
        {
            E(first.Count > 0, "nothing spawned");
            // Sorted worst first for the top-ten entries and the five worst names in the log.
            var order = first.OrderByDescending(k => k.Value).ToList();
            s.Times.Add(new KeyValuePair<string, double>("first spawns: " + first.Count + " kinds, total", first.Sum(k => k.Value)));
            // Counts first spawns whose Instantiate plus next frame came to more than 50 ms.
            s.Times.Add(new KeyValuePair<string, double>("first spawns over 50 ms (count)", first.Count(k => k.Value > 50)));
            foreach (KeyValuePair<string, float> k in order.Take(10))
                s.Times.Add(new KeyValuePair<string, double>("first spawn " + k.Key + " (Instantiate + next frame)", k.Value));
            s.Notes = "loading is measured on its own (no hitch budget); a first spawn = Instantiate + the next frame's length";
            Log("  " + first.Count + " first spawns, total " + first.Sum(k => k.Value).ToString("0") + " ms, worst " + string.Join(", ", order.Take(5).Select(k => k.Key + " " + k.Value.ToString("0")).ToArray()));
            // Judge turns the recorded times into the Budget lines logged below; P9's own notes
            // say it has no hitch budget.
            FefPerfBench.Judge(s);
            foreach (string b in s.Budget)
                Log("  " + b);
        }, 0.1f);
    }

    /// <summary>
    /// Registers Run as the perfbench self-test command, with its help text.
    /// </summary>
    [FefScope("perfbench", "v297", new string[] { },
        Doc = "Phase 8 performance bench: fixed scenarios measured clean + with fefperf (its own cost taken out), each twice, budgets; filter: scenario ids joined by + (P1+P3); built: P1-P9")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // An empty filter runs every built id. Otherwise "p1 + p3" becomes P1 and P3, and empty
        // pieces are dropped. Duplicates are kept, so P1+P1 measures P1's set twice.
        List<string> want = string.IsNullOrEmpty(filter)
            ? Built.ToList()
            : filter.Split('+').Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0).ToList();
        // Only the first P9 is moved to the front, so "P3+P9" runs P9 and then P3.
        if (want.Remove("P9")) want.Insert(0, "P9"); // load measurements first
        // The shared Run list is emptied so that the report and the final budget check cover only
        // this call.
        FefPerfBench.Run.Clear();
        // The player's god mode is saved here and restored in the final step, because scenario
        // setups force it on.
        bool god0 = player.InGodMode();

        yield return Step("perfbench: the scenarios asked for exist", () =>
        {
            // An id unknown to FefPerfBench fails the step and names every unknown id at once.
            List<string> unknown = want.Where(w => !FefPerfBench.Ids.Contains(w)).ToList();
            E(unknown.Count == 0, "no scenario " + string.Join(", ", unknown.ToArray()) + " (P1-P10)");
            foreach (string missing in want.Where(w => !Built.Contains(w)))
                Log("  " + missing + " (" + Titles[missing] + "): not built yet - skipped");
            Log("  build " + FefPerfBench.Build + ", scenarios " + string.Join("+", want.Where(w => Built.Contains(w)).ToArray()) + ", each " + Reps + " times");
            if (FefPerfBench.Build != "Release")
                Log("  NOTE: a Debug build - the budgets are for the Release build (selftest-round -Configuration Release)");
            // fefperf must be idle, because each profiled window starts it and then waits for its
            // result.
            E(!FefPerf.Running, "fefperf is already running");
        }, 0.1f);

        // Known ids that aren't built were logged above and never reach this loop.
        foreach (string id in want.Where(w => Built.Contains(w)))
        {
            if (id == "P9")
            {
                // The P9 coroutine's yields are passed on one at a time, so its steps run in
                // sequence inside this coroutine.
                var load = new FefPerfBench.Scenario { Id = "P9", Title = Titles["P9"], Rep = 1, Start = DateTime.Now, OtherGames = FefPerfBench.OtherGames() };
                FefPerfBench.Run.Add(load);
                IEnumerator loadSteps = P9(player, Step, Log, load);
                while (loadSteps.MoveNext())
                    yield return loadSteps.Current;
                continue;
            }

            // P4 gets one sub per biome name; every other id gets a single empty sub, which leaves
            // titles and tags without a suffix.
            var subs = id == "P4" ? Biomes.Select(b => b.ToString()).ToList() : new List<string> { "" };
            foreach (string sub in subs)
                for (int rep = 1; rep <= Reps; rep++)
                {
                    // The Scenario is added before setup; a skipped P4 biome removes it again
                    // further down.
                    var s = new FefPerfBench.Scenario { Id = id, Sub = sub, Title = Titles[id] + (sub.Length > 0 ? " - " + sub : ""), Rep = rep };
                    FefPerfBench.Run.Add(s);
                    // These locals are filled by setup, used by the callbacks and the cleanup
                    // through their closures, and are fresh for each run.
                    var placed = new List<Character>();
                    var hires = new List<FefHireling>();
                    Vector3 center = Vector3.zero;
                    Character steed = null;
                    bool skip = false;
                    // P4 uses a 10 s warm-up and a 30 s window to keep its twelve runs short.
                    float warm = id == "P4" ? 10 : Warm;
                    float window = id == "P4" ? 30 : Window;
                    // The tag names the run in step titles, for example "P4 Swamp#2".
                    string tag = id + (sub.Length > 0 ? " " + sub : "") + "#" + rep;

                    yield return Step("perfbench " + tag + ": set up", () =>
                    {
                        // The player's existing companions are removed before each setup, so those
                        // left by an earlier run don't load this one's frames.
                        player.SetGodMode(true);
                        foreach (FefHireling h in FefHire.Mine(player).ToList())
                            Remove(h.gameObject);

                        Fixed(true);
                        // P1 and P8 stay at Home, and return ends the setup there.
                        if (id == "P1" || id == "P8")
                        {
                            Vector3 p = Home;
                            p.y = WorldY(p);
                            player.TeleportTo(p + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
                            s.Where = "the base " + p.ToString("0") + (id == "P8" ? ", inventory / Character tab / codex / crafting open in turn (15 s each)" : ", camera turning 6 deg/s, 6 m back");
                            return;
                        }

                        if (id == "P2")
                        {
                            // Realms left over from an earlier bench, with seeds starting "perf ",
                            // are removed before the build.
                            foreach (RealmRecord r in FefRealm.Records.ToList())
                                if (r.Seed.StartsWith("perf ")) Fef("realm remove " + r.Key, Log);
                            // The stopwatch times the whole build command, and the result is
                            // recorded as a time of its own.
                            var sw = Stopwatch.StartNew();
                            Fef("realm build perf capital kind=town site=capital biome=plains time=noon weather=clear level=5", Log);
                            s.Times.Add(new KeyValuePair<string, double>("realm build (server: generate, furnish, instance)", sw.Elapsed.TotalMilliseconds));
                            s.Where = "the Realm Forge town \"perf capital\" (plains capital, level 5), camera turning 6 deg/s";
                            return;
                        }

                        if (id == "P4")
                        {
                            var biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), sub);
                            Vector3? at = FefBatchSteps.FindBiome(biome, 1f, biome == Heightmap.Biome.Mountain ? 400f : Window);
                            // Setting skip lets the code after the step drop this biome; the step
                            // itself succeeds.
                            if (at == null) { skip = true; s.Where = "no " + sub + " in this world"; return; }
                            center = at.Value;
                            player.TeleportTo(center + Vector3.up * 1.5f, Quaternion.LookRotation(Vector3.forward), true);
                            s.Where = sub + " at " + center.ToString("0") + ", normal spawns (god mode), camera turning 6 deg/s";
                            return;
                        }

                        // P3, P5, P6 and P7 share the picked field, with the player standing 9 m
                        // south of its centre.
                        center = PickField(Log);
                        Vector3 at2 = center + new Vector3(0, 0, -9);
                        at2.y = WorldY(at2);
                        player.TeleportTo(at2 + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
                        // Only P3 and P5 turn ghost mode on, but the cleanup turns it off for
                        // every scenario.
                        if (id == "P3" || id == "P5")
                            player.SetGhostMode(true);
                        s.Where = "field " + center.ToString("0") + ", you 9 m south" + (id == "P3" || id == "P5" ? " in ghost + god mode" : "") + ", camera sweeping +-30 deg";
                    }, id == "P4" ? 3 : 8);

                    // A skipped run is taken out of Run so it is neither judged nor reported, and
                    // continue moves on to the next rep.
                    if (skip)
                    {
                        Log("  " + s.Where + " - skipped");
                        FefPerfBench.Run.Remove(s);
                        continue;
                    }

                    if (id == "P4")
                    {
                        // Waits up to 40 s of game time for the teleport to finish and the zone to
                        // load, then goes on either way.
                        float giveUp = Time.time + 40;
                        while (Time.time < giveUp && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(center)))
                            yield return null;
                    }

                    // P2: too big for the one-frame setup step - the server's generation time
                    // is its own measurement
                    if (id == "P2")
                    {
                        // Real time is stamped before entering, so the notes can state how long
                        // the whole enter wait took.
                        float t0 = Time.realtimeSinceStartup;
                        yield return Step("perfbench " + tag + ": enter the town", () => { Fef("realm open perf_capital", Log); }, 11);
                        yield return Step("perfbench " + tag + ": in the town", () =>
                        {
                            // The realm instance around the player supplies its own build time and
                            // placed-object count.
                            FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
                            E(inst != null, "not inside a realm after realm open");
                            s.Times.Add(new KeyValuePair<string, double>("enter: town details + townsfolk (BuildDetails)", inst.BuildMs));
                            s.Times.Add(new KeyValuePair<string, double>("enter: objects placed (count)", inst.BuildObjects));
                            s.Notes = "townsfolk and decor of the generated town; enter wait " + (Time.realtimeSinceStartup - t0).ToString("0") + " s";
                        }, 1);
                    }

                    if (id == "P3")
                    {
                        yield return Step("perfbench " + tag + ": 4 companions and 12 creatures", () =>
                        {
                            // The stopwatch covers all sixteen spawns in the one frame of this
                            // step.
                            var sw = Stopwatch.StartNew();
                            string[] kinds = new[] { "Fighter", "Cleric", "Wizard", "Paladin" };
                            for (int i = 0; i < 4; i++)
                            {
                                // Companions stand at x -3, -1, 1 and 3, 4 m south of the centre,
                                // between the player and the ring.
                                Vector3 cp = center + new Vector3(-3 + (2 * i), 0, -4);
                                cp.y = Ground(cp);
                                var h = FefHire.Spawn(player, new HireSpec { Name = "Bench " + kinds[i], Race = "Human", Class = kinds[i] }, cp, cp).GetComponent<FefHireling>();
                                // Level 5 is written to the network data. The saved settings make
                                // each companion follow and attack, so the fight starts on its
                                // own.
                                h.View.GetZDO().Set(FefHire.ZLevel, 5);
                                HireSettings cfg = h.Settings; cfg.Stay = false; cfg.Aggro = HireAggro.Aggressive;
                                h.SaveSettings(cfg);
                                hires.Add(h);
                            }

                            for (int i = 0; i < 12; i++)
                            {
                                Character ch = SpawnFoe(i, center, Log);
                                if (ch != null) placed.Add(ch);
                            }

                            s.Times.Add(new KeyValuePair<string, double>("spawn 4 companions + 12 creatures (one frame)", sw.Elapsed.TotalMilliseconds));
                            // The counts are checked after the spawn time has already been
                            // recorded.
                            E(hires.Count == 4, "companions " + hires.Count);
                            E(placed.Count == 12, "creatures " + placed.Count + " of 12");
                            s.Notes = "creatures " + string.Join(", ", Foes) + " (level " + FoeLevel + "); companions level 5 Fighter, Cleric, Wizard, Paladin (Aggressive)";
                        }, 0.5f);
                    }
                    else if (id == "P5")
                    {
                        yield return Step("perfbench " + tag + ": 40 real-model creatures", () =>
                        {
                            // The 40 spawns cycle through the ids; with 7 ids, for example, each
                            // kind appears five or six times.
                            List<string> ids = StressIds();
                            E(ids.Count > 0, "no creature with a real model loaded");
                            var sw = Stopwatch.StartNew();
                            for (int i = 0; i < 40; i++)
                            {
                                GameObject prefab = ZNetScene.instance.GetPrefab("FEF_" + ids[i % ids.Count]);
                                if (prefab == null) continue;
                                // A grid of 9 columns, 3 m apart from x -12 to 12, with rows 3 m
                                // apart starting at z -2. Index 39 falls in row 4, column 3, at
                                // (-3, 10).
                                Vector3 sp = center + new Vector3(-12 + (3 * (i % 9)), 0, -2 + (3 * (i / 9)));
                                sp.y = Ground(sp) + 0.3f;
                                var go = UnityEngine.Object.Instantiate(prefab, sp, Quaternion.LookRotation(Vector3.back));
                                var ch = go.GetComponent<Character>();
                                if (ch != null)
                                {
                                    // Taming keeps the crowd idle. An exception from SetTamed is
                                    // ignored, and the creature is still counted.
                                    try { ch.SetTamed(true); } catch { }
                                    placed.Add(ch);
                                }
                            }

                            s.Times.Add(new KeyValuePair<string, double>("spawn 40 creatures (one frame)", sw.Elapsed.TotalMilliseconds));
                            // A prefab that vanished between StressIds and here is skipped, which
                            // makes this count come up short.
                            E(placed.Count == 40, "creatures " + placed.Count + " of 40");
                            s.Notes = "creatures (tamed, idle): " + string.Join(", ", ids.Take(40).ToArray());
                        }, 0.5f);
                    }
                    else if (id == "P6")
                    {
                        yield return Step("perfbench " + tag + ": summon the gryphon", () => { FairySteed.Summon(player, FefFlyingSteed.PrefabName, "Gryphon", 1e9f); }, 2);
                        yield return Step("perfbench " + tag + ": in the saddle, climbing", () =>
                        {
                            steed = FairySteed.MySteeds(player).FirstOrDefault(FefFlyingSteed.IsFlyer);
                            E(steed != null, "no gryphon came");
                            FefMounted.TestRoll = 20;
                            Sadle sl = steed.GetComponent<Tameable>().m_saddle;
                            // The player is placed 1.5 m to the steed's right of the saddle so
                            // that the saddle interaction is within reach.
                            player.transform.position = sl.transform.position + steed.transform.right * 1.5f; // within use range
                            sl.Interact(player, false, false); // -> onto the steed
                            // The climb flag stays set for the whole of this step's wait. The next
                            // step clears it, and from then on the Underfoot callback steers.
                            FefFlyingSteed.TestAscend = true; // the climb, through the real control path
                        }, 6);
                        yield return Step("perfbench " + tag + ": flying", () =>
                        {
                            FefFlyingSteed.TestAscend = false;
                            E(FefFlyingSteed.RiddenBy(player) == steed, "not riding the gryphon");
                            s.Notes = "the gryphon on a 150 m circle round the field, 25-45 m above the ground, camera following";
                        }, 0.5f);
                    }
                    else if (id == "P7")
                    {
                        yield return Step("perfbench " + tag + ": 4 races in full gear with capes and wings", () =>
                        {
                            // The Female flag alternates with i, so Skyfolk and Aesborn are
                            // spawned female.
                            string[] races = { "Fairy", "Skyfolk", "Owlkin", "Aesborn" };
                            for (int i = 0; i < 4; i++)
                            {
                                Vector3 cp = center + new Vector3(-3 + (2 * i), 0, -4);
                                cp.y = Ground(cp);
                                var h = FefHire.Spawn(player, new HireSpec { Name = "Bench " + races[i], Race = races[i], Class = "Fighter", Female = i % 2 == 1 }, cp, cp).GetComponent<FefHireling>();
                                // Clearing the follow target and setting Stay keeps the four
                                // standing where they were spawned.
                                h.Ai.SetFollowTarget(null);
                                HireSettings s2 = h.Settings; s2.Stay = true; h.SaveSettings(s2);
                                Inventory inv = h.Hum.GetInventory();
                                // Gear is emptied first, so each companion wears only the five
                                // listed pieces. An item that can't be added is logged, not
                                // asserted.
                                h.Hum.UnequipAllItems();
                                inv.RemoveAll();
                                foreach (string wear in new[] { "FEF_ARM_HalfPlateHelm", "FEF_ARM_HalfPlateChest", "FEF_ARM_HalfPlateLegs", "CapeDeerHide", FefSelfTest180.PrefabOf("WingsFlying") })
                                {
                                    var item = inv.AddItem(wear, 1, 1, 0, 0, "", false);
                                    if (item != null) h.ToggleEquip(item);
                                    else Log("  couldn't give " + wear);
                                }
                                hires.Add(h);
                            }

                            E(hires.Count == 4, "companions " + hires.Count);
                            s.Notes = "Fairy, Skyfolk, Owlkin, Aesborn companions (standing): half plate, deer-hide cape, Wings of Flying";
                        }, 3);
                    }

                    // Counted by the P3 churn callback and logged in the profiled step.
                    var replaced = 0;
                    int uiStep = 0;
                    string[] ui = { "inventory", "character", "bestiary", "crafting" };
                    // Both callbacks go to the bench camera and stay null for scenarios that don't
                    // set them.
                    Action Churn = null;
                    Action Underfoot = null;
                    if (id == "P3") Churn = () =>
                    {
                        // A destroyed or dead slot is refilled through SpawnFoe with the same
                        // index, so it gets the same kind and ring position. The null log keeps
                        // respawns quiet.
                        for (int i = 0; i < placed.Count; i++)
                            if (placed[i] == null || placed[i].IsDead())
                            {
                                Character c = SpawnFoe(i, center, null);
                                if (c != null) { placed[i] = c; replaced++; }
                            }
                        // keep the four companions topped up
                        foreach (FefHireling h in hires)
                        {
                            var hum = h != null ? h.GetComponent<Character>() : null;
                            // Healing to full on each call keeps the companions alive through the
                            // warm-up and both windows.
                            if (hum != null && !hum.IsDead()) hum.SetHealth(hum.GetMaxHealth());
                        }
                    };
                    // Each call advances uiStep, and every fifteenth call opens the next section.
                    // Calls 0, 15, 30 and 45 open inventory, character, bestiary and crafting, and
                    // call 60 starts over.
                    if (id == "P8") Churn = () =>
                    {
                        // one menu section per 15 steps, in turn
                        if (uiStep % 15 == 0) FefRibbon.Go(ui[uiStep / 15 % ui.Length]); uiStep++;
                    };
                    // Keeps the ridden gryphon circling the field centre inside a height band
                    // above the ground.
                    if (id == "P6") Underfoot = () =>
                    {
                        // circle the centre at 150 m, 25-45 m above the ground
                        if (steed != null)
                        {
                            // Only the horizontal offset counts, so height doesn't change the
                            // distance.
                            Vector3 off = steed.transform.position - center; off.y = 0;
                            float dist = off.magnitude;
                            Vector3 away = dist > 0.1f ? off / dist : Vector3.forward;
                            // The tangent moves the gryphon around the circle. The inward pull is
                            // scaled by (dist - 150) / 50, clamped to ±1: at 175 m it pulls inward
                            // at 0.5, at 200 m or more at full strength, and at 100 m it pushes
                            // outward at full strength.
                            Vector3 tang = Vector3.Cross(Vector3.up, away);
                            Vector3 pull = dist > 0.1f ? -off / dist : Vector3.zero;
                            float alt = WorldY(steed.transform.position), fy = steed.transform.position.y;
                            FefFlyingSteed.TestMove = (tang + pull * Mathf.Clamp((dist - 150) / 50, -1, 1)).normalized;
                            // Climbs below 25 m above the ground and descends above 45 m; between
                            // the two, both flags are off.
                            FefFlyingSteed.TestAscend = fy < alt + 25;
                            FefFlyingSteed.TestDescend = fy > alt + 45;
                        }
                    };
                    // The face value is 30 for P3, P5 and P7, 0 for P6 and P8, and 360 for P1, P2
                    // and P4, matching the camera described in each scenario's Where text.
                    float face = id == "P3" || id == "P5" || id == "P7" ? 30 : id == "P8" || id == "P6" ? 0 : 360;
                    FefPerfBenchCam cam = FefPerfBenchCam.Begin(player, face, Churn, Underfoot);
                    // The warm-up wait uses game time. Churn and Underfoot already run during it.
                    yield return new WaitForSeconds(warm);

                    s.Start = DateTime.Now;
                    s.OtherGames = FefPerfBench.OtherGames();
                    // CPU time and wall time are stamped together at the start of the clean
                    // window.
                    TimeSpan cpu0 = FefPerfBench.CpuTime();
                    float wall0 = Time.realtimeSinceStartup;

                    FefPerfSampler clean = FefPerfSampler.Begin(window);
                    // The clean window gets 15 s of slack; if the sampler hasn't finished by then,
                    // the step below fails.
                    float until = Time.realtimeSinceStartup + window + 15;
                    while (!clean.Done && Time.realtimeSinceStartup < until)
                        yield return null;
                    // Process CPU seconds divided by wall seconds, with the wall time floored at 1
                    // s. For example, 90 s of CPU over 60 s gives 150, meaning more than one core
                    // was busy.
                    s.ProcCpuPct = 100 * (FefPerfBench.CpuTime() - cpu0).TotalSeconds / Math.Max(1, Time.realtimeSinceStartup - wall0);
                    // A one-second pause separates the clean window from the steps and the
                    // profiled window that follow.
                    yield return new WaitForSeconds(1);
                    s.Clean = clean;
                    yield return Step("perfbench " + tag + ": clean window (" + window.ToString("0") + " s, no profiler)", () =>
                    {
                        E(clean.Done, "the clean window didn't finish");
                        E(clean.Frames.Count > 100, "only " + clean.Frames.Count + " frames");
                        var sorted = clean.Frames.OrderBy(x => x).ToList();
                        // Percentiles are read by index from the sorted frames: with 1000 frames,
                        // p50, p95 and p99 are entries 500, 950 and 990. The assertion of more
                        // than 100 frames keeps those indexes within range.
                        Log("  " + sorted.Count + " frames, p50 " + sorted[sorted.Count / 2].ToString("0.00") + " p95 " + sorted[(int)(sorted.Count * 0.95f)].ToString("0.00") + " p99 " + sorted[(int)(sorted.Count * 0.99f)].ToString("0.00") + " max " + sorted[sorted.Count - 1].ToString("0.0") + " ms, over 50 ms " + clean.Hitches.Count + "; draw calls " + clean.DrawCalls.ToString("0") + ", tris " + clean.Triangles.ToString("0") + "; heap " + (clean.HeapEnd / 1048576.0).ToString("0") + " MB, unity " + (clean.UnityTotalEnd / 1048576.0).ToString("0") + " MB; gpu " + clean.Gpu + "; other games " + s.OtherGames + ", cpu " + s.ProcCpuPct.ToString("0") + "%");
                    }, 0.1f);

                    // The label is unique per id, sub and rep, for example bench-P4Swamp-2, and is
                    // used to tell that LastRun belongs to this window.
                    string label = "bench-" + id + sub + "-" + rep;
                    // LastRun is cleared first, so the wait loop below can't accept an earlier
                    // run's result.
                    FefPerf.LastRun = null;
                    string started = FefPerf.Start(window, label);
                    // The profiled window is allowed Warm seconds beyond its length before the
                    // step gives up on it.
                    until = Time.realtimeSinceStartup + window + Warm;
                    while ((FefPerf.Running || FefPerf.LastRun == null) && Time.realtimeSinceStartup < until)
                        yield return null;

                    yield return Step("perfbench " + tag + ": profiled window (" + window.ToString("0") + " s, fefperf)", () =>
                    {
                        Log("  " + started);
                        E(FefPerf.LastRun != null && FefPerf.LastRun.Label == label, "fefperf didn't finish (" + (FefPerf.LastRun?.Label ?? "none") + ")");
                        s.Prof = FefPerf.LastRun;
                        // Logs the mod's per-frame cost with the profiler's overhead taken out,
                        // next to the uncorrected figure, the allocations, and the hitches counted
                        // overall and against the mod.
                        Log("  mod " + FefPerfBench.ModMs(s).ToString("0.000") + " ms/frame (uncorrected " + FefPerfBench.RawModMs(s).ToString("0.000") + ", fefperf " + s.Prof.HookUs.ToString("0.00") + " us/hook, overhead " + FefPerfBench.OverheadMs(s).ToString("0.000") + " ms/frame), " + FefPerfBench.ModKb(s).ToString("0.0") + " KB/frame, hitches " + s.Prof.Hitches.Count + " (by the mod " + FefPerfBench.ModHitches(s) + "); report " + FefPerf.LastReportPath);
                        // The top five methods are shown per frame, divided by the profiled frame
                        // count.
                        foreach (FefPerf.MethodStat m in FefPerfBench.Top(s, 5))
                            Log("    " + (m.MsPerFrame / FefPerfBench.ProfFrames(s)).ToString("0.0000") + " ms  " + m.Name);
                        if (id == "P3") Log("  creatures replaced during warm-up + windows: " + replaced);
                        if (id == "P6" && steed != null)
                            Log("  gryphon at " + steed.transform.position.ToString("0") + ", " + (FefFlyingSteed.Flying(steed) ? "flying" : "NOT flying"));
                    }, 0.1f);
                    // End is stamped before cleanup, and the camera is stopped first, so the
                    // callbacks no longer respawn creatures or steer the steed while things are
                    // removed.
                    s.End = DateTime.Now;
                    cam.Stop();
                    yield return Step("perfbench " + tag + ": clean up", () =>
                    {
                        if (id == "P6")
                        {
                            // The steed's test inputs are reset here, because the same controls
                            // would otherwise still act during later scenarios.
                            FefFlyingSteed.TestMove = Vector3.zero; FefFlyingSteed.TestAscend = false; FefFlyingSteed.TestDescend = false; // restore for the other scenarios
                            player.StopDoodadControl();
                            FairySteed.DismissMine(player);
                        }
                        if (id == "P8")
                            FefRibbon.CloseExcept(null);
                        foreach (Character ch in placed)
                            if (ch != null) Remove(ch.gameObject);
                        foreach (FefHireling h in hires)
                            if (h != null) Remove(h.gameObject);
                        // Drops from P3's fight are cleared within 40 m of the field centre.
                        if (id == "P3") ClearDrops(center, 40);
                        player.SetGhostMode(false);
                        if (id == "P2")
                        {
                            Fef("realm leave", Log);
                        }
                        // Judging happens after cleanup, using the times, sampler and profiler
                        // data already stored on the scenario.
                        FefPerfBench.Judge(s);
                        foreach (string b in s.Budget)
                            Log("  " + b);
                    }, id == "P2" ? 11 : 3);
                    if (id == "P2")
                    {
                        // The town is removed in a step of its own, after the leave command.
                        yield return Step("perfbench " + tag + ": town removed", () =>
                        {
                            foreach (RealmRecord r in FefRealm.Records.ToList())
                                if (r.Seed.StartsWith("perf ")) Fef("realm remove " + r.Key, Log);
                        }, 1);
                    }
                }
        }

        yield return Step("perfbench: report written", () =>
        {
            // Restores the weather, the time of day, the saved god mode and the player's position
            // at Home before writing the report.
            Fixed(false);
            player.SetGodMode(god0);
            Vector3 p = Home;
            p.y = WorldY(p);
            player.TeleportTo(p + Vector3.up * 0.5f, Quaternion.LookRotation(Vector3.forward), true);
            // Write builds the report from the whole Run list and returns its path.
            string path = FefPerfBench.Write();
            Log("  " + path + " (+ .json); tools\\perfbench.ps1 copies them to Claude outputs\\perf\\ and appends history.json");
        }, 0.1f);
        yield return Step("perfbench: within the budgets (\u00a78.2)", () =>
        {
            // Collects every FAIL budget line across all runs, each prefixed like "P4Swamp#2", so
            // the final step lists every run that broke a budget.
            var over = FefPerfBench.Run.SelectMany(s => s.Budget.Where(b => b.StartsWith("FAIL")).Select(b => s.Id + s.Sub + "#" + s.Rep + " " + b)).ToList();
            E(over.Count == 0, string.Join(" | ", over.ToArray()));
        }, 0.1f);
    }
}
