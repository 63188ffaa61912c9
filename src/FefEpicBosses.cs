/*
 * Builds the bestiary entries for the epic monsters and tracks the one-per-world Tarrasque. Add
 * turns each row of Colours into adult and ancient dragon definitions, then appends the Kraken,
 * Purple Worm and Tarrasque, and records every such name in Ids, which IsEpic reads afterwards.
 * Sigs reports their breath attacks through a callback supplied by the caller. The Tarrasque's
 * state lives in world global keys: Wake or WakeInLair sets Woke, a campaign lair sets Lair, and
 * the death patch sets Slain. The level-up patch calls Wake when the local player first reaches
 * level 20 on an unclaimed world, and the death patch announces any epic kill.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // ===================================================================
    //  Epic bosses: the Tarrasque and the dragon colours
    //
    //  Ten colours, each its own adult and ancient wyrm with its own breath
    //  style. Two late-game monsters keep their own ruling: the Kraken
    //  and the Purple Worm, plus the Tarrasque
    //  itself - one per world.
    // ===================================================================
    public static class FefEpicBosses
    {
        /// <summary>
        /// One row of the dragon table. Add and Sigs read every field, and each dragon's health,
        /// damage and save DC are derived from AdultCr and AncientCr rather than stored.
        /// </summary>
        public class Colour
        {
            public string Name;
            public string Element;       // what the breath deals
            public string Breath;
            public string Style;         // attack audio family
            public string Align;
            /// <summary>
            /// Tint and Glow become the adult's Tint and Emission as they are, and the ancient's
            /// after passing through Mul.
            /// </summary>
            public Color Tint;
            public Color Glow;
            /// <summary>
            /// Where the colour's spawn rule places the dragon. Several colours share a biome;
            /// Blue, Brass and Bronze all use Plains.
            /// </summary>
            public Heightmap.Biome Biome;
            public string Mods;          // their own resistances/immunities
            /// <summary>
            /// Add scales health, damage, rider damage and save DC by how far these sit above 13
            /// for adults and above 20 for ancients.
            /// </summary>
            public int AdultCr, AncientCr;
        }

        /// <summary>
        /// Add and Sigs walk this array in order, so this is the order the dragons enter the list
        /// and the order their signatures are reported.
        /// </summary>
        public static readonly Colour[] Colours = new Colour[]
        {
            new Colour { Name="Red",    Element="fire",      Breath="Fire Breath",      Style="fire",   Align="chaotic evil", Biome=Heightmap.Biome.AshLands,      Tint=new Color(1.15f,0.35f,0.25f), Glow=new Color(0.35f,0.05f,0f),   Mods="fire:Immune,frost:Weak",   AdultCr=17, AncientCr=24 },
            new Colour { Name="Blue",   Element="lightning", Breath="Lightning Breath", Style="storm",  Align="lawful evil",  Biome=Heightmap.Biome.Plains,        Tint=new Color(0.35f,0.55f,1.25f),Glow=new Color(0.05f,0.1f,0.35f),   Mods="lightning:Immune",       AdultCr=16, AncientCr=23 },
            new Colour { Name="Green",  Element="poison",    Breath="Poison Breath",    Style="poison", Align="lawful evil",  Biome=Heightmap.Biome.Mistlands,     Tint=new Color(0.4f,0.9f,0.4f),   Glow=new Color(0.05f,0.2f,0.05f),  Mods="poison:Immune",         AdultCr=15, AncientCr=22 },
            new Colour { Name="Black",  Element="poison",    Breath="Acid Breath",      Style="acid",   Align="chaotic evil", Biome=Heightmap.Biome.Swamp,         Tint=new Color(0.22f,0.22f,0.25f),Glow=new Color(0.04f,0.08f,0f),   Mods="poison:Immune",         AdultCr=14, AncientCr=21 },
            new Colour { Name="Brass",  Element="fire",      Breath="Fire Breath",      Style="fire",   Align="chaotic good", Biome=Heightmap.Biome.Plains,        Tint=new Color(1.1f,0.85f,0.4f),  Glow=new Color(0.2f,0.12f,0f),   Mods="fire:Immune",           AdultCr=13, AncientCr=20 },
            new Colour { Name="Bronze", Element="lightning", Breath="Lightning Breath", Style="storm",  Align="lawful good",  Biome=Heightmap.Biome.Plains,        Tint=new Color(0.85f,0.55f,0.3f), Glow=new Color(0.12f,0.08f,0.05f),Mods="lightning:Immune",       AdultCr=15, AncientCr=22 },
            new Colour { Name="Copper", Element="poison",    Breath="Acid Breath",      Style="acid",   Align="chaotic good", Biome=Heightmap.Biome.Mountain,      Tint=new Color(1.0f,0.55f,0.35f), Glow=new Color(0.15f,0.06f,0.02f),Mods="poison:Immune",         AdultCr=14, AncientCr=21 },
            new Colour { Name="Gold",   Element="fire",      Breath="Fire Breath",      Style="fire",   Align="lawful good",  Biome=Heightmap.Biome.AshLands,      Tint=new Color(1.25f,1.0f,0.4f),  Glow=new Color(0.3f,0.2f,0f),    Mods="fire:Immune",           AdultCr=17, AncientCr=24 },
            new Colour { Name="Silver", Element="frost",     Breath="Cold Breath",      Style="frost",  Align="lawful good",  Biome=Heightmap.Biome.Mountain,      Tint=new Color(0.9f,0.95f,1.1f),  Glow=new Color(0.1f,0.12f,0.15f), Mods="frost:Immune",          AdultCr=16, AncientCr=23 },
            new Colour { Name="White",  Element="frost",     Breath="Cold Breath",      Style="frost",  Align="chaotic evil", Biome=Heightmap.Biome.Mountain,      Tint=new Color(0.95f,1.05f,1.25f),Glow=new Color(0.04f,0.1f,0.18f), Mods="frost:Immune,fire:Weak", AdultCr=13, AncientCr=20 },
        };

        /// <summary>Which monster names count as epic.</summary>
        public static readonly HashSet<string> Ids =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Strips a leading FEF_ (matched case-sensitively) and then looks the rest up through the
        /// set's case-insensitive comparer, so FEF_Kraken and kraken both match. Ids is filled only
        /// by Add, so before Add runs nothing counts as epic.
        /// </summary>
        public static bool IsEpic(string id)
        {
            if (id == null) return false;
            return Ids.Contains(id.StartsWith("FEF_", StringComparison.Ordinal) ? id.Substring(4) : id);
        }

        /// <summary>Any adult or ancient dragon, by prefab name.</summary>
        public static bool IsDragon(string id)
        {
            if (id == null) return false;
            // Uses the same prefix strip as IsEpic but matches by name pattern alone.
            // AdultRedDragon and FEF_AncientWhiteDragon pass; the plain Dragon fails because it
            // starts with neither Adult nor Ancient.
            string t = id.StartsWith("FEF_", StringComparison.Ordinal) ? id.Substring(4) : id;
            return (t.StartsWith("Adult") || t.StartsWith("Ancient")) && t.EndsWith("Dragon");
        }

        public static bool IsEpic(Character c)
        {
            // A null character is never epic. Otherwise the check runs on whatever name
            // FefCreatures.PrefabOf returns.
            return c != null && IsEpic(FefCreatures.PrefabOf(c));
        }

        /// <summary>
        /// Scales only the colour channels; the three-argument Color constructor leaves alpha at 1.
        /// Channels are not clamped, so Gold's 1.25 tint times 0.85 stays at about 1.06.
        /// </summary>
        private static Color Mul(Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k);
        }

        /// <summary>
        /// Appends each definition to L and registers its id in Ids. Ids is a set, so a repeated
        /// call leaves it unchanged, while L gains every entry again.
        /// </summary>
        public static void Add(List<FefMonsterDef> L)
        {
            foreach (Colour c in Colours)
            {
                // Sigs builds these same names, and that shared name is what ties a breath
                // signature to its dragon.
                string adult = "Adult" + c.Name + "Dragon";
                string ancient = "Ancient" + c.Name + "Dragon";
                // Adult stats rise with CR above 13. Red at CR 17 gets health 2400 + 150*4 = 3000,
                // damage multiplier 0.6 + 0.05*4 = 0.8, rider damage 25 + 2*4 = 33 and save DC 18
                // + 4/2 = 20. The DC uses integer division, so CR 14 still gives 18. Adults need
                // the AfterQueen world key.
                if (c.Name != "White") L.Add(new FefMonsterDef       // the plain Dragon.prefab is white
                {
                    Id = adult, Name = "Adult " + c.Name + " Dragon",
                    Cr = c.AdultCr.ToString(), Kind = "Huge dragon, " + c.Align,
                    Lore = "A grown " + c.Name.ToLowerInvariant() + " dragon, lord of its lair and everything around it. " +
                           "Its " + c.Breath.ToLowerInvariant() + " can end a war band in one breath.",
                    Bases = new[] { "Dragon" }, Faction = Character.Faction.MountainMonsters,
                    Health = 2400f + 150f * (c.AdultCr - 13), DamageMult = 0.6f + 0.05f * (c.AdultCr - 13),
                    Scale = 0.55f, Tint = c.Tint, Emission = c.Glow, Mods = c.Mods,
                    SaveDC = 18 + (c.AdultCr - 13) / 2,
                    RequiredKey = AfterQueen,
                    WalkSpeed = 1.8f, RunSpeed = 5.3f,
                    Drops = new[] { "Coins:200:400:100", "Crystal:3:6:100", "Ruby:1:3:60", "Silver:2:5:80" }
                }.El(c.Element).Ab(MonAb.Rider, 25f + 2f * (c.AdultCr - 13), 0f, c.Element)
                 .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.2f, 0f, "Knocked")
                 .Spawn(c.Biome, 0.25f, 3600f, 1, false, 1, 1, 1));
                // This line runs for White too, so AdultWhiteDragon counts as epic even though no
                // adult White definition is added here.
                Ids.Add(adult);

                // Ancients scale from CR 20. Red at CR 24 gets health 6000 + 300*4 = 7200, damage
                // multiplier 1.0 + 0.08*4 = 1.32, rider damage 45 + 3*4 = 57 and save DC 22 + 4/2
                // = 24. Compared with adults they are darker (tint times 0.85), glow brighter
                // (glow times 1.6), add Siege, and need the AfterFader key.
                L.Add(new FefMonsterDef
                {
                    Id = ancient, Name = "Ancient " + c.Name + " Dragon",
                    Cr = c.AncientCr.ToString(), Kind = "Gargantuan dragon, " + c.Align,
                    Lore = "A dragon older than the kingdoms around it, vast as a hall. " +
                           "The land itself bends round its lair, and its " + c.Breath.ToLowerInvariant() +
                           " can lay waste to a valley.",
                    Bases = new[] { "Dragon" }, Faction = Character.Faction.MountainMonsters,
                    Health = 6000f + 300f * (c.AncientCr - 20), DamageMult = 1.0f + 0.08f * (c.AncientCr - 20),
                    Scale = 0.8f,
                    WalkSpeed = 2.6f, RunSpeed = 7.7f,
                    Tint = Mul(c.Tint, 0.85f), Emission = Mul(c.Glow, 1.6f),
                    Mods = c.Mods, SaveDC = 22 + (c.AncientCr - 20) / 2,
                    RequiredKey = AfterFader,
                    Drops = new[] { "Coins:600:1200:100", "Crystal:6:12:100", "Ruby:3:6:100",
                                    "Silver:5:10:100", "BlackMetal:4:8:80" }
                }.El(c.Element).Ab(MonAb.Rider, 45f + 3f * (c.AncientCr - 20), 0f, c.Element)
                 .Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.3f, 0f, "Knocked")
                 .Ab(MonAb.Siege)
                 .Spawn(c.Biome, 0.15f, 7200f, 1, false, 1, 1, 1));
                Ids.Add(ancient);
            }

            // A sea-flagged serpent that spawns in the Ocean with a lightning aura, gated behind
            // AfterFader like the ancients.
            L.Add(new FefMonsterDef {
                Id = "Kraken", Name = "Kraken", Cr = "23", Kind = "Gargantuan monstrosity (titan), chaotic evil",
                Lore = "The terror of the deep: a serpent-thing of the drowned dark whose coils can crush a " +
                       "longship and whose storm follows it across the sea.",
                Bases = new[] { "Serpent" }, Faction = Character.Faction.SeaMonsters,
                Health = 9000f, DamageMult = 2.5f, Scale = 2.2f, WalkSpeed = 2.1f, RunSpeed = 6.0f,
                Emission = new Color(0.05f, 0.08f, 0.2f),
                Mods = "lightning:Immune,frost:Resistant,poison:Resistant",
                SaveDC = 23, RequiredKey = AfterFader,
                Sea = true,
                Drops = new[] { "Coins:800:1500:100", "SerpentScale:10:20:100", "SerpentMeat:6:12:100", "Chitin:10:20:100" }
                }.Ab(MonAb.Aura, 20f, 14f, "lightning").Ab(MonAb.OnHitEffect, 0.35f, 0f, "Knocked")
                 .Ab(MonAb.FrightfulPresence).Ab(MonAb.Siege)
                 .Spawn(Heightmap.Biome.Ocean, 0.2f, 5400f, 1, false, 1, 1, 1));
            Ids.Add("Kraken");

            // Lists two bases, BonemawSerpent ahead of Serpent. It spawns in the AshLands, is
            // sea-flagged, and needs AfterQueen.
            L.Add(new FefMonsterDef {
                Id = "PurpleWorm", Name = "Purple Worm", Cr = "15",
                Kind = "Gargantuan monstrosity, unaligned",
                Lore = "A worm long enough to tunnel under a fortress, at home in the Ashlands' burning sea. " +
                       "It swallows its prey whole and stings anything that escapes with the venom in its tail.",
                Bases = new[] { "BonemawSerpent", "Serpent" }, Faction = Character.Faction.Demon,
                Drops = new[] { "Coins:300:600:100", "BonemawSerpentScale:3:6:100", "Obsidian:5:10:100" },
                Health = 5500f, DamageMult = 1.8f, Scale = 1.0f, WalkSpeed = 1.6f, RunSpeed = 4.8f,
                Tint = new Color(0.55f, 0.3f, 0.7f), Mods = "fire:Resistant",
                SaveDC = 19, RequiredKey = AfterQueen,
                Sea = true }.Ab(MonAb.OnHitEffect, 0.3f, 0f, "Engulfed").Ab(MonAb.Rider, 30f, 0f, "poison")
                 .Ab(MonAb.FrightfulPresence)
                 .Spawn(Heightmap.Biome.AshLands, 0.25f, 3600f, 1, false, 1, 1, 1));
            Ids.Add("PurpleWorm");

            // The Tarrasque gets no Spawn rule and no RequiredKey here. Within this file it only
            // comes out through Wake or WakeInLair.
            L.Add(new FefMonsterDef {
                Id = "Tarrasque", Name = "The Tarrasque", Cr = "30",
                Kind = "Gargantuan monstrosity (titan), unaligned",
                Lore = "The legendary destroyer: once in an age it wakes from beneath the earth to devour " +
                       "all it finds. Nothing alive has seen it twice.",
                Bases = new[] { "Troll" }, Faction = Character.Faction.Boss,
                Health = 30000f, DamageMult = 4.0f, Scale = 3.2f,
                WalkSpeed = 2.7f, RunSpeed = 4.8f,    // unhurried, unhurryable
                Mods = "fire:Resistant,poison:Immune,frost:Resistant,lightning:Resistant,pierce:Resistant,slash:Resistant,blunt:Resistant",
                SaveDC = 25,
                Drops = new[] { "Coins:3000:5000:100", "Crystal:20:30:100", "Ruby:8:12:100", "BlackMetal:15:25:100" }
            }.Ab(MonAb.Regeneration, 40f).Ab(MonAb.FrightfulPresence, 0f, 0f, "Frightened")
             .Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.4f, 0f, "Knocked"));
            Ids.Add("Tarrasque");
        }

        /// <summary>
        /// Reports each breath attack by calling A once per monster with: id, attack name, kind,
        /// audio style, three numbers and a final string. Adults and ancients differ only in the
        /// first two numbers (14 and 1.8 against 20 and 2.2), and the Kraken passes null as its
        /// final string.
        /// </summary>
        public static void Sigs(Action<string, string, SigKind, string, float, float, float, string> A)
        {
            // Only the storm and poison styles get their own kind below; fire, acid and frost all
            // fall through to SigKind.Meteor.
            foreach (Colour c in Colours)
            {
                // What their breath does, by element.
                SigKind kind = c.Style == "storm" ? SigKind.Lightning :
                               c.Style == "poison" ? SigKind.Poison : SigKind.Meteor;
                // Skips the adult White exactly as Add does, so a signature is reported only for
                // dragons that Add defines.
                if (c.Name != "White")
                    A("Adult" + c.Name + "Dragon", c.Breath, kind, c.Style, 14f, 1.8f, 12f, "spit");
                A("Ancient" + c.Name + "Dragon", c.Breath, kind, c.Style, 20f, 2.2f, 12f, "spit");
            }
            // The Kraken is the only non-dragon given a signature here.
            A("Kraken", "Lightning Storm", SigKind.Lightning, "storm", 22f, 0.9f, 10f, null);
        }

        // ---------------- the Tarrasque's wake-up ----------------
        public const string Woke = "fef_tarrasque_woke";
        /// <summary>
        /// These are world global keys. Woke, Slain and Lair track the Tarrasque, while AfterQueen
        /// and AfterFader gate the adult and ancient dragons (and the Kraken and Purple Worm)
        /// through RequiredKey.
        /// </summary>
        public const string Slain = "fef_tarrasque_slain";
        public const string Lair = "fef_tarrasque_lair";
        public const string AfterQueen = "defeated_queen";
        public const string AfterFader = "defeated_fader";

        /// <summary>
        /// Counts wakes made through this class on this client. Wake and WakeInLair each add one,
        /// so a forced second wake leaves it at 2.
        /// </summary>
        public static int Woken;
        public static GameObject LastTarrasque;    // the one that woke on this client

        public static bool HasWoken()
        {
            // Returns false until ZoneSystem exists, so early callers see a sleeping Tarrasque.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Woke);
        }

        /// <summary>Whether this world is spoken for: it has woken, or a campaign
        /// has built its lair. Levelling then leaves it sleeping.</summary>
        public static bool Claimed()
        {
            return HasWoken() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Lair));
        }

        /// <summary>The one roll behind "level 20 wakes it anywhere", pulled out so
        /// the self-test shares the real gating.</summary>
        public static bool TakesLair(bool lair, int level)
        {
            // All four conditions must hold: a lair, level 20 or more, an unclaimed world, and
            // either no self-test running or TestLair set. Level 19 never takes the lair, and
            // neither does level 20 on a world whose Woke or Lair key is already set.
            return lair && level >= 20 && !Claimed()
                && (!FairySelfTest.Running || TestLair);
        }

        // Lets the self-test have a lair take the Tarrasque.
        public static bool TestLair;

        /// <summary>The Tarrasque walks out of whatever lair just finished
        /// building.</summary>
        public static void WakeInLair(GameObject go, string place)
        {
            // Unlike Wake, this takes an object the caller has already spawned and places nothing
            // itself; it only records the object, marks the world and reports.
            LastTarrasque = go;
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(Woke);
            Woken++;
            string msg = "The ground splits beneath " + place + " and the Tarrasque wakes!";
            // Stays quiet during the self-test, but the campaign log entry is still written.
            if (!FairySelfTest.Running) FefDm.Announce(msg);
            FefCampaign.Log("CAMPAIGN", "The Tarrasque wakes in " + place + ".");
        }

        /// <summary>Wake it now. force replaces one already awake (DM tool).</summary>
        public static string Wake(Player p, bool force)
        {
            if (p == null) return "No one to wake it for.";
            // Without force, a world whose Woke key is set refuses. Force skips only this check,
            // so a second Tarrasque spawns whether or not the first still lives.
            if (!force && HasWoken()) return "The Tarrasque has already woken on this world.";

            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("FEF_Tarrasque") : null;
            if (prefab == null) return "The Tarrasque isn't in this world (the bestiary is off).";

            // Somewhere out of reach to begin with.
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Picks a random point on a circle of radius 80 around the player; an angle of 0 puts
            // it 80 units along +x.
            Vector3 spot = p.transform.position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 80f;
            // Lifts the spot to half a unit above the ground. If no solid height is found, the
            // spot keeps the player's own height.
            if (ZoneSystem.instance.GetSolidHeight(spot, out float gh, 1000)) spot.y = gh + 0.5f;

            // The spawn faces the player. The Woke key and the counter are set after this call
            // whatever it returns.
            LastTarrasque = FefDm.SpawnOne(prefab, spot, Quaternion.LookRotation(p.transform.position - spot), 1);
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(Woke);
            Woken++;

            // The direction is measured from the player to the spawn point, so the message tells
            // the player where to look.
            string msg = "The ground splits and the Tarrasque wakes! It is coming - "
                       + Compass(p.transform.position, spot) + " of " + p.GetPlayerName() + ".";
            FefDm.Announce(msg);
            FefCampaign.Log("CAMPAIGN", "The Tarrasque wakes.");
            return msg;
        }

        /// <summary>
        /// Measures the bearing clockwise from +z as north, with +x as east. For d = (1, 0, -1),
        /// atan2(1, -1) gives 135 degrees, 135 / 45 = 3, so south-east. A bearing of 350 rounds to
        /// 8 and wraps through % 8 to north.
        /// </summary>
        private static string Compass(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float bearing = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (bearing < 0f) bearing += 360f;
            string[] pts = new[] { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return pts[Mathf.RoundToInt(bearing / 45f) % 8];
        }

        /// <summary>
        /// Slain is only checked once Woke is set. An unwoken world that has a Lair key gets the
        /// campaign wording; otherwise the text lists the default ways it wakes.
        /// </summary>
        public static string Text()
        {
            if (HasWoken())
                return ZoneSystem.instance.GetGlobalKey(Slain)
                    ? "The Tarrasque has been slain on this world."
                    : "The Tarrasque is awake and roaming.";
            if (!Claimed())
                return "The Tarrasque sleeps. It wakes when someone first reaches level 20"
                     + " or a campaign's level-20"
                     + " lair is built (or a DM wakes it: fef tarrasque wake).";
            return "The Tarrasque sleeps beneath a campaign's lair, waiting for whoever reaches it.";
        }

        /// <summary>
        /// Registers two console commands. "tarrasque" prints Text. "tarrasque wake", registered
        /// with true where the first passes false, calls Wake for the local player and forces a
        /// second Tarrasque only when the first argument is exactly "force".
        /// </summary>
        public static void Commands()
        {
            FefAdmin.Add("tarrasque", "The Tarrasque: asleep, awake or slain.", false).Local = a =>
                FefAdmin.Out(Text());
            FefAdmin.With(FefAdmin.Add("tarrasque wake", "DM: wake the Tarrasque near you (once per world; add 'force' to wake another).", true),
                FefArg.Text, "force", false).Local = a =>
                FefAdmin.Out(Wake(Player.m_localPlayer, a.Length > 0 && a[0] == "force"));
        }

    }

    // First to reach it on this world wakes it, wherever they are.
    [HarmonyPatch(typeof(FefLevelUpGains), nameof(FefLevelUpGains.OnLevel))]
    public static class FefEpicBosses_Level_Patch
    {
        /// <summary>
        /// Runs after every level-up but acts only when the local player reaches 20 or more,
        /// outside the self-test, on an unclaimed world. Because Wake sets Woke, later level-ups
        /// skip. Exceptions from Wake are caught and logged rather than passed back into OnLevel.
        /// </summary>
        static void Postfix(Player p, int toLevel)
        {
            if (p == null || p != Player.m_localPlayer || toLevel < 20
                || FairySelfTest.Running || FefEpicBosses.Claimed()) return;
            try { FefEpicBosses.Wake(p, false); }
            catch (Exception e) { Jotunn.Logger.LogWarning("tarrasque: " + e.Message); }
        }
    }

    // Announce the kill.
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class FefEpicBosses_Death_Patch
    {
        /// <summary>
        /// Runs before the death is processed, and only on the client that owns the creature's
        /// network view, so only that client announces and logs the kill.
        /// </summary>
        static void Prefix(Character __instance)
        {
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
            if (!FefEpicBosses.IsEpic(__instance)) return;
            // Uses the localised display name where Localization exists, and otherwise the raw
            // m_name.
            Last = (Localization.instance != null ? Localization.instance.Localize(__instance.m_name) : __instance.m_name) + " is slain!";
            // The Tarrasque gets its own line and sets Slain, which Text reads. Woke stays set, so
            // Claimed stays true after the kill.
            if (FefCreatures.PrefabOf(__instance) == "FEF_Tarrasque")
            {
                if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(FefEpicBosses.Slain);
                Last = "The Tarrasque is slain! The world breathes again.";
            }
            if (!FairySelfTest.Running) FefDm.Announce(Last);
            FefCampaign.Log("CAMPAIGN", Last);
        }
        /// <summary>
        /// Public, and kept after the announcement, so it still holds the latest kill message when
        /// the self-test suppresses announcing.
        /// </summary>
        public static string Last = "";
    }
}
