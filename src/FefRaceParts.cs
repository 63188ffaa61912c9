/*
 * Builds the meshes of race parts and places their roots on the sampled skin of a body. Fit runs
 * first: it measures skin samples near the anchored root, mostly with Exit along a kind-specific
 * axis, and returns a RaceFit that may hold a moved root, a clone of the part with a measured
 * radius, and the matrix from part space to the body. Build then passes the fitted part to
 * Geometry, which picks a shape builder by kind; most shapes loft tubes through Bent, and Fin,
 * Crest, Mane and Crystal call Seat to move single roots onto the skin through the same fit.
 * ToMesh turns the filled GearMesh into a Unity mesh, reflecting it on X for mirrored parts, and
 * Refill later rewrites the positions of such a mesh. The static counters are shared by every call
 * and grow as parts are fitted and built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Builds the meshes of race parts (horns, tails, ears, manes, wings and the like) in the
    /// part's own frame, and fits each part's root onto the sampled skin of the body it is worn on.
    /// </summary>
    public static partial class FefRaceParts
    {
        /// <summary>
        /// Running totals kept across all calls: Fit adds one to Fitted for each part whose root it
        /// moves or whose radius it replaces, and Build adds to Built, and also to WingsBuilt when
        /// the part is a wing.
        /// </summary>
        public static int Built, Fitted, Failed, WingsBuilt;

        /// <summary>
        /// The ring steps of a tail: Bent makes this many plus one rings along the tail, plus one
        /// below the root, and the default bend spreads curl and twist over this many steps.
        /// </summary>
        public const int TailRings = 18;

        /// <summary>
        /// How far along d, measured from q, the skin reaches inside a cylinder of radius r and
        /// half length win. At least three surface samples are needed, otherwise NaN.
        /// </summary>
        public static float Exit(GearBody b, Vector3 q, Vector3 d, float r, float win)
        {
            // Starts at negative infinity so that the first sample accepted sets the result.
            var exit = float.NegativeInfinity;
            var cnt = 0;
            // Squared radius, so the distance test below needs no square root.
            var cyl = r * r;
            foreach (var s in b.Surf)
            {
                var w = s - q;
                var t = Vector3.Dot(w, d);
                // Keeps only samples whose position along d lies within win of q, on either side.
                if (t < -win || t > win) continue;
                // Keeps only samples within r of the axis through q, by the length of the part of
                // w square to d.
                if ((w - d * t).sqrMagnitude > cyl) continue;
                cnt++;
                if (t > exit) exit = t;
            }
            // The result is the farthest accepted sample along d. A positive value means skin
            // still lies beyond q in that direction, so q is buried that deep; a negative value
            // means q already stands out. With samples at 0.01, 0.03 and 0.02 the result is 0.03;
            // with only two samples it is NaN, which every caller reads as no skin.
            return cnt >= 3 ? exit : float.NaN;
        }

        /// <summary>
        /// The kinds that project out of the surface and are snapped along their up axis.
        /// </summary>
        static bool Snaps(string kind)
        {
            // Tusk and browridge are not listed here; Fit handles them in an earlier branch along
            // the body's forward axis, and horn, fin and spike on the head are also caught before
            // this test.
            return kind == "horn" || kind == "ear" || kind == "fin" || kind == "crystal" ||
                kind == "muzzle" || kind == "beak" || kind == "tail" || kind == "flame" ||
                kind == "spike" || kind == "trunk" || kind == "jaw" || kind == "nose";
        }

        /// <summary>
        /// How deep the root of a part of this kind may end up under the skin.
        /// </summary>
        static void Depth(string kind, out float min, out float max)
        {
            // Ranges are in metres. A horn whose root measures 0.03 deep is clamped to 0.022, so
            // Fit pulls it out by 0.008; any kind not listed gets 0.005 to 0.02.
            switch (kind)
            {
                case "horn": min = 0.008f; max = 0.022f; break;
                case "ear": min = 0.006f; max = 0.018f; break;
                case "fin": min = 0.004f; max = 0.014f; break;
                case "crystal": min = 0.006f; max = 0.02f; break;
                case "muzzle": min = 0.03f; max = 0.11f; break;
                case "beak": min = 0.025f; max = 0.09f; break;
                case "tail": min = 0.015f; max = 0.045f; break;
                case "trunk": min = 0.015f; max = 0.05f; break;
                case "tusk": min = 0.004f; max = 0.016f; break;
                case "jaw": min = 0.012f; max = 0.035f; break;
                case "browridge": min = 0.006f; max = 0.02f; break;
                case "nose": min = 0.015f; max = 0.04f; break;
                case "beard": min = 0.008f; max = 0.03f; break;
                default: min = 0.005f; max = 0.02f; break;
            }
        }

        /// <summary>
        /// Places a part on the body: the anchored pose, and where the part's root is moved to
        /// so that it sits on the measured skin.
        /// </summary>
        public static RaceFit Fit(GearBody body, LookPart p, string bone, Vector3 pos,
            Quaternion rot, bool mirrored)
        {
            // The result starts with the requested position and HasPos false, so every early
            // return still hands back the unmoved pose.
            var f = new RaceFit { Part = p, Body = body, Bone = bone, Mirrored = mirrored, Pos = pos };
            // Maps part space to the body: the mirror on X acts on the part's points first, then
            // the rotation, then the move to the bone plus the root offset. It reads f.BonePos
            // when called, so it is only used once BonePos is set.
            Matrix4x4 Frame(Vector3 cl) =>
                Matrix4x4.TRS(f.BonePos + cl, rot, Vector3.one) *
                (mirrored ? Matrix4x4.Scale(new Vector3(-1f, 1f, 1f)) : Matrix4x4.identity);
            // Without a body or the named bone, only the fields given by the caller are set.
            if (body == null || !body.Has(bone))
                return f;
            f.BonePos = body.P(bone);
            f.PartToVisual = Frame(pos);
            // Without skin samples, or for a part not marked to be fitted, the anchored pose is
            // kept as it is.
            if (!body.HasSurf || !p.Fit)
                return f;
            // Any exception during measuring ends up as the Info text; fields already set before
            // the throw stay as they were.
            try
            {
                // The part's own up axis in body space; the Snaps branch measures and moves along
                // it.
                var up = rot * Vector3.up;
                if (p.Kind == "tusk" || p.Kind == "browridge")
                {
                    // measured forward from the face
                    var ex = Exit(body, f.BonePos + pos, Vector3.forward, 0.012f, 0.08f);
                    if (!float.IsNaN(ex))
                    {
                        // A tusk rotated between 90 and 270 degrees about X is taken as turned out
                        // and keeps 6 mm of its root under the skin instead of 4 mm.
                        var turned_out = p.Kind == "tusk" && p.Rot.x > 90f && p.Rot.x < 270f;
                        // How far to move forward: the measured skin minus the depth left inside.
                        // A tusk with the skin 0.02 ahead and not turned out moves 0.016, shown as
                        // 1.6 cm; a browridge keeps half its radius inside. A negative value moves
                        // the root back.
                        float ahead = ex - (p.Kind == "tusk" ? (turned_out ? 0.006f : 0.004f) : p.Rad * 0.5f);
                        f.Pos = pos + Vector3.forward * ahead;
                        f.HasPos = true;
                        Fitted++;
                        f.Info = p.Kind + " root seated " + (ahead * 100f).ToString("0.0") +
                            " cm forward, on the skin of the face";
                    }
                    else f.Info = p.Kind + ": no skin near the root";
                }
                else if ((p.Kind == "horn" || p.Kind == "fin" || p.Kind == "spike") &&
                    bone == "Head")
                {
                    // on the head these are measured outward from the centre of the head
                    var dir = (pos - HeadCentre(body)).normalized;
                    float min, max;
                    Depth(p.Kind, out min, out max);
                    // A cylinder 1.2 cm wide and 10 cm either side of the root, along the line
                    // from the head's centre through the root.
                    var je = Exit(body, f.BonePos + pos, dir, 0.012f, 0.1f);
                    if (!float.IsNaN(je))
                    {
                        // Only the depth outside the kind's range is corrected, capped at 5 cm
                        // either way. A horn at 0.03 deep clamps to 0.022, so go is 0.008 outward;
                        // at -0.01, standing out, it clamps to 0.008 and go is -0.018, inward.
                        float go = Mathf.Clamp(je - Mathf.Clamp(je, min, max), -0.05f, 0.05f);
                        // Moves under half a millimetre are ignored, so HasPos and Fitted only
                        // count real changes.
                        if (Mathf.Abs(go) > 0.0005f)
                        {
                            f.Pos = pos + dir * go;
                            f.HasPos = true;
                            Fitted++;
                        }
                        f.Info = p.Kind + " root " + (je * 100f).ToString("0.0") +
                            " cm under the skin of the skull" +
                            (f.HasPos ? ", moved " + (go * 100f).ToString("0.0") + " cm" : "");
                    }
                    else f.Info = p.Kind + ": no skin near the root";
                }
                else if (Snaps(p.Kind))
                {
                    float min, max;
                    Depth(p.Kind, out min, out max);
                    // The cylinder radius for measuring follows the part's size, clamped to 1 to 3
                    // cm: an ear 0.05 wide uses 0.02, a horn of radius 0.01 uses 0.01.
                    float span = Mathf.Clamp(
                        p.Kind == "ear" || p.Kind == "fin" ? p.Wid * 0.4f : p.Rad * 0.8f,
                        0.01f, 0.03f);
                    // Measured along the part's up axis, 9 cm either side of the root.
                    var h = Exit(body, f.BonePos + pos, up, span, 0.09f);
                    if (!float.IsNaN(h))
                    {
                        var root = h;
                        var go = Mathf.Clamp(root, min, max);
                        // Positive when the root is buried deeper than max, negative when it is
                        // shallower than min. A tail root 0.06 deep clamps to 0.045, giving 0.015,
                        // a move of 1.5 cm outward along up.
                        var delta = root - go;
                        // a buried root is pulled out at most 4 cm; a root standing out is pushed
                        // in at most 1.5 cm, except for the volumes that keep their anchor
                        delta = delta > 0f
                            ? Mathf.Min(delta, 0.04f)
                            : (p.Kind == "muzzle" || p.Kind == "beak" || p.Kind == "tail" ||
                                p.Kind == "trunk" ? 0f
                                : Mathf.Max(delta, -0.015f));
                        // As in the head branch, tiny moves leave the pose untouched.
                        if (Mathf.Abs(delta) > 0.0005f)
                        {
                            f.Pos = pos + up * delta;
                            f.HasPos = true;
                            Fitted++;
                        }
                        f.Info = p.Kind + " root " + (root * 100f).ToString("0.0") +
                            " cm under the skin" +
                            (f.HasPos ? ", moved " + (delta * 100f).ToString("0.0") + " cm" : "");
                    }
                    else f.Info = p.Kind + ": no skin near the root";
                }
                else if (FefWingModels.IsWing(p.Kind))
                {
                    // a wing comes out of the back
                    float skin;
                    // Seat measures the back itself and hands out the skin depth; a NaN skin is
                    // read as no back found, and the returned value is the move.
                    var delta = FefWingModels.Seat(body, f.BonePos + pos, out skin);
                    if (!float.IsNaN(skin))
                    {
                        if (Mathf.Abs(delta) > 0.0005f)
                        {
                            // The wing root moves along the body's back axis by the returned
                            // amount.
                            f.Pos = pos + Vector3.back * delta;
                            f.HasPos = true;
                            Fitted++;
                        }
                        f.Info = p.Kind + " root " + (skin * 100f).ToString("0.0") +
                            " cm under the skin of the back" +
                            (f.HasPos ? ", moved " + (delta * 100f).ToString("0.0") + " cm" : "");
                    }
                    else f.Info = p.Kind + ": no back near the root";
                }
                else if (p.Kind == "plate" && (bone == "Head" || bone == "Spine2" ||
                    bone == "Spine1" || bone == "Hips"))
                {
                    // laid on the skin along its own forward axis, half its thickness out
                    var axis = rot * Vector3.forward;
                    // The cylinder radius is a quarter of the plate's smaller side, clamped to 2
                    // to 5 cm, and the window reaches 12 cm either side of the root along the
                    // plate's forward axis.
                    var ex = Exit(body, f.BonePos + pos, axis,
                        Mathf.Clamp(Mathf.Min(p.Wid, p.Len) * 0.25f, 0.02f, 0.05f), 0.12f);
                    if (!float.IsNaN(ex))
                    {
                        // The root goes past the skin by half the thickness, taken as at least 5
                        // mm, plus 3 mm. Skin 0.01 ahead with a thickness of 0.008 gives 0.01 +
                        // 0.004 + 0.003 = 0.017.
                        var ahead = ex + Mathf.Max(0.005f, p.Thick) * 0.5f + 0.003f;
                        f.Pos = pos + axis * ahead;
                        f.HasPos = true;
                        Fitted++;
                        f.Info = "plate laid on the skin (" + (ahead * 100f).ToString("0.0") + " cm)";
                    }
                }
                else if (p.Kind == "cuff")
                {
                    // the cuff's radius is measured from the skin round the limb's own axis
                    var joint = Child(bone);
                    // Only upper arm, forearm, thigh and shin have a child here, so cuffs on any
                    // other bone keep the spec radius.
                    if (joint != null && body.Has(joint))
                    {
                        var at = body.P(bone);
                        // The limb's axis, from this bone towards its child.
                        var nrm = (body.P(joint) - at).normalized;
                        // The centre of the cuff on the limb's axis: its offset along the bone
                        // plus half its length.
                        var across = at + nrm * (pos.y + p.Len * 0.5f);
                        // the opposite limb, whose skin is left out of the measure
                        var ob0 = bone.StartsWith("Left") ? "Right" + bone.Substring(4) : "Left" + bone.Substring(5);
                        var oj0 = Child(ob0);
                        bool ok0 = body.Has(ob0) && oj0 != null && body.Has(oj0);
                        var o0 = ok0 ? body.P(ob0) : Vector3.zero;
                        // Without the opposite limb the filter below is skipped; these values are
                        // then only placeholders.
                        var side0 = ok0 ? (body.P(oj0) - o0).normalized : Vector3.up;
                        // Samples farther than 1.6 times the spec radius from the axis, and never
                        // closer than 5 cm, are ignored.
                        float win = Mathf.Max(p.Rad * 1.6f, 0.05f);
                        var d = new List<float>();
                        foreach (var s in body.Surf)
                        {
                            var w = s - across;
                            float ax = Vector3.Dot(w, nrm);
                            // Only samples within the cuff's length, measured from its centre
                            // along the axis.
                            if (Mathf.Abs(ax) > p.Len * 0.5f) continue;
                            var rad = (w - nrm * ax).magnitude;
                            if (rad > win) continue;
                            // a point nearer the opposite limb's axis belongs to that limb
                            if (ok0)
                            {
                                var rv = s - o0;
                                var along = Vector3.Dot(rv, side0);
                                // A sample that lies closer to the opposite limb's axis than to
                                // this one's is left out, so a leg does not count the other leg's
                                // skin.
                                if ((rv - side0 * along).magnitude < rad) continue;
                            }
                            d.Add(rad);
                        }
                        // More than 12 samples are needed; with fewer the cuff keeps its spec
                        // radius and Info is not set.
                        if (d.Count > 12)
                        {
                            d.Sort();
                            // the 96th percentile plus a small clearance
                            var rad = d[(int)(d.Count * 0.96f)] + 0.007f;
                            // A shallow copy carries the new radius, so the caller's part keeps
                            // its spec; Build uses f.Part when a fit is given.
                            var q = Clone(p);
                            q.Rad = rad;
                            f.Part = q;
                            Fitted++;
                            f.Info = "cuff fitted to the limb: r " + (rad * 100f).ToString("0.0") +
                                " cm (spec " + (p.Rad * 100f).ToString("0.0") + ")";
                        }
                    }
                }
                else if (p.Kind == "mane")
                {
                    // the mane's radius follows the measured size of the head
                    var head = body.Head();
                    // Starting values for the head's centre and radii, passed by reference so
                    // FitHead can replace them with measured ones.
                    var pv = new Vector3(0f, 0.09f, 0.018f);
                    float mr = 0.09f;
                    float mil = 0.112f;
                    float mir = 0.102f;
                    if (FefGearModels.FitHead(body, head, ref pv, ref mr, ref mil, ref mir))
                    {
                        var q = Clone(p);
                        // The mane sits at 90 percent of the larger of the two measured radii.
                        q.Rad = Mathf.Max(mr, mir) * 0.9f;
                        f.Part = q;
                        Fitted++;
                        // Twice the radius in metres times 100 gives the head's width in
                        // centimetres.
                        f.Info = "mane round a head of " + (Mathf.Max(mr, mir) * 200f)
                            .ToString("0") + " cm";
                    }
                }
            }
            catch (Exception ex)
            {
                f.Info = "fit failed: " + ex.Message;
            }
            // The frame is rebuilt only when the root moved; a changed radius alone keeps the
            // frame from the anchored pose.
            if (f.HasPos)
                f.PartToVisual = Frame(f.Pos);
            return f;
        }

        /// <summary>
        /// The middle of a head, scaled with the body.
        /// </summary>
        public static Vector3 HeadCentre(GearBody body)
        {
            // Relative to the head bone. A body with K of 1.08, or no body, gives the base offset;
            // K of 1.2 scales it by about 1.11.
            return new Vector3(0f, 0.09f, 0.02f) * ((body != null ? body.K : 1.08f) / 1.08f);
        }

        /// <summary>The limb's next, more distal bone, for the direction its width is measured along.</summary>
        static string Child(string bone)
        {
            // Walks both sides, so Left and Right names map to the same side's child.
            foreach (var s in new[] { "Left", "Right" })
            {
                if (bone == s + "Arm") return s + "ForeArm";
                if (bone == s + "ForeArm") return s + "Hand";
                if (bone == s + "UpLeg") return s + "Leg";
                if (bone == s + "Leg") return s + "Foot";
            }
            // Hands, feet and any other bones have no child here.
            return null;
        }

        /// <summary>
        /// A shallow copy made by calling the object's protected MemberwiseClone through
        /// reflection; reference fields stay shared with the original.
        /// </summary>
        public static LookPart Clone(LookPart p)
        {
            return (LookPart)typeof(LookPart).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance).Invoke(p, null);
        }

        /// <summary>
        /// The kinds Build accepts; for any other kind it returns null before touching a mesh.
        /// </summary>
        public static bool Handles(string kind)
        {
            switch (kind)
            {
                case "horn": case "tusk": case "beak": case "tail": case "mane":
                case "nose": case "cuff": case "halo": case "claw": case "tuft":
                case "muzzle": case "ear": case "fin": case "orb": case "jaw":
                case "crest": case "plate": case "flame": case "spike": case "trunk":
                case "shell": case "beard": case "crystal": case "browridge":
                case "gossamer": case "birdwing": case "dragonwing":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// One material shared by every shape built here.
        /// </summary>
        static readonly GearMat M = new GearMat(Color.white, 0f, 0.25f);

        /// <summary>
        /// Builds the mesh of a part, from the fitted part when there is a fit.
        /// </summary>
        public static UnityEngine.Mesh Build(LookPart p, RaceFit f, int index, out Vector3 tip)
        {
            // The default tip, straight up the part's length, for kinds that do not return their
            // own and for the null return.
            tip = Vector3.up * p.Len;
            if (!Handles(p.Kind))
                return null;
            var g = new GearMesh();
            // A fit's part is used when there is one, so a cuff or mane gets its measured radius.
            Geometry(g, f != null ? f.Part : p, f, out tip);
            // A shape that added nothing yields null and is not counted as built.
            if (g.Empty)
                return null;
            Built++;
            if (FefWingModels.IsWing(p.Kind)) WingsBuilt++;
            // Mirroring follows the fit, and the name joins the kind with the caller's index.
            return ToMesh(g, f != null && f.Mirrored, "racepart_" + p.Kind + "_" + index);
        }

        public static UnityEngine.Mesh ToMesh(GearMesh g, bool mirror, string name)
        {
            // The winding is set before the lists are copied out.
            g.FixWinding();
            var mesh = new Mesh();
            mesh.name = name;
            var v = new List<Vector3>(g.V);
            var n = new List<Vector3>(g.N);
            var t = new List<int>();
            // Every triangle list of the GearMesh is joined into one, so the mesh has a single
            // submesh.
            foreach (var l in g.T) t.AddRange(l);
            if (mirror)
            {
                for (int i = 0; i < v.Count; i++)
                {
                    // Reflects positions and normals on X together, so lighting stays correct on
                    // the mirrored side.
                    var a = v[i]; a.x = -a.x; v[i] = a;
                    var b = n[i]; b.x = -b.x; n[i] = b;
                }
                for (int i = 0; i + 2 < t.Count; i += 3)
                {
                    // A reflection turns faces inside out, so the second and third index of each
                    // triangle are swapped to keep them facing outward.
                    var k = t[i + 1]; t[i + 1] = t[i + 2]; t[i + 2] = k;
                }
            }
            // More than 65000 vertices switch the mesh to 32-bit indices, since 16-bit indices
            // cannot reach past 65535.
            if (v.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(v);
            mesh.SetNormals(n);
            // UVs are copied unchanged, mirrored or not.
            mesh.SetUVs(0, g.UV);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Refills a mesh built by <see cref="ToMesh"/> from a rebuild with the same vertex count.
        /// </summary>
        public static bool Refill(UnityEngine.Mesh mesh, GearMesh g, bool mirror)
        {
            // Only a rebuild with the same vertex count can reuse the mesh; otherwise nothing
            // changes and false comes back.
            if (mesh == null || g.V.Count != mesh.vertexCount)
                return false;
            // The reflection is done in place, so the caller's GearMesh is changed too. Triangles
            // keep the order ToMesh set, already flipped for a mirrored mesh.
            if (mirror)
                for (int i = 0; i < g.V.Count; i++)
                {
                    var v = g.V[i]; v.x = -v.x; g.V[i] = v;
                    var n = g.N[i]; n.x = -n.x; g.N[i] = n;
                }
            mesh.SetVertices(g.V);
            mesh.SetNormals(g.N);
            mesh.RecalculateBounds();
            return true;
        }

        public static void Geometry(GearMesh m, LookPart p, RaceFit f, out Vector3 tip)
        {
            // Shapes that do not return a tip leave this default, the part's length straight up.
            tip = Vector3.up * p.Len;
            switch (p.Kind)
            {
                case "horn": tip = Horn(m, p); break;
                case "tusk": tip = Tusk(m, p); break;
                case "jaw": Jaw(m, p); break;
                case "browridge": BrowRidge(m, p); break;
                case "nose": Nose(m, p); break;
                case "beard": Beard(m, p); break;
                case "tuft": Tuft(m, p); break;
                case "muzzle": Muzzle(m, p); break;
                case "beak": tip = Beak(m, p); break;
                case "tail": tip = IsTubeTail(p) ? TubeTail(m, p, null) : Tail(m, p, null); break;
                case "ear": Ear(m, p); break;
                case "fin": Fin(m, p, f); break;
                case "crest": Crest(m, p, f); break;
                case "mane": Mane(m, p, f); break;
                case "cuff": Cuff(m, p); break;
                case "plate": Plate(m, p); break;
                case "crystal": Crystal(m, p, f); break;
                case "halo":
                    // A ring of radius Len lying in the XZ plane, with a tube of radius Rad, over
                    // one full turn.
                    m.Torus(Vector3.zero, Vector3.right * p.Len, Vector3.forward * p.Len, p.Rad,
                        M, 48, 10, 0f, Mathf.PI * 2f);
                    break;
                case "flame": Flame(m, p); break;
                case "orb": Orbs(m, p); break;
                case "trunk": tip = Trunk(m, p); break;
                case "shell": Shell(m, p, f); break;
                case "claw": Claw(m, p, f); break;
                case "birdwing": FefWingModels.Bird(m, p.Len, p.Wid, p.Count, 1f); break;
                case "dragonwing": FefWingModels.Dragon(m, p.Len); break;
                case "gossamer": FefWingModels.Gossamer(m, p.Len, p.Wid, p.Shape == "hind"); break;
                default:
                {
                    // a gentle taper
                    tip = Bent(m, p.Len, t => p.Rad * (1f - t), Even(p.Curl, p.Twist, 10), 10,
                        1f, 10, 0.006f);
                    break;
                }
            }
        }

        /// <summary>
        /// A part's bend: its curl and its twist shared evenly over the rings.
        /// </summary>
        public static System.Func<int, Vector2> Even(float curl, float twist, int rings)
        {
            // Every ring gets the same share, whatever its index: a curl of 30 over 10 rings bends
            // 3 degrees per ring.
            float c = curl / rings, t = twist / rings;
            return i => new Vector2(c, t);
        }

        /// <summary>
        /// Lofts a bent tube: ring i is placed along the frame the rings so far made and the bend
        /// accumulates ring by ring. Returns the tip the part actually reached.
        /// </summary>
        public static Vector3 Bent(GearMesh m, float len, System.Func<float, float> radius,
            System.Func<int, Vector2> bend, int rings, float flat, int seg, float below,
            System.Func<float, float> flatAt = null, bool capTip = true,
            List<Vector3> centres = null, List<Quaternion> frames = null)
        {
            // Lofts a tube ring by ring: each ring sits at the current centre with axes turned by
            // the current frame, and then the next bend is applied before stepping on. The
            // optional lists collect each ring's centre and frame so callers can hang more
            // geometry off the tube.
            var rl = new List<GearMesh.Ring>();
            var r0 = radius(0f);
            var h0 = flatAt != null ? flatAt(0f) : flat;
            // An extra ring below the origin, at the root's radius, sinks the start of the tube
            // into whatever it stands on.
            if (below > 0f)
                rl.Add(new GearMesh.Ring(Vector3.down * below,
                    Vector3.right * r0 * h0, Vector3.forward * r0));
            var p = Vector3.zero;
            var f = Quaternion.identity;
            // Each step has the same length, so a straight tube of length 0.1 over 10 rings ends
            // at (0, 0.1, 0).
            float seg_len = len / rings;
            for (int i = 0; i <= rings; i++)
            {
                float t = (float)i / rings;
                // A floor of 0.4 mm keeps tips that taper to zero from making degenerate rings.
                float r = Mathf.Max(0.0004f, radius(t));
                float fl = flatAt != null ? flatAt(t) : flat;
                rl.Add(new GearMesh.Ring(p, f * Vector3.right * r * fl, f * Vector3.forward * r));
                centres?.Add(p);
                frames?.Add(f);
                if (i == rings) break; // no bend after the last ring
                var b = bend(i);
                // Post-multiplied, so curl turns about the ring's own X axis and twist about its
                // own Z axis, and each bend builds on all the ones before it.
                f = f * Quaternion.Euler(-b.x, 0f, -b.y);
                // The next centre lies one step along the frame's new up axis.
                p += f * Vector3.up * seg_len;
            }
            m.Loft(rl, M, seg, true, capTip);
            // The last centre, which is where the bent tube ends.
            return p;
        }

        /// <summary>
        /// A widening at the root that eases off over the first part of the length.
        /// </summary>
        static float Flare(float t, float amount = 0.3f, float over = 0.12f)
        {
            // Equals 1 + amount at the root and eases to 1 at t = over. With amount 0.3 and over
            // 0.12, t = 0.06 gives a smooth step of 0.5 and a factor of 1.15.
            return 1f + amount * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / over)));
        }

        static Vector3 Horn(GearMesh m, LookPart p)
        {
            // The radius falls to 8 percent at the tip, with a flared root and a small ripple that
            // fades towards the tip, over 20 rings.
            return Bent(m, p.Len,
                t => p.Rad * (1f - t * 0.92f) *
                    Flare(t, 0.32f, 0.12f) *
                    (1f + 0.045f * Mathf.Sin(t * 44f) * (1f - t)),
                Even(p.Curl, p.Twist, 20), 20, p.Flat, 14, 0.02f);
        }

        static Vector3 Tusk(GearMesh m, LookPart p)
        {
            // A Flat of 1 or more is replaced by 0.8, so a tusk is always oval in section.
            float flat = p.Flat < 0.999f ? p.Flat : 0.8f;
            // the curl grows toward the tip
            System.Func<int, Vector2> bend = i => new Vector2(p.Curl * (0.35f + 1.3f * i / 14f) / 14f,
                p.Twist / 14f);
            return Bent(m, p.Len,
                t => p.Rad * Mathf.Pow(Mathf.Max(0.02f, 1f - t), 0.75f) * Flare(t, 0.15f, 0.1f),
                bend, 14, flat, 14, 0.006f);
        }

        /// <summary>
        /// A jaw: a half ellipsoid with a slight point at its front.
        /// </summary>
        static void Jaw(GearMesh m, LookPart p)
        {
            // The main body is centred halfway up the length, with Wid across, half the length up
            // and Rad in depth.
            m.Ellipsoid(new Vector3(0f, p.Len * 0.5f, 0f),
                Vector3.right * p.Wid, Vector3.up * p.Len * 0.5f, Vector3.forward * p.Rad,
                M, 18, -Mathf.PI / 2f, Mathf.PI / 2f);
            // a slight upturned point facing forward
            m.Ellipsoid(new Vector3(0f, p.Len * 0.86f, p.Rad * 0.15f),
                Vector3.right * p.Wid * 0.82f, Vector3.up * p.Len * 0.16f, Vector3.forward * p.Rad * 0.9f,
                M, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
        }

        static void Nose(GearMesh m, LookPart p)
        {
            switch (p.Shape)
            {
                case "cow":
                    // The radius narrows from 0.95 to 0.75 of Rad and closes as a quarter circle
                    // over the last 20 percent; the flatness is Wid divided by Rad, guarded
                    // against a zero radius.
                    Bent(m, p.Len, t => p.Rad * Mathf.Lerp(0.95f, 0.75f, t) *
                            (t > 0.8f
                                ? Mathf.Sqrt(Mathf.Max(0.1f, 1f - Mathf.Pow((t - 0.8f) / 0.2f, 2f)))
                                : 1f),
                        Even(-8f, 0f, 8), 8, p.Wid / Mathf.Max(0.001f, p.Rad), 16, 0.012f);
                    // Two lobes, one each side at 0.62 of the width, near the end.
                    for (int side = -1; side <= 1; side += 2)
                        m.Ellipsoid(new Vector3(side * p.Wid * 0.62f, p.Len * 0.78f, p.Rad * 0.1f),
                            Vector3.right * p.Wid * 0.38f, Vector3.up * p.Len * 0.28f, Vector3.forward * p.Rad * 0.62f,
                            M, 12, -Mathf.PI / 2f, Mathf.PI / 2f);
                    break;
                case "round":
                    // A short stalk over 55 percent of the length, then a ball centred at 70
                    // percent.
                    Bent(m, p.Len * 0.55f, t => p.Rad * (0.55f + 0.2f * t), Even(0f, 0f, 6), 6, p.Flat, 12, 0.01f);
                    m.Ellipsoid(new Vector3(0f, p.Len * 0.7f, 0f),
                        Vector3.right * p.Rad * 1.15f, Vector3.up * p.Rad * 1.05f, Vector3.forward * p.Rad * 1.1f,
                        M, 16, -Mathf.PI / 2f, Mathf.PI / 2f);
                    break;
                default:
                    // The default nose thins towards a floor of 16 percent of its root and its
                    // curl per ring grows towards the tip.
                    Bent(m, p.Len,
                        t => p.Rad * Mathf.Pow(Mathf.Max(0.16f, 1f - t), 0.7f) *
                            Flare(t, 0.45f, 0.3f),
                        i => new Vector2(p.Curl * (0.3f + 1.4f * i / 10f) / 10f, 0f),
                        10, p.Flat, 12, 0.014f);
                    break;
            }
        }

        /// <summary>A raised ridge on both sides.</summary>
        static void BrowRidge(GearMesh m, LookPart p)
        {
            // Two matching ellipsoids, one each side of the middle at 0.48 of the width.
            for (int side = -1; side <= 1; side += 2)
                m.Ellipsoid(new Vector3(side * p.Wid * 0.48f, 0f, p.Len * 0.2f),
                    Vector3.right * p.Wid * 0.6f, Vector3.up * p.Rad, Vector3.forward * p.Len * 0.5f,
                    M, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
        }

        /// <summary>
        /// A tapering snout with a nose pad at its tip and a raised bridge along its top.
        /// </summary>
        static void Muzzle(GearMesh m, LookPart p)
        {
            System.Func<float, float> ground = t =>
            {
                // The radius eases from 1.05 to 0.42 of Rad along the length.
                var r = p.Rad * Mathf.Lerp(1.05f, 0.42f, Mathf.SmoothStep(0f, 1f, t)) *
                    Flare(t, 0.15f, 0.2f);
                // The last 26 percent closes like a quarter circle: at t = 0.87 the factor is the
                // root of 1 - 0.25, about 0.87.
                if (t > 0.74f)
                    r *= Mathf.Sqrt(Mathf.Max(0.04f, 1f - Mathf.Pow((t - 0.74f) / 0.26f, 2f)));
                return r;
            };
            Bent(m, p.Len, ground, Even(0f, 0f, 14), 14, p.Flat, 16, 0.03f);
            // the pad at the tip
            float pad = p.Len * 0.9f, pr = p.Rad * 0.7f * 0.75f;
            var nose = new Vector3(0f, pad, -pr * 0.55f);
            m.Ellipsoid(nose, Vector3.right * pr * 0.62f,
                Vector3.up * pr * 0.38f, Vector3.forward * pr * 0.42f,
                M, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
            // A long ellipsoid on the opposite side from the pad, from about 19 to 91 percent of
            // the length, forms the bridge.
            m.Ellipsoid(new Vector3(0f, p.Len * 0.55f, pr * 0.65f),
                Vector3.right * p.Rad * 0.62f * p.Flat,
                Vector3.up * p.Len * 0.36f, Vector3.forward * p.Rad * 0.38f,
                M, 14, -Mathf.PI / 2f, Mathf.PI / 2f);
        }

        /// <summary>
        /// A beak: an upper bill narrowing to a point, with a shorter lower bill under it.
        /// </summary>
        static Vector3 Beak(GearMesh m, LookPart p)
        {
            int n = 16;
            // The bend per ring grows with the square of the ring's position, so the upper bill
            // hooks most near its tip.
            System.Func<int, Vector2> bend = i =>
                new Vector2(p.Curl / n * (0.4f + 1.6f * Mathf.Pow(i / (float)n, 2f)), 0f);
            var tip = Bent(m, p.Len, t => p.Rad * (1f - t * 0.96f) * Flare(t, 0.12f, 0.12f),
                bend, n, p.Flat, 14, 0.025f);
            // The lower bill is built in a frame shifted along Z by 0.55 Rad; Push and Pop must
            // stay paired so later shapes are not shifted.
            m.Push(Matrix4x4.Translate(new Vector3(0f, 0f, p.Rad * 0.55f)));
            Bent(m, p.Len * 0.62f, t => p.Rad * 0.62f * (1f - t * 0.95f), Even(-p.Curl * 0.15f, 0f, 10), 10, p.Flat * 1.05f, 12, 0.02f);
            m.Pop();
            // The tip returned is the upper bill's.
            return tip;
        }

        /// <summary>
        /// A trunk whose curl grows toward the tip.
        /// </summary>
        static Vector3 Trunk(GearMesh m, LookPart p)
        {
            int n = 24;
            System.Func<int, Vector2> bend = i =>
            {
                float t = i / (float)n; // the closer to the tip the more one ring carries
                // The weight per ring climbs from 0.2 to 2.2 with the square of t, so the last
                // rings curl the most.
                return new Vector2(p.Curl / n * Mathf.Lerp(0.2f, 2.2f, t * t), p.Twist / n);
            };
            // The radius narrows from 1.1 to 0.48 of Rad, with a fine ripple and a 15 percent
            // bulge past 94 percent of the length.
            return Bent(m, p.Len, t => p.Rad * Mathf.Lerp(1.1f, 0.48f, t) *
                    Flare(t, 0.25f, 0.15f) *
                    (1f + 0.06f * Mathf.Sin(t * 70f)) * (t > 0.94f ? 1.15f : 1f),
                bend, n, p.Flat, 14, 0.03f);
        }

        /// <summary>
        /// A tail in one of its shapes: cat, point, tuft, spade or the plain taper.
        /// </summary>
        public static Vector3 Tail(GearMesh m, LookPart p, System.Func<int, Vector2> bend)
        {
            float r0 = p.Rad;
            var shape = p.Shape;
            // Without a bend from the caller, curl and twist are shared evenly over the tail's
            // rings.
            if (bend == null)
                bend = Even(p.Curl, p.Twist, TailRings);
            System.Func<float, float> profile;
            if (shape == "cat")
                // a wide base and a rounded end
                profile = t => r0 * (1.12f - t * 0.32f) * Flare(t, 0.35f, 0.15f) *
                        (t > 0.88f
                            ? Mathf.Sqrt(Mathf.Max(0.03f, 1f - Mathf.Pow((t - 0.88f) / 0.12f, 2f)))
                            : 1f);
            else if (shape == "point")
                profile = t => r0 * (1f - t * 0.96f) * Flare(t, 0.3f, 0.18f);
            else
                profile = t => r0 * (1f - t * 0.55f) * Flare(t, 0.3f, 0.15f);
            // Filled by Bent with each ring's centre and frame, for the tuft and spade added at
            // the end.
            var centres = new List<Vector3>();
            var frames = new List<Quaternion>();
            var tip = Bent(m, p.Len, profile, bend, TailRings, p.Flat, 12, 0.035f,
                centres: centres, frames: frames);
            // The frame at the tip, used to orient the tuft or spade.
            var frame = frames[frames.Count - 1];
            if (shape == "tuft")
            {
                for (int i = 0; i < 7; i++)
                {
                    // Steps of 2.4 radians spread the seven strands unevenly round the axis; the
                    // first one points straight along the tail.
                    float ang = i * 2.4f;
                    var local = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    // a slight outward lean
                    var fwd = (frame * Vector3.up + frame * local * (i == 0 ? 0f : 0.45f)).normalized;
                    // Strand roots sit two rings back from the tip, half the root radius off the
                    // axis.
                    var at = centres[centres.Count - 3] + frame * local * r0 * 0.5f;
                    m.Path(new List<Vector3> { at,
                            at + fwd * p.Len * 0.12f,
                            at + fwd * p.Len * 0.22f + frame * Vector3.forward * r0 * 0.6f },
                        t => r0 * 1.5f * (1f - t * 0.92f), M, 8, true);
                }
            }
            else if (shape == "spade")
            {
                // a wide flat blade at the tip
                var at = tip;
                var hw = new List<GearMesh.Ring>();
                for (int i = 0; i <= 8; i++)
                {
                    float t = i / 8f;
                    // The blade's half width: at t = 0 it is about half of r0, it swells through
                    // the middle and comes to zero at t = 1.
                    float w = Mathf.Sin(Mathf.Clamp01(t) * Mathf.PI * 0.78f + 0.12f) * (1f - t) *
                        r0 * 4.2f;
                    // The blade starts r0 behind the tip and reaches 18 percent of the tail's
                    // length beyond it.
                    hw.Add(new GearMesh.Ring(at + frame * Vector3.up * (t * p.Len * 0.18f - r0),
                        frame * Vector3.right * Mathf.Max(0.0006f, w),
                        frame * Vector3.forward * Mathf.Max(0.0006f, r0 * 0.45f * (1f - t * 0.7f))));
                }
                m.Loft(hw, M, 12);
            }
            return tip;
        }

        /// <summary>
        /// An ear: a flattened shell lofted ring by ring with the shape's width, pitched back
        /// by the shape's curl, with a rim along its edge.
        /// </summary>
        static void Ear(GearMesh m, LookPart p)
        {
            const float bas = 0.012f;
            int n = 14;
            // The pitch of the whole ear: droop bends 40 degrees one way, rabbit 15, any other
            // shape 8 degrees the other way.
            float curl = p.Shape == "droop" ? -40f : p.Shape == "rabbit" ? -15f : 8f;
            float wall = Mathf.Max(0.005f, p.Wid * 0.11f);
            // The steps cover the length plus the part below the root.
            float dy = (p.Len + bas) / n;
            var rl = new List<GearMesh.Ring>();
            var edge = new List<Vector3>(); var cut = new List<Vector3>();
            var f = Quaternion.identity;
            var q = Vector3.down * bas;
            for (int i = 0; i <= n; i++)
            {
                // ty runs from -bas to Len; t is clamped so the rings below the root use the width
                // at the root.
                float ty = (float)i / n * (p.Len + bas) - bas, t = Mathf.Clamp01(ty / p.Len);
                var w = Mathf.Max(0.0012f, LookMesh.EarWidth(p.Shape, t) * p.Wid * (ty < 0f ? 0.8f : 1f));
                // The wall thins to 45 percent at the tip and is 1.6 times thicker below the root.
                var th = wall * (1f - 0.55f * t) * (ty < 0f ? 1.6f : 1f);
                // The ring is set back along Z so the ear's front face lies near its centre line.
                var pt = q + f * new Vector3(0f, 0f, -th * 0.6f - 0.25f * w * 0.35f);
                rl.Add(new GearMesh.Ring(pt, f * Vector3.right * w, f * Vector3.forward * th));
                // Points on both sides at 94 percent of the width, for the rim.
                edge.Add(q + f * new Vector3(-w * 0.94f, 0f, th * 0.2f));
                cut.Add(q + f * new Vector3(w * 0.94f, 0f, th * 0.2f));
                if (i == n) break;
                // the pitch about the ring's own right axis
                f = f * Quaternion.Euler(-curl / n, 0f, 0f);
                q += f * Vector3.up * dy;
            }
            m.Loft(rl, M, 14);
            // the rim up one edge and down the other
            var cl = new List<Vector3>();
            // The rim runs up one side, skipping the point below the root, and back down the
            // other.
            for (int i = 1; i < edge.Count; i++) cl.Add(edge[i]);
            for (int i = cut.Count - 1; i >= 1; i--) cl.Add(cut[i]);
            // The rim is thickest at its middle and thins towards both ends.
            m.Path(cl, t => wall * 0.75f * (0.6f + 0.4f * Mathf.Sin(t * Mathf.PI)), M, 8, true);
        }

        /// <summary>
        /// A fin: a fan of curved spines with a membrane between each pair of neighbours.
        /// On the head the spine roots are seated on the skull.
        /// </summary>
        static void Fin(GearMesh m, LookPart p, RaceFit fit)
        {
            // At least two spines, so there is at least one membrane.
            int fans = Math.Max(2, p.Count);
            var tips = new List<Vector3>();
            var roots = new List<Vector3>();
            // Spines are seated only on the head, with a body to measure and a part marked to be
            // fitted.
            bool above = fit != null && fit.HasBody && fit.Bone == "Head" && p.Fit;
            // The head's centre is mapped into the part's own frame through the inverse of the
            // fit's frame, so the outward direction is in part space like the spine roots.
            var head = above
                ? fit.PartToVisual.inverse.MultiplyPoint3x4(fit.BonePos + HeadCentre(fit.Body))
                : Vector3.zero;
            for (int i = 0; i < fans; i++)
            {
                // Each spine is 20 percent shorter than the one before.
                float scale = 1f - 0.2f * i;
                // Roots step back along Z by 0.3 of the width per spine.
                var root = new Vector3(0f, 0f, -i * p.Wid * 0.3f);
                if (above)
                {
                    bool common;
                    // outward from the centre of the head
                    root = Seat(fit, root, (root - head).normalized, 0.002f, 0.008f, out common);
                }
                // Each spine leans back 18 degrees more than the one before and curves a further
                // 25 degrees over its length.
                var tilt = Quaternion.Euler(-i * 18f, 0f, 0f);
                var curve = new List<Vector3>();
                const int steps = 6;
                for (int k = 0; k <= steps; k++)
                {
                    float t = k / (float)steps;
                    curve.Add(root + tilt * (Quaternion.Euler(-25f * t, 0f, 0f) * Vector3.up) * p.Len * scale * t);
                }
                m.Path(curve, t => 0.0032f * (1f - t * 0.8f), M, 6, true);
                tips.Add(curve[curve.Count - 1]);
                roots.Add(root);
            }
            // A and B read f0, which the loop below advances, so each membrane joins one spine to
            // its neighbour.
            int f0 = 0; Vector3 A(float t) { return Vector3.Lerp(roots[f0], tips[f0], t * 0.96f); }
            // The far edge sags by up to 4 mm at its middle.
            Vector3 B(float t) { return Vector3.Lerp(roots[f0 + 1], tips[f0 + 1], t * 0.92f) + Vector3.up * -0.004f * Mathf.Sin(t * Mathf.PI); }
            for (; f0 + 1 < fans; f0++)
            {
                int cols = 6;
                for (int s = 0; s < cols; s++)
                {
                    var a = (float)s / cols;
                    var b = (float)(s + 1) / cols;
                    var v0 = A(a); var v1 = A(b); var v2 = B(b); var v3 = B(a);
                    // Six quads per gap, stopping just short of the spine tips.
                    m.FlatQuad2(m.Sub(M), v0, v1, v2, v3);
                }
            }
        }

        /// <summary>
        /// A crest: a row of fans running back along the nape, each tilted further back and
        /// seated on the skin when fitted.
        /// </summary>
        static void Crest(GearMesh m, LookPart p, RaceFit f)
        {
            int fans = Math.Max(1, p.Count);
            for (int i = 0; i < fans; i++)
            {
                // Fans are largest near 35 percent of the row: with four fans, the second is 0.952
                // of the length.
                float scale = 1f - 0.12f * Math.Abs(i - fans * 0.35f);
                // A positive Spread sets both the lean per fan and the drop; otherwise 12 degrees
                // of lean and 22 degrees for the drop are used.
                float lean = i * (p.Spread > 0f ? p.Spread : 12f);
                var centre = new Vector3(0f, -Mathf.Sin(i * (p.Spread > 0f ? p.Spread : 22f) * Mathf.Deg2Rad) * 0.02f, -i * 0.035f);
                var rot = Quaternion.Euler(-lean, 0f, 0f);
                bool seated;
                // Each fan centre is seated along its own up axis, 3 to 12 mm under the skin.
                centre = Seat(f, centre, rot * Vector3.up, 0.003f, 0.012f, out seated);
                m.Push(Matrix4x4.TRS(centre, rot, Vector3.one));
                if (p.Shape == "feather")
                    Bent(m, p.Len * scale,
                        t => p.Wid * 0.5f * LookMesh.EarWidth("feather", t),
                        Even(20f, 0f, 8), 8, 1f, 10, 0.006f,
                        flatAt: t => 1f);
                else
                    Bent(m, p.Len * scale,
                        t => p.Wid * 0.5f * (1f - t * 0.97f) * Flare(t, 0.25f, 0.2f),
                        Even(15f, 0f, 8), 8, 0.42f, 10, 0.008f);
                m.Pop();
            }
        }

        /// <summary>
        /// Moves a root along dir so that its depth under the skin lies between min and max.
        /// The root is returned unchanged when there is no fit or no skin near it.
        /// </summary>
        static Vector3 Seat(RaceFit f, Vector3 root, Vector3 dir, float min, float max, out bool seated)
        {
            seated = false;
            // Nothing moves without a fit with a body and a part marked to be fitted.
            if (f == null || !f.HasBody || !f.Part.Fit) return root;
            var ex = f.Skin(root, dir, 0.012f, 0.07f);
            if (float.IsNaN(ex)) return root;
            var go = Mathf.Clamp(ex, min, max);
            seated = true;
            // Only the depth outside the range is corrected: skin 0.02 beyond the root with max
            // 0.012 moves it 0.008 along dir; skin 0.005 short of it with min 0.003 moves it 0.008
            // back.
            return root + dir.normalized * (ex - go);
        }

        /// <summary>
        /// A mane: three rows of strands round the head, each strand's root seated on the skin
        /// outward from the head's axis when fitted.
        /// </summary>
        static void Mane(GearMesh m, LookPart p, RaceFit f)
        {
            // At least six strands, and a radius of 0.09 when Rad is 0.035 or less.
            int fins = Math.Max(6, p.Count);
            var rr = p.Rad > 0.035f ? p.Rad : 0.09f;
            // per row: pitch, height, reach of the root, first yaw, yaw sweep, share of strands
            float[][] rows =
            {
                new[] { 150f, 0.12f, 0.95f, 50f, 260f, 1f },
                new[] { 168f, 0f, 1.1f, 60f, 240f, 0.9f },
                new[] { 60f, 0.2f, 0.55f, 100f, 160f, 0.6f },
            };
            for (int r = 0; r < rows.Length; r++)
            {
                var row = rows[r];
                // At least four strands per row; with 10 strands the rows get 10, 9 and 6.
                int count = Math.Max(4, (int)(fins * row[5]));
                for (int i = 0; i < count; i++)
                {
                    // Strands spread from the first yaw to the first plus the sweep, both ends
                    // included; the row's count of at least four keeps the divisor non-zero.
                    float yaw = row[3] + (float)i / (count - 1) * row[4];
                    // Perlin noise varies each strand's length between 0.85 and 1.15 of Len, and
                    // the middle row is 20 percent longer.
                    float len = p.Len * (0.85f + 0.3f * Mathf.PerlinNoise(i * 0.9f + r * 3f, 0.3f)) * (r == 1 ? 1.2f : 1f);
                    var rot = Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(row[0], 0f, 0f);
                    var root = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, row[1] - 0.1f, rr * row[2]);
                    // The horizontal direction from the head's axis to the root, along which the
                    // root is seated 4 to 20 mm deep.
                    var outward = new Vector3(root.x, 0f, root.z).normalized;
                    bool seated;
                    root = Seat(f, root, outward, 0.004f, 0.02f, out seated);
                    m.Push(Matrix4x4.TRS(root, rot, Vector3.one));
                    Bent(m, len, t => p.Wid * 0.55f * (1f - t * 0.9f) * Flare(t, 0.2f, 0.2f),
                        Even(20f, 0f, 6), 6, 0.45f, 8, 0.01f);
                    m.Pop();
                }
            }
        }

        /// <summary>
        /// A cuff: a lathed band with raised rims and a ring of studs round its middle.
        /// </summary>
        static void Cuff(GearMesh m, LookPart p)
        {
            float r = p.Rad;
            float len = p.Len;
            // The wall is 12 percent of the radius, never thinner than 6 mm.
            float wall = Mathf.Max(0.006f, r * 0.12f);
            // Pairs of radius and height traced from the inner bottom edge out and up to the inner
            // top edge, with a raised rim near each end.
            var profile = new List<Vector2>
            {
                new Vector2(r, 0f),
                new Vector2(r + wall, 0f),
                new Vector2(r + wall * 1.25f, len * 0.08f),
                new Vector2(r + wall, len * 0.16f),
                new Vector2(r + wall * 0.9f, len * 0.5f),
                new Vector2(r + wall, len * 0.84f),
                new Vector2(r + wall * 1.25f, len * 0.92f),
                new Vector2(r + wall, len),
                new Vector2(r, len),
            };
            m.Lathe(Vector3.zero, Vector3.up, profile, M, 20, p.Flat, 1f);
            for (int i = 0; i < 8; i++)
            {
                float ang = Mathf.PI * 2f * i / 8f;
                // Eight studs at mid height, squashed on X by Flat like the band.
                m.Ball(new Vector3(Mathf.Cos(ang) * (r + wall * 0.95f) * p.Flat, len * 0.5f,
                    Mathf.Sin(ang) * (r + wall * 0.95f)), wall * 0.45f, M, 6);
            }
        }

        /// <summary>
        /// A plate: a curved tile with a bevelled edge and a stud in each corner.
        /// </summary>
        static void Plate(GearMesh m, LookPart p)
        {
            float w = p.Wid, h = p.Len;
            float thick = Mathf.Max(0.006f, p.Thick);
            float inset = Mathf.Min(w, h) * 0.1f;
            // The plate is wrapped round a cylinder of this radius about the Y axis, its middle at
            // the origin.
            const float Rc = 0.26f;
            UnityEngine.Vector3 Pt(float ax, float ay, float z)
            {
                float x = ax * w * 0.5f, y = ay * h * 0.5f;
                // The arc angle: an x of 0.13 gives 0.5 radians round the cylinder.
                float a = x / Rc;
                return new UnityEngine.Vector3(Mathf.Sin(a) * (Rc + z), y, Mathf.Cos(a) * (Rc + z) - Rc);
            }
            UnityEngine.Vector3 Nrm(float ax)
            {
                float a = ax * w * 0.5f / Rc;
                return new UnityEngine.Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
            }
            int n = 10, rings = 6;
            int col = m.Sub(M);
            var t = new int[n + 1, rings + 1]; var b = new int[n + 1, rings + 1];
            // The top face is shrunk by the inset on every side, so the border below forms a
            // bevel.
            float sx = 1f - 2f * inset / w, sy = 1f - 2f * inset / h;
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= rings; j++)
                {
                    float xx = -1f + 2f * i / n, yy = -1f + 2f * j / rings;
                    // Top vertices lie half the thickness out from the curve, bottom ones half the
                    // thickness in and at full size.
                    t[i, j] = m.Vert(Pt(xx * sx, yy * sy, thick * 0.5f), Nrm(xx * sx),
                        new UnityEngine.Vector2((float)i / n, (float)j / rings));
                    b[i, j] = m.Vert(Pt(xx, yy, -thick * 0.5f), -Nrm(xx),
                        new UnityEngine.Vector2((float)i / n, (float)j / rings));
                }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < rings; j++)
                {
                    m.Quad(col, t[i, j], t[i + 1, j], t[i + 1, j + 1], t[i, j + 1]);
                    // The bottom face uses the opposite winding, so it faces the other way.
                    m.Quad(col, b[i, j], b[i, j + 1], b[i + 1, j + 1], b[i + 1, j]);
                }
            // The border traced once round, each corner included once.
            var loop = new List<UnityEngine.Vector2>();
            for (int i = 0; i <= n; i++) loop.Add(new UnityEngine.Vector2(-1f + 2f * i / n, -1f));
            for (int j = 1; j <= rings; j++) loop.Add(new UnityEngine.Vector2(1f, -1f + 2f * j / rings));
            for (int i = n - 1; i >= 0; i--) loop.Add(new UnityEngine.Vector2(-1f + 2f * i / n, 1f));
            for (int j = rings - 1; j >= 1; j--) loop.Add(new UnityEngine.Vector2(-1f, -1f + 2f * j / rings));
            for (int s = 0; s < loop.Count; s++)
            {
                var p0 = loop[s];
                // The modulo closes the loop back to its first point.
                var pn = loop[(s + 1) % loop.Count];
                var a0 = Pt(p0.x * sx, p0.y * sy, thick * 0.5f);
                var a1 = Pt(pn.x * sx, pn.y * sy, thick * 0.5f);
                var c0 = Pt(p0.x, p0.y, thick * 0.15f);
                var c1 = Pt(pn.x, pn.y, thick * 0.15f);
                var d0 = Pt(p0.x, p0.y, -thick * 0.5f);
                var d1 = Pt(pn.x, pn.y, -thick * 0.5f);
                // Each border segment gets two faces: from the top edge down to a crease at 15
                // percent of the thickness, then down to the bottom edge.
                m.FlatQuad(col, a0, c0, c1, a1);
                m.FlatQuad(col, c0, d0, d1, c1);
            }
            // Studs at 78 percent of the way to each corner of the top face.
            foreach (var c in new UnityEngine.Vector2[]
                { new UnityEngine.Vector2(-0.78f, -0.78f), new UnityEngine.Vector2(0.78f, -0.78f),
                  new UnityEngine.Vector2(0.78f, 0.78f), new UnityEngine.Vector2(-0.78f, 0.78f) })
                m.Ball(Pt(c.x * sx, c.y * sy, thick * 0.5f), Mathf.Min(w, h) * 0.035f, M, 8);
        }

        /// <summary>
        /// A cluster of six-sided crystals, each a prism with a pointed top, seated on the skin
        /// when fitted.
        /// </summary>
        static void Crystal(GearMesh m, LookPart p, RaceFit f)
        {
            int crystals = Math.Max(1, p.Count);
            int colour = m.Sub(M);
            for (int i = 0; i < crystals; i++)
            {
                float scale = 1f - 0.25f * i;
                // Tilts are spread evenly about zero by Spread degrees per crystal.
                float spread = (i - (crystals - 1) * 0.5f) * p.Spread;
                var root = new Vector3(Mathf.Sin(spread * Mathf.Deg2Rad) * p.Rad * 2f,
                    0f, (i % 2 == 0 ? 1 : -1) * p.Rad * 0.8f * i);
                var q = Quaternion.Euler(i * 12f, 0f, spread);
                // Reads root as it is when called, so the hex points below use the seated root.
                Vector3 P(int s, float y, float rr)
                {
                    float ang = Mathf.PI * 2f * s / 6f + 0.3f * i;
                    return root + q * new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr);
                }
                bool sk;
                // Seated along the crystal's own up axis, 6 to 18 mm under the skin.
                root = Seat(f, root, q * Vector3.up, 0.006f, 0.018f, out sk);
                float h = p.Len * scale, top = p.Rad * scale;
                for (int s = 0; s < 6; s++)
                {
                    // the prism
                    m.FlatQuad(colour, P(s, -0.012f, top * 0.9f), P(s + 1, -0.012f, top * 0.9f),
                        P(s + 1, h * 0.7f, top), P(s, h * 0.7f, top));
                    // A six-sided point closes the top at the full height.
                    m.FlatTri(colour, P(s, h * 0.7f, top), P(s + 1, h * 0.7f, top),
                        root + q * new Vector3(0f, h, 0f));
                }
            }
        }

        /// <summary>
        /// Flames: each one two crossed, curled petals.
        /// </summary>
        static void Flame(GearMesh m, LookPart p)
        {
            int flames = Math.Max(1, p.Count);
            for (int i = 0; i < flames; i++)
            {
                // Perlin noise sets each flame's length between 0.7 and 1.0 of Len.
                float len = 0.7f + 0.3f * Mathf.PerlinNoise(i * 1.3f, 0.5f);
                // Yaw steps of 137 degrees scatter the flames round the axis; the pitch cycles
                // through three values.
                var at = Quaternion.Euler(0f, i * 137f % 360f, 0f) * Quaternion.Euler(-25f + i % 3 * 12f, 0f, 0f);
                // Each flame starts 5 cm out along its turned Z axis.
                m.Push(Matrix4x4.TRS(at * new Vector3(0f, 0f, 0.05f), at, Vector3.one));
                Bent(m, p.Len * len,
                    t => p.Wid * 0.5f * LookMesh.EarWidth("flame", t),
                    Even(-20f, 8f, 8), 8, 0.35f, 10, 0.01f, null, true, null, null);
                // The second, smaller petal is turned 90 degrees about the first flame's up axis.
                m.Push(Matrix4x4.Rotate(Quaternion.Euler(0f, 90f, 0f)));
                Bent(m, p.Len * len * 0.85f,
                    t => p.Wid * 0.4f * LookMesh.EarWidth("flame", t),
                    Even(-20f, -6f, 8), 8, 0.35f, 10, 0.01f, null, true, null, null);
                // Both frames are popped in reverse order of pushing.
                m.Pop();
                m.Pop();
            }
        }

        /// <summary>
        /// A ring of small balls, or a single one at the centre.
        /// </summary>
        static void Orbs(GearMesh m, LookPart p)
        {
            int orbs = Math.Max(1, p.Count);
            for (int i = 0; i < orbs; i++)
            {
                float ang = i / (float)orbs * Mathf.PI * 2f;
                // A single orb sits at the origin; more lie on a ring of radius Len with a small
                // wave in height.
                var at = orbs == 1 ? Vector3.zero
                    : new Vector3(Mathf.Cos(ang) * p.Len,
                        Mathf.Sin(ang * 2f) * 0.03f, Mathf.Sin(ang) * p.Len);
                m.Ball(at, p.Rad, M, 16);
            }
        }

        /// <summary>
        /// A shell on the back: a grid laid over the measured surface of the back, with an
        /// inner and an outer wall, a rim round its border and a row of bumps down its middle.
        /// </summary>
        static void Shell(GearMesh m, LookPart p, RaceFit f)
        {
            // A grid of 13 by 13 points over the back.
            const int c = 12;
            const int r = 12;
            // Sizes scale with the body's K, or 1 without a body.
            float k = f != null && f.Body != null ? f.Body.K : 1f;
            var at = f != null ? f.BonePos : Vector3.zero;
            // The shell spans from 14 cm above the bone down to 44 cm below it, scaled.
            float max = at.y + 0.14f * k;
            float min = at.y - 0.44f * k;
            // The half width is at least 18 cm, taken as half of Wid when that is over 0.1 and 24
            // cm otherwise, then scaled.
            float half = Math.Max(0.18f, p.Wid > 0.1f ? p.Wid * 0.5f : 0.24f) * k;
            float matW = Mathf.Max(0.05f, p.Thick > 0.03f ? p.Thick : 0.11f) * k;
            var body = new float[c + 1, r + 1];
            bool found = false;
            for (int i = 0; i <= c; i++)
                for (int j = 0; j <= r; j++)
                {
                    float x = -1f + 2f * i / c, t = j / (float)r;
                    // The grid is 15 percent narrower at its top and bottom edges than at its
                    // middle.
                    float u = x * half * Mathf.Lerp(0.85f, 1f, Mathf.Sin(t * Mathf.PI));
                    float v = Mathf.Lerp(max, min, t);
                    // the rearmost skin under this point
                    float z = float.NaN;
                    if (f != null && f.HasBody)
                    {
                        float best = float.PositiveInfinity;
                        int cnt = 0;
                        foreach (var s in f.Body.Surf)
                        {
                            // Samples within 2.5 cm of the grid point across and up, and not more
                            // than 2 cm in front of the bone.
                            if (Mathf.Abs(s.x - u) > 0.025f * k || Mathf.Abs(s.y - v) > 0.025f * k ||
                                s.z > at.z + 0.02f)
                                continue;
                            cnt++;
                            // The smallest z among them, the rearmost skin.
                            if (s.z < best) best = s.z;
                        }
                        // At least two samples are needed for a measured point.
                        if (cnt >= 2) { z = best; found = true; }
                    }
                    body[i, j] = z;
                }
            for (int i = 0; i <= c; i++)
                for (int j = 0; j <= r; j++)
                    // points without skin under them get a rounded default, or the nearest
                    // measured point in the row, a centimetre further back per step
                    if (float.IsNaN(body[i, j]))
                    {
                        float x = -1f + 2f * i / c;
                        // The default is a rounded section around the bone, deepest at the middle
                        // column.
                        body[i, j] = at.z - 0.12f * k * Mathf.Sqrt(Mathf.Max(0.05f, 1f - x * x));
                        if (found)
                            for (int s = 1; s <= c; s++)
                            {
                                if (i - s >= 0 && !float.IsNaN(body[i - s, j]))
                                { body[i, j] = body[i - s, j] + 0.01f * s; break; }
                                if (i + s <= c && !float.IsNaN(body[i + s, j]))
                                { body[i, j] = body[i + s, j] + 0.01f * s; break; }
                            }
                    }
            int col = m.Sub(M);
            var cv = new int[c + 1, r + 1];
            var ic = new int[c + 1, r + 1];
            var il = new Vector3[c + 1, r + 1];
            var ol = new Vector3[c + 1, r + 1];
            for (int i = 0; i <= c; i++)
                for (int j = 0; j <= r; j++)
                {
                    float x = -1f + 2f * i / c, t = j / (float)r;
                    float u = x * half * Mathf.Lerp(0.85f, 1f, Mathf.Sin(t * Mathf.PI));
                    float v = Mathf.Lerp(max, min, t);
                    // The shell's thickness weight: zero at the side edges, largest at the middle
                    // and fading at the top and bottom.
                    float w = Mathf.Sqrt(Mathf.Max(0f, 1f - x * x)) *
                        Mathf.Sin(Mathf.Clamp01(t * 1.05f) * Mathf.PI * 0.95f + 0.08f);
                    // Two layers, both relative to the bone: one 12 mm plus the weighted thickness
                    // behind the skin, the other 8 mm behind it.
                    il[i, j] = new Vector3(u, v, body[i, j] - 0.012f * k - matW * w) - at;
                    ol[i, j] = new Vector3(u, v, body[i, j] - 0.008f * k) - at;
                }
            // the grid normal, turned to face back when sign is positive
            Vector3 Normal(Vector3[,] g, int i, int j, float sign)
            {
                // Central differences, clamped at the grid's edges.
                var a = g[Math.Min(c, i + 1), j] - g[Math.Max(0, i - 1), j];
                var b = Vector3.Cross(g[i, Math.Min(r, j + 1)] - g[i, Math.Max(0, j - 1)], a).normalized * sign;
                // When facing back is asked for, a normal pointing forward in z is flipped.
                if (b.z > 0f && sign > 0f)
                    b = -b;
                return b;
            }
            for (int i = 0; i <= c; i++)
                for (int j = 0; j <= r; j++)
                {
                    var st = new Vector2((float)i / c, (float)j / r);
                    cv[i, j] = m.Vert(il[i, j], Normal(il, i, j, 1f), st);
                    // The second layer takes the first layer's normal negated, so the two walls
                    // face away from each other.
                    ic[i, j] = m.Vert(ol[i, j], -Normal(il, i, j, 1f), st);
                }
            for (int i = 0; i < c; i++)
                for (int j = 0; j < r; j++)
                {
                    m.Quad(col, cv[i, j], cv[i + 1, j], cv[i + 1, j + 1], cv[i, j + 1]);
                    // The reversed winding matches the negated normals of that layer.
                    m.Quad(col, ic[i, j], ic[i, j + 1], ic[i + 1, j + 1], ic[i + 1, j]);
                }
            // the rim round the whole border
            var cl = new List<Vector3>();
            // The rim runs round all four edges along the line midway between the two layers.
            for (int i = 0; i <= c; i++) cl.Add((il[i, 0] + ol[i, 0]) * 0.5f);
            for (int j = 1; j <= r; j++) cl.Add((il[c, j] + ol[c, j]) * 0.5f);
            for (int i = c - 1; i >= 0; i--) cl.Add((il[i, r] + ol[i, r]) * 0.5f);
            for (int j = r - 1; j >= 0; j--) cl.Add((il[0, j] + ol[0, j]) * 0.5f);
            m.Path(cl, u => 0.011f * k, M, 8, false);
            // bumps down the middle
            for (int j = 1; j < r; j += 2)
                m.Ellipsoid(il[c / 2, j] + new Vector3(0f, 0f, -0.006f * k),
                    Vector3.right * 0.03f * k, Vector3.up * 0.035f * k,
                    Vector3.forward * 0.012f * k, M, 10, -Mathf.PI / 2f, Mathf.PI / 2f);
        }

        /// <summary>
        /// A claw on a digit, hooked along the digit's axis and set at the end of the digit's
        /// measured surface when there is one.
        /// </summary>
        static void Claw(GearMesh m, LookPart p, RaceFit f)
        {
            float k = f != null && f.Body != null ? f.Body.K : 1f;
            // Defaults stand in when Len or Rad is too small; both are then enlarged and scaled
            // with the body.
            float len = (p.Len > 0.005f ? p.Len : 0.035f) * 1.4f * k;
            float R = (p.Rad > 0.002f ? p.Rad : 0.006f) * 1.3f * k;
            var off = Vector3.zero;
            var axis = Vector3.down;
            var over = Vector3.forward;
            if (f != null && f.Body != null)
            {
                var b = f.Body;
                var bone = f.Bone;
                // A bone ending in 3 takes the same name ending in 2 as its joint, so the axis
                // runs from the middle segment through the end one; otherwise the axis runs from
                // the hand.
                var joint = bone.EndsWith("3")
                    ? bone.Substring(0, bone.Length - 1) + "2" : null;
                bool left = bone.StartsWith("Left");
                var at = b.P(bone);
                axis = joint != null && b.Has(joint)
                    ? (at - b.P(joint)).normalized
                    : (at - b.P(left ? "LeftHand" : "RightHand")).normalized;
                // the hook bends away from the back of the hand, square to the axis
                over = -b.Dorsal(left);
                // The part of the hook direction along the axis is removed, so it stays square to
                // the digit.
                over = (over - Vector3.Dot(over, axis) * axis).normalized;
                // Without samples for the digit, the claw starts 2 cm along the axis.
                var p0 = at + axis * 0.02f * k;
                Vector3[] sk;
                // More than four samples on the digit are needed to place it at the end of the
                // skin.
                if (b.BoneSurf.TryGetValue(bone, out sk) && sk.Length > 4)
                {
                    float exit = float.NegativeInfinity;
                    foreach (var s in sk)
                    {
                        var d = Vector3.Dot(s - at, axis);
                        if (d > exit) exit = d;
                    }
                    // just inside the farthest skin of the digit
                    p0 = at + axis * (exit - 0.008f * k) - over * R * 1.3f;
                }
                // The offset is relative to the bone.
                off = p0 - at;
            }
            var curve = new List<Vector3>();
            for (int i = 0; i <= 8; i++)
            {
                float t = i / 8f;
                // Straight along the axis with a hook that grows with the square of t, starting 6
                // mm behind the root.
                curve.Add(off + axis * (len * t - 0.006f * k) + over * (len * 0.35f * t * t));
            }
            // The thickness tapers to 8 percent, with the first 15 percent made thicker.
            m.Path(curve, u => R * (1f - u * 0.92f) * (u < 0.15f ? 1.15f : 1f), M, 10, true, 0.75f);
        }

        /// <summary>
        /// A beard: a lofted body under the chin, a fringe of strands round it, a moustache and
        /// an optional number of braids with two rings each.
        /// </summary>
        static void Beard(GearMesh m, LookPart p)
        {
            float w = p.Wid;
            float len = Mathf.Max(p.Len, 0.06f);
            bool square = p.Shape == "square";
            float endW = square ? 0.78f : 0.55f;
            // The body moves forward from 16 to 40 mm as it runs down.
            System.Func<float, float> depth = t => 0.016f + 0.024f * t;
            System.Func<float, float> halfW = t => w * Mathf.Lerp(0.92f, endW, Mathf.Pow(t, 0.8f));
            System.Func<float, float> halfD = t => w * Mathf.Lerp(1.12f, 0.38f, t);
            var rl = new List<GearMesh.Ring>();
            void Ring(float y, float z, float hw, float hd)
            {
                rl.Add(new GearMesh.Ring(new Vector3(0f, y, z), Vector3.right * hw, Vector3.forward * hd));
            }
            // Five fixed rings round the chin before the tapering body.
            Ring(-0.045f, -0.012f, w * 0.97f, w * 0.72f);
            Ring(-0.02f, -0.006f, w * 1f, w * 0.84f);
            Ring(0f, -0.004f, w * 1f, w * 0.8f);
            Ring(0.02f, 0.006f, w * 0.99f, w * 0.98f);
            Ring(0.03f, 0.016f, w * 0.98f, w * 1.16f);
            int body = 9;
            // Nine more rings from 3 cm down to 96 percent of the length.
            for (int i = 1; i <= body; i++)
            {
                float t = (float)i / body;
                Ring(Mathf.Lerp(0.03f, len * 0.96f, t), depth(t), halfW(t), halfD(t));
            }
            m.Loft(rl, M, 22);
            // the fringe of strands round the body
            int strands = square ? 11 : 15;
            for (int i = 0; i < strands; i++)
            {
                float t = (float)i / (strands - 1);
                float a = Mathf.Lerp(-78f, 78f, t) * Mathf.Deg2Rad;
                float side = Mathf.Abs(Mathf.Sin(a));
                // Weighs the front most: 1 straight ahead, falling to about 0.04 at the widest
                // angle.
                float front = Mathf.Cos(a) * Mathf.Cos(a);
                var root = new Vector3(Mathf.Sin(a) * w * 0.95f, 0.006f + 0.026f * front,
                    0.006f + Mathf.Cos(a) * w * (0.96f + 0.12f * front));
                // Side strands are shorter, more so for the round shape, and noise varies each one
                // by up to 16 percent.
                float reach = len * (square ? 0.95f - 0.2f * side : 1.02f - 0.42f * side) *
                    (0.92f + 0.16f * Mathf.PerlinNoise(i * 1.7f, 0.3f));
                var end = new Vector3(root.x * (square ? 0.75f : 0.3f), reach,
                    depth(1f) + halfD(1f) * Mathf.Cos(a) * 0.6f);
                // Each strand's frame points its up axis from root to end, so the straight tube
                // reaches the end point.
                m.Push(root, Quaternion.FromToRotation(Vector3.up, (end - root).normalized));
                Bent(m, (end - root).magnitude,
                    u => w * (square ? 0.27f : 0.24f) * (1f - u * (square ? 0.5f : 0.8f)),
                    Even(-6f * Mathf.Cos(a), 0f, 8), 8, 0.75f, 10, 0.006f);
                m.Pop();
            }
            // the moustache
            for (int side = -1; side <= 1; side += 2)
            {
                var line = new List<Vector3>
                {
                    new Vector3(side * 0.004f, -0.02f, 0.096f),
                    new Vector3(side * 0.021f, -0.016f, 0.093f),
                    new Vector3(side * 0.035f, 0f, 0.084f),
                    new Vector3(side * 0.042f, 0.03f, 0.075f),
                    new Vector3(side * 0.044f, 0.05f, 0.07f),
                };
                // Two mirrored lines, thinning from 9 mm to 3.5 mm.
                m.Path(line, u => Mathf.Lerp(0.009f, 0.0035f, u), M, 10, true);
            }
            // the braids
            int braids = Mathf.Max(0, p.Count);
            for (int i = 0; i < braids; i++)
            {
                // One braid sits in the middle; more spread evenly over 30 percent of the width
                // each side.
                float x = braids == 1 ? 0f : Mathf.Lerp(-w * 0.3f, w * 0.3f, (float)i / (braids - 1));
                var at = new Vector3(x, len * 0.75f, depth(0.75f) + halfD(0.75f) * 0.8f);
                float bl = len * 0.45f;
                float br = w * 0.12f;
                var braid = new List<Vector3>();
                for (int s = 0; s <= 8; s++)
                {
                    float t = s / 8f;
                    // A small sway side to side while the braid runs down 45 percent of the
                    // length.
                    braid.Add(at + new Vector3(Mathf.Sin(t * 9f) * br * 0.25f, t * bl, t * 0.006f));
                }
                m.Path(braid, u => br * (1f - u * 0.35f), M, 10, true);
                for (int b = 1; b <= 2; b++)
                {
                    // Rings at the fourth and seventh of the braid's nine points.
                    var ring = braid[b * 3 + 1];
                    m.Torus(ring, Vector3.right * br * 1.15f, Vector3.forward * br * 1.15f, br * 0.28f,
                        M, 12, 6, 0f, Mathf.PI * 2f);
                }
            }
        }

        /// <summary>
        /// A tuft of bent strands: in a row when flat, otherwise spread round a circle.
        /// </summary>
        static void Tuft(GearMesh m, LookPart p)
        {
            // At least three strands.
            int n = Mathf.Max(3, p.Count);
            if (p.Shape == "flat")
            {
                for (int i = 0; i < n; i++)
                {
                    float d = n == 1 ? 0f : (float)i / (n - 1);
                    // Strands step back along Z over the width, fanned by up to 6 degrees either
                    // way.
                    m.Push(new Vector3(0f, 0f, -d * p.Wid), Quaternion.Euler(-12f * (d - 0.5f), 0f, 0f));
                    // Perlin noise and the distance from 40 percent of the row vary each strand's
                    // length.
                    Bent(m, p.Len * (0.85f + 0.3f * Mathf.PerlinNoise(i * 0.9f, 0.4f)) * (1f - 0.3f * Mathf.Abs(d - 0.4f)),
                        t => p.Rad * (1f - t * 0.8f), Even(0f, -18f, 6), 6, 0.45f, 8, 0.004f);
                    m.Pop();
                }
                return;
            }
            for (int i = 0; i < n; i++)
            {
                // Strands go round a circle of 0.4 of the width, with a small sine jitter in their
                // angle.
                float ang = 360f * i / n + 17f * Mathf.Sin(i * 2.3f);
                m.Push(new Vector3(Mathf.Cos(ang * Mathf.Deg2Rad), 0f, Mathf.Sin(ang * Mathf.Deg2Rad)) * p.Wid * 0.4f,
                    Quaternion.Euler(0f, ang, 25f));
                Bent(m, p.Len * (0.8f + 0.4f * Mathf.PerlinNoise(i * 0.7f, 0.2f)),
                    t => p.Rad * (1f - t * 0.85f), Even(p.Curl + 40f, 25f, 6), 6, 1f, 6, 0.004f);
                m.Pop();
            }
        }
    }
}
