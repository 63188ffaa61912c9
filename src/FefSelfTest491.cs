/*
 * Runs a coroutine self-test of the per-body fist pose. It puts the player through Bugbear,
 * HalfElf and vanilla bodies, and in each it wields and holsters an iron sword while reading the
 * diagnostics RaceModel publishes (GripHingeWhy and GripHingeFrame). Each Step runs one action or
 * check and is followed by the wait given to it, and E throws to fail that step. For HalfElf and
 * vanilla, the test records GripHingeFrame before wielding and requires it to be unchanged
 * afterwards, so any pose the fist code writes in between fails the test. Every Race.Set is
 * followed by a wait before any step reads the new body.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest491
    {
        /// <summary>
        /// Throws at the first false condition, so the rest of the step lambda does not run.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>Wield a named weapon the way the player does: admin give equips a fresh copy.</summary>
        private static void Wield(Player p, string n)
        {
            // Only a reply that begins with "no item" counts as a failure here; any other text
            // from Give is accepted.
            string hit = FefAdmin.Give(p, n, 1, 1);
            if (hit.StartsWith("no item")) throw new Exception(hit);
            // Takes the last inventory entry whose prefab name matches, so if several copies are
            // present only one is equipped.
            ItemDrop.ItemData it = p.GetInventory().GetAllItems()
                .LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == n);
            if (it == null) throw new Exception("not in the inventory");
            // IsEquipable is checked first, so EquipItem is only attempted on an equipable item.
            if (!it.IsEquipable() || !p.EquipItem(it, false)) throw new Exception("not equipped");
        }

        /// <summary>Holster the right item without dropping it.</summary>
        private static void Unwield(Player p)
        {
            ItemDrop.ItemData r = p.GetRightItem();
            // Only the right-hand item is released; anything in the left hand stays equipped.
            if (r != null) p.UnequipItem(r, false);
        }

        [FefScope("handfist", "v491", Doc = "per-body fixed fist: Bugbear M closes its right hand while a one-handed weapon is held and not when empty-handed; HalfElf M and the vanilla player are untouched")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            var vis = player.GetComponent<VisEquipment>();
            // Resets both the player and its VisEquipment to model 0 and waits, so every race
            // switch starts from the same base model.
            player.SetPlayerModel(0); vis.SetModel(0); yield return new WaitForSeconds(0.6f);

            yield return Step("handfist: the table lists Bugbear M, not HalfElf M or the vanilla player", () =>
            {
                E(RaceModel.FistSpecFor("FEF_Race_Bugbear_M") != null, "Bugbear_M not listed");
                E(RaceModel.FistSpecFor("FEF_Race_HalfElf_M") == null, "HalfElf_M listed");
                // FistSpecFor has to accept null and an empty name and return no spec for either.
                E(RaceModel.FistSpecFor(null) == null && RaceModel.FistSpecFor("") == null, "empty prefab listed");
                FistSpec s = RaceModel.FistSpecFor("FEF_Race_Bugbear_M");
                // The Bugbear spec has twelve finger shares, and each one must lie in [0, 1].
                for (int i = 0; i < 12; i++)
                    E(s.Finger[i] >= 0f && s.Finger[i] <= 1f, "finger share " + i + " out of range");
            }, 0.1f);

            // ---- Bugbear M ----
            Race.Set(player, "Bugbear");
            yield return new WaitForSeconds(2f);   // the body swap, then frames before the next steps read it

            yield return Step("handfist: Bugbear M empty-handed is not posed", () => Unwield(player), 1.2f);
            yield return Step("handfist: Bugbear M empty-handed: no fist line", () =>
            {
                // Fails only when a reason ending in "posed" is recorded without "no right item";
                // a null reason, meaning nothing recorded yet, passes.
                E(RaceModel.GripHingeWhy == null || RaceModel.GripHingeWhy.Contains("no right item")
                  || !RaceModel.GripHingeWhy.EndsWith("posed"), "posed with an empty hand: " + RaceModel.GripHingeWhy);
            });
            yield return Step("handfist: Bugbear M wields a sword", () => Wield(player, "SwordIron"), 1.5f);
            yield return Step("handfist: Bugbear M holding: the right hand is posed this frame range, fingers off their bind", () =>
            {
                // Requires the exact reason, and a pose frame fewer than 15 frames old, so a stale
                // pose left from an earlier frame does not pass.
                E(RaceModel.GripHingeWhy == "Right: posed", "why: " + RaceModel.GripHingeWhy);
                E(Time.frameCount - RaceModel.GripHingeFrame < 15,
                    "last pose " + (Time.frameCount - RaceModel.GripHingeFrame) + " frames ago");
                FefRaceModelBody body = player.GetComponentInChildren<FefRaceModelBody>(true);
                E(body != null, "no race body");
                string rep = body.HandReport();
                Log("  " + rep);
                // The hand report has to start with "from bind:" and contain " In"; it is logged
                // before the check so that a failure still shows the report.
                E(rep.StartsWith("from bind:") && rep.Contains(" In"), "no hand report: " + rep);
            });
            yield return Step("handfist: Bugbear M unwields: the pose stops", () => Unwield(player), 1.2f);
            yield return Step("handfist: Bugbear M empty again: no fist", () =>
                E(RaceModel.GripHingeWhy == "no right item", "why: " + RaceModel.GripHingeWhy));

            // ---- HalfElf M: no fist under the same untouched code ----
            int mark = 0;
            Race.Set(player, "HalfElf");
            yield return new WaitForSeconds(2f);
            yield return Step("handfist: HalfElf M wields a sword", () =>
            {
                // The mark is captured inside the step rather than when it is declared, because
                // the frame counter advances during the waits; later steps read it through the
                // closure.
                mark = RaceModel.GripHingeFrame;
                Wield(player, "SwordIron");
            }, 1.5f);
            yield return Step("handfist: HalfElf M holding: the fist code did not pose it", () =>
                E(RaceModel.GripHingeFrame == mark, "HalfElf_M posed by the fist code (frame "
                  + RaceModel.GripHingeFrame + " vs " + mark + ")"));
            yield return Step("handfist: HalfElf M unwields", () => Unwield(player), 0.8f);

            // ---- vanilla: not a race at all ----
            Race.Set(player, null);
            yield return new WaitForSeconds(1.5f);
            yield return Step("handfist: vanilla player wields a sword", () =>
            {
                mark = RaceModel.GripHingeFrame;
                Wield(player, "SwordIron");
            }, 1.5f);
            yield return Step("handfist: vanilla player holding: untouched", () =>
            {
                E(RaceModel.GripHingeFrame == mark, "vanilla posed by the fist code");
                // Holsters the sword after the check, so the test ends empty-handed.
                Unwield(player);
            });
        }
    }
}
