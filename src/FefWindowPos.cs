using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Remembers where a window was dragged (stored in PlayerPrefs) and clamps it
    /// back onto the screen, so a window moved on a large monitor stays reachable
    /// on a smaller one. Shared by every FEF window.
    /// </summary>
    public static class FefWindowPos
    {
        /// <summary>
        /// For example, id "Dice" gives the keys "FEF.WinPos.Dice.x" and "FEF.WinPos.Dice.y".
        /// </summary>
        static string K(string id, string c) => "FEF.WinPos." + id + "." + c;

        /// <summary>Pin a saved position onto the screen. Zero/negative screen
        /// dimensions leave the rect alone.</summary>
        public static Rect Clamp(Rect r, float sw, float sh)
        {
            if (sw <= 0 || sh <= 0) return r;
            // A window larger than the screen pins to 0. For example, sw 1280, width 400 and x
            // 1500 give x 880.
            float x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, sw - r.width));
            float y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, sh - r.height));
            // Mathf.Clamp passes NaN through because its comparisons fail, so NaN is reset to the
            // corner here.
            if (float.IsNaN(r.x) || float.IsNaN(r.y)) { x = 0; y = 0; }
            return new Rect(x, y, r.width, r.height);
        }

        public static bool Has(string id)
        {
            // Any PlayerPrefs exception reads as no saved position.
            try { return PlayerPrefs.HasKey(K(id, "x")) && PlayerPrefs.HasKey(K(id, "y")); }
            catch { return false; }
        }

        public static void Save(string id, Vector2 pos)
        {
            try
            {
                PlayerPrefs.SetFloat(K(id, "x"), pos.x);
                PlayerPrefs.SetFloat(K(id, "y"), pos.y);
                PlayerPrefs.Save();
            }
            catch { }
        }

        public static void Forget(string id)
        {
            try { PlayerPrefs.DeleteKey(K(id, "x")); PlayerPrefs.DeleteKey(K(id, "y")); }
            catch { }
        }

        /// <summary>Where this window should open: its saved position (clamped to
        /// the CURRENT screen), else the caller's default.</summary>
        public static Rect Restore(string id, Rect def, float sw, float sh)
        {
            if (!Has(id)) return Clamp(def, sw, sh);
            // Only the position is stored; the size always comes from the caller's default.
            return Clamp(new Rect(PlayerPrefs.GetFloat(K(id, "x")), PlayerPrefs.GetFloat(K(id, "y")),
                def.width, def.height), sw, sh);
        }

        /// <summary>
        /// The per-window hook for IMGUI panels. Call Begin before GUI.Window and End after
        /// it with the rect it returned; the slot restores the window on first use,
        /// keeps it on screen, and saves the position once the drag ends.
        /// </summary>
        public sealed class Slot
        {
            public readonly string Id;
            Rect m_rect;
            bool m_set, m_dirty;

            public Slot(string id) { Id = id; }

            /// <summary>Returns the rect to give GUI.Window.</summary>
            public Rect Begin(Rect def, float sw, float sh)
            {
                if (!m_set)
                {
                    m_rect = FefWindowPos.Restore(Id, def, sw, sh);
                    m_set = true;
                }
                // The rect is re-clamped every call, so a screen resize or a changed default size
                // cannot push the window off screen.
                m_rect = FefWindowPos.Clamp(new Rect(m_rect.x, m_rect.y, def.width, def.height), sw, sh);
                return m_rect;
            }

            /// <summary>Feed back what GUI.Window returned. The position is saved
            /// only after the mouse button is released.</summary>
            public void End(Rect result)
            {
                // Changes of 0.01 or less are ignored as float noise.
                if (Mathf.Abs(result.x - m_rect.x) > 0.01f || Mathf.Abs(result.y - m_rect.y) > 0.01f)
                {
                    m_rect = result;
                    m_dirty = true;
                }
                // The position is written only once the left button is up, not on every drag
                // frame.
                if (m_dirty && !Input.GetMouseButton(0))
                {
                    FefWindowPos.Save(Id, m_rect.position);
                    m_dirty = false;
                }
            }

            /// <summary>Force a re-read on the next Begin.</summary>
            public void Reload() { m_set = false; m_dirty = false; }
        }
    }
}
