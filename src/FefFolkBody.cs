/*
 * Builds one shared creature body from the Player prefab, with AI and speeds taken from a
 * goblin-type donor, and fits it to each species from a table of text looks. Load parses the
 * built-in defaults and then an optional dev file into Looks, and Poll calls Load again when that
 * file's write time changes. Base clones and caches the body. Prepare puts the body first in each
 * looked-up species' bases and records the replaced base in OldBase. Rig reads that entry to
 * borrow the old base's strongest item damages and flight speeds, then sets the weapon or unarmed
 * strike, flight, name and FefFolkLook id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public static class FefFolkBody
    {
        // ------------------------------------------------------------------ The body.
        //
        //      One prefab for every folk species: the Player model, the goblin's
        //      AI and speeds, no attachments. Equipment hangs off it by item name.
        public const string BaseName = "FEF_FolkBase";
        /// <summary>
        /// Divisor that turns a look's height into a size factor, e.g. Orc 1.95 / 1.85 ≈ 1.05;
        /// Prepare and Rig both divide by it.
        /// </summary>
        public const float BodyHeight = 1.85f;   // the body's own height artwork is authored for

        // Altitude band for folk fliers; they get no absolute minimum altitude.
        public const float FlyLowMin = 0.9f;
        /// <summary>
        /// ApplyFly writes this band into the AI's minimum and maximum flight altitude.
        /// </summary>
        public const float FlyLowMax = 1.6f;

        // Upper limit on the unarmed strike's AI attack interval.
        public const float MaxUnarmedInterval = 3f;

        // The item whose attack the claw strike borrows.
        private const string ClawAttackFrom = "KnifeFlint";

        /// <summary>
        /// Evaluated on every access, so Load and Poll ask FefCfg for the path each time they run.
        /// </summary>
        public static string DevPath => FefCfg.DevFile("folk.txt", null);

        /// <summary>Whether the species has a folk look.</summary>
        public static bool Wants(string id)
        {
            // Lazy load on first query. Load always parses the non-empty Defaults, so after one
            // load Looks stays filled and this check does not fire again.
            if (Looks.Count == 0) Load();
            // A null id is answered here because the dictionary throws on a null key. Lookup
            // ignores case through the dictionary's comparer.
            return id != null && Looks.ContainsKey(id);
        }
        public static Look Get(string id)
        {
            if (Looks.Count == 0) Load();
            return id != null && Looks.TryGetValue(id, out var l) ? l : null;
        }
        /// <summary>
        /// Looks with a race give that race, e.g. Dryad gives WoodElf. A look with an empty race
        /// gives "Folk", and an unknown id gives null.
        /// </summary>
        public static string RaceOf(string id) => Get(id) is Look l ? (string.IsNullOrEmpty(l.Race) ? "Folk" : l.Race) : null;

        /// <summary>
        /// One species' settings. Each field starts at the value below and changes only when a
        /// parsed line names its key.
        /// </summary>
        public class Look
        {
            public string Id, Race;
            /// <summary>
            /// Colour triples parsed by V from "r,g,b" text.
            /// </summary>
            public Vector3 Skin = new Vector3(1, 1, 1), BodyTint = Vector3.one, BodyGlow = Vector3.zero, WingTint = Vector3.one, HairColor = new Vector3(0.10f, 0.08f, 0.08f);
            public float Height = 1.90f, Anim = 1f;
            /// <summary>
            /// Strike "knife" maps to the borrowed claw attack in UnarmedAttackFrom. An empty Fly
            /// makes Rig skip ApplyFly.
            /// </summary>
            public string Hair, Beard, Chest, Legs, Helmet, Cape, Utility, Weapon, Left, Strike = "knife", Fly = "";
            /// <summary>
            /// A FlySlow or FlyFast of zero makes ApplyFly fall back to 3 and 5.
            /// </summary>
            public float FlySlow, FlyFast, WingCruise, BodyGrey;
            public bool Female, BodyGlowAll;
            /// <summary>
            /// When set, the height comes from the bestiary scale instead of the height key. A
            /// later height key clears it.
            /// </summary>
            public bool BScale;
            /// <summary>
            /// Bone name to factor, from "bones=Name:factor,...". Each bones key replaces the whole
            /// set.
            /// </summary>
            public readonly Dictionary<string, float> Bones = new Dictionary<string, float>();
        }

        public static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Species id to the first existing prefab among its original bases, or "" if none exists.
        /// Filled by Prepare and read by Rig.
        /// </summary>
        public static readonly Dictionary<string, string> OldBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Source names where the current looks came from, for the reload log. LastError holds the
        /// message of the last failed Base build.
        /// </summary>
        public static string Source = "", LastError = "";
        /// <summary>
        /// Problems gathers load and rigging messages. Built gets each species id Rig finishes,
        /// appended on every call.
        /// </summary>
        public static readonly List<string> Problems = new List<string>(), Built = new List<string>();

        // The built-in looks, one species per line.
        private const string Defaults =
            "\r\n" +
            "Orc height=1.95 race=Orc skin=0.62,0.72,0.52 hair=Hair3 haircolor=0.05,0.05,0.04 chest=ArmorLeatherChest legs=ArmorLeatherLegs weapon=AxeBronze bones=Spine2:1.08,LeftHand:1.1,RightHand:1.1\r\n" +
            "Hobgoblin height=1.85 race=Hobgoblin strike=knife\r\n" +
            "Quasit height=0.7 race=Quasit strike=knife fly=low flyspeed=3.5,6,0\r\n" +
            "Imp height=0.75 race=Imp strike=knife fly=low\r\n" +
            "IceMephit height=0.7 race=IceMephit grey=1 tint=1.15,1.4,1.7 glow=0.18,0.4,0.6 strike=knife fly=low flyspeed=2.8,4.5,0\r\n" +
            "MagmaMephit height=0.75 race=MagmaMephit grey=1 tint=0.62,0.26,0.16 glow=0.9,0.2,0.02 strike=knife fly=low flyspeed=2.8,4.5,0\r\n" +
            "Sprite height=0.88 race=Sprite strike=knife fly=switch wingcruise=2\r\n" +
            "Shadow height=1.8 race=Shadow strike=knife\r\n" +
            "BoneDevil height=2.7 race=BoneDevil strike=knife\r\n" +
            "BarbedDevil height=2.2 race=BarbedDevil strike=knife\r\n" +
            "Vrock height=2.4 race=Vrock wingtint=0.85,1.2,1.3 strike=knife\r\n" +
            "AnimatedArmor height=1.9 race=AnimatedArmor strike=knife\r\n" +
            "Bugbear height=2.15 race=Bugbear skin=0.82,0.62,0.42 haircolor=0.22,0.13,0.06 chest=ArmorWolfChest legs=ArmorLeatherLegs weapon=MaceBronze bones=Spine2:1.1,LeftForeArm:1.08,RightForeArm:1.08,LeftHand:1.2,RightHand:1.2 anim=0.95\r\n" +
            "Kobold height=0.95 race=Kobold skin=0.85,0.5,0.35 legs=ArmorRagsLegs weapon=KnifeFlint bones=Head:1.15 anim=1.2\r\n" +
            "Lizardfolk height=1.9 race=Lizardfolk skin=0.6,0.75,0.5 legs=ArmorRagsLegs weapon=Club left=ShieldWood\r\n" +
            "Gnoll height=2.1 race=Gnoll strike=knife\r\n" +
            "Werebear height=2.8 race=Werebear strike=knife\r\n" +
            "ShamblingMound height=2.6 race=ShamblingMound strike=punch\r\n" +
            "ClayGolem height=3.0 race=ClayGolem strike=knife\r\n" +
            "EarthElemental height=3.2 race=EarthElemental strike=punch\r\n" +
            "Duergar height=1.45 race=Duergar skin=0.62,0.64,0.68 beard=Beard3 haircolor=0.22,0.22,0.24 chest=ArmorIronChest legs=ArmorIronLegs helmet=HelmetIron weapon=MaceIron bones=Spine1:1.1,Spine2:1.12\r\n" +
            "Satyr height=1.75 race=Satyr skin=0.95,0.78,0.62 hair=Hair7 haircolor=0.28,0.16,0.08 utility=BeltStrength weapon=KnifeFlint anim=1.1\r\n" +
            "Dryad height=1.67 female=1 race=WoodElf skin=0.62,0.74,0.46 hair=Hair9 haircolor=0.2,0.38,0.1 chest=ArmorRagsChest legs=ArmorRagsLegs tint=0.5,0.72,0.55\r\n" +
            "GreenHag height=1.75 race=GreenHag strike=knife\r\n" +
            "NightHag height=1.85 race=NightHag strike=knife\r\n" +
            "SeaHag height=1.75 race=SeaHag strike=knife\r\n" +
            "StoneGiant height=5.0 race=StoneGiant strike=punch\r\n" +
            "Medusa height=1.75 race=Medusa weapon=SwordBronze\r\n" +
            "Deva height=2.2 race=Aesborn skin=1,0.95,0.88 hair=Hair5 haircolor=0.9,0.78,0.42 chest=ArmorPaddedCuirass legs=ArmorPaddedGreaves weapon=MaceSilver anim=0.95\r\n" +
            "FleshGolem height=1.82 race=Goliath skin=0.62,0.7,0.58 hair=Hair1 haircolor=0.08,0.08,0.07 chest=ArmorRagsChest legs=ArmorRagsLegs bones=Spine2:1.12,LeftArm:1.1,RightArm:1.1,LeftHand:1.25,RightHand:1.25 anim=0.8 tint=0.6,0.9,0.95\r\n" +
            "Werewolf height=1.76 race=Werewolf strike=knife\r\n" +
            "Zombie height=1.8 race=Zombie strike=knife\r\n" +
            "Banshee height=1.7 race=Banshee strike=knife\r\n" +
            "Ghoul height=1.8 race=Ghoul strike=knife\r\n" +
            "Mummy height=1.8 race=Mummy strike=knife\r\n" +
            "Wight height=1.85 race=Wight strike=knife\r\n" +
            "VampireSpawn height=1.8 race=VampireSpawn strike=knife\r\n" +
            "Ogre height=3.2 race=Ogre strike=punch\r\n" +
            "Troll height=3.3 race=Troll strike=punch\r\n" +
            "Goblin height=1.1 race=Goblin strike=knife\r\n" +
            "Minotaur height=3.5 race=Minotaur strike=punch\r\n" +
            "FireGiant height=4.8 race=FireGiant strike=punch\r\n" +
            "FrostGiant height=5.2 race=FrostGiant strike=punch\r\n" +
            "StormGiant height=5.8 race=StormGiant strike=punch\r\n" +
            "Yeti height=3.0 race=Yeti strike=punch\r\n" +
            "AbominableYeti height=4.6 race=Yeti strike=punch\r\n" +
            "Chuul height=2.4 race=Chuul strike=knife\r\n" +
            "Ghast height=1.7 race=Ghoul strike=knife\r\n" +
            "Ettin height=4.2 race=Ettin strike=punch\r\n" +
            "Wereboar height=1.9 race=Wereboar strike=knife\r\n" +
            "Lich height=1.85 race=Lich strike=knife\r\n" +
            "IronGolem height=3.6 race=IronGolem strike=punch\r\n" +
            "Specter height=1.8 race=Specter strike=knife\r\n" +
            "Gargoyle height=1.9 race=Gargoyle strike=knife\r\n" +
            "Succubus height=1.85 race=Succubus female=1 strike=knife\r\n" +
            "Incubus height=1.95 race=Incubus strike=knife\r\n" +
            "Hezrou height=2.6 race=Hezrou strike=punch\r\n" +
            "PitFiend height=3.6 bscale=1 race=PitFiend strike=knife\r\n" +
            "Balor height=4.0 bscale=1 race=Balor strike=knife\r\n" +
            "FireElemental height=2.6 race=FireElemental glow=1.6,1.15,0.7 glowall=1 strike=knife\r\n" +
            "Otyugh height=2.3 race=Otyugh strike=knife\r\n" +
            "Sahuagin height=1.8 race=Sahuagin strike=knife\r\n" +
            "Magmin height=1.2 race=Magmin glow=1,0.75,0.45 strike=punch\r\n" +
            "Harpy height=1.6 race=Harpy strike=knife\r\n" +
            "HillGiant height=4.9 race=HillGiant strike=punch\r\n" +
            "WaterElemental height=2.6 race=WaterElemental strike=punch\r\n" +
            "Treant height=5.0 race=Treant strike=punch\r\n" +
            "TwigBlight height=0.9 race=TwigBlight strike=knife\r\n" +
            "AirElemental height=2.6 race=AirElemental strike=knife\r\n";

        public static void Load()
        {
            // Clearing first means a key removed from the dev file returns to its default on
            // reload, instead of keeping the last file value.
            Looks.Clear();

            // Defaults first, the deployed file next, each line replacing the fields
            // it names and leaving the rest alone.
            Parse(Defaults);
            Source = "defaults";

            try
            {
                // With no dev file only the defaults apply. A read failure is recorded in
                // Problems, and the defaults already parsed stay in place.
                if (DevPath is string f && File.Exists(f))
                {
                    Parse(File.ReadAllText(f));
                    Source = "defaults + " + f;
                    // Stored so Poll can skip reloading until the file's write time changes.
                    s_devTime = File.GetLastWriteTimeUtc(f);
                }
            }
            catch (Exception e) { Problems.Add($"folk.txt: {e.Message}"); }

            // bscale looks take their height from the bestiary scale.
            try
            {
                // Searches the bestiary for each bscale look. A scale of 0.1 or below keeps the
                // parsed height; a scale of 2 gives 2 × 1.85 = 3.7.
                foreach (var l in Looks.Values)
                    if (l.BScale && FefBestiaryData.All.FirstOrDefault(x => x.Id == l.Id) is FefMonsterDef d && d.Scale > 0.1f)
                        l.Height = d.Scale * BodyHeight;
            }
            catch (Exception e) { Problems.Add($"folk bscale: {e.Message}"); }

            // Bumped on every load so readers can spot a reload by comparing numbers.
            Version++;
        }
        public static int Version;

        // Reloads the dev file when its write time changes, checked at most every 2 s.
        private static DateTime s_devTime;
        /// <summary>
        /// Starts at zero, so the first Poll checks the file at once.
        /// </summary>
        private static float s_nextPoll;
        internal static void Poll()
        {
            // Unscaled time keeps the two-second check running while game time is slowed or
            // paused.
            if (Time.unscaledTime < s_nextPoll) return;
            s_nextPoll = Time.unscaledTime + 2f;
            try
            {
                if (DevPath is null || !File.Exists(DevPath)) return;
                var t = File.GetLastWriteTimeUtc(DevPath);
                // Load stores the new write time in s_devTime, so the next poll finds the times
                // equal and returns. A file that appears after startup differs from the unset time
                // and gets loaded.
                if (t == s_devTime) return;
                Load();
                Jotunn.Logger.LogInfo($"Folk: looks reloaded from {Source} (version {Version})");
            }
            catch { }
        }
        /// <summary>
        /// Each non-blank line not starting with # reads "Id key=value ...". A line whose id
        /// already exists edits that Look in place, which lets the dev file override defaults field
        /// by field.
        /// </summary>
        internal static void Parse(string text)
        {
            // Splitting on '\n' and trimming each piece also handles "\r\n" line ends.
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // p[0] exists because the trimmed line is non-empty. A new id gets a fresh Look
                // with the default fields.
                if (!Looks.TryGetValue(p[0], out var l)) Looks[p[0]] = l = new Look { Id = p[0] };
                for (int i = 1; i < p.Length; i++)
                {
                    // Tokens with no '=' or a leading '=' are skipped. Unknown keys fall through
                    // the switch and are ignored.
                    int eq = p[i].IndexOf('='); if (eq <= 0) continue;
                    var k = p[i].Substring(0, eq).ToLowerInvariant();
                    // "-" clears text fields to "", so a dev line such as "weapon=-" drops a
                    // default weapon. Numeric keys parse the raw v, where "-" fails and the old
                    // value stays.
                    var v = p[i].Substring(eq + 1); var e = v == "-" ? "" : v;
                    switch (k)
                    {
                        // An explicit height turns bscale off, so order within a line matters:
                        // "height=2 bscale=1" ends with BScale on, "bscale=1 height=2" with it
                        // off.
                        case "height": l.Height = F(v, l.Height); l.BScale = false; break;
                        case "bscale": l.BScale = v == "1" || v == "true"; break;
                        case "anim": l.Anim = F(v, l.Anim); break;
                        case "race": l.Race = e; break;
                        case "fly": l.Fly = e.ToLowerInvariant(); break;
                        // Needs three parts and ignores the third, e.g. "3.5,6,0" gives slow 3.5
                        // and fast 6. A malformed value gives zeros, which ApplyFly treats as "use
                        // defaults".
                        case "flyspeed": var w = V(v, Vector3.zero); l.FlySlow = w.x; l.FlyFast = w.y; break;
                        case "wingcruise": l.WingCruise = F(v, 0); break;
                        case "female": l.Female = v == "1" || v == "true"; break;
                        case "skin": l.Skin = V(v, l.Skin); break;
                        case "tint": l.BodyTint = V(v, l.BodyTint); break;
                        case "wingtint": l.WingTint = V(v, l.WingTint); break;
                        case "glow": l.BodyGlow = V(v, l.BodyGlow); break;
                        case "grey": l.BodyGrey = F(v, l.BodyGrey); break;
                        // Any positive number turns it on. Unparsable text reads as 0, which
                        // leaves it off.
                        case "glowall": l.BodyGlowAll = F(v, 0) > 0; break;
                        case "haircolor": l.HairColor = V(v, l.HairColor); break;
                        case "hair": l.Hair = e; break;
                        case "beard": l.Beard = e; break;
                        case "chest": l.Chest = e; break;
                        case "legs": l.Legs = e; break;
                        case "helmet": l.Helmet = e; break;
                        case "cape": l.Cape = e; break;
                        case "utility": l.Utility = e; break;
                        case "weapon": l.Weapon = e; break;
                        case "left": l.Left = e; break;
                        // An empty or "-" value restores "knife". Other values are lower-cased to
                        // match UnarmedAttackFrom.
                        case "strike": l.Strike = string.IsNullOrEmpty(e) ? "knife" : e.ToLowerInvariant(); break;
                        case "bones":
                            // "Spine2:1.08,LeftHand:1.1" gives two entries. Pairs without exactly
                            // one colon are skipped, and an unparsable factor becomes 1.
                            l.Bones.Clear();
                            foreach (var pr in e.Split(','))
                            { var kv = pr.Split(':'); if (kv.Length == 2) l.Bones[kv[0]] = F(kv[1], 1f); }
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Invariant culture makes "1.08" parse the same on every system locale. Any failure
        /// returns the caller's fallback.
        /// </summary>
        private static float F(string s, float def) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
        private static Vector3 V(string s, Vector3 def)
        {
            var p = s.Split(',');
            // Falls back per component: "1,x,0.5" with fallback (1,1,1) gives (1,1,0.5). A count
            // other than three returns the fallback whole.
            return p.Length == 3 ? new Vector3(F(p[0], def.x), F(p[1], def.y), F(p[2], def.z)) : def;
        }
        /// <summary>
        /// Stable hash of an item name, with 0 standing for no item.
        /// </summary>
        internal static int Hash(string item) => string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();

        // ------------------------------------------------------------------
        // BASE + STRIKE
        // ------------------------------------------------------------------
        public static GameObject Base()
        {
            // Built once and cached. A failed build leaves s_base null, so the next call tries
            // again.
            if (s_base != null) return s_base;
            try
            {
                // Greydwarf is the donor when no Goblin prefab exists.
                var player = PrefabManager.Instance.GetPrefab("Player");
                var donor = PrefabManager.Instance.GetPrefab("Goblin") ?? PrefabManager.Instance.GetPrefab("Greydwarf");
                if (player == null || donor == null) { LastError = "no Player/Goblin prefab"; return null; }

                // The clone keeps the Player model and components. Player is then swapped for a
                // plain Humanoid that gets Player's settings.
                var go = PrefabManager.Instance.CreateClonedPrefab(BaseName, player);
                var pl = go.GetComponent<Player>();
                var h = go.AddComponent<Humanoid>();
                // Copies Character-level fields, then Humanoid-level fields, from the Player onto
                // the new Humanoid before the Player component is destroyed.
                CopyFields(typeof(Character), pl, h);
                CopyFields(typeof(Humanoid), pl, h);

                // ToList takes a snapshot because components are destroyed inside the loop.
                foreach (var mb in go.GetComponents<MonoBehaviour>().ToList())
                {
                    if (mb == null || mb == h) continue;
                    var n = mb.GetType().Name;
                    // Removes the player-only behaviours and any of this namespace's components
                    // carried by the Player prefab. The new Humanoid drives the body instead.
                    if (mb is Player || n == "PlayerController" || n == "Talker" || n == "Skills" ||
                        mb.GetType().Namespace == "FairyRace")
                        UnityEngine.Object.DestroyImmediate(mb);
                }

                var dh = donor.GetComponent<Humanoid>();
                var ai = go.AddComponent<MonsterAI>();
                var dai = donor.GetComponent<MonsterAI>();
                // Takes the donor's BaseAI and MonsterAI settings when it has a MonsterAI.
                // Otherwise the new MonsterAI keeps its own defaults.
                if (dai != null) { CopyFields(typeof(BaseAI), dai, ai); CopyFields(typeof(MonsterAI), dai, ai); }
                // A fresh empty list, so the body consumes nothing and does not share the list
                // reference copied from the donor.
                ai.m_consumeItems = new List<ItemDrop>();

                if (dh != null)
                {
                    // Movement speeds and hit effects come from the donor. Without a donor
                    // Humanoid, the values copied from Player remain.
                    h.m_walkSpeed = dh.m_walkSpeed; h.m_speed = dh.m_speed; h.m_runSpeed = dh.m_runSpeed;
                    h.m_turnSpeed = dh.m_turnSpeed; h.m_runTurnSpeed = dh.m_runTurnSpeed;
                    h.m_hitEffects = dh.m_hitEffects; h.m_critHitEffects = dh.m_critHitEffects;
                }
                // The item arrays are emptied so nothing spawns from Player or donor settings. Rig
                // later fills m_defaultItems per species.
                h.m_name = "Folk"; h.m_group = ""; h.m_boss = false;
                h.m_defaultItems = new GameObject[0]; h.m_randomWeapon = new GameObject[0];
                h.m_randomArmor = new GameObject[0]; h.m_randomShield = new GameObject[0]; h.m_randomSets = new Humanoid.ItemSet[0];
                // Death effects are made to scale with the creature, so a large species' death
                // effect matches its size.
                if (h.m_deathEffects?.m_effectPrefabs != null)
                    foreach (var ed in h.m_deathEffects.m_effectPrefabs)
                        if (ed != null) { ed.m_scale = true; ed.m_inheritParentScale = true; }

                if (go.GetComponent<CharacterDrop>() == null) go.AddComponent<CharacterDrop>();
                go.AddComponent<FefFolkLook>();
                var znv = go.GetComponent<ZNetView>();
                // Persistent, so spawned instances are stored with the world.
                if (znv != null) znv.m_persistent = true;

                PrefabManager.Instance.AddPrefab(go);
                s_base = go;
                Jotunn.Logger.LogInfo($"Folk: built {BaseName} (Player body, AI and speeds from the {donor.name}).");
                return go;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                Jotunn.Logger.LogWarning("Folk: couldn't build the folk body: " + e);
                return null;
            }
        }

        public static void Prepare()
        {
            // Puts the folk body in front of every folk species' bases and remembers
            // the base it stands in for.
            if (Base() == null) return;
            foreach (var d in FefBestiaryData.All)
            {
                // Skips species with no look, with no bases, or whose first base is already the
                // body. That last check keeps a second Prepare run from prepending twice.
                var l = Get(d.Id); if (l == null || d.Bases is null || d.Bases.Length == 0 || d.Bases[0] == BaseName) continue;
                // The first existing prefab among the old bases; Strike, Rig and ApplyFly read it.
                OldBase[d.Id] = d.Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null) ?? "";
                // Prepends the body, e.g. ["Goblin"] becomes ["FEF_FolkBase", "Goblin"]. The scale
                // step below then ties size to height: a height of 3.7 gives scale 3.7 / 1.85 = 2.
                d.Bases = new[] { BaseName }.Concat(d.Bases).ToArray();
                // The folk model keeps its own palette: no tint, opaque, no glow.
                d.Tint = Color.white;
                d.Alpha = 1f;
                d.Emission = Color.black;
                // bscale takes the height from the scale; otherwise the height sets the scale.
                if (l.BScale) l.Height = d.Scale * BodyHeight;
                else d.Scale = l.Height / BodyHeight;
            }
        }

        /// <summary>
        /// MemberwiseClone is protected, so reflection is used to call it. Copy uses it for a
        /// shallow copy of an item's shared data.
        /// </summary>
        private static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Copies only fields declared on t itself, not on its base types, and skips readonly and
        /// constant fields. Reference fields end up shared between source and destination, and any
        /// failing field is left as it was.
        /// </summary>
        private static void CopyFields(Type t, object src, object dst)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsLiteral) continue;
                try { f.SetValue(dst, f.GetValue(src)); } catch { }
            }
        }

        public static void Rig(GameObject prefab, FefMonsterDef d)
        {
            var l = Get(d.Id); if (l == null) return;
            var h = prefab.GetComponent<Humanoid>(); if (h == null) return;
            // Size has a floor of 0.4: Goblin 1.1 / 1.85 ≈ 0.59, while Quasit 0.7 / 1.85 ≈ 0.38
            // becomes 0.4.
            var size = Mathf.Max(0.4f, l.Height / BodyHeight);

            // The base the folk body replaced, as Prepare stashed it.
            OldBase.TryGetValue(d.Id, out var oldBase);
            // Null when Prepare stored no old base or that base carries no damaging item. Copy
            // then keeps the item's own damages.
            var strike = Strike(oldBase);

            var items = new List<GameObject>();
            var wep = Weapon(l.Weapon, size, d.Id, strike); if (wep != null) items.Add(wep);
            // Replaces the defaults entirely, so the body carries at most the one chosen weapon.
            h.m_defaultItems = items.ToArray();
            // Without a weapon the unarmed strike is rigged and its interval capped.
            if (wep == null)
            {
                // Starts from the prefab's existing unarmed item. If there is none, it stays null
                // and the cap below is skipped.
                h.m_unarmedWeapon = Unarmed(h.m_unarmedWeapon, size, strike, l.Strike);
                var us = h.m_unarmedWeapon?.m_itemData?.m_shared;
                // E.g. an interval of 4 taken from the strike item is lowered to 3. Shorter
                // intervals are kept.
                if (us != null && us.m_aiAttackInterval > MaxUnarmedInterval)
                {
                    Jotunn.Logger.LogInfo($"Folk: {d.Id} unarmed aiAttackInterval {us.m_aiAttackInterval:0.0} -> {MaxUnarmedInterval:0.0}");
                    us.m_aiAttackInterval = MaxUnarmedInterval;
                }
            }
            // Flight is applied after the unarmed strike is copied. Copy sets m_aiWhenFlying to
            // false, and ApplyFly turns it back on; swapping these two steps would undo that.
            if (l.Fly.Length > 0) ApplyFly(prefab, h, oldBase, l.Fly, l);

            // The display name is the species token with a leading "$".
            h.m_name = "$" + d.Token;

            // Reuses the FefFolkLook that Base added, or adds one to prefabs without it.
            var fl = prefab.GetComponent<FefFolkLook>() ?? prefab.AddComponent<FefFolkLook>();
            fl.Id = d.Id;
            Built.Add(d.Id);
        }

        /// <summary>Flight: the old base's own flight speeds when it flies, else the look's
        /// flyspeed or defaults. "switch" gates flight behind FefFolkSwitchFlight; every mode
        /// holds the low altitude band.</summary>
        private static void ApplyFly(GameObject prefab, Humanoid hum, string oldBase, string mode, Look look = null)
        {
            // BaseAI also covers the MonsterAI that Base adds.
            var ai = prefab.GetComponent<BaseAI>();
            var donor = string.IsNullOrEmpty(oldBase) ? null : PrefabManager.Instance.GetPrefab(oldBase);
            var dc = donor != null ? donor.GetComponent<Character>() : null;
            // A flying old base lends its speeds, turn speed and acceleration. Otherwise only slow
            // and fast speeds are set.
            if (dc != null && dc.m_flying)
            {
                hum.m_flySlowSpeed = dc.m_flySlowSpeed;
                hum.m_flyFastSpeed = dc.m_flyFastSpeed;
                hum.m_flyTurnSpeed = dc.m_flyTurnSpeed;
                hum.m_acceleration = dc.m_acceleration;
            }
            else
            {
                // The look's flyspeed, else defaults.
                hum.m_flySlowSpeed = look is Look l && l.FlySlow > 0 ? l.FlySlow : 3f;
                // With no flying old base, Quasit's "3.5,6,0" gives 3.5 and 6, while Imp has no
                // flyspeed and gets 3 and 5.
                hum.m_flyFastSpeed = look is Look l2 && l2.FlyFast > 0 ? l2.FlyFast : 5f;
            }
            // "switch" mode starts grounded with m_flying off and gets one FefFolkSwitchFlight.
            // Every other non-empty mode starts flying.
            bool gated = mode == "switch";
            hum.m_flying = !gated;
            var hover = prefab.GetComponent<FefFolkHoverPose>() ?? prefab.AddComponent<FefFolkHoverPose>();
            // HoldBand is set in every mode; Gated records whether flight waits on the switch.
            hover.HoldBand = true; hover.Gated = gated;
            if (gated)
            {
                if (prefab.GetComponent<FefFolkSwitchFlight>() == null) prefab.AddComponent<FefFolkSwitchFlight>();
            }
            var us = hum.m_unarmedWeapon?.m_itemData?.m_shared;
            // In every fly mode the unarmed strike may be used while airborne.
            if (us != null) us.m_aiWhenFlying = true;
            // Without an AI component the altitude band and fly settings are left unset.
            if (ai == null) return;
            ai.m_randomFly = false;
            ai.m_flyAltitudeMin = FlyLowMin;
            ai.m_flyAltitudeMax = FlyLowMax;
            // Zero absolute minimum, matching the note on the altitude band.
            ai.m_flyAbsMinAltitude = 0f;
        }
        /// <summary>The highest-damage item the old base can carry: its default items,
        /// random weapons and random sets. Null when there is no such humanoid base.</summary>
        internal static ItemDrop Strike(string baseName)
        {
            // Null for an empty name, a missing prefab, or a prefab with no Humanoid.
            var h = string.IsNullOrEmpty(baseName) ? null : PrefabManager.Instance.GetPrefab(baseName)?.GetComponent<Humanoid>();
            if (h == null) return null;
            // Null arrays count as empty. Random sets add their items too.
            var items = (h.m_defaultItems ?? new GameObject[0]).Concat(h.m_randomWeapon ?? new GameObject[0]).ToList();
            if (h.m_randomSets != null) foreach (var set in h.m_randomSets) if (set?.m_items != null) items.AddRange(set.m_items);
            // bestDmg starts at zero, so items with no total damage never win, and ties keep the
            // first. Totals 10, 25, 25 pick the first 25.
            ItemDrop best = null; float bestDmg = 0f;
            foreach (var it in items)
            {
                var id = it?.GetComponent<ItemDrop>();
                if (id == null) continue;
                float dmg = id.m_itemData.m_shared.m_damages.GetTotalDamage();
                if (dmg > bestDmg) { bestDmg = dmg; best = id; }
            }
            return best;
        }

        /// <summary>The chosen weapon by item name. Null when the name is empty or names
        /// no item, the latter noted in Problems.</summary>
        private static GameObject Weapon(string name, float size, string id, ItemDrop strike)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var go = PrefabManager.Instance.GetPrefab(name);
            // A name that resolves to no prefab, or to one without ItemDrop, is logged under the
            // species id.
            if (go == null || go.GetComponent<ItemDrop>() == null)
            { Problems.Add($"{id}: no weapon {name}"); return null; }
            // Returns a clone, so the named item prefab itself is left unchanged.
            return Copy(go, size, strike).gameObject;
        }

        /// <summary>Where the unarmed strike's attack comes from. Null for the punch; every
        /// other setting borrows the KnifeFlint attack.</summary>
        public static string UnarmedAttackFrom(string strikeSetting)
        {
            // Any setting other than "punch", including "knife" and unknown words, borrows the
            // claw attack.
            switch (strikeSetting)
            {
                case "punch": return null;
                default:      return ClawAttackFrom;
            }
        }

        /// <summary>The body's own unarmed item, copied, with the KnifeFlint attack unless the
        /// strike is a punch. A missing KnifeFlint keeps the body's own attack.</summary>
        private static ItemDrop Unarmed(ItemDrop src, float size, ItemDrop strike, string strikeSetting)
        {
            if (src == null) return null;
            var attackFrom = UnarmedAttackFrom(strikeSetting);
            // A punch keeps the body's own attack but still takes the strike damages and size
            // scaling.
            if (attackFrom == null) return Copy(src.gameObject, size, strike);
            var set = PrefabManager.Instance.GetPrefab(attackFrom)?.GetComponent<ItemDrop>();
            // With no KnifeFlint, set is null, so Copy gets no replacement and keeps the item's
            // own attack.
            if (set == null) Problems.Add("unarmed: no KnifeFlint for the claw strike, the punch stays");
            return Copy(src.gameObject, size, strike, set?.m_itemData.m_shared.m_attack);
        }

        /// <summary>An inactive-instantiated copy of the item prefab, kept across scene loads,
        /// with its own item and shared data, the strike's damages, attacks scaled to the body
        /// and AI fields set so the folk can use it.</summary>
        /// <param name="attackFrom">The attack to use instead of the item's own, if any.</param>
        private static ItemDrop Copy(GameObject cur, float size, ItemDrop strike, Attack attackFrom = null)
        {
            // The source is deactivated during Instantiate so the clone starts inactive and does
            // not run as a live object. The finally block restores the source's state even if
            // Instantiate throws.
            bool was = cur.activeSelf;
            GameObject clone;
            try { cur.SetActive(false); clone = UnityEngine.Object.Instantiate(cur); }
            finally { cur.SetActive(was); }
            // Instantiate appends "(Clone)" to names; the source name is restored on the copy.
            clone.name = cur.name;
            // Kept alive across scene loads so the rigged prefab's item reference stays valid.
            UnityEngine.Object.DontDestroyOnLoad(clone);
            var id = clone.GetComponent<ItemDrop>();
            // Item data is cloned, then shared data is shallow-copied below, so the edits that
            // follow touch only this copy.
            id.m_itemData = id.m_itemData.Clone();
            // A shallow copy of the shared data so the prefab's own stays untouched.
            var sd = (ItemDrop.ItemData.SharedData)s_clone.Invoke(id.m_itemData.m_shared, null);
            id.m_itemData.m_shared = sd;
            // The attack is cloned, so the range scaling below changes neither KnifeFlint's nor
            // the source's attack. attackFrom replaces only the primary attack.
            sd.m_attack = (attackFrom ?? sd.m_attack).Clone();
            if (sd.m_secondaryAttack != null) sd.m_secondaryAttack = sd.m_secondaryAttack.Clone();
            sd.m_useDurability = false;
            sd.m_teleportable = true;
            if (strike != null)
            {
                var s = strike.m_itemData.m_shared;
                // The strike's damages are cloned so the two items do not share one damage object.
                sd.m_damages = s.m_damages.Clone();
                sd.m_attackForce = s.m_attackForce;
                // The strike's own attack interval, when it has one.
                if (s.m_aiAttackInterval > 0f) sd.m_aiAttackInterval = s.m_aiAttackInterval;
            }
            // e.g. size 0.4 scales by 0.8, and StoneGiant's 5 / 1.85 ≈ 2.7 by 2.5. An AI range of
            // 1 then becomes 1.5 × 0.8 × 0.9 = 1.08 for the smallest folk.
            float s2 = Mathf.Clamp(size, 0.8f, 2.5f);
            sd.m_attack.m_attackRange *= s2;
            // Attacks cost no stamina, eitr or health.
            sd.m_attack.m_attackStamina = 0f;
            sd.m_attack.m_attackEitr = 0f;
            sd.m_attack.m_attackHealth = 0f;
            if (sd.m_secondaryAttack != null)
            {
                sd.m_secondaryAttack.m_attackRange *= s2;
                sd.m_secondaryAttack.m_attackStamina = 0f;
            }
            // AI fields, so a zeroed range or an unset cone doesn't lock the folk out of the item.
            sd.m_aiAttackRange = Mathf.Max(sd.m_aiAttackRange, 1.5f) * s2 * 0.9f;
            sd.m_aiAttackRangeMin = 0f;
            sd.m_aiAttackMaxAngle = Mathf.Max(sd.m_aiAttackMaxAngle, 20f);
            // Flying use is off here. ApplyFly turns it back on for the unarmed item, which is why
            // Rig calls it after this copy.
            sd.m_aiWhenFlying = false;
            sd.m_aiWhenWalking = true;
            sd.m_aiWhenSwiming = true;
            // Two seconds when neither the item nor the strike gave a positive interval.
            if (sd.m_aiAttackInterval <= 0f) sd.m_aiAttackInterval = 2f;
            return id;
        }

        /// <summary>
        /// Cached body from Base; null until a build succeeds.
        /// </summary>
        static GameObject s_base;
    }
}
