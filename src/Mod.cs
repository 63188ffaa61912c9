/*
 * Retargets a character's visible skeleton onto a swapped-in model and adapts two vanilla systems
 * to characters marked with FefRealModel. FefFollowBones.Attach pairs bones by name and records
 * their starting rotations. Each LateUpdate then copies every source bone's rotation change onto
 * its follower. For marked characters, one Harmony prefix skips VisEquipment.UpdateVisuals, and
 * another drops or rewrites animation triggers that the Animator controller does not define.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    // Makes the visible character skeleton follow the (swapped) model's skeleton by bone NAME.
    [DefaultExecutionOrder(10000)]
    public class FefFollowBones : MonoBehaviour
    {
        public const string Prefix = "FefFollow_";

        /// <summary>
        /// The arrays are parallel, with index i pairing a follower bone with the bone it copies,
        /// and Attach gives all five the same length. The empty defaults make LateUpdate do nothing
        /// until Attach runs.
        /// </summary>
        public Transform[] Own = { };
        public Transform[] Src = { };
        // Bind-pose local rotations of each parallel pair, plus the parent-space map that
        // carries Src's rotational change since bind into Own's parent space.
        public Quaternion[] OwnBind = { };
        public Quaternion[] SrcBind = { };
        public Quaternion[] ParentMap = { };

        // Pairs every 'FefFollow_<name>' entry of 'live' with its '<name>' entry and attaches the
        // follower to 'root'. Returns the pair count; zero means there's nothing to follow.
        public static int Attach(GameObject root, Dictionary<string, Transform> live)
        {
            // For example, the keys "FefFollow_Spine" and "Spine" become one pair whose Own is the
            // FefFollow_Spine transform and whose Src is the Spine transform. A "FefFollow_Tail"
            // with no "Tail" key is dropped.
            List<(Transform Own, Transform Src)> pairs = live
                .Where(kv => kv.Key.StartsWith(Prefix) && live.ContainsKey(kv.Key.Substring(Prefix.Length)))
                .Select(kv => (kv.Value, live[kv.Key.Substring(Prefix.Length)]))
                .ToList();
            if (pairs.Count == 0)
            {
                return 0;
            }

            // An existing follower on root is reused and its arrays are replaced wholesale. When
            // nothing pairs, no component is added.
            FefFollowBones follow = root.GetComponent<FefFollowBones>() ?? root.AddComponent<FefFollowBones>();
            follow.Own = pairs.Select(p => p.Own).ToArray();
            follow.Src = pairs.Select(p => p.Src).ToArray();
            // Rotations are sampled now, so every later frame is measured against this moment and
            // Attach must run while both rigs are in their reference pose. Each Own bone needs a
            // parent, because its parent's rotation is read.
            follow.OwnBind = pairs.Select(p => p.Own.localRotation).ToArray();
            follow.SrcBind = pairs.Select(p => p.Src.localRotation).ToArray();
            follow.ParentMap = pairs.Select(p => Quaternion.Inverse(p.Own.parent.rotation) * p.Src.parent.rotation).ToArray();
            return pairs.Count;
        }

        private void LateUpdate()
        {
            for (int i = 0; i < Own.Length; i++)
            {
                // Destroyed bones are skipped one at a time, so the rest keep following.
                if (Own[i] == null || Src[i] == null)
                {
                    continue;
                }
                // delta is Src's rotation change since Attach, in Src's parent frame. Conjugating
                // it by ParentMap moves it into Own's parent frame before it is applied to
                // OwnBind. If Src has not moved, delta is identity and Own returns to OwnBind.
                Quaternion delta = Src[i].localRotation * Quaternion.Inverse(SrcBind[i]);
                Own[i].localRotation = ParentMap[i] * delta * Quaternion.Inverse(ParentMap[i]) * OwnBind[i];
            }
        }
    }

    public class FefRealModel : MonoBehaviour
    {
        public string Model;
    }

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    public static class FefRealModel_VisEquipment_Patch
    {
        private static readonly Dictionary<int, bool> s_has = new Dictionary<int, bool>();

        private static bool Prefix(VisEquipment __instance)
        {
            int id = __instance.GetInstanceID();
            // Component presence is cached per instance ID on the first call, so a FefRealModel
            // added later is only seen after the cache is cleared. The whole cache is dropped once
            // it passes 4096 entries.
            if (!s_has.TryGetValue(id, out bool has))
            {
                if (s_has.Count > 4096)
                {
                    s_has.Clear();
                }
                has = __instance.TryGetComponent<FefRealModel>(out _);
                s_has[id] = has;
            }
            return !has;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    public static class FefRealModel_Trigger_Patch
    {
        private static readonly Dictionary<RuntimeAnimatorController, HashSet<string>> s_params = new Dictionary<RuntimeAnimatorController, HashSet<string>>();

        private static readonly HashSet<string> NotAttacks = new HashSet<string>
        {
            "stagger", "jump", "wakeup", "consume", "eat", "interact", "equip_hip", "fly_takeoff", "fly_land", "attack_abort", "detach", "emote_stop", "knockdown"
        };

        private static bool Prefix(ZSyncAnimation __instance, Animator ___m_animator, ref string name)
        {
            if (___m_animator == null || __instance.GetComponent<FefRealModel>() == null)
            {
                return true;
            }
            RuntimeAnimatorController controller = ___m_animator.runtimeAnimatorController;
            if (controller == null)
            {
                return true;
            }
            // Parameter names are cached per controller, so characters sharing a controller share
            // one set.
            if (!s_params.TryGetValue(controller, out HashSet<string> parameters))
            {
                s_params[controller] = parameters = new HashSet<string>(___m_animator.parameters.Select(p => p.name));
            }
            // Triggers the controller defines pass through unchanged, even ones listed in
            // NotAttacks.
            if (parameters.Contains(name))
            {
                return true;
            }
            if (NotAttacks.Contains(name) || name.StartsWith("emote"))
            {
                return false;
            }
            // Any other undefined trigger is rewritten through the ref parameter before the
            // original runs, so a missing "swing_axe" becomes "attack".
            name = "attack";
            return true;
        }
    }
}
