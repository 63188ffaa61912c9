/*
 * Collects benchmark rows for the bag code and renders them as a text report. Measure times a
 * delegate with Stopwatch, takes an allocation delta around it and folds the FefBagMarks tallies
 * recorded during the call into the row note. Value records a plain number against an optional
 * ceiling, and Skip records a row with no data. Rows and Notes are shared static lists filled in
 * call order; Report renders them with the marker tallies, and Write saves that report under the
 * BepInEx root. The key, record and per-prefab summary types used by the bag stores sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
   public static class FefBagPerf
   {
      /// <summary>
      /// One report line; Value, FrameMs and Target use -1 to mean unset, and Report chooses the
      /// cell layout from these.
      /// </summary>
      public sealed class Row
      {
         public string Shape;
         public string Op;
         public int Size;
         public double Ms;
         public double AllocKB;
         public string Note = "";
         public double FrameMs = -1;
         public double Target = -1;
         /// <summary>
         /// A non-negative Value marks a counter row, so Report prints value=... in place of the
         /// ms, KB and frame cells.
         /// </summary>
         public long Value = -1;
         public bool Pass = true;
      }

      public static readonly List<Row> Rows = new List<Row>();
      public static readonly List<string> Notes = new List<string>();

      /// <summary>
      /// Looked up by reflection so the code still runs where this counter is absent; null selects
      /// the GC.GetTotalMemory fallback in Alloc and AllocSource.
      /// </summary>
      private static readonly MethodInfo s_alloc =
         typeof(GC).GetMethod("GetAllocatedBytesForCurrentThread", BindingFlags.Public | BindingFlags.Static);

      public static string AllocSource
      {
         get { return (s_alloc != null) ? "GC.GetAllocatedBytesForCurrentThread" : "GC.GetTotalMemory delta (the runtime has no per-thread counter)"; }
      }

      private static long Alloc()
      {
         // The fallback reads the whole heap, so other threads and collections during the measured
         // call also move the delta.
         return (s_alloc != null) ? (long)s_alloc.Invoke(null, null) : GC.GetTotalMemory(false);
      }

      public static Row Measure(string shape, int size, string op, Action a, double target = -1, string note = "")
      {
         // Tallies are cleared first so Profile reports only markers recorded by this action.
         FefBagMarks.Reset();
         long b0 = Alloc();
         long t0 = Stopwatch.GetTimestamp();
         a();
         // Ticks to milliseconds, e.g. 30,000 ticks at a frequency of 10,000,000 gives 3.0 ms.
         double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
         long b1 = Alloc();

         string prof = Profile();
         if (prof.Length > 0)
         {
            note = (note.Length > 0 ? note + "; " : "") + "profile: " + prof;
         }

         // A collection during the call can make a heap-based delta negative, so it is clamped to
         // zero before conversion to KB.
         Row r = new Row { Shape = shape, Size = size, Op = op, Ms = ms, AllocKB = Math.Max(0, b1 - b0) / 1024.0, Target = target, Note = note };
         // A negative target disables the check; e.g. 5.2 ms against target 4 sets Pass false and
         // Report prints MISS.
         if (target >= 0 && ms > target)
         {
            r.Pass = false;
         }

         Rows.Add(r);
         return r;
      }

      private static string Profile()
      {
         StringBuilder sb = new StringBuilder();
         // Costliest markers first, each as name without the FefBag. prefix, calls and total, e.g.
         // "Add 12x3.40ms".
         foreach (KeyValuePair<string, FefBagMarks.Tally> kv in FefBagMarks.Tallies.OrderByDescending(k => k.Value.TotalMs))
         {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(kv.Key.Replace("FefBag.", "")).Append(" ").Append(kv.Value.Calls).Append("x").Append(kv.Value.TotalMs.ToString("0.00")).Append("ms");
         }

         return sb.ToString();
      }

      public static Row Value(string shape, int size, string op, long v, string note, long maxAllowed = -1)
      {
         Row r = new Row { Shape = shape, Size = size, Op = op, Value = v, Note = note };
         if (maxAllowed >= 0 && v > maxAllowed)
         {
            r.Pass = false;
         }

         Rows.Add(r);
         return r;
      }

      public static long Settled()
      {
         // Takes three fully collected heap readings and returns the middle one after sorting, so
         // one outlier cannot decide it; e.g. 900, 1200, 1000 yields 1000.
         long[] s = new long[3];
         for (int i = 0; i < 3; i++)
         {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            s[i] = GC.GetTotalMemory(true);
         }

         Array.Sort(s);
         return s[1];
      }

      public static void Skip(string shape, int size, string op, string why)
      {
         Rows.Add(new Row { Shape = shape, Size = size, Op = op, Note = "SKIPPED: " + why });
      }

      public static void FrameProbe(Row r)
      {
         if (r != null)
         {
            // unscaledDeltaTime is the length of the previous frame, unaffected by time scale, so
            // the value describes the frame before this call.
            r.FrameMs = Time.unscaledDeltaTime * 1000.0;
         }
      }

      public static string Report(string model, string title = "FEF Bag of Holding perf (bagperf)")
      {
         StringBuilder sb = new StringBuilder();
         sb.AppendLine(title + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
         sb.AppendLine("model: " + model);
         sb.AppendLine("alloc counter: " + AllocSource);
         sb.AppendLine("columns: shape | stacks | op | ms | alloc KB | next frame ms | target ms | pass | note");
         foreach (Row r in Rows)
         {
            sb.Append(r.Shape).Append(" | ").Append(r.Size).Append(" | ").Append(r.Op).Append(" | ");
            // Counter rows print the value, skipped rows a dash, timing rows ms, KB and frame
            // time; target, pass and note follow in every case.
            if (r.Value >= 0)
            {
               sb.Append("value=").Append(r.Value);
            }
            else if (r.Note.StartsWith("SKIPPED"))
            {
               sb.Append("-");
            }
            else
            {
               sb.Append(r.Ms.ToString("0.000")).Append(" | ").Append(r.AllocKB.ToString("0.0")).Append(" | ").Append(r.FrameMs < 0 ? "-" : r.FrameMs.ToString("0.0"));
            }

            sb.Append(" | ").Append(r.Target >= 0 ? r.Target.ToString("0.0") : "-").Append(" | ").Append(r.Pass ? "ok" : "MISS").Append(" | ").AppendLine(r.Note);
         }

         // Tallies hold what was recorded since the latest reset, which Measure performs at its
         // start rather than its end.
         if (FefBagMarks.Tallies.Count > 0)
         {
            sb.AppendLine("markers (calls, total ms, worst ms):");
            foreach (KeyValuePair<string, FefBagMarks.Tally> kv in FefBagMarks.Tallies.OrderBy(k => k.Key))
            {
               sb.AppendLine("  " + kv.Key + " | " + kv.Value.Calls + " | " + kv.Value.TotalMs.ToString("0.0") + " | " + kv.Value.WorstMs.ToString("0.0"));
            }
         }

         foreach (string n in Notes)
         {
            sb.AppendLine("note: " + n);
         }

         return sb.ToString();
      }

      public static string Write(string model)
      {
         string path = Path.Combine(Paths.BepInExRootPath, "fef-perf-bag.txt");
         File.WriteAllText(path, Report(model, "FEF Bag of Holding perf (bagperf)"));
         return path;
      }
   }

   /// <summary>
   /// Identity of one item kind: equal prefab, quality, world level and variant compare equal and
   /// share a dictionary slot.
   /// </summary>
   public struct KindKey : IEquatable<KindKey>
   {
      public int Prefab;
      public byte Quality;
      public byte WorldLevel;
      public short Variant;

      public KindKey(int prefab, int quality, int worldLevel, int variant)
      {
         Prefab = prefab;
         // The casts narrow quality and world level to bytes and variant to a short, so values
         // outside those ranges wrap.
         Quality = (byte)quality;
         WorldLevel = (byte)worldLevel;
         Variant = (short)variant;
      }

      public bool Equals(KindKey o)
      {
         return Prefab == o.Prefab && Quality == o.Quality && WorldLevel == o.WorldLevel && Variant == o.Variant;
      }

      public override bool Equals(object obj)
      {
         return obj is KindKey && Equals((KindKey)obj);
      }

      public override int GetHashCode()
      {
         unchecked
         {
            int h = Prefab;
            // E.g. prefab 1, quality 2, world level 1, variant 0 gives 397 ^ 131072 ^ 256 =
            // 131213; a negative variant sign-extends and flips the high bits.
            h = (h * 397) ^ (Quality << 16) ^ (WorldLevel << 8) ^ Variant;
            return h;
         }
      }
   }

   public struct BagRec
   {
      public int Id;
      public int Prefab;
      public int Stack;
      public int KindPos;
      public byte Quality;
      public byte WorldLevel;
      public short Variant;
      public float Durability;
      public long CrafterId;
      public string CrafterName;
      public string Custom;

      public KindKey Key
      {
         get { return new KindKey(Prefab, Quality, WorldLevel, Variant); }
      }
   }

   public sealed class BagPrefabInfo
   {
      public List<int> Ids = new List<int>();
      public List<KindKey> Keys = new List<KindKey>();
      public long Units;
      public long UniqueUnits;
      public int MaxStack = 1;
      public string Display = "";
      public string Lower = "";
      public string SharedName = "";
      public bool Resolved;
      public bool Missing;
      public int Category;
      public object Tag;
      public bool Expanded;
   }
}
