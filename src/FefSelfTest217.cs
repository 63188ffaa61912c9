/*
 * Checks the campaign-character flow as a coroutine of steps. It first snapshots five of the
 * player's custom-data entries, the loaded campaign, item counts by prefab, position and level. It
 * builds a campaign, makes the player its character, and checks the level and starting kit. It
 * waits for the landing in the hub, leaves with "realm leave", and waits for
 * FefCampaignChar.SentHome to rise and the player to be back in the hub. Next it marks the
 * campaign won and checks holding and retiring. It then turns the player back into a normal
 * character and compares the level with the snapshot. Cleanup restores the custom data, removes
 * only items gained, teleports home and removes the campaign and its places.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static FairyRace.FefSelfTest120;

namespace FairyRace;

/// Version 2.17.0: the campaign character. A character made in a campaign plays only that
/// campaign: it lands in the hub, takes the campaign's level instead of the main world's,
/// and walks the campaign. Leaving a place of the campaign sends it to the hub. When the
/// campaign is won, the character retires; the world those places were before is back,
/// untouched.
public static class FefSelfTest217
{
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
    static string Fef(string line, Action<string> Log)
    {
        string o = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
        return o;
    }

    /// <summary>
    /// Sums stack sizes per drop-prefab name and skips items with no drop prefab. Two stacks of 50
    /// and 20 of one prefab give 70. Cleanup compares this with the starting snapshot to find items
    /// gained.
    /// </summary>
    static Dictionary<string, int> Bag(Player p) =>
        p.GetInventory().GetAllItems()
            .Where(i => i.m_dropPrefab != null)
            .GroupBy(i => i.m_dropPrefab.name)
            .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

    public static IEnumerator Run(Player player, StepFn Step, Action<string> Log)
    {
        // Each of the five keys maps to its current value, or to null when absent. In cleanup,
        // null means remove the key and anything else means write it back.
        Dictionary<string, string> cd = player.m_customData, saved =
            new[] { "fef_campaign_only", "fef_cc_name", "fef_cc_retired", "fef_cc_level", "fef_journal" }
            .ToDictionary(k => k, k => cd.TryGetValue(k, out string v) ? v : null);
        RCampaign savedCampaign = FefRealmPlus.Campaign;
        List<string> realms = new();
        // its own gold and world level, whatever came before
        Dictionary<string, int> bag0 = Bag(player);
        Vector3 home = player.transform.position;
        int level0 = PlayerLevel.Level(player);
        RCampaign c = null; int sent0 = 0;

        yield return Step("v217 a campaign, and a character made for it", () =>
        {
            // Four of the five saved keys are cleared so the player starts unmarked before the
            // build.
            foreach (string k in saved.Keys.Take(4).ToList()) cd.Remove(k);
            FefRealmPlus.Campaign = null; FefRealmPlus.Dirty();
            string o = Fef("campaign build selftest_cc 2 3", Log);
            c = FefRealmPlus.Campaign;
            E(c != null, "no campaign: " + o);
            realms.Add(c.Hub); realms.AddRange(c.Chapters.Select(x => x.Realm));
            string made = FefCampaignChar.Make(player, true);
            Log("  " + made);
            // Refresh runs before the level is read, so the level reflects the new character.
            FefCampaignChar.Refresh();
            int lvl = PlayerLevel.Level(player);
            int want = FefCampaignChar.CampaignLevel(c);
            Log("  level " + level0 + " -> " + lvl + " (the campaign's " + want + "); " + FefCampaignChar.LastAction);
            E(FefCampaignChar.Is(player) && FefCampaignChar.Seed(player) == c.Seed, "not a campaign character");
            // The expected level is the campaign's level plus the player's bonus, clamped to
            // 1..MaxLevel. A campaign level of 4 with bonus 2 gives 6, or MaxLevel if that is
            // lower.
            E(lvl == Mathf.Clamp(want + PlayerLevel.Bonus(player), 1, PlayerLevel.MaxLevel), "its level isn't the campaign's");
            // LastAction must mention the kit and must not report " 0 kit".
            E(FefCampaignChar.LastAction.Contains("kit") && !FefCampaignChar.LastAction.Contains(" 0 kit"), "no starting gear");
        }, 1f);
        // Waits up to 30 s for the teleport to end inside the hub. c? guards a failed build.
        float until = Time.time + 30f;
        while (Time.time < until && (player.IsTeleporting()
            || FefRealm.InstanceAt(player.transform.position)?.Key != c?.Hub)) yield return null;

        yield return Step("v217 it lands in the hub", () =>
        {
            E(FefRealm.InstanceAt(player.transform.position)?.Key == c.Hub,
              "not in the hub but at " + player.transform.position.ToString("0"));
        }, 3f);

        yield return Step("v217 it leaves by the way-home stone", () =>
        {
            // SentHome is recorded first so the wait below can tell that a send-home happened.
            sent0 = FefCampaignChar.SentHome;
            Fef("realm leave", Log);
        }, 2f);
        until = Time.time + 40f;
        // Waits up to 40 s until the teleport is over, SentHome has risen and the player stands in
        // the hub.
        while (Time.time < until && (player.IsTeleporting() || FefCampaignChar.SentHome == sent0
            || FefRealm.InstanceAt(player.transform.position)?.Key != c.Hub)) yield return null;

        yield return Step("v217 leaving the place, it is sent back to the hub", () =>
        {
            Log("  sent home " + (FefCampaignChar.SentHome - sent0) + " time(s); now at "
                + player.transform.position.ToString("0"));
            E(FefCampaignChar.SentHome > sent0, "it wasn't sent back");
            E(FefRealm.InstanceAt(player.transform.position)?.Key == c.Hub, "it isn't in the hub");
        }, 0.2f);

        yield return Step("v217 its campaign won: held, and it retires", () =>
        {
            // While chapters remain, the character is not held and Retire refuses with "still
            // being played".
            E(!FefCampaignChar.Held(player), "held while the campaign runs");
            E(FefCampaignChar.Retire(player).Contains("still being played"), "it retired mid-campaign");
            // Setting Current to the chapter count puts the campaign past its last chapter, which
            // is what Held and Retire test for.
            c.Current = c.Chapters.Count;
            E(FefCampaignChar.Held(player), "not held once the campaign is over");
            string o = FefCampaignChar.Retire(player);
            Log("  " + o);
            E(FefCampaignChar.Retired(player) && FefCampaignChar.Held(player), "it didn't retire");
        }, 0.2f);

        yield return Step("v217 a normal character again: the main world level is untouched", () =>
        {
            // Clearing the same keys again makes the player a normal character. Refresh must then
            // bring back the main-world level.
            foreach (string k in saved.Keys.Take(4).ToList()) cd.Remove(k);
            FefCampaignChar.Refresh();
            Log("  level " + PlayerLevel.Level(player) + " (was " + level0 + ")");
            E(PlayerLevel.Level(player) == level0, "the main world level changed");
        }, 0.2f);

        yield return Step("v217 cleanup", () =>
        {
            foreach (var kv in saved)
            {
                if (kv.Value == null) cd.Remove(kv.Key); else cd[kv.Key] = kv.Value;
            }
            FefCampaignChar.Refresh();
            // Removes only the surplus over the starting snapshot. Having had 10 and now holding
            // 35 removes 25, and prefabs that did not grow are left alone.
            foreach (var kv in Bag(player))
            {
                int had = bag0.TryGetValue(kv.Key, out int h) ? h : 0;
                int n = kv.Value - had;
                if (n <= 0) continue;
                var it = player.GetInventory().GetAllItems()
                    .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == kv.Key);
                if (it != null) player.GetInventory().RemoveItem(it.m_shared.m_name, n, -1, true);
            }
            // Cleanup returns the player to the position recorded before the first step.
            player.TeleportTo(home, player.transform.rotation, true);
            Fef("campaign remove", Log);
        }, 6);
        yield return Step("v217 cleanup: the places", () =>
        {
            // Removes each distinct, non-empty campaign place that still has a record, then puts
            // the old campaign back.
            foreach (string k in realms.Where(j => !string.IsNullOrEmpty(j)).Distinct())
                if (FefRealm.Records.Any(r => r.Key == k)) Fef("realm remove " + k, Log);
            FefRealmPlus.Campaign = savedCampaign; FefRealmPlus.Dirty();
        }, 0.5f);
    }
}
