/*
 * Holds the mod's item data. BuildEnchantments returns a list of SrdEnch records, one per
 * enchantment, each with its target, tier and optional rarity. RuneRecipe, RuneStation and
 * RuneLevel turn one record into its rune's crafting cost, station and station level. A lazily
 * built dictionary of per-Id recipes overrides the tier defaults. The file also holds fairy and
 * manuscript tuning constants, plus public static fields that keep the last blink origin, targets,
 * wonders and counts as process-wide mutable state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // The declarative item data the mod registers: the magic item enchantments with
    // their tiers, rune recipes and crafting stations, plus the fairy ability tuning values.
    public static partial class FefSrdItemsData
    {
        // crafting stations:
        private const string Cauldron = "piece_cauldron";
        private const string Workbench = "piece_workbench";
        /// <summary>
        /// Forge is the station RuneStation returns for every tier up to 5, including tiers 0 or
        /// below.
        /// </summary>
        private const string Forge = "forge";
        /// <summary>
        /// Mage is returned for tier 6 and for any higher tier, so tier 7 legendaries also map
        /// here.
        /// </summary>
        private const string Mage = "piece_magetable";
        private const string BlackForge = "blackforge";
        // shorthands for the Valheim damage-modifier table:
        private const HitData.DamageModifier Res = HitData.DamageModifier.Resistant;
        /// <summary>
        /// Aliases for HitData.DamageModifier values, used as the second element of the tuples
        /// handed to Mods; Res maps to Resistant, the 0.5 multiplier named in the enchantment
        /// notes.
        /// </summary>
        private const HitData.DamageModifier VRes = HitData.DamageModifier.VeryResistant;
        private const HitData.DamageModifier Imm = HitData.DamageModifier.Immune;

        /// <summary>
        /// Turns (type, modifier) tuples into DamageModPair entries in argument order; for example
        /// Mods((HitData.DamageType.Fire, Res)) yields one pair with m_type Fire and m_modifier
        /// Resistant. Duplicate types are kept as separate entries, and a call with no arguments
        /// returns an empty list.
        /// </summary>
        private static List<HitData.DamageModPair> Mods(params (HitData.DamageType, HitData.DamageModifier)[] m)
        {
            // A new list is built on each call, so no two callers share one list.
            var l = new List<HitData.DamageModPair>();
            foreach (var t in m)
                l.Add(new HitData.DamageModPair { m_type = t.Item1, m_modifier = t.Item2 });
            return l;
        }

        // ---------------- magic item ENCHANTMENTS ----------------
        // Every SRD magic item enchantment with its target, tier and rarity.
        // +N = +10% damage per step on weapons; resistances map to "Resistant",
        // Valheim's 0.5 damage multiplier, the nearest match to half damage.
        private static List<SrdEnch> BuildEnchantments()
        {
            // Fields an entry leaves unset keep their defaults, so an entry without Rarity, such
            // as Flame Tongue, never matches the "legendary" check in RuneRecipe. Plus scales in
            // steps of 10%, so Plus = 2 means +20% on a weapon. AddFrac adds a second damage type
            // beside the Plus step, as in Vicious with +10% and a 0.1 slash rider. SlayerMatch
            // lists mix plain name fragments with "faction:" prefixed entries, and SlayerMult is
            // the multiplier against matching foes.
            var items = new List<SrdEnch>
            {
                // flat tiers: +1/+2/+3 weapons:
                new() { Id = "Weapon1", Name = "+1 Weapon", Target = EnchTarget.Weapon, Plus = 1, Tier = 2, Rarity = "uncommon",
                    Desc = "A finely enchanted edge: +10% damage." },
                new() { Id = "Weapon2", Name = "+2 Weapon", Target = EnchTarget.Weapon, Plus = 2, Tier = 4, Rarity = "rare",
                    Desc = "Strongly enchanted: +20% damage." },
                new() { Id = "Weapon3", Name = "+3 Weapon", Target = EnchTarget.Weapon, Plus = 3, Tier = 6, Rarity = "very rare",
                    Desc = "Mightily enchanted: +30% damage." },
                // weapon abilities
                new() { Id = "FlameTongue", Name = "Flame Tongue", Target = EnchTarget.Weapon, AddType = "fire", AddFrac = 0.4f, Tier = 3,
                    Desc = "Speak the word and the blade bursts into flame: extra fire damage and a bright light." },
                new() { Id = "FrostBrand", Name = "Frost Brand", Target = EnchTarget.Weapon, AddType = "frost", AddFrac = 0.35f, Tier = 4, Rarity = "very rare",
                    Desc = "Rimed with frost that never melts: extra frost damage." },
                new() { Id = "Lightning", Name = "Weapon of Lightning", Target = EnchTarget.Weapon, AddType = "lightning", AddFrac = 0.35f, Tier = 4,
                    Desc = "Crackles with stored lightning, like a javelin of lightning: extra lightning damage." },
                new() { Id = "Venom", Name = "Weapon of Venom", Target = EnchTarget.Weapon, AddType = "poison", AddFrac = 0.35f, Tier = 3,
                    Desc = "A black venom beads on its edge, like a dagger of venom: extra poison damage." },
                new() { Id = "Vicious", Name = "Vicious Weapon", Target = EnchTarget.Weapon, Plus = 1, AddType = "slash", AddFrac = 0.1f, Tier = 3,
                    Desc = "Brutal and cruel: +10% damage and a little extra bite." },
                new() { Id = "Sharpness", Name = "Weapon of Sharpness", Target = EnchTarget.Weapon, Plus = 1, AddType = "slash", AddFrac = 0.3f, Tier = 6, Rarity = "very rare",
                    Desc = "Keen beyond any whetstone, like a sword of sharpness: much more slashing damage." },
                new() { Id = "Wounding", Name = "Weapon of Wounding", Target = EnchTarget.Weapon, AddType = "poison", AddFrac = 0.25f, Tier = 4,
                    Desc = "Its cuts bleed and won't close, like a sword of wounding: extra damage over time." },
                new() { Id = "LifeStealing", Name = "Weapon of Life Stealing", Target = EnchTarget.Weapon, LifeSteal = 0.08f, Tier = 5,
                    Desc = "Drinks the life of what it cuts, like a sword of life stealing: you heal a little with every hit." },
                new() { Id = "DragonSlayer", Name = "Dragon Slayer", Target = EnchTarget.Weapon, Plus = 1, SlayerMult = 2f,
                    SlayerMatch = new[] { "Hatchling", "Dragon", "Wyvern", "Wyrmling", "dragon" }, Tier = 4,
                    Desc = "Forged for one purpose: double damage against drakes and dragons." },
                new() { Id = "GiantSlayer", Name = "Giant Slayer", Target = EnchTarget.Weapon, Plus = 1, SlayerMult = 2f,
                    SlayerMatch = new[] { "Troll", "Giant", "Ogre", "Ettin", "giant" }, Tier = 3,
                    Desc = "Heavy with old grudges: double damage against trolls and giants." },
                // spirit damage riders and bonuses against undead, fiends and constructs:
                new() { Id = "Disruption", Name = "Weapon of Disruption", Target = EnchTarget.Weapon, AddType = "spirit", AddFrac = 0.3f,
                    SlayerMult = 1.6f, SlayerMatch = new[] { "faction:Undead", "faction:Demon" }, Tier = 3,
                    Desc = "Shines against the dead, like a mace of disruption: extra spirit damage and much more against undead and fiends." },
                new() { Id = "Smiting", Name = "Weapon of Smiting", Target = EnchTarget.Weapon, Plus = 1, SlayerMult = 2f,
                    SlayerMatch = new[] { "Golem", "construct", "Armor" }, Tier = 4,
                    Desc = "Rings like a bell on stone and steel, like a mace of smiting: double damage against constructs." },
                new() { Id = "Thunderbolts", Name = "Weapon of Thunderbolts", Target = EnchTarget.Weapon, Plus = 1, AddType = "lightning", AddFrac = 0.3f,
                    SlayerMult = 1.5f, SlayerMatch = new[] { "Troll", "Giant", "giant" }, Tier = 6, Rarity = "legendary",
                    Desc = "Booms with every blow, like a hammer of thunderbolts: lightning damage, extra against giants." },
                new() { Id = "HolyAvenger", Name = "Holy Avenger", Target = EnchTarget.Weapon, Plus = 3, AddType = "spirit", AddFrac = 0.4f,
                    SlayerMult = 1.5f, SlayerMatch = new[] { "faction:Undead", "faction:Demon" }, Tier = 7, Rarity = "legendary",
                    Desc = "A paladin's blessed weapon: +30% damage, radiant (spirit) damage, even more against undead and fiends." },
                // instant-kill and life-steal weapons:
                new() { Id = "NineLives", Name = "Nine Lives Stealer", Target = EnchTarget.Weapon, Plus = 2, InstantKill = 0.15f, Tier = 6, Rarity = "very rare",
                    Desc = "A blade that hungers for the killing stroke: badly wounded foes may die outright." },
                new() { Id = "Vorpal", Name = "Vorpal Weapon", Target = EnchTarget.Weapon, Plus = 3, InstantKill = 0.1f, AddType = "slash", AddFrac = 0.2f, Tier = 7, Rarity = "legendary",
                    Desc = "Snicker-snack: +30% damage, and a wounded foe's head may leave its shoulders." },
                new() { Id = "Berserker", Name = "Berserker Weapon", Target = EnchTarget.Weapon, Plus = 1, LifeSteal = 0.04f, Tier = 3,
                    Desc = "Fills you with battle-rage, like a berserker axe: +10% damage and a trickle of stolen vigour." },
                // SRD magic armor:
                new() { Id = "Armor1", Name = "+1 Armor", Target = EnchTarget.Armor, Plus = 1, Tier = 2, Rarity = "rare",
                    Desc = "Enchanted plates and links: more armor." },
                new() { Id = "Armor2", Name = "+2 Armor", Target = EnchTarget.Armor, Plus = 2, Tier = 4, Rarity = "very rare",
                    Desc = "Strongly enchanted: much more armor." },
                new() { Id = "Armor3", Name = "+3 Armor", Target = EnchTarget.Armor, Plus = 3, Tier = 6, Rarity = "legendary",
                    Desc = "Mightily enchanted: far more armor." },
                new() { Id = "Adamantine", Name = "Adamantine Armor", Target = EnchTarget.Armor, ArmorFlat = 4f, Resist = "physical", Tier = 4, Rarity = "uncommon",
                    Desc = "Reinforced with the hardest metal known: more armor and less physical damage." },
                new() { Id = "Mithral", Name = "Mithral Armor", Target = EnchTarget.Armor, ArmorFlat = 2f, NoMovePenalty = true, Tier = 4, Rarity = "uncommon",
                    Desc = "Light as silk: this armor no longer slows you down." },
                new() { Id = "ElvenChain", Name = "Elven Chain", Target = EnchTarget.Armor, Plus = 1, NoMovePenalty = true, Tier = 5,
                    Desc = "Fine elven links: more armor and no movement penalty." },
                new() { Id = "DwarvenPlate", Name = "Dwarven Plate", Target = EnchTarget.Armor, Plus = 2, ArmorFlat = 4f, Tier = 6, Rarity = "very rare",
                    Desc = "Masterwork of the deep forges: much more armor." },
                new() { Id = "ResistFire", Name = "Armor of Fire Resistance", Target = EnchTarget.Armor, Resist = "fire", Tier = 3,
                    Desc = "Takes half damage from fire." },
                new() { Id = "ResistCold", Name = "Armor of Cold Resistance", Target = EnchTarget.Armor, Resist = "frost", Tier = 3,
                    Desc = "Takes half damage from frost." },
                new() { Id = "ResistLightning", Name = "Armor of Lightning Resistance", Target = EnchTarget.Armor, Resist = "lightning", Tier = 3,
                    Desc = "Takes half damage from lightning." },
                new() { Id = "ResistPoison", Name = "Armor of Poison Resistance", Target = EnchTarget.Armor, Resist = "poison", Tier = 3,
                    Desc = "Takes half damage from poison and acid." },
                new() { Id = "ResistNecrotic", Name = "Armor of Necrotic Resistance", Target = EnchTarget.Armor, Resist = "spirit", Tier = 4,
                    Desc = "Takes half damage from necrotic and spirit attacks." },
                new() { Id = "DragonScale", Name = "Dragon Scale Mail", Target = EnchTarget.Armor, Plus = 1, Resist = "fire", Tier = 5, Rarity = "very rare",
                    Desc = "Scales of a slain dragon: more armor and half damage from fire." },
                new() { Id = "EfreetiChain", Name = "Efreeti Chain", Target = EnchTarget.Armor, Plus = 3, Resist = "fire", Tier = 7, Rarity = "legendary",
                    Desc = "Links forged in the City of Brass: far more armor and half damage from fire." },
                new() { Id = "Invulnerability", Name = "Armor of Invulnerability", Target = EnchTarget.Armor, ArmorFlat = 6f, Resist = "physical", Tier = 7, Rarity = "legendary",
                    Desc = "Blows seem to slide off: more armor and a quarter less physical damage." },
                new() { Id = "Shield1", Name = "+1 Shield", Target = EnchTarget.Shield, Plus = 1, Tier = 2, Rarity = "uncommon",
                    Desc = "Enchanted: better block." },
                new() { Id = "Shield2", Name = "+2 Shield", Target = EnchTarget.Shield, Plus = 2, Tier = 4,
                    Desc = "Strongly enchanted: much better block." },
                new() { Id = "Shield3", Name = "+3 Shield", Target = EnchTarget.Shield, Plus = 3, Tier = 6, Rarity = "very rare",
                    Desc = "Mightily enchanted: far better block." },
                new() { Id = "ArrowCatching", Name = "Arrow-Catching Shield", Target = EnchTarget.Shield, Plus = 1, Resist = "pierce", Tier = 3,
                    Desc = "Missiles swerve into it: half damage from piercing attacks." },
                new() { Id = "Spellguard", Name = "Spellguard Shield", Target = EnchTarget.Shield, Plus = 1, Resist = "spirit", Tier = 6, Rarity = "very rare",
                    Desc = "Wards off hostile magic: half damage from spirit and necrotic attacks." }
            };
            // The list is created fresh inside each call, so changes a caller makes to it do not
            // reach later calls.
            return items;
        }

        // per-enchantment rune recipes that replace the tier default:
        private static Dictionary<string, string> s_runeParts;
        /// <summary>
        /// Built on first access through ??=, then the same dictionary is reused. Keys must equal
        /// SrdEnch.Id exactly, because the default comparer is case-sensitive. Each value is a
        /// comma-separated list of "Item:count" pairs, like the tier defaults in RuneRecipe.
        /// </summary>
        private static Dictionary<string, string> RunePartRecipes => s_runeParts ??= new Dictionary<string, string>
        {
            ["Venom"] = "Iron:2,SurtlingCore:3,FEF_SRD_VenomGland:3,WitheredBone:2",
            ["ResistPoison"] = "Iron:2,SurtlingCore:3,FEF_SRD_VenomGland:2,WitheredBone:2",
            ["Wounding"] = "Silver:4,Crystal:3,FEF_SRD_StirgeProboscis:4",
            ["ResistNecrotic"] = "Silver:4,Crystal:3,FEF_SRD_Ectoplasm:3",
            ["DragonSlayer"] = "Silver:4,Crystal:3,FEF_SRD_WhiteDragonScale:2",
            ["DragonScale"] = "BlackMetal:4,Needle:5,FEF_SRD_WhiteDragonScale:4",
            ["LifeStealing"] = "BlackMetal:4,FEF_SRD_WyvernStinger:2,Tar:5",
            ["EfreetiChain"] = "BlackCore:2,Eitr:10,FEF_SRD_RedDragonScale:4",
        };
        /// <summary>
        /// Picks a rune's cost in a fixed order: per-Id override, then the legendary cutoff, then
        /// the tier default. The override comes first, so EfreetiChain (legendary, tier 7) still
        /// gets "BlackCore:2,Eitr:10,FEF_SRD_RedDragonScale:4", while Vorpal (legendary, no
        /// override) gets "". Flame Tongue (tier 3, no rarity) falls through to the Iron recipe.
        /// </summary>
        private static string RuneRecipe(SrdEnch e)
        {
            // Venom is tier 3, so this lookup returns its venom-gland recipe in place of the tier
            // 3 default with Guck.
            if (RunePartRecipes.TryGetValue(e.Id, out var s))
                return s;
            // Only the exact string "legendary" matches, so Thunderbolts, Holy Avenger, Vorpal, +3
            // Armor and Invulnerability all return an empty recipe here, even at tier 6.
            if (e.Rarity == "legendary") // legendaries have no default recipe
                return "";
            // Tiers 1 and 2 share the Bronze recipe. The discard arm covers tier 7 and every value
            // outside 1 to 6, so tier 0 or 8 also costs the tier-7 BlackCore, Eitr and Ruby
            // recipe.
            return e.Tier switch
            {
                1 or 2 => "Bronze:2,SurtlingCore:2,Resin:10",
                3 => "Iron:2,SurtlingCore:3,Guck:4,WitheredBone:2",
                4 => "Silver:4,Crystal:3,FreezeGland:4",
                5 => "BlackMetal:4,Needle:5,Tar:5",
                6 => "BlackCore:1,Eitr:6,Carapace:4",
                _ => "BlackCore:2,Eitr:10,Ruby:3",
            };
        }
        // tiers below 6 are crafted at the forge, tiers 6-7 at the mage table;
        // station levels follow the tier.
        private static string RuneStation(SrdEnch e) => e.Tier switch
        {
            < 5 => Forge,
            < 6 => Forge,
            _ => Mage,
        };
        /// <summary>
        /// Works with RuneStation: tiers 6 and up go to the mage table at level 1, and lower tiers
        /// need a forge level of tier minus one, floored at 1. Tier 2 gives clamp(1) = 1, tier 3
        /// gives 2, tier 5 gives 4, and tier 1 gives clamp(0) = 1. Because tiers of 6 or more take
        /// the first branch, the upper clamp bound of 7 is never reached.
        /// </summary>
        private static int RuneLevel(SrdEnch e) =>
            e.Tier >= 6 ? 1 : Mathf.Clamp(e.Tier - 1, 1, 7);

        // ---------------- FAIRY TRAITS ----------------
        // mind-reading range in metres
        public const float MindReadingRange = 30f;

        // clairvoyance: map reveal radius and sense range
        public const float ClairvoyanceMapRadius = 300f;
        /// <summary>
        /// These are const values, so any assembly that reads them compiles the number in and must
        /// be rebuilt to see a change.
        /// </summary>
        public const float ClairvoyanceSenseRange = 40f;
        /// <summary>
        /// A public static field starts at Vector3.zero and keeps the last value written to it,
        /// shared by every reader in the process.
        /// </summary>
        public static Vector3 LastBlinkFrom;
        /// <summary>
        /// A static bool that is false until some code sets it.
        /// </summary>
        public static bool IncludeVanillaRefs;
        // ---------------- MANUSCRIPTS AND MAPS ----------------
        // spyglass
        public const float SpyglassRange = 120f;
        /// <summary>
        /// The spyglass map radius (60) is half its range (120), while SecretsRange (30) is half
        /// its map radius (60).
        /// </summary>
        public const float SpyglassMapRadius = 60f;
        // secrets: hidden hoards
        public const float SecretsRange = 30f;
        /// <summary>
        /// Same 60 as the spyglass map radius. The two are separate constants, so either can change
        /// without affecting the other.
        /// </summary>
        public const float SecretsMapRadius = 60f;
        // enemy map
        public const float EnemyRange = 60f;
        // wonders
        public static FairyAbility LastWonder;
        /// <summary>
        /// ForceWonder is declared nullable and starts as null, unlike LastWonder, which holds its
        /// type's default until assigned.
        /// </summary>
        public static FairyAbility? ForceWonder;
        // kits and rods
        public const float KitReach = 3f;
        /// <summary>
        /// The Player and Character references here start as null and keep pointing at the last
        /// object assigned, so a reader must expect null before the first assignment.
        /// </summary>
        public static Player LastKitTarget;
        /// <summary>
        /// A float that starts at 0 and holds whatever value was last written to it.
        /// </summary>
        public static float LastRopeLaunch;
        /// <summary>
        /// Kept apart from LastKitTarget, so a kit target and a rod target can each be a different
        /// Player at the same time.
        /// </summary>
        public static Player LastRodTarget;
        // staff and star damage
        public const float StaffStrikeDamage = 60f;
        /// <summary>
        /// A plain float constant, 20 above StaffStrikeDamage.
        /// </summary>
        public const float StaffWitherDamage = 80f;
        public const float StarDamage = 45f;
        public static Character LastTarget;
        /// <summary>
        /// An int that starts at 0 until code writes to it.
        /// </summary>
        public static int LastAffected;
        /// <summary>
        /// Also a const, so the same rebuild rule applies as for the ranges above.
        /// </summary>
        public const float RopeLaunch = 13f;
    }
}
