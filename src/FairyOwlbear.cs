/*
 * Loads an owlbear head mesh and texture from a deflate-compressed embedded resource and mounts
 * them on a prefab's head bone. Load runs once and caches the mesh and texture, or writes the
 * failure to Status. Apply finds Visual and its head bone, copies a material, creates a holder
 * under Visual and adds FefOwlHeadFollow, which places the holder on the bone in every LateUpdate.
 * AttachFollow adds that component to a holder that already exists. Every follower reads Offset,
 * Euler and HeadSize live each frame.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using static Terminal;

namespace FairyRace;

public static class FefOwlbear
{
    private static Mesh s_mesh;
    private static Texture2D s_tex;
    /// <summary>
    /// This is set on the first call, so a failed load is never retried; later calls only report
    /// whether the mesh exists.
    /// </summary>
    private static bool s_tried;

    /// <summary>
    /// Offset is applied in the head's rotated frame and scaled by HeadSize and by the parent's x
    /// scale in the follower.
    /// </summary>
    public static Vector3 Offset = new Vector3(0f, 0.02f, -0.30f);
    public static Vector3 Euler = Vector3.zero;
    public static float HeadSize = 0.9f;
    public static string Status = "not applied";
    public static string HeadBoneName = "";

    private static bool Load()
    {
        if (s_tried) return s_mesh != null;
        s_tried = true;
        try
        {
            var asm = typeof(FefOwlbear).Assembly;
            string res = null;
            foreach (var n in asm.GetManifestResourceNames())
                if (n.EndsWith("owlbear_head.bin")) res = n;
            if (res == null)
            {
                Status = "owlbear_head.bin not embedded";
                return false;
            }

            byte[] raw;
            using (var s = asm.GetManifestResourceStream(res))
            using (var z = new DeflateStream(s, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                z.CopyTo(ms);
                raw = ms.ToArray();
            }

            // The layout is an int vertex count, then per vertex a position and a normal of 3
            // floats each and a uv of 2 floats, then an int index count and that many int indices,
            // then int width, int height and width*height RGBA bytes.
            var r = new BinaryReader(new MemoryStream(raw));
            int vcount = r.ReadInt32();
            var verts = new Vector3[vcount];
            var norms = new Vector3[vcount];
            var uvs = new Vector2[vcount];
            for (int i = 0; i < vcount; i++)
            {
                verts[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                norms[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            int tcount = r.ReadInt32();
            var tris = new int[tcount];
            for (int i = 0; i < tcount; i++)
                tris[i] = r.ReadInt32();
            int tw = r.ReadInt32(), th = r.ReadInt32();
            var pixels = r.ReadBytes(tw * th * 4);

            s_mesh = new Mesh { name = "pelmezo_owlbear_head" };
            // Above 65000 vertices the index format switches to 32-bit before the triangles are
            // assigned, because 16-bit indices cannot address more than 65535 vertices.
            if (vcount > 65000) s_mesh.indexFormat = IndexFormat.UInt32;
            s_mesh.vertices = verts;
            s_mesh.normals = norms;
            s_mesh.uv = uvs;
            // Triangles are set after vertices because Unity checks each index against the current
            // vertex count.
            s_mesh.triangles = tris;
            s_mesh.RecalculateBounds();

            s_tex = new Texture2D(tw, th, TextureFormat.RGBA32, true) { name = "pelmezo_owlbear_head" };
            s_tex.wrapMode = TextureWrapMode.Clamp;
            var cols = new Color32[tw * th];
            for (int i = 0; i < cols.Length; i++)
                cols[i] = new Color32(pixels[i * 4], pixels[i * 4 + 1], pixels[i * 4 + 2], pixels[i * 4 + 3]);
            s_tex.SetPixels32(cols);
            // Apply(true, true) builds mipmaps and then makes the texture non-readable, which
            // drops its CPU-side pixel copy.
            s_tex.Apply(true, true);
            return true;
        }
        catch (System.Exception e)
        {
            Status = "load failed: " + e.Message;
            Jotunn.Logger.LogWarning("Owlbear head: " + e);
            return false;
        }
    }

    /// Mounts the owlbear head mesh on the prefab's head bone under Visual,
    /// textured with a copy of the first skinned material found there.
    public static bool Apply(GameObject prefab)
    {
        if (prefab == null || !Load()) return false;
        var visual = prefab.transform.Find("Visual");
        if (visual == null) { Status = "no Visual"; return false; }

        var head = FindHeadBone(visual);
        if (head == null) { Status = "no head bone"; return false; }
        HeadBoneName = head.name;

        Material srcMat = null;
        foreach (var smr in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            if (smr.sharedMaterial != null) { srcMat = smr.sharedMaterial; break; }
        // The material is copied so that the changes below leave the shared skinned material
        // untouched; if no skinned material is found, Standard is used.
        var mat = srcMat != null ? new Material(srcMat) : new Material(Shader.Find("Standard"));
        mat.name = "pelmezo_owlbear_head";
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", s_tex);
        // The normal map is cleared, the tint is set to white and emission is turned off, so none
        // of these from the source material affect the owlbear texture.
        if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
        if (mat.HasProperty("_EmissionColor"))
        {
            mat.SetColor("_EmissionColor", Color.black);
            mat.DisableKeyword("_EMISSION");
        }

        var holder = new GameObject("pelmezo_owl_head");
        // With worldPositionStays false the holder starts at Visual's origin; the follower moves
        // it every frame.
        holder.transform.SetParent(visual, false);
        holder.layer = head.gameObject.layer;
        var mf = holder.AddComponent<MeshFilter>();
        mf.sharedMesh = s_mesh;
        var mr = holder.AddComponent<MeshRenderer>();
        mr.sharedMaterial = mat;

        // This maps the bone's rotation at Apply time back to the prefab's rotation, so in that
        // pose the follower's rotation equals the prefab's.
        var restRot = Quaternion.Inverse(head.rotation) * prefab.transform.rotation;
        var follow = holder.AddComponent<FefOwlHeadFollow>();
        // A path relative to Visual, the holder's parent, is stored, and the follower resolves it
        // with Find.
        follow.HeadPath = PathFrom(visual, head);
        follow.RestRotation = restRot;

        Status = "applied on " + head.name;
        return true;
    }

    private static Transform FindHeadBone(Transform visual)
    {
        // The first pass accepts names equal to 'head' or ending in ':head', '_head' or '.head',
        // ignoring case; the holder is excluded because its own name ends in '_head'.
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            string ln = t.name.ToLowerInvariant();
            if ((ln == "head" || ln.EndsWith(":head") || ln.EndsWith("_head") || ln.EndsWith(".head"))
                && t.name != "pelmezo_owl_head")
                return t;
        }
        // As a fallback, any name containing 'head' matches if it has no Renderer, which skips
        // mesh parts named after the head.
        foreach (var t in visual.GetComponentsInChildren<Transform>(true))
        {
            if (t.name.ToLowerInvariant().Contains("head") && t.GetComponent<Renderer>() == null
                && t.name != "pelmezo_owl_head")
                return t;
        }
        return null;
    }

    /// Adds PelmezoOwlHeadFollow to an existing head holder that lacks one.
    public static bool AttachFollow(GameObject root)
    {
        var visual = root != null ? root.transform.Find("Visual") : null;
        var holder = visual != null ? visual.Find("pelmezo_owl_head") : null;
        if (holder == null) return false;
        // A holder that already has a follower counts as success and is left unchanged.
        if (holder.GetComponent<FefOwlHeadFollow>() != null) return true;
        var head = FindHeadBone(visual);
        if (head == null) return false;
        var follow = holder.gameObject.AddComponent<FefOwlHeadFollow>();
        follow.HeadPath = PathFrom(visual, head);
        // This uses the bone's current rotation, so the result depends on the pose at the time of
        // the call.
        follow.RestRotation = Quaternion.Inverse(head.rotation) * root.transform.rotation;
        return true;
    }

    private static string PathFrom(Transform root, Transform t)
    {
        var parts = new List<string>();
        // The walk goes up to root but does not include it; a bone at Visual/Armature/Hips/Head
        // gives 'Armature/Hips/Head'.
        while (t != null && t != root)
        {
            parts.Insert(0, t.name);
            t = t.parent;
        }
        return string.Join("/", parts);
    }
}

/// Places the owlbear head on the head bone every frame, using the bone's
/// rotation, the rest rotation and the configured offset, euler and size.
public class FefOwlHeadFollow : MonoBehaviour
{
    public string HeadPath;
    public Quaternion RestRotation = Quaternion.identity;

    /// <summary>
    /// The bone is cached after the first successful Find and looked up again each frame until it
    /// is found.
    /// </summary>
    private Transform _head;

    private void LateUpdate()
    {
        if (_head == null)
        {
            if (string.IsNullOrEmpty(HeadPath) || transform.parent == null) return;
            _head = transform.parent.Find(HeadPath);
            if (_head == null) return;
        }
        // Only the x component of the parent's world scale is used.
        float pscale = transform.parent.lossyScale.x;
        // Rotations apply in this order: the bone's live rotation, then the rest correction, then
        // the configured Euler offset.
        var rot = _head.rotation * RestRotation * Quaternion.Euler(FefOwlbear.Euler);
        transform.SetPositionAndRotation(
            _head.position + rot * (FefOwlbear.Offset * FefOwlbear.HeadSize * pscale), rot);
        transform.localScale = Vector3.one * FefOwlbear.HeadSize;
        // Shrinking the bone hides the original head.
        _head.localScale = Vector3.one * 0.001f;
    }
}
