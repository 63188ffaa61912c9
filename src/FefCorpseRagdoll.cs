/*
 * Turns a dying creature's corpse into a physics ragdoll built from its own skinned mesh, and then
 * drives that ragdoll until it sinks away. Capture copies the dying character's bone pose onto the
 * corpse, and Build measures the skin: it picks bones to become capsule bodies, sizes each capsule
 * from the vertices weighted to it, runs a quality check, and then either adds rigidbodies and
 * joints or reports a fallback reason. The resulting State is kept in Last and handed to the
 * corpse. Tick takes that State with the corpse's elapsed time and steps it through damping,
 * freezing and the final sink, while Diag, JointTable and Cmd read the same State for logs and
 * console output. Bone roles come from an embedded corpse-roles.txt, which is loaded once per
 * session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SoftJointLimit = UnityEngine.SoftJointLimit;
using UnityEngine;

namespace FairyRace
{
    // A generated ragdoll per dying corpse while dying-corpse-ragdoll is on.
    //
    // The bodies come from the corpse's OWN skin mesh: chosen deform bones become capsule
    // bodies whose radii are measured from the vertices they carry, the rest of the bones
    // follow them. Bodies are joined to their parent body (hinges for elbows and knees, ball
    // joints elsewhere), and a quality check falls back to the Death clip when the result is poor.
    public static class FefCorpseRagdoll
    {
        // The character whose pose the corpse copies when it spawns.
        public static Character Dying;
        /// <summary>
        /// Master switch. While it is off, Capture returns false before touching anything, and the
        /// console on and off sub-commands set it.
        /// </summary>
        public static bool On = true;
        // Debug: the bodies' friction, -1 keeps the material.
        public static float DbgFriction = -1f;
        // Whether fans are left without bodies of their own (true) or only measured (false).
        public static bool Fans = true;
        // When a chain is not covered, rebuild up to twice, halving the minimum segment each time
        // (a smaller minimum builds more bodies).
        public static bool RetryUncovered = false;
        // Quality check before the generated body spawns: an insufficient result falls back to
        // the Death clip with a reason.
        public static bool CheckOn = true;
        /// <summary>
        /// Holds one entry per build outcome: a generated ragdoll with its body count, or a
        /// fallback with its reason. Build removes the newest entry before each retry, so a retried
        /// corpse leaves only its final outcome. The info command prints the whole list.
        /// </summary>
        public static readonly List<string> Verdicts = new List<string>();
        // Whether the bone roles from corpse-roles.txt decide body classes and joints (true) or
        // the tree position guesses do (false).
        public static bool UseRoles = true;

        /// <summary>
        /// Holds everything one build produced and everything Tick needs afterwards: the bodies,
        /// joints and colliders, the trunk bones used for the posture test, and the phase flags
        /// that Tick sets in order. BuildPass creates it and assigns it to Last before measuring
        /// anything, so a pass that fails still leaves its reason, check line and notes readable.
        /// </summary>
        public sealed class State
        {
            /// <summary>
            /// Bodies and Cols are filled in the same loop, one entry per node. Index i therefore
            /// names the same body in both lists, and Diag relies on that pairing when it reads
            /// them side by side.
            /// </summary>
            public List<Rigidbody> Bodies = new List<Rigidbody>();
            public List<Joint> Joints = new List<Joint>();
            /// <summary>
            /// Total is the corpse's reported mass (or DefaultMass) that the body masses are shared
            /// out from. Height is the visual's world height, never below 0.2 m.
            /// </summary>
            public float Total;
            public float Height;
            /// <summary>
            /// Followers counts the skin bones that got no body of their own. They move with their
            /// nearest ancestor that is a body.
            /// </summary>
            public int Followers;
            public int Deform;
            public bool Readable;
            public List<string> Radii = new List<string>();
            public bool Sinking; // the handover has run: bodies sink down to the ghost cutoff
            public bool Settled; // first phase: light damping
            public bool Settled2; // second phase once lying (or past the hard stop): heavy damping and a raised sleep threshold
            public bool Lifted; // the sinking bodies have been lifted back to the ground once
            public bool Frozen; // lying (or past the hard stop): bodies made kinematic
            public bool HardStop; // froze at the hard stop rather than because it was lying
            public bool LoggedProp; // the not-lying posture has been logged once
            public float FreezeTilt = -1f; // posture measured when the freeze happened
            public float FreezeCenterH = -1f;
            public float FreezeSpeed = -1f;
            public float FreezeAt = -1f; // corpse-local time of the freeze
            public string Layer;
            public string Measure = "";
            public List<string> Notes = new List<string>();
            public float SinkDepth;
            public string Smrs = "";
            public string Reason = "";
            public string Check = "";
            public List<JointDiag> JointInfo = new List<JointDiag>();
            public List<CapsuleCollider> Cols = new List<CapsuleCollider>();
            /// <summary>
            /// Starts as the corpse position at build time and is raised together with the corpse
            /// when capsules start under the ground. Note heights are measured from it, and it is
            /// the last-resort ground level in Lying and Tick.
            /// </summary>
            public Vector3 Origin;
            /// <summary>
            /// TrunkFrom to TrunkTo is the trunk axis. It sets the hinge heading, the tipping
            /// direction and the tilt in Lying, and the midpoint of the two bones is where Lying
            /// measures the ground.
            /// </summary>
            public Transform TrunkFrom, TrunkTo;
            public Transform TailTip;
            /// <summary>
            /// Head is the head body and HeadH is its segment midpoint above Origin. ShoulderH is
            /// the highest trunk bone above Origin at build time, and it is the yardstick for the
            /// lying thresholds.
            /// </summary>
            public Rigidbody Head;
            public float HeadH, ShoulderH;
            public string Describe()
            {
                return "bodies " + Bodies.Count + ", joints " + Joints.Count + ", followers " + Followers
                    + " of " + Deform + " skin bones, total mass " + Total.ToString("0.0") + " kg, height " + Height.ToString("0.00")
                    + " m, mesh readable " + Readable + ", layer " + Layer + ", capsule radii cm: " + string.Join(" ", Radii.ToArray());
            }
        }

        // A joint as the diagnostics see it: the body, its parent body, the axis the angles are
        // measured about, the rest rotation, the limits and the largest angles reached.
        public sealed class JointDiag
        {
            public Rigidbody Rb;
            public Rigidbody Parent;
            public Vector3 Axis;
            /// <summary>
            /// The child's rotation relative to its parent at spawn, so the measured angles start
            /// from the captured death pose rather than from the bind pose.
            /// </summary>
            public Quaternion Init;
            /// <summary>
            /// Swing and Twist are the limits given to the joint. MaxSwing and MaxTwist start at
            /// zero and are raised by Tick while the body still simulates.
            /// </summary>
            public float Swing, Twist;
            public float MaxSwing, MaxTwist;
            public string Cls = "";
        }

        /// <summary>
        /// The most recent build's State, whether it succeeded or failed. The retry test in Build
        /// and every console sub-command read it.
        /// </summary>
        public static State Last;

        // The dying character's visual pose copied onto the corpse's own visual, so the ragdoll
        // starts from the pose the character died in; the corpse's animators are switched off.
        public static bool Capture(FefCorpse c)
        {
            if (!On || Dying == null) return false;
            // The pose is matched by path through Map, so only bones that sit at the same path and
            // sibling position under both Visual children are copied. Any unmatched corpse bone
            // keeps its own pose.
            Transform dv = Dying.transform.Find("Visual");
            Transform cv = c.transform.Find("Visual");
            if (dv == null || cv == null) return false;
            Dictionary<string, Transform> a = Map(dv);
            foreach (KeyValuePair<string, Transform> kv in Map(cv))
            {
                Transform src;
                if (!a.TryGetValue(kv.Key, out src) || src == null) continue;
                kv.Value.SetLocalPositionAndRotation(src.localPosition, src.localRotation);
            }
            // Scale copied after the positions and rotations.
            foreach (KeyValuePair<string, Transform> kv in Map(cv))
            {
                Transform src;
                if (!a.TryGetValue(kv.Key, out src) || src == null) continue;
                kv.Value.localScale = src.localScale;
            }
            // An enabled Animator would drive the bones again, so every Animator under the corpse
            // visual is disabled, inactive ones included.
            foreach (Animator an in cv.GetComponentsInChildren<Animator>(true)) an.enabled = false;
            return true;
        }

        // Transform tree keyed by path with the sibling index, because a few rigs carry two or
        // three children with the same name.
        private static Dictionary<string, Transform> Map(Transform root)
        {
            Dictionary<string, Transform> d = new Dictionary<string, Transform>();
            Action<Transform, string> rec = null;
            rec = delegate (Transform t, string path)
            {
                // Keys are built recursively. The root gets the empty key, and each child appends
                // /name#n, where n counts the earlier siblings with the same name. Example:
                // children Leg, Leg, Tail give /Leg#0, /Leg#1 and /Tail#0, and a Foot under the
                // second Leg becomes /Leg#1/Foot#0. Since keys depend only on names and order, two
                // copies of one rig map bone to bone.
                d[path] = t;
                Dictionary<string, int> seen = new Dictionary<string, int>();
                foreach (Transform ch in t)
                {
                    int i;
                    seen.TryGetValue(ch.name, out i);
                    seen[ch.name] = i + 1;
                    rec(ch, path + "/" + ch.name + "#" + i);
                }
            };
            rec(root, "");
            return d;
        }

        // Distance from a point to the segment a..b.
        private static float SegDist(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // t is the projection of p onto the segment, clamped to its ends. Example with
            // a=(0,0,0) and b=(2,0,0): p=(1,1,0) gives t=0.5 and distance 1, while p=(3,1,0)
            // clamps to b and gives about 1.41. A segment shorter than 0.0001 is treated as the
            // point a.
            float t = len2 < 1e-8f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return (p - (a + ab * t)).magnitude;
        }

        // The game's own wolf or boar ragdoll prefab: its damping, collider material and layer
        // are taken over by the generated bodies.
        private static void Vanilla(out Rigidbody rb, out Collider col, out string name)
        {
            rb = null; col = null; name = "none";
            // The ids are tried in order and the loop stops at the first prefab that has both a
            // Rigidbody and a Collider. A found prefab missing one of them does not stop the
            // search, and the outputs keep whatever the last found prefab gave. "none" remains
            // when no prefab exists.
            foreach (string id in new[] { "Wolf_Ragdoll", "Wolf_ragdoll", "wolf_ragdoll", "boar_ragdoll" })
            {
                GameObject p = Jotunn.Managers.PrefabManager.Instance != null ? Jotunn.Managers.PrefabManager.Instance.GetPrefab(id) : null;
                if (p == null) continue;
                rb = p.GetComponentInChildren<Rigidbody>(true);
                col = p.GetComponentInChildren<Collider>(true);
                name = id;
                if (rb != null && col != null) break;
            }
        }

        // Shortest bone a body is built for, as a fraction of the body height.
        public const float MinSegment = 0.08f;
        // Body cap without a role map.
        public const int MaxBodies = 20;
        // Joint projection distance (position drift corrected at solve time).
        public const float ProjectionDistance = 0.005f;
        // Body cap when the role map is used.
        public const int MaxBodiesRoles = 30;
        // Neck, head, wing and limb bones of a role map may be this much shorter than MinSegment.
        public const float RoleSegFactor = 0.3f;
        // Total mass when the corpse reports none.
        public const float DefaultMass = 50f;
        // Range of the tipping spin given at spawn, rad/s.
        public const float TipRate = 1.2f;
        /// <summary>
        /// Upper end of that range. BuildPass clamps its computed spin rate between TipRate and
        /// this value.
        /// </summary>
        public const float TipRateMax = 25f;
        // Light damping from this time on.
        public const float SettleAfter = 1.2f;
        // Leaf chains a bone needs to be a fan candidate.
        public const int FanMinChains = 5;
        // Mean out-of-plane sine of a fan's chains at or below this counts as flat.
        public const float FanFlat = 0.15f;
        // A fan's chains must spread at least this angle.
        public const float FanSpread = 45f;
        // Default hinge flexion limit.
        public const float HingeMax = 120f;
        // Default hinge extension limit.
        public const float HingeBack = 5f;
        // Hinge limit to the sides.
        public const float HingeSide = 10f;
        // Wing swing limit range: the wing's angle to the trunk, clamped to this.
        public const float WingSwingMax = 60f, WingSwingMin = 25f;
        // Minimum corpse lifetime so the ragdoll can settle before it sinks.
        public const float MinTtl = 9f;
        // Below this the body has too few rigid bodies.
        public const int MinBodies = 4;
        // A skin bone may lie no farther than this many trunk bone lengths from its body.
        public const float CoverTrunkBones = 3f;
        // Second phase, resting velocities, freeze.
        public const float SettleAfter2 = 1.8f, RestAfter = 2.2f, FreezeAfter = 2.6f;
        // Tallest body that is built: taller ones tunnel through the one-sided terrain mesh.
        public const float MaxHeight = 5f;
        public const float RestSpeed = 1f;
        // Per-body maximum linear velocity.
        public const float MaxSpeed = 5f;
        // Posture that counts as lying: the trunk within LyingTilt of the ground plane, its centre
        // nearer the ground than LyingCentre of the shoulder height, the highest body within
        // LyingHighest of it, and no body faster than LyingSpeed.
        public const float LyingTilt = 30f, LyingCentre = 0.33333334f, LyingSpeed = 0.3f;
        public const float LyingHighest = 0.55f;   // highest body within this of the shoulder height
        public const float HardStopAt = 6.5f;       // hard cut: a body still moving is frozen as it is

        // The body's bone roles, filled from corpse-roles.txt.
        public sealed class RoleMap
        {
            // Body name matched against the corpse name, and per deform bone name its role,
            // hinge flexion direction and angle range from the data.
            public string Body = "";
            /// <summary>
            /// Role maps a bone name to its role word. Flex holds the hinge bend direction, where
            /// "fwd" flips the rearward default. Range holds x as the flexion or swing limit and y
            /// as the extension or twist limit, with y = -1 when the file gives a single number.
            /// </summary>
            public Dictionary<string, string> Role = new Dictionary<string, string>();
            public Dictionary<string, string> Flex = new Dictionary<string, string>();
            public Dictionary<string, Vector2> Range = new Dictionary<string, Vector2>();
            /// <summary>
            /// Matches on bone name alone, so any transform with a listed name gets that role
            /// wherever it sits in the hierarchy. It returns null for unlisted bones and for null
            /// input.
            /// </summary>
            public string RoleOf(Transform t) { string r; return t != null && Role.TryGetValue(t.name, out r) ? r : null; }
            // Limb roles carry a dot (side.part).
            public bool IsLeg(string r) { return r != null && r.IndexOf('.') > 0; }
        }
        /// <summary>
        /// Keyed by the first field of each file line. It stays null until LoadRoles runs and is
        /// then kept for the rest of the session.
        /// </summary>
        private static Dictionary<string, RoleMap> roleMaps;

        // One body: its bone segment from A to B, the parent body it hangs from, and the
        // distances of its skin vertices from the segment the radius is measured from.
        private sealed class Node
        {
            /// <summary>
            /// T is the bone that receives the rigidbody. BT is the bone at the segment end, and it
            /// is null when the end is a vertex-measured leaf point rather than a bone.
            /// </summary>
            public Transform T, BT;
            public bool Tail;
            public bool Spine;
            public bool Neck;
            public bool Wing;
            public float Top;    // highest point of the body, subtree included
            public Vector3 A, B;
            /// <summary>
            /// Len is the distance from A to B. Radius and Mass are set in the measurement loop,
            /// and Mass is only a relative weight that is later scaled to the corpse's total.
            /// </summary>
            public float Len, Radius, Mass;
            /// <summary>
            /// Parent and Kids are indices into BodyTree.nodes. Sub counts the bodies in this
            /// subtree, itself included. Pos counts bodies along a limb's main chain away from the
            /// trunk, so the first limb body has 0.
            /// </summary>
            public int Parent = -1;
            public int Sub;
            public bool Trunk;
            public int Pos;
            public List<int> Kids = new List<int>();
            /// <summary>
            /// Dist takes the distances of vertices whose first weight slot is at least 0.9 on this
            /// body. Dist2 takes first slots between 0.5 and 0.9, and Dist3 takes any slot of at
            /// least 0.25. The radius comes from the first list that has enough samples.
            /// </summary>
            public List<float> Dist = new List<float>(), Dist2 = new List<float>(), Dist3 = new List<float>();
            public Rigidbody Rb;
            public CapsuleCollider Col;
            /// <summary>
            /// False when the radius came from the length fallback. The quality check sums the
            /// length of such bodies.
            /// </summary>
            public bool Measured;
        }

        /// <summary>
        /// Working state for one BuildPass. BuildPass assigns the fields step by step, and the
        /// helpers read them, so a helper only works once its fields are set: deform first,
        /// fanBones and rmap before IsRangedLeaf, chosen, tailB and leafEnd before Collect, and
        /// nodes and index after Collect.
        /// </summary>
        private sealed class BodyTree
        {
            public HashSet<Transform> deform;
            public Dictionary<Transform, int> subCount;
            public HashSet<Transform> fanBones;
            public RoleMap rmap;
            public HashSet<Transform> chosen;
            public Dictionary<Transform, Transform> tailB;
            public Dictionary<Transform, Vector3> leafEnd;
            public List<Node> nodes;
            public Dictionary<Transform, int> index;

            public List<Transform> DeformChildren(Transform t)
            {
                // Non-deform transforms are looked through, so a deform bone under a plain helper
                // transform still counts as a direct child. The recursion stops at the first
                // deform bone on each branch.
                List<Transform> k = new List<Transform>();
                foreach (Transform ch in t)
                {
                    if (deform.Contains(ch)) k.Add(ch);
                    else k.AddRange(DeformChildren(ch));
                }
                return k;
            }

            public int SubtreeCount(Transform t)
            {
                // Results are cached in subCount, because fan detection, candidate picking and
                // MainChild ask for the same subtrees many times.
                int n;
                if (subCount.TryGetValue(t, out n)) return n;
                n = 1;
                foreach (Transform ch in DeformChildren(t)) n += SubtreeCount(ch);
                return subCount[t] = n;
            }

            public Transform MainChild(Transform t, List<Transform> kids)
            {
                // The larger subtree; among equals the one farther from the bone.
                return kids.OrderByDescending((Transform k) => SubtreeCount(k)).ThenByDescending((Transform k) => (k.position - t.position).sqrMagnitude).FirstOrDefault();
            }

            public bool IsRangedLeaf(Transform t)
            {
                // A ranged leaf is a bone with no deform children that is not a fan or feather
                // bone and whose name has a range in the role map. Such bones get a segment
                // measured from their own vertices.
                return DeformChildren(t).Count == 0 && !fanBones.Contains(t) && rmap.Range.ContainsKey(t.name);
            }

            public Transform DeformParent(Transform t)
            {
                t = t.parent;
                while (t != null) { if (deform.Contains(t)) return t; t = t.parent; }
                return null;
            }

            public bool IsTailRole(Transform t)
            {
                return rmap.RoleOf(t) == "tail";
            }

            public void Collect(Transform t, int parentBody)
            {
                // Walks every transform under the visual, not only deform bones, so a chosen bone
                // below non-deform transforms still attaches to the nearest chosen ancestor passed
                // down as parentBody. Nodes are appended in pre-order, so every parent index is
                // smaller than its children's. The reverse loops in BuildPass depend on that to
                // sum subtree counts and heights in one pass.
                int body = parentBody;
                if (chosen.Contains(t))
                {
                    Node n = new Node { T = t, Parent = parentBody };
                    // Tail bodies end at the next tail body; the rest at the main child, or at
                    // the measured leaf end when there is none.
                    Transform end;
                    if (!tailB.TryGetValue(t, out end)) end = MainChild(t, DeformChildren(t));
                    n.Tail = tailB.ContainsKey(t);
                    Vector3 leaf;
                    n.A = t.position;
                    // The vertex-measured leaf end is used only when there is neither a tail end
                    // nor a deform child to aim at.
                    if (end == null && leafEnd.TryGetValue(t, out leaf))
                    {
                        n.B = leaf;
                        n.BT = null;
                    }
                    else
                    {
                        n.B = end.position;
                        n.BT = end;
                    }
                    n.Len = (n.B - n.A).magnitude;
                    index[t] = nodes.Count;
                    if (parentBody >= 0) nodes[parentBody].Kids.Add(nodes.Count);
                    body = nodes.Count;
                    nodes.Add(n);
                }
                foreach (Transform ch in t) Collect(ch, body);
            }

            // The child carrying on the chain: the largest subtree among the non-tail child bodies.
            public int MainKid(Node n)
            {
                int best = -1;
                foreach (int ch in n.Kids)
                {
                    if (nodes[ch].Tail) continue;
                    // Ties on subtree size go to the longer segment. Tail bodies are skipped, so a
                    // body whose only kids are tail bodies has no main kid and returns -1.
                    if (best < 0 || nodes[ch].Sub > nodes[best].Sub || (nodes[ch].Sub == nodes[best].Sub && nodes[ch].Len > nodes[best].Len)) best = ch;
                }
                return best;
            }

            // Body of a bone: the bone itself or its nearest ancestor that is a body.
            public int BodyOf(Transform t)
            {
                // Climbs the parents until one is a body. It returns -1 for bones that lie above
                // every body.
                while (t != null) { int j; if (index.TryGetValue(t, out j)) return j; t = t.parent; }
                return -1;
            }

            // The body the role map names as the head.
            public bool IsHead(Node x)
            {
                return rmap.RoleOf(x.T) == "head";
            }
        }

        // Builds the generated ragdoll; with RetryUncovered an uncovered chain is retried with a
        // smaller minimum segment.
        public static bool Build(FefCorpse c)
        {
            float minSeg = MinSegment;
            int retries = 0;
            // Example: the first pass uses 8 % of the height, a chain that is not covered then
            // retries at 4 % and then at 2 %, and after the third failure Build returns false. Any
            // other failure reason, or RetryUncovered being off, ends the loop after the first
            // pass.
            while (true)
            {
                if (BuildPass(c, minSeg)) return true;
                if (!RetryUncovered || retries >= 2 || Last == null || !Last.Reason.StartsWith("chain not covered")) return false;
                // Fail added a verdict for the pass that just failed. It is removed so that only
                // the retry's outcome remains listed.
                Verdicts.RemoveAt(Verdicts.Count - 1);
                minSeg *= 0.5f;
                retries++;
            }
        }

        private static bool BuildPass(FefCorpse c, float minSeg)
        {
            // The steps run in a fixed order because each reads what the step before it set:
            // deform bones, role map, fans, leaf ends, chosen bones, tail, nodes, classes, radii
            // and check, then components, joints and spawn motion. No component is added to the
            // corpse until the check has passed, so a failure leaves the visual as it was.
            BodyTree ctx = new BodyTree();
            Transform visual = c.transform.Find("Visual");
            List<SkinnedMeshRenderer> smrs = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where((SkinnedMeshRenderer s) => s.sharedMesh != null).ToList();
            State st = new State();
            // Assigned before any measuring, so that Build's retry test and the info command see
            // this pass even when it fails early.
            Last = st;
            ctx.deform = new HashSet<Transform>();
            // The deform set is the union of every renderer's bones, with shared bones counted
            // once and null slots skipped.
            foreach (SkinnedMeshRenderer s in smrs)
                foreach (Transform bone in s.bones)
                    if (bone != null) ctx.deform.Add(bone);

            // Renderers whose bones all hang below the main skin without sharing one are carried
            // items: their bones follow the hand.
            if (smrs.Count > 1)
            {
                // The main skin is the renderer that references the most non-null bones.
                SkinnedMeshRenderer main = smrs.OrderByDescending((SkinnedMeshRenderer s) => s.bones.Count((Transform bone) => bone != null)).First();
                HashSet<Transform> mainSet = new HashSet<Transform>(main.bones.Where((Transform bone) => bone != null));
                foreach (SkinnedMeshRenderer s in smrs)
                {
                    if (s == main) continue;
                    List<Transform> own = s.bones.Where((Transform bone) => bone != null).ToList();
                    // A renderer is treated as a carried item only when none of its bones belong
                    // to the main skin and at least one of them hangs below a main-skin bone.
                    if (own.Count == 0 || own.Any((Transform bone) => mainSet.Contains(bone))) continue;
                    if (!own.Any((Transform bone) =>
                    {
                        for (Transform p = bone.parent; p != null; p = p.parent)
                            if (mainSet.Contains(p)) return true;
                        return false;
                    })) continue;
                    // Removing these bones means they never become bodies, candidates or
                    // followers. They stay in the hierarchy, so they move with whichever body bone
                    // they hang under.
                    foreach (Transform bone in own) ctx.deform.Remove(bone);
                    st.Notes.Add("carried item: " + s.name + " (" + own.Count + " bones ride with the hand)");
                }
            }
            st.Smrs = string.Join("; ", smrs.Select((SkinnedMeshRenderer s) => s.name + " " + s.bones.Count((Transform bone) => bone != null) + " bones, readable " + s.sharedMesh.isReadable).ToArray());
            st.Deform = ctx.deform.Count;
            // The height scales every length threshold below: the minimum segment, the tail
            // length, the lift range and the sink depth.
            float h = Mathf.Max(0.2f, FefCreatureModels.WorldHeight(visual.gameObject));
            st.Height = h;
            st.Origin = c.transform.position;
            ctx.rmap = MapFor(c, ctx.deform);
            if (ctx.rmap == null)
                Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " has no bone role map (" + (UseRoles ? "no entry" : "roles off") + "): classes guessed from the tree position");
            else
                st.Notes.Add("role map: " + ctx.rmap.Body + " (" + ctx.rmap.Role.Count + " bones)");

            // Fans: a bone with many unbranched leaf chains lying in one plane gets no bodies for them.
            ctx.fanBones = new HashSet<Transform>();
            // The fan bones themselves are kept separately, so that the bodies carrying them can
            // be marked as wings once the nodes exist.
            List<Transform> fans = new List<Transform>();
            foreach (Transform bone in ctx.deform)
            {
                List<Transform> leaves = new List<Transform>();
                List<Vector3> tips = new List<Vector3>();
                List<float> lengths = new List<float>();
                // Each deform child is followed while it has exactly one deform child of its own.
                // A chain that ends without branching is a leaf chain, and its tip and summed
                // length are recorded. A chain that branches is dropped.
                foreach (Transform ch in ctx.DeformChildren(bone))
                {
                    float len = (ch.position - bone.position).magnitude;
                    Transform end = ch;
                    bool single = true;
                    while (true)
                    {
                        List<Transform> next = ctx.DeformChildren(end);
                        if (next.Count == 0) break;
                        if (next.Count > 1) { single = false; break; }
                        len += (next[0].position - end.position).magnitude;
                        end = next[0];
                    }
                    if (single)
                    {
                        leaves.Add(ch);
                        tips.Add(end.position - bone.position);
                        lengths.Add(len);
                    }
                }
                if (leaves.Count < FanMinChains) continue;
                Vector3 normal = Vector3.zero;
                float best = 0f, spread = 0f;
                // Every pair of tips is compared. The plane normal is the cross product with the
                // largest magnitude, which comes from the two tips spanning the widest area, and
                // spread is the largest angle between any two tips.
                for (int i = 0; i < tips.Count; i++)
                    for (int k = i + 1; k < tips.Count; k++)
                    {
                        Vector3 cr = Vector3.Cross(tips[i], tips[k]);
                        if (cr.magnitude > best) { best = cr.magnitude; normal = cr; }
                        spread = Mathf.Max(spread, Vector3.Angle(tips[i], tips[k]));
                    }
                normal = normal.normalized;
                float outMax = 0f, outSum = 0f;
                foreach (Vector3 tip in tips)
                {
                    // The absolute dot product with the plane normal is the sine of the tip's
                    // angle out of that plane. For example, a tip 10° out of the plane gives about
                    // 0.17, which alone is just above FanFlat. Tips of zero length count as lying
                    // in the plane.
                    float o = tip.sqrMagnitude < 1e-10f ? 0f : Mathf.Abs(Vector3.Dot(tip.normalized, normal));
                    outMax = Mathf.Max(outMax, o);
                    outSum += o;
                }
                // best must be above zero because tips that are all collinear span no plane, and
                // their normal would be the zero vector.
                bool flat = best > 1e-8f && outSum / tips.Count <= FanFlat && spread >= FanSpread;
                st.Notes.Add("fan candidate at " + bone.name + ": " + leaves.Count + " leaf chains, out-of-plane sin max " + outMax.ToString("0.00")
                    + " mean " + (outSum / tips.Count).ToString("0.00") + ", spread " + spread.ToString("0") + " deg, chain length "
                    + (lengths.Min() * 100f).ToString("0") + "-" + (lengths.Max() * 100f).ToString("0") + " cm ("
                    + (lengths.Average() / h * 100f).ToString("0") + " % of height)"
                    + (flat && Fans ? " -> FAN, no own bodies" : flat ? " (fans off)" : " -> not flat"));
                if (flat && Fans)
                {
                    fans.Add(bone);
                    // Every deform bone under each leaf chain becomes a fan bone. Fan bones are
                    // never candidates or tail bones, are never the root bone, and their vertices
                    // are skipped when radii are measured.
                    foreach (Transform leaf in leaves)
                        foreach (Transform t in leaf.GetComponentsInChildren<Transform>(true))
                            if (ctx.deform.Contains(t)) ctx.fanBones.Add(t);
                }
            }
            if (ctx.rmap != null)
            {
                int feathers = 0;
                foreach (Transform bone in ctx.deform)
                    if (ctx.rmap.RoleOf(bone) == "feather") { ctx.fanBones.Add(bone); feathers++; }
                if (feathers > 0) st.Notes.Add("feather bones from the role map: " + feathers);
            }
            ctx.subCount = new Dictionary<Transform, int>();
            ctx.leafEnd = new Dictionary<Transform, Vector3>();

            // Leaf bones with a data range get a segment of their own, measured along their vertices.
            if (ctx.rmap != null && ctx.rmap.Range.Count > 0)
            {
                // Only ranged leaves are measured here, and only on readable meshes. Unreadable
                // renderers contribute no vertices.
                HashSet<Transform> leafBones = new HashSet<Transform>(ctx.deform.Where(ctx.IsRangedLeaf));
                Dictionary<Transform, List<Vector3>> verts = new Dictionary<Transform, List<Vector3>>();
                foreach (Transform bone in leafBones) verts[bone] = new List<Vector3>();
                foreach (SkinnedMeshRenderer s in smrs)
                {
                    if (leafBones.Count == 0 || !s.sharedMesh.isReadable) continue;
                    Vector3[] vs = s.sharedMesh.vertices;
                    BoneWeight[] ws = s.sharedMesh.boneWeights;
                    Matrix4x4[] binds = s.sharedMesh.bindposes;
                    Transform[] bones = s.bones;
                    for (int v = 0; v < vs.Length && v < ws.Length; v++)
                    {
                        BoneWeight w = ws[v];
                        int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                        float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 };
                        for (int k = 0; k < 4; k++)
                        {
                            int bi = idx[k];
                            // Only weight slots of at least 0.5 on a ranged leaf count. The bone's
                            // current localToWorld matrix times its bindpose moves the bind-pose
                            // vertex to where it sits in the captured pose.
                            if (wt[k] < 0.5f || bi < 0 || bi >= bones.Length || bones[bi] == null || !leafBones.Contains(bones[bi])) continue;
                            verts[bones[bi]].Add((bones[bi].localToWorldMatrix * binds[bi]).MultiplyPoint3x4(vs[v]));
                        }
                    }
                }
                foreach (KeyValuePair<Transform, List<Vector3>> kv in verts)
                {
                    // With fewer than 5 vertices, or with a vertex mean on the bone's own origin,
                    // the leaf gets no measured end and is handled like any other bone.
                    if (kv.Value.Count < 5) continue;
                    Vector3 origin = kv.Key.position;
                    Vector3 mean = Vector3.zero;
                    foreach (Vector3 pt in kv.Value) mean += pt;
                    mean /= kv.Value.Count;
                    Vector3 dir = mean - origin;
                    if (dir.sqrMagnitude < 1e-6f) continue;
                    dir.Normalize();
                    List<float> along = kv.Value.Select((Vector3 p) => Vector3.Dot(p - origin, dir)).OrderBy((float f) => f).ToList();
                    // The segment ends at the 90th percentile of the vertices' reach along the
                    // mean direction, so a few stray far vertices do not stretch it. For example,
                    // with 20 vertices the index is 18, the 19th smallest value.
                    float reach = along[(int)(along.Count * 0.9f)];
                    // A reach of 2 cm or less gives no leaf end.
                    if (reach > 0.02f)
                    {
                        ctx.leafEnd[kv.Key] = origin + dir * reach;
                        st.Notes.Add("leaf body " + kv.Key.name + ": segment " + (reach * 100f).ToString("0") + " cm from " + kv.Value.Count + " of its vertices");
                    }
                }
            }

            // Candidates: bones whose main child is far enough away, the longest first.
            List<KeyValuePair<Transform, float>> cands = new List<KeyValuePair<Transform, float>>();
            foreach (Transform bone in ctx.deform)
            {
                if (ctx.leafEnd.ContainsKey(bone))
                {
                    // float.MaxValue sorts measured leaves ahead of every other candidate, so the
                    // body cap never drops them.
                    cands.Add(new KeyValuePair<Transform, float>(bone, float.MaxValue));
                    continue;
                }
                List<Transform> kids = ctx.DeformChildren(bone);
                if (kids.Count == 0 || ctx.fanBones.Contains(bone)) continue;
                float len = (ctx.MainChild(bone, kids).position - bone.position).magnitude;
                // For example, with a 2 m body and an 8 % minimum, a bone needs 16 cm to its main
                // child. A neck, head, wing or limb role other than a girdle needs only 30 % of
                // that, which is 4.8 cm.
                float min = minSeg * h;
                if (ctx.rmap != null)
                {
                    string role = ctx.rmap.RoleOf(bone);
                    if (role == "neck" || role == "head" || role == "wing" || (ctx.rmap.IsLeg(role) && !role.EndsWith(".girdle"))) min *= RoleSegFactor;
                }
                if (len >= min) cands.Add(new KeyValuePair<Transform, float>(bone, len));
            }
            // The longest candidates are kept up to the cap: 30 bodies with a role map and 20
            // without one.
            ctx.chosen = new HashSet<Transform>(cands.OrderByDescending((KeyValuePair<Transform, float> k) => k.Value).Take(ctx.rmap != null ? MaxBodiesRoles : MaxBodies).Select((KeyValuePair<Transform, float> k) => k.Key));
            // With roles the skin's top deform bone is always a body.
            if (ctx.rmap != null)
            {
                Transform rootBone = null;
                foreach (Transform bone in ctx.deform)
                {
                    bool top = true;
                    for (Transform p = bone.parent; p != null; p = p.parent)
                        if (ctx.deform.Contains(p)) { top = false; break; }
                    if (top && ctx.DeformChildren(bone).Count > 0 && !ctx.fanBones.Contains(bone)) { rootBone = bone; break; }
                }
                if (rootBone != null) ctx.chosen.Add(rootBone);
            }

            // Tail: the role map's tail bones, or the highest long unbranched leaf chain.
            ctx.tailB = new Dictionary<Transform, Transform>();
            List<Transform> tail = null;
            if (ctx.rmap == null)
            {
                float tailY = float.MinValue;
                foreach (Transform bone in ctx.deform)
                {
                    if (ctx.DeformChildren(bone).Count != 0 || ctx.fanBones.Contains(bone)) continue;
                    List<Transform> chain = new List<Transform> { bone };
                    // The chain climbs while each parent has exactly one deform child and is not
                    // itself the top deform bone. The climb therefore stops below a branching bone
                    // and below the skeleton root.
                    for (Transform p = ctx.DeformParent(bone); p != null && ctx.DeformChildren(p).Count == 1 && ctx.DeformParent(p) != null; p = ctx.DeformParent(p))
                        chain.Insert(0, p);
                    float len = 0f;
                    for (int i = 1; i < chain.Count; i++) len += (chain[i].position - chain[i - 1].position).magnitude;
                    // A chain qualifies with at least 3 bones and a length of at least 15 % of the
                    // height (30 cm for a 2 m body). Among qualifying chains, the one whose tip is
                    // highest wins.
                    if (chain.Count >= 3 && len >= 0.15f * h && bone.position.y > tailY)
                    {
                        tail = chain;
                        tailY = bone.position.y;
                    }
                }
            }
            else
            {
                // Tail-role bones are ordered by hierarchy depth, so the list runs from the tail
                // base to its tip. A role map with fewer than 2 tail bones gives no tail.
                List<Transform> roleTail = ctx.deform.Where(ctx.IsTailRole).OrderBy((Transform t) =>
                {
                    int depth = 0;
                    for (Transform p = t.parent; p != null; p = p.parent) depth++;
                    return depth;
                }).ToList();
                tail = roleTail.Count >= 2 ? roleTail : null;
            }
            if (tail != null)
            {
                // The tail is split into 1 to 3 bodies, about one body per two bones. Example with
                // 7 bones: parts is 3, the bodies start at indices 0, 2 and 4 and end at bones 2,
                // 4 and 6. With 2 bones there is one body from the first bone to the second.
                int parts = Mathf.Clamp(tail.Count / 2, 1, 3);
                st.TailTip = tail[tail.Count - 1];
                // All tail bones are removed from chosen first, so only the split starts become
                // bodies, and each body ends at the next start or at the tip.
                foreach (Transform t in tail) ctx.chosen.Remove(t);
                for (int i = 0; i < parts; i++)
                {
                    Transform from = tail[i * tail.Count / parts];
                    ctx.chosen.Add(from);
                    ctx.tailB[from] = i + 1 < parts ? tail[(i + 1) * tail.Count / parts] : tail[tail.Count - 1];
                }
            }
            st.Followers = ctx.deform.Count - ctx.chosen.Count;
            ctx.nodes = new List<Node>();
            ctx.index = new Dictionary<Transform, int>();
            // Starting from the visual root with -1 makes every chosen bone that has no chosen
            // ancestor into a parentless body.
            ctx.Collect(visual, -1);

            // A body without child bodies reaches to its farthest deform bone.
            foreach (Node n in ctx.nodes)
            {
                if (n.Kids.Count > 0) continue;
                Transform far = null;
                float farLen = n.Len;
                foreach (Transform t in n.T.GetComponentsInChildren<Transform>(true))
                {
                    if (t == n.T || !ctx.deform.Contains(t)) continue;
                    float dd = (t.position - n.A).magnitude;
                    if (dd > farLen) { farLen = dd; far = t; }
                }
                if (far != null)
                {
                    n.B = far.position;
                    n.BT = far;
                    n.Len = farLen;
                }
            }
            // This happens when no bone passed the candidate rules and there was neither a root
            // bone nor a tail.
            if (ctx.nodes.Count == 0)
            {
                st.Reason = "no body bones (" + ctx.deform.Count + " skin bones, height " + h.ToString("0.00") + ")";
                return Fail(c, st);
            }
            // The bodies carrying a fan (up to three up the chain) are wings.
            foreach (Transform fan in fans)
            {
                // Starting from the body that owns the fan, at most three bodies up the chain are
                // marked as wings. The walk stops before a parentless body or a tail body.
                int at = ctx.BodyOf(fan);
                for (int k = 0; at >= 0 && k < 3 && ctx.nodes[at].Parent >= 0 && !ctx.nodes[at].Tail; k++, at = ctx.nodes[at].Parent)
                    ctx.nodes[at].Wing = true;
            }
            for (int i = 0; i < ctx.nodes.Count; i++) ctx.nodes[i].Sub = 1;
            // Because of the pre-order, the reverse loop has finished every child before its
            // parent, so one pass adds each subtree's count into its parent.
            for (int i = ctx.nodes.Count - 1; i >= 0; i--)
                if (ctx.nodes[i].Parent >= 0) ctx.nodes[ctx.nodes[i].Parent].Sub += ctx.nodes[i].Sub;
            for (int i = 0; i < ctx.nodes.Count; i++)
            {
                Node n = ctx.nodes[i];
                if (n.Tail) n.Trunk = false;
                else if (n.Parent < 0) n.Trunk = true;
                else
                {
                    Node pn = ctx.nodes[n.Parent];
                    // A body is trunk when its parent is trunk, it is the parent's main kid, and
                    // the parent is either the root or has fewer than three body kids. Example:
                    // the root may have five kids and its main kid is still trunk, but a later
                    // trunk body with three kids (two limbs and a neck) ends the trunk there.
                    n.Trunk = pn.Trunk && ctx.MainKid(pn) == i && (pn.Parent < 0 || pn.Kids.Count < 3);
                }
                if (n.Parent < 0 || n.Trunk || n.Tail) n.Pos = 0;
                else n.Pos = ctx.nodes[n.Parent].Trunk || ctx.MainKid(ctx.nodes[n.Parent]) != i ? 0 : ctx.nodes[n.Parent].Pos + 1;
                n.Spine = n.Trunk;
            }
            for (int i = ctx.nodes.Count - 1; i >= 0; i--)
            {
                Node n = ctx.nodes[i];
                n.Top = Mathf.Max(n.A.y, n.B.y);
                foreach (int k in n.Kids) n.Top = Mathf.Max(n.Top, ctx.nodes[k].Top);
            }
            // If no parentless body is trunk, the first node is used as the root. endIdx then
            // follows main kids while they stay trunk.
            int rootIdx = ctx.nodes.FindIndex((Node n) => n.Parent < 0 && n.Trunk);
            if (rootIdx < 0) rootIdx = 0;
            int endIdx = rootIdx;
            while (ctx.nodes[endIdx].Trunk && ctx.MainKid(ctx.nodes[endIdx]) >= 0 && ctx.nodes[ctx.MainKid(ctx.nodes[endIdx])].Trunk)
                endIdx = ctx.MainKid(ctx.nodes[endIdx]);

            // Neck guess: the child chain of the trunk end that reaches out least to the side.
            int neck = -1;
            float neckOff = float.MaxValue;
            // side0 is the horizontal direction across the trunk. A nearly vertical trunk gives no
            // usable cross product, so world right is used instead.
            Vector3 side0 = Vector3.Cross((ctx.nodes[endIdx].B - ctx.nodes[rootIdx].A).normalized, Vector3.up);
            if (side0.sqrMagnitude < 0.0001f) side0 = Vector3.right;
            side0.Normalize();
            foreach (int k in ctx.nodes[endIdx].Kids)
            {
                if (ctx.nodes[k].Tail || ctx.nodes[k].Trunk) continue;
                int tip = k;
                while (ctx.MainKid(ctx.nodes[tip]) >= 0) tip = ctx.MainKid(ctx.nodes[tip]);
                Vector3 reach = ctx.nodes[tip].B - ctx.nodes[endIdx].A;
                // Each candidate chain is followed to its tip, and off is its sideways reach
                // divided by its total reach, with the divisor at least 5 cm. For example, a chain
                // reaching 40 cm forward and 4 cm sideways scores 0.1, and a leg reaching 20 cm
                // out of 40 scores 0.5, so the straighter chain is picked.
                float off = Mathf.Abs(Vector3.Dot(reach, side0)) / Mathf.Max(0.05f, reach.magnitude);
                if (off < neckOff) { neckOff = off; neck = k; }
            }
            // The guess is applied only when the trunk end has at least three body kids. The
            // chosen child and its whole main-kid chain are then marked neck.
            if (ctx.nodes[endIdx].Kids.Count >= 3)
                while (neck >= 0) { ctx.nodes[neck].Neck = true; neck = ctx.MainKid(ctx.nodes[neck]); }
            // The role map overrides the guesses.
            if (ctx.rmap != null)
            {
                // With a role map every guess is replaced. Neck, Wing and Trunk come from the
                // roles, the root counts as trunk unless its role is tail, and Spine keeps any
                // earlier trunk mark.
                for (int i = 0; i < ctx.nodes.Count; i++)
                {
                    Node n = ctx.nodes[i];
                    string role = ctx.rmap.RoleOf(n.T);
                    n.Neck = role == "neck" || role == "head";
                    if (role == "wing") n.Wing = true;
                    n.Trunk = !n.Tail && (role == "spine" || (n.Parent < 0 && role != "tail"));
                    if (n.Trunk) n.Spine = true;
                }
                rootIdx = ctx.nodes.FindIndex((Node n) => n.Parent < 0 && n.Trunk);
                if (rootIdx < 0) rootIdx = 0;
                endIdx = rootIdx;
                // The trunk end becomes the last node in pre-order that is trunk with a trunk
                // parent. When no such node exists, it stays at the root.
                for (int i = 0; i < ctx.nodes.Count; i++)
                    if (ctx.nodes[i].Trunk && ctx.nodes[i].Parent >= 0 && ctx.nodes[ctx.nodes[i].Parent].Trunk) endIdx = i;
            }
            st.TrunkFrom = ctx.nodes[rootIdx].T;
            st.TrunkTo = ctx.nodes[endIdx].BT ?? ctx.nodes[endIdx].T;
            // When the root segment is mostly vertical (its height change exceeds 0.7 of its
            // length, about 44° from level), the trunk axis starts at that segment's end bone so
            // that a vertical pelvis bone does not tilt it.
            if (ctx.rmap != null && ctx.nodes[rootIdx].BT != null && ctx.nodes[rootIdx].Len > 0.0001f && Mathf.Abs(ctx.nodes[rootIdx].B.y - ctx.nodes[rootIdx].A.y) > 0.7f * ctx.nodes[rootIdx].Len)
                st.TrunkFrom = ctx.nodes[rootIdx].BT;
            foreach (Node n in ctx.nodes)
                if (n.Trunk) st.ShoulderH = Mathf.Max(st.ShoulderH, n.A.y - st.Origin.y);
            st.ShoulderH = Mathf.Max(st.ShoulderH, st.TrunkTo.position.y - st.Origin.y);
            st.Readable = smrs.Any((SkinnedMeshRenderer s) => s.sharedMesh.isReadable);

            // Vertex distances from each body's segment; trunk vertices also give the trunk width.
            Vector3 side = Vector3.Cross((st.TrunkTo.position - st.TrunkFrom.position).normalized, Vector3.up).normalized;
            List<float> widths = new List<float>();
            foreach (SkinnedMeshRenderer s in smrs)
            {
                if (!s.sharedMesh.isReadable) continue;
                Vector3[] vs = s.sharedMesh.vertices;
                BoneWeight[] ws = s.sharedMesh.boneWeights;
                Matrix4x4[] binds = s.sharedMesh.bindposes;
                Transform[] bones = s.bones;
                int[] owner = new int[bones.Length];
                // owner maps each bone slot of the renderer to the body that carries it. A slot
                // whose bone has no body ancestor gets -1, and its vertices are ignored.
                for (int i = 0; i < bones.Length; i++) owner[i] = bones[i] != null ? ctx.BodyOf(bones[i]) : -1;
                for (int v = 0; v < vs.Length && v < ws.Length; v++)
                {
                    BoneWeight w = ws[v];
                    int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 };
                    for (int k = 0; k < 4; k++)
                    {
                        int bi = idx[k];
                        // Every weight slot of at least 0.25 adds a sample to its body's Dist3,
                        // even when the vertex mostly follows another body.
                        if (wt[k] < 0.25f || bi < 0 || bi >= bones.Length || owner[bi] < 0 || ctx.fanBones.Contains(bones[bi])) continue;
                        Vector3 wp = (bones[bi].localToWorldMatrix * binds[bi]).MultiplyPoint3x4(vs[v]);
                        Node on = ctx.nodes[owner[bi]];
                        on.Dist3.Add(SegDist(wp, on.A, on.B));
                    }
                    int b0 = w.boneIndex0;
                    // Only the first slot is used for Dist, Dist2 and the trunk width, and only
                    // when its weight is at least 0.5.
                    if (w.weight0 < 0.5f || b0 < 0 || b0 >= bones.Length || owner[b0] < 0 || ctx.fanBones.Contains(bones[b0])) continue;
                    Vector3 p0 = (bones[b0].localToWorldMatrix * binds[b0]).MultiplyPoint3x4(vs[v]);
                    Node n0 = ctx.nodes[owner[b0]];
                    if (w.weight0 >= 0.9f) n0.Dist.Add(SegDist(p0, n0.A, n0.B));
                    else n0.Dist2.Add(SegDist(p0, n0.A, n0.B));
                    // A trunk vertex adds its position across the trunk, so the spread of these
                    // values gives the trunk's width in world units.
                    if (n0.Trunk) widths.Add(Vector3.Dot(p0, side));
                }
            }
            float halfWidth = 0f;
            // halfWidth is the 90th percentile of distances from the median crossways position.
            // For example, with 100 trunk vertices it is the 91st smallest deviation. Ten or fewer
            // vertices leave it at zero, and then the trunk keeps its measured radii.
            if (widths.Count > 10)
            {
                widths.Sort();
                float med = widths[widths.Count / 2];
                List<float> dev = widths.Select((float wd) => Mathf.Abs(wd - med)).OrderBy((float wd) => wd).ToList();
                halfWidth = dev[(int)(dev.Count * 0.9f)];
            }
            float massSum = 0f, rootRadius = 0f;
            for (int i = 0; i < ctx.nodes.Count; i++)
            {
                Node n = ctx.nodes[i];
                // When fewer than 5 vertices weigh 0.9 or more on a body, the 0.5 to 0.9 samples
                // are pooled in.
                if (n.Dist.Count < 5) n.Dist.AddRange(n.Dist2);
                if (n.Dist.Count >= 5)
                {
                    n.Dist.Sort();
                    // The 60th percentile: with 10 distances, the 7th smallest. The Dist3 branch
                    // uses the 40th percentile instead, since it includes lightly weighted
                    // vertices.
                    n.Radius = n.Dist[(int)(n.Dist.Count * 0.6f)];
                    n.Measured = true;
                }
                else if (n.Dist3.Count >= 5)
                {
                    n.Dist3.Sort();
                    n.Radius = n.Dist3[(int)(n.Dist3.Count * 0.4f)];
                    n.Measured = true;
                }
                else n.Radius = n.Len * 0.25f;
                if (i == rootIdx) rootRadius = n.Radius;
                if (n.Wing && !n.Trunk)
                {
                    // Wing bodies that are not trunk are kept thin at no more than 10 % of their
                    // length, and they count as measured.
                    n.Radius = Mathf.Min(n.Radius, 0.1f * n.Len);
                    n.Measured = true;
                }
                // The root takes the trunk half-width outright. Other trunk bodies are capped by
                // it.
                if (n.Trunk && halfWidth > 0f) n.Radius = i == rootIdx ? halfWidth : Mathf.Min(n.Radius, halfWidth);
                // A root segment shorter than a quarter of the half-width is flat. For example, a
                // 4 cm root on a 20 cm half-width skips the radius clamp, and its mass uses the
                // capsule diameter in place of its length.
                bool flatRoot = i == rootIdx && n.Trunk && halfWidth > 0f && n.Len < 0.25f * halfWidth;
                // The radius is clamped between 1 cm and the larger of 2 cm and 0.6 of the length.
                // For example, a 10 cm segment measuring 8 cm is cut to 6 cm.
                if (!flatRoot) n.Radius = Mathf.Clamp(n.Radius, 0.01f, Mathf.Max(0.02f, n.Len * 0.6f));
                // The relative mass is length times radius squared, which is a capsule volume
                // without the constant. For example, 0.5 m at 0.1 m gives 0.005. The floor keeps
                // massSum above zero.
                n.Mass = Mathf.Max(1e-5f, (flatRoot ? 2f * n.Radius : n.Len) * n.Radius * n.Radius);
                massSum += n.Mass;
            }
            float total = c.VanillaMass > 1f ? c.VanillaMass : DefaultMass;
            st.Total = total;
            Rigidbody vrb;
            Collider vcol;
            string vname;
            Vanilla(out vrb, out vcol, out vname);
            st.Measure = "trunk half-width " + (halfWidth * 100f).ToString("0.0") + " cm (" + widths.Count + " vertices), root segment "
                + (ctx.nodes[rootIdx].Len * 100f).ToString("0") + " cm, root radius 60th pct " + (rootRadius * 100f).ToString("0.0") + " -> "
                + (ctx.nodes[rootIdx].Radius * 100f).ToString("0.0") + " cm; tail " + (st.TailTip != null ? ctx.tailB.Count + " bodies" : "none")
                + "; vanilla " + vname + " drag " + (vrb != null ? vrb.linearDamping.ToString("0.00") : "-")
                + " angular " + (vrb != null ? vrb.angularDamping.ToString("0.00") : "-")
                + " material " + (vcol != null && vcol.sharedMaterial != null ? vcol.sharedMaterial.name : "none");

            // Quality check.
            int fallbackCount = ctx.nodes.Count((Node n) => !n.Measured);
            // The fallback share is measured by length rather than by count, so a few short
            // unmeasured bodies can pass while one long one can fail.
            float fallbackLen = ctx.nodes.Where((Node n) => !n.Measured).Sum((Node n) => n.Len);
            float allLen = Mathf.Max(0.0001f, ctx.nodes.Sum((Node n) => n.Len));
            string fallbackNames = string.Join(" ", ctx.nodes.Where((Node n) => !n.Measured).Select((Node n) => n.T.name).ToArray());
            List<float> trunkLens = ctx.nodes.Where((Node n) => n.Trunk && n.Len > 0f).Select((Node n) => n.Len).ToList();
            // The coverage yardstick is the mean trunk segment length, or the mean of all segments
            // when no trunk body has length.
            float trunkBone = trunkLens.Count > 0 ? trunkLens.Average() : ctx.nodes.Average((Node n) => n.Len);
            float farthest = 0f;
            string farName = "";
            foreach (Transform bone in ctx.deform)
            {
                int j = ctx.BodyOf(bone);
                if (j < 0) continue;
                // Each deform bone is measured against the segment of the body that owns it. The
                // worst one sets farthest, and its description names the bone and its owner.
                float dd = SegDist(bone.position, ctx.nodes[j].A, ctx.nodes[j].B);
                if (dd > farthest)
                {
                    farthest = dd;
                    farName = bone.name + " (owner " + ctx.nodes[j].T.name + ", its segment to " + (ctx.nodes[j].BT != null ? ctx.nodes[j].BT.name : "?")
                        + ", " + ctx.nodes[j].Kids.Count + " body kids" + (ctx.nodes[j].Tail ? ", tail" : "") + ")";
                }
            }
            bool nan = ctx.nodes.Any((Node n) => float.IsNaN(n.Radius) || float.IsNaN(n.Len) || float.IsNaN(n.A.x + n.A.y + n.A.z + n.B.x + n.B.y + n.B.z)) || float.IsNaN(h);
            st.Check = "min segment " + (minSeg * 100f).ToString("0.0") + " % of height; bodies " + ctx.nodes.Count + " (min " + MinBodies + "), NaN " + nan
                + ", mesh readable " + st.Readable + ", radii from the length fallback " + fallbackCount + " of " + ctx.nodes.Count
                + ", trunk bone " + (trunkBone * 100f).ToString("0") + " cm, farthest skin bone from its body " + farName + " " + (farthest * 100f).ToString("0")
                + " cm = " + (farthest / Mathf.Max(0.0001f, trunkBone)).ToString("0.0") + " trunk bones (limit " + CoverTrunkBones + ")";
            // The first matching reason wins, in this order: too few bodies, NaN, unreadable mesh,
            // fallback radii over 30 % of the total length, too tall, and chain not covered. For
            // example, with a 20 cm trunk bone, coverage fails when any bone lies more than 60 cm
            // from its body.
            if (ctx.nodes.Count < MinBodies)
                st.Reason = "only " + ctx.nodes.Count + " bodies (need " + MinBodies + ")";
            else if (nan)
                st.Reason = "NaN in the measurements";
            else if (!st.Readable)
                st.Reason = "mesh not readable: radii would be the length fallback";
            else if (fallbackLen > 0.3f * allLen)
                st.Reason = "radii from the length fallback on " + fallbackCount + " of " + ctx.nodes.Count + " bodies, " + (fallbackLen / allLen * 100f).ToString("0") + " % of the body length (" + fallbackNames + ")";
            else if (h > MaxHeight)
                st.Reason = "body too tall for the terrain mesh: " + h.ToString("0.0") + " m (limit " + MaxHeight.ToString("0.0") + " m); thin limb capsules tunnel through the one-sided terrain and jitter under it (Pegasus 6 m: limbs 1-2 m under the ground)";
            else if (farthest > CoverTrunkBones * trunkBone)
                st.Reason = "chain not covered: " + farName + " is " + (farthest * 100f).ToString("0") + " cm from its nearest body, over " + CoverTrunkBones + " trunk bone lengths (" + (trunkBone * 100f).ToString("0") + " cm)";
            st.Check += "; length-fallback bodies " + (fallbackLen / allLen * 100f).ToString("0") + " % of the length (" + fallbackNames + ")";
            if (st.Reason.Length > 0 && CheckOn) return Fail(c, st);
            // With the check off, the reason is kept only in the notes and cleared, so the build
            // goes on.
            if (st.Reason.Length > 0)
            {
                st.Notes.Add("check would FAIL (" + st.Reason + ") but is off: built anyway");
                st.Reason = "";
            }

            // Bodies and capsules.
            int layer = vcol != null ? vcol.gameObject.layer : c.gameObject.layer;
            st.Layer = LayerMask.LayerToName(layer) + "(" + layer + ")";
            foreach (Node n in ctx.nodes)
            {
                Rigidbody rb = n.T.gameObject.AddComponent<Rigidbody>();
                // Each body's share of the total is proportional to its relative mass, with a
                // floor of 4 % of the total. For example, with 50 kg, a share of 0.01 would give
                // 0.5 kg and is raised to 2 kg. Because of the floor, the sum can exceed the
                // total.
                rb.mass = Mathf.Max(total * 0.04f, total * n.Mass / massSum);
                if (vrb != null)
                {
                    rb.linearDamping = vrb.linearDamping;
                    rb.angularDamping = vrb.angularDamping;
                }
                else
                {
                    rb.linearDamping = 0.1f;
                    rb.angularDamping = 0.5f;
                }
                // A near-zero sleep threshold keeps bodies awake through the first fall. Tick
                // raises it in the second phase.
                rb.sleepThreshold = 0.001f;
                rb.maxDepenetrationVelocity = 1.5f;
                rb.solverIterations = 20;
                rb.solverVelocityIterations = 6;
                rb.maxLinearVelocity = MaxSpeed;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
                n.Rb = rb;
                n.T.gameObject.layer = layer;
                GameObject go = new GameObject("FEF_RagCol");
                go.layer = layer;
                go.transform.SetParent(n.T, false);
                // The collider sits on a child at the segment midpoint, with its local Y axis
                // (direction 1) along the segment. A zero-length segment points up.
                Vector3 seg = n.B - n.A;
                if (seg.sqrMagnitude < 1e-8f) seg = Vector3.up;
                go.transform.SetPositionAndRotation((n.A + n.B) * 0.5f, Quaternion.FromToRotation(Vector3.up, seg.normalized));
                // Radius and height are divided by the child's mean lossy scale so that the world
                // size matches the measured one. For example, a 5 cm world radius under a bone
                // scaled 0.01 is stored as 5 local units.
                float scale = Mathf.Max(0.0001f, (go.transform.lossyScale.x + go.transform.lossyScale.y + go.transform.lossyScale.z) / 3f);
                CapsuleCollider col = go.AddComponent<CapsuleCollider>();
                col.direction = 1;
                col.radius = n.Radius / scale;
                // The height is at least the diameter, so a very short body becomes a sphere.
                col.height = Mathf.Max(n.Len, 2f * n.Radius) / scale;
                n.Col = col;
                st.Cols.Add(col);
                if (vcol != null && vcol.sharedMaterial != null) col.sharedMaterial = vcol.sharedMaterial;
                // A non-negative debug friction replaces the material. The Minimum combine mode
                // makes the value the effective friction against any surface with more friction
                // than it.
                if (DbgFriction >= 0f)
                    col.sharedMaterial = new PhysicsMaterial("fef_dbg") { dynamicFriction = DbgFriction, staticFriction = DbgFriction, frictionCombine = PhysicsMaterialCombine.Minimum };
                st.Bodies.Add(rb);
                st.Radii.Add((n.Radius * 100f).ToString("0.0"));
            }
            // Parentless bodies hang from the heaviest parentless body.
            int anchor = -1;
            // Several bodies can be parentless, for example separate chains under non-chosen
            // bones. Each one is jointed to the heaviest parentless body, and that anchor alone
            // has no joint.
            for (int i = 0; i < ctx.nodes.Count; i++)
                if (ctx.nodes[i].Parent < 0 && (anchor < 0 || ctx.nodes[i].Rb.mass > ctx.nodes[anchor].Rb.mass)) anchor = i;
            if (anchor < 0) anchor = 0;

            // Joints: hinges for elbows, knees and hocks, ball joints elsewhere.
            for (int i = 0; i < ctx.nodes.Count; i++)
            {
                Node n = ctx.nodes[i];
                int pi = n.Parent >= 0 ? n.Parent : (i != anchor && n.Parent < 0 ? anchor : -1);
                if (pi < 0) continue;
                Node pn = ctx.nodes[pi];
                float swing, twist;
                bool hinge = false;
                string cls;
                string role = ctx.rmap != null ? ctx.rmap.RoleOf(n.T) : null;
                string flex = null;
                if (role != null) ctx.rmap.Flex.TryGetValue(n.T.name, out flex);
                Vector2 range = new Vector2(-1f, -1f);
                bool ranged = role != null && ctx.rmap.Range.TryGetValue(n.T.name, out range);
                // Classes are checked in this order: tail, neck or head, spine or parentless,
                // wing, girdle, shoulder or hip, and otherwise hinge. A shoulder or hip is a
                // ".root" role with a role map, and a body with Pos 0 without one. Each class gets
                // its own swing and twist limits.
                if (n.Tail) { cls = "tail"; swing = 40f; twist = 15f; }
                else if (n.Neck || (ranged && (role == "head" || role == "neck"))) { cls = "neck/head"; swing = 45f; twist = 30f; }
                else if (n.Spine || n.Parent < 0) { cls = "spine"; swing = 20f; twist = HingeSide; }
                else if (n.Wing)
                {
                    Vector3 trunkDir = (st.TrunkTo.position - st.TrunkFrom.position).normalized;
                    Vector3 segDir = (n.B - n.A).normalized;
                    // A wing's swing limit is its angle to the trunk line in either direction,
                    // clamped to 25 to 60 degrees. For example, a wing at right angles to the
                    // trunk gets 60°, and one lying 10° off it gets 25°.
                    float fromTrunk = Mathf.Min(Vector3.Angle(segDir, trunkDir), Vector3.Angle(segDir, -trunkDir));
                    cls = "wing";
                    swing = Mathf.Clamp(fromTrunk, WingSwingMin, WingSwingMax);
                    twist = HingeSide;
                }
                else if (role != null && role.EndsWith(".girdle")) { cls = "girdle"; swing = 30f; twist = 15f; }
                else if (role != null ? role.EndsWith(".root") : n.Pos == 0) { cls = "shoulder/hip"; swing = 70f; twist = 30f; }
                else { cls = "elbow/knee/hock"; swing = HingeMax; twist = HingeSide; hinge = true; }
                float flexMax = HingeMax, extMax = HingeBack;
                if (ranged)
                {
                    if (hinge)
                    {
                        // For hinges, the data's first value is the flexion limit, clamped to 1 to
                        // 177°. Its second value is the extension limit, with HingeBack used when
                        // the second value is missing.
                        flexMax = Mathf.Clamp(range.x, 1f, 177f);
                        extMax = range.y >= 0f ? Mathf.Clamp(range.y, 0f, 177f) : HingeBack;
                        swing = flexMax;
                        cls += " (data " + flexMax.ToString("0") + "/" + extMax.ToString("0") + ")";
                    }
                    else
                    {
                        // For ball joints, the data gives the swing limit and optionally the twist
                        // limit, with the same clamps.
                        swing = Mathf.Clamp(range.x, 1f, 177f);
                        if (range.y >= 0f) twist = Mathf.Clamp(range.y, 0f, 177f);
                        cls += " (data " + swing.ToString("0") + "/" + twist.ToString("0") + ")";
                    }
                }
                Vector3 dir = (n.B - n.A).normalized;
                // The swing axis is horizontal and across the segment. A vertical segment falls
                // back to a cross product with world right.
                Vector3 swingAxis = Vector3.Cross(dir, Vector3.up);
                if (swingAxis.sqrMagnitude < 0.0001f) swingAxis = Vector3.Cross(dir, Vector3.right);
                Joint joint;
                Vector3 jointAxis;
                if (hinge)
                {
                    Vector3 parentDir = (pn.B - pn.A).normalized;
                    Vector3 fwd = Vector3.ProjectOnPlane(st.TrunkTo.position - st.TrunkFrom.position, Vector3.up).normalized;
                    Vector3 lateral = Vector3.Cross(fwd, Vector3.up);
                    Vector3 hingeAxis = Vector3.Cross(parentDir, dir);
                    // The cross product's length is the sine of the bend between the parent and
                    // child segments. 0.14 is about 8°, and below that the limb counts as straight
                    // and the hinge turns about the trunk's lateral axis.
                    bool bent = hingeAxis.magnitude > 0.14f;
                    hingeAxis = bent && flex == null ? hingeAxis.normalized : lateral.normalized;
                    // Positive angles bend the child toward the rear, or toward the front for "fwd".
                    float sign = flex == "fwd" ? -1f : 1f;
                    // The hinge axis is flipped when a 20° positive turn would move the child
                    // against the wanted direction, which is rearward by default and forward for
                    // "fwd". This check runs only for data-given directions and for straight
                    // limbs. A bent limb without data keeps the axis its own bend gives.
                    if ((flex != null || !bent) && sign * (Vector3.Dot(Quaternion.AngleAxis(20f, hingeAxis) * dir, -fwd) - Vector3.Dot(dir, -fwd)) < 0f)
                        hingeAxis = -hingeAxis;
                    st.Notes.Add("hinge " + n.T.name + " " + (role ?? "?") + " flex " + (flex ?? "guess") + " axis " + hingeAxis.ToString("0.00")
                        + " (+angle: child direction " + (Vector3.Dot(Quaternion.AngleAxis(20f, hingeAxis) * dir, -fwd) > Vector3.Dot(dir, -fwd) ? "toward the rear" : "toward the front") + ")");
                    ConfigurableJoint cj = n.T.gameObject.AddComponent<ConfigurableJoint>();
                    cj.connectedBody = pn.Rb;
                    cj.anchor = Vector3.zero;
                    // Joint axes are given in the child bone's local space, so they follow the
                    // captured pose rather than the bind pose.
                    cj.axis = n.T.InverseTransformDirection(hingeAxis);
                    cj.secondaryAxis = n.T.InverseTransformDirection(Vector3.Cross(hingeAxis, dir).normalized);
                    // Position is locked. Angular X is the hinge, from minus the extension limit
                    // to the flexion limit, and Y and Z allow only HingeSide to each side.
                    cj.xMotion = cj.yMotion = cj.zMotion = ConfigurableJointMotion.Locked;
                    cj.angularXMotion = ConfigurableJointMotion.Limited;
                    cj.angularYMotion = cj.angularZMotion = ConfigurableJointMotion.Limited;
                    cj.lowAngularXLimit = new SoftJointLimit { limit = -extMax };
                    cj.highAngularXLimit = new SoftJointLimit { limit = flexMax };
                    cj.angularYLimit = new SoftJointLimit { limit = HingeSide };
                    cj.angularZLimit = new SoftJointLimit { limit = HingeSide };
                    cj.enablePreprocessing = false;
                    cj.projectionMode = JointProjectionMode.PositionAndRotation;
                    cj.projectionDistance = ProjectionDistance;
                    cj.projectionAngle = 5f;
                    cj.enableCollision = false;
                    joint = cj;
                    jointAxis = cj.axis;
                    // A hinge records HingeSide as its twist limit whatever the class chain set,
                    // matching the Y and Z limits just applied.
                    twist = HingeSide;
                }
                else
                {
                    CharacterJoint chj = n.T.gameObject.AddComponent<CharacterJoint>();
                    chj.connectedBody = pn.Rb;
                    chj.anchor = Vector3.zero;
                    // The twist axis runs along the segment, and both swing limits use the same
                    // angle, so the swing cone is round.
                    chj.axis = n.T.InverseTransformDirection(dir);
                    chj.swingAxis = n.T.InverseTransformDirection(swingAxis.normalized);
                    chj.lowTwistLimit = new SoftJointLimit { limit = -twist };
                    chj.highTwistLimit = new SoftJointLimit { limit = twist };
                    chj.swing1Limit = new SoftJointLimit { limit = swing };
                    chj.swing2Limit = new SoftJointLimit { limit = swing };
                    chj.enablePreprocessing = false;
                    chj.enableProjection = true;
                    chj.projectionDistance = ProjectionDistance;
                    chj.projectionAngle = 5f;
                    chj.enableCollision = false;
                    joint = chj;
                    jointAxis = chj.axis;
                }
                if (role != null) cls += " [" + role + "]";
                st.Joints.Add(joint);
                st.JointInfo.Add(new JointDiag
                {
                    Rb = n.Rb,
                    Parent = pn.Rb,
                    Axis = hinge ? n.T.InverseTransformDirection(dir) : jointAxis,
                    Init = Quaternion.Inverse(pn.Rb.rotation) * n.Rb.rotation,
                    Swing = swing,
                    Twist = twist,
                    Cls = cls
                });
            }
            int head = -1;
            // Without a role map, the head is the last neck body in pre-order, which is the
            // deepest one on the neck chain. A body with the head role overrides that.
            for (int i = 0; i < ctx.nodes.Count; i++)
                if (ctx.nodes[i].Neck) head = i;
            if (ctx.rmap != null)
            {
                int headRole = ctx.nodes.FindIndex(ctx.IsHead);
                if (headRole >= 0) head = headRole;
            }
            if (head >= 0)
            {
                st.Head = ctx.nodes[head].Rb;
                st.HeadH = (ctx.nodes[head].A.y + ctx.nodes[head].B.y) * 0.5f - st.Origin.y;
            }
            // Near neighbours in the tree and wing bodies do not collide.
            for (int i = 0; i < ctx.nodes.Count; i++)
                for (int k = i + 1; k < ctx.nodes.Count; k++)
                    if (TreeDist(ctx.nodes, i, k) <= 2 || (ctx.nodes[i].Wing && !ctx.nodes[i].Trunk) || (ctx.nodes[k].Wing && !ctx.nodes[k].Trunk))
                        Physics.IgnoreCollision(ctx.nodes[i].Col, ctx.nodes[k].Col);

            // Capsules that start under the ground lift the corpse.
            float gh;
            // The world ground height is used only when it lies within 30 m of the corpse.
            // Otherwise the corpse's own height stands in as the ground.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c.transform.position, out gh) && Mathf.Abs(gh - st.Origin.y) < 30f ? gh : st.Origin.y;
            float lowest = float.MaxValue;
            foreach (Node n in ctx.nodes)
            {
                Transform ct = n.Col.transform;
                float sc = Mathf.Max(0.0001f, (ct.lossyScale.x + ct.lossyScale.y + ct.lossyScale.z) / 3f);
                // Each capsule's lowest point is the lower end of its inner segment minus the
                // radius, all in world units.
                float r = n.Col.radius * sc, half = Mathf.Max(0f, n.Col.height * sc * 0.5f - r);
                lowest = Mathf.Min(lowest, Mathf.Min(ct.TransformPoint(Vector3.up * half).y, ct.TransformPoint(Vector3.down * half).y) - r);
            }
            float under = ground - lowest;
            // The corpse is lifted only when capsules start between 0.5 cm and 30 % of the height
            // below the ground (up to 60 cm for a 2 m body). It rises by that depth plus 1 cm.
            if (under > 0.005f && under < h * 0.3f)
            {
                c.transform.position += Vector3.up * (under + 0.01f);
                st.Origin += Vector3.up * (under + 0.01f);
                // Without the sync, the physics engine would not yet see the moved transforms
                // before the next simulation step.
                Physics.SyncTransforms();
                st.Notes.Add("lifted " + (under * 100f).ToString("0") + " cm (capsules started under the ground)");
            }
            if (ctx.rmap != null)
                foreach (Node n in ctx.nodes)
                    st.Notes.Add("role " + n.T.name + " = " + ctx.rmap.RoleOf(n.T) + (n.Tail ? " (tail body)" : "") + (n.Trunk ? " (trunk)" : "") + (n.Neck ? " (neck)" : "")
                        + " parent " + (n.Parent >= 0 ? ctx.nodes[n.Parent].T.name : "-") + " A height " + ((n.A.y - st.Origin.y) * 100f).ToString("0")
                        + " cm B height " + ((n.B.y - st.Origin.y) * 100f).ToString("0") + " cm, forward "
                        + (Vector3.Dot(n.A - ctx.nodes[rootIdx].A, (st.TrunkTo.position - st.TrunkFrom.position).normalized) * 100f).ToString("0") + " cm");
            // The sink depth is 60 % of the height, at least 30 cm. For example, a 2 m body sinks
            // 1.2 m.
            st.SinkDepth = Mathf.Max(0.3f, h * 0.6f);
            Ragdoll rd = c.GetComponent<Ragdoll>();
            if (rd != null && c.Ttl < MinTtl)
            {
                // A corpse living less than MinTtl is extended to it. The scheduled DestroyNow is
                // replaced by one that starts at MinTtl and repeats every second.
                c.Ttl = MinTtl;
                rd.m_ttl = MinTtl;
                rd.CancelInvoke("DestroyNow");
                rd.InvokeRepeating("DestroyNow", MinTtl, 1f);
            }
            if (rd != null)
                typeof(Ragdoll).GetField("m_bodies", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(rd, st.Bodies.ToArray());

            // Start velocity from the corpse's own initial velocity, then a spin that tips the
            // body over to one side.
            ZNetView nview = c.GetComponent<ZNetView>();
            // The initial velocity is read from the corpse's network object, with zero when it has
            // no valid one.
            Vector3 initVel = nview != null && nview.IsValid() ? nview.GetZDO().GetVec3(ZDOVars.s_initVel, Vector3.zero) : Vector3.zero;
            if (initVel != Vector3.zero)
            {
                initVel.y = Mathf.Min(initVel.y, 4f);
                // Upward speed is capped at 4 m/s, and each body takes a random fraction between 0
                // and 1 of the velocity, so the pose starts to come apart.
                foreach (Rigidbody rb in st.Bodies) rb.linearVelocity = initVel * UnityEngine.Random.value;
            }
            Vector3 heading = Vector3.ProjectOnPlane(st.TrunkTo.position - st.TrunkFrom.position, Vector3.up);
            if (heading.sqrMagnitude < 0.0001f) heading = Vector3.ProjectOnPlane(c.transform.forward, Vector3.up);
            Vector3 tipSide = Vector3.Cross(heading.normalized, Vector3.up);
            float push = Vector3.Dot(Vector3.ProjectOnPlane(initVel, Vector3.up), tipSide);
            // The tipping side follows the sideways part of the initial velocity when that exceeds
            // 0.5 m/s. Otherwise it is a coin toss.
            if (Mathf.Abs(push) > 0.5f) tipSide *= Mathf.Sign(push);
            else if (UnityEngine.Random.value < 0.5f) tipSide = -tipSide;
            Vector3 centre = Vector3.zero;
            foreach (Rigidbody rb in st.Bodies) centre += rb.position;
            centre /= st.Bodies.Count;
            float centreH = Mathf.Max(0.02f, centre.y - st.Origin.y);
            float reachSide = 0f;
            foreach (Node n in ctx.nodes)
                if (!n.Wing || n.Trunk) reachSide = Mathf.Max(reachSide, Mathf.Abs(Vector3.Dot(n.Rb.position - centre, tipSide)));
            // drop is how far the centre would fall when the body rolls over its widest sideways
            // reach. The rate is 1.3 times the speed of that fall, divided by the centre height.
            // Example: reach 0.3 m and centre 0.4 m give drop 0.1 m, speed about 1.40 m/s, and
            // rate about 4.55 rad/s, which lies within the 1.2 to 25 clamp.
            float drop = Mathf.Sqrt(reachSide * reachSide + centreH * centreH) - centreH;
            float rate = Mathf.Clamp(1.3f * Mathf.Sqrt(19.62f * drop) / centreH, TipRate, TipRateMax);
            Vector3 spin = Vector3.Cross(Vector3.up, tipSide) * rate;
            // The pivot is on the ground under the centre, so the added velocity turns the whole
            // body as one rigid piece about its foot line.
            Vector3 pivot = new Vector3(centre.x, st.Origin.y, centre.z);
            foreach (Rigidbody rb in st.Bodies)
            {
                rb.linearVelocity += Vector3.Cross(spin, rb.position - pivot);
                rb.angularVelocity = spin;
            }
            c.RagState = st;
            Verdicts.Add(c.name + ": generated ragdoll (" + st.Bodies.Count + " bodies)");
            Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " " + st.Describe() + "\n  check: " + st.Check + (st.Notes.Count > 0 ? "\n  " + string.Join("\n  ", st.Notes.ToArray()) : ""));
            return true;
        }

        private static bool Fail(FefCorpse c, State st)
        {
            // Records the verdict, logs the reason with the check line, renderers and notes, and
            // returns false so that Build can retry or give up. It adds no components.
            Verdicts.Add(c.name + ": FALLBACK to the Death clip: " + st.Reason);
            Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " falls back to the Death clip: " + st.Reason + "\n  check: " + st.Check + "\n  renderers: " + st.Smrs
                + (st.Notes.Count > 0 ? "\n  " + string.Join("\n  ", st.Notes.ToArray()) : ""));
            return false;
        }

        // Shortest bone-tree distance between two bodies (parent-child = 1).
        private static int TreeDist(List<Node> nodes, int a, int b)
        {
            Dictionary<int, int> up = new Dictionary<int, int>();
            int d = 0;
            // Every ancestor of a is stored with its depth. The walk up from b then stops at the
            // first shared ancestor. Example: two children of one parent give 1 + 1 = 2, and a
            // parent and child give 1.
            for (int i = a; i >= 0; i = nodes[i].Parent) up[i] = d++;
            d = 0;
            for (int i = b; i >= 0; i = nodes[i].Parent)
            {
                int j;
                if (up.TryGetValue(i, out j)) return j + d;
                d++;
            }
            // 99 means the two bodies share no ancestor body, which is the case for separate
            // parentless bodies.
            return 99;
        }

        // Current joint angles against rest, decomposed onto the joint's own axis: swing is the
        // rotation between them, twist the part of the rotation that is about the segment
        // (signed with the axis so opposite twist does not cancel).
        public static void JointAngles(JointDiag jd, out float swing, out float twist)
        {
            // q is the child's rotation relative to its parent, measured from the rest rotation.
            // Example: a pure 30° turn about the joint axis gives swing 0 and twist 30, while a
            // 30° bend across it gives swing 30 and twist 0. Angles above 180 are made negative so
            // the sign of the twist holds.
            Quaternion q = Quaternion.Inverse(jd.Init) * (Quaternion.Inverse(jd.Parent.rotation) * jd.Rb.rotation);
            Vector3 axis = jd.Axis;
            swing = Vector3.Angle(axis, q * axis);
            float deg; Vector3 rot;
            q.ToAngleAxis(out deg, out rot);
            if (deg > 180f) deg -= 360f;
            twist = deg * Vector3.Dot(rot, axis);
        }

        // Each joint's class, kind, limits, projection, mass and the largest angles it moved,
        // readable from the log.
        public static string JointTable(State st)
        {
            // Lists one line per joint with its class, limits, springs, projection, mass and the
            // largest angles moved, followed by a summary of swing and capsule collisions.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("joint table (bone | class | CharacterJoint | swing1/swing2/twist limit deg | limit spring+damper, twist spring | projection | mass kg | max swing/twist moved deg | note):");
            int HingeKill = 0;
            foreach (JointDiag jd in st.JointInfo)
            {
                if (jd.Rb == null || jd.Parent == null) continue;
                Joint j = jd.Rb.GetComponent<Joint>();
                if (j == null) continue;
                // A joint whose largest swing stayed under HingeSide (10°) is flagged UNDER10 and
                // counted. REACHED-STOP marks a largest swing within 3° of the limit.
                bool hinge = jd.MaxSwing < HingeSide;
                if (hinge) HingeKill++;
                string limit;
                CharacterJoint cj = j as CharacterJoint;
                if (cj == null)
                {
                    ConfigurableJoint c2 = j as ConfigurableJoint;
                    if (c2 != null)
                        limit = "ConfigurableJoint hinge | X " + c2.lowAngularXLimit.limit.ToString("0") + ".." + c2.highAngularXLimit.limit.ToString("0")
                            + ", Y/Z " + c2.angularYLimit.limit.ToString("0") + "/" + c2.angularZLimit.limit.ToString("0")
                            + " | limit springs " + c2.angularXLimitSpring.spring.ToString("0") + "/" + c2.angularYZLimitSpring.spring.ToString("0") + ", X drive " + c2.angularXDrive.positionSpring.ToString("0") + "+" + c2.angularXDrive.positionDamper.ToString("0") + ", YZ drive " + c2.angularYZDrive.positionSpring.ToString("0");
                    else limit = j.GetType().Name;
                }
                else limit = "CharacterJoint | " + cj.swing1Limit.limit.ToString("0") + "/" + cj.swing2Limit.limit.ToString("0") + "/" + cj.lowTwistLimit.limit.ToString("0") + ".." + cj.highTwistLimit.limit.ToString("0")
                    + " | swingSpring " + cj.swingLimitSpring.spring.ToString("0") + "+" + cj.swingLimitSpring.damper.ToString("0")
                    + ", twistSpring " + cj.twistLimitSpring.spring.ToString("0") + "+" + cj.twistLimitSpring.damper.ToString("0") + ", no drive/motor";
                sb.Append("\n    " + jd.Rb.name + " | " + jd.Cls + " | " + limit
                    + " | proj " + (cj==null ? (j as ConfigurableJoint!=null ? (j as ConfigurableJoint).projectionMode.ToString()+" "+(j as ConfigurableJoint).projectionDistance.ToString("0.000")+"m/"+(j as ConfigurableJoint).projectionAngle.ToString("0")+"deg" : "?") : cj.enableProjection ? cj.projectionDistance.ToString("0.000") + "m/" + cj.projectionAngle.ToString("0") + "deg" : "off")
                    + " | " + jd.Rb.mass.ToString("0.00")
                    + " | " + jd.MaxSwing.ToString("0") + "/" + jd.MaxTwist.ToString("0")
                    + (hinge ? " UNDER10" : "") + (jd.MaxSwing >= jd.Swing - 3f ? " REACHED-STOP" : ""));
            }
            // The second loop counts the joint pairs where both bodies still have their capsule
            // child. Passing counts how many of those pairs are not set to ignore each other.
            int Passing = 0, CollideBad = 0;
            foreach (JointDiag jd in st.JointInfo)
            {
                if (jd.Rb == null || jd.Parent == null) continue;
                CapsuleCollider ca = (jd.Rb.transform.Find("FEF_RagCol") as Transform)?.GetComponent<CapsuleCollider>();
                CapsuleCollider cp = (jd.Parent.transform.Find("FEF_RagCol") as Transform)?.GetComponent<CapsuleCollider>();
                if (ca == null || cp == null) continue;
                CollideBad++;
                if (!Physics.GetIgnoreCollision(ca, cp)) Passing++;
            }
            sb.Append("\n  joints that moved under 10 deg: " + HingeKill + " of " + st.JointInfo.Count + "; parent/child capsule pairs that still collide: " + Passing + " of " + CollideBad);
            return sb.ToString();
        }

        // Per-corpse tick: damping phases, the posture check and freeze, and the sink to the
        // ghost cutoff at the end of the corpse's lifetime.
        public static void Tick(FefCorpse c, State st, float played)
        {
            // played is the corpse-local time. Each phase runs once through its flag, and the
            // checks are ordered so that the lying test feeds the second phase, the rest stop and
            // the freeze in the same tick.
            if (st == null) return;
            // Phase 1: light damping once the first fall is over.
            if (!st.Settled && played > SettleAfter)
            {
                st.Settled = true;
                foreach (Rigidbody rb in st.Bodies)
                {
                    if (rb == null) continue;
                    rb.linearDamping = Mathf.Max(rb.linearDamping, 1.5f);
                    rb.angularDamping = Mathf.Max(rb.angularDamping, 4f);
                }
            }
            // Posture, measured from the second phase on.
            bool lay = false; float posTilt = 0f, posCentre = 0f, posMaxV = 0f, posHigh = 0f;
            // Posture is measured only after SettleAfter2 and until the freeze. lay stays false
            // otherwise.
            if (!st.Frozen && played > SettleAfter2)
                lay = Lying(st, out posTilt, out posCentre, out posMaxV, out posHigh);
            // Phase 2: heavy damping and a raised sleep threshold once lying or past the hard stop.
            if (!st.Settled2 && played > SettleAfter2 && (lay || played > HardStopAt))
            {
                st.Settled2 = true;
                foreach (Rigidbody rb in st.Bodies)
                {
                    if (rb == null) continue;
                    rb.linearDamping = Mathf.Max(rb.linearDamping, 6f);
                    rb.angularDamping = Mathf.Max(rb.angularDamping, 20f);
                    rb.sleepThreshold = 0.1f;
                }
            }
            // Per-joint swing/twist against rest: the largest reached while still simulating.
            if (!st.Frozen)
                foreach (JointDiag jd in st.JointInfo)
                {
                    if (jd.Rb == null || jd.Parent == null) continue;
                    float sw, tw;
                    JointAngles(jd, out sw, out tw);
                    jd.MaxSwing = Mathf.Max(jd.MaxSwing, sw);
                    jd.MaxTwist = Mathf.Max(jd.MaxTwist, Mathf.Abs(tw));
                }
            // Just before the end of the sink the bodies are lifted back up to the ground once.
            if (st.Sinking && !st.Lifted && played >= c.Ttl - 0.05f)
            {
                st.Lifted = true;
                Vector3 mid = Vector3.zero;
                foreach (Rigidbody rb in st.Bodies)
                    if (rb != null) mid += rb.position;
                mid /= Mathf.Max(1, st.Bodies.Count);
                float gy;
                float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(mid, out gy) ? gy : st.Origin.y;
                foreach (Rigidbody rb in st.Bodies)
                    if (rb != null) rb.position += Vector3.up * Mathf.Max(0f, ground - mid.y);
            }
            // Slow bodies are stopped once the body rests.
            if (played > RestAfter && !st.Sinking)
            {
                if (st.Frozen || lay || played > HardStopAt)
                    foreach (Rigidbody rb in st.Bodies)
                    {
                        if (rb == null) continue;
                        if (rb.linearVelocity.sqrMagnitude < 1f && rb.angularVelocity.sqrMagnitude < 16f)
                        {
                            rb.linearVelocity = Vector3.zero;
                            rb.angularVelocity = Vector3.zero;
                        }
                    }
            }
            // Not lying at the freeze time: log the posture once.
            if (played > FreezeAfter && !st.Frozen && !lay && !st.LoggedProp)
            {
                st.LoggedProp = true;
                Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " not lying at " + played.ToString("0.0") + " s (tilt " + posTilt.ToString("0") + " deg, highest body " + posHigh.ToString("0.00") + " m, trunk centre " + posCentre.ToString("0.00") + " m of " + st.ShoulderH.ToString("0.00") + " m, fastest " + posMaxV.ToString("0.00") + " m/s): keeps simulating" + Diag(st));
            }
            // Freeze once lying, or at the hard stop whatever the body does.
            if (played > FreezeAfter && !st.Frozen && (lay || played > HardStopAt))
            {
                st.Frozen = true;
                st.HardStop = !lay;
                st.FreezeAt = played;
                if (!lay) Lying(st, out posTilt, out posCentre, out posMaxV, out posHigh);
                st.FreezeTilt = posTilt; st.FreezeCenterH = posCentre; st.FreezeSpeed = posMaxV;
                if (st.HardStop)
                    Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " HARD STOP at " + played.ToString("0.0") + " s, still not lying (tilt " + posTilt.ToString("0") + " deg, highest body " + posHigh.ToString("0.00") + " m, trunk centre " + posCentre.ToString("0.00") + " m): frozen as it is");
                else
                    Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " lying at " + played.ToString("0.0") + " s (tilt " + posTilt.ToString("0") + " deg, highest body " + posHigh.ToString("0.00") + " m, trunk centre " + posCentre.ToString("0.00") + " m of " + st.ShoulderH.ToString("0.00") + " m, fastest " + posMaxV.ToString("0.00") + " m/s): frozen");
                Jotunn.Logger.LogInfo("FefCorpseRagdoll: " + c.name + " " + JointTable(st));
                // Pin the whole body: kinematic bodies hold the pose.
                foreach (Rigidbody rb in st.Bodies)
                    if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
            }
            // Everything below runs only in the last 1.5 s of the corpse's lifetime.
            if (played <= c.Ttl - 1.5f) return;
            // The handover: gravity and colliders off, the bodies sink at a steady rate to the
            // ghost cutoff over the last 1.5 s.
            if (!st.Sinking)
            {
                // Gravity and every collider under the bodies are switched off. From here on only
                // the set velocity moves them.
                st.Sinking = true;
                foreach (Rigidbody rb in st.Bodies)
                {
                    if (rb == null) continue;
                    rb.useGravity = false;
                    // A frozen body is made dynamic again so the set velocity can move it.
                    rb.isKinematic = false;
                    foreach (Collider w in rb.GetComponentsInChildren<Collider>(true)) w.enabled = false;
                }
            }
            // The sinking speed takes the bodies down SinkDepth over 1.5 s. For example, 1.2 m
            // gives 0.8 m/s downward, set again every tick.
            Vector3 slide = Vector3.down * (st.SinkDepth / 1.5f);
            foreach (Rigidbody rb in st.Bodies)
                if (rb != null) rb.linearVelocity = slide;
        }

        // Lying relative to the ground under the trunk centre.
        public static bool Lying(State st, out float tilt, out float cenH, out float maxV, out float highest)
        {
            // These defaults are returned when the trunk bones are gone, and they always fail the
            // lying test.
            tilt = 90f; cenH = 99f; maxV = 0f; highest = 99f;
            if (st.TrunkFrom == null || st.TrunkTo == null) return false;
            foreach (Rigidbody rb in st.Bodies)
                if (rb != null) maxV = Mathf.Max(maxV, rb.linearVelocity.magnitude);
            Vector3 c = (st.TrunkFrom.position + st.TrunkTo.position) * 0.5f;
            Vector3 n = Vector3.up; float ground = st.Origin.y, hit = float.NegativeInfinity;
            // The ray starts 2 m above the trunk midpoint and reaches 12 m down. The highest hit
            // on a collider without a rigidbody is taken as the ground, which skips the ragdoll's
            // own capsules, and its normal is used for the tilt.
            foreach (RaycastHit h in Physics.RaycastAll(c + Vector3.up * 2f, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider != null && h.collider.attachedRigidbody == null && h.point.y > hit) { hit = h.point.y; n = h.normal; }
            if (hit > float.NegativeInfinity) ground = hit;
            else { float wg; if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(c, out wg)) ground = wg; }
            cenH = c.y - ground;
            Vector3 axis = (st.TrunkTo.position - st.TrunkFrom.position).normalized;
            // Tilt is the angle between the trunk axis and the ground plane, taken from the axis's
            // component along the ground normal. Flat gives 0° and upright gives 90°.
            tilt = Mathf.Asin(Mathf.Clamp(Mathf.Abs(Vector3.Dot(axis, n)), 0f, 1f)) * Mathf.Rad2Deg;
            float hb = 0f;
            foreach (Rigidbody rb in st.Bodies)
                if (rb != null) hb = Mathf.Max(hb, rb.position.y - (hit > float.NegativeInfinity ? hit : ground));
            highest = hb;
            // All four tests must hold. For example, with a 0.9 m shoulder height, the trunk
            // centre must be under 0.3 m, every body under about 0.5 m, and every body slower than
            // 0.3 m/s.
            return tilt <= LyingTilt && cenH < LyingCentre * st.ShoulderH && hb < LyingHighest * st.ShoulderH && maxV < LyingSpeed;
        }

        // Diagnostics of a built body: measurements, ground contact, what lies below each body,
        // the corpse's behaviours and rigidbody flags, joint angles and the trunk posture.
        public static string Diag(State st)
        {
            float Ground(Vector3 p)
            {
                float gy;
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out gy) && Mathf.Abs(gy - st.Origin.y) < 30f) return gy;
                return st.Origin.y;
            }
            StringBuilder sb = new StringBuilder("measure: " + st.Measure);
            // Bodies whose capsule bottom is within 6 cm of the ground.
            List<string> on = new List<string>();
            for (int i = 0; i < st.Bodies.Count; i++)
            {
                Rigidbody rb = st.Bodies[i];
                CapsuleCollider col = st.Cols[i];
                if (rb == null || col == null) continue;
                Transform t = col.transform;
                float scale = Mathf.Max(0.0001f, (t.lossyScale.x + t.lossyScale.y + t.lossyScale.z) / 3f);
                float r = col.radius * scale, half = Mathf.Max(0f, col.height * scale * 0.5f - r);
                Vector3 c1 = t.TransformPoint(Vector3.up * half), c2 = t.TransformPoint(Vector3.down * half);
                // Each capsule's bottom is measured against the ground under its body. Anything
                // within 6 cm, or below the ground, counts as touching.
                float ya = Mathf.Min(c1.y, c2.y) - r - Ground(rb.position);
                if (ya < 0.06f) on.Add(rb.name + " (" + (ya * 100f).ToString("0") + " cm)");
            }
            sb.Append("\n  touching ground (" + on.Count + " of " + st.Bodies.Count + "): " + string.Join(", ", on.ToArray()));
            // The nearest collider below each body that is not part of the corpse.
            {
                List<string> under = new List<string>();
                for (int i = 0; i < st.Bodies.Count; i++)
                {
                    Rigidbody rb = st.Bodies[i];
                    CapsuleCollider col = st.Cols[i];
                    if (rb == null || col == null) continue;
                    // Hits on anything under the corpse's root transform are dropped, so the
                    // nearest remaining collider within 5 m is the first thing below the body that
                    // is not part of the corpse.
                    RaycastHit hit = Physics.RaycastAll(col.bounds.center, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore)
                        .Where((RaycastHit h) => h.collider != null && !h.collider.transform.IsChildOf(st.Bodies[0].transform.root))
                        .OrderBy((RaycastHit h) => h.distance).FirstOrDefault();
                    under.Add(rb.name + " " + (hit.collider != null
                        ? hit.collider.transform.root.name + "/" + hit.collider.name + " " + (hit.distance * 100f).ToString("0") + " cm"
                        : "nothing") + " (bottom " + ((col.bounds.min.y - Ground(rb.position)) * 100f).ToString("0") + " cm)");
                }
                sb.Append("\n  below each body: " + string.Join("; ", under.ToArray()));
            }
            // Every behaviour on the corpse with its enabled state, and the rigidbody flags.
            if (st.Bodies.Count > 0 && st.Bodies[0] != null)
            {
                // The listed behaviours leave out the corpse, Ragdoll, network view and sync
                // components, and repeated type names are shown once.
                IEnumerable<string> comps = st.Bodies[0].transform.root.GetComponentsInChildren<Behaviour>(true)
                    .Where((Behaviour b) => b != null && !(b is FefCorpse) && !(b is Ragdoll) && !(b is ZNetView) && !(b is ZSyncTransform))
                    .Select((Behaviour b) => b.GetType().Name + (b.enabled ? "" : "(off)")).Distinct();
                sb.Append("\n  behaviours on the corpse: " + string.Join(", ", comps.ToArray()));
                sb.Append("\n  rigidbody flags: " + string.Join(" ", st.Bodies.Where((Rigidbody b) => b != null).Select((Rigidbody b) =>
                    b.name + (b.isKinematic ? " KINEMATIC" : "") + (b.useGravity ? "" : " nogravity") + (b.constraints != RigidbodyConstraints.None ? " constrained" : "")).ToArray()));
            }
            // How far each joint is from its rest pose: swing is the total rotation about the
            // joint, twist the part about the segment.
            sb.Append("\n  joints (swing/limit, twist/limit deg):");
            foreach (JointDiag jd in st.JointInfo)
            {
                if (jd.Rb == null || jd.Parent == null) continue;
                // The angles use the same calculation as JointAngles but are shown for the current
                // pose. AT STOP marks a swing within 3° of its limit.
                Quaternion q = Quaternion.Inverse(jd.Init) * (Quaternion.Inverse(jd.Parent.rotation) * jd.Rb.rotation);
                Vector3 axis = jd.Axis;
                float swing = Vector3.Angle(axis, q * axis);
                float twist; float deg; Vector3 rot;
                q.ToAngleAxis(out deg, out rot);
                if (deg > 180f) deg -= 360f;
                twist = deg * Vector3.Dot(rot, axis);
                sb.Append("\n    " + jd.Rb.name + " (parent " + jd.Parent.name + ", v " + jd.Rb.linearVelocity.magnitude.ToString("0.00") + " w " + jd.Rb.angularVelocity.magnitude.ToString("0.0")
                    + (jd.Rb.IsSleeping() ? " asleep" : "") + ") " + swing.ToString("0") + "/" + jd.Swing.ToString("0") + (swing >= jd.Swing - 3f ? " AT STOP" : "") + ", "
                    + twist.ToString("0") + "/" + jd.Twist.ToString("0"));
            }
            // How upright the trunk is, and how high the tallest body is above the ground.
            if (st.TrunkFrom != null && st.TrunkTo != null)
            {
                Vector3 ta = st.TrunkTo.position - st.TrunkFrom.position;
                // This is the signed angle of the trunk axis above the horizontal, not the
                // ground-relative tilt that Lying uses.
                sb.Append("\n  trunk axis " + (Mathf.Asin(Mathf.Clamp(ta.normalized.y, -1f, 1f)) * Mathf.Rad2Deg).ToString("0") + " deg above the ground plane; shoulder (standing) " + st.ShoulderH.ToString("0.00") + " m");
                float topY = 0f; string topN = "";
                foreach (Rigidbody rb in st.Bodies) if (rb != null) { float y = rb.position.y - Ground(rb.position); if (y > topY) { topY = y; topN = rb.name; } }
                sb.Append(", highest body " + topN + " " + topY.ToString("0.00") + " m");
            }
            if (st.TailTip != null) sb.Append("\n  tail tip " + (st.TailTip.position.y - Ground(st.TailTip.position)).ToString("0.00") + " m above ground");
            return sb.ToString();
        }

        // The corpse ragdoll console command: show, friction, fans, roles, flex, check, on/off, info.
        public static IEnumerator Cmd(string[] a, List<string> res)
        {
            // Shooting test commands live in FefCorpseShots.cs.
            if (a.Length > 1 && (a[1] == "kill" || a[1] == "shot" || a[1] == "slope" || a[1] == "clear" || a[1] == "grass" || a[1] == "probe"))
            {
                yield return FefCorpseShots.Run(a, res);
                yield break;
            }
            // The sub-command is the third word when present, else the second, else "info". Shot
            // test words in the second position go to FefCorpseShots first.
            string sub = a.Length > 2 ? a[2].ToLowerInvariant() : (a.Length > 1 ? a[1].ToLowerInvariant() : "info");
            if (sub == "show")
            {
                if (Last == null) { res.Add("FAIL no ragdoll corpse built yet"); yield break; }
                GameObject stage = GameObject.Find("FEF_Stage/StageFloor");
                int n = 0;
                foreach (CapsuleCollider c in Last.Cols)
                {
                    if (c == null) continue;
                    GameObject vis = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                    UnityEngine.Object.Destroy(vis.GetComponent<Collider>());
                    vis.transform.SetParent(c.transform, false);
                    vis.transform.localPosition = c.center;
                    vis.name = "FEF_RagShow";
                    float d = c.radius * 2f;
                    float l = Mathf.Max(c.height, c.radius * 2f);
                    // The built-in capsule primitive is 2 units tall and 1 unit wide, so the
                    // length axis is scaled by half the collider height and the other axes by its
                    // diameter. Other collider directions are rotated onto the primitive's Y axis.
                    vis.transform.localScale = c.direction == 1 ? new Vector3(d, l * 0.5f, d)
                        : (c.direction == 0 ? new Vector3(l * 0.5f, d, d) : new Vector3(d, d, l * 0.5f));
                    if (c.direction == 0) vis.transform.localRotation = Quaternion.Euler(0, 0, 90f);
                    else if (c.direction == 2) vis.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                    Renderer r = vis.GetComponent<Renderer>();
                    // The red marker material is copied from the stage floor. Without that floor
                    // object, the primitive keeps its default material.
                    if (stage != null) { r.material = new Material(stage.GetComponent<Renderer>().sharedMaterial); r.material.color = new Color(1f, 0.1f, 0.1f, 1f); }
                    n++;
                }
                res.Add("ok corpse ragdoll show: " + n + " capsule(s) drawn");
                yield break;
            }
            // A missing value resets the friction to -1, which keeps the collider material. A
            // value that does not parse throws.
            if (sub == "friction") { DbgFriction = a.Length > 3 ? float.Parse(a[3], CultureInfo.InvariantCulture) : -1f; res.Add("ok friction " + DbgFriction); yield break; }
            // For fans, roles and check, any value other than "off", or no value at all, turns the
            // setting on.
            if (sub == "fans") { Fans = a.Length <= 3 || a[3].ToLowerInvariant() != "off"; res.Add("ok fans " + (Fans ? "ON" : "OFF (candidates measured, rule not applied)")); yield break; }
            if (sub == "roles") { UseRoles = a.Length <= 3 || a[3].ToLowerInvariant() != "off"; res.Add("ok bone roles from data " + (UseRoles ? "ON" : "OFF (tree-position guess)")); yield break; }
            if (sub == "flex")
            {
                LoadRoles(); RoleMap rm;
                // This needs the body name, a comma-separated bone list and a direction. "-"
                // removes the entry. The change edits the loaded role map in memory, so it affects
                // the next builds until the session ends.
                if (a.Length < 6 || !roleMaps.TryGetValue(a[3], out rm)) { res.Add("usage: corpse ragdoll flex BODY BONE[,BONE] rear|fwd|- (body in corpse-roles.txt)"); yield break; }
                foreach (string b in a[4].Split(','))
                {
                    if (a[5] == "-") rm.Flex.Remove(b); else rm.Flex[b] = a[5];
                }
                res.Add("ok flex " + a[3] + " " + a[4] + " -> " + a[5]);
                yield break;
            }
            if (sub == "check") { CheckOn = a.Length <= 3 || a[3].ToLowerInvariant() != "off"; res.Add("ok quality check " + (CheckOn ? "ON" : "OFF (measurement only)")); yield break; }
            if (sub == "on") On = true;
            else if (sub == "off") On = false;
            StringBuilder sb = new StringBuilder("ok corpse ragdoll " + (On ? "ON" : "OFF"));
            // The full report is added only for "info" or a short command. "on" or "off" given as
            // the third word prints just the status line.
            if (sub == "info" || a.Length < 3)
            {
                sb.Append("; max bodies " + MaxBodies + ", min segment " + (MinSegment * 100f).ToString("0") + " % of height");
                sb.Append("\n  verdicts this session: " + (Verdicts.Count > 0 ? string.Join(" | ", Verdicts.ToArray()) : "none"));
                if (Last != null) sb.Append("\n  last check: " + Last.Check + (Last.Reason.Length > 0 ? "\n  REASON " + Last.Reason : "") + "\n  renderers: " + Last.Smrs + (Last.Notes.Count > 0 ? "\n  " + string.Join("\n  ", Last.Notes.ToArray()) : ""));
                sb.Append(Last != null && Last.Bodies.Count > 0 ? "; last corpse: " + Last.Describe() : "; no generated ragdoll corpse built yet");
                if (Last != null && Last.Bodies.Count > 0) sb.Append("\n" + Diag(Last));
                if (Last != null)
                    foreach (Rigidbody rb in Last.Bodies)
                        if (rb != null) sb.Append("\n  " + rb.name + " mass " + rb.mass.ToString("0.00") + " v " + rb.linearVelocity.magnitude.ToString("0.00") + " m/s w " + rb.angularVelocity.magnitude.ToString("0.0") + " dist " + (rb.position - Last.Origin).magnitude.ToString("0.00") + " m sleeping " + rb.IsSleeping());
            }
            res.Add(sb.ToString());
        }

        private static void LoadRoles()
        {
            // roleMaps is set before reading, so a missing or unreadable file still leaves an
            // empty map and is not retried later in the session.
            if (roleMaps != null) return;
            roleMaps = new Dictionary<string, RoleMap>();
            try
            {
                Assembly asm = typeof(FefCorpseRagdoll).Assembly;
                string res = asm.GetManifestResourceNames().FirstOrDefault((string n) => n.EndsWith("corpse-roles.txt", StringComparison.OrdinalIgnoreCase));
                if (res == null) { Jotunn.Logger.LogWarning("FefCorpseRagdoll: corpse-roles.txt is not embedded"); return; }
                using (StreamReader r = new StreamReader(asm.GetManifestResourceStream(res)))
                {
                    string line;
                    while ((line = r.ReadLine()) != null)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        // Each line is space-separated: body, bone, role, flex direction or "-",
                        // and an optional range. Lines with fewer than four fields are skipped,
                        // and a repeated body and bone pair overwrites the earlier one.
                        string[] p = line.Split(' ');
                        if (p.Length < 4) continue;
                        RoleMap rm;
                        if (!roleMaps.TryGetValue(p[0], out rm)) roleMaps[p[0]] = rm = new RoleMap { Body = p[0] };
                        rm.Role[p[1]] = p[2];
                        if (p[3] != "-") rm.Flex[p[1]] = p[3];
                        if (p.Length > 4 && p[4] != "-")
                        {
                            string[] r45 = p[4].Split('/');
                            float mn, mx;
                            // The range is written as "a/b" or "a". A first value that does not
                            // parse leaves the bone without a range, and a missing or unparsable
                            // second value becomes -1.
                            if (float.TryParse(r45[0], NumberStyles.Float, CultureInfo.InvariantCulture, out mn))
                                rm.Range[p[1]] = new Vector2(mn, r45.Length > 1 && float.TryParse(r45[1], NumberStyles.Float, CultureInfo.InvariantCulture, out mx) ? mx : -1f);
                        }
                    }
                }
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("FefCorpseRagdoll: corpse-roles.txt unreadable: " + e.Message); }
        }

        // The role map for the corpse, or null when the body is not in the file or its bones do
        // not match (the guesses apply then).
        private static RoleMap MapFor(FefCorpse c, HashSet<Transform> deform)
        {
            if (!UseRoles) return null;
            LoadRoles();
            // A case-insensitive match of the map's body name inside the corpse name, with the
            // clone suffix removed, comes first. Maps are tried in dictionary order, so with
            // overlapping names the first one enumerated wins.
            string nm = c.name.Replace("(Clone)", "");
            foreach (RoleMap r in roleMaps.Values)
                if (nm.IndexOf(r.Body, StringComparison.OrdinalIgnoreCase) >= 0) return r;
            // Otherwise the bone set identifies the body: every deform bone carries a role.
            foreach (RoleMap r in roleMaps.Values)
                if (deform.Count > 0 && deform.All((Transform t) => r.Role.ContainsKey(t.name))) return r;
            return null;
        }
    }
}
