/*
 * Runs as a chain of labelled steps. Run only re-yields what Steps produces, and every item Steps
 * yields is whatever the caller's Step function returns for a label, a delegate and a trailing
 * number. The delegates share locals (go, c, fx, aim, mid, before, stone) that earlier steps
 * assign and later ones read, so the steps must run in the order they are yielded. Time-of-day and
 * god-mode settings are saved before the first step and put back by the last one. ClearSpot and
 * ClearEye use physics probes against the two masks to place monsters and cameras, Inert quiets
 * each spawned monster, and Remove despawns it.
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
    /// <summary>
    /// v1.9.0 self-test phase - signature attack effects. Walks every signature attack in
    /// FefSigFx.Defs, and for each one: spawns the monster a few metres in front of the
    /// player, calls FefSigFx.Play, checks a moment later that the effect exists,
    /// carries particles (or lines) that are showing and that there aren't too many,
    /// takes a photo of it mid-effect, then checks it has cleaned itself up afterwards.
    /// With the first monster it also exercises FefSigFx.Send (the network path) once.
    /// Finally it puts the stone look on the player, photographs it and checks it wears off.
    /// </summary>
    public static class FefSelfTest190
    {
        /// <summary>
        /// Walls and rocks without terrain, so a probe close to the ground is not counted as
        /// blocked just by the ground.
        /// </summary>
        private static readonly int Solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
        /// <summary>
        /// The same layers plus terrain, for the probes where a hill or the ground itself has to
        /// count as an obstacle.
        /// </summary>
        private static readonly int SolidAndGround = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "terrain");

        /// <summary>
        /// Assertion helper: a false check throws with the message, so nothing after it in that
        /// step's delegate runs.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Photos go under the BepInEx root in fef-photos/attacks; Steps creates the folder before
        /// taking any.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "attacks");
        /// <summary>
        /// Spawn distance in metres: the four named ids are placed farther out, and every other id
        /// uses 9.
        /// </summary>
        private static float Distance(string id)
        {
            switch (id)
            {
                case "AdultWhiteDragon": return 22f;
                case "StormGiant": return 16f;
                case "IronGolem": case "Gorgon": return 11f;
                default: return 9f;
            }
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Hands the step sequence on as an IEnumerator.
            foreach (object b in Steps(player, Step, Log))
                yield return b;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            var tf = player.transform;
            Directory.CreateDirectory(Dir);

            // Saved before setup changes them, so the restore step can put them back; 0.5 is only
            // the stand-by value when there is no EnvMan.
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            bool god0 = player.InGodMode();
            // Monsters not yet removed; the restore step removes whatever is still listed here.
            var spawned = new List<GameObject>();
            int shots = 0;
            // Snapshot of the keys, so the loop order is fixed and ids[0] picks the monster used
            // for the network check.
            var ids = FefSigFx.Defs.Keys.ToList();

            yield return Step("v190 setup", delegate {
                // Pins the time of day to one value so every photo gets the same lighting.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.62f; }
                player.SetGodMode(true);
                E(FefBestiary.Enabled != null && FefBestiary.Enabled.Value, "the bestiary is off in the config");
                // Clears leftover effects so that Live holds only effects started by this test,
                // which the Contains and Any checks rely on.
                foreach (var l in FefSigFx.Live.ToList()) if (l != null) UnityEngine.Object.Destroy(l);
                Log("  particles: " + FefParticles.Report() + "; distortion material: " +
                    (FefSigFx.Distortion() != null ? FefSigFx.Distortion().name : "none"));
                Log("  signature attacks: " + string.Join(", ", ids.Select(i => i + " (" + FefSigFx.Defs[i].Name + ")").ToArray()));
            }, 0.5f);

            foreach (string id in ids)
            {
                GameObject go = null;
                Character c = null;
                SigDef sig = FefSigFx.Defs[id];
                yield return Step("v190 spawn " + id, delegate {
                    GameObject prefab = ZNetScene.instance.GetPrefab("FEF_" + id);
                    E(prefab != null, "no prefab FEF_" + id);
                    // Lifted 0.2 m off the ground; the monster is turned to face the player, using
                    // the reverse of the player's forward when they are less than 0.1 m apart
                    // horizontally.
                    Vector3 spot = ClearSpot(player, Distance(id), Log) + Vector3.up * 0.2f;
                    Vector3 face = tf.position - spot; face.y = 0f;
                    go = UnityEngine.Object.Instantiate(prefab, spot,
                        Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face.normalized : -tf.forward, Vector3.up));
                    spawned.Add(go);
                    // Done right after spawning, before anything else reads or plays the monster.
                    Inert(go);
                    c = go.GetComponent<Character>();
                }, 2.5f);

                GameObject fx = null;
                // Kept outside the delegates because the photo and network steps reuse the same
                // aim point.
                Vector3 aim = Vector3.zero, mid = Vector3.zero;
                yield return Step("v190 " + id + " " + sig.Name, delegate {
                    E(go != null && c != null, id + " is gone");
                    float sf = FefSigFx.SizeOf(c);
                    Vector3 eye = FefSigFx.Eye(c).position;
                    // The aim reach is the smaller of 75% of the size-scaled range and 60% of the
                    // distance to the player, so the effect stays between the two: range 20, size
                    // 1, 9 m away gives min(15, 5.4) = 5.4 m.
                    float cap = Mathf.Min(sig.Range * sf * 0.75f, Vector3.Distance(tf.position, go.transform.position) * 0.6f);
                    // Lowers the aim by half the eye's height above the feet, capped at 1 m, so by
                    // at most 0.5 m.
                    aim = eye + go.transform.forward * cap - Vector3.up * Mathf.Min(1f, eye.y - go.transform.position.y) * 0.5f;
                    mid = (eye + aim) * 0.5f;
                    fx = FefSigFx.Play(c, aim);
                    E(fx != null, id + ": no effect built");
                    E(FefSigFx.Live.Contains(fx), id + ": the effect isn't listed as running");
                }, Mathf.Min(0.5f, sig.Duration * 0.45f));

                yield return Step("v190 " + id + " mid-effect", delegate {
                    E(fx != null, id + ": the effect vanished before the photo");
                    // Includes inactive children, so systems that are switched off still count in
                    // ps.Length.
                    var ps = fx.GetComponentsInChildren<ParticleSystem>(true);
                    int alive = ps.Sum(p => p.particleCount);
                    int lines = fx.GetComponentsInChildren<LineRenderer>(true).Count(l => l.enabled);
                    int lights = fx.GetComponentsInChildren<Light>(true).Length;
                    Log("  " + id + " (" + sig.Kind + "/" + sig.Style + "): " + ps.Length + " particle systems, " + alive +
                        " particles alive, " + lines + " lines showing, " + lights + " light(s), size factor " +
                        FefSigFx.SizeOf(c).ToString("0.00"));
                    // An effect built only from lines passes with zero particles; a particle
                    // effect must show some but no more than 400.
                    E(ps.Length > 0 || lines > 0, id + ": nothing was built (no particle systems or lines - FefParticles found no materials?)");
                    E(alive > 0 || lines > 0, id + ": nothing showing mid-effect");
                    E(alive <= 400, id + ": " + alive + " particles - too many");
                    // Framing: the beam length is at least 3 m, and the camera backs off far
                    // enough to fit half of it in a 45° view, plus margin. For 5.4 m that gives
                    // 2.7 / tan 22.5° = 6.52, × 1.5 = 9.78, + 2 = 11.78 m.
                    float aimLength = Mathf.Max(3f, (aim - FefSigFx.Eye(c).position).magnitude);
                    // Horizontal sideways direction; it falls back to the monster's right when the
                    // aim points almost straight up or down and the cross product is near zero.
                    Vector3 side = Vector3.Cross(Vector3.up, (aim - FefSigFx.Eye(c).position).normalized);
                    if (side.sqrMagnitude < 0.01f) side = go.transform.right;
                    float fov = 45f;
                    float back = aimLength * 0.5f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad) * 1.5f + 2f;
                    // A Wail is framed on the monster itself, 1 m up, from farther back (range ×
                    // √size × 1.6) and from higher above than other attacks.
                    Vector3 view = sig.Kind == SigKind.Wail ? go.transform.position + Vector3.up * 1f : mid;
                    if (sig.Kind == SigKind.Wail) back = sig.Range * Mathf.Sqrt(FefSigFx.SizeOf(c)) * 1.6f;
                    FefSelfTest180.Shot(id + "_" + sig.Style + ".jpg",
                        ClearEye(view, (side + Vector3.up * (sig.Kind == SigKind.Wail ? 0.9f : 0.35f) - go.transform.forward * 0.25f), back),
                        view, fov, 900, Dir);
                    shots++;
                }, sig.Duration + 2.5f);

                yield return Step("v190 " + id + " cleaned up", delegate {
                    // Unity's == also reports a destroyed object as null, so this passes once the
                    // effect has destroyed itself.
                    bool gone = fx == null;
                    if (!gone) Log("  " + id + ": still " + fx.GetComponentsInChildren<ParticleSystem>(true).Sum(p => p.particleCount)
                        + " particles after " + (sig.Duration + 2.5f).ToString("0.0") + " s");
                    E(gone, id + ": the effect didn't clean itself up");
                    // Matched by name rather than by reference, so an effect for this id that is
                    // still listed under that name fails the check.
                    E(!FefSigFx.Live.Any(l => l != null && l.name == "fef_sig_" + id), id + ": still listed as running");
                }, 0.1f);

                // the network path, once with the first monster: its signature attack goes out
                // through FefSigFx.Send and has to come back here and be played
                if (id == ids[0])
                {
                    // Read in the first step and compared in the second; the Played count has to
                    // rise after Send for the round trip to count as arriving back here.
                    int before = 0;
                    yield return Step("v190 the network path (" + ids[0] + ")", delegate {
                        before = FefSigFx.Played;
                        FefSigFx.Send(c, aim);
                    }, 0.6f);
                    yield return Step("v190 the network path arrived", delegate {
                        E(FefSigFx.Played > before, "FEF_SigFx didn't come back to the sender (played " + FefSigFx.Played + ", was " + before + ")");
                    }, 0.1f);
                }

                yield return Step("v190 remove " + id, delegate {
                    // Also dropped from the list, so the restore step does not try to remove it a
                    // second time.
                    Remove(go);
                    spawned.Remove(go);
                }, 0.4f);
            }

            // the stone look on the player, photographed, then checked to wear off
            FefStoneLook stone = null;
            // The 2.8 given with the photo step is longer than the 2.5 passed to Stone, and the
            // wear-off check comes after that step.
            yield return Step("v190 the petrified look", delegate { stone = FefSigFx.Stone(player, 2.5f); }, 0.4f);
            yield return Step("v190 the petrified look photo", delegate {
                E(stone != null && stone.Tinted > 0, "the stone look tinted nothing");
                // The camera sits 3.2 m from a point 1 m above the player's feet, toward their
                // front and right.
                Vector3 eye = tf.position + Vector3.up * 1.0f;
                FefSelfTest180.Shot("petrified_player.jpg", ClearEye(eye, tf.forward + tf.right * 0.4f + Vector3.up * 0.2f, 3.2f), eye, 40f, 900, Dir);
                shots++;
                Log("  stone look on " + stone.Tinted + " renderer(s)");
            }, 2.8f);
            yield return Step("v190 the petrified look wears off", delegate {
                // Passes only once the FefStoneLook component is off the player object.
                E(player.GetComponent<FefStoneLook>() == null, "the stone look is still on the player");
            }, 0.1f);

            yield return Step("v190 restore", delegate {
                foreach (var g in spawned) Remove(g);
                spawned.Clear();
                // Destroys any effect still running, including ones left by a step that failed.
                foreach (var l in FefSigFx.Live.ToList()) if (l != null) UnityEngine.Object.Destroy(l);
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  " + shots + " photos in " + Dir);
            }, 0.4f);
        }

        // a spot a few metres ahead of the player that isn't inside a rock or a wall - photos
        // of a signature attack are packed full of rock otherwise
        private static Vector3 ClearSpot(Player player, float dist, Action<string> Log)
        {
            // Ten headings are tried, alternating left and right out to directly behind. Each
            // candidate is snapped to the ground where ZoneSystem gives a height. For 9 m the
            // probe radius is max(1.5, 3.15) = 3.15 m.
            var tf = player.transform;
            Vector3 eye = player.GetEyePoint();
            float r = Mathf.Max(1.5f, dist * 0.35f);
            Vector3 forward = Vector3.zero;
            foreach (float ang in new[] { 0f, 35f, -35f, 70f, -70f, 105f, -105f, 140f, -140f, 180f })
            {
                Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * new Vector3(tf.forward.x, 0f, tf.forward.z).normalized;
                Vector3 p = tf.position + dir * dist;
                float gy;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out gy, 1000)) p.y = gy;
                if (ang == 0f) forward = p;
                // The sphere's bottom sits 0.3 m above the ground, so only rock or walls near the
                // spot can block it, not the ground.
                bool walled = Physics.CheckSphere(p + Vector3.up * (r + 0.3f), r, Solid);
                // Terrain counts here, so a rise between the player's eye and the spot also
                // rejects it.
                bool screened = Physics.Linecast(eye, p + Vector3.up * r, SolidAndGround);
                if (!walled && !screened) return p;
            }
            Log("    (no clear spot found - spawning straight ahead)");
            // Falls back to the ground-snapped spot straight ahead even though it is blocked.
            return forward;
        }

        // a camera spot `dist` along `dir` from `target` (turned about the vertical if blocked)
        // that isn't inside a wall, rock or the ground - photos of signature attacks are otherwise full of stone
        private static Vector3 ClearEye(Vector3 target, Vector3 dir, float dist)
        {
            // Normalised so the camera ends up exactly dist away, whatever length the caller's mix
            // of vectors has.
            dir = dir.normalized;
            foreach (float ang in new[] { 0f, 25f, -25f, 50f, -50f, 75f, -75f, 110f, -110f })
            {
                Vector3 p = target + Quaternion.AngleAxis(ang, Vector3.up) * dir * dist;
                // The view line ignores terrain, but the 0.3 m sphere does not, so the camera can
                // never sit inside the ground.
                if (!Physics.Linecast(p, target, Solid) && !Physics.CheckSphere(p, 0.3f, SolidAndGround)) return p;
            }
            // If every heading is blocked, the unrotated position is used anyway.
            return target + dir * dist;
        }

        /// <summary>
        /// Wakes a sleeping monster at every level it reads: the AI flag, the synced and local
        /// animators, and the ZDO. It then tames it, turns off BaseAI and FefMonster and empties
        /// its drops. Any exception from SetTamed is swallowed so the rest still runs.
        /// </summary>
        private static void Inert(GameObject go)
        {
            var ai = go.GetComponent<MonsterAI>();
            if (ai != null && ai.m_sleeping)
            {
                ai.m_sleeping = false;
                var zsa = go.GetComponentInChildren<ZSyncAnimation>();
                if (zsa != null) zsa.SetBool("sleeping", false);
                var anim = go.GetComponentInChildren<Animator>();
                if (anim != null) anim.SetBool("sleeping", false);
                var nv = go.GetComponent<ZNetView>();
                if (nv != null && nv.IsValid()) nv.GetZDO().Set(ZDOVars.s_sleeping, false);
            }
            var ch = go.GetComponent<Character>();
            if (ch != null) { try { ch.SetTamed(true); } catch { } }
            var baseAi = go.GetComponent<BaseAI>();
            if (baseAi != null) baseAi.enabled = false;
            var fm = go.GetComponent<FefMonster>();
            if (fm != null) fm.enabled = false;
            var drop = go.GetComponent<CharacterDrop>();
            if (drop != null) drop.m_drops.Clear();
        }

        private static void Remove(GameObject go)
        {
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            // Uses the networked destroy when the object has a valid ZNetView and a scene exists,
            // and a plain Destroy otherwise.
            if (nv != null && nv.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(go);
            else UnityEngine.Object.Destroy(go);
        }
    }
}
