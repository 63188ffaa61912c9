/*
 * Checks that the Kraken spawns with its body sunk into the sea. The creature table must give it a
 * sink value. On the spawned body, the Visual child must sit below the root, the mantle bone and
 * mesh bounds must fall within set ranges around the root, and the eye must be a joint under the
 * root. Its MonsterAI alert range must lie between 40 and its view range. The three steps run in
 * order and share the spawned creature through a local, so the cleanup step removes whatever the
 * second step spawned.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v434, Kraken body proportions: the body sinks so the waves cover the mantle
    // (Entry.Sink, a visual offset); MonsterAI.m_alertRange grows with the body.
    public static class FefSelfTest434
    {
        /// <summary>
        /// Throws with the given message when a check is false, so a step stops at its first failed
        /// check.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        [FefScope("krakensea", "v434", Doc = "the Kraken's body is sunk (Entry.Sink): visual local y below 0, mantle bone near the root, eye a live joint of the creature")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            yield return Step("Kraken: table sinks the body", () =>
            {
                // Any sink above 0.3 counts as set.
                E(FefCreatureModels.SinkOf("Kraken") > 0.3f, "Kraken Entry.Sink not set");
            }, 0.1f);

            // Declared outside the step closures so the cleanup step can reach the creature the
            // spawn step made; it stays null if the spawn failed.
            Character mon = null;
            yield return Step("Kraken: spawned body sits in the water line", () =>
            {
                var d = FefBestiary.ById("Kraken");
                mon = FefBatchSteps.Spawn(d, player, 40f);
                E(mon != null, "no spawn");
                var root = mon.transform;
                // The true argument includes inactive children, so a disabled Body bone is still
                // found.
                var mantle = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "Body");
                var visual = root.Find("Visual");
                E(mantle != null && visual != null, "no Body bone or Visual");
                // World-space metres from the root up to the mantle bone; a negative value means
                // the bone sits below the root.
                float mantleMeters = mantle.position.y - root.position.y;
                // Converts the Visual's local offset to metres with the root's world y scale, e.g.
                // local -2 at scale 1.5 gives -3, which passes the -1 check.
                float sunk = visual.localPosition.y * root.lossyScale.y;
                // world renderer bounds above/below the root: a meaningful body share
                // must straddle the waterline (not all below it)
                float top = 0f, bottom = 0f;
                // The first renderer seeds both extremes, so bottom is not held at 0 by its start
                // value; with no skinned renderers both stay 0 and the bounds check fails.
                bool first = false;
                foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    float hi = r.bounds.max.y - root.position.y;
                    float lo = r.bounds.min.y - root.position.y;
                    if (!first) { top = hi; bottom = lo; first = true; }
                    else { top = Mathf.Max(top, hi); bottom = Mathf.Min(bottom, lo); }
                }
                Log($"  kraken: visual y {sunk:0.0} m, Body bone {mantleMeters:0.0} m over root, renderer bounds {bottom:0.0} .. {top:0.0} m, eye {(mon.m_eye != null ? mon.m_eye.name : "null")}");
                E(sunk < -1f, "visual not sunk (local y " + sunk + ")");
                E(mantleMeters > -2f && mantleMeters < 4f, "mantle bone " + mantleMeters + " m from the root, want within -2..4");
                // The mesh must reach more than 1 m above the root and more than 3 m below it.
                E(top > 1f && bottom < -3f, "bounds " + bottom + ".." + top + ": not straddling the waterline");
                // IsChildOf also returns true when the eye is the root itself.
                E(mon.m_eye != null && mon.m_eye.IsChildOf(root), "eye is not a live joint of the creature");
                E(mon.GetComponent<FefDeepWater>() != null, "no FefDeepWater keeper on the Kraken");
                var ai = mon.GetComponent<MonsterAI>();
                E(ai != null, "no MonsterAI");
                Log($"  kraken AI: alertRange {ai.m_alertRange} viewRange {ai.m_viewRange}");
                // For example, alert 45 with view 50 passes, while alert 30 fails whatever the
                // view range.
                E(ai.m_alertRange >= 40f && ai.m_alertRange <= ai.m_viewRange, "alert range " + ai.m_alertRange + " not grown with the body (want 40 .. view range " + ai.m_viewRange + ")");
            }, 0.3f);

            yield return Step("Kraken: cleanup", () =>
            {
                // The null check covers a failed spawn; Destroy takes effect at the end of the
                // frame.
                if (mon != null) Object.Destroy(mon.gameObject);
            }, 0.1f);
        }
    }
}
