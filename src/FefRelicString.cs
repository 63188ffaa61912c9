/*
 * Builds a thin tube mesh for a bowstring and keeps it updated as the parent FefBowFlex reports
 * its draw amount. Each LateUpdate reads Shown, and when it has moved by more than Radius since
 * the last build, it calls Build. Build bends the two nock points back, adds a midpoint pulled
 * toward the chest, and in storm mode adds two coils. It then sweeps a six-sided ring along each
 * polyline into one dynamic mesh. ApplyVanilla makes the string reuse the bow's first shared
 * material, swapping in a pale texture through a property block and copying the bow's layer and
 * lighting flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public class FefRelicString : MonoBehaviour
    {
        public const float Radius = 0.002f, StormRadius = 0.004f;
        /// <summary>
        /// Starts at -9 so the first LateUpdate always differs from any draw by more than Radius
        /// and triggers a build.
        /// </summary>
        private float m_last = -9f;
        /// <summary>
        /// Readable note of which material path ApplyVanilla took; only ApplyVanilla writes it.
        /// </summary>
        public string Active = "none";
        public bool Storm;
        /// <summary>
        /// NockA and NockB are the rest-pose string ends, set from outside this class; Build writes
        /// EndA and EndB with the bent ends it actually used.
        /// </summary>
        public Vector3 NockA, NockB, EndA, EndB;

        // -------------- mesh (real vertices so Outline/Selection sees it) --------------
        private FefBowFlex m_flex;
        /// <summary>
        /// Created lazily in Build and destroyed in OnDestroy, because this component owns it
        /// rather than an asset.
        /// </summary>
        private Mesh m_mesh;
        /// <summary>
        /// Build records the shortest and longest normal length here; every normal is normalized,
        /// so both come out near 1 when no ring is degenerate.
        /// </summary>
        public float NormalMin, NormalMax;

        public float LastDraw { get { return m_last; } }

        /// <summary>
        /// d is the draw amount and every offset scales linearly with it, so d = 0 gives a straight
        /// string between the two nocks.
        /// </summary>
        public void Build(float d)
        {
            // The mesh is created once and attached to a MeshFilter if there is one; MarkDynamic
            // hints that it is rewritten often, since every draw change rebuilds it.
            if (m_mesh == null)
            {
                m_mesh = new Mesh { name = "fef_bowstring" };
                m_mesh.MarkDynamic();
                var mf = GetComponent<MeshFilter>();
                if (mf != null) mf.sharedMesh = m_mesh;
            }
            m_last = d;
            float back = -0.10f * d;              // string pushes back toward the bow
            float arc = 0.06f * d;
            float chest = 0.5f * d;

            Vector3 a0 = NockA, b0 = NockB;
            // Each end's weight is the square of its height over 0.85, clamped at 1. Example:
            // NockA.y = 0.425 gives 0.5, so wA = 0.25; with d = 1 that end moves 0.025 back in z
            // and 0.06 × 0.25 × 0.5 = 0.0075 toward zero in y, so high tips bend more than ends
            // near the grip.
            float wA = Mathf.Clamp01(Mathf.Abs(a0.y) / 0.85f); wA *= wA;
            float wB = Mathf.Clamp01(Mathf.Abs(b0.y) / 0.85f); wB *= wB;
            a0.z += back * wA; a0.y -= Mathf.Sign(a0.y) * arc * wA * Mathf.Clamp01(Mathf.Abs(NockA.y) / 0.85f);
            b0.z += back * wB; b0.y -= Mathf.Sign(b0.y) * arc * wB * Mathf.Clamp01(Mathf.Abs(NockB.y) / 0.85f);
            EndA = a0; EndB = b0;
            // The middle point lies between the rest nocks and is pulled back in z by half the
            // draw, for example 0.5 units at d = 1.
            Vector3 mid = (NockA + NockB) * 0.5f; mid.z -= chest;

            var polylines = new List<Vector3[]> { new[] { a0, mid, b0 } };
            // Each coil starts 12% of the way from an end toward the middle, steps 0.035 sideways
            // and 0.012 back toward its end, and bows ±0.006 in z at its midpoint.
            if (Storm)
            {
                // storm string adds two slack extra coils
                Vector3 ca = Vector3.Lerp(a0, mid, 0.12f), cb = Vector3.Lerp(b0, mid, 0.12f);
                Vector3 aA = ca + new Vector3(0.035f, 0, 0), aB = cb + new Vector3(-0.035f, 0, 0);
                Vector3 m1 = aA + (a0 - ca).normalized * 0.012f, m2 = aB + (b0 - cb).normalized * 0.012f;
                polylines.Add(new[] { ca, Vector3.Lerp(ca, m1, 0.5f) + new Vector3(0, 0, 0.006f), m1 });
                polylines.Add(new[] { cb, Vector3.Lerp(cb, m2, 0.5f) + new Vector3(0, 0, -0.006f), m2 });
            }

            float r = Storm ? StormRadius : Radius;
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var tris = new List<int>(); var uvs = new List<Vector2>();
            // Every polyline point gets a ring of N vertices; the main string's three points give
            // 18 vertices.
            const int N = 6;
            foreach (var line in polylines)
            {
                int baseV = verts.Count;
                for (int i = 0; i < line.Length; i++)
                {
                    // The tangent uses a one-sided difference at the two ends and a central
                    // difference at inner points.
                    Vector3 dir = i == 0 ? line[1] - line[0] : (i == line.Length - 1 ? line[i] - line[i - 1] : line[i + 1] - line[i - 1]);
                    // The helper axis switches to up when the tangent lies nearly along x, so the
                    // cross product never collapses toward zero; nx and ny then span the ring's
                    // plane.
                    Vector3 t = dir.normalized, nx = Vector3.Cross(t, Mathf.Abs(t.x) < 0.9f ? Vector3.right : Vector3.up).normalized, ny = Vector3.Cross(t, nx);
                    // The main string keeps the full radius; the coils taper from 0.7 to 0.35 of
                    // it over their three points, i.e. from 0.0028 to 0.0014 with StormRadius.
                    float rr = r * (line == polylines[0] ? 1f : 0.7f * (1f - 0.5f * i / (line.Length - 1)));
                    for (int k = 0; k < N; k++)
                    {
                        float ang = 2f * Mathf.PI * k / N; Vector3 v = nx * Mathf.Cos(ang) + ny * Mathf.Sin(ang);
                        verts.Add(line[i] + v * rr); norms.Add(v.normalized);
                        // UVs stay inside the 0.45 to 0.55 square, so the mesh samples only the
                        // middle of whatever texture the material carries.
                        uvs.Add(new Vector2(0.45f + 0.10f * (k / (float)N), 0.45f + 0.10f * i / (line.Length - 1)));
                    }
                }
                // Each pair of neighbouring rings is joined by N quads.
                for (int i = 0; i < line.Length - 1; i++) for (int k = 0; k < N; k++)
                    {
                        int v0 = baseV + i * N + k, v1 = baseV + i * N + (k + 1) % N, v2 = baseV + (i + 1) * N + k, v3 = baseV + (i + 1) * N + (k + 1) % N;
                        // Every quad is emitted in both windings, so the tube shows from either
                        // side whatever the face culling; that is 12 indices per quad, 144 for the
                        // main string.
                        tris.Add(v0); tris.Add(v2); tris.Add(v1); tris.Add(v1); tris.Add(v2); tris.Add(v3);
                        tris.Add(v0); tris.Add(v1); tris.Add(v2); tris.Add(v1); tris.Add(v3); tris.Add(v2);
                    }
            }
            var nvArr = verts.ToArray(); var nnArr = norms.ToArray();
            // Clear comes first, so a new vertex array of a different size is never checked
            // against the old triangle indices.
            m_mesh.Clear(); m_mesh.vertices = nvArr; m_mesh.triangles = tris.ToArray(); m_mesh.normals = nnArr;
            {
                float mn = 9f, mx = 0f;
                foreach (var nn in nnArr)
                {
                    float ln = nn.magnitude;
                    if (ln < mn) mn = ln;
                    if (ln > mx) mx = ln;
                }
                NormalMin = mn; NormalMax = mx;
                var uvArr = uvs.ToArray(); var cols = new Color[nvArr.Length];
                // White vertex colours keep shaders that multiply by vertex colour from tinting
                // the string.
                for (int i = 0; i < nvArr.Length; i++) cols[i] = Color.white;
                m_mesh.uv = uvArr; m_mesh.colors = cols;
                // Tangents are recalculated after normals and UVs are assigned, because they
                // depend on both; bounds are recalculated to follow the new vertices for culling.
                m_mesh.RecalculateTangents(); m_mesh.RecalculateBounds();
            }
        }

        /// <summary>
        /// Returns a one-line text of a material's name, shader and common properties; any property
        /// the shader lacks is skipped or shown as '-'.
        /// </summary>
        public static string Describe(Material m)
        {
            if (m == null) return "null";
            // The texture lookup is wrapped so that a failing read leaves tex null, and the text
            // shows '-'.
            Texture tex = null; try { tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null; } catch { }
            string s = m.name + " shader " + (m.shader != null ? m.shader.name : "-")
                     + " _Color " + (m.HasProperty("_Color") ? m.GetColor("_Color").ToString("F3") : "-")
                     + " _MainTex " + (tex != null ? tex.name : "-");
            if (m.HasProperty("_EmissionColor")) s += " _EmissionColor " + m.GetColor("_EmissionColor").ToString("F3");
            if (m.HasProperty("_Metallic")) s += " _Metallic " + m.GetFloat("_Metallic").ToString("F2");
            if (m.HasProperty("_Glossiness")) s += " _Glossiness " + m.GetFloat("_Glossiness").ToString("F2");
            if (m.HasProperty("_Smoothness")) s += " _Smoothness " + m.GetFloat("_Smoothness").ToString("F2");
            if (m.HasProperty("_GlossMapScale")) s += " _GlossMapScale " + m.GetFloat("_GlossMapScale").ToString("F2");
            return s + " renderQueue " + m.renderQueue + " keywords [" + string.Join(",", m.shaderKeywords) + "]";
        }

        /// <summary>
        /// One-line text of a renderer's layer, light and shadow flags and material count, plus the
        /// mesh of a skinned renderer or of its MeshFilter.
        /// </summary>
        public static string DescribeRenderer(Renderer r)
        {
            if (r == null) return "null";
            Material[] ms = r.sharedMaterials;
            string extra = "";
            Mesh mesh = ((r as SkinnedMeshRenderer) != null) ? ((SkinnedMeshRenderer)r).sharedMesh
                      : (r.GetComponent<MeshFilter>() != null ? r.GetComponent<MeshFilter>().sharedMesh : null);
            if (mesh != null) extra = " mesh " + mesh.name + " submeshes " + mesh.subMeshCount;
            return r.name + " layer " + r.gameObject.layer + " shadowCasting " + r.shadowCastingMode
                 + " receiveShadows " + r.receiveShadows + " lightProbeUsage " + r.lightProbeUsage
                 + " reflectionProbeUsage " + r.reflectionProbeUsage + " motionVectors " + r.motionVectorGenerationMode
                 + " materials " + ms.Length + extra;
        }

        /// <summary>
        /// Takes the first non-null shared material of the bow's renderer. With no MeshRenderer
        /// here, no bow renderer or no material, the string keeps its own material and only Active
        /// records why.
        /// </summary>
        public void ApplyVanilla(Renderer vanilla, Color pale)
        {
            var mr = GetComponent<MeshRenderer>();
            if (mr == null || vanilla == null) { Active = "own material (no vanilla renderer found)"; return; }
            Material[] ms = vanilla.sharedMaterials;
            Material vmat = null;
            for (int i = 0; i < ms.Length; i++) if (ms[i] != null && vmat == null) vmat = ms[i];
            if (vmat == null) { Active = "own material (vanilla renderer has no material)"; return; }
            mr.sharedMaterial = vmat;
            // The pale texture is static: it is built once from the first call's colour, with
            // alpha forced to 1, and every string shares it; later calls reuse it as it is.
            if (s_pale == null)
            {
                s_pale = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Color pp = new Color(pale.r, pale.g, pale.b, 1f); s_pale.SetPixels(new[] { pp, pp, pp, pp }); s_pale.Apply(); s_pale.name = "fef_bowstring_pale";
                s_pale.filterMode = FilterMode.Point;
            }
            // A property block overrides texture, tint and emission for this renderer only,
            // leaving the bow's shared material unchanged; reading the existing block first keeps
            // any overrides already on it.
            var mpb = new MaterialPropertyBlock();
            mr.GetPropertyBlock(mpb);
            if (vmat.HasProperty("_MainTex")) mpb.SetTexture("_MainTex", s_pale);
            if (vmat.HasProperty("_Color")) mpb.SetColor("_Color", Color.white);
            if (vmat.HasProperty("_EmissionColor")) mpb.SetColor("_EmissionColor", Color.black);
            mr.SetPropertyBlock(mpb);
            // the string takes the bow's layer and light/shadow settings
            gameObject.layer = vanilla.gameObject.layer;
            mr.lightProbeUsage = vanilla.lightProbeUsage; mr.reflectionProbeUsage = vanilla.reflectionProbeUsage;
            mr.receiveShadows = vanilla.receiveShadows;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Active = "vanilla shared material " + vmat.name + " (" + vanilla.name + ") + property block pale texture; renderer flags copied, shadow casting Off";
        }

        static Texture2D s_pale;

        void LateUpdate()   // after the bow driver has posed it
        {
            if (m_flex == null) m_flex = GetComponentInParent<FefBowFlex>();
            float want = m_flex != null && m_flex.Shown >= 0f ? m_flex.Shown : 0f;
            // A missing FefBowFlex or a negative Shown counts as a draw of 0. The mesh is rebuilt
            // only when the draw has moved by more than Radius (0.002) since the last build, so an
            // unchanged draw causes no rebuild.
            if (Mathf.Abs(want - m_last) > Radius) Build(want);
        }

        /// <summary>
        /// The mesh was created at runtime, so it is destroyed together with the component.
        /// </summary>
        void OnDestroy() { if (m_mesh != null) Destroy(m_mesh); }
    }
}
