/*
 * Dumps the look of the last spawned creature, FefDevLoop.LastSpawn, to a JSON file as a studio
 * command. Cmd walks every non-particle renderer, including inactive ones, recording mesh data,
 * bounds and shadow settings, and passes each shared material to MatJson. MatJson lists the
 * shader's float, range, colour and texture properties and hands textures to TexJson. TexJson asks
 * AvgTex for an average colour read back from the GPU. The current animator clip and the
 * root-relative positions of bones with body-part names are added before the file is written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // ===== MatInfo — dump a spawned creature's look ========================
    // The last spawn's meshes, materials (shader + keywords + every float,
    // colour and texture property; textures with name, resolution, format,
    // and a 16x16 averaged tint), plus its current animator clip and the
    // positions of a few named bones relative to its root.
    public static class FefPvgMaterial
    {
        /// <summary>
        /// Same formatting as the lighting dump: invariant-culture numbers with up to five
        /// decimals, quoted strings with backslashes and double quotes replaced, and colours and
        /// vectors as JSON arrays.
        /// </summary>
        static string N(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
        static string Q(string s) => "\"" + (s ?? "").Replace("\\", "/").Replace("\"", "'") + "\"";
        static string C(Color c) => "[" + N(c.r) + "," + N(c.g) + "," + N(c.b) + "," + N(c.a) + "]";
        static string V(Vector3 v) => "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]";

        // average colour of a texture's GPU pixels (rendered into a 16x16 RT and read back)
        static string AvgTex(Texture t)
        {
            if (t == null) return "null";
            try
            {
                const int D = 16;
                // Blitting into a 16x16 temporary render texture downsamples on the GPU, so
                // textures that are not CPU-readable can still be sampled; the readback gives 256
                // pixels.
                RenderTexture rt = RenderTexture.GetTemporary(D, D, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The active render texture is saved and restored because ReadPixels reads from
                // whichever one is active and other rendering expects the previous one.
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                Texture2D tex = new Texture2D(D, D, TextureFormat.RGBA32, false, false);
                tex.ReadPixels(new Rect(0, 0, D, D), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color[] px = tex.GetPixels();
                // The CPU copy is destroyed once its pixels are in the array, so repeated dumps do
                // not pile up textures.
                UnityEngine.Object.Destroy(tex);
                float r = 0, g = 0, b = 0, al = 0;
                foreach (var c in px) { r += c.r; g += c.g; b += c.b; al += c.a; }
                // Divides each channel sum by the 256 pixels; a red sum of 128 gives 0.5.
                int n = px.Length;
                return C(new Color(r / n, g / n, b / n, al / n));
            }
            catch (Exception e) { return Q("err " + e.Message); }
        }

        static string TexJson(Material m, string prop)
        {
            // Returns "null" when the material lacks the property and {"none":true} when the
            // property exists but no texture is assigned, so the two cases stay distinguishable.
            if (!m.HasProperty(prop)) return "null";
            Texture t = m.GetTexture(prop);
            if (t == null) return "{\"none\":true}";
            string fmt = "?"; bool srgb = false;
            // The format and sRGB flag fall back to "?" and false if reading graphicsFormat
            // throws.
            try { fmt = t.graphicsFormat.ToString(); srgb = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(t.graphicsFormat); } catch { }
            // Scale is written through V as a three-element array, with z fixed at 0.
            return "{\"name\":" + Q(t.name) + ",\"w\":" + t.width + ",\"h\":" + t.height + ",\"format\":" + Q(fmt)
                + ",\"srgb\":" + (srgb ? "true" : "false") + ",\"scale\":" + V(new Vector3(m.GetTextureScale(prop).x, m.GetTextureScale(prop).y, 0f))
                + ",\"avg\":" + AvgTex(t) + "}";
        }

        static string MatJson(Material m)
        {
            if (m == null) return "null";
            StringBuilder sb = new StringBuilder("{\"name\":" + Q(m.name) + ",\"shader\":" + Q(m.shader != null ? m.shader.name : "none") + ",\"queue\":" + m.renderQueue);
            sb.Append(",\"keywords\":[" + string.Join(",", m.shaderKeywords.Select(Q).ToArray()) + "]");
            // every float, colour and texture property the shader exposes
            Shader sh = m.shader;
            var props = new List<string>();
            // Properties come from the shader, so a material without one gets an empty props
            // object; vector and other property types are left out.
            if (sh != null)
                for (int i = 0; i < sh.GetPropertyCount(); i++)
                {
                    string pn = sh.GetPropertyName(i);
                    var pt = sh.GetPropertyType(i);
                    if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range)
                        props.Add(Q(pn) + ":" + N(m.GetFloat(pn)));
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                        props.Add(Q(pn) + ":" + C(m.GetColor(pn)));
                    else if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                        props.Add(Q(pn) + ":" + TexJson(m, pn));
                }
            sb.Append(",\"props\":{" + string.Join(",", props.ToArray()) + "}");
            return sb.Append("}").ToString();
        }

        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            string tag = a.Length > 1 ? new string(a[1].Where(char.IsLetterOrDigit).ToArray()) : "main";
            if (tag.Length == 0) tag = "main";
            // Without a last spawn the command reports failure and writes no file.
            var go = FefDevLoop.LastSpawn;
            if (go == null) { res.Add("FAIL matinfo: spawn a creature first"); yield break; }
            var rows = new List<string>();
            // Passing true includes renderers on inactive children; particle renderers are
            // skipped.
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true))
            {
                if (rend is ParticleSystemRenderer) continue;
                Mesh mesh = null;
                string kind = rend.GetType().Name, rootBone = ""; int bones = 0;
                // Skinned renderers supply their mesh and bones directly; other renderers use a
                // MeshFilter on the same object if there is one, otherwise the mesh stays null and
                // the counts are zero.
                if (rend is SkinnedMeshRenderer sk) { mesh = sk.sharedMesh; bones = sk.bones != null ? sk.bones.Length : 0; rootBone = sk.rootBone != null ? sk.rootBone.name : ""; }
                else { var mf = rend.GetComponent<MeshFilter>(); if (mf != null) mesh = mf.sharedMesh; }
                // sharedMaterials is read so that inspection does not create per-renderer material
                // copies.
                var mats = rend.sharedMaterials.Select(MatJson).ToArray();
                var b = rend.bounds;
                rows.Add("{\"name\":" + Q(rend.name) + ",\"kind\":" + Q(kind) + ",\"enabled\":" + (rend.enabled ? "true" : "false") +
                    ",\"layer\":" + rend.gameObject.layer +
                    ",\"mesh\":" + Q(mesh != null ? mesh.name : "") + ",\"verts\":" + (mesh != null ? mesh.vertexCount : 0) +
                    ",\"vertexColors\":" + ((mesh != null && mesh.colors32 != null && mesh.colors32.Length > 0) ? "true" : "false") +
                    ",\"hasNormals\":" + ((mesh != null && mesh.normals != null && mesh.normals.Length > 0) ? "true" : "false") +
                    ",\"hasTangents\":" + ((mesh != null && mesh.tangents != null && mesh.tangents.Length > 0) ? "true" : "false") +
                    ",\"bones\":" + bones + ",\"rootBone\":" + Q(rootBone) +
                    ",\"boundsCenter\":" + V(b.center) + ",\"boundsSize\":" + V(b.size) +
                    ",\"receiveShadows\":" + (rend.receiveShadows ? "true" : "false") +
                    ",\"shadowCasting\":" + Q(rend.shadowCastingMode.ToString()) +
                    ",\"materials\":[" + string.Join(",", mats) + "]}");
            }
            // animator clip + a few bones' positions relative to the root
            var anim = go.GetComponentInChildren<Animator>(true);
            string clip = "";
            if (anim != null && anim.runtimeAnimatorController != null)
            {
                // Reads the clip on layer 0. An empty clip-info array gives "(no clip info)", and
                // an exception leaves the clip empty.
                try { var ci = anim.GetCurrentAnimatorClipInfo(0); clip = ci.Length > 0 ? ci[0].clip.name : "(no clip info)"; } catch { }
            }
            var bonesj = new List<string>();
            foreach (var tr in go.GetComponentsInChildren<Transform>(true))
            {
                string n = tr.name.ToLowerInvariant();
                // Bones are picked by a case-insensitive substring match, so "LeftForeArm" and
                // "Hand_R" both match, as does any transform whose name merely contains one of
                // these words.
                if (n.Contains("arm") || n.Contains("hand") || n.Contains("head") || n.Contains("leg") || n.Contains("foot") || n.Contains("wing") || n.Contains("spine") || n.Contains("hips") || n.Contains("pelvis"))
                    bonesj.Add("{\"name\":" + Q(tr.name) + ",\"local\":" + V(go.transform.InverseTransformPoint(tr.position)) + "}");
            }
            string json = "{\"tag\":" + Q(tag) + ",\"creature\":" + Q(go.name) + ",\"scale\":" + V(go.transform.lossyScale) +
                ",\"clip\":" + Q(clip) + ",\"animatorSpeed\":" + N(anim != null ? anim.speed : 0f) +
                ",\"renderers\":[" + string.Join(",", rows.ToArray()) + "],\"poseBones\":[" + string.Join(",", bonesj.ToArray()) + "]}";
            Directory.CreateDirectory(FefDevLoop.PhotoDir);
            string path = Path.Combine(FefDevLoop.PhotoDir, "matinfo_creature_" + tag + ".json");
            File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
            // The result message gives only the file name and the number of renderers written.
            res.Add("ok matinfo " + tag + " -> " + "matinfo_creature_" + tag + ".json (" + rows.Count + " renderers)");
            yield break;
        }
    }
}
