/*
 * Subscribes to the character's death event when the component wakes. On death, only the network
 * owner reads the loot text stored under FefMimic.ZLoot in the object's ZDO and blanks that entry.
 * It then loads the text into a temporary inventory and drops every item, each as its whole stack,
 * around the body.
 */
using UnityEngine;

namespace FairyRace
{
    /// <summary>The loot a mimic carries from its chest, dropped where it dies.</summary>
    public class FefMimicBody : MonoBehaviour
    {
        private Character m_ch;
        private ZNetView m_nview;

        private void Awake()
        {
            m_ch = GetComponent<Character>();
            m_nview = GetComponent<ZNetView>();
            if (m_ch != null)
            {
                m_ch.m_onDeath += DropLoot;
            }
        }

        private void DropLoot()
        {
            // The owner drops it, once.
            if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }
            ZDO z = m_nview.GetZDO();
            string loot = z.GetString(FefMimic.ZLoot, "");
            if (loot.Length == 0)
            {
                return;
            }
            z.Set(FefMimic.ZLoot, "");
            var inv = new Inventory("mimic", null, 8, 4);
            inv.Load(new ZPackage(loot));
            Vector3 at = transform.position + Vector3.up * 0.5f;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // Each item lands at its own random point, up to 0.5 m sideways from a spot half a
                // metre above the body, so drops do not stack on one point.
                Vector2 r = Random.insideUnitCircle * 0.5f;
                ItemDrop.DropItem(item, item.m_stack, at + new Vector3(r.x, 0f, r.y), Quaternion.identity);
            }
        }
    }
}
