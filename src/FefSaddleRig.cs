using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// One fitted saddle, however many meshes it takes: a grounded seat, and — on a winged mount
    /// — the aerial seat on the same rig.
    /// </summary>
    [DefaultExecutionOrder(10002)]
    public class FefSaddleRig : MonoBehaviour
    {
        /// <summary>The grounded model — hidden while the wings spread.</summary>
        public GameObject Ground;

        /// <summary>The seat shown while the wings spread; null when the mount has none.</summary>
        public GameObject Air;

        /// <summary>Where the rider sits.</summary>
        public Transform Seat;

        /// <summary>The seat's position on the body.</summary>
        public Vector3 SeatBody;

        /// <summary>The mount carrying this rig.</summary>
        public Character Ch;

        /// <summary>Fitting information for this saddle.</summary>
        public FefSaddleFit.PieceInfo Info;

        private FefCreatureWings m_w;
        private bool m_looked;

        /// <summary>True while the aerial seat is shown — false on a mount with no aerial seat.</summary>
        public bool AirShown => Air != null && Air.activeSelf;

        private void LateUpdate()
        {
            // Look the wings up once, on the first frame the mount is known.
            if (!m_looked && Ch != null)
            {
                // Searches inactive children too. m_looked is set even when nothing is found, so a
                // wingless mount never searches again.
                m_w = Ch.GetComponentInChildren<FefCreatureWings>(true);
                m_looked = true;
            }

            // Without wings the rig always stays grounded.
            bool air = m_w != null && m_w.SpreadShown;

            // Ground should be active exactly when air is false; equal values mean it is out of
            // step, and only then is SetActive called.
            if (Ground != null && Ground.activeSelf == air)
            {
                Ground.SetActive(!air);
            }

            if (Air != null && Air.activeSelf != air)
            {
                Air.SetActive(air);
            }
        }
    }
}
