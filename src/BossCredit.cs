using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using static FairyRace.FefLoc;

namespace FairyRace;

/// <summary>
/// Boss-gated leveling: beating a boss gives the player a credit, and each credit raises the
/// level by its BossLevelTable gain. The credit is a player custom-data flag, mirrored into the
/// player's ZDO so other clients can read it.
/// </summary>
public static class BossCredit
{
    /// <summary>Has this player beaten this boss? The owner reads custom data; a remote
    /// player falls back to the mirrored ZDO int.</summary>
    public static bool Has(Player player, BossKey key)
    {
        // A missing player counts as having no credit, so BossLevel stays at 1.
        if (player == null) return false;
        BossLevelTable.Entry entry = BossLevelTable.Get(key);
        // The owner reads its own custom data because it holds the authoritative flag; the ZDO
        // copy can lag behind it.
        if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
            return player.m_customData != null
               && player.m_customData.TryGetValue(entry.CustomDataKey, out string v) && v == "1";
        // A remote player whose view is gone or invalid yields no ZDO and so reads as not
        // credited.
        ZDO zdo = player.m_nview != null ? player.m_nview.GetZDO() : null;
        return zdo != null && zdo.GetInt(CD.Hash(entry.CustomDataKey), 0) == 1;
    }

    /// <summary>Grant the credit. Idempotent.</summary>
    public static void Grant(Player player, BossKey key)
    {
        // Has keeps a second grant from re-running the XP hook and the log, so repeated kills give
        // nothing extra.
        if (player == null || Has(player, key)) return;
        BossLevelTable.Entry entry = BossLevelTable.Get(key);
        if (player.m_customData == null)
            player.m_customData = new Dictionary<string, string>();
        // The flag is "1" because Has compares against exactly that string; any other value reads
        // as not credited.
        player.m_customData[entry.CustomDataKey] = "1";
        Mirror(player, key);
        // The XP hook runs after the flag and the mirror are set, so anything it reads already
        // sees the credit.
        FefXp.OnBossCredit(player, key);
        Jotunn.Logger.LogInfo($"FairyLeveling: {player.GetPlayerName()} credited for {key} - now level {PlayerLevel.Level(player)}.");
    }

    public static void Revoke(Player player, BossKey key)
    {
        if (player == null) return;
        BossLevelTable.Entry entry = BossLevelTable.Get(key);
        // Removing the key, rather than writing "0", leaves no entry behind; Mirror then writes 0
        // into the ZDO.
        player.m_customData?.Remove(entry.CustomDataKey);
        Mirror(player, key);
    }

    /// <summary>Owner mirrors the credit into a player ZDO int so remote clients can read it.</summary>
    public static void Mirror(Player player, BossKey key)
    {
        ZNetView nview = player.m_nview;
        // Only the owner may write the ZDO; on other clients this returns without a change.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        BossLevelTable.Entry entry = BossLevelTable.Get(key);
        // The mirrored int comes from Has, so it always matches the custom data just written or
        // removed.
        nview.GetZDO().Set(entry.CustomDataKey.GetStableHashCode(), Has(player, key) ? 1 : 0, false);
    }
}

/// <summary>
/// The derived level: the campaign character sheet, the XP level or the milestone level when
/// those are on, otherwise 1 plus the gains of the boss credits. The admin level bonus is added
/// and the total is clamped to 1..MaxLevel. Every consumer reads Level at use time.
/// </summary>
public static class PlayerLevel
{
    /// <summary>The admin level-cap setting (12..20, 20 by default).</summary>
    public static ConfigEntry<int> Cap;
    /// <summary>Max level: the bounded cap setting (20 when unset).</summary>
    public static int MaxLevel => Cap == null ? 20 : UnityEngine.Mathf.Clamp(Cap.Value, 12, 20);

    /// <summary>Register the settings (called once at plugin start).</summary>
    public static void Init(ConfigFile cfg)
    {
        // The range attached here limits the setting in the config; MaxLevel clamps it again at
        // read time.
        Cap = cfg.Bind("2 Leveling", "MaxLevel", 20,
            FairyRacePlugin.AdminOnly(
                "The level cap. 20 (the Players Handbook's, since 1.8.0): the Deep North's milestones give levels 13-19 and Kall Fimbulbringer 20. " +
                "12: the old cap - features above 12 come at 12, as before.",
                new AcceptableValueRange<int>(12, 20)));
    }

    public static readonly string[] TierNames = { "Local Heroes", "Heroes of the Realm", "Masters of the Realm", "Masters of the World" };
    public const string BonusKey = "fef_bonus_level";
    public const string BonusFeatKey = "fef_bonus_feats";
    public const string TomeFeatKey = "fef_tome_feats";

    /// <summary>
    /// Level 1-4 gives tier 0, 5-10 gives 1, 11-16 gives 2, and 17 and up gives 3, which indexes
    /// TierNames.
    /// </summary>
    public static int Tier(int level) => level >= 17 ? 3 : level >= 11 ? 2 : level >= 5 ? 1 : 0;
    public static string TierName(int level) => TierNames[Tier(level)];

    /// <summary>5e ability score improvement levels: 4/8/12/16/19 for every class, plus
    /// 6/14 extra for Fighter and 10 for Rogue.</summary>
    public static bool IsAsiLevel(Player p, int level)
    {
        switch (level)
        {
            // Levels shared by every class return at once, before the class lookup.
            case 4: case 8: case 12: case 16: case 19: return true;
        }
        string c = PlayerClass.Get(p);
        if (c == "Fighter") return level == 6 || level == 14;
        return c == "Rogue" && level == 10;
    }

    /// <summary>A level capped at MaxLevel, for the PHB tables.</summary>
    public static int Phb(int level) => Mathf.Min(level, MaxLevel);

    /// <summary>The player's level: BaseLevel plus the admin bonus, clamped to 1..MaxLevel.</summary>
    public static int Level(Player player) => Mathf.Clamp(BaseLevel(player) + Bonus(player), 1, MaxLevel);

    /// <summary>
    /// The level before the admin bonus: the campaign character sheet, the XP level, the
    /// milestone level or the boss level.
    /// </summary>
    public static int BaseLevel(Player player)
    {
        // A positive campaign level wins; zero or below means no campaign sheet applies.
        int campLevel = FefCampaignChar.LevelOf(player);
        // Precedence: campaign char sheet > FefXp > FefMilestone > boss credits.
        if (campLevel > 0) return campLevel;
        if (FefXp.On) return FefXp.XpLevel(player);
        if (FefMilestone.On) return FefMilestone.Level(player);
        return BossLevel(player);
    }

    public static int BossLevel(Player player)
    {
        // With no credits the boss level is 1; each credited boss adds its own gain.
        int level = 1;
        foreach (BossLevelTable.Entry entry in BossLevelTable.All)
            if (BossCredit.Has(player, entry.Key)) level += entry.LevelGain;
        return level;
    }

    /// <summary>The admin level adjust (BonusKey).</summary>
    public static int Bonus(Player player) => ReadInt(player, BonusKey);
    /// <summary>The admin feat adjust (BonusFeatKey).</summary>
    public static int BonusFeats(Player player) => ReadInt(player, BonusFeatKey);
    /// <summary>Extra ASI picks from fairy tomes. Added to FeatPicksAvailable.</summary>
    public static int TomeFeats(Player player) => ReadInt(player, TomeFeatKey);

    /// <summary>Adds <paramref name="n"/> tome ASI picks (the total is floored at 0).</summary>
    public static void AddTomeFeat(Player p, int n = 1)
    {
        if (p == null) return;
        int v = Mathf.Max(0, TomeFeats(p) + n);
        // A zero total stores null, so the key holds no "0" entry; ReadInt then falls back to 0.
        string s = v == 0 ? null : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CD.Set(p, TomeFeatKey, s);
        // The value is mirrored so remote clients read the same count through ReadInt.
        CD.Mirror(p, TomeFeatKey, s);
    }

    private static int ReadInt(Player p, string key)
    {
        if (p == null) return 0;
        // Remote players read the ZDO mirror copy; the owner reads its custom data.
        string raw = p.m_nview != null && p.m_nview.IsValid() && !p.m_nview.IsOwner()
            ? CD.ReadMirror(p, key)
            : CD.Get(p, key, "0");
        // Unparseable or missing text counts as 0 rather than throwing.
        return int.TryParse(raw, out int v) ? v : 0;
    }

    /// <summary>Set the adjust so the player's level becomes <paramref name="level"/>,
    /// moving the bonus by the difference to the base level.</summary>
    public static void SetLevel(Player p, int level)
        => SetBonus(p, Mathf.Clamp(level, 1, MaxLevel) - BaseLevel(p));

    /// <summary>Set the level bonus directly. The bonus is clamped so the total stays
    /// within 1..MaxLevel for any base.</summary>
    public static void SetBonus(Player p, int bonus)
    {
        if (p == null) return;
        // Example: with base 5 and MaxLevel 20 the bonus is clamped to -4..15, so the total stays
        // within 1..20.
        bonus = Mathf.Clamp(bonus, 1 - BaseLevel(p), MaxLevel - BaseLevel(p));
        string s = bonus == 0 ? null : bonus.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CD.Set(p, BonusKey, s);
        CD.Mirror(p, BonusKey, s);
    }

    /// <summary>Set the admin feat adjust, clamped to -4..+20. Negative values remove feat picks.</summary>
    public static void SetBonusFeats(Player p, int n)
    {
        if (p == null) return;
        // A value outside -4..20 is clamped, never rejected.
        n = Mathf.Clamp(n, -4, 20);
        string s = n == 0 ? null : n.ToString(System.Globalization.CultureInfo.InvariantCulture);
        CD.Set(p, BonusFeatKey, s);
        CD.Mirror(p, BonusFeatKey, s);
    }

    // ---- Feat picks: the 5e ability score improvements ------------------
    // Each unlocked ASI level is one pick.

    /// <summary>ASI picks earned and not yet spent.</summary>
    public static int FeatPicksAvailable(Player player)
    {
        int level = Level(player);
        int earned = 0;
        // The house-rule pick counts only when that rule is on.
        if (level >= 1 && FefHouseRules.LevelOneFeatOn) earned++;   // house rule
        if (level >= 4) earned++;
        if (level >= 8) earned++;
        if (level >= 12) earned++;
        if (level >= 16) earned++;
        if (level >= 19) earned++;
        string cls = PlayerClass.Get(player);
        if (cls == "Fighter") { if (level >= 6) earned++; if (level >= 14) earned++; }
        if (cls == "Rogue" && level >= 10) earned++;
        // This pick is granted at any level, with no level check.
        if (Race.Get(player) == "VersatileHuman") earned++;             // 5e Variant Human: an extra at 1st
        earned += BonusFeats(player);                                    // admin feat adjust (negative = removed)
        earned += TomeFeats(player);                                     // fairy tomes
        // The result can be negative when the admin adjust or spent picks exceed those earned.
        return earned - FifthEd.AsiPicksUsed(player);
    }

    /// <summary>The highest spell tier the player can cast: tier 1 at level 1, one more
    /// tier every two levels from level 3, tier 9 at level 17.</summary>
    public static int SpellTierUnlocked(Player player)
    {
        int level = Level(player);
        // Highest thresholds are checked first, so the first match is the top tier reached; from
        // level 3, every odd level adds a tier.
        if (level >= 17) return 9;
        if (level >= 15) return 8;
        if (level >= 13) return 7;
        if (level >= 11) return 6;
        if (level >= 9) return 5;
        if (level >= 7) return 4;
        if (level >= 5) return 3;
        if (level >= 3) return 2;
        return 1;
    }
}
