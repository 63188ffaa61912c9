/*
 * Fits a monster's collider and melee reach to an entry in Fits, chosen by its FefMonster
 * definition id; with no matching entry the component disables itself at Start. Start resizes the
 * capsule once. Update then calls Apply each frame until it changes at least one item or six
 * seconds pass, and then disables itself. Apply gives each matching item a shallow copy of its
 * shared data and attack carrying the new ranges, leaving the original objects untouched.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Fits a large creature's melee reach and body collider to its size:
    /// clones the shared data of its melee weapons with a longer AI attack
    /// range and attack range, and resizes its capsule collider.
    /// </summary>
    public class FefBodyReach : MonoBehaviour
    {
        /// <summary>
        /// Keyed by FefMonster Def.Id; CapRadius and CapHeight are world sizes, and a CapRadius of
        /// zero leaves the collider alone.
        /// </summary>
        public static readonly Dictionary<string, Fit> Fits = new Dictionary<string, Fit>
        {
            { "Owlbear", new Fit { AiRange = 2.0f, AttackRange = 2.4f,
                                   CapRadius = 0.75f, CapHeight = 2.4f } }
        };

        private Humanoid _hum;
        private float _until;
        private Fit _fit;

        private void Start()
        {
            _hum = GetComponent<Humanoid>();
            _until = Time.time + 6f;    // monster inventories fill post-Start
            var fm = GetComponent<FefMonster>();
            if (fm == null || fm.Def == null || !Fits.TryGetValue(fm.Def.Id, out _fit))
            { enabled = false; return; }
            // world-size capsule, converted to local units (feet still on the ground)
            var cap = GetComponent<CapsuleCollider>();
            if (cap != null && _fit.CapRadius > 0f)
            {
                // Example: lossyScale.y 2 with the Owlbear fit gives local radius 0.375, height
                // 1.2 and centre y 0.6. The 0.01 floor avoids dividing by zero, and the height is
                // kept at least one diameter.
                float sy = Mathf.Max(0.01f, transform.lossyScale.y);
                cap.direction = 1;
                cap.radius = _fit.CapRadius / sy;
                cap.height = Mathf.Max(_fit.CapHeight / sy, cap.radius * 2f);
                cap.center = new Vector3(cap.center.x, cap.height * 0.5f, cap.center.z);
            }
        }

        private void Update()
        {
            if (_hum == null || _hum.GetInventory() == null) { enabled = false; return; }
            // A creature whose items all need no change makes Apply return 0, so it keeps retrying
            // until the deadline.
            if (Apply(_hum, _fit) > 0 || Time.time > _until) enabled = false;
        }

        public static string LastReport = "";

        public struct Fit { public float AiRange, AttackRange, CapRadius, CapHeight; }

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection; it makes
        /// shallow copies.
        /// </summary>
        private static readonly System.Reflection.MethodInfo s_clone =
            typeof(object).GetMethod("MemberwiseClone",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        public static int Apply(Humanoid h, Fit f)
        {
            int changed = 0;
            var inv = h.GetInventory();
            if (inv == null) return 0;
            foreach (var it in inv.GetAllItems())
            {
                var sd = it?.m_shared;
                var a = sd?.m_attack;
                if (a == null) continue;
                bool area = a.m_attackType == Attack.AttackType.Area;
                // only melee: ranged attacks keep their own range
                if (!area && a.m_attackType != Attack.AttackType.Horizontal && a.m_attackType != Attack.AttackType.Vertical) continue;
                // Area attacks only get their AI range lowered, and only when it exceeds the fit;
                // their attack range stays. Horizontal and vertical attacks get both ranges set,
                // up or down.
                if (area && sd.m_aiAttackRange <= f.AiRange) continue;   // already reaching
                var nsd = (ItemDrop.ItemData.SharedData)s_clone.Invoke(sd, null);
                var na = (Attack)s_clone.Invoke(a, null);
                if (area)
                {
                    nsd.m_aiAttackRange = f.AiRange;
                    nsd.m_attack = na;
                    it.m_shared = nsd;
                    changed++;
                    // LastReport accumulates entries separated by "; ", across all creatures and
                    // calls.
                    LastReport += (LastReport.Length > 0 ? "; " : "") + h.name + " " + sd.m_name + " area ai -> " + f.AiRange.ToString("0.0");
                }
                else
                {
                    nsd.m_aiAttackRange = f.AiRange;
                    na.m_attackRange = f.AttackRange;
                    nsd.m_attack = na;
                    it.m_shared = nsd;
                    // Logs old and new values, e.g. "ai 1.5/1.8 -> 2.0/2.4" for the Owlbear fit.
                    changed++; LastReport += (LastReport.Length>0?"; ":"")+h.name+" "+sd.m_name+" ai "+sd.m_aiAttackRange.ToString("0.0")+"/"+a.m_attackRange.ToString("0.0")+" -> "+f.AiRange.ToString("0.0")+"/"+f.AttackRange.ToString("0.0");
                }
            }
            return changed;
        }
    }
}
