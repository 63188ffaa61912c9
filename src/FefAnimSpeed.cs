using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Plays a creature's animations at its own pace (a body borrowed from a bigger or smaller
    /// creature moves at the speed its row sets). Where the game puts the speed back to normal, it
    /// is set again.
    /// </summary>
    public class FefAnimSpeed : MonoBehaviour
    {
        public float Speed = 1f;
        private Animator _anim;

        private void Start()
        {
            _anim = GetComponentInChildren<Animator>();
            if (_anim != null) _anim.speed = Speed;
        }

        private void LateUpdate()
        {
            if (_anim != null && Mathf.Approximately(_anim.speed, 1f)) _anim.speed = Speed;
        }
    }
}
