/*
 * Renders one or two d20 dice on a stage far above the world, using a disabled orthographic camera
 * that draws into a shared render texture. Ensure creates a single host that survives scene loads.
 * Build lazily creates the font, both dice meshes, the camera, the texture and the lights, either
 * in the first pre-warm step or on the first Roll or DebugPose. Number atlases are baked per
 * body/ink colour pair and cached under a colour key, asynchronously during pre-warm and
 * synchronously otherwise. Roll sets shared state (start time, spin length, numbers) that
 * LateUpdate reads every frame to tumble, settle and render the dice.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
namespace FairyRace
{
    /// <summary>
    /// Renders a tumbling d20 (and an optional second die) into a render texture that the HUD
    /// shows. The die settles on the rolled number.
    /// </summary>
    public class FefDice3D : MonoBehaviour
    {
        /// <summary>
        /// A culling mask of int.MinValue is only bit 31 (0x80000000), so the cameras and lights
        /// below see nothing but objects on this layer.
        /// </summary>
        public const int Layer = 31;
        /// <summary>
        /// 2:1 texture; with orthographic size 1.25 the view is 2.5 units tall and 5 units wide.
        /// </summary>
        public const int W = 512, H = 256;
        /// <summary>
        /// Set once by Ensure; every static entry point works through this instance.
        /// </summary>
        private static FefDice3D s_inst;
        public static RenderTexture Rt;
        /// <summary>Why the 3D dice could not be built; ends up in the bug report.</summary>
        public static string LastError = "";

        /// <summary>
        /// Per-die state: the GameObject, its material, the rest-pose tables built by MakeDie, and
        /// the slerp endpoints and tumble axis used by Drive.
        /// </summary>
        private class Die
        {
            public GameObject Go;
            public Material Mat;
            /// <summary>Face index to world normal / up at rest, and face-index-of-number.</summary>
            public Vector3[] Normals = new Vector3[20];
            /// <summary>
            /// Indexed by face, both filled by MakeDie; Showing uses them to turn a face towards
            /// the camera.
            /// </summary>
            public Vector3[] Ups = new Vector3[20];
            /// <summary>
            /// Indexed by number 1..20; entry 0 is never filled.
            /// </summary>
            public int[] FaceOfNumber = new int[21];
            public Quaternion From, To, Spin = Quaternion.identity;
            /// <summary>
            /// Random tumble axis, chosen per roll in Prepare.
            /// </summary>
            public Vector3 Axis;
        }

        /// <summary>
        /// m_a is the main die; m_b is shown only when a roll passes a second number of 0 or more.
        /// </summary>
        private Die m_a, m_b;
        private Camera m_cam;
        private GameObject m_stage;
        /// <summary>
        /// m_tried is set as Build starts, so a build that fails or returns early is not retried;
        /// m_ok turns true only once the build has finished.
        /// </summary>
        private bool m_ok, m_tried;
        private Material m_textMat;
        private Font m_font;

        /// <summary>Timings of the pre-warm steps and bakes.</summary>
        public static float WarmLastMs, WarmMaxMs;
        /// <summary>
        /// Holds the slowest time seen for each pre-warm step 0..5.
        /// </summary>
        public static readonly float[] WarmMs = new float[6];
        public static readonly List<string> BakeTimes = new List<string>();
        /// <summary>
        /// -1 means no pre-warm was asked for; 0..5 are pending steps; 6 means done or abandoned.
        /// </summary>
        private int m_warmStep = -1;
        private float m_warmAt;

        /// <summary>The stage sits far away from the world.</summary>
        private static readonly Vector3 Origin = new Vector3(0f, 10000f, 0f);

        /// <summary>
        /// Counts the renders done by LateUpdate.
        /// </summary>
        public static int Frames;
        public static bool Ready => s_inst != null && s_inst.m_ok && Rt != null;

        /// <summary>The dice live on their own object that survives scene loads.</summary>
        public static void Ensure()
        {
            // Idempotent: later calls keep the first host.
            if (s_inst != null) { return; }
            GameObject go = new GameObject("FEF_Dice3D");
            UnityEngine.Object.DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefDice3D>();
        }

        /// <summary>
        /// Build order matters: the stage must exist before MakeDie parents the dice to it, and the
        /// layer pass runs last so that it covers every child.
        /// </summary>
        private void Build()
        {
            // Helper: a directional light under the stage that lights only the dice layer and
            // casts no shadows.
            void L(string n, Vector3 euler, float i, Color c)
            {
                GameObject go = new GameObject(n);
                go.transform.SetParent(m_stage.transform, false);
                go.transform.localRotation = Quaternion.Euler(euler);
                Light l = go.AddComponent<Light>();
                l.type = LightType.Directional; l.intensity = i; l.color = c;
                l.cullingMask = int.MinValue; l.shadows = LightShadows.None;
            }
            // Set before anything that can fail, so that Roll and Update do not call Build again
            // after a failed attempt.
            m_tried = true;
            try
            {
                // Vanilla's own game font, through Jotunn.
                m_font = null;
                // GUIManager access is guarded on its own; any failure falls through to the
                // built-in fonts.
                try { m_font = GUIManager.Instance?.AveriaSerifBold; } catch { }
                if (m_font == null) { m_font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
                if (m_font == null) { m_font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
                if (m_font == null)
                {
                    LastError = "no font";
                    return;
                }
                // One copy of the font material, shared by every TextMesh number in every bake.
                m_textMat = new Material(m_font.material);

                m_stage = new GameObject("fef_dice_stage");
                m_stage.transform.position = Origin;
                // One stage, one camera, the dice - built once for the life of the game.
                UnityEngine.Object.DontDestroyOnLoad(m_stage);

                // Both dice are built now, even though the second is only shown for two-dice
                // rolls.
                m_a = MakeDie("fef_die_a");
                m_b = MakeDie("fef_die_b");

                GameObject camGo = new GameObject("fef_dice_cam");
                camGo.transform.SetParent(m_stage.transform, false);
                camGo.transform.localPosition = new Vector3(0, 0, -10);
                camGo.transform.localRotation = Quaternion.identity;
                m_cam = camGo.AddComponent<Camera>();
                // Disabled, so the camera draws only on explicit Render() calls from LateUpdate,
                // the pre-warm and DebugPose.
                m_cam.enabled = false;
                m_cam.orthographic = true;
                m_cam.orthographicSize = 1.25f;
                m_cam.cullingMask = int.MinValue;
                m_cam.clearFlags = CameraClearFlags.SolidColor;
                // Zero alpha, so the HUD shows only the dice over its own background.
                m_cam.backgroundColor = new Color(0, 0, 0, 0);
                m_cam.renderingPath = RenderingPath.Forward;
                m_cam.allowHDR = false;
                // The camera sits at local z = -10 and the dice at z = 0, so the 1..20 clip range
                // holds them.
                m_cam.nearClipPlane = 1f;
                m_cam.farClipPlane = 20f;

                // 24-bit depth buffer and 4x MSAA for the HUD image.
                Rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32);
                Rt.name = "fef_dice_rt";
                Rt.antiAliasing = 4;
                Rt.Create();
                m_cam.targetTexture = Rt;

                // Key, fill and rim lights; only their angles, strengths and tints differ.
                L("fef_dice_key", new Vector3(35, -30, 0), 1.0f, new Color(1f, 0.96f, 0.90f));
                L("fef_dice_fill", new Vector3(-20, 150, 0), 0.5f, new Color(0.75f, 0.80f, 1f));
                L("fef_dice_rim", new Vector3(10, 180, 0), 0.35f, Color.white);
                // Puts the dice, the camera and the lights on layer 31 so the bit-31 culling masks
                // match them.
                foreach (Transform t in m_stage.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = Layer; }
                m_ok = true;
                Jotunn.Logger.LogInfo("Dice: 3D d20 ready (font " + m_font.name + ")");
            }
            catch (Exception ex)
            {
                // Recorded for the bug report; m_ok stays false, so Roll does nothing and the
                // pre-warm stops.
                LastError = ex.Message;
                Jotunn.Logger.LogWarning("Dice 3D: " + ex);
                m_ok = false;
            }
        }

        // ---------------------------------------------------------------
        // Atlas layout: the twenty numbers sit in a 5x4 grid of 256px cells.
        // ---------------------------------------------------------------
        private const int Cols = 5;
        private const int Rows = 4;
        /// <summary>
        /// The atlas is 1280x1024, which is 5 columns by 4 rows of 256 px cells.
        /// </summary>
        private const int Cell = 256;

        /// <summary>Where the face triangle's corners sit inside its cell.</summary>
        private static readonly Vector2 UvTop = new Vector2(0.5f, 0.94f);
        /// <summary>
        /// Cell-local 0..1 coordinates. The triangle is symmetric about x = 0.5, so its centroid is
        /// at x 0.5, y (0.94+0.15+0.15)/3 ≈ 0.413.
        /// </summary>
        private static readonly Vector2 UvLeft = new Vector2(0.05f, 0.15f);
        private static readonly Vector2 UvRight = new Vector2(0.95f, 0.15f);

        /// <summary>
        /// Maps a number and a cell-local point to atlas UV. Rows count down from the top, and
        /// columns count in from the right edge (u = 1 - ...). Example: number 7 gives i 6, col 1,
        /// row 1; UvTop then gives u = 1 - 1.5/5 = 0.7 and v = (2 + 0.94)/4 = 0.735.
        /// </summary>
        private static Vector2 CellUv(int number, Vector2 local)
        {
            int i = number - 1, col = i % Cols, row = i / Cols;
            return new Vector2(1f - (col + local.x) / Cols, (Rows - 1 - row + local.y) / Rows);
        }

        private static string KeyOf(Color body, Color ink)
        {
            // Twelve hex digits. Colours that are equal at 8 bits per channel share a key, and so
            // share an atlas.
            return ColorUtility.ToHtmlStringRGB(body) + ColorUtility.ToHtmlStringRGB(ink);
        }

        // ---------------------------------------------------------------
        // Geometry. Twelve icosahedron vertices at (0,±1,±phi),(±1,±phi,0),(±phi,0,±1); the
        // faces are the vertex triples at edge length, and opposite faces sum to 21.
        // ---------------------------------------------------------------
        private Die MakeDie(string name)
        {
            // Builds a unit icosahedron mesh with flat faces and a numbered UV for each face. It
            // also fills the rest-pose tables.
            Die d = new Die();
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            List<Vector3> v = new List<Vector3>
            {
                new Vector3(-1, phi, 0), new Vector3(1, phi, 0), new Vector3(-1, -phi, 0),
                new Vector3(1, -phi, 0), new Vector3(0, -1, phi), new Vector3(0, 1, phi),
                new Vector3(0, -1, -phi), new Vector3(0, 1, -phi), new Vector3(phi, 0, -1),
                new Vector3(phi, 0, 1), new Vector3(-phi, 0, -1), new Vector3(-phi, 0, 1)
            };
            // Vertices are put on the unit sphere, so face centres and edge lengths all share one
            // scale.
            for (int i = 0; i < v.Count; i++) { v[i] = v[i].normalized; }

            // v[0] and v[1] are (-1,phi,0) and (1,phi,0), an adjacent pair, so their distance is
            // the edge length.
            float edge = (v[0] - v[1]).magnitude;
            List<int[]> faces = new List<int[]>();
            // Tests all 220 vertex triples and keeps those whose three sides are all edge length
            // (within 0.01). This finds the 20 faces in index order.
            for (int i = 0; i < 12; i++)
            {
                for (int j = i + 1; j < 12; j++)
                {
                    for (int k = j + 1; k < 12; k++)
                    {
                        if (Mathf.Abs((v[i] - v[j]).magnitude - edge) > 0.01f) { continue; }
                        if (Mathf.Abs((v[i] - v[k]).magnitude - edge) > 0.01f) { continue; }
                        if (Mathf.Abs((v[j] - v[k]).magnitude - edge) > 0.01f) { continue; }
                        faces.Add(new[] { i, j, k });
                    }
                }
            }
            List<Vector3> centres = faces.Select(t => (v[t[0]] + v[t[1]] + v[t[2]]) / 3f).ToList();

            int[] number = new int[20];
            int next = 1;
            // Pairs each unnumbered face with its opposite face. Face i gets next (1..10) and the
            // opposite face gets 21 - next, so face 0 is 1 and its opposite is 20.
            for (int i = 0; i < 20; i++)
            {
                if (number[i] != 0) { continue; }
                // Ascending dot product, so First() is the face whose centre points most nearly
                // the other way (dot ≈ -1).
                int o = Enumerable.Range(0, 20).OrderBy(j => Vector3.Dot(centres[i].normalized, centres[j].normalized)).First();
                number[i] = next;
                number[o] = 21 - next;
                next++;
            }

            List<Vector3> ov = new List<Vector3>();
            List<Vector2> ouv = new List<Vector2>();
            List<int> oidx = new List<int>();
            // Three vertices per face with no sharing, so each face has its own UVs and flat
            // normals. Face f uses vertices 3f..3f+2, which DebugPose relies on.
            for (int f = 0; f < 20; f++)
            {
                int[] t = faces[f];
                Vector3 n = centres[f].normalized;
                Vector3 a = v[t[0]];
                Vector3 e = (a - centres[f]).normalized;                    // up on the face
                // r lies in the face plane across e. After the swap, b has the smaller projection
                // on r and gets UvLeft, and c gets UvRight.
                Vector3 r = Vector3.Cross(e, -n);
                Vector3 b = v[t[1]], c = v[t[2]];
                if (Vector3.Dot(b - centres[f], r) > Vector3.Dot(c - centres[f], r))
                {
                    Vector3 s = b; b = c; c = s;                            // left stays left
                }
                d.Normals[f] = n;
                d.Ups[f] = e;
                // The inverse of number[], used by Showing to look a face up from a number.
                d.FaceOfNumber[number[f]] = f;

                int at = ov.Count;
                ov.Add(a); ouv.Add(CellUv(number[f], UvTop));
                ov.Add(c); ouv.Add(CellUv(number[f], UvRight));
                ov.Add(b); ouv.Add(CellUv(number[f], UvLeft));
                // The index order follows the sign of the cross product against the outward
                // normal, so all twenty triangles get the same winding relative to their outside
                // whatever order the vertices came in.
                if (Vector3.Dot(Vector3.Cross(c - a, b - a), n) > 0) { oidx.Add(at); oidx.Add(at + 2); oidx.Add(at + 1); }
                else { oidx.Add(at); oidx.Add(at + 1); oidx.Add(at + 2); }
            }

            Mesh mesh = new Mesh();
            mesh.name = "fef_d20";
            mesh.SetVertices(ov);
            mesh.SetUVs(0, ouv);
            mesh.SetTriangles(oidx, 0);
            // Vertices are not shared, so the recalculated normals are flat per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            d.Go = new GameObject(name);
            d.Go.transform.SetParent(m_stage.transform, false);
            d.Go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer rend = d.Go.AddComponent<MeshRenderer>();
            // White tint, so the atlas shows its own colours.
            d.Mat = FefRealmBuild.GroundMaterial(Texture2D.whiteTexture);
            // Guarded, since the shader may lack these properties.
            if (d.Mat.HasProperty("_Glossiness")) { d.Mat.SetFloat("_Glossiness", 0.55f); }
            if (d.Mat.HasProperty("_Color")) { d.Mat.SetColor("_Color", Color.white); }
            rend.sharedMaterial = d.Mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            // Hidden until Prepare shows the die for a roll or a render.
            d.Go.SetActive(false);
            return d;
        }

        // ---------------------------------------------------------------
        // Paint. The numbers are TextMesh text baked into an atlas per colour pair.
        // ---------------------------------------------------------------

        private static readonly Color Crimson = new Color(0.36f, 0.03f, 0.05f);
        /// <summary>
        /// The main die uses Crimson/Gold and the second die Stone/Bone. Nat20 and Nat1 colour
        /// pairs replace the main die's atlas when it lands on 20 or 1.
        /// </summary>
        private static readonly Color Gold = new Color(0.95f, 0.75f, 0.25f);
        private static readonly Color Stone = new Color(0.30f, 0.28f, 0.27f);
        private static readonly Color Bone = new Color(0.95f, 0.92f, 0.85f);
        private static readonly Color Nat20 = new Color(0.72f, 0.50f, 0.10f);
        private static readonly Color Nat20Ink = new Color(0.18f, 0.08f, 0.03f);
        private static readonly Color Nat1 = new Color(0.08f, 0.07f, 0.08f);
        private static readonly Color Nat1Ink = new Color(0.85f, 0.20f, 0.15f);

        /// <summary>
        /// Baked atlases by KeyOf key. m_baking holds keys with a readback in flight, and
        /// m_asyncFailed holds keys whose readback errored and must bake synchronously.
        /// </summary>
        private readonly Dictionary<string, Texture2D> m_atlas = new Dictionary<string, Texture2D>();
        private readonly HashSet<string> m_baking = new HashSet<string>();
        private readonly HashSet<string> m_asyncFailed = new HashSet<string>();

        // ------------------------------------------------------------
        // Atlas bakes and reads back at once. BakeAsync reads the bake back with
        // AsyncGPUReadback and composites the atlas from the raw RGBA bytes when the request
        // arrives; without async readback support, or after a failed request for that atlas,
        // it falls back to the synchronous bake.
        // ------------------------------------------------------------
        private Texture2D Atlas(Color body, Color ink)
        {
            // A destroyed texture compares equal to null in Unity, so a stale entry is baked
            // again.
            string key = KeyOf(body, ink);
            if (m_atlas.TryGetValue(key, out Texture2D cached) && cached != null) { return cached; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            RenderTexture rt = RenderBake(body, ink, out GameObject root);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D tex = NewAtlasTex(key);
            // ReadPixels copies from RenderTexture.active, so the previous active target is
            // restored right after.
            tex.ReadPixels(new Rect(0, 0, 1280, 1024), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            UnityEngine.Object.Destroy(root);
            // Finish masks the edges, uploads the texture and caches it, so the next call with
            // this pair returns at once.
            Finish(key, tex, tex.GetPixels32());
            BakeTimes.Add(key + ": " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms (read at once)");
            return tex;
        }

        /// <summary>True when the atlas is ready now; false while its bake is in flight.</summary>
        private bool BakeAsync(Color body, Color ink)
        {
            // Called once per frame by Update until it returns true. A pending key returns false.
            // An errored key takes the synchronous path on the next call and returns true.
            string key = KeyOf(body, ink);
            if (m_atlas.TryGetValue(key, out Texture2D ready) && ready != null) { return true; }
            if (m_baking.Contains(key)) { return false; }
            if (!SystemInfo.supportsAsyncGPUReadback || m_asyncFailed.Contains(key))
            {
                Atlas(body, ink);
                return true;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            RenderTexture rt = RenderBake(body, ink, out GameObject root);
            // Marked in flight only after the render, and before the request whose callback clears
            // the mark.
            m_baking.Add(key);
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
            {
                // Cleared first, so that every exit (error, early return or exception) lets a
                // later call either retry or fall back.
                m_baking.Remove(key);
                try
                {
                    if (req.hasError)
                    {
                        m_asyncFailed.Add(key);
                        Jotunn.Logger.LogWarning("Dice: async bake failed for " + key + " - baking it the slow way");
                        return;
                    }
                    // A synchronous Atlas call, such as Paint during a roll, may have baked this
                    // key in the meantime; that result is kept and the readback is dropped.
                    if (m_atlas.ContainsKey(key)) { return; }
                    NativeArray<Color32> data = req.GetData<Color32>();
                    // The readback buffer is valid only inside the callback, so the pixels are
                    // copied out into a managed array.
                    Color32[] px = new Color32[data.Length];
                    data.CopyTo(px);
                    Finish(key, NewAtlasTex(key), px);
                    BakeTimes.Add(key + ": " + sw.Elapsed.TotalMilliseconds.ToString("0") + " ms to arrive (async)");
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("Dice async bake: " + e.Message); }
                finally
                {
                    // Runs on every path, so the temporary texture and the bake objects never
                    // outlive the request.
                    RenderTexture.ReleaseTemporary(rt);
                    if (root != null) { UnityEngine.Object.Destroy(root); }
                }
            });
            return false;
        }

        private static Texture2D NewAtlasTex(string key)
        {
            // Mipmaps are on, and Finish fills them through Apply(true).
            Texture2D tex = new Texture2D(1280, 1024, TextureFormat.RGBA32, true);
            tex.name = "fef_d20_" + key;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>Renders the twenty numbers, one per cell of the 5x4 grid, in the ink colour
        /// over the body colour.</summary>
        private RenderTexture RenderBake(Color body, Color ink, out GameObject root)
        {
            // Offset 200 units along x, outside the dice camera's 5-unit-wide view, even while an
            // async bake leaves these objects alive.
            root = new GameObject("fef_dice_bake");
            root.transform.SetParent(m_stage.transform, false);
            root.transform.localPosition = new Vector3(200f, 0f, 0f);

            GameObject camGo = new GameObject("cam");
            camGo.transform.SetParent(root.transform, false);
            camGo.transform.localPosition = new Vector3(0, 0, -10);
            Camera cam = camGo.AddComponent<Camera>();
            cam.enabled = false;
            cam.orthographic = true;
            // 2 gives 4 units of height (4 rows), and the 1280x1024 aspect gives 5 units of width
            // (5 columns), so each unit is one 256 px cell.
            cam.orthographicSize = 2f;                    // The whole 5x4 grid, nothing more.
            cam.cullingMask = int.MinValue;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = body;
            cam.renderingPath = RenderingPath.Forward;
            cam.allowHDR = false;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 20f;

            // Makes sure the digit and dot glyphs are in the font texture at this size and style
            // before the TextMeshes build.
            m_font.RequestCharactersInTexture("0123456789.", 96, FontStyle.Bold);

            for (int n = 1; n <= 20; n++)
            {
                int i = n - 1, col = i % 5, row = i / 5;
                GameObject t = new GameObject("n" + n);
                t.transform.SetParent(root.transform, false);
                float topV = (UvTop.y + UvLeft.y + UvRight.y) / 3f;             // the face centre on its cell
                // Centres each number on its cell's triangle centroid. Example: n = 7 (col 1, row
                // 1) sits at (-1.0, -2 + 1 + 0.413 ≈ -0.587).
                t.transform.localPosition = new Vector3(-2.5f + col + 0.5f, -2f + row + topV, 0);

                TextMesh tm = t.AddComponent<TextMesh>();
                tm.font = FefLoc.Font(m_font);
                tm.fontSize = 96;
                tm.characterSize = 0.027f;
                tm.anchor = TextAnchor.MiddleCenter;
                tm.alignment = TextAlignment.Center;
                tm.fontStyle = FontStyle.Bold;
                tm.color = ink;
                tm.text = FefLoc.L((n == 6 || n == 9) ? n + "." : n.ToString());  // a dot tells 6 from 9.
                t.GetComponent<MeshRenderer>().sharedMaterial = m_textMat;
            }
            // The bake camera culls to layer 31 like the dice camera, so the numbers need the
            // layer too.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = Layer; }

            // The caller must release this temporary texture: Atlas does so at once, and BakeAsync
            // does so in its callback.
            RenderTexture rt = RenderTexture.GetTemporary(1280, 1024, 24, RenderTextureFormat.ARGB32);
            rt.antiAliasing = 1;
            cam.targetTexture = rt;
            cam.Render();
            // Detached after the single render, so the texture can go back to the pool.
            cam.targetTexture = null;
            return rt;
        }

        /// <summary>Darkens every pixel within 5 px of its cell's face triangle edges and makes
        /// it opaque, then uploads the atlas. FlipBake reverses the pixels first.</summary>
        public static bool FlipBake = false;
        /// <summary>
        /// FlipBake runs before the mask, so the edge lines are drawn at the pixels' final
        /// positions. Pixel order is row by row, 1280 per row.
        /// </summary>
        private void Finish(string key, Texture2D tex, Color32[] px)
        {
            if (FlipBake) { Array.Reverse(px); }
            int w = 1280;
            byte[] sep = EdgeMask();
            // Pixel (x,y) is local (x%256, y%256) in its cell; every cell shares one mask.
            for (int y = 0; y < 1024; y++)
            {
                // Start of this pixel's row in the 256x256 mask.
                int mr = (y % 256) * 256;
                for (int x = 0; x < w; x++)
                {
                    byte k = sep[mr + x % 256];
                    // 255 means at least 5 px from every edge; such pixels keep their colour and
                    // alpha.
                    if (k == 255) { continue; }
                    int i = y * w + x;
                    Color32 c = px[i];
                    // Scales RGB by k/255. The strongest darkening, k 140, turns red 200 into
                    // 200*140/255 = 109.
                    px[i] = new Color32((byte)(c.r * k / 255), (byte)(c.g * k / 255), (byte)(c.b * k / 255), 255);
                }
            }
            tex.SetPixels32(px);
            // Uploads the pixels and rebuilds the mipmaps.
            tex.Apply(true);
            m_atlas[key] = tex;
        }

        /// <summary>Rebakes a resident atlas (0: crimson/gold, else stone/bone) and counts the
        /// pixels that changed by more than 8 in any channel; -1 when there is nothing to
        /// compare.</summary>
        public static int CompareBake(int which)
        {
            // Rebakes synchronously into a fresh texture. Only RGB is compared, and only over the
            // shorter pixel array.
            if (s_inst == null || !s_inst.m_ok) { return -1; }
            Color body = which == 0 ? Crimson : Stone;
            Color ink = which == 0 ? Gold : Bone;
            string key = KeyOf(body, ink);
            if (!s_inst.m_atlas.TryGetValue(key, out Texture2D old) || old == null) { return -1; }
            // Removed first, or Atlas would just return the cached texture.
            s_inst.m_atlas.Remove(key);
            Texture2D fresh = s_inst.Atlas(body, ink);
            Color32[] a = old.GetPixels32(), b = fresh.GetPixels32();
            int n = 0;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                if (Mathf.Abs(a[i].r - b[i].r) > 8 || Mathf.Abs(a[i].g - b[i].g) > 8 || Mathf.Abs(a[i].b - b[i].b) > 8) { n++; }
            }
            // Dice still showing the old atlas switch to the new one.
            foreach (var d in new[] { s_inst.m_a, s_inst.m_b })
                if (d != null && d.Mat != null && d.Mat.mainTexture == old) { d.Mat.mainTexture = fresh; }
            // Destroyed only after the dice have been moved off it.
            UnityEngine.Object.Destroy(old);
            return n;
        }

        /// <summary>
        /// Built once and then reused for every bake.
        /// </summary>
        private static byte[] s_edgeMask;
        private static byte[] EdgeMask()
        {
            // Distance from p to segment i-j, found by clamping the projection onto the segment to
            // 0..1.
            static float Edge(Vector2 p, Vector2 i, Vector2 j)
            {
                Vector2 e = j - i;
                float t = Mathf.Clamp01(Vector2.Dot(p - i, e) / e.sqrMagnitude);
                return (p - (i + e * t)).magnitude;
            }
            if (s_edgeMask != null) { return s_edgeMask; }
            // One 256x256 table shared by every cell.
            byte[] m = new byte[256 * 256];
            // Triangle corners in cell pixels: top (128, 240.64), left (12.8, 38.4), right (243.2,
            // 38.4).
            Vector2 u = UvTop * 256f, l = UvLeft * 256f, r = UvRight * 256f;
            for (int py = 0; py < 256; py++)
            {
                for (int px = 0; px < 256; px++)
                {
                    // Measured from the pixel centre.
                    Vector2 p = new Vector2(px + 0.5f, py + 0.5f);
                    float d = Mathf.Min(Edge(p, u, l), Mathf.Min(Edge(p, l, r), Edge(p, r, u)));
                    // Distance is measured to the segments, so the band lies on both sides of each
                    // edge. It runs from 0.55*254 ≈ 140 on the line to 197 at 2.5 px; at 5 px or
                    // more the value is 255, which Finish skips.
                    m[py * 256 + px] = d < 5f ? (byte)Mathf.RoundToInt(Mathf.Lerp(0.55f, 1f, d / 5f) * 254f) : (byte)255;
                }
            }
            return s_edgeMask = m;
        }

        /// <summary>Pre-warm: after a delay, builds the stage, bakes the four atlases and does one
        /// render, a step per frame, so live rolls only swap textures.</summary>
        public static bool Warm => s_inst != null && s_inst.m_warmStep >= 6;
        public static void PreWarm(float delay = 3f)
        {
            Ensure();
            // Only the first call starts the countdown; later calls, even with a different delay,
            // change nothing.
            if (s_inst.m_warmStep < 0) { s_inst.m_warmStep = 0; s_inst.m_warmAt = Time.unscaledTime + delay; }
        }
        private void Update()
        {
            // Steps run one per frame, in unscaled time, so a paused game still warms up.
            if (m_warmStep < 0 || m_warmStep >= 6 || Time.unscaledTime < m_warmAt) { return; }
            var step = System.Diagnostics.Stopwatch.StartNew();
            // Stays true unless a bake reports itself in flight. If an exception is thrown, the
            // step is still counted as done and skipped.
            bool done = true;
            try
            {
                switch (m_warmStep)
                {
                    case 0: // One-time build: font, both dice and the camera.
                        if (!m_tried) { Build(); }
                        // A failed build ends the pre-warm at once, without timing this step.
                        if (!m_ok) { m_warmStep = 6; return; }
                        EdgeMask();
                        break;
                    case 1: done = BakeAsync(Crimson, Gold); break;
                    case 2: done = BakeAsync(Stone, Bone); break;
                    case 3: done = BakeAsync(Nat20, Nat20Ink); break;
                    case 4: done = BakeAsync(Nat1, Nat1Ink); break;
                    // m_start is 0 until a roll sets it. The render uses the real camera and the
                    // Crimson/Gold atlas, and the die is hidden again right after.
                    case 5: // One render, unless a roll is already running.
                        if (m_start <= 0f)
                        {
                            Prepare(m_a, 0f, 1f);
                            Paint(m_a, Crimson, Gold);
                            m_cam.Render();
                            m_a.Go.SetActive(false);
                        }
                        break;
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Dice pre-warm step " + m_warmStep + ": " + e.Message); }
            WarmLastMs = (float)step.Elapsed.TotalMilliseconds;
            // Step 5 still indexes within WarmMs, since the increment comes after this line.
            WarmMs[m_warmStep] = Mathf.Max(WarmMs[m_warmStep], WarmLastMs);
            WarmMaxMs = Mathf.Max(WarmMaxMs, WarmLastMs);
            if (done)
            {
                m_warmStep++;
                if (m_warmStep == 6) { Jotunn.Logger.LogInfo("Dice: pre-warmed (slowest step " + WarmMaxMs.ToString("0") + " ms)"); }
            }
        }

        // ---------------------------------------------------------------
        // Spin. Tumble about a random axis until the spin time is up, then ease into the rest
        // pose for the shown number. Nat 20 and nat 1 swap the die's atlas at the landing.
        // ---------------------------------------------------------------
        public static void Roll(int face, int other, float spin)
        {
            // Builds synchronously when the pre-warm has not built the stage yet, and does nothing
            // if the build failed. A negative other means a single die; spin is the tumbling time
            // in seconds.
            Ensure();
            if (!s_inst.m_tried) { s_inst.Build(); }
            if (!s_inst.m_ok) { return; }
            s_inst.Start2(face, other, spin);
        }

        private float m_start, m_spin;
        private int m_face, m_other;
        private float m_settleA = -1f, m_settleB = -1f;

        private void Start2(int face, int other, float spin)
        {
            // Only the main number is clamped; the second number is clamped later by Showing.
            m_face = Mathf.Clamp(face, 1, 20);
            m_other = other;
            m_spin = spin;
            m_start = Time.unscaledTime;
            // Clearing the settle times makes Drive pick fresh rest poses for this roll.
            m_settleA = m_settleB = -1f;
            // With two dice the main die moves to x = -1.15 and the smaller second die (scale
            // 0.78) sits at 1.25; a single die is centred.
            Prepare(m_a, m_other >= 0 ? -1.15f : 0f, 1f);
            if (m_other >= 0) { Prepare(m_b, 1.25f, 0.78f); }
            else { m_b.Go.SetActive(false); }
            // Paint may bake synchronously here if the pre-warm has not cached the atlas.
            Paint(m_a, Crimson, Gold);
            if (m_other >= 0) { Paint(m_b, Stone, Bone); }
        }

        private void Prepare(Die d, float x, float scale)
        {
            d.Go.SetActive(true);
            d.Go.transform.localPosition = new Vector3(x, 0f, 0f);
            d.Go.transform.localScale = Vector3.one * scale;
            // A random start orientation and tumble axis for every roll.
            d.Go.transform.localRotation = UnityEngine.Random.rotationUniform;
            d.Axis = UnityEngine.Random.onUnitSphere;
        }

        private void Paint(Die d, Color body, Color ink)
        {
            // Bakes synchronously on a cache miss; on later frames the texture is only assigned
            // when it differs.
            Texture2D atlas = Atlas(body, ink);
            if (d.Mat.mainTexture != atlas) { d.Mat.mainTexture = atlas; }
        }

        /// <summary>The rotation that turns the number's face towards the camera, upright.</summary>
        private Quaternion Showing(Die d, int number)
        {
            int f = d.FaceOfNumber[Mathf.Clamp(number, 1, 20)];
            // LookRotation maps +z to -n and +y to up, so its inverse turns the face normal n to
            // -z, towards the camera at z = -10, with the face's top corner pointing up on screen.
            return Quaternion.Inverse(Quaternion.LookRotation(-d.Normals[f], d.Ups[f]));
        }

        private void Drive(Die d, int number, ref float settleAt, float t, float speed)
        {
            // The inactive second die of a single-die roll is skipped, so its number is never
            // used.
            if (!d.Go.activeSelf) { return; }
            Transform tr = d.Go.transform;
            if (t < m_spin)
            {
                // The spin rate falls linearly to 35% over the spin time. Example: speed 900
                // halfway through gives 900*0.675 = 607.5 degrees per second. The 0.01 floor
                // avoids dividing by a zero spin.
                float slow = Mathf.Lerp(1f, 0.35f, t / Mathf.Max(0.01f, m_spin));
                tr.localRotation = Quaternion.AngleAxis(speed * slow * Time.unscaledDeltaTime, d.Axis) * tr.localRotation;
                return;
            }
            if (settleAt < 0f)
            {
                // The first frame after the spin freezes From, and picks the target pose with a
                // random twist of up to 12 degrees either way about z.
                settleAt = Time.unscaledTime;
                d.From = tr.localRotation;
                d.To = Showing(d, number) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-12f, 12f));
            }
            float k = Mathf.Clamp01((Time.unscaledTime - settleAt) / 0.28f);
            // An ease-out cubic over 0.28 s: halfway through (k 0.5) the die is 1 - 0.125 = 87.5%
            // of the way to rest.
            k = 1f - (1f - k) * (1f - k) * (1f - k);
            tr.localRotation = Quaternion.Slerp(d.From, d.To, k);
        }

        private void LateUpdate()
        {
            // Does nothing until the build succeeds.
            if (!m_ok) { return; }
            float t = Time.unscaledTime - m_start;
            // 3.5 s after the spin ends, both dice are hidden once and rendering stops until the
            // next roll.
            if (t >= m_spin + 3.5f)
            {
                if (m_a.Go.activeSelf) { m_a.Go.SetActive(false); m_b.Go.SetActive(false); }
                return;
            }
            Drive(m_a, m_face, ref m_settleA, t, 900f);
            // The second die spins the other way and a bit slower.
            Drive(m_b, m_other, ref m_settleB, t, -760f);
            if (t >= m_spin)
            {
                // Runs on every frame after the spin, but Paint reassigns the texture only once,
                // and the atlas comes from the cache when the pre-warm baked it.
                if (m_face == 20) { Paint(m_a, Nat20, Nat20Ink); }
                else if (m_face == 1) { Paint(m_a, Nat1, Nat1Ink); }
            }
            // The dice get their own flat ambient light and no fog, just for this render.
            Color ambient = RenderSettings.ambientLight;
            AmbientMode mode = RenderSettings.ambientMode;
            bool fog = RenderSettings.fog;
            try
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.3f, 0.29f, 0.29f);
                RenderSettings.fog = false;
                m_cam.Render();
                Frames++;
            }
            finally
            {
                RenderSettings.ambientLight = ambient;
                RenderSettings.ambientMode = mode;
                RenderSettings.fog = fog;
            }
        }

        /// <summary>Shows both dice at rest on the given numbers and reports where the first
        /// die's face for that number lands on screen.</summary>
        public static string DebugPose(int face, int other)
        {
            // Poses are set directly, without tumbling. Setting m_start 100 s back with zero spin
            // makes LateUpdate treat the roll as over and hide the dice, so only this explicit
            // render shows them.
            Ensure();
            if (!s_inst.m_tried) { s_inst.Build(); }
            if (!s_inst.m_ok) { return "not built"; }
            FefDice3D dice = s_inst;
            dice.m_face = face;
            dice.m_other = other;
            dice.m_spin = 0f;
            dice.m_start = Time.unscaledTime - 100f;
            dice.Prepare(dice.m_a, -1.15f, 1f);
            dice.Prepare(dice.m_b, 1.25f, 0.78f);
            dice.Paint(dice.m_a, Crimson, Gold);
            dice.Paint(dice.m_b, Stone, Bone);
            dice.m_a.Go.transform.localRotation = dice.Showing(dice.m_a, face);
            dice.m_b.Go.transform.localRotation = dice.Showing(dice.m_b, other);
            dice.m_cam.Render();
            Mesh mesh = dice.m_a.Go.GetComponent<MeshFilter>().sharedMesh;
            int f = dice.m_a.FaceOfNumber[face];
            StringBuilder sb = new StringBuilder("face " + f + " for " + face + ": ");
            for (int i = 0; i < 3; i++)
            {
                // Face f owns vertices 3f..3f+2: index 0 is the top corner, 1 the right corner and
                // 2 the left.
                Vector3 world = dice.m_a.Go.transform.TransformPoint(mesh.vertices[f * 3 + i]);
                Vector3 screen = dice.m_cam.WorldToScreenPoint(world);
                sb.Append("v" + i + " uv " + mesh.uv[f * 3 + i].ToString("F3") + " screen " + screen.x.ToString("F0") + "," + screen.y.ToString("F0") + "; ");
            }
            return sb.ToString();
        }

        /// <summary>The first baked atlas, for diagnostics.</summary>
        public static Texture2D LastAtlas
        {
            // Null when no instance exists or no atlas has been cached.
            get { return s_inst != null && s_inst.m_atlas.Count > 0 ? s_inst.m_atlas.Values.First() : null; }
        }

        /// <summary>What the dice look like, for the bug report.</summary>
        public static Texture2D Snapshot()
        {
            // Copies the current contents of Rt into a new texture that the caller owns. The
            // previous active render target is restored afterwards.
            if (Rt == null) { return null; }
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = Rt;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, W, H), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            return tex;
        }
    }
}
