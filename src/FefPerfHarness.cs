using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Unity.Profiling;
using UnityEngine;

namespace FairyRace
{
  /// Samples frame times, render counters, memory and GC over a fixed wall-clock window.
  public class FefPerfSampler : MonoBehaviour
  {
    public static FefPerfSampler Current;
    public readonly List<float> Frames = new(8000);
    public readonly List<FefPerf.Hitch> Hitches = new();
    public double DrawCalls, Batches, SetPass, Triangles;
    public long DrawCallsMax, TrianglesMax;
    public int Gc0, Gc1, Gc2;
    public long HeapStart, HeapEnd, UnityTotalStart, UnityTotalEnd, UnityReserved, SystemUsed;
    public long ProcPrivate, ProcWorkingSet;
    public string Gpu = "";
    public bool Done;

    float _end, _start, _gpuAt;
    bool _gpuAsked;
    bool _first = true;
    int _gcSeen, _gc0, _gc1, _gc2, _counted;
    ProfilerRecorder _dc, _batches, _setpass, _tris, _total, _reserved, _system;

    public static FefPerfSampler Begin(float seconds)
    {
      if (Current != null) { Current.Done = true; Current.enabled = false; }
      var go = new GameObject("FEF_PerfSampler");
      DontDestroyOnLoad(go);
      Current = go.AddComponent<FefPerfSampler>();
      Current.Init(seconds);
      return Current;
    }

    void Init(float seconds)
    {
      _start = Time.realtimeSinceStartup;
      _end = _start + seconds;
      _gpuAt = _start + seconds * 0.5f;
      _gc0 = GC.CollectionCount(0);
      _gc1 = GC.CollectionCount(1);
      _gc2 = GC.CollectionCount(2);
      _gcSeen = _gc0;
      HeapStart = GC.GetTotalMemory(false);
      _dc = Rec(ProfilerCategory.Render, "Draw Calls Count");
      _batches = Rec(ProfilerCategory.Render, "Batches Count");
      _setpass = Rec(ProfilerCategory.Render, "SetPass Calls Count");
      _tris = Rec(ProfilerCategory.Render, "Triangles Count");
      _total = Rec(ProfilerCategory.Memory, "Total Used Memory");
      _reserved = Rec(ProfilerCategory.Memory, "Total Reserved Memory");
      _system = Rec(ProfilerCategory.Memory, "System Used Memory");
    }

    static ProfilerRecorder Rec(ProfilerCategory c, string name)
    {
      try { return ProfilerRecorder.StartNew(c, name, 1, ProfilerRecorderOptions.WrapAroundWhenCapacityExceeded | ProfilerRecorderOptions.SumAllSamplesInFrame); }
      catch { return default; }
    }

    static long Val(ProfilerRecorder r) { try { return r.Valid ? r.LastValue : -1; } catch { return -1; } }

    void Update()
    {
      if (Done) return;
      if (_first) { _first = false; UnityTotalStart = Val(_total); return; }
      var ms = Time.unscaledDeltaTime * 1000f;
      Frames.Add(ms);
      var gc = GC.CollectionCount(0);
      if (ms > 50f)
        Hitches.Add(new FefPerf.Hitch { Ms = ms, Gc = gc != _gcSeen, At = Time.realtimeSinceStartup - _start, ModMs = -1 });
      _gcSeen = gc;

      var dc = Val(_dc); var tr = Val(_tris);
      if (dc >= 0) {
        _counted++;
        DrawCalls += dc;
        Batches += Math.Max(0, Val(_batches));
        SetPass += Math.Max(0, Val(_setpass));
        Triangles += Math.Max(0, tr);
        DrawCallsMax = Math.Max(DrawCallsMax, dc);
        TrianglesMax = Math.Max(TrianglesMax, tr);
      }

      if (!_gpuAsked && Time.realtimeSinceStartup >= _gpuAt) {
        _gpuAsked = true;
        var pid = Process.GetCurrentProcess().Id;
        System.Threading.ThreadPool.QueueUserWorkItem(_ => Gpu = NvidiaSmi(pid));
      }

      if (Time.realtimeSinceStartup < _end) return;
      Gc0 = GC.CollectionCount(0) - _gc0;
      Gc1 = GC.CollectionCount(1) - _gc1;
      Gc2 = GC.CollectionCount(2) - _gc2;
      HeapEnd = GC.GetTotalMemory(false);
      UnityTotalEnd = Val(_total);
      UnityReserved = Val(_reserved);
      SystemUsed = Val(_system);
      try {
        var p = Process.GetCurrentProcess();
        ProcPrivate = p.PrivateMemorySize64;
        ProcWorkingSet = p.WorkingSet64;
      } catch { }
      if (_counted > 0) { DrawCalls /= _counted; Batches /= _counted; SetPass /= _counted; Triangles /= _counted; }
      foreach (var r in new[] { _dc, _batches, _setpass, _tris, _total, _reserved, _system }) { try { r.Dispose(); } catch { } }
      Done = true;
    }

    /// GPU-wide framebuffer in use and this process' own share, read from the driver.
    public static string NvidiaSmi(int pid)
    {
      string Run(string args)
      {
        try {
          var info = new ProcessStartInfo("nvidia-smi", args) {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
          };
          using var p = Process.Start(info);
          var s = p.StandardOutput.ReadToEnd();
          p.WaitForExit(5000);
          return s.Trim();
        } catch (Exception e) { return "error " + e.Message; }
      }
      var total = Run("--query-gpu=memory.used,memory.total --format=csv,noheader,nounits");
      var mine = Run("--query-compute-apps=pid,used_memory --format=csv,noheader,nounits").Split('\n')
        .Select(l => l.Split(','))
        .Where(a => a.Length >= 2 && a[0].Trim() == pid.ToString())
        .Select(a => a[1].Trim()).FirstOrDefault();
      var t = total.Split(',');
      return t.Length < 2 ? total :
        "used " + t[0].Trim() + " MiB of " + t[1].Trim() + " (GPU-wide, every slot and app); this process " + (mine ?? "N/A") + " MiB";
    }
  }

  /// Holds the ten fixed scenarios and writes BepInEx/fef-perf-bench.md and .json.
  public static class FefPerfBench
  {
    public const string Number = "v297";

    /// Which other valheim.exe instances were alive, excluding this one.
    public static int OtherGames()
    {
      try {
        var me = Process.GetCurrentProcess().Id;
        return Process.GetProcessesByName("valheim").Count(p => p.Id != me);
      } catch { return -1; }
    }

    /// CPU this process used while measuring.
    public static TimeSpan CpuTime()
    {
      try { return Process.GetCurrentProcess().TotalProcessorTime; } catch { return TimeSpan.Zero; }
    }

    public static string Build =>
#if DEBUG
    "Debug";
#else
    "Release";
#endif

    public class Scenario
    {
      public string Id, Title, Where, Sub = "", Notes = "";
      public int Rep = 1;
      public string Key => Id + Sub + "#" + Rep;
      public int OtherGames = -1;
      public double ProcCpuPct = -1;
      public FefPerfSampler Clean;
      public FefPerf.RunData Prof;
      public readonly List<KeyValuePair<string, double>> Times = new();
      public readonly List<string> Budget = new();
      public int Breaches;
      public DateTime Start, End;
    }

    public static readonly string[] Ids = { "P1", "P2", "P3", "P4", "P5", "P6", "P7", "P8", "P9", "P10" };
    public static readonly List<Scenario> Run = new();
    static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

    static float P(List<float> sorted, float q) =>
      sorted.Count == 0 ? 0 : sorted[Mathf.Clamp((int)Math.Round(q * (sorted.Count - 1)), 0, sorted.Count - 1)];

    static string F(double v, string fmt = "0.00") => v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
    static string Q(string s) =>
      "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "") + "\"";

    public static int ProfFrames(Scenario s) => Math.Max(1, s.Prof?.Frames?.Count ?? 1);
    public static double ModMs(Scenario s) => s.Prof == null ? -1 : s.Prof.ModTicks * TickMs / ProfFrames(s);
    public static double RawModMs(Scenario s) => s.Prof == null ? -1 : s.Prof.RawModTicks * TickMs / ProfFrames(s);
    public static double OverheadMs(Scenario s) => s.Prof == null ? -1 : s.Prof.Hooks * s.Prof.HookUs / 1000.0 / ProfFrames(s);
    public static double ModKb(Scenario s) => s.Prof == null ? -1 : s.Prof.ModBytes / 1024.0 / ProfFrames(s);

    public static List<FefPerf.MethodStat> Top(Scenario s, int n) =>
      s.Prof == null ? new List<FefPerf.MethodStat>() : s.Prof.Stats.Where(m => m.Group.StartsWith("mod")).OrderByDescending(m => m.MsPerFrame).Take(n).ToList();

    public static int ModHitches(Scenario s) => s.Prof == null ? 0 : s.Prof.Hitches.Count(h => h.ByMod);

    /// §8.2 budget for one scenario, computed from its own measurements. Lines that need another run
    /// (vanilla to compare, 1.8.0) are left to the document.
    public static void Judge(Scenario s)
    {
      void Line(bool ok, string text) { s.Budget.Add((ok ? "PASS " : "FAIL ") + text); if (!ok) s.Breaches++; }
      s.Budget.Clear();
      s.Breaches = 0;
      var n = Array.IndexOf(Ids, s.Id) + 1;
      var ms = ModMs(s);
      if (n is 1 or 2 or 8) Line(ms >= 0 && ms <= 1.0, "mod time " + F(ms, "0.000") + " ms/frame <= 1.0");
      if (n is 3 or 5 or 7) Line(ms >= 0 && ms <= 2.5, "mod time " + F(ms, "0.000") + " ms/frame <= 2.5");
      if (n >= 1 && n <= 8) {
        var h = ModHitches(s);
        Line(h == 0, "hitches over 50 ms caused by the mod: " + h + " (0 allowed)" + (h > 0 ? " - " +
          string.Join("; ", s.Prof.Hitches.Where(x => x.ByMod).Take(3).Select(x => x.Cause).ToArray()) : ""));
        var kb = ModKb(s);
        Line(kb >= 0 && kb < 40, "mod allocations " + F(kb, "0.0") + " KB/frame < 40");
      }
      s.Budget.Add("n/a  memory vs vanilla (< 1.5 GB total, < 1.0 GB graphics): needs the vanilla run");
      if (n == 9) s.Budget.Add("n/a  load vs vanilla (menu < +10 s, world < +5 s): needs the vanilla run");
      if (n == 10) s.Budget.Add("n/a  network within +25% of 1.8.0: needs the 1.8.0 run");
      s.Budget.Add("n/a  no regression > 10% vs 1.8.0: needs the 1.8.0 run");
    }

    static string Context()
    {
      var q = "?"; try { q = QualitySettings.names[QualitySettings.GetQualityLevel()]; } catch { }
      return "screen " + Screen.width + "x" + Screen.height + (Screen.fullScreen ? " fullscreen" :
        " windowed") + ", unity quality " + q + ", vsync " + QualitySettings.vSyncCount + ", targetFps " +
        Application.targetFrameRate + ", gpu " + SystemInfo.graphicsDeviceName + " (" +
        SystemInfo.graphicsDeviceType + "), cpu " + SystemInfo.processorType + ", args " +
        string.Join(" ", Environment.GetCommandLineArgs().Skip(1).ToArray());
    }

    public static string Write()
    {
      var dir = BepInEx.Paths.BepInExRootPath;
      var stamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
      var j = new StringBuilder();
      j.Append("{\n  \"scope\": \"perfbench\", \"number\": \"").Append(Number).Append("\", \"date\": ").Append(Q(stamp))
        .Append(", \"version\": ").Append(Q("1.8.6")).Append(", \"build\": ").Append(Q(Build))
        .Append(", \"world\": ").Append(Q(ZNet.instance != null ? ZNet.instance.GetWorldName() : "?"))
        .Append(", \"context\": ").Append(Q(Context())).Append(",\n  \"scenarios\": [");
      var md = new StringBuilder();
      md.Append("# perfbench ").Append(stamp).Append(" - ").Append("1.8.6").Append(" ").Append(Build).Append("\n\n").Append(Context()).Append("\n\n");
      md.Append("| scenario | run | frame p50 / p95 ms (clean) | mod ms/frame | mod hitches | mod KB/frame | other slots | budget |\n|---|---|---|---|---|---|---|---|\n");
      foreach (var s in Run) {
        var fr = s.Clean != null ? s.Clean.Frames.OrderBy(x => x).ToList() : new List<float>();
        md.Append("| ").Append(s.Id).Append(s.Sub.Length > 0 ? " " + s.Sub : "").Append(" | ").Append(s.Rep).Append(" | ").Append(F(P(fr, .5f))).Append(" / ").Append(F(P(fr, .95f)))
          .Append(" | ").Append(F(ModMs(s), "0.000")).Append(" | ").Append(ModHitches(s)).Append(" | ").Append(F(ModKb(s), "0.0"))
          .Append(" | ").Append(s.OtherGames).Append(" | ").Append(s.Breaches == 0 ? "pass" : s.Breaches + " FAIL").Append(" |\n");
      }
      md.Append("\nFrame times and draw calls: a 60 s clean window (no profiler). Mod time, top methods, allocations and hitch causes: the 60 s fefperf window right after, same spot.\n\n");
      var first = true;
      foreach (var s in Run) {
        var c = s.Clean;
        var fr = c != null ? c.Frames.OrderBy(x => x).ToList() : new List<float>();
        var avg = fr.Count > 0 ? fr.Average() : 0;
        var mod = ModMs(s);
        var kb = ModKb(s);
        var pf = ProfFrames(s);
        j.Append(first ? "\n" : ",\n"); first = false;
        j.Append("    {\"id\": ").Append(Q(s.Id)).Append(", \"sub\": ").Append(Q(s.Sub))
          .Append(", \"rep\": ").Append(s.Rep)
          .Append(", \"start\": ").Append(Q(s.Start.ToString("yyyy-MM-ddTHH:mm:ss"))).Append(", \"end\": ").Append(Q(s.End.ToString("yyyy-MM-ddTHH:mm:ss")))
          .Append(", \"other_valheim\": ").Append(s.OtherGames)
          .Append(", \"process_cpu_pct\": ").Append(F(s.ProcCpuPct, "0.0"))
          .Append(", \"title\": ").Append(Q(s.Title)).Append(", \"where\": ").Append(Q(s.Where)).Append(", \"notes\": ").Append(Q(s.Notes));
        if (c != null) {
          j.Append(",\n     \"frames\": {\"count\": ").Append(fr.Count).Append(", \"avg_ms\": ").Append(F(avg)).Append(", \"fps\": ").Append(F(avg > 0 ? 1000.0 / avg : 0, "0.0"))
            .Append(", \"p50_ms\": ").Append(F(P(fr, .5f))).Append(", \"p95_ms\": ").Append(F(P(fr, .95f))).Append(", \"p99_ms\": ").Append(F(P(fr, .99f)))
            .Append(", \"max_ms\": ").Append(F(fr.Count > 0 ? fr[fr.Count - 1] : 0)).Append(", \"over50\": ").Append(c.Hitches.Count).Append(", \"over50_gc\": ").Append(c.Hitches.Count(h => h.Gc)).Append("}");
          j.Append(",\n     \"render\": {\"draw_calls\": ").Append(F(c.DrawCalls, "0")).Append(", \"draw_calls_max\": ").Append(c.DrawCallsMax)
            .Append(", \"batches\": ").Append(F(c.Batches, "0")).Append(", \"setpass\": ").Append(F(c.SetPass, "0"))
            .Append(", \"triangles\": ").Append(F(c.Triangles, "0")).Append(", \"triangles_max\": ").Append(c.TrianglesMax).Append("}");
          j.Append(",\n     \"gc_clean\": {\"gen0\": ").Append(c.Gc0).Append(", \"gen1\": ").Append(c.Gc1).Append(", \"gen2\": ").Append(c.Gc2)
            .Append(", \"managed_alloc_kb_per_frame\": ").Append(F(Math.Max(0, c.HeapEnd - c.HeapStart) / 1024.0 / Math.Max(1, fr.Count), "0.0")).Append("}");
          j.Append(",\n     \"memory_mb\": {\"managed_heap\": ").Append(F(c.HeapEnd / 1048576.0, "0"))
            .Append(", \"unity_total_used\": ").Append(F(c.UnityTotalEnd / 1048576.0, "0")).Append(", \"unity_total_reserved\": ").Append(F(c.UnityReserved / 1048576.0, "0"))
            .Append(", \"system_used\": ").Append(F(c.SystemUsed / 1048576.0, "0")).Append(", \"process_private\": ").Append(F(c.ProcPrivate / 1048576.0, "0"))
            .Append(", \"process_working_set\": ").Append(F(c.ProcWorkingSet / 1048576.0, "0")).Append(", \"gpu\": ").Append(Q(c.Gpu)).Append("}");
        }
        if (s.Prof != null) {
          j.Append(",\n     \"mod\": {\"ms_per_frame\": ").Append(F(mod, "0.000")).Append(", \"alloc_kb_per_frame\": ").Append(F(kb, "0.0"))
            .Append(", \"frames\": ").Append(pf).Append(", \"gc\": [").Append(s.Prof.Gc0).Append(", ").Append(s.Prof.Gc1).Append(", ").Append(s.Prof.Gc2).Append("], \"alloc_total_kb_per_frame\": ").Append(F(s.Prof.AllocBytes / 1024.0 / pf, "0.0"))
            .Append(", \"timed_methods\": ").Append(s.Prof.Timed).Append(",\n       \"top\": [");
          j.Append(string.Join(", ", Top(s, 15).Select(m => "{\"method\": " + Q(m.Name) + ", \"ms\": " + F(m.MsPerFrame / pf, "0.0000") + ", \"worst_ms\": " + F(m.WorstMs) + ", \"kb\": " + F(m.KbPerFrame / pf, "0.0") + "}").ToArray()));
          j.Append("],\n       \"hitches\": [").Append(string.Join(", ", s.Prof.Hitches.OrderByDescending(h => h.Ms).Take(20).Select(h =>
            "{\"ms\": " + F(h.Ms, "0.0") + ", \"at_s\": " + F(h.At, "0.0") + ", \"mod_ms\": " + F(h.ModMs) + ", \"by_mod\": " + (h.ByMod ? "true" : "false") + ", \"cause\": " + Q(h.Cause) + "}").ToArray())).Append("]}");
        }
        j.Append(",\n     \"times_ms\": {").Append(string.Join(", ", s.Times.Select(t => Q(t.Key) + ": " + F(t.Value, "0")).ToArray())).Append("}");
        j.Append(",\n     \"budget\": [").Append(string.Join(", ", s.Budget.Select(Q).ToArray())).Append("], \"breaches\": ").Append(s.Breaches).Append("}");
        md.Append("## ").Append(s.Id).Append(" (run ").Append(s.Rep).Append(") ").Append(s.Title).Append("\n\n").Append(s.Where).Append(s.Notes.Length > 0 ? " - " + s.Notes : "").Append("\n\n");
        md.Append("| measure | value |\n|---|---|\n");
        if (c != null) {
          md.Append("| frame time p50 / p95 / p99 / max | ").Append(F(P(fr, .5f))).Append(" / ").Append(F(P(fr, .95f))).Append(" / ").Append(F(P(fr, .99f))).Append(" / ").Append(F(fr.Count > 0 ? fr[fr.Count - 1] : 0)).Append(" ms (avg ").Append(F(avg)).Append(" ms, ").Append(F(avg > 0 ? 1000.0 / avg : 0, "0")).Append(" fps, ").Append(fr.Count).Append(" frames) |\n");
          md.Append("| frames over 50 ms (clean) | ").Append(c.Hitches.Count).Append(" (").Append(c.Hitches.Count(h => h.Gc)).Append(" with a GC) |\n");
          md.Append("| draw calls / batches / set-pass / triangles (avg) | ").Append(F(c.DrawCalls, "0")).Append(" / ").Append(F(c.Batches, "0")).Append(" / ").Append(F(c.SetPass, "0")).Append(" / ").Append(F(c.Triangles, "0")).Append(" (max ").Append(c.DrawCallsMax).Append(" calls, ").Append(c.TrianglesMax).Append(" tris) |\n");
          md.Append("| GC collections (clean) gen0/1/2 | ").Append(c.Gc0).Append("/").Append(c.Gc1).Append("/").Append(c.Gc2).Append(" |\n");
          md.Append("| memory: managed heap / Unity total used / process private | ").Append(F(c.HeapEnd / 1048576.0, "0")).Append(" / ").Append(F(c.UnityTotalEnd / 1048576.0, "0")).Append(" / ").Append(F(c.ProcPrivate / 1048576.0, "0")).Append(" MB |\n");
          md.Append("| graphics memory (nvidia-smi) | ").Append(c.Gpu).Append(" |\n");
        }
        if (s.Prof != null) {
          md.Append("| mod time | ").Append(F(mod, "0.000")).Append(" ms/frame |\n");
          md.Append("| mod allocations | ").Append(F(kb, "0.0")).Append(" KB/frame (all managed: ").Append(F(s.Prof.AllocBytes / 1024.0 / pf, "0.0")).Append(" KB/frame; GC ").Append(s.Prof.Gc0).Append("/").Append(s.Prof.Gc1).Append("/").Append(s.Prof.Gc2).Append(") |\n");
          md.Append("| hitches over 50 ms (profiled) | ").Append(s.Prof.Hitches.Count).Append(", by the mod ").Append(ModHitches(s)).Append(" |\n");
        }
        foreach (var t in s.Times) md.Append("| ").Append(t.Key).Append(" | ").Append(F(t.Value, "0")).Append(" ms |\n");
        md.Append("\nBudget (§8.2):\n");
        foreach (var b in s.Budget) md.Append("- ").Append(b).Append("\n");
        if (s.Prof != null) {
          md.Append("\nTop 15 mod methods:\n\n| ms/frame | worst ms | KB/frame | method |\n|---|---|---|---|\n");
          foreach (var m in Top(s, 15)) md.Append("| ").Append(F(m.MsPerFrame / pf, "0.0000")).Append(" | ").Append(F(m.WorstMs)).Append(" | ").Append(F(m.KbPerFrame / pf, "0.0")).Append(" | ").Append(m.Name.Replace("|", "/")).Append(" |\n");
          if (s.Prof.Hitches.Count > 0) {
            md.Append("\nHitches (profiled window, worst 10):\n");
            foreach (var h in s.Prof.Hitches.OrderByDescending(x => x.Ms).Take(10))
              md.Append("- ").Append(F(h.Ms, "0.0")).Append(" ms at ").Append(F(h.At, "0.0")).Append(" s: ").Append(h.Cause).Append("\n");
          }
        }
        md.Append("\n");
      }
      j.Append("\n  ],\n  \"breaches\": ").Append(Run.Sum(s => s.Breaches)).Append("\n}\n");
      System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "fef-perf-bench.json"), j.ToString());
      var mdPath = System.IO.Path.Combine(dir, "fef-perf-bench.md");
      System.IO.File.WriteAllText(mdPath, md.ToString());
      return mdPath;
    }
  }
}
