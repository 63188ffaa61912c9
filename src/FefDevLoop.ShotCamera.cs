/*
 * Frames and saves a jpg photo of LastSpawn, or of the local player, from a named view, and
 * reports progress and failures as text lines in res. It reads the words in order: a[1] is the
 * file tag, a[2] the view, a[3] the aim point (a bone name, "origin" or "centre", with an optional
 * "@fix" suffix), a[4] the distance and a[5] the field of view. It then picks an aim point, a view
 * direction and a distance, waits for the end of a frame, and passes the camera pose to
 * FefSelfTest180.Shot. The bone picked here is stored in s_cshotBone, which the bone-axis views
 * then read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Needs at least three words. When there are more than three and the last one is "player",
        /// the local player becomes the subject and that word is dropped before the rest is read.
        /// </summary>
        private static IEnumerator ShotCamRun(string[] a, List<string> res)
        {
            GameObject subject = LastSpawn;

            if (a.Length > 3 && a[a.Length - 1].Equals("player", StringComparison.OrdinalIgnoreCase) && Player.m_localPlayer != null)
            {
                subject = Player.m_localPlayer.gameObject;
                a = a.Take(a.Length - 1).ToArray();
            }

            Logger.LogInfo("[DEV] cshot entry: subject " + (subject == null ? "null/destroyed" : subject.name) + ", words " + a.Length);

            if (subject == null || a.Length < 3)
            {
                res.Add("FAIL cshot <tag> <view> [bone|centre] [dist] [fov] (nothing spawned or too few words)");
                yield break;
            }

            // Waits one frame, so the subject is checked again afterwards; Unity's overloaded ==
            // treats a destroyed object as null.
            yield return null;

            if (subject == null)
            {
                res.Add("FAIL cshot: no player (subject destroyed)");
                yield break;
            }

            Player sp = subject.GetComponent<Player>();

            if (sp != null && sp.IsDead())
            {
                res.Add("FAIL cshot: no player (dead)");
                yield break;
            }

            // The centre of the subject's bounds is the default aim point, and the bounds are used
            // again later for the automatic framing distance.
            Bounds b = Bounds(subject);
            Vector3 centre = b.center;
            string which = a.Length > 3 ? a[3] : "centre";
            // The four-character "@fix" suffix is stripped, so "Head@fix" looks up the bone
            // "Head".
            bool aimFix = which.EndsWith("@fix", StringComparison.Ordinal);

            if (aimFix)
            {
                which = which.Substring(0, which.Length - 4);
            }

            if (which == "origin")
            {
                // "origin" aims at the transform position, raised by ItemShotFill scaled by the
                // subject's x scale.
                centre = subject.transform.position + Vector3.up * (ItemShotFill * subject.transform.lossyScale.x);
            }
            else if (which != "centre")
            {
                SkinnedMeshRenderer drawn = DrawnBody(subject);
                // The drawn mesh's bones come first, followed by every child transform including
                // inactive ones, so a bone of the drawn mesh wins when names repeat.
                Transform[] here = (drawn != null && drawn.bones != null ? drawn.bones.Where(x => x != null) : Enumerable.Empty<Transform>()).Concat(subject.GetComponentsInChildren<Transform>(true)).ToArray();

                // An exact-case match is searched across the whole list before a case-insensitive
                // one is tried.
                Transform bt = here.FirstOrDefault(x => x.name == which) ?? here.FirstOrDefault(x => x.name.Equals(which, StringComparison.OrdinalIgnoreCase));

                if (bt == null)
                {
                    res.Add("FAIL cshot: no bone " + which);
                    yield break;
                }

                centre = bt.position;
                // Kept for the bx/by/bz views below; the "centre" branch clears it.
                s_cshotBone = bt;

                if (aimFix)
                {
                    // "@fix" aims at the subject's own x/z at the bone's height, ignoring the
                    // bone's sideways offset.
                    centre = new Vector3(subject.transform.position.x, bt.position.y, subject.transform.position.z);
                    res.Add("cshot aim " + which + " fixed: player x/z, bone height " + bt.position.y.ToString("0.00"));
                }
                else if (PosedBoneCentre(drawn, bt, out Vector3 know, out int boneVerts))
                {
                    centre = know;
                    res.Add("cshot aim " + which + ": posed mesh centre of " + boneVerts + " vertices (bone position " + bt.position.ToString("0.00") + ", aim " + know.ToString("0.00") + ")");
                }
            }
            else
            {
                s_cshotBone = null;
            }

            float dist;

            if (a.Length <= 4)
            {
                dist = Mathf.Max(1.2f, b.extents.magnitude * 2.6f);
            }
            else
            {
                // An explicit distance is multiplied by the subject's x scale, floored at 0.1; for
                // example "2" on a subject with scale 0.5 gives 1 m. The value 1 is passed to F as
                // its fallback.
                dist = F(a[4], 1f) * Mathf.Max(0.1f, subject.transform.lossyScale.x);
            }

            float fov = a.Length > 5 ? F(a[5], ItemShotFov) : ItemShotFov;
            Vector3 fwd = subject.transform.forward;
            Vector3 right = subject.transform.right;
            Vector3 worldUp = Vector3.up;
            Vector3 dir;

            // Views are built from the subject's own forward and right axes plus world up, so they
            // turn with the subject. The vectors are not unit length and are normalized where they
            // are used.
            switch (a[2].ToLowerInvariant())
            {
                case "q34":
                    dir = fwd * 0.7f + right * 0.7f + worldUp * 0.22f;
                    break;
                case "q34l":
                    dir = fwd * 0.7f - right * 0.7f + worldUp * 0.22f;
                    break;
                case "q34b":
                    dir = -fwd * 0.7f + right * 0.7f + worldUp * 0.25f;
                    break;
                case "q34bl":
                    dir = -fwd * 0.7f - right * 0.7f + worldUp * 0.25f;
                    break;
                case "side":
                    dir = right + worldUp * 0.08f;
                    break;
                case "sidel":
                    dir = -right + worldUp * 0.08f;
                    break;
                case "front":
                    dir = fwd + worldUp * 0.08f;
                    break;
                case "back":
                    dir = -fwd + worldUp * 0.12f;
                    break;
                case "top":
                    dir = worldUp + fwd * 0.05f;
                    break;
                case "low":
                    dir = right - worldUp * 0.25f;
                    break;
                case "flat":
                    dir = right;
                    break;
                case "bx":
                case "-bx":
                case "by":
                case "-by":
                case "bz":
                case "-bz":
                    if (s_cshotBone == null)
                    {
                        res.Add("FAIL cshot: view " + a[2] + " needs a bone");
                        yield break;
                    }

                    // The last character picks the bone axis and a leading "-" reverses it, so
                    // "-by" looks along the negative of the bone's up axis.
                    Vector3 ax = a[2].EndsWith("x") ? s_cshotBone.right : a[2].EndsWith("y") ? s_cshotBone.up : s_cshotBone.forward;
                    dir = a[2].StartsWith("-") ? -ax : ax;
                    break;
                default:
                    dir = Vector3.zero;

                    // "dir:x,y,z" takes its components along the subject's right, world up and
                    // forward; "dir:1,0.08,0" matches "side".
                    if (a[2].StartsWith("dir:", StringComparison.OrdinalIgnoreCase))
                    {
                        string[] d3 = a[2].Substring(4).Split(',');

                        if (d3.Length == 3)
                        {
                            dir = right * F(d3[0], 0f) + worldUp * F(d3[1], 0f) + fwd * F(d3[2], 0f);
                        }
                    }

                    // Unknown views, malformed dir: lists and all-zero vectors all end up here as
                    // a zero direction.
                    if (dir.sqrMagnitude <= 1e-6f)
                    {
                        res.Add("FAIL cshot: view side|sideL|front|back|q34|q34L|q34b|top|low|flat|bx..|dir:x,y,z");
                        yield break;
                    }

                    break;
            }

            CultureInfo ci = CultureInfo.InvariantCulture;

            // Without an explicit distance, fits the bounds in view. sideAx and upAx span the
            // image plane, and a view straight along world up falls back to Vector3.right.
            if (a.Length <= 4)
            {
                Vector3 dir2 = dir.normalized;
                Vector3 sideAx = Vector3.Cross(Vector3.up, dir2);
                sideAx = sideAx.sqrMagnitude < 1e-6f ? Vector3.right : sideAx.normalized;
                Vector3 upAx = Vector3.Cross(dir2, sideAx).normalized;
                float uL = 1e9f;
                float uR = -1e9f;
                float vD = 1e9f;
                float vU = -1e9f;

                // Each of the eight bounds corners is projected relative to the aim point; bits 0,
                // 1 and 2 of the index pick the sign on x, y and z.
                for (int ci3 = 0; ci3 < 8; ci3++)
                {
                    Vector3 c3 = b.center + new Vector3((ci3 & 1) == 0 ? -b.extents.x : b.extents.x, (ci3 & 2) == 0 ? -b.extents.y : b.extents.y, (ci3 & 4) == 0 ? -b.extents.z : b.extents.z);
                    float uc = Vector3.Dot(c3 - centre, sideAx);
                    float vc = Vector3.Dot(c3 - centre, upAx);
                    uL = Mathf.Min(uL, uc);
                    uR = Mathf.Max(uR, uc);
                    vD = Mathf.Min(vD, vc);
                    vU = Mathf.Max(vU, vc);
                }

                float tanH = Mathf.Tan(0.5f * fov * Mathf.Deg2Rad);
                float needU = 2f * Mathf.Max(Mathf.Abs(uL), Mathf.Abs(uR));
                float needV = 2f * Mathf.Max(Mathf.Abs(vD), Mathf.Abs(vU));
                // Doubles the larger side, because the aim may be off-centre, and fills 75% of the
                // width and 92% of the height. For example, with fov 60 (tanH about 0.577) and
                // needV of 2 m, the distance is about 2/(2*0.577*0.92), which is 1.88 m, with 0.5
                // m as the minimum.
                dist = Mathf.Max(0.5f, Mathf.Max(needU / (2f * tanH * 0.75f), needV / (2f * tanH * 0.92f)));
            }

            // The tag becomes the file name, with a .jpg extension.
            string png = a[1] + ".jpg";

            Player local = Player.m_localPlayer;

            // For an attached player, resets the mouse look and primes rendering at the final
            // camera pose, then waits one more frame before the shot.
            if (local != null && local.m_attached)
            {
                local.SetMouseLookForward(true);
                yield return new WaitForEndOfFrame();

                FefDevLoop.PrimeRender(centre + dir.normalized * dist, centre, fov);
                yield return null;
            }

            yield return new WaitForEndOfFrame();

            // With s_flyDiag on, adds a diagnostic line for this tag and camera pose.
            if (s_flyDiag)
            {
                res.Add(a[1] + " " + ShotDiag(subject, centre, centre + dir.normalized * dist, fov));
            }

            // The camera sits at distance dist along the normalized view direction from the aim
            // point. The result line uses invariant culture so the distance always prints with a
            // dot.
            FefSelfTest180.Shot(png, centre + dir.normalized * dist, centre, fov, PhotoPx, PhotoDir, null);
            res.Add("photo " + Path.Combine(PhotoDir, png) + " (" + a[2] + " at " + which + ", " + dist.ToString("0.##", ci) + " m)");

            yield break;
        }
    }
}
