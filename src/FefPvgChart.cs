/*
 * Builds temporary colour and lighting test targets beside the stage, photographs each with
 * FefSelfTest180.Shot and writes a JSON sidecar describing every patch (board, kind, name, sRGB
 * albedo, world centre, normal, size) so the image can be measured afterwards. Cmd is the single
 * entry point: it reads a subcommand and a tag from its argument array, refuses to run unless the
 * stage is on, and either builds the default patch chart plus a shadow board or hands off to the
 * gloss, std or std2 variants. The default path records the last spawned creature's shader in
 * s_creShader, and GlossCmd reads that field, so a default chart run must come before a gloss run.
 * Each routine parents its objects under one root that a finally block destroys, waits a frame and
 * a short delay before shooting, and reports results as text lines added to the caller's list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Holds no state apart from s_creShader and ShaderNames; every chart routine is a coroutine
    /// built on the shared helpers N, V, Solid and Unlit.
    /// </summary>
    public static class FefPvgChart
    {
        /// <summary>
        /// Linear reflectances for the grey patches, indexed by column 0 to 5; Cmd converts each to
        /// gamma space before use, so 0.18 becomes about 0.461 per channel in the patch texture.
        /// Must stay parallel to GreyName and hold six entries, since the column loops run to 5.
        /// </summary>
        public static readonly float[] GreyLin = { 0.18f, 0.80f, 0.20f, 0.070f, 0.020f, 0.0030f };
        /// <summary>
        /// Labels used in patch object names and JSON; entry i names GreyLin[i].
        /// </summary>
        public static readonly string[] GreyName = { "grey18", "grey80", "grey20", "grey07", "grey02", "grey003" };
        /// <summary>
        /// Colours used directly as sRGB albedo on the odd rows; indexed by column and paired with
        /// ColName, so both need six entries in the same order.
        /// </summary>
        public static readonly Color[] Cols = {
            new Color(0.8f, 0.05f, 0.05f),  //red
            new Color(0.05f, 0.6f, 0.1f),   //green
            new Color(0.05f, 0.1f, 0.8f),   //blue
            new Color(0.85f, 0.75f, 0.05f), //yellow
            new Color(0.9f, 0.9f, 0.9f),    //white
            new Color(0.03f, 0.03f, 0.03f), //black
        };
        public static readonly string[] ColName = { "red", "green", "blue", "yellow", "white", "black" };
        /// <summary>
        /// Filled by the default Cmd path with the creature, piece and unlit shader names it found,
        /// and copied into the chart JSON; keeps its last value between runs.
        /// </summary>
        public static string ShaderNames = "";

        /// <summary>
        /// Shader of the last spawned creature, chosen by the default Cmd path and reused by the
        /// creature rows, the shadow board and GlossCmd; null when nothing was spawned or no
        /// creature material has _MainTex.
        /// </summary>
        private static Shader s_creShader;

        /// <summary>
        /// Invariant-culture number text with up to five decimals and no trailing zeros, e.g.
        /// 0.461352 gives "0.46135" and 1 gives "1", so the JSON never gets a comma as decimal
        /// separator.
        /// </summary>
        private static string N(float f) { return f.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture); }
        /// <summary>
        /// Vector as a JSON array built from N, e.g. (1, 0.5, 0) gives "[1,0.5,0]".
        /// </summary>
        private static string V(Vector3 v) { return "[" + N(v.x) + "," + N(v.y) + "," + N(v.z) + "]"; }

        //solid 4x4 tile material of the given colour
        private static Material Solid(Shader sh, Color srgb)
        {
            // A null shader yields null instead of a material; callers test for that and fall back
            // to Unlit.
            if (sh == null) return null;
            var m = new Material(sh);
            // The colour goes in as a 4x4 texture and _Color is forced to white below, so the
            // texture alone sets albedo; the final false in the constructor marks the texture as
            // sRGB data rather than linear.
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
            var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = srgb;
            t.SetPixels(px);
            t.Apply();
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", t);
            // Each property is set only when the shader has it, so shaders with different property
            // sets all end up with a white tint, no metalness and zero smoothness.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_MetalGloss")) m.SetFloat("_MetalGloss", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0f);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            return m;
        }

        //unlit reference material
        private static Material Unlit(Color srgb, int queue)
        {
            // Uses Sprites/Default when found, otherwise Unlit/Color; the tint carries the colour.
            var m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color"));
            if (m.HasProperty("_Color")) m.SetColor("_Color", srgb);
            // The back panels use queue 2900 and unlit patches 3000 plus their index, so patches
            // are drawn after their panel.
            m.renderQueue = queue;
            return m;
        }

        /// <summary>
        /// a[1] picks the mode case-insensitively (gloss, std, std2, anything else gives the
        /// default chart) and a[2] supplies the tag; p is not used here. Results and failures go
        /// into res as text lines.
        /// </summary>
        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            // Keeps only letters and digits of the tag so it can go into file names, e.g. "run-1!"
            // becomes "run1"; an empty result falls back to "main".
            string tag = a.Length > 2 ? new string(a[2].Where(char.IsLetterOrDigit).ToArray()) : "main";
            if (tag.Length == 0) tag = "main";
            // The StageOn test applies to every mode, since it comes before the dispatch.
            if (!FefDevLoop.StageOn) { res.Add("FAIL chart: stage on first"); yield break; }
            // Subcommands are matched before s_creShader is reset, so gloss still sees the shader
            // from the previous default run.
            if (a.Length > 1 && a[1].ToLowerInvariant() == "gloss") { yield return GlossCmd(tag, res); yield break; }
            if (a.Length > 1 && a[1].ToLowerInvariant() == "std") { yield return StdCmd(tag, res); yield break; }
            if (a.Length > 1 && a[1].ToLowerInvariant() == "std2") { yield return Std2Cmd(tag, res); yield break; }
            // Takes the first shader, in renderer and material order, whose material has _MainTex
            // among the last spawn's renderers, inactive ones included.
            s_creShader = null;
            if (FefDevLoop.LastSpawn != null)
                foreach (var cr in FefDevLoop.LastSpawn.GetComponentsInChildren<Renderer>(true))
                    foreach (var mm in cr.sharedMaterials)
                        if (mm != null && mm.shader != null && mm.HasProperty("_MainTex") && s_creShader == null) s_creShader = mm.shader;
            // Written as key=value pairs separated by semicolons, with "none" for each shader not
            // found.
            ShaderNames = "creature=" + (s_creShader != null ? s_creShader.name : "none")
                        + ";piece=" + (Shader.Find("Custom/Piece") != null ? "Custom/Piece" : "none")
                        + ";unlit=" + (Shader.Find("Sprites/Default") != null ? "Sprites/Default" : "none");
            // Every chart object is parented under this root, which the finally block destroys
            // when the steps finish or throw.
            var root = new GameObject("FEF_Chart");
            // The chart sits 30 m along x from the stage position and 1.6 m up; all board
            // positions below are offsets from this origin.
            Vector3 origin = FefDevLoop.StagePos + new Vector3(30f, 1.6f, 0f);
            var patches = new List<string>();
            try
            {
                // Sizes in metres; with six columns the step is 0.23 and each board is 6 × 0.23 +
                // 0.03 = 1.41 m square, leaving a 0.03 m border.
                float pw = 0.2f, gap = 0.03f;                //patch size + gap
                float step = pw + gap;
                float bw = 6f * step + gap, bh = 6f * step + gap;
                // Two identical boards 2.2 m apart: shade keeps the identity rotation, while sun
                // is pitched by -70 degrees about x so its face turns mostly upward.
                foreach (var board in new[] { (name: "shade", cx: -1.1f, rot: Quaternion.identity), (name: "sun", cx: 1.1f, rot: Quaternion.Euler(-70f, 0f, 0f)) })
                {
                    var b = new GameObject("board_" + board.name).transform;
                    b.SetParent(root.transform, false);
                    b.position = origin + new Vector3(board.cx, 0f, 0f);
                    b.rotation = board.rot;
                    var back = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;   //back panel
                    back.SetParent(b, false);
                    back.localScale = new Vector3(bw, bh, 0.02f);
                    back.localPosition = new Vector3(0f, 0f, -0.02f);
                    // Mid-grey unlit backing 0.02 m behind the patch plane at queue 2900; its
                    // collider is removed like those of the patches.
                    back.GetComponent<Renderer>().sharedMaterial = Unlit(new Color(0.5f, 0.5f, 0.5f), 2900);
                    UnityEngine.Object.Destroy(back.GetComponent<Collider>());
                    for (int row = 0; row < 6; row++)
                    for (int col = 0; col < 6; col++)
                    {
                        // Row layout: rows 0 and 1 use Custom/Piece ("lit"), rows 2 and 3 are
                        // unlit, rows 4 and 5 use the creature shader ("cre"); even rows are greys
                        // and odd rows colours.
                        bool unlit = row == 2 || row == 3;
                        bool solid = row >= 4;
                        bool grey = row % 2 == 0;
                        // Greys are encoded from linear to gamma space, e.g. GreyLin 0.18 gives
                        // about 0.461 per channel; colour rows use Cols unchanged.
                        Color srgb = grey ? Color.white * Mathf.LinearToGammaSpace(GreyLin[col]) : Cols[col];
                        // Multiplying Color.white by a float also scales alpha, so alpha is
                        // restored to 1 here.
                        srgb.a = 1f;
                        string lbl = grey ? GreyName[col] : ColName[col];
                        var pt = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                        string lighting = unlit ? "unlit" : solid ? "cre" : "lit";
                        pt.name = board.name + "_" + lighting + "_" + lbl;
                        pt.SetParent(b, false);
                        // Column centre: col 0 sits at -0.705 + 0.03 + 0.1 = -0.575 and col 5 at
                        // +0.575, so the grid is centred on the board.
                        float lx = -bw / 2f + gap + pw / 2f + col * step;
                        // Row 0's centre is at +0.575 and each further row steps 0.23 down.
                        float ly = bh / 2f - gap - pw / 2f - row * step;    //row 0 at top
                        pt.localScale = new Vector3(pw, pw, 0.01f);
                        pt.localPosition = new Vector3(lx, ly, 0f);
                        var rend = pt.GetComponent<Renderer>();
                        // Unlit patches get queue 3000 plus the number of patches already made on
                        // both boards, so no two of them share a queue.
                        Material mat = unlit ? Unlit(srgb, 3000 + patches.Count)
                                     : solid ? Solid(s_creShader, srgb)
                                     : Solid(Shader.Find("Custom/Piece"), srgb);
                        // When Solid returns null because the shader was not found, the patch is
                        // still drawn unlit and its kind gets "-missing", so the JSON shows the
                        // substitution.
                        if (mat == null) { lighting += "-missing"; mat = Unlit(srgb, 3000 + patches.Count); }
                        rend.sharedMaterial = mat;
                        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        UnityEngine.Object.Destroy(pt.GetComponent<Collider>());
                        // One JSON object per patch, holding its world centre and the board's
                        // forward vector as normal, so image pixels can be matched to albedo and
                        // orientation.
                        patches.Add("{\"board\":\"" + board.name + "\",\"kind\":\"" + lighting + "\",\"name\":\"" + lbl + "\""
                            + ",\"srgb\":[" + N(srgb.r) + "," + N(srgb.g) + "," + N(srgb.b) + "]"
                            + ",\"center\":" + V(pt.position) + ",\"normal\":" + V(b.forward) + ",\"size\":" + N(pw) + "}");
                    }
                }
                // One frame plus half a second pass after building, before the photo is taken.
                yield return null;
                yield return new WaitForSeconds(0.5f);
                Vector3 target = origin + new Vector3(0f, 0f, 0f);
                // Camera direction from the target, mostly +z with a slight rise; the eye sits at
                // origin + dir × 6.6 and looks back at the origin between the two boards.
                Vector3 dir = new Vector3(0f, 0.08f, 1f).normalized;
                float dist = 6.6f, fov = 40f; int px = 1024;
                Vector3 eye = target + dir * dist;
                // PhotoDir is created if absent before the first shot.
                Directory.CreateDirectory(FefDevLoop.PhotoDir);
                string tname = "chart_creature_" + tag;
                FefSelfTest180.Shot(tname + ".jpg", eye, target, fov, px, FefDevLoop.PhotoDir);
                // Lists the type names of every Behaviour on the main camera, or an empty string
                // when there is no camera.
                var cam = Utils.GetMainCamera();                          //behaviours on the main camera at shot time
                // The sun forward falls back to the zero vector when there is no EnvMan or
                // directional light.
                string json = "{\"tag\":\"" + tag + "\",\"eye\":" + V(eye) + ",\"target\":" + V(target)
                    + ",\"fovDeg\":" + N(fov) + ",\"px\":" + px + ",\"shaders\":\"" + ShaderNames + "\""
                    + ",\"origin\":" + V(origin) + ",\"stagePos\":" + V(FefDevLoop.StagePos)
                    + ",\"sunForward\":" + V(EnvMan.instance != null && EnvMan.instance.m_dirLight != null ? EnvMan.instance.m_dirLight.transform.forward : Vector3.zero)
                    + ",\"mainCameraPostBehaviours\":\"" + string.Join(",", cam != null ? cam.GetComponents<Behaviour>().Select(c => c.GetType().Name).ToArray() : new string[0]) + "\""
                    + ",\"patches\":[" + string.Join(",", patches.ToArray()) + "]}";
                // UTF-8 without a byte-order mark; the JSON shares the photo's base name.
                File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + ".json"), json, new UTF8Encoding(false));
                // This first result line is added before the shadow board is built, so it stays in
                // res even if the shadow step fails.
                res.Add("ok chart " + tag + " -> " + tname + ".jpg (" + patches.Count + " patches)");

                // ---- shadow board: creature-material rows behind an occluder ----
                Vector3 sunF = EnvMan.instance != null && EnvMan.instance.m_dirLight != null
                    ? EnvMan.instance.m_dirLight.transform.forward : new Vector3(0f, -0.7f, 0.7f);
                // Shadow board 10 m further along x, pitched like the sun board; its sun direction
                // above falls back to (0,-0.7,0.7) rather than zero, because the occluder is
                // placed along it.
                Vector3 o2 = origin + new Vector3(10f, 0f, 0f);
                var lay = new GameObject("board_shadow").transform;
                lay.SetParent(root.transform, false);
                lay.position = o2;
                lay.rotation = Quaternion.Euler(-70f, 0f, 0f);
                var back2 = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                back2.SetParent(lay, false);
                back2.localScale = new Vector3(bw, bh, 0.02f);
                back2.localPosition = new Vector3(0f, 0f, -0.02f);
                back2.GetComponent<Renderer>().sharedMaterial = Unlit(new Color(0.5f, 0.5f, 0.5f), 2900);
                // The backing casts no shadow, so only the occluder can darken the patches.
                back2.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                UnityEngine.Object.Destroy(back2.GetComponent<Collider>());
                var patches2 = new List<string>();
                // Only the creature-shader rows are rebuilt; they keep their row 4 and 5
                // positions, so the top four rows of this board stay empty.
                for (int row = 4; row < 6; row++)                                 //the creature-material rows
                for (int col = 0; col < 6; col++)
                {
                    bool grey = row % 2 == 0;
                    Color srgb = grey ? Color.white * Mathf.LinearToGammaSpace(GreyLin[col]) : Cols[col];
                    srgb.a = 1f;
                    string lbl = grey ? GreyName[col] : ColName[col];
                    var pt = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                    pt.name = "shadow_cre_" + lbl;
                    pt.SetParent(lay, false);
                    float lx = -bw / 2f + gap + pw / 2f + col * step;
                    float ly = bh / 2f - gap - pw / 2f - row * step;
                    pt.localScale = new Vector3(pw, pw, 0.01f);
                    pt.localPosition = new Vector3(lx, ly, 0f);
                    Material mat = Solid(s_creShader, srgb);
                    // A fallback material here leaves the kind as "cre" in the JSON.
                    if (mat == null) mat = Unlit(srgb, 3000 + patches2.Count);
                    pt.GetComponent<Renderer>().sharedMaterial = mat;
                    pt.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // Patches receive shadows but cast none, so any shadow on them comes from the
                    // occluder.
                    pt.GetComponent<Renderer>().receiveShadows = true;
                    UnityEngine.Object.Destroy(pt.GetComponent<Collider>());
                    patches2.Add("{\"board\":\"shadow\",\"kind\":\"cre\",\"name\":\"" + lbl + "\""
                        + ",\"srgb\":[" + N(srgb.r) + "," + N(srgb.g) + "," + N(srgb.b) + "]"
                        + ",\"center\":" + V(pt.position) + ",\"normal\":" + V(lay.forward) + ",\"size\":" + N(pw) + "}");
                }
                //occluder 3 m from the board toward the sun
                var slab = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                slab.name = "occluder";
                slab.SetParent(root.transform, false);
                // Three metres from the board centre back along the sun direction, so the sun ray
                // through the occluder's centre lands on the board centre; LookRotation turns its
                // thin z side along that ray.
                slab.position = o2 - sunF.normalized * 3f;
                slab.rotation = Quaternion.LookRotation(sunF.normalized);
                slab.localScale = new Vector3(0.9f, 0.9f, 0.12f);
                // Uses the creature shader in dark grey when available, otherwise unlit at queue
                // 3100; its shadow casting is left at the primitive's default.
                slab.GetComponent<Renderer>().sharedMaterial = Solid(s_creShader, new Color(0.2f, 0.2f, 0.2f)) ?? Unlit(new Color(0.2f, 0.2f, 0.2f), 3100);
                // Layer 0 is used when nothing was spawned; every transform under the shadow board
                // and the occluder get the same layer.
                int layer = FefDevLoop.LastSpawn != null ? FefDevLoop.LastSpawn.layer : 0;   //board + occluder get the creature layer
                foreach (var t in lay.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
                slab.gameObject.layer = layer;
                yield return null;
                yield return new WaitForSeconds(0.5f);
                // Same view direction and distance as the first shot, now aimed at the shadow
                // board's centre.
                Vector3 eye2 = o2 + dir * dist;
                // "shadow" is appended directly to the tag, e.g. tag main gives
                // chart_creature_mainshadow.
                string tname2 = "chart_creature_" + tag + "shadow";
                FefSelfTest180.Shot(tname2 + ".jpg", eye2, o2, fov, px, FefDevLoop.PhotoDir);
                string json2 = "{\"tag\":\"" + tag + "shadow\",\"eye\":" + V(eye2) + ",\"target\":" + V(o2)
                    + ",\"fovDeg\":" + N(fov) + ",\"px\":" + px
                    + ",\"sunForward\":" + V(sunF) + ",\"occluder\":" + V(slab.transform.position)
                    + ",\"patches\":[" + string.Join(",", patches2.ToArray()) + "]}";
                File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname2 + ".json"), json2, new UTF8Encoding(false));
                res.Add("ok chart shadow board -> " + tname2 + ".jpg");
            }
            finally { UnityEngine.Object.Destroy(root); }
        }

        //-------------------------------------------------------------------------------------------------
        // gloss board — grey spheres in the creature shader at rising gloss, metallic off (top) and on (bottom)
        //-------------------------------------------------------------------------------------------------
        private static IEnumerator GlossCmd(string tag, List<string> res)
        {
            // s_creShader is set only by a default chart run; without one, or if that run found no
            // creature shader, gloss stops here.
            if (s_creShader == null)
            {
                res.Add("FAIL chart gloss: spawn a creature first (its shader is the one measured)");
                yield break;
            }
            var root = new GameObject("FEF_ChartGloss");
            try
            {
                // Six gloss steps per row; row 0 gets metallic 0 and row 1 metallic 1.
                float[] gls = { 0.0f, 0.10f, 0.25f, 0.50f, 0.75f, 1.0f };
                float ps = 0.30f, gap = 0.26f;
                // The gloss board sits 50 m along x from the stage, apart from the default chart
                // at 30 m and the std boards at 70 m.
                Vector3 o = FefDevLoop.StagePos + new Vector3(50f, 1.6f, 0f);
                var patches = new List<string>();
                // Linear 0.35 grey encoded to gamma; alpha is reset because the multiply scales it
                // too.
                Color grey = Color.white * Mathf.LinearToGammaSpace(0.35f);
                grey.a = 1f;
                for (int mrow = 0; mrow < 2; mrow++)
                    for (int gi = 0; gi < gls.Length; gi++)
                    {
                        var pt = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                        pt.name = "gloss_" + gls[gi] + "_m" + mrow;
                        pt.transform.SetParent(root.transform, false);
                        // Spheres are spaced 0.30 m and centred: gi 0 sits at -0.75 and gi 5 at
                        // +0.75; the two rows sit at ±0.17 m.
                        pt.transform.position = o + new Vector3((gi - 2.5f) * ps, mrow == 0 ? 0.17f : -0.17f, 0f);
                        // The variable named gap is the sphere scale, giving unit spheres a 0.26 m
                        // diameter, which is also written as size in the JSON.
                        pt.transform.localScale = Vector3.one * gap;
                        // Solid zeroes metalness and smoothness first, and the two lines after set
                        // this sphere's values; Solid cannot return null here because the shader
                        // was checked above.
                        var m = Solid(s_creShader, grey);
                        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gls[gi]);
                        // mrow doubles as the metallic value, 0 or 1.
                        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", mrow);
                        pt.GetComponent<Renderer>().sharedMaterial = m;
                        UnityEngine.Object.Destroy(pt.GetComponent<Collider>());
                        // Spheres take the creature's layer when one exists, otherwise they keep
                        // the default layer.
                        if (FefDevLoop.LastSpawn != null) pt.layer = FefDevLoop.LastSpawn.layer;
                        patches.Add("{\"board\":\"gloss\",\"kind\":\"gloss\",\"name\":\"g" + N(gls[gi]) + "m" + mrow + "\""
                            + ",\"srgb\":[" + N(grey.r) + "," + N(grey.g) + "," + N(grey.b) + "]"
                            + ",\"gloss\":" + N(gls[gi]) + ",\"metal\":" + mrow
                            + ",\"center\":" + V(pt.transform.position) + ",\"normal\":[0,0,1],\"size\":" + N(gap)
                            + ",\"sphere\":true}");
                    }
                yield return null;
                yield return new WaitForSeconds(0.5f);
                Vector3 dir = new Vector3(0f, 0.08f, 1f).normalized;
                // A closer camera than the default chart at 3.2 m, with the same 40 degree field
                // and 1024 px.
                float dist = 3.2f, fov = 40f; int px = 1024;
                Vector3 eye = o + dir * dist;
                string tname = "chart_creature_" + tag + "gloss";
                FefSelfTest180.Shot(tname + ".jpg", eye, o, fov, px, FefDevLoop.PhotoDir);
                string json = "{\"tag\":\"" + tag + "gloss\",\"eye\":" + V(eye) + ",\"target\":" + V(o)
                    + ",\"fovDeg\":" + N(fov) + ",\"px\":" + px + ",\"sunForward\":" + V(EnvMan.instance != null && EnvMan.instance.m_dirLight != null ? EnvMan.instance.m_dirLight.transform.forward : Vector3.zero)
                    + ",\"patches\":[" + string.Join(",", patches.ToArray()) + "]}";
                File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + ".json"), json, new UTF8Encoding(false));
                res.Add("ok chart gloss board -> " + tname + ".jpg (" + patches.Count + " spheres)");
            }
            finally { UnityEngine.Object.Destroy(root); }
        }

        /// <summary>
        /// Name of the custom reflection texture, an empty string when none is set, or "none" if
        /// reading it throws.
        /// </summary>
        private static string SafeCustomRefl() { try { var c = RenderSettings.customReflection; return c != null ? c.name : ""; } catch (System.Exception) { return "none"; } }

        private static IEnumerator StdCmd(string tag, List<string> res)
        {
            //source: the largest textured renderer of the last spawn, body meshes preferred
            Renderer src = null; float best = -1f;
            // Scores each renderer by its squared bounds diagonal plus 1000 when its name contains
            // "body"; e.g. a body mesh at 2 scores 1002 and beats a non-body mesh at 50. Only
            // materials with a non-null _MainTex count, and ties keep the earlier renderer.
            if (FefDevLoop.LastSpawn != null)
                foreach (var cr in FefDevLoop.LastSpawn.GetComponentsInChildren<Renderer>(true))
                {
                    var mm = cr.sharedMaterial; if (mm == null || !mm.HasProperty("_MainTex") || mm.GetTexture("_MainTex") == null) continue;
                    float area = cr.bounds.size.sqrMagnitude; if (cr.name.ToLowerInvariant().Contains("body")) area += 1000f;
                    if (area > best) { best = area; src = cr; }
                }
            if (src == null) { res.Add("FAIL chart std: spawn a creature first"); yield break; }
            // sm0 is the template every std material is copied from, and it is also described in
            // the JSON.
            var sm0 = src.sharedMaterial;
            var root = new GameObject("FEF_ChartStd");
            try
            {
                //(1) grey18/grey80 plates at a range of sun incidences (n.l)
                Light sunL = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                Vector3 sunF = sunL != null ? sunL.transform.forward : new Vector3(0f, -0.7f, 0.7f);
                Vector3 L = (-sunF).normalized;                                 //unit toward the sun
                // Up projected off L, so tw is a unit vector perpendicular to L; plate normals are
                // blended from L and tw.
                Vector3 tw = Vector3.ProjectOnPlane(Vector3.up, L).normalized; //along-incidence tangent
                Vector3 facing = (L + 0.6f * tw).normalized;        //camera direction
                // right is horizontal and perpendicular to facing; up is world up with its facing
                // component removed, so the plate grid lies in the plane the camera looks at.
                Vector3 right = Vector3.Cross(Vector3.up, -facing).normalized;
                Vector3 up = (Vector3.up - facing * Vector3.Dot(Vector3.up, facing)).normalized;
                Vector3 o = FefDevLoop.StagePos + new Vector3(70f, 1.6f, 0f);
                // n·l targets for the plates, from full sun down to -0.2, slightly turned away.
                float[] nls = { 1f, 0.8f, 0.6f, 0.45f, 0.3f, 0.15f, 0.05f, 0f, -0.2f };
                var patches = new List<string>();
                int layer = FefDevLoop.LastSpawn != null ? FefDevLoop.LastSpawn.layer : 0;

                //copy of the creature material, optionally with a solid albedo
                Material Clone(Color srgb, bool keepTex)
                {
                    // Copies the creature material, so each plate keeps its shader, keywords and
                    // gloss settings.
                    var mat = new Material(sm0);
                    if (!keepTex)
                    {
                        // Same 4x4 sRGB solid-texture approach as Solid, with _Color whitened so
                        // the texture alone sets albedo.
                        var t2 = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                        var cpx = new Color[16]; for (int i = 0; i < 16; i++) cpx[i] = srgb;
                        t2.SetPixels(cpx); t2.Apply();
                        mat.SetTexture("_MainTex", t2);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                    }
                    return mat;
                }

                // Removes the normal and detail-normal maps and disables _NORMALMAP, so plates
                // shade with their geometric normal only.
                void DropNormal(Material m)
                {
                    if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                    if (m.HasProperty("_DetailNormalMap")) m.SetTexture("_DetailNormalMap", null);
                    m.DisableKeyword("_NORMALMAP");
                }

                for (int mrow = 0; mrow < 2; mrow++)
                    for (int gi = 0; gi < nls.Length; gi++)
                    {
                        // Because L and tw are perpendicular unit vectors, nrm = cos·L + sin·tw
                        // has n·L equal to the table value; e.g. 0.6 gives an angle of about 53.1°
                        // and nrm = 0.6 L + 0.8 tw.
                        float ang = Mathf.Acos(Mathf.Clamp(nls[gi], -1f, 1f));
                        Vector3 nrm = (L * Mathf.Cos(ang) + tw * Mathf.Sin(ang)).normalized;
                        bool grey18 = mrow == 0;
                        Color ctrl = Color.white * Mathf.LinearToGammaSpace(grey18 ? 0.18f : 0.80f);
                        ctrl.a = 1f;
                        var pt = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        pt.name = "std_" + (grey18 ? "grey18" : "grey80") + "_nl" + N(nls[gi]);
                        pt.transform.SetParent(root.transform, false);
                        // Nine plates centred on gi 4, 0.27 m apart (−1.08 to +1.08 along right);
                        // the grey18 row sits above the grey80 row.
                        pt.transform.position = o + right * ((gi - 4) * 0.27f) + up * (mrow == 0 ? 0.95f : 0.62f);
                        // LookRotation puts the plate's thin z axis on nrm, so its broad face
                        // carries that normal; right is passed as the up hint.
                        pt.transform.rotation = Quaternion.LookRotation(nrm, right);
                        pt.transform.localScale = new Vector3(0.22f, 0.22f, 0.01f);
                        // Flat grey albedo without normals, so brightness differences along a row
                        // come only from n·l.
                        Material cm = Clone(ctrl, keepTex: false);
                        DropNormal(cm);
                        pt.GetComponent<Renderer>().sharedMaterial = cm;
                        UnityEngine.Object.Destroy(pt.GetComponent<Collider>());
                        pt.layer = layer;
                        patches.Add("{\"board\":\"std\",\"kind\":\"std\",\"name\":\"" + (grey18 ? "grey18" : "grey80") + "_nl" + N(nls[gi]) + "\""
                            + ",\"nl\":" + N(nls[gi])
                            + ",\"srgb\":[" + N(ctrl.r) + "," + N(ctrl.g) + "," + N(ctrl.b) + "]"
                            + ",\"center\":" + V(pt.transform.position) + ",\"normal\":" + V(nrm) + ",\"size\":0.22}");
                    }
                //(2) grey18 sphere
                Color sgrey = Color.white * Mathf.LinearToGammaSpace(0.18f); sgrey.a = 1f;
                var sp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sp.name = "std_sphere";
                sp.transform.SetParent(root.transform, false);
                sp.transform.position = o + right * -0.9f + up * 0.05f;
                sp.transform.localScale = Vector3.one * 0.6f;
                Material sm = Clone(sgrey, keepTex: false);
                DropNormal(sm);
                sp.GetComponent<Renderer>().sharedMaterial = sm;
                UnityEngine.Object.Destroy(sp.GetComponent<Collider>());
                sp.layer = layer;
                patches.Add("{\"board\":\"std\",\"kind\":\"stdsphere\",\"name\":\"sphere_grey18\""
                    + ",\"srgb\":[" + N(sgrey.r) + "," + N(sgrey.g) + "," + N(sgrey.b) + "]"
                    + ",\"center\":" + V(sp.transform.position) + ",\"normal\":" + V(facing) + ",\"size\":0.6,\"sphere\":true}");
                //(3) texture set at n.l 0.6: full, albedo only (normal dropped), normal only (flat albedo)
                float nlE = Mathf.Acos(0.6f);
                // All three texture plates share n·l 0.6, the same tilt as the 0.6 plate above.
                Vector3 tilt = (L * Mathf.Cos(nlE) + tw * Mathf.Sin(nlE)).normalized;
                string[] texNames = { "tex_full", "tex_albedo", "tex_normal" };
                for (int i = 0; i < 3; i++)
                {
                    var t = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
                    t.name = "std_" + texNames[i];
                    t.SetParent(root.transform, false);
                    t.position = o + right * (-0.1f + i * 0.62f) + up * -0.2f;
                    t.rotation = Quaternion.LookRotation(tilt, right);
                    t.localScale = new Vector3(0.55f, 0.55f, 0.01f);
                    float flatG = Mathf.LinearToGammaSpace(0.5f);
                    // i 0 and 1 keep the creature texture; i 2 swaps in a flat gamma-encoded 0.5
                    // grey (about 0.735) but keeps the normal map. Only i 1 drops normals.
                    Material m = Clone(Color.white * flatG, keepTex: i <= 1);
                    if (i == 1) DropNormal(m);
                    t.GetComponent<Renderer>().sharedMaterial = m;
                    UnityEngine.Object.Destroy(t.GetComponent<Collider>());
                    t.gameObject.layer = layer;
                    patches.Add("{\"board\":\"std\",\"kind\":\"stdtex\",\"name\":\"" + texNames[i] + "\""
                        + ",\"srgb\":" + (i == 2 ? "[" + N(flatG) + "," + N(flatG) + "," + N(flatG) + "]" : "null") + ",\"center\":" + V(t.position)
                        + ",\"normal\":" + V(tilt) + ",\"size\":0.55}");
                }
                yield return null;
                yield return new WaitForSeconds(0.6f);
                float dist = 4.5f, fov = 40f; int px = 1024;
                // The eye sits 4.5 m out along facing; facing·nrm stays positive for every plate,
                // e.g. about 0.86 for n·l 1 and 0.33 for n·l -0.2, so all of them turn toward the
                // camera.
                Vector3 eye = o + facing * dist;
                string tname = "chart_creature_" + tag + "std";
                FefSelfTest180.Shot(tname + ".jpg", eye, o, fov, px, FefDevLoop.PhotoDir);
                //material, quality, ambient and sun state of the shot
                Texture2D tex = sm0.GetTexture("_MainTex") as Texture2D;
                // bump is null when the material has no _BumpMap or its texture is not a
                // Texture2D; the texture descriptions below are then empty strings.
                Texture2D bump = sm0.HasProperty("_BumpMap") ? sm0.GetTexture("_BumpMap") as Texture2D : null;
                var env = new StringBuilder();
                // env collects comma-joined JSON members that are spliced into the shot JSON;
                // properties missing on the shader are written as null.
                env.Append("\"shader\":\"" + sm0.shader.name + "\",\"renderer\":\"" + src.name + "\",\"keywords\":\"" + string.Join(" ", sm0.shaderKeywords) + "\"");
                env.Append(",\"metallic\":" + (sm0.HasProperty("_Metallic") ? N(sm0.GetFloat("_Metallic")) : "null")
                    + ",\"glossiness\":" + (sm0.HasProperty("_Glossiness") ? N(sm0.GetFloat("_Glossiness")) : "null")
                    + ",\"bumpScale\":" + (sm0.HasProperty("_BumpScale") ? N(sm0.GetFloat("_BumpScale")) : "null"));
                env.Append(",\"mainTex\":\"" + (tex != null ? tex.name + " " + tex.width + "x" + tex.height + " " + tex.format + " mips" + tex.mipmapCount + " aniso" + tex.anisoLevel + " filter" + tex.filterMode : "") + "\"");
                env.Append(",\"bumpMap\":\"" + (bump != null ? bump.name + " " + bump.width + "x" + bump.height + " " + bump.format + " mips" + bump.mipmapCount + " aniso" + bump.anisoLevel + " filter" + bump.filterMode : "") + "\"");
                // Anisotropic filtering is written as its enum's integer value, colour space as
                // its enum name.
                env.Append(",\"quality\":{\"aniso\":" + (int)QualitySettings.anisotropicFiltering + ",\"lodBias\":" + N(QualitySettings.lodBias) + ",\"texLimit\":" + QualitySettings.masterTextureLimit + ",\"colorSpace\":\"" + QualitySettings.activeColorSpace + "\",\"shadowDistance\":" + N(QualitySettings.shadowDistance) + ",\"shadowCascades\":" + QualitySettings.shadowCascades + ",\"pixelLights\":" + QualitySettings.pixelLightCount + "}");
                env.Append(",\"ambientMode\":\"" + RenderSettings.ambientMode + "\""
                    + ",\"ambient\":" + V(new Vector3(RenderSettings.ambientLight.r, RenderSettings.ambientLight.g, RenderSettings.ambientLight.b))
                    + ",\"ambientIntensity\":" + N(RenderSettings.ambientIntensity)
                    + ",\"reflectionIntensity\":" + N(RenderSettings.reflectionIntensity));
                // Sun colour and shadow settings are added only when a directional light exists.
                if (sunL != null)
                    env.Append(",\"sunColor\":" + V(new Vector3(sunL.color.r, sunL.color.g, sunL.color.b))
                        + ",\"sunIntensity\":" + N(sunL.intensity)
                        + ",\"sunShadowStrength\":" + N(sunL.shadowStrength)
                        + ",\"sunShadows\":\"" + sunL.shadows + "\",\"sunBias\":" + N(sunL.shadowBias)
                        + ",\"sunNormalBias\":" + N(sunL.shadowNormalBias));
                // The shot JSON is assembled here but written only after the sky capture, and the
                // capture's catch block lets it be written even when capture fails.
                string json = "{\"tag\":\"" + tag + "std\",\"eye\":" + V(eye) + ",\"target\":" + V(o)
                    + ",\"fovDeg\":" + N(fov) + ",\"px\":" + px + ",\"sunForward\":" + V(sunF) + ","
                    + env.ToString()
                    + ",\"patches\":[" + string.Join(",", patches.ToArray()) + "]}";

                //(4) scene cubemap dump (skybox only) plus the sky and reflection settings
                GameObject capGo = null;
                RenderTexture rt = null;
                try
                {
                    // Temporary camera whose cullingMask of 0 leaves only the skybox clear to
                    // render, from the std origin.
                    capGo = new GameObject("FEF_SkyCap");
                    var cap = capGo.AddComponent<Camera>();
                    cap.clearFlags = CameraClearFlags.Skybox;
                    cap.cullingMask = 0;
                    cap.allowHDR = true;
                    cap.transform.position = o;          //captured without any scene renderers
                    cap.nearClipPlane = 0.1f;
                    cap.farClipPlane = 1000f;
                    const int RES = 128;
                    // RES 128 keeps the dump at 128 × 128 × 6 pixels; half-float formats keep sky
                    // values above 1.
                    Cubemap cm = new Cubemap(RES, TextureFormat.RGBAHalf, false);
                    rt = new RenderTexture(RES, RES, 24, RenderTextureFormat.ARGBHalf);
                    rt.dimension = UnityEngine.Rendering.TextureDimension.Cube;
                    rt.useMipMap = false;
                    rt.Create();
                    // Bitmask 63 sets all six face bits; ok records whether the render reported
                    // success and goes into the JSON.
                    bool ok = cap.RenderToCubemap(rt, 63);   //63 = all six faces
                    for (int fd = 0; fd < 6; fd++)
                    {
                        // Each face of rt is bound as the active target so ReadPixels copies it
                        // into a temporary half-float texture, which is then written into the
                        // matching cubemap face.
                        Graphics.SetRenderTarget(rt, 0, (CubemapFace)fd);
                        var face = new Texture2D(RES, RES, TextureFormat.RGBAHalf, false);
                        face.ReadPixels(new Rect(0f, 0f, RES, RES), 0, 0, false);
                        cm.SetPixels(face.GetPixels(), (CubemapFace)fd);
                        UnityEngine.Object.Destroy(face);
                    }
                    // Clears the active render target left by SetRenderTarget before rt is
                    // destroyed.
                    RenderTexture.active = null;
                    cm.Apply(false);
                    UnityEngine.Object.Destroy(rt);
                    // Sky JSON header: capture result, skybox shader, reflection settings and the
                    // custom reflection name from SafeCustomRefl.
                    var skyJ = new StringBuilder(
                        "{\"ok\":" + (ok ? "true" : "false") + ",\"res\":" + RES
                        + ",\"skyShader\":\"" + (RenderSettings.skybox != null ? RenderSettings.skybox.shader.name : "none") + "\""
                        + ",\"defaultReflectionMode\":\"" + RenderSettings.defaultReflectionMode + "\""
                        + ",\"defaultReflectionResolution\":" + RenderSettings.defaultReflectionResolution
                        + ",\"reflectionBounces\":" + RenderSettings.reflectionBounces
                        + ",\"customReflection\":\"" + SafeCustomRefl() + "\""
                        + ",\"haloStrength\":" + N(RenderSettings.haloStrength)
                        + ",\"flare\":" + N(RenderSettings.flareStrength));
                    //skybox material properties
                    if (RenderSettings.skybox != null)
                    {
                        var skyMat = RenderSettings.skybox;
                        var sh = skyMat.shader;
                        skyJ.Append(",\"skyProps\":{");
                        // Each skybox shader property is written by name: colours as four numbers,
                        // floats and ranges as one, every other type as null.
                        for (int pi = 0; pi < sh.GetPropertyCount(); pi++)
                        {
                            string pn = sh.GetPropertyName(pi);
                            var pt2 = sh.GetPropertyType(pi);
                            if (pi > 0) skyJ.Append(",");
                            if (pt2 == UnityEngine.Rendering.ShaderPropertyType.Color) { var cc = skyMat.GetColor(pn); skyJ.Append("\"" + pn + "\":[" + N(cc.r) + "," + N(cc.g) + "," + N(cc.b) + "," + N(cc.a) + "]"); }
                            else if (pt2 == UnityEngine.Rendering.ShaderPropertyType.Float || pt2 == UnityEngine.Rendering.ShaderPropertyType.Range) skyJ.Append("\"" + pn + "\":" + N(skyMat.GetFloat(pn)));
                            else skyJ.Append("\"" + pn + "\":null");
                        }
                        skyJ.Append("}");
                    }
                    skyJ.Append(",\"faces\":[");
                    // Faces are written as flat r,g,b lists of 128 × 128 = 16384 pixels, so each
                    // face array holds 49152 numbers; alpha is left out.
                    for (int fd = 0; fd < 6; fd++)
                    {
                        Color[] fp = cm.GetPixels((CubemapFace)fd);
                        if (fd > 0) skyJ.Append(",");
                        skyJ.Append("[");
                        for (int k = 0; k < fp.Length; k++)
                        {
                            if (k > 0) skyJ.Append(",");
                            skyJ.Append(N(fp[k].r) + "," + N(fp[k].g) + "," + N(fp[k].b));
                        }
                        skyJ.Append("]");
                    }
                    // DefReflDump appends the default reflection cubemap summary to the same file.
                    skyJ.Append("],\"defRefl\":" + DefReflDump() + "}");
                    File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + "_sky.json"), skyJ.ToString(), new UTF8Encoding(false));
                    UnityEngine.Object.Destroy(capGo);
                }
                catch (System.Exception e)
                {
                    res.Add("sky capture failed: " + e.Message);
                    // On failure an error JSON replaces the sky file, with quotes, newlines and
                    // backslashes replaced so the string stays valid; an error while writing it is
                    // ignored. The cleanup below mirrors the success path.
                    try { File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + "_sky.json"), "{\"ok\":false,\"error\":\"" + (e.GetType().Name + ": " + e.Message).Replace("\"", "'").Replace(Environment.NewLine, " ").Replace("\\", "/") + "\"}", new UTF8Encoding(false)); } catch { }
                    RenderTexture.active = null;
                    if (rt != null) UnityEngine.Object.Destroy(rt);
                    if (capGo != null) UnityEngine.Object.Destroy(capGo);
                }
                // Written after the sky step, whatever its outcome.
                File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + ".json"), json, new UTF8Encoding(false));
                res.Add("ok chart std board -> " + tname + ".jpg (" + patches.Count + " patches, material " + sm0.shader.name + " of " + src.name + ")");
            }
            finally { UnityEngine.Object.Destroy(root); }
        }

        //per-mip, per-face mean colour of the default reflection cubemap
        private static string DefReflDump()
        {
            try
            {
                // Summary of the default reflection texture: type, width, mip count, format when
                // it is a Cubemap, and readability.
                Texture tex = ReflectionProbe.defaultTexture;
                if (tex == null) return "{\"ok\":false,\"error\":\"null\"}";
                var cube = tex as Cubemap;
                var sb = new StringBuilder("{\"ok\":true,\"type\":\"" + tex.GetType().Name + "\",\"w\":" + tex.width
                    + ",\"mips\":" + tex.mipmapCount
                    + ",\"fmt\":\"" + (cube != null ? cube.format.ToString() : "n/a") + "\""
                    + ",\"readable\":" + (tex.isReadable ? "true" : "false")
                    + ",\"means\":[");
                bool first = true;
                // Means are computed only for a readable Cubemap; otherwise "means" stays an empty
                // array while ok is still true.
                if (cube != null && cube.isReadable)
                {
                    for (int mip = 0; mip < cube.mipmapCount; mip++)
                        for (int fd = 0; fd < 6; fd++)
                        {
                            Color[] fp = cube.GetPixels((CubemapFace)fd, mip);
                            float r = 0f, g = 0f, b = 0f;
                            foreach (var c in fp) { r += c.r; g += c.g; b += c.b; }
                            // Max with 1 avoids dividing by zero on an empty face; each entry is
                            // [mip, face, r, g, b].
                            float n = Mathf.Max(1, fp.Length);
                            if (!first) sb.Append(",");
                            first = false;
                            sb.Append("[" + mip + "," + fd + "," + N(r / n) + "," + N(g / n) + "," + N(b / n) + "]");
                        }
                }
                sb.Append("]}");
                return sb.ToString();
            }
            catch (System.Exception e)
            {
                // Exceptions become an ok:false object with quotes, backslashes and line breaks
                // replaced.
                return "{\"ok\":false,\"error\":\"" + (e.GetType().Name + ": " + e.Message).Replace("\"", "'").Replace("\\", "/").Replace("\n", " ").Replace("\r", " ") + "\"}";
            }
        }

        //shadow-side variant: plates at negative n.l, camera looking along the sun
        private static IEnumerator Std2Cmd(string tag, List<string> res)
        {
            // Same source choice as StdCmd: the largest textured renderer by squared bounds
            // diagonal, with body names boosted by 1000.
            Renderer src = null; float best = -1f;
            if (FefDevLoop.LastSpawn != null)
                foreach (var cr in FefDevLoop.LastSpawn.GetComponentsInChildren<Renderer>(true))
                {
                    var mm = cr.sharedMaterial; if (mm == null || !mm.HasProperty("_MainTex") || mm.GetTexture("_MainTex") == null) continue;
                    float area = cr.bounds.size.sqrMagnitude; if (cr.name.ToLowerInvariant().Contains("body")) area += 1000f;
                    if (area > best) { best = area; src = cr; }
                }
            if (src == null) { res.Add("FAIL chart std2: spawn a creature first"); yield break; }
            var sm0 = src.sharedMaterial;
            var root = new GameObject("FEF_ChartStd2");
            try
            {
                Light sunL = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                Vector3 sunF = sunL != null ? sunL.transform.forward : new Vector3(0f, -0.7f, 0.7f);
                Vector3 L = (-sunF).normalized;
                Vector3 tw = Vector3.ProjectOnPlane(Vector3.up, L).normalized;
                // The camera direction is -L, so the eye sits 4.5 m down-sun of o and looks back
                // toward the sun at the plates' shaded sides.
                Vector3 facing = (-L).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, -facing).normalized;
                Vector3 up = (Vector3.up - facing * Vector3.Dot(Vector3.up, facing)).normalized;
                Vector3 o = FefDevLoop.StagePos + new Vector3(70f, 1.6f, 0f);
                // Only negative n·l values, from -0.2 down to -1; with the same cos·L + sin·tw
                // formula as StdCmd, -1 gives nrm = -L, facing straight at the camera.
                float[] nls = { -0.2f, -0.4f, -0.6f, -0.8f, -1f };
                var patches = new List<string>();
                // LastSpawn is not null-checked here; src was found among its renderers above, so
                // it existed at that point.
                int layer = FefDevLoop.LastSpawn.layer;
                for (int mrow = 0; mrow < 2; mrow++)
                    for (int gi = 0; gi < nls.Length; gi++)
                    {
                        float ang = Mathf.Acos(Mathf.Clamp(nls[gi], -1f, 1f));
                        Vector3 nrm = (L * Mathf.Cos(ang) + tw * Mathf.Sin(ang)).normalized;
                        Color ctrl = Color.white * Mathf.LinearToGammaSpace(mrow == 0 ? 0.18f : 0.80f);
                        ctrl.a = 1f;
                        var pt = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        pt.name = "std2_" + mrow + "_" + gi;
                        pt.transform.SetParent(root.transform, false);
                        // Five plates centred on gi 2 at 0.27 m spacing, at the same row heights
                        // as StdCmd.
                        pt.transform.position = o + right * ((gi - 2) * 0.27f) + up * (mrow == 0 ? 0.95f : 0.62f);
                        pt.transform.rotation = Quaternion.LookRotation(nrm, right);
                        pt.transform.localScale = new Vector3(0.22f, 0.22f, 0.01f);
                        // The material is copied and given a solid texture inline, like Clone plus
                        // DropNormal in StdCmd, except that _DetailNormalMap is left as it is.
                        var gm = new Material(sm0);
                        var t2 = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                        var cpx = new Color[16]; for (int i = 0; i < 16; i++) cpx[i] = ctrl;
                        t2.SetPixels(cpx); t2.Apply();
                        gm.SetTexture("_MainTex", t2);
                        if (gm.HasProperty("_Color")) gm.SetColor("_Color", Color.white);
                        if (gm.HasProperty("_BumpMap")) gm.SetTexture("_BumpMap", null);
                        gm.DisableKeyword("_NORMALMAP");
                        pt.GetComponent<Renderer>().sharedMaterial = gm;
                        UnityEngine.Object.Destroy(pt.GetComponent<Collider>());
                        pt.layer = layer;
                        patches.Add("{\"board\":\"std\",\"kind\":\"std\",\"name\":\"" + (mrow == 0 ? "grey18" : "grey80") + "_nl" + N(nls[gi]) + "\""
                            + ",\"nl\":" + N(nls[gi])
                            + ",\"srgb\":[" + N(ctrl.r) + "," + N(ctrl.g) + "," + N(ctrl.b) + "]"
                            + ",\"center\":" + V(pt.transform.position) + ",\"normal\":" + V(nrm) + ",\"size\":0.22}");
                    }
                Color sgrey = Color.white * Mathf.LinearToGammaSpace(0.18f); sgrey.a = 1f;
                var sp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sp.name = "std2_sphere";
                sp.transform.SetParent(root.transform, false);
                // The sphere sits lower than in StdCmd, at -0.2 along up.
                sp.transform.position = o + right * -0.9f + up * -0.2f;
                sp.transform.localScale = Vector3.one * 0.6f;
                var sm = new Material(sm0);
                var st = new Texture2D(4, 4, TextureFormat.RGBA32, false, false);
                var spx = new Color[16]; for (int i = 0; i < 16; i++) spx[i] = sgrey;
                st.SetPixels(spx); st.Apply();
                sm.SetTexture("_MainTex", st);
                if (sm.HasProperty("_Color")) sm.SetColor("_Color", Color.white);
                if (sm.HasProperty("_BumpMap")) sm.SetTexture("_BumpMap", null);
                sm.DisableKeyword("_NORMALMAP");
                sp.GetComponent<Renderer>().sharedMaterial = sm;
                UnityEngine.Object.Destroy(sp.GetComponent<Collider>());
                sp.layer = layer;
                patches.Add("{\"board\":\"std\",\"kind\":\"stdsphere\",\"name\":\"sphere_grey18\""
                    + ",\"srgb\":[" + N(sgrey.r) + "," + N(sgrey.g) + "," + N(sgrey.b) + "]"
                    + ",\"center\":" + V(sp.transform.position) + ",\"normal\":" + V(facing) + ",\"size\":0.6,\"sphere\":true}");
                // Same settle time as StdCmd before the shot.
                yield return null;
                yield return new WaitForSeconds(0.6f);
                float dist = 4.5f, fov = 40f; int px = 1024;
                Vector3 eye = o + facing * dist;
                string tname = "chart_creature_" + tag + "std2";
                FefSelfTest180.Shot(tname + ".jpg", eye, o, fov, px, FefDevLoop.PhotoDir);
                var env = new StringBuilder();
                // A shorter env block than StdCmd: shader, renderer, metallic and glossiness only.
                env.Append("\"shader\":\"" + sm0.shader.name + "\",\"renderer\":\"" + src.name + "\""
                    + ",\"metallic\":" + (sm0.HasProperty("_Metallic") ? N(sm0.GetFloat("_Metallic")) : "null")
                    + ",\"glossiness\":" + (sm0.HasProperty("_Glossiness") ? N(sm0.GetFloat("_Glossiness")) : "null"));
                string json = "{\"tag\":\"" + tag + "std2\",\"eye\":" + V(eye) + ",\"target\":" + V(o)
                    + ",\"fovDeg\":" + N(fov) + ",\"px\":" + px + ",\"sunForward\":" + V(sunF) + ","
                    + env.ToString()
                    + ",\"patches\":[" + string.Join(",", patches.ToArray()) + "]}";
                // No sky capture in this variant; the board and kind names match StdCmd, and the
                // "std2" tag suffix tells the files apart.
                File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, tname + ".json"), json, new UTF8Encoding(false));
                res.Add("ok chart std2 board (shadow side) -> " + tname + ".jpg (" + patches.Count + " patches)");
            }
            finally { UnityEngine.Object.Destroy(root); }
        }
    }
}
