/*
 * Keeps each live fiend's appearance in step with the FefFiendBody look tables, and keeps fiends
 * off the stock creature and equipment paths. FefFiendLook applies a look in Awake and again
 * whenever FefFiendBody.Version differs from the version it last applied. On each apply, the owner
 * writes the race key, model, colours and items, every peer refreshes the visuals and the race
 * body, and the bone scales are cached for LateUpdate to reapply after animation. Harmony patches
 * prepare the looks before registration, rig customized fiend prefabs, skip creature parts and
 * model swaps for prefabs carrying FefFiendLook, replace SetupVisEquipment for fiends, and swallow
 * NullReferenceExceptions while dressing and in AttachArmor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Re-dresses a live fiend from FefFiendBody whenever its look tables change.</summary>
    public class FefFiendLook : MonoBehaviour
    {
        public string Id;

        /// <summary>
        /// Version last applied. It keeps its start value until Apply gets past its checks, so
        /// Update retries each frame while the look or the net view is missing.
        /// </summary>
        private int m_applied = -1;
        private Humanoid m_hum;
        private VisEquipment m_vis;
        private ZNetView m_nview;
        private Animator m_anim;
        private FairyRaceLooks m_looks;
        /// <summary>
        /// Bone transforms paired with a uniform scale, rebuilt by each Apply and written every
        /// LateUpdate.
        /// </summary>
        private readonly List<KeyValuePair<Transform, float>> m_bones = new List<KeyValuePair<Transform, float>>();
        /// <summary>
        /// Resolved once for all instances. If FairyRaceLooks has no UpdateNpc, this is null and
        /// Apply skips the race body.
        /// </summary>
        private static readonly MethodInfo s_updateNpc = AccessTools.Method(typeof(FairyRaceLooks), "UpdateNpc");

        private void Awake()
        {
            m_hum = GetComponent<Humanoid>();
            m_vis = GetComponent<VisEquipment>();
            m_nview = GetComponent<ZNetView>();
            // Added when absent so the race body can be built on any fiend.
            m_looks = GetComponent<FairyRaceLooks>() ?? gameObject.AddComponent<FairyRaceLooks>();

            // Awake does not mark the version on failure, so a throw before the version is stored
            // is retried by Update.
            try { Apply(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Fiends: look of " + Id + ": " + e.Message); }
        }

        private void Update()
        {
            // Poll runs every frame on every fiend, before Version is compared.
            FefFiendBody.Poll();
            if (m_applied != FefFiendBody.Version)
            {
                try { Apply(); }
                catch (Exception e) { m_applied = FefFiendBody.Version; Jotunn.Logger.LogWarning("Fiends: look of " + Id + ": " + e.Message); }
            }
        }

        private void Apply()
        {
            FefFiendBody.Look l = FefFiendBody.Get(Id);
            // Returns before m_applied is set, so the next Update tries again.
            if (l == null || m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            m_applied = FefFiendBody.Version;

            // Only the owning peer writes the ZDO race key and the model, colours and items; every
            // peer then refreshes the visuals below.
            if (m_nview.IsOwner())
            {
                // An id with no race stores an empty string, overwriting any race key left from
                // before.
                m_nview.GetZDO().Set(FairyRaceLooks.ZdoRaceKey, FefFiendBody.RaceOf(Id) ?? "");

                if (m_vis != null)
                {
                    m_vis.SetModel(l.Female ? 1 : 0);
                    m_vis.SetSkinColor(l.Skin);
                    m_vis.SetHairColor(l.HairColor);
                    // Passing false means Dress leaves the model and colours alone, since they are
                    // set just above, and sets the left item when one is named.
                    Dress(m_vis, l, false);
                }
            }

            if (m_vis != null)
            {
                // A failure here is ignored so the race body and the bones are still applied.
                try { m_vis.UpdateVisuals(); } catch { }
            }

            // The race body.
            if (m_looks != null && s_updateNpc != null)
            {
                try { s_updateNpc.Invoke(m_looks, null); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Fiends: race look of " + Id + ": " + (e.InnerException ?? e).Message); }
            }

            // Looked up after the race body is built, so it finds the animator present at that
            // point.
            m_anim = GetComponentInChildren<Animator>();
            if (m_anim != null)
            {
                // Any failure setting the parameter is ignored.
                try { m_anim.SetBool("wakeup", false); } catch { }
            }

            // For example, a Bones entry ("Head", 1.5) with a child named Head adds that transform
            // with 1.5. Names that are not found are dropped without notice.
            m_bones.Clear();
            if (m_anim != null)
            {
                foreach (KeyValuePair<string, float> kv in l.Bones)
                {
                    Transform t = Utils.FindChild(m_anim.transform, kv.Key);
                    if (t != null)
                    {
                        m_bones.Add(new KeyValuePair<Transform, float>(t, kv.Value));
                    }
                }
            }
        }

        private void LateUpdate()
        {
            // Bone scales are set again after the animator has run.
            for (int i = 0; i < m_bones.Count; i++)
            {
                // Transforms destroyed since Apply compare equal to null under Unity and are
                // skipped.
                if (m_bones[i].Key != null)
                {
                    // Scale is uniform, so 1.5 becomes (1.5, 1.5, 1.5) and overrides whatever the
                    // animator set this frame.
                    m_bones[i].Key.localScale = Vector3.one * m_bones[i].Value;
                }
            }
            if (m_anim != null)
            {
                FefFiendBody.Look l = FefFiendBody.Get(Id);
                // A missing look falls back to normal speed, 1.
                float speed = l != null ? l.Anim : 1f;
                // The animator speed is pinned to the look's pace, but not during an attack, so the swing keeps its own timing.
                bool attacking = m_hum == null || m_hum.InAttack();
                // A null humanoid counts as attacking, so the speed is then never changed. The
                // 0.01 tolerance avoids rewriting the speed each frame; for example, with a look
                // pace of 0.8 an animator already at 0.805 is left alone.
                if (!attacking && Mathf.Abs(m_anim.speed - speed) > 0.01f)
                {
                    m_anim.speed = speed;
                }
            }
        }

        /// <summary>Dresses a visual from a fiend look; a ragdoll also gets the body model and colours.</summary>
        internal static void Dress(VisEquipment vis, FefFiendBody.Look l, bool ragdoll)
        {
            // With no body model the visual is not ready, and nothing is set.
            if (vis == null || vis.m_bodyModel == null)
            {
                return;
            }
            vis.SetHairItem(FefFiendBody.Hash(l.Hair));
            vis.SetBeardItem(FefFiendBody.Hash(l.Beard));
            vis.SetChestItem(FefFiendBody.Hash(l.Chest));
            vis.SetLegItem(FefFiendBody.Hash(l.Legs));
            vis.SetHelmetItem(FefFiendBody.Hash(l.Helmet));
            // The cape goes into the shoulder slot with variant 0 and quality 1.
            vis.SetShoulderItem(FefFiendBody.Hash(l.Cape), 0, 1);
            vis.SetUtilityItem(FefFiendBody.Hash(l.Utility));
            // The left item is set only on a live visual and only when named; otherwise the
            // current left item stays.
            if (!ragdoll && !string.IsNullOrEmpty(l.Left))
            {
                vis.SetLeftItem(FefFiendBody.Hash(l.Left), 0, 1);
            }
            if (ragdoll)
            {
                // A ragdoll is built in the race body as well.
                vis.SetModel(l.Female ? 1 : 0);
                vis.SetSkinColor(l.Skin);
                vis.SetHairColor(l.HairColor);
            }
        }
    }

    /// <summary>Prepares the fiend looks before the bestiary registers its creatures.</summary>
    [HarmonyPatch(typeof(FefBestiary), nameof(FefBestiary.RegisterCreatures))]
    public static class FefFiendBody_Register_Patch
    {
        private static void Prefix()
        {
            // Runs only while the bestiary is not yet registered; a failure is logged and
            // registration still goes ahead.
            try { if (!FefBestiary.Registered) { FefFiendBody.Prepare(); } }
            catch (Exception e) { Jotunn.Logger.LogWarning("Fiends: prepare: " + e.Message); }
        }
    }

    /// <summary>Rigs a fiend prefab once the bestiary has customized it.</summary>
    [HarmonyPatch(typeof(FefBestiary), nameof(FefBestiary.Customize))]
    public static class FefFiendBody_Customize_Patch
    {
        private static void Postfix(GameObject prefab, FefMonsterDef d)
        {
            // Only prefabs that already carry FefFiendLook are rigged.
            if (prefab != null && d != null && prefab.GetComponent<FefFiendLook>() != null)
            {
                FefFiendBody.Rig(prefab, d);
            }
        }
    }

    /// <summary>Fiends skip the creature parts.</summary>
    [HarmonyPatch(typeof(FefCreatureParts), nameof(FefCreatureParts.Apply))]
    public static class FefFiendBody_Parts_Patch
    {
        /// <summary>
        /// Non-fiend prefabs run the original; for a fiend the original is skipped and reports
        /// false.
        /// </summary>
        private static bool Prefix(GameObject prefab, ref bool __result)
        {
            if (prefab == null || prefab.GetComponent<FefFiendLook>() == null)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    /// <summary>Fiends skip the creature model swap.</summary>
    [HarmonyPatch(typeof(FefCreatureModels), nameof(FefCreatureModels.Apply))]
    public static class FefFiendBody_Models_Patch
    {
        /// <summary>
        /// Same rule as the parts patch: fiends skip the original and get false.
        /// </summary>
        private static bool Prefix(GameObject prefab, ref bool __result)
        {
            if (prefab == null || prefab.GetComponent<FefFiendLook>() == null)
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    /// <summary>Dresses fiends on a safe path and keeps a NullReferenceException in their dressing from reaching the game.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    public static class FefFiendLook_Vis_Patch
    {
        /// <summary>Sets a fiend's equipment visuals in place of the stock method.</summary>
        private static bool Prefix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            // Humanoids that are not fiends use the stock method.
            if (!IsFiend(__instance))
            {
                return true;
            }
            // For a ragdoll or a missing visual nothing is dressed here, and the stock method is
            // still skipped.
            if (isRagdoll || visEq == null)
            {
                return false;
            }
            try
            {
                // Each slot comes from the humanoid's own item. A missing item gives hash 0 with
                // variant and quality 0.
                visEq.SetLeftItem(Hash(__instance.m_leftItem), __instance.m_leftItem?.m_variant ?? 0, __instance.m_leftItem?.m_quality ?? 0);
                visEq.SetRightItem(Hash(__instance.m_rightItem), __instance.m_rightItem?.m_quality ?? 0);
                visEq.SetChestItem(Hash(__instance.m_chestItem));
                visEq.SetLegItem(Hash(__instance.m_legItem));
                visEq.SetHelmetItem(Hash(__instance.m_helmetItem));
                visEq.SetShoulderItem(Hash(__instance.m_shoulderItem), __instance.m_shoulderItem?.m_variant ?? 0, __instance.m_shoulderItem?.m_quality ?? 0);
                visEq.SetUtilityItem(Hash(__instance.m_utilityItem));
                // The trinket is set by prefab name, or an empty string when there is none.
                visEq.SetTrinketItem(__instance.m_trinketItem?.m_dropPrefab != null ? __instance.m_trinketItem.m_dropPrefab.name : "");
            }
            catch (Exception e) { Debug.Log("[FefFiendVis] " + __instance.name + " safe dressing: " + e.Message); }
            // Always false, so the stock method never runs for a fiend, even after a failure
            // above.
            return false;
        }

        private static int Hash(ItemDrop.ItemData it)
        {
            // Stable hash of the drop prefab's name, or 0 when there is no item or no prefab.
            return it?.m_dropPrefab != null ? it.m_dropPrefab.name.GetStableHashCode() : 0;
        }

        /// <summary>A live fiend carries a FefFiendLook; a destroyed one is recognized by its name token.</summary>
        private static bool IsFiend(Humanoid h)
        {
            // The object cast tests for a true null reference. On the next line, Unity's
            // overloaded != is false for a destroyed object, which sends it to the name-token
            // test.
            if ((object)h == null) { return false; }
            try { return h != null ? h.GetComponent<FefFiendLook>() != null : h.m_name != null && FefFiendBody.IsFiendToken(h.m_name); }
            catch (Exception) { return false; }
        }

        /// <summary>Logs any exception from the dressing and swallows a NullReferenceException for fiends and FEF_ prefabs.</summary>
        private static Exception Finalizer(Exception __exception, Humanoid __instance)
        {
            // Harmony runs this finalizer after the prefix, the original and the postfix, with any
            // exception that escaped them.
            if (__exception != null)
            {
                bool fiend = IsFiend(__instance);
                bool def = fiend || (__instance != null && __instance != null && __instance.name != null && __instance.name.StartsWith("FEF_"));
                Debug.Log("[FefFiendVis] " + (__instance != null && __instance != null ? __instance.name : "null") + " fiend=" + fiend + " " + __exception);
                // Only a NullReferenceException from a fiend or a FEF_ instance is swallowed.
                // Every other exception is logged and rethrown.
                if (def && __exception is NullReferenceException)
                {
                    return null;
                }
            }
            return __exception;
        }

        /// <summary>
        /// Runs even when the prefix skipped the original, laying the fiend's look over the
        /// equipment just set.
        /// </summary>
        private static void Postfix(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (visEq == null || isRagdoll)
            {
                return;
            }
            FefFiendLook look = __instance.GetComponent<FefFiendLook>();
            if (look == null)
            {
                return;
            }
            FefFiendBody.Look l = FefFiendBody.Get(look.Id);
            if (l == null || visEq.m_bodyModel == null)
            {
                return;
            }
            // Dress gets false here, because ragdolls returned above. Failures are ignored so the
            // equipment set by the prefix stands.
            try { FefFiendLook.Dress(visEq, l, isRagdoll); }
            catch (Exception) { }
        }
    }

    /// <summary>Last resort under the guard above: drop the attachment instead of letting a detached root NRE the game.</summary>
    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.AttachArmor))]
    public static class FefVis_AttachArmor_Guard_Patch
    {
        private static bool Prefix(VisEquipment __instance, ref List<GameObject> __result)
        {
            // Continues only when ObjectDB, the body model and the visual all exist. Otherwise it
            // returns a null list and attaches nothing.
            if (ObjectDB.instance != null && __instance.m_bodyModel != null && __instance.m_visual != null)
            {
                return true;
            }
            __result = null;
            return false;
        }

        private static Exception Finalizer(Exception __exception, ref List<GameObject> __result)
        {
            // A NullReferenceException from AttachArmor becomes a null result; any other exception
            // passes through.
            if (__exception is NullReferenceException)
            {
                Debug.Log("[FefFiendVis] AttachArmor NRE swallowed");
                __result = null;
                return null;
            }
            return __exception;
        }
    }
}
