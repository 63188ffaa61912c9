/*
 * Runs a coroutine self-test on winged creatures. For each requested id it spawns the creature on
 * the ground in front of the player and waits for its clip table and look parts to settle. It then
 * records each fixed-anchor part's offset in its bone's frame and flies the creature through
 * takeoff, the fly loop and landing. Along the way it checks the phase names, the clip weight, the
 * spine lean and the wing blend, and it checks that those recorded offsets stay within a
 * tolerance. Locals such as go, fc, looks and baseOff are captured by the Step lambdas and carried
 * from one step to the next, so the steps only make sense in the order written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Winged walkers with authored body clips: takeoff clip → fly loop → land clip, with
    /// the weapons, horns and crest still riding their bones through the clips (the look
    /// part offsets from their bones are measured on the ground, then checked against the
    /// same offsets in the fly loop and the landing flare), the body leaning forward in the
    /// fly loop, and the wings staying spread through the landing flare and relaxing once
    /// the Animator takes over again.
    /// </summary>
    public static class FefSelfTest486
    {
        /// <summary>
        /// Largest allowed change, in metres, between a part's offset from its bone on the ground
        /// and the same offset sampled in the fly loop or the landing flare.
        /// </summary>
        private const float AttachTol = 0.03f;

        /// <summary>
        /// Throws an Exception carrying the message when the condition is false, which ends the
        /// Step lambda it is called from.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Returns the part's position relative to the bone, rotated into the bone's local frame
        /// (scale is ignored), so the value stays fixed while a rigidly riding part turns with its
        /// bone.
        /// </summary>
        private static Vector3 Off(Transform bone, Transform part)
        {
            // Example: with the bone yawed 90 degrees about Y and the part 1 m along world +X from
            // it, the inverse rotation maps that vector to (0, 0, 1), and it keeps that value as
            // the bone turns.
            return Quaternion.Inverse(bone.rotation) * (part.position - bone.position);
        }

        /// <summary>
        /// Raises worst to the largest offset change seen and stores that part's name in name. It
        /// adds one to n for every part compared, so n counts part samples rather than frames. It
        /// skips parts that are not fixed anchors or that have no ground baseline.
        /// </summary>
        private static void Dev(FairyRaceLooks looks, Dictionary<Transform, Vector3> baseOff,
            ref float worst, ref string name, ref int n)
        {
            // A null looks leaves n at zero, which later makes the "no part sample" checks fail
            // whenever a baseline exists.
            if (looks == null) return;
            foreach ((string name, Transform bone, Transform part, bool fixedAnchor) att in looks.AttachedParts())
            {
                if (!att.fixedAnchor) continue;
                Vector3 bo;
                if (!baseOff.TryGetValue(att.part, out bo)) continue;
                n++;
                var d = (Off(att.bone, att.part) - bo).magnitude;
                // The strict comparison keeps the first part's name when two parts tie on the same
                // deviation.
                if (d > worst) { worst = d; name = att.name; }
            }
        }

        /// <summary>
        /// Builds a multi-line diagnostic string with one header line about the spawn and one line
        /// per attached part, showing its live offset next to its ground baseline. The
        /// FindObjectsOfType counts cover the whole scene, not just this spawn.
        /// </summary>
        private static string Describe(string tag, GameObject go, Character ch, FefFolkFlyClips fc,
            FairyRaceLooks looks, Dictionary<Transform, Vector3> baseOff)
        {
            var sb = new StringBuilder();
            sb.Append("  [attach-log] ").Append(tag)
              .Append(": t=").Append(Time.time.ToString("0.00"))
              .Append(" frame=").Append(Time.frameCount)
              .Append(" pos=").Append(go != null ? go.transform.position.ToString("0.00") : "null")
              .Append(" vel=").Append(go != null && go.GetComponent<Rigidbody>() != null
                  ? go.GetComponent<Rigidbody>().velocity.magnitude.ToString("0.00") : "-")
              .Append(" onGround=").Append(ch != null && ch.IsOnGround())
              .Append(" flying=").Append(ch != null && ch.IsFlying())
              .Append(" phase=").Append(fc != null ? fc.Phase : "-")
              .Append(" weight=").Append(fc != null ? fc.Weight.ToString("0.00") : "-")
              .Append(" flyClipsInScene=").Append(UnityEngine.Object.FindObjectsOfType<FefFolkFlyClips>().Length)
              .Append(" looksInScene=").Append(UnityEngine.Object.FindObjectsOfType<FairyRaceLooks>().Length);
            if (looks != null)
                foreach ((string name, Transform bone, Transform part, bool fixedAnchor) att in looks.AttachedParts())
                {
                    Vector3 bo;
                    sb.Append("\n    ").Append(att.name)
                      .Append(" fixed=").Append(att.fixedAnchor)
                      .Append(" bone=").Append(att.bone != null ? att.bone.name : "null")
                      .Append(" partParent=").Append(att.part != null && att.part.parent != null ? att.part.parent.name : "null")
                      .Append(" off=").Append(Off(att.bone, att.part).ToString("0.000"))
                      .Append(" base=").Append(baseOff.TryGetValue(att.part, out bo) ? bo.ToString("0.000") : "none")
                      .Append(" partPos=").Append(att.part.position.ToString("0.00"))
                      .Append(" bonePos=").Append(att.bone.position.ToString("0.00"));
                }
            return sb.ToString();
        }

        [FefScope("flyclips", "v486", Doc = "winged walkers with authored body clips (default Vrock): table loaded and bound, phases takeoff, fly (spine leans forward), land (wings spread through the flare), ground (clips off, wings folded)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // The filter is a comma-separated id list and defaults to Vrock when empty. Each
            // trimmed token is matched case-insensitively against the bestiary and replaced by the
            // stored id's spelling. A token with no match is kept as typed, so the first step
            // fails with "no bestiary entry".
            var ids = (string.IsNullOrEmpty(filter) ? "Vrock" : filter)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => FefBestiaryData.All.FirstOrDefault(d =>
                    string.Equals(d.Id, x.Trim(), StringComparison.OrdinalIgnoreCase))?.Id ?? x.Trim())
                .ToArray();
            for (int k = 0; k < ids.Length; k++)
            {
                string id = ids[k];

                // These start null for every id and are filled inside the Step lambdas, so a
                // failed step leaves them null and the later null guards let the loops fall
                // through.
                GameObject go = null; FefWingedWalker w = null; Character ch = null;
                FefRaceModelBody body = null; FefFolkFlyClips fc = null;
                float lean = 0f;

                // Spawns 14 m along world +Z from the player, rotated to face -Z, back toward the
                // player's side.
                Vector3 pos = player.transform.position + Vector3.forward * 14f;
                var rot = Quaternion.LookRotation(-Vector3.forward, Vector3.up);
                yield return Step(id + ": spawned on the ground with a loaded clip table", () =>
                {
                    var defs = FefBestiaryData.All;
                    var def = defs.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no bestiary entry " + id);
                    E(FefWingedWalkers.Has(id), "no FefWingedWalkers row " + id);

                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");

                    float gh;
                    // Example: with the player at y 30 and the ground at 25, the spawn goes to 28,
                    // because it never sits more than 2 m below the player's height; with the
                    // ground at 35 it goes to 35.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out gh))
                        pos.y = Mathf.Max(gh, pos.y - 2f);
                    go = UnityEngine.Object.Instantiate(prefab, pos, rot);

                    // Disabling MonsterAI leaves the fly assist settings set by the steps as the
                    // only driver of the creature's movement.
                    var mai = go.GetComponent<MonsterAI>();
                    if (mai != null) mai.enabled = false;
                    FefDevLoop.FaceSpawn(go, rot);

                    ch = go.GetComponent<Character>();
                    w = go.GetComponent<FefWingedWalker>();
                    body = go.GetComponent<FefRaceModelBody>();
                    E(ch != null && w != null && w.Row != null, id + ": no Character / FefWingedWalker row on the spawn");
                    var rb = go.GetComponent<Rigidbody>();
                    // Makes the rigidbody non-kinematic so physics can move the creature during
                    // the flight.
                    if (rb != null) rb.isKinematic = false;
                }, 6f);

                // Hold until the clips are loaded and the look parts stop moving on their bones:
                // measuring while they still settle would bake that drift into the baseline
                // as if it were an attach change.
                FairyRaceLooks looks = null;
                float tGround = Time.time;
                // Waits up to 8 s for a FefFolkFlyClips component that reports Loaded. On timeout
                // the test goes on, and the next step reports the failure.
                while (go != null && Time.time - tGround < 8f &&
                    (go.GetComponent<FefFolkFlyClips>() == null || !go.GetComponent<FefFolkFlyClips>().Loaded)) yield return null;
                var baseOff = new Dictionary<Transform, Vector3>();
                looks = go != null ? go.GetComponent<FairyRaceLooks>() : null;
                tGround = Time.time;
                // Gives the looks component up to 5 s to appear and list at least one attached
                // part, fetching it again each frame.
                while (Time.time - tGround < 5f && (looks == null || looks.AttachedParts().Count == 0))
                {
                    yield return null;
                    looks = go != null ? go.GetComponent<FairyRaceLooks>() : null;
                }
                tGround = Time.time;
                int still = 0; var last = new Dictionary<Transform, Vector3>();
                // Settles for up to 6 s, until 30 consecutive frames pass in which every listed
                // part's offset moved less than 1 mm. A part seen for the first time sets worst to
                // 1, which resets the count. A frame with no parts also resets it, because any
                // stays false.
                while (Time.time - tGround < 6f && still < 30)
                {
                    // Sampling at end of frame reads the pose after this frame's animation and
                    // late updates have been applied.
                    yield return new WaitForEndOfFrame();
                    if (looks == null) break;
                    float worst = 0f; bool any = false;
                    foreach ((string name, Transform bone, Transform part, bool fixedAnchor) att in looks.AttachedParts()) // fixedAnchor AND the bone's always-hung kit
                    {
                        var o = Off(att.bone, att.part);
                        any = true;
                        if (last.TryGetValue(att.part, out var prev)) worst = Mathf.Max(worst, (o - prev).magnitude);
                        else worst = 1f;
                        last[att.part] = o;
                    }
                    still = any && worst < 0.001f ? still + 1 : 0;
                }
                Log("  " + id + ": ground baseline settled after " + (Time.time - tGround).ToString("0.00") + " s (" + still + " still frames)");
                last = null;
                yield return new WaitForEndOfFrame();

                // Only fixed-anchor parts get a baseline, keyed by the part's Transform, and Dev
                // compares against exactly this set.
                if (looks != null)
                    foreach ((string name, Transform bone, Transform part, bool fixedAnchor) att in looks.AttachedParts())
                        if (att.fixedAnchor) baseOff[att.part] = Off(att.bone, att.part);
                Log(Describe("baseline on the ground", go, ch,
                    go != null ? go.GetComponent<FefFolkFlyClips>() : null, looks, baseOff));

                // Requires at least 18 bones bound to the live skeleton, and the ground phase at
                // zero clip weight, before commanding takeoff with a climb assist target of 5.
                yield return Step(id + ": the clip table is loaded and every bone has a bind pose", () =>
                {
                    fc = go.GetComponent<FefFolkFlyClips>();
                    E(fc != null, id + ": no FefFolkFlyClips on the spawn (the row names no clip table)");
                    E(fc.Loaded, id + ": " + fc.Status());
                    Log("  " + id + ": " + fc.Status() + ", " + fc.Binds + " bones with a bind pose");
                    E(fc.Binds >= 18, id + ": only " + fc.Binds + " bones bound to the live skeleton");
                    E(fc.Phase == "ground" && fc.Weight <= 0f, id + ": clips active on the ground (" + fc.Status() + ")");
                    // Take off and climb.
                    ch.TakeOff();
                    w.AssistClimbTo = 5f;
                    w.Assist = FlyAssist.Climb;
                }, 0.2f);

                bool sawTakeoff = false;
                float tStart = Time.time;
                // Watches for the takeoff phase for up to 12 s before the fly phase arrives. The
                // phase is read once per frame, so a takeoff phase that begins and ends between
                // two reads is not recorded.
                while (Time.time - tStart < 12f && fc != null && fc.Phase != "fly")
                {
                    if (fc.Phase == "takeoff") sawTakeoff = true;
                    yield return null;
                }
                tStart = Time.time;
                while (Time.time - tStart < 12f && w != null && w.Altitude() < 2f) yield return null;
                lean = 0f; float devFly = 0f; string devFlyName = ""; int measuredFly = 0;
                tStart = Time.time;
                // Samples for 1.5 s, keeping the largest absolute spine lean. Part offsets are
                // read only after the frame ends and only while the phase is still fly.
                while (Time.time - tStart < 1.5f && fc != null)
                {
                    lean = Mathf.Max(lean, Mathf.Abs(fc.SpineLeanDeg));
                    yield return new WaitForEndOfFrame();
                    if (fc.Phase == "fly") Dev(looks, baseOff, ref devFly, ref devFlyName, ref measuredFly);
                }
                Log(Describe("end of the fly sampling (worst " + devFly.ToString("0.000") + " m " + devFlyName + ")",
                    go, ch, fc, looks, baseOff));
                yield return Step(id + ": takeoff clip then the fly loop, body leaning forward", () =>
                {
                    Log("  " + id + ": " + w.Status() + "; " + fc.Status() + "; largest lean " + lean.ToString("0") + " deg");
                    E(sawTakeoff, id + ": phase takeoff was never entered");
                    E(ch.IsFlying() && fc.Phase == "fly", id + ": not in the fly loop (" + fc.Status() + ")");
                    E(fc.Weight > 0.95f, id + ": fly clip not at full weight (" + fc.Weight.ToString("0.00") + ")");
                    E(lean > 10f, id + ": the body stays upright in flight (spine lean " + lean.ToString("0") + " deg)");
                    Log("  " + id + ": fly phase, " + measuredFly + " part samples, largest offset change from the bone " +
                        devFly.ToString("0.000") + " m (" + devFlyName + "), " + baseOff.Count + " attached parts measured on the ground");
                    // With no baseline parts the attach checks are skipped, so this step can pass
                    // without any offset ever being measured.
                    if (baseOff.Count > 0)
                    {
                        E(measuredFly > 0, id + ": no part sample in the fly phase");
                        E(devFly < AttachTol, id + ": a look part is NOT attached in flight: " + devFlyName +
                            " moved " + devFly.ToString("0.000") + " m from its offset on the bone (limit " + AttachTol + ")");
                    }
                    // Land and watch the flare.
                    w.Assist = FlyAssist.Descend;
                }, 0.2f);

                // flareBlend only goes down from 1, and flareSpread turns false on any airborne
                // land-phase frame with a wing blend below 0.5.
                bool sawLand = false; float flareBlend = 1f; bool flareSpread = true;
                float devFlare = 0f; string devFlareName = ""; int measuredFlare = 0;
                tStart = Time.time;
                // Exits once the ground phase follows an observed land phase, or after 25 s.
                while (Time.time - tStart < 25f && fc != null && !(sawLand && fc.Phase == "ground"))
                {
                    if (fc.Phase == "land")
                    {
                        sawLand = true;
                        // Wing blend counts only while airborne, past 0.3 of the land clip, and on
                        // bodies that have wing bones, so the touchdown itself is not judged.
                        if (!ch.IsOnGround() && fc.ClipT > 0.3f && body != null && body.WingBoneCount > 0)
                        {
                            flareBlend = Mathf.Min(flareBlend, body.WingBlend);
                            if (body.WingBlend < 0.5f) flareSpread = false;
                        }
                    }
                    yield return new WaitForEndOfFrame();
                    // Offsets are sampled from 0.2 of the land clip onward, earlier than the
                    // wing-blend window, and only while the creature is still airborne.
                    if (fc != null && fc.Phase == "land" && !ch.IsOnGround() && fc.ClipT > 0.2f)
                        Dev(looks, baseOff, ref devFlare, ref devFlareName, ref measuredFlare);
                }
                tStart = Time.time;
                while (Time.time - tStart < 3f && fc != null && fc.Weight > 0f) yield return null;
                tStart = Time.time;
                while (Time.time - tStart < 3f && body != null && body.WingBoneCount > 0 && body.WingBlend >= 0.1f) yield return null;

                // The wing checks are skipped for bodies without wing bones, but the phase, the
                // landing and the clip-weight checks still apply to them.
                yield return Step(id + ": landing clip with the wings spread through the flare, then back to the Animator", () =>
                {
                    Log("  " + id + ": " + w.Status() + "; " + fc.Status() + "; smallest wing blend in the flare " + flareBlend.ToString("0.00"));
                    E(sawLand, id + ": phase land was never entered");
                    Log("  " + id + ": land flare, " + measuredFlare + " part samples, largest offset change from the bone " +
                        devFlare.ToString("0.000") + " m (" + devFlareName + ")");
                    if (baseOff.Count > 0)
                    {
                        E(measuredFlare > 0, id + ": no part sample in the landing flare");
                        E(devFlare < AttachTol, id + ": a look part is NOT attached in the landing flare: " + devFlareName +
                            " moved " + devFlare.ToString("0.000") + " m from its offset on the bone (limit " + AttachTol + ")");
                    }
                    E(flareSpread, id + ": the wings folded in the air during the landing flare (blend " + flareBlend.ToString("0.00") + ")");
                    E(!ch.IsFlying() && ch.IsOnGround(), id + ": not landed");
                    E(fc.Phase == "ground" && fc.Weight <= 0f, id + ": clips still active after landing (" + fc.Status() + ")");
                    if (body != null && body.WingBoneCount > 0)
                        E(body.WingBlend < 0.1f, id + ": wings still spread after landing (blend " + body.WingBlend.ToString("0.00") + ")");
                }, 0.2f);

                // Destroys the spawn and clears the references before the next id, so the next
                // creature starts from fresh state.
                if (go != null) UnityEngine.Object.Destroy(go);
                fc = null;
                looks = null;
            }
        }
    }
}
