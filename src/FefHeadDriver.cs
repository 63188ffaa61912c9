using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Drives head chains so their joints look toward the AI's current target, with an idle
    /// sway and a snap while the character attacks.
    ///
    /// Every joint whose name begins with the prefix and a chain name followed by '_' belongs
    /// to that chain; each chain found gets its own run on the one driver on the bundle root.
    /// Yaw turns about the character's up axis and pitch about its right axis, each joint
    /// taking its share of the total, applied on top of the bind rotation captured on attach.
    /// </summary>
    public class FefHeadDriver : MonoBehaviour
    {
        /// <summary>
        /// One head chain, as the bundle names the joints: Neck1, Neck2, Head for a biped head,
        /// once prefixed.
        /// </summary>
        [Serializable]
        public class Chain
        {
            /// <summary>Prefix the chain's joint names share.</summary>
            public string prefix = "";
            /// <summary>Joint names after the prefix, root first, the last being the head.</summary>
            public string[] joints = new string[] { "Neck1", "Neck2", "Head" };
            /// <summary>Each joint's share of the sway and snap swing.</summary>
            public float[] share = new float[] { 0.3f, 0.3f, 0.4f };
            /// <summary>Maximum look angle toward the target.</summary>
            public float lookDeg = 35f;
            /// <summary>Sway yaw amplitude about the character's up axis.</summary>
            public float swayDeg = 7f;
            /// <summary>Sway pitch amplitude about the character's right axis.</summary>
            public float swayPitchDeg = 4f;
            /// <summary>Pitch added at full attack snap.</summary>
            public float snapPitchDeg = 22f;
            /// <summary>Rest pitch about the character's right axis.</summary>
            public float restPitchDeg = 0f;
            /// <summary>Sway frequency in Hz.</summary>
            public float swayHz = 0.3f;
            /// <summary>How fast the look chases the target, per second.</summary>
            public float lookSpeed = 4f;
            /// <summary>Seconds for the attack snap to reach full (fade-in).</summary>
            public float snapIn = 0.12f;
            /// <summary>Seconds for the attack snap to release (fade-out).</summary>
            public float snapOut = 0.5f;
            /// <summary>Sway phase per chain so several chains do not move as one.</summary>
            public float phase;
            /// <summary>Yaw added at full attack snap.</summary>
            public float snapYawDeg = 24f;
        }

        [Serializable]
        public class Table
        {
            public Chain[] chains = new Chain[0];
        }

        public const string Prefix = "FefXHead";

        private Character m_char;
        private BaseAI m_ai;
        private bool m_wasAttacking;
        private bool m_forced;
        readonly List<Run> m_runs = new List<Run>();

        private class Run
        {
            public Chain C;
            public Transform[] T;
            public Quaternion[] Bind;
            public float Look;
            public float Snap;
            public bool Rising;
        }

        /// <summary>
        /// Puts the driver on the bundle root and wires one run per chain prefix found among
        /// the live joints, using the table's settings for a prefix or defaults when it has none.
        /// </summary>
        /// <returns>Chains wired.</returns>
        public static int Attach(GameObject root, Dictionary<string, Transform> live, string tableJson,
                                 out string note)
        {
            note = "";
            // A chain's key is the joint name up to and including its first '_', so
            // "FefXHeadA_Neck1" gives "FefXHeadA_". Table prefixes must match it exactly, trailing
            // '_' included.
            var found = live.Keys.Where(k => k.StartsWith(Prefix) && k.Contains("_"))
                            .Select(k => k.Substring(0, k.IndexOf('_') + 1)).Distinct().ToList();
            if (found.Count == 0)
                return 0;

            Table table = null;
            if (!string.IsNullOrEmpty(tableJson))
            {
                try
                {
                    table = new Table { chains = SplitObjects(tableJson).Select(o =>
                        JsonUtility.FromJson<Chain>(o)).Where(x => x != null).ToArray() };
                }
                catch (Exception ex)
                {
                    // The table stays null here, so every chain found takes defaults.
                    note = "table unreadable (" + ex.Message + "), defaults; ";
                }
            }
            else
            {
                note = "no drive table in the bundle, defaults; ";
            }

            // Reuses a driver already on the root and clears its runs, so attaching again replaces
            // chains instead of adding duplicates.
            var d = root.GetComponent<FefHeadDriver>() ?? root.AddComponent<FefHeadDriver>();
            d.m_runs.Clear();
            int phaseIx = 0;
            foreach (var prefix in found)
            {
                var chain = table?.chains?.FirstOrDefault(x => x.prefix == prefix);
                if (chain == null)
                {
                    note += prefix + " default (table has " +
                            (table?.chains == null ? "none" : string.Join(",", table.chains.Select(x => x.prefix))) + "); ";
                    // Default phases step 2.1 radians per wired chain. phaseIx grows only after a
                    // chain is wired, so skipped chains take no step.
                    chain = new Chain { prefix = prefix, phase = phaseIx * 2.1f };
                }
                var t = chain.joints.Select(j => live.TryGetValue(prefix + j, out var v) ? v : null).ToArray();
                // A chain with any joint absent is left out whole rather than driven in part.
                if (t.Any(x => x == null))
                {
                    note += prefix + " missing a joint; ";
                    continue;
                }
                // Absent or mismatched shares become an equal split, 1/3 each for three joints,
                // and this rewrites the table's Chain as well.
                if (chain.share == null || chain.share.Length != t.Length)
                    chain.share = Enumerable.Repeat(1f / t.Length, t.Length).ToArray();
                d.m_runs.Add(new Run { C = chain, T = t, Bind = t.Select(x => x.localRotation).ToArray() });
                phaseIx++;
            }
            note += string.Join(" ", d.m_runs.Select(r => r.C.prefix.TrimEnd('_')));
            return d.m_runs.Count;
        }

        /// <summary>
        /// Elements of the "chains" array, each returned as its own JSON object text.
        /// </summary>
        internal static List<string> SplitObjects(string json)
        {
            var rs = new List<string>();
            int i = json.IndexOf("\"chains\"", StringComparison.Ordinal);
            if (i < 0)
                return rs;
            i = json.IndexOf('[', i);
            if (i < 0)
                return rs;
            int depth = 0, start = -1;
            bool inStr = false;
            // Only objects directly in the array are collected: braces inside strings are ignored
            // and nested objects stay in their parent's text. Scanning stops at the array's
            // closing ']', and an unclosed object is dropped.
            for (int p = i + 1; p < json.Length; p++)
            {
                char ch = json[p];
                if (inStr)
                {
                    // Skips the escaped character so \" does not end the string.
                    if (ch == '\\') p++;
                    else if (ch == '"') inStr = false;
                    continue;
                }
                if (ch == '"')
                {
                    inStr = true;
                    continue;
                }
                if (ch == '{')
                {
                    if (depth++ == 0) start = p;
                }
                else if (ch == '}')
                {
                    if (--depth == 0 && start >= 0)
                    {
                        rs.Add(json.Substring(start, p - start + 1));
                        start = -1;
                    }
                }
                else if (ch == ']' && depth == 0)
                    break;
            }
            return rs;
        }

        // forces an attack snap until every run has reached full
        public void TriggerSnap()
        {
            // Snap must be above zero for the ramp branch to engage, and m_forced keeps the driver
            // attacking until LateUpdate sees every run has reached full.
            m_forced = true;
            foreach (var r in m_runs)
            {
                r.Snap = Mathf.Max(r.Snap, 0.001f);
                r.Rising = true;
            }
        }

        public string Describe() =>
            string.Join("; ", m_runs.Select(r => r.C.prefix.TrimEnd('_') + " look " + r.Look.ToString("0.#") +
                " snap " + r.Snap.ToString("0.##") + " rest " + r.C.restPitchDeg.ToString("0.#") +
                " snapP " + r.C.snapPitchDeg.ToString("0.#") +
                " head turn " + Quaternion.Angle(r.T[r.T.Length - 1].localRotation, r.Bind[r.T.Length - 1])
                    .ToString("0.#")));


        void Start()
        {
            // Without a Character the driver's own transform gives the axes. Without a BaseAI
            // there is no target, and only sway and snap apply.
            m_char = GetComponentInParent<Character>();
            m_ai = GetComponentInParent<BaseAI>();
        }

        void LateUpdate()
        {
            if (m_runs.Count == 0)
                return;

            float dt = Time.deltaTime;
            float now = Time.time;
            var frame = m_char != null ? m_char.transform : transform;
            var up = frame.up;
            var rt = frame.right;
            var fwd = frame.forward;

            float turn = 0f;
            var tgt = m_ai != null ? m_ai.GetTargetCreature() : null;
            if (tgt != null)
            {
                // The target direction is flattened onto the character's horizontal plane so
                // height difference adds no yaw. Within 0.1 m the turn stays 0.
                var to = Vector3.ProjectOnPlane(tgt.transform.position - frame.position, up);
                if (to.sqrMagnitude > 0.01f)
                    turn = Vector3.SignedAngle(fwd, to, up);
            }

            bool attacking = (m_char != null && m_char.InAttack()) || m_forced;
            // Tested against the ramp state from the previous frame, before this frame's ramp.
            if (m_forced && m_runs.All(r => !r.Rising))
                m_forced = false;
            // Rising edge only, so the snap is started once per attack rather than every frame of
            // it.
            bool edge = attacking && !m_wasAttacking;
            m_wasAttacking = attacking;

            foreach (var rn in m_runs)
            {
                var c = rn.C;
                // Clamps first, then closes 1 - exp(-lookSpeed*dt) of the gap, so the rate does
                // not depend on frame rate: lookSpeed 4 at 60 fps closes about 6.4% per frame.
                rn.Look = Mathf.Lerp(rn.Look, Mathf.Clamp(turn, -c.lookDeg, c.lookDeg), 1f - Mathf.Exp(-c.lookSpeed * dt));

                if (edge)
                {
                    rn.Snap = Mathf.Max(rn.Snap, 0.001f);
                    rn.Rising = true;
                }
                // The ramp runs only while Snap is above zero and still rising. On reaching 1 it
                // falls to the release branch, even mid-attack. With snapIn 0.12 and snapOut 0.5
                // it fills in 0.12 s and empties in 0.5 s, and the 0.01 s floor keeps the division
                // finite.
                if (attacking && rn.Rising && rn.Snap > 0f)
                {
                    rn.Snap = Mathf.Min(1f, rn.Snap + dt / Mathf.Max(c.snapIn, .01f));
                    rn.Rising = rn.Snap < 1f;
                }
                else
                    rn.Snap = Mathf.Max(0f, rn.Snap - dt / Mathf.Max(c.snapOut, .01f));

                // Pitch uses 0.7 times the yaw frequency and a 1.3 rad offset so the two sways do
                // not move together.
                float w = 2f * Mathf.PI * c.swayHz * now + c.phase;
                float yaw = rn.Look + c.swayDeg * Mathf.Sin(w) + c.snapYawDeg * rn.Snap;
                float pitch = c.restPitchDeg + c.swayPitchDeg * Mathf.Sin(0.7f * w + 1.3f) +
                              c.snapPitchDeg * rn.Snap;

                for (int i = 0; i < rn.T.Length; i++)
                {
                    var t = rn.T[i];
                    if (t == null) continue;
                    // Shares split the total angle: yaw 20° with shares 0.3, 0.3 and 0.4 gives 6°,
                    // 6° and 8°.
                    float ang = c.share[i];
                    var rot = Quaternion.AngleAxis(yaw * ang, up) * Quaternion.AngleAxis(pitch * ang, rt);
                    // Sets world rotation from the parent's current rotation and the bind pose,
                    // replacing whatever the animation gave this joint. Joints run root first, so
                    // when they are parented in that order each parent already carries this
                    // frame's offset and the turns add up along the chain.
                    t.rotation = rot * (t.parent.rotation * rn.Bind[i]);
                }
            }
        }
    }
}
