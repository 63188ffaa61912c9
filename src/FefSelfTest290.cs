/*
 * Runs an in-game self-test of four fey and hag creatures as a coroutine of named steps, each a
 * delegate passed to Step. Every picked creature first goes through the shared batch steps, then
 * gets its drop table, meat rules and crafting part checked. The Dryad, Sea Hag and Night Hag then
 * each get their special behavior tested. Later steps rely on locals that earlier steps fill in
 * (the spawned creature, the planted tree, the roll count), so the steps of each creature must run
 * in the order they are yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace;

public static class FefSelfTest290
{
    /// <summary>
    /// Check helper: if the condition is false it throws an Exception whose message names what went
    /// wrong. Every assertion below is one E call.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    // === v2.90: bestiary B3 fey - hags and the Dryad. ======================
    //
    // - every B3 creature drops its own trophy and part, nothing else meat; the part
    //   unlocks crafting on the same tier;
    // - the Dryad strides out of a tree next to you, each stride back with a cooldown;
    // - the Sea Hag's glare lands only on the frightened.

    static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

    /// <summary>
    /// The creature ids the filter can pick from.
    /// </summary>
    public static readonly string[] Ids = { "Dryad", "Satyr", "SeaHag", "NightHag" };

    /// <summary>
    /// Run yields every step in turn. Each creature's special tests run only if its id survived the
    /// filter.
    /// </summary>
    [FefScope("bestiaryb3", "v290", new string[] { },
         Doc = "bestiary batch B3 fey and hags (Dryad, Satyr, Sea Hag, Night Hag): batch checks, drops, tree stride, death glare, nightmare haunting; filter = creature ids joined by +")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
    {
        // Materialised to a list because it is walked once here and then asked with Contains for
        // each special test.
        List<string> picked = FefBatchSteps.Pick(Ids, filter).ToList();
        foreach (string id in picked)
        {
            // The generic batch steps are drained inline, so each of them is yielded through this
            // coroutine before this creature's own checks.
            IEnumerator steps = FefBatchSteps.Creature(id, player, Step, Log);
            while (steps.MoveNext()) yield return steps.Current;

            FefMonsterDef def = FefBestiary.ById(id);
            // A creature with no bestiary definition gets only the generic steps and skips the
            // drop checks.
            if (def == null) continue;
            yield return Step(id + ": drops - own part and trophy, no meat", delegate
            {
                // A missing prefab gives null through the ?. chain and fails as "no drop table".
                CharacterDrop drop = ZNetScene.instance.GetPrefab(def.PrefabName)?.GetComponent<CharacterDrop>();
                E(drop != null, "no drop table");
                // Drop rows without a prefab are skipped, and only the prefab names are kept for
                // the checks below.
                List<string> prefabs = drop.m_drops
                    .Where(delegate(CharacterDrop.Drop x) { return x.m_prefab != null; })
                    .Select(delegate(CharacterDrop.Drop x) { return x.m_prefab.name; })
                    .ToList();
                Log("  " + id + " (tier " + FefLootRules.TierOf(def) + "): " + string.Join(", ", prefabs.ToArray()));
                E(prefabs.Contains(FefCreatureDrops.TrophyOf(id)), "no own trophy");
                E(!prefabs.Any(FefCreatureFoods.IsMeat), "it drops meat (it talks)");
                // Besides dropping no meat, the creature itself must not be classed as eatable.
                E(!FefCreatureFoods.Eatable(def), "counted as eatable");

                FefSrdItemsData.CreaturePart[] parts = FefSrdItemsData.CreatureParts();
                // There must be exactly one kind of crafting part keyed to this creature id. If no
                // row matches, FirstOrDefault gives null and the check fails.
                FefSrdItemsData.CreaturePart part = parts.FirstOrDefault(
                    delegate(FefSrdItemsData.CreaturePart p) { return p.Creature == id; });
                E(part != null, "no part row");
                E(prefabs.Contains(part.Prefab), "doesn't drop " + part.Prefab);
                // The part must sit on the creature's own tier, so that it unlocks crafting on
                // that tier.
                E(part.Tier == FefLootRules.TierOf(def), "part tier " + part.Tier + " vs creature " + FefLootRules.TierOf(def));
                // Only the first element of each use, the gear id, is checked; the other two are
                // discarded.
                foreach ((string gear, int _, string _) in part.Uses)
                {
                    SrdItemDef g = FefSrdItems.ById(gear);
                    // The null check comes first, so a missing gear id throws here before g.Tier
                    // is read on the next line.
                    E(g != null && g.Recipe.Contains(part.Prefab), gear + " doesn't take the part");
                    // The gear may be on a higher tier but not a lower one: a tier 3 part passes
                    // gear of tier 3 or 4 and fails gear of tier 2.
                    E(g.Tier >= part.Tier, gear + " tier " + g.Tier + " below the part's " + part.Tier);
                    Log("  " + part.Name + " -> " + g.Name + " (tier " + g.Tier + ")");
                }
            }, 0.1f);
        }

        if (picked.Contains("Dryad"))
        {
            FefMonsterDef def = FefBestiary.ById("Dryad");
            // These three locals are filled by the first Dryad step and read by the later ones.
            Character dry = null;
            GameObject tree = null;
            Vector3 trunk = Vector3.zero;
            yield return Step("Dryad: tree stride - a tree beside you", delegate
            {
                // The Dryad is spawned 14 m away so that a stride is needed to bring it close.
                dry = FefBatchSteps.Spawn(def, player, 14f);
                // Beech1 is tried first and Oak1 is the fallback. The test fails if neither prefab
                // exists.
                GameObject prefab = ZNetScene.instance.GetPrefab("Beech1") ?? ZNetScene.instance.GetPrefab("Oak1");
                E(prefab != null, "no tree prefab");
                // The tree is planted 5 m to the player's right. It is dropped to ground height
                // when one is found, otherwise it keeps the player's height.
                trunk = player.transform.position + player.transform.right * 5f;
                if (ZoneSystem.instance.GetGroundHeight(trunk, out float G)) trunk.y = G;
                tree = UnityEngine.Object.Instantiate(prefab, trunk, Quaternion.identity);
                TreeBase t = tree.GetComponentInChildren<TreeBase>();
                E(t != null || tree.GetComponent<TreeBase>() != null, "the tree has no TreeBase");
            }, 0.5f);
            yield return Step("Dryad: tree stride - it steps out of the tree next to you", delegate
            {
                FefMonster m = dry.GetComponent<FefMonster>();
                // The stride is measured against whichever tree is nearest the player within 20 m.
                TreeBase t = FefMonster.NearestTree(player.transform.position, 20f);
                E(t != null, "no tree found within 20 m");
                int strides0 = m.TreeStrides;
                E(m.TreeStride(player.transform.position, 20f), "no stride");
                // Both positions are flattened, so only the horizontal distance to the trunk
                // counts and height differences are ignored.
                float dist = Vector3.Distance(Flat(dry.transform.position), Flat(t.transform.position));
                Log("  stepped out " + dist.ToString("0.0") + " m from " + PrefabNames.Of(t.gameObject)
                    + ", " + Vector3.Distance(dry.transform.position, player.transform.position).ToString("0.0") + " m from you");
                E(dist < 2.5f, "not by the tree: " + dist.ToString("0.0") + " m");
                // A successful stride must raise the counter by exactly one.
                E(m.TreeStrides == strides0 + 1, "stride count");
                // 800 m straight up with a 5 m reach leaves no tree in range, so TreeStride has to
                // return false.
                E(!m.TreeStride(player.transform.position + Vector3.up * 800f, 5f), "stepped with no tree within reach");
            }, 0.2f);
            yield return Step("Dryad: tree stride - in a fight it strides on its own", delegate
            {
                FefMonster m = dry.GetComponent<FefMonster>();
                MonsterAI ai = dry.GetComponent<MonsterAI>();
                // Let the stride cooldown lapse, put it a long way off, and start a fight.
                FefBatchSteps.Poke(dry, player, 1f);
                // The Dryad is moved 14 m to the player's left, on the far side from the tree 5 m
                // to the right, and lifted 0.3 m above the ground.
                Vector3 far = player.transform.position - player.transform.right * 14f;
                if (ZoneSystem.instance.GetGroundHeight(far, out float G)) far.y = G + 0.3f;
                dry.transform.position = far;
                // The rigidbody is moved along with the transform so that both agree on the new
                // position.
                if (dry.m_body != null) dry.m_body.position = far;
                // The stride cooldown is cleared so the fight stride is not held back by the
                // stride made in the previous step.
                m._nextTreeStride = 0f;
                ai.SetTarget(player);
            }, 2.2f);
            yield return Step("Dryad: tree stride - it came to the tree by you", delegate
            {
                FefMonster m = dry.GetComponent<FefMonster>();
                float dist = Vector3.Distance(dry.transform.position, player.transform.position);
                Log("  strides " + m.TreeStrides + ", now " + dist.ToString("0.0") + " m from you");
                // At least two strides are required: one from the direct call in the earlier step
                // and at least one on its own in the fight. Coming out within 2.5 m of a trunk 5 m
                // from you lands it about 2.5 to 7.5 m away, under 9 m. Staying at its 14 m spot
                // fails.
                E(m.TreeStrides >= 2 && dist < 9f, "no stride in the fight (" + dist.ToString("0.0") + " m away)");
                FefBatchSteps.Kill(dry, player);
                if (tree != null)
                {
                    ZNetView zn = tree.GetComponent<ZNetView>();
                    // The tree is destroyed through ZNetScene after claiming ownership if it is a
                    // valid networked object; otherwise a plain Unity Destroy is used.
                    if (zn != null && zn.IsValid()) { zn.ClaimOwnership(); ZNetScene.instance.Destroy(tree); }
                    else UnityEngine.Object.Destroy(tree);
                }
            }, 0.5f);
        }

        if (picked.Contains("SeaHag"))
        {
            FefMonsterDef def = FefBestiary.ById("SeaHag");
            Character hag = null;
            yield return Step("SeaHag: death glare - only on a frightened target, capped", delegate
            {
                hag = FefBatchSteps.Spawn(def, player, 6f);
                FefMonster m = hag.GetComponent<FefMonster>();
                SEMan sem = player.GetSEMan();
                int hash = FefMonsterSE.Hash("Frightened");
                // Frightened is removed first so the first hit tests the not-frightened case,
                // whatever state the player was left in.
                sem.RemoveStatusEffect(hash, true);
                // The glare cooldown is cleared so the frightened hit below is not blocked by an
                // earlier glare.
                m._nextGlare = 0f;
                HitData plain = new HitData { m_point = player.GetCenterPoint() };
                plain.m_damage.m_slash = 10f;
                // Each hit is a plain 10 slash. Only the spirit damage the hag adds through
                // OnOutgoingHit is checked.
                m.OnOutgoingHit(player, plain);
                E(plain.m_damage.m_spirit <= 0f, "spirit " + plain.m_damage.m_spirit + " on a target that isn't frightened");

                sem.AddStatusEffect(hash, true);
                E(sem.HaveStatusEffect(hash), "couldn't frighten you");
                int glares0 = m.Glares;
                HitData glare = new HitData { m_point = player.GetCenterPoint() };
                glare.m_damage.m_slash = 10f;
                m.OnOutgoingHit(player, glare);
                Log("  glare: spirit " + glare.m_damage.m_spirit.ToString("0") + " (cap " + (player.GetMaxHealth() * 0.4f).ToString("0") + ")");
                E(glare.m_damage.m_spirit > 0f && m.Glares == glares0 + 1, "no glare on a frightened target");
                E(glare.m_damage.m_spirit <= player.GetMaxHealth() * 0.4f + 0.01f, "the glare isn't capped");

                // Within 12 s the second one does nothing.
                HitData again = new HitData { m_point = player.GetCenterPoint() };
                again.m_damage.m_slash = 10f;
                // The cooldown is not reset after the first glare, so this hit must add no spirit
                // even though the player is still frightened.
                m.OnOutgoingHit(player, again);
                E(again.m_damage.m_spirit <= 0f, "a second glare inside 12 s");
                sem.RemoveStatusEffect(hash, true);
                FefBatchSteps.Kill(hag, player);
            }, 0.3f);
        }

        if (picked.Contains("NightHag"))
        {
            FefMonsterDef def = FefBestiary.ById("NightHag");
            Character hag = null;
            // Carries the Fails + Saves total from the real-roll step to the step that reads it.
            int rolled0 = 0;
            yield return Step("NightHag: nightmare haunting - it haunts", delegate
            {
                hag = FefBatchSteps.Spawn(def, player, 8f);
            }, 0.5f);
            yield return Step("NightHag: nightmare haunting - a failed save takes your Rested", delegate
            {
                E(hag.GetComponent<FefNightmareHaunt>() != null, "no haunting on the night hag");

                // Drive the save directly, forcing each outcome through the test hook.
                int fails0 = FefNightmareHaunt.Fails;
                // Setting TestOutcome to true forces a failed save. The finally block clears the
                // hook even if Haunt throws, so later rolls are real.
                FefNightmareHaunt.TestOutcome = true;
                try { FefNightmareHaunt.Haunt(player, def.SaveDC, def.Name); }
                finally { FefNightmareHaunt.TestOutcome = null; }
                // A failure must add one to Fails and leave a nightmare pending.
                E(FefNightmareHaunt.Fails == fails0 + 1 && FefNightmareHaunt.Pending, "a failed save isn't pending");
                // Rested is added while the failure is pending. The next step requires it to be
                // gone and Pending to be cleared by then.
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            }, 0.6f);
            yield return Step("NightHag: nightmare haunting - you woke unrested", delegate
            {
                SEMan sem = player.GetSEMan();
                E(!sem.HaveStatusEffect(SEMan.s_statusEffectRested), "still Rested");
                E(!FefNightmareHaunt.Pending, "still pending");

                int saves0 = FefNightmareHaunt.Saves;
                // Setting TestOutcome to false forces a passed save, which must add one to Saves
                // and leave nothing pending.
                FefNightmareHaunt.TestOutcome = false;
                try { FefNightmareHaunt.Haunt(player, def.SaveDC, def.Name); }
                finally { FefNightmareHaunt.TestOutcome = null; }
                E(FefNightmareHaunt.Saves == saves0 + 1 && !FefNightmareHaunt.Pending, "a passed save is pending");
                // Rested is added again, and the next step checks that the passed save leaves it
                // in place.
                sem.AddStatusEffect(SEMan.s_statusEffectRested, true);
            }, 0.6f);
            yield return Step("NightHag: nightmare haunting - a passed save keeps it", delegate
            {
                E(player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectRested), "Rested taken after a passed save");
            }, 0.1f);
            rolled0 = 0;
            yield return Step("NightHag: nightmare haunting - a real roll (DC 99)", delegate
            {
                // Weakened is cleared before and after the real roll so it does not carry over
                // from or into other steps.
                player.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash("Weakened"), true);
                // Fails and Saves are summed, so the read-back step counts either outcome of the
                // real roll.
                rolled0 = FefNightmareHaunt.Fails + FefNightmareHaunt.Saves;
                // With TestOutcome null the save is actually rolled, against a DC of 99.
                FefNightmareHaunt.Haunt(player, 99, def.Name);
            }, 1.2f);

            yield return Step("NightHag: nightmare haunting - the roll was read", delegate
            {
                // Exactly one outcome must have been recorded since the roll. Which one it was is
                // only logged.
                E(FefNightmareHaunt.Fails + FefNightmareHaunt.Saves == rolled0 + 1, "the save's outcome was never read");
                Log("  DC 99: " + (FefNightmareHaunt.Pending ? "failed - haunted" : "saved"));
                player.GetSEMan().RemoveStatusEffect(FefMonsterSE.Hash("Weakened"), true);
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
            }, 0.4f);
            yield return Step("NightHag: nightmare haunting - clean up", delegate
            {
                // HauntedUntil is static, so it is reset here to keep these rolls from carrying
                // over after the test.
                FefNightmareHaunt.HauntedUntil = -1f;
                player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
                FefBatchSteps.Kill(hag, player);
            }, 0.3f);
        }
    }
}
