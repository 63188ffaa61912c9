using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // ============================================================
    // House Rule: lingering injuries.
    // Off by default (House Rules: LingeringInjuries). On: going down or one
    // huge blow (half your health or more) can leave a lasting injury, rolled
    // on a d20 table. The eye, hand, foot and scar are permanent; the rest
    // heal with long rests. A festering wound is only treated by Medicine at
    // a long rest. Some effects are read elsewhere -- walk speed, melee hit
    // penalty, ranged disadvantage, stamina and health regen.
    // ============================================================
    public static class FefInjuries
    {
        // House Rule: lingering injuries (off by default).
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Enabled is null until Init runs, and the rule counts as off until then.
        /// </summary>
        public static bool On => Enabled != null && Enabled.Value;
        /// <summary>
        /// For example, "limp:3,eye:-1".
        /// </summary>
        public const string Key = "fef_injuries"; // "<id>:<rests>" comma separated; rests -1 = permanent
        /// <summary>
        /// Rests and Permanent default to 0/false, so the permanent rows and the minor scar carry
        /// no rest count.
        /// </summary>
        public class Def { public string Id, Name, Effect; public int Rests; public bool Permanent; }
        // d20 table: eye 1, hand 2, foot 3, limp 4, internal 5-7, ribs 8-10,
        // scar 11-13, festering 14-16, minor 17-20.
        public static readonly Def[] Table = new[]
        {
            new Def() { Id="eye",        Name="Lost an eye",      Effect="disadvantage on ranged attacks", Permanent=true },
            new Def() { Id="hand",       Name="Lost a hand",      Effect="-2 to melee attack rolls",        Permanent=true },
            new Def() { Id="foot",       Name="Lost a foot",      Effect="30% slower",                      Permanent=true },
            new Def() { Id="limp",       Name="Limp",             Effect="15% slower",                      Rests=3 },
            new Def() { Id="internal",   Name="Internal injury",  Effect="stamina comes back half as fast", Rests=3 },
            new Def() { Id="ribs",       Name="Broken ribs",      Effect="stamina comes back a quarter slower", Rests=2 },
            new Def() { Id="scar",       Name="Horrible scar",    Effect="a mark that never fades",         Permanent=true },
            new Def() { Id="festering",  Name="Festering wound",  Effect="health comes back a quarter as fast; Medicine (DC 15) at a long rest treats it", Rests=99 },
            new Def() { Id="minor",      Name="Minor scar",       Effect="no lasting effect" },
        };

        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("2 House Rules", "LingeringInjuries", false, FairyRacePlugin.AdminOnly("DMG lingering injuries: a critical hit, going down or one huge blow leaves a lasting injury (lost eye, limp, broken ribs...)."));
        }

        public static Def DefOf(string id) { return Table.FirstOrDefault(d => d.Id == id); }

        public static int TestRoll = -1;      // test only: force this d20 value
        public static int Taken;              // rolls so far
        public static string LastLine = "";   // the roll line shown to the player

        public static Dictionary<string, int> Get(Player p)
        {
            var d = new Dictionary<string, int>();
            var s = CD.Get(p, Key, "") ?? "";
            foreach (var part in s.Split(','))
            {
                var kv = part.Split(':');
                // Unknown ids and malformed pairs are dropped, and an empty string yields nothing.
                // A repeated id keeps its last value.
                if (kv.Length == 2 && DefOf(kv[0]) != null && int.TryParse(kv[1], out var n)) d[kv[0]] = n;
            }
            return d;
        }
        static void Put(Player p, Dictionary<string, int> d)
        {
            // An empty set is written as null rather than an empty string.
            CD.Set(p, Key, d.Count == 0 ? null : string.Join(",", d.Select(kv => kv.Key + ":" + kv.Value).ToArray()));
        }

        /// <summary>
        /// This is false whenever the rule is off, so stored injuries stop mattering but are not
        /// erased.
        /// </summary>
        public static bool Has(Player p, string id) { return On && p != null && Get(p).ContainsKey(id); }

        // Roll the table for a qualifying hit. Returns the line shown (null
        // when injuries are off). A minor scar is shown but not stored.
        public static string Roll(Player p, string cause)
        {
            if (!On || p == null) return null;
            // Range's int maximum is exclusive, which gives 1-20. A TestRoll of 0 or less means a
            // real roll.
            var r = TestRoll > 0 ? TestRoll : UnityEngine.Random.Range(1, 21);
            var id = r == 1 ? "eye" : r == 2 ? "hand" : r == 3 ? "foot" : r == 4 ? "limp" : r <= 7 ? "internal" : r <= 10 ? "ribs" : r <= 13 ? "scar" : r <= 16 ? "festering" : "minor";
            var def = DefOf(id); Taken++;
            LastLine = "Lingering injury (" + cause + ", d20 " + r + "): " + def.Name + " - " + def.Effect + ".";
            if (id != "minor")
            {
                var d = Get(p);
                // Rolling an injury already held resets its count instead of stacking. A limp with
                // 1 rest left goes back to 3.
                d[id] = def.Permanent ? -1 : def.Rests;
                Put(p, d);
                FefCampaign.Log("INJURY", p.GetPlayerName() + ": " + def.Name);
            }
            ((Character)p).Message(MessageHud.MessageType.Center, FefLoc.L(LastLine), 0, null, false);
            FefDiceLog.Add(LastLine);
            return LastLine;
        }

        // Long rest: each healing injury ticks; the festering wound only
        // goes with a Medicine DC 15 check.
        public static void OnLongRest(Player p)
        {
            if (!On || p == null) return;
            var d = Get(p);
            // The keys are copied because the dictionary is changed inside the loop.
            foreach (var id in d.Keys.ToList())
            {
                if (d[id] < 0) continue; // permanent
                if (id == "festering")
                {
                    // A failed check keeps the wound. Its 99 never counts down.
                    if (FefSkills.Check(p, Skill.Medicine, 15, "festering wound", out var o))
                    {
                        d.Remove(id);
                        ((Character)p).Message(MessageHud.MessageType.TopLeft, FefLoc.L("Your festering wound is treated. (" + o + ")"), 0, null, false);
                    }
                }
                else
                {
                    d[id]--;
                    // Ribs stored as 2 drop to 1 on the first rest and are removed on the second.
                    if (d[id] <= 0) { d.Remove(id); ((Character)p).Message(MessageHud.MessageType.TopLeft, FefLoc.L(DefOf(id).Name + " has healed."), 0, null, false); }
                }
            }
            Put(p, d);
        }

        // Clears the injuries that heal with rests; permanentToo clears the
        // permanent ones as well. Returns how many were removed.
        public static int Cure(Player p, bool permanentToo)
        {
            if (p == null) return 0;
            var d = Get(p);
            int n = 0;
            foreach (var id in d.Keys.ToList())
            {
                // The festering count of 99 is not negative, so a non-permanent cure removes it
                // too. This runs even with the rule off.
                if (permanentToo || d[id] >= 0) { d.Remove(id); n++; }
            }
            Put(p, d);
            return n;
        }

        public static float SpeedPenalty(Player p)
        {
            if (!On || p == null) return 0f;
            float f = 0f;
            // The penalties add: foot plus limp gives 0.45.
            if (Has(p, "foot")) f += 0.30f;
            if (Has(p, "limp")) f += 0.15f;
            return f;
        }
        public static int MeleePenalty(Player p, HitData hit)
        {
            return Has(p, "hand") && hit != null && !hit.m_ranged ? 2 : 0;
        }
        // Only while the eye is missing; ranged hits, bows and crossbows count.
        public static bool RangedDisadvantage(Player p, HitData hit)
        {
            return Has(p, "eye") && hit != null && (hit.m_ranged || hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows);
        }
        // Regen multipliers read at ModifyStaminaRegen / ModifyHealthRegen.
        public static float StaminaRegen(Player p) { return Has(p, "internal") ? 0.5f : Has(p, "ribs") ? 0.75f : 1f; }
        public static float HealthRegen(Player p) { return Has(p, "festering") ? 0.25f : 1f; }

        // Checksheet/report line.
        public static string Text(Player p)
        {
            if (!On) return "Lingering injuries aren't in play on this server (House Rules: LingeringInjuries).";
            var d = Get(p);
            if (d.Count == 0) return "No lingering injuries.";
            // Festering shows no count because its number is not a rest countdown.
            return string.Join("\n", d.Select(kv => DefOf(kv.Key).Name + ": " + DefOf(kv.Key).Effect + (kv.Value < 0 ? " (permanent - Regenerate cures it)" : kv.Key == "festering" ? "" : " (" + kv.Value + " long rest" + (kv.Value == 1 ? "" : "s") + " to heal)")).ToArray());
        }
        public static void Commands()
        {
            FefAdmin.Add("injuries", "Your lingering injuries (House Rules: LingeringInjuries).", false).Local = a =>
            {
                FefAdmin.Out(Player.m_localPlayer == null ? "fef: no character loaded." : Text(Player.m_localPlayer));
            };
        }

        // Down once? One roll, taken when the knockdown turns up.
        static bool s_wasDowned;
        /// <summary>
        /// The roll happens only on the change from up to down, so staying down rolls once. The
        /// single static flag follows the local player only.
        /// </summary>
        public static void Tick(Player p)
        {
            var now = FifthEdDowned.IsDowned(p);
            if (now && !s_wasDowned) Roll(p, "you went down");
            s_wasDowned = now;
        }
    }
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class FefInjuries_Massive_Patch
    {
        // Half of max health or more in one hit leaves something.
        static void Prefix(Character __instance, out float __state) { __state = (__instance != null ? __instance.GetHealth() : 0f); }
        static void Postfix(Character __instance, float __state)
        {
            if (!FefInjuries.On || !(__instance is Player p) || p != Player.m_localPlayer || p.IsDead()) return;
            // With max 100, falling from 80 to 30 loses 50, which is at least 50, so it rolls. A
            // hit that kills does not roll. Errors are swallowed so damage handling carries on.
            try { if (__state - p.GetHealth() >= p.GetMaxHealth() * 0.5f) FefInjuries.Roll(p, "a massive blow"); } catch { }
        }
    }
    [HarmonyPatch(typeof(Player), "Update")]
    public static class FefInjuries_Tick_Patch
    {
        /// <summary>
        /// Only the local player rolls or ticks here.
        /// </summary>
        static void Postfix(Player __instance) { if (__instance != Player.m_localPlayer || !FefInjuries.On) return; try { FefInjuries.Tick(__instance); } catch { } }
    }
    [HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
    public static class FefInjuries_Stamina_Patch
    {
        static void Postfix(SEMan __instance, ref float staminaMultiplier)
        {
            if (!FefInjuries.On) return; var p = __instance.m_character as Player; if (p == null || p != Player.m_localPlayer) return;
            // This multiplies with the other modifiers already applied rather than replacing them.
            staminaMultiplier *= FefInjuries.StaminaRegen(p);
        }
    }
    [HarmonyPatch(typeof(SEMan), "ModifyHealthRegen")]
    public static class FefInjuries_Health_Patch
    {
        static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            if (!FefInjuries.On) return; var p = __instance.m_character as Player; if (p == null || p != Player.m_localPlayer) return;
            regenMultiplier *= FefInjuries.HealthRegen(p);
        }
    }
}
