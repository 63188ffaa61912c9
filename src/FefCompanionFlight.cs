using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// flying for a hireling that has the wings - a fairy, a race that can fly, or a sorcerer who took
    /// Draconic Bloodline at 14 - and is not in heavy armour.
    ///
    /// She takes off to follow you when you are a long way off, at another height, or when her walk has
    /// failed. Where the straight way to you is clear (or clear over a step above you) she flies it;
    /// otherwise a plan through the air is worked out a slice at a time, from her end and, when that
    /// falls short, from yours. Close to you she comes down. When there is nothing under her to come
    /// down on, she goes back the way she came, over the floor she flew from.
    /// </summary>
    public static class FefCompanionFlight
    {
        /// <summary>her flying speed when going at a walk, and when she runs.</summary>
        public static float SlowSpeed = 3.5f;
        public static float FastSpeed = 7.5f;

        /// <summary>how long she will wait for something that has got in her way to move, before
        /// planning again.</summary>
        public static float WaitBlocked = 5f;

        /// <summary>the most a drop under her may be for the place to count as a floor.</summary>
        public const float SafeDrop = 3f;

        /// <summary>whether she can be taken flying at all.</summary>
        public static bool CanFly(FefHireling h)
        {
            return WhyGrounded(h) == null;
        }

        /// <summary>the reason she cannot be taken flying, or null when she can.</summary>
        public static string WhyGrounded(FefHireling h)
        {
            if (h == null || h.Hum == null) return "no body";
            if (h.IsBrawler) return "a brawler";
            string race = h.Race;
            RaceDef def = RaceDefs.Get(race);
            bool wings = string.Equals(race, "Fairy", StringComparison.OrdinalIgnoreCase)
                || (def != null && def.CanFly);
            // The Draconic sorcerer is checked only when race gave no wings.
            if (!wings && h.Class == "Sorcerer" && h.Level >= PlayerLevel.Phb(14))
                wings = h.Sub == "Draconic";
            if (!wings) return $"no wings ({race} {h.Class}{(string.IsNullOrEmpty(h.Sub) ? "" : " " + h.Sub)}, level {h.Level})";
            if (HeavyArmour(h.Hum)) return "medium or heavy armour";
            return null;
        }

        public static bool HeavyArmour(Humanoid hum)
        {
            Inventory inv = hum != null ? hum.GetInventory() : null;
            if (inv == null) return false;
            foreach (ItemDrop.ItemData it in inv.GetEquippedItems())
            {
                ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
                if (t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs
                    && t != ItemDrop.ItemData.ItemType.Helmet) continue;
                // Any chest, legs or helmet piece weighing 12 or more grounds her.
                if (it.m_shared.m_weight >= 12f) return true;
            }
            return false;
        }

        /// <summary>her body - the radius and height of her capsule, scaled with her.</summary>
        private static void Body(FefHireling h, out float r, out float ht)
        {
            CapsuleCollider c = h.Hum.m_collider;
            // Her scale is floored at 0.3. Without a collider she gets radius 0.4 and height 1.85,
            // then radius is clamped to 0.3..0.6 and height to 1..2.2.
            float sc = Mathf.Max(0.3f, h.transform.lossyScale.y);
            r = Mathf.Clamp(c != null ? c.radius * sc : 0.4f, 0.3f, 0.6f);
            ht = Mathf.Clamp(c != null ? c.height * sc : 1.85f, 1.0f, 2.2f);
        }

        /// <summary>Her middle - what the line check measures from.</summary>
        private static Vector3 Centre(FefHireling h, float ht)
        {
            return h.transform.position + Vector3.up * (ht * 0.5f);
        }

        /// <summary>
        /// is the straight way clear - her own body moving along it, against the walk's mask.
        /// </summary>
        public static bool LineClear(Vector3 a, Vector3 b, float r, float ht)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // This is half the capsule's straight part. For height 1.85 and radius 0.4 it is
            // 0.525.
            float hsp = Mathf.Max(0f, ht * 0.5f - r);
            // A capsule cast ignores colliders it already overlaps at its start, so the start is
            // checked on its own first. The radius is cut by 5% so faces she merely touches do not
            // count.
            if (Physics.CheckCapsule(a - Vector3.up * hsp, a + Vector3.up * hsp, r * 0.95f,
                FefCompanionNav.Mask, QueryTriggerInteraction.Ignore)) return false;
            // For a zero-length line only the overlap matters, and d / len would divide by zero.
            if (len < 0.01f) return true;
            return !Physics.CapsuleCast(a - Vector3.up * hsp, a + Vector3.up * hsp, r * 0.95f,
                d / len, len, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>What is wrong with that straight way, for the notes.</summary>
        public static string LineBlocker(Vector3 a, Vector3 b, float r, float ht)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            float hsp = Mathf.Max(0f, ht * 0.5f - r);
            Collider[] c = Physics.OverlapCapsule(a - Vector3.up * hsp, a + Vector3.up * hsp, r * 0.95f,
                FefCompanionNav.Mask, QueryTriggerInteraction.Ignore);
            if (c.Length > 0) return $"inside {c[0].name} where it is";
            RaycastHit hit;
            if (len > 0.01f && Physics.CapsuleCast(a - Vector3.up * hsp, a + Vector3.up * hsp, r * 0.95f,
                    d / len, out hit, len, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
                return $"{(hit.collider != null ? hit.collider.name : "?")} {hit.distance:0.0} m on";
            return "clear now";
        }

        /// <summary>
        /// make her follow, flying. She takes off when you are a long way off, at another height, or
        /// her walk has failed - not in a fight, and not with something right over her head. Once up,
        /// she aims for a landing spot beside you, flies a straight line or a planned route to it, and
        /// comes down when she is there.
        /// </summary>
        public static bool Follow(FefHireling h, float dt, Vector3 goal, float stopDist, bool run)
        {
            if (!CanFly(h)) return false;
            FefNavState st = h.Nav;
            FefFlyState f = st.Fly;
            float now = Time.time;
            Humanoid hum = h.Hum;
            if (hum.IsDead())
            {
                return false;
            }
            // After GiveUp she is still flying, but Follow stands aside until the ban ends,
            // leaving her to Tick.
            if (f.Flying && now < f.BanUntil)
            {
                return false;
            }

            Vector3 me = h.transform.position;
            Body(h, out float r, out float ht);
            float toGoal = Utils.DistanceXZ(me, goal);

            if (!f.Flying)
            {
                //Still waiting out a ban after she gave up flying.
                if (now < f.BanUntil)
                {
                    return false;
                }
                // She takes off when more than 8 m away flat, more than 2 m off in height, or
                // while her walk is failing.
                if (!(toGoal > 8f || Mathf.Abs(goal.y - me.y) > 2f || st.FailSince > 0f))
                {
                    //Nothing here is worth flying to
                    return false;
                }

                //In a fight she does not take off at all.
                if (FefCombat.Active && FefCombat.InFight(me))
                {
                    return false;
                }
                // She needs 0.6 m of room above her middle to take off.
                Vector3 centre = Centre(h, ht) + Vector3.up * 0.6f;
                //There must be room straight up to take off.
                if (!LineClear(Centre(h, ht), centre, r, ht))
                {
                    return false;
                }
                TakeOff(h, st, f, now);
            }

            f.FollowAt = now;
            st.LastFollowAt = now;
            st.At = me;
            if (st.Mode != "flying") st.Mode = "flying";

            Vector3 centreNow = Centre(h, ht);
            f.HighestY = Mathf.Max(f.HighestY, me.y);
            f.AirTime += dt;
            Breadcrumb(f, centreNow, ht); //where she has been over a floor, for coming back over it
            //The landing spot, worked out once and kept while that goal is unchanged.
            if (!f.HasAim || (goal - f.AimFor).sqrMagnitude > 4f)
            {
                f.Aim = LandAim(goal, me, ht);
                f.AimFor = goal;
                f.HasAim = true;
            }
            Vector3 aim = f.Aim;

            float distToAim = Vector3.Distance(centreNow, aim);
            //At the spot, or right above it in sight and not too high up: come down.
            if (distToAim < 0.8f || (Utils.DistanceXZ(centreNow, aim) < 0.6f && centreNow.y > aim.y && centreNow.y - aim.y < 6f
                && LineClear(centreNow, aim, r, ht)))
            {
                Descend(h, st, f, hum, r, ht, now);
                return true;
            }

            //The route she has is kept while the aim has not moved far from where it was planned to,
            //and the plan is recent.
            bool good = false; //is there a route now worth keeping?
            if (f.Route.Count > 0 && f.Wp < f.Route.Count)
            {
                float move = (aim - f.PlanGoal).sqrMagnitude; //how far has the aim moved since we made the plan?
                // The route is kept while the aim is within 2.5 m of where it was planned to, and
                // the plan is under 8 s old.
                good = move <= 2.5f * 2.5f && (now - f.PlannedAt <= 8f);
            }

            bool plan = !good;
            if (plan && !f.Planning)
            {
                //A straight line to the aim, or one over a step above it, before any planning.
                Vector3 up = FeetDown(me) ? centreNow + Vector3.up * 0.3f : centreNow;
                // The step is 2.5 m over the aim. That route has two legs, up over and then down.
                Vector3 step = aim + Vector3.up * 2.5f;
                // Straight flight is tried only within 60 m.
                bool here = distToAim < 60f && LineClear(up, aim, r, ht);
                bool overIt = !here && distToAim < 60f && LineClear(up, step, r, ht) && LineClear(step, aim, r, ht);
                if (here || overIt)
                {
                    f.Route.Clear();
                    if (overIt) f.Route.Add(step);
                    f.Route.Add(aim);
                    f.Wp = 0;
                    f.PlanGoal = aim;
                    f.PlannedAt = now;
                    f.Directs++;
                    f.Best = float.MaxValue;
                    f.ProgressAt = now;
                    f.Best0 = RouteLeft(f, h);
                } else {
                    //No straight way: the plan is worked out in the background, a slice per frame.
                    f.Planning = true;
                    if (distToAim < 60f) st.Note(
                        $"no straight line to you ({LineBlocker(FeetDown(me) ? centreNow + Vector3.up * 0.3f : centreNow, aim, r, ht)}) - planning");
                }
            } 

            if (f.Planning && PlanTick(h, st, f, centreNow, aim, r, ht, now) == 0)
            {
                if (f.Route.Count == 0 || f.Wp >= f.Route.Count)
                {
                    Hover(h, f);
                    return true;
                }
            }
            if (f.Route.Count == 0 || f.Wp >= f.Route.Count)
            {
                Hover(h, f);
                return true;
            }
            FlyRoute(h, st, f, hum, centreNow, aim, r, ht, run, now);
            return true;
        }

        /// <summary>
        /// where she aims on the way down - beside you, on the side she comes from, rather than on you.
        /// </summary>
        private static Vector3 LandAim(Vector3 goal, Vector3 me, float ht)
        {
            Vector3 d = me - goal;
            d.y = 0f;
            // The aim is 1.5 m from you, towards her. When she is right above you, with no flat
            // direction, it falls back to world forward.
            Vector3 to = goal + (d.sqrMagnitude > 0.01f ? d.normalized * 1.5f : Vector3.forward * 1.5f);
            //over a floor at your height, the place above it; otherwise above you
            if (Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, 3.5f,
                    FefCompanionNav.Mask, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(h.point.y - goal.y) < 1.2f && !OverWater(h.point))
                to.y = h.point.y;
            else to = goal;
            // Aims are for her middle, so the aim sits half her height plus 0.2 m above the floor.
            return to + Vector3.up * (ht * 0.5f + 0.2f);
        }

        /// <summary>whether the point lies under the water surface.</summary>
        private static bool OverWater(Vector3 point)
        {
            // Without a ZoneSystem the level is -10000, so nothing counts as water.
            float wl = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
            return point.y < wl - 0.3f;
        }

        /// <summary>she leaves the floor.</summary>
        private static void TakeOff(FefHireling h, FefNavState st, FefFlyState f, float now)
        {
            f.Flying = true;
            f.TookOffAt = now;
            f.Takeoffs++;
            f.ResetRoute();
            f.FailedPlans = 0;
            f.Vel = Vector3.up * 2f; //a little upward to start with
            f.ProgressAt = now;
            Rigidbody rb0 = h.Hum.m_body;
            // Starting from the body's own velocity keeps her from jerking at take-off.
            f.CurVel = rb0 != null ? rb0.linearVelocity : Vector3.zero; //the velocity handed to the rigidbody ramps up from this
            st.Route.Clear();
            st.Wp = 0;
            FefCompanionNav.ForgetPlan(st); //a walk plan is useless in the air
            f.ResetTrail();
            Body(h, out _, out float h0);
            // The first marker is counted as floor without a check, since she takes off from where
            // she stands.
            f.Trail.Add(Centre(h, h0));
            f.TrailFloor.Add(true);
            st.Note("took off");
        }

        /// <summary>
        /// a marker every metre, noting whether there is a floor under it. Not while she is going back
        /// along it, so the markers she made stay as they are.
        /// </summary>
        private static void Breadcrumb(FefFlyState f, Vector3 centre, float ht)
        {
            if (f.Retreating) return;
            const float Step = 1f;
            int n = f.Trail.Count;
            // Markers are at least 1 m apart.
            if (n > 0 && (f.Trail[n - 1] - centre).sqrMagnitude < Step * Step) return;
            // At 600 markers the oldest 100 are dropped from both lists, so Trail and TrailFloor
            // stay the same length and line up.
            if (n >= 600)
            {
                f.Trail.RemoveRange(0, 100);
                f.TrailFloor.RemoveRange(0, 100);
            }
            f.Trail.Add(centre);
            f.TrailFloor.Add(DropUnder(centre, ht) <= SafeDrop);
        }

        /// <summary>how far her feet are over the first face below her; 999 for nothing or water.</summary>
        private static float DropUnder(Vector3 centre, float ht)
        {
            Vector3 feet = centre - Vector3.up * (ht * 0.5f);
            // The ray starts 0.5 m above her feet and is 40.5 long, so anything more than 40 m
            // below her feet reads as 999.
            if (!Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out RaycastHit first, 40.5f,
                    FefCompanionNav.Mask, QueryTriggerInteraction.Ignore) || OverWater(first.point)) return 999f;
            // A face above her feet, within that 0.5 m, reads as zero drop.
            return Mathf.Max(0f, feet.y - first.point.y);
        }

        /// <summary>
        /// Forgets any plan being worked out for this one.
        /// </summary>
        public static void Forget(FefFlyState f)
        {
            if (f == null) return;
            f.Planning = false;
            // She stops the shared planner only when it is working for her.
            if (s_planFor == f) { s_planFor = null; s_planner?.Stop(); }
        }

        /// <summary>How far along her route she still has to fly: to the first leg, then the legs after it.</summary>
        private static float RouteLeft(FefFlyState f, FefHireling h)
        {
            if (f.Route.Count == 0) return float.MaxValue;
            Body(h, out _, out float ht);
            float left = Vector3.Distance(Centre(h, ht), f.Route[0]);
            for (int k = 1; k < f.Route.Count; k++)
                left += Vector3.Distance(f.Route[k - 1], f.Route[k]);
            return left;
        }

        /// <summary>She comes down where she is, and is walking.</summary>
        public static void Land(FefHireling h, string why)
        {
            FefNavState st = h?.Nav;
            if (st == null) return;
            FefFlyState f = st.Fly;
            if (!f.Flying) return;
            f.Flying = false;
            f.Vel = Vector3.zero;
            f.Planning = false;
            f.ResetRoute();
            f.Landings++;
            f.Retreating = false;
            if (s_planFor == f) { s_planFor = null; s_planner?.Stop(); }
            Rigidbody rb = h.Hum != null ? h.Hum.m_body : null;
            if (rb != null) rb.useGravity = true;
            // Without this, landing could count a fall from the height she flew at.
            if (h.Hum != null) h.Hum.m_maxAirAltitude = h.transform.position.y; // no fall counted from the height she flew at
            st.ProgressAt = Time.time;
            st.MovedAt = Time.time;
            st.Note($"landed" + (string.IsNullOrEmpty(why) ? "" : $" ({why})"));
        }

        private static void Hover(FefHireling h, FefFlyState f)
        {
            // Each call slows her by at most 0.5 m/s.
            f.Vel = Vector3.MoveTowards(f.Vel, Vector3.zero, 0.5f);
            h.Ai.StopMoving();
        }

        private static void Descend(FefHireling h, FefNavState st, FefFlyState f, Character c, float r, float ht, float now)
        {
            Vector3 me = h.transform.position;
            if (c.IsOnGround() || FeetDown(me))
            {
                Land(h, "beside you");
                return;
            }
            if (!Physics.Raycast(me + Vector3.up * 0.2f, Vector3.down, out RaycastHit hit, 30f,
                    FefCompanionNav.Mask, QueryTriggerInteraction.Ignore) || OverWater(hit.point))
            {
                // With no floor within 30 m, or only water, her velocity stays zero. Tick takes
                // that zero as the sign to go back over the floor.
                f.Vel = Vector3.zero; //nothing to stand on under her - she stays where she is
                f.ResetRoute();
                return;
            }
            // She sinks at the drop clamped to 0.6..3 m/s. At 10 m up that is 3, and at 0.3 m up
            // it is 0.6.
            float drop = Mathf.Clamp(me.y - hit.point.y, 0.6f, 3f);
            f.Vel = Vector3.down * drop;
            h.Ai.StopMoving();
        }

        /// <summary>
        /// feet on something, now: a short sphere cast under her.
        /// </summary>
        private static bool FeetDown(Vector3 me)
        {
            return Physics.SphereCast(me + Vector3.up * 0.4f, 0.22f, Vector3.down, out _, 0.55f,
                FefCompanionNav.Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// flies along the route, waypoint by waypoint; plans again when she makes no progress or
        /// something stays in her way, and gives up after too many failed plans.
        /// </summary>
        private static void FlyRoute(FefHireling h, FefNavState st, FefFlyState f, Character c, Vector3 centre,
            Vector3 aim, float r, float ht, bool run, float now)
        {
            Vector3 toward = f.Route[f.Wp] - centre;
            float d = toward.magnitude;
            // A waypoint counts as passed under 0.45 m. Under 1.2 m it is also passed when the
            // next one is in sight. Passing the last one stops her.
            while (d < 0.45f || (f.Wp < f.Route.Count - 1 && d < 1.2f && LineClear(centre, f.Route[f.Wp + 1], r, ht)))
            {
                f.Wp++;
                if (f.Wp >= f.Route.Count)
                {
                    f.Vel = Vector3.zero;
                    return;
                }
                toward = f.Route[f.Wp] - centre;
                d = toward.magnitude;
            }
            Vector3 dir = d > 0.01f ? toward / d : Vector3.zero;
            float left = d;
            for (int k = f.Wp + 1; k < f.Route.Count; k++)
                left += Vector3.Distance(f.Route[k - 1], f.Route[k]);
            // A Best of MaxValue marks a fresh route, so the first measure becomes the baseline.
            if (f.Best == float.MaxValue) { f.Best = left; f.ProgressAt = now; }
            else if (left < f.Best - 0.5f)
            {
                f.Best = left;
                f.ProgressAt = now;
                // Best0 is the route length when it was planned. Once she is 2 m shorter than
                // that, old failed plans are cleared.
                if (left < f.Best0 - 2f) // she is a way along - earlier failures no longer count
                    f.FailedPlans = 0;
            }
            // After 3 s with no progress she plans again. FailedPlans is shared by stalls, failed
            // plans and blocks.
            if (now - f.ProgressAt > 3f)
            {
                f.Replans++;
                f.FailedPlans++;
                f.ProgressAt = now;
                if (f.FailedPlans >= 3)
                {
                    GiveUp(h, st, f, now, "no way through the air");
                    return;
                }
                st.Note($"no progress in the air - planning again");
                f.ResetRoute();
                f.Planning = true;
                return;
            }

            bool open = !Physics.CheckSphere(centre, r + 0.9f, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore);
            // She goes fast only when nothing lies within r + 0.9 m of her middle, and she is
            // running or has more than 8 m left.
            float speed = (run || left > 8f) && open ? FastSpeed : SlowSpeed;
            // never faster near her goal than the distance left allows
            speed = Mathf.Min(speed, 0.8f + left * 1.2f);

            f.Vel = dir * speed;
            // Look ahead with her actual body, as far as she covers in a short while.
            float hsp = Mathf.Max(0f, ht * 0.5f - r);
            // At 7.5 speed she looks 2.4 m ahead. The look never goes past her waypoint by more
            // than 0.1 m.
            float look = Mathf.Min(speed * 0.3f + 0.15f, d + 0.1f);
            if (Physics.CapsuleCast(centre - Vector3.up * hsp, centre + Vector3.up * hsp, r * 0.9f,
                    dir, out RaycastHit wall, look, FefCompanionNav.Mask, QueryTriggerInteraction.Ignore))
            {
                // A normal with y above 0.7 is a face tilted less than about 45 degrees from flat.
                // When she is not diving steeply, she rises over it.
                if (wall.normal.y > 0.7f && dir.y > -0.5f)
                    f.Vel += Vector3.up * 2f; // over what is being gone at
                else
                {
                    // BlockedAt is -1 when nothing is in her way, so the note and counters fire
                    // once per block.
                    if (f.BlockedAt < 0f)
                    {
                        f.BlockedAt = now;
                        f.Bumps++;
                        f.Waits++;
                        st.Note($"something in the way in the air ({(wall.collider != null ? wall.collider.name : "?")}) - waiting a moment for it to clear");
                    }
                    f.Vel = Vector3.zero;
                    // ProgressAt moves on while she waits, so the 3 s stall check does not fire
                    // during the wait.
                    f.ProgressAt = now;
                    c.SetMoveDir(Vector3.zero);
                    if (now - f.BlockedAt < WaitBlocked) return;
                    f.FailedPlans++;
                    // The block limit is 4 failed plans, one more than the stall and plan limits.
                    if (f.FailedPlans >= 4)
                    {
                        GiveUp(h, st, f, now, "the way keeps being blocked");
                        return;
                    }
                    st.Note("still in the way - planning again");
                    f.ResetRoute();
                    f.Planning = true;
                    return;
                }
            }
            if (f.BlockedAt >= 0f)
            {
                st.Note($"clear again after {(now - f.BlockedAt):0.0} s - on");
                f.BlockedAt = -1f;
            }

            Vector3 flat = new Vector3(f.Vel.x, 0f, f.Vel.z);
            float fsp = flat.magnitude;
            if (fsp > 0.1f)
            {
                h.Ai.LookTowards(flat / fsp); //she looks the way she is going
                c.SetRun(true);
                // The move direction's size is her flat speed as a share of run speed, at least
                // 0.15. The rigidbody's speed is set afterwards in Motion.
                c.SetMoveDir(flat / fsp * Mathf.Clamp(fsp / Mathf.Max(1f, c.m_runSpeed), 0.15f, 1f));
            }
            else c.SetMoveDir(Vector3.zero);
        }

        /// <summary>
        /// Too many failed plans: she stops flying for a while. With nothing under her to come down on,
        /// she goes back the way she came, over the floor she flew from.
        /// </summary>
        private static void GiveUp(FefHireling h, FefNavState st, FefFlyState f, float now, string why)
        {
            f.GaveUps++;
            f.BanUntil = now + 20f;
            f.ResetRoute();
            f.Planning = false;
            st.Note($"gave up flying ({why}) - down to walk for a while");
            // Tick stands aside while FollowAt is under 0.3 s old. At -99 it takes over on the
            // very next call.
            f.FollowAt = -99f;
            Body(h, out _, out float ht);
            Vector3 centre = Centre(h, ht);
            float dropHere = DropUnder(centre, ht);
            // She turns back only over a drop of more than 3 m, and only when some marker lies
            // over a floor.
            int back = f.TrailFloor.LastIndexOf(true);
            if (dropHere > SafeDrop && back >= 0)
            {
                f.Retreating = true;
                // She goes back from the newest marker. Retreat moves the index down towards the
                // floor marker.
                f.RetreatWp = f.Trail.Count - 1;
                f.RetreatUntil = now + 30f;
                f.Retreats++;
                f.RetreatTries++;
                st.Note($"nothing to come down on close under it ({(dropHere > 900f ? "a void" : $"{dropHere:0.0} m down")}) - back the way it came, over the floor {Vector3.Distance(centre, f.Trail[back]):0} m back");
            }
        }

        private static FefFlyPlanner s_planner;
        private static FefFlyState s_planFor;
        private static float s_planTouch;
        /// <summary>Whether the current run is the reverse one (from your end), its ends, and what the
        /// run from her end had turned up before it.</summary>
        private static bool s_reverse;
        private static Vector3 s_revFrom;
        private static Vector3 s_revTo;
        private static bool s_partFound;
        private static float s_partProgress;
        private static readonly List<Vector3> s_partRoute = new List<Vector3>();
        private static string s_partNote = "";
        private static FefFlyPlanner s_probe;

        /// <summary>
        /// One slice of the background plan: 0 while it is still running, 1 for a route, 2 for none.
        /// </summary>
        private static int PlanTick(FefHireling h, FefNavState st, FefFlyState f, Vector3 centre, Vector3 aim,
            float r, float ht, float now)
        {
            // The planner is created on first use and shared by every hireling.
            FefFlyPlanner p = s_planner ?? (s_planner = new FefFlyPlanner());
            if (s_planFor != f) // a new plan for her
            {
                // The planner is one shared object for every hireling. Another hireling's plan
                // that was advanced less than 0.5 s ago keeps it, so she waits. A plan left
                // untouched for longer is taken over.
                if (p.Running && s_planFor != null && now - s_planTouch < 0.5f) return 0; // someone else is at the planner
                p.R = r;
                p.H = ht;
                p.Mask = FefCompanionNav.Mask;
                s_reverse = false;
                p.Begin(centre, aim);
                s_planFor = f;
                f.Plans++;
                // A run that will not even start is tried from the other end before giving up.
                if (!p.Running && !StartReverse(p, centre, aim)) return Done(h, st, f, p, aim, now);
            }
            s_planTouch = now;
            // This is a deadline 4 ms ahead in Stopwatch ticks. Each frame's slice ends at that
            // deadline or after 4000 steps, whichever comes first.
            long slice = Stopwatch.GetTimestamp() + (long)(Stopwatch.Frequency * 0.004);
            bool finished = p.Step(4000, slice);
            // After 300 frames the run is stopped and handled as finished, so one plan cannot hold
            // the shared planner for ever.
            if (!finished && p.Frames >= 300) { p.Stop(); finished = true; } // a run that can never come out
            if (!finished) return 0;
            // A run that ended without reaching the goal gets tried from the other end before it is believed.
            if (!s_reverse && StartReverse(p, centre, aim)) return 0;
            return Done(h, st, f, p, aim, now);
        }

        /// <summary>
        /// Starts the same search from your end, keeping what her end turned up, when the two ends are
        /// close enough for it.
        /// </summary>
        private static bool StartReverse(FefFlyPlanner p, Vector3 centre, Vector3 aim)
        {
            // A found route needs no reverse run, and a reverse run is never reversed again.
            if (s_reverse || p.Found) return false;

            Vector3 d = aim - centre;
            // Each horizontal axis is capped at 52 m and height at 18 m. Ends farther apart than
            // that go straight to Done with her end's result.
            if (Mathf.Max(Mathf.Abs(d.x), Mathf.Abs(d.z)) > 52f || Mathf.Abs(d.y) > 18f)
                return false; // too far apart for the reverse search

            // The part to keep from her end.
            p.Extract(s_partRoute);
            s_partFound = p.Found;
            s_partProgress = p.BestProgress;
            s_partNote = p.Note;
            s_reverse = true;
            s_revFrom = aim;
            s_revTo = centre;
            p.Begin(aim, centre);
            // The reverse run could not start, so s_reverse is cleared and the caller falls back
            // to the forward result.
            if (!p.Running && !p.Found) { s_reverse = false; return false; }
            return p.Running || p.Found;
        }

        private static int Done(FefHireling h, FefNavState st, FefFlyState f, FefFlyPlanner p, Vector3 aim,
            float now)
        {
            s_planFor = null;
            f.Planning = false;
            List<Vector3> route = new List<Vector3>();
            bool found = p.Found;
            float best = p.BestProgress;
            string note = "";
            if (s_reverse)
            {
                s_reverse = false;
                if (p.Found) // it got there from your end - turned round to start where she is
                {
                    // The route is turned round so it starts at her middle now, not where the plan
                    // began, and ends at the aim.
                    p.ExtractReversed(route, h.transform.position + Vector3.up * p.H * 0.5f, s_revFrom);
                    note = " (searched from your end)";
                }
                else // neither end could do it - the part from her end stands
                {
                    route.AddRange(s_partRoute);
                    found = s_partFound;
                    best = s_partProgress;
                    p.Note = s_partNote + "; from your end too";
                }
            }
            else p.Extract(route);

            // With no route, or a partial route whose progress is under 1.5, the plan counts as
            // failed.
            if (route.Count == 0 || (!found && best < 1.5f))
            {
                f.FailedPlans++;
                st.Note($"no way through the air ({p.Note})");
                // Three failed plans make her give up. Fewer return 2 with the route cleared, so
                // Follow hovers her this frame.
                if (f.FailedPlans >= 3)
                {
                    GiveUp(h, st, f, now, p.Note);
                }
                f.ResetRoute();
                f.PlannedAt = now;
                f.PlanGoal = aim;
                return 2;
            }
            f.Route.Clear();
            f.Route.AddRange(route);
            f.Wp = 0;
            f.PlanGoal = aim;
            f.PlannedAt = now;
            f.Best = float.MaxValue;
            f.ProgressAt = now;
            f.Best0 = RouteLeft(f, h);
            st.Note($"{(found ? "flight plan" : "part flight plan")} {route.Count} legs ({p.Expanded} places, {p.Samples} looks){note}");
            return 1;
        }

        /// <summary>
        /// While she is flying and nothing has asked her to follow for a moment: she comes down,
        /// goes back over the floor she flew from, or, with nothing under her, drifts towards her hirer.
        /// </summary>
        public static bool Tick(FefHireling h, float dt)
        {
            FefNavState st = h.Nav;
            FefFlyState f = st.Fly;
            if (!f.Flying) return false;
            float now = Time.time;
            if (h.Downed || h.Hum.IsDead())
            {
                Land(h, "downed");
                return false;
            }
            // Follow ran within the last 0.3 s, so it is still in charge.
            if (now - f.FollowAt < 0.3f) return false;
            Body(h, out float r, out float ht);
            f.ResetRoute();
            f.Planning = false;
            if (s_planFor == f) { s_planFor = null; s_planner?.Stop(); }
            if (f.Retreating && Retreat(h, st, f, r, ht, now)) return true;
            Descend(h, st, f, h.Hum, r, ht, now);
            // Tick starts a retreat only while RetreatTries is under 2. Retreats started by GiveUp
            // count too.
            if (f.Flying && f.Vel == Vector3.zero && !f.Retreating && f.TrailFloor.LastIndexOf(true) >= 0 && f.RetreatTries < 2)
            {
                f.Retreating = true;
                f.RetreatWp = f.Trail.Count - 1;
                f.RetreatUntil = now + 30f;
                f.Retreats++;
                f.RetreatTries++;
                st.Note("nothing under it - back over the floor it flew from");
                if (Retreat(h, st, f, r, ht, now)) return true;
            }
            if (f.Flying && f.Vel == Vector3.zero)
            {
                Player hirer = h.Hirer;
                if (hirer != null)
                {
                    Vector3 toHirer = hirer.transform.position - h.transform.position;
                    toHirer.y = 0f;
                    // She drifts towards her hirer at walking speed, flat, until within 1 m. With
                    // no hirer she sinks at 1.5 m/s.
                    f.Vel = toHirer.sqrMagnitude > 1f ? toHirer.normalized * SlowSpeed : Vector3.zero;
                }
                else f.Vel = Vector3.down * 1.5f;
            }
            return true;
        }

        /// <summary>
        /// Back along her trail to the last marker over a floor. False when she is over a floor again,
        /// has got back, or cannot.
        /// </summary>
        private static bool Retreat(FefHireling h, FefNavState st, FefFlyState f, float r, float ht, float now)
        {
            Vector3 centre = Centre(h, ht);
            int floor = f.TrailFloor.LastIndexOf(true);
            // She stops going back with no floor marker left, after 30 s, or over a drop of 3 m or
            // less.
            if (floor < 0 || now > f.RetreatUntil || DropUnder(centre, ht) <= SafeDrop)
            {
                f.Retreating = false;
                st.Note(floor < 0 || now > f.RetreatUntil ? "couldn't get back over a floor - coming down here" : "over a floor again - coming down");
                return false;
            }
            if (f.RetreatWp > f.Trail.Count - 1) f.RetreatWp = f.Trail.Count - 1;
            if (f.RetreatWp < floor) f.RetreatWp = floor;
            // When the floor marker is in sight she heads straight for it and skips the markers
            // between.
            if (f.RetreatWp > floor && LineClear(centre, f.Trail[floor], r, ht)) f.RetreatWp = floor;
            // Markers within 0.6 m of her are passed over (0.36 is the squared distance).
            while (f.RetreatWp > floor && (f.Trail[f.RetreatWp] - centre).sqrMagnitude < 0.36f)
                f.RetreatWp--;

            Vector3 toward = f.Trail[f.RetreatWp] - centre;
            float d = toward.magnitude;
            if (f.RetreatWp == floor && d < 0.5f)
            {
                f.Retreating = false;
                st.Note("back over the floor it flew from - coming down");
                return false;
            }
            // Her speed is capped at 0.8 + 1.5 × distance left. At 1 m that gives 2.3.
            float speed = Mathf.Min(SlowSpeed, 0.8f + d * 1.5f);
            f.Vel = d > 0.01f ? toward / d * speed : Vector3.zero;
            Vector3 flat = new Vector3(f.Vel.x, 0f, f.Vel.z);
            float fsp = flat.magnitude;
            if (fsp > 0.1f)
            {
                h.Ai.LookTowards(flat / fsp);
                h.Hum.SetMoveDir(flat / fsp * Mathf.Clamp(fsp / Mathf.Max(1f, h.Hum.m_runSpeed), 0.15f, 1f));
            }
            else h.Hum.SetMoveDir(Vector3.zero);
            return true;
        }

        /// <summary>Runs a whole plan between two points at once, for testing, and reports on it.</summary>
        public static string ProbePlan(FefHireling h, Vector3 from, Vector3 to)
        {
            Body(h, out float r, out float ht);
            // The probe has its own planner, so a test does not disturb a plan running in the
            // background.
            FefFlyPlanner p = s_probe ?? (s_probe = new FefFlyPlanner());
            p.R = r;
            p.H = ht;
            p.Mask = FefCompanionNav.Mask;
            p.Begin(from, to);
            int rounds = 0;
            // This stops after 1000 rounds even when the planner is still running.
            while (p.Running && rounds++ < 1000)
                p.Step(100000, 0L);
            List<Vector3> route = new List<Vector3>();
            p.Extract(route);
            return $"{(p.Found ? "found" : $"not found ({p.Note})")}: {p.Expanded} places, {p.Samples} looks, {route.Count} legs, got to {p.BestPos.ToString("F1")} (goal {p.Goal.ToString("F1")})";
        }

        /// <summary>
        /// Called after Character.UpdateMotion while she flies, on the owner: gravity off, the velocity
        /// eased towards the one asked for and handed to the rigidbody, and no fall counted.
        /// </summary>
        public static void Motion(Character c, float dt)
        {
            if (!c.TryGetComponent<FefHireling>(out FefHireling h)) return;
            FefNavState st = h.Nav;
            if (st == null) return;
            FefFlyState f = st.Fly;
            if (!f.Flying) return;
            // Only the owner of the network view moves the rigidbody.
            if (c.m_nview == null || !c.m_nview.IsOwner()) return;
            Rigidbody rb = c.m_body;
            if (rb == null) return;
            rb.useGravity = false;
            // She speeds up or slows down by at most 20 m/s each second, so from rest to 7.5 takes
            // about 0.375 s.
            f.CurVel = Vector3.MoveTowards(f.CurVel, f.Vel, 20f * dt);
            rb.linearVelocity = f.CurVel;
            // This is reset every frame so that landing never counts a fall from her flying
            // height.
            c.m_maxAirAltitude = c.transform.position.y;
        }
    }

    /// <summary>
    /// Hands a flying hireling's motion to FefCompanionFlight after Character.UpdateMotion.
    /// </summary>
    [HarmonyPatch(typeof(Character), "UpdateMotion")]
    public static class FefCompanionFlight_Motion_Patch
    {
        private static void Postfix(Character __instance, float dt)
        {
            if (__instance is Player) return;
            // Any exception is swallowed here, so a flight error never breaks the game's own
            // motion update.
            try { FefCompanionFlight.Motion(__instance, dt); }
            catch { }
        }
    }
}
