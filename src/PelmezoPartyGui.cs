/*
 * Draws the local player's party panel as a column of cards, one per party member, companion or
 * summon, on its own screen-space overlay canvas. It also moves the game's centre message out of
 * the panel's way. Update runs the periodic mirror, the far tick and the toggle hotkey. LateUpdate
 * decides whether the panel is wanted, refreshes the card list on a timer and calls Apply. Apply
 * trims the cards to fit, runs Layout only when a hashed layout key changes, then writes values
 * and portraits, touching each widget only when its content changed. Widgets are created on demand
 * and reused by index, so card i always uses _ui[i].
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    // The "Who's in my party?" card, built from the game's own UI system:
    // a canvas of rectangles and text boxes. One of these goes on the
    // local player. It reads PelmezoPartyWindow.Cards() four times a second.
    // Each frame only keeps the geometry. The layout is rebuilt only when
    // something that changes it changes.
    public class FefPartyGui : MonoBehaviour
    {
        /// <summary>
        /// The Player on the same GameObject. Every entry point returns early unless it is the
        /// local player.
        /// </summary>
        private Player _p;
        /// <summary>
        /// The reference is replaced by whatever Cards returns. Companion and summon cards are then
        /// appended to that same list, and FitCards may remove entries from its end.
        /// </summary>
        private List<FefPartyWindow.Card> _cards = new List<FefPartyWindow.Card>();   // this frame's list
        /// <summary>
        /// Grows to the largest card count seen and is never shrunk. Layout deactivates the entries
        /// beyond the current card count instead.
        /// </summary>
        private readonly List<CardUi> _ui = new List<CardUi>();
        /// <summary>
        /// Time.time at which Mirror may run again, half a second after the last run.
        /// </summary>
        private float _nextMirror;
        private float _nextRead;
        /// <summary>
        /// False after a hidden frame, so the first visible frame refreshes at once instead of
        /// waiting for _nextRead.
        /// </summary>
        private bool _wasShown;
        /// <summary>
        /// Set when LateUpdate catches an exception. It keeps the canvas hidden until the next
        /// refresh clears it and tries again.
        /// </summary>
        private bool _uiFailed;
        /// <summary>
        /// Starts at int.MinValue so the first Apply differs from it and runs Layout. EnsureUi
        /// resets it for the same reason when a canvas is built.
        /// </summary>
        private int _layoutKey = int.MinValue;

        // For the debug card.
        public static int LastCardCount;
        public static int OnGuiCalls;
        /// <summary>
        /// Counts widget creation, layouts and text rewrites, so a steady value means nothing is
        /// being rebuilt.
        /// </summary>
        public static int CardRebuilds;
        public static int Refreshes;
        // True only while the card is really drawn.
        public static bool UsingUgui;
        /// <summary>
        /// Shared by every instance, so exception warnings are logged at most once every 30
        /// seconds.
        /// </summary>
        private static float s_nextWarn;

        private static readonly Color HeaderColor = new Color(0.5f, 0.82f, 1f);
        private static readonly Color StableColor = new Color(1f, 0.85f, 0.4f);
        private static readonly Color HpColor = new Color32(140, 29, 23, 255);
        private static readonly Color StaColor = new Color32(185, 138, 44, 255);
        private static readonly Color NoStaColor = new Color32(74, 71, 66, 255);
        private static readonly Color EitrColor = new Color32(47, 90, 168, 255);
        private static readonly Color CondColor = new Color(1f, 0.6f, 0.45f);
        private static readonly Color BarBack = new Color(0.05f, 0.045f, 0.035f, 0.9f);
        private static readonly Color SummonColor = new Color(0.6f, 0.9f, 0.6f);
        private static readonly Color SummonHpColor = new Color32(61, 110, 44, 255);
        private static readonly Color BoardTint = new Color(0.78f, 0.74f, 0.7f, 0.96f);
        private static readonly Color BubbleColor = new Color(0.1f, 0.08f, 0.06f, 1f);
        private static readonly Color InitialColor = new Color(0.93f, 0.8f, 0.5f);
        private const float PadX = 7f;      // horizontal space inside the card border
        private const float PadY = 6f;      // vertical space inside the card border
        /// <summary>
        /// Summon cards use this smaller vertical padding, which keeps their rows short.
        /// </summary>
        private const float SummonPadY = 3f;
        private const float Gap = 4f;       // space between one card and the next
        /// <summary>
        /// One rect per shown card, in the pixel units Layout passes to Place, with y measured down
        /// from the top of the screen. Layout refills it.
        /// </summary>
        public static readonly List<Rect> LastCardPx = new List<Rect>();
        public static readonly List<Rect> LastBubblePx = new List<Rect>();   // the bubble the portrait sits in, y=0 at the top
        public static readonly List<string> LastBubble = new List<string>(); // "portrait"/"initial"/"" per shown row
        public static readonly List<string> LastKeys = new List<string>();   // the shown rows' keys
        public static readonly List<Texture> LastTex = new List<Texture>();  // the texture on screen per shown row
        private const float BubbleGap = 7f; // outer padding around the portrait disc
        private const float Margin = 10f;   // room between the card and the screen edge

        /// <summary>
        /// One cached string per initial character, so InitialOf does not allocate a new string on
        /// every refresh.
        /// </summary>
        private static readonly Dictionary<char, string> s_initials = new Dictionary<char, string>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by every GuiRect call.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// The canvas object, kept across scene loads and destroyed in OnDestroy.
        /// </summary>
        private GameObject _go;
        private Canvas _canvas;
        private RectTransform _root;
        private Image _bg;
        private Text _header;
        /// <summary>
        /// The untranslated header last written, so FefLoc.L only runs when the header changes.
        /// </summary>
        private string _headerText;
        private static Sprite s_white;
        private static Font s_font;
        private static Sprite s_shade;
        /// <summary>
        /// Space in unscaled units to keep clear below the vanilla hotbar when it sits near the top
        /// of the screen. It is 0 when no clearance is needed.
        /// </summary>
        private float _topClear;
        private bool _ribbonUp;
        /// <summary>
        /// How many cards FitCards dropped on the last refresh.
        /// </summary>
        public static int LastTrimmed;
        /// <summary>
        /// Pixel rect covering the header and every card, with y down from the top.
        /// KeepMessagesClear tests it against the centre message.
        /// </summary>
        public static Rect LastBlockPx;
        /// <summary>
        /// Cached vanilla hotbar. s_vBarLook throttles the search for it when it is missing.
        /// </summary>
        private static HotkeyBar s_vBar;
        private static float s_vBarLook;
        private RectTransform _msgRt;
        private RectTransform _msgIconRt;
        /// <summary>
        /// The message's anchored position before any shift, captured when its RectTransform is
        /// first seen and restored by RestoreMessages.
        /// </summary>
        private Vector2 _msgPos0;
        private Vector2 _msgIconPos0;
        private bool _msgMoved;
        /// <summary>
        /// Current downward shift of the message in screen pixels, or 0 when it is not moved.
        /// </summary>
        public static float MessageShiftPx;

        /// <summary>
        /// One card's widgets plus the last values written into them. Values and Layout compare
        /// against these values to skip unchanged writes.
        /// </summary>
        private class CardUi
        {
            public RectTransform Root;
            public Text Title;
            public Text Sub;
            public Text Cond;
            public Image HpBg;
            public Image HpFill;
            public Image StaBg;
            public Image StaFill;
            public Image EiBg;
            public Image EiFill;
            public string Name;
            public string LevelClass;
            public string Conds;
            public bool Self;
            public bool Insp;
            /// <summary>
            /// Stays false until Values has written the title once, which forces that first write.
            /// </summary>
            public bool Has;
            public bool Summon;
            public Image Panel;
            public Image Disc;
            public Image Ring;
            public RawImage Pic;
            public Text Initial;
            public Texture ShownTex;
            public string ShownInitial;
            public bool BubbleOn;
            /// <summary>
            /// These sentinels are values a real card never produces, so the first comparison after
            /// creation always triggers a write.
            /// </summary>
            public int Downed = int.MinValue;
            public int Ac = int.MinValue;
            public int Dist = int.MinValue;
            public int Exh = int.MinValue;
            public int SubFlags = -1;
            /// <summary>
            /// Fill clamps fractions to 0 through 1, so -2 never matches and the first Fill always
            /// sets fillAmount.
            /// </summary>
            public float Hp = -2f;
            public float Sta = -2f;
            public float Ei = -2f;
            /// <summary>
            /// -1 forces the fill colour to be set. Values resets HpCol to -1 whenever the title
            /// changes.
            /// </summary>
            public int HpCol = -1;
            public int StaCol = -1;
        }

        private void Awake()
        {
            _p = GetComponent<Player>();
        }

        private void Update()
        {
            // Only the local player's copy runs. Other players' components stay idle.
            if (_p == null || _p != Player.m_localPlayer) return;
            if (Time.time >= _nextMirror)
            {
                _nextMirror = Time.time + 0.5f;
                // Errors are swallowed so a failing mirror cannot stop the rest of this update.
                try { FefPartyWindow.Mirror(_p); } catch { }
            }
            try { FefPartyFar.Tick(_p); } catch { }
            // A missing config entry gives KeyCode.None, which disables the hotkey.
            KeyCode key = FefPartyWindow.ToggleKey != null ? FefPartyWindow.ToggleKey.Value.MainKey : KeyCode.None;
            if (key != KeyCode.None && FefKeys.Down(key))
            {
                // Shift plus the key opens the settings instead. The return keeps the panel toggle
                // from firing as well.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    FefPartyWindowSettings.Toggle();
                    return;
                }
                FefPartyWindow.Toggle();
            }
        }

        /// <summary>
        /// Returns false when the panel is disabled, the hud is hidden or missing, a menu is open,
        /// or inventory, map or ribbon is open while HideInInventory is set.
        /// </summary>
        private bool Wanted()
        {
            if (_p == null || _p != Player.m_localPlayer || FefPartyWindow.Enabled == null || !FefPartyWindow.Enabled.Value) return false;
            if (FefPartyWindow.HideInInventory != null && FefPartyWindow.HideInInventory.Value)
            {
                if (InventoryGui.IsVisible() || Minimap.IsOpen()) return false;
            }
            if (Hud.instance == null || Hud.IsUserHidden() || Hud.instance.m_rootObject == null || !Hud.instance.m_rootObject.activeInHierarchy) return false;
            // A hud root moved more than one unit from its local origin is treated as hidden, so
            // the panel hides with it.
            if (Hud.instance.m_rootObject.transform.localPosition.sqrMagnitude > 1f) return false;
            if (Menu.IsVisible()) return false;
            if (FefPartyWindow.HideInInventory != null && FefPartyWindow.HideInInventory.Value && FefRibbon.Visible) return false;
            return true;
        }

        private void LateUpdate()
        {
            // Runs in LateUpdate so layout reads the positions of other hud elements after their
            // own updates.
            if (_p == null || _p != Player.m_localPlayer) return;
            bool wanted = false;
            // An exception inside Wanted counts as not wanted, so the panel hides.
            try { wanted = Wanted(); } catch { }
            if (!wanted)
            {
                Hide();
                // Clearing this makes the next visible frame refresh immediately.
                _wasShown = false;
                return;
            }
            try
            {
                // Refreshes on the first visible frame, then every 0.25 seconds of game time.
                if (!_wasShown || Time.time >= _nextRead)
                {
                    _nextRead = Time.time + 0.25f;
                    // A null result keeps the previous list. An exception empties it, which hides
                    // the panel below.
                    try { _cards = FefPartyWindow.Cards(_p) ?? _cards; } catch { _cards.Clear(); }
                    try { FefPartyWindow.AddCompanionCards(_p, _cards); } catch { }
                    try { FefPartyWindow.AddSummonCards(_p, _cards); } catch { }
                    Refreshes++;
                    // Each refresh retries after an earlier failure.
                    _uiFailed = false;
                    Apply();
                }
                _wasShown = true;
                // Shown only with at least one card and no failure on this refresh.
                bool show = _cards.Count > 0 && !_uiFailed;
                // Writes enabled only when it changes, avoiding canvas churn every frame.
                if (_canvas != null && _canvas.enabled != show) _canvas.enabled = show;
                LastCardCount = show ? _cards.Count : 0;
                UsingUgui = show && _canvas != null;
            }
            catch (Exception ex)
            {
                // Unscaled time, so the rate limit still advances while the game is paused.
                if (Time.unscaledTime > s_nextWarn)
                {
                    s_nextWarn = Time.unscaledTime + 30f;
                    Jotunn.Logger.LogWarning("Party window UI: " + ex);
                }
                _uiFailed = true;
                Hide();
            }
        }

        /// <summary>
        /// Also puts the centre message back, since the panel no longer covers anything.
        /// </summary>
        private void Hide()
        {
            if (_canvas != null && _canvas.enabled) _canvas.enabled = false;
            LastCardCount = 0;
            UsingUgui = false;
            RestoreMessages();
        }

        private void OnDestroy()
        {
            RestoreMessages();
            if (_go != null) Destroy(_go);
            // Clears the shared statics and portraits only if this was the local player or no
            // local player remains, so a remote player's component being destroyed leaves them
            // alone.
            if (_p != null && (_p == Player.m_localPlayer || Player.m_localPlayer == null))
            {
                UsingUgui = false;
                LastCardCount = 0;
                try { FefPartyPortraits.Clear(); } catch { }
            }
        }

        /// <summary>
        /// Full card height including padding and the gap below it, times s. Example at s=1: name,
        /// sub line, health and stamina give content 18+15+10+8=51 and a bubble of 51, so
        /// (51+12+4)=67. A summon gives max(24,26)+6+4=36.
        /// </summary>
        public static float CardHeight(FefPartyWindow.Card c, float s)
        {
            float content = ContentHeight(c);
            float pad = c.Summon ? SummonPadY : PadY;
            return (Mathf.Max(content, Bubble(c)) + 2f * pad + Gap) * s;
        }

        /// <summary>
        /// True only when card i has a widget set whose stamina bar Layout switched on. It looks up
        /// the local player's component, so it returns false when there is none.
        /// </summary>
        public static bool CardHasStaminaBar(int i)
        {
            FefPartyGui gui = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<FefPartyGui>() : null;
            return gui != null && i >= 0 && i < gui._ui.Count && gui._ui[i].StaBg != null && gui._ui[i].StaBg.gameObject.activeSelf;
        }

        /// <summary>
        /// A missing config entry counts as portraits on.
        /// </summary>
        private static bool PortraitsOn => FefPartyWindow.Portraits == null || FefPartyWindow.Portraits.Value;

        /// <summary>
        /// Height of the text and bars in unscaled units. Each step equals the amount Layout
        /// advances ty for the same element, so the content fits the card.
        /// </summary>
        private static float ContentHeight(FefPartyWindow.Card c)
        {
            if (c.Summon) return 24f;
            float h = 18f;
            if (FefPartyWindow.ShowLevelClass || FefPartyWindow.ShowArmorClass || FefPartyWindow.ShowDistance) h += 15f;
            if (FefPartyWindow.ShowHealth) h += 10f;
            if (FefPartyWindow.ShowStamina && !c.NoStamina) h += 8f;
            if (FefPartyWindow.ShowEitr && c.EitrMax > 0f) h += 8f;
            if (CondsShown(c)) h += 15f;
            return h;
        }

        /// <summary>
        /// The portrait disc's diameter. For normal cards it follows the content height but stays
        /// between 38 and 52, so a name-only card (18) still gets 38.
        /// </summary>
        private static float Bubble(FefPartyWindow.Card c)
        {
            if (!PortraitsOn) return 0f;
            return c.Summon ? 26f : Mathf.Clamp(ContentHeight(c), 38f, 52f);
        }

        /// <summary>
        /// 276 units with the portrait column and 228 without, times s.
        /// </summary>
        public static float CardWidth(float s) => (PortraitsOn ? 276f : 228f) * s;

        /// <summary>
        /// Builds a 1x16 greyscale gradient once and caches it. It runs from 0.67 at the bottom row
        /// to 1 at the top, and bilinear filtering smooths it along the bar's height.
        /// </summary>
        private static Sprite Shade()
        {
            if (s_shade == null)
            {
                Texture2D tex = new Texture2D(1, 16) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                for (int y = 0; y < 16; y++)
                {
                    float v = Mathf.Lerp(0.67f, 1f, y / 15f);
                    // Row 14 is forced to 1 by the Min below.
                    if (y == 14) v = 1.18f;
                    v = Mathf.Min(1f, v);
                    tex.SetPixel(0, y, new Color(v, v, v, 1f));
                }
                tex.Apply();
                s_shade = Sprite.Create(tex, new Rect(0f, 0f, 1f, 16f), new Vector2(0.5f, 0.5f), 100f);
            }
            return s_shade;
        }

        /// <summary>
        /// A 4x4 white sprite made once. The Image colour tints it into backdrops and bar backs.
        /// </summary>
        private static Sprite White()
        {
            if (s_white == null)
            {
                Texture2D tex = new Texture2D(4, 4) { wrapMode = TextureWrapMode.Clamp };
                Color[] px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = Color.white;
                tex.SetPixels(px);
                tex.Apply();
                s_white = Sprite.Create(tex, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            }
            return s_white;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, so x and y are pixels right and down from
        /// that corner. Negative sizes are clamped to zero.
        /// </summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        /// <summary>
        /// The new GameObject already has a RectTransform, so GetComponent returns it instead of
        /// adding a second one.
        /// </summary>
        private static T Make<T>(string name, Transform parent) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            T comp = go.GetComponent<T>();
            if ((object)comp == null) comp = go.AddComponent<T>();
            Graphic g = comp as Graphic;
            // Graphics ignore raycasts, so the panel never takes clicks from the game.
            if ((object)g != null) g.raycastTarget = false;
            return comp;
        }

        /// <summary>
        /// Text never wraps or clips by its rect. The card's RectMask2D does the clipping.
        /// </summary>
        private static Text MakeText(string name, Transform parent, bool bold)
        {
            Text t = Make<Text>(name, parent);
            t.font = FefLoc.Font(s_font);
            t.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            t.alignment = TextAnchor.UpperLeft;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.supportRichText = false;
            // Layout later fetches this Shadow with GetComponent to scale its offset, so each text
            // gets exactly one.
            Shadow sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0f, 0f, 0f, 0.85f);
            sh.effectDistance = new Vector2(2f, -2f);
            return t;
        }

        /// <summary>
        /// Background and fill are siblings, not parent and child. Bar places the fill one unit
        /// inside the background so the background shows as a border.
        /// </summary>
        private static Image MakeBar(string name, Transform parent, out Image fill)
        {
            Image bg = Make<Image>(name, parent);
            bg.sprite = White();
            bg.color = BarBack;
            fill = Make<Image>(name + "Fill", parent);
            fill.sprite = Shade();
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            fill.fillOrigin = 0;
            fill.fillAmount = 0f;
            return bg;
        }

        /// <summary>
        /// Builds the canvas, backdrop and header once. Later calls return at the first check.
        /// </summary>
        private void EnsureUi()
        {
            if (_go != null) return;
            if (s_font == null)
                s_font = FifthEdHud.ValheimFont() ?? Jotunn.Managers.GUIManager.Instance?.AveriaSerifBold;
            _go = new GameObject("PELMEZO_PartyWindowUI", typeof(RectTransform));
            // Survives scene loads. OnDestroy removes it explicitly.
            DontDestroyOnLoad(_go);
            _canvas = _go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Starts disabled. LateUpdate enables it only once there are cards to show.
            _canvas.sortingOrder = 1;
            _canvas.enabled = false;
            _root = _go.transform as RectTransform;
            _bg = Make<Image>("Backdrop", _root);
            _bg.sprite = White();
            _bg.color = new Color(0f, 0f, 0f, 0.35f);
            _header = MakeText("Header", _root, true);
            _header.color = HeaderColor;
            _layoutKey = int.MinValue;
        }

        /// <summary>
        /// Creates widget sets up to index i, then returns _ui[i]. Creation order is draw order:
        /// board, disc, portrait, initial, ring, then texts and bars, so the ring draws over the
        /// portrait's edge.
        /// </summary>
        private CardUi UiFor(int i)
        {
            while (_ui.Count <= i)
            {
                CardUi u = new CardUi();
                u.Root = Make<RectTransform>("Card" + (_ui.Count + 1), _root);
                // Clips everything in the card to the card's rect.
                u.Root.gameObject.AddComponent<RectMask2D>();
                u.Panel = Make<Image>("Board", u.Root);
                u.Panel.sprite = FefBoardArt.Sprite ?? White();
                // Without board art the white sprite is used, drawn simple with a dark tint. With
                // board art it is nine-sliced.
                bool plain = u.Panel.sprite == White();
                u.Panel.type = plain ? Image.Type.Simple : Image.Type.Sliced;
                u.Panel.color = plain ? new Color(0.17f, 0.12f, 0.08f, 0.92f) : BoardTint;
                u.Disc = Make<Image>("Bubble", u.Root);
                u.Disc.sprite = FefPartyPortraits.Disc();
                u.Disc.color = BubbleColor;
                u.Pic = Make<RawImage>("Portrait", u.Root);
                u.Pic.enabled = false;
                u.Initial = MakeText("Initial", u.Root, true);
                u.Initial.alignment = TextAnchor.MiddleCenter;
                u.Initial.color = InitialColor;
                u.Ring = Make<Image>("Rim", u.Root);
                u.Ring.sprite = FefPartyPortraits.Ring();
                u.Title = MakeText("Name", u.Root, true);
                u.Sub = MakeText("LevelClass", u.Root, false);
                u.Sub.color = FefImgui.Dim;
                u.HpBg = MakeBar("Health", u.Root, out u.HpFill);
                u.StaBg = MakeBar("Stamina", u.Root, out u.StaFill);
                u.EiBg = MakeBar("Eitr", u.Root, out u.EiFill);
                u.EiFill.color = EitrColor;
                u.Cond = MakeText("Conditions", u.Root, false);
                u.Cond.color = CondColor;
                _ui.Add(u);
                CardRebuilds++;
            }
            return _ui[i];
        }

        /// <summary>
        /// Touches the GameObject only when the state differs.
        /// </summary>
        private static void SetActive(Component c, bool on)
        {
            if (c.gameObject.activeSelf != on) c.gameObject.SetActive(on);
        }

        /// <summary>
        /// Exhaustion above zero shows the line even with no condition text.
        /// </summary>
        private static bool CondsShown(FefPartyWindow.Card c) =>
            FefPartyWindow.ShowConditions && (!string.IsNullOrEmpty(c.Conds) || c.Exh > 0);

        /// <summary>
        /// Hashes every input that changes geometry: screen size, scales to thousandths, position,
        /// show flags, card count and the per-card bits that alter height. Health, names and other
        /// values are left out, so their changes never trigger Layout.
        /// </summary>
        private int LayoutKey(float k, float s)
        {
            int key = 17;
            key = key * 31 + Screen.width;
            key = key * 31 + Screen.height;
            key = key * 31 + Mathf.RoundToInt(k * 1000f);
            key = key * 31 + Mathf.RoundToInt(s * 1000f);
            key = key * 31 + (FefPartyWindow.Position != null && FefPartyWindow.Position.Value != null ? FefPartyWindow.Position.Value.GetHashCode() : 0);
            int flags = (FefPartyWindow.ShowHealth ? 1 : 0) | (FefPartyWindow.ShowStamina ? 2 : 0) | (FefPartyWindow.ShowEitr ? 4 : 0)
                | (FefPartyWindow.ShowLevelClass ? 8 : 0) | (FefPartyWindow.ShowArmorClass ? 16 : 0)
                | (FefPartyWindow.ShowConditions ? 32 : 0) | (FefPartyWindow.ShowDistance ? 64 : 0);
            key = key * 31 + flags;
            key = key * 31 + _cards.Count;
            foreach (FefPartyWindow.Card c in _cards)
            {
                key = key * 31 + ((FefPartyWindow.ShowEitr && c.EitrMax > 0f ? 1 : 0) | (CondsShown(c) ? 2 : 0)
                    | (c.Summon ? 4 : 0) | (c.NoStamina ? 8 : 0));
            }
            return key;
        }

        /// <summary>
        /// Order matters here. FitCards must trim before LayoutKey counts cards. Layout must set
        /// widget activity before Values reads activeSelf and BubbleOn before Portraits reads it,
        /// and must fill LastBlockPx before KeepMessagesClear uses it.
        /// </summary>
        private void Apply()
        {
            // An empty list hides the canvas and restores the message without building any UI.
            if (_cards.Count == 0)
            {
                if (_canvas != null && _canvas.enabled) _canvas.enabled = false;
                RestoreMessages();
                return;
            }
            EnsureUi();
            float k = FefImgui.Scale;
            float s = FefPartyWindow.Scale != null ? FefPartyWindow.Scale.Value : 1f;
            _topClear = 0f;
            try
            {
                float barBottom = VanillaBarBottomPx();
                // Converts the bar's bottom from pixels to unscaled units and adds 6. Example: 90
                // px at k=1.5 gives 60+6=66.
                if (barBottom > 0f) _topClear = barBottom / Mathf.Max(0.01f, k) + 6f;
            }
            catch { }
            _ribbonUp = false;
            try { _ribbonUp = FefRibbon.Visible; } catch { }
            // A failure while trimming leaves the list untrimmed and still lays it out.
            try { FitCards(k, s); } catch { }
            // Adds the hotbar clearance, ribbon and portrait state to the key, since these also
            // move or resize cards.
            int key = LayoutKey(k, s) * 31 + Mathf.RoundToInt(_topClear) * 7 + (_ribbonUp ? 1 : 0) + (PortraitsOn ? 2 : 0);
            if (key != _layoutKey)
            {
                _layoutKey = key;
                Layout(k, s);
            }
            // The header is chosen before translation and compared in that form.
            string header = FefPartyWindow.Show != null && FefPartyWindow.Show.Value == "Party" ? "Party" : "Players nearby";
            // A summon as the first card switches the header to summons.
            if (_cards[0].Summon) header = "Your summons";
            if (header != _headerText)
            {
                _headerText = header;
                _header.text = FefLoc.L(header);
            }
            bool showInsp = FefPartyWindow.ShowInspiration;
            bool showLc = FefPartyWindow.ShowLevelClass;
            bool showAc = FefPartyWindow.ShowArmorClass;
            bool showDist = FefPartyWindow.ShowDistance;
            for (int i = 0; i < _cards.Count; i++)
                Values(UiFor(i), _cards[i], showInsp, showLc, showAc, showDist);
            // Portraits runs every refresh, so a portrait that arrives later appears on the next
            // refresh without a layout.
            Portraits();
            KeepMessagesClear();
        }

        /// <summary>
        /// A missing config entry or a null value means the top-left position.
        /// </summary>
        private static string Pos
        {
            get
            {
                if (FefPartyWindow.Position == null) return "Top left";
                return FefPartyWindow.Position.Value ?? "Top left";
            }
        }

        /// <summary>
        /// Matches any position ending in Right, ignoring case. TopLeft needs a case-sensitive Top
        /// prefix and no Right ending.
        /// </summary>
        private static bool Right() => Pos.EndsWith("Right", StringComparison.OrdinalIgnoreCase);

        private static bool TopLeft() => Pos.StartsWith("Top", StringComparison.Ordinal) && !Right();

        /// <summary>
        /// The top of the block in unscaled units. Top left sits below the margin or hotbar
        /// clearance, other top positions at 120, and the rest at 32% of height but never above 60.
        /// An open ribbon pushes it to at least 44.
        /// </summary>
        private float TopY()
        {
            float y;
            if (TopLeft()) y = Mathf.Max(Margin, _topClear);
            else if (Pos.StartsWith("Top", StringComparison.Ordinal)) y = 120f;
            else y = Mathf.Max(60f, FefImgui.H * 0.32f);
            if (_ribbonUp) y = Mathf.Max(y, 44f);
            return y;
        }

        // Top left only: drop the cards that would run into the compact hud
        // or the hotbar below the block.
        private void FitCards(float k, float s)
        {
            // Only top left is trimmed, and a single card is never dropped.
            LastTrimmed = 0;
            if (!TopLeft() || _cards.Count <= 1) return;
            float top = TopY();
            // limit is in unscaled units. Pixel rects are divided by k before comparing, and 8
            // units of space are kept.
            float limit = FefImgui.H - 20f;
            float right = (Margin + CardWidth(s)) * k;
            Rect compact = FefCompactHud.LastRect;
            // The compact hud counts only if drawn within the last 10 frames, starting left of the
            // block's right edge and below its top.
            if (Time.frameCount - FefCompactHud.LastFrame < 10 && compact.height > 4f && compact.xMin < right && compact.yMin > top * k)
                limit = Mathf.Min(limit, compact.yMin / k - 8f);
            Rect bar = FefHotbarHud.BarRect;
            if (bar.height > 4f && bar.xMin < right && bar.yMin > top * k && bar.yMin < Screen.height)
                limit = Mathf.Min(limit, bar.yMin / k - 8f);
            // Starts below the 22-unit header.
            float y = top + 22f * s;
            int n = 0;
            for (; n < _cards.Count; n++)
            {
                float h = CardHeight(_cards[n], s);
                // The first card is always kept. The last card's gap is ignored. Example at s=1:
                // top 10, limit 300, cards of 67. The ends reach 95, 162, 229 and 296, all kept;
                // the fifth would reach 363, so one card is trimmed.
                if (n > 0 && y + h - Gap * s > limit) break;
                y += h;
            }
            if (n < _cards.Count)
            {
                LastTrimmed = _cards.Count - n;
                _cards.RemoveRange(n, _cards.Count - n);
            }
        }

        /// <summary>
        /// Positions are in unscaled units throughout and multiplied by k when placed, so k only
        /// scales pixels.
        /// </summary>
        private void Layout(float k, float s)
        {
            CardRebuilds++;
            float width = CardWidth(s);
            float total = 22f * s;
            foreach (FefPartyWindow.Card c in _cards) total += CardHeight(c, s);
            float x = Right() ? FefImgui.W - width - Margin : Margin;
            float y = TopY();
            // A block that would run past H-20 is moved up, but its top stays at least 20.
            if (y + total > FefImgui.H - 20f) y = Mathf.Max(20f, FefImgui.H - 20f - total);
            float top = y;
            // The backdrop is always hidden here; only the cards' boards show.
            SetActive(_bg, false);
            // Font sizes follow both scales, with a minimum of 6.
            int titleSize = Mathf.Max(6, Mathf.RoundToInt(15f * s * k));
            int smallSize = Mathf.Max(6, Mathf.RoundToInt(12f * s * k));
            Vector2 shadow = new Vector2(2f * k, -2f * k);
            _header.fontSize = titleSize;
            _header.GetComponent<Shadow>().effectDistance = shadow;
            Place(_header.rectTransform, (x + 2f) * k, y * k, width * k, 20f * s * k);
            y += 22f * s;
            // The sliced board's border is thinned as text grows. At s*k=1 the multiplier is
            // 60/12=5, at 2 it is 2.5, and never below 0.5.
            float ppu = Mathf.Max(0.5f, 60f / Mathf.Max(1f, 12f * s * k));
            bool showHp = FefPartyWindow.ShowHealth;
            bool showSta = FefPartyWindow.ShowStamina;
            bool showEitr = FefPartyWindow.ShowEitr;
            bool showSub = FefPartyWindow.ShowLevelClass || FefPartyWindow.ShowArmorClass || FefPartyWindow.ShowDistance;
            LastCardPx.Clear();
            LastBubblePx.Clear();
            for (int i = 0; i < _cards.Count; i++)
            {
                FefPartyWindow.Card card = _cards[i];
                CardUi u = UiFor(i);
                // The card's own height, without the gap under it.
                float h = CardHeight(card, s) - Gap * s;
                SetActive(u.Root, true);
                Place(u.Root, x * k, y * k, width * k, h * k);
                LastCardPx.Add(new Rect(x * k, y * k, width * k, h * k));
                Place(u.Panel.rectTransform, 0f, 0f, width * k, h * k);
                if (u.Panel.type == Image.Type.Sliced) u.Panel.pixelsPerUnitMultiplier = ppu;
                float pad = (card.Summon ? SummonPadY : PadY) * s;
                float inner = h - 2f * pad;
                float bubble = Bubble(card) * s;
                float content = ContentHeight(card) * s;
                bool bubbleOn = bubble > 0f;
                u.BubbleOn = bubbleOn;
                SetActive(u.Disc, bubbleOn);
                SetActive(u.Ring, bubbleOn);
                SetActive(u.Pic, bubbleOn);
                SetActive(u.Initial, bubbleOn);
                float bx = BubbleGap * s;
                // Centres the bubble in the padded area. Example: h=63, pad 6 gives inner 51, and
                // a 51 bubble sits at by=6.
                float by = pad + (inner - bubble) * 0.5f;
                if (bubbleOn)
                {
                    Place(u.Disc.rectTransform, bx * k, by * k, bubble * k, bubble * k);
                    Place(u.Ring.rectTransform, bx * k, by * k, bubble * k, bubble * k);
                    // A 6% inset keeps the portrait inside the ring. A 50 bubble gives an inset of
                    // 3 and a 44 portrait.
                    float inset = bubble * 0.06f;
                    Place(u.Pic.rectTransform, (bx + inset) * k, (by + inset) * k, (bubble - 2f * inset) * k, (bubble - 2f * inset) * k);
                    Place(u.Initial.rectTransform, bx * k, by * k, bubble * k, bubble * k);
                    u.Initial.fontSize = Mathf.Max(6, Mathf.RoundToInt(bubble * 0.5f * k));
                    u.Initial.GetComponent<Shadow>().effectDistance = shadow;
                    LastBubblePx.Add(new Rect((x + bx) * k, (y + by) * k, bubble * k, bubble * k));
                }
                else
                {
                    // An empty rect keeps LastBubblePx aligned index for index with the cards.
                    LastBubblePx.Add(default(Rect));
                }
                // Text starts right of the bubble. At s=1 with a 51 bubble, tx=7+51+7=65 and
                // barW=276-65-7=204.
                float tx = PadX * s + (bubbleOn ? bubble + BubbleGap * s : 0f);
                float barW = width - tx - PadX * s;
                // Centres the content vertically. The Max keeps it from rising above the padding
                // when content is taller than inner.
                float ty = pad + Mathf.Max(0f, (inner - content) * 0.5f);
                u.Title.fontSize = titleSize;
                u.Sub.fontSize = smallSize;
                u.Cond.fontSize = smallSize;
                u.Title.GetComponent<Shadow>().effectDistance = shadow;
                u.Sub.GetComponent<Shadow>().effectDistance = shadow;
                u.Cond.GetComponent<Shadow>().effectDistance = shadow;
                // Summons get only a small title and a health bar 16 units below it.
                if (card.Summon)
                {
                    u.Title.fontSize = smallSize;
                    Place(u.Title.rectTransform, tx * k, ty * k, (width - tx) * k, 16f * s * k);
                    SetActive(u.Sub, false);
                    SetActive(u.Cond, false);
                    SetActive(u.StaBg, false);
                    SetActive(u.StaFill, false);
                    SetActive(u.EiBg, false);
                    SetActive(u.EiFill, false);
                    SetActive(u.HpBg, true);
                    SetActive(u.HpFill, true);
                    Bar(u.HpBg, u.HpFill, tx, ty + 16f * s, barW, 6f * s, k);
                }
                else
                {
                    Place(u.Title.rectTransform, tx * k, ty * k, (width - tx) * k, 20f * s * k);
                    // Every ty step below matches ContentHeight, so the bars and lines fill
                    // exactly the content height.
                    ty += 18f * s;
                    SetActive(u.Sub, showSub);
                    if (showSub)
                    {
                        Place(u.Sub.rectTransform, tx * k, ty * k, (width - tx) * k, 16f * s * k);
                        ty += 15f * s;
                    }
                    SetActive(u.HpBg, showHp);
                    SetActive(u.HpFill, showHp);
                    if (showHp)
                    {
                        Bar(u.HpBg, u.HpFill, tx, ty, barW, 8f * s, k);
                        ty += 10f * s;
                    }
                    bool sta = showSta && !card.NoStamina;
                    SetActive(u.StaBg, sta);
                    SetActive(u.StaFill, sta);
                    if (sta)
                    {
                        Bar(u.StaBg, u.StaFill, tx, ty, barW, 6f * s, k);
                        ty += 8f * s;
                    }
                    bool eitr = showEitr && card.EitrMax > 0f;
                    SetActive(u.EiBg, eitr);
                    SetActive(u.EiFill, eitr);
                    if (eitr)
                    {
                        Bar(u.EiBg, u.EiFill, tx, ty, barW, 6f * s, k);
                        ty += 8f * s;
                    }
                    bool conds = CondsShown(card);
                    SetActive(u.Cond, conds);
                    if (conds)
                        Place(u.Cond.rectTransform, tx * k, ty * k, (width - tx) * k, 16f * s * k);
                }
                y += h + Gap * s;
            }
            // Hides widget sets left over from a longer earlier list.
            for (int i = _cards.Count; i < _ui.Count; i++) SetActive(_ui[i].Root, false);
            // Spans the header's top to the last card's bottom, excluding the final gap.
            LastBlockPx = new Rect(x * k, top * k, width * k, (y - Gap * s - top) * k);
        }

        /// <summary>
        /// The fill sits one unit inside the background on every side.
        /// </summary>
        private static void Bar(Image bg, Image fill, float x, float y, float w, float h, float k)
        {
            Place(bg.rectTransform, x * k, y * k, w * k, h * k);
            Place(fill.rectTransform, (x + 1f) * k, (y + 1f) * k, (w - 2f) * k, (h - 2f) * k);
        }

        /// <summary>
        /// Refills three lists aligned by shown row: key, bubble kind and texture. Rows without a
        /// bubble get empty entries.
        /// </summary>
        private void Portraits()
        {
            LastBubble.Clear();
            LastKeys.Clear();
            LastTex.Clear();
            for (int i = 0; i < _cards.Count && i < _ui.Count; i++)
            {
                FefPartyWindow.Card card = _cards[i];
                CardUi u = _ui[i];
                LastKeys.Add(card.Key ?? "");
                if (!u.BubbleOn)
                {
                    LastBubble.Add("");
                    LastTex.Add(null);
                    continue;
                }
                Texture tex = null;
                try { tex = FefPartyPortraits.Get(card.Key, card.Who); } catch { }
                // Updates the RawImage when the texture changes or when its enabled state no
                // longer matches whether a texture exists.
                if ((object)tex != u.ShownTex || (tex == null) == u.Pic.enabled)
                {
                    u.ShownTex = tex;
                    u.Pic.texture = tex;
                    u.Pic.enabled = tex != null;
                    CardRebuilds++;
                }
                // An empty initial clears the letter while a portrait is shown.
                string initial = tex != null ? "" : InitialOf(card.Name);
                if (!string.Equals(initial, u.ShownInitial, StringComparison.Ordinal))
                {
                    u.ShownInitial = initial;
                    u.Initial.text = initial;
                }
                LastBubble.Add(tex != null ? "portrait" : "initial");
                LastTex.Add(tex);
            }
        }

        /// <summary>
        /// Returns the first letter or digit, upper-cased, or "?" when there is none. Example:
        /// "_bob" gives "B".
        /// </summary>
        private static string InitialOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return "?";
            char first = '?';
            foreach (char ch in name)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    first = char.ToUpperInvariant(ch);
                    break;
                }
            }
            string text;
            if (!s_initials.TryGetValue(first, out text)) s_initials[first] = text = first.ToString();
            return text;
        }

        // Screen rect of a RectTransform, y=0 at the top.
        private static Rect GuiRect(RectTransform rt)
        {
            // Corner 0 is bottom-left, 1 top-left and 2 top-right. Subtracting from Screen.height
            // flips Unity's upward y into a downward one.
            rt.GetWorldCorners(s_corners);
            return Rect.MinMaxRect(s_corners[0].x, Screen.height - s_corners[1].y, s_corners[2].x, Screen.height - s_corners[0].y);
        }

        // The bottom edge of the vanilla hotbar in screen pixels, 0 when it is
        // hidden or not in the top part of the screen.
        public static float VanillaBarBottomPx()
        {
            // Takes the bar from FefHotbarHud, otherwise searches the hud at most once every 5
            // seconds.
            if (s_vBar == null)
            {
                s_vBar = FefHotbarHud.VanillaBar;
                if (s_vBar == null && Hud.instance != null && Time.unscaledTime >= s_vBarLook)
                {
                    s_vBarLook = Time.unscaledTime + 5f;
                    s_vBar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
                }
                if (s_vBar == null) return 0f;
            }
            if (!s_vBar.gameObject.activeInHierarchy) return 0f;
            CanvasGroup group = s_vBar.GetComponent<CanvasGroup>();
            // A nearly transparent bar counts as hidden.
            if (group != null && group.alpha < 0.05f) return 0f;
            RectTransform rt = s_vBar.transform as RectTransform;
            if (rt == null) return 0f;
            Rect r = GuiRect(rt);
            float bottom = r.height > 1f ? r.yMax : 0f;
            // Active children larger than one pixel can extend the bottom past the bar's own rect.
            for (int i = 0; i < rt.childCount; i++)
            {
                RectTransform child = rt.GetChild(i) as RectTransform;
                if (child == null || !child.gameObject.activeSelf) continue;
                Rect cr = GuiRect(child);
                if (cr.width > 1f && cr.height > 1f) bottom = Mathf.Max(bottom, cr.yMax);
            }
            // Only a bar whose bottom lies within the top 40% of the screen counts. On a 1080
            // screen that is above 432. The negated tests also reject NaN.
            if (!(bottom > 0f) || !(bottom < Screen.height * 0.4f)) return 0f;
            return bottom;
        }

        // Pushes the centre message (and its icon) down below the card block
        // while they would overlap.
        private void KeepMessagesClear()
        {
            MessageHud hud = MessageHud.instance;
            if (hud == null || hud.m_messageText == null)
            {
                _msgRt = null;
                _msgMoved = false;
                MessageShiftPx = 0f;
                return;
            }
            RectTransform rt = hud.m_messageText.rectTransform;
            // A new message RectTransform gets its original positions recorded before any shift is
            // applied to it.
            if (rt != _msgRt)
            {
                _msgRt = rt;
                _msgPos0 = rt.anchoredPosition;
                _msgMoved = false;
                _msgIconRt = hud.m_messageIcon != null ? hud.m_messageIcon.rectTransform : null;
                if (_msgIconRt != null) _msgIconPos0 = _msgIconRt.anchoredPosition;
            }
            float current = _msgMoved ? MessageShiftPx : 0f;
            Rect msg = GuiRect(rt);
            // Removes the shift already applied, so the overlap test uses the message's unshifted
            // position.
            msg.y -= current;
            Rect block = LastBlockPx;
            float shift = 0f;
            // Overlapping horizontally and reaching within 6 px of the block's bottom moves the
            // message to 6 px below the block. Example: block bottom 400, message top 380 gives a
            // shift of 26.
            if (block.width > 1f && msg.xMin < block.xMax && msg.xMax > block.xMin && msg.yMin < block.yMax + 6f && msg.yMax > block.yMin)
                shift = block.yMax + 6f - msg.yMin;
            // Changes under one pixel are skipped, so the message does not jitter.
            if (Mathf.Abs(shift - current) < 1f) return;
            // Converts screen pixels to the parent's local units. A parent scale of 2 turns a 26
            // px shift into 13.
            float scale = rt.parent != null ? Mathf.Max(0.0001f, rt.parent.lossyScale.y) : 1f;
            rt.anchoredPosition = _msgPos0 - new Vector2(0f, shift / scale);
            if (_msgIconRt != null)
            {
                float iconScale = _msgIconRt.parent != null ? Mathf.Max(0.0001f, _msgIconRt.parent.lossyScale.y) : 1f;
                _msgIconRt.anchoredPosition = _msgIconPos0 - new Vector2(0f, shift / iconScale);
            }
            _msgMoved = shift > 0f;
            MessageShiftPx = shift;
        }

        /// <summary>
        /// Runs only if a shift was applied. The try covers message objects destroyed since the
        /// shift.
        /// </summary>
        private void RestoreMessages()
        {
            if (!_msgMoved) return;
            try
            {
                if (_msgRt != null) _msgRt.anchoredPosition = _msgPos0;
                if (_msgIconRt != null) _msgIconRt.anchoredPosition = _msgIconPos0;
            }
            catch { }
            _msgMoved = false;
            MessageShiftPx = 0f;
        }

        /// <summary>
        /// Clamps to 0 through 1 and skips changes under 0.002, so steady values cause no
        /// fillAmount writes.
        /// </summary>
        private static void Fill(Image img, ref float shown, float frac)
        {
            frac = Mathf.Clamp01(frac);
            if (Mathf.Abs(frac - shown) < 0.002f) return;
            shown = frac;
            img.fillAmount = frac;
        }

        // Writes a card's values into its widgets, touching text only when it changed.
        private static void Values(CardUi u, FefPartyWindow.Card c, bool showInsp, bool showLc, bool showAc, bool showDist)
        {
            bool insp = showInsp && c.Insp;
            // Identity changes rebuild the title and colour. Downed 1 reads as downed, 2 as
            // stable.
            if (!u.Has || u.Name != c.Name || u.Self != c.Self || u.Downed != c.Downed || u.Insp != insp || u.Summon != c.Summon)
            {
                u.Has = true;
                u.Name = c.Name;
                u.Self = c.Self;
                u.Downed = c.Downed;
                u.Insp = insp;
                u.Summon = c.Summon;
                u.Title.text = c.Summon
                    ? c.Name
                    : FefLoc.L(c.Name + (c.Self ? " (you)" : "") + (c.Downed == 1 ? "  DOWNED" : c.Downed == 2 ? "  stable" : "") + (insp ? "  *Insp" : ""));
                u.Title.color = c.Summon ? SummonColor : c.Downed == 1 ? FefImgui.Bad : c.Downed == 2 ? StableColor : FefImgui.Beige;
                // Forces the health fill colour to be rewritten for the new state.
                u.HpCol = -1;
                CardRebuilds++;
            }
            if (u.Sub.gameObject.activeSelf)
            {
                // Distance is left out on the player's own card and rounded to whole metres.
                int flags = (showLc ? 1 : 0) | (showAc ? 2 : 0) | (showDist && !c.Self ? 4 : 0);
                int dist = (flags & 4) != 0 ? Mathf.RoundToInt(c.Dist) : 0;
                int ac = showAc ? c.Ac : 0;
                if (flags != u.SubFlags || dist != u.Dist || ac != u.Ac || (showLc && u.LevelClass != c.LevelClass))
                {
                    u.SubFlags = flags;
                    u.Dist = dist;
                    u.Ac = ac;
                    u.LevelClass = c.LevelClass;
                    string text = showLc ? c.LevelClass ?? "" : "";
                    // A negative AC shows "-". Example: level text X, AC 15, distance 12.4 gives
                    // "X  AC 15  12 m".
                    if (showAc) text = (text.Length > 0 ? text + "  " : "") + "AC " + (c.Ac >= 0 ? c.Ac.ToString() : "-");
                    if ((flags & 4) != 0) text = (text.Length > 0 ? text + "  " : "") + dist + " m";
                    u.Sub.text = FefLoc.L(text);
                    CardRebuilds++;
                }
            }
            if (u.HpFill.gameObject.activeSelf)
            {
                // Colour index: 2 for summons, 1 for downed or stable, 0 otherwise.
                int col = c.Summon ? 2 : c.Downed != 0 ? 1 : 0;
                if (col != u.HpCol)
                {
                    u.HpCol = col;
                    u.HpFill.color = col == 2 ? SummonHpColor : col == 1 ? FefImgui.Bad : HpColor;
                }
                // Max(1, HpMax) avoids dividing by zero or by a fraction.
                Fill(u.HpFill, ref u.Hp, c.Hp / Mathf.Max(1f, c.HpMax));
            }
            if (u.StaFill.gameObject.activeSelf)
            {
                // A card without stamina maximum gets the grey colour and an empty bar.
                int col = c.StaMax > 0f ? 0 : 1;
                if (col != u.StaCol)
                {
                    u.StaCol = col;
                    u.StaFill.color = col == 0 ? StaColor : NoStaColor;
                }
                Fill(u.StaFill, ref u.Sta, c.StaMax > 0f ? c.Sta / c.StaMax : 0f);
            }
            if (u.EiFill.gameObject.activeSelf)
            {
                Fill(u.EiFill, ref u.Ei, c.EitrMax > 0f ? c.Eitr / c.EitrMax : 0f);
            }
            // Exhaustion is appended after the conditions, with a comma only when both exist.
            if (u.Cond.gameObject.activeSelf && (u.Conds != c.Conds || u.Exh != c.Exh))
            {
                u.Conds = c.Conds;
                u.Exh = c.Exh;
                u.Cond.text = FefLoc.L(c.Conds + (c.Exh > 0 ? (string.IsNullOrEmpty(c.Conds) ? "" : ", ") + "Exhaustion " + c.Exh : ""));
                CardRebuilds++;
            }
        }
    }
}
