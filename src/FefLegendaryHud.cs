/*
 * Draws boss announcements from OnGUI, on repaint events only. Banner and Flash store their text
 * and expiry time in static fields, so any code can post without a reference to the component.
 * When the game's enemy HUD shows an active boss, it also draws pips for that boss's remaining
 * Legendary Resistances and, if the boss carries a FefLegendaryBoss, its remaining legendary
 * actions.
 */
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // Boss announcements and the legendary tallies — Legendary Resistance pips and Legendary
    // Action pips — on the boss bar, so the mechanic is visible rather than guessed at.
    public class FefLegendaryHud : MonoBehaviour
    {
        /// <summary>
        /// Only one banner and one flash exist at a time; a new call overwrites the text and
        /// restarts its timer.
        /// </summary>
        static string s_title, s_sub, s_flash;
        static float s_bannerUntil, s_flashUntil;
        static GUIStyle s_big, s_small;
        public static void Banner(string title, string sub) { s_title = title; s_sub = sub; s_bannerUntil = Time.time + 3.5f; }
        public static void Flash(string text) { s_flash = text; s_flashUntil = Time.time + 2.5f; }
        void Awake() { useGUILayout = false; }
        void OnGUI()
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;    // Repaint only — Layout changes GUI layout and trips ExitGUI (#37)
            if (Player.m_localPlayer == null) return;
            // The styles are built on first draw, inside OnGUI, because GUI.skin can only be read
            // during a GUI call.
            if (s_big == null)
            {
                var f = FifthEdHud.ValheimFont();
                s_big = new GUIStyle(GUI.skin.label) { fontSize = 46, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                if (f != null) s_big.font = FefLoc.Font(f);
                s_big.normal.textColor = new Color(1f, 0.78f, 0.35f);
                s_small = new GUIStyle(s_big) { fontSize = 20, fontStyle = FontStyle.Normal }; s_small.normal.textColor = new Color(0.95f, 0.9f, 0.8f);
            }
            // Push returns the previous GUI matrix, which is restored at the end, and gives the
            // width and height of the scaled canvas.
            var m = FairyGuiScale.Push(out float W, out float H);
            if (Time.time < s_bannerUntil)
            {
                // The banner stays fully opaque until its last 0.6 s, then fades linearly; with
                // 0.3 s left, alpha is 0.5.
                float a = Mathf.Clamp01((s_bannerUntil - Time.time) / 0.6f);
                var old = GUI.color;
                GUI.color = new Color(0, 0, 0, 0.55f * a); GUI.DrawTexture(new Rect(0, H * 0.26f, W, 110), FefImgui.White);
                GUI.color = new Color(1, 1, 1, a);
                GUI.Label(new Rect(0, H * 0.26f + 6, W, 60), FefLoc.L(s_title), s_big);
                GUI.Label(new Rect(0, H * 0.26f + 66, W, 34), FefLoc.L(s_sub), s_small);
                GUI.color = old;
            }
            if (Time.time < s_flashUntil && !string.IsNullOrEmpty(s_flash))
                FifthEdHud.DrawShadowed(new Rect(W / 2f - 300, H * 0.2f, 600, 30), s_flash, 20);

            // The boss bar's own tallies, whenever one of ours is the boss.
            var boss = EnemyHud.instance != null ? EnemyHud.instance.GetActiveBoss() : null;
            if (boss != null)
            {
                var pb = boss.GetComponent<FefLegendaryBoss>();
                int res = FefLegendary.ResistancesLeft(boss);
                // Filled and hollow pips add up to three when the count is within 0..3.
                string line = "Legendary Resistance " + new string('●', res) + new string('○', 3 - res);
                // The count is clamped because the boss's pool can dip below zero after a 2-point
                // spend.
                if (pb != null) line += "     Legendary Actions " + new string('◆', Mathf.Max(0, pb.ActionsLeft)) + new string('◇', 3 - Mathf.Clamp(pb.ActionsLeft, 0, 3));
                FifthEdHud.DrawShadowed(new Rect(W / 2f - 250, 146, 620, 26), line, 16);
            }
            // Restores the matrix taken from Push so later GUI code draws unscaled.
            GUI.matrix = m;
        }
    }
}
