/*
 * Puts code-built worn items (a belt, a talisman and gloves) on each listed race body and checks
 * where their pieces land against the body's skinned mesh, with positions read in the player's
 * local frame. Run is a coroutine that yields Steps. It can first save item icons as PNG files,
 * then waits for the player to stand, then for each body entry sets the model and race, equips one
 * item at a time and measures it. GearSmr picks the skinned mesh that DrawnVerts reads, and
 * PieceBounds, SkinCentroid and the glove check turn those vertices and the FefGearFollow
 * renderers into comparable points. The final step clears the inventory and restores the vanilla
 * male.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace FairyRace
{
    /// <summary>
    /// Self-test of the code-built worn items on every race body; bones and gear are read in the player's own frame.
    /// </summary>
    public static class FefSelfTest420
    {
        /// <summary>
        /// Assertion used by every Step delegate here: a false check throws with the given text, so
        /// the first failed check in a step ends that step.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Bounds of one worn item's enabled pieces, only those following a bone whose name ends in boneSuffix when it is given.
        /// </summary>
        public static bool PieceBounds(Player player, string id, string boneSuffix, out Bounds b, out int n)
        {
            b = new Bounds();
            n = 0;
            foreach (FefGearWear w in player.GetComponentsInChildren<FefGearWear>(true))
            {
                // Several FefGearWear objects may carry the same item id, and the pieces of all of
                // them are merged into one box.
                if (w.ItemId != id) continue;
                foreach (FefGearFollow f in w.GetComponentsInChildren<FefGearFollow>(true))
                {
                    // With a null boneSuffix every follower counts; otherwise a follower with no
                    // bone is skipped, and the suffix match is case-sensitive.
                    if (boneSuffix != null && (f.Bone == null || !f.Bone.name.EndsWith(boneSuffix, StringComparison.Ordinal))) continue;
                    Renderer r = f.GetComponent<Renderer>();
                    // GetComponentsInChildren(true) also returns inactive objects, so only the
                    // renderer's own enabled flag filters pieces here.
                    if (r == null || !r.enabled) continue;
                    // The first piece replaces the default zero-size bounds at the origin rather
                    // than encapsulating it, so the origin is never pulled into the box; n counts
                    // the pieces.
                    if (n++ == 0) b = r.bounds; else b.Encapsulate(r.bounds);
                }
            }
            // False when nothing matched, and b is then left as the default bounds.
            return n > 0;
        }

        /// <summary>
        /// The skinned centroid of the drawn vertices bound to the worn body's bone named canon.
        /// </summary>
        public static bool SkinCentroid(Player p, string canon, out Vector3 c)
        {
            c = Vector3.zero;
            VisEquipment v = p.m_visEquipment;
            if (v == null) return false;
            int at;
            // The slot index returned by OfWorn is not used here; only the worn body's bone lookup
            // matters.
            GearBody gb = GearBody.OfWorn(v, out at);
            Transform bone = gb != null ? gb.Bone(canon) : null;
            // False when there is no VisEquipment, no worn GearBody, no bone of that name, or too
            // few skinned vertices for that bone.
            return bone != null && SkinCentroidOf(p, bone, out c);
        }

        /// <summary>
        /// The renderer the gear is worn against: the race body's renderer when the race body is shown and its mesh is readable, otherwise the vanilla body.
        /// </summary>
        public static SkinnedMeshRenderer GearSmr(Player p)
        {
            VisEquipment v = p.m_visEquipment;
            if (v == null) return null;
            FefRaceModelBody m = v.GetComponent<FefRaceModelBody>();
            // The race renderer is considered only when the race body component exists and reports
            // itself shown.
            SkinnedMeshRenderer r = m != null && m.Shown ? m.RaceRenderer() : null;
            // A readable mesh is required because DrawnVerts reads vertices and bone weights on
            // the CPU; otherwise the vanilla body renderer is returned, and if that mesh is not
            // readable DrawnVerts yields an empty list.
            if (r != null && r.sharedMesh != null && r.sharedMesh.isReadable) return r;
            return v.m_bodyModel;
        }

        /// <summary>
        /// The world positions of the host mesh's vertices whose strongest bone is selected, skinned by the four-influence sum.
        /// </summary>
        public static List<Vector3> DrawnVerts(SkinnedMeshRenderer smr, Func<Transform, bool> sel)
        {
            List<Vector3> pts = new List<Vector3>();
            // Any missing or unreadable input gives an empty list rather than an error, so callers
            // test the count.
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.isReadable || smr.bones == null) return pts;
            Mesh mesh = smr.sharedMesh;
            BoneWeight[] bw = mesh.boneWeights;
            Vector3[] vs = mesh.vertices;
            Transform[] bones = smr.bones;
            Matrix4x4[] pose = mesh.bindposes;
            // A mesh without bone weights has an empty boneWeights array, so unless it has no
            // vertices it is rejected here, as is a renderer whose bone list does not match the
            // bind poses.
            if (vs.Length != bw.Length || pose.Length != bones.Length) return pts;
            Matrix4x4[] skin = new Matrix4x4[bones.Length];
            // Each skin matrix maps a mesh-space vertex to world space as its bone currently sits:
            // the bone's localToWorld times its bind pose. A missing bone gets identity.
            for (int i = 0; i < bones.Length; i++) skin[i] = bones[i] != null ? bones[i].localToWorldMatrix * pose[i] : Matrix4x4.identity;
            for (int i = 0; i < vs.Length; i++)
            {
                BoneWeight w = bw[i];
                // The four influences are scanned for the strongest. Ties keep the earlier index
                // because the tests are strict, so weights 0.4, 0.4, 0.2, 0 select boneIndex0.
                int li = w.boneIndex0;
                float lw = w.weight0;
                if (w.weight1 > lw) { lw = w.weight1; li = w.boneIndex1; }
                if (w.weight2 > lw) { lw = w.weight2; li = w.boneIndex2; }
                if (w.weight3 > lw) { li = w.boneIndex3; }
                // Selection uses only the dominant bone. A vertex weighted 0.6 to a forearm and
                // 0.4 to a hand is therefore left out of a hand selection.
                if (li < 0 || li >= bones.Length || bones[li] == null || !sel(bones[li])) continue;
                Vector3 pos = Vector3.zero;
                float tw = 0f;
                // Local function that captures pos, tw and the loop's i, adding one weighted
                // skinned copy of vertex i.
                void Acc(int bi, float wt)
                {
                    // Zero weights and bone indices outside the skin array are skipped, so they
                    // add nothing to pos or tw.
                    if (wt <= 0f || bi < 0 || bi >= skin.Length) return;
                    pos += wt * skin[bi].MultiplyPoint3x4(vs[i]);
                    tw += wt;
                }
                Acc(w.boneIndex0, w.weight0);
                Acc(w.boneIndex1, w.weight1);
                Acc(w.boneIndex2, w.weight2);
                Acc(w.boneIndex3, w.weight3);
                // Dividing by tw renormalises when influences were skipped. With weights 0.7 and
                // 0.3, where the 0.3 index is out of range, the point equals the 0.7 bone's
                // transform of the vertex.
                if (tw > 0f) pts.Add(pos / tw);
            }
            return pts;
        }

        /// <summary>
        /// Averages the world points of body vertices whose dominant bone is exactly this
        /// transform; fewer than ten such vertices returns false, so the caller falls back to the
        /// bone position.
        /// </summary>
        public static bool SkinCentroidOf(Player p, Transform bone, out Vector3 c)
        {
            c = Vector3.zero;
            if (bone == null) return false;
            List<Vector3> pts = DrawnVerts(GearSmr(p), t => t == bone);
            if (pts.Count < 10) return false;
            foreach (Vector3 q in pts) c += q;
            c /= pts.Count;
            return true;
        }

        /// <summary>
        /// The skinned centroid of a body bone, the body's own bone position when the skin is not measurable.
        /// </summary>
        private static Vector3 SkinAt(Player p, string canon, Transform fallback)
        {
            Vector3 c;
            // The fallback is read without a null check; the caller passes bones that the
            // placement step has already asserted exist.
            return SkinCentroid(p, canon, out c) ? c : fallback.position;
        }

        /// <summary>
        /// A bone of the body the gear is worn on, by its canonical name.
        /// </summary>
        private static Transform BodyBone(Player p, string name)
        {
            int at;
            // GearBody.OfWorn finds the body the gear is worn on, so bone names are resolved on
            // the race body or the vanilla one alike.
            GearBody gb = p.m_visEquipment != null ? GearBody.OfWorn(p.m_visEquipment, out at) : null;
            if (gb == null) return null;
            return gb.Bone(name);
        }

        /// <summary>
        /// Each row is a look name and a model letter. "none" runs with no race, "f" selects player
        /// model 1 and any other letter model 0. The two values joined with a space form the label
        /// the filter is matched against.
        /// </summary>
        private static readonly string[][] Bodies = new[]
        {
            new[] { "none", "m" },
            new[] { "HalfOrc", "m" },
            new[] { "Bugbear", "m" },
            new[] { "Dwarf", "m" },
            new[] { "Goliath", "m" },
            new[] { "Windkin", "m" },
            new[] { "HalfOrc", "f" }
        };

        /// <summary>
        /// The placement step branches on prefix: ids starting "Belt" get the belt checks,
        /// "Talisman" the pendant checks, and anything else the right-hand glove check.
        /// </summary>
        private static readonly string[] Items = { "BeltStoneGiant", "TalismanPureGood", "GlovesThievery" };

        /// <summary>
        /// Wears each item on every race body and checks its place: belt at the hips, pendant between the chest and the throat, glove on the right hand.
        /// </summary>
        [FefScope("wornfit", "v420", Doc = "code-built worn items (belt, necklace, gloves) placed on every race body: belt centre on the hips centreline at hip height, pendant below the chin, glove on the hand; filter = body name text")]
        public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            Inventory inv = player.GetInventory();
            VisEquipment vis = player.m_visEquipment;

            // Unequips and removes every inventory item. The list is copied first because removal
            // changes the inventory during the loop, and unequip failures are swallowed so removal
            // still happens.
            void EquipOnly()
            {
                foreach (ItemDrop.ItemData it in inv.GetAllItems().ToList())
                {
                    try { player.UnequipItem(it, false); } catch { }
                    inv.RemoveItem(it);
                }
            }

            void RaceShown()
            {
                FefRaceModelBody m = vis.GetComponent<FefRaceModelBody>();
                E(m != null && m.Shown, "the race body is not shown");
            }

            void Vanilla()
            {
                EquipOnly();
                Race.Set(player, null);
                // The model is switched only when needed, and on both the player and its
                // VisEquipment so the two stay in step.
                if (vis.m_modelIndex != 0)
                {
                    player.SetPlayerModel(0);
                    vis.SetModel(0);
                }
            }

            // The icon step runs when there is no filter or the filter contains "icons", in any
            // case.
            if (filter == null || filter.IndexOf("icons", StringComparison.OrdinalIgnoreCase) >= 0)
                yield return Step("wornfit: icons of the polished items saved", () =>
                {
                    List<string> bad = new List<string>();
                    foreach (string id in new[] { "ElementalGemEarth", "ElementalGemFire", "AmuletPlanes", "BeltStoneGiant" })
                    {
                        SrdItemDef row = FefSrdItems.ById(id);
                        GameObject prefab = row != null && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(row.Prefab) : null;
                        ItemDrop.ItemData.SharedData sh = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                        // A missing prefab, missing shared data or empty icon list is recorded and
                        // the item is skipped without ending the step.
                        if (sh == null || sh.m_icons == null || sh.m_icons.Length == 0 || sh.m_icons[0] == null)
                        {
                            bad.Add(id + ": no icon");
                            continue;
                        }
                        try
                        {
                            Directory.CreateDirectory(FefDevLoop.PhotoDir);
                            // Each first icon's texture is written as "<id>_itemph_icon.png".
                            // Encoding or write errors are collected, for example when the texture
                            // cannot be read.
                            File.WriteAllBytes(Path.Combine(FefDevLoop.PhotoDir, id + "_itemph_" + "icon" + ".png"), sh.m_icons[0].texture.EncodeToPNG());
                        }
                        catch (Exception ex) { bad.Add(id + ": " + ex.Message); }
                    }
                    // All problems are reported together in one failure message, joined with
                    // semicolons.
                    E(bad.Count == 0, string.Join("; ", bad));
                }, 0f);

            // A filter of exactly "icons" ends the test after the icon step; other filters go on
            // to the body loop.
            if (filter != null && filter.Equals("icons", StringComparison.OrdinalIgnoreCase)) yield break;

            // Standing means the hips above 0.35 of the head-height scale; the animator is rebound once after eight tries.
            int tries = 0;
            bool rebound = false;
            string state = "";
            // At most 24 tries half a second apart, so the wait is capped at 12 seconds.
            for (; tries < 24; tries++)
            {
                try
                {
                    player.StopEmote();
                    if (player.IsAttached()) player.AttachStop();
                    player.SetCrouch(false);
                }
                catch { }
                Transform hipsT = BodyBone(player, "Hips");
                Transform headT = BodyBone(player, "Head");
                if (hipsT != null && headT != null)
                {
                    // k scales the standing test to the body: a head 1.62 m above the feet gives k
                    // 1, so the hips must be above 0.35 m; a head at 0.81 m gives k 0.5 and a
                    // 0.175 m threshold. The clamp keeps k between 0.3 and 3.
                    float k = Mathf.Clamp(player.transform.InverseTransformPoint(headT.position).y / 1.62f, 0.3f, 3f);
                    float y = player.transform.InverseTransformPoint(hipsT.position).y;
                    // The last observed pose is kept so the log shows why standing took long or
                    // never came.
                    state = "hips " + y.ToString("0.00") + " k " + k.ToString("0.00") + " dead " + player.IsDead() + " sit " + player.IsSitting() + " crouch " + player.IsCrouching() + " onGround " + player.IsOnGround() + " emote " + player.InEmote();
                    if (y > 0.35f * k) break;
                }
                // Once only, on the ninth pass after about four seconds of waiting, the animator
                // is rebound and stepped with zero time.
                if (tries == 8 && !rebound && player.m_animator != null)
                {
                    rebound = true;
                    try
                    {
                        player.m_animator.Rebind();
                        player.m_animator.Update(0f);
                    }
                    catch { }
                }
                yield return new WaitForSeconds(0.5f);
            }
            // The wait never fails the test by itself: after 24 tries it goes on, and each
            // placement step checks standing again.
            Log("wornfit: stand-up wait " + tries + " x 0.5 s, " + state + (rebound ? " (animator rebound)" : ""));

            foreach (string[] body in Bodies)
            {
                string label = body[0] + " " + body[1];
                // The filter is a case-insensitive substring of the label, for example "halforc f"
                // selects only the female half-orc.
                if (filter != null && label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                void StandUp()
                {
                    EquipOnly();
                    int m = body[1] == "f" ? 1 : 0;
                    // The model is set only when the VisEquipment index or the player's model
                    // differs from the wanted one.
                    if (vis.m_modelIndex != m || player.GetPlayerModel() != m)
                    {
                        player.SetPlayerModel(m);
                        vis.SetModel(m);
                    }
                    // The look name is matched case-insensitively against the RaceLooks.Specs keys
                    // and the key's own spelling is used; "none" gives null, which clears the
                    // race.
                    string look = body[0] == "none" ? null : RaceLooks.Specs.Keys.FirstOrDefault(k => k.Equals(body[0], StringComparison.OrdinalIgnoreCase));
                    E(body[0] == "none" || look != null, "no look " + body[0]);
                    Race.Set(player, look);
                    try
                    {
                        player.StopEmote();
                        if (player.IsAttached()) player.AttachStop();
                        player.SetCrouch(false);
                    }
                    catch { }
                }

                yield return Step("wornfit: " + label + " worn", StandUp, 2.5f);
                // The vanilla entry has no race body, so the shown check runs only for named
                // races.
                if (body[0] != "none")
                    yield return Step("wornfit: " + label + " race body shown", RaceShown, 0f);
                foreach (string id in Items)
                {
                    yield return Step("wornfit: " + label + " wears " + id, () =>
                    {
                        // The inventory is emptied before each item so only that item is worn when
                        // it is measured.
                        EquipOnly();
                        SrdItemDef row = FefSrdItems.ById(id);
                        E(row != null, "no row " + id);
                        ItemDrop.ItemData dat = inv.AddItem(row.Prefab, 1, 1, 0, 0, "", true, false);
                        E(dat != null, "could not add " + row.Prefab);
                        E(player.EquipItem(dat, false), id + " would not equip");
                    }, 2.5f);
                    yield return Step("wornfit: " + label + " " + id + " placed on the body", () =>
                    {
                        // Every follower, inactive ones included, is placed before any bounds or
                        // vertices are read in this step.
                        foreach (FefGearFollow f in player.GetComponentsInChildren<FefGearFollow>(true)) f.Place();
                        Transform hips = BodyBone(player, "Hips");
                        Transform spine1 = BodyBone(player, "Spine1");
                        Transform spine2 = BodyBone(player, "Spine2");
                        Transform neck = BodyBone(player, "Neck");
                        Transform hand = BodyBone(player, "RightHand");
                        // All five bones must resolve on the worn body, or none of the checks
                        // below can be measured.
                        E(hips != null && spine1 != null && spine2 != null && neck != null && hand != null, "body bones missing");

                        // Positions are read in the player's own frame, the feet at its zero.
                        Transform pt = player.transform;
                        Vector3 rm(Vector3 w) => pt.InverseTransformPoint(w);

                        // The body's own scale: head height over 1.62 m.
                        float sk = Mathf.Clamp(rm((BodyBone(player, "Head") != null ? BodyBone(player, "Head").position : neck.position)).y / 1.62f, 0.3f, 3f);
                        // The same standing rule as the wait above, so a body that fell or sat is
                        // reported as not measurable rather than as badly placed.
                        bool chestOk = rm(hips.position).y > 0.35f * sk;
                        E(chestOk, "the body is not standing (hips " + rm(hips.position).y.ToString("0.00") + " m above the feet): placement not measurable");

                        if (id.StartsWith("Belt"))
                        {
                            // All belt pieces count, whatever bone they follow.
                            E(PieceBounds(player, id, null, out Bounds bb, out int bn), "no belt pieces");
                            Vector3 bc = rm(bb.center), hp = rm(hips.position), s1 = rm(spine1.position);
                            string info = "belt centre " + bc.ToString("F3") + " size " + bb.size.ToString("F2") + ", hips " + hp.ToString("F3") + ", spine1 " + s1.ToString("F3");
                            Log("wornfit " + label + " " + info);
                            // Sideways tolerance is 5 cm scaled by the body: at sk 1.2 the belt
                            // centre may sit up to 6 cm from the hips centreline.
                            E(Mathf.Abs(bc.x - hp.x) < 0.05f * sk, "belt " + ((bc.x - hp.x) * 100f).ToString("0.0") + " cm aside of the hips centreline; " + info);
                            // Front-to-back tolerance is wider, 9 cm times sk.
                            E(Mathf.Abs(bc.z - hp.z) < 0.09f * sk, "belt " + ((bc.z - hp.z) * 100f).ToString("0.0") + " cm front/back of the hips; " + info);
                            // The height band is not scaled: from 6 cm below the hips bone up to 3
                            // cm above Spine1.
                            E(bc.y > hp.y - 0.06f && bc.y < s1.y + 0.03f, "belt height " + bc.y.ToString("0.000") + " outside hips " + hp.y.ToString("0.000") + " - 6 cm .. spine1 " + s1.y.ToString("0.000") + " + 3 cm; " + info);
                            // The belt's X extent and height band from its own mesh vertices.
                            float bx0 = float.MaxValue, bx1 = float.MinValue, by0 = float.MaxValue, by1 = float.MinValue;
                            // Raw mesh vertices of every MeshFilter under the belt are used,
                            // including pieces whose renderer is disabled, unlike PieceBounds.
                            foreach (FefGearWear w in player.GetComponentsInChildren<FefGearWear>(true))
                            {
                                if (w.ItemId != id) continue;
                                foreach (MeshFilter mf in w.GetComponentsInChildren<MeshFilter>(true))
                                {
                                    if (mf.sharedMesh == null) continue;
                                    // Vertices go from mesh space to world space through the
                                    // filter's transform, then into the player frame through rm.
                                    Matrix4x4 o2p = mf.transform.localToWorldMatrix;
                                    foreach (Vector3 v in mf.sharedMesh.vertices)
                                    {
                                        Vector3 q = rm(o2p.MultiplyPoint3x4(v));
                                        bx0 = Mathf.Min(bx0, q.x); bx1 = Mathf.Max(bx1, q.x);
                                        by0 = Mathf.Min(by0, q.y); by1 = Mathf.Max(by1, q.y);
                                    }
                                }
                            }
                            // The trunk's hip, spine and upper-leg vertices only, so the arms are not counted.
                            List<Vector3> trunkPts = DrawnVerts(GearSmr(player), t => { string nm = t.name; return nm.EndsWith("Hips", StringComparison.OrdinalIgnoreCase) || nm.IndexOf("Spine", StringComparison.OrdinalIgnoreCase) >= 0 || nm.EndsWith("UpLeg", StringComparison.OrdinalIgnoreCase); });
                            float tx0 = float.MaxValue, tx1 = float.MinValue;
                            int tn = 0;
                            foreach (Vector3 p in trunkPts)
                            {
                                Vector3 q = rm(p);
                                // Only trunk vertices inside the belt's own height band, widened
                                // by 2 cm times sk on each side, give the trunk width.
                                if (q.y < by0 - 0.02f * sk || q.y > by1 + 0.02f * sk) continue;
                                tx0 = Mathf.Min(tx0, q.x); tx1 = Mathf.Max(tx1, q.x);
                                tn++;
                            }
                            // Fewer than ten trunk vertices in the band means the width comparison
                            // has nothing reliable to compare against.
                            E(tn >= 10, "no trunk vertices at the belt height (" + trunkPts.Count + " trunk vertices in all); " + info);
                            float beltW = bx1 - bx0, trunkW = tx1 - tx0;
                            Log("wornfit " + label + " belt width " + beltW.ToString("0.00") + " m, trunk at that height " + trunkW.ToString("0.00") + " m (" + tn + " vertices)");
                            // The belt may be up to 30 percent wider than the trunk plus 6 cm
                            // times sk: a 0.36 m trunk at sk 1 allows 0.528 m.
                            E(beltW < trunkW * 1.3f + 0.06f * sk, "belt " + beltW.ToString("0.00") + " m wide against a trunk " + trunkW.ToString("0.00") + " m wide at its height: the arms are in the waist outline; " + info);
                        }
                        else if (id.StartsWith("Talisman"))
                        {
                            // Only the presence of enabled necklace pieces is checked here; the
                            // box itself is not used.
                            E(PieceBounds(player, id, null, out Bounds nb0, out int nn), "no necklace pieces");
                            // Body landmarks are the skinned centroids of each bone's vertices,
                            // falling back to the bone position when too few vertices are found.
                            Vector3 neckP = rm(SkinAt(player, "Neck", neck)), spine2P = rm(SkinAt(player, "Spine2", spine2)), spine1P = rm(SkinAt(player, "Spine1", spine1));
                            List<Vector3> pts = new List<Vector3>();
                            foreach (FefGearWear w in player.GetComponentsInChildren<FefGearWear>(true))
                            {
                                if (w.ItemId != id) continue;
                                foreach (MeshFilter mf in w.GetComponentsInChildren<MeshFilter>(true))
                                {
                                    if (mf.sharedMesh == null) continue;
                                    Matrix4x4 o2p = mf.transform.localToWorldMatrix;
                                    foreach (Vector3 v in mf.sharedMesh.vertices) pts.Add(rm(o2p.MultiplyPoint3x4(v)));
                                }
                            }
                            E(pts.Count > 0, "no necklace vertices");
                            float lowY = pts.Min(v => v.y);
                            // The pendant is taken as the mean of all necklace vertices within 5
                            // cm of the lowest one.
                            List<Vector3> low = pts.Where(v => v.y < lowY + 0.05f).ToList();
                            Vector3 pend = new Vector3(low.Average(v => v.x), low.Average(v => v.y), low.Average(v => v.z));
                            // f is the pendant's height as a fraction of the way from the Spine2
                            // centroid up to the Neck centroid. The divisor is at least 5 cm: with
                            // Spine2 at 1.30, Neck at 1.50 and the pendant at 1.38, f is 0.4.
                            float f = (pend.y - spine2P.y) / Mathf.Max(0.05f, neckP.y - spine2P.y);
                            string info = "pendant " + pend.ToString("F3") + " (" + f.ToString("0.00") + " of spine2..neck), neck " + neckP.ToString("F3") + ", spine2 " + spine2P.ToString("F3") + ", design " + FefGearModels.ChinInfo;
                            Log("wornfit " + label + " " + info);
                            E(f < 0.55f, "pendant at " + f.ToString("0.00") + " of the way from the chest (Spine2 vertices) up to the middle of the neck (Neck vertices) (want under 0.55): at the throat or chin; " + info);
                            // The lower limit is the Spine1 centroid less 5 cm times sk.
                            E(pend.y > spine1P.y - 0.05f * sk, "pendant below Spine1 (on the belly); " + info);
                        }
                        else
                        {
                            Bounds hb = new Bounds();
                            int hn = 0;
                            foreach (FefGearWear w in player.GetComponentsInChildren<FefGearWear>(true))
                            {
                                if (w.ItemId != id) continue;
                                foreach (FefGearFollow g in w.GetComponentsInChildren<FefGearFollow>(true))
                                {
                                    // Any bone whose name contains "RightHand" counts, so finger
                                    // bones named that way are included.
                                    if (g.Bone == null || g.Bone.name.IndexOf("RightHand", StringComparison.Ordinal) < 0) continue;
                                    Renderer r = g.GetComponent<Renderer>();
                                    if (r == null || !r.enabled) continue;
                                    if (hn++ == 0) hb = r.bounds; else hb.Encapsulate(r.bounds);
                                }
                            }
                            E(hn > 0, "no right-hand glove piece");
                            // Body vertices are selected by the same name containment, and the
                            // points are in world space.
                            List<Vector3> drawn = DrawnVerts(GearSmr(player), t => t.name.IndexOf("RightHand", StringComparison.Ordinal) >= 0);
                            E(drawn.Count >= 10, "no right-hand vertices on the body (" + drawn.Count + ")");
                            // The drawn hand's centre against the glove pieces' bounds centre.
                            Vector3 handC = Vector3.zero;
                            foreach (Vector3 v in drawn) handC += v;
                            handC /= drawn.Count;
                            // The gap is measured in world space between the glove box centre and
                            // the mean of the drawn hand vertices, and is then compared to 8 cm
                            // times sk.
                            float gap = (hb.center - handC).magnitude;
                            string info = "glove centre " + rm(hb.center).ToString("F3") + " (" + hn + " pieces), drawn right hand (" + drawn.Count + " vertices) " + rm(handC).ToString("F3") + " (bone " + rm(hand.position).ToString("F3") + "), " + (gap * 100f).ToString("0.0") + " cm";
                            Log("wornfit " + label + " " + info);
                            E(gap < 0.08f * sk, "glove " + (gap * 100f).ToString("0.0") + " cm off the right hand (limit " + (8f * sk).ToString("0.0") + "); " + info);
                        }
                    }, 0.1f);
                }
            }
            // Restores the vanilla male with an empty inventory and no race, after every body and
            // item has run.
            yield return Step("wornfit: back to the vanilla male, nothing worn", Vanilla, 1f);
        }
    }
}
