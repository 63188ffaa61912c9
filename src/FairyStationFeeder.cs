/*
 * Lets the player pick what to load into smelters, kilns, cooking stations and fermenters, drawing
 * on both the inventory and the Bag of Holding. Harmony prefixes on each station's vanilla add or
 * interact method ask ShouldOpenPicker whether to step in. If it says yes, they open the shared
 * FairyStationPicker window. Its buttons call Feed, which repeats FeedOne, which calls the same
 * vanilla methods again with a concrete item; that item and the open picker make the prefixes let
 * those calls through. Fireplaces and fuel switches are never intercepted: their prefixes only
 * move one fuel copy out of the bag so the vanilla check finds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    public static class FairyStationFeeder
    {
        /// <summary>
        /// Name is the shared item name token used for counting and inventory lookup. IsFuel sends
        /// FeedOne down the fuel path instead of the ingredient path.
        /// </summary>
        public class Option { public string Name; public ItemDrop Prefab; public bool IsFuel; }

        /// <summary>
        /// Null until Init binds it; ShouldOpenPicker treats null as off. The fuel top-up prefixes
        /// never read this setting, so bag fuel keeps working with the picker off.
        /// </summary>
        public static ConfigEntry<bool> PickerEnabled;

        public static void Init(ConfigFile cfg)
        {
            PickerEnabled = cfg.Bind("1 Interface", "StationPicker", true,
                "Show a picker when adding items to smelters, kilns, cooking stations and fermenters, listing " +
                "everything they accept from your inventory and Bag of Holding. Off = vanilla quick add (fuel still " +
                "comes from the bag when your inventory runs out).");
        }

        public static int CountInventory(string name)
        {
            // Returns 0 when there is no local player, so callers get 0 instead of an exception.
            var p = Player.m_localPlayer;
            return p == null ? 0 : FairyBagOfHolding.RawCount(p.GetInventory(), name);
        }
        public static int CountBag(string name)
        {
            var bag = FairyBagOfHolding.Bag;
            return bag == null ? 0 : FairyBagOfHolding.RawCount(bag, name);
        }
        // Make sure a copy is in the player's inventory (pulling from the bag if needed), return it.
        public static ItemDrop.ItemData EnsureInInventory(string name)
        {
            var p = Player.m_localPlayer; if (p == null) return null;
            var inv = p.GetInventory();
            // An existing inventory stack is always preferred, so the bag is only touched once the
            // inventory copy runs out.
            var it = inv.GetItem(name);
            if (it != null) return it;
            if (CountBag(name) <= 0) return null;
            // Only one copy is pulled per call, so each FeedOne moves at most one item out of the
            // bag. If the item still isn't found afterwards, null comes back and FeedOne reports a
            // full inventory.
            FairyBagOfHolding.PullToInventory(name, 1);
            return inv.GetItem(name);
        }

        public static List<Option> OptionsFor(Component station)
        {
            var list = new List<Option>();
            // Deduplicates by name and the first kind added wins. Conversion inputs are added
            // before fuel, so an item that is both an input and the fuel stays a non-fuel option.
            void Add(ItemDrop d, bool fuel)
            {
                if (d == null) return;
                string n = d.m_itemData.m_shared.m_name;
                if (list.Any(o => o.Name == n)) return;
                list.Add(new Option { Name = n, Prefab = d, IsFuel = fuel });
            }
            switch (station)
            {
                case Smelter s:
                    foreach (var c in s.m_conversion) Add(c.m_from, false);
                    // A smelter with m_maxFuel of 0 offers no fuel option, and a cooking station
                    // only offers one when m_useFuel is set.
                    if (s.m_maxFuel > 0) Add(s.m_fuelItem, true);
                    break;
                case CookingStation cs:
                    foreach (var c in cs.m_conversion) Add(c.m_from, false);
                    if (cs.m_useFuel) Add(cs.m_fuelItem, true);
                    break;
                case Fermenter f:
                    // Fermenters only get conversion inputs; they have no fuel option.
                    foreach (var c in f.m_conversion) Add(c.m_from, false);
                    break;
            }
            return list;
        }

        public static List<Option> Available(Component station) =>
            OptionsFor(station).Where(o => CountInventory(o.Name) + CountBag(o.Name) > 0).ToList();

        public static bool ShouldOpenPicker(Component station)
        {
            if (PickerEnabled == null || !PickerEnabled.Value) return false;
            // Nothing to choose between (one input possibility and it's already in hand) - vanilla quick add then.
            var ing = Available(station).Where(o => !o.IsFuel).ToList();
            // Fuel options are left out of this count. If only fuel is available, the picker stays
            // closed and the vanilla path runs.
            if (ing.Count == 0) return false;
            if (ing.Count >= 2) return true;
            // A single ingredient opens the picker only when it sits solely in the bag. For
            // example, ore in the bag but none in the inventory opens it, ore already in the
            // inventory goes vanilla, and two different held ingredients always open it.
            return CountInventory(ing[0].Name) == 0;
        }

        // Adds one of the chosen item exactly like the vanilla interaction would. False when it can't.
        public static bool FeedOne(Component station, Option opt)
        {
            var p = Player.m_localPlayer;
            if (p == null || station == null) return false;
            var it = EnsureInInventory(opt.Name);
            // If the bag still has copies, the pull just failed, so "$inventory_full" is shown;
            // otherwise the player has none anywhere.
            if (it == null) { p.Message(MessageHud.MessageType.Center, FefLoc.L(CountBag(opt.Name) > 0 ? "$inventory_full" : "$msg_donthaveany " + opt.Name)); return false; }
            try
            {
                switch (station)
                {
                    // Passing a non-null item makes the ore and fuel prefixes skip both the picker
                    // and the bag top-up, so this call reaches vanilla unchanged.
                    case Smelter s: return opt.IsFuel ? s.OnAddFuel(s.m_addWoodSwitch, p, it) : s.OnAddOre(s.m_addOreSwitch, p, it);
                    // CookingStation.OnUseItem has no prefix here, so ingredients go straight to
                    // vanilla.
                    case CookingStation cs: return opt.IsFuel ? cs.OnAddFuelSwitch(cs.m_addFuelSwitch, p, it) : cs.OnUseItem(p, it);
                    case Fermenter f: return f.UseItem(p, it);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FairyStationFeeder: adding " + opt.Name + " failed: " + e.Message); }
            return false;
        }

        public static int Feed(Component station, Option opt, int count)
        {
            var nv = station != null ? station.GetComponent<ZNetView>() : null;
            // Only multi-item requests are cut down. A single add on someone else's station goes
            // through with no message.
            if (nv != null && nv.IsValid() && !nv.IsOwner() && count > 1)
            {
                // Another player owns this station - add one at a time.
                count = 1;
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, FefLoc.L("Another player is tending this - adding one at a time."));
            }
            int done = 0;
            // The first failed add ends the loop, and the return value is the number actually
            // added. For example, Fill asks for 50, but with 7 copies owned EnsureInInventory
            // returns null on the eighth try, so at most 7 are added.
            for (int i = 0; i < count; i++)
            {
                if (!FeedOne(station, opt)) break;
                done++;
            }
            return done;
        }

        // Fireplaces/torches/etc. accept arbitrarily many fuel types, so the picker would be pointless there -
        // vanilla just uses what matches. Their own fuel check doesn't see Bag of Holding copies, though, so
        // an empty inventory stack means "fail" - pull one over first and the rest of the vanilla logic runs
        // unchanged. Call from a prefix, only on the interact-refill path (not switch presses).
        public static void TopUpFuelFromBag(Humanoid user, ItemDrop fuel)
        {
            // Only the local player's own interactions are topped up; other users leave vanilla
            // untouched.
            if (fuel == null || user != Player.m_localPlayer) return;
            string n = fuel.m_itemData.m_shared.m_name;
            // Pulls only when the inventory holds none and the bag holds some. Any existing stack
            // means vanilla already succeeds without help.
            if (CountInventory(n) > 0 || CountBag(n) <= 0) return;
            FairyBagOfHolding.PullToInventory(n, 1);
        }
    }

    // The picker window itself. One shared instance, driven from the station patches below.
    public class FairyStationPicker : MonoBehaviour
    {
        /// <summary>
        /// Created on the first Open and kept across scene loads; every static member works on this
        /// one instance.
        /// </summary>
        static FairyStationPicker s_instance;

        public static bool IsOpen => s_instance != null && s_instance._open;

        public static void Open(Component station, string title)
        {
            if (s_instance == null)
            {
                var go = new GameObject("FairyStationPicker");
                DontDestroyOnLoad(go);
                s_instance = go.AddComponent<FairyStationPicker>();
            }
            // Input is blocked only on the closed-to-open transition, so the single
            // BlockInput(false) in Close stays paired with it.
            if (!s_instance._open) GUIManager.BlockInput(true);
            s_instance._open = true;
            s_instance._station = station;
            // Localized here, then passed through FefLoc.L again each time the window is drawn.
            s_instance._title = Localization.instance.Localize(title ?? "");
            s_instance._scroll = Vector2.zero;
        }

        public static void Close()
        {
            // Does nothing when already closed, so BlockInput(false) is never sent without a
            // matching block.
            if (s_instance == null || !s_instance._open) return;
            s_instance._open = false;
            s_instance._station = null;
            GUIManager.BlockInput(false);
        }

        Component _station;
        bool _open;
        string _title;
        Vector2 _scroll;

        void Update()
        {
            // _station == null uses Unity's overloaded equality, so a destroyed station also
            // closes the window. The distance limit is 6 world units.
            if (!_open) return;
            var p = Player.m_localPlayer;
            // Close when the player dies, the station goes away, or the player walks off.
            if (p == null || p.IsDead() || _station == null || !_station.gameObject.activeInHierarchy
                || Vector3.Distance(p.transform.position, _station.transform.position) > 6f
                || FefEscGuard.Pressed() || FefKeys.Down(KeyCode.Tab)) Close();
        }

        /// <summary>
        /// Shared by all draws and built once on the first OnGUI pass.
        /// </summary>
        static GUIStyle s_window, s_row, s_btn, s_small;

        void OnGUI()
        {
            FefImguiSkin.Use();
            if (!_open || _station == null) return;
            // GUI.skin can only be used inside OnGUI, which is why the styles are created here and
            // not at startup.
            if (s_window == null)
            {
                s_window = new GUIStyle(GUI.skin.window) { fontSize = 20 };
                s_row = new GUIStyle(GUI.skin.label) { fontSize = 17, alignment = TextAnchor.MiddleLeft };
                s_btn = new GUIStyle(GUI.skin.button) { fontSize = 15 };
                s_small = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleLeft };
                s_small.normal.textColor = new Color(0.8f, 0.8f, 0.8f);
            }
            const float w = 560f, h = 440f;
            Matrix4x4 o = FefAccessibility.PushGui(out float sw, out float sh);
            // Centres a 560x440 window in the scaled screen. For example, sw=1920 and sh=1080 give
            // x=680 and y=320.
            Rect r = new Rect((sw - w) / 2f, (sh - h) / 2f, w, h);
            FairyGuiScale.Backdrop(r);
            // The fixed window id lets IMGUI treat each frame's window as the same one.
            GUILayout.Window(0x5EED01, r, Draw, FefLoc.L(_title), s_window);
            // Restores the matrix that PushGui returned, so later IMGUI drawing isn't scaled by
            // it.
            GUI.matrix = o;
        }

        void Draw(int id)
        {
            // Rebuilt on every GUI pass, so counts and rows update right after a button feeds the
            // station.
            var opts = FairyStationFeeder.Available(_station);
            GUILayout.Label(FefLoc.L("Choose what to add. Items come from your inventory first, then your Bag of Holding."), s_small);
            GUILayout.Space(6);
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(320));
            if (opts.Count == 0) GUILayout.Label(FefLoc.L("You don't have anything this accepts."), s_row);
            foreach (var opt in opts)
            {
                GUILayout.BeginHorizontal(GUILayout.Height(44));
                GUILayout.Label(GUIContent.none, GUILayout.Width(40), GUILayout.Height(40));
                Rect iconRect = GUILayoutUtility.GetLastRect();
                DrawIcon(iconRect, opt.Prefab != null ? opt.Prefab.m_itemData.GetIcon() : null);
                int haveInv = FairyStationFeeder.CountInventory(opt.Name);
                int haveBag = FairyStationFeeder.CountBag(opt.Name);
                string label = Localization.instance.Localize(opt.Name) + (opt.IsFuel ? " (fuel)" : "");
                GUILayout.BeginVertical();
                GUILayout.Label(FefLoc.L(label), s_row);
                GUILayout.Label(FefLoc.L("Inventory " + haveInv + "   Bag " + haveBag), s_small);
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button(FefLoc.L("Add 1"), s_btn, GUILayout.Width(70), GUILayout.Height(34))) FairyStationFeeder.Feed(_station, opt, 1);
                if (GUILayout.Button(FefLoc.L("Add 5"), s_btn, GUILayout.Width(70), GUILayout.Height(34))) FairyStationFeeder.Feed(_station, opt, 5);
                // Fill just asks Feed for 50; Feed stops earlier as soon as an add fails.
                if (GUILayout.Button(FefLoc.L("Fill"), s_btn, GUILayout.Width(60), GUILayout.Height(34))) FairyStationFeeder.Feed(_station, opt, 50);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            GUILayout.Space(6);
            if (GUILayout.Button(FefLoc.L("Close"), s_btn, GUILayout.Height(34))) Close();
        }

        // Item icons are atlas-packed (every item's icon is a sub-region of one big texture), so draw only
        // the icon's own textureRect with DrawTextureWithTexCoords.
        static void DrawIcon(Rect r, Sprite icon)
        {
            if (icon == null || icon.texture == null) return;
            var tex = icon.texture;
            // Converts the sprite's pixel rect to 0..1 texture coordinates. For example, x=64 in a
            // 1024-wide atlas gives u=0.0625.
            Rect uv = new Rect(icon.textureRect.x / tex.width, icon.textureRect.y / tex.height,
                icon.textureRect.width / tex.width, icon.textureRect.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv);
        }
    }

    // ---- smelters / kilns (ore + fuel) ----
    // OnAddOre without an item is the player's own interaction; with one it's the picker's path. Same for fuel.
    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    public static class StationFeeder_SmelterOre_Patch
    {
        static bool Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Letting non-local users and calls that arrive while the picker is open go through
            // avoids reopening the window from FeedOne's own calls.
            if (item != null || user != Player.m_localPlayer || FairyStationPicker.IsOpen) return true;
            if (!FairyStationFeeder.ShouldOpenPicker(__instance)) return true;
            FairyStationPicker.Open(__instance, __instance.m_name);
            // Returning false skips vanilla, and __result false tells the caller nothing was added
            // yet.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    public static class StationFeeder_SmelterFuel_Patch
    {
        static void Prefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item)
        { if (item == null) FairyStationFeeder.TopUpFuelFromBag(user, __instance.m_fuelItem); }
    }

    // ---- cooking stations: pot, griddle ----
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
    public static class StationFeeder_CookingFuel_Patch
    {
        static void Prefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item)
        { if (item == null) FairyStationFeeder.TopUpFuelFromBag(user, __instance.m_fuelItem); }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
    public static class StationFeeder_Cooking_Patch
    {
        static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer || FairyStationPicker.IsOpen) return true;
            // A finished item waiting to be taken off goes the vanilla way.
            if (__instance.HaveDoneItem()) return true;
            if (!FairyStationFeeder.ShouldOpenPicker(__instance)) return true;
            FairyStationPicker.Open(__instance, __instance.m_name);
            __result = false;
            return false;
        }
    }

    // ---- fermenters (barrels, mead, vinegar) ----
    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.Interact))]
    public static class StationFeeder_Fermenter_Patch
    {
        static bool Prefix(Fermenter __instance, Humanoid user, bool hold, ref bool __result)
        {
            if (hold || user != Player.m_localPlayer || FairyStationPicker.IsOpen) return true;
            // Only an empty, roofed, unexposed fermenter opens the picker. Other states, and spots
            // vanilla would reject, keep vanilla handling and its messages.
            if (__instance.GetStatus() != Fermenter.Status.Empty || !__instance.m_hasRoof || __instance.m_exposed) return true;
            if (!FairyStationFeeder.ShouldOpenPicker(__instance)) return true;
            FairyStationPicker.Open(__instance, __instance.m_name);
            // Unlike the other stations, this reports the interaction as handled.
            __result = true;
            return false;
        }
    }

    // ---- fireplaces, campfires, torches, brazier, hearth ----
    [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
    public static class StationFeeder_Fireplace_Patch
    {
        static void Prefix(Fireplace __instance, Humanoid user, bool hold, bool alt)
        {
            // Unrefillable, infinite-fuel and not-yet-networked fireplaces need no top-up.
            if (!__instance.m_canRefill || __instance.m_infiniteFuel || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            // Reads the networked fuel level to tell a turn-off click from a refill.
            float fuel = __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (__instance.m_canTurnOff && !hold && !alt && fuel > 0f) return; // plain click turns it off, not a refill
            FairyStationFeeder.TopUpFuelFromBag(user, __instance.m_fuelItem);
        }
    }
}
