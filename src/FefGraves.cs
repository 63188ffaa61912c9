/*
 * Records player deaths on a shared list of the fallen. When the Graves setting is on and the
 * dying character is the local player, OnDeath builds a line with name, level, place and day. It
 * stores the line under the first free key g1, g2, … of the "_graves" realm through FefRealmPlus.
 * Text reads that realm's entries back from FefRealmPlus.Memory in numeric key order. A Harmony
 * prefix on Player.OnDeath calls OnDeath and swallows any exception.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
  /// <summary>
  /// Graves: when a character dies, their name, level, place and day go on a shared list of the fallen.
  /// [3 Realm Forge] Graves (off by default). Read with fef campaign graves.
  /// </summary>
  public static class FefGraves
  {
    public static ConfigEntry<bool> On;
    public static void Init(ConfigFile cfg) { On = cfg.Bind("3 Realm Forge", "Graves", false, FairyRacePlugin.AdminOnly("When a character dies, their name and level are remembered on a list of the fallen (fef campaign graves).")); }
    public const string Realm = "_graves";

    public static void OnDeath(Player p)
    {
      // Checking for the local player means a client records only its own character's death, not
      // the copies of other players it simulates.
      if (!(On != null && On.Value) || p == null || p != Player.m_localPlayer) return;
      var near = FefRealm.InstanceAt(p.transform.position);
      string where = near != null ? near.Realm.Name : "the wilds";
      string line = $"{p.GetPlayerName()}, level {PlayerLevel.Level(p)}, fell in {where} on day {(EnvMan.instance != null ? EnvMan.instance.GetDay() : 0)}";
      // The scan starts at 1 and takes the first unused slot: with g1 to g3 stored, n becomes 4,
      // and if only g2 were missing, the line would go into g2.
      int n = 1; while (FefRealmPlus.Get(Realm, "g" + n) != null) n++;
      FefRealmPlus.Send($"set|{Realm}|g{n}|{FefRep.Clean(line)}");
      FefCampaign.Log("CAMPAIGN", line + ".");
    }

    public static string Text()
    {
      if (!FefRealmPlus.Memory.TryGetValue(Realm, out var g) || g.Count == 0) return "No one has fallen." + (On != null && !On.Value ? " ([3 Realm Forge] Graves is off.)" : "");
      // Substring(1) drops the leading 'g' so keys sort as numbers, putting g10 after g9 instead
      // of before g2 as string order would.
      return "The fallen:\n" + string.Join("\n", g.OrderBy(kv => FefRep.I(kv.Key.Substring(1))).Select(kv => "  " + kv.Value));
    }
  }

  [HarmonyPatch(typeof(Player), "OnDeath")]
  public static class FefGraves_Death_Patch
  {
    static void Prefix(Player __instance) { try { FefGraves.OnDeath(__instance); } catch { } }
  }
}
