using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Dev photo helper (chold): keeps its object at the pinned point every frame, so a pushed or
    /// falling body is back there a frame later. Removing it frees the object.
    /// </summary>
    public class FefDevHold : MonoBehaviour
    {
        public Vector3 Held;

        private void LateUpdate()
        {
            transform.position = Held;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null) { body.position = Held; body.velocity = Vector3.zero; }
        }
    }
}
