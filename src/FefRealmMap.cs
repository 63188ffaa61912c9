using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The realm's map: a rendering of the confined realm's ground and structures,
    /// drawn onto the big and small maps when you are inside one. While you are in a realm
    /// the map shows ONLY the realm - the outside world is not there at all - and its centre is
    /// the realm's own centre.
    /// </summary>
    public static class FefRealmMap
    {
        private static readonly Vector3[] s_corners = new Vector3[4];
        private static string s_for;
        private static Texture2D s_tex;
        private static GUIStyle s_label;
        public static bool Showing;
        private static Vector2 s_pan;            // the big map offset (world metres); zero = the realm is centred on screen
        private static Vector3 s_lastMouse;
        private static bool s_dragging;
        private static FefRealmGate s_gateObj;       // the gate model instance, found on demand
        private static FefRealmBuild.Instance s_gateInst;
        private static float s_gateTry;
        public static float LastZoom = 1f;     // the big map's zoom
        public static Vector2 LastExitAt;            // where the glowing Exit was drawn

        private sealed class NpcMark { public FefRealmNpc N; public bool Trades; public string Label; }   // readied once, not per frame

        private static readonly List<NpcMark> s_npcMarks = new List<NpcMark>();
        private static int s_npcN;
        private static float s_markAt = -1f;
        private sealed class CharMark { public Character C; public Player Pl; public int Kind; public string Name; }   // 0 a player, 1 friend, 2 enemy, 3 other
        private static readonly List<CharMark> s_charMarks = new List<CharMark>();
        private static int s_charN;
        private static FefRealmBuild.Instance s_markInst;

        /// <summary>Where the realm's gate is; a point near the entry while the gate is not found.</summary>
        public static Vector3 GatePos(FefRealmBuild.Instance inst)
        {
            if (s_gateObj != null && s_gateInst == inst && s_gateObj.Key == inst.Key) return s_gateObj.transform.position;
            Vector3 fallback = inst.Entry + new Vector3(0f, 0f, -3f);
            // While a scan for this instance is still fresh, the fallback point is returned rather
            // than calling FindObjectsOfType every frame.
            if (s_gateInst == inst && Time.unscaledTime < s_gateTry) return fallback;     // re-scan at most every 2s
            s_gateTry = Time.unscaledTime + 2f;
            s_gateInst = inst;
            s_gateObj = null;
            foreach (FefRealmGate g in Object.FindObjectsOfType<FefRealmGate>())          // the gate may spawn late
                if (g != null && g.Key == inst.Key && inst.Contains(g.transform.position, 1.6f)) { s_gateObj = g; return g.transform.position; }
            return fallback;
        }

        /// <summary>The way out, on the maps themselves: pulsing, and pinned to the edge when it is
        /// off the map, so you cannot miss it.</summary>
        private static void Exit(FefRealmBuild.Instance inst, System.Func<Vector3, Vector2> P, Rect clip, bool large)
        {
            Vector2 e = P(GatePos(inst));
            Color c = new Color(0.45f, 0.8f, 1f);
            bool visible = clip.Contains(e);
            if (!visible)
            {
                Vector2 centre = clip.center;
                Vector2 dir = e - centre;
                // Scale the centre-to-exit vector so it meets whichever side of the clip rect it
                // reaches first, 8px in from the edge. The 0.001 floor keeps a zero x or y from
                // dividing by zero. Example: a 200x100 rect with dir (300, 50) gives k =
                // min(92/300, 42/50) = 0.307, so the marker sits about 92px right of centre.
                float k = Mathf.Min(Mathf.Abs((clip.width / 2f - 8f) / Mathf.Max(0.001f, Mathf.Abs(dir.x))),
                    Mathf.Abs((clip.height / 2f - 8f) / Mathf.Max(0.001f, Mathf.Abs(dir.y))));
                // Min(1, k) never pushes the marker outward. It only pulls an off-map exit back
                // onto the edge.
                e = centre + dir * Mathf.Min(1f, k);
            }
            LastExitAt = e;
            float s = large ? 16f : 11f;
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.unscaledTime * 3f);
            GUI.color = Color.black;
            GUI.DrawTexture(new Rect(e.x - s / 2f - 2f, e.y - s / 2f - 2f, s + 4f, s + 4f), Texture2D.whiteTexture);
            GUI.color = c * pulse;
            GUI.DrawTexture(new Rect(e.x - s / 2f, e.y - s / 2f, s, s), Texture2D.whiteTexture);
            GUI.color = new Color(0.05f, 0.1f, 0.2f);
            GUI.DrawTexture(new Rect(e.x - s / 4f, e.y - s / 4f, s / 2f, s / 2f), Texture2D.whiteTexture);
            GUI.color = Color.white;
            if (large) Label(e + new Vector2(0, -16), visible ? "Way out (portal)" : "Way out ->", c, 160);
            else { int pre = s_label.fontSize; s_label.fontSize = 11; Label(e + new Vector2(0, -12), "Exit", c, 60); s_label.fontSize = pre; }
        }

        public static float ZoomFactor(float largeZoom)   // 1 = the whole realm, down to 1/8
        {
            // A map zoom of 0.1 or more shows the whole realm. Smaller zooms scale down in
            // proportion, stopping at 1/8. Example: 0.05 gives 0.5.
            return Mathf.Clamp(largeZoom / 0.1f, 0.125f, 1f);
        }

        private static void Label(Vector2 at, string text, Color col, float w)
        {
            Rect r = new Rect(at.x - w / 2f, at.y - 10f, w, 20f);
            s_label.normal.textColor = Color.black;
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), FefLoc.L(text), s_label);
            s_label.normal.textColor = col;
            GUI.Label(r, FefLoc.L(text), s_label);
        }

        private static void Dot(Vector2 at, float size, Color col)
        {
            GUI.color = Color.black;        // a dark outline around the dot
            GUI.DrawTexture(new Rect(at.x - size / 2f - 1f, at.y - size / 2f - 1f, size + 2f, size + 2f), Texture2D.whiteTexture);
            GUI.color = col;
            GUI.DrawTexture(new Rect(at.x - size / 2f, at.y - size / 2f, size, size), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        /// <summary>The realm's own ground + structures, rendered once; cached per realm instance.</summary>
        private static Texture2D Tex(FefRealmBuild.Instance inst)
        {
            // Caching is keyed on the instance Key only. A different instance with the same Key
            // reuses the old texture, and a layout change under the same Key is not re-rendered.
            if (s_for == inst.Key && s_tex != null) return s_tex;
            s_for = inst.Key;
            Texture2D ground = inst.GroundTex;
            Texture2D t = new Texture2D(512, 512, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, name = "realm_map" };
            Color[] px = new Color[512 * 512];
            float R = inst.Radius;
            for (int y = 0; y < 512; y++)
            {
                for (int x = 0; x < 512; x++)
                {
                    Color c = ground != null ? ground.GetPixelBilinear((x + .5f) / 512f, (y + .5f) / 512f) : new Color(0.4f, .5f, .3f);
                    // Texel centres (+.5) map to realm coordinates with the realm's centre at the
                    // texture's middle. Row y is world z, matching the UV rect used when drawing.
                    float wx = Mathf.Lerp(-R, R, (x + .5f) / 512f), wz = Mathf.Lerp(-R, R, (y + .5f) / 512f);
                    // Beyond 98% of the radius is painted as the dark rim, so the round realm
                    // reads against the square texture.
                    if (new Vector2(wx, wz).magnitude > R * .98f) c = new Color(.12f, .16f, 0.20f);   // outside the wall: no man's land
                    px[y * 512 + x] = c * 0.9f;
                }
            }
            foreach (RStruct s in inst.Realm.Layout.Structs)
            {
                if (s.Field) continue;
                Color wc = s.Key > 0 ? new Color(.78f, .55f, .25f) : new Color(.45f, .36f, .28f);  // walls warm, masses darker
                float rad = -s.Rot * Mathf.Deg2Rad;                                                // model space -> world, apply inverse to world samples
                float cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
                float hw = s.W / 2f, hd = s.D / 2f;
                // Structure centre in texels: realm x from -R..R maps to 0..512. Example: R = 64
                // and X = 16 give 80/128*512 = 320.
                int cxp = Mathf.RoundToInt((s.X + R) / (2 * R) * 512f), czp = Mathf.RoundToInt((s.Z + R) / (2 * R) * 512f);
                // Reach is the half-diagonal in texels plus one, so the scan square covers the box
                // at any rotation. Example: R = 64 and a 10x6 structure give sqrt(25 + 9)/128*512
                // ≈ 23.3, rounded up to 24, plus 1 = 25 texels each way.
                int reach = Mathf.CeilToInt(Mathf.Sqrt(hw * hw + hd * hd) / (2 * R) * 512f) + 1;
                for (int y = czp - reach; y <= czp + reach; y++)
                    for (int x = cxp - reach; x <= cxp + reach; x++)
                    {
                        if (x < 0 || y < 0 || x >= 512 || y >= 512) continue;
                        float wx = Mathf.Lerp(-R, R, (x + .5f) / 512f) - s.X, wz = Mathf.Lerp(-R, R, (y + .5f) / 512f) - s.Z;
                        // The rotation is written so its sign undoes the structure's yaw. That
                        // maps a world sample into the structure's own axes, where a plain
                        // half-width/half-depth box test works. Flipping the sign of rad or of
                        // this rotation would mirror every rotated structure.
                        float mx = wx * cs + wz * sn, mz = -wx * sn + wz * cs;   // world -> model (translate, then rotate by inverse)
                        if (Mathf.Abs(mx) > hw || Mathf.Abs(mz) > hd) continue;
                        // a darker frame marks the structure's edge
                        bool border = Mathf.Abs(mx) > hw - 0.5f || Mathf.Abs(mz) > hd - 0.5f;
                        px[y * 512 + x] = border ? wc * .55f : wc;
                    }
            }
            t.SetPixels(px);
            t.Apply();
            // The old texture is destroyed only after the new one exists. Without this, each realm
            // change would leak a 512x512 texture.
            if (s_tex != null) Object.Destroy(s_tex);
            s_tex = t;
            return t;
        }

        private static Rect ScreenRect(RectTransform rt)
        {
            rt.GetWorldCorners(s_corners);   // bottom-left, top-left, top-right: screen space, y up
            // GetWorldCorners gives screen coordinates with y up, but IMGUI wants y down. The
            // top-left corner's y is flipped to give the rect's top edge.
            return new Rect(s_corners[0].x, Screen.height - s_corners[1].y, s_corners[2].x - s_corners[0].x, s_corners[1].y - s_corners[0].y);
        }

        /// <summary>Draws the realm's map over the big or small map while you are inside a realm;
        /// the outside world is not shown inside a realm at all.</summary>
        public static void Draw()
        {
            Showing = false;
            if (FefRealmPlus.RealmMap != null && !FefRealmPlus.RealmMap.Value) return;
            Player me = Player.m_localPlayer;
            Minimap mm = Minimap.instance;
            // Drawing only on Repaint keeps layout and input events from running the drag and draw
            // code twice per frame.
            if (me == null || mm == null || Event.current == null || Event.current.type != EventType.Repaint) return;
            FefRealmBuild.Instance inst = FefRealm.InstanceAt(me.transform.position);
            if (inst == null) return;
            Texture2D tex = Tex(inst);
            if (s_label == null) s_label = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            float R = inst.Radius;

            if (mm.m_mode == Minimap.MapMode.Large && mm.m_mapImageLarge != null)
            {
                // the image that is zoomed about its centre: realm coords = (0..1 - .5) * 2 * k*R relative to it
                Rect img = ScreenRect(mm.m_mapImageLarge.rectTransform);
                float size = Mathf.Min(img.width, img.height) * 0.92f;
                Rect m = new Rect(img.center.x - size / 2f, img.center.y - size / 2f, size, size);
                float k = ZoomFactor(mm.LargeZoom);
                LastZoom = k;
                float H = R * k;
                Vector3 posR = me.transform.position - inst.Anchor;   // my position relative to the realm's anchor
                Vector3 um = UnityEngine.Input.mousePosition;         // the gamepad cannot drag, so keep to the mouse
                // Dragging is only possible while zoomed in. At the whole-realm view there is
                // nothing to pan to.
                if (k < 0.999f && UnityEngine.Input.GetMouseButton(0))
                {
                    // The first frame of a press only records the mouse position, so an earlier
                    // mouse position never causes a jump. Screen pixels turn into metres at
                    // 2H/size per pixel. The pan moves against the drag, so the ground follows the
                    // cursor. Screen y grows upward here, matching world z.
                    if (s_dragging) { Vector3 dm = um - s_lastMouse; s_pan -= new Vector2(dm.x, dm.y) * (2f * H / size); }
                    s_dragging = true;
                }
                else s_dragging = false;
                s_lastMouse = um;
                if (k >= 0.999f) s_pan = Vector2.zero;      // back out to the whole realm: recentre on it
                // The view centre follows the player plus the pan, clamped so the H-wide window
                // never leaves the realm's square.
                float cx = k >= 0.999f ? 0f : Mathf.Clamp(posR.x + s_pan.x, -R + H, R - H);
                float cz = k >= 0.999f ? 0f : Mathf.Clamp(posR.z + s_pan.y, -R + H, R - H);
                // Writing the clamped result back into the pan means dragging past an edge does
                // not store slack that must be dragged back first.
                if (k < 0.999f) s_pan = new Vector2(cx - posR.x, cz - posR.z);      // keep the pan at the clamped view
                Vector2 Pl(Vector3 world)   // the drawn texture is m, showing realm coords (cx +- H, cz +- H)
                {
                    Vector3 p = world - inst.Anchor;                    // back to the realm's own frame
                    return new Vector2(m.x + (p.x - (cx - H)) / (2f * H) * m.width,
                        m.yMax - (p.z - (cz - H)) / (2f * H) * m.height);
                }
                GUI.color = new Color(0.05f, 0.05f, 0.06f, 0.92f);
                GUI.DrawTexture(img, Texture2D.whiteTexture);    // outside the realm there is nothing to see
                GUI.color = Color.white;
                // The UV rect picks the window (cx ± H, cz ± H) out of the -R..R texture. Example:
                // k = 0.5 and cx = cz = 0 give UVs from 0.25 with size 0.5.
                GUI.DrawTextureWithTexCoords(m, tex, new Rect((cx - H + R) / (2f * R), (cz - H + R) / (2f * R), H / R, H / R));
                foreach (RStruct s in LabelledStructs(inst))
                {
                    Vector2 at = Pl(inst.Anchor + new Vector3(s.X, 0f, s.Z));
                    if (!m.Contains(at)) continue;   // a label past the edge is noise at any zoom beyond the whole realm
                    Label(at, s.Label, FefImgui.Beige, 220);
                }
                Markers(inst, Pl, 9f, m, names: k <= 0.55f);
                FefRealmPings.Remember(inst, m, cx, cz, H);    // for the right-click hit-test
                FefRealmPings.Draw(inst, Pl, m, true);
                Exit(inst, Pl, m, true);
                s_label.fontSize = 22;
                Label(new Vector2(m.center.x, m.y + 18), inst.Realm.Name, FefImgui.Orange, 600);
                s_label.fontSize = 12;
                Label(new Vector2(m.center.x, m.yMax - 14), k >= 0.999f ? "Scroll to zoom in" : ZoomHint(k), new Color(0.85f, 0.85f, 0.85f), 600);
                s_label.fontSize = 13;
                Showing = true;
            }
            else if (mm.m_mode == Minimap.MapMode.Small && mm.m_mapImageSmall != null)
            {
                // the small map is centred on you; drawn inside the map rect, so it stays clipped by the small map.
                s_pan = Vector2.zero; s_dragging = false;
                Rect r = ScreenRect(mm.m_mapImageSmall.rectTransform);
                Vector3 posR = me.transform.position - inst.Anchor;
                float view = FefRealmMiniZoom.View(R);
                // This is the player's UV in the realm texture. The small map shows a view-metre
                // radius around it, so the UV span is 2*view/(2R) = view/R.
                float u = (posR.x + R) / (2f * R), v = (posR.z + R) / (2f * R);
                float s = view / R;
                GUI.DrawTextureWithTexCoords(r, tex, new Rect(u - s / 2f, v - s / 2f, s, s));
                Vector2 PlS(Vector3 world)   // relative to me, at the small map's centre
                {
                    Vector3 d = world - me.transform.position;
                    // Screen y grows downward here, so world z is subtracted.
                    return new Vector2(r.center.x + d.x / view * r.width / 2f, r.center.y - d.z / view * r.height / 2f);
                }
                Markers(inst, PlS, 6f, r, false);
                FefRealmPings.Draw(inst, PlS, r, false);
                Exit(inst, PlS, r, false);
                Showing = true;
            }
            else { s_pan = Vector2.zero; s_dragging = false; }
        }

        private static bool Near(FefRealmBuild.Instance inst, Vector3 p)
        {
            Vector3 d = p - inst.Anchor;
            // Scanning extends to 1.4× the radius, so marks just outside the wall are still
            // collected. Drawing then filters them down with Contains(…, 1.15).
            float reach = inst.Radius * 1.4f;
            return d.x * d.x + d.z * d.z < reach * reach;
        }

        /// <summary>Collects the NPCs and characters around the realm, at most every 0.2s.</summary>
        private static void ScanMarks(FefRealmBuild.Instance inst)
        {
            if (inst == s_markInst && Time.unscaledTime < s_markAt) return;
            s_markInst = inst;
            s_markAt = Time.unscaledTime + 0.2f;
            s_npcN = 0;
            foreach (FefRealmNpc n in FefRealmNpc.All)
            {
                if (n == null || n.Npc == null || !Near(inst, n.transform.position)) continue;
                // Mark objects are reused between scans, and the list only grows. s_npcN and
                // s_charN are the live counts, so entries past them are stale.
                if (s_npcN == s_npcMarks.Count) s_npcMarks.Add(new NpcMark());
                NpcMark mark = s_npcMarks[s_npcN++];
                bool trades = FefShop.Trades(n);
                // The label string is rebuilt only when the NPC or its trade state changes, which
                // avoids allocating a new string every scan.
                if (mark.N != n || mark.Trades != trades || mark.Label == null)
                    mark.Label = n.Npc.Name + (string.IsNullOrEmpty(n.Npc.Role) || n.Npc.Role == "regular" ? "" : ", " + n.Npc.Role) + (trades ? " (trade)" : "");
                mark.N = n;
                mark.Trades = trades;
            }
            // Stale tail entries drop their references so destroyed objects are not held.
            for (int i = s_npcN; i < s_npcMarks.Count; i++) s_npcMarks[i].N = null;

            s_charN = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || !Near(inst, c.transform.position)) continue;
                if (s_charN == s_charMarks.Count) s_charMarks.Add(new CharMark());
                CharMark mark = s_charMarks[s_charN++];
                mark.C = c;
                mark.Pl = c as Player;
                mark.Name = null;
                if (mark.Pl != null) { mark.Kind = 0; mark.Name = mark.Pl.GetPlayerName(); }
                else if (FefCombat.IsFriendly(c)) mark.Kind = 1;
                else if (c.GetComponent<MonsterAI>() != null && c.GetFaction() != Character.Faction.AnimalsVeg) mark.Kind = 2;
                else mark.Kind = 3;
            }
            for (int i = s_charN; i < s_charMarks.Count; i++) { s_charMarks[i].C = null; s_charMarks[i].Pl = null; }
        }

        /// <summary>The structures that carry a label, rebuilt only when the realm or its layout changes.</summary>
        private static List<RStruct> LabelledStructs(FefRealmBuild.Instance inst)
        {
            List<RStruct> all = inst.Realm.Layout.Structs;
            // The list is rebuilt when the instance, the list object, or its count changes. An
            // in-place edit that keeps the count is not noticed.
            if (inst != s_labInst || !ReferenceEquals(all, s_labSrc) || all.Count != s_labCount)
            {
                s_labInst = inst;
                s_labSrc = all;
                s_labCount = all.Count;
                s_labs.Clear();
                foreach (RStruct s in all)
                    if (s.Key > 0 && !string.IsNullOrEmpty(s.Label)) s_labs.Add(s);
            }
            return s_labs;
        }

        private static string ZoomHint(float k)
        {
            // The hint is cached per zoom value, so the string is built only when the zoom
            // changes.
            if (k != s_hintK || s_hint == null)
            {
                s_hintK = k;
                s_hint = "Scroll to zoom  -  drag to look around  -  x" + (1f / k).ToString("0.0");
            }
            return s_hint;
        }

        /// <summary>NPCs, players and creatures in the realm as dots; names on the big map when zoomed in or under the mouse.</summary>
        private static void Markers(FefRealmBuild.Instance inst, System.Func<Vector3, Vector2> P, float size, Rect clip, bool names)
        {
            bool big = size > 7f;
            // With no current event, the mouse is placed far off-screen so no hover label shows.
            Vector2 mouse = Event.current != null ? Event.current.mousePosition : new Vector2(-999f, -999f);
            ScanMarks(inst);
            for (int i = 0; i < s_npcN; i++)
            {
                NpcMark mark = s_npcMarks[i];
                FefRealmNpc n = mark.N;
                if (n == null || n.Npc == null || !inst.Contains(n.transform.position, 1.15f)) continue;
                Vector2 at = P(n.transform.position);
                if (!clip.Contains(at)) continue;
                Dot(at, size - 1f, mark.Trades ? new Color(1f, 0.62f, 0.15f) : new Color(1f, 0.86f, 0.3f));
                // 196 is 14 pixels squared, the hover radius for showing a name.
                if (big && (names || (mouse - at).sqrMagnitude < 196f))
                    Label(at + new Vector2(0f, -13f), mark.Label, new Color(1f, 0.9f, 0.55f), 260f);
            }
            for (int i = 0; i < s_charN; i++)
            {
                CharMark mark = s_charMarks[i];
                Character c = mark.C;
                // Kind 3 covers creatures that are neither friendly nor hostile monsters (animals,
                // or things with no MonsterAI). These are never drawn.
                if (c == null || mark.Kind == 3 || c.IsDead() || !inst.Contains(c.transform.position, 1.15f)) continue;
                Vector2 at = P(c.transform.position);
                if (!clip.Contains(at)) continue;
                if (mark.Kind == 0)
                {
                    Dot(at, size + 2f, mark.Pl == Player.m_localPlayer ? Color.white : new Color(0.35f, 0.75f, 1f));
                    if (big) Label(at + new Vector2(0f, -14f), mark.Name, Color.white, 160f);
                }
                else if (mark.Kind == 1) Dot(at, size, FefAccessibility.Swap(new Color(0.3f, 0.9f, 0.4f), true));
                else Dot(at, FefAccessibility.Cues ? size + 2f : size, FefAccessibility.Swap(new Color(0.95f, 0.25f, 0.2f), false));
            }
        }

        private static FefRealmBuild.Instance s_labInst;
        private static object s_labSrc;
        private static int s_labCount = -1;
        private static readonly List<RStruct> s_labs = new List<RStruct>();
        private static float s_hintK = -1f;
        private static string s_hint;
    }
}
