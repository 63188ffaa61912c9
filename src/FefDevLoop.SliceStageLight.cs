/*
 * Measures body silhouettes by slicing and reports them for a dev console, and sets up a studio
 * stage. SliceCmd reads the arguments and yields to One with wear commands, waiting after each. It
 * measures through FefRaceModelBody.SliceMeasure, finishes each result with a hip-joint share, and
 * logs the lines built by SlLines. The last measurement (s_slLast) and its body transform
 * (s_slRoot) are the state SlDraw needs to parent line gizmos to that body. The stage side adds a
 * floor grid, sweeps debris near StagePos, renders a reflection cubemap, and swaps the scene sun
 * for a key light; StageLightOff undoes the lighting.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        // ---- skeleton silhouette slice ---------------------------------------------------------------------------------------
        // `fef slice` command text:
        //   "fef slice one [<Race> <m|f>]" "fef slice vanilla" "fef slice all [m|f]" "fef slice draw on|off"
        // `one` without arguments measures the worn body; `one <Race> <sex>` wears first; `all` measures the vanilla body and then
        // every race and sex of the race bundle; `draw on|off` toggles line gizmos of the last measurement's stations (cyan) and
        // landmark loops (white).
        internal static List<String> SlLines(FefSliceMath.BodyData D)
        {
            // Builds one summary line, then one line per station. A measurement with a non-empty
            // Fail yields only a single FAIL line.
            var o = new List<String>();
            if (D.Fail != "") { o.Add("[SLICE] " + D.Key + " FAIL " + D.Fail); return o; }
            float crotch = D.FinalCrotch;
            // A crotch that isn't exact keeps its kind but shows it wrapped, so a HEM estimate
            // prints as ESTIMATED(HEM).
            string kindA = D.CrotchExact ? D.Kind : "ESTIMATED(" + D.Kind + ")";
            var sb = new System.Text.StringBuilder("[SLICE] " + D.Key + " crotch=" + SlC(crotch) + " kind=" + kindA
                + " gapless=" + (D.Gapless ? "yes" : "no") + " inner=" + (D.HasInner ? "yes" : "no")
                + " areaRatio=" + (float.IsNaN(D.AreaRatio) ? "nan" : D.AreaRatio.ToString("0.00", SlCi)));
            // kC is crotch height over hips height, so a crotch of 0.80 with hips at 1.00 prints a
            // ratio of 0.80.
            sb.Append(" height=" + SlC(D.Height) + " feet=" + SlC(D.Feet) + " hips=" + SlC(D.Hips) + " spine2=" + SlC(D.Sp2)
                + " upleg=" + SlC(D.UpLeg) + " knee=" + SlC(D.Knee) + " thigh=" + SlC(D.Thigh)
                + " kC=" + SlR(crotch / D.Hips));
            // kA divides the mean armpit height by spine2. MeanOf lets a single measured armpit
            // still give a ratio when the other is NaN.
            sb.Append(" armpitL=" + SlC(D.ArmL) + " armpitR=" + SlC(D.ArmR) + " kAL=" + SlR(D.ArmL / D.Sp2) + " kAR=" + SlR(D.ArmR / D.Sp2)
                + " kA=" + SlR(MeanOf(D.ArmL, D.ArmR) / D.Sp2));
            sb.Append(" waistH=" + SlC(D.WaistH) + " waistCirc=" + SlC(D.WaistPer) + " share=" + SlR(D.Share)
                + " hem=" + SlC(D.Hem) + " bound=" + SlC(D.Bound) + " boundR=" + SlC(D.BoundR));
            // openAtCm is appended only when some slice stayed open; openSlices is shown over the
            // total slice count.
            sb.Append(" openLoops=" + D.OpenLoops + " openSlices=" + D.OpenSlices + "/" + D.Slices
                + (D.OpenAt.Count > 0 ? " openAtCm=" + String.Join(",", D.OpenAt.ToArray()) : ""));
            // The arm note and bound note are joined and trimmed, so an empty pair prints note="".
            sb.Append(" note=\"" + (D.ArmNote + D.BoundNote).Trim() + "\"");
            o.Add(sb.ToString());
            foreach (var st in D.Stations)
            {
                // The flag part is appended only when the station's flag is non-empty.
                o.Add("[SLICE] " + D.Key + " STATION " + st.Bone + " t=" + st.T.ToString("0.00", SlCi)
                    + " circ=" + SlC(st.Per) + " req=" + SlC(st.Req) + " off=" + SlC(st.Off) + " w=" + SlC(st.Width) + " d=" + SlC(st.Depth)
                    + " loops=" + st.LoopCount + " open=" + st.OpenCount + " nested=" + st.Nested
                    + (st.Flag != "" ? " flag=\"" + st.Flag + "\"" : ""));
            }
            return o;
        }
        /// <summary>
        /// Mean that tolerates NaN. (0.5, 0.7) gives 0.6, (NaN, 0.6) gives 0.6, and two NaNs give
        /// NaN, because b is returned.
        /// </summary>
        private static float MeanOf(float a, float b) { return float.IsNaN(a) ? b : (float.IsNaN(b) ? a : 0.5f * (a + b)); }
        /// <summary>
        /// Measures whatever renderer RaceBodyRenderer returns, using the current s_slShare.
        /// Without the component it returns a Fail result and leaves s_slRoot untouched.
        /// </summary>
        private static FefSliceMath.BodyData SlMeasureWorn(Player p, string key)
        {
            var com = p != null ? p.GetComponent<FefRaceModelBody>() : null;
            if (com == null) return new FefSliceMath.BodyData { Key = key, Fail = "no FefRaceModelBody on the player" };
            // Passes false in the fourth argument where the vanilla path passes true.
            var d = com.SliceMeasure(com.RaceBodyRenderer(), key, false, s_slShare, null);
            // The root is remembered so SlDraw can hang the gizmos under this body's transform.
            s_slRoot = com.transform;
            return d;
        }
        /// <summary>
        /// Measures VisEquipment.m_bodyModel under the fixed key "vanilla_m". Both components and
        /// the body model must exist, otherwise a Fail result comes back.
        /// </summary>
        private static FefSliceMath.BodyData SlMeasureVanilla(Player p)
        {
            var com = p != null ? p.GetComponent<FefRaceModelBody>() : null;
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            if (com == null || vis == null || vis.m_bodyModel == null)
                return new FefSliceMath.BodyData { Key = "vanilla_m", Fail = "no body component or vanilla body" };
            var d = com.SliceMeasure(vis.m_bodyModel, "vanilla_m", true, s_slShare, null);
            s_slRoot = com.transform;
            return d;
        }
        private static string SlDraw(bool on)
        {
            // The old gizmo root is destroyed first, so repeated "on" calls never stack and "off"
            // always clears.
            if (s_slGo != null) { UnityEngine.Object.Destroy(s_slGo); s_slGo = null; }
            if (!on) return "ok slice draw off";
            // Only the vanilla and one modes set s_slLast; an all run leaves it as it was.
            if (s_slLast == null || s_slRoot == null) return "FAIL run slice one / vanilla first";
            // Falls back to Sprites/Default when the internal colored shader can't be found.
            Shader sh = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            var mat = new Material(sh);
            // ZTest Always with queue 5000 draws the lines over the body. If setting a property
            // throws, the exception is swallowed and the material keeps the shader's defaults.
            try { mat.SetInt("_ZTest", (int)CompareFunction.Always); mat.SetInt("_ZWrite", 0); mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); mat.renderQueue = 5000; } catch (Exception) { }
            s_slGo = new GameObject("FEF_Slice");
            s_slGo.transform.SetParent(s_slRoot, false); // follows the body: walking around it shows the section directly
            int n = 0;
            // Adds one LineRenderer per loop in local space under the body-following root. Loops
            // with fewer than two points are skipped, and the line closes unless the loop is
            // marked Open. n counts only the loops actually drawn.
            Action<FefSliceMath.Loop, Color, float> line = (l, col, w) =>
            {
                if (l == null || l.P == null || l.P.Length < 2) return;
                var go = new GameObject("loop"); go.transform.SetParent(s_slGo.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.useWorldSpace = false; lr.loop = !l.Open; lr.positionCount = l.P.Length; lr.SetPositions(l.P);
                lr.material = mat; lr.startColor = col; lr.endColor = col; lr.startWidth = lr.endWidth = w; lr.numCornerVertices = 0;
                lr.shadowCastingMode = ShadowCastingMode.Off; lr.receiveShadows = false;
                n++;
            };
            // Station loops get a width of 0.004 and landmark loops a width of 0.010, so the
            // landmarks stand out.
            foreach (var st in s_slLast.Stations) line(st.L, Color.cyan, 0.004f);
            foreach (var Lm in s_slLast.DrawLandmarks) line(Lm, Color.white, 0.010f);
            // n can be lower than stations plus landmarks when loops were skipped as too short.
            return "ok slice draw on: " + n + " loops (" + s_slLast.Stations.Count + " stations cyan, " + s_slLast.DrawLandmarks.Count + " landmark loops white) of " + s_slLast.Key;
        }
        /// <summary>
        /// Coroutine for the slice command. a[1] picks the mode and defaults to "one". Every output
        /// line goes to res, and tmp collects the wear command's own output.
        /// </summary>
        private static IEnumerator SliceCmd(string[] a, Player p, List<String> res)
        {
            if (p == null) { res.Add("FAIL slice: no local player"); yield break; }
            string mode = a.Length > 1 ? a[1].ToLowerInvariant() : "one";
            var tmp = new List<String>();
            // Any draw argument other than "on", including a missing one, turns the gizmos off.
            if (mode == "draw") { res.Add(SlDraw(a.Length > 2 && a[2].ToLowerInvariant() == "on")); yield break; }
            if (mode == "vanilla")
            {
                // Wears the male vanilla body and waits a second before measuring.
                yield return One("wear none m", tmp);
                yield return new WaitForSeconds(1.0f);
                var d = SlMeasureVanilla(p);
                Finish1(d); s_slLast = d;
                // SlLog gets true only for lines that are not STATION lines.
                foreach (var L in SlLines(d)) SlLog(L, res, L.IndexOf(" STATION ") < 0);
                yield break;
            }
            if (mode == "one")
            {
                string key = "worn";
                // With a race argument the sex defaults to "m" and the key becomes "<Race>_<sex>",
                // for example "<Race>_f". The wait after wearing is 1.5 s.
                if (a.Length > 2)
                {
                    string sx = a.Length > 3 ? a[3] : "m";
                    yield return One("wear " + a[2] + " " + sx, tmp);
                    yield return new WaitForSeconds(1.5f);
                    key = a[2] + "_" + sx;
                }
                // Without a race argument, the body currently worn is measured under the key
                // "worn".
                var d = SlMeasureWorn(p, key);
                Finish1(d); s_slLast = d;
                foreach (var L in SlLines(d)) SlLog(L, res, L.IndexOf(" STATION ") < 0);
                yield break;
            }
            if (mode != "all") { res.Add("FAIL slice: one <Race> [m|f] | vanilla | all [m|f] | draw on|off"); yield break; }
            // The filter keeps only matching sexes. A value other than m or f matches neither, so
            // every race is skipped.
            string only = a.Length > 2 ? a[2].ToLowerInvariant() : "";
            // Only rows whose bundle is "fefraces" are measured.
            var rows = RaceModel.Rows.Where(r => r.Bundle == "fefraces").Select(r => r.Race).ToList();
            res.Add("slice all: " + rows.Count + " races");
            // Wears the first race and then none, one second each, before the vanilla body is
            // measured.
            yield return One("wear " + rows[0] + " m", tmp);
            yield return new WaitForSeconds(1.0f);
            yield return One("wear none m", tmp);
            yield return new WaitForSeconds(1.0f);
            var all = new List<FefSliceMath.BodyData>();
            // Resets the share to NaN, so every measurement of this pass is taken without a share;
            // the real mean is applied once all bodies are in.
            s_slShare = float.NaN;
            var v = SlMeasureVanilla(p); all.Add(v);
            // Yielding a frame between measurements spreads the work over frames.
            yield return null;
            foreach (var r in rows)
                foreach (var sex in new[] { 0, 1 })
                {
                    string sx = sex == 1 ? "f" : "m";
                    if (only != "" && only != sx) continue;
                    // Race/sex pairs that RaceModel.Wears rejects are logged as SKIP and never
                    // reach the list.
                    if (!RaceModel.Wears(r, sex)) { SlLog("[SLICE] " + r + "_" + sx + " SKIP no generic body for this sex", res, false); continue; }
                    // Cleared before each wear, so tmp[0] belongs to this wear alone.
                    tmp.Clear();
                    yield return One("wear " + r + " " + sx, tmp);
                    yield return new WaitForSeconds(0.8f);
                    var d = SlMeasureWorn(p, r + "_" + sx);
                    // A wear reply starting with FAIL marks the body failed, unless the
                    // measurement already failed. The reply is cut to at most 100 characters.
                    if (tmp.Count > 0 && tmp[0].StartsWith("FAIL")) d.Fail = d.Fail != "" ? d.Fail : ("wear: " + tmp[0].Substring(0, Math.Min(100, tmp[0].Length)));
                    all.Add(d);
                    yield return null;
                }
            // Ends the run back on the male vanilla body.
            yield return One("wear none m", tmp);
            // hip-joint share over all bodies with an exact crotch, then every body is finished with the mean
            var kc = new List<float>();
            // Only bodies without Fail, with an exact crotch of kind EXACT or INNER, and with a
            // thigh longer than 1e-4 count. UpLeg 0.95, CrotchH 0.85 and Thigh 0.40 give a share
            // of 0.25.
            foreach (var dd in all) if (dd.Fail == "" && dd.CrotchExact && (dd.Kind == "EXACT" || dd.Kind == "INNER") && !float.IsNaN(dd.Thigh) && dd.Thigh > 1e-4f) kc.Add((dd.UpLeg - dd.CrotchH) / dd.Thigh);
            // The mean is stored in s_slShare, so later one and vanilla runs finish with it
            // through Finish1.
            float sMean, sMin, sMax, sSd; FefSliceMath.Stats(kc, out sMean, out sMin, out sMax, out sSd); s_slShare = sMean;
            // Every body is finished with the mean, failed ones included, and all its lines are
            // logged with false.
            foreach (var dd in all) { FefSliceMath.Finish(dd, sMean); foreach (var L in SlLines(dd)) SlLog(L, res, false); }
            // Failed bodies are skipped. innerN counts only gapless bodies, and mergeBad combines
            // the NOMERGE and NOLEGLOOPS kinds.
            int ok = 0, gaplessN = 0, innerN = 0, exactN = 0, hemN = 0, mergeBad = 0, openN = 0;
            var openList = new List<String>();
            foreach (var dd in all)
            {
                if (dd.Fail != "") continue;
                ok++;
                if (dd.Kind == "EXACT") exactN++;
                if (dd.Kind == "HEM") hemN++;
                if (dd.Kind == "NOMERGE" || dd.Kind == "NOLEGLOOPS") mergeBad++;
                if (dd.Gapless) { gaplessN++; if (dd.HasInner) innerN++; }
                // Each open body is listed as key:openSlices.
                if (dd.OpenLoops > 0) { openN++; openList.Add(dd.Key + ":" + dd.OpenSlices); }
            }
            SlLog("[SLICE] SHARE hip-joint share (UpLeg head - crotch) / thigh over " + kc.Count + " bodies with an exact crotch: mean " + SlR(sMean) + " min " + SlR(sMin) + " max " + SlR(sMax) + " sd " + SlR(sSd), res, true);
            SlLog("[SLICE] SUMMARY bodies " + ok + " of " + all.Count + ": exact(gap, no outer) " + exactN + ", gapless " + gaplessN + " (with inner leg loops " + innerN + ", hem-type " + hemN + "), no merge found " + mergeBad + "; bodies with open loops " + openN + ": " + String.Join(" ", openList.ToArray()), res, true);
        }
        /// <summary>
        /// Finishes a single body with the stored share, which is whatever the last all run left.
        /// </summary>
        private static void Finish1(FefSliceMath.BodyData d) { FefSliceMath.Finish(d, s_slShare); }
        /// <summary>
        /// Builds the floor only once per stage, because an existing StageFloorRef child ends the
        /// call. The floor is an 8 by 8 field with a 0.5 grid.
        /// </summary>
        private static void AddFloorRef(GameObject stage)
        {
            if (!stage || stage.transform.Find("StageFloorRef")) return;
            var root = new GameObject("StageFloorRef");
            // Each slab is a scaled cube with its collider removed and no shadows, so it is a
            // purely visual marker.
            void Slab(string n, Vector3 pos, Vector3 size, Material m)
            {
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                s.name = n;
                s.transform.SetParent(root.transform, false);
                s.transform.localPosition = pos;
                s.transform.localScale = size;
                var c = s.GetComponent<Collider>();
                if (c) { UnityEngine.Object.Destroy(c); }
                var r = s.GetComponent<Renderer>();
                r.sharedMaterial = m;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            root.transform.SetParent(stage.transform, false);
            Material dark = StageMat(new Color(0.20f, 0.19f, 0.18f), true);
            Material linesL = StageMat(new Color(0.62f, 0.62f, 0.58f), true);
            Material originL = StageMat(new Color(0.85f, 0.55f, 0.22f), true);
            float S = 8f;
            // The field is 0.001 thick, centred at 0.0005, so its top sits at 0.001.
            Slab("Field", new Vector3(0, 0.0005f, 0), new Vector3(S, 0.001f, S), dark);
            // lines every 0.5 m out to the field's edge, the origin pair wider and gold
            int n = Mathf.RoundToInt(S / 2f / 0.5f);
            for (int i = -n; i <= n; i++)
            {
                float z = i * 0.5f;
                Material m = i == 0 ? originL : linesL;
                float w = i == 0 ? 0.0288f : FloorRefLine;
                // X and Z lines sit at heights 0.0012 and 0.0014, above the field top and apart
                // from each other, which keeps the crossing surfaces from sharing a depth.
                Slab("LineX" + i, new Vector3(z, 0.0012f, 0), new Vector3(w, 0.0008f, S), m);
                Slab("LineZ" + i, new Vector3(0, 0.0014f, z), new Vector3(S, 0.0008f, w), m);
            }
        }
        /// <summary>
        /// Removes ragdolls, corpses, tombstones, item drops, dead non-player characters and loose
        /// particle-system roots within 80 of StagePos. Returns counts per kind, or the exception
        /// message if the sweep throws partway.
        /// </summary>
        private static string ClearStageLitter(GameObject keep)
        {
            var gone = new Dictionary<string, int>();
            void Remove(GameObject s, string kind)
            {
                if (s == null) return;
                // Exempts the kept object, anything under the local player, and anything under the
                // stage.
                if (keep != null && (s == keep || s.transform.IsChildOf(keep.transform))) return;
                if (Player.m_localPlayer != null && s.transform.IsChildOf(Player.m_localPlayer.transform)) return;
                if (s_stage != null && s.transform.IsChildOf(s_stage.transform)) return;
                if ((s.transform.position - StagePos).magnitude > 80f) return;
                var zn = s.GetComponent<ZNetView>();
                // Objects with a valid ZNetView go through ZNetScene.Destroy; everything else gets
                // a plain Unity Destroy.
                if (zn != null && zn.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(s);
                else UnityEngine.Object.Destroy(s);
                // FX kinds carry the object's name with "(Clone)" removed, so each effect type
                // gets its own count.
                gone[kind] = (gone.TryGetValue(kind, out int c) ? c : 0) + 1;
            }
            try
            {
                foreach (var comp in UnityEngine.Object.FindObjectsOfType<Ragdoll>())
                    Remove(comp != null ? comp.gameObject : null, "ragdoll");
                foreach (var body in UnityEngine.Object.FindObjectsOfType<FefCorpse>())
                    Remove(body != null ? body.gameObject : null, "corpse");
                foreach (var comp in UnityEngine.Object.FindObjectsOfType<TombStone>())
                    Remove(comp != null ? comp.gameObject : null, "tombstone");
                foreach (var comp in UnityEngine.Object.FindObjectsOfType<ItemDrop>())
                    Remove(comp != null ? comp.gameObject : null, "drop");
                foreach (var c in Character.GetAllCharacters().ToList())
                    if (c != null && !c.IsPlayer() && c.IsDead()) Remove(c.gameObject, "dead");
                // FX: systems on living characters, built pieces or under a camera are left alone.
                foreach (var ps in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                {
                    if (ps == null) continue;
                    // The whole root object of the particle system is removed. Roots holding a
                    // living Character, any Camera, or a Piece are skipped.
                    var go = ps.transform.root.gameObject;
                    if (go.GetComponent<Character>() != null && !go.GetComponent<Character>().IsDead()) continue;
                    if (go.GetComponentInChildren<Camera>(true) != null) continue;
                    if (go.GetComponent<Piece>() != null) continue;
                    Remove(go, "fx " + go.name.Replace("(Clone)", ""));
                }
            }
            catch (Exception e) { return "litter sweep failed: " + e.Message; }
            return gone.Count > 0 ? "stage litter removed: " + string.Join(", ", gone.Select(kv => kv.Key + " x" + kv.Value)) : "stage litter: none";
        }
        /// <summary>
        /// Does nothing while a probe exists or before there is a main camera. The cube is rendered
        /// 12 off the stage on both x and z, 2 above ground, using ground height 67 when ZoneSystem
        /// gives none.
        /// </summary>
        private static void StageLightOn()
        {
            if (s_stageProbe != null) return;
            Camera cam = Camera.main;
            if (!cam) return; // no scene camera yet
            float gz = 67f;
            Vector3 g = new Vector3(StagePos.x + 12f, 0f, StagePos.z + 12f);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(g, out float gg)) gz = gg;
            g.y = gz + 2f;
            s_stageCubePos = g;
            // A 256 RGBAHalf cubemap with mipmaps, so it holds HDR values.
            s_stageCube = new Cubemap(256, TextureFormat.RGBAHalf, true) { name = "FEF_StageCube" };
            RenderStageCube(cam);
            s_stageProbe = new GameObject("FEF_StageProbe");
            // The probe spans 400 on each axis around the stage centre. Importance 1000 gives it
            // priority over overlapping probes.
            s_stageProbe.transform.position = StagePos + Vector3.up * 2f;
            var pr = s_stageProbe.AddComponent<ReflectionProbe>();
            pr.mode = ReflectionProbeMode.Custom;
            pr.customBakedTexture = s_stageCube;
            pr.size = new Vector3(400f, 400f, 400f);
            pr.importance = 1000;
            pr.intensity = 1f;
            pr.boxProjection = false;
            // The key light comes after the cube render, so the cubemap shows the scene's own sun.
            StageKeyOn();
            Print("stage light: reflection probe from a cubemap rendered at ground y " + g.y.ToString("0"));
        }
        /// <summary>
        /// A temporary disabled copy of the main camera renders only on the explicit call. Face
        /// mask 63 sets all six face bits. The camera is destroyed even if rendering throws.
        /// </summary>
        private static void RenderStageCube(Camera main)
        {
            var go = new GameObject("FEF_StageProbeCam");
            try
            {
                var pc = go.AddComponent<Camera>();
                pc.CopyFrom(main);
                pc.targetTexture = null;
                pc.enabled = false;
                pc.allowHDR = true;
                pc.transform.position = s_stageCubePos;
                pc.transform.rotation = Quaternion.identity;
                pc.RenderToCubemap(s_stageCube, 63);
            }
            finally { UnityEngine.Object.Destroy(go); }
        }
        /// <summary>
        /// Re-renders the cubemap. keyWas holds the sun's enabled state and camWas the key object's
        /// active state. Both are restored afterwards even if the render throws. The studio ambient
        /// set here is left in place.
        /// </summary>
        public static void StageProbeRefresh()
        {
            Camera main = Camera.main;
            if (s_stageCube == null || main == null) return;
            // the cubemap renders with the scene's own sun restored and the stage key hidden
            bool keyWas = s_stageSun != null && s_stageSun.enabled;
            bool camWas = s_stageKey != null && s_stageKey.activeSelf;
            // The sun goes back to its state from before StageKeyOn and the key is hidden, so the
            // cube sees the scene's own lighting.
            if (s_stageSun != null) s_stageSun.enabled = s_stageSunWas;
            if (s_stageKey != null) s_stageKey.SetActive(false);
            if (LightPreset == "studio") { RenderSettings.ambientMode = AmbientMode.Flat; RenderSettings.ambientLight = StudioAmbient; }
            try { RenderStageCube(main); }
            finally
            {
                if (s_stageSun != null) s_stageSun.enabled = keyWas;
                if (s_stageKey != null) s_stageKey.SetActive(camWas);
            }
        }
        /// <summary>
        /// Needs EnvMan's directional light and does nothing if a key already exists. It copies the
        /// sun's colour, intensity and shadow settings onto a new light, records the sun's enabled
        /// state, then disables the sun.
        /// </summary>
        private static void StageKeyOn()
        {
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            if (sun == null || s_stageKey != null) return;
            s_stageSun = sun;
            s_stageSunWas = sun.enabled;
            s_stageKey = new GameObject("FEF_StageKey");
            s_stageKey.transform.position = StagePos + Vector3.up * 50f;
            // The direction (0, -0.7071, -0.7071) points 45 degrees downward toward -z.
            s_stageKey.transform.rotation = Quaternion.LookRotation(new Vector3(0f, -0.7071f, -0.7071f).normalized, Vector3.up);
            var l = s_stageKey.AddComponent<Light>();
            l.type = LightType.Directional;
            l.color = sun.color;
            l.intensity = sun.intensity;
            l.bounceIntensity = sun.bounceIntensity;
            l.shadows = sun.shadows;
            l.shadowStrength = sun.shadowStrength;
            l.shadowBias = sun.shadowBias;
            l.shadowNormalBias = sun.shadowNormalBias;
            l.renderMode = sun.renderMode;
            s_stageKey.AddComponent<FefStageKeySync>();
            sun.enabled = false;
        }
        /// <summary>
        /// Restores the sun's recorded enabled state and drops both references, so a second call
        /// does nothing.
        /// </summary>
        private static void StageKeyOff()
        {
            if (s_stageKey != null) { UnityEngine.Object.Destroy(s_stageKey); s_stageKey = null; }
            if (s_stageSun != null) { s_stageSun.enabled = s_stageSunWas; s_stageSun = null; }
        }
        /// <summary>
        /// Turns off studio reflection and resets the preset before removing the key light, probe
        /// and cubemap. s_stageCubePos is kept.
        /// </summary>
        private static void StageLightOff()
        {
            StudioReflection(false);
            LightPreset = "none";
            StageKeyOff();
            if (s_stageProbe != null) { UnityEngine.Object.Destroy(s_stageProbe); s_stageProbe = null; }
            if (s_stageCube != null) { UnityEngine.Object.Destroy(s_stageCube); s_stageCube = null; }
        }
        /// <summary>
        /// Arguments come in pairs from a[1]: a property name, then a path or "-" to clear. A
        /// trailing unpaired argument is ignored.
        /// </summary>
        private static IEnumerator SwapTex(string[] a, List<String> res)
        {
            // Set or clear textures on the live player body's shared material in place.
            var player = Player.m_localPlayer;
            var com = player != null ? player.GetComponent<FefRaceModelBody>() : null;
            var vis = player != null ? player.GetComponent<VisEquipment>() : null;
            // The race body renderer is preferred, with the vanilla body model as fallback.
            // VisEquipment is still required even when the race renderer exists.
            Renderer rend = (com != null ? com.RaceBodyRenderer() : null) ?? (vis != null ? vis.m_bodyModel : null);
            if (player == null || vis == null || rend == null) { res.Add("FAIL swap_tex: no worn player body"); yield break; }
            int count = 0;
            for (int i = 1; i + 1 < a.Length; i += 2)
            {
                var prop = a[i];
                var path = a[i + 1];
                // The shared material is changed in place, so every renderer sharing it shows the
                // new texture.
                var m = rend.sharedMaterial;
                if (m == null || !m.HasProperty(prop)) { res.Add("FAIL swap_tex: property missing: " + prop); continue; }
                var tex = path == "-" ? null : VanillaAssets.LoadTexture(path);
                if (path != "-" && tex == null) { res.Add("FAIL swap_tex: load: " + path); continue; }
                m.SetTexture(prop, tex);
                // count includes only properties actually set; missing properties and failed loads
                // add FAIL lines and move on.
                count++;
            }
            res.Add("ok swap_tex: " + count);
        }
    }
}
