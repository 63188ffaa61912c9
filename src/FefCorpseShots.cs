using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace FairyRace;

// Dev aid: kill -> wait -> look -> shoot, for corpse photos. "corpse kill" kills the spawned
// test enemy and remembers when and where; "corpse shot" later frames whatever corpse is
// nearest the death spot at least that many seconds after the death. If the corpse is gone
// by the end of the shot, the photo line says so.
//
// Views: "side" frames the body from the side (the default); "top" looks steeply down from
// above; "contour" looks across the steepest slope under the body; "edge" looks in low, about
// 30 cm off the ground; "3q" looks at it three-quarters (from the side and above). Every photo
// is checked for clearance from the ground; a camera that cannot clear it rejects the photo.
public static class FefCorpseShots
{
    private static Vector3 s_deathAt;
    /// <summary>
    /// The value -1 means no "corpse kill" yet, and "shot" refuses until a kill sets a real time.
    /// </summary>
    private static float s_deathTime = -1f;
    private static GameObject s_slab;

    /// <summary>
    /// Parses with the invariant culture so "1.5" reads the same under any locale; text that will
    /// not parse yields the default d.
    /// </summary>
    private static float F(string s, float d)
    {
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : d;
    }

    public static IEnumerator Run(string[] a, List<string> res)
    {
        // Callers must pass the subcommand in a[1]; a[0] is not read here.
        string sub = a[1].ToLowerInvariant();
        Player pl = Player.m_localPlayer;

        // corpse probe [hide] - hands the death spot to FefCorpseProbe.
        if (sub == "probe")
        {
            FefCorpseProbe.Run(s_deathAt, res, a.Length > 2 && a[2].ToLowerInvariant() == "hide");
            yield break;
        }

        if (sub == "kill")
        {
            GameObject p = FefDevLoop.LastSpawn;
            Character vic = p != null ? p.GetComponent<Character>() : null;
            if (vic == null)
            {
                res.Add("FAIL nothing spawned");
                yield break;
            }
            // The death spot is taken before the damage is applied. "probe", "clear" and "shot"
            // all measure from it.
            s_deathAt = p.transform.position;
            s_deathTime = Time.time;
            if (a.Length > 2 && a[2].ToLowerInvariant() == "noblood")
            {
                // Drops the hit effects and keeps only the death effects that spawn a ragdoll.
                vic.m_hitEffects = vic.m_critHitEffects = vic.m_backstabHitEffects = new EffectList();
                // Only death effects whose prefab carries a Ragdoll survive, and null entries are
                // dropped.
                List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
                foreach (EffectList.EffectData ed in vic.m_deathEffects.m_effectPrefabs)
                    if (ed != null && ed.m_prefab != null && ed.m_prefab.GetComponent<Ragdoll>() != null) keep.Add(ed);
                vic.m_deathEffects = new EffectList { m_effectPrefabs = keep.ToArray() };
                res.Add("noblood: kept " + keep.Count + " ragdoll death effect(s)");
            }
            HitData hit = new HitData
            {
                m_point = vic.GetCenterPoint()
            };
            // The damage is far above the target's health, so one hit kills it: with max health
            // 200 it is 200*10+1000 = 3000.
            hit.m_damage.m_damage = vic.GetMaxHealth() * 10f + 1000f;
            vic.Damage(hit);
            res.Add("ok corpse kill at " + s_deathAt.ToString("0.0"));
            yield break;
        }

        if (sub == "clear")
        {
            int n = 0;
            foreach (Ragdoll r in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                // Only ragdolls within 12 m of the last death spot are counted and removed.
                if (r == null || (r.transform.position - s_deathAt).magnitude > 12f) continue;
                ZNetView zr = r.GetComponent<ZNetView>();
                ++n;
                // Objects with a valid ZNetView are removed through ZNetScene; the rest go through
                // Unity's Destroy.
                if (zr != null && zr.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(r.gameObject);
                else UnityEngine.Object.Destroy(r.gameObject);
            }
            foreach (ItemDrop d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                // Drops within 12 m of the death spot go, and so do drops within 12 m of the stage
                // while it is on. They are not counted in n.
                if (d == null || ((d.transform.position - s_deathAt).magnitude >= 12f && !(FefDevLoop.StageOn && (d.transform.position - FefDevLoop.StagePos).magnitude < 12f))) continue;
                ZNetView zr = d.GetComponent<ZNetView>();
                if (zr != null && zr.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(d.gameObject);
                else UnityEngine.Object.Destroy(d.gameObject);
            }
            res.Add("ok cleared " + n + " corpse(s)");
            yield break;
        }

        // corpse grass [on|off]: "on" switches the ClutterSystem on; anything else clears what
        // it has planted and switches it off.
        if (sub == "grass")
        {
            bool want = a.Length > 2 && a[2].ToLowerInvariant() == "on";
            ClutterSystem grass = ClutterSystem.instance;
            if (grass == null)
            {
                res.Add("FAIL no ClutterSystem");
                yield break;
            }
            if (want) grass.enabled = true; else { grass.ClearAll(); grass.enabled = false; }
            res.Add("ok grass " + (want ? "on" : "off"));
            yield break;
        }

        // corpse slope <deg> [dist] | off: a slab tilted by <deg> in front of the player, or at
        // the stage (tilted about world forward) when the stage is on.
        if (sub == "slope")
        {
            // Any earlier slab is removed first, so at most one exists, and "off" only skips
            // building a new one.
            if (s_slab != null) { UnityEngine.Object.Destroy(s_slab); s_slab = null; }
            if (a.Length > 2 && a[2].ToLowerInvariant() == "off") { res.Add("ok slope off"); yield break; }
            if (pl == null) { res.Add("FAIL no local player"); yield break; }
            float deg = a.Length > 2 ? F(a[2], 15f) : 15f;
            float d = a.Length > 3 ? F(a[3], 4f) : 4f;
            Vector3 p = pl.transform.position + pl.transform.forward * d;
            Vector3 axis = pl.transform.forward;
            if (FefDevLoop.StageOn)
            {
                p = FefDevLoop.StagePos;
                axis = Vector3.forward;
            }
            else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float gy)) p.y = Mathf.Max(gy, p.y - 2f);
            s_slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            s_slab.name = "fef_corpse_slab";
            // With neither shader found, the cube keeps its default material.
            Shader shader = Shader.Find("Standard") ?? Shader.Find("Sprites/Default");
            if (shader != null)
            {
                Material mat = new Material(shader);
                mat.color = new Color(0.45f, 0.42f, 0.36f);
                s_slab.GetComponent<Renderer>().sharedMaterial = mat;
            }
            // The stage floor's material when the stage exists.
            GameObject arena = GameObject.Find("FEF_Stage/StageFloor");
            // When the stage floor exists, its material replaces the grey tint.
            if (arena != null) s_slab.GetComponent<Renderer>().sharedMaterial = arena.GetComponent<Renderer>().sharedMaterial;
            s_slab.transform.localScale = new Vector3(16f, 1f, 16f);
            Quaternion tilt = Quaternion.AngleAxis(deg, axis);
            // The cube is 1 m thick, so moving back half of that along the tilted up axis puts its
            // top face through p.
            s_slab.transform.SetPositionAndRotation(p - tilt * Vector3.up * 0.5f, tilt);
            res.Add("ok slope " + deg.ToString("0") + " deg at " + p.ToString("0.0"));
            yield break;
        }

        if (sub == "shot" && a.Length >= 5)
        {
            string tag = a[2], view = a[3].ToLowerInvariant();
            // A dist that is missing or 0 means "size the distance from the body bounds".
            float at = F(a[4], 1f), dist = a.Length > 5 ? F(a[5], 0f) : 0f;
            if (s_deathTime < 0f) { res.Add("FAIL no corpse kill yet"); yield break; }
            // The value at is counted in seconds after the death, so only the remainder is waited:
            // death at 100, at 3, now 101.5 gives 1.5 s. If that time has passed, the shot is
            // taken at once.
            float wait = s_deathTime + at - Time.time;
            if (wait > 0f) yield return new WaitForSeconds(wait);
            Ragdoll rag = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                .OrderBy(r => (r.transform.position - s_deathAt).sqrMagnitude).FirstOrDefault();
            // The nearest ragdoll counts only within 6 m of the death spot.
            if (rag == null || (rag.transform.position - s_deathAt).magnitude > 6f)
            { res.Add("FAIL no corpse near the death spot (t " + at + ")"); yield break; }
            Vector3 target = rag.GetAverageBodyPosition();
            if (dist <= 0f)
            {
                Bounds all = default; bool haveAll = false;
                foreach (Renderer r in rag.GetComponentsInChildren<Renderer>())
                {
                    // Framing bounds follow the meshes only, not particle renderers.
                    if (r is ParticleSystemRenderer) continue;
                    if (!haveAll) { all = r.bounds; haveAll = true; } else all.Encapsulate(r.bounds);
                }
                // Example: a bounds diagonal of 2.5 m gives 2.25 m. Without renderers the distance
                // is 6 m and the aim stays on the average body position.
                dist = haveAll ? Mathf.Max(1.5f, all.size.magnitude * 0.9f) : 6f;
                if (haveAll) target = all.center;
            }

            // Body frame from the ragdoll root.
            Vector3 fwd = rag.transform.forward, right = rag.transform.right;
            Vector3 offset;
            if (view == "side") offset = (right + Vector3.up * 0.25f).normalized * dist;
            else if (view == "contour")
            {
                // Look across the steepest line under the body: the normal of the highest solid
                // hit below it. Over level ground this falls back to the body's right.
                Vector3 slope = Vector3.up;
                float top = float.NegativeInfinity;
                foreach (RaycastHit hit in Physics.RaycastAll(target + Vector3.up * 5f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore))
                    if (hit.collider != null && hit.collider.attachedRigidbody == null && hit.point.y > top)
                    { top = hit.point.y; slope = hit.normal; }
                Vector3 across = Vector3.Cross(slope, Vector3.up);
                // The cross product vanishes when the normal is vertical, which covers level
                // ground and no hit at all (slope stays up).
                if (across.sqrMagnitude < 1e-4f) across = right;
                across.Normalize();
                offset = (across + Vector3.up * 0.15f).normalized * dist;
            }
            else if (view == "top" || view == "edge")
            {
                // These views share the side direction and differ only in the pitch and clearance
                // chosen below.
                offset = (right + Vector3.up * 0.25f).normalized * dist;
            }
            else if (view == "3q") offset = (right * 0.7f + fwd * 0.7f + Vector3.up * 0.45f).normalized * dist;
            else
            {
                // Other views look in from the side, 30 cm above the ground under the body.
                float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(target, out float gh) ? gh : target.y;
                offset = right * dist;
                offset.y = ground + 0.3f - target.y;
            }

            Bounds bodyB = default; bool hasB = false;
            foreach (Renderer r in rag.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer) continue;
                if (!hasB) { bodyB = r.bounds; hasB = true; } else bodyB.Encapsulate(r.bounds);
            }
            // With no mesh renderer, a 2 m cube around the target stands in for the body.
            if (!hasB) bodyB = new Bounds(target, Vector3.one * 2f);
            // Body points for the framing envelope: the skinned meshes' bone positions. With
            // fewer than three, the corners of the mesh bounds stand in.
            List<Vector3> boneP = rag.GetComponentsInChildren<SkinnedMeshRenderer>().SelectMany(r => r.bones)
                .Where(b => b != null).Select(b => b.position).Distinct().ToList();
            // The bone box replaces the renderer box and is grown by 0.5 m on every side.
            if (boneP.Count >= 3)
            {
                bodyB = new Bounds(boneP[0], Vector3.zero);
                foreach (Vector3 b in boneP) bodyB.Encapsulate(b);
                bodyB.Expand(0.5f);
            }
            else
            {
                boneP.Clear();
                // Each of the three low bits of k picks the sign on one axis, giving the 8
                // corners.
                for (int k = 0; k < 8; ++k)
                    boneP.Add(bodyB.center + Vector3.Scale(bodyB.extents,
                        new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1)));
            }

            // Camera placement: aim at the envelope centre from the view's pitch, lift the eye
            // clear of the highest solid hit or terrain below it, then rescale the distance until
            // the projected body points fill 58-68 % of a 40 degree frame (at most four tries).
            float pitch = view == "top" ? 80f : view == "edge" ? 6f : 30f;
            float clearance = view == "edge" ? 0.3f : 1.2f;
            int W = a.Length > 6 ? Mathf.Clamp((int)F(a[6], 520f), 256, 2048) : 520;
            // Only the level direction of offset is used. Its length and height are replaced by
            // dMin and the pitch.
            Vector3 fLat = new Vector3(offset.x, 0f, offset.z);
            if (fLat.sqrMagnitude < 1e-4f) fLat = right;
            fLat.Normalize();
            float radius = bodyB.extents.magnitude;
            // This start distance fits a sphere of the body's radius inside the 20 degree half
            // angle, with 10 % to spare: radius 1 m gives 1/0.342*1.1 ≈ 3.2 m. The floor is 1.5 m.
            float dMin = Mathf.Max(1.5f, radius / Mathf.Sin(Mathf.Deg2Rad * 20f) * 1.1f);
            Vector3 aimP = bodyB.center, camPos = aimP;
            float camTop = float.NegativeInfinity, camMargin = 99f, camRatio = 0f, camPitch = 0f;
            for (int adj = 0; adj < 4; ++adj)
            {
                camPos = aimP + (fLat * Mathf.Cos(pitch * Mathf.Deg2Rad) + Vector3.up * Mathf.Sin(pitch * Mathf.Deg2Rad)) * dMin;
                camTop = float.NegativeInfinity;
                // Takes the highest hit on a collider without a rigidbody, so the ragdoll's own
                // bones never count as ground.
                foreach (RaycastHit hit in Physics.RaycastAll(camPos + Vector3.up * 60f, Vector3.down, 120f, ~0, QueryTriggerInteraction.Ignore))
                    if (hit.collider != null && hit.collider.attachedRigidbody == null && hit.point.y > camTop)
                        camTop = hit.point.y;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(camPos, out float gh))
                    camTop = Mathf.Max(camTop, gh);
                // Lifting the eye changes the real angle to the aim point, which is why the pitch
                // is measured again below.
                if (camTop > float.NegativeInfinity && camPos.y < camTop + clearance) camPos.y = camTop + clearance;
                // The margin is 99 when nothing solid was found under the eye.
                camMargin = camTop > float.NegativeInfinity ? camPos.y - camTop : 99f;
                // Project the body points onto the view plane and measure their spread.
                Vector3 dF = (aimP - camPos).normalized;
                camPitch = Mathf.Asin(-dF.y) * Mathf.Rad2Deg;
                Vector3 upF = Vector3.Cross(Vector3.up, dF).normalized;
                Vector3 rightF = Vector3.Cross(dF, upF);
                // The spreads are on a tan scale; ±9 starts are wider than any point in view.
                float u0 = 9f, u1 = -9f, v0 = 9f, v1 = -9f;
                foreach (Vector3 bp in boneP)
                {
                    Vector3 rel = bp - camPos;
                    // Depth is clamped to 5 cm, so points at or behind the eye cannot divide by
                    // zero or flip sign.
                    float pz = Mathf.Max(0.05f, Vector3.Dot(rel, dF));
                    float sx = Vector3.Dot(rel, upF) / pz, sy = Vector3.Dot(rel, rightF) / pz;
                    u0 = Mathf.Min(u0, sx); u1 = Mathf.Max(u1, sx); v0 = Mathf.Min(v0, sy); v1 = Mathf.Max(v1, sy);
                }
                float halfH = 2f * Mathf.Tan(Mathf.Deg2Rad * 20f); // frame extent of a 40 degree lens
                // The larger of the two spreads is used. Example: 0.5 against 0.728 gives a ratio
                // of 0.69.
                camRatio = Mathf.Max(u1 - u0, v1 - v0) / halfH;
                if (camRatio >= 0.58f && camRatio <= 0.68f) break;
                // Projected size scales about inversely with distance, so this aims at 0.62: a
                // ratio of 0.8 multiplies dMin by 1.29. After four tries the last placement is
                // kept even outside the band.
                dMin = Mathf.Max(1.5f, dMin * camRatio / 0.62f);
            }
            string camNote = "eye " + (camMargin * 100f).ToString("0") + " cm above the terrain hit, pitch "
                + camPitch.ToString("0") + " deg down, " + boneP.Count + " body points, bone-point width "
                + (camRatio * 100f).ToString("0") + " % of the tile";
            // Rejects an eye that could not keep the view's clearance over the highest hit or
            // terrain.
            if (camMargin < clearance - 0.01f || camPos.y < camTop)
            {
                res.Add("REJECT photo " + tag + " t " + at + ": camera under or too near the terrain (" + camNote + ")");
                yield break;
            }
            Directory.CreateDirectory(FefDevLoop.PhotoDir);
            // Uses the invariant culture so the file name always has a dot, e.g. "_t2.0".
            string file = tag + "_" + view + "_t" + at.ToString("0.0", CultureInfo.InvariantCulture) + ".jpg";
            FefSelfTest180.Shot(file, camPos, aimP, 40f, W, FefDevLoop.PhotoDir);
            // The corpse may be removed during this wait. Unity's == then reports it as null,
            // which the next check uses.
            yield return new WaitForSeconds(0.3f);
            res.Add("camera " + tag + " t " + at + ": " + camNote);
            if (rag == null)
            {
                res.Add("photo " + Path.Combine(FefDevLoop.PhotoDir, file) + " (the corpse was removed during the shot, t " + (Time.time - s_deathTime).ToString("0.00", CultureInfo.InvariantCulture) + " s)");
                yield break;
            }
            FefCorpse mine = rag.GetComponent<FefCorpse>();
            List<string> near = UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                .Where(r => r != null && (r.transform.position - s_deathAt).magnitude < 12f)
                .Select(r => r.name + " " + (r.transform.position - s_deathAt).magnitude.ToString("0.0") + " m" + (r == rag ? " [photographed]" : "")).ToList();
            res.Add("shot target: nearest of " + near.Count + " Ragdoll object(s) within 12 m: " + string.Join("; ", near)
                    + "; renderers " + rag.GetComponentsInChildren<Renderer>().Count(r => !(r is ParticleSystemRenderer))
                    + " [" + string.Join(" | ", rag.GetComponentsInChildren<Renderer>(true).Where(r => !(r is ParticleSystemRenderer))
                        .Select(r => r.name + " on=" + r.enabled + " mats=" + string.Join("+", r.sharedMaterials
                            .Select(m => m == null ? "null" : m.name + "/" + (m.shader != null ? m.shader.name : "?")).ToArray())).ToArray()) + "]");
            res.Add("photo " + Path.Combine(FefDevLoop.PhotoDir, file) + " (" + rag.name + ", " + (mine != null && mine.RagState != null ? mine.RagState.Bodies.Count + " bodies" : "no generated bodies") + ", t "
                    + (Time.time - s_deathTime).ToString("0.00", CultureInfo.InvariantCulture) + " s)");
            yield break;
        }

        // Reached for an unknown subcommand, or for "shot" with fewer than five arguments.
        res.Add("FAIL corpse kill | corpse clear | corpse shot <tag> <side|3q|low|belly|back> <t> [dist] | corpse slope <deg> [dist]|off");
    }
}
