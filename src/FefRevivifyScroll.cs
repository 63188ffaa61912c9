/*
 * Offers a one-time escape from death. TrySave uses OnHotbar to find a Scroll of Revivify in the
 * hotbar row, removes one, sets health to a third of maximum, stamps LastSavedAt, and reports how
 * many such scrolls remain on the hotbar.
 */
using UnityEngine;

namespace FairyRace
{
    // A Scroll of Revivify on the hotbar is spent to keep a dying player alive at a third of health.
    // A scroll is consumed, so the escape cannot be farmed.
    public static class FefRevivifyScroll
    {
        public const float HealthFraction = 0.33333334f;

        // The first Scroll of Revivify found in the hotbar row (y == 0) of the player's inventory.
        public static ItemDrop.ItemData OnHotbar(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                // Empty stacks are skipped, and the first match in inventory order is returned.
                if (it.m_gridPos.y == 0 && it.m_dropPrefab != null && it.m_dropPrefab.name == FairyMagicItems.RevivifyScroll && it.m_stack > 0) return it;
            }
            return null;
        }

        public static bool TrySave(Player p)
        {
            ItemDrop.ItemData scroll = OnHotbar(p);
            if (scroll == null) return false;
            p.GetInventory().RemoveItem(scroll, 1);
            // At least 1 health is kept; with 25 maximum health the player is left at about 8.33.
            p.SetHealth(Mathf.Max(1f, p.GetMaxHealth() * HealthFraction));
            LastSavedAt = Time.time;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("Your Scroll of Revivify burns away - you rise again!"));
            try { FefVisuals.Nova(p.transform.position + Vector3.up, Dmg5.Radiant, 3f); } catch { }
            FairyJournal.Log(p, "Was saved from death by a Scroll of Revivify");
            // hotbar count left for the player
            int left = 0;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                { if (it.m_gridPos.y == 0 && it.m_dropPrefab != null && it.m_dropPrefab.name == FairyMagicItems.RevivifyScroll) left += it.m_stack; }
            p.Message(MessageHud.MessageType.TopLeft, FefLoc.L(left > 0 ? (left.ToString() + " Scroll" + (left == 1 ? "" : "s") + " of Revivify left on your hotbar") : "No Scrolls of Revivify left on your hotbar"));
            return true;
        }
        public static float LastSavedAt = -1f;
    }
}
