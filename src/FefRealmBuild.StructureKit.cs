using UnityEngine;

namespace FairyRace
{
    // Layout rasterised onto real Jotunn pieces. Walls snap to the kit; doors carve
    // gaps with a lintel across; roofs are gable meshes with a ridge cap.
    public static partial class FefRealmBuild
    {
        // ---- structure kit ----

        private static void Structure(Instance inst, RStruct s, RKit kit, RealmRng rng, Transform parent)
        {
            // Field structures build nothing, not even an empty parent object.
            if (s.Field) return;
            Realm r = inst.Realm;
            bool stilts = OnStilts(inst, s);
            float sy = StructY(inst, s);
            Vector3 pos = inst.Anchor + new Vector3(s.X, sy, s.Z);
            Quaternion rot = Quaternion.Euler(0f, -s.Rot, 0f);
            var go = new GameObject(s.Label ?? s.Module);
            go.transform.SetParent(parent, false);
            go.transform.SetPositionAndRotation(pos, rot);
            Transform X = go.transform;
            // Width and depth are never taken below 2.
            float w = Mathf.Max(2f, s.W), d = Mathf.Max(2f, s.D);

            // Read by WallLine and Floor as the structure whose own doorway may cut gaps. It is
            // cleared after the switch, so only pieces built for this structure see it.
            WallOwner = s;
            switch (s.Module)
            {
                case "tent":
                case "tent_large":
                    if (!TentInLane(X, w, d)) Tent(X, w, d);
                    break;
                case "wagon":
                {
                    RealmTpl cart = Tpl("Cart");
                    if (cart != null) PlaceBase(cart, pos, rot, Vector3.one, X);
                    break;
                }
                case "wreck":   Wreck(X, pos, rot, w, d, rng); break;
                case "dock":    Dock(inst, X, pos, rot, w, d, kit); break;
                case "well":    Well(X, kit); break;
                case "market":  Market(X, w, d, kit, rng); break;
                case "stones":  StoneRing(X, w, rng); break;
                case "monolith": Monolith(X, s.Label ?? "", rng); break;
                case "mound":   Mound(X, w, d); break;
                case "cave":    Cave(X, w, d); break;
                case "bridge":  Bridge(inst, X, pos, rot, w, d, kit); break;
                case "ruin_room": Floor(X, w, d, Tpl("stone_floor_2x2", kit.Floor), 0.02f, 0.55f, rng); break;

                case "tower":
                case "tower_small":
                {
                    float wh = s.Module == "tower" ? 12f : 9f;
                    float diam = w;
                    // A round tower on a tower site stands taller, its width capped.
                    if (s.Round && r.Site.Layout == "tower")
                    {
                        // Inside this branch, wh is replaced by the site-dependent height.
                        wh = r.Site.Id == "wizardtower" ? 26f : 20f;
                        diam = Mathf.Min(w, 10f);
                    }
                    Tower(X, diam, wh, kit, s.Burnt, r.Site.Kind == "castle" || r.Site.Kind == "town", s.Key > 0);
                    break;
                }
                case "stable":
                {
                    RealmTpl pole = Tpl(kit.Pole, "wood_pole");
                    if (pole != null)
                    {
                        Vector3[] corners = { new Vector3(-w / 2, 0, -d / 2), new Vector3(w / 2, 0, -d / 2),
                            new Vector3(w / 2, 0, d / 2), new Vector3(-w / 2, 0, d / 2) };
                        foreach (Vector3 cp in corners)
                            PlaceBase(pole, X.TransformPoint(cp), X.rotation,
                                new Vector3(1f, 2.6f / Mathf.Max(0.5f, pole.B.size.y), 1f), X);
                    }
                    WallLine(X, Tpl(kit.Wall, "woodwall"), new Vector3(-w / 2, 0, d / 2),
                        new Vector3(w / 2, 0, d / 2), 2.6f);
                    Roof(X, w + 0.6f, d + 0.6f, 2.6f, kit, 30f);
                    FefRealmDecor.Interior(X, w, d, "stable", r, rng, s.Burnt);
                    break;
                }
                case "keep":
                    Tower(X, Mathf.Min(w, d), 13f, kit, s.Burnt, true, false);
                    // The keep's interior is laid 1 m narrower than the tower diameter.
                    FefRealmDecor.Interior(X, Mathf.Min(w, d) - 1f, Mathf.Min(w, d) - 1f, "keep", r, rng, s.Burnt);
                    break;
                case "gatehouse":
                    Gatehouse(X, w, d, kit, s.Burnt);
                    break;
                default:
                    if (s.Round && r.Site.Layout == "tower")
                    {
                        // A round building on a tower site becomes a furnished tower.
                        float diam = Mathf.Min(w, d);
                        Tower(X, diam, 18f, kit, s.Burnt, true, true);
                        FefRealmDecor.Interior(X, diam - StepStructMargin, diam - StepStructMargin, s.Module, r, rng, s.Burnt);
                        break;
                    }
                    // Wall height by the kind of building.
                    float pit = s.Module == "hall" || s.Module == "temple" || s.Module == "tavern" ? 4f
                        : s.Module == "longhouse" ? 3.2f : 2.6f;

                    // Where the building meets the ground, and where its doorstep falls,
                    // settled before the first wall goes down.
                    float gMin = float.MaxValue;
                    // The four corners plus the front-wall midpoint, rotated into place. The
                    // lowest ground among them sets how deep the plinth must reach.
                    Vector3[] fp = { new Vector3(-w / 2, 0, -d / 2), new Vector3(w / 2, 0, -d / 2),
                        new Vector3(w / 2, 0, d / 2), new Vector3(-w / 2, 0, d / 2), new Vector3(0, 0, -d / 2) };
                    foreach (Vector3 cp in fp)
                    {
                        Vector3 o = rot * cp;
                        gMin = Mathf.Min(gMin, inst.Ground(s.X + o.x, s.Z + o.z));
                    }
                    // The door is on the local -Z face. This samples the ground just beyond it,
                    // StepPieceClear out.
                    Vector3 doorOut = rot * new Vector3(0f, 0f, -d / 2 - StepPieceClear);
                    // Example: sy 10 and lowest ground 8.5 give a plinth 1.5 deep. A building on
                    // stilts gets no plinth and no step.
                    s_plinth = stilts ? 0f : Mathf.Max(0f, sy - gMin);
                    float groundAtDoor = inst.Ground(s.X + doorOut.x, s.Z + doorOut.z);
                    // 0.12 is the floor-top height House lays its floor at. Example: sy 10 with
                    // ground 9.5 outside the door gives 0.62, which is over the 0.25 threshold, so
                    // a step is built.
                    s_doorStep = stilts ? 0f : sy + 0.12f - groundAtDoor;
                    // CurStruct, s_plinth and s_doorStep are statics read inside House, so they
                    // must be set before the call and cleared after. Otherwise the next structure
                    // inherits this one's plinth depth and doorstep.
                    CurStruct = s;
                    House(X, w, d, pit, kit, s.Burnt, rng, s.Module);
                    CurStruct = null;
                    s_plinth = 0f;
                    s_doorStep = 0f;
                    // Stilt height is measured from the ground at the building's centre, not at
                    // its corners.
                    if (stilts) Stilts(X, w, d, sy - inst.Ground(s.X, s.Z), kit);
                    break;
            }
            WallOwner = null;
        }

        // A row of wall pieces from a to b. keep<1 randomly drops sections for ruins,
        // the bottom course getting a second chance. The wall's length is rounded to
        // a whole number of pieces so every joint lands on the next piece's edge —
        // there is no overhang standing proud of the corner it joins.
        public static void WallLine(Transform T, RealmTpl t, Vector3 a, Vector3 b,
            float height, float keep = 1f, RealmRng rng = null, bool worldSpace = false)
        {
            if (t == null) return;
            Vector3 along = b - a;
            along.y = 0f;
            float len = along.magnitude;
            // Runs shorter than DoorLaneIn place nothing, including the short stubs beside a
            // doorway.
            if (len < DoorLaneIn) return;
            Bounds bb = t.G;
            // The piece's longer horizontal axis is taken as its run along the wall. The extra 90°
            // below turns an X-long piece onto the wall direction.
            bool alongX = bb.size.x >= bb.size.z;
            float thick = Mathf.Max(0.5f, alongX ? bb.size.x : bb.size.z);
            float rise = Mathf.Max(0.25f, bb.size.y);
            // Whole pieces only, and each is stretched to fill the length exactly. Example: length
            // 5.4 with a 2 m piece gives 2.7, so n = 3 and stretch = 0.9. Rows work the same way
            // against the piece height.
            int n = Mathf.Max(1, Mathf.RoundToInt(len / thick));
            float stretch = len / (n * thick);
            int rows = Mathf.Max(1, Mathf.RoundToInt(height / rise));
            float stack = height / (rows * rise);
            Quaternion rot = Quaternion.LookRotation(along.normalized)
                * Quaternion.Euler(0f, alongX ? 90f : 0f, 0f);
            Vector3 scale = alongX ? new Vector3(stretch, stack, 1f) : new Vector3(1f, stack, stretch);
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < rows; j++)
                {
                    // The bottom row (j == 0) survives if either of two draws is at or under keep;
                    // upper rows get one draw. At keep 0.45 that keeps about 70% of the bottom
                    // course and 45% of the rest. Rows use different numbers of draws, so changing
                    // this test shifts every later random choice.
                    if (keep < 1f && rng != null && !(j <= 0 && (rng.F() <= keep)) && !(rng.F() <= keep))
                        continue;
                    if (CurInst != null)
                    {
                        bool gap = false;
                        // Five points across this section, from i/n to (i+1)/n. If any of them
                        // falls in a doorway, the section is skipped on every row. Positions are
                        // tested relative to the instance anchor.
                        for (int q = 0; q <= 4 && !gap; q++)
                        {
                            Vector3 wp = a + along * ((i + q / 4f) / n);
                            Vector3 wor = worldSpace ? wp : T.TransformPoint(wp);
                            gap = InDoorway(CurInst, wor.x - CurInst.Anchor.x, wor.z - CurInst.Anchor.z,
                                DoorLaneIn, WallOwner ?? CurStruct, 0f);
                        }
                        if (gap) continue;
                    }
                    Vector3 local = a + along * ((i + 0.5f) / n) + Vector3.up * (j * rise * stack);
                    // In world space, a and b are already world positions, so T's transform is not
                    // applied again.
                    if (worldSpace) PlaceGrid(t, local, rot, scale, T);
                    else PlaceGrid(t, T.TransformPoint(local), T.rotation * rot, scale, T);
                }
            }
        }

        // Floor tiles laid WITHIN w x d (never outside it) on the tile's own grid, skipping
        // the door lane so it never meets a wall.
        public static void Floor(Transform T, float w, float d, RealmTpl t, float y, float keep = 1f, RealmRng rng = null)
        {
            if (t == null) return;
            Bounds cb = t.G;
            float gx = Mathf.Max(0.5f, cb.size.x), gz = Mathf.Max(0.5f, cb.size.z);
            // Example: w 6.4 with a 2 m tile gives 3.2, so nx = 3, and each tile is stretched by
            // 6.4/6 ≈ 1.067 so the row exactly fills w.
            int nx = Mathf.Max(1, Mathf.RoundToInt(w / gx)), nz = Mathf.Max(1, Mathf.RoundToInt(d / gz));
            Vector3 sc = new Vector3(w / (nx * gx), 1f, d / (nz * gz));
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < nz; j++)
                {
                    // The random drop is drawn before the doorway test, so a tile in the door lane
                    // still consumes a draw.
                    if (keep < 1f && rng != null && rng.F() > keep) continue;
                    Vector3 l = new Vector3(-w / 2 + (i + 0.5f) * w / nx, y, -d / 2 + (j + 0.5f) * d / nz);
                    if (CurInst != null)
                    {
                        Vector3 wor = T.TransformPoint(l);
                        if (InDoorway(CurInst, wor.x - CurInst.Anchor.x, wor.z - CurInst.Anchor.z, DoorLaneIn, WallOwner ?? CurStruct))
                            continue;
                    }
                    // Scale about the tile's own pivot, then drop the whole thing so its
                    // TOP is flush with floor level.
                    Vector3 scale = Vector3.Scale(t.Go.transform.localScale, sc);
                    // The pivot is the tile's top at its centre, so the scaled tile's top lands on
                    // l. For a Snap piece with snap bounds thinner than DoorLaneIn, the snap
                    // centre height is used instead.
                    Vector3 pivot = new Vector3(cb.center.x, t.Snap && t.S.size.y < DoorLaneIn ? t.S.center.y : cb.max.y, cb.center.z);
                    Vector3 at = T.TransformPoint(l) - T.rotation * Vector3.Scale(pivot, scale);
                    var n = Object.Instantiate(t.Go, T);
                    n.transform.SetPositionAndRotation(at, T.rotation);
                    n.transform.localScale = scale;
                    n.SetActive(true);
                    Built++;
                }
        }

        // A stone skirt around the base, from floor level down past where the ground
        // falls away beneath the building.
        private static void Plinth(Transform T, float w, float d, float depth)
        {
            Material m = MainMaterial(Tpl("stone_wall_1x1", "stone_floor_2x2"));
            if (m == null) return;
            // The top sits at floor level (0.12). The skirt reaches DoorLaneIn below the given
            // depth and stands 0.05 outside the wall line. With depth 0 it still closes the floor
            // edge.
            float top = 0.12f, bottom = -depth - DoorLaneIn, e = w / 2f + 0.05f, dd = d / 2f + 0.05f;
            var v = new System.Collections.Generic.List<Vector3>(); var uv = new System.Collections.Generic.List<Vector2>();
            var tri = new System.Collections.Generic.List<int>();
            Vector3[] corners = { new Vector3(-e, 0, -dd), new Vector3(e, 0, -dd), new Vector3(e, 0, dd), new Vector3(-e, 0, dd) };
            for (int s = 0; s < 4; s++)
            {
                Vector3 a = corners[s], bb = corners[(s + 1) % 4];
                float len = (bb - a).magnitude;
                int k = v.Count;
                v.Add(new Vector3(a.x, bottom, a.z)); v.Add(new Vector3(bb.x, bottom, bb.z));
                v.Add(new Vector3(bb.x, top, bb.z)); v.Add(new Vector3(a.x, top, a.z));
                uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(len / 2, 0));
                uv.Add(new Vector2(len / 2, (top - bottom) / 2)); uv.Add(new Vector2(0, (top - bottom) / 2));
                // Each side is one quad with a single winding, so it renders from one side only.
                // UVs repeat the texture every 2 m.
                tri.AddRange(new[] { k, k + 2, k + 1, k, k + 3, k + 2 });
            }
            var mesh = new Mesh { name = "realm_plinth" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("plinth");
            go.transform.SetParent(T, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            Built++;
        }

        private static void House(Transform T, float w, float d, float wallH, RKit kit, bool burnt, RealmRng rng, string module)
        {
            RealmTpl wall = Tpl(kit.Wall, "woodwall"), floor = Tpl(kit.Floor, "wood_floor");
            float ws = wall == null ? 2f : Mathf.Max(1f, wall.G.size.x, wall.G.size.z);
            wallH = Mathf.Max(wallH, 2.6f);
            // Eaves high enough for what stands under them.
            if (module == "smithy")
            foreach (RealmTpl rr in new[] { Tpl("forge"), Tpl("smelter") })
                if (rr != null)
                {
                    // A smithy's walls clear the taller of the forge and smelter by 0.6 m.
                    wallH = Mathf.Max(wallH, rr.B.size.y + 0.6f);
                }
            // A whole number of wall pieces along each side — the wall decides, and only
            // then is the body fitted to it.
            w = Mathf.Max(ws * 2f, Mathf.Round(w / ws) * ws);
            d = Mathf.Max(ws * 2f, Mathf.Round(d / ws) * ws);

            // Timber floor throughout; the plinth closes the base.
            Floor(T, w, d, floor, 0.12f, burnt ? 0.5f : 1f, rng);
            if (!burnt)
                Plinth(T, w, d, s_plinth);
            Vector3[] c = {
                new Vector3(-w / 2, 0, -d / 2), new Vector3(w / 2, 0, -d / 2),
                new Vector3(w / 2, 0, d / 2), new Vector3(-w / 2, 0, d / 2)
            };
            // A burnt house keeps under half of its wall pieces, at half height.
            float keep = burnt ? 0.45f : 1f;
            // Only the walls drop to half height when burnt. The corner poles below still use the
            // full wallH.
            float eaves = burnt ? wallH * 0.5f : wallH;
            // The doorway: wall stops before, beam lintel across, door swinging.
            // Between the gap and each corner is an equal run of wall.
            int n = Mathf.Max(1, Mathf.RoundToInt(w / ws));
            if (n >= 2)
            {
                // The gap is one piece wide, centred on x = 0, so the runs either side are equal.
                // Example: ws 2 gives half = 1 and a 2 m opening; wider pieces are capped at 2.2
                // m.
                float half = Mathf.Min(w / n / 2f, 1.1f);   // half the door gap, at most 1.1 m
                WallLine(T, wall, c[0], new Vector3(-half, 0, -d / 2), eaves, keep, rng);
                WallLine(T, wall, new Vector3(half, 0, -d / 2), c[1], eaves, keep, rng);
                // An angled beam can't span a doorway, so the lintel falls back to a
                // straight one, laid along the opening and stepped across it.
                string beamSrc = kit.Beam != null && (kit.Beam.Contains("_26") || kit.Beam.Contains("_45"))
                    ? "wood_beam" : kit.Beam;
                RealmTpl beam = Tpl(beamSrc, "wood_beam");
                if (beam != null && !burnt)
                {
                    Bounds bb = beam.B;
                    bool along = bb.size.x >= bb.size.z;
                    float ln = Mathf.Max(DoorLaneIn, along ? bb.size.x : bb.size.z);
                    int pieces = Mathf.Max(1, Mathf.RoundToInt(2 * half / ln));
                    float step = 2 * half / pieces;
                    // Each lintel piece is squashed to DoorLaneIn tall and set with its base
                    // DoorLaneIn under the eaves.
                    float squashW = DoorLaneIn / Mathf.Max(0.05f, bb.size.y);
                    for (int k = 0; k < pieces; k++)
                    {
                        Vector3 lp = new Vector3(-half + (k + 0.5f) * step, eaves - DoorLaneIn, -d / 2);
                        var inst = PlaceBase(beam, T.TransformPoint(lp), T.rotation * Quaternion.Euler(0f, along ? 0f : 90f, 0f),
                            new Vector3(along ? step / ln : 1f, squashW, along ? 1f : step / ln), T);
                        // Destroy takes effect at the end of the frame, so these colliders still
                        // exist for the rest of this build.
                        foreach (var bcol in inst.GetComponentsInChildren<Collider>(true)) Object.Destroy(bcol);
                    }
                }
                if (!burnt)
                {
                    // A failing door is logged and the house is finished without one.
                    try
                    {
                        FefDoor.Place(T, half, d, eaves);
                    }
                    catch (System.Exception ex)
                    {
                        Jotunn.Logger.LogWarning("Realm Forge: door: " + ex.Message);
                    }
                }
                // A door raised above the ground outside gets a stone step down to it.
                if (s_doorStep > 0.25f && !burnt)
                {
                    RealmTpl stoneStep = Tpl("stone_floor_2x2", "stone_floor");
                    if (stoneStep != null)
                    {
                        var stepT = new GameObject("step").transform;
                        stepT.SetParent(T, false);
                        stepT.localPosition = new Vector3(0f, 0f, -d / 2 - 0.8f);
                        // The step is 1.2 deep, as wide as the gap, and centred 0.8 in front of
                        // the wall. It sits halfway down the drop: 0.62 puts its top at 0.12 −
                        // 0.31 = −0.19.
                        Floor(stepT, 2f * half, 1.2f, stoneStep, 0.12f - s_doorStep / 2f, 1f, null);
                    }
                }
            }
            WallLine(T, wall, c[1], c[2], eaves, keep, rng);
            WallLine(T, wall, c[2], c[3], eaves, keep, rng);
            WallLine(T, wall, c[3], c[0], eaves, keep, rng);
            RealmTpl pole = Tpl(kit.Pole, "wood_pole");
            if (pole != null)
                foreach (Vector3 cp in c)
                {
                    PlaceBase(pole, T.TransformPoint(cp), T.rotation,
                        new Vector3(1f, wallH / Mathf.Max(0.5f, pole.B.size.y), 1f), T);
                }

            if (!burnt)
            {
                // Temple and hall get a steeper roof; the roof is lowered by its slope
                // over the wall's thickness so it rests on the wall top.
                float pitch = module == "temple" || module == "hall" ? 40f : 33f;
                // The roof overhangs 0.3 m on every side.
                Roof(T, w + 0.6f, d + 0.6f, wallH - DoorLaneIn * Mathf.Tan(pitch * Mathf.Deg2Rad) + 0.02f, kit, pitch);
            }
            // Interiors under the eaves, on the same closed shell.
            FefRealmDecor.Ceil = eaves;
            try
            {
                FefRealmDecor.Interior(T, w, d, module, Current, rng, burnt);
            }
            finally
            {
                // Restored even if Interior throws, so later interiors are not capped by this
                // house's eaves.
                FefRealmDecor.Ceil = 99f;
            }
            // Houses standing on the ground get a yard.
            if (!burnt && (module == "house" || module == "house_large")
                && Current?.Site?.Layout != "stilts"
                && !(CurInst != null && CurStruct != null && OnStilts(CurInst, CurStruct)))
                FefRealmDecor.Yard(T, w, d, rng);
        }

        // A true triangular gable roof in two halves, over overhanging eaves.
        // Material/UVs from the kit's roof piece, with a collider so it is climbable.
        public static void Roof(Transform T, float w, float d, float wallTop, RKit kit, float pitch)
        {
            RealmTpl roof = Tpl(kit.Roof, "wood_roof");
            RealmTpl gableT = Tpl(kit.Wall, "woodwall");
            Material m = MainMaterial(roof);
            Material gableMat = MainMaterial(gableT) ?? m;
            // Without a roof material nothing is built: no slopes, gables or ridge.
            if (m == null) return;
            // Span across the shorter axis; the ridge runs along the longer.
            bool alongZ = d >= w;
            float span = alongZ ? w : d, len = alongZ ? d : w;
            // Example: span 6 at 33° gives rise ≈ 3 × 0.649 = 1.95 and slope length ≈ √(9 + 3.8) ≈
            // 3.58.
            float rise = span / 2 * Mathf.Tan(pitch * Mathf.Deg2Rad);
            var v = new System.Collections.Generic.List<Vector3>();
            var uv = new System.Collections.Generic.List<Vector2>();
            var tri = new System.Collections.Generic.List<int>();
            void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float uMax, float vMax)
            {
                // Every quad is emitted twice with opposite winding, so the slopes render from
                // inside and outside.
                for (int k = 0; k < 2; k++)
                {
                    int q = v.Count;
                    v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
                    uv.Add(new Vector2(0, 0)); uv.Add(new Vector2(uMax, 0));
                    uv.Add(new Vector2(uMax, vMax)); uv.Add(new Vector2(0, vMax));
                    if (k == 0) tri.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
                    else tri.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                }
            }
            // Local (across, along, height) → world-local position on the right axes.
            Vector3 P(float a, float along, float bt)
                => alongZ ? new Vector3(a, bt, along) : new Vector3(along, bt, a);
            // Roof surface spans from each eave to the ridge.
            float surf = Mathf.Sqrt(span * span / 4 + rise * rise);
            float ew = span / 2, el = len / 2;
            float ridgeAcross = wallTop + rise;
            // Left slope and right slope.
            Quad(P(-ew, -el, wallTop), P(-ew, el, wallTop), P(0, el, ridgeAcross), P(0, -el, ridgeAcross), len / 2, surf / 2);
            Quad(P(ew, el, wallTop), P(ew, -el, wallTop), P(0, -el, ridgeAcross), P(0, el, ridgeAcross), len / 2, surf / 2);
            var mesh = new Mesh { name = "realm_roof" };
            mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            var go = new GameObject("roof");
            go.transform.SetParent(T, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = m;
            go.layer = LayerMask.NameToLayer("static_solid");
            go.AddComponent<MeshCollider>().sharedMesh = mesh;

            // ---- gable ends ----
            // Five-sided ends in the wall material, closing the space under each slope.
            var gv = new System.Collections.Generic.List<Vector3>();
            var gu = new System.Collections.Generic.List<Vector2>();
            var gtri = new System.Collections.Generic.List<int>();
            // Set INSIDE the wall line, so the outline meets the wall top on its inner face.
            float tilt = Mathf.Tan(pitch * Mathf.Deg2Rad);
            // At DoorLaneIn in from the eave, the slope has risen DoorLaneIn·tilt. The 0.03 keeps
            // the gable just under the roof surface.
            float gableWallTop = wallTop + DoorLaneIn * tilt - 0.03f;
            float inset = ew - DoorLaneIn;
            // Sunk below the wall top, so the gable's bottom edge is not coplanar with it.
            float gableSunk = wallTop - 0.4f;
            // The gables stand DoorLaneIn inside each end of the roof, not at its overhanging
            // edge.
            foreach (float sgn in new[] { -el + DoorLaneIn, el - DoorLaneIn })
            {
                for (int k = 0; k < 2; k++)
                {
                    int q = gv.Count;
                    gv.Add(P(-inset, sgn, gableSunk)); gv.Add(P(inset, sgn, gableSunk));
                    gv.Add(P(inset, sgn, gableWallTop)); gv.Add(P(0, sgn, ridgeAcross - 0.03f));
                    gv.Add(P(-inset, sgn, gableWallTop));
                    gu.Add(new Vector2(0, 0)); gu.Add(new Vector2(span / 2, 0));
                    gu.Add(new Vector2(span / 2, (gableWallTop - gableSunk) / 2));
                    gu.Add(new Vector2(span / 4, (ridgeAcross - gableSunk) / 2));
                    gu.Add(new Vector2(0, (gableWallTop - gableSunk) / 2));
                    if (k == 0) gtri.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3, q, q + 3, q + 4 });
                    else gtri.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2, q, q + 4, q + 3 });
                }
            }
            var gmesh = new Mesh { name = "realm_gable" };
            gmesh.SetVertices(gv); gmesh.SetUVs(0, gu); gmesh.SetTriangles(gtri, 0);
            gmesh.RecalculateNormals();
            var gable = new GameObject("gables");
            gable.transform.SetParent(T, false);
            gable.AddComponent<MeshFilter>().sharedMesh = gmesh;
            gable.AddComponent<MeshRenderer>().sharedMaterial = gableMat;

            // ---- ridge cap ----
            // A timber along the crown — the two slope planes otherwise just meet nose
            // to nose. Coloured by the kit's beam piece.
            {
                var rv = new System.Collections.Generic.List<Vector3>();
                var ru = new System.Collections.Generic.List<Vector2>();
                var rtri = new System.Collections.Generic.List<int>();
                // The cap runs a little past each gable end.
                float wallBase = SettleRigidDrop;
                // Each cap wing is SettleRigidDrop wide down the slope, split into its across and
                // down parts by the pitch.
                float drop = wallBase * Mathf.Sin(pitch * Mathf.Deg2Rad);
                float half = wallBase * Mathf.Cos(pitch * Mathf.Deg2Rad);
                float lift = 0.05f;
                // Two sloped faces along the ridge, and a face at each end.
                foreach (float s2 in new[] { -1f, 1f })
                {
                    for (int k = 0; k < 2; k++)
                    {
                        int q = rv.Count;
                        // The cap runs 0.05 past each roof end and floats 0.05 above the ridge.
                        rv.Add(P(0, -el - 0.05f, ridgeAcross + lift));
                        rv.Add(P(0, el + 0.05f, ridgeAcross + lift));
                        rv.Add(P(s2 * half, el + 0.05f, ridgeAcross + lift - drop));
                        rv.Add(P(s2 * half, -el - 0.05f, ridgeAcross + lift - drop));
                        ru.Add(new Vector2(0, 0)); ru.Add(new Vector2(len / 2, 0));
                        ru.Add(new Vector2(len / 2, 0.2f)); ru.Add(new Vector2(0, 0.2f));
                        if (k == 0) rtri.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                        else rtri.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
                    }
                }
                foreach (float e2 in new[] { -el - 0.05f, el + 0.05f })
                {
                    for (int k = 0; k < 2; k++)
                    {
                        int q = rv.Count;
                        rv.Add(P(-half, e2, ridgeAcross + lift - drop));
                        rv.Add(P(half, e2, ridgeAcross + lift - drop));
                        rv.Add(P(0, e2, ridgeAcross + lift));
                        // The end faces reach 0.12 under the ridge line to close the gap beneath
                        // the cap.
                        rv.Add(P(0, e2, ridgeAcross - 0.12f));
                        ru.Add(new Vector2(0, 0)); ru.Add(new Vector2(DoorLaneIn, 0));
                        ru.Add(new Vector2(0.15f, 0.1f)); ru.Add(new Vector2(0.15f, 0));
                        if (k == 0) rtri.AddRange(new[] { q, q + 2, q + 1, q, q + 3, q + 2 });
                        else rtri.AddRange(new[] { q, q + 1, q + 2, q, q + 2, q + 3 });
                    }
                }
                var rmesh = new Mesh { name = "realm_ridge" };
                rmesh.SetVertices(rv); rmesh.SetUVs(0, ru); rmesh.SetTriangles(rtri, 0);
                rmesh.RecalculateNormals(); rmesh.RecalculateBounds();
                var ridge = new GameObject("ridge");
                ridge.transform.SetParent(T, false);
                ridge.AddComponent<MeshFilter>().sharedMesh = rmesh;
                // The cap's material is looked up in order from the kit's beam and ridge pieces;
                // if none is found, it falls back to the roof material.
                ridge.AddComponent<MeshRenderer>().sharedMaterial = MainMaterial(Tpl(kit.Beam, "wood_beam", kit.Ridge, "wood_roof_top")) ?? m;
                // Counts the slopes, gables and ridge as three.
                Built += 3;
            }
        }
    }
}
