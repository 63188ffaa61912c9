using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using Logger = Jotunn.Logger;
using Splatform;

namespace FairyRace;

/// <summary>
/// Each entry is one permanent level for a boss or a milestone. Keys for bosses are
/// the character prefab name (the object's name without "(Clone)").
/// </summary>
public static class BossLevelTable
{
    /// <summary>What an entry is: the MilestoneKind values in their order, and Visit for a place reached.</summary>
    public enum EntryKind { Boss, Item, Dungeon, Event, Visit }

    public struct Entry
    {
        public readonly BossKey Key;
        /// <summary>Any of these character prefab names resolves to this boss.</summary>
        public readonly string[] PrefabNames;
        public readonly int LevelGain;
        public readonly string CustomDataKey;
        public readonly EntryKind Kind;
        /// <summary>Display name; the key's name when none is given.</summary>
        public readonly string Label;

        public Entry(BossKey key, string[] prefabNames, int levelGain, string customDataKey,
                     MilestoneKind kind = MilestoneKind.Boss, string label = null)
        {
            Key = key;
            PrefabNames = prefabNames;
            LevelGain = levelGain;
            CustomDataKey = customDataKey;
            Kind = (EntryKind)kind;
            // When no label is given, the enum name ("Moder") serves as the label.
            Label = label ?? key.ToString();
        }
    }

    /// <summary>
    /// Milestones have no prefab names, so Identify never returns them; they are credited
    /// elsewhere, by their CustomDataKey.
    /// </summary>
    public static readonly Entry[] All = new[]
    {
        new Entry(BossKey.Eikthyr,      new[] {"Eikthyr"},               1, "fairyrace.boss.eikthyr"),
        new Entry(BossKey.Elder,        new[] {"gd_king"},               1, "fairyrace.boss.elder"),
        new Entry(BossKey.Bonemass,     new[] {"Bonemass"},              1, "fairyrace.boss.bonemass"),
        new Entry(BossKey.Moder,        new[] {"Dragon"},                1, "fairyrace.boss.moder"),
        new Entry(BossKey.Geirrhafa,    new[] {"Fenring_Cultist_Hildir"},1, "fairyrace.boss.geirrhafa"),
        new Entry(BossKey.Yagluth,      new[] {"GoblinKing"},            1, "fairyrace.boss.yagluth"),
        new Entry(BossKey.HildirShaman, new[] {"GoblinShaman_Hildir"},    1, "fairyrace.boss.hildirshaman"),
        new Entry(BossKey.Queen,        new[] {"SeekerQueen"},           1, "fairyrace.boss.queen"),
        new Entry(BossKey.Brenna,       new[] {"Skeleton_Hildir"},       1, "fairyrace.boss.brenna"),
        new Entry(BossKey.LordReto,     new[] {"Charred_Melee_Dyrnwyn"}, 1, "fairyrace.boss.lordreto"),
        new Entry(BossKey.Fader,        new[] {"Fader"},                 1, "fairyrace.boss.fader"),
        // non-boss milestones
        new Entry(BossKey.IntricateKey,   new string[0], 1, "fairyrace.ms.intricatekey",   MilestoneKind.Item,    "Forge an Intricate Key"),
        new Entry(BossKey.Morkhalla1,  new string[0], 1, "fairyrace.ms.morkhalla1",          MilestoneKind.Dungeon, "Plunder a Mörkhalla"),
        new Entry(BossKey.Morkhalla2,  new string[0], 1, "fairyrace.ms.morkhalla2",          MilestoneKind.Dungeon, "Plunder a second Mörkhalla"),
        new Entry(BossKey.Morkhalla3,  new string[0], 1, "fairyrace.ms.morkhalla3",          MilestoneKind.Dungeon, "Plunder a third Mörkhalla"),
        new Entry(BossKey.Invasion1,      new string[0], 1, "fairyrace.ms.invasion1",        MilestoneKind.Event,   "Survive a Jotun invasion"),
        new Entry(BossKey.Invasion2,      new string[0], 1, "fairyrace.ms.invasion2",        MilestoneKind.Event,   "Survive a second Jotun invasion"),
        new Entry(BossKey.Invasion3,      new string[0], 1, "fairyrace.ms.invasion3",        MilestoneKind.Event,   "Survive a third Jotun invasion"),
        new Entry(BossKey.Kall,           new[] {"FrozenKing_p3"},    1, "fairyrace.boss.kall",  MilestoneKind.Boss,    "Kall Fimbulbringer"),
    };

    public static Entry Get(BossKey key)
    {
        // Linear scan returning the first match, so a repeated key would hide later entries.
        foreach (var e in All) if (e.Key == key) return e;
        // Throws rather than returning a default, because Entry is a struct and a default value
        // would look like a valid entry.
        throw new ArgumentOutOfRangeException(nameof(key));
    }

    /// <summary>Resolve a character to its table entry, or null if it's anything else.
    /// Matching is on the object's name without the "(Clone)" suffix, ignoring case.
    /// A boss with no entry is logged.</summary>
    public static BossKey? Identify(Character c)
    {
        if (c == null) return null;
        // "Eikthyr(Clone)" becomes "Eikthyr". Every "(Clone)" anywhere in the name is removed, not
        // just a trailing one.
        string name = c.name.Replace("(Clone)", "").Trim();
        foreach (var e in All)
            foreach (var p in e.PrefabNames)
                if (String.Equals(name, p, StringComparison.OrdinalIgnoreCase))
                    return e.Key;
        // Logs only for characters the game itself flags as bosses; ordinary creatures return null
        // silently.
        if (c.IsBoss())
            Logger.LogWarning($"FairyLeveling: hit landed on boss \"{name}\" (IsBoss()==true) but no BossLevelTable entry matches that name - no credit will be granted for it. If this is one of the seven story bosses, the prefab name guess in BossLevelTable.All is probably wrong.");
        return null;
    }
}
