/*
 * Saves and loads bag stores while keeping main-thread work short. A save snapshots the store on
 * the main thread, encodes it on a ThreadPool worker and queues the result; Drain, run first in
 * Pump, hands it to the box's Write delegate and marks the store dirty again on failure so a later
 * Pump retries. A load decodes on a worker, then Pump applies the result on one frame and resolves
 * prefab info in slices of about 4 ms on later frames, while FinishLoad does all of this in one
 * blocking call. FefBagPump, created by the first Register, runs Pump each frame and flushes every
 * box on quit or pause.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
   public static class FefBagPersist
   {
      sealed class Done
      {
         public BagBox Box;
         public Dictionary<string, string> Kv;
         public int Chunks;
         public Exception Err;
      }

      sealed class LoadJob
      {
         public FefBagStore Result;
         public Exception Err;
         public bool Applied;
         /// <summary>
         /// Set by the worker once Result or Err is filled, so the main thread can poll it with
         /// WaitOne(0) or block on it.
         /// </summary>
         public readonly ManualResetEvent Finished = new ManualResetEvent(false);
      }

      static readonly ConcurrentQueue<Done> s_done = new ConcurrentQueue<Done>();
      static readonly List<BagBox> s_boxes = new List<BagBox>();
      static readonly Dictionary<BagBox, LoadJob> s_jobs = new Dictionary<BagBox, LoadJob>();
      static FefBagPump s_pump;

      public static int AsyncSaves;
      public static int SyncSaves;
      public static int Loads;
      public static double WorstMainMs;

      public static void Register(BagBox b)
      {
         if (!s_boxes.Contains(b))
         {
            s_boxes.Add(b);
         }

         if (s_pump == null)
         {
            GameObject go = new GameObject("FEF_BagPump");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_pump = go.AddComponent<FefBagPump>();
         }
      }

      public static void Unregister(BagBox b)
      {
         s_boxes.Remove(b);
         s_jobs.Remove(b);
      }

      public static bool TryStartSave(BagBox b, bool ignoreInterval = false)
      {
         // CompareExchange with equal values is an atomic read; a non-zero count means an encode
         // is still running, so a box has at most one save in progress.
         if (b.Loading || b.Write == null || Interlocked.CompareExchange(ref b.InFlight, 0, 0) != 0)
         {
            return false;
         }

         if (!ignoreInterval && Time.realtimeSinceStartup - b.LastWrite < b.MinInterval)
         {
            return false;
         }

         Stopwatch sw = Stopwatch.StartNew();
         FefBagStore.Snapshot snap = b.S.TakeSnapshot(false);
         if (snap == null)
         {
            return false;
         }

         // Counted and Idle reset before queueing so later calls and FlushNow see the save as
         // running from here on.
         Interlocked.Increment(ref b.InFlight);
         b.Idle.Reset();
         int chunks = snap.ChunkTotal;
         ThreadPool.QueueUserWorkItem(_ =>
         {
            Done d = new Done { Box = b, Chunks = chunks };
            try
            {
               d.Kv = FefBagStore.Encode(snap);
            }
            catch (Exception e)
            {
               d.Err = e;
            }

            // Queued before the decrement and Idle.Set, so once FlushNow sees the box idle its
            // result is already waiting for Drain.
            s_done.Enqueue(d);
            Interlocked.Decrement(ref b.InFlight);
            b.Idle.Set();
         });

         AsyncSaves++;
         Note(sw);
         return true;
      }

      public static void Drain()
      {
         Done d;
         while (s_done.TryDequeue(out d))
         {
            Stopwatch sw = Stopwatch.StartNew();
            if (d.Err != null)
            {
               Jotunn.Logger.LogWarning("Bag save: " + d.Err.Message);
               d.Box.S.MarkAllDirty();
               continue;
            }

            bool ok;
            try
            {
               ok = d.Box.Write(d.Box, d.Kv, d.Chunks);
            }
            catch (Exception e)
            {
               Jotunn.Logger.LogWarning("Bag save write: " + e.Message);
               ok = false;
            }

            if (ok)
            {
               d.Box.LastWrite = Time.realtimeSinceStartup;
            }
            else
            {
               d.Box.S.MarkAllDirty();
            }

            Note(sw);
         }
      }

      public static void FlushNow(BagBox b)
      {
         if (b == null || b.Loading || b.Write == null)
         {
            return;
         }

         if (Interlocked.CompareExchange(ref b.InFlight, 0, 0) != 0)
         {
            // Waits up to 15 seconds for a running encode; on timeout it proceeds with a fresh
            // snapshot regardless.
            b.Idle.WaitOne(15000);
         }

         // Writes any queued background result first so it cannot land after this newer
         // synchronous write.
         Drain();
         FefBagStore.Snapshot snap = b.S.TakeSnapshot(false);
         if (snap == null)
         {
            return;
         }

         SyncSaves++;
         Dictionary<string, string> kv = FefBagStore.Encode(snap);
         bool ok;
         try
         {
            ok = b.Write(b, kv, snap.ChunkTotal);
         }
         catch (Exception e)
         {
            Jotunn.Logger.LogWarning("Bag save write: " + e.Message);
            ok = false;
         }

         if (ok)
         {
            b.LastWrite = Time.realtimeSinceStartup;
         }
         else
         {
            b.S.MarkAllDirty();
         }
      }

      public static void FlushAll()
      {
         foreach (BagBox b in s_boxes.ToArray())
         {
            FlushNow(b);
         }
      }

      /// <summary>
      /// Decodes the header and the chunks on a worker thread.
      /// </summary>
      public static void BeginLoad(BagBox box, string header, Func<int, string> chunk, Action onReady)
      {
         // Loading blocks saves and makes Pump poll the job; storing into s_jobs replaces any
         // earlier job for this box.
         box.Loading = true;
         box.OnReady = onReady;
         box.ResolveCursor = 0;
         LoadJob job = new LoadJob();
         s_jobs[box] = job;
         ThreadPool.QueueUserWorkItem(_ =>
         {
            try
            {
               job.Result = FefBagStore.Decode(header, chunk);
            }
            catch (Exception e)
            {
               job.Err = e;
            }

            job.Finished.Set();
         });

         Loads++;
      }

      /// <summary>
      /// Applies a job once; on a decode error it ends loading with the store unchanged and OnReady
      /// left uninvoked.
      /// </summary>
      static bool Apply(BagBox box, LoadJob job)
      {
         if (job.Applied)
         {
            return true;
         }

         if (job.Err != null)
         {
            Jotunn.Logger.LogWarning("Bag load: " + job.Err.Message);
            job.Applied = true;
            box.Loading = false;
            s_jobs.Remove(box);
            return true;
         }

         box.SharedPrefabs.Clear();
         box.S.CopyFrom(job.Result);
         job.Applied = true;
         box.ResolveCursor = 0;
         return true;
      }

      static void Complete(BagBox box)
      {
         // OnReady is cleared before it runs, so it fires once and a callback that begins another
         // load keeps its new OnReady.
         box.S.RecomputeStacks();
         box.Loading = false;
         s_jobs.Remove(box);
         box.S.NotifyChanged();
         Action ready = box.OnReady;
         box.OnReady = null;
         if (ready != null)
         {
            ready();
         }
      }

      public static void FinishLoad(BagBox box)
      {
         LoadJob job;
         if (!s_jobs.TryGetValue(box, out job))
         {
            box.Loading = false;
            return;
         }

         // Blocks up to 30 seconds; if decoding is still running the box stays loading and Pump
         // finishes it later.
         job.Finished.WaitOne(30000);
         if (!job.Finished.WaitOne(0))
         {
            return;
         }

         Apply(box, job);
         // Loading is false here only after Apply handled a decode error.
         if (!box.Loading)
         {
            return;
         }

         box.ResolveAll();
         Complete(box);
      }

      /// <summary>
      /// Time-sliced main-thread work: finish finished loads, resolve prefabs, start saves that became due.
      /// </summary>
      public static void Pump()
      {
         Drain();
         // Iterates a copy so OnReady callbacks run from Complete can register or unregister
         // boxes.
         foreach (BagBox b in s_boxes.ToArray())
         {
            LoadJob job;
            if (b.Loading && s_jobs.TryGetValue(b, out job))
            {
               if (!job.Finished.WaitOne(0))
               {
                  continue;
               }

               Stopwatch sw = Stopwatch.StartNew();
               bool was = job.Applied;
               Apply(b, job);
               if (!b.Loading)
               {
                  continue;
               }

               // The frame that applies the decoded store stops there; resolving starts on the
               // next frame.
               if (!was)
               {
                  Note(sw);
                  continue;
               }

               // E.g. 10,000 entries at 0.002 ms each resolve about 2,000 per frame, finishing on
               // the fifth frame.
               while (b.ResolveCursor < b.S.Info.Count && sw.Elapsed.TotalMilliseconds < 4.0)
               {
                  b.S.InfoOf(b.ResolveCursor++);
               }

               if (b.ResolveCursor >= b.S.Info.Count)
               {
                  Complete(b);
               }

               Note(sw);
            }
            else if (b.S.Dirty)
            {
               TryStartSave(b);
            }
         }
      }

      static void Note(Stopwatch sw)
      {
         // Keeps the longest main-thread slice seen across saves, drains and load steps.
         double ms = sw.Elapsed.TotalMilliseconds;
         if (ms > WorstMainMs)
         {
            WorstMainMs = ms;
         }
      }
   }

   public class FefBagPump : MonoBehaviour
   {
      void Update()
      {
         FefBagPersist.Pump();
      }

      void OnApplicationQuit()
      {
         // Blocks until each registered box has been written synchronously.
         FefBagPersist.FlushAll();
      }

      void OnApplicationPause(bool paused)
      {
         if (paused)
         {
            FefBagPersist.FlushAll();
         }
      }
   }
}
