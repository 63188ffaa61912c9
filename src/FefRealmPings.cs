using System;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Pings on a realm's map. The large map shows the realm, not the world under it, so a point on the
    /// screen is turned into a point in the realm here, and the pings that land in the realm are drawn onto it.</summary>
    public static class FefRealmPings
    {
        private static FefRealmBuild.Instance s_inst;
        private static Rect s_rect;
        private static float s_cx, s_cz, s_half;
        private static float s_at = -99f;

        /// <summary>The large realm map was drawn in the last half second, so ToWorld can read it.</summary>
        public static bool Live => s_inst != null && Time.unscaledTime - s_at < 0.5f;

        /// <summary>Keeps where the large map drew the realm: the GUI rect m shows realm coordinates cx ± half,
        /// cz ± half.</summary>
        public static void Remember(FefRealmBuild.Instance inst, Rect m, float cx, float cz, float half)
        {
            s_inst = inst;
            s_rect = m;
            s_cx = cx;
            s_cz = cz;
            s_half = half;
            s_at = Time.unscaledTime;
        }

        /// <summary>The realm point under a screen point (y up, as Input.mousePosition), on the ground. False
        /// when the large realm map isn't showing or the point is off it.</summary>
        public static bool ToWorld(Vector3 screen, out Vector3 world)
        {
            world = Vector3.zero;
            if (!Live) return false;
            Vector2 g = new Vector2(screen.x, Screen.height - screen.y);
            if (!s_rect.Contains(g)) return false;
            float x = s_cx - s_half + (g.x - s_rect.x) / s_rect.width * 2f * s_half;
            float z = s_cz - s_half + (s_rect.yMax - g.y) / s_rect.height * 2f * s_half;
            world = s_inst.Anchor + new Vector3(x, s_inst.Ground(x, z), z);
            return true;
        }

        /// <summary>A ring for every ping that lies in the realm, where the map P draws it.</summary>
        public static void Draw(FefRealmBuild.Instance inst, Func<Vector3, Vector2> P, Rect clip, bool large)
        {
            if (Minimap.instance == null || inst == null) return;
            float s = large ? 14f : 9f;
            Color was = GUI.color;
            foreach (Minimap.PinData pin in Minimap.instance.m_pins.Where(x => x.m_type == Minimap.PinType.Ping && inst.Contains(x.m_pos, 1.15f)))
            {
                Vector2 at = P(pin.m_pos);
                if (!clip.Contains(at)) continue;
                float pulse = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 6f);
                GUI.color = Color.black;
                GUI.DrawTexture(new Rect(at.x - s / 2f - 2f, at.y - s / 2f - 2f, s + 4f, s + 4f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.95f, 0.35f) * pulse;
                GUI.DrawTexture(new Rect(at.x - s / 2f, at.y - s / 2f, s, s), Texture2D.whiteTexture);
            }
            GUI.color = was;
        }
    }
}
