/*
 * Registers the bestiary creatures as altered clones of vanilla Valheim creatures through Jotunn,
 * and keeps each player's kill counts and journal unlocks in that player's customData. Init binds
 * the config, indexes the definitions by prefab name and hooks RegisterCreatures to the
 * vanilla-creatures event. RegisterCreatures picks a base per definition, builds drop and spawn
 * configs, and runs Customize, which sets stats, tint, size and element projectiles before the
 * creature is added. Drops of the mod's own FEF_SRD_ items wait for AddModItemDrops, which must
 * run after those items exist. Status effects and corrosion are applied on the client that owns
 * the target, through routed RPCs that RegisterRpcs must set up first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Built-in Monster Manual creatures (see Bestiary.cs for the data). Variants of vanilla
    /// creatures with their own stats, tint, loot and element: they spawn in their Valheim biomes,
    /// are killable, and have per-player journal entries and kill counts.</summary>
    public static class FefBestiary
    {
        /// <summary>
        /// Bound in Init and null until then; RegisterCreatures and Customize read most of these
        /// without a null check, so Init must run first.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> NaturalSpawns;
        public static ConfigEntry<float> SpawnChanceMultiplier;
        public static ConfigEntry<float> CoinDropMultiplier;
        public static ConfigEntry<float> HealthMultiplier;
        public static ConfigEntry<float> DamageMultiplier;
        public static ConfigEntry<string> Disabled;
        public static ConfigEntry<bool> ScaleRagdolls;
        public static ConfigEntry<bool> MagicLoot;

        /// <summary>Per-player bestiary state lives in one customData CSV keyed by monster id.</summary>
        public const string BestiaryKey = "fef_bestiary";
        /// <summary>
        /// Holds "id:count" pairs joined by commas, written by AddKill and read back by KillCounts.
        /// </summary>
        public const string KillsKey = "fef_bestiary_n";
        /// <summary>
        /// Both RPC names are registered in RegisterRpcs and invoked by SendEffect and SendCorrode,
        /// so sender and receiver must use the same constants.
        /// </summary>
        public const string RpcEffect = "FEF_MonEffect";
        public const string RpcCorrode = "FEF_MonCorrode";
        /// <summary>
        /// Set on the first RegisterCreatures call so any later call returns at once and no
        /// creature is added twice.
        /// </summary>
        public static bool Registered;
        /// <summary>
        /// Set to true once AddModItemDrops has attached at least one drop.
        /// </summary>
        private static bool s_modDropsAdded;
        /// <summary>
        /// Filled in Init from FefBestiaryData.All; ByPrefab returns null for every prefab until
        /// Init has run.
        /// </summary>
        private static readonly Dictionary<string, FefMonsterDef> s_byPrefab = new Dictionary<string, FefMonsterDef>();

        /// <summary>Bestiary creatures that actually got registered (creature id to base creature)
        /// and ones that failed, reported by the fefmonster command and its error messages.</summary>
        public static readonly Dictionary<string, string> BaseUsed = new Dictionary<string, string>();
        /// <summary>
        /// Collects creatures that had no usable base or threw while registering, plus mod drops
        /// whose item prefab was missing.
        /// </summary>
        public static readonly List<string> Failed = new List<string>();
        /// <summary>Creature to projectile swaps made for element monsters (fire/frost/poison mages
        /// fire their element's projectile), reported by the fefmonster command.</summary>
        public static readonly List<string> ProjectileSwaps = new List<string>();
        /// <summary>Swapped item clones by name, made once and reused.</summary>
        private static readonly Dictionary<string, GameObject> s_swapped = new Dictionary<string, GameObject>();

        /// <summary>What the poison casters' projectile was taken from ("source prefab/item to
        /// projectile"), or which projectile was recoloured green; shown by the fefmonster command.</summary>
        public static string PoisonProjectileSource = "";
        /// <summary>
        /// Cached poison projectile; s_poisonTried makes the search run once per process, so a null
        /// result is also kept.
        /// </summary>
        private static GameObject s_poisonProj;
        private static bool s_poisonTried;

        /// <summary>The toxic green the recoloured poison projectile uses.</summary>
        public static readonly Color PoisonGreen = new Color(0.35f, 0.85f, 0.2f);

        /// <summary>Item prefab name parts that count as metal gear for corrosion.</summary>
        private static readonly string[] Metals = new[] { "Bronze", "Iron", "Copper", "Silver", "Blackmetal", "Flametal", "Tin", "Steel", "Chain", "Carapace" };

        /// <summary>A vanilla projectile answering the element (Surtling's for fire, Hatchling's for
        /// frost, PoisonProjectile for poison). No element, or no match, gives null.</summary>
        private static GameObject ElementProjectile(string element)
        {
            // Poison goes through its own cached lookup; fire and frost take the first projectile
            // found on the base creature's default items, then its random weapons.
            if (element == "poison") return PoisonProjectile();
            string src = element == "fire" ? "Surtling" : element == "frost" ? "Hatchling" : null;
            if (src == null) return null;
            Humanoid h = PrefabManager.Instance.GetPrefab(src)?.GetComponent<Humanoid>();
            if (h == null) return null;
            // Null arrays become empty, and random item sets are not searched here, unlike
            // AllItems.
            foreach (GameObject gi in (h.m_defaultItems ?? new GameObject[0]).Concat(h.m_randomWeapon ?? new GameObject[0]))
            {
                GameObject p = gi?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
                if (p != null) return p;
            }
            return null;
        }

        /// <summary>The poison casters' projectile: a stock poison projectile (Greydwarf Shaman/Seeker
        /// Queen), else a frost ball cloned and recoloured toxic (particles, materials and lights),
        /// its frost hit effects switched off; null if none can be had.</summary>
        public static GameObject PoisonProjectile()
        {
            if (s_poisonTried) return s_poisonProj;
            // The flag is set before the search, so a failed or throwing search is never retried
            // and later calls return null.
            s_poisonTried = true;
            try
            {
                foreach (string src in new[] { "Greydwarf_Shaman", "SeekerQueen" })
                {
                    Humanoid h = PrefabManager.Instance.GetPrefab(src)?.GetComponent<Humanoid>();
                    if (h == null) continue;
                    foreach (GameObject gi in AllItems(h))
                    {
                        ItemDrop it = gi?.GetComponent<ItemDrop>();
                        var sh = it?.m_itemData?.m_shared;
                        GameObject p = sh?.m_attack?.m_attackProjectile;
                        Projectile pr = p != null ? p.GetComponent<Projectile>() : null;
                        // Only plain projectiles qualify; one that spawns something on hit, or has
                        // any random spawn-on-hit entries, is passed over.
                        if (pr == null || pr.m_spawnOnHit != null) continue; // spawns something on hit
                        if (pr.m_randomSpawnOnHit != null && pr.m_randomSpawnOnHit.Count > 0) continue;
                        // Poison may come from the weapon's own damage or from the projectile's
                        // damage; either one is enough.
                        if (sh.m_damages.m_poison > 0f || pr.m_damage.m_poison > 0f)
                        {
                            PoisonProjectileSource = $"{src}/{gi.name} -> {p.name}";
                            // The assignment caches the projectile and returns it in one step.
                            return s_poisonProj = p;
                        }
                    }
                }
                // Fallback when neither caster has a usable poison projectile: the frost
                // projectile is cloned under a fixed name and recoloured.
                GameObject fire = ElementProjectile("frost");
                if (fire == null) return null;
                GameObject go = PrefabManager.Instance.CreateClonedPrefab("FEF_PoisonSpit_projectile", fire);
                if (go == null) return null;
                GreenUp(go);
                // The clone is registered with PrefabManager so it can be found by name like any
                // other prefab.
                PrefabManager.Instance.AddPrefab(new CustomPrefab(go, false));
                PoisonProjectileSource = $"recoloured {fire.name}";
                return s_poisonProj = go;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Bestiary: poison projectile failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Yields default items, random weapons, then the items of every non-null random set; null
        /// arrays yield nothing, but individual entries can still be null, so callers check each
        /// one.
        /// </summary>
        private static IEnumerable<GameObject> AllItems(Humanoid h)
        {
            foreach (GameObject gi in h.m_defaultItems ?? new GameObject[0]) yield return gi;
            foreach (GameObject gi in h.m_randomWeapon ?? new GameObject[0]) yield return gi;
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet s in h.m_randomSets)
                    if (s?.m_items != null)
                        foreach (GameObject gi in s.m_items) yield return gi;
        }

        /// <summary>A colour turned poison green, its brightness kept (never below 0.35) and its
        /// alpha untouched.</summary>
        private static Color Greened(Color x)
        {
            // The brightest channel sets the strength. Example: (1, 0.2, 0.2) gives v = 1 and the
            // plain green (0.35, 0.85, 0.2); a dim (0.1, 0.1, 0.1) is raised to v = 0.35, giving
            // (0.1225, 0.2975, 0.07).
            float v = Mathf.Max(x.maxColorComponent, 0.35f);
            return new Color(PoisonGreen.r * v, PoisonGreen.g * v, PoisonGreen.b * v, x.a);
        }

        /// <summary>Tint a cloned ball toxic: particles, mesh materials and lights, with its ice and
        /// frost hit effects switched off.</summary>
        private static void GreenUp(GameObject go)
        {
            // Two-colour start colours keep both ends, greened; any other mode is replaced by one
            // constant built from its single colour.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var m = ps.main;
                ParticleSystem.MinMaxGradient g = m.startColor;
                m.startColor = g.mode == ParticleSystemGradientMode.TwoColors
                    ? new ParticleSystem.MinMaxGradient(Greened(g.colorMin), Greened(g.colorMax))
                    : new ParticleSystem.MinMaxGradient(Greened(g.color));
                var col = ps.colorOverLifetime;
                // Colour over lifetime is turned off, otherwise the lifetime gradient would keep
                // tinting the particles over the new start colour.
                col.enabled = false;
            }
            // The clone's renderers still point at the vanilla materials, so each one is copied
            // (once, even when several renderers share it) before being recoloured, leaving the
            // source projectile's look unchanged.
            var mats = new Dictionary<Material, Material>();
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material[] ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material m = ms[i];
                    if (m == null) continue;
                    if (!mats.TryGetValue(m, out Material gm))
                    {
                        gm = new Material(m) { name = m.name + "_fefpoison" };
                        foreach (string p in new[] { "_Color", "_TintColor", "_EmissionColor" })
                            if (gm.HasProperty(p)) gm.SetColor(p, Greened(gm.GetColor(p)));
                        mats[m] = gm;
                    }
                    ms[i] = gm;
                }
                // The sharedMaterials getter returns a copy of the array, so the edited array must
                // be assigned back.
                r.sharedMaterials = ms;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.color = PoisonGreen;
            Projectile pr = go.GetComponent<Projectile>();
            // Only hit effects whose prefab name contains "ice" or "frost", in any case, are
            // disabled; all other hit effects still play.
            if (pr?.m_hitEffects?.m_effectPrefabs != null)
                foreach (var e in pr.m_hitEffects.m_effectPrefabs)
                    if (e != null && e.m_prefab != null)
                        if (e.m_prefab.name.IndexOf("ice", StringComparison.OrdinalIgnoreCase) >= 0
                            || e.m_prefab.name.IndexOf("frost", StringComparison.OrdinalIgnoreCase) >= 0)
                            e.m_enabled = false;
        }

        /// <summary>
        /// An item counts as matching if it deals the element's damage, or if it deals no elemental
        /// damage at all and fires no projectile. Any element other than fire or poison is read as
        /// frost. Example: a fire staff on a frost caster has el = 0 and others &gt; 0, so it does
        /// not match.
        /// </summary>
        private static bool ItemMatches(ItemDrop.ItemData.SharedData sh, string element)
        {
            var d = sh.m_damages;
            float el = element == "fire" ? d.m_fire : element == "poison" ? d.m_poison : d.m_frost;
            float others = d.m_fire + d.m_frost + d.m_lightning + d.m_poison - el;
            return el > 0f || (others <= 0f && sh.m_attack.m_attackProjectile == null);
        }

        /// <summary>Give an element caster's ranged attacks the element's own projectile: clones of
        /// its items with the clone's projectile swapped, installed in place of the items whose
        /// element does not match; matching items and summon staves keep their attack.</summary>
        private static void MatchProjectiles(GameObject prefab, FefMonsterDef d)
        {
            // Only fire, frost and poison casters are changed; lightning and element-less
            // creatures keep their attacks.
            if (d.Element != "fire" && d.Element != "frost" && d.Element != "poison") return;
            Humanoid h = prefab.GetComponent<Humanoid>();
            if (h == null) return;
            GameObject want = ElementProjectile(d.Element);
            // Works on a copy of each array and returns it for assignment, so the base creature's
            // arrays are not edited in place.
            GameObject[] Swap(GameObject[] arr)
            {
                if (arr == null) return null;
                var outArr = (GameObject[])arr.Clone();
                for (int i = 0; i < outArr.Length; i++)
                {
                    ItemDrop src = outArr[i]?.GetComponent<ItemDrop>();
                    var s = src?.m_itemData?.m_shared;
                    if (s?.m_attack?.m_attackProjectile == null) continue;
                    // Items that already fire the wanted projectile are left in place.
                    if (s.m_attack.m_attackProjectile == want) continue;
                    if (ItemMatches(s, d.Element)) continue;
                    // Items with "summon" anywhere in the name keep their own attack.
                    if (src.name.IndexOf("summon", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    string cloneName = $"{src.name}_FEF{d.Element}";
                    // Clones are cached as "<item>_FEF<element>", so creatures sharing an item and
                    // an element reuse one clone and AddItem runs only once for it.
                    if (!s_swapped.TryGetValue(cloneName, out GameObject clone))
                    {
                        clone = PrefabManager.Instance.CreateClonedPrefab(cloneName, src.gameObject);
                        clone.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = want;
                        ItemManager.Instance.AddItem(new CustomItem(clone, false));
                        s_swapped[cloneName] = clone;
                    }
                    // One line is recorded for each swapped slot, including slots that reuse a
                    // cached clone.
                    ProjectileSwaps.Add($"{d.Id}: {src.name} -> {want.name}");
                    outArr[i] = clone;
                }
                return outArr;
            }
            // With no projectile for the element there is nothing to swap in, so the creature
            // keeps all its items.
            if (want == null) return;
            try
            {
                h.m_defaultItems = Swap(h.m_defaultItems);
                h.m_randomWeapon = Swap(h.m_randomWeapon);
                if (h.m_randomSets != null)
                    foreach (Humanoid.ItemSet s in h.m_randomSets)
                        if (s != null) s.m_items = Swap(s.m_items);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Bestiary: projectile swap for {d.Id} failed: {e.Message}");
            }
        }

        /// <summary>Rewrite the elemental damage slice of a hit as one element's, letting every
        /// resistance re-apply (ball strikes, hurled crystals).</summary>
        public static void ConvertElemental(HitData hit, string element)
        {
            HitData.DamageTypes d = hit.m_damage;
            // All elemental damage is summed and moved into one type; physical and spirit damage
            // are untouched. Example: fire 10 and lightning 5 converted to frost give frost 15 and
            // zero for the rest. An unknown element becomes fire.
            float el = d.m_fire + d.m_frost + d.m_lightning + d.m_poison;
            if (el <= 0f) return;
            d.m_fire = d.m_frost = d.m_lightning = d.m_poison = 0f;
            switch (element)
            {
                case "fire": d.m_fire = el; break;
                case "frost": d.m_frost = el; break;
                case "lightning": d.m_lightning = el; break;
                case "poison": d.m_poison = el; break;
                default: d.m_fire = el; break;
            }
            // The edited copy is written back, or the hit would keep its old damage.
            hit.m_damage = d;
        }

        /// <summary>Apply "type:mod,type:mod" entries (Crystal:Resistant...) to damage modifiers,
        /// over the base creature's own.</summary>
        public static HitData.DamageModifiers ParseMods(HitData.DamageModifiers mods, string spec)
        {
            // An empty spec leaves the base modifiers as they are.
            if (string.IsNullOrEmpty(spec)) return mods;
            foreach (string part in spec.Split(','))
            {
                string[] kv = part.Split(':');
                // Parts without exactly one colon, or with a modifier name the enum does not know
                // (case is ignored), are skipped; unknown damage types fall through the switch.
                // Later parts override earlier ones for the same type.
                if (kv.Length != 2
                    || !Enum.TryParse(kv[1].Trim(), true, out HitData.DamageModifier m)) continue;
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "blunt": mods.m_blunt = m; break;
                    case "slash": mods.m_slash = m; break;
                    case "pierce": mods.m_pierce = m; break;
                    case "physical":
                        // "physical" sets blunt, slash and pierce together.
                        mods.m_blunt = m; mods.m_slash = m; mods.m_pierce = m; break;
                    case "chop": mods.m_chop = m; break;
                    case "pickaxe": mods.m_pickaxe = m; break;
                    case "fire": mods.m_fire = m; break;
                    case "frost": mods.m_frost = m; break;
                    case "lightning": mods.m_lightning = m; break;
                    case "poison": mods.m_poison = m; break;
                    case "spirit": mods.m_spirit = m; break;
                }
            }
            return mods;
        }

        /// <summary>Apply a def's colour multiply, fade and emission glow to one material.</summary>
        public static void TintMaterial(Material m, FefMonsterDef d)
        {
            if (m == null) return;
            // The colour is multiplied only when the def changes it. Example: _Color (1, 1, 1, 1),
            // tint (0.5, 1, 1) and alpha 0.6 give (0.5, 1, 1, 0.6). Materials without _Color are
            // left untinted.
            if (d.Tint != Color.white || d.Alpha < 1f)
                if (m.HasProperty("_Color"))
                {
                    Color c = m.GetColor("_Color");
                    m.SetColor("_Color", new Color(c.r * d.Tint.r, c.g * d.Tint.g, c.b * d.Tint.b,
                        c.a * d.Alpha));
                }
            // Emission is applied when any channel is above 0.001; the _EMISSION keyword has to be
            // on for a Standard-style shader to show it.
            if (d.Emission.maxColorComponent > 0.001f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", d.Emission);
                // With no emission map, the main texture is used as one, so the glow follows the
                // texture instead of being flat.
                if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null
                    && m.mainTexture != null) m.SetTexture("_EmissionMap", m.mainTexture);
            }
        }

        /// <summary>Tint a monster variant: every renderer's material (cloned once per source
        /// material), colour multiplied, optionally faded, and glowing with the variant's emission.</summary>
        private static void Tint(GameObject prefab, FefMonsterDef d)
        {
            bool doColor = d.Tint != Color.white || d.Alpha < 1f;
            bool doEmission = d.Emission.maxColorComponent > 0.001f;
            // Nothing to change, so no material is copied.
            if (!doColor && !doEmission) return;
            var mats = new Dictionary<Material, Material>();
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers are skipped so effects keep their own
                // colours.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Material[] ms = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < ms.Length; i++)
                {
                    Material m = ms[i];
                    if (m == null) continue;
                    if (!mats.TryGetValue(m, out Material nm))
                    {
                        // The copy is named after the def id; the dictionary lives only for this
                        // call, so copies are shared within one prefab, not across creatures.
                        nm = new Material(m) { name = m.name + "_" + d.Id };
                        TintMaterial(nm, d);
                        mats[m] = nm;
                    }
                    ms[i] = nm;
                    changed = true;
                }
                // sharedMaterials hands back a copy, so the array is written back only when a slot
                // was replaced.
                if (changed) r.sharedMaterials = ms;
            }
        }

        /// <summary>A player killed a bestiary creature: count the kill, and unlock the journal
        /// entry the first time.</summary>
        public static void OnKill(Player p, string prefab)
        {
            FefMonsterDef d = ByPrefab(prefab);
            // Prefabs that are not bestiary creatures are ignored.
            if (p == null || d == null || p.m_customData == null) return;
            // Every kill is counted, before and regardless of whether the entry is new.
            AddKill(p, d.Id);
            p.m_customData.TryGetValue(BestiaryKey, out string csv);
            // Empty entries from a missing or blank CSV are dropped; Add returning false means the
            // creature was already known, so the first-kill message and journal line appear only
            // once.
            var known = new HashSet<string>((csv ?? "").Split(',').Where(s => s.Length > 0));
            if (!known.Add(d.Id)) return;
            p.m_customData[BestiaryKey] = string.Join(",", known);
            p.Message(MessageHud.MessageType.TopLeft,
                FefLoc.L("Bestiary: " + d.Name + " (" + known.Count + "/" + FefBestiaryData.All.Count + ")"));
            FairyJournal.Log(p, "Slew my first " + d.Name);
        }

        private static void AddKill(Player p, string id)
        {
            var kills = KillCounts(p);
            kills.TryGetValue(id, out int n);
            kills[id] = n + 1;
            // The whole dictionary is written out again each time, e.g. "Lich:2,Bulette:5".
            p.m_customData[KillsKey] = string.Join(",", kills.Select(kv => kv.Key + ":" + kv.Value));
        }

        /// <summary>Per-player kill counts, carried in customData with the character.</summary>
        public static Dictionary<string, int> KillCounts(Player p)
        {
            var kills = new Dictionary<string, int>();
            if (p?.m_customData == null || !p.m_customData.TryGetValue(KillsKey, out string csv)
                || string.IsNullOrEmpty(csv)) return kills;
            foreach (string part in csv.Split(','))
            {
                // LastIndexOf keeps an id that itself contains ':' whole; entries with no colon, a
                // leading colon or a non-integer count are skipped, and for a repeated id the last
                // one wins.
                int c = part.LastIndexOf(':');
                if (c <= 0 || !int.TryParse(part.Substring(c + 1), out int n)) continue;
                kills[part.Substring(0, c)] = n;
            }
            return kills;
        }

        /// <summary>Kills of one creature by id; a known creature with no counted kills counts as 1.</summary>
        public static int KillCount(Player p, string id)
        {
            KillCounts(p).TryGetValue(id ?? "", out int n);
            // A creature unlocked in the journal but without a stored count is reported as one
            // kill.
            if (n == 0 && Known(p, id)) n = 1;
            return n;
        }

        /// <summary>Number of bestiary entries the player has unlocked.</summary>
        public static int KnownCount(Player p)
        {
            if (p?.m_customData == null || !p.m_customData.TryGetValue(BestiaryKey, out string csv)) return 0;
            // Counts the non-empty ids in the journal CSV; a missing key gives 0.
            return csv.Split(',').Count(s => s.Length > 0);
        }

        public static bool Known(Player p, string id)
        {
            if (p?.m_customData == null || !p.m_customData.TryGetValue(BestiaryKey, out string csv)) return false;
            // An exact, case-sensitive match against the stored ids.
            return csv.Split(',').Contains(id);
        }

        private static string CreatureIdList()
        {
            try
            {
                // Sorted ids are appended to the DisabledCreatures description; any exception
                // yields an empty string so binding the config still goes ahead.
                return " Creature ids: " + string.Join(", ",
                    FefBestiaryData.All.Select(d => d.Id).OrderBy(x => x)) + ".";
            }
            catch { return ""; }
        }

        public static void Init(ConfigFile cfg)
        {
            // Loot rules bind their own config first, before the bestiary entries.
            FefLootRules.Init(cfg);
            Enabled = cfg.Bind("3 Bestiary", "Enabled", true,
                FairyRacePlugin.AdminOnly("Adds the SRD bestiary creatures (built from vanilla Valheim creatures). Needs a restart."));
            NaturalSpawns = cfg.Bind("3 Bestiary", "NaturalSpawns", true,
                FairyRacePlugin.AdminOnly("Bestiary creatures spawn in the wild in their biomes. Off = only through the fefmonster console command. Needs a restart."));
            SpawnChanceMultiplier = cfg.Bind("3 Bestiary", "SpawnChanceMultiplier", 1f,
                FairyRacePlugin.AdminOnly("Multiplies every bestiary creature's spawn chance (0.5 = half as often). Needs a restart."));
            CoinDropMultiplier = cfg.Bind("3 Bestiary", "CoinDropMultiplier", 0.5f,
                FairyRacePlugin.AdminOnly("Multiplies the coins bestiary creatures drop (1.2.5: default 0.5, was effectively 1). 0 = no coins."));
            HealthMultiplier = cfg.Bind("3 Bestiary", "HealthMultiplier", 1f,
                FairyRacePlugin.AdminOnly("Multiplies bestiary creatures' health. Needs a restart."));
            DamageMultiplier = cfg.Bind("3 Bestiary", "DamageMultiplier", 1f,
                FairyRacePlugin.AdminOnly("Multiplies the damage bestiary creatures deal."));
            Disabled = cfg.Bind("3 Bestiary", "DisabledCreatures", "",
                FairyRacePlugin.AdminOnly("Comma-separated creature ids that never spawn naturally (see 'fefmonster list'), e.g. Lich,Bulette." + CreatureIdList()));
            ScaleRagdolls = cfg.Bind("3 Bestiary", "ScaleRagdolls", true,
                FairyRacePlugin.AdminOnly("Resize a big or small creature's body when it dies to match its size."));
            MagicLoot = cfg.Bind("3 Items", "MagicLoot", true,
                FairyRacePlugin.AdminOnly("Dungeon chests and bestiary creatures can drop SRD potions, wondrous items and enchanted weapons/armor."));
            // Definitions are indexed by prefab name; a later def with the same prefab name
            // replaces an earlier one.
            foreach (FefMonsterDef d in FefBestiaryData.All) s_byPrefab[d.PrefabName] = d;
            FefMonsterSE.RegisterAll();
            // RegisterCreatures runs once vanilla creatures are loaded, since bases are looked up
            // by prefab name.
            CreatureManager.OnVanillaCreaturesAvailable += RegisterCreatures;
            CommandManager.Instance.AddConsoleCommand(new FefMonsterCommand());
        }

        /// <summary>The bestiary definition behind a bestiary creature prefab, or null.</summary>
        public static FefMonsterDef ByPrefab(string prefab)
        {
            return prefab != null && s_byPrefab.TryGetValue(prefab, out FefMonsterDef d) ? d : null;
        }

        /// <summary>Find a bestiary creature by id or name ("Crystal Mephit", "crystal-mephit").</summary>
        public static FefMonsterDef ById(string id)
        {
            // Matches the id ignoring case, or the name with spaces, apostrophes and hyphens
            // removed against the input with spaces removed. Example: "crystal mephit" becomes
            // "crystalmephit" and matches the name "Crystal Mephit".
            return FefBestiaryData.All.FirstOrDefault(d =>
                d.Id.Equals(id, StringComparison.OrdinalIgnoreCase)
                || d.Name.Replace(" ", "").Replace("'", "").Replace("-", "")
                    .Equals(id.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The bestiary definition of a live character, or null.</summary>
        public static FefMonsterDef Of(Character c)
        {
            if (c == null) return null;
            FefMonster fm = c.GetComponent<FefMonster>();
            return fm != null ? fm.Def : null;
        }

        private static bool IsDisabled(FefMonsterDef d)
        {
            // An empty or unbound setting disables nothing; entries are trimmed and compared to
            // ids ignoring case.
            string csv = Disabled?.Value ?? "";
            return csv.Length > 0 && csv.Split(',').Any(s => s.Trim()
                .Equals(d.Id, StringComparison.OrdinalIgnoreCase));
        }

        public static void RegisterCreatures()
        {
            // The handler removes itself, and the Registered flag also stops any direct second
            // call.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterCreatures;
            if (Registered) return;
            Registered = true;
            var names = new Dictionary<string, string>();
            // When disabled, it returns before any names are gathered, so no bestiary names are
            // localized.
            if (!Enabled.Value)
            {
                Jotunn.Logger.LogInfo("Bestiary: disabled in config.");
                return;
            }
            int made = 0;
            foreach (FefMonsterDef d in FefBestiaryData.All)
            {
                // Names are gathered even for creatures that then fail.
                names[d.Token] = d.Name;
                try
                {
                    // Bases are tried in listed order; the first whose prefab exists is cloned.
                    string use = d.Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
                    if (use == null)
                    {
                        Failed.Add($"{d.Id} (no base: {string.Join("/", d.Bases)})");
                        continue;
                    }
                    // Drops of the mod's own items are wired in AddModItemDrops, after the items exist
                    var cc = new CreatureConfig { Name = "$" + d.Token, Faction = d.Faction };
                    foreach (string entry in d.Drops)
                    {
                        // Entries read "item:min:max:chance" with the chance in percent, as
                        // AddModItemDrops divides the same field by 100. Entries with fewer than
                        // four parts are skipped; a bad number throws and the catch fails the
                        // whole creature.
                        string[] p = entry.Split(':');
                        if (p.Length < 4) continue;
                        if (p[0].StartsWith("FEF_SRD_")) continue; // wired later, after the items exist
                        var dc = new DropConfig
                        {
                            Item = p[0],
                            MinAmount = int.Parse(p[1]),
                            MaxAmount = int.Parse(p[2]),
                            Chance = float.Parse(p[3], CultureInfo.InvariantCulture),
                            LevelMultiplier = true
                        };
                        cc.AddDropConfig(dc);
                    }
                    // Natural spawning in the creature's biome; sea creatures only in deep water
                    if (NaturalSpawns.Value && d.Biome != 0 && !IsDisabled(d) && SpawnChanceMultiplier.Value > 0f)
                        cc.AddSpawnConfig(new SpawnConfig
                        {
                            Name = "FEF_Spawn_" + d.Id,
                            Biome = d.Biome,
                            SpawnChance = Mathf.Clamp(d.SpawnChance * SpawnChanceMultiplier.Value, 0f, 100f),
                            SpawnInterval = d.SpawnInterval,
                            MaxSpawned = d.MaxSpawned,
                            MinGroupSize = d.GroupMin,
                            MaxGroupSize = d.GroupMax,
                            SpawnAtDay = !d.NightOnly,
                            SpawnAtNight = true,
                            MinLevel = 1,
                            MaxLevel = d.MaxLevel,
                            HuntPlayer = d.HuntPlayer,
                            RequiredGlobalKey = d.RequiredKey,
                            MinOceanDepth = d.Sea ? 10f : 0f,
                            MaxOceanDepth = d.Sea ? 1000f : 0f
                        });
                    // The base is cloned under the def's prefab name, and Customize edits that
                    // clone before it is handed to CreatureManager.
                    var cr = new CustomCreature(d.PrefabName, use, cc);
                    Customize(cr.Prefab, d);
                    CreatureManager.Instance.AddCreature(cr);
                    // BaseUsed records only creatures that got this far.
                    BaseUsed[d.Id] = use;
                    made++;
                }
                catch (Exception e)
                {
                    Failed.Add($"{d.Id} ({e.GetType().Name}: {e.Message})");
                    Jotunn.Logger.LogWarning("Bestiary: couldn't register " + d.Id + ": " + e);
                }
            }
            // All gathered names are added to the English localization in one call after the loop.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), names);
            Jotunn.Logger.LogInfo($"Bestiary: registered {made} of {FefBestiaryData.All.Count} creatures"
                + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed) : "") + ".");
        }

        /// <summary>Register the effect and corrosion RPCs; a second registration is ignored.</summary>
        public static void RegisterRpcs()
        {
            // Nothing is registered if the routed RPC system does not exist yet, so this has to be
            // called again once it does.
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<int, int, string>(RpcEffect, OnRpcEffect); }
            catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<float, bool>(RpcCorrode, OnRpcCorrode); }
            catch (ArgumentException) { }
        }

        /// <summary>Put a monster status effect on a character, locally if we own it, else through
        /// its owner.</summary>
        public static void SendEffect(Character target, string effectId, int dc, string source)
        {
            if (target == null || ZRoutedRpc.instance == null) return;
            // Effects travel as a hash, which must match the hash the status effect was registered
            // under.
            int hash = FefMonsterSE.Hash(effectId);
            if (target == Player.m_localPlayer)
            {
                ApplyEffectLocal(target, hash, dc, source);
                return;
            }
            ZNetView nview = target.m_nview;
            if (nview == null || !nview.IsValid()) return;
            // The owner of a character applies the effect itself; other clients cannot.
            if (nview.IsOwner())
            {
                ApplyEffectLocal(target, hash, dc, source);
                return;
            }
            // The routed call goes to the owner's peer, which applies the effect to its own local
            // player, so only a player target is routed; any other character is handed to its
            // SEMan, which forwards the effect to the owner.
            if (!(target is Player))
            {
                ApplyEffectLocal(target, hash, dc, source);
                return;
            }
            // A player owned elsewhere is reached through the owner's peer; a null source is sent
            // as an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(nview.GetZDO().GetOwner(), RpcEffect, hash, dc, source ?? "");
        }

        /// <summary>
        /// The sender is ignored; the effect lands on whoever is the local player on the receiving
        /// client.
        /// </summary>
        private static void OnRpcEffect(long sender, int hash, int dc, string source)
        {
            Player p = Player.m_localPlayer;
            if (p != null) ApplyEffectLocal(p, hash, dc, source);
        }

        public static void ApplyEffectLocal(Character c, int hash, int dc, string source)
        {
            SEMan se = c?.GetSEMan();
            if (se == null) return;
            // DC and source are handed over through static fields set just before AddStatusEffect
            // and cleared right after, so only this one call sees them.
            FefMonsterSE.PendingDC = dc;
            FefMonsterSE.PendingSource = source;
            se.AddStatusEffect(hash, true, 0, 0f);
            FefMonsterSE.PendingDC = 0;
            FefMonsterSE.PendingSource = null;
        }

        /// <summary>Corrode a player's metal gear (or only the weapon), on the player's own client.</summary>
        public static void SendCorrode(Character target, float fraction, bool weaponOnly)
        {
            Player p = target as Player;
            // The cast compares the reference only, skipping Unity's own null comparison.
            if ((object)p == null || ZRoutedRpc.instance == null) return;
            if (p == Player.m_localPlayer)
            {
                Corrode(p, fraction, weaponOnly);
                return;
            }
            ZNetView nview = p.m_nview;
            if (nview == null || !nview.IsValid()) return;
            // The corrosion is routed to the owner's peer, and OnRpcCorrode applies it to that
            // client's local player.
            ZRoutedRpc.instance.InvokeRoutedRPC(nview.GetZDO().GetOwner(), RpcCorrode, fraction, weaponOnly);
        }

        private static void OnRpcCorrode(long sender, float fraction, bool weaponOnly)
        {
            Player p = Player.m_localPlayer;
            if (p != null) Corrode(p, fraction, weaponOnly);
        }

        public static bool IsMetal(ItemDrop.ItemData it)
        {
            // Example: a drop prefab named "SwordIron" counts as metal; names containing
            // "Carapace" (case-sensitive) are rejected before the list is checked.
            if (it == null || it.m_dropPrefab == null) return false;
            string n = it.m_dropPrefab.name;
            if (n.Contains("Carapace")) return false;
            return Metals.Any(m => n.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>Take a fraction of max durability off each equipped metal item (or the current
        /// weapon); returns how many items corroded.</summary>
        public static int Corrode(Player p, float fraction, bool weaponOnly)
        {
            if (p == null) return 0;
            int n = 0;
            // With weaponOnly the list may hold a null weapon, which the loop skips.
            List<ItemDrop.ItemData> items = weaponOnly
                ? new List<ItemDrop.ItemData> { p.GetCurrentWeapon() }
                : p.GetInventory().GetEquippedItems();
            foreach (ItemDrop.ItemData it in items)
            {
                if (it == null || !it.m_shared.m_useDurability || !IsMetal(it)) continue;
                // Example: max durability 1000, fraction 0.1, durability 300 gives 200; the result
                // never goes below 0. Items without durability are skipped.
                it.m_durability = Mathf.Max(0f, it.m_durability - it.GetMaxDurability() * fraction);
                n++;
            }
            // The message appears only when at least one item corroded.
            if (n > 0)
                p.Message(MessageHud.MessageType.TopLeft,
                    FefLoc.L(weaponOnly ? "Your weapon corrodes!" : "Your metal gear corrodes!"));
            return n;
        }

        /// <summary>
        /// Unknown types, including chop and pickaxe, read as 0.
        /// </summary>
        public static float TypeDamage(HitData hit, string type)
        {
            switch (type)
            {
                case "fire": return hit.m_damage.m_fire;
                case "frost": return hit.m_damage.m_frost;
                case "poison": return hit.m_damage.m_poison;
                case "lightning": return hit.m_damage.m_lightning;
                case "spirit": return hit.m_damage.m_spirit;
                case "slash": return hit.m_damage.m_slash;
                case "blunt": return hit.m_damage.m_blunt;
                case "pierce": return hit.m_damage.m_pierce;
                default: return 0f;
            }
        }

        /// <summary>
        /// Unknown types are silently ignored.
        /// </summary>
        public static void SetTypeDamage(HitData hit, string type, float v)
        {
            switch (type)
            {
                case "fire": hit.m_damage.m_fire = v; break;
                case "frost": hit.m_damage.m_frost = v; break;
                case "poison": hit.m_damage.m_poison = v; break;
                case "lightning": hit.m_damage.m_lightning = v; break;
                case "spirit": hit.m_damage.m_spirit = v; break;
                case "slash": hit.m_damage.m_slash = v; break;
                case "blunt": hit.m_damage.m_blunt = v; break;
                case "pierce": hit.m_damage.m_pierce = v; break;
            }
        }

        public static void AddTypeDamage(HitData hit, string type, float v)
        {
            // Read, add and write back, so an unknown type reads 0 and the write is dropped.
            SetTypeDamage(hit, type, TypeDamage(hit, type) + v);
        }

        public static float LevelFactor(Character c)
        {
            // Level 1 gives 1, level 2 gives 1.5, level 3 gives 2; levels below 1 count as 1, and
            // a null character gives 1.
            return c == null ? 1f : 1f + 0.5f * (Mathf.Max(1, c.GetLevel()) - 1);
        }

        public static bool IsOutdoorDaylight(Vector3 pos)
        {
            // At or above a height of 3000 this returns false whatever the time of day.
            return pos.y < 3000f && EnvMan.IsDaylight();
        }

        /// <summary>
        /// Attaches the FEF_SRD_ drops that RegisterCreatures skipped, directly onto each
        /// registered creature's CharacterDrop, and must run after those items exist. Creatures
        /// that were never registered are skipped.
        /// </summary>
        public static void AddModItemDrops()
        {
            int added = 0;
            foreach (FefMonsterDef d in FefBestiaryData.All)
            {
                GameObject go = PrefabManager.Instance.GetPrefab(d.PrefabName);
                if (go == null) continue;
                foreach (string entry in d.Drops)
                {
                    string[] p = entry.Split(':');
                    if (p.Length < 4 || !p[0].StartsWith("FEF_SRD_")) continue;
                    GameObject item = PrefabManager.Instance.GetPrefab(p[0]);
                    // A missing item is recorded in Failed and the remaining drops still go ahead.
                    if (item == null) { Failed.Add(d.Id + " drop " + p[0] + " missing"); continue; }
                    var drop = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
                    // Drops already present for the same item are not added again, so a second run
                    // adds nothing twice.
                    if (drop.m_drops.Any(x => x.m_prefab == item)) continue;
                    drop.m_drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = item,
                        m_amountMin = int.Parse(p[1]),
                        m_amountMax = int.Parse(p[2]),
                        m_chance = float.Parse(p[3], CultureInfo.InvariantCulture) / 100f,
                        m_levelMultiplier = true
                    });
                    added++;
                }
            }
            if (added > 0) s_modDropsAdded = true;
            Jotunn.Logger.LogInfo($"Bestiary: added {added} creature-part drops.");
            // after the part drops are in, apply the Loot Table Rulebook tables
            foreach (FefMonsterDef d in FefBestiaryData.All)
                try { FefLootRules.Fix(d, PrefabManager.Instance.GetPrefab(d.PrefabName)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Loot rules: " + d.Id + ": " + e.Message); }
        }

        private static void Customize(GameObject prefab, FefMonsterDef d)
        {
            Character c = prefab.GetComponent<Character>();
            // A boss base would otherwise show its spawn, alert and death messages; the boss flags
            // are cleared further down.
            if (c != null && c.m_boss && prefab.GetComponent<BaseAI>() is BaseAI bossAi)
                bossAi.m_spawnMessage = bossAi.m_deathMessage = bossAi.m_alertedMessage = "";
            if (c != null)
            {
                c.m_name = "$" + d.Token;
                // Example: Health 200 with a multiplier of 0.01 is clamped to 0.05 and gives 10;
                // health never drops below 1.
                c.m_health = Mathf.Max(1f, d.Health * Mathf.Max(0.05f, HealthMultiplier.Value));
                // Speeds are multiplied onto the base creature's own values, not replaced.
                c.m_speed *= d.SpeedMult;
                c.m_walkSpeed *= d.SpeedMult;
                c.m_runSpeed *= d.SpeedMult;
                c.m_flySlowSpeed *= d.SpeedMult;
                c.m_flyFastSpeed *= d.SpeedMult;
                c.m_faction = d.Faction;
                c.m_boss = false;
                c.m_bossEvent = "";
                c.m_defeatSetGlobalKey = "";
                c.m_damageModifiers = ParseMods(c.m_damageModifiers, d.Mods);
                // A fire aura makes the creature tolerate fire.
                if (d.Has(MonAb.Aura) && d.Get(MonAb.Aura).S == "fire")
                    c.m_tolerateFire = true;
            }
            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                ai.m_aggravatable = false;
                ai.m_passiveAggresive = false;
            }
            Tameable tame = prefab.GetComponent<Tameable>();
            // Taming is removed from every creature except GryphonSteed, and breeding from all;
            // DestroyImmediate takes effect at once, before the prefab is registered.
            if (tame != null && d.Id != "GryphonSteed") UnityEngine.Object.DestroyImmediate(tame);
            Procreation pro = prefab.GetComponent<Procreation>();
            if (pro != null) UnityEngine.Object.DestroyImmediate(pro);

            // size off the base's own scale, which is kept on the FefMonster component
            float baseScale = prefab.transform.localScale.x;
            prefab.transform.localScale = Vector3.one * baseScale * d.Scale;
            // when a per-type model applies, the base's tint is skipped; the model brings its own
            if (!FefCreatureModels.Apply(prefab, d.Id)) Tint(prefab, d);
            // These run after the model or tint step, with the projectile swap next and the
            // FefMonster component added last, holding the def id and base scale.
            FefCreatureModels.QuietHaze(prefab, d.Id);
            FefCreatureParts.Apply(prefab, d.Id);
            if (d.Id == "GryphonSteed") FefFlyingSteed.Rig(prefab);
            MatchProjectiles(prefab, d);
            var fm = prefab.AddComponent<FefMonster>();
            fm.DefId = d.Id;
            fm.BaseScale = baseScale;
        }
    }
}
