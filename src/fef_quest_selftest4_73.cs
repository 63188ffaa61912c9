/*
 * Three self-test suites, each a coroutine that passes named checks to the supplied Step runner. A
 * check fails by throwing through its class's E helper, and the message carries the measured
 * values. The trophy suite tests pure sizing functions and the built size table. The jewellery
 * suite walks the SRD item list and loads each piece's prefab from ObjectDB. The trunk-reach suite
 * tests the pure remapping maths, then dresses the live player through FefDevLoop command lists
 * and reads what FefTrunkReachMath left in its static fields, so its later steps depend on the
 * order of the earlier runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest550
    {
        /// <summary>
        /// Turns a failed condition into an exception carrying the given text, which is how every
        /// check in this class reports failure.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Inclusive absolute tolerance: a difference exactly equal to tol still counts as near.
        /// </summary>
        private static bool Near(float a, float b, float tol) { return Mathf.Abs(a - b) <= tol; }

        [FefScope("trophyfit1", "v550",
            Doc = "dragon trophies sized by age, giant snake smaller; pure target and scale functions plus the built sizes")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Dragons scale by age as fractions of the cap, for example an adult at cap 1.185
            // wants 0.8 × 1.185 = 0.948. The giant snake instead gets a fixed 0.7 that does not
            // depend on the cap.
            yield return Step("trophyfit1: target sizes by age", () =>
            {
                float cap = 1.185f;
                E(Near(FefTrophyModels.TargetSize("AncientRedDragon", cap), cap, .0001f), "ancient not at the cap");
                E(Near(FefTrophyModels.TargetSize("AdultBlueDragon", cap), .8f * cap, .0001f), "adult not 0.8 of the cap");
                E(Near(FefTrophyModels.TargetSize("RedDragonWyrmling", cap), .45f * cap, .0001f), "red wyrmling not 0.45");
                E(Near(FefTrophyModels.TargetSize("WhiteDragonWyrmling", cap), .45f * cap, .0001f), "white wyrmling not 0.45");
                E(Near(FefTrophyModels.TargetSize("Pseudodragon", cap), .3f * cap, .0001f), "pseudodragon not 0.3");
                E(Near(FefTrophyModels.TargetSize("GiantPoisonousSnake", cap), .7f, .0001f), "snake not 0.7 m");
                // Any other id, and a null id, must give 0, which ScaleFor reads as having no
                // target.
                E(FefTrophyModels.TargetSize("Gorgon", cap) == 0f && FefTrophyModels.TargetSize("Owlbear", cap) == 0f
                    && FefTrophyModels.TargetSize(null, cap) == 0f, "others must have no target");
                // Checks the ancient > adult > wyrmling > pseudodragon ordering directly, so it
                // still holds if the exact fractions are retuned.
                E(FefTrophyModels.TargetSize("AncientRedDragon", cap) > FefTrophyModels.TargetSize("AdultRedDragon", cap)
                    && FefTrophyModels.TargetSize("AdultRedDragon", cap) > FefTrophyModels.TargetSize("RedDragonWyrmling", cap)
                    && FefTrophyModels.TargetSize("RedDragonWyrmling", cap) > FefTrophyModels.TargetSize("Pseudodragon", cap),
                    "age order broken");
            });

            yield return Step("trophyfit1: ScaleFor reaches the target or the cap", () =>
            {
                // The expected values fit scale = current × target / raw. Raw 1.0 at scale 1 with
                // target 0.5 gives 0.5.
                E(Near(FefTrophyModels.ScaleFor(1f, 1f, 1.185f, .5f), .5f, .0001f), "target 0.5 from raw 1.0");
                // Worked case: a model already at scale 1.25 with raw size 1.4 needs 1.25 × 0.5 /
                // 1.4 = 0.44642857 to end at 0.5.
                E(Near(FefTrophyModels.ScaleFor(1.4f, 1.25f, 1.185f, .5f), .44642857f, .0001f), "target from a scaled start");
                // Raw size times the returned scale must give the target itself.
                E(Near(FefTrophyModels.ScaleFor(1f, 1f, 1.185f, .5f) * 1f, .5f, .0001f), "scaled size equals target");
                // no target: shrunk only down to the cap, never below
                E(Near(FefTrophyModels.ScaleFor(1.5f, 1f, 1.185f, 0f), .79f, .0001f), "no target: down to the cap");
                // A raw size already under the cap keeps the current scale and is never enlarged
                // up to the cap.
                E(Near(FefTrophyModels.ScaleFor(.8f, 1f, 1.185f, 0f), 1f, .0001f), "no target, under the cap: unchanged");
                // Raw size 0 must return the current scale unchanged rather than divide by zero.
                E(Near(FefTrophyModels.ScaleFor(0f, 1f, 1.185f, .5f), 1f, .0001f), "zero raw size: unchanged");
            });

            // Checks the sizes actually built into FefTrophyModels.Sizes against the same
            // fractions. The tolerances are looser (2 % of the cap for the ancient, 3 % for the
            // rest) than in the pure checks.
            yield return Step("trophyfit1: built sizes follow the age order", () =>
            {
                var s = FefTrophyModels.Sizes;
                float cap = FefTrophyModels.Cap;
                float ancient = Sz(s, "AncientRedDragon"), adult = Sz(s, "AdultRedDragon");
                float wyrm = Sz(s, "RedDragonWyrmling"), wwyrm = Sz(s, "WhiteDragonWyrmling");
                float pseudo = Sz(s, "Pseudodragon"), snake = Sz(s, "GiantPoisonousSnake");
                // The measured sizes are logged before any check, so a failing run still shows
                // every value.
                Log("  cap " + cap.ToString("F3") + " ancient " + ancient.ToString("F3") + " adult "
                    + adult.ToString("F3") + " wyrmling " + wyrm.ToString("F3") + "/" + wwyrm.ToString("F3")
                    + " pseudo " + pseudo.ToString("F3") + " snake " + snake.ToString("F3"));
                E(Near(ancient, cap, .02f * cap), "ancient " + ancient + " not at the cap " + cap);
                E(Near(adult, .8f * cap, .03f * cap), "adult " + adult + " not about 0.8 of the cap");
                E(Near(wyrm, .45f * cap, .03f * cap) && Near(wwyrm, .45f * cap, .03f * cap),
                    "wyrmlings " + wyrm + "/" + wwyrm + " not about 0.45 of the cap");
                E(Near(pseudo, .3f * cap, .03f * cap), "pseudodragon " + pseudo + " not about 0.3 of the cap");
                // The snake tolerance is an absolute 0.03 because its target does not depend on
                // the cap.
                E(Near(snake, .7f, .03f), "snake " + snake + " not about 0.7 m");
            });
        }

        /// <summary>
        /// Looks up a built size, failing with the id instead of letting the dictionary throw
        /// KeyNotFoundException.
        /// </summary>
        private static float Sz(Dictionary<string, float> s, string id)
        {
            E(s.ContainsKey(id), id + " has no built trophy size");
            return s[id];
        }

    }

    public static class FefSelfTest551
    {
        [FefScope("ringtype1", "v551",
            Doc = "every worn ring/amulet/necklace SRD item is an equippable (not Misc) type with a gear slot; charged rings included")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Every failure is collected in bad and thrown once at the end, so a single run
            // reports all broken items.
            yield return Step("ringtype1: worn jewellery is a wearable type, not Misc, equipable, in a gear slot", () =>
            {
                var bad = new List<string>();
                int checkedN = 0;
                foreach (var d in FefSrdItemsData.Items)
                {
                    bool jewellery = false;
                    // An item counts as jewellery if its Id begins with any prefix in Words. This
                    // is a plain prefix test, so any Id starting with Stone is included too.
                    foreach (var w in Words)
                        if (d.Id.StartsWith(w)) jewellery = true;
                    if (!jewellery) continue;
                    // Jewellery must be of the Worn kind, or Charged with WearCharged set.
                    // AmuletPlanes is skipped without counting as a failure, while other items of
                    // the wrong kind are reported.
                    if (!((d.Kind == SrdKind.Worn) || (d.Kind == SrdKind.Charged && d.WearCharged)))
                    {
                        if (d.Id != "AmuletPlanes") bad.Add(d.Id + ": " + d.Kind + " not worn");
                        continue;
                    }
                    // Prefabs are looked up as FEF_SRD_ plus the Id. When ObjectDB is not ready
                    // every piece falls into the no-prefab failure.
                    var pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("FEF_SRD_" + d.Id) : null;
                    var drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
                    if (drop == null) { bad.Add(d.Id + ": no prefab"); continue; }
                    var t = drop.m_itemData.m_shared.m_itemType;
                    // Only pieces with a loaded prefab are counted, and that count drives the
                    // minimum-of-25 check below.
                    checkedN++;
                    // Misc and not-equipable are exclusive reports. The gear-slot check runs
                    // independently, so one item can add two entries.
                    if (t == ItemDrop.ItemData.ItemType.Misc) bad.Add(d.Id + ": type " + t);
                    else if (!drop.m_itemData.IsEquipable()) bad.Add(d.Id + ": not equipable");
                    if (!FefGearModels.Has(d.Id)) bad.Add(d.Id + ": no gear slot");
                }
                // The listed charged rings are checked by id whether or not the prefix loop
                // reached them. Each must be a wearable charged item whose gear slot is exactly
                // Ring.
                foreach (var id in ChargedRings)
                {
                    var d = FefSrdItems.ById(id);
                    if (d == null || d.Kind != SrdKind.Charged || !d.WearCharged)
                    { bad.Add(id + ": not a wearable charged ring"); continue; }
                    if (FefGearModels.Slots[id] != GearSlot.Ring)
                        bad.Add(id + ": slot " + FefGearModels.Slots[id]);
                }
                Log("  checked " + checkedN + " worn pieces");
                // Guards against a prefix list or item table that silently matches almost nothing
                // and would otherwise pass.
                if (checkedN < 25) bad.Add("only " + checkedN + " worn pieces found");
                if (bad.Count > 0) throw new Exception(string.Join("; ", bad));
            });
        }

        /// <summary>
        /// Id prefixes that mark an SRD item as worn jewellery for the loop above.
        /// </summary>
        private static readonly string[] Words = new[] { "Ring", "Amulet", "Necklace", "Periapt", "Brooch",
            "Talisman", "Scarab", "Stone" };
        /// <summary>
        /// Charged items that must still wear in the ring slot.
        /// </summary>
        private static readonly string[] ChargedRings = new[] { "RingAnimalInfluence", "RingShootingStars",
            "RingTelekinesis", "RingXRayVision", "RingThreeWishes" };
    }

    public static class FefSelfTest554
    {
        [FefScope("trunkreach1", "v554",
            Doc = "trunk reach: armour trunk vertices keep their vanilla share of crotch-to-armpit on the race body (pure maths, table rows, DragonbornRed f iron legs top within 4 cm of the vanilla trouser-top share)")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The Moves arguments read as vanilla heights, race heights, arm weights, vanilla
            // crotch and armpit, race crotch and armpit, fade width and cap. A vertex at vanilla
            // share 0.7 sits at 0.898 + 0.7 × 0.557 = 1.2879. It must land at race 0.68 + 0.7 ×
            // 0.87 = 1.289, whatever its current race height (here 0.1 above).
            yield return Step("trunkreach1: a vertex at the vanilla waist share lands at the race waist share", () =>
            {
                float den = 0.7f;
                float vC = 0.898f + den * (1.455f - 0.898f);
                float rC = vC + 0.1f;
                int moved;
                float maxMove;
                var dy = FefTrunkReachMath.Moves(new[] { vC }, new[] { rC }, new float[1], 0.898f, 1.455f,
                    0.68f, 1.55f, 0.1f, 0.25f, out moved, out maxMove);
                float want = 0.68f + den * (1.55f - 0.68f);
                E(Mathf.Abs(rC + dy[0] - want) < .0001f, "landed " + (rC + dy[0]) + " want " + want);
                E(moved == 1, "moved " + moved);
            });

            // Below the crotch the fade is measured in vanilla heights. 0.778 and 0.598 lie 0.12
            // and 0.3 under the vanilla crotch 0.898, past the 0.1 fade, so they keep dy 0. 0.848
            // lies 0.05 under, giving weight 0.5.
            yield return Step("trunkreach1: a vertex below the fade zone does not move, one halfway down the fade moves half", () =>
            {
                int moved;
                float maxMove;
                var dy = FefTrunkReachMath.Moves(new[] { 0.778f, 0.598f, 0.848f },
                    new[] { 0.4f, 0.2f, 0.5f }, new float[3],
                    0.898f, 1.455f, 0.68f, 1.55f, 0.1f, 0.25f, out moved, out maxMove);
                E(Mathf.Abs(dy[0]) < 1e-6f && Mathf.Abs(dy[1]) < 1e-6f, "below the fade moved " + dy[0] + " " + dy[1]);
                // halfway down the fade: w = 0.5
                float want = 0.10190308f;
                E(Mathf.Abs(dy[2] - want * 0.5f) < .0001f, "half fade " + dy[2] + " want " + (want * 0.5f));
                // above the waist: untouched
                dy = FefTrunkReachMath.Moves(new[] { 1.575f, 1.505f }, new[] { 1.9f, 1.8f }, new float[2],
                    0.898f, 1.455f, 0.68f, 1.55f, 0.1f, 0.25f, out moved, out maxMove);
                E(Mathf.Abs(dy[0]) < 1e-6f, "above the fade moved " + dy[0]);
            });

            yield return Step("trunkreach1: the cap holds (25 cm) and a full sleeve weight keeps the vertex", () =>
            {
                int moved;
                float maxMove;
                // vC is the vanilla share 0.5, which maps to race height 0.68 + 0.5 × 0.87 =
                // 1.115.
                float vC = 1.1765001f;
                // From race 2.5 the full move would be −1.385 and from −1 it would be +2.115. Both
                // are clamped to the 0.25 cap, with the sign kept, and maxMove reports 0.25.
                var dy = FefTrunkReachMath.Moves(new[] { vC, vC }, new[] { 2.5f, -1f },
                    new float[2], 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, 0.25f, out moved, out maxMove);
                E(Mathf.Abs(dy[0] + .25f) < 1e-5f && Mathf.Abs(dy[1] - .25f) < 1e-5f && Mathf.Abs(maxMove - .25f) < 1e-5f,
                    "capped " + dy[0] + " " + dy[1] + " max " + maxMove);
                // The third array is a per-vertex arm weight: weight 1 must pin the vertex in
                // place, while weight 0.5 must still let part of the 0.115 move through.
                dy = FefTrunkReachMath.Moves(new[] { vC, vC }, new[] { 1f, 1f }, new[] { 1f, .5f },
                    0.898f, 1.455f, 0.68f, 1.55f, 0.1f, 0.25f, out moved, out maxMove);
                E(Mathf.Abs(dy[0]) < 1e-6f && Mathf.Abs(dy[1]) > .001f, "arm weight " + dy[0] + " " + dy[1]);
            });

            yield return Step("trunkreach1: TrunkReach is off by default, on for DragonbornRed_f and HalfElf_m (table rows), the dev override wins and clears", () =>
            {
                // The second argument picks the body variant. The step name pairs 1 with
                // DragonbornRed_f and 0 with HalfElf_m and Orc_m.
                string dr = RaceModel.FitKeyOf("DragonbornRed", 1);
                string he = RaceModel.FitKeyOf("HalfElf", 0);
                string orc = RaceModel.FitKeyOf("Orc", 0);
                // The dev override is static state, so it is cleared before the checks and again
                // in finally, even when a check throws.
                try
                {
                    RaceModel.FitDevClear();
                    // For these races the switch is on only under the armour-specific keys for
                    // iron pieces. The bare body key and the bronze chest key stay off.
                    E(!RaceModel.FitFor(FitSw.TrunkReach, dr) && RaceModel.FitFor(FitSw.TrunkReach, RaceModel.FitKeyArmOf(dr, "ArmorIronLegs"))
                      && !RaceModel.FitFor(FitSw.TrunkReach, RaceModel.FitKeyArmOf(dr, "ArmorBronzeChest")),
                        "DragonbornRed_f on under iron only");
                    E(!RaceModel.FitFor(FitSw.TrunkReach, he) && RaceModel.FitFor(FitSw.TrunkReach, RaceModel.FitKeyArmOf(he, "ArmorIronChest"))
                      && !RaceModel.FitFor(FitSw.TrunkReach, RaceModel.FitKeyArmOf(he, "ArmorBronzeChest")),
                        "HalfElf_m on under iron only");
                    // A null fit key must read as off rather than throw.
                    E(!RaceModel.FitFor(FitSw.TrunkReach, orc) && !RaceModel.FitFor(FitSw.TrunkReach, null), "Orc_m and no body off");
                    E(RaceModel.FitFor(FitSw.RingFit, RaceModel.FitKeyArmOf(he, "ArmorIronChest")), "HalfElf_m RingFit row kept");
                    // An explicit dev setting beats the table in both directions: off silences a
                    // row that is on, and on enables a race with no row.
                    RaceModel.FitDevSet(FitSw.TrunkReach, false);
                    E(!RaceModel.FitFor(FitSw.TrunkReach, dr), "dev off");
                    RaceModel.FitDevSet(FitSw.TrunkReach, true);
                    E(RaceModel.FitFor(FitSw.TrunkReach, orc), "dev on");
                }
                finally { RaceModel.FitDevClear(); }
                // After the finally clears the override, the table rows must again decide alone.
                E(RaceModel.FitFor(FitSw.TrunkReach, RaceModel.FitKeyArmOf(dr, "ArmorIronLegs")) && !RaceModel.FitFor(FitSw.TrunkReach, orc),
                    "table state after clear");
            });

            // Real Valheim path: DragonbornRed f, iron chest + legs, TrunkReach on: the legs top edge lands
            // at the vanilla trouser-top share of crotch-to-armpit.
            var shownArmour = FefArmourHideTest.Shown();
            // The recorded moves and summary are reset first, so the next check sees only what
            // this dressing run produced.
            var trLog = new List<string>();
            FefTrunkReachMath.ByPiece.Clear();
            FefTrunkReachMath.Last = "";
            // The dev-loop enumerator is pumped here so its waits pass through this coroutine's
            // own yields. The steps after it read the player as these commands left it.
            var trf = FefDevLoop.Run(new List<string> { "gearfit trunkreach clear", "wear DragonbornRed f",
                "clearinv", "equip ArmorIronChest", "equip ArmorIronLegs", "wait 8" }, trLog);
            while (trf.MoveNext()) yield return trf.Current;
            yield return Step("trunkreach1: DragonbornRed f iron chest + legs: the legs top edge lands within 4 cm of crotchR + 0.428 x spanR", () =>
            {
                Log("  " + FefTrunkReachMath.Last);
                Log("  dev: " + string.Join(" | ", trLog.ToArray()));
                // An empty ByPiece means no trunk-reach move happened on this run, so the dev log
                // is attached to the failure.
                E(FefTrunkReachMath.ByPiece.Count > 0, "no [TRUNKREACH] move was made: " + string.Join(" | ", trLog.ToArray()));
                var trS = FefTrunkReachMath.LastArmpitR - FefTrunkReachMath.LastCrotchR;
                // The wanted legs top is crotch + 0.428 of the crotch-to-armpit span on the race
                // body.
                var trW = FefTrunkReachMath.LastCrotchR + 0.428f * trS;
                // the bottom-most edge of the legs piece after the move
                float legsE = float.NaN, legsB = float.MaxValue;
                // ByPiece values hold, per recorded piece, the top edge in x, the hem after the
                // move in y and the hem before it in w. The piece with the lowest hem is taken as
                // the legs.
                foreach (var kv in FefTrunkReachMath.ByPiece)
                    if (kv.Value.y < legsB) { legsB = kv.Value.y; legsE = kv.Value.x; }
                Log("  legs top " + FefTrunkReachMath.F1(legsE) + " cm, wanted " + FefTrunkReachMath.F1(trW)
                    + " cm (crotch " + FefTrunkReachMath.F1(FefTrunkReachMath.LastCrotchR) + ", armpit "
                    + FefTrunkReachMath.F1(FefTrunkReachMath.LastArmpitR) + ")");
                // Both sides are heights in metres, so 0.04 is the 4 cm of the step name. A NaN
                // means no piece was found.
                E(!float.IsNaN(legsE) && Mathf.Abs(legsE - trW) < .04f,
                    "legs top " + FefTrunkReachMath.F1(legsE) + " vs wanted " + FefTrunkReachMath.F1(trW) + " cm");
                // chest hems must never have moved UP
                foreach (var kv in FefTrunkReachMath.ByPiece)
                    if (kv.Value.y > legsB + .0001f)
                    {
                        Log("  chest hem before " + FefTrunkReachMath.F1(kv.Value.w) + " after " + FefTrunkReachMath.F1(kv.Value.y) + " cm");
                        E(kv.Value.y <= kv.Value.w + .005f, "chest hem moved UP: " + FefTrunkReachMath.F1(kv.Value.w) + " -> " + FefTrunkReachMath.F1(kv.Value.y));
                    }
            }, .2f);

            // PaintTarget maps the other way: from a race height to the vanilla height at the same
            // share. Here the fade is measured in race heights outside crotch 0.68 and armpit
            // 1.55.
            yield return Step("trunkreach1: paintreach: a vertex at the race waist share reads the vanilla height of the same share; blend 0 beyond the fade, 0.5 halfway; landmarks missing = weight 0", () =>
            {
                float vw;
                float s = 0.43f;
                float rw = 0.68f + s * (1.55f - 0.68f);
                float t = FefTrunkReachMath.PaintTarget(rw, 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, out vw);
                E(Mathf.Abs(t - (0.898f + s * (1.455f - 0.898f))) < .00001f && Mathf.Abs(vw - 1f) < .000001f,
                    "waist share target " + t + " w " + vw);
                // 0.56 is 0.12 under the race crotch and 1.67 is 0.12 over the race armpit, both
                // past the 0.1 fade, so the weight is 0.
                FefTrunkReachMath.PaintTarget(0.56f, 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, out vw);
                E(vw == 0f, "beyond the fade below w " + vw);
                FefTrunkReachMath.PaintTarget(1.67f, 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, out vw);
                E(vw == 0f, "beyond the fade above w " + vw);
                // 0.63 and 1.5999999 lie 0.05 outside the race crotch and armpit, half the fade,
                // so the weight is 0.5.
                FefTrunkReachMath.PaintTarget(0.63f, 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, out vw);
                E(Mathf.Abs(vw - .5f) < .0001f, "halfway below w " + vw);
                FefTrunkReachMath.PaintTarget(1.5999999f, 0.898f, 1.455f, 0.68f, 1.55f, 0.1f, out vw);
                E(Mathf.Abs(vw - .5f) < .0001f, "halfway above w " + vw);
                // A NaN in either pair of landmarks must give weight 0 and a NaN target, so
                // nothing is painted from missing data.
                t = FefTrunkReachMath.PaintTarget(rw, float.NaN, float.NaN, 0.68f, 1.55f, 0.1f, out vw);
                E(vw == 0f && float.IsNaN(t), "vanilla landmarks missing w " + vw);
                t = FefTrunkReachMath.PaintTarget(rw, 0.898f, 1.455f, float.NaN, float.NaN, 0.1f, out vw);
                E(vw == 0f && float.IsNaN(t), "race landmarks missing w " + vw);
                E(RaceModel.PaintReach, "PaintReach default on");
            });

            var pr = new List<string>();
            // Paintreach is switched off first so the painted span can be measured without it. The
            // numbers are used only for the log, not for the checks.
            var pr1 = FefDevLoop.Run(new List<string> { "gearfit paintreach off", "wait 6" }, pr);
            while (pr1.MoveNext()) yield return pr1.Current;
            float offMin = float.NaN, offMax = float.NaN;
            string offNote = "";
            {
                // SkinSpan reports false when there is nothing to measure, and offMin/offMax then
                // stay NaN in the log. PaintNote from the off run is appended to offNote for
                // comparison.
                var body0 = player.GetComponent<FefRaceModelBody>();
                float h0;
                string now0;
                if (body0 != null && body0.SkinSpan(out offMin, out offMax, out h0, out now0)) offNote = now0;
                offNote = offNote + " | " + FefTrunkReachMath.PaintNote;
            }
            // Paintreach is switched back on, and the step below measures the same player again
            // with it active.
            var pr2 = FefDevLoop.Run(new List<string> { "gearfit paintreach on", "wait 6" }, pr);
            while (pr2.MoveNext()) yield return pr2.Current;
            yield return Step("trunkreach1: DragonbornRed f iron: with trunkreach + paintreach on the painted skin reaches from the belt (legs top) up past the chest share 0.75; numbers logged against paintreach off", () =>
            {
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                float onMin, onMax, skinH;
                string note;
                E(body.SkinSpan(out onMin, out onMax, out skinH, out note), "no FEF_Skin (painted skin shell) on the body");
                var pS = FefTrunkReachMath.LastArmpitR - FefTrunkReachMath.LastCrotchR;
                // the belt: the legs top from the recorded move
                float leghem = float.MaxValue, legtop = float.NaN;
                // The belt height is found again from ByPiece as the top edge of the lowest-hem
                // piece, as in the legs check above.
                foreach (var kv in FefTrunkReachMath.ByPiece)
                    if (kv.Value.y < leghem) { leghem = kv.Value.y; legtop = kv.Value.x; }
                Log("  painted span (FEF_Skin, posed, cm above feet) paintreach OFF " + FefTrunkReachMath.F1(offMin) + " .. " + FefTrunkReachMath.F1(offMax)
                    + "  ->  ON " + FefTrunkReachMath.F1(onMin) + " .. " + FefTrunkReachMath.F1(onMax) + "; belt (legs top) " + FefTrunkReachMath.F1(legtop)
                    + ", crotch " + FefTrunkReachMath.F1(FefTrunkReachMath.LastCrotchR) + ", armpit " + FefTrunkReachMath.F1(FefTrunkReachMath.LastArmpitR)
                    + ", share 0.75 at " + FefTrunkReachMath.F1(FefTrunkReachMath.LastCrotchR + .75f * pS) + " (" + note + ")");
                Log("  " + FefTrunkReachMath.PaintNote + " | off: " + offNote);
                // PaintLast and a positive PaintMoved show that the paint pass ran on this body.
                E(FefTrunkReachMath.PaintLast && FefTrunkReachMath.PaintMoved > 0, "paintreach did not act: " + FefTrunkReachMath.PaintNote);
                // The painted skin must start no more than 1 cm above the belt and reach at least
                // the 0.75 share of crotch-to-armpit.
                E(!float.IsNaN(legtop) && onMin <= legtop + .01f, "paint starts at " + FefTrunkReachMath.F1(onMin) + " cm, above the belt " + FefTrunkReachMath.F1(legtop));
                E(onMax >= FefTrunkReachMath.LastCrotchR + .75f * pS,
                    "paint ends at " + FefTrunkReachMath.F1(onMax) + " cm, under share 0.75 (" + FefTrunkReachMath.F1(FefTrunkReachMath.LastCrotchR + .75f * pS) + ")");
            }, .2f);

            // The landmarks come from the bind-pose body, so a pose change of the skeleton bones must not move them.
            yield return Step("trunkreach1: the landmarks (slice measure of the bind-pose body) are the same before and after a pose change and sit in the expected range", () =>
            {
                // The renderer's bones are what get posed below, and the probe is expected to
                // ignore them.
                var body = player.GetComponent<FefRaceModelBody>();
                E(body != null, "no race body component");
                var skin = body.RaceBodyRenderer();
                E(skin != null, "no race body renderer");
                float c0, a0, h0, s0;
                string note;
                E(body.TrunkLandmarksProbe(out c0, out a0, out h0, out s0, out note), "landmarks 1 failed: " + note);
                Log("  landmarks DragonbornRed f crotch " + FefTrunkReachMath.F1(c0) + " armpit " + FefTrunkReachMath.F1(a0)
                    + " hips " + FefTrunkReachMath.F1(h0) + " spine2 " + FefTrunkReachMath.F1(s0) + " (" + note + ")");
                // pose the skeleton bones the body rides on; the bind-pose slice measure must not change at all
                var saved = new Dictionary<Transform, Quaternion>();
                float c1, a1, h1, s1;
                string note2;
                try
                {
                    // Only the named arm, thigh and spine bones are turned, each by the same extra
                    // rotation after its current one.
                    foreach (var bt in skin.bones)
                        if (bt != null && (bt.name == "LeftArm" || bt.name == "RightArm" || bt.name == "LeftUpLeg" || bt.name == "Spine" || bt.name == "Spine1"))
                        { saved[bt] = bt.localRotation; bt.localRotation = bt.localRotation * Quaternion.Euler(35f, 10f, 20f); }
                    // Fewer than three posed bones would leave the comparison too weak to mean
                    // anything.
                    E(saved.Count >= 3, "found only " + saved.Count + " bones to pose");
                    E(body.TrunkLandmarksProbe(out c1, out a1, out h1, out s1, out note2), "landmarks 2 failed: " + note2);
                }
                finally
                {
                    // Restores the rotations before the comparisons below, so a failing comparison
                    // does not leave the player posed.
                    foreach (var kv in saved) if (kv.Key != null) kv.Key.localRotation = kv.Value;
                }
                // Crotch and armpit must match within 0.0001. Hips and spine2 are only logged.
                E(Mathf.Abs(c0 - c1) < .0001f && Mathf.Abs(a0 - a1) < .0001f,
                    "landmarks moved with the pose: crotch " + c0 + "/" + c1 + " armpit " + a0 + "/" + a1);
                // The ranges are in metres above the feet: crotch 0.88–1.12 and armpit 1.35–1.65.
                E(c0 > .88f && c0 < 1.12f, "crotch " + FefTrunkReachMath.F1(c0) + " cm outside 88-112 (slice crotch, was 50-72 for the knee-height ratio)");
                E(a0 > 1.35f && a0 < 1.65f, "armpit " + FefTrunkReachMath.F1(a0) + " cm outside 135-165");
            }, .2f);
            // The handle from Shown is released once every step has been queued.
            shownArmour.Dispose();
            // Takes the armour off and removes the race body, so later suites start from a plain
            // player.
            var trd = new List<string>();
            { var f = FefDevLoop.Run(new List<string> { "unequip", "wear none" }, trd); while (f.MoveNext()) yield return f.Current; }
        }

        /// <summary>
        /// Same throw-on-false helper as in the trophy suite. Each class keeps its own because each
        /// copy is private.
        /// </summary>
        private static void E(bool ok, string why) { if (!ok) throw new Exception(why); }
    }

}
