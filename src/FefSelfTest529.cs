/*
 * Checks the Necklace of Fireballs definition and its registered prefab. The SRD entry must be a
 * wearable charged item with 5 charges that is consumed when empty. The prefab's item type must
 * not be Misc, it must be equipable, and its gear slot must be Neck. A second step clones the
 * prefab's item data, marks it unworn, and checks that TryUse declines it and the charge count
 * stays at 5.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;

namespace FairyRace
{
    // The Necklace of Fireballs is wearable. It is a trinket (neck slot)
    // and keeps its charged use while worn; the charge count is unchanged.
    public static class FefSelfTest529
    {
        [FefScopeAttribute("wornfix3", "v529",
        new string[] { },
        Doc = "Necklace of Fireballs is wearable (trinket type, neck slot) and keeps its charged use while worn")]
        public static IEnumerator Run(Player player,
            FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("wornfix3: Necklace of Fireballs is an equipable trinket in the neck slot", () =>
            {
                SrdItemDef d = FefSrdItems.ById("NecklaceFireballs");
                if (d == null) throw new Exception("no SRD def");
                // Both the Charged kind and the wear flag are required, so a charged item that
                // cannot be worn fails here.
                if (d.Kind != SrdKind.Charged || !d.WearCharged)
                    throw new Exception("not a wearable charged item: " + d.Kind +
                        " wear " + d.WearCharged);
                if (d.Charges != 5 || !d.ConsumeWhenEmpty)
                    throw new Exception("charges changed: " + d.Charges);

                // A missing ObjectDB or a missing prefab both fall through to the "no prefab"
                // failure.
                GameObject prefab = (ObjectDB.instance != null)
                    ? ObjectDB.instance.GetItemPrefab(
                        "FEF_SRD_NecklaceFireballs") : null;
                ItemDrop drop = (prefab != null)
                    ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) throw new Exception("no prefab");
                ItemDrop.ItemData.ItemType type =
                    drop.m_itemData.m_shared.m_itemType;
                if (type == ItemDrop.ItemData.ItemType.Misc)
                    throw new Exception("item type is still Misc");
                if (!drop.m_itemData.IsEquipable())
                    throw new Exception("not equipable (type " + type + ")");
                if (FefGearModels.Slots["NecklaceFireballs"] != GearSlot.Neck)
                    throw new Exception("gear slot " +
                        FefGearModels.Slots["NecklaceFireballs"]);
                Log("  type " + type + ", slot Neck");
            }, 0f);

            yield return Step("wornfix3: not worn, use leaves it to vanilla (equip); the charge is untouched", () =>
            {
                // Works on a clone so that setting m_equipped does not change the prefab's own
                // item data.
                ItemDrop.ItemData item = ObjectDB.instance
                    .GetItemPrefab("FEF_SRD_NecklaceFireballs")
                    .GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_equipped = false;
                // An unworn charged item falls through to vanilla
                // (TryUse returns false).
                if (FefSrdItems.TryUse(player, item))
                    throw new Exception("TryUse consumed an unworn necklace");
                SrdItemDef d = FefSrdItems.ById("NecklaceFireballs");
                // The clone must still report the definition's full 5 charges after the declined
                // use.
                if (FefSrdItems.ChargesLeft(item, d) != 5)
                    throw new Exception("charges moved: " +
                        FefSrdItems.ChargesLeft(item, d));
            }, 0f);
        }
    }
}
