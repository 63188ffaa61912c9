/*
 * Holds shared static state for a creature and dev-tool command set, and defines coroutine
 * commands that report on creature AI. AiProbeCmd and AiWatchCmd both read LastSpawn and the local
 * player and append text lines to the caller's result list. Both use AiProbeLine for a one-line
 * summary of a creature's perception settings, its eye placement, its relation to the player and
 * an eye-to-eye raycast. AiWatchCmd also switches the spawn's AI and its listed driver components
 * on before sampling over time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
  public static partial class FefDevLoop
  {
    internal static Humanoid s_triggerChar;
    private static Material s_boneLineMat;
    private static Transform s_cshotBone;
    /// <summary>
    /// Target of AiProbeCmd and AiWatchCmd; both fail at once when this is null or destroyed.
    /// </summary>
    public static GameObject LastSpawn;
    public static bool StageOn;
    private static GameObject s_stage;

    /// <summary>
    /// One tab-separated header line: each concatenated segment ends in a tab except the last, so
    /// the columns join without a trailing separator.
    /// </summary>
    public const string GearAuditCols =
        "body\tracename\tsex\titem\tsource\tslot\tpose\tregion\tstatus\tbody_verts\tcovered_verts\t"
        + "poke_verts\tpoke_max_cm\tpoke_p95_cm\tpoke_extra_verts\tpoke_extra_parts\t"
        + "bins\tgap_p5_cm\tgap_p50_cm\tgap_p95_cm\tpiece_samples\t"
        + "scale_x\tscale_y\tscale_z\toffset_mean_cm\toffset_max_cm\t"
        + "bones_total\tbones_null\tbones_unmapped\tvert_unmapped_pct\t"
        + "cloth\tcloth_motion_cm\tpiece_kind\tpiece_verts\t"
        + "head_body_r95_cm\thead_inner_r10_cm\thead_ratio\trim_h_cm\tcovered_nohead\tpoke_nohead\t"
        + "gapnh_p5_cm\tgapnh_p50_cm\tgapnh_p95_cm\t"
        + "poke_torso\tpoke_headgrp\tpoke_arm\tpoke_leg\t"
        + "p95_torso_cm\tp95_headgrp_cm\tp95_arm_cm\tp95_leg_cm";

    public static GameObject ItemShotLast;
    public const float ItemShotFov = 30f;
    public const float ItemShotFill = 0.6f;
    public static System.Action<Player> OpenSpotHook;
    public static float PlMaxOverride;
    private static float s_pseatBack0, s_pseatUp0;
    private static bool s_flyDiag, s_enProbe;
    private static GameObject s_diagGo;
    private static FefSliceMath.BodyData s_slLast;
    private static Transform s_slRoot;
    private static GameObject s_slGo;
    private const float FloorRefHalf = 4f, FloorRefStep = 0.5f, FloorRefLine = 0.018f;
    private static GameObject s_stageProbe;
    private static Cubemap s_stageCube;
    private static GameObject s_stageKey;
    private static Light s_stageSun;
    private static bool s_stageSunWas;
    private static Vector3 s_stageCubePos;

    /// <summary>
    /// a[0] is skipped; every later argument is a prefab name probed with a null player, so those
    /// lines hold only the creature's own settings and no player-relative section. The single yield
    /// lets this run as a coroutine that finishes after one frame.
    /// </summary>
    private static IEnumerator AiProbeCmd(string[] a, List<string> res)
    {
      var p = Player.m_localPlayer;
      var go = LastSpawn;
      if (p == null || go == null) { res.Add("FAIL aiprobe: no player or nothing spawned"); yield break; }
      res.Add("aiprobe " + go.name + ": " + AiProbeLine(go, p));
      for (int ai = 1; ai < a.Length; ai++)
      {
        // Without a ZNetScene instance, every requested prefab reports as missing.
        var pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(a[ai]) : null;
        if (pre == null) { res.Add("aiprobe prefab " + a[ai] + ": missing"); continue; }
        res.Add("aiprobe prefab " + a[ai] + ": " + AiProbeLine(pre, null));
      }
      yield return null;
    }

    // turns a spawned creature to the given rotation through its look direction
    internal static void FaceSpawn(GameObject go, Quaternion rot)
    {
      // Does nothing when the object is null or has no Character.
      var ch = go != null ? go.GetComponent<Character>() : null;
      if (ch != null) ch.SetLookDir(rot * Vector3.forward);
    }

    // logs the live AI state of the last spawn every 2 s for secs seconds
    private static IEnumerator AiWatchCmd(string[] a, List<string> res)
    {
      var ci = System.Globalization.CultureInfo.InvariantCulture;
      var p = Player.m_localPlayer;
      var go = LastSpawn;
      if (p == null || go == null) { res.Add("FAIL aiwatch: no player or nothing spawned"); yield break; }
      var ch = go.GetComponent<Character>();
      var ai = go.GetComponent<MonsterAI>();
      var hum = go.GetComponent<Humanoid>();
      if (ai == null || ch == null) { res.Add("FAIL aiwatch: no MonsterAI"); yield break; }
      // secs is parsed by F with 20 as the fallback; tag prefixes every line so that several
      // watches can be told apart in one log.
      float secs = a.Length > 1 ? F(a[1], 20f) : 20f;
      string tag = a.Length > 2 ? a[2] : "aiwatch";
      var rb = go.GetComponent<Rigidbody>();
      // Making the body non-kinematic lets physics move the creature while it is watched.
      if (rb != null) rb.isKinematic = false;
      // re-enable the game's own driver components that are disabled on the spawn
      foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true))
        if (mb != null && !mb.enabled && s_gameDrivers.Contains(mb.GetType().Name)) mb.enabled = true;
      // The AI is switched on only for the watch; the normal end of the loop switches it off
      // again.
      ai.enabled = true;
      // t adds up frame time and next steps by 2, so samples fall at t = 0, 2, 4, and so on. If
      // one frame jumps t from 0 to 5, next only reaches 2 and then 4, so the following frames log
      // back to back until next passes t.
      float t = 0f, next = 0f;
      // A one-time dump of each inventory item's attack type, animation, AI ranges and whether the
      // AI can use it, plus walk and run speed, scale and radius.
      if (hum != null)
        res.Add("  " + tag + " items: " + string.Join(" ; ", hum.GetInventory().GetAllItems()
          .Select(it => it.m_shared.m_name + " type " + (it.m_shared.m_attack != null ? it.m_shared.m_attack.m_attackType.ToString() : "-")
            + " anim " + (it.m_shared.m_attack != null ? it.m_shared.m_attack.m_attackAnimation : "-")
            + " aiRange " + it.m_shared.m_aiAttackRange.ToString("0.0", ci)
            + " aiMin " + it.m_shared.m_aiAttackRangeMin.ToString("0.0", ci)
            + " weapon " + it.IsWeapon() + " canUse " + ai.CanUseAttack(it)).ToArray())
          + " | walk " + ch.m_walkSpeed.ToString("0.00", ci) + " run " + ch.m_runSpeed.ToString("0.00", ci)
          + " scale " + go.transform.lossyScale.x.ToString("0.00", ci) + " radius " + ch.GetRadius().ToString("0.00", ci));
      while (t < secs)
      {
        // The Unity null check is also true for objects destroyed while the watch is running.
        if (p == null || go == null)
        {
          res.Add("  " + tag + " t " + t.ToString("0", ci) + " player or creature destroyed (the player died: use plmortal-safe hp: plmax 100000 then plheal)");
          yield break;
        }
        if (t >= next)
        {
          next += 2f;
          res.Add("  " + tag + " weapon " + (hum != null && hum.GetCurrentWeapon() != null ? hum.GetCurrentWeapon().m_shared.m_name : "NONE")
            + " body " + (go.GetComponent<Rigidbody>() != null ? go.GetComponent<Rigidbody>().velocity.magnitude.ToString("0.0", ci) : "-") + " vel");
          var view = go.GetComponent<ZNetView>();
          res.Add("  " + tag
            + " t " + t.ToString("0", ci)
            + " owner " + (view != null && view.IsValid() && view.IsOwner())
            + " inAttack " + ch.InAttack()
            + " updTimer " + ai.m_updateTargetTimer.ToString("0.0", ci)
            + " cannotTarget " + (hum != null && hum.m_aiCannotTargetOthers)
            + " playerSkip " + p.m_aiSkipTarget
            + " cinematic " + CinematicsManager.IsPlaying() + " huntPlayer " + ai.HuntPlayer()
            + " canSense " + ai.CanSenseTarget(p)
            + " playerHp " + p.GetHealth().ToString("0", ci)
            + " flying " + ch.IsFlying()
            + " dist " + Vector3.Distance(p.transform.position, go.transform.position).ToString("0.0", ci)
            + " angle " + Vector3.Angle(p.transform.position - go.transform.position, go.transform.forward).ToString("0", ci)
            + " alt " + (go.transform.position.y - ZoneSystem.instance.GetGroundHeight(go.transform.position)).ToString("0.00", ci)
            + " flying " + ch.m_flying
            + " se [" + string.Join(",", p.GetSEMan().GetStatusEffects().Select(se_ => se_.name).ToArray()) + "]"
            + " playerHp " + p.GetHealth().ToString("0")
            + " target " + (ai.m_targetCreature != null ? ai.m_targetCreature.name : "-")
            + " alerted " + ai.IsAlerted()
            + " moved " + Vector3.Distance(go.transform.position, ai.m_spawnPoint).ToString("0.0", ci) + " m"
            + " | " + AiProbeLine(go, p).Substring(AiProbeLine(go, p).IndexOf(" | ") + 3)
            + " playerPos " + p.transform.position.ToString("0") + " me " + go.transform.position.ToString("0"));
        }
        // Yielding before adding deltaTime means the first sample is taken at t = 0 within the
        // call's own frame.
        yield return null;
        t += Time.deltaTime;
      }
      ai.enabled = false;
    }

    /// <summary>
    /// The result has up to three sections split by " | ": static AI settings, player-relative
    /// perception, and the view raycast. It returns early with a fixed message when Character or
    /// BaseAI is missing, adds an EYE NULL marker without the later sections when there is no eye,
    /// and stops after the eye section when no player is given.
    /// </summary>
    private static string AiProbeLine(GameObject go, Player p)
    {
      var ci = System.Globalization.CultureInfo.InvariantCulture;
      var ch = go.GetComponent<Character>();
      var baseAi = go.GetComponent<BaseAI>();
      // mon is null for non-monster AI, and monster-only values then print as "-".
      var mon = baseAi as MonsterAI;
      if (ch == null || baseAi == null) return "no Character/BaseAI";
      string s = baseAi.GetType().Name + " char " + ch.GetType().Name + " faction " + ch.m_faction + " group '" + ch.m_group + "' boss " + ch.m_boss
        + " view " + baseAi.m_viewRange.ToString("0", ci) + "/" + baseAi.m_viewAngle.ToString("0", ci)
        + " hear " + baseAi.m_hearRange.ToString("0", ci) + " alertRange " + (mon != null ? mon.m_alertRange.ToString("0", ci) : "-")
        + " randomMove " + baseAi.m_randomMoveRange.ToString("0.0", ci) + "/" + baseAi.m_randomMoveInterval.ToString("0", ci)
        + " aggravatable " + baseAi.m_aggravatable + " passive " + baseAi.m_passiveAggresive + " canBeAlerted " + baseAi.m_canBeAlerted
        + " sleeping " + (mon != null ? mon.m_sleeping.ToString() : "-") + " scale " + go.transform.lossyScale.x.ToString("0.00", ci);
      if (ch.m_eye == null) return s + " EYE NULL";
      var eye = ch.m_eye;
      // The eye position is in body-local space; a dot product near 1 means the eye faces the same
      // way as the body.
      s += " eye local " + go.transform.InverseTransformPoint(eye.position).ToString("0.00")
        + " eyeFwdDotBody " + Vector3.Dot(eye.forward, go.transform.forward).ToString("0.00", ci)
        + " eyeIsPart " + eye.IsChildOf(go.transform);
      if (p == null) return s;
      float dist = Vector3.Distance(p.transform.position, go.transform.position);
      // The angle between body forward and the direction to the player, from 0 to 180; 0 means the
      // player is straight ahead.
      float srcAngle = Vector3.Angle(p.transform.position - go.transform.position, go.transform.forward);
      s += " | dist " + dist.ToString("0.0", ci) + " angleToPlayer " + srcAngle.ToString("0", ci)
        + " isEnemy " + BaseAI.IsEnemy(ch, p) + " canSee " + baseAi.CanSeeTarget(p) + " canHear " + baseAi.CanHearTarget(p) + " canSense " + baseAi.CanSenseTarget(p)
        + " stealth " + p.GetStealthFactor().ToString("0.00", ci) + " noise " + p.GetNoiseRange().ToString("0.0", ci)
        + " enabled " + baseAi.enabled + " alerted " + baseAi.IsAlerted() + " target " + (mon != null && mon.m_targetCreature != null ? mon.m_targetCreature.name : "-");
      // raycast from the creature's eye to the player's eye against the view-blocking layers
      Vector3 from = eye.position, to = p.m_eye.position - from;
      // Only these named layers count as view blockers for the diagnostic ray, which runs the full
      // eye-to-eye distance.
      var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
      var hits = Physics.RaycastAll(from, to.normalized, to.magnitude, mask);
      // Hits are sorted by distance and at most three are listed, each with collider name,
      // distance and layer; SELF marks colliders under the creature's own hierarchy, which would
      // block its view of the player.
      s += " | viewRay hits " + hits.Length + (hits.Length > 0 ? " first " + string.Join(",", hits.OrderBy(h => h.distance).Take(3).Select(h =>
        h.collider.name + "@" + h.distance.ToString("0.0", ci) + "/L" + LayerMask.LayerToName(h.collider.gameObject.layer)
        + "/" + (h.collider.transform.IsChildOf(go.transform) ? "SELF" : "other")).ToArray()) : "");
      return s;
    }
    // bone pairs along each finger of both hands
    private static IEnumerable<string[]> ArmDumpFingerChain()
    {
      // Yields 30 pairs in total (2 sides × 5 fingers × 3 links): hand to joint 1, joint 1 to 2,
      // and joint 2 to 3, for example LeftHand → LeftHandThumb1.
      foreach (var side in new[] { "Left", "Right" })
        foreach (var f in new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" })
        {
          yield return new[] { side + "Hand", side + "Hand" + f + "1" };
          yield return new[] { side + "Hand" + f + "1", side + "Hand" + f + "2" };
          yield return new[] { side + "Hand" + f + "2", side + "Hand" + f + "3" };
        }
    }

    private static GameObject s_subjectCreature;

    private static TuneState s_tune;

    /// <summary>
    /// Nine indices form three triangles over vertices 0 to 5.
    /// </summary>
    private static int[] s_wedgeTris = { 0, 1, 2, 1, 0, 3, 1, 4, 5 };
    /// <summary>
    /// Matched against the short type name, without namespace, when AiWatchCmd re-enables disabled
    /// components on the spawn.
    /// </summary>
    private static readonly string[] s_gameDrivers = { "zAnimal", "PlatingController", "DeathEffects", "Walker", "Quadruped", "StargazingCreature" };

  }
}
