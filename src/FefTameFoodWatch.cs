/*
 * Provides small probe components that record or change what a creature or dropped item does, each
 * working on its own object with no shared state. FefTameFoodWatch logs a food stack's lifetime,
 * position, ground height and nearby creatures when it is destroyed, but only while
 * FairySelfTest.Running is set. FefTameAte keeps a count, raised each time Ate is called.
 * FefTameCalm clears an untamed creature's alert and targets every physics step. FefMountProbe
 * records a short series of movement snapshots.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    // During a self-test run, logs when a food stack stops existing: how long it
    // lived, where it was, the ground height there and which creatures were
    // within 6 m.
    public class FefTameFoodWatch : MonoBehaviour
    {
        private float m_born;
        /// <summary>
        /// The position from the most recent physics step. OnDestroy reports this value.
        /// </summary>
        private Vector3 m_last;

        private void Awake()
        {
            m_born = Time.time;
            m_last = transform.position;
        }

        private void FixedUpdate()
        {
            m_last = transform.position;
        }

        private void OnDestroy()
        {
            if (!FairySelfTest.Running)
            {
                return;
            }
            var creatures = new List<Character>();
            Character.GetCharactersInRange(m_last, 6f, creatures);
            ItemDrop item = GetComponent<ItemDrop>();
            float ground;
            // The stack shows as 0 when there is no ItemDrop. The ground part is added only when
            // ZoneSystem.instance exists and GetSolidHeight succeeds.
            Jotunn.Logger.LogInfo(
                "[tame] food " + name + " x" + (item != null ? item.m_itemData.m_stack : 0).ToString()
                + " gone after " + (Time.time - m_born).ToString("0.0") + " s at " + m_last.ToString("F1")
                + (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(m_last, out ground, 1000)
                    ? " (ground " + ground.ToString("F1") + ")" : "")
                + ", within 6 m: " + string.Join(", ", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Select(creatures, x => x.m_name))));
        }
    }

    // Counts feedings on the creature itself.
    public class FefTameAte : MonoBehaviour
    {
        public int Count;

        public void Ate(ItemDrop it)
        {
            Count++;
        }
    }

    // Keeps an untamed creature from staying alerted: clears the alert and both
    // targets every physics step, counts how often, and records the first case.
    public class FefTameCalm : MonoBehaviour
    {
        public int Calmed;
        public string First = "";

        private void FixedUpdate()
        {
            MonsterAI ai = GetComponent<MonsterAI>();
            Character c = GetComponent<Character>();
            // Each component is fetched again every step. The creature is left alone when either
            // component is missing, when it is tamed or when it isn't alerted.
            if (ai == null || c == null || c.IsTamed() || !ai.IsAlerted())
            {
                return;
            }
            // Calmed++ returns its old value, so the description is taken only on the very first
            // calming.
            if (Calmed++ == 0)
            {
                First = (ai.m_targetCreature != null ? "target " + ai.m_targetCreature.m_name : "no target")
                    + ", hurt " + ai.m_timeSinceHurt.ToString("0.0") + " s ago"
                    + (c.m_lastHit != null && c.m_lastHit.GetAttacker() != null ? " by " + c.m_lastHit.GetAttacker().m_name : "");
            }
            ai.SetAlerted(false);
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
        }
    }

    // Samples the creature's movement state, ridden or not, every half second
    // into a list; stops once the list holds more than ten lines.
    public class FefMountProbe : MonoBehaviour
    {
        public readonly List<string> Lines = new List<string>();
        private float m_next;

        private void FixedUpdate()
        {
            // m_next starts at 0, so the first sample comes on the first physics step. The first
            // call adds two lines (colliders and a sample) and each later call adds one. Calls
            // stop once the count passes 10, giving 11 lines: 10 samples plus the collider line.
            if (Time.time < m_next || Lines.Count > 10)
            {
                return;
            }
            // The next sample time is set before the Character check, so even without a Character
            // the probe waits another 0.5 s.
            m_next = Time.time + 0.5f;
            Character c = GetComponent<Character>();
            MonsterAI ai = GetComponent<MonsterAI>();
            Tameable taming = GetComponent<Tameable>();
            if (c == null)
            {
                return;
            }
            if (Lines.Count == 0)
            {
                // Each solid, enabled collider is listed with its bottom relative to the
                // transform. Traced: bounds.min.y 10.2 with the position at y 10.0 prints "0.20".
                Lines.Add("colliders (bottom above its feet): " + string.Join(", ",
                    System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(GetComponentsInChildren<Collider>(), x => x.enabled && !x.isTrigger),
                        x => x.name + "/" + x.GetType().Name + " " + (x.bounds.min.y - transform.position.y).ToString("0.00")))));
            }
            Sadle sadle = taming != null ? taming.m_saddle : null;
            // The log splits velocity into horizontal speed (the x/z magnitude) and vertical speed
            // y.
            Vector3 v = c.m_body != null ? c.m_body.linearVelocity : Vector3.zero;
            string se = c.GetSEMan() != null ? string.Join(",", System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(c.GetSEMan().GetStatusEffects(), e => e.name))) : "";
            RaycastHit hit;
            // The slope is acos of the ground normal's y in degrees: 1 gives 0 and 0.5 gives 60;
            // Clamp01 keeps the input in range. "ahead" casts 2.5 m forward from 0.5 m up,
            // skipping the character and item layers, and prints "-" when nothing is hit or the
            // hit belongs to this creature. angleOff is 0 without a saddle.
            Lines.Add("t " + Time.time.ToString("0.0")
                + " vel " + new Vector2(v.x, v.z).magnitude.ToString("0.0") + "/" + v.y.ToString("0.0")
                + " moveDir " + c.m_moveDir.magnitude.ToString("0.00")
                + " run " + c.m_run + " running " + c.IsRunning() + " ground " + c.IsOnGround()
                + " canMove " + c.CanMove() + " attack " + c.InAttack() + " stagger " + c.IsStaggering()
                + " attached " + c.IsAttached() + " swim " + c.IsSwimming() + " flying " + c.m_flying
                + " curVel " + c.m_currentVel.magnitude.ToString("0.0")
                + " acc " + c.m_acceleration.ToString("0.00") + " turn " + c.m_turnSpeed.ToString("0") + "/" + c.m_runTurnSpeed.ToString("0")
                + (sadle != null ? " saddle " + sadle.m_speed + " dir " + sadle.m_controlDir.ToString("F1")
                    + " user " + sadle.HaveValidUser() : "")
                + (ai != null ? " smooth " + ai.m_smoothMovement + " minAngle " + ai.m_moveMinAngle.ToString("0")
                    + " angleOff " + Vector3.Angle(sadle != null ? sadle.m_controlDir : transform.forward, transform.forward).ToString("0") : "")
                + " kinematic " + (c.m_body != null && c.m_body.isKinematic)
                + " SE [" + se + "] slope " + (Mathf.Acos(Mathf.Clamp01(c.m_lastGroundNormal.y)) * Mathf.Rad2Deg).ToString("0")
                + " sliding " + c.m_sliding + " on " + (c.m_lastGroundCollider != null ? c.m_lastGroundCollider.name : "-")
                + " ahead " + (Physics.Raycast(transform.position + Vector3.up * 0.5f, transform.forward, out hit, 2.5f,
                    ~LayerMask.GetMask("character", "character_net", "character_ghost", "item")) && hit.collider.GetComponentInParent<Character>() != c ? hit.collider.name + " " + hit.distance.ToString("0.0") : "-"));
        }
    }
}
