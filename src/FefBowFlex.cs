/*
 * Deforms a private copy of the bow or crossbow mesh so it follows the draw. On Start each vertex
 * is tagged by submesh as string, prod or bolt. Every LateUpdate works out a target value, from
 * Forced, from whether the crossbow is loaded, or from the animator's draw percentage, and eases
 * toward it. Each bend is computed fresh from the untouched base vertices. The first time a bow is
 * drawn past 0.8, it checks which side of the drawing hand the string is on; if it is wrong, it
 * turns the bow over and stores that in a static flag for bows equipped later. A Harmony postfix
 * also clears the done-animation on queued reloads of the hand crossbow.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Bends the weapon mesh: the bow's string is drawn back and its limbs follow
    /// as it is drawn; the crossbow's string is cocked and its bolt shown once loaded.
    /// Runs in LateUpdate on a private copy of the mesh.</summary>
    public class FefBowFlex : MonoBehaviour
    {
        public bool Crossbow;
        /// <summary>
        /// A negative or out-of-range index leaves no vertices tagged for that part.
        /// </summary>
        public int StringSub = -1, ProdSub = -1, BoltSub = -1;
        public string DrawState = "";
        /// <summary>
        /// Bends counts the times the mesh was rewritten; StringVerts counts the vertices tagged as
        /// string.
        /// </summary>
        public int Bends, StringVerts;
        /// <summary>Set once a drawn string was found on the far side of the drawing hand;
        /// bows equipped later are turned over from the start.</summary>
        public static bool StringFlipped;
        /// <summary>
        /// m_checked makes the string-side check run at most once for each component.
        /// </summary>
        bool m_checked, m_flipped;
        public bool Flipped { get { return m_flipped; } }
        public static string StringCheck = "";

        Character m_char;
        Mesh m_mesh;
        /// <summary>
        /// Every bend starts again from m_base and writes into m_work, so the deformations never
        /// pile up.
        /// </summary>
        Vector3[] m_base, m_work;
        /// <summary>
        /// A vertex shared by two submeshes keeps the last tag it was given: bolt over prod over
        /// string, in the order Mark is called.
        /// </summary>
        byte[] m_part;
        float m_value;
        /// <summary>
        /// Shown stays -1 until the first bend. A Forced value of 0 or more replaces the target
        /// and, with a rate of 1000, is reached almost at once.
        /// </summary>
        public float Shown = -1f, Forced = -1f;
        bool m_ready;
        static readonly int s_drawPercent = UnityEngine.Animator.StringToHash("drawpercent");
        /// <summary>
        /// L is the distance along y at which a vertex counts fully as a limb tip; StringZ is the z
        /// of the string at rest.
        /// </summary>
        const float L = 0.85f, StringZ = -0.11f;

        void Start()
        {
            m_char = GetComponentInParent<Character>();
            if (m_char == null) { enabled = false; return; }
            var mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) { enabled = false; return; }
            // Working on a copy leaves the shared asset used by other weapons untouched; the copy
            // is destroyed in OnDestroy.
            m_mesh = UnityEngine.Object.Instantiate(mf.sharedMesh);
            m_mesh.name = mf.sharedMesh.name + "_flex";
            m_mesh.MarkDynamic();
            mf.sharedMesh = m_mesh;
            m_base = m_mesh.vertices;
            m_work = new Vector3[m_base.Length];
            m_part = new byte[m_base.Length];
            Mark(StringSub, 1);
            Mark(ProdSub, 2);
            Mark(BoltSub, 3);
            foreach (var part in m_part) if (part == 1) StringVerts++;
            m_value = Crossbow ? 1f : 0f;
            m_ready = true;
            // The bow is turned over before its first bend, and only when it sits in the left-hand
            // attach point.
            if (!Crossbow && StringFlipped && InBowHand()) Flip();
            Apply(Target(), true);
        }

        void OnDestroy() { if (m_mesh != null) UnityEngine.Object.Destroy(m_mesh); }

        void Mark(int sub, byte kind)
        {
            if (sub < 0 || sub >= m_mesh.subMeshCount) return;
            foreach (var t in m_mesh.GetTriangles(sub)) m_part[t] = kind;
        }

        float Target()
        {
            if (Forced >= 0f) return Mathf.Clamp01(Forced);
            if (Crossbow)
            {
                var p = m_char as Player;
                return (p != null && p.IsWeaponLoaded()) ? 1f : 0f;
            }
            var an = m_char.m_animator;
            if (an == null) return 0f;
            bool drawing;
            // An exception from GetBool, for example a missing parameter, counts as not drawing.
            if (!string.IsNullOrEmpty(DrawState))
                try { drawing = an.GetBool(DrawState); } catch { drawing = false; }
            else { var h = m_char as Humanoid; drawing = h != null && h.GetAttackDrawPercentage() > 0f; }
            if (!drawing) return 0f;
            float d = an.GetFloat(s_drawPercent);
            var hu = m_char as Humanoid;
            // For the local player, the larger of the animator value and the attack draw
            // percentage is used.
            if (hu != null && m_char == Player.m_localPlayer) d = Mathf.Max(d, hu.GetAttackDrawPercentage());
            return Mathf.Clamp01(d);
        }

        void LateUpdate()
        {
            if (!m_ready || m_char == null) return;
            float tgt = Target();
            // Rates are per second. At 60 fps a bow draws 12/60 = 0.2 per frame, reaching full
            // draw in 5 frames, and releases 0.5 per frame.
            float rate = Forced >= 0f ? 1000f : (tgt > m_value ? (Crossbow ? 4f : 12f) : 30f);
            float v = Mathf.MoveTowards(m_value, tgt, rate * Time.deltaTime);
            Apply(v, false);
            // Waiting for a draw above 0.8 makes the drawn string point lie well behind the grip.
            if (!Crossbow && !m_checked && Forced < 0f && v > 0.8f) CheckStringSide(v);
        }

        bool InBowHand()
        {
            var ve = (m_char as Humanoid)?.m_visEquipment;
            return ve != null && ve.m_leftHand != null && transform.IsChildOf(ve.m_leftHand);
        }

        void Flip()
        {
            transform.localRotation = transform.localRotation * Quaternion.Euler(0f, 180f, 0f);
            m_flipped = !m_flipped;
        }

        void CheckStringSide(float v)
        {
            m_checked = true;
            if (!InBowHand()) return;
            var ve = (m_char as Humanoid).m_visEquipment;
            var hand = ve.m_rightHand != null ? ve.m_rightHand : m_char.m_head;
            if (hand == null) return;
            var rest = transform.position;
            // At v = 0.9 this point lies at local z -0.11 - 0.45 = -0.56.
            var drawn = transform.TransformPoint(new Vector3(0f, 0f, StringZ - 0.5f * v));
            float d0 = Vector3.Distance(rest, hand.position);
            float d1 = Vector3.Distance(drawn, hand.position);
            // If the drawn string ends up farther from the drawing hand than the grip is, the
            // string faces away from that hand.
            bool wrong = d1 > d0;
            StringCheck = "string " + d1.ToString("0.00") + " m from the drawing hand, grip " + d0.ToString("0.00")
                + " m" + (wrong ? ": on the far side, turned over" : "");
            if (!wrong) return;
            Flip();
            // The static flag makes bows created later start out turned over.
            StringFlipped = m_flipped;
            Jotunn.Logger.LogInfo("Longbow: " + StringCheck);
        }

        void Apply(float v, bool force)
        {
            // Changes smaller than 0.002 are skipped, unless the call is forced or nothing has
            // been shown yet.
            if (!force && Mathf.Abs(v - m_value) < 0.002f && Shown >= 0f) return;
            m_value = v;
            Shown = v;
            Bends++;
            if (Crossbow) BendCrossbow(v); else BendBow(v);
            m_mesh.vertices = m_work;
            m_mesh.RecalculateBounds();
        }

        void BendBow(float d)
        {
            float aft = -0.10f * d;          // tips move back along z
            float lean = 0.06f * d;          // limbs draw in toward the middle
            float limb = 0.50f * d;          // the string's middle pulled back
            for (int i = 0; i < m_base.Length; i++)
            {
                var v = m_base[i];
                // For example, a vertex at y = 0.425 gives s = 0.5; any vertex at |y| of 0.85 or
                // more gives s = 1.
                float s = Mathf.Clamp01(Mathf.Abs(v.y) / L);
                if (m_part[i] == 1)
                {
                    float to = StringZ + aft;
                    // At d = 1 the middle of the string sits at z -0.61 and its ends at -0.21.
                    float nz = Mathf.Lerp(StringZ - limb, to, s);
                    v.z = nz + (v.z - StringZ); // keep the string's thickness
                    v.y *= 1f - lean / L;        // follows the tips in
                }
                else
                {
                    // The bend grows with s squared. At s = 0.5 and d = 1, z moves by -0.025 and
                    // |y| shrinks by 0.0075.
                    float lift = s * s;
                    v.z += aft * lift;
                    v.y -= Mathf.Sign(v.y) * lean * lift * s;
                }
                m_work[i] = v;
            }
        }

        void BendCrossbow(float d)
        {
            // string, prod and bolt each have their own submesh; the string moves between
            // its rest seat and the cocked position
            for (int i = 0; i < m_base.Length; i++)
            {
                var v = m_base[i];
                float s = Mathf.Clamp01(Mathf.Abs(v.x) / 0.17f);
                int part = m_part[i];
                switch (part)
                {
                    case 3: if (d < 0.6f) v = new Vector3(0, 0.20f, 0.035f); break; // the bolt: hidden until it's cocked
                    case 1:
                        float seat = Mathf.Lerp(0.15f, 0.23f, s);
                        float cocked = 0.235f;
                        // At d = 1 this adds nothing and the base geometry is used. At d = 0 it
                        // shifts y by 0.235 - seat: +0.085 at the middle (s = 0) and +0.005 at the
                        // ends.
                        v.y += Mathf.Lerp(cocked, seat, d) - seat;
                        break;
                    // The prod ends rise by up to 0.022 at d = 0 and lie flat at d = 1.
                    case 2: v.y += 0.022f * s * s * (1f - d); break;
                }
                m_work[i] = v;
            }
        }
    }

    // Queued reloads of the hand crossbow get no done-animation.
    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    public static class FefHandCrossbowReload
    {
        /// <summary>
        /// Only Reload actions for items whose shared name equals the hand crossbow name are
        /// changed. The method returns early when that name is empty, and any exception is logged
        /// rather than thrown.
        /// </summary>
        static void Postfix(Player __instance)
        {
            try
            {
                if (string.IsNullOrEmpty(FefArmory.HandCrossbowName)) return;
                foreach (var act in __instance.m_actionQueue)
                    if (act.m_type == Player.MinorActionData.ActionType.Reload && act.m_item != null
                        && act.m_item.m_shared.m_name == FefArmory.HandCrossbowName)
                        act.m_doneAnimation = "";
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Hand crossbow reload: " + e.Message); }
        }
    }
}
