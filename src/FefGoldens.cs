/*
 * Builds and checks reference pictures of game prefabs and of generated realms. A prefab run sets
 * up a Studio far above the player, with time, weather and wind pinned and quality raised to the
 * highest level. It then places and freezes the subject, frames it from named presets, renders
 * each view to a PNG and writes a JSON record beside it. A realm run instead opens each realm,
 * pins its sky, holds nearby lights and photographs overview and close-up views. Studio records
 * the environment and quality state it overrides, and End puts that state back, so Make and
 * MakeRealm pair each Begin or InWorld with End in a finally block. Compare scores two pictures by
 * a per-pixel SSIM map and by the largest patch of changed 16-pixel cells.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Goldens: reference pictures of prefabs and realms. A subject stands in a studio under a pinned sky,
    /// the screen is photographed, and the record is written next to its picture so a later build knows
    /// the state to expect. Pictures are compared by windowed SSIM and the largest changed patch.
    /// </summary>
    public static class FefGoldens
    {
        /// <summary>
        /// The preset names Frame accepts; Make lists them when a requested preset is not one of
        /// these.
        /// </summary>
        public static readonly string[] Presets = { "3q", "side", "front", "back" };
        /// <summary>
        /// Metres added to the solid ground height under the player when Begin places the studio
        /// origin, so the floor and subject stand well above the terrain.
        /// </summary>
        public const float StudioHeight = 300f;
        /// <summary>
        /// Compare flags a pair whose mean SSIM is below this: 0.965 is flagged, while 0.975 is
        /// flagged only if the patch test trips.
        /// </summary>
        public const double SsimFlag = 0.97;
        /// <summary>
        /// Limit on the largest changed patch as a fraction of all cells: at 1280×720 there are
        /// 80×45 = 3600 cells, so a patch of 73 or more cells (over 72) is flagged.
        /// </summary>
        public const double PatchFlag = 0.02;
        /// <summary>
        /// LargestPatch marks a cell as changed when its mean SSIM is below this value.
        /// </summary>
        public const double CellChanged = 0.9;
        /// <summary>
        /// Side length in pixels of the square cells used by LargestPatch; the last row or column
        /// of cells may be narrower.
        /// </summary>
        public const int Cell = 16;

        /// <summary>
        /// Layers that Render removes from the camera's culling mask in every studio.
        /// </summary>
        private static readonly string[] HiddenLayers = { "skybox", "effect", "smoke", "Water", "UI", "character_trigger", "hitbox" };
        /// <summary>
        /// Layers removed only when the studio is in the world, so actors, players and items are
        /// left out of realm pictures.
        /// </summary>
        private static readonly string[] HiddenWorldLayers = { "character", "character_net", "character_ghost", "character_noenv", "player", "ragdoll", "item", "Hidden" };

        /// <summary>The first line of BepInEx/fef-goldens.txt names the folder of the pictures; without it
        /// the default folder is used.</summary>
        public static string Root
        {
            get
            {
                // Info reads the file again on every access; a missing file or a blank first line
                // falls back to the built-in folder.
                var info = Info();
                if (info.Length > 0 && info[0].Trim().Length > 0) return info[0].Trim();
                return @"F:\Valheim Mod\Claude outputs\goldens";
            }
        }
        /// <summary>The checkout commit from the second line of the same file, written into each record.</summary>
        public static string Commit
        {
            get
            {
                // A missing file, a missing second line or a whitespace-only second line all give
                // "unknown".
                var info = Info();
                return info.Length > 1 && info[1].Trim().Length > 0 ? info[1].Trim() : "unknown";
            }
        }
        /// <summary>
        /// Returns the file's lines, or an empty array when the file is absent or reading throws,
        /// so Root and Commit never fail on a bad file.
        /// </summary>
        private static string[] Info()
        {
            try
            {
                var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-goldens.txt");
                return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
            catch { return new string[0]; }
        }
        /// <summary>
        /// Output folder for visual-diff pictures, nested under the photo folder in the BepInEx
        /// root.
        /// </summary>
        public static string ShotDir
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "visualdiff"); }
        }
        /// <summary>Letters, digits, '_' and '-' stay; everything else becomes '_'.</summary>
        public static string SafeName(string s)
        {
            // Null becomes an empty string, and char.IsLetterOrDigit also keeps non-ASCII letters;
            // "aud isles" becomes "aud_isles", and "a b" and "a.b" both become "a_b".
            return new string((s ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_').ToArray());
        }

        /// <summary>
        /// Every golden record with the folder it lies in, read fresh on each call and ordered ordinally.
        /// </summary>
        public static List<KeyValuePair<string, GoldenSpec>> All(string root = null)
        {
            var list = new List<KeyValuePair<string, GoldenSpec>>();
            root = root ?? Root;
            // A missing folder gives an empty list rather than an exception.
            if (!Directory.Exists(root)) return list;
            // Subfolders are searched too, and the ordinal sort keeps the order independent of
            // culture.
            foreach (var file in Directory.GetFiles(root, "*.json", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
            {
                try
                {
                    // A record that parses but has no subject is skipped silently, while one that
                    // throws is logged as a warning and skipped, so one bad file never stops the
                    // listing.
                    var spec = JsonUtility.FromJson<GoldenSpec>(File.ReadAllText(file));
                    if (spec != null && !string.IsNullOrEmpty(spec.subject))
                        list.Add(new KeyValuePair<string, GoldenSpec>(Path.GetDirectoryName(file), spec));
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("golden " + file + " unreadable: " + e.Message); }
            }
            return list;
        }
        /// <summary>
        /// Exact lookup through ZNetScene first, then a case-insensitive match over the networked
        /// list and then the non-networked list; null when the scene is not up or the name is
        /// empty.
        /// </summary>
        public static GameObject FindPrefab(string name)
        {
            var zns = ZNetScene.instance;
            if (zns == null || string.IsNullOrEmpty(name)) return null;
            var exact = zns.GetPrefab(name);
            if (exact != null) return exact;
            // Case-insensitive fallback over the registered prefabs.
            foreach (var p in zns.m_prefabs)
                if (p != null && p.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p;
            // Prefabs without a ZNetView are listed separately, so they are searched as a second
            // pass.
            foreach (var p in zns.m_nonNetViewPrefabs)
                if (p != null && p.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        /// <summary>
        /// The prefab instantiated for real, so its shaders and materials are what a player sees. Random is
        /// seeded around the instantiation so a prefab that rolls its own look rolls the same one every time.
        /// </summary>
        public static string Place(Studio st, GoldenSpec g)
        {
            st.ClearSubject();
            var prefab = FindPrefab(g.subject);
            if (prefab == null) return "no prefab " + g.subject;
            // The spec takes the prefab's own spelling, so a case-insensitive hit such as "troll"
            // is recorded under the prefab's real name.
            g.subject = prefab.name;
            // Unity's global random state is saved here and restored after Instantiate, so seeding
            // for the subject leaves the game's own random sequence where it was.
            var rs = UnityEngine.Random.state;
            UnityEngine.Random.InitState(g.seed);
            // The subject is placed relative to the studio origin and turned only about the
            // vertical axis by subjectYaw.
            st.Subject = UnityEngine.Object.Instantiate(prefab, st.Origin + g.subjectPos, Quaternion.Euler(0, g.subjectYaw, 0));
            UnityEngine.Random.state = rs;
            // Hold runs once right away so physics and AI cannot move the subject before Settle
            // takes over.
            Hold(st, g);
            return null;
        }
        /// <summary>Bodies made kinematic, AI off, and the subject put back on its spot and heading.</summary>
        public static void Hold(Studio st, GoldenSpec g)
        {
            if (st.Subject == null) return;
            // The true argument includes inactive children, so bodies that are switched on later
            // are already kinematic and still.
            foreach (var rb in st.Subject.GetComponentsInChildren<Rigidbody>(true)) { rb.isKinematic = true; rb.velocity = Vector3.zero; }
            foreach (var ai in st.Subject.GetComponentsInChildren<BaseAI>(true)) ai.enabled = false;
            // Settle calls this every frame, so any drift from physics or scripts during settling
            // is undone each frame.
            st.Subject.transform.position = st.Origin + g.subjectPos;
            st.Subject.transform.rotation = Quaternion.Euler(0, g.subjectYaw, 0);
        }
        /// <summary>
        /// Stops everything that could change between renders and returns a summary with Describe
        /// appended, which Make adds to its output.
        /// </summary>
        public static string Freeze(Studio st, GoldenSpec g)
        {
            var go = st.Subject;
            if (go == null) return "no subject";
            // Hold runs before the scripts are disabled, so the position the scripts last left is
            // corrected.
            Hold(st, g);
            int off = 0, animators = 0, particles = 0;
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && !(b is ZNetView) && b.enabled) { b.enabled = false; off++; }
            // A pose such as "t=1.25" advances the animators 1.25 seconds; any other text, or a
            // value that fails to parse (TryParse then leaves 0), keeps the rest pose.
            var pose = 0f;
            if (g.pose != null && g.pose.StartsWith("t="))
                float.TryParse(g.pose.Substring(2), System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out pose);
            foreach (var a in go.GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController == null) continue;
                // Always binds, whatever cullingMode the prefab chose.
                a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Rebind followed by Update(0) puts the animator in its default state before any
                // time is added.
                a.Rebind();
                a.Update(0f);
                if (pose > 0f) a.Update(pose);
                // The animator is disabled after posing, so the sampled pose stays fixed for every
                // preset rendered later.
                a.enabled = false;
                animators++;
            }
            foreach (var cl in go.GetComponentsInChildren<Cloth>(true)) cl.enabled = false;
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); particles++; }
            // Skinned meshes keep updating their bounds even when Unity judges them offscreen,
            // which matters once their animators are off.
            foreach (var sk in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) sk.updateWhenOffscreen = true;
            return $"{off} scripts off, {animators} animators posed ({g.pose ?? "rest"}), {particles} particle systems stopped\n  " + Describe(st);
        }

        /// <summary>What a maintainer compares across a run to see precisely what moved: the subject's level,
        /// scale and materials, the environment, the sun and the quality settings.</summary>
        public static string Describe(Studio st)
        {
            var sb = new System.Text.StringBuilder();
            var go = st.Subject;
            if (go != null)
            {
                var cs = go.GetComponent<Character>();
                // Level is "-" without a Character; only the x scale is reported, formatted with
                // the invariant culture so logs compare across machines.
                sb.Append($"level {(cs != null ? cs.GetLevel().ToString() : "-")}, scale {go.transform.localScale.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}; materials:");
                foreach (var sr in go.GetComponentsInChildren<Renderer>(true))
                {
                    // The same filter as BoundsOf, so the listed materials are those of the
                    // renderers that were measured.
                    if (sr is ParticleSystemRenderer || !sr.enabled || !sr.gameObject.activeInHierarchy) continue;
                    foreach (var m in sr.sharedMaterials)
                    {
                        if (m == null) continue;
                        sb.Append($" [{sr.name}: {m.name} / {(m.shader != null ? m.shader.name : "-")}");
                        if (m.HasProperty("_Color")) sb.Append($" col {m.GetColor("_Color")}");
                        // Each of these properties is logged only when the material's shader has
                        // it.
                        foreach (var prop in new[] { "_Hue", "_Saturation", "_Value" })
                            if (m.HasProperty(prop)) sb.Append($" {prop} {m.GetFloat(prop).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
                        if (m.HasProperty("_MainTex") && m.mainTexture != null) sb.Append($" tex {m.mainTexture.name}");
                        sb.Append("]");
                    }
                }
            }
            // The environment section follows whether or not there is a subject; the ambient light
            // and quality settings after it are always appended.
            var env = EnvMan.instance;
            if (env != null)
            {
                var e = env.GetCurrentEnvironment();
                sb.Append($"; env {(e != null ? e.m_name : "-")} t {env.GetDayFraction().ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}");
                if (env.m_dirLight != null)
                    sb.Append($" sun {env.m_dirLight.color} x {env.m_dirLight.intensity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} rot {env.m_dirLight.transform.eulerAngles} shadows {env.m_dirLight.shadows}{(env.m_dirLight.enabled ? "" : " OFF")}");
            }
            sb.Append($" ambient {RenderSettings.ambientLight} mode {RenderSettings.ambientMode}; quality {QualitySettings.GetQualityLevel()} shadows {QualitySettings.shadows} pixel lights {QualitySettings.pixelLightCount}");
            return sb.ToString();
        }
        /// <summary>Self-test for the comparison: each material's first colour property is tinted red, and a
        /// subject with no colour property is scaled by 8% instead, so the subject always differs.</summary>
        public static string Tint(Studio st)
        {
            // Without a subject nothing is changed and the caller gets the message back.
            if (st.Subject == null) return "no subject";
            int n = 0;
            foreach (var sr in st.Subject.GetComponentsInChildren<Renderer>(true))
                if (!(sr is ParticleSystemRenderer))
                    foreach (var m in sr.materials)
                        foreach (var prop in new[] { "_Color", "_BaseColor", "_TintColor" })
                            if (m.HasProperty(prop))
                            {
                                var c = m.GetColor(prop);
                                // Green and blue are scaled by 0.55 while red and alpha stay:
                                // white (1,1,1) becomes (1,0.55,0.55).
                                m.SetColor(prop, new Color(c.r, c.g * 0.55f, c.b * 0.55f, c.a));
                                n++;
                                // Only the first colour property found on a material is tinted,
                                // counted once.
                                break;
                            }
            // The 8% scale is applied only when no material had any of the three properties.
            if (n == 0) { st.Subject.transform.localScale *= 1.08f; return "no colour property: scaled 8%"; }
            return n + " materials tinted red";
        }

        /// <summary>
        /// Union of the world bounds of active, enabled, non-particle renderers; with none it
        /// returns a one-metre box centred one metre above the object's position.
        /// </summary>
        public static Bounds BoundsOf(GameObject go)
        {
            var found = false;
            // Fallback box used only when no renderer qualifies; the first qualifying renderer
            // replaces it rather than being merged with it.
            var b = new Bounds(go.transform.position + Vector3.up, Vector3.one);
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // Renderers that are off, inactive, or particle systems are left out of the measurement.
                if (r is ParticleSystemRenderer || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!found) { b = r.bounds; found = true; }
                else b.Encapsulate(r.bounds);
            }
            return b;
        }

        /// <summary>
        /// Computes the preset's camera and writes it into the spec relative to the studio origin;
        /// returns false, leaving the spec unchanged, for a missing subject or an unknown preset.
        /// </summary>
        public static bool Frame(Studio st, GoldenSpec g, string preset)
        {
            var go = st.Subject;
            if (go == null) return false;
            var b = BoundsOf(go);
            var fwd = go.transform.forward;
            var right = go.transform.right;
            var up = Vector3.up;
            Vector3 dir;
            switch (preset)
            {
                // The directions are built from the subject's own axes, so a yawed subject is
                // still shot from its side, front or back; each adds a small upward tilt.
                case "side": dir = right + up * 0.25f; break;
                case "front": dir = fwd + up * 0.2f; break;
                case "back": dir = -fwd + up * 0.3f; break;
                case "3q": dir = fwd + right * 0.8f + up * 0.35f; break;
                default: return false;
            }
            // The distance fits the bounds' radius inside half the field of view with a 15% margin
            // and never goes below 2.5 m. At fov 60 an extents magnitude of 1 gives
            // 1/tan(30°)·1.15 ≈ 1.99, so 2.5 m is used, while a magnitude of 3 gives ≈ 5.98 m.
            var dist = Mathf.Max(2.5f, b.extents.magnitude / Mathf.Tan(g.fov * 0.5f * Mathf.Deg2Rad) * 1.15f);
            var camPos = b.center + dir.normalized * dist;
            g.preset = preset;
            // Stored relative to the origin so a studio built elsewhere reproduces the same view.
            g.camPos = camPos - st.Origin;
            g.camTarget = b.center - st.Origin;
            // camEuler is recorded for the record only; Render aims the camera from camPos and
            // camTarget.
            g.camEuler = Quaternion.LookRotation(b.center - camPos, Vector3.up).eulerAngles;
            return true;
        }

        /// <summary>
        /// Draws the spec's view with a temporary camera into an offscreen target and reads it back
        /// into a new texture that the caller must destroy; the finally block undoes the hidden
        /// renderers, held water, target and camera even if a step throws.
        /// </summary>
        public static Texture2D Render(Studio st, GoldenSpec g)
        {
            var main = Utils.GetMainCamera();
            var cam = new GameObject("fef_golden_cam");
            RenderTexture rt = null;
            List<Renderer> focus = null;
            try
            {
                var c = cam.AddComponent<Camera>();
                // CopyFrom brings over the main camera's settings first, and the lines that follow
                // override what the golden pins.
                if (main != null) c.CopyFrom(main);
                // The camera is disabled so it draws only on the explicit Render call below, not
                // every frame.
                c.enabled = false;
                c.clearFlags = CameraClearFlags.SolidColor;
                c.backgroundColor = g.backdrop;
                var mask = c.cullingMask;
                // Layers never photographed; the world studio also leaves out actors and items.
                foreach (var name in st.World ? HiddenLayers.Concat(HiddenWorldLayers) : HiddenLayers)
                {
                    var layer = LayerMask.NameToLayer(name);
                    // NameToLayer returns -1 for a name the game lacks, so missing layers are
                    // skipped rather than masking bit 31.
                    if (layer >= 0) mask &= ~(1 << layer);
                }
                c.cullingMask = mask;
                var eye = st.Origin + g.camPos;
                var target = st.Origin + g.camTarget;
                c.transform.position = eye;
                c.transform.rotation = Quaternion.LookRotation(target - eye, Vector3.up);
                c.fieldOfView = g.fov;
                c.nearClipPlane = 0.05f;
                // A world studio sees a whole realm, so its far plane is 3000 m; the isolated
                // studio needs only 120 m.
                c.farClipPlane = st.World ? 3000f : 120f;
                c.allowHDR = false;
                c.allowMSAA = true;
                // A 24-bit depth buffer and 4× MSAA on an ARG32 target; HDR is off above, so the
                // values read back are plain 8-bit colour.
                rt = new RenderTexture(g.width, g.height, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                c.targetTexture = rt;
                // Only world studios hide things: trees within 4 m of the eye plus scene-wide
                // particles, skinned meshes, clouds and realm water.
                focus = st.World ? HideNearEye(eye, 4f) : null;
                if (st.World) FreezeWind();
                c.Render();
                // ReadPixels reads from RenderTexture.active, so the previous target is saved and
                // put back afterwards.
                var prev = RenderTexture.active;
                RenderTexture.active = rt;
                var tex = new Texture2D(g.width, g.height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, g.width, g.height), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                c.targetTexture = null;
                return tex;
            }
            finally
            {
                // Only renderers that HideNearEye switched off are re-enabled; nulls are skipped
                // in case an object was destroyed during the render.
                if (focus != null) foreach (var r in focus) if (r != null) r.enabled = true;
                foreach (var w in heldWater) if (w != null) w.enabled = true;
                // Cleared after each render so the list holds only the current render's water.
                heldWater.Clear();
                // Release frees the GPU memory before the texture object is destroyed.
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                UnityEngine.Object.Destroy(cam);
            }
        }

        /// <summary>
        /// Water scripts that HideNearEye disabled; Render's finally re-enables them and empties
        /// the list after every render.
        /// </summary>
        private static readonly List<FefRealmWaterTime> heldWater = new List<FefRealmWaterTime>();

        /// <summary>Pins the global wind and cloud shader values so swaying vegetation and drifting clouds
        /// stand still for the render.</summary>
        private static void FreezeWind()
        {
            // Fixed global wind and cloud values are set before each world render; the wind vector
            // points along x with zero strength.
            Shader.SetGlobalVector("_GlobalWind1", new Vector4(1, 0, 0, 0));
            Shader.SetGlobalVector("_GlobalWind2", Vector4.zero);
            Shader.SetGlobalFloat("_GlobalWindAlpha", 0);
            Shader.SetGlobalVector("_GlobalWindForce", Vector4.zero);
            Shader.SetGlobalVector("_CloudOffset", Vector4.zero);
        }

        /// <summary>Hides trees within the radius of the eye, every particle renderer, every skinned mesh and
        /// the cloud layers, and zeroes and holds the realm water; the caller turns them back on.</summary>
        private static List<Renderer> HideNearEye(Vector3 eye, float radius)
        {
            // Trees are limited by the radius, but particle renderers, skinned meshes and cloud
            // renderers are hidden across the whole scene. Only renderers that were enabled are
            // recorded, so the restore turns on nothing that was already off.
            var all = new List<Renderer>();
            foreach (var tb in UnityEngine.Object.FindObjectsOfType<TreeBase>())
            {
                // Squared distances are compared, so no square root is taken; a radius of 4
                // compares against 16.
                if (tb == null || (tb.transform.position - eye).sqrMagnitude > radius * radius) continue;
                foreach (var r in tb.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; all.Add(r); }
            }
            foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>())
                if (ps.enabled) { ps.enabled = false; all.Add(ps); }
            foreach (var sr in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
                if (sr.enabled) { sr.enabled = false; all.Add(sr); }
            var env = EnvMan.instance;
            if (env != null)
                foreach (var cloud in new[] { env.m_clouds, env.m_rainClouds, env.m_rainCloudsDownside })
                    if (cloud != null && cloud.enabled) { cloud.enabled = false; all.Add(cloud); }
            foreach (var wt in UnityEngine.Object.FindObjectsOfType<FefRealmWaterTime>())
            {
                if (wt == null || !wt.enabled) continue;
                var mr = wt.GetComponent<MeshRenderer>();
                // The time is set on the shared material, so every renderer using that material
                // shows the zeroed water.
                if (mr != null && mr.sharedMaterial != null) mr.sharedMaterial.SetFloat("_WaterTime", 0f);
                wt.enabled = false;
                // Disabled and recorded so the water time is not advanced during the render;
                // Render re-enables it.
                heldWater.Add(wt);
            }
            return all;
        }

        public static void SavePng(Texture2D tex, string path)
        {
            // Creates the folder first, so a new asset folder needs no separate step.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, tex.EncodeToPNG());
        }
        public static Texture2D LoadPng(string path)
        {
            // A 2×2 placeholder; a successful LoadImage resizes it to the image's own size.
            var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
            // LoadImage is called by reflection through ImageConversion.
            var m = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                ?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
            bool ok = false;
            // Any failure (module not found, file unreadable, data not an image) gives null, and
            // the placeholder is destroyed so it is not leaked.
            try { ok = m != null && (bool)m.Invoke(null, new object[] { t, File.ReadAllBytes(path) }); } catch { ok = false; }
            if (!ok) { UnityEngine.Object.Destroy(t); return null; }
            return t;
        }
        /// <summary>
        /// The record file shares its stem with the PNG: asset "realm_isles" and preset "overview0"
        /// give realm_isles_overview0.json.
        /// </summary>
        public static string SpecPath(string folder, GoldenSpec g)
        {
            return Path.Combine(folder, SafeName(g.asset) + "_" + SafeName(g.preset) + ".json");
        }

        /// <summary>
        /// Coroutine that builds a studio, places and settles the prefab, freezes it, then renders
        /// and saves one golden per preset into a folder named after the asset; progress and
        /// failures are added to outp.
        /// </summary>
        public static IEnumerator Make(Player p, string asset, string prefab, IList<string> presets, List<string> outp)
        {
            var g = new GoldenSpec { asset = asset, subject = prefab };
            var st = Studio.Begin(p, g);
            try
            {
                // The biome under the player is recorded in every preset's copy of the spec.
                g.biome = st.Biome;
                var err = Place(st, g);
                // yield break inside the try still runs the finally, so the studio is ended even
                // on failure.
                if (err != null) { outp.Add("FAIL " + err); yield break; }
                // Unity runs a yielded IEnumerator as a nested coroutine, so this waits for the
                // full settle time.
                yield return Settle(st, g);
                outp.Add("  " + Freeze(st, g));
                // One more frame passes after freezing before the first render.
                yield return null;
                var dir = Path.Combine(Root, SafeName(asset));
                Directory.CreateDirectory(dir);
                foreach (var view in presets)
                {
                    // A clone, not the prototype: Frame writes the preset's camera into the spec.
                    var gg = JsonUtility.FromJson<GoldenSpec>(JsonUtility.ToJson(g));
                    if (!Frame(st, gg, view)) { outp.Add("FAIL unknown preset " + view + " (" + string.Join(", ", Presets) + ")"); continue; }
                    gg.commit = Commit;
                    // Local time, written as text into the record.
                    gg.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    gg.image = SafeName(asset) + "_" + SafeName(view) + ".png";
                    var tex = Render(st, gg);
                    SavePng(tex, Path.Combine(dir, gg.image));
                    // Render returns a fresh texture each call, so it is destroyed once saved.
                    UnityEngine.Object.Destroy(tex);
                    File.WriteAllText(SpecPath(dir, gg), JsonUtility.ToJson(gg, true));
                    outp.Add("golden " + Path.Combine(dir, gg.image));
                }
            }
            finally { st.End(); }
        }
        /// <summary>Lets a spawned subject run for a few seconds, held in place every frame.</summary>
        public static IEnumerator Settle(Studio st, GoldenSpec g)
        {
            // Runs for 3.5 seconds of game time, calling Hold once per frame.
            var until = Time.time + 3.5f;
            while (Time.time < until) { Hold(st, g); yield return null; }
        }

        /// <summary>Image comparison: the worst channel's SSIM map is taken per pixel, its mean is reported,
        /// and the largest connected patch of changed cells is reported beside it.</summary>
        public static Score Compare(Texture2D a, Texture2D b)
        {
            // Pictures of different sizes cannot be compared pixel by pixel, so they score SSIM 0
            // with a full patch and are flagged.
            if (a.width != b.width || a.height != b.height) return new Score { Ssim = 0, Patch = 1, Flag = true };
            int w = a.width, h = a.height;
            var pa = a.GetPixels32();
            var pb = b.GetPixels32();
            float[] map = null;
            for (int c = 0; c < 3; c++)
            {
                var m = SsimMap(Channel(pa, c), Channel(pb, c), w, h);
                // The map keeps, per pixel, the lowest SSIM of the red, green and blue channels,
                // so a change in any single channel counts.
                if (map == null) map = m;
                else for (int i = 0; i < m.Length; i++) if (m[i] < map[i]) map[i] = m[i];
            }
            double s = 0;
            for (int i = 0; i < map.Length; i++) s += map[i];
            // Mean of the minimum map over all pixels.
            var score = new Score { Ssim = s / map.Length };
            score.Patch = LargestPatch(map, w, h);
            // Either test alone flags the pair: a high mean SSIM can still hide one concentrated
            // changed patch.
            score.Flag = score.Ssim < SsimFlag || score.Patch > PatchFlag;
            return score;
        }
        private static float[] Channel(Color32[] px, int c)
        {
            var o = new float[px.Length];
            // Channel 0 is red, 1 is green and anything else is blue, as raw 0–255 byte values.
            for (int i = 0; i < px.Length; i++) o[i] = c == 0 ? px[i].r : c == 1 ? px[i].g : px[i].b;
            return o;
        }
        /// <summary>
        /// An 11-tap Gaussian with sigma 1.5, centred at index 5 and normalised so the taps sum to
        /// 1.
        /// </summary>
        private static float[] Kernel()
        {
            const float sigma = 1.5f;
            var k = new float[11];
            float sum = 0;
            for (int i = 0; i < 11; i++) { float d = i - 5; k[i] = Mathf.Exp(-d * d / (2 * sigma * sigma)); sum += k[i]; }
            for (int i = 0; i < 11; i++) k[i] /= sum;
            return k;
        }
        /// <summary>
        /// A separable blur, horizontal into tmp and then vertical into the output; indices past an
        /// edge are clamped to the edge pixel.
        /// </summary>
        private static float[] Blur(float[] src, int w, int h, float[] k)
        {
            var tmp = new float[src.Length];
            var o = new float[src.Length];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float s = 0;
                    for (int i = -5; i <= 5; i++)
                    {
                        int xx = x + i;
                        // Clamping repeats the edge pixel, so a 1-pixel-wide image blurs to
                        // itself.
                        if (xx < 0) xx = 0; else if (xx >= w) xx = w - 1;
                        s += k[i + 5] * src[y * w + xx];
                    }
                    tmp[y * w + x] = s;
                }
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float s = 0;
                    for (int i = -5; i <= 5; i++)
                    {
                        int yy = y + i;
                        if (yy < 0) yy = 0; else if (yy >= h) yy = h - 1;
                        s += k[i + 5] * tmp[yy * w + x];
                    }
                    o[y * w + x] = s;
                }
            return o;
        }
        /// <summary>
        /// Local means, mean squares and mean cross products come from the Gaussian blur, and
        /// variances are taken as E[x²] − μ², so all five blurred maps must use the same kernel.
        /// </summary>
        public static float[] SsimMap(float[] X, float[] Y, int w, int h)
        {
            // Stabilising constants that keep the fraction finite where both local means and
            // variances are near zero, such as flat black areas.
            const double C1 = 6.502500000000001, C2 = 58.522499999999994;
            var k = Kernel();
            int n = X.Length;
            var xx = new float[n];
            var yy = new float[n];
            var xy = new float[n];
            for (int i = 0; i < n; i++) { xx[i] = X[i] * X[i]; yy[i] = Y[i] * Y[i]; xy[i] = X[i] * Y[i]; }
            var mx = Blur(X, w, h, k);
            var my = Blur(Y, w, h, k);
            var ex = Blur(xx, w, h, k);
            var ey = Blur(yy, w, h, k);
            var ex2 = Blur(xy, w, h, k);
            var map = new float[n];
            for (int i = 0; i < n; i++)
            {
                double ux = mx[i], uy = my[i];
                // For identical inputs sx, sy and sxy are equal, so numerator and denominator
                // match and the pixel scores exactly 1.
                double sx = ex[i] - ux * ux, sy = ey[i] - uy * uy, sxy = ex2[i] - ux * uy;
                double v = (2 * ux * uy + C1) * (2 * sxy + C2) / ((ux * ux + uy * uy + C1) * (sx + sy + C2));
                map[i] = (float)v;
            }
            return map;
        }
        /// <summary>
        /// Largest changed region as a fraction of all cells: 16px cells whose mean SSIM falls below the
        /// threshold, joined over 4-connectivity.
        /// </summary>
        public static double LargestPatch(float[] map, int w, int h)
        {
            // Ceiling division: 1280×720 gives 80×45 cells, and a width of 100 gives 7 cells, the
            // last only 4 pixels wide.
            int cw = (w + Cell - 1) / Cell, ch = (h + Cell - 1) / Cell;
            var bad = new bool[cw * ch];
            for (int cy = 0; cy < ch; cy++)
                for (int cx = 0; cx < cw; cx++)
                {
                    double s = 0;
                    int n = 0;
                    for (int y = cy * Cell; y < Math.Min(h, (cy + 1) * Cell); y++)
                        for (int x = cx * Cell; x < Math.Min(w, (cx + 1) * Cell); x++) { s += map[y * w + x]; n++; }
                    // A partial edge cell is judged by the mean over the pixels it actually
                    // contains.
                    bad[cy * cw + cx] = n > 0 && (s / n) < CellChanged;
                }
            var seen = new bool[bad.Length];
            int best = 0;
            var q = new Queue<int>();
            // Breadth-first flood fill over changed cells, counting the size of each 4-connected
            // region.
            for (int i0 = 0; i0 < bad.Length; i0++)
            {
                if (!bad[i0] || seen[i0]) continue;
                int size = 0;
                // Cells are marked seen when enqueued rather than when dequeued, so no cell enters
                // the queue twice.
                seen[i0] = true;
                q.Enqueue(i0);
                while (q.Count > 0)
                {
                    int i = q.Dequeue();
                    size++;
                    // Neighbours are checked against the row edges, so a region never wraps from
                    // one row's end to the next row's start.
                    int x = i % cw, y = i / cw;
                    if (x > 0 && bad[i - 1] && !seen[i - 1]) { seen[i - 1] = true; q.Enqueue(i - 1); }
                    if (x < cw - 1 && bad[i + 1] && !seen[i + 1]) { seen[i + 1] = true; q.Enqueue(i + 1); }
                    if (y > 0 && bad[i - cw] && !seen[i - cw]) { seen[i - cw] = true; q.Enqueue(i - cw); }
                    if (y < ch - 1 && bad[i + cw] && !seen[i + cw]) { seen[i + cw] = true; q.Enqueue(i + cw); }
                }
                if (size > best) best = size;
            }
            // Divided by all cells, not by the changed ones: one 72-cell patch in 3600 cells gives
            // 0.02.
            return (double)best / bad.Length;
        }

        // --- commands: golden save / golden list ---

        internal static void Commands()
        {
            // "golden save" takes the asset and the prefab as required text arguments and up to
            // four optional presets.
            FefAdmin.With(FefAdmin.Add("golden save", "QA: photograph a prefab in the golden studio and save it as a golden (PNG + JSON) in Claude outputs/goldens/<asset>. Presets: 3q side front back.", true),
                new object[] { FefArg.Text, "asset", true, FefArg.Text, "prefab", true, FefArg.Text, "preset", false, FefArg.Text, "preset", false, FefArg.Text, "preset", false, FefArg.Text, "preset", false }).Local = a =>
            {
                // Fewer than two arguments only prints the usage line.
                if (a.Length < 2) { Print("usage: fef golden save <asset> <prefab> [preset ...]"); return; }
                // Empty preset slots are dropped, and with none given the single "3q" view is
                // made.
                var presets = a.Skip(2).Where(x => !string.IsNullOrEmpty(x)).ToList();
                if (presets.Count == 0) presets.Add("3q");
                var outp = new List<string>();
                // Then prints the collected output only after the Make coroutine has finished.
                FairyRacePlugin.Instance.StartCoroutine(Then(Make(Player.m_localPlayer, a[0], a[1], presets, outp), () => Print(string.Join("\n", outp))));
            };
            // Lists each record as asset/preset with its subject, commit and creation time, or a
            // single line naming the root when none are found.
            FefAdmin.Add("golden list", "QA: the goldens in this checkout's Claude outputs/goldens.", false).Local = a =>
                Print(string.Join("\n", All().Select(kv => kv.Value.asset + "/" + kv.Value.preset + ": " + kv.Value.subject + " (" + kv.Value.commit + ", " + kv.Value.created + ")")
                    .DefaultIfEmpty("no goldens in " + Root)));
        }
        /// <summary>
        /// Waits for the inner coroutine to finish, then runs the callback once.
        /// </summary>
        private static IEnumerator Then(IEnumerator e, Action done)
        {
            yield return FairyRacePlugin.Instance.StartCoroutine(e);
            done();
        }
        private static void Print(string s)
        {
            // Each line of a multi-line message gets the prefix in the log, and the same text is
            // echoed to the in-game console when one exists.
            Jotunn.Logger.LogInfo("[golden] " + s.Replace("\n", "\n[golden] "));
            if (Console.instance != null) Console.instance.Print(s);
        }

        /// <summary>
        /// Builds one close-up entry: the seed word, then the label with its offset from the realm
        /// anchor.
        /// </summary>
        private static KeyValuePair<string, KeyValuePair<string, UnityEngine.Vector3>> CU(string seed, string label, float x, float y, float z)
        {
            return new KeyValuePair<string, KeyValuePair<string, UnityEngine.Vector3>>(seed, new KeyValuePair<string, UnityEngine.Vector3>(label, new UnityEngine.Vector3(x, y, z)));
        }

        /// <summary>
        /// The self-test's realm lines, optionally narrowed to those whose seed contains the given part.
        /// </summary>
        public static string[] RealmLines(string part)
        {
            // The lines are split on '|', and only the first field, the seed, is matched,
            // case-insensitively; an empty part returns all lines.
            var lines = FefSelfTest262.Core.Concat(FefSelfTest262.Fixed4).ToArray();
            if (string.IsNullOrEmpty(part)) return lines;
            return lines.Where(l => l.Split('|')[0].IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        }

        public static string RealmAsset(string seed)
        {
            // Every "aud " in the seed is removed before sanitising: "aud isles" gives
            // "realm_isles".
            return "realm_" + SafeName(seed.Replace("aud ", ""));
        }

        // Close-up views per realm seed, as (seed, (label, offset from the realm anchor)).
        public static readonly KeyValuePair<string, KeyValuePair<string, UnityEngine.Vector3>>[] RealmCloseUps = new KeyValuePair<string, KeyValuePair<string, UnityEngine.Vector3>>[]
        {
            CU("isles","towertop",-40.7f,9.5f,-15.1f), CU("yew994","towertop",50.9f,9.5f,37.5f), CU("ruined","logpile",25.5f,0.2f,-22.0f),
            CU("stilts","arrival",-12.6f,1.8f,-8.5f), CU("capital","doorbench",0.5f,0.6f,45.6f), CU("capital","hearth",15.9f,0.0f,-23.1f),
            CU("vale853","postern",-5.2f,0.0f,79.4f), CU("elder819","yard",-12.1f,0.1f,49.3f), CU("lark581","fieldrim",53.1f,0.0f,54.5f),
            CU("fishing","roof",5.6f,5.6f,18.2f), CU("cliffside","herd",4.1f,4.7f,-19.8f), CU("motte","doorway",6.6f,-0.1f,-7.7f),
        };
        // Realms whose pictures differ from run to run; they get no goldens.
        public static readonly string[] UnstableRealms = new string[] { "lakecastle", "stilts", "vale853" };

        /// <summary>
        /// Runs a console line through FefAdmin, logs it with its result flattened onto one line,
        /// and returns the trimmed result (empty when null).
        /// </summary>
        private static string RunFef(string line, List<string> outp)
        {
            var result = (FefAdmin.RunForTest(line) ?? "").Trim();
            outp.Add("  > fef " + line + ": " + result.Replace("\n", "; "));
            return result;
        }

        /// <summary>
        /// Removes earlier test realms, builds the line's realm, opens it, and polls until the player stands
        /// in it; the instance, or null on failure, is handed to the callback.
        /// </summary>
        public static System.Collections.IEnumerator OpenRealm(Player p, string line, List<string> outp, Action<FefRealmBuild.Instance> got)
        {
            // The line's first field is the seed and its optional second field is passed on to the
            // build command.
            var parts = line.Split('|');
            var seed = parts[0];
            // Iterates over a copy so the loop does not walk the live record list while removals
            // run.
            foreach (var old in FefRealm.Records.ToList())
                if (old.Seed.StartsWith("aud ")) RunFef("realm remove " + old.Key, outp);
            RunFef("realm build " + seed + " " + (parts.Length > 1 ? parts[1] : "") + " level=5", outp);
            yield return new UnityEngine.WaitForSeconds(1f);
            // Spaces in the seed become underscores for the open command.
            RunFef("realm open " + seed.Replace(' ', '_'), outp);
            // The deadline is 25 s from here but 11 s are waited first, so polling at 1 s steps
            // covers about the last 14 s.
            var until = Time.time + 25;
            FefRealmBuild.Instance inst = null;
            yield return new UnityEngine.WaitForSeconds(11f);
            while (Time.time < until)
            {
                inst = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
                if (inst != null && inst.Realm.Seed == seed) break;
                yield return new UnityEngine.WaitForSeconds(1f);
            }
            // Failure covers both not being in any realm and standing in a different realm; the
            // callback then gets null.
            if (inst == null || inst.Realm.Seed != seed)
            {
                outp.Add("FAIL not standing in " + seed + (inst != null ? " (in " + inst.Realm.Seed + ")" : ""));
                got(null);
                yield break;
            }
            got(inst);
        }

        /// <summary>
        /// Slot of the first record with this exact seed, or -1 when none exists.
        /// </summary>
        public static int SlotOf(string seed)
        {
            var rec = FefRealm.Records.FirstOrDefault(r => r.Seed == seed);
            return rec != null ? rec.Slot : -1;
        }

        /// <summary>The overview poses (bar the third) plus the realm's close-ups, as (label, eye, target, spot).</summary>
        public static List<KeyValuePair<string, UnityEngine.Vector3[]>> RealmViews(FefRealmBuild.Instance inst)
        {
            // Overview poses 0, 1 and 3 are used, each as eye then target, with the target also
            // serving as the spot.
            var views = new List<KeyValuePair<string, UnityEngine.Vector3[]>>();
            var poses = FefRealm.ShotViews(inst);
            for (int k = 0; k < 4 && k < poses.Length; k++)
                if (k != 2)
                    views.Add(new KeyValuePair<string, UnityEngine.Vector3[]>("overview" + k, new[] { poses[k][0], poses[k][1], poses[k][1] }));
            var word = inst.Realm.Seed.Replace("aud ", "");
            // The isles tower-top close-up is left out here even though RealmCloseUps lists it.
            foreach (var cu in RealmCloseUps.Where(c => c.Key == word && !(c.Key == "isles" && c.Value.Key == "towertop")))
            {
                var at = inst.Anchor + cu.Value.Value;
                // Eye four metres out from the spot, turned 30 degrees off the line to the anchor.
                var back = inst.Anchor - at;
                back.y = 0;
                // A spot within 1 m of the anchor horizontally has no usable direction, so
                // Vector3.back is used instead.
                var dir = back.sqrMagnitude > 1f ? back.normalized : Vector3.back;
                dir = Quaternion.Euler(0f, 30f, 0f) * dir;
                // The eye sits 4 m out along the turned direction and 1.6 m up, looking at the
                // spot.
                views.Add(new KeyValuePair<string, UnityEngine.Vector3[]>("close-" + cu.Value.Key, new[] { at + dir * 4f + Vector3.up * 1.6f, at, at }));
            }
            return views;
        }

        /// <summary>
        /// Forces the realm's weather (Clear when it has none) and pins the time of day to the realm's.
        /// </summary>
        public static string PinSky(FefRealmBuild.Instance inst)
        {
            var env = EnvMan.instance;
            if (env == null || inst == null) return "no EnvMan";
            // A realm without weather, or with an empty environment name, is shown as Clear.
            var w = inst.Realm.Weather != null ? inst.Realm.Weather.Env : null;
            if (string.IsNullOrEmpty(w)) w = "Clear";
            env.SetForceEnvironment(w);
            env.m_debugTimeOfDay = true;
            // Debug time of day holds the sky at the realm's own fraction of the day.
            env.m_debugTime = (float)inst.Realm.Time.Frac;
            return "sky pinned: " + w + " at " + inst.Realm.Time.Frac.ToString("0.00");
        }

        /// <summary>
        /// Builds a realm record with positions stored relative to the realm anchor, a fixed 60°
        /// 1280×720 view and the "world" stage.
        /// </summary>
        public static GoldenSpec RealmSpec(FefRealmBuild.Instance inst, string line, string view, UnityEngine.Vector3[] cam)
        {
            var asset = RealmAsset(inst.Realm.Seed);
            return new GoldenSpec
            {
                asset = asset, preset = view, kind = "realm",
                subject = inst.Realm.Seed, realm = line, realmSlot = SlotOf(inst.Realm.Seed),
                // Positions relative to the realm anchor, like the cameras.
                camPos = cam[0] - inst.Anchor, camTarget = cam[1] - inst.Anchor,
                spot = cam[2] - inst.Anchor,
                camEuler = UnityEngine.Quaternion.LookRotation(cam[1] - cam[0], UnityEngine.Vector3.up).eulerAngles,
                fov = 60f, width = 1280, height = 720, stage = "world",
                image = asset + "_" + SafeName(view) + ".png",
            };
        }

        /// <summary>
        /// For each matching realm line: opens the realm, skips it when unstable, pins the sky,
        /// holds the lights and renders every view; test realms are removed at the end.
        /// </summary>
        public static IEnumerator MakeRealm(Player p, string part, List<string> outp)
        {
            foreach (var line in RealmLines(part))
            {
                FefRealmBuild.Instance inst = null;
                // OpenRealm hands its result to the lambda, which sets inst before this coroutine
                // resumes.
                yield return OpenRealm(p, line, outp, i => inst = i);
                if (inst == null) continue;
                // A realm listed as unstable is reported and skipped without a studio being
                // created.
                if (Array.IndexOf(UnstableRealms, inst.Realm.Seed.Replace("aud ", "")) >= 0)
                { outp.Add("  " + inst.Realm.Seed + ": no goldens (moving water / storm sky differs every run)"); continue; }
                // A prototype used only to build the studio and to name the folder; its camera
                // fields are all the anchor.
                var proto = RealmSpec(inst, line, "overview0", new[] { inst.Anchor, inst.Anchor, inst.Anchor });
                // InWorld, not Begin: the realm itself is the stage, so no floor is placed.
                var st = Studio.InWorld(inst.Anchor, proto);
                FefGoldens.WorldHold hold = null;
                try
                {
                    outp.Add("  " + PinSky(inst));
                    // Four seconds let the forced weather and time take effect before lights are
                    // held and views rendered.
                    yield return new UnityEngine.WaitForSeconds(4f);
                    // Lights are held within twice the realm radius plus 20 m: a radius of 50
                    // gives 120 m.
                    hold = FefGoldens.WorldHold.Take(inst.Anchor, inst.Radius * 2 + 20f);
                    yield return null;
                    var folder = Path.Combine(Root, proto.asset);
                    Directory.CreateDirectory(folder);
                    foreach (var v in RealmViews(inst))
                    {
                        var g = RealmSpec(inst, line, v.Key, v.Value);
                        g.biome = st.Biome;
                        g.commit = Commit;
                        g.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        var tex = Render(st, g);
                        SavePng(tex, Path.Combine(folder, g.image));
                        UnityEngine.Object.Destroy(tex);
                        File.WriteAllText(SpecPath(folder, g), JsonUtility.ToJson(g, true));
                        outp.Add("golden " + Path.Combine(folder, g.image));
                    }
                    outp.Add("  " + inst.Realm.Seed + " slot " + proto.realmSlot + ": " + hold.Info);
                }
                finally
                {
                    // Lights are released, the forced environment is cleared with an empty name
                    // and the studio is ended, even when a render throws.
                    hold?.Release();
                    if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                    st.End();
                }
            }
            // Every test realm is removed once all lines are done, as OpenRealm does before each
            // build.
            foreach (var old in FefRealm.Records.ToList())
                if (old.Seed.StartsWith("aud ")) RunFef("realm remove " + old.Key, outp);
        }

        /// <summary>
        /// The stage for one golden session: its origin, optional floor and subject, and the
        /// environment and quality values it overrode, which End restores.
        /// </summary>
        public sealed class Studio
        {
            public Vector3 Origin;
            public GameObject Floor;
            public GameObject Subject;
            public string Biome = "";
            public bool World;
            /// <summary>
            /// Values saved by Force before the override and put back by End.
            /// </summary>
            private bool dbgT0;
            private bool wind0;
            private bool stream0;
            private float t0;
            /// <summary>
            /// -1 means the quality level was never captured, so End does not change it.
            /// </summary>
            private int quality0 = -1;
            private string env0 = "";
            /// <summary>
            /// A world studio uses the given point as its origin and builds no floor; only Force
            /// changes the game's state.
            /// </summary>
            public static Studio InWorld(Vector3 origin, GoldenSpec env)
            {
                var s = new Studio { Origin = origin, World = true };
                // A biome lookup that throws leaves Biome empty.
                try { s.Biome = Heightmap.FindBiome(origin).ToString(); } catch { }
                s.Force(env);
                return s;
            }
            /// <summary>
            /// Puts a grey floor StudioHeight above the ground under the player and overrides the
            /// environment and quality; the caller must call End.
            /// </summary>
            public static Studio Begin(Player p, GoldenSpec env)
            {
                var s = new Studio();
                // Rounded to whole units so a studio's place is reproduced whatever fraction the player stands on.
                var pos = p != null ? p.transform.position : Vector3.zero;
                var gy = pos.y;
                float g;
                // When solid ground is found within 1000 m its height replaces the player's own
                // height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out g, 1000)) gy = g;
                // A player at (12.6, 40, -3.4) over ground at 38 gives origin (13, 338, -3).
                s.Origin = new Vector3(Mathf.Round(pos.x), gy + StudioHeight, Mathf.Round(pos.z));
                try { s.Biome = Heightmap.FindBiome(pos).ToString(); } catch { }
                s.Force(env);
                s.Floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
                s.Floor.name = "fef_studio_floor";
                // The collider is removed, so nothing rests on or collides with the floor; it is
                // only a backdrop.
                UnityEngine.Object.Destroy(s.Floor.GetComponent<Collider>());
                s.Floor.transform.position = s.Origin;
                // A 4×1×4 cube centred on the origin, so its top face is half a metre above
                // Origin.
                s.Floor.transform.localScale = new Vector3(4f, 1f, 4f);
                var r = s.Floor.GetComponent<Renderer>();
                // The first of these shaders that the game has.
                Shader sh = null;
                foreach (var n in new[] { "Custom/Piece", "Custom/Creature", "Custom/StaticRock", "Sprites/Default", "Unlit/Color" })
                {
                    sh = Shader.Find(n);
                    if (sh != null) break;
                }
                if (sh != null) r.material = new Material(sh);
                // The grey colour is set even when no shader was found, on the primitive's default
                // material.
                r.material.color = new Color(0.42f, 0.42f, 0.42f);
                r.receiveShadows = true;
                return s;
            }
            /// <summary>
            /// Saves the current debug time, environment and wind flags, then applies the spec's
            /// values; it also saves the quality level and mipmap streaming, then forces top
            /// quality with streaming off.
            /// </summary>
            private void Force(GoldenSpec env)
            {
                var em = EnvMan.instance;
                if (em != null)
                {
                    dbgT0 = em.m_debugTimeOfDay;
                    t0 = em.m_debugTime;
                    env0 = em.m_debugEnv;
                    wind0 = em.m_debugWind;
                    em.m_debugTimeOfDay = true;
                    em.m_debugTime = env.timeOfDay;
                    em.m_debugEnv = env.weather ?? "";
                    em.SetDebugWind(env.windAngle, env.windIntensity);
                }
                quality0 = QualitySettings.GetQualityLevel();
                // The last quality level is the highest; a failure here is ignored.
                try { QualitySettings.SetQualityLevel(QualitySettings.names.Length - 1, true); } catch { }
                stream0 = QualitySettings.streamingMipmapsActive;
                // With mipmap streaming off, textures are not shown at lower mip levels in the
                // picture.
                QualitySettings.streamingMipmapsActive = false;
            }
            /// <summary>
            /// Re-applies the spec's time, weather and wind without saving anything, so it is meant
            /// for use after Force has already recorded the originals.
            /// </summary>
            public void Apply(GoldenSpec env)
            {
                var em = EnvMan.instance;
                if (em == null) return;
                em.m_debugTimeOfDay = true;
                em.m_debugTime = env.timeOfDay;
                em.m_debugEnv = env.weather ?? "";
                em.SetDebugWind(env.windAngle, env.windIntensity);
            }
            public void ClearSubject()
            {
                if (Subject == null) return;
                var zn = Subject.GetComponent<ZNetView>();
                // A valid networked object is destroyed through ZNetScene so its network record is
                // removed with it; anything else is destroyed directly.
                if (zn != null && zn.IsValid() && ZNetScene.instance != null)
                {
                    ZNetScene.instance.Destroy(Subject);
                }
                else
                {
                    UnityEngine.Object.Destroy(Subject);
                }
                Subject = null;
            }
            /// <summary>
            /// Removes the subject and floor and restores the saved environment and quality state;
            /// calling it before Force has run leaves the quality level alone because quality0 is
            /// still -1.
            /// </summary>
            public void End()
            {
                ClearSubject();
                if (Floor != null) UnityEngine.Object.Destroy(Floor);
                var em = EnvMan.instance;
                if (em != null)
                {
                    em.m_debugTimeOfDay = dbgT0;
                    em.m_debugTime = t0;
                    em.m_debugEnv = env0;
                    // The debug wind is reset only if it was off before the studio began.
                    if (!wind0) em.ResetDebugWind();
                }
                QualitySettings.streamingMipmapsActive = stream0;
                // Restoring the quality level may throw, and a failure is ignored so End always
                // completes.
                if (quality0 >= 0) { try { QualitySettings.SetQualityLevel(quality0, true); } catch { } }
            }
        }

        public sealed class Score
        {
            public double Ssim;      // mean over pixels of the worst channel's windowed SSIM
            public double Patch;     // largest 4-connected changed region, fraction of the cells
            /// <summary>
            /// Set by Compare when either threshold is crossed.
            /// </summary>
            public bool Flag;
            public override string ToString()
            {
                // Ssim 0.98123 and Patch 0.0125 print as "SSIM 0.9812, largest changed patch
                // 1.25%".
                return "SSIM " + Ssim.ToString("0.0000") + ", largest changed patch " + (Patch * 100).ToString("0.00") + "%"
                    + (Flag ? " FLAGGED" : "");
            }
        }

        /// <summary>
        /// The world-only twin of Freeze: flickering lights within the radius held at their base intensity
        /// and position, and lights carried by characters within it switched off, until Release.
        /// </summary>
        public sealed class WorldHold
        {
            /// <summary>
            /// Each held flicker is stored with the light intensity it had before Take.
            /// </summary>
            private readonly List<KeyValuePair<LightFlicker, float>> flick = new List<KeyValuePair<LightFlicker, float>>();
            private readonly List<Light> carried = new List<Light>();
            /// <summary>
            /// Scans every LightFlicker and every character in the scene and keeps those within the
            /// radius, comparing squared distances.
            /// </summary>
            public static WorldHold Take(Vector3 at, float radius)
            {
                var hold = new WorldHold();
                foreach (var lf in UnityEngine.Object.FindObjectsOfType<LightFlicker>())
                {
                    if (lf == null || !lf.enabled || lf.m_light == null) continue;
                    if ((lf.transform.position - at).sqrMagnitude > radius * radius) continue;
                    hold.flick.Add(new KeyValuePair<LightFlicker, float>(lf, lf.m_light.intensity));
                    lf.enabled = false;
                    // The flicker is disabled and its light set to the base intensity and base
                    // local position, so every render sees the same steady light.
                    lf.m_light.intensity = lf.m_baseIntensity;
                    lf.transform.localPosition = lf.m_basePosition;
                }
                foreach (var ch in Character.GetAllCharacters())
                {
                    if (ch == null || (ch.transform.position - at).sqrMagnitude > radius * radius) continue;
                    // Only lights that were enabled are switched off and recorded, so Release
                    // turns on nothing that was already off.
                    foreach (var li in ch.GetComponentsInChildren<Light>())
                        if (li.enabled) { li.enabled = false; hold.carried.Add(li); }
                }
                return hold;
            }
            /// <summary>
            /// Counts for the run's output line.
            /// </summary>
            public string Info { get { return flick.Count + " flickering lights held, " + carried.Count + " carried lights off"; } }
            /// <summary>
            /// Re-enables the held flickers and carried lights, skipping any that were destroyed in
            /// the meantime.
            /// </summary>
            public void Release()
            {
                foreach (var kv in flick) if (kv.Key != null) kv.Key.enabled = true;
                foreach (var li in carried) if (li != null) li.enabled = true;
            }
        }
    }
}
