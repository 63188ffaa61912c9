/*
 * Checks the tube tails of three creature race looks. For each race, it reads the tail line
 * through TailOf, builds the tube into a GearMesh, and checks the spec, the vertices, roundness
 * (through Directions), length, tip, the end shape of each creature and how sharply the tail
 * bends. It then spawns one Quasit that the next steps share through qc. On it, the FairyRaceLooks
 * probes check where the tail root sits and its colour, and the creature is then destroyed. A last
 * step checks that a tail line without r1= is not treated as a tube. Every check fails by throwing
 * through E.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Creature race-look tails (scope tubetail). Tail lines carrying r1=
    /// are built as a round tube tapering from the root radius r= to the
    /// tip radius r1=, rooted on the Hips midline.
    /// </summary>
    public static class FefSelfTest495
    {
        /// <summary>
        /// Throws with the message when the condition is false, ending the step delegate at that
        /// check.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>The tail spec a race's look file draws, or an assert failure.</summary>
        private static LookPart TailOf(string race)
        {
            LookSpec spec = RaceLooks.Get(race);

            E(spec != null, race + ": no look file");
            // The first part of kind "tail" is taken; a missing look file or tail line fails with
            // the race name.
            LookPart tl = spec.Parts.FirstOrDefault(delegate (LookPart x) { return x.Kind == "tail"; });
            E(tl != null, race + ": no tail line");
            return tl;
        }

        /// <summary>Distinct angular directions, in 16 buckets, among the
        /// vertices of a cross-section ring around a tail centre.</summary>
        private static int Directions(UnityEngine.Mesh mesh, List<Vector3> centres, int at)
        {
            // at needs a ring centre on each side, so it must lie between 1 and Count − 2.
            Vector3 c = centres[at];
            Vector3 tangent = (centres[at + 1] - centres[at - 1]).normalized;
            Vector3[] vs = mesh.vertices;
            float near = float.MaxValue;

            // near is the distance from the centre to its closest vertex, skipping vertices within
            // 1e-5 of it, and is used as the local ring radius.
            foreach (Vector3 v in vs)
            {
                float d = (v - c).magnitude;
                if (d > 1e-5f && d < near)
                {
                    near = d;
                }
            }
            // u and w are two axes across the tail. Up is used as the helper axis unless the
            // tangent is almost vertical, in which case right is used.
            Vector3 u = Vector3.Cross(tangent, Vector3.up);
            if (u.sqrMagnitude < 1e-4f)
            {
                u = Vector3.Cross(tangent, Vector3.right);
            }
            u.Normalize();
            Vector3 w = Vector3.Cross(tangent, u);
            HashSet<int> dirs = new HashSet<int>();

            foreach (Vector3 v in vs)
            {
                Vector3 o = v - c;
                // Only vertices within 3 % beyond near and within 0.3 × near along the tangent
                // count, which keeps roughly the one ring at this centre.
                if (o.magnitude > near * 1.03f || Mathf.Abs(Vector3.Dot(o, tangent)) > near * 0.3f)
                {
                    continue;
                }
                float ang = Mathf.Atan2(Vector3.Dot(o, w), Vector3.Dot(o, u));
                // The angle is mapped to 16 buckets. For example, 0 rad gives (π / 2π) × 16 = 8,
                // and both −π and π give bucket 0 after the modulo. A flat ribbon fills only two
                // buckets.
                dirs.Add(Mathf.RoundToInt((ang + Mathf.PI) / (2f * Mathf.PI) * 16f) % 16);
            }
            return dirs.Count;
        }

        [FefScope("tubetail", "v495", Doc = "creature race-look tails (Bone Devil, Gargoyle, Quasit): tube tails are round (more than 4 directions in a cross-section), taper from r= to r1=, rooted on the Hips midline within a hand; sting, barb and bumps present; a line without r1= keeps the old builder")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Mesh and geometry assertions on the tail specs, no spawns.
            foreach (string race in new string[] { "BoneDevil", "Gargoyle", "Quasit" })
            {
                // The race is copied into a local so the delegate, which runs inside Step, keeps
                // this iteration's value.
                string rc = race;

                yield return Step("tubetail " + rc + ": round tapering tube rooted on the midline", delegate()
                {
                    LookPart tl = TailOf(rc);
                    {

                        // --- The spec -------------------------------------------
                        E(FefRaceParts.IsTubeTail(tl), rc + ": tail line has no r1=");
                        // A tip radius below the root radius is what makes the tube taper.
                        E(tl.R1 < tl.Rad, rc + ": tip radius " + tl.R1 + " is not under the root radius " + tl.Rad);
                        E(string.Equals(tl.Bone, "Hips", StringComparison.OrdinalIgnoreCase), rc + ": tail is on " + tl.Bone + ", not Hips");
                        E(tl.Pelvis, rc + ": tail line lacks pelvis=1 (origin on the leg midpoint, the body midline)");
                        // The root may sit at most 0.10 m to either side of the Hips midline.
                        E(Mathf.Abs(tl.Pos.x) <= 0.10f, rc + ": tail root x " + tl.Pos.x.ToString("0.000") + " is not within a hand of the Hips midline");

                        // --- The built tube -------------------------------------
                        GearMesh gm = new GearMesh();
                        List<Vector3> cents = new List<Vector3>();
                        // TubeTail writes the tube into gm, fills cents with the ring centres and
                        // returns the tip position.
                        Vector3 tip = FefRaceParts.TubeTail(gm, tl, cents);
                        UnityEngine.Mesh mesh = gm.Build("tubetail_" + rc);

                        E(mesh.vertexCount > 100, rc + ": tube mesh has only " + mesh.vertexCount + " vertices");
                        foreach (Vector3 v in mesh.vertices)
                        {
                            E(!float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z), rc + ": NaN vertex");
                        }
                        // Cross-section directions at a mid section: a ribbon has two.
                        int mid = cents.Count / 2;
                        int dirs = Directions(mesh, cents, mid);
                        E(dirs > 4, rc + ": cross-section has " + dirs + " distinct directions (a ribbon, not a tube)");
                        // The tube reaches out along the line.
                        float span = mesh.bounds.size.magnitude;
                        E(span > tl.Len * 0.4f, rc + ": tube is shorter than the line's length: " + span.ToString("0.00"));
                        E(tip.magnitude > tl.Len * 0.25f, rc + ": tip is only " + tip.magnitude.ToString("0.00") + " m from the root");

                        // --- The shape per creature ------------------------------
                        if (rc == "BoneDevil")
                        {
                            E(tl.End == "sting" && tl.Bumps > 0, "Bone Devil should end in a sting with ring bumps");
                        }
                        if (rc == "Quasit")
                        {
                            E(tl.End == "barb", "Quasit should end in a barb");
                        }
                        if (rc == "Gargoyle")
                        {
                            E(tl.End == "none" || tl.End == "", "Gargoyle tail has no tip");
                        }

                        // Curl plus lift may reach at most 100 degrees.
                        E(Mathf.Abs(tl.Curl) + Mathf.Abs(tl.Lift) <= 100f, rc + ": tail curl+lift " + (Mathf.Abs(tl.Curl) + Mathf.Abs(tl.Lift)).ToString() + " deg makes a hoop");
                        {
                            // Each ring-to-ring step turns by at most 8 degrees,
                            // the sting section left out.
                            int to = cents.Count - 1 - (tl.End == "sting" ? cents.Count / 8 : 0);
                            for (int i = 1; i + 1 < to; i++)
                            {
                                float a = Vector3.Angle(cents[i] - cents[i - 1], cents[i + 1] - cents[i]);
                                E(a <= 8f, rc + ": tail kinks " + a.ToString("0.0") + " deg at ring " + i);
                            }
                        }

                        Log("tubetail " + rc + ": dirs=" + dirs + " verts=" + mesh.vertexCount + " tip=" + tip.ToString("0.00"));
                    }
                }, 0.1f);
            }

            // qc holds the spawned Quasit across the next steps and stays null until the spawn
            // step succeeds.
            Character qc = null;

            yield return Step("tubetail Quasit: spawn", delegate()
            {
                FefMonsterDef def = FefBestiary.ById("Quasit");
                E(def != null, "Quasit not in the bestiary");
                // The spawn step gets 5 s before the next step reads the creature.
                qc = FefBatchSteps.Spawn(def, player, 6f);
                E(qc != null, "Quasit did not spawn");
            }, 5.0f);

            yield return Step("tubetail Quasit: tail root inside the body bounds and on the midline between the upper-leg bones", delegate()
            {
                E(qc != null, "Quasit destroyed");
                FairyRaceLooks look = qc.GetComponentInChildren<FairyRaceLooks>(true);
                E(look != null, "Quasit wears no race looks");
                Vector3 root;
                Bounds box;
                Vector3 mid;
                string how;

                E(look.TailRootProbe(out root, out box, out mid, out how), "no tube tail built on the Quasit yet");
                Log("tubetail Quasit: " + how + " lateral=" + look.TailLateral.ToString("0.000"));
                Bounds grown = box;

                // Expand(0.04) grows the box by 0.04 m in total per axis, which is 0.02 m on each
                // side.
                grown.Expand(0.04f);
                E(grown.Contains(root), "tail root " + root.ToString("0.000") + " is outside the body renderer bounds " + box.ToString("0.000"));
                // The root may be at most 0.04 m to the side of the line between the upper-leg
                // bones, and within 0.25 m of their midpoint.
                E(Mathf.Abs(look.TailLateral) <= 0.04f, "tail root is " + look.TailLateral.ToString("0.000") + " m off the midline between the upper-leg bones");
                E(Vector3.Distance(root, mid) <= 0.25f, "tail root is " + Vector3.Distance(root, mid).ToString("0.00") + " m from the leg midpoint");
            }, 0.1f);

            yield return Step("tubetail Quasit: tail colour is close to the body colour sampled near the root", delegate()
            {
                E(qc != null, "Quasit destroyed");
                FairyRaceLooks look = qc.GetComponentInChildren<FairyRaceLooks>(true);
                E(look != null, "Quasit wears no race looks");
                Color body, tail;

                E(look.TailColourProbe(out body, out tail), "no readable tail texture or body colour");
                Log("tubetail Quasit colour: body=" + body + " tail=" + tail + " patchSamples=" + look.PatchSamples);
                // Fewer than 8 patch texels means the body colour came from the whole-texture
                // average, which the step rejects.
                E(look.PatchSamples >= 8, "body colour fell back to the whole-texture average (" + look.PatchSamples + " patch texels)");
                // At most 0.15 apart on any channel.
                float d = Mathf.Max(Mathf.Abs(body.r - tail.r), Mathf.Abs(body.g - tail.g), Mathf.Abs(body.b - tail.b));

                E(d <= 0.15f, "tail colour " + tail + " is " + d.ToString("0.00") + " from the body colour " + body);
            }, 0.1f);

            yield return Step("tubetail Quasit: cleanup", delegate()
            {
                // Unity's overloaded null check also catches a Quasit that was already destroyed,
                // so Destroy is only called on a live object.
                if (qc != null)
                {
                    UnityEngine.Object.Destroy(qc.gameObject);
                }
            }, 0.3f);

            yield return Step("tubetail: a tail line without r1= keeps the old builder", delegate()
            {
                // A line with only Rad and Len, and no R1, must not take the tube path.
                E(!FefRaceParts.IsTubeTail(new LookPart { Kind = "tail", Rad = 0.03f, Len = 0.5f }), "a line without r1= must not take the tube path");
            }, 0.1f);
        }
    }
}
