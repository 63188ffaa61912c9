  /*
   * Two in-game self-test suites, each a coroutine that yields named steps to the caller's StepFn
   * with a delay per step. A step fails by throwing from E. The first suite drives downtime
   * crafting through the fef command line and through FefCrafting directly. It checks the tool and
   * coin gates, project lengths, the one-project rule and that finished items land in the pack.
   * The second suite checks the campaign tag in the recap footer and that the play-by-post inbox
   * is delivered at session start. Each suite saves state before its first step and puts it back
   * in a final clean-up step, so the steps must run in order and to the end.
   */
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using UnityEngine;

  namespace FairyRace
  {
    /// <summary>#238: downtime crafting — magic items a day or more at a time.</summary>
    public static class FefSelfTest238
    {
      /// <summary>
      /// Turns a failed check into an exception carrying the message, which ends the current step's
      /// delegate.
      /// </summary>
      static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

      /// <summary>
      /// Runs one admin command line and logs it with the reply indented four spaces on every line.
      /// It returns the trimmed reply so checks can use StartsWith and Contains.
      /// </summary>
      static string Fef(string line, Action<string> Log)
      { var r = FefAdmin.RunForTest(line).Trim(); Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    ")); return r; }

      /// <summary>
      /// Adds up stack sizes over every slot whose drop prefab has the given name and skips slots
      /// with no prefab. For example, stacks of 3 and 1 give 4.
      /// </summary>
      static int Count(Player p, string prefab) =>
        p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

      public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
      {
        // Saved before any step changes them, so the clean-up step can restore the player's own
        // project and tools.
        var craft0 = CD.Get(player, "fef_craft", null);
        var tools0 = CD.Get(player, "fef_tools", null);

        yield return Step("v238 the gates: a kit to brew, coins for materials", () =>
        {
          CD.Set(player, "fef_craft", null);
          // Free mode is off so the tool and coin gates apply.
          FefCrafting.TestFree = false;
          CD.Set(player, "fef_tools", "");
          // The kit refusal is asserted only when neither tool is still detected after the tools
          // were emptied.
          if (!FefTools.Has(player, "herbalism kit") && !FefTools.Has(player, "alchemist's supplies"))
            E(Fef("downtime craft potion climbing", Log).Contains("herbalism kit"), "brewed without a kit");
          CD.Set(player, "fef_tools", "herbalism kit");
          int coins = FenringTalk.CountCoins(player);
          var poor = Fef("downtime craft potion heroism", Log);
          // The coin refusal is asserted only under 500 coins. With more coins the request may
          // start a project, which is why the project is cleared right after.
          if (coins < 500) E(poor.Contains("coins"), "brewed without the coins (" + coins + ")");
          CD.Set(player, "fef_craft", null);
          // From here on free mode skips the gates, yet an unknown potion name must still be
          // refused.
          FefCrafting.TestFree = true;
          E(Fef("downtime craft potion nothing", Log).StartsWith("fef: no potion"), "a made-up potion was accepted");
        }, 0.2f);

        yield return Step("v238 a scroll of Magic Missile in a day", () =>
        {
          FefCrafting.TestFree = true;
          // Counting first lets the check pass even when the player already carries such scrolls.
          int before = Count(player, FairyMagicItems.ScrollPrefab(FairyAbility.MagicMissile));
          var r = Fef("downtime craft scroll magic missile", Log);
          E(r.StartsWith("Finished: Scroll of Magic Missile"), "the scroll: " + r);
          E(Count(player, FairyMagicItems.ScrollPrefab(FairyAbility.MagicMissile)) == before + 1, "no scroll in the pack");
        }, 0.2f);

        yield return Step("v238 a Potion of Climbing (common, 1 day)", () =>
        {
          FefCrafting.TestFree = true;
          int before = Count(player, "FEF_SRD_PotionClimbing");
          E(Fef("downtime craft potion climbing", Log).StartsWith("Finished"), "the potion didn't finish in a day");
          E(Count(player, "FEF_SRD_PotionClimbing") == before + 1, "no potion in the pack");
        }, 0.2f);

        yield return Step("v238 a Ring of Fire Resistance (rare): 8 days", () =>
        {
          FefCrafting.TestFree = true;
          int before = Count(player, "FEF_SRD_RingFireResistance");
          var r = Fef("downtime craft item ring of fire resistance", Log);
          // The request already spends the first day, so "(1/8)" is expected. Seven more Day calls
          // then finish it: 1 + 7 = 8.
          E(r.Contains("(1/8)"), "a rare item isn't 8 days: " + r);
          // A second request while a project runs must be refused.
          E(Fef("downtime craft potion climbing", Log).Contains("already making"), "two projects at once");
          E(Fef("downtime craft", Log).Contains("1/8"), "the status doesn't show the project");
          string last = "";
          for (int i = 0; i < 7; i++) last = FefCrafting.Day(player, "");
          Log("  " + last);
          E(last.StartsWith("Finished: Ring of Fire Resistance") && Count(player, "FEF_SRD_RingFireResistance") == before + 1, "the ring: " + last);
          E(FefCrafting.Status(player).StartsWith("No crafting project"), "the project lingers");
        }, 0.2f);

        yield return Step("v238 abandon a project", () =>
        {
          FefCrafting.TestFree = true;
          E(Fef("downtime craft item ring of protection", Log).Contains("(1/8)"), "no ring project");
          E(Fef("downtime craft abandon", Log).Contains("set aside"), "couldn't abandon");
          E(FefCrafting.Status(player).StartsWith("No crafting project"), "still crafting");
          E(Fef("downtime craft item ring of regeneration", Log).Contains("(1/16)"), "a very rare item isn't 16 days");
          // Drops the 16-day project so it does not outlive the test.
          FefCrafting.Day(player, "abandon");
        }, 0.2f);

        yield return Step("v238 clean up", () =>
        {
          FefCrafting.TestFree = false;
          CD.Set(player, "fef_craft", craft0); CD.Set(player, "fef_tools", tools0);
          // Removes one of each item that the steps finished, matching the single item each step
          // added. The abandoned rings never finished, so they are not listed.
          foreach (var pf in new[] { FairyMagicItems.ScrollPrefab(FairyAbility.MagicMissile), "FEF_SRD_PotionClimbing", "FEF_SRD_RingFireResistance" })
          { var it = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == pf); if (it != null) player.GetInventory().RemoveItem(it, 1); }
        }, 0.2f);
      }
    }

    /// <summary>#239: campaign progress travels to the recap — the bot reads it off the
    /// footer — and whatever players posted to the inbox is at the table when the DM starts.</summary>
    public static class FefSelfTest239
    {
      static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

      static string Fef(string line, Action<string> Log)
      { var r = FefAdmin.RunForTest(line).Trim(); Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    ")); return r; }

      public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
      {
        // Saved so clean-up can restore the live campaign, or null if there was none.
        RCampaign camp0 = FefRealmPlus.Campaign;

        yield return Step("v239 the recap carries the campaign for the bot's map", () =>
        {
          // Only when no campaign with chapters exists, a placeholder with four chapters is built,
          // the first done and current set to 1, so the tag has something to describe.
          if (FefRealmPlus.Campaign == null || FefRealmPlus.Campaign.Chapters.Count == 0)
          {
            var c = new RCampaign { Seed = "selftest road", Name = "The Selftest Road", Villain = "nobody", Hub = "", Current = 1 };
            for (int i = 0; i < 4; i++) c.Chapters.Add(new RChapter { Realm = "", Title = "Chapter " + (i + 1), Goal = "test", Done = i < 1 });
            FefRealmPlus.Campaign = c;
          }
          string tag = FefPlayByPost.FooterTag();
          Log("  tag: " + tag);
          // Expected shape: "campaign <seed> | level <n> | chapters <count> | at <n>".
          E(tag != null && tag.StartsWith("campaign " + FefRealmPlus.Campaign.Seed + " | level ") && tag.Contains(" | chapters " + FefRealmPlus.Campaign.Chapters.Count + " | at "), "bad tag: " + tag);
          // Walks the recap payload: the embeds list, then its first embed, then that embed's
          // footer dictionary.
          var footer = (Dictionary<string, object>)((Dictionary<string, object>)((List<object>)FefDmRecap.Build("session", -1)["embeds"])[0])["footer"];
          Log("  footer: " + footer["text"]);
          E(((string)footer["text"]).EndsWith(tag), "the recap's footer doesn't carry the campaign");
          // The footer must match this pattern, which captures seed, level, chapter count and
          // position and allows trailing whitespace.
          E(Regex.IsMatch((string)footer["text"], @"campaign (.+?) \| level (\d+) \| chapters (\d+) \| at (\d+)\s*$"), "the bot can't read the footer");
        }, 0.2f);

        yield return Step("v239 play-by-post: the inbox reaches the journal at session start", () =>
        {
          Directory.CreateDirectory(FefPlayByPost.Dir);
          // Two lines of the form timestamp|name|text and one malformed line. The count check
          // below expects 2, so the malformed line must not be delivered.
          File.WriteAllLines(FefPlayByPost.Inbox, new[] {
            "2026-10-16T10:00:00Z|Astrid|I go back to the tavern and ask the keeper about the black ship.",
            "2026-10-16T11:00:00Z|Bjorn|I sharpen my axe and keep watch on the road.",
            "garbage line" });
          int before = FefPlayByPost.Delivered;
          var r = Fef("session start", Log);
          E(FefPlayByPost.Delivered == before + 2, "delivered " + (FefPlayByPost.Delivered - before));
          E(r.Contains("2 messages from the table"), "the DM wasn't told: " + r);
          // Session start must remove the inbox once it has been read.
          E(!File.Exists(FefPlayByPost.Inbox), "the inbox wasn't cleared");
        }, 0.5f);

        yield return Step("v239 ... fef pbp reads them back", () =>
        {
          var r = Fef("pbp", Log);
          E(r.Contains("Astrid: I go back to the tavern") && r.Contains("Bjorn: I sharpen my axe"), "fef pbp: " + r);
          // Ends the session so the next start reads the now missing inbox, which must report no
          // messages.
          Fef("session end", Log);
          E(!(Fef("session start", Log)).Contains("from the table"), "an empty inbox still reported messages");
          Fef("session end", Log);
        }, 0.5f);

        yield return Step("v239 clean up", () =>
        {
          FefRealmPlus.Campaign = camp0;
          // Deletes leftover files matching pbp-read-*.txt and ignores any that cannot be deleted.
          foreach (var f in Directory.GetFiles(FefPlayByPost.Dir, "pbp-read-*.txt")) { try { File.Delete(f); } catch { } }
        }, 0.2f);
      }
    }

  }
