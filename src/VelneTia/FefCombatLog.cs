using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// A shared combat log: everything that happens in the fight, for everyone.
///
/// A line is sent to every fighter as it happens, as one [fef] line, so the same
/// order of events appears for all of them.
///
/// The lines carry round numbers so the fight reads as a fight and not a wall.
/// </summary>
public static class FefCombatLog
{
    /// <summary>
    /// One log entry; Round is the fight round current when it was appended, so lines keep their
    /// round after the fight moves on.
    /// </summary>
    public class Line { public float At; public int Round; public string Kind, Text; }

    public static readonly List<Line> Lines = new List<Line>(); // this client's copy
    public static readonly Dictionary<string, float> Dealt = new Dictionary<string, float>();
    public static readonly Dictionary<string, float> Taken = new Dictionary<string, float>();
    public static readonly Dictionary<string, List<string>> Drops = new Dictionary<string, List<string>>();
    /// <summary>
    /// Counts every Receive call, whatever its kind, including ones that do not touch the damage
    /// table.
    /// </summary>
    public static int Received; // how many [fef] log lines this client has actually read

    /// <summary>Say it to everyone in the fight.</summary>
    public static void Shared(string kind, string attacker, string victim, float amount, string text)
    {
        // Outside an active fight nothing is sent, so the shared log and the summary table never
        // collect anything between fights.
        if (!FefCombat.Active) return;
        FefCombatPlus.Send("log|" + kind + "|" + Clean(attacker) + "|" + Clean(victim) + "|"
            + FefCombatPlus.S(amount) + "|" + Clean(text));
    }

    /// <summary>For this client only.</summary>
    public static void Local(string kind, string text) => Append(kind, text);

    /// <summary>
    /// The wire format splits on '|' and one line per message, so a pipe or newline in a name or
    /// text would shift every later field.
    /// </summary>
    static string Clean(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ");

    public static void Receive(string kind, string a, string v, float amount, string text)
    {
        // Received counts before any filtering, so it can be larger than the number of damage or
        // down entries.
        Received++;

        // the table at the end of a fight is built here, on the client, from what arrived.
        if (kind == "dmg" && amount > 0f)
        {
            // Totals are keyed by display name, so two fighters with the same name share one row;
            // an empty attacker is not credited at all.
            if (!string.IsNullOrEmpty(a)) Dealt[a] = (Dealt.TryGetValue(a, out float d) ? d : 0f) + amount;
            if (!string.IsNullOrEmpty(v)) Taken[v] = (Taken.TryGetValue(v, out float t) ? t : 0f) + amount;
        }
        if (kind == "down" && !string.IsNullOrEmpty(a))
        {
            // A victim name is kept once per "down" line, so the same name can appear twice if it
            // falls twice.
            if (!Drops.TryGetValue(a, out var l)) Drops[a] = l = new List<string>();
            l.Add(v);
        }

        Append(kind, text);
    }

    static void Append(string kind, string text)
    {
        Lines.Add(new Line { At = Time.time, Round = FefCombat.Round, Kind = kind, Text = text });
        // The log keeps only the newest 400 lines; for example at 401 lines the oldest one is
        // dropped.
        if (Lines.Count > 400) Lines.RemoveRange(0, Lines.Count - 400);
    }

    public static void FightStarted(string where)
    {
        // The tables are cleared here and nowhere else in this file, so a summary covers
        // everything since the last FightStarted.
        Dealt.Clear(); Taken.Clear(); Drops.Clear();
        Append("head", "---- Fight in " + where + " ----");
    }

    public static string Summary()
    {
        // Anyone who only dealt or only took damage still gets a row, with the missing side read
        // as 0.
        var names = Dealt.Keys.Union(Taken.Keys).Distinct().ToList();
        if (names.Count == 0) return "";
        var sb = new StringBuilder();
        // Highest damage dealt first; fighters who dealt nothing sort to the end.
        foreach (var n in names.OrderByDescending(x => Dealt.TryGetValue(x, out var d) ? d : 0f))
        {
            Dealt.TryGetValue(n, out var d); Taken.TryGetValue(n, out var t);
            sb.Append(n).Append(": dealt ").Append(Mathf.RoundToInt(d)).Append(", took ").Append(Mathf.RoundToInt(t));
            if (Drops.TryGetValue(n, out var l) && l.Count > 0) sb.Append(", dropped ").Append(string.Join(", ", l));
            sb.Append("; ");
        }
        // Strips the trailing "; " left by the last entry.
        return sb.ToString().TrimEnd(' ', ';');
    }

    public static void FightEnded(int rounds)
    {
        // The summary is taken before the closing header is appended, and is only logged when
        // there was at least one row.
        string s = Summary();
        Append("head", "---- The fight ends after " + rounds + " round(s) ----");
        if (s.Length > 0) Append("sum", s);
    }

    public static Color ColorOf(string kind)
    {
        switch (kind)
        {
            case "head": return FefImgui.Orange;
            case "turn": return new Color(0.75f, 0.85f, 1f);
            case "dmg":  return new Color(1f, 0.72f, 0.6f);
            case "down": return FefImgui.Bad;
            case "react": return new Color(1f, 0.85f, 0.4f);
            case "roll": return FefImgui.Beige;
            case "sum":  return FefImgui.Good;
            default:     return FefImgui.Dim;
        }
    }

    /// <summary>A line from this player's dice, for everyone in the fight. Attack
    /// rolls and round lines are not repeated here.</summary>
    public static void FromDice(string line)
    {
        var me = Player.m_localPlayer;
        if (me == null || !FefCombat.Active || !FefCombat.InFight(me.transform.position)) return;
        // Attack and round lines are skipped here because RollLine, MonsterRollLine and the round
        // announcement already share them, and would otherwise appear twice.
        if (line.StartsWith("Attack ") || line.StartsWith("Round ") || line.Contains(" attacks: d20")) return;
        Shared("roll", me.GetPlayerName(), "", 0f, me.GetPlayerName() + ": " + line);
    }

    /// <summary>A player's attack roll against a target, and what came of it.</summary>
    public static void RollLine(Player p, Character target, string roll, string result)
    {
        if (!FefCombat.Active || p == null || target == null || !FefCombat.InFight(target.transform.position)) return;
        Shared("roll", p.GetPlayerName(), FefCombatPlus.Nm(target), 0f,
            p.GetPlayerName() + " attacks " + FefCombatPlus.Nm(target) + ": " + roll + " - " + result);
    }

    /// <summary>A monster's attack roll against a player, naming the player it was against.</summary>
    public static void MonsterRollLine(Player p, string line)
    {
        if (!FefCombat.Active || p == null || !FefCombat.InFight(p.transform.position)) return;
        // Inserts the player's name into the dice line, e.g. "Troll attacks: d20..." becomes
        // "Troll attacks Ana: d20...".
        Shared("roll", "", p.GetPlayerName(), 0f, line.Replace(" attacks: ", " attacks " + p.GetPlayerName() + ": "));
    }
}

// ---------------------------------------------------------------------------
// Damage, from ApplyDamage itself.
//
// Told once, by the owner of the character that was hit: how much it took, from
// whom, and whether it fell.
// ---------------------------------------------------------------------------
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class FefCombatLog_Damage_Patch
{
    /// <summary>
    /// Health before the hit, handed to the postfix so the damage is measured as what actually came
    /// off, after armour and resistances.
    /// </summary>
    static void Prefix(Character __instance, out float __state) =>
        __state = __instance != null ? __instance.GetHealth() : 0f;

    static void Postfix(Character __instance, HitData hit, float __state)
    {
        try
        {
            if (!FefCombat.Active || __instance == null || hit == null) return;
            if (!FefCombat.InFight(__instance.transform.position)) return;

            var nview = __instance.m_nview;
            // Every client runs ApplyDamage on its copy; only the owner's result is authoritative,
            // and telling it once keeps the totals from being counted per client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return; // only the owner tells it, so it is told once

            float dealt = __state - __instance.GetHealth();
            // Under half a point would round to 0 in the text, and a negative difference means
            // health went up.
            if (dealt < 0.5f) return; // a healed character, a hit that did nothing

            var attacker = hit.GetAttacker();
            string from = attacker != null ? FefCombatPlus.Nm(attacker) : "";
            string on = FefCombatPlus.Nm(__instance);
            string kind = hit.m_hitType == HitData.HitType.Burning ? " (burning)"
                : hit.m_hitType == HitData.HitType.Poisoned ? " (poison)"
                : hit.m_hitType == HitData.HitType.Freezing ? " (frost)" : "";

            // so the whole fight reads, attack by attack, for everyone watching
            string left = Mathf.CeilToInt(Mathf.Max(0f, __instance.GetHealth())) + "/" + Mathf.CeilToInt(__instance.GetMaxHealth());
            // The raw float goes over the wire so the summary adds exact amounts; only the text is
            // rounded.
            FefCombatLog.Shared("dmg", from, on, dealt,
                on + " takes " + Mathf.RoundToInt(dealt) + " damage" + (from.Length > 0 && attacker != __instance ? " from " + from : "") + kind + " (" + left + ")");

            // Health at or below 0 right after this hit; the "down" line carries amount 0 so it
            // never adds to the damage totals.
            if (__instance.GetHealth() <= 0f)
                FefCombatLog.Shared("down", from, on, 0f,
                    on + (__instance is Player ? " is down!" : " falls") + (from.Length > 0 && attacker != __instance ? " to " + from : "") + ".");
        }
        catch (Exception e) { Jotunn.Logger.LogWarning("combat log: " + e.Message); }
    }
}
