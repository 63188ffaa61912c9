/*
 * Decides which Wild Shape forms a player may take, and adds their display names, icons, extra
 * damage and model setup. A fixed table of forms, looked up by key through a lazily built
 * dictionary, holds for each form the level needed by circle, its prefab, its icon and any
 * house-rule flag. LockReason checks the house-rule config, then the player's level for their
 * circle, then an optional CR cap from FefClassFeatures.WildShapeCrLimits. After a shifted model
 * is prepared, AfterPrepare copies the prefab's scale and dresses the model with the prefab's
 * parts.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace
{
    // Wild Shape forms, D&D 5e 2014. The exact CRs are in FefCreatures.ForPrefab; here
    // is who may take each one, in which Druid Circle, and at what Druid level.
    public static class FefWildShapeForms
    {
        /// <summary>
        /// BaseLevel applies to players outside the "Moon" subclass and MoonLevel to players in it;
        /// a value of 0 or less means that circle can't take the form. HouseRule forms also need
        /// OwlbearHouseRule switched on.
        /// </summary>
        public class Form { public string Key; public string Prefab; public string Name; public string Icon; public int BaseLevel; public int MoonLevel; public bool HouseRule; }
        public static readonly Form[] Forms = new Form[] {
            // Beasts
            new Form { Key="giantrat",     Prefab="FEF_GiantRat",             Name="Giant Rat",     Icon="icon_mon_giantrat",            BaseLevel=2, MoonLevel=2 },
            new Form { Key="giantfrog",    Prefab="FEF_GiantFrog",            Name="Giant Frog",    Icon="icon_mon_giantfrog",           BaseLevel=4, MoonLevel=4 },
            new Form { Key="giantsnake",   Prefab="FEF_GiantPoisonousSnake",  Name="Giant Snake",   Icon="icon_mon_giantpoisonoussnake", BaseLevel=4, MoonLevel=4 },
            new Form { Key="giantspider",  Prefab="FEF_GiantSpider",          Name="Giant Spider",  Icon="icon_mon_giantspider",         BaseLevel=8, MoonLevel=2 },
            new Form { Key="stirge",       Prefab="FEF_Stirge",               Name="Stirge",        Icon="icon_mon_stirge",              BaseLevel=8, MoonLevel=8 },
            // Elementals: Circle of the Beast only.
            new Form { Key="airelemental",    Prefab="FEF_AirElemental",    Name="Air Elemental",    Icon="icon_mon_airelemental",    BaseLevel=0, MoonLevel=10 },
            // House rule: Owlbear as a Wild Shape form for Circle of the Beast at 9.
            new Form { Key="owlbear",      Prefab="FEF_Owlbear",              Name="Owlbear",       Icon="icon_mon_owlbear",             BaseLevel=0, MoonLevel=9, HouseRule=true }
        };
        public static ConfigEntry<bool> OwlbearHouseRule;
        public static void Init(ConfigFile cfg)
        {
            // The config is bound under the AdminOnly wrapper; until Init runs, OwlbearHouseRule
            // stays null and LockReason treats the house rule as off.
            OwlbearHouseRule = cfg.Bind("2 House Rules", "OwlbearWildShape", false,
                FairyRacePlugin.AdminOnly("House rule: let Circle of the Beast druids (level 9+) Wild Shape into an Owlbear. The 2014 rules only allow beasts, and the Owlbear is a monstrosity, so this is off by default."));
        }
        static Dictionary<string, Form> s_byKey;
        /// <summary>
        /// Fallback names for keys that aren't forms in the table, used only by DisplayName.
        /// </summary>
        static Dictionary<string, string> Names = new Dictionary<string, string> { { "volture", "Vulture" }, { "asksvin", "Asksvin" } };
        public static Form Get(string key)
        {
            // The lookup is built on first use from Forms; if two forms shared a key, the later
            // one would win.
            if (s_byKey == null) { s_byKey = new Dictionary<string, Form>(); foreach (Form f in Forms) s_byKey[f.Key] = f; }
            // A null or unknown key gives null, and callers read that as "not a bestiary form".
            Form form; return key != null && s_byKey.TryGetValue(key, out form) ? form : null;
        }
        public static bool IsBestiaryForm(string key) { return Get(key) != null; }
        public static string DisplayName(string key)
        {
            Form form = Get(key); if (form != null) return form.Name;
            string n; if (key != null && Names.TryGetValue(key, out n)) return n;
            // With no form and no Names entry, the key is capitalised, e.g. "boar" -> "Boar"; a
            // null or empty key gives "".
            return string.IsNullOrEmpty(key) ? "" : char.ToUpperInvariant(key[0]) + key.Substring(1);
        }
        public static bool Moon(Player p) { return Subclass.Is(p, "Moon"); }
        // A reason the form is locked, or null if the player may take it.
        public static string LockReason(Player p, string key)
        {
            // Moose isn't in Forms, so this is its only gate: with CR limits on, a non-Moon player
            // is locked out and a Moon player needs level 6. Otherwise Get returns null on the
            // next line and the moose counts as unlocked.
            if (key == "moose" && p != null && FefClassFeatures.WildShapeCrLimits != null && FefClassFeatures.WildShapeCrLimits.Value)
            {
                int mLvl = PlayerLevel.Level(p);
                if (!Moon(p)) return "CR 2 (Circle of the Beast)";
                if (mLvl < 6) return "Level 6";
            }
            Form f = Get(key); if (f == null || p == null) return null;
            // The house-rule check comes before the level check, so a house-rule form shows "House
            // rule off" even to a high-level druid.
            if (f.HouseRule && (OwlbearHouseRule == null || !OwlbearHouseRule.Value)) return "House rule off";
            int lvl = PlayerLevel.Level(p);
            bool moon = Moon(p);
            int need = moon ? f.MoonLevel : f.BaseLevel;
            // E.g. the Air Elemental for a non-Moon player: need is 0 and MoonLevel is 10, giving
            // "Circle of the Beast L10".
            if (need <= 0) return f.MoonLevel > 0 ? ("Circle of the Beast L" + f.MoonLevel) : "Not allowed";
            if (lvl < need) return "Level " + need;
            // Optional: the CR cap by druid level and circle.
            if (key != "airelemental" && FefClassFeatures.WildShapeCrLimits != null && FefClassFeatures.WildShapeCrLimits.Value)
            {
                FefProfile fp = FefCreatures.ForPrefab(f.Prefab);
                // Moon cap: floor(level/3) from level 6 (level 9 -> 3, level 7 -> 2), else 1.
                // Other players: 1 from level 8, 1/2 from level 4, else 1/4.
                float max = moon ? (lvl >= 6 ? Mathf.Floor(lvl / 3f) : 1f) : (lvl >= 8 ? 1f : lvl >= 4 ? 0.5f : 0.25f);
                // The 0.001 margin keeps a CR that equals the cap from failing on float rounding.
                // A prefab without a profile is never capped.
                if (fp != null && fp.Cr > max + 0.001f) return "CR " + CrText(fp.Cr) + " (max " + CrText(max) + ")";
            }
            return null;
        }
        /// <summary>
        /// Below 1, the CR is shown as the largest fraction it reaches: 0.5 -&gt; "1/2", 0.3 -&gt;
        /// "1/4", anything smaller -&gt; "1/8". From 1 up it is rounded to a whole number.
        /// </summary>
        static string CrText(float cr) { return cr >= 1f ? Mathf.RoundToInt(cr).ToString() : (cr >= 0.5f ? "1/2" : (cr >= 0.25f ? "1/4" : "1/8")); }
        public static Sprite Icon(string key)
        {
            Form f = Get(key);
            // Gives null for unknown keys or icons that aren't embedded.
            return f != null && FairyEmbeddedIcons.Has(f.Icon) ? FairyEmbeddedIcons.GetSprite(f.Icon) : null;
        }
        // Wild Shape extras by form: poison, lightning, Stirge's blood drain.
        public struct Extra { public float Poison, Lightning, LifeSteal; }
        /// <summary>
        /// Keyed by form key; forms without an entry have no extras, and unset fields stay 0.
        /// </summary>
        public static readonly Dictionary<string, Extra> ExtraDamage = new Dictionary<string, Extra>
        {
            { "giantrat",    new Extra { Poison = 4f } },
            { "giantsnake",  new Extra { Poison = 18f } },
            { "giantspider", new Extra { Poison = 25f } },
            { "stirge",  new Extra { LifeSteal = 0.5f } },
            { "airelemental", new Extra { Lightning = 12f } }
        };
        // Scale the shifted model like its prefab and dress the ragdoll with the
        // prefab's parts, if it has any.
        public static void AfterPrepare(GameObject model, string key)
        {
            Form f = Get(key); if (f == null || model == null) return;
            // Without a live ZNetScene the model keeps its own scale, but the parts step still
            // runs.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(f.Prefab) : null;
            if (prefab != null) model.transform.localScale = prefab.transform.localScale;
            try
            {
                int n = FefCreatureParts.DressRagdoll(model, f.Prefab);
                // Logs only when dressing reported something other than the prefab having no
                // parts.
                if (FefCreatureParts.LastDress.Length > 0 && FefCreatureParts.LastDress != "the prefab has no parts")
                    Jotunn.Logger.LogInfo("Wild shape " + key + ": parts " + FefCreatureParts.LastDress);
                // The Air Elemental's parts are its look - hide the body rather
                // than paint over it.
                if (key == "airelemental") { if (n > 0 || FefCreatureParts.On(model).Count > 0) FefCreatureParts.HideBody(model, null); }
            }
            catch (System.Exception e) { Jotunn.Logger.LogWarning("wild shape parts: " + e.Message); }
            // This sits outside the try, so a failure while dressing parts doesn't stop the
            // Owlbear follow from being attached.
            if (key == "owlbear") FefOwlbear.AttachFollow(model);
        }
    }
}
