/*
 * Runs the itemshot dev command's self-test as a coroutine of three checked steps. The first step
 * is arithmetic only: for two box sizes and three view names it asks FefDevLoop for a direction, a
 * distance and the frame fill, then checks the fill band. The coroutine then runs the command
 * twice and reads FefDevLoop.ItemShotLast after each call, to check that the first instance is
 * gone once the second exists. Last, it runs the command with an id that has no prefab and expects
 * one FAIL line, no exception and an unchanged ItemShotLast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest517
    {
        [FefScope("itemshot", "v517", Doc = "itemshot dev command: framing distance fills 50-70 percent of the frame for a 5 cm and a 60 cm box in q34/side/top, the previous instance is removed on the next call, an unknown id gives a FAIL line and no exception (Protects: mechanics)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("itemshot: a 5 cm and a 60 cm box fill 50-70 percent of the frame in every view", delegate
            {
                foreach (float size in new float[] { 0.05f, 0.6f })
                {
                    foreach (string view in new string[] { "q34", "side", "top" })
                    {
                        // The box sits 4 m along z and is size wide, half as tall and 0.8 as deep;
                        // for 0.05 that gives 5 x 2.5 x 4 cm.
                        Bounds r = new Bounds(new Vector3(0f, size * 0.5f, 4f), new Vector3(size, size * 0.5f, size * 0.8f));
                        Vector3 d = FefDevLoop.ItemShotDir(view, out Vector3 tilt);
                        float dist = FefDevLoop.ItemShotDistance(r, d, tilt, 30f, 0.6f);
                        // The span is computed from the same 30 and the distance just found, so
                        // the fill checked below follows from the distance result.
                        float span = FefDevLoop.ItemShotSpan(r, d, tilt, 30f, dist);
                        Log("  " + size.ToString("0.00") + " m " + view + ": distance " + dist.ToString("0.000")
                            + " m, fill " + span.ToString("0.000"));
                        // The 0.0001 slack lets a fill that lands on 0.5 or 0.7 pass despite float
                        // rounding.
                        E(span >= 0.5f - 0.0001f && span <= 0.7f + 0.0001f,
                            size + " m " + view + " fills " + span);
                        E(dist > 0f && dist < 20f, "distance " + dist);
                    }
                }
            });
            ObjectDB odb = ObjectDB.instance;
            string id = null;
            // Takes the first candidate that has a prefab; if ObjectDB is missing or none exists,
            // the commands still run with Wood and the id check fails later.
            foreach (string c in new string[] { "Wood", "Stone", "Flint", "Coins" })
            {
                if (odb != null && odb.GetItemPrefab(c) != null)
                {
                    id = c;
                    break;
                }
            }
            List<string> res1 = new List<string>();
            yield return FefDevLoop.ItemShotCmd(
                new string[] { "itemshot", id ?? "Wood", "is517a", "q34" }, res1);
            GameObject first = FefDevLoop.ItemShotLast;
            List<string> res2 = new List<string>();
            yield return FefDevLoop.ItemShotCmd(
                new string[] { "itemshot", id ?? "Wood", "is517b", "side" }, res2);
            GameObject second = FefDevLoop.ItemShotLast;
            // One more step before checking, because an object removed with Unity's Destroy only
            // compares equal to null after the frame ends.
            yield return null;
            yield return Step("itemshot: the previous instance is removed on the next call", delegate
            {
                Log("  first: " + string.Join(" | ", res1));
                Log("  second: " + string.Join(" | ", res2));
                E(id != null, "no vanilla item prefab to place");
                E(res1.Count > 0 && res1[res1.Count - 1].StartsWith("ok itemshot"),
                    "first call: " + string.Join("|", res1));
                E(res2.Count > 0 && res2[res2.Count - 1].StartsWith("ok itemshot"),
                    "second call: " + string.Join("|", res2));
                E(second != null, "no instance after the second call");
                E(first == null, "the first instance is still alive");
                // Casting to object compares references and skips Unity's null overload, so one
                // instance returned twice is caught.
                E((object)first != (object)second, "same instance twice");
            });
            List<string> res3 = new List<string>();
            Exception ex = null;
            GameObject before = FefDevLoop.ItemShotLast;
            IEnumerator unknown = FefDevLoop.ItemShotCmd(
                new string[] { "itemshot", "NoSuchItem517", "is517c" }, res3);
            // The enumerator is driven by hand because C# forbids yield return inside a try that
            // has a catch; an exception is stored and ends the loop so the next step can report
            // it.
            while (true)
            {
                object cur;
                try { if (!unknown.MoveNext()) break; cur = unknown.Current; }
                catch (Exception x) { ex = x; break; }
                yield return cur;
            }
            yield return Step("itemshot: an unknown id gives a clear FAIL line and no exception", delegate
            {
                Log("  unknown: " + string.Join(" | ", res3));
                E(ex == null, "exception " + ex);
                E(res3.Count == 1 && res3[0].StartsWith("FAIL itemshot")
                    && res3[0].Contains("NoSuchItem517"),
                    "result " + string.Join("|", res3));
                E(FefDevLoop.ItemShotLast == before, "the unknown id disturbed the placed instance");
            });
        }

        /// <summary>
        /// Throws with the message when a check fails, which ends that step's delegate at the first
        /// failed check.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }
    }
}
