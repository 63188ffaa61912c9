/*
 * Draws the Realm Forge world map as an in-game window and bakes the same picture into a texture
 * for the portal table. Open lazily creates one persistent component, sets the mode and blocks
 * game input; OnGUI then hands each IMGUI event to Draw until Close or Escape hides it. Draw and
 * TableTexture both take normalized pin positions from Layout, which rebuilds only when the record
 * set or the campaign road changes. Generated realms, the node list and the parchment and disc
 * textures are kept in statics shared by both views, and each rebuilt layout sets
 * FefRealmPortal.MapDirty.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
// World map, built from the realm records: the run's realms arranged along
// the campaign road (chapters in order, the lair at the end) with the
// places off the road fanned around - places have no coordinates, so the map
// is a generated view. Biomes tint the pin, accepted jobs are marked, the
// party pin rings the place the player is in. Two modes: View and Portal
// (travel through a portal table).
public class FefWorldMap : MonoBehaviour
{
    /// <summary>
    /// Portal mode changes the title, the travel cost, the flag passed to FefRealmTravel.Go, and it
    /// lifts the need to be standing inside a place.
    /// </summary>
    public enum Mode { View, Portal }
    /// <summary>
    /// Static, so it is shared by every caller; only Open and Close change it, and Update and OnGUI
    /// do nothing while it is false.
    /// </summary>
    public static bool Visible;
    public static Mode Current = Mode.View;
    /// <summary>
    /// Key of the selected record; it survives closing and is only replaced in Open when no record
    /// carries it any more.
    /// </summary>
    public static string Selected;
    /// <summary>
    /// Text of the last travel attempt, shown at the bottom of the detail panel; cleared on Open
    /// and on every pin click.
    /// </summary>
    public static string LastResult = "";
    /// <summary>
    /// Created on the first Open and kept across scene loads, so later Opens reuse it.
    /// </summary>
    private static FefWorldMap s_inst;
    /// <summary>
    /// Default window placement, overwritten every frame that FefRibbon.CodexRect supplies a rect.
    /// </summary>
    private Rect m_rect = new Rect(60f, 60f, 1040f, 680f);
    private Vector2 m_scroll;
    /// <summary>
    /// Pos is in 0..1 map space, with y growing downward. Step is -2 off the road, -1 for the hub
    /// and 0 upward for chapter indexes; Layout's repulsion treats Step &gt; -2 as fixed.
    /// </summary>
    public class Node { public RealmRecord Rec; public Vector2 Pos; public int Step = -2; }
    private static List<Node> s_nodes = new List<Node>();
    /// <summary>
    /// Signature of the records and road that s_nodes was built for.
    /// </summary>
    private static string s_layoutFor;
    // Generated realms per record (key-seed-level), so the map can show what's where.
    private static readonly Dictionary<string, Realm> s_realms = new Dictionary<string, Realm>();
    /// <summary>
    /// Frame of the last generation attempt, so RealmOf generates at most once per frame.
    /// </summary>
    private static int s_genFrame = -1;
    private static GUIStyle s_name, s_glyph;

    /// <summary>
    /// Input is blocked only on the hidden-to-visible change, so repeated Opens do not stack
    /// blocks. The selection falls back to the place the player stands in, then to the campaign
    /// hub, and it may stay null.
    /// </summary>
    public static void Open(Mode mode)
    {
        if (s_inst == null)
        {
            var go = new GameObject("FEF_WorldMap");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefWorldMap>();
        }
        Current = mode;
        LastResult = "";
        if (!Visible)
        {
            Visible = true;
            try { Jotunn.Managers.GUIManager.BlockInput(true); } catch { }
        }
        var me = Player.m_localPlayer;
        var here = me != null ? FefRealm.InstanceAt(me.transform.position)?.Key : null;
        if (Selected == null || !FefRealm.Records.Any(r => r.Key == Selected))
            Selected = here ?? FefRealmPlus.Campaign?.Hub;
        // Any exception from the list request is swallowed, so opening the map goes ahead without
        // it.
        try { FefRealm.RequestList(); } catch { }
    }

    public static void Close()
    {
        // The early return keeps input from being unblocked twice.
        if (!Visible) return;
        Visible = false;
        try { Jotunn.Managers.GUIManager.BlockInput(false); } catch { }
    }

    private void Update()
    {
        if (!Visible) return;
        // The map closes itself when the character is gone, as well as on Escape.
        if (Player.m_localPlayer == null || Input.GetKeyDown(KeyCode.Escape))
            Close();
    }
    void OnGUI()
    {
        if (!Visible) return;
        // Begin returns a GUI matrix that End restores, so the window is drawn at FefImgui's
        // scale.
        FefImgui.Ensure();
        var mtx = FefImgui.Begin();
        Rect r;
        if (FefRibbon.CodexRect(FefImgui.Scale, out r)) m_rect = r;
        // Math.Max(0) covers a window wider than the screen: the low bound wins and x stays 0
        // instead of going negative.
        m_rect.x = Mathf.Clamp(m_rect.x, 0f, Mathf.Max(0f, FefImgui.W - m_rect.width));
        m_rect.y = Mathf.Clamp(m_rect.y, 0f, Mathf.Max(0f, FefImgui.H - m_rect.height));
        m_rect = GUI.Window(1178949460, m_rect, Draw, "", FefImgui.Panel);
        FefImgui.End(mtx);
    }

    // The realm a record describes, generated once per key (at most one
    // generation per frame). Failures are cached as null.
    public static Realm RealmOf(RealmRecord rec, bool allowGen = true)
    {
        if (rec == null) return null;
        // The cache key joins key, seed and level (for example "mill|81|3"), so a record rebuilt
        // with a new seed or level gets a fresh entry.
        var key = rec.Key + "|" + rec.Seed + "|" + rec.Level;
        Realm g;
        if (s_realms.TryGetValue(key, out g)) return g;
        // An already-built instance whose realm seed matches is reused and cached without
        // generating.
        var b = FefRealm.Find(rec.Key);
        if (b != null && b.Realm != null && b.Realm.Seed == rec.Seed)
        { s_realms[key] = b.Realm; return b.Realm; }
        // A null returned here is not cached, so the next frame can try again. Callers passing
        // allowGen false (KindOf, BiomeColor) read only what is already cached.
        if (!allowGen || s_genFrame == Time.frameCount) return null;
        s_genFrame = Time.frameCount;
        try { g = FefRealm.Gen(rec); }
        catch { g = null; }
        s_realms[key] = g;
        return g;
    }
    /// <summary>
    /// Prefers the record's own "kind" entry, then the cached realm's kind id, never generating. It
    /// returns "" when neither exists, which Glyph turns into "?".
    /// </summary>
    public static string KindOf(RealmRecord rec)
    {
        string k;
        return rec.LockDict().TryGetValue("kind", out k) ? k : (RealmOf(rec, false)?.Kind?.Id ?? "");
    }
    /// <summary>
    /// Deterministic hash to [0,1): each character is xor-multiplied into h, then the bits are
    /// mixed. The low 24 bits are divided by 2^24, so the maximum is 16777215/16777216, just under
    /// 1. A null string hashes as empty, and different salts give unrelated values for the same
    /// string.
    /// </summary>
    public static float Hash01(string s, int salt)
    {
        unchecked
        {
            uint h = (uint)(-2128831035 ^ salt);
            foreach (var ch in s ?? "") { h ^= ch; h *= 16777619; }
            h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }
    /// <summary>
    /// Returns the cached list while the signature of record keys and seeds plus hub and chapter
    /// realms is unchanged. Campaign progress (Done, Current) is not part of the signature, so
    /// finishing a chapter recolours the road without moving pins.
    /// </summary>
    public static List<Node> Layout()
    {
        var camp = FefRealmPlus.Campaign;
        var sig = string.Join(",", FefRealm.Records.Select(r => r.Key + ":" + r.Seed)) + "|"
            + (camp != null ? camp.Hub + ":" + string.Join(",", camp.Chapters.Select(x => x.Realm)) : "");
        if (sig == s_layoutFor) return s_nodes;
        s_layoutFor = sig;
        var list = new List<Node>();
        var placed = new HashSet<string>();
        if (camp != null)
        {
            // the road: the hub, then each chapter's realm in order across the
            // page, a wave between them; the lair ends up where the story put it
            var road = new List<string> { camp.Hub };
            road.AddRange(camp.Chapters.Select(x => x.Realm));
            // The wave phase comes from the campaign seed, in 0..6.28, so each campaign's road
            // bends differently but the same way every time.
            float phase = Hash01(camp.Seed, 7) * 6.28f;
            for (int i = 0; i < road.Count; i++)
            {
                var rec = FefRealm.Records.FirstOrDefault(r => r.Key == road[i]);
                // Missing records are skipped. A realm listed twice keeps its first spot and Step.
                if (rec == null || placed.Contains(rec.Key)) continue;
                // The road spreads evenly over x 0.09..0.91. With a hub and four chapters (5
                // stops), i=2 gives t=0.5 and x=0.5; y is 0.5±0.27 on the wave plus ±0.03 jitter.
                float t = road.Count <= 1 ? 0.5f : (float)i / (road.Count - 1);
                var p = new Vector2(0.09f + t * 0.82f,
                    0.5f + 0.27f * Mathf.Sin(phase + i * 1.15f) + (Hash01(rec.Seed, 3) - 0.5f) * 0.06f);
                list.Add(new Node { Rec = rec, Pos = p, Step = i - 1 });  // -1 hub, 0 first chapter...
                placed.Add(rec.Key);
            }
        }
        // Off-road pins hash Seed+Key with salts 1 and 2, giving x in 0.07..0.93 and y in
        // 0.1..0.9, stable from layout to layout.
        foreach (var rec in FefRealm.Records)  // whatever isn't on the road, fanned
            if (!placed.Contains(rec.Key))
                list.Add(new Node { Rec = rec, Pos = new Vector2(0.07f + Hash01(rec.Seed + rec.Key, 1) * 0.86f,
                    0.1f + Hash01(rec.Seed + rec.Key, 2) * 0.8f) });
        // keep pins clear of each other and off the parchment edge (the road
        // positions are kept - their spots are the route)
        for (int pass = 0; pass < 60; pass++)
        {
            // Up to 60 relaxation passes push pins to at least 0.1 apart, stopping early once a
            // pass moves nothing.
            bool moved = false;
            for (int i = 0; i < list.Count; i++)
                for (int j = i + 1; j < list.Count; j++)
                {
                    Vector2 d = list[j].Pos - list[i].Pos;
                    float dist = d.magnitude;
                    if (dist >= 0.1f) continue;
                    // Coincident pins have no direction, so one is made from the keys hashed with
                    // the pass number.
                    if (dist < 1e-4f) d = new Vector2(Hash01(list[j].Rec.Key, pass) - 0.5f, Hash01(list[i].Rec.Key, pass) - 0.5f);
                    // Each free pin moves half the overlap, closing the gap in one step. At dist
                    // 0.04 the overlap is 0.06, so each moves 0.03.
                    Vector2 push = d.normalized * (0.1f - dist) * 0.5f;
                    bool roadI = list[i].Step > -2, roadJ = list[j].Step > -2;
                    // Two road pins are never moved, even when closer than 0.1.
                    if (roadI && roadJ) continue;
                    // A free pin beside a road pin takes the whole overlap itself (push*2).
                    if (!roadI) list[i].Pos -= roadJ ? push * 2f : push;
                    if (!roadJ) list[j].Pos += roadI ? push * 2f : push;
                    moved = true;
                }
            // Road pins already lie within these margins (x 0.09..0.91, y 0.2..0.8), so the clamp
            // only moves free pins. It can push them back together, which is why the loop may use
            // every pass.
            foreach (var n in list) n.Pos = new Vector2(Mathf.Clamp(n.Pos.x, 0.05f, 0.95f), Mathf.Clamp(n.Pos.y, 0.08f, 0.92f));
            if (!moved) break;
        }
        s_nodes = list;
        FefRealmPortal.MapDirty = true;  // the table picture follows the layout
        return list;
    }
    /// <summary>
    /// A place is named on the map if any of these holds: discovered, a tavern, the player is an
    /// admin, or it is open on the campaign.
    /// </summary>
    public static bool Known(RealmRecord rec)
    {
        return rec != null && (FefRealmPlus.Discovered(rec.Key) || KindOf(rec) == "tavern" || FefAdmin.IsAdmin() || OnCampaignOpen(rec.Key));
    }
    private static bool OnCampaignOpen(string key)
    {
        var camp = FefRealmPlus.Campaign;
        if (camp == null) return false;
        if (camp.Hub == key) return true;
        int i = camp.Chapters.FindIndex(x => x.Realm == key);
        // The hub is always open. A chapter is open once done or when its index is at or before
        // Current.
        return i >= 0 && (camp.Chapters[i].Done || i <= camp.Current);
    }
    // the status line for the detail panel
    public static string Status(RealmRecord rec)
    {
        // Parts are joined with " - "; the result is empty when nothing applies, and the panel
        // then skips the line.
        var parts = new List<string>();
        var camp = FefRealmPlus.Campaign;
        if (camp != null)
        {
            if (camp.Hub == rec.Key) parts.Add("the campaign's hub");
            int i = camp.Chapters.FindIndex(x => x.Realm == rec.Key);
            // The last chapter is called the lair. The "you are here" tag is stripped because the
            // panel says that separately.
            if (i >= 0) parts.Add((i == camp.Chapters.Count - 1 ? "the lair" : "chapter " + (i + 1)) + FefCampaignWindow.Tags(camp.Chapters[i], i, camp).Replace("  <- you are here", ""));
        }
        // Cleared outranks visited; only one of the two is shown.
        if (FefRealmPlus.Has(rec.Key, "cleared")) parts.Add("cleared");
        else if (FefRealmPlus.Has(rec.Key, "visited")) parts.Add("visited");
        var me = Player.m_localPlayer;
        // Each accepted job leading here adds a part, marked as yours or naming who accepted it.
        foreach (var q in FefRealmPlus.QuestList.Where(q => q.Status == "accepted" && FefQuestTravel.Dest(q) == rec.Key))
            parts.Add("job: " + q.Title + (me != null && FefQuestTravel.MineQ(q, me) ? " (yours)" : " (" + q.AcceptedBy + ")"));
        return string.Join(" - ", parts);
    }
    public static string Travel(string key)
    {
        if (Player.m_localPlayer == null) return "fef: no character loaded.";
        return Current == Mode.Portal ? FefRealmTravel.Go(key, true) : FefRealmTravel.Go(key, false);
    }

    /// <summary>
    /// Both textures are made on first use and kept. Circle is a filled 32px disc and Ring a 48px
    /// ring, tinted through GUI.color.
    /// </summary>
    public static Texture2D Circle { get { if (s_circle == null) s_circle = Disc(32, false); return s_circle; } }
    public static Texture2D Ring { get { if (s_ring == null) s_ring = Disc(48, true); return s_ring; } }
    private static Texture2D s_circle, s_ring;
    /// <summary>
    /// Alpha is one soft pixel at radius rr = n/2-1. For a ring it is also multiplied by an inner
    /// edge 4px in, so with n=48 (rr=23) pixels nearer than about 19 to the centre are clear.
    /// </summary>
    private static Texture2D Disc(int n, bool ring)
    {
        var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        var px = new Color[n * n];
        float rr = n / 2f - 1f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float d = new Vector2(x + 0.5f - n / 2f, y + 0.5f - n / 2f).magnitude;
                float a = Mathf.Clamp01(rr - d + 0.5f);
                if (ring) a *= Mathf.Clamp01(d - (rr - 4f) + 0.5f);
                px[y * n + x] = new Color(1, 1, 1, a);
            }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    // the parchment, drawn once: noisy paper tint, a darker soaked-in edge,
    // sea wash and wave lines
    public static Texture2D Parchment
    {
        get
        {
            // Built once, then served from s_parchment. n mixes three noise scales weighted 0.6,
            // 0.3 and 0.1.
            if (s_parchment != null) return s_parchment;
            var t = new Texture2D(512, 340, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "fef_parchment" };
            var px = new Color[512 * 340];
            var paper = new Color(0.86f, 0.78f, 0.6f);
            for (int y = 0; y < 340; y++)
                for (int x = 0; x < 512; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.012f, y * 0.012f) * 0.6f + Mathf.PerlinNoise(x * 0.05f + 30f, y * 0.05f) * 0.3f + Mathf.PerlinNoise(x * 0.2f, y * 0.2f + 50f) * 0.1f;
                    // ex and ey run from 0 at the border to 1 at the centre. Scaled by 5, edge
                    // saturates within the outer fifth of each half (about 51px on the sides, 34px
                    // top and bottom); at x=0 the colour is only 35% paper over the brown.
                    float ex = Mathf.Min(x, 511 - x) / 256f, ey = Mathf.Min(y, 339 - y) / 170f;
                    float edge = Mathf.Clamp01(Mathf.Min(ex, ey) * 5f);
                    var c = paper * (0.82f + n * 0.25f);
                    c = Color.Lerp(new Color(0.45f, 0.32f, 0.18f), c, 0.35f + 0.65f * edge);
                    // a sea wash and wave lines
                    float wv = Mathf.PerlinNoise(x * 0.008f + 100f, y * 0.008f + 100f);
                    // Thin bands of one noise field give a wave line at 0.62-0.64, a blue-grey sea
                    // wash below 0.24 and a dark shore line at 0.235-0.25.
                    if (wv > 0.62f && wv < 0.64f) c *= 0.82f;
                    if (wv < 0.24f) c = Color.Lerp(c, new Color(0.55f, 0.66f, 0.68f), 0.35f);
                    if (wv > 0.235f && wv < 0.25f) c *= 0.7f;
                    c.a = 1f;
                    px[y * 512 + x] = c;
                }
            t.SetPixels(px);
            t.Apply();
            s_parchment = t;
            return t;
        }
    }
    private static Texture2D s_parchment;

    // pin tint: the first ground colour of the realm's biome
    public static Color BiomeColor(RealmRecord rec)
    {
        // Uses only the cached realm, so a pin shows the fallback tan until its realm has been
        // generated.
        var g = RealmOf(rec, false)?.Biome?.Ground;
        Color c;
        return g != null && g.Length > 0 && ColorUtility.TryParseHtmlString(g[0], out c) ? c : new Color(0.6f, 0.55f, 0.45f);
    }
    public static string Glyph(string kind)
    {
        // Kinds not listed here, including "", show "?".
        switch (kind)
        {
            case "tavern": return "T"; case "village": return "V"; case "town": return "Tn";
            case "castle": return "C"; case "ruin": return "R"; case "camp": return "Cp"; default: return "?";
        }
    }
    /// <summary>
    /// GUI.Window calls this for every IMGUI event. Painting happens only on Repaint, while hit
    /// testing runs for every event so clicks land on the same pins that were drawn.
    /// </summary>
    private void Draw(int id)
    {
        var me = Player.m_localPlayer;
        var here = me != null ? FefRealm.InstanceAt(me.transform.position)?.Key : null;
        var camp = FefRealmPlus.Campaign;
        var nodes = Layout();

        // label styles, made once
        if (s_name == null)
        {
            s_name = new GUIStyle(FefImgui.Small) { alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            s_glyph = new GUIStyle(FefImgui.Small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
        }
        GUILayout.BeginHorizontal();
        GUILayout.Label(FefLoc.L(Current == Mode.Portal ? "RealmForge Portal" : "Realm Forge - the world map"), FefImgui.Title);
        GUILayout.FlexibleSpace();
        // Each button closes the map before opening the other window.
        if (camp != null && GUILayout.Button(FefLoc.L("Chapter list"), FefImgui.Button, GUILayout.Width(130f)))
        { Close(); FefCampaignWindow.Toggle(); }
        // A null config entry counts as enabled.
        if (FefJoinFriend.Enabled == null || FefJoinFriend.Enabled.Value)
            if (GUILayout.Button(FefLoc.L("Join a friend"), FefImgui.Button, GUILayout.Width(150f)))
            { Close(); FefJoinFriend.Open(); }
        if (GUILayout.Button(FefLoc.L("Close"), FefImgui.Button, GUILayout.Width(90f))) Close();
        GUILayout.EndHorizontal();
        GUILayout.Label(FefLoc.L(camp != null ? camp.Name + " - the enemy: " + camp.Villain : "No campaign is running: every place on this world is shown. Places you haven't found yet stay unnamed."), FefImgui.Small);

        GUILayout.BeginHorizontal();
        // the map surface
        var map = GUILayoutUtility.GetRect(700f, 560f, GUILayout.Width(700f), GUILayout.Height(560f));
        if (Event.current.type == EventType.Repaint)
            GUI.DrawTexture(map, Parchment, ScaleMode.StretchToFill);
        // Converts a normalized Node position into pixels inside the fixed 700x560 map rect.
        Vector2 to(Vector2 n) { return new Vector2(map.x + n.x * map.width, map.y + n.y * map.height); }
        if (camp != null && Event.current.type == EventType.Repaint)
        {
            var road = new List<string> { camp.Hub };
            road.AddRange(camp.Chapters.Select(x => x.Realm));
            for (int i = 0; i + 1 < road.Count; i++)
            {
                var a = nodes.FirstOrDefault(n => n.Rec.Key == road[i]);
                var b = nodes.FirstOrDefault(n => n.Rec.Key == road[i + 1]);
                if (a == null || b == null) continue;
                // Segment i, from road[i] to road[i+1], takes chapter i's state. It is solid gold
                // if done, dark dots if i ≤ Current, and faded dots for the road not yet open.
                bool done = i < camp.Chapters.Count && camp.Chapters[i].Done;
                bool open = i <= camp.Current;
                Dashes(to(a.Pos), to(b.Pos), done ? new Color(0.75f, 0.55f, 0.15f) : open ? new Color(0.35f, 0.24f, 0.14f) : new Color(0.35f, 0.24f, 0.14f, 0.35f),
                    done ? 4f : 3f, done ? 0f : 9f);
            }
        }
        // your quests: a red dashed line from the giver to the destination
        if (me != null && Event.current.type == EventType.Repaint)
            foreach (var q in FefRealmPlus.QuestList.Where(q => FefQuestTravel.MineQ(q, me)))
            {
                var gi = nodes.FirstOrDefault(n => n.Rec.Key == q.Giver);
                var de = nodes.FirstOrDefault(n => n.Rec.Key == FefQuestTravel.Dest(q));
                if (gi == null || de == null) continue;
                Dashes(to(gi.Pos), to(de.Pos), new Color(0.65f, 0.12f, 0.10f, 0.8f), 2.5f, 6f);
            }

        string hover = null;
        Vector2 mp0 = Event.current.mousePosition;
        foreach (var n in nodes)
        {
            bool known = Known(n.Rec);
            var p = to(n.Pos);
            string kind = KindOf(n.Rec);
            // Lair is the pin whose Step is the last chapter index. With no chapters that index is
            // -1, the hub's Step, and Step >= 0 keeps the hub from being taken for the lair.
            bool lair = camp != null && n.Step == camp.Chapters.Count - 1 && n.Step >= 0;
            var size = n.Step == -1 ? 30f : lair ? 30f : 24f;   // hub -1, lair at the end
            var rect = new Rect(p.x - size / 2f, p.y - size / 2f, size, size);
            bool hot = rect.Contains(mp0);
            // When pins overlap, the last one in the list wins the hover.
            if (hot) hover = n.Rec.Key;
            if (Event.current.type == EventType.Repaint)
            {
                var bc = known ? BiomeColor(n.Rec) : new Color(0.55f, 0.5f, 0.42f);
                // frame: crimson for the lair, dark iron for the rest
                if (n.Rec.Key == Selected || hot) { GUI.color = new Color(1f, 0.85f, 0.35f, 0.9f); GUI.DrawTexture(new Rect(rect.x - 6f, rect.y - 6f, rect.width + 12f, rect.height + 12f), Ring); }
                GUI.color = lair ? new Color(0.55f, 0.08f, 0.06f) : new Color(0.22f, 0.15f, 0.08f);
                GUI.DrawTexture(new Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), Circle);
                // Unknown places keep the fallback colour at 60% alpha.
                GUI.color = known ? bc : new Color(bc.r, bc.g, bc.b, 0.6f);
                GUI.DrawTexture(rect, Circle);
                GUI.color = Color.white;
                s_glyph.normal.textColor = new Color(0.12f, 0.08f, 0.04f);
                GUI.Label(rect, FefLoc.L(known ? Glyph(kind) : "?"), s_glyph);
                // party pin: a pulsing ring around wherever the player is
                if (n.Rec.Key == here)
                {
                    // The ring's diameter swings ±6px around size+14, with a period of about
                    // 1.57s. It uses unscaled time, so a paused time scale does not freeze it.
                    float pr = size + 14f + 6f * Mathf.Sin(Time.unscaledTime * 4f);
                    GUI.color = new Color(1f, 1f, 1f, 0.9f);
                    GUI.DrawTexture(new Rect(p.x - pr / 2f, p.y - pr / 2f, pr, pr), Ring);
                    GUI.color = Color.white;
                }
                // a red ! over the destination of any accepted quest
                if (FefRealmPlus.QuestList.Any(q => q.Status == "accepted" && FefQuestTravel.Dest(q) == n.Rec.Key))
                { s_glyph.normal.textColor = new Color(0.7f, 0.1f, 0.08f); GUI.Label(new Rect(rect.xMax - 4f, rect.y - 12f, 16f, 16f), "!", s_glyph); }
                var label = known ? n.Rec.Name : "Unknown place";
                if (n.Step == -1) label = "Hub: " + label;
                else if (n.Step >= 0) label = (lair ? "Lair: " : ((n.Step + 1) + ". ")) + label;
                var lr = new Rect(p.x - 110f, rect.yMax + 1f, 220f, 18f);
                s_name.normal.textColor = new Color(1f, 0.95f, 0.85f, 0.75f);
                // The label is drawn twice: a pale copy offset by one pixel as a shadow, then the
                // dark text.
                GUI.Label(new Rect(lr.x + 1f, lr.y + 1f, lr.width, lr.height), FefLoc.L(label), s_name);
                s_name.normal.textColor = known ? new Color(0.2f, 0.12f, 0.05f) : new Color(0.35f, 0.3f, 0.25f);
                GUI.Label(lr, FefLoc.L(label), s_name);
            }
            if (hot && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            { Selected = n.Rec.Key; LastResult = ""; Event.current.Use(); }
        }
        if (nodes.Count == 0 && Event.current.type == EventType.Repaint)
            GUI.Label(new Rect(map.x + 40f, map.center.y - 30f, map.width - 80f, 60f), FefLoc.L("No Realm Forge places on this world yet. The DM builds them with fef realm build <seed> or fef campaign build <seed>."), FefImgui.Body);
        // a compass on the parchment edge
        if (Event.current.type == EventType.Repaint)
        {
            var c = new Vector2(map.xMax - 36f, map.y + 40f);
            s_glyph.normal.textColor = new Color(0.3f, 0.2f, 0.1f);
            GUI.Label(new Rect(c.x - 12f, c.y - 34f, 24f, 18f), "N", s_glyph);
            GUI.color = new Color(0.3f, 0.2f, 0.1f);
            GUI.DrawTexture(new Rect(c.x - 1, c.y - 18f, 2f, 36f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(c.x - 18f, c.y - 1, 36f, 2f), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        // the detail panel
        GUILayout.BeginVertical(FefImgui.Inset, GUILayout.Width(300f), GUILayout.Height(560f));
        // The hovered place is shown over the selected one. While hovering, the story text and
        // travel button stay hidden (hover == null checks).
        var rec = FefRealm.Records.FirstOrDefault(r => r.Key == (hover ?? Selected));
        if (rec == null) GUILayout.Label(FefLoc.L("Click a place on the map."), FefImgui.Body);
        else
        {
            bool known = Known(rec);
            GUILayout.Label(FefLoc.L(known ? rec.Name : "Unknown place"), FefImgui.Header);
            // Only here may RealmOf generate a realm, and only for known places.
            var geo = known ? RealmOf(rec) : null;
            if (geo != null) GUILayout.Label(FefLoc.L(geo.Site.Name + " in the " + geo.Biome.Name + " - level " + rec.Level), FefImgui.Small);
            else GUILayout.Label(FefLoc.L("Level " + rec.Level + (known ? "" : " - you haven't found it yet.")), FefImgui.Small);
            string status = Status(rec);
            if (status.Length > 0) GUILayout.Label(FefLoc.L(status), FefImgui.Small);
            if (geo != null && known && hover == null)
            {
                m_scroll = GUILayout.BeginScrollView(m_scroll, GUILayout.Height(170f));
                // Shows the first read-aloud line, else the story hook, else nothing.
                GUILayout.Label(FefLoc.L(geo.ReadAloud != null && geo.ReadAloud.Length > 0 ? geo.ReadAloud[0] : (geo.Story?.Hook ?? "")), FefImgui.Small);
                GUILayout.EndScrollView();
            }
            GUILayout.Space(6f);
            if (hover == null)
            {
                if (rec.Key == here) GUILayout.Label(FefLoc.L("You are here."), FefImgui.Body);
                else
                {
                    // free is a job of the player's that covers this trip; a cost of zero or less
                    // is labelled free.
                    var free = me != null ? FefQuestTravel.FreeFor(rec.Key, me) : null;
                    int cost = me != null ? FefRealmTravel.Cost(rec.Key, Current == Mode.Portal) : 0;
                    // In View mode the player must be standing inside a place; Portal mode lifts
                    // that.
                    bool canGo = Current == Mode.Portal || here != null;
                    // The button is greyed unless the place is known or paid for by a job, and
                    // GUI.enabled is reset afterwards so the later controls stay live.
                    GUI.enabled = canGo && (known || free != null);
                    if (GUILayout.Button(FefLoc.L(cost <= 0 ? "Travel (free)" : "Travel (" + cost + " coins)"), FefImgui.BigButton))
                    {
                        LastResult = Travel(rec.Key);
                        // The map closes only when the result text begins with "You" or "The";
                        // other results stay visible in LastResult.
                        if (LastResult.StartsWith("You") || LastResult.StartsWith("The")) Close();
                    }
                    GUI.enabled = true;
                    if (free != null) GUILayout.Label(FefLoc.L("Your job (" + free.Title + ") pays the way."), FefImgui.Small);
                    if (!canGo) GUILayout.Label(FefLoc.L("Travel from an inn or tavern keeper, from inside a place, or through a RealmForge Portal table."), FefImgui.Small);
                }
            }
        }
        GUILayout.FlexibleSpace();
        if (!string.IsNullOrEmpty(LastResult)) GUILayout.Label(FefLoc.L(LastResult), FefImgui.Small);
        GUILayout.Label(FefLoc.L("Gold road: chapters won. Dark road: the way ahead. Red: your jobs. Ring: you are here."), FefImgui.Small);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        // Only the top 30px strip drags the window.
        GUI.DragWindow(new Rect(0, 0, 10000, 30));
    }

    // a route drawn in pips: solid when gap is 0, spaced dots otherwise
    private static void Dashes(Vector2 a, Vector2 b, Color col, float w, float gap)
    {
        // Pieces shorter than a pixel are skipped, which also avoids dividing by a near-zero
        // length.
        var d = b - a; float len = d.magnitude;
        if (len < 1f) return;
        var dir = d / len;
        float step = (gap <= 0f ? 2f : gap);
        GUI.color = col;
        // Solid lines put a dot every 2px; dotted ones every gap*1.6px, so gap 9 gives dots 14.4px
        // apart.
        for (float t = 0f; t < len; t += step + (gap <= 0f ? 0f : gap * 0.6f))
        {
            var p = a + dir * t;
            GUI.DrawTexture(new Rect(p.x - w / 2f, p.y - w / 2f, w, w), Circle);
        }
        GUI.color = Color.white;
    }
    // the drawn parchment for the portal table: biome tints, the road, places
    public static Texture2D TableTexture()
    {
        // Uses the same Layout as the window, so the table matches it. Every call builds a new
        // mipmapped texture that the caller owns.
        var nodes = Layout();
        var bg = Parchment;
        int W = bg.width, H = bg.height;
        var t = new Texture2D(W, H, TextureFormat.RGB24, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, name = "fef_portal_map" };
        var px = bg.GetPixels();
        Action<Vector2, float, Color> dot = (n, rad, col) =>
        {
            // Rows are flipped because texture y starts at the bottom while map y grows downward.
            int cx = Mathf.RoundToInt(n.x * W), cy = Mathf.RoundToInt((1f - n.y) * H);
            int R = Mathf.CeilToInt(rad);
            for (int y = cy - R; y <= cy + R; y++)
                for (int x = cx - R; x <= cx + R; x++)
                {
                    if (x < 0 || y < 0 || x >= W || y >= H) continue;
                    // Coverage is full within rad-1 and fades to zero at rad.
                    float a = Mathf.Clamp01(rad - new Vector2(x - cx, y - cy).magnitude);
                    if (a <= 0f) continue;
                    px[y * W + x] = Color.Lerp(px[y * W + x], col, a);
                }
        };
        Action<Vector2, Vector2, float, Color, float> line = (a, b, rad, col, gap) =>
        {
            // Length is measured in pixels on the width scale. Dots fall every gap*1.6px, or every
            // 1.5px when solid.
            var d = b - a; float len = d.magnitude * W;
            if (len < 1f) return;
            for (float v = 0; v < len; v += (gap > 0f ? gap * 1.6f : 1.5f))
                dot(a + d * (v / len), rad, col);
        };
        var camp = FefRealmPlus.Campaign;
        if (camp != null)
        {
            var road = new List<string> { camp.Hub };
            road.AddRange(camp.Chapters.Select(x => x.Realm));
            for (int i = 0; i + 1 < road.Count; i++)
            {
                var a = nodes.FirstOrDefault(n => n.Rec.Key == road[i]);
                var b = nodes.FirstOrDefault(n => n.Rec.Key == road[i + 1]);
                if (a == null || b == null) continue;
                bool done = i < camp.Chapters.Count && camp.Chapters[i].Done;
                // Unlike the window, the table has no faded state for unopened chapters: done is
                // solid gold, the rest is dark dots 8px apart.
                line(a.Pos, b.Pos, done ? 2.2f : 1.6f, done ? new Color(0.75f, 0.55f, 0.15f) : new Color(0.35f, 0.24f, 0.14f), done ? 0f : 5f);
            }
        }
        foreach (var n in nodes)
        {
            bool lair = camp != null && n.Step == camp.Chapters.Count - 1 && n.Step >= 0;
            // A 9px dark disc frames each pin, crimson for the lair, and a 7px fill goes over it.
            dot(n.Pos, 9f, lair ? new Color(0.5f, 0.07f, 0.05f) : new Color(0.22f, 0.15f, 0.08f));
            dot(n.Pos, 7f, Known(n.Rec) ? BiomeColor(n.Rec) : new Color(0.6f, 0.55f, 0.45f));
        }
        t.SetPixels(px);
        // Apply(true) rebuilds the mip chain to match the new pixels.
        t.Apply(true);
        return t;
    }
}
}
