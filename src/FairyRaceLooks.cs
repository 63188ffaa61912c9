/*
 * Builds a race's extra body parts on a character's skeleton, then colours, animates and places
 * them every frame. Awake finds the Player or Character and its Visual transform. Each Update
 * decides which race to show: a player's own or previewed race, the race field of another client's
 * ZDO, a static figure's StaticRace, or an NPC's ZDO field. When the race, data version, extra
 * wings, shape signature or body model changes, Rebuild clears and rebuilds the parts. Update also
 * handles tinting and hiding under helmets, held items and revelation. LateUpdate writes bone
 * scales and the hip drop first, then Place poses every part, with less frequent updates for
 * distant characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Utils;
using HarmonyLib;

namespace FairyRace
{
    /// <summary>
    /// Builds a race's extra body parts (ears, tails, wings, horns...) on a character's skeleton,
    /// colours and animates them, and keeps them placed on their bones every frame.
    /// </summary>
    public partial class FairyRaceLooks : MonoBehaviour
    {
        /// <summary>
        /// Hashed key of the ZDO string field that holds a player's race id. The owner writes it in
        /// Update, and UpdateNpc and RaceOf read it. An empty string means no race.
        /// </summary>
        public static readonly int ZdoRaceKey = "fairyrace.raceid".GetStableHashCode();

        /// <summary>Part kinds hidden under any helmet.</summary>
        private static readonly HashSet<string> s_hatKinds = new HashSet<string>
            { "horn", "ear", "crest", "mane", "spike", "crystal", "fin" };
        /// <summary>Part kinds hidden under a face-covering helmet.</summary>
        private static readonly HashSet<string> s_faceKinds = new HashSet<string>
            { "beak", "muzzle", "tusk", "trunk", "jaw", "browridge", "nose", "beard" };
        /// <summary>
        /// Hash of the "no beard" item. OwnBeard treats it like an empty beard slot.
        /// </summary>
        private static readonly int s_noBeard = "BeardNone".GetStableHashCode();
        /// <summary>
        /// Cache from item hash to helmet kind. HelmKind fills it only for prefabs it found, and it
        /// is shared by every instance.
        /// </summary>
        private static readonly Dictionary<int, int> s_helmKind = new Dictionary<int, int>();
        /// <summary>
        /// This one helmet counts as face-covering (kind 2), whatever its hair-hide setting says.
        /// </summary>
        private static readonly int s_closedHelm = "FEF_ARM_PlateHelm".GetStableHashCode();

        /// <summary>
        /// Keys in the player's custom data for the pre-tint skin and hair colours. CaptureOriginal
        /// stores them as invariant "x,y,z" text.
        /// </summary>
        private const string OrigSkinKey = "fairyrace.origskin";
        private const string OrigHairKey = "fairyrace.orighair";

        /// <summary>
        /// What a helmet is fit for, read off the item itself (0 none, 1 hair-type, 2 face-type).
        /// </summary>
        private static int HelmKind(int hash)
        {
            // An item hash of 0 means no helmet is worn, so the cache is not consulted.
            if (hash == 0) return 0;
            if (s_helmKind.TryGetValue(hash, out int k)) return k;
            k = 0;
            // ObjectDB may not exist yet. Then pf stays null, k stays 0, and nothing is cached, so
            // a later call asks again.
            GameObject pf = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            var d = pf ? pf.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // A helmet that hides all hair counts as kind 1. Any other hair setting leaves 0
            // unless the next line overrides it.
            if (d != null && d.m_helmetHideHair == ItemDrop.ItemData.HelmetHairType.Full) k = 1;
            if (hash == s_closedHelm) k = 2;
            if (pf != null) s_helmKind[hash] = k;   // never cache a prefab the ObjectDB hadn't loaded yet
            return k;
        }

        // ---- The model ----
        public float TailLateral; // lateral offset of the tail root from the legs' midline; debug var
        /// <summary>
        /// Cached skin colour, whether it is valid, and the body renderer it was sampled from. A
        /// different renderer forces a new sample.
        /// </summary>
        Color _bodyColour; bool _bodyColourSet; SkinnedMeshRenderer _bodyColourFor;
        public int PatchSamples; // texels that contributed to the colour sample; debug var

        /// <summary>
        /// Upper-leg bones cached for PelvisFrame, and the next time UpdateTubeColour may run.
        /// </summary>
        Transform _pelL, _pelR; float _tubeNext;
        /// <summary>
        /// Pelvis parts whose root probe has already been logged. Place also uses it to run
        /// TailRootProbe once per part.
        /// </summary>
        readonly HashSet<Transform> _tailLogged = new HashSet<Transform>();
        /// <summary>
        /// Tails whose tube material has been decided. UpdateTubeColour skips every part in this
        /// set.
        /// </summary>
        readonly HashSet<Built> _tubeFixed = new HashSet<Built>();

        /// <summary>
        /// Returns the midpoint between the upper legs and a rotation whose up is the character's
        /// up and whose forward is square to the hip axis. It returns false, with the character's
        /// own pose left in the outputs, when a leg bone is missing or the legs line up vertically.
        /// </summary>
        bool PelvisFrame(out Vector3 mid, out Quaternion rot)
        {
            // These defaults let callers that ignore a false result still get a usable pose.
            mid = transform.position; rot = transform.rotation;
            if (!_pelL) _pelL = FindBone("LeftUpLeg");
            if (!_pelR) _pelR = FindBone("RightUpLeg");
            if (!_pelL || !_pelR) return false;
            mid = (_pelL.position + _pelR.position) * 0.5f;
            Vector3 up = transform.up;
            // Projecting onto the character's horizontal plane drops any height gap between the
            // legs, for example mid-stride, so only the left-to-right axis remains.
            Vector3 side = Vector3.ProjectOnPlane(_pelR.position - _pelL.position, up);
            // Both legs at the same plan position give no side axis to build a frame from.
            if (side.sqrMagnitude < 1e-6f) return false;
            // With side pointing from left leg to right leg and up upward, Unity's left-handed
            // cross product yields forward.
            Vector3 fwd = Vector3.Cross(side.normalized, up);        // the hips' own forward
            // If the legs are found swapped the cross product points backward, so it is flipped to
            // agree with the character's forward.
            if (Vector3.Dot(fwd, transform.forward) < 0) fwd = -fwd;
            rot = Quaternion.LookRotation(fwd, up);
            return true;
        }

        /// <summary>The character's own body mesh: the skinned renderer with the most vertices
        /// outside our parts.</summary>
        SkinnedMeshRenderer BodyRenderer()
        {
            // Picks the skinned renderer with the largest vertex count, inactive ones included.
            // Because the comparison is strict, a tie keeps the first one found. It returns null
            // if no renderer has a mesh.
            SkinnedMeshRenderer best = null;
            int most = 0;
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                // Renderers under the parts root are this component's own and never count as the
                // body.
                if (_root != null && smr.transform.IsChildOf(_root.transform)) continue;
                if (smr.sharedMesh.vertexCount > most)
                {
                    most = smr.sharedMesh.vertexCount;
                    best = smr;
                }
            }
            return best;
        }

        /// <summary>A copy of the body's material with its own maps stripped, drawing this texture.</summary>
        Material TubeMaterial(Texture2D tex)
        {
            // Copies the body's material so a tube tail is lit like the skin. It returns null when
            // there is no body or body material, and callers then fall back to their own material.
            SkinnedMeshRenderer body = BodyRenderer();
            Material src = body != null ? body.sharedMaterial : null;
            if (src == null) return null;
            var mat = new Material(src) { name = "RaceLookTube" };
            // Every listed map the shader has is cleared, so only tex is drawn over the tube's own
            // UVs.
            foreach (string prop in new[] { "_BumpMap", "_EmissionMap", "_MetallicGlossMap", "_OcclusionMap",
                "_DetailAlbedoMap", "_DetailNormalMap", "_ChestTex", "_SkinBumpMap", "_ParallaxMap", "_LegsTex",
                "_ChestBumpTex", "_LegsBumpTex", "_ChestMetal", "_LegsMetal" })
                if (mat.HasProperty(prop)) mat.SetTexture(prop, null);
            // With the normal and emission maps gone, their keywords are switched off too.
            mat.DisableKeyword("_NORMALMAP");
            mat.DisableKeyword("_EMISSION");
            mat.mainTexture = tex;
            if (mat.HasProperty("_MainTex"))
            {
                // The body's tiling and offset were copied with the material. Resetting them maps
                // tex once over the tube's 0..1 UVs.
                mat.SetTextureScale("_MainTex", Vector2.one);
                mat.SetTextureOffset("_MainTex", Vector2.zero);
            }
            // A white colour keeps the body's tint from multiplying tex again. A low gloss, no
            // metal, black emission and a zero cutoff mean no texel is clipped.
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.15f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0f);
            return mat;
        }

        /// <summary>Debug probe: where the pelvis tail's root sits against the body and the legs.</summary>
        public bool TailRootProbe(out Vector3 root, out Bounds body, out Vector3 legMid, out string info)
        {
            // All outputs get defaults so every early false leaves them defined.
            root = Vector3.zero;
            body = default(Bounds);
            legMid = Vector3.zero;
            info = "";
            Transform tail = null;
            // Only the first pelvis-mounted tail is probed.
            foreach (var b in _parts)
            {
                if (b.T != null && b.Spec != null && b.Spec.Kind == "tail" && b.Spec.Pelvis)
                {
                    tail = b.T;
                    break;
                }
            }
            if (tail == null) return false;
            SkinnedMeshRenderer smr = BodyRenderer();
            if (smr == null) return false;
            body = smr.bounds;
            root = tail.position;
            // Without both leg bones there is no midline to measure against.
            if (!PelvisFrame(out legMid, out _)) return false;
            // TailLateral is the root's signed distance along the left-to-right hip axis. For
            // example, a root 0.02 toward the right leg gives +0.02.
            TailLateral = Vector3.Dot(root - legMid,
                Vector3.ProjectOnPlane(_pelR.position - _pelL.position, transform.up).normalized);
            info = string.Format(CultureInfo.InvariantCulture,
                "root=({0:0.000},{1:0.000},{2:0.000}) legMid=({3:0.000},{4:0.000},{5:0.000}) bodyCentre=({6:0.000},{7:0.000},{8:0.000}) bodySize=({9:0.00},{10:0.00},{11:0.00}) creature=({12:0.000},{13:0.000},{14:0.000}) visualScale={15:0.000} partLossy={16:0.000} legL={17}({18:0.000},{19:0.000},{20:0.000}) legR={21}({22:0.000},{23:0.000},{24:0.000})",
                root.x, root.y, root.z, legMid.x, legMid.y, legMid.z,
                body.center.x, body.center.y, body.center.z, body.size.x, body.size.y, body.size.z,
                transform.position.x, transform.position.y, transform.position.z,
                VisualScale, tail.lossyScale.x,
                _pelL.name, _pelL.position.x, _pelL.position.y, _pelL.position.z,
                _pelR.name, _pelR.position.x, _pelR.position.y, _pelR.position.z);
            // HashSet.Add is true only the first time, so each tail transform is logged once.
            if (_tailLogged.Add(tail)) Jotunn.Logger.LogInfo("tails2 probe: " + info);
            return true;
        }

        /// <summary>The skin's own colour around the pelvis, read off the body texture; cached per
        /// body renderer.</summary>
        bool SampleBodyColour(out Color col)
        {
            // Gray is what callers get on failure.
            col = Color.gray;
            SkinnedMeshRenderer smr = BodyRenderer();
            // A cached colour is reused only while the body renderer is unchanged.
            if (_bodyColourSet && smr == _bodyColourFor)
            {
                col = _bodyColour;
                return true;
            }
            // Without a renderer or material, the cache is left as it was and false is returned.
            if (smr == null || smr.sharedMaterial == null) return false;
            // The renderer is recorded before sampling, so a cache hit later compares against it.
            _bodyColourFor = smr;
            Material mat = smr.sharedMaterial;
            // The tint comes from _Color when the shader has one. Its alpha is forced to 1 so it
            // never fades the result.
            Texture tex = mat.HasProperty("_MainTex") ? mat.mainTexture : null;
            Color tint = mat.HasProperty("_Color") ? mat.color : Color.white;
            tint.a = 1f;
            Color avg = Color.gray;
            if (tex != null)
            {
                // Blitting into a 256x256 temporary target lets any texture be read back at a
                // fixed size, even one the CPU cannot read directly.
                RenderTexture rt = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The active render target is saved here and restored after ReadPixels, so other
                // rendering is not left drawing into rt.
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                var read = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                read.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                Color[] px = read.GetPixels();
                // The read-back texture is only needed for its pixel array.
                Destroy(read);
                float r = 0f, g = 0f, bl = 0f, n = 0f;
                // Only texels used by skin near the pelvis count. The mesh is baked in its current
                // pose, each vertex is taken to world space, and vertices farther than radius from
                // the leg midpoint are dropped.
                if (PelvisFrame(out Vector3 mid, out _))
                {
                    var baked = new Mesh();
                    smr.BakeMesh(baked);
                    Vector3[] verts = baked.vertices;
                    Vector2[] uvs = baked.uv;
                    Matrix4x4 toWorld = smr.transform.localToWorldMatrix;
                    // The radius is 30% of the body bounds' height, with a minimum of 0.06. For
                    // example, bounds 1.8 high give 0.54.
                    float radius = Mathf.Max(0.06f, smr.bounds.size.y * 0.3f);
                    // Sampling needs a UV for every vertex. Otherwise n stays 0 and the fallback
                    // below runs.
                    if (uvs != null && uvs.Length == verts.Length)
                    {
                        for (int i = 0; i < verts.Length; i++)
                        {
                            if ((toWorld.MultiplyPoint3x4(verts[i]) - mid).magnitude > radius) continue;
                            // Repeat wraps tiled UVs into 0..1 before scaling to a 0..255 index.
                            // For example, u = 1.25 wraps to 0.25, giving column 63. The row is
                            // y*256 because the array is row-major.
                            int y = Mathf.Clamp((int)(Mathf.Repeat(uvs[i].y, 1f) * 255f), 0, 255);
                            int x = Mathf.Clamp((int)(Mathf.Repeat(uvs[i].x, 1f) * 255f), 0, 255);
                            Color texel = px[y * 256 + x];
                            // Nearly transparent texels (alpha below 0.2) are skipped so cut-out
                            // areas don't darken the average.
                            if (texel.a < 0.2f) continue;
                            r += texel.r; g += texel.g; bl += texel.b; n++;
                        }
                    }
                    Destroy(baked);
                }
                // Fewer than 8 texels near the pelvis is taken as too few to trust.
                if (n < 8f)
                {
                    // too few texels near the pelvis: the whole texture's average instead
                    r = g = bl = n = 0f;
                    foreach (var texel in px)
                    {
                        if (texel.a < 0.2f) continue;
                        r += texel.r; g += texel.g; bl += texel.b; n++;
                    }
                }
                // With n still 0, avg stays gray.
                if (n > 0f) avg = new Color(r / n, g / n, bl / n, 1f);
                PatchSamples = (int)n;
            }
            // The texture average is multiplied by the material tint. With no texture, gray times
            // the tint is used.
            _bodyColour = new Color(avg.r * tint.r, avg.g * tint.g, avg.b * tint.b, 1f);
            _bodyColourSet = true;
            col = _bodyColour;
            // This log runs once per new sample, not on cache hits.
            Jotunn.Logger.LogInfo("tails3 body colour: " + _bodyColour + " texels=" + PatchSamples
                + " renderer=" + smr.name + " shader=" + smr.sharedMaterial.shader.name + " tint=" + tint);
            return true;
        }

        /// <summary>
        /// At most twice a second, gives each tube tail (R1 above 0) not yet handled a texture. The
        /// texture uses the part's own colours or the sampled skin, wrapped in TubeMaterial.
        /// </summary>
        void UpdateTubeColour()
        {
            if (Time.time < _tubeNext) return;
            _tubeNext = Time.time + 0.5f;   // the body can change mid-game
            foreach (var b in _parts)
            {
                // This filter skips parts without a renderer, parts that are not tails, solid
                // tails, and tails already handled.
                if (!b.MR || b.Spec == null || b.Spec.Kind != "tail" || b.Spec.R1 <= 0f
                    || _tubeFixed.Contains(b)) continue;
                Color light, dark;
                if (b.Spec.OwnColour)
                {
                    light = b.Spec.ColorA; dark = b.Spec.ColorB;
                    light.a = 1f; dark.a = 1f;
                }
                else
                {
                    // A tail matches the body: the skin's own colour.
                    if (!SampleBodyColour(out Color skin)) return;
                    // The light shade is 4% toward white and the dark shade is 82% of the skin.
                    // For example, skin (0.6, 0.45, 0.35) gives dark (0.492, 0.369, 0.287).
                    light = Color.Lerp(skin, Color.white, 0.04f);
                    dark = skin * 0.82f; dark.a = 1f;
                }
                // The texture seed is index*31 plus the kind's length. For "tail" at part index 2
                // that is 66.
                Material built = TubeMaterial(LookMesh.Tex(b.Spec.Tex, light, dark,
                    _parts.IndexOf(b) * 31 + b.Spec.Kind.Length));
                // When TubeMaterial returns null the old material stays, but the tail is still
                // marked at the end, so it is not retried.
                if (built != null)
                {
                    // b.Mat is set as well, so Clear destroys this material with the part.
                    b.Mat = built;
                    b.MR.sharedMaterial = built;
                    System.Text.StringBuilder s = new System.Text.StringBuilder(
                        "tails3 tube material: shader=" + built.shader.name + " tex="
                        + (built.mainTexture != null ? built.mainTexture.name : "none"));
                    foreach (string names in new[] { "_Color", "_SkinColor", "_HairColor",
                        "_Tint", "_EmissionColor" })
                        if (built.HasProperty(names)) s.Append(" " + names + "=" + built.GetColor(names));
                    Jotunn.Logger.LogInfo(s.ToString());
                }
                _tubeFixed.Add(b);
            }
        }

        /// <summary>For the debug dump: each part, its bone and whether it rides that bone plainly.</summary>
        public List<(string Tag, Transform Bone, Transform T, bool BoneAligned)> AttachedParts()
        {
            // Lists each part with its bone. The flag is true only for a part whose pose is its
            // bone's rotation times Rel: not levelled, not aimed, not placed by a chest fit, not a
            // glider, and active in the hierarchy.
            var list = new List<(string, Transform, Transform, bool)>();
            foreach (var b in _parts)
            {
                if (b.T == null || b.Bone == null || b.Spec == null) continue;
                bool plainBone = !b.Spec.Level && !b.Spec.Aim
                    && (b.Fit == null || !b.Fit.HasPos)     // not moved by a per-chest fit
                    && b.Spec.Kind != "glider"              // assembles its own world frame
                    && b.T.gameObject.activeInHierarchy;
                list.Add((b.Spec.Kind + "@" + b.Bone.name, b.Bone, b.T, plainBone));
            }
            return list;
        }

        /// <summary>Debug probe: the body colour sampled and the average colour of a tail's texture.</summary>
        public bool TailColourProbe(out Color body, out Color tail)
        {
            // Returns the sampled body colour and the plain average of the first readable tube
            // tail texture. It is false when sampling fails or no readable tail texture exists.
            body = tail = Color.gray;
            if (!SampleBodyColour(out body)) return false;
            foreach (var b in _parts)
            {
                if (b.MR != null && b.Spec != null && b.Spec.Kind == "tail" && b.Spec.R1 > 0f
                    && b.MR.sharedMaterial != null)   // guard null material first
                {
                    var tex = b.MR.sharedMaterial.mainTexture as Texture2D;
                    // GetPixels needs a CPU-readable texture, so unreadable ones are skipped.
                    if (tex != null && tex.isReadable)
                    {
                        Color[] px = tex.GetPixels();
                        float r = 0f, g = 0f, bl = 0f;
                        foreach (var p in px) { r += p.r; g += p.g; bl += p.b; }
                        tail = new Color(r / px.Length, g / px.Length, bl / px.Length, 1f);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Base skin tone multiplied into skin-coloured parts.</summary>
        public static readonly Color SkinBase = new Color(0.95f, 0.68f, 0.52f);

        /// <summary>
        /// Wing tint used when no custom wing colour is set.
        /// </summary>
        static readonly Color WingDefault = Color.white;
        /// <summary>
        /// Empty spec that UpdateTints passes on when the applied race has no spec, so tint lookups
        /// never get null.
        /// </summary>
        static readonly LookSpec s_noSpec = new LookSpec { Race = "" };
        /// <summary>
        /// Pairs of static fold-frame caches keyed by part and shared by all characters. Clear
        /// removes this figure's cloned parts from every one of them.
        /// </summary>
        static readonly Dictionary<LookPart, Fold>[] s_wingFolds =
            { new Dictionary<LookPart, Fold>(), new Dictionary<LookPart, Fold>() };
        static readonly Dictionary<LookPart, Fold>[] s_folds =
            { new Dictionary<LookPart, Fold>(), new Dictionary<LookPart, Fold>() };
        /// <summary>
        /// The main camera and its position are looked up once per frame for all instances. A frame
        /// of -1 forces the first lookup.
        /// </summary>
        static Camera s_cam;
        static Vector3 s_camPos;
        static int s_camFrame = -1;
        /// <summary>
        /// A fold holds FoldSteps+1 poses (0 to 10). UpdateBirdFold blends between pose step and
        /// step+1.
        /// </summary>
        const int FoldSteps = 10;

        Player _player;
        Character _creatureCh;
        Character _npc;
        Transform _visual;
        bool _tinted;
        /// <summary>
        /// A sentinel that equals neither null nor any race id, so the first Update always
        /// rebuilds. ApplyBodyBones reads it as no race.
        /// </summary>
        string _appliedRace = "\u0001";
        int _appliedVersion = -1;   // -1 forces the first build
        /// <summary>
        /// Time after which the owner next mirrors race and scale into the ZDO.
        /// </summary>
        float _nextMirror;
        float _nextRevelationCheck;
        bool _revelationShown;
        bool _heldHidden;
        FefRaceModelBody _raceBody;
        float _nextExtraCheck;
        FairyFlight _flight;
        WildShapeVisual _wild;
        float _fly;             // 0 on the ground, 1 flying
        float _nextTintCheck;
        int _helmHide = -1;     // applied helmet class: bits 0-1 helmet kind, bit 2 own beard
        float _nextShapeCheck;
        float _nextShapeRebuild;
        /// <summary>
        /// The same sentinel as _appliedRace, so the first player Update counts the extra as
        /// changed.
        /// </summary>
        string _appliedExtra = "\u0001";
        string _extra = "";
        public const string DragonWingsSpec = "_DragonWings";
        /// <summary>
        /// The shape signature last built and the one currently wanted. A difference triggers a
        /// throttled rebuild.
        /// </summary>
        string _shapeApplied = "", _shapeWant = "";
        /// <summary>
        /// Parts cloned by FefRaceShape.Apply for this figure. Clear evicts them from the static
        /// fold caches.
        /// </summary>
        readonly HashSet<LookPart> _clones = new HashSet<LookPart>();

        /// <summary>Places every part on its bone now.</summary>
        public void PlaceAfterClips() { Place(true); }

        /// <summary>
        /// Parent of every part object. Clear destroys it, and Update turns it off while a wild
        /// shape is active.
        /// </summary>
        GameObject _root;
        readonly List<Built> _parts = new List<Built>();
        string _previewRace;
        int _builtModel = -1;   // the body model the parts were built to

        /// <summary>
        /// Scratch buffers reused every frame by the glider, tail and fold updates instead of
        /// allocating new ones.
        /// </summary>
        readonly List<Vector3> _glV = new List<Vector3>();
        readonly Vector3[] _glBody = new Vector3[3];
        readonly Vector3[] _glArm = new Vector3[3];
        Vector3[,] _glGrid;
        readonly LookMesh.B _tailB = new LookMesh.B();
        readonly List<Vector3> _foldV = new List<Vector3>();
        readonly List<Vector3> _foldN = new List<Vector3>();

        /// <summary>The race currently shown on this figure.</summary>
        public string ShownRace { get; private set; }

        /// <summary>The race a static (non-player) figure is dressed as.</summary>
        public string StaticRace;
        /// <summary>
        /// With no Player, true selects the StaticRace path in Update instead of the NPC path.
        /// </summary>
        public bool IsStatic;

        /// <summary>Shows this player's parts as another race on her own client; null restores her own.</summary>
        public static void SetPreviewRace(Player player, string raceId)
        {
            // A player without this component is silently ignored.
            var looks = player != null ? player.GetComponent<FairyRaceLooks>() : null;
            if (looks != null) looks._previewRace = raceId;
        }

        public static void ClearPreviewRace(Player player)
        {
            var looks = player != null ? player.GetComponent<FairyRaceLooks>() : null;
            if (looks != null) looks._previewRace = null;
        }

        /// <summary>
        /// Runs once a frame. It picks the race to show, keeps the ZDO mirror, tints and shape
        /// current, rebuilds parts when needed, and updates flight blend and hiding.
        /// </summary>
        void Update()
        {
            // Tube colouring runs for every kind of figure, before the branches below return.
            UpdateTubeColour();
            // A static figure's race is its own StaticRace, not any player's.
            if (_player == null && IsStatic)
            {
                // An empty StaticRace or "Human" means no race, stored as null.
                string old = string.IsNullOrEmpty(StaticRace) || StaticRace == "Human"
                    ? null : StaticRace;
                // A static figure rebuilds only on a race or data-version change. It never gets
                // shapes or extra wings.
                if (old != _appliedRace || RaceLooks.Version != _appliedVersion)
                { Rebuild(old, RaceLooks.Get(old), ""); _appliedRace = old; _appliedVersion = RaceLooks.Version; _appliedExtra = ""; }
                // Static figures check helmet and beard hiding once a second.
                if (Time.time >= _nextRevelationCheck) { _nextRevelationCheck = Time.time + 1f; UpdateHelmHide(); }
                return;
            }
            // A non-static figure without a Player follows its Character's ZDO instead.
            if (_player == null) { UpdateNpc(); return; }
            ZNetView nv = _player.m_nview;
            // Nothing runs until the network view is valid, since the ZDO is read below.
            if (nv == null || !nv.IsValid()) return;
            bool mine = nv.IsOwner();

            string actual = RaceOf(_player);
            // A preview race applies only on the owner's own client. Everyone else sees the actual
            // race.
            string desired = mine && _previewRace != null ? _previewRace : actual;
            ShownRace = desired;

            // The owner mirrors the race into our ZDO field so every client can draw it.
            if (mine && Time.time >= _nextMirror)
            {
                _nextMirror = Time.time + 1f;
                var z = nv.GetZDO();
                // No race is mirrored as an empty string. UpdateNpc maps that to null, and RaceOf
                // falls back to Race.Get.
                string want = actual ?? "";
                // The field is written only when it differs from the stored value.
                if (z.GetString(ZdoRaceKey, "") != want) z.Set(ZdoRaceKey, want);
                try
                {
                    PlayerAppearanceCustom.MirrorToZdo(_player);
                    // The visual scale is mirrored only when it differs from the stored one by
                    // more than 0.001.
                    if (_visual != null
                        && Mathf.Abs(z.GetFloat(FefRaceShape.ZVisualScale, 0f)
                                     - _visual.localScale.x) > 0.001f)
                        z.Set(FefRaceShape.ZVisualScale, _visual.localScale.x);
                }
                catch (Exception e) { Jotunn.Logger.LogWarning($"RaceLooks: mirroring the appearance: {e.Message}"); }
            }

            LookSpec spec = RaceLooks.Get(desired);

            // The per-player shape of the parts, and the height that goes with it.
            if (Time.time >= _nextShapeCheck)
            {
                // The owner checks the shape five times a second, others once a second.
                _nextShapeCheck = Time.time + (mine ? 0.2f : 1f);
                try
                {
                    _shapeWant = FefRaceShape.Signature(_player, spec);
                    if (mine)
                    {
                        // Height is reapplied when the wanted and applied heights drift apart by
                        // more than 0.0005.
                        if (Mathf.Abs(FefRaceShape.HeightFor(_player) - FefRaceShape.AppliedHeight(_player)) > 0.0005f)
                            FefRaceShape.ReapplyHeight(_player);
                    }
                    else if (_visual != null)
                    {
                        // Everyone else wears the scale the owner stored.
                        float scale = _player.m_nview.GetZDO().GetFloat(FefRaceShape.ZVisualScale, 0f);
                        // Only scales between 0.05 and 5 are accepted. The default 0, meaning the
                        // owner has not written a scale, is ignored.
                        if (scale > 0.05f && scale < 5f && Mathf.Abs(scale - _visual.localScale.x) > 0.001f)
                            _visual.localScale = Vector3.one * scale;
                    }
                }
                catch (Exception e) { Jotunn.Logger.LogWarning($"RaceLooks: shape check: {e.Message}"); }
            }

            // The owner tints skin and hair to the race's colours, and restores them when it stops.
            if (mine)
            {
                // A race is dressed when it currently defines a skin or a hair tint.
                bool dressed = spec != null && (RaceLooks.SkinNow(spec) != null || RaceLooks.HairNow(spec) != null);
                if (dressed)
                {
                    // CaptureOriginal reads the player's real colours, so it runs before the tint.
                    if (!_tinted) CaptureOriginal();
                    Color? sk = RaceLooks.SkinNow(spec);
                    // Each colour is set only when it differs, so the setters are not called every
                    // frame.
                    if (sk.HasValue)
                    {
                        Color c = sk.Value;
                        Vector3 tint = new Vector3(c.r, c.g, c.b);
                        if (_player.m_skinColor != tint) _player.SetSkinColor(tint);
                    }
                    Color? ha = RaceLooks.HairNow(spec);
                    if (ha.HasValue)
                    {
                        Color c = ha.Value;
                        Vector3 tint = new Vector3(c.r, c.g, c.b);
                        if (_player.m_hairColor != tint) _player.SetHairColor(tint);
                    }
                    _tinted = true;
                }
                else if (_tinted)
                {
                    // When the race stops tinting, the stored original colours are put back. Fairy
                    // players are left as they are.
                    _tinted = false;
                    if (!Race.IsFairy(_player))
                    {
                        _player.SetSkinColor(Race.GetOriginalSkinColor(_player));
                        _player.SetHairColor(Race.GetOriginalHairColor(_player));
                    }
                }
            }

            if (Time.time >= _nextExtraCheck)
            {
                // Extra wings are re-decided every 0.5 s.
                _nextExtraCheck = Time.time + 0.5f;
                // A winged race already has wings; the dragon ones go on anyone else eligible.
                bool winged = desired == "Fairy" || desired == "Skyfolk"
                    || desired == "Owlkin" || desired == "Glidefolk";
                // A race without wings of its own gets the dragon-wing spec when eligible, or on
                // the local player while the dragon test switch is on.
                _extra = winged ? ""
                    : DragonWingsEligible(_player)
                      || (FefWingSync.TestDragon && _player == Player.m_localPlayer)
                        ? DragonWingsSpec : "";
            }
            // A shape-only change rebuilds at most every 0.3s.
            bool shapeRebuild = desired == _appliedRace && RaceLooks.Version == _appliedVersion
                                 && _extra == _appliedExtra && _shapeWant != _shapeApplied;
            // Rebuild on a changed race, data version or extra wings. Also rebuild on a shape-only
            // change once its 0.3 s throttle has passed, or on a body-model switch since the last
            // build. _builtModel is -1 before any build.
            if (desired != _appliedRace || RaceLooks.Version != _appliedVersion || _extra != _appliedExtra
                || (shapeRebuild && Time.time >= _nextShapeRebuild)
                || (_builtModel >= 0 && BodyModel() != _builtModel))
            {
                // Only shape-only rebuilds are counted and throttled.
                if (shapeRebuild)
                {
                    FefRaceShape.Rebuilds++;
                    _nextShapeRebuild = Time.time + 0.3f;
                }
                // The signature is applied before Rebuild, because Rebuild reads _shapeApplied to
                // decide whether per-kind shapes apply.
                _shapeApplied = _shapeWant;
                Rebuild(desired, spec, _extra);
                _appliedRace = desired;
                _appliedVersion = RaceLooks.Version;
                _appliedExtra = _extra;
            }
            try { FefHelmHide.Tick(_player); } catch (Exception e) { Jotunn.Logger.LogWarning($"helmhide1 tick: {e.Message}"); }
            // A separate try so a throw in one never stops the other.
            try { FefArmourHide.Tick(_player); } catch (Exception e) { Jotunn.Logger.LogWarning($"armourhide1 tick: {e.Message}"); }

            // Both components are looked up lazily, because they may be added after Awake.
            if (_flight == null) _flight = GetComponent<FairyFlight>();
            if (_wild == null) _wild = GetComponent<WildShapeVisual>();
            bool wild = _wild != null && _wild.Active;     // the parts are drawn by the creature then
            // The root is shown whenever no wild shape is active, with SetActive called only on a
            // mismatch.
            if (_root != null && _root.activeSelf == wild) _root.SetActive(!wild);
            bool flying = !wild && FefWingSync.Open(_player, _flight);
            if (!flying && !wild && _player == null)
            {
                if (_creatureCh == null) _creatureCh = GetComponentInParent<Character>();
                flying = _creatureCh != null
                    && (_creatureCh.IsFlying() || FefFolkFlyClips.Flaring(_creatureCh));
            }
            // _fly eases at 2.5 per second, so a full change between ground and flight takes 0.4
            // s.
            _fly = Mathf.MoveTowards(_fly, flying ? 1f : 0f, Time.deltaTime * 2.5f);

            if (Time.time >= _nextRevelationCheck)
            {
                // The revelation state is checked four times a second.
                _nextRevelationCheck = Time.time + 0.25f;
                bool rev = RevelationActive();
                // Revelation-only parts are shown or hidden only when the state flips.
                if (rev != _revelationShown)
                {
                    _revelationShown = rev;
                    foreach (var b in _parts)
                        if (b.Spec.Only == "revelation" && b.T != null) b.T.gameObject.SetActive(rev);
                    // Revelation just wrote active states on head parts too, so the helmet hide
                    // must be applied again even when the helmet is unchanged.
                    _helmHide = -1;   // re-decide the helmet hide on this pass
                }
                UpdateHelmHide();
            }
            // The held-item hide is checked every frame but acts only on transitions.
            UpdateHeldHide();
        }

        /// <summary>Hides right-hand parts marked "hide" while the right hand holds something.
        /// Re-applied on transitions only.</summary>
        void UpdateHeldHide()
        {
            // Only players have the body component that reports a held right hand.
            if (_player == null) return;
            if (_raceBody == null) _raceBody = _player.GetComponent<FefRaceModelBody>();
            // The hand counts as holding something if it was marked within the last 2 frames. For
            // example, marked at frame 100 it is held through frame 102 and released at 103.
            bool held = _raceBody != null && _raceBody.RightHeldFrame >= 0
                && Time.frameCount - _raceBody.RightHeldFrame <= 2;
            if (held == _heldHidden) return;
            _heldHidden = held;
            foreach (var b in _parts)
            {
                // Only parts with Held set to "hide" on a bone whose name starts with "Right" are
                // affected.
                if (b.T == null || b.Spec.Held != "hide" || b.Spec.Bone == null
                    || !b.Spec.Bone.StartsWith("Right")) continue;
                // Showing a part again still respects revelation-only parts.
                bool want = !held && (b.Spec.Only != "revelation" || _revelationShown);
                if (b.T.gameObject.activeSelf != want) b.T.gameObject.SetActive(want);
            }
        }

        /// <summary>True when the equipped beard is a real beard (not 'none') that still has
        /// visible renderers.</summary>
        public static bool OwnBeard(VisEquipment vis)
        {
            // An empty slot, the "no beard" item or a missing instance are all treated as no
            // beard.
            if (vis == null || vis.m_beardItem == 0 || vis.m_beardItem == s_noBeard
                || vis.m_beardItemInstance == null) return false;
            // Only enabled renderers count. A beard hidden by HideVanillaHairOnOwnHead therefore
            // reads as no beard.
            foreach (var r in vis.m_beardItemInstance.GetComponentsInChildren<Renderer>())
                if (r.enabled) return true;
            return false;
        }

        /// <summary>Hides head parts under the worn helmet, and beard parts over a real beard.</summary>
        void UpdateHelmHide()
        {
            // Players use their own VisEquipment. Other figures look theirs up once and cache it.
            var vis = _player ? _player.m_visEquipment : (_vis != null ? _vis : (_vis = GetComponent<VisEquipment>()));
            // Bits 0-1 hold the helmet kind (0, 1 or 2) and bit 2 marks an own beard. For example,
            // a face helmet over a beard gives 2 + 4 = 6.
            int want = (vis ? HelmKind(vis.m_helmetItem) : 0)
                       + (OwnBeard(vis) ? 4 : 0);
            // Unchanged equipment leaves every part as it is. Rebuild and revelation reset
            // _helmHide to -1 to force a pass.
            if (want == _helmHide) return;
            _helmHide = want;
            foreach (var b in _parts)
            {
                // Only head-mounted parts are affected.
                if (b.T == null || b.Spec.Bone != "Head") continue;
                int mask = want & 3;
                // Generated kit parts hide under any helmet unless their Hide is "helm". Those
                // hide only under a face-covering helmet.
                bool known = FefRaceShape.IsGeneratedKit(b.Spec);
                bool withHelm = known && b.Spec.Hide == "helm";
                // Kind 1 hides hat kinds, and kind 2 also hides face kinds. A beard part hides
                // over a real beard. For example, a beak under a kind-1 helmet stays shown,
                // because face kinds need kind 2.
                bool hide = (mask >= 1 && (s_hatKinds.Contains(b.Spec.Kind) || (known && !withHelm)))
                            || (mask >= 2 && (s_faceKinds.Contains(b.Spec.Kind) || withHelm))
                            || ((want & 4) != 0 && b.Spec.Kind == "beard");
                // Revelation-only parts stay hidden while revelation is off, even when the helmet
                // allows them.
                bool newActive = !hide && (b.Spec.Only != "revelation" || _revelationShown);
                if (b.T.gameObject.activeSelf != newActive) b.T.gameObject.SetActive(newActive);
            }
        }

        /// <summary>
        /// VisEquipment cached for figures that are not players.
        /// </summary>
        VisEquipment _vis;
        /// <summary>
        /// Eases _fly from the creature's flight state, then follows the race stored in its ZDO.
        /// Extra wings and per-player shapes never apply to NPCs.
        /// </summary>
        void UpdateNpc()
        {
            if (_creatureCh == null) _creatureCh = GetComponentInParent<Character>();
            _fly = Mathf.MoveTowards(_fly,
                _creatureCh != null && !_creatureCh.IsPlayer() && _creatureCh.IsFlying() ? 1f : 0f,
                Time.deltaTime * 2.5f);
            // _npc is set in Awake only when no Player exists. Without it only the flight blend
            // runs.
            if (_npc == null) return;
            ZNetView nv = _npc.m_nview;
            if (nv == null || !nv.IsValid()) return;
            string desired = nv.GetZDO().GetString(ZdoRaceKey, "");
            // An empty field is turned into null so it matches the no-race value used elsewhere.
            if (string.IsNullOrEmpty(desired)) desired = null;
            if (desired != _appliedRace || RaceLooks.Version != _appliedVersion)
            {
                Rebuild(desired, RaceLooks.Get(desired), "");
                _appliedRace = desired;
                _appliedVersion = RaceLooks.Version;
                _appliedExtra = "";
            }
            if (Time.time >= _nextRevelationCheck)
            {
                // NPCs check helmet and beard hiding twice a second.
                _nextRevelationCheck = Time.time + 0.5f;
                UpdateHelmHide();
            }
        }

        /// <summary>
        /// Revelation is true when any of feather revelation, wing sync or radiant soul is on. It
        /// is always false for figures without a Player.
        /// </summary>
        bool RevelationActive()
        {
            if (_player == null) return false;
            FairyRaceAbilityState ab = _player.GetComponent<FairyRaceAbilityState>();
            return (_flight != null && _flight.FeatherRevelation)
                || FefWingSync.Revelation(_player)
                || (ab != null && ab.RadiantSoulActive);
        }

        /// <summary>
        /// Stores the player's untinted colours once. The ContainsKey check stops a later call from
        /// saving already-tinted colours over the originals.
        /// </summary>
        void CaptureOriginal()
        {
            if (_player.m_customData == null) _player.m_customData = new Dictionary<string, string>();
            if (_player.m_customData.ContainsKey(OrigSkinKey)) return;
            Vector3 s = _player.m_skinColor, h = _player.m_hairColor;
            // Colours are written as invariant "x,y,z" text, for example "0.8,0.6,0.5".
            _player.m_customData[OrigSkinKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", s.x, s.y, s.z);
            _player.m_customData[OrigHairKey] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", h.x, h.y, h.z);
        }

        /// <summary>
        /// Destroys every part's mesh, material and object, empties the list, and evicts cloned
        /// parts from the static fold caches.
        /// </summary>
        void Clear()
        {
            foreach (var b in _parts)
            {
                if (b.T == null) continue;
                var mf = b.T.GetComponent<MeshFilter>();
                // Destroying a GameObject leaves its Mesh object alive, so the filter's mesh is
                // destroyed explicitly.
                if (mf && mf.sharedMesh) Destroy(mf.sharedMesh);
                if (b.Mat) Destroy(b.Mat);
                Destroy(b.T.gameObject);
            }
            _parts.Clear();
            foreach (var c in _clones) { s_wingFolds[0].Remove(c); s_wingFolds[1].Remove(c);
                s_folds[0].Remove(c); s_folds[1].Remove(c); }   // or its meshes stay pinned in these for the whole session
            _clones.Clear();
            // The root goes last, after its children were already queued for destruction.
            if (_root) Destroy(_root);
            _root = null;
        }

        /// <summary>The character's own visual scale, read live.</summary>
        float VisualScale
        {
            get
            {
                // Without a Visual transform the scale is 1. Only x is read, so the scale is taken
                // as uniform.
                if (_visual == null) return 1f;
                return _visual.localScale.x;
            }
        }

        /// <summary>
        /// The body model index from VisEquipment, 0 when there is none. Rebuild stores it, and
        /// Update rebuilds when it changes.
        /// </summary>
        int BodyModel()
        {
            var vis = _player ? _player.GetComponent<VisEquipment>() : GetComponent<VisEquipment>();
            return vis ? vis.m_modelIndex : 0;
        }

        /// <summary>
        /// First material of the body model, or null. Forged parts with Mat "body" use it.
        /// </summary>
        Material BodySkinMaterial()
        {
            var vis = _player ? _player.GetComponent<VisEquipment>() : GetComponent<VisEquipment>();
            var body = vis ? vis.m_bodyModel : null;
            if (body == null) return null;
            var mats = body.materials;
            return mats != null && mats.Length > 0 ? mats[0] : null;
        }

        /// <summary>The part's female-body overrides, applied to a clone so the shared spec is
        /// never changed in place.</summary>
        static LookPart ForBody(LookPart p, int model)
        {
            // Returns the part itself unless model is 1 and the part has a female position,
            // rotation, positive length or model. For example, any part on model 0 comes back
            // unchanged.
            if (model != 1 || (!p.HasPosF && !p.HasRotF && !(p.LenF > 0) && p.ModelF.Length <= 0)) return p;
            var r = FefRaceParts.Clone(p);
            if (p.HasPosF) r.Pos = p.PosF;
            if (p.HasRotF) r.Rot = p.RotF;
            if (p.LenF > 0) r.Len = p.LenF;
            if (p.ModelF.Length > 0) r.Model = p.ModelF;
            return r;
        }

        /// <summary>
        /// Destroys the old parts, gathers the race's parts and the extra spec's parts, applies
        /// per-player shapes, and builds each part on its bone. The build is mirrored when asked,
        /// and all parts are placed at once.
        /// </summary>
        void Rebuild(string race, LookSpec spec, string extra)
        {
            Clear();
            var wanted = new List<KeyValuePair<LookPart, LookSpec>>();
            // The model is recorded here, so a later switch is detected in Update.
            _builtModel = BodyModel();
            if (spec != null)
                foreach (LookPart p in spec.Parts)
                    wanted.Add(new KeyValuePair<LookPart, LookSpec>(ForBody(p, _builtModel), spec));
            LookSpec extraSpec = string.IsNullOrEmpty(extra) ? null : RaceLooks.Get(extra);
            if (extraSpec != null)
                foreach (LookPart p in extraSpec.Parts)
                    wanted.Add(new KeyValuePair<LookPart, LookSpec>(p, spec ?? extraSpec));
            // The head sculpt is requested even when no parts follow, before the early return.
            try { FefHeadSculpt.Want(GetComponent<VisEquipment>(), spec); }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: head sculpt: " + e.Message); }
            // With nothing to build, no root object is created.
            if (wanted.Count == 0) return;

            _root = new GameObject("RaceLookParts");
            _root.transform.SetParent(transform, false);
            int idx = 0;
            Dictionary<string, PartShape> shapes = null;
            // Shapes apply only to players with a non-empty applied signature.
            if (_player != null && !string.IsNullOrEmpty(_shapeApplied))
            {
                shapes = new Dictionary<string, PartShape>();
                foreach (string kind in FefRaceShape.Kinds(spec)) shapes[kind] = FefRaceShape.Get(_player, kind);
            }
            LookSpec raceSpec = spec;
            GearBody gear = null;
            try
            {
                VisEquipment vis = GetComponent<VisEquipment>();
                if (vis != null && vis.m_bodyModel != null) gear = GearBody.Of(vis);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("RaceLooks: body for fitting: " + e.Message); }

            foreach (var kv in wanted)
            {
                LookPart part = kv.Key;
                // Only pairs whose spec is the race spec, and whose part is in that spec's own
                // list, get per-player shapes.
                bool own = ReferenceEquals(kv.Value, raceSpec) && raceSpec != null && raceSpec.Parts.Contains(part);
                spec = kv.Value;
                if (shapes != null && own && shapes.TryGetValue(part.Kind, out PartShape shape))
                {
                    LookPart shaped = FefRaceShape.Apply(part, shape);
                    if (!ReferenceEquals(shaped, part))
                    {
                        // Clones are tracked so Clear can evict them from the static fold caches.
                        _clones.Add(shaped);
                        part = shaped;
                    }
                }
                Transform bone = FindBone(part.Kind == "glider" ? Side(part.Bone, false) : part.Bone);
                // A bone missing from the skeleton may still come from the gear body's bones.
                if (bone == null && gear != null) bone = gear.Bone(part.Bone);
                // A part with no bone is skipped entirely, mirror copy included, with a warning.
                if (bone == null)
                {
                    Jotunn.Logger.LogWarning("RaceLooks: bone '" + part.Bone + "' not found for " + race + " " + part.Kind);
                    continue;
                }
                // The bind-pose offset is computed once per part and shared by its mirror copy.
                Quaternion rel = BindRel(bone);
                for (int m = 0; m < (part.Mirror ? 2 : 1); m++)
                {
                    try
                    {
                        // A random phase between 0 and 10 keeps identical parts from swaying in
                        // step.
                        var built = new Built { Spec = part, Bone = bone, Rel = rel, Mirrored = m == 1, Phase = UnityEngine.Random.value * 10f };
                        if (part.Mid)
                        {
                            VisEquipment headVis = GetComponent<VisEquipment>();
                            // MidX is added to the part's x at placement.
                            built.MidX = headVis != null ? FefHeadSculpt.HeadMidX(headVis) : 0f;
                        }
                        if (FefRaceParts.Handles(part.Kind))
                        {
                            Vector3 pos = part.Pos;
                            Quaternion rot = Quaternion.Euler(part.Rot);
                            // Mirroring negates x, and (x, -y, -z, w) is the same rotation
                            // reflected across the YZ plane.
                            if (m == 1)
                            {
                                pos.x = -pos.x;
                                rot = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
                            }
                            built.Fit = FefRaceParts.Fit(gear, part, part.Bone, pos, rot, m == 1);
                        }
                        // idx rises with every built object and seeds that object's textures.
                        GameObject go = BuildPartObject(part, idx++, spec, m == 1, built);
                        go.transform.SetParent(_root.transform, false);
                        // Revelation-only parts start hidden. The revelation check shows them.
                        if (part.Only == "revelation") go.SetActive(false);
                        built.T = go.transform;
                        if (part.Kind == "glider")
                        {
                            bool mir = m == 1;
                            // Glider anchor bones are resolved per side. A mirrored copy swaps
                            // each "Right" for "Left".
                            built.Arm = new[] { FindBone(Side(part.Bone, mir)), FindBone(Side(part.Bone2, mir)), FindBone(Side(part.Bone3, mir)) };
                            built.Body = new[] { FindBone(Side(part.Body1, mir)), FindBone(Side(part.Body2, mir)), FindBone(Side(part.Body3, mir)) };
                        }
                        _parts.Add(built);
                    }
                    catch (Exception ex)
                    {
                        // A part that throws is logged and skipped. The other parts still build.
                        Jotunn.Logger.LogWarning("RaceLooks: building " + race + " " + part.Kind + ": " + ex);
                    }
                }
            }
            // Both hide states are reset, so the next checks reapply them to the new objects.
            // Place(true) poses everything now, bypassing the distance throttle.
            _revelationShown = false;
            _helmHide = -1;
            Place(true);
        }

        /// <summary>
        /// With the skin flag, the race's current skin is used, or else the player's own skin or a
        /// fixed default, each multiplied by SkinBase. For example, white skin gives (0.95, 0.68,
        /// 0.52). With the hair flag, the race's hair or a fixed brown is used. Otherwise c is
        /// returned. Skin wins when both flags are set.
        /// </summary>
        Color Resolve(LookSpec spec, Color c, bool skin, bool hair)
        {
            if (skin && RaceLooks.SkinNow(spec).HasValue)
            {
                Color s = RaceLooks.SkinNow(spec).Value;
                return new Color(s.r * SkinBase.r, s.g * SkinBase.g, s.b * SkinBase.b);
            }
            if (skin)
            {
                Vector3 v = _player != null ? _player.m_skinColor : new Vector3(0.76f, 0.8f, 0.86f);
                return new Color(v.x * SkinBase.r, v.y * SkinBase.g, v.z * SkinBase.b);
            }
            if (hair && RaceLooks.HairNow(spec).HasValue) return RaceLooks.HairNow(spec).Value;
            if (hair) return new Color(0.3f, 0.2f, 0.12f);
            return c;
        }

        /// <summary>
        /// Only a mirrored lookup changes the name, replacing every "Right" with "Left". For
        /// example, "RightHand" becomes "LeftHand", while a "Left" name is returned as it is.
        /// </summary>
        static string Side(string bone, bool mirrored)
        {
            if (string.IsNullOrEmpty(bone) || !mirrored) return bone;
            return bone.Replace("Right", "Left");
        }

        /// <summary>
        /// Figures without a player get fixed fallbacks per tint name. Players read their custom
        /// appearance colours, with defaults when unset.
        /// </summary>
        Color TintColor(LookSpec spec, LookPart p)
        {
            if (_player == null)
            {
                if (p.Tint == "ear") return Resolve(spec, Color.white, true, false);
                if (p.Tint == "tail") return FairyVfx.TailColor;
                if (p.Tint == "wing") return WingDefault;
                return Color.white;
            }
            switch (p.Tint)
            {
                case "ear":
                    return PlayerAppearanceCustom.TryGetEarColor(_player) ?? Resolve(spec, Color.white, true, false);
                case "tail":
                    return PlayerAppearanceCustom.GetTailColor(_player);
                case "wing":
                    return PlayerAppearanceCustom.TryGetWingColor(_player) ?? WingDefault;
                default:
                    return PlayerAppearanceCustom.TryGetPartColor(_player, p.Tint) ?? Color.white;
            }
        }

        /// <summary>
        /// The result keeps a's alpha and ignores b's.
        /// </summary>
        static Color Mul(Color a, Color b)
        {
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);
        }

        /// <summary>
        /// Creates one part object. The mesh comes from a model, then from the fitted builder, then
        /// from the old builder. The object gets a material chosen by kind and material name, and
        /// optionally a point light.
        /// </summary>
        GameObject BuildPartObject(LookPart p, int idx, LookSpec spec, bool mirrored, Built built)
        {
            var go = new GameObject("RaceLook_" + p.Kind + (mirrored ? "_R" : ""));
            go.layer = gameObject.layer;
            Mesh mesh = null;
            Vector3 tip = Vector3.up * p.Len;
            Texture2D albedo = null, normal = null;
            // A model mesh marks the part as forged. Later steps then skip the manual mirror and
            // use the forged texture paths.
            if (!string.IsNullOrEmpty(p.Model) && FefRaceParts.ModelMesh(p, mirrored, out mesh, out albedo, out normal, out tip))
            {
                built.Forge = true;
            }
            else if (built.Fit != null)
            {
                try
                {
                    // The fitted builder's result counts as forged only when it returns a mesh.
                    mesh = FefRaceParts.Build(p, built.Fit, idx, out tip);
                    built.Forge = mesh != null;
                }
                catch (Exception e)
                {
                    // A throwing fitted build is counted and falls through to the old builder.
                    FefRaceParts.Failed++;
                    Jotunn.Logger.LogWarning("RaceLooks: new " + p.Kind + " failed, using the old one: " + e.Message);
                    mesh = null;
                }
            }
            if (mesh == null) mesh = LookMesh.BuildPartMesh(p, idx, out tip);
            // Old meshes are mirrored here, because forged meshes and gliders get the mirrored
            // flag from their builders. Negating x turns faces inside out, so two indices per
            // triangle are swapped to restore the winding.
            if (mirrored && p.Kind != "glider" && !built.Forge)
            {
                Vector3[] verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++) verts[i].x = -verts[i].x;
                mesh.vertices = verts;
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
            // Waving tails, gliders and bird wings have their vertices rewritten at runtime, so
            // their mesh is marked dynamic and kept in Dyn.
            if (p.Wave > 0f || p.Kind == "glider" || p.Kind == "birdwing")
            {
                mesh.MarkDynamic();
                built.Dyn = mesh;
            }
            if (p.Kind == "glider") BuildGliderMesh(built, mesh);
            bool wingModel = built.Forge && FefWingModels.IsWing(p.Kind);
            // Forged wings carry a normal map, which needs tangents.
            if (wingModel) mesh.RecalculateTangents();
            // Fold frames are built now so the first fold update finds them.
            if (p.Kind == "birdwing" && p.FoldFeathers)
            {
                if (built.Forge) WingFoldFrames(p, mirrored, mesh.vertexCount);
                else FoldFrames(p, mirrored, mesh.vertexCount);
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            built.MR = mr;
            Color colA = Resolve(spec, p.ColorA, p.SkinA, p.HairA);
            Color colB = Resolve(spec, p.ColorB, p.SkinB, p.HairB);
            // Forged tube tails without their own colour take the sampled skin shades, using the
            // same formula as UpdateTubeColour.
            if (p.Kind == "tail" && p.R1 > 0f && !p.OwnColour && built.Forge && SampleBodyColour(out Color skin))
            {
                colA = Color.Lerp(skin, Color.white, 0.04f);
                colB = skin * 0.82f;
                colB.a = 1f;
            }
            // Only forged parts with Mat "body" wear the body's own skin material.
            Material bodyMat = p.Mat == "body" && built.Forge ? BodySkinMaterial() : null;
            if (bodyMat != null)
            {
                mr.sharedMaterial = bodyMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            else if (p.Kind == "gossamer" || p.Mat == "glow")
            {
                Texture2D tex, mask;
                if (p.Kind == "gossamer")
                    LookMesh.GossamerTex(p.Shape == "hind" || p.Shape == "lunahind", idx * 7 + 3, out tex, out mask);
                else if (wingModel)
                    FefWingModels.GlowAlbedo(p.Kind, colA, colB, p.Alpha, out tex, out mask);
                else
                    LookMesh.GlowTex(p.Tex, colA, colB, idx * 31 + p.Kind.Length, p.Alpha, out tex, out mask);
                built.Mat = LookMesh.NewGlowMaterial(tex, mask);
                // Glow is set only when the shader has _MembraneDim. UpdateTints then drives its
                // colour and emission every 0.1 s.
                built.Glow = built.Mat.HasProperty("_MembraneDim");
                mr.sharedMaterial = built.Mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            else
            {
                // A tint multiplies the colours. The ear, tail and wing tints apply to the raw
                // ColorA and ColorB, other tints to the resolved colours. LastTint lets
                // UpdateTints skip unchanged tints.
                if (!string.IsNullOrEmpty(p.Tint))
                {
                    Color tint = TintColor(spec, p);
                    built.LastTint = tint;
                    bool ownTint = p.Tint == "ear" || p.Tint == "tail" || p.Tint == "wing";
                    colA = Mul(tint, ownTint ? p.ColorA : colA);
                    colB = Mul(tint, ownTint ? p.ColorB : colB);
                }
                if (albedo != null)
                {
                    built.Mat = LookMesh.NewMaterial(albedo, p.Glow);
                    LookMesh.SetNormalMap(built.Mat, normal);
                    // A model's albedo keeps its own colours, so tint and MulColor go into _Color,
                    // and only when one of them isn't neutral.
                    if (built.Mat.HasProperty("_Color")
                        && (!string.IsNullOrEmpty(p.Tint) || p.MulColor != Color.white))
                        built.Mat.SetColor("_Color", Mul(string.IsNullOrEmpty(p.Tint) ? Color.white : TintColor(spec, p), p.MulColor));
                    foreach (string prop in new[] { "_MainTex", "_BumpMap" })
                    {
                        if (!built.Mat.HasProperty(prop)) continue;
                        built.Mat.SetTextureScale(prop, Vector2.one);
                        built.Mat.SetTextureOffset(prop, Vector2.zero);
                    }
                }
                else
                {
                    // Forged tube tails take the body-derived TubeMaterial. When it is null they
                    // fall back to an ordinary material.
                    Material tube = p.Kind == "tail" && p.R1 > 0f && built.Forge
                        ? TubeMaterial(LookMesh.Tex(p.Tex, colA, colB, idx * 31 + p.Kind.Length)) : null;
                    built.Mat = tube != null ? tube
                        : LookMesh.NewMaterial(wingModel ? FefWingModels.Albedo(p.Kind, colA, colB)
                            : LookMesh.Tex(p.Tex, colA, colB, idx * 31 + p.Kind.Length), p.Glow);
                }
                if (wingModel)
                {
                    LookMesh.SetNormalMap(built.Mat, FefWingModels.Normal(p.Kind));
                    foreach (string prop in new[] { "_MainTex", "_BumpMap" })
                    {
                        if (!built.Mat.HasProperty(prop)) continue;
                        built.Mat.SetTextureScale(prop, Vector2.one);
                        built.Mat.SetTextureOffset(prop, Vector2.zero);
                    }
                }
                mr.sharedMaterial = built.Mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            }
            if (p.Light > 0f)
            {
                var lightGo = new GameObject("RaceLookLight");
                lightGo.transform.SetParent(go.transform, false);
                // The light sits halfway to the tip, with the part's range, and uses the glow
                // colour when any of its components is above 0.
                lightGo.transform.localPosition = tip * 0.5f;
                Light light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = p.Light;
                light.intensity = 1.2f;
                light.color = p.Glow.maxColorComponent > 0f ? p.Glow : Color.white;
                light.shadows = LightShadows.None;
            }
            return go;
        }

        /// <summary>
        /// Called every 0.1 s from Place. It keeps glow materials following scene light, tint and
        /// flight. For other tinted parts it rebuilds the texture only when the tint has changed.
        /// </summary>
        void UpdateTints()
        {
            LookSpec spec = RaceLooks.Get(_appliedRace) ?? s_noSpec;
            float scene = LookMesh.SceneLight;
            foreach (var b in _parts)
            {
                if (b.Mat == null) continue;
                LookPart p = b.Spec;
                if (b.Glow)
                {
                    Color tint = string.IsNullOrEmpty(p.Tint) ? Color.white : TintColor(spec, p);
                    // Glow colour is tint times scene light times 0.85 for gossamer or 0.42
                    // otherwise. For example, white at scene light 1 gives 0.42 grey.
                    float k = scene * (p.Kind == "gossamer" ? 0.85f : 0.42f);
                    b.Mat.SetColor("_Color", new Color(tint.r * k, tint.g * k, tint.b * k, 1f));
                    if (b.Mat.HasProperty("_AlphaMultiplier"))
                        b.Mat.SetFloat("_AlphaMultiplier", string.IsNullOrEmpty(p.Tint) ? 1f : Mathf.Clamp01(tint.a));
                    // Gossamer emission adds the eye glow times the wing glow times 0.05 on the
                    // ground, rising to 0.15 in full flight. Other glow parts emit 30% of their
                    // glow colour.
                    Color emission = p.Kind == "gossamer"
                        ? new Color(0.5f, 0.62f, 0.38f) * 0.12f
                          + FairyVfx.EyeGlow * ((_player != null ? PlayerAppearanceCustom.GetWingGlow(_player) : 1.4f) * (0.05f + 0.1f * _fly))
                        : p.Glow * 0.3f;
                    b.Mat.SetColor("_EmissionColor", emission);
                }
                else if (!string.IsNullOrEmpty(p.Tint))
                {
                    Color tint = TintColor(spec, p);
                    // An unchanged tint leaves the texture as it is.
                    if (tint == b.LastTint) continue;
                    b.LastTint = tint;
                    bool ownTint = p.Tint == "ear" || p.Tint == "tail" || p.Tint == "wing";
                    Color colA = ownTint ? p.ColorA : Resolve(spec, p.ColorA, p.SkinA, p.HairA);
                    Color colB = ownTint ? p.ColorB : Resolve(spec, p.ColorB, p.SkinB, p.HairB);
                    b.Mat.mainTexture = b.Forge && FefWingModels.IsWing(p.Kind)
                        ? FefWingModels.Albedo(p.Kind, Mul(tint, colA), Mul(tint, colB))
                        : LookMesh.Tex(p.Tex, Mul(tint, colA), Mul(tint, colB), 7 + p.Kind.Length);
                }
            }
        }

        static void BuildGliderMesh(Built b, Mesh mesh)
        {
            // The glider builder receives the mirrored flag itself.
            FefWingModels.Glider(mesh, b.Mirrored);
        }

        /// <summary>
        /// The spread value from the last glider sheet update, readable from outside.
        /// </summary>
        public float GliderSpread { get; private set; }

        /// <summary>
        /// Rebuilds the glider sheet between three body bones and three arm bones, opened by the
        /// eased flight blend. It does nothing until every bone and the dynamic mesh exist.
        /// </summary>
        void UpdateGlider(Built b, float scale)
        {
            if (b.Arm == null || b.Body == null || b.Dyn == null) return;
            foreach (var t in b.Arm) if (t == null) return;
            foreach (var t in b.Body) if (t == null) return;
            float open = Mathf.SmoothStep(0f, 1f, _fly);
            // Place calls this even when the object is hidden, so it can be switched back on.
            if (!b.T.gameObject.activeSelf) b.T.gameObject.SetActive(true);
            // The object is reset to its parent's pose, and the sheet is shaped from world bone
            // positions through b.T.
            b.T.localPosition = Vector3.zero;
            b.T.localRotation = Quaternion.identity;
            b.T.localScale = Vector3.one;
            LookPart p = b.Spec;
            Vector3 side = transform.right * (b.Mirrored ? -1f : 1f);
            Vector3 back = -transform.forward;
            Vector3 up = transform.up;
            Vector3[] body = _glBody, arm = _glArm;
            // The first two body anchors move sideways by Pos.x and the third by a fixed 0.02,
            // while the arm anchors move back by Pos.z, all times the visual scale.
            body[0] = b.Body[0].position + side * p.Pos.x * scale;
            body[1] = b.Body[1].position + side * p.Pos.x * scale;
            body[2] = b.Body[2].position + side * 0.02f * scale;
            arm[0] = b.Arm[0].position + back * p.Pos.z * scale;
            arm[1] = b.Arm[1].position + back * p.Pos.z * scale;
            arm[2] = b.Arm[2].position + back * p.Pos.z * scale;
            // The 8x6 grid is allocated once and reused.
            Vector3[,] grid = _glGrid ?? (_glGrid = new Vector3[8, 6]);
            GliderSpread = FefWingModels.GliderSheet(b.Dyn, b.T, b.Mirrored, body, arm, side, back, up, scale, open, grid, _glV);
        }

        /// <summary>
        /// Moves a bird wing toward its fold amount: the eased flight blend when feathers fold,
        /// otherwise 1. Forged wings blend precomputed vertex and normal frames. Old wings blend
        /// vertex frames or rebuild outright when no frames exist.
        /// </summary>
        void UpdateBirdFold(Built b)
        {
            float want = b.Spec.FoldFeathers ? Mathf.SmoothStep(0f, 1f, _fly) : 1f;
            // Changes under 0.01 are skipped, except when want is exactly 0 or 1 and Fold is not
            // yet there, so the end poses are reached exactly. Fold starts at -1, so the first
            // call always runs.
            if (Mathf.Abs(want - b.Fold) < 0.01f
                && (want != 0f || b.Fold == 0f) && (want != 1f || b.Fold == 1f)) return;
            if (b.Forge)
            {
                // Forged wings without feather folding only record the value.
                if (!b.Spec.FoldFeathers)
                {
                    b.Fold = want;
                    return;
                }
                Fold wingFrames = WingFoldFrames(b.Spec, b.Mirrored, b.Dyn.vertexCount);
                b.Fold = want;
                if (wingFrames == null) return;
                // For example, want 0.37 gives at 3.7, step 3 and t 0.7, blending frames 3 and 4.
                // Want 1 gives step 9 and t 1, so frame 10.
                float wingAt = Mathf.Clamp01(want) * FoldSteps;
                int wingStep = Mathf.Clamp((int)wingAt, 0, FoldSteps - 1);
                float wingT = wingAt - wingStep;
                List<Vector3> v0 = wingFrames.V[wingStep], v1 = wingFrames.V[wingStep + 1];
                List<Vector3> n0 = wingFrames.N[wingStep], n1 = wingFrames.N[wingStep + 1];
                _foldV.Clear();
                _foldN.Clear();
                for (int i = 0; i < v0.Count; i++)
                {
                    _foldV.Add(Vector3.LerpUnclamped(v0[i], v1[i], wingT));
                    _foldN.Add(Vector3.LerpUnclamped(n0[i], n1[i], wingT));
                }
                b.Dyn.SetVertices(_foldV);
                b.Dyn.SetNormals(_foldN);
                b.Dyn.RecalculateTangents();
                b.Dyn.RecalculateBounds();
                return;
            }
            Fold frames = FoldFrames(b.Spec, b.Mirrored, b.Dyn.vertexCount);
            // With no frames, the wing is rebuilt at the wanted fold. The result is used only if
            // its vertex count matches the mesh.
            if (frames == null)
            {
                b.Fold = want;
                var wing = new LookMesh.B();
                LookMesh.BirdWing(wing, b.Spec, want);
                if (wing.V.Count != b.Dyn.vertexCount) return;
                if (b.Mirrored)
                {
                    for (int i = 0; i < wing.V.Count; i++)
                    {
                        Vector3 v = wing.V[i];
                        v.x = -v.x;
                        wing.V[i] = v;
                    }
                }
                b.Dyn.SetVertices(wing.V);
                b.Dyn.SetUVs(0, wing.U);
                b.Dyn.RecalculateNormals();
                b.Dyn.RecalculateBounds();
                return;
            }
            b.Fold = want;
            float at = Mathf.Clamp01(want) * FoldSteps;
            int step = Mathf.Clamp((int)at, 0, FoldSteps - 1);
            float f = at - step;
            List<Vector3> from = frames.V[step], to = frames.V[step + 1];
            _foldV.Clear();
            for (int i = 0; i < from.Count; i++) _foldV.Add(Vector3.LerpUnclamped(from[i], to[i], f));
            b.Dyn.SetVertices(_foldV);
            // UVs are not blended. The nearer frame's UVs are set, and only when that frame
            // changes.
            int uv = f < 0.5f ? step : step + 1;
            if (b.FoldUv != uv)
            {
                b.Dyn.SetUVs(0, frames.U[uv]);
                b.FoldUv = uv;
            }
            b.Dyn.RecalculateNormals();
            b.Dyn.RecalculateBounds();
        }

        /// <summary>
        /// Rebuilds an old-style tail every animated frame. Each of 14 rings bends by its share of
        /// the base curl and twist plus two travelling sine waves.
        /// </summary>
        void UpdateWaveTail(Built b, float speed)
        {
            LookPart p = b.Spec;
            int rings = 14;
            float t = Time.time + b.Phase;
            // For example, Wave 1 standing still gives 2.2/14 ≈ 0.157. At speed 6 or more it is
            // 1.48 times that, about 0.233.
            float amp = p.Wave * (1f + Mathf.Min(speed, 6f) * 0.08f) / rings * 2.2f;
            float baseCurl = p.Curl / rings;
            float baseTwist = p.Twist / rings;
            LookMesh.B tail = _tailB;
            tail.Clear();
            LookMesh.BuildTail(tail, p, new Func<int, Vector2>(i =>
            {
                float a = (float)i / rings;
                // Twist grows toward the tip (0.3 + a), and curl is scaled by a, so the root stays
                // put.
                float twist = Mathf.Sin(t * 1.5f - a * 3.4f) * amp * (0.3f + a);
                float curl = Mathf.Sin(t * 0.9f - a * 2.2f + 1.3f) * amp * 0.45f * a;
                return new Vector2(baseCurl + curl, baseTwist + twist);
            }), out _);
            // A tail with a different vertex count is not written into the mesh.
            if (tail.V.Count != b.Dyn.vertexCount) return;
            b.Dyn.SetVertices(tail.V);
            b.Dyn.RecalculateNormals();
            b.Dyn.RecalculateBounds();
        }

        /// <summary>
        /// The same travelling wave on 18 rings for forged tails. It uses the fitted part when
        /// there is one, and Refill copies the result into the dynamic mesh with the mirror flag.
        /// </summary>
        void UpdateForgeTail(Built b, float speed)
        {
            LookPart p = b.Spec;
            int rings = 18;
            float t = Time.time + b.Phase;
            float amp = p.Wave * (1f + Mathf.Min(speed, 6f) * 0.08f) / rings * 2.2f;
            float baseCurl = p.Curl / rings;
            float baseTwist = p.Twist / rings;
            if (b.ForgeTail == null) b.ForgeTail = new GearMesh();
            GearMesh gm = b.ForgeTail;
            gm.Clear();
            FefRaceParts.Tail(gm, b.Fit != null ? b.Fit.Part : p, new Func<int, Vector2>(i =>
            {
                float a = (float)i / rings;
                float twist = Mathf.Sin(t * 1.5f - a * 3.4f) * amp * (0.3f + a);
                float curl = Mathf.Sin(t * 0.9f - a * 2.2f + 1.3f) * amp * 0.45f * a;
                return new Vector2(baseCurl + curl, baseTwist + twist);
            }));
            FefRaceParts.Refill(b.Dyn, gm, b.Mirrored);
        }

        /// <summary>For the debug panel: each part's mesh size.</summary>
        public List<KeyValuePair<string, Vector3>> PartSizes()
        {
            // Sizes are the meshes' local bounds, before the object's scale.
            var list = new List<KeyValuePair<string, Vector3>>();
            foreach (var b in _parts)
            {
                MeshFilter mf = b.T != null ? b.T.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) continue;
                list.Add(new KeyValuePair<string, Vector3>(b.Spec.Kind + (b.Mirrored ? "_R" : ""), mf.sharedMesh.bounds.size));
            }
            return list;
        }

        public string ShapeApplied => _shapeApplied;

        /// <summary>
        /// True when any part of this kind is active.
        /// </summary>
        public bool PartShown(string kind)
        {
            foreach (var b in _parts)
                if (b.Spec.Kind == kind && b.T != null && b.T.gameObject.activeSelf) return true;
            return false;
        }

        /// <summary>
        /// The first matching part's length, or 0 when there is none.
        /// </summary>
        public float PartLen(string kind)
        {
            foreach (var b in _parts)
                if (b.Spec.Kind == kind) return b.Spec.Len;
            return 0f;
        }

        /// <summary>
        /// One line per built object, saying which builder made it and any fit notes.
        /// </summary>
        public List<string> FitReport()
        {
            var list = new List<string>();
            foreach (var b in _parts)
                list.Add(b.Spec.Kind + (b.Mirrored ? " (mirror)" : "") + " on " + b.Spec.Bone + ": "
                    + (b.Forge ? "smooth" : "old builder")
                    + (b.Fit != null && b.Fit.Info.Length > 0 ? ", " + b.Fit.Info : ""));
            return list;
        }

        /// <summary>
        /// Searches depth-first by name under Armature, or else Visual, or else this transform,
        /// returning the first match. The Visual transform is found again if it was missing.
        /// </summary>
        Transform FindBone(string name)
        {
            if (_visual == null) _visual = transform.Find("Visual");
            Transform armature = _visual != null ? _visual.Find("Armature") : null;
            return Utils.FindChild(armature != null ? armature : (_visual != null ? _visual : transform),
                name, Utils.IterativeSearchType.DepthFirst);
        }

        /// <summary>
        /// Writes positions in the character's own axes by undoing its rotation and position. Each
        /// bone's path is climbed up to this transform.
        /// </summary>
        public string DescribeParts()
        {
            var sb = new StringBuilder("RaceLooks parts for " + (RaceOf(_player) ?? "Human") + ":\n");
            foreach (var b in _parts)
            {
                if (b.T == null)
                {
                    sb.AppendLine("  (destroyed)");
                    continue;
                }
                Vector3 pos = Quaternion.Inverse(transform.rotation) * (b.T.position - transform.position);
                string path = b.Bone != null ? b.Bone.name : "?";
                for (Transform up = b.Bone != null ? b.Bone.parent : null; up != null && up != transform; up = up.parent)
                    path = up.name + "/" + path;
                Renderer r = b.T.GetComponent<Renderer>();
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  {0} on {1}: charpos=({2:0.00},{3:0.00},{4:0.00}) active={5} bounds={6}",
                    b.Spec.Kind, path, pos.x, pos.y, pos.z, b.T.gameObject.activeInHierarchy,
                    r != null ? r.bounds.size.ToString() : "-"));
                if (b.Bone != null)
                {
                    Quaternion inv = Quaternion.Inverse(transform.rotation);
                    Vector3 bonePos = inv * (b.Bone.position - transform.position);
                    sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "    bone pos=({0:0.000},{1:0.000},{2:0.000}) right={3} up={4} fwd={5}; part root=({6:0.000},{7:0.000},{8:0.000}) length-dir(+Y)={9} part +X={10} +Z={11} root-minus-bone=({12:0.000},{13:0.000},{14:0.000})",
                        bonePos.x, bonePos.y, bonePos.z,
                        (inv * b.Bone.right).ToString("0.00"), (inv * b.Bone.up).ToString("0.00"), (inv * b.Bone.forward).ToString("0.00"),
                        pos.x, pos.y, pos.z,
                        (inv * b.T.up).ToString("0.00"), (inv * b.T.right).ToString("0.00"), (inv * b.T.forward).ToString("0.00"),
                        pos.x - bonePos.x, pos.y - bonePos.y, pos.z - bonePos.z));
                }
            }
            // Only the first renderer whose name or mesh name contains "skin_rest" is described.
            foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!smr.name.Contains("skin_rest")
                    && (smr.sharedMesh == null || !smr.sharedMesh.name.Contains("skin_rest"))) continue;
                Quaternion inv = Quaternion.Inverse(transform.rotation);
                Vector3 centre = inv * (smr.bounds.center - transform.position);
                sb.AppendLine("  body " + smr.name + " (enabled=" + smr.enabled + ") bounds centre=" + centre.ToString("0.000")
                    + " size=" + smr.bounds.size.ToString("0.000") + " creature-up=" + (inv * Vector3.up).ToString("0.00"));
                break;
            }
            return sb.ToString();
        }

        /// <summary>The bone's rotation relative to the character in the bind pose.</summary>
        Quaternion BindRel(Transform bone)
        {
            try
            {
                foreach (var smr in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Transform[] bones = smr.bones;
                    Mesh mesh = smr.sharedMesh;
                    if (bones == null || mesh == null) continue;
                    int i = Array.IndexOf(bones, bone);
                    if (i >= 0 && i < mesh.bindposes.Length)
                    {
                        Quaternion bind = mesh.bindposes[i].inverse.rotation;
                        return Quaternion.Inverse(Quaternion.Inverse(transform.rotation) * smr.transform.rotation * bind);
                    }
                }
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("RaceLooks: bind pose for " + bone.name + ": " + e.Message);
            }
            // Fallback when no renderer lists the bone: the current pose is treated as the bind
            // pose.
            return Quaternion.Inverse(bone.rotation) * transform.rotation;
        }

        /// <summary>
        /// Runs after animation has posed the bones. Bone scales and the hip drop are written
        /// first, so Place reads the final bone positions.
        /// </summary>
        void LateUpdate()
        {
            ApplyBodyBones();
            Place(false);
        }

        /// <summary>
        /// Poses every part. Unless forced, parts on characters other than the local player update
        /// less often when far away or off screen.
        /// </summary>
        void Place(bool force)
        {
            if (_parts.Count == 0) return;
            bool animate = true;
            if (!force && (_player == null || _player != Player.m_localPlayer))
            {
                // Other characters are updated less often when far away or off screen.
                if (s_camFrame != Time.frameCount)
                {
                    s_camFrame = Time.frameCount;
                    s_cam = Camera.main;
                    s_camPos = s_cam != null ? s_cam.transform.position : Vector3.zero;
                }
                if (s_cam != null)
                {
                    // The low 16 bits of the instance id offset the tick, so throttled figures
                    // don't all update on the same frame.
                    int tick = Time.frameCount + (GetInstanceID() & 0xFFFF);
                    Vector3 centre = transform.position + Vector3.up;
                    float dist2 = (s_camPos - centre).sqrMagnitude;
                    // Within 5 m (25 squared) a figure always counts as seen. Otherwise it counts
                    // as seen inside a widened viewport in front of the camera.
                    bool seen = dist2 < 25f;
                    if (!seen)
                    {
                        Vector3 vp = s_cam.WorldToViewportPoint(centre);
                        seen = vp.z > 0f && vp.x > -0.35f && vp.x < 1.35f && vp.y > -0.45f && vp.y < 1.45f;
                    }
                    // Unseen figures update every 10th frame, and seen ones beyond 40 m every 4th.
                    // Nearer ones are placed every frame, but animate only every 2nd frame, or
                    // every 3rd beyond 15 m.
                    if (!seen)
                    {
                        if (tick % 10 != 0) return;
                    }
                    else if (dist2 > 1600f)
                    {
                        if (tick % 4 != 0) return;
                    }
                    else
                    {
                        animate = tick % (dist2 > 225f ? 3 : 2) == 0;
                    }
                }
            }
            float scale = VisualScale;
            float speed = _player != null ? _player.GetVelocity().magnitude : 0f;
            // Tints refresh at most ten times a second.
            if (Time.time >= _nextTintCheck)
            {
                _nextTintCheck = Time.time + 0.1f;
                UpdateTints();
            }
            foreach (var b in _parts)
            {
                if (b.T == null || b.Bone == null) continue;
                LookPart p = b.Spec;
                if (p.Kind == "glider")
                {
                    // Gliders are updated on animated frames, or whenever hidden so they can be
                    // turned back on.
                    if (animate || !b.T.gameObject.activeSelf) UpdateGlider(b, scale);
                    continue;
                }
                float show = 1f;
                // Flying-only parts scale with the eased flight blend and switch off below 0.01.
                if (p.Only == "flying")
                {
                    show = Mathf.SmoothStep(0f, 1f, _fly);
                    bool on = show > 0.01f;
                    if (b.T.gameObject.activeSelf != on) b.T.gameObject.SetActive(on);
                    if (!on) continue;
                }
                if (p.Wave > 0f && b.Dyn != null && animate)
                {
                    if (b.Forge) UpdateForgeTail(b, speed);
                    else UpdateWaveTail(b, speed);
                }
                if (p.Kind == "birdwing" && b.Dyn != null) UpdateBirdFold(b);
                // Bone rotation times Rel is the character's rotation in the bind pose. It follows
                // the bone's motion from there.
                Quaternion frame = b.Bone.rotation * b.Rel;
                Vector3 origin = b.Bone.position;
                if (p.Pelvis && PelvisFrame(out Vector3 pelMid, out Quaternion pelRot))
                {
                    origin = pelMid;
                    frame = pelRot;
                }
                Quaternion level = frame;
                if (p.Level)
                {
                    // A levelled part records its first frame relative to the character, then
                    // keeps that orientation so bone motion doesn't tilt it. Its position still
                    // follows the bone.
                    if (!b.LevelSet)
                    {
                        b.LevelRel = Quaternion.Inverse(transform.rotation) * frame;
                        b.LevelSet = true;
                    }
                    level = transform.rotation * b.LevelRel;
                }
                // An aimed part points its y axis along the bone toward the bone's first child,
                // keeping the frame's forward as near as it can.
                if (p.Aim && b.Bone.childCount > 0)
                {
                    Vector3 along = b.Bone.GetChild(0).position - b.Bone.position;
                    if (along.sqrMagnitude > 1e-6f)
                    {
                        Vector3 fwd = Vector3.ProjectOnPlane(frame * Vector3.forward, along.normalized);
                        frame = Quaternion.LookRotation(fwd.normalized, along.normalized);
                    }
                }
                Vector3 pos = p.Pos;
                Quaternion rot = Quaternion.Euler(p.Rot);
                // Parts with an open pose turn toward it as flight eases in.
                if (p.HasOpen) rot = Quaternion.Slerp(rot, Quaternion.Euler(p.Open), Mathf.SmoothStep(0f, 1f, _fly));
                Quaternion restRot = rot;
                float beatPhase = 0f, beatAmp = 0f;
                bool flapping = false;
                if (p.Flap > 0f || p.IdleFlap > 0f)
                {
                    // A NaN shared phase means each part flaps on its own clock at Hz. Otherwise
                    // the shared phase in degrees drives every wing.
                    float phase = float.IsNaN(RaceModel.WingPhaseDeg)
                        ? Time.time * p.Hz * Mathf.PI * 2f : RaceModel.WingPhaseDeg * Mathf.Deg2Rad;
                    // The sine plus a quarter-strength second harmonic peaks near 1.10.
                    float beat = Mathf.Sin(phase) + 0.25f * Mathf.Sin(phase * 2f);
                    // The amplitude blends from idle to flight flap by _fly. Speed up to 10 adds
                    // up to 30%.
                    float flapAmp = Mathf.Lerp(p.IdleFlap, p.Flap * (1f + Mathf.Min(speed, 10f) * 0.03f), _fly);
                    rot = Quaternion.Euler(0f, 0f, -beat * flapAmp) * rot;
                    flapping = true;
                    beatPhase = phase;
                    beatAmp = flapAmp;
                }
                // The same YZ-plane reflection as at build time.
                if (b.Mirrored)
                {
                    pos.x = -pos.x;
                    rot = new Quaternion(rot.x, -rot.y, -rot.z, rot.w);
                }
                float fold = 1f;
                // A flapping dragon wing gets its fold from FefWingBeat. Otherwise FoldNow is
                // reset to 1.
                if (flapping && p.Kind == "dragonwing" && _fly > 0.02f)
                    fold = FefWingBeat.Fold(b.T, ref b.FoldNow, ref b.FoldCenter, ref b.FoldCenterSet,
                        frame, restRot, b.Mirrored, beatPhase, beatAmp, _fly, Time.deltaTime);
                else
                    b.FoldNow = 1f;
                // A fitted position replaces the whole offset, MidX included.
                pos.x += b.MidX;
                if (b.Fit != null && b.Fit.HasPos) pos = b.Fit.Pos;
                if (p.Sway > 0f)
                {
                    // The sway clock advances by real time, capped at 0.25 s per step and 0 on the
                    // first call. It runs faster with speed.
                    float dt = b.SwayT < 0f ? 0f : Mathf.Min(0.25f, Time.time - b.SwayT);
                    b.SwayT = Time.time;
                    b.Phase += dt * (1.3f + speed * 0.35f);
                    // 6283.1855 is 1000 full turns of 2π, so the wrap keeps the float small
                    // without a jump in the sine.
                    if (b.Phase > 10000f) b.Phase -= 6283.1855f;
                    float swayPhase = b.Phase;
                    float sway = p.Sway * (1f + Mathf.Min(speed, 6f) * 0.12f);
                    rot *= Quaternion.Euler(Mathf.Sin(swayPhase * 1.7f) * sway * 0.4f, 0f, Mathf.Sin(swayPhase) * sway);
                }
                // Parts riding a scaled head grow with it, in both offset and size.
                float follow = BoneFollow(b.Bone);
                b.T.SetPositionAndRotation(origin + frame * (pos * (scale * follow)), (p.Level ? level : frame) * rot);
                // Each pelvis part is probed, and so logged, once.
                if (p.Pelvis && !_tailLogged.Contains(b.T)) TailRootProbe(out _, out _, out _, out _);
                float size = scale * show * follow;
                // A dragon wing's x and y are scaled by its fold every frame. LastScale -1 keeps
                // the scale rewritten whenever this branch stops applying.
                if (p.Kind == "dragonwing")
                {
                    b.T.localScale = new Vector3(size * fold, size * fold, size);
                    b.LastScale = -1f;
                }
                else if (size != b.LastScale)
                {
                    b.LastScale = size;
                    b.T.localScale = Vector3.one * size;
                }
            }
        }

        /// <summary>
        /// Reports the visual scale, race, and named bones with their offsets in character axes. It
        /// also reports each bone's pose change from the bind pose, the eye position and up to 120
        /// transform names.
        /// </summary>
        public string Probe()
        {
            var sb = new StringBuilder();
            Transform root = _visual != null ? _visual : transform;
            sb.AppendLine("RaceLooks probe: visual scale " + VisualScale + ", race " + (RaceOf(_player) ?? "Human"));
            foreach (string name in new[] { "Hips", "Spine", "Spine1", "Spine2", "Neck", "Head", "LeftShoulder",
                "RightShoulder", "LeftArm", "RightArm", "Jaw", "HeadTop_End" })
            {
                Transform bone = FindBone(name);
                if (bone == null)
                {
                    sb.AppendLine("  " + name + ": (none)");
                    continue;
                }
                Vector3 pos = Quaternion.Inverse(transform.rotation) * (bone.position - transform.position);
                Quaternion rel = BindRel(bone);
                Quaternion delta = Quaternion.Inverse(transform.rotation) * bone.rotation * rel;
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "  {0}: charpos=({1:0.000},{2:0.000},{3:0.000}) poseDelta={4}", name, pos.x, pos.y, pos.z, delta.eulerAngles));
            }
            Vector3 eye = Quaternion.Inverse(transform.rotation) * (_player.m_eye.position - transform.position);
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  eye: ({0:0.000},{1:0.000},{2:0.000})", eye.x, eye.y, eye.z));
            var names = new List<string>();
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.childCount > 0 || t.name.Contains("_end")) names.Add(t.name);
            sb.AppendLine("  transforms: " + string.Join(" ", names.Take(120)));
            return sb.ToString();
        }

        /// <summary>
        /// The first dragon wing's current fold, or -1 when there is none.
        /// </summary>
        public float DragonFoldNow()
        {
            foreach (var b in _parts)
                if (b != null && b.Spec != null && b.Spec.Kind == "dragonwing") return b.FoldNow;
            return -1f;
        }

        /// <summary>Apply a male/both/female=x,y,z bone set parsed from a part line.</summary>
        public static void ParseBones(LookSpec spec, string[] tok)
        {
            // tok[1] selects male (0), female (1) or both. Each later name=x,y,z token sets that
            // bone's scale, and "drop" sets the hip drop. Tokens without a name before '=' are
            // skipped.
            if (spec == null || tok.Length < 2) return;
            string g = tok[1].ToLowerInvariant();
            int[] models = g == "m" || g == "male" ? new[] { 0 }
                : g == "f" || g == "female" ? new[] { 1 }
                : new[] { 0, 1 };
            for (int i = 2; i < tok.Length; i++)
            {
                int eq = tok[i].IndexOf('=');
                if (eq <= 0) continue;
                string name = tok[i].Substring(0, eq), vs = tok[i].Substring(eq + 1);
                string[] c = vs.Split(',');
                // Missing components repeat the last one given. For example, "Head=1.2" gives
                // (1.2, 1.2, 1.2).
                float F(int k) => float.Parse(c[Math.Min(k, c.Length - 1)], CultureInfo.InvariantCulture);
                foreach (int m in models)
                {
                    if (name.Equals("drop", StringComparison.OrdinalIgnoreCase)) spec.BoneDrop[m] = F(0);
                    else spec.Bones[m][name] = new Vector3(F(0), F(1), F(2));
                }
            }
        }

        /// <summary>Final per-bone scales for a model: the named bones with the mirrored
        /// Left/Right twins filled in where only one side was written.</summary>
        public static Dictionary<string, Vector3> BoneScales(LookSpec spec, int model)
        {
            // The model index is clamped to 0..1. A "Left..." bone also fills its "Right..." twin
            // when that was not written. For example, only LeftArm=(1.1,1,1) gives RightArm the
            // same.
            var all = new Dictionary<string, Vector3>();
            if (spec == null) return all;
            var own = spec.Bones[Mathf.Clamp(model, 0, 1)];
            foreach (var kv in own)
            {
                all[kv.Key] = kv.Value;
                if (kv.Key.StartsWith("Left", StringComparison.Ordinal))
                {
                    string twin = "Right" + kv.Key.Substring(4);
                    if (!own.ContainsKey(twin)) all[twin] = kv.Value;   // unwritten twin takes the same scale
                }
            }
            return all;
        }

        /// <summary>
        /// race|model|version of the current bone set. A different key restores the bones and
        /// rebuilds the set.
        /// </summary>
        string _bonesKey;
        Transform _boneHips;
        float _boneDrop;
        Transform _boneHead;
        float _boneHeadScale = 1f;
        /// <summary>
        /// NaN makes the first comparison in ApplyBodyBones differ, so the first drop is applied.
        /// </summary>
        Vector3 _hipsWritten = new Vector3(float.NaN, 0f, 0f);
        /// <summary>
        /// Each scaled bone's scale as found, restored by RestoreBones.
        /// </summary>
        readonly Dictionary<Transform, Vector3> _boneOrig = new Dictionary<Transform, Vector3>();
        readonly List<KeyValuePair<Transform, Vector3>> _boneSet = new List<KeyValuePair<Transform, Vector3>>();

        /// <summary>Put every scaled bone back exactly as found.</summary>
        void RestoreBones()
        {
            // Destroyed bones are skipped. Every field goes back to its no-scaling state.
            foreach (var kv in _boneOrig) if (kv.Key) kv.Key.localScale = kv.Value;
            _boneOrig.Clear(); _boneSet.Clear(); _boneHips = null; _boneDrop = 0f;
            _hipsWritten.x = float.NaN;
            _boneHead = null; _boneHeadScale = 1f;
        }

        /// <summary>How much a part riding this bone is scaled with the head.</summary>
        internal float BoneFollow(Transform bone)
        {
            // A bone outside the head's subtree, or an unscaled head, gives 1.
            if (_boneHead == null || _boneHeadScale == 1f || bone == null) return 1f;
            if (bone != _boneHead && !bone.IsChildOf(_boneHead)) return 1f;
            return _boneHeadScale;
        }

        /// <summary>What the character shows under one body model: the overrides over the
        /// base per bone, the head's scale for the parts riding it, and the hips' drop.</summary>
        void BuildBoneSet(LookSpec spec, int model)
        {
            // Turns the spec's named scales into local scales for this skeleton and records the
            // head scale and hip drop. A spec without scales or drop leaves the set empty.
            var scales = BoneScales(spec, model);
            bool anyDrop = spec != null && spec.BoneDrop[Mathf.Clamp(model, 0, 1)] != 0f;
            if (scales.Count == 0 && !anyDrop) return;
            // Scaling a bone also scales its subtree, so the written value is divided by the
            // nearest scaled ancestor's.
            var own = new Dictionary<Transform, Vector3>();
            // Names with no matching bone are dropped.
            foreach (var kv in scales)
            {
                var bone = FindBone(kv.Key);
                if (bone != null) own[bone] = kv.Value;
            }
            foreach (var kv in own)
            {
                Vector3 above = Vector3.one;
                // The written value is divided by the nearest scaled ancestor's. For example,
                // Spine 1.2 with Head 1.2 below it writes Head at its original local scale, and
                // the head still ends up 1.2 overall.
                for (var up = kv.Key.parent; up != null && up != _visual && up != transform; up = up.parent)
                    if (own.TryGetValue(up, out var u)) { above = u; break; }
                var orig = kv.Key.localScale;
                _boneOrig[kv.Key] = orig;
                var want = kv.Value;
                _boneSet.Add(new KeyValuePair<Transform, Vector3>(kv.Key,
                    new Vector3(orig.x * want.x / above.x, orig.y * want.y / above.y, orig.z * want.z / above.z)));
            }
            if (scales.TryGetValue("Head", out var head2))
            {
                _boneHead = FindBone("Head");
                // The head's follow factor is the mean of its three axes. For example, (1.2, 1.1,
                // 1.0) gives 1.1.
                _boneHeadScale = (head2.x + head2.y + head2.z) / 3f;
            }
            _boneDrop = spec.BoneDrop[Mathf.Clamp(model, 0, 1)];
            if (_boneDrop != 0f) _boneHips = FindBone("Hips");
            BoneSetsBuilt++;
        }
        /// <summary>
        /// Counts bone sets built, for debug display.
        /// </summary>
        public static int BoneSetsBuilt;

        /// <summary>Hides the equipped beard and hair while the head shape asks for a full fade.</summary>
        GameObject _hidBeard, _hidHair;
        /// <summary>
        /// Counts renderers switched off by HideInstance, for debug display.
        /// </summary>
        internal static int VanillaHairHidden;
        /// <summary>
        /// Runs each LateUpdate. It hides the beard and hair instances while the head shape asks
        /// for a full fade, and shows them again otherwise.
        /// </summary>
        void HideVanillaHairOnOwnHead()
        {
            VisEquipment vis = _player ? _player.m_visEquipment : (_vis != null ? _vis : (_vis = GetComponent<VisEquipment>()));
            var head = vis ? FefHeadSculpt.ShapeOf(vis) : null;
            bool full = head != null && head.FullFade;
            HideInstance(ref _hidBeard, full ? vis.m_beardItemInstance : null);
            HideInstance(ref _hidHair, full ? vis.m_hairItemInstance : null);
        }
        static void HideInstance(ref GameObject hid, GameObject want)
        {
            // Same instance as before: any renderer switched back on since is switched off again.
            if (hid == want) { if (want != null) foreach (var r in want.GetComponentsInChildren<Renderer>()) if (r.enabled) { r.enabled = false; VanillaHairHidden++; } return; }
            // A different instance: the previous one's renderers are all switched on before the
            // new one is hidden.
            if (hid != null) foreach (var r in hid.GetComponentsInChildren<Renderer>(true)) r.enabled = true;
            hid = want;
            if (want != null) foreach (var r in want.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; VanillaHairHidden++; }
        }

        /// <summary>Re-applies the hair hide and the bone scales now.</summary>
        internal void ApplyBodyBonesNow() { ApplyBodyBones(); }

        /// <summary>
        /// Writes the current race's bone scales and hip drop. It rebuilds the set only when race,
        /// model or data version changes.
        /// </summary>
        void ApplyBodyBones()
        {
            if (_visual == null) return;
            HideVanillaHairOnOwnHead();
            // The never-built sentinel means no race.
            string race = _appliedRace == "\u0001" ? null : _appliedRace;
            int model = BodyModel();
            string key = race + "|" + model + "|" + RaceLooks.Version;
            if (key != _bonesKey)
            {
                RestoreBones();
                _bonesKey = key;
                if (race != null) BuildBoneSet(RaceLooks.Get(race), model);
            }
            for (int i = 0; i < _boneSet.Count; i++)
            {
                var t = _boneSet[i].Key;
                // Only bones whose scale differs from the wanted one are written.
                if (t != null && t.localScale != _boneSet[i].Value) t.localScale = _boneSet[i].Value;
            }
            // The hips are lowered by drop times the Visual's world y scale along its up. For
            // example, drop 0.05 at scale 1.1 moves them 0.055. The written local position is
            // recorded, so the drop is applied again only after the hips move.
            if (_boneHips != null && _boneDrop != 0f && _boneHips.localPosition != _hipsWritten)
            {
                _boneHips.position -= _visual.up * (_boneDrop * _visual.lossyScale.y);
                _hipsWritten = _boneHips.localPosition;
            }
        }

        /// <summary>Dragon wings: a level 14+ Sorcerer outside the Chaos Sorcery subclass.</summary>
        public static bool DragonWingsEligible(Player p)
        {
            // Any exception from the class or level lookups counts as not eligible.
            try
            {
                return p != null && PlayerClass.Get(p) == "Sorcerer"
                    && PlayerLevel.Level(p) >= PlayerLevel.Phb(14)
                    && Subclass.Get(p) != "ChaosSorcery";
            }
            catch { return false; }
        }

        /// <summary>True when the character's wings are its own: a winged race, feather falling,
        /// a radiant soul, a test switch or dragon wing eligibility.</summary>
        public static bool HasNativeWings(Player p)
        {
            if (p == null) return false;
            var ff = p.GetComponent<FairyFlight>();
            // While feather falling, that state alone decides.
            if (ff != null && ff.FeatherFalling) return ff.FeatherNativeWings;
            string race = RaceOf(p);
            if (race == "Fairy" || race == "Skyfolk"
                || race == "Owlkin" || race == "Glidefolk") return true;
            if (race == "Aesborn" && FairyRaceAbilityState.RadiantSoulFlight(p)) return true;
            if (p == Player.m_localPlayer && race == "Aesborn"
                && FefWingSync.TestRevelation)
                return true;
            if (p == Player.m_localPlayer && FefWingSync.TestDragon)
                return true;
            return DragonWingsEligible(p);
        }

        // ---- Build ----
        void Awake()
        {
            // A figure without a Player is looked at as a Character for the NPC path.
            _player = GetComponent<Player>();
            if (_player == null) _npc = GetComponent<Character>();
            _visual = transform.Find("Visual");
        }

        void OnDestroy()
        {
            // Parts are destroyed and every scaled bone is put back.
            Clear();
            RestoreBones();
        }

        /// <summary>The race id a character wears: the owner's own, otherwise the ZDO field
        /// when it is set.</summary>
        public static string RaceOf(Player p)
        {
            // The owner's race comes from Race.Get. Others read the ZDO field, and when it is
            // empty fall back to Race.Get.
            if (p == null) return null;
            var nv = p.m_nview;
            if (nv != null && nv.IsValid() && nv.IsOwner()) return Race.Get(p);
            var z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            string zd = z != null ? z.GetString(ZdoRaceKey, "") : "";
            if (!string.IsNullOrEmpty(zd)) return zd;
            return Race.Get(p);
        }

        /// <summary>
        /// Runtime state for one built part object. A mirrored pair makes two of them.
        /// </summary>
        class Built
        {
            public LookPart Spec;
            public Transform Bone;
            /// <summary>
            /// Bind-pose offset from BindRel. Bone rotation times Rel is the part's frame.
            /// </summary>
            public Quaternion Rel;
            public Transform T;
            public bool Mirrored;
            /// <summary>
            /// Levelled orientation relative to the character, captured on its first placement.
            /// </summary>
            public Quaternion LevelRel;
            public bool LevelSet;
            public float MidX;
            public Quaternion BaseRot;
            /// <summary>
            /// Animation phase. It starts random between 0 and 10, and sway advances it.
            /// </summary>
            public float Phase;
            public MeshRenderer MR;
            public Material Mat;
            public bool Glow;
            /// <summary>
            /// Dynamic mesh rewritten by tail, glider and fold updates.
            /// </summary>
            public Mesh Dyn;
            public Transform[] Arm;
            public Transform[] Body;
            public Vector3 FoldCenter;
            public bool FoldCenterSet;
            public RaceFit Fit;
            public bool Forge;
            public GearMesh ForgeTail;
            /// <summary>
            /// -1 means sway has not run yet, so the first step adds no time.
            /// </summary>
            public float SwayT = -1f;
            /// <summary>
            /// An impossible colour, so the first tint comparison always differs.
            /// </summary>
            public Color LastTint = new Color(-1f, -1f, -1f, -1f);
            /// <summary>
            /// -1 forces the first fold update.
            /// </summary>
            public float Fold = -1f;
            /// <summary>
            /// Index of the fold frame whose UVs are set, -1 for none.
            /// </summary>
            public int FoldUv = -1;
            /// <summary>
            /// -1 forces the first scale write.
            /// </summary>
            public float LastScale = -1f;
            public float FoldNow = 1f;
        }

        /// <summary>
        /// Precomputed fold poses: vertices, UVs and normals, one list per frame from 0 to
        /// FoldSteps.
        /// </summary>
        class Fold
        {
            public List<Vector3>[] V;
            public List<Vector2>[] U;
            public List<Vector3>[] N;
        }
    }
}
