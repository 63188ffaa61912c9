/*
 * Holds per-creature giant looks parsed from whitespace-separated text lines and builds one shared
 * giant prefab from a cloned Player body with Troll AI and movement values copied over. Get and
 * Wants load the look table lazily on first use, and Load merges the built-in text with an
 * optional giants.txt. Base is built once and cached, while Rig dresses each creature prefab by
 * giving it a scaled weapon copy or a rebuilt unarmed strike. Weapon and Unarmed clone item
 * prefabs and their shared data before Strengthen rewrites damage, range and AI limits. The
 * Problems, Built and Vanilla collections record results for other code to read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    // Giant build model: a humanoid Player skeleton + Troll AI + Jotunn.PrefabManager.

    public static class FefGiantBody
    {
        public const string BaseName = "FEF_GiantBase";
        /// <summary>
        /// Height of the humanoid body the weapon and range factors are measured against; a look's
        /// Height divided by this gives the size multiplier, e.g. 4 / 1.85 ≈ 2.16.
        /// </summary>
        public const float BodyHeight = 1.85f;

        /// <summary>
        /// Keyed by creature id ignoring case; filled by Parse, where repeated lines for one id
        /// merge into the same Look.
        /// </summary>
        public static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>(StringComparer.OrdinalIgnoreCase);
        public static string Source = "";
        public static readonly List<string> Problems = new List<string>();
        public static readonly List<string> Built = new List<string>();
        public static string LastError = "";
        /// <summary>
        /// Incremented on every Load, so it counts how many times the table has been rebuilt.
        /// </summary>
        public static int Version;

        private static GameObject s_base;

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached by reflection to make shallow
        /// copies of shared item data.
        /// </summary>
        private static readonly MethodInfo s_clone = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Maps a cloned weapon's shared name to the vanilla prefab it was copied from; an empty
        /// key is used when the name is null.
        /// </summary>
        public static readonly Dictionary<string, GameObject> Vanilla = new Dictionary<string, GameObject>();

        public static string DevPath
        {
            get { return FefCfg.DevFile("giants.txt", null); }
        }

        /// <summary>
        /// Loads the table first if it is empty, so when no looks are defined every call reloads.
        /// Returns true only for a known id that FefCreatureModels does not report as complete.
        /// </summary>
        public static bool Wants(string id)
        {
            if (Looks.Count == 0) Load();
            return id != null && Looks.ContainsKey(id) && !FefCreatureModels.IsComplete(id);
        }

        public static Look Get(string id)
        {
            if (Looks.Count == 0) Load();
            Look l;
            return id != null && Looks.TryGetValue(id, out l) ? l : null;
        }

        private const string Defaults = "\r\n";

        /// <summary>
        /// Clears the table but not Problems, parses the built-in text and then the dev file on top
        /// of it, so file entries override or extend the built-in ones key by key.
        /// </summary>
        public static void Load()
        {
            Looks.Clear();
            Parse(Defaults); Source = "defaults";
            try
            {
                if (File.Exists(DevPath))
                {
                    Parse(File.ReadAllText(DevPath)); Source = "defaults + " + DevPath;
                }
            }
            catch (Exception ex) { Problems.Add("giants.txt: " + ex.Message); }
            Version++;
        }

        /// <summary>
        /// Each non-blank, non-# line is an id followed by key=value tokens separated by spaces or
        /// tabs, so values themselves cannot contain spaces. Unknown keys are ignored.
        /// </summary>
        private static void Parse(string text)
        {
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The line is non-empty after trimming, so head always has at least the id.
                string[] head = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                Look l;
                if (!Looks.TryGetValue(head[0], out l)) Looks[head[0]] = l = new Look { Id = head[0] };
                for (int i = 1; i < head.Length; i++)
                {
                    int eq = head[i].IndexOf('=');
                    // Tokens without '=' or starting with '=' are skipped.
                    if (eq <= 0) continue;
                    string key = head[i].Substring(0, eq).ToLowerInvariant(), val = head[i].Substring(eq + 1);
                    // A value of "-" clears a text field to an empty string.
                    string part = val == "-" ? "" : val;
                    switch (key)
                    {
                        // An unparseable height or anim keeps the current value, whereas an
                        // unparseable wscale falls back to 1.
                        case "height": l.Height = F(val, l.Height); break;
                        case "anim": l.Anim = F(val, l.Anim); break;
                        case "wscale": l.WScale = F(val, 1f); break;
                        case "cloth": l.Cloth = part.ToLowerInvariant(); break;
                        case "race": l.Race = part; break;
                        // Only the exact strings "1" and "true" count as true; anything else sets
                        // false.
                        case "female": l.Female = val == "1" || val == "true"; break;
                        // Colours are three comma-separated numbers, e.g. skin=0.9,0.8,0.7; a
                        // wrong count keeps the old colour, and a bad single number keeps that
                        // component.
                        case "skin": l.Skin = V(val, l.Skin); break;
                        case "haircolor": l.HairColor = V(val, l.HairColor); break;
                        case "hair": l.Hair = part; break;
                        case "beard": l.Beard = part; break;
                        case "chest": l.Chest = part; break;
                        case "legs": l.Legs = part; break;
                        case "helmet": l.Helmet = part; break;
                        case "cape": l.Cape = part; break;
                        case "utility": l.Utility = part; break;
                        case "weapon": l.Weapon = part; break;
                        case "left": l.Left = part; break;
                        // Replaces all earlier bone entries for this look. Example:
                        // bones=Head:1.5,Spine:1/2/1! gives Head (1.5,1.5,1.5) and Spine (1,2,1),
                        // with Spine also added to Local because of the trailing '!'. Unparseable
                        // numbers become 1.
                        case "bones":
                            l.Bones.Clear(); l.Local.Clear();
                            foreach (string b in part.Split(','))
                            {
                                string[] kv = b.Split(':');
                                if (kv.Length != 2) continue;
                                string p = kv[1].Trim();
                                bool loc = p.EndsWith("!");
                                if (loc) p = p.TrimEnd('!');
                                string[] xyz = p.Split('/');
                                l.Bones[kv[0]] = xyz.Length == 3
                                    ? new Vector3(F(xyz[0], 1f), F(xyz[1], 1f), F(xyz[2], 1f))
                                    : Vector3.one * F(p, 1f);
                                if (loc) l.Local.Add(kv[0]);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture so "1.5" reads the same on every locale; returns def
        /// on failure.
        /// </summary>
        private static float F(string s, float def)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        private static Vector3 V(string s, Vector3 def)
        {
            string[] p = s.Split(',');
            return p.Length != 3 ? def : new Vector3(F(p[0], def.x), F(p[1], def.y), F(p[2], def.z));
        }

        internal static int Hash(string item)
        {
            // Null or empty item names map to 0.
            return string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();
        }

        // Weapon scale factor in terms of the locked body height.
        public static float SizeFix(FefMonsterDef d)
        {
            Look l = Get(d.Id);
            return l == null ? 1f : (l.Height / BodyHeight) / Mathf.Max(0.05f, d.Scale);
        }

        /// <summary>
        /// Copies only fields declared on t itself, so callers pass each class level separately.
        /// Readonly and const fields are skipped, and a field that fails to copy is silently left
        /// as it was.
        /// </summary>
        private static void CopyFields(Type t, object src, object dst)
        {
            foreach (FieldInfo f in t.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                if (f.IsInitOnly || f.IsLiteral) continue;
                try { f.SetValue(dst, f.GetValue(src)); } catch { }
            }
        }

        // One shared body for every giant being role: Player skeleton + Humanoid
        // + Troll AI. No component of the player kind survives.
        public static GameObject Base()
        {
            // Returns the cached body. If a build failed, nothing is cached, so the next call
            // tries again.
            if (s_base) return s_base;
            try
            {
                GameObject player = PrefabManager.Instance.GetPrefab("Player");
                GameObject troll = PrefabManager.Instance.GetPrefab("Troll");
                if (!player || !troll) { LastError = "no Player/Troll prefab"; return null; }

                // The clone keeps the Player's skeleton, renderers and other non-script
                // components.
                GameObject g = PrefabManager.Instance.CreateClonedPrefab(BaseName, player);
                Player p = g.GetComponent<Player>();

                // Player IS a Humanoid: swap it out for a real Humanoid copy.
                Humanoid h = g.AddComponent<Humanoid>();
                // Fields are copied from the Player before it is destroyed below, first the
                // Character level and then the Humanoid level.
                CopyFields(typeof(Character), p, h);
                CopyFields(typeof(Humanoid), p, h);

                // The component list is snapshotted with ToList because components are destroyed
                // inside the loop. Player, a few player-only scripts by type name, and every
                // script from the FairyRace namespace are removed.
                foreach (MonoBehaviour mb in g.GetComponents<MonoBehaviour>().ToList())
                {
                    if (mb == null || mb == h) continue;
                    string tn = mb.GetType().Name;
                    if (mb is Player || tn == "PlayerController" || tn == "Talker" || tn == "Skills" ||
                        mb.GetType().Namespace == "FairyRace")
                        UnityEngine.Object.DestroyImmediate(mb);
                }

                Humanoid troHum = troll.GetComponent<Humanoid>();
                MonsterAI ai = g.AddComponent<MonsterAI>();
                MonsterAI troAI = troll.GetComponent<MonsterAI>();
                if (troAI)
                {
                    // BaseAI and MonsterAI fields are copied at both levels so the new AI acts
                    // like the Troll's.
                    CopyFields(typeof(BaseAI), troAI, ai);
                    CopyFields(typeof(MonsterAI), troAI, ai);
                }
                ai.m_consumeItems = new List<ItemDrop>();     // giants don't seek food

                // Only movement, hit effects and stagger values come from the Troll; health and
                // other Character fields stay as copied from the Player.
                if (troHum)
                {
                    h.m_walkSpeed = troHum.m_walkSpeed; h.m_speed = troHum.m_speed;
                    h.m_runSpeed = troHum.m_runSpeed; h.m_turnSpeed = troHum.m_turnSpeed;
                    h.m_runTurnSpeed = troHum.m_runTurnSpeed;
                    h.m_hitEffects = troHum.m_hitEffects; h.m_critHitEffects = troHum.m_critHitEffects;
                    h.m_staggerWhenBlocked = troHum.m_staggerWhenBlocked;
                    h.m_staggerDamageFactor = troHum.m_staggerDamageFactor;
                }
                h.m_name = "Giant";
                h.m_group = "";
                h.m_boss = false;                  // not a boss
                // Empty item arrays stop the Humanoid from spawning the Player's or any random
                // gear; Rig sets the default items per creature.
                h.m_defaultItems = new GameObject[0];
                h.m_randomWeapon = new GameObject[0];
                h.m_randomArmor = new GameObject[0];
                h.m_randomShield = new GameObject[0];
                h.m_randomSets = new Humanoid.ItemSet[0];
                if (h.m_deathEffects?.m_effectPrefabs != null)
                {
                    // Death effects are marked to scale with the creature, so a large giant's
                    // death effect is not player-sized.
                    foreach (EffectList.EffectData e in h.m_deathEffects.m_effectPrefabs)
                        if (e != null) { e.m_scale = true; e.m_inheritParentScale = true; }
                }

                if (!g.GetComponent<CharacterDrop>()) g.AddComponent<CharacterDrop>();
                g.AddComponent<FefGiantLook>();
                ZNetView zv = g.GetComponent<ZNetView>();
                // Marks the network view persistent so spawned giants are saved with the world.
                if (zv) zv.m_persistent = true;

                s_base = g;
                Jotunn.Logger.LogInfo("Giants: built FEF_GiantBase (Player body, AI and speeds from the Troll).");
                return g;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Jotunn.Logger.LogWarning("Giants: couldn't build the giant body: " + ex);
                return null;
            }
        }

        // Per-creature dressing: default weapon (or unarmed strike) scaled to size.
        public static void Rig(GameObject prefab, FefMonsterDef d)
        {
            Look l = Get(d.Id);
            if (l == null) return;
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (!h) return;
            // For a Height of 4 this is about 2.16, and Strengthen uses it to scale weapon reach.
            float mul = l.Height / BodyHeight;

            var defaults = new List<GameObject>();
            GameObject w = Weapon(l.Weapon, mul, d.Id);
            if (w) defaults.Add(w);
            // Replaces the default items with only the giant weapon, or with none if Weapon
            // returned null.
            h.m_defaultItems = defaults.ToArray();
            // Rebuilds the unarmed strike only when no weapon was made; a missing unarmed prefab
            // leaves it null.
            if (!w) h.m_unarmedWeapon = Unarmed(h.m_unarmedWeapon, mul);

            FefGiantLook look = prefab.GetComponent<FefGiantLook>() ?? prefab.AddComponent<FefGiantLook>();
            look.Id = d.Id;
            // Appends on every call, so rigging the same id twice lists it twice.
            Built.Add(d.Id);
        }

        // The strongest weapon the Troll base seeds with.
        private static ItemDrop TrollStrike()
        {
            // Picks by total damage across default and random weapons; only a strictly higher
            // score wins, so ties keep the first and all-zero items give null.
            Humanoid h = PrefabManager.Instance.GetPrefab("Troll")?.GetComponent<Humanoid>();
            if (!h) return null;
            ItemDrop best = null; float bestScore = 0;
            foreach (GameObject go in (h.m_defaultItems ?? new GameObject[0])
                                      .Concat(h.m_randomWeapon ?? new GameObject[0]))
            {
                ItemDrop it = go?.GetComponent<ItemDrop>();
                if (!it) continue;
                float score = it.m_itemData.m_shared.m_damages.GetTotalDamage();
                if (score > bestScore) { bestScore = score; best = it; }
            }
            return best;
        }

        // A real copy of a vanilla weapon for a giant, scaled by size.
        private static GameObject Weapon(string name, float size, string id)
        {
            // An empty weapon name means unarmed; an unknown name or a prefab without ItemDrop is
            // logged to Problems.
            if (string.IsNullOrEmpty(name)) return null;
            GameObject src = PrefabManager.Instance.GetPrefab(name);
            if (!src || !src.GetComponent<ItemDrop>())
            { Problems.Add(id + ": no weapon " + name); return null; }
            bool wasActive = src.activeSelf;
            GameObject wgo;
            // The source is disabled before Instantiate so the copy starts inactive and its Awake
            // does not run yet; finally restores the source's state even if Instantiate throws.
            try { src.SetActive(false); wgo = UnityEngine.Object.Instantiate(src); }
            finally { src.SetActive(wasActive); }
            // Keeps the vanilla name instead of Unity's "(Clone)" suffix.
            wgo.name = src.name;
            UnityEngine.Object.DontDestroyOnLoad(wgo);
            ItemDrop wd = wgo.GetComponent<ItemDrop>();
            wd.m_itemData = wd.m_itemData.Clone();
            // The shared data and both attacks are replaced with copies so the edits below land on
            // this copy rather than on the object the source item points to.
            ItemDrop.ItemData.SharedData sh = (ItemDrop.ItemData.SharedData)s_clone.Invoke(wd.m_itemData.m_shared, null);
            wd.m_itemData.m_shared = sh;
            sh.m_attack = sh.m_attack.Clone();
            sh.m_secondaryAttack = sh.m_secondaryAttack?.Clone();
            // Durability and teleport limits are turned off for the giant copy only.
            sh.m_useDurability = false;
            sh.m_teleportable = true;

            Strengthen(sh, size);
            Vanilla[sh.m_name ?? ""] = src;
            return wgo;
        }

        // The no-weapon strike, rebuilt like an equipped giant weapon.
        private static ItemDrop Unarmed(ItemDrop src, float size)
        {
            // Same cloning as Weapon but keeps durability and teleport settings, and returns the
            // ItemDrop instead of the GameObject.
            if (!src) return null;
            GameObject sgo = src.gameObject;
            bool wasActive = sgo.activeSelf;
            GameObject wgo;
            try { sgo.SetActive(false); wgo = UnityEngine.Object.Instantiate(sgo); }
            finally { sgo.SetActive(wasActive); }
            wgo.name = sgo.name;
            UnityEngine.Object.DontDestroyOnLoad(wgo);

            ItemDrop wd = wgo.GetComponent<ItemDrop>();
            wd.m_itemData = wd.m_itemData.Clone();
            ItemDrop.ItemData.SharedData sh = (ItemDrop.ItemData.SharedData)s_clone.Invoke(wd.m_itemData.m_shared, null);
            wd.m_itemData.m_shared = sh;
            sh.m_attack = sh.m_attack.Clone();
            sh.m_secondaryAttack = sh.m_secondaryAttack?.Clone();
            Strengthen(sh, size);
            return wd;
        }

        // Giant pass on a weapon's SHARED DATA. Damage, force and attack interval
        // are the Troll strike's. Range comes from the weapon itself and scales
        // with the body; attack costs are zeroed.
        private static void Strengthen(ItemDrop.ItemData.SharedData sh, float size)
        {
            // Looked up on every call; with no Troll weapon the item keeps its own damage, force
            // and interval.
            ItemDrop troll = TrollStrike();
            if (troll)
            {
                ItemDrop.ItemData.SharedData ts = troll.m_itemData.m_shared;
                sh.m_damages = ts.m_damages.Clone();
                sh.m_attackForce = ts.m_attackForce;
                sh.m_aiAttackInterval = ts.m_aiAttackInterval;
            }

            // Weapon length scales with the body, capped.
            float rangeMul = Mathf.Clamp(size, 1f, 3.5f);
            sh.m_attack.m_attackRange *= rangeMul;
            sh.m_attack.m_attackStamina = 0f;    // giants don't tire
            sh.m_attack.m_attackEitr = 0f;
            sh.m_attack.m_attackHealth = 0f;
            // striking point near the hilt, not the weapon's far end
            sh.m_attack.m_attackHeight = Mathf.Clamp(sh.m_attack.m_attackHeight, 0.6f, 1.2f);
            if (sh.m_secondaryAttack != null)
            {
                sh.m_secondaryAttack.m_attackRange *= rangeMul;
                sh.m_secondaryAttack.m_attackStamina = 0f;
            }

            // AI engages slightly inside the swing range
            sh.m_aiAttackRange = Mathf.Max(sh.m_aiAttackRange, 1.5f) * rangeMul * 0.9f;
            sh.m_aiAttackRangeMin = 0f;
            sh.m_aiAttackMaxAngle = Mathf.Max(sh.m_aiAttackMaxAngle, 20f);
            sh.m_aiWhenFlying = false;
            sh.m_aiWhenWalking = true;
            sh.m_aiWhenSwiming = true;
            // Falls back to a 2-second interval when neither the Troll nor the weapon supplied a
            // positive one.
            if (sh.m_aiAttackInterval <= 0f) sh.m_aiAttackInterval = 2f;
        }

        /// <summary>
        /// One creature's parsed settings; unset text fields stay null, and a field set to "-"
        /// holds an empty string. Bones maps bone names to scale vectors, and Local lists the bones
        /// flagged with '!'.
        /// </summary>
        public class Look
        {
            public string Id;
            public float Height = 4f, Anim = 1f, WScale = 1f;
            public string Cloth = "off";
            public bool Female;
            public string Race;
            public Vector3 Skin = new Vector3(1, 1, 1), HairColor = new Vector3(0.2f, 0.15f, 0.1f);
            public string Hair, Beard, Chest, Legs, Helmet, Cape, Utility, Weapon, Left;
            public readonly Dictionary<string, Vector3> Bones = new Dictionary<string, Vector3>();
            public readonly HashSet<string> Local = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
