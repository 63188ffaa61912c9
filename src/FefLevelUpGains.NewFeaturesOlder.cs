/*
 * Produces the lines a level-up summary lists, and marks crossings into a new level tier.
 * NewFeatures temporarily sets the player to the old level and then the new one. It builds a keyed
 * snapshot of feature descriptions at each level and keeps the entries that appeared or changed.
 * It then restores the saved bonus. OnLevel announces the tier change and records it in the
 * journal.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.GUI;
using UnityEngine;

namespace FairyRace;

public static class FefLevelUpGains
{
    /// <summary>
    /// Counts how many tier announcements OnLevel has made.
    /// </summary>
    public static int TierCards;

    public static List<string> NewFeatures(Player p, int fromLevel, int toLevel)
    {
        List<string> lines = new List<string>();
        if (p == null || toLevel <= fromLevel)
        {
            return lines;
        }
        // The value read here is written back in finally, so the level swaps below do not outlast
        // the comparison, even if a snapshot throws.
        int savedBonus = PlayerLevel.Bonus(p);
        try
        {
            PlayerLevel.SetLevel(p, Mathf.Max(1, fromLevel));
            Dictionary<string, string> before = Snapshot(p);
            PlayerLevel.SetLevel(p, toLevel);
            foreach (KeyValuePair<string, string> kv in Snapshot(p))
            {
                // A line is reported when its key is new or its text differs. For example, Rage
                // going from "3 Rages" to "4 Rages" shares the key "rage", so only the new text is
                // listed.
                if (!before.TryGetValue(kv.Key, out string old) || old != kv.Value)
                {
                    lines.Add(kv.Value);
                }
            }
        }
        finally
        {
            PlayerLevel.SetBonus(p, savedBonus);
        }
        return lines;
    }

    private static Dictionary<string, string> Snapshot(Player p)
    {
        Dictionary<string, string> other = new Dictionary<string, string>();
        foreach (string l in FefClassFeatures20.SheetLines(p))
        {
            // Class feature lines are keyed by the text before their first colon, so a later line
            // with the same prefix replaces an earlier one.
            other[l.Split(':')[0]] = l;
        }
        foreach (string l in FefSubclassCapstones.SheetLines(p))
        {
            // Every capstone line shares one key, so only the last one returned counts.
            other["cap"] = l;
        }
        int ea = FefClassFeatures.ExtraAttacks(p);
        // The count is shown plus one: 1 extra attack reads "Extra Attack: 2 attacks".
        if (ea > 0) { other["ea"] = "Extra Attack: " + (ea + 1) + " attacks"; }
        int rage = FifthEd.ResourceMax(p, "Rage");
        if (rage > 0) { other["rage"] = rage >= 99 ? "unlimited Rage" : rage + " Rages"; }
        int mm = FefClassFeatures.MetamagicKnown(p);
        if (mm > 0) { other["mm"] = mm + " Metamagic options"; }
        int iv = FefClassFeatures.InvocationsKnown(p);
        if (iv > 0) { other["iv"] = iv + " Eldritch Invocations"; }
        if (PlayerClass.Get(p) == "Monk") { other["ma"] = "Martial Arts d" + FefClassFeatures.MartialArtsDie(p); }
        foreach (string rk in new[] { "ActionSurge", "Indomitable", "ChannelDivinity" })
        {
            int rv = FifthEd.ResourceMax(p, rk);
            if (rv > 0) { other[rk] = FifthEd.ResourceLabel(rk) + " x" + rv; }
        }
        return other;
    }

    public static void OnLevel(Player p, int fromLevel, int toLevel)
    {
        if (p == null || toLevel <= fromLevel)
        {
            return;
        }
        // Only a move into a higher tier continues; levelling within the same tier returns with no
        // announcement.
        if (PlayerLevel.Tier(toLevel) <= PlayerLevel.Tier(Mathf.Max(1, fromLevel)))
        {
            return;
        }
        string tierName = PlayerLevel.TierName(toLevel);
        TierCards++;
        // The broadcast and the journal entry sit in separate try blocks, so a failure in one
        // still lets the other run.
        try
        {
            FefSceneCard.Broadcast(tierName, p.GetPlayerName(), null);
        }
        catch { }
        try
        {
            FairyJournal.Log(p, "Reached level " + toLevel + ": you are among the " + tierName + " now.");
        }
        catch { }
    }
}
