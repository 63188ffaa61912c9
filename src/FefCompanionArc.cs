using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
  /// <summary>
  /// Companions with histories: after they've walked with you for a few days (or a chapter has
  /// been won side by side) they mention a reason of their own. Take them to that kind of place
  /// and they face a choice (fef companion choose). After the next chapter they say what it meant,
  /// you get Inspiration or a keepsake, and they become Loyal: +15% outgoing damage.
  /// </summary>
  public static class FefCompanionArc
  {
    public static readonly int ZLoyal = "fef_hire_loyal".GetStableHashCode();
    public const int Days = 5;
    public static int TestDayOffset;

    private static readonly (string say, string kind, string where)[] Arcs =
    {
      ("I grew up in a village that the sea took. I'd like to stand on a dock again.", "port", "a port"),
      ("My brother is buried in a barrow somewhere in the hills. I never said goodbye.", "barrow", "a barrow"),
      ("I was a smith's apprentice once, before the debts. I want to hear an anvil ring.", "town", "a town"),
      ("They threw me out of the temple for asking questions. I'd like to go back and ask one more.", "temple", "a temple"),
      ("I swore I'd never set foot in a crypt again. Help me break that oath.", "crypt", "a crypt"),
      ("The last time I sat in a tavern with friends, I was twelve. Buy me a drink somewhere?", "tavern", "a tavern"),
      ("I hunted in the deep woods as a child. I miss the quiet.", "glade", "a forest glade"),
      ("My mother kept a farm. Show me fields that aren't burning.", "farm", "a farm"),
    };
    private static readonly (string beat, string choice1, string choice2, string then1, string then2, string pay)[] Beats =
    {
      ("On the dock an old net-mender knows {n}'s family - and still has their mother's ring.", "pay what he asks", "let {n} talk him round",
        "\"I keep turning it on my finger. She'd have liked you.\"", "\"He gave it me for a story about the sea. I'd forgotten I could laugh like that.\"", "SilverNecklace"),
      ("At the barrow {n} finds their brother's cairn - his sword still lying on it.", "leave the sword with him", "let {n} carry it",
        "\"I said goodbye. It's lighter, somehow. Everything is.\"", "\"It's a good blade. He'd want it used, not rusting on a hill.\"", "Amber"),
      ("The anvil rings. The smith looks {n} up and down and offers them work - and a bed.", "tell them to come back after", "ask them to stay with you",
        "\"There's a forge waiting for me when this is over. I've never had that.\"", "\"Plenty of anvils. Only one of you lot. I'm staying.\"", "Coins"),
      ("The old priest who threw {n} out is still here, and asks what their question was.", "let {n} ask it", "ask it for them",
        "\"He didn't have an answer. But he listened, this time.\"", "\"You asked it better than I ever could have. Thank you.\"", "Amber"),
      ("Deep inside, {n} stops dead at a door they swore they'd never open again.", "open it together", "seal it for good",
        "\"Nothing behind it but dust. Twenty years afraid of dust.\"", "\"Some doors stay shut. I can live with that now.\"", "SilverNecklace"),
      ("A drink in, {n} spots someone from the old days - the one who left them behind.", "buy them both a drink", "walk {n} out of there",
        "\"We talked till they threw us out. I'd been angry so long I forgot why.\"", "\"You were right to get me out. I owe you one.\"", "Coins"),
      ("In the quiet {n} finds a hunter's mark cut into a tree - their father's.", "carve {n}'s mark beside it", "follow the old trail a while",
        "\"Two marks on one tree now. Someone will find them one day.\"", "\"The trail ended at a spring. He used to take me there. I remember now.\"", "Amber"),
      ("{n} kneels in a field that isn't burning and won't say why they're crying.", "sit with them", "help them plant something",
        "\"Thank you for not asking. Just - thank you.\"", "\"Something of ours in the ground that'll come up next spring. Imagine that.\"", "Coins"),
    };

    public static int ArcIndex(string name) => Math.Abs($"arc/{name}".GetStableHashCode()) % Arcs.Length;
    public static (string say, string kind, string where) ArcFor(string name) => Arcs[ArcIndex(name)];
    public static string N(string s, string name) => s.Replace("{n}", name);
    private static string K(string name) => "fef_arc_" + (name ?? "").Replace(' ', '_');
    private static string KCh(string name) => "fef_arcch_" + (name ?? "").Replace(' ', '_');
    private static int Day => (EnvMan.instance != null ? EnvMan.instance.GetDay() : 0) + TestDayOffset;
    public static int Chapters(Player p) => CD.GetInt(p, "fef_chapters_won");
    public static IEnumerable<FefHireling> Mine(Player p) => FefHireling.All.Where(h => h != null && h.OwnerId == p.GetPlayerID());

    /// <summary>Loyal: the companion's arc has been finished (kept on its ZDO).</summary>
    public static bool Loyal(Character c)
    {
      if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
      return c.m_nview.GetZDO().GetBool(ZLoyal);
    }

    /// <summary>Run every few seconds: start new arcs, let companions speak up, stop at the place, resolve ones due.</summary>
    public static void Tick(Player p)
    {
      if (p == null) return;
      var realm = FefRealm.InstanceAt(p.transform.position);
      foreach (var h in Mine(p).ToList())
      {
        string key = K(h.Name), st = CD.Get(p, key, "") ?? "";
        if (st == "")
        {
          CD.Set(p, key, "since:" + Day.ToString(CultureInfo.InvariantCulture));
          CD.Set(p, KCh(h.Name), Chapters(p).ToString(CultureInfo.InvariantCulture));
        }
        else if (st.StartsWith("since:"))
        {
          int since = FefRep.I(st.Substring(6));
          bool won = CD.Get(p, KCh(h.Name), null) != null && Chapters(p) > CD.GetInt(p, KCh(h.Name)) && Vector3.Distance(h.transform.position, p.transform.position) < 40f;
          if (Day - since >= Days || won)
          {
            var arc = ArcFor(h.Name);
            CD.Set(p, key, "asked");
            Last = $"{h.Name}: \"{arc.say}\" (take them to {arc.where})";
            p.Message(MessageHud.MessageType.Center, FefLoc.L($"{h.Name} has something to tell you."));
            FairyJournal.Log(p, Last); FefDiceLog.Add(Last);
          }
        }
        else if (st == "asked" && realm != null && Vector3.Distance(h.transform.position, p.transform.position) < 25f && Matches(realm.Realm, ArcFor(h.Name).kind))
        {
          var b = Beats[ArcIndex(h.Name)];
          CD.Set(p, key, "choice");
          Last = $"{h.Name}: {N(b.beat, h.Name)} fef companion choose {h.Name.Split(' ')[0]} 1 ({N(b.choice1, h.Name)}) or 2 ({N(b.choice2, h.Name)}).";
          p.Message(MessageHud.MessageType.Center, FefLoc.L($"{h.Name} stops. This is the place."));
          FairyJournal.Log(p, Last); FefDiceLog.Add(Last);
        }
        else if (st.StartsWith("chose:"))
        {
          var x = st.Split(':');
          int pick = x.Length > 1 ? FefRep.I(x[1]) : 1, chAt = x.Length > 2 ? FefRep.I(x[2]) : 0, dayAt = x.Length > 3 ? FefRep.I(x[3]) : Day;
          bool planRunning = FefRealmPlus.Campaign != null && FefRealmPlus.Campaign.Current < FefRealmPlus.Campaign.Chapters.Count;
          if (Chapters(p) > chAt || (!planRunning && Day - dayAt >= 2) || Day - dayAt >= 6)
            Resolve(p, h, pick);
        }
      }
    }

    public static bool Matches(Realm r, string kind)
    {
      if (r == null) return false;
      string blob = $"{r.Site?.Id} {r.Site?.Kind} {r.Site?.Name}".ToLowerInvariant();
      if (kind == "town") return blob.Contains("town") || blob.Contains("market") || blob.Contains("village");
      if (kind == "glade") return blob.Contains("glade") || blob.Contains("grove") || blob.Contains("forest");
      return blob.Contains(kind);
    }

    public static string Last = "";

    public static string Choose(Player p, string[] a)
    {
      if (p == null) return "fef: no character loaded.";
      string pick = a.Length > 1 ? a[a.Length - 1] : ""; string name = string.Join(" ", a.Take(Math.Max(0, a.Length - 1)));
      var h = Mine(p).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? Mine(p).FirstOrDefault(x => name.Length > 0 && x.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
      if (h == null) return "fef companion choose <name> 1|2 - which companion?";
      if ((CD.Get(p, K(h.Name), "") ?? "") != "choice") return $"{h.Name} isn't waiting on an answer from you.";
      if (pick != "1" && pick != "2") return "Answer 1 or 2.";
      var b = Beats[ArcIndex(h.Name)];
      string txt = N(pick == "1" ? b.choice1 : b.choice2, h.Name);
      CD.Set(p, K(h.Name), "chose:" + pick + ":" + Chapters(p).ToString(CultureInfo.InvariantCulture) + ":" + Day.ToString(CultureInfo.InvariantCulture));
      Last = $"You {txt}. {h.Name} says nothing for a while. (They'll tell you what it meant to them in time - after the next chapter.)";
      FairyJournal.Log(p, Last);
      return Last;
    }

    public static string Resolve(Player p, FefHireling h, int pick)
    {
      var b = Beats[ArcIndex(h.Name)];
      string then = h.Name + ": " + N(pick == 1 ? b.then1 : b.then2, h.Name);
      if (pick == 1)
        FefDm.SetInspiration(p, true);
      else
      {
        var gave = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(b.pay) : null;
        if (gave != null) p.GetInventory().AddItem(gave, b.pay == "Coins" ? 50 : 1);
      }
      FairyJournal.Log(p, then); FefDiceLog.Add(then);
      Finish(p, h);
      Last = $"{then}{(pick == 1 ? " (Inspiration)" : " (a keepsake)")} {Last}";
      return Last;
    }

    /// <summary>The arc ends: the companion becomes Loyal.</summary>
    public static string Finish(Player p, FefHireling h)
    {
      CD.Set(p, K(h.Name), "done"); CD.Set(p, KCh(h.Name), null);
      CD.Add(p, "fef_arcs_done");
      if (h.View != null && h.View.IsValid()) { if (h.View.IsOwner()) h.View.GetZDO().Set(ZLoyal, true); else h.View.ClaimOwnership(); h.View.GetZDO().Set(ZLoyal, true); }
      Last = $"{h.Name} is quiet for a long moment. \"Thank you. I'm with you - to the end.\" (Loyal: +15% damage, and they will wait out a few unpaid days)";
      p.Message(MessageHud.MessageType.Center, FefLoc.L($"{h.Name} is now Loyal."));
      FairyJournal.Log(p, Last);
      FefCampaign.Log("PARTY", h.Name + " becomes loyal to " + p.GetPlayerName() + ".");
      return Last;
    }

    public static string Text(Player p)
    {
      var mine = Mine(p).ToList();
      if (mine.Count == 0) return "You have no companions with you.";
      return string.Join("\n", mine.Select(h =>
      {
        string st = CD.Get(p, K(h.Name), "") ?? "";
        var ch = ArcFor(h.Name);
        var b = Beats[ArcIndex(h.Name)];
        if (st == "done" || Loyal(h.Hum)) return h.Name + ": Loyal (+15% damage).";
        if (st == "asked") return $"{h.Name}: \"{ch.say}\" - take them to {ch.where}.";
        if (st == "choice") return $"{h.Name}: {N(b.beat, h.Name)} - fef companion choose {h.Name.Split(' ')[0]} 1 ({N(b.choice1, h.Name)}) or 2 ({N(b.choice2, h.Name)}).";
        if (st.StartsWith("chose:")) return $"{h.Name}: you chose to {N(st.Split(':')[1] == "1" ? b.choice1 : b.choice2, h.Name)}. They'll talk about it after the next chapter.";
        int n = st.StartsWith("since:") ? Day - FefRep.I(st.Substring(6)) : 0;
        return $"{h.Name}: {n}/{Days} days together (or a chapter won side by side); they keep their past to themselves for now.";
      }));
    }
  }

  /// <summary>Loyal companions deal 15% more damage.</summary>
  [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
  public static class FefCompanionArc_Hit_Patch
  {
    private static void Prefix(HitData hit)
    {
      try
      {
        var att = hit?.GetAttacker();
        if (att != null && !(att is Player) && FefCompanionArc.Loyal(att)) hit.m_damage.Modify(1.15f);
      }
      catch { }
    }
  }
}
