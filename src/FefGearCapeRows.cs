using System;
using System.Collections.Generic;

namespace FairyRace;

/// <summary>
/// Sets the cape fit for the body being dressed, from Mode and the fixed rows.
/// </summary>
public static class FefGearCapeDefaults
{
    /// <summary>0 auto, 1 forced on, 2 forced off. Auto reads each body's row.</summary>
    public static int Mode = 0;

    /// <summary>The race model prefab the owner of this component is shown as,
    /// from the race body and the equipment's model index. "" on any miss.</summary>
    public static string BodyOf(UnityEngine.Component c)
    {
        if (c == null) return "";
        // Both the race body and the VisEquipment are needed, because the prefab comes from the
        // body's race and the equipment's model index. A body that is not shown counts as a miss.
        FefRaceModelBody body = c.GetComponentInParent<FefRaceModelBody>();
        VisEquipment ve = c.GetComponentInParent<VisEquipment>();
        if (body == null || !body.Shown || ve == null) return "";
        // A null from PrefabFor becomes "" so callers test for a single miss value.
        return RaceModel.PrefabFor(body.Race, ve.m_modelIndex) ?? "";
    }

    public static bool For(string prefab) => FefGearCapeRows.TryRow(prefab, out _);

    public static void ApplyRow(string prefab)
    {
        if (!FefGearCapeRows.TryRow(prefab, out var row))
        {
            // A missing or off row only clears CapeFit. Thick, Feet and TailCaps keep whatever was
            // set before.
            FefGearCape.CapeFit = false;
            return;
        }
        FefGearCape.CapeFit = true;
        FefGearCape.ThickAuto = false;
        FefGearCape.Thick = row.Thick;
        FefGearCape.Feet = row.Feet;
        FefGearCape.TailCaps = row.TailCaps;
    }

    /// <summary>The row's text for a body, or that there is none.</summary>
    public static string RowText(string prefab) =>
        FefGearCapeRows.TryRow(prefab, out var row) ? "row " + row.Text : "no row: off";

    /// <summary>Reads the body from the component, remembers it in LastBody
    /// and applies the mode for it.</summary>
    public static string LastBody = "(vanilla)";
    public static void Apply(UnityEngine.Component c)
    {
        LastBody = BodyOf(c);
        // "(vanilla)" matches no key, since every key starts with FEF_Race_, so auto mode turns
        // the fit off for it.
        if (LastBody == "") LastBody = "(vanilla)";
        ApplyFor(LastBody);
    }

    public static void ApplyFor(string body)
    {
        // Forced modes set only CapeFit and leave the row extras as they were last applied. Any
        // Mode other than 1 or 2 reads the row.
        if (Mode == 1) { FefGearCape.CapeFit = true; return; }
        if (Mode == 2) { FefGearCape.CapeFit = false; return; }
        ApplyRow(body);
    }

    public static string Describe() =>
        (Mode == 0 ? "auto" : Mode == 1 ? "forced on" : "forced off")
        + (Mode == 0 ? "; " + LastBody + ": " + RowText(LastBody) : "")
        + "; in use " + FefGearCape.CapeFit;
}

public static class FefGearCapeRows
{
    /// <summary>
    /// This counts lines, so a duplicate key makes it larger than Table.Count.
    /// </summary>
    public static int SourceCount => Source.Length;

    /// <summary>The race model prefab name for a race and sex ("m" or other).</summary>
    public static string KeyOf(string race, string sex)
    {
        // Orc keys have no underscore before the sex. Any sex but "m" counts as female:
        // KeyOf("Dwarf", "f") gives FEF_Race_Dwarf_F.
        if (race == "Orc") return sex == "m" ? "FEF_Race_OrcMale" : "FEF_Race_OrcFemale";
        return "FEF_Race_" + race + (sex == "m" ? "_M" : "_F");
    }

    private static Dictionary<string, Row> Build()
    {
        Dictionary<string, Row> table = new Dictionary<string, Row>();
        foreach (string line in Source)
        {
            // Each line is "race sex: words". A line without a colon makes Substring throw, and
            // race and sex must be split by a single space.
            int colon = line.IndexOf(':');
            string[] who = line.Substring(0, colon).Split(' ');
            string[] words = line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Row row = new Row { Text = string.Join(" ", words) };
            // Unknown words set no flag but are still kept in Text.
            foreach (string word in words)
            {
                if (word == "on") row.On = true;
                else if (word == "thick") row.Thick = true;
                else if (word == "feet") row.Feet = true;
                else if (word == "tailcaps") row.TailCaps = true;
            }
            // A later line with the same key replaces the earlier one.
            table[KeyOf(who[0], who[1])] = row;
        }
        return table;
    }

    /// <summary>True only for a known prefab whose row is on.</summary>
    public static bool TryRow(string prefab, out Row row)
    {
        row = default(Row);
        // A known row that is off fails just like a missing one.
        return !string.IsNullOrEmpty(prefab) && Table.TryGetValue(prefab, out row) && row.On;
    }

    private static readonly string[] Source =
    {
        "Catfolk m: on",
        "Kobold m: on",
        "Minotaur m: on",
        "Shellfolk m: on",
        "Halfling m: on",
        "Gnome f: on",
        "Goliath m: on",
        "DragonbornWhite f: on thick feet",
        "Dwarf f: on thick feet",
        "Gnome m: on thick feet",
        "Goblin m: on thick feet",
        "Orc m: on thick feet",
        "Runeforged m: on thick feet",
        "DragonbornGreen m: on feet tailcaps",
        "Serpentblood m: on feet tailcaps",
        "Dwarf m: on",
        "HalfElf m: on",
    };

    /// <summary>
    /// This must stay below Source: static fields initialize in text order, and otherwise Build
    /// would read a null Source.
    /// </summary>
    public static readonly Dictionary<string, Row> Table = Build();

    public struct Row
    {
        public bool On;
        public bool Thick;
        public bool Feet;
        public bool TailCaps;
        public string Text;
    }
}
