using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Rare reward books off world creatures, scaled by where the creature is. A little off almost
/// everything; a boss by its own chance. Never on players or summons, the whole thing off
/// with the magic loot switch.
///
/// The book is drawn from the manuals and the Codex of Hidden Talents, each manual twice as
/// likely as the Codex.
///
/// Hooked on CharacterDrop.GenerateDropList, because every creature in the world drops through
/// it and gets a roll.
/// </summary>
public static class FefRewardDrops
{
    public static ConfigEntry<float> Chance;
    public static ConfigEntry<float> BossChance;

    public static void Init(ConfigFile cfg)
    {
        Chance = cfg.Bind("3 Items", "RewardBookDropChance", 0.00005f, FairyRacePlugin.AdminOnly(
            "Chance per creature kill to drop a reward book (Codex of Hidden Talents or a "
            + "Manual/Tome of +2 to an ability), multiplied by the biome tier (Meadows 1 ... "
            + "Ashlands 7). 0.00005 = 1 in 20,000 in the Meadows. 0 turns it off.",
            new AcceptableValueRange<float>(0f, 0.05f)));
        BossChance = cfg.Bind("3 Items", "RewardBookBossChance", 0.02f, FairyRacePlugin.AdminOnly(
            "Chance a boss drops a reward book (0.02 = 1 in 50). 0 turns it off.",
            new AcceptableValueRange<float>(0f, 1f)));
    }

    /// <summary>The biome tier a world position sits in, 1 when there is no world generator.</summary>
    public static int TierAt(Vector3 pos)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return 1;
        return FefSrdItems.BiomeTier(wg.GetBiome(pos));
    }

    /// <summary>The chance for one kill, 0 where nothing should drop.</summary>
    public static float ChanceFor(Character c)
    {
        // Players and summons never roll.
        if (c == null || c.IsPlayer() || FefSummons.IsSummon(c)) return 0f;
        // When the magic loot switch exists and is off, nothing drops. When it is null the check
        // is skipped.
        if (FefBestiary.MagicLoot != null && !FefBestiary.MagicLoot.Value) return 0f;
        if (c.IsBoss())
            return BossChance == null ? 0f : Mathf.Clamp01(BossChance.Value);
        // The tier multiplies the chance: 0.00005 at tier 7 gives 0.00035, and Clamp01 caps it at
        // 1.
        return Chance == null ? 0f : Mathf.Clamp01(Chance.Value * TierAt(c.transform.position));
    }

    /// <summary>The book a roll in [0,1) yields, weighted by the pools.</summary>
    public static string PickBook(float roll)
    {
        int n = FefAdmin.Manuals.Length * 2 + 1; // the tomes, then the Codex
        // FloorToInt(roll * n) gives slot i in 0..n-1, and the clamp keeps a roll of 1 from
        // landing past the end. Each manual owns slots 2k and 2k+1, so it is twice as likely as
        // the Codex in the single last slot. With 3 manuals, n = 7 and a roll of 0.5 gives i = 3,
        // which is manual 1.
        int i = Mathf.Clamp(Mathf.FloorToInt(roll * n), 0, n - 1);
        if (i == n - 1) return "FEF_SRD_CodexHiddenTalents";
        return FefAdmin.Manuals[i / 2].Prefab;
    }

    /// <summary>
    /// Test a kill. One roll decides whether a book drops and, rescaled, which book.
    /// </summary>
    public static GameObject Roll(Character c, float roll)
    {
        float chance = ChanceFor(c);
        // A roll at or above the chance means no drop. A chance of zero also returns here, which
        // skips the divide below.
        if (chance <= 0f || roll >= chance) return null;
        // Dividing by chance rescales the same roll to [0,1). A chance of 0.0002 and a roll of
        // 0.0001 give 0.5 for the book pick, so one random value decides both the drop and the
        // book.
        string prefab = PickBook(roll / chance);
        var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (item != null)
        {
            // LastDrop is set only when the prefab resolves, so a book missing from ObjectDB
            // leaves it unchanged.
            LastDrop = prefab;
            // Logging failures are swallowed so they cannot stop the drop.
            try { FefCampaign.Log("LOOT", new string[] { c.GetHoverName(), Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) }); }
            catch { }
            Jotunn.Logger.LogInfo("Reward book drop: " + prefab + " from " + c.m_name
                + " (chance " + chance.ToString("0.#####") + ").");
        }
        return item;
    }
    public static string LastDrop = "";
}

[HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
public static class FefRewardDrops_Patch
{
    private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
    {
        try
        {
            if (__result == null || __instance == null) return;
            var c = __instance.GetComponent<Character>();
            var item = FefRewardDrops.Roll(c, UnityEngine.Random.value);
            // The book is added to the creature's normal drop list as one item.
            if (item != null) __result.Add(new KeyValuePair<GameObject, int>(item, 1));
        }
        catch (System.Exception e) { Jotunn.Logger.LogWarning("Reward book drop: " + e.Message); }
    }
}
