/*
 * Applies test-capture variants to the creature last spawned through FefDevLoop and to the scene
 * around it, then reports what is left visible. Cmd is a coroutine that splits one argument into
 * ops and runs them in order against the creature's renderers, animators, LOD groups and skinned
 * meshes, and against the scene's sun, ambient, reflection, fog, lights and probes. An op that
 * overwrites a value records the value in static fields first, and its paired op restores from
 * that record. Because the record is static, a pair such as flat and albedo, or sun0 and sun1,
 * still matches up when its two halves come in separate calls. The dump op writes a JSON file that
 * DumpInfo builds with help from MeshInfo and SceneInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    // Lighting, material and LOD toggles on the last spawned creature for test captures.
    public static class FefPvgVariant
    {
        /// <summary>
        /// Original _MainTex of each material that flat has changed, keyed by material instance ID.
        /// albedo reads it back. Entries are never removed, so the first recorded texture stays the
        /// one that gets restored.
        /// </summary>
        private static readonly Dictionary<int, Texture> s_mainOrig = new Dictionary<int, Texture>();
        /// <summary>
        /// Original _BumpMap of each material that nobump has cleared, keyed by material instance
        /// ID. The entry can be null if the material had no normal map.
        /// </summary>
        private static readonly Dictionary<int, Texture> s_bumpOrig = new Dictionary<int, Texture>();
        /// <summary>
        /// Grey texture shared by every flat op. It is built on first use and reused after that.
        /// </summary>
        private static Texture2D s_flat;
        /// <summary>
        /// Sun shadow mode to restore with the shadow op. It is overwritten on the first shadow or
        /// noshadow call, which also sets s_sunSaved, so this starting value is replaced before it
        /// is ever restored.
        /// </summary>
        private static LightShadows s_sunShadowsOrig = LightShadows.Soft;

        /// <summary>
        /// Formats a float for JSON with up to five decimals and a '.' separator whatever the
        /// locale. For example, 0.123456 becomes "0.12346" and 2 becomes "2".
        /// </summary>
        private static string N(float f)
        {
            return f.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Guesses a renderer's LOD level from its name, ignoring case. _LOD2 is checked before
        /// _LOD1, and any name with neither counts as level 0. So "Body_lod1" gives 1 and "Body"
        /// gives 0.
        /// </summary>
        private static int Lod(string rn)
        {
            if (rn.IndexOf("_LOD2", StringComparison.OrdinalIgnoreCase) >= 0) return 2;
            if (rn.IndexOf("_LOD1", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            return 0;
        }

        /// <summary>
        /// Runs the ops in a[1] against FefDevLoop.LastSpawn and appends status lines to res. a[0]
        /// is not read here, and a[2] is only used as the dump tag. Ops are separated by ',' or
        /// '+', lower-cased and applied left to right, so "noshadow+freeze" does both. When a later
        /// op touches the same thing as an earlier one, the later one wins.
        /// </summary>
        public static IEnumerator Cmd(string[] a, Player p, List<string> res)
        {
            GameObject m = FefDevLoop.LastSpawn;
            // These checks return before any state has changed, so a failed call leaves the scene
            // untouched.
            if (m == null) { res.Add("FAIL pvgvar: spawn a creature first"); yield break; }
            if (a.Length < 2) { res.Add("FAIL pvgvar <op>[,<op>...]"); yield break; }
            string[] ops = a[1].ToLowerInvariant().Split(new[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries);
            // The renderer list is taken once, before any op runs. That includes inactive
            // children, because of the true argument. Renderers that bake creates later are
            // missing from this list and from the final count.
            Renderer[] rends = m.GetComponentsInChildren<Renderer>(true);
            foreach (string op in ops)
            {
                switch (op)
                {
                    // A bare "ambset" token matches here and changes nothing. Only the
                    // "ambset:r:g:b" form falls through to the default branch.
                    case "ambset":
                        break;
                    case "unlit":
                        break;
                    // Setting Animator.speed to zero holds the current pose, so captures before
                    // and after other ops show the same frame. unfreeze sets the speed back to 1,
                    // not to whatever it was before.
                    case "freeze":
                        { Animator[] an = m.GetComponentsInChildren<Animator>(true); for (int i = 0; i < an.Length; i++) an[i].speed = 0f; }
                        break;
                    case "unfreeze":
                        { Animator[] an = m.GetComponentsInChildren<Animator>(true); for (int i = 0; i < an.Length; i++) an[i].speed = 1f; }
                        break;
                    case "flat":
                        // 4x4 RGBA32 texture with mipmaps and the linear flag off. Every texel is
                        // 0.5 grey, so albedo detail is removed but brightness stays in mid range.
                        if (s_flat == null)
                        {
                            s_flat = new Texture2D(4, 4, TextureFormat.RGBA32, true, false);
                            Color[] px = new Color[16];
                            for (int i = 0; i < 16; i++) px[i] = new Color(0.5f, 0.5f, 0.5f, 1f);
                            s_flat.SetPixels(px);
                            s_flat.Apply();
                        }
                        // These are shared materials, so the swap shows on every object that uses
                        // the same material, not only on this creature.
                        for (int i = 0; i < rends.Length; i++)
                            foreach (Material mat in rends[i].sharedMaterials)
                            {
                                if (mat == null || !mat.HasProperty("_MainTex")) continue;
                                int id = mat.GetInstanceID();
                                // Only the first texture seen is saved. Running flat twice would
                                // otherwise record s_flat as the original and albedo could not
                                // undo it.
                                if (!s_mainOrig.ContainsKey(id)) s_mainOrig[id] = mat.GetTexture("_MainTex");
                                mat.SetTexture("_MainTex", s_flat);
                            }
                        break;
                    case "albedo":
                        // Restores only the materials flat has recorded. Any material without an
                        // entry keeps whatever texture it has now.
                        for (int i = 0; i < rends.Length; i++)
                            foreach (Material mat in rends[i].sharedMaterials)
                            {
                                Texture t0;
                                if (mat != null && s_mainOrig.TryGetValue(mat.GetInstanceID(), out t0)) mat.SetTexture("_MainTex", t0);
                            }
                        break;
                    case "nobump":
                        for (int i = 0; i < rends.Length; i++)
                            foreach (Material mat in rends[i].sharedMaterials)
                            {
                                if (mat == null || !mat.HasProperty("_BumpMap")) continue;
                                int id = mat.GetInstanceID();
                                // Saves the bump map the first time only, for the same reason as
                                // in flat.
                                if (!s_bumpOrig.ContainsKey(id)) s_bumpOrig[id] = mat.GetTexture("_BumpMap");
                                mat.SetTexture("_BumpMap", null);
                                // The _NORMALMAP keyword is turned off as well as the texture
                                // being cleared, so the shader variant that samples a normal map
                                // is not picked.
                                mat.DisableKeyword("_NORMALMAP");
                            }
                        break;
                    case "bump":
                        for (int i = 0; i < rends.Length; i++)
                            foreach (Material mat in rends[i].sharedMaterials)
                            {
                                Texture b0;
                                // Skips materials whose recorded bump map was null. Those had no
                                // normal map to begin with, so their keyword stays off.
                                if (mat != null && s_bumpOrig.TryGetValue(mat.GetInstanceID(), out b0) && b0 != null)
                                {
                                    mat.SetTexture("_BumpMap", b0);
                                    mat.EnableKeyword("_NORMALMAP");
                                }
                            }
                        break;
                    case "shadow": case "noshadow":
                        {
                            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                            // The break leaves the switch only, so the remaining ops still run
                            // after this message.
                            if (sun == null) { res.Add("pvgvar: no sun light"); break; }
                            // The mode is saved once, on whichever of shadow or noshadow comes
                            // first. If shadow comes first, it saves the current mode and then
                            // sets that same mode back, so nothing changes.
                            if (!s_sunSaved) { s_sunShadowsOrig = sun.shadows; s_sunSaved = true; }
                            sun.shadows = op == "noshadow" ? LightShadows.None : s_sunShadowsOrig;
                            break;
                        }
                    case "lodall": case "lod0": case "lod1": case "lod2":
                        {
                            // The fourth character of lod0, lod1 or lod2 gives the level, e.g.
                            // "lod2"[3] - '0' = 2. lodall gives -1, which enables every renderer.
                            int keep = op == "lodall" ? -1 : op[3] - '0';
                            for (int i = 0; i < rends.Length; i++)
                            {
                                Renderer r = rends[i];
                                // Enables only renderers whose name-derived level matches keep.
                                // For example, with keep = 1 a renderer named "Body_LOD1" stays on
                                // and "Body_LOD0" goes off.
                                r.enabled = keep < 0 || Lod(r.name) == keep;
                            }
                            LODGroup[] gs = m.GetComponentsInChildren<LODGroup>(true);
                            for (int i = 0; i < gs.Length; i++) gs[i].enabled = keep < 0; // frozen LOD would hide the pinned level anyway
                            break;
                        }
                    case "envfreeze":
                        // Disabling the EnvMan component stops its updates, so the lighting it
                        // drives holds its current values during a capture.
                        if (EnvMan.instance != null) EnvMan.instance.enabled = false;
                        break;
                    case "envthaw":
                        if (EnvMan.instance != null) EnvMan.instance.enabled = true;
                        break;
                    case "sun0": case "sun1":
                        {
                            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                            if (sun == null) { res.Add("pvgvar: no sun light"); break; }
                            // The intensity is saved once, and sun0, sun1 and sunset all share it.
                            // sun1 then returns to the intensity from before any of them ran.
                            if (!s_sunIntSaved) { s_sunInt = sun.intensity; s_sunIntSaved = true; }
                            sun.intensity = op == "sun0" ? 0f : s_sunInt;
                            break;
                        }
                    case "amb0": case "amb1":
                        // amb0 and ambset share one saved ambient colour. amb1 restores it even
                        // after ambset has changed the light.
                        if (!s_ambSaved) { s_amb = RenderSettings.ambientLight; s_ambSaved = true; }
                        RenderSettings.ambientLight = op == "amb0" ? Color.black : s_amb;
                        break;
                    case "refl0": case "refl1":
                        if (!s_reflSaved) { s_refl = RenderSettings.reflectionIntensity; s_reflSaved = true; }
                        RenderSettings.reflectionIntensity = op == "refl0" ? 0f : s_refl;
                        break;
                    case "fog0": case "fog1":
                        // s_fog holds the fog setting from the first fog0 or fog1. fog1 writes
                        // that back, so it does not force fog on.
                        if (!s_fogSaved) { s_fog = RenderSettings.fog; s_fogSaved = true; }
                        RenderSettings.fog = op == "fog0" ? false : s_fog;
                        break;
                    case "lights0": case "lights1":
                        if (op == "lights0")
                        {
                            // The list is rebuilt on each lights0. Only lights enabled at that
                            // moment are turned off and recorded, and lights1 re-enables exactly
                            // those.
                            s_offLights.Clear();
                            Light[] ls = UnityEngine.Object.FindObjectsOfType<Light>();
                            for (int i = 0; i < ls.Length; i++)
                            {
                                Light l = ls[i];
                                if (l == null || !l.enabled) continue;
                                l.enabled = false;
                                s_offLights.Add(l);
                            }
                        }
                        else
                        {
                            // A recorded light can be destroyed in the meantime, so the null check
                            // skips it.
                            for (int i = 0; i < s_offLights.Count; i++) if (s_offLights[i] != null) s_offLights[i].enabled = true;
                            s_offLights.Clear();
                        }
                        break;
                    case "rprobes0": case "rprobes1":
                        if (op == "rprobes0")
                        {
                            // Same record-and-restore scheme as lights0 and lights1, applied to
                            // the scene's reflection probes.
                            s_offProbes.Clear();
                            ReflectionProbe[] ps = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>();
                            for (int i = 0; i < ps.Length; i++)
                            {
                                ReflectionProbe pr = ps[i];
                                if (pr == null || !pr.enabled) continue;
                                pr.enabled = false;
                                s_offProbes.Add(pr);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < s_offProbes.Count; i++) if (s_offProbes[i] != null) s_offProbes[i].enabled = true;
                            s_offProbes.Clear();
                        }
                        break;
                    case "probeson": case "probesoff":
                        // Works on the creature's own renderers only. probeson sets BlendProbes
                        // for both light and reflection probes, not each renderer's earlier
                        // values.
                        for (int i = 0; i < rends.Length; i++)
                        {
                            Renderer r = rends[i];
                            if (r == null) continue;
                            r.lightProbeUsage = op == "probesoff" ? LightProbeUsage.Off : LightProbeUsage.BlendProbes;
                            r.reflectionProbeUsage = op == "probesoff" ? ReflectionProbeUsage.Off : ReflectionProbeUsage.BlendProbes;
                        }
                        break;
                    case "bake":
                        {
                            SkinnedMeshRenderer[] smrs = m.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            for (int i = 0; i < smrs.Length; i++)
                            {
                                SkinnedMeshRenderer smr = smrs[i];
                                // Only enabled LOD0 skinned renderers are baked. The original is
                                // disabled afterwards, so baking a second time skips it and does
                                // not stack copies.
                                if (smr == null || !smr.enabled || Lod(smr.name) != 0) continue;
                                Mesh bm = new Mesh();
                                // Bakes the current animated pose into a static mesh. With the
                                // second argument true, the transform's scale is taken into
                                // account.
                                smr.BakeMesh(bm, true);
                                GameObject o = new GameObject("pvgbake_" + smr.name) { layer = smr.gameObject.layer };
                                // Parents the copy to the skinned renderer with its local
                                // transform left at identity, so it lines up with the source. It
                                // also keeps the source's layer, so it meets the same camera and
                                // light culling masks.
                                o.transform.SetParent(smr.transform, false);
                                o.AddComponent<MeshFilter>().sharedMesh = bm;
                                Renderer r2 = o.AddComponent<MeshRenderer>();
                                // Copies materials and shadow settings, so any difference in a
                                // capture comes from skinning and not from material changes.
                                r2.sharedMaterials = smr.sharedMaterials;
                                r2.shadowCastingMode = smr.shadowCastingMode;
                                r2.receiveShadows = smr.receiveShadows;
                                smr.enabled = false;
                            }
                            break;
                        }
                    case "unbake":
                        {
                            SkinnedMeshRenderer[] smrs = m.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                            for (int i = 0; i < smrs.Length; i++)
                                if (smrs[i] != null && Lod(smrs[i].name) == 0) smrs[i].enabled = true;
                            MeshRenderer[] all = m.GetComponentsInChildren<MeshRenderer>(true);
                            for (int i = 0; i < all.Length; i++)
                            {
                                MeshRenderer r = all[i];
                                // Baked copies are found by the "pvgbake_" name prefix that bake
                                // gives them. Destroy removes them at the end of the frame, not
                                // right away.
                                if (r != null && r.name.StartsWith("pvgbake_")) UnityEngine.Object.Destroy(r.gameObject);
                            }
                            break;
                        }
                    case "dump":
                        // The tag is the optional third argument, "main" by default. It ends up in
                        // the output file name.
                        DumpInfo(m, a.Length > 2 ? a[2] : "main");
                        break;
                    default:
                        // Ops with values take the form name:v1:v2:... Since ':' is not a
                        // separator, "ambset:0.2:0.2:0.3" reaches here as one op.
                        if (op.StartsWith("ambset:") || op.StartsWith("sunset:") || op.StartsWith("reflset:"))
                        {
                            string[] pr = op.Split(':');
                            // Parses part i as an invariant-culture float. A missing or unparsable
                            // part gives 0, so "ambset:0.5" produces ambient colour (0.5, 0, 0,
                            // 1).
                            float Gf(int i)
                            {
                                float v;
                                return i < pr.Length && float.TryParse(pr[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
                            }
                            if (pr[0] == "ambset")
                            {
                                if (!s_ambSaved) { s_amb = RenderSettings.ambientLight; s_ambSaved = true; }
                                RenderSettings.ambientLight = new Color(Gf(1), Gf(2), Gf(3), 1f);
                            }
                            else if (pr[0] == "sunset")
                            {
                                Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
                                // Sets the sun intensity from part 1 and saves the original first,
                                // so a later sun1 can restore it. Without a sun light this op does
                                // nothing and adds no message.
                                if (sun != null) { if (!s_sunIntSaved) { s_sunInt = sun.intensity; s_sunIntSaved = true; } sun.intensity = Gf(1); }
                            }
                            else
                            {
                                if (!s_reflSaved) { s_refl = RenderSettings.reflectionIntensity; s_reflSaved = true; }
                                // Saves the original reflection intensity on first use, so a later
                                // refl1 can restore it.
                                RenderSettings.reflectionIntensity = Gf(1);
                            }
                            break;
                        }
                        res.Add("pvgvar: unknown op " + op);
                        break;
                }
            }
            // Waits one frame so the changes are rendered, then a further 0.3 s before reporting,
            // so a capture started after this coroutine sees them.
            yield return null; // shadows/caster toggles act on the next rendering frame
            yield return new WaitForSeconds(0.3f);
            // Counts enabled renderers from the list taken at the start, so baked copies are left
            // out and disabled skinned originals count as off.
            int on = rends.Count(r => r != null && r.enabled);
            Light sunFin = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            res.Add("ok pvgvar " + a[1] + " (renderers on " + on + "/" + rends.Length + ", sun shadows " + (sunFin != null ? sunFin.shadows.ToString() : "?") + ")");
        }
        /// <summary>
        /// Record flags and saved values for sun shadows, fog, sun intensity and reflection
        /// intensity. Each flag is set at the first save and never cleared, so the saved value
        /// always belongs to the first use since load.
        /// </summary>
        private static bool s_sunSaved, s_fogSaved, s_fog;
        private static float s_sunInt, s_refl;
        private static bool s_sunIntSaved, s_reflSaved;
        /// <summary>
        /// Ambient colour saved by the first amb0, amb1 or ambset.
        /// </summary>
        private static Color s_amb;
        private static bool s_ambSaved;
        /// <summary>
        /// Lights and probes switched off by lights0 and rprobes0, kept so the paired op can switch
        /// back on exactly these.
        /// </summary>
        private static readonly List<Light> s_offLights = new List<Light>();
        private static readonly List<ReflectionProbe> s_offProbes = new List<ReflectionProbe>();

        /// <summary>
        /// Returns JSON members that start with a leading comma, for splicing into an object
        /// DumpInfo has already opened. It returns an empty string when no mesh is found. The mesh
        /// comes from a skinned renderer's sharedMesh, or otherwise from a MeshFilter on the same
        /// object.
        /// </summary>
        private static string MeshInfo(Renderer r)
        {
            Mesh mesh = null;
            SkinnedMeshRenderer smr = r as SkinnedMeshRenderer;
            if (smr != null) mesh = smr.sharedMesh;
            else
            {
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
            }
            if (mesh == null) return "";
            // Counts of normals, tangents and vertex colours show which attributes the mesh
            // carries.
            string s = ",\"mesh\":\"" + mesh.name + "\",\"verts\":" + mesh.vertexCount + ",\"normals\":" + (mesh.normals != null ? mesh.normals.Length : 0) + ",\"tangents\":" + (mesh.tangents != null ? mesh.tangents.Length : 0) + ",\"vcolors\":" + (mesh.colors != null ? mesh.colors.Length : 0);
            if (smr != null)
                s += ",\"skinQuality\":\"" + smr.quality + "\",\"updateOffscreen\":" + (smr.updateWhenOffscreen ? "true" : "false") + ",\"rootBone\":\"" + (smr.rootBone != null ? smr.rootBone.name : "") + "\"";
            return s;
        }

        // Whole-scene environment snapshot so shadow/lighting differences can be reasoned about offline.
        private static string SceneInfo()
        {
            // Builds one JSON object with ambient, reflection, fog and sun settings, then probes,
            // nearby lights, the main camera and quality settings.
            StringBuilder s = new StringBuilder("{");
            s.Append("\"ambientMode\":\"" + RenderSettings.ambientMode + "\",\"ambientLight\":\"" + RenderSettings.ambientLight.ToString("F4") + "\",\"ambientIntensity\":" + N(RenderSettings.ambientIntensity) + ",\"ambientSky\":\"" + RenderSettings.ambientSkyColor.ToString("F4") + "\",\"ambientEquator\":\"" + RenderSettings.ambientEquatorColor.ToString("F4") + "\",\"ambientGround\":\"" + RenderSettings.ambientGroundColor.ToString("F4") + "\",\"reflectionIntensity\":" + N(RenderSettings.reflectionIntensity) + ",\"defaultReflectionMode\":\"" + RenderSettings.defaultReflectionMode + "\",\"reflectionBounces\":" + RenderSettings.reflectionBounces
                + ",\"skybox\":\"" + (RenderSettings.skybox != null ? RenderSettings.skybox.name + "/" + RenderSettings.skybox.shader.name : "") + "\",\"customReflection\":\"" + (RenderSettings.customReflectionTexture != null ? RenderSettings.customReflectionTexture.name : "") + "\",\"fog\":" + (RenderSettings.fog ? "true" : "false") + ",\"fogMode\":\"" + RenderSettings.fogMode + "\",\"fogDensity\":" + N(RenderSettings.fogDensity) + ",\"fogColor\":\"" + RenderSettings.fogColor.ToString("F3") + "\",\"fogStart\":" + N(RenderSettings.fogStartDistance) + ",\"fogEnd\":" + N(RenderSettings.fogEndDistance) + ",\"sun\":\"" + (RenderSettings.sun != null ? RenderSettings.sun.name : "") + "\"");
            // Reading the light probe count is wrapped in a try block. If it throws, the count
            // stays 0 and the dump still completes.
            int probeCount = 0; try { probeCount = LightmapSettings.lightProbes != null ? LightmapSettings.lightProbes.count : 0; } catch { }
            s.Append(",\"lightProbes\":" + probeCount);
            s.Append(",\"reflectionProbes\":[");
            bool first = true;
            // Lists every reflection probe found, enabled or not, as one descriptive string each.
            foreach (ReflectionProbe rp in UnityEngine.Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None))
            {
                if (!first) s.Append(",");
                first = false;
                s.Append("\"" + rp.name + " " + rp.mode + " c=" + rp.center.ToString("F1") + " s=" + rp.size.ToString("F1") + " pos=" + rp.transform.position.ToString("F0") + " int=" + N(rp.intensity) + " en=" + rp.enabled + " tex=" + (rp.texture != null ? rp.texture.name : "") + "\"");
            }
            s.Append("],\"lights\":[");
            first = true;
            int lc = 0;
            foreach (Light l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                // Skips lights that are disabled or whose object is inactive in the hierarchy.
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                // Directional lights are always kept. Other lights are kept only within 60 units
                // of FefDevLoop.StagePos.
                if (l.type != LightType.Directional && Vector3.Distance(l.transform.position, FefDevLoop.StagePos) > 60f) continue;
                // lc is compared before it is incremented, so up to 25 lights are written. The
                // 26th light that qualifies ends the loop.
                if (lc++ > 24) break;
                if (!first) s.Append(",");
                first = false;
                s.Append("\"" + l.name + " " + l.type + " int=" + N(l.intensity) + " col=" + l.color.ToString("F2") + " sh=" + l.shadows + " rng=" + N(l.range) + " mask=" + l.cullingMask + " pos=" + l.transform.position.ToString("F1") + " fwd=" + l.transform.forward.ToString("F2") + " mode=" + l.renderMode + "\"");
            }
            s.Append("]");
            Camera cam = Camera.main;
            // The camera entry is left out when there is no main camera.
            if (cam != null) s.Append(",\"camera\":\"" + cam.name + " path=" + cam.actualRenderingPath + " hdr=" + cam.allowHDR + " msaa=" + cam.allowMSAA + " fov=" + N(cam.fieldOfView) + " mask=" + cam.cullingMask + " clear=" + cam.clearFlags + "\"");
            s.Append(",\"quality\":\"skinWeights=" + QualitySettings.skinWeights + " pixelLights=" + QualitySettings.pixelLightCount + " realtimeRefl=" + QualitySettings.realtimeReflectionProbes + " shadowDist=" + N(QualitySettings.shadowDistance) + " shadows=" + QualitySettings.shadows + " res=" + QualitySettings.shadowResolution + " cascades=" + QualitySettings.shadowCascades + " colorSpace=" + QualitySettings.activeColorSpace + " lodBias=" + N(QualitySettings.lodBias) + "\"");
            s.Append("}");
            return s.ToString();
        }

        // Dump LOD groups, renderers/materials and the scene environment as JSON.
        private static void DumpInfo(GameObject g, string tag)
        {
            // Writes a JSON object with the tag, the creature's LOD groups and their levels, the
            // LOD quality settings, one entry per renderer and material, and the scene snapshot.
            StringBuilder s = new StringBuilder("{\"tag\":\"" + tag + "\",\"lodGroups\":[");
            bool first = true;
            foreach (LODGroup lg in g.GetComponentsInChildren<LODGroup>(true))
            {
                if (!first) s.Append(","); first = false;
                s.Append("{\"enabled\":" + (lg.enabled ? "true" : "false") + ",\"lodCount\":" + lg.lodCount + ",\"size\":" + N(lg.size) + ",\"levels\":[");
                LOD[] lods = lg.GetLODs();
                for (int j = 0; j < lods.Length; ++j)
                {
                    if (j > 0) s.Append(",");
                    // Each level gives its transition height and fade width, and the names of its
                    // renderers with null entries skipped.
                    s.Append("{\"screenH\":" + N(lods[j].screenRelativeTransitionHeight) + ",\"fade\":" + N(lods[j].fadeTransitionWidth) + ",\"renderers\":[" + string.Join(",", lods[j].renderers.Where(r => r != null).Select(r => "\"" + r.name + "\"").ToArray()) + "]}");
                }
                s.Append("]}");
            }
            s.Append("],\"lodBias\":" + N(QualitySettings.lodBias) + ",\"maxLod\":" + QualitySettings.maximumLODLevel + ",\"renderers\":[");
            first = true;
            // Writes one entry per non-null material, so a renderer with three materials shows up
            // three times, each time with the same renderer fields.
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material mt in r.sharedMaterials)
                {
                    if (mt == null) continue;
                    if (!first) s.Append(",");
                    first = false;
                    // Bump map details are read only when the shader has a _BumpMap property. For
                    // other shaders, and for properties it lacks, the fields get null or empty
                    // values.
                    Texture bump = mt.HasProperty("_BumpMap") ? mt.GetTexture("_BumpMap") : null;
                    s.Append("{\"name\":\"" + r.name + "\",\"shader\":\"" + mt.shader.name + "\",\"keywords\":\"" + string.Join(" ", mt.shaderKeywords) + "\",\"bumpScale\":" + (mt.HasProperty("_BumpScale") ? N(mt.GetFloat("_BumpScale")) : "null") + ",\"bumpTex\":\"" + (bump != null ? bump.name + " " + bump.width + "x" + bump.height + " " + (bump is Texture2D ? ((Texture2D)bump).format.ToString() : "") : "") + "\",\"enabled\":" + (r.enabled ? "true" : "false") + ",\"visible\":" + (r.isVisible ? "true" : "false") + ",\"shadowCasting\":\"" + r.shadowCastingMode + "\",\"receive\":" + (r.receiveShadows ? "true" : "false") + ",\"lightProbeUsage\":\"" + r.lightProbeUsage + "\",\"reflectionProbeUsage\":\"" + r.reflectionProbeUsage + "\",\"anchor\":\"" + (r.probeAnchor != null ? r.probeAnchor.name : "") + "\",\"layer\":" + r.gameObject.layer + ",\"boundsCenter\":\"" + r.bounds.center.ToString("F2") + "\",\"boundsSize\":\"" + r.bounds.size.ToString("F2") + "\"" + MeshInfo(r) + ",\"metallic\":" + (mt.HasProperty("_Metallic") ? N(mt.GetFloat("_Metallic")) : "null") + ",\"gloss\":" + (mt.HasProperty("_Glossiness") ? N(mt.GetFloat("_Glossiness")) : "null") + ",\"color\":\"" + (mt.HasProperty("_Color") ? mt.GetColor("_Color").ToString("F3") : "") + "\"}");
                }
            }
            s.Append("],\"scene\":" + SceneInfo() + "}");
            // Only letters and digits of the tag go into the file name. For example, tag
            // "after-bake" writes variantinfo_creature_afterbake.json in FefDevLoop.PhotoDir,
            // replacing any file already there. The text is UTF-8 without a byte order mark.
            File.WriteAllText(Path.Combine(FefDevLoop.PhotoDir, "variantinfo_creature_" + new string(tag.Where(char.IsLetterOrDigit).ToArray()) + ".json"), s.ToString(), new UTF8Encoding(false));
        }
    }
}
