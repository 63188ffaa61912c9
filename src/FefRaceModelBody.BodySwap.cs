/*
 * Replaces a character's standard skinned body with a copy of a race model, checked each frame
 * after animation. LateUpdate works out the race and model index, from a creature override or the
 * looks component, and builds the copy when that choice or the live body changes. It drops the
 * copy when no race model applies. Build binds each source piece's bones to the live skeleton,
 * then FitSockets moves and rescales the hand, helmet and back sockets to the new proportions,
 * remembering their original poses so Drop can restore them. While the copy shows, the standard
 * body, hair, beard and race-look parts stay switched off, and rest offsets, wings and fairy wings
 * are posed on top.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Drives the body swap. The replacement body is built once per body from
    /// the race model's skinned pieces, bound to the live bones; while the
    /// racial look is showing, the standard body mesh is switched off and the
    /// copy is skinned in its place.
    /// </summary>
    public partial class FefRaceModelBody : MonoBehaviour
    {
        /// <summary>
        /// Runs after the animator has posed the bones, so the copied pieces skin against this
        /// frame's pose. Order matters here: build or drop first, then hide, then rest pose, and
        /// then, unless ragdolled, wings and later adjustments.
        /// </summary>
        private void LateUpdate()
        {
            if (RaceOverride != null)
            {
                RepairCreatureItems();
            }

            if (m_looks == null)
            {
                m_looks = GetComponent<FairyRaceLooks>();
            }

            // Takes the visual's body first. Only a creature override falls back to CreatureBody,
            // so a player without a body model never gets a copy.
            SkinnedMeshRenderer? body = m_vis != null ? m_vis.m_bodyModel : null;
            if (body == null && RaceOverride != null)
            {
                body = CreatureBody();
            }

            string? race = RaceOverride ?? (m_looks != null ? m_looks.ShownRace : null);
            // A creature override uses ModelOverride. Otherwise the visual's model index is used,
            // or 0 when there is no visual.
            int model = RaceOverride != null ? ModelOverride : m_vis != null ? m_vis.m_modelIndex : 0;
            bool want = RaceModel.Enabled && body != null && RaceModel.Wears(race, model);
            Transform? source = want ? RaceModel.Source(race, model) : null;
            // When a grip-only fairy applies and no copy exists, the whole frame is skipped,
            // including the rest and wing steps below.
            if (source == null && m_inst == null && GripOnlyFairy(body, race, model))
            {
                return;
            }

            // With no source, any existing copy is torn down and its hidden renderers come back.
            // With no copy, nothing happens.
            if (source == null)
            {
                if (m_inst != null)
                {
                    Jotunn.Logger.LogWarning("RaceModel: dropping the " + m_race + " body: want " + want + ", shown race '" + race + "', model " + model + ", body " + (body != null ? body.name : "null") + ", enabled " + RaceModel.Enabled);
                    Drop();
                }

                return;
            }

            // These are the keys Build stores. Race names compare case-insensitively, so a change
            // of case alone does not trigger a rebuild.
            if (m_inst == null || m_body != body || m_model != model || !string.Equals(m_race, race, StringComparison.OrdinalIgnoreCase))
            {
                if (m_inst != null)
                {
                    Drop();
                }

                try
                {
                    // A failed build records the message in RaceModel.Problem and drops what was
                    // half made. The next frame tries again, because m_inst is null.
                    Build(source, body!, model, race!);
                }
                catch (Exception ex)
                {
                    RaceModel.Problem = "build: " + ex.Message;
                    Jotunn.Logger.LogWarning("RaceModel: " + ex);
                    Drop();
                    return;
                }
            }

            // A full hide pass runs on the first frame after a build (m_hideFrame is 0), every 8
            // frames, or when the hair or beard instance changes. For example, after a pass at
            // frame 100, frames 101 to 107 take the cheap branch and frame 108 runs a full pass.
            if (m_hideFrame == 0 || Time.frameCount - m_hideFrame >= 8 || m_hideHair != (m_vis != null ? m_vis.m_hairItemInstance : null) || m_hideBeard != (m_vis != null ? m_vis.m_beardItemInstance : null))
            {
                m_hideFrame = Time.frameCount;
                m_hideHair = m_vis != null ? m_vis.m_hairItemInstance : null;
                m_hideBeard = m_vis != null ? m_vis.m_beardItemInstance : null;
                Hide(body!);
            }
            else
            {
                // The cheap branch only switches off renderers already recorded, for anything that
                // enabled them again since the last pass.
                for (int i = 0; i < m_hidden.Count; i++)
                {
                    Renderer r = m_hidden[i];
                    if (r != null && r.enabled)
                    {
                        r.enabled = false;
                    }
                }
            }

            // While ragdolled, the rest pose is applied only while m_rest has no frames, and wings
            // and later steps are skipped entirely.
            if (OnRagdoll && m_rest != null && m_rest.Frames > 0)
            {
                return;
            }

            ApplyRest();
            if (OnRagdoll)
            {
                return;
            }

            ApplyWings();
            ApplyFairyWings();
            ApplyMedusaSnakes();
            try
            {
                // A failure here resets m_whTickFrame and is logged, so it cannot stop the steps
                // after it this frame.
                ShellWaistHideTick();
            }
            catch (Exception ex)
            {
                m_whTickFrame = 0;
                Jotunn.Logger.LogWarning("RaceModel waist hide tick failed: " + ex.Message);
            }

            PlaceLooksAfterClips();
            if (RaceOverride != null)
            {
                ApplySoleLift();
            }
        }

        /// <summary>
        /// Stores the body, model and race that LateUpdate compares against, then builds one
        /// renderer per source piece under a new container. Errors are thrown to LateUpdate, which
        /// drops the partial result.
        /// </summary>
        private void Build(Transform src, SkinnedMeshRenderer body, int model, string race)
        {
            m_body = body;
            m_model = model;
            m_race = race;
            Transform[] bodyBones = body.bones;
            int count = bodyBones.Length;
            // The container sits beside the live body with the same local placement, so the copied
            // pieces share the body's frame.
            m_inst = new GameObject("FEF_" + race + "Body");
            m_inst.layer = body.gameObject.layer;
            m_inst.transform.SetParent(body.transform.parent, false);
            m_inst.transform.localPosition = body.transform.localPosition;
            m_inst.transform.localRotation = body.transform.localRotation;
            m_inst.transform.localScale = body.transform.localScale;

            int pieces = 0;
            // The true argument includes inactive children, so hidden source pieces are built too.
            foreach (SkinnedMeshRenderer piece in src.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] pieceBones = piece.bones;
                // Without a creature override, a piece with fewer bones than the body is skipped,
                // and its note in Problem survives if no piece gets built.
                if (pieceBones.Length < count && RaceOverride == null)
                {
                    RaceModel.Problem = piece.name + " has " + pieceBones.Length + " bones, the body " + count;
                    continue;
                }

                if (RaceOverride == null)
                {
                    for (int i = 0; i < count; i++)
                    {
                        // The first count bones must match the body's by index and name. For
                        // example, if bone 3 is "Spine1" on the piece but "Spine" on the body, the
                        // build throws.
                        if (pieceBones[i] == null || bodyBones[i] == null || pieceBones[i].name != bodyBones[i].name)
                        {
                            RaceModel.Problem = piece.name + ": bone " + i + " is " + (pieceBones[i] != null ? pieceBones[i].name : "-") + ", the body's " + (bodyBones[i] != null ? bodyBones[i].name : "-") + " (re-run the rigdump and rebuild)";
                            throw new InvalidOperationException(RaceModel.Problem);
                        }
                    }
                }

                Dictionary<string, Transform> wings = WingByName(bodyBones);
                // The first count slots take the live body's bones. Slots past the body's count
                // are resolved by WingBone through a name map of the body's bones, and null source
                // bones stay null.
                Transform[] bound = new Transform[pieceBones.Length];
                for (int i = 0; i < count && i < bound.Length; i++)
                {
                    bound[i] = bodyBones[i];
                }

                // Creature overrides bind by name through NameBind instead of by index. When it
                // fails, the message it left in Problem is thrown.
                if (RaceOverride != null && !NameBind(pieceBones, bound, count))
                {
                    throw new InvalidOperationException(RaceModel.Problem);
                }

                for (int i = count; i < pieceBones.Length; i++)
                {
                    bound[i] = pieceBones[i] != null ? WingBone(pieceBones[i], wings) : null!;
                }

                GameObject go = new GameObject(piece.name) { layer = body.gameObject.layer };
                go.transform.SetParent(m_inst.transform, false);
                SkinnedMeshRenderer smr = go.AddComponent<SkinnedMeshRenderer>();
                // RestMesh can return null, in which case the source piece's own mesh is used
                // unchanged.
                smr.sharedMesh = RestMesh(piece.sharedMesh, bound, RaceModel.PrefabFor(race, model), race) ?? piece.sharedMesh;
                smr.sharedMaterials = piece.sharedMaterials;
                smr.bones = bound;
                Jotunn.Logger.LogInfo("RaceModel build piece " + piece.name + ": " + pieceBones.Length + " bones (body " + count + "), wing bones so far " + m_wingOwn.Count);
                smr.rootBone = body.rootBone;
                smr.localBounds = piece.localBounds;
                // The root bone is the body's and the bounds are the piece's. updateWhenOffscreen
                // keeps the skinning updated even when the stored bounds are off camera.
                smr.updateWhenOffscreen = true;
                // The suffixes single out the open and folded wing pieces for later wing handling.
                // Other pieces are not recorded.
                if (piece.name.EndsWith("_Wings", StringComparison.Ordinal))
                {
                    m_wingPiece = smr;
                }
                else if (piece.name.EndsWith("_WingsFold", StringComparison.Ordinal))
                {
                    m_wingFold = smr;
                }

                smr.shadowCastingMode = body.shadowCastingMode;
                smr.receiveShadows = body.receiveShadows;
                pieces++;
            }

            Animator anim = GetComponentInChildren<Animator>(true);
            // The original culling mode is saved only once, so a rebuild cannot overwrite it with
            // AlwaysAnimate. Drop restores it.
            if (anim != null && !m_cull0.HasValue)
            {
                m_cull0 = anim.cullingMode;
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            RaceModel.Built++;
            WingsBuilt(RaceModel.PrefabFor(race, model));
            // Sockets are fitted and Problem is cleared only when at least one piece was built.
            if (pieces > 0)
            {
                FitSockets(body);
                RaceModel.Problem = "";
            }
        }

        /// <summary>
        /// Switches off the body, the creature's own renderers, hair and beard items, and the
        /// race-look parts. Each renderer goes through HideOne, so Drop can restore exactly those.
        /// </summary>
        private void Hide(SkinnedMeshRenderer body)
        {
            HideOne(body);
            if (RaceOverride != null)
            {
                HideCreatureRenderers();
            }

            foreach (GameObject item in new[] { m_vis != null ? m_vis.m_hairItemInstance : null, m_vis != null ? m_vis.m_beardItemInstance : null })
            {
                if (item != null)
                {
                    foreach (Renderer r in item.GetComponentsInChildren<Renderer>(true))
                    {
                        HideOne(r);
                    }
                }
            }

            Transform parts = transform.Find("RaceLookParts");
            // A creature override keeps its race-look parts when FefCreatureRaceLooks.Keeps says
            // so.
            if (parts != null && (RaceOverride == null || !FefCreatureRaceLooks.Keeps(gameObject, RaceOverride)))
            {
                List<string> names = new List<string>();
                foreach (Renderer r in parts.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null && r.enabled)
                    {
                        names.Add(r.name);
                    }

                    HideOne(r);
                }

                if (names.Count > 0)
                {
                    RaceModel.HiddenParts = string.Join(",", names.Distinct().ToArray());
                }
            }
        }

        /// <summary>
        /// Reports whether a renderer was switched off by this body swap. It returns false for
        /// null.
        /// </summary>
        internal bool KeepsHidden(Renderer r)
        {
            return r != null && m_hidden.Contains(r);
        }

        /// <summary>
        /// Renderers that are already off are neither touched nor recorded, so Drop never turns on
        /// something that was off before the swap.
        /// </summary>
        private void HideOne(Renderer r)
        {
            if (r == null || !r.enabled)
            {
                return;
            }

            r.enabled = false;
            if (!m_hidden.Contains(r))
            {
                m_hidden.Add(r);
            }
        }

        /// <summary>
        /// Undoes a build in this order: triangles, sockets, rest pose, wings and twist first, then
        /// hidden renderers, the copy itself and the animator culling. Finally it clears the keys
        /// so the next LateUpdate rebuilds.
        /// </summary>
        private void Drop()
        {
            RestoreHiddenTriangles();
            RestoreSockets();
            RaceModel.LastFit = "";
            DropRest();
            DropWings();
            DropForearmTwist();
            foreach (Renderer r in m_hidden)
            {
                if (r != null)
                {
                    r.enabled = true;
                }
            }

            m_hidden.Clear();
            // A zero hide frame makes the next build run a full hide pass right away.
            m_hideFrame = 0;
            bool hadBody = m_inst != null;
            if (m_inst != null)
            {
                // Destroys the copy at once rather than at the end of the frame, so a rebuild in
                // the same LateUpdate does not overlap it.
                DestroyImmediate(m_inst);
            }

            // Worn gear is rebuilt only when a copy actually existed.
            if (hadBody)
            {
                RebuildWornGear();
            }

            if (m_cull0.HasValue)
            {
                Animator anim = GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    anim.cullingMode = m_cull0.Value;
                }

                m_cull0 = null;
            }

            m_inst = null;
            m_body = null;
            // A model of -1 never equals a real index, so any later comparison in LateUpdate
            // forces a build.
            m_model = -1;
            m_race = null!;
        }

        /// <summary>
        /// Read-only views of values ApplyFairyWings updates each frame. FwOpenNow and
        /// FairyWingOpen return the same field.
        /// </summary>
        public float FwSpeedFracNow
        {
            get { return m_fwSpeedFrac; }
        }

        public float FwTopSpeedNow
        {
            get { return m_fwTopSpeed; }
        }

        public float FwHzNow
        {
            get { return m_fwHzNow; }
        }

        public float FwOpenNow
        {
            get { return m_fwOpen; }
        }

        public int FairyWingBoneCount
        {
            get { return m_fwOwn.Count; }
        }

        public float FairyWingOpen
        {
            get { return m_fwOpen; }
        }

        /// <summary>
        /// Returns null when no fairy wing bone was registered under that name.
        /// </summary>
        public Transform? FairyWingBoneNamed(string n)
        {
            Transform t;
            if (!m_fwOwn.TryGetValue(n, out t))
            {
                return null;
            }

            return t;
        }

        private void FairyWingRegister(Transform copy, Transform live)
        {
            // Admits only 11-character names of the form FairyWing plus a side letter and a digit,
            // such as FairyWingL1. ApplyFairyWings reads characters 9 and 10. The copy's local
            // rotation is stored as the rest pose, keyed by the live bone.
            if (copy.name.StartsWith("FairyWing") && copy.name.Length == 11)
            {
                m_fwOwn[copy.name] = live;
                m_fwRest[live] = copy.localRotation;
            }
        }

        private void DropFairyWings()
        {
            foreach (KeyValuePair<string, Transform> kv in m_fwOwn)
            {
                if (kv.Value != null)
                {
                    // The registered live bones are owned here, so their objects are destroyed,
                    // not just forgotten.
                    DestroyImmediate(kv.Value.gameObject);
                }
            }

            m_fwOwn.Clear();
            m_fwRest.Clear();
            m_fwOpen = 0f;
        }

        /// <summary>
        /// A creature body opens its wings while the creature flies; with no
        /// creature found the wings rest open.
        /// </summary>
        private bool CreatureAirborne()
        {
            // The Character is looked up once and cached. With none found this returns true, so
            // the wings rest open.
            if (m_creatureCh == null)
            {
                m_creatureCh = GetComponentInParent<Character>();
            }

            return m_creatureCh == null || m_creatureCh.IsFlying();
        }

        /// <summary>
        /// True when the wings' cruise speed came from the race's own row
        /// rather than the default.
        /// </summary>
        public bool FwCruiseFromRow
        {
            get { return m_fwCruiseRow; }
        }

        public static float WingCruise(float rowValue)
        {
            // A row value of 0.01 or less counts as unset. For example, 0 gives FwCruiseDefault
            // and 6 gives 6.
            return rowValue > 0.01f ? rowValue : FwCruiseDefault;
        }

        /// <summary>
        /// The wing beat in beats per second: the idle cadence when shut,
        /// blending toward the flying cadence, itself eased from the cruise to
        /// the top cadence by the share of cruise speed.
        /// </summary>
        public static float WingHz(float open, float speedFrac)
        {
            return Mathf.Lerp(
                FwIdleHz,
                Mathf.Lerp(FwFlyHz, FwTopHz, Mathf.Clamp01(speedFrac)),
                open);
        }

        public static float SpeedFrac(float horizontalSpeed, float cruise)
        {
            // For example, a speed of 3 with a cruise of 6 gives 0.5, and 9 gives 1. A cruise of
            // 0.01 or less gives 0 rather than dividing.
            return cruise > 0.01f ? Mathf.Clamp01(horizontalSpeed / cruise) : 0f;
        }

        private void ApplyFairyWings()
        {
            // Runs only when fairy wing bones exist, and only for a player or a creature override.
            if (m_fwOwn.Count == 0 || (m_player == null && RaceOverride == null))
            {
                return;
            }

            if (m_flight == null && m_player != null)
            {
                m_flight = GetComponent<FairyFlight>();
            }

            // A WingForce of 0 or more overrides everything, and only 1 opens the wings. Otherwise
            // creatures open while airborne, and players open when FefWingSync says so or their
            // speed exceeds FwRunSpeed.
            bool open = RaceModel.WingForce >= 0
                ? RaceModel.WingForce == 1
                : m_player == null
                    ? CreatureAirborne()
                    : FefWingSync.Open(m_player, m_flight)
                      || (RaceModel.WingForce < 0 && m_player!.GetVelocity().magnitude > FwRunSpeed);
            // Each second moves openness by 1 / FwBlendSeconds, with the blend time at least 0.05.
            // For example, a 0.5 second blend at a 0.02 step moves 0.04 per frame, so a full swing
            // takes 25 frames.
            m_fwOpen = Mathf.MoveTowards(
                m_fwOpen,
                open ? 1f : 0f,
                Time.deltaTime / Mathf.Max(0.05f, FwBlendSeconds));

            // Speed counts toward the cadence only while aloft.
            bool airborne = m_player == null
                ? m_creatureCh != null && m_creatureCh.IsFlying()
                : m_flight != null && m_flight.Active;
            Character? flapper = m_player != null ? (Character)m_player : m_creatureCh;
            // The cruise speed from the folk look row is read once. Players have no folk look, so
            // they get 0 and with it the default cruise.
            if (!m_fwLookDone)
            {
                m_fwLookDone = true;
                var folkLook = m_player == null ? GetComponentInParent<FefFolkLook>() : null;
                FefFolkBody.Look? look = folkLook != null ? FefFolkBody.Get(folkLook.Id) : null;
                m_fwRowCruise = look != null ? look.WingCruise : 0f;
            }

            m_fwCruiseRow = m_fwRowCruise > 0.01f;
            m_fwTopSpeed = WingCruise(m_fwRowCruise);
            Vector3 vel = flapper != null ? flapper.GetVelocity() : Vector3.zero;
            vel.y = 0f;
            // Horizontal speed only, since the vertical part was zeroed. On the ground the target
            // fraction is 0, so the beat settles to the open or idle cadence.
            float targetFrac = airborne ? SpeedFrac(vel.magnitude, m_fwTopSpeed) : 0f;

            // The speed fraction blends at the same rate as openness, so the cadence cannot jump
            // when speed changes suddenly.
            m_fwSpeedFrac = Mathf.MoveTowards(m_fwSpeedFrac, targetFrac, Time.deltaTime / Mathf.Max(0.05f, FwBlendSeconds));
            float hz = WingHz(m_fwOpen, m_fwSpeedFrac);
            m_fwHzNow = hz;

            // The rate eases between cadences, so the phase integrates that
            // rate: beats * 2pi * dt at the current hertz, the open and close
            // unbroken across a change of pace.
            m_fwPhase += Time.deltaTime * hz * 2f * Mathf.PI;
            // A number in WingPhaseDeg replaces the accumulated phase, converted from degrees. The
            // accumulator keeps advancing underneath, and NaN means no override.
            float phase = float.IsNaN(RaceModel.WingPhaseDeg) ? m_fwPhase : RaceModel.WingPhaseDeg * (Mathf.PI / 180f);

            // Shut wings use the idle bias and amplitude, open wings the flying ones, with
            // openness blending between them.
            float bias = Mathf.Lerp(FwIdleBias, FwFlyBias, m_fwOpen);
            float amp = Mathf.Lerp(FwIdleAmp, FwFlyAmp, m_fwOpen);

            Vector3 axisX, along, beforeWing;
            WingAxes(out axisX, out along, out beforeWing);

            foreach (KeyValuePair<string, Transform> kv in m_fwOwn)
            {
                Transform t = kv.Value;
                if (t == null || t.parent == null)
                {
                    continue;
                }

                // Character 9 is the side letter and character 10 the wing index. L points along
                // negative axisX, and index 2 marks a hind wing that lags the front one by
                // FwHindLag radians.
                bool wide = kv.Key[9] == 'L';
                bool hind = kv.Key[10] == '2';
                Vector3 towards = wide ? -axisX : axisX;
                // The sign mirrors the swing per side: whichever way the span points, a positive
                // drive turns each wing the same way relative to beforeWing.
                float beforeSpan = Vector3.Dot(Vector3.Cross(along, towards), beforeWing) > 0f ? -1f : 1f;

                // Drive is in degrees: bias plus amp times the sine of the phase. With FwEnabled
                // off it is 0, so each wing holds its rest pose.
                float drive = FwEnabled ? bias + amp * Mathf.Sin(phase - (hind ? FwHindLag : 0f)) : 0f;

                if (kv.Key == "FairyWingL1")
                {
                    FwLastDeg = drive;
                }

                // Rebuilt each frame from the parent's world rotation and the stored rest
                // rotation, then turned about along. Earlier frames' rotations never accumulate.
                t.rotation = Quaternion.AngleAxis(beforeSpan * drive, along) * (t.parent.rotation * m_fwRest[t]);
            }
        }

        /// <summary>
        /// True for the hand and back sockets the fit rescales while the race
        /// body shows.
        /// </summary>
        public bool HeldSocket(Transform joint)
        {
            // Returns false unless the race body shows, weapon fit and socket fit are both on, and
            // a visual and joint exist.
            if (!Shown || !RaceModel.WeaponFit || !RaceModel.FitSockets || m_vis == null || joint == null)
            {
                return false;
            }

            return joint == m_vis.m_rightHand || joint == m_vis.m_leftHand
                                              || joint == m_vis.m_backMelee
                                              || joint == m_vis.m_backTwohandedMelee
                                              || joint == m_vis.m_backBow
                                              || joint == m_vis.m_backTool || joint == m_vis.m_backAtgeir
                                              || joint == m_vis.m_backShield;
        }

        private void RememberSocket(Transform t)
        {
            // Only the first snapshot of a socket is kept. A socket fitted twice in one pass, such
            // as the helmet fallback, still restores to its pose before the pass.
            if (t == null || m_homes.Any(h => h.T == t))
            {
                return;
            }

            m_homes.Add(new SocketHome
            {
                T = t,
                Pos = t.localPosition,
                Scale = t.localScale,
                Rot = t.localRotation,
            });
        }

        /// <summary>
        /// Resets every remembered socket to its snapshot and forgets them all, also clearing the
        /// helmet fit flag.
        /// </summary>
        private void RestoreSockets()
        {
            foreach (SocketHome h in m_homes)
            {
                if (h.T != null)
                {
                    h.T.localPosition = h.Pos;
                    h.T.localScale = h.Scale;
                    h.T.localRotation = h.Rot;
                }
            }

            m_homes.Clear();
            m_helmFitSet = false;
        }

        /// <summary>
        /// Measure both models' matching part in the bone's frame and seat the
        /// socket so the part lands there: centroid to centroid for the offset,
        /// and the part's extent over the vanilla one for the scale.
        /// </summary>
        private string FitOne(Transform socket, Transform boneRoot, Func<Transform, bool> inSet, string rootName, SkinnedMeshRenderer vanilla, Mesh raceMesh, Transform[] bones, bool longest, float stature = 0f)
        {
            // A null socket returns "none" and a set with no vertices on either model returns
            // "skipped". In both cases the socket is not changed.
            if (socket == null)
            {
                return "none";
            }

            RaceModel.SetStat van = RaceModel.Measure(vanilla.sharedMesh, vanilla.bones, inSet, rootName);
            RaceModel.SetStat own = RaceModel.Measure(raceMesh, bones, inSet, rootName);
            if (van.Count == 0 || own.Count == 0)
            {
                return "skipped (verts " + van.Count + "/" + own.Count + ")";
            }

            RememberSocket(socket);
            // The centroid gap, measured in the bone's frame, is carried into world space and then
            // into the socket parent's frame, so it can be added to localPosition.
            Vector3 shift = own.Centroid - van.Centroid;
            Vector3 world = boneRoot.TransformVector(shift);
            Vector3 local = socket.parent != null ? socket.parent.InverseTransformVector(world) : world;
            // For example, an extent of (0.1, 0.3, 0.2) picks 0.3 as the longest, or 0.2 as the
            // middle value, which is the sum minus the largest and the smallest.
            Func<Vector3, float> pick = e => longest
                ? Mathf.Max(e.x, e.y, e.z)
                : e.x + e.y + e.z - Mathf.Max(e.x, e.y, e.z) - Mathf.Min(e.x, e.y, e.z);
            float vanPick = pick(van.Extent);
            float ownPick = pick(own.Extent);
            // The ratio is clamped to 0.8 to 1.8, so a vanilla pick of 0.10 against a race pick of
            // 0.25 gives 1.8, not 2.5. A vanilla pick of 1e-05 or less leaves the scale at 1.
            float scale = vanPick > 1e-05f ? Mathf.Clamp(ownPick / vanPick, 0.8f, 1.8f) : 1f;
            float chain;
            // For hands, a chain scale listed for the prefab replaces the measured ratio.
            if (longest && rootName.EndsWith("Hand") && RaceModel.HandScaleChain.TryGetValue(RaceModel.PrefabFor(m_race, m_model), out chain))
            {
                scale = chain;
            }

            if (stature > 0f && RaceModel.WeaponFit)
            {
                // The stature ratio is clamped into a band around the scale. For example, with a
                // scale of 1.2 and bounds of 0.8 and 1.1, the band is 0.96 to 1.32, so a stature
                // of 0.9 gives 0.96.
                scale = Mathf.Clamp(stature, scale * RaceModel.WeaponFitLo, scale * RaceModel.WeaponFitHi);
            }

            // These changes compound on the current pose, which is why FitSockets restores all
            // sockets before fitting.
            socket.localPosition += local;
            socket.localScale *= scale;
            // Extents are multiplied by 10000 so the small values read clearly in the log.
            return "dpos (" + local.x.ToString("0.000") + "," + local.y.ToString("0.000") + "," + local.z.ToString("0.000") + ") scale " + scale.ToString("0.00")
                   + " [set extent x10000 vanilla " + (van.Extent * 10000f).ToString("0.0") + " n" + van.Count
                   + " race " + (own.Extent * 10000f).ToString("0.0") + " n" + own.Count
                   + ", picked " + (vanPick * 10000f).ToString("0.0") + " -> " + (ownPick * 10000f).ToString("0.0") + "]";
        }

        private void FitSockets(SkinnedMeshRenderer vanilla)
        {
            // Every fit starts from the sockets' remembered originals, so running it again does
            // not stack offsets or scales.
            RestoreSockets();
            RaceModel.LastFit = "";
            if (m_vis == null || vanilla == null || m_inst == null)
            {
                return;
            }

            // With fitting off, only the hold offsets are applied and reported.
            if (!RaceModel.FitSockets)
            {
                RaceModel.LastFit = "RaceModel fit: off; hold offset " + ApplyHoldOffset() + " mm; left " + ApplyHoldOffsetLeft();
                return;
            }

            SkinnedMeshRenderer? main = null;
            foreach (SkinnedMeshRenderer smr in m_inst.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The main mesh is the largest piece by vertex count, leaving out the skin and
                // lining pieces and wing pieces.
                if (smr.sharedMesh != null && smr.name != "FEF_Skin" && smr.name != "FEF_Lining" && !RaceModel.IsWingPiece(smr.name))
                {
                    if (main == null || smr.sharedMesh.vertexCount > main.sharedMesh.vertexCount)
                    {
                        main = smr;
                    }
                }
            }

            if (main == null)
            {
                return;
            }

            Transform[] bones = main.bones;
            Mesh mesh = main.sharedMesh;
            Transform? rightHand = Bone("RightHand");
            Transform? leftHand = Bone("LeftHand");
            Transform? head = Bone("Head");
            string right = "n/a";
            string left = "n/a";
            string helmet = "n/a";
            string back = "n/a";
            // Each ratio is 0 when either length is near zero. Both present gives the smaller, one
            // present gives that one: stature 0.8 with reach 0.9 gives 0.8, and stature 0.8 with
            // reach 0 also gives 0.8.
            float vanStature = RaceModel.Stature(vanilla.sharedMesh, vanilla.bones, "Head", "LeftFoot");
            float ownStature = RaceModel.Stature(mesh, bones, "Head", "LeftFoot");
            float statureRatio = vanStature > 1e-06f && ownStature > 1e-06f ? ownStature / vanStature : 0f;
            float vanReach = RaceModel.Stature(vanilla.sharedMesh, vanilla.bones, "LeftArm", "LeftHand");
            float ownReach = RaceModel.Stature(mesh, bones, "LeftArm", "LeftHand");
            float reachRatio = vanReach > 1e-06f && ownReach > 1e-06f ? ownReach / vanReach : 0f;
            float stature = statureRatio > 0f && reachRatio > 0f ? Mathf.Min(statureRatio, reachRatio) : Mathf.Max(statureRatio, reachRatio);
            try
            {
                if (rightHand != null)
                {
                    right = FitOne(m_vis.m_rightHand, rightHand, t => t.name.StartsWith("RightHand"), "RightHand", vanilla, mesh, bones, true, stature);
                }

                if (leftHand != null)
                {
                    left = FitOne(m_vis.m_leftHand, leftHand, t => t.name.StartsWith("LeftHand"), "LeftHand", vanilla, mesh, bones, true, stature);
                }

                if (head != null)
                {
                    helmet = RaceModel.HeadSeat
                        ? FitHelmetSeat(m_vis.m_helmet, vanilla, main, RaceModel.PrefabFor(m_race, m_model))
                        : FitOne(m_vis.m_helmet, head, InHead, "Head", vanilla, mesh, bones, false);
                    // When the seat fit is skipped, the centroid fit runs as well and both results
                    // are logged.
                    if (helmet.StartsWith("seat skipped"))
                    {
                        helmet = helmet + "; old fit: " + FitOne(m_vis.m_helmet, head, InHead, "Head", vanilla, mesh, bones, false);
                    }
                }

                if (RaceModel.WeaponFit && m_vis.m_rightHand != null)
                {
                    // Back sockets follow the scale the right hand just received, and the shield
                    // follows the left. For example, a hand remembered at 1 and now at 1.3 makes
                    // the back sockets 1.3 times larger.
                    float rightScale = ScaleOf(m_vis.m_rightHand);
                    float leftScale = m_vis.m_leftHand != null ? ScaleOf(m_vis.m_leftHand) : rightScale;
                    int scaled = 0;
                    foreach (Transform socket in new[] { m_vis.m_backMelee, m_vis.m_backTwohandedMelee, m_vis.m_backBow, m_vis.m_backTool, m_vis.m_backAtgeir })
                    {
                        // A back socket that is also a hand socket is skipped, so it is not scaled
                        // twice.
                        if (socket != null && socket != m_vis.m_rightHand && socket != m_vis.m_leftHand)
                        {
                            RememberSocket(socket);
                            socket.localScale *= rightScale;
                            scaled++;
                        }
                    }

                    if (m_vis.m_backShield != null)
                    {
                        RememberSocket(m_vis.m_backShield);
                        m_vis.m_backShield.localScale *= leftScale;
                        scaled++;
                    }

                    back = scaled + " sockets scale " + rightScale.ToString("0.00");
                }
            }
            catch (Exception ex)
            {
                // Any failure undoes every socket change in this pass and reports the message in
                // place of the helmet result.
                RestoreSockets();
                helmet = "failed: " + ex.Message;
            }

            string hold = ApplyHoldOffset() + " mm; left " + ApplyHoldOffsetLeft();
            RaceModel.LastFit = "RaceModel fit: rhand " + right + "; lhand " + left + "; helmet " + helmet + "; back " + back
                                + "; stature " + statureRatio.ToString("0.00") + " (" + ownStature.ToString("0.0000") + " over " + vanStature.ToString("0.0000") + "), reach " + reachRatio.ToString("0.00")
                                + "; hold offset " + hold + " mm";
            Jotunn.Logger.LogInfo(RaceModel.LastFit);
            // Worn gear is rebuilt so it attaches to the refitted sockets.
            RebuildWornGear();

            // Finds a live bone by exact name among the vanilla body's bones, or returns null.
            Transform? Bone(string name)
            {
                foreach (Transform b in vanilla.bones)
                {
                    if (b != null && b.name == name)
                    {
                        return b;
                    }
                }

                return null;
            }

            bool InHead(Transform t)
            {
                // Only called when head was found, which is why head is used without a null check.
                return t != null && t.IsChildOf(head!);
            }

            float ScaleOf(Transform socket)
            {
                // Divides the current scale by the remembered one. A socket not remembered,
                // because its fit was skipped, counts as 1.
                foreach (SocketHome home in m_homes)
                {
                    if (home.T == socket && home.Scale.x > 1e-06f)
                    {
                        return socket.localScale.x / home.Scale.x;
                    }
                }

                return 1f;
            }
        }

        public string FitKeyArm
        {
            // Builds the key from the current race fit key and the name of the worn set item.
            get { return RaceModel.FitKeyArmOf(FitKeyNow, WornSetItemName()); }
        }

        public string FitKeyNow
        {
            get { return RaceModel.FitKeyOf(m_race, m_model); }
        }

        private void FitCtx()
        {
            // Publishes this body's fit key on the shared RaceModel state, where it replaces any
            // earlier value.
            RaceModel.FitKey = RaceModel.FitKeyOf(m_race, m_model);
        }

        public static bool SkirtThighScale
        {
            // Forwards to the static RaceModel setting, so a change applies to every body.
            get { return RaceModel.SkirtThighScale; }
            set { RaceModel.SkirtThighScale = value; }
        }
    }
}
