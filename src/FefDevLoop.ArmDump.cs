/*
 * Captures an actor's current skeleton pose as a coroutine command and writes it to a text file
 * under the BepInEx root. It can first drive the actor in a gait for some seconds. After waiting
 * for the end of the frame it logs chosen Animator parameters and every layer's state and clips.
 * The heaviest layer-0 clip is sampled onto a script-stripped copy of the "Player" prefab's
 * animated model, and each listed bone pair is compared live against that copy. A skinned mesh of
 * the actor is then baked to measure where arm and hand vertices sit relative to their joints, and
 * a one-line summary goes into res.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /* ============================================================ */
        /* ArmDump. Live skeleton against a reference rig.              */
        /*                                                              */
        /* The reference is a copy of the Player prefab's model. It is  */
        /* posed by sampling the heaviest clip that layer 0 of the      */
        /* actor's Animator is playing.                                 */
        /*                                                              */
        /* For every bone pair it writes the bone's local rotation and  */
        /* its direction to the child, once live and once from the      */
        /* reference, followed by the angles between them. The          */
        /* direction is in the root frame.                              */
        /* ============================================================ */
        private static System.Collections.IEnumerator ArmDumpCmd(
            string[] a, System.Collections.Generic.List<string> res)
        {
            // Invariant culture keeps dots as decimal separators in every number written, so the
            // file reads the same on any locale.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // The first element is not read here. a[1], when present, is the tag used in the
            // header and in the output file name.
            string tag = a.Length > 1 ? a[1] : "now";
            GameObject go = LastSpawn;
            // The "player" flag may sit anywhere from a[2] on. It is stripped after use so gait
            // and seconds fall back to positions 2 and 3: {"armdump","x","player","run","2"}
            // becomes {"armdump","x","run","2"}.
            if (a.Skip(2).Any(x => x.Equals("player", StringComparison.OrdinalIgnoreCase)))
            {
                // With no local player, go becomes null and the command fails below even if
                // something had been spawned.
                go = Player.m_localPlayer != null ? Player.m_localPlayer.gameObject : null;
                a = a.Where(x => !x.Equals("player", StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            // yield break ends the coroutine with only this failure line in res and no file
            // written.
            if (go == null) { res.Add("FAIL armdump: nothing spawned"); yield break; }

            // armdump [tag] [player] [walk|run|jog] [secs]
            // A gait first puts the actor into a moving pose.
            string gait = a.Length > 2 ? a[2].ToLowerInvariant() : "";
            // Without a Character component, or with any other word in the gait slot, the pose is
            // dumped as it stands.
            Character chr = go.GetComponent<Character>();
            if (chr != null && (gait == "walk" || gait == "run" || gait == "jog"))
            {
                // Switch the AI off so that it does not override the movement.
                foreach (var ai in go.GetComponents<BaseAI>()) ai.enabled = false;
                // F gets 1.5 as its second argument, the same value used when no seconds are
                // given.
                float secs = a.Length > 3 ? F(a[3], 1.5f) : 1.5f;
                // The heading is flattened to the horizontal plane and fixed at the start, so the
                // actor keeps moving along its initial facing.
                Vector3 dir0 = go.transform.forward; dir0.y = 0f; dir0.Normalize();
                float t0 = Time.time;
                // Inputs are sent again on each pass because yield return null resumes once per
                // frame. The loop runs for secs of game time, for example 1.5 s.
                while (Time.time - t0 < secs)
                {
                    chr.SetLookDir(dir0, 0f);
                    chr.SetMoveDir(dir0);
                    chr.SetRun(gait == "run");
                    chr.SetWalk(gait == "walk");
                    yield return null;
                }
                // One last look and move direction is sent so the actor is still in a moving pose
                // when sampled. Run and walk are not sent again here.
                chr.SetLookDir(dir0, 0f);
                chr.SetMoveDir(dir0);
            }

            // Sampled at the end of the frame.
            yield return new WaitForEndOfFrame();
            // The Animator is looked up after the wait, inactive children included. Its transform
            // is the root frame for every live direction below.
            var an = go.GetComponentInChildren<Animator>(true);
            if (an == null) { res.Add("FAIL armdump: no animator"); yield break; }

            var sb = new System.Text.StringBuilder();
            var root = an.transform;
            // The header holds the tag, object name, local time, the humanoid flag, and the avatar
            // and controller names, or "-" when either is missing.
            sb.AppendLine("# armdump " + tag + " " + go.name + " " +
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", ci) +
                " isHuman " + an.isHuman + " avatar " + (an.avatar != null ? an.avatar.name : "-") +
                " controller " + (an.runtimeAnimatorController != null ? an.runtimeAnimatorController.name : "-"));

            // Animator parameters that decide which states are in play.
            foreach (string pn in new[] { "statei", "forward_speed", "sideway_speed", "alert",
                "encumbered", "crouching", "blocking", "inWater", "onGround" })
            {
                // Each name is looked up in the controller's parameter list, so a controller
                // without that parameter logs "absent" instead of reading it.
                var param = an.parameters.FirstOrDefault(p => p.name == pn);
                if (param == null) { sb.AppendLine("param " + pn + " absent"); continue; }
                // A trigger has no value read here and is written as the word trigger.
                string val = param.type == AnimatorControllerParameterType.Float
                    ? an.GetFloat(pn).ToString("0.###", ci)
                    : param.type == AnimatorControllerParameterType.Int
                        ? an.GetInteger(pn).ToString(ci)
                        : param.type == AnimatorControllerParameterType.Bool
                            ? an.GetBool(pn).ToString()
                            : "trigger";
                sb.AppendLine("param " + pn + " " + val);
            }

            // Every layer is logged. The heaviest clip on layer 0 becomes
            // the reference.
            AnimationClip topClip = null; float topWeight = -1f; float topTime = 0f;
            // Layer names and clip names have spaces replaced by underscores, so every field on a
            // line stays space-separated.
            for (int l = 0; l < an.layerCount; l++)
            {
                AnimatorStateInfo st = an.GetCurrentAnimatorStateInfo(l);
                AnimatorClipInfo[] ci2 = an.GetCurrentAnimatorClipInfo(l);
                sb.AppendLine("layer " + l + " " + an.GetLayerName(l).Replace(' ', '_') +
                    " weight " + an.GetLayerWeight(l).ToString("0.###", ci) +
                    " state " + st.shortNameHash + " nt " + st.normalizedTime.ToString("0.###", ci) +
                    " clips " + string.Join(",", ci2.Select(c => (c.clip != null ? c.clip.name.Replace(' ', '_') : "-") +
                        ":" + c.weight.ToString("0.##", ci)).ToArray()));
                // Only layer 0 feeds the reference. Strict > keeps the first of equally weighted
                // clips, and the -1 start lets even a zero-weight clip win. topTime is the state's
                // normalized time, which can pass 1 after several loops.
                if (l != 0) continue;
                foreach (var c in ci2)
                    if (c.clip != null && c.weight > topWeight)
                    {
                        topWeight = c.weight; topClip = c.clip; topTime = st.normalizedTime;
                    }
            }

            // The first transform of each name under the root.
            var bones = root.GetComponentsInChildren<Transform>(true)
                .GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());

            // A copy of the Player prefab's model, placed under a holder far
            // below the world. Its scripts are removed and its Animator is
            // disabled, so only the sampled clip poses it.
            Dictionary<string, Transform> refbones = null;
            // refHolder stays null when no reference is built, and each bone line then omits the
            // comparison columns.
            GameObject refHolder = null;
            // A missing scene, prefab or Animator leaves refAnim null and skips the reference.
            GameObject playerPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            Animator refAnim = playerPrefab != null ? playerPrefab.GetComponentInChildren<Animator>(true) : null;
            // Without a layer-0 clip there is nothing to sample, so no copy is made.
            if (refAnim != null && topClip != null)
            {
                refHolder = new GameObject("fef_armdump_holder");
                // The holder stays inactive while the clone is made and stripped, so the clone's
                // scripts are not woken before they are removed.
                refHolder.SetActive(false);
                refHolder.transform.position = new Vector3(0f, -5000f, 0f);
                var refClone = UnityEngine.Object.Instantiate(refAnim.gameObject, refHolder.transform);
                // An identity local transform with unit scale makes the clone's frame match the
                // holder's.
                refClone.transform.localPosition = Vector3.zero;
                refClone.transform.localRotation = Quaternion.identity;
                refClone.transform.localScale = Vector3.one;
                // DestroyImmediate removes the scripts at once, before the holder is activated two
                // steps later.
                foreach (var mono in refClone.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mono != null) UnityEngine.Object.DestroyImmediate(mono);
                var animator = refClone.GetComponent<Animator>();
                // The Animator is disabled so it cannot overwrite the pose that SampleAnimation
                // sets.
                if (animator != null) animator.enabled = false;
                refHolder.SetActive(true);
                // The time is first folded into the clip's own range.
                // Looping clips wrap around, and all other clips are clamped.
                float refT = topClip.isLooping
                    ? (topTime - Mathf.Floor(topTime)) * topClip.length
                    : Mathf.Clamp01(topTime) * topClip.length;
                // For a 1.2 s clip with topTime 2.3, a looping clip is sampled at 0.3 × 1.2 = 0.36
                // s and a non-looping one at 1.2 s.
                topClip.SampleAnimation(refClone, refT);
                // The copy gets the same first-by-name map as the live rig, so the two rigs are
                // matched purely by bone name.
                refbones = refClone.GetComponentsInChildren<Transform>(true)
                    .GroupBy(x => x.name).ToDictionary(g => g.Key, g => g.First());
                sb.AppendLine("reference Player copy sampled " + topClip.name.Replace(' ', '_') +
                    " t " + refT.ToString("0.###", ci) + " (layer-0 top clip weight " +
                    topWeight.ToString("0.##", ci) + ")");
            }

            // V and Q print vectors and quaternions as space-separated fixed-decimal numbers.
            Func<Vector3, string> V = (v) => v.x.ToString("0.000", ci) + " " + v.y.ToString("0.000", ci) +
                " " + v.z.ToString("0.000", ci);
            Func<Quaternion, string> Q = (q) => q.x.ToString("0.0000", ci) + " " + q.y.ToString("0.0000", ci) +
                " " + q.z.ToString("0.0000", ci) + " " + q.w.ToString("0.0000", ci);
            // offs gathers short per-bone and per-mesh figures that are joined into the single res
            // line at the end.
            var offs = new System.Collections.Generic.List<string>();
            sb.AppendLine("# bone child | live localRot (xyzw) | live dir (root frame, x right y up z fwd)" +
                " | ref localRot | ref dir | dLocal deg | dDir deg");
            // Each pair is a parent name then a child name. A pair missing from the live rig
            // prints "missing" and is not compared.
            foreach (string[] pair in ArmDumpChain.Concat(ArmDumpFingerChain()))
            {
                Transform p, c;
                if (!bones.TryGetValue(pair[0], out p) || !bones.TryGetValue(pair[1], out c))
                {
                    sb.AppendLine(pair[0] + " missing"); continue;
                }
                // The parent-to-child direction is taken in the live root's frame and normalized,
                // so only its heading is compared.
                Vector3 dir = root.InverseTransformDirection(c.position - p.position).normalized;
                string line = pair[0] + " " + pair[1] + " | " + Q(p.localRotation) + " | " + V(dir);
                Transform pr, cr;
                // Reference columns are added only when both names also exist in the copy.
                if (refbones != null && refbones.TryGetValue(pair[0], out pr) && refbones.TryGetValue(pair[1], out cr))
                {
                    // The reference direction uses the clone, the holder's first child, as its
                    // frame, in the same way that root serves the live rig.
                    Vector3 refDir = refHolder.transform.GetChild(0).InverseTransformDirection(cr.position - pr.position).normalized;
                    // dL is the degree gap between local rotations. dD is the gap between
                    // root-frame directions, where 0 means the bone points the same way in both
                    // rigs.
                    float dL = Quaternion.Angle(p.localRotation, pr.localRotation);
                    float dD = Vector3.Angle(dir, refDir);
                    line += " | " + Q(pr.localRotation) + " | " + V(refDir) + " | " +
                        dL.ToString("0.0", ci) + " | " + dD.ToString("0.0", ci);
                    // Matching is by substring, so names such as LeftForeArm also reach the
                    // summary.
                    if (pair[0].Contains("Arm") || pair[0].Contains("Leg") || pair[0].Contains("Foot"))
                        offs.Add(pair[0] + " dLocal " + dL.ToString("0", ci) + " dDir " + dD.ToString("0", ci));
                }
                sb.AppendLine(line);
            }

            // The skinned mesh of the FEF_*Body part, or otherwise the largest
            // skinned mesh. BakeMesh gives the vertices as the renderer
            // currently poses them. The bone weights index into the
            // renderer's own bone list.
            var refSm = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .FirstOrDefault(r => r.transform.parent != null &&
                    r.transform.parent.name.StartsWith("FEF_") && r.transform.parent.name.EndsWith("Body") &&
                    r.sharedMesh != null);
            // When no FEF_*Body part is found, the renderer whose mesh has the most vertices is
            // used instead.
            if (refSm == null)
                refSm = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r.sharedMesh != null).OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            var sm = refSm;
            if (sm != null)
            {
                // The baked mesh is temporary and is destroyed at the end of this block.
                var baked = new Mesh();
                sm.BakeMesh(baked);
                Vector3[] verts = baked.vertices;
                // Bone weights come from the shared mesh. Each later use first checks that their
                // count equals the vertex count.
                BoneWeight[] wts = sm.sharedMesh.boneWeights;
                Transform[] mb = sm.bones;
                // The space of the baked vertices is picked by measurement.
                // The full transform and the unscaled transform of the
                // renderer are both tried. The one whose vertex mean lies
                // nearer the renderer's bounds centre is used.
                Matrix4x4 smLocal = sm.transform.localToWorldMatrix;
                // This matrix has the renderer's position and rotation but a scale of 1.
                Matrix4x4 smUnscaled = Matrix4x4.TRS(sm.transform.position, sm.transform.rotation, Vector3.one);
                Vector3 meanLocal = Vector3.zero, meanUnscaled = Vector3.zero;
                for (int i = 0; i < verts.Length; i++)
                {
                    meanLocal += smLocal.MultiplyPoint3x4(verts[i]);
                    meanUnscaled += smUnscaled.MultiplyPoint3x4(verts[i]);
                }
                // Max(1, ...) avoids a division by zero on an empty mesh.
                meanLocal /= Mathf.Max(1, verts.Length);
                meanUnscaled /= Mathf.Max(1, verts.Length);
                Vector3 boundsCenter = sm.bounds.center;
                // The flag is true when the full localToWorld mean is nearer the bounds centre.
                // smWorld then uses localToWorld, otherwise the unscaled matrix.
                bool meshIsUnscaled = (meanLocal - boundsCenter).sqrMagnitude < (meanUnscaled - boundsCenter).sqrMagnitude;
                Matrix4x4 smWorld = meshIsUnscaled ? smLocal : smUnscaled;
                // "centre miss" is the distance from the chosen mean to the bounds centre, a
                // measure of how well the chosen space fits.
                sb.AppendLine("mesh " + (sm.sharedMesh != null ? sm.sharedMesh.name : "-") +
                    " verts " + verts.Length + " weights " + wts.Length +
                    " renderer lossyScale " + V(sm.transform.lossyScale) +
                    " baked space " + (meshIsUnscaled ? "localToWorld" : "unscaled") +
                    " centre miss " + ((meshIsUnscaled ? meanLocal : meanUnscaled) - boundsCenter).magnitude.ToString("0.000", ci) + " m");
                // The hand and forearm joints relative to Spine2, given in
                // root frame centimetres.
                Transform sp2;
                // The whole block is skipped without Spine2. Dividing by the root's x scale gives
                // unscaled rig units, and the Max guards against a zero scale.
                if (bones.TryGetValue("Spine2", out sp2))
                    foreach (string bn in new[] { "LeftHand", "RightHand", "LeftForeArm", "RightForeArm" })
                    {
                        Transform t;
                        if (bones.TryGetValue(bn, out t))
                            sb.AppendLine("joint " + bn + " from Spine2 (root frame cm) " +
                                V(root.InverseTransformDirection(t.position - sp2.position) * 100f / Mathf.Max(0.0001f, root.lossyScale.x)));
                    }
                // Each entry pairs a bone with the next joint. The line between those two joints
                // is the bone axis.
                var chains = new[] {
                    new[]{"LeftArm","LeftForeArm"}, new[]{"LeftForeArm","LeftHand"},
                    new[]{"RightArm","RightForeArm"}, new[]{"RightForeArm","RightHand"}
                };
                // For each arm bone, take the centroid of the baked vertices
                // weighted over 0.5 to that bone.
                for (int c = 0; c < chains.Length; c++)
                {
                    // bi is an index into the renderer's bones array, the same index space used by
                    // boneIndex0 to boneIndex3.
                    int bi = Array.FindIndex(mb, x => x != null && x.name == chains[c][0]);
                    Transform pb, cb;
                    // The bone is skipped when it is not skinned in this renderer, a joint is
                    // missing, or the weight count does not match the vertices.
                    if (bi < 0 || !bones.TryGetValue(chains[c][0], out pb) || !bones.TryGetValue(chains[c][1], out cb) ||
                        wts.Length != verts.Length)
                    {
                        sb.AppendLine("mesh " + chains[c][0] + " -"); continue;
                    }
                    Vector3 sum = Vector3.zero; int n = 0;
                    for (int i = 0; i < verts.Length; i++)
                    {
                        var w = wts[i];
                        // A vertex has up to four influences. The weight for bi is read from
                        // whichever slot holds it, or 0 if none does.
                        float bw = (w.boneIndex0 == bi ? w.weight0 : w.boneIndex1 == bi ? w.weight1 :
                            w.boneIndex2 == bi ? w.weight2 : w.boneIndex3 == bi ? w.weight3 : 0f);
                        // A weight over 0.5 means this bone dominates the vertex. Only such
                        // vertices, moved into the chosen world space, enter the centroid.
                        if (bw > 0.5f) { sum += smWorld.MultiplyPoint3x4(verts[i]); n++; }
                    }
                    if (n == 0) { sb.AppendLine("mesh " + chains[c][0] + " no vertices over 0.5"); continue; }
                    Vector3 mc = sum / n;
                    // Measure how far along the bone's joint-to-joint line
                    // the centroid sits, how far off that line it is, and
                    // at what angle.
                    Vector3 axis = cb.position - pb.position;
                    // s is 0 at the parent joint and 1 at the child, clamped so the nearest point
                    // stays on the segment. A centroid projecting 12 cm along a 30 cm bone gives s
                    // 0.4.
                    float along = Mathf.Clamp01(Vector3.Dot(mc - pb.position, axis) / axis.sqrMagnitude);
                    Vector3 nearest = pb.position + along * axis;
                    // World metres are multiplied by 100. Unlike the Spine2 figures, this value is
                    // not divided by the root scale.
                    float offCm = (mc - nearest).magnitude * 100f;
                    // This is the angle at the parent joint between the bone axis and the
                    // direction to the centroid.
                    float ang = Vector3.Angle(mc - pb.position, axis);
                    sb.AppendLine("mesh " + chains[c][0] + " verts " + n + " centroid off the bone " +
                        offCm.ToString("0.0", ci) + " cm at s " + along.ToString("0.00", ci) +
                        ", angle off the bone " + ang.ToString("0.0", ci) + " deg, offset in root frame " +
                        V(root.InverseTransformDirection(mc - nearest) * 100f));
                    offs.Add("mesh " + chains[c][0] + " off " + offCm.ToString("0.0", ci) +
                        "cm " + ang.ToString("0", ci) + "deg");
                }
                // Where each hand's geometry is, from Hips, in centimetres.
                Transform hp;
                // A missing Hips leaves hp null, and the hand-from-Hips figure is then a zero
                // vector.
                bones.TryGetValue("Hips", out hp);
                foreach (string side in new[] { "Left", "Right" })
                {
                    Transform upperT, foreT, handT;
                    if (!bones.TryGetValue(side + "Arm", out upperT) || !bones.TryGetValue(side + "ForeArm", out foreT) ||
                        !bones.TryGetValue(side + "Hand", out handT))
                        continue;
                    // These directions are in world space, unlike the root-frame figures
                    // elsewhere.
                    Vector3 upper = (foreT.position - upperT.position).normalized;
                    Vector3 fore = (handT.position - foreT.position).normalized;
                    sb.AppendLine("world " + side + " upperarm dir " + V(upper) + " forearm dir " + V(fore) + " (world, y up)");
                    var helv = new System.Collections.Generic.HashSet<int>();
                    // Every renderer bone whose name starts with LeftHand or RightHand counts, not
                    // only the hand bone itself.
                    for (int i = 0; i < mb.Length; i++)
                        if (mb[i] != null && mb[i].name.StartsWith(side + "Hand", StringComparison.Ordinal))
                            helv.Add(i);
                    Vector3 hsumW = Vector3.zero;
                    int hnW = 0;
                    if (wts.Length == verts.Length)
                        for (int i = 0; i < verts.Length; i++)
                        {
                            var w = wts[i];
                            // Weights of all hand bones on a vertex are summed, so 0.3 plus 0.3 on
                            // two hand bones gives 0.6 and the vertex counts.
                            float bw = (helv.Contains(w.boneIndex0) ? w.weight0 : 0f) +
                                (helv.Contains(w.boneIndex1) ? w.weight1 : 0f) +
                                (helv.Contains(w.boneIndex2) ? w.weight2 : 0f) +
                                (helv.Contains(w.boneIndex3) ? w.weight3 : 0f);
                            if (bw > 0.5f) { hsumW += smWorld.MultiplyPoint3x4(verts[i]); hnW++; }
                        }
                    // With mismatched weight counts or no dominated vertices, the side logs "no
                    // vertices" and adds nothing to the summary.
                    if (hnW == 0) { sb.AppendLine("handmesh " + side + " no vertices"); continue; }
                    Vector3 hm = hsumW / hnW;
                    // This is the unit direction from the wrist joint to the hand-mesh centroid.
                    Vector3 toHeart = (hm - handT.position).normalized;
                    // bend0 is 0 when the hand geometry lies straight along the forearm.
                    float bend0 = Vector3.Angle(fore, toHeart);
                    // The offset from Hips is taken in the root frame, in centimetres, and divided
                    // by the root's x scale like the Spine2 figures.
                    Vector3 rel = hp != null ? root.InverseTransformDirection(hm - hp.position) * 100f / Mathf.Max(0.0001f, root.lossyScale.x) : Vector3.zero;
                    sb.AppendLine("handmesh " + side + " verts " + hnW + " wrist->hand-mesh dir " + V(toHeart) +
                        " bend off the forearm " + bend0.ToString("0.0", ci) + " deg," +
                        " hand mesh from Hips (root frame cm) " + V(rel));
                    // rel.z is the forward part of that offset in the root frame.
                    offs.Add(side + " wrist bend " + bend0.ToString("0", ci) + "deg hand fwd " + rel.z.ToString("0", ci) + "cm");
                }
                // The baked mesh belongs to no object, so it is destroyed here explicitly.
                UnityEngine.Object.Destroy(baked);
            }
            // The reference copy is removed only after every comparison has read its bones.
            if (refHolder != null) UnityEngine.Object.Destroy(refHolder);
            // The file name comes from the tag, so running again with the same tag replaces the
            // earlier file.
            string outPath = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-armdump-" + tag + ".txt");
            File.WriteAllText(outPath, sb.ToString());
            // The success entry gives the path, the top clip and the offs figures joined with
            // semicolons.
            res.Add("ok armdump " + tag + " -> " + outPath + " top clip " +
                (topClip != null ? topClip.name : "-") + " | " + string.Join("; ", offs.ToArray()));
        }
    }
}
