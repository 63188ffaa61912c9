/*
 * Holds the racial rules for the added races and the darkness measure behind the darkvision sense.
 * Static tables and switches map a race id string to its traits, darkvision range, breath weapon
 * and sheet text, which ExportRows gathers into rows for the fief page. For darkness, fireplaces
 * register themselves as they wake, and RefreshLights gathers their lights and the lights players
 * carry into a shared list at most about once a second. LightAt, CoverAt and SkyDarkness combine
 * into DarknessAt for one point, and GazeNow averages DarknessAt over the eye and four nearby
 * probes into GazeDarkness. The warm-hand light is one static object: ToggleSpellLight creates or
 * removes it, and TickSpellLight must run regularly for it to expire.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{

    /// <summary>
    /// Racial traits: darkvision, stonecunning, dragonborn breath, race-granted
    /// spells, the light cantrip, and the darkness measure behind the darkvision sense.
    /// </summary>
    public static partial class FefRaceTraits
    {
        public static ConfigEntry<bool> Darkvision;
        public static ConfigEntry<bool> Stonecunning;

        static GameObject s_spellLight;
        static float s_spellLightUntil;

        /// <summary>Last measured gaze level: 0 = bright, 1 = tile black.</summary>
        public static float GazeDarkness;
        public static float GlobalDarkness;
        /// <summary>How many ticks were actually measured.</summary>
        public static int GazeSamples;
        /// <summary>The mod's own darkvision light object (ours to prune).</summary>
        public static Light OwnDarkvisionLight;

        static int s_rayMask;

        public static void Init(ConfigFile cfg)
        {
            // Both entries are bound before the body and fairy modules bind theirs, in that order,
            // so all of them land in the same config file under their own sections.
            Darkvision = cfg.Bind("2 Races", "Darkvision", true,
                FairyRacePlugin.AdminOnly("Races with darkvision see in the dark (night, dungeons, the Mistlands) - a soft light only you can see."));
            Stonecunning = cfg.Bind("2 Races", "Stonecunning", true,
                FairyRacePlugin.AdminOnly("Dwarves, duergar and deep gnomes sense nearby metal ore every 20 seconds (a gold shimmer and a map pin)."));

            FefRaceBody.Init(cfg);
            FairyBody.Init(cfg);
        }

        public static void RegisterLocalization()
        {
            // Each key here matches the "$"-prefixed display token in NewRaces with the "$"
            // dropped, so the names resolve once the game localizes them.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(),
                new System.Collections.Generic.Dictionary<string, string>
                {
                    { "fairy_race_halfelf_name",       "Half-Elf" },
                    { "fairy_race_versatilehuman_name", "Versatile Human" },
                    { "fairy_race_highlanddwarf_name", "Highland Dwarf" },
                    { "fairy_race_sturdyhalfling_name","Sturdy Halfling" },
                    { "fairy_race_woodlandgnome_name", "Woodland Gnome" },
                    { "fairy_race_dragonbornblack_name", "Black Dragonborn" },
                    { "fairy_race_dragonbornbrass_name", "Brass Dragonborn" },
                    { "fairy_race_dragonbornbronze_name", "Bronze Dragonborn" },
                    { "fairy_race_dragonborncopper_name", "Copper Dragonborn" },
                    { "fairy_race_dragonborngold_name", "Gold Dragonborn" },
                    { "fairy_race_dragonborngreen_name", "Green Dragonborn" },
                    { "fairy_race_dragonbornsilver_name","Silver Dragonborn" }
                });
        }

        /// <summary>
        /// Each entry sets only what differs from the RaceDef defaults; for example, SturdyHalfling
        /// is scaled to 0.85, adds 0.1 stealth and resists poison one tier.
        /// </summary>
        public static readonly RaceDef[] NewRaces = new RaceDef[]
        {
            new RaceDef("HalfElf", "$fairy_race_halfelf_name") { StealthBonus = 0.05f },
            new RaceDef("VersatileHuman", "$fairy_race_versatilehuman_name"),
            new RaceDef("HighlandDwarf", "$fairy_race_highlanddwarf_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, CarryWeightMultiplier = 1.25f },
            new RaceDef("SturdyHalfling", "$fairy_race_sturdyhalfling_name") { ScaleMultiplier = 0.85f, StealthBonus = 0.1f, ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison },
            new RaceDef("WoodlandGnome", "$fairy_race_woodlandgnome_name") { ScaleMultiplier = 0.85f, StealthBonus = 0.1f },
            new RaceDef("DragonbornBlack", "$fairy_race_dragonbornblack_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornBrass", "$fairy_race_dragonbornbrass_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Fire, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornBronze", "$fairy_race_dragonbornbronze_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Lightning, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornCopper", "$fairy_race_dragonborncopper_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornGold", "$fairy_race_dragonborngold_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Fire, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornGreen", "$fairy_race_dragonborngreen_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Poison, ScaleMultiplier = 1.05f },
            new RaceDef("DragonbornSilver", "$fairy_race_dragonbornsilver_name") { ResistEffect = RaceDamageEffect.ResistOneTier, ResistKind = RaceDamageKind.Frost, ScaleMultiplier = 1.05f }
        };

        /// <summary>
        /// Every race maps to six numbers read by position, and ids must match NewRaces exactly
        /// because lookups are by case-sensitive string key.
        /// </summary>
        public static readonly Dictionary<string, int[]> NewRaceBonus = new Dictionary<string, int[]>
        {
            { "HalfElf",          new int[] { 0, 1, 0, 0, 1, 2 } },
            { "VersatileHuman",   new int[] { 1, 0, 1, 0, 0, 0 } },
            { "HighlandDwarf",    new int[] { 2, 0, 2, 0, 0, 0 } },
            { "SturdyHalfling",   new int[] { 0, 2, 1, 0, 0, 0 } },
            { "WoodlandGnome",    new int[] { 0, 1, 0, 2, 0, 0 } },
            { "DragonbornBlack",  new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornBrass",  new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornBronze", new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornCopper", new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornGold",   new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornGreen",  new int[] { 2, 0, 0, 0, 0, 1 } },
            { "DragonbornSilver", new int[] { 2, 0, 0, 0, 0, 1 } }
        };

        public static string Description(string raceId)
        {
            // Any id starting with "Dragonborn" takes this branch. Its text is built from Breath,
            // so for DragonbornGold it reads "(gold)", fire, "6 m cone" and a DEX save. An id that
            // Breath does not list still lands here and gets an empty kind.
            if (raceId != null && raceId.StartsWith("Dragonborn"))
            {
                var b = Breath(raceId);
                return "Draconic Ancestry (" + b.kind + "): resistance to " +
                    FefDamage.Name(b.dmg) + ". Active (H): Breath Weapon - a " +
                    (b.line ? "10 m line" : "6 m cone") + " of " + FefDamage.Name(b.dmg) +
                    ", 2d6 (3d6 at 6, 4d6 at 11), " + b.save + " save for half (20 s cooldown).";
            }
            // Races without a case here, including every race outside the added set, get null
            // rather than an empty string.
            switch (raceId)
            {
                case "HalfElf":
                    return "Darkvision. Fey Ancestry: advantage against being charmed, and magic can't put you to sleep. " +
                           "Skill Versatility: proficient in Persuasion and Perception.";
                case "VersatileHuman":
                    return "One extra feat at level 1 and proficiency in Perception.";
                case "HighlandDwarf":
                    return "Darkvision. Dwarven Resilience (poison), Dwarven Toughness (+2 health per level), carries 25% more. Stonecunning: you sense metal ore nearby.";
                case "SturdyHalfling":
                    return "Lucky, Brave, Halfling Nimbleness. Stout Resilience: advantage against poison and resistance to poison damage.";
                case "WoodlandGnome":
                    return "Darkvision. Gnome Cunning: advantage on INT, WIS and CHA saves against magic. Natural Illusionist: the Minor Illusion cantrip.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Darkvision, Stonecunning, trance and the other per-race features
        /// as one line of text for the character sheet, or null when the race
        /// has none.
        /// </summary>
        public static string ExtraTraitText(string raceId)
        {
            // Traits are added in a fixed order (darkvision, stonecunning, trance, race-specific,
            // body text), and that order is what the sheet shows.
            var traits = new System.Collections.Generic.List<string>();
            int dv = DarkvisionRange(raceId);
            // DarkvisionRange only returns 0, 18 or 36, so "> 20" singles out the 36 m races.
            if (dv > 0) traits.Add(dv > 20 ? "Superior darkvision (36 m)" : "Darkvision (18 m)");
            if (IsStonecunner(raceId)) traits.Add("Stonecunning: senses metal ore nearby");
            if (IsElf(raceId)) traits.Add("Trance: long rest by meditating (sitting) for 2 minutes, once a day");
            switch (raceId)
            {
                case "Kobold": traits.Add("Pack Tactics: advantage when an ally is next to your target"); break;
                case "Goliath": traits.Add("Stone's Endurance: shrug off 1d12 + CON of a big hit, once per short rest"); break;
                case "Lizardfolk": traits.Add("Natural armor: AC 13 + DEX"); break;
                case "Shellfolk": traits.Add("Natural armor: AC at least 17 (DEX doesn't count; not while wearing body armor)"); break;
                case "Aesborn": traits.Add("Celestial Resistance: necrotic and radiant; the Light cantrip"); break;
                case "Tiefling": traits.Add("Infernal Legacy: Thaumaturgy, Hellish Rebuke (level 3), Darkness (level 5)"); break;
                case "Drow": traits.Add("Drow Magic adds Darkness (level 5)"); break;
                case "WoodElf": traits.Add("Mask of the Wild: much harder to spot while crouching outdoors"); break;
                case "Halfling": traits.Add("Naturally Stealthy: harder to spot while crouching"); break;
                // Dwarf and HighlandDwarf share this case, so both show the same toughness line.
                case "Dwarf": case "HighlandDwarf": traits.Add("Dwarven Toughness: +2 health per level"); break;
            }
            string body = FefRaceBody.TraitText(raceId);
            if (!string.IsNullOrEmpty(body)) traits.Add(body);
            // The parts are joined with ". " and closed with a final period. For example, a
            // HighlandDwarf's sheet reads "Darkvision (18 m). Stonecunning: senses metal ore
            // nearby. Dwarven Toughness: +2 health per level." plus any body text.
            return traits.Count == 0 ? null : string.Join(". ", traits) + ".";
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so a null or differently cased id counts as not an
        /// elf.
        /// </summary>
        public static bool IsElf(string race) =>
            race == "HighElf" || race == "WoodElf" || race == "Drow" ||
            race == "ShadowElf" || race == "SeasonElf" || race == "HalfElf";

        public static bool IsStonecunner(string race) =>
            race == "Dwarf" || race == "HighlandDwarf" || race == "Duergar" || race == "DeepGnome";

        /// <summary>
        /// Returns metres. 36 is the superior tier, 18 the normal one, and 0 means none, which
        /// HasDarkvision and ExtraTraitText both test as "&gt; 0".
        /// </summary>
        public static int DarkvisionRange(string race)
        {
            switch (race)
            {
                case "Drow": case "DeepGnome": case "Owlkin": case "Duergar":
                    return 36;
                case "ShadowElf": case "SeasonElf": case "Glidefolk": case "Goblin":
                case "Kobold": case "Triton": case "HighElf": case "Bugbear":
                case "WoodElf": case "HalfElf": case "HalfOrc": case "Catfolk":
                case "Aesborn": case "Windkin": case "Tidekin": case "Dwarf":
                case "Gnome": case "HighlandDwarf": case "WoodlandGnome":
                case "MoonbloodHide": case "MoonbloodFang": case "Orc": case "Tiefling":
                case "Tuskfolk": case "Lionfolk": case "Emberkin": case "Stonekin":
                case "MoonbloodSwift": case "Witchblood": case "Serpentblood":
                    return 18;
                default:
                    return 0;
            }
        }

        /// <summary>AC from racial natural armor, 0 when the race has none.</summary>
        public static int NaturalArmor(Player p)
        {
            // For example, a Lizardfolk with a DEX modifier of +2 gets 15. Every other race
            // returns 0, meaning no natural armor.
            if (Race.Get(p) == "Lizardfolk") return 13 + FifthEd.Mod(p, Abil.DEX);
            return 0;
        }

        /// <summary>Element and shape of each dragonborn's breath weapon.</summary>
        public static (string kind, Dmg5 dmg, bool line, Abil save) Breath(string race)
        {
            // The tuple gives the display name, the damage type, line (true) versus cone (false),
            // and the ability used for the save. The default row has an empty name and Dmg5.None.
            switch (race)
            {
                case "DragonbornBlack":  return ("black", Dmg5.Acid, true, Abil.DEX);
                case "DragonbornBlue":   return ("blue", Dmg5.Lightning, true, Abil.DEX);
                case "DragonbornBrass":  return ("brass", Dmg5.Fire, true, Abil.DEX);
                case "DragonbornBronze": return ("bronze", Dmg5.Lightning, true, Abil.DEX);
                case "DragonbornCopper": return ("copper", Dmg5.Acid, true, Abil.DEX);
                case "DragonbornGold":   return ("gold", Dmg5.Fire, false, Abil.DEX);
                case "DragonbornGreen":  return ("green", Dmg5.Poison, false, Abil.CON);
                case "DragonbornRed":    return ("red", Dmg5.Fire, false, Abil.DEX);
                case "DragonbornSilver": return ("silver", Dmg5.Cold, false, Abil.CON);
                case "DragonbornWhite":  return ("white", Dmg5.Cold, false, Abil.CON);
                default:                 return ("", Dmg5.None, false, Abil.DEX);
            }
        }

        /// <summary>Ancestry damage kind for a dragonborn; none for every race at present.</summary>
        public static Dmg5 DragonAncestryDamage(string race)
        {
            if (race == null || !race.StartsWith("Dragonborn") ||
                race == "DragonbornRed" || race == "DragonbornBlue" || race == "DragonbornWhite")
                return Dmg5.None;
            return Dmg5.None;
        }

        /// <summary>
        /// Race-granted spells bypass the class list entirely, so the fief
        /// screen can show them and the cast engine casts them (both read
        /// SpellAccess).
        /// </summary>
        public static void RegisterGrants()
        {
            // The third argument is the level at which the grant applies; the Tiefling levels 1, 3
            // and 5 match the Infernal Legacy text on the sheet.
            SpellAccess.RegisterRacialGrant(FairyAbility.Thaumaturgy, "Tiefling", 1, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.HellishRebuke, "Tiefling", 3, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Darkness, "Tiefling", 5, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Darkness, "Drow", 5, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.Light, "Aesborn", 1, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.MinorIllusion, "WoodlandGnome", 1, false);
            SpellAccess.RegisterRacialGrant(FairyAbility.FireBolt, "HalfElf", 99, false);
        }

        /// <summary>Toggle the warm-hand light (a real, shadow-casting light source).</summary>
        public static void ToggleSpellLight(Player p, float seconds)
        {
            // A second call while the light exists only turns it off; the seconds argument is then
            // ignored and no new timer starts.
            if (s_spellLight != null)
            {
                UnityEngine.Object.Destroy(s_spellLight);
                s_spellLight = null;
                p.Message(MessageHud.MessageType.Center, FefLoc.L("The light winks out."));
                return;
            }
            s_spellLight = new GameObject("FEF_LightCantrip");
            // The light follows the left hand when the visible equipment has one, and falls back
            // to the player's root transform otherwise.
            Transform anchor = p.m_visEquipment != null && p.m_visEquipment.m_leftHand != null
                ? p.m_visEquipment.m_leftHand : p.transform;
            // Passing false keeps local coordinates, so the zero localPosition that follows puts
            // the light exactly on the anchor.
            s_spellLight.transform.SetParent(anchor, false);
            s_spellLight.transform.localPosition = Vector3.zero;
            var l = s_spellLight.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 14f;
            l.intensity = 1.6f;
            l.color = new Color(1f, 0.93f, 0.75f);
            l.shadows = LightShadows.Soft;
            // The light stores only an expiry time; nothing removes it until TickSpellLight runs
            // after that moment.
            s_spellLightUntil = Time.time + seconds;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your hand sheds a warm light."));
        }

        /// <summary>
        /// Meant to be called every frame or tick. It destroys the light once Time.time passes the
        /// stored expiry, and does nothing when no light exists.
        /// </summary>
        public static void TickSpellLight()
        {
            if (s_spellLight != null && Time.time > s_spellLightUntil)
            {
                UnityEngine.Object.Destroy(s_spellLight);
                s_spellLight = null;
            }
        }

        /// <summary>Structured race data for the fief page, built from the race defs.</summary>
        public static List<object> ExportRows()
        {
            var rows = new List<object>();
            foreach (RaceDef d in RaceDefs.All)
            {
                // Each row is a string-keyed dictionary. The name is localized at call time, so
                // Localization.instance must exist, and "traits" and "abilities" can be null for
                // races without them.
                rows.Add(new Dictionary<string, object>
                {
                    { "id", d.Id },
                    { "name", Localization.instance.Localize(d.DisplayNameToken) },
                    { "scale", d.ScaleMultiplier },
                    { "abilityBonus", new List<object>(System.Linq.Enumerable.Cast<object>(FifthEd.RacialBonusFor(d.Id))) },
                    { "darkvision", DarkvisionRange(d.Id) },
                    { "skills", new List<object>(System.Linq.Enumerable.Select(FefSkills.RaceSkills(d.Id), s => (object)s.ToString())) },
                    { "traits", ExtraTraitText(d.Id) },
                    { "abilities", FairyRaceAbilities.AbilityDescription(d.Id) },
                });
            }
            return rows;
        }

        /// <summary>Whether this place is dark enough that a dweller can't spot things by it.</summary>
        public static bool IsDark(Player p)
        {
            if (p == null) return false;
            try
            {
                // Each check short-circuits, so an interior counts as dark regardless of time or
                // biome. Any exception from the game queries reads as not dark.
                if (p.InInterior()) return true;                 // dungeons: always dark
                if (EnvMan.IsNight()) return true;               // night
                return Heightmap.FindBiome(p.transform.position) == Heightmap.Biome.Mistlands;
            }
            catch { return false; }
        }

        public static readonly List<Fireplace> Fires = new List<Fireplace>();
        static readonly Dictionary<Fireplace, Light[]> s_fireLights = new Dictionary<Fireplace, Light[]>();

        /// <summary>
        /// Ambient darkness at the player, 0 (full day above clear sky) to 1.
        /// Interiors are 1; otherwise it follows the time of day, the
        /// Mistlands (lingering 3 seconds after leaving them) and the game's
        /// ambient light.
        /// </summary>
        public static float Darkness(Player p, ref float mistSeenAt)
        {
            if (p == null) return 0f;
            try
            {
                // An interior returns 1 at once, so the day cycle, mist and ambient light are
                // never consulted indoors.
                if (p.InInterior()) return 1f;
                float level = 0f;
                if (EnvMan.instance != null)
                {
                    // Dark through the night, fading in at dusk and out at dawn.
                    float frac = EnvMan.instance.GetDayFraction();
                    // night is 1 up to day fraction 0.23 and fades to 0 by 0.29; day rises from 0
                    // at 0.71 to 1 at 0.77. For example, fraction 0.26 gives night 0.5 and day 0,
                    // so the level is 0.5.
                    float night = 1f - Mathf.InverseLerp(0.23f, 0.29f, frac);
                    float day = Mathf.InverseLerp(0.71f, 0.77f, frac);
                    level = Mathf.Max(night, day);
                }
                if (Heightmap.FindBiome(p.transform.position) == Heightmap.Biome.Mistlands)
                    mistSeenAt = Time.time;
                if (Time.time - mistSeenAt < 3f) level = 1f;
                Color ambient = FefDarkvisionEnv.RawAmbient;
                // An alpha of 0 is treated as no ambient reading, and this term is skipped.
                if (ambient.a > 0f)
                {
                    float gray = ambient.grayscale;
                    // Grayscale at or below 0.12 gives 1 and at or above 0.22 gives 0; 0.17 gives
                    // 0.5. The result can only raise the level, never lower it.
                    level = Mathf.Max(level, 1f - Mathf.InverseLerp(0.12f, 0.22f, gray));
                }
                return Mathf.Clamp01(level);
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Whether this dweller can see in the dark enough to matter. Innate
        /// darkvision, an active Darkvision spell, or the Devil's Sight
        /// invocation all count the same.
        /// </summary>
        public static bool HasDarkvision(Player p)
        {
            // Any one of the three sources is enough, and a null player never has darkvision.
            return p != null && (DarkvisionRange(Race.Get(p)) > 0
                || FefSpellData.BuffOn(p, FairyAbility.Darkvision)
                || FefClassFeatures.HasInvocation(p, "DevilsSight"));
        }

        static int RayMask
        {
            get
            {
                // Zero means not yet computed. The mask is built on first use and then reused for
                // every raycast in this class.
                if (s_rayMask == 0)
                    s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
                return s_rayMask;
            }
        }

        /// <summary>How much blocks the sky there (terrain, roof, walls).</summary>
        public static float CoverAt(Vector3 p)
        {
            int mask = RayMask;
            float cover = 0f;
            // A hit straight up within 30 m counts half, and each of the four slanted rays that
            // hit within 25 m adds 0.125, so cover runs from 0 to 1. For example, a roof plus two
            // walls gives 0.75.
            if (Physics.Raycast(p, Vector3.up, 30f, mask)) cover += 0.5f;
            for (int i = 0; i < s_coverDirs.Length; i++)
                if (Physics.Raycast(p, s_coverDirs[i], 25f, mask)) cover += 0.125f;
            return cover;
        }

        /// <summary>
        /// 0 full day above clear sky, 1 tile black. Day and night fade
        /// smoothly into each other at dawn and dusk. The Mistlands never
        /// brighten: it is its own dark.
        /// </summary>
        public static float SkyDarkness(Vector3 at, bool countAmbient)
        {
            // Unlike Darkness, this works on any point, sets the Mistlands to 1 with no lingering,
            // and lets the caller leave ambient light out.
            float level = 0f;
            if (EnvMan.instance != null)
            {
                float frac = EnvMan.instance.GetDayFraction();
                float night = 1f - Mathf.InverseLerp(0.23f, 0.29f, frac);
                float day = Mathf.InverseLerp(0.71f, 0.77f, frac);
                level = Mathf.Max(night, day);
            }
            if (Heightmap.FindBiome(at) == Heightmap.Biome.Mistlands) level = 1f;
            if (countAmbient)
            {
                Color amb = FefDarkvisionEnv.RawAmbient;
                if (amb.a > 0f)
                    level = Mathf.Max(level, 1f - Mathf.InverseLerp(0.12f, 0.22f, amb.grayscale));
            }
            return Mathf.Clamp01(level);
        }

        /// <summary>Number of nearby light sources found at the last refresh.</summary>
        public static int LightSources => s_lights.Count;

        // ----- nearby light sources -----

        private struct LitSource { public Light L; public Vector3 Pos; public float Range; public float Intensity; }
        /// <summary>
        /// The result of the last RefreshLights, read by LightAt and LightSources. It stays as it
        /// is until the next refresh.
        /// </summary>
        static readonly List<LitSource> s_lights = new List<LitSource>();
        /// <summary>
        /// Scratch list filled by GetComponentsInChildren in RefreshLights, so each player scan
        /// reuses it rather than getting a new array.
        /// </summary>
        static readonly List<Light> s_tmpLights = new List<Light>();
        static float s_nextLights = -1f;
        static Vector3 s_lightsAt;
        /// <summary>
        /// Four directions tilted up from the horizontal, one toward each axis, used by CoverAt to
        /// sense walls and overhangs around a point.
        /// </summary>
        private static readonly Vector3[] s_coverDirs = {
            new Vector3(1f, 1.2f, 0f).normalized, new Vector3(-1f, 1.2f, 0f).normalized,
            new Vector3(0f, 1.2f, 1f).normalized, new Vector3(0f, 1.2f, -1f).normalized };

        static void AddLight(Light l, Vector3 around)
        {
            // The mod's own darkvision light is left out, so that light can't count as brightness
            // and cancel the darkness it responds to.
            if (l == null || l == OwnDarkvisionLight) return;
            // Directional lights are the sun and moon: the sky term already
            // owns them, and they have no position to measure from.
            if (l.type == LightType.Directional || !l.gameObject.activeInHierarchy) return;
            Vector3 pos = l.transform.position;
            float range = l.range;
            // Lights farther than 60 m plus their range are dropped. A range of 0.1 or less skips
            // this distance test, but such a light then adds almost nothing in LightAt.
            if (range > 0.1f && (pos - around).sqrMagnitude > (60f + range) * (60f + range)) return;
            // An intensity of 0.05 or below is counted as 1, so a light whose intensity is
            // animated down to near zero still counts when gathered.
            float intensity = l.intensity > 0.05f ? l.intensity : 1f;
            s_lights.Add(new LitSource { L = l, Pos = pos, Range = range, Intensity = intensity });
        }

        /// <summary>
        /// Collect nearby light sources by distance and range (not by name):
        /// the lights of fireplaces and the lights players carry. Refreshed
        /// about once a second, sooner when forced or after moving 20 m.
        /// </summary>
        public static void RefreshLights(Vector3 around, bool force = false)
        {
            // The cache is reused while under a second has passed and the centre has moved less
            // than 20 m; force skips both tests.
            if (!force && Time.time < s_nextLights && (around - s_lightsAt).sqrMagnitude < 20f * 20f)
                return;
            s_nextLights = Time.time + 1f;
            s_lightsAt = around;
            s_lights.Clear();
            List<Fireplace> fires = FefLive.Live(Fires);
            // Cached fireplaces beyond the live count plus 64 trigger a full clear, which keeps
            // stale fireplace keys from piling up; arrays are then rebuilt on demand.
            if (s_fireLights.Count > fires.Count + 64) s_fireLights.Clear();
            for (int f = 0; f < fires.Count; f++)
            {
                Fireplace fire = fires[f];
                // Fireplaces past 90 m are skipped before their child lights are looked up or
                // cached.
                if ((fire.transform.position - around).sqrMagnitude > 90f * 90f) continue;
                if (!s_fireLights.TryGetValue(fire, out Light[] lights) || lights == null)
                {
                    // Inactive child lights are cached too, and AddLight filters them each
                    // refresh, so a fire that lights up later is picked up without rebuilding its
                    // cached array.
                    lights = fire.GetComponentsInChildren<Light>(true);
                    s_fireLights[fire] = lights;
                }
                for (int i = 0; i < lights.Length; i++) AddLight(lights[i], around);
            }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || (p.transform.position - around).sqrMagnitude > 80f * 80f) continue;
                s_tmpLights.Clear();
                // Only active lights are fetched here, unlike the fireplace scan.
                p.GetComponentsInChildren<Light>(false, s_tmpLights);
                for (int i = 0; i < s_tmpLights.Count; i++) AddLight(s_tmpLights[i], around);
            }
            // Cleared again so the scratch list keeps no references to player lights between
            // refreshes.
            s_tmpLights.Clear();
        }

        /// <summary>How much nearby light a point gets, 0 (unlit) to 1 (bright).</summary>
        public static float LightAt(Vector3 point)
        {
            // Reads the lights gathered by the last refresh, so callers should refresh near the
            // point first, as DarknessAt and GazeNow do.
            float brightness = 0f;
            for (int i = 0; i < s_lights.Count; i++)
            {
                LitSource l = s_lights[i];
                float d2 = (l.Pos - point).sqrMagnitude;
                if (d2 >= l.Range * l.Range) continue;
                // Brightness falls off with the square of the fraction of range left. For example,
                // a light with range 10 and intensity 1 seen from 5 m adds 0.25, which the final
                // 0.7 scale turns into 0.175.
                float falloff = 1f - Mathf.Sqrt(d2) / l.Range;
                brightness += l.Intensity * falloff * falloff;
                // Summing stops at 1.5. Anything at or above about 1.43 already clamps to 1 after
                // scaling, so more lights would change nothing.
                if (brightness >= 1.5f) break;
            }
            return Mathf.Clamp01(brightness * 0.7f);
        }

        /// <summary>
        /// How dark the world is at a point, 0 (torch or daylight) to 1
        /// (sealed dungeon). Interiors count as fully dark before nearby
        /// light is taken off.
        /// </summary>
        public static float DarknessAt(Vector3 point)
        {
            Player me = Player.m_localPlayer;
            RefreshLights(point);
            // The local player's eye decides whether ambient light counts: with half the sky or
            // more blocked above the eye (for example, anything within 30 m straight up), the sky
            // term leaves ambient light out.
            bool countAmbient = me == null || FefRaceTraits.CoverAt(me.GetEyePoint()) < 0.5f;
            // The interior flag comes from the local player, not the point; the private overload
            // also tests the point itself.
            return DarknessAt(point, me != null && me.InInterior(), countAmbient);
        }

        static float DarknessAt(Vector3 point, bool interior, bool countAmbient)
        {
            float dim;
            // An interior point starts fully dim, so only nearby light can lower its darkness.
            if (interior || Character.InInterior(point)) dim = 1f;
            else
            {
                float sky = SkyDarkness(point, countAmbient);
                // Cover over the point (roof, cave, walls) darkens what the
                // sky leaves lit, by up to 90 %.
                dim = sky + (1f - sky) * 0.9f * CoverAt(point);
            }
            // Nearby light scales darkness down rather than subtracting from it. For example, dim
            // 0.74 with LightAt 0.5 gives 0.37.
            return Mathf.Clamp01(dim * (1f - LightAt(point)));
        }

        // ----- gaze -----

        /// <summary>
        /// The gaze level, measured now: the eye point counted twice, plus
        /// one sample 3 m out in each of four directions (or just short of
        /// a wall in the way).
        /// </summary>
        public static float GazeNow(Player me)
        {
            // A null player returns -1 and leaves GazeDarkness and GazeSamples as they were.
            if (me == null) return -1f;
            Vector3 eye = me.GetEyePoint();
            bool interior = me.InInterior();
            // Cover and the interior flag are worked out once at the eye and passed to every
            // sample, so all five samples judge ambient light and interiors the same way.
            bool countAmbient = CoverAt(eye) < 0.5f;
            RefreshLights(eye);
            float sum = 2f * DarknessAt(eye, interior, countAmbient);
            float total = 2f;
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir;
                // These are world axes, not the player's facing, so the probes stay the same as
                // the camera turns.
                switch (i) { case 0: dir = Vector3.forward; break;
                    case 1: dir = Vector3.back; break;
                    case 2: dir = Vector3.left; break;
                    default: dir = Vector3.right; break; }
                Vector3 probe = eye + dir * 3f;
                if (Physics.Raycast(eye, dir, out RaycastHit hit, 3f, RayMask))
                    probe = hit.point - dir * 0.3f;
                sum += DarknessAt(probe, interior, countAmbient);
                total += 1f;
            }
            GazeSamples++;
            // The eye has weight 2 and each probe weight 1, so the total is 6. For example, an eye
            // at 0.9 with probes 0.9, 0.9, 0.3 and 0.3 gives (1.8 + 2.4) / 6 = 0.7.
            GazeDarkness = Mathf.Clamp01(sum / total);
            return GazeDarkness;
        }
    }

    /// <summary>Fireplaces, for the darkvision sense of current light.</summary>
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    public static class FefDarkvision_Fireplace_Patch
    {
        /// <summary>
        /// Runs after every Fireplace.Awake and adds the instance to Fires, which RefreshLights
        /// reads instead of searching the scene for fireplaces.
        /// </summary>
        static void Postfix(Fireplace __instance) { FefLive.Add(FefRaceTraits.Fires, __instance); }
    }
}
