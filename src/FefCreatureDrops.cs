using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Creature drops for the SRD monsters: each creature's own named parts, vanilla
    /// trophies stripped from the drop table, and a 5% chance of the creature's own trophy.</summary>
    public static class FefCreatureDrops
    {
        public const float TrophyChance = 0.05f;
        public const string TrophyPrefix = "FEF_Trophy_";

        public static int TrophiesRegistered;

        // Creatures that get neither meat nor a trophy.
        public static readonly HashSet<string> Exempt = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "GryphonSteed" };

        // Per-creature named parts, "item:min:max:chancePct", keyed by creature id.
        public static readonly Dictionary<string, string[]> OwnParts = BuildOwnParts();

        // Dragons whose parts aren't defined yet.
        public static readonly HashSet<string> PendingParts = BuildPending();

        /// <summary>
        /// Filled only for creatures whose trophy registered successfully.
        /// </summary>
        public static readonly Dictionary<string, string> TrophyBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static readonly List<string> TrophyFailed = new List<string>();

        // Stand-in trophy per tier (1..8) when no base creature has one.
        private static readonly string[] TierTrophy =
        {
            "TrophyGreydwarf", "TrophyGreydwarf", "TrophyDraugr", "TrophyWolf",
            "TrophyDeathsquito", "TrophySeeker", "TrophyCharredMelee", "TrophyCharredMelee",
        };

        private static Dictionary<string, string[]> BuildOwnParts()
        {
            var d = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["AncientWhiteDragon"] = new[] { "FEF_SRD_WhiteDragonScale:4:8:100" },
                ["AdultRedDragon"]   = new[] { "FEF_SRD_RedDragonScale:3:6:100" },
                ["AncientRedDragon"] = new[] { "FEF_SRD_RedDragonScale:4:8:100" },
            };
            // Parts the item data assigns to creatures.
            foreach (var part in FefSrdItemsData.CreatureParts())
            {
                var c = part.Creature;
                // Parts from the item data are appended after any hand-written entry for that
                // creature, so both are kept.
                d[c] = (d.TryGetValue(c, out var prior) ? prior : new string[0]).Concat(new[] { part.Prefab + ":" + part.Drop }).ToArray();
            }
            return d;
        }

        private static HashSet<string> BuildPending()
        {
            var p = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This gives the Adult and Ancient forms of each colour: 16 ids in total.
            foreach (var color in new[] { "Black", "Blue", "Green", "Brass", "Bronze", "Copper", "Gold", "Silver" })
            { p.Add("Adult" + color + "Dragon"); p.Add("Ancient" + color + "Dragon"); }
            return p;
        }

        public static string TrophyOf(string id) => TrophyPrefix + id;

        public static bool IsOwnTrophy(string prefab)
            => prefab != null && prefab.StartsWith(TrophyPrefix, StringComparison.Ordinal);

        /// <summary>
        /// FEF_Trophy_ items do not start with "Trophy", so removing vanilla trophies never strips
        /// this mod's own trophy.
        /// </summary>
        public static bool IsVanillaTrophy(string prefab)
            => prefab != null && prefab.StartsWith("Trophy", StringComparison.Ordinal);

        /// <summary>Our part items (FEF_SRD_*), for detection and doc tables.</summary>
        public static bool IsPart(string prefab) => prefab != null
            && prefab.StartsWith("FEF_SRD_", StringComparison.Ordinal)
            && FefSrdItems.ByPrefab(prefab)?.Kind == SrdKind.Material;

        /// <summary>The distinct exotic parts a monster's drops name (FEF_SRD_* entries).</summary>
        public static IEnumerable<string> PartsOf(FefMonsterDef d) =>
            d.Drops.Select(s => s.Split(':')[0]).Where(n => n.StartsWith("FEF_SRD_", StringComparison.Ordinal)).Distinct();

        /// <summary>Adds each creature's named parts, deduped against what its drop list already
        /// names.</summary>
        public static void AddOwnParts(List<FefMonsterDef> L)
        {
            foreach (var d in L)
                if (OwnParts.TryGetValue(d.Id, out var extra))
                {
                    // Duplicates are matched by item name only. An entry already present keeps its
                    // own amounts and chance.
                    var have = new HashSet<string>(d.Drops.Select(s => s.Split(':')[0]));
                    var add = extra.Where(s => !have.Contains(s.Split(':')[0])).ToArray();
                    if (add.Length > 0) d.Drops = d.Drops.Concat(add).ToArray();
                }
        }

        /// <summary>For a creature prefab: vanilla trophies go, the creature's meat is added, and
        /// its own trophy comes in.</summary>
        public static void Apply(FefMonsterDef d, GameObject prefab)
        {
            var drop = prefab != null ? prefab.GetComponent<CharacterDrop>() : null;
            if (drop == null) return;
            // Vanilla trophies are removed before the Exempt check, so exempt creatures lose them
            // too but gain no meat or trophy.
            drop.m_drops.RemoveAll(x => x.m_prefab != null && IsVanillaTrophy(x.m_prefab.name));
            if (Exempt.Contains(d.Id)) return;
            FefCreatureFoods.AddMeat(d, drop);
            var prefabObj = PrefabManager.Instance.GetPrefab(TrophyOf(d.Id));
            // The prefab is missing if registration failed or has not run yet. The Any check stops
            // a repeat call from adding a second trophy drop.
            if (prefabObj == null || drop.m_drops.Any(x => x.m_prefab == prefabObj)) return;
            drop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = prefabObj, m_amountMin = 1, m_amountMax = 1,
                m_chance = TrophyChance, m_levelMultiplier = false,
            });
        }

        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += RegisterTrophies;
        }

        /// <summary>The first base creature's vanilla trophy; otherwise the tier's stand-in, or a
        /// boar's if that isn't there.</summary>
        private static string PickBase(FefMonsterDef d)
        {
            foreach (var b in d.Bases)
            {
                var p = PrefabManager.Instance.GetPrefab(b);
                var t = p != null ? p.GetComponent<CharacterDrop>() : null;
                var trophy = t?.m_drops.FirstOrDefault(x => x.m_prefab != null && IsVanillaTrophy(x.m_prefab.name))?.m_prefab;
                // Only a trophy that carries an ItemDrop is used as a base for the cloned item.
                if (trophy != null && trophy.GetComponent<ItemDrop>() != null) return trophy.name;
            }
            // The tier is clamped to 1..8, so tier 0 uses the first entry and tier 12 uses the
            // last.
            string fallback = TierTrophy[Mathf.Clamp(FefLootRules.TierOf(d), 1, 8) - 1];
            return PrefabManager.Instance.GetPrefab(fallback) != null ? fallback : "TrophyBoar";
        }

        /// <summary>Runs once vanilla prefabs are available: one trophy item per bestiary creature,
        /// with its English name and description.</summary>
        private static void RegisterTrophies()
        {
            // Unsubscribing here means the trophies are registered once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterTrophies;
            var locals = new Dictionary<string, string>();
            foreach (var d in FefBestiaryData.All)
            {
                if (Exempt.Contains(d.Id)) continue;
                // Strings are added even when the item below fails to register.
                string key = "fef_trophy_" + d.Id.ToLowerInvariant();
                locals[key] = d.Name + " Trophy";
                locals[key + "_desc"] = "The trophy of a slain creature: " + d.Name + ". Hang it on an item stand.";
                try
                {
                    string baseName = PickBase(d);
                    // Enabled = false gives the trophy no crafting recipe, so it comes only as a
                    // drop.
                    var cfg = new ItemConfig { Name = "$" + key, Description = "$" + key + "_desc", Enabled = false };
                    var custom = new CustomItem(TrophyOf(d.Id), baseName, cfg);
                    var shared = custom.ItemDrop.m_itemData.m_shared;
                    shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
                    shared.m_teleportable = true;
                    shared.m_questItem = false;
                    Tint(custom.ItemPrefab, d.Tint);
                    // The base model is fitted only when no creature-specific model was applied.
                    if (!FefTrophyModels.Apply(custom.ItemPrefab, custom.ItemDrop, d.Id))
                        FefTrophyModels.FitBase(custom.ItemPrefab, d.Id, baseName);
                    ItemManager.Instance.AddItem(custom);
                    TrophyBase[d.Id] = baseName;
                    TrophiesRegistered++;
                }
                catch (Exception e)
                {
                    TrophyFailed.Add(d.Id + " (" + e.GetType().Name + ": " + e.Message + ")");
                    Jotunn.Logger.LogWarning("Trophies: couldn't register " + d.Id + ": " + e.Message);
                }
            }
            // All trophy names and descriptions are added in a single call after the loop.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), locals);
            Jotunn.Logger.LogInfo("Trophies: registered " + TrophiesRegistered + " creature trophies" + (TrophyFailed.Count > 0 ? "; failed: " + string.Join(", ", TrophyFailed) : "") + ".");
        }

        /// <summary>Tints the trophy's own meshes by the creature's colour. Material copies keep
        /// each part's own details while the surface takes the creature's hue; particle, trail and
        /// line renderers are left alone.</summary>
        private static void Tint(GameObject prefab, Color tint)
        {
            // A near-white tint (every channel above 0.97) would change nothing, so no material
            // copies are made.
            if (prefab == null || (tint.r > 0.97f && tint.g > 0.97f && tint.b > 0.97f)) return;
            // Brighten dark colours so their strongest channel reaches 90%.
            float max = Mathf.Max(tint.r, Mathf.Max(tint.g, tint.b));
            // (0.3, 0.15, 0) is scaled by 3 to (0.9, 0.45, 0). A near-black tint (max at or below
            // 0.01) is left as it is.
            if (max < 0.9f && max > 0.01f)
                tint = new Color(Mathf.Min(1f, tint.r * 0.9f / max),
                                 Mathf.Min(1f, tint.g * 0.9f / max),
                                 Mathf.Min(1f, tint.b * 0.9f / max), tint.a);
            // The mask multiplies the part's own paint, so it is blended 60% of the way from white.
            var mask = Color.Lerp(Color.white, tint, 0.6f);
            // Each source material is copied once and the copy is shared across renderers. The
            // original shared materials are never altered.
            var map = new Dictionary<Material, Material>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                // Unity returns a copy of this array, so the edited array must be assigned back.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (!map.TryGetValue(m, out var copy))
                    { copy = new Material(m) { name = m.name + "_feftrophy" };
                      // A material without _Color is still swapped for its renamed copy, with its
                      // colour unchanged.
                      if (copy.HasProperty("_Color"))
                      { var c = copy.GetColor("_Color"); copy.SetColor("_Color", new Color(c.r * mask.r, c.g * mask.g, c.b * mask.b, c.a)); }
                      map[m] = copy; }
                    mats[i] = copy;
                }
                r.sharedMaterials = mats;
            }
        }
    }
}
