/*
 * Checks the Saber-Toothed Tiger and Mammoth mount rows as a sequence of yielded steps that share
 * the player. Each row must resolve to a tameable creature whose saddle item and black forge
 * recipe match the row. The tiger's pace ratios must favour speed over stamina and the mammoth's
 * the reverse, and among non-companion rows a stash must exist exactly where ExtraStash is set. It
 * then spawns a mammoth, tames and saddles it, and stores 17 Wood in its stash to see the stack
 * written to the creature's ZDO and read back. The mammoth is carried between steps in tame2, so
 * the spawn, stash and cleanup steps depend on running in that order.
 */
using System;
using System.Collections;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace {
  /// <summary>v3.25: the Saber-Toothed Tiger and Mammoth mounts. The Tiger is quick with little stamina, the
  /// Mammoth the reverse. Only the Mammoth's saddle carries a stash, and the items in it survive a save and
  /// load; none of the other rows has one.</summary>
  public static class FefSelfTest325 {
    /// <summary>
    /// Throws with the message when a check fails, so each step's lambda stops at its first failed
    /// check; it does nothing when ok is true.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    [FefScope("tamemounts", "v325", Doc =
      "the Saber-Toothed Tiger and Mammoth mount rows: rigged, paces, the Mammoth's saddle stash keeps its items, none on the other rows")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {

      yield return Step("tamemounts: the tiger and mammoth rows, their creatures and saddles", () => {
        foreach (string id in new[] { "SaberToothedTiger", "Mammoth" }) {
          FefMountDef def = FefMount.Get(id);
          E(def != null, "no FefMount row " + id);
          GameObject creature = ZNetScene.instance.GetPrefab(def.PrefabName);
          E(creature != null, "no creature " + def.PrefabName);
          string problem;
          // The message is built whether or not the check fails; TryGetValue finds nothing for a
          // row without problems, so the empty string is used then.
          E(!FefMount.Problems.ContainsKey(id), id + ": " + (FefMount.Problems.TryGetValue(id, out problem) ? problem : ""));
          Tameable tame = creature.GetComponent<Tameable>();
          E(tame != null && creature.GetComponent<MonsterAI>() != null && creature.GetComponent<Humanoid>() != null, id + ": not a tameable MonsterAI Humanoid");
          E(tame.m_saddleItem != null && tame.m_saddleItem.name == def.SaddlePrefab, id + ": wrong saddle item");
          E(tame.m_saddle != null, id + ": no seat");
          // Takes the first recipe whose product is the row's saddle; it must be enabled and made
          // at the station named blackforge.
          Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == def.SaddlePrefab);
          E(recipe != null && recipe.m_enabled && recipe.m_craftingStation != null && recipe.m_craftingStation.name == "blackforge",
            id + ": no black forge saddle recipe");
          // Logs the run speed to one decimal, the saddle's max stamina as a whole number and
          // whether StashOf found a stash on the prefab.
          Log("  " + id + ": ok, run " + creature.GetComponent<Character>().m_runSpeed.ToString("0.0")
            + ", stamina " + tame.m_saddle.m_maxStamina.ToString("0") + ", stash " + (FefMount.StashOf(creature.GetComponent<Character>()) != null));
        }
        FefMountDef tiger = FefMount.Get("SaberToothedTiger"), mammoth = FefMount.Get("Mammoth");
        E(tiger.RunVsLox > 1f && tiger.StaminaVsLox < 1f, "the tiger isn't quick with little stamina");
        E(mammoth.RunVsLox < 1f && mammoth.StaminaVsLox > 1f && mammoth.ExtraStash, "the mammoth isn't slow, enduring and stash-carrying");
      }, 0.1f);

      yield return Step("tamemounts: only the mammoth's saddle has a stash", () => {
        // Companion rows are skipped, and a row whose prefab is missing or lacks a Character is
        // passed over rather than failed; for the rest, having a stash must equal ExtraStash, so
        // an unexpected stash fails just as a missing one does.
        foreach (FefMountDef def in FefMount.Table.Where(d => !d.Companion)) {
          Character c = ZNetScene.instance.GetPrefab(def.PrefabName)?.GetComponent<Character>();
          if (c == null) continue;
          bool has = FefMount.StashOf(c) != null;
          E(has == def.ExtraStash, def.Id + (has ? " has a stash it shouldn't" : " lacks its stash"));
        }
      }, 0.1f);

      // Holds the mammoth spawned in the next step so the stash and cleanup steps can reach it; it
      // stays null if spawning fails, which the stash step checks first.
      GameObject tame2 = null;

      yield return Step("tamemounts: a tame mammoth with its saddle on, items put in the stash survive a save and load", () => {
        // God and ghost mode stay on through the spawning steps until the cleanup step turns both
        // off.
        player.SetGodMode(true); player.SetGhostMode(true);
        FefMountDef def = FefMount.Get("Mammoth");
        GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
        // Spawns 6 m ahead of the player; when a solid ground height is found there the spawn is
        // set 0.3 above it, otherwise the player's own height is kept.
        Vector3 at = player.transform.position + player.transform.forward * 6f;
        if (ZoneSystem.instance.GetSolidHeight(at, out float gy, 1000)) at.y = gy + 0.3f;
        tame2 = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
        Character ch = tame2.GetComponent<Character>();
        Tameable tame = tame2.GetComponent<Tameable>();
        var comfort = tame2.GetComponent<FefTameCalm>();
        // FefTameCalm is removed before taming, so the test's mammoth runs without it.
        if (comfort != null) UnityEngine.Object.Destroy(comfort);
        // Claims the creature's network object for this client before Tame() and before the later
        // ZDO writes and reads.
        tame.m_nview.ClaimOwnership();
        tame.Tame();
        E(ch.IsTamed(), "not tamed");
        Inventory inv = player.GetInventory();
        // Adds one saddle at quality 1 and variant 0 with no crafter, then finds it again by drop
        // prefab name, because the value AddItem returns is not kept.
        inv.AddItem(def.SaddlePrefab, 1, 1, 0, 0L, "", false, false);
        ItemDrop.ItemData saddle = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == def.SaddlePrefab);
        E(saddle != null, "no saddle in the bag");
        // UseItem must return true for the saddle; the next step depends on the mammoth being
        // saddled.
        E(tame.UseItem(player, saddle), "it won't take the saddle");
      }, 0.5f);

      yield return Step("tamemounts: the stash is a live container once saddled; a stack goes in and comes back", () => {
        E(tame2 != null, "no mammoth");
        Character ch = tame2.GetComponent<Character>();
        Container stash = FefMount.StashOf(ch);
        E(stash != null, "no stash");
        // The stash must be active in the hierarchy, so putting on the saddle is what shows it.
        E(stash.gameObject.activeInHierarchy, "the stash is not shown with the saddle");
        Inventory inv = stash.GetInventory();
        // The stash must be 5 wide by 3 high, 15 slots; the probe inventory built below has the
        // same size.
        E(inv != null && inv.GetWidth() == 5 && inv.GetHeight() == 3, "stash size");
        GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
        E(wood != null, "no Wood");
        E(inv.AddItem("Wood", 17, 1, 0, 0L, "", false, false) != null, "item did not go in");
        // Save writes the container's items, which are then read straight from the creature's ZDO
        // under s_items rather than from the live container.
        stash.Save();
        ZNetView nv = tame2.GetComponent<ZNetView>();
        byte[] saved = nv.GetZDO().GetByteArray(ZDOVars.s_items, null);
        E(saved != null && saved.Length > 0, "nothing saved to the creature");
        ZPackage pkg = new ZPackage(saved);
        // A fresh 5 by 3 inventory loads the saved bytes, so the 17 Wood counted here comes only
        // from the saved form.
        Inventory back = new Inventory("probe", null, 5, 3);
        back.Load(pkg);
        // Counts by the shared name taken from the Wood prefab's item data, so it does not depend
        // on the display string.
        E(back.CountItems(wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, -1, true) == 17, "17 Wood did not come back from the save");
        Log("  stash: 17 Wood saved in " + saved.Length + " bytes and read back");
      }, 0.5f);

      yield return Step("tamemounts: cleanup", () => {
        // Removal runs only if the mammoth exists; the player's modes are reset either way.
        if (tame2 != null) FefSelfTest186.Remove(tame2);
        player.SetGodMode(false); player.SetGhostMode(false);
      }, 0.1f);
    }
  }
}
