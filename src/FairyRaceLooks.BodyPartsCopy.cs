/*
 * Builds, places and animates the extra body parts a race look asks for on a humanoid, and mirrors
 * the race id and appearance onto the ZDO so other peers can read them. Update picks the race to
 * show, which is the owner's own answer or a preview, the ZDO copy for a remote player, or
 * StaticRace for a static figure. It runs the mirror, shape and tint checks on timers and calls
 * Rebuild when the race, RaceLooks.Version, the extra dragon-wing spec or the shape signature
 * changes. Rebuild clears the old parts and creates one Built record per part and side under a
 * shared root, each with the mesh and material from BuildPartObject. LateUpdate runs Place, which
 * poses every part from its bone's world rotation times the stored bind rotation and drives the
 * vertex-animated meshes, less often for bodies that are far away or off screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FairyRace
{
    /// <summary>
    /// Draws a race's body parts (RaceLook.cs) on a humanoid - fitted to the body, no floating parts.
    /// 
    /// A part is not a child of the bone but an object whose ROTATION is
    /// boneWorldRotation * storedRotation, placed every frame.
    /// 
    /// Parts are placed in LateUpdate (after the animator).
    /// </summary>
    public partial class FairyRaceLooks : MonoBehaviour
    {
        // The race id lives on the human's ZDO so a remote player sees it without a custom RPC.
        public static readonly int ZdoRaceKey = StringExtensionMethods.GetStableHashCode("fairyrace.raceid");
        /// <summary>
        /// Keys in the player's custom data where CaptureOriginal stores the colours from before
        /// tinting, as invariant-culture "x,y,z" strings, so a later restore can read them back.
        /// </summary>
        private const string OrigSkinKey = "fairyrace.origskin";
        private const string OrigHairKey = "fairyrace.orighair";

        // Part kinds a hat hides, and part kinds a closed helmet hides as well.
        private static readonly HashSet<string> s_hatKinds = new HashSet<string> { "horn", "ear", "crest", "mane", "spike", "crystal", "fin" };
        /// <summary>
        /// These kinds are hidden only when the helm code's low bits reach 2, a closed helmet; a
        /// hat hides just the kinds in s_hatKinds.
        /// </summary>
        private static readonly HashSet<string> s_faceKinds = new HashSet<string> { "beak", "muzzle", "tusk", "trunk", "jaw", "browridge", "nose", "beard" };

        /// <summary>
        /// Hash of the beard item OwnBeard treats the same as no beard item at all.
        /// </summary>
        private static readonly int s_noBeard = StringExtensionMethods.GetStableHashCode("BeardNone");
        /// <summary>
        /// The single helmet hash HelmKind rates as closed (2), whatever the prefab's hair setting
        /// says.
        /// </summary>
        private static readonly int s_closedHelm = StringExtensionMethods.GetStableHashCode("FEF_ARM_PlateHelm");
        /// <summary>
        /// The helm-and-beard code UpdateHelmHide last applied; -1 matches no real code, so setting
        /// it forces the next call to walk the parts again.
        /// </summary>
        private int _helmHide = -1;
        /// <summary>
        /// Per item hash: 0 none, 1 hat, 2 closed. Shared by every instance, and filled only once
        /// the item's prefab could be found.
        /// </summary>
        private static readonly Dictionary<int, int> s_helmKind = new Dictionary<int, int>();

        private string _appliedRace = "\u0001";   // sentinel: nothing built, so the first frame always builds
        /// <summary>
        /// RaceLooks.Version at the last build; Update and UpdateNpc rebuild whenever the live
        /// version differs from it.
        /// </summary>
        private int _appliedVersion = -1;
        private readonly HashSet<LookPart> _clones = new HashSet<LookPart>(); // reshaped copies of parts in _parts
        /// <summary>
        /// The extra spec id last built, "" or DragonWingsSpec; it starts on the same sentinel as
        /// _appliedRace, so it differs from "" on the first compare.
        /// </summary>
        private string _appliedExtra = "\u0001";
        /// <summary>
        /// The extra spec chosen by the half-second check in Update; a difference from
        /// _appliedExtra counts as a body change.
        /// </summary>
        private string _extra = "";

        // Per-race SHAPE (RaceLook.cs). Part of what the build is keyed on - resizing a body
        // rebuilds once, not every frame.
        private string _shapeApplied = "";
        /// <summary>
        /// The signature FefRaceShape.Signature last returned; when it differs from _shapeApplied,
        /// Update schedules a throttled rebuild.
        /// </summary>
        private string _shapeWant = "";

        /// <summary>
        /// Id of the extra look Rebuild passes to RaceLooks.Get and appends to the race's own
        /// parts.
        /// </summary>
        public const string DragonWingsSpec = "_DragonWings";
        /// <summary>
        /// Multiplied channel by channel into any skin colour Resolve returns, so a white skin
        /// setting resolves to exactly this tone.
        /// </summary>
        public static readonly Color SkinBase = new Color(0.95f, 0.68f, 0.52f);
        /// <summary>
        /// Empty fallback spec UpdateTints uses when no look exists for the applied race, so
        /// TintColor and Resolve always get a non-null spec.
        /// </summary>
        private static readonly LookSpec s_noSpec = new LookSpec { Race = "" };
        private Player _player;
        private Character _npc;                  // the body of a remote player or an ordinary NPC
        /// <summary>
        /// The "Visual" child: its X scale is the part scale and its subtree is where FindBone
        /// searches.
        /// </summary>
        private Transform _visual;
        /// <summary>
        /// True while the race tint is on the local player; it lets Update restore the original
        /// colours once, when the spec stops asking for a tint.
        /// </summary>
        private bool _tinted;
        /// <summary>
        /// Each _next* field holds the Time.time at which its check runs again. All of them start
        /// at zero, so every check runs on the first frame.
        /// </summary>
        private float _nextMirror;
        private float _nextExtraCheck;
        private FairyFlight _flight;
        private WildShapeVisual _wild;
        /// <summary>
        /// Blend from 0 at rest to 1 in flight, moved by Update at 2.5 per second. It drives
        /// opening poses, flaps, feather folds and the glider.
        /// </summary>
        private float _fly;
        private float _nextTintCheck;
        private float _nextShapeCheck;
        private float _nextShapeRebuild;
        /// <summary>
        /// Parent of every built part. Clear destroys it, and Update hides it while a wild shape is
        /// active.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// When non-null, this overrides the built race, but only on the owning peer; the mirrored
        /// and acted-on race stays RaceOf.
        /// </summary>
        private string _previewRace;
        /// <summary>
        /// Race for a static figure. Null, empty or "Human" builds as the null race.
        /// </summary>
        public string StaticRace;
        public bool IsStatic;
        /// <summary>
        /// VisEquipment cached for non-player bodies, looked up on first use by UpdateHelmHide.
        /// </summary>
        private VisEquipment _vis;
        public string ShapeApplied { get { return _shapeApplied; } }

        /// <summary>
        /// One entry per built part per side, so a mirrored part contributes two, in build order;
        /// Place, tint and helm updates all iterate it.
        /// </summary>
        private readonly List<Built> _parts = new List<Built>();
        /// <summary>
        /// Runtime state of one built part on one side: what it follows, what it owns (mesh,
        /// material) and what the per-frame passes last wrote.
        /// </summary>
        private sealed class Built
        {
            public LookPart Spec;
            public Transform Bone;
            /// <summary>
            /// From BindRel; Place sets the world rotation to Bone.rotation * Rel, which equals the
            /// character's rotation while the bone is in its bind pose.
            /// </summary>
            public Quaternion Rel;
            public Transform T;
            public bool Mirrored;
            public Quaternion BaseRot;   // the part's own base rest pose
            /// <summary>
            /// Random 0..10 at build, so identical parts do not wave in step; the sway pass also
            /// advances it over time.
            /// </summary>
            public float Phase;
            public MeshRenderer MR;
            public Material Mat;
            /// <summary>
            /// True when the glow material has the _MembraneDim property; such parts are recoloured
            /// from the scene light on every tint pass instead of being re-textured.
            /// </summary>
            public bool Glow;
            public Mesh Dyn;             // the vertex-animated mesh, when the kind has one
            public Transform[] Arm;      // a glider's arm bones
            public Transform[] Body;     // ... and its body-side bones
            public RaceFit Fit;          // the bone's size, measured under the body it will ride (optional)
            public bool Forge;           // the new builder made this part (smooth vertices + tangents)
            public GearMesh ForgeTail;   // the tail's hull, kept so a sway pass can reshape it in place
            public float SwayT = -1f;   // when this part's sway last ran (negative: not yet)
            /// <summary>
            /// Starts on an impossible colour so the first comparison in UpdateTints differs;
            /// BuildPartObject overwrites it for tinted parts.
            /// </summary>
            public Color LastTint = new Color(-1, -1, -1, -1);
            public float Fold = -1f;     // the keyframe a birdwing was last folded to
            public int FoldUv = -1;      // the frame its UVs were last set to
            public float LastScale = -1f; // the last local scale written to this part's transform
        }

        // A folding wing's keyframes: vertices, UVs and normals per step.
        private class Fold
        {
            public List<Vector3>[] V;
            public List<Vector2>[] U;
            public List<Vector3>[] N;
        }

        /// <summary>
        /// The glider membrane is sampled on an 8 by 6 grid: rows run along the limb (v) and
        /// columns from the body to the arm (u). Both faces of the 7 by 5 cells give 2 × 35 × 6 =
        /// 420 vertices.
        /// </summary>
        private const int GlRows = 8;
        private const int GlCols = 6;
        /// <summary>
        /// Allocated on first use in UpdateGlider and reused; both glider sides of this body share
        /// it because they are updated one after the other.
        /// </summary>
        private Vector3[,] _glGrid;
        private readonly List<Vector3> _glV = new List<Vector3>(); // the morph's vertices, reused each frame
        /// <summary>
        /// The three body-side and three arm-side anchor points of the glider currently being
        /// updated, reused to avoid allocation.
        /// </summary>
        private readonly Vector3[] _glBody = new Vector3[3], _glArm = new Vector3[3];
        /// <summary>
        /// Reused by UpdateWaveTail, which clears it before every rebuild of the tail.
        /// </summary>
        private readonly LookMesh.B _tailB = new LookMesh.B();
        /// <summary>
        /// Scratch lists for the interpolated vertices and normals of a folding wing, cleared on
        /// each use.
        /// </summary>
        private readonly List<Vector3> _foldV = new List<Vector3>(), _foldN = new List<Vector3>();
        // The folding wings' keyframes, one dictionary per body side, keyed on the part.
        private static readonly Dictionary<LookPart, Fold>[] s_wingFolds =
            new[] { new Dictionary<LookPart, Fold>(), new Dictionary<LookPart, Fold>() };

        // Feather folds, one dictionary per body side, keyed on the part like the wings.
        private static readonly Dictionary<LookPart, Fold>[] s_folds =
            new[] { new Dictionary<LookPart, Fold>(), new Dictionary<LookPart, Fold>() };

        /// <summary>
        /// Number of intervals between fold keyframes. Place also uses it as the divisor for
        /// off-screen bodies, which are then placed one frame in ten.
        /// </summary>
        private const int FoldSteps = 10;

        /// <summary>
        /// The main camera and its position, fetched once per frame for all instances; s_camFrame
        /// records the frame they belong to.
        /// </summary>
        private static Camera s_cam;
        private static Vector3 s_camPos;
        private static int s_camFrame = -1;

        /// <summary>
        /// 1 minus how folded the arm was on the last glider update; with two sides, the side
        /// updated last wins.
        /// </summary>
        public float GliderSpread { get; private set; }

        /// <summary>
        /// Uses activeSelf, so a part hidden only because the root is off (wild shape) still counts
        /// as shown.
        /// </summary>
        public bool PartShown(string kind)
        {
            foreach (Built b in _parts) if (b.Spec.Kind == kind && (UnityEngine.Object)b.T != (UnityEngine.Object)null && b.T.gameObject.activeSelf) return true;
            return false;
        }

        public float PartLen(string kind)
        {
            // The first part of that kind in build order; for a reshaped part, Spec is the clone,
            // so this is the reshaped length.
            foreach (Built b in _parts) if (b.Spec.Kind == kind) return b.Spec.Len;
            return 0f;
        }

        // The size and the kind of everything this is wearing, read off the meshes Build made.
        public List<KeyValuePair<string, Vector3>> PartSizes()
        {
            // The sizes are local mesh bounds, taken before the transform's scale; parts without a
            // mesh are skipped and the mirrored side is suffixed "_R".
            List<KeyValuePair<string, Vector3>> r = new List<KeyValuePair<string, Vector3>>();
            foreach (Built b in _parts)
            {
                MeshFilter f = (UnityEngine.Object)b.T != (UnityEngine.Object)null ? b.T.GetComponent<MeshFilter>() : null;
                if ((UnityEngine.Object)f == (UnityEngine.Object)null || (UnityEngine.Object)f.sharedMesh == (UnityEngine.Object)null) continue;
                r.Add(new KeyValuePair<string, Vector3>(b.Spec.Kind + (b.Mirrored ? "_R" : ""), f.sharedMesh.bounds.size));
            }
            return r;
        }

        // What was fitted to what this build: the bone, the size it was measured to, whether the
        // new builder ran.
        public List<string> FitReport()
        {
            // One line per Built, so a mirrored part is listed once for each side; the fit info is
            // added only when the fit has any.
            List<string> r = new List<string>();
            foreach (Built b in _parts)
                r.Add(b.Spec.Kind + (b.Mirrored ? " (mirror)" : "") + " on " + b.Spec.Bone + ": " + (b.Forge ? "smooth" : "old builder")
                    + (b.Fit != null && b.Fit.Info.Length > 0 ? ", " + b.Fit.Info : ""));
            return r;
        }

        public static bool OwnBeard(VisEquipment vis)
        {
            // True only for a real beard item with a live instance that has at least one enabled
            // renderer; a disabled beard does not count.
            if ((UnityEngine.Object)vis == (UnityEngine.Object)null || vis.m_beardItem == 0 || vis.m_beardItem == s_noBeard || (UnityEngine.Object)vis.m_beardItemInstance == (UnityEngine.Object)null) return false;
            Renderer[] rs = vis.m_beardItemInstance.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < rs.Length; i++) if (rs[i].enabled) return true;
            return false;
        }

        // What the helmet on a humanoid's head asks of that head's parts: 0 nothing, 1 a hat,
        // 2 a closed helmet. Cached per item once its prefab is known.
        private static int HelmKind(int hash)
        {
            // Hash zero means no helmet; it is answered without touching the cache.
            if (hash == 0) return 0;
            int k;
            if (s_helmKind.TryGetValue(hash, out k)) return k;
            k = 0;
            // With no ObjectDB or an unknown item, the answer is 0 and is not cached, so a later
            // call can retry once the prefab is available.
            GameObject prefab = (UnityEngine.Object)ObjectDB.instance != (UnityEngine.Object)null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            ItemDrop.ItemData.SharedData sh = (UnityEngine.Object)prefab != (UnityEngine.Object)null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (sh != null && sh.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Hat) k = 1;
            // Checked after the hat rule so this item ends at 2 even if its prefab also says hat.
            if (hash == s_closedHelm) k = 2;
            if ((UnityEngine.Object)prefab != (UnityEngine.Object)null) s_helmKind[hash] = k;
            return k;
        }

        // Hides the head parts the worn helmet (or an own beard) covers.
        private void UpdateHelmHide()
        {
            // Players use their own VisEquipment; other bodies use the component on this object,
            // cached in _vis.
            VisEquipment vis = _player != (UnityEngine.Object)null ? _player.m_visEquipment : (_vis != (UnityEngine.Object)null ? _vis : _vis = GetComponent<VisEquipment>()); // NPCs
            // Packs the helm kind into bits 0–1 and an own beard into bit 2. For example, a hat
            // plus a worn beard gives 1 + 4 = 5: hat kinds and the race's beard part are hidden,
            // face kinds stay.
            int k = (vis != (UnityEngine.Object)null ? HelmKind(vis.m_helmetItem) : 0) + (OwnBeard(vis) ? 4 : 0);
            // Skips when nothing changed; Rebuild and the revelation toggle set _helmHide to -1 to
            // force a pass.
            if (k == _helmHide) return;
            _helmHide = k;
            foreach (Built b in _parts)
            {   // only parts on the head bone are covered
                if ((UnityEngine.Object)b.T == (UnityEngine.Object)null || b.Spec.Bone != "Head") continue;
                // bits 1 hides hat kinds; bits 2 hides both hat and face kinds, since the tests
                // are >= comparisons.
                int bits = k & 3;
                bool on = (bits >= 1 && s_hatKinds.Contains(b.Spec.Kind))
                       || (bits >= 2 && s_faceKinds.Contains(b.Spec.Kind))
                       || ((k & 4) != 0 && b.Spec.Kind == "beard");
                // A revelation-only part stays hidden while revelation is off, even when no helmet
                // covers it, so this pass keeps that gate.
                bool show = !on && (b.Spec.Only != "revelation" || _revelationShown);
                if (b.T.gameObject.activeSelf != show) b.T.gameObject.SetActive(show);
            }
        }

        // A body that is not a Player - its race arrives by ZDO.
        private void UpdateNpc()
        {
            // Bodies without a Character, or whose net view is not yet valid, are left as built.
            if ((UnityEngine.Object)_npc == (UnityEngine.Object)null) return;
            ZNetView nv = _npc.m_nview;
            if ((UnityEngine.Object)nv == (UnityEngine.Object)null || !nv.IsValid()) return;
            string race = nv.GetZDO().GetString(ZdoRaceKey, "");
            // An empty ZDO value becomes null, the same value a human gets, so it compares equal
            // to a null _appliedRace.
            if (string.IsNullOrEmpty(race)) race = null;
            // On the first call _appliedRace is still the sentinel, so this builds even for a null
            // race.
            if (race != _appliedRace || RaceLooks.Version != _appliedVersion)
            { Rebuild(race, RaceLooks.Get(race), ""); _appliedRace = race; _appliedVersion = RaceLooks.Version; _appliedExtra = ""; }
            // Non-player bodies reuse the revelation timer only to refresh the helm hiding, every
            // half second; RevelationActive is not consulted for them.
            if (Time.time >= _nextRevelationCheck) { _nextRevelationCheck = Time.time + 0.5f; UpdateHelmHide(); }
        }

        private void Awake()
        {
            // Exactly one of _player and _npc is set when both components exist; a Player takes
            // precedence.
            _player = GetComponent<Player>();
            if ((UnityEngine.Object)_player == (UnityEngine.Object)null) _npc = GetComponent<Character>();
            _visual = transform.Find("Visual");
        }

        public static bool DragonWingsEligible(Player p)
        {
            // Any exception from the class, level or subclass lookups counts as not eligible.
            try { return (UnityEngine.Object)p != (UnityEngine.Object)null && PlayerClass.Get(p) == "Sorcerer"
                && PlayerLevel.Level(p) >= PlayerLevel.Phb(14) && Subclass.Get(p) != "ChaosSorcery"; }
            catch { return false; }
        }

        // Whether a player carries wings on their own frame.
        public static bool HasNativeWings(Player p)
        {
            if ((UnityEngine.Object)p == (UnityEngine.Object)null) return false;
            FairyFlight ff = p.GetComponent<FairyFlight>();
            // While feather falling, the flight component's own answer replaces every race rule
            // below.
            if ((UnityEngine.Object)ff != (UnityEngine.Object)null && ff.FeatherFalling) return ff.FeatherNativeWings;
            string r = RaceOf(p);
            if (r == "Fairy" || r == "Skyfolk" || r == "Owlkin" || r == "Glidefolk") return true;
            if (r == "Aesborn" && FairyRaceAbilityState.RadiantSoulFlight(p)) return true;
            // The two test flags apply only to the local player, so they do not give wings to
            // remote bodies.
            if (p == Player.m_localPlayer && ((r == "Aesborn" && FefWingSync.TestRevelation) || FefWingSync.TestDragon)) return true;
            return DragonWingsEligible(p);
        }

        private void OnDestroy() { Clear(); }

        // The race for a player: this peer's own answer for THIS peer's player, the ZDO mirror for a
        // remote one.
        public static string RaceOf(Player p)
        {
            if ((UnityEngine.Object)p == (UnityEngine.Object)null) return null;
            ZNetView nv = p.m_nview;
            // The owner answers from Race.Get; others read the ZDO mirror Update writes, and fall
            // back to Race.Get when the mirror is empty or missing.
            if (nv != null && nv.IsValid() && nv.IsOwner()) return Race.Get(p);
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            string r = z != null ? z.GetString(ZdoRaceKey) : "";
            if (!string.IsNullOrEmpty(r)) return r;
            return Race.Get(p);
        }

        // The race to BUILD this frame: your own answer, unless you are previewing another one.
        public static void SetPreviewRace(Player player, string raceId)
        {
            // Does nothing when the player has no looks component; the preview is read only on the
            // owning peer.
            FairyRaceLooks rl = player != (UnityEngine.Object)null ? player.GetComponent<FairyRaceLooks>() : null;
            if ((UnityEngine.Object)rl != (UnityEngine.Object)null) rl._previewRace = raceId;
        }
        public static void ClearPreviewRace(Player player)
        {
            FairyRaceLooks rl = player != (UnityEngine.Object)null ? player.GetComponent<FairyRaceLooks>() : null;
            if ((UnityEngine.Object)rl != (UnityEngine.Object)null) rl._previewRace = null;
        }

        private void Update()
        {
            // A static figure has no net view, so it skips mirroring, shape, tint and flight, and
            // is rebuilt only when its race or the looks version changes.
            if (_player == (UnityEngine.Object)null && IsStatic)
            {
                // A static figure, not a player: built once for its own race.
                string r0 = string.IsNullOrEmpty(StaticRace) || StaticRace == "Human" ? null : StaticRace;
                if (r0 != _appliedRace || RaceLooks.Version != _appliedVersion)
                { Rebuild(r0, RaceLooks.Get(r0), ""); _appliedRace = r0; _appliedVersion = RaceLooks.Version; _appliedExtra = ""; }
                // Static figures refresh helm hiding once a second on the revelation timer.
                if (Time.time >= _nextRevelationCheck) { _nextRevelationCheck = Time.time + 1f; UpdateHelmHide(); }
                return;
            }
            // Any other non-player body takes its race from the ZDO.
            if (_player == (UnityEngine.Object)null) { UpdateNpc(); return; }
            ZNetView nv = _player.m_nview;
            // Without a valid net view there is no ZDO or owner to read, so the frame is skipped
            // entirely.
            if (nv == (UnityEngine.Object)null || !nv.IsValid()) return;
            bool mine = nv.IsOwner();
            string rOwn = RaceOf(_player); // the race every race-keyed system ACTS on
            // A preview changes only what is built on the owner's machine; rOwn is still what gets
            // mirrored.
            string race = mine && _previewRace != null ? _previewRace : rOwn; // what is BUILT

            // Once a second on the owner: race id, appearance and visual scale are written to the
            // ZDO for remote peers.
            if (mine && Time.time >= _nextMirror)
            {
                _nextMirror = Time.time + 1f;
                // Mirror the race id onto the ZDO - the only copy other machines can read.
                // Compared first, so an unchanged value is not written again.
                ZDO z = nv.GetZDO();
                // A null race is stored as "", which RaceOf on a remote peer reads as empty and
                // treats as a fallback.
                string r = rOwn ?? "";
                if (z.GetString(ZdoRaceKey, "") != r) z.Set(ZdoRaceKey, r);
                try
                {
                    // A failure here is only logged; the race id above has already been written.
                    PlayerAppearanceCustom.MirrorToZdo(_player);
                    // The visual scale rides along so the far side can apply it.
                    if ((UnityEngine.Object)_visual != (UnityEngine.Object)null && Mathf.Abs(z.GetFloat(FefRaceShape.ZVisualScale, 0f) - _visual.localScale.x) > 0.001f)
                        z.Set(FefRaceShape.ZVisualScale, _visual.localScale.x);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: mirroring the appearance: " + e.Message); }
            }

            // Fetched every frame for the race being built; it may be null, and the tint and
            // Rebuild code handle that.
            LookSpec spec = RaceLooks.Get(race);
            // The race's SHAPE signature and height, checked on a timer.
            if (Time.time >= _nextShapeCheck)
            {
                // The owner checks five times a second, remote bodies once a second.
                _nextShapeCheck = Time.time + (mine ? 0.2f : 1f);
                try
                {
                    _shapeWant = FefRaceShape.Signature(_player, spec);
                    if (mine)
                    {
                        // The owner reapplies the height when it drifts by more than 0.0005 from
                        // the wanted value.
                        if (Mathf.Abs(FefRaceShape.HeightFor(_player) - FefRaceShape.AppliedHeight(_player)) > 0.0005f)
                            FefRaceShape.ReapplyHeight(_player);
                    }
                    else if ((UnityEngine.Object)_visual != (UnityEngine.Object)null)
                    {
                        // A remote player's visual scale, as their own machine stored it on the ZDO.
                        float want = nv.GetZDO().GetFloat(FefRaceShape.ZVisualScale, 0f);
                        // Zero means the owner never stored a scale; values outside 0.05..5 are
                        // ignored, and a change under 0.001 is not rewritten.
                        if (want > 0.05f && want < 5f && Mathf.Abs(want - _visual.localScale.x) > 0.001f)
                            _visual.localScale = Vector3.one * want;
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: shape check: " + e.Message); }
            }

            // Only the owning peer recolours its player's skin and hair.
            if (mine)
            {
                if (spec != null && (spec.Skin.HasValue || spec.Hair.HasValue))
                {
                    // Captures the colours before the first overwrite; CaptureOriginal itself
                    // returns early once they are stored.
                    if (!_tinted) CaptureOriginal();
                    if (spec.Skin.HasValue)
                    {
                        Color c = spec.Skin.Value;
                        Vector3 t = new Vector3(c.r, c.g, c.b);
                        if (_player.m_skinColor != t) _player.SetSkinColor(t);
                    }
                    if (spec.Hair.HasValue)
                    {
                        Color c = spec.Hair.Value;
                        Vector3 t = new Vector3(c.r, c.g, c.b);
                        if (_player.m_hairColor != t) _player.SetHairColor(t);
                    }
                    // Set even when the colours already matched, so a later spec without a tint
                    // still triggers the restore below.
                    _tinted = true;
                }
                else if (_tinted)
                {
                    // The restore happens once; for a fairy, the original colours are left to
                    // whatever else manages them.
                    _tinted = false;
                    if (!Race.IsFairy(_player))
                    { _player.SetSkinColor(Race.GetOriginalSkinColor(_player)); _player.SetHairColor(Race.GetOriginalHairColor(_player)); }
                }
            }

            if (Time.time >= _nextExtraCheck)
            {
                // Twice a second the extra spec is chosen; races with native wings never get the
                // dragon-wing extra.
                _nextExtraCheck = Time.time + 0.5f;
                // Races with wings of their own take no extra dragon wings.
                bool wingless = race == "Fairy" || race == "Skyfolk" || race == "Owlkin" || race == "Glidefolk";
                _extra = wingless ? "" : (DragonWingsEligible(_player)
                    || (FefWingSync.TestDragon && _player == Player.m_localPlayer)
                    ? DragonWingsSpec : "");
            }
            // A new race, a looks version bump or a change of extra spec rebuilds immediately.
            bool bodyChanged = race != _appliedRace || RaceLooks.Version != _appliedVersion || _extra != _appliedExtra;
            // A SHAPE change alone rebuilds the parts too, throttled.
            bool shapeChanged = !bodyChanged && _shapeWant != _shapeApplied;
            // A shape-only change waits for the throttle: while the signature keeps changing,
            // rebuilds happen at most once every 0.3 s, each taking the latest _shapeWant.
            if (bodyChanged || (shapeChanged && Time.time >= _nextShapeRebuild))
            {
                if (shapeChanged) { FefRaceShape.Rebuilds++; _nextShapeRebuild = Time.time + 0.3f; }
                // Has to be set before Rebuild, which reads _shapeApplied to decide whether to
                // reshape parts; a body change also picks up the latest signature this way.
                _shapeApplied = _shapeWant;
                Rebuild(race, spec, _extra); _appliedRace = race; _appliedVersion = RaceLooks.Version; _appliedExtra = _extra;
            }

            if (_flight == (UnityEngine.Object)null) _flight = GetComponent<FairyFlight>();
            if (_wild == (UnityEngine.Object)null) _wild = GetComponent<WildShapeVisual>();
            // Wild shape hides the root and counts as not flying, so wings fold while
            // shapeshifted.
            bool shape = _wild != (UnityEngine.Object)null && _wild.Active;
            // the whole look is hidden while shapeshifted
            if ((UnityEngine.Object)_root != (UnityEngine.Object)null && _root.activeSelf == shape) _root.SetActive(!shape);
            // Open asks the wing sync whether wings are spread for this player and flight state.
            bool flying = !shape && FefWingSync.Open(_player, _flight);
            // the blend tracks _fly
            _fly = Mathf.MoveTowards(_fly, flying ? 1f : 0f, Time.deltaTime * 2.5f);

            if (Time.time >= _nextRevelationCheck)
            {
                // Revelation is polled four times a second on the player path.
                _nextRevelationCheck = Time.time + 0.25f;
                bool rev = RevelationActive();
                // Revelation-only parts are toggled only when the state flips, so other code's
                // activation is not overridden every poll.
                if (rev != _revelationShown)
                {
                    _revelationShown = rev;
                    foreach (Built b in _parts)
                        if (b.Spec.Only == "revelation" && (UnityEngine.Object)b.T != (UnityEngine.Object)null) b.T.gameObject.SetActive(rev);
                    _helmHide = -1;   // the helm rule's inputs changed
                }
                // Runs on every poll, but returns early unless the helm code changed or was reset
                // above.
                UpdateHelmHide();
            }

        }

        /// <summary>
        /// Rebuild resets it to false because new revelation parts start inactive, so the next poll
        /// shows them again if revelation is on.
        /// </summary>
        private bool _revelationShown; // the revelation state at the last apply
        private float _nextRevelationCheck;

        private bool RevelationActive()
        {
            // Non-player bodies never report revelation.
            if ((UnityEngine.Object)_player == (UnityEngine.Object)null) return false;
            FairyRaceAbilityState state = _player.GetComponent<FairyRaceAbilityState>();
            // Any of three sources is enough: feather revelation in flight, the wing sync's
            // revelation, or an active radiant soul.
            if ((UnityEngine.Object)_flight != (UnityEngine.Object)null && _flight.FeatherRevelation) return true;
            if (FefWingSync.Revelation(_player)) return true;
            return (UnityEngine.Object)state != (UnityEngine.Object)null && state.RadiantSoulActive;
        }

        // Stores the player's own colours once, before the race tint first overwrites them.
        private void CaptureOriginal()
        {
            // Custom data is created if missing, so the colours can be stored on a fresh player.
            if (_player.m_customData == null) _player.m_customData = new Dictionary<string, string>();
            // Stores only the first time; later tints never overwrite the true originals.
            if (_player.m_customData.ContainsKey(OrigSkinKey)) return;
            Vector3 skin = _player.m_skinColor;
            Vector3 hair = _player.m_hairColor;
            _player.m_customData[OrigSkinKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", skin.x, skin.y, skin.z);
            _player.m_customData[OrigHairKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", hair.x, hair.y, hair.z);
        }

        /// <summary>
        /// Releases everything Rebuild made: each part's own mesh and material, its object (with
        /// any light child), the clone fold caches and the root.
        /// </summary>
        private void Clear()
        {
            foreach (Built b in _parts)
            {
                if ((UnityEngine.Object)b.T == (UnityEngine.Object)null) continue;
                MeshFilter f = b.T.GetComponent<MeshFilter>();
                // Each built mesh is created per part by the builders, so it is destroyed here
                // along with the object.
                if ((UnityEngine.Object)f != (UnityEngine.Object)null && (UnityEngine.Object)f.sharedMesh != (UnityEngine.Object)null) UnityEngine.Object.Destroy(f.sharedMesh);
                if ((UnityEngine.Object)b.Mat != (UnityEngine.Object)null) UnityEngine.Object.Destroy(b.Mat);
                UnityEngine.Object.Destroy(b.T.gameObject);
            }
            _parts.Clear();
            // Clones are created per build and key static fold caches; removing them stops those
            // caches from growing with every rebuild.
            foreach (LookPart p in _clones)
            {
                s_wingFolds[0].Remove(p);
                s_wingFolds[1].Remove(p);
                s_folds[0].Remove(p);
                s_folds[1].Remove(p);
            }
            _clones.Clear();
            // The root is destroyed last; every part object is already queued for destruction
            // above.
            if ((UnityEngine.Object)_root != (UnityEngine.Object)null) UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        private float VisualScale
        {
            // Uses only the X scale, assuming uniform scaling; 1 when there is no Visual child.
            get { return (UnityEngine.Object)_visual != (UnityEngine.Object)null ? _visual.localScale.x : 1f; }
        }

        private void Rebuild(string race, LookSpec spec, string extra)
        {
            // Every rebuild starts from nothing, so a rebuild costs new meshes and materials even
            // when only the shape changed.
            Clear();
            List<KeyValuePair<LookPart, LookSpec>> wanted = new List<KeyValuePair<LookPart, LookSpec>>();
            // The race's parts come first, then the extra spec's parts, each paired with the spec
            // used to resolve its colours.
            if (spec != null)
                foreach (LookPart p in spec.Parts) wanted.Add(new KeyValuePair<LookPart, LookSpec>(p, spec));
            LookSpec extraSpec = string.IsNullOrEmpty(extra) ? null : RaceLooks.Get(extra);
            if (extraSpec != null)
                foreach (LookPart p in extraSpec.Parts) wanted.Add(new KeyValuePair<LookPart, LookSpec>(p, spec ?? extraSpec));
            // The head sculpt is requested before the empty check, so a race with no parts still
            // gets its head shape (or a null spec clears it).
            try { FefHeadSculpt.Want(GetComponent<VisEquipment>(), spec); }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: head sculpt: " + e.Message); }
            // With nothing wanted, no root exists and _parts stays empty, so Place returns at
            // once.
            if (wanted.Count == 0) return;

            _root = new GameObject("RaceLookParts");
            _root.transform.SetParent(transform, false);
            int idx = 0;
            Dictionary<string, PartShape> shapes = null;
            // Reshaping applies only to players with an applied shape signature; one PartShape is
            // fetched per kind the spec lists.
            if ((UnityEngine.Object)_player != (UnityEngine.Object)null && !string.IsNullOrEmpty(_shapeApplied))
            {
                shapes = new Dictionary<string, PartShape>();
                foreach (string kind in FefRaceShape.Kinds(spec)) shapes[kind] = FefRaceShape.Get(_player, kind);
            }
            // Keeps the race spec, because the loop variable spec is reassigned to each pair's
            // colour spec.
            LookSpec raceSpec = spec;
            GearBody body = null;
            try
            {
                VisEquipment vis = GetComponent<VisEquipment>();
                // The body is used both to fit parts with the new builder and as a fallback bone
                // lookup; failures leave it null.
                if ((UnityEngine.Object)vis != (UnityEngine.Object)null && (UnityEngine.Object)vis.m_bodyModel != (UnityEngine.Object)null) body = GearBody.Of(vis);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: body for fitting: " + e.Message); }

            foreach (KeyValuePair<LookPart, LookSpec> pair in wanted)
            {
                LookPart part = pair.Key;
                // Only the race's own parts are reshaped; extra parts paired with the race spec
                // fail the Contains test, and extra parts without a race spec fail the first test.
                bool own = (object)pair.Value == (object)raceSpec && raceSpec != null && raceSpec.Parts.Contains(part);
                spec = pair.Value;
                PartShape shape;
                if (shapes != null && own && shapes.TryGetValue(part.Kind, out shape))
                {
                    LookPart reshaped = FefRaceShape.Apply(part, shape);
                    // A reshaped copy is recorded so Clear can drop its fold keyframes from the
                    // static caches.
                    if ((object)reshaped != (object)part) { _clones.Add(reshaped); part = reshaped; }
                }
                // A glider is anchored on its arm bone as named; the side swap is applied later,
                // to the per-side bone chains.
                Transform bone = FindBone(part.Kind == "glider" ? Side(part.Bone, false) : part.Bone);
                // If the armature search fails, the fitting body's own bone lookup is tried before
                // the part is skipped with a warning.
                if ((UnityEngine.Object)bone == (UnityEngine.Object)null && body != null) bone = body.Bone(part.Bone);
                if ((UnityEngine.Object)bone == (UnityEngine.Object)null)
                {
                    Jotunn.Logger.LogWarning("RaceLooks: bone '" + part.Bone + "' not found for " + race + " " + part.Kind);
                    continue;
                }
                // Computed once per part and shared by both sides, since both ride the same bone.
                Quaternion rel = BindRel(bone);
                // Runs twice for a mirrored part; side 1 is the reflected copy.
                for (int side = 0; side < (part.Mirror ? 2 : 1); side++)
                {
                    try
                    {
                        Built b = new Built { Spec = part, Bone = bone, Rel = rel, Mirrored = side == 1, Phase = UnityEngine.Random.value * 10f };
                        if (FefRaceParts.Handles(part.Kind))
                        {
                            Vector3 pos = part.Pos;
                            Quaternion rot = Quaternion.Euler(part.Rot);
                            // Mirrors across the bone's YZ plane: x flips, and negating the
                            // quaternion's y and z reflects the rotation. For example, Euler(0,
                            // 30, 0) becomes Euler(0, -30, 0).
                            if (side == 1)
                            {
                                pos.x = -pos.x;
                                rot = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
                            }
                            // The new builder is given the already mirrored pose and the side, so
                            // its mesh comes out mirrored and is not flipped again later.
                            b.Fit = FefRaceParts.Fit(body, part, part.Bone, pos, rot, side == 1);
                        }
                        // idx advances per side, so the two sides of a part get different texture
                        // seeds.
                        GameObject go = BuildPartObject(part, idx++, spec, side == 1, b);
                        go.transform.SetParent(_root.transform, false);
                        // Revelation-only parts start hidden; the next revelation poll shows them
                        // if revelation is on.
                        if (part.Only == "revelation") go.SetActive(false);
                        b.T = go.transform;
                        if (part.Kind == "glider")
                        {
                            bool m = side == 1;
                            // For the mirrored side, "Right" in each bone name is replaced by
                            // "Left"; missing bones leave nulls, which stop UpdateGlider.
                            b.Arm = new[] { FindBone(Side(part.Bone, m)), FindBone(Side(part.Bone2, m)), FindBone(Side(part.Bone3, m)) };
                            b.Body = new[] { FindBone(Side(part.Body1, m)), FindBone(Side(part.Body2, m)), FindBone(Side(part.Body3, m)) };
                        }
                        // Only parts whose build did not throw are added; a failure is logged and
                        // the other parts continue.
                        _parts.Add(b);
                    }
                    catch (Exception e)
                    {
                        Jotunn.Logger.LogWarning("RaceLooks: building " + race + " " + part.Kind + ": " + e);
                    }
                }
            }
            // Resetting both states lets the next polls re-show revelation parts and reapply helm
            // hiding to the new objects.
            _revelationShown = false;
            _helmHide = -1;
            // Forced placement skips the distance throttle, so new parts are posed before they are
            // first rendered.
            Place(true);
        }

        // A part colour that follows the skin or the hair.
        private Color Resolve(LookSpec spec, Color c, bool skin, bool hair)
        {
            // A spec skin is scaled by SkinBase: for example, skin (0.5, 1, 1) resolves to (0.475,
            // 0.68, 0.52).
            if (skin && spec.Skin.HasValue)
            {
                Color s = spec.Skin.Value;
                return new Color(s.r * SkinBase.r, s.g * SkinBase.g, s.b * SkinBase.b);
            }
            if (skin)
            {
                // Without a player, a fixed skin vector is scaled by SkinBase instead.
                Vector3 s = (UnityEngine.Object)_player != (UnityEngine.Object)null ? _player.m_skinColor : new Vector3(0.76f, 0.8f, 0.86f);
                return new Color(s.x * SkinBase.r, s.y * SkinBase.g, s.z * SkinBase.b);
            }
            // A spec hair colour is used as given, unlike skin; without one, a fixed brown is
            // used.
            if (hair && spec.Hair.HasValue) return spec.Hair.Value;
            if (hair) return new Color(0.3f, 0.2f, 0.12f);
            return c;
        }

        private static string Side(string bone, bool mirrored)
        {
            // Only the mirrored side rewrites the name; null or empty names pass through
            // unchanged.
            if (!string.IsNullOrEmpty(bone)) { if (!mirrored) return bone; return bone.Replace("Right", "Left"); }
            return bone;
        }

        // The colour a part's tint input currently asks for.
        private Color TintColor(LookSpec spec, LookPart p)
        {
            // Bodies without a player get fixed defaults, since there is no appearance data to
            // read.
            if ((UnityEngine.Object)_player == (UnityEngine.Object)null)
            {
                if (p.Tint == "ear") return Resolve(spec, Color.white, true, false);
                if (p.Tint == "tail") return FairyVfx.TailColor;
                if (p.Tint == "wing") return new Color(0.82f, 1f, 0.93f, 1f);
                return Color.white;
            }
            Color? c;
            switch (p.Tint)
            {
                case "ear":
                    c = PlayerAppearanceCustom.TryGetEarColor(_player);
                    return c.HasValue ? c.Value : Resolve(spec, Color.white, true, false);
                case "tail":
                    return PlayerAppearanceCustom.GetTailColor(_player);
                case "wing":
                    c = PlayerAppearanceCustom.TryGetWingColor(_player);
                    return c.HasValue ? c.Value : new Color(0.82f, 1f, 0.93f, 1f);
                default:
                    c = PlayerAppearanceCustom.TryGetPartColor(_player, p.Tint);
                    return c.HasValue ? c.Value : Color.white;
            }
        }

        /// <summary>
        /// Keeps a's alpha; TintColor's alpha is carried this way, and the glow path reads it
        /// separately.
        /// </summary>
        private static Color Mul(Color a, Color b) { return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a); }

        private GameObject BuildPartObject(LookPart p, int idx, LookSpec spec, bool mirrored, Built built)
        {
            // The layer is copied from the character, so the parts render and cull with it.
            GameObject go = new GameObject("RaceLook_" + p.Kind + (mirrored ? "_R" : ""));
            go.layer = gameObject.layer;
            Mesh mesh = null;
            // Default tip for old meshes; the builders overwrite it through their out parameter,
            // and the light is placed halfway to it.
            Vector3 tip = Vector3.up * p.Len;
            if (built.Fit != null)
            {
                try
                {
                    // A null mesh from the new builder falls through to the old builder below
                    // without counting as a failure.
                    mesh = FefRaceParts.Build(p, built.Fit, idx, out tip);
                    built.Forge = (UnityEngine.Object)mesh != (UnityEngine.Object)null;
                }
                catch (Exception e)
                {
                    // A thrown error is counted in FefRaceParts.Failed and the old builder is used
                    // instead.
                    FefRaceParts.Failed++;
                    Jotunn.Logger.LogWarning("RaceLooks: new " + p.Kind + " failed, using the old one: " + e.Message);
                    mesh = null;
                }
            }
            if ((UnityEngine.Object)mesh == (UnityEngine.Object)null) mesh = LookMesh.BuildPartMesh(p, idx, out tip);

            // Old meshes are built for one side, so the mirrored copy negates x and swaps two
            // indices per triangle; reflection alone would turn every face inside out.
            if (mirrored && p.Kind != "glider" && !built.Forge)
            {
                Vector3[] v = mesh.vertices;
                for (int i = 0; i < v.Length; i++) v[i].x = -v[i].x;
                mesh.vertices = v;
                int[] tris = mesh.triangles;
                for (int i = 0; i < tris.Length; i += 3)
                {
                    int t = tris[i];
                    tris[i] = tris[i + 1];
                    tris[i + 1] = t;
                }
                mesh.triangles = tris;
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
            }
            // Meshes rewritten per frame are marked dynamic and kept in Dyn; Place updates only
            // parts that have Dyn.
            if (p.Wave > 0f || p.Kind == "glider" || p.Kind == "birdwing")
            {
                mesh.MarkDynamic();
                built.Dyn = mesh;
            }
            // Replaces the mesh content with the glider topology; its positions come from
            // UpdateGlider.
            if (p.Kind == "glider") BuildGliderMesh(built, mesh);
            bool forgeWing = built.Forge && FefWingModels.IsWing(p.Kind);
            // Tangents are needed because forge wings get a normal map below.
            if (forgeWing) mesh.RecalculateTangents();
            if (p.Kind == "birdwing" && p.FoldFeathers)
            {
                // Keyframes are built now and cached statically per side, so the first fold pass
                // does not pay for them.
                if (built.Forge) WingFoldFrames(p, mirrored, mesh.vertexCount);
                else FoldFrames(p, mirrored, mesh.vertexCount);
            }

            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            built.MR = mr;
            Color colA = Resolve(spec, p.ColorA, p.SkinA, p.HairA);
            Color colB = Resolve(spec, p.ColorB, p.SkinB, p.HairB);
            // Glow materials cast no shadows; gossamer also ignores ColorA and ColorB and uses its
            // own texture.
            if (p.Kind == "gossamer" || p.Mat == "glow")
            {
                Texture2D albedo, mask;
                if (p.Kind == "gossamer") LookMesh.GossamerTex(p.Shape == "hind", idx * 7 + 3, out albedo, out mask);
                else if (forgeWing) FefWingModels.GlowAlbedo(p.Kind, colA, colB, p.Alpha, out albedo, out mask);
                else LookMesh.GlowTex(p.Tex, colA, colB, idx * 31 + p.Kind.Length, p.Alpha, out albedo, out mask);
                built.Mat = LookMesh.NewGlowMaterial(albedo, mask);
                // Records whether this material takes the scene-light recolouring in UpdateTints.
                built.Glow = built.Mat.HasProperty("_MembraneDim");
                mr.sharedMaterial = built.Mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            else
            {
                // Customised tints (ear, tail, wing) multiply the part's raw colours, so the skin
                // or hair resolve is not applied on top; other tints multiply the resolved
                // colours.
                if (!string.IsNullOrEmpty(p.Tint))
                {
                    Color tint = TintColor(spec, p);
                    // Recorded so UpdateTints re-textures only when the tint changes.
                    built.LastTint = tint;
                    bool own = p.Tint == "ear" || p.Tint == "tail" || p.Tint == "wing";
                    colA = Mul(tint, own ? p.ColorA : colA);
                    colB = Mul(tint, own ? p.ColorB : colB);
                }
                built.Mat = LookMesh.NewMaterial(forgeWing ? FefWingModels.Albedo(p.Kind, colA, colB) : LookMesh.Tex(p.Tex, colA, colB, idx * 31 + p.Kind.Length), p.Glow);
                if (forgeWing)
                {
                    LookMesh.SetNormalMap(built.Mat, FefWingModels.Normal(p.Kind));
                    // Resets tiling and offset on whichever of the two texture slots the material
                    // has.
                    foreach (string prop in new[] { "_MainTex", "_BumpMap" })
                    {
                        if (!built.Mat.HasProperty(prop)) continue;
                        built.Mat.SetTextureScale(prop, Vector2.one);
                        built.Mat.SetTextureOffset(prop, Vector2.zero);
                    }
                }
                mr.sharedMaterial = built.Mat;
                mr.shadowCastingMode = ShadowCastingMode.On;
            }

            // A point light at half the tip, without shadows, whose range is the part's Light
            // value; black glow falls back to white.
            if (p.Light > 0f)
            {
                GameObject lgo = new GameObject("RaceLookLight");
                lgo.transform.SetParent(go.transform, false);
                lgo.transform.localPosition = tip * 0.5f;
                Light light = lgo.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = p.Light;
                light.intensity = 1.2f;
                light.color = p.Glow.maxColorComponent > 0f ? p.Glow : Color.white;
                light.shadows = LightShadows.None;
            }
            return go;
        }

        // Recolours glow materials from the scene light, and re-textures tinted parts when their
        // tint input changed.
        private void UpdateTints()
        {
            // Tints resolve against the applied race, which on the owner may be a previewed one.
            LookSpec spec = RaceLooks.Get(_appliedRace) ?? s_noSpec;
            float light = LookMesh.SceneLight;
            foreach (Built b in _parts)
            {
                if ((UnityEngine.Object)b.Mat == (UnityEngine.Object)null) continue;
                LookPart p = b.Spec;
                // Glow parts are recoloured on every tint pass, since the scene light changes
                // continuously.
                if (b.Glow)
                {
                    Color tint = string.IsNullOrEmpty(p.Tint) ? Color.white : TintColor(spec, p);
                    // The tint is dimmed by the scene light: with light 1, gossamer gets 0.6 and
                    // other glow parts 0.42 of the tint.
                    float k = light * (p.Kind == "gossamer" ? 0.6f : 0.42f);
                    b.Mat.SetColor("_Color", new Color(tint.r * k, tint.g * k, tint.b * k, 1f));
                    if (b.Mat.HasProperty("_AlphaMultiplier"))
                        b.Mat.SetFloat("_AlphaMultiplier", string.IsNullOrEmpty(p.Tint) ? 1f : Mathf.Clamp01(tint.a));
                    // Gossamer emission grows with flight: at rest 0.05 times the wing glow, fully
                    // flying 0.15; non-player bodies use a glow of 1.4.
                    Color emission = p.Kind == "gossamer"
                        ? FairyVfx.EyeGlow * (((UnityEngine.Object)_player != (UnityEngine.Object)null ? PlayerAppearanceCustom.GetWingGlow(_player) : 1.4f) * (0.05f + 0.1f * _fly))
                        : p.Glow * 0.3f;
                    b.Mat.SetColor("_EmissionColor", emission);
                }
                else if (!string.IsNullOrEmpty(p.Tint))
                {
                    Color tint = TintColor(spec, p);
                    // A texture is rebuilt only on a change, since each rebuild creates a new one.
                    if (tint == b.LastTint) continue;
                    b.LastTint = tint;
                    bool own = p.Tint == "ear" || p.Tint == "tail" || p.Tint == "wing";
                    Color colA = own ? p.ColorA : Resolve(spec, p.ColorA, p.SkinA, p.HairA);
                    Color colB = own ? p.ColorB : Resolve(spec, p.ColorB, p.SkinB, p.HairB);
                    b.Mat.mainTexture = b.Forge && FefWingModels.IsWing(p.Kind)
                        ? (Texture)FefWingModels.Albedo(p.Kind, Mul(tint, colA), Mul(tint, colB))
                        : (Texture)LookMesh.Tex(p.Tex, Mul(tint, colA), Mul(tint, colB), 7 + p.Kind.Length);
                }
            }
        }

        // The glider membrane's topology: both faces of a grid, vertex positions filled per frame.
        private static void BuildGliderMesh(Built b, Mesh mesh)
        {
            // Every vertex starts at the origin and is unshared (index i uses vertex i), so
            // UpdateGlider can write six positions per cell per face in the same face, row and
            // column order.
            LookMesh.B mb = new LookMesh.B();
            for (int face = 0; face < 2; face++)
                for (int row = 0; row < GlRows - 1; row++)
                    for (int col = 0; col < GlCols - 1; col++)
                    {
                        Vector2 uv0 = new Vector2(col / (float)(GlCols - 1), row / (float)(GlRows - 1));
                        Vector2 uv1 = new Vector2((col + 1) / (float)(GlCols - 1), (row + 1) / (float)(GlRows - 1));
                        Vector2 uvA = new Vector2(uv0.x, uv1.y);
                        Vector2 uvB = new Vector2(uv1.x, uv0.y);
                        // The branch taken depends on face and side together, so the winding flips
                        // on the mirrored side; UpdateGlider uses the same condition.
                        if ((face == 0) != b.Mirrored)
                            mb.Quad(Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, uv0, uvA, uv1, uvB);
                        else
                        {
                            mb.Tri(Vector3.zero, Vector3.zero, Vector3.zero, uv0, uv1, uvA);
                            mb.Tri(Vector3.zero, Vector3.zero, Vector3.zero, uv0, uvB, uv1);
                        }
                    }
            // Clear drops the old builder's content before the new vertices and UVs are set.
            mesh.Clear();
            mesh.SetVertices(mb.V);
            mesh.SetUVs(0, mb.U);
            int[] tris = new int[mb.V.Count];
            for (int i = 0; i < tris.Length; i++) tris[i] = i;
            mesh.SetTriangles(tris, 0);
        }

        // The glider membrane, stretched between the arm and body bones every frame.
        private void UpdateGlider(Built b, float s)
        {
            // Interpolates along three points: t in 0..0.5 covers the first segment and 0.5..1 the
            // second. For example, t = 0.75 gives at = 1.5, seg 1, halfway from pts[1] to pts[2];
            // t = 1 lands on pts[2].
            Vector3 Chain(Vector3[] pts, float t)
            {
                float at = t * 2f;
                int seg = Mathf.Min(1, (int)at);
                return Vector3.Lerp(pts[seg], pts[seg + 1], at - seg);
            }

            // Any missing bone leaves the membrane as it was last drawn.
            if (b.Arm == null || b.Body == null || (UnityEngine.Object)b.Dyn == (UnityEngine.Object)null) return;
            foreach (Transform t in b.Arm) if ((UnityEngine.Object)t == (UnityEngine.Object)null) return;
            foreach (Transform t in b.Body) if ((UnityEngine.Object)t == (UnityEngine.Object)null) return;

            float open = Mathf.SmoothStep(0f, 1f, _fly);
            // Place calls this while the object is inactive precisely so it can be switched on
            // here.
            if (!b.T.gameObject.activeSelf) b.T.gameObject.SetActive(true);
            // The object sits at the root's origin with identity pose, so InverseTransformPoint
            // below maps world points into part space.
            b.T.localPosition = Vector3.zero;
            b.T.localRotation = Quaternion.identity;
            b.T.localScale = Vector3.one;
            LookPart p = b.Spec;
            Vector3 side = transform.right * (b.Mirrored ? -1f : 1f);
            Vector3 back = -transform.forward;
            Vector3 up = transform.up;
            Vector3[] body = _glBody;
            Vector3[] arm = _glArm;
            // Body anchors are pushed sideways by Pos.x and the lowest one by a fixed 0.02, all
            // scaled by the visual scale.
            body[0] = b.Body[0].position + side * p.Pos.x * s;
            body[1] = b.Body[1].position + side * p.Pos.x * s;
            body[2] = b.Body[2].position + side * 0.02f * s;
            // Arm anchors are pushed backward by Pos.z, so the membrane's edge trails behind the
            // arm.
            arm[0] = b.Arm[0].position + back * p.Pos.z * s;
            arm[1] = b.Arm[1].position + back * p.Pos.z * s;
            arm[2] = b.Arm[2].position + back * p.Pos.z * s;
            Vector3 upper = arm[1] - arm[0];
            // Measures how far the upper arm points down: a dot of 0.3 or less is spread (0) and
            // 0.9 or more is fully folded (1). For example, a dot of 0.6 gives 0.5; a zero-length
            // upper arm counts as folded.
            float folded = Mathf.Clamp01(((upper.sqrMagnitude > 1e-06f ? Vector3.Dot(upper.normalized, -up) : 1f) - 0.3f) / 0.6f);
            GliderSpread = 1f - folded;

            Vector3[,] grid = _glGrid ?? (_glGrid = new Vector3[GlRows, GlCols]);
            for (int row = 0; row < GlRows; row++)
            {
                float v = row / (float)(GlRows - 1);
                for (int col = 0; col < GlCols; col++)
                {
                    float u = col / (float)(GlCols - 1);
                    float belly = Mathf.Sin(u * Mathf.PI);
                    // When spread, the middle columns run short near the tip: at u = 0.5, v = 1
                    // and unfolded, along = 0.8, which scallops the trailing edge.
                    float along = v * (1f - 0.2f * belly * v * v * (1f - folded));
                    Vector3 w = Vector3.Lerp(Chain(body, along), Chain(arm, along), u);
                    // When folded, the belly of the membrane tucks back, out and slightly down,
                    // more towards the tip.
                    w += (back * 0.065f + side * 0.02f - up * 0.015f) * belly * folded * s * (0.4f + 0.6f * v);
                    // When spread, the belly billows upward, by half of this at rest and fully in
                    // flight.
                    w += up * belly * 0.04f * s * (1f - folded) * (0.5f + 0.5f * open);
                    grid[row, col] = b.T.InverseTransformPoint(w);
                }
            }

            _glV.Clear();
            for (int face = 0; face < 2; face++)
                for (int row = 0; row < GlRows - 1; row++)
                    for (int col = 0; col < GlCols - 1; col++)
                    {
                        Vector3 p00 = grid[row, col];
                        Vector3 p10 = grid[row + 1, col];
                        Vector3 p11 = grid[row + 1, col + 1];
                        Vector3 p01 = grid[row, col + 1];
                        // Two triangles per cell per face, with the winding flipped for the
                        // mirrored side to match BuildGliderMesh's layout.
                        if ((face == 0) != b.Mirrored)
                        {
                            _glV.Add(p00); _glV.Add(p10); _glV.Add(p11);
                            _glV.Add(p00); _glV.Add(p11); _glV.Add(p01);
                        }
                        else
                        {
                            _glV.Add(p00); _glV.Add(p11); _glV.Add(p10);
                            _glV.Add(p00); _glV.Add(p01); _glV.Add(p11);
                        }
                    }
            b.Dyn.SetVertices(_glV);
            // Normals are recomputed because the unshared vertices give flat shading that has to
            // follow the new shape.
            b.Dyn.RecalculateNormals();
            b.Dyn.RecalculateBounds();
        }

        // Folds a bird wing's feathers between rest and flight.
        private void UpdateBirdFold(Built b)
        {
            // Wings without feather folding stay fully open.
            float open = b.Spec.FoldFeathers ? Mathf.SmoothStep(0f, 1f, _fly) : 1f;
            // Skips changes under 0.01 but still snaps exactly to the ends. For example, a Fold of
            // 0.995 with open at 1 differs by 0.005 but is updated, so the wing reaches the true
            // end pose.
            if (Mathf.Abs(open - b.Fold) < 0.01f && (open != 0f || b.Fold == 0f) && (open != 1f || b.Fold == 1f)) return;

            if (b.Forge)
            {
                // Forge wings without folding only record the value, so the skip test above holds
                // from then on.
                if (!b.Spec.FoldFeathers) { b.Fold = open; return; }
                Fold wf = WingFoldFrames(b.Spec, b.Mirrored, b.Dyn.vertexCount);
                b.Fold = open;
                if (wf == null) return;
                // For example, open 0.37 gives pos 3.7, step 3 and frac 0.7; open 1 gives pos 10,
                // step clamped to 9 and frac 1, landing on keyframe 10.
                float pos = Mathf.Clamp01(open) * FoldSteps;
                int step = Mathf.Clamp((int)pos, 0, FoldSteps - 1);
                float frac = pos - step;
                List<Vector3> v0 = wf.V[step], v1 = wf.V[step + 1];
                List<Vector3> n0 = wf.N[step], n1 = wf.N[step + 1];
                _foldV.Clear();
                _foldN.Clear();
                for (int i = 0; i < v0.Count; i++)
                {
                    _foldV.Add(Vector3.LerpUnclamped(v0[i], v1[i], frac));
                    _foldN.Add(Vector3.LerpUnclamped(n0[i], n1[i], frac));
                }
                b.Dyn.SetVertices(_foldV);
                b.Dyn.SetNormals(_foldN);
                // The normals come from the keyframes, and tangents are recomputed for the normal
                // map.
                b.Dyn.RecalculateTangents();
                b.Dyn.RecalculateBounds();
                return;
            }

            // The old builder's keyframes, cached per side; without them the wing is rebuilt
            // directly at this openness.
            Fold f = FoldFrames(b.Spec, b.Mirrored, b.Dyn.vertexCount);
            if (f == null)
            {
                b.Fold = open;
                LookMesh.B mb = new LookMesh.B();
                LookMesh.BirdWing(mb, b.Spec, open);
                // A rebuild whose vertex count differs from the mesh is dropped rather than
                // breaking the triangle indices.
                if (mb.V.Count != b.Dyn.vertexCount) return;
                // Only positions are mirrored here; the triangles keep the swapped winding set
                // when the part was built.
                if (b.Mirrored)
                {
                    for (int i = 0; i < mb.V.Count; i++)
                    {
                        Vector3 v = mb.V[i];
                        v.x = -v.x;
                        mb.V[i] = v;
                    }
                }
                b.Dyn.SetVertices(mb.V);
                b.Dyn.SetUVs(0, mb.U);
                b.Dyn.RecalculateNormals();
                b.Dyn.RecalculateBounds();
                return;
            }
            b.Fold = open;
            float fpos = Mathf.Clamp01(open) * FoldSteps;
            int fstep = Mathf.Clamp((int)fpos, 0, FoldSteps - 1);
            float ffrac = fpos - fstep;
            List<Vector3> a0 = f.V[fstep], a1 = f.V[fstep + 1];
            _foldV.Clear();
            for (int i = 0; i < a0.Count; i++) _foldV.Add(Vector3.LerpUnclamped(a0[i], a1[i], ffrac));
            b.Dyn.SetVertices(_foldV);
            // UVs snap to the nearer keyframe instead of blending, and are uploaded only when that
            // frame changes. For example, frac 0.7 uses step + 1.
            int uvStep = ffrac < 0.5f ? fstep : fstep + 1;
            if (b.FoldUv != uvStep)
            {
                b.Dyn.SetUVs(0, f.U[uvStep]);
                b.FoldUv = uvStep;
            }
            b.Dyn.RecalculateNormals();
            b.Dyn.RecalculateBounds();
        }

        // A wagging tail from the old builder: the tail is rebuilt with a travelling wave.
        private void UpdateWaveTail(Built b, float speed)
        {
            LookPart p = b.Spec;
            // Amplitude is spread over the rings and grows up to 1.48 times with speed capped at
            // 6. For example, Wave 1 at rest gives 1 / 14 × 2.2 ≈ 0.157 per ring.
            int rings = 14;
            float t = Time.time + b.Phase;
            float amp = p.Wave * (1f + Mathf.Min(speed, 6f) * 0.08f) / rings * 2.2f;
            float baseC = p.Curl / rings;
            float baseT = p.Twist / rings;
            LookMesh.B mb = _tailB;
            mb.Clear();
            Vector3 tip;
            // Called per ring index: the twist grows towards the tip (0.3 + a) and the curl is
            // zero at the base, with both waves travelling along the tail over time.
            LookMesh.BuildTail(mb, p, i =>
            {
                float a = (float)i / rings;
                float twist = Mathf.Sin(t * 1.5f - a * 3.4f) * amp * (0.3f + a);
                float curl = Mathf.Sin(t * 0.9f - a * 2.2f + 1.3f) * amp * 0.45f * a;
                return new Vector2(baseC + curl, baseT + twist);
            }, out tip);
            // A mismatched vertex count is skipped, so the mesh keeps its last shape.
            if (mb.V.Count != b.Dyn.vertexCount) return;
            b.Dyn.SetVertices(mb.V);
            b.Dyn.RecalculateNormals();
            b.Dyn.RecalculateBounds();
        }

        // The same wave for a tail made by the new builder, reshaped in place.
        private void UpdateForgeTail(Built b, float speed)
        {
            LookPart p = b.Spec;
            // Same wave as the old tail, spread over 18 rings.
            int rings = 18;
            float t = Time.time + b.Phase;
            float amp = p.Wave * (1f + Mathf.Min(speed, 6f) * 0.08f) / rings * 2.2f;
            float baseC = p.Curl / rings;
            float baseT = p.Twist / rings;
            // The hull is kept and cleared for each pass, so its buffers are reused.
            if (b.ForgeTail == null) b.ForgeTail = new GearMesh();
            GearMesh gm = b.ForgeTail;
            gm.Clear();
            // A fitted tail waves the fitted copy of the part, so the wave matches the measured
            // size.
            FefRaceParts.Tail(gm, b.Fit != null ? b.Fit.Part : p, i =>
            {
                float a = (float)i / rings;
                float twist = Mathf.Sin(t * 1.5f - a * 3.4f) * amp * (0.3f + a);
                float curl = Mathf.Sin(t * 0.9f - a * 2.2f + 1.3f) * amp * 0.45f * a;
                return new Vector2(baseC + curl, baseT + twist);
            });
            // Refill writes the hull into the existing dynamic mesh, mirroring it for the right
            // side.
            FefRaceParts.Refill(b.Dyn, gm, b.Mirrored);
        }

        private Transform FindBone(string name)
        {
            // Re-finds Visual if it was missing, then searches Armature under it, falling back to
            // Visual or this transform.
            if (_visual == (UnityEngine.Object)null) _visual = transform.Find("Visual");
            Transform search = _visual != (UnityEngine.Object)null ? _visual.Find("Armature") : null;
            return Utils.FindChild(search != (UnityEngine.Object)null ? search : (_visual != (UnityEngine.Object)null ? _visual : transform), name);
        }

        // A dump of the attached parts in character space, for debugging placement.
        public string DescribeParts()
        {
            // Positions are given in the character's frame, so they read the same whichever way
            // the character faces.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("RaceLooks parts for " + (RaceOf(_player) ?? "Human") + ":\n");
            foreach (Built b in _parts)
            {
                if (b.T == (UnityEngine.Object)null) { sb.AppendLine("  (destroyed)"); continue; }
                Vector3 charPos = Quaternion.Inverse(transform.rotation) * (b.T.position - transform.position);
                // the bone's chain up to the character root, since "Head" alone is ambiguous
                string path = b.Bone != (UnityEngine.Object)null ? b.Bone.name : "?";
                // Builds the bone's path up to the character root, since a bare bone name can
                // occur more than once.
                for (Transform t = b.Bone != (UnityEngine.Object)null ? b.Bone.parent : null; t != (UnityEngine.Object)null && t != transform; t = t.parent) path = t.name + "/" + path;
                Renderer r = b.T.GetComponent<Renderer>();
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0} on {1}: charpos=({2:0.00},{3:0.00},{4:0.00}) active={5} bounds={6}", b.Spec.Kind, path, charPos.x, charPos.y, charPos.z, b.T.gameObject.activeInHierarchy, r != (UnityEngine.Object)null ? r.bounds.size.ToString() : "-"));
            }
            return sb.ToString();
        }

        // The rotation that carries the bone's bind pose into the character's frame, read from the
        // first skinned mesh that uses the bone; the bone's current pose when none does.
        private Quaternion BindRel(Transform bone)
        {
            // The inverse bindpose gives the bone's rest rotation in the skinned mesh's space;
            // taken to the character's frame and inverted, it makes Bone.rotation * Rel equal the
            // character's rotation while the bone is at rest. The first skinned mesh that uses the
            // bone and has a bindpose for it wins.
            try
            {
                foreach (SkinnedMeshRenderer smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Transform[] bones = smr.bones;
                    Mesh mesh = smr.sharedMesh;
                    if (bones == null || (UnityEngine.Object)mesh == (UnityEngine.Object)null) continue;
                    int i = Array.IndexOf(bones, bone);
                    // Skips meshes that do not use this bone, or whose bindpose array is shorter
                    // than its bone list.
                    if (i < 0 || i >= mesh.bindposes.Length) continue;
                    Quaternion bind = mesh.bindposes[i].inverse.rotation;
                    return Quaternion.Inverse(Quaternion.Inverse(transform.rotation) * smr.transform.rotation * bind);
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: bind pose for " + bone.name + ": " + e.Message); }
            // The same relation taken from the current pose, so offsets are authored against
            // whatever pose the bone has now.
            return Quaternion.Inverse(bone.rotation) * transform.rotation;
        }

        /// <summary>
        /// Runs after the animator has posed the bones, so parts follow this frame's pose.
        /// </summary>
        private void LateUpdate() { Place(false); }

        private void Place(bool force)
        {
            if (_parts.Count == 0) return;
            // Whether the vertex-animated meshes are rewritten this frame; placement itself can
            // still run.
            bool meshBeat = true;
            // Bodies other than the local player's are placed less often when off screen or far away.
            if (!force && (_player == (UnityEngine.Object)null || _player != Player.m_localPlayer))
            {
                if (s_camFrame != Time.frameCount) { s_camFrame = Time.frameCount; s_cam = Camera.main; s_camPos = s_cam != null ? s_cam.transform.position : Vector3.zero; }
                if (s_cam != null)
                {
                    // The instance id staggers bodies, so throttled bodies do not all update on
                    // the same frame.
                    int phase = Time.frameCount + (GetInstanceID() & 0xFFFF);
                    Vector3 mp = transform.position + Vector3.up;
                    float mgap = (s_camPos - mp).sqrMagnitude;
                    // Within 5 units of the camera, a body counts as in view without a projection.
                    bool mfov = mgap < 25f;
                    // The viewport margins beyond 0..1 keep parts that stick out of the frame
                    // updating as the body nears the edge.
                    if (!mfov) { Vector3 sv = s_cam.WorldToViewportPoint(mp); mfov = sv.z > 0f && sv.x > -0.35f && sv.x < 1.35f && sv.y > -0.45f && sv.y < 1.45f; }
                    if (!mfov)
                    {
                        // Off screen, the whole placement runs one frame in ten.
                        if (phase % FoldSteps != 0) return;
                    }
                    else if (mgap > 1600f) { if (phase % 4 != 0) return; }
                    else meshBeat = phase % (mgap > 225f ? 3 : 2) == 0;
                }
            }
            float vs = VisualScale;
            // Non-player bodies count as standing still for tail and flap speed.
            float speed = _player != (UnityEngine.Object)null ? _player.GetVelocity().magnitude : 0f;
            if (Time.time >= _nextTintCheck)
            {
                _nextTintCheck = Time.time + 0.1f;
                // Tints are checked ten times a second, not every frame.
                UpdateTints();
            }
            foreach (Built b in _parts)
            {
                if ((UnityEngine.Object)b.T == (UnityEngine.Object)null || (UnityEngine.Object)b.Bone == (UnityEngine.Object)null) continue;
                // A glider is updated on mesh beats, or at once while inactive so it is switched
                // on.
                if (b.Spec.Kind == "glider") { if (meshBeat || !b.T.gameObject.activeSelf) UpdateGlider(b, vs); continue; }
                float open = 1f;
                // Flying-only parts hide once almost closed and scale with the opening below, so
                // they grow in and shrink away.
                if (b.Spec.Only == "flying")
                {
                    open = Mathf.SmoothStep(0f, 1f, _fly);
                    bool show = open > 0.01f;
                    if (b.T.gameObject.activeSelf != show) b.T.gameObject.SetActive(show);
                    if (!show) continue;
                }
                if (b.Spec.Wave > 0f && b.Dyn != (UnityEngine.Object)null && meshBeat)
                { if (b.Forge) UpdateForgeTail(b, speed); else UpdateWaveTail(b, speed); }
                // Wings run every placed frame; UpdateBirdFold skips small changes by itself.
                if (b.Spec.Kind == "birdwing" && b.Dyn != (UnityEngine.Object)null) UpdateBirdFold(b);

                // The part rides the bone's ROTATION composed with the stored bind rotation.
                Quaternion rot = b.Bone.rotation * b.Rel;

                // Aimed (RaceLook.cs): the part turns its own frame to look along the bone
                // towards its first child.
                if (b.Spec.Aim && b.Bone.childCount > 0)
                {
                    Vector3 d = b.Bone.GetChild(0).position - b.Bone.position;
                    if (d.sqrMagnitude > 0.000001f)
                    {
                        Vector3 prim = rot * Vector3.forward;
                        // Up follows the bone towards its first child, and forward keeps the
                        // part's own forward projected off that axis; with a zero projection the
                        // result is undefined.
                        rot = Quaternion.LookRotation(Vector3.ProjectOnPlane(prim, d.normalized).normalized, d.normalized);
                    }
                }

                Vector3 pos = b.Spec.Pos;
                // The offsets are in the bone-relative frame from BindRel, so at rest they act in
                // character space.
                Quaternion rotOff = Quaternion.Euler(b.Spec.Rot);

                // Opening: parts with an open pose are slerped to it as the character takes off.
                if (b.Spec.HasOpen) rotOff = Quaternion.Slerp(rotOff, Quaternion.Euler(b.Spec.Open), Mathf.SmoothStep(0f, 1f, _fly));

                // Flap: an idle flap that grows to the full flap, faster with speed, in flight.
                if (b.Spec.Flap > 0f || b.Spec.IdleFlap > 0f)
                {
                    // A sine at Hz with a quarter-strength octave; the amplitude blends from
                    // IdleFlap at rest to Flap in flight, up to 1.3 times at speed 10.
                    float wt = Time.time * b.Spec.Hz * Mathf.PI * 2f;
                    float wave = Mathf.Sin(wt) + 0.25f * Mathf.Sin(wt * 2f);
                    float amp = Mathf.Lerp(b.Spec.IdleFlap, b.Spec.Flap * (1f + Mathf.Min(speed, 10f) * 0.03f), _fly);
                    // Pre-multiplied, so the flap turns about the part's parent-frame Z before the
                    // authored rotation.
                    rotOff = Quaternion.Euler(0, 0, -wave * amp) * rotOff;
                }

                if (b.Mirrored)
                {
                    // The same reflection used at build, applied after opening and flap so both
                    // sides flap in mirror.
                    pos.x = -pos.x;
                    rotOff = new Quaternion(rotOff.x, -rotOff.y, -rotOff.z, rotOff.w);
                }

                // The position measured for this bone, when this build measured one.
                if (b.Fit != null && b.Fit.HasPos) pos = b.Fit.Pos;

                // The sway rides the part's rotation.
                if (b.Spec.Sway > 0f)
                {
                    // The step is capped at 0.25 s, so a long gap does not jump the phase, and the
                    // first pass adds nothing.
                    float dt = b.SwayT < 0f ? 0f : Mathf.Min(0.25f, Time.time - b.SwayT);
                    b.SwayT = Time.time;
                    b.Phase += dt * (1.3f + speed * 0.35f);
                    if (b.Phase > 1e4f) b.Phase -= 6283.1855f; // keep the phase small before the float loses precision
                    float ph = b.Phase;
                    float amt = b.Spec.Sway * (1f + Mathf.Min(speed, 6f) * 0.12f);
                    // Rolls about Z at full amount and pitches about X at 0.4 of it and 1.7 times
                    // the rate; the sway grows with speed up to 1.72 times at speed 6.
                    rotOff = rotOff * Quaternion.Euler(Mathf.Sin(ph * 1.7f) * amt * 0.4f, 0f, Mathf.Sin(ph) * amt);
                }
                // The offset is scaled by the visual scale, so parts stay on a resized body.
                b.T.SetPositionAndRotation(b.Bone.position + rot * (pos * vs), rot * rotOff);
                float sc = vs * open;   // grows in with the wings
                // The scale is written only when it changes, avoiding a transform write every
                // frame.
                if (sc != b.LastScale) { b.LastScale = sc; b.T.localScale = Vector3.one * sc; }
            }
        }

        // A debug dump of the skeleton: key bones in character space, their pose against the bind
        // pose, the eye, and the names of the transforms under the visual.
        public string Probe()
        {
            // Reports the fixed bones that exist, their character-space positions and their
            // rotation against the bind relation.
            StringBuilder sb = new StringBuilder();
            Transform root = (UnityEngine.Object)_visual != (UnityEngine.Object)null ? _visual : transform;
            sb.AppendLine("RaceLooks probe: visual scale " + VisualScale.ToString() + ", race " + (RaceOf(_player) ?? "Human"));
            foreach (string name in new[] { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftShoulder", "RightShoulder", "LeftArm", "RightArm", "Jaw", "HeadTop_End" })
            {
                Transform bone = FindBone(name);
                if ((UnityEngine.Object)bone == (UnityEngine.Object)null) { sb.AppendLine("  " + name + ": (none)"); continue; }
                Vector3 charPos = Quaternion.Inverse(transform.rotation) * (bone.position - transform.position);
                Quaternion rel = BindRel(bone);
                // This is identity while the bone is in its bind pose, so a non-zero value shows
                // how far the animator has moved it.
                Quaternion delta = Quaternion.Inverse(transform.rotation) * bone.rotation * rel;
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}: charpos=({1:0.000},{2:0.000},{3:0.000}) poseDelta={4}", name, charPos.x, charPos.y, charPos.z, delta.eulerAngles));
            }
            Vector3 eye = Quaternion.Inverse(transform.rotation) * (_player.m_eye.position - transform.position);
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  eye: ({0:0.000},{1:0.000},{2:0.000})", eye.x, eye.y, eye.z));
            List<string> names = new List<string>();
            // Lists transforms that have children or names containing "_end", capped at 120 names.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.childCount > 0 || t.name.Contains("_end")) names.Add(t.name);
            sb.AppendLine("  transforms: " + string.Join(" ", names.Take(120)));
            return sb.ToString();
        }
    }
}
