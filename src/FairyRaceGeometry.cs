/*
 * Keeps race-specific props on a player's animated bones and lets a developer tune where they sit
 * while the game runs. Each frame, Update reads the player's race through Race.Get and
 * RaceDefs.Get. It destroys props the race no longer wants, creates wanted ones from
 * FairyVfx.Bundle, then syncs the debug markers and reads the tune keys. LateUpdate runs after
 * animation has posed the bones and rewrites every prop's world pose from its bone plus the tune
 * fields, so a key edit shows on the next frame. The same tune fields feed the console log, the
 * saved text file and the OnGUI overlay. Those outputs pick a piece and property through
 * _pieceIndex and _propertyIndex, which only the tune keys change.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Attaches race-specific geometry to a player: Minotaur horns and the Tuskfolk trunk follow the "Head"
    /// bone, the Shellfolk shell follows the "Spine2" bone. Each model is instantiated from the "fairyrace"
    /// AssetBundle when the player's race asks for it and destroyed when the race no longer does.
    /// <para>
    /// The horns are two separate meshes, "HornL" and "HornR", under a shared root that is copied from the
    /// head bone every LateUpdate; each horn gets its own offset, rotation and scale on top of its authored
    /// local transform. The shell and trunk roots are placed relative to their bone the same way.
    /// </para>
    /// <para>
    /// While <see cref="GeomDebugEnabled"/> is on, axis gizmos are drawn on the head and spine bones, plus
    /// anchor and mesh-pivot markers on each attached piece, with the selected piece highlighted white. The
    /// configured tune keys switch the edited piece (HornL -> HornR -> Shell -> Trunk), cycle the edited
    /// property (offset X/Y/Z, pitch/yaw/roll, scale), step it down or up, reset the piece to its baseline
    /// and save all values to a text file. Every change is printed to the console and logged under
    /// "[RaceGeomTune]", and an on-screen overlay shows the current values.
    /// </para>
    /// </summary>
    public class FairyRaceGeometry : MonoBehaviour
    {
        /// <summary>
        /// Compared with Race.Get on each Update. The initial placeholder differs from any ordinary
        /// race name, so the race-changed branch runs once at start and settles the applied flags.
        /// </summary>
        private string _lastGeometryRace = "**uninitialized**";
        /// <summary>
        /// The Player on the same GameObject. Race.Get reads it, and OnGUI compares it with the
        /// local player.
        /// </summary>
        private Player _player;
        /// <summary>
        /// Bones are looked up once in Awake by a depth-first name search under this object. Each
        /// stays null if the rig has no such bone, which blocks the horns and trunk (Head) or the
        /// shell (Spine2).
        /// </summary>
        private Transform _head;
        private Transform _spine;
        /// <summary>
        /// One flag covers both head-anchored pieces, so only the first missing-Head warning, from
        /// either horns or trunk, is ever logged by this component.
        /// </summary>
        private bool _headWarningLogged;
        private bool _spineWarningLogged;

        // Per-player instances, rebuilt whenever the player's race starts wanting the piece again.
        private GameObject _horns;
        /// <summary>
        /// Each is null while its piece is not attached. The Attach methods set them, and Update
        /// destroys them when the race stops wanting the piece.
        /// </summary>
        private GameObject _shell;
        private GameObject _trunk;

        /// <summary>
        /// The HornL and HornR children of the horns root, found by Transform.Find after
        /// instantiation. Either may be null if the prefab lacks that child, and LateUpdate then
        /// skips it.
        /// </summary>
        private Transform _hornLTransform;
        private Transform _hornRTransform;

        // Captured right after instantiation, before LateUpdate ever runs, so the prefab-authored local
        // transforms stay the base that the tune values are applied on top of.
        private Vector3 _hornLBasePos, _hornRBasePos, _trunkBaseOffset;
        private Quaternion _hornLBaseRot = Quaternion.identity;
        private Quaternion _hornRBaseRot = Quaternion.identity;
        private Vector3 _hornLBaseScale = Vector3.one;
        private Vector3 _hornRBaseScale = Vector3.one;
        /// <summary>
        /// True once an attach has been tried for the current race, even if it returned early for a
        /// missing bone, bundle or prefab. A race change recomputes these from whether the instance
        /// exists.
        /// </summary>
        private bool _hornsApplied;
        private bool _shellApplied;
        private bool _trunkApplied;

        /// <summary>
        /// Uniform scale baselines: the shell starts at 1.48 times its size, the other pieces at 1.
        /// </summary>
        private const float HornLBaselineScale = 1f, HornRBaselineScale = 1f, ShellBaselineScale = 1.48f, TrunkBaselineScale = 1f;

        /// <summary>
        /// Horn offsets are added to each horn mesh's authored local position under the
        /// head-aligned root. Rotations are euler degrees, passed in x, y, z order to
        /// Quaternion.Euler.
        /// </summary>
        private static readonly Vector3 HornLBaselineOffset = new Vector3(0.035f, 0.085f, 0.015f);
        /// <summary>
        /// Baseline pose of each piece, used as the starting tune values and restored by the reset key.
        /// </summary>
        private static readonly Vector3 HornLBaselineRotation = new Vector3(31, -149, 14);
        private static readonly Vector3 HornRBaselineOffset = new Vector3(0.03f, 0.085f, 0.005f);
        private static readonly Vector3 HornRBaselineRotation = new Vector3(55, 0f, 0f);
        /// <summary>
        /// The shell offset is measured along the player root's axes, not the spine's, because
        /// LateUpdate converts it with transform.TransformVector.
        /// </summary>
        private static readonly Vector3 ShellBaselineOffset = new Vector3(-0.045f, 0.05f, -0.055f);
        private static readonly Vector3 ShellBaselineRotation = new Vector3(-104, -8, 2);
        /// <summary>
        /// The trunk offset is added to the prefab root's authored position, and the sum is rotated
        /// by the head.
        /// </summary>
        private static readonly Vector3 TrunkBaselineOffset = new Vector3(-0.07f, 0.18f, 0.005f);
        private static readonly Vector3 TrunkBaselineRotation = new Vector3(1, -4, -53);

        // Live, in-game-editable offset + euler rotation + uniform scale, applied on top of each piece's
        // base transform captured at attach time, so it never compounds across re-attaches. Defaults to
        // the baseline pose.
        private Vector3 _hornLTuneOffset = HornLBaselineOffset, _hornLTuneRotation = HornLBaselineRotation;
        private float _hornLTuneScale = HornLBaselineScale;
        private Vector3 _hornRTuneOffset = HornRBaselineOffset, _hornRTuneRotation = HornRBaselineRotation;
        private float _hornRTuneScale = HornRBaselineScale;
        private Vector3 _shellTuneOffset = ShellBaselineOffset, _shellTuneRotation = ShellBaselineRotation;
        private float _shellTuneScale = ShellBaselineScale;
        private Vector3 _trunkTuneOffset = TrunkBaselineOffset, _trunkTuneRotation = TrunkBaselineRotation;
        private float _trunkTuneScale = TrunkBaselineScale;

        /// <summary>
        /// While on, draws axis gizmos on the "Head"/"Spine2" bones and anchor/pivot markers on the attached
        /// pieces, enables the tune keys and shows the tuning overlay.
        /// </summary>
        public static bool GeomDebugEnabled;

        /// <summary>
        /// Debug-only objects: the axis gizmo roots are parented to the player, the markers to the
        /// pieces. All of them are null while debug is off.
        /// </summary>
        private GameObject _geomHeadAxisRoot, _geomSpineAxisRoot;
        /// <summary>
        /// Markers live under their piece, so destroying a piece takes its markers with it. Unity's
        /// null check then reports the field as null, and EnsureGeomDebugGizmos builds new markers.
        /// </summary>
        private GameObject _hornAnchorMarker, _hornLMarker, _hornRMarker, _shellAnchorMarker, _trunkMarker;

        /// <summary>
        /// The four pieces the tune keys can act on.
        /// </summary>
        private enum RaceGeomPiece { HornL, HornR, Shell, Trunk }

        /// <summary>
        /// The seven properties the tune keys step through - offset X/Y/Z first, then pitch/yaw/roll,
        /// then scale.
        /// </summary>
        private enum RaceGeomTuneProperty { OffsetX, OffsetY, OffsetZ, PitchX, YawY, RollZ, Scale }

        /// <summary>
        /// Indexes into PieceOrder and PropertyOrder. Each key press wraps them with modulo, so
        /// they stay in range. Example: from Trunk (3), the swap key gives (3+1)%4 = 0, which is
        /// HornL.
        /// </summary>
        private int _pieceIndex, _propertyIndex;

        /// <summary>
        /// The order the swap key walks through. Code always indexes through these arrays rather
        /// than using enum values directly.
        /// </summary>
        private static readonly RaceGeomPiece[] PieceOrder = { RaceGeomPiece.HornL, RaceGeomPiece.HornR, RaceGeomPiece.Shell, RaceGeomPiece.Trunk };
        private static readonly RaceGeomTuneProperty[] PropertyOrder =
            { RaceGeomTuneProperty.OffsetX, RaceGeomTuneProperty.OffsetY, RaceGeomTuneProperty.OffsetZ, RaceGeomTuneProperty.PitchX, RaceGeomTuneProperty.YawY, RaceGeomTuneProperty.RollZ, RaceGeomTuneProperty.Scale };

        // X=red, Y=green, Z=blue for the bone axis gizmos. White for the selected piece's pivot marker,
        // magenta for anchor markers, cyan for the other mesh pivot markers.
        private static readonly Color AxisXColor = new Color(1f, 0.15f, 0.15f),
            AxisYColor = new Color(0.2f, 1f, 0.3f),
            AxisZColor = new Color(0.2f, 0.4f, 1f),
            AnchorColor = new Color(1f, 0.1f, 1f),
            PivotColor = new Color(0.2f, 1f, 1f),
            HighlightColor = new Color(1f, 1f, 1f);

        /// <summary>
        /// Fixed absolute output path; each save replaces the whole file.
        /// </summary>
        private const string TuneOutputPath = "F:\\Valheim Mod\\racegeomtune_output.txt";

        /// <summary>
        /// Static, so one pair of styles is shared by every instance; they are built lazily inside
        /// OnGUI.
        /// </summary>
        private static GUIStyle _tuneLabelStyle, _tuneBoxStyle;

        private void Awake()
        {
            // Bones are resolved only here, so a rig rebuilt later is not picked up.
            _player = GetComponent<Player>();
            _head = Utils.FindChild(transform, "Head", Utils.IterativeSearchType.DepthFirst);
            _spine = Utils.FindChild(transform, "Spine2", Utils.IterativeSearchType.DepthFirst);
        }

        private void Update()
        {
            // RaceDefs.Get may return null for an unknown race, in which case no piece is wanted.
            string pose = Race.Get(_player);
            RaceDef def = RaceDefs.Get(pose);
            bool wantHorns = def != null && def.HasHorns;
            bool wantShell = def != null && def.HasShell;
            bool wantTrunk = def != null && def.HasTrunk;

            // Pieces are destroyed only on a race change. A piece the new race still wants keeps
            // its existing instance instead of being created again.
            if (pose != _lastGeometryRace)
            {
                _lastGeometryRace = pose;
                if (!wantHorns && _horns != null) { Destroy(_horns); _horns = null; }
                if (!wantShell && _shell != null) { Destroy(_shell); _shell = null; }
                if (!wantTrunk && _trunk != null) { Destroy(_trunk); _trunk = null; }
                // Clearing an applied flag when its piece is missing gives a failed attach one new
                // try under the new race. Example: with no Head bone, switching between two horned
                // races leaves _horns null, so AttachHorns runs again but warns no more, because
                // the warning flag stays set.
                _hornsApplied = wantHorns && _horns != null;
                _shellApplied = wantShell && _shell != null;
                _trunkApplied = wantTrunk && _trunk != null;
            }

            // Applied is set even when the attach returned early, which keeps a missing prefab
            // from being loaded and warned about on every frame.
            if (wantHorns && !_hornsApplied) { AttachHorns(); _hornsApplied = true; }
            if (wantShell && !_shellApplied) { AttachShell(); _shellApplied = true; }
            if (wantTrunk && !_trunkApplied) { AttachTrunk(); _trunkApplied = true; }

            // Runs after the attaches so markers are built on pieces created this frame.
            EnsureGeomDebugGizmos();
            PollRaceGeomTuneKeys();
        }

        /// <summary>
        /// Needs the Head bone and a loaded bundle; with no bundle it returns without logging. It
        /// spawns the prefab under the player, snaps the root to the head and records each horn
        /// child's authored local pose as the base for the tune values.
        /// </summary>
        private void AttachHorns()
        {
            if (_head == null)
            {
                if (!_headWarningLogged)
                {
                    Jotunn.Logger.LogWarning("FairyRaceGeometry: could not find a bone named \"Head\" on this rig - Minotaur horns will not attach.");
                    _headWarningLogged = true;
                }
                return;
            }

            AssetBundle bundle = FairyVfx.Bundle;
            if (bundle == null) return;
            GameObject prefab = bundle.LoadAsset<GameObject>("FairyHorns");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("FairyRaceGeometry: \"FairyHorns\" isn't in the \"fairyrace\" AssetBundle yet - skipping horn attachment until it's built.");
                return;
            }

            // Instantiating with a parent keeps the prefab's local values, so the horn child poses
            // read below are exactly as authored.
            _horns = Instantiate(prefab, transform);
            _horns.transform.SetPositionAndRotation(_head.position, _head.rotation);
            // Root scale is forced to one relative to the player, so horn size comes only from
            // each child's base scale times its tune scale.
            _horns.transform.localScale = Vector3.one;
            Transform leftMesh = _horns.transform.Find("HornL");
            Transform rightMesh = _horns.transform.Find("HornR");
            _hornLTransform = leftMesh;
            _hornRTransform = rightMesh;
            _hornLBasePos = leftMesh != null ? leftMesh.localPosition : Vector3.zero;
            _hornLBaseRot = leftMesh != null ? leftMesh.localRotation : Quaternion.identity;
            _hornLBaseScale = leftMesh != null ? leftMesh.localScale : Vector3.one;
            _hornRBasePos = rightMesh != null ? rightMesh.localPosition : Vector3.zero;
            _hornRBaseRot = rightMesh != null ? rightMesh.localRotation : Quaternion.identity;
            _hornRBaseScale = rightMesh != null ? rightMesh.localScale : Vector3.one;

            // Clears the marker references so EnsureGeomDebugGizmos, later in this same Update,
            // builds markers on the new instance instead of trusting stale ones.
            _hornAnchorMarker = _hornLMarker = _hornRMarker = null;
        }

        /// <summary>
        /// Same pattern as AttachHorns, using the Spine2 bone and the FairyShell prefab. None of
        /// the prefab's local pose is captured, because LateUpdate overwrites the root's pose and
        /// scale outright.
        /// </summary>
        private void AttachShell()
        {
            if (_spine == null)
            {
                if (!_spineWarningLogged)
                {
                    Jotunn.Logger.LogWarning("FairyRaceGeometry: could not find a bone named \"Spine2\" on this rig - Shellfolk's shell will not attach.");
                    _spineWarningLogged = true;
                }
                return;
            }

            AssetBundle bundle = FairyVfx.Bundle;
            if (bundle == null) return;
            GameObject prefab = bundle.LoadAsset<GameObject>("FairyShell");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("FairyRaceGeometry: \"FairyShell\" isn't in the \"fairyrace\" AssetBundle yet - skipping shell attachment until it's built.");
                return;
            }

            _shell = Instantiate(prefab, transform);
            _shell.transform.SetPositionAndRotation(_spine.position, _spine.rotation);
            _shell.transform.localScale = Vector3.one;

            _shellAnchorMarker = null;
        }

        /// <summary>
        /// Same pattern, using the Head bone and the FairyTrunk prefab. The missing-bone warning
        /// flag is shared with the horns.
        /// </summary>
        private void AttachTrunk()
        {
            if (_head == null)
            {
                if (!_headWarningLogged)
                {
                    Jotunn.Logger.LogWarning("FairyRaceGeometry: could not find a bone named \"Head\" on this rig - Tuskfolk's trunk will not attach.");
                    _headWarningLogged = true;
                }
                return;
            }

            AssetBundle bundle = FairyVfx.Bundle;
            if (bundle == null) return;
            GameObject prefab = bundle.LoadAsset<GameObject>("FairyTrunk");
            if (prefab == null)
            {
                Jotunn.Logger.LogWarning("FairyRaceGeometry: \"FairyTrunk\" isn't in the \"fairyrace\" AssetBundle yet - skipping trunk attachment until it's built.");
                return;
            }

            _trunk = Instantiate(prefab, transform);
            // Read before the snap below, so it holds the prefab root's authored local position,
            // which LateUpdate treats as a head-space offset. Reading it after the snap would
            // store the head's position instead.
            _trunkBaseOffset = _trunk.transform.localPosition;
            _trunk.transform.SetPositionAndRotation(_head.position, _head.rotation);
            _trunk.transform.localScale = Vector3.one;

            _trunkMarker = null;
        }

        /// <summary>
        /// Runs every frame because the pieces are parented to the player root, not to the bones,
        /// so they would not follow the animated bones by themselves.
        /// </summary>
        private void LateUpdate()
        {
            if (_horns != null && _head != null)
            {
                // The root copies the head pose, and the horn children then take base plus tune in
                // that head-aligned space. Example: a HornL authored at the origin, with the
                // baseline offset, sits 0.085 local units along the head's up axis.
                _horns.transform.SetPositionAndRotation(_head.position, _head.rotation);
                _horns.transform.localScale = Vector3.one;
                if (_hornLTransform != null)
                {
                    _hornLTransform.localPosition = _hornLBasePos + _hornLTuneOffset;
                    // The tune rotation is multiplied on the right, so it turns the horn about its
                    // own authored axes rather than the head's.
                    _hornLTransform.localRotation = _hornLBaseRot * Quaternion.Euler(_hornLTuneRotation.x, _hornLTuneRotation.y, _hornLTuneRotation.z);
                    // Example: base scale (1,1,1) and tune scale 1.2 give a local scale of
                    // (1.2,1.2,1.2).
                    _hornLTransform.localScale = _hornLBaseScale * _hornLTuneScale;
                }
                if (_hornRTransform != null)
                {
                    _hornRTransform.localPosition = _hornRBasePos + _hornRTuneOffset;
                    _hornRTransform.localRotation = _hornRBaseRot * Quaternion.Euler(_hornRTuneRotation.x, _hornRTuneRotation.y, _hornRTuneRotation.z);
                    _hornRTransform.localScale = _hornRBaseScale * _hornRTuneScale;
                }
            }
            if (_shell != null && _spine != null)
            {
                // TransformVector applies the player root's rotation and scale. The offset
                // therefore follows the player's facing but not the spine's bend, unlike the trunk
                // offset.
                Vector3 pos = _spine.position + transform.TransformVector(_shellTuneOffset);
                Quaternion rot = _spine.rotation * Quaternion.Euler(_shellTuneRotation.x, _shellTuneRotation.y, _shellTuneRotation.z);
                _shell.transform.SetPositionAndRotation(pos, rot);
                // Shell scale is set directly, so the prefab's authored root scale plays no part.
                _shell.transform.localScale = Vector3.one * _shellTuneScale;
            }
            if (_trunk != null && _head != null)
            {
                // Base and tune offsets are summed in head space, then rotated into world space
                // with no scale applied. Example: base (0,0,0) plus the baseline tune puts the
                // trunk 0.18 world units along the head's up axis.
                Vector3 pos = _head.position + _head.rotation * (_trunkBaseOffset + _trunkTuneOffset);
                Quaternion rot = _head.rotation * Quaternion.Euler(_trunkTuneRotation.x, _trunkTuneRotation.y, _trunkTuneRotation.z);
                _trunk.transform.SetPositionAndRotation(pos, rot);
                _trunk.transform.localScale = Vector3.one * _trunkTuneScale;
            }

            // The axis gizmos are parented to the player rather than the bones, so they are
            // re-snapped here like the pieces.
            if (_geomHeadAxisRoot != null && _head != null)
                _geomHeadAxisRoot.transform.SetPositionAndRotation(_head.position, _head.rotation);
            if (_geomSpineAxisRoot != null && _spine != null)
                _geomSpineAxisRoot.transform.SetPositionAndRotation(_spine.position, _spine.rotation);
        }

        /// <summary>
        /// Idempotent - builds the axis gizmos and anchor / pivot markers for whatever pieces exist while
        /// debug is on, and tears them all down when it is off so nothing leaks into a normal playthrough.
        /// </summary>
        private void EnsureGeomDebugGizmos()
        {
            // Teardown runs on every frame that debug is off. Each step is a null check, so it
            // does little once everything is gone.
            if (!GeomDebugEnabled)
            {
                RemoveGeomDebugGizmos();
                return;
            }

            if (_head != null && _geomHeadAxisRoot == null)
                _geomHeadAxisRoot = BuildAxisGizmo(_head, "FairyRaceGeomDebug_HeadAxes");
            if (_spine != null && _geomSpineAxisRoot == null)
                _geomSpineAxisRoot = BuildAxisGizmo(_spine, "FairyRaceGeomDebug_SpineAxes");

            // Each marker is built only when its field is null, which also covers the case where
            // its parent piece was destroyed.
            if (_horns != null && _hornAnchorMarker == null)
                _hornAnchorMarker = MakeMarker(PrimitiveType.Cube, _horns.transform, Vector3.zero, Vector3.one * 0.05f, MakeDebugMaterial(AnchorColor), "Horn anchor (copied from Head every LateUpdate)");

            if (_hornLTransform != null && _hornLMarker == null)
                _hornLMarker = MakeMarker(PrimitiveType.Sphere, _hornLTransform, Vector3.zero, Vector3.one * 0.02f, MakeDebugMaterial(PivotColor), "HornL mesh pivot");
            if (_hornRTransform != null && _hornRMarker == null)
                _hornRMarker = MakeMarker(PrimitiveType.Sphere, _hornRTransform, Vector3.zero, Vector3.one * 0.02f, MakeDebugMaterial(PivotColor), "HornR mesh pivot");

            if (_shell != null && _shellAnchorMarker == null)
                _shellAnchorMarker = MakeMarker(PrimitiveType.Cube, _shell.transform, Vector3.zero, Vector3.one * 0.05f, MakeDebugMaterial(AnchorColor), "Shell anchor (copied from Spine2 every LateUpdate)");

            if (_trunk != null && _trunkMarker == null)
                _trunkMarker = MakeMarker(PrimitiveType.Sphere, _trunk.transform, Vector3.zero, Vector3.one * 0.02f, MakeDebugMaterial(PivotColor), "Trunk pivot");

            // Re-colored every frame, so a piece switch shows at once.
            UpdateGeomTuneHighlight();
        }

        /// <summary>
        /// Colors the pivot marker of the piece being edited white, the others cyan.
        /// </summary>
        private void UpdateGeomTuneHighlight()
        {
            if (!GeomDebugEnabled) return;
            // The shell has only a magenta anchor marker, so selecting Shell leaves all three
            // pivot markers cyan.
            RaceGeomPiece current = PieceOrder[_pieceIndex];
            SetMarkerColor(_hornLMarker, PivotColor, current == RaceGeomPiece.HornL);
            SetMarkerColor(_hornRMarker, PivotColor, current == RaceGeomPiece.HornR);
            SetMarkerColor(_trunkMarker, PivotColor, current == RaceGeomPiece.Trunk);
        }

        private static void SetMarkerColor(GameObject marker, Color normalColor, bool highlighted)
        {
            if (marker == null) return;
            // Each marker already holds its own material from MakeDebugMaterial, so re-coloring
            // one marker leaves the others unchanged.
            Renderer rend = marker.GetComponent<Renderer>();
            if (rend == null || rend.material == null) return;
            rend.material.color = highlighted ? HighlightColor : normalColor;
        }

        /// <summary>
        /// Builds a root snapped to the bone with an origin dot and three thin bars. Each bar is
        /// 0.15 long and centered at 0.075, so it starts at the origin and points along the bone's
        /// positive axis. Colors: +X red, +Y green, +Z blue, and the origin dot shares the green
        /// material.
        /// </summary>
        private GameObject BuildAxisGizmo(Transform bone, string rootName)
        {
            Material mx = MakeDebugMaterial(AxisYColor), my = MakeDebugMaterial(AxisXColor), mz = MakeDebugMaterial(AxisZColor);

            GameObject root = new GameObject(rootName);
            // Parents with worldPositionStays false, then sets the world pose to the bone's
            // explicitly.
            root.transform.SetParent(transform, false);
            root.transform.localScale = Vector3.one;
            root.transform.SetPositionAndRotation(bone.position, bone.rotation);

            // small dot at the bone's actual origin - the one point every colored arrow below shares.
            MakeMarker(PrimitiveType.Sphere, root.transform, Vector3.zero, Vector3.one * 0.035f, mx, "Origin (" + bone.name + " bone position)");

            MakeMarker(PrimitiveType.Cube, root.transform, new Vector3(0.075f, 0f, 0f), new Vector3(0.15f, 0.015f, 0.015f), my, "Axis +X (" + bone.name + ".right)");
            MakeMarker(PrimitiveType.Cube, root.transform, new Vector3(0f, 0.075f, 0f), new Vector3(0.015f, 0.15f, 0.015f), mx, "Axis +Y (" + bone.name + ".up)");
            MakeMarker(PrimitiveType.Cube, root.transform, new Vector3(0f, 0f, 0.075f), new Vector3(0.015f, 0.015f, 0.15f), mz, "Axis +Z (" + bone.name + ".forward)");

            return root;
        }

        private void RemoveGeomDebugGizmos()
        {
            if (_geomHeadAxisRoot != null) { Destroy(_geomHeadAxisRoot); _geomHeadAxisRoot = null; }
            if (_geomSpineAxisRoot != null) { Destroy(_geomSpineAxisRoot); _geomSpineAxisRoot = null; }
            if (_hornAnchorMarker != null) { Destroy(_hornAnchorMarker); _hornAnchorMarker = null; }
            if (_hornLMarker != null) { Destroy(_hornLMarker); _hornLMarker = null; }
            if (_hornRMarker != null) { Destroy(_hornRMarker); _hornRMarker = null; }
            if (_shellAnchorMarker != null) { Destroy(_shellAnchorMarker); _shellAnchorMarker = null; }
            if (_trunkMarker != null) { Destroy(_trunkMarker); _trunkMarker = null; }
        }

        /// <summary>
        /// Creates a new material on each call. It returns null when no shader is found, and
        /// MakeMarker then keeps the primitive's default material. Only the horns' first child
        /// renderer and the shell root's own renderer are checked.
        /// </summary>
        private Material MakeDebugMaterial(Color color)
        {
            // Borrow the shader of whichever model this player actually rendered (horns first, then the
            // shell), with Unlit/Color as a final fallback.
            Shader shader = null;
            Renderer hornRend = _horns != null ? _horns.GetComponentInChildren<Renderer>() : null;
            if (hornRend != null) shader = hornRend.sharedMaterial.shader;
            if (shader == null)
            {
                Renderer shellRend = _shell != null ? _shell.GetComponent<Renderer>() : null;
                if (shellRend != null) shader = shellRend.sharedMaterial.shader;
            }
            if (shader == null) shader = Shader.Find("Unlit/Color");
            if (shader == null) return null;
            return new Material(shader) { color = color };
        }

        private static GameObject MakeMarker(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale, Material mat, string name)
        {
            // Markers are visual only: the collider is removed and shadows are turned off, so they
            // add no physics and cast no shadows on the player.
            GameObject ob = GameObject.CreatePrimitive(type);
            ob.name = name;

            Collider col = ob.GetComponent<Collider>();
            // Destroy is deferred until the end of the frame, so the collider still exists until
            // then.
            if (col != null) Destroy(col);

            // worldPositionStays false keeps localPos and localScale relative to the parent, so a
            // marker under a scaled horn scales with it.
            ob.transform.SetParent(parent, false);
            ob.transform.localPosition = localPos;
            ob.transform.localScale = localScale;

            Renderer rend = ob.GetComponent<Renderer>();
            if (mat != null) rend.material = mat;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;

            return ob;
        }

        /// <summary>
        /// Keys are read in a fixed order each frame: piece, property, step, reset, save. The step
        /// is read after the property key, so a cycle and a step in the same frame use the new
        /// property's step. Pressing decrease and increase together cancels out but prints twice.
        /// </summary>
        private void PollRaceGeomTuneKeys()
        {
            if (!GeomDebugEnabled) return;

            // Only the MainKey of each configured shortcut is checked, so modifier keys in the
            // binding are ignored.
            if (FefKeys.Down(FairyRacePlugin.RaceGeomSwapPieceKey.Value.MainKey))
            {
                _pieceIndex = (_pieceIndex + 1) % PieceOrder.Length;
                PrintTuneState("now editing");
            }

            if (FefKeys.Down(FairyRacePlugin.RaceGeomTuneCycleKey.Value.MainKey))
            {
                _propertyIndex = (_propertyIndex + 1) % PropertyOrder.Length;
                PrintTuneState("now adjusting");
            }

            float step = CurrentTuneStep();
            if (FefKeys.Down(FairyRacePlugin.RaceGeomTuneDecreaseKey.Value.MainKey))
            {
                AdjustCurrentTuneProperty(-step);
                PrintTuneState("adjusted");
            }
            if (FefKeys.Down(FairyRacePlugin.RaceGeomTuneIncreaseKey.Value.MainKey))
            {
                AdjustCurrentTuneProperty(step);
                PrintTuneState("adjusted");
            }

            if (FefKeys.Down(FairyRacePlugin.RaceGeomTuneResetKey.Value.MainKey))
            {
                ResetCurrentPiece();
                PrintTuneState("reset");
            }

            if (FefKeys.Down(FairyRacePlugin.RaceGeomTuneSaveKey.Value.MainKey))
            {
                SaveTuneToFile();
            }
        }

        /// <summary>
        /// Rotations step by 1 degree, scale by 0.02, and the three offsets by 0.005 units.
        /// Example: HornL OffsetY at 0.085, increased twice, becomes 0.095.
        /// </summary>
        private float CurrentTuneStep()
        {
            switch (PropertyOrder[_propertyIndex])
            {
                case RaceGeomTuneProperty.PitchX:
                case RaceGeomTuneProperty.YawY:
                case RaceGeomTuneProperty.RollZ:
                    return 1f;
                case RaceGeomTuneProperty.Scale:
                    return 0.02f;
                default:
                    return 0.005f;
            }
        }

        /// <summary>
        /// Passes the selected piece's three fields by ref, so one routine can edit whichever piece
        /// is selected.
        /// </summary>
        private void AdjustCurrentTuneProperty(float delta)
        {
            switch (PieceOrder[_pieceIndex])
            {
                case RaceGeomPiece.HornL:
                    AdjustTuneFields(ref _hornLTuneOffset, ref _hornLTuneRotation, ref _hornLTuneScale, delta);
                    break;
                case RaceGeomPiece.HornR:
                    AdjustTuneFields(ref _hornRTuneOffset, ref _hornRTuneRotation, ref _hornRTuneScale, delta);
                    break;
                case RaceGeomPiece.Shell:
                    AdjustTuneFields(ref _shellTuneOffset, ref _shellTuneRotation, ref _shellTuneScale, delta);
                    break;
                case RaceGeomPiece.Trunk:
                    AdjustTuneFields(ref _trunkTuneOffset, ref _trunkTuneRotation, ref _trunkTuneScale, delta);
                    break;
            }
        }

        /// <summary>
        /// Changes only the selected component. Scale is clamped at 0.05 so it never reaches zero
        /// or flips sign: 0.06 minus 0.02 gives 0.05, not 0.04. Offsets and angles are unbounded,
        /// and angles are not wrapped, so 359 plus 1 reads 360.
        /// </summary>
        private void AdjustTuneFields(ref Vector3 offset, ref Vector3 rotation, ref float scale, float delta)
        {
            switch (PropertyOrder[_propertyIndex])
            {
                case RaceGeomTuneProperty.OffsetX: offset.x += delta; break;
                case RaceGeomTuneProperty.OffsetY: offset.y += delta; break;
                case RaceGeomTuneProperty.OffsetZ: offset.z += delta; break;
                case RaceGeomTuneProperty.PitchX: rotation.x += delta; break;
                case RaceGeomTuneProperty.YawY: rotation.y += delta; break;
                case RaceGeomTuneProperty.RollZ: rotation.z += delta; break;
                case RaceGeomTuneProperty.Scale: scale = Mathf.Max(0.05f, scale + delta); break;
            }
        }

        /// <summary>
        /// Returns copies of the selected piece's values. The default branch handles Trunk, so
        /// every out parameter is always assigned.
        /// </summary>
        private void GetCurrentPieceValues(out Vector3 offset, out Vector3 rotation, out float scale)
        {
            switch (PieceOrder[_pieceIndex])
            {
                case RaceGeomPiece.HornL:
                    offset = _hornLTuneOffset; rotation = _hornLTuneRotation; scale = _hornLTuneScale;
                    break;
                case RaceGeomPiece.HornR:
                    offset = _hornRTuneOffset; rotation = _hornRTuneRotation; scale = _hornRTuneScale;
                    break;
                case RaceGeomPiece.Shell:
                    offset = _shellTuneOffset; rotation = _shellTuneRotation; scale = _shellTuneScale;
                    break;
                default:
                    offset = _trunkTuneOffset; rotation = _trunkTuneRotation; scale = _trunkTuneScale;
                    break;
            }
        }

        /// <summary>
        /// The single value shown after "=" in the log line and the overlay.
        /// </summary>
        private float CurrentTuneValue()
        {
            GetCurrentPieceValues(out Vector3 offset, out Vector3 rotation, out float scale);
            switch (PropertyOrder[_propertyIndex])
            {
                case RaceGeomTuneProperty.OffsetX: return offset.x;
                case RaceGeomTuneProperty.OffsetY: return offset.y;
                case RaceGeomTuneProperty.OffsetZ: return offset.z;
                case RaceGeomTuneProperty.PitchX: return rotation.x;
                case RaceGeomTuneProperty.YawY: return rotation.y;
                case RaceGeomTuneProperty.RollZ: return rotation.z;
                default: return scale;
            }
        }

        /// <summary>
        /// Restores only the selected piece, so the other pieces keep their edits. Horn scales are
        /// written as 1, which equals their baseline constants.
        /// </summary>
        private void ResetCurrentPiece()
        {
            switch (PieceOrder[_pieceIndex])
            {
                case RaceGeomPiece.HornL: _hornLTuneOffset = HornLBaselineOffset; _hornLTuneRotation = HornLBaselineRotation; _hornLTuneScale = 1f; break;
                case RaceGeomPiece.HornR: _hornRTuneOffset = HornRBaselineOffset; _hornRTuneRotation = HornRBaselineRotation; _hornRTuneScale = 1f; break;
                case RaceGeomPiece.Shell: _shellTuneOffset = ShellBaselineOffset; _shellTuneRotation = ShellBaselineRotation; _shellTuneScale = ShellBaselineScale; break;
                case RaceGeomPiece.Trunk: _trunkTuneOffset = TrunkBaselineOffset; _trunkTuneRotation = TrunkBaselineRotation; _trunkTuneScale = TrunkBaselineScale; break;
            }
        }

        /// <summary>
        /// Builds one line holding the selected value and every piece's values. It formats with the
        /// invariant culture, so decimals always use a point.
        /// </summary>
        private void PrintTuneState(string verb)
        {
            RaceGeomPiece piece = PieceOrder[_pieceIndex];
            RaceGeomTuneProperty prop = PropertyOrder[_propertyIndex];
            string summary = string.Format(CultureInfo.InvariantCulture,
                "racegeomdebug: {0} {1}.{2} = {3:0.000}  |  HornL offset=({4:0.000},{5:0.000},{6:0.000}) rot=({7:0.0},{8:0.0},{9:0.0}) scale={10:0.00}  |  HornR offset=({11:0.000},{12:0.000},{13:0.000}) rot=({14:0.0},{15:0.0},{16:0.0}) scale={17:0.00}  |  Shell offset=({18:0.000},{19:0.000},{20:0.000}) rot=({21:0.0},{22:0.0},{23:0.0}) scale={24:0.00}  |  Trunk offset=({25:0.000},{26:0.000},{27:0.000}) rot=({28:0.0},{29:0.0},{30:0.0}) scale={31:0.00}",
                verb,
                piece,
                prop,
                CurrentTuneValue(),
                _hornLTuneOffset.x, _hornLTuneOffset.y, _hornLTuneOffset.z,
                _hornLTuneRotation.x, _hornLTuneRotation.y, _hornLTuneRotation.z, _hornLTuneScale,
                _hornRTuneOffset.x, _hornRTuneOffset.y, _hornRTuneOffset.z,
                _hornRTuneRotation.x, _hornRTuneRotation.y, _hornRTuneRotation.z, _hornRTuneScale,
                _shellTuneOffset.x, _shellTuneOffset.y, _shellTuneOffset.z,
                _shellTuneRotation.x, _shellTuneRotation.y, _shellTuneRotation.z, _shellTuneScale,
                _trunkTuneOffset.x, _trunkTuneOffset.y, _trunkTuneOffset.z,
                _trunkTuneRotation.x, _trunkTuneRotation.y, _trunkTuneRotation.z, _trunkTuneScale);
            // Console.instance may be null; then only the log line below is written.
            Console.instance?.Print(FefLoc.L(summary));
            Jotunn.Logger.LogInfo("[RaceGeomTune] " + summary);
        }

        /// <summary>
        /// Writes a timestamp header, then one Key=Value line per property with CRLF line endings.
        /// Scales get four decimals, offsets three and angles one. Any exception, such as a missing
        /// directory, is caught and reported as a warning so it does not break Update.
        /// </summary>
        private void SaveTuneToFile()
        {
            try
            {
                string content = string.Format(CultureInfo.InvariantCulture,
                    "RaceGeomTune output - {0}\r\nHornLOffsetX={1:0.000}\r\nHornLOffsetY={2:0.000}\r\nHornLOffsetZ={3:0.000}\r\nHornLPitchX={4:0.0}\r\nHornLYawY={5:0.0}\r\nHornLRollZ={6:0.0}\r\nHornLScale={7:0.0000}\r\nHornROffsetX={8:0.000}\r\nHornROffsetY={9:0.000}\r\nHornROffsetZ={10:0.000}\r\nHornRPitchX={11:0.0}\r\nHornRYawY={12:0.0}\r\nHornRRollZ={13:0.0}\r\nHornRScale={14:0.0000}\r\nShellOffsetX={15:0.000}\r\nShellOffsetY={16:0.000}\r\nShellOffsetZ={17:0.000}\r\nShellPitchX={18:0.0}\r\nShellYawY={19:0.0}\r\nShellRollZ={20:0.0}\r\nShellScale={21:0.0000}\r\nTrunkOffsetX={22:0.000}\r\nTrunkOffsetY={23:0.000}\r\nTrunkOffsetZ={24:0.000}\r\nTrunkPitchX={25:0.0}\r\nTrunkYawY={26:0.0}\r\nTrunkRollZ={27:0.0}\r\nTrunkScale={28:0.0000}\r\n",
                    DateTime.Now,
                    _hornLTuneOffset.x, _hornLTuneOffset.y, _hornLTuneOffset.z, _hornLTuneRotation.x, _hornLTuneRotation.y, _hornLTuneRotation.z, _hornLTuneScale,
                    _hornRTuneOffset.x, _hornRTuneOffset.y, _hornRTuneOffset.z, _hornRTuneRotation.x, _hornRTuneRotation.y, _hornRTuneRotation.z, _hornRTuneScale,
                    _shellTuneOffset.x, _shellTuneOffset.y, _shellTuneOffset.z, _shellTuneRotation.x, _shellTuneRotation.y, _shellTuneRotation.z, _shellTuneScale,
                    _trunkTuneOffset.x, _trunkTuneOffset.y, _trunkTuneOffset.z, _trunkTuneRotation.x, _trunkTuneRotation.y, _trunkTuneRotation.z, _trunkTuneScale);
                System.IO.File.WriteAllText(TuneOutputPath, content);
                string summary = string.Format(CultureInfo.InvariantCulture, "racegeomdebug: saved to {0}", TuneOutputPath);
                Console.instance?.Print(FefLoc.L(summary));
                Jotunn.Logger.LogInfo("[RaceGeomTune] " + summary);
            }
            catch (Exception e)
            {
                string summary = "racegeomdebug: FAILED to save - " + e.Message;
                Console.instance?.Print(FefLoc.L(summary));
                Jotunn.Logger.LogWarning("[RaceGeomTune] " + summary);
            }
        }

        /// <summary>
        /// GUI.skin can only be read during OnGUI, which is why the box style is copied here lazily
        /// rather than in Awake.
        /// </summary>
        private void EnsureTuneStyles()
        {
            if (_tuneLabelStyle != null) return;
            _tuneLabelStyle = new GUIStyle { fontSize = 14, normal = { textColor = Color.white } };
            _tuneBoxStyle = new GUIStyle(GUI.skin.box);
        }

        private void OnGUI()
        {
            // Only the local player's component draws the overlay, so other players' instances add
            // nothing on screen.
            if (_player == null || _player != Player.m_localPlayer) return;
            if (!GeomDebugEnabled) return;

            EnsureTuneStyles();
            RaceGeomPiece piece = PieceOrder[_pieceIndex];
            RaceGeomTuneProperty prop = PropertyOrder[_propertyIndex];
            string text = string.Format(CultureInfo.InvariantCulture,
                "RACE GEOMETRY TUNE - editing {0}\n{1} = {2:0.000}\nHornL: offset=({3:0.000},{4:0.000},{5:0.000}) rot=({6:0.0},{7:0.0},{8:0.0}) scale={9:0.00}\nHornR: offset=({10:0.000},{11:0.000},{12:0.000}) rot=({13:0.0},{14:0.0},{15:0.0}) scale={16:0.00}\nShell: offset=({17:0.000},{18:0.000},{19:0.000}) rot=({20:0.0},{21:0.0},{22:0.0}) scale={23:0.00}\nTrunk: offset=({24:0.000},{25:0.000},{26:0.000}) rot=({27:0.0},{28:0.0},{29:0.0}) scale={30:0.00}",
                piece,
                prop,
                CurrentTuneValue(),
                _hornLTuneOffset.x, _hornLTuneOffset.y, _hornLTuneOffset.z,
                _hornLTuneRotation.x, _hornLTuneRotation.y, _hornLTuneRotation.z, _hornLTuneScale,
                _hornRTuneOffset.x, _hornRTuneOffset.y, _hornRTuneOffset.z,
                _hornRTuneRotation.x, _hornRTuneRotation.y, _hornRTuneRotation.z, _hornRTuneScale,
                _shellTuneOffset.x, _shellTuneOffset.y, _shellTuneOffset.z,
                _shellTuneRotation.x, _shellTuneRotation.y, _shellTuneRotation.z, _shellTuneScale,
                _trunkTuneOffset.x, _trunkTuneOffset.y, _trunkTuneOffset.z,
                _trunkTuneRotation.x, _trunkTuneRotation.y, _trunkTuneRotation.z, _trunkTuneScale);
            // Fixed screen rectangle; the label is inset 10 pixels horizontally and 5 vertically
            // inside the box.
            GUI.Box(new Rect(10f, 220f, 360f, 200f), "", _tuneBoxStyle);
            GUI.Label(new Rect(20f, 225f, 340f, 190f), FefLoc.L(text), _tuneLabelStyle);
        }
    }
}
