/*
 * Runs a developer "clip" command on the last spawned object, measures where a bone subtree sits
 * on the posed mesh, and writes a rig dump of a prefab to text files. ClipCmd is an iterator that
 * reads its arguments, reports each outcome as one line in the result list, and can yield a frame
 * before reading animator state back. In play mode it stores the chosen state in s_playState.
 * Write builds skeleton.txt, one mesh_N.txt for each readable skinned mesh, and clips.txt. It
 * resets every transform to the pose captured at call time before each clip sample and once more
 * at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Subcommands are checked in this order: off, play, probe, tick, usage, then a clip name
        /// part. "clip play" without a name falls through and treats "play" as the name to search
        /// for.
        /// </summary>
        private static System.Collections.IEnumerator ClipCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            if (go == null)
            {
                res.Add("FAIL clip: nothing spawned");
                yield break;
            }
            var anim = go.GetComponentInChildren<Animator>(true);
            if (anim == null || anim.runtimeAnimatorController == null)
            {
                res.Add("FAIL clip: no animator");
                yield break;
            }
            // The animator is enabled but its speed is set to zero, which freezes the pose it
            // currently has.
            if (a.Length > 1 && a[1].Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                anim.enabled = true;
                anim.speed = 0f;
                res.Add("ok clip off");
                yield break;
            }
            // Play the named clip through the state that uses it.
            if (a.Length > 2 && a[1].Equals("play", StringComparison.OrdinalIgnoreCase))
            {
                // The first clip, in controller order, whose name contains a[2] in any case wins,
                // so a short part can match an unintended clip.
                var pc = anim.runtimeAnimatorController.animationClips
                    .FirstOrDefault(c => c != null && c.name.IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0);
                if (pc == null)
                {
                    res.Add("FAIL clip play: none matches " + a[2]);
                    yield break;
                }
                anim.enabled = true;
                anim.speed = 1f;
                // Root motion is turned off so the played clip cannot move the spawned object.
                anim.applyRootMotion = false;
                DisableGameDrivers(go, res);
                string st;
                float fsp;
                // The probe flag is set only when the fourth argument is exactly "probe", with
                // case counted.
                if (!ResolveClipState(anim, pc, a.Length > 3 && a[3] == "probe", res, out st, out fsp))
                {
                    res.Add("FAIL clip play: no state plays clip " + pc.name);
                    yield break;
                }
                // A negative fsp drops the speed suffix. With state "Locomotion" and fsp 2.46 this
                // stores "Locomotion@forward_speed=2.5", because "0.#" keeps one decimal.
                s_playState = st + (fsp >= 0f ? "@forward_speed=" + fsp.ToString("0.#", ci) : "");
                // Waits one frame so the animator has run with the new state before
                // GetCurrentAnimatorStateInfo is read.
                yield return null;
                // The last part checks whether a state named exactly after the clip exists, for
                // comparison with the resolved state.
                res.Add("ok clip play " + pc.name + " in state '" + st + "'"
                    + (fsp >= 0f ? " (Locomotion, forward_speed " + fsp.ToString("0.#", ci) + ")" : "")
                    + " hash " + anim.GetCurrentAnimatorStateInfo(0).shortNameHash
                    + " (the old ask: state '" + pc.name + "' hasState "
                    + anim.HasState(0, Animator.StringToHash(pc.name)) + ")");
                yield break;
            }
            // Which state plays this clip.
            if (a.Length > 2 && a[1].Equals("probe", StringComparison.OrdinalIgnoreCase))
            {
                var pc = anim.runtimeAnimatorController.animationClips
                    .FirstOrDefault(c => c != null && c.name.IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0);
                if (pc == null)
                {
                    res.Add("FAIL clip probe: none matches " + a[2]);
                    yield break;
                }
                res.Add("probe clip " + pc.name + " length " + pc.length.ToString("0.###", ci) + " loop " + pc.isLooping);
                anim.enabled = true;
                DisableGameDrivers(go, res);
                string st;
                float fsp;
                // Probing forces the probe flag on, and unlike play it leaves speed and root
                // motion as they are.
                var hit = ResolveClipState(anim, pc, true, res, out st, out fsp);
                res.Add(hit
                    ? "probe result: clip " + pc.name + " is played by state '" + st + "'" + (fsp >= 0f ? " at forward_speed " + fsp : "")
                    : "probe result: NO state plays clip " + pc.name);
                yield break;
            }
            if (a.Length > 1 && a[1].Equals("tick", StringComparison.OrdinalIgnoreCase))
            {
                res.Add(TickLine(anim));
                yield break;
            }
            // A bare "clip" lists the distinct clip names of the controller.
            if (a.Length < 2)
            {
                res.Add("FAIL clip <name part> [t 0..1] | clip off; clips: " + string.Join(", ", anim.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().ToArray()));
                yield break;
            }
            var clip = anim.runtimeAnimatorController.animationClips
                .FirstOrDefault(c => c != null && c.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0);
            if (clip == null)
            {
                res.Add("FAIL clip: none matches " + a[1] + "; clips: " + string.Join(", ", anim.runtimeAnimatorController.animationClips.Select(c => c.name).Distinct().ToArray()));
                yield break;
            }
            // A missing t samples the clip midpoint. An unparsable t leaves TryParse's zero, so
            // "clip walk x" samples the first frame and not the midpoint.
            var t = 0.5f;
            if (a.Length > 2)
            {
                float.TryParse(a[2], NumberStyles.Float, ci, out t);
            }

            // The animator is disabled so its next update does not overwrite the sampled pose.
            anim.enabled = false;
            // t is clamped to 0..1 and scaled by clip length: t 0.25 on a 1.2 s clip samples 0.3
            // s. The report shows the unclamped t.
            clip.SampleAnimation(anim.gameObject, Mathf.Clamp01(t) * clip.length);
            yield return null;
            res.Add("ok clip " + clip.name + " t=" + t.ToString("0.###", ci) + " of " + clip.length.ToString("0.##", ci) + " s");
        }

        // Mean world position of the posed mesh vertices whose strongest weight lies on the bone or one beneath it.
        private static bool PosedBoneCentre(SkinnedMeshRenderer smr, Transform bone, out Vector3 centre, out int count)
        {
            centre = Vector3.zero;
            count = 0;
            // A missing renderer, mesh, bone or bone array yields false with a zero centre and
            // zero count.
            if (smr == null || smr.sharedMesh == null || bone == null || smr.bones == null)
            {
                return false;
            }
            BoneWeight[] ws;
            try
            {
                ws = smr.sharedMesh.boneWeights;
            }
            catch
            {
                return false;
            }
            // Weights must line up one to one with vertices, otherwise the index pairing below
            // would be meaningless.
            if (ws == null || ws.Length != smr.sharedMesh.vertexCount)
            {
                return false;
            }
            var bones = smr.bones;
            // Which bone indices belong to the wanted bone or its children.
            var ok = new bool[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                // IsChildOf matches descendants at any depth, so the whole subtree under the bone
                // counts.
                ok[i] = (bones[i] != null) && (bones[i] == bone || bones[i].IsChildOf(bone));
            }
            // The renderer setting is saved and restored after baking, so the caller's value is
            // left as it was.
            var before = smr.updateWhenOffscreen;
            smr.updateWhenOffscreen = true;
            var baked = new Mesh();
            smr.BakeMesh(baked, true);
            var posed = new List<Vector3>();
            baked.GetVertices(posed);
            var acc = Vector3.zero;
            // The strongest of the four influences wins, and ties keep the earlier slot because of
            // the strict comparison. Weights 0.4, 0.4, 0.2 pick boneIndex0.
            for (var i = 0; i < posed.Count && i < ws.Length; i++)
            {
                var w = ws[i];
                var bi = w.boneIndex0;
                var bw = w.weight0;
                if (w.weight1 > bw) { bi = w.boneIndex1; bw = w.weight1; }
                if (w.weight2 > bw) { bi = w.boneIndex2; bw = w.weight2; }
                if (w.weight3 > bw) { bi = w.boneIndex3; bw = w.weight3; }
                // Vertices with no weight, or whose dominant index falls outside the renderer's
                // bone array, are skipped.
                if (bw <= 0f || bi < 0 || bi >= ok.Length || !ok[bi])
                {
                    continue;
                }
                acc += smr.transform.TransformPoint(posed[i]);
                count++;
            }
            // The temporary baked mesh is destroyed so each call does not leave a mesh object
            // behind.
            UnityEngine.Object.Destroy(baked);
            smr.updateWhenOffscreen = before;
            // When no vertex is dominated by the subtree, the result is false even though baking
            // succeeded.
            if (count == 0)
            {
                return false;
            }
            centre = acc / count;
            return true;
        }

        // Writes the rig dump: skinned meshes in bind pose, bones and transforms in animator space, and sampled clip poses;
        // the rest state is restored before every sample. Names are written %-escaped (they may carry spaces).
        private static string Write(GameObject pf, Transform root, Animator anim, RuntimeAnimatorController rc,
            string dir, int frames, CultureInfo ci)
        {
            // Emits the 16 entries row by row, separated by single spaces, with no leading space.
            string M(Matrix4x4 m)
            {
                var sb = new System.Text.StringBuilder();
                for (var i = 0; i < 4; i++)
                {
                    for (var j = 0; j < 4; j++)
                    {
                        if (i + j > 0)
                        {
                            sb.Append(' ');
                        }
                        sb.Append(m[i, j].ToString("0.######", ci));
                    }
                }
                return sb.ToString();
            }
            string F(float v) => v.ToString("0.######", ci);
            // "%" is escaped first so that the "%20" produced for spaces is not escaped again. "a%
            // b" becomes "a%25%20b".
            string N(string n) => n.Replace("%", "%25").Replace(" ", "%20");

            Directory.CreateDirectory(dir);
            // World-to-root matrix. Every matrix written later is premultiplied by it, which is
            // what "animator space" means in the files.
            var toMesh = root.worldToLocalMatrix;
            // Renderers without a mesh are dropped. If none remain, the function returns FAIL
            // after creating the directory but before writing any file.
            var smrs = root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null).ToArray();
            if (smrs.Length == 0)
            {
                return "FAIL " + pf.name + " has no skinned mesh";
            }
            var transforms = root.GetComponentsInChildren<Transform>(true);

            var sk = new System.Text.StringBuilder();
            sk.Append("# fef-rig-creature/1 rigdump ").Append(pf.name).Append(' ')
              .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", ci)).Append(" game ")
              .Append(Version.GetVersionString(false)).Append('\n');
            sk.Append("# matrices row-major in animator space (metres, y up, facing +z); bone = inverse bindpose taken to animator space\n");
            sk.Append("prefab ").Append(pf.name).Append(" animator ").Append(root.name)
              .Append(" controller ").Append(rc != null ? rc.name : "-")
              .Append(" avatar ").Append(anim != null && anim.avatar != null ? anim.avatar.name + (anim.avatar.isHuman ? " human" : " generic") : "-").Append('\n');

            var meshesWritten = 0;
            var notes = new List<string>();
            for (var s = 0; s < smrs.Length; s++)
            {
                var smr = smrs[s];
                var mesh = smr.sharedMesh;
                var bones = smr.bones;
                var binds = mesh.bindposes;
                // Maps this renderer's local space into root space, and is used for bind poses and
                // for vertices alike.
                var smrToMesh = toMesh * smr.transform.localToWorldMatrix;
                sk.Append("smr ").Append(s).Append(' ').Append(smr.name)
                  .Append(" bones ").Append(bones.Length)
                  .Append(" root ").Append(smr.rootBone != null ? N(smr.rootBone.name) : "-")
                  .Append(" verts ").Append(mesh.vertexCount)
                  .Append(" readable ").Append(mesh.isReadable).Append('\n');
                sk.Append("tomesh ").Append(M(smrToMesh)).Append('\n');
                // Each bone line gives index, escaped name, escaped parent, and inverse bind pose
                // in root space. A bone index with no bind pose gets "-".
                for (var b = 0; b < bones.Length; b++)
                {
                    var t = bones[b];
                    sk.Append("bone ").Append(b).Append(' ').Append(t != null ? N(t.name) : "-")
                      .Append(' ').Append(t != null && t.parent != null ? N(t.parent.name) : "-")
                      .Append(' ').Append(b < binds.Length ? M(smrToMesh * binds[b].inverse) : "-").Append('\n');
                }
                // An unreadable mesh still has its skeleton lines, but no mesh file is written for
                // it and a note is added to the summary.
                if (!mesh.isReadable)
                {
                    notes.Add(smr.name + " not readable");
                    continue;
                }
                var vs = mesh.vertices;
                var ns = mesh.normals;
                var uvs = mesh.uv;
                var bw = mesh.boneWeights;
                var sb = new System.Text.StringBuilder(vs.Length * 100);
                sb.Append("# v = x y z nx ny nz u v b0 w0 b1 w1 b2 w2 b3 w3 (animator space, bind pose); f = submesh a b c\n");
                sb.Append("mesh ").Append(mesh.name).Append(" verts ").Append(vs.Length)
                  .Append(" tris ").Append(mesh.triangles.Length / 3).Append('\n');
                for (var v = 0; v < vs.Length; v++)
                {
                    var p = smrToMesh.MultiplyPoint3x4(vs[v]);
                    // Normals are used only when their count matches the vertices, and are
                    // renormalised after transforming. Otherwise +y is written.
                    var n = ns.Length == vs.Length ? ((Vector3)smrToMesh.MultiplyVector(ns[v])).normalized : Vector3.up;
                    // Vertices beyond the weight array get default weights, that is index 0 with
                    // weight 0 in all four slots.
                    var w = v < bw.Length ? bw[v] : default;
                    var uv = uvs.Length == vs.Length ? uvs[v] : Vector2.zero;
                    sb.Append("v ").Append(F(p.x)).Append(' ').Append(F(p.y)).Append(' ').Append(F(p.z)).Append(' ')
                      .Append(F(n.x)).Append(' ').Append(F(n.y)).Append(' ').Append(F(n.z)).Append(' ')
                      .Append(F(uv.x)).Append(' ').Append(F(uv.y)).Append(' ')
                      .Append(w.boneIndex0).Append(' ').Append(F(w.weight0)).Append(' ')
                      .Append(w.boneIndex1).Append(' ').Append(F(w.weight1)).Append(' ')
                      .Append(w.boneIndex2).Append(' ').Append(F(w.weight2)).Append(' ')
                      .Append(w.boneIndex3).Append(' ').Append(F(w.weight3)).Append('\n');
                }
                // Face indices refer to the v lines of this same file, with the submesh number
                // kept on each face.
                for (var sub = 0; sub < mesh.subMeshCount; sub++)
                {
                    var tri = mesh.GetTriangles(sub);
                    for (var i = 0; i + 2 < tri.Length; i += 3)
                    {
                        sb.Append("f ").Append(sub).Append(' ').Append(tri[i]).Append(' ').Append(tri[i + 1]).Append(' ').Append(tri[i + 2]).Append('\n');
                    }
                }
                // The file number is the renderer's index, so an unreadable renderer leaves a gap,
                // for example mesh_0 and mesh_2 only.
                File.WriteAllText(Path.Combine(dir, "mesh_" + s + ".txt"), sb.ToString());
                meshesWritten++;
            }

            // Every transform, with its parent.
            foreach (var t in transforms)
            {
                // Both the root and any parentless transform are written with parent "-".
                sk.Append("xf ").Append(N(t.name)).Append(' ').Append(t == root || t.parent == null ? "-" : N(t.parent.name))
                  .Append(' ').Append(M(toMesh * t.localToWorldMatrix)).Append('\n');
            }
            File.WriteAllText(Path.Combine(dir, "skeleton.txt"), sk.ToString());

            // Clips: the rest state is restored before every frame; clips sharing a name are written once.
            var rest = transforms.Select(t => new KeyValuePair<Vector3, Quaternion>(t.localPosition, t.localRotation)).ToArray();
            var scales = transforms.Select(t => t.localScale).ToArray();
            var cs = new System.Text.StringBuilder();
            cs.Append("# clip name length loop; f clip t; p name matrix (animator space)\n");
            // Clips that share a name are reduced to the first one the controller lists.
            var clips = rc != null ? rc.animationClips.Where(c => c != null).GroupBy(c => c.name).Select(g => g.First()).ToArray() : new AnimationClip[0];
            // Only transforms used as bones by some dumped renderer get p lines in the sampled
            // frames.
            var watch = new HashSet<Transform>(smrs.SelectMany(r => r.bones).Where(b => b != null));
            foreach (var clip in clips)
            {
                // Clip names have spaces turned into underscores rather than %-escaped like bone
                // names.
                cs.Append("clip ").Append(clip.name.Replace(' ', '_')).Append(' ').Append(F(clip.length)).Append(' ').Append(clip.isLooping).Append('\n');
                // Samples are spaced evenly and the end time is excluded. With frames 4 and a 2 s
                // clip the times are 0, 0.5, 1 and 1.5. With frames 0 each clip gets only its
                // header line.
                for (var fi = 0; fi < frames; fi++)
                {
                    // Resetting before each sample keeps channels that a clip does not key from
                    // carrying over values from the previous sample or clip.
                    for (var t = 0; t < transforms.Length; t++)
                    {
                        transforms[t].localPosition = rest[t].Key;
                        transforms[t].localRotation = rest[t].Value;
                        transforms[t].localScale = scales[t];
                    }
                    var time = clip.length * fi / frames;
                    clip.SampleAnimation(root.gameObject, time);
                    cs.Append("f ").Append(clip.name.Replace(' ', '_')).Append(' ').Append(F(time)).Append('\n');
                    foreach (var t in transforms)
                    {
                        if (!watch.Contains(t))
                        {
                            continue;
                        }
                        cs.Append("p ").Append(N(t.name)).Append(' ').Append(M(toMesh * t.localToWorldMatrix)).Append('\n');
                    }
                }
            }
            // After the last sample, the transforms are put back to the captured pose so the
            // object is left as it was found.
            for (var t = 0; t < transforms.Length; t++)
            {
                transforms[t].localPosition = rest[t].Key;
                transforms[t].localRotation = rest[t].Value;
                transforms[t].localScale = scales[t];
            }
            File.WriteAllText(Path.Combine(dir, "clips.txt"), cs.ToString());

            // The summary counts all renderers with meshes, how many mesh files were written, and
            // any notes about unreadable meshes.
            return "ok rigdump " + pf.name + ": " + smrs.Length + " skinned mesh(es), " + meshesWritten + " written" +
                (notes.Count > 0 ? " (" + string.Join("; ", notes.ToArray()) + ")" : "") + ", " +
                transforms.Length + " transforms, " + clips.Length + " clips x " + frames + " frames -> " + dir;
        }
    }
}
