using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The local player's race readings, twice a second: how dark it is where they stand (the
    /// Mistlands lingering a moment after leaving them) and how dark what they look at is.
    /// </summary>
    public class FairyRaceTraitsState : MonoBehaviour
    {
        private Player _player;
        private float _next;
        /// <summary>When the player was last in the Mistlands (Darkness holds dark a moment after).</summary>
        public float MistSeenAt = -100f;

        private void Awake() { _player = GetComponent<Player>(); }

        private void Update()
        {
            if (_player == null || !ReferenceEquals(_player, Player.m_localPlayer) || Time.time < _next) return;
            _next = Time.time + 0.5f;
            FefRaceTraits.GlobalDarkness = FefRaceTraits.Darkness(_player, ref MistSeenAt);
            FefRaceTraits.GazeNow(_player);
        }
    }
}
