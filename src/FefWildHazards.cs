using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
// ============================================================
// FefWildHazards.cs - DMG wilderness survival hazards on the
// game's own biome terrain:
//   * Deep North and mountains - frigid water: swimming -> CON
//     saves vs exhaustion each interval (the DMG's frigid water)
//   * Deep North - thin ice: at water level on the ground, not
//     on a boat -> DEX save; failed = the ice gives way, you
//     plunge into the water: frost damage, wet and cold
//   * Ashlands - extreme heat: outdoors, unsheltered, not
//     swimming -> CON saves (DC 5, +1 each further save) for
//     exhaustion
//   * Above the tree line - thin air: alpine exertion (>= 200 m)
//     -> CON saves; Goliaths acclimatise
// Cold- and fire-resistant characters, shelter (heat) and
// interiors are exempt. Admin toggle + interval.
// ============================================================
namespace FairyRace
{
public static class FefWildHazards
{
    public static ConfigEntry<bool>  Enabled;
    public static ConfigEntry<float> Seconds;

    public const float ThinAirY = 200f;

    /// <summary>
    /// Hazards ride on the exhaustion system: if FefExhaustion is off, no hazard ever ticks,
    /// whatever this toggle says. A null Enabled (Init not run) counts as on.
    /// </summary>
    public static bool On => (Enabled == null || Enabled.Value) && FefExhaustion.On;

    public static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("2 House Rules", "WildernessHazards", true, FairyRacePlugin.AdminOnly(
            "DMG wilderness hazards: frigid water and thin ice (Deep North, mountains), extreme heat (Ashlands) and thin air on the peaks call for saves against exhaustion."));
        Seconds = cfg.Bind("2 House Rules", "WildernessHazardSeconds", 90f, FairyRacePlugin.AdminOnly(
            "Seconds between saves while a wilderness hazard lasts (the DMG's is an hour)."));
    }

    /// <summary>
    /// Floored at 5 s so a tiny or negative config value cannot fire a save every tick; unset falls
    /// back to 90 s.
    /// </summary>
    static float Every => Seconds == null ? 90f : Mathf.Max(5f, Seconds.Value);

    public static bool Resists(Player p, HitData.DamageType t)
    {
        var r = p.GetDamageModifiers().GetModifier(t);
        return r == HitData.DamageModifier.Resistant || r == HitData.DamageModifier.VeryResistant
            || r == HitData.DamageModifier.Immune;
    }

    // The hazard for the player's current spot, or null (none inside a realm instance).
    public static string HazardAt(Player p)
    {
        if (p == null || p.IsDead()) return null;
        // Checked before biome lookup: realm instances stand in the world but take no terrain
        // hazards.
        if (FefRealm.InstanceAt(p.transform.position) != null) return null;
        Vector3 at = p.transform.position;
        Heightmap.Biome b = Heightmap.FindBiome(at);
        // Order sets priority: swimming in cold water wins over thin ice, heat and thin air, so
        // one spot yields one hazard only.
        bool water = b == Heightmap.Biome.DeepNorth || b == Heightmap.Biome.Mountain;
        if (p.IsSwimming() && water) return "frigid water";
        // Thin ice is "on the ground within 1.2 m of sea level" in the Deep North; standing on a
        // ship deck near water level is excluded.
        if (b == Heightmap.Biome.DeepNorth && p.IsOnGround() && !p.InInterior()
            && ZoneSystem.instance != null && Mathf.Abs(at.y - ZoneSystem.instance.m_waterLevel) < 1.2f
            && p.GetStandingOnShip() == null)
            return "thin ice";
        if (b == Heightmap.Biome.AshLands && !p.InInterior() && !p.InShelter() && !p.IsSwimming())
            return "extreme heat";
        // Thin air needs no biome: any point at or above 200 m outside an interior counts, after
        // the biome hazards have had their turn.
        if (at.y >= ThinAirY && !p.InInterior())
            return "thin air";
        return null;
    }

    public static string LastLine = "", LastHazard = "";
    static int s_heatDc = 5;

    // A save against the hazard. true = endured. Failures land exhaustion (thin ice:
    // a plunge); the defences (frost resistance in frigid water, fire resistance in
    // extreme heat, Goliaths in thin air) pass.
    public static bool Save(Player p, string hazard, int dc)
    {
        Saves++;
        LastHazard = hazard;
        string roll; bool ok;
        if (hazard == "frigid water" && Resists(p, HitData.DamageType.Frost)) { ok = true; roll = "resistant to cold"; }
        else if (hazard == "extreme heat" && Resists(p, HitData.DamageType.Fire)) { ok = true; roll = "resistant to fire"; }
        else if (hazard == "thin air" && Race.Get(p) == "Goliath") { ok = true; roll = "acclimatised (Goliath)"; }
        else if (hazard == "thin ice") ok = FefSaves.PlayerSave(p, Abil.DEX, dc, false, "thin ice", out roll);
        else ok = FefSaves.PlayerSave(p, Abil.CON, dc, false, hazard, out roll);
        LastLine = Cap(hazard) + ": " + roll;
        // Thin ice never adds exhaustion; its failure is the plunge, and it does not count toward
        // Fails.
        if (hazard == "thin ice")
        {
            if (!ok) Plunge(p);
            p.Message(MessageHud.MessageType.Center, FefLoc.L(ok
                ? "The ice cracks under you - you leap clear. (" + roll + ")"
                : "The ice gives way! You plunge into the freezing water. (" + roll + ")"));
            return ok;
        }
        p.Message(MessageHud.MessageType.TopLeft, FefLoc.L((ok ? "You endure the " : "The ") + hazard
            + (ok ? ": " : " wears you down: ") + roll));
        if (!ok) { Fails++; FefExhaustion.Add(p, 1, hazard); }
        return ok;
    }

    // Through the ice: frost damage, then wet and cold.
    static void Plunge(Player p)
    {
        Plunges++;
        var hit = new HitData { m_point = p.GetCenterPoint() };
        // Frost scales with level: e.g. level 8 gives 6 + 8 * 0.5 = 10 frost.
        hit.m_damage.m_frost = 6f + PlayerLevel.Level(p) * 0.5f;
        p.Damage(hit);
        var se = p.GetSEMan();
        se?.AddStatusEffect(SEMan.s_statusEffectWet, true, 0, 0f, -1);
        se?.AddStatusEffect(SEMan.s_statusEffectCold, true, 0, 0f, -1);
    }

    static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

    public static void Tick(Player p)
    {
        // Tick runs from every Player.Update but does its work at most once a second, so s_in
        // counts whole seconds.
        if (Time.time < s_tick) return;
        s_tick = Time.time + 1f;
        // While off (or during a self-test that does not want hazards) the state resets, so
        // turning it back on starts a fresh interval.
        if (!On || (FairySelfTest.Running && !TestOn)) { s_hazard = null; s_in = 0f; return; }
        string now = HazardAt(p);
        if (now != s_hazard)
        {
            s_hazard = now; s_in = 0f;
            // Heat DC climbs only while the heat lasts; leaving it, even briefly, resets the DC to
            // 5.
            if (now != "extreme heat") s_heatDc = 5;
        }
        if (now == null) return;
        s_in += 1f;
        // Thin ice checks twice as often (45 s at the default 90), but line 136 then lets only
        // about 35% of those checks become a save.
        float every = now == "frigid water" ? Every : now == "thin ice" ? Every * 0.5f : Every;
        if (s_in < every) return;
        s_in = 0f;
        if (now == "thin ice" && UnityEngine.Random.value > 0.35f) return;   // not every loop is fatal
        // Heat DC goes 5, 6, 7... with each save taken; every other hazard uses DC 10.
        int dc = now == "extreme heat" ? s_heatDc++ : 10;
        Save(p, now, dc);
    }

    static string s_hazard; static float s_in, s_tick;
    public static int Saves, Fails, Plunges;
    public static bool TestOn;       // the self-test exercises
}

[HarmonyPatch(typeof(Player), "Update")]
public static class FefWildHazards_Tick_Patch
{
    static void Postfix(Player __instance)
    {
        // Only the local player is driven here; the static s_hazard/s_in state holds one player's
        // timer.
        if (__instance != Player.m_localPlayer) return;
        try { FefWildHazards.Tick(__instance); }
        catch (Exception e) { Jotunn.Logger.LogWarning("hazards: " + e.Message); }
    }
}
}
