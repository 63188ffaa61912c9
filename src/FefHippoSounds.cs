/*
 * Gives a creature prefab borrowed sounds and effects, and plays a wing-beat sound at runtime. Mix
 * copies hit, death, idle and alert effects from the Volture prefab's Character and BaseAI, and
 * footsteps from the Deer prefab, then records what it took in Picked. Copy filters ragdoll
 * entries out of each borrowed list. WingBeat counts each call in Beats and spawns the sound
 * prefab that Whoosh finds. Whoosh searches only once, caching its result in s_whoosh and marking
 * the search done in s_looked.
 */
using System.Collections.Generic; using System.Linq; using UnityEngine;
namespace FairyRace
{
    public static class FefHippoSounds
    {
        public static int Beats;
        public static string Picked = "";
        private static GameObject s_whoosh; private static bool s_looked;
        /// <summary>
        /// Builds a new EffectList with only the non-null entries of from whose prefab has no
        /// Ragdoll component and no "ragdoll" in its name; with sfxOnly, names must also start with
        /// "sfx_". A null list or array yields a fresh EffectList with nothing copied.
        /// </summary>
        private static EffectList Copy(EffectList from, bool sfxOnly = false)
        {
            var to = new EffectList();
            if (from?.m_effectPrefabs == null) return to;
            to.m_effectPrefabs = from.m_effectPrefabs
                .Where(e => e != null && e.m_prefab != null && e.m_prefab.GetComponent<Ragdoll>() == null
                            && !e.m_prefab.name.ToLowerInvariant().Contains("ragdoll")
                            && (!sfxOnly || e.m_prefab.name.StartsWith("sfx_")))
                .ToArray();
            return to;
        }
        public static void Mix(GameObject prefab)
        {
            var logged = new List<string>();
            var ch = prefab.GetComponent<Character>();
            var ai = prefab.GetComponent<BaseAI>();
            var volt = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Volture");
            var voltC = volt != null ? volt.GetComponent<Character>() : null;
            var voltA = volt != null ? volt.GetComponent<BaseAI>() : null;
            if (voltC != null && ch != null)
            {
                ch.m_hitEffects = Copy(voltC.m_hitEffects);
                ch.m_critHitEffects = Copy(voltC.m_critHitEffects);
                ch.m_backstabHitEffects = Copy(voltC.m_backstabHitEffects);
                // The target's own ragdoll entries are saved before its death effects are
                // replaced, then appended after the copied ones, so the borrowed death effects
                // bring no foreign ragdoll and the own one still spawns.
                var ownRagdoll = (ch.m_deathEffects?.m_effectPrefabs ?? new EffectList.EffectData[0])
                    .Where(e => e != null && e.m_prefab != null
                                && (e.m_prefab.GetComponent<Ragdoll>() != null || e.m_prefab.name.ToLowerInvariant().Contains("ragdoll"))).ToArray() ?? new EffectList.EffectData[0];
                ch.m_deathEffects = Copy(voltC.m_deathEffects);
                ch.m_deathEffects.m_effectPrefabs = (ch.m_deathEffects.m_effectPrefabs ?? new EffectList.EffectData[0]).Concat(ownRagdoll).ToArray();
                logged.Add("hit/death from Volture (" + string.Join(",", ch.m_hitEffects.m_effectPrefabs.Select(e => e.m_prefab.name)) + " / " + string.Join(",", ch.m_deathEffects.m_effectPrefabs.Select(e => e.m_prefab.name)) + ")");
            }
            if (voltA != null && ai != null)
            {
                // Only sfx_ prefabs are taken for cries, so the borrowed idle and alert lists
                // carry sound entries only.
                ai.m_idleSound = Copy(voltA.m_idleSound, sfxOnly: true);
                ai.m_alertedEffects = Copy(voltA.m_alertedEffects, sfxOnly: true);
                ai.m_idleSoundInterval = 12f;
                ai.m_idleSoundChance = 0.4f;
                logged.Add("cries from Volture (" + string.Join(",", ai.m_idleSound.m_effectPrefabs.Select(e => e.m_prefab.name)) + " / " + string.Join(",", ai.m_alertedEffects.m_effectPrefabs.Select(e => e.m_prefab.name)) + ")");
            }
            var deer = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Deer");
            var deerStep = deer != null ? deer.GetComponent<FootStep>() : null;
            var step = prefab.GetComponent<FootStep>();
            if (deerStep != null)
            {
                if (step == null) step = prefab.AddComponent<FootStep>();
                // ToList gives the prefab its own list, so later edits don't touch the Deer's
                // list; footless steps are triggered by distance moved, here every 1.3 units.
                step.m_effects = deerStep.m_effects.ToList();
                step.m_footlessFootsteps = true;
                step.m_footlessTriggerDistance = 1.3f;
                logged.Add("hoof steps from Deer (" + step.m_effects.Count + " step sets)");
            }
            // Picked summarizes both borrowed sets, or is empty when neither source prefab was
            // found.
            Picked = string.Join("; ", logged);
        }
        public static GameObject Whoosh()
        {
            // Returns the cached result once a search has run; while ZNetScene is not up yet it
            // returns null without marking the search done, so a later call retries.
            if (s_looked || ZNetScene.instance == null) return s_whoosh;
            s_looked = true;
            var sfx = ZNetScene.instance.m_prefabs.Where(p => p != null && p.name.StartsWith("sfx_")).Select(p => p.name).ToList();
            // Falls back through name patterns in order, so a "wingflap" sound wins over any
            // "wing", then "flap", then "whoosh" match; if none match, null is cached and never
            // searched for again.
            var pick = sfx.FirstOrDefault(n => n.ToLowerInvariant().Contains("wingflap"))
                       ?? sfx.FirstOrDefault(n => n.ToLowerInvariant().Contains("wing"))
                       ?? sfx.FirstOrDefault(n => n.ToLowerInvariant().Contains("flap"))
                       ?? sfx.FirstOrDefault(n => n.ToLowerInvariant().Contains("whoosh"));
            s_whoosh = pick != null ? ZNetScene.instance.GetPrefab(pick) : null;
            Jotunn.Logger.LogInfo("hippogriff: wing whoosh " + (pick ?? "none found"));
            return s_whoosh;
        }
        public static void WingBeat(Character c)
        {
            // Beats counts every call, including those that play nothing.
            Beats++;
            var whoosh = Whoosh(); if (whoosh == null || c == null) return;
            var player = Player.m_localPlayer;
            // Skips beats more than 40 units from the local player; with no local player the check
            // is skipped and the sound still spawns.
            if (player != null && Vector3.Distance(player.transform.position, c.transform.position) > 40f) return;
            Object.Instantiate(whoosh, c.GetCenterPoint(), Quaternion.identity);
        }
    }
}
