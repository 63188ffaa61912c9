/*
 * Each frame's LateUpdate calls the assigned cloth's LateStep, doing nothing while no cloth is
 * set.
 */
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Order 32001 makes this LateUpdate run after scripts with lower execution order values.
    /// </summary>
    [DefaultExecutionOrder(32001)]
    public class FefCapeClothLate : MonoBehaviour
    {
        public FefCapeCloth Cloth;

        private void LateUpdate()
        {
            if (Cloth != null)
            {
                Cloth.LateStep();
            }
        }
    }
}
