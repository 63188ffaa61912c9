/*
 * Runs the v133 self test as a chain of steps: each `Step(...)` call yields a runner object that
 * performs an action and then waits the given number of seconds, and `Run` just forwards the
 * `Steps` sequence. The steps first check rules in memory: realm town layouts against realmgen.js
 * reference values, poker and blackjack scoring, and NPC-only hands on throwaway `GTable`s. They
 * then drive a live table through `FefGames`, build and enter realms through console commands,
 * test flight during combat and test companions. Locals captured by the lambdas (`key`,
 * `coinsBefore`, `table`, `flight`, `h`) carry state between steps, so the steps must run in the
 * order they are yielded. `RunSubclassTab` is a separate sequence that checks the character
 * sheet's Subclass tab and restores the player's class and subclass afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
  // v133 - the pretty town realms and the real games at the tavern:
  //   * realm town layouts match realmgen.js (reference counts and sums,
  //     buildings can't cross),
  //   * the tavern has a card table with six seats, the folk sit down,
  //   * poker hands rank right, every table game's NPCs play hands to a
  //     showdown with no coins appearing or vanishing,
  //   * you sit at a table like any card game (buy-in out of the pack), play a
  //     hand or two, swap the game to blackjack and play again, stand up and
  //     get your stack back,
  //   * a tavern to test at (kind=tavern), into it, sit down, look around.
  // Uses only the debug console and the sim.
  public static class FefSelfTest133
  {
    /// <summary>
    /// Failing a step works by throwing. A false check throws with its message, so any check after
    /// it in the same step lambda is skipped.
    /// </summary>
    private static void E(bool ok, string what)
    {
      if (!ok) throw new Exception(what);
    }

    /// <summary>
    /// Sends one console line through `FefAdmin.RunForTest` and logs the command with its reply,
    /// indenting every reply line by four spaces so multi-line replies stay grouped under the
    /// command. The trimmed reply is returned so callers can test it, for example with
    /// `Contains("Built realm")`.
    /// </summary>
    private static string Fef(string line, Action<string> Log)
    {
      string r = FefAdmin.RunForTest(line).Trim();
      Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
      return r;
    }

    /// <summary>
    /// Looks the prefab up by name and returns null if it isn't registered. It places the object
    /// `dist` metres in front of the player and half a metre up, turned to face the player. The
    /// returned `Character` may itself be null if the prefab has no such component.
    /// </summary>
    private static Character Spawn(Player player, string prefab, float dist)
    {
      GameObject go2 = ZNetScene.instance.GetPrefab(prefab);
      if (go2 == null) return null;
      Vector3 p = player.transform.position + player.transform.forward * dist;
      return UnityEngine.Object.Instantiate(go2,
        p + Vector3.up * 0.5f, Quaternion.LookRotation(player.transform.position - p)).GetComponent<Character>();
    }

    /// <summary>
    /// Moves the player by setting both the transform and the rigidbody, and zeroes the velocity so
    /// earlier motion doesn't carry the player away from the new spot.
    /// </summary>
    private static void Move(Player p, Vector3 pos)
    {
      p.transform.position = pos;
      var b = p.m_body;
      if (b != null) { b.position = pos; b.linearVelocity = Vector3.zero; }
    }

    // ------------------------------------------------------------------
    // The "Subclass" tab on the character sheet (client only), v133.
    // ------------------------------------------------------------------

    public static IEnumerator RunSubclassTab(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
      // Screenshots go to `fef-photos` under the BepInEx root. `CreateDirectory` does nothing if
      // the folder already exists.
      string dir = Path.Combine(Paths.BepInExRootPath, "fef-photos");
      Directory.CreateDirectory(dir);
      // The current class and stored subclass are read first so the tidy-up step can put them
      // back.
      string cls0 = PlayerClass.Get(player);
      string sub0 = Subclass.GetStored(player);

      yield return Step("subclass: be a Ranger", () =>
      {
        // The tab check below counts rows against `SubclassDefs.ForClass("Ranger")`, so the player
        // has to be a Ranger for the counts to line up.
        PlayerClass.Set(player, "Ranger");
        Subclass.Set(player, null);
      }, 0.5f);

      yield return Step("subclass picker: opens", () =>
      {
        // If the picker is already open, one toggle closes it first, so the next toggle is sure to
        // open it.
        if (FairySubclassPicker.IsOpen) FairySubclassPicker.Toggle();
        FairySubclassPicker.Toggle();
        E(FairySubclassPicker.IsOpen, "picker didn't open");
        // The picker also has to register with the Esc guard; otherwise pressing Esc would open
        // the game menu on top of it.
        E(FefEscGuard.AnyWindowOpen, "Esc guard doesn't know the picker is open (Esc would open the game menu)");
      }, 0.5f);
      yield return Step("subclass picker: closes", () =>
      {
        FairySubclassPicker.Toggle();
        E(!FairySubclassPicker.IsOpen, "picker didn't close");
      }, 0.3f);

      yield return Step("subclass tab: open the sheet", () =>
      {
        // The inventory is hidden and the sheet panel deactivated first, so `ToggleForLocalPlayer`
        // opens the sheet instead of closing it. The 1.2 s wait gives the sheet time to appear.
        InventoryGui.instance?.Hide();
        GameObject sheet = FairyCharacterSheetPanel.PanelObject;
        if (sheet != null && sheet.activeSelf) sheet.SetActive(false);
        FairyCharacterSheetGui.ToggleForLocalPlayer();
      }, 1.2f);

      // `expect` is computed when the enumerator reaches this line, which is after the
      // sheet-opening step has been yielded.
      int expect = SubclassDefs.ForClass("Ranger").Count();
      yield return Step("subclass tab: shows the Ranger's subclasses", () =>
      {
        // Returns the first row's name and reports the row count, whether the tab root or footer
        // is shown, and the status text through its out parameters.
        string first = FairyCharacterSheetPanel.SelfTestSubclassTab(player, out int rows, out bool footer, out string status);
        Log("    rows " + rows + "/" + expect + ", first \"" + first + "\", footer " + footer);
        // `status` may be null. Newlines are replaced with " | " so the whole status fits on one
        // log line.
        Log("    status: " + (status ?? "").Replace("\n", " | "));
        E(rows == expect, "expected " + expect + " rows, saw " + rows);
        E(footer, "Subclass tab root/footer not shown");
        E(first == SubclassDefs.ForClass("Ranger").First().Name, "first row isn't the first Ranger subclass");
        E(!string.IsNullOrEmpty(status) && status.Contains("Ranger"), "status text missing");
      }, 0.6f);

      yield return Step("subclass tab: click a row", () =>
      {
        // Clicking row index 1, the second row, must return the id of the second Ranger subclass
        // in `SubclassDefs` order. `ElementAt(1)` throws if the Ranger has fewer than two
        // subclasses.
        string pickId = FairyCharacterSheetPanel.SelfTestClickSubclass(player, 1);
        E(pickId == SubclassDefs.ForClass("Ranger").ElementAt(1).Id,
          "row 1 didn't select " + SubclassDefs.ForClass("Ranger").ElementAt(1).Id + " (got " + pickId + ")");
        ScreenCapture.CaptureScreenshot(Path.Combine(dir, "v133_subclass_tab.png"));
      }, 1.0f);

      yield return Step("subclass tab: tidy up", () =>
      {
        // The second toggle closes the sheet. The class and subclass saved at the start are then
        // restored.
        FairyCharacterSheetGui.ToggleForLocalPlayer();
        InventoryGui.instance?.Hide();
        PlayerClass.Set(player, cls0);
        Subclass.Set(player, sub0);
      }, 0.5f);
    }

    // ------------------------------------------------------------------
    // Steps - registered with RunMod from the client's self test.
    // ------------------------------------------------------------------

    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
      // `Steps` is an iterator, so each step's setup code runs only when the runner resumes after
      // the previous yield.
      foreach (object step in Steps(player, Step, Log))
        yield return step;
    }

    // One move: opens a hand with fresh NPCs if we're between hands, lets
    // whoever's up act (NPCs by their rule, anyone else by check/call), and
    // pays out when a hand is at showdown. Throws on a game error.
    private static void SimStep(GTable t)
    {
      // "show" or "idle" means no hand is running. Every seated hand, the board, the pot and the
      // banner are reset before `FillNpcs` tops up the NPCs, so the money total can change here.
      // The method returns right after dealing, and the next call makes the first move.
      if (t.Phase == "show" || t.Phase == "idle")
      {
        // A fresh hand: new cards, NPCs filled back up.
        t.Phase = "idle";
        foreach (int i in t.Occupied()) t.S[i].ClearHand();
        t.Board.Clear();
        t.Pot = 0;
        t.Banner = "";
        GRules.FillNpcs(t);
        string e = GRules.StartHand(t);
        if (e != null) throw new Exception("couldn't start a hand: " + e);
        return;
      }

      // A negative `Turn` means no seat is waiting to act. `NextAt` is set to 0 before
      // `SimAdvance` moves the table on, and nobody acts in this call.
      if (t.Turn < 0) { t.NextAt = 0f; GRules.SimAdvance(t); return; }

      int who = t.Turn;
      // `NpcAct` chooses a move string for whichever seat is up, human or NPC, and `Act` applies
      // it. A non-null error throws with the seat name, the move, the game and the phase.
      string say = GRules.NpcAct(t, who);
      string err = GRules.Act(t, who, say, true);
      if (err != null) throw new Exception(t.S[who].Name + " tried \"" + say + "\" in " + t.Game + " (" + t.Phase + "): " + err);
    }

    // The four corners of a pretty structure in the x-z plane (the realm
    // placer's convention).
    private static Vector2[] Corners(RStruct s)
    {
      // `Rot` is in degrees, negated and converted to radians. Each corner's local offset (±W/2,
      // ±D/2) is rotated to x = X + lx·cos + lz·sin, z = Z − lx·sin + lz·cos. For example, with W
      // 4, D 2, Rot 90 at the origin, the corner (2, −1) lands at (1, 2).
      double a = -s.Rot * Math.PI / 180.0;
      double cos = Math.Cos(a), sin = Math.Sin(a);
      var pts = new Vector2[4];
      int k = 0;
      // The four sign pairs run around the rectangle in order, so consecutive points form its
      // edges, which `Overlap` depends on.
      foreach (int[] sg in new[] { new[] { -1, -1 }, new[] { 1, -1 }, new[] { 1, 1 }, new[] { -1, 1 } })
      {
        double lx = sg[0] * s.W / 2.0, lz = sg[1] * s.D / 2.0;
        pts[k++] = new Vector2((float)(s.X + lx * cos + lz * sin), (float)(s.Z - lx * sin + lz * cos));
      }
      return pts;
    }
    /// <summary>
    /// Separating-axis test on two rotated rectangles. For each of the eight edges (four per
    /// rectangle), the edge normal is used as an axis and every corner of both rectangles is
    /// projected onto it.
    /// </summary>
    private static bool Overlap(RStruct a, RStruct b)
    {
      var ca = Corners(a);
      var cb = Corners(b);
      foreach (var poly in new[] { ca, cb })
      {
        for (int i = 0; i < 4; i++)
        {
          var edge = poly[(i + 1) % 4] - poly[i];
          var ax = new Vector2(-edge.y, edge.x);
          float mina = Enumerable.Min(ca, v => Vector2.Dot(v, ax)), maxa = Enumerable.Max(ca, v => Vector2.Dot(v, ax));
          float minb = Enumerable.Min(cb, v => Vector2.Dot(v, ax)), maxb = Enumerable.Max(cb, v => Vector2.Dot(v, ax));
          // Intervals that are apart, or that overlap by less than 0.01 in projected units, count
          // as separated, so buildings that only touch are not reported.
          if (maxa < minb + 0.01f || maxb < mina + 0.01f) return false;
        }
      }
      // Reached only when none of the eight axes separates the two shapes.
      return true;
    }

    // Every coin accounted for: seated stacks + the pot + the carry.
    private static int Money(GTable t)
    { return t.S.Where(s => !s.Empty).Sum(s => s.Stack) + t.Pot + t.Carry; }

    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
      // The combat mode as it was, to put it back at the end.
      bool oldOn = FefCombat.Enabled.Value, oldEvery = FefCombat.Everywhere.Value;

      yield return Step("v133 town layouts match realmgen.js; no buildings overlap", () =>
      {
        // (spec, site, buildings, yards, and a checksum of the placement - the
        // realmgen.js reference values)
        var refs = new[] {
          new object[] { "par-grid", "market", 122, 5, -94.39 },
          new object[] { "par-harbour", "port", 63, 4, 4574.86 },
          new object[] { "par-terrace", "mining", 25, 0, -538.89 },
          new object[] { "par-bridge", "bridgetown", 86, 4, 1117.19 },
          new object[] { "par-radial", "templetown", 57, 0, -148.76 },
          new object[] { "par-road", "farming", 23, 0, 59.18 },
          new object[] { "par-cross", "crossroads", 31, 0, 451.07 },
        };
        // Mismatches are collected so that every spec is generated and logged before a single
        // failure names them all.
        var bad = new List<string>();
        foreach (var c in refs)
        {
          // Each reference row gives the seed spec, the `site` option, the expected building and
          // yard counts, and the checksum.
          var r = FefRealmGen.Generate((string)c[0], new Dictionary<string, string> { ["site"] = (string)c[1] }, 5);
          var structs = r.Layout.Structs;
          int yards = r.Layout.Decor.Count(d => d.T == "yard");
          // Checksum = Σ(X + 3·Z + 0.01·Rot). Weighting Z and `Rot` differently from X means
          // swapped coordinates or changed rotations move the sum, not just moved buildings.
          double sum = structs.Sum(s => s.X + s.Z * 3.0 + s.Rot * 0.01);
          Log("  " + c[0] + ": " + structs.Count + " buildings, " + yards + " yards, sum " + sum.ToString("0.00"));
          // Both counts must match exactly, and the sum must be within 0.05 of the reference.
          if (structs.Count != (int)c[2] || yards != (int)c[3] || Math.Abs(sum - (double)c[4]) > 0.05)
            bad.Add(c[0] + " (want " + c[2] + "/" + c[3] + "/" + c[4] + ")");
        }
        E(bad.Count == 0, "differs from realmgen.js: " + string.Join(", ", bad));

        // Buildings never cross one another (road pieces and wells aside).
        int pairs = 0;
        var over = new List<string>();
        // Every site is generated with four seeds, "ov0" to "ov3". Each layout is checked pair by
        // pair, which is n(n−1)/2 tests for n buildings.
        foreach (RSite site in FefRealmData.Sites)
          for (int seedN = 0; seedN < 4; seedN++)
          {
            var structs = FefRealmGen.Generate("ov" + seedN, new Dictionary<string, string> { ["site"] = site.Id }, 5).Layout.Structs;
            // Fields, ghosts and the bridge, dock, well, stones and wreck modules are left out of
            // the overlap test. Every other structure counts as a building.
            var real = structs.Where(s => !s.Field && !s.Ghost && s.Module != "bridge" && s.Module != "dock"
                                          && s.Module != "well" && s.Module != "stones" && s.Module != "wreck").ToList();
            for (int i = 0; i < real.Count; i++)
              for (int j = i + 1; j < real.Count; j++)
              {
                pairs++;
                if (Overlap(real[i], real[j]))
                  over.Add(site.Id + "/ov" + seedN + ": " + (real[i].Label ?? real[i].Module) + " x " + (real[j].Label ?? real[j].Module));
              }
          }
        // Only the first eight overlaps are named in the log; the count covers all of them.
        Log("  " + pairs + " building pairs checked; " + over.Count + " overlap" + (over.Count > 0 ? ": " + string.Join("; ", over.Take(8)) : ""));
        E(over.Count == 0, over.Count + " overlapping buildings");
      }, 0.1f);

      yield return Step("v133 realm spots sit where the terrain keeps its own biome (not Deep North / Ashlands)", () =>
      {
        // Three rules apply: at least 48 spots, none for which `OddRegion` with argument 900 is
        // true, and every pair at least 1349 m apart (the message rounds this to 1.35 km). The
        // spacing check compares every pair of spots.
        var spots = FefRealmBuild.SafeSpots();
        Log("  " + spots.Count + " spots; first " + string.Join(", ", spots.Take(4).Select(v => v.ToString("0"))));
        E(spots.Count >= 48, "only " + spots.Count + " safe realm spots");
        E(spots.All(v => !FefRealmBuild.OddRegion(v.x, v.y, 900f)), "a spot reaches the Deep North / Ashlands");
        for (int i = 0; i < spots.Count; i++)
          for (int j = i + 1; j < spots.Count; j++)
            E((spots[i] - spots[j]).magnitude >= 1349f, "spots " + i + " and " + j + " closer than 1.35 km");
      }, 0.1f);

      // Deterministic checks first: poker ranks and the cursors.
      yield return Step("v133 poker hands rank right", () =>
      {
        // `BestOf` scores a hand as an int where higher is stronger. The ten hands cover the
        // categories in descending order, including the wheel (A-2-3-4-5), which must rank below a
        // ten-high straight.
        int roy = BestOf("Ah Kh Qh Jh Th");
        int sf = BestOf("9s Ts Js Qs Ks");
        int quads = BestOf("Ac As Ad Ah 2s");
        int full = BestOf("Ac As Ad Kh Ks");
        int flu = BestOf("2s 6s 9s Js As");
        int str = BestOf("6c 7d 8h 9s Th");
        int wheel = BestOf("As 2d 3h 4s 5c");
        int trips = BestOf("Qc Qs Qd 3h 9s");
        int two = BestOf("Jc Js 7d 7h 2s");
        int pair = BestOf("Jc Js 9d 7h 2s");
        Log("  " + GCard.Describe(roy) + " > " + GCard.Describe(sf) + " > " + GCard.Describe(quads) + " > " + GCard.Describe(full)
            + " > " + GCard.Describe(flu) + " > " + GCard.Describe(str) + " > " + GCard.Describe(wheel)
            + " > " + GCard.Describe(trips) + " > " + GCard.Describe(two) + " > " + GCard.Describe(pair));
        E(roy > sf && sf > quads && quads > full && full > flu && flu > str && str > wheel && wheel > trips && trips > two && two > pair,
          "hand order wrong");
        E(GCard.Describe(roy) == "a royal flush", "royal flush named " + GCard.Describe(roy));
        E(GCard.Describe(wheel).Contains("five high"), "the wheel should be five high: " + GCard.Describe(wheel));
        // These two hands differ only in their fourth card: ace-king-queen-jack-9 against
        // ace-king-queen-ten-9, so the jack must decide it.
        E(BestOf("Ac Kd Qh Js 9d") > BestOf("Ac Kd Qh Ts 9d"), "aces should beat kings");
        // A pair of aces with a king kicker against the same pair with a queen kicker.
        E(BestOf("Ac Ad Kh 7s 2d") > BestOf("Ac Ad Qh 7s 2d"), "the jack kicker should win");

        // Blackjack totals: aces soft count as 11 until they'd bust.
        bool soft;
        // These are card indices, where rank = index mod 13 in "23456789TJQKA". So 12 is an ace, 6
        // an eight, 8 a ten and 9 a jack. A + 8 = 11 + 8 = soft 19; A + A + 10 would be 22
        // counting one ace as 11, so both count 1 for 12.
        E(GCard.BjTotal(new List<int> { 12, 6 }, out soft) == 19 && soft, "A+8 should be soft 19");
        E(GCard.BjTotal(new List<int> { 12, 12, 8 }, out soft) == 12, "A+A+10 should be 12");
        E(GCard.Blackjack(new List<int> { 12, 9 }), "A+J should be blackjack");
      }, 0.1f);

      // Every game, played by NPCs to a showdown, with the coins kept straight.
      foreach (string gid in GTable.GameIds)
      {
        // Each game id gets its own step, with a fresh table built inside the lambda.
        string g = gid;
        yield return Step("v133 NPCs play " + GTable.GameName(g) + " (40 hands)", () =>
        {
          // The table gets four NPCs, a 200 buy-in, a 2 ante, blinds of 1/2 and a minimum bet of
          // 2. It lives only in this lambda, not in `FefGames.Tables`.
          var t = new GTable { Key = "selftest:" + g, Game = g, Npcs = 4, BuyIn = 200, Ante = 2, Small = 1, Big = 2, MinBet = 2, MaxBet = 0 };
          GRules.FillNpcs(t);
          E(t.Occupied().Count() == 4, "4 NPCs should sit down");
          int before = Money(t);
          int hands = 0, steps = 0;
          bool house = t.HouseGame;             // the house pays and takes, so the coins don't add up
          var banners = new Dictionary<string, int>();
          // The loop stops after 40 hands or 20000 moves. The move cap keeps a stuck table from
          // looping forever, and the check after the loop reports where it stopped.
          while (hands < 40 && steps < 20000)
          {
            string was = t.Phase;
            SimStep(t);
            steps++;
            // A hand is counted once, on the move that enters "show". Coins are compared then, and
            // every stack must be non-negative.
            if (t.Phase == "show" && was != "show")
            {
              hands++;
              if (!house)
                E(Money(t) == before, "coins appeared or vanished in hand " + t.Hand + ": " + Money(t) + " vs " + before + " (" + t.Banner + ")");
              foreach (GSeat s in t.S.Where(x => !x.Empty)) E(s.Stack >= 0, s.Name + " has a negative stack");
              if (hands <= 3 || hands % 10 == 0) Log("  hand " + t.Hand + ": " + t.Banner);
              // The banner's first word is tallied to summarise the outcomes in the log; a blank
              // banner tallies as "".
              string lead = (t.Banner.Split(' ').FirstOrDefault() ?? "");
              banners[lead] = banners.TryGetValue(lead, out int n) ? n + 1 : 1;
              if (!house) before = Money(t);
            }
            // The extra `SimStep` at a showdown starts the next hand. That refills NPCs through
            // `FillNpcs`, which can add coins, so the baseline is read again afterwards.
            if (t.Phase == "show")
            {  // one more step settles it
              Money(t); SimStep(t);
              if (!house) before = Money(t);
            }
          }
          E(hands >= 40, "only " + hands + " hands in " + steps + " steps (stuck in " + t.Phase + ", turn " + t.Turn + ")");
          Log("  " + hands + " hands, " + steps + " moves; banners led by: "
              + string.Join(", ", banners.OrderByDescending(kv => kv.Value).Take(4).Select(kv => kv.Key + " " + kv.Value)));
        }, 0.05f);
      }

      // Hold'em side pots: one all-in for less than another's bet.
      yield return Step("v133 hold'em side pots", () =>
      {
        // Side-pot case: A is all in for 20, and B and C put in 60 each, giving a pot of 140. The
        // main pot is 3 × 20 = 60, contested by all three and won by A's aces. The side pot is 2 ×
        // 40 = 80, contested by B and C and won by B's kings on a 2-7-9-J-3 board. Starting stacks
        // of 0/40/40 end at 60/120/40.
        var t = new GTable { Key = "selftest:sidepot", Game = "holdem" };
        t.S[0] = new GSeat { Name = "A", Npc = true, Stack = 0 };
        t.S[1] = new GSeat { Name = "B", Npc = true, Stack = 40 };
        t.S[2] = new GSeat { Name = "C", Npc = true, Stack = 40 };
        t.Board = "2s 7d 9c Jh 3h".Split(' ').Select(CardIndex).ToList();
        t.S[0].Cards = new List<int> { CardIndex("As"), CardIndex("Ah") }; t.S[0].InPot = 20; t.S[0].AllIn = true;
        t.S[1].Cards = new List<int> { CardIndex("Ks"), CardIndex("Kh") }; t.S[1].InPot = 60;
        t.S[2].Cards = new List<int> { CardIndex("Qs"), CardIndex("4d") }; t.S[2].InPot = 60;
        t.Pot = 140;
        // The phase and dealer are set by hand because `Showdown` is called directly, without a
        // dealt hand.
        t.Phase = "act"; t.Dealer = 0;
        GPoker.Showdown(t);
        Log("  " + t.Banner);
        E(t.S[0].Stack == 60, "A should win the main pot of 60, has " + t.S[0].Stack);
        E(t.S[1].Stack == 120, "B should win the side pot of 80, has " + t.S[1].Stack);
        E(t.S[2].Stack == 40, "C should win nothing, has " + t.S[2].Stack);
      }, 0.1f);

      // Wire format: cards cross to their owner only.
      yield return Step("v133 table state packs, hides other hands", () =>
      {
        // `Pack(11, false)` packs the table as peer 11 sees it, and `Unpack` restores it. Seat 0
        // belongs to peer 11, so its cards come through, while seat 1's cards must arrive as the
        // same number of −1 placeholders.
        var t = new GTable { Key = "k", Game = "holdem", Npcs = 0 };
        t.S[0] = new GSeat { Name = "Me", Peer = 11, Stack = 50, Cards = new List<int> { 1, 2 } };
        t.S[1] = new GSeat { Name = "You", Peer = 22, Stack = 50, Cards = new List<int> { 3, 4 } };
        t.Phase = "act";
        // The pipe in this log line checks that a line containing "|" still arrives as exactly one
        // log entry.
        t.Say("hello | there");
        var mine = GTable.Unpack(t.Pack(11, false));
        E(mine.S[0].Cards.SequenceEqual(new[] { 1, 2 }), "you should see your own cards");
        E(mine.S[1].Cards.All(c => c == -1) && mine.S[1].Cards.Count == 2, "you shouldn't see the other hand");
        E(mine.Log.Count == 1 && mine.S[1].Name == "You" && mine.S[0].Stack == 50, "log/name/stack didn't survive the trip");
        // ...and at showdown they do.
        t.Phase = "show";
        E(GTable.Unpack(t.Pack(11, false)).S[1].Cards.SequenceEqual(new[] { 3, 4 }), "the showdown should show the other hand");
      }, 0.1f);

      // `key` names the live table used by the sit, play, blackjack and stand steps, and the
      // cleanup step removes it.
      const string key = "selftest:table";
      int coinsBefore = 0;

      // ------------------------------------------------------------------
      // Sit down at a table and play through the registered world table.
      // ------------------------------------------------------------------
      yield return Step("v133 sit down at a table with 100 coins", () =>
      {
        // A table left over from an earlier run is removed so this run starts from scratch.
        FefGames.Tables.Remove(key);
        GameObject coin = ObjectDB.instance.GetItemPrefab("Coins");
        // The pack is topped up by 300 coins if it holds fewer than 200, so the 100 buy-in can
        // always be paid.
        if (FenringTalk.CountCoins(player) < 200)
          ((Humanoid)player).GetInventory().AddItem(coin, 300);
        coinsBefore = FenringTalk.CountCoins(player);
        FefGames.Watch(key, "Selftest table");
        // In both `Configure` calls the last argument matches the NPC count checked right after (2
        // here, 1 for blackjack).
        FefGames.Configure(key, "holdem", 0, 1, 2, 2, 0, 100, 2);
        // Sits at seat −1 with a 100 buy-in. The pack must then hold exactly 100 coins fewer.
        string sat = FefGames.Sit(key, -1, 100);
        Log("  " + sat);
        E(FenringTalk.CountCoins(player) == coinsBefore - 100, "the buy-in wasn't taken from your pack");
        GTable t = FefGames.Tables[key];
        // Either the client view reports a seat for this player, or some server seat carries the
        // player's name.
        E(FefGames.MySeat(FefGames.ViewOf(key)) >= 0 || t.S.Any(s => s.Name == player.GetPlayerName()), "you aren't seated");
        E(t.S.Count(s => s.Npc) == 2, "2 NPC players should be at the table, " + t.S.Count(s => s.Npc));
        FefGames.Deal(key);
      }, 1.0f);

      yield return Step("v133 play some Hold'em (you check/call)", () => { }, 0.1f);
      // Drive hands by hand: wait for the cards to arrive, then act.
      int triesA = 0;
      // Polls the table up to 60 times, 0.5 s apart (about 30 s), acting only when it is this
      // player's turn in the "act" phase. The loop ends early once the table entry has reached
      // hand 3.
      while (triesA < 60)
      {
        yield return Step("v133 hand in progress " + triesA, () =>
        {
          GTable tv = FefGames.ViewOf(key);
          E(tv != null, "no table view on this client");
          int my = FefGames.MySeat(tv);
          if (my >= 0 && tv.Turn == my && tv.Phase == "act")
          {
            // For example, with `CurrentBet` 2 and our `Bet` 1, `owe` is 1 and the player calls;
            // with equal bets the player checks.
            int owe = tv.CurrentBet - tv.S[my].Bet;
            FefGames.Act(key, owe > 0 ? "call" : "check");
          }
        }, 0.5f);
        // The hand count is read from the `FefGames.Tables` entry, while moves use the client view
        // from `ViewOf`.
        if (FefGames.Tables.TryGetValue(key, out GTable t3) && t3.Hand >= 3) break;
        triesA++;
      }
      yield return Step("v133 hands were played", () =>
      {
        GTable t = FefGames.Tables[key];
        Log("  hands " + t.Hand + ", phase " + t.Phase + ", last: " + t.Banner);
        foreach (string l in t.Log.Skip(Math.Max(0, t.Log.Count - 8))) Log("    " + l);
        // At least two finished or started hands are required.
        E(t.Hand >= 2, "fewer than 2 hands in 30 s");
        GTable tv = FefGames.ViewOf(key);
        E(tv != null && tv.Log.Count > 0, "the client's view has no log");
      }, 0.2f);

      // ------------------------------------------------------------------
      // Blackjack next: the game swaps, the table runs on.
      // ------------------------------------------------------------------
      yield return Step("v133 change the game to blackjack (between hands)", () =>
      {
        GTable t = FefGames.Tables[key];
        // Finish the Hold'em hand first so the player stays seated.
        int safe = 0;
        // The player's seat acts directly (call if behind, else check), and NPC turns go through
        // `SimStep`. The loop runs at most 400 moves and stops at "show" or "idle", so `SimStep`
        // never starts a new hand here.
        while (t.Phase != "show" && t.Phase != "idle" && safe++ < 400)
        {
          if (t.Turn >= 0 && !t.S[t.Turn].Npc)
          {
            var me = t.S[t.Turn];
            GRules.Act(t, t.Turn, me.Bet < t.CurrentBet ? "call" : "check", false);
          }
          else SimStep(t);
        }
        // Forcing "idle" and zeroing `NextAt` lets the game be swapped between hands.
        t.Phase = "idle"; t.NextAt = 0;
        FefGames.Configure(key, "blackjack", 0, 1, 2, 5, 50, 100, 1);
        E(t.Game == "blackjack" && t.MinBet == 5 && t.MaxBet == 50 && t.S.Count(s => s.Npc) == 1,
          "the table didn't take the new game and stakes: " + t.Game + " " + t.Stakes());
        FefGames.Deal(key);
        // After `Deal`, blackjack must be in the betting phase. A bet of 10 lies inside the new
        // 5–50 limits.
        E(t.Phase == "bet", "blackjack should start with bets, phase " + t.Phase);
        FefGames.Act(key, "bet 10");
        Log("  " + t.Log.LastOrDefault());
      }, 0.5f);

      int triesB = 0;
      // Up to 30 polls, 0.6 s apart. The player hits below 15 and stands otherwise, reading the
      // second hand's cards when `OnSecond` is set.
      while (triesB < 30)
      {
        yield return Step("v133 blackjack " + triesB, () =>
        {
          GTable tv = FefGames.Tables[key];
          int my = Array.FindIndex(tv.S, s => s.Name == player.GetPlayerName());
          if (my >= 0 && tv.Turn == my && tv.Phase == "act")
          {
            int tot = GCard.BjTotal(tv.S[my].OnSecond ? tv.S[my].Cards2 : tv.S[my].Cards, out bool _);
            FefGames.Act(key, tot < 15 ? "hit" : "stand");
          }
        }, 0.6f);
        if (FefGames.Tables[key].Phase == "show") break;
        triesB++;
      }
      yield return Step("v133 the blackjack hand settled", () =>
      {
        GTable t = FefGames.Tables[key];
        Log("  " + t.Banner);
        // "idle" and `Hand > 1` are also accepted because the table may have moved past the
        // showdown before this check runs.
        E(t.Phase == "show" || t.Phase == "idle" || t.Hand > 1, "the blackjack hand never finished (" + t.Phase + ")");
      }, 0.2f);

      // ------------------------------------------------------------------
      // Stand up: your stack comes back.
      // ------------------------------------------------------------------
      yield return Step("v133 stand up: your stack comes back", () =>
      {
        GTable t = FefGames.Tables[key];
        int my = Array.FindIndex(t.S, s => s.Name == player.GetPlayerName());
        // The stack is read before `Stand`. The pack must grow by exactly that amount unless the
        // stack is 0.
        int stack = my >= 0 ? t.S[my].Stack : 0;
        int inPack = FenringTalk.CountCoins(player);
        FefGames.Stand(key);
        Log("  stack " + stack + ", pack before " + inPack + ", after " + FenringTalk.CountCoins(player));
        E(FenringTalk.CountCoins(player) == inPack + stack || stack == 0,
          "your stack didn't come back to your pack");
        // A seat with the player's name and a positive `Peer` would mean a human is still seated
        // there.
        E(!t.S.Any(s => s.Name == player.GetPlayerName() && s.Peer > 0), "still seated after standing up");
      }, 0.5f);

      // ------------------------------------------------------------------
      // A tavern realm with a card table: sit at it and look around.
      // ------------------------------------------------------------------
      yield return Step("v133 out of any realm", () =>
      {
        // Leaves any realm the player is in before the tavern is built.
        if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log);
      }, 1.0f);
      // The wait is chosen when this line is reached: 12 s if the player is still inside a realm,
      // otherwise 0.1 s.
      yield return Step("v133 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

      yield return Step("v133 build a tavern", () =>
      {
        // Earlier "selftest tables" realms are removed first. `ToList` copies the records so
        // removal doesn't change the collection being enumerated.
        foreach (RealmRecord r in FefRealm.Records.ToList())
          if (r.Seed.StartsWith("selftest tables")) Fef("realm remove " + r.Key, Log);
        E(Fef("realm build selftest tables kind=tavern site=meadhall biome=meadows time=nightfall weather=clear level=3", Log).Contains("Built realm"), "build failed");
      }, 2.0f);
      yield return Step("v133 go to the tavern", () =>
      {
        // The realm is addressed as `selftest_tables` here and again when it is removed at the
        // end. The 13 s wait covers the trip in.
        Fef("realm open selftest_tables", Log);
      }, 13f);

      // Stays null until the next step finds the table. The steps after it use `table.Key` and its
      // position.
      FefGameTable table = null;
      yield return Step("v133 the card table and its six chairs", () =>
      {
        FefRealmBuild.Instance inst = FefRealm.InstanceAt(player.transform.position);
        E(inst != null, "not in the tavern realm");
        // The table must have a key starting with "realm:" and stand inside the current realm
        // instance, tested with argument 1.15.
        table = FefGameTable.All.FirstOrDefault(x => x != null && x.Key != null && x.Key.StartsWith("realm:")
          && inst.Contains(x.transform.position, 1.15f));
        E(table != null, "no gaming table in the tavern (" + FefGameTable.All.Count + " tables loaded)");
        Log("  " + table.Title + " [" + table.Key + "], seats " + table.Seats.Count + ", chairs "
            + table.Chair.Count(c => c));
        // Six seat transforms are required, and every `Chair` flag must be true.
        E(table.Seats.Count == 6 && table.Chair.All(c => c), "the card table should have six chairs");

        // The folk: both sexes, races, armour and kit, somewhere to sit.
        var folk = UnityEngine.Object.FindObjectsOfType<FefFolk>()
            .Where(f => inst.Contains(f.transform.position, 1.15f)).ToList();
        Log("  townsfolk on the player body: " + folk.Count + " (" + folk.Count(f => f.Seated) + " sitting): "
            + string.Join("; ", folk.Take(8).Select(f => f.Look.Name + " - " + FefTownsfolk.Describe(f.Look)
              + " " + f.Look.Role + " [" + string.Join(",", new[] { f.Look.Chest, f.Look.Helmet, f.Look.Cape, f.Look.Right }
                .Where(x => !string.IsNullOrEmpty(x))) + "]")));
        // The tavern needs at least three townsfolk, at least one of each sex, someone seated, and
        // a static `FairyRaceLooks` on every one of them.
        E(folk.Count >= 3, "the tavern should have people on the player body");
        E(folk.Any(f => f.Look.Female) && folk.Any(f => !f.Look.Female), "everyone is the same sex");
        E(folk.Any(f => f.Seated), "nobody sits at the benches");
        var looks = folk.Select(f => f.GetComponent<FairyRaceLooks>()).Where(l => l != null).ToList();
        E(looks.Count == folk.Count && looks.All(l => l.IsStatic), "townsfolk without race looks");

        // Walk up to the table and have a seat.
        Vector3 spot = table.transform.position + (table.Seats[0].position - table.transform.position).normalized * 2.4f;
        // The player is placed 2.4 m out from the table centre, toward seat 0, and 0.3 m up,
        // turned to face the table.
        Move(player, spot + Vector3.up * 0.3f);
        player.transform.rotation = Quaternion.LookRotation(table.transform.position - spot);
        table.Interact(player, false, false);        // what pressing E does
        E(FefGameWindow.Visible && FefGameWindow.Table == table, "the table window didn't open");
      }, 4.0f);

      yield return Step("v133 NPC players sit at the tavern table", () =>
      {
        // Every NPC seat in the tavern table's state must have a matching body at the table
        // (`FolkCount`).
        GTable t = FefGames.ViewOf(table.Key);
        E(t != null, "no state for the tavern table");
        Log("  " + string.Join(", ", t.Occupied().Select(i => t.S[i].Name + (t.S[i].Npc ? " (" + t.S[i].Race + " " + t.S[i].Cls + ")" : ""))) + "; bodies at the table: " + table.FolkCount);
        E(t.S.Count(s => s.Npc) >= 1, "no NPC players at the table");
        E(table.FolkCount == t.S.Count(s => s.Npc), "NPC players without bodies (" + table.FolkCount + ")");
        Fef("realm shot", Log);
      }, 1.0f);

      yield return Step("v133 sit at the tavern table (on a chair)", () =>
      {
        // Sits with a 50 buy-in, at seat −1 as with the earlier table.
        string sat2 = FefGames.Sit(table.Key, -1, 50);
        FefGameWindow.JustSat = table.Key;
        Log("  " + sat2);
      }, 2.5f);
      yield return Step("v133 seated on the chair", () =>
      {
        // Sitting must attach the player to a chair. The player then stands, detaches if still
        // attached and closes the window, so the next steps start on foot.
        Log("  attached " + player.IsAttached() + ", at " + player.transform.position + ", table " + table.transform.position);
        E(FefGames.MySeat(FefGames.ViewOf(table.Key)) >= 0, "not seated at the tavern table");
        E(player.IsAttached(), "you should sit on the chair");
        Fef("realm shot", Log);
        FefGames.Stand(table.Key);
        if (player.IsAttached()) player.AttachStop();
        FefGameWindow.Close();
      }, 1.5f);

      // ------------------------------------------------------------------
      // Fight with flight: turn-based, held in the air, no time while held.
      // ------------------------------------------------------------------
      yield return Step("v133 build a fight realm", () =>
      {
        // Leaves the tavern. The 12 s wait covers the trip out before the fight realm is built.
        Fef("realm leave", Log);
      }, 12f);
      yield return Step("v133 fight realm", () =>
      {
        foreach (RealmRecord r in FefRealm.Records.ToList())
          if (r.Seed.StartsWith("selftest skyfight")) Fef("realm remove " + r.Key, Log);
        E(Fef("realm build selftest skyfight kind=camp biome=meadows time=noon weather=clear level=3", Log).Contains("Built realm"), "build failed");
      }, 2.0f);
      yield return Step("v133 into the fight realm", () =>
      {
        Fef("realm open selftest_skyfight", Log);
      }, 12f);

      // These locals carry the flight state between the fight steps and into their cleanup.
      string oldRace = null;
      FairyFlight flight = null;
      bool canFly = false;
      Character grey = null;
      double clock0 = 0;
      float y0 = 0f;
      yield return Step("v133 take to the air", () =>
      {
        oldRace = Race.Get(player);
        Race.Set(player, "Skyfolk");
        flight = player.GetComponent<FairyFlight>();
        // Flight is switched on through the debug call and then read back. If it stayed off, the
        // flight-specific checks below are skipped but the fight still runs.
        flight.DebugSetActive(true);
        canFly = flight.Active;
        Log("  flying: " + canFly + (canFly ? "" : " (this character can't fly in its gear - flight checks skipped)"));
        if (canFly)
        {
          // Lifts the player 4 m and moves the rigidbody with it.
          player.transform.position += Vector3.up * 4f;
          if (player.m_body != null) player.m_body.position = player.transform.position;
        }
      }, 1.5f);

      yield return Step("v133 a greydwarf; the fight starts", () =>
      {
        // The greydwarf appears 12 m ahead. `y0` is the height just before the fight starts, and
        // `clock0` is the world time once it has.
        grey = Spawn(player, "Greydwarf", 12f);
        E(grey != null, "no greydwarf");
        y0 = player.transform.position.y;
        Fef("combat start", Log);
        E(FefCombat.Active, "no fight");
        clock0 = ZNet.instance.GetTimeSeconds();
      }, 3.5f);

      yield return Step("v133 still flying after the fight starts (held, hovering)", () =>
      {
        Log("  flying " + flight.Active + ", height change " + (player.transform.position.y - y0).ToString("0.00")
            + " m, held " + FefFreeze.LocalHeld + ", phase " + FefCombat.Phase);
        if (canFly)
        {
          E(flight.Active, "the fight start grounded you");
          E(player.transform.position.y > y0 - 0.6f, "you sank while held");
        }
        double after = ZNet.instance.GetTimeSeconds() - clock0;
        Log("  world clock moved " + after.ToString("0.0") + " s in 3.5 s of fight (round " + FefCombat.Round + ")");
        // Passes if the clock moved under 0.5 s, or within 0.5 s of a multiple of 6 s. For
        // example, 6.2 s passes, while 3.0 s fails.
        E(after < 0.5 || Math.Abs(after % 6.0) < 0.5, "the world clock kept running during the fight");

        // Enemy pins show on the map, in red.
        E(FefCombatPins.Count >= 1, "no red pin for the greydwarf on the map");
        // Looks for any minimap pin whose tint is the enemy colour.
        var pin = Minimap.instance != null ? Minimap.instance.m_pins.FirstOrDefault(
          p => FefMapPins.TintOf(p, out var c) && c == FefMapPins.Enemy) : null;
        E(pin != null, "the enemy pin isn't red");
        Log("  enemy pin: " + (pin != null ? pin.m_name + " at " + pin.m_pos : "none"));
      }, 0.2f);

      yield return Step("v133 to your turn", () =>
      {
        // Sends up to four "combat next" commands until it is the player's turn.
        for (int i = 0; i < 4 && !FefCombat.MyTurn; i++) Fef("combat next", Log);
        E(FefCombat.MyTurn, "never got to your turn");
      }, 0.6f);

      yield return Step("v133 out of movement: you hover, you can't fly on", () =>
      {
        FefBudget b = FefTurnBudget.Local;
        E(b != null, "no budget");
        // Spending all the movement (`UsedFt` = `SpeedFt`) must make `TurnLocked` true. `y0` is
        // reset as the baseline for drift.
        b.UsedFt = b.SpeedFt;
        E(FairyFlight.TurnLocked(player), "TurnLocked should be on with no movement left");
        if (canFly) E(flight.Active, "flight stopped on your turn");
        y0 = player.transform.position.y;
      }, 1.5f);

      yield return Step("v133 end your turn: still in the air", () =>
      {
        // With no movement left, the player must stay within 0.6 m of `y0`.
        if (canFly) E(Mathf.Abs(player.transform.position.y - y0) < 0.6f, "you drifted with no movement left");
        Log("  " + Fef("turn end", Log));
      }, 1.5f);

      yield return Step("v133 after ending the turn", () =>
      {
        Log("  flying " + flight.Active + ", y " + player.transform.position.y.ToString("0.0") + " (was " + y0.ToString("0.0") + "), held " + FefFreeze.LocalHeld);
        if (canFly)
        {
          E(flight.Active, "ending your turn grounded you");
          E(player.transform.position.y > y0 - 0.6f, "you fell after ending your turn");
        }
        // Ends the fight, switches flight off if it was on, restores the race and destroys the
        // greydwarf through its network view.
        Fef("combat end", Log);
        if (canFly) flight.DebugSetActive(false);
        Race.Set(player, oldRace);
        if (grey != null) { ZNetView gv = grey.GetComponent<ZNetView>(); if (gv != null && gv.IsValid()) gv.Destroy(); }
      }, 1.0f);

      yield return Step("v133 the red pins go when the fight ends", () =>
      {
        E(!FefCombat.Active, "the fight didn't end");
        E(FefCombatPins.Count == 0, "enemy pins left on the map after the fight");
      }, 0.2f);

      // ------------------------------------------------------------------
      // Companions: AC, the blue map pin, and the catch-up.
      // ------------------------------------------------------------------
      FefHireling h = null;
      yield return Step("v133 a companion", () =>
      {
        // Existing companions are dismissed first, so the one spawned here is the only match for
        // `FirstOrDefault` below.
        foreach (FefHireling x in FefHire.Mine(player).ToList()) x.Quit("selftest");
        Fef("companion spawn female Halfling Rogue", Log);
      }, 3.0f);

      yield return Step("v133 companion AC everywhere", () =>
      {
        h = FefHire.Mine(player).FirstOrDefault();
        E(h != null, "no companion");
        int ac = h.AC;
        Log("  " + h.Name + " (" + h.Title + "): AC " + ac);
        // AC must fall between 10 and 25 and show the same value on the hover text and the party
        // card.
        E(ac >= 10 && ac <= 25, "AC " + ac + " looks wrong");
        E(h.HoverText().Contains("AC " + ac), "AC not on the hover text");
        var card = FefPartyWindow.Cards(player).FirstOrDefault(c => c.Name == h.Name);
        E(card != null && card.Ac == ac, "AC not on the party card");
      }, 0.2f);

      yield return Step("v133 your companion is a blue pin", () =>
      {
        var pin = FefHireRunner.PinOf(h.Id);
        E(pin != null, "no map pin for your companion");
        E(FefMapPins.TintOf(pin, out var c) && c == FefMapPins.OwnCompanion, "your companion's pin isn't blue");
      }, 1.0f);

      Vector3 hp = Vector3.zero;
      yield return Step("v133 strand the companion behind you", () =>
      {
        // The companion is sent 22 m behind the player. `TestPin` and `TestPinUntil` hold a test
        // pin there for 20 s, and the 7 s wait gives the catch-up time to happen.
        h.TeleportTo(player.transform.position - player.transform.forward * 22f);
        hp = h.transform.position;
        h.TestPin = hp;                             // a pin at where you lost sight of them
        h.TestPinUntil = Time.time + 20f;
        Log("  companion " + Vector3.Distance(h.transform.position, player.transform.position).ToString("0")
            + " m away, can't move");
      }, 7.0f);

      yield return Step("v133 it comes to you", () =>
      {
        float d = Vector3.Distance(h.transform.position, player.transform.position);
        Log("  now " + d.ToString("0.0") + " m away, catch-ups " + h.StuckCatchUps);
        // At least one catch-up must have happened, leaving the companion within 5 m. Setting
        // `TestPinUntil` to 0 ends the test pin.
        E(h.StuckCatchUps >= 1 && d < 5f, "a stranded companion didn't come to you");
        h.TestPinUntil = 0f;
      }, 0.2f);

      yield return Step("v133 clean up", () =>
      {
        // Dismisses companions and saves an empty roster. The old combat mode is rebuilt as off,
        // everywhere or realms; for example, `oldOn` true and `oldEvery` false gives "combat mode
        // realms".
        foreach (FefHireling x in FefHire.Mine(player).ToList()) x.Quit("selftest");
        FefHire.SaveRoster(player, new List<FefHire.RosterEntry>());
        Fef("combat mode " + (!oldOn ? "off" : (oldEvery ? "everywhere" : "realms")), Log);
        Fef("realm leave", Log);

        // Rise out of the realm and take the test table down.
        FefGames.Tables.Remove(key);
      }, 11f);
      yield return Step("v133 remove the test realms", () =>
      {
        // Removes both test realms built above.
        Fef("realm remove selftest_tables", Log);
        Fef("realm remove selftest_skyfight", Log);
      }, 0.5f);
    }

    /// <summary>
    /// Index = suit position in "shdc" × 13 + rank position in "23456789TJQKA". So "Ah" → 1·13 + 12
    /// = 25 and "7d" → 2·13 + 5 = 31. A character outside those strings makes `IndexOf` return −1,
    /// giving a value outside 0..51.
    /// </summary>
    internal static int ParseCard(string s)    // "Ah", "Js", "7d" -> 0..51
    {
      int r = "23456789TJQKA".IndexOf(s[0]);
      return "shdc".IndexOf(s[1]) * 13 + r;
    }
    // The strongest 5-card hand in a space-separated list.
    internal static int BestOf(string cards) { return GCard.Best(cards.Split(' ').Select(ParseCard).ToList()); }
    // "Ah", "Js", "7d" -> 0..51 (spades first).
    internal static int CardIndex(string s)
    {
      // Same formula as `ParseCard`: "2s" → 0, "As" → 12, "Jh" → 13 + 9 = 22.
      return "shdc".IndexOf(s[1]) * 13 + "23456789TJQKA".IndexOf(s[0]);
    }
  }
}
