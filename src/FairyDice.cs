/*
 * Adds a /roll chat command. A Chat.InputText prefix intercepts text that starts with /roll,
 * FairyDice.Roll parses the rest as dice notation and rolls with Unity's random, and the result is
 * shouted to chat. Invalid input prints usage only locally. Returning false keeps the raw command
 * from going out as normal chat.
 */
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using static Terminal;

namespace FairyRace;

/// Chat dice: /roll 2d6+3 shouts the result in chat for everyone to see.
public static class FairyDice
{
    /// <summary>
    /// The pattern captures an optional count, the sides after 'd', and an optional signed
    /// modifier; '2d6+3' gives the groups '2', '6' and '+3'.
    /// </summary>
    private static readonly Regex Spec = new Regex(@"^(\d*)d(\d+)\s*([+-]\s*\d+)?$", RegexOptions.IgnoreCase);

    public static string Roll(string spec)
    {
        // Empty input rolls one d20, and all spaces are removed, so '2d6 + 3' becomes '2d6+3'.
        spec = string.IsNullOrWhiteSpace(spec) ? "d20" : spec.Trim().Replace(" ", "");
        var m = Spec.Match(spec);
        if (!m.Success) return null;

        // A bare 'd8' leaves the count group empty, which means one die.
        int count = string.IsNullOrEmpty(m.Groups[1].Value) ? 1 : int.Parse(m.Groups[1].Value);
        int sides = int.Parse(m.Groups[2].Value);
        int mod = m.Groups[3].Success ? int.Parse(m.Groups[3].Value.Replace(" ", "")) : 0;
        // Input outside 1–20 dice or 2–1000 sides returns null, the same as text that does not
        // match.
        if (count < 1 || count > 20 || sides < 2 || sides > 1000) return null;

        var rolls = new System.Collections.Generic.List<int>();
        // The integer Range excludes its maximum, so sides + 1 yields values from 1 to sides.
        for (int i = 0; i < count; i++) rolls.Add(UnityEngine.Random.Range(1, sides + 1));
        int total = rolls.Sum() + mod;

        string detail = string.Join(" + ", rolls);
        if (mod != 0) detail += (mod > 0 ? " + " : " - ") + Mathf.Abs(mod);
        string tag = count == 1 && sides == 20 && rolls[0] == 20 ? " NATURAL 20!" :
                     (count == 1 && sides == 20 && rolls[0] == 1 ? " natural 1..." : "");
        // For '2d6+3' with rolls 4 and 2, this returns 'rolls 2d6+3: 4 + 2 + 3 = 9'; a lone d20
        // showing 20 returns 'rolls d20: 20 NATURAL 20!'.
        return "rolls " + spec + ": " + (count > 1 || mod != 0 ? detail + " = " : "") + total + tag;
    }
}

[HarmonyPatch(typeof(Chat), nameof(Chat.InputText))]
public static class FairyDice_Chat_Patch
{
    private static bool Prefix(Chat __instance)
    {
        // The input field and its text property are read by reflection, so the field's type is
        // never referenced directly.
        var field = Traverse.Create(__instance).Field("m_input");
        var input = field.GetValue();
        var textProp = input?.GetType().GetProperty("text");
        string text = textProp?.GetValue(input, null) as string;
        if (string.IsNullOrEmpty(text) || !text.StartsWith("/roll", System.StringComparison.OrdinalIgnoreCase))
            return true;

        // The spec is everything after the five characters of '/roll'; a bare '/roll' gives an
        // empty spec and therefore a d20.
        string result = FairyDice.Roll(text.Substring(5));
        if (result == null)
        {
            __instance.AddString(FefLoc.L("Usage: /roll, /roll d20, /roll 2d6+3"));
            return false;
        }
        __instance.SendText(Talker.Type.Shout, "*" + result + "*");
        return false;
    }
}
