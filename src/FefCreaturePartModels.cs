using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The catalogue of code-built creature parts: which creatures wear them, how a rig's bone
    /// names map onto the body keys the parts are hung on, and the part meshes themselves, built
    /// in the creature's root space at bind pose from the bones and the skin points around them
    /// (see FefCreatureParts.Apply).
    /// </summary>
    public static class FefCreaturePartModels
    {
        sealed class Spec
        {
            public string[] Needs = new string[0];
            public bool Empty, Helm, HeadCopy, Wings, Plate, Fire, Swirl;
            // What the body sheds for its parts: the body keys and the bone names shrunk away, its
            // shield, and whether it is laid down; none of the creatures below sheds any of them.
            public string[] Shrink, ShrinkOld;
            public bool NoShield, Lie;
            public GearMat Mat;
        }

        static readonly Dictionary<string, Spec> s_specs = new Dictionary<string, Spec>
        {
            // Folded wings of its own, for a steed whose model has none.
            { "GryphonSteed", new Spec { Needs = new[] { "Hips" }, Wings = true, Mat = new GearMat(new Color(0.46f, 0.33f, 0.2f), 0f, 0.2f, 0f, "fur") } },
            // The second head is a copy of its own; a made-up one when the copy fails.
            { "Ettin", new Spec { Needs = new[] { "Neck", "Head" }, HeadCopy = true, Mat = new GearMat(new Color(0.55f, 0.46f, 0.36f), 0f, 0.2f, 0f, "leather") } },
            // An empty suit: plate on the bones, the body hidden, its own helmets off.
            { "AnimatedArmor", new Spec { Needs = new[] { "Hips", "Head" }, Empty = true, Helm = true, Plate = true, Mat = new GearMat(GearMat.Iron, 0.7f, 0.45f, 0f, "fef_stone") } },
            // A glowing ember core, flames rising off it.
            { "FireElemental", new Spec { Fire = true, Mat = new GearMat(new Color(1f, 0.45f, 0.1f), 0f, 0.6f, 1.6f) } },
            // Winds round an unseen body.
            { "AirElemental", new Spec { Empty = true, Swirl = true, Mat = new GearMat(new Color(0.82f, 0.9f, 1f, 0.35f), 0f, 0.8f, 0.2f) } },
        };

        /// <summary>Every creature with code-built parts.</summary>
        public static IEnumerable<string> Ids => s_specs.Keys;

        /// <summary>The creatures built from parts alone, with no bundle model of their own.</summary>
        public static IEnumerable<string> StyleIds => s_specs.Keys.Where(id => !FefCreatureModels.Uses.Any(kv => kv.Key == id));

        /// <summary>Wing part name to its hinge in the part's space: the shoulder point and the axis it swings about.</summary>
        public static readonly Dictionary<string, KeyValuePair<Vector3, Vector3>> WingPivots = new Dictionary<string, KeyValuePair<Vector3, Vector3>>();

        /// <summary>How far each creature's body was laid down, for a creature whose definition lies (Lie).</summary>
        public static readonly Dictionary<string, float> LastDrop = new Dictionary<string, float>();

        public static bool Has(string id) => id != null && s_specs.ContainsKey(id);
        public static IEnumerable<string> Needs(string id) => Has(id) ? s_specs[id].Needs : new string[0];
        public static bool HidesBody(string id) => Has(id) && s_specs[id].Empty;
        public static bool StripsHelmet(string id) => Has(id) && s_specs[id].Helm;
        public static bool WantsHeadCopy(string id) => Has(id) && s_specs[id].HeadCopy;

        public static bool StripsShield(string id) => Has(id) && s_specs[id].NoShield;
        public static string[] ShrinkKeys(string id) => Has(id) ? s_specs[id].Shrink : null;
        public static string[] ShrinkNames(string id) => Has(id) ? s_specs[id].ShrinkOld : null;
        public static bool Lowers(string id) => Has(id) && s_specs[id].Lie;

        /// <summary>
        /// The body renderers an empty creature hides (FefCreatureParts.HideBody): every skinned
        /// renderer of its prefab that is not a part; null for a creature that shows its body.
        /// </summary>
        public static string[] HidesRenderers(string id)
        {
            GameObject prefab = HidesBody(id) && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("FEF_" + id) : null;
            if (prefab == null) return null;
            return prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => !r.name.StartsWith(FefCreatureParts.Prefix) && r.GetComponent<FefCreaturePart>() == null)
                .Select(r => r.name).Distinct().ToArray();
        }

        /// <summary>The textures the part materials name.</summary>
        public static void RegisterTextures()
        {
            if (GearTex.Custom.ContainsKey("fef_stone")) return;
            GearTex.Custom["fef_stone"] = () =>
            {
                const int n = 64;
                Texture2D t = GearTex.New(n, n, "fef_stone");
                var px = new Color32[n * n];
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                    {
                        float u = x / (float)n, v = y / (float)n;
                        float val = 0.65f * GearTex.Tile(u, v, 4f, 31) + 0.35f * GearTex.Tile(u, v, 12f, 32);
                        byte b = (byte)(255f * Mathf.Lerp(0.7f, 1f, val));
                        px[y * n + x] = new Color32(b, b, b, 255);
                    }
                t.SetPixels32(px); t.Apply(true);
                return t;
            };
        }

        // ---- the bone names --------------------------------------------------------------

        static readonly (string key, string[] any, string[] not)[] s_limbs =
        {
            ("Shoulder", new[] { "clavicle", "shoulder", "collar" }, new string[0]),
            ("ForeArm", new[] { "forearm", "lowerarm", "elbow" }, new string[0]),
            ("Hand", new[] { "hand", "wrist", "palm" }, new[] { "finger", "thumb", "index", "pinky", "ring", "middle" }),
            ("Arm", new[] { "upperarm", "arm" }, new[] { "fore", "lower", "armor", "armature" }),
            ("UpLeg", new[] { "thigh", "upleg", "upperleg" }, new string[0]),
            ("Foot", new[] { "foot", "ankle", "paw" }, new[] { "toe" }),
            ("Leg", new[] { "calf", "shin", "lowerleg", "knee", "leg" }, new[] { "up", "upper" }),
            ("Wing", new[] { "wing" }, new string[0]),
        };

        static string[] Words(string name)
        {
            string s = name.ToLowerInvariant();
            int colon = s.LastIndexOf(':');
            if (colon >= 0) s = s.Substring(colon + 1);
            return System.Text.RegularExpressions.Regex.Split(s, "[^a-z0-9]+|(?<=[a-z])(?=[0-9])").Where(w => w.Length > 0).ToArray();
        }

        // "Left"/"Right" from the name (left, l, _l, .l ...), else from the side of the hips it lies on.
        static string SideOf(string[] w, string joined, Vector3 p, Vector3 hips)
        {
            if (joined.Contains("left") || w.Contains("l")) return "Left";
            if (joined.Contains("right") || w.Contains("r")) return "Right";
            return p.x < hips.x ? "Left" : "Right";
        }

        /// <summary>
        /// Maps a rig's bones onto the body keys: Hips, Spine_0.. (up the back), Chest, Neck, Head,
        /// Jaw, Tail and the Left/Right Shoulder, Arm, ForeArm, Hand, UpLeg, Leg, Foot and Wing.
        /// Where several bones fit one key, the one nearest the root wins. chest lists the spine
        /// bones from the hips up.
        /// </summary>
        public static Dictionary<string, int> MapBones(List<string> names, List<int> parent, List<Vector3> pos, out List<int> chest)
        {
            int n = names.Count;
            var depth = new int[n];
            for (int i = 0; i < n; i++)
                for (int p = parent[i], guard = 0; p >= 0 && guard < n; p = parent[p], guard++) depth[i]++;
            var keyed = new Dictionary<string, int>();
            void Offer(string key, int i)
            {
                if (!keyed.TryGetValue(key, out int had) || depth[i] < depth[had]) keyed[key] = i;
            }
            var words = new string[n][];
            var joined = new string[n];
            for (int i = 0; i < n; i++) { words[i] = Words(names[i]); joined[i] = string.Concat(words[i]); }
            bool Is(int i, params string[] any) => any.Any(a => joined[i].Contains(a));

            for (int i = 0; i < n; i++)
            {
                if (Is(i, "hip", "pelvis")) Offer("Hips", i);
                else if (Is(i, "neck")) Offer("Neck", i);
                else if (Is(i, "jaw")) Offer("Jaw", i);
                else if (Is(i, "head") && !Is(i, "end", "top", "nub")) Offer("Head", i);
                else if (Is(i, "tail")) Offer("Tail", i);
            }
            Vector3 hips = keyed.TryGetValue("Hips", out int hi) ? pos[hi] : Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                if (Is(i, "hip", "pelvis", "neck", "jaw", "head", "tail", "spine", "chest", "finger", "toe")) continue;
                foreach (var l in s_limbs)
                    if (l.any.Any(a => joined[i].Contains(a)) && !l.not.Any(a => joined[i].Contains(a)))
                    {
                        Offer(SideOf(words[i], joined[i], pos[i], hips) + l.key, i);
                        break;
                    }
            }

            // The spine: the bones named spine or chest, from the hips up.
            chest = Enumerable.Range(0, n).Where(i => Is(i, "spine", "chest") && !Is(i, "end", "nub")).OrderBy(i => depth[i]).ToList();
            for (int i = 0; i < chest.Count; i++) keyed["Spine_" + i] = chest[i];
            int top = Enumerable.Range(0, n).Where(i => Is(i, "chest")).OrderBy(i => depth[i]).DefaultIfEmpty(-1).First();
            if (top < 0 && chest.Count > 0) top = chest[chest.Count - 1];
            if (top >= 0) keyed["Chest"] = top;
            return keyed;
        }

        // ---- the parts -------------------------------------------------------------------

        // The bone the torso parts hang on.
        static string TorsoBone(CreatureFit fit)
        {
            if (fit.Has("Chest")) return "Chest";
            for (int i = 8; i >= 0; i--) if (fit.Has("Spine_" + i)) return "Spine_" + i;
            return fit.Has("Hips") ? "Hips" : fit.Has("Root") ? "Root" : null;
        }

        // The box round a set of skin points, or round the given bones padded by r when there are few.
        static Bounds Around(List<Vector3> skin, IEnumerable<Vector3> bones, float r)
        {
            var src = skin.Count >= 12 ? skin : bones.ToList();
            var b = new Bounds(src.Count > 0 ? src[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 p in src) b.Encapsulate(p);
            if (skin.Count < 12) b.Expand(r * 2f);
            return b;
        }

        // The creature's size: hips to head, or the spread of its bones.
        static float Span(CreatureFit fit)
        {
            var all = fit.Bind.Values.Select(m => (Vector3)m.GetColumn(3)).ToList();
            if (all.Count == 0) return 1f;
            var b = new Bounds(all[0], Vector3.zero);
            foreach (Vector3 p in all) b.Encapsulate(p);
            return Mathf.Max(0.2f, b.size.magnitude * 0.5f);
        }

        static Bounds HeadBox(CreatureFit fit)
        {
            Vector3 head = fit.P("Head"), neck = fit.P("Neck", head - Vector3.up * 0.2f);
            float r = Mathf.Max(0.06f, (head - neck).magnitude * 0.6f);
            return Around(fit.Of("Head"), new[] { head, head + Vector3.up * r }, r * 0.6f);
        }

        static Bounds TorsoBox(CreatureFit fit)
        {
            var bones = new List<Vector3>();
            foreach (string k in new[] { "Hips", "Chest", "Neck" }) if (fit.Has(k)) bones.Add(fit.P(k));
            foreach (string k in fit.Chain) if (fit.Has(k)) bones.Add(fit.P(k));
            if (bones.Count == 0) bones.Add(fit.P(TorsoBone(fit) ?? "Root"));
            return Around(fit.Torso(), bones, Span(fit) * 0.12f);
        }

        static CreaturePiece Piece(List<CreaturePiece> list, string bone, string name)
        {
            var p = new CreaturePiece { Bone = bone, Name = "fef_cpart_" + name };
            list.Add(p);
            return p;
        }

        /// <summary>Where a second head sits: the first, moved a head's width to the right and leaned out from the neck.</summary>
        public static Matrix4x4 SecondHeadXf(CreatureFit fit)
        {
            Bounds h = HeadBox(fit);
            Vector3 neck = fit.P("Neck", h.center - Vector3.up * h.extents.y);
            float w = Mathf.Max(0.1f, h.size.x * 1.05f);
            return Matrix4x4.Translate(Vector3.right * w) * Matrix4x4.Translate(neck) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, -12f)) * Matrix4x4.Translate(-neck);
        }

        /// <summary>The pieces of creature id, fitted to fit; fire is where its flames burn.</summary>
        public static List<CreaturePiece> Build(string id, CreatureFit fit, out List<FireSpec> fire)
        {
            var pieces = new List<CreaturePiece>();
            fire = new List<FireSpec>();
            if (!Has(id)) return pieces;
            Spec s = s_specs[id];
            string torso = TorsoBone(fit);
            float span = Span(fit);

            if (s.HeadCopy && fit.Has("Head"))
            {
                // The made-up head; FefCreatureParts drops it when the copy of its own is made.
                Bounds h = HeadBox(fit);
                string on = fit.Has("Chest") ? "Chest" : fit.Has("Neck") ? "Neck" : torso;
                if (on != null)
                    Piece(pieces, on, "ettinhead").Mesh.Ellipsoid(SecondHeadXf(fit).MultiplyPoint3x4(h.center),
                        Vector3.right * h.extents.x, Vector3.up * h.extents.y, Vector3.forward * h.extents.z, s.Mat, 14);
            }

            if (s.Plate)
            {
                if (fit.Has("Head"))
                {
                    // The helm: a dome over the head with a face band.
                    Bounds h = HeadBox(fit);
                    var m = Piece(pieces, "Head", "Head").Mesh;
                    m.Ellipsoid(h.center, Vector3.right * h.extents.x * 1.12f, Vector3.up * h.extents.y * 1.12f, Vector3.forward * h.extents.z * 1.12f, s.Mat, 16, -0.35f, Mathf.PI / 2f);
                    m.Torus(h.center, Vector3.up, Mathf.Max(h.extents.x, h.extents.z) * 1.1f, h.extents.y * 0.08f, s.Mat, 20, 6);
                }
                if (torso != null)
                {
                    Bounds t = TorsoBox(fit);
                    Piece(pieces, torso, "Cuirass").Mesh.Ellipsoid(t.center, Vector3.right * t.extents.x * 1.1f, Vector3.up * t.extents.y * 1.05f, Vector3.forward * t.extents.z * 1.15f, s.Mat, 18);
                }
                foreach (string side in new[] { "Left", "Right" })
                    foreach (var (a, b) in new[] { ("Arm", "ForeArm"), ("ForeArm", "Hand"), ("UpLeg", "Leg"), ("Leg", "Foot") })
                    {
                        string ka = side + a, kb = side + b;
                        if (!fit.Has(ka) || !fit.Has(kb)) continue;
                        Vector3 p0 = fit.P(ka), p1 = fit.P(kb);
                        float len = (p1 - p0).magnitude;
                        if (len < 1e-4f) continue;
                        float r = Reach(fit.Of(ka), p0, p1, len * 0.2f) * 1.1f;
                        Piece(pieces, ka, ka).Mesh.Tube(Vector3.Lerp(p0, p1, 0.05f), Vector3.Lerp(p0, p1, 0.92f), r, r * 0.85f, s.Mat, 12, true);
                    }
            }

            if (s.Wings && torso != null)
            {
                Bounds t = TorsoBox(fit);
                float len = Mathf.Max(t.size.z, t.size.y) * 1.3f;
                foreach (string side in new[] { "Left", "Right" })
                {
                    float sx = side == "Left" ? -1f : 1f;
                    // Folded against the flank: the leading edge runs back from the shoulder, the
                    // vanes hang down; the hinge swings them out about that edge.
                    Vector3 root = new Vector3(t.center.x + sx * t.extents.x * 0.9f, t.max.y - t.extents.y * 0.15f, t.max.z - t.extents.z * 0.35f);
                    string name = "wing" + side[0];
                    Piece(pieces, torso, name).Mesh.Wing(root, Vector3.back, Vector3.down, len, len * 0.45f, 6, Mathf.Max(0.008f, len * 0.015f), s.Mat);
                    WingPivots["fef_cpart_" + name] = new KeyValuePair<Vector3, Vector3>(root, Vector3.back);
                }
            }

            if (s.Fire && torso != null)
            {
                Bounds t = TorsoBox(fit);
                Piece(pieces, torso, "Core").Mesh.Ellipsoid(t.center, Vector3.right * t.extents.x * 0.55f, Vector3.up * t.extents.y * 0.6f, Vector3.forward * t.extents.z * 0.55f, s.Mat, 14);
                fire.Add(new FireSpec { Bone = torso, C = t.center, Box = t.extents, Fwd = Vector3.up, Rate = 40f, Size = span * 0.18f, Light = 1.2f, Rise = 0.8f });
                if (fit.Has("Head"))
                {
                    Bounds h = HeadBox(fit);
                    fire.Add(new FireSpec { Bone = "Head", C = h.center, Box = h.extents, Fwd = Vector3.up, Rate = 18f, Size = span * 0.12f, Light = 0.6f });
                }
            }

            if (s.Swirl && torso != null)
            {
                Bounds t = TorsoBox(fit);
                var m = Piece(pieces, torso, "Winds").Mesh;
                for (int i = 0; i < 3; i++)
                {
                    float y = Mathf.Lerp(t.min.y, t.max.y, 0.2f + 0.3f * i);
                    float r = Mathf.Max(t.extents.x, t.extents.z) * (1.25f - 0.15f * i);
                    m.Torus(new Vector3(t.center.x, y, t.center.z), new Vector3(0.15f * (i - 1), 1f, 0.1f).normalized, r, r * 0.08f, s.Mat, 28, 6);
                }
            }
            fit.Info = id + ": " + pieces.Count + " pieces, " + fire.Count + " fires";
            return pieces;
        }

        // How far the skin points lie from the segment p0-p1 (their median), or fallback with none.
        static float Reach(List<Vector3> skin, Vector3 p0, Vector3 p1, float fallback)
        {
            if (skin.Count < 6) return fallback;
            Vector3 d = (p1 - p0).normalized;
            var r = skin.Select(p => { Vector3 u = p - p0; return (u - d * Vector3.Dot(u, d)).magnitude; }).OrderBy(x => x).ToList();
            return Mathf.Max(fallback * 0.3f, r[r.Count / 2]);
        }
    }
}
