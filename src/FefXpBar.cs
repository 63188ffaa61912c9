/*
 * Shows the local player's XP progress as a bar along the bottom of the screen. Ensure creates one
 * persistent instance. Update polls XP about every 0.4 seconds and caches the XP, level and the
 * thresholds around it. OnGUI draws only on Repaint, eases the fill toward its target and rebuilds
 * the label only when its inputs change. LastLabel, LastFill and Drawn expose what was last drawn.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace FairyRace;

/// <summary>Experience mode hud: a slim accent bar along the bottom of the screen showing the local
/// player's level and how far into the current level the XP is; it fills as XP comes in and flashes on a
/// gain. Hidden in maps and with the hud, like the other hud elements.</summary>
public class FefXpBar : MonoBehaviour
{
    /// <summary>
    /// Before Init this is null, and OnGUI then treats the bar as enabled.
    /// </summary>
    public static ConfigEntry<bool> Show;
    private static FefXpBar s_inst;
    private static GUIStyle s_text;
    private int m_shownLevel = 1;
    private float m_shown = -1f, m_next, m_flashUntil;
    private int m_xp, m_level, m_lo, m_hi;
    public static string LastLabel;
    public static float LastFill = -1f;
    public static bool Drawn;
    private string m_text;
    private int m_textXp, m_textLevel, m_textHi;

    /// <summary>
    /// Disabling layout means OnGUI receives no Layout events.
    /// </summary>
    private void Awake() => useGUILayout = false;

    public static void Init(ConfigFile cfg)
    {
        Show = cfg.Bind("1 Interface", "ExperienceBar", true, "Experience mode: show the XP bar along the bottom of the screen (your level and the XP to the next one).");
    }

    public static void Ensure()
    {
        if (s_inst != null) return;
        var go = new GameObject("FEF_XpBar");
        UnityEngine.Object.DontDestroyOnLoad(go);
        s_inst = go.AddComponent<FefXpBar>();
    }

    private void Update()
    {
        var local = Player.m_localPlayer;
        if (local == null || !FefXp.On || Time.unscaledTime < m_next) return;
        m_next = Time.unscaledTime + 0.4f;
        int xp = FefXp.Xp(local);
        // Skips the flash on the first poll, while m_shown is still -1.
        if (xp > m_xp && m_shown >= 0f) m_flashUntil = Time.unscaledTime + 1.2f;
        m_xp = xp;
        m_level = FefXp.LevelFor(xp);
        m_shownLevel = PlayerLevel.Level(local);
        m_lo = FefXp.Threshold[Mathf.Clamp(m_level, 1, PlayerLevel.MaxLevel)];
        // At max level hi equals lo, which makes the OnGUI fill target 1.
        m_hi = m_level >= PlayerLevel.MaxLevel ? m_lo : FefXp.Threshold[m_level + 1];
    }

    private void OnGUI()
    {
        // Cleared on every Repaint before the early returns, so Drawn stays false whenever the bar
        // is hidden.
        if (Event.current != null && Event.current.type == EventType.Repaint) Drawn = false;
        if (Player.m_localPlayer == null || !FefXp.On || (Show != null && !Show.Value) || Hud.instance == null) return;
        if (Hud.IsUserHidden() || (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)) return;
        if (Event.current == null || Event.current.type != EventType.Repaint) return;
        Drawn = false;
        if (FefImgui.HudHidden) return;
        FefImgui.Ensure();
        var prev = FefImgui.Begin();
        float sw = FefImgui.W, sh = FefImgui.H;
        Drawn = true;
        // On a 1920-wide screen the width is 720; on a 1280-wide screen it is 640.
        float width = Mathf.Min(720f, sw * 0.5f);
        float height = 7f;
        var rect = new Rect(sw / 2f - width / 2f, sh - height - 5f, width, height);
        // With lo 300, hi 900 and xp 600, the target is 300/600 = 0.5.
        float target = m_hi > m_lo ? Mathf.Clamp01((float)(m_xp - m_lo) / (m_hi - m_lo)) : 1f;
        // The first draw snaps to the target; after that the fill rises at 0.8 per second, so
        // going from empty to full takes 1.25 s.
        m_shown = m_shown < 0f ? target : Mathf.MoveTowards(m_shown, target, Time.unscaledDeltaTime * 0.8f);
        // Drops, for example after a level-up resets progress, take effect at once instead of
        // easing down.
        if (target < m_shown) m_shown = target;
        LastFill = target;
        GUI.color = new Color(0f, 0f, 0f, 0.65f); GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), FefImgui.White);
        GUI.color = new Color(0.18f, 0.16f, 0.12f, 0.9f); GUI.DrawTexture(rect, FefImgui.White);
        GUI.color = Time.unscaledTime < m_flashUntil ? new Color(1f, 0.92f, 0.55f) : new Color(0.55f, 0.35f, 0.95f);
        GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * m_shown, rect.height), FefImgui.White);
        GUI.color = new Color(0f, 0f, 0f, 0.35f);
        // Nine ticks divide the bar into tenths.
        for (int i = 1; i < 10; i++) GUI.DrawTexture(new Rect(rect.x + rect.width * i / 10f, rect.y, 1f, rect.height), FefImgui.White);
        GUI.color = Color.white;
        if (s_text == null)
            s_text = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        if (m_text == null || m_textXp != m_xp || m_textLevel != m_shownLevel || m_textHi != m_hi)
        {
            m_textXp = m_xp; m_textLevel = m_shownLevel; m_textHi = m_hi;
            // Max level is judged from the XP-derived level, while the text shows the PlayerLevel
            // value.
            m_text = m_level >= PlayerLevel.MaxLevel
                ? "Level " + m_shownLevel + "  -  " + m_xp.ToString("N0", CultureInfo.InvariantCulture) + " XP (max)"
                : "Level " + m_shownLevel + "  -  " + m_xp.ToString("N0", CultureInfo.InvariantCulture) + " / " + m_hi.ToString("N0", CultureInfo.InvariantCulture) + " XP";
        }
        LastLabel = m_text;
        var label = m_text;
        FefImgui.Shadowed(new Rect(rect.x, rect.y - 17f, rect.width, 16f), label, s_text);
        FefImgui.End(prev);
    }
}
