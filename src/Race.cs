/*
 * Holds data records for race models and hides chest and leg armour on the local player when a
 * race model is active. Harmony prefixes on VisEquipment.SetChestItem and SetLegItem both call
 * FefArmourHide.Prefix, which clears the item hash so nothing is equipped visually.
 * FefArmourHide.Tick compares the current active state with the last one it applied and calls
 * FefGearHide.Refresh only when that state or the player changes.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
	public static partial class RaceModel
	{
		public sealed class Row
		{
			public readonly string Race,
				Male,
				Female,
				Bundle,
				Forearm;

			/// <summary>
			/// Missing names are derived from the race, so race "Elf" gives male "FEF_Race_Elf_M"
			/// and female "FEF_Race_Elf_F", and a missing bundle falls back to RaceModel.Bundle.
			/// </summary>
			public Row(
				string race,
				string male = null,
				string female = null,
				string bundle = null,
				string forearm = "spread"
			)
			{
				Forearm = forearm;
				Race = race;
				Male = male ?? "FEF_Race_" + race + "_M";
				Female = female ?? "FEF_Race_" + race + "_F";
				Bundle = bundle ?? RaceModel.Bundle;
			}
		}

		public sealed class WingTable
		{
			/// <summary>
			/// Each outer array has 15 slots whose inner arrays stay null until something assigns
			/// them.
			/// </summary>
			public readonly Vector3[][] Rest = new Vector3[15][];
			public readonly Vector3[][] Folded = new Vector3[15][];
			public readonly Vector3[][] Spread = new Vector3[15][];
			public float Hz,
				Upper,
				Fore,
				Hand,
				ForeLag,
				HandLag,
				Bias,
				Blend,
				SweepUpper,
				SweepFore,
				SweepHand,
				Roll;
			public Vector3[][] FoldedBase;
		}

		public sealed class WaistHideRow
		{
			public float Lo,
				Hi;
			public string[] Bones;
		}

		private struct WaistFrame
		{
			public Vector3 pH,
				u,
				fw;
			public float ks;
			public bool ok;
		}

		public struct SetStat
		{
			public Vector3 Centroid,
				Extent;
			public int Count;
		}
	}

	public static class FefArmourHide
	{
		private static bool s_applied,
			s_appliedSet;
		private static Player s_player;

		/// <summary>
		/// True only when armour hiding is enabled, the player has a non-empty race, and PrefabFor
		/// finds a prefab for that race and the current model index.
		/// </summary>
		public static bool Active(Player p)
		{
			if (
				!RaceModel.HideArmour
				|| p == null
				|| p.m_visEquipment == null
			)
				return false;
			string race = Race.Get(p);
			if (string.IsNullOrEmpty(race))
				return false;
			return RaceModel.PrefabFor(race, p.m_visEquipment.m_modelIndex) != null;
		}

		internal static void Prefix(VisEquipment ve, ref int itemHash)
		{
			Player player = Player.m_localPlayer;
			// Only the local player's own VisEquipment is changed, so other players still show
			// armour, and a hash already at 0 needs no change.
			if (itemHash == 0 || player == null || player.m_visEquipment != ve)
				return;
			if (Active(player))
				itemHash = 0;
		}

		public static void Tick(Player p)
		{
			if (p == null || p != Player.m_localPlayer)
				return;
			bool active = Active(p);
			// A new player object clears the applied flag, so the next check always refreshes for
			// that player.
			if (s_player != p)
			{
				s_player = p;
				s_appliedSet = false;
			}
			if (s_appliedSet && active == s_applied)
				return;
			s_appliedSet = true;
			s_applied = active;
			FefGearHide.Refresh(p);
		}

		/// <summary>
		/// Forces the next Tick to call Refresh even if the active state is unchanged.
		/// </summary>
		public static void Reset() => s_appliedSet = false;
	}

	[HarmonyPatch(typeof(VisEquipment), "SetChestItem")]
	public static class FefArmourHide_Chest
	{
		static void Prefix(VisEquipment __instance, ref int itemHash) =>
			FefArmourHide.Prefix(__instance, ref itemHash);
	}

	[HarmonyPatch(typeof(VisEquipment), "SetLegItem")]
	public static class FefArmourHide_Legs
	{
		static void Prefix(VisEquipment __instance, ref int itemHash) =>
			FefArmourHide.Prefix(__instance, ref itemHash);
	}

}
