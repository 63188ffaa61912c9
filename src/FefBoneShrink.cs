using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Shrinks the named bones of a creature to nothing every frame after its animation, so a part
    /// the model should not have (a head or a tail that a built part replaces) disappears with
    /// what is skinned to it. Found counts the named bones that exist under the creature.
    /// </summary>
    public class FefBoneShrink : MonoBehaviour
    {
        public string[] Names = new string[0];
        public int Found;

        private Transform[] m_bones;
        private string[] m_for;

        private void LateUpdate()
        {
            if (m_for != Names)
            {
                m_for = Names;
                Transform[] all = GetComponentsInChildren<Transform>(true);
                m_bones = new Transform[Names.Length];
                Found = 0;
                for (int i = 0; i < Names.Length; i++)
                {
                    m_bones[i] = System.Array.Find(all, t => t.name == Names[i]);
                    if (m_bones[i] != null) Found++;
                }
            }
            foreach (Transform t in m_bones)
                if (t != null) t.localScale = Vector3.one * 1e-4f;
        }
    }
}
