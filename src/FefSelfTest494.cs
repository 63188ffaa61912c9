/*
 * Runs the circlet checks as one coroutine on the local player. It first saves and clears the
 * circlet-hiding and wrap switches and resets the player to the default model. It then switches
 * race step by step (none, HalfElf, Catfolk, Orc, DragonbornRed, Orc, HalfElf) and waits after
 * each switch before building. Each check runs as a delegate handed to Step and fails by throwing
 * through E. The checks build the CircletWisdom design through Build, or measure the worn item,
 * while changing static switches on FefGearModels: live and table rows, front fit, snout guard and
 * wrap. Switches changed inside a step are put back in a finally block, and the two saved at the
 * start are restored at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    /// <summary>Circlet tests. Each leaves the player in the human state.</summary>
    public static class FefSelfTest494
    {
        /// <summary>
        /// Throws an Exception carrying the message when the condition is false, so the first
        /// failed check ends the delegate it runs in and no later check there runs.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new Exception(what);
            }
        }

        /// <summary>Builds the CircletWisdom design for the body the player
        /// wears and returns the bounds of its first piece's mesh.</summary>
        private static Bounds Build(Player p, out string info)
        {
            GearBody cs;
            GearDesign d;
            int mask;

            // The body is read from the worn model at call time, so each Build reflects whichever
            // race body and switches are in place at that moment.
            cs = GearBody.OfWorn(p.GetComponent<VisEquipment>(), out mask);
            d = FefGearModels.Design("CircletWisdom", cs);
            // The info text is read straight after Design so it describes this build; the steps
            // search it for "no row" or "ROW".
            info = FefGearModels.LastCircletInfo;
            // The null and count checks run before Pieces[0] is indexed, so an empty design fails
            // with a readable message instead of an index error.
            E(d != null && d.Pieces.Count > 0, "no circlet pieces");
            // Only the first piece is measured; the callers compare the size and centre of these
            // bounds between builds.
            return d.Pieces[0].Mesh.Bounds();
        }

        /// <summary>Circlet ring row tests (scope circletrow). Each leaves the player as it was.</summary>
        [FefScope("circletrow", "v494", Doc = "circlet rows: vanilla and HalfElf m (no row) build the same circlet twice and a live row changes it to the row's width; clearing it restores the first build; Catfolk m (table row) logs ROW and is as wide as its row")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            VisEquipment ve;
            Bounds v0, h0, w0;
            bool chWas, wrapWas;
            string wpf;

            ve = player.GetComponent<VisEquipment>();
            // Circlet hiding is turned off for the run and the old value is restored at the end.
            chWas = RaceModel.HideCirclets;
            RaceModel.HideCirclets = false;
            // Wrap starts off so the row checks measure the ring without the wrap; the wrap steps
            // turn it on themselves.
            wrapWas = FefGearModels.CircletWrap;
            FefGearModels.CircletWrap = false;
            // Player model 0 with no race gives the vanilla body for the first step; the
            // one-second wait lets the change settle before building.
            player.SetPlayerModel(0);
            ve.SetModel(0);
            Race.Set(player, null);
            yield return new WaitForSeconds(1.0f);

            v0 = new Bounds();
            // Two builds in a row must match to within 0.00001 in size and centre and both log "no
            // row", so the vanilla build depends on nothing left over from an earlier call.
            yield return Step("circletrow: vanilla, no row, built twice the same", delegate()
            {
                string i1, i2;
                Bounds b1, b2;

                b1 = Build(player, out i1);
                b2 = Build(player, out i2);
                E(i1.Contains("no row") && i2.Contains("no row"), "vanilla should log no row: " + i1);
                E((b1.size - b2.size).magnitude < 0.00001f && (b1.center - b2.center).magnitude < 0.00001f, "vanilla circlet differs between two builds");
                v0 = b1;
            }, 0.1f);

            // After each Race.Set the coroutine waits 1.8 s so the race body is worn before the
            // next step reads it.
            Race.Set(player, "HalfElf");
            yield return new WaitForSeconds(1.8f);
            wpf = null;
            h0 = new Bounds();
            yield return Step("circletrow: HalfElf m no row, then a live row sets the ring width", delegate()
            {
                FefRaceModelBody rb;
                string i1;
                Bounds b1, b2, b3;

                rb = player.GetComponent<FefRaceModelBody>();
                // The worn body's Prefab is the key into both CircletLive and CircletTable.
                wpf = rb != null ? rb.Prefab : null;
                E(wpf != null, "no race body worn");
                // Any live row left on this body is dropped first, so the first build takes the
                // no-row path.
                FefGearModels.CircletLive.Remove(wpf);
                E(!FefGearModels.CircletTable.ContainsKey(wpf), "HalfElf has a table row; the test needs a body without one");
                b1 = Build(player, out i1);
                E(i1.Contains("no row"), "HalfElf should log no row: " + i1);
                h0 = b1;
                // Rx is read as a half width in millimetres. For example, 2 × 80 mm gives a 0.160
                // m ring, which the width check accepts within 0.025 m. With Mm.x at 0, the centre
                // is expected within 0.010 m of x = 0.
                FefGearModels.CircletLive[wpf] = new CircletRow { Mm = new Vector3(0f, 140f, 20f), Rx = 80f, Rz = 90f, Pitch = 0f };
                b2 = Build(player, out i1);
                E(i1.Contains("ROW"), "live row not used: " + i1);
                E(Mathf.Abs(b2.size.x - 0.160f) < 0.025f, "ring width " + b2.size.x.ToString("0.000") + " is not the row's 0.160");
                E(Mathf.Abs(b2.center.x) < 0.010f, "ring not centred on the row x: " + b2.center.x.ToString("0.000"));
                // The step passes when the width changes by more than 2 mm or the centre moves
                // more than 2 mm, which shows the row took effect.
                E(Mathf.Abs(b2.size.x - b1.size.x) > 0.002f || (b2.center - b1.center).magnitude > 0.002f, "the row changed nothing");
                // Once the live row is removed, the next build must equal the first build to
                // within 0.00001, so a live row leaves nothing behind.
                FefGearModels.CircletLive.Remove(wpf);
                b3 = Build(player, out i1);
                E(i1.Contains("no row") && (b3.size - b1.size).magnitude < 0.00001f && (b3.center - b1.center).magnitude < 0.00001f, "clearing the row did not restore the first build");
            }, 0.1f);

            Race.Set(player, "Catfolk");
            yield return new WaitForSeconds(1.8f);
            yield return Step("circletrow: Catfolk m table row is used", delegate()
            {
                FefRaceModelBody rb;
                string pf, i1;
                Bounds b2;
                CircletRow row;

                rb = player.GetComponent<FefRaceModelBody>();
                pf = rb != null ? rb.Prefab : null;
                E(pf != null, "no Catfolk body");
                // The live row is cleared so the only row left for Catfolk is the table row.
                FefGearModels.CircletLive.Remove(pf);
                E(FefGearModels.CircletTable.TryGetValue(pf, out row), "no table row for " + pf);
                b2 = Build(player, out i1);
                E(i1.Contains("ROW"), "table row not used: " + i1);
                // The expected width is twice Rx in metres. For example, Rx 90 gives 2 × 90 / 1000
                // = 0.180 m, with 0.025 m of slack.
                E(Mathf.Abs(b2.size.x - 2f * row.Rx / 1000f) < 0.025f, "ring width " + b2.size.x.ToString("0.000") + " vs row " + (2f * row.Rx / 1000f).ToString("0.000"));
            }, 0.1f);

            // Worn circlet: geometry is read on the mesh renderer of the
            // circlet worn on the player, with its localPosition/localRotation/
            // localScale applied.
            ItemDrop.ItemData wornItem;

            wornItem = null;
            w0 = new Bounds();

            // Finds the first worn FefGearWear whose ItemId is CircletWisdom, then its first mesh
            // renderer with a material and a mesh. It returns that mesh's bounds in the parent's
            // space: the centre is scaled, rotated and moved, and the size is only scaled.
            System.Func<Bounds> wornBounds = delegate()
            {
                FefGearWear gw;
                MeshRenderer r;
                Bounds lb;
                Transform wt;

                gw = System.Linq.Enumerable.FirstOrDefault(player.GetComponentsInChildren<FefGearWear>(), delegate(FefGearWear x) { return x.ItemId == "CircletWisdom"; });
                E(gw != null, "no worn CircletWisdom instance on the player");
                r = System.Linq.Enumerable.FirstOrDefault(gw.GetComponentsInChildren<MeshRenderer>(), delegate(MeshRenderer x) { return x.sharedMaterial != null && x.GetComponent<MeshFilter>() != null && x.GetComponent<MeshFilter>().sharedMesh != null; });
                E(r != null, "worn circlet has no renderer");
                lb = r.GetComponent<MeshFilter>().sharedMesh.bounds;
                wt = r.transform;
                return new Bounds(wt.localPosition + wt.localRotation * Vector3.Scale(lb.center, wt.localScale), Vector3.Scale(lb.size, wt.localScale));
            };

            yield return Step("circletrow: worn circlet equipped on Catfolk", delegate()
            {
                // The item is added to the inventory and equipped; a null result fails the step.
                // The 1.5 s step wait gives the worn model time to appear.
                wornItem = player.GetInventory().AddItem("FEF_SRD_CircletWisdom", 1, 1, 0, 0L, "", false, false);
                E(wornItem != null, "could not add a circlet");
                player.EquipItem(wornItem, false);
            }, 1.5f);

            yield return Step("circletrow: a live row moves the WORN ring and clearing it puts it back", delegate()
            {
                // w0 is the worn ring under the Catfolk table row, the baseline for the two steps
                // after it.
                w0 = wornBounds();
            }, 0.1f);

            FefRaceModelBody rbw = player.GetComponent<FefRaceModelBody>();

            wpf = rbw != null ? rbw.Prefab : null;
            // With no body worn, the key falls back to "x" so the dictionary never gets a null
            // key. This row (Rx 100, a 0.200 m width) differs from the table row.
            FefGearModels.CircletLive[wpf ?? "x"] = new CircletRow { Mm = new Vector3(0f, 230f, 60f), Rx = 100f, Rz = 100f, Pitch = 0f };
            // Unequipping and re-equipping with waits in between makes the worn circlet be built
            // again under the live row.
            player.UnequipItem(wornItem, false);
            yield return new WaitForSeconds(0.5f);
            player.EquipItem(wornItem, false);
            yield return new WaitForSeconds(1.2f);
            yield return Step("circletrow: worn ring after a live row", delegate()
            {
                Bounds w1 = wornBounds();
                // The worn ring must move its centre or change its width by more than 20 mm;
                // otherwise it still carries the mesh from before the row.
                E((w1.center - w0.center).magnitude > 0.020f || Mathf.Abs(w1.size.x - w0.size.x) > 0.020f, "the worn ring did not change with the live row (stale cached mesh): centre " + w0.center.ToString("F3") + " -> " + w1.center.ToString("F3") + " width " + w0.size.x.ToString("F3") + " -> " + w1.size.x.ToString("F3"));
            }, 0.1f);

            // Removing the row and re-equipping must bring the worn ring back to w0 within 5 mm on
            // centre and width.
            FefGearModels.CircletLive.Remove(wpf ?? "x");
            player.UnequipItem(wornItem, false);
            yield return new WaitForSeconds(0.5f);
            player.EquipItem(wornItem, false);
            yield return new WaitForSeconds(1.2f);
            yield return Step("circletrow: worn ring back after clearing the row", delegate()
            {
                Bounds w1 = wornBounds();
                E((w1.center - w0.center).magnitude < 0.005f && Mathf.Abs(w1.size.x - w0.size.x) < 0.005f, "the worn ring did not return to the table row");
            }, 0.1f);
            // The test item is unequipped and removed so the inventory is left as it was.
            if (wornItem != null)
            {
                player.UnequipItem(wornItem, false);
                player.GetInventory().RemoveItem(wornItem);
            }

            // Orc m circlet front: CircletFrontFit moves the ring's front edge
            // onto the forehead; with the switch off the row's front stays.
            Race.Set(player, "Orc");
            yield return new WaitForSeconds(1.8f);
            yield return Step("circletrow: Orc m frontfit on puts the ring front on the forehead, off gives the row's front back", delegate()
            {
                FefRaceModelBody rb;
                string pf;
                bool sw;
                float fh, riF, rwF;
                string info;
                Bounds b1, b2;

                rb = player.GetComponent<FefRaceModelBody>();
                pf = rb != null ? rb.Prefab : null;
                E(pf != null, "no Orc body");
                FefGearModels.CircletLive.Remove(pf);
                // The switch is saved here and restored in finally, so a failed check does not
                // leave front fit changed.
                sw = FefGearModels.CircletFrontFit;
                try
                {
                    FefGearModels.CircletFrontFit = true;
                    b1 = Build(player, out info);
                    // The FrontFit values are read after Build, so they describe that build. They
                    // are in metres and are logged in millimetres (× 1000).
                    fh = FefGearModels.FrontFitForehead;
                    riF = FefGearModels.FrontFitRingFront;
                    rwF = FefGearModels.FrontFitRowFront;
                    // A NaN forehead means no forehead point was found on the head.
                    E(!float.IsNaN(fh), "no forehead point found on the Orc head: " + info);
                    E(FefGearModels.FrontFitApplied, "front fit not applied (forehead " + (fh * 1000f).ToString("F0") + " mm, row front " + (rwF * 1000f).ToString("F0") + " mm): " + info);
                    // The fitted ring front must be within 30 mm of the forehead point.
                    E(Mathf.Abs(riF - fh) < 0.030f, "ring front " + (riF * 1000f).ToString("F0") + " mm is not within 30 mm of the forehead " + (fh * 1000f).ToString("F0") + " mm");
                    FefGearModels.CircletFrontFit = false;
                    b2 = Build(player, out info);
                    E(!FefGearModels.FrontFitApplied, "front fit applied while off: " + info);
                    // With the switch off, the ring front must equal the row's front to within
                    // 0.00001 m.
                    E(Mathf.Abs(FefGearModels.FrontFitRingFront - rwF) < 0.00001f, "off did not give the row's front back: " + (FefGearModels.FrontFitRingFront * 1000f).ToString("F0") + " vs " + (rwF * 1000f).ToString("F0"));
                    // The signature from CircletSig must end in "ff1" only while the switch is on,
                    // so its text differs between the two settings.
                    E(!FefGearModels.CircletSig(pf).EndsWith("ff1"), "sig does not carry the switch off");
                    FefGearModels.CircletFrontFit = true;
                    E(FefGearModels.CircletSig(pf).EndsWith("ff1"), "sig does not carry the switch on");
                    Log("circletrow orc: row front " + (rwF * 1000f).ToString("F0") + " mm, forehead " + (fh * 1000f).ToString("F0") + " mm, fitted front " + (riF * 1000f).ToString("F0") + " mm; mesh max z on " + b1.max.z.ToString("0.000") + " off " + b2.max.z.ToString("0.000"));
                }
                finally
                {
                    FefGearModels.CircletFrontFit = sw;
                }
            }, 0.1f);

            // DragonbornRed m snout: SnoutRefused guards the front fit against
            // a snout profile; FefGearModels.SnoutDrop = 0 switches the guard off.
            Race.Set(player, "DragonbornRed");
            yield return new WaitForSeconds(1.8f);
            yield return Step("circletrow: DragonbornRed m snout profile is refused by the front fit, guard off fits it", delegate()
            {
                FefRaceModelBody rb;
                string pf;
                float sd;
                bool sw;
                string info, j1;
                Bounds b1, b2;

                rb = player.GetComponent<FefRaceModelBody>();
                pf = rb != null ? rb.Prefab : null;
                E(pf != null, "no DragonbornRed body");
                FefGearModels.CircletLive.Remove(pf);
                // Both switches are saved and restored in finally. SnoutDrop 0.035 turns the guard
                // on, and 0 turns it off.
                sd = FefGearModels.SnoutDrop;
                sw = FefGearModels.CircletFrontFit;
                try
                {
                    FefGearModels.CircletFrontFit = true;
                    FefGearModels.SnoutDrop = 0.035f;
                    b1 = Build(player, out info);
                    // With the guard on, the snout head must be refused and no front fit applied.
                    E(FefGearModels.SnoutRefused, "snout guard did not refuse the DragonbornRed head: " + info);
                    E(!FefGearModels.FrontFitApplied, "front fit was applied onto the snout: " + info);
                    FefGearModels.SnoutDrop = 0f;
                    b2 = Build(player, out j1);
                    // With the guard off, only the refusal is checked; whether the fit was applied
                    // is just logged.
                    E(!FefGearModels.SnoutRefused, "guard off still refused: " + j1);
                    Log("circletrow snout: guarded max z " + b1.max.z.ToString("0.000") + ", unguarded " + b2.max.z.ToString("0.000") + " (fit applied unguarded " + FefGearModels.FrontFitApplied + ")");
                }
                finally
                {
                    FefGearModels.SnoutDrop = sd;
                    FefGearModels.CircletFrontFit = sw;
                }
            }, 0.1f);

            // Wrap follow (CircletWrap): the wrap hits all 48 directions and
            // builds a different ring than with the wrap off.
            Race.Set(player, "Orc");
            yield return new WaitForSeconds(1.8f);
            yield return Step("circletrow: Orc m (row) wrap on hits 48/48 directions and builds a different ring than wrap off", delegate()
            {
                FefRaceModelBody rb;
                string pf;
                Bounds bOff, bOn;
                string info;

                rb = player.GetComponent<FefRaceModelBody>();
                pf = rb != null ? rb.Prefab : null;
                E(pf != null, "no Orc body");
                FefGearModels.CircletLive.Remove(pf);
                // Orc must have a table row, so this step covers the wrap on the row path.
                E(FefGearModels.CircletTable.ContainsKey(pf), "Orc has no table row");
                try
                {
                    FefGearModels.CircletWrap = false;
                    bOff = Build(player, out info);
                    FefGearModels.CircletWrap = true;
                    bOn = Build(player, out info);
                    // LastWrap must report all 48 directions hit, under either the "wrap" or the
                    // "follow" label.
                    E(FefGearModels.LastWrap.StartsWith("wrap 48/48") || FefGearModels.LastWrap.StartsWith("follow 48/48"), "wrap did not hit all directions: " + FefGearModels.LastWrap);
                    // Wrap on must change the size or centre by more than 2 mm compared with wrap
                    // off.
                    E((bOn.size - bOff.size).magnitude > 0.002f || (bOn.center - bOff.center).magnitude > 0.002f, "wrap on built the same ring as wrap off: " + info);
                }
                finally
                {
                    // The finally block sets wrap back to off, the state every step in this run
                    // starts from; the saved value is only restored at the end.
                    FefGearModels.CircletWrap = false;
                }
            }, 0.1f);

            Race.Set(player, "HalfElf");
            yield return new WaitForSeconds(1.8f);
            yield return Step("circletrow: HalfElf m (no row) wrap on hits 48/48 directions and builds a different ring than wrap off", delegate()
            {
                FefRaceModelBody rb;
                string pf;
                Bounds bOff, bOn;
                string info;

                rb = player.GetComponent<FefRaceModelBody>();
                pf = rb != null ? rb.Prefab : null;
                E(pf != null, "no HalfElf body");
                FefGearModels.CircletLive.Remove(pf);
                // HalfElf must have no table row, so this step covers the wrap on the no-row path.
                E(!FefGearModels.CircletTable.ContainsKey(pf), "HalfElf has a table row");
                try
                {
                    FefGearModels.CircletWrap = false;
                    bOff = Build(player, out info);
                    FefGearModels.CircletWrap = true;
                    bOn = Build(player, out info);
                    E(FefGearModels.LastWrap.StartsWith("wrap 48/48") || FefGearModels.LastWrap.StartsWith("follow 48/48"), "wrap did not hit all directions: " + FefGearModels.LastWrap);
                    E((bOn.size - bOff.size).magnitude > 0.002f || (bOn.center - bOff.center).magnitude > 0.002f, "wrap on built the same ring as wrap off: " + info);
                }
                finally
                {
                    FefGearModels.CircletWrap = false;
                }
            }, 0.1f);

            yield return Step("circletrow: a body with no surface leaves the ring unchanged under the wrap", delegate()
            {
                List<Vector3> cents = new List<Vector3>();
                Vector3[] ref0;

                // k runs from 0 to 48 inclusive, so 49 points are made and the last one (angle 2π)
                // lands on the first, closing the ring.
                for (int k = 0; k <= 48; k++)
                {
                    // 6.2831855 is 2π. For example, k = 12 gives a = π/2 and the point (0, 0.1,
                    // 0.1).
                    float a = 6.2831855f * k / 48f;
                    cents.Add(new Vector3(Mathf.Cos(a) * 0.100f, 0.100f, Mathf.Sin(a) * 0.100f));
                }
                // A copy is kept so each point can be compared after WrapPts has had the chance to
                // change the list in place.
                ref0 = cents.ToArray();
                try
                {
                    FefGearModels.CircletWrap = true;
                    // With a null body, the wrap must place no points and leave every point within
                    // 0.000001 m (a squared distance of 1e-12).
                    int placed = FefGearModels.WrapPts(null, Matrix4x4.identity, Vector3.up * 0.1f, cents);
                    E(placed == 0, "wrap placed " + placed + " points with no body");
                    for (int k = 0; k < cents.Count; k++)
                    {
                        E((cents[k] - ref0[k]).sqrMagnitude < 1e-12f, "point " + k + " moved with no surface");
                    }
                }
                finally
                {
                    FefGearModels.CircletWrap = false;
                }
            }, 0.1f);

            // Both saved switches are restored, and the race is cleared so the player ends on the
            // default body.
            FefGearModels.CircletWrap = wrapWas;
            RaceModel.HideCirclets = chWas;
            Race.Set(player, null);
            yield return new WaitForSeconds(1.0f);
        }
    }
}
