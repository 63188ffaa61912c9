using UnityEngine;

namespace FairyRace
{
    // A probe for the 'AttackTrigger' animation event: put on a creature, it counts how often
    // the event reaches the controller's MonoBehaviours through OnAttackTrigger().
    public class FefAttackEventProbe : MonoBehaviour
    {
        public int Count;

        /// <summary>
        /// Called by name from the animation event, so renaming it stops counting.
        /// </summary>
        public void OnAttackTrigger()
        {
            Count++;
        }
    }
}
