using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v3.52 Gift 5 (roadmap #11) - vanilla item-slot hotkeys: keys 1-8 select the 8 item hotbar slots (ZInput button
    /// down on HotbarN, so the whole vanilla hotbar flow takes over). Keyboard only: a controller keeps the vanilla
    /// buttons. Each slot's key is configurable, or None for no key.
    /// </summary>
    public static class FefItemHotkeys
    {
        /// <summary>
        /// A static reader can call On or Down before Init; both treat a null entry as default-on.
        /// </summary>
        public static ConfigEntry<bool> Enabled;   // class init may run BEFORE Init binds this
        public const int Count = 8;
        public static readonly ConfigEntry<KeyboardShortcut>[] Keys = new ConfigEntry<KeyboardShortcut>[Count];

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1 Hotkeys", "ItemSlotKeys", true,
                "Use keys for the 8 vanilla item hotbar slots (ItemSlot1-8 below). false = no item hotbar keys at all, so 1-8 are free for " +
                "other things (for example the ability hotbar's slot keys). Controller item buttons are not affected.");
            for (int i = 0; i < Count; i++)
                Keys[i] = FefHotkeys.Bind(cfg, "ItemSlot" + (i + 1), new KeyboardShortcut((KeyCode)(KeyCode.Alpha1 + i)),
                    "Key for vanilla item hotbar slot " + (i + 1) + " (default " + (i + 1) + "). Set to None to give that slot no key. " +
                    "Also on the mod's Settings > Hotkeys page.");
        }

        public static bool On => Enabled == null || Enabled.Value;

        /// <summary>Fired this frame for 1-based slot n? A binding with modifiers fires on a full chord match; a plain
        /// binding yields while Shift/Ctrl/Alt is held and another binding's combo on the same key matches.</summary>
        public static bool Down(int slot)
        {
            if (!On || slot < 1 || slot > Count) return false;
            ConfigEntry<KeyboardShortcut> e = Keys[slot - 1];
            // Before binding, falls back to the plain digit key for that slot.
            if (e == null) return Input.GetKeyDown(KeyCode.Alpha1 + (slot - 1));   // not bound yet
            KeyboardShortcut bind = e.Value;
            if (bind.MainKey == KeyCode.None || !FefKeys.Down(bind.MainKey)) return false;
            // Every modifier of a chord must be held; a plain binding has none, so it passes this
            // check.
            if (bind.Modifiers.Any(m => !FefKeys.Held(m))) return false;
            // plain digit: yields when the same digit is bound WITH a modifier that is held (that key maps to the combo, not to this)
            if (!bind.Modifiers.Any() && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftAlt))
                && KeysUsingModifierCombo(bind.MainKey)) return false;
            return true;
        }

        /// <summary>True if some bind in Keys uses this key as its MAIN key with modifiers that are all held.</summary>
        private static bool KeysUsingModifierCombo(KeyCode main)
            => Keys.Any(e => e != null && e.Value.MainKey == main && e.Value.Modifiers.Any() && e.Value.Modifiers.All(FefKeys.Held));

        public static string Label(int slot)   // for the hotbar icon re-labels
        {
            // Off means empty labels, not vanilla ones, because keys are disabled as well.
            if (!On) return "";   // no key on the item hotbar: clear the icon labels
            ConfigEntry<KeyboardShortcut> e = Keys[slot - 1];
            if (e == null) return slot.ToString();
            KeyboardShortcut b = e.Value;
            if (b.MainKey == KeyCode.None) return "";   // unassigned: no label on the hotbar
            string d = FairyKeybinds.Describe(e).Replace(" + ", "+");
            // Clipped to 6 characters so chord labels fit the icon.
            return d.Length > 6 ? d.Substring(0, 6) : d;
        }

        internal static bool IsGamepad()
        {
            // Any exception from ZInput counts as keyboard.
            try { return ZInput.IsGamepadActive(); } catch { return false; }
        }
    }

    /// <summary>ZInput's HotbarN buttons answer to the configured item slot keys instead of the vanilla bindings.</summary>
    [HarmonyPatch]
    public static class FefItemHotkeys_Button_Patch
    {
        private static System.Reflection.MethodBase TargetMethod()
            => AccessTools.Method(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) });

        private static void Postfix(string name, ref bool __result)
        {
            if (name == null) return;
            int L = name.Length;
            // Cheap length check first: this postfix runs on every GetButtonDown query.
            if (L != 7 && L != 10) return;                       // "HotbarN" or "HotbarNAlt"
            if (name[0] != 'H' || !name.StartsWith("Hotbar", StringComparison.Ordinal)) return;
            bool alt = L == 10;
            if (alt && !(name[7] == 'A' && name[8] == 'l' && name[9] == 't')) return;
            char c = name[6];
            if (c < '1' || c > '8') return;                      // Hotbar1..8 only
            if (FefItemHotkeys.IsGamepad()) return;              // controller input: vanilla buttons stand alone
            // the Alt buttons never fire from keys; 1-8 take the hotbar slot
            __result = !alt && FefItemHotkeys.Down(c - '0');
        }
    }

    /// <summary>Stamps the configured slot key on the item hotbar's first 8 icons.</summary>
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    public static class FefItemHotkeys_Labels_Patch
    {
        private static int s_frame;

        private static void Postfix(HotkeyBar __instance)
        {
            // v3.54.45: every-15-frames cadence + compare-before-write
            if (UnityEngine.Time.frameCount - s_frame < 15) return;
            s_frame = UnityEngine.Time.frameCount;
            try
            {
                if (FefItemHotkeys.IsGamepad()) return;
                var els = __instance.m_elements;
                for (int i = 0; i < els.Count && i < FefItemHotkeys.Count; i++)
                {
                    var elem = els[i];
                    // Only elements with a "binding" child carrying TMP text are relabelled;
                    // others are skipped.
                    var tr = elem.m_go != null ? elem.m_go.transform.Find("binding") : null;
                    var bt = tr != null ? tr.GetComponent<TMPro.TMP_Text>() : null;
                    if (bt == null) continue;
                    string want = FefItemHotkeys.Label(i + 1);
                    if (bt.text != FefLoc.L(want)) bt.text = FefLoc.L(want);
                }
            }
            catch { }
        }
    }
}
