/*
 * Checks the relic reward for a won campaign. It counts the player's relics, builds a campaign and
 * completes every chapter through the non-public CompleteChapter. It then expects exactly one new
 * relic whose id matches FefRelics.Pick for the campaign seed, theme, the tier of the last
 * chapter's level and the player's name. The relic must also have a known enchantment, a binding
 * to the player's id, a reward line in its tooltip and the right base type. The later steps check
 * that the relic can't be dropped or moved to another inventory and that 700 loot rolls produce
 * none. Cleanup removes the relics gained and the campaign's places.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;
using static FairyRace.FefSelfTest120;

namespace FairyRace;

/// Version 2.18.0: the rewards. A campaign that is won gives one enchanted relic, chosen
/// from the campaign's own story and from the player who won it, and the tier set by the
/// place it was won in. The relic is bound to that player: it can't be dropped or stored,
/// and the other loot never rolls one.
public static class FefSelfTest218
{
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }
    static string Fef(string line, Action<string> Log)
    {
        string o = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
        return o;
    }

    /// <summary>
    /// Lists the inventory items FefRelics.IsRelic accepts. The count taken before the build is the
    /// baseline for the reward and for cleanup.
    /// </summary>
    static List<ItemData> Relics(Player p) =>
        p.GetInventory().GetAllItems().Where(FefRelics.IsRelic).ToList();

    public static IEnumerator Run(Player player, StepFn Step, Action<string> Log)
    {
        RCampaign saved = FefRealmPlus.Campaign;
        List<string> realms = new();
        RCampaign c = null;
        int before = Relics(player).Count;
        ItemData got = null;

        yield return Step("v218 a campaign won", () =>
        {
            FefRealmPlus.Campaign = null; FefRealmPlus.Dirty();
            string o = Fef("campaign build selftest_relic 5 3", Log);
            c = FefRealmPlus.Campaign;
            E(c != null, "no campaign: " + o);
            realms.Add(c.Hub); realms.AddRange(c.Chapters.Select(x => x.Realm));
            // AccessTools finds CompleteChapter by name. It is invoked as a static method for each
            // index in order from 0 to the last chapter. If it is not found, done is null and the
            // loop throws, failing the step.
            MethodInfo done = AccessTools.Method(typeof(FefRealmPlus), "CompleteChapter");
            for (int i = 0; i < c.Chapters.Count; i++) done.Invoke(null, new object[] { i });
        }, 2f);

        yield return Step("v218 one relic, the right one, bound", () =>
        {
            List<ItemData> now = Relics(player);
            Log("  relics: " + before + " -> " + now.Count + "; " + FefRelics.LastAwarded);
            E(now.Count == before + 1, "relics " + before + " -> " + now.Count);
            // The last relic in inventory order is taken as the new one.
            got = now.Last();
            RealmRecord boss = FefRealm.Records.FirstOrDefault(r => r.Key == c.Chapters[c.Chapters.Count - 1].Realm);
            string theme = FefTale.ThemeOf(c)?.Id ?? "";
            // The tier comes from the last chapter's place level, or from MaxLevel when that place
            // has no record. A missing theme becomes "".
            int tier = FefRelics.TierOf(boss != null ? boss.Level : PlayerLevel.MaxLevel);
            FefRelics.Relic want = FefRelics.Pick(c.Seed, theme, tier, player.GetPlayerName());
            Log("  theme " + theme + ", tier " + tier + ": " + want.Ench.Name + " on " + got.m_dropPrefab?.name);
            E(got.m_customData["fef_relic"] == want.Id, "got " + got.m_customData["fef_relic"]
                + ", the pick is " + want.Id);
            E(FefSrdItems.Enchants.ContainsKey(got.m_customData["fef_ench"]), "its enchantment isn't known");
            // The binding is stored as the player's id in string form.
            E(got.m_customData["fef_bound"] == player.GetPlayerID().ToString(), "not bound to the player");
            string tip = FefRelics.Tooltip(got);
            E(tip.Contains("Reward of " + c.Name), "no reward line: " + tip);
            // The expected base type follows the picked kind: Chest must be a chest, Shield a
            // shield, and any other kind a weapon.
            E(want.Kind == FefRelics.Base.Chest ? got.m_shared.m_itemType == ItemData.ItemType.Chest
              : want.Kind == FefRelics.Base.Shield ? got.m_shared.m_itemType == ItemData.ItemType.Shield
              : got.IsWeapon(), "the base item isn't a " + want.Kind.ToString());
        }, 0.2f);

        yield return Step("v218 bound: it can't be dropped or stored", () =>
        {
            E(!player.DropItem(player.GetInventory(), got, 1), "it was dropped");
            E(player.GetInventory().ContainsItem(got), "it left the bag");
            // A new 4 by 2 inventory is the target, and the move into slot (0,0) must be refused.
            var chest = new Inventory("selftest", null, 4, 2);
            E(!chest.MoveItemToThis(player.GetInventory(), got, 1, 0, 0), "it went into another inventory");
            E(player.GetInventory().ContainsItem(got), "it left the bag (moved)");
        }, 0.2f);

        yield return Step("v218 loot never rolls a relic", () =>
        {
            int relics = 0, enchanted = 0;
            // Seven loot levels times 100 rolls give the 700 in the log. Rolls without a fef_ench
            // entry are skipped.
            for (int l = 1; l <= 7; l++)
                for (int n = 0; n < 100; n++)
                {
                    ItemData it = FefSrdItems.RollLoot(l);
                    if (it == null || it.m_customData == null
                        || !it.m_customData.TryGetValue("fef_ench", out string e)) continue;
                    enchanted++;
                    if (e.StartsWith("Relic")) relics++;
                }
            Log("  700 rolls: " + enchanted + " enchanted, " + relics + " relics");
            E(relics == 0, relics + " relics in loot");
            // The enchantment table itself must hold no id starting with "Relic".
            E(FefSrdItemsData.Enchantments.All(e => !e.Id.StartsWith("Relic")),
              "a relic is in the enchantment list (loot and runes)");
        }, 0.2f);

        yield return Step("v218 cleanup", () =>
        {
            // Relics past the first `before` in the list are removed, which brings the count back
            // to the baseline.
            foreach (ItemData it in Relics(player).Skip(before).ToList())
                player.GetInventory().RemoveItem(it);
            Fef("campaign remove", Log);
            foreach (string k in realms.Where(i => !string.IsNullOrEmpty(i)).Distinct())
                if (FefRealm.Records.Any(r => r.Key == k)) Fef("realm remove " + k, Log);
            FefRealmCleanup.Cancel();
            FefRealmPlus.Campaign = saved; FefRealmPlus.Dirty();
        }, 0.5f);
    }
}
