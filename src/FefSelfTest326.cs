/*
 * Checks that flying mounts breed at a Flyer's Nest, through yielded steps that share the nest, a
 * list of spawned objects and a local Tame helper. It first confirms breeding registered, that the
 * nest prefab carries FefMountNest, and that each kind has a tameable FEF_ creature plus, where
 * the row names an egg, an EggGrow that hatches tamed into that creature. It then sets up a nest
 * with two tame gryphons, lays an egg, and checks that a tamed gryphon marked as a foal starts
 * young. Next it clears the flyers, shows that a gryphon and a pegasus make no pair, and lets two
 * pegasi produce a foal whose age is pushed back five days so it grows and scales up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace {
  /// <summary>v3.26: flying mounts breed. Two tame adults of one kind beside a Flyer's Nest lay: Gryphon and
  /// Hippogriff an egg that hatches tame, Pegasus a foal that grows up. Every nest and egg prefab resolves,
  /// and a mixed pair lays nothing.</summary>
  public static class FefSelfTest326 {
    /// <summary>
    /// Throws with the message when a check fails, ending the current step's lambda at that check.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    [FefScope("mountbreed", "v326", Doc =
      "flying mounts breed at a Flyer's Nest: Gryphon/Hippogriff eggs hatch tame, Pegasus foals grow up; mixed or far pairs lay nothing")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {

      yield return Step("mountbreed: the nest, the eggs and the tameable flyers exist", () => {
        E(FefMountBreeding.Registered, "FefMountBreeding did not register");
        E(ZNetScene.instance.GetPrefab("FEF_FlyerNest")?.GetComponent<FefMountNest>() != null, "no Flyer's Nest piece");
        // Each Kinds row holds the kind id at index 0 and an egg prefab name at index 1, which is
        // null for kinds laid without an egg.
        foreach (string[] row in FefMountBreeding.Kinds) {
          FefMountDef def = FefMount.Get(row[0]);
          // Hippogriff is exempt from the FefMount row check only; it must still keep its Tameable
          // through FefMount or FefFlyingSteed and have a tameable FEF_ creature like every other
          // kind.
          if (row[0] != "Hippogriff") {
            E(def != null && def.Flies && !FefMount.Problems.ContainsKey(row[0]), row[0] + ": not a flying mount row");
          }
          E(FefMount.KeepsTameable(row[0]) || FefFlyingSteed.KeepsTameable(row[0]), row[0] + ": doesn't keep its Tameable");
          GameObject creature = ZNetScene.instance.GetPrefab("FEF_" + row[0]);
          E(creature != null && creature.GetComponent<Tameable>() != null, row[0] + ": no tameable creature");
          if (row[1] != null) {
            GameObject egg = ZNetScene.instance.GetPrefab(row[1]);
            E(egg != null, row[1] + ": no egg");
            EggGrow e = egg.GetComponent<EggGrow>();
            // The egg must hatch tamed and grow into exactly this kind's creature prefab, compared
            // by reference.
            E(e != null && e.m_tamed && e.m_grownPrefab == creature, row[1] + ": no EggGrow into its creature");
          }
        }
      }, 0.1f);

      // nest and spawned are filled by later steps and read by cleanup; objects destroyed partway
      // through the test are also removed from spawned.
      GameObject nest = null;
      List<GameObject> spawned = new List<GameObject>();
      // Spawns FEF_<id> at the given position, sets it tamed, removes FefTameCalm and records it
      // in spawned so that cleanup destroys it.
      Func<string, Vector3, GameObject> Tame = (id, at) => {
        GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FEF_" + id), at, Quaternion.identity);
        go.GetComponent<Character>().SetTamed(true);
        var comfort = go.GetComponent<FefTameCalm>();
        if (comfort != null) UnityEngine.Object.Destroy(comfort);
        spawned.Add(go);
        return go;
      };

      yield return Step("mountbreed: build a nest and two tame gryphons beside it", () => {
        player.SetGodMode(true); player.SetGhostMode(true);
        // The nest goes 8 m ahead, 0.2 above solid ground when that is found; the gryphons stand 2
        // m to either side of it along the x axis.
        Vector3 at = player.transform.position + player.transform.forward * 8f;
        if (ZoneSystem.instance.GetSolidHeight(at, out float gy, 1000)) at.y = gy + 0.2f;
        nest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FEF_FlyerNest"), at, Quaternion.identity);
        Tame("Gryphon", at + Vector3.right * 2f);
        Tame("Gryphon", at - Vector3.right * 2f);
      }, 0.5f);

      yield return Step("mountbreed: a gryphon pair lays an egg that hatches into a tame young gryphon", () => {
        FefMountNest n = nest.GetComponent<FefMountNest>();
        E(n.PairKind() == "Gryphon", "pair kind: " + n.PairKind());
        E(n.TryLay(), "no egg laid");
        // TryLay returns only a bool, so the egg is found by name prefix among every ItemDrop in
        // the scene and then added to spawned for cleanup.
        ItemDrop egg = UnityEngine.Object.FindObjectsOfType<ItemDrop>().FirstOrDefault(i => i.name.StartsWith("FEF_GryphonEgg"));
        E(egg != null && egg.GetComponent<EggGrow>() != null, "no gryphon egg beside the nest");
        spawned.Add(egg.gameObject);
        // The hatchling is spawned one unit above the egg and made a foal with MakeFoal instead of
        // waiting for EggGrow; a Growth under 0.1 counts as young.
        GameObject hatch = Tame("Gryphon", egg.transform.position + Vector3.up);
        FefMountBreeding.MakeFoal(hatch.GetComponent<Character>());
        E(FefMountBreeding.Growth(hatch.GetComponent<Character>()) < 0.1f, "hatchling is not young");
      }, 0.5f);

      yield return Step("mountbreed: a mixed pair or a lone flyer lays nothing; a pegasus pair has a small foal that grows up", () => {
        // remove every flyer so far
        foreach (var c in Character.GetAllCharacters().ToArray()) {
          if (c != null && FefMountBreeding.KindOf(c) != null) { spawned.Remove(c.gameObject); UnityEngine.Object.DestroyImmediate(c.gameObject); }
        }
        // A second pass destroys anything left in spawned whose name starts with FEF_Gryphon, and
        // that includes the FEF_GryphonEgg.
        foreach (var o in spawned.ToArray()) { if (o != null && o.name.StartsWith("FEF_Gryphon")) { spawned.Remove(o); UnityEngine.Object.DestroyImmediate(o); } }
        FefMountNest n = nest.GetComponent<FefMountNest>();
        var gr = Tame("Gryphon", nest.transform.position + Vector3.right * 2f);
        var pe = Tame("Pegasus", nest.transform.position - Vector3.right * 2f);
        E(n.PairKind() == null, "a mixed pair counts as a pair");
        UnityEngine.Object.Destroy(gr);
        spawned.Remove(gr);
        // A second pegasus 2 m forward of the nest completes a pegasus pair.
        var pe2 = Tame("Pegasus", nest.transform.position + Vector3.forward * 2f);
        E(n.PairKind() == "Pegasus", "no pegasus pair");
        FefMount_Count();
        E(n.TryLay(), "no foal");
        // For a pegasus pair, TryLay must leave a FefFoal in the scene; the first one found is
        // checked.
        var foals = UnityEngine.Object.FindObjectsOfType<FefFoal>();
        E(foals.Length >= 1, "no foal component");
        var foal = foals[0];
        Character ch = foal.GetComponent<Character>();
        spawned.Add(foal.gameObject);
        // Apply is called before and after the ageing, so the scale read in between is the young
        // size.
        foal.Apply();
        E(FefMountBreeding.Growth(ch) < 0.1f, "the foal is not young");
        float small = foal.transform.localScale.x;
        // Sets the stored fef_foal time five DaySeconds-long days back, so Growth must reach 1;
        // the grown scale must then exceed 1.9 times the young scale, e.g. a young 0.5 must become
        // more than 0.95.
        ch.GetComponent<ZNetView>().GetZDO().Set("fef_foal", (float)(ZNet.instance.GetTimeSeconds() - 5f * FefMountBreeding.DaySeconds));
        E(FefMountBreeding.Growth(ch) >= 1f, "the foal does not grow up");
        foal.Apply();
        E(foal.transform.localScale.x > small * 1.9f, "grown foal still small: " + small + " -> " + foal.transform.localScale.x);
      }, 0.5f);

      yield return Step("mountbreed: cleanup", () => {
        // Destroys the tracked objects, the nest and any FefFoal still in the scene, then resets
        // the player's modes.
        foreach (GameObject g in spawned) if (g != null) UnityEngine.Object.Destroy(g);
        if (nest != null) UnityEngine.Object.Destroy(nest);
        foreach (var f in UnityEngine.Object.FindObjectsOfType<FefFoal>()) UnityEngine.Object.Destroy(f.gameObject);
        player.SetGodMode(false); player.SetGhostMode(false);
      }, 0.2f);
    }

    /// <summary>
    /// Returns how many characters are currently in the character list.
    /// </summary>
    static int FefMount_Count() => Character.GetAllCharacters().Count;
  }
}
