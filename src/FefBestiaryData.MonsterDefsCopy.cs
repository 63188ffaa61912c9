/*
 * Builds, once, the fixed table of creature definitions that this class exposes through All. Build
 * fills a list in source order: each entry is a FefMonsterDef object initializer that sets body
 * names, numbers, colors, damage-modifier text and drop strings. Almost every entry then chains
 * calls to Ab, El and Spawn on that result before l.Add takes it. The finished list goes to
 * FefEpicBosses.Add and is then returned, so whatever that call does to the list is in place
 * before All is assigned. The private constants only alias game enum values to keep entries short,
 * and C turns three floats into a Unity Color.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Bestiary data + registration.
    ///
    /// Creatures from the 5e-derived SRD, converted for a building-and-survival mod. Each one is
    /// built on a vanilla body and given its health, damage, scale, tint, damage modifiers, drops,
    /// abilities and a spawn rule for its biome.
    /// </summary>
    public static class FefBestiaryData
    {
        /// <summary>
        /// Compile-time aliases for Heightmap.Biome values, used as the first argument to Spawn.
        /// Each one equals the enum member it names. An entry that spells out
        /// Heightmap.Biome.BlackForest or Heightmap.Biome.AshLands therefore passes exactly the
        /// same value as Forest or Ash would.
        /// </summary>
        private const Heightmap.Biome Meadows = Heightmap.Biome.Meadows, Forest = Heightmap.Biome.BlackForest,
            Swamp = Heightmap.Biome.Swamp, Mountain = Heightmap.Biome.Mountain, Plains = Heightmap.Biome.Plains,
            Mist = Heightmap.Biome.Mistlands, Ash = Heightmap.Biome.AshLands, North = Heightmap.Biome.DeepNorth;

        /// <summary>
        /// Aliases for Character.Faction values assigned to Faction. Entries that spell the member
        /// out in full, such as Character.Faction.MountainMonsters or PlainsMonsters, get the same
        /// value as the alias. Faction is set separately from the Spawn biome, so an entry can pair
        /// FForest with the Swamp biome, as Giant Frog and Hydra do.
        /// </summary>
        private const Character.Faction FForest = Character.Faction.ForestMonsters, FUndead = Character.Faction.Undead,
            FMountain = Character.Faction.MountainMonsters, FPlains = Character.Faction.PlainsMonsters,
            FMist = Character.Faction.MistlandsMonsters, FDemon = Character.Faction.Demon;

        /// <summary>
        /// Unity's three-argument Color constructor sets alpha to 1 and does not clamp, so every
        /// color built here is opaque. Components above 1, such as Polar Bear's 1.3 tint or Fire
        /// Elemental's 1.5 emission, reach the def unchanged. Transparency comes only from the
        /// separate Alpha property.
        /// </summary>
        private static Color C(float r, float g, float b) { return new Color(r, g, b); }

        /// <summary>
        /// Builds a fresh list each time it runs; within this class only the All initializer calls
        /// it. Entries are appended in source order, and that order is the order of All: small
        /// vermin first, then forest, swamp, mountain, plains, mist and ash groups, and finally a
        /// mixed group spread over several biomes. For each entry the object initializer runs
        /// first, then the chained calls are evaluated left to right, and only the final result is
        /// passed to l.Add.
        /// </summary>
        private static List<FefMonsterDef> Build()
        {
            // Collects every entry. The first entry, Kobold, shows the full shape. It has two body
            // names in Bases, three drop strings, two Ab calls with no extra numbers, and a Spawn
            // call with the nine arguments every spawning entry passes: a biome, two floats, an
            // int, a bool, three ints and a final bool.
            List<FefMonsterDef> l = new List<FefMonsterDef>();

            // ---- Small / mundane vermin -------------------------------------------

            l.Add(new FefMonsterDef { Id = "Kobold", Name = "Kobold", Cr = "1/8",
                Kind = "Small humanoid (dragon-kin), lawful evil",
                Lore = "Small, scaly trap-makers that swarm anyone who wanders too near their warrens. Weak alone, dangerous in packs, and they hate the sun.",
                Bases = new[] { "Goblin", "Greyling" },
                Faction = FForest, Health = 25, DamageMult = 0.12f, Scale = 0.55f,
                Tint = C(0.85f, 0.45f, 0.3f),
                Drops = new[] { "Coins:2:8:80", "LeatherScraps:1:2:60", "Flint:1:2:40" } }
                .Ab(MonAb.PackTactics).Ab(MonAb.SunlightSensitivity)
                .Spawn(Meadows, 12f, 600f, 3, true, 2, 4, 2, false));

            // Giant Rat is one of four entries that call Ab with MonAb.Rider without any El call;
            // the others are Stirge, Manticore and Medusa. Its Drops mix unprefixed names with an
            // FEF_SRD_ name in one array. Every drop string in the table is a name followed by
            // three colon-separated numbers. In each, the first number is never above the second
            // and the last never above 100.
            l.Add(new FefMonsterDef { Id = "GiantRat", Name = "Giant Rat", Cr = "1/8",
                Kind = "Small beast, unaligned",
                Lore = "A rat the size of a dog. It hunts in packs and its bite can fester.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 20, DamageMult = 0.7f, Scale = 0.55f, SpeedMult = 1.2f,
                Tint = C(0.35f, 0.33f, 0.32f),
                Drops = new[] { "LeatherScraps:1:1:70", "RawMeat:0:1:40", "FEF_SRD_RatWhisker:1:2:60" } }
                .Ab(MonAb.PackTactics).Ab(MonAb.Rider, 2, 0, "poison")
                .Spawn(Meadows, 10f, 600f, 3, true, 2, 3, 2, false));

            // No Tint is set, so Tint keeps whatever default FefMonsterDef gives it; Giant Frog is
            // the only other entry that omits it. El("poison") comes before a Rider call with the
            // same element string. Every El entry follows this pairing except Magmin.
            l.Add(new FefMonsterDef { Id = "GiantPoisonousSnake", Name = "Giant Poisonous Snake", Cr = "1/4",
                Kind = "Medium beast, unaligned",
                Lore = "A snake as long as a man is tall. It strikes from the grass and its venom burns in the blood.",
                Bases = new[] { "Neck", "Boar" },
                Faction = FForest, Health = 22, DamageMult = 0.6f, Scale = 0.9f, SpeedMult = 1.1f,
                Drops = new[] { "LeatherScraps:1:2:70", "RawMeat:0:1:40", "FEF_SRD_VenomGland:1:1:60" } }
                .El("poison").Ab(MonAb.Rider, 4, 0, "poison")
                .Spawn(Meadows, 8f, 700f, 2, false, 1, 1, 2, false));

            // Twig Blight has no Ab or El call, only Spawn. Its character rests on the Mods
            // string, a comma-separated list of damage-type and level pairs. Mummy is the only
            // other entry that marks fire as VeryWeak.
            l.Add(new FefMonsterDef { Id = "TwigBlight", Name = "Twig Blight", Cr = "1/8",
                Kind = "Small plant, neutral evil",
                Lore = "A clump of dead sticks that walks. It stands perfectly still among brush, then lashes out. Burns easily.",
                Bases = new[] { "Greyling" },
                Faction = FForest, Health = 20, DamageMult = 1, Scale = 0.8f,
                Tint = C(0.45f, 0.35f, 0.25f),
                Mods = "fire:VeryWeak,pierce:Resistant",
                Drops = new[] { "Wood:1:3:100", "Resin:1:2:50" } }
                .Spawn(Meadows, 12f, 600f, 3, true, 1, 3, 2, false));

            // Stirge has the smallest Health in the table, 12. It is the only entry that passes
            // two numbers to MonAb.BloodDrain (1 and 0). Specter, Wight and Vampire Spawn each
            // pass a single number: 0.5, 0.4 and 0.5.
            l.Add(new FefMonsterDef { Id = "Stirge", Name = "Stirge", Cr = "1/8",
                Kind = "Tiny beast, unaligned",
                Lore = "A bat-winged bloodsucker with a needle nose. It latches on and drinks until it is full.",
                Bases = new[] { "Bat", "Deathsquito" },
                Faction = FForest, Health = 12, DamageMult = 0.6f, Scale = 0.9f,
                Tint = C(0.9f, 0.35f, 0.3f),
                Drops = new[] { "Bloodbag:0:1:30", "FEF_SRD_StirgeProboscis:1:1:50" } }
                .Ab(MonAb.BloodDrain, 1, 0).Ab(MonAb.Rider, 2, 0, "poison")
                .Spawn(Meadows, 8f, 700f, 2, true, 1, 3, 2, false));

            // ---- Low-CR hostiles ---------------------------------------------------

            l.Add(new FefMonsterDef { Id = "Goblin", Name = "Goblin", Cr = "1/4",
                Kind = "Small humanoid (goblinoid), neutral evil",
                Lore = "Quick, cruel little raiders who strike and slip away before you can answer.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 45, DamageMult = 0.22f, Scale = 0.75f, SpeedMult = 1.15f,
                Tint = C(0.55f, 0.85f, 0.45f),
                Drops = new[] { "Coins:4:12:60", "LeatherScraps:1:2:50", "CopperOre:0:1:20" } }
                .Ab(MonAb.PackTactics)
                .Spawn(Heightmap.Biome.BlackForest, 10f, 600f, 3, false, 2, 4, 3, false));

            // Like Goblin before it and Gnoll after it, Hobgoblin passes
            // Heightmap.Biome.BlackForest in full to Spawn, which is the same value the other
            // forest entries pass through Forest. Its Mods string names only slash, at
            // SlightlyResistant.
            l.Add(new FefMonsterDef { Id = "Hobgoblin", Name = "Hobgoblin", Cr = "1/2",
                Kind = "Medium humanoid (goblinoid), lawful evil",
                Lore = "Disciplined soldiers of the goblin tribes. They fight in formation and punish anyone who stands next to their allies.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 80, DamageMult = 0.3f, Scale = 0.95f,
                Tint = C(0.95f, 0.5f, 0.3f),
                Mods = "slash:SlightlyResistant",
                Drops = new[] { "Coins:6:18:60", "Bronze:0:1:15", "TinOre:0:2:30" } }
                .Ab(MonAb.PackTactics)
                .Spawn(Heightmap.Biome.BlackForest, 8f, 700f, 3, false, 2, 3, 3, false));

            // Bases lists GoblinBrute before Goblin, the same two names in the same order as Orc.
            // FirstStrike numbers across the table run from Gryphon's 1.3f to Bulette's 2.2f;
            // Bugbear's 2f sits near the top, shared with Minotaur and Roc.
            l.Add(new FefMonsterDef { Id = "Bugbear", Name = "Bugbear", Cr = "1",
                Kind = "Medium humanoid (goblinoid), chaotic evil",
                Lore = "Hairy, hulking ambushers. The first blow from the shadows is the one that hurts.",
                Bases = new[] { "GoblinBrute", "Goblin" },
                Faction = FForest, Health = 130, DamageMult = 0.2f, Scale = 0.8f,
                Tint = C(0.6f, 0.45f, 0.3f),
                Drops = new[] { "Coins:10:30:90", "DeerHide:1:3:70" } }
                .Ab(MonAb.FirstStrike, 2f)
                .Spawn(Forest, 6f, 800f, 1, true, 1, 1, 3, false));

            // Gnoll chains PackTactics then FirstStrike 1.5f, evaluated in that written order. Its
            // Spawn passes 4 as the int after the two floats. No other entry passes 4 there; the
            // rest pass 1, 2 or 3.
            l.Add(new FefMonsterDef { Id = "Gnoll", Name = "Gnoll", Cr = "1/2",
                Kind = "Medium humanoid (gnoll), chaotic evil",
                Lore = "Hyena-headed marauders that live only to hunt. Where one gnoll is seen, the pack is close.",
                Bases = new[] { "Goblin" },
                Faction = FForest, Health = 70, DamageMult = 0.3f, Scale = 1.0f, SpeedMult = 1.1f,
                Tint = C(0.95f, 0.8f, 0.45f),
                Drops = new[] { "Coins:5:20:80", "LeatherScraps:1:3:70", "BoneFragments:1:2:50" } }
                .Ab(MonAb.PackTactics).Ab(MonAb.FirstStrike, 1.5f)
                .Spawn(Heightmap.Biome.BlackForest, 8f, 700f, 4, false, 2, 4, 3, false));

            // Orc's FirstStrike of 1.6f is above Gnoll's 1.5f and below Bugbear's 2f. Its
            // DamageMult of 0.18f is lower than Goblin's 0.22f and Hobgoblin's 0.3f, even though
            // its Health of 90 is higher than both.
            l.Add(new FefMonsterDef { Id = "Orc", Name = "Orc", Cr = "1/2",
                Kind = "Medium humanoid (orc), chaotic evil",
                Lore = "Savage raiders who charge headlong into battle.",
                Bases = new[] { "GoblinBrute", "Goblin" },
                Faction = FForest, Health = 90, DamageMult = 0.18f, Scale = 0.8f, SpeedMult = 1.15f,
                Tint = C(0.55f, 0.65f, 0.5f),
                Drops = new[] { "Coins:8:25:90", "CopperOre:0:2:30", "DeerHide:0:2:40", "FEF_SRD_OrcTusk:1:2:50" } }
                .Ab(MonAb.FirstStrike, 1.6f)
                .Spawn(Forest, 6f, 800f, 2, false, 1, 3, 3, false));

            // Dire Wolf is the first entry whose Spawn ends with true; only Winter Wolf, Werewolf,
            // Worg, Bulette and Hell Hound also do. OnHitEffect takes a float, a zero and a
            // condition name. Here it is 0.15f with Knocked, the same pair Worg uses.
            l.Add(new FefMonsterDef { Id = "DireWolf", Name = "Dire Wolf", Cr = "1",
                Kind = "Large beast, unaligned",
                Lore = "A huge forest wolf. It hunts in packs and drags its prey to the ground.",
                Bases = new[] { "Wolf" },
                Faction = FForest, Health = 90, DamageMult = 0.8f, Scale = 1.2f,
                Tint = C(0.6f, 0.48f, 0.38f),
                Drops = new[] { "WolfPelt:1:1:60", "WolfFang:0:1:30", "RawMeat:1:2:80" } }
                .Ab(MonAb.PackTactics).Ab(MonAb.OnHitEffect, 0.15f, 0, "Knocked")
                .Spawn(Forest, 6f, 800f, 3, true, 2, 3, 3, true));

            // Giant Boar and Zombie are the only entries with MonAb.UndeadFortitude. Its
            // DamageMult of 2.2f sits between Giant Rat's 0.7f and Wereboar's 2.5f, the other
            // entries whose only base is Boar.
            l.Add(new FefMonsterDef { Id = "GiantBoar", Name = "Giant Boar", Cr = "2",
                Kind = "Large beast, unaligned",
                Lore = "A boar as big as a cart horse that keeps charging long after it should be dead.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 160, DamageMult = 2.2f, Scale = 1.8f,
                Tint = C(0.55f, 0.45f, 0.4f),
                Drops = new[] { "LeatherScraps:2:4:100", "RawMeat:2:4:100" } }
                .Ab(MonAb.FirstStrike, 1.5f).Ab(MonAb.UndeadFortitude)
                .Spawn(Forest, 5f, 900f, 1, false, 1, 1, 3, false));

            // Wereboar chains three Ab calls: Lycanthrope, Regeneration with 2 and 0, and
            // FirstStrike 1.5f. It is the first of three Lycanthrope entries, with Werewolf and
            // Werebear, and the only one of them that sets Emission.
            l.Add(new FefMonsterDef { Id = "Wereboar", Name = "Wereboar", Cr = "4",
                Kind = "Medium humanoid (shapechanger), neutral evil",
                Lore = "A cursed brute that turns into a tusked beast by night. Only silver or magic truly wounds it.",
                Bases = new[] { "Boar" },
                Faction = FForest, Health = 220, DamageMult = 2.5f, Scale = 1.6f,
                Tint = C(0.4f, 0.3f, 0.3f), Emission = C(0.25f, 0, 0),
                Drops = new[] { "Coins:15:40:100", "LeatherScraps:2:4:100", "Ruby:0:1:20" } }
                .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 2, 0).Ab(MonAb.FirstStrike, 1.5f)
                .Spawn(Forest, 3f, 1200f, 1, true, 1, 1, 3, false));

            // Bases names Bjorn then Troll, as Werebear and Polar Bear do. A Health of 300 is
            // paired with a low DamageMult of 0.45f. The only ability is OnHitEffect at 0.2f with
            // Knocked, the same value Adult White Dragon passes.
            l.Add(new FefMonsterDef { Id = "Owlbear", Name = "Owlbear", Cr = "3",
                Kind = "Large monstrosity, unaligned",
                Lore = "Part bear, part owl, all bad temper. It screeches, rears up and tears into anything that enters its territory.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = FForest, Health = 300, DamageMult = 0.45f, Scale = 1.0f,
                Tint = C(0.95f, 0.8f, 0.62f),
                Drops = new[] { "Feathers:2:5:100", "DeerHide:2:4:100", "Coins:10:30:60" } }
                .Ab(MonAb.OnHitEffect, 0.2f, 0, "Knocked")
                .Spawn(Forest, 3f, 1200f, 1, false, 1, 1, 3, false));

            // Cockatrice is the first entry to set SaveDC, at 11. Every entry that sets SaveDC
            // also calls OnHitEffect or FrightfulPresence; entries that don't set it leave SaveDC
            // at the FefMonsterDef default. Petrified appears in four entries: here at 0.35f, then
            // Gorgon, Basilisk and Medusa.
            l.Add(new FefMonsterDef { Id = "Cockatrice", Name = "Cockatrice", Cr = "1/2",
                Kind = "Small monstrosity, unaligned",
                Lore = "A ghastly rooster with a lizard's tail. Its peck can slowly turn flesh to stone.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = FForest, Health = 40, DamageMult = 0.2f, Scale = 0.5f,
                Tint = C(0.85f, 0.8f, 0.45f), SaveDC = 11,
                Drops = new[] { "Feathers:1:3:100", "Coins:3:10:50" } }
                .Ab(MonAb.OnHitEffect, 0.35f, 0, "Petrified")
                .Spawn(Forest, 5f, 900f, 2, false, 1, 1, 3, false));

            // Treant's Mods string has four pairs and is the only one that names chop, marking it
            // Weak. It is the first of eight MonAb.Siege entries; the others are Stone Giant,
            // Frost Giant, Earth Elemental, Hill Giant, Iron Golem, Fire Giant and Roc.
            l.Add(new FefMonsterDef { Id = "Treant", Name = "Treant", Cr = "9",
                Kind = "Huge plant, chaotic good",
                Lore = "An ancient tree that woke up. It guards the old woods and tears down anything built in them. Fire is its bane.",
                Bases = new[] { "Abomination", "Troll" },
                Faction = FForest, Health = 900, DamageMult = 0.6f, Scale = 1.1f, SpeedMult = 0.8f,
                Tint = C(0.55f, 0.7f, 0.45f),
                Mods = "fire:Weak,blunt:Resistant,pierce:Resistant,chop:Weak",
                Drops = new[] { "RoundLog:5:10:100", "ElderBark:3:6:100", "Resin:5:10:100", "Coins:30:80:100" } }
                .Ab(MonAb.Siege)
                .Spawn(Forest, 1.5f, 1800f, 1, false, 1, 1, 3, false));

            // Id is "Troll" while Name reads Green Troll. "Troll" is also the body name in Bases
            // here and in many giant entries, so the same string serves as both a def Id and a
            // body name, as "Goblin" does. Regeneration 15 is the largest Regeneration number; the
            // others are 2, 3, 4, 5 and 8.
            l.Add(new FefMonsterDef { Id = "Troll", Name = "Green Troll", Cr = "5",
                Kind = "Large giant, chaotic evil",
                Lore = "A green, rubbery giant whose wounds close as you watch. Burn it or melt it with acid, or it keeps coming.",
                Bases = new[] { "Troll" },
                Faction = FForest, Health = 700, DamageMult = 1.0f, Scale = 1.0f,
                Tint = C(0.55f, 0.85f, 0.5f),
                Drops = new[] { "TrollHide:3:6:100", "Coins:20:60:100" } }
                .Ab(MonAb.Regeneration, 15, 0)
                .Spawn(Forest, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Ogre uses the Troll body at Scale 0.75f, smaller than the Troll entry's 1.0f. Its
            // Health of 350 is half of Troll's 700. OnHitEffect Knocked at 0.25f matches Ettin,
            // Minotaur and Fire Giant.
            l.Add(new FefMonsterDef { Id = "Ogre", Name = "Ogre", Cr = "2",
                Kind = "Large giant, chaotic evil",
                Lore = "A dim, greedy brute that swings a club the size of a tree trunk.",
                Bases = new[] { "Troll" },
                Faction = FForest, Health = 350, DamageMult = 0.6f, Scale = 0.75f,
                Tint = C(0.9f, 0.75f, 0.6f),
                Drops = new[] { "TrollHide:1:3:100", "Coins:15:40:100", "Amber:0:1:30" } }
                .Ab(MonAb.OnHitEffect, 0.25f, 0, "Knocked")
                .Spawn(Forest, 3f, 1200f, 1, false, 1, 1, 3, false));

            // Rust Monster and Fire Elemental share Scale 2.4f, which only Roc's 3.2f exceeds.
            // Tick is listed before Boar in Bases. Rust Monster and Gray Ooze are the only two
            // entries with MonAb.Corrode.
            l.Add(new FefMonsterDef { Id = "RustMonster", Name = "Rust Monster", Cr = "1/2",
                Kind = "Medium monstrosity, unaligned",
                Lore = "A harmless-looking insect with feathery antennae. Its touch rusts metal, and it eats the flakes.",
                Bases = new[] { "Tick", "Boar" },
                Faction = FForest, Health = 80, DamageMult = 0.6f, Scale = 2.4f,
                Tint = C(0.9f, 0.5f, 0.25f),
                Drops = new[] { "IronScrap:0:2:30", "CopperOre:1:3:60", "TinOre:1:3:60" } }
                .Ab(MonAb.Corrode)
                .Spawn(Forest, 4f, 900f, 1, false, 1, 1, 3, false));

            // Zombie is the first FUndead entry. Its Mods pairing of poison:Immune with
            // spirit:Weak is repeated exactly by Ghoul. SpeedMult is set to 0.8f here; entries
            // without SpeedMult leave it at the FefMonsterDef default.
            l.Add(new FefMonsterDef { Id = "Zombie", Name = "Zombie", Cr = "1/4",
                Kind = "Medium undead, neutral evil",
                Lore = "A shambling corpse that just won't stay down. Fire or holy power finishes it.",
                Bases = new[] { "Draugr" },
                Faction = FUndead, Health = 70, DamageMult = 0.45f, Scale = 0.95f, SpeedMult = 0.8f,
                Tint = C(0.6f, 0.75f, 0.55f),
                Mods = "poison:Immune,spirit:Weak",
                Drops = new[] { "Entrails:1:2:80", "BoneFragments:1:2:50" } }
                .Ab(MonAb.UndeadFortitude)
                .Spawn(Forest, 8f, 700f, 3, true, 1, 3, 3, false));

            // Alpha 0.8f is set beside Tint because C always yields opaque colors. BloodDrain
            // takes one number here, 0.5f, followed by OnHitEffect Drained at 0.3f. The
            // physical:Resistant pair also appears for Will-o'-Wisp, Banshee, Shadow, Clay Golem,
            // Earth Elemental, Air Elemental, Fire Elemental and Lich.
            l.Add(new FefMonsterDef { Id = "Specter", Name = "Specter", Cr = "1",
                Kind = "Medium undead, chaotic evil",
                Lore = "The angry ghost of someone who died alone. Its touch drains life. Ordinary weapons pass through it.",
                Bases = new[] { "Wraith", "Ghost" },
                Faction = FUndead, Health = 60, DamageMult = 1.2f, Scale = 0.8f,
                Tint = C(0.5f, 0.5f, 0.7f), Alpha = 0.8f,
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:Weak",
                Drops = new[] { "Coins:5:15:60", "FEF_SRD_Ectoplasm:1:1:50" } }
                .Ab(MonAb.BloodDrain, 0.5f).Ab(MonAb.OnHitEffect, 0.3f, 0, "Drained")
                .Spawn(Forest, 4f, 900f, 1, true, 1, 1, 3, false));

            // Faction is set apart from the Spawn biome. Lizardfolk gets FUndead, like most Swamp
            // entries, while Giant Frog and Hydra use FForest there. poison:Resistant is its only
            // Mods pair.
            l.Add(new FefMonsterDef { Id = "Lizardfolk", Name = "Lizardfolk", Cr = "1/2",
                Kind = "Medium humanoid (lizardfolk), neutral",
                Lore = "Cold-blooded swamp hunters. They see everything as food, including you.",
                Bases = new[] { "Goblin" },
                Faction = FUndead, Health = 110, DamageMult = 0.45f, Scale = 1.0f,
                Tint = C(0.45f, 0.75f, 0.45f),
                Mods = "poison:Resistant",
                Drops = new[] { "Coins:10:30:90", "Guck:0:2:40", "Iron:0:1:15" } }
                .Ab(MonAb.PackTactics)
                .Spawn(Swamp, 8f, 700f, 3, false, 2, 3, 3, false));

            // SaveDC 10 is the lowest SaveDC in the table, shared with Ghast. OnHitEffect passes
            // 0.3f with Paralyzed, the same pair as Ghast. Lich passes Paralyzed to
            // FrightfulPresence instead.
            l.Add(new FefMonsterDef { Id = "Ghoul", Name = "Ghoul", Cr = "1",
                Kind = "Medium undead, chaotic evil",
                Lore = "A starving corpse-eater. Its claws leave victims stiff and helpless.",
                Bases = new[] { "Draugr" },
                Faction = FUndead, Health = 110, DamageMult = 0.8f, Scale = 0.9f, SpeedMult = 1.2f,
                Tint = C(0.7f, 0.75f, 0.7f),
                Mods = "poison:Immune,spirit:Weak", SaveDC = 10,
                Drops = new[] { "Entrails:1:3:100", "BoneFragments:1:3:60" } }
                .Ab(MonAb.OnHitEffect, 0.3f, 0, "Paralyzed")
                .Spawn(Swamp, 8f, 700f, 3, true, 1, 3, 3, false));

            // Ghast is the first of three MonAb.Aura entries, each passing two numbers and an
            // element. Here the values are 2 and 3 with poison, against 6 and 4 for Iron Golem and
            // 15 and 3.5f for Fire Elemental. Bases lists Draugr_Elite first with Draugr after it.
            l.Add(new FefMonsterDef { Id = "Ghast", Name = "Ghast", Cr = "2",
                Kind = "Medium undead, chaotic evil",
                Lore = "A ghoul's elder. The stink of the grave hangs around it thick enough to choke on.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FUndead, Health = 190, DamageMult = 0.7f, Scale = 0.95f,
                Tint = C(0.55f, 0.6f, 0.5f),
                Mods = "poison:Immune,spirit:Weak,frost:Resistant", SaveDC = 10,
                Drops = new[] { "Entrails:2:4:100", "Coins:10:30:80" } }
                .Ab(MonAb.OnHitEffect, 0.3f, 0, "Paralyzed").Ab(MonAb.Aura, 2, 3, "poison")
                .Spawn(Swamp, 5f, 900f, 1, true, 1, 1, 3, false));

            // Wight chains three Ab calls, ending with Summon 2, 0, "Draugr". That string is also
            // a body name several entries list in Bases. Lich is the only other Summon entry and
            // passes 4 with "Skeleton". SaveDC 13 matches Banshee and Gorgon.
            l.Add(new FefMonsterDef { Id = "Wight", Name = "Wight", Cr = "3",
                Kind = "Medium undead, neutral evil",
                Lore = "A dead warlord who still commands the lesser dead. Its touch drains the life from you.",
                Bases = new[] { "Draugr_Elite" },
                Faction = FUndead, Health = 260, DamageMult = 0.75f, Scale = 1.05f,
                Tint = C(0.55f, 0.55f, 0.65f), Emission = C(0, 0.25f, 0.4f),
                Mods = "poison:Immune,spirit:Weak,frost:Resistant,physical:SlightlyResistant",
                SaveDC = 13,
                Drops = new[] { "Coins:20:50:100", "Iron:1:2:50", "WitheredBone:0:1:25" } }
                .Ab(MonAb.BloodDrain, 0.4f).Ab(MonAb.OnHitEffect, 0.25f, 0, "Drained")
                .Ab(MonAb.Summon, 2, 0, "Draugr")
                .Spawn(Swamp, 3f, 1200f, 1, true, 1, 1, 3, false));

            // Vampire Spawn combines BloodDrain 0.5f, Regeneration 5 and SunlightSensitivity;
            // Kobold and Shadow are the only other SunlightSensitivity entries. SpeedMult 1.3f
            // ties Fire Elemental and is exceeded only by Air Elemental's 1.5f.
            l.Add(new FefMonsterDef { Id = "VampireSpawn", Name = "Vampire Spawn", Cr = "5",
                Kind = "Medium undead, neutral evil",
                Lore = "A vampire's thrall. Pale, fast and always thirsty. Its wounds close unless sunlight or fire reaches it.",
                Bases = new[] { "Draugr" },
                Faction = FUndead, Health = 240, DamageMult = 0.9f, Scale = 1.0f, SpeedMult = 1.3f,
                Tint = C(1, 0.9f, 0.9f), Emission = C(0.35f, 0, 0),
                Mods = "poison:Immune,physical:SlightlyResistant,spirit:Weak,fire:Weak",
                Drops = new[] { "Coins:20:60:100", "Ruby:0:1:35", "Bloodbag:1:2:80" } }
                .Ab(MonAb.BloodDrain, 0.5f).Ab(MonAb.Regeneration, 5, 0).Ab(MonAb.SunlightSensitivity)
                .Spawn(Swamp, 3f, 1200f, 1, true, 1, 1, 3, false));

            // Will-o'-Wisp's El and Rider both name lightning, and its Mods mark lightning Immune.
            // Flicker 3f is the largest Flicker number, ahead of Green Hag's 2.5f, Shadow's 1.5f
            // and Phase Spider's 1f.
            l.Add(new FefMonsterDef { Id = "WillOWisp", Name = "Will-o'-Wisp", Cr = "2",
                Kind = "Tiny undead, chaotic evil",
                Lore = "A floating light that lures travellers into the bog, then feeds on their last breath. It winks in and out of sight.",
                Bases = new[] { "Ghost", "Bat" },
                Faction = FUndead, Health = 70, DamageMult = 0.5f, Scale = 0.35f, SpeedMult = 1.2f,
                Tint = C(0.6f, 0.9f, 1), Emission = C(0.3f, 0.7f, 1),
                Mods = "physical:Resistant,poison:Immune,lightning:Immune",
                Drops = new[] { "Wisp:0:1:15", "Coins:5:15:60" } }
                .El("lightning").Ab(MonAb.Rider, 12, 0, "lightning").Ab(MonAb.Flicker, 3f)
                .Spawn(Swamp, 6f, 800f, 2, true, 1, 1, 3, false));

            // Banshee's FrightfulPresence call has no extra arguments, as do Adult White Dragon,
            // Mummy and Red Dragon Wyrmling. The six other FrightfulPresence entries pass 0, 0 and
            // a condition name. SaveDC 13 applies alongside OnHitEffect Drained at 0.25f.
            l.Add(new FefMonsterDef { Id = "Banshee", Name = "Banshee", Cr = "4",
                Kind = "Medium undead, chaotic evil",
                Lore = "The ghost of a proud elf maiden. Her wail can stop a heart; her very face fills the living with dread.",
                Bases = new[] { "Ghost", "Wraith" },
                Faction = FUndead, Health = 150, DamageMult = 2.0f, Scale = 1.1f,
                Tint = C(0.85f, 0.95f, 1), Alpha = 0.75f, Emission = C(0.2f, 0.3f, 0.35f),
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:Weak",
                SaveDC = 13,
                Drops = new[] { "Coins:15:40:100", "Silver:0:1:15", "FEF_SRD_Ectoplasm:1:2:60" } }
                .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.25f, 0, "Drained")
                .Spawn(Swamp, 2f, 1500f, 1, true, 1, 1, 3, false));

            // Tint C(0.08f, 0.08f, 0.1f) is the darkest tint in the table, and Shadow is the only
            // entry that marks spirit VeryWeak. Its chain runs OnHitEffect Weakened 0.4f,
            // SunlightSensitivity, then Flicker 1.5f. Green Hag is the other Weakened entry.
            l.Add(new FefMonsterDef { Id = "Shadow", Name = "Shadow", Cr = "1/2",
                Kind = "Medium undead, chaotic evil",
                Lore = "A living shadow that slides out of the dark and saps the strength from your arms.",
                Bases = new[] { "Wraith", "Ghost" },
                Faction = FUndead, Health = 70, DamageMult = 1.0f, Scale = 0.75f,
                Tint = C(0.08f, 0.08f, 0.1f), Alpha = 0.85f,
                Mods = "physical:Resistant,poison:Immune,frost:Resistant,spirit:VeryWeak",
                Drops = new[] { "Coal:1:3:60", "FEF_SRD_Ectoplasm:1:1:50" } }
                .Ab(MonAb.OnHitEffect, 0.4f, 0, "Weakened").Ab(MonAb.SunlightSensitivity).Ab(MonAb.Flicker, 1.5f)
                .Spawn(Swamp, 5f, 800f, 2, true, 1, 1, 3, false));

            // Giant Frog omits Tint and uses FForest while spawning in Swamp. OnHitEffect 0.12f
            // with Engulfed is the smallest OnHitEffect number in the table. Gelatinous Cube uses
            // the same name at 0.4f and Shambling Mound at 0.3f.
            l.Add(new FefMonsterDef { Id = "GiantFrog", Name = "Giant Frog", Cr = "1/4",
                Kind = "Medium beast, unaligned",
                Lore = "A bog frog big enough to swallow a goat. It lurks at the water's edge and lunges with its sticky tongue.",
                Bases = new[] { "Neck", "Boar" },
                Faction = FForest, Health = 30, DamageMult = 0.8f, Scale = 1.0f,
                Drops = new[] { "RawMeat:1:1:70", "Guck:0:1:30", "FEF_SRD_FrogTongue:1:1:60" } }
                .Ab(MonAb.OnHitEffect, 0.12f, 0, "Engulfed")
                .Spawn(Swamp, 8f, 700f, 2, false, 1, 2, 3, false));

            // Ochre Jelly is the only entry with MonAb.Split. El("poison") comes before both Split
            // and the poison Rider of 8. Its Mods mark poison Immune, as do the other two
            // Blob-bodied entries.
            l.Add(new FefMonsterDef { Id = "OchreJelly", Name = "Ochre Jelly", Cr = "2",
                Kind = "Large ooze, unaligned",
                Lore = "A yellow ooze that dissolves flesh. Cut it or shock it and it splits in two.",
                Bases = new[] { "Blob" },
                Faction = FUndead, Health = 140, DamageMult = 1.3f, Scale = 1.6f, SpeedMult = 0.7f,
                Tint = C(1, 0.75f, 0.2f),
                Mods = "lightning:Resistant,slash:Resistant,poison:Immune",
                Drops = new[] { "Ooze:1:3:100", "FEF_SRD_OozeResidue:1:2:60" } }
                .El("poison").Ab(MonAb.Split).Ab(MonAb.Rider, 8, 0, "poison")
                .Spawn(Swamp, 5f, 900f, 2, false, 1, 1, 3, false));

            // SpeedMult 0.6f ties Gelatinous Cube as the lowest SpeedMult in the table. Gray Ooze
            // has Corrode but no El or Rider call, unlike the other two Blob-bodied entries.
            l.Add(new FefMonsterDef { Id = "GrayOoze", Name = "Gray Ooze", Cr = "1/2",
                Kind = "Medium ooze, unaligned",
                Lore = "Looks like a puddle of wet stone until it moves. It eats through metal.",
                Bases = new[] { "Blob" },
                Faction = FUndead, Health = 80, DamageMult = 0.9f, Scale = 1.0f, SpeedMult = 0.6f,
                Tint = C(0.55f, 0.55f, 0.55f),
                Mods = "fire:Resistant,frost:Resistant,poison:Immune",
                Drops = new[] { "Ooze:1:2:100", "IronScrap:0:1:20", "FEF_SRD_OozeResidue:1:1:50" } }
                .Ab(MonAb.Corrode)
                .Spawn(Swamp, 6f, 800f, 2, false, 1, 1, 3, false));

            // The Drops initializer spans two source lines but is a single array of five strings.
            // Bases lists BlobElite before Blob. Alpha 0.55f is the second lowest Alpha, above
            // only Air Elemental's 0.5f.
            l.Add(new FefMonsterDef { Id = "GelatinousCube", Name = "Gelatinous Cube", Cr = "2",
                Kind = "Large ooze, unaligned",
                Lore = "A clear, quivering cube that scours dungeon halls. It swallows whatever it rolls over and digests it slowly.",
                Bases = new[] { "BlobElite", "Blob" },
                Faction = FUndead, Health = 260, DamageMult = 0.9f, Scale = 1.6f, SpeedMult = 0.6f,
                Tint = C(0.55f, 1, 0.9f), Alpha = 0.55f,
                Mods = "poison:Immune,lightning:Resistant", SaveDC = 12,
                Drops = new[] { "Ooze:2:4:100", "Coins:10:60:100", "Amber:0:2:40", "Iron:0:1:20",
                    "FEF_SRD_OozeResidue:1:3:70" } }
                .El("poison").Ab(MonAb.OnHitEffect, 0.4f, 0, "Engulfed").Ab(MonAb.Rider, 10, 0, "poison")
                .Spawn(Swamp, 3f, 1200f, 1, false, 1, 1, 3, false));

            // Shambling Mound is one of four MonAb.Absorb entries, each passing 0, 0 and an
            // element. Lightning is used here and for Flesh Golem, poison for Clay Golem and fire
            // for Iron Golem. Scale 0.45f on the Abomination body is well below Treant's 1.1f on
            // the same first base.
            l.Add(new FefMonsterDef { Id = "ShamblingMound", Name = "Shambling Mound", Cr = "5",
                Kind = "Large plant, unaligned",
                Lore = "A heap of rotting vines that crawls through the marsh and wraps its victims up. Lightning only makes it stronger.",
                Bases = new[] { "Abomination" },
                Faction = FUndead, Health = 500, DamageMult = 0.6f, Scale = 0.45f,
                Tint = C(0.35f, 0.45f, 0.25f),
                Mods = "fire:Resistant,frost:Resistant,poison:Resistant",
                Drops = new[] { "Guck:2:5:100", "Root:1:3:80", "Coins:15:40:100", "FEF_SRD_MoundSpores:1:2:60" } }
                .Ab(MonAb.Absorb, 0, 0, "lightning").Ab(MonAb.OnHitEffect, 0.3f, 0, "Engulfed")
                .Spawn(Swamp, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Clay Golem marks poison Immune in Mods and also passes poison to Absorb; the two are
            // independent settings on the def. Its Spawn floats, 1f and 1800f, match Stone Giant,
            // Frost Giant, Wyvern and Chimera.
            l.Add(new FefMonsterDef { Id = "ClayGolem", Name = "Clay Golem", Cr = "9",
                Kind = "Large construct, unaligned",
                Lore = "A figure of river clay given crude life. Acid mends it, and a blow from it can leave wounds that won't heal.",
                Bases = new[] { "StoneGolem" },
                Faction = FUndead, Health = 900, DamageMult = 0.45f, Scale = 0.75f,
                Tint = C(0.7f, 0.5f, 0.35f),
                Mods = "physical:Resistant,poison:Immune,spirit:Immune",
                Drops = new[] { "Stone:5:10:100", "Iron:1:3:60", "Coins:30:80:100" } }
                .Ab(MonAb.Absorb, 0, 0, "poison").Ab(MonAb.OnHitEffect, 0.3f, 0, "Drained")
                .Spawn(Swamp, 1f, 1800f, 1, false, 1, 1, 3, false));

            // Flesh Golem and Duergar are the only two entries with MonAb.Enlarge. Scale 1.35f
            // makes it the largest Draugr_Elite-first entry; Ghast, Wight, Animated Armor and
            // Mummy use 0.95f to 1.05f.
            l.Add(new FefMonsterDef { Id = "FleshGolem", Name = "Flesh Golem", Cr = "5",
                Kind = "Medium construct, neutral",
                Lore = "Stitched together from the bodies of the dead. Lightning restores it; it is slow to think and quick to rage.",
                Bases = new[] { "Draugr_Elite" },
                Faction = FUndead, Health = 450, DamageMult = 0.9f, Scale = 1.35f, SpeedMult = 0.85f,
                Tint = C(0.9f, 0.7f, 0.65f),
                Mods = "poison:Immune,physical:SlightlyResistant",
                Drops = new[] { "Entrails:3:6:100", "Coins:20:50:100" } }
                .Ab(MonAb.Absorb, 0, 0, "lightning").Ab(MonAb.Enlarge)
                .Spawn(Swamp, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Animated Armor has no Ab or El call. Its four Mods pairs set it apart: poison and
            // spirit Immune, pierce Resistant and blunt Weak.
            l.Add(new FefMonsterDef { Id = "AnimatedArmor", Name = "Animated Armor", Cr = "1",
                Kind = "Medium construct, unaligned",
                Lore = "An empty suit of plate that marches on its own. Poison and fear mean nothing to it.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = FUndead, Health = 160, DamageMult = 0.6f, Scale = 1.0f,
                Tint = C(0.75f, 0.78f, 0.85f),
                Mods = "poison:Immune,spirit:Immune,pierce:Resistant,blunt:Weak",
                Drops = new[] { "IronScrap:1:3:100", "Coins:5:20:80" } }
                .Spawn(Swamp, 4f, 900f, 1, false, 1, 1, 3, false));

            // Green Hag's chain of El plus four Ab calls is second in length only to Lich's, and
            // it shows each Ab form. Flicker takes one float; FrightfulPresence takes 0, 0 and
            // Charmed; OnHitEffect takes 0.3f and Weakened; Rider takes 10 and poison. Mods writes
            // fire:Normal explicitly, as Wyvern does for two types. Its Spawn passes 2 in the
            // eighth argument, where most entries outside Meadows pass 3.
            l.Add(new FefMonsterDef { Id = "GreenHag", Name = "Green Hag", Cr = "3",
                Kind = "Medium fey, neutral evil",
                Lore = "A crone of the bogs who wears a kindly face over a rotten one. She calls in voices she has stolen, walks unseen through the reeds, and her touch leaves a wasting curse.",
                Bases = new[] { "Greydwarf_Shaman", "DvergerMage" },
                Faction = FUndead, Health = 300, DamageMult = 3f, Scale = 1.35f,
                Tint = C(0.5f, 0.95f, 0.45f), Emission = C(0.02f, 0.08f, 0.02f),
                Mods = "fire:Normal,poison:Resistant",
                SaveDC = 12,
                Drops = new[] { "Coins:20:60:100", "Guck:1:3:80", "Bloodbag:1:2:60", "Thistle:1:3:50", "Amber:0:1:30" } }
                .El("poison").Ab(MonAb.Flicker, 2.5f).Ab(MonAb.FrightfulPresence, 0, 0, "Charmed").Ab(MonAb.OnHitEffect, 0.3f, 0, "Weakened").Ab(MonAb.Rider, 10, 0, "poison")
                .Spawn(Swamp, 1.5f, 1500f, 1, true, 1, 1, 2, false));

            // Winter Wolf names frost in both El and Rider. The Mods pair of frost:Immune with
            // fire:Weak recurs in Frost Giant and both white dragons, and Ice Mephit adds
            // poison:Immune to it. Emission stays small, 0.015 to 0.06 per component.
            l.Add(new FefMonsterDef { Id = "WinterWolf", Name = "Winter Wolf", Cr = "3",
                Kind = "Large monstrosity, neutral evil",
                Lore = "A clever, cruel wolf of the high snows. Its breath freezes and its bite chills to the bone.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 200, DamageMult = 1.1f, Scale = 1.35f,
                Tint = C(0.9f, 0.95f, 1), Emission = C(0.015f, 0.035f, 0.06f),
                Mods = "frost:Immune,fire:Weak",
                Drops = new[] { "WolfPelt:1:2:100", "WolfFang:1:2:60", "FreezeGland:1:2:80" } }
                .El("frost").Ab(MonAb.Rider, 15, 0, "frost")
                .Ab(MonAb.PackTactics)
                .Spawn(Mountain, 4f, 1000f, 2, false, 1, 2, 3, true));

            // Faction is written as Character.Faction.MountainMonsters, which is identical to
            // FMountain. Its only abilities are Lycanthrope and Regeneration 3. The final true in
            // Spawn is one of six, with Dire Wolf, Winter Wolf, Worg, Bulette and Hell Hound.
            l.Add(new FefMonsterDef { Id = "Werewolf", Name = "Werewolf", Cr = "3",
                Kind = "Medium humanoid (shapechanger), chaotic evil",
                Lore = "Cursed by the moon, it runs as a wolf-man through the night. Only silver or magic truly hurts it.",
                Bases = new[] { "Fenring", "Wolf" },
                Faction = Character.Faction.MountainMonsters, Health = 260, DamageMult = 0.8f, Scale = 0.95f,
                Tint = C(0.7f, 0.55f, 0.45f),
                Drops = new[] { "WolfPelt:1:2:100", "WolfClaw:1:2:60", "Coins:20:50:100" } }
                .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 3, 0)
                .Spawn(Mountain, 3f, 1200f, 1, true, 1, 1, 3, true));

            // Werebear's Regeneration 4 sits between Werewolf's 3 and Vampire Spawn's 5. It passes
            // false as Spawn's fifth argument, where the other two Lycanthrope entries, Wereboar
            // and Werewolf, pass true.
            l.Add(new FefMonsterDef { Id = "Werebear", Name = "Werebear", Cr = "5",
                Kind = "Large humanoid (shapechanger), neutral good",
                Lore = "A solitary soul who becomes a great bear. It wants to be left alone, and it can make that happen.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = Character.Faction.MountainMonsters, Health = 450, DamageMult = 0.9f, Scale = 1.2f,
                Tint = C(0.55f, 0.45f, 0.35f),
                Drops = new[] { "Coins:25:60:100", "WolfPelt:2:3:100" } }
                .Ab(MonAb.Lycanthrope).Ab(MonAb.Regeneration, 4, 0)
                .Spawn(Mountain, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Polar Bear has no Ab or El call. Every component of its Tint (1.3f, 1.3f, 1.35f) is
            // above 1, and C passes these through unchanged. frost:Resistant is its only Mods
            // pair.
            l.Add(new FefMonsterDef { Id = "PolarBear", Name = "Polar Bear", Cr = "2",
                Kind = "Large beast, unaligned",
                Lore = "A huge white bear of the snowfields. Deceptively quick.",
                Bases = new[] { "Bjorn", "Troll" },
                Faction = Character.Faction.MountainMonsters, Health = 380, DamageMult = 0.9f, Scale = 1.15f,
                Tint = C(1.3f, 1.3f, 1.35f), Mods = "frost:Resistant",
                Drops = new[] { "WolfPelt:2:4:100", "RawMeat:3:5:100" } }
                .Spawn(Mountain, 3f, 1200f, 1, false, 1, 1, 3, false));

            // Ettin's Health of 800 equals Earth Elemental's. Its single OnHitEffect uses Knocked
            // at 0.25f, matching Ogre, Minotaur and Fire Giant.
            l.Add(new FefMonsterDef { Id = "Ettin", Name = "Ettin", Cr = "4",
                Kind = "Large giant, chaotic evil",
                Lore = "A two-headed giant. The heads argue constantly, but one of them is always awake.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 800, DamageMult = 1.0f, Scale = 1.15f,
                Tint = C(0.7f, 0.65f, 0.6f),
                Drops = new[] { "TrollHide:3:5:100", "Coins:30:70:100", "Silver:0:2:30" } }
                .Ab(MonAb.OnHitEffect, 0.25f, 0, "Knocked")
                .Spawn(Mountain, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Stone Giant is the first giant to pair Siege with OnHitEffect Knocked, at 0.3f; Hill
            // Giant uses the same pair and value. Its Mods give pierce Resistant and slash
            // SlightlyResistant.
            l.Add(new FefMonsterDef { Id = "StoneGiant", Name = "Stone Giant", Cr = "7",
                Kind = "Huge giant, neutral",
                Lore = "A grey, reclusive giant of the high crags who hurls boulders at intruders.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1100, DamageMult = 1.1f, Scale = 1.45f,
                Tint = C(0.7f, 0.7f, 0.72f),
                Mods = "pierce:Resistant,slash:SlightlyResistant",
                Drops = new[] { "Stone:10:20:100", "Obsidian:2:5:80", "Coins:40:90:100" } }
                .Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.3f, 0, "Knocked")
                .Spawn(Mountain, 1f, 1800f, 1, false, 1, 1, 3, false));

            // Frost Giant's Rider of 20 is double White Dragon Wyrmling's 10 and matches Chimera's
            // and Phase Spider's. Its Health of 1300 equals Hill Giant's.
            l.Add(new FefMonsterDef { Id = "FrostGiant", Name = "Frost Giant", Cr = "8",
                Kind = "Huge giant, neutral evil",
                Lore = "A towering reaver of the frozen peaks with hair like icicles and a love of plunder.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 1300, DamageMult = 1.0f, Scale = 1.6f,
                Tint = C(0.8f, 0.88f, 0.98f), Emission = C(0.01f, 0.025f, 0.045f),
                Mods = "frost:Immune,fire:Weak",
                Drops = new[] { "FreezeGland:3:6:100", "Silver:1:3:80", "Coins:50:120:100", "TrollHide:2:4:100" } }
                .El("frost").Ab(MonAb.Rider, 20, 0, "frost")
                .Ab(MonAb.Siege)
                .Spawn(Mountain, 1f, 1800f, 1, false, 1, 1, 3, false));

            // Storm Giant names lightning in El, Rider and an Immune Mods pair. Its Rider of 30
            // matches Adult White Dragon's. Its Spawn floats, 0.5f and 2400f, are the same pair as
            // Iron Golem's.
            l.Add(new FefMonsterDef { Id = "StormGiant", Name = "Storm Giant", Cr = "13",
                Kind = "Huge giant, chaotic good",
                Lore = "A sea-blue giant of the highest peaks who speaks with thunder. Rarely hostile, never weak.",
                Bases = new[] { "Troll" },
                Faction = FMountain, Health = 2200, DamageMult = 1.3f, Scale = 1.8f,
                Tint = C(0.72f, 0.8f, 0.92f), Emission = C(0.03f, 0.06f, 0.12f),
                Mods = "lightning:Immune,frost:Resistant",
                Drops = new[] { "Thunderstone:1:1:60", "Silver:2:5:100", "Coins:80:200:100" } }
                .El("lightning").Ab(MonAb.Rider, 30, 0, "lightning")
                .Spawn(Mountain, 0.5f, 2400f, 1, false, 1, 1, 2, false));

            // White Dragon Wyrmling uses the Hatchling body at Scale 1.3f, the same as Red Dragon
            // Wyrmling. Its Tint goes slightly above 1 on green and blue, which C keeps as given.
            l.Add(new FefMonsterDef { Id = "WhiteDragonWyrmling", Name = "White Dragon Wyrmling", Cr = "2",
                Kind = "Medium dragon, chaotic evil",
                Lore = "A young white dragon: small, hungry and already vicious. Its breath is a blast of freezing air.",
                Bases = new[] { "Hatchling" },
                Faction = FMountain, Health = 200, DamageMult = 1.4f, Scale = 1.3f,
                Tint = C(1, 1.05f, 1.15f), Mods = "frost:Immune,fire:Weak",
                Drops = new[] { "FreezeGland:1:3:100", "Crystal:1:2:60", "Coins:20:50:100", "FEF_SRD_WhiteDragonScale:1:2:60" } }
                .El("frost").Ab(MonAb.Rider, 10, 0, "frost")
                .Spawn(Mountain, 3f, 1200f, 1, false, 1, 1, 3, false));

            // SaveDC 19 is second only to Lich's 20. Spawn's first float of 0.3f is the lowest,
            // shared with Lich, and its eighth argument of 1 is shared only with Iron Golem and
            // Lich. This is the only entry on the Dragon body, scaled at 0.55f, and its Health of
            // 3000 ties Iron Golem and Roc.
            l.Add(new FefMonsterDef { Id = "AdultWhiteDragon", Name = "Adult White Dragon", Cr = "13",
                Kind = "Huge dragon, chaotic evil",
                Lore = "A grown white dragon, lord of a glacier lair. Less cunning than its kin but savage and patient: it buries its kills in the ice to eat later, and its breath freezes a man where he stands.",
                Bases = new[] { "Dragon" },
                Faction = FMountain, Health = 3000, DamageMult = 0.6f, Scale = 0.55f,
                Tint = C(0.95f, 1.05f, 1.25f), Emission = C(0.04f, 0.1f, 0.18f),
                Mods = "frost:Immune,fire:Weak", SaveDC = 19,
                Drops = new[] { "FreezeGland:4:8:100", "Crystal:3:6:100", "Silver:2:5:80", "Coins:150:300:100", "FEF_SRD_WhiteDragonScale:3:6:100" } }
                .El("frost").Ab(MonAb.Rider, 30, 0, "frost")
                .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.2f, 0, "Knocked")
                .Spawn(Mountain, 0.3f, 3000f, 1, false, 1, 1, 1, false));

            // Ice Mephit is the first of three MonAb.DeathBurst entries, each passing a number, 3
            // and an element. The values are 20 with frost here, 60 with fire for Magmin and 50
            // with fire for Magma Mephit. Bases names Hatchling before Surtling.
            l.Add(new FefMonsterDef { Id = "IceMephit", Name = "Ice Mephit", Cr = "1/2",
                Kind = "Small elemental, neutral evil",
                Lore = "A spiteful little imp of living frost that bursts into shards when it dies.",
                Bases = new[] { "Hatchling", "Surtling" },
                Faction = FMountain, Health = 60, DamageMult = 0.8f, Scale = 0.6f,
                Tint = C(0.6f, 0.85f, 1.2f), Emission = C(0.2f, 0.4f, 0.6f),
                Mods = "frost:Immune,fire:Weak,poison:Immune",
                Drops = new[] { "FreezeGland:0:1:50", "Crystal:0:1:30" } }
                .El("frost").Ab(MonAb.Rider, 8, 0, "frost")
                .Ab(MonAb.DeathBurst, 20, 3, "frost")
                .Spawn(Mountain, 5f, 900f, 2, false, 1, 2, 3, false));

            // Earth Elemental and Gargoyle are the only entries that name pickaxe in Mods, both as
            // Weak. Here lightning is also Weak while physical is Resistant.
            l.Add(new FefMonsterDef { Id = "EarthElemental", Name = "Earth Elemental", Cr = "5",
                Kind = "Large elemental, neutral",
                Lore = "Living rock that grinds forward like a landslide and smashes stone walls apart.",
                Bases = new[] { "StoneGolem" },
                Faction = FMountain, Health = 800, DamageMult = 0.5f, Scale = 0.8f,
                Tint = C(0.6f, 0.5f, 0.4f),
                Mods = "physical:Resistant,poison:Immune,lightning:Weak,pickaxe:Weak",
                Drops = new[] { "Stone:10:20:100", "Crystal:0:2:40", "Coins:20:60:100" } }
                .Ab(MonAb.Siege)
                .Spawn(Mountain, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Air Elemental has the highest SpeedMult, 1.5f, and the lowest Alpha, 0.5f.
            // El("lightning") comes first, with OnHitEffect Knocked 0.4f between it and the
            // lightning Rider. Chained calls are evaluated in that written order.
            l.Add(new FefMonsterDef { Id = "AirElemental", Name = "Air Elemental", Cr = "5",
                Kind = "Large elemental, neutral",
                Lore = "A howling whirlwind with a will of its own. It batters and knocks down everything in its path.",
                Bases = new[] { "Wraith", "Ghost" },
                Faction = FMountain, Health = 350, DamageMult = 0.8f, Scale = 1.4f, SpeedMult = 1.5f,
                Tint = C(0.85f, 0.9f, 0.95f), Alpha = 0.5f,
                Mods = "physical:Resistant,poison:Immune,lightning:Resistant",
                Drops = new[] { "Feathers:2:5:100", "Coins:20:50:100", "FEF_SRD_EssenceOfAir:1:2:60" } }
                .El("lightning").Ab(MonAb.OnHitEffect, 0.4f, 0, "Knocked").Ab(MonAb.Rider, 10, 0, "lightning")
                .Spawn(Mountain, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Scale 0.33f is the smallest in the table. Clay Golem and Earth Elemental use the
            // same StoneGolem first base at 0.75f and 0.8f. FirstStrike 1.8f is its only ability.
            l.Add(new FefMonsterDef { Id = "Gargoyle", Name = "Gargoyle", Cr = "2",
                Kind = "Medium elemental, chaotic evil",
                Lore = "A stone statue that is not a statue. It waits, motionless, for something to walk past.",
                Bases = new[] { "StoneGolem", "Draugr" },
                Faction = FMountain, Health = 240, DamageMult = 0.8f, Scale = 0.33f,
                Tint = C(0.55f, 0.55f, 0.58f),
                Mods = "slash:Resistant,pierce:Resistant,poison:Immune,blunt:Weak,pickaxe:Weak",
                Drops = new[] { "Stone:3:6:100", "Obsidian:0:2:40", "Coins:10:30:80", "FEF_SRD_GargoyleHeart:1:1:50" } }
                .Ab(MonAb.FirstStrike, 1.8f)
                .Spawn(Mountain, 3f, 1200f, 2, false, 1, 1, 3, false));

            // Mid‑tier mounts and plains -----------------------------------------

            l.Add(new FefMonsterDef { Id = "Worg", Name = "Worg", Cr = "1/2",
                Kind = "Large monstrosity, neutral evil",
                Lore = "A wicked, clever wolf that goblins ride into battle.",
                Bases = new[] { "Wolf" },
                Faction = Character.Faction.PlainsMonsters, Health = 180, DamageMult = 1.4f, Scale = 1.3f, SpeedMult = 1.1f,
                Tint = C(0.35f, 0.32f, 0.3f),
                Drops = new[] { "WolfPelt:1:2:100", "WolfFang:1:2:60", "RawMeat:1:3:100" } }
                .Ab(MonAb.PackTactics).Ab(MonAb.OnHitEffect, 0.15f, 0, "Knocked")
                .Spawn(Plains, 5f, 900f, 3, true, 2, 3, 3, true));

            // Hill Giant spells its faction as Character.Faction.PlainsMonsters, as every entry in
            // this plains group does. It pairs Siege with OnHitEffect Knocked 0.3f, exactly like
            // Stone Giant.
            l.Add(new FefMonsterDef { Id = "HillGiant", Name = "Hill Giant", Cr = "5",
                Kind = "Huge giant, chaotic evil",
                Lore = "A lazy, gluttonous giant that raids farms for food and flattens anything in the way.",
                Bases = new[] { "Troll" },
                Faction = Character.Faction.PlainsMonsters, Health = 1300, DamageMult = 1.3f, Scale = 1.45f,
                Tint = C(0.95f, 0.8f, 0.65f),
                Drops = new[] { "TrollHide:3:5:100", "Barley:3:8:80", "Coins:40:100:100" } }
                .Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.3f, 0, "Knocked")
                .Spawn(Plains, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Minotaur chains FirstStrike 2f with OnHitEffect Knocked 0.25f. Bulette follows the
            // same two-call pattern with larger numbers, 2.2f and 0.3f. Bases pairs GoblinBrute
            // with Troll.
            l.Add(new FefMonsterDef { Id = "Minotaur", Name = "Minotaur", Cr = "3",
                Kind = "Large monstrosity, chaotic evil",
                Lore = "A bull-headed brute that lowers its horns and charges. It never gets lost.",
                Bases = new[] { "GoblinBrute", "Troll" },
                Faction = Character.Faction.PlainsMonsters, Health = 600, DamageMult = 0.8f, Scale = 1.3f, SpeedMult = 1.1f,
                Tint = C(0.6f, 0.45f, 0.35f),
                Drops = new[] { "LoxPelt:1:2:80", "Coins:25:60:100", "BlackMetalScrap:0:2:40" } }
                .Ab(MonAb.FirstStrike, 2f).Ab(MonAb.OnHitEffect, 0.25f, 0, "Knocked")
                .Spawn(Plains, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Gorgon and Bulette are the only entries on the Lox body, and both set pierce and
            // slash Resistant. OnHitEffect Petrified at 0.4f is the largest Petrified number,
            // shared with Basilisk.
            l.Add(new FefMonsterDef { Id = "Gorgon", Name = "Gorgon", Cr = "5",
                Kind = "Large monstrosity, unaligned",
                Lore = "A bull of iron plates. It snorts a green mist that turns flesh to stone.",
                Bases = new[] { "Lox" },
                Faction = Character.Faction.PlainsMonsters, Health = 1100, DamageMult = 0.9f, Scale = 0.85f,
                Tint = C(0.55f, 0.6f, 0.62f), Emission = C(0, 0.12f, 0.05f),
                Mods = "pierce:Resistant,slash:Resistant,poison:Immune", SaveDC = 13,
                Drops = new[] { "Iron:2:5:100", "LoxPelt:1:2:100", "Coins:30:80:100" } }
                .Ab(MonAb.OnHitEffect, 0.4f, 0, "Petrified").Ab(MonAb.FirstStrike, 1.5f)
                .Spawn(Plains, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Bulette is the only entry not built on a Wolf body whose Spawn ends with true.
            // FirstStrike 2.2f is the largest FirstStrike number in the table.
            l.Add(new FefMonsterDef { Id = "Bulette", Name = "Bulette", Cr = "5",
                Kind = "Large monstrosity, unaligned",
                Lore = "The land shark. It burrows under the fields and bursts up beneath its prey.",
                Bases = new[] { "Lox" },
                Faction = Character.Faction.PlainsMonsters, Health = 900, DamageMult = 1.1f, Scale = 0.75f, SpeedMult = 1.2f,
                Tint = C(0.5f, 0.6f, 0.75f),
                Mods = "pierce:Resistant,slash:Resistant",
                Drops = new[] { "LoxPelt:2:3:100", "Coins:30:70:100", "Obsidian:1:3:60" } }
                .Ab(MonAb.FirstStrike, 2.2f).Ab(MonAb.OnHitEffect, 0.3f, 0, "Knocked")
                .Spawn(Plains, 1.5f, 1500f, 1, false, 1, 1, 3, true));

            // Ankheg and Giant Spider are the only Webbed entries, and both pair it with
            // El("poison") and a poison Rider of 15. Bases names Seeker then Tick.
            l.Add(new FefMonsterDef { Id = "Ankheg", Name = "Ankheg", Cr = "2",
                Kind = "Large monstrosity, unaligned",
                Lore = "A giant burrowing insect that sprays acid and drags prey into its tunnel.",
                Bases = new[] { "Seeker", "Tick" },
                Faction = Character.Faction.PlainsMonsters, Health = 350, DamageMult = 1.1f, Scale = 0.95f,
                Tint = C(0.6f, 0.75f, 0.4f),
                Mods = "pierce:Resistant",
                Drops = new[] { "Chitin:1:3:80", "Coins:15:40:100", "Needle:1:3:60" } }
                .El("poison").Ab(MonAb.Rider, 15, 0, "poison").Ab(MonAb.OnHitEffect, 0.2f, 0, "Webbed")
                .Spawn(Plains, 3f, 1200f, 1, false, 1, 1, 3, false));

            // Basilisk and Medusa both pass Slowed to FrightfulPresence and pair it with
            // OnHitEffect Petrified. Basilisk's SaveDC of 12 is below Medusa's 14.
            l.Add(new FefMonsterDef { Id = "Basilisk", Name = "Basilisk", Cr = "3",
                Kind = "Medium monstrosity, unaligned",
                Lore = "An eight-legged reptile whose gaze turns the careless to stone. Its lair is full of very lifelike statues.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = Character.Faction.PlainsMonsters, Health = 420, DamageMult = 0.8f, Scale = 1.0f, SpeedMult = 0.8f,
                Tint = C(0.45f, 0.6f, 0.4f), SaveDC = 12,
                Drops = new[] { "Coins:20:50:100", "Obsidian:1:3:60" } }
                .Ab(MonAb.OnHitEffect, 0.4f, 0, "Petrified").Ab(MonAb.FrightfulPresence, 0, 0, "Slowed")
                .Spawn(Plains, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Mummy's four Mods pairs start with fire VeryWeak. Its chain is FrightfulPresence
            // with no extra arguments, then OnHitEffect Drained at 0.35f, the largest Drained
            // number. Specter, Wight, Banshee, Clay Golem and Lich also use Drained.
            l.Add(new FefMonsterDef { Id = "Mummy", Name = "Mummy", Cr = "3",
                Kind = "Medium undead, lawful evil",
                Lore = "A wrapped corpse raised to guard a tomb forever. Its glare freezes the heart and its touch rots the body. Fire is its bane.",
                Bases = new[] { "Draugr_Elite", "Draugr" },
                Faction = Character.Faction.PlainsMonsters, Health = 500, DamageMult = 1, Scale = 1.0f, SpeedMult = 0.75f,
                Tint = C(1.1f, 1.0f, 0.75f),
                Mods = "fire:VeryWeak,poison:Immune,physical:SlightlyResistant,spirit:Weak",
                SaveDC = 11,
                Drops = new[] { "LinenThread:2:5:80", "Coins:25:60:100", "Amber:1:2:60" } }
                .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.35f, 0, "Drained")
                .Spawn(Plains, 2f, 1500f, 1, true, 1, 1, 3, false));

            // Wyvern's Mods list frost:Normal and fire:Normal beside poison:Immune. Scale 2f is
            // the largest given to an entry whose first base is Hatchling, above the two
            // wyrmlings' 1.3f.
            l.Add(new FefMonsterDef { Id = "Wyvern", Name = "Wyvern", Cr = "6",
                Kind = "Large dragon, unaligned",
                Lore = "A two-legged dragon cousin with a scorpion's sting on its tail.",
                Bases = new[] { "Hatchling" },
                Faction = Character.Faction.PlainsMonsters, Health = 700, DamageMult = 1.6f, Scale = 2f,
                Tint = C(0.55f, 0.5f, 0.35f),
                Mods = "poison:Immune,frost:Normal,fire:Normal",
                Drops = new[] { "Coins:40:90:100", "Needle:3:6:100", "BlackMetalScrap:1:3:60", "FEF_SRD_WyvernStinger:1:1:50" } }
                .El("poison").Ab(MonAb.Rider, 25, 0, "poison")
                .Spawn(Plains, 1f, 1800f, 1, false, 1, 1, 3, false));

            // ---- Mists only: magic + undead ----------------------------------------

            l.Add(new FefMonsterDef { Id = "GiantSpider", Name = "Giant Spider", Cr = "1",
                Kind = "Large beast, unaligned",
                Lore = "A spider the size of a pony. It webs its prey, then bites.",
                Bases = new[] { "Seeker" },
                Faction = FMist, Health = 280, DamageMult = 1, Scale = 0.95f,
                Tint = C(0.25f, 0.22f, 0.22f),
                Drops = new[] { "Carapace:1:2:80", "Coins:15:40:100", "LinenThread:1:3:40", "FEF_SRD_SpiderSilk:2:4:70" } }
                .El("poison").Ab(MonAb.OnHitEffect, 0.35f, 0, "Webbed")
                .Ab(MonAb.Rider, 15, 0, "poison")
                .Spawn(Mist, 4f, 1000f, 2, false, 1, 1, 3, false));

            // Phase Spider and Lich are the only entries with MonAb.Blink, and Phase Spider also
            // has the smallest Flicker number, 1f. Both spiders use the Seeker body and
            // FEF_SRD_SpiderSilk drops, but only this one sets Emission and Alpha.
            l.Add(new FefMonsterDef { Id = "PhaseSpider", Name = "Phase Spider", Cr = "3",
                Kind = "Large monstrosity, unaligned",
                Lore = "A spider that steps sideways out of the world and reappears behind you.",
                Bases = new[] { "Seeker" },
                Faction = FMist, Health = 320, DamageMult = 1.1f, Scale = 1.0f,
                Tint = C(0.6f, 0.45f, 0.9f), Emission = C(0.15f, 0.05f, 0.3f), Alpha = 0.85f,
                Drops = new[] { "Carapace:1:3:100", "Coins:20:50:100", "BlackCore:0:1:15", "FEF_SRD_SpiderSilk:2:5:70" } }
                .El("poison").Ab(MonAb.Blink)
                .Ab(MonAb.Rider, 20, 0, "poison").Ab(MonAb.Flicker, 1f)
                .Spawn(Mist, 3f, 1200f, 1, false, 1, 1, 3, false));

            // After its floats, Duergar's Spawn passes 3, false, 2, 3, the same run as Hobgoblin.
            // Bases pairs Dverger with Draugr. Enlarge is its only ability.
            l.Add(new FefMonsterDef { Id = "Duergar", Name = "Duergar", Cr = "1",
                Kind = "Medium humanoid (dwarf), lawful evil",
                Lore = "Grim grey dwarves of the deep who can swell to giant size when a fight turns against them.",
                Bases = new[] { "Dverger", "Draugr" },
                Faction = FMist, Health = 350, DamageMult = 1, Scale = 1.0f,
                Tint = C(0.6f, 0.6f, 0.62f),
                Mods = "poison:Resistant",
                Drops = new[] { "Coins:25:60:100", "Iron:1:3:80", "BlackCore:0:1:10" } }
                .Ab(MonAb.Enlarge)
                .Spawn(Mist, 3f, 1200f, 3, false, 2, 3, 3, false));

            // Iron Golem is the only entry with physical:VeryResistant and the only one that
            // chains Absorb, Aura and Siege together. Its Health of 3000 ties Adult White Dragon
            // and Roc. Its Spawn ends 1, 1, 1, false, like Adult White Dragon's and Lich's.
            l.Add(new FefMonsterDef { Id = "IronGolem", Name = "Iron Golem", Cr = "16",
                Kind = "Large construct, unaligned",
                Lore = "A giant of forged iron that breathes poison. Fire only feeds it.",
                Bases = new[] { "StoneGolem" },
                Faction = FMist, Health = 3000, DamageMult = 1.2f, Scale = 1.1f,
                Tint = C(0.45f, 0.45f, 0.5f), Emission = C(0.2f, 0.05f, 0),
                Mods = "physical:VeryResistant,poison:Immune,spirit:Immune,lightning:Weak",
                Drops = new[] { "Iron:10:20:100", "BlackMetalScrap:5:10:100", "Coins:100:250:100" } }
                .Ab(MonAb.Absorb, 0, 0, "fire").Ab(MonAb.Aura, 6, 4, "poison").Ab(MonAb.Siege)
                .Spawn(Mist, 0.5f, 2400f, 1, false, 1, 1, 1, false));

            // Hell Hound spells out Heightmap.Biome.AshLands, the value the Ash alias holds, as
            // every Ash Lands entry here does. Its fire Rider of 40 is shared with Fire Elemental
            // and Red Dragon Wyrmling, and Lich uses 40 with frost.
            l.Add(new FefMonsterDef { Id = "HellHound", Name = "Hell Hound", Cr = "3",
                Kind = "Medium fiend, lawful evil",
                Lore = "A smoky black hound with glowing eyes that breathes fire and hunts in packs.",
                Bases = new[] { "Wolf" },
                Faction = FDemon, Health = 450, DamageMult = 2.5f, Scale = 1.15f,
                Tint = C(0.32f, 0.2f, 0.16f), Emission = C(0.22f, 0.05f, 0),
                Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:20:60:100", "SurtlingCore:0:1:40", "Coal:2:4:100" } }
                .El("fire").Ab(MonAb.Rider, 40, 0, "fire").Ab(MonAb.PackTactics)
                .Spawn(Heightmap.Biome.AshLands, 4f, 1000f, 3, false, 2, 3, 3, true));

            // Magmin is the only entry that calls El without also calling Rider. Its DeathBurst
            // number, 60, is the largest in the table. DamageMult 3 is written as an int literal,
            // which converts to float.
            l.Add(new FefMonsterDef { Id = "Magmin", Name = "Magmin", Cr = "1/2",
                Kind = "Small elemental, chaotic neutral",
                Lore = "A giggling lump of molten rock that sets everything alight and explodes when slain.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 220, DamageMult = 3, Scale = 0.7f,
                Tint = C(1.2f, 0.7f, 0.3f), Emission = C(1, 0.4f, 0),
                Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "SurtlingCore:0:1:40", "Coal:1:3:100" } }
                .El("fire").Ab(MonAb.DeathBurst, 60, 3, "fire")
                .Spawn(Heightmap.Biome.AshLands, 5f, 900f, 2, false, 1, 2, 3, false));

            // Magma Mephit pairs a fire Rider of 25 with a fire DeathBurst of 50. Ice Mephit uses
            // the same two calls with frost, at 8 and 20.
            l.Add(new FefMonsterDef { Id = "MagmaMephit", Name = "Magma Mephit", Cr = "1/2",
                Kind = "Small elemental, neutral evil",
                Lore = "A sly little imp of lava. When it dies it bursts in a spray of molten rock.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 180, DamageMult = 2.5f, Scale = 0.85f,
                Tint = C(1, 0.45f, 0.3f), Emission = C(0.8f, 0.2f, 0),
                Mods = "fire:Immune,frost:Weak,poison:Immune",
                Drops = new[] { "SurtlingCore:0:1:40", "Obsidian:1:2:60" } }
                .El("fire").Ab(MonAb.Rider, 25, 0, "fire").Ab(MonAb.DeathBurst, 50, 3, "fire")
                .Spawn(Heightmap.Biome.AshLands, 5f, 900f, 2, false, 1, 2, 3, false));

            // Fire Elemental has the largest DamageMult, 4, and the only Emission component above
            // 1, its red 1.5f. Its Aura passes 3.5f as the second number, the only fractional
            // value in that position.
            l.Add(new FefMonsterDef { Id = "FireElemental", Name = "Fire Elemental", Cr = "5",
                Kind = "Large elemental, neutral",
                Lore = "A roaring column of living flame. Anything that touches it catches fire.",
                Bases = new[] { "Surtling" },
                Faction = FDemon, Health = 900, DamageMult = 4, Scale = 2.4f, SpeedMult = 1.3f,
                Tint = C(1.3f, 0.8f, 0.4f), Emission = C(1.5f, 0.6f, 0.1f),
                Mods = "fire:Immune,poison:Immune,physical:Resistant,frost:VeryWeak",
                Drops = new[] { "SurtlingCore:2:4:100", "Coins:40:100:100" } }
                .El("fire").Ab(MonAb.Aura, 15, 3.5f, "fire").Ab(MonAb.Rider, 40, 0, "fire")
                .Spawn(Heightmap.Biome.AshLands, 2f, 1500f, 1, false, 1, 1, 3, false));

            // Red Dragon Wyrmling shares the Hatchling body and Scale 1.3f with White Dragon
            // Wyrmling. It has 700 Health against 200, and a DamageMult of 3.5f against 1.4f.
            l.Add(new FefMonsterDef { Id = "RedDragonWyrmling", Name = "Red Dragon Wyrmling", Cr = "4",
                Kind = "Medium dragon, chaotic evil",
                Lore = "A young red dragon, arrogant even at this size. Its breath is a cone of fire.",
                Bases = new[] { "Hatchling" },
                Faction = FDemon, Health = 700, DamageMult = 3.5f, Scale = 1.3f,
                Tint = C(1.1f, 0.35f, 0.25f), Emission = C(0.4f, 0.05f, 0),
                Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:50:120:100", "Ruby:1:3:100", "SurtlingCore:1:2:80", "FEF_SRD_RedDragonScale:1:2:60" } }
                .El("fire").Ab(MonAb.Rider, 40, 0, "fire").Ab(MonAb.FrightfulPresence)
                .Spawn(Heightmap.Biome.AshLands, 1.5f, 1800f, 1, false, 1, 1, 3, false));

            // Fire Giant's Rider of 50 is the largest Rider number. Its chain of El, Rider, Siege
            // and OnHitEffect Knocked 0.25f is Frost Giant's El, Rider and Siege with one more
            // call.
            l.Add(new FefMonsterDef { Id = "FireGiant", Name = "Fire Giant", Cr = "9",
                Kind = "Huge giant, lawful evil",
                Lore = "A soot-skinned master smith of the burning lands, as strong as the iron it forges.",
                Bases = new[] { "Troll" },
                Faction = FDemon, Health = 2600, DamageMult = 2.2f, Scale = 1.6f,
                Tint = C(0.5f, 0.34f, 0.28f), Emission = C(0.16f, 0.04f, 0),
                Mods = "fire:Immune,frost:Weak",
                Drops = new[] { "Coins:100:200:100", "SurtlingCore:2:4:100", "Obsidian:3:6:100" } }
                .El("fire").Ab(MonAb.Rider, 50, 0, "fire").Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.25f, 0, "Knocked")
                .Spawn(Heightmap.Biome.AshLands, 1f, 2000f, 1, false, 1, 1, 3, false));

            // Lich has the highest Health, 6000, the highest SaveDC, 20, and the longest chain:
            // El("frost") followed by five Ab calls. It is the only entry with three names in
            // Bases. Its Summon string "Skeleton" is the last of those names.
            l.Add(new FefMonsterDef { Id = "Lich", Name = "Lich", Cr = "21",
                Kind = "Medium undead, any evil",
                Lore = "A wizard who traded death for undeath. It raises skeletons, freezes hearts with a look and casts spells of terrible power.",
                Bases = new[] { "Charred_Mage", "Skeleton_Poison", "Skeleton" },
                Faction = FUndead, Health = 6000, DamageMult = 1.4f, Scale = 1.15f,
                Tint = C(0.7f, 0.6f, 0.95f), Emission = C(0.35f, 0.1f, 0.6f),
                Mods = "poison:Immune,frost:Resistant,lightning:Resistant,physical:Resistant,spirit:Weak",
                SaveDC = 20,
                Drops = new[] { "Coins:300:600:100", "Ruby:3:6:100", "AmberPearl:3:6:100" } }
                .El("frost").Ab(MonAb.Summon, 4, 0, "Skeleton").Ab(MonAb.FrightfulPresence, 0, 0, "Paralyzed")
                .Ab(MonAb.Rider, 40, 0, "frost").Ab(MonAb.OnHitEffect, 0.3f, 0, "Drained").Ab(MonAb.Blink)
                .Spawn(Heightmap.Biome.AshLands, 0.3f, 3000f, 1, true, 1, 1, 1, false));

            // Hydra uses FForest but spawns in Swamp. Regeneration 8 is second only to Troll's 15.
            // FrightfulPresence passes Frightened, as Roc's does.
            l.Add(new FefMonsterDef { Id = "Hydra", Name = "Hydra", Cr = "8",
                Kind = "Huge monstrosity, unaligned",
                Lore = "A reptile with five snapping heads. Cut one off and two grow back, unless the stump is burned.",
                Bases = new[] { "Asksvin", "Hatchling" },
                Faction = FForest, Health = 1600, DamageMult = 1.4f, Scale = 1.7f, SpeedMult = 0.85f,
                Tint = C(0.35f, 0.5f, 0.38f),
                Mods = "poison:Resistant",
                Drops = new[] { "Coins:60:140:100", "Guck:2:5:100" } }
                .Ab(MonAb.Regeneration, 8, 0).Ab(MonAb.FrightfulPresence, 0, 0, "Frightened")
                .Spawn(Swamp, 0.8f, 2400f, 1, false, 1, 1, 3, false));

            // Chimera, Manticore and Gryphon all use the Wolf body at scales from 1.3f to 1.5f.
            // Chimera alone adds El("fire"), a fire Rider of 20 and fire:Resistant in Mods.
            l.Add(new FefMonsterDef { Id = "Chimera", Name = "Chimera", Cr = "6",
                Kind = "Large monstrosity, chaotic evil",
                Lore = "A lion with a goat's head rising from its back and a dragon's head beside its own. All three are hungry.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 900, DamageMult = 1.5f, Scale = 1.5f,
                Tint = C(0.85f, 0.65f, 0.38f),
                Mods = "fire:Resistant",
                Drops = new[] { "Coins:40:100:100", "WolfPelt:2:4:100", "WolfFang:1:3:100" } }
                .El("fire").Ab(MonAb.Rider, 20, 0, "fire").Ab(MonAb.FirstStrike, 1.4f)
                .Spawn(Mountain, 1f, 1800f, 1, false, 1, 1, 3, false));

            // Manticore's Rider names poison with no El call. It sets no Mods string, so Mods
            // keeps its FefMonsterDef default.
            l.Add(new FefMonsterDef { Id = "Manticore", Name = "Manticore", Cr = "3",
                Kind = "Large monstrosity, lawful evil",
                Lore = "A lion's body, a bat's wings and a tail bristling with spikes it can fling. It bargains, then eats you anyway.",
                Bases = new[] { "Wolf" },
                Faction = FMountain, Health = 450, DamageMult = 1.2f, Scale = 1.35f,
                Tint = C(0.72f, 0.45f, 0.3f),
                Drops = new[] { "Coins:25:60:100", "WolfPelt:1:3:100", "Needle:2:5:100" } }
                .Ab(MonAb.FirstStrike, 1.5f).Ab(MonAb.Rider, 10, 0, "poison")
                .Spawn(Mountain, 1.5f, 1500f, 1, false, 1, 1, 3, false));

            // Medusa's Drops hold a single string, the shortest array apart from Gryphon Steed's
            // empty one. Its three Ab calls are OnHitEffect Petrified 0.35f, FrightfulPresence
            // Slowed and Rider 12 with poison.
            l.Add(new FefMonsterDef { Id = "Medusa", Name = "Medusa", Cr = "6",
                Kind = "Medium monstrosity, lawful evil",
                Lore = "Snakes for hair and a gaze that turns flesh to stone. Look at her shield's reflection, not at her.",
                Bases = new[] { "Draugr", "Skeleton" },
                Faction = FUndead, Health = 650, DamageMult = 1.3f, Scale = 1.0f,
                Tint = C(0.55f, 0.7f, 0.5f),
                Mods = "poison:Resistant",
                SaveDC = 14,
                Drops = new[] { "Coins:50:120:100" } }
                .Ab(MonAb.OnHitEffect, 0.35f, 0, "Petrified").Ab(MonAb.FrightfulPresence, 0, 0, "Slowed").Ab(MonAb.Rider, 12, 0, "poison")
                .Spawn(Swamp, 0.8f, 2000f, 1, false, 1, 1, 3, false));

            // Roc has the largest Scale, 3.2f, and the largest second Spawn float, 3600f. Bases
            // pairs Volture with Hatchling, and it is the last of the eight Siege entries.
            l.Add(new FefMonsterDef { Id = "Roc", Name = "Roc", Cr = "11",
                Kind = "Gargantuan monstrosity, unaligned",
                Lore = "A bird big enough to carry off a mammoth. Its shadow alone scatters the herds.",
                Bases = new[] { "Volture", "Hatchling" },
                Faction = Character.Faction.MountainMonsters, Health = 3000, DamageMult = 2.2f, Scale = 3.2f,
                Tint = C(0.6f, 0.45f, 0.3f),
                Drops = new[] { "Coins:100:250:100", "Feathers:10:20:100" } }
                .Ab(MonAb.FirstStrike, 2f).Ab(MonAb.FrightfulPresence, 0, 0, "Frightened").Ab(MonAb.Siege)
                .Spawn(Mountain, 0.4f, 3600f, 1, false, 1, 1, 2, false));

            // Gryphon has the smallest FirstStrike number, 1.3f. It shares its Tint with the
            // Gryphon Steed entry that follows, but has lower Health (320 against 400) and a
            // smaller Scale (1.3f against 1.7f).
            l.Add(new FefMonsterDef { Id = "Gryphon", Name = "Gryphon", Cr = "2",
                Kind = "Large monstrosity, unaligned",
                Lore = "An eagle's head and wings on a lion's body. Raised from the egg, it makes a loyal steed.",
                Bases = new[] { "Wolf" },
                Faction = Character.Faction.MountainMonsters, Health = 320, DamageMult = 1.1f, Scale = 1.3f,
                Tint = C(0.85f, 0.7f, 0.45f),
                Drops = new[] { "Coins:15:40:100", "Feathers:3:6:100", "WolfPelt:1:2:100" } }
                .Ab(MonAb.FirstStrike, 1.3f)
                .Spawn(Mountain, 2f, 1200f, 2, false, 1, 1, 3, false));

            // Gryphon Steed is the only entry added with no chained call at all (no Ab, El or
            // Spawn), so l.Add receives the object initializer's result directly. Drops is set to
            // an empty array rather than left at the FefMonsterDef default.
            l.Add(new FefMonsterDef { Id = "GryphonSteed", Name = "Gryphon Steed", Cr = "2",
                Kind = "Large monstrosity, unaligned",
                Lore = "A gryphon raised from the egg and called to a paladin's side. It carries its rider into the sky.",
                Bases = new[] { "Wolf" }, Faction = Character.Faction.MountainMonsters,
                Health = 400, DamageMult = 1.1f, Scale = 1.7f, SpeedMult = 1.2f,
                Tint = C(0.85f, 0.7f, 0.45f), Drops = new string[0] });

            // Hippogriff is the only entry on the Deer body and has no abilities. It is the only
            // Meadows entry whose Spawn passes 3 as the eighth argument; the other five Meadows
            // entries pass 2.
            l.Add(new FefMonsterDef { Id = "Hippogriff", Name = "Hippogriff", Cr = "1",
                Kind = "Large monstrosity, unaligned",
                Lore = "Half eagle, half horse: proud, skittish, and fast on the wing.",
                Bases = new[] { "Deer" },
                Faction = FForest, Health = 190, DamageMult = 1, Scale = 1.45f,
                Tint = C(0.8f, 0.72f, 0.6f),
                Drops = new[] { "Coins:8:25:100", "Feathers:2:5:100", "DeerHide:1:2:100" } }
                .Spawn(Meadows, 1.5f, 1200f, 2, false, 1, 1, 3, false));

            // Harpy is the only entry whose OnHitEffect names Charmed; Green Hag passes Charmed to
            // FrightfulPresence instead. After its floats, its Spawn passes 3, false, 1, 2.
            l.Add(new FefMonsterDef { Id = "Harpy", Name = "Harpy", Cr = "1",
                Kind = "Medium monstrosity, chaotic evil",
                Lore = "A vulture-winged hag whose song lures travellers off the cliff path.",
                Bases = new[] { "Fenring", "Draugr" },
                Faction = Character.Faction.MountainMonsters, Health = 160, DamageMult = 0.9f, Scale = 0.75f,
                Tint = C(0.7f, 0.6f, 0.55f),
                Drops = new[] { "Coins:8:25:100", "Feathers:2:5:100" } }
                .Ab(MonAb.OnHitEffect, 0.25f, 0, "Charmed")
                .Spawn(Mountain, 2f, 1200f, 3, false, 1, 2, 3, false));

            // The list is passed to FefEpicBosses.Add after the last entry and before it is
            // returned, so whatever that call does with l takes effect before All holds it.
            FefEpicBosses.Add(l);
            return l;
        }

        /// <summary>
        /// Build runs once, during type initialization of this static class, before All is first
        /// read. readonly fixes only the reference. The List itself stays mutable, so any code that
        /// adds, removes or reorders entries changes them for every reader of All.
        /// </summary>
        public static readonly List<FefMonsterDef> All = Build();
    }
}
