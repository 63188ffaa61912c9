using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// On the photo stage's key light: follows the colour and strength the game gives its sun for
    /// the time of day, while the sun itself stays off so the stage has one key.
    /// </summary>
    public class FefStageKeySync : MonoBehaviour
    {
        private void LateUpdate()
        {
            Light sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            Light key = GetComponent<Light>();
            if (sun == null || key == null || sun == key) return;
            key.color = sun.color;
            key.intensity = sun.intensity;
            sun.enabled = false;
        }
    }
}
