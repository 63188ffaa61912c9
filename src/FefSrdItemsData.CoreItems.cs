/*
 * Assembles the whole item catalogue as one ordered list of SrdItemDef entries. Most entries come
 * from the helpers Heal, Pot, Throw, Part, Worn, Ioun and Charged, which take an id, display name,
 * description, tier, rarity, a stat setup lambda, a recipe string and a crafting station. A few
 * use object initializers to set fields those helpers do not take, such as OnUse, TryUse or food
 * values. After an Add, single fields on the newest entry are patched: fixed or added ability
 * scores, condition immunities, save bonuses, spells, riders and use hooks. The core entries come
 * first, then twenty grouped builders append theirs to the same list before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace FairyRace
{
    /// <summary>
    /// D&D 5e items: potions, oils, elixirs, antitoxin, alchemist's fire/acid/holy water,
    /// nets, traps, monster materials, magic armor, periapts, rings, belts, bracers, wands, staves.
    /// </summary>
    public static partial class FefSrdItemsData
    {
        /// <summary>
        /// Builds and returns the full item catalogue: first the core entries here, then the groups
        /// appended at the end.
        /// </summary>
        static List<SrdItemDef> BuildItems()
        {
            // Every item is appended to this list, and the lines after an Add often patch the
            // newest entry through I[I.Count - 1]. Such a patch must sit directly after its own
            // Add, because another Add in between moves it onto the wrong item.
            var I = new List<SrdItemDef>();

            // ===== Potions =====
            I.Add(Heal("PotionHealing", "Potion of Healing", 25f, 1, "common", "Raspberry:6,Dandelion:3,Honey:1", 1));
            // Heal amounts double at each step up the ladder: 25, 50, 100, 200.
            I.Add(Heal("PotionGreaterHealing", "Potion of Greater Healing", 50f, 3, "uncommon", "Bloodbag:2,Blueberries:6,Honey:2", 2));
            // Superior keeps the doubling at 100 health, and tier rises with the heal amount: 1,
            // 3, 5, then 6 for Supreme.
            I.Add(Heal("PotionSuperiorHealing", "Potion of Superior Healing", 100f, 5, "rare", "Cloudberry:6,Bloodbag:3,Honey:3", 3));
            // Supreme tops the ladder at 200 health and very rare.
            I.Add(Heal("PotionSupremeHealing", "Potion of Supreme Healing", 200f, 6, "very rare", "RoyalJelly:3,Sap:3,Honey:4", 4));
            // Pot durations are in seconds and match the descriptions: 600 is 10 minutes, 1200 is
            // 20, 1800 is 30 and 3600 is one hour. Stat modifiers are fractions. A value of -0.7
            // on jump stamina cuts the cost by 70%, just as -0.5 on Ring of Evasion gives the half
            // dodge cost its description promises.
            I.Add(Pot("PotionClimbing", "Potion of Climbing", "Your limbs feel light and sure: jump higher and use far less stamina jumping for 10 minutes.", 600f, 1, "common",
                s => { s.m_jumpModifier = new Vector3(0f, 0.5f, 0f); s.m_jumpStaminaUseModifier = -0.7f; s.m_fallDamageModifier = -0.5f; }, "Raspberry:4,Feathers:3,Honey:1", 1));
            // Swim speed 0.6 means 60% faster, and -0.8 cuts swim stamina use by 80%, over 1200 s.
            // Recipe names with the FEF_SRD_ prefix match the ids of the parts built in the
            // monster parts section, FrogTongue here.
            I.Add(Pot("PotionWaterBreathing", "Potion of Water Breathing", "Water feels like air: swim faster and far longer for 20 minutes.", 1200f, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.6f; s.m_swimStaminaUseModifier = -0.8f; }, "Blueberries:4,FEF_SRD_FrogTongue:1", 1));
            // Setting m_modifyAttackSkill to All makes the 1.1 damage multiplier (+10% in the
            // description) apply to every attack skill. The bow items below set Bows, so their
            // bonus only applies to bows.
            I.Add(Pot("PotionHeroism", "Potion of Heroism", "Courage floods through you: fear can't touch you, +10% damage and faster stamina recovery for 10 minutes.", 600f, 2, "rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier = 1.1f; s.m_staminaRegenMultiplier = 1.4f; s.m_healthUpFront = 20f; }, "Honey:3,Blueberries:4,TrophyDeer:1", 2));
            // Immune replaces the whole array on the entry just added. Both frightened names are
            // listed so that either condition is blocked.
            I[I.Count - 1].Immune = new[] { "Frightened", "FairyFrightened" };
            // Mods takes one or more pairs of damage type and modifier; here a single pair covers
            // fire only.
            I.Add(Pot("PotionFireResistance", "Potion of Fire Resistance", "Your skin feels cool: fire hurts you far less for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.VeryResistant)); }, "SurtlingCore:1,Blueberries:4,Coal:4", 2));
            // Same shape as fire resistance: one VeryResistant pair for frost, tier 3 and
            // uncommon.
            I.Add(Pot("PotionColdResistance", "Potion of Cold Resistance", "A warmth settles in your chest: frost hurts you far less and cold won't bite for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant)); }, "FreezeGland:1,Raspberry:4,Honey:1", 2));
            // The frost modifier covers damage, while the Cold and Freezing immunities keep the
            // weather effects off, matching "cold won't bite".
            I[I.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // Lightning resistance sits one tier higher than fire and cold, at tier 4.
            I.Add(Pot("PotionLightningResistance", "Potion of Lightning Resistance", "Your hair stands on end: lightning hurts you far less for 20 minutes.", 1200f, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Lightning, HitData.DamageModifier.VeryResistant)); }, "Crystal:1,Blueberries:4,Honey:1", 2));
            // Only the Poison type is set, which the description's acid falls under as well.
            I.Add(Pot("PotionPoisonResistance", "Potion of Poison Resistance", "Tastes of chalk: poison and acid hurt you far less for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.VeryResistant)); }, "Guck:2,FEF_SRD_VenomGland:1,Honey:1", 2));
            // Necrotic damage is modelled as Spirit damage, so the necrotic potion and ring only
            // set the Spirit modifier.
            I.Add(Pot("PotionNecroticResistance", "Potion of Necrotic Resistance", "Grave-chill can't find you: spirit and necrotic attacks hurt far less for 20 minutes.", 1200f, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, HitData.DamageModifier.VeryResistant)); }, "WitheredBone:2,FEF_SRD_Ectoplasm:1,Honey:1", 2));
            // SetsScore fixes Strength at 21 rather than adding to it; the 100 carry weight is a
            // separate game effect. The giant potions step Strength 21, 23, 25, 29, and the first
            // three step carry weight 100, 150, 200.
            I.Add(Pot("PotionHillGiantStrength", "Potion of Hill Giant Strength", "Your Strength becomes 21 for 30 minutes.", 1800f, 3, "uncommon",
                s => { s.m_addMaxCarryWeight = 100f; }, "TrollHide:2,Bloodbag:2,Honey:2", 2)); I[I.Count - 1].SetsScore[Abil.STR] = 21;
            // Frost giant: Strength 23 and 150 carry weight for 1800 s, the same 30 minutes as the
            // others.
            I.Add(Pot("PotionFrostGiantStrength", "Potion of Frost Giant Strength", "Your Strength becomes 23 for 30 minutes.", 1800f, 4, "rare",
                s => { s.m_addMaxCarryWeight = 150f; }, "FreezeGland:3,WolfClaw:2,Honey:2", 3)); I[I.Count - 1].SetsScore[Abil.STR] = 23;
            // Fire giant: Strength 25 and 200 carry weight.
            I.Add(Pot("PotionFireGiantStrength", "Potion of Fire Giant Strength", "Your Strength becomes 25 for 30 minutes.", 1800f, 5, "rare",
                s => { s.m_addMaxCarryWeight = 200f; }, "SurtlingCore:3,LoxPelt:2,Honey:3", 3)); I[I.Count - 1].SetsScore[Abil.STR] = 25;
            // Storm giant fixes Strength at 29, the highest score any item here sets.
            I.Add(Pot("PotionStormGiantStrength", "Potion of Storm Giant Strength", "Your Strength becomes 29 for 30 minutes.", 1800f, 6, "legendary",
                s => { s.m_addMaxCarryWeight = ClairvoyanceMapRadius; }, "", 2)); I[I.Count - 1].SetsScore[Abil.STR] = 29;
            // The descriptions call Resistant half damage, here and on Gloves of Missile Snaring.
            // They describe VeryResistant as "far less".
            I.Add(Pot("PotionInvulnerability", "Potion of Invulnerability", "Syrupy and strange: you take half damage from everything for 1 minute.", 60f, 5, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Blunt, HitData.DamageModifier.Resistant), (HitData.DamageType.Slash, HitData.DamageModifier.Resistant), (HitData.DamageType.Pierce, HitData.DamageModifier.Resistant), (HitData.DamageType.Fire, HitData.DamageModifier.Resistant), (HitData.DamageType.Frost, HitData.DamageModifier.Resistant), (HitData.DamageType.Lightning, HitData.DamageModifier.Resistant), (HitData.DamageType.Poison, HitData.DamageModifier.Resistant), (HitData.DamageType.Spirit, HitData.DamageModifier.Resistant)); }, "", 2));
            // The negative speed and stealth modifiers are the "slow, hard to see" of the
            // description: -0.4 makes you 40% slower.
            I.Add(Pot("PotionGaseousForm", "Potion of Gaseous Form", "You become a drifting mist for 1 minute: slow, hard to see, and weapons barely touch you.", 60f, 4, "rare",
                s => { s.m_speedModifier = -0.4f; s.m_stealthModifier = -0.6f; s.m_mods = Mods((HitData.DamageType.Blunt, HitData.DamageModifier.VeryResistant), (HitData.DamageType.Slash, HitData.DamageModifier.VeryResistant), (HitData.DamageType.Pierce, HitData.DamageModifier.VeryResistant)); }, "", 2));
            // These spell potions set no stats. Their effect is the FairyAbility assigned to Spell
            // right after the Add.
            I.Add(Pot("PotionSpeed", "Potion of Speed", "The world slows down around you: you're hasted.", 5f, 5, "very rare", null, "", 2)); I[I.Count - 1].Spell = FairyAbility.Haste;
            // Like PotionSpeed, Flying has no setup and an empty recipe, and passes only a 5 s
            // duration; the assigned Fly ability carries its effect.
            I.Add(Pot("PotionFlying", "Potion of Flying", "You rise into the air: you gain the Fly spell's effect.", 5f, 5, "very rare", null, "", 2)); I[I.Count - 1].Spell = FairyAbility.Fly;
            // Invisibility is the only one of these spell potions given a recipe, using the
            // EssenceOfAir part.
            I.Add(Pot("PotionInvisibility", "Potion of Invisibility", "You fade from sight until you attack.", 5f, 4, "very rare", null, "Guck:1,FEF_SRD_EssenceOfAir:1,Thistle:6", 3)); I[I.Count - 1].Spell = FairyAbility.Invisibility;
            // Growth maps to the EnlargeReduce ability.
            I.Add(Pot("PotionGrowth", "Potion of Growth", "You grow to twice your size for a while.", 5f, 3, "uncommon", null, "TrollHide:1,Carrot:4,Honey:1", 2)); I[I.Count - 1].Spell = FairyAbility.EnlargeReduce;
            // Fire breath is carried by the BurningHands ability.
            I.Add(Pot("PotionFireBreath", "Potion of Fire Breath", "Your throat burns: you exhale a gout of flame.", 5f, 3, "uncommon", null, "SurtlingCore:1,Coal:3,Honey:1", 2)); I[I.Count - 1].Spell = FairyAbility.BurningHands;
            // A 2 s duration with 30 up-front health, so the heal lands at once.
            I.Add(Pot("ElixirOfHealth", "Elixir of Health", "Clear and bright: cures poison, disease, paralysis and blindness, and heals a little.", 2f, 4, "rare",
                s => { s.m_healthUpFront = 30f; }, "Cloudberry:2,Crystal:1,Honey:2", 3));
            // Besides the 30 up-front health, using the elixir clears the conditions handled by
            // ClearConditions.
            I[I.Count - 1].OnUse = (p, d) => ClearConditions(p);
            // The setup adds only a small 5% speed bonus; the hold immunities are patched in on
            // the next lines.
            I.Add(Pot("OilOfSlipperiness", "Oil of Slipperiness", "Rub it on and nothing can hold you for 10 minutes: immune to being restrained, webbed, engulfed or paralyzed.", 600f, 3, "uncommon",
                s => { s.m_speedModifier = 0.05f; }, "Tar:1,Resin:6", 2));
            // The array holds Restrained, Webbed, Engulfed and Paralyzed from the description,
            // plus Slowed, and replaces any earlier value.
            I[I.Count - 1].Immune = new[] { "Restrained", "Webbed", "Engulfed", "Paralyzed", "Slowed" };
            // Assigning Station after the Add overrides whatever station Pot set for this item.
            I[I.Count - 1].Station = Workbench;
            // 1.3 means +30%, and with skill All it covers every weapon for 3600 s, the hour in
            // the description.
            I.Add(Pot("OilOfSharpness", "Oil of Sharpness", "Coat your weapon: +30% damage for 1 hour.", 3600f, 5, "very rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier = 1.3f; }, "", 2));
            // The Immune damage modifier cancels poison damage outright, unlike the VeryResistant
            // resistance potions that only reduce it.
            I.Add(Pot("Antitoxin", "Antitoxin", "A bitter draught: cures poison and makes you immune to it for 10 minutes.", 600f, 1, "common",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Immune)); }, "Thistle:3,FEF_SRD_VenomGland:1,Honey:1", 1));
            // Immune here lists the condition name, on top of the damage modifier already set.
            I[I.Count - 1].Immune = new[] { "Poison" };
            // Using the antitoxin removes an active poison effect. The Immune entry and the Immune
            // damage modifier then keep new poison away for the 10 minutes.
            I[I.Count - 1].OnUse = (p, d) => p.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);

            // ===== Basic poison =====
            I.Add(Pot("BasicPoison", "Basic Poison", "Coat your weapon: your hits add poison for 1 minute.", 60f, 1, "common", s => { }, "Thistle:2,FEF_SRD_VenomGland:1,Resin:2", 1));
            // This potion has an empty setup rather than null. Its effect is the poison rider on
            // hits, sized by RiderAmount.
            I[I.Count - 1].Rider = "poison"; I[I.Count - 1].RiderAmount = 0.3f; I[I.Count - 1].Station = Workbench;

            // ===== Basic & workbench alchemy =====
            I.Add(Pot("DustOfDisappearance", "Dust of Disappearance", "Toss it in the air: you (and nearby friends) become invisible.", 5f, 4, "uncommon", null, "", 2)); I[I.Count - 1].Spell = FairyAbility.GreaterInvisibility;
            // Rations are food, not a potion, so they are built with a direct initializer that
            // carries the food values and the station.
            I.Add(new SrdItemDef { Id = "Rations", Name = "Rations", Kind = SrdKind.Food, Bases = FoodBase, Tier = 1, Rarity = "common",
                Desc = "Dried meat, hard bread and nuts. Not exciting, but it keeps you going on the road.", Food = 18f, FoodStamina = 25f, FoodBurn = 1800f, FoodRegen = 1f, Station = Workbench, Recipe = "RawMeat:1,Raspberry:3,Mushroom:2" });

            // ===== Thrown items =====
            I.Add(Throw("AlchemistsFire", "Alchemist's Fire", "A flask of sticky fire. Use it to throw it where you're looking: it bursts into flames.", "fire", 25f, 1, "Resin:6,Coal:4", Workbench, null, 3f));
            // HitData has no acid damage type, so acid deals poison damage. For the same reason
            // the poison resistance potion and ring describe poison and acid but only set Poison.
            I.Add(Throw("Acid", "Acid (vial)", "Use it to throw it where you're looking: it splashes and eats through hide and flesh.", "poison", 30f, 2, "FEF_SRD_OozeResidue:1,Resin:2", Workbench, null, 3f));
            // Holy water hits hardest of the throws, 50 spirit damage against 25 fire and 30
            // poison.
            I.Add(Throw("HolyWater", "Holy Water", "Blessed water. Thrown at undead or fiends it burns like fire.", "spirit", 50f, 1, "Thistle:4,Dandelion:4,Resin:1", Workbench, null, 3f));
            // UndeadOnly, set on the entry just added, limits holy water to undead targets.
            I[I.Count - 1].UndeadOnly = true;
            // The net deals no damage (element none, amount 0) and works only through its restrain
            // effect.
            I.Add(Throw("Net", "Net", "Throw it over a creature to tangle it up for a few seconds.", "none", 0f, 1, "LinenThread:4,Resin:2", Workbench, "restrain", 2f));
            // A small 5 poison damage paired with knocking targets prone. Its recipe uses the
            // RatWhisker part.
            I.Add(Throw("DustOfSneezing", "Dust of Sneezing and Choking", "Throw it at a group: they sneeze and choke and fall about.", "poison", 5f, 3, "FEF_SRD_RatWhisker:3,Thistle:4", Workbench, "prone", 4f));
            // Ball bearings are the only throw made at the Forge; they deal nothing and knock
            // targets prone.
            I.Add(Throw("BallBearings", "Ball Bearings", "Scatter them underfoot: creatures slip and fall.", "none", 0f, 2, "Bronze:1", Forge, "prone", 3f));

            // ===== Monster parts & magic materials =====
            I.Add(Part("RatWhisker", "Giant Rat Whisker", "Stiff whiskers from a giant rat. Ground up, they make anyone sneeze. (Giant Rat)", "Feathers", 1));
            // The last argument is the part's tier, rising from 1 to 7 down this list. VenomGland
            // feeds Antitoxin, Basic Poison, the poison resistance potion and the proof against
            // poison periapt.
            I.Add(Part("VenomGland", "Snake Venom Gland", "A sac of burning venom from a giant poisonous snake. Poisons, antidotes and venom runes. (Giant Poisonous Snake)", "Guck", 1));
            // Used by the Cloak of the Bat and the Periapt of Wound Closure.
            I.Add(Part("StirgeProboscis", "Stirge Proboscis", "A hollow needle-nose that drinks blood. Bat cloaks, wound-closing charms, runes of wounding. (Stirge)", "Needle", 1));
            // Used by the Gauntlets of Ogre Power.
            I.Add(Part("OrcTusk", "Orc Tusk", "A yellowed tusk. Orcs believe it holds their strength. (Orc)", "WolfFang", 2));
            // Used by the necrotic resistance potion, the necrotic resistance ring and the Pipes
            // of Haunting.
            I.Add(Part("Ectoplasm", "Ectoplasm", "Cold, glowing residue left where an undead spirit fell. (Specter, Banshee, Shadow)", "Ooze", 2));
            // Used by the water breathing potion and the gloves of swimming and climbing.
            I.Add(Part("FrogTongue", "Giant Frog Tongue", "Long, sticky and still twitching. Grips anything, even underwater. (Giant Frog)", "NeckTail", 3));
            // Used by the Acid vial.
            I.Add(Part("OozeResidue", "Ooze Residue", "Acidic slime that eats through leather and metal alike. (Ochre Jelly, Gray Ooze, Gelatinous Cube)", "Guck", 3));
            // Used by the Staff of the Woodlands.
            I.Add(Part("MoundSpores", "Shambling Mound Spores", "A pouch of living spores that sprout wherever they land. (Shambling Mound)", "Guck", 3));
            // Used by the Boots of the Winterlands, the cold resistance ring and the Staff of
            // Frost.
            I.Add(Part("WhiteDragonScale", "White Dragon Scale", "Frost-rimed scale from a white wyrmling. Cold-proof charms and dragon runes. (White Dragon Wyrmling)", "WolfPelt", 4));
            // Used by the invisibility potion, the levitation and winged boots, the Wings of
            // Flying and the Ioun stone of agility.
            I.Add(Part("EssenceOfAir", "Essence of Air", "A breath of a slain air elemental, swirling in your hand. Things made with it want to fly. (Air Elemental)", "Crystal", 4));
            // Used by the Onyx Dog figurine.
            I.Add(Part("GargoyleHeart", "Gargoyle Heart", "A stone heart that still beats, very slowly. (Gargoyle)", "Obsidian", 4));
            I.Add(Part("WyvernStinger", "Wyvern Stinger", "The venom-dripping tail barb of a wyvern. (Wyvern)", "Needle", 5));
            // Used by the Cloak of Arachnida.
            I.Add(Part("SpiderSilk", "Giant Spider Silk", "Silk as strong as steel wire, from a giant or phase spider. (Giant Spider, Phase Spider)", "LinenThread", 6));
            // The top part, at tier 7.
            I.Add(Part("RedDragonScale", "Red Dragon Scale", "A scale still warm from a red wyrmling's inner fire. The only way to forge Efreeti Chain. (Red Dragon Wyrmling)", "Obsidian", 7));

            // ===== Worn magic items =====
            I.Add(Worn("BeltHillGiant", "Belt of Hill Giant Strength", "Your Strength becomes 21 while you wear it. (Utility slot.)", UtilityBase, 3, "rare",
                s => { s.m_addMaxCarryWeight = 100f; }, Forge, 2, "TrollHide:6,Iron:6,Bloodbag:4")); I[I.Count - 1].SetsScore[Abil.STR] = 21;
            // Each stronger belt adds resistance to its giant's element on top of the fixed
            // Strength: frost here, fire and lightning after.
            I.Add(Worn("BeltFrostGiant", "Belt of Frost Giant Strength", "Your Strength becomes 23. (Utility slot.)", UtilityBase, 4, "very rare",
                s => { s.m_addMaxCarryWeight = 150f; s.m_mods = Mods((HitData.DamageType.Frost, HitData.DamageModifier.Resistant)); }, Forge, 3, "WolfPelt:6,Silver:8,FreezeGland:6")); I[I.Count - 1].SetsScore[Abil.STR] = 23;
            // Fire giant belt: Strength 25, 200 carry weight and fire resistance, tier 5.
            I.Add(Worn("BeltFireGiant", "Belt of Fire Giant Strength", "Your Strength becomes 25. (Utility slot.)", UtilityBase, 5, "very rare",
                s => { s.m_addMaxCarryWeight = 200f; s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.Resistant)); }, Forge, 4, "LoxPelt:6,BlackMetal:10,SurtlingCore:6")); I[I.Count - 1].SetsScore[Abil.STR] = 25;
            // The storm giant belt is made at the Mage station, level 1, unlike the Forge belts
            // before it.
            I.Add(Worn("BeltStormGiant", "Belt of Storm Giant Strength", "Your Strength becomes 29. (Utility slot.)", UtilityBase, 7, "legendary",
                s => { s.m_addMaxCarryWeight = ClairvoyanceMapRadius; s.m_mods = Mods((HitData.DamageType.Lightning, HitData.DamageModifier.Resistant)); }, Mage, 1, "Crystal:6,Eitr:10,BlackMetal:6")); I[I.Count - 1].SetsScore[Abil.STR] = 29;
            // AddsScore raises Constitution by 2 instead of fixing it as SetsScore does; the Ioun
            // stones below use the same field.
            I.Add(Worn("BeltDwarvenkind", "Belt of Dwarvenkind", "Your Constitution rises by 2 (to at most 20), and poison bothers you less. (Utility slot.)", UtilityBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Resistant)); }, Forge, 3, "Silver:4,Iron:4,Obsidian:6")); I[I.Count - 1].AddsScore[Abil.CON] = 2;
            // Gauntlets fix Strength at 19, below the hill giant belt's 21, and use the OrcTusk
            // part.
            I.Add(Worn("GauntletsOgrePower", "Gauntlets of Ogre Power", "Your Strength becomes 19 while you wear them. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_addMaxCarryWeight = 50f; }, Forge, 1, "TrollHide:4,FEF_SRD_OrcTusk:4")); I[I.Count - 1].SetsScore[Abil.STR] = 19;
            // 0.3 means 30% faster movement, and -0.2 cuts run stamina drain by 20%.
            I.Add(Worn("BootsSpeed", "Boots of Speed", "Click the heels and run like the wind: +30% movement speed. (Feet slot: wear them with a belt or ring.)", UtilityBase, 5, "rare",
                s => { s.m_speedModifier = 0.3f; s.m_runStaminaDrainModifier = -0.2f; }, Forge, 4, "LoxPelt:4,Feathers:10,BlackMetal:4"));
            // Noise is cut by 60%, sneak stamina by half and stealth by a further 0.2.
            I.Add(Worn("BootsElvenkind", "Boots of Elvenkind", "Your steps make no sound: sneaking is quieter and cheaper. (Feet slot: wear them with a belt or ring.)", UtilityBase, 2, "uncommon",
                s => { s.m_noiseModifier = -0.6f; s.m_sneakStaminaUseModifier = -0.5f; s.m_stealthModifier = -0.2f; }, Workbench, 3, "DeerHide:8,Feathers:6,GreydwarfEye:6"));
            // Frost resistance here is Resistant, a step below the cold potion's VeryResistant,
            // with the same Cold and Freezing immunities.
            I.Add(Worn("BootsWinterlands", "Boots of the Winterlands", "Furred boots that shrug off the cold: frost resistance, no freezing, sure footing on snow. (Feet slot: wear them with a belt or ring.)", UtilityBase, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, HitData.DamageModifier.Resistant)); s.m_runStaminaDrainModifier = -0.15f; }, Workbench, 4, "WolfPelt:6,FEF_SRD_WhiteDragonScale:3,LeatherScraps:6")); I[I.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // A fall damage modifier of -1 removes all fall damage, matching "no fall damage" on
            // the boots, cloak and wings that use it. The -0.5 on the climbing potion halves it
            // instead.
            I.Add(Worn("BootsLevitation", "Boots of Levitation", "You drift down gently and spring into the air: no fall damage, much higher jumps. (Feet slot: wear them with a belt or ring.)", UtilityBase, 4, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 6f; s.m_jumpModifier = new Vector3(0f, 0.8f, 0f); }, Forge, 3, "Silver:4,Feathers:20,FEF_SRD_EssenceOfAir:2"));
            // Winged boots jump higher than levitation (1.2 against 0.8) and halve jump stamina,
            // but set no cap on fall speed.
            I.Add(Worn("WingedBoots", "Winged Boots", "Little wings sprout at the heels: huge jumps and no fall damage. (Feet slot: wear them with a belt or ring.)", UtilityBase, 5, "uncommon",
                s => { s.m_fallDamageModifier = -1f; s.m_jumpModifier = new Vector3(0f, 1.2f, 0f); s.m_jumpStaminaUseModifier = -0.5f; }, Forge, 4, "Feathers:30,LoxPelt:2,FEF_SRD_EssenceOfAir:3"));
            // Unlike the other feet items, the slippers take off 70% of fall damage instead of all
            // of it, and cut jump stamina by 80%.
            I.Add(Worn("SlippersSpiderClimbing", "Slippers of Spider Climbing", "Sticky soles: you never slip, fall softly and jump without effort. (Feet slot: wear them with a belt or ring.)", UtilityBase, 3, "uncommon",
                s => { s.m_fallDamageModifier = -0.7f; s.m_jumpStaminaUseModifier = -0.8f; }, Workbench, 3, "DeerHide:4,Resin:10,Guck:2"));
            // Here m_modifyAttackSkill limits the 1.2 damage multiplier (+20%) to bows, and
            // m_raiseSkill speeds up the bow skill alongside it.
            I.Add(Worn("BracersArchery", "Bracers of Archery", "Your aim is true: +20% damage with bows and crossbows. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.2f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.5f; }, Workbench, 3, "DeerHide:4,FineWood:6,Feathers:10"));
            // A flat +8 armor, the largest armor bonus among these worn items.
            I.Add(Worn("BracersDefense", "Bracers of Defense", "Bands of warding: +8 armor. (Utility slot.)", UtilityBase, 3, "rare",
                s => { s.m_addArmor = 8f; }, Forge, 2, "Iron:6,TrollHide:2,SurtlingCore:2"));
            // Only Pierce is resisted, so blunt and slash hits are unchanged.
            I.Add(Worn("GlovesMissileSnaring", "Gloves of Missile Snaring", "You snatch arrows out of the air: half damage from piercing attacks. (Utility slot.)", UtilityBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Pierce, HitData.DamageModifier.Resistant)); }, Workbench, 3, "DeerHide:6,TrollHide:2,Iron:2"));
            // Swim speed +50% and swim stamina halved, with jump stamina cut by 40%.
            I.Add(Worn("GlovesSwimmingClimbing", "Gloves of Swimming and Climbing", "Webbed and grippy: swim faster and for longer, and jumping costs less stamina. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.5f; s.m_swimStaminaUseModifier = -0.5f; s.m_jumpStaminaUseModifier = -0.4f; }, Workbench, 2, "DeerHide:4,FEF_SRD_FrogTongue:2,Resin:4"));
            // SaveBonus adds to saving throws: 1 here, and 2 on the mantle, the archmagi robe and
            // the scarab.
            I.Add(Worn("CloakProtection", "Cloak of Protection", "A plain cloak with a faint shimmer: +4 armor and +1 to saving throws.", CapeBase, 2, "uncommon",
                s => { s.m_addArmor = 4f; }, Workbench, 3, "LinenThread:6,DeerHide:4,SurtlingCore:1")); I[I.Count - 1].SaveBonus = 1;
            // MissChance 0.2 is the "1 in 5 attacks miss you" in the description.
            I.Add(Worn("CloakDisplacement", "Cloak of Displacement", "You seem to stand a little to one side of where you really are: 1 in 5 attacks miss you.", CapeBase, 5, "rare",
                s => { }, Forge, 4, "LoxPelt:4,LinenThread:10,Crystal:4")); I[I.Count - 1].MissChance = 0.2f;
            // The fall speed cap of 5 sits between the levitation boots' 6 and the wings' 3.
            I.Add(Worn("CloakBat", "Cloak of the Bat", "Leathery wings unfold as you fall: no fall damage, better stealth at night.", CapeBase, 3, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 5f; s.m_stealthModifier = -0.3f; }, Workbench, 4, "FEF_SRD_StirgeProboscis:4,LeatherScraps:10,Feathers:10"));
            // A swim speed modifier of 1.0 doubles swim speed, and -0.9 cuts swim stamina use by
            // 90%.
            I.Add(Worn("CloakMantaRay", "Cloak of the Manta Ray", "Wear the hood and swim like a fish: much faster swimming that barely tires you.", CapeBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 1.0f; s.m_swimStaminaUseModifier = -0.9f; }, Workbench, 2, "NeckTail:6,DeerHide:4,Resin:6"));
            // The only item here made at the BlackForge; Webbed immunity backs the "webs can't
            // hold you" of the description.
            I.Add(Worn("CloakArachnida", "Cloak of Arachnida", "Black silk with a spider's pattern: poison resistant, and webs can't hold you.", CapeBase, 6, "very rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Resistant)); s.m_fallDamageModifier = -0.5f; }, BlackForge, 1, "Carapace:6,FEF_SRD_SpiderSilk:8,Softtissue:4")); I[I.Count - 1].Immune = new[] { "Webbed" };
            // Four Resistant pairs cover the magic damage types, and SaveBonus 2 is applied after
            // the Add.
            I.Add(Worn("MantleSpellResistance", "Mantle of Spell Resistance", "Hostile magic slides off it: resistant to fire, frost, lightning and spirit damage, +2 to saving throws.", CapeBase, 6, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.Resistant), (HitData.DamageType.Frost, HitData.DamageModifier.Resistant), (HitData.DamageType.Lightning, HitData.DamageModifier.Resistant), (HitData.DamageType.Spirit, HitData.DamageModifier.Resistant)); }, Mage, 1, "Eitr:10,LinenThread:10,BlackCore:1")); I[I.Count - 1].SaveBonus = 2;
            // An Eitr regeneration multiplier of 2 means twice the normal rate; three elemental
            // resistances come with it.
            I.Add(Worn("RobeArchmagi", "Robe of the Archmagi", "An archmage's robe: +6 armor, twice the Eitr regeneration, magic-resistant, +2 to saving throws.", CapeBase, 7, "legendary",
                s => { s.m_addArmor = 6f; s.m_eitrRegenMultiplier = 2f; s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.Resistant), (HitData.DamageType.Frost, HitData.DamageModifier.Resistant), (HitData.DamageType.Lightning, HitData.DamageModifier.Resistant)); }, Mage, 1, "")); I[I.Count - 1].SaveBonus = 2;
            // Intelligence is fixed at 19, with a small 1.2 Eitr regeneration boost besides.
            I.Add(Worn("HeadbandIntellect", "Headband of Intellect", "Your Intelligence becomes 19 while you wear it.", HelmBase, 3, "uncommon",
                s => { s.m_eitrRegenMultiplier = 1.2f; }, Forge, 2, "Silver:2,Crystal:2,LeatherScraps:4")); I[I.Count - 1].SetsScore[Abil.INT] = 19;
            // Pairs fire resistance with a fire rider of 0.2 on weapon hits.
            I.Add(Worn("HelmBrilliance", "Helm of Brilliance", "Studded with gems of fire: fire resistance, and your weapon hits burn.", HelmBase, 6, "very rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.Resistant)); }, Mage, 1, "Ruby:6,Silver:6,SurtlingCore:6")); I[I.Count - 1].Rider = "fire"; I[I.Count - 1].RiderAmount = 0.2f;
            // The only effect is a 0.25 stealth reduction.
            I.Add(Worn("GogglesNight", "Goggles of Night", "Dark lenses that let you see in the dark: your sneaking is harder to spot.", HelmBase, 2, "uncommon",
                s => { s.m_stealthModifier = -0.25f; }, Workbench, 3, "Crystal:1,LeatherScraps:4,GreydwarfEye:6"));
            // Id and display name differ here too, so references go by CircletWisdom. The setup is
            // empty and the effect is Wisdom fixed at 19.
            I.Add(Worn("CircletWisdom", "Periapt of Wisdom", "Your Wisdom becomes 19 while you wear it.", HelmBase, 4, "rare",
                s => { }, Forge, 3, "Silver:3,Crystal:3,Thistle:10")); I[I.Count - 1].SetsScore[Abil.WIS] = 19;

            // ===== Rings, amulets, periapts and other trinkets =====
            I.Add(Worn("RingProtection", "Ring of Protection", "+4 armor and +1 to saving throws.", TrinketBase, 3, "rare",
                s => { s.m_addArmor = 4f; }, Forge, 2, "Silver:2,Iron:2,Amber:2")); I[I.Count - 1].SaveBonus = 1;
            // A regen multiplier of 3 means three times the normal health regeneration, as the
            // description states.
            I.Add(Worn("RingRegeneration", "Ring of Regeneration", "Wounds close on their own: health regenerates three times faster.", TrinketBase, 5, "very rare",
                s => { s.m_healthRegenMultiplier = 3f; }, Forge, 4, "Silver:4,Bloodbag:10,Ruby:2"));
            // VeryResistant like the fire potion, but for as long as the ring is worn.
            I.Add(Worn("RingFireResistance", "Ring of Fire Resistance", "Fire hurts you far less.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, HitData.DamageModifier.VeryResistant)); }, Forge, 2, "Iron:2,SurtlingCore:4,Ruby:1"));
            // Frost VeryResistant plus the Cold and Freezing immunities, matching "you don't
            // freeze".
            I.Add(Worn("RingColdResistance", "Ring of Cold Resistance", "Frost hurts you far less, and you don't freeze.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, HitData.DamageModifier.VeryResistant)); }, Forge, 3, "Silver:2,FEF_SRD_WhiteDragonScale:2")); I[I.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // Lightning VeryResistant, made from silver and crystal.
            I.Add(Worn("RingLightningResistance", "Ring of Lightning Resistance", "Lightning hurts you far less.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Lightning, HitData.DamageModifier.VeryResistant)); }, Forge, 3, "Silver:2,Crystal:4"));
            // Only Poison is set, as on the potion.
            I.Add(Worn("RingPoisonResistance", "Ring of Poison Resistance", "Poison and acid hurt you far less.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.VeryResistant)); }, Forge, 2, "Iron:2,Guck:4"));
            // Spirit VeryResistant, the same modelling as the necrotic potion.
            I.Add(Worn("RingNecroticResistance", "Ring of Necrotic Resistance", "Spirit and necrotic attacks hurt you far less.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, HitData.DamageModifier.VeryResistant)); }, Forge, 3, "Silver:2,WitheredBone:3,FEF_SRD_Ectoplasm:3"));
            // The widest immunity list here: seven names, including Prone and Knocked, which the
            // Oil of Slipperiness lacks.
            I.Add(Worn("RingFreeAction", "Ring of Free Action", "Nothing can hold you: immune to being restrained, webbed, paralyzed, slowed or knocked down.", TrinketBase, 4, "rare",
                s => { }, Forge, 3, "Silver:4,Chain:2,Feathers:10")); I[I.Count - 1].Immune = new[] { "Restrained", "Prone", "Webbed", "Paralyzed", "Slowed", "Knocked", "Engulfed" };
            // Dodging costs half the stamina.
            I.Add(Worn("RingEvasion", "Ring of Evasion", "You slip aside with ease: dodging costs half the stamina.", TrinketBase, 4, "rare",
                s => { s.m_dodgeStaminaUseModifier = -0.5f; }, Forge, 3, "Silver:3,WolfFang:4"));
            // A jump modifier of 0.7 is upward only, between the climbing potion's 0.5 and the
            // levitation boots' 0.8.
            I.Add(Worn("RingJumping", "Ring of Jumping", "Leap like a hare: jumps are much higher.", TrinketBase, 2, "uncommon",
                s => { s.m_jumpModifier = new Vector3(0f, 0.7f, 0f); }, Forge, 1, "Bronze:2,Feathers:10"));
            // Swim speed +80% with no change to swim stamina.
            I.Add(Worn("RingSwimming", "Ring of Swimming", "You swim far faster.", TrinketBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.8f; }, Forge, 1, "Bronze:2,NeckTail:4"));
            // Warmth gives only Resistant frost, weaker than the cold resistance ring, but the
            // same freezing immunities.
            I.Add(Worn("RingWarmth", "Ring of Warmth", "Always toasty: you never feel the cold, and frost bothers you less.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, HitData.DamageModifier.Resistant)); }, Forge, 2, "Bronze:2,SurtlingCore:2,WolfPelt:1")); I[I.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // Both frightened names are listed, as on the Potion of Heroism, so either condition
            // is blocked.
            I.Add(Worn("RingMindShielding", "Ring of Mind Shielding", "Your thoughts are your own: immune to being charmed or frightened.", TrinketBase, 3, "uncommon",
                s => { }, Forge, 2, "Silver:2,GreydwarfEye:10")); I[I.Count - 1].Immune = new[] { "Charmed", "Frightened", "FairyFrightened" };
            // Constitution fixed at 19 plus a 1.2 health regeneration multiplier.
            I.Add(Worn("AmuletHealth", "Amulet of Health", "Your Constitution becomes 19 while you wear it.", TrinketBase, 4, "rare",
                s => { s.m_healthRegenMultiplier = 1.2f; }, Forge, 3, "Silver:4,Ruby:2,Bloodbag:4")); I[I.Count - 1].SetsScore[Abil.CON] = 19;
            // Stealth cut by 0.4 and noise by 0.3.
            I.Add(Worn("AmuletProofDetection", "Amulet of Proof against Detection", "Hard to find by any means: much stealthier.", TrinketBase, 3, "uncommon",
                s => { s.m_stealthModifier = -0.4f; s.m_noiseModifier = -0.3f; }, Forge, 2, "Iron:2,Guck:2,Amber:1"));
            // A small 1.15 health regeneration multiplier alongside poison resistance.
            I.Add(Worn("PeriaptHealth", "Periapt of Health", "You never catch a disease: poison bothers you less and you heal a little faster.", TrinketBase, 2, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Resistant)); s.m_healthRegenMultiplier = 1.15f; }, Forge, 1, "Bronze:2,Raspberry:10,Amber:1"));
            // Like Antitoxin, poison is blocked by both the Immune damage modifier and the Poison
            // name, but for as long as the periapt is worn.
            I.Add(Worn("PeriaptProofPoison", "Periapt of Proof against Poison", "Poison can't touch you.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Immune)); }, Forge, 2, "Iron:2,Guck:6,FEF_SRD_VenomGland:3")); I[I.Count - 1].Immune = new[] { "Poison" };
            // Doubled health regeneration, and Drained in the immunity list.
            I.Add(Worn("PeriaptWoundClosure", "Periapt of Wound Closure", "Your wounds knit: health regenerates twice as fast, and bleeding and life drain can't take hold.", TrinketBase, 3, "uncommon",
                s => { s.m_healthRegenMultiplier = 2f; }, Forge, 2, "Iron:2,FEF_SRD_StirgeProboscis:3,Amber:2")); I[I.Count - 1].Immune = new[] { "Drained" };
            // Spirit and lightning, both at Resistant.
            I.Add(Worn("BroochShielding", "Brooch of Shielding", "Soaks up force: resistant to spirit and lightning damage.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, HitData.DamageModifier.Resistant), (HitData.DamageType.Lightning, HitData.DamageModifier.Resistant)); }, Forge, 2, "Silver:2,Crystal:2"));
            // With skill All, a raiseSkillModifier of 0.1 speeds every skill a little. The bow
            // items use 0.3 or 0.5 on Bows alone.
            I.Add(Worn("StoneGoodLuck", "Stone of Good Luck", "A polished agate: +1 to saving throws, and your skills improve a little faster.", TrinketBase, 2, "uncommon",
                s => { s.m_raiseSkill = Skills.SkillType.All; s.m_raiseSkillModifier = 0.1f; }, Workbench, 3, "Amber:2,Stone:10,Feathers:4")); I[I.Count - 1].SaveBonus = 1;
            // Spirit at VeryResistant and SaveBonus 2, the same save bonus as the mantle and the
            // archmagi robe.
            I.Add(Worn("ScarabProtection", "Scarab of Protection", "A beetle carved of silver: resistant to spirit damage, +2 to saving throws.", TrinketBase, 6, "legendary",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, HitData.DamageModifier.VeryResistant)); }, Mage, 1, "")); I[I.Count - 1].SaveBonus = 2;
            // Poison resistance and 60% cheaper swimming.
            I.Add(Worn("NecklaceAdaptation", "Necklace of Adaptation", "You breathe freely anywhere: immune to poison gas and smoke, poison resistant, and you swim much longer.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Resistant)); s.m_swimStaminaUseModifier = -0.6f; }, Forge, 2, "Iron:2,NeckTail:6,Guck:2"));
            // SneakInvisible carries the crouch-to-vanish behaviour; the setup only trims stealth
            // and noise by 0.3 each.
            I.Add(Worn("RingInvisibility", "Ring of Invisibility", "Crouch and keep still for a moment and you vanish from sight: foes can't see you to aim, and you strike first with advantage. Standing up or attacking ends it. (Trinket slot.)", TrinketBase, 6, "legendary",
                s => { s.m_stealthModifier = -0.3f; s.m_noiseModifier = -0.3f; }, Mage, 1, "")); I[I.Count - 1].SneakInvisible = true;
            // -1 removes all swim stamina cost, the "no stamina at all" of the description, in the
            // same way -1 removes all fall damage.
            I.Add(Worn("RingWaterWalking", "Ring of Water Walking", "Your feet barely sink: swimming costs no stamina at all and you cut through the water. (Trinket slot.)", TrinketBase, 2, "uncommon",
                s => { s.m_swimStaminaUseModifier = -1f; s.m_swimSpeedModifier = 0.6f; }, Forge, 1, "Bronze:2,NeckTail:6,Resin:4"));
            // The empty setup leaves PushMult 2.5 as the ring's only effect, carrying the
            // knockback of the description.
            I.Add(Worn("RingRam", "Ring of the Ram", "A ram's head in iron: your melee blows knock foes back and stagger them. (Trinket slot.)", TrinketBase, 3, "rare",
                s => { }, Forge, 2, "Iron:4,HardAntler:1")); I[I.Count - 1].PushMult = 2.5f;
            // Eitr regeneration 1.5 is "half again as fast", and the skill raise applies to
            // ElementalMagic only.
            I.Add(Worn("RingSpellStoring", "Ring of Spell Storing", "Three tiny gems hold magic for later: Eitr comes back half again as fast and your spellcasting improves faster. (Trinket slot.)", TrinketBase, 5, "rare",
                s => { s.m_eitrRegenMultiplier = 1.5f; s.m_raiseSkill = Skills.SkillType.ElementalMagic; s.m_raiseSkillModifier = 0.5f; }, Mage, 1, "Silver:3,Eitr:6,Crystal:2"));

            // An item's slot comes from its base argument, not from the section it sits in. These
            // entries use HelmBase and CapeBase even though they are listed after the trinkets.
            I.Add(Worn("EyesEagle", "Eyes of the Eagle", "Crystal lenses that see far and sharp: +15% damage with bows, and your archery improves faster.", HelmBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.15f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.3f; }, Workbench, 3, "Crystal:2,Feathers:10,Bronze:1"));
            // SaveBonus and Immune are both patched onto this one entry; the immunity list matches
            // the mind shielding ring.
            I.Add(Worn("HelmTelepathy", "Helm of Telepathy", "You hear the surface thoughts of the creatures around you: +1 to saving throws, and nothing can frighten or charm you.", HelmBase, 4, "uncommon",
                s => { s.m_addArmor = 2f; }, Forge, 3, "Silver:4,GreydwarfEye:10,Crystal:2")); I[I.Count - 1].SaveBonus = 1; I[I.Count - 1].Immune = new[] { "Frightened", "Charmed", "FairyFrightened" };
            // Rider names the element of the extra damage added to hits, and RiderAmount sets its
            // size: 0.15 here, 0.2 on Helm of Brilliance.
            I.Add(Worn("CircletBlasting", "Circlet of Blasting", "A sun stone burns at its brow: your weapon hits scorch with extra fire.", HelmBase, 3, "uncommon", s => { }, Forge, 2, "Bronze:4,SurtlingCore:4")); I[I.Count - 1].Rider = "fire"; I[I.Count - 1].RiderAmount = 0.15f;
            // Stealth cut by 0.35 and noise by 0.25.
            I.Add(Worn("HatDisguise", "Hat of Disguise", "A wide-brimmed traveller's hat that makes you look like anyone at all: much harder to notice, and you make less noise.", HelmBase, 2, "uncommon",
                s => { s.m_stealthModifier = -0.35f; s.m_noiseModifier = -0.25f; }, Workbench, 3, "DeerHide:4,Feathers:6,GreydwarfEye:6"));
            // The lowest fall speed cap of any item here, 3, with a jump of 1 and jump stamina
            // halved.
            I.Add(Worn("WingsFlying", "Wings of Flying", "Great feathered wings on a harness: you fall gently, never take fall damage, and leap far higher. (Shoulder slot.)", CapeBase, 5, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 3f; s.m_jumpModifier = new Vector3(0f, 1f, 0f); s.m_jumpStaminaUseModifier = -0.5f; }, Forge, 4, "Feathers:40,FEF_SRD_EssenceOfAir:4,LoxPelt:2"));
            // Eitr regeneration 1.5, the same as the Ring of Spell Storing, plus +4 armor and
            // SaveBonus 1.
            I.Add(Worn("RobeStars", "Robe of Stars", "Night-blue and scattered with silver stars: +4 armor, +1 to saving throws, and your Eitr returns half again as fast.", CapeBase, 6, "very rare",
                s => { s.m_addArmor = 4f; s.m_eitrRegenMultiplier = 1.5f; }, Mage, 1, "LinenThread:12,Eitr:8,Crystal:4")); I[I.Count - 1].SaveBonus = 1;
            // Petrified immunity is the "no gaze can turn you to stone" of the description.
            I.Add(Worn("RobeEyes", "Robe of Eyes", "Covered in embroidered eyes that watch every way: +1 to saving throws, +4 armor, and no gaze can turn you to stone.", CapeBase, 5, "rare",
                s => { s.m_addArmor = 4f; }, Mage, 1, "LinenThread:10,GreydwarfEye:20,Eitr:4")); I[I.Count - 1].SaveBonus = 1; I[I.Count - 1].Immune = new[] { "Petrified" };

            // ===== Utility additions: quivers, IoUN stones =====
            I.Add(Worn("EfficientQuiver", "Efficient Quiver", "A quiver with more room inside than out, and pockets for javelins and a spare stave: +10% damage with bows, and your archery improves faster. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.1f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.3f; }, Workbench, 3, "DeerHide:6,FineWood:4,Feathers:10"));
            // Bows get 1.2, the same +20% as the Bracers of Archery, without the skill raise the
            // Efficient Quiver has.
            I.Add(Worn("QuiverEhlonna", "Quiver of Ehlonna", "Green leather climbing with golden leaves, never short of arrows: +20% damage with bows and +40 carry weight. (Utility slot.)", UtilityBase, 4, "rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.2f; s.m_addMaxCarryWeight = ClairvoyanceSenseRange; }, Forge, 3, "TrollHide:4,FineWood:6,Silver:2"));

            // Ioun stones.
            I.Add(Ioun("IounAgility", "Ioun Stone of Agility", "A deep red sphere: +2 Dexterity (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,FEF_SRD_EssenceOfAir:1")); I[I.Count - 1].AddsScore[Abil.DEX] = 2;
            // Ioun takes no base, station or station level arguments. Each ability stone has an
            // empty setup and adds 2 through AddsScore.
            I.Add(Ioun("IounFortitude", "Ioun Stone of Fortitude", "A pink rhomboid: +2 Constitution (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Bloodbag:6")); I[I.Count - 1].AddsScore[Abil.CON] = 2;
            // Wisdom +2, with Thistle in the recipe.
            I.Add(Ioun("IounInsight", "Ioun Stone of Insight", "An incandescent blue sphere: +2 Wisdom (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Thistle:10")); I[I.Count - 1].AddsScore[Abil.WIS] = 2;
            // Intelligence +2, with Sap in the recipe.
            I.Add(Ioun("IounIntellect", "Ioun Stone of Intellect", "A marbled scarlet and blue sphere: +2 Intelligence (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Sap:4")); I[I.Count - 1].AddsScore[Abil.INT] = 2;
            // Charisma +2, with Ruby in the recipe.
            I.Add(Ioun("IounLeadership", "Ioun Stone of Leadership", "A marbled pink and green sphere: +2 Charisma (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Ruby:2")); I[I.Count - 1].AddsScore[Abil.CHA] = 2;
            // Strength +2; unlike the belts and potions, this adds to the score instead of fixing
            // it.
            I.Add(Ioun("IounStrength", "Ioun Stone of Strength", "A pale blue rhomboid: +2 Strength (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,TrollHide:4")); I[I.Count - 1].AddsScore[Abil.STR] = 2;
            // Protection matches the ring of protection: +4 armor in the setup and SaveBonus 1
            // after the Add.
            I.Add(Ioun("IounProtection", "Ioun Stone of Protection", "A dusty rose prism: +4 armor and +1 to saving throws.", 4, "rare", s => { s.m_addArmor = 4f; }, "Crystal:4,Eitr:4,Iron:4")); I[I.Count - 1].SaveBonus = 1;
            // A health regeneration multiplier of 2.5, between the wound closure periapt's 2 and
            // the regeneration ring's 3.
            I.Add(Ioun("IounRegeneration", "Ioun Stone of Regeneration", "A pearly white spindle: your health regenerates two and a half times as fast.", 6, "legendary",
                s => { s.m_healthRegenMultiplier = 2.5f; }, "Crystal:4,Eitr:6,Ruby:2"));

            // ===== Charged items: wands, staves, horns, books =====
            I.Add(Charged("WandFireballs", "Wand of Fireballs", "Use it to cast Fireball. 7 charges; recharges after a long rest.", WandBase, FairyAbility.Fireball, null, 7, 5, "rare", Mage, 1, "FineWood:4,SurtlingCore:6,Crystal:2,Eitr:4"));
            // Charged takes the main ability, an optional second ability, the charge count, tier,
            // rarity, station, station level and recipe. This wand mirrors the fireball wand: 7
            // charges, tier 5, Mage level 1.
            I.Add(Charged("WandLightningBolts", "Wand of Lightning Bolts", "Use it to cast Lightning Bolt. 7 charges; recharges after a long rest.", WandBase, FairyAbility.LightningBolt, null, 7, 5, "rare", Mage, 1, "FineWood:4,Thunderstone:1,Crystal:2,Eitr:4"));
            // Casts HoldPerson, with null as the second ability.
            I.Add(Charged("WandParalysis", "Wand of Paralysis", "Use it to cast Hold Person. 7 charges; recharges after a long rest.", WandBase, FairyAbility.HoldPerson, null, 7, 5, "rare", Mage, 1, "FineWood:4,Guck:4,Crystal:2,Eitr:4"));
            // Binding has the same main ability as Paralysis; its second ability, FaerieFire, is
            // the crouched cast in the description.
            I.Add(Charged("WandBinding", "Wand of Binding", "Use it to cast Hold Person; crouch while using it for Faerie Fire. 7 charges.", WandBase, FairyAbility.HoldPerson, FairyAbility.FaerieFire, 7, 5, "rare", Mage, 1, "FineWood:4,Chain:2,Crystal:2,Eitr:4"));
            // The war mage wand is lighter: 5 charges, tier 4, made at the Forge, level 3.
            I.Add(Charged("WandWarMage", "Wand of the War Mage", "Use it to cast Guiding Bolt; crouch for Scorching Ray. 5 charges.", WandBase, FairyAbility.GuidingBolt, FairyAbility.ScorchingRay, 5, 4, "uncommon", Forge, 3, "FineWood:4,Silver:2,Crystal:2"));
            // The staves pass their own base arrays rather than WandBase.
            I.Add(Charged("StaffFire", "Staff of Fire", "Use it to cast Fireball; crouch for Burning Hands. 10 charges.", new[] { "StaffFireball", "FineWood" }, FairyAbility.Fireball, FairyAbility.BurningHands, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,SurtlingCore:10,Eitr:10"));
            // Each staff sets a second ability for the crouched cast, with 10 charges at tier 6.
            I.Add(Charged("StaffFrost", "Staff of Frost", "Use it to cast Cone of Cold; crouch for Ice Storm. 10 charges.", new[] { "StaffIceShards", "FineWood" }, FairyAbility.ConeOfCold, FairyAbility.IceStorm, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,FreezeGland:5,FEF_SRD_WhiteDragonScale:3,Eitr:10"));
            // Healing pairs single-target CureWounds with MassCureWounds.
            I.Add(Charged("StaffHealing", "Staff of Healing", "Use it to cast Cure Wounds; crouch for Mass Cure Wounds. 10 charges.", new[] { "StaffShield", "FineWood" }, FairyAbility.CureWounds, FairyAbility.MassCureWounds, 10, 6, "rare", Mage, 1, "YggdrasilWood:6,Sap:6,Eitr:8"));
            // The base array here lists three names.
            I.Add(Charged("StaffThunderLightning", "Staff of Thunder and Lightning", "Use it to cast Lightning Bolt; crouch for Thunderwave. 10 charges.", new[] { "StaffLightning", "StaffFireball", "FineWood" }, FairyAbility.LightningBolt, FairyAbility.Thunderwave, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,Thunderstone:2,Eitr:10"));
            // Woodlands is the lowest staff, tier 3, made at the Forge, level 2, with the
            // MoundSpores part.
            I.Add(Charged("StaffWoodlands", "Staff of the Woodlands", "Use it to cast Bramble Lash; crouch for Goodberry. 10 charges.", new[] { "FineWood" }, FairyAbility.BrambleLash, FairyAbility.Goodberry, 10, 3, "rare", Forge, 2, "ElderBark:10,Root:4,FEF_SRD_MoundSpores:3"));
            // The Id stays StaffStriking while the displayed name is Staff of Power, so anything
            // that refers to this item goes by Id, not by its name.
            I.Add(Charged("StaffStriking", "Staff of Power", "Use it to cast Magic Missile; crouch for Cone of Cold. 20 charges.", new[] { "StaffSkeleton", "StaffFireball", "FineWood" }, FairyAbility.MagicMissile, FairyAbility.ConeOfCold, 20, 7, "very rare", Mage, 1, ""));
            // Wearable charged item: each bead casts, and the necklace is used up with the last one.
            I.Add(Charged("NecklaceFireballs", "Necklace of Fireballs", "Worn at the neck (amulet slot). Use it while worn to pluck a bead and throw it: casts Fireball. 5 beads; the necklace is gone when they are. Shift + use takes it off.", TrinketBase,
                FairyAbility.Fireball, null, 5, 5, "rare", Forge, 4, "AmberPearl:5,SurtlingCore:5,Silver:2"));
            // These flags make the necklace disappear with its last bead and let it be used while
            // worn, as the description says.
            I[I.Count - 1].ConsumeWhenEmpty = true; I[I.Count - 1].WearCharged = true;
            // Horn of Blasting: 3 charges, with a second ability of null.
            I.Add(Charged("HornBlasting", "Horn of Blasting", "Blow it to cast Thunderwave. 3 charges.", new[] { "HardAntler", "Wood" }, FairyAbility.Thunderwave, null, 3, 3, "rare", Forge, 2, "HardAntler:1,Iron:2,Thunderstone:1"));
            // The Driftglobe is the cheapest charged item: tier 2, Workbench.
            I.Add(Charged("Driftglobe", "Driftglobe", "A little glass orb that floats and glows: casts Dancing Lights. 10 charges.", new[] { "Crystal" }, FairyAbility.DancingLights, null, 10, 2, "uncommon", Workbench, 2, "Crystal:1,Resin:4"));

            // The crouched cast is CharmPerson, matching the description's "crouch for Charm
            // Person".
            I.Add(Charged("PipesHaunting", "Pipes of Haunting", "Their eerie tune unsettles foes: casts Hex; crouch for Charm Person. 3 charges.", new[] { "BoneFragments", "Wood" }, FairyAbility.Hex, FairyAbility.CharmPerson, 3, 2, "uncommon", Workbench, 2, "BoneFragments:10,FEF_SRD_Ectoplasm:2"));
            // Horn of Valhalla; charged item: beseech the spirits of dead warriors.
            I.Add(new SrdItemDef { Id = "HornValhalla", Name = "Horn of Valhalla", Kind = SrdKind.Charged, Bases = new[] { "HardAntler", "Wood" },
                Charges = 1, Tier = 5, Rarity = "rare", OnUse = (p, d) => SummonAllies(p, "Skeleton_Friendly", 3, 180f),
                Desc = "Blow it and the spirits of fallen warriors answer: three spectral skeleton warriors fight for you for 3 minutes. Once per long rest.", Station = Mage, StationLevel = 1, Recipe = "HardAntler:2,Silver:6,Eitr:6" });
            // Tome of Advancement: gain one character level (up to 12).
            I.Add(new SrdItemDef { Id = "TomeAdvancement", Name = "Tome of Advancement", Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" },
                Charges = 1, Tier = 99, Rarity = "artifact", ConsumeWhenEmpty = true, Recipe = "",
                Desc = "A heavy book of deeds and lessons, granted by the gods (or the server admin). Use it to gain one character level (up to 12). It crumbles to dust once read.",
                TryUse = (p, d) => FefAdmin.UseTome(p) });
            // Martial manuals: each raises one ability score and its maximum by 2 (up to 30).
            foreach (FefAdmin.ManualDef mm0 in FefAdmin.Manuals)
            {
                // Each manual's TryUse lambda captures this local, so every book calls UseManual
                // with its own definition and not with a value shared across the loop.
                FefAdmin.ManualDef mm = mm0;
                // FifthEd.AbilLong is indexed by the numeric value of mm.Abil, so that table must
                // keep the same order as the Abil enum or the description names the wrong ability.
                I.Add(new SrdItemDef { Id = mm.Id, Name = mm.Name, Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" },
                    Charges = 1, Tier = 99, Rarity = "very rare", ConsumeWhenEmpty = true, Recipe = "",
                    Desc = mm.Desc + " Reading it permanently raises your " + FifthEd.AbilLong[(int)mm.Abil] + " by 2, and your maximum for it by 2 (up to 30). The book's magic is spent once read.",
                    TryUse = (p, d) => FefAdmin.UseManual(p, mm) });
            }
            // Codex of Hidden Talents: one extra feat choice (or an ASI from level 4).
            I.Add(new SrdItemDef { Id = "CodexHiddenTalents", Name = "Codex of Hidden Talents", Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" },
                Charges = 1, Tier = 99, Rarity = "very rare", ConsumeWhenEmpty = true, Recipe = "",
                Desc = "A dark, gold-locked book of techniques no school teaches. Reading it gives you one extra feat choice (or an Ability Score Improvement, from level 4), to pick on the character sheet. The lock crumbles once it's read.",
                TryUse = (p, d) => FefAdmin.UseCodex(p) });
            // Figurine of Wondrous Power: Onyx Dog. One per long rest.
            I.Add(new SrdItemDef { Id = "FigurineOnyxDog", Name = "Figurine of Wondrous Power (Onyx Dog)", Kind = SrdKind.Charged, Bases = new[] { "WolfFang", "Stone" },
                Charges = 1, Tier = 3, Rarity = "rare", OnUse = (p, d) => SummonAllies(p, "Wolf", 1, ClairvoyanceMapRadius),
                Desc = "Speak the command word and the little stone dog becomes a real wolf that fights at your side for 5 minutes. Once per long rest.",
                Station = Forge, StationLevel = 2, Recipe = "Obsidian:4,FEF_SRD_GargoyleHeart:1,Silver:2" });

            // The remaining item groups append to this same list in the order given, after every
            // entry above, so the final list order is this build order. Each group receives the
            // list itself, so it can also reach the entries already in it.
            foreach (Action<List<SrdItemDef>> f in new Action<List<SrdItemDef>>[] { AddF1, AddF2, AddF3, AddF4, AddF5, AddF6, AddF7, AddF8, AddF9, AddF10, AddF11, AddF12, AddF13, AddF14, AddF15, AddF16, AddF17, AddF18, AddParts, AddFoods })
                f(I);
            // Nothing here sorts the list or checks ids for duplicates; the order returned is the
            // order of the Adds and group calls.
            return I;
        }
    }
}
