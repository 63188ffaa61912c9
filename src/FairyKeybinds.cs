/*
 * Gathers the mod's keyboard hotkeys and controller bindings into two fixed tables. Each row pairs
 * a label with a lambda that fetches its config entry only when asked, so entries created after
 * this class loads still resolve. KeyName and Describe turn a KeyboardShortcut into readable text
 * such as "L Ctrl + 5". Candidates lists the key codes a grabber may offer. ConflictsWith walks
 * the keyboard table for other rows on the same main key, and it reads FefItemHotkeys.On so that
 * item-slot rows only clash while that row is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace;

/// <summary>The mod's hotkeys, in one list.</summary>
public static class FairyKeybinds
{
    /// <param name="label">The row's text - the group and the hotkey. Doubles as
    /// the row's id.</param>
    /// <param name="dynamicLabel">Optional second part computed each time the label
    /// is read (the hotbar rows show what the slot holds).</param>
    public class Bind
    {
        private readonly string _label;
        /// <summary>
        /// This is read again on every Label access, so a hotbar row's text follows whatever the
        /// slot holds at that moment; null leaves just the plain label.
        /// </summary>
        private readonly Func<string>? _dynamicLabel;
        /// <summary>
        /// Id is the fixed label without the dynamic part. That way identity and the "Item slot"
        /// prefix tests in ConflictsWith stay stable while slot contents change.
        /// </summary>
        public string Id => _label;
        /// <summary>
        /// For example, "Hotbar slot 3" with a description returning "Torch" reads "Hotbar slot 3:
        /// Torch".
        /// </summary>
        public string Label => _dynamicLabel == null ? _label : $"{_label}: {_dynamicLabel()}";
        /// <summary>The config entry behind it (a lambda, because some are created
        /// later and aren't known while this list is built).</summary>
        public Func<ConfigEntry<KeyboardShortcut>> Entry;
        public Bind(string label, Func<ConfigEntry<KeyboardShortcut>> entry, Func<string>? dynamicLabel = null)
        { _label = label; Entry = entry; _dynamicLabel = dynamicLabel; }
    }

    /// <summary>
    /// The fields and array elements named in these lambdas are only looked up when a lambda is
    /// invoked, so they may still be unset while this array is initialised.
    /// </summary>
    public static readonly Bind[] All = new[]
    {
        // --- flight ---
        new Bind("Fly (toggle)",            () => FairyRacePlugin.FlyKey),
        new Bind("Fly up",                  () => FairyRacePlugin.AscendKey),
        new Bind("Fly down",                () => FairyRacePlugin.DescendKey),
        // --- spells ---
        new Bind("Next spell (hold: spellbook)", () => FairyRacePlugin.CycleSpellKey),
        new Bind("Previous spell",          () => FairyRacePlugin.PrevSpellKey),
        new Bind("Cast spell (hotbar slot 1)", () => FairyRacePlugin.CastSpellKey),
        // --- class / race ---
        new Bind("Character sheet",         () => FairyRacePlugin.CharacterSheetKey),
        new Bind("Adventurer's Log",        () => FairyProgression.LogKey),
        new Bind("Class feature (Shift: next)", () => FefClassFeatures.FeatureKey),
        // --- turn-based combat ---
        new Bind("Target lock",             () => FefVisuals.TargetLockKey),
        new Bind("End concentration",       () => FefConcentrationKey.Key),
        new Bind("End turn (turn-based)",   () => FefCombat.EndTurnKey),
        new Bind("Dash (turn-based)",       () => FefCombat.DashKey),
        new Bind("Disengage (turn-based)",  () => FefCombat.DisengageKey),
        new Bind("Dodge (turn-based)",      () => FefCombat.DodgeKey),
        new Bind("DM combat window",        () => FefCombat.WindowKey),
        // --- hotbar (slot 1 is the cast key above) ---
        new Bind("Hotbar slot 2", () => FefHotbar.SlotKeys[1], () => FefHotbar.SlotDescription(1)),
        new Bind("Hotbar slot 3", () => FefHotbar.SlotKeys[2], () => FefHotbar.SlotDescription(2)),
        new Bind("Hotbar slot 4", () => FefHotbar.SlotKeys[3], () => FefHotbar.SlotDescription(3)),
        new Bind("Hotbar slot 5", () => FefHotbar.SlotKeys[4], () => FefHotbar.SlotDescription(4)),
        new Bind("Hotbar slot 6", () => FefHotbar.SlotKeys[5], () => FefHotbar.SlotDescription(5)),
        new Bind("Hotbar slot 7", () => FefHotbar.SlotKeys[6], () => FefHotbar.SlotDescription(6)),
        new Bind("Hotbar slot 8", () => FefHotbar.SlotKeys[7], () => FefHotbar.SlotDescription(7)),
        new Bind("Hotbar slot 9", () => FefHotbar.SlotKeys[8], () => FefHotbar.SlotDescription(8)),
        new Bind("Hotbar slot 10",() => FefHotbar.SlotKeys[9], () => FefHotbar.SlotDescription(9)),
        // --- items / misc ---
        new Bind("Item slot 1", () => FefItemHotkeys.Keys[0]),
        new Bind("Item slot 2", () => FefItemHotkeys.Keys[1]),
        new Bind("Item slot 3", () => FefItemHotkeys.Keys[2]),
        new Bind("Item slot 4", () => FefItemHotkeys.Keys[3]),
        new Bind("Item slot 5", () => FefItemHotkeys.Keys[4]),
        new Bind("Item slot 6", () => FefItemHotkeys.Keys[5]),
        new Bind("Item slot 7", () => FefItemHotkeys.Keys[6]),
        new Bind("Item slot 8", () => FefItemHotkeys.Keys[7]),
        new Bind("Error log (copy for Discord)", () => FefLogViewer.Key),
        // --- planting grid ---
        new Bind("Planting grid: more columns",  () => FefPlantGrid.MoreCols),
        new Bind("Planting grid: fewer columns", () => FefPlantGrid.FewerCols),
        new Bind("Planting grid: more rows",     () => FefPlantGrid.MoreRows),
        new Bind("Planting grid: fewer rows",    () => FefPlantGrid.FewerRows),
    };

    /// <summary>Controller bindings: FairyPad's string entries.</summary>
    public class PadBind
    {
        public readonly string Label;
        /// <summary>
        /// Like Bind.Entry, this is a lambda, so the FairyPad string entry is resolved at read time
        /// rather than when the table is built.
        /// </summary>
        public readonly Func<ConfigEntry<string>> Entry;
        public PadBind(string label, Func<ConfigEntry<string>> entry) { Label = label; Entry = entry; }
    }

    public static readonly PadBind[] Pad = new[]
    {
        new PadBind("Fly (toggle)",              () => FairyPad.ToggleFlight),
        new PadBind("Fly up (in flight)",        () => FairyPad.Ascend),
        new PadBind("Fly down (in flight)",      () => FairyPad.Descend),
        new PadBind("Next spell (hold: book)",   () => FairyPad.NextSpell),
        new PadBind("Previous spell",            () => FairyPad.PrevSpell),
        new PadBind("Cast spell",                () => FairyPad.CastSpell),
        new PadBind("Character sheet",           () => FairyPad.CharacterSheet),
        new PadBind("Class ability",             () => FairyPad.ClassPrimary),
        new PadBind("Class ability 2",           () => FairyPad.ClassSecondary),
        new PadBind("Race ability",              () => FairyPad.RacePrimary),
        new PadBind("Race ability 2",            () => FairyPad.RaceSecondary),
        new PadBind("Feat ability 1",            () => FairyPad.FeatAbility[0]),
        new PadBind("Feat ability 2",            () => FairyPad.FeatAbility[1]),
        new PadBind("Feat ability 3",            () => FairyPad.FeatAbility[2]),
        new PadBind("Feat ability 4",            () => FairyPad.FeatAbility[3]),
        new PadBind("Inventory: previous tab",   () => FairyPad.InventoryPrevTab),
        new PadBind("Inventory: next tab",       () => FairyPad.InventoryNextTab),
    };

    /// <summary>The full candidate list for the key grabber: every key code below
    /// the joystick buttons except None and the left and right mouse buttons.</summary>
    public static readonly KeyCode[] Candidates = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>()
        .Where(k => k != KeyCode.None && (int)k < (int)KeyCode.JoystickButton0 && k != KeyCode.Mouse0 && k != KeyCode.Mouse1)
        .Distinct().ToArray();

    /// <summary>What a keycode is called around here: numbers as numbers, the
    /// oddly-worded ones spelled out.</summary>
    public static string KeyName(KeyCode k)
    {
        // None shows as a dash, the same text Describe gives for a null entry.
        if (k == KeyCode.None) return "-";
        var n = k.ToString();
        // Alpha5 becomes "5". Keypad5 becomes "Num 5", and KeypadEnter becomes "Num Enter",
        // because the rest of the name is kept.
        if (n.StartsWith("Alpha")) return n.Substring(5);
        if (n.StartsWith("Keypad")) return "Num " + n.Substring(6);
        switch (k)
        {
            case KeyCode.LeftControl: return "L Ctrl";
            case KeyCode.RightControl: return "R Ctrl";
            case KeyCode.LeftShift: return "L Shift";
            case KeyCode.RightShift: return "R Shift";
            case KeyCode.LeftAlt: return "L Alt";
            case KeyCode.RightAlt: return "R Alt";
            // Unity numbers mouse buttons from zero; they are shown one-based here, so Mouse2 (the
            // third button) reads "Mouse 3".
            case KeyCode.Mouse2: return "Mouse 3";
            case KeyCode.Mouse3: return "Mouse 4";
            case KeyCode.Mouse4: return "Mouse 5";
            case KeyCode.Mouse5: return "Mouse 6";
            case KeyCode.Mouse6: return "Mouse 7";
        }
        // Any other key keeps its enum name, for example "Space" or "F1".
        return n;
    }

    public static string Describe(ConfigEntry<KeyboardShortcut>? e)
    {
        if (e == null) return "-";
        var ks = e.Value;
        // Modifiers come first in their stored order, then the main key. LeftControl held with
        // Alpha5 gives "L Ctrl + 5"; with no modifiers the result is just "5".
        var parts = ks.Modifiers.Select(KeyName).ToList();
        parts.Add(KeyName(ks.MainKey));
        return string.Join(" + ", parts);
    }

    /// <summary>The other binds on the same main key. Item slots only count while
    /// the item row is on, and against each other only with the same modifiers.</summary>
    public static System.Collections.Generic.IEnumerable<Bind> ConflictsWith(Bind b)
    {
        // The entry is resolved now. A null entry, or one bound to None, yields no conflicts at
        // all, so unbound rows never clash.
        var me = b.Entry();
        if (me == null || me.Value.MainKey == KeyCode.None) yield break;
        foreach (var o in All)
        {
            // Reference comparison skips the row being checked.
            if (o == b) continue;
            var other = o.Entry();
            if (other == null) continue;
            // Outside item-slot pairs only the main key is compared, so Ctrl+F and plain F still
            // count as a conflict.
            if (other.Value.MainKey != me.Value.MainKey) continue;
            // With the item row off, any pair involving an item slot is ignored, whichever side
            // the item slot is on.
            if (!FefItemHotkeys.On && (o.Id.StartsWith("Item slot") || b.Id.StartsWith("Item slot"))) continue;
            // Two item slots on the same key but with different modifiers, such as 1 and Shift+1,
            // are allowed. SequenceEqual is order-sensitive, so the same modifiers stored in
            // another order are also not counted as a clash.
            if (o.Id.StartsWith("Item slot") && b.Id.StartsWith("Item slot") && !other.Value.Modifiers.SequenceEqual(me.Value.Modifiers)) continue;
            yield return o;
        }
    }
}
