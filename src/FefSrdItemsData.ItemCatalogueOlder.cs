/*
 * Builds the static catalogue of enchantments and custom items (potions, food, thrown flasks,
 * creature parts, worn gear, charged wands and staffs, books and rune components) as plain
 * definition records, and supplies the two use handlers some of those records call.
 * BuildEnchantments fills Enchantments first. BuildItems then reads that list to emit one rune
 * item per enchantment, taking each rune's recipe, station and station level from RuneRecipe,
 * RuneStation and RuneLevel. Most items come from small builder functions that fill the shared
 * fields, and the code then patches the entry it just added through l[l.Count - 1]. Both lists are
 * built once by static field initializers, so they depend on the order of field declarations
 * within the class.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Holds only static data and helpers and is never instantiated. The public Enchantments and
    /// Items lists are what other code reads, together with the internal cyo and cyp builders;
    /// everything else is private and used only while those lists are built.
    /// </summary>
    public static class FefSrdItemsData
    {
        /// <summary>
        /// Crafting station prefab names used as the Station of items and runes. The workbench name
        /// is also the default station of cyp, where it is written as the same literal text rather
        /// than through this constant.
        /// </summary>
        private const string Cauldron = "piece_cauldron";
        private const string Workbench = "piece_workbench";
        private const string Forge = "forge";
        /// <summary>
        /// Runes of tier 6 and above, and most of the highest-tier worn and charged items, are
        /// crafted at this station, always at level 1.
        /// </summary>
        private const string Mage = "piece_magetable";
        private const string BlackForge = "blackforge";
        /// <summary>
        /// Short aliases for damage modifiers, so the long Mods(...) argument lists stay readable.
        /// In the item texts Res pairs with "half damage" or "resistant" and VRes with "far less".
        /// </summary>
        private const HitData.DamageModifier Res = HitData.DamageModifier.Resistant;
        private const HitData.DamageModifier VRes = HitData.DamageModifier.VeryResistant;
        private const HitData.DamageModifier Imm = HitData.DamageModifier.Immune;
        /// <summary>
        /// Turns (damage type, modifier) tuples into the list of DamageModPair that SE_Stats.m_mods
        /// is assigned. Each call returns a new list, so no two items share one. Example:
        /// Mods((Fire, VRes)) yields one pair with m_type Fire and m_modifier VeryResistant, and a
        /// call with no arguments yields an empty list.
        /// </summary>
        private static List<HitData.DamageModPair> Mods(params (HitData.DamageType, HitData.DamageModifier)[] m)
        {
            var r = new List<HitData.DamageModPair>();
            // Tuple deconstruction in the foreach. Pairs keep argument order, and a type passed
            // twice is added twice rather than merged.
            foreach (var (t, v) in m) r.Add(new HitData.DamageModPair { m_type = t, m_modifier = v });
            return r;
        }

        // --------------------------- enchantments ---------------------------
        private static List<SrdEnch> BuildEnchantments()
        {
            // Fills the enchantment table in a fixed order, and BuildItems later creates the runes
            // in this same order. Each Id is reused as the key into RunePartRecipes and as the
            // suffix of the rune item Id, so renaming one must be matched in both places. Fields
            // an entry leaves unset keep whatever default SrdEnch gives them.
            var l = new List<SrdEnch>();
            // Plus is the enhancement step, and the weapon texts put it at +10% damage per point,
            // so Weapon3 with Plus 3 reads +30%. Tier 2 sends the rune to the bronze recipe at the
            // forge, level 1.
            l.Add(new SrdEnch { Id="Weapon1", Name="+1 Weapon", Target=EnchTarget.Weapon, Plus=1, Tier=2, Rarity="uncommon", Desc="A finely enchanted edge: +10% damage."});
            l.Add(new SrdEnch { Id="Weapon2", Name="+2 Weapon", Target=EnchTarget.Weapon, Plus=2, Tier=4, Rarity="rare", Desc="Strongly enchanted: +20% damage."});
            l.Add(new SrdEnch { Id="Weapon3", Name="+3 Weapon", Target=EnchTarget.Weapon, Plus=3, Tier=6, Rarity="very rare", Desc="Mightily enchanted: +30% damage."});
            // AddType names a damage category and AddFrac is the fraction of extra damage in that
            // category. FlameTongue sets no Rarity and is tier 3, so its rune gets the tier-3
            // recipe at the forge, level 2.
            l.Add(new SrdEnch { Id="FlameTongue", Name="Flame Tongue", Target=EnchTarget.Weapon, AddType="fire", AddFrac=0.4f, Tier=3, Desc="Speak the word and the blade bursts into flame: extra fire damage and a bright light."});
            l.Add(new SrdEnch { Id="FrostBrand", Name="Frost Brand", Target=EnchTarget.Weapon, AddType="frost", AddFrac=0.35f, Tier=4, Rarity="very rare", Desc="Rimed with frost that never melts: extra frost damage."});
            l.Add(new SrdEnch { Id="Lightning", Name="Weapon of Lightning", Target=EnchTarget.Weapon, AddType="lightning", AddFrac=0.35f, Tier=4, Desc="Crackles with stored lightning, like a javelin of lightning: extra lightning damage."});
            l.Add(new SrdEnch { Id="Venom", Name="Weapon of Venom", Target=EnchTarget.Weapon, AddType="poison", AddFrac=0.35f, Tier=3, Desc="A black venom beads on its edge, like a dagger of venom: extra poison damage."});
            // Vicious and Sharpness combine a Plus step with an added slash fraction, so one
            // enchantment can carry both bonuses at once.
            l.Add(new SrdEnch { Id="Vicious", Name="Vicious Weapon", Target=EnchTarget.Weapon, Plus=1, AddType="slash", AddFrac=0.1f, Tier=3, Desc="Brutal and cruel: +10% damage and a little extra bite."});
            l.Add(new SrdEnch { Id="Sharpness", Name="Weapon of Sharpness", Target=EnchTarget.Weapon, Plus=1, AddType="slash", AddFrac=0.3f, Tier=6, Rarity="very rare", Desc="Keen beyond any whetstone, like a sword of sharpness: much more slashing damage."});
            l.Add(new SrdEnch { Id="Wounding", Name="Weapon of Wounding", Target=EnchTarget.Weapon, AddType="poison", AddFrac=0.25f, Tier=4, Desc="Its cuts bleed and won't close, like a sword of wounding: extra damage over time."});
            // LifeSteal is a fraction of healing per hit: 0.08 here, against 0.04 on Berserker
            // below.
            l.Add(new SrdEnch { Id="LifeStealing", Name="Weapon of Life Stealing", Target=EnchTarget.Weapon, LifeSteal=0.08f, Tier=5, Desc="Drinks the life of what it cuts, like a sword of life stealing: you heal a little with every hit."});
            // SlayerMult multiplies damage against targets matched by SlayerMatch; 2 is the
            // "double damage" of the text. Both capitalised and lower-case spellings such as
            // "Dragon" and "dragon" are listed as separate entries.
            l.Add(new SrdEnch { Id="DragonSlayer", Name="Dragon Slayer", Target=EnchTarget.Weapon, Plus=1, SlayerMult=2f, SlayerMatch=new[] { "Hatchling", "Dragon", "Wyvern", "Wyrmling", "dragon" }, Tier=4, Desc="Forged for one purpose: double damage against drakes and dragons." });
            l.Add(new SrdEnch { Id="GiantSlayer", Name="Giant Slayer", Target=EnchTarget.Weapon, Plus=1, SlayerMult=2f, SlayerMatch=new[] { "Troll", "Giant", "Ogre", "Ettin", "giant" }, Tier=3, Desc="Heavy with old grudges: double damage against trolls and giants." });
            // Disruption and HolyAvenger match with entries prefixed "faction:" instead of name
            // fragments, and they also add spirit damage on top of the slayer multiplier. The two
            // forms of entry may be mixed in one SlayerMatch array.
            l.Add(new SrdEnch { Id="Disruption", Name="Weapon of Disruption", Target=EnchTarget.Weapon, AddType="spirit", AddFrac=0.3f, SlayerMult=1.6f, SlayerMatch=new[] { "faction:Undead", "faction:Demon" }, Tier=3, Desc="Shines against the dead, like a mace of disruption: extra spirit damage and much more against undead and fiends." });
            l.Add(new SrdEnch { Id="Smiting", Name="Weapon of Smiting", Target=EnchTarget.Weapon, Plus=1, SlayerMult=2f, SlayerMatch=new[] { "Golem", "construct", "Armor" }, Tier=4, Desc="Rings like a bell on stone and steel, like a mace of smiting: double damage against constructs." });
            l.Add(new SrdEnch { Id="Thunderbolts", Name="Weapon of Thunderbolts", Target=EnchTarget.Weapon, Plus=1, AddType="lightning", AddFrac=0.3f, SlayerMult=1.5f, SlayerMatch=new[] { "Troll", "Giant", "giant" }, Tier=6, Rarity="legendary", Desc="Booms with every blow, like a hammer of thunderbolts: lightning damage, extra against giants." });
            l.Add(new SrdEnch { Id="HolyAvenger", Name="Holy Avenger", Target=EnchTarget.Weapon, Plus=3, AddType="spirit", AddFrac=0.4f, SlayerMult=1.5f, SlayerMatch=new[] { "faction:Undead", "faction:Demon" }, Tier=7, Rarity="legendary", Desc="A paladin's blessed weapon: +30% damage, radiant (spirit) damage, even more against undead and fiends." });
            // InstantKill is a fraction: 0.15 here and 0.10 on Vorpal. The texts describe it as
            // applying to badly wounded foes.
            l.Add(new SrdEnch { Id="NineLives", Name="Nine Lives Stealer", Target=EnchTarget.Weapon, Plus=2, InstantKill=0.15f, Tier=6, Rarity="very rare", Desc="A blade that hungers for the killing stroke: badly wounded foes may die outright."});
            l.Add(new SrdEnch { Id="Vorpal", Name="Vorpal Weapon", Target=EnchTarget.Weapon, Plus=3, InstantKill=0.10f, AddType="slash", AddFrac=0.2f, Tier=7, Rarity="legendary", Desc="Snicker-snack: +30% damage, and a wounded foe's head may leave its shoulders."});
            l.Add(new SrdEnch { Id="Berserker", Name="Berserker Weapon", Target=EnchTarget.Weapon, Plus=1, LifeSteal=0.04f, Tier=3, Desc="Fills you with battle-rage, like a berserker axe: +10% damage and a trickle of stolen vigour."});
            // Armor entries may combine Plus steps, flat ArmorFlat points, a Resist category name
            // and NoMovePenalty. For example, DwarvenPlate uses both Plus 2 and ArmorFlat 4.
            l.Add(new SrdEnch { Id="Armor1", Name="+1 Armor", Target=EnchTarget.Armor, Plus=1, Tier=2, Rarity="rare", Desc="Enchanted plates and links: more armor."});
            l.Add(new SrdEnch { Id="Armor2", Name="+2 Armor", Target=EnchTarget.Armor, Plus=2, Tier=4, Rarity="very rare", Desc="Strongly enchanted: much more armor."});
            l.Add(new SrdEnch { Id="Armor3", Name="+3 Armor", Target=EnchTarget.Armor, Plus=3, Tier=6, Rarity="legendary", Desc="Mightily enchanted: far more armor."});
            // Resist "physical" names a whole category, unlike the single types such as "fire" or
            // "pierce" used by the other resistance entries.
            l.Add(new SrdEnch { Id="Adamantine", Name="Adamantine Armor", Target=EnchTarget.Armor, ArmorFlat=4f, Resist="physical", Tier=4, Rarity="uncommon", Desc="Reinforced with the hardest metal known: more armor and less physical damage."});
            l.Add(new SrdEnch { Id="Mithral", Name="Mithral Armor", Target=EnchTarget.Armor, ArmorFlat=2f, NoMovePenalty=true, Tier=4, Rarity="uncommon", Desc="Light as silk: this armor no longer slows you down."});
            l.Add(new SrdEnch { Id="ElvenChain", Name="Elven Chain", Target=EnchTarget.Armor, Plus=1, NoMovePenalty=true, Tier=5, Desc="Fine elven links: more armor and no movement penalty."});
            l.Add(new SrdEnch { Id="DwarvenPlate", Name="Dwarven Plate", Target=EnchTarget.Armor, Plus=2, ArmorFlat=4f, Tier=6, Rarity="very rare", Desc="Masterwork of the deep forges: much more armor."});
            l.Add(new SrdEnch { Id="ResistFire", Name="Armor of Fire Resistance", Target=EnchTarget.Armor, Resist="fire", Tier=3, Desc="Takes half damage from fire."});
            l.Add(new SrdEnch { Id="ResistCold", Name="Armor of Cold Resistance", Target=EnchTarget.Armor, Resist="frost", Tier=3, Desc="Takes half damage from frost."});
            l.Add(new SrdEnch { Id="ResistLightning", Name="Armor of Lightning Resistance", Target=EnchTarget.Armor, Resist="lightning", Tier=3, Desc="Takes half damage from lightning."});
            l.Add(new SrdEnch { Id="ResistPoison", Name="Armor of Poison Resistance", Target=EnchTarget.Armor, Resist="poison", Tier=3, Desc="Takes half damage from poison and acid."});
            l.Add(new SrdEnch { Id="ResistNecrotic", Name="Armor of Necrotic Resistance", Target=EnchTarget.Armor, Resist="spirit", Tier=4, Desc="Takes half damage from necrotic and spirit attacks."});
            // DragonScale is tier 5, but it has its own entry in RunePartRecipes, so its rune uses
            // white dragon scales instead of the tier-5 recipe.
            l.Add(new SrdEnch { Id="DragonScale", Name="Dragon Scale Mail", Target=EnchTarget.Armor, Plus=1, Resist="fire", Tier=5, Rarity="very rare", Desc="Scales of a slain dragon: more armor and half damage from fire."});
            // EfreetiChain is legendary yet still gets a recipe, because RuneRecipe checks
            // RunePartRecipes before it applies the legendary rule.
            l.Add(new SrdEnch { Id="EfreetiChain", Name="Efreeti Chain", Target=EnchTarget.Armor, Plus=3, Resist="fire", Tier=7, Rarity="legendary", Desc="Links forged in the City of Brass: far more armor and half damage from fire."});
            l.Add(new SrdEnch { Id="Invulnerability", Name="Armor of Invulnerability", Target=EnchTarget.Armor, ArmorFlat=6f, Resist="physical", Tier=7, Rarity="legendary", Desc="Blows seem to slide off: more armor and a quarter less physical damage."});
            // Shield enchantments use the same Plus steps as weapons and armor, and their runes
            // are built on a Crystal base.
            l.Add(new SrdEnch { Id="Shield1", Name="+1 Shield", Target=EnchTarget.Shield, Plus=1, Tier=2, Rarity="uncommon", Desc="Enchanted: better block."});
            l.Add(new SrdEnch { Id="Shield2", Name="+2 Shield", Target=EnchTarget.Shield, Plus=2, Tier=4, Desc="Strongly enchanted: much better block."});
            l.Add(new SrdEnch { Id="Shield3", Name="+3 Shield", Target=EnchTarget.Shield, Plus=3, Tier=6, Rarity="very rare", Desc="Mightily enchanted: far better block."});
            // Shield entries may also carry a Resist category. ArrowCatching sets "pierce" and
            // Spellguard sets "spirit", which matches their texts.
            l.Add(new SrdEnch { Id="ArrowCatching", Name="Arrow-Catching Shield", Target=EnchTarget.Shield, Plus=1, Resist="pierce", Tier=3, Desc="Missiles swerve into it: half damage from piercing attacks."});
            l.Add(new SrdEnch { Id="Spellguard", Name="Spellguard Shield", Target=EnchTarget.Shield, Plus=1, Resist="spirit", Tier=6, Rarity="very rare", Desc="Wards off hostile magic: half damage from spirit and necrotic attacks."});
            return l;
        }

        // --------------------------- rune part recipes ---------------------------
        // Enchantments with a signature creature part use it; everything else falls back to the tier recipe.
        private static Dictionary<string, string> s_runeParts;
        /// <summary>
        /// Built on first access and cached in s_runeParts, so the dictionary is created only once.
        /// Keys must equal SrdEnch.Id exactly, since the default string comparer is case-sensitive.
        /// Values use the same comma-separated "Item:count" format as every other recipe in this
        /// file.
        /// </summary>
        private static Dictionary<string, string> RunePartRecipes
        {
            get
            {
                if (s_runeParts != null) return s_runeParts;
                s_runeParts = new Dictionary<string, string> {
                    { "Venom",              "Iron:2,SurtlingCore:3,FEF_SRD_VenomGland:3,WitheredBone:2" },
                    { "ResistPoison",       "Iron:2,SurtlingCore:3,FEF_SRD_VenomGland:2,WitheredBone:2" },
                    { "Wounding",           "Silver:4,Crystal:3,FEF_SRD_StirgeProboscis:4" },
                    { "ResistNecrotic",     "Silver:4,Crystal:3,FEF_SRD_Ectoplasm:3" },
                    { "DragonSlayer",       "Silver:4,Crystal:3,FEF_SRD_WhiteDragonScale:2" },
                    { "DragonScale",        "BlackMetal:4,Needle:5,FEF_SRD_WhiteDragonScale:4" },
                    { "LifeStealing",       "BlackMetal:4,FEF_SRD_WyvernStinger:2,Tar:5" },
                    { "EfreetiChain",       "BlackCore:2,Eitr:10,FEF_SRD_RedDragonScale:4" },
                };
                return s_runeParts;
            }
        }

        /// <summary>
        /// Chooses a rune's ingredient string in three steps: a signature-part entry wins, then
        /// legendary runes get an empty string, then the tier decides. Example: Weapon2 (Tier 4,
        /// rare) has no part entry and gets "Silver:4,Crystal:3,FreezeGland:4". HolyAvenger
        /// (legendary, no entry) gets "". EfreetiChain (legendary, with an entry) keeps its red
        /// dragon scale recipe.
        /// </summary>
        private static string RuneRecipe(SrdEnch e)
        {
            string rec;
            // This lookup runs before the rarity check, so a signature-part recipe overrides even
            // the legendary rule.
            if (RunePartRecipes.TryGetValue(e.Id, out rec)) return rec;
            // Legendary runes are not crafted.
            if (e.Rarity == "legendary") return "";
            // Tiers 1 and 2 share one recipe. Tier 7, any higher tier and any tier below 1 all
            // fall to the default branch.
            switch (e.Tier)
            {
                case 1: case 2: return "Bronze:2,SurtlingCore:2,Resin:10";
                case 3: return "Iron:2,SurtlingCore:3,Guck:4,WitheredBone:2";
                case 4: return "Silver:4,Crystal:3,FreezeGland:4";
                case 5: return "BlackMetal:4,Needle:5,Tar:5";
                case 6: return "BlackCore:1,Eitr:6,Carapace:4";
                default: return "BlackCore:2,Eitr:10,Ruby:3";
            }
        }
        /// <summary>
        /// Tier 6 and above go to the mage table and every lower tier to the forge. Example:
        /// LifeStealing at Tier 5 is crafted at the forge, and Sharpness at Tier 6 at
        /// piece_magetable.
        /// </summary>
        private static string RuneStation(SrdEnch e)
        {
            if (e.Tier >= 6) return Mage;
            if (e.Tier < 5) return Forge;
            return Forge;
        }
        /// <summary>
        /// Gives level 1 at the mage table; otherwise it gives one below the tier, never less than
        /// 1. Examples: Tier 1 or 2 gives 1, Tier 3 gives 2, Tier 4 gives 3, Tier 5 gives 4. The
        /// upper clamp of 7 is never reached, because tiers of 6 and above return before it.
        /// </summary>
        private static int RuneLevel(SrdEnch e)
        {
            if (e.Tier >= 6) return 1;
            return Mathf.Clamp(e.Tier - 1, 1, 7);
        }

        // --------------------------- items ---------------------------
        private static List<SrdItemDef> BuildItems()
        {
            // Items are appended in order, and many entries are patched right after their Add
            // through l[l.Count - 1]. Each such patch must stay directly after the Add it belongs
            // to, because an Add placed between them would move the change onto the wrong item.
            var l = new List<SrdItemDef>();

            // ---- potions of healing ----
            SrdItemDef Heal(string id, string name, float hp, int tier, string rarity, string recipe, int lvl)
            {
                // Every healing potion gets the mead bases, a 2-second Ttl, the fef_srd_healing
                // category and cauldron level 1; only m_healthUpFront carries the heal. hp is also
                // joined into the text, so Heal(..., 25, ...) reads "heal 25 health".
                return new SrdItemDef { Id = id, Name = name, Kind = SrdKind.Potion, Bases = PotionBase, Tier = tier, Rarity = rarity,
                    Desc = "A red liquid that glimmers when shaken. Drink it to heal " + hp + " health at once (and get back up if you're down).",
                    Stats = s => { s.m_healthUpFront = hp; },
                    Ttl = 2f, Category = "fef_srd_healing", Station = Cauldron, StationLevel = 1, Recipe = recipe };
            }
            // Creature parts are common materials with a two-entry base list (the given item, then
            // Resin) and no recipe, station or stats. Recipes in this file name them with FEF_SRD_
            // in front of the Id, for example FEF_SRD_VenomGland for VenomGland.
            SrdItemDef Part(string id, string name, string desc, string baseItem, int tier)
            {
                return new SrdItemDef { Id = id, Name = name, Desc = desc, Kind = SrdKind.Material, Bases = new[] { baseItem, "Resin" }, Tier = tier, Rarity = "common" };
            }
            // Worn gear takes its passive effects from the stats callback, along with the given
            // station and level. Extra traits such as SetsScore, Immune, SaveBonus or Rider are
            // set on the entry after it is added.
            SrdItemDef Worn(string id, string name, string desc, string[] bases, int tier, string rarity, Action<SE_Stats> st, string station, int lvl, string recipe)
            {
                return new SrdItemDef { Id = id, Name = name, Desc = desc, Kind = SrdKind.Worn, Bases = bases, Tier = tier, Rarity = rarity,
                    Stats = st, Station = station, StationLevel = lvl, Recipe = recipe };
            }
            // The four healing tiers double at each step, giving 25, 50, 100 and 200 health, while
            // the tier rises 1, 3, 5, 6 and the cauldron level stays at 1.
            l.Add(Heal("PotionHealing", "Potion of Healing", 25, 1, "common", "Raspberry:6,Dandelion:3,Honey:1", 1));
            l.Add(Heal("PotionGreaterHealing", "Potion of Greater Healing", 50, 3, "uncommon", "Bloodbag:2,Blueberries:6,Honey:2", 2));
            l.Add(Heal("PotionSuperiorHealing", "Potion of Superior Healing", 100, 5, "rare", "Cloudberry:6,Bloodbag:3,Honey:3", 3));
            l.Add(Heal("PotionSupremeHealing", "Potion of Supreme Healing", 200, 6, "very rare", "RoyalJelly:3,Sap:3,Honey:4", 4));

            // ---- other potions ----
            l.Add(cyo("PotionClimbing", "Potion of Climbing", "Your limbs feel light and sure: jump higher and use far less stamina jumping for 10 minutes.", 600f, 1, "common",
                s => { s.m_jumpModifier = new Vector3(0f, 0.5f, 0f); s.m_jumpStaminaUseModifier = -0.7f; s.m_fallDamageModifier = -0.5f; },
                "Raspberry:4,Feathers:3,Honey:1", 1));
            // Lasts 1200 s, which is the 20 minutes in the text. Water breathing is expressed only
            // as faster swimming and 80% less swim stamina use.
            l.Add(cyo("PotionWaterBreathing", "Potion of Water Breathing", "Water feels like air: swim faster and far longer for 20 minutes.", 1200f, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.6f; s.m_swimStaminaUseModifier = -0.8f; },
                "Blueberries:4,FEF_SRD_FrogTongue:1", 1));
            // Heroism sets a 1.1 damage modifier on all attack skills, a 1.4 stamina regen
            // multiplier and 20 health up front. Its fear immunity comes from the Immune patch on
            // the next line, not from the stats.
            l.Add(cyo("PotionHeroism", "Potion of Heroism", "Courage floods through you: fear can't touch you, +10% damage and faster stamina recovery for 10 minutes.", 600f, 2, "rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier = 1.1f; s.m_staminaRegenMultiplier = 1.4f; s.m_healthUpFront = 20; },
                "Honey:3,Blueberries:4,TrophyDeer:1", 2));
            // Lists both the general Frightened name and the FairyFrightened name, so either
            // status counts as fear for this potion.
            l[l.Count - 1].Immune = new[] { "Frightened", "FairyFrightened" };
            // Each resistance potion sets m_mods to a single VeryResistant pair and lasts 1200 s.
            // Cold resistance also receives an Immune patch for Cold and Freezing right after it.
            l.Add(cyo("PotionFireResistance", "Potion of Fire Resistance", "Your skin feels cool: fire hurts you far less for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, VRes)); }, "SurtlingCore:1,Blueberries:4,Coal:4", 2));
            l.Add(cyo("PotionColdResistance", "Potion of Cold Resistance", "A warmth settles in your chest: frost hurts you far less and cold won't bite for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, VRes)); }, "FreezeGland:1,Raspberry:4,Honey:1", 2));
            l[l.Count - 1].Immune = new[] { "Cold", "Freezing" };
            l.Add(cyo("PotionLightningResistance", "Potion of Lightning Resistance", "Your hair stands on end: lightning hurts you far less for 20 minutes.", 1200f, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Lightning, VRes)); }, "Crystal:1,Blueberries:4,Honey:1", 2));
            l.Add(cyo("PotionPoisonResistance", "Potion of Poison Resistance", "Tastes of chalk: poison and acid hurt you far less for 20 minutes.", 1200f, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, VRes)); }, "Guck:2,FEF_SRD_VenomGland:1,Honey:1", 2));
            l.Add(cyo("PotionNecroticResistance", "Potion of Necrotic Resistance", "Grave-chill can't find you: spirit and necrotic attacks hurt far less for 20 minutes.", 1200f, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, VRes)); }, "WitheredBone:2,FEF_SRD_Ectoplasm:1,Honey:1", 2));
            // The giant strength potions pair a carry-weight bonus with a fixed Strength score
            // that is written into SetsScore just after the Add. 1800 s is the 30 minutes in the
            // text.
            l.Add(cyo("PotionHillGiantStrength", "Potion of Hill Giant Strength", "Your Strength becomes 21 for 30 minutes.", 1800f, 3, "uncommon",
                s => { s.m_addMaxCarryWeight = 100f; }, "TrollHide:2,Bloodbag:2,Honey:2", 2));
            // Writes into the SetsScore table that the new SrdItemDef already holds. It sets the
            // score to the value rather than adding to it, matching "becomes 21" in the text.
            l[l.Count - 1].SetsScore[Abil.STR] = 21;
            l.Add(cyo("PotionFrostGiantStrength", "Potion of Frost Giant Strength", "Your Strength becomes 23 for 30 minutes.", 1800f, 4, "rare",
                s => { s.m_addMaxCarryWeight = 150f; }, "FreezeGland:3,WolfClaw:2,Honey:2", 3));
            l[l.Count - 1].SetsScore[Abil.STR] = 23;
            l.Add(cyo("PotionFireGiantStrength", "Potion of Fire Giant Strength", "Your Strength becomes 25 for 30 minutes.", 1800f, 5, "rare",
                s => { s.m_addMaxCarryWeight = 200f; }, "SurtlingCore:3,LoxPelt:2,Honey:3", 3));
            l[l.Count - 1].SetsScore[Abil.STR] = 25;
            // The legendary storm giant potion passes an empty recipe, the same as the legendary
            // runes.
            l.Add(cyo("PotionStormGiantStrength", "Potion of Storm Giant Strength", "Your Strength becomes 29 for 30 minutes.", 1800f, 6, "legendary",
                s => { s.m_addMaxCarryWeight = 300f; }, "", 2));
            l[l.Count - 1].SetsScore[Abil.STR] = 29;
            // Invulnerability gives Resistant to all eight damage types named in this file, which
            // is the "half damage from everything" of its text, for 60 s.
            l.Add(cyo("PotionInvulnerability", "Potion of Invulnerability", "Syrupy and strange: you take half damage from everything for 1 minute.", 60f, 5, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Blunt, Res), (HitData.DamageType.Slash, Res), (HitData.DamageType.Pierce, Res),
                    (HitData.DamageType.Fire, Res), (HitData.DamageType.Frost, Res), (HitData.DamageType.Lightning, Res), (HitData.DamageType.Poison, Res), (HitData.DamageType.Spirit, Res)); }, "", 2));
            // Gaseous form lowers speed by 0.4 and the stealth modifier by 0.6, and gives very
            // high resistance to the three physical types only.
            l.Add(cyo("PotionGaseousForm", "Potion of Gaseous Form", "You become a drifting mist for 1 minute: slow, hard to see, and weapons barely touch you.", 60f, 4, "rare",
                s => { s.m_speedModifier = -0.4f; s.m_stealthModifier = -0.6f;
                    s.m_mods = Mods((HitData.DamageType.Blunt, VRes), (HitData.DamageType.Slash, VRes), (HitData.DamageType.Pierce, VRes)); }, "", 2));
            // Spell potions pass null stats and a 5-second Ttl. Their real effect comes from the
            // Spell set on the line after each Add.
            l.Add(cyo("PotionSpeed", "Potion of Speed", "The world slows down around you: you're hasted.", 5f, 5, "very rare",
                null, "", 2));
            l[l.Count - 1].Spell = FairyAbility.Haste;
            l.Add(cyo("PotionFlying", "Potion of Flying", "You rise into the air: you gain the Fly spell's effect.", 5f, 5, "very rare",
                null, "", 2));
            l[l.Count - 1].Spell = FairyAbility.Fly;
            l.Add(cyo("PotionInvisibility", "Potion of Invisibility", "You fade from sight until you attack.", 5f, 4, "very rare",
                null, "Guck:1,FEF_SRD_EssenceOfAir:1,Thistle:6", 3));
            l[l.Count - 1].Spell = FairyAbility.Invisibility;
            l.Add(cyo("PotionGrowth", "Potion of Growth", "You grow to twice your size for a while.", 5f, 3, "uncommon",
                null, "TrollHide:1,Carrot:4,Honey:1", 2));
            l[l.Count - 1].Spell = FairyAbility.EnlargeReduce;
            l.Add(cyo("PotionFireBreath", "Potion of Fire Breath", "Your throat burns: you exhale a gout of flame.", 5f, 3, "uncommon",
                null, "SurtlingCore:1,Coal:3,Honey:1", 2));
            l[l.Count - 1].Spell = FairyAbility.BurningHands;

            // The elixir heals 30 through its stats. Its curing comes from the OnUse handler on
            // the next line.
            l.Add(cyo("ElixirOfHealth", "Elixir of Health", "Clear and bright: cures poison, disease, paralysis and blindness, and heals a little.", 2f, 4, "rare",
                s => { s.m_healthUpFront = 30; }, "Cloudberry:2,Crystal:1,Honey:2", 3));
            // OnUse receives the player and a second argument, which this handler ignores.
            // ClearConditions does the curing that the description promises.
            l[l.Count - 1].OnUse = (p, d) => ClearConditions(p);
            // Raises speed slightly and relies on the Immune list below for its restraint
            // immunities, lasting 600 s.
            l.Add(cyo("OilOfSlipperiness", "Oil of Slipperiness", "Rub it on and nothing can hold you for 10 minutes: immune to being restrained, webbed, engulfed or paralyzed.", 600f, 3, "uncommon",
                s => { s.m_speedModifier = 0.05f; }, "Tar:1,Resin:6", 2));
            l[l.Count - 1].Immune = new[] { "Restrained", "Webbed", "Engulfed", "Paralyzed", "Slowed" };
            // cyo always assigns the cauldron, so the station has to be overridden after the Add
            // to move this oil to the workbench.
            l[l.Count - 1].Station = Workbench;
            l.Add(cyo("OilOfSharpness", "Oil of Sharpness", "Coat your weapon: +30% damage for 1 hour.", 3600f, 5, "very rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.All; s.m_damageModifier = 1.3f; }, "", 2));
            // Antitoxin makes poison damage Immune. It also lists "Poison" as a status immunity
            // and removes an active poison on use.
            l.Add(cyo("Antitoxin", "Antitoxin", "A bitter draught: cures poison and makes you immune to it for 10 minutes.", 600f, 1, "common",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, HitData.DamageModifier.Immune)); }, "Thistle:3,FEF_SRD_VenomGland:1,Honey:1", 1));
            l[l.Count - 1].Immune = new[] { "Poison" };
            // The cast to Character reaches GetSEMan, and removing SEMan.s_statusEffectPoison ends
            // any poison already running when the potion is drunk.
            l[l.Count - 1].OnUse = (p, d) => ((Character)p).GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            // Passes an empty stats lambda rather than null. The poison bonus comes from Rider
            // "poison" with RiderAmount 0.3, set below, and the item is moved to the workbench
            // like the oil.
            l.Add(cyo("BasicPoison", "Basic Poison", "Coat your weapon: your hits add poison for 1 minute.", 60f, 1, "common", s => { },
                "Thistle:2,FEF_SRD_VenomGland:1,Resin:2", 1));
            l[l.Count - 1].Rider = "poison";
            l[l.Count - 1].RiderAmount = 0.3f;
            l[l.Count - 1].Station = Workbench;
            // Its effect comes from the GreaterInvisibility spell set below. Its recipe is empty,
            // so it has no crafting ingredients.
            l.Add(cyo("DustOfDisappearance", "Dust of Disappearance", "Toss it in the air: you (and nearby friends) become invisible.", 5f, 4, "uncommon",
                null, "", 2));
            l[l.Count - 1].Spell = FairyAbility.GreaterInvisibility;

            // ---- food ----
            l.Add(new SrdItemDef { Id = "Rations", Name = "Rations", Kind = SrdKind.Food, Bases = FoodBase, Tier = 1, Rarity = "common",
                Desc = "Dried meat, hard bread and nuts. Not exciting, but it keeps you going on the road.",
                Food = 18f, FoodStamina = 25f, FoodBurn = 1800f, FoodRegen = 1f, Station = Workbench, Recipe = "RawMeat:1,Raspberry:3,Mushroom:2" });

            // --------------------------- thrown flasks ---------------------------
            l.Add(cyp("AlchemistsFire", "Alchemist's Fire", "A flask of sticky fire. Use it to throw it where you're looking: it bursts into flames.", "fire", 25, 1, "Resin:6,Coal:4", Workbench, null, 3f));
            // cyp arguments are damage type, damage, tier, recipe, station, extra effect and
            // radius. The integer 3 here converts to the float radius just as 3f does above.
            l.Add(cyp("Acid", "Acid (vial)", "Use it to throw it where you're looking: it splashes and eats through hide and flesh.", "poison", 30, 2, "FEF_SRD_OozeResidue:1,Resin:2", Workbench, null, 3));
            // Holy water deals spirit damage, and the UndeadOnly flag on the next line limits it
            // to the targets its text names.
            l.Add(cyp("HolyWater", "Holy Water", "Blessed water. Thrown at undead or fiends it burns like fire.", "spirit", 50, 1, "Thistle:4,Dandelion:4,Resin:1", Workbench, null, 3));
            l[l.Count - 1].UndeadOnly = true;
            // The net uses type "none" and 0 damage, so its effect is only the "restrain" result
            // within a 2-unit radius.
            l.Add(cyp("Net", "Net", "Throw it over a creature to tangle it up for a few seconds.", "none", 0, 1, "LinenThread:4,Resin:2", Workbench, "restrain", 2));
            // Dust of sneezing pairs a small poison hit of 5 with the "prone" effect over the
            // widest radius here, 4.
            l.Add(cyp("DustOfSneezing", "Dust of Sneezing and Choking", "Throw it at a group: they sneeze and choke and fall about.", "poison", 5, 3, "FEF_SRD_RatWhisker:3,Thistle:4", Workbench, "prone", 4));
            // Ball bearings are the only flask made at the forge. They deal no damage and knock
            // targets prone within a radius of 3.
            l.Add(cyp("BallBearings", "Ball Bearings", "Scatter them underfoot: creatures slip and fall.", "none", 0, 2, "Bronze:1", Forge, "prone", 3));

            // --------------------------- creature parts ---------------------------
            l.Add(Part("RatWhisker", "Giant Rat Whisker", "Stiff whiskers from a giant rat. Ground up, they make anyone sneeze. (Giant Rat)", "Feathers", 1));
            // Each part's tier and base item differ, but every one is common and uncraftable. The
            // creature named in brackets in each text is the drop source the text describes.
            l.Add(Part("VenomGland", "Snake Venom Gland", "A sac of burning venom from a giant poisonous snake. Poisons, antidotes and venom runes. (Giant Poisonous Snake)", "Guck", 1));
            l.Add(Part("StirgeProboscis", "Stirge Proboscis", "A hollow needle-nose that drinks blood. Bat cloaks, wound-closing charms, runes of wounding. (Stirge)", "Needle", 1));
            l.Add(Part("OrcTusk", "Orc Tusk", "A yellowed tusk. Orcs believe it holds their strength. (Orc)", "WolfFang", 2));
            l.Add(Part("Ectoplasm", "Ectoplasm", "Cold, glowing residue left where an undead spirit fell. (Specter, Banshee, Shadow)", "Ooze", 2));
            l.Add(Part("FrogTongue", "Giant Frog Tongue", "Long, sticky and still twitching. Grips anything, even underwater. (Giant Frog)", "NeckTail", 3));
            l.Add(Part("OozeResidue", "Ooze Residue", "Acidic slime that eats through leather and metal alike. (Ochre Jelly, Gray Ooze, Gelatinous Cube)", "Guck", 3));
            l.Add(Part("MoundSpores", "Shambling Mound Spores", "A pouch of living spores that sprout wherever they land. (Shambling Mound)", "Guck", 3));
            // White dragon scale is used both by the DragonSlayer and DragonScale rune recipes and
            // by several worn items, through FEF_SRD_WhiteDragonScale.
            l.Add(Part("WhiteDragonScale", "White Dragon Scale", "Frost-rimed scale from a white wyrmling. Cold-proof charms and dragon runes. (White Dragon Wyrmling)", "WolfPelt", 4));
            l.Add(Part("EssenceOfAir", "Essence of Air", "A breath of a slain air elemental, swirling in your hand. Things made with it want to fly. (Air Elemental)", "Crystal", 4));
            l.Add(Part("GargoyleHeart", "Gargoyle Heart", "A stone heart that still beats, very slowly. (Gargoyle)", "Obsidian", 4));
            l.Add(Part("WyvernStinger", "Wyvern Stinger", "The venom-dripping tail barb of a wyvern. (Wyvern)", "Needle", 5));
            l.Add(Part("SpiderSilk", "Giant Spider Silk", "Silk as strong as steel wire, from a giant or phase spider. (Giant Spider, Phase Spider)", "LinenThread", 6));
            // RedDragonScale is the signature part of the EfreetiChain rune recipe in
            // RunePartRecipes.
            l.Add(Part("RedDragonScale", "Red Dragon Scale", "A scale still warm from a red wyrmling's inner fire. The only way to forge Efreeti Chain. (Red Dragon Wyrmling)", "Obsidian", 7));

            // --------------------------- items of power ---------------------------
            l.Add(Worn("BeltHillGiant", "Belt of Hill Giant Strength", "Your Strength becomes 21 while you wear it. (Utility slot.)", UtilityBase, 3, "rare",
                s => { s.m_addMaxCarryWeight = 100f; }, Forge, 2, "TrollHide:6,Iron:6,Bloodbag:4"));
            // The strength belts overwrite Strength with a fixed score, like the potions, but stay
            // active for as long as they are worn.
            l[l.Count - 1].SetsScore[Abil.STR] = 21;
            l.Add(Worn("BeltFrostGiant", "Belt of Frost Giant Strength", "Your Strength becomes 23. (Utility slot.)", UtilityBase, 4, "very rare",
                s => { s.m_addMaxCarryWeight = 150f; s.m_mods = Mods((HitData.DamageType.Frost, Res)); }, Forge, 3, "WolfPelt:6,Silver:8,FreezeGland:6"));
            l[l.Count - 1].SetsScore[Abil.STR] = 23;
            l.Add(Worn("BeltFireGiant", "Belt of Fire Giant Strength", "Your Strength becomes 25. (Utility slot.)", UtilityBase, 5, "very rare",
                s => { s.m_addMaxCarryWeight = 200f; s.m_mods = Mods((HitData.DamageType.Fire, Res)); }, Forge, 4, "LoxPelt:6,BlackMetal:10,SurtlingCore:6"));
            l[l.Count - 1].SetsScore[Abil.STR] = 25;
            // The legendary storm belt is set to the mage table with an empty recipe, and it adds
            // lightning resistance on top of the carry bonus.
            l.Add(Worn("BeltStormGiant", "Belt of Storm Giant Strength", "Your Strength becomes 29. (Utility slot.)", UtilityBase, 7, "legendary",
                s => { s.m_addMaxCarryWeight = 300f; s.m_mods = Mods((HitData.DamageType.Lightning, Res)); }, Mage, 1, ""));
            l[l.Count - 1].SetsScore[Abil.STR] = 29;
            l.Add(Worn("BeltDwarvenkind", "Belt of Dwarvenkind", "Your Constitution rises by 2 (to at most 20), and poison bothers you less. (Utility slot.)", UtilityBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, Res)); }, Forge, 3, "Silver:4,Iron:4,Obsidian:6"));
            // This belt writes a CON score into SetsScore, like the strength belts, instead of
            // adding to it through AddsScore.
            l[l.Count - 1].SetsScore[Abil.CON] = 18;
            l.Add(Worn("GauntletsOgrePower", "Gauntlets of Ogre Power", "Your Strength becomes 19 while you wear them. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_addMaxCarryWeight = 50f; }, Forge, 1, "TrollHide:4,FEF_SRD_OrcTusk:4"));
            // Gauntlets use the same SetsScore mechanism at the lowest value, 19, with a 50
            // carry-weight bonus.
            l[l.Count - 1].SetsScore[Abil.STR] = 19;

            // --------------------------- wondrous items ---------------------------
            l.Add(Worn("BootsSpeed", "Boots of Speed", "Click the heels and run like the wind: +30% movement speed. (Feet slot: wear them with a belt or ring.)", UtilityBase, 5, "rare",
                s => { s.m_speedModifier = 0.3f; s.m_runStaminaDrainModifier = -0.2f; }, Forge, 4, "LoxPelt:4,Feathers:10,BlackMetal:4"));
            // The boots are built on UtilityBase. Elvenkind lowers noise, sneak stamina and the
            // stealth modifier together.
            l.Add(Worn("BootsElvenkind", "Boots of Elvenkind", "Your steps make no sound: sneaking is quieter and cheaper. (Feet slot: wear them with a belt or ring.)", UtilityBase, 2, "uncommon",
                s => { s.m_noiseModifier = -0.6f; s.m_sneakStaminaUseModifier = -0.5f; s.m_stealthModifier = -0.2f; }, Workbench, 3, "DeerHide:8,Feathers:6,GreydwarfEye:6"));
            l.Add(Worn("BootsWinterlands", "Boots of the Winterlands", "Furred boots that shrug off the cold: frost resistance, no freezing, sure footing on snow. (Feet slot: wear them with a belt or ring.)", UtilityBase, 4, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, Res)); s.m_runStaminaDrainModifier = -0.15f; }, Workbench, 4, "WolfPelt:6,FEF_SRD_WhiteDragonScale:3,LeatherScraps:6"));
            // The frost resistance comes from m_mods, and this Immune list adds protection from
            // the Cold and Freezing statuses.
            l[l.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // A fall damage modifier of -1 removes fall damage entirely, and m_maxMaxFallSpeed 6
            // caps the fall speed. The jump vector only raises the vertical component.
            l.Add(Worn("BootsLevitation", "Boots of Levitation", "You drift down gently and spring into the air: no fall damage, much higher jumps. (Feet slot: wear them with a belt or ring.)", UtilityBase, 4, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 6f; s.m_jumpModifier = new Vector3(0f, 0.8f, 0f); }, Forge, 3, "Silver:4,Feathers:20,FEF_SRD_EssenceOfAir:2"));
            // Winged boots have the biggest jump boost of any boots, 1.2 upward, with jumps
            // costing half the stamina.
            l.Add(Worn("WingedBoots", "Winged Boots", "Little wings sprout at the heels: huge jumps and no fall damage. (Feet slot: wear them with a belt or ring.)", UtilityBase, 5, "uncommon",
                s => { s.m_fallDamageModifier = -1f; s.m_jumpModifier = new Vector3(0f, 1.2f, 0f); s.m_jumpStaminaUseModifier = -0.5f; },
                Forge, 4, "Feathers:30,LoxPelt:2,FEF_SRD_EssenceOfAir:3"));
            l.Add(Worn("SlippersSpiderClimbing", "Slippers of Spider Climbing", "Sticky soles: you never slip, fall softly and jump without effort. (Feet slot: wear them with a belt or ring.)", UtilityBase, 3, "uncommon",
                s => { s.m_fallDamageModifier = -0.7f; s.m_jumpStaminaUseModifier = -0.8f; }, Workbench, 3, "DeerHide:4,Resin:10,Guck:2"));

            // m_modifyAttackSkill limits the 1.2 damage modifier to bows, while m_raiseSkill with
            // 0.5 speeds up bow skill gain.
            l.Add(Worn("BracersArchery", "Bracers of Archery", "Your aim is true: +20% damage with bows and crossbows. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.2f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.5f; },
                Workbench, 3, "DeerHide:4,FineWood:6,Feathers:10"));
            // Bracers give a flat 8 armor through m_addArmor, with no damage-type modifiers.
            l.Add(Worn("BracersDefense", "Bracers of Defense", "Bands of warding: +8 armor. (Utility slot.)", UtilityBase, 3, "rare",
                s => { s.m_addArmor = 8f; }, Forge, 2, "Iron:6,TrollHide:2,SurtlingCore:2"));
            l.Add(Worn("GlovesMissileSnaring", "Gloves of Missile Snaring", "You snatch arrows out of the air: half damage from piercing attacks. (Utility slot.)", UtilityBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Pierce, Res)); }, Workbench, 3, "DeerHide:6,TrollHide:2,Iron:2"));
            l.Add(Worn("GlovesSwimmingClimbing", "Gloves of Swimming and Climbing", "Webbed and grippy: swim faster and for longer, and jumping costs less stamina. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.5f; s.m_swimStaminaUseModifier = -0.5f; s.m_jumpStaminaUseModifier = -0.4f; }, Workbench, 2, "DeerHide:4,FEF_SRD_FrogTongue:2,Resin:4"));
            // Cloak armor comes from the stats, and the saving-throw bonus comes from the
            // SaveBonus field set below.
            l.Add(Worn("CloakProtection", "Cloak of Protection", "A plain cloak with a faint shimmer: +4 armor and +1 to saving throws.", CapeBase, 2, "uncommon",
                s => { s.m_addArmor = 4f; }, Workbench, 3, "LinenThread:6,DeerHide:4,SurtlingCore:1"));
            l[l.Count - 1].SaveBonus = 1;
            // The stats callback is empty; the whole effect is the MissChance set below.
            l.Add(Worn("CloakDisplacement", "Cloak of Displacement", "You seem to stand a little to one side of where you really are: 1 in 5 attacks miss you.", CapeBase, 5, "rare",
                s => { }, Forge, 4, "LoxPelt:4,LinenThread:10,Crystal:4"));
            // 0.2 is the "1 in 5 attacks miss you" of the text.
            l[l.Count - 1].MissChance = 0.2f;
            l.Add(Worn("CloakBat", "Cloak of the Bat", "Leathery wings unfold as you fall: no fall damage, better stealth at night.", CapeBase, 3, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 5f; s.m_stealthModifier = -0.3f; }, Workbench, 4, "FEF_SRD_StirgeProboscis:4,LeatherScraps:10,Feathers:10"));
            l.Add(Worn("CloakMantaRay", "Cloak of the Manta Ray", "Wear the hood and swim like a fish: much faster swimming that barely tires you.", CapeBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 1f; s.m_swimStaminaUseModifier = -0.9f; }, Workbench, 2, "NeckTail:6,DeerHide:4,Resin:6"));
            // The only item made at the black forge. The web immunity comes from the Immune patch,
            // not from the stats.
            l.Add(Worn("CloakArachnida", "Cloak of Arachnida", "Black silk with a spider's pattern: poison resistant, and webs can't hold you.", CapeBase, 6, "very rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, Res)); s.m_fallDamageModifier = -0.5f; }, BlackForge, 1, "Carapace:6,FEF_SRD_SpiderSilk:8,Softtissue:4"));
            l[l.Count - 1].Immune = new[] { "Webbed" };
            // Resistant to four elemental types, plus SaveBonus 2 set below.
            l.Add(Worn("MantleSpellResistance", "Mantle of Spell Resistance", "Hostile magic slides off it: resistant to fire, frost, lightning and spirit damage, +2 to saving throws.", CapeBase, 6, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, Res), (HitData.DamageType.Frost, Res), (HitData.DamageType.Lightning, Res), (HitData.DamageType.Spirit, Res)); }, Mage, 1, "Eitr:10,LinenThread:10,BlackCore:1"));
            l[l.Count - 1].SaveBonus = 2;
            // Legendary like the storm belt: mage table, empty recipe, and SaveBonus 2 patched on
            // afterwards.
            l.Add(Worn("RobeArchmagi", "Robe of the Archmagi", "An archmage's robe: +6 armor, twice the Eitr regeneration, magic-resistant, +2 to saving throws.", CapeBase, 7, "legendary",
                s => { s.m_addArmor = 6f; s.m_eitrRegenMultiplier = 2f; s.m_mods = Mods((HitData.DamageType.Fire, Res), (HitData.DamageType.Frost, Res), (HitData.DamageType.Lightning, Res)); }, Mage, 1, ""));
            l[l.Count - 1].SaveBonus = 2;
            // The Intelligence 19 comes from SetsScore; the stats only add a 1.2 Eitr regen
            // multiplier.
            l.Add(Worn("HeadbandIntellect", "Headband of Intellect", "Your Intelligence becomes 19 while you wear it.", HelmBase, 3, "uncommon",
                s => { s.m_eitrRegenMultiplier = 1.2f; }, Forge, 2, "Silver:2,Crystal:2,LeatherScraps:4"));
            l[l.Count - 1].SetsScore[Abil.INT] = 19;
            // Helm of Brilliance adds fire resistance through stats and a fire Rider of 0.2
            // through the patches below, so weapon hits gain fire damage.
            l.Add(Worn("HelmBrilliance", "Helm of Brilliance", "Studded with gems of fire: fire resistance, and your weapon hits burn.", HelmBase, 6, "very rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, Res)); }, Mage, 1, "Ruby:6,Silver:6,SurtlingCore:6"));
            l[l.Count - 1].Rider = "fire";
            l[l.Count - 1].RiderAmount = 0.2f;
            l.Add(Worn("GogglesNight", "Goggles of Night", "Dark lenses that let you see in the dark: your sneaking is harder to spot.", HelmBase, 2, "uncommon",
                s => { s.m_stealthModifier = -0.25f; }, Workbench, 3, "Crystal:1,LeatherScraps:4,GreydwarfEye:6"));
            // Built on HelmBase like the headband. Its only effect is the Wisdom score set below.
            l.Add(Worn("CircletWisdom", "Periapt of Wisdom", "Your Wisdom becomes 19 while you wear it.", HelmBase, 4, "rare",
                s => { }, Forge, 3, "Silver:3,Crystal:3,Thistle:10"));
            l[l.Count - 1].SetsScore[Abil.WIS] = 19;

            // Rings and amulets use TrinketBase. The protection ring mirrors the cloak, with 4
            // armor and SaveBonus 1.
            l.Add(Worn("RingProtection", "Ring of Protection", "+4 armor and +1 to saving throws.", TrinketBase, 3, "rare",
                s => { s.m_addArmor = 4f; }, Forge, 2, "Silver:2,Iron:2,Amber:2"));
            l[l.Count - 1].SaveBonus = 1;
            // Tripled regeneration is the strongest health regen multiplier in this file after the
            // Ioun stone's 2.5x.
            l.Add(Worn("RingRegeneration", "Ring of Regeneration", "Wounds close on their own: health regenerates three times faster.", TrinketBase, 5, "very rare",
                s => { s.m_healthRegenMultiplier = 3f; }, Forge, 4, "Silver:4,Bloodbag:10,Ruby:2"));
            // The elemental resistance rings each use VeryResistant against one damage type. The
            // cold ring also gets Cold and Freezing immunity.
            l.Add(Worn("RingFireResistance", "Ring of Fire Resistance", "Fire hurts you far less.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Fire, VRes)); }, Forge, 2, "Iron:2,SurtlingCore:4,Ruby:1"));
            l.Add(Worn("RingColdResistance", "Ring of Cold Resistance", "Frost hurts you far less, and you don't freeze.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, VRes)); }, Forge, 3, "Silver:2,FEF_SRD_WhiteDragonScale:2"));
            l[l.Count - 1].Immune = new[] { "Cold", "Freezing" };
            l.Add(Worn("RingLightningResistance", "Ring of Lightning Resistance", "Lightning hurts you far less.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Lightning, VRes)); }, Forge, 3, "Silver:2,Crystal:4"));
            l.Add(Worn("RingPoisonResistance", "Ring of Poison Resistance", "Poison and acid hurt you far less.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, VRes)); }, Forge, 2, "Iron:2,Guck:4"));
            l.Add(Worn("RingNecroticResistance", "Ring of Necrotic Resistance", "Spirit and necrotic attacks hurt you far less.", TrinketBase, 4, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, VRes)); }, Forge, 3, "Silver:2,WitheredBone:3,FEF_SRD_Ectoplasm:3"));
            // Free Action has no stats; everything comes from the seven status names in the Immune
            // list below.
            l.Add(Worn("RingFreeAction", "Ring of Free Action", "Nothing can hold you: immune to being restrained, webbed, paralyzed, slowed or knocked down.", TrinketBase, 4, "rare",
                s => { }, Forge, 3, "Silver:4,Chain:2,Feathers:10"));
            l[l.Count - 1].Immune = new[] { "Restrained", "Prone", "Webbed", "Paralyzed", "Slowed", "Knocked", "Engulfed" };
            l.Add(Worn("RingEvasion", "Ring of Evasion", "You slip aside with ease: dodging costs half the stamina.", TrinketBase, 4, "rare",
                s => { s.m_dodgeStaminaUseModifier = -0.5f; }, Forge, 3, "Silver:3,WolfFang:4"));
            l.Add(Worn("RingJumping", "Ring of Jumping", "Leap like a hare: jumps are much higher.", TrinketBase, 2, "uncommon",
                s => { s.m_jumpModifier = new Vector3(0f, 0.7f, 0f); }, Forge, 1, "Bronze:2,Feathers:10"));
            l.Add(Worn("RingSwimming", "Ring of Swimming", "You swim far faster.", TrinketBase, 2, "uncommon",
                s => { s.m_swimSpeedModifier = 0.8f; }, Forge, 1, "Bronze:2,NeckTail:4"));
            l.Add(Worn("RingWarmth", "Ring of Warmth", "Always toasty: you never feel the cold, and frost bothers you less.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Frost, Res)); }, Forge, 2, "Bronze:2,SurtlingCore:2,WolfPelt:1"));
            l[l.Count - 1].Immune = new[] { "Cold", "Freezing" };
            // Mind Shielding lists both Frightened and FairyFrightened, the same pair used by the
            // heroism potion and the telepathy helm.
            l.Add(Worn("RingMindShielding", "Ring of Mind Shielding", "Your thoughts are your own: immune to being charmed or frightened.", TrinketBase, 3, "uncommon",
                s => { }, Forge, 2, "Silver:2,GreydwarfEye:10"));
            l[l.Count - 1].Immune = new[] { "Charmed", "Frightened", "FairyFrightened" };
            // Sets CON to 19 and adds a modest 1.2 regen multiplier.
            l.Add(Worn("AmuletHealth", "Amulet of Health", "Your Constitution becomes 19 while you wear it.", TrinketBase, 4, "rare",
                s => { s.m_healthRegenMultiplier = 1.2f; }, Forge, 3, "Silver:4,Ruby:2,Bloodbag:4"));
            l[l.Count - 1].SetsScore[Abil.CON] = 19;
            l.Add(Worn("AmuletProofDetection", "Amulet of Proof against Detection", "Hard to find by any means: much stealthier.", TrinketBase, 3, "uncommon",
                s => { s.m_stealthModifier = -0.4f; s.m_noiseModifier = -0.3f; }, Forge, 2, "Iron:2,Guck:2,Amber:1"));
            l.Add(Worn("PeriaptHealth", "Periapt of Health", "You never catch a disease: poison bothers you less and you heal a little faster.", TrinketBase, 2, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, Res)); s.m_healthRegenMultiplier = 1.15f; }, Forge, 1, "Bronze:2,Raspberry:10,Amber:1"));
            // Pairs Immune poison damage with the "Poison" status immunity, as the antitoxin does.
            l.Add(Worn("PeriaptProofPoison", "Periapt of Proof against Poison", "Poison can't touch you.", TrinketBase, 3, "rare",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, Imm)); }, Forge, 2, "Iron:2,Guck:6,FEF_SRD_VenomGland:3"));
            l[l.Count - 1].Immune = new[] { "Poison" };
            // Doubles regeneration, and the Immune entry "Drained" covers the "life drain" of the
            // text.
            l.Add(Worn("PeriaptWoundClosure", "Periapt of Wound Closure", "Your wounds knit: health regenerates twice as fast, and bleeding and life drain can't take hold.", TrinketBase, 3, "uncommon",
                s => { s.m_healthRegenMultiplier = 2f; }, Forge, 2, "Iron:2,FEF_SRD_StirgeProboscis:3,Amber:2"));
            l[l.Count - 1].Immune = new[] { "Drained" };
            l.Add(Worn("BroochShielding", "Brooch of Shielding", "Soaks up force: resistant to spirit and lightning damage.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, Res), (HitData.DamageType.Lightning, Res)); }, Forge, 2, "Silver:2,Crystal:2"));
            // Stone of Good Luck raises all skills 10% faster through m_raiseSkill All, and adds
            // SaveBonus 1 below.
            l.Add(Worn("StoneGoodLuck", "Stone of Good Luck", "A polished agate: +1 to saving throws, and your skills improve a little faster.", TrinketBase, 2, "uncommon",
                s => { s.m_raiseSkill = Skills.SkillType.All; s.m_raiseSkillModifier = 0.1f; }, Workbench, 3, "Amber:2,Stone:10,Feathers:4"));
            l[l.Count - 1].SaveBonus = 1;
            // Legendary trinket: mage table, empty recipe, very high spirit resistance and
            // SaveBonus 2.
            l.Add(Worn("ScarabProtection", "Scarab of Protection", "A beetle carved of silver: resistant to spirit damage, +2 to saving throws.", TrinketBase, 6, "legendary",
                s => { s.m_mods = Mods((HitData.DamageType.Spirit, VRes)); }, Mage, 1, ""));
            l[l.Count - 1].SaveBonus = 2;
            l.Add(Worn("NecklaceAdaptation", "Necklace of Adaptation", "You breathe freely anywhere: immune to poison gas and smoke, poison resistant, and you swim much longer.", TrinketBase, 3, "uncommon",
                s => { s.m_mods = Mods((HitData.DamageType.Poison, Res)); s.m_swimStaminaUseModifier = -0.6f; }, Forge, 2, "Iron:2,NeckTail:6,Guck:2"));
            // The stats only lower stealth and noise. The vanishing behaviour described in the
            // text is driven by the SneakInvisible flag set below.
            l.Add(Worn("RingInvisibility", "Ring of Invisibility", "Crouch and keep still for a moment and you vanish from sight: foes can't see you to aim, and you strike first with advantage. Standing up or attacking ends it. (Trinket slot.)",
                TrinketBase, 6, "legendary", s => { s.m_stealthModifier = -0.30f; s.m_noiseModifier = -0.30f; }, Mage, 1, ""));
            l[l.Count - 1].SneakInvisible = true;
            l.Add(Worn("RingWaterWalking", "Ring of Water Walking", "Your feet barely sink: swimming costs no stamina at all and you cut through the water. (Trinket slot.)",
                TrinketBase, 2, "uncommon", s => { s.m_swimStaminaUseModifier = -1f; s.m_swimSpeedModifier = 0.6f; }, Forge, 1, "Bronze:2,NeckTail:6,Resin:4"));
            // No stats. The knock-back comes from PushMult 2.5 set below.
            l.Add(Worn("RingRam", "Ring of the Ram", "A ram's head in iron: your melee blows knock foes back and stagger them. (Trinket slot.)",
                TrinketBase, 3, "rare", s => { }, Forge, 2, "Iron:4,HardAntler:1"));
            l[l.Count - 1].PushMult = 2.5f;
            // Ring of Spell Storing multiplies Eitr regen by 1.5 and raises ElementalMagic skill
            // gain by 0.5.
            l.Add(Worn("RingSpellStoring", "Ring of Spell Storing", "Three tiny gems hold magic for later: Eitr comes back half again as fast and your spellcasting improves faster. (Trinket slot.)",
                TrinketBase, 5, "rare", s => { s.m_eitrRegenMultiplier = 1.5f; s.m_raiseSkill = Skills.SkillType.ElementalMagic; s.m_raiseSkillModifier = 0.5f; }, Mage, 1, "Silver:3,Eitr:6,Crystal:2"));

            // Eyes of the Eagle use the same bow-only damage pattern as the bracers, with a
            // smaller 1.15 multiplier and 0.3 skill gain.
            l.Add(Worn("EyesEagle", "Eyes of the Eagle", "Crystal lenses that see far and sharp: +15% damage with bows, and your archery improves faster.", HelmBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.15f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.3f; }, Workbench, 3, "Crystal:2,Feathers:10,Bronze:1"));
            // The flat 2 armor comes from stats. The saving-throw bonus and both fear names plus
            // Charmed come from the two patches below.
            l.Add(Worn("HelmTelepathy", "Helm of Telepathy", "You hear the surface thoughts of the creatures around you: +1 to saving throws, and nothing can frighten or charm you.", HelmBase, 4, "uncommon",
                s => { s.m_addArmor = 2f; }, Forge, 3, "Silver:4,GreydwarfEye:10,Crystal:2"));
            l[l.Count - 1].SaveBonus = 1;
            l[l.Count - 1].Immune = new[] { "Frightened", "Charmed", "FairyFrightened" };
            // The empty stats callback leaves all of the effect to Rider "fire" with RiderAmount
            // 0.15.
            l.Add(Worn("CircletBlasting", "Circlet of Blasting", "A sun stone burns at its brow: your weapon hits scorch with extra fire.", HelmBase, 3, "uncommon",
                s => { }, Forge, 2, "Bronze:4,SurtlingCore:4"));
            l[l.Count - 1].Rider = "fire";
            l[l.Count - 1].RiderAmount = 0.15f;
            l.Add(Worn("HatDisguise", "Hat of Disguise", "A wide-brimmed traveller's hat that makes you look like anyone at all: much harder to notice, and you make less noise.", HelmBase, 2, "uncommon",
                s => { s.m_stealthModifier = -0.35f; s.m_noiseModifier = -0.25f; }, Workbench, 3, "DeerHide:4,Feathers:6,GreydwarfEye:6"));
            // The wings cap fall speed at 3, the lowest m_maxMaxFallSpeed used here, and pair it
            // with a 1.0 jump boost.
            l.Add(Worn("WingsFlying", "Wings of Flying", "Great feathered wings on a harness: you fall gently, never take fall damage, and leap far higher. (Shoulder slot.)", CapeBase, 5, "rare",
                s => { s.m_fallDamageModifier = -1f; s.m_maxMaxFallSpeed = 3f; s.m_jumpModifier = new Vector3(0f, 1f, 0f); s.m_jumpStaminaUseModifier = -0.5f; }, Forge, 4, "Feathers:40,FEF_SRD_EssenceOfAir:4,LoxPelt:2"));
            l.Add(Worn("RobeStars", "Robe of Stars", "Night-blue and scattered with silver stars: +4 armor, +1 to saving throws, and your Eitr returns half again as fast.", CapeBase, 6, "very rare",
                s => { s.m_addArmor = 4f; s.m_eitrRegenMultiplier = 1.5f; }, Mage, 1, "LinenThread:12,Eitr:8,Crystal:4"));
            l[l.Count - 1].SaveBonus = 1;
            l.Add(Worn("RobeEyes", "Robe of Eyes", "Covered in embroidered eyes that watch every way: +1 to saving throws, +4 armor, and no gaze can turn you to stone.", CapeBase, 5, "rare",
                s => { s.m_addArmor = 4f; }, Mage, 1, "LinenThread:10,GreydwarfEye:20,Eitr:4"));
            l[l.Count - 1].SaveBonus = 1;
            l[l.Count - 1].Immune = new[] { "Petrified" };
            // The quiver is built on UtilityBase and reuses the bow damage and skill-gain pattern
            // at 1.1 and 0.3.
            l.Add(Worn("EfficientQuiver", "Efficient Quiver", "A quiver with more room inside than out, and pockets for javelins and a spare stave: +10% damage with bows, and your archery improves faster. (Utility slot.)", UtilityBase, 2, "uncommon",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.1f; s.m_raiseSkill = Skills.SkillType.Bows; s.m_raiseSkillModifier = 0.3f; }, Workbench, 3, "DeerHide:6,FineWood:4,Feathers:10"));
            l.Add(Worn("QuiverEhlonna", "Quiver of Ehlonna", "Green leather climbing with golden leaves, never short of arrows: +20% damage with bows and +40 carry weight. (Utility slot.)", UtilityBase, 4, "rare",
                s => { s.m_modifyAttackSkill = Skills.SkillType.Bows; s.m_damageModifier = 1.2f; s.m_addMaxCarryWeight = 40f; }, Forge, 3, "TrollHide:4,FineWood:6,Silver:2"));
            // Ioun stones: trinkets crafted at the mage table.
            SrdItemDef Ioun(string id, string name, string desc, int tier, string rarity, Action<SE_Stats> st, string recipe)
                { return Worn(id, name, desc + " It circles your head. (Trinket slot.)", TrinketBase, tier, rarity, st, Mage, 1, recipe); }
            // Ioun wraps Worn with TrinketBase, the mage table at level 1 and a fixed sentence
            // appended to each description. The six ability stones add 2 through AddsScore,
            // whereas belts and headbands overwrite a score through SetsScore.
            l.Add(Ioun("IounAgility", "Ioun Stone of Agility", "A deep red sphere: +2 Dexterity (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,FEF_SRD_EssenceOfAir:1"));
            l[l.Count - 1].AddsScore[Abil.DEX] = 2;
            l.Add(Ioun("IounFortitude", "Ioun Stone of Fortitude", "A pink rhomboid: +2 Constitution (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Bloodbag:6"));
            l[l.Count - 1].AddsScore[Abil.CON] = 2;
            l.Add(Ioun("IounInsight", "Ioun Stone of Insight", "An incandescent blue sphere: +2 Wisdom (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Thistle:10"));
            l[l.Count - 1].AddsScore[Abil.WIS] = 2;
            l.Add(Ioun("IounIntellect", "Ioun Stone of Intellect", "A marbled scarlet and blue sphere: +2 Intelligence (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Sap:4"));
            l[l.Count - 1].AddsScore[Abil.INT] = 2;
            l.Add(Ioun("IounLeadership", "Ioun Stone of Leadership", "A marbled pink and green sphere: +2 Charisma (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,Ruby:2"));
            l[l.Count - 1].AddsScore[Abil.CHA] = 2;
            l.Add(Ioun("IounStrength", "Ioun Stone of Strength", "A pale blue rhomboid: +2 Strength (to a maximum of 20).", 5, "very rare", s => { }, "Crystal:4,Eitr:6,TrollHide:4"));
            l[l.Count - 1].AddsScore[Abil.STR] = 2;
            // The protection stone is tier 4 and rare, cheaper than the ability stones, and
            // matches the protection ring's 4 armor and SaveBonus 1.
            l.Add(Ioun("IounProtection", "Ioun Stone of Protection", "A dusty rose prism: +4 armor and +1 to saving throws.", 4, "rare",
                s => { s.m_addArmor = 4f; }, "Crystal:4,Eitr:4,Iron:4"));
            l[l.Count - 1].SaveBonus = 1;
            // The legendary stone passes an empty recipe, like the other legendary items.
            l.Add(Ioun("IounRegeneration", "Ioun Stone of Regeneration", "A pearly white spindle: your health regenerates two and a half times as fast.", 6, "legendary",
                s => { s.m_healthRegenMultiplier = 2.5f; }, ""));

            // --------------------------- wands, staffs, necklace, horn, globe, pipes ---------------------------
            SrdItemDef Charged(string id, string name, string desc, string[] bases, FairyAbility spell, FairyAbility? spell2,
                int charges, int tier, string rarity, string station, int lvl, string recipe)
            {
                // Charged items carry a primary Spell, an optional Spell2 that the descriptions
                // tie to crouching, and a Charges count. Extra flags such as ConsumeWhenEmpty are
                // patched after the Add.
                return new SrdItemDef { Id = id, Name = name, Desc = desc, Kind = SrdKind.Charged, Bases = bases, Spell = spell, Spell2 = spell2,
                    Charges = charges, Tier = tier, Rarity = rarity, Station = station, StationLevel = lvl, Recipe = recipe };
            }
            // The three rare wands share seven charges, tier 5 and mage table level 1, and differ
            // only in spell and recipe.
            l.Add(Charged("WandFireballs", "Wand of Fireballs", "Use it to cast Fireball. 7 charges; recharges after a long rest.", WandBase, FairyAbility.Fireball, null, 7, 5, "rare", Mage, 1, "FineWood:4,SurtlingCore:6,Crystal:2,Eitr:4"));
            l.Add(Charged("WandLightningBolts", "Wand of Lightning Bolts", "Use it to cast Lightning Bolt. 7 charges; recharges after a long rest.", WandBase, FairyAbility.LightningBolt, null, 7, 5, "rare", Mage, 1, "FineWood:4,Thunderstone:1,Crystal:2,Eitr:4"));
            l.Add(Charged("WandParalysis", "Wand of Paralysis", "Use it to cast Hold Person. 7 charges; recharges after a long rest.", WandBase, FairyAbility.HoldPerson, null, 7, 5, "rare", Mage, 1, "FineWood:4,Guck:4,Crystal:2,Eitr:4"));
            l.Add(Charged("WandBinding", "Wand of Binding", "Use it to cast Hold Person; crouch while using it for Faerie Fire. 7 charges.", WandBase, FairyAbility.HoldPerson, FairyAbility.FaerieFire, 7, 5, "rare", Mage, 1, "FineWood:4,Chain:2,Crystal:2,Eitr:4"));
            // The war mage wand is the only wand made at the forge, at level 3, with 5 charges.
            l.Add(Charged("WandWarMage", "Wand of the War Mage", "Use it to cast Guiding Bolt; crouch for Scorching Ray. 5 charges.", WandBase, FairyAbility.GuidingBolt, FairyAbility.ScorchingRay, 5, 4, "uncommon", Forge, 3, "FineWood:4,Silver:2,Crystal:2"));
            // Staves list a staff item first and fall back through further base names, ending in
            // FineWood.
            l.Add(Charged("StaffFire", "Staff of Fire", "Use it to cast Fireball; crouch for Burning Hands. 10 charges.", new[] { "StaffFireball", "FineWood" }, FairyAbility.Fireball, FairyAbility.BurningHands, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,SurtlingCore:10,Eitr:10"));
            l.Add(Charged("StaffFrost", "Staff of Frost", "Use it to cast Cone of Cold; crouch for Ice Storm. 10 charges.", new[] { "StaffIceShards", "FineWood" }, FairyAbility.ConeOfCold, FairyAbility.IceStorm, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,FreezeGland:5,FEF_SRD_WhiteDragonScale:3,Eitr:10"));
            l.Add(Charged("StaffHealing", "Staff of Healing", "Use it to cast Cure Wounds; crouch for Mass Cure Wounds. 10 charges.", new[] { "StaffShield", "FineWood" }, FairyAbility.CureWounds, FairyAbility.MassCureWounds, 10, 6, "rare", Mage, 1, "YggdrasilWood:6,Sap:6,Eitr:8"));
            l.Add(Charged("StaffThunderLightning", "Staff of Thunder and Lightning", "Use it to cast Lightning Bolt; crouch for Thunderwave. 10 charges.", new[] { "StaffLightning", "StaffFireball", "FineWood" }, FairyAbility.LightningBolt, FairyAbility.Thunderwave, 10, 6, "very rare", Mage, 1, "YggdrasilWood:6,Thunderstone:2,Eitr:10"));
            l.Add(Charged("StaffWoodlands", "Staff of the Woodlands", "Use it to cast Bramble Lash; crouch for Goodberry. 10 charges.", new[] { "FineWood" }, FairyAbility.BrambleLash, FairyAbility.Goodberry, 10, 3, "rare", Forge, 2, "ElderBark:10,Root:4,FEF_SRD_MoundSpores:3"));
            // Staff of Power has the most charges here, 20, and an empty recipe.
            l.Add(Charged("StaffStriking", "Staff of Power", "Use it to cast Magic Missile; crouch for Cone of Cold. 20 charges.", new[] { "StaffSkeleton", "StaffFireball", "FineWood" }, FairyAbility.MagicMissile, FairyAbility.ConeOfCold, 20, 7, "very rare", Mage, 1, ""));
            l.Add(Charged("NecklaceFireballs", "Necklace of Fireballs", "Pluck a bead and throw it: casts Fireball. 5 beads; the necklace is gone when they are.", new[] { "AmberPearl" }, FairyAbility.Fireball, null, 5, 5, "rare", Forge, 4, "AmberPearl:5,SurtlingCore:5,Silver:2"));
            // Marks the necklace to be removed once its five beads are spent, as its text says.
            l[l.Count - 1].ConsumeWhenEmpty = true;
            l.Add(Charged("HornBlasting", "Horn of Blasting", "Blow it to cast Thunderwave. 3 charges.", new[] { "HardAntler", "Wood" }, FairyAbility.Thunderwave, null, 3, 3, "rare", Forge, 2, "HardAntler:1,Iron:2,Thunderstone:1"));
            // Driftglobe is the lowest-tier charged item: a workbench level-2 recipe with 10
            // charges of DancingLights.
            l.Add(Charged("Driftglobe", "Driftglobe", "A little glass orb that floats and glows: casts Dancing Lights. 10 charges.", new[] { "Crystal" }, FairyAbility.DancingLights, null, 10, 2, "uncommon", Workbench, 2, "Crystal:1,Resin:4"));
            l.Add(Charged("PipesHaunting", "Pipes of Haunting", "Their eerie tune unsettles foes: casts Hex; crouch for Charm Person. 3 charges.", new[] { "BoneFragments", "Wood" }, FairyAbility.Hex, FairyAbility.CharmPerson, 3, 2, "uncommon", Workbench, 2, "BoneFragments:10,FEF_SRD_Ectoplasm:2"));

            // ---- Horn of Valhalla: summons spirit warriors for a while, once per long rest.
            l.Add(new SrdItemDef { Id = "HornValhalla", Name = "Horn of Valhalla", Kind = SrdKind.Charged, Bases = new[] { "HardAntler", "Wood" }, Charges = 1, Tier = 5, Rarity = "rare",
                Desc = "Blow it and the spirits of fallen warriors answer: three spectral skeleton warriors fight for you for 3 minutes. Once per long rest.",
                OnUse = (p, d) => SummonAllies(p, "Skeleton_Friendly", 3, 180f),
                Station = Mage, StationLevel = 1, Recipe = "HardAntler:2,Silver:6,Eitr:6" });

            // --------------------------- manuals and tomes ---------------------------
            l.Add(new SrdItemDef { Id = "TomeAdvancement", Name = "Tome of Advancement", Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" }, Charges = 1, Tier = 99, Rarity = "artifact", ConsumeWhenEmpty = true, Recipe = "",
                Desc = "A heavy book of deeds and lessons, granted by the gods (or the server admin). Use it to gain one character level (up to 12). It crumbles to dust once read.",
                TryUse = (p, d) => FairyRace.FefAdmin.UseTome(p) });
            // Adds one tier-99 book per entry in FefAdmin.Manuals. These books have empty recipes
            // and are removed after their single charge is used.
            foreach (var md in FairyRace.FefAdmin.Manuals)
            {
                // Each pass gets its own def, which both the Desc text and the TryUse lambda use,
                // so every manual's handler stays bound to its own entry.
                var def = md;
                // The ability's long name comes from indexing FifthEd.AbilLong with the Abil value
                // cast to int, so that value must be a valid index into the array.
                l.Add(new SrdItemDef { Id = def.Id, Name = def.Name, Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" }, Charges = 1, Tier = 99, Rarity = "very rare", ConsumeWhenEmpty = true, Recipe = "",
                    Desc = def.Desc + " Reading it permanently raises your " + FifthEd.AbilLong[(int)def.Abil] + " by 2, and your maximum for it by 2 (up to 30). The book's magic is spent once read.",
                    TryUse = (p, d) => FairyRace.FefAdmin.UseManual(p, def) });
            }
            // The codex follows the tome pattern, with a single charge, consumed on use, and the
            // result taken from FefAdmin.UseCodex.
            l.Add(new SrdItemDef { Id = "CodexHiddenTalents", Name = "Codex of Hidden Talents", Kind = SrdKind.Charged, Bases = new[] { "Thunderstone", "AmberPearl" }, Charges = 1, Tier = 99, Rarity = "very rare", ConsumeWhenEmpty = true, Recipe = "",
                Desc = "A dark, gold-locked book of techniques no school teaches. Reading it gives you one extra feat choice (or an Ability Score Improvement, from level 4), to pick on the character sheet. The lock crumbles once it's read.",
                TryUse = (p, d) => FairyRace.FefAdmin.UseCodex(p) });

            // With a count of 1, SummonAllies places the wolf 2.5 units straight ahead of the
            // player, for 300 s (5 minutes). The gargoyle heart part goes into the recipe as
            // FEF_SRD_GargoyleHeart.
            l.Add(new SrdItemDef { Id = "FigurineOnyxDog", Name = "Figurine of Wondrous Power (Onyx Dog)", Kind = SrdKind.Charged, Bases = new[] { "WolfFang", "Stone" }, Charges = 1, Tier = 3, Rarity = "rare",
                Desc = "Speak the command word and the little stone dog becomes a real wolf that fights at your side for 5 minutes. Once per long rest.",
                OnUse = (p, d) => SummonAllies(p, "Wolf", 1, 300f),
                Station = Forge, StationLevel = 2, Recipe = "Obsidian:4,FEF_SRD_GargoyleHeart:1,Silver:2" });

            // --------------------------- rune components ---------------------------
            foreach (var e in Enchantments)
            {
                // One rune per enchantment, in Enchantments order, with Id "Rune" plus the
                // enchantment Id (for example RuneFlameTongue). The base item depends on the
                // target: SurtlingCore for weapons, Crystal for shields, Amber for armor. The
                // lower-cased target name goes into the text, so Weapon1's rune reads "Use it
                // while your weapon is equipped"; armor runes add the chest, legs, helmet order.
                l.Add(new SrdItemDef { Id = "Rune" + e.Id, Name = "Rune of " + e.Name, Kind = SrdKind.Rune, Ench = e.Id, Tier = e.Tier, Rarity = e.Rarity, Bases = new[] { e.Target == EnchTarget.Weapon ? "SurtlingCore" : e.Target == EnchTarget.Shield ? "Crystal" : "Amber" },
                    Desc = "Use it while your " + e.Target.ToString().ToLowerInvariant() + " is equipped" + (e.Target == EnchTarget.Armor ? " (chest, then legs, then helmet)" : "") + " to make it: " + e.Name + ". " + e.Desc + " It replaces any enchantment already there.",
                    Station = RuneStation(e), StationLevel = RuneLevel(e), Recipe = RuneRecipe(e) });
            }

            // Runes come last, so every hand-written item sits before them in the list.
            return l;
        }

        /// <summary>
        /// Ends a fixed set of harmful statuses for the elixir. Poison is removed through the
        /// game's own static hash, and the six named conditions through FefMonsterSE.Hash.
        /// </summary>
        private static void ClearConditions(Player p)
        {
            SEMan seman = p.GetSEMan();
            // Without a status-effect manager there is nothing to clear, so the method returns
            // quietly.
            if (seman == null) return;
            seman.RemoveStatusEffect(SEMan.s_statusEffectPoison, true);
            // Names that are not active on the player are still passed to RemoveStatusEffect. The
            // list is fixed, so the curing covers these six names plus poison.
            foreach (var name in new[] { "Paralyzed", "Petrified", "Drained", "Weakened", "Slowed", "Webbed" })
                seman.RemoveStatusEffect(FefMonsterSE.Hash(name), true);
        }

        /// <summary>
        /// Spawns count copies of a prefab around the player, hands them to the player's side and
        /// limits their lifetime with FefTimedAlly. Both the Horn of Valhalla and the onyx dog
        /// figurine route through here.
        /// </summary>
        private static void SummonAllies(Player p, string prefabName, int count, float seconds)
        {
            // The prefab stays null if ZNetScene.instance is missing or the name is unknown, and
            // the next check stops the summon in either case.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                // Shows a centre message and spawns nothing, so the caller cannot tell from a
                // return value whether the call failed.
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Nothing answers the call."), 0, null, false);
                return;
            }
            // Each ally is rotated by 120 degrees more than the one before, so three allies stand
            // evenly around the player. A fourth would share the first one's spot at 360 degrees.
            for (int i = 0; i < count; i++)
            {
                // Position is 2.5 units along the player's forward direction turned by 120 × i
                // degrees about the vertical, then raised 0.5 units. Example: i = 1 puts the ally
                // 2.5 units out at 120 degrees from facing.
                Vector3 pos = p.transform.position + Quaternion.Euler(0f, 120f * i, 0f) * p.transform.forward * 2.5f + Vector3.up * 0.5f;
                // Each spawn copies the player's rotation, so the allies face the same way the
                // player does.
                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, p.transform.rotation);
                Character ch = go.GetComponent<Character>();
                if (ch != null)
                {
                    // Setting the Players faction and tamed state makes the spawn fight on the
                    // player's side. A prefab without a Character component skips this but still
                    // gets the timer.
                    ch.m_faction = Character.Faction.Players;
                    ch.SetTamed(true);
                }
                // FefTimedAlly receives the lifetime in seconds, for example 180 for the horn.
                go.AddComponent<FefTimedAlly>().Seconds = seconds;
            }
            // The wording is picked from count, so the horn's three allies get the plural message
            // and the figurine's single wolf gets the singular one.
            p.Message(MessageHud.MessageType.Center, FefLoc.L(count > 1 ? "Allies answer your call!" : "An ally answers your call!"), 0, null, false);
        }

        // ---- bases ----
        private static readonly string[] PotionBase = { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty" };
        /// <summary>
        /// These base lists are declared above Enchantments and Items. Static initializers run in
        /// textual order, so these arrays are set before BuildItems reads them; moved below Items,
        /// the builders would copy null into every Bases field.
        /// </summary>
        private static readonly string[] FoodBase = { "CookedMeat", "Bread" };
        private static readonly string[] FlaskBase = { "BombOoze", "Ooze", "Resin" };
        private static readonly string[] UtilityBase = { "BeltStrength" };
        private static readonly string[] CapeBase = { "CapeLinen", "CapeDeerHide" };
        private static readonly string[] HelmBase = { "HelmetLeather" };
        /// <summary>
        /// The trinket bases end with BeltStrength, the same item that makes up the whole of
        /// UtilityBase.
        /// </summary>
        private static readonly string[] TrinketBase = { "TrinketBronzeHealth", "TrinketIronHealth", "TrinketSilverDamage", "TrinketBlackDamageHealth", "BeltStrength" };
        private static readonly string[] WandBase = { "Wood" };

        /// <summary>
        /// Must be initialized before Items. BuildItems loops over Enchantments to make runes, and
        /// if this field were declared later it would still be null then, so that loop would throw.
        /// </summary>
        public static readonly List<SrdEnch> Enchantments = BuildEnchantments();
        /// <summary>
        /// Filled once when the class is first used. It holds every item built above, runes
        /// included, in insertion order.
        /// </summary>
        public static readonly List<SrdItemDef> Items = BuildItems();

        // --------------------------- small builders ---------------------------
        // cyo = a mead-based potion with its own effect; cyp = a thrown flask
        internal static SrdItemDef cyo(string id, string name, string desc, float ttl, int tier, string rarity,
            Action<SE_Stats> st, string recipe = "", int lvl = 2)
        {
            // Defaults to an empty recipe and cauldron level 2. Every cyo potion gets the mead
            // bases and the cauldron, and callers change Station after the Add when they need
            // another station, as with the oil and Basic Poison.
            return new SrdItemDef { Id = id, Name = name, Desc = desc, Kind = SrdKind.Potion, Bases = PotionBase, Tier = tier, Rarity = rarity,
                Stats = st, Ttl = ttl, Station = Cauldron, StationLevel = lvl, Recipe = recipe };
        }

        /// <summary>
        /// Every flask is common and uses the flask bases. The station defaults to the workbench
        /// and the radius to 3. type is a damage category name or "none", and effect names an extra
        /// result such as "restrain" or "prone", or stays null for plain damage.
        /// </summary>
        internal static SrdItemDef cyp(string id, string name, string desc, string type, float dmg, int tier, string recipe,
            string station = "piece_workbench", string effect = null, float radius = 3f)
        {
            return new SrdItemDef { Id = id, Name = name, Desc = desc, Kind = SrdKind.Throwable, Bases = FlaskBase, Tier = tier, Rarity = "common",
                ThrowType = type, ThrowDamage = dmg, ThrowEffect = effect, ThrowRadius = radius, Station = station, Recipe = recipe };
        }
    }
}
