/*
 * Three developer commands on the partial FefDevLoop class inspect the local player or the object
 * in LastSpawn and report as text. BootMatDump walks the player's renderers for gear materials and
 * either prints their shader state or writes one float on the non-metal ones. CreatureAiCmd is an
 * IEnumerator, so its sampling only advances while something iterates it, such as a Unity
 * coroutine; it re-enables the spawned creature's AI and logs it every second. ChipScanCmd runs
 * two union-find passes over the race mesh, one over triangles and one over baked-vertex proximity
 * through a 2 cm hash grid, to report pieces detached from the body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// bootmat: dumps the player's gear materials. "set Prop value" sets one shader float on the non-metal
        /// materials; "all" also lists the float/colour/vector properties of the boot leather shader.
        /// </summary>
        private static void BootMatDump(string[] a, List<string> res, Player p)
        {
            // Invariant culture makes parsed and printed floats use '.' whatever the machine
            // locale is.
            var inv = CultureInfo.InvariantCulture;
            int done = 0;
            bool all = a.Length > 1 && a[1] == "all";
            // "set" needs four tokens: command, "set", property name and value. A shorter "bootmat
            // set X" falls through to the dump mode.
            bool set = a.Length > 3 && a[1] == "set";
            float value = 0f;
            // If parsing fails, value stays 0, so a bad number writes 0 rather than failing.
            if (set) float.TryParse(a[3], NumberStyles.Float, inv, out value);
            // Instance IDs dedupe materials shared by several renderers, so each material is
            // handled and counted once.
            var seen = new HashSet<int>();
            bool dumped = false;
            foreach (var r in ((Component)p).GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                foreach (var m in r.sharedMaterials)
                {
                    // HashSet.Add returns false for a material already seen, which skips repeats.
                    if (m == null || !m.name.StartsWith("fef_gear_") || !seen.Add(m.GetInstanceID())) continue;
                    if (set)
                    {
                        // only non-metal materials (never the metal parts)
                        if (m.HasProperty(a[2]) && (!m.HasProperty("_Metallic") || m.GetFloat("_Metallic") < 0.3f))
                        { m.SetFloat(a[2], value); done++; }
                        // SetFloat on a shared material changes it for every renderer using it.
                        // Only changed materials count toward done. A material lacking _Metallic
                        // counts as non-metal; one with _Metallic 0.5 is left alone.
                        continue;
                    }
                    var shader = m.shader;
                    string tex = m.mainTexture != null ? m.mainTexture.name : "-";
                    var col = m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white;
                    var cols = string.Join(",", m.shaderKeywords);
                    res.Add("bootmat " + r.name + " / " + m.name + " shader=" + shader.name + " tex=" + tex +
                        " MGM=" + m.IsKeywordEnabled("_METALLICGLOSSMAP") + " SGM=" + m.IsKeywordEnabled("_SPECGLOSSMAP") +
                        " metallic=" + (m.HasProperty("_Metallic") ? m.GetFloat("_Metallic").ToString("0.00", inv) : "-") +
                        " gloss=" + (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness").ToString("0.00", inv) : "-") +
                        " colour=" + col.ToString("F2") + " keywords=" + cols + " renderQueue=" + m.renderQueue);
                    // The dumped flag limits the full property listing to the first material whose
                    // main texture name contains "bootleather"; later matches get only the summary
                    // line.
                    if (all && !dumped && tex.Contains("bootleather"))
                    {
                        dumped = true;
                        var sh = m.shader;
                        var sb = new StringBuilder("bootmat props:");
                        for (int i = 0; i < sh.GetPropertyCount(); i++)
                        {
                            string pn = sh.GetPropertyName(i);
                            var pt = sh.GetPropertyType(i);
                            // Texture properties are not listed; only float, range, colour and
                            // vector values are printed.
                            if (pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range)
                                sb.Append(" " + pn + "=" + m.GetFloat(pn).ToString("0.###", inv));
                            else if (pt == UnityEngine.Rendering.ShaderPropertyType.Color)
                                sb.Append(" " + pn + "=" + m.GetColor(pn).ToString("F2"));
                            else if (pt == UnityEngine.Rendering.ShaderPropertyType.Vector)
                                sb.Append(" " + pn + "=" + m.GetVector(pn).ToString("F2"));
                        }
                        res.Add(sb.ToString());
                    }
                    // In dump mode, done counts every listed gear material.
                    done++;
                }
            }
            res.Add((set ? "ok bootmat set " + a[2] + "=" + value.ToString(inv) + " on " : "ok bootmat ") + done + " material(s)");
        }

        /// <summary>
        /// "cai": switches on the spawned creature's AI and logs its locomotion once a second for [seconds] (default 12),
        /// taking four close shots named &lt;tag&gt;_a1..a4 along the way.
        /// Usage: cai [seconds] [tag].
        /// </summary>
        private static IEnumerator CreatureAiCmd(string[] a, List<string> res)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            // With nothing spawned, the routine reports and ends without yielding a frame.
            if (go == null) { res.Add("FAIL cai: nothing spawned"); yield break; }
            var c = go.GetComponent<Character>();
            var ai = go.GetComponent<MonsterAI>();
            var sw = go.GetComponent<FefFolkSwitchFlight>();
            var w = go.GetComponent<FefWingedWalker>();
            if (c == null || ai == null) { res.Add("FAIL cai: no Character / MonsterAI"); yield break; }
            // The duration comes from a[1] when given, else 12 seconds; the tag from a[2] labels
            // log lines and shot names.
            float secs = a.Length > 1 ? F(a[1], 12f) : 12f;
            string tag = a.Length > 2 ? a[2] : "cai";
            var rb = go.GetComponent<Rigidbody>();
            // Turning off isKinematic lets physics move the body again.
            if (rb != null) rb.isKinematic = false;
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (b != null && !b.enabled && s_gameDrivers.Contains(b.GetType().Name)) b.enabled = true;
            ai.enabled = true;
            float t = 0f, next = 0f;
            int shot = 0;
            // if the player is OUTSIDE the effective (stealth-scaled) Skittish range the NPC never alerts,
            // so the dump would show "the creature is not doing anything" with no root cause in the log.
            var def = FefBestiary.Of(c);
            var skittish = def != null ? def.Get(MonAb.Skittish) : null;
            // The Skittish ability's A value is the alert range; with no bestiary entry or no
            // Skittish ability it is 0 and the check below is skipped.
            float aggroR = skittish != null ? skittish.A : 0f;
            var pl = Player.m_localPlayer;
            if (aggroR > 0f && pl != null)
            {
                float d = Vector3.Distance(((Component)pl).transform.position, go.transform.position);
                float eff = aggroR * ((Character)pl).GetStealthFactor();
                // The gap to the player's edge is compared with range × stealth factor. Example: A
                // = 10 and stealth 0.5 give 5 m; a player 6 m away with radius 0.5 has 5.5 ≥ 5, so
                // the warning is added.
                if (d - ((Character)pl).GetRadius() >= eff)
                    res.Add("  WARNING " + tag + ": player is " + d.ToString("0.0", ci) + " m away, outside the Skittish range " +
                        aggroR.ToString("0.0", ci) + " m x stealth " + ((Character)pl).GetStealthFactor().ToString("0.00", ci) +
                        ": it will not alert until the player comes closer (spawn it nearer, wait for a teleport to finish)");
            }
            while (t < secs)
            {
                // next steps by one second per log line. After a long frame, t can lead next by
                // more than a second, and next then catches up one step per frame.
                if (t >= next)
                {
                    next += 1f;
                    // An altitude of -1 marks a creature without FefWingedWalker.
                    float alt = w != null ? w.Altitude() : -1f;
                    res.Add("  " + tag + " t " + t.ToString("0", ci) + " flying " + c.IsFlying() + " onGround " + c.IsOnGround() +
                        " altitude " + alt.ToString("0.00", ci) + " alerted " + ai.IsAlerted() + " target " + (ai.GetTargetCreature() != null ? ai.GetTargetCreature().name : "-") +
                        (pl != null ? " playerDist " + Vector3.Distance(pl.transform.position, go.transform.position).ToString("0.0", ci) : "") +
                        (sw != null ? " | " + sw.Status() : ""));
                }
                // Shots fall at quarter marks minus 0.01 s; for 12 s that is 2.99, 5.99, 8.99 and
                // 11.99. Yielding the nested routine waits for the shot, but only one frame's
                // deltaTime is added afterwards, so shot time does not count toward secs.
                if (shot < 4 && t >= secs * (shot + 1) / 4f - 0.01f) { shot++; yield return CloseShotCmd(new[] { "cshot", tag + "_a" + shot, "side" }, res); }
                yield return null;
                t += Time.deltaTime;
            }
            res.Add("ok cai " + tag + " end: " + (sw != null ? sw.Status() : "no switch flight"));
        }

        /// <summary>
        /// chipscan: splits the spawned race model into triangle-connected islands, joins islands whose baked vertices lie
        /// within 2 cm into clusters and lists every cluster but the biggest (bones, world position, hand distances).
        /// Then it flags small islands (at most [max] verts, default 400) that barely touch any other island, and dumps the
        /// renderers, right-hand bones and particle systems.
        /// </summary>
        public static string ChipScanCmd(string[] a)
        {
            var ci = CultureInfo.InvariantCulture;
            var go = LastSpawn;
            if (go == null) return "FAIL chipscan: nothing spawned";
            var rmb = go.GetComponent<FefRaceModelBody>();
            var r = rmb != null ? rmb.RaceRenderer() : null;
            if (r == null || r.sharedMesh == null) return "FAIL chipscan: no race renderer";
            // The island size limit comes from a[1], truncated to an int, default 400.
            int islMax = a.Length > 1 ? (int)F(a[1], 400f) : 400;
            var mesh = r.sharedMesh;
            var verts = mesh.vertices;
            var bws = mesh.boneWeights;
            int n = verts.Length;
            var baked = new Mesh();
            // BakeMesh gives the current skinned pose, so proximity is measured on the posed
            // shape. Index k must name the same vertex in both arrays, hence the count check.
            r.BakeMesh(baked, true);
            var bverts = baked.vertices;
            if (bverts.Length != n) return "FAIL chipscan: baked " + bverts.Length + " vs " + n + " vertices";
            // index-triangle union-find: vertices sharing a triangle belong to one island
            var par = new int[n];
            for (int i = 0; i < n; i++) par[i] = i;
            // Path halving keeps Find near constant time on long chains.
            int Find(int x) { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; }
            var tri0 = mesh.triangles;
            // Each triangle's three roots are hung under the first vertex's root, so a shared
            // vertex links whole triangle fans into one island.
            for (int t = 0; t < tri0.Length; t += 3) { int pa = Find(tri0[t]), pb = Find(tri0[t + 1]), pc = Find(tri0[t + 2]); par[pb] = pa; par[pc] = pa; }
            var isl = new Dictionary<int, List<int>>();
            // Islands are keyed by their final root. A vertex used by no triangle becomes a
            // one-vertex island.
            for (int i = 0; i < n; i++) { int key = Find(i); if (!isl.TryGetValue(key, out var l)) isl[key] = l = new List<int>(); l.Add(i); }
            // The cell size equals the 2 cm merge distance, so every neighbour within range lies
            // in the 27 cells around a vertex.
            const float weld = 0.02f;
            // Cell indices are offset by 4096 and packed base 8192. This holds unique keys for
            // indices -4096..4095 per axis, about ±82 m at 2 cm cells.
            static long Key(int x, int ey, int ez) => (((long)(x + 4096) * 8192) + ey + 4096) * 8192 + ez + 4096;
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < n; i++) { var p = bverts[i]; long kk = Key(Mathf.FloorToInt(p.x/weld), Mathf.FloorToInt(p.y/weld), Mathf.FloorToInt(p.z/weld)); if (!grid.TryGetValue(kk, out var l)) grid[kk] = l = new List<int>() { }; l.Add(i); }
            var root = new int[n];
            // Cached roots let the loops below compare islands without calling Find again.
            for (int i = 0; i < n; i++) root[i] = Find(i);
            // islands join into clusters where their baked vertices lie within 2 cm of each other
            var islp = new Dictionary<int,int>(); foreach (var kk in isl.Keys) islp[kk] = kk;
            int IFind(int x) { while (islp[x] != x) { islp[x] = islp[islp[x]]; x = islp[x]; } return x; }
            for (int i = 0; i < n; i++)
            {
                var p = bverts[i];
                int cx = Mathf.FloorToInt(p.x/weld), cy = Mathf.FloorToInt(p.y/weld), cz = Mathf.FloorToInt(p.z/weld);
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue(Key(cx+dx,cy+dy,cz+dz), out var lst))
                        foreach (int j in lst) if (root[j] != root[i] && Vector3.SqrMagnitude(bverts[j]-p) < weld*weld) { int ri = IFind(root[i]), rj = IFind(root[j]); if (ri != rj) islp[ri] = rj; }
            }
            var at = new Dictionary<int, List<int>>();
            // at maps each cluster root to the concatenated vertex lists of its islands.
            foreach (var kv in isl) { int target = IFind(kv.Key); if (!at.TryGetValue(target, out var target2)) at[target] = target2 = new List<int>(); target2.AddRange(kv.Value); }
            var res = new List<string>();
            int floats = 0;
            var rightHand = r.bones.FirstOrDefault(b => b != null && b.name == "RightHand");
            var leftHand = r.bones.FirstOrDefault(b => b != null && b.name == "LeftHand");
            // The largest cluster is treated as the main body and left out of the floating list.
            var big = at.OrderByDescending(k => k.Value.Count).First();
            res.Add("clusters (islands touching within 2 cm): " + at.Count + ", biggest " + at[big.Key].Count + " verts");
            // Ascending size puts the smallest clusters first, which matters because the output is
            // later cut to 80 lines.
            foreach (var kv in at.OrderBy(k => k.Value.Count))
            {
                if (kv.Key == big.Key) continue;
                var vs = kv.Value;
                var c0 = Vector3.zero; foreach (int v in vs) c0 += bverts[v]; c0 /= vs.Count;
                var wc = r.transform.TransformPoint(c0);
                var w = new Dictionary<int, float>();
                // Bone weights are summed per bone index across the cluster. Example: two vertices
                // each weighted 1.0 to bone 5 give "5=2.00"; the top three are shown.
                foreach (int v in vs) { var bw = bws[v]; Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3); void Add(int bi, float wt) { if (wt > 0f) w[bi] = (w.TryGetValue(bi, out var p) ? p : 0f) + wt; } }
                var hand = w.OrderByDescending(x => x.Value).Take(3).Select(x => (x.Key < r.bones.Length && r.bones[x.Key] != null ? r.bones[x.Key].name : "#" + x.Key) + "=" + x.Value.ToString("0.00", ci)).ToArray();
                // Each island shows its min..max vertex index and count. Only ten are kept, so
                // runs.Length caps the reported island count at 10.
                var runs = vs.Select(v => root[v]).Distinct().Select(k => isl[k]).Select(g => g.Min() + ".." + g.Max() + "(" + g.Count + ")").Take(10).ToArray();
                string hands = rightHand != null && leftHand != null ? "right hand " + Vector3.Distance(wc, rightHand.position).ToString("0.00", ci) + " m, left hand " + Vector3.Distance(wc, leftHand.position).ToString("0.00", ci) + " m" : "";
                res.Add("FLOATING CLUSTER " + vs.Count + " verts in " + runs.Length + " islands [" + string.Join(" ", runs) + "], bones [" + string.Join(", ", hand) + "], " + hands + ", world " + wc.ToString("F2"));
            }
            // small islands of which at most a tenth of the vertices lie within 2 cm of another island: floating chips
            foreach (var kv in isl.OrderBy(k => k.Value.Count))
            {
                var vs = kv.Value;
                if (vs.Count > islMax) continue;
                int touching = 0;
                foreach (int v in vs)
                {
                    var p = bverts[v];
                    int cx = Mathf.FloorToInt(p.x/weld), cy = Mathf.FloorToInt(p.y/weld), cz = Mathf.FloorToInt(p.z/weld);
                    bool near = false;
                    for (int dx = -1; dx <= 1 && !near; dx++) for (int dy = -1; dy <= 1 && !near; dy++) for (int dz = -1; dz <= 1 && !near; dz++)
                        if (grid.TryGetValue(Key(cx+dx,cy+dy,cz+dz), out var lst))
                            foreach (int j in lst) if (root[j] != kv.Key && Vector3.SqrMagnitude(bverts[j]-p) < weld*weld) { near = true; break; }
                    if (near) touching++;
                }
                // An island stays only if at most a tenth of its vertices touch. Example: 200
                // vertices with 20 touching stays, while 21 skips it.
                if (touching > vs.Count * 0.1f) continue;
                var w = new Dictionary<int, float>();
                foreach (int v in vs) { var bw = bws[v]; Add(bw.boneIndex0, bw.weight0); Add(bw.boneIndex1, bw.weight1); Add(bw.boneIndex2, bw.weight2); Add(bw.boneIndex3, bw.weight3); void Add(int bi, float wt) { if (wt > 0f) w[bi] = (w.TryGetValue(bi, out var p) ? p : 0f) + wt; } }
                var hand = w.OrderByDescending(x => x.Value).Take(2).Select(x => (x.Key < r.bones.Length && r.bones[x.Key] != null ? r.bones[x.Key].name : "#" + x.Key) + "=" + x.Value.ToString("0.00", ci)).ToArray();
                var c0 = Vector3.zero; foreach (int v in vs) c0 += bverts[v]; c0 /= vs.Count;
                // bc is the centroid in unskinned rest pose, while c0 uses the baked pose, so the
                // two can differ when bones are posed.
                var bc = Vector3.zero; foreach (int v in vs) bc += verts[v]; bc /= vs.Count;
                var wc=r.transform.TransformPoint(c0);
                string hands=rightHand!=null && leftHand!=null ? "right hand "+Vector3.Distance(wc,rightHand.position).ToString("0.00",ci)+" m, left hand "+Vector3.Distance(wc,leftHand.position).ToString("0.00",ci)+" m":"";
                floats++; res.Add("island of " + vs.Count + " verts (indices " + vs.Min() + ".." + vs.Max() + "), bones [" + string.Join(", ", hand) + "], rest centre " + bc.ToString("F3") + ", " + hands + ", world " + wc.ToString("F2") + ", touching " + touching);
            }
            foreach (var ren in go.GetComponentsInChildren<Renderer>(true))
            {
                // Disabled renderers and inactive objects are skipped, so the list shows only what
                // can draw.
                if (ren == null || !ren.enabled || !ren.gameObject.activeInHierarchy) continue;
                var b = ren.bounds;
                string hand = rightHand != null ? (b.center - rightHand.position).magnitude.ToString("0.00", ci) : "?";
                res.Add("  renderer " + ren.GetType().Name + " '" + ren.name + "' under " + (ren.transform.parent != null ? ren.transform.parent.name : "-") + " size " + b.size.ToString("F2") + " centre-to-right-hand " + hand + " m, material " + (ren.sharedMaterial != null ? ren.sharedMaterial.name : "none"));
            }
            // Bones whose names start with "RightHand", plus RightForeArm, are dumped with local
            // and world transforms.
            foreach (var bn in r.bones) if (bn != null && (bn.name.StartsWith("RightHand") || bn.name == "RightForeArm")) res.Add("  bone " + bn.name + " local pos " + bn.localPosition.ToString("F4") + " euler " + bn.localEulerAngles.ToString("F0") + " scale " + bn.localScale.ToString("F2") + " world " + bn.position.ToString("F3"));
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) if (ps != null) res.Add("  particles '" + ps.name + "' under " + (ps.transform.parent != null ? ps.transform.parent.name : "-") + " playing " + ps.isPlaying + " count " + ps.particleCount);
            // The header counts every flagged island and island, but only the first 80 result
            // lines are appended.
            return "ok chipscan: " + floats + " floating islands of <= " + islMax + " verts among " + isl.Count + " islands\n" + string.Join("\n", res.Take(80).ToArray());
        }
    }
}
