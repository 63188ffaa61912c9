/*
 * Runs an in-game self test that swaps the player from a plain Human onto each of three races and
 * checks that the race body replaces the vanilla body, that armour hides parts of it and stops
 * hiding them again, and that removing the race restores every renderer. Run drives a fixed chain
 * of Step calls whose delegates share captured locals: renderer-flag snapshots and triangle counts
 * taken in earlier steps are the baselines that later steps compare against, so the steps must
 * stay in this order. Any failed check throws through E with a message naming the race and the
 * values seen. Gear is put on through FefDevLoop command lists, which Dev forwards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using static FairyRace.FefSelfTest120;

namespace FairyRace
{
    /// <summary>Show/hide of the race body itself, with a human
    /// compared to Catfolk, Bugbear and Halfling, armour pieces equipped one after the
    /// other (chest, legs, helmet, cape, full set), unequipped again and removed.</summary>
    public static class FefSelfTest415
    {
        /// <summary>
        /// Throws rather than returning false, so a failed check aborts the delegate with the
        /// message as its reason.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) { throw new System.Exception(what); } }
        static int Tris(FefRaceModelBody body)
        {
            var renderer = body.RaceRenderer();
            E(renderer != null && renderer.sharedMesh != null, "no race renderer");
            // Counts triangles as each submesh's index count divided by three; submeshes with
            // 15000 and 3000 indices give 5000 + 1000 = 6000.
            int tris = 0;
            for (int i = 0; i < renderer.sharedMesh.subMeshCount; i++) { tris += (int)(renderer.sharedMesh.GetIndexCount(i) / 3); }
            return tris;
        }
        static Dictionary<Renderer, bool> Flags(Player p)
        {
            var flags = new Dictionary<Renderer, bool>();
            // Passing true includes renderers on inactive children, so the snapshot also covers
            // parts that are currently switched off.
            foreach (var renderer in p.GetComponentsInChildren<Renderer>(true)) { flags[renderer] = renderer.enabled; }
            return flags;
        }
        static string Diff(Dictionary<Renderer, bool> before, Dictionary<Renderer, bool> now)
        {
            var changed = new List<string>();
            foreach (var kv in before)
            {
                bool value;
                // Renderers destroyed since the first snapshot compare equal to null in Unity and
                // are skipped; renderers present only in the second snapshot are never looked at.
                if (kv.Key != null && now.TryGetValue(kv.Key, out value) && value != kv.Value) { changed.Add(kv.Key.name + " " + kv.Value + "->" + value); }
            }
            // Lists at most six changes; an empty string means no shared renderer changed its
            // enabled flag.
            return string.Join(", ", changed.Take(6).ToArray());
        }
        /// <summary>
        /// Case-sensitive substring match, so any bone name containing Hand, Ring and the like
        /// counts, whatever bone it belongs to.
        /// </summary>
        static bool IsFinger(string n) { return n.Contains("Hand") || n.Contains("Thumb") || n.Contains("Index") || n.Contains("Middle") || n.Contains("Ring") || n.Contains("Pinky"); }
        /// <summary>
        /// Re-yields every value from FefDevLoop.Run so Run can step through a command list inside
        /// its own loop; o receives that run's output.
        /// </summary>
        static System.Collections.IEnumerator Dev(List<string> cmds, List<string> o) { var it = FefDevLoop.Run(cmds, o); while (it.MoveNext()) { yield return it.Current; } }

        [FefScope("racehide", "v415", Doc = "race body show/hide: race shown + vanilla hidden, gear hide masks applied/removed (triangle counts, enabled flags), rest pose stable over 3 re-applies, restore on removal; Catfolk, Bugbear, Halfling")]
        public static System.Collections.IEnumerator Run(Player player, StepFn Step, System.Action<string> Log, string filter)
        {
            // Kept for Dispose at the very end of Run.
            var shownArmour = FefArmourHideTest.Shown();
            var vis = player.GetComponent<VisEquipment>();
            // The model index and race from before the test are restored in the final step.
            int model0 = vis.m_modelIndex;
            string before = Race.Get(player);
            foreach (var pick in new[] { "Catfolk", "Bugbear", "Halfling" })
            {
                // The filter is a case-insensitive substring of the race name, so "cat" runs only
                // Catfolk and an empty filter runs all three.
                if (!string.IsNullOrEmpty(filter) && pick.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                string race = pick;
                // Filled by the measuring delegates below and read by later ones; they are the
                // baselines for the unequip and removal checks.
                Dictionary<Renderer, bool> flagsVanilla = null, flagsRace = null;
                int tris0 = 0;
                // Every race starts from model 0, Human and no items, so all three share the same
                // vanilla baseline.
                yield return Step("racehide: " + race + " vanilla start", delegate { player.SetPlayerModel(0); Race.Set(player, "Human"); player.UnequipAllItems(); }, 1.5f);
                yield return Step("racehide: " + race + " vanilla start measured (no race body, vanilla body enabled)", delegate
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    E(body != null && !body.Shown, "a race body is shown on the vanilla start");
                    E(vis.m_bodyModel != null && vis.m_bodyModel.enabled, "vanilla body renderer is disabled on the vanilla start");
                    flagsVanilla = Flags(player);
                }, 0.1f);
                yield return Step("racehide: wear " + race, delegate { Race.Set(player, race); }, 2.5f);
                yield return Step("racehide: " + race + " race body shown, vanilla body renderer disabled, mesh has triangles", delegate
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    E(body != null && body.Shown, race + " not shown: " + RaceModel.Problem);
                    E(body.Race != null && body.Race.Equals(race, System.StringComparison.OrdinalIgnoreCase), "shown race is " + body.Race);
                    E(!vis.m_bodyModel.enabled, "vanilla body renderer still enabled under the " + race + " body");
                    tris0 = Tris(body);
                    // A shown race body must have more than 5000 triangles before any gear is
                    // worn; this count becomes the bare reference tris0.
                    E(tris0 > 5000, race + " body has " + tris0 + " triangles");
                    E(body.RaceRenderer().enabled, "race renderer disabled");
                    flagsRace = Flags(player);
                    Log("  " + race + ": " + tris0 + " triangles");
                }, 0.2f);
                yield return Step("racehide: " + race + " rest pose: 3 re-applies leave every non-hand bone local rotation within 0.01 degree", delegate
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    var bones = vis.m_bodyModel.bones;
                    E(bones.Length > 20, "bones " + bones.Length);
                    // The first apply sets the baseline; the three further applies must not move
                    // it.
                    body.ApplyRestNow();
                    // Null bones get an identity placeholder so indices stay aligned with bones,
                    // and they are skipped in the loop below.
                    var initial = bones.Select(b => b != null ? b.localRotation : Quaternion.identity).ToArray();
                    float worst = 0f, worstFinger = 0f; string worstName = "-";
                    for (int round = 0; round < 3; round++)
                    {
                        body.ApplyRestNow();
                        for (int i = 0; i < bones.Length; i++)
                        {
                            if (bones[i] == null) { continue; }
                            float angle = Quaternion.Angle(initial[i], bones[i].localRotation);
                            // Finger bones are tracked separately and only logged; just the worst
                            // non-finger angle must stay under 0.01 degree.
                            if (IsFinger(bones[i].name)) { if (angle > worstFinger) { worstFinger = angle; } }
                            else if (angle > worst) { worst = angle; worstName = bones[i].name; }
                        }
                    }
                    Log("  " + race + ": rest re-apply worst " + worst.ToString("0.0000", ci) + " deg at " + worstName + "; hand and finger bones (relax steps are cumulative per call, the animator resets it each frame) worst " + worstFinger.ToString("0.0", ci) + " deg");
                    E(worst < 0.01f, race + ": bone " + worstName + " rotated " + worst.ToString("0.000", ci) + " deg over 3 re-applies");
                    float drift; string worstBone; int n; float maxCm;
                    // RestCheck must report success and a drift under 0.5, which the message
                    // reports in centimetres.
                    E(body.RestCheck(out drift, out worstBone, out n, out maxCm) && drift < 0.5f, race + ": rest table not applied or " + worstBone + " " + drift.ToString("0.00", ci) + " cm off");
                }, 0.2f);
                // Shared by the per-piece delegates: prev is the count after the previous piece,
                // afterChest and afterLegs feed the combined check.
                int prev = 0, afterChest = 0, afterLegs = 0;
                string[] pieces = { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeDeerHide" };
                for (int pi = 0; pi < pieces.Length; pi++)
                {
                    string item = pieces[pi];
                    // Copied so each delegate sees its own piece index even if it runs after pi
                    // has moved on.
                    int idx = pi;
                    var ob = new List<string>();
                    var cmds = new List<string>();
                    // The inventory is cleared only before the chest, so later pieces add to what
                    // is already worn: chest, then chest and legs, and so on.
                    if (idx == 0) { cmds.Add("clearinv"); }
                    cmds.Add("equip " + item); cmds.Add("settle 2");
                    var dev = Dev(cmds, ob); while (dev.MoveNext()) { yield return dev.Current; }
                    yield return Step("racehide: " + race + " " + item + " equipped: hide mask applied (race triangles not above the step before" + (idx < 2 ? ", fewer than before" : "") + "), vanilla body stays hidden", delegate
                    {
                        var body = player.GetComponent<FefRaceModelBody>();
                        E(body != null && body.Shown, race + " lost its body on equip: " + string.Join(" | ", ob.Take(4).ToArray()));
                        int tris = Tris(body);
                        // On the first piece the reference is the bare count; with bare 12000,
                        // chest 9000 and legs 7000, both strict-decrease checks pass.
                        if (idx == 0) { prev = tris0; }
                        Log("  " + race + " " + item + ": " + tris + " / " + tris0 + " triangles (" + RaceModel.LastHide + ")");
                        E(tris <= prev, race + " " + item + ": triangles grew " + prev + " -> " + tris);
                        // Chest and legs must each hide something; helmet and cape may leave the
                        // count unchanged but never raise it.
                        if (idx < 2) { E(tris < prev, race + " " + item + ": hid no race-body triangle (still " + tris + ")"); }
                        E(!vis.m_bodyModel.enabled, "vanilla body renderer re-enabled by " + item);
                        if (idx == 0) { afterChest = tris; }
                        if (idx == 1) { afterLegs = tris; }
                        prev = tris;
                    }, 0.1f);
                }
                yield return Step("racehide: " + race + " chest+legs+helmet+cape together hide at least as much as chest+legs", delegate
                {
                    int tris = Tris(player.GetComponent<FefRaceModelBody>());
                    // All four pieces together must hide at least what chest and legs did and must
                    // stay below the bare count, e.g. 12000, 9000, 7000, 7000 passes.
                    E(afterLegs > 0 && afterLegs < afterChest && tris <= afterLegs && tris < tris0,
                        race + ": tris bare " + tris0 + ", chest " + afterChest + ", +legs " + afterLegs + ", all " + tris);
                }, 0.1f);
                yield return Step("racehide: " + race + " unequip all", delegate { player.UnequipAllItems(); }, 2f);
                yield return Step("racehide: " + race + " after unequip all: triangles == start, no renderer flag differs from the bare race body", delegate
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    E(body != null && body.Shown, "body lost after unequip");
                    int tris = Tris(body);
                    // Exact equality with the bare count means every hide mask was lifted.
                    E(tris == tris0, race + ": triangles " + tris + " vs start " + tris0 + " after unequip all");
                    // Compared with the snapshot of the bare race body, not the vanilla one, since
                    // the race is still worn here.
                    string diff = Diff(flagsRace, Flags(player));
                    E(diff.Length == 0, race + ": renderers differ from the bare race body: " + diff);
                    E(!vis.m_bodyModel.enabled, "vanilla body renderer enabled after unequip");
                }, 0.2f);
                yield return Step("racehide: remove " + race, delegate { Race.Set(player, "Human"); }, 2.5f);
                yield return Step("racehide: " + race + " removed: no race body, vanilla body enabled, every renderer flag as before the race", delegate
                {
                    var body = player.GetComponent<FefRaceModelBody>();
                    E(body != null && !body.Shown, race + " body still shown after removal");
                    E(vis.m_bodyModel.enabled, "vanilla body renderer still disabled after removal");
                    // The snapshot from before the race was applied must match exactly, so
                    // switching races leaves no renderer toggled.
                    string diff = Diff(flagsVanilla, Flags(player));
                    E(diff.Length == 0, race + ": renderer flags differ from before the race: " + diff);
                }, 0.2f);
            }
            // Runs even when the filter skipped every race, putting back the model index and race
            // read at the start.
            yield return Step("racehide: restore", delegate { player.SetPlayerModel(model0); Race.Set(player, before); }, 1f);
            shownArmour.Dispose();
        }
        /// <summary>
        /// Invariant culture keeps the decimal point a dot in logged and failure values.
        /// </summary>
        static readonly CultureInfo ci = CultureInfo.InvariantCulture;
    }
}
