/*
 * Keeps one cutout per creature id. A queue is worked by Loop, and EnsureRunner creates a
 * scene-surviving FefPortraitRunner object on the first request. Loop takes one id at a time and
 * tries the PNG cache on disk. Failing that, it clones the creature's prefab onto a far-off stage,
 * waits two frames and photographs it with Shoot, a one-off camera, light and flat ambient on a
 * private layer. Each id then lands in either s_cut or Failed, with a note, so it is not asked for
 * again until Clear. The drawing helpers turn cutouts into textures lazily, caching a plain and a
 * darkened texture per id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// Bestiary portraits: each creature photographed once on a stage high above the world (its
    /// own layer, its own camera and lights, a transparent background), read back as a 256 x 256
    /// cutout and kept in memory and on disk. Requests queue up and one is worked at a time; a
    /// creature not yet slain is drawn as a silhouette. Also photographs live characters' heads
    /// for the party strip.
    /// </summary>
    public static class FefPortraits
    {
        /// <summary>
        /// FromPng refuses a cached PNG of any other size, so changing this makes old cache files
        /// render afresh.
        /// </summary>
        public const int Size = 256;
        const int HeadSize = 128;
        /// <summary>
        /// During a shot the subject is moved to this layer and both the camera and the light cull
        /// to it alone.
        /// </summary>
        const int Layer = 31;
        /// <summary>Where a clone stands on the stage.</summary>
        public static readonly Vector3 LiveOffset = Vector3.zero;
        /// <summary>
        /// Both the stage root and each Clone sit at this point, so a clone starts at the stage's
        /// local origin and LiveOffset is measured from it.
        /// </summary>
        static readonly Vector3 StageAt = new Vector3(0f, 9000f, 0f);

        /// <summary>Keep portraits on disk and load them from there before rendering.</summary>
        public static bool UseDisk = true;
        /// <summary>
        /// Running totals of portraits photographed and portraits read from the cache; Clear leaves
        /// them as they are.
        /// </summary>
        public static int Rendered, FromDisk;
        /// <summary>The creature whose page the Bestiary shows (null = none).</summary>
        public static string Selected;
        /// <summary>
        /// Ids whose last attempt produced nothing. Request skips them, and DrawPortrait shows "no
        /// picture" for them until Clear empties the set.
        /// </summary>
        public static readonly HashSet<string> Failed = new HashSet<string>();
        /// <summary>What the last attempt for each creature did.</summary>
        public static readonly Dictionary<string, string> Notes = new Dictionary<string, string>();

        /// <summary>
        /// Raw cutout pixels by id, row by row. This is the source for textures, stats, cards and
        /// PNGs, and an entry here is what Has reports.
        /// </summary>
        static readonly Dictionary<string, Color32[]> s_cut = new Dictionary<string, Color32[]>();
        /// <summary>
        /// Textures built on demand from s_cut: this one holds the portrait as it is, and s_dark
        /// holds the silhouette. Clear destroys both sets.
        /// </summary>
        static readonly Dictionary<string, Texture2D> s_tex = new Dictionary<string, Texture2D>();
        static readonly Dictionary<string, Texture2D> s_dark = new Dictionary<string, Texture2D>();
        static readonly List<string> s_queue = new List<string>();
        /// <summary>
        /// True only while Loop is handling the id it has taken off the queue, so Busy and
        /// QueueLength still count it.
        /// </summary>
        static bool s_working;
        static GameObject s_runner, s_stage;

        /// <summary>
        /// Falls back to the working directory when BepInEx reports no root path.
        /// </summary>
        public static string CacheDir => Path.Combine(Path.Combine(Paths.BepInExRootPath ?? ".", "cache"), "fef-portraits");

        public static bool Busy => s_working || s_queue.Count > 0;
        public static int QueueLength => s_queue.Count + (s_working ? 1 : 0);
        public static bool Has(string id) => id != null && s_cut.ContainsKey(id);
        public static Color32[] Cutout(string id) => id != null && s_cut.TryGetValue(id, out Color32[] c) ? c : null;
        public static void Select(string id) { Selected = id; }
        /// <summary>
        /// The display name, or the id when the name is blank; an empty string for no def.
        /// </summary>
        public static string NameOf(FefMonsterDef d) => d == null ? "" : string.IsNullOrEmpty(d.Name) ? d.Id : d.Name;

        /// <summary>The bestiary's creatures that are registered on this world, by name.</summary>
        public static List<FefMonsterDef> Shown()
        {
            // With the bestiary switched off nothing is listed. A missing config entry counts as
            // switched on.
            if (FefBestiary.Enabled != null && !FefBestiary.Enabled.Value) return new List<FefMonsterDef>();
            // Creatures whose prefab the current scene lacks are left out. While no scene exists,
            // every creature fails the test and the list is empty.
            return FefBestiaryData.All.Where(d => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(d.PrefabName) != null)
                .OrderBy(d => NameOf(d), StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Queues a portrait; `first` puts it at the front (what's on screen now).</summary>
        public static void Request(string id, bool first = false)
        {
            // Ids already drawn or already failed are never queued again.
            if (id == null || Has(id) || Failed.Contains(id)) return;
            int at = s_queue.IndexOf(id);
            // A queued id stays where it is unless it must move to the front and is not there yet.
            // For example, with the queue [a,b,c], Request(c, true) gives [c,a,b], and Request(b)
            // changes nothing.
            if (at >= 0 && (!first || at == 0)) return;
            if (at >= 0) s_queue.RemoveAt(at);
            if (first) s_queue.Insert(0, id); else s_queue.Add(id);
            EnsureRunner();
        }

        /// <summary>Forgets every portrait (the disk cache too, with `disk`).</summary>
        public static void Clear(bool disk)
        {
            // Textures are destroyed explicitly, because emptying the maps alone would leave the
            // engine objects allocated.
            foreach (Texture2D t in s_tex.Values.Concat(s_dark.Values)) if (t != null) UnityEngine.Object.Destroy(t);
            s_tex.Clear(); s_dark.Clear(); s_cut.Clear(); Failed.Clear(); Notes.Clear(); s_queue.Clear();
            if (disk && Directory.Exists(CacheDir))
                foreach (string f in Directory.GetFiles(CacheDir, "*.png")) { try { File.Delete(f); } catch { } }
        }

        static void EnsureRunner()
        {
            if (s_runner != null) return;
            s_runner = new GameObject("fef_portrait_runner");
            // Kept across scene loads, so the static queue keeps being worked after a change of
            // scene.
            UnityEngine.Object.DontDestroyOnLoad(s_runner);
            s_runner.AddComponent<FefPortraitRunner>();
        }

        /// <summary>Works the queue, one portrait at a time: from disk if kept there, else photographed.</summary>
        public static IEnumerator Loop()
        {
            while (true)
            {
                // With nothing queued, or no scene loaded, it waits a frame. Queued ids stay put
                // until a scene exists.
                if (s_queue.Count == 0 || ZNetScene.instance == null) { yield return null; continue; }
                string id = s_queue[0];
                s_queue.RemoveAt(0);
                s_working = true;
                GameObject go = null;
                string why = "";
                Color32[] cut = null;
                // The id is the file name, so the cache holds one PNG per creature.
                string file = Path.Combine(CacheDir, id + ".png");
                if (UseDisk && File.Exists(file))
                {
                    // A wrong-sized or undecodable file gives null and falls through to rendering,
                    // as a thrown read does. Either way, the note set here is replaced by the
                    // render path's own.
                    try { cut = FromPng(File.ReadAllBytes(file)); why = "from disk"; } catch (Exception e) { why = "disk read failed: " + e.Message; }
                    if (cut != null) FromDisk++;
                }
                if (cut == null)
                {
                    FefMonsterDef d = FefBestiary.ById(id);
                    // An id unknown to the bestiary, or one whose prefab is absent from this
                    // scene, ends as "no prefab" and goes to Failed.
                    GameObject prefab = d != null ? ZNetScene.instance.GetPrefab(d.PrefabName) : null;
                    if (prefab == null) why = "no prefab";
                    else
                    {
                        // A failed copy is recorded and leaves go null, which skips the render.
                        try { go = Clone(prefab); go.transform.localPosition = LiveOffset; } catch (Exception e) { why = "copy failed: " + e.Message; go = null; }
                    }
                    if (go != null)
                    {
                        // The clone settles a frame or two before it is photographed.
                        yield return null;
                        yield return null;
                        try { cut = Render(go, out why); } catch (Exception e) { why = "render failed: " + e.Message; }
                        // Reached whether or not the shot worked, because any throw in Render is
                        // caught just above, so no clone outlives its turn.
                        UnityEngine.Object.Destroy(go);
                        if (cut != null)
                        {
                            Rendered++;
                            if (UseDisk)
                            {
                                // Only fresh renders are written, so a portrait loaded from disk
                                // is never rewritten. A failed write keeps the portrait in memory
                                // and only extends the note.
                                try { Directory.CreateDirectory(CacheDir); File.WriteAllBytes(file, PngOf(cut)); }
                                catch (Exception e) { why += "; not kept on disk: " + e.Message; }
                            }
                        }
                    }
                }
                // Every id taken off the queue ends in exactly one of s_cut or Failed, and that is
                // what stops Request from queuing it again.
                if (cut != null) s_cut[id] = cut; else Failed.Add(id);
                Notes[id] = why;
                s_working = false;
                // Yields after each id, so at most one portrait is finished per frame.
                yield return null;
            }
        }

        // ---- the stage ----

        static Transform Stage
        {
            get
            {
                // Built lazily at StageAt and kept across scene loads. If it has been destroyed,
                // the next access builds a new one.
                if (s_stage == null) { s_stage = new GameObject("fef_portrait_stage"); s_stage.transform.position = StageAt; UnityEngine.Object.DontDestroyOnLoad(s_stage); }
                return s_stage.transform;
            }
        }

        /// <summary>A purely visual copy of a prefab on the stage.</summary>
        public static GameObject Clone(GameObject prefab)
        {
            // Throws when the visual copy comes back null, which Loop records as a copy failure.
            GameObject go = FefVisuals.VisualCopy(prefab, StageAt);
            if (go == null) throw new InvalidOperationException("nothing to copy");
            // Keeps the world position while parenting, so the copy stays at StageAt under a root
            // that is itself at StageAt.
            go.transform.SetParent(Stage, true);
            return go;
        }

        /// <summary>
        /// A still copy of a live character as it stands (its meshes baked in their pose) on the
        /// stage, with a marker where its head is.
        /// </summary>
        public static GameObject CloneLive(Character who, out Transform head)
        {
            head = null;
            GameObject go = new GameObject("fef_portrait_live");
            go.transform.SetParent(Stage, false);
            go.transform.localPosition = LiveOffset;
            Transform root = who.transform;
            // Disabled renderers and inactive objects are skipped, so the copy shows only what is
            // visible now.
            foreach (Renderer r in who.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                Mesh mesh = null;
                // A skinned mesh is baked into a new mesh to freeze its current pose. Other
                // renderers share their MeshFilter's mesh, and a renderer with neither is skipped.
                if (r is SkinnedMeshRenderer smr) { mesh = new Mesh(); smr.BakeMesh(mesh); }
                else { MeshFilter mf = r.GetComponent<MeshFilter>(); mesh = mf != null ? mf.sharedMesh : null; }
                if (mesh == null) continue;
                GameObject part = new GameObject(r.name);
                part.transform.SetParent(go.transform, false);
                // Each part keeps its offset and turn relative to the character's root. The copy
                // therefore stands as the character does but faces the stage's own way, whatever
                // way the character faces in the world.
                part.transform.localPosition = root.InverseTransformPoint(r.transform.position);
                part.transform.localRotation = Quaternion.Inverse(root.rotation) * r.transform.rotation;
                // A baked mesh gets unit scale, while a plain mesh takes its renderer's world
                // scale.
                part.transform.localScale = r is SkinnedMeshRenderer ? Vector3.one : r.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
            }
            // The marker goes on the first transform named "Head" in a depth-first search. Without
            // one it stands 1.6 m above the root.
            Transform bone = FindDeep(root, "Head");
            GameObject mark = new GameObject("head");
            mark.transform.SetParent(go.transform, false);
            mark.transform.localPosition = bone != null ? root.InverseTransformPoint(bone.position) : Vector3.up * 1.6f;
            head = mark.transform;
            return go;
        }

        /// <summary>
        /// Depth-first search that checks each node before its children and returns the first
        /// match, or null.
        /// </summary>
        static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++) { Transform f = FindDeep(t.GetChild(i), name); if (f != null) return f; }
            return null;
        }

        /// <summary>The whole creature, framed, as a Size x Size cutout; null (and why) when nothing shows.</summary>
        public static Color32[] Render(GameObject go, out string why)
        {
            // Frames the sphere round all non-particle renderers: its centre is the combined
            // bounds' centre, and its radius is the half-diagonal of those bounds.
            if (!BoundsOf(go, out Bounds b)) { why = "nothing to photograph"; return null; }
            return Shoot(go, b.center, b.extents.magnitude, Size, out why);
        }

        /// <summary>The head and shoulders of a live copy, as a small cutout.</summary>
        public static Color32[] RenderHead(GameObject go, Transform head, out string why)
        {
            // Without a head marker the whole copy is framed, and at full Size instead of head
            // size.
            if (head == null) return Render(go, out why);
            // A 0.35 m radius centred 0.1 m below the marker, rendered at 128 pixels.
            return Shoot(go, head.position - Vector3.up * 0.1f, 0.35f, HeadSize, out why);
        }

        static bool BoundsOf(GameObject go, out Bounds b)
        {
            b = default;
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                // Particle renderers are left out so sparks or smoke do not widen the frame.
                if (r is ParticleSystemRenderer) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return any;
        }

        static Color32[] Shoot(GameObject go, Vector3 centre, float radius, int size, out string why)
        {
            // Every child, inactive ones included, moves to the portrait layer, so the culling
            // masks below see the whole subject.
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            GameObject camObj = null, sun = null;
            RenderTexture rt = null;
            // Ambient light, its mode and fog are global settings. They are saved here and put
            // back in the finally block even when a step throws.
            Color prevLight = RenderSettings.ambientLight;
            AmbientMode prevMode = RenderSettings.ambientMode;
            bool prevFog = RenderSettings.fog;
            try
            {
                camObj = new GameObject("fef_portrait_cam");
                Camera cam = camObj.AddComponent<Camera>();
                // Disabled, so the camera draws only on the explicit Render call below and not
                // every frame.
                cam.enabled = false;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Cleared to transparent black, so alpha marks where something was drawn.
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.fieldOfView = 26f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 200f;
                // A three-quarter view from the front, a little from above.
                cam.transform.rotation = Quaternion.LookRotation(go.transform.rotation * new Vector3(-0.5f, -0.25f, -1f));
                // The distance at which a sphere of this radius just fits the vertical view,
                // brought in by 5 percent. For example, radius 1 with the 26 degree view gives 1 /
                // sin 13° × 0.95, about 4.2 m. The radius counts as at least 0.1.
                float dist = Mathf.Max(0.1f, radius) / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.95f;
                cam.transform.position = centre - cam.transform.forward * dist;
                sun = new GameObject("fef_portrait_sun");
                Light l = sun.AddComponent<Light>();
                l.type = LightType.Directional;
                l.intensity = 1.2f;
                l.cullingMask = 1 << Layer;
                l.shadows = LightShadows.None;
                sun.transform.rotation = Quaternion.Euler(45f, -30f, 0f);
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.52f, 0.5f);
                RenderSettings.fog = false;
                // A pooled 24-bit-depth target, given back to the pool in the finally block.
                rt = RenderTexture.GetTemporary(size, size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels copies from the active render texture, so the target is made active
                // for the read and the previous one is restored after.
                RenderTexture prevActive = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D read = new Texture2D(size, size, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                read.Apply();
                RenderTexture.active = prevActive;
                cam.targetTexture = null;
                Color32[] px = read.GetPixels32();
                UnityEngine.Object.Destroy(read);
                int covered = 0;
                // The background is cleared to nothing; what was drawn keeps its own alpha.
                for (int i = 0; i < px.Length; i++)
                {
                    // A pixel whose r+g+b exceeds 5 is made fully opaque. For example, (3,2,1)
                    // keeps its alpha, while (3,2,2) becomes opaque.
                    if (px[i].r + px[i].g + px[i].b > 5) px[i].a = 255;
                    // Pixels over half alpha count as covered. An all-empty picture returns null,
                    // so its creature goes to Failed.
                    if (px[i].a > 127) covered++;
                }
                why = covered == 0 ? "nothing drawn" : "rendered";
                return covered == 0 ? null : px;
            }
            finally
            {
                RenderSettings.ambientLight = prevLight;
                RenderSettings.ambientMode = prevMode;
                RenderSettings.fog = prevFog;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (camObj != null) UnityEngine.Object.Destroy(camObj);
                if (sun != null) UnityEngine.Object.Destroy(sun);
            }
        }

        // ---- reading a portrait ----

        /// <summary>How much of the picture the creature fills, and how much its shading varies (a flat blot is suspect).</summary>
        public static void Stats(string id, out float coverage, out float variance)
        {
            coverage = 0f; variance = 0f;
            Color32[] px = Cutout(id);
            if (px == null || px.Length == 0) return;
            int n = 0;
            double sum = 0, sum2 = 0;
            foreach (Color32 c in px)
            {
                // Only pixels over half alpha count as the creature, the same cut Shoot uses.
                if (c.a <= 127) continue;
                // The brightness of each covered pixel, on a 0 to 1 scale.
                double lum = (0.299 * c.r + 0.587 * c.g + 0.114 * c.b) / 255.0;
                sum += lum; sum2 += lum * lum; n++;
            }
            coverage = n / (float)px.Length;
            // Mean of the squares minus the square of the mean. For example, brightnesses 0.2 and
            // 0.6 give 0.2 − 0.16 = 0.04. The variance stays 0 when nothing is covered.
            if (n > 0) variance = (float)(sum2 / n - (sum / n) * (sum / n));
        }

        public static byte[] PngOf(Color32[] px)
        {
            // Takes the picture as square and gets its side from the pixel count. For example,
            // 65536 pixels give 256 and 16384 give 128.
            int size = Mathf.RoundToInt(Mathf.Sqrt(px.Length));
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply();
            byte[] png = t.EncodeToPNG();
            UnityEngine.Object.Destroy(t);
            return png;
        }

        static Color32[] FromPng(byte[] png)
        {
            // LoadImage resizes this 2 × 2 placeholder to the PNG's own size.
            Texture2D t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // Anything that is not exactly Size square is refused, so a head-sized or foreign file
            // is treated as absent.
            if (!t.LoadImage(png) || t.width != Size || t.height != Size) { UnityEngine.Object.Destroy(t); return null; }
            Color32[] px = t.GetPixels32();
            UnityEngine.Object.Destroy(t);
            return px;
        }

        /// <summary>The portrait on a parchment card, as the Bestiary draws it (a silhouette when unknown).</summary>
        public static byte[] CardPng(string id, bool unknown)
        {
            Color32[] px = Cutout(id);
            if (px == null) return null;
            Color32 parch = new Color32(61, 48, 36, 255);
            Color32[] card = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                // An unknown creature keeps only its outline: each pixel turns near-black but
                // keeps its alpha.
                Color32 c = unknown ? new Color32(8, 8, 10, px[i].a) : px[i];
                float a = c.a / 255f;
                // Blends the pixel over the parchment by its alpha and makes the result opaque.
                // For example, red 200 at alpha 128 gives 61 + 139 × 0.502, which truncates to
                // 130.
                card[i] = new Color32((byte)(parch.r + (c.r - parch.r) * a), (byte)(parch.g + (c.g - parch.g) * a), (byte)(parch.b + (c.b - parch.b) * a), 255);
            }
            return PngOf(card);
        }

        // ---- drawing ----

        static Texture2D TexOf(string id, bool dark)
        {
            // The plain and dark textures are cached apart. An entry whose texture has been
            // destroyed compares equal to null and is rebuilt.
            Dictionary<string, Texture2D> d = dark ? s_dark : s_tex;
            if (d.TryGetValue(id, out Texture2D t) && t != null) return t;
            Color32[] px = Cutout(id);
            if (px == null) return null;
            // The silhouette is near-black and keeps 90 percent of the alpha, so 255 becomes 229.
            if (dark) px = px.Select(c => new Color32(8, 8, 10, (byte)(c.a * 0.9f))).ToArray();
            int size = Mathf.RoundToInt(Mathf.Sqrt(px.Length));
            t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.Apply();
            d[id] = t;
            return t;
        }

        /// <summary>A creature's portrait in a rect: itself when known, its silhouette when not, a note while it renders.</summary>
        public static void DrawPortrait(Rect r, FefMonsterDef d, bool known, GUIStyle small)
        {
            if (d == null) return;
            // A creature not yet known draws from the dark cache.
            Texture2D t = TexOf(d.Id, !known);
            if (t != null) { GUI.DrawTexture(r, t, ScaleMode.ScaleToFit); return; }
            // Queues at the back when no texture exists yet. Request ignores ids already queued,
            // made or failed, so calling this on every GUI pass adds no duplicates.
            Request(d.Id);
            GUI.Label(r, FefLoc.L(Failed.Contains(d.Id) ? "no picture" : "..."), small);
        }

        /// <summary>A frame of the given thickness round a rect.</summary>
        public static void Frame(Rect r, Color c, float w)
        {
            Color prev = GUI.color;
            GUI.color = c;
            Texture2D white = Texture2D.whiteTexture;
            // Four strips, top, bottom, left and right, each w thick and drawn inside the rect in
            // the tint colour; GUI.color is restored after.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, w), white);
            GUI.DrawTexture(new Rect(r.x, r.yMax - w, r.width, w), white);
            GUI.DrawTexture(new Rect(r.x, r.y, w, r.height), white);
            GUI.DrawTexture(new Rect(r.xMax - w, r.y, w, r.height), white);
            GUI.color = prev;
        }
    }
}
