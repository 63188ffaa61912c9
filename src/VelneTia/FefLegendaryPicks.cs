using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Legendary and lair actions, picked from inside the fight.
///
/// When the DM picks them, his client sends the name of the action, and the owner
/// of the boss does what the list says.
/// </summary>
public static class FefLegendaryPicks
{
    /// <summary>
    /// Only when a fight is running and the DM has taken over the choice.
    /// </summary>
    public static bool DmPicks => FefCombat.Active && FefCombat.LegendaryByDm;

    /// <summary>The legendary creatures that are still standing, and in the fight if
    /// there is one.</summary>
    public static IEnumerable<Character> Bosses()
    {
        // Copied to an array first so the live list can change while the loop runs.
        foreach (var l in FefLive.Live(FefLive.Bosses).ToArray())
        {
            var c = l != null ? l.GetComponent<Character>() : null;
            if (c != null && !c.IsDead() && (!FefCombat.Active || FefCombat.InFight(c.transform.position))) yield return c;
        }
    }

    /// <summary>Lists the actions, switches who picks them, or asks for one.</summary>
    public static string Command(string[] a)
    {
        var s = a.Length > 0 ? (a[0] ?? "").ToLowerInvariant() : "list";
        if (s == "auto")
        {
            // With no on/off given, this only reports who picks.
            if (a.Length < 2) return "Legendary actions: " + (FefCombat.LegendaryByDm ? "the DM picks them (fef combat legendary auto on to hand back)." : "the bosses pick them.");
            FefAdmin.Run(new[] { "combat", "legendaryauto", a[1] });
            return "";
        }

        var bosses = Bosses().ToList();
        if (bosses.Count == 0) return "No legendary creature nearby.";

        if (s == "list")
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in bosses)
            {
                var l = c.GetComponent<FefLegendaryBoss>();
                sb.Append(FefCombatPlus.Nm(c)).Append(" (").Append(l.ActionsLeft).Append(" actions left): ")
                  .Append(string.Join(", ", l.LegendaryNames().Select(n => n.Item1 + (n.Item2 > 1 ? " (" + n.Item2 + ")" : ""))))
                  .Append("; lair: ").Append(string.Join(", ", l.LairNames())).Append('\n');
            }
            sb.Append(FefCombat.LegendaryByDm ? "The DM picks: fef combat legendary <action> / lair <action>." : "The bosses pick by themselves (fef combat legendary auto off to pick them yourself).");
            return sb.ToString();
        }

        bool lair = s == "lair";
        // For lair the first word "lair" is dropped; otherwise the whole text is the action name.
        string name = string.Join(" ", a.Skip(lair ? 1 : 0)).Trim();
        if (name.Length == 0) return "fef: which action? (fef combat legendary list)";
        foreach (var c in bosses)
        {
            var l = c.GetComponent<FefLegendaryBoss>();
            var names = lair ? l.LairNames().ToList() : l.LegendaryNames().Select(n => n.Item1).ToList();
            // An exact match is tried first, then a prefix; the first boss with a match gets it.
            var hit = names.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))
                   ?? names.FirstOrDefault(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase));
            if (hit == null) continue;
            // The trailing fields are "now" = 1 and a lair flag, so a pick from here is always
            // used at once.
            FefCombatPlus.Send("leg|" + c.GetZDOID() + "|" + hit + "|1|" + (lair ? 1 : 0));
            return FefCombatPlus.Nm(c) + ": " + hit + (lair ? " (lair action)" : "") + ".";
        }
        return "fef: no boss here has \"" + name + "\" (fef combat legendary list).";
    }

    /// <summary>On the boss's owner: use the named action now, or keep it for later.
    /// Anywhere else the request is thrown away.</summary>
    public static void OnPick(ZDOID id, string name, bool now, bool lair)
    {
        var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        var boss = go != null ? go.GetComponent<FefLegendaryBoss>() : null;
        var c = go != null ? go.GetComponent<Character>() : null;
        // Every client gets the request; only the owner of the boss acts on it.
        if (boss == null || c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner()) return;

        // A later request for the same boss replaces an earlier queued one.
        if (!now) { s_queued[id] = name; return; }

        string done = boss.UseByName(name, lair);
        // Only logged when the action was actually used.
        if (done != null) FefCombatLog.Shared("act", FefCombatPlus.Nm(c), "", 0f,
            FefCombatPlus.Nm(c) + (lair ? " (lair): " : " uses a legendary action: ") + done);
    }

    static readonly Dictionary<ZDOID, string> s_queued = new Dictionary<ZDOID, string>();
}
