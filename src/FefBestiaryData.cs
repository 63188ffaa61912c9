/*
 * Builds one fixed catalogue of monster definitions and exposes it as All. Build creates a list
 * and adds the inline entries, each an object initialiser followed by a chain of fluent calls. It
 * then passes the list to FefEpicBosses.Add, runs the seven AddB batch methods in the order
 * Batches gives, and lets Remodel adjust the finished list. Every step appends to or edits that
 * one shared list, so list order is call order. All is filled by its static field initialiser, so
 * none of this runs until the runtime initialises the type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// A static class with only private helpers and one public field. Callers never see the builder
    /// methods, only the list they produce. Each AddB method takes the list Build owns and appends
    /// to it, and none of them keeps a reference to it afterwards.
    /// </summary>
    public static class FefBestiaryData
    {
        /// <summary>
        /// The alias constants keep the many initialisers short. Being const, they are fixed at
        /// compile time, so each entry's biome or faction is the same enum value as the fully
        /// qualified name. Sea and FSea are the only aliases the sea-dwelling entries use.
        /// </summary>
        private const Heightmap.Biome Sea     = Heightmap.Biome.Ocean;
        private const Character.Faction FSea  = Character.Faction.SeaMonsters;

        /// <summary>
        /// These land biome aliases are combined with the | operator in several Spawn calls, such
        /// as Meadows | Forest for the Pseudodragon. That yields a single Heightmap.Biome value
        /// that carries both members' bits rather than two separate arguments.
        /// </summary>
        private const Heightmap.Biome Meadows   = Heightmap.Biome.Meadows;
        private const Heightmap.Biome Forest    = Heightmap.Biome.BlackForest;
        private const Heightmap.Biome Swamp     = Heightmap.Biome.Swamp;
        private const Heightmap.Biome Mountain  = Heightmap.Biome.Mountain;
        private const Heightmap.Biome Plains    = Heightmap.Biome.Plains;
        private const Heightmap.Biome Mist      = Heightmap.Biome.Mistlands;
        private const Heightmap.Biome Ash       = Heightmap.Biome.AshLands;
        private const Heightmap.Biome North     = Heightmap.Biome.DeepNorth;

        /// <summary>
        /// Faction aliases are chosen per entry and do not have to match the creature's Kind text.
        /// Lizardfolk, a humanoid, uses FUndead, and Vrock, a demon, uses FMist. Anything that
        /// groups creatures by faction follows these values, not the descriptive strings.
        /// </summary>
        private const Character.Faction FForest   = Character.Faction.ForestMonsters;
        private const Character.Faction FUndead   = Character.Faction.Undead;
        private const Character.Faction FMountain = Character.Faction.MountainMonsters;
        private const Character.Faction FPlains   = Character.Faction.PlainsMonsters;
        private const Character.Faction FMist     = Character.Faction.MistlandsMonsters;
        private const Character.Faction FDemon    = Character.Faction.Demon;

        /// <summary>
        /// First batch, run first by Build's loop, so its entries follow the inline block and
        /// whatever FefEpicBosses.Add contributes. Each L.Add receives the value returned at the
        /// end of a fluent chain. The chain must therefore end in something convertible to
        /// FefMonsterDef, and every chained call must return the def it was called on or an
        /// equivalent.
        /// </summary>
        private static void AddB1(List<FefMonsterDef> L)
        {
            // El("poison") comes before the Ab calls, and the Mods string separately marks poison
            // as Resistant. The element and the damage modifier are independent settings. The
            // chain ends with Day, then Alt with 5f and 1000, then Speed with three numbers. The
            // Pseudodragon is one of five entries here that call Day.
            L.Add(new FefMonsterDef { Id = "Pseudodragon", Name = "Pseudodragon",
                Cr = "1/4", Kind = "Tiny dragon, neutral good",
                Lore = "A cat-sized dragon with copper scales and a barbed tail. Curious and gentle, it perches on sunny stones and flees a raised hand - but its sting can put a grown man to sleep.",
                Bases = new[] { "Hatchling", "Bat" },
                Faction = FForest, Health = 25, DamageMult = 0.2f, Scale = 0.5f, SpeedMult = 1.2f,
                Mods = "poison:Resistant", SaveDC = 11, Drops = new[] { "LeatherScraps:1:2:60", "Raspberry:0:2:30" } }
            .El("poison")
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Paralyzed")
            .Ab(MonAb.Rider, 2f, 0f, "poison")
            .Ab(MonAb.MagicResistance)
            .Ab(MonAb.Skittish)
            .Spawn(Meadows | Forest, 2f, 1200, 1, false, 1, 1, 3)
            .Day().Alt(5f, 1000).Speed(15, 60, 1));

            // Spawn places the Imp in AshLands, InBiome adds a second Ash setting, and Also
            // registers an extra Forest setting. Also takes eleven arguments: the biome, a float,
            // two integers, two booleans, three integers and a closing pair. Here the closing pair
            // is -1000 and 1000, the same wide pair other Also calls pass when no height band is
            // needed next to an Alt call.
            L.Add(new FefMonsterDef { Id = "Imp", Name = "Imp", RaceBody = "Imp_m",
                Cr = "1", Kind = "Tiny fiend (devil, shapechanger), lawful evil",
                Lore = "A wiry crimson devil no taller than a cat, with bat wings and a stinging tail. Imps scout for darker masters, vanish at will and laugh at plain steel - silver bites them.",
                Bases = new[] { "Bat" },
                Faction = FDemon, Health = 60, DamageMult = 1.3f, Scale = 1.4f, SpeedMult = 1.3f,
                Tint = C(1.1f, 0.25f, 0.2f), Emission = C(0.15f, 0.02f, 0f),
                Mods = "fire:Immune,poison:Immune,frost:Resistant", SaveDC = 11,
                Drops = new[] { "Coins:2:12:50", "Coal:1:2:40" } }
            .Ab(MonAb.Flicker, 3f)
            .Ab(MonAb.Rider, 4f, 0f, "poison")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Spawn(Ash, 10f, 800, 3, false, 2, 3, 3)
            .InBiome(Ash, 220f, 6f)
            .Also(Forest, 2f, 1200, 1, true, false, 1, 1, 3, -1000, 1000)
            .Speed(20, 40, 1));

            // DamageMult = 3 is an int literal that C# converts to float without a suffix, so it
            // equals 3f. Speed(40, 0, 1) passes a zero middle value, the same shape as several
            // ground-bound entries further down. FrightfulPresence receives "Frightened" through
            // the fourth Ab slot.
            L.Add(new FefMonsterDef { Id = "Quasit", Name = "Quasit", RaceBody = "Quasit_m",
                Cr = "1", Kind = "Tiny fiend (demon, shapechanger), chaotic evil",
                Lore = "A knobbly green imp of the Abyss that scampers on all fours through the bog at night. It shrieks to terrify, vanishes, and its claws carry a sickening poison.",
                Bases = new[] { "Greyling", "Goblin" },
                Faction = FDemon, Health = 90, DamageMult = 3, Scale = 0.5f, SpeedMult = 1.4f,
                Tint = C(0.45f, 0.6f, 0.35f), Mods = "fire:Resistant,frost:Resistant,lightning:Resistant,poison:Immune", SaveDC = 10,
                Drops = new[] { "Coins:2:12:50", "Guck:0:1:30" } }
            .Ab(MonAb.Flicker, 4f)
            .Ab(MonAb.Rider, 3f, 0f, "poison")
            .Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
            .Ab(MonAb.MagicResistance)
            .Spawn(Swamp, 6f, 900, 2, true, 1, 2, 3)
            .Speed(40, 0, 1));

            // The DamageMult of 0.05f is the smallest in the whole catalogue; the next lowest is
            // the Kobold's 0.12f. No Mods string is set, so the Sprite keeps whatever default
            // FefMonsterDef gives that field. Skittish takes 12f here, while the Pseudodragon's
            // Skittish passes no number.
            L.Add(new FefMonsterDef { Id = "Sprite", Name = "Sprite", RaceBody = "Fairy_m",
                Cr = "1/4", Kind = "Tiny fey, neutral good",
                Lore = "A fey warrior a hand tall, in bark-and-leaf armour, on four dragonfly wings. Sprites guard the meadow flowers, vanish when they are seen, and their tiny arrows carry sleep.",
                Bases = new[] { "Deathsquito", "Bat" },
                Faction = FForest, Health = 15, DamageMult = 0.05f, Scale = 0.6f, SpeedMult = 1.4f,
                Tint = C(0.55f, 0.85f, 0.4f), Emission = C(0.05f, 0.12f, 0.02f), SaveDC = 10,
                Drops = new[] { "Dandelion:1:2:60", "Honey:0:1:20" } }
            .Ab(MonAb.Flicker, 5f)
            .Ab(MonAb.OnHitEffect, 0.2f, 0f, "Paralyzed")
            .Ab(MonAb.Skittish, 12f)
            .Spawn(Meadows, 5f, 900, 4, false, 2, 4, 3)
            .Day().Alt(2f, 1000).Speed(10, 40, 1));
        }

        /// <summary>
        /// Second batch, holding winged, horned and blinking fey-like beasts. Like the first batch
        /// it sets no Tier, so these entries keep the default tier FefMonsterDef starts with.
        /// </summary>
        private static void AddB2(List<FefMonsterDef> L)
        {
            // Pegasus passes Alt a second value of 140, where the other Alt calls with a positive
            // first value pass 1000. WalkSpeed is set alongside SpeedMult, so both speed fields
            // are filled. The only drop is feathers, and the only ability is Skittish with 16f.
            L.Add(new FefMonsterDef { Id = "Pegasus", Name = "Pegasus",
                Cr = "2", Kind = "Large celestial, chaotic good",
                Lore = "A white horse with great swan wings, grazing the high meadows in small herds. It takes to the sky at the first footstep - only patience and a good heart will ever bring one to the saddle.",
                Bases = new[] { "Boar", "Deer" },
                Faction = FPlains, Health = 500, DamageMult = 5f, Scale = 1.5f, SpeedMult = 1.3f,
                WalkSpeed = 1.8f, Tint = C(1.15f, 1.15f, 1.2f), Mods = "spirit:Resistant", Drops = new[] { "Feathers:2:4:100" } }
            .Ab(MonAb.Skittish, 16f)
            .Spawn(Mountain | Plains, 1.5f, 1200, 3, false, 2, 3, 2)
            .Day().Alt(5f, 140).Speed(60, 90, 1));

            // The Unicorn sets no Drops array, so it keeps the type's default for that field;
            // GryphonSteed, by contrast, passes an explicit empty array. HealingTouch takes two
            // numbers, 40f and 12f, and the Deva later uses the same shape with 60f and 12f.
            // Passive is called with no extra arguments.
            L.Add(new FefMonsterDef { Id = "Unicorn", Name = "Unicorn",
                Cr = "5", Kind = "Large celestial, lawful good",
                Lore = "A slender white horse with a spiral ivory horn that glows softly in the forest dusk. It heals the wounded beasts of its glade and vanishes from danger. Those who kill one carry the stain for the rest of their days.",
                Bases = new[] { "Boar", "Deer" },
                Faction = FForest, Health = 700, DamageMult = 3, Scale = 1.8f, SpeedMult = 1.25f,
                WalkSpeed = 1.8f, Tint = C(1.2f, 1.2f, 1.25f), Emission = C(0.08f, 0.08f, 0.12f),
                Mods = "poison:Immune,spirit:Resistant", SaveDC = 13 }
            .Ab(MonAb.Passive)
            .Ab(MonAb.Rider, 6f, 0f, "spirit")
            .Ab(MonAb.Blink)
            .Ab(MonAb.HealingTouch, 40f, 12f)
            .Ab(MonAb.MagicResistance)
            .Spawn(Forest, 0.5f, 2400, 1, false, 1, 1, 2)
            .Alt(5f, 1000).Speed(50, 0, 2));

            // Passive receives the extra string "evil" here, as it does for Couatl and Deva; the
            // Unicorn, Dryad and others call it bare. InBiome adds a Plains setting even though
            // Plains is already part of the Spawn biome mask.
            L.Add(new FefMonsterDef { Id = "BlinkDog", Name = "Blink Dog",
                Cr = "1/4", Kind = "Medium fey, lawful good",
                Lore = "A lean, tawny hound with tall ears and clever eyes that hunts in packs and steps from one place to another in a blue shimmer. It hates evil and the beasts that serve it, and leaves honest travellers be.",
                Bases = new[] { "Wolf" },
                Faction = FForest, Health = 70, DamageMult = 0.3f, Scale = 0.85f, SpeedMult = 1.2f,
                Tint = C(0.85f, 0.7f, 0.45f), Emission = C(0.02f, 0.04f, 0.1f),
                Drops = new[] { "LeatherScraps:1:2:80" } }
            .Ab(MonAb.PackTactics)
            .Ab(MonAb.Blink)
            .Ab(MonAb.Passive, 0f, 0f, "evil")
            .Spawn(Meadows | Plains, 4f, 1000, 5, false, 3, 5, 2)
            .InBiome(Plains, 260f, 6f)
            .Speed(40, 0, 1));
        }

        /// <summary>
        /// Third batch. It mixes a chest-shaped ambusher with fey and hag entries and again sets no
        /// Tier values.
        /// </summary>
        private static void AddB3(List<FefMonsterDef> L)
        {
            // The Mimic has no Spawn call at all, only six InBiome calls. Both numbers rise
            // together from biome to biome: 220 with 2f in Forest, 330 with 3.5f in Swamp, 480
            // with 5f, 650 with 7f, 850 with 9f, and 1100 with 12f in AshLands. Any spawning it
            // gets comes through those six calls. Changing one step out of order would break that
            // steady climb.
            L.Add(new FefMonsterDef { Id = "Mimic", Name = "Mimic",
                Cr = "2", Kind = "Medium monstrosity (shapechanger), neutral",
                Lore = "A hungry thing that takes the shape of a treasure chest in the deep places and waits. When a hand touches the lid, the wood splits into teeth and a sticky tongue holds the thief fast.",
                Bases = new[] { "Blob", "Skeleton" },
                Faction = FUndead, Health = 150, DamageMult = 0.6f, Scale = 1f, SpeedMult = 0.6f,
                Mods = "poison:Immune", SaveDC = 13, Drops = new[] { "Coins:10:50:100", "Amber:1:2:60" } }
            .Ab(MonAb.OnHitEffect, 0.6f, 0f, "Webbed")
            .Ab(MonAb.Rider, 3f, 0f, "poison")
            .Ab(MonAb.FirstStrike, 2f)
            .InBiome(Forest, 220f, 2f)
            .InBiome(Swamp, 330f, 3.5f)
            .InBiome(Mountain, 480f, 5f)
            .InBiome(Plains, 650f, 7f)
            .InBiome(Mist, 850f, 9f)
            .InBiome(Ash, 1100f, 12f)
            .Speed(15, 0, 1));

            // The Dryad uses the WoodElf_f race body while its Bases list creature names, so
            // RaceBody and Bases are filled separately. Its Mods string pairs fire:Weak with
            // blunt:Resistant, two opposite entries in one comma-separated list of damage:level
            // pairs.
            L.Add(new FefMonsterDef { Id = "Dryad", Name = "Dryad", RaceBody = "WoodElf_f",
                Cr = "1", Kind = "Medium fey, neutral",
                Lore = "A woman of bark and leaves who lives bound to an old tree of the forest. She charms those who come too close and steps into one trunk to come out of another. Leave her tree alone and she leaves you alone.",
                Bases = new[] { "Goblin", "Greyling" },
                Faction = FForest, Health = 160, DamageMult = 0.3f, Scale = 0.95f, SpeedMult = 1f,
                Tint = C(0.55f, 0.75f, 0.45f), Emission = C(0.02f, 0.05f, 0.01f), Mods = "fire:Weak,blunt:Resistant", SaveDC = 14 }
            .Ab(MonAb.Passive)
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Charmed")
            .Ab(MonAb.TreeStride, 20f)
            .Ab(MonAb.MagicResistance)
            .Spawn(Forest, 2f, 1200, 1, false, 1, 1, 2)
            .Day().Speed(30, 0, 1));

            // FrightfulPresence is given "Charmed" rather than "Frightened", so the effect name it
            // carries is chosen per entry. The Satyr also passes "Charmed" through OnHitEffect.
            // Both charm sources sit on the same creature.
            L.Add(new FefMonsterDef { Id = "Satyr", Name = "Satyr", RaceBody = "Satyr_m",
                Cr = "1/2", Kind = "Medium fey, chaotic neutral",
                Lore = "A goat-legged reveller with curling horns and a reed pipe, found dancing round a fire at the forest edge. He means no harm until you spoil the party - then his tune leaves you smiling at the one who's hitting you.",
                Bases = new[] { "Goblin", "Greyling" },
                Faction = FForest, Health = 90, DamageMult = 0.15f, Scale = 0.9f, SpeedMult = 1.2f,
                Tint = C(0.75f, 0.55f, 0.4f), SaveDC = 13 }
            .Ab(MonAb.Passive)
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Charmed")
            .Ab(MonAb.FrightfulPresence, 0f, 0f, "Charmed")
            .Ab(MonAb.MagicResistance)
            .Spawn(Meadows | Forest, 3f, 1000, 3, false, 1, 3, 2)
            .InBiome(Forest, 160f, 2f)
            .Speed(40, 0, 1));

            // Alt(-1f, 4f) sets a low band that starts below zero. Chuul and Sahuagin use the
            // similar pair -1.5f and 2.5f. DeathGlare takes a single number, 45f.
            L.Add(new FefMonsterDef { Id = "SeaHag", Name = "Sea Hag", RaceBody = "SeaHag_m",
                Cr = "2", Kind = "Medium fey, chaotic evil",
                Lore = "A gaunt crone with seaweed hair and barnacled skin who haunts the swamp shores at night. One look at her true face freezes the heart, and her glare can stop it for good.",
                Bases = new[] { "Draugr", "Skeleton" },
                Faction = FUndead, Health = 200, DamageMult = 0.8f, Scale = 0.9f, SpeedMult = 1f,
                Tint = C(0.55f, 0.7f, 0.6f), Mods = "frost:Resistant", SaveDC = 11 }
            .Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
            .Ab(MonAb.DeathGlare, 45f)
            .Spawn(Swamp, 3f, 1200, 1, true, 1, 1, 2)
            .Alt(-1f, 4f).Speed(30, 0, 1));

            // The Night Hag's Spawn uses 0.8f and 2400. Those are among the lowest first values
            // and highest second values in this batch, matched only by the Unicorn's 0.5f and
            // 2400.
            L.Add(new FefMonsterDef { Id = "NightHag", Name = "Night Hag", RaceBody = "NightHag_m",
                Cr = "5", Kind = "Medium fiend, neutral evil",
                Lore = "A tall blue-black hag with a white mane and burning eyes who walks the marsh on the darkest nights. She slips half out of the world to dodge a blade, and sits on the chests of sleepers to feed on their dreams.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FUndead, Health = 650, DamageMult = 1.3f, Scale = 1.05f, SpeedMult = 1f,
                Tint = C(0.35f, 0.4f, 0.65f), Emission = C(0.08f, 0f, 0f), Mods = "fire:Resistant,frost:Resistant", SaveDC = 14 }
            .Ab(MonAb.Flicker, 4f)
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Ab(MonAb.NightmareHaunting, 30f)
            .Spawn(Swamp, 0.8f, 2400, 1, true, 1, 1, 2)
            .Speed(30, 0, 1));
        }

        /// <summary>
        /// Fourth batch and the first to call Tier, with values from 1 to 5 here. From this batch
        /// onward every entry ends its chain with Tier and then Speed, and Tier values run up to 7
        /// in later batches.
        /// </summary>
        private static void AddB4(List<FefMonsterDef> L)
        {
            // The Giant Crab sets no SpeedMult, only WalkSpeed 0.43f and RunSpeed 1.35f. Alt(0f,
            // 4f) is followed by an Also call whose closing pair is also 0f and 4f, so the extra
            // Forest setting repeats the same band as the Meadows one. If you change the band,
            // change both pairs.
            L.Add(new FefMonsterDef { Id = "GiantCrab", Name = "Giant Crab",
                Cr = "1/8", Kind = "Medium beast, unaligned",
                Lore = "A sand-coloured crab as wide as a table, with barnacles on its shell and one claw bigger than the other. It scuttles sideways out of the surf at anything that walks the beach and does not let go.",
                Bases = new[] { "Boar", "Neck" },
                Faction = FForest, Health = 40, DamageMult = 0.5f, Scale = 1f,
                WalkSpeed = 0.43f, RunSpeed = 1.35f,
                Tint = C(0.85f, 0.7f, 0.5f), Mods = "slash:Resistant,pierce:Resistant", SaveDC = 11 }
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Webbed")
            .Spawn(Meadows, 6f, 900, 4, false, 2, 4, 2)
            .Alt(0f, 4f).Also(Forest, 4f, 1000, 3, false, false, 2, 3, 2, 0f, 4f)
            .Tier(1).Speed(30));

            // Merfolk sets Sea = true and spawns only in Sea, like the other four Sea = true
            // entries. Scale 0.2f is far below the usual range near 1, and Speed is called with a
            // single argument.
            L.Add(new FefMonsterDef { Id = "Merfolk", Name = "Merfolk",
                Cr = "1/8", Kind = "Medium humanoid (merfolk), neutral",
                Lore = "A weathered man or woman from the waist up and a teal, silver-scaled fish below it, with sea-green hair and a coral necklace. They keep to the shallows, watch longships go by and ask for nothing, but they hit back with a bone-tipped spear.",
                Bases = new[] { "Serpent" },
                Faction = FSea, Health = 50, DamageMult = 0.4f, Scale = 0.2f, SpeedMult = 1f,
                Tint = C(0.45f, 0.8f, 0.75f), SaveDC = 10, Sea = true }
            .Ab(MonAb.Passive)
            .Ab(MonAb.Swimmer, 1.3f)
            .Spawn(Sea, 3f, 1800, 4, false, 2, 4, 2)
            .Tier(1).Speed(10));

            // The Sahuagin uses faction FSea but leaves Sea unset and spawns on a mask of four
            // land biomes with a low Alt band. Its four InBiome pairs rise together: 90 with 0.8f
            // in Meadows, 160 with 1f in Forest, 230 with 1.2f in Swamp and 400 with 1.6f in
            // Plains. The Sea flag and the faction are therefore separate switches.
            L.Add(new FefMonsterDef { Id = "Sahuagin", Name = "Sahuagin", RaceBody = "Sahuagin_m",
                Cr = "1/2", Kind = "Medium humanoid (sahuagin), lawful evil",
                Lore = "A hunched fish-man with dark green scales, a finned crest and a mouth of shark teeth, who hunts the coasts at night with a coral-and-bone trident. They smell blood in the water and come out of it in packs.",
                Bases = new[] { "Goblin", "Draugr" },
                Faction = FSea, Health = 90, DamageMult = 0.8f, Scale = 0.95f, SpeedMult = 1.1f,
                Tint = C(0.3f, 0.45f, 0.4f), Mods = "frost:Resistant", SaveDC = 11 }
            .Ab(MonAb.PackTactics)
            .Ab(MonAb.Swimmer, 1.4f)
            .Spawn(Meadows | Swamp | Forest | Plains, 2f, 1500, 5, true, 3, 6, 2).Alt(-1.5f, 2.5f)
            .InBiome(Meadows, 90f, 0.8f).InBiome(Forest, 160f, 1f)
            .InBiome(Swamp, 230f, 1.2f).InBiome(Plains, 400f, 1.6f)
            .Tier(2).Speed(30));

            // Plesiosaurus is the first entry with RequiredKey, here "defeated_bonemass". It is a
            // plain string and nothing in this class checks or expands it. Siege takes 1.5f here,
            // while some Siege calls pass no number.
            L.Add(new FefMonsterDef { Id = "Plesiosaurus", Name = "Plesiosaurus",
                Cr = "2", Kind = "Large beast, unaligned",
                Lore = "A slate-blue marine reptile as long as a longship, with four broad flippers and a small head on a long neck that rises out of the water to look at you. It is only hunting, but it will take an oar, or a hand, as readily as a fish.",
                Bases = new[] { "Serpent" },
                Faction = FSea, Health = 450, DamageMult = 0.9f, Scale = 1f, SpeedMult = 1f,
                WalkSpeed = 1.05f, RunSpeed = 3f,
                Tint = C(0.45f, 0.55f, 0.65f), SaveDC = 13, Sea = true,
                RequiredKey = "defeated_bonemass", Drops = new[] { "Coins:10:40:80" } }
            .Ab(MonAb.Siege, 1.5f)
            .Spawn(Sea, 2.5f, 2400, 2, false, 1, 1, 2)
            .Tier(3).Speed(20));

            // Three Ab calls share one line, and Speed(0) passes a single zero. The Giant Shark's
            // RequiredKey is "defeated_dragon", which is shared with the Water Elemental and the
            // Aboleth.
            L.Add(new FefMonsterDef { Id = "GiantShark", Name = "Giant Shark",
                Cr = "5", Kind = "Huge beast, unaligned",
                Lore = "A nine-metre shark with a scarred grey back, a ragged fin, dead black eyes and old harpoon heads still rusting in its flank. It circles a boat for an hour before it makes up its mind, and then it does not miss.",
                Bases = new[] { "Serpent" },
                Faction = FSea, Health = 1100, DamageMult = 1.4f, Scale = 1f, SpeedMult = 1.4f,
                Tint = C(0.5f, 0.55f, 0.6f), SaveDC = 15, Sea = true,
                RequiredKey = "defeated_dragon", Drops = new[] { "Coins:30:90:80" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.Siege, 2f).Ab(MonAb.FirstStrike, 1.5f)
            .Spawn(Sea, 1.5f, 3000, 1, false, 1, 1, 2)
            .Tier(5).Speed(0));

            // Alpha 0.7f is set beside a Tint and an Emission colour. The Mods string lists five
            // damage entries, the most in this batch. The final Spawn integer is 1, where most
            // entries pass 2 or 3.
            L.Add(new FefMonsterDef { Id = "WaterElemental", Name = "Water Elemental", RaceBody = "WaterElemental_m",
                Cr = "5", Kind = "Large elemental, neutral",
                Lore = "A rearing wave with a vague pair of arms, translucent blue-green and crowned with foam, a drifting fish and a few pebbles turning inside it. It folds over whatever it catches and holds it under until the sea has what it came for.",
                Bases = new[] { "Blob" },
                Faction = FSea, Health = 900, DamageMult = 1f, Scale = 2f, SpeedMult = 0.9f,
                Tint = C(0.35f, 0.7f, 0.85f), Alpha = 0.7f, Emission = C(0.02f, 0.06f, 0.08f),
                Mods = "poison:Immune,slash:Resistant,pierce:Resistant,blunt:Resistant,fire:Resistant", SaveDC = 15, Sea = true,
                RequiredKey = "defeated_dragon", Drops = new[] { "Coins:20:60:80" } }
            .El("frost").Ab(MonAb.OnHitEffect, 0.3f, 0f, "Engulfed")
            .Ab(MonAb.Freeze)
            .Ab(MonAb.Swimmer, 1.6f)
            .Spawn(Sea, 0.8f, 3600, 1, false, 1, 1, 1)
            .Tier(5).Speed(30));
        }

        /// <summary>
        /// Fifth batch, set in Mountain and DeepNorth. The first two entries repeat their Mountain
        /// Spawn numbers in an Also call for North.
        /// </summary>
        private static void AddB5(List<FefMonsterDef> L)
        {
            // Spawn(Mountain, 3f, 1200, 2, false, 1, 2, 2) and Also(North, 3f, 1200, 2, false,
            // false, 1, 2, 2, -1000, 1000) share every value that has a counterpart. Also adds the
            // second boolean and the wide closing pair. Keep the two in step if the intent is the
            // same numbers in both biomes.
            L.Add(new FefMonsterDef { Id = "SaberToothedTiger", Name = "Saber-Toothed Tiger",
                Cr = "2", Kind = "Large beast, unaligned",
                Lore = "A tawny cat as heavy as a bull with a mane of dark stripes and two curved fangs as long as daggers. It waits on a ledge above the snow, and the first you know of it is the weight on your back.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 330, DamageMult = 0.95f, Scale = 1.35f, SpeedMult = 1.15f,
                WalkSpeed = 1.8f, Tint = C(0.95f, 0.75f, 0.45f), SaveDC = 14, Drops = new[] { "WolfPelt:1:2:80" } }
            .Ab(MonAb.Pounce, 11f)
            .Spawn(Mountain, 3f, 1200, 2, false, 1, 2, 2)
            .Also(North, 3f, 1200, 2, false, false, 1, 2, 2, -1000, 1000)
            .Tier(4).Speed(40, 0, 2));

            // Gaze takes all four Ab slots: 12f, 20f and the effect name "Paralyzed". The
            // Abominable Yeti repeats exactly this call. As with the Sabre-Toothed Tiger, the Also
            // numbers mirror the Spawn numbers.
            L.Add(new FefMonsterDef { Id = "Yeti", Name = "Yeti", RaceBody = "Yeti_m",
                Cr = "3", Kind = "Large monstrosity, chaotic evil",
                Lore = "A hunched, white-furred shape with long arms and a flat blue face, half seen through blown snow. It is not hungry, only angry that you came this high, and its stare is cold enough to stop your heart for a minute.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 500, DamageMult = 0.9f, Scale = 1.05f, SpeedMult = 1f,
                Tint = C(1.25f, 1.28f, 1.32f), Mods = "frost:Immune,fire:Weak", SaveDC = 13,
                Drops = new[] { "WolfPelt:1:2:80", "FreezeGland:0:1:40" } }
            .Ab(MonAb.Gaze, 12f, 20f, "Paralyzed")
            .Spawn(Mountain, 2f, 1500, 1, false, 1, 1, 2)
            .Also(North, 2f, 1500, 1, false, false, 1, 1, 2, -1000, 1000)
            .Tier(4).Speed(40, 0, 2));

            // The Mammoth is Passive and also has Charge with 12f and 3.5f; both abilities can sit
            // on one entry. Its Spawn places it only in DeepNorth, with a group count of 5 and a 3
            // to 5 range in the next integers.
            L.Add(new FefMonsterDef { Id = "Mammoth", Name = "Mammoth",
                Cr = "6", Kind = "Huge beast, unaligned",
                Lore = "A shaggy brown giant with tusks that curl back over its head, walking the ice in herds of four or five. It ignores you, until you give it cause, and then it comes like a landslide.",
                Bases = new[] { "Lox" },
                Faction = FMountain, Health = 1000, DamageMult = 1f, Scale = 1.2f, SpeedMult = 1f,
                Tint = C(0.55f, 0.4f, 0.28f), Mods = "frost:Resistant", SaveDC = 18,
                Drops = new[] { "WolfPelt:2:3:80" } }
            .Ab(MonAb.Passive)
            .Ab(MonAb.Charge, 12f, 3.5f)
            .Spawn(North, 4f, 1200, 5, false, 3, 5, 2)
            .Tier(6).Speed(40));

            // The Abominable Yeti shares the Yeti_m race body with the Yeti, so two entries can
            // point at one RaceBody. Its RequiredKey is "defeated_goblinking", as is the
            // Remorhaz's. Breath takes 55f, 12f and "frost", and El("frost") is set before it.
            L.Add(new FefMonsterDef { Id = "AbominableYeti", Name = "Abominable Yeti", RaceBody = "Yeti_m",
                Cr = "9", Kind = "Huge monstrosity, chaotic evil",
                Lore = "Twice the height of a yeti and older than the glacier it lives on, with ice in its fur and a breath that freezes a man's lungs before he can cry out. The herders of the Deep North say it was a god once, and that it has not forgiven them.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1250, DamageMult = 1.1f, Scale = 1.5f, SpeedMult = 1f,
                Tint = C(1.3f, 1.35f, 1.4f), Emission = C(0.01f, 0.03f, 0.05f),
                Mods = "frost:Immune,fire:Weak", SaveDC = 18,
                RequiredKey = "defeated_goblinking",
                Drops = new[] { "FreezeGland:1:3:80", "Coins:40:100:80" } }
            .El("frost")
            .Ab(MonAb.Gaze, 12f, 20f, "Paralyzed")
            .Ab(MonAb.Breath, 55f, 12f, "frost")
            .Ab(MonAb.FrightfulPresence)
            .Spawn(North, 1.2f, 2400, 1, false, 1, 1, 1)
            .Tier(7).Speed(40, 0, 3));

            // The Mods string uses pierce:SlightlyResistant, a milder level than Resistant. Aura
            // takes 8f, 3.5f and "fire", and Siege is called with no number. Spawn passes 0.8f and
            // 3000 with a final integer of 1.
            L.Add(new FefMonsterDef { Id = "Remorhaz", Name = "Remorhaz",
                Cr = "11", Kind = "Huge monstrosity, unaligned",
                Lore = "A white-plated worm as long as a longhouse, with a ridge of glowing red along its back that melts the snow it lies in. It rises out of a smoking hole in the ice and swallows what it catches whole.",
                Bases = new[] { "Abomination", "Troll" },
                Faction = FMountain, Health = 1600, DamageMult = 1.2f, Scale = 1f, SpeedMult = 0.95f,
                WalkSpeed = 1.05f, RunSpeed = 3f,
                Tint = C(0.95f, 0.9f, 0.85f), Emission = C(0.2f, 0.06f, 0.02f), Mods = "frost:Immune,fire:Immune,pierce:SlightlyResistant",
                SaveDC = 17, RequiredKey = "defeated_goblinking",
                Drops = new[] { "Coins:60:150:80", "Obsidian:1:3:60" } }
            .Ab(MonAb.Aura, 8f, 3.5f, "fire")
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Engulfed")
            .Ab(MonAb.Siege)
            .Spawn(North, 0.8f, 3000, 1, false, 1, 1, 1)
            .Tier(7).Speed(30));
        }

        /// <summary>
        /// Sixth batch. It holds aberration-kind entries plus Cloaker and Aboleth, and uses
        /// EffectAura more than any other block.
        /// </summary>
        private static void AddB6(List<FefMonsterDef> L)
        {
            // The Darkmantle's Also adds Mist with its own numbers: 3f and 1400 against 4f and
            // 1200 for Forest. Both booleans are set, with the first true. Speed(10, 30) passes
            // two arguments, so the third falls to the method's default or a shorter overload.
            L.Add(new FefMonsterDef { Id = "Darkmantle", Name = "Darkmantle",
                Cr = "1/2", Kind = "Small aberration, unaligned",
                Lore = "A grey, leathery bell of flesh that hangs from a cavern roof like a stalactite until something warm walks under it. It drops, wraps its tentacles round your head and the light goes out.",
                Bases = new[] { "Bat" },
                Faction = FForest, Health = 60, DamageMult = 0.6f, Scale = 1.3f, SpeedMult = 0.8f, SaveDC = 11,
                WalkSpeed = 1.6f, RunSpeed = 3.5f }
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Engulfed")
            .Ab(MonAb.EffectAura, 4f, 10f, "Weakened")
            .Spawn(Forest, 4f, 1200, 3, true, 1, 2, 2)
            .Also(Mist, 3f, 1400, 3, true, false, 1, 2, 2, -1000, 1000)
            .Tier(2).Speed(10, 30));

            // The Gibbering Mouther's Rider is the only one in the catalogue that carries "acid".
            // No Mods string here or elsewhere names an acid level. EffectAura takes 6f, 9f and
            // "Slowed".
            L.Add(new FefMonsterDef { Id = "GibberingMouther", Name = "Gibbering Mouther",
                Cr = "2", Kind = "Medium aberration, neutral",
                Lore = "A heap of pink flesh crowded with eyes and mouths, all talking at once in the voices of everyone it has eaten. The sound is enough to make a man forget which way he was running.",
                Bases = new[] { "Blob" },
                Faction = FForest, Health = 220, DamageMult = 0.8f, Scale = 1.1f, SpeedMult = 0.6f,
                Tint = C(0.85f, 0.55f, 0.6f), SaveDC = 10,
                WalkSpeed = 1.5f, RunSpeed = 3f }
            .Ab(MonAb.EffectAura, 6f, 9f, "Slowed")
            .Ab(MonAb.Rider, 4f, 0f, "acid")
            .Spawn(Swamp, 4f, 1300, 2, false, 1, 1, 2)
            .Tier(3).Speed(10));

            // The Chuul reuses the Sahuagin's Alt(-1.5f, 2.5f) band. Its Spawn ends with .Alt on
            // the same line, so the chain reads Spawn, Alt, Tier, Speed.
            L.Add(new FefMonsterDef { Id = "Chuul", Name = "Chuul", RaceBody = "Chuul_m",
                Cr = "4", Kind = "Large aberration, chaotic evil",
                Lore = "A lobster-shelled thing the size of a pony, green with algae and bristling with feelers. It lies in swamp shallows with only its eyes showing, and what it seizes goes quiet and stiff and is dragged under to be eaten later.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FForest, Health = 330, DamageMult = 0.9f, Scale = 1.1f, SpeedMult = 0.9f,
                Tint = C(0.35f, 0.55f, 0.3f), Mods = "poison:Immune,slash:Resistant", SaveDC = 13 }
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Paralyzed")
            .Ab(MonAb.Rider, 3f, 0f, "poison")
            .Spawn(Swamp, 3f, 1500, 2, false, 1, 1, 2).Alt(-1.5f, 2.5f)
            .Tier(3).Speed(30));

            // The Otyugh's Scale of 0.7f is set on a Large creature, so Kind text and Scale are
            // independent. Speed(30, 0, 3) ends with 3, a value otherwise mostly seen on the
            // larger fiends.
            L.Add(new FefMonsterDef { Id = "Otyugh", Name = "Otyugh", RaceBody = "Otyugh_m",
                Cr = "5", Kind = "Large aberration, neutral",
                Lore = "A round, filthy mouth on three legs, with two ropy tentacles and a stalked eye. It lives buried in the middens and sewers of old crypts and eats whatever is dropped there, which is why its bite rots.",
                Bases = new[] { "Abomination", "Troll" },
                Faction = FForest, Health = 520, DamageMult = 0.9f, Scale = 0.7f, SpeedMult = 0.8f,
                Tint = C(0.45f, 0.4f, 0.25f), Mods = "poison:Resistant", SaveDC = 15 }
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Weakened")
            .Ab(MonAb.Rider, 6f, 0f, "poison")
            .Spawn(Swamp, 2f, 1800, 1, false, 1, 1, 2)
            .Tier(3).Speed(30, 0, 3));

            // The Cloaker combines EffectAura with "Frightened", Flicker with 3f, and
            // SunlightSensitivity. It is one of the few spawns with the first Spawn boolean true
            // in the Mistlands.
            L.Add(new FefMonsterDef { Id = "Cloaker", Name = "Cloaker",
                Cr = "8", Kind = "Large aberration, chaotic neutral",
                Lore = "A black cloak with a hem of hooks and a pale tail, hanging motionless on the wall of an old mine. When it spreads it is a manta with teeth, and its moan pulls the courage straight out of your chest.",
                Bases = new[] { "Seeker" },
                Faction = FMist, Health = 640, DamageMult = 1f, Scale = 0.9f, SpeedMult = 1.1f, SaveDC = 13,
                WalkSpeed = 2f, RunSpeed = 4.5f }
            .Ab(MonAb.EffectAura, 8f, 12f, "Frightened")
            .Ab(MonAb.Flicker, 3f)
            .Ab(MonAb.SunlightSensitivity)
            .Spawn(Mist, 2f, 1800, 1, true, 1, 1, 2)
            .Tier(6).Speed(10, 40));

            // At 2600 the Aboleth has the highest Health among the Sea = true entries. Its Spawn
            // chance of 0.4f is the lowest of the five sea spawns. RequiredKey "defeated_dragon"
            // is shared with the Giant Shark and the Water Elemental.
            L.Add(new FefMonsterDef { Id = "Aboleth", Name = "Aboleth",
                Cr = "10", Kind = "Huge aberration, lawful evil",
                Lore = "An olive-green fish the length of a longship with three slit eyes, four tentacles and a mind older than the sea it lies in. Where it sleeps the water thickens to slime, and sailors who sail over it start to walk toward the side.",
                Bases = new[] { "Serpent" },
                Faction = FSea, Health = 2600, DamageMult = 1.2f, Scale = 1f, SpeedMult = 1f,
                Tint = C(0.35f, 0.5f, 0.3f), Mods = "poison:Resistant", SaveDC = 16,
                Sea = true, RequiredKey = "defeated_dragon", Drops = new[] { "Coins:80:200:100" } }
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Charmed")
            .Ab(MonAb.EffectAura, 8f, 10f, "Slowed")
            .Ab(MonAb.Swimmer, 1.2f)
            .Spawn(Sea, 0.4f, 3600, 1, false, 1, 1, 1)
            .Tier(6).Speed(10));

            // OnHitEffect is added twice, once with "Engulfed" and once with "Webbed". Repeated Ab
            // kinds are allowed and are listed separately. El("lightning") pairs with a lightning
            // Rider and lightning:Immune in Mods.
            L.Add(new FefMonsterDef { Id = "Behir", Name = "Behir",
                Cr = "11", Kind = "Huge aberration, neutral evil",
                Lore = "A blue-grey serpent as long as a hall, twelve legs folded along its sides and a jaw that hinges wide enough to take a horse. It lairs in the frost caves of the high peaks and breathes a bolt of lightning at anything on the ridge.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1500, DamageMult = 1.1f, Scale = 1f, SpeedMult = 1f,
                WalkSpeed = 0.62f, RunSpeed = 1.7f, Mods = "lightning:Immune", SaveDC = 16,
                Drops = new[] { "Coins:60:150:100" } }
            .El("lightning").Ab(MonAb.Rider, 12f, 0f, "lightning")
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Engulfed")
            .Ab(MonAb.OnHitEffect, 0.2f, 0f, "Webbed")
            .Spawn(Mountain, 1f, 2400, 1, false, 1, 1, 2)
            .Tier(5).Speed(50));
        }

        /// <summary>
        /// Seventh batch, run last by Build's loop, so its entries end All unless Remodel or other
        /// added code appends more. The last three entries have no Spawn call.
        /// </summary>
        private static void AddB7(List<FefMonsterDef> L)
        {
            // The Succubus and the Incubus below share every number, Mods string and ability
            // chain. They differ only in Id, Name, RaceBody, Kind text, lore, Tint, Emission and
            // Scale (1f against 1.05f). Edit both if their stats should stay matched.
            L.Add(new FefMonsterDef { Id = "Succubus", Name = "Succubus", RaceBody = "Tiefling_f",
                Cr = "4", Kind = "Medium fiend (shapechanger), neutral evil",
                Lore = "A beautiful stranger who sits down at your fire at night and knows your name. The kiss is warm, and you wake weaker with the stranger gone.",
                Bases = new[] { "Greyling", "Goblin" },
                Faction = FDemon, Health = 300, DamageMult = 0.8f, Scale = 1f, SpeedMult = 1.1f,
                Tint = C(1f, 0.55f, 0.65f), Emission = C(0.1f, 0.02f, 0.05f), Mods = "fire:Resistant,frost:Resistant,poison:Resistant", SaveDC = 15 }
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Charmed")
            .Ab(MonAb.BloodDrain, 0.5f)
            .Ab(MonAb.Flicker, 4f)
            .Ab(MonAb.Lycanthrope)
            .Spawn(Plains, 1.5f, 1800, 1, true, 1, 1, 2)
            .Tier(4).Speed(30, 60, 1));

            // Twin of the Succubus entry. Its Ab chain and Spawn arguments must be copied by hand
            // when the other changes, because nothing ties the two definitions together.
            L.Add(new FefMonsterDef { Id = "Incubus", Name = "Incubus", RaceBody = "Tiefling_m",
                Cr = "4", Kind = "Medium fiend (shapechanger), neutral evil",
                Lore = "A handsome traveller with a ready laugh who asks only to share the road. The ones who agree are found in the morning with their eyes open and their strength gone.",
                Bases = new[] { "Greyling", "Goblin" },
                Faction = FDemon, Health = 300, DamageMult = 0.8f, Scale = 1.05f, SpeedMult = 1.1f,
                Tint = C(0.8f, 0.5f, 0.9f), Emission = C(0.06f, 0.02f, 0.1f), Mods = "fire:Resistant,frost:Resistant,poison:Resistant", SaveDC = 15 }
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Charmed")
            .Ab(MonAb.BloodDrain, 0.5f)
            .Ab(MonAb.Flicker, 4f)
            .Ab(MonAb.Lycanthrope)
            .Spawn(Plains, 1.5f, 1800, 1, true, 1, 1, 2)
            .Tier(4).Speed(30, 60, 1));

            // DamageReflect takes 0.15f. El("fire") comes first, then a fire Rider and a fire
            // Breath of 25f and 14f. Mods lists fire:Immune, so the creature's own element and its
            // resistance agree.
            L.Add(new FefMonsterDef { Id = "BarbedDevil", Name = "Barbed Devil", RaceBody = "BarbedDevil_m",
                Cr = "5", Kind = "Medium fiend (devil), lawful evil",
                Lore = "A red devil bristling with hooked spines from crown to heel. Embrace one and the hide opens you from the inside; strike it and the spines answer.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 520, DamageMult = 1f, Scale = 1.2f, SpeedMult = 1f,
                Tint = C(0.85f, 0.2f, 0.18f), Emission = C(0.1f, 0.01f, 0f), Mods = "fire:Immune,poison:Immune,frost:Resistant", SaveDC = 15 }
            .El("fire").Ab(MonAb.DamageReflect, 0.15f)
            .Ab(MonAb.Rider, 15f, 0f, "fire")
            .Ab(MonAb.Breath, 25f, 14f, "fire")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Spawn(Ash, 4f, 1200, 2, false, 1, 1, 2)
            .Tier(7).Speed(30, 0, 2));

            // Passive with "evil" follows the same shape as the Blink Dog and the Deva. The Couatl
            // is the only Day entry in this batch, with Alt(8f, 1000), the highest first Alt value
            // in the catalogue. It sets WalkSpeed and RunSpeed even though its base is Hatchling.
            L.Add(new FefMonsterDef { Id = "Couatl", Name = "Couatl",
                Cr = "4", Kind = "Medium celestial, lawful good",
                Lore = "A feathered serpent as long as a longship, in all the colours of a morning. It glides over the Plains and watches who walks beneath, and it lets the honest go by.",
                Bases = new[] { "Hatchling" },
                Faction = FPlains, Health = 400, DamageMult = 0.8f, Scale = 1.2f, SpeedMult = 1.1f,
                Emission = C(0.03f, 0.08f, 0.06f), Mods = "spirit:Resistant,fire:Resistant", SaveDC = 13,
                WalkSpeed = 1.05f, RunSpeed = 3f }
            .Ab(MonAb.Passive, 0f, 0f, "evil")
            .Ab(MonAb.Rider, 8f, 0f, "poison")
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Paralyzed")
            .Ab(MonAb.MagicResistance)
            .Spawn(Plains, 0.4f, 2400, 1, false, 1, 1, 2)
            .Day().Alt(8f, 1000).Tier(4).Speed(30, 90, 1));

            // The Vrock's faction is FMist while its Kind calls it a demon, and its Bases begin
            // with Volture. EffectAura gives "Weakened" and OnHitEffect gives "Paralyzed". The
            // poison Rider matches poison:Immune in Mods.
            L.Add(new FefMonsterDef { Id = "Vrock", Name = "Vrock", RaceBody = "Vrock_m",
                Cr = "6", Kind = "Large fiend (demon), chaotic evil",
                Lore = "A vulture-headed demon with long grey arms and a ragged body. It shakes grey spores from its feathers and screams until the world goes quiet and white.",
                Bases = new[] { "Volture", "Hatchling" },
                Faction = FMist, Health = 650, DamageMult = 1.1f, Scale = 1.1f, SpeedMult = 1.1f,
                Tint = C(0.45f, 0.4f, 0.4f), Mods = "fire:Resistant,frost:Resistant,poison:Immune", SaveDC = 14 }
            .Ab(MonAb.EffectAura, 5f, 10f, "Weakened")
            .Ab(MonAb.OnHitEffect, 0.2f, 0f, "Paralyzed")
            .Ab(MonAb.Rider, 8f, 0f, "poison")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Spawn(Mist, 1.5f, 1800, 1, false, 1, 1, 2)
            .Tier(6).Speed(40, 60, 2));

            // The Hezrou carries both an Aura, 2f and 6f of poison, and an EffectAura, 6f and 6f
            // of "Weakened", which shows the two aura kinds can stack on one entry.
            L.Add(new FefMonsterDef { Id = "Hezrou", Name = "Hezrou", RaceBody = "Hezrou_m",
                Cr = "8", Kind = "Large fiend (demon), chaotic evil",
                Lore = "A bloated toad-demon with a smile like a split melon. Its reek rolls out a long way ahead of it, and men who breathe it lie down and do not get up to fight.",
                Bases = new[] { "Troll" },
                Faction = FDemon, Health = 900, DamageMult = 1.3f, Scale = 1.1f, SpeedMult = 0.9f,
                Tint = C(0.35f, 0.5f, 0.3f), Mods = "fire:Resistant,frost:Resistant,poison:Immune", SaveDC = 14 }
            .Ab(MonAb.Aura, 2f, 6f, "poison")
            .Ab(MonAb.EffectAura, 6f, 6f, "Weakened")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Spawn(Ash, 3f, 1400, 2, false, 1, 1, 2)
            .Tier(7).Speed(30, 0, 3));

            // Speed(40, 40, 3) is one of the few Speed calls whose first two values are equal and
            // non-zero. The Bone Devil's Rider of 25f poison is matched by the Balor's lightning
            // Rider and the Wyvern's poison Rider.
            L.Add(new FefMonsterDef { Id = "BoneDevil", Name = "Bone Devil", RaceBody = "BoneDevil_m",
                Cr = "9", Kind = "Large fiend (devil), lawful evil",
                Lore = "A tall, gaunt devil of grey skin stretched over bone, with a scorpion tail. A sting from it carries a poison and a cold fear that does not leave the dreamers.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FDemon, Health = 1100, DamageMult = 1.3f, Scale = 1.1f, SpeedMult = 1f,
                Tint = C(0.8f, 0.8f, 0.7f), Emission = C(0.04f, 0.01f, 0f),
                Mods = "fire:Immune,poison:Immune,frost:Resistant", SaveDC = 14 }
            .Ab(MonAb.OnHitEffect, 0.4f, 0f, "Frightened")
            .Ab(MonAb.Rider, 25f, 0f, "poison")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Spawn(Ash, 2f, 1600, 1, false, 1, 1, 2)
            .Tier(7).Speed(40, 40, 3));

            // The Deva has no Spawn, InBiome or Also call, so nothing in this class places it in
            // any biome; it still gets Tier(7) and Speed. It is also one of the entries with no
            // Drops array.
            L.Add(new FefMonsterDef { Id = "Deva", Name = "Deva", RaceBody = "Aesborn_m",
                Cr = "10", Kind = "Medium celestial, lawful good",
                Lore = "A winged messenger with a face you almost remember and a mace that never dims. It does not wander; it is sent, and it speaks in the voice of the one who sent it.",
                Bases = new[] { "Hatchling" },
                Faction = FPlains, Health = 1600, DamageMult = 1.5f, Scale = 1.2f, SpeedMult = 1.1f,
                Tint = C(1.1f, 1.1f, 0.95f), Emission = C(0.1f, 0.1f, 0.05f),
                Mods = "spirit:Resistant,fire:Resistant,frost:Resistant", SaveDC = 16 }
            .Ab(MonAb.Passive, 0f, 0f, "evil")
            .Ab(MonAb.Rider, 20f, 0f, "spirit")
            .Ab(MonAb.HealingTouch, 60f, 12f)
            .Ab(MonAb.MagicResistance)
            .Tier(7).Speed(30, 90, 2));

            // The Balor has two Riders, 40f fire and 25f lightning, and DeathBurst with 150f and
            // 7f, the largest DeathBurst numbers here. It sets neither Tint nor Emission. Health
            // 8000 is second only to the Pit Fiend.
            L.Add(new FefMonsterDef { Id = "Balor", Name = "Balor", RaceBody = "Balor_m",
                Cr = "19", Kind = "Huge fiend (demon), chaotic evil",
                Lore = "A towering winged horror wrapped in flame, a lightning sword in one hand and a lash of fire in the other. When it dies the body is a bomb, and the dead do not like to be near it either.",
                Bases = new[] { "Troll" },
                Faction = FDemon, Health = 8000, DamageMult = 2f, Scale = 2.7f, SpeedMult = 1f,
                Mods = "fire:Immune,poison:Immune,frost:Resistant,lightning:Resistant", SaveDC = 20 }
            .El("fire").Ab(MonAb.Aura, 10f, 8f, "fire")
            .Ab(MonAb.Rider, 40f, 0f, "fire")
            .Ab(MonAb.Rider, 25f, 0f, "lightning")
            .Ab(MonAb.DeathBurst, 150f, 7f, "fire")
            .Ab(MonAb.FrightfulPresence)
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Tier(7).Speed(40, 80, 2));

            // The Pit Fiend holds the catalogue's highest Health (9000) and SaveDC (21). Like the
            // Balor it lists two Riders and has no Spawn call. It is the last entry any AddB batch
            // adds.
            L.Add(new FefMonsterDef { Id = "PitFiend", Name = "Pit Fiend", RaceBody = "PitFiend_m",
                Cr = "20", Kind = "Large fiend (devil), lawful evil",
                Lore = "A red-scaled devil as tall as a hill giant, bat-winged and crowned with horns, from the court of the Nine Hells. Its bite is the worst poison there is, and its voice is an order.",
                Bases = new[] { "Troll" },
                Faction = FDemon, Health = 9000, DamageMult = 2f, Scale = 2.5f, SpeedMult = 1f,
                Tint = C(0.75f, 0.15f, 0.1f), Emission = C(0.15f, 0.03f, 0f),
                Mods = "fire:Immune,poison:Immune,frost:Resistant", SaveDC = 21 }
            .El("fire").Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
            .Ab(MonAb.Rider, 45f, 0f, "fire")
            .Ab(MonAb.Rider, 30f, 0f, "poison")
            .Ab(MonAb.Breath, 80f, 16f, "fire")
            .Ab(MonAb.Lycanthrope)
            .Ab(MonAb.MagicResistance)
            .Tier(7).Speed(30, 60, 4));
        }

        /// <summary>
        /// Wraps the three-channel UnityEngine.Color constructor, which sets alpha to 1. Channels
        /// above 1, such as 1.3f in several tints, are kept as given because Color does not clamp.
        /// Entries that need a chosen alpha call new Color with four values for Recolor instead of
        /// using C.
        /// </summary>
        private static Color C(float r, float g, float b) { return new Color(r, g, b); }

        /// <summary>
        /// Lists the batch methods in the order Build runs them. The array order fixes where each
        /// batch's entries land in All. Moving AddB7 before AddB1, for example, would move the
        /// fiends ahead of the Pseudodragon, though no Id would change.
        /// </summary>
        private static Action<List<FefMonsterDef>>[] Batches()
        {
            // A new array is made on every call. Build calls it once, so only one is ever built
            // during type initialisation.
            return new Action<List<FefMonsterDef>>[] { AddB1, AddB2, AddB3, AddB4, AddB5, AddB6, AddB7 };
        }

        /// <summary>
        /// Runs once, from All's initialiser. It adds the inline entries, then the list goes to
        /// FefEpicBosses.Add, then each batch runs, then Remodel. Remodel must run last because it
        /// looks entries up by Id, and the lookup only sees what is already in the list.
        /// </summary>
        private static List<FefMonsterDef> Build()
        {
            // The single list every helper appends to. It is the same object that becomes All, so
            // nothing is copied between stages.
            var L = new List<FefMonsterDef>();

            // The Kobold is the first entry added, so it is index 0 of All. Each Drops string is
            // an item name followed by three colon-separated numbers. In every drop string in this
            // class the first number is no greater than the second, for example 2 and 8 in
            // Coins:2:8:80.
            L.Add(new FefMonsterDef { Id = "Kobold", Name = "Kobold", RaceBody = "Kobold_m",
                Cr = "1/8", Kind = "Small humanoid (dragon-kin), lawful evil",
                Lore = "Small, scaly trap-makers that swarm anyone who wanders too near their warrens. Weak alone, dangerous in packs, and they hate the sun.",
                Bases = new[] { "Goblin", "Greyling" },
                Faction = FForest, Health = 25, DamageMult = 0.12f, Scale = 0.55f,
                Tint = C(0.85f, 0.45f, 0.3f), Drops = new[] { "Coins:2:8:80", "LeatherScraps:1:2:60", "Flint:1:2:40" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.SunlightSensitivity)
            .Spawn(Meadows, 12f, 600, 3, true, 2, 4, 2));

            // Drops can mix plain item names with names that start with FEF_SRD_. Both use the
            // same four-field layout. Every Rider call in the catalogue takes a number, then 0f,
            // then a damage-type string, as with 2f and "poison" here.
            L.Add(new FefMonsterDef { Id = "GiantRat", Name = "Giant Rat",
                Cr = "1/8", Kind = "Small beast, unaligned",
                Lore = "A rat the size of a dog. It hunts in packs and its bite can fester.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 20, DamageMult = 0.7f, Scale = 0.55f, SpeedMult = 1.2f,
                Tint = C(0.35f, 0.33f, 0.32f), Drops = new[] { "LeatherScraps:1:1:70", "RawMeat:0:1:40", "FEF_SRD_RatWhisker:1:2:60" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.Rider, 2f, 0f, "poison")
            .Spawn(Meadows, 10f, 600, 3, true, 2, 3, 2));

            // The snake sets SpeedMult together with WalkSpeed 1.38f and RunSpeed 4.31f, so all
            // three speed fields can be filled at once. El("poison") is placed before Ab, the same
            // order the other poison-element entries use.
            L.Add(new FefMonsterDef { Id = "GiantPoisonousSnake", Name = "Giant Poisonous Snake",
                Cr = "1/4", Kind = "Medium beast, unaligned",
                Lore = "A snake as long as a man is tall. It strikes from the grass and its venom burns in the blood.",
                Bases = new[] { "Neck", "Boar" },
                Faction = FForest, Health = 22, DamageMult = 0.6f, Scale = 1f, SpeedMult = 1.1f,
                WalkSpeed = 1.38f, RunSpeed = 4.31f, Drops = new[] { "LeatherScraps:1:2:70", "RawMeat:0:1:40", "FEF_SRD_VenomGland:1:1:60" } }
            .El("poison").Ab(MonAb.Rider, 4f, 0f, "poison")
            .Spawn(Meadows, 8f, 700, 2, false, 1, 1, 2));

            // The Twig Blight's chain is only a Spawn call, with no Ab. It keeps the default
            // ability list. Its Mods string starts with fire:VeryWeak, the strongest weakness
            // level used here.
            L.Add(new FefMonsterDef { Id = "TwigBlight", Name = "Twig Blight", RaceBody = "TwigBlight_m",
                Cr = "1/8", Kind = "Small plant, neutral evil",
                Lore = "A clump of dead sticks that walks. It stands perfectly still among brush, then lashes out. Burns easily.",
                Bases = new[] { "Greyling" },
                Faction = FForest, Health = 20, DamageMult = 1f, Scale = 0.8f,
                Tint = C(0.45f, 0.35f, 0.25f), Mods = "fire:VeryWeak,pierce:Resistant",
                Drops = new[] { "Wood:1:3:100", "Resin:1:2:50" } }
            .Spawn(Meadows, 12f, 600, 3, true, 1, 3, 2));

            // Scale 1.2f sits on a Tiny beast, so the Kind text does not drive Scale. BloodDrain
            // takes 1f here, twice the 0.5f several undead use. The Stirge's Spawn sets the first
            // boolean true.
            L.Add(new FefMonsterDef { Id = "Stirge", Name = "Stirge",
                Cr = "1/8", Kind = "Tiny beast, unaligned",
                Lore = "A bat-winged bloodsucker with a needle nose. It latches on and drinks until it is full.",
                Bases = new[] { "Bat", "Deathsquito" },
                Faction = FForest, Health = 12, DamageMult = 0.6f, Scale = 1.2f,
                WalkSpeed = 2f, RunSpeed = 5f,
                Drops = new[] { "Bloodbag:0:1:30", "FEF_SRD_StirgeProboscis:1:1:50" } }
            .Ab(MonAb.BloodDrain, 1f).Ab(MonAb.Rider, 2f, 0f, "poison")
            .Spawn(Meadows, 8f, 700, 2, true, 1, 3, 2));

            // The Goblin's Id and one of its base names are both the string "Goblin". Find
            // compares only Id, so the base names never affect a lookup. Many other entries list
            // "Goblin" in their Bases.
            L.Add(new FefMonsterDef { Id = "Goblin", Name = "Goblin", RaceBody = "Goblin_m",
                Cr = "1/4", Kind = "Small humanoid (goblinoid), neutral evil",
                Lore = "Quick, cruel little raiders who strike and slip away before you can answer.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 45, DamageMult = 0.22f, Scale = 0.75f, SpeedMult = 1.15f,
                Tint = C(0.55f, 0.85f, 0.45f), Drops = new[] { "Coins:4:12:60", "LeatherScraps:1:2:50", "CopperOre:0:1:20" } }
            .Ab(MonAb.PackTactics)
            .Spawn(Forest, 10f, 600, 3, false, 2, 4, 3));

            // The Mods level SlightlyResistant on slash is milder than Resistant. The Hobgoblin
            // also drops "Bronze", an item with a 0 to 1 range.
            L.Add(new FefMonsterDef { Id = "Hobgoblin", Name = "Hobgoblin", RaceBody = "Hobgoblin_m",
                Cr = "1/2", Kind = "Medium humanoid (goblinoid), lawful evil",
                Lore = "Disciplined soldiers of the goblin tribes. They fight in formation and punish anyone who stands next to their allies.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 80, DamageMult = 0.3f, Scale = 0.95f,
                Tint = C(0.95f, 0.5f, 0.3f), Mods = "slash:SlightlyResistant", Drops = new[] { "Coins:6:18:60", "Bronze:0:1:15", "TinOre:0:2:30" } }
            .Ab(MonAb.PackTactics)
            .Spawn(Forest, 8f, 700, 3, false, 2, 3, 3));

            // The Bugbear's DamageMult is 0.2f, lower than the Hobgoblin's 0.3f despite more
            // Health (130). Damage and health are tuned separately per entry. FirstStrike takes
            // 2f.
            L.Add(new FefMonsterDef { Id = "Bugbear", Name = "Bugbear", RaceBody = "Bugbear_m",
                Cr = "1", Kind = "Medium humanoid (goblinoid), chaotic evil",
                Lore = "Hairy, hulking ambushers. The first blow from the shadows is the one that hurts.",
                Bases = new[] { "GoblinBrute", "Goblin" },
                Faction = FForest, Health = 130, DamageMult = 0.2f, Scale = 0.8f,
                Tint = C(0.6f, 0.45f, 0.3f), Drops = new[] { "Coins:10:30:90", "DeerHide:1:3:70" } }
            .Ab(MonAb.FirstStrike, 2f)
            .Spawn(Forest, 6f, 800, 1, true, 1, 1, 3));

            // Two Ab calls share one line: PackTactics and FirstStrike with 1.5f. The Gnoll spawns
            // in Forest with a group size of 4 and a 2 to 4 range in the following integers.
            L.Add(new FefMonsterDef { Id = "Gnoll", Name = "Gnoll", RaceBody = "Gnoll_m",
                Cr = "1/2", Kind = "Medium humanoid (gnoll), chaotic evil",
                Lore = "Hyena-headed marauders that live only to hunt. Where one gnoll is seen, the pack is close.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 70, DamageMult = 0.3f, Scale = 1f, SpeedMult = 1.1f,
                Tint = C(0.95f, 0.8f, 0.45f), Drops = new[] { "Coins:5:20:80", "LeatherScraps:1:3:70", "BoneFragments:1:2:50" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.FirstStrike, 1.5f)
            .Spawn(Forest, 8f, 700, 4, false, 2, 4, 3));

            // Four Drops strings, including FEF_SRD_OrcTusk. FirstStrike takes 1.6f, slightly
            // above the Gnoll's 1.5f.
            L.Add(new FefMonsterDef { Id = "Orc", Name = "Orc", RaceBody = "Orc_m",
                Cr = "1/2", Kind = "Medium humanoid (orc), chaotic evil",
                Lore = "Savage raiders who charge headlong into battle.",
                Bases = new[] { "GoblinBrute", "Goblin" },
                Faction = FForest, Health = 90, DamageMult = 0.18f, Scale = 0.8f, SpeedMult = 1.15f,
                Tint = C(0.55f, 0.65f, 0.5f), Drops = new[] { "Coins:8:25:90", "CopperOre:0:2:30", "DeerHide:0:2:40", "FEF_SRD_OrcTusk:1:2:50" } }
            .Ab(MonAb.FirstStrike, 1.6f)
            .Spawn(Forest, 6f, 800, 2, false, 1, 3, 3));

            // The Dire Wolf's Spawn passes nine arguments, ending in true. Only a handful of
            // entries in the inline block use that ninth value, among them Winter Wolf, Werewolf,
            // Worg, Bulette and Hell Hound. OnHitEffect uses "Knocked" at 0.15f.
            L.Add(new FefMonsterDef { Id = "DireWolf", Name = "Dire Wolf",
                Cr = "1", Kind = "Large beast, unaligned",
                Lore = "A huge forest wolf. It hunts in packs and drags its prey to the ground.",
                Bases = new[] { "Wolf" },
                Faction = FForest, Health = 90, DamageMult = 0.8f, Scale = 1.2f,
                Tint = C(0.6f, 0.48f, 0.38f), Drops = new[] { "WolfPelt:1:1:60", "WolfFang:0:1:30", "RawMeat:1:2:80" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.OnHitEffect, 0.15f, 0f, "Knocked")
            .Spawn(Forest, 6f, 800, 3, true, 2, 3, 3, true));

            // The Giant Boar's Spawn passes only four arguments, so the remaining parameters take
            // the method's defaults or a shorter overload. UndeadFortitude is placed on a beast,
            // showing abilities are chosen freely per entry.
            L.Add(new FefMonsterDef { Id = "GiantBoar", Name = "Giant Boar",
                Cr = "2", Kind = "Large beast, unaligned",
                Lore = "A boar as big as a cart horse that keeps charging long after it should be dead.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 160, DamageMult = 2.2f, Scale = 1.8f,
                Tint = C(0.55f, 0.45f, 0.4f), Drops = new[] { "LeatherScraps:2:4:100", "RawMeat:2:4:100" } }
            .Ab(MonAb.FirstStrike, 1.5f)
            .Ab(MonAb.UndeadFortitude)
            .Spawn(Forest, 5f, 900, 1));

            // The Wereboar stacks Lycanthrope, Regeneration with 2f, and FirstStrike with 1.5f. It
            // sets an Emission of C(0.25f, 0f, 0f) next to its Tint.
            L.Add(new FefMonsterDef { Id = "Wereboar", Name = "Wereboar", RaceBody = "Wereboar_m",
                Cr = "4", Kind = "Medium humanoid (shapechanger), neutral evil",
                Lore = "A cursed brute that turns into a tusked beast by night. Only silver or magic truly wounds it.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 220, DamageMult = 2.5f, Scale = 1.6f,
                Tint = C(0.4f, 0.3f, 0.3f), Emission = C(0.25f, 0f, 0f),
                Drops = new[] { "Coins:15:40:100", "LeatherScraps:2:4:100", "Ruby:0:1:20" } }
            .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 2f).Ab(MonAb.FirstStrike, 1.5f)
            .Spawn(Forest, 3f, 1200, 1, true, 1, 1, 3));

            // The Owlbear sets no Tint, so it keeps the type's default, and it gives WalkSpeed and
            // RunSpeed explicitly. Spawn again takes the short four-argument form.
            L.Add(new FefMonsterDef { Id = "Owlbear", Name = "Owlbear",
                Cr = "3", Kind = "Large monstrosity, unaligned",
                Lore = "Part bear, part owl, all bad temper. It screeches, rears up and tears into anything that enters its territory.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = FForest, Health = 300, DamageMult = 0.45f, Scale = 1f,
                WalkSpeed = 0.72f, RunSpeed = 1.72f, Drops = new[] { "Feathers:2:5:100", "DeerHide:2:4:100", "Coins:10:30:60" } }
            .Ab(MonAb.OnHitEffect, 0.2f, 0f, "Knocked")
            .Spawn(Forest, 3f, 1200, 1));

            // The Cockatrice gives a SaveDC of 11, while many entries leave SaveDC at its default.
            // OnHitEffect carries "Petrified" at 0.35f, a value the Gorgon, Basilisk and Medusa
            // also use with that effect name.
            L.Add(new FefMonsterDef { Id = "Cockatrice", Name = "Cockatrice",
                Cr = "1/2", Kind = "Small monstrosity, unaligned",
                Lore = "A ghastly rooster with a lizard's tail. Its peck can slowly turn flesh to stone.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = FForest, Health = 40, DamageMult = 0.2f, Scale = 1f,
                WalkSpeed = 0.62f, RunSpeed = 2.57f,
                Tint = C(0.85f, 0.8f, 0.45f), SaveDC = 11,
                Drops = new[] { "Feathers:1:3:100", "Coins:3:10:50" } }
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Petrified")
            .Spawn(Forest, 5f, 900, 2));

            // The Mods string includes chop:Weak next to the usual damage types, so the Mods keys
            // go beyond elemental and physical damage. The Treant's four Drops each have a 100 in
            // their last field.
            L.Add(new FefMonsterDef { Id = "Treant", Name = "Treant", RaceBody = "Treant_m",
                Cr = "9", Kind = "Huge plant, chaotic good",
                Lore = "An ancient tree that woke up. It guards the old woods and tears down anything built in them. Fire is its bane.",
                Bases = new[] { "Abomination", "Troll" },
                Faction = FForest, Health = 900, DamageMult = 0.6f, Scale = 1.1f, SpeedMult = 0.8f,
                Tint = C(0.55f, 0.7f, 0.45f), Mods = "fire:Weak,blunt:Resistant,pierce:Resistant,chop:Weak",
                Drops = new[] { "RoundLog:5:10:100", "ElderBark:3:6:100", "Resin:5:10:100", "Coins:30:80:100" } }
            .Ab(MonAb.Siege)
            .Spawn(Forest, 1.5f, 1800, 1));

            // The Id "Troll" differs from the Name "Green Troll". A lookup by Find must use
            // "Troll", and the display name has no part in it. Regeneration 15f is the largest
            // Regeneration value in the catalogue.
            L.Add(new FefMonsterDef { Id = "Troll", Name = "Green Troll", RaceBody = "Troll_m",
                Cr = "5", Kind = "Large giant, chaotic evil",
                Lore = "A green, rubbery giant whose wounds close as you watch. Burn it or melt it with acid, or it keeps coming.",
                Bases = new[] { "Troll" },
                Faction = FForest, Health = 700, DamageMult = 1f, Scale = 1f,
                Tint = C(0.55f, 0.85f, 0.5f), Drops = new[] { "TrollHide:3:6:100", "Coins:20:60:100" } }
            .Ab(MonAb.Regeneration, 15f)
            .Spawn(Forest, 2f, 1500, 1));

            // The Ogre's Scale is 0.75f on a Large giant. As with other entries, the Kind text
            // does not set size.
            L.Add(new FefMonsterDef { Id = "Ogre", Name = "Ogre", RaceBody = "Ogre_m",
                Cr = "2", Kind = "Large giant, chaotic evil",
                Lore = "A dim, greedy brute that swings a club the size of a tree trunk.",
                Bases = new[] { "Troll" },
                Faction = FForest, Health = 350, DamageMult = 0.6f, Scale = 0.75f,
                Tint = C(0.9f, 0.75f, 0.6f), Drops = new[] { "TrollHide:1:3:100", "Coins:15:40:100", "Amber:0:1:30" } }
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Knocked")
            .Spawn(Forest, 3f, 1200, 1));

            // Scale 2.4f is one of the largest values among inline entries. Corrode is called with
            // only the ability kind. The Gray Ooze below uses the same bare Corrode.
            L.Add(new FefMonsterDef { Id = "RustMonster", Name = "Rust Monster",
                Cr = "1/2", Kind = "Medium monstrosity, unaligned",
                Lore = "A harmless-looking insect with feathery antennae. Its touch rusts metal, and it eats the flakes.",
                Bases = new[] { "Tick", "Boar" },
                Faction = FForest, Health = 80, DamageMult = 0.6f, Scale = 2.4f,
                Tint = C(0.9f, 0.5f, 0.25f), Drops = new[] { "IronScrap:0:2:30", "CopperOre:1:3:60", "TinOre:1:3:60" } }
            .Ab(MonAb.Corrode)
            .Spawn(Forest, 4f, 900, 1));

            // The Zombie is the only entry that sets AnimSpeed. WalkSpeed and RunSpeed are both
            // 0.72f, so walking and running use one value. It uses Recolor with an explicit alpha
            // of 0.85f instead of Tint. The initialiser sets the speed fields before Faction,
            // which is fine because initialiser order does not matter here.
            L.Add(new FefMonsterDef { Id = "Zombie", Name = "Zombie", RaceBody = "Zombie_m",
                Cr = "1/4", Kind = "Medium undead, neutral evil",
                Lore = "A shambling corpse that just won't stay down. Fire or holy power finishes it.",
                Bases = new[] { "Draugr" },
                WalkSpeed = 0.72f, RunSpeed = 0.72f, AnimSpeed = 0.65f,
                Faction = FUndead, Health = 70, DamageMult = 0.45f, Scale = 1f, SpeedMult = 0.8f,
                Recolor = new Color(0.4f, 0.44f, 0.34f, 0.85f),
                Mods = "poison:Immune,spirit:Weak", Drops = new[] { "Entrails:1:2:80", "BoneFragments:1:2:50" } }
            .Ab(MonAb.UndeadFortitude)
            .Spawn(Forest, 8f, 700, 3, true, 1, 3, 3));

            // Alpha 0.85f and a cool Emission sit beside Mods with physical:Resistant. Two Ab
            // calls follow: BloodDrain with 0.5f, and OnHitEffect with "Drained".
            L.Add(new FefMonsterDef { Id = "Specter", Name = "Specter", RaceBody = "Specter_m",
                Cr = "1", Kind = "Medium undead, chaotic evil",
                Lore = "The angry ghost of someone who died alone. Its touch drains life. Ordinary weapons pass through it.",
                Bases = new[] { "Ghost", "Wraith" },
                Faction = FUndead, Health = 60, DamageMult = 1.2f, Scale = 1f,
                Tint = C(0.85f, 0.92f, 1.05f), Alpha = 0.85f,
                Emission = C(0.2f, 0.28f, 0.38f),
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:Weak",
                Drops = new[] { "Coins:5:15:60", "FEF_SRD_Ectoplasm:1:1:50" } }
            .Ab(MonAb.BloodDrain, 0.5f).Ab(MonAb.OnHitEffect, 0.3f, 0f, "Drained")
            .Spawn(Forest, 4f, 900, 1, true, 1, 1, 3));

            // Lizardfolk uses FUndead though its Kind says humanoid, so faction grouping does not
            // follow Kind. PackTactics is its only ability.
            L.Add(new FefMonsterDef { Id = "Lizardfolk", Name = "Lizardfolk", RaceBody = "Lizardfolk_m",
                Cr = "1/2", Kind = "Medium humanoid (lizardfolk), neutral",
                Lore = "Cold-blooded swamp hunters. They see everything as food, including you.",
                Bases = new[] { "Goblin" },
                Faction = FUndead, Health = 110, DamageMult = 0.45f, Scale = 1f,
                Tint = C(0.45f, 0.75f, 0.45f), Mods = "poison:Resistant",
                Drops = new[] { "Coins:10:30:90", "Guck:0:2:40", "Iron:0:1:15" } }
            .Ab(MonAb.PackTactics)
            .Spawn(Swamp, 8f, 700, 3, false, 2, 3, 3));

            // The Ghoul uses Recolor with alpha 0.9f and WalkSpeed 1.6f. SaveDC 10 goes with its
            // "Paralyzed" OnHitEffect.
            L.Add(new FefMonsterDef { Id = "Ghoul", Name = "Ghoul", RaceBody = "Ghoul_m",
                Cr = "1", Kind = "Medium undead, chaotic evil",
                Lore = "A starving corpse-eater. Its claws leave victims stiff and helpless.",
                Bases = new[] { "Draugr" },
                Faction = FUndead, Health = 110, DamageMult = 0.8f, Scale = 1f, SpeedMult = 1.2f,
                WalkSpeed = 1.6f, Recolor = new Color(0.56f, 0.56f, 0.53f, 0.9f),
                Mods = "poison:Immune,spirit:Weak", SaveDC = 10,
                Drops = new[] { "Entrails:1:3:100", "BoneFragments:1:3:60" } }
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Paralyzed")
            .Spawn(Swamp, 8f, 700, 3, true, 1, 3, 3));

            // The Ghast shares the Ghoul_m race body with the Ghoul but changes Recolor and Bases.
            // It adds an Aura of 2f and 3f of poison, the smallest Aura numbers in the catalogue.
            L.Add(new FefMonsterDef { Id = "Ghast", Name = "Ghast", RaceBody = "Ghoul_m",
                Cr = "2", Kind = "Medium undead, chaotic evil",
                Lore = "A ghoul's elder. The stink of the grave hangs around it thick enough to choke on.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FUndead, Health = 190, DamageMult = 0.7f, Scale = 0.95f,
                WalkSpeed = 1.6f, Recolor = new Color(0.5f, 0.47f, 0.33f, 0.9f),
                Mods = "poison:Immune,spirit:Weak,frost:Resistant", SaveDC = 10,
                Drops = new[] { "Entrails:2:4:100", "Coins:10:30:80" } }
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Paralyzed").Ab(MonAb.Aura, 2f, 3f, "poison")
            .Spawn(Swamp, 5f, 900, 1, true, 1, 1, 3));

            // Summon takes 2f and the creature name "Draugr" through the string slot. The Lich
            // later passes "Skeleton" the same way. The Wight also has BloodDrain 0.4f and a
            // "Drained" OnHitEffect.
            L.Add(new FefMonsterDef { Id = "Wight", Name = "Wight", RaceBody = "Wight_m",
                Cr = "3", Kind = "Medium undead, neutral evil",
                Lore = "A dead warlord who still commands the lesser dead. Its touch drains the life from you.",
                Bases = new[] { "Draugr_Elite" },
                Faction = FUndead, Health = 260, DamageMult = 0.75f, Scale = 1.05f,
                Recolor = new Color(0.4f, 0.43f, 0.5f, 0.7f), Emission = C(0.03f, 0.08f, 0.14f),
                Mods = "poison:Immune,spirit:Weak,frost:Resistant,physical:SlightlyResistant", SaveDC = 13,
                Drops = new[] { "Coins:20:50:100", "Iron:1:2:50", "WitheredBone:0:1:25" } }
            .Ab(MonAb.BloodDrain, 0.4f).Ab(MonAb.OnHitEffect, 0.25f, 0f, "Drained")
            .Ab(MonAb.Summon, 2f, 0f, "Draugr")
            .Spawn(Swamp, 3f, 1200, 1, true, 1, 1, 3));

            // Vampire Spawn pairs Regeneration 5f with SunlightSensitivity and fire:Weak in Mods.
            // Its Recolor uses alpha 0.9f.
            L.Add(new FefMonsterDef { Id = "VampireSpawn", Name = "Vampire Spawn", RaceBody = "VampireSpawn_m",
                Cr = "5", Kind = "Medium undead, neutral evil",
                Lore = "A vampire's thrall. Pale, fast and always thirsty. Its wounds close unless sunlight or fire reaches it.",
                Bases = new[] { "Draugr" },
                Faction = FUndead, Health = 240, DamageMult = 0.9f, Scale = 1f, SpeedMult = 1.3f,
                Recolor = new Color(0.7f, 0.66f, 0.66f, 0.9f), Emission = C(0.06f, 0.01f, 0.02f),
                Mods = "poison:Immune,physical:SlightlyResistant,spirit:Weak,fire:Weak",
                Drops = new[] { "Coins:20:60:100", "Ruby:0:1:35", "Bloodbag:1:2:80" } }
            .Ab(MonAb.BloodDrain, 0.5f).Ab(MonAb.Regeneration, 5f).Ab(MonAb.SunlightSensitivity)
            .Spawn(Swamp, 3f, 1200, 1, true, 1, 1, 3));

            // The Name keeps the hyphens and apostrophes of "Will-o'-Wisp", while the Id drops
            // them. Only the Id is used by Find. El, a lightning Rider and Flicker with 3f are
            // chained on one line.
            L.Add(new FefMonsterDef { Id = "WillOWisp", Name = "Will-o'-Wisp",
                Cr = "2", Kind = "Tiny undead, chaotic evil",
                Lore = "A floating light that lures travellers into the bog, then feeds on their last breath. It winks in and out of sight.",
                Bases = new[] { "Bat" },
                Faction = FUndead, Health = 70, DamageMult = 0.5f, Scale = 1f, SpeedMult = 1.2f,
                WalkSpeed = 1.5f, RunSpeed = 3.5f,
                Tint = C(0.6f, 0.9f, 1f), Emission = C(0.3f, 0.7f, 1f),
                Mods = "physical:Resistant,poison:Immune,lightning:Immune",
                Drops = new[] { "Wisp:0:1:15", "Coins:5:15:60" } }
            .El("lightning").Ab(MonAb.Rider, 12f, 0f, "lightning").Ab(MonAb.Flicker, 3f)
            .Spawn(Swamp, 6f, 800, 2, true, 1, 1, 3));

            // The Banshee's Alpha is 0.75f, lower than the Specter's 0.85f. FrightfulPresence is
            // called bare, without an effect name.
            L.Add(new FefMonsterDef { Id = "Banshee", Name = "Banshee", RaceBody = "Banshee_f",
                Cr = "4", Kind = "Medium undead, chaotic evil",
                Lore = "The ghost of a proud elf maiden. Her wail can stop a heart; her very face fills the living with dread.",
                Bases = new[] { "Ghost", "Wraith" },
                Faction = FUndead, Health = 150, DamageMult = 2f, Scale = 1.1f,
                Tint = C(0.85f, 0.95f, 1f), Alpha = 0.75f, Emission = C(0.2f, 0.3f, 0.35f),
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:Weak", SaveDC = 13,
                Drops = new[] { "Coins:15:40:100", "Silver:0:1:15", "FEF_SRD_Ectoplasm:1:2:60" } }
            .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.25f, 0f, "Drained")
            .Spawn(Swamp, 2f, 1500, 1, true, 1, 1, 3));

            // The Mods string uses spirit:VeryWeak, harsher than the spirit:Weak most undead
            // entries here list. Tint C(0.08f, 0.08f, 0.1f) is among the darkest colours in the
            // file.
            L.Add(new FefMonsterDef { Id = "Shadow", Name = "Shadow", RaceBody = "Shadow_m",
                Cr = "1/2", Kind = "Medium undead, chaotic evil",
                Lore = "A living shadow that slides out of the dark and saps the strength from your arms.",
                Bases = new[] { "Wraith", "Ghost" },
                Faction = FUndead, Health = 70, DamageMult = 1f, Scale = 0.75f,
                Tint = C(0.08f, 0.08f, 0.1f), Alpha = 0.85f,
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:VeryWeak",
                Drops = new[] { "Coal:1:3:60", "FEF_SRD_Ectoplasm:1:1:50" } }
            .Ab(MonAb.OnHitEffect, 0.4f, 0f, "Weakened").Ab(MonAb.SunlightSensitivity)
            .Ab(MonAb.Flicker, 1.5f)
            .Spawn(Swamp, 5f, 800, 2, true, 1, 1, 3));

            // OnHitEffect carries "Engulfed" at 0.12f, the lowest chance-like first value given
            // with that effect name. The Giant Frog's Spawn uses the first boolean false.
            L.Add(new FefMonsterDef { Id = "GiantFrog", Name = "Giant Frog",
                Cr = "1/4", Kind = "Medium beast, unaligned",
                Lore = "A bog frog big enough to swallow a goat. It lurks at the water's edge and lunges with its sticky tongue.",
                Bases = new[] { "Neck", "Boar" },
                Faction = FForest, Health = 30, DamageMult = 0.8f, Scale = 1f,
                WalkSpeed = 1.1f, RunSpeed = 3.4f,
                Drops = new[] { "RawMeat:1:1:70", "Guck:0:1:30", "FEF_SRD_FrogTongue:1:1:60" } }
            .Ab(MonAb.OnHitEffect, 0.12f, 0f, "Engulfed")
            .Spawn(Swamp, 8f, 700, 2, false, 1, 2, 3));

            // Split is called with no numbers. El("poison") and a poison Rider go with
            // poison:Immune in Mods. The Ochre Jelly uses SpeedMult 0.7f together with explicit
            // walk and run speeds.
            L.Add(new FefMonsterDef { Id = "OchreJelly", Name = "Ochre Jelly",
                Cr = "2", Kind = "Large ooze, unaligned",
                Lore = "A yellow ooze that dissolves flesh. Cut it or shock it and it splits in two.",
                Bases = new[] { "Blob" },
                Faction = FUndead, Health = 140, DamageMult = 1.3f, Scale = 1.6f, SpeedMult = 0.7f,
                WalkSpeed = 0.5f, RunSpeed = 1.1f,
                Tint = C(1f, 0.75f, 0.2f), Mods = "lightning:Resistant,slash:Resistant,poison:Immune",
                Drops = new[] { "Ooze:1:3:100", "FEF_SRD_OozeResidue:1:2:60" } }
            .El("poison").Ab(MonAb.Split).Ab(MonAb.Rider, 8f, 0f, "poison")
            .Spawn(Swamp, 5f, 900, 2));

            // The Gray Ooze has a WalkSpeed of 0.25f, the lowest set in the catalogue, and a
            // RunSpeed of 0.7f. Corrode is its only ability.
            L.Add(new FefMonsterDef { Id = "GrayOoze", Name = "Gray Ooze",
                Cr = "1/2", Kind = "Medium ooze, unaligned",
                Lore = "Looks like a puddle of wet stone until it moves. It eats through metal.",
                Bases = new[] { "Blob" },
                Faction = FUndead, Health = 80, DamageMult = 0.9f, Scale = 1f, SpeedMult = 0.6f,
                WalkSpeed = 0.25f, RunSpeed = 0.7f,
                Tint = C(0.55f, 0.55f, 0.55f), Mods = "fire:Resistant,frost:Resistant,poison:Immune",
                Drops = new[] { "Ooze:1:2:100", "IronScrap:0:1:20", "FEF_SRD_OozeResidue:1:1:50" } }
            .Ab(MonAb.Corrode)
            .Spawn(Swamp, 6f, 800, 2));

            // The Gelatinous Cube has five Drops strings, the longest drop list among inline
            // entries. Bases begin with BlobElite and fall back to Blob in list order.
            L.Add(new FefMonsterDef { Id = "GelatinousCube", Name = "Gelatinous Cube",
                Cr = "2", Kind = "Large ooze, unaligned",
                Lore = "A clear, quivering cube that scours dungeon halls. It swallows whatever it rolls over and digests it slowly.",
                Bases = new[] { "BlobElite", "Blob" },
                Faction = FUndead, Health = 260, DamageMult = 0.9f, Scale = 1.6f, SpeedMult = 0.6f,
                Mods = "poison:Immune,lightning:Resistant", SaveDC = 12,
                WalkSpeed = 1f, RunSpeed = 2.2f,
                Drops = new[] { "Ooze:2:4:100", "Coins:10:60:100", "Amber:0:2:40", "Iron:0:1:20", "FEF_SRD_OozeResidue:1:3:70" } }
            .El("poison").Ab(MonAb.OnHitEffect, 0.4f, 0f, "Engulfed").Ab(MonAb.Rider, 10f, 0f, "poison")
            .Spawn(Swamp, 3f, 1200, 1));

            // Absorb passes 0f, 0f and "lightning", and the Mods string gives no lightning level.
            // The Shambling Mound's Scale of 0.45f is small for a Large entry.
            L.Add(new FefMonsterDef { Id = "ShamblingMound", Name = "Shambling Mound", RaceBody = "ShamblingMound_m",
                Cr = "5", Kind = "Large plant, unaligned",
                Lore = "A heap of rotting vines that crawls through the marsh and wraps its victims up. Lightning only makes it stronger.",
                Bases = new[] { "Abomination" },
                Faction = FUndead, Health = 500, DamageMult = 0.6f, Scale = 0.45f,
                Tint = C(0.35f, 0.45f, 0.25f), Mods = "fire:Resistant,frost:Resistant,poison:Resistant",
                Drops = new[] { "Guck:2:5:100", "Root:1:3:80", "Coins:15:40:100", "FEF_SRD_MoundSpores:1:2:60" } }
            .Ab(MonAb.Absorb, 0f, 0f, "lightning").Ab(MonAb.OnHitEffect, 0.3f, 0f, "Engulfed")
            .Spawn(Swamp, 2f, 1500, 1));

            // Absorb takes "poison" while Mods also marks poison:Immune, so the entry carries both
            // settings for the same damage type. OnHitEffect carries "Drained".
            L.Add(new FefMonsterDef { Id = "ClayGolem", Name = "Clay Golem", RaceBody = "ClayGolem_m",
                Cr = "9", Kind = "Large construct, unaligned",
                Lore = "A figure of river clay given crude life. Acid mends it, and a blow from it can leave wounds that won't heal.",
                Bases = new[] { "StoneGolem" },
                Faction = FUndead, Health = 900, DamageMult = 0.45f, Scale = 0.75f,
                Tint = C(0.7f, 0.5f, 0.35f), Mods = "physical:Resistant,poison:Immune,spirit:Immune",
                Drops = new[] { "Stone:5:10:100", "Iron:1:3:60", "Coins:30:80:100" } }
            .Ab(MonAb.Absorb, 0f, 0f, "poison").Ab(MonAb.OnHitEffect, 0.3f, 0f, "Drained")
            .Spawn(Swamp, 1f, 1800, 1));

            // The Flesh Golem uses the Goliath_m race body. Absorb for lightning and Enlarge are
            // chained on one line. Enlarge takes no numbers, here and on the Duergar.
            L.Add(new FefMonsterDef { Id = "FleshGolem", Name = "Flesh Golem", RaceBody = "Goliath_m",
                Cr = "5", Kind = "Medium construct, neutral",
                Lore = "Stitched together from the bodies of the dead. Lightning restores it; it is slow to think and quick to rage.",
                Bases = new[] { "Draugr_Elite" },
                Faction = FUndead, Health = 450, DamageMult = 0.9f, Scale = 1.35f, SpeedMult = 0.85f,
                Tint = C(0.9f, 0.7f, 0.65f), Mods = "poison:Immune,physical:SlightlyResistant",
                Drops = new[] { "Entrails:3:6:100", "Coins:20:50:100" } }
            .Ab(MonAb.Absorb, 0f, 0f, "lightning").Ab(MonAb.Enlarge)
            .Spawn(Swamp, 1.5f, 1500, 1));

            // Animated Armor has no Ab calls, only Spawn. Its Mods string mixes Immune, Resistant
            // and Weak levels across four damage types.
            L.Add(new FefMonsterDef { Id = "AnimatedArmor", Name = "Animated Armor", RaceBody = "AnimatedArmor_m",
                Cr = "1", Kind = "Medium construct, unaligned",
                Lore = "An empty suit of plate that marches on its own. Poison and fear mean nothing to it.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FUndead, Health = 160, DamageMult = 0.6f, Scale = 1f,
                Tint = C(0.75f, 0.78f, 0.85f), Mods = "poison:Immune,spirit:Immune,pierce:Resistant,blunt:Weak",
                Drops = new[] { "IronScrap:1:3:100", "Coins:5:20:80" } }
            .Spawn(Swamp, 4f, 900, 1, false, 1, 1, 3));

            // The Green Hag writes fire:Normal explicitly in Mods, which the Wyvern also does for
            // frost and fire. Four Ab calls follow El("poison"), including FrightfulPresence with
            // "Charmed".
            L.Add(new FefMonsterDef { Id = "GreenHag", Name = "Green Hag", RaceBody = "GreenHag_m",
                Cr = "3", Kind = "Medium fey, neutral evil",
                Lore = "A crone of the bogs who wears a kindly face over a rotten one. She calls in voices she has stolen, walks unseen through the reeds, and her touch leaves a wasting curse.",
                Bases = new[] { "Greydwarf_Shaman", "DvergerMage" },
                Faction = FUndead, Health = 300, DamageMult = 3f, Scale = 1.35f,
                Tint = C(0.5f, 0.95f, 0.45f), Emission = C(0.02f, 0.08f, 0.02f),
                Mods = "fire:Normal,poison:Resistant", SaveDC = 12,
                Drops = new[] { "Coins:20:60:100", "Guck:1:3:80", "Bloodbag:1:2:60", "Thistle:1:3:50", "Amber:0:1:30" } }
            .El("poison").Ab(MonAb.Flicker, 2.5f)
            .Ab(MonAb.FrightfulPresence, 0f, 0f, "Charmed")
            .Ab(MonAb.OnHitEffect, 0.3f, 0f, "Weakened")
            .Ab(MonAb.Rider, 10f, 0f, "poison")
            .Spawn(Swamp, 1.5f, 1500, 1, true, 1, 1, 2));

            // The Winter Wolf combines El("frost"), a frost Rider of 15f and PackTactics. Its
            // Spawn passes the ninth argument true, as the Dire Wolf does.
            L.Add(new FefMonsterDef { Id = "WinterWolf", Name = "Winter Wolf",
                Cr = "3", Kind = "Large monstrosity, neutral evil",
                Lore = "A clever, cruel wolf of the high snows. Its breath freezes and its bite chills to the bone.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 200, DamageMult = 1.1f, Scale = 1.35f,
                Tint = C(0.9f, 0.95f, 1f), Emission = C(0.015f, 0.035f, 0.06f),
                Mods = "frost:Immune,fire:Weak", Drops = new[] { "WolfPelt:1:2:100", "WolfFang:1:2:60", "FreezeGland:1:2:80" } }
            .El("frost").Ab(MonAb.Rider, 15f, 0f, "frost")
            .Ab(MonAb.PackTactics)
            .Spawn(Mountain, 4f, 1000, 2, false, 1, 2, 3, true));

            // WalkSpeed is set right after Bases, on the same line. Initialiser assignments can
            // appear in any order without changing the result. Lycanthrope and Regeneration with
            // 3f form the ability chain.
            L.Add(new FefMonsterDef { Id = "Werewolf", Name = "Werewolf", RaceBody = "Werewolf_m",
                Cr = "3", Kind = "Medium humanoid (shapechanger), chaotic evil",
                Lore = "Cursed by the moon, it runs as a wolf-man through the night. Only silver or magic truly hurts it.",
                Bases = new[] { "Fenring" }, WalkSpeed = 1.8f,
                Faction = FMountain, Health = 260, DamageMult = 0.8f, Scale = 1f,
                Tint = C(0.7f, 0.55f, 0.45f), Drops = new[] { "WolfPelt:1:2:100", "WolfClaw:1:2:60", "Coins:20:50:100" } }
            .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 3f)
            .Spawn(Mountain, 3f, 1200, 1, true, 1, 1, 3, true));

            // The Werebear's Spawn uses the short four-argument form. Its Regeneration of 4f sits
            // between the Werewolf's 3f and Vampire Spawn's 5f.
            L.Add(new FefMonsterDef { Id = "Werebear", Name = "Werebear", RaceBody = "Werebear_m",
                Cr = "5", Kind = "Large humanoid (shapechanger), neutral good",
                Lore = "A solitary soul who becomes a great bear. It wants to be left alone, and it can make that happen.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = FMountain, Health = 450, DamageMult = 0.9f, Scale = 1.2f,
                Tint = C(0.55f, 0.45f, 0.35f), Drops = new[] { "Coins:25:60:100", "WolfPelt:2:3:100" } }
            .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 4f)
            .Spawn(Mountain, 2f, 1500, 1));

            // The Polar Bear's Tint channels are all above 1 (1.3f, 1.3f, 1.35f). C passes them
            // through unclamped. It has no Ab calls.
            L.Add(new FefMonsterDef { Id = "PolarBear", Name = "Polar Bear",
                Cr = "2", Kind = "Large beast, unaligned",
                Lore = "A huge white bear of the snowfields. Deceptively quick.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = FMountain, Health = 380, DamageMult = 0.9f, Scale = 1.15f,
                Tint = C(1.3f, 1.3f, 1.35f), Mods = "frost:Resistant",
                WalkSpeed = 1.4f, RunSpeed = 4f, Drops = new[] { "WolfPelt:2:4:100", "RawMeat:3:5:100" } }
            .Spawn(Mountain, 3f, 1200, 1));

            // The Ettin has no Mods string, so it keeps the default. Its OnHitEffect with
            // "Knocked" at 0.25f matches the Ogre's.
            L.Add(new FefMonsterDef { Id = "Ettin", Name = "Ettin", RaceBody = "Ettin_m",
                Cr = "4", Kind = "Large giant, chaotic evil",
                Lore = "A two-headed giant. The heads argue constantly, but one of them is always awake.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 800, DamageMult = 1f, Scale = 1.15f,
                Tint = C(0.7f, 0.65f, 0.6f), Drops = new[] { "TrollHide:3:5:100", "Coins:30:70:100", "Silver:0:2:30" } }
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Knocked")
            .Spawn(Mountain, 1.5f, 1500, 1));

            // The Stone Giant's Mods string uses both Resistant and SlightlyResistant. Siege and a
            // "Knocked" OnHitEffect share one line.
            L.Add(new FefMonsterDef { Id = "StoneGiant", Name = "Stone Giant", RaceBody = "StoneGiant_m",
                Cr = "7", Kind = "Huge giant, neutral",
                Lore = "A grey, reclusive giant of the high crags who hurls boulders at intruders.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1100, DamageMult = 1.1f, Scale = 1.45f,
                Tint = C(0.7f, 0.7f, 0.72f), Mods = "pierce:Resistant,slash:SlightlyResistant",
                Drops = new[] { "Stone:10:20:100", "Obsidian:2:5:80", "Coins:40:90:100" } }
            .Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.3f, 0f, "Knocked")
            .Spawn(Mountain, 1f, 1800, 1));

            // The Frost Giant's four Drops each end in 100. El("frost"), a 20f frost Rider and
            // Siege are chained on one line.
            L.Add(new FefMonsterDef { Id = "FrostGiant", Name = "Frost Giant", RaceBody = "FrostGiant_m",
                Cr = "8", Kind = "Huge giant, neutral evil",
                Lore = "A towering reaver of the frozen peaks with hair like icicles and a love of plunder.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1300, DamageMult = 1f, Scale = 1.6f,
                Tint = C(0.8f, 0.88f, 0.98f), Emission = C(0.01f, 0.025f, 0.045f),
                Mods = "frost:Immune,fire:Weak",
                Drops = new[] { "FreezeGland:3:6:100", "Silver:1:3:80", "Coins:50:120:100", "TrollHide:2:4:100" } }
            .El("frost").Ab(MonAb.Rider, 20f, 0f, "frost").Ab(MonAb.Siege)
            .Spawn(Mountain, 1f, 1800, 1));

            // Storm Giant's Health of 2200 is the highest among Mountain inline entries below the
            // Adult White Dragon. Its Spawn passes all eight arguments, with a final value of 2.
            L.Add(new FefMonsterDef { Id = "StormGiant", Name = "Storm Giant", RaceBody = "StormGiant_m",
                Cr = "13", Kind = "Huge giant, chaotic good",
                Lore = "A sea-blue giant of the highest peaks who speaks with thunder. Rarely hostile, never weak.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 2200, DamageMult = 1.3f, Scale = 1.8f,
                Tint = C(0.72f, 0.8f, 0.92f), Emission = C(0.03f, 0.06f, 0.12f),
                Mods = "lightning:Immune,frost:Resistant",
                Drops = new[] { "Thunderstone:1:1:60", "Silver:2:5:100", "Coins:80:200:100" } }
            .El("lightning").Ab(MonAb.Rider, 30f, 0f, "lightning")
            .Spawn(Mountain, 0.5f, 2400, 1, false, 1, 1, 2));

            // The White Dragon Wyrmling uses only Hatchling as its base. Its frost Rider of 10f is
            // a third of the adult dragon's 30f.
            L.Add(new FefMonsterDef { Id = "WhiteDragonWyrmling", Name = "White Dragon Wyrmling",
                Cr = "2", Kind = "Medium dragon, chaotic evil",
                Lore = "A young white dragon: small, hungry and already vicious. Its breath is a blast of freezing air.",
                Bases = new[] { "Hatchling" },
                Faction = FMountain, Health = 200, DamageMult = 1.4f, Scale = 1.3f,
                Mods = "frost:Immune,fire:Weak",
                Drops = new[] { "FreezeGland:1:3:100", "Crystal:1:2:60", "Coins:20:50:100", "FEF_SRD_WhiteDragonScale:1:2:60" } }
            .El("frost").Ab(MonAb.Rider, 10f, 0f, "frost")
            .Spawn(Mountain, 3f, 1200, 1));

            // The Adult White Dragon has Health 3000 but Scale 0.55f, because Scale is set per
            // entry and its base here is "Dragon". SaveDC 19 and a spawn chance of 0.3f with 3000
            // put it at the rare end.
            L.Add(new FefMonsterDef { Id = "AdultWhiteDragon", Name = "Adult White Dragon",
                Cr = "13", Kind = "Huge dragon, chaotic evil",
                Lore = "A grown white dragon, lord of a glacier lair. Less cunning than its kin but savage and patient: it buries its kills in the ice to eat later, and its breath freezes a man where he stands.",
                Bases = new[] { "Dragon" },
                Faction = FMountain, Health = 3000, DamageMult = 0.6f, Scale = 0.55f,
                WalkSpeed = 1.8f, RunSpeed = 5.3f,
                Tint = C(0.95f, 1.05f, 1.25f), Emission = C(0.04f, 0.1f, 0.18f),
                Mods = "frost:Immune,fire:Weak", SaveDC = 19,
                Drops = new[] { "FreezeGland:4:8:100", "Crystal:3:6:100", "Silver:2:5:80", "Coins:150:300:100", "FEF_SRD_WhiteDragonScale:3:6:100" } }
            .El("frost").Ab(MonAb.Rider, 30f, 0f, "frost").Ab(MonAb.FrightfulPresence)
            .Ab(MonAb.OnHitEffect, 0.2f, 0f, "Knocked")
            .Spawn(Mountain, 0.3f, 3000, 1, false, 1, 1, 1));

            // The Ice Mephit reuses the Imp_m race body, as the Imp and the Magma Mephit do.
            // DeathBurst takes 20f, 3f and "frost".
            L.Add(new FefMonsterDef { Id = "IceMephit", Name = "Ice Mephit", RaceBody = "Imp_m",
                Cr = "1/2", Kind = "Small elemental, neutral evil",
                Lore = "A spiteful little imp of living frost that bursts into shards when it dies.",
                Bases = new[] { "Hatchling", "Surtling" },
                Faction = FMountain, Health = 60, DamageMult = 0.8f, Scale = 0.6f,
                Tint = C(0.6f, 0.85f, 1.2f), Emission = C(0.2f, 0.4f, 0.6f),
                Mods = "frost:Immune,fire:Weak,poison:Immune",
                Drops = new[] { "FreezeGland:0:1:50", "Crystal:0:1:30" } }
            .El("frost").Ab(MonAb.Rider, 8f, 0f, "frost").Ab(MonAb.DeathBurst, 20f, 3f, "frost")
            .Spawn(Mountain, 5f, 900, 2, false, 1, 2, 3));

            // The Mods string includes pickaxe:Weak, which the Gargoyle also lists. Siege is the
            // Earth Elemental's only ability.
            L.Add(new FefMonsterDef { Id = "EarthElemental", Name = "Earth Elemental", RaceBody = "EarthElemental_m",
                Cr = "5", Kind = "Large elemental, neutral",
                Lore = "Living rock that grinds forward like a landslide and smashes stone walls apart.",
                Bases = new[] { "StoneGolem" },
                Faction = FMountain, Health = 800, DamageMult = 0.5f, Scale = 0.8f,
                Mods = "physical:Resistant,poison:Immune,lightning:Weak,pickaxe:Weak",
                Drops = new[] { "Stone:10:20:100", "Crystal:0:2:40", "Coins:20:60:100" } }
            .Ab(MonAb.Siege)
            .Spawn(Mountain, 1.5f, 1500, 1));

            // Alpha 0.5f is the most transparent setting in the file. The Air Elemental sets
            // SpeedMult 1.5f and lists lightning:Resistant in Mods while using El("lightning").
            L.Add(new FefMonsterDef { Id = "AirElemental", Name = "Air Elemental", RaceBody = "AirElemental_m",
                Cr = "5", Kind = "Large elemental, neutral",
                Lore = "A howling whirlwind with a will of its own. It batters and knocks down everything in its path.",
                Bases = new[] { "Wraith", "Ghost" },
                Faction = FMountain, Health = 350, DamageMult = 0.8f, Scale = 1.4f, SpeedMult = 1.5f,
                Tint = C(0.85f, 0.9f, 0.95f), Alpha = 0.5f,
                Mods = "physical:Resistant,poison:Immune,lightning:Resistant",
                Drops = new[] { "Feathers:2:5:100", "Coins:20:50:100", "FEF_SRD_EssenceOfAir:1:2:60" } }
            .El("lightning").Ab(MonAb.OnHitEffect, 0.4f, 0f, "Knocked").Ab(MonAb.Rider, 10f, 0f, "lightning")
            .Spawn(Mountain, 1.5f, 1500, 1));

            // The Gargoyle's Bases list StoneGolem then Draugr. FirstStrike takes 1.8f. Its Mods
            // string marks blunt and pickaxe as Weak.
            L.Add(new FefMonsterDef { Id = "Gargoyle", Name = "Gargoyle", RaceBody = "Gargoyle_m",
                Cr = "2", Kind = "Medium elemental, chaotic evil",
                Lore = "A stone statue that is not a statue. It waits, motionless, for something to walk past.",
                Bases = new[] { "StoneGolem", "Draugr" },
                Faction = FMountain, Health = 240, DamageMult = 0.8f, Scale = 1f,
                Tint = C(0.55f, 0.55f, 0.58f), Mods = "slash:Resistant,pierce:Resistant,poison:Immune,blunt:Weak,pickaxe:Weak",
                Drops = new[] { "Stone:3:6:100", "Obsidian:0:2:40", "Coins:10:30:80", "FEF_SRD_GargoyleHeart:1:1:50" } }
            .Ab(MonAb.FirstStrike, 1.8f)
            .Spawn(Mountain, 3f, 1200, 2));

            // The Worg uses FPlains and passes Spawn a ninth argument of true. PackTactics and a
            // "Knocked" OnHitEffect at 0.15f match the Dire Wolf's pair.
            L.Add(new FefMonsterDef { Id = "Worg", Name = "Worg",
                Cr = "1/2", Kind = "Large monstrosity, neutral evil",
                Lore = "A wicked, clever wolf that goblins ride into battle.",
                Bases = new[] { "Wolf" },
                Faction = FPlains, Health = 180, DamageMult = 1.4f, Scale = 1.3f, SpeedMult = 1.1f,
                Tint = C(0.35f, 0.32f, 0.3f),
                Drops = new[] { "WolfPelt:1:2:100", "WolfFang:1:2:60", "RawMeat:1:3:100" } }
            .Ab(MonAb.PackTactics).Ab(MonAb.OnHitEffect, 0.15f, 0f, "Knocked")
            .Spawn(Plains, 5f, 900, 3, true, 2, 3, 3, true));

            // The Hill Giant's drops include Barley with a 3 to 8 range. Siege and a "Knocked"
            // OnHitEffect at 0.3f share a line.
            L.Add(new FefMonsterDef { Id = "HillGiant", Name = "Hill Giant", RaceBody = "HillGiant_m",
                Cr = "5", Kind = "Huge giant, chaotic evil",
                Lore = "A lazy, gluttonous giant that raids farms for food and flattens anything in the way.",
                Bases = new[] { "Troll" },
                Faction = FPlains, Health = 1300, DamageMult = 1.3f, Scale = 1.45f,
                Tint = C(0.95f, 0.8f, 0.65f), Drops = new[] { "TrollHide:3:5:100", "Barley:3:8:80", "Coins:40:100:100" } }
            .Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.3f, 0f, "Knocked")
            .Spawn(Plains, 1.5f, 1500, 1));

            // The Minotaur's Bases begin with GoblinBrute and fall back to Troll. FirstStrike 2f
            // is paired with a "Knocked" OnHitEffect.
            L.Add(new FefMonsterDef { Id = "Minotaur", Name = "Minotaur", RaceBody = "Minotaur_m",
                Cr = "3", Kind = "Large monstrosity, chaotic evil",
                Lore = "A bull-headed brute that lowers its horns and charges. It never gets lost.",
                Bases = new[] { "GoblinBrute", "Troll" },
                Faction = FPlains, Health = 600, DamageMult = 0.8f, Scale = 1.3f, SpeedMult = 1.1f,
                Tint = C(0.6f, 0.45f, 0.35f), Drops = new[] { "LoxPelt:1:2:80", "Coins:25:60:100", "BlackMetalScrap:0:2:40" } }
            .Ab(MonAb.FirstStrike, 2f).Ab(MonAb.OnHitEffect, 0.25f, 0f, "Knocked")
            .Spawn(Plains, 2f, 1500, 1));

            // The Gorgon gives "Petrified" at 0.4f and FirstStrike 1.5f. Its Emission of C(0f,
            // 0.12f, 0.05f) starts with a zero red channel.
            L.Add(new FefMonsterDef { Id = "Gorgon", Name = "Gorgon",
                Cr = "5", Kind = "Large monstrosity, unaligned",
                Lore = "A bull of iron plates. It snorts a green mist that turns flesh to stone.",
                Bases = new[] { "Lox" },
                Faction = FPlains, Health = 1100, DamageMult = 0.9f, Scale = 1f,
                WalkSpeed = 0.93f, RunSpeed = 3.68f,
                Tint = C(0.55f, 0.6f, 0.62f), Emission = C(0f, 0.12f, 0.05f), Mods = "pierce:Resistant,slash:Resistant,poison:Immune",
                SaveDC = 13, Drops = new[] { "Iron:2:5:100", "LoxPelt:1:2:100", "Coins:30:80:100" } }
            .Ab(MonAb.OnHitEffect, 0.4f, 0f, "Petrified").Ab(MonAb.FirstStrike, 1.5f)
            .Spawn(Plains, 1.5f, 1500, 1));

            // Bulette has a Scale of 0.75f but Health 900. Its Spawn passes nine arguments, ending
            // in true like the wolf packs, although its group size is 1.
            L.Add(new FefMonsterDef { Id = "Bulette", Name = "Bulette",
                Cr = "5", Kind = "Large monstrosity, unaligned",
                Lore = "The land shark. It burrows under the fields and bursts up beneath its prey.",
                Bases = new[] { "Lox" },
                Faction = FPlains, Health = 900, DamageMult = 1.1f, Scale = 0.75f, SpeedMult = 1.2f,
                Tint = C(0.5f, 0.6f, 0.75f), Mods = "pierce:Resistant,slash:Resistant",
                Drops = new[] { "LoxPelt:2:3:100", "Coins:30:70:100", "Obsidian:1:3:60" } }
            .Ab(MonAb.FirstStrike, 2.2f).Ab(MonAb.OnHitEffect, 0.3f, 0f, "Knocked")
            .Spawn(Plains, 1.5f, 1500, 1, false, 1, 1, 3, true));

            // The Ankheg sets El("poison"), a 15f poison Rider and a "Webbed" OnHitEffect at 0.2f.
            // Its Mods string only marks pierce.
            L.Add(new FefMonsterDef { Id = "Ankheg", Name = "Ankheg",
                Cr = "2", Kind = "Large monstrosity, unaligned",
                Lore = "A giant burrowing insect that sprays acid and drags prey into its tunnel.",
                Bases = new[] { "Seeker", "Tick" },
                Faction = FPlains, Health = 350, DamageMult = 1.1f, Scale = 1f,
                WalkSpeed = 1.25f, RunSpeed = 4.33f,
                Tint = C(0.6f, 0.75f, 0.4f), Mods = "pierce:Resistant",
                Drops = new[] { "Chitin:1:3:80", "Coins:15:40:100", "Needle:1:3:60" } }
            .El("poison").Ab(MonAb.Rider, 15f, 0f, "poison").Ab(MonAb.OnHitEffect, 0.2f, 0f, "Webbed")
            .Spawn(Plains, 3f, 1200, 1));

            // FrightfulPresence is given "Slowed" here, another case where the effect name comes
            // from the call rather than the ability kind. The Medusa uses the same pair.
            L.Add(new FefMonsterDef { Id = "Basilisk", Name = "Basilisk",
                Cr = "3", Kind = "Medium monstrosity, unaligned",
                Lore = "A four-legged reptile whose gaze turns the careless to stone. Its lair is full of very lifelike statues.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = FPlains, Health = 420, DamageMult = 0.8f, Scale = 1f,
                WalkSpeed = 0.88f, RunSpeed = 2.78f,
                Tint = C(0.45f, 0.6f, 0.4f), SaveDC = 12,
                Drops = new[] { "Coins:20:50:100", "Obsidian:1:3:60" } }
            .Ab(MonAb.OnHitEffect, 0.4f, 0f, "Petrified").Ab(MonAb.FrightfulPresence, 0f, 0f, "Slowed")
            .Spawn(Plains, 2f, 1500, 1));

            // The Mummy's Spawn passes five arguments, ending at the first boolean. It uses
            // Recolor with alpha 0.9f and lists fire:VeryWeak first in Mods.
            L.Add(new FefMonsterDef { Id = "Mummy", Name = "Mummy", RaceBody = "Mummy_m",
                Cr = "3", Kind = "Medium undead, lawful evil",
                Lore = "A wrapped corpse raised to guard a tomb forever. Its glare freezes the heart and its touch rots the body. Fire is its bane.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FPlains, Health = 500, DamageMult = 1f, Scale = 1f, SpeedMult = 0.75f,
                Recolor = new Color(0.62f, 0.55f, 0.42f, 0.9f),
                Mods = "fire:VeryWeak,poison:Immune,physical:SlightlyResistant,spirit:Weak", SaveDC = 11,
                Drops = new[] { "LinenThread:2:5:80", "Coins:25:60:100", "Amber:1:2:60" } }
            .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.35f, 0f, "Drained")
            .Spawn(Plains, 2f, 1500, 1, true));

            // The Wyvern's Mods string names frost and fire as Normal next to poison:Immune. Its
            // poison Rider of 25f is one of the strongest poison riders.
            L.Add(new FefMonsterDef { Id = "Wyvern", Name = "Wyvern",
                Cr = "6", Kind = "Large dragon, unaligned",
                Lore = "A two-legged dragon cousin with a scorpion's sting on its tail.",
                Bases = new[] { "Troll" },
                Faction = FPlains, Health = 700, DamageMult = 1.6f, Scale = 1f,
                WalkSpeed = 1.47f, RunSpeed = 5.6f, Mods = "poison:Immune,frost:Normal,fire:Normal",
                Drops = new[] { "Coins:40:90:100", "Needle:3:6:100", "BlackMetalScrap:1:3:60", "FEF_SRD_WyvernStinger:1:1:50" } }
            .El("poison").Ab(MonAb.Rider, 25f, 0f, "poison")
            .Spawn(Plains, 1f, 1800, 1));

            // The Giant Spider is the first Mistlands entry in the inline block. El("poison") is
            // followed by a "Webbed" OnHitEffect and a 15f poison Rider.
            L.Add(new FefMonsterDef { Id = "GiantSpider", Name = "Giant Spider",
                Cr = "1", Kind = "Large beast, unaligned",
                Lore = "A spider the size of a pony. It webs its prey, then bites.",
                Bases = new[] { "Seeker" },
                Faction = FMist, Health = 280, DamageMult = 1f, Scale = 0.95f,
                Tint = C(0.25f, 0.22f, 0.22f),
                Drops = new[] { "Carapace:1:2:80", "Coins:15:40:100", "LinenThread:1:3:40", "FEF_SRD_SpiderSilk:2:4:70" } }
            .El("poison").Ab(MonAb.OnHitEffect, 0.35f, 0f, "Webbed").Ab(MonAb.Rider, 15f, 0f, "poison")
            .Spawn(Mist, 4f, 1000, 2));

            // The Phase Spider has both Blink and Flicker, the latter with 1f. Alpha 0.85f and a
            // violet Emission are set together.
            L.Add(new FefMonsterDef { Id = "PhaseSpider", Name = "Phase Spider",
                Cr = "3", Kind = "Large monstrosity, unaligned",
                Lore = "A spider that steps sideways out of the world and reappears behind you.",
                Bases = new[] { "Seeker" },
                Faction = FMist, Health = 320, DamageMult = 1.1f, Scale = 1f,
                Tint = C(0.6f, 0.45f, 0.9f), Emission = C(0.15f, 0.05f, 0.3f), Alpha = 0.85f,
                Drops = new[] { "Carapace:1:3:100", "Coins:20:50:100", "BlackCore:0:1:15", "FEF_SRD_SpiderSilk:2:5:70" } }
            .El("poison").Ab(MonAb.Blink).Ab(MonAb.Rider, 20f, 0f, "poison").Ab(MonAb.Flicker, 1f)
            .Spawn(Mist, 3f, 1200, 1));

            // The Duergar's Bases begin with Dverger. Enlarge is its only ability, and Spawn gives
            // a group of 3 with a 2 to 3 range.
            L.Add(new FefMonsterDef { Id = "Duergar", Name = "Duergar", RaceBody = "Duergar_m",
                Cr = "1", Kind = "Medium humanoid (dwarf), lawful evil",
                Lore = "Grim grey dwarves of the deep who can swell to giant size when a fight turns against them.",
                Bases = new[] { "Dverger", "Draugr" },
                Faction = FMist, Health = 350, DamageMult = 1f, Scale = 1f,
                Tint = C(0.6f, 0.6f, 0.62f), Mods = "poison:Resistant",
                Drops = new[] { "Coins:25:60:100", "Iron:1:3:80", "BlackCore:0:1:10" } }
            .Ab(MonAb.Enlarge)
            .Spawn(Mist, 3f, 1200, 3, false, 2, 3, 3));

            // The Mods string uses physical:VeryResistant, the only VeryResistant level in the
            // file. Absorb for fire, a poison Aura of 6f and 4f, and Siege sit in one chain.
            L.Add(new FefMonsterDef { Id = "IronGolem", Name = "Iron Golem", RaceBody = "IronGolem_m",
                Cr = "16", Kind = "Large construct, unaligned",
                Lore = "A giant of forged iron that breathes poison. Fire only feeds it.",
                Bases = new[] { "StoneGolem" },
                Faction = FMist, Health = 3000, DamageMult = 1.2f, Scale = 1.1f,
                Tint = C(0.45f, 0.45f, 0.5f), Emission = C(0.2f, 0.05f, 0f),
                Mods = "physical:VeryResistant,poison:Immune,spirit:Immune,lightning:Weak",
                Drops = new[] { "Iron:10:20:100", "BlackMetalScrap:5:10:100", "Coins:100:250:100" } }
            .Ab(MonAb.Absorb, 0f, 0f, "fire").Ab(MonAb.Aura, 6f, 4f, "poison").Ab(MonAb.Siege)
            .Spawn(Mist, 0.5f, 2400, 1, false, 1, 1, 1));

            // The Hell Hound's DamageMult of 2.5f is high for its Health of 450. Its Spawn passes
            // the ninth argument true for AshLands.
            L.Add(new FefMonsterDef { Id = "HellHound", Name = "Hell Hound",
                Cr = "3", Kind = "Medium fiend, lawful evil",
                Lore = "A smoky black hound with glowing eyes that breathes fire and hunts in packs.",
                Bases = new[] { "Wolf" },
                Faction = FDemon, Health = 450, DamageMult = 2.5f, Scale = 1.15f,
                Tint = C(0.32f, 0.2f, 0.16f), Emission = C(0.22f, 0.05f, 0f), Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:20:60:100", "SurtlingCore:0:1:40", "Coal:2:4:100" } }
            .El("fire").Ab(MonAb.Rider, 40f, 0f, "fire").Ab(MonAb.PackTactics)
            .Spawn(Ash, 4f, 1000, 3, false, 2, 3, 3, true));

            // The Magmin's Emission of C(1f, 0.4f, 0f) is bright. DeathBurst takes 60f, 3f and
            // "fire", and it is the Magmin's only ability after El.
            L.Add(new FefMonsterDef { Id = "Magmin", Name = "Magmin", RaceBody = "Magmin_m",
                Cr = "1/2", Kind = "Small elemental, chaotic neutral",
                Lore = "A giggling lump of molten rock that sets everything alight and explodes when slain.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 220, DamageMult = 3f, Scale = 0.7f,
                Tint = C(1.2f, 0.7f, 0.3f), Emission = C(1f, 0.4f, 0f), Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "SurtlingCore:0:1:40", "Coal:1:3:100" } }
            .El("fire").Ab(MonAb.DeathBurst, 60f, 3f, "fire")
            .Spawn(Ash, 5f, 900, 2, false, 1, 2, 3));

            // The Magma Mephit differs from the Magmin in having a 25f fire Rider and a smaller
            // DeathBurst of 50f. It reuses the Imp_m race body.
            L.Add(new FefMonsterDef { Id = "MagmaMephit", Name = "Magma Mephit", RaceBody = "Imp_m",
                Cr = "1/2", Kind = "Small elemental, neutral evil",
                Lore = "A sly little imp of lava. When it dies it bursts in a spray of molten rock.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 180, DamageMult = 2.5f, Scale = 0.85f,
                Tint = C(1f, 0.45f, 0.3f), Emission = C(0.8f, 0.2f, 0f),
                Mods = "fire:Immune,frost:Weak,poison:Immune",
                Drops = new[] { "SurtlingCore:0:1:40", "Obsidian:1:2:60" } }
            .El("fire").Ab(MonAb.Rider, 25f, 0f, "fire").Ab(MonAb.DeathBurst, 50f, 3f, "fire")
            .Spawn(Ash, 5f, 900, 2, false, 1, 2, 3));

            // The Fire Elemental's Emission of C(1.5f, 0.6f, 0.1f) has the highest red channel in
            // the file. Its Mods string marks frost as VeryWeak.
            L.Add(new FefMonsterDef { Id = "FireElemental", Name = "Fire Elemental", RaceBody = "FireElemental_m",
                Cr = "5", Kind = "Large elemental, neutral",
                Lore = "A roaring column of living flame. Anything that touches it catches fire.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 900, DamageMult = 4f, Scale = 2.4f, SpeedMult = 1.3f,
                Tint = C(1.3f, 0.8f, 0.4f), Emission = C(1.5f, 0.6f, 0.1f),
                Mods = "fire:Immune,poison:Immune,physical:Resistant,frost:VeryWeak",
                Drops = new[] { "SurtlingCore:2:4:100", "Coins:40:100:100" } }
            .El("fire").Ab(MonAb.Aura, 15f, 3.5f, "fire").Ab(MonAb.Rider, 40f, 0f, "fire")
            .Spawn(Ash, 2f, 1500, 1));

            // The Red Dragon Wyrmling sets Emission but no Tint. Its fire Rider of 40f is four
            // times the white wyrmling's frost Rider.
            L.Add(new FefMonsterDef { Id = "RedDragonWyrmling", Name = "Red Dragon Wyrmling",
                Cr = "4", Kind = "Medium dragon, chaotic evil",
                Lore = "A young red dragon, arrogant even at this size. Its breath is a cone of fire.",
                Bases = new[] { "Hatchling" },
                Faction = FDemon, Health = 700, DamageMult = 3.5f, Scale = 1.3f,
                Emission = C(0.4f, 0.05f, 0f), Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:50:120:100", "Ruby:1:3:100", "SurtlingCore:1:2:80", "FEF_SRD_RedDragonScale:1:2:60" } }
            .El("fire").Ab(MonAb.Rider, 40f, 0f, "fire").Ab(MonAb.FrightfulPresence)
            .Spawn(Ash, 1.5f, 1800, 1));

            // The Fire Giant chains El, a 50f fire Rider, Siege and a "Knocked" OnHitEffect on one
            // line. Spawn uses the four-argument form.
            L.Add(new FefMonsterDef { Id = "FireGiant", Name = "Fire Giant", RaceBody = "FireGiant_m",
                Cr = "9", Kind = "Huge giant, lawful evil",
                Lore = "A soot-skinned master smith of the burning lands, as strong as the iron it forges.",
                Bases = new[] { "Troll" },
                Faction = FDemon, Health = 2600, DamageMult = 2.2f, Scale = 1.6f,
                Tint = C(0.5f, 0.34f, 0.28f), Emission = C(0.16f, 0.04f, 0f), Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:100:200:100", "SurtlingCore:2:4:100", "Obsidian:3:6:100" } }
            .El("fire").Ab(MonAb.Rider, 50f, 0f, "fire").Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.25f, 0f, "Knocked")
            .Spawn(Ash, 1f, 2000, 1));

            // The Lich is the only entry with three Bases, tried in the order listed. Summon
            // passes 4f and "Skeleton", and its Recolor alpha of 0.55f is the lowest Recolor
            // alpha.
            L.Add(new FefMonsterDef { Id = "Lich", Name = "Lich", RaceBody = "Lich_m",
                Cr = "21", Kind = "Medium undead, any evil",
                Lore = "A wizard who traded death for undeath. It raises skeletons, freezes hearts with a look and casts spells of terrible power.",
                Bases = new[] { "Charred_Mage", "Skeleton_Poison", "Skeleton" },
                Faction = FUndead, Health = 6000, DamageMult = 1.4f, Scale = 1.15f,
                Recolor = new Color(0.42f, 0.38f, 0.44f, 0.55f), Emission = C(0.28f, 0.12f, 0.45f),
                Mods = "poison:Immune,frost:Resistant,lightning:Resistant,physical:Resistant,spirit:Weak", SaveDC = 20,
                Drops = new[] { "Coins:300:600:100", "Ruby:3:6:100", "AmberPearl:3:6:100" } }
            .El("frost").Ab(MonAb.Summon, 4f, 0f, "Skeleton").Ab(MonAb.FrightfulPresence, 0f, 0f, "Paralyzed")
            .Ab(MonAb.Rider, 40f, 0f, "frost").Ab(MonAb.OnHitEffect, 0.3f, 0f, "Drained")
            .Ab(MonAb.Blink)
            .Spawn(Ash, 0.3f, 3000, 1, true, 1, 1, 1));

            // The Hydra's SpeedMult of 0.35f is the lowest in the file, while its WalkSpeed and
            // RunSpeed are set separately. Regeneration 8f is paired with a "Frightened"
            // FrightfulPresence.
            L.Add(new FefMonsterDef { Id = "Hydra", Name = "Hydra",
                Cr = "8", Kind = "Huge monstrosity, unaligned",
                Lore = "A reptile with five snapping heads. Cut one off and two grow back, unless the stump is burned.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = FForest, Health = 1600, DamageMult = 1.4f, Scale = 1.7f, SpeedMult = 0.35f,
                WalkSpeed = 0.9f, RunSpeed = 1.56f, Tint = C(0.35f, 0.5f, 0.38f),
                Mods = "poison:Resistant", Drops = new[] { "Coins:60:140:100", "Guck:2:5:100" } }
            .Ab(MonAb.Regeneration, 8f).Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
            .Spawn(Swamp, 0.8f, 2400, 1));

            // The Chimera is the only entry that sets Voice and DropIdles. Both are plain
            // comma-separated strings: "Lox,Troll", and four idle names. Nothing in this class
            // splits them.
            L.Add(new FefMonsterDef { Id = "Chimera", Name = "Chimera",
                Cr = "6", Kind = "Large monstrosity, chaotic evil",
                Lore = "A lion with a goat's head rising from its back and a dragon's head beside its own. All three are hungry.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 900, DamageMult = 1.5f, Scale = 1.5f,
                Tint = C(0.85f, 0.65f, 0.38f), Mods = "fire:Resistant",
                Voice = "Lox,Troll", DropIdles = "howl,hawl,lick,scratch",
                Drops = new[] { "Coins:40:100:100", "WolfPelt:2:4:100", "WolfFang:1:3:100" } }
            .El("fire").Ab(MonAb.Rider, 20f, 0f, "fire").Ab(MonAb.FirstStrike, 1.4f)
            .Spawn(Mountain, 1f, 1800, 1));

            // The Manticore matches the Gryphon's WalkSpeed and RunSpeed (1.35f and 3.6f). Its
            // ability chain is FirstStrike 1.5f and a 10f poison Rider.
            L.Add(new FefMonsterDef { Id = "Manticore", Name = "Manticore",
                Cr = "3", Kind = "Large monstrosity, lawful evil",
                Lore = "A lion's body, a bat's wings and a tail bristling with spikes it can fling. It bargains, then eats you anyway.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 450, DamageMult = 1.2f, Scale = 1.35f,
                WalkSpeed = 1.35f, RunSpeed = 3.6f,
                Tint = C(0.72f, 0.45f, 0.3f),
                Drops = new[] { "Coins:25:60:100", "WolfPelt:1:3:100", "Needle:2:5:100" } }
            .Ab(MonAb.FirstStrike, 1.5f).Ab(MonAb.Rider, 10f, 0f, "poison")
            .Spawn(Mountain, 1.5f, 1500, 1));

            // The Medusa uses FUndead though its Kind says monstrosity. It combines "Petrified" at
            // 0.35f, a "Slowed" FrightfulPresence and a 12f poison Rider.
            L.Add(new FefMonsterDef { Id = "Medusa", Name = "Medusa", RaceBody = "Medusa_f",
                Cr = "6", Kind = "Medium monstrosity, lawful evil",
                Lore = "Snakes for hair and a gaze that turns flesh to stone. Look at her shield's reflection, not at her.",
                Bases = new[] { "Draugr", "Skeleton" },
                Faction = FUndead, Health = 650, DamageMult = 1.3f, Scale = 1f,
                Tint = C(0.55f, 0.7f, 0.5f), Mods = "poison:Resistant", SaveDC = 14,
                Drops = new[] { "Coins:50:120:100" } }
            .Ab(MonAb.OnHitEffect, 0.35f, 0f, "Petrified").Ab(MonAb.FrightfulPresence, 0f, 0f, "Slowed")
            .Ab(MonAb.Rider, 12f, 0f, "poison")
            .Spawn(Swamp, 0.8f, 2000, 1));

            // The Roc's Scale of 3.2f is the largest in the catalogue. Its Spawn uses 0.4f and
            // 3600, tied with the Water Elemental's 3600 and the Aboleth's 0.4f.
            L.Add(new FefMonsterDef { Id = "Roc", Name = "Roc",
                Cr = "11", Kind = "Gargantuan monstrosity, unaligned",
                Lore = "A bird big enough to carry off a mammoth. Its shadow alone scatters the herds.",
                Bases = new[] { "Volture", "Hatchling" },
                Faction = FMountain, Health = 3000, DamageMult = 2.2f, Scale = 3.2f,
                Tint = C(0.6f, 0.45f, 0.3f), Drops = new[] { "Coins:100:250:100", "Feathers:10:20:100" } }
            .Ab(MonAb.FirstStrike, 2f).Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
            .Ab(MonAb.Siege)
            .Spawn(Mountain, 0.4f, 3600, 1, false, 1, 1, 2));

            // The Gryphon and the Gryphon Steed below share Bases, WalkSpeed, RunSpeed and Tint.
            // The Gryphon alone gets a Spawn call and FirstStrike.
            L.Add(new FefMonsterDef { Id = "Gryphon", Name = "Gryphon",
                Cr = "2", Kind = "Large monstrosity, unaligned",
                Lore = "An eagle's head and wings on a lion's body. Raised from the egg, it makes a loyal steed.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 320, DamageMult = 1.1f, Scale = 1.3f,
                WalkSpeed = 1.35f, RunSpeed = 3.6f, Tint = C(0.85f, 0.7f, 0.45f),
                Drops = new[] { "Coins:15:40:100", "Feathers:3:6:100", "WolfPelt:1:2:100" } }
            .Ab(MonAb.FirstStrike, 1.3f)
            .Spawn(Mountain, 2f, 1200, 2));

            // The Gryphon Steed has no fluent chain, so it has no Spawn, Ab or Tier call. Drops is
            // an explicit empty array, where other entries without loot leave Drops unset.
            L.Add(new FefMonsterDef { Id = "GryphonSteed", Name = "Gryphon Steed",
                Cr = "2", Kind = "Large monstrosity, unaligned",
                Lore = "A gryphon raised from the egg and called to a paladin's side. It carries its rider into the sky.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 400, DamageMult = 1.1f, Scale = 1.7f, SpeedMult = 1.2f,
                WalkSpeed = 1.35f, RunSpeed = 3.6f, Tint = C(0.85f, 0.7f, 0.45f),
                Drops = new string[0] });

            // This lore is replaced in Remodel after FefCreatureDrops.AddOwnParts has run. Any
            // code that reads the Hippogriff's Lore during that call sees this shorter text. The
            // Hippogriff has no Ab calls.
            L.Add(new FefMonsterDef { Id = "Hippogriff", Name = "Hippogriff",
                Cr = "1", Kind = "Large monstrosity, unaligned",
                Lore = "Half eagle, half horse: proud, skittish, and fast on the wing. Patience and a handful of berries can win one over - and a saddle makes it a mount that flies.",
                Bases = new[] { "Boar", "Deer" },
                Faction = FForest, Health = 190, DamageMult = 1f, Scale = 1f,
                WalkSpeed = 1.6f, RunSpeed = 4.5f, Tint = C(0.8f, 0.72f, 0.6f),
                Drops = new[] { "Coins:8:25:100", "Feathers:2:5:100", "DeerHide:1:2:100" } }
            .Spawn(Meadows, 1.5f, 1200, 2));

            // The Harpy is the last inline entry. Everything added after this point comes from
            // FefEpicBosses.Add and the batch methods.
            L.Add(new FefMonsterDef { Id = "Harpy", Name = "Harpy", RaceBody = "Harpy_f",
                Cr = "1", Kind = "Medium monstrosity, chaotic evil",
                Lore = "A vulture-winged hag whose song lures travellers off the cliff path.",
                Bases = new[] { "Fenring", "Draugr" },
                Faction = FMountain, Health = 160, DamageMult = 0.9f, Scale = 0.75f,
                Tint = C(0.7f, 0.6f, 0.55f), Drops = new[] { "Coins:8:25:100", "Feathers:2:5:100" } }
            .Ab(MonAb.OnHitEffect, 0.25f, 0f, "Charmed")
            .Spawn(Mountain, 2f, 1200, 3, false, 1, 2, 3));

            // Receives the list after the inline entries and before any batch. Anything it appends
            // lands between the Harpy and the Pseudodragon.
            FefEpicBosses.Add(L);
            // Each batch gets the same list and appends to it in place. Running them in the array
            // order keeps the resulting positions in All stable between runs.
            foreach (Action<List<FefMonsterDef>> batch in Batches())
            {
                batch(L);
            }
            // Runs after every source has added its entries, so its Id lookups can reach
            // definitions from the inline block, FefEpicBosses and all seven batches.
            Remodel(L);
            // The same list object becomes All. Later edits through All are visible to every
            // reader of that field.
            return L;
        }

        /// <summary>
        /// Returns the first def whose Id equals id, or null when none does. That is List.Find's
        /// result when nothing matches. With duplicate Ids, the earliest entry in list order wins.
        /// </summary>
        private static FefMonsterDef Find(List<FefMonsterDef> L, string id)
        {
            // The == comparison on strings is ordinal and case-sensitive, so "hippogriff" would
            // not match "Hippogriff".
            return L.Find(delegate (FefMonsterDef d) { return d.Id == id; });
        }

        /// <summary>
        /// Post-build pass over the full list. It first lets FefCreatureDrops.AddOwnParts work on
        /// every entry, then edits one def found by Id.
        /// </summary>
        private static void Remodel(List<FefMonsterDef> L)
        {
            // Called before the lore change below, so it works with the Hippogriff's inline lore
            // rather than the replacement.
            FefCreatureDrops.AddOwnParts(L);

            // If no entry has the Id "Hippogriff", Find returns null and the null check skips the
            // edit instead of throwing during type initialisation.
            FefMonsterDef hippogriff = Find(L, "Hippogriff");
            // The replacement keeps the inline lore's first and last sentences and inserts a
            // middle sentence about bolting into the sky. Changing the inline text alone has no
            // effect on the final Lore.
            if (hippogriff != null) hippogriff.Lore = "Half eagle, half horse: proud, skittish, and fast on the wing. Startle one and it bolts into the sky, to land far off or perch on the high ground. Patience and a handful of berries can win one over - and a saddle makes it a mount that flies.";
        }

        /// <summary>
        /// Assigned by the static initialiser, so Build runs once, no later than the first read of
        /// All. If Build throws, the runtime reports a TypeInitializationException and the type
        /// stays unusable. Readonly fixes only the field's reference; the list and the defs inside
        /// it can still be changed, as Remodel does.
        /// </summary>
        public static readonly List<FefMonsterDef> All = Build();
    }
}
