/*
 * Builds local-only bodies that look like players for townsfolk, tavern regulars and table
 * players. LookFor turns a name, a race text, a role, a culture and a seed into a FolkLook. It
 * picks race (RaceId), sex (IsFemaleName), hair, beard and colours, then calls Dress, which fills
 * the equipment slots with item prefab names chosen by class or role. Make clones a cached
 * template, scales it by race, applies the look through VisEquipment, attaches FefFolk and poses
 * the animator. Shared state is the template, hair and beard lists cached on first use, the Made
 * counter and LastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // ─────────────────────────────────────────────────────────────────────
    // The Realm's people.
    //
    // Townsfolk, tavern regulars and table players stop being the trader model.
    // Each one is a copy of a stripped player body: race from its culture,
    // sex from its name, class from its job, and a uniform plus the thing
    // that marks the job. The bodies are local only: they are instantiated
    // with ZNetView.m_forceDisableInit, so they never join the network.
    // ─────────────────────────────────────────────────────────────────────
    public static class FefTownsfolk
    {
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Counts bodies built by Make; it is raised only after a body is fully set up, not on
        /// failure.
        /// </summary>
        public static int Made;

        /// <summary>
        /// The stripped, inactive Player clone that every body is copied from; built once by
        /// Template and kept across scene loads.
        /// </summary>
        private static GameObject s_tpl;
        /// <summary>
        /// Hair and beard item names, filled once from ObjectDB and sorted, so an index pick
        /// depends on the name set and not on ObjectDB's order.
        /// </summary>
        private static List<string> s_hairs, s_beards;

        public static void Init(ConfigFile cfg)
        {
            // Binds the switch under the "3 Realm Forge" section, with the description passed
            // through FairyRacePlugin.AdminOnly.
            Enabled = cfg.Bind("3 Realm Forge", "PlayerModelNpcs", true,
                FairyRacePlugin.AdminOnly("Realm Forge townsfolk, tavern regulars and table players are shown on the player body with a race, sex and outfit (off: the old trader models)."));
        }
        /// <summary>
        /// Reads as on when Init has not run yet and Enabled is still null.
        /// </summary>
        public static bool On => Enabled == null || Enabled.Value;

        // ---- race from a culture's toString() ----
        private static readonly Dictionary<string, string[]> RaceMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"Human",new[]{"Human"}},{"Dwarf",new[]{"Dwarf","Duergar"}},
            {"Elf",new[]{"HighElf","WoodElf","SeasonElf"}},{"Half-Elf",new[]{"HighElf","Human"}},
            {"Halfling",new[]{"Halfling"}},{"Gnome",new[]{"Gnome","DeepGnome"}},
            {"Half-Orc",new[]{"HalfOrc"}},{"Orc",new[]{"Orc","HalfOrc"}},
            {"Tiefling",new[]{"Tiefling"}},{"Dragonborn",new[]{"DragonbornRed","DragonbornBlue","DragonbornWhite"}},
            {"Fairy",new[]{"Fairy"}},{"Goliath",new[]{"Goliath"}},{"Firbolg",new[]{"Firbolg"}},
            {"Tabaxi",new[]{"Catfolk"}},{"Tortle",new[]{"Shellfolk"}},{"Kenku",new[]{"Skyfolk"}},
            {"Lizardfolk",new[]{"Lizardfolk"}},{"Aasimar",new[]{"Aesborn"}},{"Genasi",new[]{"Emberkin","Windkin","Stonekin","Tidekin"}},
            {"Bugbear",new[]{"Bugbear"}},{"Goblin",new[]{"Goblin"}},{"Satyr",new[]{"Satyr"}},
            {"Changeling",new[]{"Human"}},{"Warforged",new[]{"Runeforged"}},{"Owlin",new[]{"Owlkin"}},
            {"Minotaur",new[]{"Minotaur"}},{"Kobold",new[]{"Kobold"}},{"Triton",new[]{"Triton"}},
            {"Drow",new[]{"Drow"}}
        };

        /// <summary>
        /// Maps a generated race text to a race id. For example, "Elf" has three options, so
        /// rng.F()*3 is truncated and clamped to 0..2. The clamp keeps a draw of 1.0 or more inside
        /// the array.
        /// </summary>
        public static string RaceId(string generated, RealmRng rng)
        {
            // Null or empty race text falls back to Human without drawing from rng.
            if (string.IsNullOrEmpty(generated)) return "Human";
            // The map lookup is trimmed and ignores case, but the fallback below tests the
            // untrimmed text as given.
            if (RaceMap.TryGetValue(generated.Trim(), out var opt))
                return opt.Length == 1 ? opt[0] : opt[Mathf.Clamp((int)(rng.F() * opt.Length), 0, opt.Length - 1)];
            // A race id in its own right.
            return RaceDefs.Get(generated) != null || generated == "Fairy" ? generated : "Human";
        }

        /// <summary>
        /// The twelve classes Dress picks from when a look has no class yet.
        /// </summary>
        private static readonly string[] Classes = { "Fighter","Barbarian","Ranger","Rogue","Wizard","Sorcerer","Warlock","Cleric","Paladin","Druid","Monk","Bard" };

        public static string RaceName(string id) { return FefHire.RaceName(id); }

        // ---- what we dress them in ----
        private static string First(params string[] names)
        {
            // Returns the first name that ObjectDB knows as an item prefab, or "" when there is
            // none. Without ObjectDB it returns "" as well. An empty result later hashes to 0,
            // which means an empty slot, so First(Arm(x), "Vanilla") prefers the mod item and
            // falls back to the vanilla one.
            if (ObjectDB.instance == null) return "";
            foreach (var n in names)
                if (!string.IsNullOrEmpty(n) && ObjectDB.instance.GetItemPrefab(n) != null) return n;
            return "";
        }
        private static string Arm(string id) { return "FEF_ARM_" + id; }
        private static string Srd(string id) { return "FEF_SRD_" + id; }

        // The shield device for a seed: the same seed always carries the same emblem.
        public static int TownEmblem(string seed)
        {
            // With no emblems loaded, n is 1, so the modulo never divides by zero and every seed
            // gets emblem 0.
            int n = FefArmoryModels.Emblems != null && FefArmoryModels.Emblems.Length != 0
                ? FefArmoryModels.Emblems.Length : 1;
            // Casting the hash to uint keeps it non-negative before the modulo. A hash of -5
            // becomes 4294967291 and then takes % n.
            return (int)((uint)(seed ?? "").GetStableHashCode() % (uint)n);
        }

        // ---- the uniform: a race, a sex, a job ----
        public static void Dress(FolkLook l, RealmRng rng, bool regular, int tier)
        {
            // The role is lowercased so the patterns below match regardless of case. A null role
            // becomes "" and takes the sitting-down branch.
            string role = (l.Role ?? "").ToLowerInvariant();
            // An unanchored regex alternation, so any pattern matches inside a longer role:
            // "blacksmith" hits "smith".
            bool R(string pat) => System.Text.RegularExpressions.Regex.IsMatch(role, pat);
            // Picks one entry from n with rng. The clamp keeps a draw of 1.0 inside the array.
            string P(string[] n) => n[Mathf.Clamp((int)(rng.F() * n.Length), 0, n.Length - 1)];
            var cls = l.Class;

            // Regulars and the table: what they do is sit down.
            l.Utility = l.Focus = "";
            l.LeftVariant = 0;
            // Regulars, people with no role, and adventurer-type roles are dressed by class. Every
            // other role goes through the town blocks below, and the first block whose pattern
            // matches wins.
            if (regular || string.IsNullOrEmpty(role) || R("adventur|mercenary|treasure hunter|claim jumper"))
            {
                // A missing class is rolled and written back to the look, so Describe reports it.
                if (string.IsNullOrEmpty(cls)) cls = l.Class = P(Classes);
                switch (cls)
                {
                    case "Fighter": case "Paladin":
                        l.Cape = cls == "Paladin" ? First("CapeLinen", "CapeDeerHide") : (rng.Chance(.5) ? First("CapeDeerHide", "CapeTrollHide") : "");
                        // Armour grade by tier. Tier 1 gives ChainShirt, tier 2 gives Breastplate
                        // or ChainShirt, tier 3 gives HalfPlate or Breastplate, and only a Paladin
                        // at tier 4 or above gets Plate. For example, a tier-3 Fighter may ask for
                        // "FEF_ARM_HalfPlateChest" first.
                        string ar = cls == "Paladin" && tier >= 4 ? "Plate" : tier >= 3 ? P(new[]{"HalfPlate","Breastplate"}) : tier >= 2 ? P(new[]{"Breastplate","ChainShirt"}) : "ChainShirt";
                        // Tier 2 and up fall back to iron and then bronze if the mod armour is
                        // missing; lower tiers fall back to bronze and then leather.
                        l.Chest = tier >= 2 ? First(Arm(ar + "Chest"), "ArmorIronChest", "ArmorBronzeChest") : First(Arm(ar + "Chest"), "ArmorBronzeChest", "ArmorLeatherChest");
                        l.Legs = tier >= 2 ? First(Arm(ar + "Legs"), "ArmorIronLegs", "ArmorBronzeLegs") : First(Arm(ar + "Legs"), "ArmorBronzeLegs", "ArmorLeatherLegs");
                        // Only non-regulars carry shield and weapon, since a regular's right hand
                        // gets the tankard instead.
                        if (!regular)
                        {
                            l.Left = First(Arm(P(new[]{"HeaterShield","RoundShield"})), "ShieldBanded", "ShieldWood");
                            // Scales a draw by 7 to pick the shield variant. LookFor may later
                            // replace it with the seed's emblem for a heater shield.
                            l.LeftVariant = (int)(rng.F() * 7);
                            l.Right = First(P(new[]{ "SwordIron", Arm("Warhammer"), Arm("Rapier") }), "SwordIron", "AxeBronze");
                        }
                        break;
                    case "Barbarian":
                        // Half of barbarians go bare-chested: an empty name hashes to an empty
                        // slot.
                        l.Chest = rng.Chance(.5) ? "" : First("ArmorWolfChest", "ArmorTrollLeatherChest");
                        l.Legs = First("ArmorTrollLeatherLegs", "ArmorWolfLegs", "ArmorLeatherLegs");
                        l.Cape = First("CapeWolf", "CapeTrollHide", "CapeDeerHide");
                        break;
                    case "Ranger": case "Rogue":
                        l.Chest = First("ArmorTrollLeatherChest", "ArmorLeatherChest");
                        l.Legs = First("ArmorTrollLeatherLegs", "ArmorLeatherLegs");
                        l.Helmet = rng.Chance(.5) ? First("HelmetTrollLeather", "HelmetLeather") : "";
                        l.Cape = First("CapeTrollHide", "CapeDeerHide");
                        // On a passed roll, studded leather replaces the leather already picked,
                        // keeping it as the fallback.
                        if (rng.Chance(.5)) { l.Chest = First(Arm("StuddedLeatherChest"), l.Chest); l.Legs = First(Arm("StuddedLeatherLegs"), l.Legs); }
                        break;
                    case "Warlock": case "Wizard": case "Sorcerer":
                        l.Chest = First("ArmorMageChest", "ArmorRagsChest");
                        l.Legs = First("ArmorMageLegs", "ArmorRagsLegs");
                        l.Helmet = rng.Chance(.6) ? First("HelmetMage", "HelmetLeather") : "";
                        l.Cape = rng.Chance(.5) ? First("CapeLinen") : "";
                        // The focus depends on class: wizards draw from four fire and frost items,
                        // sorcerers from two lightning items, and warlocks from the remaining
                        // pair.
                        l.Focus = First(Srd(cls == "Wizard" ? P(new[]{"StaffFire","StaffFrost","WandWarMage","WandFireballs"})
                                     : cls == "Sorcerer" ? P(new[]{"WandLightningBolts","StaffThunderLightning"})
                                     : P(new[]{"WandParalysis","StaffStriking"})));
                        break;
                    case "Cleric":
                        l.Chest = First("ArmorBronzeChest", "ArmorLeatherChest");
                        l.Legs = First("ArmorRagsLegs", "ArmorLeatherLegs");
                        l.Cape = First("CapeLinen", "CapeDeerHide");
                        // Replaces the bronze or leather chest with the mod chain shirt when that
                        // item exists; the line above is only the fallback.
                        l.Chest = First(Arm("ChainShirtChest"), l.Chest);
                        l.Focus = First(Srd("StaffHealing"));
                        break;
                    case "Druid":
                        l.Chest = First("ArmorRootChest", "ArmorRagsChest");
                        l.Legs = First("ArmorRootLegs", "ArmorRagsLegs");
                        l.Helmet = rng.Chance(.5) ? First("HelmetRoot") : "";
                        l.Focus = First(Srd("StaffWoodlands"));
                        break;
                    case "Monk":
                        l.Chest = First("ArmorRagsChest");
                        l.Legs = First("ArmorRagsLegs");
                        break;
                    default:
                        l.Chest = First("ArmorLeatherChest", "ArmorRagsChest");
                        l.Legs = First("ArmorLeatherLegs", "ArmorRagsLegs");
                        l.Cape = First("CapeFeather", "CapeLinen", "CapeDeerHide");
                        break;
                }
                // The ale. It's how they'd tell you apart.
                if (regular) l.Right = First("Tankard", "TankardAnniversary");
                return;
            }

            // ---- Towns: a job reads as a job ----
            if (R("guard|captain|warden|soldier|lieutenant|thane|gate|sentry|watch|bandit|turncoat|knight|marshal"))
            {
                // Any guard-type role at tier 2 or above counts as an officer, as do captains,
                // thanes, knights and marshals at any tier.
                bool officer = R("captain|thane|knight|marshal") || tier >= 2;
                bool bad = R("bandit|turncoat");
                l.Chest = bad ? First(Arm("StuddedLeatherChest"), "ArmorLeatherChest")
                        : officer ? First(Arm("BreastplateChest"), "ArmorIronChest", "ArmorBronzeChest")
                        : First(Arm("ChainShirtChest"), "ArmorBronzeChest", "ArmorLeatherChest");
                l.Legs = bad ? First(Arm("StuddedLeatherLegs"), "ArmorLeatherLegs")
                       : officer ? First(Arm("BreastplateLegs"), "ArmorIronLegs", "ArmorBronzeLegs")
                       : First(Arm("ChainShirtLegs"), "ArmorBronzeLegs", "ArmorLeatherLegs");
                l.Helmet = bad ? First("HelmetLeather", "HelmetTrollLeather")
                         : officer ? First(Arm("BreastplateHelm"), "HelmetIron", "HelmetBronze")
                         : First(Arm("ChainShirtHelm"), "HelmetBronze", "HelmetLeather");
                l.Cape = officer ? First("CapeWolf", "CapeLinen", "CapeDeerHide") : (rng.Chance(.4) ? First("CapeDeerHide") : "");
                // Bandits carry a knife, ranked leaders a polearm, and the rest a weighted pick.
                // SpearBronze is listed twice, so it comes up twice as often.
                l.Right = R("bandit") ? First("KnifeCopper", "AxeBronze")
                        : R("captain|knight|marshal|thane") ? First(Arm("Halberd"), "AtgeirBronze", "SpearBronze")
                        : First(P(new[]{"SpearBronze","SpearBronze", Arm("Trident"), Arm("Halberd")}), "SpearBronze", "AxeBronze");
                // Turncoats get a shield even though they wear the bandit gear.
                if (!R("bandit"))
                {
                    // Officers fall back to a banded shield and the rank and file to a buckler
                    // when the mod heater shield is missing.
                    l.Left = First(Arm("HeaterShield"), officer ? "ShieldBanded" : "ShieldBronzeBuckler", "ShieldWood");
                    l.LeftVariant = (int)(rng.F() * 7);
                }
                return;
            }
            if (R("smith|forge|miner|rope|carpent|mason|builder|wright"))
            {
                l.Chest = First("ArmorLeatherChest");
                l.Legs = First("ArmorLeatherLegs");
                // Miners get a pickaxe; every other craft gets a hammer.
                l.Right = R("miner") ? First("PickaxeAntler", "PickaxeBronze") : First("Hammer");
                if (R("smith|forge"))
                {
                    l.Chest = First(Arm("StuddedLeatherChest"), l.Chest);
                    l.Legs = First(Arm("StuddedLeatherLegs"), l.Legs);
                    // Smiths always wear the belt; other crafts only sometimes wear one of two
                    // belts.
                    l.Utility = First(Srd("BeltDwarvenkind"));
                }
                else if (rng.Chance(.35)) l.Utility = First(Srd(P(new[]{ "BeltHillGiant", "BeltDwarvenkind" })));
                return;
            }
            if (R("priest|abbot|monk|brother|sister|penitent|healer|scribe|lore|necromancer|cultist|seer|oracle|sage|mystic|witch|hag|druid|herbal|shaman"))
            {
                // Dark roles get a hood, a hide cape and a hostile focus.
                bool dark = R("necromancer|cultist|witch|hag");
                l.Chest = R("monk|brother|penitent|pilgrim") ? First("ArmorRagsChest") : First("ArmorMageChest", "ArmorRagsChest");
                l.Legs = R("monk|brother|penitent|pilgrim") ? First("ArmorRagsLegs") : First("ArmorMageLegs", "ArmorRagsLegs");
                // Mystics wear the hood without being dark.
                l.Helmet = dark || R("seer|oracle|mystic") ? First("HelmetMage", "HelmetLeather") : "";
                l.Cape = dark ? First("CapeTrollHide", "CapeLinen") : First("CapeLinen", "CapeDeerHide");
                // Nature roles swap the robe for root armour after the robe was set.
                if (R("druid|herbal|witch|hag|shaman"))
                { l.Chest = First("ArmorRootChest", "ArmorRagsChest"); l.Legs = First("ArmorRootLegs", "ArmorRagsLegs"); }
                // The checks run in order, so a "witch herbalist" takes the staff of the woodlands
                // and not the dark branch. Healers and priests reach the final else and always
                // carry the healing staff.
                if (R("druid|herbal|shaman")) l.Focus = First(Srd("StaffWoodlands"));
                else if (dark) l.Focus = First(Srd(P(new[]{ "WandParalysis", "StaffStriking", "WandBinding" })));
                else if (R("seer|oracle|sage|mystic|lore|scribe")) l.Focus = rng.Chance(.7) ? First(Srd(P(new[]{ "StaffStriking", "WandWarMage", "StaffFrost" }))) : "";
                else if (R("monk|brother|penitent")) l.Focus = rng.Chance(.4) ? First(Srd("StaffHealing")) : "";
                else l.Focus = First(Srd("StaffHealing"));
                return;
            }
            if (R("pilgrim|traveller|wander|guide|pedlar|peddler"))
            {
                l.Chest = First("ArmorRagsChest", "ArmorLeatherChest");
                l.Legs = First("ArmorLeatherLegs", "ArmorRagsLegs");
                l.Cape = First("CapeDeerHide", "CapeLinen");
                l.Right = rng.Chance(.5) ? First("Torch") : "";
                // Replaces the plain cape with the cloak when it exists, keeping the plain cape as
                // the fallback.
                if (rng.Chance(.4)) l.Cape = First(Srd("CloakProtection"), l.Cape);
                return;
            }
            if (R("keeper|innkeep|alewife|mead|brew|taster|cellar|cook|serving|stable|vintner|sommelier|barmaid|host|baker|butcher"))
            {
                l.Chest = rng.Chance(.5) ? First("ArmorRagsChest") : First("ArmorLeatherChest");
                l.Legs = First("ArmorRagsLegs", "ArmorLeatherLegs");
                // Cooks and butchers get a knife and drink-servers a tankard. Other roles here,
                // such as stable or baker, keep an empty right hand.
                l.Right = R("cook|butcher") ? First("KnifeFlint", "KnifeCopper")
                        : R("serving|barmaid|brew|mead|alewife|taster|keeper|innkeep") ? First("Tankard") : "";
                if (rng.Chance(.4)) l.Utility = First(Srd(P(new[]{ "BeltHillGiant", "BeltDwarvenkind" })));
                return;
            }
            if (R("merchant|money|guild|trader|noble|lord|lady|heir|harp|bard|minstrel|steward|mayor|reeve|jarl"))
            {
                l.Chest = First("ArmorPaddedCuirass", "ArmorLeatherChest");
                l.Legs = First("ArmorPaddedGreaves", "ArmorLeatherLegs");
                l.Cape = First(P(new[]{ "CapeLinen", "CapeLox", "CapeFeather" }), "CapeLinen", "CapeDeerHide");
                // The "" fallback is skipped by First, so nobles without the crown item simply go
                // bareheaded.
                if (R("noble|lord|lady|heir|jarl")) l.Helmet = First("HelmetMidsummerCrown", "");
                // Most merchants and nobles swap the plain cape for a magic one. Nobles draw from
                // a grander set, and the old cape stays as the fallback.
                if (rng.Chance(.6)) l.Cape = First(
                        R("noble|lord|lady|heir|jarl")
                            ? Srd(P(new[]{ "MantleSpellResistance", "CloakDisplacement", "RobeStars" }))
                            : P(new[]{ Srd("CloakProtection"), "FEF_CloakOfElvenkind", Srd("CloakDisplacement") }),
                        l.Cape);
                if (rng.Chance(.7)) l.Utility = First(Srd(P(new[]{ "BeltHillGiant", "BeltDwarvenkind", "BeltFrostGiant" })));
                return;
            }
            if (R("farmer|gardener|shepherd|herder|fisher|hunter|poacher|trapper|woodcut|lumber"))
            {
                l.Chest = First("ArmorLeatherChest", "ArmorRagsChest");
                l.Legs = First("ArmorRagsLegs", "ArmorLeatherLegs");
                // The tool follows the job; a shepherd or herder matches none of these and holds
                // nothing.
                l.Right = R("gardener|farmer") ? First("Cultivator", "Hoe") : R("fisher") ? First("FishingRod")
                          : R("woodcut|lumber") ? First("AxeStone") : R("hunter|poacher|trapper") ? First("Bow") : "";
                l.Cape = R("hunter|poacher|trapper") ? First("CapeDeerHide") : "";
                if (rng.Chance(.3)) l.Utility = First(Srd("BeltHillGiant"));
                return;
            }
            // Anyone else with a name and a trade.
            l.Chest = First("ArmorRagsChest");
            l.Legs = First("ArmorRagsLegs");
        }

        /// <summary>Roles that are creatures, not people.</summary>
        public static bool NotAPerson(string role)
        {
            // Substring matching, so a role such as "werewolf" or "dire bear" also counts as a
            // creature.
            return System.Text.RegularExpressions.Regex.IsMatch((role ?? "").ToLowerInvariant(),
                "monster|beast|wisp|ghoul|salamander|dryad|bog witch|wolf|bear|troll");
        }

        // ---- one person, from what we know about them ----
        public static string LastError = "";

        /// <summary>
        /// Builds one person's look. Race, sex, hair, beard, colours and Dress all draw from one
        /// rng keyed by seed and "folk|" + stream, in that order.
        /// </summary>
        public static FolkLook LookFor(string name, string generatedRace, string role, string culture, string seed, string stream, bool regular, int tier)
        {
            var rng = new RealmRng(seed ?? "", "folk|" + stream);
            var l = new FolkLook { Name = name ?? "", Role = role ?? "" };
            l.Race = RaceId(generatedRace, rng);
            l.Female = IsFemaleName(name, culture, rng);
            // The lists are filled on the first call after ObjectDB exists. Before then they stay
            // null, everyone is bald and beardless, and the fill is retried next call.
            if (s_hairs == null && ObjectDB.instance != null)
            {
                s_hairs = ObjectDB.instance.m_items.Where(i => i != null && i.name.StartsWith("Hair") && i.name != "HairNone").Select(i => i.name).OrderBy(n => n).ToList();
                s_beards = ObjectDB.instance.m_items.Where(i => i != null && i.name.StartsWith("Beard") && i.name != "BeardNone").Select(i => i.name).OrderBy(n => n).ToList();
            }
            // A Chance roll makes the person bald: 0.02 for women and 0.12 for men. The modulo
            // keeps a draw of 1.0 inside the list.
            l.Hair = s_hairs != null && s_hairs.Count > 0 && !rng.Chance(l.Female ? 0.02 : 0.12) ? s_hairs[(int)(rng.F() * s_hairs.Count) % s_hairs.Count] : "HairNone";
            // Women never get a beard, and men skip one on a 0.3 roll.
            l.Beard = l.Female || s_beards == null || s_beards.Count == 0 || rng.Chance(0.3) ? "BeardNone" : s_beards[(int)(rng.F() * s_beards.Count) % s_beards.Count];
            // Male dwarves always get a beard when any beard exists, re-rolling if the first pass
            // chose none.
            if (l.Race == "Dwarf" && !l.Female && s_beards != null && s_beards.Count > 0 && l.Beard == "BeardNone")
                l.Beard = s_beards[(int)(rng.F() * s_beards.Count) % s_beards.Count];
            // Skin is one tone t with green and blue scaled down a little, so it leans warm. For
            // example, t=0.8 with factors 0.95 and 0.9 gives (0.8, 0.76, 0.72).
            float t = (float)rng.Range(0.35, 1.00);
            l.Skin = new Vector3(t, t * (float)rng.Range(0.93, 1.0), t * (float)rng.Range(0.85, 1.0));
            // The hue range 0.02–0.12 keeps hair in reds and browns, and value 0.08–0.95 runs from
            // near-black to light.
            var hair = UnityEngine.Color.HSVToRGB((float)rng.Range(0.02, 0.12), (float)rng.Range(0.3, 0.9), (float)rng.Range(0.08, 0.95));
            // A 0.12 roll turns the hair grey and replaces the colour just drawn.
            if (rng.Chance(0.12)) hair = new UnityEngine.Color(0.75f, 0.73f, 0.70f);
            l.HairColor = new Vector3(hair.r, hair.g, hair.b);
            // A race with fixed colours overrides both rolls. Human passes null to RaceLooks.Get.
            var sp = RaceLooks.Get(l.Race == "Human" ? null : l.Race);
            if (sp != null && sp.Skin.HasValue) { var c = sp.Skin.Value; l.Skin = new Vector3(c.r, c.g, c.b); }
            if (sp != null && sp.Hair.HasValue) { var c = sp.Hair.Value; l.HairColor = new Vector3(c.r, c.g, c.b); }
            Dress(l, rng, regular, tier);
            // A non-regular's heater shield always shows its seed's emblem in place of the random
            // variant Dress chose.
            if (!string.IsNullOrEmpty(l.Left) && l.Left == Arm("HeaterShield") && !regular)
                l.LeftVariant = TownEmblem(seed);
            return l;
        }

        // A seated player keeps the race, sex and class they sat down with;
        // they are dressed by class but hold nothing in hand.
        public static FolkLook LookFromSeat(string name, string raceId, bool female, string cls, string tableKey)
        {
            // Dressing uses its own rng keyed by table and name, separate from the one LookFor
            // builds inside.
            var rng = new RealmRng(tableKey ?? "", "seat|" + name);
            // Borrows LookFor for name-based hair, beard and colours. Race, sex, class and gear
            // are all replaced below.
            var l = LookFor(name, "Human", "", "", tableKey, "seat|" + name, true, FefHire.Tier());
            l.Race = string.IsNullOrEmpty(raceId) ? "Human" : raceId;
            l.Female = female;
            l.Class = cls ?? "";
            // LookFor guessed sex from the name, so a beard it gave is removed when the seat says
            // female.
            if (female) l.Beard = "BeardNone";
            // Recolours for the seated race, since LookFor coloured the body as Human.
            var sp = RaceLooks.Get(l.Race == "Human" ? null : l.Race);
            if (sp != null && sp.Skin.HasValue) { var c = sp.Skin.Value; l.Skin = new Vector3(c.r, c.g, c.b); }
            if (sp != null && sp.Hair.HasValue) { var c = sp.Hair.Value; l.HairColor = new Vector3(c.r, c.g, c.b); }
            // Blanks every slot so that nothing from LookFor's dressing survives the class
            // dressing.
            l.Chest = l.Legs = l.Helmet = l.Cape = l.Right = l.Left = l.Utility = l.Focus = "";
            // regular=true sends Dress down the class branch, which rolls a class only when cls is
            // empty.
            Dress(l, rng, true, FefHire.Tier());
            // Removes the tankard that the regular branch puts in the right hand.
            l.Right = "";
            return l;
        }

        /// <summary>
        /// Looks the first word of the name up in the culture's female and male lists first, then
        /// in every culture in dictionary order, and the first hit wins. Failures in that lookup
        /// are swallowed.
        /// </summary>
        static bool IsFemaleName(string name, string culture, RealmRng rng)
        {
            string first = (name ?? "").Split(' ').FirstOrDefault() ?? "";
            try
            {
                if (FefRealmData.Cultures != null)
                {
                    if (!string.IsNullOrEmpty(culture) && FefRealmData.Cultures.TryGetValue(culture, out var c))
                    {
                        if (c.F != null && c.F.Contains(first)) return true;
                        if (c.M != null && c.M.Contains(first)) return false;
                    }
                    foreach (var kv in FefRealmData.Cultures)
                    {
                        if (kv.Value.F != null && kv.Value.F.Contains(first)) return true;
                        if (kv.Value.M != null && kv.Value.M.Contains(first)) return false;
                    }
                }
            }
            catch { }
            // Falls back on the name ending, which is case-sensitive: "Mira" reads female, "MIRA"
            // does not. rng is drawn from only when neither the lists nor the ending decide, so
            // later draws in LookFor depend on which path was taken.
            if (first.EndsWith("a") || first.EndsWith("e") || first.EndsWith("y")) return true;
            return rng.Chance(0.5);
        }

        // ---- bodies ----
        // Only these components survive on the template; everything else is stripped.
        private static readonly HashSet<string> Keep = new HashSet<string> { "ZNetView", "VisEquipment" };

        /// <summary>
        /// Builds the template once. The cached object is returned from then on, and a missing
        /// Player prefab yields null with LastError set.
        /// </summary>
        private static GameObject Template()
        {
            if (s_tpl != null) return s_tpl;
            var player = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            if (player == null) { LastError = "no Player prefab"; return null; }
            // The source prefab is deactivated so the clone is created inactive and its scripts do
            // not wake. The flag keeps the clone's ZNetView from initialising. The finally block
            // restores both even if Instantiate throws.
            bool wasActive = player.activeSelf;
            bool prevInit = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            GameObject tpl;
            try
            {
                player.SetActive(false);
                tpl = UnityEngine.Object.Instantiate(player);
            }
            finally
            {
                player.SetActive(wasActive);
                ZNetView.m_forceDisableInit = prevInit;
            }
            tpl.name = "FEF_FolkTemplate";
            // Keeps the template across scene loads so the cache stays valid.
            UnityEngine.Object.DontDestroyOnLoad(tpl);
            // Components can require each other, so strip in a few passes.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var mb in tpl.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (mb == null || Keep.Contains(mb.GetType().Name)) continue;
                    try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
                }
            }
            // Joints go before rigidbodies because a Joint requires a Rigidbody.
            foreach (var joint in tpl.GetComponentsInChildren<Joint>(true))
                UnityEngine.Object.DestroyImmediate(joint);
            foreach (var body in tpl.GetComponentsInChildren<Rigidbody>(true))
            {
                try { UnityEngine.Object.DestroyImmediate(body); } catch { }
            }
            // Only the root's colliders are removed; colliders on child objects stay.
            foreach (var col in tpl.GetComponents<Collider>())
            {
                try { UnityEngine.Object.DestroyImmediate(col); } catch { }
            }
            foreach (var src in tpl.GetComponentsInChildren<AudioSource>(true))
                src.playOnAwake = false;
            s_tpl = tpl;
            return tpl;
        }

        /// <summary>
        /// Clones the template into one body. It returns null, with LastError set, when the
        /// template can't be built or any step throws.
        /// </summary>
        public static GameObject Make(FolkLook l, Vector3 pos, Quaternion rot, Transform parent, bool seated = false)
        {
            try
            {
                var tpl = Template();
                if (tpl == null) return null;
                bool prevInit = ZNetView.m_forceDisableInit;
                GameObject g;
                // Raising the flag while cloning keeps the copy's ZNetView local.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    g = UnityEngine.Object.Instantiate(tpl, pos, rot, parent);
                    g.name = "folk_" + l.Name;
                    // The clone starts inactive, so FairyRaceLooks gets its race and static flag
                    // before SetActive wakes it.
                    var fairy = g.AddComponent<FairyRaceLooks>();
                    fairy.IsStatic = true;
                    fairy.StaticRace = l.Race;
                    g.SetActive(true);
                }
                finally { ZNetView.m_forceDisableInit = prevInit; }

                // Fairies are scaled to 0.6. Other races use their RaceDefs multiplier or 1, and
                // scales within 0.01 of 1 are left alone.
                float rs = l.Race == "Fairy" ? 0.6f : (RaceDefs.Get(l.Race)?.ScaleMultiplier ?? 1f);
                if (Mathf.Abs(rs - 1f) > 0.01f) g.transform.localScale = Vector3.one * rs;

                var ve = g.GetComponent<VisEquipment>();
                if (ve != null)
                {
                    // Model 1 is the female body and 0 the male one.
                    ve.SetModel(l.Female ? 1 : 0);
                    ve.SetHairItem(Hash(l.Hair)); ve.SetBeardItem(Hash(l.Beard));
                    ve.SetSkinColor(l.Skin); ve.SetHairColor(l.HairColor);
                    ve.SetChestItem(Hash(l.Chest)); ve.SetLegItem(Hash(l.Legs)); ve.SetHelmetItem(Hash(l.Helmet));
                    // The trailing arguments here and below are the item variants; the left item
                    // gets the chosen shield variant.
                    ve.SetShoulderItem(Hash(l.Cape), 0, 1);
                    ve.SetRightItem(Hash(l.Right), 1);
                    ve.SetLeftItem(Hash(l.Left), l.LeftVariant, 1);
                    ve.SetUtilityItem(Hash(l.Utility));
                    // A focus is shown only when the left hand is free and the right item is not
                    // two-handed or a bow.
                    if (!string.IsNullOrEmpty(l.Focus) && string.IsNullOrEmpty(l.Left) && !TwoHanded(l.Right))
                        g.AddComponent<FefFocusStatic>().Hash = Hash(l.Focus);
                }

                var anim = g.GetComponentInChildren<Animator>();
                var fol = g.AddComponent<FefFolk>();
                fol.Look = l; fol.Seated = seated; fol.Anim = anim;
                if (anim != null)
                {
                    // Off-screen bodies stop moving their bones, which saves work in a crowd.
                    anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    // Grounded, at rest, and in the chair when seated.
                    try { anim.SetBool("onGround", true); anim.SetBool("attach_chair", seated); anim.SetFloat("forward_speed", 0f); anim.SetFloat("sideway_speed", 0f); } catch { }
                    // wakeup is set only when the controller defines it as a bool.
                    try { foreach (var par in anim.parameters) if (par.name == "wakeup" && par.type == AnimatorControllerParameterType.Bool) anim.SetBool("wakeup", false); } catch { }
                    // Settle into the pose, then offset it so a crowd doesn't move in step.
                    anim.Update(6f);
                    anim.Update(1f);
                    anim.Update(1f);
                    anim.Update(UnityEngine.Random.Range(0f, 2f));
                }
                Made++;
                return g;
            }
            catch (Exception e) { LastError = e.Message; Jotunn.Logger.LogWarning("Townsfolk: " + e); return null; }
        }

        /// <summary>
        /// Bows count as two-handed along with both two-handed weapon types; unknown items count as
        /// one-handed.
        /// </summary>
        private static bool TwoHanded(string item)
        {
            if (string.IsNullOrEmpty(item) || ObjectDB.instance == null) return false;
            var it = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType;
            return it == ItemDrop.ItemData.ItemType.TwoHandedWeapon || it == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || it == ItemDrop.ItemData.ItemType.Bow;
        }
        // The "none" placeholders mean an empty slot.
        private static int Hash(string item) { return string.IsNullOrEmpty(item) || item == "HairNone" || item == "BeardNone" ? 0 : item.GetStableHashCode(); }

        /// <summary>
        /// Produces text such as "female " + the race name + " Wizard", leaving out the class when
        /// it is empty.
        /// </summary>
        public static string Describe(FolkLook l)
        {
            return (l.Female ? "female " : "male ") + RaceName(l.Race) + (string.IsNullOrEmpty(l.Class) ? "" : " " + l.Class);
        }
    }
}
