using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The hotbar on screen, for the local player: the 10 ability slots and, with ItemRow on, the
    /// 8 item slots (inventory row 1) as one 2 x 9 grid at the bottom centre, level with the food
    /// band when the compact HUD sits there; the spell-slot line above it; and, while the
    /// inventory is open, the ability row alone with a palette to put abilities on the bar.
    /// Spell slots cast from here; the other ids are picked up by their own systems.
    /// </summary>
    public class FefHotbarHud : MonoBehaviour
    {
        const int Items = 8;
        const float KeyHintLine = 30f;

        /// <summary>The whole grid on screen (GUI coordinates), read by every HUD piece that keeps clear of it.</summary>
        public static Rect BarRect;
        /// <summary>BarRect grown upward over the spell-slot line, for cards kept above the bar.</summary>
        public static Rect CardBarRect;
        /// <summary>The food band the grid was fitted to.</summary>
        public static Rect BandRect;
        public static bool BandAligned, BandClamped;
        /// <summary>The game's own item bar (hidden while the item row is ours).</summary>
        public static HotkeyBar VanillaBar;
        public static bool UiBarVisible, ItemRowVisible, LineDrawn, EditRowDrawn;
        public static readonly Rect[] ItemRowRects = new Rect[Items];
        public static readonly Rect[] AbilityRects = new Rect[FefHotbar.SlotCount];
        static readonly Rect[] s_capRects = new Rect[FefHotbar.SlotCount];
        static readonly string[] s_caps = new string[FefHotbar.SlotCount];
        static readonly string[] s_names = new string[FefHotbar.SlotCount];
        static bool s_palette;
        /// <summary>An action taken from the palette, waiting for the slot it goes in.</summary>
        static string s_carry;
        static GUIStyle s_cap, s_key;

        private Player _player;
        private float _nextPlace;

        private void Awake() { _player = GetComponent<Player>(); }

        // ---- the grid ----

        /// <summary>Grid cell (0-8 top row, 9-17 bottom row) of item slot i.</summary>
        public static int ItemCell(int i) => FefHotbar.ItemsFirst ? i : 10 + i;

        /// <summary>Grid cell of ability slot j (with no item row, the one row's cell j).</summary>
        public static int AbilityCell(int j)
        {
            if (!FefHotbar.ItemRowOn) return j;
            return FefHotbar.ItemsFirst ? 8 + j : j;
        }

        public static Rect AbilityCaptionRect(int i) => s_capRects[i];
        public static bool AbilityNameShown(int i) => s_caps[i] != null;
        /// <summary>The caption drawn in the slot: the whole name, or null when it doesn't fit (shown on hover).</summary>
        public static string AbilityCaption(int i) => s_caps[i];
        /// <summary>What the slot holds, or null for an empty or unavailable slot.</summary>
        public static string AbilityFullName(int i) => s_names[i];

        public static void DebugPalette(bool on) { s_palette = on; if (!on) s_carry = null; }

        static float SlotPx => 56f * (FefHotbar.Scale != null ? Mathf.Clamp(FefHotbar.Scale.Value, 0.5f, 2f) : 1f) * Screen.height / 1080f;

        /// <summary>
        /// The GUI y the hotbar's bottom must stay above over the span x0..x1: the key-hint line,
        /// and the adrenaline bar's final spot where it lies under the span.
        /// </summary>
        public static float TopOfBottomBars(float x0, float x1)
        {
            float top = Screen.height - KeyHintLine;
            Player p = Player.m_localPlayer;
            Hud hud = Hud.instance;
            if (p != null && hud != null && hud.m_adrenalineBarRoot != null && p.GetMaxAdrenaline() > 0f)
            {
                Vector3[] c = new Vector3[4];
                RectTransform rt = hud.m_adrenalineBarRoot;
                rt.GetWorldCorners(c);
                if (c[2].x > x0 && c[0].x < x1)
                    top = Mathf.Min(top, Screen.height - (c[1].y + (130f - rt.anchoredPosition.y) * rt.lossyScale.y));
            }
            return top;
        }

        /// <summary>Lays the grid out: sizes, the food band, every slot and caption rect.</summary>
        static void Layout(Player p)
        {
            bool items = FefHotbar.ItemRowOn;
            int cols = items ? 9 : FefHotbar.SlotCount, rows = items ? 2 : 1;
            float s = Mathf.Round(SlotPx);
            float gap = Mathf.Round(s * 0.08f);
            BandAligned = BandClamped = false;
            float top;
            if (items && FefCompactHud.Placement == "food" && FefCompactHud.SlotCount == 3)
            {
                BandRect = Rect.MinMaxRect(FefCompactHud.SlotRects[0].xMin, FefCompactHud.SlotRects[0].yMin, FefCompactHud.SlotRects[2].xMax, FefCompactHud.SlotRects[2].yMax);
                float fit = Mathf.Round((BandRect.height - gap) / 2f);
                float lo = Mathf.Round(s * 0.6f), hi = Mathf.Round(s * 1.4f);
                BandClamped = fit < lo || fit > hi;
                s = Mathf.Clamp(fit, lo, hi);
                gap = Mathf.Round(s * 0.08f);
                top = BandClamped ? Mathf.Round(BandRect.center.y - (2f * s + gap) / 2f) : BandRect.yMin;
                BandAligned = true;
            }
            else
            {
                float width0 = cols * s + (cols - 1) * gap;
                float bottom = TopOfBottomBars((Screen.width - width0) / 2f, (Screen.width + width0) / 2f);
                top = bottom - rows * s - (rows - 1) * gap - 4f;
            }
            float width = cols * s + (cols - 1) * gap;
            float x0 = Mathf.Round((Screen.width - width) / 2f);
            Rect Cell(int c) => new Rect(x0 + (c % cols) * (s + gap), top + (c / cols) * (s + gap), s, s);
            for (int j = 0; j < FefHotbar.SlotCount; j++)
            {
                AbilityRects[j] = Cell(AbilityCell(j));
                s_capRects[j] = new Rect(AbilityRects[j].x + 2f, AbilityRects[j].yMax - s * 0.3f, s - 4f, s * 0.28f);
            }
            for (int i = 0; i < Items; i++) ItemRowRects[i] = items ? Cell(ItemCell(i)) : default;
            BarRect = new Rect(x0, top, width, rows * s + (rows - 1) * gap);
            Captions(p, s);
        }

        static void Captions(Player p, float s)
        {
            string[] l = FefHotbar.Layout(p);
            List<FefHotbar.HotAction> avail = FefHotbar.Available(p);
            float font = Mathf.Clamp(Mathf.Round(s * 0.2f), 9f, 16f);
            for (int j = 0; j < FefHotbar.SlotCount; j++)
            {
                string name = null;
                if (j == FefHotbar.CastSlot)
                {
                    FairyTraits tr = p.GetComponent<FairyTraits>();
                    FairyAbility? sel = tr != null ? tr.SelectedSpellForHudCached : null;
                    if (sel.HasValue) name = FefSpellPrep.SpellName(sel.Value);
                }
                else if (l[j] != null) name = avail.FirstOrDefault(a => a.Id == l[j])?.Name;
                s_names[j] = name;
                // Whole names only: one that doesn't fit the slot is left to the hover card.
                s_caps[j] = name != null && name.Length * font * 0.52f <= s - 4f ? name : null;
            }
        }

        // ---- acting ----

        /// <summary>Fires what ability slot `slot` holds, as its key would. True when something was used.</summary>
        public static bool FireSpellSlot(Player p, int slot)
        {
            if (p == null || slot <= 0 || slot >= FefHotbar.SlotCount) return false;
            string id = FefHotbar.Layout(p)[slot];
            if (id == null) return false;
            FairyAbility? sp = FefHotbar.SpellOf(id);
            if (sp.HasValue)
            {
                FairyTraits tr = p.GetComponent<FairyTraits>();
                if (tr == null || !tr.HotbarKnownSpells().Any(d => d.Id == sp.Value)) return false;
                tr.CastAbilityDirect(sp.Value);
                return true;
            }
            FairyFeatState.FeatAction? fa = FefHotbar.FeatOf(id);
            if (fa.HasValue)
            {
                FairyFeatState fs = p.GetComponent<FairyFeatState>();
                if (fs == null) return false;
                fs.DoFeatAction(fa.Value);
                return true;
            }
            // Class, race and background ids are read by their own systems this frame.
            FefHotbar.DebugPress(id);
            return true;
        }

        /// <summary>The badge a spell slot shows (the upcast level in Eitr mode) and whether it's dimmed (the cast can't be paid).</summary>
        public static string DebugSpellState(Player p, FairyAbility a, out bool dim)
        {
            dim = false;
            if (p == null) return "";
            int own = SpellAccess.SpellLevel(a);
            if (own <= 0) return "";
            if (FifthEd.UsesEitr(p))
            {
                int lvl = FefEitrCasting.ChosenLevel(p, a);
                dim = FefEitrCasting.Current(p) < FefEitrCasting.Cost(lvl);
                return lvl > own ? "Lv" + lvl : "";
            }
            int left = 0;
            for (int l = own; l <= 9; l++) left += FifthEd.SlotsLeft(p, l);
            dim = left <= 0;
            return "";
        }

        private void Update()
        {
            if (_player == null || !ReferenceEquals(_player, Player.m_localPlayer)) return;
            ShowVanillaBar(!FefHotbar.ItemRowOn);
            if (!FefHotbar.On) return;
            if (Time.time >= _nextPlace) { _nextPlace = Time.time + 1f; FefHotbar.PlaceNewAbilities(_player); }
            string[] l = FefHotbar.Layout(_player);
            for (int i = 1; i < l.Length; i++)
                if (l[i] != null && FefHotbar.SpellOf(l[i]).HasValue && FefHotbar.Pressed(l[i])) FireSpellSlot(_player, i);
        }

        static void ShowVanillaBar(bool show)
        {
            if (VanillaBar == null && Hud.instance != null) VanillaBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (VanillaBar == null) return;
            CanvasGroup cg = VanillaBar.GetComponent<CanvasGroup>() ?? VanillaBar.gameObject.AddComponent<CanvasGroup>();
            cg.alpha = show ? 1f : 0f;
            cg.blocksRaycasts = show;
        }

        // ---- drawing ----

        private void OnGUI()
        {
            if (_player == null || !ReferenceEquals(_player, Player.m_localPlayer)) return;
            if (Event.current.type == EventType.Layout) return;
            bool repaint = Event.current.type == EventType.Repaint;
            if (repaint) UiBarVisible = ItemRowVisible = LineDrawn = EditRowDrawn = false;
            if (!FefHotbar.On || Hud.IsUserHidden() || FefHotbar.BuildingUiOpen(_player)) { if (repaint) BarRect = CardBarRect = default; return; }
            Layout(_player);
            CardBarRect = BarRect;
            Styles();
            if (InventoryGui.IsVisible())
            {
                DrawEditRow();
                return;
            }
            if (FefImgui.HudHidden) { BarRect = CardBarRect = default; return; }
            if (FefHotbar.ItemRowOn)
            {
                Inventory inv = _player.GetInventory();
                for (int i = 0; i < Items; i++) DrawItem(ItemRowRects[i], inv != null ? inv.GetItemAt(i, 0) : null, (i + 1).ToString());
                if (repaint) ItemRowVisible = true;
            }
            for (int j = 0; j < FefHotbar.SlotCount; j++) DrawAbility(j);
            if (repaint) UiBarVisible = true;
            string line = FifthEd.SlotSummary(_player, true);
            if (!string.IsNullOrEmpty(line))
            {
                Rect lr = new Rect(BarRect.x, BarRect.y - 20f, BarRect.width, 18f);
                GUI.Label(lr, line, s_cap);
                CardBarRect = Rect.MinMaxRect(BarRect.xMin, lr.yMin, BarRect.xMax, BarRect.yMax);
                if (repaint) LineDrawn = true;
            }
        }

        /// <summary>While the inventory is up: the ability row at the bottom, and the palette of what can go on it.</summary>
        private void DrawEditRow()
        {
            float s = AbilityRects[0].width, gap = Mathf.Round(s * 0.08f);
            float width = FefHotbar.SlotCount * s + (FefHotbar.SlotCount - 1) * gap;
            float x0 = Mathf.Round((Screen.width - width) / 2f), top = Screen.height - KeyHintLine - s - 4f;
            for (int j = 0; j < FefHotbar.SlotCount; j++)
            {
                AbilityRects[j] = new Rect(x0 + j * (s + gap), top, s, s);
                s_capRects[j] = new Rect(AbilityRects[j].x + 2f, AbilityRects[j].yMax - s * 0.3f, s - 4f, s * 0.28f);
            }
            BarRect = CardBarRect = new Rect(x0, top, width, s);
            string[] l = FefHotbar.Layout(_player);
            for (int j = 0; j < FefHotbar.SlotCount; j++)
            {
                DrawAbility(j);
                if (j == FefHotbar.CastSlot || Event.current.type != EventType.MouseDown || !AbilityRects[j].Contains(Event.current.mousePosition)) continue;
                string[] edit = (string[])l.Clone();
                // Right click clears the slot; a left click drops the carried action in.
                if (Event.current.button == 1) edit[j] = null;
                else if (s_carry != null) { for (int k = 1; k < edit.Length; k++) if (edit[k] == s_carry) edit[k] = null; edit[j] = s_carry; s_carry = null; }
                FefHotbar.Save(_player, edit);
                Event.current.Use();
            }
            if (Event.current.type == EventType.Repaint) EditRowDrawn = true;
            // The button beside the row opens the palette of everything that can go on it.
            if (GUI.Button(new Rect(x0 + width + gap, top + s * 0.25f, s * 0.5f, s * 0.5f), new GUIContent(s_palette ? "-" : "+"), GUI.skin.button)) s_palette = !s_palette;
            if (!s_palette && s_carry == null) return;
            List<FefHotbar.HotAction> avail = FefHotbar.Available(_player);
            float pw = Mathf.Min(Screen.width - 20f, 9f * (s + gap)), cell = Mathf.Round(s * 0.8f);
            int per = Mathf.Max(1, Mathf.FloorToInt(pw / (cell + gap)));
            float py = top - 8f - Mathf.Ceil(avail.Count / (float)per) * (cell + gap);
            for (int k = 0; k < avail.Count; k++)
            {
                Rect r = new Rect(x0 + (k % per) * (cell + gap), py + (k / per) * (cell + gap), cell, cell);
                FefValheimArt.DrawSlot(r, avail[k].Id == s_carry ? (Color?)FefValheimArt.Orange : null);
                Sprite icon = FairyEmbeddedIcons.GetSprite(avail[k].IconName);
                if (icon != null && icon.texture != null) GUI.DrawTexture(Inset(r), icon.texture);
                if (GUI.Button(r, new GUIContent("", avail[k].Name), GUIStyle.none)) s_carry = avail[k].Id;
            }
        }

        private void DrawAbility(int j)
        {
            Rect r = AbilityRects[j];
            FefValheimArt.DrawSlot(r);
            string id = j == FefHotbar.CastSlot ? null : FefHotbar.Layout(_player)[j];
            FairyAbility? sp = id != null ? FefHotbar.SpellOf(id) : null;
            if (j == FefHotbar.CastSlot)
            {
                FairyTraits tr = _player.GetComponent<FairyTraits>();
                sp = tr != null ? tr.SelectedSpellForHudCached : null;
            }
            string iconName = sp.HasValue ? FefSpellCard.Def(sp.Value)?.IconName
                : id != null ? FefHotbar.Available(_player).FirstOrDefault(a => a.Id == id)?.IconName : null;
            Sprite icon = iconName != null ? FairyEmbeddedIcons.GetSprite(iconName) : null;
            bool dim = false;
            string badge = sp.HasValue ? DebugSpellState(_player, sp.Value, out dim) : "";
            if (icon != null && icon.texture != null)
            {
                Color c0 = GUI.color;
                if (dim) GUI.color = new Color(1f, 1f, 1f, 0.4f);
                GUI.DrawTexture(Inset(r), icon.texture);
                GUI.color = c0;
            }
            GUI.Label(new Rect(r.x + 3f, r.y + 1f, r.width - 6f, r.height * 0.3f), FefHotbar.KeyLabel(j), s_key);
            if (!string.IsNullOrEmpty(badge)) GUI.Label(new Rect(r.x + 3f, r.y + 1f, r.width - 6f, r.height * 0.3f), badge, s_cap);
            if (s_caps[j] != null) GUI.Label(s_capRects[j], s_caps[j], s_cap);
            else if (s_names[j] != null) GUI.Label(r, new GUIContent("", s_names[j]), GUIStyle.none);
        }

        private static void DrawItem(Rect r, ItemDrop.ItemData it, string key)
        {
            FefValheimArt.DrawSlot(r);
            if (it != null)
            {
                Sprite icon = it.GetIcon();
                if (icon != null && icon.texture != null) GUI.DrawTexture(Inset(r), icon.texture);
                if (it.m_stack > 1) GUI.Label(new Rect(r.x, r.yMax - r.height * 0.32f, r.width - 4f, r.height * 0.3f), it.m_stack.ToString(), s_cap);
            }
            GUI.Label(new Rect(r.x + 3f, r.y + 1f, r.width - 6f, r.height * 0.3f), key, s_key);
        }

        static Rect Inset(Rect r) { float m = r.width * 0.12f; return new Rect(r.x + m, r.y + m, r.width - 2f * m, r.height - 2f * m); }

        static void Styles()
        {
            if (s_cap != null) return;
            s_cap = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontSize = 11, clipping = TextClipping.Clip };
            s_cap.normal.textColor = FefValheimArt.Beige;
            s_key = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, fontSize = 10 };
            s_key.normal.textColor = FefValheimArt.Dim;
        }
    }
}
