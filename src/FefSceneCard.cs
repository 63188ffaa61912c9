using System;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// "CHAPTER 3 / The Undercroft". A short title card when a chapter
/// begins, read off the tale so a short session still FEELS like a
/// campaign. Cosmetic, and it eats no clicks: the card is drawn and
/// forgotten, it has no click handling.
///
/// Never reassign GUI.skin.label. That does not dress the label, it
/// REPLACES the default skin for every form drawn after it. We have our
/// own GUIStyles; nothing here touches the default skin.
/// </summary>
public class FefSceneCard : MonoBehaviour
{
    /// <summary>
    /// Set by both Broadcast and Show, so it holds the last title sent or shown even when the card
    /// was never drawn here.
    /// </summary>
    public static string LastTitle = "";
    private static FefSceneCard s_inst;
    private static string s_title = "";
    private static string s_sub = "";
    private static Color s_col = new Color(1f, 0.8f, 0.4f);
    /// <summary>
    /// Both start far in the past, so now &gt; s_until on the first OnGUI and nothing draws until
    /// Show is called.
    /// </summary>
    private static float s_at = -99f;
    private static float s_until = -99f;
    private static GUIStyle s_big, s_line;
    public static int Shown;

    /// <summary>
    /// Sends the card to everyone at the table through the tale.
    ///
    /// onlyTo, when set, names the only one meant to see it.
    /// </summary>
    public static void Broadcast(string title, string sub, string onlyTo = null)
    {
        // Recorded before the send, so a failure inside FefTale still leaves the title behind; any
        // exception from the send is swallowed.
        LastTitle = title;
        try { FefTale.ToAll("card|" + FefTale.Clean(title) + "|"
            + FefTale.Clean(sub ?? "") + "|" + FefTale.Clean(onlyTo ?? "")); }
        catch { }
    }

    public static void Show(string title, string sub)
    {
        // A null or empty title is ignored and leaves any card already on screen as it was.
        if (string.IsNullOrEmpty(title)) { return; }
        if (s_inst == null)
        {
            GameObject go = new GameObject("FEF_SceneCard");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefSceneCard>();
        }
        s_title = title; s_sub = sub ?? "";
        // If the theme cannot be read, the card keeps the previous glow, or the amber default on
        // first use.
        try { s_col = FefTale.Theme.Glow; } catch { }
        // Unscaled time keeps the four-second card running even while game time is paused or
        // slowed.
        s_at = Time.unscaledTime;
        s_until = s_at + 4f;
        LastTitle = title;
        Shown++;
    }

    private void Awake() { useGUILayout = false; }

    private void OnGUI()
    {
        float now = Time.unscaledTime;
        // Once the four seconds pass, this returns before any style or matrix work, so an idle
        // card costs nearly nothing.
        if (now > s_until) { return; }
        // Repaint only: this never draws a Box, so nothing can latch and
        // stick on screen.
        if (Event.current == null || Event.current.type != EventType.Repaint) { return; }
        FefImgui.Ensure();
        if (s_big == null)
        {
            s_big = new GUIStyle(FefImgui.Title)
            { fontSize = 46, alignment = TextAnchor.MiddleCenter, wordWrap = false, fontStyle = FontStyle.Bold };
            s_line = new GUIStyle(FefImgui.Body)
            { fontSize = 22, alignment = TextAnchor.MiddleCenter, wordWrap = true, fontStyle = FontStyle.Italic };
        }
        // Lower depth draws on top; -45 sits under the speech card at -40 in number, so the two
        // overlap by that order.
        GUI.depth = -45;   // over the scene, under the open forms
        Matrix4x4 prev = FefImgui.Begin();
        try
        {
        // Fades in and out across the four seconds.
        float a = Mathf.Clamp01((now - s_at) / 0.4f)
                * Mathf.Clamp01((s_until - now) / 0.8f);
        // Width caps at 900 and keeps 40 on each side, so on a 700-wide GUI space it shrinks to
        // 620.
        float w = Mathf.Min(900f, FefImgui.W - 80f);
        float x = (FefImgui.W - w) / 2f;
        float y = FefImgui.H * 0.34f;
        Color prevCol = GUI.color;
        Color haze = new Color(s_col.r, s_col.g, s_col.b, 0.85f * a);
        GUI.color = new Color(0f, 0f, 0f, 0.55f * a);
        GUI.DrawTexture(new Rect(x, y - 14f, w, 128f), Texture2D.whiteTexture);   // a soft wash
        GUI.color = haze;
        // The seal lines grow outward from the centre over the first 0.6 seconds, e.g. at 0.3
        // seconds they are half the width.
        float seal = w * Mathf.Clamp01((now - s_at) / 0.6f);
        GUI.DrawTexture(new Rect((FefImgui.W - seal) / 2f, y - 14f, seal, 3f), Texture2D.whiteTexture);
        GUI.DrawTexture(new Rect((FefImgui.W - seal) / 2f, y + 111f, seal, 3f), Texture2D.whiteTexture);
        // Title text is the glow lightened 35% toward white, fading with the same alpha as the
        // wash.
        s_big.normal.textColor = new Color(
            Mathf.Lerp(1f, s_col.r, 0.35f), Mathf.Lerp(1f, s_col.g, 0.35f),
            Mathf.Lerp(1f, s_col.b, 0.35f), a);
        s_line.normal.textColor = new Color(0.92f, 0.9f, 0.85f, a);
        // Reset to white so the label colour comes from the style alone, not tinted by the seal
        // colour set above.
        GUI.color = Color.white;
        GUI.Label(new Rect((FefImgui.W - w) / 2f, y, w, 60f), FefLoc.L(s_title).ToUpperInvariant(), s_big);
        if (s_sub.Length > 0)
        {
            GUI.Label(new Rect((FefImgui.W - w) / 2f + 20f, y + 60f, w - 40f, 44f),
                FefLoc.L(s_sub), s_line);
        }
        // Restores the colour for whatever draws after this card in the same frame.
        GUI.color = prevCol;
        }
        finally { FefImgui.End(prev); }
    }
}
