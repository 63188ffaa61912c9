/*
 * Holds a fixed table that maps item names to Unity colors, grouped by comments into potions,
 * reagents, worn items, wondrous items, wands and staves, runes and trade goods. The table is
 * built once, when the class is first touched. The class has no methods, so readers index or
 * enumerate the dictionary directly. Many entries share the same color, so a color does not
 * identify an item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
	/// <summary>
	/// Per-item color for the SRD items, keyed by prefab short name.
	/// </summary>
	public static class FefSrdItemColors
	{
		/// <summary>
		/// Keys use the default case-sensitive string comparer, so "potionhealing" will not find
		/// "PotionHealing", unlike the lower-casing lookups in FefSrdItemModels. The indexer throws
		/// on a missing key, so TryGetValue is the way to probe. Each color uses the three-argument
		/// constructor, so alpha is 1 and channels are 0–1 floats; for example, (0.67, 0.12, 0.12)
		/// is about (171, 31, 31) on a 0–255 scale. A repeated key makes the initializer throw,
		/// which breaks static initialization for the whole class. The field is readonly, but the
		/// dictionary itself can still be changed at runtime.
		/// </summary>
		public static readonly Dictionary<string, Color> Main = new Dictionary<string, Color> {
			// --- potions ---
			{ "PotionHealing",       new Color(0.67f, 0.12f, 0.12f) },
			{ "PotionGreaterHealing",new Color(0.59f, 0.04f, 0.20f) },
			{ "PotionSuperiorHealing",new Color(0.67f, 0.12f, 0.27f) },
			{ "PotionSupremeHealing",new Color(0.75f, 0.27f, 0.51f) },
			{ "PotionClimbing",      new Color(0.51f, 0.35f, 0.20f) },
			{ "PotionWaterBreathing",new Color(0.12f, 0.59f, 0.67f) },
			{ "PotionHeroism",       new Color(0.59f, 0.51f, 0.12f) },
			{ "PotionFireResistance",new Color(0.67f, 0.43f, 0.12f) },
			{ "PotionColdResistance",new Color(0.43f, 0.67f, 0.75f) },
			{ "PotionLightningResistance",new Color(0.75f, 0.75f, 0.35f) },
			{ "PotionPoisonResistance",new Color(0.27f, 0.59f, 0.20f) },
			{ "PotionNecroticResistance",new Color(0.35f, 0.20f, 0.43f) },
			{ "PotionHillGiantStrength",new Color(0.98f, 0.82f, 0.59f) },
			{ "PotionFrostGiantStrength",new Color(0.98f, 0.82f, 0.59f) },
			{ "PotionFireGiantStrength",new Color(0.98f, 0.82f, 0.59f) },
			{ "PotionStormGiantStrength",new Color(0.98f, 0.82f, 0.59f) },
			{ "PotionInvulnerability",new Color(0.67f, 0.67f, 0.67f) },
			{ "PotionGaseousForm",   new Color(0.59f, 0.43f, 0.27f) },
			{ "PotionSpeed",         new Color(0.67f, 0.59f, 0.12f) },
			{ "PotionFlying",        new Color(0.67f, 0.75f, 0.75f) },
			{ "PotionInvisibility",  new Color(0.59f, 0.43f, 0.27f) },
			{ "PotionGrowth",        new Color(0.43f, 0.67f, 0.27f) },
			{ "PotionFireBreath",    new Color(0.75f, 0.27f, 0.04f) },
			{ "ElixirOfHealth",      new Color(0.59f, 0.43f, 0.27f) },
			{ "OilOfSlipperiness",   new Color(0.35f, 0.27f, 0.20f) },
			{ "OilOfSharpness",      new Color(0.59f, 0.43f, 0.27f) },
			{ "Antitoxin",           new Color(0.27f, 0.51f, 0.27f) },
			{ "BasicPoison",         new Color(0.27f, 0.43f, 0.12f) },
			{ "DustOfDisappearance", new Color(0.35f, 0.43f, 0.59f) },

			{ "PotionStoneGiantStrength", new Color(0.55f, 0.55f, 0.52f) },
			{ "PotionCloudGiantStrength", new Color(0.78f, 0.86f, 0.95f) },
			{ "PotionDiminution",    new Color(0.62f, 0.35f, 0.72f) },
			{ "PotionMindReading",   new Color(0.86f, 0.40f, 0.62f) },
			{ "PotionAnimalFriendship", new Color(0.55f, 0.40f, 0.22f) },
			{ "PotionVitality",      new Color(0.86f, 0.30f, 0.12f) },
			{ "PotionLongevity",     new Color(0.30f, 0.72f, 0.55f) },
			{ "PotionClairvoyance",  new Color(0.30f, 0.45f, 0.86f) },
			{ "PhilterOfLove",       new Color(0.90f, 0.35f, 0.50f) },
			{ "OilOfEtherealness",   new Color(0.70f, 0.75f, 0.80f) },
			// --- alchemical reagents ---
			{ "UniversalSolvent",    new Color(0.75f, 0.85f, 0.35f) },
			{ "SovereignGlue",       new Color(0.85f, 0.70f, 0.30f) },
			{ "AlchemistsFire",      new Color(0.67f, 0.43f, 0.12f) },   // grenade
			{ "Acid",                new Color(0.51f, 0.67f, 0.12f) },   // grenade
			{ "HolyWater",           new Color(0.82f, 0.82f, 0.82f) },   // grenade
			{ "Net",                 new Color(0.82f, 0.75f, 0.51f) },   // grenade
			{ "DustOfSneezing",      new Color(0.43f, 0.35f, 0.20f) },   // grenade
			{ "BallBearings",        new Color(0.59f, 0.59f, 0.59f) },   // grenade
			// --- worn items ---
			{ "BeltHillGiant",       new Color(0.51f, 0.35f, 0.20f) },
			{ "BeltFrostGiant",      new Color(0.27f, 0.35f, 0.43f) },
			{ "BeltFireGiant",       new Color(0.35f, 0.20f, 0.12f) },
			{ "BeltStormGiant",      new Color(0.12f, 0.20f, 0.35f) },
			{ "BeltDwarvenkind",     new Color(0.35f, 0.20f, 0.12f) },
			{ "GauntletsOgrePower",  new Color(0.51f, 0.35f, 0.27f) },
			{ "BootsSpeed",          new Color(0.43f, 0.20f, 0.12f) },
			{ "BootsElvenkind",      new Color(0.20f, 0.35f, 0.20f) },
			{ "BootsWinterlands",    new Color(0.51f, 0.35f, 0.27f) },
			{ "BootsLevitation",     new Color(0.27f, 0.27f, 0.43f) },
			{ "WingedBoots",         new Color(0.51f, 0.35f, 0.20f) },
			{ "SlippersSpiderClimbing", new Color(0.67f, 0.12f, 0.20f) },
			{ "BracersArchery",      new Color(0.51f, 0.35f, 0.20f) },
			{ "BracersDefense",      new Color(0.20f, 0.35f, 0.82f) },
			{ "GlovesMissileSnaring",new Color(0.51f, 0.35f, 0.27f) },
			{ "GlovesSwimmingClimbing",new Color(0.20f, 0.43f, 0.35f) },
			{ "CloakProtection",     new Color(0.20f, 0.27f, 0.35f) },
			{ "CloakDisplacement",   new Color(0.27f, 0.20f, 0.35f) },
			{ "CloakBat",            new Color(0.67f, 0.12f, 0.12f) },
			{ "CloakMantaRay",       new Color(0.12f, 0.27f, 0.35f) },
			{ "CloakArachnida",      new Color(0.67f, 0.12f, 0.12f) },
			{ "MantleSpellResistance",new Color(0.35f, 0.12f, 0.20f) },
			{ "RobeArchmagi",        new Color(0.27f, 0.20f, 0.51f) },
			{ "HeadbandIntellect",   new Color(0.90f, 0.67f, 0.20f) },
			{ "HelmBrilliance",      new Color(0.59f, 0.59f, 0.59f) },
			{ "GogglesNight",        new Color(0.12f, 0.51f, 0.20f) },
			{ "CircletWisdom",       new Color(0.82f, 0.82f, 0.82f) },
			{ "RingProtection",      new Color(0.51f, 0.67f, 0.75f) },
			{ "RingRegeneration",    new Color(0.90f, 0.67f, 0.20f) },
			{ "RingFireResistance",  new Color(0.90f, 0.67f, 0.20f) },
			{ "RingColdResistance",  new Color(0.82f, 0.82f, 0.82f) },
			{ "RingLightningResistance",new Color(0.82f, 0.82f, 0.51f) },
			{ "RingPoisonResistance",new Color(0.75f, 0.51f, 0.27f) },
			{ "RingNecroticResistance",new Color(0.51f, 0.27f, 0.67f) },
			{ "RingFreeAction",      new Color(0.90f, 0.67f, 0.20f) },
			{ "RingEvasion",         new Color(0.82f, 0.82f, 0.82f) },
			{ "RingJumping",         new Color(0.75f, 0.51f, 0.27f) },
			{ "RingSwimming",        new Color(0.27f, 0.75f, 0.75f) },
			{ "RingWarmth",          new Color(0.75f, 0.51f, 0.27f) },
			{ "RingMindShielding",   new Color(0.90f, 0.67f, 0.20f) },
			{ "AmuletHealth",        new Color(0.67f, 0.59f, 0.20f) },
			{ "AmuletProofDetection",new Color(0.27f, 0.27f, 0.35f) },
			{ "PeriaptHealth",       new Color(0.75f, 0.35f, 0.35f) },
			{ "PeriaptProofPoison",  new Color(0.43f, 0.75f, 0.27f) },
			{ "PeriaptWoundClosure", new Color(0.82f, 0.67f, 0.20f) },
			{ "BroochShielding",     new Color(0.51f, 0.67f, 0.75f) },
			{ "StoneGoodLuck",       new Color(0.67f, 0.43f, 0.20f) },
			{ "ScarabProtection",    new Color(0.20f, 0.67f, 0.75f) },
			{ "NecklaceAdaptation",  new Color(0.27f, 0.75f, 0.75f) },

			// --- wondrous items ---
			{ "AmuletPlanes",        new Color(0.55f, 0.40f, 0.95f) },   // violet
			{ "TalismanPureGood",    new Color(0.95f, 0.88f, 0.45f) },   // holy gold
			{ "TalismanUltimateEvil",new Color(0.55f, 0.08f, 0.10f) },   // blood red

			// --- wondrous items: elemental gems ---
			{ "ElementalGemAir",     new Color(0.20f, 0.45f, 1.00f) },
			{ "ElementalGemEarth",   new Color(0.95f, 0.85f, 0.20f) },
			{ "ElementalGemFire",    new Color(0.90f, 0.10f, 0.08f) },
			{ "ElementalGemWater",   new Color(0.10f, 0.75f, 0.35f) },

			// --- wondrous items: worn gear ---
			{ "BeltStoneGiant",      new Color(0.45f, 0.45f, 0.50f) },
			{ "BeltCloudGiant",      new Color(0.78f, 0.84f, 0.95f) },
			{ "GlovesThievery",      new Color(0.12f, 0.12f, 0.16f) },

			// --- wands & staves ---
			{ "WandFireballs",       new Color(0.35f, 0.20f, 0.12f) },
			{ "WandLightningBolts",  new Color(0.82f, 0.67f, 0.35f) },
			{ "WandParalysis",       new Color(0.82f, 0.67f, 0.35f) },
			{ "WandBinding",         new Color(0.43f, 0.27f, 0.20f) },
			{ "WandWarMage",         new Color(0.51f, 0.35f, 0.20f) },
			{ "WandFear",            new Color(0.88f, 0.85f, 0.75f) },
			{ "WandPolymorph",       new Color(0.50f, 0.35f, 0.70f) },
			{ "WandWeb",             new Color(0.85f, 0.85f, 0.88f) },
			{ "WandWonder",          new Color(0.95f, 0.75f, 0.35f) },
			{ "WandSecrets",         new Color(0.75f, 0.58f, 0.28f) },
			{ "WandMagicDetection",  new Color(0.40f, 0.70f, 1.00f) },
			{ "WandEnemyDetection",  new Color(0.90f, 0.20f, 0.15f) },
			{ "StaffFire",           new Color(0.98f, 0.51f, 0.12f) },
			{ "StaffFrost",          new Color(0.67f, 0.75f, 0.82f) },
			{ "StaffHealing",        new Color(0.82f, 0.75f, 0.59f) },
			{ "StaffThunderLightning",new Color(0.98f, 0.98f, 0.51f) },
			{ "StaffWoodlands",      new Color(0.35f, 0.67f, 0.27f) },
			{ "StaffStriking",       new Color(0.82f, 0.59f, 0.82f) },
			{ "NecklaceFireballs",   new Color(0.75f, 0.51f, 0.12f) },
			{ "HornBlasting",        new Color(0.35f, 0.27f, 0.20f) },
			{ "Driftglobe",          new Color(0.90f, 0.90f, 0.90f) },
			{ "PipesHaunting",       new Color(0.51f, 0.35f, 0.20f) },
			{ "Rations",             new Color(0.67f, 0.51f, 0.27f) },
			{ "HornValhalla",        new Color(0.35f, 0.35f, 0.27f) },
			{ "FigurineOnyxDog",     new Color(0.27f, 0.27f, 0.35f) },

			// --- runes ---
			{ "RuneWeapon1",        new Color(0.47f, 0.67f, 1.00f) },
			{ "RuneWeapon2",        new Color(0.59f, 0.47f, 1.00f) },
			{ "RuneWeapon3",        new Color(1.00f, 0.67f, 0.24f) },
			{ "RuneFlameTongue",    new Color(0.94f, 0.47f, 0.12f) },
			{ "RuneFrostBrand",     new Color(0.59f, 0.86f, 1.00f) },
			{ "RuneLightning",      new Color(0.94f, 0.94f, 0.47f) },
			{ "RuneVenom",          new Color(0.43f, 0.86f, 0.16f) },
			{ "RuneVicious",        new Color(0.86f, 0.16f, 0.16f) },
			{ "RuneSharpness",      new Color(0.86f, 0.90f, 1.00f) },
			{ "RuneWounding",       new Color(0.78f, 0.12f, 0.16f) },
			{ "RuneLifeStealing",   new Color(0.78f, 0.12f, 0.24f) },
			{ "RuneDragonSlayer",   new Color(1.00f, 0.47f, 0.24f) },
			{ "RuneGiantSlayer",    new Color(0.78f, 0.63f, 0.39f) },
			{ "RuneDisruption",     new Color(1.00f, 0.94f, 0.67f) },
			{ "RuneSmiting",        new Color(0.67f, 0.67f, 0.75f) },
			{ "RuneThunderbolts",   new Color(0.47f, 0.67f, 1.00f) },
			{ "RuneHolyAvenger",    new Color(1.00f, 0.86f, 0.39f) },
			{ "RuneNineLives",      new Color(0.75f, 0.47f, 1.00f) },
			{ "RuneVorpal",         new Color(1.00f, 0.35f, 0.35f) },
			{ "RuneBerserker",      new Color(0.90f, 0.43f, 0.16f) },
			{ "RuneArmor1",         new Color(0.47f, 0.67f, 1.00f) },
			{ "RuneArmor2",         new Color(0.59f, 0.47f, 1.00f) },
			{ "RuneArmor3",         new Color(1.00f, 0.67f, 0.24f) },
			{ "RuneAdamantine",     new Color(0.67f, 0.78f, 0.75f) },
			{ "RuneMithral",        new Color(0.86f, 0.90f, 1.00f) },
			{ "RuneElvenChain",     new Color(0.59f, 0.90f, 0.63f) },
			{ "RuneDwarvenPlate",   new Color(0.86f, 0.63f, 0.35f) },
			{ "RuneResistFire",     new Color(0.94f, 0.47f, 0.12f) },
			{ "RuneResistCold",     new Color(0.59f, 0.86f, 1.00f) },
			{ "RuneResistLightning",new Color(0.94f, 0.94f, 0.47f) },
			{ "RuneResistPoison",   new Color(0.43f, 0.86f, 0.16f) },
			{ "RuneResistNecrotic", new Color(0.67f, 0.43f, 0.86f) },
			{ "RuneDragonScale",    new Color(1.00f, 0.39f, 0.24f) },
			{ "RuneEfreetiChain",   new Color(1.00f, 0.75f, 0.24f) },
			{ "RuneInvulnerability",new Color(1.00f, 1.00f, 1.00f) },
			{ "RuneShield1",        new Color(0.47f, 0.67f, 1.00f) },
			{ "RuneShield2",        new Color(0.59f, 0.47f, 1.00f) },
			{ "RuneShield3",        new Color(1.00f, 0.67f, 0.24f) },
			{ "RuneArrowCatching",  new Color(0.78f, 0.71f, 0.55f) },
			{ "RuneSpellguard",     new Color(0.75f, 0.51f, 1.00f) },
			// --- trade goods ---
			{ "RatWhisker",          new Color(0.80f, 0.76f, 0.70f) },
			{ "HippogriffFeather",   new Color(0.78f, 0.58f, 0.30f) },
			{ "VenomGland",          new Color(0.45f, 0.80f, 0.20f) },
			{ "StirgeProboscis",     new Color(0.75f, 0.20f, 0.20f) },
			{ "OrcTusk",             new Color(0.90f, 0.85f, 0.65f) },
			{ "Ectoplasm",           new Color(0.55f, 0.95f, 0.75f) },
			{ "FrogTongue",          new Color(0.90f, 0.40f, 0.50f) },
			{ "OozeResidue",         new Color(0.75f, 0.70f, 0.20f) },
			{ "MoundSpores",         new Color(0.40f, 0.55f, 0.25f) },
			{ "WhiteDragonScale",    new Color(0.85f, 0.92f, 1.00f) },
			{ "EssenceOfAir",        new Color(0.70f, 0.90f, 1.00f) },
			{ "GargoyleHeart",       new Color(0.55f, 0.55f, 0.58f) },
			{ "WyvernStinger",       new Color(0.60f, 0.35f, 0.20f) },
			{ "SpiderSilk",          new Color(0.92f, 0.92f, 0.95f) },
			{ "RedDragonScale",      new Color(0.85f, 0.15f, 0.10f) },
		};
	}
}
