using UnityEngine;

namespace FairyRace
{
    // A fairy's LOOK — name, race, class, hair, colours and worn gear.
    public class FolkLook
    {
        public string Name = "", Race = "Human", Class = "", Role = "";
        public bool Female;
        public string Hair = "", Beard = "BeardNone";
        public Vector3 Skin = new Vector3(0.8f, 0.8f, 0.8f), HairColor = new Vector3(0.3f, 0.2f, 0.1f);
        public string Chest = "", Legs = "", Helmet = "", Cape = "", Right = "", Left = "", Utility = "", Focus = "";
        public int LeftVariant;
    }

    // Rides a fairy's body, holding her look and keeping her animator grounded (and seated when set).
    public class FefFolk : MonoBehaviour
    {
        public FolkLook Look;
        public bool Seated;
        public Animator Anim;
        private float m_next;

        // Reassert "on ground" each refresh, so the animator doesn't stay stuck in a stale state.
        void Update()
        {
            // Runs at most every half second. m_next starts at 0, so the first Update applies the
            // flags at once.
            if (Anim == null || Time.time < m_next) return;
            m_next = Time.time + 0.5f;
            try
            {
                Anim.SetBool("onGround", true);
                // Only ever sets attach_chair to true. Clearing Seated does not reset it here.
                if (Seated) Anim.SetBool("attach_chair", true);
            }
            catch { }
        }
    }
}
