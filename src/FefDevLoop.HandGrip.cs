/*
 * Two developer-console coroutines that measure how the local player's hand bones, attach sockets
 * and held items sit relative to each other, adding readable lines to a shared result list. Both
 * wait for the end of a frame so positions reflect the latest pose, and both look bones up by name
 * in the VisEquipment body model through FindBone and BoneByName. RunGrip forces the rest pose
 * first, while RunHandDump reads whatever the animation has posed. Item shaft figures come from
 * FefRaceModelBody.ItemAxis in item-local space and are mapped to world space before use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
            // 'fef grip': puts the body in its rest pose, waits a frame, then reports how each hand socket and palm sit against the Hand bone, and how the palms line up with the right-hand item's shaft axis and its long bounds axis.
        private static IEnumerator RunGrip(Player p, List<string> res)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            FefRaceModelBody body = p.GetComponent<FefRaceModelBody>();
            // The rest pose is applied before the yield so the measurements taken after the frame
            // ends see it; without a FefRaceModelBody the current pose is measured instead.
            if (body != null) body.ApplyRestNow();
            yield return new WaitForEndOfFrame();
            VisEquipment v = p.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body_model = v != null ? v.m_bodyModel : null;
            if (body_model == null) { res.Add("FAIL no body model"); yield break; }
            // Returns null when no bone of that name is found, so every caller checks the result
            // before using it.
            Transform HandBone(string bn) => FindBone(p, x => BoneByName(body_model, x), bn);
            // The palm centre: halfway from the Hand bone to the mean of the finger roots.
            Vector3 PalmCentre(string side)
            {
                Transform h = HandBone(side + "Hand");
                Transform[] roots = new[] { "Index1", "Middle1", "Ring1", "Pinky1" }.Select(f => HandBone(side + "Hand" + f)).Where(t => t != null).ToArray();
                // A missing Hand bone yields Vector3.zero, so distances computed from it then run
                // to the world origin.
                if (h == null) return Vector3.zero;
                // Example: Hand at (0,0,0) and finger roots averaging (0.1,0,0) give (0.05,0,0);
                // with no finger roots found, the Hand position itself is used.
                return roots.Length == 0 ? h.position : (h.position + roots.Aggregate(Vector3.zero, (acc, t) => acc + t.position) / roots.Length) * 0.5f;
            }
            string Mm(float metres) => CmText(metres);
            // The ref parameters are only read; the helper just passes centre and axis to
            // DistanceFromAxis.
            float SpineLineDistance(Vector3 q, ref Vector3 axis, ref Vector3 centre) => DistanceFromAxis(q, centre, axis);
            foreach (string g_side in new[] { "Right", "Left" })
            {
                Transform g_sock = g_side == "Right" ? v.m_rightHand : v.m_leftHand;
                Transform g_hand = HandBone(g_side + "Hand");
                Vector3 g_pt = PalmCentre(g_side);
                // Missing pieces are reported as 0 cm rather than left out; a missing socket
                // replaces the whole socket part with "none".
                res.Add("grip " + g_side + ": socket " + (g_sock != null ? g_sock.name + " parent " + (g_sock.parent != null ? g_sock.parent.name : "-") + " under Hand bone " + (g_hand != null && g_sock.IsChildOf(g_hand)) + ", socket-to-Hand-bone " + Mm(g_sock != null && g_hand != null ? Vector3.Distance(g_sock.position, g_hand.position) : 0f) + " cm, socket-to-palm-centre " + Mm(g_sock != null ? Vector3.Distance(g_sock.position, g_pt) : 0f) + " cm" : "none") + "; Hand bone-to-palm-centre " + Mm(g_hand != null ? Vector3.Distance(g_hand.position, g_pt) : 0f) + " cm");
            }
            GameObject g_attached = v.m_rightItemInstance;
            if (g_attached == null) { res.Add("grip: no right-hand item instance"); yield break; }
            // The true argument includes renderers on inactive children, but disabled renderers
            // are dropped.
            List<Renderer> g_rs = g_attached.GetComponentsInChildren<Renderer>(true).Where(r => r != null && r.enabled).ToList();
            if (g_rs.Count == 0) { res.Add("grip: item has no renderer"); yield break; }
            // The union starts from the first renderer's bounds rather than an empty Bounds, so
            // the world origin is not pulled into it.
            Bounds g_bnd = g_rs[0].bounds;
            foreach (Renderer r in g_rs) g_bnd.Encapsulate(r.bounds);
            Vector3 g_a, g_b; float g_minA, g_minB;
            // On success ItemAxis gives an item-local centre, a direction and two positions along
            // that direction; their difference is used below as the shaft length.
            if (FefRaceModelBody.ItemAxis(g_attached.gameObject, out g_a, out g_b, out g_minA, out g_minB))
            {
                Vector3 g_wc = g_attached.transform.TransformPoint(g_a);
                // Normalised so the distance helper gets a unit direction whatever the item's
                // transform does to its length.
                Vector3 g_wa = g_attached.transform.TransformDirection(g_b).normalized;
                res.Add("grip curl: " + RaceModel.LastGrip);
                // The local shaft length becomes world length through the x component of
                // lossyScale. Example: positions -0.4 and 0.6 at scale 1.5 give 1.5 m, printed as
                // 150 cm.
                res.Add("grip PCA shaft axis [" + ActiveBodyName(p) + "]: right palm to the shaft line " + Mm(SpineLineDistance(PalmCentre("Right"), ref g_wa, ref g_wc)) + " cm, LEFT palm to the shaft line " + Mm(SpineLineDistance(PalmCentre("Left"), ref g_wa, ref g_wc)) + " cm (shaft length " + Mm((g_minB - g_minA) * g_attached.transform.lossyScale.x) + " cm)");
            }
            Vector3 g_extents = g_bnd.extents;
            // Picks the world axis with the largest bounds extent, with ties going to x and then
            // y. Example: extents (0.1,0.8,0.1) choose Vector3.up. This axis is world-aligned and
            // does not follow the item's rotation.
            Vector3 g_axis = g_extents.x >= g_extents.y && g_extents.x >= g_extents.z ? Vector3.right : g_extents.y >= g_extents.z ? Vector3.up : Vector3.forward;
            float g_len = Mathf.Max(g_extents.x, g_extents.y, g_extents.z) * 2f;
            float GripLineDistance(Vector3 q) => DistanceFromAxis(q, g_bnd.center, g_axis);
            // Signed position along the long axis as a fraction of the full length, so points
            // inside the bounds fall between -0.5 and 0.5. Example: 0.3 m past the centre on a 1.2
            // m item gives 0.25.
            float FromCentre(Vector3 q) => Vector3.Dot(q - g_bnd.center, g_axis) / g_len;
            res.Add("grip item " + g_attached.name + ": bounds centre " + g_bnd.center.ToString("F3") + " long axis length " + Mm(g_len) + " cm; right palm to the item's long axis " + Mm(GripLineDistance(PalmCentre("Right"))) + " cm (at " + FromCentre(PalmCentre("Right")).ToString("0.00", CultureInfo.InvariantCulture) + " of its length from the centre); left palm to the long axis " + Mm(GripLineDistance(PalmCentre("Left"))) + " cm (at " + FromCentre(PalmCentre("Left")).ToString("0.00", CultureInfo.InvariantCulture) + ")");
            yield break;
        }
        // 'fef handdump [left]': the drawn hand skeleton as the current animation poses it. The header gives the Hand bone, the attach socket, their distance and, with an item held, its root, scale and shaft axis. Each bone line gives where the bone is in world space and, from the baked mesh of the body it drives, the count of vertices it mostly owns, their centroid and that centroid's distance from the bone.
        private static IEnumerator RunHandDump(Player p, List<string> res, string[] a)
        {
            if (p == null) { res.Add("FAIL no local player"); yield break; }
            // Only a second argument of "left", in any case, selects the left hand; anything else,
            // or no argument, selects the right.
            string side = a.Length > 1 && a[1].ToLowerInvariant() == "left" ? "Left" : "Right";
            yield return new WaitForEndOfFrame();
            VisEquipment v = p.GetComponent<VisEquipment>();
            SkinnedMeshRenderer body_model = v != null ? v.m_bodyModel : null;
            if (body_model == null) { res.Add("FAIL no body model"); yield break; }
            // The item may be null; it only adds extra detail to the header line.
            GameObject attached = side == "Right" ? v.m_rightItemInstance : v.m_leftItemInstance;
            Transform attached_socket = side == "Right" ? v.m_rightHand : v.m_leftHand;
            Transform[] model_bones = body_model.bones;
            Transform HandBone(string bn) => FindBone(p, x => BoneByName(body_model, x), bn);
            // Prints a position in whole millimetres with invariant formatting so output does not
            // depend on the locale.
            Func<Vector3, string> fmt = v2 => "(" + (v2.x * 1000f).ToString("0", CultureInfo.InvariantCulture) + "," + (v2.y * 1000f).ToString("0", CultureInfo.InvariantCulture) + "," + (v2.z * 1000f).ToString("0", CultureInfo.InvariantCulture) + ")";
            Transform hand_check = HandBone(side + "Hand");
            StringBuilder head = new StringBuilder("handdump [" + ActiveBodyName(p) + "] " + side + ": Hand bone " + (hand_check != null ? hand_check.position.ToString("F3") : "-") + ", socket " + (attached_socket != null ? attached_socket.position.ToString("F3") : "-") + " (to Hand " + (attached_socket != null && hand_check != null ? (Vector3.Distance(attached_socket.position, hand_check.position) * 1000f).ToString("0") : "-") + " mm)");
            Vector3 dump_axis_c = Vector3.zero, dump_axis_a = Vector3.right;
            bool dump_axis_ok = false;
            if (attached != null)
            {
                head.Append(", item root " + attached.transform.position.ToString("F3") + " scale " + attached.transform.lossyScale.x.ToString("0.00"));
                Vector3 dump_a, dump_b; float dump_min, dump_max;
                if (FefRaceModelBody.ItemAxis(attached.gameObject, out dump_a, out dump_b, out dump_min, out dump_max))
                {
                    dump_axis_c = attached.transform.TransformPoint(dump_a);
                    dump_axis_a = attached.transform.TransformDirection(dump_b).normalized;
                    dump_axis_ok = true;
                    head.Append(", grip centre " + dump_axis_c.ToString("F3") + " axis " + dump_axis_a.ToString("F2") + " shaft length " + ((dump_max - dump_min) * attached.transform.lossyScale.x * 1000f).ToString("0") + " mm");
                }
            }
            res.Add(head.ToString());
            // Builds 16 names: Hand plus Thumb, Index, Middle, Ring and Pinky, each with segments
            // 1 to 3.
            List<string> names = new List<string> { "Hand" };
            foreach (string e1 in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
                for (int l = 1; l <= 3; l++)
                    names.Add("Hand" + e1 + l);
            // Vertex ownership is read from the baked mesh of the first large skinned mesh that this hand drives, through that mesh's own weights.
            SkinnedMeshRenderer owner_mesh = null;
            Transform[] owner_bones = new Transform[0];
            foreach (SkinnedMeshRenderer s in p.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                // Only active renderers are searched, and meshes with 3000 or fewer vertices are
                // skipped.
                if (s == null || s.sharedMesh == null || s.sharedMesh.vertexCount <= 3000) continue;
                // The mesh must list a bone named exactly like this side's Hand bone.
                if (!s.bones.Any(e2 => e2 != null && e2.name == side + "Hand")) continue;
                owner_mesh = s;
                break;
            }
            Vector3[] owner_world = null;
            BoneWeight[] owner_weights = null;
            if (owner_mesh != null)
            {
                try
                {
                    Mesh baked = new Mesh();
                    // Baked vertices are in the renderer's local space and are mapped to world
                    // space by the renderer's matrix below.
                    owner_mesh.BakeMesh(baked, true);
                    Vector3[] verts = baked.vertices;
                    Matrix4x4 l2w = owner_mesh.transform.localToWorldMatrix;
                    owner_world = new Vector3[verts.Length];
                    for (int i = 0; i < verts.Length; i++)
                        owner_world[i] = l2w.MultiplyPoint3x4(verts[i]);
                    // Weights come from the shared mesh and are matched to baked vertices by
                    // index.
                    owner_weights = owner_mesh.sharedMesh.boneWeights;
                    // The temporary baked mesh is destroyed here because it exists only to read
                    // vertex positions.
                    UnityEngine.Object.Destroy(baked);
                    owner_bones = owner_mesh.bones;
                }
                catch (Exception ex) { res.Add("handdump: bake failed " + ex.GetType().Name); owner_world = null; }
            }
            for (int n = 0; n < names.Count; n++)
            {
                Transform t = HandBone(side + names[n]);
                if (t == null) continue;
                string l = "  " + names[n] + " bone " + fmt(t.position);
                if (owner_world != null && owner_weights != null)
                {
                    // The bone index must come from the owner mesh's own bone array because
                    // boneIndex fields refer to it; a bone not found there gets "no mesh owned".
                    int idx = Array.IndexOf(owner_bones, t);
                    Vector3 sum = Vector3.zero;
                    int owned = 0;
                    if (idx >= 0)
                    {
                        for (int i = 0; i < owner_weights.Length && i < owner_world.Length; i++)
                        {
                            // Looks in all four weight slots for this bone and takes its weight,
                            // or 0 when it is in none of them.
                            float w = owner_weights[i].boneIndex0 == idx ? owner_weights[i].weight0 : owner_weights[i].boneIndex1 == idx ? owner_weights[i].weight1 : owner_weights[i].boneIndex2 == idx ? owner_weights[i].weight2 : owner_weights[i].boneIndex3 == idx ? owner_weights[i].weight3 : 0f;
                            // A weight above 0.5 means the bone owns the vertex, so each vertex
                            // counts for at most one bone. Example: weights 0.6 and 0.4 count it
                            // only for the first bone.
                            if (w > 0.5f) { sum += owner_world[i]; owned++; }
                        }
                    }
                    // The centroid is the mean of the owned world positions, and its distance from
                    // the bone is printed in millimetres.
                    l += owned > 0 ? " | mesh " + owned + " verts centroid " + fmt(sum / owned) + " (bone to centroid " + ((sum / owned - t.position).magnitude * 1000f).ToString("0") + " mm)" : " | no mesh owned";
                }
                res.Add(l);
            }
        }
    }
}
