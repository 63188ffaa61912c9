/*
 * Nested helper classes in this file hold captured state for the predicates, formatters and photo
 * callbacks used by the FefDevLoop diagnostics. They cover union-find lookups over par, root and
 * isl, per-bone weight averages, bone measurements in centimetres, and vertex box tests in a
 * player-aligned frame in millimetres. They also handle name matchers, camera shots through
 * FefShotView.Photo, and angle reports for right-hand fingers. The code that creates each object
 * must fill its public fields before any delegate built on it runs. awc and awg are hand-written
 * coroutine enumerators: awc yields once for a frame end and then measures body bulk.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace FairyRace
{
    public static partial class FefDevLoop
    {
        private sealed partial class atv
        {
            /// <summary>
            /// Union-find root search with path halving: each pass points x at its grandparent and
            /// then moves there, stopping when par[x] is x. Example: par = [0,0,1,2], oib(3) sets
            /// par[3]=1 and x=1, then sets par[1]=0 and x=0, and returns 0. The call rewrites par,
            /// so later searches get shorter.
            /// </summary>
            internal int oib(int x) // -> int
            {
                while (par[x] != x) {
                    par[x] = par[par[x]];
                    x = par[x];
                }

                return x;
            }

            /// <summary>
            /// Reads the root cached in root; unlike oib it does not walk par, so it only reflects
            /// what was stored there.
            /// </summary>
            internal int oic(int x) // -> int
            {
                return root[x];
            }

            /// <summary>
            /// Returns the list that isl holds for rt.
            /// </summary>
            internal List<int> oid(int rt) // -> List<int>
            {
                return isl[rt];
            }
        }

        /// <summary>
        /// Sums skin weights per bone index over a set of vertices so oig can print each bone's
        /// average weight; oie provides the renderer r and the culture ci.
        /// </summary>
        private sealed class atx
        {
            /// <summary>
            /// Running weight total keyed by bone index.
            /// </summary>
            public Dictionary<int, float> w;
            /// <summary>
            /// Vertex list whose Count is the divisor for the averages in oig.
            /// </summary>
            public List<int> vs;
            public atv oie;

            /// <summary>
            /// Only positive weights are recorded, so bones with zero influence never get an entry.
            /// Example: oif(3, 0.25) twice leaves w[3] = 0.5.
            /// </summary>
            internal void oif(int bi, float wt)
            {
                if (wt > 0.0f) {
                    float a;
                    w[bi] = (w.TryGetValue(bi, out a) ? a : 0.0f) + wt;
                }
            }

            /// <summary>
            /// Gives "name avg". The index becomes "bone" plus the number when it is past the end
            /// of bones or that slot is null. Example: total 1.5 over 3 vertices prints "0.50" in
            /// ci.
            /// </summary>
            internal string oig(KeyValuePair<int, float> x) // -> string
            {
                return (x.Key < oie.r.bones.Length && oie.r.bones[x.Key] != null ? oie.r.bones[x.Key].name : "bone" + x.Key.ToString())
                        + " " + (x.Value / vs.Count).ToString("0.00", oie.ci);
            }
        }

        /// <summary>
        /// Same accumulate-and-format pair as atx, bound to oih instead of oie.
        /// </summary>
        private sealed class aty
        {
            public Dictionary<int, float> w;
            public List<int> vs;
            public atv oih;

            internal void oii(int bi, float wt)
            {
                if (wt > 0.0f) {
                    float a;
                    w[bi] = (w.TryGetValue(bi, out a) ? a : 0.0f) + wt;
                }
            }

            internal string oij(KeyValuePair<int, float> x) // -> string
            {
                return (x.Key < oih.r.bones.Length && oih.r.bones[x.Key] != null ? oih.r.bones[x.Key].name : "bone" + x.Key.ToString())
                        + " " + (x.Value / vs.Count).ToString("0.00", oih.ci);
            }
        }

        /// <summary>
        /// Bone lookup and distance formatting for pose reports, in centimetres, with numbers
        /// formatted in ci.
        /// </summary>
        private sealed class aui
        {
            public SkinnedMeshRenderer smr;
            public CultureInfo ci;
            public Transform hips;
            /// <summary>
            /// World-space y that oit measures heights from.
            /// </summary>
            public float floor;
            public Func<AnimatorClipInfo, string> oip;

            /// <summary>
            /// First bone whose name matches nm exactly (case-sensitive); null when there is no
            /// renderer or no match.
            /// </summary>
            internal Transform oiq(string nm) // -> Transform
            {
                return !(smr != null) ? null : smr.bones.FirstOrDefault(t => t != null && t.name == nm);
            }

            /// <summary>
            /// Formats "clip:weight", e.g. "Run:0.75", with "-" for a missing clip.
            /// </summary>
            internal string oir(AnimatorClipInfo c) // -> string
            {
                return (c.clip != null ? c.clip.name : "-") + ":" + c.weight.ToString("0.00", ci);
            }

            /// <summary>
            /// Signed distance of t ahead of the hips along a.fwd, in whole centimetres: an offset
            /// of 0.123 along fwd gives "12". Gives "-" if either transform is missing.
            /// </summary>
            internal string ois(Transform t, ref auk a) // -> string
            {
                return !(t != null) || !(hips != null)
                ? "-"
                : (Vector3.Dot(t.position - hips.position, a.fwd) * 100f).ToString("0", ci);
            }

            /// <summary>
            /// Lowest y of the two transforms above floor, in centimetres with one decimal. 9999
            /// marks "no value", so with both null, or any height over 9000, the result is "-".
            /// Example: y 0.05 and 0.08 with floor 0.02 gives "3.0".
            /// </summary>
            internal string oit(Transform a1, Transform a2) // -> string
            {
                float a = 9999.0f;
                if (a1 != null) a = Mathf.Min(a, a1.position.y);
                if (a2 != null) a = Mathf.Min(a, a2.position.y);
                return a > 9000.0f ? "-" : ((a - floor) * 100f).ToString("0.0", ci);
            }
        }

        /// <summary>
        /// Renderer filter and vertex box test for a command whose arguments are in a.
        /// </summary>
        private sealed class aul
        {
            public string[] a;
            public Player p;
            public Transform hb;

            /// <summary>
            /// Needs at least three arguments; a[2] is then matched case-insensitively as a
            /// substring of FefDevLoop.WedgePath for the renderer and the player.
            /// </summary>
            internal bool oiv(Renderer r) // -> bool
            {
                return a.Length > 2 && FefDevLoop.WedgePath(r.transform, p.transform).IndexOf(a[2], StringComparison.OrdinalIgnoreCase) >= 0;
            }

            /// <summary>
            /// Moves vertex i to world space with b.l2w2 and takes its offset from hb. It projects
            /// that offset onto player forward, world up and player right, then scales by 1000.
            /// Example: 0.02 ahead and 0.1 above hb gives (20, 100, 0).
            /// </summary>
            internal Vector3 oiw(int i, ref aum b) // -> Vector3
            {
                Vector3 v = b.l2w2.MultiplyPoint3x4(b.vs2[i]) - hb.position;
                return new Vector3(Vector3.Dot(v, p.transform.forward), Vector3.Dot(v, Vector3.up), Vector3.Dot(v, p.transform.right)) * 1000f;
            }

            /// <summary>
            /// b.bx holds inclusive bounds in the order min x, max x, min y, max y, min z, max z,
            /// in the same scaled frame as oiw.
            /// </summary>
            internal bool oix(int i, ref aum b)
            {
                Vector3 v = oiw(i, ref b);
                return v.x >= b.bx[0] && v.x <= b.bx[1] && v.y >= b.bx[2] && v.y <= b.bx[3] && v.z >= b.bx[4] && v.z <= b.bx[5];
            }
        }

        /// <summary>
        /// Shared settings for a batch of photos: name parts tag and mode, aim point at, and basis
        /// vectors R, U, B.
        /// </summary>
        private sealed class aup
        {
            public string tag;
            public string mode;
            public Vector3 at;
            public Player p;
            public Vector3 R;
            public Vector3 U;
            public Vector3 B;

            /// <summary>
            /// Projects v onto -R, U and B. With unit R perpendicular to U and B, v = R gives (-1,
            /// 0, 0).
            /// </summary>
            internal Vector3 oja(Vector3 v) // -> Vector3
            {
                return new Vector3(Vector3.Dot(v, -R), Vector3.Dot(v, U), Vector3.Dot(v, B));
            }
        }

        private sealed class auq
        {
            public KeyValuePair<string, Vector3> vv;
            public aup ojb;

            /// <summary>
            /// Takes one photo per offset entry, named tag_mode_key.jpg; tag "a", mode "b", key
            /// "front" gives "a_b_front.jpg". The shot uses the player object, 38 and 1024.
            /// </summary>
            internal void ojc()
            {
                FefShotView.Photo(ojb.tag + "_" + ojb.mode + "_" + vv.Key + ".jpg", ojb.at, vv.Value
                    , ojb.p.gameObject, 38f, 1024, FefDevLoop.PhotoDir, false);
            }
        }

        /// <summary>
        /// Case-insensitive bone-name matchers for the name in bn.
        /// </summary>
        private sealed class ava
        {
            public string bn;

            internal bool okc(Transform x) // -> bool
            {
                return x.name.Equals(bn, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Turns underscores into spaces before comparing, so bn "Left_Hand" matches a
            /// transform named "left hand".
            /// </summary>
            internal bool okd(Transform x) // -> bool
            {
                return x.name.Equals(bn.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class avo
        {
            public string[] a;
            public Player p;

            /// <summary>
            /// Matches the drop prefab name against a[1] exactly. Items with no drop prefab never
            /// match, and a[1] is read only after that check.
            /// </summary>
            internal bool okx(ItemDrop.ItemData i) // -> bool
            {
                return i.m_dropPrefab != null && i.m_dropPrefab.name == a[1];
            }
        }

        private sealed class avp
        {
            public string look;

            /// <summary>
            /// Case-insensitive equality against look.
            /// </summary>
            internal bool oky(string k) // -> bool
            {
                return k.Equals(look, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class avq
        {
            public string name;

            /// <summary>
            /// Both predicates use ordinal, case-sensitive equality on PrefabName.
            /// </summary>
            internal bool okz(FefMonsterDef x) // -> bool
            {
                return x.PrefabName == name;
            }

            internal bool ola(FefMonsterDef x) // -> bool
            {
                return x.PrefabName == name;
            }
        }

        /// <summary>
        /// Side photos of a seated character st, aimed at hipsAt.
        /// </summary>
        private sealed class avt
        {
            public string tg;
            public Vector3 hipsAt;
            public Character st;

            /// <summary>
            /// Camera goes 4.2 to the character's right, 0.4 back and 0.3 up. The name is tg
            /// followed directly by "seat_r.jpg", so tg must carry its own separator.
            /// </summary>
            internal void olb()
            {
                FefShotView.Photo(tg + "seat_r.jpg", hipsAt, st.transform.right * 4.2f - st.transform.forward * 0.4f + Vector3.up * 0.3f, st.gameObject, 40f, 900, FefDevLoop.PhotoDir, false);
            }

            /// <summary>
            /// Mirror of olb on the left side, using -right.
            /// </summary>
            internal void olc()
            {
                FefShotView.Photo(tg + "seat_l.jpg", hipsAt, -st.transform.right * 4.2f - st.transform.forward * 0.4f + Vector3.up * 0.3f, st.gameObject, 40f, 900, FefDevLoop.PhotoDir, false);
            }
        }

        private sealed class avu
        {
            public KeyValuePair<string, int> kv;

            /// <summary>
            /// Null-safe exact match of a bone name against kv.Key; the int in kv plays no part
            /// here.
            /// </summary>
            internal bool ole(Transform b) // -> bool
            {
                return b != null && b.name == kv.Key;
            }
        }

        private sealed class avv
        {
            public Transform pt2;
            /// <summary>
            /// A zero vector means no item, and the item angles are then left out of olh.
            /// </summary>
            public Vector3 itemDir;
            public Func<Vector3, string> bf2;
            public avo olf;

            /// <summary>
            /// Components of v along pt2 forward, right and up with two decimals. No culture is
            /// passed, so the current culture sets the decimal mark.
            /// </summary>
            internal string olg(Vector3 v) // -> string
            {
                return "(fwd " + Vector3.Dot(v, pt2.forward).ToString("0.00") + " right " + Vector3.Dot(v, pt2.right).ToString("0.00") + " up " + Vector3.Dot(v, pt2.up).ToString("0.00") + ")";
            }

            /// <summary>
            /// Reports every transform named "RightHand" under the player, inactive ones included.
            /// It uses the parent as the forearm origin and the index and pinky base bones to set
            /// the hand's pointing and thumb-side directions.
            /// </summary>
            internal string olh()
            {
                StringBuilder sb = new StringBuilder();
                foreach (Transform h in olf.p.GetComponentsInChildren<Transform>(true)) {
                    if (h.name != "RightHand") continue;

                    Transform ti = null;
                    Transform pyr = null;
                    Transform arm = h.parent;
                    foreach (Transform x in h.GetComponentsInChildren<Transform>(true)) {
                        if (x.name == "RightHandIndex1") ti = x;
                        if (x.name == "RightHandPinky1") pyr = x;
                    }

                    // A hand without both base bones cannot give those directions, so it is
                    // skipped.
                    if (ti == null || pyr == null) continue;

                    StringBuilder fl = new StringBuilder(" flex");
                    string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
                    foreach (string finger in fingers) {
                        Transform p1 = null, p2 = null, p3 = null;
                        foreach (Transform x in h.GetComponentsInChildren<Transform>(true)) {
                            if (x.name == "RightHand" + finger + "1") p1 = x;
                            if (x.name == "RightHand" + finger + "2") p2 = x;
                            if (x.name == "RightHand" + finger + "3") p3 = x;
                        }

                        // Fingers missing any of their three joints are left out of the flex list.
                        if (p1 == null || p2 == null || p3 == null) continue;

                        // First angle: the proximal segment against the hand's pointing direction.
                        // Second angle: bend between the proximal and middle segments. A straight
                        // finger in line with the hand prints "0/0".
                        Vector3 ext = ((ti.position + pyr.position) * 0.5f - h.position).normalized;  // toward the fingers
                        fl.Append(" ").Append(finger.Substring(0, 2)).Append(" ")
                            .Append(Vector3.Angle(ext, p2.position - p1.position).ToString("0"))
                            .Append("/")
                            .Append(Vector3.Angle(p2.position - p1.position, p3.position - p2.position).ToString("0"))
                            .Append(itemDir.sqrMagnitude > 0.0f ? " to item " + Vector3.Angle(itemDir, p2.position - p1.position).ToString("0") : "");
                    }

                    // When an item direction is set, it is also compared with the pointing,
                    // thumb-side and forearm directions.
                    if (itemDir.sqrMagnitude > 0.0f)
                        fl.Append("; item to pointing " + Vector3.Angle(itemDir, (ti.position + pyr.position) * 0.5f - h.position).ToString("0")
                            + ", item to thumb side " + Vector3.Angle(itemDir, ti.position - pyr.position).ToString("0")
                            + ", item to forearm " + Vector3.Angle(itemDir, h.position - arm.position).ToString("0"));

                    // The label uses the great-grandparent name plus the parent name when a
                    // great-grandparent exists, otherwise just the parent name.
                    sb.Append(" | hand under ").Append(h.parent.parent.parent != null ? h.parent.parent.parent.name + "/../" + h.parent.name : h.parent.name)
                        .Append(h.gameObject.activeInHierarchy ? "" : " [inactive]")
                        .Append(": forearm ").Append(bf2((h.position - arm.position).normalized))
                        .Append(" points ").Append(bf2(((ti.position + pyr.position) * 0.5f - h.position).normalized))
                        .Append(" thumb side ").Append(bf2((ti.position - pyr.position).normalized))
                        .Append(fl.ToString());
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Two-step coroutine that measures body bulk at the chest and thigh and writes lines to
        /// res.
        /// </summary>
        private sealed class awc : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// 0 before the first step, 1 after the frame wait, -1 while running or finished.
            /// </summary>
            private int state;
            private object current;
            public Player p;
            public List<string> res;
            private atf scope;

            public awc(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Nothing is held, so dropping the enumerator midway needs no cleanup.
            /// </summary>
            void IDisposable.Dispose()
            {
            }

            /// <summary>
            /// Step 0 copies p and res into a new atf scope and fails fast with no player. It
            /// applies the rest pose if a FefRaceModelBody is present, then yields
            /// WaitForEndOfFrame so measuring waits for the frame's end. Step 1 measures and ends;
            /// every later call returns false.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                switch (state) {
                    case 0:
                        state = -1;
                        scope = new atf();
                        scope.p = p;
                        scope.res = res;
                        if (scope.p == null) {
                            scope.res.Add("FAIL no local player");
                            return false;
                        }

                        scope.p.GetComponent<FefRaceModelBody>()?.ApplyRestNow();
                        current = new WaitForEndOfFrame();
                        state = 1;
                        return true;

                    case 1:
                        state = -1;
                        VisEquipment v = scope.p.GetComponent<VisEquipment>();
                        scope.bodyR = v != null ? v.m_bodyModel : null;
                        if (scope.bodyR == null) {
                            scope.res.Add("FAIL no body model");
                            return false;
                        }

                        // Prefers an enabled renderer with a mesh whose parent name starts with
                        // "FEF_" and ends with "Body"; otherwise the VisEquipment body model is
                        // used.
                        SkinnedMeshRenderer adopted = scope.p.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                            .FirstOrDefault(r => r != null && r.enabled && r.sharedMesh != null
                                && r.transform.parent != null && r.transform.parent.name.StartsWith("FEF_") && r.transform.parent.name.EndsWith("Body"));
                        scope.bodySmr = adopted != null ? adopted : scope.bodyR;
                        scope.armour = scope.p.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(scope.oha).ToList();
                        scope.bv = FefDevLoop.gmf(scope.bodySmr);

                        scope.res.Add("bulk: body renderer " + scope.bodySmr.name + " " + scope.bv.Count + " verts; armour renderers ["
                            + string.Join(",", scope.armour.Select(r => r.name).ToArray()) + "]");
                        // All three bones are needed: Spine2 for the chest point, and LeftUpLeg
                        // and LeftLeg for the thigh.
                        Transform spine = scope.ogz("Spine2"), th1 = scope.ogz("LeftUpLeg"), sh = scope.ogz("LeftLeg");
                        if (spine == null || th1 == null || sh == null) {
                            scope.res.Add("FAIL bones");
                            return false;
                        }

                        scope.ohb("chest", new Vector3(spine.position.x, spine.position.y, spine.position.z), false, new string[] { "IronArmor", "Chest" });
                        // Thigh point is the midpoint between the upper-leg and lower-leg bone
                        // positions.
                        Vector3 thighWorld = (th1.position + sh.position) * 0.5f;
                        scope.ohb("thigh", thighWorld, true, new string[] { "Legs" });
                        return false;
                }

                return false;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            /// <summary>
            /// Restarting is not supported; create a new instance instead.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        private sealed partial class awg : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Coroutine state, set from the constructor argument.
            /// </summary>
            private int onp;
            private object onq;
            public string[] a;
            public List<string> res;
            private ava onr;
            private CultureInfo ons;
            private GameObject ont;
            private Vector3 onu;
            private float onv;
            private float onw;
            private Vector3 onx;
            private string ony;

            public awg(int state)
            {
                onp = state;
            }

            void IDisposable.Dispose()
            {
            }
        }
    }
}
