/*
 * Turns dice-log lines into a short HUD animation. A Harmony postfix on the log's Add passes each
 * line to Show, which parses it with one regex into the static fields and stamps the start time.
 * OnGUI, on one persistent object, then draws for 3.3 s from that stamp. It shows either the 3D
 * die's render texture or flat rotated squares, and, once the 0.7 s spin ends, the breakdown
 * tinted by success or failure. A line the regex rejects leaves the previous roll's state and
 * timing as they were.
 */
using System;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace;

// A big animated die on the HUD for every d20 roll added to the dice log. The die tumbles,
// then settles on the face rolled and the result appears beneath it.

// Hooked on FefDiceLog.Add, so every logged roll lights the die up.

[HarmonyPatch(typeof(FefDiceLog), "Add")]
public static class FefDiceFx_Log_Patch
{
    private static void Postfix(string line)
    {
        try
        {
            // While the self-test runs, a line reaches the display only if the test has set
            // FefDiceFxTest.Allow. Any exception is swallowed, so a display problem doesn't escape
            // from the logging call itself.
            if (!FairySelfTest.Running || FefDiceFxTest.Allow)
            {
                FefDiceFx.Show(line);
            }
        }
        catch
        {
        }
    }
}

public class FefDiceFx : MonoBehaviour
{
    public static ConfigEntry<bool> On;
    private static FefDiceFx s_inst;
    /// <summary>
    /// Groups: 1 is an optional Success/Failure prefix, 2 what was rolled, 3 the d20, 4 an optional
    /// second d20, 5 an optional signed modifier, 6 the total and 7 the DC or AC. For example
    /// "Success: Stealth 14/7+3 = 17 vs DC 15" gives 14, 7, +3, 17 and 15.
    /// </summary>
    private static readonly Regex Rx = new(
        @"^(?:(Success|Failure): )?(.*?) (\d+)(?:/(\d+))?([+-]\d+)? = (-?\d+) vs (?:DC|AC) (\d+)",
        RegexOptions.Compiled);

    // State read by the self-test, as well as by the OnGUI below.
    public static int Roll;
    public static int Other = -1;
    public static int Total;
    public static int Dc;
    public static bool Ok;
    public static string What = "";
    public static string Breakdown = "";
    public static bool Shown;
    /// <summary>
    /// Starts far enough in the past that t already exceeds Spin + Hold, so nothing draws before
    /// the first roll.
    /// </summary>
    private static float s_start = -10f;
    /// <summary>
    /// Seconds of tumbling, followed by the seconds the settled result stays up; the last 0.5 s of
    /// Hold is the fade-out.
    /// </summary>
    private const float Spin = 0.7f;
    private const float Hold = 2.6f;
    private static GUIStyle s_result;
    private static GUIStyle s_face;

    public static void Init(ConfigFile cfg)
    {
        On = cfg.Bind("1 Interface", "DiceRolls", true,
            "Show your d20 rolls tumbling on screen (checks, saves and attacks from your dice log).");
        if (s_inst == null)
        {
            var go = new GameObject("FEF_DiceFx");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefDiceFx>();
        }
    }

    // Called for every line added to the dice log. Returns true when it was a d20 roll.
    public static bool Show(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return false;
        }

        Match m = Rx.Match(line);
        if (!m.Success)
        {
            return false;
        }

        Roll = int.Parse(m.Groups[3].Value);
        // -1 marks a single roll, and later code tests Other >= 0 to decide whether to show the
        // second die.
        Other = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : -1;
        Total = int.Parse(m.Groups[6].Value);
        Dc = int.Parse(m.Groups[7].Value);
        // An explicit prefix decides the outcome. Without one the outcome is Total >= Dc, so a 15
        // against DC 15 counts as a success.
        Ok = m.Groups[1].Success ? m.Groups[1].Value == "Success" : Total >= Dc;
        What = m.Groups[2].Value.Trim();
        string mod = m.Groups[5].Success ? m.Groups[5].Value : "+0";
        // A missing modifier shows as + 0. Splitting the sign from the digits makes the example
        // above read "Stealth: 14 (7) + 3 = 17 vs 15".
        Breakdown = What + ": " + Roll + (Other >= 0 ? " (" + Other + ")" : "") + " " + mod.Substring(0, 1)
                    + " " + mod.Substring(1) + " = " + Total + " vs " + Dc;
        // Restarting the timer that OnGUI reads means a new roll replaces one still on screen.
        s_start = Time.unscaledTime;
        Shown = true;
        // The parsed state and Shown are set even when the display is off, and only the 3D roll is
        // skipped. A failure in the 3D roll is logged as a warning and doesn't stop the true
        // return.
        if (On == null || On.Value)
        {
            try
            {
                FefDice3D.Roll(Roll, Other, Spin);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("dice 3D: " + e.Message);
            }
        }

        return true;
    }

    private void Awake()
    {
        useGUILayout = false;
    }

    private void OnGUI()
    {
        if (On != null && !On.Value)
        {
            return;
        }

        // Unscaled time keeps pausing or time scaling from stretching the display. Past 3.3 s, or
        // with no local player, nothing is drawn.
        float t = Time.unscaledTime - s_start;
        if (t > Spin + Hold || Player.m_localPlayer == null)
        {
            return;
        }

        // Drawing only on Repaint keeps the random faces and labels from also being drawn on
        // layout and input events.
        if (Event.current == null || Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Begin returns the previous GUI matrix, and the finally block hands it back to End even
        // if drawing throws.
        Matrix4x4 prev = FefImgui.Begin();
        try
        {
            float cx = FefImgui.W / 2f;
            float cy = FefImgui.H - 250f;
            float size = 74f;
            bool spinning = t < Spin;
            // Opacity stays full until the last 0.5 s, then fades linearly: at t = 3.05, alpha is
            // (3.3 - 3.05) / 0.5 = 0.5.
            float alpha = t > Spin + Hold - 0.5f ? Mathf.Clamp01((Spin + Hold - t) / 0.5f) : 1f;
            // The 3D d20, drawn from its render texture when it is ready.
            if (FefDice3D.Ready)
            {
                const float shown = 165f;
                // The texture goes into a 330 by 165 box that is twice as wide as tall, and
                // everything below it moves up 100 px.
                const float wide = shown * (512f / 256f);
                cy -= 100f;
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(new Rect(cx - wide / 2f, cy - shown / 2f - 10f, wide, shown),
                    FefDice3D.Rt, ScaleMode.ScaleToFit, true);
                GUI.color = Color.white;
                size = 128f;
            }
            else
            {
                // While spinning, each repaint shows a random face from 1 to 20 and turns 900
                // degrees per second. Once settled, the die shows the rolled face unrotated. With
                // a second roll, the main die shifts 48 px left.
                Die(cx - (Other >= 0 ? 48f : 0f), cy, size, spinning ? UnityEngine.Random.Range(1, 21) : Roll,
                    spinning ? t * 900f : 0f, alpha, !spinning);
                if (Other >= 0)
                {
                    // The second die sits 48 px right at 80% size and 60% opacity and turns the
                    // other way. It is never passed as settled, so it never turns gold or red.
                    Die(cx + 48f, cy, size * 0.8f, spinning ? UnityEngine.Random.Range(1, 21) : Other,
                        spinning ? -t * 700f : 0f, alpha * 0.6f, false);
                }
            }

            if (!spinning)
            {
                // The style is rebuilt whenever the header's font or size changes, so it follows
                // FefImgui's current header.
                if (s_result == null || s_result.fontSize != FefImgui.Header.fontSize
                    || s_result.font != FefImgui.Header.font)
                {
                    s_result = new GUIStyle(FefImgui.Header) { alignment = TextAnchor.MiddleCenter };
                }

                Color tint = Ok ? FefImgui.Good : FefImgui.Bad;
                tint.a = alpha;
                s_result.normal.textColor = tint;
                GUI.Label(new Rect(cx - 300f, cy + size / 2f + 8f, 600f, 30f),
                    FefLoc.L(Breakdown + (Ok ? "  - success" : "  - failure")), s_result);
            }
        }
        finally
        {
            FefImgui.End(prev);
        }
    }

    private static void Die(float cx, float cy, float size, int face, float angle, float alpha,
        bool settled)
    {
        // The rotation is undone before the number is drawn, so the square turns into a diamond
        // while the face number stays upright.
        Matrix4x4 prev = GUI.matrix;
        GUIUtility.RotateAroundPivot(45f + angle, new Vector2(cx, cy));
        // A settled 20 turns gold and a settled 1 red. Every other face, and any spinning die,
        // gets the dark body at 92% of alpha.
        Color body = settled && face == 20 ? new Color(0.95f, 0.78f, 0.25f, alpha)
            : settled && face == 1 ? new Color(0.75f, 0.2f, 0.15f, alpha)
            : new Color(0.22f, 0.16f, 0.1f, 0.92f * alpha);
        var r = new Rect(cx - size / 2f, cy - size / 2f, size, size);
        GUI.color = new Color(0.94f, 0.88f, 0.76f, alpha);
        // The light square drawn first is 3 px larger on each side, which leaves a border around
        // the body.
        GUI.DrawTexture(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), FefImgui.White);
        GUI.color = body;
        GUI.DrawTexture(r, FefImgui.White);
        GUI.color = Color.white;
        GUI.matrix = prev;
        if (s_face == null || s_face.font != FefImgui.Title.font)
        {
            s_face = new GUIStyle(FefImgui.Title) { alignment = TextAnchor.MiddleCenter };
        }

        GUIStyle face_st = s_face;
        // The shared style is resized on every call to 42% of the die: 31 px on the 74 px die.
        face_st.fontSize = Mathf.RoundToInt(size * 0.42f);
        face_st.normal.textColor = new Color(0.97f, 0.93f, 0.85f, alpha);
        GUI.Label(new Rect(cx - size / 2f, cy - size / 2f, size, size), FefLoc.L("" + face), face_st);
    }
}
