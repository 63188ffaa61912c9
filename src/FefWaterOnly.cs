using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
  /// "Water-only" spawned creatures - sea entries of the lineup that are
  /// built on the Serpent. They are kept swimming, allowed to hunt from the
  /// water, and given a deep-water check sized to their body.
  public static class FefWaterOnly
  {
    /// Does this creature need to be in the sea? Sea entries whose first
    /// base is the Serpent, except the PurpleWorm. Shared by the spawn gate
    /// and AI setup so the two can't disagree about what counts as water-only.
    public static bool IsWaterOnly(FefMonsterDef d)
    {
      // Serpent must be the first base. A later Serpent base doesn't count.
      return d != null && d.Sea && d.Id != "PurpleWorm"
        && d.Bases != null && Array.IndexOf(d.Bases, "Serpent") == 0;
    }

    /// Everything a fresh water-only creature needs on the prefab: swimming
    /// on the Character itself, AI that stays in the water and looks for
    /// targets from there, and a deep-water check sized to this creature's
    /// body (FefDeepWater).
    public static void Apply(GameObject prefab, FefMonsterDef d)
    {
      if (!IsWaterOnly(d) || prefab == null) return;
      Character c = prefab.GetComponent<Character>();
      if (c != null)
      {
        c.m_canSwim = true;
        c.m_flying = false;
        c.m_tolerateWater = true;
      }
      // keeps the Merfolk just under the surface
      if (c != null && d.Id == "Merfolk") c.m_swimDepth = 0.1f;
      // The Aboleth swims a little deeper than the Merfolk.
      if (c != null && d.Id == "Aboleth") c.m_swimDepth = 0.3f;
      // the Kraken must not open with its taunt
      if (d.Id == "Kraken") DropTaunt(prefab);
      BaseAI baseAI = prefab.GetComponent<BaseAI>();
      if (baseAI != null) baseAI.m_avoidWater = false;
      // stay off land
      MonsterAI m = prefab.GetComponent<MonsterAI>();
      if (m != null) m.m_avoidLand = true;
      // come and look for targets instead of waiting to be alerted
      if (m != null)
      {
        m.m_fleeIfNotAlerted = false;
        // Only raises the range, to at least 30. It never lowers a larger prefab value.
        m.m_alertRange = Mathf.Max(m.m_alertRange, 30f);
      }
      float halfLength = HalfLengthOf(d);
      if (halfLength > 0f)
      {
        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        if (ai != null)
        {
          ai.m_fleeIfNotAlerted = false;
          // sense range grows with the body for the smaller creatures
          if (d.Scale < 2f) ai.m_alertRange = Mathf.Max(ai.m_alertRange, 14f + halfLength * 3f);
        }
        // Not added twice when the prefab already carries one.
        if (prefab.GetComponent<FefDeepWater>() == null)
        {
          FefDeepWater dw = prefab.AddComponent<FefDeepWater>();
          dw.HalfLength = halfLength;
          dw.SenseRange = 14f + halfLength * 3f;
          // Example: half length 8 gives 4.5, which is capped at 3.5 for scale 2+. A GiantShark at
          // scale 1 gives 2.53. The result never falls below 2.
          dw.MinDepth = Mathf.Clamp(halfLength * 0.5625f, 2f, KrakenMinDepth(d));
        }
      }
    }

    /// Upper bound of the minimum water depth: 3.5 for the big (scale 2+)
    /// bodies, 4.5 for the rest.
    public static float KrakenMinDepth(FefMonsterDef d)
    {
      return d.Scale >= 2f ? 3.5f : 4.5f;
    }

    /// Removes every default item whose attack plays the "taunt" animation,
    /// so the creature doesn't open with it.
    public static void DropTaunt(GameObject prefab)
    {
      Humanoid h = prefab.GetComponent<Humanoid>();
      if (h == null || h.m_defaultItems == null) return;
      var keep = new List<GameObject>();
      foreach (GameObject obj in h.m_defaultItems)
      {
        Attack a = obj != null ? obj.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        // Items with no attack, and null entries, are kept.
        if (a == null || a.m_attackAnimation != "taunt") keep.Add(obj);
      }
      h.m_defaultItems = keep.ToArray();
    }

    /// Half the creature's length for the deep-water depth/sense check;
    /// 0 (skip the check) for everything else.
    public static float HalfLengthOf(FefMonsterDef d)
    {
      if (!IsWaterOnly(d)) return 0f;
      // Big bodies start at 8 and grow only above scale 2.2. Scale 4.4 gives 16, and scale 2 still
      // gives 8.
      if (d.Scale >= 2f) return 8f * Mathf.Max(1f, d.Scale / 2.2f);
      switch (d.Id)
      {
        case "GiantShark": return 4.5f * d.Scale;
        case "Plesiosaurus": return 2.5f * d.Scale;
        case "Aboleth": return 6f * d.Scale;
        // Other water-only ids get 0, so Apply adds no FefDeepWater to them.
        default: return 0f;
      }
    }
  }

  /// Drops destroyed (null) weak spots from the array before it is searched.
  [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.FindWeakSpotIndex))]
  public static class Character_FindWeakSpotIndex_DropDestroyed
  {
    private static void Prefix(Character __instance)
    {
      WeakSpot[] spots = __instance.m_weakSpots;
      if (spots == null || spots.Length == 0) return;
      // The array is rebuilt only when a null is found, so the usual case allocates nothing.
      for (int i = 0; i < spots.Length; ++i)
      {
        if (spots[i] == null)
        {
          __instance.m_weakSpots = spots.Where(x => x != null).ToArray();
          return;
        }
      }
    }

    /// How many of this character's weak spots are destroyed (null).
    public static int NullWeakSpots(Character c)
    {
      return c != null && c.m_weakSpots != null ? c.m_weakSpots.Count(x => x == null) : 0;
    }
  }
}
