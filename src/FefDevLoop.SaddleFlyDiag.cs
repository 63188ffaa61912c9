/*
 * Developer console commands and text reports for saddled mounts, shore finding and
 * flying-creature rendering. The saddle command picks a target, switches its saddle through the
 * network state, and can bring the player beside the mount and seat them. It then reports through
 * SaddleState, which ends with SeatGap's positions in the creature's own frame. The flight probes
 * share static state: FlyDiagCmd installs a Renderer.enabled prefix that appends to s_enEvents,
 * ShotDiag stores its subject in s_diagGo and drains those events, and FdPollCmd needs that
 * subject before it can poll it frame by frame and drain the events again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    public static partial class FefDevLoop
    {
        /// <summary>Rider attach state for runsaddle: what is fitted, whether a rider seats on it, and the seat frame.</summary>
        private static string SaddleState(Character c)
        {
            // Invariant culture keeps the decimal point a dot whatever the machine locale, so the
            // report parses the same everywhere.
            CultureInfo ci = CultureInfo.InvariantCulture;
            Tameable tame = c.GetComponent<Tameable>();
            FefSaddleLook look = c.GetComponent<FefSaddleLook>();
            FefHippoSaddleLook hippo = c.GetComponent<FefHippoSaddleLook>();
            // Passing true finds the fitted rig even while its object is inactive, which lets the
            // report say "hidden" rather than missing it.
            FefSaddleRig rig = c.GetComponentInChildren<FefSaddleRig>(true);
            // "saddled" is true only when the Tameable's saddle exists and is active in the
            // hierarchy, not just assigned.
            string saddle = c.name + " tamed " + c.IsTamed().ToString() + ", saddled " + (tame.m_saddle != null && tame.m_saddle.gameObject.activeInHierarchy);
            // A fitted rig wins over the look components; the Missing texts are reported only when
            // no rig was built. Seat height is the seat's world Y minus the creature root's world
            // Y.
            if (rig != null)
                saddle += ", fitted saddle " + (rig.gameObject.activeInHierarchy ? "shown" : "hidden")
                    + " (" + (rig.AirShown ? "air" : "ground") + " build, on " + (rig.transform.parent != null ? rig.transform.parent.name : "-")
                    + ", seat " + (rig.Seat.position.y - c.transform.position.y).ToString("0.000", ci) + " m up)";
            else if (hippo != null)
                saddle += ", no fitted saddle: " + FefHippoSaddleLook.Missing;
            else if (look != null)
                saddle += ", no fitted saddle: " + FefSaddleLook.Missing;
            else
                saddle += ", no fitted saddle on this mount";
            // The rider point is the saddle's attach transform; without a saddle there is nothing
            // to compare against.
            Transform pt = tame.m_saddle != null ? tame.m_saddle.m_attachPoint : null;
            // Forward distance is the dot product with the creature's forward axis, e.g. a point
            // 1.2 m above and 0.3 m ahead of the root prints "1.200 m up, 0.300 m fwd".
            if (pt != null)
                saddle += "; rider point " + (pt.position.y - c.transform.position.y).ToString("0.000", ci) + " m up, "
                    + Vector3.Dot(pt.position - c.transform.position, c.transform.forward).ToString("0.000", ci) + " m fwd";
            // Seat-minus-point offsets: a positive first value means the rig's seat sits above
            // where the game places the rider.
            if (pt != null && rig != null)
                saddle += " (seat top " + (rig.Seat.position.y - pt.position.y).ToString("0.000", ci) + " m above it, "
                    + Vector3.Dot(rig.Seat.position - pt.position, c.transform.forward).ToString("0.000", ci) + " m ahead)";
            return saddle + "; " + SeatGap(c);
        }

        /// <summary>
        /// The seat, the rider point and the seated rider's hips and left foot in the creature's frame, metres,
        /// X right / Y up / Z forward, followed by the last rider fit and its state.
        /// </summary>
        public static string SeatGap(Character c)
        {
            // Invariant culture gives dot decimals for the report.
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Projects a world point onto the creature's right, up and forward axes; these are
            // unit vectors, so the result stays in world metres even on a scaled creature.
            // Example: a creature facing world +X has right (0,0,-1), so an offset of (2,1,0)
            // becomes (0, 1, 2), two metres ahead and one up.
            Func<Vector3, Vector3> L = (w =>
            {
                Vector3 o = w - c.transform.position;
                return new Vector3(Vector3.Dot(o, c.transform.right), Vector3.Dot(o, c.transform.up),
                    Vector3.Dot(o, c.transform.forward));
            });
            // Formats a vector as "(x, y, z)" with three decimals.
            Func<Vector3, string> V = (v => "(" + v.x.ToString("0.000", ci) + ", " + v.y.ToString("0.000", ci)
                + ", " + v.z.ToString("0.000", ci) + ")");
            Tameable tame = c.GetComponent<Tameable>();
            FefSaddleRig rig = c.GetComponentInChildren<FefSaddleRig>(true);
            // Null checks here let SeatGap run on creatures with no Tameable or no saddle and
            // still print "none" entries.
            Transform attach = tame != null && tame.m_saddle != null ? tame.m_saddle.m_attachPoint : null;
            string s = "SEATGAP " + c.name + " [right, up, fwd m]: ";
            s += rig != null && rig.Seat != null ? "seat " + V(L(rig.Seat.position)) : "seat none";
            s += attach != null ? ", rider point " + V(L(attach.position)) : ", rider point none";
            // The gap is seat minus rider point in creature space, so positive up means the seat
            // is above the point.
            if (rig != null && rig.Seat != null && attach != null)
                s += ", point-to-seat gap " + V(L(rig.Seat.position) - L(attach.position));
            // The rider is found by matching the player's attach transform reference to this
            // saddle's point; the first match ends the search.
            Player rider = null;
            foreach (Player p in Player.GetAllPlayers())
                if (p != null && p.m_attached && p.m_attachPoint == attach)
                {
                    rider = p;
                    break;
                }
            if (rider != null)
            {
                // Falls back to searching the children when the player's animator field is unset.
                Animator a = rider.m_animator != null ? rider.m_animator : rider.GetComponentInChildren<Animator>();
                // Bone lookups only work on humanoid rigs, so non-human animators leave hips and
                // foot null and those entries are skipped.
                Transform hips = a != null && a.isHuman ? a.GetBoneTransform(HumanBodyBones.Hips) : null;
                Transform foot = a != null && a.isHuman ? a.GetBoneTransform(HumanBodyBones.LeftFoot) : null;
                if (hips != null)
                    s += ", rider hips " + V(L(hips.position)) + (rig != null && rig.Seat != null
                        ? " (hips minus seat " + V(L(hips.position) - L(rig.Seat.position)) + ")" : "");
                // Stirrup and belly values come from the rig's Info and are printed as stored, in
                // body space, not converted to the creature frame.
                if (foot != null)
                    s += ", rider left foot " + V(L(foot.position)) + (rig != null && rig.Info != null
                        ? " (stirrup tread y " + rig.Info.StirrupY.ToString("0.000", ci) + " body space, belly y "
                          + rig.Info.BellyY.ToString("0.000", ci) + ")"
                        : "");
            }
            else
                s += ", no rider attached to the point";
            // The last rider fit and its state are appended even when no rider is found, so the
            // last fit can still be read after a dismount.
            return s + "; " + FefSteedSeat.LastRiderFit + " [fit state: " + FefSteedSeat.FitState + "]";
        }

        /// <summary>
        /// Writes the creature's Tameable saddle flag the way the game toggles it (the owner's ZDO, then the
        /// network RPC), which is what runs Tameable.SetSaddle locally and on every peer.
        /// </summary>
        private static void SetSaddleOn(Character c, bool on)
        {
            // Only the network view's state decides the path; the Tameable is used directly only
            // when there is no valid view.
            Tameable tame = c.GetComponent<Tameable>();
            ZNetView view = c.GetComponent<ZNetView>();
            // Without a valid network view (offline or not yet registered) the saddle is set
            // directly on the component.
            if (view == null || !view.IsValid())
            {
                tame.SetSaddle(on);
                return;
            }
            // The ZDO is written first so the stored flag already matches when the RPC handlers
            // run on each peer.
            view.GetZDO().Set(ZDOVars.s_haveSaddleHash, on);
            view.InvokeRPC(ZNetView.Everybody, "SetSaddle", on);
        }

        /// <summary>
        /// Console handler for saddle on, off, mount, info and refit; results are appended to res,
        /// and waits let network and rig changes settle before reporting.
        /// </summary>
        private static IEnumerator SaddleCmd(string[] a, Player p, List<string> res)
        {
            // With no action argument the command reports info.
            string act = a.Length > 1 ? a[1].ToLowerInvariant() : "info";
            Character c = SaddleTarget(p);
            if (c == null)
            {
                res.Add("FAIL saddle: no tameable creature with a seat (spawn one first)");
                yield break;
            }
            Tameable tame = c.GetComponent<Tameable>();
            // A riding player is made to stop riding first, with half a second for the dismount
            // before the saddle is removed.
            if (act == "off")
            {
                if (p != null && p.IsRiding())
                {
                    p.StopDoodadControl();
                    yield return new WaitForSeconds(0.5f);
                }
                SetSaddleOn(c, false);
                // The short wait lets the saddle change reach the rig before SaddleState reads it.
                yield return new WaitForSeconds(0.4f);
                res.Add("ok saddle off: " + SaddleState(c));
                yield break;
            }
            if (act == "refit")
            {
                // The hippo look is checked before the general look; with neither, an existing rig
                // object is destroyed outright.
                FefHippoSaddleLook hippo = c.GetComponent<FefHippoSaddleLook>();
                FefSaddleLook look = c.GetComponent<FefSaddleLook>();
                if (hippo != null)
                    hippo.Refit();
                else if (look != null)
                    look.Refit();
                else
                {
                    FefSaddleRig rig = c.GetComponentInChildren<FefSaddleRig>(true);
                    if (rig != null) UnityEngine.Object.Destroy(rig.gameObject);
                }
                yield return new WaitForSeconds(0.4f);
                res.Add("ok saddle refit: " + SaddleState(c));
                res.Add("fit: " + FefSaddleFit.LastReport);
                yield break;
            }
            // Anything but on or mount is either info or an unknown action, which prints the usage
            // line.
            if (act != "on" && act != "mount")
            {
                if (act == "info")
                {
                    res.Add("ok saddle info: " + SaddleState(c));
                    res.Add("fit: " + FefSaddleFit.LastReport);
                    yield break;
                }
                res.Add("FAIL saddle on|off|mount|info|refit");
                yield break;
            }
            // Saddling needs a tamed creature, so an untamed target is tamed first.
            if (!c.IsTamed()) tame.Tame();
            SetSaddleOn(c, true);
            yield return new WaitForSeconds(ItemShotFill);
            if (act == "mount")
            {
                if (p == null)
                {
                    res.Add("FAIL saddle mount: no player");
                    yield break;
                }
                // God mode keeps the player alive while being moved next to a possibly hostile
                // mount.
                p.SetGodMode(true);
                // The target stand point is 1.8 m to the creature's right and 0.3 m above its
                // root.
                Vector3 beside = c.transform.position + c.transform.right * 1.8f + Vector3.up * 0.3f;
                // Keeps teleporting until within 6 m or until the time budget runs out; tw grows
                // 0.5 per pass to match the half-second wait.
                for (float tw = 0; Vector3.Distance(p.transform.position, beside) > 6f && tw < ItemShotFov; tw += 0.5f)
                {
                    // A teleport is started only when none is running and the cooldown has reached
                    // 2 seconds.
                    if (!p.IsTeleporting() && p.m_teleportCooldown >= 2f)
                        p.TeleportTo(beside, p.transform.rotation, false);
                    yield return new WaitForSeconds(0.5f);
                }
                yield return new WaitForSeconds(1f);
                // Uses the saddle as a normal interaction would, then allows 2.5 s for the attach
                // to take effect.
                tame.m_saddle.Interact(p, false, false);
                yield return new WaitForSeconds(2.5f);
                if (!p.IsRiding())
                {
                    // Second try: the player is placed 1.2 m right of and 0.5 m below the rider
                    // point (or the saddle itself when there is no point) before interacting
                    // again.
                    Vector3 sp = tame.m_saddle.m_attachPoint != null ? tame.m_saddle.m_attachPoint.position : tame.m_saddle.transform.position;
                    p.transform.position = sp + c.transform.right * 1.2f - Vector3.up * 0.5f;
                    yield return new WaitForSeconds(0.5f);
                    tame.m_saddle.Interact(p, false, false);
                    yield return new WaitForSeconds(3f);
                }
                // why stays empty when riding; otherwise it collects the facts that govern whether
                // the saddle accepts a rider.
                string why = "";
                if (!p.IsRiding())
                {
                    Sadle s = tame.m_saddle;
                    Transform at2 = s.m_attachPoint;
                    why = " [why: tamed " + c.IsTamed() + ", dist to attach " + (at2 != null ? Vector3.Distance(p.transform.position, at2.position).ToString("0.00", CultureInfo.InvariantCulture) : "no point")
                        + " (range " + s.m_maxUseRange + "), owner " + (c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().IsOwner()).ToString()
                        + ", user " + (c.GetComponent<ZNetView>() != null && c.GetComponent<ZNetView>().GetZDO() != null ? c.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_user, 0) : -1).ToString()
                        + ", player attached " + p.m_attached + ", doodad " + (p.GetDoodadController() != null).ToString()
                        + ", hp " + p.GetHealth().ToString("0")
                        + ", last doodad stop: " + FefDoodadStopProbe.Last + ", evil refusals " + FefMount_Rider_Patch.Refused + "]";
                }
                // Whether mounting worked is judged only by IsRiding at this point.
                res.Add((p.IsRiding() ? "ok saddle mount: riding; " : "FAIL saddle mount: not riding" + why + "; ") + SaddleState(c));
            }
            else
            {
                // "on" counts as success when a rig exists, or when the creature has neither look
                // component and so never gets a fitted saddle.
                res.Add((c.GetComponentInChildren<FefSaddleRig>(true) != null || c.GetComponent<FefHippoSaddleLook>() == null && c.GetComponent<FefSaddleLook>() == null
                    ? "ok saddle on: " : "FAIL saddle on: ") + SaddleState(c));
            }
            res.Add("fit: " + FefSaddleFit.LastReport);
        }

        /// <summary>
        /// Looks along 16 bearings from the given point, using WorldGenerator heights, for low dry land that meets
        /// open sea, and sends the player to the first such shore through the goto command.
        /// </summary>
        private static IEnumerator ShoreGotoCmd(string[] a, Player p, List<string> res)
        {
            // World generator heights are used, so the search works even where terrain is not
            // loaded.
            WorldGenerator wg = WorldGenerator.instance;
            if (p == null || wg == null || a.Length < 3)
            {
                res.Add("FAIL shoregoto <x> <z> [maxDist]");
                yield break;
            }
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Falls back to a water level of 30 when no zone system exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float cx = F(a[1], 0f);
            float cz = F(a[2], 0f);
            // Search radius is 400 m unless a third argument is given.
            float maxD = a.Length > 3 ? F(a[3], 400f) : 400f;
            // Sixteen bearings 22.5 degrees apart cover a full circle, starting at world forward.
            for (int i = 0; i < 16; i++)
            {
                float yaw = i * 22.5f;
                Vector3 f = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                float here = wg.GetHeight(cx, cz);
                float last = here;
                // A start that is already dry counts as shore at distance 0; -999 marks "no shore
                // seen yet" on this bearing.
                float atShoreD = here >= water + 0.5f ? 0f : -999f;
                // Samples every 4 m out to the radius.
                for (float d = 4f; d < maxD; d += 4f)
                {
                    float rx = cx + f.x * d;
                    float rz = cz + f.z * d;
                    float rh = wg.GetHeight(rx, rz);
                    // Low dry land lies between 0.5 and 3 m above water; each such sample moves
                    // the shore point outward.
                    if (rh >= water + 0.5f && rh < water + 3f)
                    {
                        last = rh;
                        atShoreD = d;
                    }
                    // Sea must appear within 24 m after the last shore sample and lie more than 2
                    // m below water. Example: water 30, land 31 at 40 m, floor 27 at 48 m, so 8 m
                    // on qualifies.
                    if (atShoreD >= 0f && d - atShoreD < 24f && rh < water - 2f)
                    {
                        float sx = cx + f.x * atShoreD;
                        float sz = cz + f.z * atShoreD;
                        // Open sea is confirmed 20, 30 and 60 m further out along the bearing.
                        // last below water + 5 rejects a start on high ground that saw no low-land
                        // sample.
                        if (wg.GetHeight(rx + f.x * 30f, rz + f.z * 30f) < water - 3f
                            && wg.GetHeight(rx + f.x * 60f, rz + f.z * 60f) < water - 3f
                            && wg.GetHeight(rx + f.x * 20f, rz + f.z * 20f) < water - 2f
                            && last < water + 5f)
                        {
                            res.Add("shoregoto found: land y " + last.ToString("0.0", ci)
                                + " at " + sx.ToString("0", ci) + " " + sz.ToString("0", ci)
                                + " yaw " + yaw.ToString("0", ci) + " water " + water.ToString("0.0", ci)
                                + ", sea floor " + rh.ToString("0.0", ci) + " 2 m on");
                            // Nesting the goto coroutine makes its result lines land in the same
                            // list before this command ends.
                            yield return OpenSpotCmd(new[] { "goto", sx.ToString(ci), sz.ToString(ci), yaw.ToString(ci) }, p, res);
                            yield break;
                        }
                        // A failed open-sea check abandons the whole bearing rather than scanning
                        // further along it.
                        break;
                    }
                }
            }
            res.Add("FAIL shoregoto: no dry land meeting open sea within " + maxD.ToString("0", ci)
                + " m of " + cx.ToString("0", ci) + " " + cz.ToString("0", ci));
        }

        /// <summary>
        /// Flight diagnostics for the walker sheet: sets the clip-bounds mode the flying rows get, turns the shot
        /// diagnostics on and installs the Renderer.enabled recorder; "rows" also turns the held clips on.
        /// fdpoll after the shot reports whether each walker renderer was enabled and visible.
        /// </summary>
        private static string FlyDiagCmd(string[] a)
        {
            // Invariant culture is set up here for number formatting.
            CultureInfo ci = CultureInfo.InvariantCulture;
            int n;
            // A missing or non-integer first argument selects bounds mode 0.
            int mode = a.Length > 1 && int.TryParse(a[1], out n) ? n : 0;
            FefFolkFlyClips.DevBoundsMode = mode;
            // s_flyDiag is a static flag, so it stays on for later shots.
            s_flyDiag = true;
            InstallEnabledProbe();
            // Held rows are turned on only when the second argument is exactly "rows"; the
            // returned text is echoed.
            string rows = a.Length > 2 && a[2] == "rows" ? FefWingedWalkers.DevEnableHeldClips() : "";
            return "flydiag: bounds mode " + mode + ", shot diagnostics on" + (rows != "" ? "; held rows on: " + rows : "");
        }

        /// <summary>
        /// Patches the Renderer.enabled setter once; the prefix records only the flips of skinned _Body renderers,
        /// with the calls that made them.
        /// </summary>
        private static void InstallEnabledProbe()
        {
            // The flag is set before patching, so a failed patch is reported once and never
            // retried.
            if (s_enProbe) return;
            s_enProbe = true;
            try
            {
                Harmony h = new Harmony("fef.flydiag.enabled");
                // The prefix is looked up by name through reflection, so renaming EnabledPrefix
                // breaks the install and it falls to the catch.
                MethodInfo set = AccessTools.PropertySetter(typeof(Renderer), "enabled");
                h.Patch(set, prefix: new HarmonyMethod(typeof(FefDevLoop).GetMethod("EnabledPrefix", BindingFlags.NonPublic | BindingFlags.Static)));
                s_enEvents.Add("probe installed on " + set.DeclaringType.Name + "." + set.Name);
            }
            catch (Exception e) { s_enEvents.Add("probe FAILED: " + e.Message); }
        }

        /// <summary>
        /// Harmony prefix on the Renderer.enabled setter; it returns void, so the original setter
        /// always runs after it.
        /// </summary>
        private static void EnabledPrefix(Renderer __instance, bool value)
        {
            SkinnedMeshRenderer smr = __instance as SkinnedMeshRenderer;
            // Non-skinned renderers, names not ending in _Body and sets to the current value are
            // ignored, so only real flips are logged.
            if (smr == null || !smr.name.EndsWith("_Body") || smr.enabled == value) return;
            // Skips the two innermost frames so the logged stack starts nearer the code that set
            // the property.
            StackTrace st = new StackTrace(2, false);
            System.Text.StringBuilder stack = new System.Text.StringBuilder();
            // At most eight frames are kept, written innermost first and joined by " < ".
            for (int i = 0; i < st.FrameCount && i < 8; i++)
            {
                MethodBase m = st.GetFrame(i).GetMethod();
                if (m != null) stack.Append(m.DeclaringType != null ? m.DeclaringType.Name : "?").Append('.').Append(m.Name).Append(" < ");
            }
            // Events pile up until ShotDiag or FdPollCmd reads and clears them.
            s_enEvents.Add("frame " + Time.frameCount + " t " + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " " + smr.name
                + " enabled " + smr.enabled + "->" + value + " by " + stack);
        }

        /// <summary>
        /// Polls the last shot subject's _Body renderers once per frame for the requested number of
        /// frames, then dumps and clears the recorded flips.
        /// </summary>
        private static IEnumerator FdPollCmd(string[] a, List<string> res)
        {
            // The frame count defaults to 10 when the argument is missing or not an integer.
            int n = a.Length > 1 && int.TryParse(a[1], out n) ? n : 10;
            if (s_diagGo == null)
            {
                res.Add("FAIL fdpoll: no shot subject yet");
                yield break;
            }
            for (int i = 0; i < n; i++)
            {
                // Yielding null waits one frame, so each line shows a later frame.
                yield return null;
                // Stops early if the subject has been destroyed, since Unity's null check is true
                // for destroyed objects.
                if (s_diagGo == null) break;
                System.Text.StringBuilder sb = new System.Text.StringBuilder("fdpoll frame " + Time.frameCount + ":");
                foreach (SkinnedMeshRenderer r in s_diagGo.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r != null && r.name.EndsWith("_Body"))
                        sb.Append(' ').Append(r.name).Append(" enabled ").Append(r.enabled)
                          .Append(" isVisible ").Append(r.isVisible);
                }
                res.Add(sb.ToString());
            }
            // Events are dumped after polling so flips that happen during the polled frames are
            // included.
            foreach (string ev in s_enEvents) res.Add("fdpoll event " + ev);
            s_enEvents.Clear();
        }

        /// <summary>
        /// The LODGroup facts a creature's bodies hide behind: whether the group is enabled, how many
        /// levels, and for each level whether any of its renderer lists includes a _Body renderer.
        /// </summary>
        private static string LodDiag(GameObject go)
        {
            // Starts on a new indented line so it can be appended to a shot line.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("\n  lod:");
            Character ch = go.GetComponent<Character>();
            LODGroup[] groups = go.GetComponentsInChildren<LODGroup>(true);
            sb.Append(" LODGroups ").Append(groups.Length);
            foreach (LODGroup g in groups)
            {
                sb.Append(" [").Append(g.name).Append(" enabled ").Append(g.enabled)
                  .Append(" lodCount ").Append(g.lodCount)
                  .Append(" refPoint ").Append(g.localReferencePoint.ToString("0"))
                  .Append(" size ").Append(g.size.ToString("0.00"));
                LOD[] loods = g.GetLODs();
                for (int i = 0; i < loods.Length; i++)
                {
                    // Counts each level's renderers and whether any is a _Body; a null list counts
                    // as zero.
                    sb.Append(" LOD").Append(i).Append(" rend ").Append(loods[i].renderers != null ? loods[i].renderers.Length : 0)
                      .Append(" bodyIn ").Append(loods[i].renderers != null && loods[i].renderers.Any(r => r != null && r.name.EndsWith("_Body")));
                }
                sb.Append(']');
            }
            if (ch != null)
            {
                // Character fields are read by reflection; "n/a" is printed when a field name is
                // not found.
                FieldInfo lv = AccessTools.Field(typeof(Character), "m_lodVisible");
                FieldInfo lg = AccessTools.Field(typeof(Character), "m_lodGroup");
                sb.Append(" Character.m_lodVisible ").Append(lv != null ? lv.GetValue(ch) : "n/a")
                  .Append(" m_lodGroup ").Append(lg != null && lg.GetValue(ch) != null ? "set" : "null");
            }
            else sb.Append(" no Character");
            return sb.ToString();
        }

        /// <summary>
        /// Hierarchy, bounds and a frustum test of each skinned renderer of the shot subject, then the LOD table
        /// and the recorded enabled flips, appended to the shot line.
        /// </summary>
        private static string ShotDiag(GameObject go, Vector3 at, Vector3 eye, float fov)
        {
            // The subject is stored for FdPollCmd, which fails until a shot has set it.
            s_diagGo = go;
            CultureInfo ci = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Func<Vector3, string> P = (v => v.x.ToString("0.00", ci) + "," + v.y.ToString("0.00", ci) + "," + v.z.ToString("0.00", ci));
            Transform[] all = go.GetComponentsInChildren<Transform>(true);
            // Spine2 is matched by exact name; the first match is used.
            Transform spine = all.FirstOrDefault(t => t.name == "Spine2");
            sb.Append("diag: root ").Append(P(go.transform.position))
              .Append(" spine2 ").Append(spine != null ? P(spine.position) : "none")
              .Append(" eye ").Append(P(eye)).Append(" aim ").Append(P(at))
              .Append(" aim-to-root ").Append((at - go.transform.position).magnitude.ToString("0.00", ci)).Append(" m");
            // Rebuilds the camera from the eye and aim point to test culling on its own.
            Quaternion rot = Quaternion.LookRotation(at - eye, Vector3.up);
            // The inverse TRS maps world to camera space, and flipping Z gives the
            // camera-looks-down-minus-Z convention that Matrix4x4.Perspective expects.
            Matrix4x4 view = Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(eye, rot, Vector3.one).inverse;
            // Square aspect, 0.1 m near and 2000 m far planes; fov is in degrees.
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(Matrix4x4.Perspective(fov, 1f, 0.1f, 2000f) * view);
            // Inactive children are included so hidden bodies still show up with active false.
            foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null) continue;
                sb.Append("\n  smr ").Append(smr.name).Append(" verts ").Append(smr.sharedMesh != null ? smr.sharedMesh.vertexCount : 0)
                  .Append(" enabled ").Append(smr.enabled)
                  .Append(" active ").Append(smr.gameObject.activeInHierarchy)
                  .Append(" isVisible ").Append(smr.isVisible)
                  .Append(" bounds c ").Append(P(smr.bounds.center)).Append(" size ").Append(P(smr.bounds.size))
                  .Append(" local c ").Append(P(smr.localBounds.center)).Append(" size ").Append(P(smr.localBounds.size))
                  .Append(" updateOffscreen ").Append(smr.updateWhenOffscreen)
                  .Append(" rootBone ").Append(smr.rootBone != null ? smr.rootBone.name + "@" + P(smr.rootBone.position) : "null")
                  .Append(" inFrustum ").Append(GeometryUtility.TestPlanesAABB(planes, smr.bounds))
                  .Append(" layer ").Append(smr.gameObject.layer)
                  .Append(" shadowOnly ").Append(smr.shadowCastingMode == ShadowCastingMode.ShadowsOnly);
            }
            sb.Append(LodDiag(go));
            // Recorded flips are drained here, so a later fdpoll only reports flips after this
            // shot.
            foreach (string ev in s_enEvents) sb.Append("\n  enabled-event ").Append(ev);
            s_enEvents.Clear();
            return sb.ToString();
        }

        /// <summary>
        /// Logs a sliceproof marker line to the log and to fef-slice.txt under the BepInEx root; with shortToo the
        /// line also goes to the console result, cut to 170 characters.
        /// </summary>
        private static void SlLog(string line, List<string> res, bool shortToo)
        {
            // The log line is written first, so it is kept even if the file write fails.
            Jotunn.Logger.LogInfo(line);
            try
            {
                // Appending creates fef-slice.txt when needed; any I/O error is swallowed so a
                // locked file cannot stop the command.
                File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-slice.txt"), line + Environment.NewLine);
            }
            catch { }
            // Lines over 170 characters are cut to 170 and marked with "...".
            if (shortToo) res.Add(line.Length > 170 ? line.Substring(0, 170) + "..." : line);
        }

        /// <summary>
        /// Metres to centimetres with one decimal, e.g. 0.0234 gives "2.3"; NaN prints as "nan".
        /// </summary>
        private static string SlC(float m) { return float.IsNaN(m) ? "nan" : (m * 100f).ToString("0.0", SlCi); }

        /// <summary>
        /// Three decimals for raw values, with NaN printed as "nan".
        /// </summary>
        private static string SlR(float v) { return float.IsNaN(v) ? "nan" : v.ToString("0.000", SlCi); }
    }
}
