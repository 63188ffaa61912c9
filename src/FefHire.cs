/*
 * Builds a companion body once vanilla prefabs exist by cloning the Player prefab, then swapping
 * the Player component for a Humanoid with creature AI (MonsterAI), a pack Container and
 * FefHireling, and registering the result under PrefabName. Hiring runs through Hire: CanHireMore
 * checks the switch, the build and the per-player and party limits, then coins are spent, Spawn
 * instantiates and sets up the body, and the hirer's roster gains an entry. The roster is a
 * delimited string in player data. WageTick is called repeatedly with the player and reconciles
 * that roster with the loaded companions before charging daily wages. Gear comes from Kit, which
 * reads tier tables indexed by bosses defeated, and a companion's issued weapon and ammo are kept
 * on its ZDO. Init must run first, because it binds the settings and queues BuildPrefab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // ---------------------------------------------------------------
    //  Hire-a-companion: the companion is a cloned Player prefab
    // ---------------------------------------------------------------
    // A cloned Player body with creature AI (MonsterAI), a pack to carry
    // things in and FefHireling to run it. This class builds that body,
    // rolls what a companion is and wears, keeps each hirer's roster and
    // takes the daily wage.
    public static partial class FefHire
    {
        /// <summary>
        /// Spawn looks the clone up in ZNetScene by this name, so it must match the name
        /// BuildPrefab registers.
        /// </summary>
        public const string PrefabName = "FEF_Companion";
        /// <summary>
        /// RosterKey holds the hirer's full roster string in player data. CountKey holds only the
        /// count, mirrored so that other clients can read it.
        /// </summary>
        public const string RosterKey = "fef_hirelings";
        public const string CountKey = "fef_hire_n";

        /// <summary>
        /// Enabled can be read before Init has bound it; On treats that null case as switched on.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> MuteByDefault;

        // ---- settings ----
        public static ConfigEntry<int> MaxPerPlayer;
        /// <summary>
        /// Cost, CanHireMore, WageTick and PayAhead each fall back to the same numbers as these
        /// defaults (250, 400, 20, 2) when an entry is still null.
        /// </summary>
        public static ConfigEntry<int> CostRandom;
        public static ConfigEntry<int> CostCustom;
        public static ConfigEntry<int> Wage;
        public static ConfigEntry<int> MaxPartySize;

        /// <summary>
        /// Both values are in seconds: 1800 is half an hour and ReviveSeconds is two seconds.
        /// </summary>
        public const float DownedSeconds = 1800f;
        public const float ReviveSeconds = 2f;

        /// <summary>
        /// BuildPrefab sets this on failure, either to "no Player prefab" or to the exception
        /// message. CanHireMore puts it inside its refusal text.
        /// </summary>
        public static string LastBuildError = "";
        /// <summary>
        /// This is non-null only after BuildPrefab has finished without an exception, and Ready
        /// reports exactly that.
        /// </summary>
        private static GameObject s_prefab;
        /// <summary>
        /// This is the Time.time before which WageTick does nothing. Being static, one throttle
        /// serves whichever player is passed in.
        /// </summary>
        private static float s_nextWage;

        // ---- what a companion is carrying, remembered on its ZDO ----------
        public const string ZCombatWeapon = "fef_hire_cweap";
        /// <summary>
        /// Unlike the hashed int keys at the bottom, these two string keys go straight to
        /// ZDO.GetString and ZDO.Set.
        /// </summary>
        public const string ZAmmo = "fef_hire_ammo";

        // Remember what a companion's been issued, by shared prefab name.
        public static void RememberWeapon(FefHireling h, ItemDrop.ItemData it)
        {
            // With no item, no drop prefab or no network view there is nothing to name, so nothing
            // is written.
            if (h == null || it == null || it.m_dropPrefab == null || h.View == null) return;
            if (!h.View.IsValid()) return;
            // The stored value is "prefab:quality", for example "SwordIron:3". RememberedWeapon
            // hands back this whole string unsplit.
            string v = it.m_dropPrefab.name + ":" + it.m_quality;   // keep the grade: re-forge it as issued
            ZDO z = h.View.GetZDO();
            // When the value is unchanged the method returns early, so ownership isn't claimed and
            // the ZDO isn't rewritten on every call.
            if (z.GetString(ZCombatWeapon, "") == v) return;
            // This client takes ownership of the ZDO before writing, so the change is made as its
            // owner.
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            z.Set(ZCombatWeapon, v);
        }

        // Remember the ammo it's issued, by shared prefab name.
        public static void RememberAmmo(FefHireling h, ItemDrop.ItemData it)
        {
            if (h == null || it == null || it.m_dropPrefab == null || h.View == null) return;
            if (!h.View.IsValid()) return;
            // Ammo is stored by prefab name only, with no quality suffix.
            string v = it.m_dropPrefab.name;
            ZDO z = h.View.GetZDO();
            if (z.GetString(ZAmmo, "") == v) return;
            if (!h.View.IsOwner()) h.View.ClaimOwnership();
            z.Set(ZAmmo, v);
        }

        // The ammo he's issued, or null.
        public static string RememberedAmmo(FefHireling h)
        {
            // A missing companion, view or ZDO gives a null z, which ends as an empty string and a
            // null result.
            ZDO z = (h != null && h.View != null && h.View.IsValid()) ? h.View.GetZDO() : null;
            string v = z != null ? z.GetString(ZAmmo, "") : "";
            // An empty stored string counts as "nothing issued", so callers only need to test for
            // null.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// Returns the "prefab:quality" string written by RememberWeapon, or null when nothing is
        /// stored or the view is invalid.
        /// </summary>
        public static string RememberedWeapon(FefHireling h)
        {
            ZDO z = (h != null && h.View != null && h.View.IsValid()) ? h.View.GetZDO() : null;
            string v = z != null ? z.GetString(ZCombatWeapon, "") : "";
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// This stays false when BuildPrefab hasn't run yet or threw, and CanHireMore refuses every
        /// hire while it is false.
        /// </summary>
        public static bool Ready { get { return s_prefab != null; } }

        // Called from Plugin.Awake.
        public static void Init(ConfigFile cfg)
        {
            // Every setting in the "3 Companions" section goes through FairyRacePlugin.AdminOnly
            // except MuteByDefault, which takes a plain description.
            Enabled = cfg.Bind("3 Companions", "Enabled", true, FairyRacePlugin.AdminOnly("Traders offer companions for hire."));
            MaxPerPlayer = cfg.Bind("3 Companions", "MaxPerPlayer", 2, FairyRacePlugin.AdminOnly("Companions one player can have at a time."));
            CostRandom = cfg.Bind("3 Companions", "CostRandom", 250, FairyRacePlugin.AdminOnly("Coins to hire a random companion."));
            CostCustom = cfg.Bind("3 Companions", "CostCustom", 400, FairyRacePlugin.AdminOnly("Coins to hire a companion with the sex, race, class and subclass you pick."));
            Wage = cfg.Bind("3 Companions", "DailyWage", 20, FairyRacePlugin.AdminOnly("Coins each companion takes every in-game day (0 = free). Two unpaid days and they quit."));
            MuteByDefault = cfg.Bind("3 Companions", "MuteByDefault", false, "New companions you hire start muted (no voice, no chat lines). Each one can be muted or unmuted in its orders window.");
            MaxPartySize = cfg.Bind("3 Companions", "MaxPartySize", 6, FairyRacePlugin.AdminOnly("Most members a party can have, counting players and their companions (0 = no limit)."));
            // The build is deferred until Jotunn raises OnVanillaPrefabsAvailable, because it
            // needs the Player, Dverger or Goblin, and piece_chest_wood prefabs.
            PrefabManager.OnVanillaPrefabsAvailable += BuildPrefab;
        }

        // Off, nothing hires.
        public static bool On { get { return Enabled == null || Enabled.Value; } }

        // ---------------------------------------------------------------
        //  The companion's BODY
        // ---------------------------------------------------------------

        // Copies every writable instance field the type declares itself;
        // a field that won't copy is left as it is.
        private static void CopyFields(Type t, object src, object dst)
        {
            // DeclaredOnly means each call copies one level of the type hierarchy. BuildPrefab
            // therefore calls this once per level (Character, then Humanoid) to cover the
            // inherited fields.
            foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (f.IsInitOnly || f.IsLiteral) continue;   // const/readonly can't be written
                try {
                    // A field that throws on get or set is skipped, and the rest of the loop still
                    // runs.
                    f.SetValue(dst, f.GetValue(src));
                } catch {
                }
            }
        }

        /// <summary>
        /// The order matters: clone Player, add a Humanoid and copy Player's Character and Humanoid
        /// fields into it, strip the player-only components, then add and tune MonsterAI. After
        /// that it sets the Humanoid's identity, adds FefHireling and the pack, and registers the
        /// prefab. Any exception stops the build with s_prefab left null.
        /// </summary>
        public static void BuildPrefab()
        {
            // The handler unsubscribes first, so the build runs at most once, even when it fails
            // and even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= BuildPrefab;
            try {
                GameObject bodyDonor = PrefabManager.Instance.GetPrefab("Player");
                if (bodyDonor == null) { LastBuildError = "no Player prefab"; return; }
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, bodyDonor);
                Player src = go.GetComponent<Player>();
                // The Humanoid is added while the Player component still exists, so its fields can
                // be read from src before the strip loop destroys it.
                Humanoid hum = go.AddComponent<Humanoid>();
                CopyFields(typeof(Character), src, hum);
                CopyFields(typeof(Humanoid), src, hum);

                // strip the human's player-only brains (and our own player add-ons); keep body + animator + view
                foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>().ToList()) {
                    if (mb == null || mb == hum) continue;
                    string n = mb.GetType().Name;
                    // This removes Player, any component whose type is named PlayerController,
                    // Talker or Skills, and any component in the FairyRace namespace. FefHireling
                    // and the pack are added after this loop, so the strip cannot remove them.
                    if (mb is Player || n == "PlayerController" || n == "Talker" || n == "Skills" || mb.GetType().Namespace == "FairyRace")
                        UnityEngine.Object.DestroyImmediate(mb);
                }

                // Creature AI, its tuning borrowed from a humanoid creature when one is there.
                MonsterAI ai = go.AddComponent<MonsterAI>();
                // Dverger is tried first and Goblin second. With neither found, MonsterAI keeps
                // its own defaults and the log line says "defaults".
                MonsterAI donor = PrefabManager.Instance.GetPrefab("Dverger")?.GetComponent<MonsterAI>();
                if (donor == null) donor = PrefabManager.Instance.GetPrefab("Goblin")?.GetComponent<MonsterAI>();
                if (donor != null) {
                    // Two calls, one per declared level, because CopyFields only copies fields the
                    // given type declares itself.
                    CopyFields(typeof(BaseAI), donor, ai);
                    CopyFields(typeof(MonsterAI), donor, ai);
                }
                ((BaseAI)ai).m_viewRange = 30f;
                ((BaseAI)ai).m_hearRange = 20f;
                ((BaseAI)ai).m_viewAngle = 120f;
                // The fixed settings from here on are written after the donor copy, so they
                // override whatever the donor's AI had.
                ai.m_attackPlayerObjects = false;
                ai.m_enableHuntPlayer = false;
                ((BaseAI)ai).m_afraidOfFire = false;
                ((BaseAI)ai).m_avoidFire = false;
                ((BaseAI)ai).m_avoidWater = true;
                // A threshold of 0 means low health never triggers fleeing.
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ((BaseAI)ai).m_alertedMessage = "";
                // The donor's list is replaced with an empty one, so no items are configured for
                // the AI to consume.
                ai.m_consumeItems = new List<ItemDrop>();
                ((BaseAI)ai).m_randomMoveRange = 3f;
                ai.m_circulateWhileCharging = false;
                // Attacks can come at most every 0.5 s, whatever the donor used.
                ai.m_minAttackInterval = 0.5f;

                hum.m_name = "Companion";
                // The Players faction puts the body on the players' side, and m_group gives all
                // companions one shared group name.
                hum.m_faction = Character.Faction.Players;
                hum.m_group = "fef_companion";
                hum.m_health = 100f;
                hum.m_boss = false;
                // no creature loadout: what it wears is issued
                hum.m_defaultItems = new GameObject[0];
                hum.m_randomWeapon = new GameObject[0];
                hum.m_randomArmor = new GameObject[0];
                hum.m_randomShield = new GameObject[0];
                hum.m_randomSets = new Humanoid.ItemSet[0];

                go.AddComponent<FefHireling>();

                // The companion's pack: a wooden chest's settings, opened by anyone.
                Container pack = go.AddComponent<Container>();
                Container chestDonor = PrefabManager.Instance.GetPrefab("piece_chest_wood")?.GetComponent<Container>();
                // The chest's settings are copied first, and the lines after them override size,
                // privacy and the references that would still point at the chest.
                if (chestDonor != null) CopyFields(typeof(Container), chestDonor, pack);
                pack.m_name = FefLoc.L("Companion's pack");
                // 6 by 4 gives 24 slots.
                pack.m_width = 6;
                pack.m_height = 4;
                pack.m_privacy = Container.PrivacySetting.Public;
                pack.m_checkGuardStone = false;
                pack.m_autoDestroyEmpty = false;
                // The copied lid and root references belong to the chest prefab, so they are
                // cleared and the clone doesn't refer to another prefab's objects.
                pack.m_open = null;
                pack.m_closed = null;
                pack.m_rootObjectOverride = null;
                // A new, empty DropTable takes the place of the chest's, so the pack gets its own
                // table with no entries.
                pack.m_defaultItems = new DropTable();

                ZNetView view = go.GetComponent<ZNetView>();
                // A persistent view keeps the companion's ZDO saved with the world.
                if (view != null) view.m_persistent = true;

                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                // s_prefab is set only after AddPrefab succeeds, so Ready never reports a prefab
                // that wasn't registered.
                s_prefab = go;
                Jotunn.Logger.LogInfo("Companions: built FEF_Companion (AI from " + (donor != null ? donor.name : "defaults") + ").");
            } catch (Exception e2) {
                // On failure s_prefab stays null, and this message shows up in CanHireMore's
                // refusal.
                LastBuildError = e2.Message;
                Jotunn.Logger.LogWarning("Companions: couldn't build the companion body: " + (e2));
            }
        }


        // -------- recruit choices --------
        public static List<string> Races()
        {
            // Only race ids that FefAllowed.RaceAllowed accepts are offered; RandomSpec and
            // HireByCommand both choose from this list.
            return FefAllowed.RaceIds().Where(FefAllowed.RaceAllowed).ToList();
        }

        public static List<string> Classes()
        {
            // Class ids from ClassDefs.All, in that order, filtered by FefAllowed.ClassAllowed.
            return ClassDefs.All.Select(c => c.Id).Where(FefAllowed.ClassAllowed).ToList();
        }

        public static List<SubclassDef> Subclasses(string cls)
        {
            return SubclassDefs.ForClass(cls).ToList();
        }

        public static string RaceName(string id)
        {
            // A null or empty id, "Human" and "Fairy" are returned as fixed text, with no lookup
            // in RaceDefs.
            if (string.IsNullOrEmpty(id) || id == "Human") return "Human";
            if (id == "Fairy") return "Fairy";
            RaceDef d = RaceDefs.Get(id);
            string name = d != null && Localization.instance != null ? Localization.instance.Localize(d.DisplayNameToken) : id;
            // An empty localized result, or one beginning with "[", is treated as untranslated,
            // and the raw id is shown instead.
            return !string.IsNullOrEmpty(name) && !name.StartsWith("[") ? name : id;
        }

        public static string ClassName(string id)
        {
            ClassDef d = ClassDefs.All.FirstOrDefault((ClassDef c) => c.Id == id);
            string name = d != null && Localization.instance != null ? Localization.instance.Localize(d.DisplayNameToken) : id;
            return !string.IsNullOrEmpty(name) && !name.StartsWith("[") ? name : id;
        }

        public static string SubName(string id)
        {
            // An unknown id gives an empty string rather than null, so it can be joined into text
            // directly.
            return SubclassDefs.All.FirstOrDefault((SubclassDef s) => s.Id == id)?.Name ?? "";
        }

        // ---------------------------------------------------------------
        //  Randomness
        // ---------------------------------------------------------------
        public static string RandomName(bool female)
        {
            string[] pool = female ? FemaleNames : MaleNames;
            // UnityEngine.Random.Range with ints excludes the upper bound, so every index from 0
            // to Length-1 can come up.
            return pool[UnityEngine.Random.Range(0, pool.Length)];
        }

        public static HireSpec RandomSpec()
        {
            List<string> races = Races();
            List<string> classes = Classes();
            // Each sex has an even chance. Custom is left false, so a random hire is charged
            // CostRandom.
            HireSpec spec = new HireSpec { Female = UnityEngine.Random.value < 0.5f };
            // When no race or class is allowed, the spec falls back to "Human" and "Fighter". A
            // class with no subclasses gets an empty Subclass.
            spec.Race = races.Count > 0 ? races[UnityEngine.Random.Range(0, races.Count)] : "Human";
            spec.Class = classes.Count > 0 ? classes[UnityEngine.Random.Range(0, classes.Count)] : "Fighter";
            List<SubclassDef> subs = Subclasses(spec.Class);
            spec.Subclass = subs.Count > 0 ? subs[UnityEngine.Random.Range(0, subs.Count)].Id : "";
            spec.Name = RandomName(spec.Female);
            return spec;
        }

        // The world's progression: bosses defeated, 0-6.
        public static int Tier()
        {
            // Each of the six boss keys found set in ZoneSystem adds one. If ZoneSystem is missing
            // or the loop throws, the count so far is kept.
            int n = 0;
            try {
                foreach (string key in new string[] { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen" })
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) n++;
            } catch {
            }
            // The result lies in 0..6, which are the seven row indexes of the gear tables and of
            // MaxHp's base table.
            return Mathf.Clamp(n, 0, 6);
        }

        // Name pools for random companions.
        internal static readonly string[] MaleNames = new string[]
        {
            "Arne", "Bjorn", "Dag", "Einar", "Frode", "Gunnar", "Halvar", "Ivar", "Jarl", "Knut",
            "Leif", "Magnus", "Njal", "Orm", "Ragnar", "Sigurd", "Torvald", "Ulf", "Vidar", "Yngve",
            "Aldric", "Bram", "Corvin", "Doran", "Edric", "Fenwick", "Garrick", "Hollis"
        };
        /// <summary>
        /// RandomName draws from this pool for a female spec and from MaleNames otherwise, each
        /// name equally likely.
        /// </summary>
        internal static readonly string[] FemaleNames = new string[]
        {
            "Astrid", "Brynja", "Dagny", "Eira", "Freydis", "Gudrun", "Hild", "Ingrid", "Jorunn", "Kari",
            "Liv", "Ragna", "Sigrid", "Solveig", "Thora", "Ylva", "Asa", "Bera", "Aveline", "Briar",
            "Cressa", "Delia", "Elowen", "Fenna", "Greta", "Isolde"
        };

        // ---------------------------------------------------------------
        //  What it wears: the real crafting materials by progression
        // ---------------------------------------------------------------
        // Index = tier (bosses defeated). The roll never goes above it and
        // falls back to a lower tier where a prefab is missing.
        static readonly string[][] Melee = new string[][]
        {
            new[] { "AxeStone",      "ShieldWood",             "KnifeFlint",       "AxeStone",      "Club" },
            new[] { "SwordBronze",   "ShieldBronzeBuckler",    "KnifeCopper",      "AxeBronze",     "MaceBronze" },
            new[] { "SwordIron",     "ShieldBanded",           "KnifeChitin",      "Battleaxe",     "MaceIron" },
            new[] { "SwordSilver",   "ShieldSilver",           "KnifeSilver",      "Battleaxe",     "MaceSilver" },
            new[] { "SwordBlackmetal","ShieldBlackmetal",      "KnifeBlackMetal",  "AtgeirBlackmetal","MaceNeedle" },
            new[] { "SwordMistwalker","ShieldCarapace",         "KnifeSkollAndHati","AxeJotunBane",  "MaceNeedle" },
            new[] { "SwordNiedhogg",  "ShieldFlametal",         "KnifeSkollAndHati","AxeBerzerkr",   "MaceEldner" },
        };
        /// <summary>
        /// Column 0 is the bow and column 1 the arrows. Kit gives 60 of the arrows.
        /// </summary>
        static readonly string[][] Bows = new string[][]
        {   // {bow, arrows}
            new[] { "Bow",            "ArrowWood" },
            new[] { "BowFineWood",    "ArrowFlint" },
            new[] { "BowHuntsman",    "ArrowIron" },
            new[] { "BowHuntsman",    "ArrowSilver" },
            new[] { "BowDraugrFang",  "ArrowNeedle" },
            new[] { "BowSpineSnap",   "ArrowCarapace" },
            new[] { "BowAshlands",    "ArrowCharred" },
        };
        /// <summary>
        /// Fighter and Paladin take this table at their tier, while Runesmith and Cleric take it
        /// one tier lower.
        /// </summary>
        static readonly string[][] Heavy = new string[][]  // chest, legs, helm
        {
            new[] { "ArmorLeatherChest",        "ArmorLeatherLegs",   "HelmetLeather" },
            new[] { "ArmorBronzeChest",         "ArmorBronzeLegs",    "HelmetBronze" },
            new[] { "ArmorIronChest",           "ArmorIronLegs",      "HelmetIron" },
            new[] { "ArmorWolfChest",           "ArmorWolfLegs",      "HelmetDrake" },
            new[] { "ArmorPaddedCuirass",       "ArmorPaddedGreaves", "HelmetPadded" },
            new[] { "ArmorCarapaceChest",       "ArmorCarapaceLegs",  "HelmetCarapace" },
            new[] { "ArmorFlametalChest",       "ArmorFlametalLegs",  "HelmetFlametal" },
        };
        /// <summary>
        /// The columns match Heavy: chest, legs, helm. Every class that doesn't wear Heavy draws
        /// its armour from this table.
        /// </summary>
        static readonly string[][] Light = new string[][]
        {
            new[] { "ArmorLeatherChest",        "ArmorLeatherLegs",   "HelmetLeather" },
            new[] { "ArmorTrollLeatherChest",   "ArmorTrollLeatherLegs","HelmetTrollLeather" },
            new[] { "ArmorRootChest",           "ArmorRootLegs",      "HelmetRoot" },
            new[] { "ArmorFenringChest",        "ArmorFenringLegs",   "HelmetFenring" },
            new[] { "ArmorPaddedCuirass",       "ArmorPaddedGreaves", "HelmetPadded" },
            new[] { "ArmorMageChest",           "ArmorMageLegs",      "HelmetMage" },
            new[] { "ArmorMageChest_Ashlands",  "ArmorMageLegs_Ashlands","HelmetMage_Ashlands" },
        };

        /// <summary>
        /// One cape per tier. CapeTrollHide appears twice, so tiers 1 and 2 get the same cape.
        /// </summary>
        static readonly string[] Capes = new string[]
        { "CapeDeerHide", "CapeTrollHide", "CapeTrollHide", "CapeWolf", "CapeLinen", "CapeFeather", "CapeAsh" };

        // Returns (prefab, amount) pairs; missing prefabs are skipped silently.
        public static List<(string, int)> Kit(string cls, int tier)
        {
            List<(string, int)> k = new List<(string, int)>();
            // add drops null or empty names, which is how a null from Pick or PickCape leaves an
            // item out.
            void add(string n, int c = 1) { if (!string.IsNullOrEmpty(n)) k.Add((n, c)); }
            // The Melee columns as read here are: 0 sword or stone axe, 1 shield, 2 knife, 3 axe
            // or atgeir, 4 mace or club. For example, a Fighter at tier 2 with every prefab
            // present gets SwordIron, ShieldBanded, the three Iron armour pieces and
            // CapeTrollHide.
            switch (cls) {
            case "Fighter": case "Paladin":
                add(Pick(Melee, tier, 0)); add(Pick(Melee, tier, 1));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Heavy, tier, a));
                break;
            case "Barbarian":
                add(Pick(Melee, tier, 3));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Light, tier, a));
                break;
            case "Rogue": case "Monk":
                add(Pick(Melee, tier, 2));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Light, tier, a));
                break;
            case "Ranger":
                // A Ranger gets the bow and 60 arrows from the same tier row, plus a knife as a
                // melee weapon.
                add(Pick(Bows, tier, 0)); add(Pick(Bows, tier, 1), 60); add(Pick(Melee, tier, 2));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Light, tier, a));
                break;
            case "Runesmith": case "Cleric":
                add(Pick(Melee, tier, 4)); add(Pick(Melee, tier, 1));
                // Math.Max keeps this at zero, so tier 0 still reads row 0 instead of going
                // negative.
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Heavy, Math.Max(0, tier - 1), a));
                break;
            case "Druid": case "Bard":
                // A Bard gets the knife from column 2 and a Druid the mace from column 4.
                add(Pick(Melee, tier, cls == "Bard" ? 2 : 4));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Light, tier, a));
                break;
            // Any class not named above, Wizard for example, gets a knife and light armour.
            default:
                add(Pick(Melee, tier, 2));
                foreach (int a in Enumerable.Range(0, 3)) add(Pick(Light, tier, a));
                break;
            }
            // Every class gets a cape, picked by tier independently of the switch.
            add(PickCape(tier));
            return k;
        }

        static string Pick(string[][] table, int tier, int col)
        {
            // The search starts at the tier clamped into the table and walks down until ObjectDB
            // knows the prefab. For example, tier 9 starts at row 6, and a missing SwordNiedhogg
            // falls back to SwordMistwalker.
            for (int t = Mathf.Clamp(tier, 0, table.Length - 1); t >= 0; t--) {
                // A column beyond a row's length counts as missing, and the search continues with
                // the row below.
                string p = col < table[t].Length ? table[t][col] : null;
                // Without ObjectDB.instance nothing can be confirmed, so every row fails and the
                // result is null.
                if (p != null && ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(p) != null) return p;
            }
            return null;
        }

        static string PickCape(int tier)
        {
            // This is the same downward search as Pick, over the one-dimensional Capes array.
            for (int t = Mathf.Clamp(tier, 0, Capes.Length - 1); t >= 0; t--)
                if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(Capes[t]) != null) return Capes[t];
            return null;
        }

        // ---------------------------------------------------------------
        //  Stats
        // ---------------------------------------------------------------
        public static int[] Scores(string race, string cls)
        {
            // The class's base scores are combined with the racial bonus. The bonus counts only
            // when it has exactly six entries; otherwise it adds nothing.
            int[] b = FifthEd.DefaultBase(cls);
            int[] r = FifthEd.RacialBonusFor(race);
            int[] s = new int[6];
            // Each score is clamped to 3..20. For example, base 15 plus racial 2 gives 17, and
            // base 19 plus 2 is capped at 20.
            for (int i = 0; i < 6; i++) s[i] = Mathf.Clamp(b[i] + (r != null && r.Length == 6 ? r[i] : 0), 3, 20);
            return s;
        }

        /// <summary>
        /// The score minus 10 is halved and floored: 8 gives -1, 9 gives -1 (since floor(-0.5) is
        /// -1), 10 gives 0 and 15 gives 2.
        /// </summary>
        public static int Mod(int score) { return Mathf.FloorToInt((score - 10) / 2f); }

        // Hit dice at the average roll, CON mod included, scaled by
        // HitPointScale, on top of a base that grows with the tier.
        public static float MaxHp(string race, string cls, int level, int tier)
        {
            // The base HP added for each tier, indexed by the clamped tier.
            float[] baseHp = new float[] { 60f, 90f, 120f, 160f, 200f, 230f, 260f };
            int die = FifthEd.HitDie(cls);
            // A class whose hit die comes back as 0 is treated as a d8.
            if (die == 0) die = 8;
            int conMod = Mod(Scores(race, cls)[2]);
            int hp = Mathf.Max(1, die + conMod);
            // Level 1 gets the full die plus CON. Each later level adds half the die (integer
            // division) plus 1 plus CON, at least 1 per level. For example, a d10 with CON +2 at
            // level 3 gives 12 + 8 + 8 = 28.
            for (int i = 2; i <= level; i++) hp += Mathf.Max(1, die / 2 + 1 + conMod);
            float scale = FifthEd.HitPointScale != null ? FifthEd.HitPointScale.Value : 1f;
            // Continuing that example at tier 2 with scale 1: 25 + 120 + 28 = 173. A negative
            // scale counts as 0, which leaves only 25 plus the tier base.
            return 25f + baseHp[Mathf.Clamp(tier, 0, 6)] + hp * Mathf.Max(0f, scale);
        }

        public static int CastingMod(string race, string cls)
        {
            // The ability index used is 3 for Wizard; 4 for Cleric, Druid, Ranger and Monk; and 5
            // for every other class.
            int[] s = Scores(race, cls);
            switch (cls) {
                case "Wizard": return Mod(s[3]);
                case "Cleric": case "Druid": case "Ranger": case "Monk": return Mod(s[4]);
                default: return Mod(s[5]);
            }
        }

        // ---------------------------------------------------------------
        //  The hirer's roster: "id,name,paidDay,warned;..." in player data
        // ---------------------------------------------------------------
        public class RosterEntry
        {
            /// <summary>
            /// Id is the companion's ZDOID in string form. PaidDay is the last game day its wage
            /// covers, and Warned records that the one unpaid warning has been given.
            /// </summary>
            public string Id;
            public string Name;
            public int PaidDay;
            public bool Warned;
            /// <summary>Why the companion isn't with you: 0 with you (or far away), 1 waiting at its trader, 2 down. No wage is due while away.</summary>
            public int Away;
        }

        public static List<RosterEntry> Roster(Player p)
        {
            List<RosterEntry> list = new List<RosterEntry>();
            // Entries are split on ';' and fields on ','. An entry with fewer than three fields is
            // dropped. For example, "x,Bjorn,12,0,1" gives Name "Bjorn", PaidDay 12, Warned false
            // and Away 1.
            foreach (string entry in (CD.Get(p, RosterKey, "") ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] parts = entry.Split(new char[] { ',' });
                if (parts.Length < 3) continue;
                int day;
                // Entries written before Warned or Away existed parse with false and 0. A PaidDay
                // that won't parse becomes 0.
                list.Add(new RosterEntry {
                    Id = parts[0],
                    Name = parts[1].Replace('_', ' '),
                    PaidDay = int.TryParse(parts[2], out day) ? day : 0,
                    Warned = parts.Length > 3 && parts[3] == "1",
                    Away = parts.Length > 4 && int.TryParse(parts[4], out int away) ? away : 0
                });
            }
            return list;
        }

        public static void SaveRoster(Player p, List<RosterEntry> list)
        {
            // Commas and semicolons in the name turn into spaces, then spaces into underscores, so
            // a name can't break the delimiters. "Ivar Bold" is saved as "Ivar_Bold" and read back
            // as "Ivar Bold"; a name that already had underscores comes back with spaces.
            CD.Set(p, RosterKey, string.Join(";", list.Select(e =>
                e.Id + "," + (e.Name ?? "").Replace(',', ' ').Replace(';', ' ').Replace(' ', '_') + "," + e.PaidDay + "," + (e.Warned ? 1 : 0) + "," + e.Away)));
            // The count is mirrored every time the roster is saved, so other clients reading
            // CountKey see the same number.
            CD.Mirror(p, CountKey, list.Count.ToString());
        }

        // The local player reads its own roster; anyone else's count comes from the mirror.
        public static int CompanionsOf(Player p)
        {
            if (p == null) return 0;
            // Only the local player's roster is read directly. Any other player's count comes from
            // the mirrored CountKey, and an unparseable value counts as 0.
            if (p == Player.m_localPlayer) return Roster(p).Count;
            int n;
            return int.TryParse(CD.ReadMirror(p, CountKey), out n) ? n : 0;
        }

        /// <summary>Days added to the game's day (the self-test moves time on with it).</summary>
        public static int DayOffset;

        public static int Day()
        {
            // Without EnvMan the day is just the offset.
            return (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) + DayOffset;
        }

        // Players in the party plus their companions, and party members seen
        // in the last five minutes who aren't loaded.
        public static int PartySize(Player me, string partyId = null)
        {
            // This counts 1 for me plus my companions. Without a party, that's the whole answer.
            if (me == null) return 0;
            string party = partyId ?? FefParty.PartyOf(me);
            int n = 1 + CompanionsOf(me);
            if (party == null) return n;
            // Names are compared case-insensitively and counted once. A loaded player already
            // counted here isn't counted again from FefParty.Roster.
            HashSet<string> counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { me.GetPlayerName() };
            foreach (Player other in Player.GetAllPlayers()) {
                if (other == null || other == me || FefParty.PartyOf(other) != party || !counted.Add(other.GetPlayerName())) continue;
                n += 1 + CompanionsOf(other);
            }
            // A party roster name seen within the last 300 s counts as one member, without
            // companions. For example, me with 2 companions, one loaded partymate with 1, and one
            // absent member seen 60 s ago gives 3 + 2 + 1 = 6.
            foreach (KeyValuePair<string, float> seen in FefParty.Roster)
                if (Time.time - seen.Value < 300f && counted.Add(seen.Key)) n++;
            return n;
        }

        /// <summary>
        /// A null setting gives 6, and a negative value is raised to 0, which callers treat as no
        /// limit.
        /// </summary>
        public static int MaxParty { get { return MaxPartySize == null ? 6 : Mathf.Max(0, MaxPartySize.Value); } }

        // Why this player can't hire another companion, or null if they can.
        public static string CanHireMore(Player me)
        {
            // The checks run in a fixed order: switch off, no prefab, per-player cap, then party
            // size. The first that fails supplies the message.
            if (!On) return "The DM has turned companions off on this world.";
            if (!Ready) return "Companions aren't available (" + LastBuildError + ").";
            int have = CompanionsOf(me);
            int max = MaxPerPlayer != null ? MaxPerPlayer.Value : 2;
            if (have >= max) return "You already have " + have + " companion" + (have == 1 ? "" : "s") + " (most you can have: " + max + ").";
            // The +1 counts the companion about to be hired. A party of 6 with a limit of 6 is
            // refused, while 5 of 6 is allowed.
            if (MaxParty > 0 && PartySize(me) + 1 > MaxParty)
                return "Your party is full (" + PartySize(me) + " of " + MaxParty + ", counting companions).";
            return null;
        }

        public static int Cost(bool custom)
        {
            if (custom) return CostCustom != null ? CostCustom.Value : 400;
            return CostRandom != null ? CostRandom.Value : 250;
        }

        /// <summary>
        /// The order is: limits, then coin check, then spending, spawning, the roster entry and the
        /// campaign log. A free hire skips both coin steps.
        /// </summary>
        public static string Hire(Player p, HireSpec spec, Vector3 at, Vector3 home, bool free)
        {
            if (p == null) return "No character loaded.";
            string no = CanHireMore(p);
            if (no != null) return no;
            // spec.Custom chooses between the custom and random prices. With free set the cost is
            // 0 whatever Custom says.
            int cost = free ? 0 : Cost(spec.Custom);
            if (cost > 0 && FenringTalk.CountCoins(p) < cost) return "You need " + cost + " coins (you have " + FenringTalk.CountCoins(p) + ").";
            if (cost > 0 && !FenringTalk.SpendCoins(p, cost)) return "Couldn't take the coins.";
            Character c = Spawn(p, spec, at, home);
            if (c == null) return "The companion couldn't be created (see the log).";
            List<RosterEntry> roster = Roster(p);
            // The roster keys the companion by its spawned ZDOID. PaidDay is today, so no wage is
            // taken until the day number moves on.
            roster.Add(new RosterEntry { Id = c.GetZDOID().ToString(), Name = spec.Name, PaidDay = Day() });
            SaveRoster(p, roster);
            FefCampaign.Log("PARTY", new string[] { p.GetPlayerName() + " hired " + spec.Name + ", " + RaceName(spec.Race) + " " + ClassName(spec.Class) });
            return spec.Name + " (" + RaceName(spec.Race) + " " + ClassName(spec.Class)
                + (string.IsNullOrEmpty(spec.Subclass) ? "" : ", " + SubName(spec.Subclass)) + ") joins you"
                + (cost > 0 ? " for " + cost + " coins" : "") + ". Wage: " + (Wage != null ? Wage.Value : 20)
                + " coins a day. Talk to them (E) for orders.";
        }

        // Spawns the body facing the hirer and sets it up.
        public static Character Spawn(Player hirer, HireSpec spec, Vector3 at, Vector3 home)
        {
            // The prefab is looked up in ZNetScene by name, and null comes back if BuildPrefab
            // never registered it.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null) return null;
            Vector3 toHirer = hirer.transform.position - at;
            // Only the horizontal direction to the hirer is used. When the spawn point equals the
            // hirer's position, the body faces Vector3.forward.
            Quaternion facing = Quaternion.LookRotation(toHirer == Vector3.zero ? Vector3.forward : new Vector3(toHirer.x, 0f, toHirer.z));
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, facing);
            FefHireling h = go.GetComponent<FefHireling>();
            if (h == null) return null;
            // Setup receives the hirer, the spec and the home point; Hire passes the trader's
            // position as home.
            h.Setup(hirer, spec, home);
            return go.GetComponent<Character>();
        }

        public static IEnumerable<FefHireling> Loaded()
        {
            // The filter uses Unity's null check, so destroyed companions still in FefHireling.All
            // are skipped.
            return FefHireling.All.Where(h => h != null);
        }

        public static IEnumerable<FefHireling> Mine(Player p)
        {
            // Companions are matched on OwnerId. A null player compares against -1.
            return Loaded().Where(h => h.OwnerId == (p != null ? p.GetPlayerID() : -1L));
        }

        public static string ChestNameFor(string name)
        {
            return !string.IsNullOrEmpty(name) ? name + "'s Chest" : "Companion's Chest";
        }

        // Letters, digits, spaces, apostrophes and dashes; at most 24 characters; null if nothing's left.
        public static string CleanName(string n)
        {
            // Disallowed characters are removed, the result is trimmed, and double spaces
            // collapse. For example, "  Sir--Bob!!  the  Bold " becomes "Sir--Bob the Bold".
            // Trimming again after the 24-character cut drops a trailing space.
            n = new string((n ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '\'' || ch == '-').ToArray()).Trim();
            while (n.Contains("  ")) n = n.Replace("  ", " ");
            if (n.Length > 24) n = n.Substring(0, 24).Trim();
            return n.Length != 0 ? n : null;
        }

        // Exact name first, then the first whose name starts with it.
        public static FefHireling FindMine(Player p, string name)
        {
            // A null name counts as empty. After any exact match, an empty string matches the
            // first companion through StartsWith.
            return Mine(p).FirstOrDefault(h => h.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase))
                ?? Mine(p).FirstOrDefault(h => h.Name.StartsWith(name ?? "", StringComparison.OrdinalIgnoreCase));
        }

        // Every five seconds: tidy the roster, then pay each companion for the
        // days it's owed. Unpaid, it warns once and quits after two days (four
        // for a loyal one).
        public static void WageTick(Player p)
        {
            // Calls within five seconds of the last run return at once. The throttle is static, so
            // it is shared across players.
            if (p == null || Time.time < s_nextWage) return;
            s_nextWage = Time.time + 5f;
            List<RosterEntry> roster = Roster(p);
            bool changed = false;

            // drop entries with a bad id, or whose loaded body has another owner now
            foreach (RosterEntry e in roster.ToList()) {
                ZDOID id;
                // An id FefFreeze.TryId can't parse is dropped. An entry whose body isn't loaded
                // is kept, because its owner can't be checked.
                if (!FefFreeze.TryId(e.Id, out id)) { roster.Remove(e); changed = true; continue; }
                FefHireling h = Loaded().FirstOrDefault(x => x.Id == id);
                if (h != null && h.OwnerId != p.GetPlayerID()) { roster.Remove(e); changed = true; }
            }

            // a loaded companion missing from the roster takes over the stale entry with its name
            try {
                // ids holds the ids of loaded companions owned by this player. An entry whose id
                // matches none of them, and whose name matches case-insensitively, takes the
                // loaded companion's id. An exception leaves the roster as it stands.
                List<FefHireling> mine = Mine(p).Where(x => x.Id != ZDOID.None).ToList();
                HashSet<string> ids = new HashSet<string>(mine.Select(x => x.Id.ToString()));
                foreach (FefHireling h in mine) {
                    string hid = h.Id.ToString();
                    if (roster.Any(e => e.Id == hid)) continue;
                    RosterEntry stale = roster.FirstOrDefault(e => !ids.Contains(e.Id) && string.Equals(e.Name, h.Name, StringComparison.OrdinalIgnoreCase));
                    if (stale != null) { stale.Id = hid; changed = true; }
                }
            } catch {
            }

            int wage = Wage != null ? Wage.Value : 20;
            int today = Day();
            foreach (RosterEntry e in roster.ToList()) {
                // A loaded companion tells whether it is down or waiting at its trader; one out of
                // sight keeps what was last seen. While away nothing is owed: the paid day keeps up
                // with today, so no wage, warning or quitting piles up.
                if (FefFreeze.TryId(e.Id, out ZDOID hid)) {
                    FefHireling body = Loaded().FirstOrDefault(x => x.Id == hid);
                    // A loaded body reports 2 when downed (this wins over waiting), 1 when waiting
                    // and 0 otherwise. An unloaded one keeps its stored code.
                    int away = body == null ? e.Away : body.Downed ? 2 : body.Waiting ? 1 : 0;
                    if (away != e.Away) { e.Away = away; changed = true; }
                }
                if (e.Away != 0) {
                    // While away, PaidDay is pulled up to today and the warning is cleared, so
                    // nothing is owed on return.
                    if (e.PaidDay != today || e.Warned) { e.PaidDay = today; e.Warned = false; changed = true; }
                    continue;
                }
                // A companion paid through today or later, after PayAhead for example, owes
                // nothing.
                if (e.PaidDay >= today) continue;
                // With a wage of 0, PaidDay jumps straight to today in one step and no coins move.
                if (wage <= 0) {
                    e.PaidDay = today;
                    changed = true;
                } else if (FenringTalk.SpendCoins(p, wage)) {
                    e.PaidDay++;
                    e.Warned = false;
                    changed = true;
                    p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Paid " + e.Name + " " + wage + " coins (day " + e.PaidDay + ")"));
                } else {
                    bool loyal = false;
                    try {
                        ZDOID lid;
                        // An unloaded companion passes null to Loyal. An exception leaves loyal
                        // false.
                        if (FefFreeze.TryId(e.Id, out lid)) loyal = FefCompanionArc.Loyal(Loaded().FirstOrDefault(x => x.Id == lid)?.Hum);
                    } catch {
                    }
                    // For example, with PaidDay 10 and today 12, a companion that isn't loyal
                    // quits, while a loyal one holds out until day 14. Before that point it is
                    // warned once.
                    if (today - e.PaidDay >= (loyal ? 4 : 2)) {
                        p.Message(MessageHud.MessageType.Center, FefLoc.L(e.Name + " quits - you couldn't pay their wage"));
                        FefCampaign.Log("PARTY", new string[] { e.Name + " quit (unpaid)" });
                        ZDOID qid;
                        // A loaded body is told to Quit. An unloaded one only leaves the roster.
                        if (FefFreeze.TryId(e.Id, out qid)) Loaded().FirstOrDefault(x => x.Id == qid)?.Quit("unpaid");
                        roster.Remove(e);
                        changed = true;
                    } else if (!e.Warned) {
                        e.Warned = true;
                        changed = true;
                        p.Message(MessageHud.MessageType.Center, FefLoc.L("You can't pay " + e.Name + " (" + wage + " coins). Pay by tomorrow or they quit."));
                    }
                }
            }
            // The roster is saved, and the count mirrored, only when something actually changed
            // during this run.
            if (changed) SaveRoster(p, roster);
        }

        public static void Forget(Player p, ZDOID id)
        {
            if (p == null) return;
            List<RosterEntry> roster = Roster(p);
            // Entries are matched on the ZDOID's string form. The roster is saved, and the count
            // mirrored, even when nothing matched.
            roster.RemoveAll(e => e.Id == id.ToString());
            SaveRoster(p, roster);
        }

        // One day's wage in advance.
        public static void PayAhead(Player p, FefHireling h)
        {
            List<RosterEntry> roster = Roster(p);
            RosterEntry e = roster.FirstOrDefault(x => x.Id == h.Id.ToString());
            // A companion not on this player's roster is ignored and no coins are taken.
            if (e == null) return;
            int wage = Wage != null ? Wage.Value : 20;
            // With a wage of 0 the paid day still advances, free of charge.
            if (wage > 0 && !FenringTalk.SpendCoins(p, wage)) {
                p.Message(MessageHud.MessageType.Center, FefLoc.L("You need " + wage + " coins"));
                return;
            }
            // The extra day counts from whichever is later, today or the current PaidDay. With
            // PaidDay 5 and today 8 the result is 9; with PaidDay 10 and today 8 it is 11.
            e.PaidDay = Mathf.Max(e.PaidDay, Day()) + 1;
            e.Warned = false;
            SaveRoster(p, roster);
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(h.Name + " is paid through day " + e.PaidDay));
        }

        /// <summary>Back with its hirer: no longer away, and today counts as paid, so the first wage is due tomorrow.</summary>
        public static void Rejoined(Player p, FefHireling h)
        {
            List<RosterEntry> roster = Roster(p);
            RosterEntry e = roster.FirstOrDefault(x => x.Id == h.Id.ToString());
            if (e == null) return;
            e.Away = 0;
            // PaidDay is never lowered, so days already paid ahead are kept.
            e.PaidDay = Mathf.Max(e.PaidDay, Day());
            e.Warned = false;
            SaveRoster(p, roster);
        }

        public static int PaidThrough(Player p, FefHireling h)
        {
            // A companion not on the roster gives 0.
            return Roster(p).FirstOrDefault(x => x.Id == h.Id.ToString())?.PaidDay ?? 0;
        }

        // ---------------------------------------------------------------
        //  Console commands
        // ---------------------------------------------------------------
        public static void Commands()
        {
            // The DM commands are registered before the player commands below.
            DmCommands();
            // The third argument of FefAdmin.Add is true only for commands whose help text starts
            // with "(DM)".
            FefAdmin.Add("companion list", "Your companions: who, where, wage paid through which day.", false).Local =
                a => FefAdmin.Out(ListText(Player.m_localPlayer));

            // The object array comes in threes: argument kind, label, and a flag that is true here
            // only for the first argument.
            FefAdmin.With(FefAdmin.Add("companion hire", "Hire at the trader you're next to: random, or <male|female> <race> <class> [subclass].", false),
                new object[] { FefArg.Text, "random|male|female", true, FefArg.Text, "race", false, FefArg.Text, "class", false, FefArg.Text, "subclass", false }).Local =
                a => FefAdmin.Out(HireByCommand(a, false));

            FefAdmin.With(FefAdmin.Add("companion spawn", "(DM) A free companion next to you: random, or <male|female> <race> <class> [subclass].", true),
                new object[] { FefArg.Text, "random|male|female", true, FefArg.Text, "race", false, FefArg.Text, "class", false, FefArg.Text, "subclass", false }).Local =
                a => FefAdmin.Out(HireByCommand(a, true));

            FefAdmin.With(FefAdmin.Add("companion dismiss", "Let a companion go (they leave everything they carry on the ground).", false),
                new object[] { FefArg.Text, "name", true }).Local = a => {
                    // FindMine tries an exact name first and then a prefix, so "Ing" finds Ingrid.
                    FefHireling h = FindMine(Player.m_localPlayer, a[0]);
                    if (h == null) { FefAdmin.Out("fef: no companion of yours called " + a[0] + " nearby."); return; }
                    string name = h.Name;
                    h.Quit("dismissed");
                    FefAdmin.Out(name + " leaves.");
                };

            FefAdmin.With(FefAdmin.Add("companion follow", "A companion follows you again.", false),
                new object[] { FefArg.Text, "name", true }).Local = a => FefAdmin.Out(Order(a[0], false));

            FefAdmin.With(FefAdmin.Add("companion stay", "A companion waits where it stands.", false),
                new object[] { FefArg.Text, "name", true }).Local = a => FefAdmin.Out(Order(a[0], true));

            FefAdmin.With(FefAdmin.Add("companion mute", "Silence a companion's voice and chat lines (name or all; on, off, or leave it out to toggle).", false),
                new object[] { FefArg.Text, "name|all", true, FefArg.OnOff, "on|off", false }).Local =
                a => FefAdmin.Out(MuteCmd(a[0], a.Length > 1 ? a[1] : null));

            FefAdmin.Add("companion debug", "What your nearest companion wears and shows (for bug reports).", false).Local = a => {
                Player me = Player.m_localPlayer;
                // This picks the nearest of this player's loaded companions by straight-line
                // distance, or null when none is loaded.
                FefHireling nearest = Mine(me).OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
                FefAdmin.Out(nearest == null ? "fef: no companion of yours nearby." : nearest.Debug());
            };

            FefAdmin.With(FefAdmin.Add("companion watch", "Watch what your companions do, live: an overlay on screen and every change written to BepInEx/fef-companion-watch.log (name, all, or off).", false),
                new object[] { FefArg.Text, "name|all|off", false }).Local =
                a => FefAdmin.Out(FefCompanionWatch.Toggle(a.Length != 0 ? a[0] : null));

            FefAdmin.With(FefAdmin.Add("companion map", "Draw what a companion's route search sees on the way to what it's after (its job's target, else you): BepInEx/fef-companion-map.txt.", false),
                new object[] { FefArg.Text, "name|all", false }).Local =
                a => FefAdmin.Out(FefCompanionWatch.MapNow(a.Length != 0 ? a[0] : null));

            FefAdmin.Add("companion call", "Bring all your companions to you (they must be loaded - within a few hundred metres).", false).Local =
                a => FefAdmin.Out(FefCompanionNav.Recall(Player.m_localPlayer, null));

            FefAdmin.With(FefAdmin.Add("companion recall", "Bring a stuck companion (or all of them) to you: name or all (default all). Also [1 Hotkeys] RecallCompanions.", false),
                new object[] { FefArg.Text, "name|all", false }).Local = a => {
                    Player me = Player.m_localPlayer;
                    // A missing or empty argument means all.
                    string which = a.Length != 0 && !string.IsNullOrEmpty(a[0]) ? a[0] : "all";
                    if (which.Equals("all", StringComparison.OrdinalIgnoreCase)) { FefAdmin.Out(FefCompanionNav.Recall(me, null)); return; }
                    FefHireling h = FindMine(me, which);
                    FefAdmin.Out(h == null ? "fef: no companion of yours called " + which + " nearby." : FefCompanionNav.Recall(me, h));
                };

            // Range limits the size to 0..20, and the value is set through the config command
            // rather than written directly.
            FefAdmin.Range(FefAdmin.With(FefAdmin.Add("party max", "(DM) Most members a party can have, counting companions (0 = no limit).", true),
                new object[] { FefArg.Int, "size", true }), 0, 20).Local =
                a => FefAdmin.Run(new string[] { "config", "set", "Companions.MaxPartySize", a[0] });
        }

        private static string MuteCmd(string name, string onOff)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "fef: no character loaded.";
            // "all" takes every loaded companion of mine. Any other name gives a one-item list,
            // emptied below if FindMine found nothing.
            List<FefHireling> targets = name.Equals("all", StringComparison.OrdinalIgnoreCase)
                ? Mine(me).ToList()
                : new List<FefHireling> { FindMine(me, name) };
            targets.RemoveAll(x => x == null);
            if (targets.Count == 0) return "fef: no companion of yours called " + name + " nearby.";
            List<string> said = new List<string>();
            foreach (FefHireling h in targets) {
                HireSettings s = h.Settings;
                // With no argument the flag toggles. Any argument other than "on"
                // (case-insensitive) unmutes.
                s.Mute = onOff == null ? !s.Mute : onOff.Equals("on", StringComparison.OrdinalIgnoreCase);
                // The changed copy of the settings takes effect on the companion only through
                // SaveSettings.
                h.SaveSettings(s);
                said.Add(h.Name + (s.Mute ? " is muted." : " can talk again."));
            }
            return string.Join(" ", said);
        }

        private static string Order(string name, bool stay)
        {
            // Stay true keeps the companion where it is, and false makes it follow again. Either
            // way the setting is saved on that companion.
            FefHireling h = FindMine(Player.m_localPlayer, name);
            if (h == null) return "fef: no companion of yours called " + name + " nearby.";
            HireSettings s = h.Settings;
            s.Stay = stay;
            h.SaveSettings(s);
            return h.Name + (stay ? " waits here." : " follows you.");
        }

        // Paid hires need a trader within 8 m, which becomes the companion's home.
        private static string HireByCommand(string[] a, bool free)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "fef: no character loaded.";
            Trader trader = null;
            if (!free) {
                // The nearest Trader in the scene must be within 8 m; a free DM spawn skips this
                // check.
                trader = UnityEngine.Object.FindObjectsOfType<Trader>().OrderBy(t => Vector3.Distance(t.transform.position, me.transform.position)).FirstOrDefault();
                if (trader == null || Vector3.Distance(trader.transform.position, me.transform.position) > 8f)
                    return "fef: hire at a trader (stand next to one), or ask the DM for fef companion spawn.";
            }
            HireSpec spec;
            if (a[0].Equals("random", StringComparison.OrdinalIgnoreCase)) {
                spec = RandomSpec();
            } else {
                // A custom hire needs a sex, a race and a class; the subclass is optional.
                if (a.Length < 3) return "fef: companion hire <male|female> <race> <class> [subclass]";
                string race = Races().FirstOrDefault(r => r.Equals(a[1], StringComparison.OrdinalIgnoreCase));
                // The class argument passes through FairySrdMigration.MapClass before matching,
                // and only allowed classes count.
                string cls = Classes().FirstOrDefault(c => c.Equals(FairySrdMigration.MapClass(a[2]), StringComparison.OrdinalIgnoreCase));
                if (race == null) return "fef: unknown or disallowed race " + a[1] + ". Choices: " + string.Join(", ", Races());
                if (cls == null) return "fef: unknown or disallowed class " + a[2] + ". Choices: " + string.Join(", ", Classes());
                // A subclass that is given but unknown ends as an empty Subclass. An omitted one
                // takes the class's first subclass.
                string sub = a.Length > 3
                    ? Subclasses(cls).FirstOrDefault(s => s.Id.Equals(a[3], StringComparison.OrdinalIgnoreCase))?.Id
                    : Subclasses(cls).FirstOrDefault()?.Id;
                // Any word starting with "f" counts as female, and everything else as male.
                bool female = a[0].StartsWith("f", StringComparison.OrdinalIgnoreCase);
                // Custom true makes Hire charge CostCustom instead of CostRandom.
                spec = new HireSpec { Female = female, Race = race, Class = cls, Subclass = sub ?? "", Name = RandomName(female), Custom = true };
            }
            // The companion appears 2 m in front of the player.
            Vector3 at = me.transform.position + me.transform.forward * 2f;
            // Home is the trader's position for a paid hire, or the player's own position for a
            // free spawn.
            return "fef: " + Hire(me, spec, at, trader != null ? trader.transform.position : me.transform.position, free);
        }

        public static string ListText(Player me)
        {
            if (me == null) return "fef: no character loaded.";
            List<RosterEntry> roster = Roster(me);
            if (roster.Count == 0) return "You have no companions. Hire one at any trader.";
            List<string> lines = new List<string> { "Your companions (party " + PartySize(me) + (MaxParty > 0 ? " of " + MaxParty : "") + "):" };
            foreach (RosterEntry e in roster) {
                ZDOID id;
                FefFreeze.TryId(e.Id, out id);
                FefHireling h = Loaded().FirstOrDefault(x => x.Id == id);
                // An unloaded companion is described from its stored Away code. A loaded one is
                // described by its live state, or by its distance rounded to whole metres.
                string where = h == null ? (e.Away == 1 ? "waiting at their trader - take them back there for free" : e.Away == 2 ? "down" : "far away")
                    : h.Downed ? "DOWN - revive them (E)"
                    : h.Waiting ? "waiting at their trader"
                    : Mathf.RoundToInt(Vector3.Distance(h.transform.position, me.transform.position)) + " m away";
                lines.Add("  " + e.Name + (h != null ? " - " + h.Title : "") + " - " + where + " - paid through day " + e.PaidDay + " (today " + Day() + ")");
            }
            return string.Join("\n", lines);
        }

        // ---------------------------------------------------------------
        //  Companion state, on the companion's ZDO
        // ---------------------------------------------------------------
        public static readonly int ZOwner = StringExtensionMethods.GetStableHashCode("fef_hire_owner");
        /// <summary>
        /// Unlike the string keys near the top, these ZDO keys are ints made with GetStableHashCode
        /// from fixed names.
        /// </summary>
        public static readonly int ZOwnerName = StringExtensionMethods.GetStableHashCode("fef_hire_ownername");
        public static readonly int ZName = StringExtensionMethods.GetStableHashCode("fef_hire_name");
        public static readonly int ZFemale = StringExtensionMethods.GetStableHashCode("fef_hire_female");
        public static readonly int ZClass = StringExtensionMethods.GetStableHashCode("fef_hire_class");
        public static readonly int ZSub = StringExtensionMethods.GetStableHashCode("fef_hire_sub");
        public static readonly int ZLevel = StringExtensionMethods.GetStableHashCode("fef_hire_level");
        public static readonly int ZTier = StringExtensionMethods.GetStableHashCode("fef_hire_tier");
        public static readonly int ZSettings = StringExtensionMethods.GetStableHashCode("fef_hire_settings");
        public static readonly int ZDowned = StringExtensionMethods.GetStableHashCode("fef_hire_downed");
        public static readonly int ZDeathSaves = StringExtensionMethods.GetStableHashCode("fef_hire_ds");
        public static readonly int ZHome = StringExtensionMethods.GetStableHashCode("fef_hire_home");
        public static readonly int ZWaiting = StringExtensionMethods.GetStableHashCode("fef_hire_waiting");
        public static readonly int ZLooks = StringExtensionMethods.GetStableHashCode("fef_hire_looks");
        public static readonly int ZDone = StringExtensionMethods.GetStableHashCode("fef_hire_setup");
        public static readonly int ZEscort = StringExtensionMethods.GetStableHashCode("fef_escort");
        public static readonly int ZBrawler = StringExtensionMethods.GetStableHashCode("fef_brawler");
        public static readonly HashSet<Character> DownedSet = new HashSet<Character>();
    }
}
