using System.Collections.Generic;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// The DM SPEAKS, in the one place the whole party sees it: one
/// paragraph at a time, with its voice line, click to advance.
///
/// Why a queue: the DM writes a page or three in one beat. Left to itself
/// the previous speech was stomped by the very next one and the players
/// heard the last line and lost the rest. Now every speech is split into
/// pages (cut at a sentence, falling back to a word, never mid-word),
/// queued, and read out in order. Each page is held long enough to read:
/// a little longer for a prose page than for a short line.
///
/// Each page has its own voice line, prepared by FefDmVoice as soon as
/// the page is queued and played when the page comes up; the card holds
/// while that line is still playing.
/// </summary>
public class FefDmSpeech : MonoBehaviour
{
    private class Card
    {
        public string Who;
        public string Text;
        public bool Npc;
        public int Page;
        public int Pages;
        /// <summary>
        /// Unique per page across all speeches, so FefDmVoice never mixes lines from two speeches.
        /// </summary>
        public int Id;          // the voice line this page plays
    }
    private static int s_nextId = 1;

    public const int PageChars = 320;
    /// <summary>
    /// When the queue tops 40, the oldest pages are dropped first.
    /// </summary>
    private const int MaxQueued = 40;   // a sane cap so a flood cannot wedge

    private static FefDmSpeech s_inst;
    private static readonly Queue<Card> s_queue = new Queue<Card>();
    private static Card s_cur;
    private static float s_shownAt;
    private static float s_until;
    public static string LastPage = "";
    public static int Queued;

    private static GUIStyle s_who, s_body, s_hint;
    private static void Ensure()
    {
        if (s_inst != null) { return; }
        GameObject go = new GameObject("FEF_DmSpeech");
        DontDestroyOnLoad(go);
        s_inst = go.AddComponent<FefDmSpeech>();
    }

    /// <summary>Show speech: queue its pages and start if nothing is up.</summary>
    public static void Show(string who, string text, bool npc)
    {
        if (string.IsNullOrWhiteSpace(text)) { return; }
        // If the host object cannot be made, the speech is dropped rather than thrown to the
        // caller.
        try { Ensure(); } catch { return; }
        List<string> pages = Pages(text.Trim(), PageChars);
        for (int i = 0; i < pages.Count; i++)
        {
            Card c = new Card { Who = who ?? "", Text = pages[i], Npc = npc,
                Page = i + 1, Pages = pages.Count, Id = s_nextId++ };
            s_queue.Enqueue(c);
            // Fetch this page's voice NOW, not when it reaches the front:
            // the queue may be reading earlier pages for a while, and a
            // page fetched then would steal that read and cut it short.
            // By the time it reaches the front it will be waiting.
            try { FefDmVoice.Prepare(c.Id, c.Who, c.Text, npc); } catch { }
        }
        // Trimming happens after the voice lines are prepared, so dropped pages may still have
        // lines fetched that never play.
        while (s_queue.Count > MaxQueued) { s_queue.Dequeue(); }
        // Counts pages queued, including any just trimmed.
        Queued += pages.Count;
    }

    /// <summary>How long a page holds: a floor to scan it, plus reading
    /// time by length, capped so a long page does not strand the table.</summary>
    public static float ReadTime(string page)
    {
        // The floor dominates short pages: 10 characters gives 3.2 seconds, raised to 5; 320
        // characters gives about 25.4.
        return Mathf.Clamp(2.5f + (page ?? "").Length / 14f, 5f, 30f);
    }

    /// <summary>Split into pages at most max characters each.</summary>
    public static List<string> Pages(string text, int max)
    {
        List<string> outp = new List<string>();
        text = (text ?? "").Trim();
        while (text.Length > max)
        {
            int cut = -1;
            // Last sentence end at or before max.
            for (int i = max - 1; i >= max / 2 && cut < 0; i--)
            {
                char ch = text[i];
                if (ch == '.' || ch == '!' || ch == '?' || ch == ';')
                {
                    // The cut continues only to stop the loop on the latest sentence end found,
                    // scanning from the back.
                    if (i + 1 < text.Length && char.IsWhiteSpace(text[i + 1])) { cut = i + 1; continue; }
                }
                // A closing quote or bracket after sentence punctuation also ends a sentence,
                // keeping the quote on the first page.
                if (ch == '"' || ch == '\'' || ch == ')')
                {
                    if (i > 0 && (text[i - 1] == '.' || text[i - 1] == '!' || text[i - 1] == '?')
                        && i + 1 < text.Length && char.IsWhiteSpace(text[i + 1])) { cut = i + 1; }
                }
            }
            // Falls back to the last space in the last three quarters of the window, e.g. for max
            // 320, indices 80 to 319.
            if (cut < 0) { cut = text.LastIndexOf(' ', max - 1, max - max / 4); }
            // A space at index 0 also falls here, so the loop always advances.
            if (cut <= 0) { cut = max; }   // one giant token: hard cut
            string head = text.Substring(0, cut).Trim();
            bool trailed = !head.EndsWith(".") && !head.EndsWith("!") && !head.EndsWith("?") && !head.EndsWith(";") && !head.EndsWith("\"") && !head.EndsWith("'") && !head.EndsWith(")");
            outp.Add(trailed ? head + "..." : head);
            text = text.Substring(cut).Trim();
            // A page cut mid-sentence ends in "..." and the next one starts with it, showing the
            // continuation.
            if (trailed && text.Length > 0) { text = "..." + text; }
        }
        if (text.Length > 0) { outp.Add(text); }
        return outp;
    }

    // The voice is carried by FefDmVoice: each page plays its own line,
    // and the previous one stops when the page turns.
    private static void Next()
    {
        // The previous line is stopped even when the queue is empty, so closing the last card
        // silences it.
        try { FefDmVoice.StopCurrent(); } catch { }
        s_cur = s_queue.Count > 0 ? s_queue.Dequeue() : null;
        if (s_cur == null) { return; }
        try { FefDmVoice.Play(s_cur.Id); } catch { }
        s_shownAt = Time.unscaledTime;
        s_until = s_shownAt + ReadTime(s_cur.Text);
        LastPage = s_cur.Text;
    }

    private void Update()
    {
        // The card holds past its fixed read time while the line is still
        // PLAYING, so a long line does not lose the card under it.
        if (s_cur != null && Time.unscaledTime >= s_until - 0.6f && SpeechHolds())
        {
            // Renewed each frame the line plays, so the card always stays 0.65 seconds past the
            // last moment it holds.
            s_until = Time.unscaledTime + 0.65f;
        }
        if (s_cur == null || Time.unscaledTime >= s_until) { Next(); }
    }

    private static bool SpeechHolds()
    {
        try { return s_cur != null && FefDmVoice.Holding(s_cur.Id); }
        catch { return false; }
    }

    private static void Styles()
    {
        if (s_who != null) { return; }
        s_who = new GUIStyle(FefImgui.Header)
        {
            alignment = TextAnchor.MiddleLeft,
            wordWrap = false,
            margin = new RectOffset(0, 0, 0, 0)
        };
        // richText false on the body: a stray '<' in drafted prose was
        // otherwise parsed as a tag and could swallow the rest of the
        // paragraph.
        s_body = new GUIStyle(FefImgui.Body)
        {
            fontSize = 21,
            wordWrap = true,
            richText = false,
            margin = new RectOffset(0, 0, 0, 0)
        };
        s_hint = new GUIStyle(FefImgui.Small)
        {
            fontSize = 15,
            alignment = TextAnchor.MiddleRight,
            wordWrap = false,
            margin = new RectOffset(0, 0, 0, 0)
        };
    }

    private void Awake() { useGUILayout = false; }

    private void OnGUI()
    {
        Card c = s_cur;
        if (c == null || Event.current == null) { return; }
        // Repaint draws the card; MouseDown only reads a click on it.
        EventType et = Event.current.type;
        // Layout and other events are ignored, so the card neither grabs keys nor runs layout.
        if (et != EventType.Repaint && et != EventType.MouseDown) { return; }
        GUI.depth = -40;
        FefImgui.Ensure();
        Styles();
        Matrix4x4 prev = FefImgui.Begin();
        try
        {
        float w = Mathf.Min(820f, FefImgui.W - 60f);
        float pad = 26f;
        float top = 18f;
        float inner = w - 2f * pad;
        string head = FefLoc.L(c.Npc ? c.Who : "The DM")
            + (c.Pages > 1 ? "  (" + c.Page + "/" + c.Pages + ")" : "");
        // Quoted because it is spoken in its own voice.
        string body = c.Npc ? "\"" + FefLoc.L(c.Text) + "\"" : FefLoc.L(c.Text);
        // The card's height is measured from this exact text, so no line
        // of the body can fall out of it.
        float bodyH = s_body.CalcHeight(new GUIContent(body), inner);
        // Top and bottom padding, 30 header, 6 gap, body, and 20 for the hint line.
        float totalH = top * 2f + 30f + 6f + bodyH + 20f;
        Rect card = new Rect((FefImgui.W - w) / 2f,
            Mathf.Max(20f, FefImgui.H * 0.12f), w, totalH);
        bool mouse = UnityEngine.Cursor.visible;

        // A click is read from raw Input on MouseDown rather than through
        // a GUI.Button: GUIUtility.hotControl latches across OnGUI events
        // on this build and can swallow the button, leaving the card
        // stuck with no visible control.
        if (et == EventType.MouseDown)
        {
            float gui = FefImgui.Scale;
            Vector2 pos = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (mouse)
            {
                // The rect is scaled by the GUI scale to compare with raw screen pixels, with the
                // mouse y flipped to top-down.
                Rect sc = new Rect(card.x * gui, card.y * gui,
                    card.width * gui, card.height * gui);
                if (sc.Contains(pos))
                {
                    Next();
                    Event.current.Use();
                }
            }
            // MouseDown never draws, so the card only paints on Repaint.
            return;
        }

        float age = Time.unscaledTime - s_shownAt;
        float a = Mathf.Clamp01(age / 0.25f)
                * Mathf.Clamp01((s_until - Time.unscaledTime) / 0.6f);
        Color prevC = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, a);
        GUI.Box(card, GUIContent.none, FefImgui.Panel);

        // NPC names are violet, the DM's own lines orange.
        s_who.normal.textColor = c.Npc ? new Color(0.82f, 0.66f, 1f) : FefImgui.Orange;
        GUI.Label(new Rect(card.x + pad, card.y + top, inner, 30f), head, s_who);
        GUI.Label(new Rect(card.x + pad, card.y + top + 36f, inner, bodyH), body, s_body);

        string foot2 = (s_queue.Count > 0 ? FefLoc.L("more to come") + "   " : "")
            + (mouse ? FefLoc.L(s_queue.Count > 0
                ? "click for the next" : "click to close") : "");
        if (foot2.Length > 0)
        {
            GUI.Label(new Rect(card.x + pad, card.yMax - top - 16f, inner, 18f), foot2.Trim(), s_hint);
        }
        GUI.color = prevC;
        }
        finally { FefImgui.End(prev); }
    }
}
