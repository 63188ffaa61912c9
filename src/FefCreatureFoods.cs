using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Monster meat. Creatures whose kind cannot talk drop raw meat bundles, which are
    /// cooked at a cooking station through item conversions. Recipes that use the cooked
    /// meat follow the Foods setting.
    /// </summary>
    public static class FefCreatureFoods
    {
        public const string Station = "piece_cookingstation";
        public const string IronStation = "piece_cookingstation_iron";

        // Number of cooking conversions registered by Init.
        public static int ConversionsAdded;

        /// <summary>
        /// A missing Foods setting counts as on, so meat stays in drops and its recipes stay
        /// enabled.
        /// </summary>
        public static bool On => FefCreatureRules.Foods == null || FefCreatureRules.Foods.Value;

        // The prefab names of the raw bundles.
        static readonly HashSet<string> s_raw = new HashSet<string>(FefSrdItemsData.Meats.Select(m => m.RawPrefab));

        // Kinds that talk; creatures of these kinds drop no meat. Matched against the
        // kind text, not creature names.
        public static readonly string[] Talkers =
        {
            "humanoid", "fey", "fiend", "dragon", "giant", "celestial", "devil", "demon", "elemental", "aberration"
        };

        public static bool IsMeat(string prefab)
        {
            return prefab != null && s_raw.Contains(prefab);
        }

        public static IEnumerable<CreatureMeat> MeatsOf(string creatureId)
        {
            // Creature ids match case-insensitively.
            return FefSrdItemsData.Meats.Where(m => m.Creature.Equals(creatureId, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool Eatable(FefMonsterDef d)
        {
            // Kinds are matched as substrings, so any kind text containing a talker word counts. A
            // null kind is treated as empty and is eatable.
            return d != null && !Talkers.Any(t => (d.Kind ?? "").IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // ----------------------------------------------------------------- cooking

        public static void Init()
        {
            if (FefCreatureRules.Foods != null)
            {
                // Re-applies the recipe state whenever the setting is toggled at runtime.
                FefCreatureRules.Foods.SettingChanged += delegate { LinkRecipes(); };
            }
            foreach (var m in FefSrdItemsData.Meats)
            {
                // Meats marked Iron cook only at the iron station; others get one conversion at
                // each station. With three meats, one of them Iron, Init registers 5 conversions.
                var stations = m.Iron ? new[] { IronStation } : new[] { Station, IronStation };
                foreach (var st in stations)
                {
                    ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
                    {
                        Station = st, FromItem = m.RawPrefab, ToItem = m.CookedPrefab, CookTime = m.CookTime
                    }));
                    ConversionsAdded++;
                }
            }
        }

        // ----------------------------------------------------------------- the monster side

        /// <summary>The kind's meat, into its CharacterDrop.</summary>
        public static void AddMeat(FefMonsterDef d, CharacterDrop cd)
        {
            if (cd == null || !Eatable(d))
            {
                return;
            }
            foreach (var m in MeatsOf(d.Id))
            {
                var prefab = PrefabManager.Instance.GetPrefab(m.RawPrefab);
                // Skipping a prefab already in the list keeps repeated AddMeat calls on the same
                // CharacterDrop from stacking duplicate drops.
                if (prefab == null || cd.m_drops.Any(x => x.m_prefab == prefab))
                {
                    continue; // missing prefab, or the bundle is already in the drop
                }
                cd.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = prefab, m_amountMin = m.Min, m_amountMax = m.Max,
                    m_chance = m.Chance, m_levelMultiplier = true
                });
            }
            LinkRecipes();
        }

        /// <summary>Enables or disables the food recipes that take a cooked meat, following
        /// the Foods setting.</summary>
        public static void LinkRecipes()
        {
            // Before ObjectDB exists there are no recipes to change.
            if (ObjectDB.instance == null)
            {
                return;
            }
            var cooked = new HashSet<string>(FefSrdItemsData.Meats.Select(m => m.CookedPrefab));
            foreach (var r in ObjectDB.instance.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null)
                {
                    continue;
                }
                // Only recipes that consume a cooked meat are touched, and of those only ones
                // whose result is Food.
                if (!r.m_resources.Any(q => q.m_resItem != null && cooked.Contains(q.m_resItem.name)))
                {
                    continue;
                }
                if (FefSrdItems.ByPrefab(r.m_item.name)?.Kind == SrdKind.Food)
                {
                    r.m_enabled = On;
                }
            }
        }

        // ----------------------------------------------------------------- petrified

        public static readonly int PieHash = "SE_FefSrd_CockatricePie".GetStableHashCode();

        /// <summary>True when the player has the SE_FefSrd_CockatricePie status effect.</summary>
        public static bool PetrifyAdvantage(Player p)
        {
            return p != null && p.GetSEMan() != null && p.GetSEMan().HaveStatusEffect(PieHash);
        }
    }

    /// <summary>With foods switched off, meat is removed from the drops.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class FefCreatureFoods_Drops_Patch
    {
        static void Postfix(List<KeyValuePair<GameObject, int>> __result)
        {
            if (FefCreatureFoods.On || __result == null)
            {
                return;
            }
            // Drops are filtered when they are generated rather than removed from m_drops, so
            // switching Foods back on restores meat without rebuilding any CharacterDrop.
            __result.RemoveAll(kv => kv.Key != null && FefCreatureFoods.IsMeat(kv.Key.name));
        }
    }
}
