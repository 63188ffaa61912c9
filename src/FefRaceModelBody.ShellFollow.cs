/*
 * Makes a painted shell mesh follow the deforming race body mesh, and cuts waist triangles away
 * from it. ShellFollowSeed or MixBind build a binding from each paint vertex to race vertices.
 * ShellFollowCapture packs that binding into four-slot index and weight arrays and stores the race
 * positions at bind time. Whenever its change signature differs, ShellFollowSync moves each paint
 * vertex by the weighted movement of its race vertices, optionally smoothed. After following, and
 * in a deferred tick that skins the shell on the CPU, triangles below a cut height that are not
 * mostly arm- or shin-weighted are removed; the tick also drops stray islands, and every removed
 * index triple is recorded in m_whDead so ShellWaistHideRefilter can strip the same triangles from
 * a later rewrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Builds a one-line status from three parts: the last shell message, then the live shell
        /// mesh name and triangle count (index count divided by three) or "no shell", then the last
        /// wrap message.
        /// </summary>
        public string ShellInfo()
        {
            return RaceModel.LastShell + (m_shell != null && m_shell.sharedMesh != null ? "; live mesh "
                + m_shell.sharedMesh.name + " " + (m_shell.sharedMesh.triangles.Length / 3) + " tris" : "; no shell")
                + "; " + RaceModel.LastWrap;
        }

        /// <summary>ShellFollow seed: every paint vertex binds to the single race vertex given for it,
        /// weight 1.</summary>
        internal static List<KeyValuePair<int, float>[]> ShellFollowSeed(List<int> src)
        {
            // Entry i belongs to paint vertex i, so the list length must equal the shell's vertex
            // count or ShellFollowCapture refuses the binding; src values are used as race vertex
            // indices without a range check here.
            List<KeyValuePair<int, float>[]> bind = new List<KeyValuePair<int, float>[]>(src.Count);
            for (int i = 0; i < src.Count; i++)
                bind.Add(new[] { new KeyValuePair<int, float>(src[i], 1f) });
            return bind;
        }

        /// <summary>Averages two sparse skin bindings and keeps the four heaviest race bones,
        /// renormalised to unit weight.</summary>
        internal static KeyValuePair<int, float>[] MixBind(KeyValuePair<int, float>[] a,
            KeyValuePair<int, float>[] b)
        {
            // Each input weight is halved before being summed per key, so a key present in only
            // one binding keeps half its weight until renormalisation. Example: a = {5:1} and b =
            // {5:0.5, 7:0.5} give {5:0.75, 7:0.25}, which already sums to 1.
            Dictionary<int, float> d = new Dictionary<int, float>();
            if (a != null) foreach (KeyValuePair<int, float> wt in a)
                d[wt.Key] = d.TryGetValue(wt.Key, out float v) ? v + wt.Value * 0.5f : wt.Value * 0.5f;
            if (b != null) foreach (KeyValuePair<int, float> wt in b)
                d[wt.Key] = d.TryGetValue(wt.Key, out float v) ? v + wt.Value * 0.5f : wt.Value * 0.5f;
            List<KeyValuePair<int, float>> list = new List<KeyValuePair<int, float>>(d);
            // Sorted heaviest first so the trim below keeps the four largest; List.Sort is
            // unstable, so a tie at fourth place is broken arbitrarily.
            list.Sort((x, y) => y.Value.CompareTo(x.Value));
            if (list.Count > 4) list.RemoveRange(4, list.Count - 4);
            // Renormalise over the kept entries: trimming {0.4, 0.3, 0.2, 0.06, 0.04} to four
            // leaves a sum of 0.96, so 0.4 becomes about 0.417. Two null or empty inputs give an
            // empty array, and a zero sum gives zero weights.
            float sum = 0f;
            foreach (KeyValuePair<int, float> wt in list) sum += wt.Value;
            var arr = new KeyValuePair<int, float>[list.Count];
            for (int i = 0; i < list.Count; i++)
                arr[i] = new KeyValuePair<int, float>(list[i].Key, sum > 0f ? list[i].Value / sum : 0f);
            return arr;
        }

        /// <summary>
        /// Stores the packed binding that ShellFollowSync and ShellFollowProbe read later.
        /// </summary>
        private void ShellFollowCapture(SkinnedMeshRenderer race, Mesh shell,
            List<KeyValuePair<int, float>[]> bind, Vector3[] raceAt)
        {
            // All follow state is cleared first, so any early return leaves nothing bound and
            // ShellFollowSync returns at once. The empty signature also forces the next sync to
            // re-evaluate, because every real signature starts with on| or off|.
            m_sfIdx = null;
            m_sfW = null;
            m_sfBase = null;
            m_sfRaceAt = null;
            m_sfRace = null;
            m_sfShell = null;
            m_sfSig = "";
            if (shell == null || race == null || bind == null)
            {
                RaceModel.LastShellFollow = "no binding";
                return;
            }
            Vector3[] baseV = shell.vertices;
            // One binding per shell vertex is required; on a length mismatch, following stays
            // disabled.
            if (bind.Count != baseV.Length)
            {
                RaceModel.LastShellFollow = "binding " + bind.Count + " for " + baseV.Length
                    + " paint vertices (not followed)";
                return;
            }
            // Four slots per paint vertex, at v*4 to v*4+3. Bindings longer than four lose their
            // tail, and shorter or null ones are padded with index 0 and weight 0, which the
            // readers skip because they ignore weights that are not above zero.
            m_sfIdx = new int[baseV.Length * 4];
            m_sfW = new float[baseV.Length * 4];
            for (int v = 0; v < baseV.Length; v++)
            {
                var b = bind[v];
                for (int j = 0; j < 4; j++)
                {
                    bool set = b != null && j < b.Length;
                    m_sfIdx[v * 4 + j] = set ? b[j].Key : 0;
                    m_sfW[v * 4 + j] = set ? b[j].Value : 0f;
                }
            }
            // The shell's current vertices become the rest positions, and a copy of raceAt becomes
            // the reference that later race positions are compared against; the race mesh object
            // is kept so Sync can detect a swap.
            m_sfBase = baseV;
            m_sfRaceAt = (Vector3[])raceAt.Clone();
            m_sfRace = race.sharedMesh;
            m_sfShell = shell;
            RaceModel.LastShellFollow = "bound " + baseV.Length + " paint vertices";
        }

        /// <summary>Jacobi averaging of each paint vertex against its position-coincident
        /// neighbours, over the shell's own triangles. Smooths only what the followed surface
        /// adds on top of the bind position.</summary>
        private void SmoothFollow(Vector3[] d, int rounds)
        {
            // Smooths the per-vertex field d in place. Bind positions (m_sfBase) decide which
            // vertices share a location, so seams that are split in the mesh still smooth as one
            // point.
            int[] tris = m_sfShell.triangles;
            int n = d.Length;
            Vector3[] baseV = m_sfBase;
            Dictionary<long, int> repOf = new Dictionary<long, int>();
            int[] rep = new int[n];
            for (int v = 0; v < n; v++)
            {
                // Each bind position is quantised to a 1/20000 grid and the three cells are
                // hashed; the first vertex with a given key becomes the representative of every
                // later vertex with that key.
                long key = Mathf.RoundToInt(baseV[v].x * 20000f) * 73856093L
                    ^ Mathf.RoundToInt(baseV[v].y * 20000f) * 19349663L
                    ^ Mathf.RoundToInt(baseV[v].z * 20000f) * 83492791L;
                if (!repOf.TryGetValue(key, out int r))
                {
                    repOf[key] = v;
                    r = v;
                }
                rep[v] = r;
            }
            // Adjacency is built only for representatives: each triangle edge is remapped to
            // representatives, and edges that collapse to one point are skipped.
            HashSet<int>[] nb = new HashSet<int>[n];
            for (int v = 0; v < n; v++)
                if (rep[v] == v)
                    nb[v] = new HashSet<int>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                for (int e = 0; e < 3; e++)
                {
                    int a = rep[tris[t + e]];
                    int b = rep[tris[t + (e + 1) % 3]];
                    if (a != b)
                    {
                        nb[a].Add(b);
                        nb[b].Add(a);
                    }
                }
            }
            Vector3[] disp = new Vector3[n];
            for (int v = 0; v < n; v++)
                disp[v] = d[rep[v]];
            for (int round = 0; round < rounds; round++)
            {
                Vector3[] next = new Vector3[n];
                for (int v = 0; v < n; v++)
                {
                    if (rep[v] != v)
                        continue;
                    Vector3 avg = Vector3.zero;
                    foreach (int u in nb[v])
                        avg += disp[u];
                    // Jacobi step: it reads only the previous round's disp, so the order of
                    // updates does not matter. Example: own value 0 with neighbours 2 and 4 gives
                    // 0.5*0 + 0.5*3 = 1.5. A representative with no neighbours keeps its value.
                    next[v] = nb[v].Count > 0
                        ? 0.5f * disp[v] + 0.5f * avg / nb[v].Count
                        : disp[v];
                }
                // Copies are refreshed from their representative after each round; with zero
                // rounds the loop is skipped and the representative values are written back.
                for (int v = 0; v < n; v++)
                    if (rep[v] != v)
                        next[v] = next[rep[v]];
                disp = next;
            }
            for (int v = 0; v < n; v++)
                d[v] = disp[v];
        }

        /// <summary>Moves the paint vertices by the weighted displacement of their bound race
        /// vertices. The change signature includes the applied state, so a change there
        /// re-evaluates the following.</summary>
        private void ShellFollowSync()
        {
            // Does nothing unless a capture exists and the shell currently in use is the captured
            // mesh.
            if (m_sfShell == null || m_shellMesh != m_sfShell || m_sfBase == null)
                return;
            SkinnedMeshRenderer race = RaceBodyRenderer();
            // If the body renderer now uses a different race mesh, the stored indices and
            // reference positions no longer apply.
            if (race == null || race.sharedMesh != m_sfRace)
            {
                RaceModel.LastShellFollow = "race mesh changed since the paint was built (not followed)";
                return;
            }
            // The signature covers the follow switch, m_sqApplied, m_sqKey and the smoothing
            // rounds; if none of these changed since the last run, the mesh is left as it is.
            string sig = (RaceModel.ShellFollow ? "on|" : "off|") + m_sqApplied + "|" + m_sqKey
                + "|" + RaceModel.ShellFollowSmooth;
            if (sig == m_sfSig)
                return;
            // The signature is stored before the length check, so a vertex count mismatch is not
            // retried until the signature changes.
            m_sfSig = sig;
            Vector3[] cur = m_sfRace.vertices;
            if (cur.Length != m_sfRaceAt.Length)
                return;
            Vector3[] d = new Vector3[m_sfBase.Length];
            int moved = 0;
            float worst = 0f;
            Vector3[] field = new Vector3[d.Length];
            // For each paint vertex, delta is the weighted sum of how far each bound race vertex
            // moved from its capture position; empty slots and out-of-range indices add nothing.
            // Example: weights 0.75 and 0.25 on race vertices that moved 0.04 up and 0 give 0.03
            // up. With following off, every delta stays zero.
            for (int v = 0; v < d.Length; v++)
            {
                Vector3 delta = Vector3.zero;
                if (RaceModel.ShellFollow)
                    for (int j = 0; j < 4; j++)
                    {
                        float wt = m_sfW[v * 4 + j];
                        if (wt <= 0f)
                            continue;
                        int bi = m_sfIdx[v * 4 + j];
                        if (bi < 0 || bi >= cur.Length)
                            continue;
                        delta += wt * (cur[bi] - m_sfRaceAt[bi]);
                    }
                field[v] = delta;
            }
            // If smoothing fails, the failure is logged and the unsmoothed field is used.
            if (RaceModel.ShellFollow && RaceModel.ShellFollowSmooth > 0)
            {
                try
                {
                    SmoothFollow(field, RaceModel.ShellFollowSmooth);
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("RaceModel shellfollow smooth failed: " + e.Message);
                }
            }
            // Positions are rest plus delta, so switching following off writes the rest positions
            // back. Vertices moved by more than 1e-6 are counted, and the largest move is kept for
            // the status line.
            for (int v = 0; v < d.Length; v++)
            {
                Vector3 delta = field[v];
                d[v] = m_sfBase[v] + delta;
                float mag = delta.magnitude;
                if (mag > 1e-6f)
                {
                    moved++;
                    if (mag > worst)
                        worst = mag;
                }
            }
            // The vertices are written first so the waist hide tests the followed heights; bounds
            // are recalculated last so they cover the final positions.
            m_sfShell.vertices = d;
            try
            {
                ShellWaistHideAfterFollow(m_sfShell, d);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("RaceModel waist hide after follow failed: " + e.Message);
            }
            m_sfShell.RecalculateBounds();
            // The maximum is reported multiplied by 100 with one decimal; a move of 0.0123 shows
            // as 1.2.
            RaceModel.LastShellFollow = (RaceModel.ShellFollow ? "followed: " : "off: ") + moved + "/"
                + d.Length + " paint vertices moved, max " + (worst * 100f).ToString("0.0")
                + " bind units*100 (" + m_sqKey + ")";
            Jotunn.Logger.LogInfo("RaceModel shellfollow " + RaceModel.LastShellFollow);
        }

        /// <summary>Worst displacement of any paint vertex from exactly following its bound race
        /// vertices right now. No mutation: the probe reads the meshes only.</summary>
        public bool ShellFollowProbe(out int bound, out float worst, out string info)
        {
            // Returns false, with bound 0, when nothing is captured or when the shell or race
            // vertex count no longer matches the capture.
            bound = 0;
            worst = 0f;
            info = RaceModel.LastShellFollow;
            if (m_sfShell == null || m_sfBase == null || m_sfRace == null)
                return false;
            Vector3[] cur = m_sfRace.vertices;
            Vector3[] d = m_sfShell.vertices;
            if (d.Length != m_sfBase.Length || cur.Length != m_sfRaceAt.Length)
                return false;
            bound = d.Length;
            // Recomputes the unsmoothed target, rest plus weighted race movement, for each vertex
            // and compares it with what the shell holds. With smoothing on, or with the follow
            // switch off, the result therefore includes that intended difference.
            for (int v = 0; v < d.Length; v++)
            {
                Vector3 delta = Vector3.zero;
                for (int j = 0; j < 4; j++)
                {
                    float g4 = m_sfW[v * 4 + j];
                    if (g4 > 0f)
                        delta += g4 * (cur[m_sfIdx[v * 4 + j]] - m_sfRaceAt[m_sfIdx[v * 4 + j]]);
                }
                worst = Mathf.Max(worst, (d[v] - (m_sfBase[v] + delta)).magnitude);
            }
            return true;
        }

        /// <summary>Re-applies the waist hide to the vertices the shell is drawn with after
        /// following, and cuts again.</summary>
        private void ShellWaistHideAfterFollow(Mesh shell, Vector3[] nv)
        {
            // Needs a recorded cut height (m_whCutY not NaN), the waist hide switch and the arm
            // bone set; without them the followed shell keeps its triangles.
            if (shell == null || float.IsNaN(m_whCutY) || !RaceModel.WaistHideAll || m_whArm == null)
                return;
            // Only submesh 0 is filtered, and the bone weights must line up one-to-one with the
            // given vertices.
            int[] tris = shell.GetTriangles(0);
            BoneWeight[] w = shell.boneWeights;
            if (w.Length != nv.Length)
                return;
            List<int> keep = new List<int>(tris.Length);
            int dropped = 0;
            if (m_whDead == null) m_whDead = new HashSet<long>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // Heights here are the followed mesh-space y values in nv, compared against
                // m_whCutY; belt means the triangle's centroid lies below the cut.
                bool belt = (nv[a].y + nv[b].y + nv[c].y) / 3f < m_whCutY;
                // limb means the three vertices together carry at least 1.5 weight on arm bones,
                // or on shin bones, which is half on average. Example: arm weights 0.6, 0.5 and
                // 0.4 sum to 1.5, so the triangle is kept even below the cut.
                bool limb = SetWeight(w[a], m_whArm) + SetWeight(w[b], m_whArm) + SetWeight(w[c], m_whArm) >= 1.5f
                    || SetWeight(w[a], m_whShin) + SetWeight(w[b], m_whShin) + SetWeight(w[c], m_whShin) >= 1.5f;
                if (belt && !limb)
                {
                    dropped++;
                    // The exact index triple is recorded so ShellWaistHideRefilter can remove the
                    // triangle again if the triangle list is rewritten.
                    m_whDead.Add(WhKey(a, b, c));
                    continue;
                }
                keep.Add(a);
                keep.Add(b);
                keep.Add(c);
            }
            // The submesh is rewritten only when something was dropped.
            if (dropped > 0)
            {
                shell.SetTriangles(keep, 0);
                RaceModel.LastWaistHide = RaceModel.LastWaistHide + "; after follow " + dropped + " more dropped";
            }
        }

        /// <summary>Key of one vertex-index triple, in the order given.</summary>
        private static long WhKey(int a, int b, int c)
        {
            // Packs the three indices into 21-bit fields. Indices below 2,097,152 give distinct
            // keys, and the same triangle listed in a rotated order gets a different key.
            return (((long)a) << 42 | ((long)b) << 21 | (long)(c));
        }

        private void ShellWaistHideTick()
        {
            // Runs only once m_whTickFrame is set (non-zero) and that frame is reached; setting it
            // back to 0 ends the schedule.
            if (m_whTickFrame == 0 || Time.frameCount < m_whTickFrame)
                return;
            SkinnedMeshRenderer r = m_shell;
            Mesh mesh = m_shellMesh;
            if (r == null || mesh == null || r.sharedMesh != mesh || !((Component)r).gameObject.activeInHierarchy)
            {
                // While the shell renderer is missing, shows another mesh or is inactive, the tick
                // retries each frame, and it gives up 600 frames past the scheduled frame.
                if (Time.frameCount > m_whTickFrame + 600)
                    m_whTickFrame = 0;
                return;
            }
            // The schedule is cleared before the remaining checks, so a failed check below is not
            // retried.
            m_whTickFrame = 0;
            if (!RaceModel.WaistHideAll || m_whArm == null || m_whHipsIdx < 0 || m_whRefIdx < 0)
                return;

            Transform[] bones = r.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            if (m_whHipsIdx >= bones.Length || m_whRefIdx >= bones.Length
                || bones[m_whHipsIdx] == null || bones[m_whRefIdx] == null)
                return;
            // Each bone's bind-pose position is the inverse bindpose applied to the origin. The
            // ratio of the current world distance between the two bones to their bind distance
            // gives s, the scale of the drawn pose.
            float refDist = (bindposes[m_whRefIdx].inverse * new Vector4(0f, 0f, 0f, 1f)
                - bindposes[m_whHipsIdx].inverse * new Vector4(0f, 0f, 0f, 1f)).magnitude;
            if (refDist < 0.000001f)
                return;
            float s = (bones[m_whRefIdx].position - bones[m_whHipsIdx].position).magnitude / refDist;
            // cutY converts m_whHi through m_whUnit*100 and s, and the island pass uses the
            // inverse factor m_whUnit*100/s to report heights. Example: m_whUnit 0.5 and s 1 give
            // 50 per world unit, so m_whHi 10 puts the cut 0.2 above the bone at m_whHipsIdx.
            float cutY = bones[m_whHipsIdx].position.y + m_whHi / (m_whUnit * 100f) * s;
            BoneWeight[] w = mesh.boneWeights;
            int[] tris = mesh.GetTriangles(0);
            Vector3[] nv = mesh.vertices;
            if (nv.Length != w.Length)
                return;
            // The per-bone skinning matrix maps bind-space vertices into world space for the
            // current pose; a missing bone uses identity.
            Matrix4x4[] skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                skin[i] = bones[i] != null ? bones[i].localToWorldMatrix * bindposes[i] : Matrix4x4.identity;
            Vector3[] wpos = new Vector3[nv.Length];
            float[] wy = new float[nv.Length];
            // Blends up to four bone transforms by weight and divides by the total weight used, so
            // slots whose bone index is too large drop out without shrinking the result. A vertex
            // with no usable weight falls back to the renderer's own transform.
            for (int i = 0; i < nv.Length; i++)
            {
                BoneWeight bw = w[i];
                Vector3 sum = Vector3.zero;
                float tw = 0f;
                if (bw.weight0 > 0f && bw.boneIndex0 < bones.Length)
                {
                    sum += bw.weight0 * skin[bw.boneIndex0].MultiplyPoint3x4(nv[i]);
                    tw += bw.weight0;
                }
                if (bw.weight1 > 0f && bw.boneIndex1 < bones.Length)
                {
                    sum += bw.weight1 * skin[bw.boneIndex1].MultiplyPoint3x4(nv[i]);
                    tw += bw.weight1;
                }
                if (bw.weight2 > 0f && bw.boneIndex2 < bones.Length)
                {
                    sum += bw.weight2 * skin[bw.boneIndex2].MultiplyPoint3x4(nv[i]);
                    tw += bw.weight2;
                }
                if (bw.weight3 > 0f && bw.boneIndex3 < bones.Length)
                {
                    sum += bw.weight3 * skin[bw.boneIndex3].MultiplyPoint3x4(nv[i]);
                    tw += bw.weight3;
                }
                if (tw > 0.00001f)
                    sum /= tw;
                else
                    sum = ((Component)r).transform.TransformPoint(nv[i]);
                wpos[i] = sum;
                wy[i] = sum.y;
            }
            List<int> keep = new List<int>(tris.Length);
            int dropped = 0;
            if (m_whDead == null) m_whDead = new HashSet<long>();
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                // The same belt and limb rule as after following, but using world-space heights
                // from this frame's pose.
                bool belt = (wy[a] + wy[b] + wy[c]) / 3f < cutY;
                bool limb = SetWeight(w[a], m_whArm) + SetWeight(w[b], m_whArm) + SetWeight(w[c], m_whArm) >= 1.5f
                    || SetWeight(w[a], m_whShin) + SetWeight(w[b], m_whShin) + SetWeight(w[c], m_whShin) >= 1.5f;
                if (belt && !limb)
                {
                    dropped++;
                    m_whDead.Add(WhKey(a, b, c));
                    continue;
                }
                keep.Add(a);
                keep.Add(b);
                keep.Add(c);
            }
            int islands = 0;
            int islandDrops = 0;
            // The island pass runs on the surviving triangles; if it throws, the warning is logged
            // and the first-pass drops still apply.
            try
            {
                float hipsY = bones[m_whHipsIdx].position.y;
                float midY = bones[m_whRefIdx].position.y;
                HashSet<int> dropSet = WaistIslandPass(keep, wpos, w, bones, hipsY, midY, s, out islands, out islandDrops);
                if (dropSet != null && dropSet.Count > 0)
                {
                    List<int> kept = new List<int>(keep.Count);
                    for (int t = 0; t + 2 < keep.Count; t += 3)
                    {
                        // dropSet holds triangle positions within keep (t/3), not vertex indices.
                        if (dropSet.Contains(t / 3))
                        {
                            m_whDead.Add(WhKey(keep[t], keep[t + 1], keep[t + 2]));
                        }
                        else
                        {
                            kept.Add(keep[t]);
                            kept.Add(keep[t + 1]);
                            kept.Add(keep[t + 2]);
                        }
                    }
                    keep = kept;
                    dropped += islandDrops;
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("RaceModel waist islands failed: " + e.Message);
            }
            if (dropped > 0)
                mesh.SetTriangles(keep, 0);
            // Status line: island count and drops, the world cut height, the Hips bone height and
            // scale, and then the total dropped by both passes.
            string[] whParts = new string[14];
            whParts[0] = RaceModel.LastWaistHide;
            whParts[1] = "; islands ";
            whParts[2] = islands.ToString();
            whParts[3] = " (";
            whParts[4] = islandDrops.ToString();
            whParts[5] = " triangles dropped); drawn-pose cut at world y ";
            whParts[6] = cutY.ToString("0.000", CultureInfo.InvariantCulture);
            whParts[7] = " (Hips ";
            whParts[8] = bones[m_whHipsIdx].position.y.ToString("0.000", CultureInfo.InvariantCulture);
            whParts[9] = ", scale ";
            whParts[10] = s.ToString("0.000", CultureInfo.InvariantCulture);
            whParts[11] = "): ";
            whParts[GaNA] = dropped.ToString();
            whParts[HwLatAll] = " more dropped";
            RaceModel.LastWaistHide = String.Concat(whParts);
            Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastWaistHide);
        }

        /// <summary>
        /// Filters a triangle index list in place, removing every triple whose exact order matches
        /// a key in m_whDead.
        /// </summary>
        private void ShellWaistHideRefilter(List<int> keep)
        {
            // With nothing cut yet, the list stays unchanged, and only the first call after a cut
            // height exists adds a note.
            if (m_whDead == null || m_whDead.Count == 0)
            {
                if (!m_whCoverLogged && !float.IsNaN(m_whCutY))
                {
                    m_whCoverLogged = true;
                    RaceModel.LastWaistCover = RaceModel.LastWaistCover + " | cover rewrite: "
                        + (keep.Count / 3) + " triangles written, no cut recorded yet";
                }
                return;
            }
            int dropped = 0;
            List<int> kept = new List<int>(keep.Count);
            for (int t = 0; t + 2 < keep.Count; t += 3) {
                if (m_whDead.Contains(WhKey(keep[t], keep[t + 1], keep[t + 2])))
                {
                    dropped = dropped + 1;
                }
                else
                {
                    kept.Add(keep[t]);
                    kept.Add(keep[t + 1]);
                    kept.Add(keep[t + 2]);
                }
            }
            if (dropped > 0)
            {
                keep.Clear();
                keep.AddRange(kept);
            }
            // Reports once when nothing is re-cut, and every time something is. The written count
            // adds the drops back, giving the list's size before filtering.
            if (!m_whCoverLogged || dropped > 0)
            {
                m_whCoverLogged = true;
                RaceModel.LastWaistCover = RaceModel.LastWaistCover + " | cover rewrite: "
                    + (keep.Count / 3 + dropped) + " triangles written, " + dropped
                    + " of them were cut by the waist hide and are removed again";
                Jotunn.Logger.LogInfo("RaceModel waist hide: cover rewrite wrote "
                    + (keep.Count / 3 + dropped) + " triangles, " + dropped + " re-cut");
            }
        }

        /// <summary>
        /// Groups the kept triangles into connected pieces in world space and marks stray pieces.
        /// Returns the positions within keep of the triangles to drop, or null if there are none.
        /// </summary>
        private System.Collections.Generic.HashSet<int> WaistIslandPass(System.Collections.Generic.List<int> keep, Vector3[] wpos, BoneWeight[] w, Transform[] bones, float hipsY, float midY, float s, out int islandCount, out int dropTris) {
            FefRaceModelBody.bjk parent = new FefRaceModelBody.bjk();
            int triCount = keep.Count / 3;
            islandCount = 0;
            dropTris = 0;
            int vertCount = wpos.Length;
            // parent.parent starts with every vertex as its own entry; rkx is then called for each
            // vertex pair that should share a piece.
            parent.parent = new int[vertCount];
            for (int v = 0; v < vertCount; v++) {
                parent.parent[v] = v;
            }
            // Vertices in kept triangles whose world positions round to the same 1/300 cell are
            // joined with the first vertex seen there, so pieces split only by duplicated seam
            // vertices count as one.
            Dictionary<Vector3Int, int> weld = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < keep.Count; i++) {
                int vi = keep[i];
                Vector3Int cell = new Vector3Int(Mathf.RoundToInt(wpos[vi].x * 300f), Mathf.RoundToInt(wpos[vi].y * 300f), Mathf.RoundToInt(wpos[vi].z * 300f));
                int first;
                if (weld.TryGetValue(cell, out first))
                {
                    parent.rkx(vi, first);
                }
                else
                {
                    weld[cell] = vi;
                }
            }
            // Each triangle joins its second and third vertex with its first.
            for (int t = 0; t < triCount; t++) {
                parent.rkx(keep[t * 3], keep[t * 3 + 1]);
                parent.rkx(keep[t * 3], keep[t * 3 + 2]);
            }
            // Factor from world height offsets to the centimetre figures in the log; it is the
            // inverse of the factor used for the cut height in ShellWaistHideTick.
            float chest_cm = m_whUnit * 100f / s;
            Dictionary<int, int> idx_of_root = new Dictionary<int, int>();
            parent.tris = new List<int>();
            List<float> sumY = new List<float>();
            List<float> minY = new List<float>();
            List<float> maxY = new List<float>();
            List<float> sumArm = new List<float>();
            List<float> sumShin = new List<float>();
            List<bool> above_Mid = new List<bool>();
            List<Dictionary<int, float>> nb_Wt = new List<Dictionary<int, float>>();
            int[] ch_Idx = new int[triCount];
            // A piece is keyed by what rkw returns for the triangle's first vertex. The first
            // triangle with a new key appends one entry to each per-piece list, and parent.tris
            // holds each piece's triangle count.
            for (int t = 0; t < triCount; t++) {
                int va = keep[t * 3];
                int vb = keep[t * 3 + 1];
                int vc = keep[t * 3 + 2];
                int root = parent.rkw(va);
                int isl;
                if (!idx_of_root.TryGetValue(root, out isl))
                {
                    isl = parent.tris.Count;
                    idx_of_root[root] = isl;
                    parent.tris.Add(0);
                    sumY.Add(0f);
                    minY.Add(float.MaxValue);
                    maxY.Add(float.MinValue);
                    sumArm.Add(0f);
                    sumShin.Add(0f);
                    above_Mid.Add(false);
                    nb_Wt.Add(new Dictionary<int, float>());
                }
                ch_Idx[t] = isl;
                parent.tris[isl]++;
                float ya = wpos[va].y;
                float yb = wpos[vb].y;
                float yc = wpos[vc].y;
                sumY[isl] += (ya + yb + yc) / 3f;
                minY[isl] = Mathf.Min(minY[isl], Mathf.Min(ya, Mathf.Min(yb, yc)));
                maxY[isl] = Mathf.Max(maxY[isl], Mathf.Max(ya, Mathf.Max(yb, yc)));
                // The arm and shin sums add each triangle's mean set weight, so dividing by the
                // triangle count later gives a per-piece average.
                sumArm[isl] += (SetWeight(w[va], m_whArm) + SetWeight(w[vb], m_whArm) + SetWeight(w[vc], m_whArm)) / 3f;
                sumShin[isl] += (SetWeight(w[va], m_whShin) + SetWeight(w[vb], m_whShin) + SetWeight(w[vc], m_whShin)) / 3f;
                // aboveMid marks a piece that has any vertex at or above midY.
                if (Mathf.Max(ya, Mathf.Max(yb, yc)) >= midY)
                {
                    above_Mid[isl] = true;
                }
                // The bone weights of all vertices are summed per bone so the log can name the
                // piece's dominant bone.
                for (int k = 0; k < 3; k++) {
                    int vert = new[] { va, vb, vc }[k];
                    BoneWeight bw = w[vert];
                    AddBw(nb_Wt[isl], bw.boneIndex0, bw.weight0);
                    AddBw(nb_Wt[isl], bw.boneIndex1, bw.weight1);
                    AddBw(nb_Wt[isl], bw.boneIndex2, bw.weight2);
                    AddBw(nb_Wt[isl], bw.boneIndex3, bw.weight3);
                }
            }
            islandCount = parent.tris.Count;
            HashSet<int> dead_Roots = new HashSet<int>();
            StringBuilder log = new StringBuilder();
            CultureInfo inv = CultureInfo.InvariantCulture;
            List<int> isl_Order = new List<int>();
            for (int i = 0; i < parent.tris.Count; i++) { isl_Order.Add(i); }
            // Pieces are visited in the order parent.rky gives; that order only affects which
            // pieces are logged.
            isl_Order.Sort(parent.rky);
            log.Append("waist islands (cm above Hips, mid-chest at "
                + ((midY - hipsY) * chest_cm).ToString("0.0", inv) + ", islands "
                + (RaceModel.WaistHideIslands ? "ON" : "off") + "): " + parent.tris.Count
                + " components of " + triCount + " triangles;");
            int shown = 0;
            foreach (int c in isl_Order) {
                // A piece is stray when its average arm and shin weights are both below 0.5 and it
                // never reaches midY. It is dropped only when the islands switch is on; otherwise
                // it is just logged.
                bool stray = sumArm[c] / parent.tris[c] < 0.5f && sumShin[c] / parent.tris[c] < 0.5f
                    && !above_Mid[c];
                if (stray && RaceModel.WaistHideIslands)
                {
                    dead_Roots.Add(c);
                }
                string bone = "?";
                float best = -1f;
                foreach (KeyValuePair<int, float> wt in nb_Wt[c]) {
                    if (wt.Value > best && wt.Key >= 0 && wt.Key < bones.Length && bones[wt.Key] != null)
                    {
                        best = wt.Value;
                        bone = bones[wt.Key].name;
                    }
                }
                // The first 14 visited pieces are logged, plus every stray, up to 40 entries in
                // total.
                if (shown < 14 || stray)
                {
                    shown++;
                    if (shown <= 40)
                    {
                        log.Append(" [" + parent.tris[c] + " tri, centre "
                            + ((sumY[c] / parent.tris[c] - hipsY) * chest_cm).ToString("0.0", inv) + ", "
                            + ((minY[c] - hipsY) * chest_cm).ToString("0.0", inv) + ".."
                            + ((maxY[c] - hipsY) * chest_cm).ToString("0.0", inv) + ", " + bone + ", arm "
                            + (sumArm[c] / parent.tris[c]).ToString("0.00", inv) + " shin "
                            + (sumShin[c] / parent.tris[c]).ToString("0.00", inv) + ", aboveMid " + above_Mid[c]
                            + (stray ? ", STRAY" : "") + "]");
                    }
                }
            }
            RaceModel.LastWaistIslands = log.ToString();
            Jotunn.Logger.LogInfo("RaceModel " + RaceModel.LastWaistIslands);
            // Null tells the caller to leave keep untouched.
            if (dead_Roots.Count == 0)
            {
                return null;
            }
            HashSet<int> dt = new HashSet<int>();
            for (int t = 0; t < triCount; t++) {
                if (dead_Roots.Contains(ch_Idx[t]))
                {
                    dt.Add(t);
                }
            }
            dropTris = dt.Count;
            return dt;
        }

        /// <summary>
        /// Accumulates weight per bone index; zero or negative weights are skipped so that empty
        /// slots don't add an entry for bone index 0.
        /// </summary>
        private static void AddBw(Dictionary<int, float> d, int bi, float wt)
        {
            if (wt <= 0f)
            {
                return;
            }
            float have;
            d.TryGetValue(bi, out have);
            d[bi] = have + wt;
        }

        /// <summary>
        /// Sums the weights of the slots whose bone index is flagged in inBone; indices outside the
        /// array count as not in the set. Example: slots (3, 0.7) and (9, 0.3) with only bone 3
        /// flagged give 0.7.
        /// </summary>
        private static float SetWeight(BoneWeight b, bool[] inBone)
        {
            float sum = 0f;
            int n = inBone.Length;
            if (b.boneIndex0 >= 0 && b.boneIndex0 < n && inBone[b.boneIndex0])
            {
                sum += b.weight0;
            }
            if (b.boneIndex1 >= 0 && b.boneIndex1 < n && inBone[b.boneIndex1])
            {
                sum += b.weight1;
            }
            if (b.boneIndex2 >= 0 && b.boneIndex2 < n && inBone[b.boneIndex2])
            {
                sum += b.weight2;
            }
            if (b.boneIndex3 >= 0 && b.boneIndex3 < n && inBone[b.boneIndex3])
            {
                sum += b.weight3;
            }
            return sum;
        }
    }
}
