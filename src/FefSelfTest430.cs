/*
 * Checks that a model-swapped creature's Animator answers the attack triggers its weapons drive.
 * Each id from the filter is spawned in front of the player with its AI switched off. The
 * Animator's trigger parameters are gathered and compared against every trigger named by the
 * primary and secondary attacks of the Humanoid's default items and random weapons. A trigger with
 * no matching parameter is tolerated only when the Animator has an `attack` trigger and the
 * creature carries FefRealModel. The spawned object is destroyed after each id's step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v430: every attack trigger of a model-swapped creature has an Animator state, so
    // MonsterAI plays its attack pose. The Valheim Animator drives `attack` and
    // `attack<N>` triggers per animation, and the bestiary weapons name those
    // triggers. A creature whose triggers are not answered by the swapped-in
    // asset's Animator plays no attack at all - unless it carries
    // FefRealModel, whose trigger patches answer the weapon triggers with the
    // asset's attack animation. Statuses:
    //   attacktriggers
    public static class FefSelfTest430
    {
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        // Every trigger an attack drives: the combo family suffixes the step,
        // the random family the roll.
        internal static IEnumerable<string> Triggers(Attack a)
        {
            if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) yield break;
            // The chain count is checked first and wins over the random count: a chain of 3 on
            // "attack" yields attack0, attack1 and attack2. A random count of 2 or more is
            // suffixed the same way, and anything else yields the bare name.
            if (a.m_attackChainLevels > 1)
                for (int i = 0; i < a.m_attackChainLevels; i++) yield return a.m_attackAnimation + i;
            else if (a.m_attackRandomAnimations >= 2)
                for (int i = 0; i < a.m_attackRandomAnimations; i++) yield return a.m_attackAnimation + i;
            else yield return a.m_attackAnimation;
        }

        /// <summary>
        /// Walks default items first, then random weapons, and yields only the entries that have an
        /// ItemDrop.
        /// </summary>
        internal static IEnumerable<ItemDrop> Items(Humanoid h)
        {
            // A null array counts as empty, so a Humanoid with only one of the two lists still
            // works.
            foreach (GameObject g in (h.m_defaultItems ?? new GameObject[0]).Concat(h.m_randomWeapon ?? new GameObject[0]))
            {
                // Null slots and objects without an ItemDrop are skipped, not reported.
                ItemDrop it = g != null ? g.GetComponent<ItemDrop>() : null;
                if (it != null) yield return it;
            }
        }

        [FefScope("attacktriggers", "v430", new string[0],
            Doc = "every attack item trigger of a model-swapped creature has an Animator trigger (default Remorhaz; filter = ids): a creature whose items answer nowhere plays no attack")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // An empty filter falls back to "Remorhaz"; empty entries are dropped, so "A,,B" gives
            // A and B.
            string[] ids = (string.IsNullOrEmpty(filter) ? "Remorhaz" : filter)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string id in ids)
            {
                GameObject go = null;
                yield return Step(id + ": every attack item trigger has an Animator parameter (or the attack fallback on a FefRealModel)", () =>
                {
                    FefMonsterDef def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no bestiary entry " + id);
                    GameObject prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // Flattening the player's forward keeps the spawn 7 m ahead at the player's
                    // height even when the player's forward vector tilts.
                    Vector3 dir = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
                    go = UnityEngine.Object.Instantiate(prefab, player.transform.position + dir * 7f, Quaternion.identity);
                    BaseAI ai = go.GetComponent<BaseAI>();
                    // The AI is switched off so that the creature stays still while it is
                    // inspected.
                    if (ai != null) ai.enabled = false;
                    // Inactive children are searched too, and the first Animator that has a
                    // controller is the one that is checked.
                    Animator anim = go.GetComponentsInChildren<Animator>(true)
                        .FirstOrDefault(a => a.runtimeAnimatorController != null);
                    E(anim != null, "no Animator with a controller");
                    // Only trigger-type parameters count; bools or floats with an attack name do
                    // not satisfy a weapon trigger.
                    HashSet<string> triggers = new HashSet<string>(anim.parameters
                        .Where(p => p.type == AnimatorControllerParameterType.Trigger).Select(p => p.name));
                    // The fallback needs both parts: an `attack` trigger on the Animator and a
                    // FefRealModel on the creature.
                    bool attackMapped = triggers.Contains("attack")
                        && go.GetComponent<FefRealModel>() != null;
                    Humanoid h = go.GetComponent<Humanoid>();
                    E(h != null, "no Humanoid");
                    List<string> missing = new List<string>();
                    int total = 0;
                    // Both the primary and the secondary attack of each item are expanded into
                    // their triggers.
                    foreach (ItemDrop it in Items(h))
                        foreach (Attack a in new[] { it.m_itemData.m_shared.m_attack, it.m_itemData.m_shared.m_secondaryAttack })
                            foreach (string t in Triggers(a))
                            {
                                total++;
                                // Each miss is recorded as item name and trigger, such as
                                // "Claw:attack1"; the log and messages drop duplicates with
                                // Distinct.
                                if (!triggers.Contains(t)) missing.Add(it.name + ":" + t);
                            }
                    Log("  " + id + ": " + total + " attack triggers, Animator triggers "
                        + string.Join(",", triggers) + (missing.Count > 0
                            ? "; not native: " + string.Join(",", missing.Distinct())
                              + (attackMapped ? " (mapped to attack by the trigger patch)" : "")
                            : ""));
                    // A creature with zero triggers would pass the missing check trivially, so it
                    // is rejected first.
                    E(total > 0, id + " carries no attack item");
                    E(missing.Count == 0 || attackMapped, id + ": attack triggers with no Animator state and no attack fallback: " + string.Join(",", missing.Distinct()));
                    E(missing.Count == 0 || attackMapped, id + ": item triggers not answered by the Animator itself (add them to the asset's animator.triggers): " + string.Join(",", missing.Distinct()));
                }, 0.5f);
                // Runs after the step whether or not it threw; go stays null if the step failed
                // before Instantiate.
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }
    }
}
