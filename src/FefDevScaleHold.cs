using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Dev helper (pscale): keeps the steed at the typed scale, whatever else sets its scale.
    /// Removing it gives the scale back to the game.
    /// </summary>
    public class FefDevScaleHold : MonoBehaviour
    {
        public float Scale = 1f;

        private void LateUpdate()
        {
            transform.localScale = Vector3.one * Scale;
        }
    }
}
