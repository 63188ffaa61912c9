/*
 * Swaps the look of mapped Bestiary creatures for models from an embedded bundle. Apply finds the
 * creature id in Map and loads the bundle lazily through Bundle(). It then deletes the prefab's
 * own meshes and moves the model's top-level children under the creature's existing Animator,
 * taking the model's controller and avatar. Each material is rebuilt on a template taken from the
 * creature or from a vanilla creature, and the model is scaled to the old height. Bone names the
 * model lacks come back as empty joints, and the prefab is tagged with FefRealModel. Results
 * collect in the static Applied, Problems and TemplateInfo, and QuietHaze, IsHazeFree and PitchOf
 * read the same Map.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Real 3D models for Bestiary creatures: FEF_Model_* meshes from the
    /// embedded fefcreatures bundle, grafted onto the creature's own Animator
    /// under its Visual object, scaled to the creature's original height and
    /// given materials rebuilt on a template material.
    /// </summary>
    public static class FefCreatureModels
    {
        /// <summary>
        /// Stays null when the resource is absent or loading throws.
        /// </summary>
        private static AssetBundle s_bundle;
        /// <summary>
        /// Set before the first load attempt, so a failed load is never retried and is reported
        /// only once.
        /// </summary>
        private static bool s_tried;

        /// <summary>
        /// Distinct model names: GiantSpider and PhaseSpider share "Spider", so the five entries
        /// yield four names.
        /// </summary>
        public static IEnumerable<string> Models
        {
            get { return new HashSet<string>(Map.Values.Select(v => v.Model)); }
        }

        public static bool Wants(string id)
        {
            return Map.ContainsKey(id);
        }

        public static IEnumerable<KeyValuePair<string, string>> Uses
        {
            get { return Map.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.Model)); }
        }

        public static bool BundleLoaded
        {
            get { return s_bundle != null; }
        }

        /// <summary>
        /// Every call after the first returns the cached result, even null, without checking the
        /// assembly again.
        /// </summary>
        private static AssetBundle Bundle()
        {
            if (s_tried)
            {
                return s_bundle;
            }
            s_tried = true;
            try
            {
                // Only loads once the fefcreatures bundle is embedded.
                bool embedded = false;
                // A resource counts as the bundle when its manifest name ends in "fefcreatures",
                // whatever namespace prefix it carries.
                foreach (var name in typeof(FefCreatureModels).Assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith("fefcreatures"))
                    {
                        embedded = true;
                    }
                }
                if (!embedded)
                {
                    Jotunn.Logger.LogInfo("Bestiary models: fefcreatures bundle not embedded yet - creatures keep their reskin look.");
                    return null;
                }
                s_bundle = AssetUtils.LoadAssetBundleFromResources("fefcreatures");
            }
            catch (System.Exception ex)
            {
                // The exception is recorded, not rethrown; Apply then sees null and returns false.
                Problems.Add("bundle: " + ex.Message);
            }
            return s_bundle;
        }

        private class Entry
        {
            public string Model;
            public float Yaw;
            public float Pitch;
            /// <summary>
            /// Multiplies the height-matched scale; GiantRat's 1.9 makes it 1.9 times the height of
            /// the creature it replaces.
            /// </summary>
            public float HeightFactor = 1f;
            // Recolour mode for the texture, or null
            public string Recolor;
            /// <summary>
            /// Multiplied per channel into the rebuilt colour; PhaseSpider's tint turns the
            /// fallback colour (0.6, 0.55, 0.5) into (0.45, 0.44, 0.675).
            /// </summary>
            public Color Tint = Color.white;
            /// <summary>
            /// Forces the vanilla creature template even when the prefab's own material is usable.
            /// </summary>
            public bool PlainMaterial;
            /// <summary>
            /// Read by QuietHaze and IsHazeFree.
            /// </summary>
            public bool NoHaze;
        }

        /// <summary>
        /// Keys are creature ids; none of the five entries sets Yaw, Pitch, Recolor, PlainMaterial
        /// or NoHaze, so those keep their defaults.
        /// </summary>
        private static readonly Dictionary<string, Entry> Map = new Dictionary<string, Entry>
        {
            { "GiantRat", new Entry { Model = "Rat", HeightFactor = 1.9f } },
            { "GiantSpider", new Entry { Model = "Spider" } },
            { "PhaseSpider", new Entry { Model = "Spider", Tint = new Color(0.75f, 0.8f, 1.35f) } },
            { "GiantFrog", new Entry { Model = "Frog", HeightFactor = 0.5f } },
            { "GiantPoisonousSnake", new Entry { Model = "Snake", HeightFactor = 0.45f } },
        };

        /// <summary>
        /// Ids whose graft finished, appended on every successful Apply.
        /// </summary>
        public static readonly List<string> Applied = new List<string>();
        /// <summary>
        /// One line per failure, prefixed with the id or "bundle".
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        // Which template material/shader each prefab was rebuilt on (diagnostics).
        public static readonly Dictionary<string, string> TemplateInfo = new Dictionary<string, string>();

        /// <summary>
        /// Returns false for an unmapped id, an absent bundle, model, Visual or Animator, or any
        /// exception. An exception midway leaves the prefab with whatever was already destroyed or
        /// changed.
        /// </summary>
        public static bool Apply(GameObject prefab, string id)
        {
            if (!Map.TryGetValue(id, out var e))
            {
                return false;
            }
            var bundle = Bundle();
            if (bundle == null)
            {
                return false;
            }
            try
            {
                // For example, the Rat entry loads "FEF_Model_Rat".
                var model = bundle.LoadAsset<GameObject>("FEF_Model_" + e.Model);
                if (model == null)
                {
                    Problems.Add(id + ": FEF_Model_" + e.Model + " not in bundle");
                    return false;
                }
                var visual = prefab.transform.Find("Visual");
                if (visual == null)
                {
                    Problems.Add(id + ": base has no Visual");
                    return false;
                }
                var anim = visual.GetComponent<Animator>();
                if (anim == null)
                {
                    // The fallback search includes inactive children, since prefabs may hold
                    // disabled parts.
                    anim = visual.GetComponentInChildren<Animator>(true);
                }
                var fefAnim = model.GetComponent<Animator>();
                // The model's Animator must sit on its root, because only its controller and
                // avatar are taken.
                if (anim == null || fefAnim == null)
                {
                    Problems.Add(id + ": missing Animator");
                    return false;
                }
                var rigT = anim.transform;
                // Strip Magica pack components first.
                foreach (var c in prefab.GetComponentsInChildren<Component>(true))
                {
                    if (c != null && c.GetType().Name.StartsWith("Magica"))
                    {
                        Object.DestroyImmediate(c);
                    }
                }
                // Measure the creature's own height before its meshes are removed;
                // the model is scaled to it later.
                float vanillaH = WorldHeight(visual.gameObject);
                Material template = null;
                int layer = rigT.gameObject.layer;
                // The first material found is kept unless a SkinnedMeshRenderer appears, which
                // replaces it and ends the search. With a MeshRenderer listed before a skinned
                // one, the skinned material wins.
                foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r.sharedMaterial == null)
                    {
                        continue;
                    }
                    if (template == null || r is SkinnedMeshRenderer)
                    {
                        template = r.sharedMaterial;
                        layer = r.gameObject.layer;
                        if (r is SkinnedMeshRenderer)
                        {
                            break;
                        }
                    }
                }
                // Missing or unsupported shaders fall back to a vanilla creature material.
                if (e.PlainMaterial || template == null || template.shader == null || !template.shader.isSupported)
                {
                    // The vanilla material's layer replaces the one found above through the ref
                    // argument.
                    template = VanillaCreatureMaterial(ref layer);
                }
                TemplateInfo[id] = template != null ? template.name + " / " + template.shader.name : "none";
                // The LOD groups under Visual go before the renderers they list are destroyed.
                foreach (var lg in visual.GetComponentsInChildren<LODGroup>(true))
                {
                    Object.DestroyImmediate(lg);
                }
                // Record the original bone positions in prefab space; bones the
                // model lacks are recreated from these under fef_joints.
                var origPos = new Dictionary<string, Vector3>();
                // Positions are stored relative to the prefab root, and the first transform with a
                // given name wins.
                foreach (var t in visual.GetComponentsInChildren<Transform>(true))
                {
                    if (t != visual && t != rigT && !origPos.ContainsKey(t.name))
                    {
                        origPos[t.name] = prefab.transform.InverseTransformPoint(t.position);
                    }
                }
                var hide = new List<GameObject>();
                // Every direct child of the rig goes, so the old skeleton and its meshes leave
                // together.
                foreach (Transform c in rigT)
                {
                    hide.Add(c.gameObject);
                }
                // When the Animator sits below Visual, other non-particle renderers under Visual
                // are removed too. Renderers inside the rig, or above it, are spared.
                if (rigT != visual)
                {
                    foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r.transform.IsChildOf(rigT) || rigT.IsChildOf(r.transform))
                        {
                            continue;
                        }
                        if (!(r is ParticleSystemRenderer))
                        {
                            hide.Add(r.gameObject);
                        }
                    }
                }
                foreach (var h in hide)
                {
                    // Entries already destroyed with an earlier parent compare equal to null and
                    // are skipped.
                    if (h != null)
                    {
                        Object.DestroyImmediate(h);
                    }
                }
                // A temporary copy: its top-level children move under the rig with their local
                // transforms, and then the empty root is destroyed.
                var model2 = Object.Instantiate(model);
                var fefBones = new List<Transform>();
                foreach (Transform c in model2.transform)
                {
                    fefBones.Add(c);
                }
                // The rig is reset, with the entry's pitch and yaw, before the height is measured,
                // so the measurement starts from scale one.
                rigT.localRotation = Quaternion.Euler(e.Pitch, e.Yaw, 0f);
                rigT.localPosition = Vector3.zero;
                rigT.localScale = Vector3.one;
                foreach (var t in fefBones)
                {
                    t.SetParent(rigT, false);
                }
                Object.DestroyImmediate(model2);
                anim.runtimeAnimatorController = fefAnim.runtimeAnimatorController;
                anim.avatar = fefAnim.avatar;
                // The model's controller and avatar drive the existing Animator, without root motion.
                anim.applyRootMotion = false;
                // Bones are not animated while the creature is off screen.
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // Moved bones take the layer of the creature's original renderer, or the vanilla
                // one.
                SetLayer(rigT.gameObject, layer);
                SkinnedMeshRenderer mainRenderer = null;
                // Every material slot is rebuilt. The first SkinnedMeshRenderer found becomes the
                // main renderer handed to LevelEffects.
                foreach (var r in rigT.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer)
                    {
                        continue;
                    }
                    if (mainRenderer == null && r is SkinnedMeshRenderer sm)
                    {
                        mainRenderer = sm;
                    }
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = Rebuild(template, mats[i], e);
                    }
                    r.sharedMaterials = mats;
                    if (r is SkinnedMeshRenderer s)
                    {
                        s.updateWhenOffscreen = false;
                    }
                }
                // Scale the model to the creature's original height, times its factor.
                float modelH = WorldHeight(rigT.gameObject);
                if (vanillaH > 0.01f && modelH > 0.01f)
                {
                    rigT.localScale = Vector3.one * (vanillaH / modelH) * e.HeightFactor;
                }
                // Names are gathered before fef_joints exists. Joints are positioned in world
                // space after parenting, so the rig's new scale does not move them from the old
                // spots.
                var kept = new HashSet<string>(rigT.GetComponentsInChildren<Transform>(true).Select(t => t.name));
                var jointsRoot = new GameObject("fef_joints").transform;
                jointsRoot.SetParent(rigT, false);
                foreach (var kv in origPos)
                {
                    if (!kept.Contains(kv.Key))
                    {
                        var jt = new GameObject(kv.Key).transform;
                        jt.SetParent(jointsRoot, false);
                        jt.position = prefab.transform.TransformPoint(kv.Value);
                    }
                }
                // An existing CharacterAnimEvent on the rig is replaced by a fresh one.
                var antiAnim = rigT.GetComponent<CharacterAnimEvent>();
                if (antiAnim != null)
                {
                    Object.DestroyImmediate(antiAnim);
                }
                rigT.gameObject.AddComponent<CharacterAnimEvent>();
                var le = prefab.GetComponent<LevelEffects>();
                if (le != null)
                {
                    // Level effects point at the new mesh, and the level setups are cleared.
                    le.m_mainRender = mainRenderer;
                    le.m_levelSetups = new List<LevelEffects.LevelSetup>();
                }
                // Footstep components are removed from the whole prefab, inactive children
                // included.
                foreach (var fs in prefab.GetComponentsInChildren<FootStep>(true))
                {
                    Object.DestroyImmediate(fs);
                }
                var ch = prefab.GetComponent<Character>();
                if (ch != null && ch.m_deathEffects?.m_effectPrefabs != null)
                {
                    foreach (var ed in ch.m_deathEffects.m_effectPrefabs)
                    {
                        // Only death effects whose prefab carries a Ragdoll are disabled; the
                        // others still play.
                        if (ed?.m_prefab != null && ed.m_prefab.GetComponent<Ragdoll>() != null)
                        {
                            ed.m_enabled = false;
                        }
                    }
                }
                // Marks the prefab for the Harmony patches.
                (prefab.GetComponent<FefRealModel>() ?? prefab.AddComponent<FefRealModel>()).Model = e.Model;
                Applied.Add(id);
                return true;
            }
            catch (System.Exception ex)
            {
                Problems.Add(id + ": " + ex.GetType().Name + " " + ex.Message);
                Jotunn.Logger.LogWarning("Bestiary models: " + id + " failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Silences a creature's particle effects (the jelly/ooze creatures and
        /// mapped entries flagged NoHaze): clears playOnAwake, disables emission
        /// and the particle renderer. Returns how many systems were touched.
        /// </summary>
        public static int QuietHaze(GameObject prefab, string id)
        {
            // Applies to the three ooze ids, or to Map entries flagged NoHaze; other ids and a
            // null prefab return 0.
            if (prefab == null || (!(id == "GelatinousCube" || id == "OchreJelly" || id == "GrayOoze")
                && !(Map.TryGetValue(id, out var e) && e.NoHaze)))
            {
                return 0;
            }
            int n = 0;
            foreach (var p in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Each system found is counted, even if it was already silent.
                var main = p.main;
                main.playOnAwake = false;
                var emission = p.emission;
                emission.enabled = false;
                var r = p.GetComponent<ParticleSystemRenderer>();
                if (r != null)
                {
                    r.enabled = false;
                }
                n++;
            }
            return n;
        }

        /// <summary>
        /// Unmapped ids return false, even the three ooze ids QuietHaze handles.
        /// </summary>
        public static bool IsHazeFree(string id)
        {
            return Map.TryGetValue(id, out var e) && e.NoHaze;
        }

        /// <summary>
        /// Unmapped ids get 0.
        /// </summary>
        public static float PitchOf(string id)
        {
            return Map.TryGetValue(id, out var e) ? e.Pitch : 0f;
        }

        /// <summary>
        /// The first skinned material of a vanilla creature prefab (adopting its
        /// layer), or a fresh Custom/Creature material when none is found.
        /// </summary>
        private static Material VanillaCreatureMaterial(ref int layer)
        {
            // Prefabs are tried in this order, and the first skinned material found is used along
            // with its layer.
            foreach (var name in new[] { "Boar", "Wolf", "Deer", "Neck" })
            {
                var src = PrefabManager.Instance.GetPrefab(name);
                if (src == null)
                {
                    continue;
                }
                foreach (var r in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMaterial != null)
                    {
                        layer = r.gameObject.layer;
                        return r.sharedMaterial;
                    }
                }
            }
            // When no vanilla prefab helps, this returns a bare Custom/Creature material, or null
            // if that shader is missing.
            var shader = Shader.Find("Custom/Creature");
            return shader != null ? new Material(shader) : null;
        }

        /// <summary>
        /// For skinned renderers the box is centred on the renderer's transform and sized by its
        /// mesh bounds times the absolute lossy scale. Other renderers use their world bounds.
        /// </summary>
        private static float WorldHeight(GameObject go)
        {
            bool first = false;
            Bounds b = new Bounds();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                Bounds wb;
                if (r is SkinnedMeshRenderer sk && sk.sharedMesh != null)
                {
                    var lb = sk.sharedMesh.bounds;
                    var ls = sk.transform.lossyScale;
                    wb = new Bounds(sk.transform.position, Vector3.Scale(lb.size,
                        new Vector3(Mathf.Abs(ls.x), Mathf.Abs(ls.y), Mathf.Abs(ls.z))));
                }
                else
                {
                    wb = r.bounds;
                }
                if (!first)
                {
                    b = wb;
                    first = true;
                }
                else
                {
                    b.Encapsulate(wb);
                }
            }
            // Half the depth counts as well, so a long low creature measuring 0.4 high and 2.0
            // deep scores 1.0. Without renderers the result is 0, and that skips scaling.
            return first ? Mathf.Max(b.size.y, b.size.z * 0.5f) : 0f;
        }

        private static void SetLayer(GameObject go, int layer)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Returns a template copy carrying the source's texture and colour. A null template
        /// returns the source unchanged, and a null source gets a grey-brown colour with a white
        /// texture.
        /// </summary>
        private static Material Rebuild(Material template, Material src, Entry e)
        {
            // Texture-less materials named "Atlas" get the bundle's monster atlas.
            Color color = src != null && src.HasProperty("_Color") ? src.color : new Color(0.6f, 0.55f, 0.5f);
            // Texture-less "Atlas" materials take Atlas_Monsters from the loaded bundle.
            Texture tex = src != null && src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            if (tex == null && src != null && src.name.Contains("Atlas"))
            {
                tex = s_bundle?.LoadAsset<Texture2D>("Atlas_Monsters");
            }
            if (tex == null)
            {
                // no texture: keep the colour, converted to gamma space
                float a = color.a;
                // The colour moves to gamma space while its alpha is kept.
                color = color.gamma;
                color.a = a;
            }
            else if (!string.IsNullOrEmpty(e.Recolor) && tex is Texture2D t2)
            {
                // Recolouring runs only on a Texture2D and when the entry names a mode.
                tex = Recolored(t2, e.Recolor);
            }
            // tint multiplies, never lightens
            color = new Color(color.r * e.Tint.r, color.g * e.Tint.g, color.b * e.Tint.b, color.a);
            if (template == null)
            {
                return src;
            }
            // The new name keeps the source name after a "fef_" prefix.
            var m = new Material(template) { name = "fef_" + (src != null ? src.name : "mat") };
            if (m.HasProperty("_MainTex"))
            {
                m.SetTexture("_MainTex", tex != null ? tex : Texture2D.whiteTexture);
            }
            if (m.HasProperty("_BumpMap"))
            {
                // The template's bump, metallic and emission maps are cleared so they do not lie
                // over the new texture.
                m.SetTexture("_BumpMap", null);
            }
            if (m.HasProperty("_MetallicGlossMap"))
            {
                m.SetTexture("_MetallicGlossMap", null);
            }
            if (m.HasProperty("_EmissionMap"))
            {
                m.SetTexture("_EmissionMap", null);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", color);
            }
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is switched off in both colour and keyword.
                m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
            return m;
        }

        private static readonly Dictionary<string, Texture2D> s_recolored = new Dictionary<string, Texture2D>();

        // Recolours a texture per unique colour in HSV space according to the
        // mode; results are cached per texture name and mode.
        private static Texture2D Recolored(Texture2D src, string mode)
        {
            // For example, "Atlas_Monsters:red".
            string key = src.name + ":" + mode;
            if (s_recolored.TryGetValue(key, out var cached))
            {
                return cached;
            }
            // An unreadable texture is returned as it is and not cached, so each call adds a fresh
            // Problems entry.
            if (!src.isReadable)
            {
                Problems.Add("atlas not readable for recolour " + mode);
                return src;
            }
            var px = src.GetPixels32();
            var map = new Dictionary<int, Color32>();
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // RGB is packed into one integer, so (255, 128, 0) becomes 0xFF8000. Each distinct
                // colour is converted only once.
                int key2 = (c.r << 16) | (c.g << 8) | c.b;
                if (!map.TryGetValue(key2, out var nc))
                {
                    Color.RGBToHSV(c, out float h, out float s, out float v);
                    switch (mode)
                    {
                        case "white": // near-white, keeps shading
                            s *= 0.12f;
                            v = Mathf.Clamp01(v * 0.6f + 0.42f);
                            h = 0.58f;
                            break;
                        case "red":
                            // hue pulled towards red, saturation at least 0.65
                            h = Mathf.Repeat(h * 0.15f - 0.02f, 1f);
                            s = Mathf.Max(s, 0.65f);
                            break;
                        case "ochre":
                            h = 0.1f;
                            s = Mathf.Clamp01(s * 0.8f + 0.25f);
                            break;
                        case "grey":
                            s *= 0.08f;
                            break;
                        case "pale":
                            s *= 0.2f;
                            v = Mathf.Clamp01(v * 0.5f + 0.5f);
                            h = 0.5f;
                            break;
                        case "dark":
                            s *= 0.25f;
                            v *= 0.30f;
                            break;
                        // An unknown mode keeps the hue, saturation and value as they were.
                        default:
                            break;
                    }
                    var rgb = Color.HSVToRGB(h, s, v);
                    // Channels are truncated to bytes, not rounded.
                    nc = new Color32((byte)(rgb.r * 255f), (byte)(rgb.g * 255f), (byte)(rgb.b * 255f), c.a);
                    map[key2] = nc;
                }
                px[i] = nc;
            }
            // Point filtering and no mipmaps keep the atlas regions sharp. Apply(false, true)
            // makes the result unreadable, so it cannot be recoloured again.
            var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = key };
            t.filterMode = FilterMode.Point;
            t.wrapMode = src.wrapMode;
            t.SetPixels32(px);
            t.Apply(false, true);
            s_recolored[key] = t;
            return t;
        }
    }
}
