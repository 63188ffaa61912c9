using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Marker on prefabs that carry a real 3D model; records the model name.
    /// </summary>
    public class FefRealModel : MonoBehaviour
    {
        public string Model;
    }

    /// <summary>
    /// Skips VisEquipment.UpdateVisuals on objects that carry a FefRealModel.
    /// </summary>
    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefRealModel_VisEquipment_Patch
    {
        // Per-instance cache of the component lookup, cleared when it grows large.
        private static readonly Dictionary<int, bool> s_has = new Dictionary<int, bool>();

        /// <summary>
        /// Returning false skips the original method, so equipment visuals are never built on
        /// real-model creatures.
        /// </summary>
        private static bool Prefix(VisEquipment __instance)
        {
            int id = __instance.GetInstanceID();
            if (!s_has.TryGetValue(id, out var has))
            {
                // The size cap bounds the cache's growth, since entries for destroyed instances
                // are never removed.
                if (s_has.Count > 4096)
                {
                    s_has.Clear();
                }
                // The result is cached per instance id, which assumes the component is never added
                // or removed after the first call.
                has = __instance.TryGetComponent<FefRealModel>(out _);
                s_has[id] = has;
            }
            return !has;
        }
    }

    /// <summary>
    /// On objects with a real model, a trigger the animator's controller does
    /// not know is dropped when it is not an attack (or is an emote), and
    /// otherwise replaced by "attack".
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    public static class FefRealModel_Trigger_Patch
    {
        private static readonly Dictionary<RuntimeAnimatorController, HashSet<string>> s_params
            = new Dictionary<RuntimeAnimatorController, HashSet<string>>();

        private static readonly HashSet<string> NotAttacks = new HashSet<string>
        {
            "stagger", "jump", "wakeup", "consume", "eat", "interact", "equip_hip",
            "fly_takeoff", "fly_land", "attack_abort", "detach", "emote_stop", "knockdown",
        };

        /// <summary>
        /// name is passed by ref so a trigger can be renamed before the original runs. Returning
        /// false drops the trigger.
        /// </summary>
        private static bool Prefix(ZSyncAnimation __instance, Animator ___m_animator, ref string name)
        {
            if (___m_animator == null
                || __instance.GetComponent<FefRealModel>() == null)
            {
                return true;
            }
            var ctrl = ___m_animator.runtimeAnimatorController;
            if (ctrl == null)
            {
                return true;
            }
            if (!s_params.TryGetValue(ctrl, out var set))
            {
                // Parameter names are cached per controller. All objects sharing a controller
                // share one set.
                s_params[ctrl] = set = new HashSet<string>(___m_animator.parameters.Select(p => p.name));
            }
            if (set.Contains(name))
            {
                return true;
            }
            // Non-attack triggers would play a wrong animation, so they are dropped rather than
            // mapped to "attack".
            if (NotAttacks.Contains(name) || name.StartsWith("emote"))
            {
                return false;
            }
            // Any other unknown trigger is assumed to be an attack, and the model's controller
            // must define "attack".
            name = "attack";
            return true;
        }
    }

    /// <summary>
    /// After Character.Awake, a character with a real model and no m_head gets
    /// the Head bone under Visual, else m_eye, else its own transform.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class FefRealModel_Head_Patch
    {
        private static void Postfix(Character __instance)
        {
            // An m_head that is already set is never overwritten.
            if (__instance.m_head == null && __instance.GetComponent<FefRealModel>() != null)
            {
                var visual = __instance.transform.Find("Visual");
                // The depth-first search returns the first child named "Head" under Visual.
                __instance.m_head = (visual != null ? Utils.FindChild(visual, "Head", Utils.IterativeSearchType.DepthFirst) : null) ?? __instance.m_eye ?? __instance.transform;
            }
        }
    }
}
