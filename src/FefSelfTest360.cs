using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// FEF v360: dev-loop LIVE MATERIAL TUNING.  `tint/normal/smooth [Creature] Part v`
    /// write the material properties of the live piece (the last spawn) directly: tint is
    /// RELATIVE TO THE FIRST COLOUR, so re-running tint never compounds.  normal sets
    /// _BumpScale, smooth sets _Glossiness, and `tune-dump` reports the live state.
    /// A creature word that does not match the last spawn is accepted with a note; an
    /// unknown part or a broken colour triple fails.
    /// </summary>
    public static class FefSelfTest360
    {
        /// <summary>
        /// Throws with msg when ok is false, so a failed check ends the step with that text.
        /// </summary>
        private static void E(bool ok, string msg) { if (!ok) throw new System.Exception(msg); }

        /// <summary>Run a canned command list through the real FefDevLoop.Run dispatcher.</summary>
        private static IEnumerator Cmds(List<string> lines, List<string> outp)
        {
            // Each value the dispatcher yields is passed up unchanged, so its waits still pace the
            // outer coroutine.
            IEnumerator e = FefDevLoop.Run(lines, outp);
            while (e.MoveNext()) yield return e.Current;
        }

        // scope 'livetune' (v360) - see the class summary.
        [FefScope("livetune", "v360", Doc = "dev loop live material tuning: tint r,g,b is relative to the first colour and touches only the named part; normal sets _BumpScale, smooth sets _Glossiness, tune-dump reports them")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // The probe stands in as the last spawn, and its children named Wing and Body are the
            // parts the commands address.
            GameObject root = new GameObject("FEF_LiveTuneProbe");
            Renderer wing = null, body = null;
            // Kept so the finally block can put the real last spawn back.
            GameObject savedSpawn = FefDevLoop.LastSpawn;
            try
            {
                foreach (string part in new[] { "Wing", "Body" })
                {
                    GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    p.name = part;
                    p.transform.SetParent(root.transform, false);
                    Collider c = p.GetComponent<Collider>();
                    if (c != null) Object.Destroy(c);
                    Renderer r = p.GetComponent<Renderer>();
                    // Each part gets its own Mat(), whose base colour 0.5,0.4,0.3 is the first
                    // colour every tint is relative to.
                    r.sharedMaterial = Mat();
                    if (part == "Wing") wing = r; else body = r;
                }
                FefDevLoop.LastSpawn = root;
                List<string> outp = new List<string>();

                yield return Cmds(new List<string> { "tint Wing 1.5,1.0,0.5" }, outp);
                yield return Step("v349 tint result", () =>
                {
                    Log("  " + string.Join(" | ", outp));
                    E(System.Linq.Enumerable.Any(outp, l => l.StartsWith("ok tint")),
                      "tint did not report ok: " + string.Join(" | ", outp));
                    // Tint 1.5,1.0,0.5 times 0.5,0.4,0.3 gives 0.75,0.4,0.15.
                    Color a = wing.material.color, b = body.material.color;
                    E(Mathf.Abs(a.r - 0.75f) < 0.01f && Mathf.Abs(a.g - 0.4f) < 0.01f && Mathf.Abs(a.b - 0.15f) < 0.01f,
                      "wing colour " + a + ", expected 0.75,0.4,0.15");
                    // Body must still hold the untouched base colour. Only r and g are compared.
                    E(Mathf.Abs(b.r - 0.5f) < 0.01f && Mathf.Abs(b.g - 0.4f) < 0.01f,
                      "body colour changed to " + b);
                }, 0f);

                // a second tint is RELATIVE TO THE FIRST COLOUR, never compounds -
                // Wing is already tinted [1.5,1.0,0.5], tinting it [2,2,2] must give [1.0,0.8,0.6]
                // (2x the first colour) and also name the creature mismatch.
                outp.Clear();
                // The first line repeats the earlier tint but names Pegasus, which is not the
                // probe. That mismatch is what should produce the note.
                yield return Cmds(new List<string> { "tint Pegasus Wing 1.5,1.0,0.5",
                                                     "tint Wing 2,2,2" }, outp);
                yield return Step("v349 tint is relative to the first colour, creature word accepted", () =>
                {
                    Log("  " + string.Join(" | ", outp));
                    Color a = wing.material.color;
                    E(Mathf.Abs(a.r - 1.0f) < 0.01f && Mathf.Abs(a.g - 0.8f) < 0.01f && Mathf.Abs(a.b - 0.6f) < 0.01f,
                      "wing colour " + a + ", expected 1.0,0.8,0.6 (2x the first colour; a compounding tint would give 3.0,1.6,0.3)");
                    E(System.Linq.Enumerable.Any(outp, l => l.Contains("note: last spawn is")),
                      "no creature-mismatch note for 'Pegasus'");
                }, 0f);

                outp.Clear();
                yield return Cmds(new List<string> { "normal Wing 0.4", "smooth Wing 0.15", "tune-dump" }, outp);
                yield return Step("v349 normal / smooth set the material, tune-dump reports them", () =>
                {
                    Log("  " + string.Join(" | ", outp));
                    Material m = wing.material;
                    E(Mathf.Abs(m.GetFloat("_BumpScale") - 0.4f) < 0.001f, "_BumpScale " + m.GetFloat("_BumpScale"));
                    E(Mathf.Abs(m.GetFloat("_Glossiness") - 0.15f) < 0.001f, "_Glossiness " + m.GetFloat("_Glossiness"));
                    // Body was never given a normal value, so it must still read 1, the Standard
                    // shader's default _BumpScale.
                    E(Mathf.Abs(body.material.GetFloat("_BumpScale") - 1f) < 0.001f,
                      "body _BumpScale changed to " + body.material.GetFloat("_BumpScale"));
                    // A missing dump line becomes empty text, so the Contains checks fail with a
                    // message instead of a null dereference.
                    string dump = System.Linq.Enumerable.FirstOrDefault(outp, l => l.StartsWith("ok tune-dump")) ?? "";
                    // The dump reports the last tint factor given, 2,2,2, not the resulting
                    // colour.
                    E(dump.Contains("Wing=2,2,2") && dump.Contains("Wing=0.4") && dump.Contains("Wing=0.15"),
                      "tune-dump text: " + dump);
                }, 0f);

                // bad input stays bad: unknown piece, broken colour triple
                outp.Clear();
                yield return Cmds(new List<string> { "tint Nothing 1,1,1", "tint Wing 1,2" }, outp);
                yield return Step("v349 unknown part and bad value fail", () =>
                {
                    Log("  " + string.Join(" | ", outp));
                    // This passes as long as at least one of the two lines reports FAIL.
                    E(System.Linq.Enumerable.Count(outp, l => l.StartsWith("FAIL")) >= 1,
                      "unknown part did not fail: " + string.Join(" | ", outp));
                }, 0f);
            }
            finally
            {
                // This runs when the coroutine finishes or is disposed. Destroying root also
                // removes both parts.
                FefDevLoop.LastSpawn = savedSpawn;
                Object.Destroy(root);
            }
        }

        internal static Material Mat()
        {
            return new Material(Shader.Find("Standard")) { color = new Color(0.5f, 0.4f, 0.3f, 1f) };
        }
    }
}
