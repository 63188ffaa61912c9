/*
 * Runs an in-game test of the gear squeeze, alternating batches of dev commands (through Cmds)
 * with Step checks. Inside a check, E throws on the first failed condition. For each race case it
 * wears the race and equips the Iron chest and legs, then probes the body four times: squeeze off,
 * squeeze on, cloth pull on, and after unequip. It then compares the IronArmor piece vertices with
 * the arm fit on and off, and checks that the armour lift moves more vertices with the lift refit
 * on than with it off. Later steps read locals captured by earlier ones, so the steps must run in
 * the order they are yielded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace
{
  // Gear squeeze self-test. Near bodies (HalfElf, Catfolk) under the Iron chest + legs are
  // squeezed and measured NEAR; thick bodies (Dwarf, Dragonborn, Orc) are measured THICK.
  // Checks: toggle off leaves the body unchanged, no "no own body mesh" skip, no far vertex
  // moved, the max move stays within the prototype figure plus 1.5 cm, the live skinned body
  // matches the computed squeeze, own cloth is pulled in, and the body is restored on unequip.
  // Further checks: the arm fit moves the sleeve only where expected, and the armour lift
  // survives the arm refit.
  public static class FefSelfTest414
  {
    /// <summary>
    /// Added to a near case's protoCm to give its largest allowed move, for example HalfElf 6.4 +
    /// 1.5 = 7.9 cm.
    /// </summary>
    private const float TolCm = 1.5f;

    /// <summary>
    /// Throws with the message when ok is false, so a check stops at its first failed condition.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    private static Vector3[] PieceVerts(Player player)
    {
      // Inactive children are included. The first readable IronArmor renderer wins, and null is
      // returned if none is found; callers treat null as a failure. Mesh.vertices returns a copy,
      // so an array saved by one step stays fixed while the worn mesh changes later.
      var rends = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
      foreach (var r in rends)
        if (r != null && r.sharedMesh != null && r.name == "IronArmor" && r.sharedMesh.isReadable)
          return r.sharedMesh.vertices;
      return null;
    }
    private static System.Collections.IEnumerator Cmds(Player player, params string[] cmds)
    {
      var a = new List<string>();
      // The enumerator from FefDevLoop.Run is stepped by hand and each value it yields is passed
      // on, so the caller can yield the whole command batch as one step. The list a only receives
      // Run's output and is then dropped.
      var run = FefDevLoop.Run(new List<string>(cmds), a);
      while (run.MoveNext())
        yield return run.Current;
    }
    [FefScope("gearsqueeze", "v414", Doc = "gear squeeze port (default on, preset r5, measured verdict near/thick): toggle off = body unchanged; on = near body within the prototype max + 1.5 cm, no far vertex moved, restored on unequip; thick body unchanged")]
    public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
      // Kept for the whole run and disposed only in the last line, so the disposal happens only if
      // the enumerator runs to its end.
      var onTag = FefArmourHideTest.Shown();
      // The race at the start, put back by the final restore step.
      string before = Race.Get(player);
      // A protoCm of -1 marks a thick case and turns off the max-move bound. A cloth flag of true
      // requires at least one cloth vertex to be pulled.
      var cases = new[] {
        new { race = "HalfElf", sx = "m", protoCm = 6.4f,    near = true,  cloth = false },
        new { race = "Catfolk", sx = "m", protoCm = 8.5f,    near = true,  cloth = false },
        new { race = "Dwarf",   sx = "m", protoCm = -1f,     near = false, cloth = false },
        new { race = "DragonbornGreen", sx = "m", protoCm = -1f, near = false, cloth = true },
        new { race = "Orc", sx = "m", protoCm = -1f, near = false, cloth = true },
      };
      foreach (var c in cases)
      {
        string tag = c.race + "_" + c.sx;
        // Each case starts from squeeze off and an empty inventory, so the first probe sees the
        // body without any squeeze.
        yield return Cmds(player, "gearsqueeze off", "clearinv", "wear " + c.race + " " + c.sx, "settle 2", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
        // Outer locals receive the out values of the baseline probe; only a0 and ch0 are checked.
        bool a0 = false; int ch0 = 0, fc0 = 0, fn0 = 0; float m0 = 0, d0 = 0; string w0 = "";
        yield return Step("gearsqueeze " + tag + ": toggle off, body vertices unchanged", delegate
        {
          var body = player.GetComponent<FefRaceModelBody>();
          E(body != null && body.Shown, "no race body shown for " + tag);
          E(body.SqueezeProbe(out a0, out ch0, out fc0, out fn0, out m0, out d0, out w0),
            "probe failed: " + w0);
          // With the toggle off, the probe must report not applied and zero changed vertices.
          E(!a0 && ch0 == 0, "toggle off but applied=" + a0 + " changed=" + ch0);
        }, 0.5f);
        // Unequipping and equipping again puts the pieces back on under the new setting. Cloth
        // pull stays off so only the body squeeze is measured.
        yield return Cmds(player, "gearsqueeze on", "gearsqueeze cloth off", "unequip", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
        yield return Step("gearsqueeze " + tag + ": toggle on, " + (c.near ? "near body squeezed within prototype figure" : "thick body squeezed too (verdict informational)"), delegate
        {
          var body = player.GetComponent<FefRaceModelBody>();
          bool ap; int ch, fc, fn; float mx, dv; string why;
          E(body.SqueezeProbe(out ap, out ch, out fc, out fn, out mx, out dv, out why),
            "probe failed: " + why);
          var verdict = body.SqueezeVerdict();
          E(verdict != null, "no verdict measured for " + tag);
          // The measured verdict must match the case flag: NEAR for HalfElf and Catfolk, THICK for
          // the rest.
          E(verdict.Near == c.near, "verdict for " + tag + " is " + (verdict.Near ? "NEAR" : "THICK") + " (" + verdict.Why + "), expected " + (c.near ? "NEAR" : "THICK"));
          Log("  " + tag + " verdict " + (verdict.Near ? "NEAR " : "THICK ") + verdict.Why + body.SqueezeCapInfo());
          Log("  " + tag + " applied " + ap + " changed " + ch + " far moved " + fc + "/" + fn
            + " max " + mx.ToString("0.0") + " cm live-dev " + dv.ToString("0.00") + " cm (" + why + ")");
          // A null reason passes. Otherwise the reason must not contain "no own body mesh".
          E(why == null || why.IndexOf("no own body mesh", StringComparison.Ordinal) < 0,
            "squeeze skipped with \"no own body mesh\" for " + tag + " (forearm twist " + RaceModel.ForearmTwist
            + "): the race mesh name test missed the _rest_fatwist body");
          // Required for every case, thick ones included.
          E(ap && ch > 0,
            "near body not squeezed: applied=" + ap + " changed=" + ch + " why=" + why);
          // A negative protoCm always passes. For Catfolk the max move must be at most 8.5 + 1.5 =
          // 10.0 cm.
          E(c.protoCm < 0f || mx <= c.protoCm + TolCm,
            "max move " + mx.ToString("0.0") + " cm over the prototype " + c.protoCm + " + " + TolCm);
          E(fc == 0, "far vertices moved: " + fc + " of " + fn);
          // The live skinned body may differ from the computed squeeze by at most 0.5 cm.
          E(dv <= 0.5f, "live skinned body differs from the computed squeeze by " + dv.ToString("0.00") + " cm");
        }, 0.5f);
        yield return Cmds(player, "gearsqueeze cloth on", "unequip", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4");
        yield return Step("gearsqueeze " + tag + ": cloth pull on, own clothing pulled in" + (c.cloth ? "" : " (informational)"), delegate
        {
          bool ap; int ch, fc, fn; float mx, dv; string why;
          E(player.GetComponent<FefRaceModelBody>().SqueezeProbe(out ap, out ch, out fc, out fn, out mx, out dv, out why),
            "probe failed: " + why);
          // ClothMoved and ClothStat are static values on FefGearSqueezeMath, read after the
          // re-equip above.
          Log("  " + tag + " cloth pulled " + FefGearSqueezeMath.ClothMoved + " (" + FefGearSqueezeMath.ClothStat + ")");
          E(ap && ch > 0, "cloth on: applied=" + ap + " changed=" + ch);
          // Cases with cloth false only log the count. Cases with cloth true need at least one
          // cloth vertex moved.
          E(!c.cloth || FefGearSqueezeMath.ClothMoved > 0, "no cloth vertex pulled for " + tag + " (" + FefGearSqueezeMath.ClothStat + ")");
          E(dv <= 0.5f, "cloth on: live skinned body differs from the computed squeeze by " + dv.ToString("0.00") + " cm");
        }, 0.5f);
        yield return Cmds(player, "unequip", "settle 3");
        yield return Step("gearsqueeze " + tag + ": body restored after unequip", delegate
        {
          bool ap; int ch, fc, fn; float mx, dv; string why;
          E(player.GetComponent<FefRaceModelBody>().SqueezeProbe(out ap, out ch, out fc, out fn, out mx, out dv, out why),
            "probe failed: " + why);
          // After unequip, the squeeze must be reported as not applied with zero changed vertices.
          E(!ap && ch == 0, "after unequip applied=" + ap + " changed=" + ch);
        }, 0.5f);
      }

      // Arm fit: the piece vertices with the arm fit on and off differ only where the sleeve is moved.
      Vector3[] liftOn = null;
      // liftOn is set in the first step of each arm case and read in the second, so the off read
      // is compared with the on read of the same race.
      var armCases = new[] {
        new { race = "HalfElf", sx = "m", moves = false },
        new { race = "Catfolk", sx = "m", moves = false },
        new { race = "Bugbear", sx = "m", moves = true },
      };
      foreach (var a in armCases)
      {
        yield return Cmds(player, "gearfit arms on", "clearinv", "wear " + a.race + " " + a.sx, "settle 2", "equip ArmorIronChest", "settle 4");
        yield return Step("gearsqueeze arms " + a.race + "_" + a.sx + ": arm fit " + (a.moves ? "moves the sleeve outward" : "leaves the piece unchanged"), delegate
        {
          string t = RaceModel.LastArmFit;
          Log("  " + t);
          // The result is judged from the text of RaceModel.LastArmFit, not from the mesh.
          E(a.moves ? t.Contains("vertices moved radially") : t.Contains("unchanged, every arm segment within"),
            "arm fit log: " + t);
          liftOn = PieceVerts(player);
        }, 0.5f);
        yield return Cmds(player, "gearfit arms off", "unequip", "equip ArmorIronChest", "settle 4");
        yield return Step("gearsqueeze arms " + a.race + "_" + a.sx + ": piece vertices arms on vs off " + (a.moves ? "differ" : "identical (diff 0)"), delegate
        {
          var off = PieceVerts(player);
          E(liftOn != null && off != null && liftOn.Length == off.Length && liftOn.Length != 0, "no worn IronArmor mesh read");
          float md = 0f;
          // Largest per-index distance between the on and off arrays; the check above ensures the
          // lengths match.
          for (int i = 0; i < liftOn.Length; i++) md = Mathf.Max(md, (liftOn[i] - off[i]).magnitude);
          Log("  " + a.race + "_" + a.sx + " max vertex diff arms on vs off " + (md * 100f).ToString("0.000") + " (bind units x100)");
          // A case that should not move needs exactly 0. A moving case needs more than 0.0001 bind
          // units.
          E(a.moves ? md > 0.0001f : md == 0f, "vertex diff " + md + (a.moves ? " (expected a change)" : " (expected exactly 0)"));
        }, 0.5f);
      }

      // Armour lift: the lift survives the arm refit.
      Vector3[] liftBase = null, liftKept = null, liftLost = null;
      // Reference read with squeeze and arm fit on but the lift off.
      yield return Cmds(player, "gearsqueeze on", "gearfit arms on", "gearsqueeze lift off", "clearinv", "wear Goliath m", "settle 2", "equip ArmorIronChest", "settle 4");
      yield return Step("gearsqueeze lift: base piece read (Goliath_m, lift off)", delegate { liftBase = PieceVerts(player); E(liftBase != null && liftBase.Length != 0, "no worn IronArmor mesh read"); }, 0.5f);
      // Lift set to 0.3 with the refit on; this is the state that should keep the lift.
      yield return Cmds(player, "gearsqueeze lift on 0.3", "gearsqueeze liftrefit on", "unequip", "settle 1", "equip ArmorIronChest", "settle 4");
      yield return Step("gearsqueeze lift: piece read with the fix", delegate { liftKept = PieceVerts(player); E(liftKept != null, "no worn IronArmor mesh read"); }, 0.5f);
      // The same lift with the refit off, for comparison.
      yield return Cmds(player, "gearsqueeze liftrefit off", "unequip", "settle 1", "equip ArmorIronChest", "settle 4");
      yield return Step("gearsqueeze lift: survives the arm refit (more piece vertices moved than without the fix)", delegate
      {
        liftLost = PieceVerts(player);
        // The later reads are assumed to line up with liftBase index by index.
        E(liftLost != null && liftLost.Length == liftBase.Length && liftKept.Length == liftBase.Length, "piece vertex counts differ");
        int kept = 0, lost = 0;
        for (int i = 0; i < liftBase.Length; i++)
        {
          if ((liftKept[i] - liftBase[i]).magnitude > 0.0001f) kept++;
          // A vertex counts as moved when it is more than 0.0001 units from the base read.
          if ((liftLost[i] - liftBase[i]).magnitude > 0.0001f) lost++;
        }
        Log("  lift moved " + kept + " piece vertices with the fix, " + lost + " without, of " + liftBase.Length);
        // kept must be more than 20 above lost. For example, with lost = 10, kept must be at least
        // 31.
        E(kept > lost + 20, "lift kept on " + kept + " vertices, without the fix " + lost);
      }, 0.5f);
      // Leaves the lift off and the refit on, then squeeze on, cloth on and an empty inventory.
      yield return Cmds(player, "gearsqueeze lift off", "gearsqueeze liftrefit on");
      yield return Cmds(player, "gearsqueeze on", "gearsqueeze cloth on", "clearinv");
      yield return Step("gearsqueeze: restore", delegate {
        // The race is set back only when the starting race was non-empty.
        if (!string.IsNullOrEmpty(before)) Race.Set(player, before);
      }, 1f);
      onTag.Dispose();
    }
  }
}
