using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace {
    // the rod's model, built in code: an ash staff with a hooked head, a cord hanging from the hook with
    // a bronze weight, four dark rune bands up the haft and red and green cord bands near the foot.
    // Build puts it on the item prefab; RenderIcon draws the item's icon from it.
    public static class FefRodModel {
        public static bool IconRendered = false;

        private static readonly Color Ash = new Color(0.72f, 0.60f, 0.43f);
        private static readonly Color Rune = new Color(0.28f, 0.20f, 0.13f);
        private static readonly Color Bronze = new Color(0.78f, 0.52f, 0.22f);
        private static readonly Color CordRed = new Color(0.70f, 0.12f, 0.10f);
        private static readonly Color CordGreen = new Color(0.16f, 0.50f, 0.20f);
        private static readonly Color Cord = new Color(0.55f, 0.48f, 0.36f);

        private static Mesh s_mesh;
        private static Material[] s_mats;

        // the rod's mesh, one submesh per colour; the colours come back in submesh order
        private static Mesh MakeMesh(out Color[] colors) {
            var b = new Builder();
            float ballY = -0.45f, ringY = 1.45f;

            // the staff, then a half-circle hook curling over at the top
            b.Tube(new Vector3(0f, ballY, 0f), new Vector3(0f, ringY, 0f), 0.026f, 0.022f, Ash, 12);
            var q = new Vector3(0f, ringY, 0f);
            for (int i = 1; i <= 8; i++) {
                // Angles run from π/8 to π, so the arc starts at the haft top (angle 0 gives x =
                // 0) and ends at x = -0.24 on the haft-top height: a half circle of radius 0.12
                // centred 0.12 to the left.
                float a = i * Mathf.PI / 8f;
                var p = new Vector3(-0.12f + Mathf.Cos(a) * 0.12f, ringY + Mathf.Sin(a) * 0.12f, 0f);
                b.Tube(q, p, 0.022f, 0.021f, Ash, 10);
                q = p;
            }

            // from the hook's end: a short stub, a cord, and a bronze cone with a ball on top as its weight
            var a0 = q + new Vector3(0f, -0.06f, 0f);
            b.Tube(q, a0, 0.021f, 0.016f, Ash, 10);
            var anchor = a0 + new Vector3(0f, -0.34f, 0f);
            // The cord stops 0.05 above the anchor, where the cone's wide end and the ball's
            // centre sit, so cord, cone and ball meet at one point.
            b.Tube(a0, anchor + new Vector3(0f, 0.05f, 0f), 0.004f, 0.004f, Cord, 6);
            // End radius 0 makes this a cone pointing down to 0.07 below the anchor; Cap skips the
            // zero-radius end, so the tip gets no cap.
            b.Tube(anchor + new Vector3(0f, 0.05f, 0f), anchor + new Vector3(0f, -0.07f, 0f), 0.032f, 0f, Bronze, 12);
            b.Ball(anchor + new Vector3(0f, 0.05f, 0f), 0.033f, Bronze);

            // four dark rune bands up the haft
            foreach (float ry in new[]{0.35f, 0.62f, 0.89f, 1.16f}) {
                // Radius 0.0285 is just over the haft's 0.026, so each 0.035-high band stands
                // proud of the haft instead of z-fighting with it.
                b.Tube(new Vector3(0f, ry, 0f), new Vector3(0f, ry + 0.035f, 0f), 0.0285f, 0.0285f, Rune, 12);
            }

            // alternating red and green cord bands just above the foot
            for (int i = 0; i < BandCount; i++) {
                // Bands start 0.05 above the foot and step 0.03 while each is 0.024 high, leaving
                // 0.006 gaps: with 6 bands they span -0.40 to -0.226.
                float y0 = ballY + 0.05f + i * 0.03f;
                b.Tube(new Vector3(0f, y0, 0f), new Vector3(0f, y0 + 0.024f, 0f), 0.029f, 0.029f,
                       i % 2 == 0 ? CordRed : CordGreen, 12);
            }

            var mesh = new Mesh { name = "fef_groundwright_rod" };
            mesh.SetVertices(b.V);
            mesh.SetNormals(b.N);
            // Sub hands out submeshes in order of a colour's first use: Ash, Cord, Bronze, Rune,
            // CordRed, CordGreen. The materials made from colors keep that order.
            mesh.subMeshCount = b.T.Count;
            for (int i = 0; i < b.T.Count; i++) mesh.SetTriangles(b.T[i], i);
            mesh.RecalculateBounds();
            colors = b.C.ToArray();
            return mesh;
        }

        // the finished mesh and its materials, once Build has run
        public static Mesh Mesh { get { return s_mesh; } }
        public static Material[] Mats { get { return s_mats; } }

        // Replaces the prefab's own look with the rod model: the prefab's renderers are hidden, one copy
        // of the model goes on the item itself (as seen when dropped) and one under its attach node,
        // turned to lie along the meshes that were there.
        public static void Build(GameObject prefab) {
            if (prefab == null) return;

            var mesh = MakeMesh(out var colors);
            // Taken before the renderers are disabled, and only from the first renderer with a
            // material; with none, MakeMaterial falls back to the Standard shader.
            Material template = null; // the first existing material is the template for the model's materials
            var attach = prefab.transform.Find("attach");

            // the combined bounds of attach's meshes in its local space: the model is turned from +y to
            // the longest axis of those bounds, on the side where their centre lies
            Vector3 standBase = Vector3.up;
            Vector3 standCentre = Vector3.zero;
            if (attach != null) {
                var meshes = attach.GetComponentsInChildren<MeshFilter>(true);
                Bounds? union = null;
                foreach (var f in meshes) {
                    if (f.sharedMesh == null) continue;
                    Bounds lb = f.sharedMesh.bounds;
                    var m = attach.worldToLocalMatrix * f.transform.localToWorldMatrix;
                    var centre = m.MultiplyPoint3x4(lb.center);
                    // A rotated extent can come out negative, hence the absolute values below
                    // before the box is built.
                    var e = m.MultiplyVector(lb.extents);
                    var part = new Bounds(centre, new Vector3(Mathf.Abs(e.x), Mathf.Abs(e.y), Mathf.Abs(e.z)) * 2f);
                    // Bounds is a struct, so the union is copied out, grown and written back.
                    if (union == null) union = part; else { var u = union.Value; u.Encapsulate(part); union = u; }
                }
                if (union != null) {
                    var u = union.Value;
                    var size = u.size;
                    // Ties go to x, then y, so a cube-shaped union leaves the model along +x.
                    standBase = size.x >= size.y && size.x >= size.z ? Vector3.right
                              : size.y >= size.z ? Vector3.up : Vector3.forward;
                    if (Vector3.Dot(u.center, standBase) < 0f) standBase = -standBase; // lie towards where it already points
                }
            }

            // hide the prefab's own renderers, particle systems aside
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                if (renderer is ParticleSystemRenderer) continue;
                // Particle renderers were skipped above, so the template never comes from a
                // particle material.
                if (template == null && renderer.sharedMaterial != null) template = renderer.sharedMaterial;
                renderer.enabled = false;
            }

            // One material per submesh, indexed the same as the mesh's submeshes.
            var mats = colors.Select(c => MakeMaterial(template, c)).ToArray();
            s_mesh = mesh; s_mats = mats;

            // The dropped copy lies on its side, turned 90° about z, and sits 0.05 above the
            // item's origin.
            Add(prefab.transform, mesh, mats, Quaternion.Euler(0f, 0f, 90f), new Vector3(0f, 0.05f, 0f), prefab.layer);
            if (prefab.GetComponent<FefRodDropCheck>() == null)
                prefab.AddComponent<FefRodDropCheck>(); // makes sure a dropped rod shows the model and logs it
            if (attach != null)
                Add(attach, mesh, mats, Quaternion.FromToRotation(Vector3.up, standBase), standCentre, attach.gameObject.layer);
        }

        private static void Add(Transform parent, Mesh mesh, Material[] mats, Quaternion rot, Vector3 pos, int layer) {
            var go = new GameObject("fef_rod_model");
            go.transform.SetParent(parent, false);
            // keep the model full size wherever it is parented, whatever that node's own scale is
            var ps = parent.lossyScale;
            // Inverting the parent's world scale keeps the model at its built size. A parent scale
            // of 0.5 gives 2. The 0.001 floor keeps a zero scale from dividing by zero.
            go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ps.x),
                                                  1f / Mathf.Max(0.001f, ps.y),
                                                  1f / Mathf.Max(0.001f, ps.z));
            go.transform.localRotation = rot;
            go.transform.localPosition = pos;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            go.layer = layer;
        }

        // a copy of the template in one plain colour, without textures or emission
        private static Material MakeMaterial(Material template, Color c) {
            var m = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.black); m.DisableKeyword("_EMISSION"); }
            return m;
        }

        // render the model into the item's icon, far below the world
        public static void RenderIcon(ItemDrop item) {
            if (item == null || s_mesh == null) return;
            var holder = new GameObject("fef_rod_icon");
            // Far below the world, so the icon render doesn't pick up nearby scenery.
            holder.transform.position = new Vector3(0f, -5000f, 0f);
            // the staff is shown tilted
            var tilt = new GameObject("tilt");
            tilt.transform.SetParent(holder.transform, false);
            tilt.transform.localRotation = Quaternion.Euler(0f, 0f, -42f);
            var go = new GameObject("model");
            go.transform.SetParent(tilt.transform, false);
            // thickened across so the thin staff reads at icon size
            go.transform.localScale = new Vector3(2.6f, 1f, 2.6f);
            go.AddComponent<MeshFilter>().sharedMesh = s_mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = s_mats;
            var req = new RenderManager.RenderRequest(holder) {
                Width = 64, Height = 64,
                Rotation = Quaternion.Euler(0f, 180f, 0f),
                FieldOfView = 20f,
                DistanceMultiplier = 1.05f
            };
            if (!RenderManager.Instance.EnqueueRender(req, sprite => {
                // The item may have been destroyed before the render finishes. IconRendered is set
                // only once a sprite has actually been applied.
                if (sprite != null && item != null) {
                    item.m_itemData.m_shared.m_icons = new[] { sprite };
                    IconRendered = true;
                    Jotunn.Logger.LogInfo("Groundwright: rendered the rod's icon from its model");
                }
                // The holder is destroyed on either path: here when the render completes, below
                // when it couldn't be queued.
                if (holder != null) Object.Destroy(holder);
            })) {
                Object.Destroy(holder);
                Jotunn.Logger.LogWarning("Groundwright: couldn't queue the rod's icon");
            }
        }

        // number of cord bands near the foot
        private const int BandCount = 6;

        // a triangle soup with one submesh per colour
        private class Builder {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<List<int>> T = new List<List<int>>();
            public readonly List<Color> C = new List<Color>();
            /// <summary>
            /// Colours are matched exactly, so two parts in the same colour share one submesh and
            /// one material.
            /// </summary>
            public int Sub(Color c) { int i = C.IndexOf(c); if (i >= 0) return i; C.Add(c); T.Add(new List<int>()); return C.Count - 1; }

            public void Tube(Vector3 a, Vector3 b, float r0, float r1, Color c, int seg = 10) {
                int sub = Sub(c);
                var n = (b - a).normalized;
                // The helper axis is swapped for x when the tube runs nearly along y, so the cross
                // product never collapses to zero.
                var u = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                var w = Vector3.Cross(n, u);
                int start = V.Count;
                // seg + 1 rings, with the last repeating the first, so the seam closes without
                // wrapping indices.
                for (int i = 0; i <= seg; i++) {
                    float t = i * Mathf.PI * 2f / seg;
                    var d = u * Mathf.Cos(t) + w * Mathf.Sin(t);
                    V.Add(a + d * r0); N.Add(d);
                    V.Add(b + d * r1); N.Add(d);
                }
                for (int i = 0; i < seg; i++) {
                    int j = start + i * 2;
                    T[sub].AddRange(new[] { j, j + 2, j + 1, j + 1, j + 2, j + 3 });
                }
                Cap(a, -n, r0, u, w, sub, seg);
                Cap(b, n, r1, u, w, sub, seg);
            }
            void Cap(Vector3 c, Vector3 n, float r, Vector3 u, Vector3 w, int s, int seg) {
                // A pointed end, such as the weight's cone tip, gets no cap.
                if (r <= 0.0005f) return;
                int start = V.Count;
                V.Add(c); N.Add(n);
                for (int i = 0; i <= seg; i++) {
                    float t = i * Mathf.PI * 2f / seg;
                    V.Add(c + (u * Mathf.Cos(t) + w * Mathf.Sin(t)) * r); N.Add(n);
                }
                for (int i = 0; i < seg; i++) {
                    // The winding is picked by whether the outward normal agrees with u × w, so
                    // both caps face outward.
                    if (Vector3.Dot(n, Vector3.Cross(u, w)) > 0f) T[s].AddRange(new[] { start, start + 1 + i, start + 2 + i });
                    else T[s].AddRange(new[] { start, start + 2 + i, start + 1 + i });
                }
            }
            public void Ball(Vector3 c, float r, Color col, int seg = 10) {
                int sub = Sub(col);
                int start = V.Count;
                // seg + 1 rows and columns repeat the seam and pole vertices, so row stride is seg
                // + 1, as used for j below.
                for (int la = 0; la <= seg; la++) {
                    for (int lo = 0; lo <= seg; lo++) {
                        float a1 = la * Mathf.PI / seg, a2 = lo * Mathf.PI * 2f / seg;
                        var d = new Vector3(Mathf.Sin(a1) * Mathf.Cos(a2), Mathf.Cos(a1), Mathf.Sin(a1) * Mathf.Sin(a2));
                        V.Add(c + d * r); N.Add(d);
                    }
                }
                for (int la = 0; la < seg; la++) {
                    for (int lo = 0; lo < seg; lo++) {
                        int i = start + la * (seg + 1) + lo, j = i + seg + 1;
                        T[sub].AddRange(new[] { i, i + 1, j, i + 1, j + 1, j });
                    }
                }
            }
        }
    }

    // On start, makes sure an item carrying the rod model shows it, adding a copy if none is shown,
    // and logs where it is and what it found
    public class FefRodDropCheck : MonoBehaviour {
        /// <summary>
        /// These are shared across every rod in the world, not per instance.
        /// </summary>
        public static int Seen, Fixed;
        public static string Last = "";
        void Start() {
            if (GetComponent<ItemDrop>() == null || FefRodModel.Mesh == null) return;
            Seen++;
            int ours = 0, theirs = 0;
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) {
                var mf = r.GetComponent<MeshFilter>();
                // Only renderers showing the shared rod mesh are counted; the prefab's own hidden
                // renderers are left alone.
                if (mf == null || mf.sharedMesh != FefRodModel.Mesh) continue;
                theirs++;
                if (!r.gameObject.activeSelf) r.gameObject.SetActive(true);
                if (!r.enabled) r.enabled = true;
                // A copy can be enabled and active itself yet stay hidden under an inactive
                // parent; only copies shown in the hierarchy count.
                if (r.gameObject.activeInHierarchy) ours++;
            }
            if (ours == 0) {
                // none of the models is shown: add one directly under the item
                var go = new GameObject("fef_rod_model_drop");
                go.transform.SetParent(transform, false);
                var ps = transform.lossyScale;
                go.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, ps.x),
                                                      1f / Mathf.Max(0.001f, ps.y),
                                                      1f / Mathf.Max(0.001f, ps.z));
                go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                go.transform.localPosition = new Vector3(0f, 0.05f, 0f);
                go.AddComponent<MeshFilter>().sharedMesh = FefRodModel.Mesh;
                go.AddComponent<MeshRenderer>().sharedMaterials = FefRodModel.Mats;
                go.layer = gameObject.layer;
                Fixed++;
            }
            float groundY = 0f;
            // When no height is found, the height over the ground is left out of the report.
            bool onGround = Heightmap.GetHeight(transform.position, out groundY);
            Last = "rod in the world at " + transform.position.ToString("0.0")
                 + (onGround ? " (" + (transform.position.y - groundY).ToString("+0.00;-0.00") + " m over the ground)" : "")
                 + ", scale " + transform.lossyScale.x.ToString("0.00")
                 + ", its models " + theirs + " (" + ours + " shown" + (ours == 0 ? ", one added" : "")
                 + "), active " + gameObject.activeInHierarchy;
            Jotunn.Logger.LogInfo("Groundwright: " + Last);
        }
    }
}
