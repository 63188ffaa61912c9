/*
 * Runs an in-game self-test of the mimic chest feature as a coroutine of named steps, each handed
 * to the Step callback with a check body and a wait. Every check goes through E, so the first
 * failed condition throws with a readable message. The steps share locals (the made list, the two
 * chests, the sprung creature, the spring position and the player's health before the bite), so
 * later steps rely on earlier ones having run in order. The "which" and "rate" steps are optional
 * and filtered by name. FefMimic.TestChance is saved at the start and restored in the last step,
 * and every spawned chest is destroyed there.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;
namespace FairyRace {
  // Self-test for the Mimic (B3): a dungeon chest that can turn out to be a
  // creature. Opening such a chest removes it, and the creature springs where
  // the chest stood and bites. It is built on the Blob, wears the chest's look,
  // carries the chest's loot and drops it on death.
  public static class FefSelfTest288 {
    /// <summary>
    /// Passing checks do nothing; a failed one throws an Exception whose message is the what text,
    /// ending the current step's check.
    /// </summary>
    private static void E(bool ok, string what) {
      if (!ok) throw new Exception(what);
    }

    // ---- helpers ---------------------------------------------------------
    // Spawns a vanilla chest prefab by name at a position and returns its
    // Container (the interactable is on a child object).
    private static Container Chest(string prefab, Vector3 at) {
      // The prefab is looked up by name in the running scene, so an unregistered name fails here
      // with "no" plus the name.
      GameObject p = ZNetScene.instance.GetPrefab(prefab);
      E(p != null, "no " + prefab);
      GameObject g = UnityEngine.Object.Instantiate(p, at,
                                                    Quaternion.identity);
      // Searches the spawned object and its children, so the Container is found even when it sits
      // on a child object.
      Container c = g.GetComponentInChildren<Container>();
      E(c != null, prefab + " has no Container");
      return c;
    }

    /// <summary>
    /// A null component is ignored. Networked objects are destroyed through ZNetScene after
    /// ownership is claimed, and anything without a valid ZNetView falls back to a plain Unity
    /// Destroy.
    /// </summary>
    private static void Kill(Component c) {
      if (c == null) return;
      var zn = c.GetComponentInParent<ZNetView>();
      if (zn != null && zn.IsValid()) {
        zn.ClaimOwnership();
        ZNetScene.instance.Destroy(zn.gameObject);
        return;
      }
      UnityEngine.Object.Destroy(c.gameObject);
    }

    /// <summary>
    /// Clears the decision state to 0 and the older rolled flag on the chest's ZDO so the next
    /// Decide call starts undecided; the rate loops rely on this before every roll.
    /// </summary>
    private static void Reset(Container c) {
      var z = c.m_nview.GetZDO();
      z.Set(FefMimic.ZState, 0, false);
      z.Set(FefMimic.ZOldRolled, false);
    }
    // ---- the feature -----------------------------------------------------
    // filter, when given, is a substring of the optional step names
    // ("which", "rate"); only matching ones of those run.
    [FefScope("mimic", "v288", new string[] { }, Doc = "the Mimic (B3): bestiary row, which chests can be one, the 8% rate, false appearance, springing (bite, held, chest look, biome health), the chest's loot on death; filter = step-name substring")]
    public static IEnumerator Run(Player player,
                                  FefSelfTest120.StepFn Step,
                                  Action<string> Log,
                                  string filter) {
      // A null filter runs every optional step; otherwise the match is a case-insensitive
      // substring, so "RA" runs "rate" but not "which", and an empty string matches both.
      bool T(string name) =>
        filter == null ||
        name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
      // Collects every spawned chest so the clean-up step can destroy them all; the rate step also
      // reuses an eligible chest from here.
      var made = new List<Component>();
      FefMonsterDef d = FefBestiary.ById("Mimic");
      // Kept so the clean-up step can put back whatever chance was in force before the test
      // changed it.
      float oldTest = FefMimic.TestChance;
      // The Mimic row: built on the Blob, with its chest look, its own drops
      // and a part that goes into recipes.
      yield return Step("mimic: data - row, prefab on the Blob, look, drops, part recipe", () => {
        E(d != null, "no Mimic bestiary row");
        E(d.PrefabName == "FEF_Mimic", "prefab names differ");
        GameObject pref = ZNetScene.instance.GetPrefab("FEF_Mimic");
        E(pref != null, "FEF_Mimic not registered");
        E(pref.GetComponent<FefMonster>() != null, "FEF_Mimic is not a bestiary creature");
        E(pref.GetComponent<FefMimicLook>() != null &&
          pref.GetComponent<FefMimicBody>() != null, "no chest look / loot carrier");
        string smBase, _b;
        // A creature id missing from BaseUsed yields "?", which then fails the Blob check below.
        smBase = FefBestiary.BaseUsed.TryGetValue(d.Id, out _b) ? _b : "?";
        Log("  base " + smBase + ", faction " + d.Faction + ", CR " + d.Cr +
            ", save DC " + d.SaveDC);
        E(smBase == "Blob", "base " + smBase + " (want the Blob)");
        E(pref.GetComponent<Tameable>() == null, "tameable");
        // Health for seven biomes in this fixed order. The first must be 150 and the last 1100,
        // and each must be strictly greater than the one before, so two equal neighbours fail.
        float[] hp = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest,
          Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
          Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands }
          .Select(x => d.HealthIn(x)).ToArray();
        Log("  health by biome: " +
            string.Join(" / ", hp.Select(x => x.ToString("F0")).ToArray()));
        E(Mathf.Approximately(hp[0], 150f) && Mathf.Approximately(hp[6], 1100f),
          "health ends " + hp[0] + ".." + hp[6]);
        for (int i = 1; i < hp.Length; i++)
          E(hp[i] > hp[i - 1], "health doesn't climb at biome " + i);
        CharacterDrop cd = pref.GetComponent<CharacterDrop>();
        E(cd != null, "no drop table");
        // Drop entries without a prefab are skipped before their names are compared.
        List<string> dropNames = cd.m_drops
          .Where(x => x.m_prefab != null)
          .Select(x => x.m_prefab.name)
          .ToList();
        Log("  drops: " + string.Join(", ", dropNames.ToArray()));
        E(dropNames.Contains("FEF_SRD_MimicAdhesive"), "no Mimic Adhesive drop");
        E(dropNames.Contains(FefCreatureDrops.TrophyOf(d.Id)), "no own trophy");
        E(!dropNames.Any(FefCreatureFoods.IsMeat), "a mimic drops meat");
        FefSrdItemsData.CreaturePart row = FefSrdItemsData.CreatureParts()
          .FirstOrDefault(p => p.Creature == d.Id);
        E(row != null, "no part row");
        // For each recipe that uses the part, the item must exist, its recipe text must contain
        // the part's prefab name, and its tier must be at least the part's tier.
        foreach (var u in row.Uses) {
          var it2 = FefSrdItems.ById(u.Item1);
          E(it2 != null, "part use " + u.Item1 + " missing");
          E(it2.Recipe.Contains(row.Prefab),
            u.Item1 + "'s recipe lacks the adhesive: " + it2.Recipe);
          E(it2.Tier >= row.Tier,
            u.Item1 + " tier " + it2.Tier + " below the part's " + row.Tier);
          Log("  " + row.Name + " (tier " + row.Tier + ") -> " + it2.Name +
              " (tier " + it2.Tier + "): " + it2.Recipe);
        }
        // Compares the config default to 0.08 with Mathf.Approximately after casting the boxed
        // default value to float.
        E(FefMimic.Chance != null && Mathf.Approximately((float)FefMimic.Chance.DefaultValue, 0.08f),
          "MimicChance default isn't 8%");
      }, 0.1f);
      if (T("which")) {
      yield return Step("mimic: which chests - dungeon yes; built, buried, open ground, plain chest no", () => {
        // --- which chests can be one ---
        // A chest far above the terrain, at dungeon height, is eligible.
        FefMimic.TestChance = 1f;
        // With TestChance set to 1 above, this chest is placed 4200 units above the player, the
        // height the test treats as dungeon height, and must come out eligible.
        Container dungeon = Chest("TreasureChest_forestcrypt",
                                  player.transform.position +
                                    new Vector3(6f, 4200f, 6f));
        made.Add(dungeon);
        string why;
        // Eligible reports its reason through why, which the failure messages and logs reuse.
        E(FefMimic.Eligible(dungeon, out why),
          "a dungeon chest can't be a mimic: " + why);
        Log("  dungeon chest at y " +
            dungeon.transform.position.y.ToString("F0") + ": eligible; state after filling " +
            FefMimic.StateOf(dungeon));
        // A chest on open ground in front of the player: outside a location
        // it is no mimic, isn't decided while filling and is settled as a
        // chest on opening.
        Vector3 open3 = player.transform.position + player.transform.forward * 3.5f -
          player.transform.right * 2f + Vector3.up * 0.1f;
        Container ground = Chest("TreasureChest_forestcrypt", open3);
        made.Add(ground);
        // The open-ground checks only run when this spot is not inside a location; otherwise they
        // are skipped and only logged.
        bool onLand = Location.GetLocation(ground.transform.position, true) !=
          null;
        Log("  open ground chest: in a location " + onLand);
        if (!onLand) {
          E(!FefMimic.Eligible(ground, out why),
            "a chest out in the open can be a mimic");
          Log("    not eligible: " + why);
          Reset(ground);
          // Decide's results as these checks read them: 0 means still undecided (filling, the
          // false argument), 1 means settled as a chest, and 2 means a mimic (the rate loop counts
          // 2s).
          E(FefMimic.Decide(ground, false) == 0,
            "an overworld chest got decided while filling");
          E(FefMimic.Decide(ground, true) == 1,
            "an overworld chest wasn't settled as a chest on opening");
        }
        // A wooden storage chest is never one.
        Vector3 open5 = player.transform.position + player.transform.forward * 3.5f +
          player.transform.right * 2f + Vector3.up * 0.1f;
        Container woodChest = Chest("piece_chest_wood", open5);
        made.Add(woodChest);
        E(!FefMimic.Eligible(woodChest, out why),
          "a wooden chest can be a mimic");
        Log("  piece_chest_wood: " + why);
        // Neither is buried treasure nor a player-built treasure chest.
        if (ZNetScene.instance.GetPrefab("TreasureChest_meadows_buried") != null) {
          Container buried = Chest("TreasureChest_meadows_buried",
                                   player.transform.position +
                                     new Vector3(-6f, 4200f, 6f));
          made.Add(buried);
          E(!FefMimic.Eligible(buried, out why), "buried treasure can be a mimic");
          Log("  buried: " + why);
        }
        Container built = Chest("TreasureChest_forestcrypt",
                                player.transform.position +
                                  new Vector3(6f, 4200f, -6f));
        made.Add(built);
        // Reuses the chest's Piece or adds one, then sets its creator to the player's ID so the
        // chest counts as player-built.
        Piece bp = built.GetComponent<Piece>() ??
          built.gameObject.AddComponent<Piece>();
        bp.m_creator = player.GetPlayerID();
        E(!FefMimic.Eligible(built, out why), "a player-built chest can be a mimic");
        Log("  player-built: " + why);
        // The dungeon chest is reset first so only the older rolled flag set next decides the
        // result.
        Reset(dungeon);
        // A chest an older build already rolled (the 1.0.7 flag) counts as
        // decided, as a chest.
        dungeon.m_nview.GetZDO().Set(FefMimic.ZOldRolled, true);
        E(FefMimic.StateOf(dungeon) == 1 &&
          FefMimic.Decide(dungeon, true) == 1,
          "the 1.0.7 rolled flag doesn't count as decided");
      }, 0.3f);
      }
      if (T("rate")) {
      yield return Step("mimic: the rate - 8% of dungeon chests, none at 0%", () => {
        // --- the rate ---
        // Roll one dungeon chest many times at the default share, then at 0%.
        Container pick = made.OfType<Container>()
          .FirstOrDefault(x => x != null && x.transform.position.y > 3000f &&
                               FefMimic.Eligible(x, out _)) ??
          Chest("TreasureChest_forestcrypt", player.transform.position +
                  new Vector3(6f, 4200f, 6f));
        if (!made.Contains(pick)) made.Add(pick);
        FefMimic.TestChance = (float)FefMimic.Chance.DefaultValue;
        // At the 8% default, 400 rolls expect about 32 mimics; the accepted range of 12 to 60 is
        // 3% to 15%.
        int n = 400;
        int mimics = 0;
        for (int i = 0; i < n; i++) {
          Reset(pick);
          if (FefMimic.Decide(pick, true) == 2) mimics++;
        }
        Log("  at " + FefMimic.TestChance + ": " + mimics + " of " + n + " (" +
            (mimics * 100f / n).ToString("F1") + "%)");
        E(mimics >= 12 && mimics <= 60,
          mimics + " of " + n + " are mimics");
        FefMimic.TestChance = 0f;
        mimics = 0;
        // At 0% no roll out of 100 may yield a mimic.
        for (int i = 0; i < 100; i++) {
          Reset(pick);
          if (FefMimic.Decide(pick, true) == 2) mimics++;
        }
        E(mimics == 0, mimics + " mimics at 0%");
        // With the chance at -1, Decide must stay at 0 even on opening, so the chest is left
        // undecided for the steps that follow.
        FefMimic.TestChance = -1f;   // off, so the later steps start clean
        Reset(pick);
        E(FefMimic.Decide(pick, true) == 0,
          "decided during a selftest that isn't about mimics");
      }, 0.1f);
      }
      // Two chests: one forced to be a mimic, one left ordinary; their hover
      // texts must match.
      Container chest = null;
      Container twin = null;
      Character mimic = null;
      // hpBefore and at are written in the spring step and read again in the health, kill and loot
      // steps.
      float hpBefore = 0f;
      Vector3 at = Vector3.zero;
      yield return Step("mimic: false appearance - a mimic chest hovers like any chest", () => {
        // Rolling is turned off so only the Force calls below set the two chests' states.
        FefMimic.TestChance = -1f;
        Vector3 target = player.transform.position +
          player.transform.forward * 3.5f + Vector3.up * 0.1f;
        chest = Chest("TreasureChest_forestcrypt", target);
        made.Add(chest);
        twin = Chest("TreasureChest_forestcrypt",
                     player.transform.position +
                     player.transform.forward * 3.5f -
                     player.transform.right * 3f + Vector3.up * 0.1f);
        made.Add(twin);
        // Both inventories are emptied so the two chests hold the same contents before their hover
        // texts are compared.
        chest.GetInventory().RemoveAll();
        twin.GetInventory().RemoveAll();
        // One chest is forced to be a mimic and the other an ordinary chest; the hover texts must
        // then be identical strings.
        FefMimic.Force(chest, true);
        FefMimic.Force(twin, false);
        string a = chest.GetHoverText();
        string b = twin.GetHoverText();
        Log("  mimic: " + a.Replace("\n", " | ") + "\n  chest: " + b.Replace("\n", " | "));
        E(a == b, "the hover texts differ");
        E(FefMimic.IsMimicChest(chest) && !FefMimic.IsMimicChest(twin), "states");
      }, 0.3f);
      // Opening an ordinary chest must do nothing different.
      yield return Step("mimic: opening an ordinary chest opens it", () => {
        // Opening the ordinary chest must succeed, leave its network view valid and spawn no mimic
        // at its position; it opens the inventory panel, which the next step closes.
        E(twin.Interact(player, false, false), "Interact returned false");
        E(twin != null && twin.m_nview != null && twin.m_nview.IsValid(),
          "the ordinary chest is gone");
        // Passes when no mimic has sprung at all, or when the last one is somewhere other than
        // this chest.
        E(FefMimic.LastMimic == null ||
          FefMimic.LastMimic.transform.position != twin.transform.position,
          "a mimic came out of the ordinary chest");
      }, 0.6f);
      yield return Step("mimic: close the panel", () => { if (InventoryGui.instance != null) InventoryGui.instance.Hide(); }, 0.3f);
      // Open the mimic chest: the chest goes, the creature springs and bites.
      yield return Step("mimic: opening a mimic chest - the chest is gone, a mimic bites", () => {
        // Three Flint and five Raspberry make two stacks; the loot step later expects exactly
        // these stacks on the ground.
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Flint"), 3);
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 5);
        E(chest.GetInventory().NrOfItems() == 2, "couldn't fill the chest");
        // Full health first, so any loss from the bite shows against hpBefore.
        player.SetHealth(player.GetMaxHealth());
        hpBefore = player.GetHealth();
        at = chest.transform.position;
        // Cleared so the LastMimic read after Interact can only be the creature from this chest.
        FefMimic.LastMimic = null;
        E(chest.Interact(player, false, false), "Interact returned false");
        mimic = FefMimic.LastMimic;
        E(mimic != null, "no mimic sprang");
        // The creature must appear within 0.5 units of the chest's former position.
        E(Vector3.Distance(mimic.transform.position, at) < 0.5f,
          "the mimic isn't where the chest was");
        E(FefMimic.LastBite > 0f, "no bite");
        Log("  bite " + FefMimic.LastBite.ToString("F1") + " (biome tier " +
            FefMimic.BiomeTier(at) + ")");
      }, 1.2f);
      yield return Step("mimic: after the spring - chest gone, held or saved, health and look", () => {
        // The chest counts as gone when its object was destroyed or its network view is missing or
        // invalid.
        E(chest == null || chest.m_nview == null || !chest.m_nview.IsValid(),
          "the chest is still there");
        E(mimic != null && !mimic.IsDead(), "the mimic is gone");
        bool godMode = player.InGodMode();
        float hpNow = player.GetHealth();
        Log("  player health " + hpBefore.ToString("F0") + " -> " + hpNow.ToString("F0") +
            (godMode ? " (god mode)" : ""));
        // The damage check is skipped in god mode, where the bite may leave health unchanged.
        if (!godMode) E(hpNow < hpBefore, "the bite did no harm");
        bool webbed = player.GetSEMan().HaveStatusEffect(FefMonsterSE.Hash("Webbed"));
        Log("  held by the adhesive: " + webbed +
            (webbed ? "" : " (made the STR save, or it ran out)"));
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(at);
        // Expected max health is the biome value times the global multiplier times the level; for
        // example 150 in the Meadows with multiplier 1 at level 1 gives 150, within a tolerance of
        // 1.
        float hpWant = d.HealthIn(biome) * FefBestiary.HealthMultiplier.Value * mimic.GetLevel();
        Log("  mimic health " + mimic.GetMaxHealth().ToString("F0") + " in " + biome +
            " (want " + hpWant.ToString("F0") + "), level " + mimic.GetLevel());
        E(Mathf.Abs(mimic.GetMaxHealth() - hpWant) < 1f,
          "health " + mimic.GetMaxHealth() + " vs " + hpWant);
        // The look: a visible chest model on the creature.
        FefMimicLook look = mimic.GetComponent<FefMimicLook>();
        E(look != null && look.Visual != null, "no chest look");
        E(look.Visual.GetComponentsInChildren<Renderer>().Any(x => x.enabled),
          "the chest look is invisible");
        // Nothing outside the look renders, so the Blob doesn't show through.
        E(!mimic.GetComponentsInChildren<Renderer>(true)
           .Any(x => x.enabled && !x.transform.IsChildOf(look.Visual.transform)),
          "the Blob shows through");
        // It carries the chest's loot.
        E(mimic.m_nview.GetZDO().GetString(FefMimic.ZLoot).Length > 0,
          "the mimic doesn't carry the chest's loot");
        MonsterAI ai2 = mimic.GetComponent<MonsterAI>();
        E(ai2 != null && ai2.IsAlerted(), "the mimic isn't awake");
        // Removes the held effect so it does not carry over into the kill and loot steps.
        player.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash("Webbed"), true);
      }, 0.2f);
      // Clear the drops near the spot, then kill the mimic.
      yield return Step("mimic: killing it", () => {
        // Item drops within 6 units of the spot are cleared first, so only what the death drops is
        // counted afterwards.
        foreach (var it2 in UnityEngine.Object.FindObjectsByType<ItemDrop>(
                   FindObjectsSortMode.None))
          if (it2 != null && Vector3.Distance(it2.transform.position, at) < 6f) FefSelfTest288.Kill(it2);
        // A million each of blunt and slash damage is meant to kill the mimic in one hit.
        HitData h = new HitData { m_point = mimic.GetCenterPoint() };
        h.m_damage.m_blunt = 1000000f;
        h.m_damage.m_slash = 1000000f;
        mimic.Damage(h);
      }, 2.5f);
      yield return Step("mimic: its death drops the chest's loot", () => {
        E(mimic == null || mimic.IsDead(), "the mimic didn't die");
        // Only drops within 6 units of the spring position are gathered, the same radius the
        // earlier clearing used.
        List<ItemDrop> drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(
                   FindObjectsSortMode.None)
          .Where(x => x != null && Vector3.Distance(x.transform.position, at) < 6f).ToList();
        Log("  on the ground: " + string.Join(", ", drops
          .Select(x => PrefabNames.Of(x.gameObject) + " x" + x.m_itemData.m_stack).ToArray()));
        // The exact stacks placed in the chest before it sprang must come back, Flint x3 and
        // Raspberry x5.
        E(drops.Any(x => PrefabNames.Of(x.gameObject) == "Flint" &&
                         x.m_itemData.m_stack == 3), "no Flint x3 from the chest");
        E(drops.Any(x => PrefabNames.Of(x.gameObject) == "Raspberry" &&
                         x.m_itemData.m_stack == 5), "no Raspberry x5 from the chest");
        foreach (var it2 in drops) FefSelfTest288.Kill(it2);
      }, 0.2f);
      yield return Step("mimic: clean up", () => {
        // Puts back the chance saved at the start before destroying the spawned chests and any
        // mimic still alive.
        FefMimic.TestChance = oldTest;
        foreach (Component c in made) FefSelfTest288.Kill(c);
        if (mimic != null && !mimic.IsDead()) FefSelfTest288.Kill(mimic);
        if (InventoryGui.instance != null) InventoryGui.instance.Hide();
      }, 0.2f);
    }
  }
}
