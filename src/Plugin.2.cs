using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    public static class FefPerf
    {
        public const string HarmonyId = "modmaker.fifthedition.perf";
        private static Harmony s_h;
        private static GameObject s_runnerGo;
        private static readonly System.Collections.Generic.Dictionary<MethodBase, Stat> s_stats = new System.Collections.Generic.Dictionary<MethodBase, Stat>();
        internal static long s_frameModTicks;
        internal static long s_frameWorstTicks;
        internal static Stat s_frameWorst;
        private static int s_depth;
        public static readonly System.Collections.Generic.List<string> DeepTargets = new System.Collections.Generic.List<string>();
        public static string LastReportPath = "";
        public static string LastSummary = "";

        public static bool Running { get; private set; }

        public static void Init()
        {
            CommandManager.Instance.AddConsoleCommand(new FefPerfCommand());
            GameObject go = new GameObject("FEF_PerfWatcher");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<FefPerfWatcher>();
        }

        public static string Start(float seconds, string label)
        {
            if (Running) return "fefperf: already running.";
            // Runs are limited to between 5 and 600 seconds.
            seconds = Mathf.Clamp(seconds, 5f, 600f);
            label = string.IsNullOrEmpty(label) ? System.DateTime.Now.ToString("HHmmss") : label;
            // Stats from the previous run are dropped here; Report reads s_stats after Stop, so
            // they stay in place until the next Start.
            s_stats.Clear();
            s_h = new Harmony(HarmonyId);
            HarmonyMethod pre = new HarmonyMethod(AccessTools.Method(typeof(FefPerf), nameof(Pre)));
            HarmonyMethod post = new HarmonyMethod(AccessTools.Method(typeof(FefPerf), nameof(Post)));
            int ok = 0, failed = 0;
            foreach (System.Collections.Generic.KeyValuePair<MethodBase, Stat> kv in Targets())
            {
                try
                {
                    s_h.Patch(kv.Key, pre, post);
                    // A stat is registered only after the patch succeeds, so the "ok" count
                    // matches the entries in s_stats.
                    s_stats[kv.Key] = kv.Value;
                    ok++;
                }
                catch (System.Exception e)
                {
                    failed++;
                    Debug.LogWarning("[FEF perf] can't time " + kv.Value.Name + ": " + e.Message);
                }
            }
            s_runnerGo = new GameObject("FEF_PerfRunner");
            Object.DontDestroyOnLoad(s_runnerGo);
            // Begin is called right after AddComponent, so the runner's first Update already sees
            // the label and end time.
            s_runnerGo.AddComponent<FefPerfRunner>().Begin(seconds, label, ok, failed);
            Running = true;
            return "fefperf: timing " + ok + " methods for " + seconds + " s (label \"" + label + "\")" + (failed > 0 ? ", " + failed + " skipped" : "") + ". Play normally; the report is written when it ends.";
        }

        internal static void Stop()
        {
            // Unpatching removes only patches with this HarmonyId, leaving the mod's own patches
            // in place.
            try { s_h?.UnpatchSelf(); }
            catch (System.Exception e) { Debug.LogWarning("[FEF perf] unpatch: " + e.Message); }
            s_h = null;
            Running = false;
            if (s_runnerGo != null) Object.Destroy(s_runnerGo);
            s_runnerGo = null;
        }

        public struct PerfState
        {
            public long T;
            public long M;
        }

        /// <summary>
        /// Increments the shared nesting depth before taking the stamps, so the memory read is not
        /// included in the timed interval; the timestamp is taken last so the least profiler work
        /// falls inside it.
        /// </summary>
        private static void Pre(out PerfState __state)
        {
            s_depth++;
            __state.M = System.GC.GetTotalMemory(false);
            __state.T = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        private static void Post(PerfState __state, MethodBase __originalMethod)
        {
            // Both deltas are taken first, before any lookup, so the bookkeeping below does not
            // add to this call's measured time.
            long dt = System.Diagnostics.Stopwatch.GetTimestamp() - __state.T;
            // The memory delta is an estimate: a collection during the call can make it negative,
            // and allocations from other threads are counted too; only positive deltas are added
            // to Bytes.
            long dm = System.GC.GetTotalMemory(false) - __state.M;
            s_depth--;
            // Methods that failed to patch never enter s_stats, so their calls are ignored; a null
            // original method is skipped the same way.
            if (__originalMethod == null || !s_stats.TryGetValue(__originalMethod, out Stat s))
                return;
            s.Ticks += dt;
            s.Calls++;
            if (dm > 0) s.Bytes += dm;
            if (dt > s.MaxTicks) s.MaxTicks = dt;
            // Only groups starting with "mod" feed the per-frame totals that FefPerfRunner reads
            // and resets each frame; game, vanilla and deep timings would double count time
            // already inside mod callbacks.
            if (s.Group[0] == 'm')
            {
                s_frameModTicks += dt;
                if (dt > s_frameWorstTicks)
                {
                    s_frameWorstTicks = dt;
                    s_frameWorst = s;
                }
            }
        }

        private static bool Timeable(MethodBase m)
        {
            if (m == null || m.IsAbstract || m.ContainsGenericParameters) return false;
            if (m.DeclaringType == null || m.DeclaringType.ContainsGenericParameters) return false;
            // The profiler's own types are excluded so the runner's Update and these hooks are
            // never timed.
            if (m.DeclaringType == typeof(FefPerf) || m.DeclaringType == typeof(FefPerfRunner)) return false;
            // Methods without an IL body, such as extern or runtime-implemented ones, cannot be
            // patched; some types throw here, which also counts as not timeable.
            try { if (m.GetMethodBody() == null) return false; }
            catch { return false; }
            return true;
        }

        private static string Nice(MethodBase m) => (m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name;

        private static System.Collections.Generic.Dictionary<MethodBase, Stat> Targets()
        {
            System.Collections.Generic.Dictionary<MethodBase, Stat> d = new System.Collections.Generic.Dictionary<MethodBase, Stat>();
            Assembly asm = typeof(FefPerf).Assembly;

            System.Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (System.Type t in types)
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.ContainsGenericParameters) continue;
                foreach (string n in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    // DeclaredOnly with no parameters picks the Unity message declared on this
                    // exact type, so a base class Update is listed under its own type and not
                    // twice.
                    MethodInfo mi = t.GetMethod(n, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                    if (Timeable(mi) && !d.ContainsKey(mi))
                        d[mi] = new Stat { Name = Nice(mi), Group = "mod " + n };
                }
            }

            foreach (MethodBase orig in Harmony.GetAllPatchedMethods().ToList())
            {
                Patches info = Harmony.GetPatchInfo(orig);
                if (info == null) continue;
                bool ours = false;
                foreach (System.Collections.ObjectModel.ReadOnlyCollection<Patch> list in new[] { info.Prefixes, info.Postfixes, info.Finalizers })
                    foreach (Patch p in list)
                    {
                        // Patches from other assemblies are ignored, and so are this profiler's
                        // own hooks, which matters if Targets runs while a previous Harmony
                        // instance is still attached.
                        if (p.PatchMethod == null || p.PatchMethod.DeclaringType == null || p.PatchMethod.DeclaringType.Assembly != asm || p.owner == FefPerf.HarmonyId) continue;
                        ours = true;
                        MethodInfo m = p.PatchMethod;
                        if (Timeable(m) && !d.ContainsKey(m))
                            d[m] = new Stat { Name = Nice(m) + "  ->  " + Nice(orig), Group = "mod patch" };
                    }
                // A transpiler from this assembly also marks the game method as ours, though it
                // has no separate patch method to time.
                if (info.Transpilers.Any(p => p.PatchMethod?.DeclaringType?.Assembly == asm)) ours = true;
                // The game method is timed as a whole, so its figure includes the time of our
                // prefixes and postfixes listed separately.
                if (ours && Timeable(orig) && orig.DeclaringType.Assembly != asm && !d.ContainsKey(orig))
                    d[orig] = new Stat { Name = Nice(orig), Group = "game method (incl. our patches)" };
            }

            foreach (string tgt in DeepTargets)
            {
                int dot = tgt.LastIndexOf('.');
                // Each entry must be "Type.Method"; a dot at index 0 or no dot at all is skipped.
                // All overloads with that name are added.
                if (dot <= 0) continue;
                System.Type t = AccessTools.TypeByName(tgt.Substring(0, dot));
                if (t == null) { Debug.LogWarning("[FEF perf] no type " + tgt); continue; }
                string name = tgt.Substring(dot + 1);
                foreach (MethodInfo mi in AccessTools.GetDeclaredMethods(t))
                    if (mi.Name == name && Timeable(mi) && !d.ContainsKey(mi))
                        d[mi] = new Stat { Name = Nice(mi) + " (deep)", Group = "deep (inside the above)" };
            }

            foreach (string[] v in new[]{ new[] { "ZNetScene", "Update" }, new[] { "ZDOMan", "Update" }, new[] { "Hud", "Update" },
                    new[] { "Minimap", "Update" }, new[] { "EnvMan", "Update" }, new[] { "GameCamera", "LateUpdate" },
                    new[] { "MonoUpdaters", "Update" }, new[] { "MonoUpdaters", "FixedUpdate" }, new[] { "MonoUpdaters", "LateUpdate" },
                    new[] { "Player", "Update" }, new[] { "Player", "FixedUpdate" }, new[] { "Character", "FixedUpdate" }, new[] { "ZNet", "Update" },
                    new[] { "SpawnSystem", "UpdateSpawning" }, new[] { "WearNTearUpdater", "UpdateWear" } })
            {
                System.Type t = AccessTools.TypeByName(v[0]);
                if (t == null) continue;
                MethodBase mi = null;
                // DeclaredMethod can throw when the name is overloaded; such entries are skipped
                // instead of aborting the whole run.
                try { mi = AccessTools.DeclaredMethod(t, v[1]); } catch { }
                if (Timeable(mi) && !d.ContainsKey(mi))
                    d[mi] = new Stat { Name = Nice(mi), Group = "vanilla (for scale)" };
            }
            return d;
        }

        internal class Stat
        {
            public string Name;
            public string Group;
            public long Ticks;
            public long Calls;
            public long MaxTicks;
            public long Bytes;
        }

        internal static string Report(string label, float seconds, System.Collections.Generic.List<float> frames,
            System.Collections.Generic.List<string> spikes, int gc0, int gc1, int gc2, long allocBytes, int ok, int failed, string context)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // n is at least 1 so per-frame averages never divide by zero on an empty run.
            int n = Mathf.Max(1, frames.Count);
            System.Collections.Generic.List<float> fs = frames.OrderBy(x => x).ToList();
            float avg = frames.Count > 0 ? frames.Average() : 0f;
            // Nearest-rank percentile over the sorted frames: with 200 frames, p95 reads index
            // (int)(0.95*199) = 189.
            float Pct(float q) => fs.Count == 0 ? 0f : fs[Mathf.Clamp((int)(q * (fs.Count - 1)), 0, fs.Count - 1)];
            double tickMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            System.Collections.Generic.List<Stat> mod = s_stats.Values.Where(s => s.Group.StartsWith("mod")).ToList();
            // Converts summed ticks to milliseconds per recorded frame; at a 10 MHz Stopwatch,
            // 5,000,000 ticks over 500 frames is 1 ms/frame.
            System.Func<System.Collections.Generic.IEnumerable<Stat>, double> msf = s => s.Sum(x => x.Ticks) * tickMs / n;

            sb.AppendLine("Fifth Edition Fantasy 1.8.0 - performance profile \"" + label + "\" - " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(context);
            sb.AppendLine(string.Format("Frames: {0} in {1:0.0} s  |  avg {2:0.00} ms ({3:0} fps)  median {4:0.00}  p95 {5:0.00}  p99 {6:0.00}  max {7:0.00} ms",
                frames.Count, seconds, avg, avg > 0 ? 1000f / avg : 0, Pct(.5f), Pct(.95f), Pct(.99f), fs.Count > 0 ? fs[fs.Count - 1] : 0));
            sb.AppendLine(string.Format("Frames over 33 ms: {0}   over 50 ms: {1}   over 100 ms: {2}",
                frames.Count(f => f > 33), frames.Count(f => f > 50), frames.Count(f => f > 100)));
            sb.AppendLine(string.Format("Garbage collections: gen0 {0}, gen1 {1}, gen2 {2}   |   managed allocation (estimate) {3:0.0} KB/frame, {4:0.0} MB total",
                gc0, gc1, gc2, allocBytes / 1024.0 / n, allocBytes / 1048576.0));
            sb.AppendLine(string.Format("Mod time (our callbacks + our patches): {0:0.000} ms/frame = {1:0.0}% of the frame;  mod garbage {2:0.0} KB/frame",
                msf(mod), avg > 0 ? 100.0 * msf(mod) / avg : 0, mod.Sum(x => x.Bytes) / 1024.0 / n));

            foreach (System.Linq.IGrouping<string, Stat> g in mod.GroupBy(s => s.Group).OrderByDescending(g => g.Sum(x => x.Ticks)))
                sb.AppendLine(string.Format("   {0,-20} {1,8:0.000} ms/frame   ({2} methods with calls)", g.Key, msf(g), g.Count(x => x.Calls > 0)));
            sb.AppendLine("Timed methods: " + ok + (failed > 0 ? " (" + failed + " could not be timed)" : ""));
            sb.AppendLine();

            void Table(string title, System.Collections.Generic.IEnumerable<Stat> rows, int max, bool byBytes = false)
            {
                sb.AppendLine("== " + title);
                sb.AppendLine(string.Format("{0,10} {1,10} {2,10} {3,10} {4,10}  {5}", "ms/frame", "calls/fr", "us/call", "worst ms", "KB/frame", "method"));
                // Methods never called are left out, which also keeps the us/call column from
                // dividing by zero calls.
                foreach (Stat s in (byBytes ? rows.Where(x => x.Calls > 0).OrderByDescending(x => x.Bytes) : rows.Where(x => x.Calls > 0).OrderByDescending(x => x.Ticks)).Take(max))
                    sb.AppendLine(string.Format("{0,10:0.0000} {1,10:0.0} {2,10:0.0} {3,10:0.00} {4,10:0.0}  {5}",
                        s.Ticks * tickMs / n, (double)s.Calls / n, s.Ticks * tickMs * 1000.0 / s.Calls, s.MaxTicks * tickMs, s.Bytes / 1024.0 / n, s.Name));
                sb.AppendLine();
            }
            Table("Mod: heaviest callbacks and patches (sorted by total time)", mod, 60);
            // The pre-sorted list is copied so Table's own ordering by total time applies only
            // among the 25 worst spikes.
            Table("Mod: worst single calls (spike sources)", mod.OrderByDescending(x => x.MaxTicks).Take(25).ToList(), 25);
            Table("Mod: most garbage (managed allocations; garbage collections are what cause the stutters)", mod, 30, true);
            Table("Game methods we patch (total time, vanilla + our patches)", s_stats.Values.Where(s => s.Group == "game method (incl. our patches)"), 40);
            Table("Vanilla, for scale", s_stats.Values.Where(s => s.Group == "vanilla (for scale)"), 20);
            Table("Deep: methods inside the above (their time is also counted in their callers)", s_stats.Values.Where(s => s.Group.StartsWith("deep")), 40);

            sb.AppendLine("== Slowest frames (frame ms | mod ms that frame | heaviest single mod call)");
            foreach (string s in spikes) sb.AppendLine("   " + s);
            return sb.ToString();
        }
    }

    public class FefPerfRunner : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<float> _frames = new System.Collections.Generic.List<float>(20000);
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>> _spikes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>>();
        private float _end;
        private float _seconds;
        private float _start;
        private string _label;
        private int _ok, _failed;
        private bool _first = true;
        private int _gc0, _gc1, _gc2;
        private long _lastMem;
        private long _alloc;

        public void Begin(float seconds, string label, int ok, int failed)
        {
            _seconds = seconds;
            _label = label;
            _ok = ok;
            _failed = failed;
            _start = Time.realtimeSinceStartup;
            _end = _start + seconds;
            _gc0 = System.GC.CollectionCount(0);
            _gc1 = System.GC.CollectionCount(1);
            _gc2 = System.GC.CollectionCount(2);
            _lastMem = System.GC.GetTotalMemory(false);
        }

        private void Update()
        {
            // The first frame's delta and any counts from the patching frame are dropped, because
            // patching itself makes that frame slow.
            if (_first)
            {
                _first = false;
                FefPerf.s_frameModTicks = 0;
                FefPerf.s_frameWorstTicks = 0;
                FefPerf.s_frameWorst = null;
                return;
            }

            float dt = Time.unscaledDeltaTime * 1000f;
            _frames.Add(dt);
            long mem = System.GC.GetTotalMemory(false);
            // Only growth is summed; a drop means a collection ran, and that frame's new
            // allocations are lost from the estimate.
            if (mem > _lastMem) _alloc += mem - _lastMem;
            _lastMem = mem;
            double tickMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Frames over 25 ms are kept with the mod time and the heaviest mod call seen in that
            // frame.
            if (dt > 25f)
                _spikes.Add(new System.Collections.Generic.KeyValuePair<float, string>(dt,
                    string.Format("{0,7:0.0} ms | mod {1,6:0.00} ms | {2}", dt, FefPerf.s_frameModTicks * tickMs,
                        FefPerf.s_frameWorst != null ? string.Format("{0} {1:0.00} ms", FefPerf.s_frameWorst.Name, FefPerf.s_frameWorstTicks * tickMs) : "-")));
            // Reset every frame so the totals describe only the frame that just ended; hooks run
            // after this Update count toward the next frame.
            FefPerf.s_frameModTicks = 0;
            FefPerf.s_frameWorstTicks = 0;
            FefPerf.s_frameWorst = null;

            if (Time.realtimeSinceStartup < _end) return;
            Finish();
        }

        private string Context()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                Player lp = Player.m_localPlayer;
                sb.Append("Scene: ");
                if (lp != null)
                    sb.AppendFormat("pos {0:0},{1:0},{2:0}  biome {3}  race {4}  class {5}  ",
                        lp.transform.position.x, lp.transform.position.y, lp.transform.position.z, lp.GetCurrentBiome(),
                        Race.Get(lp) ?? "Human", PlayerClass.Get(lp)?.ToString() ?? "none");
                sb.AppendFormat("players {0}  characters {1}  ", Player.GetAllPlayers().Count, Character.GetAllCharacters().Count);
                // The instance map is private, so it is read through reflection; a missing field
                // leaves the count out.
                System.Collections.ICollection inst = ZNetScene.instance != null ? Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue() as System.Collections.ICollection : null;
                if (inst != null) sb.AppendFormat("net objects {0}  ", inst.Count);
                sb.AppendFormat("screen {0}x{1}  vsync {2}  targetFps {3}", Screen.width, Screen.height, QualitySettings.vSyncCount, Application.targetFrameRate);
                Assembly self = typeof(FefPerf).Assembly;
                int ongui = 0;
                System.Collections.Generic.Dictionary<string, int> counts = new System.Collections.Generic.Dictionary<string, int>();
                foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    if (mb == null || !mb.isActiveAndEnabled || mb.GetType().Assembly != self) continue;
                    System.Type t = mb.GetType();
                    counts[t.Name] = counts.TryGetValue(t.Name, out int c) ? c + 1 : 1;
                    if (t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null) ongui++;
                }
                sb.AppendLine();
                sb.AppendFormat("Live mod components: {0} (of which {1} have OnGUI): ", counts.Values.Sum(), ongui);
                sb.Append(string.Join(", ", counts.OrderByDescending(k => k.Value).Select(k => k.Key + " x" + k.Value)));
            }
            catch (System.Exception e) { sb.Append(" (context error: " + e.Message + ")"); }
            return sb.ToString();
        }

        private void Finish()
        {
            string report;
            try
            {
                // Only the 25 slowest frames go into the report.
                System.Collections.Generic.List<string> spikes = _spikes.OrderByDescending(k => k.Key).Take(25).Select(k => k.Value).ToList();
                report = FefPerf.Report(_label, Time.realtimeSinceStartup - _start, _frames, spikes,
                    System.GC.CollectionCount(0) - _gc0, System.GC.CollectionCount(1) - _gc1, System.GC.CollectionCount(2) - _gc2,
                    _alloc, _ok, _failed, Context());
            }
            catch (System.Exception e) { report = "fefperf report failed: " + e; }
            // Stop runs after Report and even when it failed, so patches are always removed once
            // the run ends; it also destroys this runner.
            FefPerf.Stop();
            try
            {
                // The label is part of the file name, so reusing a label overwrites the earlier
                // report.
                string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-perf-" + _label + ".txt");
                System.IO.File.WriteAllText(path, report);
                FefPerf.LastReportPath = path;
            }
            catch (System.Exception e) { Debug.LogWarning("[FEF perf] write: " + e.Message); }
            string[] lines = report.Split('\n');
            // The first eight lines cover the header, context and summary figures shown in the
            // console.
            string head = string.Join("\n", lines.Take(8));
            FefPerf.LastSummary = head;
            Jotunn.Logger.LogInfo("[FEF perf]\n" + report);
            try { Console.instance?.Print(FefLoc.L("fefperf done: " + FefPerf.LastReportPath + "\n" + head)); } catch { }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("fefperf: report written (" + _label + ")"));
        }
    }
}
