/*
 * Fits a worn helmet to a race model's head and logs measurements of the result. GfHeadMaps
 * samples the vanilla body head and the race instance's heads into two maps around one shared
 * axis, caching them by version. FitRigidHelmet then either hands the helmet to the wrap path or
 * moves each readable rigid helmet vertex from the vanilla skull onto the race skull in the Head
 * bone's frame. It stores each original mesh in m_rigid, and the socket's pre-fit transform in
 * m_helmFitPos and m_helmFitScale, so DropRigid can restore them. Ring-fit results are kept per
 * key in a static log that RingFitReport returns and appends to a file.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace FairyRace
{
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Builds or reuses m_headVan and m_headRace and returns true only when both exist. They
        /// are reused while m_headVer still equals RaceModel.GfHeadVer.
        /// </summary>
        private bool GfHeadMaps()
        {
            if (m_headVan != null && m_headRace != null && m_headVer == RaceModel.GfHeadVer)
            {
                return true;
            }
            // The version is recorded and both maps are nulled before building, so any failed
            // build leaves both null and the next call tries again.
            m_headVer = RaceModel.GfHeadVer;
            m_headVan = m_headRace = null;
            float spacing = RaceModel.GfHeadSpacingCm;
            Mesh bodyMesh = m_body.sharedMesh;
            Mesh source = FefHeadSculpt.SourceOf(bodyMesh);
            // The source mesh is sampled only if it is readable and its bind pose count matches
            // the body's bone count, so it can be posed with the body's bones. Otherwise the
            // current body mesh is sampled.
            bool useSource = source != null && source.isReadable && source.bindposes.Length == m_body.bones.Length;
            // The label only feeds m_headVanMesh, which ends the helmfit summary line in
            // FitRigidHelmet.
            string label = !useSource
                ? (bodyMesh != null ? bodyMesh.name : "?") + (source != null ? " (sculpted, source not usable)" : "")
                : source.name + " (source of sculpted " + bodyMesh.name + ", " + bodyMesh.vertexCount + " vertices)";
            m_headVanMesh = label + " " + (useSource ? source : bodyMesh).vertexCount + " vertices";

            var vanPoints = new List<Vector3>();
            // Only this call supplies the frame matrices and the found flag. When no head is
            // found, no maps are built and the method returns false.
            GfHeadPoints(m_body, vanPoints, out Matrix4x4 toFrame, out Matrix4x4 fromFrame, out bool found, useSource ? source : null, spacing);
            if (!found)
            {
                return false;
            }
            // The axis is derived from the two frame matrices. A near-zero length gives no usable
            // direction, so the build fails rather than normalising a zero vector.
            Vector3 axis = -toFrame.MultiplyPoint3x4(fromFrame.inverse.MultiplyPoint3x4(Vector3.zero));
            if (axis.sqrMagnitude < 1e-12f)
            {
                return false;
            }
            axis.Normalize();

            var racePoints = new List<Vector3>();
            // Race head points are gathered from every skinned renderer under m_inst, inactive
            // ones included, with no source mesh, so the current meshes are sampled.
            foreach (SkinnedMeshRenderer smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                GfHeadPoints(smr, racePoints, out _, out _, out _, null, spacing);
            }
            // Both maps are built around the same axis, so a direction sampled in one can be
            // compared with the same direction in the other.
            m_headVan = GfHeadMap(vanPoints, axis);
            m_headRace = GfHeadMap(racePoints, axis);
            return m_headVan != null && m_headRace != null;
        }

        /// <summary>
        /// Writes one diagnostic log line about a helmet instance, its socket and each renderer
        /// under it. The tag only labels the phase in the output.
        /// </summary>
        private void DumpHelmet(GameObject inst, Transform socket, int wrapMode, bool wrapOn, string tag = "pre")
        {
            // The Head bone is found by name; without it the per-renderer vertex bounds are
            // skipped.
            Transform head = m_body.bones.FirstOrDefault(t => t != null && t.name == "Head");

            // Formats a vector as whole millimetres, treating input as metres, with invariant
            // culture: (0.0123, 0.2, -0.05) gives "(12,200,-50)".
            string Mm(Vector3 x)
            {
                return "(" + (x.x * 1000f).ToString("0", CultureInfo.InvariantCulture) + ","
                       + (x.y * 1000f).ToString("0", CultureInfo.InvariantCulture) + ","
                       + (x.z * 1000f).ToString("0", CultureInfo.InvariantCulture) + ")";
            }

            var sb = new StringBuilder("helmdump " + (m_race ?? "?") + " " + inst.name + ": wrapMode " + wrapMode
                                       + " wrapOn " + wrapOn + " gfRay " + RaceModel.GfRay
                                       + " socket " + (socket == null ? "null" : socket.name)
                                       + " m_inst " + (m_inst != null) + " head " + (head != null));
            if (head != null)
            {
                sb.Append(" headLossy " + head.lossyScale.ToString("0.000"));
            }
            if (socket != null)
            {
                sb.Append(" socketLocal pos " + socket.localPosition.ToString("0.000") + " scale " + socket.localScale.ToString("0.000")
                          + " lossy " + socket.lossyScale.ToString("0.000"));
            }
            foreach (Renderer renderer in inst.GetComponentsInChildren<Renderer>(true))
            {
                string path = "";
                // The path climbs from the renderer up to, but not including, the helmet's parent,
                // prepending each name so the helmet instance comes first.
                for (Transform t = renderer.transform; t != null && t != inst.transform.parent; t = t.parent)
                {
                    path = t.name + "[p" + t.localPosition.ToString("0.000") + " r" + t.localEulerAngles.ToString("0")
                           + " s" + t.localScale.ToString("0.000") + "]/" + path;
                }
                Mesh mesh = null;
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter != null)
                {
                    mesh = filter.sharedMesh;
                }
                SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
                // When the renderer is skinned, its shared mesh replaces any MeshFilter mesh found
                // above.
                if (skinned != null)
                {
                    mesh = skinned.sharedMesh;
                }
                sb.Append("; " + renderer.GetType().Name + " " + path + " verts " + (mesh != null ? mesh.vertexCount : -1));
                if (mesh != null && head != null)
                {
                    var verts = new List<Vector3>();
                    if (skinned != null)
                    {
                        // Skinned meshes are baked into a temporary mesh to get posed vertices.
                        // updateWhenOffscreen is forced on for the bake and then restored, and the
                        // temporary mesh is destroyed.
                        var baked = new Mesh();
                        bool offscreen = skinned.updateWhenOffscreen;
                        skinned.updateWhenOffscreen = true;
                        skinned.BakeMesh(baked, true);
                        baked.GetVertices(verts);
                        Destroy(baked);
                        skinned.updateWhenOffscreen = offscreen;
                    }
                    else if (mesh.isReadable)
                    {
                        // Unreadable static meshes leave verts empty, which logs "headframe n/a".
                        mesh.GetVertices(verts);
                    }
                    // The bounds start at plus and minus 1e9 so the first vertex replaces both.
                    Vector3 min = new Vector3(1e+09f, 1e+09f, 1e+09f);
                    Vector3 max = -min;
                    for (int i = 0; i < verts.Count; i++)
                    {
                        // Each vertex goes to world space, then into Head-local space, then is
                        // multiplied by the head's x lossy scale to undo that scale. For example,
                        // local 0.2 with scale 0.5 becomes 0.1, which Mm shows as 100.
                        Vector3 p = head.InverseTransformPoint(renderer.transform.TransformPoint(verts[i])) * head.lossyScale.x;
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                    sb.Append(verts.Count > 0 ? " headframe(" + tag + ") mm min " + Mm(min) + " max " + Mm(max) : " headframe n/a (unreadable)");
                }
            }
            Logger.LogInfo("RaceModel " + sb);
        }

        /// <summary>
        /// Decides whether the current helmet is wrapped, fitted rigidly or left on its socket. It
        /// fits only pieces not yet in m_rigid and undoes earlier fits when fitting is off or the
        /// wrap version changes.
        /// </summary>
        private void FitRigidHelmet()
        {
            if (m_rigid.Count > 0)
            {
                // Entries whose MeshFilter has been destroyed are purged and their fitted copies
                // destroyed. ToList snapshots the keys so the dictionary can be modified in the
                // loop.
                foreach (MeshFilter gone in m_rigid.Keys.Where(x => x == null).ToList())
                {
                    KeyValuePair<Mesh, Mesh> pair = m_rigid[gone];
                    if (pair.Value != null)
                    {
                        Destroy(pair.Value);
                    }
                    m_rigid.Remove(gone);
                }
            }
            if (m_rigidSmr.Count > 0)
            {
                // Destroyed skinned renderers are dropped the same way; these entries hold no mesh
                // copy to free.
                foreach (SkinnedMeshRenderer gone in m_rigidSmr.Keys.Where(x => x == null).ToList())
                {
                    m_rigidSmr.Remove(gone);
                }
            }

            GameObject helm = m_vis != null ? m_vis.m_helmetItemInstance : null;
            Transform socket = m_vis != null ? m_vis.m_helmet : null;

            // wrapMode comes from the race prefab. 0 means no wrap, and 2 marks the open wrap
            // tracked by m_wrapOpenNow.
            int wrapMode = FefGearModels.HelmWrapModeFor(m_race == null ? null : RaceModel.PrefabFor(m_race, m_model), out _);
            if (wrapMode == 0 && RaceModel.HelmFaceAlways && !FefGearModels.HelmWrapDev && FefGearModels.HelmWrapTable && helm != null && m_race != null)
            {
                // A null prefab is looked up as an empty string. Mode 2 is forced only for listed
                // prefabs whose helmet has a skinned renderer.
                if (FefGearModels.HelmFaceSkinnedRows.Contains(RaceModel.PrefabFor(m_race, m_model) ?? "")
                    && helm.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                {
                    wrapMode = 2;
                }
            }
            if (m_vis != null)
            {
                // The per-item adjustment runs last, so it sees any forced mode.
                wrapMode = RaceModel.HelmWrapEffective(wrapMode, m_vis.m_helmetItem);
            }
            bool wrap = wrapMode != 0;
            m_wrapOpenNow = wrapMode == 2;
            m_wrapDropNow = FefGearModels.HelmWrapDropFor(m_race == null ? null : RaceModel.PrefabFor(m_race, m_model));

            // The dump runs once per helmet instance id. Exceptions become warnings so a logging
            // failure never stops the fit.
            if (helm != null && m_body != null && m_helmDumped != helm.GetInstanceID())
            {
                m_helmDumped = helm.GetInstanceID();
                try
                {
                    DumpHelmet(helm, socket, wrapMode, wrap, "pre");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("RaceModel helmdump failed: " + ex.Message);
                }
            }

            // With neither ray fitting nor wrap enabled, or with any required object missing,
            // earlier fits and the socket transform are restored before returning.
            if (!(RaceModel.GfRay || wrap) || helm == null || socket == null || m_inst == null || m_body == null)
            {
                if (m_rigid.Count > 0 || m_rigidSmr.Count > 0 || m_helmFitSet)
                {
                    DropRigid(true);
                }
                return;
            }
            // A new wrap version discards existing fits so the code below rebuilds them under the
            // new settings.
            if (m_helmWrapVer != RaceModel.HelmWrapVer)
            {
                m_helmWrapVer = RaceModel.HelmWrapVer;
                if (m_rigid.Count > 0 || m_rigidSmr.Count > 0 || m_helmFitSet)
                {
                    DropRigid(true);
                }
            }

            // Only filters with a mesh and a MeshRenderer on the same object are candidates.
            MeshFilter[] filters = helm.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f != null && f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
                .ToArray();
            // Skinned pieces are considered only in wrap mode with m_rest present, and never twice
            // once recorded in m_rigidSmr.
            SkinnedMeshRenderer[] skinned = !wrap || m_rest == null
                ? new SkinnedMeshRenderer[0]
                : helm.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .Where(s => s != null && s.sharedMesh != null && !m_rigidSmr.ContainsKey(s))
                    .ToArray();
            // Nothing new to do: every filter is already fitted and no skinned piece is pending.
            // This also returns when both arrays are empty.
            if (filters.All(f => m_rigid.ContainsKey(f)) && skinned.Length == 0)
            {
                return;
            }
            if (wrap)
            {
                // m_wrapSmrs is set before the wrap call, which receives only the filters.
                m_wrapSmrs = skinned;
                FitHelmetWrap(helm, socket, filters);
                return;
            }
            if (filters.Length == 0)
            {
                return;
            }

            // If any unfitted piece is unreadable, the rigid fit is skipped entirely and the
            // socket fit stays. A measurement line is logged once per helmet instance.
            if (filters.Any(f => !m_rigid.ContainsKey(f) && !f.sharedMesh.isReadable))
            {
                RaceModel.LastHelm = "helmfit " + helm.name + ": a mesh is not readable, socket fit kept";
                if (m_helmMeasured != helm.GetInstanceID())
                {
                    m_helmMeasured = helm.GetInstanceID();
                    try
                    {
                        Transform head = m_body.bones.FirstOrDefault(t => t != null && t.name == "Head");
                        string info = "";
                        if (head != null)
                        {
                            // Converts Head-local units to centimetres, with a floor against zero
                            // scale: 0.12 local at lossy scale 0.9 gives 10.8 cm.
                            float toCm = 100f * Mathf.Max(1e-06f, head.lossyScale.x);
                            info = " head bone lossyScale " + head.lossyScale.ToString("0.000")
                                   + " (hips scale " + (m_rest != null ? m_rest.HipsScale.ToString("0.00") : "?")
                                   + "); socket localScale " + socket.localScale.ToString("0.000")
                                   + " localPos " + socket.localPosition.ToString("0.000");
                            foreach (MeshFilter piece in filters)
                            {
                                Bounds bounds = piece.sharedMesh.bounds;
                                Matrix4x4 toHead = head.worldToLocalMatrix * piece.transform.localToWorldMatrix;
                                Vector3 min = new Vector3(1e+09f, 1e+09f, 1e+09f);
                                Vector3 max = -min;
                                // Bits 0, 1 and 2 of the corner index pick the sign of x, y and z.
                                // Corner 5 (binary 101) is (+x, -y, +z).
                                for (int corner = 0; corner < 8; corner++)
                                {
                                    Vector3 p = toHead.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                                    min = Vector3.Min(min, p);
                                    max = Vector3.Max(max, p);
                                }
                                info += "; piece " + piece.name + " (" + piece.sharedMesh.name + ", readable " + piece.sharedMesh.isReadable
                                        + ") bounds in Head frame cm min " + (min * toCm).ToString("0.0")
                                        + " max " + (max * toCm).ToString("0.0");
                            }
                            // This call may build the head maps as a side effect, so a later rigid
                            // fit can reuse them.
                            if (GfHeadMaps())
                            {
                                info += "; skull centre cm vanilla " + (m_headVan.C * toCm).ToString("0.0")
                                        + " race " + (m_headRace.C * toCm).ToString("0.0")
                                        + "; head height above joint cm vanilla " + (m_headVan.H * toCm).ToString("0.0")
                                        + " race " + (m_headRace.H * toCm).ToString("0.0");
                            }
                            info += "; body renderer bounds size " + m_body.bounds.size.ToString("0.00");
                        }
                        Logger.LogInfo("RaceModel helmmeasure " + (m_race ?? "?") + " " + helm.name + ":" + info);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("RaceModel helmmeasure failed: " + ex.Message);
                    }
                }
                return;
            }

            // The rigid fit needs both maps; without them the socket fit is kept.
            if (!GfHeadMaps())
            {
                RaceModel.LastHelm = "helmfit " + helm.name + ": no head map (vanilla or race head not readable), socket fit kept";
                return;
            }
            Transform headBone = m_body.bones.FirstOrDefault(t => t != null && t.name == "Head");
            if (headBone == null)
            {
                return;
            }
            // On the first fit, the socket's current position and scale are saved and reset to its
            // home values, because the vertex fit replaces the socket's scaling. DropRigid puts
            // the saved values back.
            int home = m_homes.FindIndex(h => h.T == socket);
            if (home >= 0 && !m_helmFitSet)
            {
                m_helmFitPos = socket.localPosition;
                m_helmFitScale = socket.localScale;
                m_helmFitSet = true;
                socket.localPosition = m_homes[home].Pos;
                socket.localScale = m_homes[home].Scale;
            }
            float cm = 100f * Mathf.Max(1e-06f, headBone.lossyScale.x);
            string Cm(Vector3 v) => (v * cm).ToString("0.0");
            GfHead van = m_headVan;
            GfHead race = m_headRace;

            foreach (MeshFilter piece in filters)
            {
                // Pieces already fitted keep their existing copy.
                if (m_rigid.ContainsKey(piece))
                {
                    continue;
                }
                Mesh original = piece.sharedMesh;
                // toHead takes piece-local vertices into the Head bone's frame, and fromHead
                // brings the moved points back.
                Matrix4x4 toHead = headBone.worldToLocalMatrix * piece.transform.localToWorldMatrix;
                Matrix4x4 fromHead = toHead.inverse;
                Vector3[] verts = original.vertices;
                Vector3[] moved = new Vector3[verts.Length];
                var clearance = new List<float>();
                var upper = new List<float>();
                var lower = new List<float>();
                float largest = 0f;
                int insideCarried = 0;
                int insideFitted = 0;
                for (int v = 0; v < verts.Length; v++)
                {
                    Vector3 p = toHead.MultiplyPoint3x4(verts[v]);
                    Vector3 offset = p - van.C;
                    float dist = offset.magnitude;
                    // A vertex at the vanilla skull centre has no direction, so it is kept as is
                    // and left out of the statistics.
                    if (dist < 1e-07f)
                    {
                        moved[v] = verts[v];
                        continue;
                    }
                    Vector3 dir = offset / dist;
                    // The vertex keeps its clearance over the vanilla head in its direction and is
                    // placed at that clearance over the race head. With distance 0.12, vanilla
                    // radius 0.10 and race radius 0.09, the gap is 0.02 and onRace lies 0.11 from
                    // race.C.
                    float vanRadius = GfHeadSample(van, dir);
                    float raceRadius = GfHeadSample(race, dir);
                    float gap = dist - vanRadius;
                    Vector3 onRace = race.C + dir * (raceRadius + gap);
                    // lat is the angle in degrees between the direction and the shared axis; 0
                    // lies along the axis.
                    float lat = Mathf.Acos(Mathf.Clamp(Vector3.Dot(dir, van.Axis), -1f, 1f)) * Mathf.Rad2Deg;
                    float weight = 1f;
                    if (RaceModel.GfHeadFadeLat1 > RaceModel.GfHeadFadeLat0)
                    {
                        // Full weight up to Lat0, falling linearly to none at Lat1: with 60..100,
                        // lat 80 gives weight 0.5. If Lat1 is not above Lat0, every vertex gets
                        // full weight.
                        weight = 1f - Mathf.Clamp01((lat - RaceModel.GfHeadFadeLat0) / (RaceModel.GfHeadFadeLat1 - RaceModel.GfHeadFadeLat0));
                    }
                    Vector3 fitted = Vector3.Lerp(p, onRace, weight);
                    moved[v] = fromHead.MultiplyPoint3x4(fitted);
                    clearance.Add(gap * cm);
                    (lat < 90f ? upper : lower).Add((raceRadius - vanRadius) * cm);
                    largest = Mathf.Max(largest, (fitted - p).magnitude * cm);
                    // The two inside counts compare the unmoved and fitted positions against the
                    // race head surface; they only feed the log line.
                    Vector3 carried = p - race.C;
                    float carriedDist = carried.magnitude;
                    if (carriedDist > 1e-07f && carriedDist < GfHeadSample(race, carried / carriedDist))
                    {
                        insideCarried++;
                    }
                    Vector3 placed = fitted - race.C;
                    float placedDist = placed.magnitude;
                    if (placedDist > 1e-07f && placedDist < GfHeadSample(race, placed / placedDist))
                    {
                        insideFitted++;
                    }
                }
                // The fitted vertices go into a copy, and only this filter's shared mesh is
                // swapped. The original is stored with the copy so DropRigid can restore it and
                // destroy the copy.
                Mesh fittedMesh = Instantiate(original);
                fittedMesh.name = original.name + "_helm";
                fittedMesh.vertices = moved;
                fittedMesh.RecalculateBounds();
                piece.sharedMesh = fittedMesh;
                m_rigid[piece] = new KeyValuePair<Mesh, Mesh>(original, fittedMesh);

                // The summary goes into LastHelm and GfRayLog and to the log. The socket scale
                // ratio shows "?" when there is no home or the home x scale is near zero.
                RaceModel.LastHelm = "helmfit " + (m_race ?? "?") + " " + helm.name + "/" + piece.name + ": " + verts.Length
                    + " vertices; skull centre cm (Head bone frame) vanilla " + Cm(van.C) + " race " + Cm(race.C)
                    + "; head height above the joint cm vanilla " + (van.H * cm).ToString("0.0", CultureInfo.InvariantCulture)
                    + " race " + (race.H * cm).ToString("0.0", CultureInfo.InvariantCulture)
                    + "; head vertices vanilla " + van.N + " (cells measured " + van.Measured + "/" + (GfHLat * GfHLon)
                    + ") race " + race.N + " (cells " + race.Measured
                    + "); vertex clearance over the vanilla head cm p5/p50/p95 " + GfP(clearance)
                    + "; race minus vanilla head radius cm upper half " + GfP(upper) + " lower half " + GfP(lower)
                    + "; largest move " + largest.ToString("0.0", CultureInfo.InvariantCulture)
                    + " cm; vertices inside the race head: carried " + insideCarried + ", fitted " + insideFitted
                    + "; socket fit it replaces: scale "
                    + (home >= 0 && m_homes[home].Scale.x > 1e-06f
                        ? (m_helmFitScale.x / m_homes[home].Scale.x).ToString("0.00", CultureInfo.InvariantCulture)
                        : "?")
                    + "; fade " + RaceModel.GfHeadFadeLat0 + ".." + RaceModel.GfHeadFadeLat1 + " pct " + RaceModel.GfHeadPct
                    + " grid " + GfHLat + "x" + GfHLon + "; vanilla head mesh " + m_headVanMesh;
                RaceModel.GfRayLog.Add(RaceModel.LastHelm);
                Logger.LogInfo("RaceModel " + RaceModel.LastHelm);
            }
        }

        /// <summary>
        /// Undoes all helmet fits. It restores original meshes and destroys the copies, and writes
        /// saved vertices and submesh triangles back into skinned meshes. When socketToo is set, it
        /// restores the saved socket transform, but only if one was saved and the socket still has
        /// a home entry. m_helmFitSet is cleared in every case.
        /// </summary>
        private void DropRigid(bool socketToo)
        {
            foreach (KeyValuePair<MeshFilter, KeyValuePair<Mesh, Mesh>> entry in m_rigid)
            {
                if (entry.Key != null)
                {
                    entry.Key.sharedMesh = entry.Value.Key;
                }
                if (entry.Value.Value != null)
                {
                    Destroy(entry.Value.Value);
                }
            }
            m_rigid.Clear();
            foreach (KeyValuePair<SkinnedMeshRenderer, SmrSave> entry in m_rigidSmr)
            {
                if (entry.Key == null || entry.Value == null || entry.Key.sharedMesh == null)
                {
                    continue;
                }
                Mesh mesh = entry.Key.sharedMesh;
                mesh.vertices = entry.Value.V;
                // The submesh count is set first so that every saved triangle index i exists when
                // SetTriangles writes it.
                mesh.subMeshCount = entry.Value.T.Length;
                for (int i = 0; i < entry.Value.T.Length; i++)
                {
                    mesh.SetTriangles(entry.Value.T[i], i);
                }
                mesh.RecalculateBounds();
            }
            m_rigidSmr.Clear();
            if (socketToo && m_helmFitSet && m_vis != null && m_vis.m_helmet != null && m_homes.Any(x => x.T == m_vis.m_helmet))
            {
                m_vis.m_helmet.localPosition = m_helmFitPos;
                m_vis.m_helmet.localScale = m_helmFitScale;
            }
            m_helmFitSet = false;
        }

        /// <summary>
        /// Computes ring-fit girth pairs for one gear piece against the body, records the log text
        /// under the current fit key, and logs the score.
        /// </summary>
        private Dictionary<string, FefGearSqueezeMath.GirthPair> RingFitFor(SqSkinned gs, SqSkinned vs, Dictionary<string, FefGearSqueezeMath.GirthPair> pairs, string piece)
        {
            Dictionary<string, FefGearSqueezeMath.GirthBone> bones = GirthBones(vs);
            string[] segments = FefGearSqueezeMath.NearestSegments(gs.V, GirthWithSinks(vs, bones));
            TrunkNames(segments);
            FefGearSqueezeMath.GirthBone trunk = TrunkBone(vs, bones);
            Dictionary<string, FefGearSqueezeMath.GirthPair> fit =
                FefGearSqueezeMath.RingFitPairs(gs.V, segments, pairs, trunk, piece, out float score, out string log);
            string key = (FitKeyNow ?? m_race) + "|" + FitKeyArm;
            log = "== " + key + " " + (m_race ?? "?") + (m_model == 1 ? "_f" : "_m") + "\n" + log;
            s_ringFitLog.TryGetValue(key, out string prior);
            // The new log is appended to the prior entry unless that entry already has a RINGFIT
            // section for this piece. In that case the whole entry is replaced by the new log.
            s_ringFitLog[key] = (prior != null && !prior.Contains("RINGFIT " + piece + " ") ? prior : "") + log;
            Logger.LogInfo("RaceModel ringfit " + m_race + (m_model == 1 ? "_f" : "_m") + " " + piece + " S "
                           + score.ToString("0.000", CultureInfo.InvariantCulture));
            return fit;
        }

        /// <summary>
        /// Returns the logged ring-fit text for the current key, or a hint when none exists, and
        /// appends it to fef-ringfit.txt under the BepInEx root. Write errors are ignored so the
        /// report is still returned.
        /// </summary>
        public string RingFitReport()
        {
            string key = (FitKeyNow ?? m_race) + "|" + FitKeyArm;
            string report = s_ringFitLog.TryGetValue(key, out string logged)
                ? logged
                : "no ring-fit computed for " + key + " (RingFit " + (RaceModel.RingFitOn(FitKeyArm) ? "on" : "off")
                  + "; equip a bronze, iron, padded or carapace piece after `gearfit ringfit on`)\n";
            try
            {
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "fef-ringfit.txt"), report);
            }
            catch (Exception)
            {
            }
            return report;
        }

        /// <summary>
        /// Clears the ring-fit log and the ring surface cache together.
        /// </summary>
        internal static void ClearRingFitLog()
        {
            s_ringFitLog.Clear();
            ClearRingSurfCache();
        }

        internal static void ClearRingSurfCache()
        {
            s_ringSurfCache.Clear();
        }
    }
}
