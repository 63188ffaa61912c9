/*
 * Plain data holders for SRD item and enchantment definitions. SrdItemDef derives its prefab,
 * token and status-effect names from Id.
 */
using System;
using System.Collections.Generic;

namespace FairyRace
{
	/// <summary>
	/// Definition of one SRD item.
	/// </summary>
	public class SrdItemDef
	{
		/// <summary>
		/// Only Desc starts as ""; Id and Name start null, and Token throws while Id is null.
		/// </summary>
		public string Id, Name, Desc = "";
		public string Prefab { get { return "FEF_SRD_" + Id; } }
		/// <summary>
		/// For example, Id "PotionHealing" gives Prefab "FEF_SRD_PotionHealing", Token
		/// "fef_srd_potionhealing" and SEName "SE_FefSrd_PotionHealing".
		/// </summary>
		public string Token { get { return "fef_srd_" + Id.ToLowerInvariant(); } }
		public string SEName { get { return "SE_FefSrd_" + Id; } }

		public string Rarity = "uncommon";
		public string Station = "piece_workbench";
		public int StationLevel = 1;
		public string Recipe = "";
		public int Tier = 1;
		public string Category = "";

		public SrdKind Kind;
		public string[] Bases;
		public Dictionary<Abil, int> SetsScore = new Dictionary<Abil, int>();
		public string[] Immune = new string[0];
		public Dictionary<Abil, int> AddsScore = new Dictionary<Abil, int>();
		public Action<SE_Stats> Stats;
		public float Ttl;
		public int SaveBonus;

		public string Rider;
		public float RiderAmount;
		public float MissChance;
		public float PushMult;
		public bool SneakInvisible;

		public Action<Player, SrdItemDef> OnUse, OnEnd;
		public Func<Player, SrdItemDef, bool> TryUse;
		public FairyAbility? Spell;
		public FairyAbility? Spell2;
		public int Charges;
		public bool ConsumeWhenEmpty;
		public bool WearCharged;
		public string ThrowType;
		/// <summary>
		/// Only ThrowRadius gets the default of 3; ThrowDamage starts at 0.
		/// </summary>
		public float ThrowDamage, ThrowRadius = 3f;
		public string ThrowEffect;
		public bool UndeadOnly;

		public float Food, FoodStamina, FoodEitr;
		public float FoodBurn = 1200f, FoodRegen = 1f;
		public string Ench;
	}

	public class SrdEnch
	{
		/// <summary>
		/// All three start null, unlike SrdItemDef.Desc.
		/// </summary>
		public string Id, Name, Desc;
		public EnchTarget Target;
		public int Plus;
		public string AddType;
		public float AddFrac;
		public float LifeSteal;
		public float InstantKill, ArmorFlat;
		public float SlayerMult = 1f;
		public string[] SlayerMatch = new string[0];
		public string Resist;
		public bool NoMovePenalty;
		public int Tier = 2;
		public string Rarity = "rare";
	}
}
