/*
 * Spawns each creature in the catalogue, or only the ones named in a text file, in front of the
 * player one at a time, checks its attached parts and fire (and, for the frost giant, its
 * ragdoll), and takes photos through FefSelfTest180.Shot into a folder under the BepInEx root. Run
 * passes on what Steps yields, and Steps is a chain of named Step calls whose closures share
 * locals: the spawned object, its forward and right vectors, the list of everything spawned and
 * the photo count. Every failed check throws through E with a message. Time of day and god mode
 * are changed in setup and put back at the end, where anything still spawned is removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // Spawns each creature in the parts catalogue and checks it:
    //   - the prefab exists and has its parts, each one a visible mesh on a real bone,
    //     none of them off the body or bigger than it, and fire in the ones that breathe it
    //   - shots from the front, the back and at its parts (a ring, top, low and head close-ups when subjects are named)
    // A frost giant's ragdoll keeps the parts too.
    public static class FefSelfTest186
    {
        /// <summary>
        /// Used by every check: throws an Exception carrying the message when the condition is
        /// false, which ends the current step's action there.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Steps creates this folder before any photo is taken.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "creatures");

        // How far off to spawn each one - close enough to see the parts, far enough to get out of the way.
        private static float Distance(string id)
        {
            // Spawn distance in metres, looked up by catalogue id. Ids not listed get 12 m, and
            // Roc gets the most at 16 m. ClearSpot also sizes its clearance sphere from this
            // value.
            switch (id)
            {
                case "Mummy": case "Gnoll": case "Lich": case "Minotaur": case "AnimatedArmor": case "Kobold": case "Lizardfolk": return 6f;
                case "WinterWolf": case "HellHound": return 7f;
                case "Gorgon": case "Bulette": return 9f;
                case "IronGolem": return 10f;
                case "Gargoyle": case "GrayOoze": case "Stirge": case "Shadow": case "Specter": case "Banshee": case "Orc": return 6f;
                case "OchreJelly": case "Owlbear": case "RedDragonWyrmling": case "WhiteDragonWyrmling": case "GelatinousCube": return 8f;
                case "Wyvern": case "ShamblingMound": case "AirElemental": return 10f;
                case "Harpy": case "Medusa": return 6f;
                case "Hippogriff": case "Manticore": case "Gryphon": return 8f;
                case "Hydra": case "Chimera": return 10f; case "Roc": return 16f;
                default: return 12f;
            }
        }

        // The bounds of every enabled renderer, particles left out.
        private static Bounds Box(IEnumerable<Renderer> rs)
        {
            // `first` stays false until a renderer has been taken, so the first one seeds the box
            // and the rest are merged into it. With no usable renderer the default box (zero size
            // at the origin) is returned.
            bool first = false; Bounds b = default;
            foreach (Renderer r in rs)
            {
                if (r == null || r is ParticleSystemRenderer || !r.enabled) continue;
                if (!first) { b = r.bounds; first = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        // What the body ACTUALLY is. The skinned mesh's own bounds are not to be trusted, so the box is taken
        // from the bone positions of the biggest skinned mesh, with some room round them.
        internal static Bounds BodyBox(GameObject go)
        {
            // Picks the skinned mesh with the most vertices. Meshless and boneless ones are left
            // out, and so is any whose name starts with fef_cpart_, so an attached part can't be
            // taken for the body.
            SkinnedMeshRenderer sk = go.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.sharedMesh != null && r.bones != null && r.bones.Length > 0 && !r.name.StartsWith("fef_cpart_"))
                .OrderByDescending(r => r.sharedMesh.vertexCount).FirstOrDefault();
            // With no skinned body, falls back to the bounds of all renderers, inactive children
            // included.
            if (sk == null) return Box(go.GetComponentsInChildren<Renderer>(true));
            bool first = false; Bounds b = default;
            foreach (Transform t in sk.bones)
            {
                // Missing bones are skipped, and the first real bone seeds a zero-size box at its
                // position.
                if (t == null) continue;
                if (!first) { b = new Bounds(t.position, Vector3.zero); first = true; } else b.Encapsulate(t.position);
            }
            // Expand grows the size on every axis by the amount. Bones spanning 2 x 1 x 1 m have a
            // diagonal of about 2.45 m, so they give a box of about 2.61 x 1.61 x 1.61 m.
            b.Expand(b.size.magnitude * 0.25f);
            return b;
        }

        // A spot on the ground ahead of the player that isn't inside something, with line of sight.
        // Tried at widening angles round; straight ahead when none is clear.
        internal static Vector3 ClearSpot(Player player, float dist, Action<string> Log)
        {
            Transform tf = player.transform;
            Vector3 eye = player.GetEyePoint();
            // Clearance radius is 40% of the distance and at least 1.5 m: 4.8 m at 12 m, and 2.4 m
            // at 6 m.
            float r = Mathf.Max(1.5f, dist * 0.4f);
            Vector3 fallback = Vector3.zero;
            // Angles alternate right and left and widen to straight behind at 180 degrees; the
            // first clear one wins.
            foreach (float ang in new[] { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 140f, -140f, 180f })
            {
                // The player's forward is flattened onto the ground plane, so the bearing is level
                // even when the player looks up or down.
                Vector3 d = (Quaternion.AngleAxis(ang, Vector3.up) * new Vector3(tf.forward.x, 0f, tf.forward.z).normalized);
                Vector3 pos = tf.position + d * dist;
                // Where the zone system reports solid ground, the spot takes that height;
                // otherwise it keeps the player's height.
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float gh, 1000))
                    pos.y = gh;
                // Only the straight-ahead spot is kept for the fallback, after its height has been
                // set.
                if (ang == 0f) fallback = pos;
                // The sphere's bottom sits 0.3 m above the spot, so it tests the space the
                // creature will stand in without touching the ground. Terrain is not in this mask.
                bool buried = Physics.CheckSphere(pos + Vector3.up * (r + 0.3f), r, Solid);
                // The sight line runs from the eye to a point r above the spot, and here terrain
                // counts, so a hill in between blocks it.
                bool blocked = Physics.Linecast(eye, pos + Vector3.up * r, SolidAndGround);
                if (!buried && !blocked) { if (ang != 0f) Log("    (spawning " + ang.ToString("0") + " degrees round: clear there)"); return pos; }
            }
            Log("    (no clear spot found - spawning straight ahead)");
            return fallback;
        }

        /// <summary>
        /// Solid leaves terrain out and SolidAndGround adds it. ClearSpot uses Solid for its sphere
        /// and SolidAndGround for its sight line; ClearEye uses them the other way round.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        private static readonly int SolidAndGround = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");

        // A spot to point a camera from: swung round the target until nothing is in the way and it isn't
        // inside anything.
        internal static Vector3 ClearEye(Vector3 target, Vector3 dir, float dist)
        {
            // Tries up to nine bearings, widening to 110 degrees each way. Rotating about the
            // vertical keeps dir's rise, so only the bearing changes.
            dir = dir.normalized;
            foreach (float ang in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 110f, -110f })
            {
                Vector3 d = Quaternion.AngleAxis(ang, Vector3.up) * dir;
                Vector3 eye = target + d * dist;
                // The camera must see the target past solid things, and a 0.3 m sphere at the
                // camera must touch neither solids nor terrain.
                bool blocked = Physics.Linecast(eye, target, Solid);
                bool buried = Physics.CheckSphere(eye, 0.3f, SolidAndGround);
                if (!blocked && !buried) return eye;
            }
            // When no bearing is clear, the unrotated position is returned without any check.
            return target + dir * dist;
        }

        // Wakes it, tames it and stops its AI; nothing dropped.
        internal static void Inert(GameObject go)
        {
            // A sleeping monster has the flag cleared in its AI, in both animation bools and, when
            // it is networked, in its ZDO.
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null && ai.m_sleeping)
            {
                ai.m_sleeping = false;
                ZSyncAnimation za = go.GetComponentInChildren<ZSyncAnimation>();
                if (za != null) za.SetBool("sleeping", false);
                Animator an = go.GetComponentInChildren<Animator>();
                if (an != null) an.SetBool("sleeping", false);
                ZNetView zv = go.GetComponent<ZNetView>();
                if (zv != null && zv.IsValid()) zv.GetZDO().Set(ZDOVars.s_sleeping, false);
            }
            Character c = go.GetComponent<Character>();
            // Errors from taming are swallowed, so the remaining steps still run.
            if (c != null) { try { c.SetTamed(true); } catch { } }
            BaseAI ba = go.GetComponent<BaseAI>();
            // Only components on the root object are touched; AI or drops on children are left
            // alone.
            if (ba != null) ba.enabled = false;
            FefMonster fm = go.GetComponent<FefMonster>();
            if (fm != null) fm.enabled = false;
            CharacterDrop cd = go.GetComponent<CharacterDrop>();
            // Emptying the drop list also covers the frost giant that is killed later in the same
            // run.
            if (cd != null) cd.m_drops.Clear();
        }

        internal static void Remove(GameObject go)
        {
            if (go == null) return;
            // Through Valheim, so nothing is left of it.
            ZNetView zv = go.GetComponent<ZNetView>();
            // A networked object with a valid view goes through ZNetScene; anything else is
            // destroyed by Unity directly.
            if (zv != null && zv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            else UnityEngine.Object.Destroy(go);
        }

        // stepName, body, seconds to let it settle.
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Wraps Steps as an IEnumerator so it can run as a coroutine. Each value that Step
            // returns is passed on unchanged.
            foreach (object x in Steps(player, Step, Log)) yield return x;
        }
        
        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            System.IO.Directory.CreateDirectory(Dir);
            Transform tf = player.transform;
            // The time-of-day override and god mode are captured before setup changes them, so
            // restore can put them back. With no EnvMan the saved time defaults to 0.5.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            bool god0 = player.InGodMode();
            var spawned = new List<GameObject>();
            // Counts every photo taken; the total is reported in restore.
            int shots = 0;

            // Build status and part problems are logged before the bestiary check, so they still
            // show when that check fails.
            yield return Step("v186 setup", () =>
            {
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                player.SetGodMode(true);
                foreach (string id in FefCreaturePartModels.Ids)
                    Log("  " + id + ": " + (FefCreatureParts.Status.TryGetValue(id, out string st) ? st : "not built (is the bestiary on?)"));
                foreach (string p in FefCreatureParts.Problems) Log("  problem: " + p);

                // Fails when the Enabled config entry is missing or false.
                E(FefBestiary.Enabled != null && FefBestiary.Enabled.Value, "the bestiary is off in the config");
            }, 0.5f);

            // What is there to photograph - the whole catalogue, unless a list of subjects is given.
            List<string> ids = new List<string>(FefCreaturePartModels.Ids);
            // Turns on only when a subject list is in force.
            bool orbit = false;
            // A file can name which subjects to photograph (comma, space or line separated) - to re-shoot a handful
            // after a tweak. Those get the orbit and head shots as well. Leave the file out, or start it with 'off',
            // to photograph all of them.
            string only = Path.Combine(Paths.BepInExRootPath, "fef-creatures-only.txt");
            if (File.Exists(only))
            {
                // Splits on comma, space, CR and LF only, so tab-separated names stay joined.
                // Matching is exact and case-sensitive.
                List<string> names = File.ReadAllText(only).Split(new[] { ',', ' ', '\n', '\r' },
                    StringSplitOptions.RemoveEmptyEntries).ToList();
                // Names not in the catalogue are ignored, and the catalogue order is kept. A file
                // whose names all miss leaves nothing to photograph, while an empty file means all
                // of them.
                if (names.Count > 0 && names[0] != "off") { ids = ids.Where(i => names.Contains(i)).ToList(); orbit = true; }
            }

            Transform tfLocal = tf;

            // ---------------- the creatures ----------------

            foreach (string id in ids)
            {
                // go, fw and rt are shared by this creature's steps. The spawn step sets go, and
                // the parts step reads the creature's facing into fw and rt for every later camera
                // angle.
                GameObject go = null;
                Vector3 fw = Vector3.forward, rt = Vector3.right;

                yield return Step("v186 spawn " + id, () =>
                {
                    // Each id is looked up as a prefab named FEF_ plus the id. The failure message
                    // lists the bestiary's failed builds, if there are any.
                    GameObject prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                    E(prefab != null, "no prefab FEF_" + id + (FefBestiary.Failed.Count > 0 ? " (failed: " + string.Join(", ", FefBestiary.Failed) + ")" : ""));

                    // Lifted 0.2 m above the ground that was found.
                    Vector3 spot = ClearSpot(player, Distance(id), Log) + Vector3.up * 0.2f;
                    // Faces the player. When the player is within 0.1 m horizontally (a squared
                    // length of 0.01), it faces against the player's forward instead.
                    Vector3 face = tfLocal.position - spot; face.y = 0f;
                    go = UnityEngine.Object.Instantiate(prefab, spot,
                        Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : -tfLocal.forward, Vector3.up));
                    // Listed before Inert runs, so restore still removes it if Inert throws.
                    spawned.Add(go);
                    Inert(go);
                }, 2.5f);

                yield return Step("v186 " + id + " has its parts", () =>
                {
                    // fw and rt are read here, after the spawn step's settle time, not at spawn.
                    E(go != null, id + " is gone");
                    fw = go.transform.forward; rt = go.transform.right;

                    List<FefCreaturePart> ps = FefCreatureParts.On(go);
                    // Ids with no registered count are expected to have at least one part.
                    int expected = FefCreatureParts.PieceCount.TryGetValue(id, out int n) ? n : 1;
                    E(ps.Count > 0, id + ": no parts (" + (FefCreatureParts.Status.TryGetValue(id, out string writ) ? writ : "no status") + ")");
                    E(ps.Count >= expected, id + ": " + ps.Count + " parts, registered with " + expected);

                    Bounds body = BodyBox(go);
                    // A part is on the body when its centre falls inside the body box grown by a
                    // quarter of the box's diagonal plus 0.2 m. With a 3 m diagonal, that adds
                    // 0.95 m to each side.
                    Bounds all = body; all.Expand(body.size.magnitude * 0.25f + 0.2f);
                    float bodyLen = body.size.magnitude;
                    List<string> report = new List<string>();
                    // Some bodies are shapeless or reach far beyond their bones; their parts are not held to the body.
                    bool roam = id == "GelatinousCube" || id == "AirElemental" || id == "OchreJelly" || id == "GrayOoze" || id == "Hydra";
                    // Only Harpy gets the wider size allowance.
                    bool wide = id == "Harpy";
                    foreach (FefCreaturePart p in ps)
                    {
                        MeshRenderer mr = p.GetComponent<MeshRenderer>();
                        MeshFilter mf = p.GetComponent<MeshFilter>();
                        E(mr != null && mr.enabled && mf != null && mf.sharedMesh != null && mf.sharedMesh.vertexCount > 0,
                            id + ": part " + p.name + " has no mesh or is hidden");
                        E(p.Bone != null, id + ": part " + p.name + " lost its bone " + p.BoneName);
                        // Only the centre of the part's bounds is tested, not its whole box.
                        bool on = roam || all.Contains(mr.bounds.center);
                        E(on, id + ": part " + p.name + " is off the body (at " + mr.bounds.center.ToString("0.0")
                            + ", body " + body.center.ToString("0.0") + " size " + body.size.ToString("0.0") + ")");
                        // Size is the diagonal of the part's world bounds. With a 3 m body the
                        // limit is 3.5 m, or 4.4 m for Harpy.
                        float one = mr.bounds.size.magnitude;
                        // A part much bigger than the whole body means a scale mix-up; the wide ones get more room.
                        E(roam || one <= bodyLen * (wide ? 1.4f : 1.1f) + 0.2f,
                            id + ": part " + p.name + " is " + one.ToString("0.0") + " m across, bigger than the body (" + bodyLen.ToString("0.0") + " m) - a scale mix-up");
                        // The 0.01 floor keeps a zero-size body from dividing by zero.
                        report.Add(p.name + " on " + p.BoneName + " (" + mf.sharedMesh.vertexCount + " verts, " + mr.sharedMaterials.Length + " mats, " + one.ToString("0.00") + " m = " + (one / Mathf.Max(0.01f, bodyLen)).ToString("0.00") + " of the body)");
                    }
                    // The skinned renderers' own bounds, part meshes excluded, are only logged
                    // beside the bone box for comparison and are never checked.
                    Bounds skin = Box(go.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => !r.name.StartsWith("fef_cpart_")).Cast<Renderer>());
                    Log("  " + id + ": " + ps.Count + " parts, body (from bones) " + body.size.ToString("0.0") + " m, skinned renderer bounds " + skin.size.ToString("0.0") + " m, scale " + go.transform.localScale.x.ToString("0.00") + ": " + string.Join("; ", report.ToArray()));

                    // Fire, where it breathes fire.
                    FefCreatureFire cf = go.GetComponent<FefCreatureFire>();
                    if (cf != null)
                    {
                        // Counts live particles in systems whose parent's name starts with
                        // fef_cfire_, inactive ones included. Only creatures carrying
                        // FefCreatureFire are checked.
                        int alive = go.GetComponentsInChildren<ParticleSystem>(true).Where(ps2 => ps2.transform.parent != null && ps2.transform.parent.name.StartsWith("fef_cfire_")).Sum(ps2 => ps2.particleCount);
                        int lights = go.GetComponentsInChildren<Light>(true).Count(l => l.transform.parent != null && l.transform.parent.name.StartsWith("fef_cfire_"));
                        Log("  " + id + " fire: " + cf.Built + " emitters, " + alive + " particles alive, " + lights + " light(s)");
                        // Needs both an emitter count above zero and at least one live particle.
                        E(cf.Built > 0 && alive > 0, id + ": its fire didn't start (" + cf.Built + " emitters, " + alive + " particles)");
                    }

                    // Front, back and the parts close up.
                    Bounds world = body;
                    // The body box is stretched to take in every part, and that box frames the
                    // whole-creature shots.
                    foreach (FefCreaturePart p in ps) world.Encapsulate(p.GetComponent<MeshRenderer>().bounds);
                    Bounds partsBox = Box(ps.Select(p => p.GetComponent<MeshRenderer>()));
                    float fov = 40f;
                    // k is the distance per metre of half-diagonal that fits a 40 degree view:
                    // 1/tan(20°) ≈ 2.75. A box with a 1.5 m half-diagonal is shot from about 1.5 ×
                    // 2.75 × 1.05 ≈ 4.3 m.
                    float k = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);

                    FefSelfTest180.Shot(id + "_front.jpg", ClearEye(world.center, fw + rt * 0.65f + Vector3.up * 0.3f, world.extents.magnitude * k * 1.05f), world.center, fov, 900, Dir);
                    FefSelfTest180.Shot(id + "_back.jpg", ClearEye(world.center, -fw * 0.9f - rt * 0.6f + Vector3.up * 0.45f, world.extents.magnitude * k * 1.05f), world.center, fov, 900, Dir);
                    float need = 0.6f;
                    // The parts close-up sits 10% further than a tight fit, but never nearer than
                    // 0.6 m.
                    float near = Mathf.Max(need, partsBox.extents.magnitude * k * 1.1f);
                    // These five ids are shot mostly from the side and above, not from the
                    // front-right.
                    Vector3 oblique = (id == "Gorgon" || id == "Bulette" || id == "HellHound" || id == "WinterWolf" || id == "Lizardfolk")
                        ? rt * 0.85f + Vector3.up * 0.65f + fw * 0.35f : (fw + rt * 0.45f + Vector3.up * 0.2f);
                    FefSelfTest180.Shot(id + "_parts.jpg", ClearEye(partsBox.center, oblique, near), partsBox.center, fov, 900, Dir);
                    // Counts the front, back and parts shots.
                    shots += 3;

                    if (orbit)
                    {
                        // A ring of the whole thing, one from above and one from below, and then the head close up
                        // from the front and both sides.
                        for (int i = 0; i < 8; i++)
                        {
                            // Eight bearings, 45 degrees apart, starting at the creature's
                            // forward.
                            Vector3 d = Quaternion.AngleAxis(45f * i, Vector3.up) * fw;
                            FefSelfTest180.Shot(id + "_o" + i + ".jpg", ClearEye(world.center, d + Vector3.up * 0.35f, world.extents.magnitude * k * 1.05f), world.center, fov, 720, Dir);
                        }
                        // The top shot is placed directly, without ClearEye: nearly overhead and
                        // slightly forward.
                        FefSelfTest180.Shot(id + "_top.jpg", world.center + (Vector3.up * 0.95f + fw * 0.3f).normalized * (world.extents.magnitude * k * 1.05f), world.center, fov, 720, Dir);
                        // Looks up slightly from a little below, aiming a fifth of the half-height
                        // above the centre.
                        FefSelfTest180.Shot(id + "_low.jpg", ClearEye(world.center, fw + rt * 0.4f - Vector3.up * 0.12f, world.extents.magnitude * k * 1.05f), world.center + Vector3.up * world.extents.y * 0.2f, fov, 720, Dir);
                        FefCreaturePart head = ps.FirstOrDefault(p => p.name == "fef_cpart_Head");
                        // Without a part named fef_cpart_Head, the head shots aim at a box 0.6 of
                        // the half-height above the centre, each side 0.4 of the world box's
                        // half-diagonal.
                        Bounds hb = head != null ? head.GetComponent<MeshRenderer>().bounds
                            : new Bounds(world.center + Vector3.up * world.extents.y * 0.6f, Vector3.one * world.extents.magnitude * 0.4f);
                        // Head shots come from 1.3 times a tight fit, and never nearer than 0.5 m.
                        float closeup = Mathf.Max(0.5f, hb.extents.magnitude * k * 1.3f);
                        FefSelfTest180.Shot(id + "_headF.jpg", ClearEye(hb.center, fw + Vector3.up * 0.15f, closeup), hb.center, fov, 720, Dir);
                        FefSelfTest180.Shot(id + "_headL.jpg", ClearEye(hb.center, -rt + fw * 0.2f + Vector3.up * 0.1f, closeup), hb.center, fov, 720, Dir);
                        FefSelfTest180.Shot(id + "_headR.jpg", ClearEye(hb.center, rt + fw * 0.2f + Vector3.up * 0.1f, closeup), hb.center, fov, 720, Dir);
                        // Counts eight ring shots, the top and low shots, and three head shots.
                        shots += 13;
                    }
                }, 0.2f);

                // ---------------- a frost giant's ragdoll keeps the parts ----------------

                if (id == "FrostGiant")
                {
                    // Where the giant stood, kept so the next steps can search round it after the
                    // creature is gone.
                    Vector3 at = Vector3.zero;
                    yield return Step("v186 the frost giant falls", () =>
                    {
                        E(go != null, "no frost giant");
                        at = go.transform.position;
                        Character ch = go.GetComponent<Character>();
                        HitData hit = new HitData { m_point = ch.GetCenterPoint() };
                        // A single hit of 1e7 damage at the centre point. The next step then looks
                        // for a ragdoll where the giant stood.
                        hit.m_damage.m_damage = 1e7f;
                        ch.Damage(hit);
                    }, 2.5f);
                    yield return Step("v186 its ragdoll keeps the parts", () =>
                    {
                        // Takes the nearest Ragdoll within 15 m of where the giant stood.
                        Ragdoll rag = UnityEngine.Object.FindObjectsOfType<Ragdoll>()
                            .Where(r => r != null && (r.transform.position - at).magnitude < 15f)
                            .OrderBy(r => (r.transform.position - at).sqrMagnitude).FirstOrDefault();
                        // Finding no ragdoll is logged and passes; it is not a failure.
                        if (rag == null) { Log("  (no ragdoll near the giant - its base may not leave one)"); return; }
                        // Listed so restore removes it if the dissolve below doesn't.
                        spawned.Add(rag.gameObject);
                        int parts = rag.GetComponentsInChildren<FefCreaturePart>(true).Length;
                        Bounds b = BodyBox(rag.gameObject);
                        // The same framing as k: half-diagonal over tan 20°, plus 5%.
                        float dist = b.extents.magnitude / Mathf.Tan(20f * Mathf.Deg2Rad) * 1.05f;
                        FefSelfTest180.Shot("FrostGiant_ragdoll.jpg", ClearEye(b.center, fw + rt * 0.5f + Vector3.up * 0.8f, dist), b.center, 40f, 900, Dir);
                        shots++;
                        Log("  ragdoll: " + parts + " parts");
                        // Checked after the photo and the log, so the shot exists even when this
                        // fails. A failure here skips DestroyNow and leaves the ragdoll for
                        // restore.
                        E(parts > 0, "the ragdoll has no parts");
                        // An error from DestroyNow is logged, and the step carries on.
                        try { rag.DestroyNow(); } catch (Exception e) { Log("  (couldn't dissolve the ragdoll: " + e.Message + ")"); }
                    }, 0.6f);
                    yield return Step("v186 the ragdoll dissolves", () =>
                    {
                        // What the dissolve particles near it are drawn with, and a shot of them.
                        var rs = UnityEngine.Object.FindObjectsOfType<ParticleSystemRenderer>()
                            .Where(r => r != null && (r.transform.position - at).magnitude < 20f).ToList();
                        // Logs each particle renderer within 20 m: its material, shader, whether
                        // the shader is supported, colour and render mode.
                        foreach (ParticleSystemRenderer r in rs)
                        {
                            Material m = r.sharedMaterial;
                            Log("  dissolve particles: " + r.name + " (" + (r.transform.root != null ? r.transform.root.name : "-")
                                + "): material " + (m != null ? m.name : "none") + ", shader "
                                + (m != null && m.shader != null ? m.shader.name + (m.shader.isSupported ? "" : " NOT SUPPORTED") : "none")
                                + ", colour " + (m != null && m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-")
                                + ", render mode " + r.renderMode);
                        }
                        // Aims 2 m above where the giant stood, shooting from 14 m with a wider 50
                        // degree view.
                        Vector3 fland = at + Vector3.up * 2f;
                        FefSelfTest180.Shot("FrostGiant_dissolve.jpg", ClearEye(fland, fw + rt * 0.5f + Vector3.up * 0.6f, 14f), fland, 50f, 900, Dir);
                        shots++;
                    }, 6f);
                }

                // Remove ignores null, so this step is harmless when the spawn step never made the
                // creature.
                yield return Step("v186 remove " + id, () => { Remove(go); spawned.Remove(go); }, 0.4f);
            }

            // ---------------- tidy up, and back to how it was ----------------

            yield return Step("v186 restore", () =>
            {
                // Whatever is still listed, such as a ragdoll that stayed, is removed before god
                // mode and the time are put back.
                foreach (GameObject go in spawned) Remove(go);
                spawned.Clear();
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  " + shots + " photos in " + Dir);
            }, 0.4f);
        }
    }
}
