/*
 * Measures frame pacing over a fixed real-time window and writes a performance report. Begin sets
 * the window, the labels and the starting GC counts. Each Update then records the unscaled frame
 * time and heap growth, and keeps frames over 25 ms together with the per-frame mod timing that
 * FefPerf statics collected. Update clears those statics after reading them. When the window ends,
 * Finish builds the report through FefPerf.Report, calls FefPerf.Stop, saves the file and shows a
 * short summary. Begin has to run before the second Update: with _end still zero, the run would
 * finish at once.
 */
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


    public class FefPerfRunner : MonoBehaviour
    {
        private readonly System.Collections.Generic.List<float> _frames = new System.Collections.Generic.List<float>(20000);
        /// <summary>
        /// Each entry pairs a spike's frame time in ms, used for sorting, with its formatted report
        /// line.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>> _spikes = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>>();
        private float _end;
        private float _seconds;
        private float _start;
        private string _label;
        private int _ok, _failed;
        private bool _first = true;
        private int _gc0, _gc1, _gc2;
        private long _lastMem;
        /// <summary>
        /// Sum of heap increases only, so it roughly estimates allocated bytes.
        /// </summary>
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
            // The first frame only clears the FefPerf counters, so time gathered before the run is
            // neither sampled nor charged to a frame.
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
            // Drops caused by collections are skipped. For example, a heap going from 100 MB to
            // 120 MB, then 90 MB, then 95 MB adds 20 + 5 = 25 MB.
            if (mem > _lastMem) _alloc += mem - _lastMem;
            _lastMem = mem;
            // Milliseconds per Stopwatch tick, used to turn the tick counters into ms.
            double tickMs = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // A 25 ms frame is about 40 fps. Each spike line shows the frame time, the mod time in
            // that frame, and the most expensive entry recorded by FefPerf.
            if (dt > 25f)
                _spikes.Add(new System.Collections.Generic.KeyValuePair<float, string>(dt,
                    string.Format("{0,7:0.0} ms | mod {1,6:0.00} ms | {2}", dt, FefPerf.s_frameModTicks * tickMs,
                        FefPerf.s_frameWorst != null ? string.Format("{0} {1:0.00} ms", FefPerf.s_frameWorst.Name, FefPerf.s_frameWorstTicks * tickMs) : "-")));
            // Clearing here makes each spike line show only the work done in its own frame.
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
                // Reads the private m_instances field by reflection. If the scene is absent or the
                // field is not a collection, the count is left out.
                System.Collections.ICollection inst = ZNetScene.instance != null ? Traverse.Create(ZNetScene.instance).Field("m_instances").GetValue() as System.Collections.ICollection : null;
                if (inst != null) sb.AppendFormat("net objects {0}  ", inst.Count);
                sb.AppendFormat("screen {0}x{1}  vsync {2}  targetFps {3}", Screen.width, Screen.height, QualitySettings.vSyncCount, Application.targetFrameRate);
                Assembly self = typeof(FefPerf).Assembly;
                int ongui = 0;
                System.Collections.Generic.Dictionary<string, int> counts = new System.Collections.Generic.Dictionary<string, int>();
                foreach (MonoBehaviour mb in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    // Only active, enabled components whose type comes from this mod's assembly
                    // are counted.
                    if (mb == null || !mb.isActiveAndEnabled || mb.GetType().Assembly != self) continue;
                    System.Type t = mb.GetType();
                    counts[t.Name] = counts.TryGetValue(t.Name, out int c) ? c + 1 : 1;
                    // A type that declares OnGUI is counted once for each live component of that
                    // type.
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
                // Keeps the 25 longest spikes, longest first.
                System.Collections.Generic.List<string> spikes = _spikes.OrderByDescending(k => k.Key).Take(25).Select(k => k.Value).ToList();
                report = FefPerf.Report(_label, Time.realtimeSinceStartup - _start, _frames, spikes,
                    System.GC.CollectionCount(0) - _gc0, System.GC.CollectionCount(1) - _gc1, System.GC.CollectionCount(2) - _gc2,
                    _alloc, _ok, _failed, Context());
            }
            catch (System.Exception e) { report = "fefperf report failed: " + e; }
            // Runs even when building the report threw.
            FefPerf.Stop();
            try
            {
                // The file name depends only on the label, so a new run with the same label
                // overwrites the old file.
                string path = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-perf-" + _label + ".txt");
                System.IO.File.WriteAllText(path, report);
                // Set only after a successful write, so the console line may show an earlier path
                // or none.
                FefPerf.LastReportPath = path;
            }
            catch (System.Exception e) { Debug.LogWarning("[FEF perf] write: " + e.Message); }
            string[] lines = report.Split('\n');
            // The first eight lines of the report become the short summary.
            string head = string.Join("\n", lines.Take(8));
            FefPerf.LastSummary = head;
            Jotunn.Logger.LogInfo("[FEF perf]\n" + report);
            try { Console.instance?.Print(FefLoc.L("fefperf done: " + FefPerf.LastReportPath + "\n" + head)); } catch { }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("fefperf: report written (" + _label + ")"));
        }
    }
}
