using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Extensions;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine.EventSystems;
using TMPro;

namespace FairyRace
{
    public static class FefRaceTraits
    {
        // Darkvision and Stonecunning, both on by default.
        public static ConfigEntry<bool> Darkvision;
        public static ConfigEntry<bool> Stonecunning;

        /// <summary>
        /// One cantrip light per process: lighting it again for any player switches off the one
        /// that is lit.
        /// </summary>
        static GameObject s_spellLight;
        static float s_spellLightUntil;
        // The own-eyes light of darkvision: a soft light around the player, for the player only.
        public static Light OwnDarkvisionLight;
        /// <summary>
        /// 0 means the mask is not built yet.
        /// </summary>
        static int s_rayMask;

        public static void Init(ConfigFile cfg)
        {
            Darkvision = cfg.Bind("2 Races", "Darkvision", true,
                FairyRacePlugin.AdminOnly("Races with darkvision see in the dark (night, dungeons, the Mistlands) - a soft light only you can see."));
            Stonecunning = cfg.Bind("2 Races", "Stonecunning", true,
                FairyRacePlugin.AdminOnly("Dwarves, duergar and deep gnomes sense nearby metal ore every 20 seconds (a gold shimmer and a map pin)."));
            // The body traits bind their settings in the same config file, at the same time.
            FefRaceBody.Init(cfg);
        }
        // Half-Elf, Versatile Human, Highland Dwarf, Sturdy Halfling, Woodland Gnome and the
        // Dragonborn colors.
        public static readonly RaceDef[] NewRaces = new[]
        {
            new RaceDef("HalfElf", "$fairy_race_halfelf_name") { StealthBonus = 0.05f },
            new RaceDef("VersatileHuman", "$fairy_race_versatilehuman_name"),
            new RaceDef("HighlandDwarf", "$fairy_race_highlanddwarf_name") { ScaleMultiplier = 0.9f, ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, CarryWeightMultiplier = 1.25f },
            new RaceDef("SturdyHalfling", "$fairy_race_sturdyhalfling_name") { ScaleMultiplier = 0.7f, StealthBonus = 0.1f, ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison },
            new RaceDef("WoodlandGnome", "$fairy_race_woodlandgnome_name") { ScaleMultiplier = 0.7f, StealthBonus = 0.1f },
            new RaceDef("DragonbornBlack", "$fairy_race_dragonbornblack_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornBrass", "$fairy_race_dragonbornbrass_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Fire, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornBronze", "$fairy_race_dragonbornbronze_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Lightning, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornCopper", "$fairy_race_dragonborncopper_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornGold", "$fairy_race_dragonborngold_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Fire, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornGreen", "$fairy_race_dragonborngreen_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornSilver", "$fairy_race_dragonbornsilver_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Frost, ScaleMultiplier = 1.05f },
        };
        /// <summary>
        /// Column order is STR, DEX, CON, INT, WIS, CHA. Keys must match the RaceDef ids above.
        /// </summary>
        public static readonly Dictionary<string, int[]> NewRaceBonus = new Dictionary<string, int[]>
        {
            { "HalfElf", new[]{0,1,0,0,1,2} },          // DEX +1, WIS +1, CHA +2
            { "VersatileHuman", new[]{1,0,1,0,0,0} },   // STR +1, CON +1
            { "HighlandDwarf", new[]{2,0,2,0,0,0} },    // STR +2, CON +2
            { "SturdyHalfling", new[]{0,2,1,0,0,0} },   // DEX +2, CON +1
            { "WoodlandGnome", new[]{0,1,0,2,0,0} },    // DEX +1, INT +2
            { "DragonbornBlack", new[]{2,0,0,0,0,1} }, { "DragonbornBrass", new[]{2,0,0,0,0,1} },
            { "DragonbornBronze", new[]{2,0,0,0,0,1} }, { "DragonbornCopper", new[]{2,0,0,0,0,1} },
            { "DragonbornGold", new[]{2,0,0,0,0,1} }, { "DragonbornGreen", new[]{2,0,0,0,0,1} },
            { "DragonbornSilver", new[]{2,0,0,0,0,1} },
        };

        public static void RegisterLocalization()
        {
            // Keys are given here without the "$" that the RaceDef tokens carry.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), new Dictionary<string, string>
            {
                {"fairy_race_halfelf_name","Half-Elf"}, {"fairy_race_versatilehuman_name","Versatile Human"},
                {"fairy_race_highlanddwarf_name","Highland Dwarf"}, {"fairy_race_sturdyhalfling_name","Sturdy Halfling"},
                {"fairy_race_woodlandgnome_name","Woodland Gnome"},
                {"fairy_race_dragonbornblack_name","Black Dragonborn"}, {"fairy_race_dragonbornbrass_name","Brass Dragonborn"},
                {"fairy_race_dragonbornbronze_name","Bronze Dragonborn"}, {"fairy_race_dragonborncopper_name","Copper Dragonborn"},
                {"fairy_race_dragonborngold_name","Gold Dragonborn"}, {"fairy_race_dragonborngreen_name","Green Dragonborn"},
                {"fairy_race_dragonbornsilver_name","Silver Dragonborn"},
            });
        }

        // Race descriptions shown on the race card.
        public static string Description(string raceId)
        {
            // Every id with the Dragonborn prefix takes this branch before the switch. An id that
            // Breath does not list gets an empty color and Dmg5.None.
            if (raceId != null && raceId.StartsWith("Dragonborn"))
            {
                var b = Breath(raceId);
                return $"Draconic Ancestry ({b.color}): resistance to {FefDamage.Name(b.dmg)}. Active (H): Breath Weapon - a {(b.line ? "10 m line" : "6 m cone")} of {FefDamage.Name(b.dmg)}, 2d6 (3d6 at 6, 4d6 at 11), {b.save} save for half (20 s cooldown).";
            }
            switch (raceId)
            {
                case "HalfElf": return "Darkvision. Fey Ancestry: advantage against being charmed, and magic can't put you to sleep. Skill Versatility: proficient in Persuasion and Perception.";
                case "VersatileHuman": return "One extra feat at level 1 and proficiency in Perception.";
                case "HighlandDwarf": return "Darkvision. Dwarven Resilience (poison), Dwarven Toughness (+2 health per level), carries 25% more. Stonecunning: you sense metal ore nearby.";
                case "SturdyHalfling": return "Lucky, Brave, Halfling Nimbleness. Stout Resilience: advantage against poison and resistance to poison damage.";
                case "WoodlandGnome": return "Darkvision. Gnome Cunning: advantage on INT, WIS and CHA saves against magic. Natural Illusionist: the Minor Illusion cantrip.";
            }
            // Null or any unlisted race has no description.
            return null;
        }

        // Trait text for the hovered race button: every race trait that has no
        // learnable/toggleable ability, joined into sentences.
        public static string ExtraTraitText(string raceId)
        {
            var bits = new List<string>();
            int dv = DarkvisionRange(raceId);
            // Only two ranges exist, 18 and 36, so anything above 20 means superior.
            if (dv > 0) bits.Add(dv > 20 ? "Superior darkvision (36 m)" : "Darkvision (18 m)");
            if (IsStonecunner(raceId)) bits.Add("Stonecunning: senses metal ore nearby");
            if (IsElf(raceId)) bits.Add("Trance: long rest by meditating (sitting) for 2 minutes, once a day");
            switch (raceId)
            {
                case "Kobold": bits.Add("Pack Tactics: advantage when an ally is next to your target"); break;
                case "Goliath": bits.Add("Stone's Endurance: shrug off 1d12 + CON of a big hit, once per short rest"); break;
                case "Lizardfolk": bits.Add("Natural armor: AC 13 + DEX"); break;
                case "Shellfolk": bits.Add("Natural armor: AC at least 17 (DEX doesn't count; not while wearing body armor)"); break;
                case "Aesborn": bits.Add("Celestial Resistance: necrotic and radiant; the Light cantrip"); break;
                case "Tiefling": bits.Add("Infernal Legacy: Thaumaturgy, Hellish Rebuke (level 3), Darkness (level 5)"); break;
                case "Drow": bits.Add("Drow Magic adds Darkness (level 5)"); break;
                case "WoodElf": bits.Add("Mask of the Wild: much harder to spot while crouching outdoors"); break;
                case "Halfling": bits.Add("Naturally Stealthy: harder to spot while crouching"); break;
                case "Dwarf": case "HighlandDwarf": bits.Add("Dwarven Toughness: +2 health per level"); break;
            }
            var body = FefRaceBody.TraitText(raceId);
            if (!string.IsNullOrEmpty(body)) bits.Add(body);
            // Null when the race has no such trait. Otherwise sentences are joined, e.g. "A. B."
            return bits.Count == 0 ? null : string.Join(". ", bits) + ".";
        }

        public static bool IsElf(string race) => race == "HighElf" || race == "WoodElf"
            || race == "Drow" || race == "ShadowElf" || race == "SeasonElf"
            || race == "HalfElf";                    // Fey Ancestry/Trance
        public static bool IsStonecunner(string race) => race == "Dwarf"
            || race == "HighlandDwarf" || race == "Duergar" || race == "DeepGnome";
        /// <summary>
        /// 36 is superior darkvision, 18 is standard, 0 is none, and null gives 0. A race missing
        /// here loses its darkvision trait text, its export value and HasDarkvision.
        /// </summary>
        public static int DarkvisionRange(string race)
        {
            switch (race)
            {
                case "Drow": case "DeepGnome": case "Owlkin": case "Duergar": return 36;
                case "ShadowElf": case "SeasonElf": case "Glidefolk": case "Goblin": case "Kobold":
                case "Triton": case "HighElf": case "Bugbear": case "WoodElf": case "HalfElf":
                case "HalfOrc": case "Catfolk": case "Aesborn": case "Windkin": case "Tidekin":
                case "Dwarf": case "Gnome":
                case "HighlandDwarf": case "WoodlandGnome":
                case "MoonbloodHide": case "MoonbloodFang":
                case "Orc": case "Tiefling": case "Tuskfolk": case "Lionfolk": case "Emberkin":
                case "Stonekin": case "MoonbloodSwift": case "Witchblood": case "Serpentblood":
                    return 18;
            }
            return 0;
        }

        // Lizardfolk Natural Armor: AC 13 + DEX (character card calculation).
        public static int NaturalArmor(Player p) =>
            Race.Get(p) == "Lizardfolk" ? 13 + FifthEd.Mod(p, Abil.DEX) : 0;

        // Dragonborn draconic ancestry: color -> damage type, breath shape, save.
        public static (string color, Dmg5 dmg, bool line, Abil save) Breath(string race)
        {
            // A true line means the 10 m line in Description; false means the 6 m cone. Unlisted
            // ids fall through to an empty color with no damage.
            switch (race)
            {
                case "DragonbornBlack": return ("black", Dmg5.Acid, true, Abil.DEX);
                case "DragonbornBlue": return ("blue", Dmg5.Lightning, true, Abil.DEX);
                case "DragonbornBrass": return ("brass", Dmg5.Fire, true, Abil.DEX);
                case "DragonbornBronze": return ("bronze", Dmg5.Lightning, true, Abil.DEX);
                case "DragonbornCopper": return ("copper", Dmg5.Acid, true, Abil.DEX);
                case "DragonbornGold": return ("gold", Dmg5.Fire, false, Abil.DEX);
                case "DragonbornGreen": return ("green", Dmg5.Poison, false, Abil.CON);
                case "DragonbornRed": return ("red", Dmg5.Fire, false, Abil.DEX);
                case "DragonbornSilver": return ("silver", Dmg5.Cold, false, Abil.CON);
                case "DragonbornWhite": return ("white", Dmg5.Cold, false, Abil.CON);
            }
            return ("", Dmg5.None, false, Abil.DEX);
        }
        public static Dmg5 DragonAncestryDamage(string race)
        {
            if (race == null || !race.StartsWith("Dragonborn") || race == "DragonbornRed"
                || race == "DragonbornBlue" || race == "DragonbornWhite") return Dmg5.None;
            return Dmg5.None;
        }
        public static void RegisterGrants()
        {
            SpellAccess.RegisterRacialGrant(FairyAbility.Thaumaturgy, "Tiefling", 1, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.HellishRebuke, "Tiefling", 3, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Darkness, "Tiefling", 5, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Darkness, "Drow", 5, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Light, "Aesborn", 1, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.MinorIllusion, "WoodlandGnome", 1, false);
            // Half-Elf Fire Bolt: racial spell granted by race, not school level.
            SpellAccess.RegisterRacialGrant(FairyAbility.FireBolt, "HalfElf", 99, false);
        }
        public static void ToggleSpellLight(Player p, float seconds)
        {
            // A second call while lit only puts the light out; seconds is ignored then.
            if (s_spellLight != null) { UnityEngine.Object.Destroy(s_spellLight); s_spellLight = null; p.Message(MessageHud.MessageType.Center, FefLoc.L("The light winks out.")); return; }
            s_spellLight = new GameObject("FEF_LightCantrip");
            // Falls back to the player's root when there is no visible equipment or left hand.
            var hand = p.m_visEquipment != null && p.m_visEquipment.m_leftHand != null ? p.m_visEquipment.m_leftHand : p.transform;
            // With worldPositionStays false and a zero local position, the light sits exactly on
            // the hand.
            s_spellLight.transform.SetParent(hand, false);
            s_spellLight.transform.localPosition = Vector3.zero;
            var l = s_spellLight.AddComponent<Light>();
            l.type = LightType.Point; l.range = 14f; l.intensity = 1.6f; l.color = new Color(1f, 0.93f, 0.75f);
            l.shadows = LightShadows.Soft;
            s_spellLightUntil = Time.time + seconds;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your hand sheds a warm light."));
        }
        public static void TickSpellLight()
        {
            // Expiry is only checked here, so the light outlives its time until this runs.
            if (s_spellLight != null && Time.time > s_spellLightUntil)
            { UnityEngine.Object.Destroy(s_spellLight); s_spellLight = null; }
        }

        public static List<object> ExportRows()
        {
            var rows = new List<object>();
            // One row per race from RaceDefs.All. "traits" may be null.
            foreach (var r in RaceDefs.All)
                rows.Add(new Dictionary<string, object>
                {
                    {"id",r.Id}, {"name",Localization.instance.Localize(r.DisplayNameToken)},
                    {"scale",r.ScaleMultiplier}, {"abilityBonus",FifthEd.RacialBonusFor(r.Id).Cast<object>().ToList()},
                    {"darkvision",DarkvisionRange(r.Id)},
                    {"skills",FefSkills.RaceSkills(r.Id).Select(s=>s.ToString()).ToList<object>()},
                    {"traits",ExtraTraitText(r.Id)},
                    {"abilities",FairyRaceAbilities.AbilityDescription(r.Id)},
                });
            return rows;
        }

        // Dark enough that darkvision matters.
        public static bool IsDark(Player p) => p != null && Darkness(p) > 0.5f;

        /// <summary>Clock darkness, 0 by day to 1 by night, ramping through dawn and dusk.</summary>
        public static float NightRamp()
        {
            if (EnvMan.instance == null) return 0f;
            // 0 at noon and 1 at midnight. Example: 0.25 gives dawn 0.667, and 0.74 gives dusk
            // 0.5.
            float f = EnvMan.instance.GetDayFraction();
            float dawn = 1f - Mathf.InverseLerp(0.23f, 0.29f, f);
            float dusk = Mathf.InverseLerp(0.71f, 0.77f, f);
            return Mathf.Clamp01(Mathf.Max(dawn, dusk));
        }

        // Underground: the game's own interior test, or a zone a recipe marked.
        public static bool Underground(Vector3 pos) => Character.InInterior(pos) || FefDarkvisionZone.Inside(pos);

        /// <summary>The darkness at the player, 0 to 1: full underground, the night ramp elsewhere.</summary>
        public static float Darkness(Player p)
        {
            if (p == null) return 0f;
            // Any failure, such as no world yet, reads as fully lit.
            try
            {
                return Underground(p.transform.position) ? 1f : NightRamp();
            }
            catch
            {
                return 0f;
            }
        }
        public static float Darkness(Player p, ref float mistSeenAt) => Darkness(p);

        public static readonly List<Fireplace> Fires = new List<Fireplace>();

        public enum DvState { Day, Dusk, Night, Underground }

        public static DvState StateOf(Player p)
        {
            // Underground wins over the clock. A null player skips that test and gets the clock
            // alone.
            if (p != null && Underground(p.transform.position)) return DvState.Underground;
            float n = NightRamp();
            // Dusk covers every ramp value between these bounds, at dawn as well as dusk.
            if (n >= 0.999f) return DvState.Night;
            if (n <= 0.001f) return DvState.Day;
            return DvState.Dusk;
        }

        /// <summary>The admin read on a client's darkvision: what it is seeing and why.</summary>
        public static string DvStatus(Player p)
        {
            if (p == null) return "No player.";
            int range = DarkvisionRange(Race.Get(p));
            // Source precedence is race, then spell, then invocation: the same three sources as
            // HasDarkvision.
            string source = range > 0 ? Race.Get(p) + " " + range + " m"
                : FefSpellData.BuffOn(p, FairyAbility.Darkvision) ? "the Darkvision spell"
                : FefClassFeatures.HasInvocation(p, "DevilsSight") ? "Devil's Sight" : "none";
            // -1 stands for no environment manager.
            float day = EnvMan.instance != null ? EnvMan.instance.GetDayFraction() : -1f;
            // Reported as off only when the setting exists and is false.
            bool off = Darkvision != null && !Darkvision.Value;
            return FefLoc.F("Darkvision: {0} (day fraction {1}), target {2}, level {3}, source {4}.",
                StateOf(p).ToString().ToLowerInvariant(), day.ToString("0.00"),
                FefDarkvisionEnv.Target.ToString("0.00"), FefDarkvisionEnv.Level.ToString("0.00"), source)
                + (off ? " " + FefLoc.L("Switched off in [Races].") : "");
        }

        public static void Commands()
        {
            // Runs on the local player of the machine that typed it.
            FefAdmin.Add("dv", "Darkvision's state here (night, underground or day), its target and level.", false).Local = a => FefAdmin.Out(DvStatus(Player.m_localPlayer));
        }

        /// <summary>Whether the player sees in the dark at all: a racial range, a cast spell,
        /// or the Devil's Sight invocation.</summary>
        public static bool HasDarkvision(Player p) =>
            p != null && (DarkvisionRange(Race.Get(p)) > 0 ||
                          FefSpellData.BuffOn(p, FairyAbility.Darkvision) ||
                          FefClassFeatures.HasInvocation(p, "DevilsSight"));

        /// <summary>The layers that can cut off the sky over a point.</summary>
        static int RayMask
        {
            get
            {
                // If none of these layers exist the mask stays 0 and is looked up again on every
                // read.
                if (s_rayMask == 0)
                    s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                        "piece", "terrain", "vehicle");
                return s_rayMask;
            }
        }
        /// <summary>
        /// Each ray climbs about 50 degrees above the horizon, one toward each horizontal axis
        /// direction.
        /// </summary>
        static readonly Vector3[] s_coverDirs =
        {
            new Vector3(1f, 1.2f, 0f).normalized, new Vector3(-1f, 1.2f, 0f).normalized,
            new Vector3(0f, 1.2f, 1f).normalized, new Vector3(0f, 1.2f, -1f).normalized,
        };
        /// <summary>How much of the sky is cut off at a point, 0 to 1: straight up counts half,
        /// each of four slanted rays an eighth.</summary>
        public static float CoverAt(Vector3 p)
        {
            int m = RayMask;
            float cover = 0f;
            // Example: a roof plus walls under two of the slanted rays gives 0.5 + 0.25 = 0.75.
            // Everything blocked gives 1.
            if (Physics.Raycast(p, Vector3.up, 30f, m)) cover += 0.5f;
            for (int i = 0; i < s_coverDirs.Length; i++)
                if (Physics.Raycast(p, s_coverDirs[i], 25f, m)) cover += 0.125f;
            return cover;
        }

        /// <summary>How dark the sky about a point is, 0 to 1: the night ramp, full in the
        /// Mistlands, and where the caller passes countAmbient, at least as dark as the raw
        /// ambient light makes it.</summary>
        public static float SkyDarkness(Vector3 at, bool countAmbient)
        {
            float dark = NightRamp();
            // The Mistlands count as full night at any hour.
            if (Heightmap.FindBiome(at) == Heightmap.Biome.Mistlands) dark = 1f;
            if (countAmbient)
            {
                var a = FefDarkvisionEnv.RawAmbient;
                // Ambient alpha 0 skips this test. Grayscale 0.12 or less gives 1, 0.22 or more
                // gives 0, and 0.17 gives 0.5.
                if (a.a > 0f) dark = Mathf.Max(dark, 1f - Mathf.InverseLerp(0.12f, 0.22f, a.grayscale));
            }
            return Mathf.Clamp01(dark);
        }
    }
}
