using UnityEngine;

namespace FairyRace
{
    /// Screen rects (pixels, top-left origin, as IMGUI uses them) of pieces of the inventory
    /// panel, so windows drawn over the inventory can keep clear of them.
    public partial class FefInventoryUi
    {
        private static readonly Vector3[] s_pxC = new Vector3[4];
        private static readonly string[] FooterPieces = { "Sort", "Stash", "Bag", "Trash", "TrashLabel", "Coins" };

        /// <summary>
        /// The row under the character panel with Sort, Stash, the Bag of Holding button, the
        /// trash slot and the coins. False while the panel isn't built or isn't showing.
        /// </summary>
        public static bool FooterRowPx(out UnityEngine.Rect footer)
        {
            footer = default(UnityEngine.Rect);
            FefInventoryUi x = Instance;
            if (x == null || !x._built || x._root == null || !x._root.gameObject.activeInHierarchy) return false;
            bool any = false;
            foreach (string name in FooterPieces)
            {
                Transform t = x._root.Find(name);
                if (!PxOf(t as RectTransform, out UnityEngine.Rect r)) continue;
                footer = any ? UnityEngine.Rect.MinMaxRect(Mathf.Min(footer.xMin, r.xMin), Mathf.Min(footer.yMin, r.yMin),
                    Mathf.Max(footer.xMax, r.xMax), Mathf.Max(footer.yMax, r.yMax)) : r;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// The player's inventory grid and the character panel beside it (the equipment doll,
        /// food, stats and the footer row). False while either isn't showing.
        /// </summary>
        public static bool GridAndPanelPx(out UnityEngine.Rect grid, out UnityEngine.Rect panel)
        {
            grid = default(UnityEngine.Rect);
            panel = default(UnityEngine.Rect);
            FefInventoryUi x = Instance;
            if (x == null || !x._built || x._gui == null || x._gui.m_playerGrid == null) return false;
            RectTransform g = x._gui.m_playerGrid.m_gridRoot != null ? x._gui.m_playerGrid.m_gridRoot
                : x._gui.m_playerGrid.transform as RectTransform;
            if (!PxOf(g, out grid)) return false;
            return PxOf(x._root, out panel);
        }

        private static bool PxOf(RectTransform rt, out UnityEngine.Rect r)
        {
            r = default(UnityEngine.Rect);
            if (rt == null || !rt.gameObject.activeInHierarchy) return false;
            rt.GetWorldCorners(s_pxC);
            float minX = Mathf.Min(s_pxC[0].x, s_pxC[2].x), maxX = Mathf.Max(s_pxC[0].x, s_pxC[2].x);
            float minY = Mathf.Min(s_pxC[0].y, s_pxC[2].y), maxY = Mathf.Max(s_pxC[0].y, s_pxC[2].y);
            r = UnityEngine.Rect.MinMaxRect(minX, Screen.height - maxY, maxX, Screen.height - minY);
            return r.width > 0f && r.height > 0f;
        }
    }
}
