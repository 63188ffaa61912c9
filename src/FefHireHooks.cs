using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // The ground-level AI for hirelings: follow/stay orders, the travel range, the fight leash and their work.
    //
    // FefHire_HoldForMenu_Patch runs before the others: while the window is open on this hireling and you stand
    // within its range of them, they stand still facing you and nothing below runs, unless they are downed or
    // a fight is on around them.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefHire_HoldForMenu_Patch
    {
        /// <summary>
        /// The higher priority puts this prefix ahead of FefHire_AI_Patch at 600 on the same
        /// method.
        /// </summary>
        [HarmonyPriority(700)]
        private static bool Prefix(MonsterAI __instance, ref bool __result, bool __runOriginal)
        {
            // When an earlier prefix has already skipped the game's AI, this one stays out of it
            // too.
            if (!__runOriginal)
            {
                return false;
            }
            FefHireling h = FefHirelingWindow.Target;
            if (h == null || !FefHirelingWindow.Holding(h) || __instance == null || h.gameObject != __instance.gameObject)
            {
                return true;
            }
            if (h.Downed)
            {
                return true; // knocked out: fall through so FefHire_AI_Patch keeps them down
            }
            // In a fight they fight instead of standing still to talk.
            if (FefCombat.Active && FefCombat.InFight(h.transform.position))
            {
                return true;
            }
            Player me = Player.m_localPlayer;
            if (me == null)
            {
                return true;
            }
            __instance.StopMoving();
            __instance.LookAt(me.GetHeadPoint());
            // Marking the update handled stops the game's AI from moving them off again this tick.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefHire_AI_Patch
    {
        // Runs after the hold above; returning false skips the game's own AI for this tick.
        [HarmonyPriority(600)]
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            if (!__instance.TryGetComponent(out FefHireling h))
            {
                return true;
            }
            if (h == null)
            {
                return true;
            }
            // Knocked out: on the floor, until someone puts them back on their feet.
            if (h.Downed)
            {
                FefCompanionFlight.Land(h, "downed");
                __instance.StopMoving();
                __instance.m_targetCreature = null;
                __result = true;
                return false;
            }
            if (h.IsBrawler)
            {
                // Brawlers are left to the game's own AI.
                return true;
            }
            // Flying companions are steered by their flight instead of the ground AI.
            if (FefCompanionFlight.Tick(h, dt))
            {
                __result = true;
                return false;
            }
            HireSettings s = h.Settings;
            Player hirer = h.Hirer;
            // The point every range is measured from, and how far from it they may go.
            Vector3 anchor = h.Anchor(s, out float travelMax);
            // While working they may range as far as their travel limit; otherwise the fight leash
            // is the FightMax setting.
            float fightLeash = h.Working ? travelMax : s.FightMax;
            Character target = __instance.m_targetCreature;
            // While the combat system is driving this character as an ally, the game's own AI runs
            // untouched.
            if (FefCombat.DriveChar == h.Hum && FefCombat.CurrentIsAlly)
            {
                return true;
            }
            // Drop a target they may not fight, or one that has drawn them out of their range.
            if (target != null)
            {
                if (s.Aggro == HireAggro.Passive || h.Waiting || target.IsDead()
                    || Vector3.Distance(target.transform.position, anchor) > travelMax
                    || Vector3.Distance(h.transform.position, anchor) > fightLeash)
                {
                    __instance.m_targetCreature = null;
                    __instance.SetAlerted(false);
                    target = null;
                }
            }

            // A fight going on around them comes before their work.
            bool out_of_the_blue = FefCombat.Active && FefCombat.InFight(h.transform.position);

            // While working, look for a target the usual way, within their orders and range.
            if (!out_of_the_blue && h.Worker != null && h.Working && target == null && h.Worker.RescueTarget == null)
            {
                try
                {
                    // UpdateTarget can throw for a character in this state; a failure just leaves
                    // no new target.
                    __instance.UpdateTarget(h.Hum, dt, out _, out _);
                }
                catch
                {
                }

                target = __instance.m_targetCreature;
                if (target != null && (s.Aggro == HireAggro.Passive || target.IsDead()
                    || Vector3.Distance(target.transform.position, anchor) > travelMax))
                {
                    __instance.m_targetCreature = null;
                    target = null;
                }
            }

            // Carrying only the tools of their work: take up a fighting weapon.
            if (target != null && h.Worker != null && h.Worker.RescueTarget == null && h.Worker.NeedsArming)
            {
                h.Worker.ArmForCombat();
            }

            if (!out_of_the_blue && h.Worker != null)
            {
                // Rescuing someone comes before fighting, so the work driver runs even with a
                // target.
                if (target == null || h.Worker.RescueTarget != null)
                {
                    bool driven;
                    try
                    {
                        driven = h.Worker.Drive(__instance, dt);
                    }
                    catch (Exception ex)
                    {
                        driven = false;
                        Jotunn.Logger.LogWarning("Companion work: " + ex.Message);
                    }
                    if (driven)
                    {
                        __result = true;
                        return false;
                    }
                }
            }
            // A working hireling with nothing to fight and nothing done by its work stays where it
            // is rather than falling back on the game's wandering.
            if (!out_of_the_blue && h.Working && target == null)
            {
                __result = true;
                return false;
            }
            // In a fight, keep at least the set distance from the hirer while the target is out of weapon reach.
            if (!out_of_the_blue && target != null && hirer != null && s.FightMin > 0.1f && !h.Hum.InAttack())
            {
                float dHirer = Vector3.Distance(h.transform.position, hirer.transform.position);
                ItemDrop.ItemData equipped = h.Hum.GetCurrentWeapon();
                // Without a weapon a reach of 2 m is assumed.
                float wr = equipped != null ? equipped.m_shared.m_aiAttackRange : 2f;
                if (dHirer < s.FightMin && Vector3.Distance(h.transform.position, target.transform.position) > wr + 0.5f)
                {
                    // They step straight away from the hirer by the missing distance plus 1 m;
                    // e.g. FightMin 4 at 2.5 m away moves them 2.5 m farther out.
                    Vector3 there = h.transform.position + (h.transform.position - hirer.transform.position).normalized * (s.FightMin - dHirer + 1f);
                    __instance.MoveTo(dt, there, 0.3f, true);
                    __result = true;
                    return false;
                }
            }
            return true;
        }
    }

    // Following the hirer: catch up when too far (or when the hirer is on other ground above or below), step
    // back when too close, otherwise stand still.
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    public static class FefHire_Follow_Patch
    {
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            FefHireling h = __instance.GetComponent<FefHireling>();
            if (h == null || go == null)
            {
                return true;
            }
            // A test drive takes over following entirely for this tick.
            if (FefCompanionNav.TestDrive(h, dt))
            {
                return false;
            }
            HireSettings s = h.Settings;
            float dist = Vector3.Distance(go.transform.position, __instance.transform.position);
            bool otherLevel = false;
            // More than 1.5 m of height difference counts as other ground only while the leader
            // stands on it, not while jumping or falling; a missing Character counts as grounded.
            if (Mathf.Abs(go.transform.position.y - __instance.transform.position.y) > 1.5f && !h.Nav.GaveUp)
            {
                Character leader = go.GetComponent<Character>();
                otherLevel = leader == null || leader.IsOnGround();
            }
            if (dist > s.TravelMax || h.Nav.Fly.Flying || otherLevel)
            {
                // They aim for 60% of the travel limit, so they do not sit right at its edge;
                // running is used when past 1.5 times the limit or more than 10 m off.
                FefCompanionNav.FollowMove(h, dt, go.transform.position, s.TravelMax * 0.6f, dist > s.TravelMax * 1.5f || dist > 10f);
            }
            else if (dist < s.TravelMin)
            {
                FefCompanionNav.Idle(h);
                Vector3 away = __instance.transform.position - go.transform.position;
                away.y = 0f;
                if (away.sqrMagnitude < 0.01f)
                {
                    // Standing on the same spot gives no direction to back away in, so they step
                    // behind the leader instead.
                    away = -go.transform.forward;
                }
                // They back off to 0.8 m past the closest distance so they do not hover on the
                // edge.
                __instance.MoveTo(dt, __instance.transform.position + away.normalized * (s.TravelMin - dist + 0.8f), 0.3f, false);
            }
            else
            {
                __instance.StopMoving();
                FefCompanionNav.Idle(h);
            }
            return false;
        }
    }

    // Filters the enemy a hireling picks by their orders: none while passive or waiting, none beyond their
    // range, and when defensive only those going after the player's side or already alerted.
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class FefHire_FindEnemy_Patch
    {
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            // With no hirelings in the world this postfix returns at once for every other
            // creature's search.
            if (__result == null || FefHireling.All.Count == 0)
            {
                return;
            }
            if (!__instance.TryGetComponent(out FefHireling h) || h == null || h.IsBrawler)
            {
                return;
            }
            HireSettings s = h.Settings;
            if (s.Aggro == HireAggro.Passive || h.Waiting)
            {
                __result = null;
                return;
            }
            Vector3 anchor = h.Anchor(s, out float travelMax);
            if (Vector3.Distance(__result.transform.position, anchor) > travelMax)
            {
                __result = null;
                return;
            }
            if (s.Aggro == HireAggro.Defensive)
            {
                MonsterAI enemyAi = __result.GetComponent<MonsterAI>();
                Character victim = enemyAi != null ? enemyAi.m_targetCreature : null;
                // Tamed creatures and other hirelings count as the player's side as much as
                // players do.
                bool onOurSide = victim != null && (victim is Player || victim.GetComponent<FefHireling>() != null || victim.IsTamed());
                BaseAI baseAi = __result.GetComponent<BaseAI>();
                if (!onOurSide && (baseAi == null || !baseAi.IsAlerted()))
                {
                    __result = null;
                }
            }
        }
    }

    // Hirelings keep the weapon they were given; the game's own weapon pick is skipped for them.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon))]
    public static class FefHire_Weapon_Patch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Returning false only for characters carrying a FefHireling leaves every other
            // creature's weapon choice to the game.
            return __instance.GetComponent<FefHireling>() == null;
        }
    }
}
