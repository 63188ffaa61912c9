/*
 * Two Harmony patches for tamed-creature scaling. After a creature is tamed, the nearest player
 * within 30 units is stored as its owner on the creature's network object. Before damage is
 * applied, a non-player attacker's damage is multiplied by the scale stored on its network object.
 */
using System;
using System.Security.Cryptography;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace FairyRace;

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class FefPetScaling_Damage_Patch
{
	private static void Prefix(HitData hit)
	{
		try
		{
			Character character = hit?.GetAttacker();
			if ((UnityEngine.Object)character == (UnityEngine.Object)null || character.IsPlayer() || (UnityEngine.Object)character.m_nview == (UnityEngine.Object)null || !character.m_nview.IsValid())
			{
				return;
			}
			float damageScale = character.m_nview.GetZDO().GetFloat(FefPetScaling.ZDmg, 1f);
			// A stored scale of about 1 or less, including the default of 1 when none is stored,
			// leaves the hit unchanged, as does FefPetScaling.On being false.
			if (damageScale > 1.001f && FefPetScaling.On)
			{
				hit.m_damage.Modify(damageScale);
			}
		}
		catch
		{
		}
	}
}
[HarmonyPatch(typeof(Tameable), "Tame")]
public static class FefPetScaling_Tame_Patch
{
	private static void Postfix(Tameable __instance)
	{
		try
		{
			ZNetView component = ((Component)__instance).GetComponent<ZNetView>();
			Player closestPlayer = Player.GetClosestPlayer(((Component)__instance).transform.position, 30f);
			// An owner already stored is never replaced, and nothing is stored when no player is
			// within range.
			if ((UnityEngine.Object)component != (UnityEngine.Object)null && component.IsValid() && (UnityEngine.Object)closestPlayer != (UnityEngine.Object)null && component.GetZDO().GetLong(FefPetScaling.ZOwner, 0L) == 0L)
			{
				component.GetZDO().Set(FefPetScaling.ZOwner, closestPlayer.GetPlayerID());
			}
		}
		catch
		{
		}
	}
}
