/*
 * A self-test coroutine checks how armour fits the player's body. It first measures vanilla armour
 * on the vanilla (Human) body. It then checks the fit-switch table resolver and its dev override,
 * and the pull hold/release bookkeeping on stub meshes. Last come the paint-hide triangle lists
 * and the push-out and girth passes. Each check runs inside a Step lambda, and any failed
 * condition throws through E. Dev console scripts run through FefDevLoop.Run between steps, and
 * their enumerators are pumped here. So later steps depend on the equipment, race and switch state
 * that earlier scripts leave behind, and the order of the steps cannot be shuffled. Captured
 * locals carry measurements from one step to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
  public static class FefSelfTest404
  {
    /// <summary>
    /// Turns a false condition into an exception carrying the message; the first failing check ends
    /// the lambda it sits in, so later checks in that step do not run.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    [FefScope("gearfit", "v404", new string[] { }, Doc = "gear fit on the vanilla body: every per-cell fit factor of vanilla armour is 1.00 +/- 0.02 (chest, legs; helmet and cape reported)")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
      // The handle is held across the whole run and disposed only after the final restore step.
      var shownArmour = FefArmourHideTest.Shown();
      var ve = player.GetComponent<VisEquipment>();
      // The race before the test is saved here and set back in the last step; a null or empty
      // value means no race is restored.
      string before = Race.Get(player);
      yield return Step("gearfit: vanilla body (no race)", () => { Race.Set(player, "Human"); }, 2f);
      var outp = new List<string>();
      // Clears the inventory, wears iron chest, legs, helmet and a cape, then settles; outp is
      // kept so a failing measurement can quote the first lines of this script's output.
      var run = FefDevLoop.Run(new List<string>{ "clearinv", "equip ArmorIronChest", "equip ArmorIronLegs", "equip HelmetIron", "equip CapeDeerHide", "settle 3" }, outp);
      while (run.MoveNext()) yield return run.Current;
      yield return Step("gearfit: vanilla armour on the vanilla body, every fit factor 1.00 +/- 0.02", () =>
      {
        // Adding the component when it is absent guarantees the probe below has an object to call.
        var fb = player.GetComponent<FefRaceModelBody>() ?? player.gameObject.AddComponent<FefRaceModelBody>();
        E(!fb.Shown, "a race body is shown; the probe needs the vanilla body");
        var fits = new List<KeyValuePair<string, Vector2>>();
        var lines = new List<string>();
        // Fills fits with one (low, high) factor range per measured cell key and lines with
        // readable detail; the return is the number of worn skinned pieces measured.
        int meshes = fb.GearFitVanillaProbe(fits, lines);
        foreach (var l in lines) Log("  " + l);
        // Chest and legs are the two pieces required; the helmet and cape are only reported
        // through the logged lines.
        E(meshes >= 2, "only " + meshes + " worn skinned pieces measured (chest and legs expected); dev output: " + string.Join(" | ", outp.Take(6)));
        // A range fails when its low end drops under 0.98 or its high end passes 1.02, e.g.
        // (0.985, 1.011) passes and (0.970, 1.000) fails on x.
        var bad = fits.Where(f => f.Value.x < 0.98f || f.Value.y > 1.02f).ToList();
        E(bad.Count == 0, "fit factor outside 1.00 +/- 0.02 on a vanilla body: " + string.Join("; ", bad.Select(f => f.Key + " " + f.Value.x.ToString("0.000") + ".." + f.Value.y.ToString("0.000"))));
      }, 0.5f);
      yield return Step("gearfit: fit table resolver returns the seeded rows, the default elsewhere, and a dev override wins and clears", () =>
      {
        // Clears any dev override first, so every check below sees the table rows and defaults and
        // not a forced value.
        RaceModel.FitDevClear();
        // Index 0 gives the male key and 1 the female key; the next check pins the shape, e.g.
        // Goliath with 0 gives "goliath_m".
        string gm = RaceModel.FitKeyOf("Goliath", 0), ff = RaceModel.FitKeyOf("Fairy", 1), oh = RaceModel.FitKeyOf("Orc", 0);
        string gf = RaceModel.FitKeyOf("Goliath", 1);
        E(gm == "goliath_m" && ff == "fairy_f", "key shape " + gm + " " + ff);
        E(RaceModel.FitFor(FitSw.RingFine, gm), "Goliath_m ringfine should be on");
        E(!RaceModel.FitFor(FitSw.RingFine, gf), "Goliath_f ringfine should stay at the default (off)");
        // HardPart is on by default, so Stonekin reading off in both sexes can only come from its
        // table rows, while Shellfolk_m and Orc_m show the default.
        E(!RaceModel.FitFor(FitSw.HardPart, RaceModel.FitKeyOf("Stonekin", 0)) && !RaceModel.FitFor(FitSw.HardPart, RaceModel.FitKeyOf("Stonekin", 1)), "Stonekin m and f hardpart should be off (table row)");
        E(RaceModel.FitFor(FitSw.HardPart, RaceModel.FitKeyOf("Shellfolk", 0)) && RaceModel.FitFor(FitSw.HardPart, oh), "Shellfolk_m and other bodies hardpart should stay on");
        E(!RaceModel.FitFor(FitSw.BodyNoWings, ff), "Fairy_f fairybody has no seeded row (switch has no read site)");
        E(!RaceModel.FitFor(FitSw.BodyNoWings, RaceModel.FitKeyOf("Fairy", 0)), "Fairy_m fairybody default off");
        // These switches default to off, so any true here means a row or override leaked onto a
        // body it should not reach.
        E(!RaceModel.FitFor(FitSw.RingFine, oh) && !RaceModel.FitFor(FitSw.BodyNoWings, oh) && !RaceModel.FitFor(FitSw.Anchor, gm) && !RaceModel.FitFor(FitSw.TailSkip, gm) && !RaceModel.FitFor(FitSw.SlimArm, gm) && !RaceModel.FitFor(FitSw.ArmSector, gm), "another race or an unseeded switch is not at its default");
        // SkirtScale and ReadableCarry default to on, the opposite of most switches above.
        E(RaceModel.FitFor(FitSw.SkirtScale, oh) && RaceModel.FitFor(FitSw.ReadableCarry, oh), "skirtscale / readablecarry default should stay on");
        E(RaceModel.FitFor(FitSw.CollarFit, RaceModel.FitKeyOf("Gnome", 0)) && RaceModel.FitFor(FitSw.CollarFit, RaceModel.FitKeyOf("SturdyHalfling", 0)) && RaceModel.FitFor(FitSw.CollarFit, RaceModel.FitKeyOf("Kobold", 0)), "Gnome_m / SturdyHalfling_m / Kobold_m collarfit should be on (table rows)");
        E(!RaceModel.FitFor(FitSw.CollarFit, oh) && !RaceModel.FitFor(FitSw.CollarFit, RaceModel.FitKeyOf("Bugbear", 0)), "collarfit should stay off for Orc and Bugbear_m (Gnome_f is on since the 11-22 collar rows)");
        E(RaceModel.FitFor(FitSw.SqueezeSmooth, RaceModel.FitKeyOf("HalfOrc", 0)) && RaceModel.FitFor(FitSw.SqueezeSmooth, RaceModel.FitKeyOf("Duergar", 0)), "HalfOrc_m and Duergar_m squeezesmooth rows should be on");
        E(!RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("HalfElf", 0)) && !RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("HalfOrc", 0)) && !RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("Bugbear", 1)) && !RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("Goliath", 1)), "PaintSmooth stays off for HalfElf_m, HalfOrc_m and the female Bugbear and Goliath");
        E(RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("Bugbear", 0)) && RaceModel.FitFor(FitSw.PaintSmooth, RaceModel.FitKeyOf("Goliath", 0)), "PaintSmooth rows for Bugbear_m and Goliath_m should be on (2026-11-23 ironmail4 photos)");
        {
          // race pull application on a stub mesh: apply moves only this mesh, a second owner adds nothing,
          // the first release keeps the pull, the last release restores the saved body exactly
          var meshA = new Mesh();
          // The second mesh gets the same rest vertices so the test can prove the pull is keyed by
          // the mesh object and not by its shape.
          var meshB = new Mesh();
          // Owners are bare objects; only their identity matters to the hold/release bookkeeping.
          var ownA = new object(); var ownB = new object();
          var rest = new Vector3[] { new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f) };
          meshA.vertices = rest;
          meshB.vertices = rest;
          // Per-vertex offsets: vertex 1 moves down 0.1 in y and vertex 2 back 0.2 in z, so after
          // the hold vertex 1 should read (1, -0.1, 0).
          var recA = new Vector3[] { Vector3.zero, new Vector3(0f, -0.1f, 0f), new Vector3(0f, 0f, -0.2f), Vector3.zero };
          Vector3[] pushed, added;
          // A hold by the first owner writes the offsets into the mesh and reports success.
          E(FefRaceModelBody.PullHold(meshA, recA, ownA, out pushed), "pull hold failed");
          E(Mathf.Abs(meshA.vertices[1].y + 0.1f) < 1e-6f && meshA.vertices[0] == rest[0], "pull not written to the mesh");
          E(meshB.vertices[1] == rest[1], "a second mesh of the same shape was changed by the pull");
          // A second owner holding the same offsets finds them already applied, so its added
          // offsets must be zero.
          FefRaceModelBody.PullHold(meshA, recA, ownB, out added);
          E(added[1] == Vector3.zero, "second owner with the same pull must add nothing");
          // Releasing a non-last owner returns false and leaves the pulled vertices in place.
          E(!FefRaceModelBody.PullRelease(meshA, ownA, out pushed) && Mathf.Abs(meshA.vertices[1].y + 0.1f) < 1e-6f, "first owner dropping must keep the pull for the second");
          // Releasing the last owner returns true and writes the saved rest positions back.
          E(FefRaceModelBody.PullRelease(meshA, ownB, out pushed), "last owner must restore");
          var after = meshA.vertices;
          // A squared distance under 1e-12 means each vertex is back within 1e-6 of its rest
          // position.
          for (int i = 0; i < rest.Length; i++) E((after[i] - rest[i]).sqrMagnitude < 1e-12f, "body not restored exactly after the last pull owner dropped (vertex " + i + ")");
          // Both dictionaries keyed by the mesh must drop it, or the next hold on a reused mesh
          // would find stale owners.
          E(!RaceModel.PullApplied.ContainsKey(meshA) && !RaceModel.PullOwners.ContainsKey(meshA), "pull bookkeeping left behind");
          // Both stub meshes are destroyed so the test leaves no mesh objects behind.
          UnityEngine.Object.Destroy(meshA);
          UnityEngine.Object.Destroy(meshB);
        }
        E(!RaceModel.FitFor(FitSw.SqueezeSmooth, RaceModel.FitKeyOf("HalfElf", 0)) && !RaceModel.FitFor(FitSw.SqueezeSmooth, RaceModel.FitKeyOf("HalfOrc", 1)) && !RaceModel.FitFor(FitSw.SqueezeSmooth, oh), "control HalfElf_m, HalfOrc_f and Orc_m squeezesmooth stay off");
        E(RaceModel.FitFor(FitSw.SqueezeSmooth, RaceModel.FitKeyOf("Bugbear", 0)) && RaceModel.FitFor(FitSw.SqueezeSmooth, gm) && RaceModel.FitFor(FitSw.RingFine, gm), "Bugbear_m and Goliath_m squeezesmooth rows should be on (Goliath_m keeps ringfine)");
        // An override of false beats the Goliath_m row; an override of true forces the switch on
        // for every body, Orc_m included.
        RaceModel.GfRingFine = false;
        E(!RaceModel.FitFor(FitSw.RingFine, gm), "dev override off should win over the Goliath_m row");
        RaceModel.GfRingFine = true;
        E(RaceModel.FitFor(FitSw.RingFine, oh), "dev override on should force every body");
        // The override is cleared again so the later steps, which read the same resolver, see the
        // table.
        RaceModel.FitDevClear();
        E(RaceModel.FitFor(FitSw.RingFine, gm) && !RaceModel.FitFor(FitSw.RingFine, oh), "clearing the override should bring the table back");
      }, 0.1f);
      yield return Step("gearfit: skirtmask rows are on for Dwarf m/f and Halfling f, off for HalfElf_m and Halfling_m", () =>
      {
        // Cleared again so this step does not depend on how the previous step ended.
        RaceModel.FitDevClear();
        E(RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Dwarf", 0)) && RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Dwarf", 1)) && RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Halfling", 1)), "Dwarf_m, Dwarf_f and Halfling_f skirtmask rows should be on");
        // Orc is split by sex: the male row is on and the female key falls back to the default.
        E(RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Orc", 0)) && !RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Orc", 1)), "Orc_m skirtmask row should be on, Orc_f off");
        E(!RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("HalfElf", 0)) && !RaceModel.FitFor(FitSw.SkirtMask, RaceModel.FitKeyOf("Halfling", 0)), "HalfElf_m and Halfling_m skirtmask should be off");
      }, 0.1f);
      // worn Goliath_m: RingFine resolves through the table, the panel readout reports the row
      var outT3 = new List<string>();
      // Wears the Goliath male body with chest and legs, then asks for the table readout, which is
      // collected into outT3.
      var runT3 = FefDevLoop.Run(new List<string>{ "clearinv", "wear Goliath m", "settle 2", "equip ArmorIronChest", "equip ArmorIronLegs", "settle 4", "gearfit table" }, outT3);
      while (runT3.MoveNext()) yield return runT3.Current;
      yield return Step("gearfit: worn Goliath m body resolves RingFine from its table row (gearfit table)", () =>
      {
        // The readout lines are joined so a single substring search can find the key and the
        // "table row" source.
        string blob = string.Join("\n", outT3);
        Log("  " + blob.Replace("\n", " | "));
        E(blob.Contains("goliath_m") && blob.Contains("RingFine = on (table row)"), "gearfit table for the worn Goliath m: " + blob);
      }, 0.1f);
      {
        // paint hide: the body triangle list while the chest is worn, hide on vs hide off; the
        // hidden triangle list must be exactly the bare list again after the garment is taken off
        int hashA = 0, nA = 0;
        int nOffW = 0, nOnW = 0, hashOffR = 0, nOffR = 0;
        // Reads the race body's current shared mesh triangles; a missing component, renderer or
        // mesh yields an empty array, so the count checks fail instead of throwing.
        Func<int[]> triNow = () =>
        {
          var fb2 = player.GetComponent<FefRaceModelBody>();
          var smr = fb2 != null ? fb2.RaceBodyRenderer() : null;
          if (smr == null || smr.sharedMesh == null) return new int[0];
          return smr.sharedMesh.triangles;
        };
        // Order-sensitive hash with default unchecked int overflow: for [1, 2] it gives 17*31+1 =
        // 528, then 528*31+2 = 16370.
        Func<int[], int> tHash = t => { int h = 17; for (int i = 0; i < t.Length; i++) h = h * 31 + t[i]; return h; };
        var outH1 = new List<string>();
        // Starts the paint-hide checks from a bare Goliath male body with nothing equipped.
        var runH1 = FefDevLoop.Run(new List<string>{ "unequip", "clearinv", "wear Goliath m", "settle 3" }, outH1);
        while (runH1.MoveNext()) yield return runH1.Current;
        yield return Step("gearfit: paint hide, body triangle list before the chest is worn", () =>
        {
          var t = triNow();
          nA = t.Length; hashA = tHash(t);
          // A body of more than 3000 triangles shows the race mesh is really the one being read.
          E(nA > 3000, "Goliath m body triangles " + nA);
        }, 0.1f);
        var outH2 = new List<string>();
        // Turns tracing on, sets the paint envelope to 8 and the hide flag off, then wears the
        // chest.
        var runH2 = FefDevLoop.Run(new List<string>{ "fittrace on", "fittrace paintflag envelope 8", "fittrace paintflag hide off", "equip ArmorIronChest", "settle 4" }, outH2);
        while (runH2.MoveNext()) yield return runH2.Current;
        yield return Step("gearfit: paint hide off, triangle list while the chest is worn", () =>
        {
          var t = triNow();
          nOffW = t.Length;
          Log("  worn, hide off: " + nOffW + " of " + nA);
        }, 0.1f);
        var outH3 = new List<string>();
        // Takes the chest off with the hide still off, giving the reference list for the restore
        // check.
        var runH3 = FefDevLoop.Run(new List<string>{ "unequip", "settle 3" }, outH3);
        while (runH3.MoveNext()) yield return runH3.Current;
        yield return Step("gearfit: paint hide off, triangle list after unequip", () =>
        {
          var t = triNow();
          nOffR = t.Length; hashOffR = tHash(t);
          Log("  unequipped, hide off: " + nOffR);
        }, 0.1f);
        var outH4 = new List<string>();
        // The same chest is worn again, this time with the hide flag on.
        var runH4 = FefDevLoop.Run(new List<string>{ "fittrace paintflag hide on", "equip ArmorIronChest", "settle 4" }, outH4);
        while (runH4.MoveNext()) yield return runH4.Current;
        yield return Step("gearfit: paint hide on hides the body triangles under the paint while the chest is worn (PaintSmooth on)", () =>
        {
          var t = triNow();
          nOnW = t.Length;
          Log("  worn, hide on: " + nOnW + " (off " + nOffW + "); " + RaceModel.LastPaintHide);
          // The hide must report something and remove more than 300 triangles, e.g. 9000 with hide
          // off must drop below 8700.
          E(RaceModel.LastPaintHide.Length > 0 && nOnW < nOffW - 300, "no body triangle was hidden by the paint hide: " + nOffW + " -> " + nOnW + " (" + RaceModel.LastPaintHide + ")");
        }, 0.1f);
        var outH5 = new List<string>();
        // The envelope is set back to 0 after unequip so later steps run without it.
        var runH5 = FefDevLoop.Run(new List<string>{ "unequip", "settle 3", "fittrace paintflag envelope 0" }, outH5);
        while (runH5.MoveNext()) yield return runH5.Current;
        yield return Step("gearfit: paint hide, the body triangle list after unequip is exactly the one without the hide (restore exact)", () =>
        {
          var t = triNow();
          // After unequip the list must match both the bare body before any wear and the list
          // after the hide-off unequip, in count and in order-sensitive hash.
          E(t.Length == nA && tHash(t) == hashA, "triangle list after unequip " + t.Length + " is not the bare body's before the chest was worn " + nA);
          E(t.Length == nOffR && tHash(t) == hashOffR, "triangle list after unequip " + t.Length + " (hash " + tHash(t) + ") differs from the hide-off run " + nOffR + " (hash " + hashOffR + ")");
        }, 0.1f);
      }
      yield return Step("gearfit: push-out rows off for every body (dev switch only), default off", () =>
      {
        E(!RaceModel.FitFor(FitSw.PushOut, RaceModel.FitKeyOf("Bugbear", 0)) && !RaceModel.FitFor(FitSw.PushOut, RaceModel.FitKeyOf("Goliath", 0)), "PushOut rows for Bugbear_m and Goliath_m are off since ironmail7 (dev switch only)");
        // A null key asks for the default, which must also be off.
        E(!RaceModel.FitFor(FitSw.PushOut, RaceModel.FitKeyOf("HalfElf", 0)) && !RaceModel.FitFor(FitSw.PushOut, RaceModel.FitKeyOf("Goliath", 1)) && !RaceModel.FitFor(FitSw.PushOut, RaceModel.FitKeyOf("HalfOrc", 0)) && !RaceModel.FitFor(FitSw.PushOut, null), "PushOut must stay off for HalfElf_m, Goliath_f, HalfOrc_m and the default");
      }, 0.1f);
      yield return Step("gearfit: push-out is rigid per piece (each moved island keeps its shape: pairwise distances scale by one factor; ring clears the body)", () =>
      {
        // The self-check returns a message that starts with "ok" on success and is logged either
        // way.
        string m = FefGearSqueezeMath.PushRigidSelfCheck();
        Log("  " + m);
        E(m.StartsWith("ok"), m);
      }, 0.1f);
      // Packs the lift probe into "meshes/moved/worst" with invariant formatting, or "nobody" when
      // there is no body component.
      Func<string> liftNow = () =>
      {
        var fb = player.GetComponent<FefRaceModelBody>();
        if (fb == null) return "nobody";
        int g, l; float worst; fb.LiftProbe(out g, out l, out worst);
        return g + "/" + l + "/" + worst.ToString("0.0", CultureInfo.InvariantCulture);
      };
      // Index 0 gives the meshes count, 1 the moved count and 2 the worst value truncated to int;
      // any string that does not split into three parts, such as "nobody", gives -1, e.g.
      // "2/340/3.7" gives 340 for 1 and 3 for 2.
      Func<int, int> liftPart = k => { var parts = liftNow().Split('/'); return parts.Length == 3 ? (k == 2 ? (int)float.Parse(parts[2], CultureInfo.InvariantCulture) : int.Parse(parts[k])) : -1; };
      var outP = new List<string>();
      // The push-out flag is turned on and ring fit off before a fresh Goliath male body wears the
      // chest.
      var runP = FefDevLoop.Run(new List<string>{ "fittrace paintflag pushout on", "gearfit ringfit off", "unequip", "clearinv", "wear Goliath m", "settle 3", "equip ArmorIronChest", "settle 5" }, outP);
      while (runP.MoveNext()) yield return runP.Current;
      yield return Step("gearfit: push-out on (Goliath_m row) moves worn chest vertices out of the body", () =>
      {
        Log("  lift meshes/moved/maxcm " + liftNow());
        // At least one lifted mesh and more than 100 moved vertices count as the push-out acting.
        E(liftPart(0) > 0 && liftPart(1) > 100, "no push-out on Goliath m: " + liftNow());
      }, 0.1f);
      var outP2 = new List<string>();
      var runP2 = FefDevLoop.Run(new List<string>{ "unequip", "settle 3" }, outP2);
      while (runP2.MoveNext()) yield return runP2.Current;
      yield return Step("gearfit: push-out restored after unequip (no lifted piece kept)", () =>
      {
        // After unequip no mesh may stay lifted and no vertex moved.
        E(liftPart(0) == 0 && liftPart(1) == 0, "lift state after unequip " + liftNow());
      }, 0.1f);
      var outP3 = new List<string>();
      // Push-out, girth and ring fit are all turned off and the chest is worn again; no vertex may
      // move.
      var runP3 = FefDevLoop.Run(new List<string>{ "fittrace paintflag pushout off", "fittrace paintflag girth off", "gearfit ringfit off", "equip ArmorIronChest", "settle 5" }, outP3);
      while (runP3.MoveNext()) yield return runP3.Current;
      yield return Step("gearfit: push-out dev switch off leaves the garment alone", () =>
      {
        E(liftPart(1) == 0, "garment moved with push-out off: " + liftNow());
      }, 0.1f);
      var outP4 = new List<string>();
      // The push-out flag is cleared and the body switched to HalfElf male with the chest worn.
      var runP4 = FefDevLoop.Run(new List<string>{ "unequip", "settle 2", "fittrace paintflag pushout clear", "gearfit ringfit off", "clearinv", "wear HalfElf m", "settle 3", "equip ArmorIronChest", "settle 5" }, outP4);
      while (runP4.MoveNext()) yield return runP4.Current;
      yield return Step("gearfit: push-out leaves HalfElf_m untouched", () =>
      {
        E(liftPart(1) == 0, "HalfElf m garment moved by push-out: " + liftNow());
      }, 0.1f);
      yield return Step("gearfit: girth is off by default and for every body but a Bugbear_m / Goliath_m row (rows turned off by ironmail8: photos i18 worse than off)", () =>
      {
        // A null key again checks the default.
        E(!RaceModel.FitFor(FitSw.Girth, RaceModel.FitKeyOf("HalfElf", 0)) && !RaceModel.FitFor(FitSw.Girth, RaceModel.FitKeyOf("Goliath", 1)) && !RaceModel.FitFor(FitSw.Girth, RaceModel.FitKeyOf("HalfOrc", 0)) && !RaceModel.FitFor(FitSw.Girth, null), "Girth must stay off for HalfElf_m, Goliath_f, HalfOrc_m and the default");
      }, 0.1f);
      yield return Step("gearfit: girth scale is radial only (a vertex keeps its height along the bone, radius scales by the blended ratio)", () =>
      {
        string m = FefGearSqueezeMath.GirthSelfCheck();
        Log("  girth " + m);
        // These self-checks must return exactly "ok", unlike the push-out check, which only needs
        // the prefix.
        E(m == "ok", m);
      }, 0.1f);
      yield return Step("gearfit: girth radial arm rule (ratio 2: a mid-arm vertex 10 cm off the axis moves 10 cm outward and not along the bone, a chest-side vertex keeps its trunk offset, equal radii change nothing, the clavicle blend ramps with station)", () =>
      {
        string m = FefGearSqueezeMath.GirthRadialSelfCheck();
        Log("  girth radial " + m);
        E(m == "ok", m);
      }, 0.1f);
      yield return Step("gearfit: girth arm centreline rule (a vertex 5 cm off the vanilla axis lands 10 cm off the race axis at the same station, ends extend, smoothing lowers the largest edge difference)", () =>
      {
        string m = FefGearSqueezeMath.ChainSelfCheck();
        Log("  girth chain " + m);
        E(m == "ok", m);
      }, 0.1f);
      yield return Step("gearfit: girth ring measure (race ring 2x the vanilla radius and off the axis: an armour vertex lands on the race ring about the race centre, no axial shift)", () =>
      {
        string m = FefGearSqueezeMath.GirthRingSelfCheck();
        Log("  girth ring " + m);
        E(m == "ok", m);
      }, 0.1f);
      yield return Step("gearfit: girth leaves HalfElf_m untouched", () =>
      {
        // No dev script runs between this step and the HalfElf male wear, so it reads the lift
        // state of that same worn chest.
        E(liftPart(1) == 0, "HalfElf m garment moved by girth: " + liftNow());
      }, 0.1f);
      var outG = new List<string>();
      // Back on a Goliath male body, the girth squeeze is selected and the girth flag turned on
      // before the chest is worn.
      var runG = FefDevLoop.Run(new List<string>{ "unequip", "clearinv", "wear Goliath m", "settle 3", "gearsqueeze girth", "fittrace paintflag girth on", "equip ArmorIronChest", "settle 5" }, outG);
      while (runG.MoveNext()) yield return runG.Current;
      yield return Step("gearfit: girth (dev switch on, Goliath_m) moves the worn chest vertices radially", () =>
      {
        Log("  lift meshes/moved/maxcm " + liftNow());
        E(liftPart(0) > 0 && liftPart(1) > 100, "no girth scale on Goliath m: " + liftNow());
      }, 0.1f);
      var outG2 = new List<string>();
      // The girth flag is cleared after unequip so it does not outlive this test.
      var runG2 = FefDevLoop.Run(new List<string>{ "unequip", "settle 3", "fittrace paintflag girth clear" }, outG2);
      while (runG2.MoveNext()) yield return runG2.Current;
      yield return Step("gearfit: girth restored after unequip", () =>
      {
        E(liftPart(0) == 0 && liftPart(1) == 0, "lift state after unequip " + liftNow());
      }, 0.1f);
      var outR = new List<string>();
      // The inventory is emptied before the race is set back.
      var runR = FefDevLoop.Run(new List<string>{ "unequip", "clearinv" }, outR);
      while (runR.MoveNext()) yield return runR.Current;
      yield return Step("gearfit: restore", () =>
      {
        if (!string.IsNullOrEmpty(before)) Race.Set(player, before);
      }, 1f);
      // Disposed only after the restore step has run.
      shownArmour.Dispose();
    }
  }
}
