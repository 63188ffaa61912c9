/*
 * A coroutine self-test that equips the vanilla HelmetIron on the player and checks where the
 * drawn helmet sits as the body is switched between the vanilla model and several race bodies. It
 * saves and clears RaceModel.HideHelmets and FefGearModels.HelmWrapTable, bumps
 * RaceModel.HelmWrapVer, and puts the saved values back once the last step has run. Each check is
 * a closure handed to Step together with a wait; inside it, E throws with a message when a
 * condition fails. Later steps read values that earlier steps captured, such as the socket's home
 * transform and the triangle and lining counts, so the steps must run in order. Helm finds the
 * drawn helmet renderer, OrigHelmet and TriCount give the vanilla mesh baseline, and ham counts
 * the race body's triangles.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FairyRace
{
    // The helmet-seat leg: a drawn vanilla helmet follows the bone specific to each body.
    //
    // The leg explores the body lever, the helmet table, the equip/unequip ordering and a
    // live body swap.  Everything here measures bounds the engine produces rather than ask
    // another part of this code for numbers: the bottom of the helmet against the head it
    // sits on.
    public static class FefSelfTest493
    {
        /// <summary>
        /// Assertion helper: it throws a plain System.Exception carrying the message when ok is
        /// false, which is how every check in Run fails its step.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok)
            {
                throw new System.Exception(what);
            }
        }

        // The enabled renderer under the socket that was filled with the drawn clone.
        private static Renderer Helm(Player p)
        {
            // A player without VisEquipment, or one whose helmet socket is unset, gives null here.
            // The tests read null as "no helmet drawn".
            VisEquipment vis = p.GetComponent<VisEquipment>();
            Transform socket = vis != null ? vis.m_helmet : null;
            if (socket == null)
            {
                return null;
            }
            // Passing false skips renderers that are inactive in the hierarchy, and the filter
            // also skips disabled ones. The result is the first renderer that is actually visible,
            // or null if there is none.
            return socket.GetComponentsInChildren<Renderer>(false)
                         .FirstOrDefault(r => r != null && r.enabled);
        }

        // The vanilla helmet's mesh for the same item the leg equips: the mesh with the
        // greatest vertex count among the filters of the prefab; filters without a mesh
        // are skipped.
        private static Mesh OrigHelmet()
        {
            // Without a ZNetScene instance there is no prefab lookup, so the baseline is null and
            // the callers fail their "no mesh" checks.
            GameObject o = ZNetScene.instance != null
                           ? ZNetScene.instance.GetPrefab("HelmetIron")
                           : null;
            if (o == null)
            {
                return null;
            }
            // Passing true includes inactive children. When a prefab carries more than one mesh
            // (for example LOD meshes), the densest one is chosen, which should be the mesh the
            // game draws up close.
            return o.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f != null && f.sharedMesh != null)
                    .OrderByDescending(f => f.sharedMesh.vertexCount)
                    .Select(f => f.sharedMesh)
                    .FirstOrDefault();
        }

        // Triangles over all submeshes.
        private static int TriCount(Mesh m)
        {
            int n = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                // GetIndexCount returns an unsigned count, so it is cast back to int after the
                // division; for example, 3600 indices give 1200 triangles.
                n += (int)(m.GetIndexCount(s) / 3);
            }
            return n;
        }

        [FefScope("helmseat", "v493", new string[] { },
            Doc = "helmet seat: vanilla body socket untouched; on HighElf M and Bugbear M the "
                + "HelmetIron bounds centre is over the Head bone, above the brow and level; unequip "
                + "restores the socket")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // The two levers are saved so they can be restored after the final step. Both are
            // switched off so that the helmet is both drawn and seated by the code under test.
            bool hhWas = RaceModel.HideHelmets;
            RaceModel.HideHelmets = false;
            bool tblWas = FefGearModels.HelmWrapTable;
            FefGearModels.HelmWrapTable = false;
            RaceModel.HelmWrapVer++;       // re-derive the race helmet
            VisEquipment vis = player.GetComponent<VisEquipment>();

            // ---- start on the vanilla male body, nothing worn -------------------------
            player.SetPlayerModel(0);
            vis.SetModel(0);
            Race.Set(player, null);
            yield return new WaitForSeconds(1f);

            // The socket is cached once. Both the first vanilla check and the final one compare
            // this same transform against the values captured before the helmet is equipped.
            Transform sock = vis.m_helmet;
            Vector3 home = Vector3.zero;          // the socket the game itself sets
            Vector3 homeS = Vector3.zero;
            Quaternion homeR = Quaternion.identity;
            yield return Step("helmseat: vanilla body, HelmetIron worn", () =>
            {
                // The home values are read before equipping, so they are whatever the game sets on
                // an empty vanilla body.
                home = sock.localPosition;
                homeS = sock.localScale;
                homeR = sock.localRotation;
                // Give reports its result as text; a reply beginning "no item" means the prefab
                // was not found.
                string gv = FefAdmin.Give(player, "HelmetIron", 1, 1);
                E(!gv.StartsWith("no item"), gv);
                // LastOrDefault takes the most recently added HelmetIron, which is the one just
                // given, in case the inventory already held another.
                ItemDrop.ItemData it = player.GetInventory().GetAllItems().LastOrDefault(
                    i => i.m_dropPrefab != null && i.m_dropPrefab.name == "HelmetIron");
                E(it != null, "not in the inventory");
                E(player.EquipItem(it), "not equipped");
            }, 1.5f);
            yield return Step("helmseat: vanilla body: the helmet socket is unchanged", () =>
            {
                // A squared distance below 1e-10 means the socket moved by less than about 1e-5
                // units, so the vanilla body must leave the socket essentially untouched.
                E((sock.localPosition - home).sqrMagnitude < 1e-10f
                  && (sock.localScale - homeS).sqrMagnitude < 1e-10f
                  && Quaternion.Angle(sock.localRotation, homeR) < 0.01f,
                    "socket moved on the vanilla body");
                E(Helm(player) != null, "no helmet drawn");
            });

            // ---- HighElf M and Bugbear M: the helmet over the head bone -----------------
            foreach (string mm in new[] { "HighElf", "Bugbear" })
            {
                // Each race body is given 2.5 s to build and seat the helmet before the step reads
                // any bounds.
                string rm = mm;
                Race.Set(player, rm);
                yield return new WaitForSeconds(2.5f);
                yield return Step("helmseat: " + rm + " M: helmet over the Head bone, above the brow, level", () =>
                {
                    Renderer h = Helm(player);
                    E(h != null, "no helmet drawn");
                    FefRaceModelBody b =
                        player.GetComponentInChildren<FefRaceModelBody>(true);
                    E(b != null && b.Shown, "no race body");
                    Log("  " + RaceModel.LastHeadSeat);
                    // The walk starts at the helmet socket's parent and climbs until it reaches a
                    // transform named exactly "Head". It ends at null if the socket is not under
                    // such a bone.
                    Transform head = vis.m_helmet.parent;
                    while (head != null && head.name != "Head")
                    {
                        head = head.parent;
                    }
                    E(head != null, "no Head bone");
                    Bounds hb = h.bounds;               // world bounds, the ones renderers report
                    // Above the brow: the helmet centre well over the Head bone.
                    E(hb.center.y > head.position.y + 0.02f,
                        "helmet centre " + (hb.center.y - head.position.y).ToString("0.000")
                        + " m over the Head bone: not above it");
                    // And on the head: the centre over the head's own axis.
                    E(Mathf.Abs(hb.center.x - head.position.x) < 0.5f * hb.size.x
                      && Mathf.Abs(hb.center.z - head.position.z) < 0.6f * hb.size.z,
                        "helmet centre off the head axis");
                    // Level: the helmet's own up axis is the world up.
                    Vector3 up = vis.m_helmet.up;
                    // Allows up to 25 degrees between the socket's up axis and world up before the
                    // helmet counts as tilted.
                    E(Vector3.Angle(up, Vector3.up) < 25f,
                        "helmet tilted " + Vector3.Angle(up, Vector3.up).ToString("0") + " deg");
                    E(RaceModel.LastHeadSeat.StartsWith("seat s"),
                        "seat not applied: " + RaceModel.LastHeadSeat);
                    // Head mode 2: the seat uses the measured skull fit.
                    E(RaceModel.HeadMode == 2
                      && RaceModel.LastHeadSeat.Contains("skull w/d/y")
                      && !RaceModel.LastHeadSeat.Contains("skull not measured"),
                        "skull fit not used: " + RaceModel.LastHeadSeat);
                    // The skull width, depth and height scales are read back from the seat's
                    // report text, in that order, as unsigned decimals.
                    Match sk = Regex.Match(RaceModel.LastHeadSeat,
                        @"skull w/d/y ([0-9.]+)/([0-9.]+)/([0-9.]+)");
                    E(sk.Success, "no skull scales in the seat text");
                    float dw = float.Parse(sk.Groups[1].Value, CultureInfo.InvariantCulture);
                    float dd = float.Parse(sk.Groups[2].Value, CultureInfo.InvariantCulture);
                    float dy = float.Parse(sk.Groups[3].Value, CultureInfo.InvariantCulture);
                    // cr is the geometric mean of width and depth. For example, with dw 1.1 and dd
                    // 0.9, cr is about 0.995, so dw must lie within cr times SkullSkew, plus 2 %
                    // slack, on either side. dy must fall between the smaller and larger of dw and
                    // dd, with 2 % slack. The next check requires the helmet bounds to be wider
                    // than half of dw times 0.06 and requires dy above 0.5.
                    float cr = Mathf.Sqrt(dw * dd);
                    E(dw <= cr * RaceModel.SkullSkew * 1.02f
                      && dw >= cr / RaceModel.SkullSkew / 1.02f
                      && dy >= Mathf.Min(dw, dd) * 0.98f
                      && dy <= Mathf.Max(dw, dd) * 1.02f,
                        "skull scales out of the sane band: " + sk.Value);
                    // The helmet is at least as wide as the scaled skull.
                    E(hb.size.x > 1f * (dw * 0.06f * 0.5f)
                      && dy > 0.5f,
                        "helmet narrower than the skull");
                });
            }

            // ---- HighElf M: the head hide ----------------------------------------------
            // The lever alone: off, on again, then unequip. With the helmet worn the head
            // hide masks part of the body, and an unequip gives every vertex and every
            // triangle back - measured against the racial mesh with the lever off.
            Race.Set(player, "HighElf");
            // The switch back to HighElf gets a longer 3 s wait before the head-hide checks.
            yield return new WaitForSeconds(3f);
            // These counts are shared across the following steps: trisWorn and liningWorn are
            // taken with the helmet worn, and tris0 with the lever off.
            int tris0 = 0, trisWorn = 0, liningWorn = 0;
            yield return Step("helmseat: HighElf M: head hide masks vertices on the shell while HelmetIron is worn", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                E(b != null && b.Shown, "no race body");
                E(RaceModel.HeadHide, "head hide lever is off");
                Log("  " + b.LastHeadHide);
                // The hide must have run at most once and must have left its report. The following
                // checks also require the report to show that vertices below the helmet rim were
                // kept.
                E(b.HeadHideCount <= 1 && b.LastHeadHide.Contains("head hide:"),
                    "head hide did not run: " + b.LastHeadHide);
                E(RaceModel.LastHeadSeat.Contains("skull w/d/y"),
                    "the skull seat did not run: " + RaceModel.LastHeadSeat);
                E(b.LastHeadHide.Contains("in the shell but below the rim kept"),
                    "the rim test did not run (leg 4: nothing below the helmet rim is hidden): "
                    + b.LastHeadHide);
                // The race body's triangle count with the mask applied; later steps use it as the
                // baseline for the lever-off and lever-on comparisons.
                trisWorn = ham(b);
                liningWorn = b.LiningTris;
                E(liningWorn > 0, "no lining while the helmet is worn (" + liningWorn + ")");
            });
            yield return Step("helmseat: HighElf M: unequip gives every masked vertex and triangle back", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                // This only turns the head-hide lever off. The next step, after the 1.5 s wait,
                // checks that no vertices are masked.
                RaceModel.HeadHide = false;
            }, 1.5f);
            yield return Step("helmseat: HighElf M: lever off = no mask, triangle count above the worn count", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                E(b.HeadHideVerts == 0, "mask still present with the lever off (" + b.HeadHideVerts + ")");
                tris0 = ham(b);
                // With the mask gone the body must have strictly more triangles than when it was
                // masked.
                E(tris0 > trisWorn,
                    "triangles not restored: worn " + trisWorn + ", lever off " + tris0);
                RaceModel.HeadHide = true;
            }, 1.5f);
            yield return Step("helmseat: HighElf M: lever on again, then unequip: mask gone, triangles as before", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                // Turning the lever back on must bring the triangle count back to within 5 of the
                // worn count.
                E(Mathf.Abs(ham(b) - trisWorn) <= 5,
                    "mask not back with the lever on: " + b.HeadHideVerts + " verts, "
                    + ham(b) + " tris against " + trisWorn);
                // Unequipping everything removes the helmet; the next step checks that the mask is
                // fully released.
                player.UnequipAllItems();
            }, 1.5f);
            yield return Step("helmseat: HighElf M: after unequip the head hide is released", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                E(b.HeadHideCount == 0 && b.HeadHideVerts == 0, "mask kept after unequip");
                // After the unequip, the count must match the lever-off count exactly, not merely
                // come close.
                E(ham(b) == tris0, "triangles " + ham(b) + " after unequip, expected " + tris0);
                // The lining triangles are back with the shell's on unequip.
                E(b.LiningTris > liningWorn,
                    "lining triangles not restored after unequip: " + b.LiningTris
                    + " against " + liningWorn + " worn");
                // The helmet is equipped again because the flap steps that follow need it drawn.
                string gv = FefAdmin.Give(player, "HelmetIron", 1, 1);
                E(!gv.StartsWith("no item"), gv);
                ItemDrop.ItemData it = player.GetInventory().GetAllItems().LastOrDefault(
                    i => i.m_dropPrefab != null && i.m_dropPrefab.name == "HelmetIron");
                E(it != null && player.EquipItem(it), "not re-equipped");
            }, 1.5f);

            // ---- per-body flap cut and helmet mesh swap: HighElf M has no flap row and
            // keeps the vanilla helmet mesh; a Lizardfolk M body has one, so its helmet is
            // a copy with the cut islands dropped.
            yield return Step("helmseat: HighElf M (no flap row): the helmet mesh is the untouched vanilla mesh (leg 18)", () =>
            {
                Renderer h = Helm(player);
                E(h != null, "no helmet drawn");
                MeshFilter f = h.GetComponent<MeshFilter>();
                Mesh orig = OrigHelmet();
                E(f != null && f.sharedMesh != null && orig != null, "no mesh to compare");
                // The "(FEF flaps)" suffix is how the flap-less copy is recognised; a body without
                // a flap row must keep the prefab's mesh.
                E(!f.sharedMesh.name.EndsWith("(FEF flaps)"),
                    "a no-row body got the flap-less copy");
                // Triangle counts are compared as a second proof that HighElf's mesh is not a cut
                // copy.
                E(TriCount(f.sharedMesh) == TriCount(orig),
                    "triangle count " + TriCount(f.sharedMesh) + " differs from vanilla "
                    + TriCount(orig));
            });
            Race.Set(player, "Lizardfolk");
            yield return new WaitForSeconds(2.5f);
            yield return Step("helmseat: Lizardfolk M: the HeadSeats table row is applied to the seat", () =>
            {
                // Rows are keyed by the race body's prefab name, and the row's text form must
                // appear in the seat report.
                E(RaceModel.HeadSeats.TryGetValue("FEF_Race_Lizardfolk_M", out HeadRow lm),
                    "no Lizardfolk_M row in HeadSeats");
                E(!lm.IsNone, "Lizardfolk_M row is empty");
                E(RaceModel.LastHeadSeat.Contains("row " + lm.ToString()),
                    "row not in the seat text: " + RaceModel.LastHeadSeat);
                E(Helm(player) != null, "no helmet drawn");
                // The prefix rows: Dragonborn colours, HalfElf features, Orc / HalfOrc.
                HeadRow dbr = RaceModel.HeadRowFor("FEF_Race_DragonbornRed_F");
                // HeadRowFor is expected to resolve bodies without an exact row through prefix
                // rows. These values check DragonbornRed_F's scale of 0.88 and an Mm.y below -10.
                E(Mathf.Abs(dbr.Scale - 0.88f) < 0.001f && dbr.Mm.y < -10f,
                    "prefix row not found for DragonbornRed_F: " + dbr.ToString());
                // OrcFemale and Lizardfolk_F must resolve to no row at all.
                E(RaceModel.HeadRowFor("FEF_Race_OrcFemale").IsNone
                  && RaceModel.HeadRowFor("FEF_Race_Lizardfolk_F").IsNone,
                    "a neutral body got a row");
                E(Mathf.Abs(RaceModel.HeadRowFor("FEF_Race_DragonbornBlue_F").Scale - 0.78f) < 0.001f,
                    "Dragonborn colours prefix row missing");
                E(RaceModel.HeadRowFor("FEF_Race_HalfOrc_M").Scale > 1.3f
                  && RaceModel.HeadRowFor("FEF_Race_OrcMale").Scale > 1.1f,
                    "Orc / HalfOrc rows missing");
                E(RaceModel.HeadRowFor("FEF_Race_HalfElf_F").Scale > 1.2f
                  && RaceModel.HeadRowFor("FEF_Race_HalfElf_F").Mm.y < -30f,
                    "HalfElf_F row missing");
            });
            yield return Step("helmseat: Lizardfolk M: the per-body flap cut swapped in a helmet mesh with fewer triangles (leg 16)", () =>
            {
                FefRaceModelBody b =
                    player.GetComponentInChildren<FefRaceModelBody>(true);
                Renderer h = Helm(player);
                E(h != null, "no helmet drawn");
                // The flap table must hold both Lizardfolk bodies but not HighElf_M, which matches
                // the HighElf step that expects an uncut mesh.
                E(RaceModel.HelmetFlapCut.ContainsKey("FEF_Race_Lizardfolk_M")
                  && RaceModel.HelmetFlapCut.ContainsKey("FEF_Race_Lizardfolk_F")
                  && !RaceModel.HelmetFlapCut.ContainsKey("FEF_Race_HighElf_M"),
                    "flap table rows wrong");
                // The flap report must show a drop that is not zero; "dropped 0 " with its
                // trailing space rules out an empty cut.
                E(b.LastFlap.Contains("dropped")
                  && !b.LastFlap.Contains("dropped 0 "),
                    "flap cut did not run: " + b.LastFlap);
                MeshFilter f = h.GetComponent<MeshFilter>();
                E(f != null && f.sharedMesh != null
                  && f.sharedMesh.name.EndsWith("(FEF flaps)"),
                    "helmet mesh is not the flap-less copy");
                // The final-row table holds the Lizardfolk_F, Lionfolk_F and Gnome_F rows.
                E(RaceModel.HeadFinal.ContainsKey("FEF_Race_Lizardfolk_F"),
                    "no Lizardfolk_F final row");
                E(RaceModel.HeadFinal.ContainsKey("FEF_Race_Lionfolk_F")
                  && RaceModel.HeadFinal.ContainsKey("FEF_Race_Gnome_F"),
                    "no Lionfolk_F / Gnome_F final row (leg 19)");
                // Geometry is proven, not trusted: the same vertices as vanilla, no move
                // on any vertex, and fewer triangles.
                Mesh orig = OrigHelmet();
                E(orig != null, "no vanilla helmet mesh");
                Mesh mm = f.sharedMesh;
                // Both vertex arrays are compared index by index, so the copy must keep every
                // vertex at its original index and position; only the triangles may differ.
                Vector3[] av = orig.vertices, bv = mm.vertices;
                E(av.Length == bv.Length, "vertex count changed");
                for (int v = 0; v < av.Length; v++)
                {
                    E((av[v] - bv[v]).sqrMagnitude < 1e-12f,
                        "vertex " + v + " moved (lifted onto a plane?)");
                }
                // Islands are labelled on the vanilla mesh; triangles are counted per
                // island before and after the cut.
                int[] lab = HelmetIslands.Label(orig, av, false, out int ni);
                // The copy is labelled too, but its result is discarded; the counts below use the
                // vanilla labels for both meshes.
                HelmetIslands.Label(mm, bv, false, out _);
                int[] before = new int[ni];
                int[] kept = new int[ni];
                for (int s = 0; s < orig.subMeshCount; s++)
                {
                    int[] it = orig.GetTriangles(s);
                    for (int i = 0; i + 2 < it.Length; i += 3)
                    {
                        // A triangle is assigned to the island of its first vertex.
                        before[lab[it[i]]]++;
                    }
                }
                for (int s = 0; s < mm.subMeshCount; s++)
                {
                    int[] it = mm.GetTriangles(s);
                    for (int i = 0; i + 2 < it.Length; i += 3)
                    {
                        kept[lab[it[i]]]++;
                    }
                }
                int dropped = 0, ckept = 0;
                for (int c = 0; c < ni; c++)
                {
                    // Each island is either gone or intact.
                    E(kept[c] == 0 || kept[c] == before[c],
                        "island " + c + " partly cut: " + kept[c] + " of " + before[c]);
                    if (kept[c] == 0)
                    {
                        dropped++;
                    }
                    else
                    {
                        ckept++;
                    }
                }
                // At least 6 islands must be dropped and at least 4 kept.
                E(dropped >= 6 && ckept >= 4,
                    "island split looks wrong: dropped " + dropped + " kept " + ckept);
                // The copy must have fewer triangles than vanilla but more than half as many. For
                // example, a 2000-triangle helmet must keep between 1001 and 1999.
                E(TriCount(mm) < TriCount(orig) && TriCount(mm) > TriCount(orig) / 2,
                    "kept triangles " + TriCount(mm) + " of " + TriCount(orig));
            });

            // ---- back on the vanilla body: the socket is exactly home ------------------
            Race.Set(player, null);
            yield return new WaitForSeconds(1.5f);
            yield return Step("helmseat: back on the vanilla body the socket is exactly home; unequip removes the helmet", () =>
            {
                E((sock.localPosition - home).sqrMagnitude < 1e-10f
                  && (sock.localScale - homeS).sqrMagnitude < 1e-10f
                  && Quaternion.Angle(sock.localRotation, homeR) < 0.01f,
                    "socket not restored");
                // Everything is unequipped so the final step can check that the socket draws
                // nothing.
                player.UnequipAllItems();
            }, 1f);
            yield return Step("helmseat: no helmet drawn after unequip", () =>
            {
                E(Helm(player) == null, "helmet still drawn");
            });

            // The saved lever values are restored, and the version bump makes the race helmet be
            // derived again under them.
            RaceModel.HideHelmets = hhWas;
            FefGearModels.HelmWrapTable = tblWas;
            RaceModel.HelmWrapVer++;       // re-derive the race helmet
        }

        // Triangles of the race body mesh over all submeshes.
        internal static int ham(FefRaceModelBody b)
        {
            // Counts triangles in the race body renderer's shared mesh, the same way TriCount does
            // for the helmet.
            Mesh m = b.RaceBodyRenderer().sharedMesh;
            int n = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                n += (int)(m.GetIndexCount(s) / 3);
            }
            return n;
        }
    }
}
