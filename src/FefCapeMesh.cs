using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

public static class FefCapeMesh
{
    public static bool TailOuter = true;

    public static string SwitchState() => "tailouter " + (TailOuter ? "on" : "off");

    /// <summary>The renderer baked into a separate mesh (sharedMesh left alone)
    /// and put in WORLD space. Which matrix puts it there is measured against
    /// the renderer's bounds, nothing assumed: lossyScale or no world scale at all.</summary>
    public static Vector3[] BakeWorld(SkinnedMeshRenderer smr, out string how)
    {
        how = "";
        if (smr == null || smr.sharedMesh == null) { how = "no renderer"; return null; }
        // The bake goes into a new mesh so sharedMesh is untouched. The finally block destroys it
        // on every path, after its vertices are copied out.
        Mesh baked = new Mesh();
        try
        {
            // Baked without scale. Whether the vertices still need lossyScale is settled below
            // against the bounds.
            smr.BakeMesh(baked, false);
            Vector3[] src = baked.vertices;
            if (src == null || src.Length == 0) { how = "empty bake"; return null; }
            Transform t = smr.transform;
            Matrix4x4 A = Matrix4x4.TRS(t.position, t.rotation, t.lossyScale);
            Matrix4x4 B = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
            float sB = float.MaxValue, eB = float.MinValue, sV = float.MaxValue, eV = float.MinValue;
            for (int i = 0; i < src.Length; i++)
            {
                float pb = A.MultiplyPoint3x4(src[i]).y, pv = B.MultiplyPoint3x4(src[i]).y;
                if (pb < sB) sB = pb;
                if (pb > eB) eB = pb;
                if (pv < sV) sV = pv;
                if (pv > eV) eV = pv;
            }
            Bounds b = smr.bounds;
            // Only Y is compared, and each error sums the miss at the bottom and the top. With
            // bounds 0..2, A giving 0..2 and B giving 0..1, errB is 0 and errV is 1, so A wins.
            // Ties also pick A.
            float errB = Mathf.Abs(sB - b.min.y) + Mathf.Abs(eB - b.max.y);
            float errV = Mathf.Abs(sV - b.min.y) + Mathf.Abs(eV - b.max.y);
            Matrix4x4 M = errB <= errV ? A : B;
            how = (errB <= errV ? "TRS(pos,rot,lossyScale)" : "TRS(pos,rot,1)")
                + " errA " + errB.ToString("0.000") + " errB " + errV.ToString("0.000")
                + " lossyY " + t.lossyScale.y.ToString("0.000")
                + " boundsY " + b.min.y.ToString("0.000") + ".." + b.max.y.ToString("0.000");
            Vector3[] w = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++) w[i] = M.MultiplyPoint3x4(src[i]);
            return w;
        }
        finally { UnityEngine.Object.Destroy(baked); }
    }

    /// <summary>Shoulder height from the baked mesh: verts at or below the
    /// chest's shoulder line, within a depth band, between 60% and 90% of the
    /// half arm span from the arms' center. The 97th percentile of their chest
    /// Y is returned with its world Y. False and a note when the band holds
    /// fewer than 30 verts.</summary>
    public static bool VisibleShoulder(GearBody b, SkinnedMeshRenderer smr,
        Matrix4x4 chest, Vector3[] arms, float k,
        out float chestY, out float worldY, out string note)
    {
        chestY = worldY = float.NaN;
        note = "";
        // arms needs at least two entries, in chest space, because they are compared with
        // chest-space X.
        if (b == null || b.Visual == null || arms == null) { note = "no body"; return false; }
        string how;
        Vector3[] w = BakeWorld(smr, out how);
        if (w == null) { note = how; return false; }
        // Maps world to Visual local, then into the chest's frame, so chest is a matrix in Visual
        // local space.
        Matrix4x4 inv = chest.inverse * b.Visual.worldToLocalMatrix;
        float cx = (arms[0].x + arms[1].x) * 0.5f;
        // Arms at x -0.4 and 0.4 give cx 0 and hs 0.4, so the band keeps |x - cx| from 0.24 to
        // 0.36.
        float hs = Mathf.Abs(arms[1].x - arms[0].x) * 0.5f;
        List<float> ch = new List<float>(), yy = new List<float>();
        for (int i = 0; i < w.Length; i++)
        {
            Vector3 v = inv.MultiplyPoint3x4(w[i]);
            if (v.y > 0) continue; //shoulder line or below
            // The depth band is scaled by k: with k 1 it keeps z from -0.5 to 0.02.
            if (v.z > 0.02f * k || v.z < -0.5f * k) continue;
            float d = Mathf.Abs(v.x - cx);
            if (d < 0.6f * hs || d > 0.9f * hs) continue; //inside the sleeve line, short of the rim
            ch.Add(v.y);
            yy.Add(w[i].y);
        }
        // On this failure chestY and worldY stay NaN.
        if (ch.Count < 30) { note = "only " + ch.Count + " verts in the shoulder band (" + how + ")"; return false; }
        float[] vals = ch.ToArray(), wy = yy.ToArray();
        // Sorting wy along with vals keeps worldY from the same vertex as chestY.
        Array.Sort(vals, wy);
        // With 100 verts the index is floor(0.97 * 99) = 96. Having at least 30 verts keeps it in
        // range.
        int n = Mathf.Clamp(Mathf.FloorToInt(0.97f * (vals.Length - 1)), 0, vals.Length - 1);
        chestY = vals[n];
        worldY = wy[n];
        note = ch.Count + " verts in band, halfSpan " + hs.ToString("0.000") + " (" + how + ")";
        return true;
    }
}
