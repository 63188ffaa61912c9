using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Makes a tame's saddle follow the mount's breed. Watches the game saddle's active flag,
    /// which mount and dismount toggle, and builds a fitted saddle the first time it shows.
    /// </summary>
    [DefaultExecutionOrder(3100)]
    public class FefSaddleLook : MonoBehaviour
    {
        /// <summary>
        /// Diagnosis of the last failed saddle fit; empty when the last fit succeeded.
        /// </summary>
        public static string Missing = "";

        private Tameable m_tame;
        private GameObject m_look;
        private bool m_tried;
        private int m_wait;

        /// <summary>The fitted clone; null until the first mount.</summary>
        public GameObject Look => m_look;

        private void LateUpdate()
        {
            if (m_tame == null)
            {
                m_tame = GetComponent<Tameable>();
            }

            Sadle saddle = m_tame != null ? m_tame.m_saddle : null;
            if (saddle == null)
            {
                return;
            }

            bool up = saddle.gameObject.activeInHierarchy;

            // Wait a few frames after the saddle first shows before building.
            if (up && m_look == null && !m_tried && ++m_wait > 2)
            {
                // The counter only advances on frames that pass the other checks, so the build
                // runs on the third such frame; a failed build is not retried until Refit.
                Build();
            }

            if (m_look != null && m_look.activeSelf != up)
            {
                m_look.SetActive(up);
            }
        }

        /// <summary>
        /// Destroys the fitted saddle so that it is built anew the next time the saddle shows.
        /// </summary>
        public void Refit()
        {
            if (m_look != null)
            {
                UnityEngine.Object.Destroy(m_look);
            }

            m_look = null;
            m_tried = false;
            m_wait = 0;
        }

        private void Build()
        {
            // Set before any early return so a failed fit is not retried every frame.
            m_tried = true;

            Character mount = GetComponent<Character>();
            FefMountDef def = mount != null ? FefMount.Of(mount) : null;
            SaddleStyle style = def != null ? FefSaddleFit.StyleFor(def.Id) : null;

            if (style == null)
            {
                // Missing is static, so it holds the last failure of any mount.
                Missing = "no saddle style for " + (def != null ? def.Id : name);
                return;
            }

            FefSaddleRig rig = FefSaddleFit.BuildOn(mount, style);

            if (rig == null)
            {
                // def is non-null here, since a style is only looked up from def.Id.
                Missing = "saddle fit " + def.Id + ": " + FefSaddleFit.LastReport;
                return;
            }

            m_look = rig.gameObject;
            m_look.name = "fef_saddle_" + style.Name;
            Missing = "";
        }
    }
}
