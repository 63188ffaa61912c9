using System;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace {
/// <summary>Per-creature steering that keeps a water-bound monster in deep enough water.</summary>
public class FefDeepWater : MonoBehaviour {
    internal static float Depth(Vector3 p) {
        var zs = ZoneSystem.instance;
        // Depth is water level minus ground height, and it goes negative on land. Without a zone
        // system it reports 99, so nothing counts as shallow.
        return zs == null ? 99f : zs.m_waterLevel - zs.GetSolidHeight(p);
    }
    /// <summary>The nearest point around <paramref name="from"/> that lies at least <paramref name="minDepth"/> under water, searched in rings.</summary>
    public static bool SnapToWater(Vector3 from, float minDepth, out Vector3 at) {
        at = from;
        var zs = ZoneSystem.instance;
        if (zs == null) return false;
        // A found point is lifted to the water surface.
        if (Depth(from) >= minDepth) { at.y = zs.m_waterLevel; return true; }
        // The search covers rings every 5 m out to 120 m at 16 bearings each, which is 384
        // samples. On failure, at keeps the value of from.
        for (float r = 5f; r <= 120f; r += 5f)
            for (int i = 0; i < 16; i++) {
                var q = from + Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward * r;
                if (Depth(q) >= minDepth) { at = new Vector3(q.x, zs.m_waterLevel, q.z); return true; }
            }
        return false;
    }

    // root, centre and leading edge must all be deep enough
    internal bool Shallow(Vector3 root, Vector3 fwd) {
        fwd.y = 0f;
        // A forward vector that is almost vertical would normalize badly, so world forward is used
        // instead.
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        // With the defaults, the samples are at 0, 4 and 8 m along the heading.
        return Depth(root) < MinDepth || Depth(root + fwd * HalfLength * 0.5f) < MinDepth || Depth(root + fwd * HalfLength) < MinDepth;
    }

    internal float NextRetreat;
    internal Vector3 RetreatDir;
    internal bool Retreating;
    public float MinDepth = 4.5f;
    public float HalfLength = 8f;

    internal float NextNotice;
    public float SenseRange = 30f;
    internal float IgnoreUntil;
    internal float NextLog;

    /// <summary>Once a second, takes the closest enemy player in range as target, unless already hunting a player.</summary>
    internal void Notice(MonsterAI ai) {
        if (Time.time < NextNotice) return;
        NextNotice = Time.time + 1f;
        if (ai.m_targetCreature is Player && ai.IsAlerted()) return;   // already hunting a player
        // The sense radius is never smaller than the AI's own alert range.
        var p = Player.GetClosestPlayer(transform.position, Mathf.Max(SenseRange, ai.m_alertRange));
        if (p == null || p.IsDead() || p.InGhostMode() || p.InDebugFlyMode() || !BaseAI.IsEnemy(ai.m_character, p)) return;
        if (ai.m_character.IsTamed() || Time.time < IgnoreUntil) return;
        // Passive monsters wait until provoked.
        var pd = FefBestiary.Of(ai.m_character);
        if (pd != null && pd.Has(MonAb.Passive) && !FefBestiaryBatch.Provoked(ai, pd, p)) return;
        ai.m_targetCreature = p;
        ai.m_targetStatic = null;
        ai.m_timeSinceSensedTargetCreature = 0f;
        ai.SetAlerted(true);
    }

    internal float HuntSince = -1f;
    internal float HoldSince = -1f;
    public float LingerSeconds = 20f;
    internal string LastState = "";
    internal string Reason = "";

    /// <summary>Chases the target through deep water only: attacks in reach, otherwise takes the deep heading that gets closest,
    /// and holds when none does. The hunt ends after 90 s, when the target is too far, or after lingering too long.</summary>
    internal bool ShoreHunt(MonsterAI ai) {
        var tc = ai.m_targetCreature;
        // Losing the target clears both timers, so the next hunt starts fresh.
        if (tc == null || tc.IsDead() || ai.m_character.IsTamed() || Time.time < IgnoreUntil) { HuntSince = -1f; HoldSince = -1f; return false; }
        if (!BaseAI.IsEnemy(ai.m_character, tc)) return false;
        // Passive monsters only chase a player that provoked them.
        var pd = FefBestiary.Of(ai.m_character);
        if (pd != null && pd.Has(MonAb.Passive) && tc is Player pl && !FefBestiaryBatch.Provoked(ai, pd, pl)) return false;
        var pos = transform.position;
        var ep = tc.transform.position;
        var diff = ep - pos; diff.y = 0f;
        float dist = diff.magnitude;
        if (HuntSince < 0f) HuntSince = Time.time;
        // The leash is the largest of 1.6 × SenseRange, 45 m and alertRange. With the defaults,
        // that is 48 m.
        if (Time.time - HuntSince > 90f || dist > Mathf.Max(new[] { SenseRange * 1.6f, 45f, ai.m_alertRange })) {
            GiveUp(ai, Time.time - HuntSince > 90f ? "hunt over 90 s" : "target " + dist.ToString("0") + " m away, over " + Mathf.Max(new[] { SenseRange * 1.6f, 45f, ai.m_alertRange }).ToString("0") + " m");
            return true;
        }
        var dir = dist > 0.01f ? diff / dist : transform.forward;

        var humanoid = ai.m_character as Humanoid;
        var atk = humanoid != null ? ai.SelectBestAttack(humanoid, Time.deltaTime) : null;
        // A creature with no usable attack uses a 5 m reach.
        float reach = atk != null ? atk.m_shared.m_aiAttackRange : 5f;
        // Reach is measured to the target's surface, not its centre.
        float d = Vector3.Distance(pos, tc.transform.position) - tc.GetRadius();
        ai.SetAlerted(true);
        // Resetting the sensed time each frame keeps the AI from forgetting the target while it
        // steers around the shore.
        ai.m_timeSinceSensedTargetCreature = 0f;

        if (d < reach) { HoldSince = -1f; Reason = "reach: dist " + d.ToString("0.0") + " < " + reach.ToString("0.0") + (atk != null ? " with " + atk.m_shared.m_name : " no weapon");
            ai.StopMoving();
            ai.LookTowards((tc.GetTopPoint() - ai.m_character.m_eye.position).normalized);
            // Attack only when the weapon is ready, the attack pace allows it and the target is in view.
            bool want = atk != null && Time.time - atk.m_lastAttackTime > atk.m_shared.m_aiAttackInterval
                && ai.m_character.GetTimeSinceLastAttack() >= ai.m_minAttackInterval && !ai.m_character.InAttack();
            bool attacked = want && ai.IsLookingAt(tc.transform.position, atk.m_shared.m_aiAttackMaxAngle, atk.m_shared.m_aiInvertAngleCheck) && ai.CanUseAttack(atk) && ai.DoAttack(tc, false);
            Log(ai, "reach", d, reach, attacked);
            return true;
        }

        // Straight ahead if deep enough for the whole body; otherwise the deep heading that gets closest;
        // when none does, hold and linger instead.
        Vector3 best = Vector3.zero;
        // A heading must end at least 0.2 m closer than the current distance to win.
        float bestSg = dist;
        // Straight ahead is probed at 3 m and 8 m, each with the whole body length.
        if (!Shallow(pos + dir * 3f, dir) && !Shallow(pos + dir * 8f, dir)) { best = dir; bestSg = 0f; Reason = "straight: water ahead deep enough (3 m " + Depth(pos + dir * 3f).ToString("0.0") + ", 8 m " + Depth(pos + dir * 8f).ToString("0.0") + ")"; }
        else
            for (int i = 0; i < 16; i++) {
                var cand = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
                if (Shallow(pos + cand * 3f, cand)) continue;
                // Progress is measured from the point 3 m along the candidate.
                float sg = (tc.transform.position - (pos + cand * 3f)).magnitude;
                if (sg < bestSg - 0.2f) { bestSg = sg; best = cand; Reason = "edge heading: straight is shallow, deep heading " + ((i * 22.5f).ToString("0")) + " deg gets to " + sg.ToString("0.0") + " m"; }
            }
        // A zero vector means no deep heading got closer.
        if (best != Vector3.zero) {
            HoldSince = -1f;
            ai.MoveTowards(best, true);
            Log(ai, "approach", d, reach, false);
            return true;
        }
        if (HoldSince < 0f) HoldSince = Time.time;
        Reason = "hold: no deep heading gets closer than " + bestSg.ToString("0.0") + " m (linger " + (Time.time - HoldSince).ToString("0") + "/" + LingerSeconds.ToString("0") + " s)";
        ai.StopMoving();
        ai.LookTowards(dir);
        Log(ai, "hold", d, reach, false);
        // Once no deep heading gets closer for longer than LingerSeconds, the creature gives up.
        if (Time.time - HoldSince > LingerSeconds) GiveUp(ai, "lingered");
        return true;
    }

    /// <summary>Drops the target and ignores players for 40 s.</summary>
    private void GiveUp(MonsterAI ai, string why) {
        Reason = "gave up: " + why;
        Jotunn.Logger.LogInfo("FEF shorehunt " + ai.m_character.name + " gives up (" + why + ")");
        ai.m_targetCreature = null;
        ai.SetAlerted(false);
        // The update timer delays the AI's own retargeting. IgnoreUntil blocks both Notice and
        // ShoreHunt for 40 s.
        ai.m_updateTargetTimer = 5f;
        IgnoreUntil = Time.time + 40f;
        HuntSince = -1f; HoldSince = -1f;
        Retreating = false;
    }

    private void Log(MonsterAI ai, string state, float dist, float reach, bool attacked) {
        // A log is written on every attack and every state change, and otherwise at most every 2
        // s.
        if (attacked || state != LastState || Time.time > NextLog) {
            Jotunn.Logger.LogInfo("FEF shorehunt " + ai.m_character.name + " " + state + " dist " + dist.ToString("0.0") + " reach " + reach.ToString("0.0") +
                " alerted " + ai.IsAlerted() + " target " + (ai.m_targetCreature != null ? ai.m_targetCreature.name : "-") + " attack " + attacked + " depth " + Depth(transform.position).ToString("0.0") +
                " pos " + transform.position.ToString("0"));
            LastState = state; NextLog = Time.time + 2f;
        }
    }

    /// <summary>Of 16 headings, the one with the most depth along the way</summary>
    internal Vector3 DeepestDir(Vector3 root) {
        var best = transform.forward;
        // This start value is below any possible depth sum, so some heading is always chosen.
        float bestDepth = -1e9f;
        for (int i = 0; i < 16; i++) {
            var cand = Quaternion.Euler(0f, i * 22.5f, 0f) * Vector3.forward;
            float s = Depth(root + cand * 30f) + Depth(root + cand * 15f);   // two samples along each heading
            if (s > bestDepth) { bestDepth = s; best = cand; }
        }
        return best;
    }
}

/// <summary>While the body would cross shore, the mob eases back out.</summary>
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
public static class FefDeepWater_UpdateAI_Patch {
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result) {
        var fdw = __instance.GetComponent<FefDeepWater>();
        // Creatures without the component, or with a disabled AI, run the game's own UpdateAI.
        if (fdw == null || !__instance.enabled) return true;
        var tr = __instance.transform;
        if (!fdw.Shallow(tr.position, tr.forward)) {
            // Leaving shallow water ends the retreat, so the next time a fresh heading is chosen.
            fdw.Retreating = false;
            fdw.Notice(__instance);
            // Returning false skips the game's UpdateAI while this hunt steers the creature.
            if (fdw.ShoreHunt(__instance)) { __result = true; return false; }
            return true;
        }
        // The heading is recomputed only every 1.5 s, or when a retreat starts, so the creature
        // does not turn back and forth each frame.
        if (Time.time >= fdw.NextRetreat || !fdw.Retreating) { fdw.RetreatDir = fdw.DeepestDir(tr.position); fdw.NextRetreat = Time.time + 1.5f; fdw.Retreating = true; }
        fdw.Reason = "retreat: root or body ahead shallow (depth here " + FefDeepWater.Depth(tr.position).ToString("0.0") + ", ahead " + FefDeepWater.Depth(tr.position + tr.forward * fdw.HalfLength).ToString("0.0") + ")";
        __instance.MoveTowards(fdw.RetreatDir, true);
        __result = true;
        return false;
    }
}
} // namespace FairyRace
