/*
 * Checks the left-hand carry lookup, where each body's row pairs an offset (Key) with a rotation
 * (Value). An unknown or null body name yields two zero vectors, and every entry of
 * HoldOffsetsLeft comes back unchanged. An entry in HoldOverrideLeft takes precedence until it is
 * removed, without touching the right-hand HoldOffsetFor lookup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Proof for the v4.71 per-body left-hand carry rows.</summary>
    public static class FefSelfTest471
    {
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        [FefScope("bowcarry", "v471", Doc = "left-hand bow carry rows: a body without a row has zero offset and rotation, a body with a row gets its row, the dev override wins and clears")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            yield return Step("a body without a row has a zero left offset and rotation", () =>
            {
                // A made-up body name that no row is expected to carry, so only the zero fallback
                // can answer.
                KeyValuePair<Vector3, Vector3> none = RaceModel.HoldOffsetLeftFor("FEF_Race_NoSuchBody_Z");
                E(none.Key == Vector3.zero && none.Value == Vector3.zero,
                    "unknown body got " + none.Key + " / " + none.Value);
                KeyValuePair<Vector3, Vector3> nil = RaceModel.HoldOffsetLeftFor(null);
                E(nil.Key == Vector3.zero && nil.Value == Vector3.zero, "null prefab got a row");
            }, 0.1f);
            yield return Step("every body with a row gets exactly its row", () =>
            {
                // Iterates the table itself, so every row present is checked without a separate
                // list of bodies kept here.
                foreach (KeyValuePair<string, KeyValuePair<Vector3, Vector3>> row in RaceModel.HoldOffsetsLeft)
                {
                    KeyValuePair<Vector3, Vector3> got = RaceModel.HoldOffsetLeftFor(row.Key);
                    E(got.Key == row.Value.Key && got.Value == row.Value.Value, row.Key + " row not returned");
                }
            }, 0.1f);
            yield return Step("the dev override wins over a row and clears; the right-hand table is separate", () =>
            {
                // The override goes under the same made-up name as in the first step, so the zero
                // result after Remove shows that nothing else answered for it.
                string tag = "FEF_Race_NoSuchBody_Z";
                RaceModel.HoldOverrideLeft[tag] = new KeyValuePair<Vector3, Vector3>(
                    new Vector3(1.0f, 2.0f, 3.0f), new Vector3(4.0f, 5.0f, 6.0f));
                KeyValuePair<Vector3, Vector3> o = RaceModel.HoldOffsetLeftFor(tag);
                E(o.Key == new Vector3(1.0f, 2.0f, 3.0f) && o.Value == new Vector3(4.0f, 5.0f, 6.0f), "override not returned");
                // The right-hand lookup for the same name must still give zero, proving that the
                // left override table is not consulted there.
                E(RaceModel.HoldOffsetFor(tag) == Vector3.zero, "left override leaked into the right-hand lookup");
                RaceModel.HoldOverrideLeft.Remove(tag);
                KeyValuePair<Vector3, Vector3> back = RaceModel.HoldOffsetLeftFor(tag);
                E(back.Key == Vector3.zero && back.Value == Vector3.zero, "override did not clear");
            }, 0.1f);
        }
    }
}
