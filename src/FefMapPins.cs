using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The mod's map pins: their colours (enemies red, your companions blue, your party's green), and
    /// the label declutter - a label of ours that would sit on another shown label is hidden, a
    /// vanilla label never is.
    /// </summary>
    public static class FefMapPins
    {
        public static readonly Color Enemy = new Color(1f, 0.25f, 0.2f);
        public static readonly Color OwnCompanion = new Color(0.3f, 0.6f, 1f);
        public static readonly Color AllyCompanion = new Color(0.35f, 0.9f, 0.45f);

        private static readonly Dictionary<Minimap.PinData, Color> s_tints = new Dictionary<Minimap.PinData, Color>();
        private static readonly HashSet<Minimap.PinData> s_mine = new HashSet<Minimap.PinData>();
        private static readonly HashSet<Minimap.PinData> s_hidden = new HashSet<Minimap.PinData>();
        private static float s_next;

        public static void Tint(Minimap.PinData pin, Color c)
        {
            if (pin != null)
            {
                s_tints[pin] = c;
            }
        }

        /// <summary>Takes the colour off, and forgets the pin as ours.</summary>
        public static void Untint(Minimap.PinData pin)
        {
            if (pin == null)
            {
                return;
            }
            s_tints.Remove(pin);
            s_mine.Remove(pin);
            s_hidden.Remove(pin);
        }

        public static bool TintOf(Minimap.PinData pin, out Color c)
        {
            c = Color.white;
            return pin != null && s_tints.TryGetValue(pin, out c);
        }

        /// <summary>Marks a pin as one of ours, so its label may give way to others; returns the pin.</summary>
        public static Minimap.PinData Mine(Minimap.PinData pin)
        {
            if (pin != null)
            {
                s_mine.Add(pin);
            }
            return pin;
        }

        public static bool IsHidden(Minimap.PinData pin) => pin != null && s_hidden.Contains(pin);

        /// <summary>
        /// Which labels to hide. Labels of other mods and the game (mod false) always show; a label of
        /// ours (mod true) is hidden when it overlaps one of those or one of ours shown before it.
        /// </summary>
        public static bool[] Declutter(List<Rect> labels, List<bool> mod)
        {
            int n = labels == null ? 0 : labels.Count;
            bool[] hide = new bool[n];
            var shown = new List<Rect>();
            for (int i = 0; i < n; i++)
            {
                if (!Ours(mod, i))
                {
                    shown.Add(labels[i]);
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (!Ours(mod, i))
                {
                    continue;
                }
                Rect r = labels[i];
                if (shown.Any(s => s.Overlaps(r)))
                {
                    hide[i] = true;
                }
                else
                {
                    shown.Add(r);
                }
            }
            return hide;
        }

        private static bool Ours(List<bool> mod, int i) => mod != null && i < mod.Count && mod[i];

        /// <summary>Where a pin's label sits on the large map, in screen pixels around the map's centre.</summary>
        private static Rect LabelRect(Minimap map, Minimap.PinData pin, Vector3 center)
        {
            float ppm = 12f / Mathf.Max(0.0001f, map.LargeZoom * map.m_pixelSize);
            float x = FefImgui.W * 0.5f + (pin.m_pos.x - center.x) * ppm;
            float y = FefImgui.H * 0.5f - (pin.m_pos.z - center.z) * ppm;
            float w = 8f * pin.m_name.Length + 8f;
            return new Rect(x - w * 0.5f, y + 14f, w, 18f);
        }

        private static List<Minimap.PinData> Labelled(Minimap map)
        {
            return map.m_pins.Where(p => p != null && !string.IsNullOrEmpty(p.m_name)).ToList();
        }

        /// <summary>Runs the declutter over the map's pins now.</summary>
        public static void DeclutterNow()
        {
            Minimap map = Minimap.instance;
            s_hidden.Clear();
            if (map == null)
            {
                return;
            }
            // Pins gone from the map are forgotten.
            s_mine.RemoveWhere(p => !map.m_pins.Contains(p));
            foreach (Minimap.PinData p in s_tints.Keys.Where(p => !map.m_pins.Contains(p)).ToList())
            {
                s_tints.Remove(p);
            }
            Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<Minimap.PinData> pins = Labelled(map);
            bool[] hide = Declutter(pins.Select(p => LabelRect(map, p, center)).ToList(), pins.Select(p => s_mine.Contains(p)).ToList());
            for (int i = 0; i < pins.Count; i++)
            {
                if (hide[i])
                {
                    s_hidden.Add(pins[i]);
                }
            }
        }

        /// <summary>
        /// How many shown labels of ours overlap another shown label; msg says how many of ours
        /// there are and which are hidden.
        /// </summary>
        public static int ShownOverlaps(out string msg)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                msg = "no map";
                return 0;
            }
            Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            List<Minimap.PinData> shown = Labelled(map).Where(p => !s_hidden.Contains(p)).ToList();
            List<Rect> rects = shown.Select(p => LabelRect(map, p, center)).ToList();
            int overlaps = 0;
            for (int i = 0; i < shown.Count; i++)
            {
                if (!s_mine.Contains(shown[i]))
                {
                    continue;
                }
                for (int j = 0; j < shown.Count; j++)
                {
                    if (j != i && rects[i].Overlaps(rects[j]))
                    {
                        overlaps++;
                        break;
                    }
                }
            }
            List<Minimap.PinData> hidden = Labelled(map).Where(p => s_hidden.Contains(p)).ToList();
            msg = Labelled(map).Count(p => s_mine.Contains(p)) + " labels of ours, " + overlaps + " overlapping"
                + (hidden.Count > 0 ? ", " + hidden.Count + " hidden at " + string.Join(", ", hidden.Select(p => p.m_name + " " + p.m_pos.ToString("0")))
                                    : ", none hidden");
            return overlaps;
        }

        /// <summary>While the large map is up, the declutter runs four times a second.</summary>
        internal static void Tick(Minimap map)
        {
            if (map == null || map.m_mode != Minimap.MapMode.Large || Time.time < s_next)
            {
                return;
            }
            s_next = Time.time + 0.25f;
            DeclutterNow();
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    public static class FefMapPins_Update_Patch
    {
        private static void Postfix(Minimap __instance)
        {
            try { FefMapPins.Tick(__instance); }
            catch { } // the declutter is cosmetic; it never breaks the map
        }
    }
}
