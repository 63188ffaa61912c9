using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

public static class FairyPad
{
    /// <summary>Controller bindings. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select),
    /// or Modifier+Button, e.g. LB+RT (hold the first, press the second).</summary>
    public static ConfigEntry<string> ToggleFlight, Ascend, Descend,
        NextSpell, PrevSpell, CastSpell, CharacterSheet,
        ClassPrimary, ClassSecondary, RacePrimary, RaceSecondary,
        ClassFeature, TargetCycle, InventoryPrevTab, InventoryNextTab;
    /// <summary>
    /// The four slots are filled by Init. They stay null until then.
    /// </summary>
    public static ConfigEntry<string>[] FeatAbility = new ConfigEntry<string>[4];

    public static void Init(ConfigFile cfg)
    {
        var gamepad = FefChoice.GamepadBindings();
        // Standard layout: A = jump, B = dodge. Both become the altitude hotkeys while flying (jump/dodge are off in the air).
        ToggleFlight = cfg.Bind("1 Controller", "ToggleFlight", "LB+A", new ConfigDescription(
            "Controller: toggle flight. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        Ascend = cfg.Bind("1 Controller", "Ascend", "A", new ConfigDescription(
            "Controller: hold to climb while flying (jump is off while flying). Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        Descend = cfg.Bind("1 Controller", "Descend", "B", new ConfigDescription(
            "Controller: hold to descend while flying (dodge is off while flying). Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        NextSpell = cfg.Bind("1 Controller", "NextSpell", "LB+DPadRight", new ConfigDescription(
            "Controller: next spell. Hold to open the spellbook. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        PrevSpell = cfg.Bind("1 Controller", "PrevSpell", "LB+DPadLeft", new ConfigDescription(
            "Controller: previous spell. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        CastSpell = cfg.Bind("1 Controller", "CastSpell", "LB+RT", new ConfigDescription(
            "Controller: cast the selected spell. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        CharacterSheet = cfg.Bind("1 Controller", "CharacterSheet", "None", new ConfigDescription(
            "Controller: open/close the character sheet. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        ClassPrimary = cfg.Bind("1 Controller", "ClassAbility", "LB+RB", new ConfigDescription(
            "Controller: class ability. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        ClassSecondary = cfg.Bind("1 Controller", "ClassAbility2", "None", new ConfigDescription(
            "Controller: second class ability. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        RacePrimary = cfg.Bind("1 Controller", "RaceAbility", "None", new ConfigDescription(
            "Controller: race ability. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        RaceSecondary = cfg.Bind("1 Controller", "RaceAbility2", "None", new ConfigDescription(
            "Controller: second race ability. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        // The keys are FeatAbility1..FeatAbility4. The count comes from the array length set in
        // the field initializer.
        for (int i = 0; i < FeatAbility.Length; i++)
            FeatAbility[i] = cfg.Bind("1 Controller", "FeatAbility" + (i + 1), "None", new ConfigDescription(
                "Controller: feat ability slot " + (i + 1) + ". Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        ClassFeature = cfg.Bind("1 Controller", "ClassFeature", "LB+Y", new ConfigDescription(
            "Controller: use the selected class feature (Turn Undead, Action Surge, maneuvers...). Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        TargetCycle = cfg.Bind("1 Controller", "TargetCycle", "LB+DPadUp", new ConfigDescription(
            "Controller: soft-lock the next target for targeted spells. Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        InventoryPrevTab = cfg.Bind("1 Controller", "InventoryPrevTab", "LT", new ConfigDescription(
            "Controller: previous tab of the inventory window (tap). Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
        InventoryNextTab = cfg.Bind("1 Controller", "InventoryNextTab", "RT", new ConfigDescription(
            "Controller: next tab of the inventory window (tap). Format: None, a button (A B X Y LB RB LT RT L3 R3 DPadUp DPadDown DPadLeft DPadRight Select), or Modifier+Button, e.g. LB+RT (hold the first, press the second).", gamepad));
    }

    /// <summary>Only the Fairy Race bindings. The config file carries bindings of other mods too,
    /// so do not iterate Config.Values to find ours.</summary>
    public static IEnumerable<ConfigEntry<string>> AllEntries()
    {
        // The order matters. ChordEntries expects ToggleFlight first and TargetCycle last.
        yield return ToggleFlight; yield return Ascend; yield return Descend;
        yield return NextSpell; yield return PrevSpell; yield return CastSpell; yield return CharacterSheet;
        yield return ClassPrimary; yield return ClassSecondary; yield return RacePrimary; yield return RaceSecondary;
        foreach (var f in FeatAbility) yield return f;
        yield return ClassFeature; yield return TargetCycle;
    }

    // --- Name <-> ZInput string -----------------------------------------------------------------
    /// <summary>Xbox-style names we store in the config and display (LB in place of the left bumper...).</summary>
    public static readonly KeyValuePair<string, string>[] Buttons = {
        new KeyValuePair<string, string>("A", "JoyButtonA"), new KeyValuePair<string, string>("B", "JoyButtonB"),
        new KeyValuePair<string, string>("X", "JoyButtonX"), new KeyValuePair<string, string>("Y", "JoyButtonY"),
        new KeyValuePair<string, string>("LB", "JoyLBumper"), new KeyValuePair<string, string>("RB", "JoyRBumper"),
        new KeyValuePair<string, string>("LT", "JoyLTrigger"), new KeyValuePair<string, string>("RT", "JoyRTrigger"),
        new KeyValuePair<string, string>("L3", "JoyLStick"), new KeyValuePair<string, string>("R3", "JoyRStick"),
        new KeyValuePair<string, string>("DPadUp", "JoyDPadUp"), new KeyValuePair<string, string>("DPadDown", "JoyDPadDown"),
        new KeyValuePair<string, string>("DPadLeft", "JoyDPadLeft"), new KeyValuePair<string, string>("DPadRight", "JoyDPadRight"),
        new KeyValuePair<string, string>("Select", "JoyBack") };

    /// <summary>Accepts a short name; anything else gives null.</summary>
    public static string ToZInput(string shortName)
    {
        if (string.IsNullOrEmpty(shortName)) return null;
        foreach (var b in Buttons)
            if (string.Equals(b.Key, shortName.Trim(), System.StringComparison.OrdinalIgnoreCase)) return b.Value;
        return null;
    }

    public static string ToShort(string zinput)
    {
        // A value not in the table is returned unchanged, so an unknown ZInput name still displays
        // as something.
        foreach (var b in Buttons) if (b.Value == zinput) return b.Key;
        return zinput;
    }

    // --- Binding format: "Button" or "Modifier+Button" (LB+RT = hold LB, press RT) --------------
    public struct Binding { public string Modifier; public string Main; }
    static readonly Dictionary<string, Binding> s_parsed = new Dictionary<string, Binding>();

    public static Binding Parse(string value)
    {
        if (value == null) value = "";
        // Results are cached by the raw string, so each distinct config value is split and looked
        // up only once. A null value shares the cache slot of the empty string, and both parse to
        // an unbound binding.
        if (s_parsed.TryGetValue(value, out var cached)) return cached;
        var b = new Binding();
        var parts = value.Split('+');
        // A single name that is not in Buttons, including "None", gives Main = null, which every
        // caller treats as unbound.
        if (parts.Length == 1) b.Main = ToZInput(parts[0]);
        else if (parts.Length == 2)
        {
            b.Modifier = ToZInput(parts[0]);
            b.Main = ToZInput(parts[1]);
            // A chord whose modifier is unknown or equals its main button would be unreachable or
            // would fire on a single press, so it is stored as unbound.
            if (b.Modifier == null || b.Modifier == b.Main) b.Main = null;   // broken chord -> unbound
        }
        s_parsed[value] = b;
        return b;
    }

    public static string Describe(ConfigEntry<string> e)
    {
        if (e == null) return "-";
        var b = Parse(e.Value);
        if (b.Main == null) return "-";
        return b.Modifier == null ? ToShort(b.Main) : ToShort(b.Modifier) + " + " + ToShort(b.Main);
    }

    /// <summary>Binding string from the short names as the rebind page hands them.</summary>
    public static string Format(string modifier, string main)
    {
        if (main == null) return "None";
        return modifier == null ? ToShort(main) : ToShort(modifier) + "+" + ToShort(main);
    }

    static bool Ready { get { return ZInput.instance != null; } }

    /// <summary>
    /// Each ZInput call is wrapped so that an unknown button name or an input system that is not
    /// fully set up reads as "not pressed" instead of throwing every frame.
    /// </summary>
    static bool Btn(string n) { try { return ZInput.GetButton(n); } catch { return false; } }
    static bool BtnDown(string n) { try { return ZInput.GetButtonDown(n); } catch { return false; } }
    static bool BtnUp(string n) { try { return ZInput.GetButtonUp(n); } catch { return false; } }

    static readonly HashSet<ConfigEntry<string>> s_armed = new HashSet<ConfigEntry<string>>();

    /// <summary>The main button went down while the chord is held. One press per hold - holding the button gives one event.</summary>
    public static bool Down(ConfigEntry<string> e)
    {
        if (e == null || !Ready) return false;
        var b = Parse(e.Value);
        if (b.Main == null) return false;
        if (b.Modifier != null && !Btn(b.Modifier)) return false;
        // A single-button binding must not fire while a chord containing its button is down.
        if (b.Modifier == null && IsChordMainHeld(b.Main)) return false;
        if (!BtnDown(b.Main)) return false;
        // Arming records that this press started here. Up only reports a release for an armed
        // entry, so a release after a press that was blocked or never seen is ignored.
        s_armed.Add(e);
        return true;
    }

    /// <summary>The chord is held right now (used to widen the spell navigation step).</summary>
    public static bool Held(ConfigEntry<string> e)
    {
        if (e == null || !Ready) return false;
        var b = Parse(e.Value);
        if (b.Main == null) return false;
        if (b.Modifier != null) return Btn(b.Modifier) && Btn(b.Main);
        return Btn(b.Main) && !IsChordMainHeld(b.Main);  // a chord also using this button does not count
    }

    /// <summary>The action goes when its main button is released (order of release does not matter).</summary>
    public static bool Up(ConfigEntry<string> e)
    {
        if (e == null || !Ready || !s_armed.Contains(e)) return false;
        var b = Parse(e.Value);
        // The binding was changed to None while armed. The arm is dropped so the entry does not
        // stay armed forever.
        if (b.Main == null) { s_armed.Remove(e); return false; }
        // Release is taken either from the frame's button-up event or from the button simply no
        // longer being held. The second case covers a release frame that was missed while Up was
        // not polled.
        if (!BtnUp(b.Main) && Btn(b.Main)) return false;   // not yet fully released
        s_armed.Remove(e);
        return true;
    }

    /// <summary>The button is held as the main button of a chord whose modifier is held too. It must then stay out of
    /// the game's own attack, jump, dodge and crouch actions.</summary>
    public static bool IsChordMainHeld(string zinputMain)
    {
        if (!Ready || zinputMain == null) return false;
        var entries = ChordEntries();
        for (int i = 0; i < entries.Length; i++)
        {
            var e = entries[i];
            if (e == null) continue;
            var v = e.Value;
            // The value is compared by reference, not by content. Any new string assigned to the
            // entry causes a reparse, which is still cheap because Parse has its own cache.
            if (!ReferenceEquals(v, s_chordVal[i]) || !s_chordOk[i])
            {
                s_chordVal[i] = v;
                s_chordB[i] = Parse(v);
                s_chordOk[i] = true;
            }
            var b = s_chordB[i];
            if (b.Modifier != null && b.Main == zinputMain && Btn(b.Modifier) && Btn(b.Main)) return true;
        }
        return false;
    }

    static ConfigEntry<string>[] s_chordAll = new ConfigEntry<string>[0];
    static string[] s_chordVal = new string[0];
    static Binding[] s_chordB = new Binding[0];
    static bool[] s_chordOk = new bool[0];
    /// <summary>Same list as AllEntries(), but enumerates once and keeps a per-entry parse cache - chords are
    /// probed every frame and cannot afford a fresh allocation per probe.</summary>
    static ConfigEntry<string>[] ChordEntries()
    {
        var all = s_chordAll;
        // The cached array is reused only while its first and last slots are still the current
        // ToggleFlight and TargetCycle instances. A new Init replaces those objects and forces a
        // rebuild.
        if (all.Length != 0 && ReferenceEquals(all[0], ToggleFlight) && ReferenceEquals(all[all.Length - 1], TargetCycle))
            return all;
        // Before Init runs there are no entries. An empty array is returned uncached, so the next
        // call tries again.
        if (ToggleFlight == null) return new ConfigEntry<string>[0];
        var list = new List<ConfigEntry<string>>(AllEntries());
        // The parse cache arrays are resized together with the entry list, so the index i refers
        // to the same entry in all four arrays.
        s_chordVal = new string[list.Count];
        s_chordB = new Binding[list.Count];
        s_chordOk = new bool[list.Count];
        return s_chordAll = list.ToArray();
    }

    // --- Bindings that would never fire: something else uses the same button -------------------
    // The rebind page asks which entries share the same binding and warns.
    // A chord is allowed to use the same main button - it needs its modifier too.
    public static IEnumerable<ConfigEntry<string>> ConflictsWith(ConfigEntry<string> e)
    {
        if (e == null) yield break;
        var b = Parse(e.Value);
        // An unbound entry never conflicts, even with other unbound entries.
        if (b.Main == null) yield break;
        foreach (var o in AllEntries())
            if (o != null && !ReferenceEquals(o, e))
            {
                var ob = Parse(o.Value);
                // Only an exact match of both modifier and main counts. For example, "A" and
                // "LB+A" do not conflict, but two entries both set to "LB+A" do.
                if (ob.Main == b.Main && ob.Modifier == b.Modifier) yield return o;
            }
    }

    public static bool Pressed(string zinput) { return Ready && zinput != null && BtnDown(zinput); }

    /// <summary>The button is held right now (menu scroll acceleration).</summary>
    public static bool Holding(string zinput) { return Ready && zinput != null && Btn(zinput); }

    /// <summary>D-pad or left stick direction of one step: left/up are negative, right/down positive.</summary>
    public static Vector2Int MenuMove()
    {
        if (!Ready) return Vector2Int.zero;
        int x = 0, y = 0;
        // The d-pad and the stick directions are OR'ed per axis. Opposite directions in the same
        // frame cancel out to 0.
        if (BtnDown("JoyDPadLeft") || BtnDown("JoyLStickLeft")) x--;
        if (BtnDown("JoyDPadRight") || BtnDown("JoyLStickRight")) x++;
        if (BtnDown("JoyDPadUp") || BtnDown("JoyLStickUp")) y--;
        if (BtnDown("JoyDPadDown") || BtnDown("JoyLStickDown")) y++;
        return new Vector2Int(x, y);
    }

    /// <summary>A short press of the button with no other button pressed meanwhile; a chord fires right at press.</summary>
    public static bool Tapped(ConfigEntry<string> e, float maxHold = 0.45f)
    {
        if (e == null || !Ready) return false;
        var b = Parse(e.Value);
        if (b.Main == null) return false;
        if (b.Modifier != null) return Down(e);    // chord: fire right at press
        // One TapState is kept per entry and created lazily the first time that entry is polled.
        var st = s_tap.TryGetValue(e, out var s) ? s : s_tap[e] = new TapState();
        // Each press restarts the timer. A press that comes together with another button is
        // spoiled from the start.
        if (BtnDown(b.Main)) { st.At = Time.unscaledTime; st.Spoiled = OtherDown(b.Main); return false; }
        // At < 0 means no press is pending. This holds before the first press and after every
        // release.
        if (st.At < 0f) return false;
        // While held, any other button pressed in between spoils the tap. Spoiled never resets
        // until the next press.
        if (Btn(b.Main)) { if (!st.Spoiled && OtherDown(b.Main)) st.Spoiled = true; return false; }
        // With the default maxHold of 0.45, a release 0.3 s after the press fires, and a release
        // at 0.5 s does not. Unscaled time keeps this working while the game is paused or slowed.
        bool fired = !st.Spoiled && Time.unscaledTime - st.At <= maxHold;
        // Clearing At makes each release produce at most one result.
        st.At = -1f;
        return fired;
    }

    static bool OtherDown(string main)
    {
        // Check only the known controller buttons.
        foreach (var o in Buttons)
            if (o.Value != main && BtnDown(o.Value)) return true;
        return false;
    }

    class TapState { public float At = -1f; public bool Spoiled; }
    static readonly Dictionary<ConfigEntry<string>, TapState> s_tap = new Dictionary<ConfigEntry<string>, TapState>();

    /// <summary>Left stick deflection (-1..1 per axis). Zero when the input system is not ready.</summary>
    public static Vector2 LeftStick()
    {
        if (!Ready) return Vector2.zero;
        try { return ZInput.GetJoyLeftStick(); } catch { return Vector2.zero; }
    }

    public static bool GamepadActive()
    {
        if (!Ready) return false;
        try { return ZInput.IsGamepadActive(); } catch { return false; }
    }
}

/// <summary>While a chord is held, its main button must not also trigger the game's own action.</summary>
[HarmonyPatch(typeof(Player), "SetControls")]
public static class Player_SetControls_FairyPadChords_Patch
{
    static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool jump, ref bool crouch, ref bool dodge)
    {
        // Only the local player's input is filtered. Other players run through SetControls too and
        // must keep their inputs.
        if (__instance != Player.m_localPlayer || ZInput.instance == null) return;
        // Each game action is suppressed only while a chord using that button as its main is
        // actually held with its modifier. A plain press still attacks, jumps and so on.
        if (FairyPad.IsChordMainHeld("JoyRBumper")) { attack = false; attackHold = false; }
        if (FairyPad.IsChordMainHeld("JoyRTrigger")) { secondaryAttack = false; secondaryAttackHold = false; }
        if (FairyPad.IsChordMainHeld("JoyButtonA")) jump = false;
        // Dodge is also blocked while the spell picker is open, whether or not a chord is held.
        if (FairyPad.IsChordMainHeld("JoyButtonB") || FairyTraits.SpellPickerOpen) dodge = false;
        if (FairyPad.IsChordMainHeld("JoyRStick")) crouch = false;
    }
}
