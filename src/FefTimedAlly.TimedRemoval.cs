/*
 * Counts up frame time and, after Seconds (default 120), removes the object: a networked destroy
 * when this client owns it, a plain Destroy when it has no ZNetView.
 */
using UnityEngine;

namespace FairyRace
{
    public class FefTimedAlly : MonoBehaviour
    {
        public float Seconds = 120f;
        float _t;

        void Update()
        {
            _t += Time.deltaTime;
            if (_t < Seconds) return;
            var nv = GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner()) nv.Destroy();
            else if (nv == null) Destroy(gameObject);
            enabled = false;
        }
    }
}
