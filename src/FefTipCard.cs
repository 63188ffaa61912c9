using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FairyRace
{
    // The shared card behind every rich tooltip: a word scroll, rule book, letter or bounty sheet, a spell
    // or an item. A flat dark back, a gold-bronze rule and warm ember words in the game's own font. Pure
    // OnGUI so it runs in any menu; the type/footer lines sit quiet in a warm tan so body copy pops.
    public static class FefTipCard
    {
        // Warm vivid headline(ember) — every card and tooltip title shares this.
        public const string AccentHex = "#FF9E33";
        // A warm tan for the type / footer lines, a warm gold for READABLE body text,
        // ember red for the drawback / wrong-class line.
        public const string TypeHex = "#D9B880";
        public const string BodyHex = "#F2D9A6";
        public const string FootHex = "#D9B880";
        public const string BadHex = "#FF6657";
        private static Texture2D s_back;
        private static Font s_gameFont;
        public static string ShotText;

        // Translate a display string the way Valheim draws it: a $key resolves through the game's
        // localization, and plain English passes through unchanged.
        private static string Loc(string s)
        {
            // Null or empty text comes back as it is, and if localization throws, the raw string
            // is shown instead of losing the card.
            if (string.IsNullOrEmpty(s)) return s;
            try { return Localization.instance != null ? Localization.instance.Localize(s) : s; } catch { return s; }
        }

        // The card's headline — a spell or item name, localized, bold and in ember.
        public static string Title(string t)
        {
            return string.IsNullOrEmpty(t) ? "" : "<color=" + AccentHex + "><b>" + Loc(t) + "</b></color>";
        }

        // The dark back that holds the gold frame — flat dark stone, no parchment wash.
        public static Texture2D Back
        {
            get
            {
                // One 1x1 texture is built lazily and shared by every style. HideAndDontSave keeps
                // it alive across scene loads.
                if (s_back != null) return s_back;
                s_back = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "fef_tipcard_back", hideFlags = HideFlags.HideAndDontSave };
                s_back.SetPixel(0, 0, new Color(0.07f, 0.05f, 0.035f, 0.94f));
                s_back.Apply();
                return s_back;
            }
        }

        // The shared tooltip box — dark background, ember words in the game's own font, so every hover
        // card speaks with one voice.
        public static GUIStyle MakeStyle(int fontSize, Font font)
        {
            GUIStyle st = new GUIStyle(GUI.skin.box)
            { fontSize = fontSize, wordWrap = true, richText = true, alignment = TextAnchor.UpperLeft,
              padding = new RectOffset(10, 10, 10, 10) };
            st.border = new RectOffset(0, 0, 0, 0);   // flat stone — no 9-slice margins, so nothing can collapse the padding
            st.normal.background = Back;
            st.normal.textColor = new Color(0.95f, 0.85f, 0.65f, 1f);
            // If no font is given, the game font is used. If that is also unavailable, the box
            // skin's own font stays.
            if (font == null) font = GameFont();
            if (font != null) st.font = font;
            return st;
        }

        // The game's own font, in which the card's words are drawn, found through FifthEdHud.ValheimFont.
        public static Font GameFont()
        {
            // Only a non-null font is cached, so a lookup that failed or ran too early is tried
            // again on the next call.
            if (s_gameFont == null)
            {
                try
                {
                    Font f = FifthEdHud.ValheimFont();
                    if (f != null) s_gameFont = FefLoc.Font(f);
                }
                catch { }
            }
            return s_gameFont;
        }

        // Draw a card box over a prepared rect and frame it in the warm gold-bronze rule, so every hover
        // card shares one frame. Call from OnGUI each frame.
        public static readonly Color BorderCol = new Color(0.95f, 0.6f, 0.2f, 0.9f);   // warm gold-bronze rule
        public static void Draw(Rect r, string text, GUIStyle st)
        {
            GUI.Box(r, text, st);
            FefPortraits.Frame(r, BorderCol, 1.5f);
        }

        // The quiet italic type line first, then the body, then the footer in tan.
        public static string Compose(string type, string body, string footer)
        {
            // Each part is localized before its emptiness check, so a key that resolves to nothing
            // drops its line.
            type = Loc(type); body = Loc(body); footer = Loc(footer);
            StringBuilder sb = new StringBuilder();
            // The type line ends in a newline and the body adds one more, leaving a blank line
            // between them. The footer also sits after a blank line.
            if (!string.IsNullOrEmpty(type)) sb.Append("<color=").Append(TypeHex).Append("><i>").Append(type).Append("</i></color>\n");
            if (!string.IsNullOrEmpty(body))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(body);
            }
            if (!string.IsNullOrEmpty(footer))
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append("<color=").Append(FootHex).Append('>').Append(footer).Append("</color>");
            }
            return sb.ToString();
        }

        // A loot item's type — "bow", "two hand weapon", "shield", "helmet": its ItemType, camel-cased to read.
        public static string ItemTypeLine(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return "";
            string t = it.m_shared.m_itemType.ToString(); System.Text.StringBuilder b = new System.Text.StringBuilder();
            // Splits the enum name at each inner capital and lowercases it, e.g. "TwoHandedWeapon"
            // becomes "Two handed weapon".
            for (int i = 0; i < t.Length; i++) { if (i > 0 && char.IsUpper(t[i])) b.Append(' ').Append(char.ToLowerInvariant(t[i])); else b.Append(t[i]); }
            return b.ToString();
        }

        // An item's stat block — the game's own tooltip dressed in the item's type line and an extra
        // footer. Body text keeps Valheim's rich markup.
        public static string Item(ItemDrop.ItemData it, string footer)
        {
            // With no item, only the raw footer is returned, without localization or colour.
            return it != null ? Compose(ItemTypeLine(it), it.GetTooltip(-1), footer) : (footer ?? "");
        }

        // A spell, read from the SAME FefSpellCard.Card the book pages and the board tooltips use, so all
        // wear one wording. The footer carries the caller's line, after the card's own learned-by note.
        public static string Spell(FairyAbility id, string footer = null)
        {
            FefSpellCard.Card card = FefSpellCard.Build(id);
            StringBuilder sb = new StringBuilder();
            sb.Append("Casting time: ").Append(card.CastTime).Append('\n');
            sb.Append("Range: ").Append(card.Range).Append('\n');
            sb.Append("Components: ").Append(card.Components).Append('\n');
            sb.Append("Duration: ").Append(card.Duration);
            if (!string.IsNullOrEmpty(card.Effect)) sb.Append('\n').Append(card.Effect);
            if (!string.IsNullOrEmpty(card.Desc)) sb.Append("\n\n").Append(card.Desc);
            // The learned-by note comes first and the caller's footer follows on the next line. If
            // only one exists, it is used alone.
            string foot = string.IsNullOrEmpty(card.LearnedBy) ? footer : (string.IsNullOrEmpty(footer) ? card.LearnedBy : card.LearnedBy + "\n" + footer);
            return Compose(card.Kind, sb.ToString(), foot);
        }

        // A hotbar slot's spell, straight off the slot id, with the spell's own headword, or null when the
        // slot holds no spell. Slots carry no footer.
        public static string ForHotbarId(string hotId)
        {
            FairyAbility? id = string.IsNullOrEmpty(hotId) ? (FairyAbility?)null : FefHotbar.SpellOf(hotId);
            if (!id.HasValue) return null;
            return Title(FefSpellCard.NameOf(id.Value)) + "\n" + Spell(id.Value);
        }

        // Cards pop UP out of whatever they explain — a bar at the screen's bottom edge would otherwise
        // hide a card that overlaps it. Slide the card's y above the anchor bar; if it doesn't overlap,
        // leave it where the caller put it.
        public static Rect AboveBar(Rect card, Rect bar, float margin = 8f)
        {
            // Every early return leaves the card untouched. Only a card that horizontally overlaps
            // the bar and reaches into its margin band is moved.
            if (bar.width <= 1f || bar.height <= 1f) return card;                       // no real anchor — keep
            if (card.xMax <= bar.xMin || card.xMin >= bar.xMax) return card;            // not over the bar
            if (card.yMax <= bar.yMin - margin) return card;                            // already clear above it
            if (card.yMin >= bar.yMax) return card;                                     // entirely below — leave
            // E.g. bar top 900, margin 8, card height 200 gives y = 692. The floor of 4 can leave
            // a very tall card still over the bar.
            card.y = Mathf.Max(4f, bar.yMin - margin - card.height);                    // pop up above the bar
            return card;
        }

        // ForHotbarId memoized for the OnGUI hot path, so hovering a slot doesn't rebuild the identical
        // card every frame. Keyed by slot id.
        private static readonly Dictionary<string, string> s_cache = new Dictionary<string, string>();
        public static string ForHotbarIdCached(string hotId)
        {
            if (string.IsNullOrEmpty(hotId)) return null;
            string hit;
            if (s_cache.TryGetValue(hotId, out hit)) return hit;
            // A throwing build is cached as null just like a slot with no spell, so neither is
            // rebuilt on later frames.
            string built = null; try { built = ForHotbarId(hotId); } catch { }
            s_cache[hotId] = built;
            return built;
        }

        // An item hover card — the item's localized name over the game's own tooltip and the footer.
        public static string ItemFull(ItemDrop.ItemData it, string footer)
        {
            // Unlike Item, a null item gives an empty string here, not the footer.
            return it != null
                ? Title(Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name) + "\n" + Item(it, footer)
                : "";
        }

        // === the shared hover card ===========================================================================
        // One shared floating card, shown for whichever owner published a non-empty text; it is drawn while
        // the owner stays active, and clearing the source clears the card.
        public static string HoverText { get { return s_hoverText; } }
        /// <summary>
        /// Empty text is stored as null so the host draws nothing. The host is created once, only
        /// when there is text, and survives scene loads.
        /// </summary>
        public static void Show(string text, GameObject owner) { s_hoverText = string.IsNullOrEmpty(text) ? null : text; s_hoverOwner = owner; if (s_hoverText != null && s_host == null) { var go = new GameObject("fef_tipcard_host"); UnityEngine.Object.DontDestroyOnLoad(go); go.hideFlags = HideFlags.HideAndDontSave; s_host = go.AddComponent<HoverHost>(); } }
        public static void Hide() { s_hoverText = null; s_hoverOwner = null; }
        // Place a panel beside the cursor — flipped to the other side when it would run off the right or
        // bottom edge, then kept on-screen.
        public static Rect PlaceNearMouse(Vector2 mouse, Vector2 size, float screenW, float screenH, float gap = 18f)
        {
            float x = mouse.x + gap, y = mouse.y + gap;
            // E.g. mouse (1800, 500), size 420x300, screen 1920x1080: 1818 + 420 overruns, so x
            // flips to 1800 - 18 - 420 = 1362. y stays 518.
            if (x + size.x > screenW - 4f) x = mouse.x - gap - size.x;
            if (y + size.y > screenH - 4f) y = mouse.y - gap - size.y;
            // The Max(4, …) keeps the clamp range valid when the panel is wider or taller than the
            // screen, pinning it at 4.
            x = Mathf.Clamp(x, 4f, Mathf.Max(4f, screenW - size.x - 4f));
            y = Mathf.Clamp(y, 4f, Mathf.Max(4f, screenH - size.y - 4f));
            return new Rect(x, y, size.x, size.y);
        }

        private static string s_hoverText; private static GameObject s_hoverOwner; private static HoverHost s_host;
        // Draws the shared card at a low OnGUI depth so it sits above other boards.
        private class HoverHost : MonoBehaviour
        {
            private GUIStyle _st;
            private void OnGUI()
            {
                if (s_hoverText == null) return;
                // A destroyed or deactivated owner clears the text, so the card cannot outlive the
                // thing it describes.
                if (s_hoverOwner == null || !s_hoverOwner.activeInHierarchy) { s_hoverText = null; return; }
                // Draw only on the Repaint event.
                if (UnityEngine.Event.current == null || UnityEngine.Event.current.type != EventType.Repaint) return;
                GUI.depth = -1000; // draw over other GUI
                // The style is rebuilt while it has no font, so a game font that becomes available
                // later is picked up. At 1080 px height the size is 1080/70 ≈ 15, clamped to
                // 13–22.
                if (_st == null || _st.font == null)
                    _st = FefTipCard.MakeStyle(Mathf.Clamp(Mathf.RoundToInt(Screen.height / 70f), 13, 22), null); // game font
                // Width is capped at 420 and kept 16 px narrower than the screen. Height follows
                // the wrapped text at that width.
                float w = Mathf.Min(420f, Screen.width - 16f);
                float h = _st.CalcHeight(new GUIContent(s_hoverText), w);
                // Input.mousePosition counts y from the bottom, while GUI counts from the top,
                // hence the flip.
                Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                FefTipCard.Draw(PlaceNearMouse(m, new Vector2(w, h), Screen.width, Screen.height), s_hoverText, _st);
            }
        }
    }
}
