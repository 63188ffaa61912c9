using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Sound from another creature: vanilla prefabs carry their voice as EffectLists with
    /// sfx_* AudioSources. Our copy takes the donors' sfx_* effects for hit, crit, death,
    /// alert, idle and wakeup, and for the attacks of its default items.
    /// Idle animations named in the definition are removed from RandomAnimation, and their
    /// clips are overridden with a plain idle clip.
    /// </summary>
    public static class FefCreatureVoice
    {
        // Record of what happened per monster, readable in BepInEx/LogOutput.log.
        public static readonly List<string> Log = new List<string>();
        /// <summary>
        /// Filled by SwapSlot during one ApplyVoice call, then written to Log as a single line and
        /// cleared there.
        /// </summary>
        private static readonly List<string> s_atkLog = new List<string>();

        // Ranged attack: a projectile or a triggered projectile.
        internal static bool IsRanged(Attack x) => x != null && (x.m_attackType == Attack.AttackType.Projectile || x.m_attackType == Attack.AttackType.TriggerProjectile);

        private static bool IsSound(EffectList.EffectData e) => e?.m_prefab != null && e.m_prefab.name.StartsWith("sfx_", System.StringComparison.OrdinalIgnoreCase);
        private static bool HasSound(EffectList l) => l?.m_effectPrefabs != null && l.m_effectPrefabs.Any(IsSound);

        /// <summary> Swap the sfx_* effects of one action; returns whether anything changed. </summary>
        private static bool Swap(EffectList mine, EffectList from)
        {
            // A null target or a donor without sound leaves our list unchanged.
            if (mine == null || !HasSound(from))
                return false;
            // Keep our own non-sound effects, take only the donor's sound effects.
            var keep = (mine.m_effectPrefabs ?? new EffectList.EffectData[0]).Where(e => !IsSound(e));
            // Our non-sound effects come first, followed by the donor's sounds. Any sound we had
            // before is dropped.
            mine.m_effectPrefabs = keep.Concat(from.m_effectPrefabs.Where(IsSound)).ToArray();
            return true;
        }

        /// <summary> First donor prefab whose list of this kind has any sound. </summary>
        private static EffectList Pick(IEnumerable<GameObject> donors, System.Func<GameObject, EffectList> get)
        {
            // Donors are searched in the order given in Voice, so each action can come from a
            // different donor.
            foreach (var g in donors)
            {
                var l = get(g);
                if (HasSound(l))
                    return l;
            }
            return null;
        }

        private static IEnumerable<ItemDrop.ItemData.SharedData> Attacks(GameObject go)
        {
            Humanoid h = go?.GetComponent<Humanoid>();
            if (h == null)
                yield break;
            var sets = (h.m_randomSets != null ? h.m_randomSets.Where(s => s?.m_items != null).Select(s => s.m_items) : Enumerable.Empty<GameObject[]>());
            // Null arrays are treated as empty. The order is default items, then the random
            // weapon, then random sets.
            foreach (var arr in new[] { h.m_defaultItems, h.m_randomWeapon }.Concat(sets))
                foreach (var it in arr ?? new GameObject[0])
                {
                    ItemDrop d = it?.GetComponent<ItemDrop>();
                    if (d != null)
                        yield return d.m_itemData.m_shared;
                }
        }

        public static void Apply(GameObject prefab, FefMonsterDef d)
        {
            if (prefab == null || d == null)
                return;
            if (!string.IsNullOrEmpty(d.Voice))
                ApplyVoice(prefab, d);
            if (!string.IsNullOrEmpty(d.DropIdles))
                ApplyIdles(prefab, d);
            // Never cleared, so it is filtered by Id plus a space. That way monster "A" does not
            // pick up the lines of "A2". If Apply runs twice for one Id, the earlier lines are
            // logged again.
            foreach (var x in Log.Where(x => x.StartsWith(d.Id + " ")))
                Jotunn.Logger.LogInfo("CreatureVoice: " + x);
        }

        private static void ApplyVoice(GameObject prefab, FefMonsterDef d)
        {
            // Names are trimmed, and unknown names are skipped without notice. The order is kept
            // for Pick.
            var donors = d.Voice.Split(',').Select(s => Jotunn.Managers.PrefabManager.Instance.GetPrefab(s.Trim())).Where(g => g != null).ToList();
            if (donors.Count == 0)
            {
                Log.Add(d.Id + " voice: no donor prefab in '" + d.Voice + "'");
                return;
            }
            List<string> swapped = new List<string>();

            Character mech = prefab.GetComponent<Character>();
            if (mech != null)
            {
                if (Swap(mech.m_hitEffects, Pick(donors, g => g.GetComponent<Character>()?.m_hitEffects))) swapped.Add("hit");
                if (Swap(mech.m_critHitEffects, Pick(donors, g => g.GetComponent<Character>()?.m_critHitEffects))) swapped.Add("crit");
                if (Swap(mech.m_deathEffects, Pick(donors, g => g.GetComponent<Character>()?.m_deathEffects))) swapped.Add("death");
            }
            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                if (Swap(ai.m_alertedEffects, Pick(donors, g => g.GetComponent<BaseAI>()?.m_alertedEffects))) swapped.Add("alert");
                if (Swap(ai.m_idleSound, Pick(donors, g => g.GetComponent<BaseAI>()?.m_idleSound))) swapped.Add("idle");
            }
            // Wakeup is swapped only when both our AI and the donor's AI are MonsterAI.
            if (ai is MonsterAI mai)
                if (Swap(mai.m_wakeupEffects, Pick(donors, g => g.GetComponent<MonsterAI>()?.m_wakeupEffects))) swapped.Add("wakeup");

            // Humanoid attack sounds: each default item is replaced by its own clone, whose
            // start/trigger/hit effects take the donors' attack sounds.
            var dAtk = donors.SelectMany(Attacks).ToList();
            Humanoid own = prefab.GetComponent<Humanoid>();
            if (own != null && dAtk.Count > 0)
            {
                int n = 0;
                // Entries without an ItemDrop stay as they were. Every other default item becomes
                // its per-monster clone.
                own.m_defaultItems = (own.m_defaultItems ?? new GameObject[0]).Select(it => OwnAttack(it, d, dAtk, ref n)).ToArray();
                if (n > 0)
                    swapped.Add("attack x" + n);
            }
            if (s_atkLog.Count > 0)
            {
                Log.Add(d.Id + " attack sounds: " + string.Join("; ", s_atkLog));
                s_atkLog.Clear();
            }
            else if (own != null)
                Log.Add(d.Id + " attack sounds: none found in " + dAtk.Count + " donor attacks");

            Log.Add(d.Id + " voice from " + string.Join("+", donors.Select(g => g.name)) + ": " + (swapped.Count > 0 ? string.Join(", ", swapped) : "nothing swapped"));
        }

        /// <summary> Clone one item for this monster and give the clone the donors' attack sounds; counts changed items in n. </summary>
        private static GameObject OwnAttack(GameObject it, FefMonsterDef d, List<ItemDrop.ItemData.SharedData> dAtk, ref int n)
        {
            ItemDrop idrop = it?.GetComponent<ItemDrop>();
            if (idrop == null)
                return it;
            string name = d.PrefabName + "_" + it.name;
            // Own copy of the item per monster, so the original item stays untouched.
            GameObject my = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name)
                ?? Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, it);
            if (my == null)
                return it;
            var mineShared = my.GetComponent<ItemDrop>().m_itemData.m_shared;
            Attack mineA = mineShared.m_attack;
            var shared = idrop.m_itemData.m_shared;
            Attack a = shared.m_attack;
            // Sounds the item already has; donor sounds with these names are not taken.
            var ours = new HashSet<string>(
                (new[] { shared.m_startEffect, shared.m_triggerEffect, shared.m_hitEffect, a?.m_startEffect, a?.m_triggerEffect, a?.m_hitEffect })
                .Where(l => l?.m_effectPrefabs != null)
                .SelectMany(l => l.m_effectPrefabs)
                .Where(IsSound)
                .Select(e => e.m_prefab.name));
            // A melee item takes no sounds from the donors' ranged attacks.
            bool melee = !IsRanged(a);
            // Donors without an attack count as melee, because IsRanged(null) is false. A ranged
            // item accepts every donor attack.
            var dAtk2 = dAtk.Where(s => !melee || !IsRanged(s.m_attack)).ToList();
            EffectList donorOwn(EffectList l)
            {
                // Only sfx_ effects whose name contains "attack" and that the item lacks are used.
                // Null means none, which SwapSlot skips.
                EffectList.EffectData[] own = l?.m_effectPrefabs?.Where(e => IsSound(e)
                    && e.m_prefab.name.IndexOf("attack", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && !ours.Contains(e.m_prefab.name)).ToArray();
                if (own == null || own.Length == 0)
                    return null;
                var lst = new EffectList();
                lst.m_effectPrefabs = own;
                return lst;
            }
            bool any = false;
            // For each donor item, the shared list is tried before its attack list, and the first
            // one with sound wins.
            if (SwapSlot(mineShared.m_startEffect, mineA.m_startEffect, dAtk2.SelectMany(s => new[] { donorOwn(s.m_startEffect), donorOwn(s.m_attack?.m_startEffect) }), "start", it.name)) any = true;
            if (SwapSlot(mineShared.m_triggerEffect, mineA.m_triggerEffect, dAtk2.SelectMany(s => new[] { donorOwn(s.m_triggerEffect), donorOwn(s.m_attack?.m_triggerEffect) }), "trigger", it.name)) any = true;
            if (SwapSlot(mineShared.m_hitEffect, mineA.m_hitEffect, dAtk2.SelectMany(s => new[] { donorOwn(s.m_hitEffect), donorOwn(s.m_attack?.m_hitEffect) }), "hit", it.name)) any = true;
            // The clone replaces the item even when no slot changed. n only counts items that did
            // change.
            if (any) n++;
            return my;
        }

        /// <summary> Put the first donor list with sound into one slot of the item copy, on the shared and/or attack list that had sound. </summary>
        private static bool SwapSlot(EffectList shared, EffectList attack, IEnumerable<EffectList> donorLists, string slot, string item)
        {
            EffectList lst = donorLists.FirstOrDefault(HasSound);
            if (lst == null)
                return false;
            // Sound goes to whichever of the two lists already had sound, and to both if both did.
            bool toS = HasSound(shared), toA = HasSound(attack);
            if (!toA && !toS)
                toS = true; // neither had sound: put it on the shared slot
            if (toS)
                Swap(shared, lst);
            if (toA)
                Swap(attack, lst);
            s_atkLog.Add(item + " " + slot + "=" + string.Join("+", lst.m_effectPrefabs.Where(IsSound).Select(e => e.m_prefab.name)));
            return true;
        }

        private static void ApplyIdles(GameObject prefab, FefMonsterDef d)
        {
            // Runs before the RandomAnimation check, so clips are overridden even on a prefab
            // without one.
            DropClips(prefab, d);
            RandomAnimation ra = prefab.GetComponentInChildren<RandomAnimation>(true);
            if (ra == null)
            {
                Log.Add(d.Id + " idles: no RandomAnimation");
                return;
            }
            List<string> before = ra.m_values.Select(v => v.m_name + "(" + v.m_values + ")").ToList();
            // Matches the exact lowercase word "all" after trimming. DropClips skips this case
            // too.
            if (d.DropIdles.Trim() == "all")
            {
                Object.DestroyImmediate(ra);
                Log.Add(d.Id + " idles: all removed [" + string.Join(" ", before) + "]");
                return;
            }
            string[] words = d.DropIdles.Split(',').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
            // Case-insensitive substring match, so "idle" also removes "idle2". A null name
            // matches nothing.
            var removed = ra.m_values.Where(v => words.Any(w => (v.m_name ?? "").ToLowerInvariant().Contains(w))).ToList();
            foreach (var v in removed)
                ra.m_values.Remove(v);
            Log.Add(d.Id + " idles [" + string.Join(" ", before) + "]: removed " + (removed.Count > 0 ? string.Join(" ", removed.Select(v => v.m_name)) : "none"));
        }

        /// <summary>
        /// Drop the clips (override them to a kept idle clip) and leave the state machine untouched.
        /// </summary>
        private static void DropClips(GameObject prefab, FefMonsterDef d)
        {
            Animator anim = prefab.GetComponentInChildren<Animator>(true);
            RuntimeAnimatorController baseCtrl = anim != null ? anim.runtimeAnimatorController : null;
            if (baseCtrl == null || d.DropIdles.Trim() == "all")
                return;
            string[] words = d.DropIdles.Split(',').Select(w => w.Trim().ToLowerInvariant()).Where(w => w.Length > 0).ToArray();
            // Distinct is needed because a clip used by several states is listed more than once.
            var clips = baseCtrl.animationClips.Where(c => c != null).Distinct().ToList();
            var drop = clips.Where(c => words.Any(w => c.name.ToLowerInvariant().Contains(w))).ToList();
            if (drop.Count == 0)
            {
                Log.Add(d.Id + " clips: none named " + d.DropIdles);
                return;
            }
            // The replacement must not be dropped itself, must contain "idle" and must not contain
            // "swim". Taking the first by name keeps the choice the same on every run.
            var idle = clips.Where(c => !drop.Contains(c) && c.name.ToLowerInvariant().Contains("idle") && !c.name.ToLowerInvariant().Contains("swim")).OrderBy(c => c.name).FirstOrDefault();
            if (idle == null)
            {
                Log.Add(d.Id + " clips: no plain idle to play instead of " + string.Join(" ", drop.Select(c => c.name)));
                return;
            }
            // An existing override is unwrapped, so overrides are never nested on top of each
            // other.
            AnimatorOverrideController ctrl = new AnimatorOverrideController(baseCtrl is AnimatorOverrideController o ? o.runtimeAnimatorController : baseCtrl) { name = baseCtrl.name + "_" + d.Id };
            var ov = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            ctrl.GetOverrides(ov);
            // Keeps the overrides already set, so earlier replacements survive.
            if (baseCtrl is AnimatorOverrideController o2)
            {
                var ex = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                o2.GetOverrides(ex);
                ov = ex;
            }
            // An override counts as dropped if its original or its current clip is dropped.
            ov = ov.Select(p => drop.Contains(p.Value ?? p.Key) || drop.Contains(p.Key) ? new KeyValuePair<AnimationClip, AnimationClip>(p.Key, idle) : p).ToList();
            ctrl.ApplyOverrides(ov);
            // Set on the prefab, so every instance spawned from it uses this controller.
            anim.runtimeAnimatorController = ctrl;
            Log.Add(d.Id + " clips: " + string.Join(" ", drop.Select(c => c.name)) + " play " + idle.name + " instead");
        }
    }
}
