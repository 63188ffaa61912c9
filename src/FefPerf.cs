/*
 * Profiles a timed play session by wrapping chosen methods in a Harmony Prefix/Postfix pair and
 * summing per-method time, call counts, worst single call and managed-memory growth. Start
 * calibrates the cost of one hook call on a tiny helper, builds the target set from this
 * assembly's tick methods, its Harmony patches, DeepTargets and a fixed vanilla list, patches each
 * one and hands the run to a runner object. Pre and Post share the s_stats table and the running
 * hook counter, and Post subtracts the calibrated hook cost from each measurement. Report and
 * SnapshotStats read the same tables once the run ends, and Stop removes every patch under
 * HarmonyId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace FairyRace
{
    // ============================================================
    // FEF DIAGNOSTICS - perf / lag / stutter / spike telemetry
    // ------------------------------------------------------------
    // A timed run patches a Prefix/Postfix pair around:
    //   - every MonoBehaviour tick method our assembly declares
    //   - every Harmony patch method our assembly owns, and the game
    //     methods those patches sit on
    //   - any extra "Type.Method" entries in DeepTargets
    //   - a fixed set of vanilla update methods, for scale
    // Per method it records time, calls, the worst single call and
    // managed allocation. The measured cost of a hook call is taken
    // out of every entry, and the report shows the raw figure too.
    // ------------------------------------------------------------

    public static class FefPerf
    {

        public static RunData LastRun;

        /// <summary>
        /// Stop removes only the patches registered under this id, and Targets skips patches owned
        /// by it, so the profiler never times its own hooks.
        /// </summary>
        public const string HarmonyId = "alvovex.fifthedition.perf";
        /// <summary>
        /// Keyed by the patched original method; Pre looks up __originalMethod here, and a miss
        /// leaves the call uncounted.
        /// </summary>
        private static readonly Dictionary<MethodBase, Stat> s_stats = new Dictionary<MethodBase, Stat>();
        private static Harmony s_h;
        private static GameObject s_runnerGo;
        /// <summary>
        /// Corrected ticks, uncorrected ticks and positive memory growth of outermost mod calls
        /// only, so nested mod calls are not counted twice.
        /// </summary>
        internal static long s_modTicksTotal;
        internal static long s_rawModTicksTotal;
        /// <summary>
        /// Nesting depth of mod-group calls currently on the stack; Pre marks a call as outermost
        /// when this is zero.
        /// </summary>
        private static int s_modDepth;
        internal static long s_modBytesTotal;
        internal static bool s_frameWorstGc;

        // extra methods to time, written as "Type.Method"
        public static readonly List<string> DeepTargets = new List<string>();

        /// <summary>
        /// Post adds outermost mod time here and records the heaviest single mod call, its Stat and
        /// whether a gen0 collection happened during it.
        /// </summary>
        internal static long s_frameModTicks;
        internal static long s_frameWorstTicks;
        internal static Stat s_frameWorst;

        private static int s_depth;

        // calibration
        internal static long s_hooks;
        /// <summary>
        /// Calibrated ticks per hook call, and the part of that cost that falls between Pre's
        /// timestamp and Post's timestamp.
        /// </summary>
        internal static long s_hookTicks;
        internal static long s_selfTicks;

        // ---------------- timing ----------------
        // A Prefix/Postfix pair around each instrumented method. Pre may run
        // more than once before Post when hooks nest, so the start time, the
        // GC/memory baseline and the hook count travel in the per-call state.
        // Post takes the calibrated cost of every hook call made in between
        // (and its own share inside the window) out of the raw time.
        internal struct PerfState
        {
            /// <summary>
            /// T is Pre's start timestamp, M the total-memory baseline, H the value of s_hooks
            /// after this Pre's own increment, S the Stat or null, Outer whether this is the
            /// outermost mod call, and G the gen0 collection count at Pre.
            /// </summary>
            public long T;
            public long M;
            public long H;
            public Stat S;
            public bool Outer;
            public int G;
        }

        internal class Stat
        {
            public string Name;
            public string Group;
            /// <summary>
            /// Ticks holds the corrected time, RawTicks the measured time, MaxTicks the worst
            /// corrected single call, and Bytes the sum of positive memory growth only.
            /// </summary>
            public long Ticks;
            public long RawTicks;
            public long Calls;
            public long MaxTicks;
            public long Bytes;
        }

        public class Hitch
        {
            public float Ms;
            public float ModMs;
            public float WorstMs;
            public float At;
            public bool Gc;
            public string Worst;
            /// <summary>
            /// A hitch counts as the mod's when mod time is at least half the frame, so a 40 ms
            /// frame with 25 ms of mod time is blamed on the worst mod call.
            /// </summary>
            public bool ByMod { get { return ModMs >= Ms * 0.5f; } }
            public string Cause { get {
                    // Otherwise the Gc flag chooses between a GC label and an engine/game label,
                    // and the mod's share is still printed.
                    if (!ByMod)
                        return (Gc ? "GC (mod " : "engine/game (mod ") + ModMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms)";
                    return "mod: " + (Worst ?? "?") + " " + WorstMs.ToString("0.0", CultureInfo.InvariantCulture) + " ms";
                } }
        }

        public class MethodStat
        {
            public string Name;
            public string Group;
            public double MsPerFrame;
            public double WorstMs;             // single worst call in run
            public double KbPerFrame;
            public double CallsPerFrame;
        }
        public class RunData
        {
            public string Label;
            public float Seconds;
            public List<float> Frames;
            public List<Hitch> Hitches;
            public int Gc0;
            public int Gc1;
            public int Gc2;
            public int Timed;
            public long AllocBytes;
            public List<MethodStat> Stats;
            public long ModTicks;              // total ticks our own code ran
            public long RawModTicks;           // same, plus the hook overhead baked in
            public long ModBytes;
            public long Hooks;                 // hook calls during timing
            public double HookUs;              // cost of one hook call
            public double SelfUs;              // part of that cost inside the timed window
        }

        // ---------------- API ----------------

        public static bool Running { get; private set; }

        public static void Init()
        {
            // Registers the console command and a watcher object that survives scene loads.
            CommandManager.Instance.AddConsoleCommand(new FefPerfCommand());
            var go = new GameObject("FEF_PerfWatcher");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<FefPerfWatcher>();
        }

        // start a timed run. seconds is clamped to 5..600.
        public static string Start(float seconds, string label)
        {
            if (Running)
                return "fefperf: already running.";
            // For example, 2 becomes 5 and 1000 becomes 600.
            seconds = Mathf.Clamp(seconds, 5f, 600f);
            // An empty label falls back to the current time as HHmmss.
            label = string.IsNullOrEmpty(label) ? DateTime.Now.ToString("HHmmss") : label;

            s_stats.Clear();
            s_h = new Harmony(HarmonyId);
            // Pre and Post are private, which AccessTools can still resolve.
            var pre = new HarmonyMethod(AccessTools.Method(typeof(FefPerf), nameof(Pre)));
            var post = new HarmonyMethod(AccessTools.Method(typeof(FefPerf), nameof(Post)));

            // Calibrate patches through s_h, so the Harmony instance must exist before this call.
            Calibrate(pre, post);
            s_modDepth = 0;
            s_depth = 0;
            s_hooks = 0;
            s_modTicksTotal = 0;
            s_rawModTicksTotal = 0;
            s_modBytesTotal = 0;

            int timed = 0, failed = 0;
            // A target that Harmony refuses is logged and counted as skipped, and the run
            // continues with the rest.
            foreach (var kv in Targets())
            {
                try
                {
                    // The Stat enters s_stats only after a successful patch, so Pre never finds a
                    // Stat for a method that was not patched.
                    s_h.Patch(kv.Key, prefix: pre, postfix: post);
                    s_stats[kv.Key] = kv.Value;
                    timed++;
                }
                catch (Exception e)
                {
                    failed++;
                    Debug.LogWarning("[FEF perf] can't time " + kv.Value.Name + ": " + e.Message);
                }
            }
            s_runnerGo = new GameObject("FEF_PerfRunner");
            UnityEngine.Object.DontDestroyOnLoad(s_runnerGo);
            s_runnerGo.AddComponent<FefPerfRunner>().Begin(seconds, label, timed, failed);
            Running = true;
            // Counters are cleared a second time so that hook calls made while patching and
            // creating the runner are not part of the run's totals.
            s_hooks = 0;
            s_modTicksTotal = 0;
            s_rawModTicksTotal = 0;
            s_modBytesTotal = 0;
            s_modDepth = 0;
            return "fefperf: timing " + timed + " methods for " + seconds + " s (label \"" + label + "\")" +
                   (failed > 0 ? ", " + failed + " skipped" : "") +
                   string.Format(", own cost {0:0.00} us per hook call ({1:0.00} us inside) subtracted", HookUs, SelfUs) +
                   ". Play normally; the report is written when it ends.";
        }

        internal static void Stop()
        {
            try
            {
                // Unpatch errors are logged rather than thrown, so Running is still cleared and
                // the runner is still destroyed.
                s_h?.UnpatchAll(s_h.Id);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[FEF perf] unpatch: " + e.Message);
            }
            s_h = null;
            Running = false;
            if (s_runnerGo != null)
                UnityEngine.Object.Destroy(s_runnerGo);
            s_runnerGo = null;
        }

        /// <summary>
        /// Ticks are converted to microseconds; with a 10,000,000 Hz Stopwatch and 20 hook ticks
        /// this gives 2 us.
        /// </summary>
        public static double HookUs { get { return s_hookTicks * 1000000.0 / Stopwatch.Frequency; } }
        public static double SelfUs { get { return s_selfTicks * 1000000.0 / Stopwatch.Frequency; } }

        static void Pre(out PerfState __state, MethodBase __originalMethod)
        {
            // Every Pre raises s_hooks, so Post can count the hooks that ran in between as s_hooks
            // minus H.
            s_depth++;
            __state.H = ++s_hooks;
            __state.S = null;
            __state.Outer = false;
            if (__originalMethod != null && s_stats.TryGetValue(__originalMethod, out var st))
            {
                __state.S = st;
                // Only groups beginning with "mod" start with 'm'; the calibration, game, deep and
                // vanilla groups do not, so they never touch the mod depth or totals.
                if (st.Group[0] == 'm')
                {
                    __state.Outer = s_modDepth == 0;
                    s_modDepth++;
                }
            }
            // The timestamp is taken last so the GC and memory reads fall before the timed window.
            __state.G = GC.CollectionCount(0);
            __state.M = GC.GetTotalMemory(false);
            __state.T = Stopwatch.GetTimestamp();
        }
        static void Post(PerfState __state)
        {
            // Post reads the clock first, so its own bookkeeping falls after the timed window.
            long dt = Stopwatch.GetTimestamp() - __state.T;
            // The net slice: bytes this method allocated, minus any memory
            // freed by a collection between Pre and Post.
            long db = GC.GetTotalMemory(false) - __state.M;
            s_depth--;
            var st = __state.S;
            if (st == null)
                return;
            // This subtracts the calibrated in-window share and one hook cost for each hook pair
            // started inside the call. With dt 1000, s_selfTicks 5, s_hookTicks 20 and three
            // nested Pre calls: 1000 - 5 - 60 = 935.
            long ct = dt - s_selfTicks - (s_hooks - __state.H) * s_hookTicks;
            // The correction can exceed a very short call, so the result is floored at zero.
            if (ct < 0) ct = 0;
            st.Ticks += ct;
            st.RawTicks += dt;
            st.Calls++;
            // A collection between Pre and Post can make the difference negative, and such values
            // are dropped.
            if (db > 0) st.Bytes += db;
            if (ct > st.MaxTicks) st.MaxTicks = ct;
            if (st.Group[0] == 'm')
            {
                s_modDepth--;
                // Only the outermost mod call feeds the run and frame totals, because its time
                // already includes its nested mod calls.
                if (__state.Outer)
                {
                    s_frameModTicks += ct;
                    s_modTicksTotal += ct;
                    s_rawModTicksTotal += dt;
                    if (db > 0) s_modBytesTotal += db;
                }
                // Nested mod calls compete for the frame's worst call too, so an inner call can be
                // named even when its caller took longer.
                if (ct > s_frameWorstTicks)
                {
                    s_frameWorstTicks = ct;
                    s_frameWorst = st;
                    // The frame's worst call is flagged as GC when the gen0 collection count
                    // changed during it.
                    s_frameWorstGc = GC.CollectionCount(0) != __state.G;
                }
            }
        }
        /// <summary>
        /// Kept out of inlining so each loop iteration is a real call that Harmony can patch and
        /// time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static int CalibEmpty(int x) { return x + 1; }
        static void Calibrate(HarmonyMethod pre, HarmonyMethod post)
        {
            long Batch()
            {
                int x = 0;
                long t = Stopwatch.GetTimestamp();
                for (int i = 0; i < 4000; i++)
                    x = CalibEmpty(x);
                // The x term ties the loop's result into the return value, so the calls cannot be
                // dropped as unused work.
                return Stopwatch.GetTimestamp() - t + (x == -1 ? 1 : 0);
            }
            long Median(List<long> l) { l.Sort(); return l[l.Count / 2]; }
            var m = AccessTools.Method(typeof(FefPerf), nameof(CalibEmpty));
            var bare = new List<long>();
            // Seven unpatched batches give the baseline; their median dampens outliers.
            for (int i = 0; i < 7; i++) bare.Add(Batch());
            s_hookTicks = 0; s_selfTicks = 0;
            var st = new Stat { Name = "calibration", Group = "calibration" };
            try
            {
                // The calibration Stat's group starts with 'c', so the hooks on this method leave
                // the mod depth and totals untouched.
                s_h.Patch(m, prefix: pre, postfix: post, transpiler: null, finalizer: null);
                s_stats[m] = st;
                var hooked = new List<long>();
                var selfT = new List<long>();
                for (int i = 0; i < 7; i++)
                {
                    long b = st.RawTicks;
                    hooked.Add(Batch());
                    // The RawTicks growth of each batch is the time Post saw inside its own
                    // windows over 4000 calls.
                    selfT.Add(st.RawTicks - b);
                }
                // For example, a hooked median of 88000 and a bare median of 8000 give (88000 -
                // 8000) / 4000 = 20 ticks per hook. A self median of 20000 gives 5, which is
                // capped at 20. Integer division rounds costs under one tick down to zero.
                s_hookTicks = Math.Max(0, (Median(hooked) - Median(bare)) / 4000);
                s_selfTicks = Math.Min(s_hookTicks, Median(selfT) / 4000);
                s_h.Unpatch(m, HarmonyPatchType.All, HarmonyId);
            }
            catch (Exception e) { Debug.LogWarning("[FEF perf] calibration: " + e.Message); }
            // The calibration entry is removed even when calibration failed, so it never appears
            // in reports.
            s_stats.Remove(m);
            s_hooks = 0;
        }

        // ---------------- target discovery ----------------

        static bool Timeable(MethodBase m)
        {
            // Abstract and open generic methods cannot be patched directly, so they are rejected.
            if (m == null || m.IsAbstract || m.ContainsGenericParameters)
                return false;
            if (m.DeclaringType == null || m.DeclaringType.ContainsGenericParameters)
                return false;
            if (m.DeclaringType == typeof(FefPerf) ||
                m.DeclaringType == typeof(FefPerfRunner))
                return false;
            // never the profiler's own bench helpers
            if (m.DeclaringType == typeof(FefPerfBenchCam) ||
                m.DeclaringType == typeof(FefPerfSampler))
                return false;
            // A method without an IL body, or one whose body cannot be read, is treated as not
            // timeable.
            try { if (m.GetMethodBody() == null) return false; } catch { return false; }
            return true;
        }

        static string Nice(MethodBase m)
        {
            return (m.DeclaringType != null ? m.DeclaringType.Name : "?") + "." + m.Name;
        }

        static Dictionary<MethodBase, Stat> Targets()
        {
            var d = new Dictionary<MethodBase, Stat>();
            var asm = typeof(FefPerf).Assembly;

            // 1) every MonoBehaviour tick method our assembly declares - these are
            // our own per-frame callbacks
            Type[] types;
            // If some types fail to load, the types that did load are still scanned.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                if (!typeof(MonoBehaviour).IsAssignableFrom(t) || t.ContainsGenericParameters)
                    continue;
                foreach (var nm in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" })
                {
                    // Only parameterless methods declared on the type itself match, so inherited
                    // Unity callbacks are not timed twice under a subclass.
                    var mi = t.GetMethod(nm, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    // The first group to claim a method keeps it, so the order of the sections
                    // below decides which group a method appears in.
                    if (Timeable(mi) && !d.ContainsKey(mi))
                        d[mi] = new Stat { Name = Nice(mi), Group = "mod " + nm };
                }
            }

            // 2) every harmony patch that belongs to our own assembly - and every game
            // method patched by our code, so its total cost shows up as well
            foreach (var mb in Harmony.GetAllPatchedMethods().ToList())
            {
                // All loaded Harmony patches are scanned, not only those of this assembly, and
                // each is filtered by the declaring assembly of its patch method.
                var info = Harmony.GetPatchInfo(mb);
                if (info == null) continue;
                bool ours = false;
                foreach (var list in new[] { info.Prefixes, info.Postfixes, info.Finalizers })
                    foreach (var p in list)
                    {
                        if (p.PatchMethod == null || p.PatchMethod.DeclaringType == null) continue;
                        if (p.PatchMethod.DeclaringType.Assembly != asm) continue;
                        // Patches registered under the profiler's own id are skipped.
                        if (p.owner == HarmonyId) continue;
                        ours = true;
                        var pm = p.PatchMethod;
                        if (Timeable(pm) && !d.ContainsKey(pm))
                            d[pm] = new Stat { Name = Nice(pm) + "  ->  " + Nice(mb), Group = "mod patch" };
                    }
                // A transpiler from this assembly marks the game method as ours, but the
                // transpiler itself is not timed because it runs only at patch time.
                if (info.Transpilers.Any(p => p.PatchMethod?.DeclaringType?.Assembly == asm))
                    ours = true;
                // The patched game method is timed as a whole, so its figure includes the vanilla
                // body plus all of its prefixes and postfixes.
                if (ours && Timeable(mb) && mb.DeclaringType.Assembly != asm && !d.ContainsKey(mb))
                    d[mb] = new Stat { Name = Nice(mb), Group = "game method (incl. our patches)" };
            }
            foreach (var sig in DeepTargets)
            {
                // The type name is everything before the last dot, so "A.B.Method" looks up type
                // "A.B". An entry without a dot or starting with one is skipped.
                int li = sig.LastIndexOf('.');
                if (li <= 0) continue;
                var t = AccessTools.TypeByName(sig.Substring(0, li));
                if (t == null) { Debug.LogWarning("[FEF perf] no type " + sig); continue; }
                var name = sig.Substring(li + 1);
                // Every declared overload with that name is timed.
                foreach (var mi in AccessTools.GetDeclaredMethods(t))
                    if (mi.Name == name && Timeable(mi) && !d.ContainsKey(mi))
                        d[mi] = new Stat { Name = Nice(mi) + " (deep)", Group = "deep (inside the above)" };
            }

            // 3) vanilla update methods anyway, so the report shows what a frame
            // of the game itself costs and what is ours on top of it
            foreach (var t in new[] { new[] { "ZNetScene", "Update" }, new[] { "ZDOMan", "Update" }, new[] { "Hud", "Update" }, new[] { "Minimap", "Update" }, new[] { "EnvMan", "Update" }, new[] { "GameCamera", "LateUpdate" }, new[] { "MonoUpdaters", "Update" }, new[] { "MonoUpdaters", "FixedUpdate" }, new[] { "MonoUpdaters", "LateUpdate" }, new[] { "Player", "Update" }, new[] { "Player", "FixedUpdate" }, new[] { "Character", "FixedUpdate" }, new[] { "ZNet", "Update" }, new[] { "SpawnSystem", "UpdateSpawning" }, new[] { "WearNTearUpdater", "UpdateWear" } })
            {
                var ty = AccessTools.TypeByName(t[0]);
                if (ty == null) continue;
                MethodBase mb = null;
                // If the lookup throws, for example on an ambiguous overload, mb stays null and
                // Timeable rejects it.
                try { mb = AccessTools.DeclaredMethod(ty, t[1]); } catch { }
                if (Timeable(mb) && !d.ContainsKey(mb))
                    d[mb] = new Stat { Name = Nice(mb), Group = "vanilla (for scale)" };
            }
            return d;
        }

        // ---------------- report ----------------

        // frame summary, the mod's share of it, then the per-method tables and
        // the slowest frames
        internal static string Report(string label, float seconds, List<float> frames, List<string> spikes,
                                      int gc0, int gc1, int gc2, long allocBytes, int ok, int failed, string context)
        {
            var sb = new StringBuilder();
            // Per-frame figures divide by at least 1, so an empty run gives zeros instead of a
            // division by zero.
            int n = Mathf.Max(1, frames.Count);
            var sorted = frames.OrderBy(x => x).ToList();
            float avg = frames.Count > 0 ? frames.Average() : 0f;
            double tickMs = 1000.0 / Stopwatch.Frequency;
            float Pctl(float q)
            {
                // Nearest-rank index without interpolation; with 200 frames, p95 reads
                // sorted[(int)(0.95 * 199)] = sorted[189].
                return sorted.Count == 0 ? 0f : sorted[Mathf.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
            }
            double GroupMs(IEnumerable<Stat> s) { return s.Sum(x => x.Ticks) * tickMs / n; }
            void Table(string title, IEnumerable<Stat> rows, int max, bool byBytes = false)
            {
                sb.AppendLine("== " + title);
                sb.AppendLine(string.Format("{0,10} {1,10} {2,10} {3,10} {4,10}  {5}", "ms/frame", "calls/fr", "us/call", "worst ms", "KB/frame", "method"));
                // Rows without calls are dropped; rows are sorted by total corrected ticks, or by
                // bytes when byBytes is set.
                IEnumerable<Stat> order = byBytes ? (rows.Where(x => x.Calls > 0)).OrderByDescending(x => x.Bytes) : (rows.Where(x => x.Calls > 0)).OrderByDescending(x => x.Ticks);
                foreach (var st in order.Take(max))
                    sb.AppendLine(string.Format("{0,10:0.0000} {1,10:0.0} {2,10:0.0} {3,10:0.00} {4,10:0.0}  {5}",
                        st.Ticks * tickMs / n, (double)st.Calls / n, st.Ticks * tickMs * 1000.0 / st.Calls, st.MaxTicks * tickMs, st.Bytes / 1024.0 / n, st.Name));
                sb.AppendLine();
            }
            // Prefix match on "mod" collects both the tick-method groups and the "mod patch"
            // group.
            var mod = s_stats.Values.Where(s => s.Group.StartsWith("mod")).ToList();
            sb.AppendLine("Fifth Edition Fantasy 1.8.6 - performance profile \"" + label + "\" - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine(context);
            sb.AppendLine(string.Format("Frames: {0} in {1:0.0} s  |  avg {2:0.00} ms ({3:0} fps)  median {4:0.00}  p95 {5:0.00}  p99 {6:0.00}  max {7:0.00} ms",
                frames.Count, seconds, avg, avg > 0f ? 1000f / avg : 0f, Pctl(0.50f), Pctl(0.95f), Pctl(0.99f), sorted.Count > 0 ? sorted[sorted.Count - 1] : 0f));
            sb.AppendLine(string.Format("Frames over 33 ms: {0}   over 50 ms: {1}   over 100 ms: {2}",
                frames.Count(f => f > 33), frames.Count(f => f > 50), frames.Count(f => f > 100)));
            sb.AppendLine(string.Format("Garbage collections: gen0 {0}, gen1 {1}, gen2 {2}   |   managed allocation (estimate) {3:0.0} KB/frame, {4:0.0} MB total", gc0, gc1, gc2, allocBytes / 1024.0 / n, allocBytes / (1024.0 * 1024.0)));
            // Built from outermost calls only, so unlike the group lines below, nested mod calls
            // are not counted twice here.
            double modMs = s_modTicksTotal * tickMs / n;
            double rawModMs = s_rawModTicksTotal * tickMs / n;
            sb.AppendLine(string.Format("Mod time (our callbacks + our patches, outermost calls, fefperf's own cost taken out): {0:0.000} ms/frame = {1:0.0}% of the frame;  mod garbage {2:0.0} KB/frame",
                modMs, avg > 0f ? 100.0 * modMs / avg : 0.0, s_modBytesTotal / 1024.0 / n));
            // The overhead line multiplies all hook calls of the run by the calibrated per-call
            // cost and spreads the result over the frames.
            sb.AppendLine(string.Format("   before the correction {0:0.000} ms/frame; fefperf cost {1:0.00} us per hook call ({2:0.00} us inside the timed window), {3:0} hook calls/frame = {4:0.000} ms/frame of fefperf overhead",
                rawModMs, HookUs, SelfUs, (double)s_hooks / n, s_hooks * HookUs / 1000.0 / n));
            // Group sums include nested calls in every group, so together they can exceed the mod
            // time above.
            foreach (var g in mod.GroupBy(s => s.Group).OrderByDescending(g => g.Sum(x => x.Ticks)))
                sb.AppendLine(string.Format("   {0,-20} {1,8:0.000} ms/frame   ({2} methods with calls; nested calls counted in each)",
                    g.Key, GroupMs(g), g.Count(x => x.Calls > 0)));
            sb.AppendLine("Timed methods: " + ok + (failed > 0 ? " (" + failed + " could not be timed)" : ""));
            sb.AppendLine();

            Table("Mod: heaviest callbacks and patches (sorted by total time)", mod, 60);
            // Picks the 25 methods with the largest single call; Table then orders those 25 by
            // total time.
            Table("Mod: worst single calls (spike sources)", mod.OrderByDescending(x => x.MaxTicks).Take(25).ToList(), 25);
            Table("Mod: most garbage (managed allocations; garbage collections are what cause the stutters)", mod, 30, byBytes: true);
            Table("Game methods we patch (total time, vanilla + our patches)", s_stats.Values.Where(s => s.Group == "game method (incl. our patches)"), 40);
            Table("Vanilla, for scale", s_stats.Values.Where(s => s.Group == "vanilla (for scale)"), 20);
            Table("Deep: methods inside the above (their time is also counted in their callers)", s_stats.Values.Where(s => s.Group.StartsWith("deep")), 40);

            sb.AppendLine("== Slowest frames (frame ms | mod ms that frame | heaviest single mod call)");
            foreach (var s in spikes) sb.AppendLine("   " + s);
            return sb.ToString();
        }

        // ---------------- snapshot for the analysis writer ----------------

        internal static List<MethodStat> SnapshotStats()
        {
            // Uses the same tick-to-millisecond factor as Report.
            var tick = 1000.0 / Stopwatch.Frequency;
            var list = new List<MethodStat>();
            foreach (var s in s_stats.Values)
            {
                // Methods never called during the run are left out.
                if (s.Calls <= 0) continue;
                list.Add(new MethodStat
                {
                    Name = s.Name,
                    Group = s.Group,
                    MsPerFrame = s.Ticks * tick,
                    WorstMs = s.MaxTicks * tick,
                    KbPerFrame = s.Bytes / 1024.0,
                    CallsPerFrame = (double)s.Calls,
                });
            }
            return list;
        }

        public static string LastReportPath = "";
        public static string LastSummary = "";
    }
}
