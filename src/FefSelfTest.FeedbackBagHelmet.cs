/*
 * Runs three self-test modules (v503, v504, v505) as coroutines: each yields a fixed sequence of
 * named steps whose delegates check game or mod state and throw at the first failed check. v503
 * covers a feedback round: spell removal counts and text, stacking fire resistance, hotbar
 * placement against the adrenaline bar, summon cards for a tamed vanilla follower, and a logged
 * staff cost. v504 drives the party bag server against a throwaway world file, with membership and
 * liveness hooks swapped in per step and put back in the last step. v505 checks the helmet-wrap
 * table lookups and then equips a helmet for real through dev-loop commands, restoring every
 * switch it touched at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Jotunn;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Self test module for v503.</summary>
    public static class FefSelfTest503
    {
        /// <summary>
        /// Turns a false check into an Exception carrying the message, so the first failing check
        /// ends the step's delegate and the later checks in it do not run.
        /// </summary>
        private static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Coroutine that yields one Step per check in the order written; the steps share the
        /// player, and the follower step keeps its spawned object in a local outside the delegate
        /// so it can be destroyed afterwards.
        /// </summary>
        [FefScope("feedback1123", "v503",
                        Doc = "player feedback round: spell removals left, resistance rule text, adrenaline bar reserved by the hotbar, vanilla followers in the summon cards, Dead Raiser cost logged")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // 1. Removals left: counts for each mode, text formatted, line on the Spells list.
            yield return Step("feedback1123: spell removals left is shown with its count", delegate
            {
                // The bool picks the mode: false for spells, true for cantrips; both counts and
                // both texts are read up front so the log line shows them side by side.
                int ls = FefSpellPrep.RemovalsLeft(player, false);
                int cs = FefSpellPrep.RemovalsLeft(player, true);
                string txt = FefSpellPrep.RemovalsText(player, false), txtC = FefSpellPrep.RemovalsText(player, true);
                Log("  removals left spells " + ls + ", cantrips " + cs + ": " + txt + " | " + txtC);
                // Counts must lie in -1..1; for example ls = 1, cs = -1 passes, while 2 in either
                // mode fails with "out of range 2/…".
                E(ls >= -1 && ls <= 1 && cs >= -1 && cs <= 1, "out of range " + ls + "/" + cs);
                // A leftover "{" means a format placeholder was not filled in; the spell text must
                // also contain a colon separating the label from the value.
                E(txt.Length > 0 && txtC.Length > 0 && !txt.Contains("{") && txt.Contains(":"), "text not formatted: " + txt);
                // Only a non-negative count has to appear in the text, so ls = -1 skips this
                // check.
                if (ls >= 0) E(txt.Contains(ls.ToString()), "count missing in: " + txt);
                // The Spells section's summary lists it in a magic circuit.
                if (FefSpellPrep.KindOf(player) != FefSpellPrep.Kind.None)
                {
                    // The removals line is only required when the player has a magic kind other
                    // than None; the search is by substring, so any summary line containing the
                    // phrase counts.
                    var sum = FefSpellPickTab.SummaryLines(player, false);
                    bool found = false;
                    foreach (string l in sum) if (l.Contains("you can still remove")) found = true;
                    E(found, "the Spells section's summary has no removals line");
                }
            }, 0.0f);

            // 2. Resistance: each effect adds one tier, up to very resistant; the sheet states the rule.
            yield return Step("feedback1123: resistances stack one tier per effect, the sheet says so", delegate
            {
                // A fresh effect instance is enough here, since the checks only call
                // ModifyDamageMods on it with the fire setting forced for the duration of the try.
                var eff = new SE_FairyResilient();
                var was = FairyRacePlugin.ResilientType.Value;
                try
                {
                    // The configured resistance type is forced to Fire and the finally block puts
                    // the old value back even if a check throws, so a failed step does not leave
                    // the config changed.
                    FairyRacePlugin.ResilientType.Value = FairyResistType.Fire;
                    var m = new HitData.DamageModifiers();
                    eff.ModifyDamageMods(ref m);
                    // Starting from default modifiers (Normal), one application raises fire by one
                    // tier to SlightlyResistant.
                    E(m.m_fire == HitData.DamageModifier.SlightlyResistant, "one effect on normal gave " + m.m_fire);
                    eff.ModifyDamageMods(ref m);  // a second effect: one tier more, resistant
                    E(m.m_fire == HitData.DamageModifier.Resistant, "two effects gave " + m.m_fire);
                    // Three more applications after Resistant would go past the top tier; the
                    // check expects the value to stop at VeryResistant rather than wrap or
                    // overflow.
                    eff.ModifyDamageMods(ref m); eff.ModifyDamageMods(ref m); eff.ModifyDamageMods(ref m); // three more: capped at very resistant
                    E(m.m_fire == HitData.DamageModifier.VeryResistant, "capped value gave " + m.m_fire);
                }
                finally { FairyRacePlugin.ResilientType.Value = was; }
                // The sheet text is checked by substrings only: it must state the rule and list
                // the current values.
                string sheet = FefResistInfo.SheetText(player);
                Log("  sheet text: " + sheet);
                E(sheet.Contains("best single tier") && sheet.Contains("Right now"), "sheet text lacks the rule or the current values");
                // The effective list has one entry for each damage type the player's modifiers change.
                var eff2 = FefResistInfo.Effective(player);
                // Read with a null argument, the player's own modifiers give the reference count
                // that the effective list is compared against.
                var mods = ((Character)player).GetDamageModifiers(null);
                int n = 0;
                // Eight damage types are counted; any type whose modifier is not Normal adds one,
                // so for example fire Resistant and poison Weak give n = 2.
                foreach (var d in new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce, HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning, HitData.DamageType.Poison, HitData.DamageType.Spirit })
                    if (mods.GetModifier(d) != HitData.DamageModifier.Normal) n++;
                E(eff2.Count == n, "effective list has " + eff2.Count + " entries, the player's modifiers have " + n);
            }, 0.0f);

            // 3. The hotbar's bottom limit clears the adrenaline bar, and the number says where that is.
            yield return Step("feedback1123: the hotbar keeps clear of the adrenaline bar's final spot", delegate
            {
                // Both the Hud and its adrenaline bar root must exist before any corner or
                // position is read.
                var hud = Hud.instance; E(hud != null && hud.m_adrenalineBarRoot != null, "no Hud or adrenaline bar");
                // GetWorldCorners fills the four corners in the order bottom-left, top-left,
                // top-right, bottom-right, which is why the log uses corners[0]/[2] for x and
                // corners[0]/[1] for y.
                var corners = new Vector3[4]; hud.m_adrenalineBarRoot.GetWorldCorners(corners);
                Log("  adrenaline root now: x " + corners[0].x + ".." + corners[2].x + " y " + corners[0].y + ".." + corners[1].y
                    + " anchoredY " + hud.m_adrenalineBarRoot.anchoredPosition.y + " scale " + hud.m_adrenalineBarRoot.lossyScale.y
                    + " max " + player.GetMaxAdrenaline() + " screen " + Screen.width + "x" + Screen.height);
                // The hotbar's bottom limit is asked for across the full screen width starting at
                // x = 0, and comes back in GUI coordinates, where y grows downward.
                float top = FefHotbarHud.TopOfBottomBars(0f, Screen.width);
                Log("  hotbar bottom limit (gui y) " + top);
                // With no adrenaline capacity the bar has no position to keep clear of, so the
                // comparison is skipped and only the log remains.
                if (player.GetMaxAdrenaline() > 0f)
                {
                    // The root's bottom on the GUI screen: the corners are world coords, the height comes from the scale.
                    float sy = hud.m_adrenalineBarRoot.lossyScale.y;
                    // World y counts up from the bottom, GUI y counts down from the top, so the
                    // value is subtracted from Screen.height; the anchored offset is scaled by
                    // lossyScale.y to match world units.
                    float barTop = Screen.height - (corners[1].y + (130f - hud.m_adrenalineBarRoot.anchoredPosition.y) * sy);
                    // A one-pixel tolerance absorbs rounding, and the check is waived while the
                    // build HUD is open.
                    E(top <= barTop + 1f || hud.m_buildHud.activeSelf, "hotbar limit " + top + " is below the adrenaline bar top " + barTop);
                }
            }, 0.0f);

            // 4. A tamed vanilla follower without a FEF owner tag still gets a summon card.
            GameObject pet = null;
            yield return Step("feedback1123: a vanilla follower gets a summon card", delegate
            {
                // Each lookup is guarded so a missing scene or prefab ends the step through the
                // check below, not with a null dereference.
                var proto = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Skeleton") : null;
                E(proto != null, "no Skeleton prefab");
                // The follower is spawned three units in front of the player, then tamed and set
                // to follow the player the way a vanilla follower would be.
                pet = UnityEngine.Object.Instantiate(proto, player.transform.position + player.transform.forward * 3f, Quaternion.identity);
                var ch = pet.GetComponent<Character>();
                ch.SetTamed(true);
                pet.GetComponent<MonsterAI>().SetFollowTarget(player.gameObject);
                // The test only makes sense if the follower has no mod owner tag; otherwise it
                // would be found as a summon and would not test the vanilla path.
                E(!FefSummons.IsSummon(ch), "test follower carries a FEF owner tag");
                // VanillaFollowers is given an empty card list, so nothing already carded can
                // exclude the follower.
                E(FefPartyWindow.VanillaFollowers(player, new List<FefPartyWindow.Card>()).Contains(ch), "VanillaFollowers misses the follower");
                // AddSummonCards is the full card builder; the step expects it to include vanilla
                // followers alongside tagged summons, matched by the card's Who reference.
                var cards = new List<FefPartyWindow.Card>(); FefPartyWindow.AddSummonCards(player, cards);
                bool found = false; foreach (var c in cards) if (c.Who == ch) found = true;
                Log("  cards " + cards.Count + ", follower listed " + found);
                E(found, "no summon card for the vanilla follower");
            }, 0.0f);
            // Runs after the step has been yielded, so the spawned Skeleton does not stay in the
            // world past this step.
            if (pet != null) UnityEngine.Object.Destroy(pet);

            // 5. The Dead Raiser's cost, as the game sees it: printed for the dev log.
            yield return Step("feedback1123: Dead Raiser cost logged (facts only)", delegate
            {
                // Missing ObjectDB, prefab or ItemDrop all collapse into one null, reported by the
                // single check below.
                var proto = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("StaffSkeleton") : null;
                var drop = proto != null ? proto.GetComponent<ItemDrop>() : null;
                E(drop != null, "no StaffSkeleton item");
                // Logs the attack costs next to the player's maximum eitr and health so the two
                // can be compared in the dev log; nothing here is asserted.
                var a = drop.m_itemData.m_shared.m_attack;
                Log("  StaffSkeleton attack: eitr " + a.m_attackEitr + ", health " + a.m_attackHealth + ", health% " + a.m_attackHealthPercentage + ", stamina " + a.m_attackStamina
                    + "; player eitr max " + player.GetMaxEitr() + " health max " + player.GetMaxHealth());
            }, 0.0f);
        }
    }

    /// <summary>Self test module for v504.</summary>
    public static class FefSelfTest504
    {
        /// <summary>
        /// Same failure helper as the other modules: a false check throws with the message, which
        /// ends that step.
        /// </summary>
        private static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Coroutine that points the party bag server at a temporary file, replaces its Member and
        /// Alive hooks step by step, and in the final step puts back the hooks, the path override
        /// and the in-memory records.
        /// </summary>
        [FefScope("partybag", "v504",
                        Doc = "party bag server: round trip via world file, one-user lock (simulated 2nd peer, dead holder, timeout), stale/non-holder commit refused, leave keeps contents, personal bag untouched")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // A throwaway world file for every step, removed at the end.
            string tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                                "fef_partybag_test_" + Guid.NewGuid().ToString("N") + ".fef_partybag");
            // The liveness hook is saved before any step replaces it, so the last step can restore
            // it.
            var aliveWas = FefPartyBagServer.Alive;
            // A new GUID in the file name keeps each run's world file separate from real saves and
            // from earlier runs.
            FefPartyBagServer.FilePathOverride = tmp;
            // Clearing and then reloading from the empty path gives a server view with no bags.
            FefPartyBagServer.Recs.Clear();
            FefPartyBagServer.Reload();                          // nothing yet: the new world has no bags

            // The personal bag's custom data, to prove every step leaves it alone.
            string cdBefore = Snap(player);
            // Bag data as the server stores it: a header under the empty key and numbered chunks
            // "0" and "1", used by the round-trip step with a chunk count of 2.
            var kv0 = new Dictionary<string, string> { { "", "HDR1" }, { "0", "chunk0" }, { "1", "chunk1" } };

            // The membership hook, saved so the last step can put it back.
            var memberWas = FefPartyBagServer.Member;
            // Every peer counts as a member by default, so the lock and version steps are not
            // refused by the membership check.
            FefPartyBagServer.Member = delegate (long u, string pid) { return true; };   // until a step says otherwise

            // 0. Membership: a peer that is not in the player's group is refused on open and on commit, both.
            yield return Step("partybag: a non-member is refused (Open and Commit), the default check refuses an unknown peer", delegate
            {
                // Only peer 999 is treated as an outsider; it must be refused on Open with a "not
                // a member" reason.
                FefPartyBagServer.Member = (u, pid) => u != 999L;
                string why;
                FefPartyBagServer.Rec r, dummyR;
                E(!FefPartyBagServer.Open("Ptest_1", 999L, "Stranger", 0f, out dummyR, out why) && why.Contains("not a member"), "non-member opened: " + why);
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 0f, out r, out why), "member refused: " + why);
                // A holds the lock but the hook now refuses everyone, so the commit must be
                // refused on membership even though the lock and version are valid.
                FefPartyBagServer.Member = (u, pid) => false;            // still a holder, but the member list has dropped
                int rev; string why2;
                E(!FefPartyBagServer.Commit("Ptest_1", 111L, r.Ver, new Dictionary<string, string> { { "", "X" } }, 0, 1f, out rev, out why2) && why2.Contains("not a party member"), "non-member commit accepted: " + why2);
                FefPartyBagServer.Member = memberWas;
                // With the saved hook back in place, an unknown peer id must not count as a member
                // of "Ptest_1".
                E(!FefPartyBagServer.Member(999L, "Ptest_1"), "the default membership check let an unknown peer in");
                FefPartyBagServer.Member = (u, pid) => true;
                FefPartyBagServer.Close("Ptest_1", 111L);
                // Closing, clearing and reloading leaves the next step starting from whatever the
                // file holds, not from records left in memory.
                FefPartyBagServer.Recs.Clear(); FefPartyBagServer.Reload();
            }, 0.0f);

            // 1. Round trip through the file: commit, drop the in-memory copy, read it back.
            yield return Step("partybag: commit and read back from the world file", delegate
            {
                FefPartyBagServer.Rec r;
                string why;
                // Open hands back the record together with the reason text; a new bag must start
                // at version 0 with no keys.
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 0f, out r, out why), "A could not open: " + why);
                E(r.Ver == 0 && r.Kv.Count == 0, "a new party bag is not empty");
                int rev;
                // Committing against version 0 with a chunk count of 2 must succeed and move the
                // version to 1.
                E(FefPartyBagServer.Commit("Ptest_1", 111L, 0, kv0, 2, 1f, out rev, out why) && rev == 1, "first commit refused: " + why);
                // The in-memory records are dropped, so Get has to read the committed data back
                // from the world file.
                FefPartyBagServer.Recs.Clear(); FefPartyBagServer.Reload();
                var back = FefPartyBagServer.Get("Ptest_1", false);
                E(back != null && back.Ver == 1 && back.Kv[""] == "HDR1" && back.Kv["0"] == "chunk0" && back.Kv["1"] == "chunk1", "file round trip lost data");
                // The write count is logged only; it shows whether the commit reached the file.
                Log("  file writes " + FefPartyBagServer.FileWrites + ", ver " + back.Ver);
            }, 0.0f);

            // 2. The lock: a second peer is refused while A holds it; a dead holder and the timeout free it.
            yield return Step("partybag: the lock refuses a second peer; Close, dead holder and timeout free it", delegate
            {
                // Every peer is reported alive, so only Close and the timeout can free the lock in
                // the first part of this step.
                FefPartyBagServer.Alive = u => true;
                FefPartyBagServer.Rec r;
                string why;
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 10f, out r, out why), "A open");
                // The refusal reason must name the current holder, here "A".
                E(!FefPartyBagServer.Open("Ptest_1", 222L, "B", 11f, out r, out why) && why.Contains("A"), "B was let in while A holds it: " + why);
                // Close from a peer that does not hold the lock must leave it in place, which the
                // next Open by B at time 12 confirms.
                FefPartyBagServer.Close("Ptest_1", 222L);                                       // not B's lock: no-op
                E(!FefPartyBagServer.Open("Ptest_1", 222L, "B", 12f, out r, out why), "non-holder Close freed the lock");
                FefPartyBagServer.Close("Ptest_1", 111L);                                       // A closes
                E(FefPartyBagServer.Open("Ptest_1", 222L, "B", 13f, out r, out why), "B refused after A closed");
                // Peer 222 is now reported dead while still holding the lock, so A's Open at time
                // 14 must take it over.
                FefPartyBagServer.Alive = u => u != 222L;                                       // B dies holding the lock
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 14f, out r, out why), "dead holder kept the lock");
                FefPartyBagServer.Alive = u => true;
                E(!FefPartyBagServer.Open("Ptest_1", 222L, "B", 15f, out r, out why), "A should hold it again");
                // A opened at 14; B is refused at 15 but admitted at 76, so a 62-unit gap must be
                // past the lock timeout while a 1-unit gap is not.
                E(FefPartyBagServer.Open("Ptest_1", 222L, "B", 76f, out r, out why), "timeout did not free the lock");
                FefPartyBagServer.Close("Ptest_1", 222L);
            }, 0.0f);

            // 3. Refusals: a stale version, and a commit from a peer that does not hold the lock, change nothing.
            yield return Step("partybag: stale version and non-holder commits are refused and change nothing", delegate
            {
                FefPartyBagServer.Rec r; string why;
                // The version read here is the one every commit in this step is measured against.
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 100f, out r, out why), "A open");
                int ver = r.Ver;
                var evil = new Dictionary<string, string> { { "", "EVIL" }, { "0", "evil0" } };
                int rev; string why2;
                // One version behind, for example 0 when the bag is at 1, must be refused as
                // stale.
                E(!FefPartyBagServer.Commit("Ptest_1", 111L, ver - 1, evil, 1, 101f, out rev, out why2) && why2.Contains("stale"), "stale rev accepted: " + why2);
                // Peer 222 does not hold the lock, so its commit must fail even with the current
                // version.
                E(!FefPartyBagServer.Commit("Ptest_1", 222L, ver, evil, 1, 101f, out rev, out why2) && why2.Contains("no longer hold"), "non-holder commit accepted: " + why2);
                // A key set with no header entry must be refused.
                E(!FefPartyBagServer.Commit("Ptest_1", 111L, ver, new Dictionary<string, string> { { "0", "x" } }, 1, 101f, out rev, out why), "commit without a header accepted");
                // All three refused commits must leave the header, chunk 0 and the version exactly
                // as they were.
                E(r.Kv[""] == "HDR1" && r.Kv["0"] == "chunk0" && r.Ver == ver, "a refused commit changed the store");
                var good = new Dictionary<string, string> { { "", "HDR2" } };
                // A valid commit raises the version by exactly one, for example 1 to 2.
                E(FefPartyBagServer.Commit("Ptest_1", 111L, ver, good, 1, 102f, out rev, out why2) && rev == ver + 1, "good commit refused: " + why2);
                // With a chunk count of 1, chunk "1" is dropped while chunk "0", not sent this
                // time, is kept: {"" HDR1, "0", "1"} plus {"" HDR2} gives {"" HDR2, "0" chunk0}.
                E(!r.Kv.ContainsKey("1") && r.Kv["0"] == "chunk0" && r.Kv[""] == "HDR2", "chunk 1 not dropped / chunk 0 lost");
                FefPartyBagServer.Close("Ptest_1", 111L);
            }, 0.0f);

            // 4. Leaving keeps the contents: after A has closed, a later member gets them.
            yield return Step("partybag: leaving keeps the contents; a later member gets them", delegate
            {
                // Reloading from the same file acts like a fresh start after every holder has
                // left.
                FefPartyBagServer.Recs.Clear(); FefPartyBagServer.Reload();                     // fresh boot view, same file
                FefPartyBagServer.Rec r;
                string why;
                // Peer 333 has not touched the bag before; any member opening the bag later should
                // see what is left in it.
                E(FefPartyBagServer.Open("Ptest_1", 333L, "Late", 200f, out r, out why), "late member refused: " + why);
                E(r.Kv[""] == "HDR2" && r.Kv["0"] == "chunk0", "contents gone after everyone left");
                FefPartyBagServer.Close("Ptest_1", 333L);
                // The temp world file must still exist on disk after everyone has closed.
                E(System.IO.File.Exists(tmp), "world file missing");
            }, 0.0f);

            // 5. A real store encode passes through the same path.
            yield return Step("partybag: a real store encode round trip passes through the party store", delegate
            {
                // A real bag store holding 12 Wood units is built inside one batch and
                // snapshotted, so the party path is tested with real encoded data.
                var box = new BagBox();
                box.S.BeginBatch(); box.S.AddCount(new KindKey(box.S.PrefabIndex("Wood"), 1, 0, 0), 12); box.S.EndBatch();
                var s = box.S.TakeSnapshot(false);
                E(s != null, "no snapshot");
                // The encoded keys go through Commit unchanged, and the snapshot's ChunkTotal is
                // passed as the chunk count.
                var kv = FefBagStore.Encode(s);
                FefPartyBagServer.Rec r;
                string why;
                E(FefPartyBagServer.Open("Ptest_1", 111L, "A", 300f, out r, out why), why);
                int rev;
                E(FefPartyBagServer.Commit("Ptest_1", 111L, r.Ver, kv, s.ChunkTotal, 301f, out rev, out why), why);
                var back = FefPartyBagServer.Get("Ptest_1", false).Kv;
                // Decode takes the header plus a chunk lookup that returns null for a missing
                // index; the decoded store must still hold 12 units.
                var store = FefBagStore.Decode(back[""], i => back.TryGetValue(i.ToString(), out var c) ? c : null);
                E(store.Units == 12, "decoded units " + store.Units + " != 12");
                FefPartyBagServer.Close("Ptest_1", 111L);
            }, 0.0f);

            // 6. The personal bag's custom data is untouched by all of the above, and the hooks go back to what they were.
            yield return Step("partybag: the personal bag is untouched; clean up", delegate
            {
                // Any fef_bag custom-data entry added, removed or changed since the start makes
                // the snapshot string differ.
                E(Snap(player) == cdBefore, "personal bag custom data changed");
                // The hooks and the path override are restored before the reload, so the server
                // reads its normal file again.
                FefPartyBagServer.Member = memberWas; FefPartyBagServer.Alive = aliveWas;
                FefPartyBagServer.FilePathOverride = null;
                FefPartyBagServer.Recs.Clear();
                // Deleting the temp file is attempted but not required; any failure is ignored so
                // cleanup still finishes.
                try { System.IO.File.Delete(tmp); } catch { }
                FefPartyBagServer.Reload();
            }, 0.0f);
        }

        /// <summary>
        /// Builds a fingerprint of the player's bag custom data as "key=hash;" for every key
        /// starting with "fef_bag"; other keys and a missing player give an empty string.
        /// </summary>
        private static string Snap(Player p)
        {
            var sb = new StringBuilder();
            if (p != null && p.m_customData != null)
            {
                // Sorting the keys ordinally makes the string independent of the dictionary's
                // order, so equal data gives equal strings.
                var keys = new List<string>(p.m_customData.Keys); keys.Sort(StringComparer.Ordinal);
                foreach (var k in keys) if (k.StartsWith("fef_bag", StringComparison.Ordinal)) sb.Append(k).Append('=').Append(p.m_customData[k].GetHashCode()).Append(';');
            }
            return sb.ToString();
        }
    }

    /// <summary>Self test module for v505.</summary>
    public static class FefSelfTest505
    {
        private static void E(bool ok, string what)
        { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Coroutine that saves the helmet-wrap switches, runs table lookups, then does real equips
        /// through dev-loop commands and restores every saved switch and the human body at the end.
        /// </summary>
        [FefScope("helmtable", "v505",
                        Doc = "helmet wrap per-body table: names resolve to race bodies, on/open/off lookups, no row = off, table off restores the old behaviour, dev overrides")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The switches the run changes, put back at the end.
            bool tWas = FefGearModels.HelmWrapTable, dWas = FefGearModels.HelmWrapDev;
            // HideHelmets is saved and turned off for the run, so a hidden helmet cannot hide
            // whether it was wrapped.
            bool hwWas = RaceModel.HelmWrap, ofWas = RaceModel.HelmWrapOpenFace, hhWas = RaceModel.HideHelmets;
            RaceModel.HideHelmets = false;

            // 1. Every row's race name is one of the race bodies this mod ships.
            yield return Step("helmtable: every row's race name resolves to a race body", delegate
            {
                // The set of valid names is every male and female body named in the race rows.
                var names = new HashSet<string>();
                foreach (var r in RaceModel.Rows) { names.Add(r.Male); names.Add(r.Female); }
                var unresolved = new List<string>();
                foreach (var kv in FefGearModels.HelmWrapRows) if (!names.Contains(kv.Key)) unresolved.Add(kv.Key);
                Log("  rows " + FefGearModels.HelmWrapRows.Count + ", unresolved " + unresolved.Count + (unresolved.Count > 0 ? ": " + string.Join(", ", unresolved.ToArray()) : ""));
                E(unresolved.Count == 0, "rows that are no race body: " + string.Join(", ", unresolved.ToArray()));
                // The table is expected to hold exactly 114 rows, so a row added or removed fails
                // this check.
                E(FefGearModels.HelmWrapRows.Count == 114, "expected 114 rows, got " + FefGearModels.HelmWrapRows.Count);
            }, 0f);

            // 2. Helmet drops: five rows have their own drop, every other row and any unlisted body take the default.
            yield return Step("helmtable: row drops (Dwarf m 1.0, Tiefling m 1.2, Owlkin f 1.0, HalfElf m 1.2, Windkin f 1.2); unlisted rows (Bugbear m, Kobold m, null) take the default", delegate
            {
                // Drops are read with the table on and the dev switch off, so row values decide.
                FefGearModels.HelmWrapTable = true; FefGearModels.HelmWrapDev = false;
                var saveDrop = RaceModel.HelmWrapDrop;
                // The float drops are compared within 0.00001 instead of with exact equality.
                E(System.Math.Abs(FefGearModels.HelmWrapDropFor("FEF_Race_Dwarf_M") - 1f) < 0.00001f, "Dwarf m drop " + FefGearModels.HelmWrapDropFor("FEF_Race_Dwarf_M"));
                E(System.Math.Abs(FefGearModels.HelmWrapDropFor("FEF_Race_Tiefling_M") - 1.2f) < 0.00001f
                  && System.Math.Abs(FefGearModels.HelmWrapDropFor("FEF_Race_HalfElf_M") - 1.2f) < 0.00001f
                  && System.Math.Abs(FefGearModels.HelmWrapDropFor("FEF_Race_Windkin_F") - 1.2f) < 0.00001f
                  && System.Math.Abs(FefGearModels.HelmWrapDropFor("FEF_Race_Owlkin_F") - 1f) < 0.00001f, "Tiefling m / HalfElf m / Windkin f / Owlkin f drops wrong");
                // Bodies without a drop entry, and a null body name, must return the global drop
                // exactly.
                E(FefGearModels.HelmWrapDropFor("FEF_Race_Bugbear_M") == saveDrop && FefGearModels.HelmWrapDropFor("FEF_Race_Kobold_M") == saveDrop && FefGearModels.HelmWrapDropFor(null) == saveDrop, "an unlisted row did not take the default " + saveDrop);
                // The global drop must be 0.75 unless the dev switch is set.
                E(System.Math.Abs(saveDrop - 0.75f) < 0.00001f || FefGearModels.HelmWrapDev, "default drop is " + saveDrop);
                // A drop entry must not change the row's mode (Dwarf m stays 1), and there must be
                // exactly five drop entries.
                E(FefGearModels.HelmWrapRows["FEF_Race_Dwarf_M"] == 1 && FefGearModels.HelmWrapDrops.Count == 5, "a drop changed a mode or the drop count is not 5: " + FefGearModels.HelmWrapDrops.Count);
                FefGearModels.HelmWrapDev = true;
                // With the dev switch on, even a row that has its own drop must return the global
                // drop.
                E(FefGearModels.HelmWrapDropFor("FEF_Race_Dwarf_M") == saveDrop, "dev override did not win over the row drop");
                FefGearModels.HelmWrapDev = false;
            }, 0f);

            // 3. The per-body lookup, no dev switch on.
            yield return Step("helmtable: Dwarf m on, Catfolk f open, Kobold m off, Tiefling m on", delegate
            {
                // Both wrap switches are off, so any non-zero mode here can only come from the
                // table.
                FefGearModels.HelmWrapTable = true; FefGearModels.HelmWrapDev = false;
                RaceModel.HelmWrap = false; RaceModel.HelmWrapOpenFace = false;
                int mode; string via;
                // Modes are 0 off, 1 on, 2 open face; via names the source of the answer, "table"
                // for a row hit.
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Dwarf_M", out via);
                E(mode == 1 && via == "table", "Dwarf m gave " + mode + " " + via);
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Catfolk_F", out via);
                E(mode == 2 && via == "table", "Catfolk f gave " + mode + " " + via);
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Kobold_M", out via);
                E(mode == 0 && via == "table", "Kobold m gave " + mode + " " + via);   // a row, and it is off
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Tiefling_M", out via);
                E(mode == 1, "Tiefling m gave " + mode);
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_OrcMale", out via);
                // Only the mode is checked here, which must be on even though the wrap switch is
                // off.
                E(mode == 1, "Orc m (none [on]) gave " + mode);
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Lizardfolk_F", out via);
                E(mode == 0, "Lizardfolk f (none [off]) gave " + mode);
            }, 0f);

            // 4. A body with no row anywhere (a creature body) and vanilla: off.
            yield return Step("helmtable: a body with no row (creature body, vanilla) is off", delegate
            {
                FefGearModels.HelmWrapTable = true; FefGearModels.HelmWrapDev = false; RaceModel.HelmWrap = false;
                string via;
                // A body with no row, like null for vanilla, must give mode 0 with via "none".
                E(FefGearModels.HelmWrapModeFor("FEF_Race_Werewolf_M", out via) == 0 && via == "none", "creature body without a row was not off: " + via);
                E(FefGearModels.HelmWrapModeFor(null, out via) == 0 && via == "none", "vanilla (null) was not off: " + via);
            }, 0f);

            // 5. The old switch is back: table off restores the whole-body behaviour; the dev switch overrides the table.
            yield return Step("helmtable: table off restores the old behaviour, the dev switch overrides the table", delegate
            {
                // With the table off, the answer comes from the wrap switch with via "default";
                // here the switch is off, so mode 0.
                FefGearModels.HelmWrapTable = false; FefGearModels.HelmWrapDev = false; RaceModel.HelmWrap = false; RaceModel.HelmWrapOpenFace = false;
                int mode; string via;
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Dwarf_M", out via);           // table off, the wrap switch off: no wrap
                E(mode == 0 && via == "default", "table off: Dwarf m gave " + mode + " " + via);
                // With the dev switch on the table is ignored: wrap on and open face off give mode
                // 1 even for Kobold m's off row.
                FefGearModels.HelmWrapTable = true; FefGearModels.HelmWrapDev = true; RaceModel.HelmWrap = true; RaceModel.HelmWrapOpenFace = false;
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Kobold_M", out via);          // the row says off, but the dev switch wins
                E(mode == 1 && via == "dev", "dev on: Kobold m gave " + mode + " " + via);
                RaceModel.HelmWrap = false;
                mode = FefGearModels.HelmWrapModeFor("FEF_Race_Dwarf_M", out via);           // dev switch off: off, whatever Dwarf m's row says
                E(mode == 0 && via == "dev", "dev off: Dwarf m gave " + mode + " " + via);
            }, 0f);

            // 6. A real equip per row: Dwarf m (on) wraps the helmet, Kobold m (off) leaves it alone.
            foreach (var pair in new string[][] { new string[] { "Dwarf", "m", "1" }, new string[] { "Kobold", "m", "0" } })
            {
                // Table on, no dev switch, and a new wrap version so nothing cached still decides.
                FefGearModels.HelmWrapTable = true; FefGearModels.HelmWrapDev = false; RaceModel.HelmWrap = false; RaceModel.HelmWrapOpenFace = false; RaceModel.HelmWrapVer++;
                var lines1 = new List<string>();
                // The dev loop wears the race body, strips gear, equips an iron helmet and
                // settles; its output lines are kept for the failure message.
                var run1 = FefDevLoop.Run(new List<string> { "wear " + pair[0] + " " + pair[1], "unequip", "equip HelmetIron", "settle 4" }, lines1);
                // The dev loop's yields are passed through one by one, so its commands finish
                // before the check step runs.
                while (run1.MoveNext())
                    yield return run1.Current;

                // The pair values are copied into locals for the step's delegate to use.
                string who = pair[0], want = pair[2];
                yield return Step("helmtable: plain equip on " + who + " m " + (want == "1" ? "wraps the helmet (table on)"
                                                                              : "leaves the helmet alone (table off)"), delegate
                {
                    var fmb = player.GetComponent<FefRaceModelBody>();
                    E(fmb != null, "no FefRaceModelBody; dev: " + string.Join(" | ", lines1.ToArray()));
                    int meshes; bool differs;
                    // Counts wrapped helmet meshes and reports whether their bounds differ from
                    // the unwrapped helmet; a wrap needs both a mesh count above zero and
                    // differing bounds.
                    meshes = fmb.WrappedHelmetMeshes(out differs);
                    Log("  " + who + ": wrapped helmet meshes " + meshes + ", bounds differ " + differs + " | " + RaceModel.LastHelm);
                    if (want == "1")
                    {
                        E(meshes > 0 && differs, who + ": the table did not wrap the helmet after a plain equip (meshes " + meshes + ", differ " + differs + ")");
                    }
                    else
                    {
                        E(meshes == 0, who + ": a row-off body got a wrapped helmet (" + meshes + ")");
                    }
                }, 0.20f);
            }

            // Restore what the run found, and the human body with its gear.
            var lines2 = new List<string>();
            // The dev loop removes the gear and the race body before the switches are restored.
            var run2 = FefDevLoop.Run(new List<string> { "unequip", "wear none" }, lines2);
            while (run2.MoveNext())
                yield return run2.Current;
            FefGearModels.HelmWrapTable = tWas; FefGearModels.HelmWrapDev = dWas;
            RaceModel.HelmWrap = hwWas; RaceModel.HelmWrapOpenFace = ofWas; RaceModel.HideHelmets = hhWas;
            // A final version bump keeps any wrap built during the run from being reused with the
            // restored switches.
            RaceModel.HelmWrapVer++;
        }
    }
}
