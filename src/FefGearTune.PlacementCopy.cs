using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn;
using UnityEngine;

namespace FairyRace {
  // Per-kind placement tweaks applied to the fef gear: local offset (x right, y
  // up, z forward out of the piece), pitch/yaw/roll degrees and a uniform
  // scale. `Get(kind)` returns them as a matrix.
  // Persisted to config/FifthEditionFantasy/gear-tune.txt (FefCfg.DevFile may
  // pick another copy of the file):
  //   <kind> x y z pitch yaw roll scale
  public static class FefGearTune {
    private struct T { public Vector3 Pos; public Vector3 Rot; public float Scale; }
    private static Dictionary<string, T> s_t;
    public static int Version;

    public static readonly string[] Kinds = { "foot", "shin", "hand", "forearm",
      "finger", "ring", "neck", "waist", "head", "hood", "cape" };

    private static string PathFile => FefCfg.DevFile("gear-tune.txt",
      Path.Combine(Path.Combine(Paths.ConfigPath, "FifthEditionFantasy"),
        "gear-tune.txt"));

    private static void Load() {
      // Loaded at most once per session: edits made to the file after the first call are not seen
      // until restart.
      if (s_t != null) return;
      s_t = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
      try {
        if (!File.Exists(PathFile)) return;
        foreach (var line in File.ReadAllLines(PathFile)) {
          var p = line.Trim().Split(new char[] { ' ', '\t' },
            StringSplitOptions.RemoveEmptyEntries);
          // Lines with fewer than eight fields are skipped; extra fields past the eighth are read
          // but ignored.
          if (p.Length < 8 || p[0].StartsWith("#")) continue;
          // A line with a bad number is skipped with a warning; the other lines still load.
          var f = new float[p.Length - 1];
          bool ok = true;
          for (int i = 1; i < p.Length && ok; i++)
            ok = float.TryParse(p[i], NumberStyles.Float | NumberStyles.AllowThousands,
              CultureInfo.InvariantCulture, out f[i - 1]);
          if (!ok) { Jotunn.Logger.LogWarning("Gear tune: bad number in line: " + line); continue; }
          s_t[p[0]] = new T {
            Pos = new Vector3(f[0], f[1], f[2]),
            Rot = new Vector3(f[3], f[4], f[5]),
            Scale = f[6]
          };
        }
      } catch (Exception e) {
        Jotunn.Logger.LogWarning("Gear tune: " + e.Message);
      }
    }

    private static void Save() {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(PathFile));
        var ci = CultureInfo.InvariantCulture;
        File.WriteAllLines(PathFile, new[] { "# kind x y z pitch yaw roll scale  (fef gear tune)" }
          .Concat(s_t.Select(kv => kv.Key + " " + string.Join(" ",
            new[] { kv.Value.Pos.x, kv.Value.Pos.y, kv.Value.Pos.z,
              kv.Value.Rot.x, kv.Value.Rot.y, kv.Value.Rot.z, kv.Value.Scale }
              .Select(x => x.ToString("0.####", ci)).ToArray()))).ToArray());
      } catch (Exception e) {
        Jotunn.Logger.LogWarning("Gear tune: " + e.Message);
      }
    }

    // The transform half (local→parent of the piece) for a gear kind.
    public static Matrix4x4 Get(string kind) {
      Load();
      // Unknown or null kinds get identity, so untuned pieces keep their default placement.
      if (kind == null || !s_t.TryGetValue(kind, out var t)) return Matrix4x4.identity;
      // A scale of zero or below is treated as 1, so a saved non-positive scale never collapses or
      // mirrors the piece.
      return Matrix4x4.TRS(t.Pos, Quaternion.Euler(t.Rot),
        Vector3.one * (t.Scale <= 0f ? 1f : t.Scale));
    }

    public static string Text() {
      Load();
      return s_t.Count == 0 ? "none"
        : string.Join("; ", s_t.Select(kv => kv.Key + " " + kv.Value.Pos.ToString("F3")
          + " " + kv.Value.Rot.ToString("F0") + " x" + kv.Value.Scale.ToString("0.00")).ToArray());
    }

    // `fef gear tune` → list; `fef gear tune <kind> x y z [p y r] [scale]` or
    // `fef gear tune <kind> reset` → set, save, rebuild.
    public static string Command(string[] a) {
      Load();
      if (a.Length == 0)
        return "Usage: fef gear tune <" + string.Join("|", Kinds) + "> <x> <y> <z>"
          + " [pitch] [yaw] [roll] [scale], or fef gear tune <kind> reset. Now: " + Text();
      var kind = a[0].ToLowerInvariant();
      if (!Kinds.Contains(kind)) return "Unknown kind '" + kind + "'. Kinds: " + string.Join(", ", Kinds);
      if (a.Length >= 2 && a[1].Equals("reset", StringComparison.OrdinalIgnoreCase)) {
        // Reset removes the entry, so Get falls back to identity for this kind.
        s_t.Remove(kind);
      } else {
        var ci = CultureInfo.InvariantCulture;
        // Omitted trailing values default to no rotation and scale 1; e.g. `hand 0 0.02 0` sets
        // only the offset.
        var v = new[] { 0f, 0f, 0f, 0f, 0f, 0f, 1f };
        // At most seven numbers are read; anything after the scale is ignored.
        for (int i = 1; i < a.Length && i <= 7; i++)
          if (!float.TryParse(a[i], NumberStyles.Float, ci, out v[i - 1]))
            return "Not a number: " + a[i];
        s_t[kind] = new T { Pos = new Vector3(v[0], v[1], v[2]),
          Rot = new Vector3(v[3], v[4], v[5]), Scale = v[6] };
      }
      // Version is bumped before the rebuild so worn pieces can tell their cached placement is
      // stale.
      Save(); Version++;
      var n = FefGearWear.RefreshAll();
      return "Gear tune " + kind + ": "
        + (s_t.TryGetValue(kind, out var t) ? t.Pos.ToString("F3") + " "
          + t.Rot.ToString("F0") + " x" + t.Scale.ToString("0.00") : "reset")
        + " (rebuilt " + n + " pieces).";
    }
  }
}
