/*
 * Gives a fairy-race player ears, a tail and an eye glow. It keeps skin, hair, ear and tail
 * colours matched to the player's stored customisation, and shows glowing wings that fade in and
 * flap while open. Update decides each frame whether the player is a fairy: it attaches the ears,
 * eye light and tail once per fairy period, and removes them and restores the original colours
 * when that ends. LateUpdate runs after animation and places each attachment relative to its bone,
 * blending every offset, rotation and scale between a Large and a Small anchor by the current body
 * scale. It also drives the wing fade, tint and flap angle. For the local player, static debug
 * flags turn on axis gizmos, key-driven live tuning of the anchor values, an on-screen readout in
 * OnGUI and saving of those values to text files, while a camera pre-cull hook reapplies the beard
 * tint before every render.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Cosmetic attachments and tints for the Fairy race. Ears follow the head; wings are a
    /// separate glow-mesh GameObject placed at the spine bone so they can fade with the wing blend.
    /// </summary>
    public class FairyAppearance : MonoBehaviour
    {
        /// <summary>
        /// Static, so one toggle switches ear debugging for every instance. The gizmos, tuning keys
        /// and GUI panel still run only for the local player. When it is false,
        /// EnsureEarDebugGizmos tears down any markers that exist.
        /// </summary>
        public static bool EarDebugEnabled;

        /// <summary>
        /// Static toggle for the wing tuning keys and the wing GUI panel. No wing gizmos are built;
        /// the flag only gates PollWingTuneKeys and the OnGUI wing block.
        /// </summary>
        public static bool WingDebugEnabled;

        /// <summary>
        /// Static toggle for the hips axis gizmo, the tail markers, the tail tuning keys and the
        /// tail GUI panel, handled the same way as the ear flag.
        /// </summary>
        public static bool TailDebugEnabled;

        /// <summary>
        /// When true, the wings show even if FefWingSync reports them closed. They still hide while
        /// a flying wild shape or native wings are shown, because LateUpdate checks those first.
        /// </summary>
        public bool ForceWingsVisible;

        /// <summary>
        /// Set in Awake from the same GameObject. The colour, wing and GUI code read its fields
        /// directly, so a Player is expected alongside this component.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Fetched in Awake and fetched again in LateUpdate while still null, so a FairyFlight
        /// added later is still picked up.
        /// </summary>
        private FairyFlight _flight;
        /// <summary>
        /// Only looked up lazily in LateUpdate; until found, no wild shape counts as flying.
        /// </summary>
        private WildShapeVisual _wildShape;
        /// <summary>
        /// Fetched lazily at the start of LateUpdate. Until then Reduced reads false, and
        /// CurrentScale uses only the Visual child or its 0.7 fallback.
        /// </summary>
        private FairyTraits _traits;

        /// <summary>
        /// Chooses which anchor the tuning keys edit and which one a reset restores: true means the
        /// Small anchor, false the Large one. It is a two-way switch, while the placement itself
        /// blends by the continuous CurrentScale.
        /// </summary>
        private bool Reduced => _traits != null && _traits.Reduced;

        // Size anchors: placements are blended between the Large and Small anchor values by the
        // character's current body scale (see ScaleAcrossSizes/CurrentScale).
        private const float SizeAnchorLarge = 0.945f;

        /// <summary>
        /// With Large at 0.945 and Small at 0.385, the interpolation parameter is 0 at scale 0.945
        /// and 1 at scale 0.385, across a span of 0.56.
        /// </summary>
        private const float SizeAnchorSmall = 0.385f;

        /// <summary>
        /// Prefers the x scale of a child named Visual, then the traits' own scale, then 0.7 when
        /// neither exists. Only the x component is read.
        /// </summary>
        private float CurrentScale
        {
            get
            {
                Transform visual = transform.Find("Visual");
                if (visual != null)
                    return visual.localScale.x;
                return _traits != null ? _traits.CurrentScale : 0.7f;
            }
        }

        /// <summary>
        /// Maps a body scale to a blend between two anchor values without clamping, so scales
        /// outside the anchor range extrapolate. Example: scale 0.7 gives t = (0.7 - 0.945) /
        /// (0.385 - 0.945) = 0.4375, so a Large value of 1 and a Small value of 0.54 yield 0.79875.
        /// Scale 1.0 gives t of about -0.098, slightly past the Large value.
        /// </summary>
        private static Vector3 ScaleAcrossSizes(Vector3 atLarge, Vector3 atSmall, float currentScale)
        {
            float t = (currentScale - SizeAnchorLarge) / (SizeAnchorSmall - SizeAnchorLarge);
            return Vector3.LerpUnclamped(atLarge, atSmall, t);
        }

        /// <summary>
        /// Float overload of the same mapping, used for size factors. Example: the right ear's 1
        /// and 0.46 at scale 0.7 give 1 - 0.54 × 0.4375 = 0.76375.
        /// </summary>
        private static float ScaleAcrossSizes(float atLarge, float atSmall, float currentScale) =>
            Mathf.LerpUnclamped(atLarge, atSmall, (currentScale - SizeAnchorLarge) / (SizeAnchorSmall - SizeAnchorLarge));

        /// <summary>
        /// Created with the component and applied only from the camera pre-cull hook, not from
        /// Update. BeardTintAvailable simply exposes its IsAvailable.
        /// </summary>
        private readonly BeardTintApplier _beardTint = new BeardTintApplier();
        public bool BeardTintAvailable => _beardTint.IsAvailable;

        /// <summary>
        /// Caches the player, the flight component and the Head, Spine2 and Hips bones by
        /// depth-first name search. Any bone left null disables its attachments: no ears or eye
        /// glow without Head, no tail without Hips, and LateUpdate stops before the wing code
        /// without Spine2.
        /// </summary>
        void Awake()
        {
            _player = GetComponent<Player>();
            _flight = GetComponent<FairyFlight>();
            _head = Utils.FindChild(transform, "Head", Utils.IterativeSearchType.DepthFirst);
            _spine = Utils.FindChild(transform, "Spine2", Utils.IterativeSearchType.DepthFirst);
            _hips = Utils.FindChild(transform, "Hips", Utils.IterativeSearchType.DepthFirst);
        }

        /// <summary>
        /// Parameterless constructor; all setup happens in Awake and the field initialisers.
        /// </summary>
        public FairyAppearance()
        {
        }

        /// <summary>
        /// The flag stops a re-enable from subscribing the handler a second time. Camera.onPreCull
        /// is a static event, so a double subscription would run the handler twice per camera.
        /// </summary>
        private void OnEnable()
        {
            if (_beardPreCullHooked) return;
            UnityEngine.Camera.onPreCull += HandleBeardPreCull;
            _beardPreCullHooked = true;
        }

        /// <summary>
        /// Unsubscribes so a disabled component stops tinting; the flag turns a second OnDisable
        /// into a no-op.
        /// </summary>
        private void OnDisable()
        {
            if (!_beardPreCullHooked) return;
            UnityEngine.Camera.onPreCull -= HandleBeardPreCull;
            _beardPreCullHooked = false;
        }

        // Reapply the beard tint immediately before each camera renders.
        private void HandleBeardPreCull(Camera cam)
        {
            // Unity's overloaded equality reports a destroyed component as null, and a static
            // event can still reach such an instance. In that case the handler removes itself
            // instead of using destroyed state.
            if (this == null)
            {
                UnityEngine.Camera.onPreCull -= HandleBeardPreCull;
                return;
            }
            // Runs once for each camera about to render, so every camera sees the tint as it stood
            // just before its own cull.
            _beardTint.Apply(_player);
        }

        /// <summary>
        /// Bones found in Awake. The ears, tail, wings and debug roots follow them in LateUpdate.
        /// </summary>
        private Transform _head, _spine, _hips;
        /// <summary>
        /// _wingCacheFor records which wings instance the cached renderers and flap bones belong
        /// to. When it differs from _wings, LateUpdate rebuilds those caches and forces an
        /// immediate wing colour read.
        /// </summary>
        private GameObject _ears, _wings, _wingCacheFor;
        /// <summary>
        /// The ear renderers are tinted in Update and AttachEars. The first one also lends its
        /// shader to debug markers in MakeDebugMaterial.
        /// </summary>
        private Renderer[] _earRenderers, _wingRenderers;
        /// <summary>
        /// Upper and lower flap bones of each wing, looked up by name. Any that are missing are
        /// simply not rotated.
        /// </summary>
        private Transform _wingLU, _wingLL, _wingRU, _wingRL;
        /// <summary>
        /// Next Time.time at which the wing colour and glow are read again; reads are throttled to
        /// one per 0.25 s.
        /// </summary>
        private float _nextWingColorRead;
        /// <summary>
        /// Custom wing colour, or null when none is set. With null, the emission uses
        /// FairyVfx.EyeGlow and the base colour and alpha multiplier are not written.
        /// </summary>
        private Color? _wingCustom;
        private float _wingGlowCached;
        /// <summary>
        /// One property block shared by every instance and created on first use. It is refilled
        /// from each renderer before the wing values are set and written back.
        /// </summary>
        private static MaterialPropertyBlock s_wingBlock;
        /// <summary>
        /// Shader property IDs are resolved once, so the per-frame writes avoid string lookups.
        /// </summary>
        private static readonly int s_idEmission = Shader.PropertyToID("_EmissionColor");
        private static readonly int s_idColor = Shader.PropertyToID("_Color");
        private static readonly int s_idAlphaMul = Shader.PropertyToID("_AlphaMultiplier");
        private Light _eyeLight;
        private GameObject _tail;
        /// <summary>
        /// _wingBlend runs from 0 (hidden) to 1 (fully open) at 4 per second. _flapPhase is a
        /// running angle in radians fed to Sin.
        /// </summary>
        private float _wingBlend, _flapPhase;
        private Renderer _tailRenderer;
        /// <summary>
        /// _fairyVisualActive remembers whether the last Update saw a fairy, so the leaving branch
        /// runs once per transition. _appearanceApplied gates the one-time attachment, and
        /// _hipsWarningLogged limits the missing-bone warning to a single log line.
        /// </summary>
        private bool _fairyVisualActive, _appearanceApplied, _hipsWarningLogged;
        private bool _beardPreCullHooked;

        /// <summary>
        /// Colours are read again every 0.25 s. _colorsDirty marks that a fresh read still has to
        /// be pushed to the ear and tail materials.
        /// </summary>
        private float _nextColorRead;
        private Vector3 _skinVec, _hairVec;
        private Color _earColor, _tailColor;
        private bool _colorsDirty;

        // Ear transforms and their authored poses, captured at attach time.
        private Transform _earLTransform, _earRTransform;
        /// <summary>
        /// Local poses of EarL and EarR as instantiated, with the separation already added.
        /// LateUpdate builds each frame's pose from these rather than from the current pose, so
        /// nothing accumulates.
        /// </summary>
        private Vector3 _earLBasePos, _earRBasePos;
        private Quaternion _earRBaseRot = Quaternion.identity;
        private Vector3 _earRBaseScale = Vector3.one;
        private Quaternion _earLBaseRot = Quaternion.identity;
        private Vector3 _earLBaseScale = Vector3.one;

        // Debug markers for verifying bone axes, anchor placement, and authored mesh pivot.
        private GameObject _earDebugRoot;
        /// <summary>
        /// Cleared in AttachEars so EnsureEarDebugGizmos builds fresh markers on a new ears
        /// instance.
        /// </summary>
        private GameObject _earAnchorMarker, _earLMarker, _earRMarker;
        /// <summary>
        /// Children of _earDebugRoot; destroying the root removes them, so teardown only nulls
        /// these fields.
        /// </summary>
        private GameObject _originMarker, _axisArmX, _axisArmY, _axisArmZ;

        private GameObject _tailDebugRoot;
        /// <summary>
        /// Children of _tailDebugRoot, torn down the same way as the head axis markers.
        /// </summary>
        private GameObject _tailOriginMarker, _tailAxisArmX, _tailAxisArmY, _tailAxisArmZ;
        /// <summary>
        /// Children of the tail instance, cleared in AttachTail so a new tail gets new markers.
        /// </summary>
        private GameObject _tailAnchorMarker, _tailTipMarker;

        /// <summary>
        /// Built lazily inside OnGUI and reused. The label style is changed per line and left bold
        /// at the end of each panel.
        /// </summary>
        private GUIStyle _earTuneLabelStyle, _earTuneBoxStyle;

        // Ear baselines
        private const float EarBaselineScale = 1.04f;
        private const float EarBaselineSeparation = -0.015f;
        /// <summary>
        /// Right-ear size factors at the Large and Small anchors, multiplied onto EarR's authored
        /// scale.
        /// </summary>
        private const float EarRightBaselineScaleLarge = 1f;
        private const float EarRightBaselineScaleSmall = 0.46f;
        /// <summary>
        /// The left ear's Small scale only seeds and resets the live value. The Large value of 1,
        /// with zero offset and rotation, leaves EarL at its authored pose at scale 0.945.
        /// </summary>
        private const float EarLeftBaselineScaleSmall = 0.44f;
        private const float EarLeftBaselineScaleLarge = 1f;

        /// <summary>
        /// Applied to the whole ears root every frame. Position is taken in the character root's
        /// space, and rotation in degrees is applied on top of the head bone's rotation.
        /// </summary>
        private static readonly Vector3 EarBaselineOffset = new Vector3(-0.005f, 0.025f, 0.01f);
        private static readonly Vector3 EarBaselineRotation = new Vector3(6f, 8f, -7f);
        /// <summary>
        /// Right-ear anchors. No tuning key changes them; they are only written as reference lines
        /// in the saved ear file.
        /// </summary>
        private static readonly Vector3 EarRightBaselineOffsetLarge = new Vector3(-0.005f, 0.01f, 0f);
        private static readonly Vector3 EarRightBaselineRotationLarge = new Vector3(21f, 19f, 24f);
        private static readonly Vector3 EarRightBaselineOffsetSmall = new Vector3(-0.01f, -0.045f, -0.045f);
        private static readonly Vector3 EarRightBaselineRotationSmall = new Vector3(21f, 19f, 24f);
        /// <summary>
        /// Left-ear Small-anchor values. They seed the live nudge fields below and are what the ear
        /// reset key restores.
        /// </summary>
        private static readonly Vector3 EarLeftBaselineOffsetSmall = new Vector3(-0.005f, -0.045f, 0.04f);
        private static readonly Vector3 EarLeftBaselineRotationSmall = new Vector3(21f, 7f, 5f);
        /// <summary>
        /// All zero, so at the Large anchor the left ear adds no offset or rotation.
        /// </summary>
        private static readonly Vector3 EarLeftBaselineOffsetLarge = Vector3.zero;
        private static readonly Vector3 EarLeftBaselineRotationLarge = Vector3.zero;

        // Live ear tuning: the left ear's Small (Reduced) anchor is adjustable; the right ear is locked.
        private int _earTuneIndex;

        /// <summary>
        /// Live Small-anchor values for the left ear. LateUpdate blends from the zero Large anchor
        /// toward these, so edits show fully only at scale 0.385 and partly in between: at scale
        /// 0.7, 43.75 percent of each nudge.
        /// </summary>
        private Vector3 _earLTuneOffset = EarLeftBaselineOffsetSmall;

        private Vector3 _earLTuneRotation = EarLeftBaselineRotationSmall;

        private float _earLTuneScale = EarLeftBaselineScaleSmall;

        /// <summary>
        /// Cycle order of the ear tuning key. _earTuneIndex indexes this array and wraps after the
        /// seventh entry.
        /// </summary>
        private static readonly EarTuneProperty[] EarTuneOrder =
        {
            EarTuneProperty.OffsetX, EarTuneProperty.OffsetY, EarTuneProperty.OffsetZ,
            EarTuneProperty.PitchX, EarTuneProperty.YawY, EarTuneProperty.RollZ, EarTuneProperty.Scale
        };

        // Wing baselines and live tuning
        private const float WingFlapMaxOpenDefault = -17f;
        /// <summary>
        /// Flap angle bounds in degrees about the wing bones' local Y. By default the flap swings
        /// between -64 (closed) and -17 (open), and the right wing uses the negated angle.
        /// </summary>
        private const float WingFlapMaxCloseDefault = -64f;
        /// <summary>
        /// Wing size factors at the Large and Small anchors; the live copies below start from
        /// these.
        /// </summary>
        private const float WingScaleLarge = 1f;
        private const float WingScaleSmall = 0.54f;

        /// <summary>
        /// Wing offsets are rotated into Spine2's frame rather than passed through the character
        /// root's TransformVector, so the root's scale does not stretch them.
        /// </summary>
        private static readonly Vector3 WingOffsetLarge = new Vector3(0f, 0.14f, -0.11f);
        private static readonly Vector3 WingOffsetSmall = new Vector3(0f, 0.095f, -0.045f);
        private static readonly Vector3 WingRotationLarge = Vector3.zero;
        private static readonly Vector3 WingRotationSmall = Vector3.zero;

        /// <summary>
        /// Live wing values: flap bounds shared by both anchors, then an offset, rotation and scale
        /// per anchor. Reduced decides which anchor the keys change.
        /// </summary>
        private int _wingTuneIndex;
        private float _wingFlapMaxOpen = WingFlapMaxOpenDefault;
        private float _wingFlapMaxClose = WingFlapMaxCloseDefault;
        private Vector3 _wingTuneOffsetLarge = WingOffsetLarge;
        private Vector3 _wingTuneRotationLarge = WingRotationLarge;
        private float _wingTuneScaleLarge = WingScaleLarge;
        private Vector3 _wingTuneOffsetSmall = WingOffsetSmall;
        private Vector3 _wingTuneRotationSmall = WingRotationSmall;
        private float _wingTuneScaleSmall = WingScaleSmall;

        /// <summary>
        /// MaxOpen and MaxClose come first in the cycle, followed by the seven placement
        /// properties, nine entries in all.
        /// </summary>
        private static readonly WingTuneProperty[] WingTuneOrder =
        {
            WingTuneProperty.MaxOpen, WingTuneProperty.MaxClose,
            WingTuneProperty.OffsetX, WingTuneProperty.OffsetY, WingTuneProperty.OffsetZ,
            WingTuneProperty.PitchX, WingTuneProperty.YawY, WingTuneProperty.RollZ, WingTuneProperty.Scale
        };

        // Tail baselines and live tuning
        private const float TailBaselineScaleLarge = 1.3f;
        /// <summary>
        /// Tail size factors. At scale 0.7 they blend to 1.3 - 0.74 × 0.4375 = 0.97625.
        /// </summary>
        private const float TailBaselineScaleSmall = 0.56f;

        /// <summary>
        /// Tail offsets go through the character root's TransformVector like the ears. Both anchors
        /// share one rotation, so by default only offset and scale differ by size.
        /// </summary>
        private static readonly Vector3 TailBaselineOffsetLarge = new Vector3(0.02f, 0.06f, -0.105f);
        private static readonly Vector3 TailBaselineRotationLarge = new Vector3(-129f, -2f, 16f);
        private static readonly Vector3 TailBaselineOffsetSmall = new Vector3(0.03f, 0.05f, -0.035f);
        private static readonly Vector3 TailBaselineRotationSmall = new Vector3(-129f, -2f, 16f);

        /// <summary>
        /// Live per-anchor tail values, initialised from the baselines and changed by the tail
        /// keys.
        /// </summary>
        private int _tailTuneIndex;
        private Vector3 _tailTuneOffsetLarge = TailBaselineOffsetLarge;
        private Vector3 _tailTuneRotationLarge = TailBaselineRotationLarge;
        private float _tailTuneScaleLarge = TailBaselineScaleLarge;
        private Vector3 _tailTuneOffsetSmall = TailBaselineOffsetSmall;
        private Vector3 _tailTuneRotationSmall = TailBaselineRotationSmall;
        private float _tailTuneScaleSmall = TailBaselineScaleSmall;

        /// <summary>
        /// Same seven-step cycle as the ears.
        /// </summary>
        private static readonly TailTuneProperty[] TailTuneOrder =
        {
            TailTuneProperty.OffsetX, TailTuneProperty.OffsetY, TailTuneProperty.OffsetZ,
            TailTuneProperty.PitchX, TailTuneProperty.YawY, TailTuneProperty.RollZ, TailTuneProperty.Scale
        };

        /// <summary>
        /// Each save overwrites its file with File.WriteAllText; a failure is caught and reported
        /// by the save method.
        /// </summary>
        private const string EarTuneOutputPath = "F:\\Valheim Mod\\eartune_output.txt";
        private const string WingTuneOutputPath = "F:\\Valheim Mod\\wingtune_output.txt";
        private const string TailTuneOutputPath = "F:\\Valheim Mod\\tailtune_output.txt";

        /// <summary>
        /// Runs a two-state switch each frame. While the player is a fairy, colours are refreshed
        /// and applied and, for the local player, the debug tools are polled. On the frame the
        /// player stops being a fairy, colours are restored and attachments removed. Attachment
        /// happens at the end, once per fairy period.
        /// </summary>
        void Update()
        {
            // Checked every frame, so a race change takes effect on the next Update.
            bool fairy = Race.IsFairy(_player);
            if (fairy)
            {
                // Only the local player runs the debug tools, so other players' fairies never get
                // gizmos or key handling.
                bool localPlayer = _player == Player.m_localPlayer;
                // The first fairy frame forces a read, so colours are right at once instead of
                // after up to 0.25 s.
                if (!_fairyVisualActive || Time.time >= _nextColorRead)
                {
                    _nextColorRead = Time.time + 0.25f;
                    Color skin = PlayerAppearanceCustom.GetSkinColor(_player);
                    Color hair = PlayerAppearanceCustom.GetHairColor(_player);
                    // Only RGB goes into the vectors, because the player's colour fields are
                    // Vector3 and alpha is dropped.
                    _skinVec = new Vector3(skin.r, skin.g, skin.b);
                    _hairVec = new Vector3(hair.r, hair.g, hair.b);
                    _earColor = PlayerAppearanceCustom.GetEarColor(_player);
                    _tailColor = PlayerAppearanceCustom.GetTailColor(_player);
                    _colorsDirty = true;
                }

                // Set only when different, so SetSkinColor is not called every frame. A different
                // value found here is replaced again on each frame for as long as the player is a
                // fairy.
                if (_player.m_skinColor != _skinVec)
                    _player.SetSkinColor(_skinVec);

                if (_player.m_hairColor != _hairVec)
                    _player.SetHairColor(_hairVec);

                // Ear and tail materials are written only after a fresh read. On the first fairy
                // frame the renderers are still null, so the attach methods tint them directly
                // instead.
                if (_earRenderers != null && _colorsDirty)
                    foreach (Renderer r in _earRenderers)
                        if (r != null) r.material.color = _earColor;

                if (_tailRenderer != null && _colorsDirty)
                    _tailRenderer.material.color = _tailColor;
                // Cleared unconditionally, so a read that arrived while the renderers were missing
                // is not replayed later.
                _colorsDirty = false;

                // Debug gizmos and live tuning keys (local player only)
                if (localPlayer)
                {
                    // Each helper checks its own debug flag, so these calls do little when
                    // debugging is off. The ear and tail gizmo helpers also remove their markers
                    // once their flag turns off.
                    EnsureEarDebugGizmos();
                    PollEarTuneKeys();
                    UpdateEarTuneHighlight();
                    PollWingTuneKeys();
                    EnsureTailDebugGizmos();
                    PollTailTuneKeys();
                    UpdateTailTuneHighlight();
                }

                _fairyVisualActive = true;
            }
            else if (_fairyVisualActive)
            {
                // This player just stopped being a fairy: restore the original colors and drop
                // this mod's attachments.
                _player.SetSkinColor(Race.GetOriginalSkinColor(_player));
                // The originals come from Race, so colours applied while a fairy are discarded on
                // leaving.
                _player.SetHairColor(Race.GetOriginalHairColor(_player));
                // Also clears _appearanceApplied, so becoming a fairy again reattaches everything.
                RemoveFairyFeatures();
                _fairyVisualActive = false;
            }

            // Non-fairies stop here; everything below only attaches.
            if (!fairy)
                return;

            // The ears, eye glow and tail are attached once per fairy period. Without this flag a
            // new Light would be added every frame.
            if (_appearanceApplied) return;

            // If the bundle, a prefab or a bone is missing, these methods return early, but the
            // flag below is still set. They are then not tried again until the player leaves and
            // re-enters fairy form.
            AttachEars();
            AttachEyeGlow();
            AttachTail();
            _appearanceApplied = true;
        }

        /// <summary>
        /// Instantiates the FairyEars prefab under the character root, snaps it to the head once,
        /// tints its renderers and captures the authored EarL and EarR poses. LateUpdate
        /// repositions the root every frame after this.
        /// </summary>
        void AttachEars()
        {
            if (_head == null) return;
            AssetBundle bundle = FairyVfx.Bundle;
            if (bundle == null) return;
            // A missing asset logs a warning and leaves _ears null, which turns off every ear step
            // in LateUpdate and the ear GUI panel.
            var prefab = bundle.LoadAsset<GameObject>("FairyEars");
            if (prefab == null) { Jotunn.Logger.LogWarning("FairyAppearance: \"FairyEars\" isn't in the \"fairyrace\" AssetBundle yet - skipping ear attachment until it's built."); return; }
            // Parented to the character root rather than the head bone. LateUpdate copies the head
            // pose onto it each frame.
            _ears = Instantiate(prefab, transform);
            _ears.transform.SetPositionAndRotation(_head.position, _head.rotation);
            _ears.transform.localScale = Vector3.one;
            // Every renderer in the prefab is tinted, and the array is kept for Update and
            // MakeDebugMaterial.
            _earRenderers = _ears.GetComponentsInChildren<Renderer>();
            foreach (Renderer r in _earRenderers)
                r.material.color = PlayerAppearanceCustom.GetEarColor(_player);

            // Markers from a previous ears instance are dropped from these fields so new ones are
            // built on this instance.
            _earAnchorMarker = null;
            _earLMarker = null;
            _earRMarker = null;

            _earLTransform = _ears.transform.Find("EarL");
            _earRTransform = _ears.transform.Find("EarR");
            // Missing children fall back to identity values, and the matching LateUpdate block is
            // skipped for them.
            _earLBasePos = _earLTransform != null ? _earLTransform.localPosition : Vector3.zero;
            _earRBasePos = _earRTransform != null ? _earRTransform.localPosition : Vector3.zero;
            _earRBaseRot = _earRTransform != null ? _earRTransform.localRotation : Quaternion.identity;
            _earRBaseScale = _earRTransform != null ? _earRTransform.localScale : Vector3.one;
            _earLBaseRot = _earLTransform != null ? _earLTransform.localRotation : Quaternion.identity;
            _earLBaseScale = _earLTransform != null ? _earLTransform.localScale : Vector3.one;

            // Push the two ears apart along the head's Z axis.
            _earLBasePos += new Vector3(0f, 0f, -EarBaselineSeparation);
            // With a separation of -0.015, EarL moves +0.015 and EarR -0.015 along the ears root's
            // local Z, 0.03 apart in total.
            _earRBasePos += new Vector3(0f, 0f, EarBaselineSeparation);
        }

        /// <summary>
        /// Adds a shadowless point light parented to the head bone at local (0, 0.04, 0.12), so it
        /// follows animation without per-frame code. LateUpdate raises its intensity from 0.6
        /// toward 1.4 as the wings open.
        /// </summary>
        void AttachEyeGlow()
        {
            if (_head == null) return;
            var glow = new GameObject("FairyEyeGlow");
            glow.transform.SetParent(_head, false);
            glow.transform.localPosition = new Vector3(0f, 0.04f, 0.12f);
            _eyeLight = glow.AddComponent<Light>();
            _eyeLight.type = LightType.Point;
            _eyeLight.color = FairyVfx.EyeGlow;
            _eyeLight.range = 0.9f;
            _eyeLight.intensity = 0.6f;
            _eyeLight.shadows = LightShadows.None;
        }

        /// <summary>
        /// Same pattern as AttachEars for the FairyTail prefab at the Hips bone; only the first
        /// renderer found is tinted.
        /// </summary>
        void AttachTail()
        {
            if (_hips == null)
            {
                // The flag keeps this from logging every time AttachTail runs. It is never reset,
                // so the warning appears once per component.
                if (!_hipsWarningLogged)
                {
                    Jotunn.Logger.LogWarning("FairyAppearance: could not find a bone named \"Hips\" on this rig - the tail will not attach. \"Hips\" is a first guess at this rig's bone name (by analogy with \"Head\"/\"Spine2\", which both matched exactly) - if this warning persists, the real name will need to be found some other way, e.g. by logging every bone under the player's Animator/Transform hierarchy once.");
                    _hipsWarningLogged = true;
                }
                return;
            }
            AssetBundle bundle = FairyVfx.Bundle;
            if (bundle == null) return;
            var prefab = bundle.LoadAsset<GameObject>("FairyTail");
            if (prefab == null) { Jotunn.Logger.LogWarning("FairyAppearance: \"FairyTail\" isn't in the \"fairyrace\" AssetBundle yet - skipping tail attachment until it's built."); return; }
            // Placed at the hips once; LateUpdate then applies the blended offset, rotation and
            // scale every frame.
            _tail = Instantiate(prefab, transform);
            _tail.transform.SetPositionAndRotation(_hips.position, _hips.rotation);
            _tail.transform.localScale = Vector3.one;
            _tailRenderer = _tail.GetComponentInChildren<Renderer>();
            if (_tailRenderer != null)
                _tailRenderer.material.color = PlayerAppearanceCustom.GetTailColor(_player);

            _tailAnchorMarker = null;
            _tailTipMarker = null;
        }

        /// <summary>
        /// Destroys the ears, the eye light's GameObject and the tail, and drops the cached
        /// references to them. It then removes both gizmo sets and allows attachment to run again.
        /// </summary>
        void RemoveFairyFeatures()
        {
            // Clearing _earLTransform and _earRTransform too keeps LateUpdate and the gizmo
            // builder from using children of the destroyed ears.
            if (_ears != null) { Destroy(_ears); _ears = null; _earRenderers = null; _earLTransform = null; _earRTransform = null; }
            if (_eyeLight != null) { Destroy(_eyeLight.gameObject); _eyeLight = null; }
            if (_tail != null) { Destroy(_tail); _tail = null; _tailRenderer = null; }
            RemoveEarDebugGizmos();
            RemoveTailDebugGizmos();
            _appearanceApplied = false;
        }

        /// <summary>
        /// While the flag is on, builds whatever gizmos are missing each frame: the head axes once
        /// the head exists and the anchor markers once ears exist. Turning the flag on before the
        /// ears load still gets their markers later.
        /// </summary>
        private void EnsureEarDebugGizmos()
        {
            if (!EarDebugEnabled)
            {
                RemoveEarDebugGizmos();
                return;
            }
            if (_head != null && _earDebugRoot == null)
                BuildHeadAxisGizmo();
            if (_ears != null && _earAnchorMarker == null)
                BuildEarAnchorGizmo();
        }

        /// <summary>
        /// Axes are colour-coded red X, green Y and blue Z. The root is parented to the character
        /// root, and LateUpdate copies the head pose onto it.
        /// </summary>
        private void BuildHeadAxisGizmo()
        {
            Material green = MakeDebugMaterial(AxisYColor);
            Material red = MakeDebugMaterial(AxisXColor);
            Material blue = MakeDebugMaterial(AxisZColor);

            _earDebugRoot = new GameObject("FairyEarDebug_HeadAxes");
            _earDebugRoot.transform.SetParent(transform, false);
            _earDebugRoot.transform.localScale = Vector3.one;
            _earDebugRoot.transform.SetPositionAndRotation(_head.position, _head.rotation);

            Transform root = _earDebugRoot.transform;
            // Each arm is 0.15 long and centred at 0.075, so it starts at the bone origin and
            // points along the positive axis.
            _originMarker = MakeMarker(PrimitiveType.Sphere, root, Vector3.zero, Vector3.one * 0.035f, green, "Origin (head bone position)");
            _axisArmX = MakeMarker(PrimitiveType.Cube, root, new Vector3(0.075f, 0f, 0f), new Vector3(0.15f, 0.015f, 0.015f), red, "Axis +X (head.right)");
            _axisArmY = MakeMarker(PrimitiveType.Cube, root, new Vector3(0f, 0.075f, 0f), new Vector3(0.015f, 0.15f, 0.015f), green, "Axis +Y (head.up)");
            _axisArmZ = MakeMarker(PrimitiveType.Cube, root, new Vector3(0f, 0f, 0.075f), new Vector3(0.015f, 0.015f, 0.15f), blue, "Axis +Z (head.forward - this is left/right, see round 7)");
        }

        private void BuildEarAnchorGizmo()
        {
            Material anchorMat = MakeDebugMaterial(AnchorColor);
            Material pivotMat = MakeDebugMaterial(PivotColor);

            // These markers are children of the ears root and of EarL and EarR, so they move with
            // the ears without any per-frame code.
            _earAnchorMarker = MakeMarker(PrimitiveType.Cube, _ears.transform, Vector3.zero, Vector3.one * 0.05f, anchorMat, "Ear anchor (_ears transform - copied from head every LateUpdate)");
            if (_earLTransform != null)
                _earLMarker = MakeMarker(PrimitiveType.Sphere, _earLTransform, Vector3.zero, Vector3.one * 0.02f, pivotMat, "EarL mesh pivot");
            if (_earRTransform != null)
                _earRMarker = MakeMarker(PrimitiveType.Sphere, _earRTransform, Vector3.zero, Vector3.one * 0.02f, pivotMat, "EarR mesh pivot");
        }

        /// <summary>
        /// Each destroy is guarded, so this can run every frame while the flag is off without doing
        /// anything beyond the checks.
        /// </summary>
        private void RemoveEarDebugGizmos()
        {
            // Destroying the root takes the origin and axis markers with it, so those fields only
            // need nulling.
            if (_earDebugRoot != null) { Destroy(_earDebugRoot); _earDebugRoot = null; }
            _originMarker = null;
            _axisArmX = null;
            _axisArmY = null;
            _axisArmZ = null;
            // Anchor and pivot markers live under the ears, not the debug root, so they are
            // destroyed one by one.
            if (_earAnchorMarker != null) { Destroy(_earAnchorMarker); _earAnchorMarker = null; }
            if (_earLMarker != null) { Destroy(_earLMarker); _earLMarker = null; }
            if (_earRMarker != null) { Destroy(_earRMarker); _earRMarker = null; }
        }

        /// <summary>
        /// Tail counterpart of EnsureEarDebugGizmos, keyed on the Hips bone and the tail instance.
        /// </summary>
        private void EnsureTailDebugGizmos()
        {
            if (!TailDebugEnabled)
            {
                RemoveTailDebugGizmos();
                return;
            }
            if (_hips != null && _tailDebugRoot == null)
                BuildHipsAxisGizmo();
            if (_tail != null && _tailAnchorMarker == null)
                BuildTailAnchorGizmo();
        }

        /// <summary>
        /// Same axis gizmo as the head version, placed at the Hips bone and followed in LateUpdate.
        /// </summary>
        private void BuildHipsAxisGizmo()
        {
            Material green = MakeDebugMaterial(AxisYColor);
            Material red = MakeDebugMaterial(AxisXColor);
            Material blue = MakeDebugMaterial(AxisZColor);

            _tailDebugRoot = new GameObject("FairyTailDebug_HipsAxes");
            _tailDebugRoot.transform.SetParent(transform, false);
            _tailDebugRoot.transform.localScale = Vector3.one;
            _tailDebugRoot.transform.SetPositionAndRotation(_hips.position, _hips.rotation);

            Transform root = _tailDebugRoot.transform;
            _tailOriginMarker = MakeMarker(PrimitiveType.Sphere, root, Vector3.zero, Vector3.one * 0.035f, green, "Origin (Hips bone position)");
            _tailAxisArmX = MakeMarker(PrimitiveType.Cube, root, new Vector3(0.075f, 0f, 0f), new Vector3(0.15f, 0.015f, 0.015f), red, "Axis +X (Hips.right)");
            _tailAxisArmY = MakeMarker(PrimitiveType.Cube, root, new Vector3(0f, 0.075f, 0f), new Vector3(0.015f, 0.15f, 0.015f), green, "Axis +Y (Hips.up)");
            _tailAxisArmZ = MakeMarker(PrimitiveType.Cube, root, new Vector3(0f, 0f, 0.075f), new Vector3(0.015f, 0.015f, 0.15f), blue, "Axis +Z (Hips.forward)");
        }

        private void BuildTailAnchorGizmo()
        {
            Material anchorMat = MakeDebugMaterial(AnchorColor);
            Material pivotMat = MakeDebugMaterial(PivotColor);

            _tailAnchorMarker = MakeMarker(PrimitiveType.Cube, _tail.transform, Vector3.zero, Vector3.one * 0.05f, anchorMat, "Tail anchor (_tail transform - copied from Hips every LateUpdate)");
            // The tip sphere sits 0.5 along the tail's local Y and, as a child, scales with the
            // tail.
            _tailTipMarker = MakeMarker(PrimitiveType.Sphere, _tail.transform, new Vector3(0f, 0.5f, 0f), Vector3.one * 0.03f, pivotMat, "Tail tip (approximate, authored mesh length)");
        }

        private void RemoveTailDebugGizmos()
        {
            if (_tailDebugRoot != null) { Destroy(_tailDebugRoot); _tailDebugRoot = null; }
            _tailOriginMarker = null;
            _tailAxisArmX = null;
            _tailAxisArmY = null;
            _tailAxisArmZ = null;
            if (_tailAnchorMarker != null) { Destroy(_tailAnchorMarker); _tailAnchorMarker = null; }
            if (_tailTipMarker != null) { Destroy(_tailTipMarker); _tailTipMarker = null; }
        }

        // ---- Ear tuning ----

        private void PollEarTuneKeys()
        {
            // Ear keys do nothing unless ear debugging is on, even for the local player.
            if (!EarDebugEnabled) return;

            // Only each configured shortcut's MainKey is passed to FefKeys.Down.
            if (FefKeys.Down(FairyRacePlugin.EarTuneCycleKey.Value.MainKey))
            {
                // Wraps from the last entry (Scale, index 6) back to OffsetX.
                _earTuneIndex = (_earTuneIndex + 1) % EarTuneOrder.Length;
                PrintEarTuneState("now adjusting");
            }

            // The step is taken after any cycle, so pressing cycle and adjust on one frame changes
            // the newly selected property. If decrease and increase both fire on one frame they
            // cancel, apart from the scale floor.
            float step = CurrentEarTuneStep();
            if (FefKeys.Down(FairyRacePlugin.EarTuneDecreaseKey.Value.MainKey))
            {
                AdjustCurrentEarTuneProperty(-step);
                PrintEarTuneState("adjusted");
            }
            if (FefKeys.Down(FairyRacePlugin.EarTuneIncreaseKey.Value.MainKey))
            {
                AdjustCurrentEarTuneProperty(step);
                PrintEarTuneState("adjusted");
            }

            // Restores only the left ear's Small-anchor values; the current property selection is
            // kept.
            if (FefKeys.Down(FairyRacePlugin.EarTuneResetKey.Value.MainKey))
            {
                _earLTuneOffset = EarLeftBaselineOffsetSmall;
                _earLTuneRotation = EarLeftBaselineRotationSmall;
                _earLTuneScale = EarLeftBaselineScaleSmall;
                Console.instance?.Print(FefLoc.L("eartune: reset - left ear's live nudge (Reduced-mode only) cleared back to its saved baseline. Right ear is locked in both size modes and unaffected."));
                Jotunn.Logger.LogInfo("[EarTune] reset (left ear only)");
            }

            if (FefKeys.Down(FairyRacePlugin.EarTuneSaveKey.Value.MainKey))
                SaveEarTuneToFile();
        }

        /// <summary>
        /// Rotations step by 1 degree, scale by 0.02, and the three offsets by 0.005 units.
        /// </summary>
        private float CurrentEarTuneStep()
        {
            switch (EarTuneOrder[_earTuneIndex])
            {
                case EarTuneProperty.PitchX:
                case EarTuneProperty.YawY:
                case EarTuneProperty.RollZ:
                    return 1f;
                case EarTuneProperty.Scale:
                    return 0.02f;
                default:
                    return 0.005f;
            }
        }

        /// <summary>
        /// Adds the signed step to the selected left-ear component. Scale is floored at 0.05, so
        /// from 0.06 a decrease gives 0.05 rather than 0.04.
        /// </summary>
        private void AdjustCurrentEarTuneProperty(float delta)
        {
            switch (EarTuneOrder[_earTuneIndex])
            {
                case EarTuneProperty.OffsetX: _earLTuneOffset.x += delta; break;
                case EarTuneProperty.OffsetY: _earLTuneOffset.y += delta; break;
                case EarTuneProperty.OffsetZ: _earLTuneOffset.z += delta; break;
                case EarTuneProperty.PitchX: _earLTuneRotation.x += delta; break;
                case EarTuneProperty.YawY: _earLTuneRotation.y += delta; break;
                case EarTuneProperty.RollZ: _earLTuneRotation.z += delta; break;
                case EarTuneProperty.Scale: _earLTuneScale = Mathf.Max(0.05f, _earLTuneScale + delta); break;
            }
        }

        /// <summary>
        /// Mirrors the switch above; the default branch covers Scale.
        /// </summary>
        private float CurrentEarTuneValue()
        {
            switch (EarTuneOrder[_earTuneIndex])
            {
                case EarTuneProperty.OffsetX: return _earLTuneOffset.x;
                case EarTuneProperty.OffsetY: return _earLTuneOffset.y;
                case EarTuneProperty.OffsetZ: return _earLTuneOffset.z;
                case EarTuneProperty.PitchX: return _earLTuneRotation.x;
                case EarTuneProperty.YawY: return _earLTuneRotation.y;
                case EarTuneProperty.RollZ: return _earLTuneRotation.z;
                default: return _earLTuneScale;
            }
        }

        /// <summary>
        /// Formats the whole left-ear state with the invariant culture, so decimals use a dot. It
        /// reads Reduced to say whether the values apply at the current size.
        /// </summary>
        private void PrintEarTuneState(string verb)
        {
            EarTuneProperty prop = EarTuneOrder[_earTuneIndex];
            string line = string.Format(CultureInfo.InvariantCulture,
                "eartune (LEFT EAR, REDUCED-MODE ONLY - right is locked in both sizes): {0} {1} = {2:0.000}  |  offset=({3:0.000}, {4:0.000}, {5:0.000}) rot(pitch,yaw,roll)=({6:0.0}, {7:0.0}, {8:0.0}) scale={9:0.00}  |  currently {10}",
                verb, prop, CurrentEarTuneValue(),
                _earLTuneOffset.x, _earLTuneOffset.y, _earLTuneOffset.z,
                _earLTuneRotation.x, _earLTuneRotation.y, _earLTuneRotation.z,
                _earLTuneScale,
                Reduced ? "applying (Reduced)" : "NOT applying (Normal size)");
            // The null-conditional skips the console print when no console instance exists; the
            // log line is written either way.
            Console.instance?.Print(FefLoc.L(line));
            Jotunn.Logger.LogInfo("[EarTune] " + line);
        }

        /// <summary>
        /// Highlights in white the gizmo part that matches the selected property: the X arm for
        /// OffsetX and PitchX, Y for OffsetY and YawY, Z for OffsetZ and RollZ, and the origin
        /// sphere for Scale.
        /// </summary>
        private void UpdateEarTuneHighlight()
        {
            if (!EarDebugEnabled) return;

            EarTuneProperty prop = EarTuneOrder[_earTuneIndex];
            SetMarkerColor(_axisArmX, AxisXColor, prop == EarTuneProperty.OffsetX || prop == EarTuneProperty.PitchX);
            SetMarkerColor(_axisArmY, AxisYColor, prop == EarTuneProperty.OffsetY || prop == EarTuneProperty.YawY);
            SetMarkerColor(_axisArmZ, AxisZColor, prop == EarTuneProperty.OffsetZ || prop == EarTuneProperty.RollZ);
            SetMarkerColor(_originMarker, AxisYColor, prop == EarTuneProperty.Scale);
            // The right pivot is always drawn grey and the left pivot always in the highlight
            // colour, showing which ear the keys edit.
            SetMarkerColor(_earRMarker, LockedColor, false);
            SetMarkerColor(_earLMarker, PivotColor, true);
        }

        /// <summary>
        /// Skips markers not built yet and renderers without a material, so it can run before the
        /// gizmos exist.
        /// </summary>
        private static void SetMarkerColor(GameObject marker, Color normalColor, bool highlighted)
        {
            if (marker == null) return;
            Renderer r = marker.GetComponent<Renderer>();
            if (r == null || r.material == null) return;
            r.material.color = highlighted ? HighlightColor : normalColor;
        }

        /// <summary>
        /// Writes the live left-ear values and the fixed right-ear anchors as key=value lines with
        /// '#' comment lines. It then reports success or the exception message to the console and
        /// the log.
        /// </summary>
        private void SaveEarTuneToFile()
        {
            try
            {
                // Argument 0 is the timestamp and 1 to 7 are the left ear's live values. 8 to 14
                // and 15 to 21 are the right ear's Large and Small constants. The invariant
                // culture keeps decimal points regardless of system locale.
                string text = string.Format(CultureInfo.InvariantCulture,
                    "# FairyEars live tuning - captured {0:yyyy-MM-dd HH:mm:ss}\r\n" +
                    "# LEFT EAR ONLY, SMALL (REDUCED) ANCHOR ONLY - the live nudge below is\r\n" +
                    "# one of the two interpolation anchors (see FairyAppearance.\r\n" +
                    "# ScaleAcrossSizes/CurrentScale) - actual in-game placement blends\r\n" +
                    "# this with the fixed Large-anchor identity by current body scale.\r\n" +
                    "# Right ear is LOCKED in BOTH anchors (see frozen baselines below,\r\n" +
                    "# not live-adjustable).\r\n" +
                    "OffsetX={1:0.0000}\r\n" +
                    "OffsetY={2:0.0000}\r\n" +
                    "OffsetZ={3:0.0000}\r\n" +
                    "PitchX={4:0.0}\r\n" +
                    "YawY={5:0.0}\r\n" +
                    "RollZ={6:0.0}\r\n" +
                    "Scale={7:0.0000}\r\n" +
                    "\r\n" +
                    "# --- reference only: frozen right ear, Large (Enlarged) anchor ---\r\n" +
                    "LockedRightLargeOffsetX={8:0.0000}\r\n" +
                    "LockedRightLargeOffsetY={9:0.0000}\r\n" +
                    "LockedRightLargeOffsetZ={10:0.0000}\r\n" +
                    "LockedRightLargePitchX={11:0.0}\r\n" +
                    "LockedRightLargeYawY={12:0.0}\r\n" +
                    "LockedRightLargeRollZ={13:0.0}\r\n" +
                    "LockedRightLargeScale={14:0.0000}\r\n" +
                    "\r\n" +
                    "# --- reference only: frozen right ear, Small (Reduced) anchor ---\r\n" +
                    "LockedRightSmallOffsetX={15:0.0000}\r\n" +
                    "LockedRightSmallOffsetY={16:0.0000}\r\n" +
                    "LockedRightSmallOffsetZ={17:0.0000}\r\n" +
                    "LockedRightSmallPitchX={18:0.0}\r\n" +
                    "LockedRightSmallYawY={19:0.0}\r\n" +
                    "LockedRightSmallRollZ={20:0.0}\r\n" +
                    "LockedRightSmallScale={21:0.0000}\r\n",
                    DateTime.Now,
                    _earLTuneOffset.x, _earLTuneOffset.y, _earLTuneOffset.z,
                    _earLTuneRotation.x, _earLTuneRotation.y, _earLTuneRotation.z,
                    _earLTuneScale,
                    EarRightBaselineOffsetLarge.x, EarRightBaselineOffsetLarge.y, EarRightBaselineOffsetLarge.z,
                    EarRightBaselineRotationLarge.x, EarRightBaselineRotationLarge.y, EarRightBaselineRotationLarge.z,
                    EarRightBaselineScaleLarge,
                    EarRightBaselineOffsetSmall.x, EarRightBaselineOffsetSmall.y, EarRightBaselineOffsetSmall.z,
                    EarRightBaselineRotationSmall.x, EarRightBaselineRotationSmall.y, EarRightBaselineRotationSmall.z,
                    EarRightBaselineScaleSmall);
                File.WriteAllText(EarTuneOutputPath, text);
                string msg = "eartune: saved to " + EarTuneOutputPath;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogInfo("[EarTune] " + msg);
            }
            catch (Exception ex)
            {
                // Any exception from formatting or writing ends here; only its message is shown,
                // and nothing is retried.
                string msg = "eartune: FAILED to save - " + ex.Message;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogWarning("[EarTune] " + msg);
            }
        }

        // ---- Wing tuning ----

        private void PollWingTuneKeys()
        {
            // Wing keys need only WingDebugEnabled; they do not depend on any gizmo.
            if (!WingDebugEnabled) return;

            if (FefKeys.Down(FairyRacePlugin.WingTuneCycleKey.Value.MainKey))
            {
                _wingTuneIndex = (_wingTuneIndex + 1) % WingTuneOrder.Length;
                PrintWingTuneState("now adjusting");
            }

            // As with the ears, the step follows any cycle made on the same frame.
            float step = CurrentWingTuneStep();
            if (FefKeys.Down(FairyRacePlugin.WingTuneDecreaseKey.Value.MainKey))
            {
                AdjustCurrentWingTuneProperty(-step);
                PrintWingTuneState("adjusted");
            }
            if (FefKeys.Down(FairyRacePlugin.WingTuneIncreaseKey.Value.MainKey))
            {
                AdjustCurrentWingTuneProperty(step);
                PrintWingTuneState("adjusted");
            }

            // Flap bounds are always reset. Placement values are reset only for the anchor Reduced
            // selects, leaving the other anchor's edits intact.
            if (FefKeys.Down(FairyRacePlugin.WingTuneResetKey.Value.MainKey))
            {
                _wingFlapMaxOpen = WingFlapMaxOpenDefault;
                _wingFlapMaxClose = WingFlapMaxCloseDefault;
                if (Reduced)
                {
                    _wingTuneOffsetSmall = WingOffsetSmall;
                    _wingTuneRotationSmall = WingRotationSmall;
                    _wingTuneScaleSmall = WingScaleSmall;
                }
                else
                {
                    _wingTuneOffsetLarge = WingOffsetLarge;
                    _wingTuneRotationLarge = WingRotationLarge;
                    _wingTuneScaleLarge = WingScaleLarge;
                }
                string msg = "wingtune: reset - flap angles back to baked default; offset/rotation/scale back to the " + (Reduced ? "SMALL (Reduced)" : "LARGE (Enlarged)") + " anchor's saved baseline.";
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogInfo("[WingTune] reset");
            }

            if (FefKeys.Down(FairyRacePlugin.WingTuneSaveKey.Value.MainKey))
                SaveWingTuneToFile();
        }

        /// <summary>
        /// Flap bounds and rotations move 1 degree per press, scale 0.02 and offsets 0.005.
        /// </summary>
        private float CurrentWingTuneStep()
        {
            switch (WingTuneOrder[_wingTuneIndex])
            {
                case WingTuneProperty.MaxOpen:
                case WingTuneProperty.MaxClose:
                case WingTuneProperty.PitchX:
                case WingTuneProperty.YawY:
                case WingTuneProperty.RollZ:
                    return 1f;
                case WingTuneProperty.Scale:
                    return 0.02f;
                default:
                    return 0.005f;
            }
        }

        /// <summary>
        /// Reduced is read once, so every branch writes the same anchor. MaxOpen and MaxClose
        /// ignore it because they apply at every size.
        /// </summary>
        private void AdjustCurrentWingTuneProperty(float delta)
        {
            bool small = Reduced;
            switch (WingTuneOrder[_wingTuneIndex])
            {
                case WingTuneProperty.MaxOpen: _wingFlapMaxOpen += delta; break;
                case WingTuneProperty.MaxClose: _wingFlapMaxClose += delta; break;
                case WingTuneProperty.OffsetX:
                    if (small) _wingTuneOffsetSmall.x += delta; else _wingTuneOffsetLarge.x += delta;
                    break;
                case WingTuneProperty.OffsetY:
                    if (small) _wingTuneOffsetSmall.y += delta; else _wingTuneOffsetLarge.y += delta;
                    break;
                case WingTuneProperty.OffsetZ:
                    if (small) _wingTuneOffsetSmall.z += delta; else _wingTuneOffsetLarge.z += delta;
                    break;
                case WingTuneProperty.PitchX:
                    if (small) _wingTuneRotationSmall.x += delta; else _wingTuneRotationLarge.x += delta;
                    break;
                case WingTuneProperty.YawY:
                    if (small) _wingTuneRotationSmall.y += delta; else _wingTuneRotationLarge.y += delta;
                    break;
                case WingTuneProperty.RollZ:
                    if (small) _wingTuneRotationSmall.z += delta; else _wingTuneRotationLarge.z += delta;
                    break;
                case WingTuneProperty.Scale:
                    // Each anchor's scale has the same 0.05 floor as the ears.
                    if (small) _wingTuneScaleSmall = Mathf.Max(0.05f, _wingTuneScaleSmall + delta);
                    else _wingTuneScaleLarge = Mathf.Max(0.05f, _wingTuneScaleLarge + delta);
                    break;
            }
        }

        /// <summary>
        /// Reads the selected property from the anchor the keys currently edit.
        /// </summary>
        private float CurrentWingTuneValue()
        {
            bool small = Reduced;
            switch (WingTuneOrder[_wingTuneIndex])
            {
                case WingTuneProperty.MaxOpen: return _wingFlapMaxOpen;
                case WingTuneProperty.MaxClose: return _wingFlapMaxClose;
                case WingTuneProperty.OffsetX: return small ? _wingTuneOffsetSmall.x : _wingTuneOffsetLarge.x;
                case WingTuneProperty.OffsetY: return small ? _wingTuneOffsetSmall.y : _wingTuneOffsetLarge.y;
                case WingTuneProperty.OffsetZ: return small ? _wingTuneOffsetSmall.z : _wingTuneOffsetLarge.z;
                case WingTuneProperty.PitchX: return small ? _wingTuneRotationSmall.x : _wingTuneRotationLarge.x;
                case WingTuneProperty.YawY: return small ? _wingTuneRotationSmall.y : _wingTuneRotationLarge.y;
                case WingTuneProperty.RollZ: return small ? _wingTuneRotationSmall.z : _wingTuneRotationLarge.z;
                default: return small ? _wingTuneScaleSmall : _wingTuneScaleLarge;
            }
        }

        /// <summary>
        /// Prints both anchors every time, so the untouched anchor stays visible while the other is
        /// edited.
        /// </summary>
        private void PrintWingTuneState(string verb)
        {
            WingTuneProperty prop = WingTuneOrder[_wingTuneIndex];
            bool small = Reduced;
            // Argument 0 names the anchor being edited and 1 to 3 are the verb, property and
            // value. 4 and 5 are the flap bounds, 6 to 12 the Large anchor and 13 to 19 the Small
            // anchor.
            string line = string.Format(CultureInfo.InvariantCulture,
                "wingtune (editing {0} anchor): {1} {2} = {3:0.000}  |  MaxOpen={4:0.0} MaxClose={5:0.0}  |  Large anchor offset=({6:0.000}, {7:0.000}, {8:0.000}) rot=({9:0.0}, {10:0.0}, {11:0.0}) scale={12:0.00}  |  Small anchor offset=({13:0.000}, {14:0.000}, {15:0.000}) rot=({16:0.0}, {17:0.0}, {18:0.0}) scale={19:0.00}  |  actual placement is interpolated between these two by current body scale",
                small ? "SMALL (Reduced)" : "LARGE (Enlarged)", verb, prop, CurrentWingTuneValue(),
                _wingFlapMaxOpen, _wingFlapMaxClose,
                _wingTuneOffsetLarge.x, _wingTuneOffsetLarge.y, _wingTuneOffsetLarge.z,
                _wingTuneRotationLarge.x, _wingTuneRotationLarge.y, _wingTuneRotationLarge.z,
                _wingTuneScaleLarge,
                _wingTuneOffsetSmall.x, _wingTuneOffsetSmall.y, _wingTuneOffsetSmall.z,
                _wingTuneRotationSmall.x, _wingTuneRotationSmall.y, _wingTuneRotationSmall.z,
                _wingTuneScaleSmall);
            Console.instance?.Print(FefLoc.L(line));
            Jotunn.Logger.LogInfo("[WingTune] " + line);
        }

        /// <summary>
        /// Saves the flap bounds and both anchors in full, because placement needs both; argument 3
        /// records which anchor was being edited.
        /// </summary>
        private void SaveWingTuneToFile()
        {
            try
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "# FairyWings live tuning - captured {0:yyyy-MM-dd HH:mm:ss}\r\n" +
                    "# MaxOpen/MaxClose are the flap angle's upper/lower bounds in\r\n" +
                    "# degrees - NOT size-dependent (same at every body scale).\r\n" +
                    "MaxOpen={1:0.0}\r\n" +
                    "MaxClose={2:0.0}\r\n" +
                    "\r\n" +
                    "# Both size anchors below are saved every time (not just whichever\r\n" +
                    "# one you were just editing, currently: {3}) - the real in-game\r\n" +
                    "# placement is a continuous interpolation between them driven by the\r\n" +
                    "# character's actual body scale, so both are needed to reproduce it.\r\n" +
                    "# Pitch/Yaw/Roll (added 2026-09-23) compensate for Spine2's own bone\r\n" +
                    "# axis convention now that the wings track its live rotation - see\r\n" +
                    "# WingRotationLarge/Small's comment in FairyAppearance.cs.\r\n" +
                    "LargeOffsetX={4:0.0000}\r\n" +
                    "LargeOffsetY={5:0.0000}\r\n" +
                    "LargeOffsetZ={6:0.0000}\r\n" +
                    "LargePitchX={7:0.0}\r\n" +
                    "LargeYawY={8:0.0}\r\n" +
                    "LargeRollZ={9:0.0}\r\n" +
                    "LargeScale={10:0.0000}\r\n" +
                    "SmallOffsetX={11:0.0000}\r\n" +
                    "SmallOffsetY={12:0.0000}\r\n" +
                    "SmallOffsetZ={13:0.0000}\r\n" +
                    "SmallPitchX={14:0.0}\r\n" +
                    "SmallYawY={15:0.0}\r\n" +
                    "SmallRollZ={16:0.0}\r\n" +
                    "SmallScale={17:0.0000}\r\n",
                    DateTime.Now,
                    _wingFlapMaxOpen, _wingFlapMaxClose,
                    Reduced ? "SMALL (Reduced)" : "LARGE (Enlarged)",
                    _wingTuneOffsetLarge.x, _wingTuneOffsetLarge.y, _wingTuneOffsetLarge.z,
                    _wingTuneRotationLarge.x, _wingTuneRotationLarge.y, _wingTuneRotationLarge.z,
                    _wingTuneScaleLarge,
                    _wingTuneOffsetSmall.x, _wingTuneOffsetSmall.y, _wingTuneOffsetSmall.z,
                    _wingTuneRotationSmall.x, _wingTuneRotationSmall.y, _wingTuneRotationSmall.z,
                    _wingTuneScaleSmall);
                File.WriteAllText(WingTuneOutputPath, text);
                string msg = "wingtune: saved to " + WingTuneOutputPath;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogInfo("[WingTune] " + msg);
            }
            catch (Exception ex)
            {
                string msg = "wingtune: FAILED to save - " + ex.Message;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogWarning("[WingTune] " + msg);
            }
        }

        // ---- Tail tuning ----

        private void PollTailTuneKeys()
        {
            // Tail keys need only TailDebugEnabled; the tail gizmos are handled separately in
            // EnsureTailDebugGizmos.
            if (!TailDebugEnabled) return;

            if (FefKeys.Down(FairyRacePlugin.TailTuneCycleKey.Value.MainKey))
            {
                _tailTuneIndex = (_tailTuneIndex + 1) % TailTuneOrder.Length;
                PrintTailTuneState("now adjusting");
            }

            // As with the ears, the step follows any cycle made on the same frame.
            float step = CurrentTailTuneStep();
            if (FefKeys.Down(FairyRacePlugin.TailTuneDecreaseKey.Value.MainKey))
            {
                AdjustCurrentTailTuneProperty(-step);
                PrintTailTuneState("adjusted");
            }
            if (FefKeys.Down(FairyRacePlugin.TailTuneIncreaseKey.Value.MainKey))
            {
                AdjustCurrentTailTuneProperty(step);
                PrintTailTuneState("adjusted");
            }

            if (FefKeys.Down(FairyRacePlugin.TailTuneResetKey.Value.MainKey))
            {
                // Only the anchor Reduced selects is restored; the other anchor's edits stay.
                if (Reduced)
                {
                    _tailTuneOffsetSmall = TailBaselineOffsetSmall;
                    _tailTuneRotationSmall = TailBaselineRotationSmall;
                    _tailTuneScaleSmall = TailBaselineScaleSmall;
                }
                else
                {
                    _tailTuneOffsetLarge = TailBaselineOffsetLarge;
                    _tailTuneRotationLarge = TailBaselineRotationLarge;
                    _tailTuneScaleLarge = TailBaselineScaleLarge;
                }
                string msg = "tailtune: reset - offset/rotation/scale cleared back to the confirmed baked default for the " + (Reduced ? "SMALL (Reduced)" : "LARGE (Enlarged)") + " anchor.";
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogInfo("[TailTune] reset");
            }

            if (FefKeys.Down(FairyRacePlugin.TailTuneSaveKey.Value.MainKey))
                SaveTailTuneToFile();
        }

        /// <summary>
        /// Same step sizes as the ear tuning.
        /// </summary>
        private float CurrentTailTuneStep()
        {
            switch (TailTuneOrder[_tailTuneIndex])
            {
                case TailTuneProperty.PitchX:
                case TailTuneProperty.YawY:
                case TailTuneProperty.RollZ:
                    return 1f;
                case TailTuneProperty.Scale:
                    return 0.02f;
                default:
                    return 0.005f;
            }
        }

        /// <summary>
        /// Writes the selected component of the anchor Reduced picks; scale is floored at 0.05.
        /// </summary>
        private void AdjustCurrentTailTuneProperty(float delta)
        {
            bool small = Reduced;
            switch (TailTuneOrder[_tailTuneIndex])
            {
                case TailTuneProperty.OffsetX:
                    if (small) _tailTuneOffsetSmall.x += delta; else _tailTuneOffsetLarge.x += delta;
                    break;
                case TailTuneProperty.OffsetY:
                    if (small) _tailTuneOffsetSmall.y += delta; else _tailTuneOffsetLarge.y += delta;
                    break;
                case TailTuneProperty.OffsetZ:
                    if (small) _tailTuneOffsetSmall.z += delta; else _tailTuneOffsetLarge.z += delta;
                    break;
                case TailTuneProperty.PitchX:
                    if (small) _tailTuneRotationSmall.x += delta; else _tailTuneRotationLarge.x += delta;
                    break;
                case TailTuneProperty.YawY:
                    if (small) _tailTuneRotationSmall.y += delta; else _tailTuneRotationLarge.y += delta;
                    break;
                case TailTuneProperty.RollZ:
                    if (small) _tailTuneRotationSmall.z += delta; else _tailTuneRotationLarge.z += delta;
                    break;
                case TailTuneProperty.Scale:
                    if (small) _tailTuneScaleSmall = Mathf.Max(0.05f, _tailTuneScaleSmall + delta);
                    else _tailTuneScaleLarge = Mathf.Max(0.05f, _tailTuneScaleLarge + delta);
                    break;
            }
        }

        /// <summary>
        /// Reads the selected property from the anchor the keys currently edit.
        /// </summary>
        private float CurrentTailTuneValue()
        {
            bool small = Reduced;
            switch (TailTuneOrder[_tailTuneIndex])
            {
                case TailTuneProperty.OffsetX: return small ? _tailTuneOffsetSmall.x : _tailTuneOffsetLarge.x;
                case TailTuneProperty.OffsetY: return small ? _tailTuneOffsetSmall.y : _tailTuneOffsetLarge.y;
                case TailTuneProperty.OffsetZ: return small ? _tailTuneOffsetSmall.z : _tailTuneOffsetLarge.z;
                case TailTuneProperty.PitchX: return small ? _tailTuneRotationSmall.x : _tailTuneRotationLarge.x;
                case TailTuneProperty.YawY: return small ? _tailTuneRotationSmall.y : _tailTuneRotationLarge.y;
                case TailTuneProperty.RollZ: return small ? _tailTuneRotationSmall.z : _tailTuneRotationLarge.z;
                default: return small ? _tailTuneScaleSmall : _tailTuneScaleLarge;
            }
        }

        /// <summary>
        /// Unlike the wing print, this shows only the anchor being edited. Its name is argument 10,
        /// placed at the start of the format string.
        /// </summary>
        private void PrintTailTuneState(string verb)
        {
            TailTuneProperty prop = TailTuneOrder[_tailTuneIndex];
            bool small = Reduced;
            string line = string.Format(CultureInfo.InvariantCulture,
                "tailtune (editing {10} anchor): {0} {1} = {2:0.000}  |  offset=({3:0.000}, {4:0.000}, {5:0.000}) rot(pitch,yaw,roll)=({6:0.0}, {7:0.0}, {8:0.0}) scale={9:0.00}  |  actual placement is interpolated between the Large and Small anchors by body scale",
                verb, prop, CurrentTailTuneValue(),
                small ? _tailTuneOffsetSmall.x : _tailTuneOffsetLarge.x,
                small ? _tailTuneOffsetSmall.y : _tailTuneOffsetLarge.y,
                small ? _tailTuneOffsetSmall.z : _tailTuneOffsetLarge.z,
                small ? _tailTuneRotationSmall.x : _tailTuneRotationLarge.x,
                small ? _tailTuneRotationSmall.y : _tailTuneRotationLarge.y,
                small ? _tailTuneRotationSmall.z : _tailTuneRotationLarge.z,
                small ? _tailTuneScaleSmall : _tailTuneScaleLarge,
                small ? "SMALL (Reduced)" : "LARGE (Enlarged)");
            Console.instance?.Print(FefLoc.L(line));
            Jotunn.Logger.LogInfo("[TailTune] " + line);
        }

        /// <summary>
        /// Same axis highlighting as the ears, on the hips gizmo; there are no pivot markers to
        /// recolour here.
        /// </summary>
        private void UpdateTailTuneHighlight()
        {
            if (!TailDebugEnabled) return;

            TailTuneProperty prop = TailTuneOrder[_tailTuneIndex];
            SetMarkerColor(_tailAxisArmX, AxisXColor, prop == TailTuneProperty.OffsetX || prop == TailTuneProperty.PitchX);
            SetMarkerColor(_tailAxisArmY, AxisYColor, prop == TailTuneProperty.OffsetY || prop == TailTuneProperty.YawY);
            SetMarkerColor(_tailAxisArmZ, AxisZColor, prop == TailTuneProperty.OffsetZ || prop == TailTuneProperty.RollZ);
            SetMarkerColor(_tailOriginMarker, AxisYColor, prop == TailTuneProperty.Scale);
        }

        /// <summary>
        /// Saves both tail anchors; argument 1 names the anchor that was being edited.
        /// </summary>
        private void SaveTailTuneToFile()
        {
            try
            {
                string text = string.Format(CultureInfo.InvariantCulture,
                    "# FairyTail live tuning - captured {0:yyyy-MM-dd HH:mm:ss}\r\n" +
                    "# Both size anchors below are saved every time (not just whichever\r\n" +
                    "# one you were just editing, currently: {1}) - the real in-game\r\n" +
                    "# placement is a continuous interpolation between them driven by the\r\n" +
                    "# character's actual body scale, so both are needed to reproduce it.\r\n" +
                    "LargeOffsetX={2:0.0000}\r\n" +
                    "LargeOffsetY={3:0.0000}\r\n" +
                    "LargeOffsetZ={4:0.0000}\r\n" +
                    "LargePitchX={5:0.0}\r\n" +
                    "LargeYawY={6:0.0}\r\n" +
                    "LargeRollZ={7:0.0}\r\n" +
                    "LargeScale={8:0.0000}\r\n" +
                    "SmallOffsetX={9:0.0000}\r\n" +
                    "SmallOffsetY={10:0.0000}\r\n" +
                    "SmallOffsetZ={11:0.0000}\r\n" +
                    "SmallPitchX={12:0.0}\r\n" +
                    "SmallYawY={13:0.0}\r\n" +
                    "SmallRollZ={14:0.0}\r\n" +
                    "SmallScale={15:0.0000}\r\n",
                    DateTime.Now,
                    Reduced ? "SMALL (Reduced)" : "LARGE (Enlarged)",
                    _tailTuneOffsetLarge.x, _tailTuneOffsetLarge.y, _tailTuneOffsetLarge.z,
                    _tailTuneRotationLarge.x, _tailTuneRotationLarge.y, _tailTuneRotationLarge.z,
                    _tailTuneScaleLarge,
                    _tailTuneOffsetSmall.x, _tailTuneOffsetSmall.y, _tailTuneOffsetSmall.z,
                    _tailTuneRotationSmall.x, _tailTuneRotationSmall.y, _tailTuneRotationSmall.z,
                    _tailTuneScaleSmall);
                File.WriteAllText(TailTuneOutputPath, text);
                string msg = "tailtune: saved to " + TailTuneOutputPath;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogInfo("[TailTune] " + msg);
            }
            catch (Exception ex)
            {
                string msg = "tailtune: FAILED to save - " + ex.Message;
                Console.instance?.Print(FefLoc.L(msg));
                Jotunn.Logger.LogWarning("[TailTune] " + msg);
            }
        }

        /// <summary>
        /// Draws up to three stacked panels for the local player, one each for ear, wing and tail
        /// tuning, each only while its flag is on. The boxes start at y 16, 132 and 266, so each
        /// sits 8 pixels below the one before: 16 + 108 + 8 = 132 and 132 + 126 + 8 = 266.
        /// </summary>
        private void OnGUI()
        {
            // Other players never draw panels, even with a flag on.
            if (_player == null || _player != Player.m_localPlayer) return;
            if (!EarDebugEnabled && !FairyAppearance.WingDebugEnabled && !FairyAppearance.TailDebugEnabled)
                return;

            // Styles are made here because GUI.skin may only be used inside OnGUI.
            EnsureEarTuneStyles();

            // The ear panel also waits for ears to exist; the wing and tail panels do not check
            // for their attachments.
            if (EarDebugEnabled && _ears != null)
            {
                string earLLabel = EarTuneOrder[_earTuneIndex] + " = " + CurrentEarTuneValue().ToString("0.000", CultureInfo.InvariantCulture);
                bool earLIsReduced = Reduced;
                // The caption turns orange when not Reduced, because the left-ear edits then apply
                // only in part at the current scale.
                string earLCaption = earLIsReduced
                    ? "editing the SMALL (Reduced) anchor - full effect at this size"
                    : "editing the SMALL (Reduced) anchor - partial effect here, full effect while Reduced";

                string earLOffsetLine = "small-anchor nudge: "
                    + "offset (" + _earLTuneOffset.x.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _earLTuneOffset.y.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _earLTuneOffset.z.ToString("0.000", CultureInfo.InvariantCulture) + ")  "
                    + "rot (" + _earLTuneRotation.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _earLTuneRotation.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _earLTuneRotation.z.ToString("0.0", CultureInfo.InvariantCulture) + ")  "
                    + "scale " + _earLTuneScale.ToString("0.00", CultureInfo.InvariantCulture);

                string earRInfoLine = "right ear LOCKED at both Large and Small anchors (baked, no live key reaches it)";

                GUI.Box(new Rect(16f, 16f, 460f, 108f), string.Empty, _earTuneBoxStyle);
                // The heading takes the axis colour of the selected property, matching the gizmo
                // arm that is highlighted.
                _earTuneLabelStyle.normal.textColor = EarTuneLabelColor(EarTuneOrder[_earTuneIndex]);
                GUI.Label(new Rect(26f, 22f, 440f, 24f), FefLoc.L("LEFT EAR TUNE (Small/Reduced anchor only) - adjusting: " + earLLabel), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = earLIsReduced ? Color.white : new Color(1f, 0.6f, 0.2f);
                // The shared style switches to normal weight for the detail lines and goes back to
                // bold at the end of the block, so the next panel's heading starts bold.
                _earTuneLabelStyle.fontStyle = FontStyle.Normal;
                GUI.Label(new Rect(26f, 46f, 440f, 20f), FefLoc.L(earLCaption), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(26f, 68f, 440f, 24f), FefLoc.L(earLOffsetLine), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = LockedColor;
                GUI.Label(new Rect(26f, 92f, 440f, 24f), FefLoc.L(earRInfoLine), _earTuneLabelStyle);
                _earTuneLabelStyle.fontStyle = FontStyle.Bold;
            }

            if (WingDebugEnabled)
            {
                // Angle-valued properties get one decimal and a "deg" suffix; offsets and scale
                // get three decimals.
                string wingLabel = WingTuneOrder[_wingTuneIndex] == WingTuneProperty.MaxOpen || WingTuneOrder[_wingTuneIndex] == WingTuneProperty.MaxClose || WingTuneOrder[_wingTuneIndex] == WingTuneProperty.PitchX || WingTuneOrder[_wingTuneIndex] == WingTuneProperty.YawY || WingTuneOrder[_wingTuneIndex] == WingTuneProperty.RollZ
                    ? WingTuneOrder[_wingTuneIndex] + " = " + CurrentWingTuneValue().ToString("0.0", CultureInfo.InvariantCulture) + " deg"
                    : WingTuneOrder[_wingTuneIndex] + " = " + CurrentWingTuneValue().ToString("0.000", CultureInfo.InvariantCulture);
                string wingAngleLine = "MaxOpen=" + _wingFlapMaxOpen.ToString("0.0", CultureInfo.InvariantCulture) + "  MaxClose=" + _wingFlapMaxClose.ToString("0.0", CultureInfo.InvariantCulture) + "  (same at every body scale)";

                bool wingIsReduced = Reduced;
                string wingCaption = "editing the " + (wingIsReduced ? "SMALL (Reduced)" : "LARGE (Enlarged)") + " anchor - actual placement blends both anchors by current body scale";

                string wingLargeLine = "Large anchor (" + _wingTuneOffsetLarge.x.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _wingTuneOffsetLarge.y.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _wingTuneOffsetLarge.z.ToString("0.000", CultureInfo.InvariantCulture) + ") x" + _wingTuneScaleLarge.ToString("0.00", CultureInfo.InvariantCulture) + "   Small anchor (" + _wingTuneOffsetSmall.x.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _wingTuneOffsetSmall.y.ToString("0.000", CultureInfo.InvariantCulture) + ", " + _wingTuneOffsetSmall.z.ToString("0.000", CultureInfo.InvariantCulture) + ") x" + _wingTuneScaleSmall.ToString("0.00", CultureInfo.InvariantCulture);

                string wingRotLine = "Large rot (" + _wingTuneRotationLarge.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _wingTuneRotationLarge.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _wingTuneRotationLarge.z.ToString("0.0", CultureInfo.InvariantCulture) + ")   Small rot (" + _wingTuneRotationSmall.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _wingTuneRotationSmall.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " + _wingTuneRotationSmall.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";

                GUI.Box(new Rect(16f, 132f, 460f, 126f), string.Empty, _earTuneBoxStyle);
                _earTuneLabelStyle.normal.textColor = WingTuneLabelColor(WingTuneOrder[_wingTuneIndex]);
                GUI.Label(new Rect(26f, 138f, 440f, 24f), FefLoc.L("WING TUNE - adjusting: " + wingLabel), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = Color.white;
                _earTuneLabelStyle.fontStyle = FontStyle.Normal;
                GUI.Label(new Rect(26f, 162f, 440f, 20f), FefLoc.L(wingAngleLine), _earTuneLabelStyle);
                // Orange marks editing the Large anchor, white the Small one.
                _earTuneLabelStyle.normal.textColor = wingIsReduced ? Color.white : new Color(1f, 0.6f, 0.2f);
                GUI.Label(new Rect(26f, 184f, 440f, 20f), FefLoc.L(wingCaption), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = Color.white;
                GUI.Label(new Rect(26f, 206f, 440f, 24f), FefLoc.L(wingLargeLine), _earTuneLabelStyle);
                GUI.Label(new Rect(26f, 228f, 440f, 24f), FefLoc.L(wingRotLine), _earTuneLabelStyle);
                _earTuneLabelStyle.fontStyle = FontStyle.Bold;
            }

            if (FairyAppearance.TailDebugEnabled)
            {
                string tailLabel = TailTuneOrder[_tailTuneIndex] + " = " + CurrentTailTuneValue().ToString("0.000", CultureInfo.InvariantCulture);
                bool tailIsReduced = Reduced;
                // Shows only the anchor being edited, chosen by Reduced.
                string tailOffsetLine = "editing anchor: "
                    + "offset (" + (tailIsReduced ? _tailTuneOffsetSmall.x : _tailTuneOffsetLarge.x).ToString("0.000", CultureInfo.InvariantCulture) + ", " + (tailIsReduced ? _tailTuneOffsetSmall.y : _tailTuneOffsetLarge.y).ToString("0.000", CultureInfo.InvariantCulture) + ", " + (tailIsReduced ? _tailTuneOffsetSmall.z : _tailTuneOffsetLarge.z).ToString("0.000", CultureInfo.InvariantCulture) + ")  "
                    + "rot (" + (tailIsReduced ? _tailTuneRotationSmall.x : _tailTuneRotationLarge.x).ToString("0.0", CultureInfo.InvariantCulture) + ", " + (tailIsReduced ? _tailTuneRotationSmall.y : _tailTuneRotationLarge.y).ToString("0.0", CultureInfo.InvariantCulture) + ", " + (tailIsReduced ? _tailTuneRotationSmall.z : _tailTuneRotationLarge.z).ToString("0.0", CultureInfo.InvariantCulture) + ")  "
                    + "scale " + (tailIsReduced ? _tailTuneScaleSmall : _tailTuneScaleLarge).ToString("0.00", CultureInfo.InvariantCulture);
                string tailCaption = "currently editing: " + (tailIsReduced ? "SMALL (Reduced) anchor" : "LARGE (Enlarged) anchor") + " (actual placement blends both anchors by current body scale)";

                GUI.Box(new Rect(16f, 266f, 460f, 84f), string.Empty, _earTuneBoxStyle);
                _earTuneLabelStyle.normal.textColor = TailTuneLabelColor(TailTuneOrder[_tailTuneIndex]);
                GUI.Label(new Rect(26f, 272f, 440f, 24f), FefLoc.L("TAIL TUNE - adjusting: " + tailLabel), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = Color.white;
                _earTuneLabelStyle.fontStyle = FontStyle.Normal;
                GUI.Label(new Rect(26f, 296f, 440f, 24f), FefLoc.L(tailOffsetLine), _earTuneLabelStyle);
                _earTuneLabelStyle.normal.textColor = new Color(0.7f, 0.9f, 1f);
                GUI.Label(new Rect(26f, 320f, 440f, 24f), FefLoc.L(tailCaption), _earTuneLabelStyle);
                _earTuneLabelStyle.fontStyle = FontStyle.Bold;
            }
        }

        /// <summary>
        /// Marker colours: red, green and blue for X, Y and Z, magenta for anchors, cyan for
        /// pivots, white for the highlighted part and grey for locked parts.
        /// </summary>
        private static readonly Color AxisXColor = new Color(1f, 0.15f, 0.15f);

        private static readonly Color AxisYColor = new Color(0.2f, 1f, 0.3f);
        private static readonly Color AxisZColor = new Color(0.2f, 0.4f, 1f);
        private static readonly Color AnchorColor = new Color(1f, 0.1f, 1f);
        private static readonly Color PivotColor = new Color(0.2f, 1f, 1f);
        private static readonly Color HighlightColor = Color.white;
        private static readonly Color LockedColor = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// Heading colour per wing property; MaxOpen shares green and MaxClose red with the axes.
        /// Every defined value has a case, so the default is reached only by a value outside the
        /// enum.
        /// </summary>
        private static Color WingTuneLabelColor(WingTuneProperty prop)
        {
            switch (prop)
            {
                case WingTuneProperty.MaxOpen:
                    return AxisYColor;
                case WingTuneProperty.MaxClose:
                    return AxisXColor;
                case WingTuneProperty.OffsetX:
                case WingTuneProperty.PitchX:
                    return AxisXColor;
                case WingTuneProperty.OffsetY:
                case WingTuneProperty.YawY:
                case WingTuneProperty.Scale:
                    return AxisYColor;
                case WingTuneProperty.OffsetZ:
                case WingTuneProperty.RollZ:
                    return AxisZColor;
                default:
                    return PivotColor;
            }
        }

        /// <summary>
        /// Tail heading colours, with the same axis mapping as the ears.
        /// </summary>
        private static Color TailTuneLabelColor(TailTuneProperty prop)
        {
            switch (prop)
            {
                case TailTuneProperty.OffsetX:
                case TailTuneProperty.PitchX:
                    return AxisXColor;
                case TailTuneProperty.OffsetY:
                case TailTuneProperty.YawY:
                case TailTuneProperty.Scale:
                    return AxisYColor;
                case TailTuneProperty.OffsetZ:
                case TailTuneProperty.RollZ:
                    return AxisZColor;
                default:
                    return PivotColor;
            }
        }

        /// <summary>
        /// Builds the label and box styles once. The box gets a 1×1 black texture at 65 percent
        /// opacity as its background.
        /// </summary>
        private void EnsureEarTuneStyles()
        {
            if (_earTuneLabelStyle != null) return;
            _earTuneLabelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft
            };
            _earTuneBoxStyle = new GUIStyle(GUI.skin.box);
            var boxTex = new Texture2D(1, 1);
            boxTex.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.65f));
            boxTex.Apply();
            _earTuneBoxStyle.normal.background = boxTex;
        }

        /// <summary>
        /// Heading colour per ear property; Scale shares green with Y because the origin sphere it
        /// highlights is drawn green.
        /// </summary>
        private static Color EarTuneLabelColor(EarTuneProperty prop)
        {
            switch (prop)
            {
                case EarTuneProperty.OffsetX:
                case EarTuneProperty.PitchX:
                    return AxisXColor;
                case EarTuneProperty.OffsetY:
                case EarTuneProperty.YawY:
                case EarTuneProperty.Scale:
                    return AxisYColor;
                case EarTuneProperty.OffsetZ:
                case EarTuneProperty.RollZ:
                    return AxisZColor;
                default:
                    return PivotColor;
            }
        }

        /// <summary>
        /// Uses the first ear renderer's shader when ears exist, otherwise Unlit/Color. It returns
        /// null when neither is found, and MakeMarker then keeps the primitive's default material.
        /// The tail gizmos borrow the ear shader too while ears are attached.
        /// </summary>
        private Material MakeDebugMaterial(Color color)
        {
            Shader shader = null;
            if (_earRenderers != null && _earRenderers.Length != 0 && _earRenderers[0] != null)
                shader = _earRenderers[0].sharedMaterial.shader;
            if (shader == null)
                shader = Shader.Find("Unlit/Color");
            if (shader == null)
                return null;
            return new Material(shader) { color = color };
        }

        /// <summary>
        /// Creates a primitive under the given parent with the given local position and scale, no
        /// collider and no shadows; the name shows in the hierarchy.
        /// </summary>
        private static GameObject MakeMarker(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Material mat, string name)
        {
            GameObject marker = GameObject.CreatePrimitive(type);
            marker.name = name;
            // CreatePrimitive adds a collider; removing it keeps the markers out of physics and
            // raycasts.
            Collider col = marker.GetComponent<Collider>();
            if (col != null)
                Destroy(col);
            marker.transform.SetParent(parent, false);
            marker.transform.localPosition = localPos;
            marker.transform.localScale = localScale;
            Renderer r = marker.GetComponent<Renderer>();
            if (mat != null)
                r.material = mat;
            // Shadows are off so markers do not darken the model they mark.
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return marker;
        }

        /// <summary>
        /// Positions every attachment after Update and animation have run, then handles the wings:
        /// fade, spawn, placement, tint and flap. The ears, tail and their gizmos are placed before
        /// the Spine2 check, so a missing Spine2 stops only the wing part.
        /// </summary>
        void LateUpdate()
        {
            // Fetched here rather than in Awake, so Reduced and CurrentScale pick up FairyTraits
            // once it exists.
            if (_traits == null)
                _traits = GetComponent<FairyTraits>();
            // Read once, so the ears, tail and wings all use the same scale this frame.
            float scale = CurrentScale;

            if (_ears != null && _head != null)
            {
                // The baseline offset goes through the character root's TransformVector, so it
                // follows root rotation and scale. The rotation is applied on top of the head
                // bone's.
                Vector3 earPos = _head.position + transform.TransformVector(EarBaselineOffset);
                Quaternion earRot = _head.rotation * Quaternion.Euler(EarBaselineRotation.x, EarBaselineRotation.y, EarBaselineRotation.z);
                _ears.transform.SetPositionAndRotation(earPos, earRot);
                // The root scale of 1.04 applies to both ears, and each ear's own factor
                // multiplies on top. Example at scale 0.7: EarR ends at 0.76375 of its authored
                // scale inside a root of 1.04.
                _ears.transform.localScale = Vector3.one * EarBaselineScale;

                if (_earRTransform != null)
                {
                    // The right ear blends only fixed constants; the tuning keys never reach it.
                    Vector3 offset = ScaleAcrossSizes(EarRightBaselineOffsetLarge, EarRightBaselineOffsetSmall, scale);
                    Vector3 rot = ScaleAcrossSizes(EarRightBaselineRotationLarge, EarRightBaselineRotationSmall, scale);
                    float size = ScaleAcrossSizes(EarRightBaselineScaleLarge, EarRightBaselineScaleSmall, scale);
                    // Set from the captured base each frame rather than added to the current pose,
                    // so offsets do not pile up.
                    _earRTransform.localPosition = _earRBasePos + offset;
                    _earRTransform.localRotation = _earRBaseRot * Quaternion.Euler(rot.x, rot.y, rot.z);
                    _earRTransform.localScale = _earRBaseScale * size;
                }

                if (_earLTransform != null)
                {
                    // The left ear blends from the zero Large anchor toward the live values. At
                    // scale 0.7, an offset nudge of 0.02 contributes 0.02 × 0.4375 = 0.00875.
                    Vector3 offset = ScaleAcrossSizes(EarLeftBaselineOffsetLarge, _earLTuneOffset, scale);
                    Vector3 rot = ScaleAcrossSizes(EarLeftBaselineRotationLarge, _earLTuneRotation, scale);
                    float size = ScaleAcrossSizes(EarLeftBaselineScaleLarge, _earLTuneScale, scale);
                    _earLTransform.localPosition = _earLBasePos + offset;
                    _earLTransform.localRotation = _earLBaseRot * Quaternion.Euler(rot.x, rot.y, rot.z);
                    _earLTransform.localScale = _earLBaseScale * size;
                }
            }

            // The head axis gizmo is a child of the character root, so it is snapped to the head
            // every frame.
            if (_earDebugRoot != null && _head != null)
                _earDebugRoot.transform.SetPositionAndRotation(_head.position, _head.rotation);

            if (_tail != null && _hips != null)
            {
                // The tail blends its two live anchors; the Small values apply fully at scale
                // 0.385.
                Vector3 offset = ScaleAcrossSizes(_tailTuneOffsetLarge, _tailTuneOffsetSmall, scale);
                Vector3 rot = ScaleAcrossSizes(_tailTuneRotationLarge, _tailTuneRotationSmall, scale);
                float size = ScaleAcrossSizes(_tailTuneScaleLarge, _tailTuneScaleSmall, scale);
                Vector3 tailPos = _hips.position + transform.TransformVector(offset);
                Quaternion tailRot = _hips.rotation * Quaternion.Euler(rot.x, rot.y, rot.z);
                _tail.transform.SetPositionAndRotation(tailPos, tailRot);
                // Set as local scale under the character root, so the root's own scale still
                // multiplies it.
                _tail.transform.localScale = Vector3.one * size;
            }

            if (_tailDebugRoot != null && _hips != null)
                _tailDebugRoot.transform.SetPositionAndRotation(_hips.position, _hips.rotation);

            // Without Spine2 there are no wings and the eye-glow intensity is never changed.
            if (_spine == null) return;

            if (_flight == null)
                _flight = GetComponent<FairyFlight>();
            if (_wildShape == null)
                _wildShape = GetComponent<WildShapeVisual>();

            // Our wings step aside while a flying wild shape or native wings are shown.
            bool wildShapeFlies = _wildShape != null && _wildShape.Active && _wildShape.SpeciesCanFly;
            bool nativeWings = FefWingSync.NativeWings(_player);
            // The target is 1 only when neither a flying wild shape nor native wings are shown and
            // the wings are open by FefWingSync or forced visible; otherwise it is 0.
            float targetBlend = !(wildShapeFlies || nativeWings) && (FefWingSync.Open(_player, _flight) || ForceWingsVisible) ? 1f : 0f;
            // At 4 per second a full open or close takes 0.25 s, and the blend can reverse
            // partway.
            _wingBlend = Mathf.MoveTowards(_wingBlend, targetBlend, Time.deltaTime * 4f);

            // Below this threshold the wings are disabled and the rest is skipped, including the
            // eye-light update. The light keeps whatever intensity it was last given.
            if (_wingBlend <= 0.001f)
            {
                if (_wings != null) _wings.SetActive(false);
                return;
            }

            // The wings prefab is loaded on first need. While the bundle or prefab is missing,
            // this returns each frame without showing anything.
            if (_wings == null)
            {
                AssetBundle bundle = FairyVfx.Bundle;
                if (bundle == null) return;
                var prefab = bundle.LoadAsset<GameObject>("FairyWingLight");
                if (prefab == null) return;
                // The instance is kept and only toggled active afterwards, so later openings reuse
                // it.
                _wings = Instantiate(prefab, transform);
            }
            _wings.SetActive(true);

            Vector3 wingOffset = ScaleAcrossSizes(_wingTuneOffsetLarge, _wingTuneOffsetSmall, scale);
            Vector3 wingRot = ScaleAcrossSizes(_wingTuneRotationLarge, _wingTuneRotationSmall, scale);
            float wingSize = ScaleAcrossSizes(_wingTuneScaleLarge, _wingTuneScaleSmall, scale);
            // The offset is rotated by Spine2's rotation, so it stays fixed relative to the spine
            // as it bends.
            _wings.transform.position = _spine.position + _spine.rotation * wingOffset;
            _wings.transform.rotation = _spine.rotation * Quaternion.Euler(wingRot.x, wingRot.y, wingRot.z);
            // SmoothStep eases the growth and shrink: blend 0.5 gives 0.5 and blend 0.25 gives
            // 0.15625, multiplied by the blended wing size.
            _wings.transform.localScale = Vector3.one * Mathf.SmoothStep(0f, 1f, _wingBlend) * wingSize;

            // A new wings instance forces an immediate colour read instead of waiting for the
            // throttle.
            if (_wingCacheFor != _wings)
                _nextWingColorRead = 0f;
            // Colour and glow are read at most every 0.25 s and reused in between.
            if (Time.time >= _nextWingColorRead)
            {
                _nextWingColorRead = Time.time + 0.25f;
                _wingCustom = PlayerAppearanceCustom.TryGetWingColor(_player);
                _wingGlowCached = PlayerAppearanceCustom.GetWingGlow(_player);
            }
            Color? custom = _wingCustom;
            float glow = _wingGlowCached;

            // Renderers and flap bones are cached again when the wings instance changes or the
            // cache is empty.
            if (_wingCacheFor != _wings || _wingRenderers == null)
            {
                _wingCacheFor = _wings;
                _wingRenderers = _wings.GetComponentsInChildren<Renderer>();
                _wingLU = _wings.transform.Find("WingL_Upper");
                _wingLL = _wings.transform.Find("WingL_Lower");
                _wingRU = _wings.transform.Find("WingR_Upper");
                _wingRL = _wings.transform.Find("WingR_Lower");
            }

            if (s_wingBlock == null)
                s_wingBlock = new MaterialPropertyBlock();

            // The custom colour's RGB drives the emission; without one, the eye-glow colour is
            // used.
            Color emission = custom.HasValue ? new Color(custom.Value.r, custom.Value.g, custom.Value.b) : FairyVfx.EyeGlow;
            foreach (Renderer r in _wingRenderers)
            {
                if (r == null) continue;
                // Filled from this renderer's own block before the writes, so the shared block
                // does not carry the previous renderer's values.
                MaterialPropertyBlock block = s_wingBlock;
                r.GetPropertyBlock(block);
                // Emission is scaled by both glow and blend, so the wings dim as they fade.
                // Example: glow 2 at blend 0.5 gives the colour times 1.
                block.SetColor(s_idEmission, emission * (glow * _wingBlend));
                if (custom.HasValue)
                {
                    // The base colour is forced opaque, and the custom alpha goes to the alpha
                    // multiplier instead.
                    block.SetColor(s_idColor, new Color(custom.Value.r, custom.Value.g, custom.Value.b, 1f));
                    block.SetFloat(s_idAlphaMul, custom.Value.a);
                }
                r.SetPropertyBlock(block);
            }

            // Flap faster the faster the player moves.
            float speed = _player.m_body != null ? _player.m_body.linearVelocity.magnitude : 0f;
            // The rate rises from 8 rad/s at rest to 22 at 12 units/s or more, since Lerp clamps;
            // at 6 units/s it is 15.
            _flapPhase += Time.deltaTime * Mathf.Lerp(8f, 22f, speed / 12f);
            // Maps the sine to 0..1, where 0 picks the closed bound and 1 the open bound.
            float flap = (Mathf.Sin(_flapPhase) + 1f) * 0.5f;
            // At flap 0.5 with the default bounds, the angle is -40.5 degrees.
            float angle = Mathf.Lerp(_wingFlapMaxClose, _wingFlapMaxOpen, flap);

            if (_wingLU != null) _wingLU.localRotation = Quaternion.Euler(0f, angle, 0f);
            if (_wingLL != null) _wingLL.localRotation = Quaternion.Euler(0f, angle, 0f);
            // Right wings use the negated angle, so both sides swing as mirror images.
            if (_wingRU != null) _wingRU.localRotation = Quaternion.Euler(0f, -angle, 0f);
            if (_wingRL != null) _wingRL.localRotation = Quaternion.Euler(0f, -angle, 0f);

            // Intensity rises with the wing blend, from 0.6 when closed to 1.4 when fully open.
            if (_eyeLight != null)
                _eyeLight.intensity = Mathf.Lerp(0.6f, 1.4f, _wingBlend);
        }

        /// <summary>
        /// Ear tuning properties; each value matches its position in EarTuneOrder.
        /// </summary>
        private enum EarTuneProperty
        {
            OffsetX = 0,
            OffsetY = 1,
            OffsetZ = 2,
            PitchX = 3,
            YawY = 4,
            RollZ = 5,
            Scale = 6
        }

        /// <summary>
        /// Tail properties, with the same layout as the ear enum.
        /// </summary>
        private enum TailTuneProperty
        {
            OffsetX = 0,
            OffsetY = 1,
            OffsetZ = 2,
            PitchX = 3,
            YawY = 4,
            RollZ = 5,
            Scale = 6
        }

        /// <summary>
        /// Wing properties, with the two flap bounds ahead of the placement values, matching
        /// WingTuneOrder.
        /// </summary>
        private enum WingTuneProperty
        {
            MaxOpen = 0,
            MaxClose = 1,
            OffsetX = 2,
            OffsetY = 3,
            OffsetZ = 4,
            PitchX = 5,
            YawY = 6,
            RollZ = 7,
            Scale = 8
        }
    }
}
