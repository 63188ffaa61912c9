/*
 * Composes small structures under a parent transform by placing kit templates in its local frame
 * through WallLine, Floor, Roof and PlaceBase. Wall, pole and pillar heights come from dividing a
 * target height by the template's bounds height. Several composers read the instance terrain as
 * Anchor.y plus Ground of the offset from Anchor, which seats legs, stalls, arches and wall
 * segments on the ground. Market and Mound read the shared CurInst and keep their local heights
 * when it is null. WallRun clears the shared WallOwner before laying its segments. Burnt variants
 * are shorter and leave out upper floors, parapets and torches.
 */
using System;
using UnityEngine;


namespace FairyRace
{
    /// <summary>
    /// Structural archetype composers: each turns kit templates into a small structure on the realm's local graph
    /// (tower/gatehouse, tent/wreck/dock/stilts/boardwalk, well/market, stone ring/monolith, mound/cave, bridge/wall runs).
    /// </summary>
    public static partial class FefRealmBuild
    {
        private static void Tower(Transform T, float w, float h, RKit kit, bool burnt, bool stone, bool door = false)
        {
            RealmTpl wall = Tpl(stone ? "stone_wall_2x1" : kit.Wall, kit.Wall, "woodwall");
            // The grid step is the larger horizontal extent of the wall template's G bounds, at
            // least 1. It is 2 when no template is found.
            float step = wall != null ? Mathf.Max(1f, Mathf.Max(wall.G.size.x, wall.G.size.z)) : 2f;
            // Snaps the width to a whole number of steps, with at least two steps per side. For
            // example, step 2 and w 5.4 give Round(2.7) = 3, so the width becomes 6.
            w = Mathf.Max(step * 2f, Mathf.Round(w / step) * step);
            if (burnt) h *= 0.55f;
            Vector3[] c = { new Vector3(-w / 2f, 0f, -w / 2f), new Vector3(w / 2f, 0f, -w / 2f), new Vector3(w / 2f, 0f, w / 2f), new Vector3(-w / 2f, 0f, w / 2f) };
            // With a door, side 0 (the -z face from c[0] to c[1]) is skipped here and rebuilt with
            // a gap below. Each side gets an rng keyed by T.name and its index, so a tower with
            // the same name repeats its variation.
            for (int i = door ? 1 : 0; i < 4; i++) WallLine(T, wall, c[i], c[(i + 1) % 4], h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t" + i), false);
            if (door)
            {
                // Two jamb runs flanking a centred doorway, and a lintel run above it.
                float da = Mathf.Max(1f, step * 0.5f);
                // The doorway spans -da..da on the -z face, so it is at least 2 wide.
                WallLine(T, wall, c[0], new Vector3(-da, 0f, -w / 2f), h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t0a"), false);
                WallLine(T, wall, new Vector3(da, 0f, -w / 2f), c[1], h, burnt ? 0.6f : 1f, new RealmRng(T.name, "t0b"), false);
                float llY = Mathf.Max(0.5f, wall != null ? wall.G.size.y : 1f);
                // The lintel starts at the smallest whole multiple of the wall height that is at
                // or above 2.5. For example, llY 1 gives 3, and llY 2 gives Ceil(1.25) × 2 = 4.
                float lvY = llY * Mathf.Ceil(2.5f / llY);
                // The lintel fills from lvY up to the tower top, and it is never less than 0.5
                // tall.
                WallLine(T, wall, new Vector3(-da, lvY, -w / 2f), new Vector3(da, lvY, -w / 2f), Mathf.Max(0.5f, h - lvY), burnt ? 0.6f : 1f, new RealmRng(T.name, "t0c"), false);
            }
            // The ground floor is laid whether or not the tower is burnt.
            Floor(T, w, w, Tpl("stone_floor_2x2", kit.Floor), 0.1f);
            if (!burnt)
            {
                // Top floor, a parapet along its rim and a torch in the middle.
                Floor(T, w, w, Tpl(stone ? "stone_floor_2x2" : kit.Floor, kit.Floor), h);
                RealmTpl fence = Tpl("stone_wall_1x1", kit.Fence, "wood_fence");
                // Parapet runs sit on the top floor at height h. Each run is 1 tall.
                for (int i = 0; i < 4; i++) WallLine(T, fence, c[i] + Vector3.up * h, c[(i + 1) % 4] + Vector3.up * h, 1f, 0.75f, new RealmRng(T.name, "b" + i), false);
                RealmTpl torch = Tpl(stone ? "piece_groundtorch" : "piece_groundtorch_wood", "piece_groundtorch_wood", "piece_groundtorch");
                // The torch sits 0.02 below h, so it rests on the top floor.
                if (torch != null) PlaceBase(torch, T.TransformPoint(new Vector3(0f, h - 0.02f, 0f)), T.rotation, Vector3.one, T);
            }
        }

        private static void Gatehouse(Transform T, float w, float d, RKit kit, bool burnt)
        {
            RealmTpl wall = Tpl("stone_wall_2x1", kit.Wall);
            // Two side walls with short returns at each end leave the central passage open; a lintel and a roof span it unless burnt.
            float gh = burnt ? 4f : 7f;
            foreach (float sx in new[] { -1f, 1f })
            {
                // ja and jb are the front (-z) and back (+z) ends of the side wall at x = sx·w/2.
                Vector3 ja = new Vector3(sx * w / 2f, 0f, -d / 2f), jb = new Vector3(sx * w / 2f, 0f, d / 2f);
                WallLine(T, wall, ja, jb, gh);
                // The returns point inward (-sx) by w·DoorLaneIn, which narrows the passage
                // without closing it.
                WallLine(T, wall, ja, ja + new Vector3(-sx * w * DoorLaneIn, 0f, 0f), gh);
                WallLine(T, wall, jb, jb + new Vector3(-sx * w * DoorLaneIn, 0f, 0f), gh);
            }
            if (!burnt)
            {
                // Front and back lintels fill the top 2 units (gh-2..gh) across the full width.
                // The roof floor then caps them at gh.
                WallLine(T, wall, new Vector3(-w / 2f, gh - 2f, -d / 2f), new Vector3(w / 2f, gh - 2f, -d / 2f), 2f);
                WallLine(T, wall, new Vector3(-w / 2f, gh - 2f, d / 2f), new Vector3(w / 2f, gh - 2f, d / 2f), 2f);
                Floor(T, w, d, Tpl("stone_floor_2x2", kit.Floor), gh);
                RealmTpl torch = Tpl("piece_walltorch", "piece_groundtorch_wood");
                // One torch goes on each side, 0.6 in from the outer wall and just in front of the
                // -z face. Each is turned 180° about Y.
                if (torch != null) foreach (float sx in new[] { -1f, 1f }) PlaceBase(torch, T.TransformPoint(new Vector3(sx * (w / 2f - 0.6f), 2.2f, -d / 2f - DoorLaneIn)), T.rotation * Quaternion.Euler(0, 180, 0), Vector3.one, T);
            }
        }

        internal static void Tent(Transform T, float w, float d)
        {
            // Always uses the "wood" kit, whatever kit the caller is using.
            RKit k = FefRealmData.Kits["wood"];
            RealmTpl pole = Tpl(k.Pole, "wood_pole");
            if (pole != null)
            {
                // Two poles stand on the centre line, inset DoorLaneIn from each end along z.
                // Their Y scale brings them to 2.2 tall, and the 0.5 floor on the divisor guards
                // against tiny bounds.
                foreach (float z in new[] { -d / 2f + DoorLaneIn, d / 2f - DoorLaneIn })
                    PlaceBase(pole, T.TransformPoint(new Vector3(0f, 0f, z)), T.rotation, new Vector3(1f, 2.2f / Mathf.Max(0.5f, pole.B.size.y), 1f), T);
            }
            Roof(T, w, d, 0.2f, k, 48f);
        }

        private static void Wreck(Transform T, Vector3 centre, Quaternion rot, float w, float d, RealmRng rng)
        {
            // A depth over 12 prefers the first, larger-listed hull template. If no candidate
            // resolves, nothing is placed.
            RealmTpl hull = Tpl(d > 12f ? "VikingShip" : "Karve", "Karve", "Raft");
            if (hull == null) return;
            // The hull sinks partly into the ground and lists to one side.
            PlaceBase(hull, centre + Vector3.down * StepStructMargin, rot * Quaternion.Euler((float)rng.Range(-8.0, 8.0), 0f, (float)rng.Range(12.0, 28.0)), Vector3.one, T);
        }

        private static void Dock(Instance inst, Transform T, Vector3 centre, Quaternion rot, float w, float d, RKit kit)
        {
            Floor(T, w, d, Tpl(kit.Floor, "wood_floor"), 0f);
            RealmTpl pole = Tpl(kit.Pole, "wood_pole");
            if (pole == null) return;
            // Each leg runs from the deck edge down to just below the ground under it.
            for (float z = -d / 2f; z <= d / 2f + 0.1f; z += 4f)
                foreach (float x in new[] { -w / 2f, w / 2f })
                {
                    Vector3 gp = T.TransformPoint(new Vector3(x, 0, z));
                    // World ground height under this deck edge.
                    float groundY = inst.Anchor.y + inst.Ground(gp.x - inst.Anchor.x, gp.z - inst.Anchor.z);
                    // The leg length reaches from the deck down to DoorLaneIn below ground, and it
                    // is at least 1.
                    float span = Mathf.Max(1f, gp.y - groundY + DoorLaneIn);
                    // The pole base goes at the buried foot, with its Y scale set so its height
                    // equals span.
                    PlaceBase(pole, new Vector3(gp.x, groundY - DoorLaneIn, gp.z), T.rotation, new Vector3(1f, span / Mathf.Max(0.5f, pole.B.size.y), 1f), T);
                }
        }

        private static void Stilts(Transform T, float w, float d, float hgt, RKit kit)
        {
            RealmTpl pole = Tpl(kit.Pole, "wood_pole");
            // Platforms lower than 0.4 get no stilts.
            if (pole == null || hgt < 0.4f) return;
            foreach (Vector3 cn in new[] { new Vector3(-w / 2f, 0f, -d / 2f), new Vector3(w / 2f, 0f, -d / 2f), new Vector3(w / 2f, 0f, d / 2f), new Vector3(-w / 2f, 0f, d / 2f) })
                PlaceBase(pole, T.TransformPoint(cn) + Vector3.down * (hgt + DoorLaneIn), T.rotation, new Vector3(1f, (hgt + 0.4f) / Mathf.Max(0.5f, pole.B.size.y), 1f), T);
        }

        private static void Boardwalk(Instance inst, double[] a, double[] b, RKit kit, Transform parent)
        {
            RealmTpl deck = Tpl(kit.Floor, "wood_floor");
            if (deck == null) return;
            // a and b are x/z pairs given relative to the instance anchor.
            Vector3 pa = new Vector3((float)a[0], 0f, (float)a[1]), pb = new Vector3((float)b[0], 0f, (float)b[1]);
            // Segments shorter than 1 are dropped, which also keeps LookRotation away from a zero
            // vector.
            Vector3 dd = pb - pa; float span = dd.magnitude; if (span < 1f) return;
            GameObject ramp = new GameObject("boardwalk");
            ramp.transform.SetParent(parent, false);
            Vector3 cn = (pa + pb) / 2f;
            // A 2 m wide deck along the segment, held 1.4 m above the water.
            ramp.transform.SetPositionAndRotation(inst.Anchor + cn + Vector3.up * (inst.WaterY + 1.4f), Quaternion.LookRotation(dd.normalized));
            // LookRotation turns the ramp's local z along the segment, so Floor's depth argument
            // covers its length.
            Floor(ramp.transform, 2f, span, deck, 0f);
        }

        internal static void Well(Transform T, RKit kit)
        {
            // Low curb around the shaft, two posts and a crossbeam over it.
            RealmTpl stone = Tpl("stone_wall_1x1", kit.Fence);
            // The curb is a 2×2 square centred on the shaft.
            Vector3[] corners = { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1) };
            for (int i = 0; i < 4; i++) WallLine(T, stone, corners[i], corners[(i + 1) % 4], 1f);
            RealmTpl pole = Tpl(kit.Pole, "wood_pole");
            if (pole != null)
                foreach (float x in new[] { -1f, 1f })
                    PlaceBase(pole, T.TransformPoint(new Vector3(x, 0f, 0f)), T.rotation, new Vector3(1f, DoorLaneOut / Mathf.Max(0.5f, pole.B.size.y), 1f), T);
            // The crossbeam spans 2.4 at height 2.3, overhanging the posts by 0.2 on each side.
            WallLine(T, Tpl(kit.Beam, "wood_beam"), new Vector3(-1.2f, 2.3f, 0f), new Vector3(1.2f, 2.3f, 0f), 0.3f);
        }

        private static void Market(Transform T, float w, float d, RKit kit, RealmRng rng)
        {
            RealmTpl table = Tpl("piece_table", "piece_workbench");
            int n = 4;
            for (int i = 0; i < n; i++)
            {
                // Four stalls at 0°, 90°, 180° and 270° sit on an ellipse with radii w·DoorLaneIn
                // and d·DoorLaneIn. For example, i = 1 gives a = π/2, which puts the stall at (0,
                // 0, d·DoorLaneIn).
                float a = i * Mathf.PI * 2f / n;
                Vector3 cp = new Vector3(Mathf.Cos(a) * w * DoorLaneIn, 0f, Mathf.Sin(a) * d * DoorLaneIn);
                GameObject stall = new GameObject("stall");
                stall.transform.SetParent(T, false);
                stall.transform.localPosition = cp;
                // A yaw of 90° − a makes the stall's forward (cos a, sin a), so each stall faces
                // away from the market centre.
                stall.transform.localRotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg + 90f, 0f);
                if (CurInst != null)
                {
                    Vector3 lp = stall.transform.position;
                    // Drops the stall onto the terrain, so the table placed next uses the snapped
                    // position.
                    stall.transform.position = new Vector3(lp.x, CurInst.Anchor.y + CurInst.Ground(lp.x - CurInst.Anchor.x, lp.z - CurInst.Anchor.z), lp.z);
                }
                // Each stall is a small tent with a table under it.
                Tent(stall.transform, 3f, DoorLaneOut);
                if (table != null) PlaceBase(table, stall.transform.position, stall.transform.rotation, Vector3.one, stall.transform);
                // The table handed to the decor may be null when neither table template resolved.
                FefRealmDecor.Stall(stall.transform, table, rng);
            }
        }

        private static void StoneRing(Transform T, float w, RealmRng rng)
        {
            RealmTpl pillar = Tpl("stone_pillar", "HeathRockPillar", "rock1_mountain");
            if (pillar == null) return;
            for (int i = 0; i < 8; i++)
            {
                // Eight pillars at 45° steps sit on a circle of radius w / DoorLaneOut. Each has a
                // random yaw and is scaled to 3.2 tall and 1.4 wide.
                float a = i * Mathf.PI / 4f;
                Vector3 cp = new Vector3(Mathf.Cos(a) * w / DoorLaneOut, 0f, Mathf.Sin(a) * w / DoorLaneOut);
                PlaceBase(pillar, T.TransformPoint(cp), T.rotation * Quaternion.Euler(0f, (float)rng.Range(0.0, 360.0), 0f), new Vector3(1.4f, 3.2f / Mathf.Max(0.5f, pillar.B.size.y), 1.4f), T);
            }
        }

        private static void Monolith(Transform T, string label, RealmRng rng)
        {
            RealmTpl stack = Tpl("stone_pillar", "HeathRockPillar", "rock1_mountain");
            if (stack == null) return;
            string lc = label.ToLowerInvariant();
            // Labels containing "altar" or "fallen" lay the stone nearly flat instead of standing
            // it upright.
            bool topple = lc.Contains("altar") || lc.Contains("fallen");
            // Y scale for a 5–7 tall stone. The toppled case uses 60% of it.
            float inH = (float)rng.Range(5.0, 7.0) / Mathf.Max(0.5f, stack.B.size.y);
            if (topple)
                PlaceBase(stack, T.TransformPoint(Vector3.zero), T.rotation * Quaternion.Euler(85f, 0f, 0f), new Vector3(DoorLaneOut, inH * 0.6f, 1.6f), T);
            else
                PlaceBase(stack, T.TransformPoint(Vector3.zero), T.rotation * Quaternion.Euler(0f, (float)rng.Range(0.0, 360.0), (float)rng.Range(-4.0, 4.0)), new Vector3(2.2f, inH, 2f), T);
        }

        private static void Mound(Transform T, float w, float d)
        {
            RealmTpl arch = Tpl("stone_arch", "stone_wall_2x1");
            if (arch != null)
            {
                // The arch goes at the front edge (-d/2) of the mound.
                Vector3 lp = T.TransformPoint(new Vector3(0f, 0f, -d / 2f));   // entrance seated on the ground under it
                if (CurInst != null) lp.y = CurInst.Anchor.y + CurInst.Ground(lp.x - CurInst.Anchor.x, lp.z - CurInst.Anchor.z);
                PlaceBase(arch, lp, T.rotation, Vector3.one, T);
            }
            RealmTpl hump = Tpl("rock1_mountain", "Rock_3");
            // The hump is stretched to the w×d footprint. Its Y scale is capped at 0.6 and at 2.5
            // / height; for example, a bounds height of 5 gives 0.5.
            if (hump != null) PlaceBase(hump, T.TransformPoint(Vector3.zero), T.rotation, new Vector3(w / Mathf.Max(1f, hump.B.size.x), Mathf.Min(0.6f, 2.5f / Mathf.Max(0.5f, hump.B.size.y)), d / Mathf.Max(1f, hump.B.size.z)), T);
        }

        private static void Cave(Transform T, float w, float d)
        {
            RealmTpl rock = Tpl("Rock_4", "Rock_3", "rock4_forest");
            if (rock == null) return;
            // Scales the rock so its larger of height and width becomes 6. For example, a size y
            // of 3 and x of 4 give 1.5.
            float scl = 6f / Mathf.Max(1f, Mathf.Max(rock.B.size.y, rock.B.size.x));
            // The side rocks sit at ±0.42·w and are sunk 0.8 into the ground.
            foreach (float sx in new[] { -1f, 1f }) PlaceBase(rock, T.TransformPoint(new Vector3(sx * w * 0.42f, -0.8f, 0f)), T.rotation, Vector3.one * scl, T);
            // The cap rock rises to about the top of the sunk side rocks, less SettleRigidDrop,
            // and no lower than 1.5.
            float over = Mathf.Max(1.5f, rock.B.size.y * scl - 0.8f - SettleRigidDrop);
            PlaceBase(rock, T.TransformPoint(new Vector3(0f, over, 1.8f)), T.rotation * Quaternion.Euler(0f, 90f, 0f), new Vector3(scl * 1.3f, scl * 0.6f, scl), T);
            // Dark backdrop quad inside the mouth, without a collider.
            GameObject interior = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed at once so the backdrop quad never blocks anything.
            UnityEngine.Object.DestroyImmediate(interior.GetComponent<Collider>());
            interior.transform.SetParent(T, false);
            interior.transform.localPosition = new Vector3(0f, 1.8f, 0.8f);
            interior.transform.localScale = new Vector3(w * 0.45f, 3.6f, 1f);
            Shader std = StandardShader();
            // Without the standard shader, a Sprites/Default material of similar darkness is used.
            Material m = std != null ? new Material(std) { color = new Color(0.015f, 0.012f, 0.01f) } : new Material(Shader.Find("Sprites/Default")) { color = new Color(0.02f, 0.02f, 0.02f) };
            // Zero smoothness keeps the backdrop from showing highlights.
            if (std != null && m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0f);
            interior.GetComponent<MeshRenderer>().sharedMaterial = m;
        }

        private static void Bridge(Instance inst, Transform T, Vector3 centre, Quaternion rot, float w, float d, RKit kit)
        {
            // Raises T to the ground under the centre, offset -d/2 along world z. The ground value
            // is clamped to at least 0.5 above the anchor.
            T.position = new Vector3(T.position.x, inst.Anchor.y + Mathf.Max(inst.Ground(centre.x - inst.Anchor.x, centre.z - inst.Anchor.z - d / 2f), 0.5f), T.position.z);
            Floor(T, w, d, Tpl("stone_floor_2x2", kit.Floor), 0.2f);
            RealmTpl fence = Tpl(kit.Fence, "wood_fence");
            // Rails run along both long sides at x = ±w/2, on top of the 0.2 deck.
            WallLine(T, fence, new Vector3(-w / 2f, 0.2f, -d / 2f), new Vector3(-w / 2f, 0.2f, d / 2f), 1f);
            WallLine(T, fence, new Vector3(w / 2f, 0.2f, -d / 2f), new Vector3(w / 2f, 0.2f, d / 2f), 1f);
        }

        private static void WallRun(Instance inst, RWall w, RKit kit, Transform parent)
        {
            // Cleared before this run's segments are laid.
            WallOwner = null;
            Vector3 a = new Vector3((float)w.A[0], 0f, (float)w.A[1]), b = new Vector3((float)w.B[0], 0f, (float)w.B[1]);
            bool fortLike = inst.Realm.Site.Kind == "castle" || inst.Realm.Site.Kind == "town";
            // Walls taller than 3 use palisade-type templates, with castle and town sites
            // preferring the large stone wall. Lower walls use fences.
            RealmTpl wall = w.H > 3.0 ? Tpl(fortLike ? "stone_wall_4x2" : kit.Palisade, kit.Palisade, "stake_wall", "piece_sharpstakes", kit.Wall) : Tpl(kit.Fence, "wood_fence", kit.Wall);
            // Broken walls always switch to the stone wall template.
            if (w.Broken) wall = Tpl("stone_wall_2x1", kit.Wall);
            Vector3 d = b - a; float len = d.magnitude;
            // Segments are at most 4 long. For example, a length of 10 gives CeilToInt(2.5) = 3
            // segments of about 3.33 each.
            int segs = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
            GameObject g = new GameObject("wall");
            g.transform.SetParent(parent, false);
            // The rng is keyed by the realm seed and the start point to one decimal, so the same
            // wall repeats its variation.
            RealmRng rng = new RealmRng(inst.Realm.Seed, "wall" + w.A[0].ToString("0.0") + w.A[1].ToString("0.0"));
            for (int i = 0; i < segs; i++)
            {
                Vector3 p = a + d * ((float)i / segs), q = a + d * ((float)(i + 1) / segs);
                // Each segment stands on the lower of its two endpoint ground heights.
                float gy = Mathf.Min(inst.Ground(p.x, p.z), inst.Ground(q.x, q.z));
                // Segments crossing a doorway are left out. The clearance adds SettleRigidDrop to
                // half the larger of DoorLaneIn and the template's smaller footprint side.
                if (CrossesDoorway(inst, p, q, SettleRigidDrop + 0.5f * Mathf.Max(DoorLaneIn, wall != null ? Mathf.Min(wall.G.size.x, wall.G.size.z) : 0f), 2.5f)) continue;
                // Local endpoints are turned into world positions by adding the anchor. One rng is
                // shared by all segments, and broken walls pass 0.55 instead of 1.
                WallLine(g.transform, wall, inst.Anchor + p + Vector3.up * gy, inst.Anchor + q + Vector3.up * gy, (float)w.H, w.Broken ? 0.55f : 1f, rng, true);
            }
        }
    }
}
