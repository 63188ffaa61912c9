using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
  /// <summary>
  /// Night market: at night, for a notorious character, towns, villages, markets and ports
  /// apply a price multiplier of 0.85.
  /// </summary>
  public static class FefNightMarket
  {
    public static bool TestNight;

    public static float PriceMul(string realm)
    {
      // An empty or null realm name means no place to price, so the price is left unchanged.
      if (string.IsNullOrEmpty(realm)) return 1f;
      if (!FefRep.Notorious) return 1f;
      bool night = TestNight || (EnvMan.instance != null && EnvMan.IsNight());
      if (!night) return 1f;
      var it = FefRealm.Find(realm)?.Realm;
      string kind = it?.Site?.Kind ?? "", id = it?.Site?.Id ?? "";
      // Towns and villages match on the site kind, markets and ports on the site id. A match gives
      // 0.85, so 100 coins become 85; everything else stays at 1.
      bool market = kind == "town" || kind == "village" || id.Contains("market") || id.Contains("port");
      return market ? 0.85f : 1f;
    }
  }
}
