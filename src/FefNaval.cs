using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

// ============================================================================
// Naval warfare (T4 #3): "sailing is mostly passive; add ram attacks, boarding
// actions, crew management, and ship combat rules. Ships could have hit points,
// AC, and crew effects."
//
//  - SHIPS HAVE AN AC AND HIT POINTS. Every hostile hit on a ship's hull is an
//    attack roll (d20 + 3 + level + CR/4 against the ship's AC); a glancing blow
//    does no damage.
//  - CREW EFFECTS: crewmen (players, tame followers or player-faction crew)
//    aboard the ship row harder and sail faster - (10%/crewman capped at +40%) for
//    oars, (5%/crewman capped at +20%) for sails (the linen upgrade adds 15%).
//  - UPGRADES: iron, linen and fine wood fit the ship itself - a reinforced hull
//    (+2 AC, 30% less damage) or fine sails (+15% under sail).
//  - BOARDING ACTIONS: "fef ship board" (DMs, admin) - or, quietly, a small chance
//    each minute while a player of level 3 or more steers a moving ship on the
//    open ocean, with at least 20 minutes between raids - raiders land on the
//    ship: sea raiders (lizardfolk, up to level 4), orc pirates (levels 5-9),
//    hobgoblin corsairs (level 10 and up), 2 to 5 of them.
// ============================================================================

public static class FefNaval
{
    /// <summary>
    /// Stored as bools on the ship's own ZDO, so an upgrade stays with that ship.
    /// </summary>
    public const string ZHull = "fef_ship_hull";
    public const string ZSails = "fef_ship_sails";
    /// <summary>
    /// Multiplier on a landed blow: 0.7 means 30% less damage.
    /// </summary>
    public const float HullDamage = 0.7f;
    public const float SailsBonus = 0.15f;
    public static int Boardings, Glances; // boarding actions, turned-aside blows
    public static string LastBoard = "", LastRoll = "";

    // --- reading a ship ---------------------------------------------------------------
    /// <summary>The ship's class name.</summary>
    public static string Kind(Ship s)
    {
        // The prefab name without its clone suffix. BaseAc switches on these class names, so
        // renaming a class here sends it to the default AC of 13.
        string p = s != null ? Utils.GetPrefabName(s.gameObject) : "";
        switch (p)
        {
            case "Raft": return "Raft";
            case "Karve": return "Karve";
            case "VikingShip": return "Longship";
            case "VikingShip_Ashlands": return "Drakkar";
            default: return "Ship"; // an unknown hull still has a sheet and can be raided
        }
    }

    private static int BaseAc(Ship s)
    {
        switch (Kind(s))
        {
            case "Raft": return 11;
            case "Karve": return 13;
            case "Longship": return 15;
            case "Drakkar": return 16;
            default: return 13; // an unknown hull still has a sheet and can be raided
        }
    }

    /// <summary>
    /// False for a null ship or one without a valid view.
    /// </summary>
    public static bool Has(Ship s, string key)
        => s != null && s.m_nview != null && s.m_nview.IsValid() && s.m_nview.GetZDO().GetBool(key);

    /// <summary>
    /// A Longship with a reinforced hull has 15 + 2 = 17.
    /// </summary>
    public static int Ac(Ship s) => BaseAc(s) + (Has(s, ZHull) ? 2 : 0);

    /// <summary>The crew aboard: the players on the ship plus tame followers and
    /// player-faction characters standing on it.</summary>
    public static int Crew(Ship s)
    {
        if (s == null) return 0;
        // Players come from m_players, and the loop skips players so nobody is counted twice. It
        // adds tame or player-faction characters standing on this ship.
        int n = s.m_players.Count;
        foreach (var c in Character.GetAllCharacters())
            if (c != null && !c.IsPlayer() && !c.IsDead() && (c.IsTamed() || c.GetFaction() == Character.Faction.Players)
                && c.GetStandingOnShip() == s)
                n++;   // tame followers and player-faction crew count; wild monsters do not
        return n;
    }

    /// <summary>
    /// The first crewman adds nothing; each further one adds 10% rowing, up to four more (×1.4), so
    /// a crew of 3 rows at ×1.2. Sails gain 5% per extra crewman up to +20%, plus 15% for fine
    /// sails. A crew of 3 with fine sails gives ×1.25, and the most is ×1.35.
    /// </summary>
    public static float RowMult(Ship s) => 1f + 0.1f * Mathf.Clamp(Crew(s) - 1, 0, 4);
    public static float SailMult(Ship s) => 1f + 0.05f * Mathf.Clamp(Crew(s) - 1, 0, 4) + (Has(s, ZSails) ? SailsBonus : 0f);

    /// <summary>
    /// The helm comes first, then the deck the player stands on.
    /// </summary>
    public static Ship ShipOf(Player p) => p != null ? (p.GetControlledShip() ?? p.GetStandingOnShip()) : null;

    // --- ship sheet -------------------------------------------------------------------
    /// <summary>"fef ship": AC, hull hit points, crew and their effect, the upgrades on it.</summary>
    public static string Sheet(Ship s)
    {
        if (s == null) return "Stand on a ship (or take its helm) first.";
        var w = s.GetComponent<WearNTear>();
        // The hull shows current health as a rounded percentage of m_health.
        int crew = Crew(s);
        return Kind(s) + ": AC " + Ac(s) + ", hull " + (w != null ? Mathf.RoundToInt(w.GetHealthPercentage() * 100f)
                                                                .ToString() + "% of " + w.m_health.ToString("0") : "?")
             + " hit points; crew " + crew + " (+" + Mathf.RoundToInt((RowMult(s) - 1f) * 100f) + "% rowing, +"
             + Mathf.RoundToInt((SailMult(s) - 1f) * 100f) + "% under sail)"
             + "; upgrades: " + (Has(s, ZHull) || Has(s, ZSails)
                 ? string.Join(", ", new[] { Has(s, ZHull) ? "reinforced hull" : null, Has(s, ZSails) ? "fine sails" : null }
                                        .Where(x => x != null).ToArray())
                 : "none") + ". fef ship upgrade hull|sails fits more.";
    }

    /// <summary>"fef ship upgrade hull|sails" on the ship you stand on: stored in the ship's own ZDO.</summary>
    public static string Upgrade(Player p, string what)
    {
        var s = ShipOf(p);
        if (s == null) return "Stand on the ship you want to fit out.";
        // Null becomes empty, and an unknown word gets the price list.
        what = (what ?? "").Trim().ToLowerInvariant();
        if (!s_cost.TryGetValue(what, out var cost))
            return "Upgrades: hull (" + Cost("hull") + ": +2 AC, 30% less damage) or sails (" + Cost("sails") + ": +15% under sail).";
        string key = what == "hull" ? ZHull : ZSails;
        // These checks come before any cost is taken, so an existing upgrade or sails on a raft
        // cost nothing.
        if (Has(s, key))
            return "This " + Kind(s).ToLowerInvariant() + " already has " + (what == "hull" ? "a reinforced hull" : "fine sails") + ".";
        if (what == "sails" && Kind(s) == "Raft") return "A raft has no sail worth the linen.";
        var inv = p.GetInventory();
        // NoCostCheat skips both the check and the removal.
        if (!p.NoCostCheat())
        {
            // Every cost is checked before any is removed, so a shortfall takes nothing.
            foreach (var (prefab, n) in cost)
                if (Count(inv, prefab) < n) return "You need " + Cost(what) + " (you have "
                                                   + Count(inv, prefab) + " " + Name(prefab) + ").";
            // Items are removed by their name token, the form the inventory counts and removes by.
            foreach (var (prefab, n) in cost) inv.RemoveItem(Name(prefab, true), n, -1, true);
        }
        // Ownership is claimed so the flag is written as the ZDO's owner.
        s.m_nview.ClaimOwnership();
        s.m_nview.GetZDO().Set(key, true);
        return what == "hull"
            ? "Iron straps and fresh planking: the " + Kind(s).ToLowerInvariant() + "'s hull is reinforced (AC " + Ac(s) + ", blows do 30% less)."
            : "New sails of fine linen: the " + Kind(s).ToLowerInvariant() + " runs 15% faster under sail.";
    }

    /// <summary>
    /// Gives, for example, "10 Iron and 20 Fine Wood", in display names when localization is up.
    /// </summary>
    private static string Cost(string what)
        => string.Join(" and ", s_cost[what].Select(c => c.n + " " + Name(c.prefab)).ToArray());

    private static readonly Dictionary<string, (string prefab, int n)[]> s_cost = new Dictionary<string, (string, int)[]>
    {
        ["hull"] = new[] { ("Iron", 10), ("FineWood", 20) },
        ["sails"] = new[] { ("LinenThread", 10), ("FineWood", 10) },
    };

    /// <summary>
    /// token = true gives the item's "$" name token; otherwise it gives the localized name. Without
    /// ObjectDB, the item or localization, the prefab id itself is returned.
    /// </summary>
    private static string Name(string prefab, bool token = false)
    {
        var item = ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>();
        return item == null ? prefab : (token ? item.m_itemData.m_shared.m_name
                                              : (Localization.instance != null ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab));
    }

    private static int Count(Inventory inv, string prefab) => inv.CountItems(Name(prefab, true), -1, true);

    // --- blows against the hull: hp and AC, consequences -------------------------------

    /// <summary>A hostile hit on the hull is an attack roll (d20 + 3 + level + CR/4 against
    /// the ship's AC); a turned-aside blow does no damage (true = it lands).</summary>
    public static bool RollAgainstShip(Ship s, HitData hit)
    {
        var att = hit.GetAttacker();
        // No roll is made for an unknown attacker or a player.
        if (att == null || att.IsPlayer()) return true;            // players' blows always land
        // Level counts as at least 1, and CR is rounded before integer division. Level 2 with CR 5
        // gives 3 + 2 + 1 = 6, and a CR under 4 adds nothing.
        int ab = 3 + Mathf.Max(1, att.GetLevel()) + Mathf.RoundToInt(FefCreatures.Of(att)?.Cr ?? 0f) / 4;
        int target = Ac(s);
        int d = FifthEdCombat.RollD20(0, out _), r = d + ab;
        // A natural 20 always lands and a natural 1 never does. A d20 of 10 + 6 = 16 against AC 15
        // lands.
        bool hit2 = d == 20 || (d != 1 && r >= target);
        LastRoll = att.GetHoverName() + " at the " + Kind(s).ToLowerInvariant() + ": d20 " + d + " + " + ab
                 + " = " + r + " vs AC " + target + (hit2 ? " - hits the hull" : " - glances off");
        // Only glancing blows go to the dice log.
        if (!hit2) { Glances++; FefDiceLog.Add(LastRoll); }
        return hit2;
    }

    /// <summary>"fef ship board": raiders land on the ship the target is aboard.</summary>
    public static string Board(Player p, bool forced)
    {
        var s = ShipOf(p);
        if (s == null) return "Board whom? Stand on a ship first.";
        // Raider count: levels 1-4 give 2, 5-9 give 3, 10-14 give 4, and 15 and up give 5. Kinds
        // cycle by index, so level 7 lands Orc, Lizardfolk, Orc.
        int L = Mathf.Max(1, PlayerLevel.Level(p));
        var kinds = L < 5 ? new[] { "Lizardfolk" } : L < 10 ? new[] { "Orc", "Lizardfolk" } : new[] { "Hobgoblin", "Bugbear", "Orc" };
        string crew = L < 5 ? "sea raiders" : L < 10 ? "orc pirates" : "hobgoblin corsairs";
        int n = Mathf.Clamp(2 + L / 5, 2, 5);
        var t = s.transform;
        int landed = 0;
        for (int i = 0; i < n; i++)
        {
            var prefab = FefDm.CreaturePrefab(kinds[i % kinds.Length]);
            if (prefab == null) continue;
            // Raiders stand 1.4 m apart along the keel, centred, alternating 0.6 m to either side
            // and 1.4 m up. Each faces across the deck toward the other side.
            var pos = t.position + t.forward * ((i - (n - 1) / 2f) * 1.4f) + t.right * ((i % 2 == 0 ? 1f : -1f) * 0.6f)
                    + t.up * 1.4f;
            if (FefDm.SpawnOne(prefab, pos, Quaternion.LookRotation(-t.right * (i % 2 == 0 ? 1f : -1f)), 1) != null) landed++;
        }
        // Counters, the announcement and the log change only when at least one raider landed.
        if (landed <= 0) return "No raiders could be raised (the bestiary is off?).";
        Boardings++;
        LastBoard = "Grappling hooks bite into the rail - " + landed + " " + crew + " climb aboard the " + Kind(s).ToLowerInvariant() + "!";
        // Self-test runs skip the announcement.
        if (!FairySelfTest.Running) FefDm.Announce(LastBoard);
        FefCampaign.Log("SEA", LastBoard);
        return LastBoard;
    }

    /// <summary>The quiet boarding action: checked once a minute while a player of level 3 or
    /// more steers a moving ship on the open ocean, with at least 20 minutes between raids.</summary>
    public static void Tick(Player p)
    {
        // The next check is set before the other conditions, so a failed condition still waits a
        // full minute.
        if (Time.time < s_nextCheck) return;
        s_nextCheck = Time.time + 60f;
        if (FairySelfTest.Running || Time.time < s_quietUntil || PlayerLevel.Level(p) < 3) return;
        // Only a ship this player is steering counts; standing on deck is not enough.
        var s = p.GetControlledShip();
        if (s == null) return;
        var rb = s.GetComponent<Rigidbody>();
        // Under 2 m/s the ship counts as not moving.
        if (rb == null || rb.velocity.magnitude < 2f || WorldGenerator.instance == null) return;
        if (WorldGenerator.instance.GetBiome(s.transform.position) != Heightmap.Biome.Ocean) return;
        if (FefRealm.InstanceAt(s.transform.position) != null) return; // no raids inside a realm instance
        // A 1/60 chance per check, one check a minute: about one boarding per hour of qualifying
        // sailing.
        if (UnityEngine.Random.value > 0.016666668f) return; // ~ a boarding an hour at sea
        // The quiet time starts even if Board lands no one.
        s_quietUntil = Time.time + 1200f; // 20 minutes between boardings
        Board(p, false);
    }

    private static float s_nextCheck, s_quietUntil;

    /// <summary>The ship commands.</summary>
    public static void Commands()
    {
        FefAdmin.Add("ship", "Your ship's sheet: AC, hull, crew and what they add, upgrades.", false).Local =
            a => FefAdmin.Out(Sheet(ShipOf(Player.m_localPlayer)));
        FefAdmin.With(FefAdmin.Add("ship upgrade", "Fit out the ship you stand on: hull (iron, fine wood) or sails (linen, fine wood).", false),
                      FefArg.Text, "hull|sails", true).Local = a => FefAdmin.Out(Upgrade(Player.m_localPlayer, string.Join(" ", a)));
        FefAdmin.Add("ship board", "DM: raiders board the ship you're on.", true).Local =
            a => FefAdmin.Out(Board(Player.m_localPlayer, true));
    }
}

// --- the system's patches: hull blows are attacks; crew rows and fills the sails ---

/// <summary>Sail thrust is raised by the crew and by fine linen sails.</summary>
[HarmonyPatch(typeof(Ship), nameof(Ship.GetSailForce))]
public static class FefNaval_Sail_Patch
{
    static void Postfix(Ship __instance, ref Vector3 __result)
    {
        // On any exception the force stays as the game computed it.
        try { __result = __result * FefNaval.SailMult(__instance); }
        catch { /* never in the way of the game */ }
    }
}

/// <summary>Rowing is raised by the crew aboard before the sea moves (backward force only).</summary>
[HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
public static class FefNaval_Row_Patch
{
    private static readonly System.Collections.Generic.Dictionary<int, float> s_base = new System.Collections.Generic.Dictionary<int, float>();

    public static float Base(Ship s)
        => s != null && s_base.TryGetValue(s.GetInstanceID(), out float f) ? f : 0f;

    static void Prefix(Ship __instance)
    {
        // a ship's straight rowing force as the game set it (the first fixed update seen)
        int key = __instance.GetInstanceID();
        // The first m_backwardForce seen for a ship instance is its base. The multiplier is
        // applied to that base each update, so it never compounds.
        if (!s_base.TryGetValue(key, out float baseF))
        {
            baseF = __instance.m_backwardForce;
            s_base[key] = baseF;
            if (s_base.Count > 256) s_base.Clear();
        }
        float mult = 1f;
        // If the crew count throws, the base force is restored.
        try { mult = FefNaval.RowMult(__instance); } catch { }
        __instance.m_backwardForce = baseF * mult;
    }
}

/// <summary>Hostile strokes on the hull: an attack roll vs the ship's AC first, then the
/// 30% cut for a reinforced hull.</summary>
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
public static class FefNaval_Hull_Patch
{
    static bool Prefix(WearNTear __instance, HitData hit)
    {
        if (__instance == null || hit == null) return true;
        var s = __instance.GetComponent<Ship>();
        if (s == null) return true;   // not a hull (a tower, a door...): the game as it was
        try
        {
            // Roll first: a glancing blow returns false, so the game's Damage never runs.
            if (!FefNaval.RollAgainstShip(s, hit)) return false; // the blow glances off
            // Only a landed blow on a reinforced hull is cut to 70%.
            if (FefNaval.Has(s, FefNaval.ZHull)) hit.m_damage.Modify(FefNaval.HullDamage);
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("naval: " + e.Message); }
        // After an exception the blow still reaches the game's Damage.
        return true;
    }
}

/// <summary>Boarding actions: the occasional quiet raid on the local player's ship.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class FefNaval_Tick_Patch
{
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;   // the local player's ship only
        try { FefNaval.Tick(__instance); }
        catch (Exception e) { Jotunn.Logger.LogWarning("naval: " + e.Message); }
    }
}
