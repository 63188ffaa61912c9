using UnityEngine;

namespace FairyRace
{
    // Marks a summoned creature that must not linger: it counts down, then the owner
    // of its network view removes it.
    public class FefTimedAlly : MonoBehaviour
    {
        public float Seconds = 120f;
        private float _t;
        private void Update()
        {
            _t += Time.deltaTime;
            if (_t < Seconds) return;
            // A networked ally is removed only by the view's owner. Without a view it is destroyed
            // locally. Either way the countdown stops after this frame.
            ZNetView zn = GetComponent<ZNetView>();
            if (zn != null && zn.IsValid() && zn.IsOwner()) zn.Destroy();
            else if (zn == null) Destroy(gameObject);
            enabled = false;
        }
    }
}
