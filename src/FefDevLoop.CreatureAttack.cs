/*
 * Drives one humanoid, either the last spawned creature or the player, through a single attack and
 * records how its body moves, adding every finding to the `res` list. Options after the tag are
 * read first, then the subject is turned, settled and framed by a camera placed from those
 * options. Next come the bone lookups and the call to StartAttack. A loop then runs once per
 * rendered frame: it samples the animator state, measures feet, hips, posture and hand reach,
 * photographs the pose at fixed fractions of clip progress and appends a tab-separated row. The
 * static `s_triggerAt` and `s_triggerChar` fields are shared with code outside this method, which
 * sets when the hit fires; the loop only resets and reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>
        /// `cattack`: make the last spawned creature (or the player) attack, photograph the attack at
        /// fixed progress moments and log feet, posture, hand reach and hit timing for every frame.
        /// </summary>
        public static IEnumerator RunCreatureChecks(Player p, string[] a, List<string> res)
        {
            // Invariant culture makes option values such as `cam=1.5` parse with a dot, and makes
            // every logged number print with a dot, whatever the machine locale.
            CultureInfo ci = CultureInfo.InvariantCulture;
            if (p == null || a.Length < 2)
            {
                res.Add("FAIL cattack <tag> [dist] [side|q34|front|front0] [player] [f6|f8] [exact] [attack2]");
                yield break;
            }

            // Each flag is a case-insensitive exact match anywhere after the tag in `a[1]`, so
            // order does not matter and unknown words are ignored; `front` and `front0` are
            // separate words.
            bool onPlayer = a.Skip(2).Any(x => x.Equals("player", StringComparison.OrdinalIgnoreCase));
            bool q34 = a.Skip(2).Any(x => x.Equals("q34", StringComparison.OrdinalIgnoreCase));
            bool f6 = a.Skip(2).Any(x => x.Equals("f6", StringComparison.OrdinalIgnoreCase));
            bool f8 = a.Skip(2).Any(x => x.Equals("f8", StringComparison.OrdinalIgnoreCase));
            bool exact = a.Skip(2).Any(x => x.Equals("exact", StringComparison.OrdinalIgnoreCase));
            bool front = a.Skip(2).Any(x => x.Equals("front", StringComparison.OrdinalIgnoreCase));

            GameObject creature = onPlayer ? p.gameObject : LastSpawn;
            if (creature == null)
            {
                res.Add("FAIL cattack: spawn a creature first (or `player`)");
                yield break;
            }

            Humanoid ch = creature.GetComponent<Humanoid>();
            // The player's animator is read from `p.m_animator`; a creature's is the first
            // Animator among its children, inactive ones included because of the `true` argument.
            Animator animator = onPlayer ? p.m_animator : creature.GetComponentInChildren<Animator>(true);
            if (ch == null || animator == null)
            {
                res.Add("FAIL cattack: no Humanoid or Animator");
                yield break;
            }

            if (!onPlayer)
            {
                // Every BaseAI on a creature is switched off so it does not walk or turn on its
                // own during the measurement; the player is left as is.
                foreach (BaseAI ai in creature.GetComponents<BaseAI>())
                {
                    ai.enabled = false;
                }
            }

            if (StageOn)
            {
                res.Add(ClearStageLitter(creature));
            }

            // On the stage the subject faces world +Z; otherwise it faces the player on the
            // horizontal plane, falling back to its own forward when the player is within 0.1 m
            // horizontally (squared length 0.01).
            Vector3 toward = Vector3.forward;
            if (!StageOn)
            {
                toward = p.transform.position - creature.transform.position;
                toward.y = 0f;
                toward = toward.sqrMagnitude > 0.01f ? toward.normalized : creature.transform.forward;
            }
            creature.transform.rotation = Quaternion.LookRotation(toward, Vector3.up);
            ch.SetLookDir(toward, 0f);
            yield return new WaitForSeconds(ItemShotFill);

            // Unity reports a destroyed object as null, so the subject is checked again after
            // every wait.
            if (creature == null)
            {
                res.Add("FAIL cattack: the subject was destroyed");
                yield break;
            }

            if (!onPlayer)
            {
                // The creature picks a weapon against the player, then gets 0.5 s before the
                // weapon is logged.
                ch.EquipBestWeapon(p, null, null, null);
                yield return new WaitForSeconds(0.5f);
            }

            res.Add(CreatureWeaponLine(creature));

            // Let the subject settle on the ground before the attack, at most 3 s.
            float settleStart = Time.realtimeSinceStartup;
            // Ends when the subject is on the ground and moving slower than 0.1 m/s, or after 3 s
            // of real time, or when it is destroyed; real time keeps the limit independent of the
            // game's time scale.
            while (creature != null && Time.realtimeSinceStartup - settleStart < 3f &&
                   (!ch.IsOnGround() || !(ch.GetVelocity().magnitude < 0.1f)))
            {
                yield return null;
            }

            if (creature == null)
            {
                res.Add("FAIL cattack: the subject was destroyed");
                yield break;
            }

            // Facing is applied again after the waits, and `start`, `fwd` and `side` are captured
            // from this final pose.
            creature.transform.rotation = Quaternion.LookRotation(toward, Vector3.up);
            ch.SetLookDir(toward, 0f);
            Vector3 start = creature.transform.position;
            Vector3 fwd = creature.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // With `fwd` = +Z this gives `side` = +X, the subject's right in Unity's axes.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            float floor = StageOn ? StagePos.y : start.y;

            float camScale = 1f;
            foreach (string o in a.Skip(2))
            {
                if (o.StartsWith("cam=", StringComparison.OrdinalIgnoreCase))
                {
                    float.TryParse(o.Substring(4), NumberStyles.Float, ci, out camScale);
                }
            }

            // Default look point is 0.9 m up and 0.4 m ahead of the feet, with height scaled by
            // `cam=`; for example, `cam=2` raises it to 1.8 m.
            Vector3 look = start + Vector3.up * 0.9f * camScale + fwd * 0.4f;
            // NaN marks "no aimup= given"; only then is the default look point kept, and `aimfwd=`
            // and `aimside=` only take effect together with `aimup=`.
            float aimUp = float.NaN;
            float aimFwd = 0f;
            float aimSide = 0f;
            foreach (string r in a.Skip(2))
            {
                if (r.StartsWith("aimup=", StringComparison.OrdinalIgnoreCase))
                {
                    float.TryParse(r.Substring(6), NumberStyles.Float, ci, out aimUp);
                }
                if (r.StartsWith("aimfwd=", StringComparison.OrdinalIgnoreCase))
                {
                    float.TryParse(r.Substring(7), NumberStyles.Float, ci, out aimFwd);
                }
                if (r.StartsWith("aimside=", StringComparison.OrdinalIgnoreCase))
                {
                    float.TryParse(r.Substring(8), NumberStyles.Float, ci, out aimSide);
                }
            }
            if (!float.IsNaN(aimUp))
            {
                look = start + Vector3.up * aimUp + fwd * aimFwd + side * aimSide;
            }

            bool top = a.Skip(2).Any(x => x.Equals("top", StringComparison.OrdinalIgnoreCase));
            bool front0 = a.Skip(2).Any(x => x.Equals("front0", StringComparison.OrdinalIgnoreCase));
            // Priority is front0, then front, then q34, then side: `front` looks mostly from
            // ahead, tilted toward the subject's left, and `q34` sits halfway between right and
            // front.
            Vector3 camDir = front0 ? fwd
                : front ? (fwd * 0.9f - side * 0.42f).normalized
                : q34 ? (side + fwd).normalized
                : side;
            // The camera stands 4.6 m from the look point and 0.9 m higher for front views, 0.55 m
            // otherwise, all times `camScale`; for a side view with scale 1 and `fwd` = +Z that is
            // start + (4.6, 1.45, 0.4).
            Vector3 camPos = look + camDir * 4.6f * camScale + Vector3.up * (front | front0 ? 0.9f : 0.55f) * camScale;
            if (top)
            {
                // The 0.02 m side offset keeps the view direction from lying exactly along world
                // up. File names still use the view word chosen below.
                camPos = look + Vector3.up * 4.6f * camScale + side * 0.02f;
            }
            string view = front0 ? "front0" : front ? "front" : q34 ? "q34" : "side";

            // Bones are looked up by name on the drawn body, and any of them may be null; each
            // measurement below skips or marks the ones that are missing.
            var smr = DrawnBody(creature);
            Transform hips = FindBone(smr, "Hips");
            Transform head = FindBone(smr, "Head");
            Transform leftFoot = FindBone(smr, "LeftFoot");
            Transform rightFoot = FindBone(smr, "RightFoot");
            Transform leftToe = FindBone(smr, "LeftToeBase");
            Transform rightToe = FindBone(smr, "RightToeBase");
            Transform leftHand = FindBone(smr, "LeftHand");
            Transform rightHand = FindBone(smr, "RightHand");
            Transform spine = FindBone(smr, "Spine2");
            FefRaceModelBody body = creature.GetComponent<FefRaceModelBody>();

            // The bone flags print in the order hips/head/left foot/right foot/left toe/right toe.
            res.Add("cattack subject " + (onPlayer ? "player" : creature.name) +
                    ", body " + (smr != null ? (smr.transform.parent != null ? smr.transform.parent.name + "/" : "") + smr.name : "none") +
                    ", bones " + (hips != null) + "/" + (head != null) + "/" + (leftFoot != null) + "/" + (rightFoot != null) +
                    "/" + (leftToe != null) + "/" + (rightToe != null) +
                    ", foot rule " + (FefRaceModelBody.CreatureFootRule ? "on" : "off") +
                    (body != null ? ", race " + (body.RaceOverride ?? "player") : ""));

            // The idle state's hash is taken before the attack so the loop can tell when the
            // animator has left it.
            int idleHash = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            LogArmTwist(smr, a[1] + "_idle", res);
            float hpBefore = p.GetHealth();
            // A creature attacks with the player as target; the player attacks with no target.
            bool started = ch.StartAttack(onPlayer ? null : p, false);
            res.Add("cattack: StartAttack -> " + started + ", InAttack " + ch.InAttack());
            res.Add(AttackParamsLine(ch, p, creature));
            // Weapon logging is wrapped so any exception from the item data only adds a line and
            // does not end the coroutine.
            try
            {
                ItemDrop.ItemData weapon = ch.GetCurrentWeapon();
                res.Add("cattack item " + (weapon == null
                    ? "none"
                    : weapon.m_shared.m_name + " anim '" + weapon.m_shared.m_attack.m_attackAnimation +
                      "' unarmed " + (ch.m_unarmedWeapon != null && weapon == ch.m_unarmedWeapon.m_itemData) +
                      " dmg " + weapon.m_shared.m_damages.GetTotalDamage().ToString("0")));
            }
            catch (Exception w)
            {
                res.Add("cattack item log: " + w.Message);
            }

            // The refusal is checked only after the parameter and weapon lines are added, so they
            // appear even when the attack did not start.
            if (!started)
            {
                res.Add("FAIL cattack: StartAttack refused (no weapon or on cooldown)");
                yield break;
            }

            if (a.Skip(2).Any(x => x.Equals("attack2", StringComparison.OrdinalIgnoreCase)))
            {
                // The plain `attack` trigger is reset before `attack2` is set, so only the second
                // trigger is pending.
                if (animator.parameters.Any(q => q.name == "attack2"))
                {
                    animator.ResetTrigger("attack");
                    animator.SetTrigger("attack2");
                    res.Add("cattack: trigger attack2 sent instead of attack");
                }
                else
                {
                    res.Add("cattack: no attack2 parameter in this controller (Attack1 plays)");
                }
            }

            // Names pair index by index with `momentAt`, which holds fractions of clip progress;
            // `f8` wins over `f6`, and with neither the three default moments are used.
            string[] moments = f8 ? new[] { "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8" }
                : f6 ? new[] { "f1", "f2", "f3", "f4", "f5", "f6" }
                : new[] { "windup", "hit", "recover" };
            float[] momentAt = f8 ? new[] { 0.06f, 0.18f, 0.3f, 0.42f, 0.54f, 0.66f, 0.78f, 0.9f }
                : f6 ? new[] { 0.08f, 0.24f, 0.4f, 0.56f, 0.72f, 0.88f }
                : new[] { 0.22f, 0.45f, 0.8f };

            // A value of -1 means no hit yet, so a non-negative value later means the trigger came
            // during this attack.
            s_triggerAt = -1f;
            s_triggerChar = ch;
            // -999 and 999 are sentinels for running maxima and minima and print as they are when
            // no frame updates them.
            float bestReach = -999f;
            float reachAtHit = -999f;
            float bestReachProgress = 0f;
            float hitProgress = -1f;
            int next = 0;
            float t0 = Time.realtimeSinceStartup;
            float startNorm = -1f;
            float shotTime = 0f;
            string clipInfo = "";
            int clipHash = 0;
            StringBuilder trace = new StringBuilder("t\tprog\tclip\troot_y_cm\troot_fwd_cm\thips_y_cm\tlfoot_y_cm\trfoot_y_cm\tltoe_y_cm\trtoe_y_cm\tlow_l_cm\tlow_r_cm\tgrounded\tpitch_deg\tfoot_raise_cm\treach_cm\thit\tphoto\n");
            int frames = 0;
            int bothFeetUp = 0;
            int notGrounded = 0;
            float rootMax = -999f;
            float lowerFootMax = -999f;
            float pitchMax = -999f;
            float pitchMin = 999f;
            float hipsMin = 999f;
            float hipsMax = -999f;
            float raiseMax = 0f;
            float rootTravel = 0f;

            // The 4 s budget counts real time minus the time spent taking photos, so slow captures
            // do not shorten the measurement.
            while (Time.realtimeSinceStartup - t0 - shotTime < 4f)
            {
                // Sampling after the frame is drawn measures the pose as it was rendered.
                yield return new WaitForEndOfFrame();

                if (creature == null)
                {
                    res.Add("FAIL cattack: the subject was destroyed mid-attack");
                    yield break;
                }

                // During a transition the incoming state is used unless it is idle, so progress
                // follows the attack from the start of the blend into it and not the idle blend
                // out of it.
                AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
                if (animator.IsInTransition(0))
                {
                    AnimatorStateInfo nextState = animator.GetNextAnimatorStateInfo(0);
                    if (nextState.fullPathHash != idleHash)
                    {
                        state = nextState;
                    }
                }

                // The start is fixed at the first frame that is not idle, or after 1.5 s. An
                // attack state gets startNorm 0, so progress equals its normalized time. A subject
                // still idle after that counts progress from idle's current time.
                if (startNorm < 0f)
                {
                    // Wait up to 1.5 s for the attack state to leave idle.
                    if (state.fullPathHash == idleHash && Time.realtimeSinceStartup - t0 < 1.5f)
                    {
                        continue;
                    }
                    startNorm = state.fullPathHash == idleHash ? state.normalizedTime : 0f;
                    clipHash = state.fullPathHash;
                    clipInfo = "state hash " + state.fullPathHash + " length " + state.length.ToString("0.00", ci) + " s";
                }

                float progress = state.normalizedTime - startNorm;
                // Example: a normalized time of 0.45 is progress 0.45, the default "hit" moment.
                // The loop ends early only after progress passes 1.05 and InAttack is false;
                // otherwise it runs to the time budget.
                if (progress >= 1.05f && !ch.InAttack())
                {
                    break;
                }

                frames++;
                // Heights are centimetres above `floor`, and forward travel is centimetres along
                // `fwd` from `start`; moving 0.3 m ahead gives 30.
                float rootY = (creature.transform.position.y - floor) * 100f;
                float rootFwd = Vector3.Dot(creature.transform.position - start, fwd) * 100f;
                LowestFeet(smr, creature.transform, floor, out float lowLeft, out float lowRight);
                float pitch = 0f;
                if (hips != null && head != null)
                {
                    Vector3 spineUp = head.position - hips.position;
                    // Pitch is the hips-to-head lean from vertical in the forward plane, positive
                    // when leaning forward; for example, 0.5 m up and 0.5 m ahead gives atan2(0.5,
                    // 0.5) = 45 degrees.
                    pitch = Mathf.Atan2(Vector3.Dot(spineUp, fwd), spineUp.y) * 57.29578f;
                }
                bool grounded = ch.IsOnGround();
                float raise = body != null ? body.FootRaise * 100f : 0f;

                float lowerFoot = Mathf.Min(lowLeft, lowRight);
                // LowestFeet and HeightCm values of 9000 or more are treated as not measured and
                // kept out of the ranges; a lower foot above 3 cm counts as both feet off the
                // floor.
                if (lowerFoot < 9000f)
                {
                    lowerFootMax = Mathf.Max(lowerFootMax, lowerFoot);
                    if (lowerFoot > 3f)
                    {
                        bothFeetUp++;
                    }
                }
                if (!grounded)
                {
                    notGrounded++;
                }
                rootMax = Mathf.Max(rootMax, rootY);
                pitchMax = Mathf.Max(pitchMax, pitch);
                pitchMin = Mathf.Min(pitchMin, pitch);
                raiseMax = Mathf.Max(raiseMax, raise);
                // Root travel keeps the last frame's forward offset, not the largest one.
                rootTravel = rootFwd;

                float hipsY = HeightCm(hips, floor);
                if (hipsY < 9000f)
                {
                    hipsMin = Mathf.Min(hipsMin, hipsY);
                    hipsMax = Mathf.Max(hipsMax, hipsY);
                }

                // Reach is how far the furthest hand is ahead of Spine2 along `fwd`, in cm; it
                // stays -999 when Spine2 or both hands are missing.
                float reach = -999f;
                if (spine != null)
                {
                    foreach (Transform hand in new[] { leftHand, rightHand })
                    {
                        if (hand != null)
                        {
                            reach = Mathf.Max(reach, Vector3.Dot(hand.position - spine.position, fwd) * 100f);
                        }
                    }
                }
                if (reach > bestReach)
                {
                    bestReach = reach;
                    bestReachProgress = progress;
                }

                // True on only one frame, the first one after the trigger time is set, which
                // freezes that frame's progress and reach as the hit values.
                bool hit = s_triggerAt >= 0f && hitProgress < 0f;
                if (hit)
                {
                    hitProgress = progress;
                    reachAtHit = reach;
                }

                string photo = "";
                // A photo is due when progress passes the next moment or when more than 3.5 s of
                // non-photo time has gone by; at most one photo is taken per frame, so late
                // moments are taken one frame apart.
                if (next < momentAt.Length && (progress >= momentAt[next] || Time.realtimeSinceStartup - t0 - shotTime > 3.5f))
                {
                    string file = a[1] + "_attack_" + view + "_" + moments[next] + ".jpg";
                    bool held = false;
                    // The hold needs the sampled state to be the attack clip. Play jumps to
                    // `startNorm` plus the moment and speed 0 freezes it. A frame plus
                    // end-of-frame wait lets the pose apply, and speed is restored after the shot.
                    if (exact && state.fullPathHash == clipHash)
                    {
                        // Hold the clip at the exact moment before the photo.
                        float speed = animator.speed;
                        animator.Play(clipHash, 0, startNorm + momentAt[next]);
                        animator.speed = 0f;
                        yield return null;
                        yield return new WaitForEndOfFrame();

                        if (creature == null)
                        {
                            res.Add("FAIL cattack: the subject was destroyed mid-attack");
                            yield break;
                        }

                        AnimatorStateInfo heldState = animator.GetCurrentAnimatorStateInfo(0);
                        if (animator.IsInTransition(0))
                        {
                            AnimatorStateInfo heldNext = animator.GetNextAnimatorStateInfo(0);
                            if (heldNext.fullPathHash == clipHash)
                            {
                                heldState = heldNext;
                            }
                        }
                        // Progress is read again from the held state so the log shows the time the
                        // pose was actually frozen at.
                        progress = heldState.normalizedTime - startNorm;
                        if (animator.IsInTransition(0))
                        {
                            res.Add("exact " + moments[next] + ": still in a transition after the hold, pose is a blend (current hash " +
                                    animator.GetCurrentAnimatorStateInfo(0).fullPathHash + ")");
                        }

                        float heldShotStart = Time.realtimeSinceStartup;
                        FefSelfTest180.Shot(file, camPos, look, 34f, PhotoPx, PhotoDir, null);
                        // Photo time is added to `shotTime`, which extends the loop budget by the
                        // same amount.
                        shotTime += Time.realtimeSinceStartup - heldShotStart;
                        LogArmTwist(smr, a[1] + "_" + moments[next], res);
                        animator.speed = speed;
                        held = true;
                    }

                    if (!held)
                    {
                        float shotStart = Time.realtimeSinceStartup;
                        FefSelfTest180.Shot(file, camPos, look, 34f, PhotoPx, PhotoDir, null);
                        shotTime += Time.realtimeSinceStartup - shotStart;
                    }

                    photo = moments[next];
                    // The photo line reuses this frame's measurements; with `exact`, only progress
                    // reflects the held pose.
                    res.Add("photo " + Path.Combine(PhotoDir, file) + " " + moments[next] + ": " + clipInfo +
                            " clip " + AnimStateName(animator) +
                            ", progress " + progress.ToString("0.00", ci) +
                            ", lowest foot L " + FormatCm(lowLeft) + " R " + FormatCm(lowRight) +
                            " cm, root y " + rootY.ToString("0.0", ci) + " fwd " + rootFwd.ToString("0", ci) +
                            " cm, hips " + FormatCm(hipsY) +
                            " cm, pitch " + pitch.ToString("0", ci) +
                            " deg, grounded " + grounded +
                            ", foot raise " + raise.ToString("0.0", ci) + " cm");
                    next++;
                }

                // One row per sampled frame, in header order; the photo column names the moment
                // taken on this frame or stays empty.
                trace.Append((Time.realtimeSinceStartup - t0).ToString("0.000", ci)).Append('\t')
                    .Append(progress.ToString("0.000", ci)).Append('\t')
                    .Append(AnimStateName(animator)).Append('\t')
                    .Append(rootY.ToString("0.0", ci)).Append('\t')
                    .Append(rootFwd.ToString("0.0", ci)).Append('\t')
                    .Append(FormatCm(hipsY)).Append('\t')
                    .Append(FormatCm(HeightCm(leftFoot, floor))).Append('\t')
                    .Append(FormatCm(HeightCm(rightFoot, floor))).Append('\t')
                    .Append(FormatCm(HeightCm(leftToe, floor))).Append('\t')
                    .Append(FormatCm(HeightCm(rightToe, floor))).Append('\t')
                    .Append(FormatCm(lowLeft)).Append('\t')
                    .Append(FormatCm(lowRight)).Append('\t')
                    .Append(grounded ? 1 : 0).Append('\t')
                    .Append(pitch.ToString("0.0", ci)).Append('\t')
                    .Append(raise.ToString("0.0", ci)).Append('\t')
                    .Append(FormatCm(reach)).Append('\t')
                    .Append(hit ? 1 : 0).Append('\t')
                    .Append(photo).Append('\n');
            }

            s_triggerChar = null;
            // When the trigger time never became non-negative, the hit is reported as never having
            // fired.
            res.Add("cattack reach: hand furthest " + FormatCm(bestReach) + " cm ahead of Spine2 at progress " +
                    bestReachProgress.ToString("0.00", ci) + "; the hit fired " +
                    (hitProgress >= 0f
                        ? "at progress " + hitProgress.ToString("0.00", ci) + " with the hand " + FormatCm(reachAtHit) + " cm ahead"
                        : "never (no OnAttackTrigger)"));

            try
            {
                // The trace file name repeats the tag and view of the photos; a failed write only
                // adds a message line.
                File.WriteAllText(Path.Combine(PhotoDir, a[1] + "_attack_" + view + "_trace.tsv"), trace.ToString());
            }
            catch (Exception ex)
            {
                res.Add("trace write: " + ex.Message);
            }

            res.Add("cattack trace " + (onPlayer ? "player" : creature.name) + ": " + frames +
                    " frames, both feet over 3 cm in " + bothFeetUp +
                    ", not grounded in " + notGrounded +
                    ", highest lower-foot " + FormatCm(lowerFootMax) +
                    " cm, root max " + rootMax.ToString("0.0", ci) +
                    " cm, root travel " + rootTravel.ToString("0", ci) +
                    " cm, hips " + FormatCm(hipsMin) + ".." + FormatCm(hipsMax) +
                    " cm, pitch " + pitchMin.ToString("0", ci) + ".." + pitchMax.ToString("0", ci) +
                    " deg, foot raise max " + raiseMax.ToString("0.0", ci) + " cm");

            // Fewer photos than moments is reported as FAIL, but the method goes on to the health
            // comparison.
            if (next < momentAt.Length)
            {
                res.Add("FAIL cattack: only " + next + " of " + momentAt.Length + " moments caught (the attack ended or never advanced)");
            }

            // The health is read one second after the attack window, then compared with the value
            // taken before StartAttack.
            yield return new WaitForSeconds(1f);

            if (creature == null)
            {
                res.Add("FAIL cattack: the subject was destroyed");
                yield break;
            }

            res.Add("cattack player hp " + hpBefore.ToString("0.0", ci) + " -> " + p.GetHealth().ToString("0.0", ci) +
                    " (distance creature-player " + Vector3.Distance(p.transform.position, creature.transform.position).ToString("0.0", ci) + " m)");
            // The ok line is added only when every step above has run without an early exit.
            res.Add("ok cattack " + a[1]);
        }
    }
}
