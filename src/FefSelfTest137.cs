/*
 * Runs a v137 in-game self-test as a coroutine that yields one named step at a time to the
 * caller's `Step` function, each with a delegate and a trailing number. Checks go through `E`,
 * which throws on a false condition, and admin commands go through `Fef`, which logs their output.
 * The steps share captured locals: the saved progression mode, saved XP and starting level; the
 * spawned boar and the XP before the kill; and the key of the built town. That sharing fixes the
 * order: spawn before kill, kill before the XP check, build before entering, and enter before the
 * map checks. The XP steps restore the player's saved XP and level mode, and the last step removes
 * the test town and restores the original progression mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace;

/// <summary>
/// v137: trade beyond merchants, the campaign guide and examples, going back a campaign
/// chapter, the realm map zoom, XP progression, and the townsfolk hover text.
/// </summary>
public static class FefSelfTest137
{
    /// <summary>
    /// Checks fail by throwing an `Exception` that carries `what` as its message; a true condition
    /// does nothing.
    /// </summary>
    private static void E(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Runs one admin command line through `FefAdmin.RunForTest`, trims the result, and logs the
    /// command with its output indented under it, re-indenting every line of multi-line output. The
    /// trimmed text is returned so callers can test it, for example for "Built realm".
    /// </summary>
    private static string Fef(string line, Action<string> Log)
    {
        string o = FefAdmin.RunForTest(line).Trim();
        Log("  > fef " + line + "\n    " + o.Replace("\n", "\n    "));
        return o;
    }

    /// <summary>
    /// Locals declared here are captured by the step delegates, so a value set in one step is read
    /// by a later one.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        string? village = null;
        // The mode, raw stored XP and level are saved before any step changes them, so the Bosses
        // step and the clean-up can put them back.
        string oldMode = FefXp.Progression.Value;
        string? oldXp = CD.Get(player, "fef_xp", null);
        int levelBefore = PlayerLevel.Level(player);
        Character? boar = null;
        int xpBeforeKill = 0;

        yield return Step("v137 hover text shows the real key, not $KEY_Use", delegate
        {
            string t = FefRealmNpc.Loc("[<color=yellow><b>$KEY_Use</b></color>] Talk");
            Log("  " + t);
            E(!t.Contains("$KEY_Use"), "$KEY_Use was not replaced");
        }, 0.1f);

        yield return Step("v137 more trades sell (scribe, fishmonger, innkeeper); guards don't", delegate
        {
            E(FefShop.Sells("scribe") && FefShop.Sells("fishmonger") && FefShop.Sells("innkeeper")
                && FefShop.Sells("tanner") && FefShop.Sells("Merchant"), "a trade role doesn't sell");
            E(!FefShop.Sells("guard") && !FefShop.Sells("ghost") && !FefShop.Sells("regular"),
                "a non-trade role sells");
        }, 0.1f);

        yield return Step("v137 realm map zoom follows the game's zoom", delegate
        {
            Log("  0.1 -> " + FefRealmMap.ZoomFactor(0.1f) + ", 0.05 -> " + FefRealmMap.ZoomFactor(0.05f)
                + ", 0.001 -> " + FefRealmMap.ZoomFactor(0.001f) + ", 1 -> " + FefRealmMap.ZoomFactor(1f));
            // The expected values fit zoom / 0.1 clamped to 0.125..1. For example, 0.05 / 0.1 =
            // 0.5, 0.001 / 0.1 = 0.01 rises to 0.125, and 1 / 0.1 = 10 falls to 1.
            E(Mathf.Approximately(FefRealmMap.ZoomFactor(0.1f), 1f)
                && Mathf.Approximately(FefRealmMap.ZoomFactor(0.05f), 0.5f)
                && Mathf.Approximately(FefRealmMap.ZoomFactor(0.001f), 0.125f)
                && Mathf.Approximately(FefRealmMap.ZoomFactor(1f), 1f),
                "zoom factors wrong");
        }, 0.1f);

        yield return Step("v137 the DM guide and both examples are in the campaigns folder", delegate
        {
            string folder = FefCampaignFile.Folder;
            // `Path.GetFileName` strips the folder so the `Contains` checks compare bare file
            // names.
            List<string> files = Directory.GetFiles(folder).Select(Path.GetFileName).ToList();
            Log("  " + folder + ": " + string.Join(", ", files));
            E(files.Contains("README_How_to_write_a_campaign.txt"), "no guide");
            E(files.Contains("example_ashen_crown.campaign.txt")
                && files.Contains("example_full_reference.campaign.txt"), "an example is missing");
            string g = File.ReadAllText(Path.Combine(folder, "README_How_to_write_a_campaign.txt"));
            E(g.Contains("chapter:") && g.Contains("monsters:") && g.Contains("blackforest")
                && g.Contains("fef campaign back"), "the guide is missing sections");
        }, 0.1f);

        yield return Step("v137 the full reference example parses", delegate
        {
            CampaignDef? c = FefCampaignFile.Load("example_full_reference", out string why);
            E(c != null, "didn't load: " + why);
            // The null-forgiving operator is sound here because `E` has already thrown if loading
            // failed.
            Log("  " + c!.Name + " - " + c.Chapters.Count + " chapters: "
                + string.Join(" / ", c.Chapters.Select(x => x.Title
                    + (x.Monsters.Length > 0 ? " [" + x.Monsters + "]" : ""))));
            E(c.Name == "The Frost-Bound Oath" && c.Chapters.Count == 5, "wrong campaign");
            // Chapter indices are zero-based, so `Chapters[2]` is the third chapter, matching the
            // "chapter 3 locks" log line below.
            E(c.Chapters[2].Monsters.Trim() == "none" && c.Chapters[1].Monsters.Contains("Bugbear")
                && c.Chapters[3].Boss, "chapter options lost");
            E(c.Intro.Contains("Snow piles") && c.Intro.Contains("Three villages"), "the two-line intro lost a line");

            // Only the `out` atoms list is checked; the method's return value is not used.
            FefCampaignFile.ResolveLocks(c.Chapters[2].Locks, out List<string> atoms);
            Log("  chapter 3 locks: " + string.Join(" ", atoms));
            E(atoms.Contains("site=market") && atoms.Contains("ambiance=paranoid"),
                "site/ambiance locks didn't resolve");

            // Every monster name in the example resolves to a real creature.
            foreach (CampaignChapterDef ch in c.Chapters.Where(x => x.Monsters.Length > 0 && x.Monsters.Trim() != "none"))
                foreach (string part in ch.Monsters.Split(','))
                {
                    // Each comma-separated entry is cut at the first '*', and only the trimmed
                    // text before it is looked up as a creature.
                    string name = part.Split('*')[0].Trim();
                    E(FefDm.CreaturePrefab(name) != null, "the example names an unknown creature: " + name);
                }
        }, 0.1f);

        yield return Step("v137 campaign back undoes an advance", delegate
        {
            // The live campaign is swapped for a throwaway one. `finally` restores it, drops
            // memory for both test realm keys and calls `Dirty` even when a check throws.
            RCampaign? old = FefRealmPlus.Campaign;
            try
            {
                // With `Current = 1` and chapter 1 marked `Done`, the campaign sits on chapter 2.
                // One `ChapterBack` must move `Current` to 0 and clear `Done`, and a second call
                // must refuse with "Already".
                RCampaign c = new RCampaign { Seed = "selftest", Name = "Selftest Saga", Villain = "nobody",
                    Hub = "zz137hub", Current = 1 };
                c.Chapters.Add(new RChapter { Realm = "zz137a", Title = "Chapter 1: A", Goal = "a",
                    Intro = "", Done = true });
                c.Chapters.Add(new RChapter { Realm = "zz137b", Title = "Chapter 2: B", Goal = "b", Intro = "" });
                FefRealmPlus.Campaign = c;

                string r = FefRealmPlus.ChapterBack();
                Log("  " + r.Replace("\n", "\n  "));
                E(c.Current == 0 && !c.Chapters[0].Done, "back didn't reopen chapter 1");
                E(FefRealmPlus.ChapterBack().Contains("Already"), "back past chapter 1 should refuse");
            }
            finally
            {
                FefRealmPlus.Campaign = old;
                FefRealmPlus.Memory.Remove("zz137a");
                FefRealmPlus.Memory.Remove("zz137b");
                FefRealmPlus.Dirty();
            }
        }, 0.2f);

        yield return Step("v137 XP numbers: thresholds, soft caps, kill XP", delegate
        {
            // These pin the level table at its edges: 299 XP is still level 1 and 300 is level 2,
            // both 100,000 and 119,999 are level 12, and 355,000 and above stay at 20.
            E(FefXp.LevelFor(0) == 1 && FefXp.LevelFor(299) == 1 && FefXp.LevelFor(300) == 2
                && FefXp.LevelFor(2700) == 4 && FefXp.LevelFor(100_000) == 12
                && FefXp.LevelFor(119_999) == 12 && FefXp.LevelFor(355_000) == 20
                && FefXp.LevelFor(999_999) == 20, "level thresholds wrong");

            // Per the log labels, the first argument is the player level and the second the biome.
            // The meadows at level 1 must give 1x, at level 2 exactly 0.1x, and at level 4 less.
            // Harder biomes at level 1 must give more than 1x and at most 2x.
            float metaMeadows2 = FefXp.CapMultiplier(2, 1), metaBlack4 = FefXp.CapMultiplier(4, 1);
            float metaMeadows1 = FefXp.CapMultiplier(1, 1), metaBF1 = FefXp.CapMultiplier(1, 2);
            float metaPlain1 = FefXp.CapMultiplier(1, 5);
            Log("  meadows: level 1 x" + metaMeadows1 + ", level 2 x" + metaMeadows2 + ", level 4 x" + metaBlack4
                + "; black forest at level 1 x" + metaBF1 + "; plains at level 1 x" + metaPlain1);
            E(Mathf.Approximately(metaMeadows1, 1f) && Mathf.Approximately(metaMeadows2, 0.1f)
                && metaBlack4 < metaMeadows2, "the meadows soft cap is wrong");
            E(metaBF1 > 1f && metaPlain1 >= metaBF1 && metaPlain1 <= 2f, "harder biomes don't give more XP");

            // The kill formula is pinned at two exact points (the meadows case is 10 and the
            // 2-star black forest case is 50) and bounded at two others (the boar gives less than
            // 10 and the troll more than 50).
            int boarXp = FefXp.KillXp(1, 10f, 1, false);
            int meadowsXp = FefXp.KillXp(1, 40f, 1, false);
            int trollXp = FefXp.KillXp(2, 600f, 1, false);
            int bfElite = FefXp.KillXp(2, 120f, 3, false);
            Log("  kill XP: boar " + boarXp + ", typical meadows " + meadowsXp + ", troll " + trollXp
                + ", 2-star black forest " + bfElite);
            E(meadowsXp == 10 && boarXp < meadowsXp && trollXp > 50 && bfElite == 50, "kill XP wrong");

            E(FefXp.TierOfLevel(1) == 1 && FefXp.TierOfLevel(4) == 2 && FefXp.TierOfLevel(12) == 7,
                "realm level -> tier wrong");
        }, 0.1f);

        yield return Step("v137 switching to Experience keeps your level", delegate
        {
            // Clearing the stored XP makes `Xp` derive from the boss level. The check expects the
            // XP level to equal the boss level clamped to 1..MaxLevel, and the overall level to
            // stay as it was before the switch.
            CD.Set(player, "fef_xp", null);
            FefXp.Progression.Value = "Experience";
            int boss = PlayerLevel.BossLevel(player);
            int xp = FefXp.Xp(player);
            Log("  boss level " + boss + " -> " + xp + " XP, XP level " + FefXp.XpLevel(player)
                + ", level " + PlayerLevel.Level(player) + " (was " + levelBefore + ")");
            E(FefXp.XpLevel(player) == Mathf.Clamp(boss, 1, PlayerLevel.MaxLevel)
                && PlayerLevel.Level(player) == levelBefore, "switching modes changed your level");
        }, 0.1f);

        yield return Step("v137 XP gained levels you up", delegate
        {
            // Starting from 0, gaining 900 XP lands between the 300 (level 2) and 2700 (level 4)
            // thresholds, so the XP level must be 3. The overall level must be 3 plus the boss
            // bonus, clamped to 1..MaxLevel.
            FefXp.SetXp(player, 0);
            int bossBonus = PlayerLevel.Bonus(player);
            int gained = FefXp.Gain(player, 900, 0, false);
            Log("  +" + gained + " -> " + FefXp.Xp(player) + " XP, level " + PlayerLevel.Level(player)
                + " (bonus " + bossBonus + "); " + FefXp.Status(player).Replace("\n", " "));
            E(FefXp.Xp(player) == 900 && FefXp.XpLevel(player) == 3
                && PlayerLevel.Level(player) == Mathf.Clamp(3 + bossBonus, 1, PlayerLevel.MaxLevel),
                "XP didn't set the level");
            E(Fef("xp", Log).Contains("900 XP"), "fef xp doesn't show the XP");
        }, 0.1f);

        yield return Step("v137 spawn a boar to kill", delegate
        {
            FefXp.SetXp(player, 0);
            // The boar spawns 3 units in front of the player and 0.5 up. Its `Character` and the
            // XP baseline are kept for the next two steps.
            GameObject bp = ZNetScene.instance.GetPrefab("Boar");
            E(bp != null, "no Boar prefab");
            GameObject b = UnityEngine.Object.Instantiate(bp,
                player.transform.position + player.transform.forward * 3f + Vector3.up * 0.5f,
                Quaternion.identity);
            boar = b.GetComponent<Character>();
            xpBeforeKill = FefXp.Xp(player);
        }, 1.0f);

        yield return Step("v137 kill it", delegate
        {
            // An oversized blunt hit with the player set as attacker kills the boar in one blow.
            // `FefSkipRoll.Next` is set immediately before the `Damage` call.
            HitData hit = new HitData();
            hit.m_point = boar!.GetCenterPoint();
            hit.m_damage.m_blunt = 99999f;
            hit.SetAttacker(player);
            FefSkipRoll.Next = true;
            boar.Damage(hit);
        }, 1.5f);

        yield return Step("v137 the kill gave XP for where it happened", delegate
        {
            // The tier is read at the player's position and also indexes `TierName` for the log,
            // so it must be a valid index.
            int tier = FefXp.TierAt(player.transform.position);
            int gained = FefXp.Xp(player) - xpBeforeKill;
            Log("  tier " + tier + " (" + FefXp.TierName[tier] + "), boar dead "
                + (boar == null || boar.IsDead()) + ", +" + gained + " XP");
            E(gained > 0, "killing the boar gave no XP");
        }, 0.1f);

        yield return Step("v137 Bosses mode ignores XP again", delegate
        {
            // Stored XP is put back, and the mirrored value gets "" when nothing was saved. The
            // level must then match the one recorded before any XP step.
            FefXp.Progression.Value = "Bosses";
            CD.Set(player, "fef_xp", oldXp);
            CD.Mirror(player, "fef_xp", oldXp ?? "");
            Log("  level " + PlayerLevel.Level(player) + " (was " + levelBefore + ")");
            E(PlayerLevel.Level(player) == levelBefore, "the level didn't come back in Bosses mode");
        }, 0.1f);

        yield return Step("v137 start outside", delegate
        {
            if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
        }, 1.0f);
        // The wait is chosen when the iterator reaches this statement: 12 if the player is still
        // inside a realm, otherwise 0.1.
        yield return Step("v137 wait for the trip back", delegate { },
            FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

        yield return Step("v137 build a market town", delegate
        {
            // `ToList` snapshots the records so that removals issued while looping don't alter the
            // sequence being enumerated. Records from earlier runs with this seed prefix are
            // cleared first.
            foreach (RealmRecord r in FefRealm.Records.ToList())
                if (r.Seed.StartsWith("selftest mapzoom")) Fef("realm remove " + r.Key, Log);
            E(Fef("realm build selftest mapzoom site=market level=3", Log).Contains("Built realm"), "build failed");
            // The new town's key is taken from the last record, so this depends on the build
            // appending its record.
            village = FefRealm.Records.Last().Key;
        }, 2f);

        yield return Step("v137 go in", delegate { Fef("realm open " + village, Log); }, 12f);

        yield return Step("v137 townsfolk are known to the map; the merchant trades", delegate
        {
            FefRealmBuild.Instance? inside = FefRealm.InstanceAt(player.transform.position);
            E(inside != null && inside.Key == village, "not in the town");
            // Townsfolk count only if they are registered in `FefRealmNpc.All` and stand inside
            // the town's bounds with the 1.15 margin passed to `Contains`.
            var folk = FefRealmNpc.All.Where(n => n != null
                && inside!.Contains(n.transform.position, 1.15f)).ToList();
            Log("  " + folk.Count + " townsfolk: " + string.Join(", ", folk.Select(n => n!.Npc.Name
                + " (" + n.Npc.Role + (FefShop.Trades(n) ? ", trades" : "") + ")")));
            E(folk.Count >= 3, "townsfolk aren't registered for the map");

            // The hover check runs only when a merchant or moneylender is present; the other
            // checks in this step do not depend on one.
            FefRealmNpc? merchant = folk.FirstOrDefault(n => n!.Npc.Role == "merchant"
                || n.Npc.Role == "moneylender");
            if (merchant != null)
            {
                string hover = merchant.GetHoverText();
                Log("  hover: " + hover.Replace("\n", " | "));
                E(!hover.Contains("$KEY_Use") && hover.Contains("trade"), "the merchant's hover text is wrong");
            }

            // Open the large map so the realm map draws.
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
        }, 0.3f);

        yield return Step("v137 zoom in on the large map", delegate
        {
            E(FefRealmMap.Showing, "the realm map didn't draw");
            // The realm map must first draw at full zoom. The step then sets `LargeZoom` to 0.03,
            // which by the expected formula gives 0.03 / 0.1 = 0.3.
            E(FefRealmMap.LastZoom > 0.99f, "the map opened zoomed in (" + FefRealmMap.LastZoom + ")");
            Minimap.instance.LargeZoom = 0.03f;
        }, 0.3f);

        yield return Step("v137 the realm map zoomed with it", delegate
        {
            float z = FefRealmMap.LastZoom;
            // The zoom is read before the map is reset to 0.1 and small mode, so the reset doesn't
            // disturb the value being checked against 0.4.
            Minimap.instance.LargeZoom = 0.1f;
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Log("  zoom " + z);
            E(z < 0.4f, "the realm map didn't zoom in (" + z + ")");
        }, 0.3f);

        yield return Step("v137 leave", delegate { Fef("realm leave", Log); }, 12f);

        yield return Step("v137 clean up", delegate
        {
            // `village` is null only if the build step failed before setting it. The progression
            // mode is restored here to whatever it was before the test, not left in Bosses.
            if (village != null) Fef("realm remove " + village, Log);
            FefXp.Progression.Value = oldMode;
        }, 0.5f);
    }
}
