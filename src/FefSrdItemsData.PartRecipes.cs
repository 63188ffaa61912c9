/*
 * Builds creature-part items and splices them into the recipes of other item definitions, and also
 * holds static id groups, shared counters and the bestiary meat table. AddParts appends a charged
 * trident and one item per creature part to the list. It then gives three headline items a default
 * Mage recipe where they have none, and edits recipe strings of the form
 * "Prefab:count,Prefab:count" by adding, replacing or dropping entries. Those edits find items by
 * id in the same list, so they only work on items already present with a non-empty recipe. The
 * public counters and the placed-rod list are mutable static state shared by everything in the
 * process.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // Magic item definitions translated from the SRD to Valheim: item groups, creature
    // parts and how those parts are worked into the crafted recipes.
    public static partial class FefSrdItemsData
    {
        public class FamilyRow
        {
            public string Id, Name, Prefab, Kind;
        }

        /// <summary>
        /// Fixed pools of base prefab names, one array per kind of item.
        /// </summary>
        private static readonly string[] PotionBase =
            { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty" };
        private static readonly string[] FoodBase =
            { "CookedMeat", "Bread" };
        private static readonly string[] FlaskBase = { "BombOoze", "Ooze", "Resin" };
        private static readonly string[] UtilityBase = { "BeltStrength" };
        private static readonly string[] CapeBase = { "CapeLinen", "CapeDeerHide" };
        private static readonly string[] HelmBase = { "HelmetLeather" };
        private static readonly string[] TrinketBase = { "TrinketBronzeHealth", "TrinketIronHealth", "TrinketSilverDamage", "TrinketBlackDamageHealth", "BeltStrength" };
        private static readonly string[] WandBase = { "Wood" };

        // Creature parts; their prefab is FEF_SRD_ + Id.
        public class CreaturePart
        {
            /// <summary>
            /// Creature is a bestiary id, turned into a display name for the part's description;
            /// Base and Tier are handed to Part when the item is built.
            /// </summary>
            public string Creature, Id, Name, Base, Desc, Drop;
            public string Later;
            /// <summary>
            /// Prefab name derived from Id, e.g. Id "KrakenBeak" gives "FEF_SRD_KrakenBeak", the
            /// form recipe strings must use.
            /// </summary>
            public string Prefab { get { return "FEF_SRD_" + Id; } }
            public int Tier;
            // Where this bounty is consumed: (kit item id, how many, item it replaces).
            public (string item, int n, string replaces)[] Uses;
        }

        /// <summary>
        /// Order matters: part items and default recipes are added before any UsePart call, because
        /// UsePart only edits items that already have a recipe and merely logs a warning otherwise.
        /// </summary>
        private static void AddParts(List<SrdItemDef> L)
        {
            // Fetched once and walked twice: first to add the part items, then to apply each
            // part's Uses.
            var parts = CreatureParts();

            // The trident's recipe already names FEF_SRD_KrakenBeak by prefab, so it needs no
            // UsePart call.
            L.Add(Charged(
                "TridentFishCommand", "Trident of Fish Command",
                "Use it to cast Animal Friendship; crouch for Dominate Beast. " +
                "10 charges. Whatever swims answers the Kraken's beak.",
                new[] { "StaffShield", "FineWood" },
                FairyAbility.AnimalFriendship, FairyAbility.DominateBeast, 10, 5, "rare",
                Forge, 3,
                "FEF_SRD_KrakenBeak:1,Silver:12,FineWood:10,Eitr:6"));
            // Each part's description gets its creature's display name in brackets, e.g. Creature
            // "WillOWisp" appends " (Will-o'-Wisp)".
            foreach (var c in parts)
                L.Add(Part(c.Id, c.Name, c.Desc + " (" + FefBestiaryNameOf(c.Creature) + ")", c.Base, c.Tier));

            // Headline items: crafted at the Mage Table when no recipe was set.
            var crafted = new[]
            {
                ("RobeArchmagi", "LinenThread:20,Eitr:20,BlackCore:2", Mage),
                ("RingInvisibility", "Silver:10,Eitr:10,BlackCore:1", Mage),
                ("RuneInvulnerability", "BlackCore:2,Eitr:10,FlametalNew:4", Mage),
            };
            // Find takes the first item with that exact id; an item that already has a recipe
            // keeps it along with its station, and only the default path sets recipe, station and
            // level 1 together.
            foreach (var cr in crafted)
            {
                var it = L.Find(x => x.Id == cr.Item1);
                if (it != null && string.IsNullOrEmpty(it.Recipe))
                { it.Recipe = cr.Item2; it.Station = cr.Item3; it.StationLevel = 1; }
            }
            // ---- Part uses: swap the bounty into its kit item's recipe ----
            foreach (var c in parts)
                foreach (var u in c.Uses)
                    UsePart(L, u.item, c.Prefab, u.n, u.replaces);
            // Creature parts consumed by the item set:
            UsePart(L, "RuneBerserker", "FEF_SRD_OrcTusk", 2, null);
            // NeckTail:2 takes over the FEF_SRD_FrogTongue entry if the potion's recipe has one,
            // otherwise it is appended; either way it is skipped if NeckTail is already listed.
            UsePart(L, "PotionWaterBreathing", "NeckTail", 2, "FEF_SRD_FrogTongue");
            // Same swap for the gloves, with four NeckTail.
            UsePart(L, "GlovesSwimmingClimbing", "NeckTail", 4, "FEF_SRD_FrogTongue");
            // With no replacement given, FrogTongue:1 is appended to the necklace unless it is
            // already there.
            UsePart(L, "NecklaceAdaptation", "FEF_SRD_FrogTongue", 1, null);
            // Ooze residue leaves Acid's recipe (unless it is Acid's only ingredient) and is added
            // to OilOfSlipperiness on the next line.
            DropFromRecipe(L, "Acid", "FEF_SRD_OozeResidue");
            UsePart(L, "OilOfSlipperiness", "FEF_SRD_OozeResidue", 1, null);
            // Onyx Dog sits at tier 4 at least.
            var dog = L.Find(x => x.Id == "FigurineOnyxDog");
            // Mathf.Max only raises the tier: 2 becomes 4, 5 stays 5; a missing figurine is
            // skipped.
            if (dog != null) dog.Tier = Mathf.Max(dog.Tier, 4);
        }

        /// <summary>
        /// Matching is exact and case-sensitive; ids without a case return unchanged, e.g.
        /// "Owlbear" stays "Owlbear", while some cases do more than add spaces, such as "Troll" →
        /// "Green Troll".
        /// </summary>
        private static string FefBestiaryNameOf(string id)
        {
            switch (id)
            {
                case "TwigBlight": return "Twig Blight";      case "DireWolf": return "Dire Wolf";
                case "GiantBoar": return "Giant Boar";        case "RustMonster": return "Rust Monster";
                case "VampireSpawn": return "Vampire Spawn";  case "WillOWisp": return "Will-o'-Wisp";
                case "FleshGolem": return "Flesh Golem";      case "AnimatedArmor": return "Animated Armor";
                case "GreenHag": return "Green Hag";          case "ClayGolem": return "Clay Golem";
                case "WinterWolf": return "Winter Wolf";      case "PolarBear": return "Polar Bear";
                case "StoneGiant": return "Stone Giant";      case "FrostGiant": return "Frost Giant";
                case "IceMephit": return "Ice Mephit";        case "EarthElemental": return "Earth Elemental";
                case "StormGiant": return "Storm Giant";      case "FireGiant": return "Fire Giant";
                case "MagmaMephit": return "Magma Mephit";    case "FireElemental": return "Fire Elemental";
                case "HellHound": return "Hell Hound";        case "PurpleWorm": return "Purple Worm";
                case "Magmin": return "Magmin";               case "HillGiant": return "Hill Giant";
                case "IronGolem": return "Iron Golem";        case "Troll": return "Green Troll";
                case "Tarrasque": return "The Tarrasque";     case "BlinkDog": return "Blink Dog";
                case "GiantCrab": return "Giant Crab";        case "SaberToothedTiger": return "Saber-Toothed Tiger";
                case "AbominableYeti": return "Abominable Yeti"; case "GiantShark": return "Giant Shark";
                case "WaterElemental": return "Water Elemental"; case "SeaHag": return "Sea Hag";
                case "NightHag": return "Night Hag";          case "GibberingMouther": return "Gibbering Mouther";
                case "BarbedDevil": return "Barbed Devil";    case "BoneDevil": return "Bone Devil";
                case "PitFiend": return "Pit Fiend";
            }
            return id;
        }

        // Removes an ingredient from an item's recipe string, unless it is the only one.
        private static void DropFromRecipe(List<SrdItemDef> L, string itemId, string ingredient)
        {
            // Finds the first item with that exact id.
            var it = L.Find(x => x.Id == itemId);
            // With no item or an empty recipe there is nothing to drop.
            if (it == null || string.IsNullOrEmpty(it.Recipe)) return;
            var parts = new List<string>(it.Recipe.Split(','));
            // Entries are compared on the text before ':' and every exact match is removed, but a
            // one-entry recipe is left alone: "FEF_SRD_OozeResidue:1,Resin:2" becomes "Resin:2",
            // while "FEF_SRD_OozeResidue:1" stays as it is.
            if (parts.Count > 1) parts.RemoveAll(r => r.Split(':')[0] == ingredient);
            it.Recipe = string.Join(",", parts.ToArray());
        }

        // Adds an ingredient to an item's recipe (replacing another one when given),
        // unless the recipe already holds it.
        private static void UsePart(List<SrdItemDef> L, string itemId, string part, int n, string replaces)
        {
            // Finds the first item with that exact id, as DropFromRecipe does.
            var it = L.Find(x => x.Id == itemId);
            if (it == null || string.IsNullOrEmpty(it.Recipe))
            {
                // Logs a warning and returns instead of throwing, so the rest of AddParts still
                // runs.
                Debug.LogWarning("[FEF] parts: no recipe on " + itemId + " for " + part);
                return;
            }
            var parts = new List<string>(it.Recipe.Split(','));
            // If the part is already listed under any count the call does nothing, so repeated
            // calls never stack and the existing count is kept.
            if (parts.Exists(r => r.Split(':')[0] == part)) return;
            // The index is -1 both when no replacement was asked for and when the named ingredient
            // is absent, and in either case the part is appended.
            int idx = replaces != null ? parts.FindIndex(r => r.Split(':')[0] == replaces) : -1;
            // A replacement keeps the old entry's position: "FEF_SRD_FrogTongue:1,Resin:4" with
            // NeckTail and 2 becomes "NeckTail:2,Resin:4".
            if (idx >= 0) parts[idx] = part + ":" + n;
            else parts.Add(part + ":" + n);
            it.Recipe = string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Both lists are built once, during the class's static initialization.
        /// </summary>
        public static readonly List<SrdEnch> Enchantments = BuildEnchantments();
        public static readonly List<SrdItemDef> Items = BuildItems();

        /// <summary>
        /// Id group held as a plain string array; lookups against it must match the ids exactly.
        /// </summary>
        public static readonly string[] F1Ids =
        {
            "PotionStoneGiantStrength", "PotionCloudGiantStrength", "PotionDiminution",
            "PotionMindReading", "PotionAnimalFriendship", "PotionVitality", "PotionLongevity",
            "PotionClairvoyance", "PhilterOfLove", "OilOfEtherealness",
            "UniversalSolvent", "SovereignGlue"
        };

        /// <summary>
        /// Group with a single id.
        /// </summary>
        public static readonly string[] F10Ids = { "HelmTeleportation" };
        /// <summary>
        /// Another exact-id group; none of its ids appear in LegacyIds.
        /// </summary>
        public static readonly string[] F11Ids =
        {
            "DecanterEndlessWater", "PortableHole", "LanternRevealing", "GemOfSeeing", "CubeOfForce",
            "EversmokingBottle", "IronBands", "BagOfTricks", "FoldingBoat", "InstrumentOfTheBards",
            "FigurineBronzeGriffon", "CarpetOfFlying", "BroomOfFlying", "ManualOfGolems"
        };
        /// <summary>
        /// Focus and pouch ids grouped as exact strings.
        /// </summary>
        public static readonly string[] F12Ids =
        {
            "ArcaneFocusOrb", "ArcaneFocusCrystal", "HolySymbolAmulet", "HolySymbolEmblem",
            "HolySymbolReliquary", "DruidicFocusSprig", "DruidicFocusTotem", "DruidicFocusYewWand",
            "ComponentPouch"
        };
        /// <summary>
        /// Public mutable static that starts at -1; every reader and writer in the process shares
        /// the one value.
        /// </summary>
        public static int LastSensed = -1;
        /// <summary>
        /// Contains all five ids in F4OldIds, several items AddParts edits (Acid,
        /// OilOfSlipperiness, RobeArchmagi, FigurineOnyxDog), and part ids such as OrcTusk and
        /// FrogTongue without the FEF_SRD_ prefix.
        /// </summary>
        public static readonly string[] LegacyIds =
        {
            "PotionHealing", "PotionGreaterHealing", "PotionSuperiorHealing", "PotionSupremeHealing",
            "PotionClimbing", "PotionWaterBreathing", "PotionHeroism", "PotionFireResistance",
            "PotionColdResistance", "PotionLightningResistance", "PotionPoisonResistance",
            "PotionNecroticResistance", "PotionHillGiantStrength", "PotionFrostGiantStrength",
            "PotionFireGiantStrength", "PotionStormGiantStrength", "PotionInvulnerability",
            "PotionGaseousForm", "PotionSpeed", "PotionFlying", "PotionInvisibility",
            "PotionGrowth", "PotionFireBreath", "ElixirOfHealth", "OilOfSlipperiness",
            "OilOfSharpness", "Antitoxin", "BasicPoison", "DustOfDisappearance",
            "AlchemistsFire", "Acid", "HolyWater", "Net", "DustOfSneezing",
            "BallBearings", "RatWhisker", "VenomGland", "StirgeProboscis", "OrcTusk",
            "Ectoplasm", "FrogTongue", "OozeResidue", "MoundSpores", "WhiteDragonScale",
            "EssenceOfAir", "GargoyleHeart", "WyvernStinger", "SpiderSilk", "RedDragonScale",
            "BeltHillGiant", "BeltFrostGiant", "BeltFireGiant", "BeltStormGiant", "BeltDwarvenkind",
            "GauntletsOgrePower", "BootsSpeed", "BootsElvenkind", "BootsWinterlands", "BootsLevitation",
            "WingedBoots", "SlippersSpiderClimbing", "BracersArchery", "BracersDefense",
            "GlovesMissileSnaring", "GlovesSwimmingClimbing", "CloakProtection", "CloakDisplacement",
            "CloakBat", "CloakMantaRay", "CloakArachnida", "MantleSpellResistance", "RobeArchmagi",
            "HeadbandIntellect", "HelmBrilliance", "GogglesNight", "CircletWisdom",
            "RingProtection", "RingRegeneration", "RingFireResistance", "RingColdResistance",
            "RingLightningResistance", "RingPoisonResistance", "RingNecroticResistance",
            "RingFreeAction", "RingEvasion", "RingJumping", "RingSwimming", "RingWarmth",
            "RingMindShielding", "AmuletHealth", "AmuletProofDetection", "PeriaptHealth",
            "PeriaptProofPoison", "PeriaptWoundClosure", "BroochShielding", "StoneGoodLuck",
            "ScarabProtection", "NecklaceAdaptation", "RingInvisibility", "RingWaterWalking",
            "RingRam", "RingSpellStoring", "EyesEagle", "HelmTelepathy", "CircletBlasting",
            "HatDisguise", "WingsFlying", "RobeStars", "RobeEyes", "EfficientQuiver",
            "QuiverEhlonna", "IounAgility", "IounFortitude", "IounInsight", "IounIntellect",
            "IounLeadership", "IounStrength", "IounProtection", "IounRegeneration",
            "WandFireballs", "WandLightningBolts", "WandParalysis", "WandBinding", "WandWarMage",
            "StaffFire", "StaffFrost", "StaffHealing", "StaffThunderLightning", "StaffWoodlands",
            "StaffStriking", "NecklaceFireballs", "HornBlasting", "Driftglobe", "PipesHaunting",
            "Rations", "HornValhalla", "FigurineOnyxDog"
        };

        // ---------------- F4 wands ----------------
        public static readonly string[] F4Ids =
        {
            "WandFear", "WandPolymorph", "WandWeb", "WandWonder",
            "WandSecrets", "WandMagicDetection", "WandEnemyDetection"
        };
        /// <summary>
        /// Each of these five wand ids also appears in LegacyIds.
        /// </summary>
        public static readonly string[] F4OldIds =
        {
            "WandFireballs", "WandLightningBolts", "WandParalysis", "WandBinding", "WandWarMage"
        };
        // Last search results; -1 means "never searched yet".
        public static int LastSecrets = -1;
        /// <summary>
        /// Being static, one value is shared across the whole process rather than held per player
        /// or per item.
        /// </summary>
        public static int LastEnemies = -1;
        // Spells a Wonder wand may cast.
        public static readonly FairyAbility[] WonderPool =
        {
            FairyAbility.Fear, FairyAbility.Web, FairyAbility.Fireball, FairyAbility.LightningBolt,
            FairyAbility.Haste, FairyAbility.Sleep, FairyAbility.Invisibility, FairyAbility.FaerieFire,
            FairyAbility.Levitate, FairyAbility.MagicMissile
        };

        /// <summary>
        /// Six exact item ids for tools and kits.
        /// </summary>
        public static readonly string[] F2Ids =
        {
            "Caltrops", "HuntingTrap", "HealersKit", "ThievesTools", "RopeOfClimbing", "Spyglass"
        };

        /// <summary>
        /// Nine staff and rod ids, matched exactly.
        /// </summary>
        public static readonly string[] F5Ids =
        {
            "StaffOfStriking", "StaffOfPython", "StaffOfWithering", "StaffOfCharming",
            "RodOfLordlyMight", "RodOfAbsorption", "RodOfRulership", "RodOfResurrection",
            "ImmovableRod"
        };
        /// <summary>
        /// Starts empty; because it is static it outlives any single scene object, and entries for
        /// objects Unity later destroys stay in the list until they are removed.
        /// </summary>
        public static readonly List<UnityEngine.GameObject> PlacedRods =
            new System.Collections.Generic.List<UnityEngine.GameObject>();
        /// <summary>
        /// Six ring ids, matched exactly.
        /// </summary>
        public static readonly string[] F6Ids =
        {
            "RingAnimalInfluence", "RingShootingStars", "RingTelekinesis", "RingXRayVision",
            "RingElementalCommand", "RingThreeWishes"
        };
        /// <summary>
        /// Seven amulet, talisman and gem ids, matched exactly.
        /// </summary>
        public static readonly string[] F7Ids =
        {
            "AmuletPlanes", "TalismanPureGood", "TalismanUltimateEvil",
            "ElementalGemAir", "ElementalGemEarth", "ElementalGemFire", "ElementalGemWater"
        };
        /// <summary>
        /// Belt and glove ids.
        /// </summary>
        public static readonly string[] F8Ids = { "BeltStoneGiant", "BeltCloudGiant", "GlovesThievery" };
        /// <summary>
        /// Cape and robe ids.
        /// </summary>
        public static readonly string[] F9Ids = { "CapeMountebank", "RobeUseful" };

        // ====================== BESTIARY MEAT TABLE ======================
        public static readonly CreatureMeat[] Meats =
        {
            new CreatureMeat { Creature = "GiantPoisonousSnake", Raw = "MeatSnake", Cooked = "SnakeGrilled", Min = 1, Max = 1, Chance = 0.7f },
            new CreatureMeat { Creature = "GiantBoar", Raw = "MeatBoarHaunch", Cooked = "BoarRoast", Min = 1, Max = 2, Chance = 1.0f },
            new CreatureMeat { Creature = "Cockatrice", Raw = "MeatDrumstick", Cooked = "DrumstickRoast", Min = 1, Max = 2, Chance = 0.8f },
            new CreatureMeat { Creature = "Owlbear", Raw = "MeatOwlbear", Cooked = "OwlbearRoast", Min = 2, Max = 3, Chance = 1.0f },
            new CreatureMeat { Creature = "GiantFrog", Raw = "MeatFrogLegs", Cooked = "FrogLegsFried", Min = 1, Max = 2, Chance = 0.8f, Iron = true, CookTime = 30f },
            new CreatureMeat { Creature = "PolarBear", Raw = "MeatBear", Cooked = "BearSteak", Min = 2, Max = 3, Chance = 1.0f, Iron = true, CookTime = 35f },
            new CreatureMeat { Creature = "Bulette", Raw = "MeatBulette", Cooked = "BuletteSteakCooked", Min = 2, Max = 4, Chance = 1.0f, Iron = true, CookTime = 40f },
            new CreatureMeat { Creature = "GiantCrab", Raw = "MeatCrab", Cooked = "CrabSteamed", Min = 1, Max = 2, Chance = 0.9f },
            new CreatureMeat { Creature = "Plesiosaurus", Raw = "MeatPlesiosaur", Cooked = "PlesiosaurSmoked", Min = 2, Max = 3, Chance = 1.0f, Iron = true, CookTime = 35f },
            new CreatureMeat { Creature = "SaberToothedTiger", Raw = "MeatTiger", Cooked = "TigerSeared", Min = 1, Max = 2, Chance = 0.9f, Iron = true, CookTime = 35f },
            new CreatureMeat { Creature = "Mammoth", Raw = "MeatMammoth", Cooked = "MammothRoast", Min = 3, Max = 5, Chance = 1.0f, Iron = true, CookTime = 50f },
            new CreatureMeat { Creature = "GiantShark", Raw = "MeatShark", Cooked = "SharkSeared", Min = 2, Max = 4, Chance = 1.0f, Iron = true, CookTime = 40f }
        };
    }
}
