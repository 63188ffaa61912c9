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
      /// Turns a false check into an exception carrying the message, so the step fails and the run
      /// stops at the first failed check.
      /// </summary>
      static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

      /// <summary>
      /// Runs a console line through the admin entry point and logs the command and its indented
      /// reply, so a failure can be traced in the log. The reply comes back trimmed, so StartsWith
      /// checks see no leading whitespace.
      /// </summary>
      static string Fef(string line, Action<string> Log)
      { var r = FefAdmin.RunForTest(line).Trim(); Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    ")); return r; }

      /// <summary>
      /// Adds up stack sizes across every inventory slot holding this prefab. Items with no drop
      /// prefab are skipped rather than dereferenced.
      /// </summary>
      static int Count(Player p, string prefab) =>
        p.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

      public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
      {
        // Keeps the player's own crafting project and tool list so the clean-up step can put them
        // back after the run.
        var craft0 = CD.Get(player, "fef_craft", null);
        var tools0 = CD.Get(player, "fef_tools", null);

        // The gate checks must run with TestFree off, or the kit and coin costs are never checked.
        // The step turns it back on before it ends.
        yield return Step("v238 the gates: a kit to brew, coins for materials", () =>
        {
          CD.Set(player, "fef_craft", null);
          FefCrafting.TestFree = false;
          CD.Set(player, "fef_tools", "");
          // A player who already has either kit can't show the refusal, so the no-kit check only
          // runs when neither is owned.
          if (!FefTools.Has(player, "herbalism kit") && !FefTools.Has(player, "alchemist's supplies"))
            E(Fef("downtime craft potion climbing", Log).Contains("herbalism kit"), "brewed without a kit");
          CD.Set(player, "fef_tools", "herbalism kit");
          int coins = FenringTalk.CountCoins(player);
          var poor = Fef("downtime craft potion heroism", Log);
          // The coin check only applies below 500 coins. A richer player may brew, and then the
          // project this call starts is cleared on the next line.
          if (coins < 500) E(poor.Contains("coins"), "brewed without the coins (" + coins + ")");
          // Clears any project the heroism attempt may have started, so the unknown-potion check
          // isn't refused with "already making".
          CD.Set(player, "fef_craft", null);
          FefCrafting.TestFree = true;
          E(Fef("downtime craft potion nothing", Log).StartsWith("fef: no potion"), "a made-up potion was accepted");
        }, 0.2f);

        yield return Step("v238 a scroll of Magic Missile in a day", () =>
        {
          FefCrafting.TestFree = true;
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
          // A rare item takes 8 days, and the first day counts at once. That is why the reply
          // reads "(1/8)" and seven more days finish it.
          E(r.Contains("(1/8)"), "a rare item isn't 8 days: " + r);
          // Only one project can run at a time. A second craft request is refused while the ring
          // is still in progress.
          E(Fef("downtime craft potion climbing", Log).Contains("already making"), "two projects at once");
          E(Fef("downtime craft", Log).Contains("1/8"), "the status doesn't show the project");
          string last = "";
          // Day 1 was spent when the project began, so 1 + 7 = 8 days brings it to "Finished".
          // Only the reply from the last day is checked.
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
          // A very rare item takes 16 days. This project is never finished; the next line abandons
          // it so nothing is left open.
          E(Fef("downtime craft item ring of regeneration", Log).Contains("(1/16)"), "a very rare item isn't 16 days");
          FefCrafting.Day(player, "abandon");
        }, 0.2f);

        yield return Step("v238 clean up", () =>
        {
          FefCrafting.TestFree = false;
          // Puts back the values saved at the start, including null when the player had no
          // project.
          CD.Set(player, "fef_craft", craft0); CD.Set(player, "fef_tools", tools0);
          // Takes back one of each test product. These are the items the steps added, so a stack
          // the player already had is only reduced by one.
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
        // Keeps the live campaign so the clean-up step can restore it, even when this step swaps
        // in a throwaway one.
        RCampaign camp0 = FefRealmPlus.Campaign;

        yield return Step("v239 the recap carries the campaign for the bot's map", () =>
        {
          // The footer tag needs at least one chapter. An empty or missing campaign is replaced
          // with a four-chapter one where only the first chapter is done.
          if (FefRealmPlus.Campaign == null || FefRealmPlus.Campaign.Chapters.Count == 0)
          {
            var c = new RCampaign { Seed = "selftest road", Name = "The Selftest Road", Villain = "nobody", Hub = "", Current = 1 };
            for (int i = 0; i < 4; i++) c.Chapters.Add(new RChapter { Realm = "", Title = "Chapter " + (i + 1), Goal = "test", Done = i < 1 });
            FefRealmPlus.Campaign = c;
          }
          string tag = FefPlayByPost.FooterTag();
          Log("  tag: " + tag);
          E(tag != null && tag.StartsWith("campaign " + FefRealmPlus.Campaign.Seed + " | level ") && tag.Contains(" | chapters " + FefRealmPlus.Campaign.Chapters.Count + " | at "), "bad tag: " + tag);
          // Reads embeds[0].footer.text out of the recap payload. The casts follow the payload's
          // shape of nested dictionaries and lists.
          var footer = (Dictionary<string, object>)((Dictionary<string, object>)((List<object>)FefDmRecap.Build("session", -1)["embeds"])[0])["footer"];
          Log("  footer: " + footer["text"]);
          E(((string)footer["text"]).EndsWith(tag), "the recap's footer doesn't carry the campaign");
          // The same pattern the bot uses to read progress from the footer. The text must end in
          // "at <number>", with only whitespace allowed after it.
          E(Regex.IsMatch((string)footer["text"], @"campaign (.+?) \| level (\d+) \| chapters (\d+) \| at (\d+)\s*$"), "the bot can't read the footer");
        }, 0.2f);

        yield return Step("v239 play-by-post: the inbox reaches the journal at session start", () =>
        {
          Directory.CreateDirectory(FefPlayByPost.Dir);
          // Two well-formed lines (time|name|text) and one malformed line. Only the two
          // well-formed lines may count as delivered.
          File.WriteAllLines(FefPlayByPost.Inbox, new[] {
            "2026-10-16T10:00:00Z|Astrid|I go back to the tavern and ask the keeper about the black ship.",
            "2026-10-16T11:00:00Z|Bjorn|I sharpen my axe and keep watch on the road.",
            "garbage line" });
          int before = FefPlayByPost.Delivered;
          var r = Fef("session start", Log);
          E(FefPlayByPost.Delivered == before + 2, "delivered " + (FefPlayByPost.Delivered - before));
          E(r.Contains("2 messages from the table"), "the DM wasn't told: " + r);
          // Delivery removes the inbox file. If it stayed, the next session start would deliver
          // the same messages again.
          E(!File.Exists(FefPlayByPost.Inbox), "the inbox wasn't cleared");
        }, 0.5f);

        yield return Step("v239 ... fef pbp reads them back", () =>
        {
          var r = Fef("pbp", Log);
          E(r.Contains("Astrid: I go back to the tavern") && r.Contains("Bjorn: I sharpen my axe"), "fef pbp: " + r);
          // Ends the session before starting a new one, so the empty-inbox check runs on a fresh
          // session start.
          Fef("session end", Log);
          E(!(Fef("session start", Log)).Contains("from the table"), "an empty inbox still reported messages");
          Fef("session end", Log);
        }, 0.5f);

        yield return Step("v239 clean up", () =>
        {
          FefRealmPlus.Campaign = camp0;
          // Deletes the read-back copies left by delivery. A failed delete is ignored so clean-up
          // still runs to the end.
          foreach (var f in Directory.GetFiles(FefPlayByPost.Dir, "pbp-read-*.txt")) { try { File.Delete(f); } catch { } }
        }, 0.2f);
      }
    }

    /// <summary>#240: duels — initiative, no one else joins in, bets, and walking away at 1 health.</summary>
    public static class FefSelfTest240
    {
      static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

      static string Fef(string line, Action<string> Log)
      { var r = FefAdmin.RunForTest(line).Trim(); Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    ")); return r; }

      public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
      {
        // Keeps the player's god mode so it can be restored. God mode stays on during the test so
        // the boars can't kill the player.
        bool god0 = player.InGodMode();
        Character foe = null, onlooker = null;

        yield return Step("v240 a boar takes up the challenge", () =>
        {
          player.SetGodMode(true);
          var pre = ZNetScene.instance.GetPrefab("Boar");
          foe = UnityEngine.Object.Instantiate(pre, player.transform.position + player.transform.forward * 3f, Quaternion.identity).GetComponent<Character>();
          // The onlooker stands 9 m behind the player and the foe 3 m ahead. "duel boar" should
          // pick the near one, so the onlooker stays out of the duel.
          onlooker = UnityEngine.Object.Instantiate(pre, player.transform.position - player.transform.forward * 9f, Quaternion.identity).GetComponent<Character>();
          // 300 health each, so the test's 1-point blows never kill them. Hunting is turned off so
          // the boars don't start fights on their own.
          foreach (var c in new[] { foe, onlooker }) { c.SetMaxHealth(300f); c.SetHealth(300f); c.GetBaseAI()?.SetHuntPlayer(false); }
        }, 0.5f);

        yield return Step("v240 ... the duel is on", () =>
        {
          int before = FefDuel.Started;
          var r = Fef("duel boar", Log);
          E(FefDuel.Started == before + 1 && FefDuel.Duelling(player, foe) && FefDuel.Duelling(foe, player), "no duel: " + r);
          E(!FefDuel.InDuel(onlooker), "the onlooker was dragged in");
          E(r.Contains("initiative"), "no initiative rolled: " + r);
          // Whether the player won initiative is stored on the player's ZDO. If the foe went
          // first, the player's first blow has to wait.
          bool youFirst = player.m_nview.GetZDO().GetBool("fef_duel_first", false);
          bool theirFirst = FefDuel.Allows(foe, Blow(player, foe, 1f));
          Log("  you strike first: " + youFirst + "; a blow at once lands: " + theirFirst);
          // A blow made at once lands only if the player strikes first. The step's 3.5 s delay
          // covers the wait before the next step.
          E(theirFirst == youFirst, "the first blow's wait is wrong (first " + youFirst + ", landed " + theirFirst + ")");
          E(Fef("duel status", Log).Contains("against"), "the status doesn't show the duel");
        }, 3.5f);

        yield return Step("v240 no one else joins in", () =>
        {
          E(FefDuel.Allows(foe, Blow(player, foe, 1f)), "after the wait the blow still didn't land");
          int blocked = FefDuel.Blocked;
          E(!FefDuel.Allows(onlooker, Blow(player, onlooker, 1f)), "a duellist hurt an onlooker");
          E(!FefDuel.Allows(player, Blow(onlooker, player, 1f)), "an onlooker hurt a duellist");
          // Only the two blows between a duellist and the onlooker count as blocked, so the
          // counter must rise by exactly 2.
          E(FefDuel.Blocked == blocked + 2, "blocked " + (FefDuel.Blocked - blocked));
          // A zero-damage blow is enough to show the duelling boar can't touch the onlooker
          // either.
          E(!FefDuel.Allows(onlooker, Blow(foe, onlooker, 0f)), "the duelling boar hurt the onlooker");
        }, 0.2f);

        yield return Step("v240 bets pay double", () =>
        {
          E(Fef("duel bet boar 10", Log).Contains("don't bet on their own"), "a duellist bet on their own fight");
          FefDuel.AddBet("Astrid", player.GetPlayerName(), 30, 0);
          FefDuel.AddBet("Bjorn", "Boar", 20, 0);
          // The pot is 30 + 20 = 50. The last argument to AddBet is 0 in every call here.
          E(FefDuel.Pot == 50, "the pot is " + FefDuel.Pot);
        }, 0.2f);

        yield return Step("v240 a killing blow: the boar yields at 1 health", () =>
        {
          // Reads Yields without using it. The value is discarded and only the read happens.
          _ = FefDuel.Yields;
          // 5000 damage is far beyond 300 health. The duel should stop the boar at 1 health and
          // end there instead of letting it die.
          foe.Damage(Blow(player, foe, 5000f));
        }, 0.5f);

        yield return Step("v240 ... the winner, and the bets settled", () =>
        {
          Log("  " + FefDuel.LastLine + "; boar health " + foe.GetHealth().ToString("0.0") + ", dead " + foe.IsDead());
          // Allows up to 1.5 so the check doesn't depend on exactly how the health is rounded.
          E(!foe.IsDead() && foe.GetHealth() <= 1.5f && foe.GetHealth() > 0f, "the boar wasn't left at 1 health");
          E(FefDuel.LastWinner == player.GetPlayerName(), "the winner is " + FefDuel.LastWinner);
          E(!FefDuel.InDuel(player) && !FefDuel.InDuel(foe), "the duel didn't end");
          E(FefDuel.Pot == 0, "the pot wasn't settled");
          E(FefDuel.Allows(onlooker, Blow(player, onlooker, 1f)), "after the duel, ordinary fighting is still blocked");
        }, 0.2f);

        yield return Step("v240 ... the settlement pays the winners' backers double", () =>
        {
          FefDuel.AddBet("Astrid", player.GetPlayerName(), 30, 0);
          FefDuel.AddBet("Bjorn", "Boar", 20, 0);
          var paid = FefDuel.Settle(player.GetPlayerName());
          Log("  paid: " + string.Join(", ", paid.Select(kv => kv.Key + " " + kv.Value).ToArray()));
          // Only the winner's backer is paid, at double: Astrid's 30 becomes 60. Bjorn's bet on
          // the boar pays nothing.
          E(paid.Count == 1 && paid.TryGetValue("Astrid", out int n) && n == 60, "the payout is wrong");
        }, 0.2f);

        yield return Step("v240 clean up", () =>
        {
          // Either boar may already be gone, so the view is checked before destroying it to avoid
          // a destroy on an invalid object.
          foreach (var c in new[] { foe, onlooker })
            if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
          // Clears the player's duel partner so no duel state carries past the test.
          player.m_nview.GetZDO().Set("fef_duel_vs", "");
          player.SetGodMode(god0);
        }, 0.2f);
      }

      static HitData Blow(Character from, Character to, float dmg)
      {
        // A blunt hit aimed at the target's centre, pointing from attacker to target. The attacker
        // is recorded so the duel can tell who struck.
        var h = new HitData { m_point = to.GetCenterPoint(), m_dir = (to.transform.position - from.transform.position).normalized };
        h.m_damage.m_blunt = dmg; h.SetAttacker(from); return h;
      }
    }

    /// <summary>#241: spell slots for hirelings — the compendium's per-class cantrips-and-slots
    /// tables, spell levels by the caster's level, a levelled spell in place of a cantrip
    /// — and Bless, so a batch of hires blesses the party once.</summary>
    public static class FefSelfTest241
    {
      static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

      public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
      {
        bool god0 = player.InGodMode();
        var hired = new List<FefHireling>();
        var foes = new List<Character>();

        yield return Step("v241 the slot tables", () =>
        {
          // Each array is slots per spell level 1 to 5. A level 5 wizard has 4/3/2 and nothing
          // above 3rd level.
          E(FefCompanionSpells.Slots("Wizard", 5).SequenceEqual(new[] { 4, 3, 2, 0, 0 }), "wizard 5: " + string.Join(",", FefCompanionSpells.Slots("Wizard", 5).Select(x => x.ToString()).ToArray()));
          E(FefCompanionSpells.Slots("Wizard", 9).SequenceEqual(new[] { 4, 3, 3, 3, 1 }), "wizard 9");
          E(FefCompanionSpells.Slots("Paladin", 5).SequenceEqual(new[] { 4, 2, 0, 0, 0 }), "paladin 5");
          E(FefCompanionSpells.Slots("Paladin", 1).Sum() == 0, "a level 1 paladin has slots");
          // Warlock slots all sit at a single level; at level 5 that is two 3rd-level slots.
          E(FefCompanionSpells.Slots("Warlock", 5).SequenceEqual(new[] { 0, 0, 2, 0, 0 }), "warlock 5");
          E(FefCompanionSpells.Slots("Fighter", 20).Sum() == 0, "a fighter has slots");
        }, 0.1f);

        FefHireling wiz = null, cleric = null, sorc = null;
        Vector3 front = Vector3.zero;
        yield return Step("v241 hire a wizard, a cleric and a sorcerer; greydwarfs gather ahead", () =>
        {
          player.SetGodMode(true);
          var fwd = player.transform.forward; var right = player.transform.right;
          wiz = Hire(player, "Testa Wizard", "Wizard", 9, player.transform.position - fwd * 2f + right * 2f);
          cleric = Hire(player, "Testa Cleric", "Cleric", 5, player.transform.position - fwd * 2f - right * 2f);
          sorc = Hire(player, "Testa Sorcerer", "Sorcerer", 3, player.transform.position - fwd * 3f);
          hired.AddRange(new[] { wiz, cleric, sorc });
          front = player.transform.position + fwd * 12f;
          var pre = ZNetScene.instance.GetPrefab("Greydwarf");
          for (int i = 0; i < 3; i++)
          {
            var f = UnityEngine.Object.Instantiate(pre, front + right * (i - 1) * 1.5f, Quaternion.identity).GetComponent<Character>();
            f.SetMaxHealth(400f); f.SetHealth(400f);
            foes.Add(f);
          }
        }, 2.5f);

        yield return Step("v241 the wizard: Cone of Cold, then Fireball, on the crowd", () =>
        {
          E(wiz.IsOwner, "not the wizard's owner");
          // Refills the slots first, so earlier fights can't leave the wizard short.
          foreach (var h in hired) FefCompanionSpells.Refresh(h);
          foreach (var f in foes) f.SetHealth(f.GetMaxHealth());
          float before = foes.Sum(c => c.GetHealth());
          int cold = FefCompanionSpells.Left(wiz, 5), fire = FefCompanionSpells.Left(wiz, 3);
          Log("  the wizard is level " + wiz.Level + ": " + FefCompanionSpells.SlotText(wiz));
          E(cold >= 1, "a level " + wiz.Level + " wizard without a 5th-level slot");
          // Spends every 5th-level slot but the last, so the next cast should use the last one and
          // leave the count at zero.
          for (int i = 1; i < cold; i++) FefCompanionSpells.TryCast(wiz, foes[1], false, true); // spend the rest, as a fight would
          E(FefCompanionSpells.TryCast(wiz, foes[1], false, true), "no spell at a crowd");
          Log("  " + FefCompanionSpells.LastCast);
          E(FefCompanionSpells.LastCast.Contains("Cone of Cold") && FefCompanionSpells.Left(wiz, 5) == 0, "not Cone of Cold while 5th-level slots last");
          E(FefCompanionSpells.TryCast(wiz, foes[1], false, true), "no second spell");
          Log("  " + FefCompanionSpells.LastCast);
          // Once the 5th-level slots are gone the choice drops to Fireball, which uses exactly one
          // 3rd-level slot.
          E(FefCompanionSpells.LastCast.Contains("Fireball") && FefCompanionSpells.Left(wiz, 3) == fire - 1, "not Fireball once the 5th-level slots are gone");
          float after = foes.Sum(c => c.GetHealth());
          Log("  the crowd's health " + before.ToString("0") + " -> " + after.ToString("0"));
          // Two area spells on three greydwarfs at 400 health each should take off more than 20
          // health in total.
          E(after < before - 20f, "the spells did no harm");
        }, 0.3f);

        yield return Step("v241 ... Magic Missile on a lone tough foe", () =>
        {
          // Moves two greydwarfs 30 m away so only one target is in range, which should lead to a
          // single-target spell.
          for (int i = 0; i < 2; i++) foes[i].transform.position += player.transform.right * 30f; // only one stood close
          E(FefCompanionSpells.TryCast(wiz, foes[2], false, true), "no spell at a lone foe");
          Log("  " + FefCompanionSpells.LastCast);
          E(FefCompanionSpells.LastCast.Contains("Magic Missile"), "not Magic Missile");
        }, 0.3f);

        yield return Step("v241 the cleric blesses the party", () =>
        {
          bool before = FairyTraits.BlessedBy(player);
          E(FefCompanionSpells.TryCast(cleric, foes[2], false, true), "the cleric cast nothing");
          Log("  " + FefCompanionSpells.LastCast + "; blessed before " + before + ", after " + FairyTraits.BlessedBy(player));
          E(FefCompanionSpells.LastCast.Contains("Bless") && FairyTraits.BlessedBy(player), "the player isn't blessed");
          // Bless is cast once per fight. A second cast may happen, but it must not be Bless
          // again.
          E(!FefCompanionSpells.TryCast(cleric, foes[2], false, true) || !FefCompanionSpells.LastCast.Contains("Bless"), "blessed twice in one fight");
        }, 0.3f);

        yield return Step("v241 the sorcerer's turn: Chromatic Orb instead of a cantrip", () =>
        {
          int casts = FefCompanionSpells.Casts;
          E(sorc.CastCantripAt(foes[2]), "the sorcerer's action failed");
          Log("  " + FefCompanionSpells.LastCast);
          // Casts must rise by exactly one, showing the cantrip action was replaced by one
          // levelled spell and not added to.
          E(FefCompanionSpells.Casts == casts + 1 && FefCompanionSpells.LastCast.Contains("Chromatic Orb"), "the action wasn't a levelled spell");
        }, 0.3f);

        yield return Step("v241 a long rest gives the slots back", () =>
        {
          FefCompanionSpells.OnLongRest(player);
          Log("  wizard: " + FefCompanionSpells.SlotText(wiz));
          var full = FefCompanionSpells.Slots(wiz.Class, wiz.Level);
          // After a long rest, every level from 1 to 5 is back to the table value. full is indexed
          // from 0, so level l is full[l - 1].
          E(Enumerable.Range(1, 5).All(l => FefCompanionSpells.Left(wiz, l) == full[l - 1]), "slots not back");
          E(!FairyTraits.BlessedBy(player) || !FefCompanionSpells.BlessCovers(player), "the bless outlived the rest");
        }, 0.3f);

        yield return Step("v241 clean up", () =>
        {
          foreach (var f in foes)
            if (f != null && f.m_nview != null && f.m_nview.IsValid()) ZNetScene.instance.Destroy(f.gameObject);
          foreach (var h in hired)
            if (h != null && h.View != null && h.View.IsValid()) ZNetScene.instance.Destroy(h.gameObject);
          player.SetGodMode(god0);
        }, 0.5f);
      }

      static FefHireling Hire(Player p, string name, string cls, int lvl, Vector3 at)
      {
        var h = FefHire.Spawn(p, new HireSpec { Name = name, Race = "Human", Class = cls }, at, at).GetComponent<FefHireling>();
        // The level is set on the ZDO after spawning, so the slot tables use the test level and
        // not the level chosen at spawn.
        h.View.GetZDO().Set(FefHire.ZLevel, lvl);
        h.Ai.SetFollowTarget(null);
        // The hirelings stay put and don't attack, so they cast only when the test asks and the
        // greydwarfs' health is left alone.
        var s = h.Settings; s.Stay = true; s.Aggro = HireAggro.Passive; h.SaveSettings(s);
        return h;
      }
    }
  }
