using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// Tiny things leave nothing to carry off: every corpse entry in the death effects is stripped
    /// and a ragdoll's removal puff is played in its place. Only the owner does the swap.
    public static class FefNoCorpse
    {
        /// <summary>
        /// Counts every swap by the owner, even when no corpse entry was found and only the puff
        /// played.
        /// </summary>
        public static int  Vanished;                 // deaths that had their corpse swapped for a puff
        public static bool On = true;
        public static string LastEffect = "";        // what the swap put in the prefab's place, for the smoke test

        public static bool Applies(Character ch)
        {
            // Players always keep their death effects untouched, and so does everything once On is
            // false.
            if (!On || ch == null || ch.IsPlayer()) return false;
            var fm = ch.GetComponent<FefMonster>();
            if (fm != null) return fm.Def == null || !fm.Def.KeepCorpse;   // tiny things, and Deathsquito
            return ch.GetComponent<FefRealModel>() != null;                // stand-in Fairies
        }

        /// An entry is corpse rubble if its prefab carries a model to be left behind: ragdolls of any
        /// kind, or the FefCorpse drop body of whatever this was made from.
        public static bool IsCorpseEntry(EffectList.EffectData fx)
        {
            if (fx == null || fx.m_prefab == null) return false;
            return fx.m_prefab.GetComponent<Ragdoll>() != null
                || fx.m_prefab.GetComponent<FefCorpse>() != null
                || fx.m_prefab.name.ToLowerInvariant().Contains("ragdoll");
        }

        /// The death effects without their corpse entries (null if there were none), and the first
        /// ragdoll among the stripped entries.
        public static EffectList.EffectData[] Strip(Character ch, out Ragdoll template)
        {
            template = null;
            var all = ch.m_deathEffects?.m_effectPrefabs;
            // Null means nothing was stripped, so the caller leaves the array as it was.
            if (all == null || !System.Linq.Enumerable.Any(all, IsCorpseEntry)) return null;
            // Only an entry with a Ragdoll component can be the template. A FefCorpse body or a
            // name-only match leaves it null, and Puff falls back to the boar.
            template = System.Linq.Enumerable.Where(all, IsCorpseEntry)
                .Select(fx => fx.m_prefab.GetComponent<Ragdoll>()).FirstOrDefault(r => r != null);
            return System.Linq.Enumerable.Where(all, fx => !IsCorpseEntry(fx)).ToArray();
        }

        /// A Ragdoll's own removal effect is already a puff. Play it where the corpse would have been,
        /// falling back to the boar's when the template has none.
        public static void Puff(Character ch, Ragdoll template)
        {
            LastEffect = "";
            var src = template;
            if (src == null || src.m_removeEffect == null || src.m_removeEffect.m_effectPrefabs == null
                || src.m_removeEffect.m_effectPrefabs.Length == 0)
            {
                // Without a scene or that prefab, src stays null and no puff plays. LastEffect
                // then stays empty.
                var boar = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("boar_ragdoll") : null;
                src = boar != null ? boar.GetComponent<Ragdoll>() : null;
            }
            if (src == null || src.m_removeEffect == null) return;

            // A creature scaled 0.2 puffs at 0.5 and one scaled 5 puffs at 3.
            float scale = Mathf.Clamp(ch.transform.lossyScale.y, 0.5f, 3f);
            src.m_removeEffect.Create(ch.GetCenterPoint(), ch.transform.rotation, null, scale);
            var heard = System.Linq.Enumerable.FirstOrDefault(src.m_removeEffect.m_effectPrefabs,
                e => e != null && e.m_prefab != null);
            LastEffect = heard != null ? heard.m_prefab.name : "";
        }
    }

    /// The engine spawns the corpse inside OnDeath, from m_deathEffects. Strip the ragdoll-shaped
    /// entries for the duration of the original call and put them back afterwards.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class FefNoCorpse_OnDeath
    {
        static void Prefix(Character __instance, ref EffectList.EffectData[] __state)
        {
            __state = null;
            // Non-owners run OnDeath unchanged. The swap, puff and count happen only where IsOwner
            // holds.
            if (!FefNoCorpse.Applies(__instance) || !__instance.IsOwner()) return;

            var kept = FefNoCorpse.Strip(__instance, out var template);
            FefNoCorpse.Puff(__instance, template);
            FefNoCorpse.Vanished++;
            // With no corpse entries __state stays null, so the Finalizer restores nothing.
            if (kept == null) return;
            // The original array is kept so the Character's death effects are only altered for the
            // duration of OnDeath.
            __state = __instance.m_deathEffects.m_effectPrefabs;
            __instance.m_deathEffects.m_effectPrefabs = kept;
        }
        static void Finalizer(Character __instance, EffectList.EffectData[] __state)
        {
            // Restore the original list even if OnDeath threw.
            if (__state != null && __instance != null && __instance.m_deathEffects != null)
                __instance.m_deathEffects.m_effectPrefabs = __state;
        }
    }
}
