/*
 * Developer console helpers that inspect and experiment on the scene and report back as text.
 * LightLine formats one line about the environment, render settings, sun, stage lights and camera
 * post-processing. The coroutine commands act on the last spawned object or a DevTarget and append
 * result lines to a caller-supplied list, mostly closing with an "ok ..." or "FAIL ..." line.
 * NormStats is shared by NormDumpCmd to compare vertex normals with face normals. OpenCandidates,
 * OpenColliders and OpenSpotGone serve choosing and guarding an open outdoor spot; OpenCandidates
 * clears and refills the shared s_shoreYaw map and sets LastOpenScores on each call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// Builds one space-separated "lightdump &lt;tag&gt;" line. Each reflected field (s_fCur,
        /// s_fNext, s_fForce, s_fBiome) is read only when it is non-null, and otherwise falls back
        /// to an empty string or "?", so the line still forms when a field lookup failed.
        /// </summary>
        public static string LightLine(string tag)
        {
            var em = EnvMan.instance;
            var sb = new StringBuilder("lightdump " + tag);
            // Without an EnvMan nothing else can be read, so the line ends right after the tag.
            if (em == null) return sb.Append(": no EnvMan").ToString();
            string why;
            // EnvSettled gives its reason through the out parameter, and the reason is shown only
            // when the result is false, e.g. "settled=no(<why>)".
            bool settled = EnvSettled(out why);
            sb.Append(" env=").Append(EnvName(s_fCur != null ? s_fCur.GetValue(em) : null))
              .Append(" next=").Append(EnvName(s_fNext != null ? s_fNext.GetValue(em) : null))
              .Append(" forced=").Append(s_fForce != null ? (s_fForce.GetValue(em) as string ?? "") : "")
              .Append(" debugEnv=").Append(em.m_debugEnv ?? "")
              .Append(" settled=").Append(settled ? "yes" : "no(" + why + ")")
              .Append(" debugTime=").Append(em.m_debugTimeOfDay ? Lf(em.m_debugTime) : "off")
              .Append(" dayFrac=").Append(Lf(SmoothDay()))
              .Append(" biome=")
              .Append(s_fBiome != null ? (s_fBiome.GetValue(em)).ToString() : "?")
              .Append(" ambient=").Append(Lc(RenderSettings.ambientLight)).Append("/")
              .Append(Lf(RenderSettings.ambientIntensity)).Append("/").Append(RenderSettings.ambientMode)
              .Append(" fog=").Append(Lc(RenderSettings.fogColor)).Append("/")
              .Append(Lf(RenderSettings.fogDensity));
            // The sun direction is printed as the light transform's forward vector, which is the
            // direction a directional light shines.
            var sun = em.m_dirLight;
            if (sun != null)
                sb.Append(" sun=").Append(sun.enabled ? "on" : "off").Append(" ")
                  .Append(Lc(sun.color)).Append("x").Append(Lf(sun.intensity))
                  .Append(" fwd ").Append(Lv(sun.transform.forward));
            // A key light object that exists but has no Light component appends nothing, neither
            // "key=" nor "key=none".
            if (s_stageKey != null)
            {
                var k = s_stageKey.GetComponent<Light>();
                if (k != null) sb.Append(" key=").Append(Lc(k.color)).Append("x").Append(Lf(k.intensity)).Append(" fwd ").Append(Lv(k.transform.forward));
            }
            else sb.Append(" key=none");
            // The probe intensity is read from the ReflectionProbe component on s_stageProbe and
            // printed after the global reflection intensity.
            sb.Append(" preset=").Append(LightPreset)
              .Append(" refl=").Append(Lf(RenderSettings.reflectionIntensity))
              .Append("/probe=").Append(s_stageProbe != null ? Lf(s_stageProbe.GetComponent<ReflectionProbe>().intensity) : "none")
              .Append(" fix=").Append(StageLightFix ? "on" : "off")
              .Append(" probe=").Append(s_stageProbe != null ? "on" : "none");
            var cam = Camera.main;
            if (cam != null)
            {
                // Only camera behaviours whose type name contains "PostProcess" or "Exposure",
                // ignoring case, are reported. Each match appends "post=Name(on)" or
                // "post=Name(off)".
                foreach (var b in cam.GetComponents<Behaviour>())
                {
                    string tn = b.GetType().Name;
                    if (tn.IndexOf("PostProcess", StringComparison.OrdinalIgnoreCase) < 0 && tn.IndexOf("Exposure", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    sb.Append(" post=").Append(tn).Append(b.enabled ? "(on)" : "(off)");
                    // The reflection chain profile, colorGrading, settings, basic, postExposure
                    // stops quietly at the first missing member through ?., and any exception is
                    // swallowed, so an unexpected component type never breaks the dump line.
                    try
                    {
                        object profile = b.GetType().GetProperty("profile")?.GetValue(b, null);
                        object grading = profile?.GetType().GetField("colorGrading")?.GetValue(profile);
                        object gset = grading?.GetType().GetProperty("settings")?.GetValue(grading, null);
                        object basic = gset?.GetType().GetField("basic")?.GetValue(gset);
                        object exp = basic?.GetType().GetField("postExposure")?.GetValue(basic);
                        // The value is printed with three decimals in invariant culture, e.g. 0.5
                        // becomes "0.500".
                        if (exp != null) sb.Append(" exposure=").Append(Convert.ToSingle(exp).ToString("0.000", CultureInfo.InvariantCulture));
                    }
                    catch { }
                }
            }
            sb.Append(" stagePos=").Append(Lv(StagePos)).Append(" stageOn=").Append(StageOn);
            return sb.ToString();
        }

        /// <summary>List shader, render queue, shadows, textures, keywords and float/colour values of the
        /// target's materials (at most eight). With "clear" every texture slot except _MainTex is emptied.</summary>
        static IEnumerator MatProps(string[] a, List<string> res, Player p)
        {
            // Word 1 is a name filter unless it is "clear", and "clear" anywhere turns clearing
            // on. So "matprops body clear" filters by "body" and clears, while "matprops clear"
            // has no filter.
            string filter = a.Length > 1 && a[1] != "clear" ? a[1] : null;
            bool clear = a.Any(w => w == "clear");
            var target = DevTarget(filter, p);
            if (target == null) { res.Add("FAIL nothing spawned"); yield break; }
            int shown = 0, cleared = 0;
            foreach (var r in target.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped.
                if (r is ParticleSystemRenderer) continue;
                // The same filter is used twice: once to pick the target and once to keep only
                // renderers whose name contains it.
                if (filter != null && r.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // When clearing, Renderer.materials hands back per-renderer material instances, so
                // emptying slots leaves the shared assets alone. Plain listing reads
                // sharedMaterials so that no instances are created.
                var mats = clear ? r.materials : r.sharedMaterials;
                foreach (var m in mats)
                {
                    if (m == null || m.shader == null) continue;
                    var sh = m.shader;
                    var texes = new List<string>();
                    var vals = new List<string>();
                    // Only texture, float/range and colour properties are reported; other property
                    // types are passed over.
                    for (int i = 0; i < sh.GetPropertyCount(); i++)
                    {
                        string pn = sh.GetPropertyName(i);
                        var pt = sh.GetPropertyType(i);
                        if (pt == UnityEngine.Rendering.ShaderPropertyType.Texture)
                        {
                            var tex = m.GetTexture(pn);
                            texes.Add(pn + "=" + (tex != null ? tex.name + "(" + tex.width + "x" + tex.height + ")" : "-"));
                            // _MainTex is kept so the base texture stays visible, and cleared
                            // counts only slots that actually held a texture.
                            if (clear && tex != null && pn != "_MainTex") { m.SetTexture(pn, null); cleared++; }
                        }
                        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range)
                            vals.Add(pn + "=" + m.GetFloat(pn).ToString("0.###", CultureInfo.InvariantCulture));
                        else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                        {
                            var c = m.GetColor(pn);
                            // Colours are printed as r,g,b only, without alpha.
                            vals.Add(pn + "=(" + c.r.ToString("0.##", CultureInfo.InvariantCulture) + "," + c.g.ToString("0.##", CultureInfo.InvariantCulture) + "," + c.b.ToString("0.##", CultureInfo.InvariantCulture) + ")");
                        }
                    }
                    // Each material yields four lines: header, textures, keywords and values.
                    res.Add("matprops " + r.name + " mat=" + m.name + " shader=" + sh.name + " queue=" + m.renderQueue + " shadows=" + r.shadowCastingMode + "/" + r.receiveShadows);
                    res.Add("matprops   tex " + string.Join(" ", texes.ToArray()));
                    res.Add("matprops   kw " + string.Join(" ", m.shaderKeywords));
                    res.Add("matprops   val " + string.Join(" ", vals.ToArray()));
                    shown++;
                }
                // Assigning the array back puts the edited instances onto the renderer.
                if (clear) r.materials = mats;
                // The limit is checked only after a whole renderer, so one renderer with several
                // materials can push shown past eight.
                if (shown >= 8) break;
            }
            // One frame passes before the summary line is added.
            yield return null;
            res.Add("ok matprops " + shown + " material(s)" + (clear ? ", cleared " + cleared + " texture slot(s)" : ""));
        }

        /// <summary>Frame the last spawn from the side, the other side, the front or three-quarters, kill it,
        /// and photograph it t1 and t2 seconds after the kill (defaults 0.3 and 2), reporting ragdolls,
        /// corpses and drops nearby. dist and fov override the computed distance and the item-shot field of view.</summary>
        static IEnumerator NoCorpseKillCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            // Five words are required: command, tag, view, t1 and t2.
            if (go == null || a.Length < 5) { res.Add("FAIL nckill <tag> <view> <t1> <t2> [dist] [fov] (nothing spawned or too few words)"); yield break; }
            var bds = Bounds(go);
            var at = bds.center;
            var spot = go.transform.position;
            // Word 5, passed to F with 14 as its second argument, is scaled by the object's x
            // scale (floored at 0.1). Otherwise the distance is 2.6 times the bounds'
            // half-diagonal, at least 3 m: extents of magnitude 1.22 give about 3.18 m, and 0.8
            // gives 2.08, raised to 3.
            float dist = a.Length > 5 ? F(a[5], 14f) * Mathf.Max(0.1f, go.transform.lossyScale.x) : Mathf.Max(3f, bds.extents.magnitude * 2.6f);
            float fov = a.Length > 6 ? F(a[6], ItemShotFov) : ItemShotFov;
            var fwd = go.transform.forward;
            var right = go.transform.right;
            var up = Vector3.up;
            Vector3 eye;
            // The view word is lowercased, so "sideL" matches the "sidel" case.
            switch (a[2].ToLowerInvariant())
            {
                case "side": eye = right + up * 0.08f; break;
                case "sidel": eye = -right + up * 0.08f; break;
                case "front": eye = fwd + up * 0.08f; break;
                // q34 looks from halfway between front and right, lifted a little more than the
                // other views.
                case "q34": eye = (fwd * 0.7f + right * 0.7f + up * 0.22f); break;
                default: res.Add("FAIL nckill: view side|sideL|front|q34"); yield break;
            }
            // The camera sits dist metres from the bounds centre along the normalised view
            // direction and looks back at that centre.
            eye = at + eye.normalized * dist;
            var times = new float[] { F(a[3], 0.3f), F(a[4], 2f) };
            // The timing uses the real-time clock, so it does not depend on Time.timeScale. t0 is
            // taken before the kill, so t1 and t2 are measured from it.
            float t0 = Time.realtimeSinceStartup;
            Kill(go, false);
            for (int i = 0; i < times.Length; i++)
            {
                float t = times[i];
                while (Time.realtimeSinceStartup - t0 < t) yield return null;
                yield return new WaitForEndOfFrame();
                // The file name is like "tag_t0.3.jpg" for t = 0.3, or "tag_t2.jpg" for t = 2.
                string file = a[1] + "_t" + t.ToString("0.##", ci) + ".jpg";
                FefSelfTest180.Shot(file, eye, at, fov, PhotoPx, PhotoDir, null);
                // Counts use spot, the position captured before the kill, because go may be
                // destroyed by then. Ragdolls and FefCorpse use an 8 m radius, drops 6 m.
                int ragdolls = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                    .Count(x => x != null && (x.transform.position - spot).magnitude < 8f);
                int fefDead = UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
                    .Count(x => x != null && (x.transform.position - spot).magnitude < 8f);
                int itemDrops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                    .Count(x => x != null && (x.transform.position - spot).magnitude < 6f);
                // go == null uses Unity's overloaded equality, which is true once the object has
                // been destroyed, giving "gone".
                res.Add("photo " + Path.Combine(PhotoDir, file) + " at " +
                    (Time.realtimeSinceStartup - t0).ToString("0.00", ci) + " s after the kill: creature " +
                    (go == null ? "gone" : "still there") + ", ragdolls " + ragdolls + ", FefCorpse " + fefDead +
                    ", drops " + itemDrops + ", vanish effect '" + FefNoCorpse.LastEffect + "'");
            }
        }

        /// <summary>Angles between each triangle corner's vertex normal and the triangle's face normal
        /// (positions scaled by 1000 first): mean, median, 90th and 99th percentile.</summary>
        static string NormStats(Mesh m)
        {
            // Mesh.vertices returns a copy, so the scaling by 1000 changes only this array. It
            // lets tiny triangles give a cross product large enough to normalise instead of a zero
            // vector.
            var v = m.vertices; var n = m.normals; var t = m.triangles;
            for (int i = 0; i < v.Length; i++) v[i] *= 1000f;
            // A normal count that does not match the vertex count is reported instead of the
            // angles.
            if (n == null || n.Length != v.Length) return "normals " + (n == null ? 0 : n.Length) + " of " + v.Length;
            var devs = new List<float>(t.Length);
            // Each triangle adds three angles, one per corner, using the normal of that corner's
            // vertex.
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var fn = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]).normalized;
                for (int k = 0; k < 3; k++) devs.Add(Vector3.Angle(n[t[i + k]].normalized, fn));
            }
            // After sorting, percentiles are plain indices: with 1000 angles, p50 is element 500,
            // p90 is 900 and p99 is 990.
            devs.Sort();
            float mean = devs.Average();
            return string.Format(CultureInfo.InvariantCulture, "vs face normal: mean {0:0.00} p50 {1:0.00} p90 {2:0.00} p99 {3:0.00} (tris {4})",
                mean, devs[devs.Count / 2], devs[(int)(devs.Count * 0.9)], devs[(int)(devs.Count * 0.99)], t.Length / 3);
        }

        /// <summary>Normal experiments on the last spawn's skinned meshes whose name holds a filter
        /// (default Ghoul_Body): "smooth" sums face normals per welded position; "taubin", "lap",
        /// "taubingeo" and "lapgeo" smooth the welded positions for a number of iterations and rebuild the
        /// normals from them (the "geo" forms also write the positions back); "up" points every normal up;
        /// "white" swaps in a grey texture; "player" borrows the vanilla Custom/Player body shader.</summary>
        static IEnumerator NormExpCmd(string[] a, List<string> res)
        {
            var go = LastSpawn;
            if (go == null || a.Length < 2) { res.Add("FAIL normexp smooth|player (nothing spawned)"); yield break; }
            // The iteration-based modes take the iteration count at word 2, so their name filter
            // moves to word 3.
            string only = a[1] == "taubin" || a[1] == "lap" || a[1] == "lapgeo" || a[1] == "taubingeo"
                ? (a.Length > 3 ? a[3] : "Ghoul_Body")
                : (a.Length > 2 ? a[2] : "Ghoul_Body");
            int done = 0;
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null || smr.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The "smooth" mode sums face normals over all vertices whose positions give the
                // same gmi key, so seam vertices split at one position get one shared normal.
                if (a[1] == "smooth")
                {
                    var m = smr.sharedMesh;
                    var v = m.vertices; var t = m.triangles;
                    var fouts = new Dictionary<long, Vector3>();
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        // The cross product is left unnormalised, so each face counts in
                        // proportion to its area. The 1000 scale keeps small faces from vanishing.
                        var fo = Vector3.Cross((v[t[i + 1]] - v[t[i]]) * 1000f, (v[t[i + 2]] - v[t[i]]) * 1000f);
                        for (int k = 0; k < 3; k++) { long key = gmi(v[t[i + k]]); Vector3 acc; fouts[key] = fouts.TryGetValue(key, out acc) ? acc + fo : fo; }
                    }
                    var nn = new Vector3[v.Length];
                    // Every vertex takes the normalised sum stored under its own key.
                    for (int i = 0; i < v.Length; i++) nn[i] = fouts[gmi(v[i])].normalized;
                    m.normals = nn;
                    done++;
                }
                else if (a[1] == "taubin" || a[1] == "lap" || a[1] == "lapgeo" || a[1] == "taubingeo")
                {
                    // Without word 2 the count is 30. An unparsable word makes int.TryParse write
                    // 0, so the normals are rebuilt from unsmoothed positions.
                    int iters = 30;
                    if (a.Length > 2) int.TryParse(a[2], out iters);
                    only = a.Length > 3 ? a[3] : "Ghoul_Body";
                    if (smr.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var m = smr.sharedMesh;
                    var v = m.vertices; var t = m.triangles;
                    // Weld by position; the rings list every welded neighbour.
                    var grid = new Dictionary<long, int>();
                    // weld maps each original vertex to a welded index in pts, and pts keeps the
                    // first position seen for each gmj key, scaled by 1000.
                    var weld = new int[v.Length];
                    var pts = new List<Vector3>();
                    for (int i = 0; i < v.Length; i++)
                    {
                        long key = gmj(v[i]);
                        int wv;
                        if (!grid.TryGetValue(key, out wv)) { wv = pts.Count; grid[key] = wv; pts.Add(v[i] * 1000f); }
                        weld[i] = wv;
                    }
                    // The edges set keeps each undirected edge once. Its key puts the smaller
                    // index in the high 32 bits, e.g. 3 and 7 give (3<<32)|7, so 7–3 gives the
                    // same key.
                    var edges = new HashSet<long>();
                    var u = default(atl);
                    u.nb = new List<int>[pts.Count];
                    for (int i = 0; i < u.nb.Length; i++) u.nb[i] = new List<int>();
                    for (int i = 0; i + 2 < t.Length; i += 3)
                        for (int k = 0; k < 3; k++)
                        {
                            int a0 = weld[t[i + k]], b0 = weld[t[i + (k + 1) % 3]];
                            // Edges whose two ends weld to the same point are skipped, so no point
                            // lists itself as a neighbour.
                            if (a0 == b0) continue;
                            long key = a0 < b0 ? ((long)a0 << 32) | (uint)b0 : ((long)b0 << 32) | (uint)a0;
                            if (!edges.Add(key)) continue;
                            u.nb[a0].Add(b0); u.nb[b0].Add(a0);
                        }
                    // u.S starts from the welded positions and u.S2 is a same-sized array. Every
                    // iteration calls gmk with 0.5, and the taubin forms add a second call with
                    // -0.53.
                    u.S = pts.ToArray();
                    u.S2 = new Vector3[u.S.Length];
                    for (int it = 0; it < iters; it++)
                    {
                        gmk(0.5f, ref u);
                        if (a[1].StartsWith("taubin")) gmk(-0.53f, ref u);
                    }
                    // Normals are rebuilt from the smoothed positions as area-weighted sums of
                    // face normals per welded point, then spread back to every original vertex.
                    var sum = new Vector3[u.S.Length];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int p0 = weld[t[i]], p1 = weld[t[i + 1]], p2 = weld[t[i + 2]];
                        var fn = Vector3.Cross(u.S[p1] - u.S[p0], u.S[p2] - u.S[p0]);
                        sum[p0] += fn; sum[p1] += fn; sum[p2] += fn;
                    }
                    var nn = new Vector3[v.Length];
                    for (int i = 0; i < v.Length; i++) nn[i] = sum[weld[i]].normalized;
                    m.normals = nn;
                    // The geo forms also write the smoothed positions back, dividing out the 1000
                    // scale, and recalculate the bounds to match.
                    if (a[1].EndsWith("geo"))
                    {
                        var nv = new Vector3[v.Length];
                        for (int i = 0; i < v.Length; i++) nv[i] = u.S[weld[i]] / 1000f;
                        m.vertices = nv;
                        m.RecalculateBounds();
                    }
                    done++;
                }
                else if (a[1] == "up") { var m = smr.sharedMesh; var up = new Vector3[m.vertexCount]; for (int i = 0; i < up.Length; i++) up[i] = Vector3.up; m.normals = up; done++; }
                else if (a[1] == "white")
                {
                    // Renderer.materials returns instances, so the grey texture and white colour
                    // affect only this renderer.
                    var mats = smr.materials;
                    foreach (var m in mats) { m.mainTexture = Texture2D.grayTexture; m.color = Color.white; }
                    smr.materials = mats; done++;
                }
                else if (a[1] == "player")
                {
                    // The first other skinned renderer named "body" with a Custom/Player shader
                    // supplies the material.
                    Material borrow = null;
                    foreach (var other in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                        if (other != smr && other.name == "body" && other.sharedMaterial != null && other.sharedMaterial.shader != null
                            && other.sharedMaterial.shader.name == "Custom/Player") { borrow = other.sharedMaterials[0]; break; }
                    // This ends the whole command with no summary line, even when earlier
                    // renderers were already changed.
                    if (borrow == null) { res.Add("FAIL no vanilla Custom/Player body material"); yield break; }
                    var mats = smr.materials;
                    foreach (var m in mats)
                    {
                        // The main texture is saved and reassigned after the shader swap, so it is
                        // set through the new shader's main texture property.
                        var tex = m.mainTexture;
                        m.shader = borrow.shader;
                        m.mainTexture = tex;
                    }
                    smr.materials = mats; done++;
                }
            }
            yield return null;
            // FAIL is reported when no renderer matched the filter and mode.
            res.Add((done > 0 ? "ok " : "FAIL ") + "normexp " + a[1] + " on " + done + " renderer(s)");
        }

        /// <summary>Write each readable skinned mesh of the last spawn (optionally filtered by name) to
        /// nd_N_mesh.bin, by default under fef-normdump: an int32 count, then per vertex x,y,z and nx,ny,nz as
        /// float32 in the mesh's local space. Normal statistics of the mesh and of its baked copy are reported.</summary>
        static IEnumerator NormDumpCmd(string[] a, List<string> res)
        {
            var go = LastSpawn;
            if (go == null) { res.Add("FAIL normdump (nothing spawned)"); yield break; }
            yield return null;
            // "-" means no filter while still allowing a directory as word 2.
            string only = a.Length > 1 && a[1] != "-" ? a[1] : "";
            string dir = a.Length > 2 ? a[2] : Path.Combine(Paths.BepInExRootPath, "fef-normdump");
            Directory.CreateDirectory(dir);
            int n = 0;
            foreach (var smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                if (only.Length > 0 && smr.name.IndexOf(only, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var m = smr.sharedMesh;
                // A mesh that is not readable cannot have its vertex arrays read from script, so
                // it is only reported.
                if (!m.isReadable)
                {
                    res.Add("normdump " + smr.name + " mesh " + m.name + " not readable");
                    continue;
                }
                res.Add("normdump " + smr.name + " on=" + smr.enabled + " mesh " + m.name + " verts " + m.vertexCount + " subs "
                    + m.subMeshCount + " tangents " + m.tangents.Length + " " + NormStats(m));
                // Baking gives the skinned mesh in its current pose, so its statistics show the
                // normals after skinning. The temporary mesh is destroyed afterwards.
                var baked = new Mesh();
                try
                {
                    smr.BakeMesh(baked);
                    res.Add("normdump " + smr.name + " baked verts " + baked.vertexCount + " " + NormStats(baked));
                }
                catch (Exception ex) { res.Add("normdump bake failed " + ex.Message); }
                UnityEngine.Object.Destroy(baked);
                var v = m.vertices; var nn = m.normals;
                // n counts only meshes that were written, so numbering stays continuous when
                // meshes are skipped.
                using (var f = File.Create(Path.Combine(dir, "nd_" + n + "_" + m.name + ".bin")))
                using (var w = new BinaryWriter(f))
                {
                    // BinaryWriter writes little-endian int32 and float32, so 2 vertices give 4 +
                    // 2 × 24 = 52 bytes.
                    w.Write(v.Length);
                    for (int i = 0; i < v.Length; i++)
                    {
                        w.Write(v[i].x); w.Write(v[i].y); w.Write(v[i].z);
                        w.Write(nn[i].x); w.Write(nn[i].y); w.Write(nn[i].z);
                    }
                }
                n++;
            }
            res.Add("ok normdump " + n + " mesh(es) -> " + dir);
        }

        /// <summary>True when no solid collider at least 1.5 m across lies within rad of the point 1.5 m
        /// above h0. Terrain, characters, triggers and objects under a _Zone root are ignored; what names
        /// the root of the first blocking object.</summary>
        static bool OpenColliders(Vector3 c, float h0, float rad, out string what)
        {
            what = "";
            // The sphere is centred 1.5 m above h0 at c's x and z; c's own height is not used.
            foreach (var col in Physics.OverlapSphere(new Vector3(c.x, h0 + 1.5f, c.z), rad))
            {
                if (col is TerrainCollider) continue;
                if (col.gameObject.layer == LayerMask.NameToLayer("terrain")) continue;
                if (col.GetComponentInParent<Character>() != null) continue;
                if (col.isTrigger) continue;
                if (col.transform.root.name.StartsWith("_Zone")) continue;
                if (col.GetComponentInParent<Heightmap>() != null) continue; // terrain collider
                // Small colliders are ignored by bounds diagonal: a 1 m cube (1.73) blocks, a 0.8
                // m cube (1.39) does not.
                if (col.bounds.size.magnitude < 1.5f) continue;
                // The first collider that passes every filter decides, in the order OverlapSphere
                // returns them.
                what = col.transform.root.name;
                return false;
            }
            return true;
        }

        /// <summary>Scans rings 48 m apart around start, out to maxDist, for flat Meadows spots above the water
        /// line (with shore set, also with deep water in some direction, kept in s_shoreYaw). Returns up to want
        /// of them, highest surrounding forest factor first.</summary>
        static List<Vector3> OpenCandidates(Vector3 start, float maxDist, int want, bool shore = false)
        {
            // The map is cleared on every call, even when no WorldGenerator exists.
            s_shoreYaw.Clear();
            var wg = WorldGenerator.instance;
            var found = new List<Vector3>(); var score = new List<float>();
            if (wg == null) return found;
            // Water level falls back to 30 without a ZoneSystem.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (float r = 0f; r <= maxDist; r += 48f)
            {
                // Radius 0 is one sample. Other rings take about one sample per 48 m of
                // circumference, at least 8: r = 48 gives 8 and r = 480 gives 63.
                int per = r < 1f ? 1 : Mathf.Max(8, Mathf.RoundToInt(Mathf.PI * 2f * r / 48f));
                for (int k = 0; k < per; k++)
                {
                    var p = start + Quaternion.AngleAxis(k * 360f / per, Vector3.up) * Vector3.forward * r;
                    if (wg.GetBiome(p.x, p.z) != Heightmap.Biome.Meadows) continue;
                    float h0 = wg.GetHeight(p.x, p.z);
                    // Candidates must lie at least 3 m above water.
                    if (h0 < water + 3f) continue;
                    bool flat = true;
                    // In each of 8 directions, the height 15 m out must be within 2.5 m of h0, the
                    // height 30 m out within 5 m, and that far point must be above water + 1.
                    for (int k2 = 0; k2 < 8 && flat; k2++)
                    {
                        var d = Quaternion.AngleAxis(k2 * 45f, Vector3.up) * Vector3.forward;
                        float near = wg.GetHeight(p.x + d.x * 15f, p.z + d.z * 15f);
                        float far = wg.GetHeight(p.x + d.x * 30f, p.z + d.z * 30f);
                        if (Mathf.Abs(near - h0) > 2.5f || Mathf.Abs(far - h0) > 5f || far < water + 1f) flat = false;
                    }
                    if (!flat) continue;
                    float yaw = float.NaN;
                    if (shore)
                    {
                        // The first of 16 directions, 22.5° apart, whose points 60 m and 90 m out
                        // both lie more than 2 m below water gives the yaw in degrees. Spots with
                        // no such direction are dropped.
                        for (int k2 = 0; k2 < 16 && float.IsNaN(yaw); k2++)
                        {
                            var d = Quaternion.AngleAxis(k2 * 22.5f, Vector3.up) * Vector3.forward;
                            if (wg.GetHeight(p.x + d.x * 60f, p.z + d.z * 60f) < water - 2f
                                && wg.GetHeight(p.x + d.x * 90f, p.z + d.z * 90f) < water - 2f) yaw = k2 * 22.5f;
                        }
                        if (float.IsNaN(yaw)) continue;
                    }
                    // The score is the minimum forest factor of the centre and 8 points 30 m away,
                    // so a spot ranks by its least forested surroundings.
                    float f = WorldGenerator.GetForestFactor(p);
                    for (int k2 = 0; k2 < 8; k2++)
                        f = Mathf.Min(f, WorldGenerator.GetForestFactor(p + Quaternion.AngleAxis(k2 * 45f, Vector3.up) * Vector3.forward * 30f));
                    // The stored spot uses the generated ground height h0, which is also the key
                    // for s_shoreYaw.
                    var spot = new Vector3(p.x, h0, p.z);
                    found.Add(spot); score.Add(f);
                    if (shore) s_shoreYaw[spot] = yaw;
                }
            }
            var order = new List<int>();
            for (int i = 0; i < found.Count; i++) order.Add(i);
            // Sorted by descending score. List.Sort is not stable, so spots with equal scores come
            // in no fixed order.
            order.Sort((x, y) => score[y].CompareTo(score[x]));
            var pick = new List<Vector3>();
            for (int i = 0; i < order.Count && pick.Count < want; i++)
                pick.Add(found[order[i]]);
            // LastOpenScores holds the picked spots' scores in pick order, comma-joined with two
            // decimals.
            LastOpenScores = string.Join(",", order.GetRange(0, Mathf.Min(want, order.Count)).ConvertAll(i => score[i].ToString("0.00", CultureInfo.InvariantCulture)).ToArray());
            return pick;
        }

        /// <summary>Why a staged shot should stop: the local player is gone, was replaced by a respawn, or
        /// is dead. Null while the shot may go on.</summary>
        static string OpenSpotGone(Player p0)
        {
            // Order matters: a missing player is checked first, then a different instance (a
            // respawn), then death.
            var now = OpenSpotLocal();
            if (now == null) return "local player gone (died and respawning)";
            if (now != p0) return "local player replaced (respawned)";
            if (now.IsDead()) return "player dead";
            return null;
        }
    }
}
