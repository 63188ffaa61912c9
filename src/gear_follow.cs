using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using SoftReferenceableAssets;
namespace FairyRace;

public class FefGearFollow : MonoBehaviour
{
    public Transform Bone;
    public Matrix4x4 Offset = Matrix4x4.identity;
    public float OrbitSpeed, OrbitPhase, OrbitBob;
    public Vector3 OrbitCentre, OrbitAxis = Vector3.up;
    public Matrix4x4 Local = Matrix4x4.identity;
    bool m_placed;
    FefPartLod.State m_lod;

    // bone = the bone the geometry follows; Offset = boneBind.inverse * frame is computed
    // once here and stored, so each placement is bone.localToWorldMatrix * Offset * Local.
    public static FefGearFollow Make(Transform parent, string name, Mesh mesh, Material[] mats,
                                     Transform bone, Matrix4x4 boneBind, Matrix4x4 frame)
    {
        var go = new GameObject(name) { layer = parent != null ? parent.gameObject.layer : 0 };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = mats;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        var gf = go.AddComponent<FefGearFollow>();
        gf.Bone = bone;
        gf.Offset = boneBind.inverse * frame;
        gf.Place(); // placed at once, before the first LateUpdate
        return gf;
    }

    /// <summary>
    /// The first placement is never skipped, so gear made without Make still lands on its bone once
    /// before throttling starts.
    /// </summary>
    void LateUpdate() { if (m_placed && FefPartLod.Skip(this, ref m_lod)) return; Place(); }

    // The gear circles an axis through centre; both are given in the bind frame and
    // stored in the bone's own frame, so the orbit follows the bone as it animates.
    public void Orbit(Matrix4x4 boneBind, Vector3 centre, Vector3 axis, float degPerSec, float phase)
    {
        Matrix4x4 toLocal = boneBind.inverse;
        OrbitCentre = toLocal.MultiplyPoint3x4(centre);
        Vector3 a = toLocal.MultiplyVector(axis.normalized);
        OrbitAxis = a.normalized;
        // a bind-frame scale rides along in the magnitude; keep the wobble in metres
        OrbitBob = 0.015f * a.magnitude;
        OrbitSpeed = degPerSec;
        OrbitPhase = phase;
        Place();
    }

    public void Place()
    {
        if (Bone == null) return;
        m_placed = true;
        Matrix4x4 off = Offset;
        if (OrbitSpeed != 0f)
        {
            float t = Time.time;
            // bone * T(c+b) * R * T(-c) * offset: rotate about the axis through OrbitCentre
            off = Matrix4x4.Translate(OrbitCentre + OrbitAxis * (Mathf.Sin(t * 1.3f + OrbitPhase) * OrbitBob))
                * Matrix4x4.Rotate(Quaternion.AngleAxis(t * OrbitSpeed + OrbitPhase * Mathf.Rad2Deg, OrbitAxis))
                * Matrix4x4.Translate(-OrbitCentre) * Offset;
        }
        Matrix4x4 m = Bone.localToWorldMatrix * off * Local;
        Vector3 right = m.GetColumn(0);
        Vector3 up = m.GetColumn(1);
        Vector3 fwd = m.GetColumn(2);
        base.transform.position = m.GetColumn(3);
        // LookRotation needs nonzero forward and up vectors; with a collapsed axis the previous
        // rotation is kept.
        if (fwd.sqrMagnitude > 1e-12f && up.sqrMagnitude > 1e-12f)
            base.transform.rotation = Quaternion.LookRotation(fwd, up);
        // average axis length as a uniform scale, divided by the parent's world scale
        Vector3 ls = base.transform.parent != null ? base.transform.parent.lossyScale : Vector3.one;
        // Unequal axis lengths collapse into one uniform scale: axes of 1, 1 and 0.7 give 0.9 on
        // every axis.
        float g = (right.magnitude + up.magnitude + fwd.magnitude) / 3f;
        base.transform.localScale = new Vector3(
            g / Mathf.Max(1e-5f, Mathf.Abs(ls.x)),
            g / Mathf.Max(1e-5f, Mathf.Abs(ls.y)),
            g / Mathf.Max(1e-5f, Mathf.Abs(ls.z)));
    }
}

public static class FefPartLod
{
    public class State { public Transform Root; public Player Player; }

    // Throttles parts that place themselves every LateUpdate: visible bodies within
    // 40m update every frame, visible bodies beyond that every 4th frame, off-screen
    // bodies every 10th frame, staggered by instance id. Returns false = run the
    // part's update. Local player: always.
    static int s_camFrame = -1;
    static Camera s_cam;
    static Vector3 s_camPos;
    public static bool Skip(Component self, ref State st)
    {
        if (st == null)
        {
            Character c = self.GetComponentInParent<Character>();
            st = new State { Root = c != null ? c.transform : self.transform.root, Player = c as Player };
        }
        // The local player's gear is never throttled.
        if (st.Player != null && st.Player == Player.m_localPlayer) return false;
        if (st.Root == null) return false;
        // The camera is looked up once per frame and shared by every part checked that frame.
        if (s_camFrame != Time.frameCount)
        {
            s_camFrame = Time.frameCount;
            s_cam = Camera.main;
            s_camPos = s_cam != null ? s_cam.transform.position : Vector3.zero;
        }
        if (s_cam == null) return false;
        // The low 16 bits of the instance id stagger the frame counter, so throttled bodies spread
        // their updates across frames instead of all landing on the same one.
        int f = Time.frameCount + (st.Root.GetInstanceID() & 0xFFFF);
        Vector3 c2 = st.Root.position + Vector3.up;
        float d2 = (s_camPos - c2).sqrMagnitude;
        // Anything within 5m of the camera counts as visible without a viewport test.
        bool visible = d2 < 25f;
        if (!visible)
        {
            Vector3 vp = s_cam.WorldToViewportPoint(c2);
            // The margins beyond 0..1 keep bodies just outside the view updating at the on-screen
            // rate, and z > 0 drops points behind the camera.
            visible = vp.z > 0f && vp.x > -0.35f && vp.x < 1.35f && vp.y > -0.45f && vp.y < 1.45f;
        }
        if (!visible) return f % 10 != 0; // off-screen: every 10th frame
        // 1600 is 40m squared; a visible body at, say, 50m (d2 = 2500) updates only when f % 4 ==
        // 0.
        return d2 > 1600f && f % 4 != 0; // 40m+: every 4th frame
    }
}

public class CapeSpec
{
    public string Id;
    public float Len = 0.62f, WTop = 0.36f, WBot = 0.62f, HemDepth = 0.2f, Flare = 0.08f;
    public int HemN = 5;
    public bool HoodUp, HoodDown, PointedHood;
    public string Hem = "straight", Collar;
    public GearMat Cloth { get { return new GearMat(Color.white, 0f, 0.12f, Glow, "cape_" + Id); } }
    public GearMat Trim, Clasp, Gem;
    public float Glow;
}
