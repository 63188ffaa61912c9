/*
 * Adds a character sheet and a race-preview orbit camera to each player. A Harmony postfix on
 * Player.Awake attaches the component, and a postfix on InventoryGui.Awake installs the sheet tab
 * and builds its panel. The local player's key or pad press calls Toggle, which opens the ribbon
 * or panel sheet when one exists and otherwise falls back to an IMGUI window drawn in OnGUI. The
 * race preview starts from StartRacePreviewCameraForLocalPlayer: it takes orbit angles from the
 * current camera, moves that camera in a Camera.onPreCull handler, and hides the inventory and
 * panel through CanvasGroups. LateUpdate reads arrow-key input and ends the preview, while
 * StopRacePreviewCameraInternal unsubscribes, restores the UI and clears the previewed race look
 * and scale.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    public class FairyCharacterSheetGui : MonoBehaviour
    {
        private Player _player;
        /// <summary>
        /// Controls only the fallback IMGUI window. The ribbon and panel sheet track their own open
        /// state.
        /// </summary>
        private bool _open;
        private Vector2 _scroll;
        /// <summary>
        /// Set only by StartRacePreviewCamera and cleared only by StopRacePreviewCameraInternal.
        /// LateUpdate, OnGUI and the pre-cull handler all check it.
        /// </summary>
        private bool _rpCameraActive;
        private float _rpYaw;
        private float _rpPitch;
        private float _rpCamDistance;
        /// <summary>
        /// The one camera the pre-cull handler moves. Any other camera that culls is left alone.
        /// </summary>
        private Camera _rpCamera;
        private bool _rpCameraWarningLogged;
        private const float RpRotateDegPerSec = 90f;
        private const float RpZoomMetersPerSec = 3f;
        private const float MinRpCamDistance = 1.5f;
        private const float MaxRpCamDistance = 8f;
        private const float RpPivotHeight = 1.2f;
        /// <summary>
        /// These preview-bar styles are built lazily on the first DrawRacePreviewBar call, because
        /// GUI.skin can only be read inside OnGUI.
        /// </summary>
        private static GUIStyle s_previewBoxStyle;
        private static GUIStyle s_previewTitleStyle;
        private static GUIStyle s_previewHintStyle;

        /// <summary>
        /// Stores a hidden CanvasGroup's original alpha, raycast and interactable values. Added
        /// marks a group this code created, so restoring destroys it instead of writing values
        /// back.
        /// </summary>
        private struct HiddenGroup
        {
            public CanvasGroup Group;
            public bool Added;
            public float Alpha;
            public bool Blocks;
            public bool Interactable;
        }

        private readonly List<HiddenGroup> _rpHidden = new List<HiddenGroup>();

        private void Awake()
        {
            this._player = base.GetComponent<Player>();
        }

        private void Update()
        {
            // Only the local player's component reacts. Remote players' copies stay inert.
            if (this._player == null || this._player != Player.m_localPlayer) return;
            // While the bag search field has focus, keys go to that field and do not toggle the
            // sheet.
            if (FairyBagOfHolding.SearchFocused) return;
            // With the minimap open, the key can still close an open window but cannot open one.
            if (Minimap.IsOpen() && !this._open) return;
            if (FefKeys.Down(FairyRacePlugin.CharacterSheetKey.Value.MainKey) || FairyPad.Down(FairyPad.CharacterSheet)) this.Toggle();
        }

        /// <summary>
        /// If the ribbon is on and the panel exists, pressing the key on the "character" tab
        /// toggles the panel, and on any other tab it switches to that tab. Otherwise the panel
        /// gets the first try, and only when TryToggle returns false does the IMGUI window flag
        /// flip.
        /// </summary>
        public void Toggle()
        {
            if (FairyCharacterSheetPanel.PanelObject != null && FefRibbon.On && Player.m_localPlayer != null)
            {
                if (FefRibbon.Active == "character") FairyCharacterSheetPanel.TryToggle();
                else FefRibbon.Go("character");
                return;
            }
            if (FairyCharacterSheetPanel.TryToggle()) return;
            this._open = !this._open;
        }

        public static void ToggleForLocalPlayer()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            p.GetComponent<FairyCharacterSheetGui>()?.Toggle();
        }

        private static Camera FindActiveCamera()
        {
            Camera cam = Camera.main;
            if (cam != null) return cam;
            Camera[] all = Camera.allCameras;
            if (all == null || all.Length == 0) return null;
            Camera best = all[0];
            // With no main camera, the camera with the highest depth is used, because it renders
            // last and so on top.
            for (int i = 1; i < all.Length; i++) if (all[i].depth > best.depth) best = all[i];
            return best;
        }

        private void StartRacePreviewCamera()
        {
            if (this._player == null) return;
            // The orbit centres 1.2 m above the player's feet, which is roughly chest height.
            Vector3 pivot = this._player.transform.position + Vector3.up * RpPivotHeight;
            Camera cam = FindActiveCamera();
            // Re-arms the one-time "no camera" warning for each new preview session.
            this._rpCameraWarningLogged = false;
            if (cam != null)
            {
                Vector3 offset = cam.transform.position - pivot;
                Vector3 horiz = new Vector3(offset.x, 0f, offset.z);
                float dist = offset.magnitude;
                // Keeps the current camera distance inside 1.5 to 8 m. For example, a distance of
                // 10 becomes 8, and 0 is raised to 0.01 and then clamped to 1.5.
                this._rpCamDistance = Mathf.Clamp(Mathf.Max(0.01f, dist), MinRpCamDistance, MaxRpCamDistance);
                // Pitch is the elevation angle asin(y/dist). For an offset of (0, 2, -3.46), dist
                // is 4 and the pitch is asin(0.5) = 30°, clamped to -75..80. The inner clamp
                // guards Asin against rounding just past ±1.
                this._rpPitch = Mathf.Clamp(dist > 0.01f ? Mathf.Asin(Mathf.Clamp(offset.y / dist, -1f, 1f)) * Mathf.Rad2Deg : 0f, -75f, 80f);
                // Yaw is measured from +Z toward +X, so the same offset gives atan2(0, -3.46) =
                // 180°. A camera straight above the pivot has no horizontal part and gets 0.
                this._rpYaw = horiz.sqrMagnitude > 0.0001f ? Mathf.Atan2(horiz.x, horiz.z) * Mathf.Rad2Deg : 0f;
            }
            else
            {
                // With no camera found, the orbit starts at fixed defaults: 4 m away, slightly
                // above, and facing along +Z.
                this._rpCamDistance = 4f;
                this._rpPitch = 10f;
                this._rpYaw = 0f;
            }
            this._rpCamera = cam;
            this._rpCameraActive = true;
            // From here on the handler runs before every camera culls, so the chosen camera is
            // repositioned after any other script has moved it this frame.
            Camera.onPreCull += HandleRacePreviewPreCull;
            this.HidePreviewUi();
        }

        private void HidePreviewUi()
        {
            // Any earlier hiding is undone first. Without this, a second start would record the
            // already-zeroed alpha as the "original" value, and the UI could never be restored.
            RestorePreviewUi();
            List<GameObject> toHide = new List<GameObject>();
            InventoryGui inv = InventoryGui.instance;
            if (inv != null && inv.m_inventoryRoot != null) toHide.Add(inv.m_inventoryRoot.gameObject);
            GameObject sheet = FairyCharacterSheetPanel.PanelObject;
            if (sheet != null && !toHide.Contains(sheet)) toHide.Add(sheet);
            foreach (GameObject go in toHide)
            {
                CanvasGroup cg = go.GetComponent<CanvasGroup>();
                bool added = false;
                // A CanvasGroup is added where none exists so the object can be faded without
                // deactivating it. Added marks it for removal later.
                if (cg == null) { cg = go.AddComponent<CanvasGroup>(); added = true; }
                if (cg == null) continue;
                this._rpHidden.Add(new HiddenGroup { Group = cg, Added = added, Alpha = cg.alpha, Blocks = cg.blocksRaycasts, Interactable = cg.interactable });
            }
            // The list now holds each group's original values, so zeroing them can be reversed.
            ReassertPreviewUiHidden();
        }

        /// <summary>
        /// Zeroing alpha hides the UI, and turning off raycasts and interactable stops clicks
        /// reaching it. LateUpdate calls this every frame so the groups stay hidden even if their
        /// values change elsewhere during the preview.
        /// </summary>
        private void ReassertPreviewUiHidden()
        {
            foreach (HiddenGroup h in this._rpHidden)
            {
                if (h.Group == null) continue;
                h.Group.alpha = 0f;
                h.Group.blocksRaycasts = false;
                h.Group.interactable = false;
            }
        }

        /// <summary>
        /// Groups destroyed in the meantime are skipped. Clearing the list makes a second call do
        /// nothing.
        /// </summary>
        private void RestorePreviewUi()
        {
            foreach (HiddenGroup h in this._rpHidden)
            {
                if (h.Group == null) continue;
                if (h.Added) UnityEngine.Object.Destroy(h.Group);
                else { h.Group.alpha = h.Alpha; h.Group.blocksRaycasts = h.Blocks; h.Group.interactable = h.Interactable; }
            }
            this._rpHidden.Clear();
        }

        private void DrawRacePreviewBar()
        {
            // EnsureStyles is called first because the buttons below use s_buttonStyle, which only
            // EnsureStyles creates.
            EnsureStyles();
            if (s_previewBoxStyle == null)
            {
                s_previewBoxStyle = new GUIStyle(GUI.skin.box);
                s_previewTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                s_previewHintStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            }
            // The UI scales with screen height and the accessibility scale, but never below 0.75.
            // At 1440p with UiScale 1 the factor is 1.333, and at 720p it is 0.75 rather than
            // 0.667.
            float pvUiScale = Mathf.Max(0.75f, (float)Screen.height / 1080f) * FefAccessibility.UiScale;
            Matrix4x4 savedMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(pvUiScale, pvUiScale, 1f));
            // Screen size is divided by the scale so that rects are laid out in unscaled units.
            // The GUI.matrix then scales them back up to pixels.
            float sw = (float)Screen.width / pvUiScale;
            float sh = (float)Screen.height / pvUiScale;
            // The 620×156 panel is centred horizontally, with its bottom edge 110 units above the
            // bottom of the screen.
            Rect panelRect = new Rect((sw - 620f) / 2f, sh - 156f - 110f, 620f, 156f);
            GUI.Box(panelRect, GUIContent.none, s_previewBoxStyle);
            GUI.Box(panelRect, GUIContent.none, s_previewBoxStyle);
            if (GUI.Button(new Rect(panelRect.x + 12f, panelRect.y + 8f, 56f, 32f), "<", s_buttonStyle)) FairyCharacterSheetPanel.PreviewStepRace(-1);
            if (GUI.Button(new Rect(panelRect.x + 620f - 68f, panelRect.y + 8f, 56f, 32f), ">", s_buttonStyle)) FairyCharacterSheetPanel.PreviewStepRace(1);
            GUI.Label(new Rect(panelRect.x + 70f, panelRect.y + 8f, 480f, 30f), FefLoc.L("Previewing " + FairyCharacterSheetPanel.RacePreviewDisplayName()), s_previewTitleStyle);
            GUI.Label(new Rect(panelRect.x, panelRect.y + 40f, 620f, 24f), FefLoc.L("Size: " + FairyCharacterSheetPanel.RacePreviewSizeText()), s_previewHintStyle);
            GUI.Label(new Rect(panelRect.x, panelRect.y + 64f, 620f, 24f), FefLoc.L("< / >: other races    Left/Right: rotate    Up/Down: zoom    Esc: stop preview"), s_previewHintStyle);
            // Buttons sit 12 units above the panel bottom. Two 220-wide buttons with a 20 gap,
            // starting 80 in, span 80 to 540, leaving an 80 margin on each side of the 620 panel.
            float btnY = panelRect.y + 156f - 44f - 12f;
            float btnW = 220f;
            float leftX = panelRect.x + 80f;
            if (GUI.Button(new Rect(leftX, btnY, btnW, 44f), FefLoc.L("Stop Preview"), s_buttonStyle)) this.StopRacePreviewCameraInternal();
            bool prevEnabled = GUI.enabled;
            // Change Race is greyed out unless the panel allows a commit. GUI.enabled is restored
            // right after so later controls draw normally.
            GUI.enabled = FairyCharacterSheetPanel.CanCommitPreviewedRace();
            if (GUI.Button(new Rect(leftX + btnW + 20f, btnY, btnW, 44f), FefLoc.L("Change Race"), s_buttonStyle)) FairyCharacterSheetPanel.CommitPreviewedRace();
            GUI.enabled = prevEnabled;
            // Restoring the matrix keeps the scaling from affecting the character window drawn
            // later in the same OnGUI.
            GUI.matrix = savedMatrix;
        }

        private void StopRacePreviewCameraInternal()
        {
            // The guard makes repeated calls do nothing, so OnDestroy, Escape, the tab check and
            // the Stop button can all call this method.
            if (!this._rpCameraActive) return;
            this._rpCameraActive = false;
            Camera.onPreCull -= HandleRacePreviewPreCull;
            this._rpCamera = null;
            RestorePreviewUi();
            if (this._player != null) FairyRaceLooks.ClearPreviewRace(this._player);
            if (this._player != null) FefRaceBody.RestorePreviewScale(this._player);
            FairyCharacterSheetPanel.OnRacePreviewCameraStopped();
        }

        private void HandleRacePreviewPreCull(Camera cam)
        {
            // A destroyed component still registered on the static event compares equal to null
            // through Unity's overloaded ==, so it removes itself instead of touching dead state.
            if (this == null) { Camera.onPreCull -= HandleRacePreviewPreCull; return; }
            if (!this._rpCameraActive || cam == null || cam != this._rpCamera || this._player == null) return;
            Vector3 pivot = this._player.transform.position + Vector3.up * RpPivotHeight;
            float yaw = this._rpYaw * Mathf.Deg2Rad;
            float pitch = this._rpPitch * Mathf.Deg2Rad;
            float cp = Mathf.Cos(pitch);
            // Spherical-to-Cartesian conversion, the inverse of the start maths. With a yaw of
            // 180°, a pitch of 30° and a distance of 4, cp is 0.866, and dir is (0, 2, -3.46),
            // which puts the camera back where it began.
            Vector3 dir = new Vector3(cp * Mathf.Sin(yaw), Mathf.Sin(pitch), cp * Mathf.Cos(yaw)) * this._rpCamDistance;
            cam.transform.position = pivot + dir;
            cam.transform.LookAt(pivot);
        }

        private void LateUpdate()
        {
            if (this._player == null || this._player != Player.m_localPlayer) return;
            if (!this._rpCameraActive) return;
            // Leaving the race tab, or closing the panel, ends the preview without needing Escape.
            if (!FairyCharacterSheetPanel.IsRaceTabOpenAndActive())
            {
                this.StopRacePreviewCameraInternal();
                return;
            }
            if (FefKeys.Down(KeyCode.Escape))
            {
                this.StopRacePreviewCameraInternal();
                return;
            }
            ReassertPreviewUiHidden();
            float yawDir = 0f;
            if (FefKeys.Held(KeyCode.RightArrow)) yawDir += 1f;
            if (FefKeys.Held(KeyCode.LeftArrow)) yawDir -= 1f;
            // Unscaled time keeps rotation working when the game's time scale is zero. At 90°/s,
            // holding a key for half a second turns the camera 45°.
            if (yawDir != 0f) this._rpYaw += yawDir * RpRotateDegPerSec * Time.unscaledDeltaTime;
            float zoomDir = 0f;
            // Up moves the camera closer and Down moves it away, at 3 m/s. The distance is clamped
            // to the same 1.5–8 m range used at start.
            if (FefKeys.Held(KeyCode.UpArrow)) zoomDir -= 1f;
            if (FefKeys.Held(KeyCode.DownArrow)) zoomDir += 1f;
            if (zoomDir != 0f)
                this._rpCamDistance = Mathf.Clamp(this._rpCamDistance + zoomDir * RpZoomMetersPerSec * Time.unscaledDeltaTime, MinRpCamDistance, MaxRpCamDistance);
            // If the camera is lost, for example because it was destroyed, it is looked up again
            // each frame. The pre-cull handler moves nothing until one is found.
            if (this._rpCamera == null) this._rpCamera = FindActiveCamera();
            if (this._rpCamera == null && !this._rpCameraWarningLogged)
            {
                this._rpCameraWarningLogged = true;
                Jotunn.Logger.LogWarning("FairyCharacterSheetGui: race-preview camera - no active camera found.");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes from the static Camera.onPreCull and puts the hidden UI back when the
            // player object goes away.
            this.StopRacePreviewCameraInternal();
        }

        public static void StartRacePreviewCameraForLocalPlayer()
        {
            Player p = Player.m_localPlayer;
            p?.GetComponent<FairyCharacterSheetGui>()?.StartRacePreviewCamera();
        }

        public static void StopRacePreviewCameraForLocalPlayer()
        {
            Player p = Player.m_localPlayer;
            p?.GetComponent<FairyCharacterSheetGui>()?.StopRacePreviewCameraInternal();
        }
        /// <summary>
        /// Set before the styles are built, so the styles are created once for the whole process
        /// and shared by every instance.
        /// </summary>
        private static bool s_stylesReady;
        private static GUIStyle s_windowStyle, s_labelStyle, s_headerStyle, s_buttonStyle, s_dimLabelStyle;

        private static void EnsureStyles()
        {
            if (s_stylesReady) return;
            s_stylesReady = true;

            s_windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 22 };
            s_labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            s_headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, wordWrap = true };
            s_buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 18 };
            s_buttonStyle.padding = new RectOffset(12, 12, 10, 10);
            // Copies the regular label style, including its size and word wrap, and only greys the
            // text. It marks empty, locked or unearned entries.
            s_dimLabelStyle = new GUIStyle(s_labelStyle) { normal = { textColor = Color.gray } };
        }

        private void OnGUI()
        {
            // The shared skin is applied before anything is drawn. The preview bar is drawn
            // whether or not the character window is open.
            FefImguiSkin.Use();
            if (this._rpCameraActive && this._player != null && this._player == Player.m_localPlayer)
            {
                DrawRacePreviewBar();
            }
            if (!this._open || this._player == null || this._player != Player.m_localPlayer) return;
            // Death closes the window rather than only hiding it, so it stays shut after respawn
            // until it is toggled again.
            if (this._player.IsDead())
            {
                this._open = false;
                return;
            }
            EnsureStyles();

            float w = 560f, h = 620f;
            Rect rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            // The window ID comes from the instance ID, so it does not clash with other IMGUI
            // windows. The rect is centred again on every frame.
            GUILayout.Window(this.GetInstanceID(), rect, DrawWindow, FefLoc.L(Localization.instance.Localize("$fairy_charsheet_title")), s_windowStyle);
        }

        private void DrawWindow(int id)
        {
            // A player with no race data sees only an explanation and a Close button.
            if (Race.Get(this._player) == null)
            {
                GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_not_fairy")), s_labelStyle);
                GUILayout.Space(12f);
                if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_close")), s_buttonStyle, GUILayout.Height(40f)))
                {
                    this._open = false;
                }
                GUI.DragWindow();
                return;
            }

            this._scroll = GUILayout.BeginScrollView(this._scroll);

            DrawLevelSection();
            GUILayout.Space(14f);
            DrawRaceClassSection();
            GUILayout.Space(14f);
            DrawFeatsSection();
            GUILayout.Space(14f);
            DrawSpellsSection();
            GUILayout.Space(14f);
            DrawBossesSection();
            GUILayout.Space(14f);
            FefPersonality.Draw(this._player, s_headerStyle, s_labelStyle);

            GUILayout.EndScrollView();

            GUILayout.Space(10f);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_close")), s_buttonStyle, GUILayout.Height(40f)))
            {
                this._open = false;
            }

            GUI.DragWindow();
        }

        private void DrawLevelSection()
        {
            int level = PlayerLevel.Level(this._player);
            int picks = PlayerLevel.FeatPicksAvailable(this._player);
            int tier = PlayerLevel.SpellTierUnlocked(this._player);

            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_level_header") + string.Format(" {0} / {1}", level, PlayerLevel.MaxLevel)), s_headerStyle);
            if (FefXp.On)
            {
                int cur = FefXp.Xp(this._player), need = FefXp.ToNext(this._player);
                // The "to next level" part appears only when more XP is needed. "N0" adds digit
                // grouping, so 12345 shows as "12,345" in a culture that uses commas.
                GUILayout.Label(FefLoc.L("Experience: " + cur.ToString("N0") + " XP" + (need > 0 ? " - " + need.ToString("N0") + " to the next level" : "")), s_labelStyle);
            }
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_feat_picks") + string.Format(" {0}", picks)), s_labelStyle);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_spell_tier") + string.Format(" {0} / 6", tier)), s_labelStyle);
        }

        private void DrawRaceClassSection()
        {
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_identity_header")), s_headerStyle);

            string race = null;
            // The loop does not break, so if several options report AlreadyHas, the last one in
            // catalog order is shown. When none matches, the race falls back to the human name.
            foreach (FenringOption opt in RaceCatalog.Options)
            {
                if (opt.AlreadyHas != null && opt.AlreadyHas(this._player))
                {
                    race = Localization.instance.Localize(opt.DisplayNameToken);
                }
            }
            if (race == null) race = Localization.instance.Localize("$fairy_race_human_name");

            string cls = PlayerClass.Get(this._player);
            string clsName = null;
            if (cls != null)
            {
                // The class is matched by Id, and an unmatched or null class shows the "no class"
                // text.
                foreach (FenringOption opt in ClassCatalog.Options)
                {
                    if (opt.Id == cls) clsName = Localization.instance.Localize(opt.DisplayNameToken);
                }
            }
            if (clsName == null) clsName = Localization.instance.Localize("$fairy_charsheet_no_class");

            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_race") + " " + race), s_labelStyle);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_class") + " " + clsName), s_labelStyle);
        }

        private void DrawFeatsSection()
        {
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_feats_header")), s_headerStyle);

            FairyFeatState state = this._player.GetComponent<FairyFeatState>();
            // A missing feat component and an empty feat list both show the same dimmed message.
            if (state == null || state.Active.Count == 0)
            {
                GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_no_feats")), s_dimLabelStyle);
                return;
            }

            foreach (FairyFeat f in state.Active)
            {
                GUILayout.Label(FefLoc.L("- " + PrettyName(f.ToString())), s_labelStyle);
            }
        }

        private void DrawSpellsSection()
        {
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_spells_header")), s_headerStyle);

            bool any = false;
            foreach (FairySpellDef def in FairySpellDefs.All)
            {
                // int.MaxValue marks a spell this race and class can never get. Such spells are
                // left off the list entirely, and `any` stays false if every spell is skipped.
                int unlock = SpellAccess.UnlockLevel(this._player, def.Id, false);
                if (unlock == int.MaxValue) continue;
                any = true;
                bool unlocked = PlayerLevel.Level(this._player) >= unlock;
                // There are three outcomes. A reached and usable spell is drawn normally with no
                // suffix. A reached spell that FefSpellPrep rejects is dimmed with a hint pointing
                // to the Spells tab. A spell not yet reached is dimmed with its level, for example
                // "(unlocks at level 5)" at level 3.
                bool notPrepared = unlocked && !FefSpellPrep.Usable(this._player, def.Id);
                if (notPrepared) unlocked = false;
                string name = Localization.instance.Localize(def.DisplayNameToken);
                string status = notPrepared ? "  (not learned - Spells tab)" : (unlocked ? "" : ("  (unlocks at level " + unlock + ")"));
                GUILayout.Label(FefLoc.L("- " + name + status), unlocked ? s_labelStyle : s_dimLabelStyle);
            }
            if (!any) GUILayout.Label(FefLoc.L("None - your race and class have no spells."), s_dimLabelStyle);
        }

        private void DrawBossesSection()
        {
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_charsheet_bosses_header")), s_headerStyle);

            foreach (BossLevelTable.Entry entry in BossLevelTable.All)
            {
                bool has = BossCredit.Has(this._player, entry.Key);
                string mark = has ? "[X] " : "[ ] ";
                GUIStyle style = has ? s_labelStyle : s_dimLabelStyle;
                // Boss entries take their name from the enum key, and other entries use their
                // stored label. A line looks like "[X] Name (+2)".
                string name = entry.Kind == BossLevelTable.EntryKind.Boss ? PrettyName(entry.Key.ToString()) : entry.Label;
                GUILayout.Label(FefLoc.L(string.Format("{0}{1} (+{2})", mark, name, entry.LevelGain)), style);
            }
        }

        private static string PrettyName(string enumName)
        {
            // A display override takes precedence over the automatic spacing.
            if (FairySrdMigration.TryDisplayOverride(enumName, out string over)) return over;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < enumName.Length; i++)
            {
                // A space goes before every capital except the first, so "MageArmor" becomes "Mage
                // Armor" and "ABC" becomes "A B C".
                if (i > 0 && char.IsUpper(enumName[i])) sb.Append(' ');
                sb.Append(enumName[i]);
            }
            return sb.ToString();
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class Player_Awake_CharacterSheet
    {
        private static void Postfix(Player __instance)
        {
            // The check stops a second copy being added if the component is already on the object.
            if (__instance.GetComponent<FairyCharacterSheetGui>() == null)
            {
                __instance.gameObject.AddComponent<FairyCharacterSheetGui>();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    public static class InventoryGui_Awake_CharacterSheetTab_Patch
    {
        private static void Postfix(InventoryGui __instance)
        {
            // As a postfix, this runs after InventoryGui's own Awake has finished, so its fields
            // are set. The tab is installed before the panel is built.
            FairyCharacterSheetTabInstaller.Install(__instance);
            FairyCharacterSheetPanel.Build(__instance);
        }
    }
}
