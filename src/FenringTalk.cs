/*
 * Runs an NPC's talk dialog and a coin-paid appearance editor in Unity immediate-mode GUI. Toggle
 * opens the dialog, and OnGUI draws it only for the instance held in static state. The dialog
 * links to a shop, a reset, bounties, hiring and the editor. OpenAppearanceCustomizer snapshots
 * the player's look into the _ap fields. Each Draw* section edits those fields and pushes live
 * previews every frame, while LateUpdate key input and an onPreCull hook orbit a preview camera.
 * FinishAppearance pays through SpendCoins and commits every value, and CancelAppearance restores
 * the snapshot; both release the camera and HUD.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Instances share all dialog state through static fields, so only the instance stored in
    /// s_activeInstance draws anything; the editor fields are per instance and are refilled by each
    /// OpenAppearanceCustomizer call.
    /// </summary>
    public class FenringTalk : MonoBehaviour
    {
        // Cost of an appearance change, in coins.
        private const int ApCost = 50;

        // Turntable speed for the appearance-preview rotation.
        private const float ApRotateDegPerSec = 90f;

        // Inclusive index range for Hair*/Beard* variant numbering.
        private const int MinHairIndex = 1;
        /// <summary>
        /// TryStepStyleIndex wraps between these bounds: one step past 38 lands on 1, and one step
        /// below 1 lands on 38.
        /// </summary>
        private const int MaxHairIndex = 38;
        /// <summary>
        /// Beard styles wrap the same way: a step forward from 26 gives 1, and a step back from 1
        /// gives 26.
        /// </summary>
        private const int MinBeardIndex = 1;
        private const int MaxBeardIndex = 26;

        /// <summary>
        /// Prefixes join a style number into an item name, e.g. 7 becomes "Hair7", and are stripped
        /// case-insensitively when the player's current item is parsed back into a number.
        /// </summary>
        private const string HairPrefix = "Hair";
        private const string BeardPrefix = "Beard";

        /// <summary>
        /// True while the editor replaces the normal dialog; OnGUI, LateUpdate and the pre-cull
        /// handler do no editor work while it is false.
        /// </summary>
        private bool _apMode;
        /// <summary>
        /// Which sub-panel DrawAppearanceGUI draws; every section's back button returns to Main.
        /// </summary>
        private ApSection _apSection;
        /// <summary>
        /// Fetched from the player on open, used for ForceWingsVisible and BeardTintAvailable, and
        /// set to null on close; it may be null, and each use checks for that.
        /// </summary>
        private FairyAppearance _apAppearance;

        // Working copy of the player's skin/hair/beard, snapshotted when the window opens so
        // cancelling can put everything back.
        private Color _apSkin;
        /// <summary>
        /// Tint key of the generic part edited in the PartTint section; DrawApMain sets it, and
        /// each open resets it to null.
        /// </summary>
        private string _apPartKind;
        /// <summary>
        /// Current style numbers, seeded from the player's item names and changed only when the
        /// game reads back the style that was just applied.
        /// </summary>
        private int _apHairIndex;
        private int _apBeardIndex;
        /// <summary>
        /// Snapshot that CancelAppearance uses to put skin, hair colour and the hair/beard items
        /// back; alpha is 1 because the source vectors have three components.
        /// </summary>
        private Color _apOrigSkin;
        private Color _apOrigHair;
        private string _apOrigHairItem;
        private string _apOrigBeardItem;
        /// <summary>
        /// Orbit state in degrees and metres, read by HandleCameraPreCull whenever the preview
        /// camera is about to render; yaw is never clamped, while pitch and distance are.
        /// </summary>
        private float _apYaw;
        private float _apPitch;
        private float _apCamDistance;

        // Camera the preview orbit drives.
        private Camera _apCamera;
        /// <summary>
        /// Keeps the missing-camera warning in LateUpdate to one per editor session.
        /// </summary>
        private bool _apCameraWarningLogged;
        /// <summary>
        /// Prevents adding HandleCameraPreCull to Camera.onPreCull twice, which would run the
        /// handler twice per camera.
        /// </summary>
        private bool _apPreCullHooked;

        // Orbit clamps for the preview camera.
        private const float MinApPitch = -75f;
        /// <summary>
        /// Pitch is clamped only when it is derived from the current camera on open; no key changes
        /// it after that.
        /// </summary>
        private const float MaxApPitch = 80f;
        private const float ApPivotHeight = 1.2f;    // roughly mid-torso, where the player stands.
        /// <summary>
        /// At 60 frames per second a held key moves about 0.05 m per frame, so crossing the whole
        /// 1.5–8 m range takes a little over two seconds.
        /// </summary>
        private const float ApZoomMetersPerSec = 3f;
        private const float MinApCamDistance = 1.5f;
        private const float MaxApCamDistance = 8f;

        /// <summary>
        /// Set before the style is built, so EnsureApStyles runs its body once per process.
        /// </summary>
        private static bool s_apStylesReady;
        private static GUIStyle s_apPanelStyle;

        /// <summary>
        /// Scroll offset of the section body, kept between frames because immediate-mode GUI keeps
        /// no state of its own.
        /// </summary>
        private Vector2 _apScroll;

        // Static, not per-instance: the HUD is shared by every instance.
        private static bool s_hudHidden;

        /// <summary>
        /// Distance in metres between player and NPC beyond which OnGUI closes the dialog, or
        /// cancels the editor if it is open.
        /// </summary>
        private const float MaxDialogDistance = 10f;
        /// <summary>
        /// Static, so Toggle on any instance sees the one shared open flag.
        /// </summary>
        private static bool s_dialogOpen;
        private static FenringTalk s_activeInstance;

        /// <summary>
        /// Guards EnsureStyles so the shared GUIStyles are built once per process.
        /// </summary>
        private static bool s_stylesReady;
        private static GUIStyle s_windowStyle;
        private static GUIStyle s_labelStyle;
        private static GUIStyle s_headerStyle;
        private static GUIStyle s_buttonStyle;
        // Transient result line shown inline in the dialog after a purchase/reset.
        private static string s_note;
        /// <summary>
        /// Expiry in Time.time seconds; DrawWindow shows s_note only while Time.time is below it,
        /// in the good or bad colour picked by s_noteGood.
        /// </summary>
        private static bool s_noteGood;
        private static float s_noteUntil;

        // Camera.main if there is one, otherwise the highest-depth camera.
        private static Camera FindActiveCamera()
        {
            // Camera.main is null when no camera carries the MainCamera tag; the loop then picks
            // the highest depth, and on ties the first such camera wins, since only a strictly
            // greater depth replaces it.
            Camera main = Camera.main;
            if (main != null)
            {
                return main;
            }

            Camera[] all = Camera.allCameras;
            // With no cameras at all the result is null; callers then retry later (LateUpdate) or
            // fall back to default orbit values.
            if (all == null || all.Length == 0)
            {
                return null;
            }

            Camera best = all[0];
            for (int i = 1; i < all.Length; i++)
            {
                if (all[i].depth > best.depth)
                {
                    best = all[i];
                }
            }

            return best;
        }

        /// <summary>
        /// Snapshots everything the editor can change before any preview is pushed, so Cancel can
        /// restore it and Finish commits from a full set of values. Each darkness multiplier starts
        /// at 1, so the working colours begin equal to what the player wears. Without a local
        /// player it returns before entering editor mode.
        /// </summary>
        private void OpenAppearanceCustomizer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            _apAppearance = player.GetComponent<FairyAppearance>();

            // Player colours are stored as vectors; here they become opaque Colors, and
            // CancelAppearance turns them back into vectors.
            _apOrigSkin = new Color(player.m_skinColor.x, player.m_skinColor.y, player.m_skinColor.z);
            _apOrigHair = new Color(player.m_hairColor.x, player.m_hairColor.y, player.m_hairColor.z);

            _apOrigHairItem = player.m_hairItem;
            _apOrigBeardItem = player.m_beardItem;

            _apSkin = _apOrigSkin;
            _apHairBase = _apOrigHair;
            _apHairDarkness = 1f;

            // When no beard colour is stored, the beard starts from the hair colour.
            Color beard = PlayerAppearanceCustom.TryGetBeardColor(player) ?? _apOrigHair;
            _apBeardBase = new Color(beard.r, beard.g, beard.b);
            _apBeardDarkness = 1f;

            // Ear alpha is kept apart as opacity, so darkness scales only RGB and the opacity
            // slider owns alpha.
            Color earColor = PlayerAppearanceCustom.GetEarColor(player);
            _apEarBase = new Color(earColor.r, earColor.g, earColor.b);
            _apEarDarkness = 1f;
            _apEarOpacity = earColor.a;

            // Wings fall back to opaque white when no colour is stored.
            Color wingColor = PlayerAppearanceCustom.TryGetWingColor(player) ?? Color.white;
            _apWingBase = new Color(wingColor.r, wingColor.g, wingColor.b);
            _apWingDarkness = 1f;
            _apWingOpacity = wingColor.a;
            _apWingGlow = PlayerAppearanceCustom.GetWingGlow(player);

            Color tailColor = PlayerAppearanceCustom.GetTailColor(player);
            _apTailBase = new Color(tailColor.r, tailColor.g, tailColor.b);
            _apTailDarkness = 1f;

            // Every tint group the race's look has; ear/wing/tail keep their own color state above.
            _apAvailablePartKinds.Clear();
            _apPartBase.Clear();
            _apPartDarkness.Clear();
            // Each distinct non-empty tint in the race's look becomes a menu entry. Ear, wing and
            // tail stay in the list, so DrawApMain and FinishAppearance see them, but they get no
            // generic base/darkness entry. Example: tints horn, ear, horn give [horn, ear], with a
            // _apPartBase entry only for horn.
            LookSpec apLook = RaceLooks.Get(FairyRaceLooks.RaceOf(player));
            if (apLook != null)
            {
                foreach (LookPart p in apLook.Parts)
                {
                    if (string.IsNullOrEmpty(p.Tint))
                    {
                        continue;
                    }
                    if (_apAvailablePartKinds.Contains(p.Tint))
                    {
                        continue;
                    }
                    _apAvailablePartKinds.Add(p.Tint);
                    if (p.Tint == "ear" || p.Tint == "wing" || p.Tint == "tail")
                    {
                        // Already snapshotted above - don't double-track them as a separate part.
                        continue;
                    }
                    // An unset part colour starts as white at darkness 1.
                    Color partColor = PlayerAppearanceCustom.TryGetPartColor(player, p.Tint) ?? Color.white;
                    _apPartBase[p.Tint] = new Color(partColor.r, partColor.g, partColor.b);
                    _apPartDarkness[p.Tint] = 1f;
                }
            }

            // No generic part is selected until DrawApMain sets one.
            _apPartKind = null;

            // Per-item shape state, keyed by an item's own kind; _apKindsByTint lets each tint
            // group's section draw a shape slider for every item in that group.
            _apShapes.Clear();
            _apKindsByTint.Clear();
            if (apLook != null)
            {
                foreach (LookPart p in apLook.Parts)
                {
                    // Only shapeable items get shape state and a place in a tint group.
                    if (!FefRaceShape.Shapeable(p.Kind))
                    {
                        continue;
                    }

                    // Items group under their tint, or under their own kind when they have no
                    // tint. Example: kinds a and b, both tinted horn, give _apKindsByTint[horn] =
                    // [a, b] and one _apShapes entry for each.
                    string tintKey = string.IsNullOrEmpty(p.Tint) ? p.Kind : p.Tint;
                    List<string> kinds;
                    if (!_apKindsByTint.TryGetValue(tintKey, out kinds))
                    {
                        _apKindsByTint[tintKey] = kinds = new List<string>();
                    }
                    if (!kinds.Contains(p.Kind))
                    {
                        kinds.Add(p.Kind);
                    }

                    // A kind listed twice in the look keeps the shape parsed the first time.
                    if (!_apShapes.ContainsKey(p.Kind))
                    {
                        _apShapes[p.Kind] = FefRaceShape.Parse(p.Kind, PlayerAppearanceCustom.GetShapeRaw(player, p.Kind));
                    }
                }
            }

            // Clamped to the 0.85–1.15 range that the Body slider offers, so a stored value
            // outside it is pulled in before the slider sees it.
            _apHeight = Mathf.Clamp(PlayerAppearanceCustom.GetHeight(player), 0.85f, 1.15f);

            // Turns e.g. "Hair12" into 12; an empty or unparsable name starts the cycler at the
            // minimum.
            _apHairIndex = ParseStyleIndex(_apOrigHairItem, HairPrefix, MinHairIndex);
            _apBeardIndex = ParseStyleIndex(_apOrigBeardItem, BeardPrefix, MinBeardIndex);

            // Always start from the player's freshly snapshotted appearance, not a stale override.
            PlayerAppearanceCustom.ClearLiveEdit();

            // Every session starts on Main, wherever the previous one ended.
            _apSection = ApSection.Main;
            _apMode = true;
            _apCameraWarningLogged = false;

            // Initialize orbit angles from the current camera so the window opens with no snap.
            _apCamera = FindActiveCamera();
            // Same pivot that HandleCameraPreCull orbits around, so angles derived from it
            // reproduce the current view.
            Vector3 pivot = player.transform.position + Vector3.up * ApPivotHeight;
            if (_apCamera != null)
            {
                Vector3 toCam = _apCamera.transform.position - pivot;
                float camDist = toCam.magnitude;
                // Distance is clamped into 1.5–8 m; a camera 12 m away opens at 8 m, so the first
                // frame moves the view closer along the same direction.
                _apCamDistance = Mathf.Clamp(Mathf.Max(0.01f, camDist), MinApCamDistance, MaxApCamDistance);
                if (camDist > 0.0001f)
                {
                    // Inverse of the orbit formula: pitch is the asin of the vertical share, yaw
                    // the atan2 of the horizontal offset. Example: toCam = (0, 2, -3.46) gives
                    // distance 4, pitch asin(0.5) = 30° and yaw atan2(0, -3.46) = 180°, which
                    // HandleCameraPreCull turns back into the same offset.
                    _apPitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(toCam.y / camDist, -1f, 1f)) * Mathf.Rad2Deg, MinApPitch, MaxApPitch);
                    Vector3 flat = new Vector3(toCam.x, 0f, toCam.z);
                    // A camera straight above or below has no horizontal offset, so yaw defaults
                    // to 0 instead of depending on atan2 of near-zero values.
                    _apYaw = flat.sqrMagnitude > 0.0001f ? Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg : 0f;
                }
                else
                {
                    // A camera sitting on the pivot has no direction, so the orbit starts level,
                    // looking from +Z.
                    _apPitch = 0f;
                    _apYaw = 0f;
                }
            }
            else
            {
                // Fallback only (no Camera found at all): fixed defaults with a slight downward tilt.
                _apCamDistance = 4f;
                _apPitch = 10f;
                _apYaw = 0f;
            }

            // The hook is added here and removed only in CloseAppearanceEditing.
            HookCameraPreCull();

            Jotunn.Logger.LogInfo($"FenringNPC: OpenAppearanceCustomizer - current m_hairItem=\"{_apOrigHairItem}\" " +
                                  $"m_beardItem=\"{_apOrigBeardItem}\" (report these back - they're a REAL known-good " +
                                  $"example of whatever the actual naming convention is).");

            if (_apAppearance != null)
            {
                // Wings are forced visible only when the race's look has a wing tint, so the wing
                // section has something to preview.
                _apAppearance.ForceWingsVisible = _apAvailablePartKinds.Contains("wing");
            }
        }

        /// <summary>
        /// Reads held arrow keys each frame and updates the orbit values; the camera itself is
        /// moved by the pre-cull hook. Time.unscaledDeltaTime keeps the speed independent of
        /// Time.timeScale, so the turntable still turns when the time scale is zero.
        /// </summary>
        private void LateUpdate()
        {
            if (!_apMode)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Left/Right arrows orbit horizontally.
            float yawInput = 0f;
            if (FefKeys.Held(KeyCode.LeftArrow))
            {
                yawInput -= 1f;
            }
            if (FefKeys.Held(KeyCode.RightArrow))
            {
                yawInput += 1f;
            }
            // Example: holding Right for half a second adds 90 × 0.5 = 45° of yaw; holding both
            // arrows cancels out to no change.
            if (yawInput != 0f)
            {
                _apYaw += yawInput * ApRotateDegPerSec * Time.unscaledDeltaTime;
            }

            // Up/Down arrows zoom.
            float zoomInput = 0f;
            // Up moves the camera closer (distance shrinks), and Down moves it away.
            if (FefKeys.Held(KeyCode.UpArrow))
            {
                zoomInput -= 1f;
            }
            if (FefKeys.Held(KeyCode.DownArrow))
            {
                zoomInput += 1f;
            }
            if (zoomInput != 0f)
            {
                // The value is clamped again to 1.5–8 m on every step, so a long hold stops at the
                // limit.
                _apCamDistance = Mathf.Clamp(_apCamDistance + zoomInput * ApZoomMetersPerSec * Time.unscaledDeltaTime,
                    MinApCamDistance, MaxApCamDistance);
            }

            // Retried until a camera exists, since one might not exist yet when the window opened.
            if (_apCamera == null)
            {
                _apCamera = FindActiveCamera();
            }
            // Warns at most once; the flag is reset on each open.
            if (_apCamera == null && !_apCameraWarningLogged)
            {
                _apCameraWarningLogged = true;
                Jotunn.Logger.LogWarning("FenringNPC: rotate preview - no active Camera found " +
                                         "(Camera.main and Camera.allCameras both empty) - the angle is " +
                                         "tracking key presses but there's no camera to orbit.");
            }
        }

        // The camera transform is overridden right before culling, after the game's own camera updates.
        private void HookCameraPreCull()
        {
            // Guarded by _apPreCullHooked so repeated opens never subscribe the handler twice.
            if (_apPreCullHooked)
            {
                return;
            }
            Camera.onPreCull += HandleCameraPreCull;
            _apPreCullHooked = true;
        }

        private void UnhookCameraPreCull()
        {
            if (!_apPreCullHooked)
            {
                return;
            }
            Camera.onPreCull -= HandleCameraPreCull;
            _apPreCullHooked = false;
        }

        /// <summary>
        /// Runs for every camera about to cull, but acts only on the stored preview camera while
        /// the editor is open. It places that camera on a sphere around the pivot and aims it at
        /// the pivot. Because it runs just before culling, after the game's own camera update for
        /// that frame, this placement is what gets rendered.
        /// </summary>
        private void HandleCameraPreCull(Camera cam)
        {
            // Guards an event firing after this component was destroyed.
            if ((UnityEngine.Object)this == null)
            {
                // The cast makes the comparison use Unity's equality, which reports a destroyed
                // component as null; the handler then removes itself from the static event.
                Camera.onPreCull -= HandleCameraPreCull;
                return;
            }
            if (!_apMode || cam == null || cam != _apCamera)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Vector3 pivot = player.transform.position + Vector3.up * ApPivotHeight;
            float yawRad = _apYaw * Mathf.Deg2Rad;
            float pitchRad = _apPitch * Mathf.Deg2Rad;
            float cosPitch = Mathf.Cos(pitchRad);
            // Spherical to Cartesian: yaw 0 and pitch 0 give (0, 0, 1), yaw 90 gives (1, 0, 0),
            // and pitch 30 lifts y to 0.5 while the horizontal part shrinks to about 0.87.
            Vector3 dir = new Vector3(cosPitch * Mathf.Sin(yawRad), Mathf.Sin(pitchRad), cosPitch * Mathf.Cos(yawRad));
            // Example: pivot (0, 1.2, 0), distance 4, yaw 0 and pitch 0 put the camera at (0, 1.2,
            // 4).
            cam.transform.position = pivot + (dir * _apCamDistance);
            cam.transform.LookAt(pivot);
        }

        // Leaves appearance editing: restores the HUD, clears the live-edit overrides and
        // releases the camera.
        private void CloseAppearanceEditing()
        {
            // Clearing _apMode first stops LateUpdate and the pre-cull handler from acting for the
            // editor. Each later step undoes one thing opening did: HUD, forced wings, live-edit
            // overrides, camera reference and the onPreCull subscription.
            _apMode = false;
            SetHudHidden(false);
            // Reset the scroll position a reopen would otherwise inherit.
            _apScroll = Vector2.zero;
            if (_apAppearance != null)
            {
                // Has to run before _apAppearance is set to null below, or nothing would turn the
                // forced wings off.
                _apAppearance.ForceWingsVisible = false;
            }
            PlayerAppearanceCustom.ClearLiveEdit();
            _apAppearance = null;
            _apCamera = null;
            UnhookCameraPreCull();
        }

        // Cancel - restore the player's snapshotted appearance, spend nothing, close.
        private void CancelAppearance()
        {
            // Restores only what the editor wrote straight onto the player (skin, hair colour,
            // hair and beard items); the SetLive* previews are handled by the ClearLiveEdit call
            // in CloseAppearanceEditing.
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.SetSkinColor(new Vector3(_apOrigSkin.r, _apOrigSkin.g, _apOrigSkin.b));
                player.SetHairColor(new Vector3(_apOrigHair.r, _apOrigHair.g, _apOrigHair.b));
                // An empty original hair item is not applied, while a null beard item is applied
                // as an empty string.
                if (!string.IsNullOrEmpty(_apOrigHairItem))
                {
                    player.SetHair(_apOrigHairItem);
                }
                player.SetBeard(_apOrigBeardItem ?? "");
            }
            Jotunn.Logger.LogInfo("FenringNPC: CancelAppearance - reverted preview, no coins spent.");

            // CloseDialog is needed as well: with _apMode false but the dialog still open, OnGUI
            // would go on to draw the normal talk window.
            CloseAppearanceEditing();
            CloseDialog();
        }

        // Finish - the one commit point: pay, then commit every edited value.
        private void FinishAppearance()
        {
            // Without a player nothing can be charged or committed, so the editor and dialog just
            // close.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                CloseAppearanceEditing();
                CloseDialog();
                return;
            }

            // Counted before spending only for the log line; SpendCoins makes its own check.
            int have = CountCoins(player);
            // When coins are short the editor stays open with all edits intact, so the player can
            // cancel, or gather coins and press Finish again.
            if (!SpendCoins(player, ApCost))
            {
                Jotunn.Logger.LogInfo($"FenringNPC: FinishAppearance - not enough gold (have {have}, " +
                                      $"need {ApCost}). Not applying/closing.");
                player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_not_enough_gold")));
                return;
            }

            // Skin and hair overrides are only committed for fairies, so other races keep
            // their own vanilla colours.
            if (Race.IsFairy(player))
            {
                // Hair is committed as base × darkness; e.g. base (0.8, 0.6, 0.4) at darkness 0.5
                // is stored as (0.4, 0.3, 0.2).
                PlayerAppearanceCustom.CommitSkin(player, _apSkin);
                PlayerAppearanceCustom.CommitHair(player, ApplyDarkness(_apHairBase, _apHairDarkness));
            }
            // Ear, wing and tail are committed only when the race's look has them, and their alpha
            // comes from the opacity sliders.
            if (_apAvailablePartKinds.Contains("ear"))
            {
                PlayerAppearanceCustom.CommitEar(player,
                    ApplyDarkness(_apEarBase, _apEarDarkness, _apEarOpacity));
            }
            if (_apAvailablePartKinds.Contains("wing"))
            {
                PlayerAppearanceCustom.CommitWing(player,
                    ApplyDarkness(_apWingBase, _apWingDarkness, _apWingOpacity), _apWingGlow);
            }
            if (_apAvailablePartKinds.Contains("tail"))
            {
                PlayerAppearanceCustom.CommitTail(player, ApplyDarkness(_apTailBase, _apTailDarkness));
            }
            // Every other listed tint has entries in _apPartBase and _apPartDarkness, because
            // OpenAppearanceCustomizer adds to all three collections together.
            foreach (string kind in _apAvailablePartKinds)
            {
                if (kind == "ear" || kind == "wing" || kind == "tail")
                {
                    continue;
                }
                PlayerAppearanceCustom.CommitPartColor(player, kind,
                    ApplyDarkness(_apPartBase[kind], _apPartDarkness[kind]));
            }
            // Every shapeable item has its shape written, whether or not it was edited.
            foreach (KeyValuePair<string, PartShape> s in _apShapes)
            {
                PlayerAppearanceCustom.CommitShape(player, s.Key, FefRaceShape.Format(s.Key, s.Value));
            }
            // Height and beard colour are committed for any race.
            PlayerAppearanceCustom.CommitHeight(player, _apHeight);
            PlayerAppearanceCustom.CommitBeard(player, ApplyDarkness(_apBeardBase, _apBeardDarkness));

            Jotunn.Logger.LogInfo($"FenringNPC: FinishAppearance - spent {ApCost} coins, appearance committed.");
            player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_purchased")));

            CloseAppearanceEditing();
            CloseDialog();
        }

        /// <summary>
        /// Scales RGB by darkness and keeps the base alpha; darkness 1 returns the colour
        /// unchanged, and 0 gives black.
        /// </summary>
        private static Color ApplyDarkness(Color baseColor, float darkness)
        {
            return new Color(baseColor.r * darkness, baseColor.g * darkness, baseColor.b * darkness, baseColor.a);
        }

        /// <summary>
        /// Same scaling, but alpha is replaced; used where an opacity slider owns alpha.
        /// </summary>
        private static Color ApplyDarkness(Color baseColor, float darkness, float alpha)
        {
            return new Color(baseColor.r * darkness, baseColor.g * darkness, baseColor.b * darkness, alpha);
        }

        // Semi-transparent black panel background.
        private static void EnsureApStyles()
        {
            // Built once per process; the flag is set before the texture is made.
            if (s_apStylesReady)
            {
                return;
            }
            s_apStylesReady = true;

            s_apPanelStyle = new GUIStyle(GUI.skin.box);
            // A 1×1 texture stretched as a background gives a flat 75%-opaque black fill; Apply
            // uploads the pixel.
            Texture2D panelTex = new Texture2D(1, 1);
            panelTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.75f));
            panelTex.Apply();
            s_apPanelStyle.normal.background = panelTex;
        }

        // Appearance customization panel - one section per body part, each with its own back
        // button. The camera's orbit/zoom key handling lives in LateUpdate().
        private void DrawAppearanceGUI()
        {
            // Called every GUI pass, but SetHudHidden only touches the HUD when the value changes.
            EnsureApStyles();
            SetHudHidden(true);
            Matrix4x4 ctx = FefImgui.Begin();

            // The panel sits 24 units from the top-left and leaves 24 below. Example with
            // FefImgui.H = 1080: panelH is 1032, the bottom is at 1056, and the footer starts at
            // 964. The scrolled body starts at 44 with height 1032 − 40 − 72 = 920, so it ends
            // exactly where the footer begins.
            float panelH = FefImgui.H - 48f;
            Rect panelRect = new Rect(24f, 24f, 470f, panelH);
            GUI.Box(panelRect, GUIContent.none, FefImgui.Panel);

            // 418 = the 470-wide panel minus 26 units of margin on each side.
            const float contentW = 418f;
            const float footerH = 72f;
            const float titleH = 48f;
            float footerMinY = panelRect.yMax - 20f - footerH;

            // Upper region - only the body scrolls, the footer below stays pinned.
            GUILayout.BeginArea(new Rect(panelRect.x + 26f, panelRect.y + 20f, contentW, panelH - 40f - footerH));
            GUILayout.Label(FefLoc.L(ApSectionTitle(_apSection, _apPartKind)), FefImgui.Title, GUILayout.Height(titleH));
            FefImgui.Divider();
            // No horizontal scrollbar style, only a vertical one; the offset carries over between
            // frames in _apScroll.
            _apScroll = GUILayout.BeginScrollView(_apScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar);
            switch (_apSection)
            {
                case ApSection.Main:
                    DrawApMain();
                    break;
                case ApSection.SkinTone:
                    DrawApSkinTone();
                    break;
                case ApSection.Hair:
                    DrawApHair();
                    break;
                case ApSection.Beard:
                    DrawApBeard();
                    break;
                case ApSection.Ears:
                    DrawApEars();
                    break;
                case ApSection.Wings:
                    DrawApWings();
                    break;
                case ApSection.Tail:
                    DrawApTail();
                    break;
                case ApSection.PartTint:
                    DrawApPartTint();
                    break;
                case ApSection.Body:
                    DrawApBody();
                    break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // --- Fixed footer (outside the scroll area) - Cancel/Finish on every section.
            GUILayout.BeginArea(new Rect(panelRect.x + 26f, footerMinY, contentW, footerH));
            FefImgui.Divider();
            GUILayout.BeginHorizontal();
            // Both buttons close the editor and the dialog, except Finish when coins are short.
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_cancel")), FefImgui.Button,
                    GUILayout.Height(48f), GUILayout.Width(150f)))
            {
                CancelAppearance();
            }
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_finish")), FefImgui.BigButton,
                    GUILayout.Height(48f), GUILayout.ExpandWidth(true)))
            {
                FinishAppearance();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // Right of the left panel, not over it.
            float hintX = panelRect.xMax;
            // The hint spans from the panel's right edge to the right edge of the virtual screen.
            FefImgui.Shadowed(new Rect(hintX, 24f, FefImgui.W - hintX, 34f),
                Localization.instance.Localize("$fairy_fenring_ap_rotate_hint"), FefImgui.Hint);

            FefImgui.End(ctx);
        }

        // Restores the HUD if this component is disabled mid-edit.
        private void OnDisable()
        {
            // If the component is disabled while editing, the HUD comes back and editor mode ends,
            // so LateUpdate and the pre-cull handler stop driving the camera.
            if (_apMode)
            {
                _apMode = false;
                SetHudHidden(false);
            }
        }

        // Hides/shows the HUD root while the appearance editor is open.
        internal static void SetHudHidden(bool hidden)
        {
            // The static flag skips repeat SetActive calls, since DrawAppearanceGUI asks to hide
            // on every GUI pass. It changes before the try, so a later call with the same value is
            // skipped even when no HUD existed; any exception from the HUD lookup is swallowed.
            if (s_hudHidden == hidden)
            {
                return;
            }
            s_hudHidden = hidden;
            try
            {
                if ((UnityEngine.Object)Hud.instance != null && Hud.instance.m_rootObject != null)
                {
                    Hud.instance.m_rootObject.SetActive(!hidden);
                }
            }
            catch { }
        }

        /// <summary>
        /// Header text for the current section: the localized title on Main, the prettified tint
        /// name for PartTint, and a literal "Body" for the body section.
        /// </summary>
        private static string ApSectionTitle(ApSection section, string partKind)
        {
            switch (section)
            {
                case ApSection.SkinTone: return Localization.instance.Localize("$fairy_fenring_ap_skin");
                case ApSection.Hair: return Localization.instance.Localize("$fairy_fenring_ap_hair");
                case ApSection.Beard: return Localization.instance.Localize("$fairy_fenring_ap_beard");
                case ApSection.Ears: return Localization.instance.Localize("$fairy_fenring_ap_ears");
                case ApSection.Wings: return Localization.instance.Localize("$fairy_fenring_ap_wings");
                case ApSection.Tail: return Localization.instance.Localize("$fairy_fenring_ap_tail");
                case ApSection.PartTint: return PrettyPartKindLabel(partKind);
                case ApSection.Body: return "Body";
                default: return Localization.instance.Localize("$fairy_fenring_ap_title");
            }
        }

        /// <summary>
        /// Skin, hair, beard and body are always offered. The other buttons follow the race's tint
        /// list in its order: ear, wing and tail open their own sections, and any other tint opens
        /// PartTint with _apPartKind set to it.
        /// </summary>
        private void DrawApMain()
        {
            GUILayout.BeginVertical(FefImgui.Inset);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_intro")), FefImgui.Body);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_skin")), FefImgui.Button, GUILayout.Height(46f)))
            {
                _apSection = ApSection.SkinTone;
            }
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_hair")), FefImgui.Button, GUILayout.Height(46f)))
            {
                _apSection = ApSection.Hair;
            }
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_beard")), FefImgui.Button, GUILayout.Height(46f)))
            {
                _apSection = ApSection.Beard;
            }
            if (GUILayout.Button(FefLoc.L("Body"), FefImgui.Button, GUILayout.Height(46f)))
            {
                _apSection = ApSection.Body;
            }

            foreach (string kind in _apAvailablePartKinds)
            {
                if (kind == "ear")
                {
                    if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_ears")), FefImgui.Button,
                            GUILayout.Height(46f)))
                    {
                        _apSection = ApSection.Ears;
                    }
                    continue;
                }

                if (kind == "wing")
                {
                    if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_wings")), FefImgui.Button,
                            GUILayout.Height(46f)))
                    {
                        _apSection = ApSection.Wings;
                    }
                    continue;
                }

                if (kind == "tail")
                {
                    if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_tail")), FefImgui.Button,
                            GUILayout.Height(46f)))
                    {
                        _apSection = ApSection.Tail;
                    }
                    continue;
                }

                if (GUILayout.Button(FefLoc.L(PrettyPartKindLabel(kind)), FefImgui.Button, GUILayout.Height(46f)))
                {
                    _apSection = ApSection.PartTint;
                    _apPartKind = kind;
                }
            }
        }

        /// <summary>
        /// Capitalizes the first letter with invariant rules, and null or empty comes back
        /// unchanged. Example: "horn" becomes "Horns" and "tail" becomes "Tail".
        /// </summary>
        private static string PrettyPartKindLabel(string kind)
        {
            if (string.IsNullOrEmpty(kind))
            {
                return kind;
            }
            // Paired parts are shown in the plural.
            string label = char.ToUpperInvariant(kind[0]) + kind.Substring(1);
            if (label == "Horn" || label == "Tusk" || label == "Cuff" || label == "Fin" || label == "Plate" || label == "Crystal")
            {
                label += "s";
            }
            return label;
        }

        private void DrawBackButton()
        {
            // Back changes only the section; edits stay in the working fields until Finish or
            // Cancel.
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_back")), FefImgui.Button, GUILayout.Height(40f), GUILayout.Width(130f)))
            {
                _apSection = ApSection.Main;
            }
        }

        /// <summary>
        /// Skin is previewed by writing straight onto the player every frame, which is why
        /// CancelAppearance resets it from the snapshot.
        /// </summary>
        private void DrawApSkinTone()
        {
            DrawBackButton();
            GUILayout.Space(8f);
            Player player = Player.m_localPlayer;
            _apSkin.r = ApSlider("R", _apSkin.r);
            _apSkin.g = ApSlider("G", _apSkin.g);
            _apSkin.b = ApSlider("B", _apSkin.b);
            // A typed hex replaces all channels at once; skin has no darkness, so it takes effect
            // as typed.
            Color? hx = FefImgui.HexSwatch("skin", _apSkin);
            if (hx.HasValue)
            {
                _apSkin = hx.Value;
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            if (player != null)
            {
                player.SetSkinColor(new Vector3(_apSkin.r, _apSkin.g, _apSkin.b));
            }
        }

        /// <summary>
        /// A style change is applied at once through SetHair and kept only if m_hairItem reads back
        /// the expected name. The colour preview, base × darkness, is written to the player's hair
        /// colour every frame.
        /// </summary>
        private void DrawApHair()
        {
            DrawBackButton();
            GUILayout.Space(8f);

            Player player = Player.m_localPlayer;
            // Example: index 12 becomes "Hair12", formatted with the invariant culture so no
            // locale changes the digits.
            Func<int, string> hairName = (int idx) => HairPrefix + idx.ToString(CultureInfo.InvariantCulture);
            DrawNumericStyleCycler("$fairy_fenring_ap_hairstyle", ref _apHairIndex, MinHairIndex, MaxHairIndex,
                () => player == null ? null : player.m_hairItem,
                hairName,
                delegate(int idx)
                {
                    if (player != null)
                    {
                        player.SetHair(hairName(idx));
                    }
                });

            GUILayout.Space(10f);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            _apHairBase.r = ApSlider("R", _apHairBase.r);
            _apHairBase.g = ApSlider("G", _apHairBase.g);
            _apHairBase.b = ApSlider("B", _apHairBase.b);
            _apHairDarkness = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apHairDarkness);
            Color hairPreview = ApplyDarkness(_apHairBase, _apHairDarkness);
            // The swatch shows the darkened colour; a hex typed there becomes the new base and
            // darkness goes back to 1, so what was typed is exactly what shows.
            Color? hairHx = FefImgui.HexSwatch("hair", hairPreview);
            if (hairHx.HasValue)
            {
                _apHairBase = hairHx.Value;
                _apHairDarkness = 1f;
                hairPreview = hairHx.Value;
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            if (player != null)
            {
                player.SetHairColor(new Vector3(hairPreview.r, hairPreview.g, hairPreview.b));
            }
        }

        /// <summary>
        /// Beard colour goes through SetLiveBeard. When the appearance component reports no
        /// separate beard tint, the beard preview is also written to the hair colour; opening Hair
        /// again writes the hair fields back.
        /// </summary>
        private void DrawApBeard()
        {
            DrawBackButton();
            GUILayout.Space(8f);

            Player player = Player.m_localPlayer;
            Func<int, string> beardName = (int idx) => BeardPrefix + idx.ToString(CultureInfo.InvariantCulture);
            DrawNumericStyleCycler("$fairy_fenring_ap_beardstyle", ref _apBeardIndex, MinBeardIndex, MaxBeardIndex,
                () => player == null ? null : player.m_beardItem,
                beardName,
                delegate(int idx)
                {
                    if (player != null)
                    {
                        player.SetBeard(beardName(idx));
                    }
                });

            GUILayout.Space(10f);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            _apBeardBase.r = ApSlider("R", _apBeardBase.r);
            _apBeardBase.g = ApSlider("G", _apBeardBase.g);
            _apBeardBase.b = ApSlider("B", _apBeardBase.b);
            _apBeardDarkness = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apBeardDarkness);
            Color beardPreview = ApplyDarkness(_apBeardBase, _apBeardDarkness);
            Color? beardHx = FefImgui.HexSwatch("beard", beardPreview);
            if (beardHx.HasValue)
            {
                _apBeardBase = beardHx.Value;
                _apBeardDarkness = 1f;
                beardPreview = beardHx.Value;
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            PlayerAppearanceCustom.SetLiveBeard(beardPreview);
            if (player != null)
            {
                // Without a separate beard tint the beard follows the hair color.
                if (_apAppearance == null || !_apAppearance.BeardTintAvailable)
                {
                    player.SetHairColor(new Vector3(beardPreview.r, beardPreview.g, beardPreview.b));
                }
            }
        }

        /// <summary>
        /// The ear preview combines the darkened base with the opacity slider. The swatch works on
        /// the darkened colour, so a typed hex changes the colour but not the opacity.
        /// </summary>
        private void DrawApEars()
        {
            DrawBackButton();
            GUILayout.Space(8f);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            _apEarBase.r = ApSlider("R", _apEarBase.r);
            _apEarBase.g = ApSlider("G", _apEarBase.g);
            _apEarBase.b = ApSlider("B", _apEarBase.b);
            _apEarDarkness = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apEarDarkness);
            _apEarOpacity = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_opacity"), _apEarOpacity);
            Color? earHx = FefImgui.HexSwatch("ear", ApplyDarkness(_apEarBase, _apEarDarkness));
            if (earHx.HasValue)
            {
                _apEarBase = earHx.Value;
                _apEarDarkness = 1f;
                // alpha still from the slider, as _apEarOpacity already is
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            PlayerAppearanceCustom.SetLiveEar(ApplyDarkness(_apEarBase, _apEarDarkness, _apEarOpacity));
            DrawApShape("ear");
        }

        private void DrawApWings()
        {
            DrawBackButton();
            GUILayout.Space(8f);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            _apWingBase.r = ApSlider("R", _apWingBase.r);
            _apWingBase.g = ApSlider("G", _apWingBase.g);
            _apWingBase.b = ApSlider("B", _apWingBase.b);
            _apWingDarkness = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apWingDarkness);
            _apWingOpacity = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_opacity"), _apWingOpacity);
            // Glow has its own 0–4 range instead of the 0–1 colour slider, shown with two
            // decimals.
            _apWingGlow = FefImgui.Slider(Localization.instance.Localize("$fairy_fenring_ap_glow"),
                _apWingGlow, 0f, 4f, null, "0.00");
            Color? wingHx = FefImgui.HexSwatch("wing", ApplyDarkness(_apWingBase, _apWingDarkness));
            if (wingHx.HasValue)
            {
                _apWingBase = wingHx.Value;
                _apWingDarkness = 1f;
                // alpha still from the slider, as _apWingOpacity already is
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            PlayerAppearanceCustom.SetLiveWing(ApplyDarkness(_apWingBase, _apWingDarkness, _apWingOpacity));
            PlayerAppearanceCustom.SetLiveWingGlow(_apWingGlow);
            DrawApShape("wing");
        }

        private void DrawApTail()
        {
            DrawBackButton();
            GUILayout.Space(8f);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            _apTailBase.r = ApSlider("R", _apTailBase.r);
            _apTailBase.g = ApSlider("G", _apTailBase.g);
            _apTailBase.b = ApSlider("B", _apTailBase.b);
            _apTailDarkness = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apTailDarkness);
            Color? tailHx = FefImgui.HexSwatch("tail", ApplyDarkness(_apTailBase, _apTailDarkness));
            if (tailHx.HasValue)
            {
                _apTailBase = tailHx.Value;
                _apTailDarkness = 1f;
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            PlayerAppearanceCustom.SetLiveTail(ApplyDarkness(_apTailBase, _apTailDarkness));
            DrawApShape("tail");
        }

        /// <summary>
        /// Nothing beyond the back button draws when no generic tint is selected or it has no
        /// colour entry. Color is a struct, so the dictionary value is copied out, edited and
        /// written back; without the write-back the sliders would snap back every frame.
        /// </summary>
        private void DrawApPartTint()
        {
            DrawBackButton();
            GUILayout.Space(8f);
            if (_apPartKind == null || !_apPartBase.ContainsKey(_apPartKind))
            {
                return;
            }
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_ap_color")), FefImgui.Header);
            Color part = _apPartBase[_apPartKind];
            part.r = ApSlider("R", part.r);
            part.g = ApSlider("G", part.g);
            part.b = ApSlider("B", part.b);
            _apPartBase[_apPartKind] = part;
            _apPartDarkness[_apPartKind] = ApSlider(Localization.instance.Localize("$fairy_fenring_ap_darkness"), _apPartDarkness[_apPartKind]);
            Color partPreview = ApplyDarkness(part, _apPartDarkness[_apPartKind]);
            // The swatch id carries a per-tint prefix, so each part kind passes its own id.
            Color? hx = FefImgui.HexSwatch("part_" + _apPartKind, partPreview);
            if (hx.HasValue)
            {
                part = hx.Value;
                _apPartBase[_apPartKind] = part;
                _apPartDarkness[_apPartKind] = 1f;
                partPreview = part;
            }
            GUILayout.Label(FefLoc.L("Click the code to type or paste a hex color, e.g. #A88077. Enter to finish."), FefImgui.Small);
            PlayerAppearanceCustom.SetLivePartColor(_apPartKind, partPreview);
            DrawApShape(_apPartKind);
        }

        // Shape sliders for every item in this tint group.
        private void DrawApShape(string tint)
        {
            // Draws sliders for every shapeable item grouped under the given tint and pushes each
            // shape as a live edit every frame; a tint with no shapeable items draws nothing.
            List<string> kinds;
            if (string.IsNullOrEmpty(tint) || !_apKindsByTint.TryGetValue(tint, out kinds))
            {
                return;
            }

            // Groups with several items get a heading per item; single-item groups keep the
            // plain "Shape" caption.
            foreach (string kind in kinds)
            {
                if (!_apShapes.TryGetValue(kind, out PartShape shape))
                {
                    continue;
                }
                GUILayout.Space(10f);
                GUILayout.Label(kinds.Count > 1 ? FefLoc.L("Shape") + ": " + FefLoc.L(PrettyPartKindLabel(kind))
                    : FefLoc.L("Shape"), FefImgui.Header);
                // Size, length and width use 0.7–1.3. Curl uses 0.4–1.6, while angle uses −25 to
                // 25 and is shown as a whole number.
                shape.Scale = FefImgui.Slider("Size", shape.Scale, 0.7f, 1.3f, null, "0.00");
                // Length/Width/Curl only for items that support them; CurlKind drives the
                // label and range.
                if (FefRaceShape.HasLen(kind))
                {
                    shape.Len = FefImgui.Slider("Length", shape.Len, 0.7f, 1.3f, null, "0.00");
                }
                if (FefRaceShape.HasWid(kind))
                {
                    shape.Wid = FefImgui.Slider("Width", shape.Wid, 0.7f, 1.3f, null, "0.00");
                }
                switch (FefRaceShape.CurlOf(kind))
                {
                    case FefRaceShape.CurlKind.Curl:
                        shape.Curl = FefImgui.Slider("Curl", shape.Curl, 0.4f, 1.6f, null, "0.00");
                        break;
                    case FefRaceShape.CurlKind.Angle:
                        shape.Curl = FefImgui.Slider("Angle", shape.Curl, -25f, 25f, null, "0");
                        break;
                }
                if (GUILayout.Button(FefLoc.L("Reset shape"), FefImgui.Button, GUILayout.Height(40f), GUILayout.Width(200f)))
                {
                    // Reset replaces the local copy with the item's identity shape, and the
                    // write-back below stores it.
                    shape = FefRaceShape.Identity(kind);
                }
                // Written back every frame so slider changes and resets reach _apShapes, which
                // FinishAppearance commits.
                _apShapes[kind] = shape;
                PlayerAppearanceCustom.SetLiveShape(kind, FefRaceShape.Format(kind, shape));
            }
        }

        // Height on top of the race's own size.
        private void DrawApBody()
        {
            // The slider keeps height in 0.85–1.15, Reset returns it to 1, and the value is pushed
            // as a live preview every frame.
            DrawBackButton();
            GUILayout.Space(8f);
            GUILayout.BeginVertical(FefImgui.Inset);
            GUILayout.Label(FefLoc.L("Height on top of your race's own size. Other players see it too."), FefImgui.Body);
            GUILayout.EndVertical();
            GUILayout.Space(8f);
            _apHeight = FefImgui.Slider("Height", _apHeight, 0.85f, 1.15f, null, "0.00");
            if (GUILayout.Button(FefLoc.L("Reset"), FefImgui.Button, GUILayout.Height(40f), GUILayout.Width(200f)))
            {
                _apHeight = 1f;
            }
            PlayerAppearanceCustom.SetLiveHeight(_apHeight);
        }

        /// <summary>
        /// Colour channels, darkness and opacity all share a 0–1 range with two decimals; labels
        /// other than R, G and B pass through unchanged and untinted.
        /// </summary>
        private float ApSlider(string label, float value)
        {
            // Red/green/blue labels tinted to the channel they adjust.
            Color? tint = null;
            string showLabel = label;
            if (label == "R") { tint = new Color(1.0f, 0.45f, 0.40f); showLabel = "Red"; }
            else if (label == "G") { tint = new Color(0.50f, 1.0f, 0.45f); showLabel = "Green"; }
            else if (label == "B") { tint = new Color(0.45f, 0.65f, 1.0f); showLabel = "Blue"; }
            return FefImgui.Slider(showLabel, value, 0f, 1f, tint, "0.00");
        }

        // A "<" / ">" pair around the current style number; shared by hair and beard styles.
        private void DrawNumericStyleCycler(string labelToken, ref int index, int minIndex, int maxIndex,
            Func<string> readCurrent, Func<int, string> formatValue, Action<int> apply)
        {
            // index is passed by ref down to TryStepStyleIndex, so the caller's field changes only
            // when a step is accepted. The middle label formats the index into a localized
            // pattern.
            GUILayout.Label(FefLoc.L(Localization.instance.Localize(labelToken)), FefImgui.Header);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", FefImgui.Button, GUILayout.Width(56f), GUILayout.Height(44f)))
            {
                TryStepStyleIndex(-1, ref index, minIndex, maxIndex, readCurrent, formatValue, apply);
            }
            GUILayout.Label(FefLoc.L(string.Format(CultureInfo.InvariantCulture, Localization.instance.Localize("$fairy_fenring_ap_style_n"), index)), new GUIStyle(FefImgui.Body) { alignment = TextAnchor.MiddleCenter }, GUILayout.ExpandWidth(true), GUILayout.Height(44f));
            if (GUILayout.Button(">", FefImgui.Button, GUILayout.Width(56f), GUILayout.Height(44f)))
            {
                TryStepStyleIndex(1, ref index, minIndex, maxIndex, readCurrent, formatValue, apply);
            }
            GUILayout.EndHorizontal();
        }

        // Steps wrap (max<->min); if the applied style doesn't read back, the previous index
        // is re-applied and kept.
        private void TryStepStyleIndex(int delta, ref int index, int minIndex, int maxIndex,
            Func<string> readCurrent, Func<int, string> formatValue, Action<int> apply)
        {
            // Example with range 1–38: index 38 + 1 = 39 wraps to 1, and index 1 − 1 = 0 wraps to
            // 38.
            int next = index + delta;
            if (next > maxIndex)
            {
                next = minIndex;
            }
            else if (next < minIndex)
            {
                next = maxIndex;
            }

            // Apply, then read back: a style counts as accepted only if the player's item name
            // equals the formatted name exactly.
            apply(next);
            string actual = readCurrent();
            string expected = formatValue(next);
            if (actual == expected)
            {
                index = next;
                return;
            }

            // On rejection the previous style is applied again and index stays where it was.
            apply(index);
            Jotunn.Logger.LogInfo($"FenringNPC: style index {next} (expected \"{expected}\") was not accepted " +
                                  $"(readback=\"{actual}\") - reverted to {index}.");
        }

        /// <summary>
        /// Strips the prefix case-insensitively and parses the rest as an invariant integer.
        /// Examples: "Hair12" gives 12, "hair5" gives 5, "7" gives 7, and "HairX" or an empty
        /// string gives the fallback.
        /// </summary>
        private static int ParseStyleIndex(string raw, string prefix, int fallback)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return fallback;
            }

            string digits = raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? raw.Substring(prefix.Length) : raw;
            return int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Builds the shared GUIStyles once per process from the current GUI.skin, which Unity only
        /// provides inside OnGUI, where this is called.
        /// </summary>
        private static void EnsureStyles()
        {
            if (s_stylesReady)
            {
                return;
            }
            s_stylesReady = true;

            s_windowStyle = new GUIStyle(GUI.skin.window) { fontSize = 22 };
            s_labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, wordWrap = true };
            s_headerStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, wordWrap = true };
            s_buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 18 };
            s_buttonStyle.padding = new RectOffset(12, 12, 10, 10);
        }

        /// <summary>
        /// Works on the shared static flag, so a call on any instance closes whichever dialog is
        /// open.
        /// </summary>
        public void Toggle()
        {
            if (s_dialogOpen)
            {
                CloseDialog();
            }
            else
            {
                OpenDialog();
            }
        }

        /// <summary>
        /// Claims the single drawing slot and blocks game input through Jotunn's GUIManager until
        /// CloseDialog releases it.
        /// </summary>
        private void OpenDialog()
        {
            s_dialogOpen = true;
            s_activeInstance = this;
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Runs on every instance, and all but the active one return right after FefImguiSkin.Use.
        /// Dying or walking out of range while editing goes through CancelAppearance, so previews
        /// are reverted before the dialog closes.
        /// </summary>
        private void OnGUI()
        {
            FefImguiSkin.Use();
            if (s_activeInstance != this)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() ||
                Vector3.Distance(player.transform.position, transform.position) > MaxDialogDistance)
            {
                if (_apMode)
                {
                    CancelAppearance();
                    return;
                }
                CloseDialog();
                return;
            }

            EnsureStyles();

            // Appearance customization path - drawn instead of the regular dialog.
            if (_apMode)
            {
                DrawAppearanceGUI();
                return;
            }

            Matrix4x4 ctx = FefImgui.Begin();
            // Centers a 600×640 window; for a 1920×1080 virtual screen it sits at (660, 220).
            Rect r = new Rect((FefImgui.W - 600f) / 2f, (FefImgui.H - 640f) / 2f, 600f, 640f);
            // Using the instance id as the window id keeps windows from different instances apart.
            GUILayout.Window(GetInstanceID(), r, DrawWindow, GUIContent.none, FefImgui.Panel);
            FefImgui.End(ctx);
        }

        /// <summary>
        /// Shows a coloured line in the dialog for six seconds of game time; it is static, so any
        /// caller can set it, and a later note replaces an earlier one.
        /// </summary>
        internal static void DialogNote(string text, bool good)
        {
            s_note = text;
            s_noteGood = good;
            s_noteUntil = Time.time + 6f;
        }

        private void DrawWindow(int id)
        {
            Player player = Player.m_localPlayer;

            // Name + description in the centered-title card style
            string vendorName = GetComponent<Trader>()?.GetHoverName();
            // Falls back to the localized default name when no Trader is attached or it has no
            // hover name.
            if (string.IsNullOrEmpty(vendorName))
            {
                vendorName = Localization.instance.Localize("$fairy_fenring_name");
            }
            GUILayout.Label(FefLoc.L(vendorName), FefImgui.Title, GUILayout.Height(46f));
            GUILayout.BeginVertical(FefImgui.Inset);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_greeting")), FefImgui.Body);
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_shop_button")), FefImgui.BigButton, GUILayout.Height(50f)))
            {
                // Returning right after opening the shop skips the rest of the layout for a window
                // that is now closed.
                Trader t = GetComponent<Trader>();
                CloseDialog();
                Trader_Interact_VendorKiosk_Patch.TryOpenVendorShop(t, player);
                return;
            }

            FefImgui.Divider();
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_reset_header")), FefImgui.Header);
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_reset_body")), FefImgui.Small);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_reset_button")), FefImgui.Button, GUILayout.Height(44f)))
            {
                TryReset(player);
            }

            FefImgui.Divider();
            GUILayout.Label(FefLoc.L(Localization.instance.Localize("$fairy_fenring_appearance_header")), FefImgui.Header);
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_appearance_button")), FefImgui.Button, GUILayout.Height(44f)))
            {
                OpenAppearanceCustomizer();
            }

            FefImgui.Divider();
            if (GUILayout.Button(FefLoc.L("Bounties (daily work)"), FefImgui.Button, GUILayout.Height(44f)))
            {
                Trader t = GetComponent<Trader>();
                // The board id is the trader's m_name, or "vendor" when no Trader is attached.
                string id2 = t != null ? t.m_name : "vendor";
                CloseDialog();
                FairyBounties.OpenBoard(id2);
                return;
            }

            // Shown only while FefHire.On is true.
            if (FefHire.On && GUILayout.Button(FefLoc.L("Hire a companion"), FefImgui.Button, GUILayout.Height(44f)))
            {
                Trader t = GetComponent<Trader>();
                CloseDialog();
                FefHireWindow.Open(t);
                return;
            }

            if (s_note != null && Time.time < s_noteUntil)
            {
                GUIStyle note = new GUIStyle(FefImgui.Body) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                note.normal.textColor = s_noteGood ? FefImgui.Good : FefImgui.Bad;
                GUILayout.Label(FefLoc.L(s_note), note);
            }
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // The total includes bag coins, since CountCoins adds them.
            GUILayout.Label(FefLoc.L("Your coins: " + (player != null ? CountCoins(player) : 0)), FefImgui.Small, GUILayout.Height(40f));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(FefLoc.L(Localization.instance.Localize("$fairy_fenring_close")), FefImgui.Button, GUILayout.Width(160f), GUILayout.Height(40f)))
            {
                CloseDialog();
            }
            GUILayout.EndHorizontal();

            // Lets the window be dragged by its background.
            GUI.DragWindow();
        }

        // --- Actions / currency ---

        // Combined reset - clears the race/class profile and the feat profile for a flat fee.
        private void TryReset(Player player)
        {
            // A flat fee of 200 coins; on success the reset runs, and both the dialog note and a
            // center message report it.
            const int cost = 200;
            int have = CountCoins(player);
            Jotunn.Logger.LogInfo($"FenringNPC: TryReset clicked - cost={cost} haveCoins={have}.");
            if (!SpendCoins(player, cost))
            {
                Jotunn.Logger.LogInfo($"FenringNPC: TryReset - not enough gold (have {have}, need {cost}). Not applying.");
                player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_not_enough_gold")));
                // The note adds the required amount, e.g. "(200 needed)".
                DialogNote(Localization.instance.Localize("$fairy_fenring_not_enough_gold") + " (" + cost + " needed)", false);
                return;
            }

            CharacterReset.ResetRaceClassFeats(player);
            DialogNote(Localization.instance.Localize("$fairy_fenring_reset_done"), true);

            Jotunn.Logger.LogInfo($"FenringNPC: TryReset - spent {cost} coins, reset race/class/feats. " +
                                  $"IsFairy now={Race.IsFairy(player)}, class now={PlayerClass.Get(player) ?? "(none)"}.");
            player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_reset_done")));
        }

        /// <summary>
        /// Charges opt.GoldCost and calls opt.Apply only after the coins are taken; when spending
        /// fails, nothing is applied.
        /// </summary>
        public static void TryPurchase(Player player, FenringOption opt)
        {
            int have = CountCoins(player);
            Jotunn.Logger.LogInfo($"FenringNPC: TryPurchase \"{opt.Id}\" clicked - cost={opt.GoldCost} haveCoins={have}.");
            if (!SpendCoins(player, opt.GoldCost))
            {
                Jotunn.Logger.LogInfo($"FenringNPC: TryPurchase \"{opt.Id}\" - not enough gold (have {have}, need {opt.GoldCost}). Not applying.");
                player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_not_enough_gold")));
                return;
            }

            opt.Apply(player);
            Jotunn.Logger.LogInfo($"FenringNPC: TryPurchase \"{opt.Id}\" - spent {opt.GoldCost} coins and applied. " +
                                  $"IsFairy now={Race.IsFairy(player)}.");
            player.Message(MessageHud.MessageType.Center, FefLoc.L(Localization.instance.Localize("$fairy_fenring_purchased")));
        }

        /// <summary>
        /// Frees the shared slot and unblocks input; editor state is left alone, and the appearance
        /// paths release it first.
        /// </summary>
        private void CloseDialog()
        {
            s_dialogOpen = false;
            s_activeInstance = null;
            GUIManager.BlockInput(false);
        }

        public static bool IsCoinStack(ItemDrop.ItemData item)
        {
            // Null items and items without a drop prefab are not coins; a match needs the exact
            // prefab name.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == "Coins";
        }

        /// <summary>
        /// Sums every coin stack, then adds the bag's coins. Example: stacks of 30 and 10 plus 100
        /// in the bag give 140. With no inventory the result is 0, and the bag is not consulted.
        /// </summary>
        public static int CountCoins(Player player)
        {
            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return 0;
            }
            int total = 0;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (IsCoinStack(item))
                {
                    total += item.m_stack;
                }
            }
            return total + FairyBagOfHolding.BagCoins(player);
        }

        /// <summary>
        /// Checks the full total first, so a short total removes nothing. Otherwise inventory
        /// stacks are drained in list order, and the rest comes from the bag. Example: 50 due,
        /// stacks 30 and 10, bag 100: it takes 30, then 10, then asks the bag for 10.
        /// </summary>
        public static bool SpendCoins(Player player, int amount)
        {
            Inventory inv = player.GetInventory();
            if (inv == null)
            {
                return false;
            }

            if (CountCoins(player) < amount)
            {
                return false;
            }

            int remaining = amount;
            // ToList gives a separate list to walk while RemoveItem changes the inventory's own
            // items.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
            {
                if (remaining <= 0)
                {
                    break;
                }
                if (!IsCoinStack(item))
                {
                    continue;
                }

                int take = Mathf.Min(item.m_stack, remaining);
                inv.RemoveItem(item, take);
                remaining -= take;
            }

            if (remaining > 0)
            {
                // Fairy Bag of Holding fallback.
                remaining -= FairyBagOfHolding.SpendBagCoins(player, remaining);
            }
            // True once inventory and bag together covered the amount.
            return remaining <= 0;
        }

        // Appearance-customization working state.
        private UnityEngine.Color _apHairBase = UnityEngine.Color.white;
        /// <summary>
        /// Darkness multiplies the base RGB at preview and commit time; the base itself holds the
        /// slider values.
        /// </summary>
        private float _apHairDarkness = 1f;
        private UnityEngine.Color _apBeardBase = UnityEngine.Color.white;
        private float _apBeardDarkness = 1f;

        private UnityEngine.Color _apEarBase = UnityEngine.Color.white;
        private float _apEarDarkness = 1f;
        private float _apEarOpacity = 1f;
        private UnityEngine.Color _apWingBase = UnityEngine.Color.white;
        private float _apWingDarkness = 1f;
        private float _apWingOpacity = 1f;
        /// <summary>
        /// Default glow; OpenAppearanceCustomizer replaces it with the player's value before the
        /// editor is shown.
        /// </summary>
        private float _apWingGlow = 1.4f;

        private UnityEngine.Color _apTailBase = UnityEngine.Color.white;
        private float _apTailDarkness = 1f;

        // Tint groups the current race's look actually has, so the panel only offers those.
        private System.Collections.Generic.List<string> _apAvailablePartKinds = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Base colour and darkness for each generic tint other than ear, wing or tail, filled by
        /// OpenAppearanceCustomizer for each such tint it lists.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, UnityEngine.Color> _apPartBase
            = new System.Collections.Generic.Dictionary<string, UnityEngine.Color>();
        private readonly System.Collections.Generic.Dictionary<string, float> _apPartDarkness
            = new System.Collections.Generic.Dictionary<string, float>();
        // Per-item shape state - and the tint group each item belongs to, so the shape sliders
        // draw under its color section.
        private readonly System.Collections.Generic.Dictionary<string, PartShape> _apShapes
            = new System.Collections.Generic.Dictionary<string, PartShape>();
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> _apKindsByTint
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>();

        /// <summary>
        /// Height multiplier in the 0.85–1.15 range; 1 leaves the race's size unchanged.
        /// </summary>
        private float _apHeight = 1f;

        /// <summary>
        /// Main lists the other sections; PartTint serves every generic tint through _apPartKind,
        /// and Body edits height.
        /// </summary>
        private enum ApSection
        {
            Main,
            SkinTone,
            Hair,
            Beard,
            Ears,
            Wings,
            Tail,
            PartTint,
            Body
        }
    }
}
