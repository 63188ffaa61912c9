/*
 * Repairs every damaged building piece inside a players' ward, one piece per timer tick, triggered
 * by the ward's alternate interact. The interact prefix calls Toggle, which gathers damaged pieces
 * nearest first with Damaged and starts Run as a coroutine on the player. The hover postfix
 * advertises the key and shows whether a run is active. The static fields describe the single
 * active run, so starting on another ward stops the current one first, and Stop or the end of Run
 * clears them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
  /// Ward "repair all": Shift + E on a ward you have access to repairs every
  /// damaged piece inside it, one piece at a time. Press it again to stop.
  public static class FefWardRepair
  {
    /// <summary>
    /// Bound in Init; until then it is null, and both Run and the hover text fall back to 2
    /// seconds.
    /// </summary>
    public static ConfigEntry<float> Interval;

    /// <summary>
    /// Only one run exists at a time; s_run being non-null is what Running and Toggle test.
    /// </summary>
    private static Coroutine s_run;
    /// <summary>
    /// Kept because Unity requires StopCoroutine to be called on the same MonoBehaviour that
    /// started the coroutine.
    /// </summary>
    private static Player s_runner;
    /// <summary>
    /// Lets Toggle tell a second press on the same ward (stop only) from a press on a different
    /// ward (stop, then restart there).
    /// </summary>
    private static PrivateArea s_ward;
    public static int LastRepaired, LastFound;
    public static bool Running { get { return s_run != null; } }

    public static void Init(ConfigFile cfg)
    {
      Interval = cfg.Bind("3 World", "WardRepairSeconds", 2f,
        FairyRacePlugin.AdminOnly("Ward 'Repair all' (Shift + E on a ward you have access to): " +
          "seconds between repairing one piece and the next."));
    }

    public static float Health(WearNTear w)
    {
      // Anything unreadable counts as full health, so callers skip it rather than try to repair
      // it.
      if (w == null || w.m_nview == null || !w.m_nview.IsValid() || w.m_health <= 0f) return 1f;
      // Health is the networked current value divided by the prefab's max; when the key is absent
      // the max is used, giving 1. Example: 250 stored over 1000 max gives 0.25.
      return Mathf.Clamp01(w.m_nview.GetZDO().GetFloat(ZDOVars.s_health, w.m_health) / w.m_health);
    }

    /// A ward you (the local player) may use - a players' ward you have
    /// access to right now.
    public static bool CanUse(PrivateArea ward, Player p)
    {
      return ward != null && p != null && p == Player.m_localPlayer
        && ward.m_ownerFaction == Character.Faction.Players
        && ward.m_nview != null && ward.m_nview.IsValid()
        && ward.HaveLocalAccess();
    }

    /// Every damaged placed piece inside the ward, nearest first.
    public static List<WearNTear> Damaged(PrivateArea ward)
    {
      Vector3 centre = ward.transform.position;
      float r = ward.m_radius;
      var outRepair = new List<WearNTear>();
      foreach (Piece p in Piece.s_allPieces)
      {
        // Ghost-layer pieces are placement previews, not built pieces.
        if (p == null || p.gameObject.layer == Piece.s_ghostLayer) continue;
        Vector3 off = p.transform.position - centre;
        // The radius test is horizontal only, so pieces high above or below the ward still count.
        off.y = 0f;
        // Squared distances avoid a square root: with radius 32, anything past 1024 is dropped.
        if (off.sqrMagnitude > r * r) continue;
        WearNTear w = p.GetComponent<WearNTear>();
        if (w == null || w.m_nview == null || !w.m_nview.IsValid()) continue;
        // The 0.999 threshold treats float rounding near full health as undamaged.
        if (Health(w) >= 0.999f) continue;
        outRepair.Add(w);
      }
      // Ordering uses full 3D distance, unlike the flat radius filter above.
      return outRepair.OrderBy(w => (w.transform.position - centre).sqrMagnitude).ToList();
    }

    public static void Toggle(PrivateArea ward, Player p)
    {
      if (s_run != null)
      {
        // Must be read before Stop, which clears s_ward.
        bool same = s_ward == ward;
        Stop(p, "Ward repair stopped.");
        if (same) return;
      }
      List<WearNTear> todo = Damaged(ward);
      LastFound = todo.Count;
      LastRepaired = 0;
      if (todo.Count == 0)
      {
        p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing inside the ward needs repairing."));
        return;
      }
      s_runner = p;
      s_ward = ward;
      // The coroutine runs on the player, so it stops if that player object is destroyed.
      s_run = p.StartCoroutine(Run(p, ward, todo));
      p.Message(MessageHud.MessageType.Center,
        FefLoc.L("Repairing " + todo.Count + " piece" + (todo.Count == 1 ? "" : "s") + " inside the ward..."));
    }

    public static void Stop(Player p, string msg)
    {
      // Calling Stop from inside Run stops that same coroutine; Run then exits with yield break.
      if (s_run != null && s_runner != null) s_runner.StopCoroutine(s_run);
      s_run = null;
      s_runner = null;
      s_ward = null;
      if (msg != null && p != null) p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(msg));
    }

    private static IEnumerator Run(Player p, PrivateArea ward, List<WearNTear> todo)
    {
      int done = 0;
      int i = 0;
      foreach (WearNTear w in todo)
      {
        // i counts every list entry, including skipped ones, so the progress message shows the
        // position in the original list.
        ++i;
        if (p == null || p.IsDead() || ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) break;
        Vector3 off = p.transform.position - ward.transform.position;
        off.y = 0f;
        // A 10 m margin past the radius lets the player stand just outside the ward without ending
        // the run.
        if (off.magnitude > ward.m_radius + 10f)
        {
          Stop(p, "Ward repair stopped: you walked away (" + done + " repaired).");
          yield break;
        }
        // A piece may have been destroyed or repaired by someone else since the scan.
        if (w == null || w.m_nview == null || !w.m_nview.IsValid() || Health(w) >= 0.999f) continue;
        // clear the repair cooldown so this piece can be repaired right away
        w.m_lastRepair = -10f;
        if (w.Repair())
        {
          ++done;
          LastRepaired = done;
          Piece pc = w.GetComponent<Piece>();
          if (pc != null)
          {
            pc.m_placeEffect.Create(pc.transform.position, pc.transform.rotation, null, 1f);
            p.Message(MessageHud.MessageType.TopLeft,
              FefLoc.L("Ward repair " + i + "/" + todo.Count + ": " + Localization.instance.Localize(pc.m_name)));
          }
        }
        // No wait follows the last entry, and the interval never drops below 0.1 s.
        if (i < todo.Count)
          yield return new WaitForSeconds(Mathf.Max(0.1f, Interval != null ? Interval.Value : 2f));
      }
      // Reached both at the natural end and after the break on a dead player or invalid ward, so
      // the run is cleared either way.
      s_run = null;
      s_runner = null;
      s_ward = null;
      if (p != null)
        p.Message(MessageHud.MessageType.Center,
          FefLoc.L("Ward repair done: " + done + " piece" + (done == 1 ? "" : "s") + " repaired."));
    }
  }

  /// Hover line on a ward you can use.
  [HarmonyLib.HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.GetHoverText))]
  public static class FefWardRepair_Hover_Patch
  {
    private static void Postfix(PrivateArea __instance, ref string __result)
    {
      try
      {
        // An empty result means the game shows no hover text, so nothing is appended to it.
        if (string.IsNullOrEmpty(__result)) return;
        if (!FefWardRepair.CanUse(__instance, Player.m_localPlayer)) return;
        __result += FefLoc.L(Localization.instance.Localize("\n[<color=yellow><b>Shift + $KEY_Use</b></color>] ")
          + (FefWardRepair.Running ? "Stop repairing" : "Repair all (one piece every " + (FefWardRepair.Interval?.Value ?? 2f).ToString("0.#") + " s)"));
      }
      catch (Exception) { }
    }
  }

  /// Shift + E (the alt interact) on a ward you can use starts or stops the
  /// repair run.
  [HarmonyLib.HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.Interact))]
  public static class FefWardRepair_Interact_Patch
  {
    private static bool Prefix(PrivateArea __instance, Humanoid human, bool hold, bool alt, ref bool __result)
    {
      // Plain E and held presses fall through to the normal ward interact.
      if (!alt || hold) return true;
      Player p = human as Player;
      if (!FefWardRepair.CanUse(__instance, p)) return true;
      try { FefWardRepair.Toggle(__instance, p); }
      catch (Exception e) { Jotunn.Logger.LogWarning("Ward repair: " + e.Message); }
      // Returning false skips the game's Interact, and true tells the caller the press was
      // handled, even when Toggle threw.
      __result = true;
      return false;
    }
  }
}
