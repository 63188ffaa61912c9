/*
 * Gives listed monsters a player-shaped "fiend" body: Base clones the Player prefab once, moves
 * its Character and Humanoid fields onto a new Humanoid, gives it a MonsterAI copied from the
 * Goblin (or Greydwarf), and strips the player-only and FairyRace components. Look data per fiend
 * id comes from the built-in Defaults text plus an optional fiends.txt, loaded lazily by Get and
 * Wants and reloaded by Poll when the file's write time changes. Prepare puts BaseName in front of
 * each matching bestiary def's Bases and records the first original base that exists in OldBase.
 * Rig then equips each built prefab with scaled weapon copies whose damage, force and interval
 * come from that base's strongest weapon.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    // FIENDS: every listed monster gets a player-shaped body in a costume.
    //
    // The shell is built once in code: a clone of Player's body with a Humanoid and
    // a MonsterAI taken from the Goblin (AI, walk speeds, hit and death effects), with
    // the interaction layer (player, controller, talker, skills, fairy-race components)
    // stripped off.
    public static class FefFiendBody
    {
        public const string BaseName = "FEF_FiendBase";
        /// <summary>
        /// Look.Height divided by this gives the size factor, e.g. the Imp's 0.75 / 1.85 ≈ 0.405,
        /// used as def.Scale in Prepare and as the weapon size in Rig.
        /// </summary>
        public const float BodyHeight = 1.85f;  // what defs scale from

        // Look data per fiend id: the defaults plus fiends.txt, reloaded when the file changes.
        public class Look
        {
            public string Id;
            /// <summary>
            /// The default height of 1.9 gives a scale of about 1.027 when a line sets no height.
            /// </summary>
            public float Height = 1.9f;
            public float Anim = 1.0f;
            public string Race;
            public Vector3 Skin   = new Vector3(1f, 1f, 1f);
            public Vector3 HairColor = new Vector3(0.1f, 0.08f, 0.08f);
            public string Hair, Beard;
            public string Chest, Legs, Helmet, Cape, Utility;
            public string Weapon, Left;
            public bool   Female;
            /// <summary>
            /// Bone name to scale factor, parsed from a token such as
            /// "bones=Head:1.35,LeftHand:1.25".
            /// </summary>
            public readonly Dictionary<string, float> Bones
                = new Dictionary<string, float>();
        }

        /// <summary>
        /// Keys are case-insensitive, so lines starting with "imp" and "Imp" update the same Look.
        /// </summary>
        public static readonly Dictionary<string, Look> Looks =
            new Dictionary<string, Look>(StringComparer.OrdinalIgnoreCase);
        // first existing original base per fiend, whose weapon gives the strike stats
        public static readonly Dictionary<string, string> OldBase =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static string Source = "";
        /// <summary>
        /// Load doesn't clear this list, so messages from earlier loads stay in it.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        public static readonly List<string> Built = new List<string>();

        /// <summary>
        /// One line per fiend: the id, then key=value tokens separated by spaces or tabs;
        /// fiends.txt is parsed after this, so its keys override these.
        /// </summary>
        const string Defaults =
@"
Imp height=0.75 skin=0.85,0.22,0.16 haircolor=0.08,0.04,0.04 legs=ArmorRagsLegs bones=Head:1.35,LeftHand:1.25,RightHand:1.25 anim=1.25
";

        /// <summary>
        /// Rises by one on every Load, including the first.
        /// </summary>
        public static int Version;
        /// <summary>
        /// Write time of fiends.txt at the last successful read; Poll compares against it.
        /// </summary>
        static DateTime s_devTime;
        static float s_nextPoll;
        static GameObject s_base;

        public static string DevPath
        {
            get { return FefCfg.DevFile("fiends.txt", null); }
        }

        /// <summary>
        /// Filled by Rig with each "$token" name it assigns, so IsFiendToken can recognise fiend
        /// names.
        /// </summary>
        static readonly HashSet<string> Tokens = new HashSet<string>();
        internal static bool IsFiendToken(string name) { return Tokens.Contains(name); }

        public static string LastError = "";

        public static bool Wants(string id)
        {
            // Defaults always add at least the Imp, so after one Load this lazy load doesn't
            // repeat.
            if (Looks.Count == 0)
                Load();
            return id != null && Looks.ContainsKey(id);
        }

        public static Look Get(string id)
        {
            if (Looks.Count == 0)
                Load();
            Look v;
            return id != null && Looks.TryGetValue(id, out v) ? v : null;
        }

        public static string RaceOf(string id)
        {
            Look v = Get(id);
            // With no race= key the race is synthesised from the id, e.g. Imp gives "_FiendImp".
            return v == null ? null : (!string.IsNullOrEmpty(v.Race) ? v.Race : "_Fiend" + v.Id);
        }

        public static void Load()
        {
            // Clearing first and reparsing both sources means keys removed from the file fall back
            // to the defaults on reload.
            Looks.Clear();
            Parse(Defaults);
            Source = "defaults";
            try
            {
                if (DevPath != null && File.Exists(DevPath))
                {
                    Parse(File.ReadAllText(DevPath));
                    Source = "defaults + " + DevPath;
                    // Recorded only after the file parsed, so if reading throws, the time stays
                    // old and Poll tries again at its next check.
                    s_devTime = File.GetLastWriteTimeUtc(DevPath);
                }
            }
            catch (Exception ex) { Problems.Add("fiends.txt: " + ex.Message); }
            Version++;
        }

        // live tuning: a changed file is reloaded, checked at most every two seconds
        internal static void Poll()
        {
            // Unscaled time keeps the two-second throttle running when the game's time scale
            // changes.
            if (Time.unscaledTime < s_nextPoll)
                return;
            s_nextPoll = Time.unscaledTime + 2f;
            try
            {
                if (DevPath == null || !File.Exists(DevPath))
                    return;
                // Any difference in write time, earlier or later, reloads; a deleted file returns
                // above and the loaded looks stay.
                if (File.GetLastWriteTimeUtc(DevPath) != s_devTime)
                {
                    Load();
                    Jotunn.Logger.LogInfo("Fiends: looks reloaded from " + Source
                        + " (version " + Version + ")");
                }
            }
            catch { }
        }

        static void Parse(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string l = raw.Trim();
                // Blank lines and lines starting with # are ignored.
                if (l.Length == 0 || l.StartsWith("#"))
                    continue;
                string[] tok = l.Split(new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries);
                Look v;
                // A repeated id reuses the existing Look, so a later line only changes the keys it
                // names.
                if (!Looks.TryGetValue(tok[0], out v))
                    Looks[tok[0]] = v = new Look { Id = tok[0] };
                for (int i = 1; i < tok.Length; i++)
                {
                    int eq = tok[i].IndexOf('=');
                    // Tokens with no '=' or with nothing before it are skipped.
                    if (eq <= 0)
                        continue;
                    string key = tok[i].Substring(0, eq).ToLowerInvariant();
                    string val = tok[i].Substring(eq + 1);
                    // "-" clears a name field to empty, e.g. "helmet=-" removes a default helmet;
                    // numeric keys still read val.
                    string name = val == "-" ? "" : val;
                    switch (key)
                    {
                        case "height": v.Height = F(val, v.Height); break;
                        case "anim":   v.Anim   = F(val, v.Anim); break;
                        case "race":   v.Race   = name; break;
                        // Only exactly "1" or "true" set it; any other value sets it false.
                        case "female": v.Female = val == "1" || val == "true"; break;
                        case "skin":      v.Skin      = V(val, v.Skin); break;
                        case "haircolor": v.HairColor = V(val, v.HairColor); break;
                        case "hair":   v.Hair   = name; break;
                        case "beard":  v.Beard  = name; break;
                        case "chest":  v.Chest  = name; break;
                        case "legs":   v.Legs   = name; break;
                        case "helmet": v.Helmet = name; break;
                        case "cape":   v.Cape   = name; break;
                        case "utility":v.Utility= name; break;
                        case "weapon": v.Weapon = name; break;
                        case "left":   v.Left   = name; break;
                        case "bones":
                            // A bones token replaces the whole map; pairs without exactly one ':'
                            // are skipped and an unreadable factor becomes 1.
                            v.Bones.Clear();
                            foreach (string kv in name.Split(','))
                            {
                                string[] p = kv.Split(':');
                                if (p.Length == 2)
                                    v.Bones[p[0]] = F(p[1], 1f);
                            }
                            break;
                    }
                }
            }
        }

        static float F(string s, float def)
        {
            float v;
            // Invariant culture makes "0.75" parse the same in every locale; failure returns def.
            return float.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : def;
        }

        static Vector3 V(string s, Vector3 def)
        {
            string[] p = s.Split(',');
            // Needs exactly three parts; each unreadable part keeps its own default, e.g.
            // "0.85,x,0.16" gives (0.85, def.y, 0.16).
            return p.Length == 3 ? new Vector3(F(p[0], def.x), F(p[1], def.y),
                F(p[2], def.z)) : def;
        }

        internal static int Hash(string item)
        {
            return string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();
        }

        // ---------- building ----------

        public static void Prepare()
        {
            // If the base body can't be built, no def is changed and the monsters keep their own
            // bodies.
            if (Base() == null)
                return;
            foreach (FefMonsterDef def in FefBestiaryData.All)
            {
                Look v = Get(def.Id);
                // Defs already starting with BaseName are skipped, so a second call doesn't
                // prepend it twice.
                if (v == null || def.Bases == null || def.Bases.Length == 0
                    || def.Bases[0] == BaseName)
                    continue;
                // Recorded before the prepend so it names an original base, the one Rig takes
                // strike stats from.
                OldBase[def.Id] = def.Bases.FirstOrDefault(b =>
                    PrefabManager.Instance.GetPrefab(b) != null) ?? "";
                def.Bases = new[] { BaseName }.Concat(def.Bases).ToArray();
                def.Tint = Color.white;
                def.Alpha = 1f;
                def.Emission = Color.black;
                // Tint, alpha and emission are neutralised so the costume shows as is; scale
                // follows the height, e.g. 1.9 / 1.85 ≈ 1.03.
                def.Scale = v.Height / BodyHeight;
            }
        }

        // Copy only the fields a class DECLARES itself, so Player's further-derived
        // fields can never leak into the clone.
        static void CopyFields(Type t, object src, object dst)
        {
            // DeclaredOnly means each call copies one class level; Base calls it once for
            // Character and once for Humanoid.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsLiteral)
                    continue;
                // A field that fails to copy is skipped without stopping the rest.
                try { f.SetValue(dst, f.GetValue(src)); } catch { }
            }
        }

        public static GameObject Base()
        {
            // Cached after the first success; a failed build returns null and is tried again on
            // the next call.
            if (s_base != null)
                return s_base;
            try
            {
                GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
                GameObject brain = PrefabManager.Instance.GetPrefab("Goblin")
                    ?? PrefabManager.Instance.GetPrefab("Greydwarf");
                if (playerPrefab == null || brain == null)
                {
                    LastError = "no Player/Goblin prefab";
                    return null;
                }
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(BaseName, playerPrefab);
                Player body = go.GetComponent<Player>();
                Humanoid hum = go.AddComponent<Humanoid>();
                // Player's Character and Humanoid settings move onto the new Humanoid before the
                // Player component is destroyed below.
                CopyFields(typeof(Character), body, hum);
                CopyFields(typeof(Humanoid), body, hum);
                // Iterates a snapshot list because components are destroyed during the loop.
                foreach (MonoBehaviour c in go.GetComponents<MonoBehaviour>().ToList())
                {
                    if (c == null || c == hum)
                        continue;
                    string tn = c.GetType().Name;
                    // FefFiendLook is added only after this loop, so the FairyRace namespace check
                    // doesn't remove it.
                    if (c is Player || tn == "PlayerController" || tn == "Talker"
                        || tn == "Skills" || c.GetType().Namespace == "FairyRace")
                        UnityEngine.Object.DestroyImmediate(c);
                }
                Humanoid bh = brain.GetComponent<Humanoid>();
                MonsterAI ai = go.AddComponent<MonsterAI>();
                MonsterAI brainAi = brain.GetComponent<MonsterAI>();
                if (brainAi != null)
                {
                    CopyFields(typeof(BaseAI), brainAi, ai);
                    CopyFields(typeof(MonsterAI), brainAi, ai);
                }
                // A new empty list replaces the reference copied from the brain's AI.
                ai.m_consumeItems = new List<ItemDrop>();
                if (bh != null)
                {
                    hum.m_walkSpeed = bh.m_walkSpeed;
                    hum.m_speed = bh.m_speed;
                    hum.m_runSpeed = bh.m_runSpeed;
                    hum.m_turnSpeed = bh.m_turnSpeed;
                    hum.m_runTurnSpeed = bh.m_runTurnSpeed;
                    hum.m_hitEffects = bh.m_hitEffects;
                    hum.m_critHitEffects = bh.m_critHitEffects;
                    if (bh.m_deathEffects != null)
                        hum.m_deathEffects = bh.m_deathEffects;
                }
                hum.m_name = "Fiend";
                hum.m_group = "";
                hum.m_boss = false;
                // Emptying every equipment source leaves Rig's default items as the only gear a
                // fiend gets.
                hum.m_defaultItems = new GameObject[0];
                hum.m_randomWeapon = new GameObject[0];
                hum.m_randomArmor = new GameObject[0];
                hum.m_randomShield = new GameObject[0];
                hum.m_randomSets = new Humanoid.ItemSet[0];
                // Death effects scale with the body.
                if (hum.m_deathEffects?.m_effectPrefabs != null)
                    foreach (EffectList.EffectData ed in hum.m_deathEffects.m_effectPrefabs)
                    {
                        if (ed == null)
                            continue;
                        ed.m_scale = true;
                        ed.m_inheritParentScale = true;
                    }
                if (go.GetComponent<CharacterDrop>() == null)
                    go.AddComponent<CharacterDrop>();
                go.AddComponent<FefFiendLook>();
                ZNetView zv = go.GetComponent<ZNetView>();
                // Persistent marks the network object for saving with the world.
                if (zv != null)
                    zv.m_persistent = true;
                PrefabManager.Instance.AddPrefab(go);
                s_base = go;
                Jotunn.Logger.LogInfo("Fiends: built " + BaseName
                    + " (Player body, AI and speeds from the " + brain.name + ").");
                return go;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Jotunn.Logger.LogWarning("Fiends: couldn't build the fiend body: " + ex);
                return null;
            }
        }

        public static void Rig(GameObject prefab, FefMonsterDef d)
        {
            Look v = Get(d.Id);
            if (v == null)
                return;
            Humanoid prefabHum = prefab.GetComponent<Humanoid>();
            if (prefabHum == null)
                return;
            // Size has a floor of 0.4, so the Imp's 0.405 passes through unchanged.
            float size = Mathf.Max(0.4f, v.Height / BodyHeight);
            // strike reference = the vanilla monster's strongest weapon: damages,
            // knockback and attack interval.
            string baseName;
            OldBase.TryGetValue(d.Id, out baseName);
            // Null when Prepare recorded no base for this id or that base carries no damaging
            // weapon; the copies then keep their own damage.
            ItemDrop strike = Strike(baseName);
            List<GameObject> defaults = new List<GameObject>();
            GameObject weapon = Weapon(v.Weapon, size, d.Id, strike);
            if (weapon != null)
                defaults.Add(weapon);
            // only the main weapon is equipped
            prefabHum.m_defaultItems = defaults.ToArray();
            // Without a main weapon the unarmed attack is copied and scaled instead; a prefab with
            // none keeps null.
            if (weapon == null)
                prefabHum.m_unarmedWeapon = Unarmed(prefabHum.m_unarmedWeapon, size, strike);
            prefabHum.m_name = "$" + d.Token;
            Tokens.Add(prefabHum.m_name);
            (prefab.GetComponent<FefFiendLook>()
                ?? prefab.AddComponent<FefFiendLook>()).Id = d.Id;
            Built.Add(d.Id);
        }

        // The vanilla body's strongest weapon item. null = none.
        internal static ItemDrop Strike(string baseName)
        {
            // An empty or unknown base name, or one without a Humanoid, gives null.
            Humanoid h = string.IsNullOrEmpty(baseName) ? null : PrefabManager.Instance.GetPrefab(baseName)?.GetComponent<Humanoid>();
            if (h == null)
                return null;
            // The equipment a creature can wield: defaults, random weapons and random sets.
            // The item with the most total damage wins.
            List<GameObject> pool = (h.m_defaultItems ?? new GameObject[0])
                .Concat(h.m_randomWeapon ?? new GameObject[0]).ToList();
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet s in h.m_randomSets)
                    if (s?.m_items != null)
                        pool.AddRange(s.m_items);
            ItemDrop best = null;
            float bestDmg = 0f;
            foreach (GameObject go in pool)
            {
                ItemDrop id = go?.GetComponent<ItemDrop>();
                if (id == null)
                    continue;
                float dmg = id.m_itemData.m_shared.m_damages.GetTotalDamage();
                // Strictly greater means the first item wins a tie and zero-damage items are never
                // chosen.
                if (dmg > bestDmg) { bestDmg = dmg; best = id; }
            }
            return best;
        }

        static GameObject Weapon(string name, float size, string id,
            ItemDrop strike)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            GameObject w = PrefabManager.Instance.GetPrefab(name);
            if (w == null || w.GetComponent<ItemDrop>() == null)
            {
                // A missing weapon prefab is reported in Problems and the fiend is rigged unarmed.
                Problems.Add(id + ": no weapon " + name);
                return null;
            }
            return Copy(w, size, strike).gameObject;
        }

        static ItemDrop Unarmed(ItemDrop src, float size, ItemDrop strike)
        {
            return src == null ? null : Copy(src.gameObject, size, strike);
        }

        static ItemDrop Copy(GameObject cur, float size, ItemDrop strike)
        {
            bool was = cur.activeSelf;
            GameObject copy;
            try
            {
                // Instantiating an inactive object gives an inactive copy, so its components don't
                // wake up during cloning; finally restores the source's state even if Instantiate
                // throws.
                cur.SetActive(false);
                copy = UnityEngine.Object.Instantiate(cur);
            }
            finally
            {
                cur.SetActive(was);
            }
            copy.name = cur.name;
            // The copy has no scene, so it is kept alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(copy);
            ItemDrop d = copy.GetComponent<ItemDrop>();
            // The item data and its shared data are cloned so the edits below don't change the
            // source item; m_dropPrefab points back to the source prefab.
            d.m_itemData = d.m_itemData.Clone();
            d.m_itemData.m_dropPrefab = cur;
            d.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)s_clone
                .Invoke(d.m_itemData.m_shared, null);
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            // MemberwiseClone is shallow, so the attacks, and below the damages, are cloned
            // separately before being changed.
            s.m_attack = s.m_attack.Clone();
            s.m_secondaryAttack = s.m_secondaryAttack?.Clone();
            s.m_useDurability = false;
            s.m_teleportable = true;
            if (strike != null)
            {
                ItemDrop.ItemData.SharedData v = strike.m_itemData.m_shared;
                s.m_damages     = v.m_damages.Clone();
                s.m_attackForce = v.m_attackForce;
                if (v.m_aiAttackInterval > 0f)
                    s.m_aiAttackInterval = v.m_aiAttackInterval;
            }
            // Clamped to 0.8..2.5, e.g. the Imp's 0.405 becomes 0.8 and a size of 3 becomes 2.5.
            float scl = Mathf.Clamp(size, 0.8f, 2.5f);
            s.m_attack.m_attackRange        *= scl;
            s.m_attack.m_attackStamina       = 0f;
            s.m_attack.m_attackEitr          = 0f;
            s.m_attack.m_attackHealth        = 0f;
            if (s.m_secondaryAttack != null)
            {
                s.m_secondaryAttack.m_attackRange  *= scl;
                s.m_secondaryAttack.m_attackStamina = 0f;
            }
            // the AI's reach follows the body size.
            s.m_aiAttackRange    = Mathf.Max(s.m_aiAttackRange, 1.5f) * scl * 0.9f;
            s.m_aiAttackRangeMin = 0f;
            s.m_aiAttackMaxAngle = Mathf.Max(s.m_aiAttackMaxAngle, 20f);
            s.m_aiWhenFlying     = false;
            s.m_aiWhenWalking    = true;
            s.m_aiWhenSwiming    = true;
            // Two seconds between attacks when neither the item nor the strike reference gave a
            // positive interval.
            if (s.m_aiAttackInterval <= 0f)
                s.m_aiAttackInterval = 2f;
            return d;
        }

        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection to shallow-copy
        /// SharedData.
        /// </summary>
        static readonly MethodInfo s_clone =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
