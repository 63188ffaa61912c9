/*
 * Supplies the per-background features. FefBackgroundFeatures binds two admin-only settings,
 * defers Folk Hero plant registration until vanilla prefabs exist, and maps background ids to
 * their description line, hotbar actions, slot state and use. The Awake postfix adds a
 * FefBackgroundHud to every Player, but it only acts for the local player. Each frame it routes
 * hotbar presses to Use, ticks grid keys, regrow markers, Soldier durability and Read the Wind,
 * and refreshes the forecast text that OnGUI draws under the minimap. Per-character toggles live
 * in CD keys. Hud errors go through FefBgLog.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using BepInEx.Configuration;

namespace FairyRace
{
    // Background features: the line each background shows, the hotbar actions some of them bring,
    // and small helpers the patches use.
    public static class FefBackgroundFeatures
    {
        // Grid planting is toggled on the hotbar.
        public const string GridSnap = "B:GridSnap";
        public static ConfigEntry<float> GridStep;      // metres between plants when snapped
        public const string Perform = "B:Perform";      // Entertainer
        public const string ReadWind = "B:ReadWind";    // Sailor
        public const string GridKey = "fef_bg_grid";    // per-character: grid planting on/off
        public const string WindDayKey = "fef_bg_windday";

        public static ConfigEntry<bool> WeatherForecast;
        /// <summary>
        /// Must run before GridStep or WeatherForecast are read, since both stay null until bound.
        /// The plant prefabs are built from game prefabs, so that work waits for
        /// OnVanillaPrefabsAvailable.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            GridStep = cfg.Bind("2 Classes", "FolkHeroGridStep", 0.75f,
                FairyRacePlugin.AdminOnly("Folk Hero grid planting: grid size in metres for crops (berry bushes use twice this)."));
            WeatherForecast = cfg.Bind("2 Classes", "OutlanderWeatherForecast", true,
                FairyRacePlugin.AdminOnly("Outlander: show the next weather change under the minimap."));
            FefPlantGrid.Init(cfg);

            PrefabManager.OnVanillaPrefabsAvailable += FefFolkHeroPlants.Register;
        }

        // ------------------------------------------------------------------ hotbar entries

        // The line under a background's name on the character screen. null for an unknown background.
        public static string FeatureText(string id)
        {
            switch (id)
            {
                case "FolkHero":   return "Tiller of the Land: plant berry bushes, mushrooms, thistle and dandelions with the cultivator, and plant whole grids at once (hotbar toggle; arrow keys set the rows and columns, up to 12 x 12).";
                case "Soldier":    return "Field Discipline: your equipped weapons and armor wear out 25% slower.";
                case "Sage":       return "Researcher: crafting stations show their recipes before you've found the materials; vegvisirs also mark the second-nearest boss.";
                case "Outlander":  return "Wanderer: you reveal 50% more of the map as you explore, and a forecast under the minimap shows the next weather.";
                case "Criminal":   return "Second-Story Work: 1 in 3 chests in dungeons, camps and villages holds an extra 10-30 coins the first time you open it.";
                case "Acolyte":    return "Devotion: Forsaken powers recharge 20% faster, and wayshrine prayers last twice as long.";
                case "Charlatan":  return "False Trail: creatures give up chasing you twice as fast.";
                case "Entertainer":return "Perform (hotbar): dance for the crowd - nearby players' Rested lasts 20% longer. Every 5 minutes.";
                case "GuildArtisan": return "Master's Bench: crafting stations reach 50% farther for you, and crafting has a 10% chance to save one material.";
                case "Hermit":     return "Herbalist: fermenters you fill give one extra mead.";
                case "Noble":      return "Fine Living: a house you built counts +1 comfort for you.";
                case "Sailor":     return "Read the Wind (hotbar): once per day, the wind turns behind your ship for 2 minutes.";
                case "Urchin":     return "Scrapper: you lose 25% less skill progress when you die.";
                default: return null;
            }
        }
        public static bool Is(Player p, string id) { return p != null && FairyBackgrounds.Is(p, id); }
        public static bool Local(string id) { return Is(Player.m_localPlayer, id); }

        /// <summary>
        /// Yields one action for each matching background, so a null player or one without these
        /// backgrounds gets an empty sequence.
        /// </summary>
        public static IEnumerable<FefHotbar.HotAction> HotActions(Player p)
        {
            if (Is(p, "FolkHero"))
                yield return new FefHotbar.HotAction
                {
                    Id = GridSnap, Name = "Grid Planting", Group = "Background",
                    IconName = "icon_abil_generic_feat"
                };
            if (Is(p, "Entertainer"))
                yield return new FefHotbar.HotAction
                {
                    Id = Perform, Name = "Perform", Group = "Background",
                    IconName = "icon_abil_bardicinspiration"
                };
            if (Is(p, "Sailor"))
                yield return new FefHotbar.HotAction
                {
                    Id = ReadWind, Name = "Read the Wind", Group = "Background",
                    IconName = "icon_spell_gustofwind"
                };
        }

        /// <summary>
        /// An unset key reads as "1", so grid planting starts switched on.
        /// </summary>
        public static bool GridOn(Player p) { return CD.Get(p, GridKey, "1") == "1"; }
        /// <summary>
        /// Both the stored day and the current day must match. The raw-value null check keeps a
        /// never-set key from counting as used, whatever GetInt's fallback is.
        /// </summary>
        public static bool WindUsedToday(Player p)
        {
            return EnvMan.instance != null && CD.GetInt(p, WindDayKey) == EnvMan.instance.GetDay()
                && CD.Get(p, WindDayKey, null) != null;
        }
        /// <summary>
        /// Perform and unknown ids keep the defaults: empty text, neither dim nor lit. For Read the
        /// Wind, an active effect shows lit and undimmed even after today's use.
        /// </summary>
        public static void State(Player p, string id, out string state, out bool dim, out bool lit)
        {
            state = ""; dim = false; lit = false;
            if (id == GridSnap) { lit = GridOn(p); state = lit ? FefPlantGrid.SizeText(p) : "OFF"; }
            else if (id == ReadWind) { dim = WindUsedToday(p); state = dim ? "0/1" : "1/1"; if (FefReadTheWind.Active) { lit = true; dim = false; } }
        }
        public static void Use(Player p, string id)
        {
            if (p == null) return;
            // The flipped value is written first, so the GridOn calls for the message already see
            // the new state. A size text such as "3x3" is shown as "3 x 3".
            if (id == GridSnap) { CD.Set(p, GridKey, GridOn(p) ? "0" : "1"); p.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Grid planting " + (GridOn(p) ? "on (" + FefPlantGrid.SizeText(p).Replace("x", " x ") + ", arrow keys to resize)" : "off"))); }
            else if (id == Perform) FefPerform.Start(p);
            else if (id == ReadWind) FefReadTheWind.Start(p);
        }

        // ------------------------------------------------------------------ small helpers the patches use

        // Acolyte stretches wayshrine prayers to 20 minutes.
        public static float ShrineSeconds(Player p) { return Is(p, "Acolyte") ? 1200f : 600f; }
    }

    // ------------------------------------------------------------------ per-frame ticks for attached players

    // A background player's hotbar and spacing keys plus the short abilities that need ticking.
    public class FefBackgroundHud : MonoBehaviour
    {
        Player _player;
        /// <summary>
        /// The last durability seen for each worn item, used as the baseline to measure the next
        /// drop.
        /// </summary>
        Dictionary<ItemDrop.ItemData, float> _dur = new Dictionary<ItemDrop.ItemData, float>();
        static readonly string[] s_hotbarIds = new string[]
        {
            FefBackgroundFeatures.GridSnap, FefBackgroundFeatures.Perform, FefBackgroundFeatures.ReadWind
        };

        /// <summary>
        /// With useGUILayout off, Unity skips the layout pass for OnGUI; the plain GUI.Label calls
        /// below don't need it.
        /// </summary>
        void Awake() { _player = GetComponent<Player>(); useGUILayout = false; }

        void Update()
        {
            // Every player carries this component, but only the local player's copy does any work.
            if (_player == null || _player != Player.m_localPlayer) return;
            try
            {
                // Hotbar presses are only polled while the hotbar is on.
                if (FefHotbar.On) foreach (string id in s_hotbarIds) if (FefHotbar.Pressed(id)) FefBackgroundFeatures.Use(_player, id);
                FefPlantGrid.PollKeys(_player);
                FefRegrowMarkers.Tick(_player);
                SoldierDurability();
                FefReadTheWind.Tick(_player);
                // The forecast line under the minimap while an Outlander holds it (OnGUI below draws it).
                if (Time.time >= _nextForecast)
                {
                    _nextForecast = Time.time + 2f;
                    // Recomputed at most every two seconds. A null result, for a non-Outlander or
                    // with the setting off, makes OnGUI draw nothing.
                    _forecast = FefBackgroundFeatures.Is(_player, "Outlander") && FefBackgroundFeatures.WeatherForecast.Value
                        ? FefForecast.Text() : null;
                }
            }
            catch (Exception e) { FefBgLog.Once("hud", e); }
        }

        // Soldier takes 25% less wear: hold back the slice of each drop in durability that's new.
        void SoldierDurability()
        {
            // Clearing the dictionary means a player who becomes a Soldier later starts from fresh
            // baselines, not old ones.
            if (!FefBackgroundFeatures.Is(_player, "Soldier")) { _dur.Clear(); return; }
            var equipped = _player.GetInventory().GetEquippedItems();
            foreach (ItemDrop.ItemData it in equipped)
            {
                if (it == null || !it.m_shared.m_useDurability) continue;
                float d = it.m_durability;
                // The first sighting only records a baseline, and rises such as repairs just
                // update it. Drops of half the maximum or more are left alone. Example: with max
                // 200, a drop from 150 to 140 restores 2.5, giving 142.5, which becomes the next
                // baseline.
                if (_dur.TryGetValue(it, out float before) && d < before && before - d < it.GetMaxDurability() * 0.5f)
                {
                    d += (before - d) * 0.25f;          // a quarter of the wear is restored
                    it.m_durability = d;
                }
                _dur[it] = d;
            }
            // Forget items that are no longer worn, so the dictionary doesn't grow forever.
            if (_dur.Count > equipped.Count + 4)
                foreach (ItemDrop.ItemData gone in System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(_dur.Keys, k => !equipped.Contains(k))))
                    _dur.Remove(gone);
        }

        float _nextForecast;
        string _forecast;

        GUIStyle _style;
        static readonly Vector3[] s_corners = new Vector3[4];
        void OnGUI()
        {
            // Runs only on Repaint, so the shadow and the text are drawn once per frame.
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(_forecast) || _player != Player.m_localPlayer) return;
            // Hidden while the HUD is hidden, the large map is open or a menu is showing.
            if (Hud.instance == null || Hud.IsUserHidden() || Minimap.IsOpen() || Menu.IsVisible()) return;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_smallRoot == null || !mm.m_smallRoot.activeInHierarchy) return;
            if (_style == null)
            {
                // Built lazily because GUI.skin is only reachable inside OnGUI. The font scales
                // with screen height, with a floor of 13: 1080 px gives 15, and 720 px would give
                // 10, which is raised to 13.
                _style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.RoundToInt(Mathf.Max(13f, 15f * Screen.height / 1080f)), alignment = TextAnchor.UpperRight };
                _style.normal.textColor = new Color(0.92f, 0.86f, 0.70f);
            }
            // Place the line just under the small map's drawn corners.
            ((RectTransform)mm.m_smallRoot.transform).GetWorldCorners(s_corners);
            float right = s_corners[2].x;                   // top-right, screen x
            // The corner's y counts from the bottom of the screen, while GUI y counts from the
            // top. The label is a 320-wide box, right-aligned with the map and placed 26 px below
            // its bottom.
            float top = Screen.height - s_corners[0].y;      // bottom-left, GUI y
            Rect r = new Rect(right - 320f, top + 26f, 320f, 26f);
            Rect shadow = new Rect(r.x + 1f, r.y + 1f, r.width, r.height);
            Color was = _style.normal.textColor;
            // The shadow is drawn first, one pixel down and right in translucent black. The colour
            // is then restored because the style is shared with the main label.
            _style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            GUI.Label(shadow, FefLoc.L(_forecast), _style);
            _style.normal.textColor = was;
            GUI.Label(r, FefLoc.L(_forecast), _style);
        }
    }

    // Once per error text, so a broken background feature warns but doesn't spam the log every frame.
    internal static class FefBgLog
    {
        static readonly HashSet<string> s_seen = new HashSet<string>();
        /// <summary>
        /// HashSet.Add returns false for a tag already seen, so only the first exception per tag is
        /// logged. The hud always passes "hud", so after one warning, later hud errors are silent.
        /// </summary>
        public static void Once(string what, Exception e) { if (s_seen.Add(what)) Jotunn.Logger.LogWarning("Background feature (" + what + "): " + e); }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class FefBackgroundHud_Awake_Patch
    {
        static void Postfix(Player __instance)
        {
            // The check keeps a second hud from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<FefBackgroundHud>() == null) __instance.gameObject.AddComponent<FefBackgroundHud>();
        }
    }
}
