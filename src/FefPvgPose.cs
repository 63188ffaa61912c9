/*
 * Writes two debug dumps of the creature in FefDevLoop.LastSpawn into FefDevLoop.PhotoDir. One is
 * a JSON snapshot of its skinned bones, renderers and layer-0 Animator state. The other is a PNG
 * of the first main texture on its non-particle renderers. Both commands are coroutines that clean
 * the tag the same way and add one "ok" or "FAIL" line to the caller's result list. Each finishes
 * on its first step without yielding a value. The JSON is built by string concatenation through
 * the small formatting helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Structure-based drive-side evidence.  Dumps the LIVE spawned creature's bind/pose layout so one subject's drive retargeting
    /// can be compared head-on against another's instead of worked off screenshots:
    ///   pvgpose &lt;tag&gt; -> poseinfo_creature_&lt;tag&gt;.json  (every bone of every SkinnedMeshRenderer plus its ancestors up to the creature root -
    ///                                          each one's parent, position and rotation relative to the root, and its
    ///                                          local position, rotation and scale)
    ///                                          PLUS every SkinnedMeshRenderer's
    ///                                          shared mesh + ordered list of its bone names + local/world bounds.
    ///                                          Also captures the Animator's current clip on layer 0 (normalised time) + every
    ///                                          controller parameter value, so two subjects can be compared frame-by-frame
    ///                                          as well as statically.
    /// Spawn locally, `fdef lastspawn` to select it, then this.
    /// </summary>
    public static class FefPvgPose
    {
        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the locale. At most five
        /// decimals are written and trailing zeros are dropped, so 1.5f gives "1.5" and 2f gives
        /// "2".
        /// </summary>
        private static string N(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
        /// <summary>
        /// Turns null into an empty string, backslashes into slashes and double quotes into single
        /// quotes before wrapping the text in quotes, so a"b\c becomes "a'b/c".
        /// </summary>
        private static string Q(string s) => "\"" + (s ?? "").Replace("\\", "/").Replace("\"", "'") + "\"";
        private static string V(Vector3 v) => "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]";
        /// <summary>
        /// Quaternions are written as x,y,z,w, matching Unity's field order rather than w-first.
        /// </summary>
        private static string R(Quaternion q) => "[" + N(q.x) + "," + N(q.y) + "," + N(q.z) + "," + N(q.w) + "]";

        // `pvgpose <tag>`
        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            // Keeps only the letters and digits of the second argument, so "run-2" becomes "run2".
            // If nothing survives, "main" is used; the tag goes straight into the output file
            // name.
            string tag = a.Length > 1 ? new string(a[1].Where(char.IsLetterOrDigit).ToArray()) : "main";
            if (tag.Length == 0) tag = "main";
            var creature = FefDevLoop.LastSpawn;
            if (creature == null) { res.Add("FAIL pvgpose: spawn a creature first"); yield break; }

            var root = creature.transform;
            // Removes the root's rotation from each bone's world rotation. "pos" uses
            // InverseTransformPoint, which also removes root scale, so positions are in root-local
            // units while "rot" is only rotation-relative.
            var invRot = Quaternion.Inverse(root.rotation);
            var bonesJson = new List<string>();
            // Shared across all renderers, so a bone used by several renderers is written once, in
            // the order it is first met.
            var seen = new HashSet<Transform>();
            var renderersJson = new List<string>();
            foreach (var smr in creature.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var order = new List<Transform>();
                // Null bone slots are skipped here. A rootBone that is already in the list is
                // added again, but "seen" drops the duplicate when writing.
                if (smr.bones != null) order.AddRange(smr.bones.Where(b => b != null));
                if (smr.rootBone != null) order.Add(smr.rootBone);
                // Iterates over a snapshot because the loop appends ancestors to "order". The walk
                // stops once it passes the root, so the root itself is included. A bone outside
                // the root's hierarchy would pull in ancestors up to the scene top.
                foreach (var b in order.ToArray())
                {
                    for (Transform anc = b.parent; anc != null && anc != root.parent; anc = anc.parent)
                        if (!order.Contains(anc)) order.Add(anc); // make sure parents are also reported so the chain is contiguous
                }
                foreach (var t in order)
                {
                    if (!seen.Add(t)) continue;
                    // The root and top-level transforms get an empty parent name, so the root
                    // reads as the chain's start.
                    bonesJson.Add("{\"name\":" + Q(t.name) + ",\"parent\":" + Q(t.parent != null && t != root ? t.parent.name : "")
                        + ",\"pos\":" + V(root.InverseTransformPoint(t.position))
                        + ",\"rot\":" + R(invRot * t.rotation)
                        + ",\"lpos\":" + V(t.localPosition)
                        + ",\"lrot\":" + R(t.localRotation)
                        + ",\"lscale\":" + V(t.localScale) + "}");
                }
                var mesh = smr.sharedMesh;
                var skin = new List<string>();
                // The name list is cut at the shorter of bones and bindposes, so index i lines up
                // with bindpose i. Null bone slots become "" to keep that alignment.
                if (mesh != null && smr.bones != null)
                    for (int i = 0; i < smr.bones.Length && i < mesh.bindposes.Length; i++)
                        skin.Add(Q(smr.bones[i] != null ? smr.bones[i].name : ""));
                // The world bounds centre is converted into root space below, but its size stays
                // in world units.
                var wb = smr.bounds;
                var lb = smr.localBounds;
                renderersJson.Add("{\"name\":" + Q(smr.name) + ",\"mesh\":" + Q(mesh != null ? mesh.name : "")
                    + ",\"boneNames\":[" + string.Join(",", skin.ToArray()) + "]"
                    + ",\"worldBoundsCenter\":" + V(root.InverseTransformPoint(wb.center))
                    + ",\"worldBoundsSize\":" + V(wb.size)
                    + ",\"localBoundsCenter\":" + V(lb.center)
                    + ",\"localBoundsSize\":" + V(lb.size)
                    + ",\"updateWhenOffscreen\":" + (smr.updateWhenOffscreen ? "true" : "false") + "}");
            }

            // Takes the first Animator in the hierarchy, inactive ones included. A normalised time
            // of -1 marks that no animator state was read.
            var anim = creature.GetComponentInChildren<Animator>(true);
            string clip = "", stateHash = "", animParams = "";
            float normT = -1f, aspeed = 0f;
            bool applyRM = false;
            string avatarName = "";
            if (anim != null)
            {
                aspeed = anim.speed;
                applyRM = anim.applyRootMotion;
                // Gives "none" when the Animator has no avatar. With no Animator at all, the name
                // stays empty.
                avatarName = anim.avatar != null ? anim.avatar.name + (anim.avatar.isHuman ? " (human)" : " (generic)") : "none";
                // If reading layer 0 throws, fields already assigned keep their values and the
                // rest keep their defaults. An empty animParams then leaves those keys out of the
                // JSON.
                try
                {
                    var ci = anim.GetCurrentAnimatorClipInfo(0);
                    clip = ci.Length > 0 ? ci[0].clip.name : "(no clip info)";
                    var si = anim.GetCurrentAnimatorStateInfo(0);
                    normT = si.normalizedTime;
                    stateHash = si.shortNameHash.ToString();
                    // Parameters are written by type: floats through N, ints as integers, bools as
                    // 1 or 0. Triggers and any other type are written as 0.
                    animParams = "\"inTransition\":" + (anim.IsInTransition(0) ? "true" : "false")
                        + ",\"transitionT\":" + N(anim.GetAnimatorTransitionInfo(0).normalizedTime)
                        + ",\"nextHash\":\"" + anim.GetNextAnimatorStateInfo(0).shortNameHash.ToString() + "\""
                        + ",\"nextT\":" + N(anim.GetNextAnimatorStateInfo(0).normalizedTime)
                        + ",\"fullPathHash\":\"" + si.fullPathHash.ToString() + "\""
                        + ",\"stateLength\":" + N(si.length)
                        + ",\"clips\":[" + string.Join(",", ci.Select(c => "{\"clip\":\"" + c.clip.name + "\",\"w\":" + N(c.weight) + "}").ToArray()) + "]"
                        + ",\"params\":{" + string.Join(",", anim.parameters.Select(pp =>
                            "\"" + pp.name + "\":" + (pp.type == AnimatorControllerParameterType.Float ? N(anim.GetFloat(pp.name))
                             : pp.type == AnimatorControllerParameterType.Int ? anim.GetInteger(pp.name).ToString()
                             : pp.type == AnimatorControllerParameterType.Bool ? (anim.GetBool(pp.name) ? "1" : "0") : "0")).ToArray()) + "}";
                }
                catch { }
            }

            // Root scale, position and rotation are world values, unlike the root-relative bone
            // data, so two dumps can be aligned.
            var json = "{\"tag\":" + Q(tag) + ",\"creature\":" + Q(creature.name)
                + ",\"scale\":" + V(root.lossyScale)
                + ",\"rootPos\":" + V(root.position) + ",\"rootRot\":" + R(root.rotation)
                + ",\"animator\":{\"clip\":" + Q(clip) + ",\"stateHash\":" + Q(stateHash) + ",\"normalizedTime\":" + N(normT)
                + ",\"speed\":" + N(aspeed) + ",\"applyRootMotion\":" + (applyRM ? "true" : "false") + ",\"avatar\":" + Q(avatarName) + (animParams.Length > 0 ? "," + animParams : "") + "}"
                + ",\"renderers\":[" + string.Join(",", renderersJson.ToArray()) + "]"
                + ",\"bones\":[" + string.Join(",", bonesJson.ToArray()) + "]}";
            // The file name depends only on the tag, so repeating a tag overwrites the earlier
            // dump.
            Directory.CreateDirectory(FefDevLoop.PhotoDir);
            var p2 = "poseinfo_creature_" + tag + ".json";
            File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, p2), json, new UTF8Encoding(false));
            res.Add("ok pvgpose " + tag + " -> " + p2 + " (" + bonesJson.Count + " bones, clip " + clip + " t=" + N(normT) + ")");
        yield break;
        }

        // `pvgtex <tag>` - save the live creature's first _MainTex texture (skipping particle renderers) as a PNG.
        public static IEnumerator TexCmd(string[] a, Player p, List<string> res)
        {
            string tag = a.Length > 1 ? new string(a[1].Where(char.IsLetterOrDigit).ToArray()) : "main";
            if (tag.Length == 0) tag = "main";
            var creature = FefDevLoop.LastSpawn;
            if (creature == null) { res.Add("FAIL pvgtex: spawn a creature first"); yield break; }
            Texture tex = null;
            // Walks renderers in hierarchy order. The first material with a non-null _MainTex
            // wins, and the inner break plus the check below leave both loops.
            foreach (var rd in creature.GetComponentsInChildren<Renderer>(true))
            {
                if (rd is ParticleSystemRenderer) continue;
                foreach (var m in rd.sharedMaterials)
                {
                    if (m != null && m.HasProperty("_MainTex") && m.GetTexture("_MainTex") != null) { tex = m.GetTexture("_MainTex"); break; }
                }
                if (tex != null) break;
            }
            if (tex == null) { res.Add("FAIL pvgtex: no _MainTex"); yield break; }
            // Blitting into a temporary ARGB32 sRGB render texture lets the pixels be read back
            // through ReadPixels. This works even when the source texture cannot be read on the
            // CPU.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(tex, rt);
            // ReadPixels copies from RenderTexture.active, so the target must be active first. The
            // previous target is restored afterwards so later rendering is unaffected.
            RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Directory.CreateDirectory(FefDevLoop.PhotoDir);
            var pth = "texdump_creature_" + tag + ".png";
            File.WriteAllBytes(Path.Combine(FefDevLoop.PhotoDir, pth), copy.EncodeToPNG());
            // The readback copy is only needed for encoding and is destroyed once the PNG bytes
            // are written.
            UnityEngine.Object.Destroy(copy);
            string fmt = "?";
            // If graphicsFormat cannot be read the format stays "?". A mip count of 0 means the
            // texture is not a Texture2D.
            try { fmt = tex.graphicsFormat.ToString(); } catch { }
            res.Add("ok pvgtex " + tag + " -> " + pth + " (" + tex.name + " " + tex.width + "x" + tex.height + " " + fmt + " mips " + ((tex as Texture2D)?.mipmapCount ?? 0) + ")");
            yield break;
        }
    }
}
