/*
 * Holds a hire's behaviour options and round-trips them through a pipe-separated string. Pack
 * writes aggression as an integer, flags as 0 or 1 and distances in invariant culture, and Unpack
 * reads them back with per-field defaults before Clamp enforces the ranges. HireSpec is a plain
 * record of name, race, class, subclass and two flags.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Utils;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    public class HireSettings
    {
        public HireAggro Aggro = HireAggro.Defensive;
        public bool Stay;
        // Distances in metres.
        public float TravelMin = 2.5f, TravelMax = 8f;
        public float FightMin = 1.5f, FightMax = 20f;
        public float Chase = 25f;
        public bool Mute;

        // Pipe-packed.
        public string Pack() => string.Join("|", ((int)Aggro).ToString(), Stay ? "1" : "0", F(TravelMin), F(TravelMax),
            F(FightMin), F(FightMax), F(Chase), Mute ? "1" : "0");

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator so the text parses in any locale;
        /// "0.#" keeps one decimal, so 2.54 packs as "2.5".
        /// </summary>
        static string F(float v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

        public static HireSettings Unpack(string s)
        {
            float P(string x, float d) => float.TryParse(x, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : d;
            var o = new HireSettings();
            var p = (s ?? "").Split('|');
            // Fewer than seven fields yields all defaults; the eighth field, Mute, is optional, so
            // seven-field strings still load.
            if (p.Length < 7) return o;
            // Non-numeric text falls back to 1, and any number is clamped into 0..2.
            o.Aggro = (HireAggro)Mathf.Clamp(int.TryParse(p[0], out int a) ? a : 1, 0, 2);
            o.Stay = p[1] == "1";
            o.TravelMin = P(p[2], o.TravelMin); o.TravelMax = P(p[3], o.TravelMax);
            o.FightMin = P(p[4], o.FightMin); o.FightMax = P(p[5], o.FightMax);
            o.Chase = P(p[6], o.Chase);
            o.Mute = p.Length > 7 && p[7] == "1";
            o.Clamp();
            return o;
        }

        public void Clamp()
        {
            TravelMin = Mathf.Clamp(TravelMin, 1f, 15f);
            // Each maximum is clamped after its minimum so it stays above it; TravelMin 15 forces
            // TravelMax to at least 16, and FightMax stays at least 2 m above FightMin.
            TravelMax = Mathf.Clamp(TravelMax, TravelMin + 1f, 40f);
            FightMin = Mathf.Clamp(FightMin, 0f, 10f);
            FightMax = Mathf.Clamp(FightMax, FightMin + 2f, 60f);
            Chase = Mathf.Clamp(Chase, 5f, 60f);
        }
    }

    public class HireSpec
    {
        public string Name;
        public string Race;
        public string Class;
        public string Subclass;
        public bool Female;
        public bool Custom;
    }
}
