/*
 * Checks that no sound effect collected from the FEF_Chimera prefab has "wolf" in its name, and
 * that a clone of it carries a head driver whose description shows the expected table. Sfx filters
 * an EffectList to prefab names starting with sfx_. Sounds walks the Character, BaseAI, MonsterAI
 * and default-item effect lists and tags each name with where it was found. Run gathers the
 * Chimera list once before the steps and logs it beside Lox, Troll and Wolf for comparison. Both
 * steps then read that shared prefab and list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// v409 (2026-12-03): the Chimera's voice reads as its own, not the
    /// Wolf it inherits from. Its prefab's sound tables (hit, death,
    /// alert, idle, wakeup and its default items' effects) must carry no
    /// vanilla 'wolf' sfx. Also: a clone of the Chimera, with the
    /// candidate model applied when there is one, carries a head driver
    /// that reads the drive table; a shipped Chimera on its own rig with
    /// no FefXHead chain is skipped.
    /// </summary>
    public static class FefSelfTest409
    {
        /// <summary>
        /// A null list or null effect array yields an empty sequence. Null entries and null prefabs
        /// are skipped, and the sfx_ prefix check ignores case.
        /// </summary>
        static IEnumerable<string> Sfx(EffectList l)
        {
            if (l?.m_effectPrefabs != null)
                return l.m_effectPrefabs
                    .Where(e => e != null && e.m_prefab != null &&
                        e.m_prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.m_prefab.name);
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// With attacksOnly true, only the default items' effects are collected; otherwise the
        /// creature's hit, death, alert, idle and wakeup lists come first. Each entry pairs a label
        /// such as "Sword start" with an sfx prefab name, and duplicates are kept.
        /// </summary>
        internal static List<KeyValuePair<string, string>> Sounds(
            GameObject go, bool attacksOnly)
        {
            var found = new List<KeyValuePair<string, string>>();
            if (!attacksOnly)
            {
                Character c = go.GetComponent<Character>();
                if (c != null) { Add("hit", c.m_hitEffects); Add("death", c.m_deathEffects); }
                BaseAI ai = go.GetComponent<BaseAI>();
                if (ai != null) { Add("alert", ai.m_alertedEffects); Add("idle", ai.m_idleSound); }
                // The as-cast gives null for a BaseAI that is not a MonsterAI, so wakeup effects
                // are read only where that type exists.
                var mai = ai as MonsterAI;
                if (mai != null) Add("wakeup", mai.m_wakeupEffects);
            }
            Humanoid h = go.GetComponent<Humanoid>();
            if (h?.m_defaultItems != null)
                foreach (GameObject item in h.m_defaultItems)
                {
                    // The null-conditional chain skips null items and items with no ItemDrop, item
                    // data or shared data.
                    var sh = item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (sh == null) continue;
                    Add(item.name + " start", sh.m_startEffect);
                    Add(item.name + " trigger", sh.m_triggerEffect);
                    Add(item.name + " hit", sh.m_hitEffect);
                    // A missing attack gives a null list, which Sfx turns into nothing.
                    Add(item.name + " atk.start", sh.m_attack?.m_startEffect);
                    Add(item.name + " atk.trigger", sh.m_attack?.m_triggerEffect);
                    Add(item.name + " atk.hit", sh.m_attack?.m_hitEffect);
                }
            return found;

            // This local function appends to found, which it captures from the enclosing method.
            void Add(string where, EffectList l)
            {
                foreach (string s in Sfx(l)) found.Add(new KeyValuePair<string, string>(where, s));
            }
        }

        // a 'whoosh' or 'swing' sfx is a neutral sound: allowed.
        internal static bool NeutralWhoosh(string sfx) =>
            sfx.IndexOf("whoosh", StringComparison.OrdinalIgnoreCase) >= 0 ||
            sfx.IndexOf("swing", StringComparison.OrdinalIgnoreCase) >= 0;

        [FefScope("chimeravoice", "v409", Doc =
            "the Chimera does not sound like its Wolf base: no 'wolf' sfx on its " +
            "voice or attacks (start, trigger, hit), a neutral whoosh excepted; its " +
            "head driver reads the drive table")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // The prefab is looked up once and shared by both steps. A null prefab is reported by
            // each step rather than stopping the run here.
            GameObject prefab = PrefabManager.Instance.GetPrefab("FEF_Chimera");
            // Only the voice log lines beginning with "Chimera " are echoed.
            foreach (string line in FefCreatureVoice.Log.Where(x => x.StartsWith("Chimera ")))
                Log("voice: " + line);
            List<KeyValuePair<string, string>> all =
                prefab != null ? Sounds(prefab, false) : new List<KeyValuePair<string, string>>();
            foreach (var kv in all) Log("chimera sfx " + kv.Key + ": " + kv.Value);
            // The reference creatures' sounds are logged for comparison only, and any missing
            // prefab is skipped silently.
            foreach (string other in new[] { "Lox", "Troll", "Wolf" })
            {
                GameObject op = PrefabManager.Instance.GetPrefab(other);
                if (op != null)
                    Log(other + " sfx: " + string.Join("; ", Sounds(op, false).Select(kv => kv.Key + "=" + kv.Value)));
            }

            yield return Step("chimeravoice: no wolf sfx on the Chimera's voice or " +
                "attacks", () =>
                {
                    if (prefab == null) throw new Exception("no FEF_Chimera prefab");
                    if (all.Count == 0) throw new Exception("the Chimera has no sounds at all");
                    // The match is a case-insensitive substring test, and a name that also
                    // contains whoosh or swing is allowed. For example, sfx_wolf_swing passes
                    // while sfx_wolf_hit fails.
                    var bad = all.Where(kv =>
                        kv.Value.IndexOf("wolf", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        !NeutralWhoosh(kv.Value)).ToList();
                    if (bad.Count > 0)
                        throw new Exception("wolf sounds: " + string.Join(", ",
                            bad.Select(kv => kv.Key + "=" + kv.Value)));
                }, 0.1f);

            yield return Step("chimeravoice: the head driver reads the Chimera's " +
                "drive table (dragon rest pitch -20)", () =>
                {
                    if (prefab == null) throw new Exception("no FEF_Chimera prefab");
                    // The holder is inactive, so the clone instantiated under it is inactive and
                    // its components' Awake does not run. Destroying the holder in finally removes
                    // the clone with it.
                    GameObject holder = new GameObject("fef_v409_holder");
                    holder.SetActive(false);
                    try
                    {
                        GameObject clone = UnityEngine.Object.Instantiate(prefab, holder.transform);
                        bool candidate = FefCreatureModels.IsCandidate("Chimera");
                        if (candidate)
                        {
                            // On failure, reports up to the last three problems. Math.Max keeps
                            // the Skip count non-negative: with 5 problems it skips 2, and with 2
                            // problems it skips 0.
                            if (!FefCreatureModels.ApplyCandidate(clone, "Chimera"))
                                throw new Exception("ApplyCandidate Chimera failed: " +
                                    string.Join("; ", FefCreatureModels.Problems.Skip(
                                        Math.Max(0, FefCreatureModels.Problems.Count - 3))));
                        }
                        // Passing true is needed because the whole clone is inactive.
                        FefHeadDriver driver = clone.GetComponentInChildren<FefHeadDriver>(true);
                        // With no candidate and no driver, the step passes only when no transform
                        // name starts with FefXHead. If such a chain exists, the missing driver
                        // fails below.
                        if (driver == null && !candidate)
                        {
                            // shipped Chimera = Tripo hero head on its own
                            // rig (2026-11-26): no FefXHead chain, so no
                            // driver by design
                            bool hasXHead = clone.GetComponentsInChildren<Transform>(true)
                                .Any(t => t.name.StartsWith("FefXHead"));
                            if (!hasXHead)
                            {
                                Log("  skipped: the shipped Tripo Chimera is on its own rig (no " +
                                    "FefXHead chains), so it carries no FefHeadDriver by design " +
                                    "(2026-11-26)");
                                return;
                            }
                        }
                        // Reaching here with no driver means either a candidate was applied or a
                        // FefXHead chain exists, and both require a driver.
                        if (driver == null) throw new Exception("no FefHeadDriver on the Chimera (candidate " + candidate + ")");
                        string info = driver.Describe();
                        Log("driver: " + info + " | " + FefCreatureModels.BaseRigInfo);
                        // The table is checked through Describe's text, which must contain both
                        // "FefXHeadR look" and "rest -20".
                        if (!info.Contains("FefXHeadR look") || !info.Contains("rest -20"))
                            throw new Exception("table not applied: " + info);
                    }
                    finally { UnityEngine.Object.Destroy(holder); }
                }, 0.1f);
        }
    }
}
