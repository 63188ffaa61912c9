/*
 * A self-test that renders the bestiary portraits, checks each one and saves PNGs of it. It then
 * drops them from memory and requests them again to confirm they load from the disk cache. Finally
 * it marks some creatures in the player's custom data, opens the Adventurer's Log on the Bestiary
 * tab, takes screenshots, and restores the data. Each phase is a Step with a label, an action and
 * a delay. The setup action fills ids and started, which the later steps read, so setup must run
 * first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BepInEx;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest189 {
  /// <summary>
  /// Throws with the given message when the check is false, which fails the current step.
  /// </summary>
  private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
  private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "portraits");

  /// <summary>Renders the bestiary portraits, checks each one, then (on screen) opens the Adventurer's Log on the
  /// Bestiary tab, with a creature selected.</summary>
  public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
    foreach (object b in Steps(player, Step, Log)) yield return b;
  }

  private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log) {
    Directory.CreateDirectory(Dir);
    List<string> ids = null;
    float started = 0f;

    yield return Step("v189 setup", delegate {
      E(FefBestiary.Enabled != null && FefBestiary.Enabled.Value, "the bestiary is off in the config");
      ids = FefPortraits.Shown().Select(d => d.Id).ToList();
      E(ids.Count > 0, "no bestiary creature is registered");
      FefPortraits.Clear(true);
      FefPortraits.UseDisk = true;
      FefPortraits.Rendered = 0;
      FefPortraits.FromDisk = 0;
      foreach (string id in ids) FefPortraits.Request(id, false);
      started = Time.realtimeSinceStartup;
      Log("  " + ids.Count + " creatures queued; cache " + FefPortraits.CacheDir);
    }, 0.5f);

    // Waits up to 240 one-second steps, the "4 minutes" named in the message below.
    for (int w = 0; w < 240 && FefPortraits.Busy; w++)
      yield return Step("v189 rendering (" + (ids.Count - FefPortraits.QueueLength) + "/" + ids.Count + ")", delegate { }, 1f);

    yield return Step("v189 every portrait rendered and not blank", delegate {
      E(!FefPortraits.Busy, "still " + FefPortraits.QueueLength + " portraits queued after 4 minutes");
      Log("  " + FefPortraits.Rendered + " rendered in "
          + (Time.realtimeSinceStartup - started).ToString("0.0") + " s");
      List<string> bad = new List<string>();
      foreach (string id in ids) {
        FefPortraits.Notes.TryGetValue(id, out string note);
        Color32[] px = FefPortraits.Cutout(id);
        // A missing cutout is recorded with its note and skips the stats and saving.
        if (px == null) { bad.Add(id + " (" + (note ?? "no portrait") + ")"); continue; }
        FefPortraits.Stats(id, out float coverage, out float variance);
        Log("  " + id + ": " + note + "; coverage " + (coverage * 100f).ToString("0") + "%, variance "
            + variance.ToString("0.0000"));
        // A save failure is only logged and does not fail the step.
        try {
          File.WriteAllBytes(Path.Combine(Dir, id + ".png"), FefPortraits.PngOf(px));
          File.WriteAllBytes(Path.Combine(Dir, id + "_card.png"), FefPortraits.CardPng(id, false));
          File.WriteAllBytes(Path.Combine(Dir, id + "_unknown.png"), FefPortraits.CardPng(id, true));
        } catch (Exception ex) { Log("  (" + id + " not saved: " + ex.Message + ")"); }
        // Only the first failing test is reported for each creature; for example, coverage 0.95
        // gives "fills 95%".
        if (coverage < 0.03f) bad.Add(id + " (only " + (coverage * 100f).ToString("0.0") + "% of the picture)");
        else if (coverage > 0.92f) bad.Add(id + " (fills " + (coverage * 100f).ToString("0") + "% - framed too close?)");
        else if (variance < 0.0004f) bad.Add(id + " (flat: variance " + variance.ToString("0.00000") + ")");
      }
      E(bad.Count == 0, bad.Count + " bad portrait(s): " + string.Join("; ", bad.ToArray()));
    }, 0.2f);

    yield return Step("v189 portraits come back from the disk cache", delegate {
      // FromDisk is zeroed so the check below counts only this reload.
      FefPortraits.Clear(false);
      FefPortraits.FromDisk = 0;
      foreach (string id in ids) FefPortraits.Request(id, false);
    }, 0.5f);
    // Waits up to 60 half-second steps.
    for (int w = 0; w < 60 && FefPortraits.Busy; w++)
      yield return Step("v189 loading from disk", delegate { }, 0.5f);
    yield return Step("v189 all loaded from disk", delegate {
      Log("  " + FefPortraits.FromDisk + "/" + ids.Count + " from the disk cache, " + FefPortraits.Rendered + " rendered");
      // Every creature must have been counted as coming from the disk cache.
      E(FefPortraits.FromDisk == ids.Count, "only " + FefPortraits.FromDisk + " of " + ids.Count + " came from the disk cache");
    }, 0.2f);

    string saved = null;
    bool had = false;
    yield return Step("v189 open the Bestiary tab", delegate {
      // Keeps the old value and whether the key existed, so restore can put it back or remove it.
      had = player.m_customData.TryGetValue("fef_bestiary", out saved);
      // Takes the creatures at indexes 0, 3, 6 and so on; with 7 ids, those at 0, 3 and 6.
      List<string> mine = ids.Where((x, i) => i % 3 == 0).ToList();
      // Merges with the existing comma list, dropping empty pieces; the set keeps out duplicates.
      var set = new HashSet<string>((saved ?? "").Split(',').Where(s => s.Length > 0));
      foreach (string id in mine) set.Add(id);
      player.m_customData["fef_bestiary"] = string.Join(",", set);
      FefPortraits.Select(mine.FirstOrDefault());
      FairyAdventurersLog.Open(FairyAdventurersLog.Tab.Bestiary);
    }, 1.5f);
    yield return Step("v189 Bestiary tab photo", delegate {
      E(FairyAdventurersLog.IsOpen, "the Adventurer's Log didn't open");
      ScreenCapture.CaptureScreenshot(Path.Combine(Dir, "bestiary_tab.png"));
    }, 0.8f);
    yield return Step("v189 Bestiary tab: an unslain creature selected", delegate {
      // Selects null if every creature is already known.
      FefPortraits.Select(ids.FirstOrDefault(x => !FefBestiary.Known(player, x)));
    }, 0.8f);
    yield return Step("v189 Bestiary tab photo 2", delegate {
      ScreenCapture.CaptureScreenshot(Path.Combine(Dir, "bestiary_tab_unknown.png"));
    }, 0.8f);
    yield return Step("v189 restore", delegate {
      FairyAdventurersLog.Close();
      FefPortraits.Select(null);
      // Puts back the saved value, or removes the key if it did not exist before the test.
      if (had) player.m_customData["fef_bestiary"] = saved; else player.m_customData.Remove("fef_bestiary");
      Log("  photos in " + Dir);
    }, 0.3f);
  }
}
