/*
 * Adds Harmony hooks for two extra equipment slots, an amulet and a second ring. Status-effect
 * updates are wrapped before and after by FefExtraSlots, and unequip-all and the death drop free
 * both slots. For visuals, the owning client stores each worn item's prefab-name hash in its ZDO.
 * After every VisEquipment.UpdateVisuals, each client reads those hashes and instantiates the item
 * prefab's attach_skin under the body model's parent. Objects without a valid ZNetView read the
 * local Humanoid instead. Per-VisEquipment state remembers which hash is shown and which instance
 * shows it.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace FairyRace
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    public static class FefExtraSlots_Effects_Patch
    {
        static void Prefix(Humanoid __instance)
        {
            // Prefix failures are swallowed without a log, while the postfix logs a warning. The
            // postfix still runs if the prefix failed.
            try { FefExtraSlots.BeforeEffects(__instance); } catch { }
        }
        static void Postfix(Humanoid __instance)
        {
            try { FefExtraSlots.AfterEffects(__instance); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Extra slots: effects: " + e.Message); }
        }
    }
    // Free the extra slots whenever all items are unequipped.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    public static class FefExtraSlots_UnequipAll_Patch
    {
        /// <summary>
        /// Errors here are ignored so the game's own unequip still completes.
        /// </summary>
        static void Postfix(Humanoid __instance) { try { FefExtraSlots.UnequipAny(__instance); } catch { } }
    }
    // Free the extra slots after the death drop.
    [HarmonyPatch(typeof(Player), nameof(Player.UnequipDeathDropItems))]
    public static class FefExtraSlots_Death_Patch
    {
        static void Postfix(Player __instance) { try { FefExtraSlots.UnequipAny(__instance); } catch { } }
    }
    /// <summary>Extra costume visuals for the amulet and second ring: the owner writes the worn item's
    /// prefab hash into its ZDO so every client can show the same model.</summary>
    public static class FefExtraSlotsVis
    {
        /// <summary>
        /// Stable hashes give every client the same ZDO key for these names.
        /// </summary>
        public static readonly int ZAmulet = "fef_amulet_vis".GetStableHashCode();
        public static readonly int ZRing2 = "fef_ring2_vis".GetStableHashCode();

        public static void Set(Humanoid h, string key, ItemDrop.ItemData item)
        {
            try
            {
                ZNetView v = h != null ? h.m_nview : null;
                if (v == null || !v.IsValid() || !v.IsOwner()) return;
                // Any key other than "amulet" writes the second-ring value.
                int z = key == "amulet" ? ZAmulet : ZRing2;
                // 0 stands for an empty slot, also when the item has no drop prefab.
                int id = item?.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
                // Only the owner gets this far; other clients only read the value in the
                // UpdateVisuals postfix.
                if (v.GetZDO().GetInt(z, 0) != id) v.GetZDO().Set(z, id, false);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Gear: extra slot visual: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefExtraSlotsVisPatch
    {
        private class State { public int AmuletHash; public int RingHash; public GameObject Amulet; public GameObject Ring; }
        /// <summary>
        /// Weak keys let the state be collected with its VisEquipment, so no cleanup is needed on
        /// destroy.
        /// </summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State> s_state =
            new System.Runtime.CompilerServices.ConditionalWeakTable<VisEquipment, State>();

        static void Postfix(VisEquipment __instance)
        {
            try
            {
                var v = __instance;
                // Instances hang under the body model's parent, so without a body model there is
                // nowhere to put them.
                if (v.m_bodyModel == null) return;
                var st = s_state.GetValue(v, _ => new State());
                ZNetView nv = v.m_nview;
                bool synced = nv != null && nv.IsValid();
                Humanoid h = synced ? null : v.GetComponent<Humanoid>();
                // The owner refreshes its ZDO first so the reads below already see the current
                // items in the same pass.
                if (synced && nv.IsOwner())
                {
                    Humanoid own = v.GetComponent<Humanoid>();
                    if (own != null)
                    {
                        FefExtraSlotsVis.Set(own, "amulet", FefExtraSlots.Worn(own, "amulet"));
                        FefExtraSlotsVis.Set(own, "ring2", FefExtraSlots.Worn(own, "ring2"));
                    }
                }
                // Synced objects trust the ZDO. Unsynced ones hash the locally worn item, and when
                // there is no Humanoid the hash is 0, which removes the visual.
                int want1 = synced ? nv.GetZDO().GetInt(FefExtraSlotsVis.ZAmulet, 0) : Hash(h != null ? FefExtraSlots.Worn(h, "amulet") : null);
                int want2 = synced ? nv.GetZDO().GetInt(FefExtraSlotsVis.ZRing2, 0) : Hash(h != null ? FefExtraSlots.Worn(h, "ring2") : null);
                Sync(v, want1, ref st.AmuletHash, ref st.Amulet, "fef_amulet_");
                Sync(v, want2, ref st.RingHash, ref st.Ring, "fef_ring2_");
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Gear: extra slot visuals: " + e.Message); }
        }
        static int Hash(ItemDrop.ItemData it)
        {
            return it?.m_dropPrefab != null ? it.m_dropPrefab.name.GetStableHashCode() : 0;
        }
        static void Sync(VisEquipment vis, int want, ref int have, ref GameObject inst, string prefix)
        {
            // An instance destroyed elsewhere compares equal to null in Unity, so with have ==
            // want == 1234 but inst gone, the model is rebuilt.
            if (have == want && (want == 0 || inst != null)) return;
            if (inst != null) UnityEngine.Object.Destroy(inst);
            inst = null;
            have = want;
            // Leaves inst null when ObjectDB is not ready, which fails the check above, so the
            // next update tries again.
            if (want == 0 || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(want);
            Transform src = prefab != null ? prefab.transform.Find("attach_skin") : null;
            if (src == null) return;
            Transform host = vis.m_bodyModel.transform.parent;
            // Copies the prefab's attach_skin child at the host's position and rotation, parented
            // to the host so it follows the body.
            inst = UnityEngine.Object.Instantiate(src.gameObject, host.position, host.rotation, host);
            // The prefix marks the instance by slot, followed by the item prefab name.
            inst.name = prefix + prefab.name;
            inst.SetActive(true);
        }
    }
}
