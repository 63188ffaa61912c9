using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The mimic's chest face: every renderer of the body it is built on goes dark, and the chest it
    /// sprang from (a forest crypt chest when unknown) rides on it, without colliders.
    /// </summary>
    public class FefMimicLook : MonoBehaviour
    {
        /// <summary>The chest model shown on the creature.</summary>
        public GameObject Visual;

        private void Start()
        {
            try
            {
                ZNetView nv = GetComponent<ZNetView>();
                string look = nv != null && nv.IsValid() ? nv.GetZDO().GetString(FefMimic.ZLook, "") : "";
                GameObject chest = ZNetScene.instance != null
                    ? (look.Length > 0 ? ZNetScene.instance.GetPrefab(look) : null) ?? ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt")
                    : null;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = false;
                }
                if (chest == null)
                {
                    return;
                }
                Visual = NoNetSpawn.Spawn(chest, transform.position, transform.rotation);
                if (Visual == null)
                {
                    return;
                }
                // The chest's colliders would swallow the hits meant for the creature.
                foreach (Collider col in Visual.GetComponentsInChildren<Collider>(true))
                {
                    Destroy(col);
                }
                Visual.transform.SetParent(transform, true);
                Visual.transform.localPosition = Vector3.zero;
                Visual.transform.localRotation = Quaternion.identity;
                foreach (Renderer r in Visual.GetComponentsInChildren<Renderer>(true))
                {
                    r.enabled = true;
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning("FefMimicLook: " + e.Message);
            }
        }
    }
}
