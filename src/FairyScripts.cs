/*
 * Registers stamina-cost settings and a Spellcasting skill, prices each spell's stamina from its
 * level scaled down by that skill, and patches FairyTraits.CastByAbility to charge that stamina.
 * Only the local player's outermost cast is checked and charged; the shared counter s_depth tells
 * it apart from casts made while another is still running. The Prefix refuses a cast the player
 * can't afford and increments the counter, and the Finalizer decrements it and charges only a cast
 * that reported spending. After charging, it sets FefAbilityStamina.SpellPaid and records
 * LastPaid. FefSpell holds one spell's data and averages its dice string.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
	public static class FefSpellcastingSkill
	{
		public const string Identifier = "alvovex.fifthedition.spellcasting";
		public static Skills.SkillType Type;
		public static ConfigEntry<bool> Enabled;
		public static ConfigEntry<float> CantripCost;
		public static ConfigEntry<float> BaseCost;
		public static ConfigEntry<float> PerLevelCost;
		public static ConfigEntry<float> MaxReduction;
		/// <summary>
		/// Number of local-player CastByAbility calls now on the stack; 0 means the next call is
		/// the outermost one.
		/// </summary>
		internal static int s_depth;

		public static void Init(ConfigFile cfg)
		{
			Enabled = cfg.Bind("2 House Rules", "SpellsCostStamina", true, FairyRacePlugin.AdminOnly("Casting a spell costs stamina like a weapon attack (and can't start without enough)."));
			CantripCost = cfg.Bind("2 House Rules", "SpellStaminaCantrip", 8f, FairyRacePlugin.AdminOnly("Stamina for a cantrip."));
			BaseCost = cfg.Bind("2 House Rules", "SpellStaminaBase", 10f, FairyRacePlugin.AdminOnly("Stamina for a 1st-level spell."));
			PerLevelCost = cfg.Bind("2 House Rules", "SpellStaminaPerLevel", 2f, FairyRacePlugin.AdminOnly("Extra stamina per spell level above 1st."));
			MaxReduction = cfg.Bind("2 Rules", "SpellcastingSkillMaxStaminaReduction", 0.5f, FairyRacePlugin.AdminOnly("How much less stamina spells cost at Spellcasting skill 100 (0.5 = half). 0 turns the skill's effect off."));
			try
			{
				// If this throws, Type keeps its prior value, and StaminaFactor and the Finalizer
				// skip the skill while it equals None.
				Type = SkillManager.Instance.AddSkill(new Jotunn.Configs.SkillConfig
				{
					Identifier = Identifier,
					Name = "Spellcasting",
					Description = "Casting spells. Higher skill means spells use less stamina.",
					Icon = FairyEmbeddedIcons.GetSprite("icon_spell_magicmissile"),
					IncreaseStep = 1f
				});
			}
			catch (Exception ex) { Jotunn.Logger.LogWarning("Spellcasting skill not registered: " + ex.Message); }
		}

		// 1.0 at skill 0 down to 1 - MaxReduction at skill 100 (linear).
		public static float StaminaFactor(Player p)
		{
			if (p == null || Type == Skills.SkillType.None || MaxReduction == null) return 1f;
			// With MaxReduction 0.5 and a skill factor of 0.5, Lerp(1, 0.5, 0.5) gives 0.75.
			return Mathf.Lerp(1f, 1f - Mathf.Clamp01(MaxReduction.Value), p.GetSkillFactor(Type));
		}

		public static float Cost(Player p, FairyAbility a)
		{
			// A zero cost means the Prefix never blocks, but a spent cast still raises the skill
			// and sets SpellPaid.
			if (Enabled == null || !Enabled.Value) return 0f;
			int level = SpellAccess.SpellLevel(a);
			// With the defaults, a level 3 spell costs 10 + 2 × 2 = 14 and a cantrip costs 8; a
			// factor of 0.75 turns 14 into 10.5.
			float baseCost = level <= 0 ? CantripCost.Value : BaseCost.Value + Mathf.Max(0, level - 1) * PerLevelCost.Value;
			return Mathf.Max(0f, baseCost) * StaminaFactor(p);
		}
	}

	/// Casting a spell costs, and grants XP in, Spellcasting. Two-phase so the cost reads as the
	/// stamina you just burned (like a melee weapon attack): a spell you can't pay can't be
	/// started, and one that's rejected for targeting costs nothing.
	[HarmonyPatch(typeof(FairyTraits), "CastByAbility")]
	public static class FefSpellcasting_Cast_Patch
	{
		public static bool LastBlocked;
		public static float LastPaid = -1f;

		/// <summary>
		/// Counted marks that s_depth was incremented, Outer that this was the outermost call, Ran
		/// that the stamina check passed, and Cost is the price worked out up front.
		/// </summary>
		public struct State { public bool Counted, Outer, Ran; public float Cost; }

		static bool Prefix(FairyTraits __instance, FairyAbility ability, out State __state)
		{
			__state = default;
			var player = __instance != null ? __instance.GetComponent<Player>() : null;
			// Other players and free casts leave Counted false, so the Finalizer touches neither
			// depth nor stamina.
			if (player == null || player != Player.m_localPlayer || __instance.DebugFreeCast) return true;
			__state.Counted = true;
			__state.Outer = FefSpellcastingSkill.s_depth++ == 0;
			if (!__state.Outer) return true;   // only the player's own cast consumes; nested (AoE) effects pass through
			LastBlocked = false;
			__state.Cost = FefSpellcastingSkill.Cost(player, ability);
			// Cleared so only a cast that sets LastCastSpent again gets charged; a cast rejected
			// for targeting leaves it false.
			__instance.LastCastSpent = false;
			// Returning false skips the original, but the Finalizer still runs and undoes the
			// depth increment; Ran stays false, so nothing is charged.
			if (__state.Cost > 0f && !player.HaveStamina(__state.Cost)) { Hud.instance?.StaminaBarEmptyFlash(); LastBlocked = true; return false; }
			__state.Ran = true;
			return true;
		}

		static Exception Finalizer(FairyTraits __instance, Exception __exception, State __state)
		{
			if (!__state.Counted) return __exception;
			// Clamped so the counter can't go negative.
			FefSpellcastingSkill.s_depth = Mathf.Max(0, FefSpellcastingSkill.s_depth - 1);
			if (!__state.Outer || !__state.Ran) return __exception;
			try
			{
				var player = __instance.GetComponent<Player>();
				// Nothing is charged when the cast threw or didn't report spending.
				if (__exception == null && __instance.LastCastSpent && player != null)
				{
					if (__state.Cost > 0f) player.UseStamina(__state.Cost);
					FefAbilityStamina.SpellPaid = true;   // defer the following CooldownAbility's stamina debit
					LastPaid = __state.Cost;
					if (FefSpellcastingSkill.Type != Skills.SkillType.None) player.RaiseSkill(FefSpellcastingSkill.Type, 1f);
				}
			}
			catch (Exception ex) { Jotunn.Logger.LogWarning("Spell stamina: " + ex.Message); }
			return __exception;
		}
	}

	public class FefSpell
	{
		public FairyAbility Id;
		public string Key, Name, School = "Evocation", Desc = "";
		public int Level;
		public string[] Classes = Array.Empty<string>();
		public TargetShape Shape = TargetShape.Self;
		public float Range, Cone = 25f, Radius;
		public Dmg5 Damage;
		public string Dice;                        // eg "8d6", "2d10", "1d6+1d8"
		public bool HalfOnSave = true;
		public Abil? Save;
		public bool AutoHit, SpellAttack;
		public Cond? Condition;
		public float CondSeconds;
		public bool RepeatSave;
		public float Duration;
		public bool Concentration, Ritual;
		public FefVisuals.Pose Pose;
		public bool Custom, Enabled = true;
		public string Component;
		public System.Action<Player, FefSpell, Character, Vector3> ApiCast;

		/// Roll-mean of the dice.
		public float Avg() {
			if (string.IsNullOrEmpty(Dice)) return 0f;
			float a = 0f;
			foreach (string t in Dice.Replace(" ", "").Split('+')) {
				int d = t.IndexOf('d');
				// Terms without 'd' are flat bonuses, and unparsable parts add 0.
				if (d < 0) { float.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float flat); a += flat; }
				else { int.TryParse(t.Substring(0, d), out int n); int.TryParse(t.Substring(d + 1), out int sides); a += n * (sides + 1) / 2f; }
			}
			// "8d6" gives 8 × 3.5 = 28, and "1d6+1d8" gives 3.5 + 4.5 = 8.
			return a;
		}
	}
}
