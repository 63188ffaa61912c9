/*
 * Loads the Lich model once from an embedded binary and two raw texture files and caches it in
 * static fields. Rig grafts it onto a prefab's armature as a SkinnedMeshRenderer, driven by the
 * existing bones plus one added transform per skirt device. Rig also builds a per-prefab mesh,
 * bind poses, bounds and material, and attaches FefLichCloth with the same data. SetLook switches
 * between this renderer and the prefab's original renderers and creature parts.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // The Lich look: a bone-skinned model with its own albedo and normal maps,
    // read from the embedded LichModel.bin (mesh arrays, skin bone names and the
    // skirt's cloth device frames) plus the raw RGBA texture files.
    public static class FefLichModel
    {
        public const string Id = "Lich";
        public const string RendererName = "fef_lich_model";

        public static bool Enabled = false;       // new look on
        public static string Status = "not loaded";

        internal class Data
        {
            public string[] Bones;
            public Vector3[] Pivot, Axis;
            public float[] Theta;
            public float Cx, Cz, YPivot, YHem, R0, LegR, Clear, MaxSwing;
            public Mesh Mesh;
            public Texture2D Albedo, Normal;
        }
        private static Data s_data;
        private static bool s_tried;

        internal static Data Load()
        {
            if (s_tried) return s_data;
            // This flag is set before loading, so a failed load is not retried and later calls
            // return null.
            s_tried = true;
            try
            {
                byte[] raw = FefEmbedPacks.InflatedFile("LichModel.bin");
                if (raw == null) { Status = "no LichModel.bin embedded"; return null; }
                var r = new BinaryReader(new MemoryStream(raw));
                // Layout after the 8-byte ASCII tag: the bone count and length-prefixed UTF-8
                // names; the device count, then per device a pivot and an axis (3 floats each) and
                // theta; eight shape floats; the vertex count and 56 bytes per vertex; and finally
                // the index count and int32 indices.
                if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "FEFLICH1") { Status = "bad magic"; return null; }
                var d = new Data();
                int nb = r.ReadInt32();
                d.Bones = new string[nb];
                for (int i = 0; i < nb; i++) { int L = r.ReadInt32(); d.Bones[i] = System.Text.Encoding.UTF8.GetString(r.ReadBytes(L)); }
                int nd = r.ReadInt32();
                d.Pivot = new Vector3[nd]; d.Axis = new Vector3[nd]; d.Theta = new float[nd];
                for (int i = 0; i < nd; i++)
                {
                    d.Pivot[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    d.Axis[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    d.Theta[i] = r.ReadSingle();
                }
                d.Cx = r.ReadSingle(); d.Cz = r.ReadSingle(); d.YPivot = r.ReadSingle(); d.YHem = r.ReadSingle();
                d.R0 = r.ReadSingle(); d.LegR = r.ReadSingle(); d.Clear = r.ReadSingle(); d.MaxSwing = r.ReadSingle();
                int nv = r.ReadInt32();
                var vx = new Vector3[nv]; var vn = new Vector3[nv]; var uv = new Vector2[nv]; var bw = new BoneWeight[nv];
                for (int i = 0; i < nv; i++)
                {
                    vx[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    vn[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int b0 = r.ReadUInt16(), b1 = r.ReadUInt16(), b2 = r.ReadUInt16(), b3 = r.ReadUInt16();
                    bw[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3,
                        weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
                }
                int ni = r.ReadInt32(); var ix = new int[ni];
                for (int i = 0; i < ni; i++) ix[i] = r.ReadInt32();
                var mesh = new Mesh { name = "FefLich", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                // Vertices are assigned before triangles so the indices refer to an existing
                // vertex array. Tangents are computed from the normals and UVs for the normal map.
                mesh.vertices = vx; mesh.normals = vn; mesh.uv = uv; mesh.boneWeights = bw; mesh.triangles = ix;
                mesh.RecalculateTangents(); mesh.RecalculateBounds();
                d.Mesh = mesh;
                d.Albedo = Raw("lich_albedo.rgba.deflate", false);
                d.Normal = Raw("lich_normal.rgba.deflate", true);
                s_data = d;
                Status = "loaded: " + nv + " verts, " + (ni / 3) + " tris, " + nb + " bones, albedo " + (d.Albedo != null ? d.Albedo.width + "" : "none");
                return d;
            }
            catch (Exception e) { Status = "load failed: " + e.Message; return null; }
        }

        // *.rgba.deflate = [int32 w][int32 h][w*h*4 rgba], sRGB or linear.
        private static Texture2D Raw(string name, bool linear)
        {
            byte[] raw = FefEmbedPacks.InflatedFile(name);
            if (raw == null) return null;
            // The header holds width then height as int32. Pixels start at byte 8, four bytes
            // each, in stored row order.
            int w = BitConverter.ToInt32(raw, 0), h = BitConverter.ToInt32(raw, 4);
            var px = new Color32[w * h];
            for (int i = 0, o = 8; i < px.Length; i++, o += 4) px[i] = new Color32(raw[o], raw[o + 1], raw[o + 2], raw[o + 3]);
            // Mipmaps are on, and the linear flag keeps the normal map out of sRGB conversion.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true, linear) { name = "FefLich_" + name };
            t.SetPixels32(px);
            // Apply uploads the pixels and mipmaps before Compress converts the texture to a
            // compressed format at high quality.
            t.Apply(true);
            t.Compress(true);
            t.wrapMode = TextureWrapMode.Repeat;
            t.anisoLevel = 4;
            return t;
        }

        // Rigs the model onto a prefab instance; true on success.
        public static bool Rig(GameObject prefab, string id)
        {
            if (id != Id || prefab == null) return false;
            Data d = Load();
            if (d == null) return false;
            try
            {
                Animator anim = prefab.GetComponentInChildren<Animator>(true);
                if (anim == null) { Status = "no animator"; return false; }
                Transform arm = anim.transform;
                var byName = new System.Collections.Generic.Dictionary<string, Transform>();
                // Names are keyed with spaces turned into underscores, and the first transform
                // with a given name wins. The same map is later handed to FefLichCloth.
                foreach (var t in arm.GetComponentsInChildren<Transform>(true)) if (!byName.ContainsKey(t.name.Replace(' ', '_'))) byName[t.name.Replace(' ', '_')] = t;
                if (!byName.TryGetValue("Hips", out Transform hips)) { Status = "no Hips"; return false; }
                // One skirt device transform per pivot, parented to the hips.
                for (int i = 0; i < d.Pivot.Length; i++)
                {
                    string sn = "LichSkirt" + i;
                    // An existing device transform is reused, so rigging the same armature again
                    // adds no duplicates.
                    if (!byName.ContainsKey(sn))
                    {
                        var go = new GameObject(sn);
                        go.transform.SetParent(hips, false);
                        // Pivots are in the armature's local frame, and each device sits there
                        // with the armature's rotation.
                        go.transform.position = arm.TransformPoint(d.Pivot[i]);
                        go.transform.rotation = arm.rotation;
                        go.transform.localScale = Vector3.one;
                        byName[sn] = go.transform;
                    }
                }
                var bones = new Transform[d.Bones.Length];
                var binds = new Matrix4x4[d.Bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    // Only bone 0 may fall back to the armature itself. Any other unmatched name
                    // aborts rigging, with Status naming the bone.
                    if (!byName.TryGetValue(d.Bones[i], out bones[i])) { if (i == 0) bones[i] = arm; }
                    if (bones[i] == null) { Status = "bone missing: " + d.Bones[i]; return false; }
                    // The bind pose maps armature space into bone space. This matches vertices
                    // stored relative to the armature, since the renderer object sits at the
                    // armature's origin.
                    binds[i] = bones[i].worldToLocalMatrix * arm.localToWorldMatrix;
                }
                // Each rig gets its own copy, so bind poses set for one prefab do not overwrite
                // the cached mesh.
                Mesh mesh = UnityEngine.Object.Instantiate(d.Mesh);
                mesh.name = "FefLich";
                mesh.bindposes = binds;
                var go2 = new GameObject(RendererName);
                go2.transform.SetParent(arm, false);
                var smr = go2.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.bones = bones;
                smr.rootBone = hips;
                smr.updateWhenOffscreen = false;
                Vector3 hscale = hips.lossyScale;
                // c is the smallest absolute hips scale axis, floored at 0.0001 to avoid dividing
                // by zero.
                float c = Mathf.Max(0.0001f, Mathf.Min(Mathf.Abs(hscale.x), Mathf.Min(Mathf.Abs(hscale.y), Mathf.Abs(hscale.z))));
                // localBounds are in the root bone's space and are used for culling, since
                // updateWhenOffscreen is off. The box is centred 1.3 units up the armature and
                // sized at 4 × the armature's x-scale in world units. For example, armature scale
                // 1 and hips scale 0.01 give a 400-unit box in hips space, which is 4 world units.
                smr.localBounds = new Bounds(
                    hips.InverseTransformPoint(arm.TransformPoint(new Vector3(0f, 1.3f, 0f))),
                    Vector3.one * (4f * arm.lossyScale.x / c));
                // Material donor: the body SkinnedMeshRenderer with the most vertices, skipping creature parts.
                var donor = arm.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(r => r != smr && !r.name.StartsWith("fef_cpart_"))
                    .OrderByDescending(r => r.sharedMesh != null ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
                // Copying the donor's material keeps the game's shader. Without a donor, the first
                // shader found among Standard, Diffuse and Sprites/Default is used.
                Material mat = donor != null && donor.sharedMaterial != null ? new Material(donor.sharedMaterial) : new Material(Shader.Find("Standard") ?? Shader.Find("Diffuse") ?? Shader.Find("Sprites/Default"));
                mat.name = "FefLich";
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", d.Albedo);
                // The normal map and its keyword are set only when both the slot and the texture
                // exist.
                if (mat.HasProperty("_BumpMap") && d.Normal != null) { mat.SetTexture("_BumpMap", d.Normal); mat.EnableKeyword("_NORMALMAP"); }
                // A white tint and black emission keep the donor's colour and glow from altering
                // the new textures.
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
                smr.sharedMaterial = mat;
                // Setup is called right after adding the component, with the same data and name
                // map.
                arm.gameObject.AddComponent<FefLichCloth>().Setup(d, arm, hips, byName);
                // The model starts hidden unless Enabled is set, and the old look's renderers are
                // disabled only when it is.
                go2.SetActive(Enabled);
                if (Enabled) SetLook(prefab, true);
                Status = Status + "; rigged on " + prefab.name + " (" + bones.Length + " bones, look " + (Enabled ? "new" : "old") + ")";
                return true;
            }
            catch (Exception e) { Status = "rig failed: " + e.Message; return false; }
        }

        // The model's SkinnedMeshRenderer under go (null if absent).
        public static SkinnedMeshRenderer Renderer(GameObject go)
        {
            if (go == null) return null;
            return go.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == RendererName);
        }

        // Flips between the new model and the old look: the other renderers under the
        // armature and the creature parts are hidden or shown accordingly.
        public static bool SetLook(GameObject go, bool newLook)
        {
            var mine = Renderer(go);
            if (mine == null) return false;
            mine.gameObject.SetActive(newLook);
            var arm = mine.transform.parent;
            var store = arm.GetComponent<FefLichOldLook>() ?? arm.gameObject.AddComponent<FefLichOldLook>();
            // The set of renderers to toggle is captured once, from those enabled at the first
            // call. Switching back therefore re-enables exactly those original renderers, not ones
            // the switch itself turned off.
            if (store.Hidden == null)
                store.Hidden = arm.GetComponentsInChildren<Renderer>(true)
                    .Where(r => r != mine && !(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer) && r.enabled).ToArray();
            foreach (var r in store.Hidden) if (r != null) r.enabled = !newLook;
            var ch = arm.GetComponentInParent<Character>();
            // Creature parts are looked up under the owning Character, or under the topmost
            // transform when there is none.
            foreach (var cp in FefCreatureParts.On(ch != null ? ch.gameObject : arm.root.gameObject)) cp.gameObject.SetActive(!newLook);
            return true;
        }
    }

    /// <summary>
    /// Per-armature store of the renderers SetLook toggles. The field is public, so Unity
    /// serializes it with the object.
    /// </summary>
    public class FefLichOldLook : MonoBehaviour { public Renderer[] Hidden; }
}
