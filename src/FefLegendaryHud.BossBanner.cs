/*
 * Shows a timed title banner, a short flash message and a boss status line over the game view. Any
 * caller sets the banner or flash text through the static methods, which store it with an expiry
 * time; OnGUI reads that shared static state on every repaint while a local player exists. The two
 * text styles are built once on first draw. All drawing happens between pushing a GUI scale and
 * restoring the saved matrix.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.GUI;
using UnityEngine;

namespace FairyRace;

public class FefLegendaryHud : MonoBehaviour
{
    private static string s_title;
    private static string s_sub;
    private static string s_flash;
    private static float s_bannerUntil;
    private static float s_flashUntil;
    private static GUIStyle s_big;
    private static GUIStyle s_small;

    public static void Banner(string title, string sub)
    {
        s_title = title;
        s_sub = sub;
        // The banner stays up for 3.5 seconds from the call; a new call replaces the text and
        // restarts the timer.
        s_bannerUntil = Time.time + 3.5f;
    }

    public static void Flash(string text)
    {
        s_flash = text;
        s_flashUntil = Time.time + 2.5f;
    }

    private void Awake()
    {
        // With layout off, OnGUI skips the layout pass, and the repaint check below still filters
        // the remaining events.
        useGUILayout = false;
    }

    private void OnGUI()
    {
        if (Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }
        if (Player.m_localPlayer == null)
        {
            return;
        }
        // Both styles are created together on the first repaint, because GUI.skin can only be read
        // inside OnGUI; the small style copies the big one and then overrides size, weight and
        // colour.
        if (s_big == null)
        {
            Font valheimFont = FifthEdHud.ValheimFont();
            s_big = new GUIStyle(GUI.skin.label)
            {
                fontSize = 46,
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold
            };
            if (valheimFont != null)
            {
                s_big.font = FefLoc.Font(valheimFont);
            }
            s_big.normal.textColor = new Color(1f, 0.78f, 0.35f);
            s_small = new GUIStyle(s_big)
            {
                fontSize = 20,
                fontStyle = FontStyle.Normal
            };
            s_small.normal.textColor = new Color(0.95f, 0.9f, 0.8f);
        }
        float sw; float sh; Matrix4x4 saved = FairyGuiScale.Push(out sw, out sh);
        if (Time.time < s_bannerUntil)
        {
            // Fades out only over the last 0.6 seconds: with 0.3 seconds left alpha is 0.5, and
            // earlier the ratio exceeds 1 and clamps to fully opaque.
            float alpha = Mathf.Clamp01((s_bannerUntil - Time.time) / 0.6f);
            // GUI.color is global state, so the previous tint is restored after the banner to keep
            // later drawing untinted.
            Color wasColor = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f * alpha);
            GUI.DrawTexture(new Rect(0f, sh * 0.26f, sw, 110f), FefImgui.White);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(new Rect(0f, sh * 0.26f + 6f, sw, 60f), FefLoc.L(s_title), s_big);
            GUI.Label(new Rect(0f, sh * 0.26f + 66f, sw, 34f), FefLoc.L(s_sub), s_small);
            GUI.color = wasColor;
        }
        if (Time.time < s_flashUntil && !string.IsNullOrEmpty(s_flash))
        {
            FifthEdHud.DrawShadowed(new Rect(sw / 2f - 300f, sh * 0.2f, 600f, 30f), s_flash, 20);
        }
        Character boss = EnemyHud.instance != null ? EnemyHud.instance.GetActiveBoss() : null;
        if (boss != null)
        {
            FefLegendaryBoss lb = boss.GetComponent<FefLegendaryBoss>();
            int resistLeft = FefLegendary.ResistancesLeft(boss);
            // Filled and empty dots always total three marks, so resistLeft must lie between 0 and
            // 3; for example, 1 left draws one filled and two empty.
            string line = "Legendary Resistance " + new string('\u25cf', resistLeft) + new string('\u25cb', 3 - resistLeft);
            if (lb != null)
            {
                // Filled diamonds floor at zero and empties use the clamped count, so 2 actions
                // left draws two filled and one empty.
                line += "     Legendary Actions " + new string('\u25c6', Mathf.Max(0, lb.ActionsLeft))
                    + new string('\u25c7', 3 - Mathf.Clamp(lb.ActionsLeft, 0, 3));
            }
            FifthEdHud.DrawShadowed(new Rect(sw / 2f - 250f, 146f, 620f, 26f), line, 16);
        }
        // Restores the matrix saved by Push so the scaling does not carry into other GUI drawing.
        GUI.matrix = saved;
    }
}
