/*
 * Gives creatures that carry FefFolkLook a dressed humanoid body taken from their FefFolkBody
 * look, and overlays baked flight poses on them. FefFolkLook writes model, colors, equipment and
 * the race key on the owning peer, then refreshes visuals, the animator, the race look and bone
 * scales, and does all of this again whenever FefFolkBody.Version moves. Harmony patches dress
 * ragdolls the same way, rig folk prefabs after Customize, and make the generic parts and model
 * passes report false for them. FefFolkFlyClips reads a JSON pose table once per Bundle/Asset pair
 * and, after animation each frame, steps through takeoff, fly, land and ground phases, blending
 * the clip pose in and out by Weight.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    public class FefFolkLook : MonoBehaviour
    {
        public string Id;
        private Humanoid m_hum;
        private VisEquipment m_vis;
        private ZNetView m_nview;
        private Animator m_anim;
        private FairyRaceLooks m_looks;
        /// <summary>
        /// Holds the FefFolkBody.Version last applied; it stays -1 until Apply gets past its early
        /// return, so a look that is missing or a net view that is invalid is tried again every
        /// frame.
        /// </summary>
        private int m_applied = -1;
        /// <summary>
        /// Pairs of bone and uniform scale, rebuilt by each Apply and written in every LateUpdate
        /// so they override what the animator set.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Transform, float>> m_bones = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Transform, float>>();

        private void Awake()
        {
            m_hum = GetComponent<Humanoid>();
            m_vis = GetComponent<VisEquipment>();
            m_nview = GetComponent<ZNetView>();
            // A FairyRaceLooks is added when absent so the reflected UpdateNpc in Apply always has
            // a target.
            m_looks = GetComponent<FairyRaceLooks>() ?? gameObject.AddComponent<FairyRaceLooks>();
            try { Apply(); } catch (Exception e) { Jotunn.Logger.LogWarning("Folk: look of " + Id + ": " + e.Message); }
        }

        private void Update()
        {
            FefFolkBody.Poll();
            // On failure m_applied is still set to the new version, so a broken look logs once and
            // is not retried until the version moves again.
            if (m_applied != FefFolkBody.Version) { try { Apply(); } catch (Exception e) { m_applied = FefFolkBody.Version; Jotunn.Logger.LogWarning("Folk: look of " + Id + ": " + e.Message); } }
        }

        /// <summary>
        /// Resolved once by name; when no such method exists it is null and Apply skips the
        /// race-look refresh.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_updateNpc = AccessTools.Method(typeof(FairyRaceLooks), "UpdateNpc");

        /// <summary>
        /// Hashes each item name of the look onto the equipment slots. Live bodies get a left-hand
        /// item only when one is named; ragdolls never get one but do get model and colors here,
        /// because Apply sets those only on the live body's VisEquipment.
        /// </summary>
        internal static void Dress(VisEquipment vis, FefFolkBody.Look l, bool ragdoll)
        {
            vis.SetHairItem(FefFolkBody.Hash(l.Hair));
            vis.SetBeardItem(FefFolkBody.Hash(l.Beard));
            vis.SetChestItem(FefFolkBody.Hash(l.Chest));
            vis.SetLegItem(FefFolkBody.Hash(l.Legs));
            vis.SetHelmetItem(FefFolkBody.Hash(l.Helmet));
            vis.SetShoulderItem(FefFolkBody.Hash(l.Cape), 0, 1);
            vis.SetUtilityItem(FefFolkBody.Hash(l.Utility));
            if (!ragdoll && !string.IsNullOrEmpty(l.Left)) vis.SetLeftItem(FefFolkBody.Hash(l.Left), 0, 1);
            if (ragdoll) { vis.SetModel(l.Female ? 1 : 0); vis.SetSkinColor(l.Skin); vis.SetHairColor(l.HairColor); }
        }

        /// <summary>
        /// Order matters: equipment is set, visuals rebuilt, the animator evaluated, the race look
        /// refreshed, and only then are bones looked up, so the scaled bones belong to the rebuilt
        /// skeleton.
        /// </summary>
        private void Apply()
        {
            var me = FefFolkBody.Get(Id);
            if (me == null || m_nview == null || !m_nview.IsValid()) return;
            m_applied = FefFolkBody.Version;
            if (m_nview.IsOwner())
            {
                // Only the owner writes the ZDO; a race of null is stored as an empty string,
                // which overwrites any earlier value.
                m_nview.GetZDO().Set(FairyRaceLooks.ZdoRaceKey, FefFolkBody.RaceOf(Id) ?? "");
                if (m_vis != null)
                {
                    m_vis.SetModel(me.Female ? 1 : 0);
                    m_vis.SetSkinColor(me.Skin);
                    m_vis.SetHairColor(me.HairColor);
                    Dress(m_vis, me, false);
                }
            }
            if (m_vis != null)
            {
                // Forces the equipment set above to be built now, not on VisEquipment's own
                // schedule.
                try { m_vis.UpdateVisuals(); }
                catch { }
            }
            try
            {
                var src = GetComponentInChildren<Animator>();
                if (src != null && src.isActiveAndEnabled && src.runtimeAnimatorController != null)
                {
                    // Animator.Update(0) evaluates the current pose without advancing time; the
                    // CharacterAnimEvent is disabled for that call and restored in finally, even
                    // if the update throws.
                    var ev = src.GetComponent<CharacterAnimEvent>();
                    bool wasEnabled = ev != null && ev.enabled;
                    if (wasEnabled) ev.enabled = false;
                    try { src.Update(0f); } finally { if (wasEnabled) ev.enabled = true; }
                }
            }
            catch { }
            if (m_looks != null && s_updateNpc != null)
            {
                // Exceptions from Invoke come wrapped, so the inner one's message is logged when
                // present.
                try { s_updateNpc.Invoke(m_looks, null); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Folk: race look of " + Id + ": " + (e.InnerException ?? e).Message); }
            }
            // Bone names are searched under the current animator with Utils.FindChild; names not
            // found are skipped without a warning.
            m_anim = GetComponentInChildren<Animator>();
            m_bones.Clear();
            if (m_anim != null)
            {
                foreach (var kv in me.Bones)
                {
                    var b = Utils.FindChild(m_anim.transform, kv.Key);
                    if (b != null) m_bones.Add(new System.Collections.Generic.KeyValuePair<Transform, float>(b, kv.Value));
                }
            }
        }

        /// <summary>
        /// The animator speed follows the look's Anim rate, or 1 with no look, but is left alone
        /// during an attack; the 0.01 tolerance keeps it from being rewritten every frame. Example:
        /// Anim 0.8 and speed 1 gives speed 0.8.
        /// </summary>
        private void LateUpdate()
        {
            for (int i = 0; i < m_bones.Count; i++)
                if (m_bones[i].Key != null) m_bones[i].Key.localScale = Vector3.one * m_bones[i].Value;
            if (m_anim != null)
            {
                var fl = FefFolkBody.Get(Id);
                float rate = fl != null ? fl.Anim : 1f;
                if (m_hum != null && !m_hum.InAttack() && Mathf.Abs(m_anim.speed - rate) > 0.01f) m_anim.speed = rate;
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
    public static class FefFolkLook_Vis_Patch
    {
        /// <summary>
        /// Runs after every SetupVisEquipment, ragdolls included, so they wear the same look; it
        /// does nothing without a body model, and a failure in Dress is swallowed.
        /// </summary>
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (visEq == null) return;
            var look = __instance.GetComponent<FefFolkLook>();
            if (look == null) return;
            var l = FefFolkBody.Get(look.Id);
            if (l == null || visEq.m_bodyModel == null) return;
            try { FefFolkLook.Dress(visEq, l, isRagdoll); }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(FefBestiary), "RegisterCreatures")]
    public static class FefFolkBody_Register_Patch
    {
        private static void Prefix()
        {
            // Prepare runs only while the bestiary has not registered yet.
            try { if (!FefBestiary.Registered) FefFolkBody.Prepare(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Folk: prepare: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(FefBestiary), "Customize")]
    public static class FefFolkBody_Customize_Patch
    {
        private static void Postfix(GameObject prefab, FefMonsterDef d)
        {
            // Rig is applied only to prefabs carrying FefFolkLook, after the general
            // customization.
            if (prefab != null && d != null && prefab.GetComponent<FefFolkLook>() != null) FefFolkBody.Rig(prefab, d);
        }
    }

    [HarmonyPatch(typeof(FefCreatureParts), "Apply")]
    public static class FefFolkBody_Parts_Patch
    {
        /// <summary>
        /// Returning false skips the original Apply and hands back false through __result for folk
        /// prefabs; every other prefab runs the original.
        /// </summary>
        private static bool Prefix(GameObject prefab, ref bool __result)
        {
            if (prefab == null || prefab.GetComponent<FefFolkLook>() == null) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(FefCreatureModels), "Apply")]
    public static class FefFolkBody_Models_Patch
    {
        /// <summary>
        /// Same skip for the model pass: folk prefabs get no generic model, and the call reports
        /// false.
        /// </summary>
        private static bool Prefix(GameObject prefab, ref bool __result)
        {
            if (prefab == null || prefab.GetComponent<FefFolkLook>() == null) return true;
            __result = false;
            return false;
        }
    }

    // ---------------------------------------------------------- the three-phase clip overlay

    [DefaultExecutionOrder(1100)]
    public class FefFolkFlyClips : MonoBehaviour
    {
        /// <summary>
        /// FefFolkFlyClips is ordered at 1100, so its LateUpdate runs after scripts of default
        /// order. Asset and Bundle name the TextAsset holding the pose table; they are also its
        /// cache key.
        /// </summary>
        public string Asset;
        public string Bundle;
        /// <summary>
        /// Acts as cycles per second: ClipT gains dt × FlyHz × clip length, so with a 1.2 s clip
        /// and FlyHz 1 one full cycle takes a second.
        /// </summary>
        public float FlyHz = 1.0f;     // how far the flying cycle advances against flight time.
        /// <summary>
        /// While still airborne, the land clip runs up to this time and is held there until ground
        /// contact.
        /// </summary>
        public float LandHoldS = 0.5f;
        /// <summary>
        /// Seconds Weight takes to go from 0 to 1 or back, floored at 0.05.
        /// </summary>
        public float BlendS = 0.2f;

        public string Phase = "ground"; // takeoff | fly | land | ground.
        public float ClipT;
        public float Weight;
        public float SpineLeanDeg; // hips to chest against body-up.
        public string LoadNote = "";

        [System.Serializable]
        public class PoseClip
        {
            /// <summary>
            /// One clip unpacked: q holds n frames × bones × 4 floats read as x, y, z, w; hip holds
            /// n × 3 offsets in character space.
            /// </summary>
            public string name;
            public float length;
            public int n;
            public float[] q;
            public float[] hip;
        }

        [System.Serializable]
        public class PoseClipSet
        {
            /// <summary>
            /// JSON layout: names, lengths and counts run in parallel, one entry per clip, and q
            /// and hip are all clips' frames back to back; fps is not read here.
            /// </summary>
            public int fps;
            public string[] bones;
            public string[] names;
            public float[] lengths;
            public int[] counts;
            public float[] q;   // per clip: frames x bone, consecutive.
            public float[] hip;
            [System.NonSerialized] public PoseClip[] clips;   // unpacked in Load, once.
        }

        private PoseClipSet m_set;
        private Transform[] m_b;
        private Transform m_hips, m_spine2;
        private Character m_ch;
        private bool m_was, m_tried;
        private PoseClip m_cur;                // clip for the current phase.
        /// <summary>
        /// Shared by all instances and keyed by Bundle/Asset; a failed load is stored as null so it
        /// is not read again.
        /// </summary>
        private readonly static System.Collections.Generic.Dictionary<string, PoseClipSet> s_sets = new System.Collections.Generic.Dictionary<string, PoseClipSet>();

        /// <summary>
        /// Cuts the flat arrays into clips in order. Example: 20 bones and counts [10, 30] give
        /// clip 0 q[0..800) and hip[0..30), clip 1 q[800..3200) and hip[30..120). The walk stops at
        /// the first clip with a count below 1 or too little data, keeping the clips before it, and
        /// then drops the flat arrays.
        /// </summary>
        private static void Unpack(PoseClipSet s)
        {
            if (s == null || s.bones == null || s.names == null || s.lengths == null || s.counts == null || s.q == null || s.hip == null) return;
            int nb = s.bones.Length;
            int qi = 0, hi = 0;
            var list = new System.Collections.Generic.List<PoseClip>();
            for (int i = 0; i < s.names.Length && i < s.lengths.Length && i < s.counts.Length; i++)
            {
                int n = s.counts[i];
                if (n < 1 || qi + n * nb * 4 > s.q.Length || hi + n * 3 > s.hip.Length) break;
                var c = new PoseClip { name = s.names[i], length = s.lengths[i], n = n,
                    q = new float[n * nb * 4], hip = new float[n * 3] };
                System.Array.Copy(s.q, qi, c.q, 0, c.q.Length);
                System.Array.Copy(s.hip, hi, c.hip, 0, c.hip.Length);
                qi += c.q.Length; hi += c.hip.Length;
                list.Add(c);
            }
            s.clips = list.ToArray();
            s.q = null; s.hip = null;
        }

        public bool Loaded { get { Load(); return m_set != null; } }

        /// <summary>
        /// Runs once per component (m_tried), maps table bone names to live transforms and records
        /// each bone's bind rotation.
        /// </summary>
        private void Load()
        {
            if (m_tried) return;
            m_tried = true;
            m_ch = GetComponent<Character>();
            string key = Bundle + "/" + Asset;
            if (!s_sets.TryGetValue(key, out m_set))
            {
                var ta = FefBundles.Find<TextAsset>(Asset, Bundle);
                if (ta == null) LoadNote = "no TextAsset " + Asset + " in " + Bundle;
                else
                {
                    try { m_set = JsonUtility.FromJson<PoseClipSet>(ta.text); Unpack(m_set); }
                    catch (Exception e) { LoadNote = "bad table: " + e.Message; }
                    // A table without bones or with no clips is treated as missing.
                    if (m_set != null && (m_set.bones == null || m_set.clips == null || m_set.clips.Length == 0)) { m_set = null; LoadNote = "empty table"; }
                }
                s_sets[key] = m_set;   // a missing or broken table is not kept re-reading every frame.
            }
            if (m_set == null) { if (LoadNote == "") LoadNote = "table missing"; Jotunn.Logger.LogWarning("FlyClips " + name + ": " + LoadNote); return; }
            var all = GetComponentsInChildren<Transform>(true);
            m_b = new Transform[m_set.bones.Length];
            int hit = 0;
            for (int i = 0; i < m_b.Length; i++)
            {
                // The first transform with a matching name wins; inactive children are included.
                foreach (var t in all) if (t.name == m_set.bones[i]) { m_b[i] = t; hit++; break; }
                if (m_set.bones[i] == "Hips") m_hips = m_b[i];
                if (m_set.bones[i] == "Spine2") m_spine2 = m_b[i];
            }
            m_anim = new Quaternion[m_b.Length];
            m_bind = new Quaternion[m_b.Length];
            var bound = new bool[m_b.Length];
            int binds = 0;
            // the body mesh first, so its bind pose is the one taken for a shared bone.
            var smrs = new System.Collections.Generic.List<SkinnedMeshRenderer>(GetComponentsInChildren<SkinnedMeshRenderer>(true));
            smrs.Sort((x, y) => (x.name == "body" ? 0 : 1).CompareTo(y.name == "body" ? 0 : 1));
            foreach (var smr in smrs)
            {
                var mesh = smr.sharedMesh;
                if (mesh == null) continue;
                var poses = mesh.bindposes;
                var bones = smr.bones;
                for (int j = 0; j < bones.Length && j < poses.Length; j++)
                {
                    int k = System.Array.IndexOf(m_b, bones[j]);
                    if (bones[j] == null || k < 0 || bound[k]) continue;
                    // The bone's world matrix at bind time is the mesh's localToWorld times the
                    // inverse bind pose; its forward and up columns give a rotation stored
                    // relative to the root, which Apply multiplies back in.
                    var m = smr.transform.localToWorldMatrix * poses[j].inverse;
                    m_bind[k] = Quaternion.Inverse(transform.rotation) * Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
                    bound[k] = true;
                    binds++;
                }
            }
            // Bones with no bind pose are dropped, so Apply leaves them to the animator.
            for (int i = 0; i < m_b.Length; i++) if (!bound[i]) m_b[i] = null;
            m_binds = binds;
            Jotunn.Logger.LogInfo("FlyClips " + name + ": table " + Asset + " loaded, "
                + m_set.clips.Length + " clips, " + hit + "/" + m_b.Length + " bones on the live skeleton, "
                + m_binds + " with a bind pose");
            // Hips is needed for the hip offset in Apply; without it the set is dropped for this
            // instance only, while the cache keeps it.
            if (m_hips == null) { m_set = null; LoadNote = "no Hips on the live skeleton"; }
        }

        private PoseClip Clip(string n)
        {
            // Linear search by name; null when the table has no such clip.
            if (m_set != null) foreach (var c in m_set.clips) if (c.name == n) return c;
            return null;
        }

        private void Enter(string phase, string clip)
        {
            Phase = phase;
            ClipT = 0f;
            // A null clip leaves m_cur as it was, so ground keeps the land clip.
            if (clip != null) m_cur = Clip(clip);
            Jotunn.Logger.LogInfo("FlyClips " + name + ": phase " + phase
                + (clip != null ? " (clip " + clip + (m_cur == null ? " MISSING" : " " + m_cur.length.ToString("0.00") + " s") + ")" : ""));
        }

        public int Binds { get { return m_binds; } }

        public static bool Flaring(Character ch)
        {
            var f = ch != null ? ch.GetComponent<FefFolkFlyClips>() : null;
            // True only while landing is under way and the character is still in the air.
            return f != null && f.m_set != null && f.Phase == "land" && !ch.IsOnGround();
        }

        private Quaternion[] m_anim, m_bind;
        private int m_binds;

        // 0 off; 1 update-when-offscreen on; 2 local bounds held wide.
        public static int DevBoundsMode;
        /// <summary>
        /// Filled on first use by the dev bounds modes and not refreshed afterwards.
        /// </summary>
        private SkinnedMeshRenderer[] m_smrs;

        private void LateUpdate()
        {
            Load();
            if (m_set == null || m_ch == null) return;
            bool fly = m_ch.IsFlying();
            float dt = Time.deltaTime;
            // A change in flying starts takeoff or land; landing during takeoff goes straight to
            // land.
            if (fly && !m_was) Enter("takeoff", "TakeOff");
            else if (!fly && m_was) Enter("land", "Land");
            m_was = fly;

            if (Phase == "takeoff")
            {
                ClipT += dt;
                // Takeoff plays once and then hands over to the looping fly clip, at once if
                // TakeOff is missing.
                if (m_cur == null || ClipT >= m_cur.length) Enter("fly", "Fly");
            }
            else if (Phase == "fly")
            {
                ClipT += dt * FlyHz * (m_cur != null ? m_cur.length : 1f);
                if (m_cur != null && ClipT >= m_cur.length) ClipT -= m_cur.length;
            }
            else if (Phase == "land")
            {
                if (m_cur == null) { Phase = "ground"; }
                else
                {
                    bool gnd = m_ch.IsOnGround();
                    // Example with LandHoldS 0.5 and a 1 s land clip: in the air ClipT stops at
                    // 0.5; after touchdown it runs 0.5 to 1 and then switches to ground.
                    if (ClipT < LandHoldS || gnd) ClipT += dt;
                    if (!gnd) ClipT = Mathf.Min(ClipT, LandHoldS);
                    if (ClipT >= m_cur.length) { ClipT = m_cur.length; Enter("ground", null); }
                }
            }
            // With BlendS 0.2 the weight crosses 0 to 1 in 0.2 s; ground blends toward 0.
            Weight = Mathf.MoveTowards(Weight, Phase == "ground" ? 0f : 1f, dt / Mathf.Max(0.05f, BlendS));

            SpineLeanDeg = 0f;
            if (DevBoundsMode != 0)
            {
                if (m_smrs == null) m_smrs = GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (var smr in m_smrs)
                {
                    if (smr == null) continue;
                    if (DevBoundsMode == 1) smr.updateWhenOffscreen = true;
                    else if (DevBoundsMode == 2) smr.localBounds = new Bounds(Vector3.zero, Vector3.one * 8f);
                }
            }
            if (Weight <= 0f || m_cur == null) return;
            // SmoothStep eases the blend at both ends.
            Apply(m_cur, Mathf.Clamp(ClipT, 0f, m_cur.length), Mathf.SmoothStep(0f, 1f, Weight));
            if (m_spine2 != null && m_hips != null)
            {
                var d = m_spine2.position - m_hips.position;
                // Measured after the pose is applied, signed about the character's right axis.
                SpineLeanDeg = Vector3.SignedAngle(Vector3.up, d, transform.right);
            }
        }

        /// <summary>
        /// Samples the clip between two frames. Example: length 1, n 31, t 0.5 gives x 15, f0 15,
        /// f1 16, a 0; at t = length both frames are the last. World rotations are written in table
        /// order, so a parent listed after its child would turn the child with it.
        /// </summary>
        private void Apply(PoseClip c, float t, float w)
        {
            int nb = m_b.Length;
            float x = c.length > 0f ? t / c.length * (c.n - 1) : 0f;
            int f0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, c.n - 1);
            int f1 = Mathf.Min(f0 + 1, c.n - 1);
            float a = x - f0;
            var root = transform.rotation;
            for (int i = 0; i < nb; i++)
                if (m_b[i] != null) m_anim[i] = m_b[i].localRotation;
            for (int i = 0; i < nb; i++)
            {
                var tr = m_b[i];
                if (tr == null) continue;
                int s0 = (f0 * nb + i) * 4, s1 = (f1 * nb + i) * 4;
                var rel = Quaternion.Slerp(new Quaternion(c.q[s0], c.q[s0 + 1], c.q[s0 + 2], c.q[s0 + 3]),
                    new Quaternion(c.q[s1], c.q[s1 + 1], c.q[s1 + 2], c.q[s1 + 3]), a);
                tr.rotation = root * rel * m_bind[i];
                if (w < 1f) tr.localRotation = Quaternion.Slerp(m_anim[i], tr.localRotation, w);
            }
            var C = Vector3.Lerp(new Vector3(c.hip[f0 * 3], c.hip[f0 * 3 + 1], c.hip[f0 * 3 + 2]),
                new Vector3(c.hip[f1 * 3], c.hip[f1 * 3 + 1], c.hip[f1 * 3 + 2]), a);
            // The hip offset is added on top of the animated position, scaled by the blend weight.
            m_hips.position += transform.TransformVector(C) * w;
        }

        public string Status()
        {
            // Invariant culture keeps the decimal point fixed in the status text.
            return "flyclips " + (m_set == null ? "NOT LOADED (" + LoadNote + ")"
                : "phase " + Phase + " t " + ClipT.ToString("0.00", CultureInfo.InvariantCulture)
                  + " weight " + Weight.ToString("0.00", CultureInfo.InvariantCulture)
                  + " spine lean " + SpineLeanDeg.ToString("0", CultureInfo.InvariantCulture) + " deg");
        }
    }
}
