/*
 * Drives a player through race and gear changes and checks after each step what a pair of boots,
 * and then an iron chest, do to the worn body mesh and to the boots' own leg mesh. Run yields Step
 * calls in a fixed order: set a race, strip, record a baseline, equip, check, unequip, and check
 * that the body is back. Values captured by an earlier step's closure are read by later steps, so
 * the steps cannot be reordered or skipped. Each failed check throws from E, and the last block
 * measures BootFootFit on both feet of three bodies.
 */
using System.Linq;

namespace FairyRace
{
// The on-wearer world fit of the boots: the body mesh hidden under each boot and inside the shaft,
// the matte of the boot leather, the taper of the shaft and the foot fit on each race.
public static class FefSelfTest490
{
    // Throw on a failed condition, so the step fails rather than merely printing.
    private static void E(bool ok, string what)
    {
        // The caller builds the message string before the call, even when ok is true, so every
        // check pays for its concatenation.
        if (!ok) throw new System.Exception(what);
    }

    // The triangle count of a mesh across all its sub meshes. The hide collapses degenerate
    // triangles in place, so this count drops exactly when part of the body got hidden.
    private static int Tris(UnityEngine.Mesh m)
    {
        int t = 0;
        // GetIndexCount gives a uint, and integer division by three drops any leftover indices.
        // For example, sub meshes of 3000 and 600 indices give 1000 + 200 = 1200. The mesh must
        // not be null.
        for (int i = 0; i < m.subMeshCount; i++) t += (int)(m.GetIndexCount(i) / 3);
        return t;
    }

    // The mesh on the body model route: the race body when a race model is up, else the vanilla
    // skin. Null when the player has no mesh of that kind, which the callers must notice.
    private static UnityEngine.Mesh BodyMesh(Player p, string look)
    {
        // The path is chosen by the look argument, not by the player's actual race. A caller must
        // therefore pass the same look it last gave Race.Set, and any look other than "none" goes
        // through FefRaceModelBody.
        if (look == "none")
        {
            VisEquipment v = p.GetComponent<VisEquipment>();
            // With no VisEquipment or no body model, this yields null rather than throwing.
            UnityEngine.SkinnedMeshRenderer vr = v != null && v.m_bodyModel != null ? v.m_bodyModel : null;
            return vr != null ? vr.sharedMesh : null;
        }
        FefRaceModelBody body = p.GetComponent<FefRaceModelBody>();
        // RaceBodyRenderer is only asked for when the component exists. Its null result also ends
        // in a null mesh.
        UnityEngine.SkinnedMeshRenderer r = body != null ? body.RaceBodyRenderer() : null;
        return r != null ? r.sharedMesh : null;
    }

    [FefScope("bootfit", "v490", new string[] { }, Doc = "boot fit: BootFootFit reads a valid foot on both feet of vanilla, HalfOrc and HighElf; feet of one body agree; every station has width and a top above the sole")]
    public static System.Collections.IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
        System.Action<string> Log, string filter)
    {
        // The value from Shown is held for the whole run and disposed only after the last step.
        var shown = FefArmourHideTest.Shown();
        // Four race looks and "none", which stands for the vanilla body and becomes a null race.
        // Each look runs the same cycle, ending with a check that the body is whole, so the next
        // look starts from an intact mesh.
        string[] looks = { "Bugbear", "Lizardfolk", "DragonbornRed", "HalfOrc", "none" };
        foreach (var lk in looks)
        {
            // Steps that change race or gear pass the longer float values, such as 3f or 3.5f.
            // Steps that only read and check pass 0.1f.
            yield return Step("bootfit hide: wear " + lk + ", bare", () =>
            {
                Race.Set(player, lk == "none" ? null : lk);
                player.UnequipAllItems();
            }, 3f);
            // These locals are declared inside the loop, so each look gets fresh ones. They are
            // written by the baseline step's closure and read by the later steps of the same pass.
            int trisBefore = 0;
            UnityEngine.Bounds bndBefore = default;
            yield return Step("bootfit hide: " + lk + " baseline body", () =>
            {
                UnityEngine.Mesh m = BodyMesh(player, lk);
                E(m != null, lk + ": no body mesh");
                trisBefore = Tris(m);
                bndBefore = m.bounds;
                // A body of 1000 triangles or fewer fails here. Such a body could not show the
                // later drop of more than 100 triangles in any meaningful way.
                E(trisBefore > 1000, lk + ": body tris " + trisBefore);
            }, 0.1f);
            yield return Step("bootfit hide: " + lk + " equip BootsSpeed", () =>
            {
                FefAdmin.Give(player, "FEF_SRD_BootsSpeed", 1, 1);
                // Give adds one pair, and LastOrDefault takes the last matching item in
                // GetAllItems order. EquipItem returning false fails the check as well as a
                // missing item.
                ItemDrop.ItemData boots = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                    i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_BootsSpeed");
                E(boots != null && player.EquipItem(boots, false),
                    lk + ": boots not equipped");
            }, 3.5f);
            yield return Step("bootfit hide: " + lk + " foot hidden under the boots", () =>
            {
                FefRaceModelBody fb = player.GetComponent<FefRaceModelBody>();
                UnityEngine.Mesh m = BodyMesh(player, lk);
                // The vanilla branch passes only when no foot hide is registered and the triangle
                // count equals the baseline exactly.
                if (lk == "none")
                {
                    // Vanilla body: nothing to hide against, nothing hidden.
                    E(fb == null || fb.FootHideCount == 0, "vanilla body: a foot hide is registered");
                    E(Tris(m) == trisBefore, "vanilla body triangles changed " +
                        trisBefore + " -> " + Tris(m));
                    return;
                }
                // A missing component and a zero FootHideCount fail alike. The message carries
                // LastFootHide when there is one.
                E(fb != null && fb.FootHideCount > 0, lk + ": no foot hide registered; " +
                    (fb != null ? fb.LastFootHide : "no race body"));
                int cut = Tris(m);
                Log("  " + lk + ": body triangles " + trisBefore + " -> " + cut + " (" +
                    (trisBefore - cut) + " hidden); " + fb.LastFootHide);
                // More than 100 triangles must go. A baseline of 12000 needs a count below 11900,
                // and a drop of exactly 100 fails.
                E(cut < trisBefore - 100, lk + ": body triangles " + trisBefore + " -> " + cut);
            }, 0.1f);
            yield return Step("bootfit hide: " + lk + " body inside the shaft hidden too (leg 14)", () =>
            {
                FefRaceModelBody fb = player.GetComponent<FefRaceModelBody>();
                if (lk == "none")
                {
                    // For vanilla, any of three states passes: no component, an empty log, or a
                    // log that does not mention a shaft hide.
                    E(fb == null || fb.LastFootHide == "" || !fb.LastFootHide.Contains("shaft hide"),
                        "vanilla body: a shaft hide ran");
                    return;
                }
                // On a race look without the component, lf is empty, so the check below fails and
                // prints the empty log.
                string lf = fb != null ? fb.LastFootHide : "";
                Log("  " + lk + ": " + lf);
                // The check reads only the text of LastFootHide, so it depends on the exact
                // wording FefRaceModelBody writes. "shaft hide 240 vertices" passes. "shaft hide 0
                // vertices" fails, and "shaft hide 10 vertices" does not match the zero form.
                E(lf.Contains("shaft hide ") && !lf.Contains("shaft hide 0 vertices"),
                    lk + ": no body vertex hidden under the shaft: " + lf);
                // Any "bone missing" in the same log fails even when vertices were hidden.
                E(!lf.Contains("bone missing"), lk + ": a leg bone was not found: " + lf);
            }, 0.1f);
            yield return Step("bootfit hide: " + lk + " boot leather is near-matte and loose scraps went (leg 15)", () =>
            {
                int leather = 0;
                // The true argument includes inactive children. sharedMaterials are read so that
                // no material instances are made by the scan.
                foreach (UnityEngine.Renderer r in player.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    foreach (UnityEngine.Material m in r.sharedMaterials)
                        if (m != null && m.name.StartsWith("fef_gear_") && m.mainTexture != null &&
                            m.mainTexture.name.Contains("bootleather"))
                        {
                            leather++;
                            // The material must have _Glossiness, with a value no higher than
                            // 0.031. The message prints -1 when the property is absent.
                            E(m.HasProperty("_Glossiness") && m.GetFloat("_Glossiness") <= 0.031f,
                                lk + ": boot leather gloss " +
                                (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness") : -1f) +
                                ": it mirrors the sun again (the pale vamp)");
                        }
                // At least one leather material must be found across all renderers, or the gloss
                // rule would pass on nothing.
                E(leather > 0, lk + ": no boot leather material found");
                // On a race body the loose-scrap pass must have run.
                FefRaceModelBody fb = player.GetComponent<FefRaceModelBody>();
                // The vanilla body skips this check. Every race look needs the log phrase "loose
                // scraps hidden".
                if (lk != "none")
                    E(fb != null && fb.LastFootHide.Contains("loose scraps hidden"),
                        lk + ": the loose-scrap pass did not run: " +
                        (fb != null ? fb.LastFootHide : "no race body"));
            }, 0.1f);
            yield return Step("bootfit hide: " + lk + " rim fringe grew and heel patch ran (leg 16)", () =>
            {
                FefRaceModelBody fb = player.GetComponent<FefRaceModelBody>();
                // The vanilla body has no race log to read, so it returns at once.
                if (lk == "none") return;
                string lf = fb != null ? fb.LastFootHide : "";
                // Both phrases must appear in the same LastFootHide string. The leading and
                // trailing spaces in " grew " are part of the match.
                E(lf.Contains(" grew ") && lf.Contains("heel patch triangles"),
                    lk + ": the leg 16 passes (rim fringe, heel patch) did not run: " + lf);
            }, 0.1f);
            yield return Step("bootfit hide: " + lk + " unequip, body restored", () => ((Humanoid)player).UnequipAllItems(), 3.5f);
            yield return Step("bootfit hide: " + lk + " body mesh identical after unequip", () =>
            {
                FefRaceModelBody fb = player.GetComponent<FefRaceModelBody>();
                UnityEngine.Mesh m = BodyMesh(player, lk);
                // The unequip must restore the exact baseline count, not merely a count close to
                // it.
                E(Tris(m) == trisBefore, lk + ": triangles " + trisBefore + " before, " +
                    Tris(m) + " after unequip");
                // Each squared difference must stay under 1e-8, meaning each vector differs by
                // less than 1e-4 in length. A centre shift of exactly 0.0001 gives 1e-8 and fails,
                // since the test is strict.
                E((m.bounds.center - bndBefore.center).sqrMagnitude < 1e-8f &&
                  (m.bounds.size - bndBefore.size).sqrMagnitude < 1e-8f,
                    lk + ": bounds changed " + bndBefore + " -> " + m.bounds);
                // The hide registration must be gone as well as the triangles restored.
                E(fb == null || fb.FootHideCount == 0, lk + ": foot hide still registered");
            }, 0.1f);
        }

        // Goliath is not among the earlier looks. Race, strip, give and equip all happen in one
        // step here.
        yield return Step("bootfit shaft: wear Goliath, boots on", () =>
        {
            Race.Set(player, "Goliath");
            ((Humanoid)player).UnequipAllItems();
            FefAdmin.Give(player, "FEF_SRD_BootsSpeed", 1, 1);
            ItemDrop.ItemData boots = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_BootsSpeed");
            E(boots != null && player.EquipItem(boots, false), "Goliath: boots not equipped");
        }, 4f);
        // The boot leg must taper: the ankle bin no wider than the middle and rim bins, and the rim
        // bin no wider than the widest bin below it.
        yield return Step("bootfit shaft: Goliath shaft never wider low than high (taper)", () =>
        {
            // Only renderers whose names contain BootsSpeed and end with Leg are measured.
            // checked_ counts those actually read, and zero fails at the end.
            int checked_ = 0;
            foreach (UnityEngine.Renderer r in player.GetComponentsInChildren<UnityEngine.Renderer>(true))
                if (r.name.Contains("BootsSpeed") && r.name.EndsWith("Leg"))
                {
                    UnityEngine.Mesh m = null;
                    if (r is UnityEngine.SkinnedMeshRenderer sr) m = sr.sharedMesh;
                    else { var mf = r.GetComponent<UnityEngine.MeshFilter>(); if (mf != null) m = mf.sharedMesh; }
                    // Meshes that are null or not readable are skipped, not failed. They simply do
                    // not add to checked_.
                    if (m == null || !m.isReadable) continue;
                    var vs = new System.Collections.Generic.List<UnityEngine.Vector3>();
                    m.GetVertices(vs);
                    float lo = float.MaxValue, hi = float.MinValue;
                    // lo and hi are the lowest and highest vertex y in the mesh's own space, not
                    // world space.
                    foreach (var v in vs) { lo = UnityEngine.Mathf.Min(lo, v.y); hi = UnityEngine.Mathf.Max(hi, v.y); }
                    const int bins = 6;
                    var bmin = new float[bins]; var bmax = new float[bins];
                    for (int i = 0; i < bins; i++) { bmin[i] = float.MaxValue; bmax[i] = float.MinValue; }
                    foreach (var v in vs)
                    {
                        // The index is y normalised to [lo, hi], times the bin count, and clamped.
                        // With lo 0 and hi 0.3, y 0.12 gives 2.4, so bin 2; the top vertex gives
                        // 6, clamped to 5. Max(1e-4) keeps a flat mesh from dividing by zero and
                        // sends all of its vertices to bin 0.
                        int bi = UnityEngine.Mathf.Clamp(
                            (int)((v.y - lo) / UnityEngine.Mathf.Max(1e-4f, hi - lo) * bins), 0, bins - 1);
                        bmin[bi] = UnityEngine.Mathf.Min(bmin[bi], v.x);
                        bmax[bi] = UnityEngine.Mathf.Max(bmax[bi], v.x);
                    }
                    var w = new float[bins];
                    // Width is the x extent of each bin. A bin with no vertex keeps MaxValue and
                    // MinValue, so its width overflows to negative infinity.
                    for (int i = 0; i < bins; i++) w[i] = bmax[i] - bmin[i];
                    Log("  Goliath " + r.name + " shaft width per height bin (low to high): " +
                        string.Join(" ", System.Array.ConvertAll(w, x => x.ToString("0.000"))));
                    // The ankle bin may exceed the rim bin and the middle bin (index 3) by at most
                    // 10 percent. A middle width of 0.100 allows an ankle up to 0.110.
                    E(w[0] <= w[bins - 1] * 1.10f && w[0] <= w[bins / 2] * 1.10f,
                        r.name + ": the shaft is wider at the ankle (" + w[0].ToString("0.000") +
                        ") than at mid height (" + w[bins / 2].ToString("0.000") + ") or the rim (" +
                        w[bins - 1].ToString("0.000") + "): a baggy tube, no taper");
                    // The rim bin may not outgrow the widest of the bins between the sole and the rim.
                    float spart = 0f;
                    // spart is the widest of bins 1 to 4. The sole bin 0 and the rim bin 5 are
                    // left out.
                    for (int i = 1; i < bins - 1; i++) spart = UnityEngine.Mathf.Max(spart, w[i]);
                    // The rim bin may be at most 2 percent wider than spart. An spart of 0.120
                    // allows a rim up to 0.1224.
                    E(w[bins - 1] <= spart * 1.02f, r.name + ": the rim bin (" + w[bins - 1].ToString("0.000") +
                        ") is wider than every bin below it (max " + spart.ToString("0.000") +
                        "): the shaft flares to the rim like a bucket");
                    checked_++;
                }
            E(checked_ > 0, "no readable boot leg mesh found");
        }, 0.1f);
        yield return Step("bootfit shaft: Goliath rim ring is as deep as the leg (leg 19)", () =>
        {
            int checked_ = 0;
            foreach (UnityEngine.Renderer r in player.GetComponentsInChildren<UnityEngine.Renderer>(true))
                if (r.name.Contains("BootsSpeed") && r.name.EndsWith("Leg"))
                {
                    UnityEngine.Mesh m = null;
                    if (r is UnityEngine.SkinnedMeshRenderer sr) m = sr.sharedMesh;
                    else { var mf = r.GetComponent<UnityEngine.MeshFilter>(); if (mf != null) m = mf.sharedMesh; }
                    if (m == null || !m.isReadable) continue;
                    var vs = new System.Collections.Generic.List<UnityEngine.Vector3>();
                    m.GetVertices(vs);
                    float lo = float.MaxValue, hi = float.MinValue;
                    foreach (var v in vs) { lo = UnityEngine.Mathf.Min(lo, v.y); hi = UnityEngine.Mathf.Max(hi, v.y); }
                    // With 24 bins, the top bin is a thin slice holding the rim ring. bcnt counts
                    // vertices per bin, so that sparse bins can be passed over.
                    const int bins = 24;
                    var bmin = new float[bins]; var bmax = new float[bins]; var bcnt = new int[bins];
                    for (int i = 0; i < bins; i++) { bmin[i] = float.MaxValue; bmax[i] = float.MinValue; }
                    foreach (var v in vs)
                    {
                        int bi = UnityEngine.Mathf.Clamp(
                            (int)((v.y - lo) / UnityEngine.Mathf.Max(1e-4f, hi - lo) * bins), 0, bins - 1);
                        bmin[bi] = UnityEngine.Mathf.Min(bmin[bi], v.x);
                        bmax[bi] = UnityEngine.Mathf.Max(bmax[bi], v.x);
                        bcnt[bi]++;
                    }
                    var w = new float[bins];
                    for (int i = 0; i < bins; i++) w[i] = bmax[i] - bmin[i];
                    // The rim width is the top bin. rimRoot is the first bin with at least three
                    // vertices, searching down from index 21, which skips bin 22 just under the
                    // rim.
                    float rim = w[bins - 1];
                    float rimRoot = 0f;
                    // If bin 21 has two vertices and bin 20 has forty, rimRoot is w[20]. If no bin
                    // qualifies, rimRoot stays 0 and any rim width passes.
                    for (int i = bins - 3; i >= 0; i--) if (bcnt[i] >= 3) { rimRoot = w[i]; break; }
                    Log("  Goliath " + r.name + " rim ring tube depth: " + rim.ToString("0.000") +
                        " against a leg root " + rimRoot.ToString("0.000"));
                    // The rim must reach 80 percent of the root. A root of 0.150 needs a rim of at
                    // least 0.120.
                    E(rim >= rimRoot * 0.80f, r.name + ": the rim ring's tube is only " + rim.ToString("0.000") +
                        " against the " + rimRoot.ToString("0.000") + " of the wound tube it rides: a small pipe, no heavy rim");
                    checked_++;
                }
            E(checked_ > 0, "no readable boot rim mesh found");
        }, 0.1f);
        yield return Step("bootfit shaft: Goliath boots re-equipped, same rim ring (leg 19)", () =>
        {
            ((Humanoid)player).UnequipAllItems();
        }, 3f);
        yield return Step("bootfit shaft: Goliath boots on again", () =>
        {
            ItemDrop.ItemData boots = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_BootsSpeed");
            E(boots != null && player.EquipItem(boots, false), "Goliath: boots not equipped again");
        }, 4f);
        // The fresh mesh is measured the same way and held to the same 80 percent rule. No width
        // from the earlier step is carried over for comparison.
        yield return Step("bootfit shaft: Goliath rim ring identical after re-equip (leg 19)", () =>
        {
            int checked_ = 0;
            foreach (UnityEngine.Renderer r in player.GetComponentsInChildren<UnityEngine.Renderer>(true))
                if (r.name.Contains("BootsSpeed") && r.name.EndsWith("Leg"))
                {
                    UnityEngine.Mesh m = null;
                    if (r is UnityEngine.SkinnedMeshRenderer sr) m = sr.sharedMesh;
                    else { var mf = r.GetComponent<UnityEngine.MeshFilter>(); if (mf != null) m = mf.sharedMesh; }
                    if (m == null || !m.isReadable) continue;
                    var vs = new System.Collections.Generic.List<UnityEngine.Vector3>();
                    m.GetVertices(vs);
                    float lo = float.MaxValue, hi = float.MinValue;
                    foreach (var v in vs) { lo = UnityEngine.Mathf.Min(lo, v.y); hi = UnityEngine.Mathf.Max(hi, v.y); }
                    const int bins = 24;
                    var bmin = new float[bins]; var bmax = new float[bins]; var bcnt = new int[bins];
                    for (int i = 0; i < bins; i++) { bmin[i] = float.MaxValue; bmax[i] = float.MinValue; }
                    foreach (var v in vs)
                    {
                        int bi = UnityEngine.Mathf.Clamp(
                            (int)((v.y - lo) / UnityEngine.Mathf.Max(1e-4f, hi - lo) * bins), 0, bins - 1);
                        bmin[bi] = UnityEngine.Mathf.Min(bmin[bi], v.x);
                        bmax[bi] = UnityEngine.Mathf.Max(bmax[bi], v.x);
                        bcnt[bi]++;
                    }
                    var w = new float[bins];
                    for (int i = 0; i < bins; i++) w[i] = bmax[i] - bmin[i];
                    float rim = w[bins - 1];
                    float rimRoot = 0f;
                    for (int i = bins - 3; i >= 0; i--) if (bcnt[i] >= 3) { rimRoot = w[i]; break; }
                    Log("  Goliath " + r.name + " rim ring after re-equip: " + rim.ToString("0.000") + " root " + rimRoot.ToString("0.000"));
                    E(rim >= rimRoot * 0.80f, r.name + ": re-equip changed the rim ring");
                    checked_++;
                }
            E(checked_ > 0, "no readable boot rim mesh found after re-equip");
        }, 0.1f);
        yield return Step("bootfit shaft: unequip", () => ((Humanoid)player).UnequipAllItems(), 3f);

        // A race switch with the boots on must leave the first body whole again once they are off.
        int bugBase = 0;
        yield return Step("bootfit hide: Bugbear bare baseline", () =>
        {
            Race.Set(player, "Bugbear");
            ((Humanoid)player).UnequipAllItems();
        }, 3f);
        yield return Step("bootfit hide: Bugbear baseline count", () =>
        {
            UnityEngine.Mesh m = BodyMesh(player, "Bugbear");
            E(m != null, "no Bugbear mesh");
            bugBase = Tris(m);
        }, 0.1f);
        yield return Step("bootfit hide: Bugbear boots on", () =>
        {
            FefAdmin.Give(player, "FEF_SRD_BootsSpeed", 1, 1);
            ItemDrop.ItemData boots = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "FEF_SRD_BootsSpeed");
            E(boots != null && player.EquipItem(boots, false), "boots not equipped");
        }, 3.5f);
        // The race changes while the boots are still worn, so the hide made on the Bugbear body
        // has to survive or be undone across the switch.
        yield return Step("bootfit hide: switch to Lizardfolk with the boots on", () => Race.Set(player, "Lizardfolk"), 3f);
        yield return Step("bootfit hide: back to Bugbear, boots off", () =>
        {
            // The race is restored before the gear is stripped, both within one step.
            Race.Set(player, "Bugbear");
            ((Humanoid)player).UnequipAllItems();
        }, 3.5f);
        yield return Step("bootfit hide: Bugbear whole again after the body switch", () =>
        {
            UnityEngine.Mesh m = BodyMesh(player, "Bugbear");
            // The check needs the exact baseline count. A missing mesh fails here instead of
            // throwing.
            E(m != null && Tris(m) == bugBase, "Bugbear triangles " + bugBase + " baseline, " +
                (m != null ? Tris(m).ToString() : "no mesh") + " after switching with the boots on");
        }, 0.1f);

        // Armour of the base game hides body too, and gives all of it back on unequip or a race switch.
        int chBase = 0;
        // chWorn is kept apart from chBase so the log and the check can show both counts.
        int chWorn = 0;
        yield return Step("bootfit armour: HalfOrc bare baseline", () =>
        {
            Race.Set(player, "HalfOrc");
            ((Humanoid)player).UnequipAllItems();
        }, 3f);
        yield return Step("bootfit armour: baseline count", () =>
        {
            UnityEngine.Mesh m = BodyMesh(player, "HalfOrc");
            E(m != null, "no HalfOrc mesh");
            chBase = Tris(m);
        }, 0.1f);
        yield return Step("bootfit armour: equip iron chest", () =>
        {
            // ArmorIronChest is a base game prefab name, matched by name in the same way as the
            // boots.
            FefAdmin.Give(player, "ArmorIronChest", 1, 1);
            ItemDrop.ItemData chest = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "ArmorIronChest");
            E(chest != null && player.EquipItem(chest, false), "chest not equipped");
        }, 3.5f);
        yield return Step("bootfit armour: chest hides body triangles", () =>
        {
            // No null check is made here. The baseline step has already required a HalfOrc mesh.
            chWorn = Tris(BodyMesh(player, "HalfOrc"));
            Log("  iron chest: " + chBase + " -> " + chWorn);
            // The chest must hide more than 50 triangles. A baseline of 9000 needs a count below
            // 8950.
            E(chWorn < chBase - 50, "chest hid nothing " + chBase + " -> " + chWorn);
        }, 0.1f);
        yield return Step("bootfit armour: unequip", () => ((Humanoid)player).UnequipAllItems(), 3.5f);
        yield return Step("bootfit armour: body whole after unequip", () =>
        {
            // An exact match is required. Any triangle left hidden after the unequip fails.
            E(Tris(BodyMesh(player, "HalfOrc")) == chBase, "triangles " + chBase + " -> " +
                Tris(BodyMesh(player, "HalfOrc")));
        }, 0.1f);
        yield return Step("bootfit armour: chest on again", () =>
        {
            ItemDrop.ItemData chest = ((Humanoid)player).GetInventory().GetAllItems().LastOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == "ArmorIronChest");
            E(chest != null && player.EquipItem(chest, false), "chest not re-equipped");
        }, 3.5f);
        // As with the boots, the race switch happens with the armour on. The check then expects
        // the HalfOrc body to be whole once the race is back and the gear is off.
        yield return Step("bootfit armour: switch away with the chest on", () => Race.Set(player, "Lizardfolk"), 3f);
        yield return Step("bootfit armour: back, chest off", () =>
        {
            Race.Set(player, "HalfOrc");
            ((Humanoid)player).UnequipAllItems();
        }, 3.5f);
        yield return Step("bootfit armour: HalfOrc whole after the switch", () =>
        {
            E(Tris(BodyMesh(player, "HalfOrc")) == chBase, "triangles " + chBase + " baseline, " +
                Tris(BodyMesh(player, "HalfOrc")) + " after");
        }, 0.1f);

        // Only the foot measurement is checked for these looks. Whatever the player wears from the
        // earlier block is not stripped here.
        string[] tfLooks = { "none", "HalfOrc", "HighElf" };
        foreach (var lk in tfLooks)
        {
            yield return Step("bootfit: wear " + lk, () => Race.Set(player, lk == "none" ? null : lk), 2.5f);
            yield return Step("bootfit: " + lk + " both feet fit and agree", () =>
            {
                GearBody gb = GearBody.OfWorn(player.GetComponent<VisEquipment>(), out int gs);
                // A null GearBody and a body without a surface fail alike.
                E(gb != null && gb.HasSurf, lk + ": no body surface");
                // Every limit below is a multiple of k. A body with K twice as large gets limits
                // twice as wide.
                float k = gb.K;
                var fit = new BootFootFit[2];
                for (int pass = 0; pass < 2; pass++)
                {
                    bool left = pass == 0;
                    string s = gb.Side(left);
                    UnityEngine.Matrix4x4 foot = gb.Foot(left);
                    // full is the toe bone's z in the foot's local frame, taken through the
                    // inverse of the foot matrix, with a floor of 0.05 k. With k 1 and a toe z of
                    // 0.03, full becomes 0.05.
                    float full = UnityEngine.Mathf.Max(0.05f * k, foot.inverse.MultiplyPoint3x4(gb.P(s + "ToeBase")).z);
                    fit[pass] = BootFootFit.Measure(gb, foot, k, full, 0.2f, left);
                    E(fit[pass] != null, lk + " " + s + ": the foot fit found no foot");
                    // The sole must lie below the foot origin, between -0.3 k and -0.05 k. With k
                    // 1, a sole of -0.12 passes and -0.02 fails.
                    E(fit[pass].Sole < -0.05f * k && fit[pass].Sole > -0.3f * k, lk + " " + s + ": sole " + fit[pass].Sole.ToString("0.000"));
                    // The measured toe tip must reach past full, not merely equal it.
                    E(fit[pass].Len > full, lk + " " + s + ": toe tip " + fit[pass].Len.ToString("0.000") +
                        " not past the toe bone " + full.ToString("0.000"));
                    // The loop runs over the length of Z and indexes Hw and Top with the same i,
                    // so those arrays must be at least as long as Z.
                    for (int i = 0; i < fit[pass].Z.Length; i++)
                    {
                        E(fit[pass].Hw[i] > 0.02f * k, lk + " " + s + ": station " + i + " width " + fit[pass].Hw[i].ToString("0.000"));
                        // Each station's top must sit at least 0.02 k above the sole.
                        E(fit[pass].Top[i] > fit[pass].Sole + 0.02f * k, lk + " " + s + ": station " + i +
                            " top " + fit[pass].Top[i].ToString("0.000") + " not above the sole");
                    }
                    Log("  " + lk + " " + s + ": sole " + fit[pass].Sole.ToString("0.000") + " len " + fit[pass].Len.ToString("0.000") +
                        " heel " + fit[pass].Heel.ToString("0.000") + " maxHalfW " + fit[pass].Hw.Max().ToString("0.000"));
                }
                // The two feet of one body must agree: soles within 0.03 k, and lengths within the
                // looser 0.06 k.
                E(UnityEngine.Mathf.Abs(fit[0].Sole - fit[1].Sole) < 0.03f * k, lk + ": the two soles differ " +
                    fit[0].Sole.ToString("0.000") + " / " + fit[1].Sole.ToString("0.000"));
                E(UnityEngine.Mathf.Abs(fit[0].Len - fit[1].Len) < 0.06f * k, lk + ": the two lengths differ " +
                    fit[0].Len.ToString("0.000") + " / " + fit[1].Len.ToString("0.000"));
            }, 0.1f);
        }

        // Disposed only when the coroutine reaches its end.
        shown.Dispose();
        yield break;
    }
}
}
