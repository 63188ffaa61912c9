/*
 * Holds one hire's behaviour settings and converts them to and from a pipe-separated string, using
 * invariant culture so numbers read back the same in any locale. Unpack falls back to defaults on
 * short or unparsable input, then Clamp keeps every range valid.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public class HireSettings
    {
        public HireAggro Aggro = HireAggro.Defensive;
        public float TravelMin = 2.5f, TravelMax = 8f;
        public float FightMin = 1.5f, FightMax = 20f;
        public float Chase = 25f;
        public bool  Stay;
        public bool  Mute;

        // запись в тэг приручения: Aggro|Stay|TravelMin|TravelMax|FightMin|FightMax|Chase|Mute
        public string Pack() => string.Join("|",
            ((int)Aggro).ToString(), Stay ? "1" : "0", F(TravelMin), F(TravelMax),
            F(FightMin), F(FightMax), F(Chase), Mute ? "1" : "0");
        /// <summary>
        /// Keeps at most one decimal: 2.5 gives "2.5", 8 gives "8", 2.56 gives "2.6".
        /// </summary>
        private static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        public static HireSettings Unpack(string s)
        {
            var h = new HireSettings();
            var a = (s ?? "").Split('|');
            // Under seven fields returns all defaults; the eighth field is optional, so
            // seven-field strings load with Mute false.
            if (a.Length < 7) return h;
            float P(string x, float d) => float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : d;
            // Non-numeric text becomes 1, and any number is forced into 0..2.
            h.Aggro     = (HireAggro)Mathf.Clamp(int.TryParse(a[0], out var t) ? t : 1, 0, 2);
            h.Stay      = a[1] == "1";
            h.TravelMin = P(a[2], h.TravelMin); h.TravelMax = P(a[3], h.TravelMax);
            h.FightMin  = P(a[4], h.FightMin);  h.FightMax  = P(a[5], h.FightMax);
            h.Chase     = P(a[6], h.Chase);
            h.Mute      = a.Length > 7 && a[7] == "1";
            h.Clamp();
            return h;
        }
        public void Clamp()
        {
            TravelMin = Mathf.Clamp(TravelMin, 1f, 15f);
            // Each max is clamped after its min, so max stays at least one above min: TravelMin
            // 20, TravelMax 3 become 15 and 16.
            TravelMax = Mathf.Clamp(TravelMax, TravelMin + 1f, 40f);
            FightMin  = Mathf.Clamp(FightMin, 0f, 10f);
            FightMax  = Mathf.Clamp(FightMax, FightMin + 2f, 60f);
            Chase     = Mathf.Clamp(Chase, 5f, 60f);
        }
    }
}
