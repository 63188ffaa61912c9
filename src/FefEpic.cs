/*
 * Builds the definitions for the great dragons, the Kraken, the Purple Worm and the Tarrasque, and
 * tracks the Tarrasque through a world global key. Add appends each definition to the caller's
 * list and records its bare id in Ids. IsEpic depends on that set, so it returns false until Add
 * has run. Sigs passes the signature breaths for the same ids to a callback. The Tarrasque is
 * woken by Wake, either from a console command or from the level-up patch at level 20, and the
 * death patch announces any epic kill and sets the slain key when the Tarrasque dies.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The great wyrms and the world titan: coloured dragons (adult and ancient of chromatic and metallic
    /// kinds), the Kraken, the Purple Worm and the Tarrasque, whose signature attacks get extra named breaths,
    /// plus the Tarrasque's wake - it sleeps until someone reaches level 20, then
    /// you can feel it move.
    /// </summary>
    public static class FefEpicBosses
    {
        /// <summary>
        /// Holds ids without the "FEF_" prefix and compares them case-insensitively. Only Add fills
        /// it.
        /// </summary>
        public static readonly HashSet<string> Ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsEpic(string id)
        {
            // A leading "FEF_" is stripped before the lookup, so "FEF_Kraken" and "kraken" both
            // match. A null id gives false.
            return id != null && Ids.Contains(id.StartsWith("FEF_") ? id.Substring(4) : id);
        }

        public static bool IsDragon(string id)
        {
            if (id == null) return false;
            string b = id.StartsWith("FEF_") ? id.Substring(4) : id;
            // This check looks only at the shape of the name and never consults Ids. For example,
            // "FEF_AncientRedDragon" becomes "AncientRedDragon", which starts with "Ancient" and
            // ends with "Dragon", so it counts.
            return (b.StartsWith("Adult") || b.StartsWith("Ancient")) && b.EndsWith("Dragon");
        }

        public static bool IsEpic(Character c)
        {
            // Resolves the character's prefab name and defers to the string overload, so a null
            // character or prefab name gives false.
            return c != null && IsEpic(FefCreatures.PrefabOf(c));
        }

        /// <summary>
        /// One row per dragon colour. Element feeds El and the Rider damage type, Breath names the
        /// signature attack, Style picks its SigKind in Sigs, and the two CR values drive every
        /// scaled stat in Add.
        /// </summary>
        public class Colour
        {
            public string Name, Element, Breath, Style, Align, Mods;
            public Color Tint, Glow;
            public global::Heightmap.Biome Biome;
            public int AdultCr, AncientCr;
        }

        /// <summary>
        /// There are ten colours. White yields only an ancient definition, so Add produces nineteen
        /// dragons.
        /// </summary>
        public static readonly Colour[] Colours = new Colour[]
        {
            new Colour { Name = "Red",    Element = "fire",      Breath = "Fire Breath",  Style = "fire",  Align = "chaotic evil",  Tint = new Color(1.15f, 0.35f, 0.25f), Glow = new Color(0.35f, 0.05f, 0f),     Biome = global::Heightmap.Biome.AshLands, Mods = "fire:Immune,frost:Weak",   AdultCr = 17, AncientCr = 24 },
            new Colour { Name = "Blue",   Element = "lightning", Breath = "Lightning Breath", Style = "storm", Align = "lawful evil", Tint = new Color(0.35f, 0.55f, 1.25f), Glow = new Color(0.05f, 0.1f, 0.35f), Biome = global::Heightmap.Biome.Plains,   Mods = "lightning:Immune",        AdultCr = 16, AncientCr = 23 },
            new Colour { Name = "Green",  Element = "poison",    Breath = "Poison Breath", Style = "poison", Align = "lawful evil", Tint = new Color(0.4f, 0.9f, 0.4f), Glow = new Color(0.05f, 0.2f, 0.05f), Biome = global::Heightmap.Biome.Mistlands,    Mods = "poison:Immune",           AdultCr = 15, AncientCr = 22 },
            new Colour { Name = "Black",  Element = "poison",    Breath = "Acid Breath", Style = "acid", Align = "chaotic evil", Tint = new Color(0.22f, 0.22f, 0.25f), Glow = new Color(0.04f, 0.08f, 0f), Biome = global::Heightmap.Biome.Swamp, Mods = "poison:Immune",        AdultCr = 14, AncientCr = 21 },
            new Colour { Name = "Brass",  Element = "fire",      Breath = "Fire Breath", Style = "fire", Align = "chaotic good", Tint = new Color(1.1f, 0.85f, 0.4f), Glow = new Color(0.2f, 0.12f, 0f), Biome = global::Heightmap.Biome.Plains, Mods = "fire:Immune", AdultCr = 13, AncientCr = 20 },
            new Colour { Name = "Bronze", Element = "lightning", Breath = "Lightning Breath", Style = "storm", Align = "lawful good", Tint = new Color(0.85f, 0.55f, 0.3f), Glow = new Color(0.12f, 0.08f, 0.05f), Biome = global::Heightmap.Biome.Plains, Mods = "lightning:Immune", AdultCr = 15, AncientCr = 22 },
            new Colour { Name = "Copper", Element = "poison",    Breath = "Acid Breath", Style = "acid", Align = "chaotic good", Tint = new Color(1f, 0.55f, 0.35f), Glow = new Color(0.15f, 0.06f, 0.02f), Biome = global::Heightmap.Biome.Mountain, Mods = "poison:Immune", AdultCr = 14, AncientCr = 21 },
            new Colour { Name = "Gold",   Element = "fire",      Breath = "Fire Breath", Style = "fire", Align = "lawful good", Tint = new Color(1.25f, 1f, 0.4f), Glow = new Color(0.3f, 0.2f, 0f), Biome = global::Heightmap.Biome.AshLands, Mods = "fire:Immune", AdultCr = 17, AncientCr = 24 },
            new Colour { Name = "Silver", Element = "frost",     Breath = "Cold Breath", Style = "frost", Align = "lawful good", Tint = new Color(0.9f, 0.95f, 1.1f), Glow = new Color(0.1f, 0.12f, 0.15f), Biome = global::Heightmap.Biome.Mountain, Mods = "frost:Immune", AdultCr = 16, AncientCr = 23 },
            new Colour { Name = "White",  Element = "frost",     Breath = "Cold Breath", Style = "frost", Align = "chaotic evil", Tint = new Color(0.95f, 1.05f, 1.25f), Glow = new Color(0.04f, 0.1f, 0.18f), Biome = global::Heightmap.Biome.Mountain, Mods = "frost:Immune,fire:Weak", AdultCr = 13, AncientCr = 20 },
        };

        /// <summary>
        /// The three channels are scaled by k and alpha is reset to 1. Results can exceed 1,
        /// matching the tints above that already do.
        /// </summary>
        private static Color Mul (Color c, float k)
        {
            return new Color(c.r * k, c.g * k, c.b * k);
        }

        public static void Add (List<FefMonsterDef> L)
        {
            foreach (Colour c in Colours)
            {
                // Ids are built without the "FEF_" prefix, which is the form IsEpic and IsDragon
                // reduce names to.
                string adult = "Adult" + c.Name + "Dragon", ancient = "Ancient" + c.Name + "Dragon";
                // White gets no adult definition, but the else branch still enters its adult id in
                // Ids.
                if (c.Name != "White")
                {
                    // Stats scale from CR 13. For Adult Red at CR 17: Health is 2400 + 150·4 =
                    // 3000, DamageMult is 0.6 + 0.05·4 = 0.8, SaveDC is 18 + 4/2 = 20, and Rider
                    // is 25 + 2·4 = 33. SaveDC uses integer division, so CR 14 gives 1/2 = 0 and a
                    // DC of 18.
                    L.Add(new FefMonsterDef
                    {
                        Id = adult, Name = "Adult " + c.Name + " Dragon", Cr = c.AdultCr.ToString(), Kind = "Huge dragon, " + c.Align,
                        Lore = "A grown " + c.Name.ToLowerInvariant() + " dragon, lord of its lair and everything around it. Its " + c.Breath.ToLowerInvariant() + " can end a war band in one breath.",
                        Bases = new[] { "Dragon" }, Faction = Character.Faction.MountainMonsters, Health = 2400f + 150f * (c.AdultCr - 13), DamageMult = 0.6f + 0.05f * (c.AdultCr - 13), Scale = 0.55f, Tint = c.Tint, Emission = c.Glow, Mods = c.Mods, SaveDC = 18 + (c.AdultCr - 13) / 2,
                        RequiredKey = AfterQueen, Drops = new[] { "Coins:200:400:100", "Crystal:3:6:100", "Ruby:1:3:60", "Silver:2:5:80" },
                    }.El(c.Element).Ab(MonAb.Rider, 25 + 2 * (c.AdultCr - 13), 0, c.Element).Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.2f, 0, "Knocked").Spawn(c.Biome, 0.25f, 3600f));
                    Ids.Add(adult);
                }
                else Ids.Add(adult);
                // Ancients scale from CR 20, darken the tint by 0.85, brighten the glow by 1.6,
                // add Siege and need AfterFader. For Ancient Red at CR 24: Health is 6000 + 1200 =
                // 7200, DamageMult is 1 + 0.32 = 1.32, SaveDC is 24, and Rider is 45 + 12 = 57.
                L.Add(new FefMonsterDef
                {
                    Id = ancient, Name = "Ancient " + c.Name + " Dragon", Cr = c.AncientCr.ToString(), Kind = "Gargantuan dragon, " + c.Align,
                    Lore = "A dragon older than the kingdoms around it, vast as a hall. The land itself bends round its lair, and its " + c.Breath.ToLowerInvariant() + " can lay waste to a valley.",
                    Bases = new[] { "Dragon" }, Faction = Character.Faction.MountainMonsters, Health = 6000f + 300f * (c.AncientCr - 20), DamageMult = 1f + 0.08f * (c.AncientCr - 20), Scale = 0.8f, Tint = Mul(c.Tint, 0.85f), Emission = Mul(c.Glow, 1.6f), Mods = c.Mods, SaveDC = 22 + (c.AncientCr - 20) / 2,
                    RequiredKey = AfterFader, Drops = new[] { "Coins:600:1200:100", "Crystal:6:12:100", "Ruby:3:6:100", "Silver:5:10:100", "BlackMetal:4:8:80" },
                }.El(c.Element).Ab(MonAb.Rider, 45 + 3 * (c.AncientCr - 20), 0, c.Element).Ab(MonAb.FrightfulPresence).Ab(MonAb.OnHitEffect, 0.3f, 0, "Knocked").Ab(MonAb.Siege).Spawn(c.Biome, 0.15f, 7200f));
                Ids.Add(ancient);
            }
            // The Kraken has fixed stats rather than CR scaling. It is marked Sea, needs
            // AfterFader and spawns in the Ocean biome.
            L.Add(new FefMonsterDef
            {
                Id = "Kraken", Name = "Kraken", Cr = "23", Kind = "Gargantuan monstrosity (titan), chaotic evil",
                Lore = "The terror of the deep: a serpent-thing of the drowned dark whose coils can crush a longship and whose storm follows it across the sea.",
                Bases = new[] { "Serpent" }, Faction = Character.Faction.SeaMonsters, Health = 9000f, DamageMult = 2.5f, Scale = 2.2f, Tint = new Color(0.35f, 0.25f, 0.55f), Emission = new Color(0.05f, 0.08f, 0.2f), Mods = "lightning:Immune,frost:Resistant,poison:Resistant", SaveDC = 23,
                RequiredKey = AfterFader, Sea = true, Drops = new[] { "Coins:800:1500:100", "SerpentScale:10:20:100", "SerpentMeat:6:12:100", "Chitin:10:20:100" },
            }.Ab(MonAb.Aura, 20, 14, "lightning").Ab(MonAb.OnHitEffect, 0.35f, 0, "Knocked").Ab(MonAb.FrightfulPresence).Ab(MonAb.Siege).Spawn(Heightmap.Biome.Ocean, 0.2f, 5400f));   // storm around it
            Ids.Add("Kraken");
            // The worm lists two bases, belongs to the Demon faction, is marked Sea and needs
            // AfterQueen.
            L.Add(new FefMonsterDef
            {
                Id = "PurpleWorm", Name = "Purple Worm", Cr = "15", Kind = "Gargantuan monstrosity, unaligned",
                Lore = "A worm long enough to tunnel under a fortress, at home in the Ashlands' burning sea. It swallows its prey whole and stings anything that escapes with the venom in its tail.",
                Bases = new[] { "BonemawSerpent", "Serpent" }, Faction = Character.Faction.Demon, Health = 5500f, DamageMult = 1.8f, Scale = 1.4f, Tint = new Color(0.55f, 0.3f, 0.7f), Mods = "fire:Resistant", SaveDC = 19,
                RequiredKey = AfterQueen, Sea = true, Drops = new[] { "Coins:300:600:100", "BonemawSerpentScale:3:6:100", "Obsidian:5:10:100" },
            }.Ab(MonAb.OnHitEffect, 0.3f, 0, "Engulfed").Ab(MonAb.Rider, 30, 0, "poison").Ab(MonAb.FrightfulPresence).Spawn(Heightmap.Biome.AshLands, 0.25f, 3600f));   // swallow whole, poison sting
            Ids.Add("PurpleWorm");
            // This definition has no Spawn call and no RequiredKey. In this code the Tarrasque is
            // placed in the world by Wake.
            L.Add(new FefMonsterDef
            {
                Id = "Tarrasque", Name = "The Tarrasque", Cr = "30", Kind = "Gargantuan monstrosity (titan), unaligned",
                Lore = "The legendary destroyer: once in an age it wakes from beneath the earth to devour all it finds. Nothing alive has seen it twice.",
                Bases = new[] { "Troll" }, Faction = Character.Faction.Boss, Health = 30000f, DamageMult = 4f, Scale = 3.2f, Tint = new Color(0.45f, 0.38f, 0.28f),
                Mods = "fire:Resistant,poison:Immune,frost:Resistant,lightning:Resistant,pierce:Resistant,slash:Resistant,blunt:Resistant", SaveDC = 25,
                Drops = new[] { "Coins:3000:5000:100", "Crystal:20:30:100", "Ruby:8:12:100", "BlackMetal:15:25:100" },
            }.Ab(MonAb.Regeneration, 40).Ab(MonAb.FrightfulPresence, 0, 0, "Frightened").Ab(MonAb.Siege).Ab(MonAb.OnHitEffect, 0.4f, 0, "Knocked"));
            Ids.Add("Tarrasque");
        }

        // extra named breaths for the signature attacks
        public static void Sigs (Action<string, string, SigKind, string, float, float, float, string> A)
        {
            // Style maps to SigKind as follows: "storm" becomes Lightning, "poison" becomes
            // Poison, and every other style becomes Fire. Under that rule Black and Copper
            // ("acid") and Silver and White ("frost") all pass SigKind.Fire.
            foreach (Colour c in Colours)
            {
                SigKind k = c.Style == "storm" ? SigKind.Lightning : c.Style == "poison" ? SigKind.Poison : SigKind.Fire;
                // White is skipped here for the same reason it is skipped in Add, so no breath is
                // registered for an adult id that has no definition.
                if (c.Name != "White") A("Adult" + c.Name + "Dragon", c.Breath, k, c.Style, 14, 1.8f, 12, "spit");
                A("Ancient" + c.Name + "Dragon", c.Breath, k, c.Style, 20, 2.2f, 12, "spit");
            }
            // Only the Kraken gets a breath apart from the dragons. The Purple Worm and the
            // Tarrasque get none here.
            A("Kraken", "Lightning Storm", SigKind.Lightning, "storm", 22, 0.9f, 10, null);
        }

        // --- the Tarrasque's wake ---
        public const string Woke = "fef_tarrasque_woke", Slain = "fef_tarrasque_slain", AfterQueen = "defeated_queen", AfterFader = "defeated_fader";
        /// <summary>
        /// Woken counts wakes in this process only and is not stored with the world. LastTarrasque
        /// keeps the most recent spawn from Wake.
        /// </summary>
        public static int Woken;
        public static GameObject LastTarrasque;

        /// <summary>
        /// Gives false when no ZoneSystem exists, so the level-up patch and Text both treat the
        /// Tarrasque as asleep there.
        /// </summary>
        public static bool HasWoken ()
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Woke);
        }


        /// <summary>
        /// Guards come first, then the Tarrasque is spawned 80 units away in a random direction,
        /// the Woke key is set, and the event is announced and logged. With force set to true the
        /// once-per-world check is skipped, so another Tarrasque can be added. The returned message
        /// is what the console command prints.
        /// </summary>
        public static string Wake (Player p, bool force)
        {
            if (p == null) return "No one to wake it for.";
            if (!force && HasWoken()) return "The Tarrasque has already woken on this world.";
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_Tarrasque") : null;
            // An early return here means the Woke key is never set, so a later level-up can still
            // try again.
            if (prefab == null) return "The Tarrasque isn't in this world (the bestiary is off).";
            float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // For example, an angle of 0 puts the spawn at the player's position plus (80, 0, 0).
            Vector3 at = p.transform.position + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 80f;
            float h;
            // When no solid ground is found, the spawn keeps the player's height.
            if (ZoneSystem.instance.GetSolidHeight(at, out h)) at.y = h + 0.5f;
            // The rotation faces the spawn point toward the player.
            LastTarrasque = FefDm.SpawnOne(prefab, at, Quaternion.LookRotation(p.transform.position - at), 1);
            if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(Woke);
            Woken++;
            string msg = "The ground splits and the Tarrasque wakes! It is coming - " + Compass(p.transform.position, at) + " of " + p.GetPlayerName() + ".";
            FefDm.Announce(msg);
            FefCampaign.Log("CAMPAIGN", "The Tarrasque wakes.");
            return msg;
        }

        /// <summary>
        /// Atan2(x, z) gives a bearing measured clockwise from +z, with +z treated as north and +x
        /// as east. For a direction of (80, 0, 0) the angle is 90°, and 90/45 = 2 gives "east". For
        /// 350°, 7.78 rounds to 8, and 8 % 8 = 0 gives "north".
        /// </summary>
        private static string Compass (Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg; if (a < 0f) a += 360f;
            string[] dirs = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
            return dirs[Mathf.RoundToInt(a / 45f) % 8];
        }

        /// <summary>
        /// Reports one of three states. Slain is checked only after Woke, so the slain text needs
        /// both keys set.
        /// </summary>
        public static string Text ()
        {
            if (HasWoken())
                return ZoneSystem.instance.GetGlobalKey(Slain) ? "The Tarrasque has been slain on this world." : "The Tarrasque is awake and roaming.";
            return "The Tarrasque sleeps. It wakes when someone first reaches level 20 (or a DM wakes it: fef tarrasque wake).";
        }

        /// <summary>
        /// Registers two console commands, and both print the returned text. Force is enabled only
        /// when the first argument is exactly "force".
        /// </summary>
        public static void Commands ()
        {
            FefAdmin.Add("tarrasque", "The Tarrasque: asleep, awake or slain.").Local = _ => FefAdmin.Out(Text());
            FefAdmin.Add("tarrasque wake", "DM: wake the Tarrasque near you (once per world; add 'force' to wake another).", true)
                .With(FefArg.Text, "force", false).Local = a => FefAdmin.Out(Wake(Player.m_localPlayer, a.Length > 0 && a[0] == "force"));
        }
    }

    [HarmonyPatch(typeof(FefLevelUpGains), "OnLevel")]
    public static class FefEpicBosses_Level_Patch // reaching 20 wakes the Tarrasque
    {
        /// <summary>
        /// Runs after FefLevelUpGains.OnLevel.
        /// </summary>
        private static void Postfix (Player p, int toLevel)
        {
            // Acts only on the local player at level 20 or above, outside self-tests, and only
            // before the first wake.
            if (p == null || p != Player.m_localPlayer || toLevel < 20 || FairySelfTest.Running || FefEpicBosses.HasWoken()) return;
            // An exception is logged as a warning instead of escaping the postfix.
            try { FefEpicBosses.Wake(p, false); } catch (Exception e) { Jotunn.Logger.LogWarning("tarrasque: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefEpicBosses_Death_Patch
    {
        /// <summary>
        /// Keeps the latest kill message. It starts empty and is overwritten by each epic death.
        /// </summary>
        public static string Last = "";

        private static void Prefix (Character __instance)
        {
            // Only the owner of the dying character's network view continues, and only for
            // characters that IsEpic recognises.
            if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsOwner() || !FefEpicBosses.IsEpic(__instance)) return;
            Last = (Localization.instance != null ? Localization.instance.Localize(__instance.m_name) : __instance.m_name) + " is slain!";
            // This compares the full prefab name, including its "FEF_" prefix.
            if (FefCreatures.PrefabOf(__instance) == "FEF_Tarrasque")
            {
                // Setting the Slain key is what switches Text to the slain message.
                if (ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(FefEpicBosses.Slain);
                Last = "The Tarrasque is slain! The world breathes again.";
            }
            // During self-tests the announcement is suppressed, but the campaign log entry is
            // still written.
            if (!FairySelfTest.Running) FefDm.Announce(Last);
            FefCampaign.Log("CAMPAIGN", Last);
        }
    }
}
