/*
 * Builds a seeded undercroft beneath a realm instance and runs its once-only encounters. Layout
 * turns a realm's seed and level into a Plan of grid rooms and links. PlanFor recomputes that plan
 * on every call, so Build, GuardPos, Wake and Text agree on room and link indices as long as seed
 * and level stay the same. Build turns the plan into cube geometry, lights and behaviour
 * components, storing the materials and layer that Box reads afterwards. The remaining static
 * methods wake hall foes, spring or disarm trap plates, open the side cache and summarize
 * progress, recording state as per-realm flags through FefRealmPlus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The undercroft beneath a realm: a seeded chain of rooms from the
    /// entrance to the hoard, with a guard room, an optional hidden side
    /// room, trapped corridors, a rune door and waking dead, built with the
    /// realm's tier templates. The layout is pure so headless tests can pin it.
    /// </summary>
    public static class FefUndercroftDungeon
    {
        /// <summary>
        /// Grid pitch between room centres. A room is 14 units wide (2 × 7), so each corridor
        /// crosses an 8-unit gap.
        /// </summary>
        public const float Spacing = 22f;
        /// <summary>
        /// Doorway width. Build uses it for the wall openings and to space the corridor's side
        /// walls, so the two line up.
        /// </summary>
        public const float DoorW = 3.2f;
        public const float DoorH = 3.4f;

        /// <summary>
        /// Running totals of rooms and trap plates built across all Build calls; nothing in this
        /// code resets them.
        /// </summary>
        public static int Rooms;
        public static int Traps;

        /// <summary>
        /// One grid cell of the plan. Index is its position in Plan.Rooms, which is also the number
        /// used in the room's flag and object names.
        /// </summary>
        public class Room
        {
            public int Index;
            public int Gx, Gz;
            public string Kind = "hall";      // entrance, hall, guard, hoard, side
            /// <summary>
            /// Indexed the same way as Dx and Dz: slot d is open when the neighbour at (Gx + Dx[d],
            /// Gz + Dz[d]) is linked, and (d + 2) % 4 is the facing slot on that neighbour.
            /// </summary>
            public readonly bool[] Door = new bool[4]; // N+z E+x S-z W-x
        }
        public class Link
        {
            public int A, B;
            public bool Trap;
        }
        public class Plan
        {
            public List<Room> Rooms = new List<Room>();
            public List<Link> Links = new List<Link>();
            /// <summary>
            /// Room indices of the special rooms; -1 means the layout has none.
            /// </summary>
            public int Guard = -1, Hoard = -1, Side = -1;
        }
        /// <summary>
        /// Grid step for each door slot: 0 = +z, 1 = +x, 2 = -z, 3 = -x.
        /// </summary>
        private static readonly int[] Dx = { 0, 1, 0, -1 };
        private static readonly int[] Dz = { 1, 0, -1, 0 };

        /// <summary>Pure: a level-scaled chain of rooms growing outward from
        /// the entrance to the hoard, with a guard room before it and an
        /// optional side room.</summary>
        public static Plan Layout(string seed, int level)
        {
            // Every layout decision comes from this stream. Changing the order or number of rng
            // calls below changes every existing realm's undercroft.
            var rng = new RealmRng(seed ?? "", "undercroft");
            // Chain length grows by one room every 4 levels. Level 1 gives 4 + 0 = 4 rooms, level
            // 8 gives 6, and level 12 or higher is capped at 7.
            int target = Mathf.Clamp(4 + Mathf.Max(1, level) / 4, 4, 7);
            var plan = new Plan();
            var at = new Dictionary<(int, int), Room>();
            // Registers a room in both the list and the occupancy map; the map is what stops later
            // rooms from overlapping.
            Room add(int gx, int gz) { var r = new Room { Index = plan.Rooms.Count, Gx = gx, Gz = gz }; plan.Rooms.Add(r); at[(gx, gz)] = r; return r; }
            // Callers only pass grid neighbours, so the search always finds the direction from a
            // to b. The link records the earlier room as A, which Build relies on when it spots
            // the guard-to-hoard corridor.
            void link(Room a, Room b, bool trap)
            {
                int d = 0; for (; d < 4; d++) if (a.Gx + Dx[d] == b.Gx && a.Gz + Dz[d] == b.Gz) break;
                a.Door[d] = true; b.Door[(d + 2) % 4] = true;
                plan.Links.Add(new Link { A = a.Index, B = b.Index, Trap = trap });
            }
            var e = add(0, 0);
            e.Kind = "entrance";
            var chain = new List<Room> { e };
            // The first heading is random. The loop below then extends only from the newest room,
            // so the rooms form a single non-branching path.
            int dir = rng.Int(0, 3);
            while (chain.Count < target)
            {
                // Prefer straight growth, else a turn; never back.
                var cands = new List<int> { dir, (dir + 1) % 4, (dir + 3) % 4 };
                // About a third of the time the order is shuffled, so a turn can win over going
                // straight even when straight is free.
                if (rng.Chance(0.35)) cands = rng.Shuffle(cands);
                int pick = -1;
                foreach (int c in cands)
                {
                    // A direction is skipped only when its cell is already taken; the first free
                    // candidate wins.
                    if (at.ContainsKey((e.Gx + Dx[c], e.Gz + Dz[c]))) continue;
                    pick = c; break;
                }
                // The walk stops early only if all three directions are occupied, so the chain can
                // end shorter than target.
                if (pick < 0) break;
                dir = pick;
                var nxt = add(e.Gx + Dx[pick], e.Gz + Dz[pick]);
                link(e, nxt, false);
                chain.Add(nxt);
                e = nxt;
            }
            // Hoard and an optional guard before it.
            if (chain.Count >= 3)
            {
                // With at least 3 rooms the last two become guard and hoard, leaving the entrance
                // and any rooms between as halls. With 4 rooms: entrance, hall, guard, hoard.
                chain[chain.Count - 1].Kind = "hoard";
                chain[chain.Count - 2].Kind = "guard";
                plan.Hoard = chain[chain.Count - 1].Index;
                plan.Guard = chain[chain.Count - 2].Index;
            }
            else
            {
                chain[chain.Count - 1].Kind = "hoard";
                plan.Hoard = chain[chain.Count - 1].Index;
            }
            // One trapped corridor on the main route.
            if (plan.Links.Count > 0) plan.Links[Mathf.Min(1, plan.Links.Count - 1)].Trap = true;
            // Side room off a randomly chosen hall.
            if (level >= 3)
                foreach (var r in chain.Where(r => r.Kind == "hall").OrderBy(r => rng.F()).ToList())
                {
                    // Each hall tries its four faces from a random start. A face qualifies only if
                    // it has no door and its cell is empty; the first hall with such a face gets
                    // the side room.
                    int start = rng.Int(0, 3), pick = -1;
                    for (int i = 0; i < 4 && pick < 0; i++)
                    {
                        int d = (start + i) % 4;
                        if (!r.Door[d] && !at.ContainsKey((r.Gx + Dx[d], r.Gz + Dz[d]))) pick = d;
                    }
                    if (pick < 0) continue;
                    // The side room and its link are appended after the main chain, so they take
                    // the highest room and link indices.
                    var s = add(r.Gx + Dx[pick], r.Gz + Dz[pick]);
                    s.Kind = "side";
                    plan.Side = s.Index;
                    // From level 6 the way to the side room is trapped too.
                    link(r, s, level >= 6);
                    break;
                }
            return plan;
        }

        /// <summary>World centre of a room, given the realm's base centre.</summary>
        public static Vector3 Centre(FefRealmBuild.Instance inst, Room r) => FefUndercroft.RoomCentre(inst) + new Vector3(r.Gx * Spacing, 0f, r.Gz * Spacing);
        /// <summary>
        /// Rebuilt from seed and level on each call, so the plan matches what Build placed without
        /// storing it.
        /// </summary>
        public static Plan PlanFor(FefRealmBuild.Instance inst) => Layout(inst.Realm.Seed, inst.Realm.Level);
        /// <summary>The guardian stands in the guard room, else in the hoard.</summary>
        public static Vector3 GuardPos(FefRealmBuild.Instance inst)
        {
            var plan = PlanFor(inst);
            // Falls back to the hoard when the chain was too short to have a guard room.
            var gr = plan.Guard >= 0 ? plan.Rooms[plan.Guard] : plan.Rooms[plan.Hoard];
            return Centre(inst, gr) + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Set by Build and then read by Box. Any Box called before Build falls back to no material
        /// and the layer value still held here.
        /// </summary>
        private static Material s_mat, s_floor;
        public static Material PlateMat;
        private static int s_solid;

        /// <summary>
        /// Creates a cube under root on the solid layer. When no material is given, it uses the
        /// stone wall material.
        /// </summary>
        private static GameObject Box(Transform root, Vector3 local, Vector3 size, Material m = null, string name = null)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            if (name != null) o.name = name;
            o.transform.SetParent(root, false);
            o.transform.localPosition = local;
            o.transform.localScale = size;
            o.layer = s_solid;
            var mat = m ?? s_mat;
            if (mat != null) o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }
        private static void Lamp(Transform root, Vector3 local, float range = 12f, float intensity = 1.3f)
        {
            var go = new GameObject("undercroft_light");
            go.transform.SetParent(root, false);
            go.transform.localPosition = local;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.55f, 0.25f);
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
        }

        /// <summary>Builds the rooms and corridors under root; the caller guards against rebuilding.</summary>
        public static void Build(FefRealmBuild.Instance inst, Transform root)
        {
            // Each Tpl call lists template names in order of preference. The floor material falls
            // back to the wall material when it cannot be resolved.
            s_mat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_wall_1x1", "stone_floor_2x2"));
            s_floor = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("stone_floor_2x2", "stone_wall_1x1")) ?? s_mat;
            PlateMat = FefRealmBuild.MainMaterial(FefRealmBuild.Tpl("blackmarble_floor", "wood_floor")) ?? s_mat;
            s_solid = LayerMask.NameToLayer("static_solid");
            var plan = PlanFor(inst);
            const float half = 7f;
            const float h = 5f;
            // Full room width; the walls sit at ±half.
            float d = half * 2f;
            int lvl = Mathf.Max(1, inst.Realm.Level);
            foreach (var r in plan.Rooms)
            {
                var rt = new GameObject("uc_room_" + r.Index + "_" + r.Kind).transform;
                rt.SetParent(root, false);
                rt.localPosition = new Vector3(r.Gx * Spacing, 0f, r.Gz * Spacing);
                Box(rt, new Vector3(0f, -0.25f, 0f), new Vector3(d, 0.5f, d), s_floor, null);
                Box(rt, new Vector3(0f, h + 0.25f, 0f), new Vector3(d, 0.5f, d), s_mat, null);
                for (int side = 0; side < 4; side++)
                {
                    // Faces 0 and 2 (±z) run along x and faces 1 and 3 (±x) run along z, matching
                    // the Door slot order. The sign picks which side of the centre the face sits
                    // on.
                    bool alongX = side == 0 || side == 2;
                    float off = side == 0 || side == 1 ? half : -half;
                    // Wall along a face: local coords are transposed for E/W faces.
                    Vector3 Pos(float along, float w) => alongX ? new Vector3(along, w, off) : new Vector3(off, w, along);
                    Vector3 Size(float len, float ab) => alongX ? new Vector3(len, ab, 0.5f) : new Vector3(0.5f, ab, len);
                    if (!r.Door[side])
                    {
                        // A face without a door is one solid wall.
                        Box(rt, Pos(0f, h / 2f), Size(d, h), null, null);
                        continue;
                    }
                    // The doorway to the side room stays hidden behind a
                    // secret wall until it is found.
                    bool secretHere = plan.Side >= 0 && plan.Rooms[plan.Side].Gx == r.Gx + Dx[side] && plan.Rooms[plan.Side].Gz == r.Gz + Dz[side]
                                      && !FefRealmPlus.Has(inst.Key, "uc_secret");
                    Transform parent = rt;
                    if (secretHere)
                    {
                        // While the secret is unfound, the face gets a full solid wall that
                        // carries FefSecretWall. The real doorway pieces go under a separate
                        // object that the wall is given to manage.
                        var wall = Box(rt, Pos(0f, h / 2f), Size(d, h), s_mat, "uc_secret_wall").AddComponent<FefSecretWall>();
                        wall.Key = inst.Key;
                        wall.Level = lvl;
                        // The doorway object sits at the room origin, so Pos and Size give the
                        // same positions under it as under the room.
                        var doorway = new GameObject("uc_secret_doorway").transform;
                        doorway.SetParent(rt, false);
                        wall.Doorway = doorway.gameObject;
                        parent = doorway;
                        FefUndercroftC1.SecretWalls++;
                    }
                    // Each jamb is (14 - 3.2) / 2 = 5.4 wide, centred at ±(1.6 + 2.7) = ±4.3.
                    // Together they cover from 1.6 to 7 on each side. The lintel spans the opening
                    // from DoorH 3.4 up to the 5-unit ceiling.
                    float side2 = (d - DoorW) / 2f;
                    Box(parent, Pos(-(DoorW / 2f + side2 / 2f), h / 2f), Size(side2, h), null, null);
                    Box(parent, Pos(DoorW / 2f + side2 / 2f, h / 2f), Size(side2, h), null, null);
                    Box(parent, Pos(0f, DoorH + (h - DoorH) / 2f), Size(DoorW, h - DoorH), null, null);
                    // The hidden doorway pieces start inactive; only the secret wall is in place
                    // until it is handled.
                    if (secretHere) parent.gameObject.SetActive(false);
                }
                Lamp(rt, new Vector3(-half / 2f, 3.5f, -half / 2f));
                Lamp(rt, new Vector3(half / 2f, 3.5f, half / 2f));
                Furnish(inst, rt, r, lvl);
                Rooms++;
            }
            // Connector corridors.
            for (int li = 0; li < plan.Links.Count; li++)
            {
                var l = plan.Links[li];
                var a = plan.Rooms[l.A];
                var b = plan.Rooms[l.B];
                // The corridor is centred halfway between the two room centres. alongX is true
                // when the rooms share a z row.
                var c = new Vector3((a.Gx + b.Gx) * Spacing / 2f, 0f, (a.Gz + b.Gz) * Spacing / 2f);
                bool alongX = a.Gz == b.Gz;
                Vector3 S(float along, float ah, float across) => alongX ? new Vector3(along, ah, across) : new Vector3(across, ah, along);
                Vector3 P(float across, float at) => alongX ? new Vector3(0f, at, across) : new Vector3(across, at, 0f);
                // The span is the 8-unit gap plus 0.6, so the corridor reaches 0.3 past each
                // room's wall plane and leaves no seam.
                float span = Spacing - d + 0.6f;
                const float cw = 4.2f;
                const float ch = DoorH;
                var rt = new GameObject("uc_corridor_" + l.A + "_" + l.B).transform;
                rt.SetParent(root, false);
                rt.localPosition = c;
                Box(rt, P(0f, -0.25f), S(span, 0.5f, cw), s_floor, null);
                Box(rt, P(0f, ch + 0.25f), S(span, 0.5f, cw), s_mat, null);
                // The side walls are 0.5 thick, centred at ±1.85. Their inner faces stand at ±1.6,
                // the same as the doorway's edges.
                Box(rt, P(DoorW / 2f + 0.25f, ch / 2f), S(span, ch, 0.5f), s_mat, null);
                Box(rt, P(-(DoorW / 2f + 0.25f), ch / 2f), S(span, ch, 0.5f), s_mat, null);
                Lamp(rt, new Vector3(0f, 3f, 0f), 7f, 0.8f);
                // Only the guard-to-hoard corridor gets the rune door, and only until the rune
                // flag is set. A chain without a guard room has no such link.
                if (l.A == plan.Guard && l.B == plan.Hoard && !FefRealmPlus.Has(inst.Key, "uc_rune"))
                {
                    var door = Box(rt, new Vector3(0f, 1.7f, 0f), alongX ? new Vector3(0.6f, 3.4f, 3.4f) : new Vector3(3.4f, 3.4f, 0.6f), PlateMat ?? s_mat, "uc_rune_door");
                    var rd = door.AddComponent<FefRuneDoor>();
                    rd.Key = inst.Key;
                    rd.Seed = inst.Realm.Seed;
                    rd.Level = lvl;
                    // Runes are built with a Box variant that drops the collider, so only the door
                    // itself blocks the way.
                    FefUndercroftC1.Runes(door.transform, alongX, (t, pos, size, name) =>
                    { var x = Box(t, pos, size, s_mat, name); UnityEngine.Object.Destroy(x.GetComponent<Collider>()); return x; });
                    FefUndercroftC1.RuneDoors++;
                }
                if (l.Trap)
                {
                    // The plate's own collider is removed so it does not act as a solid bump. The
                    // trigger added below is what detects players.
                    var plate = Box(rt, new Vector3(0f, 0.02f, 0f), new Vector3(2.4f, 0.06f, 2.4f), s_floor, "uc_trap_" + li);
                    UnityEngine.Object.Destroy(plate.GetComponent<Collider>());
                    var t = plate.AddComponent<FefUndercroftTrap>();
                    t.Key = inst.Key;
                    t.Index = li;
                    t.Level = lvl;
                    // The kind alternates with link index and level. Link 1 at level 4 gives 5,
                    // which is odd, so fire; at level 3 it gives darts.
                    t.Fire = (li + lvl) % 2 == 1;
                    var trig = plate.AddComponent<BoxCollider>();
                    trig.isTrigger = true;
                    // The size is local to the plate's 2.4 × 0.06 × 2.4 scale, so the trigger
                    // covers 2.4 × 1.2 × 2.4 in the corridor.
                    trig.size = new Vector3(1f, 20f, 1f);
                    Traps++;
                }
            }
        }
        private static void Furnish(FefRealmBuild.Instance inst, Transform rt, Room r, int lvl)
        {
            const float half = 7f;
            switch (r.Kind)
            {
                case "entrance":
                    // The way back up: a ladder to the mouth.
                    Box(rt, new Vector3(-half + 0.5f, 1.5f, 0f), new Vector3(0.3f, 3f, 1f), s_mat, "undercroft_ladder")
                        .AddComponent<FefUndercroftLadder>().Key = inst.Key;
                    break;
                case "hoard":
                    // Template names are tried in order. If none resolves, a plain cube stands in
                    // as the reliquary.
                    var ch = FefRealmBuild.Tpl("piece_chest_wood", "piece_chest", "Rock_3");
                    var at = rt.position + new Vector3(0f, 0f, 0f);
                    GameObject go;
                    if (ch != null)
                        go = FefRealmBuild.PlaceBase(ch, at, Quaternion.Euler(0f, -90f, 0f), Vector3.one, rt);
                    else
                    {
                        go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        go.transform.SetParent(rt, false);
                        go.transform.localPosition = new Vector3(0f, 0.5f, 0f);
                    }
                    go.name = "undercroft_reliquary";
                    // A collider is added only when the placed object has none. The reliquary
                    // component needs something to be hit.
                    if (go.GetComponent<Collider>() == null) { var b = go.AddComponent<BoxCollider>(); b.size = new Vector3(1.6f, 1.2f, 1f); b.center = new Vector3(0f, 0.6f, 0f); }
                    go.AddComponent<FefReliquary>().Key = inst.Key;
                    var coins = FefRealmBuild.Tpl("Coins", "GoldScale");
                    for (int i = 0; coins != null && i < 6; i++)
                    {
                        // Six coin piles sit on a 1.6-radius circle at angles of i radians, each
                        // turned i × 60 degrees.
                        FefRealmBuild.PlacePivot(coins, rt.position + new Vector3(Mathf.Cos(i) * 1.6f, 0.05f, Mathf.Sin(i) * 1.6f), Quaternion.Euler(0f, i * 60f, 0f), Vector3.one * 1.5f, rt);
                    }
                    // The hoard's only door leads back to the guard room, so a doorless wall
                    // exists for the exit stair. FirstOrDefault would return 0 if every wall had a
                    // door.
                    int side = Enumerable.Range(0, 4).FirstOrDefault(d => !r.Door[d]);
                    Stair(inst, rt, side);
                    break;
                case "side":
                    // The side room's cache.
                    var cache = FefRealmBuild.Tpl("piece_chest_wood", "piece_chest");
                    GameObject cg;
                    if (cache != null)
                        cg = FefRealmBuild.PlaceBase(cache, rt.position + new Vector3(half - 1.5f, 0f, 0f), Quaternion.Euler(0f, -90f, 0f), Vector3.one * 0.8f, rt);
                    else
                    {
                        cg = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        cg.transform.SetParent(rt, false);
                        cg.transform.localPosition = new Vector3(half - 1.5f, 0.4f, 0f);
                    }
                    cg.name = "undercroft_cache";
                    if (cg.GetComponent<Collider>() == null)
                    {
                        var b = cg.AddComponent<BoxCollider>();
                        b.size = new Vector3(1.2f, 1f, 0.8f);
                        b.center = new Vector3(0f, 0.5f, 0f);
                    }
                    cg.AddComponent<FefUndercroftCache>().Key = inst.Key;
                    break;
                case "hall":
                {
                    // Scattered bones.
                    var hall = rt.gameObject.AddComponent<FefUndercroftRoom>();
                    // The room component keeps the room index and level, which Wake takes as its
                    // room and level.
                    hall.Key = inst.Key; hall.Index = r.Index; hall.Level = lvl;
                    var bones = FefRealmBuild.Tpl("BoneFragments", "Rock_3");
                    for (int i = 0; bones != null && i < 3; i++)
                        FefRealmBuild.PlacePivot(bones, rt.position + new Vector3(-3f + i * 2.7f, 0.05f, 2f - i), Quaternion.Euler(0f, i * 100f, 0f), Vector3.one, rt);
                    break;
                }
            }
            // The guard room gets the guardian's furnishings.
            if (r.Kind == "guard") { FefUndercroftC1.FurnishBoss(rt, r, (t, pos, size, name) => Box(t, pos, size, s_mat, name)); }
            // Two sarcophagi in each hall and guard room.
            if (r.Kind == "hall" || r.Kind == "guard")
            {
                // Each sarcophagus scans the faces from its own offset of i + Index. With Index 1
                // and doors on faces 0 and 2: i = 0 checks 1 first, which is free, so the east
                // wall at z = -2; i = 1 checks 2 (door) then 3, so the west wall at z = +2.
                for (int i = 0; i < 2; i++)
                {
                    // Set against a wall without a door so no doorway is blocked.
                    int side = Enumerable.Range(0, 4).Select(k => (k + i + r.Index) % 4).FirstOrDefault(k => !r.Door[k]);
                    var pos = side switch
                    {
                        0 => new Vector3(-2f + i * 4f, 0.45f, half - 1.3f),
                        2 => new Vector3(-2f + i * 4f, 0.45f, -half + 1.3f),
                        1 => new Vector3(half - 1.3f, 0.45f, -2f + i * 4f),
                        _ => new Vector3(-half + 1.3f, 0.45f, -2f + i * 4f)
                    };
                    // The long side lies along the wall it stands against.
                    var size = side == 0 || side == 2 ? new Vector3(1.1f, 0.9f, 2.2f) : new Vector3(2.2f, 0.9f, 1.1f);
                    Box(rt, pos, size, s_mat, "uc_sarcophagus");
                }
            }
        }
        private static void Stair(FefRealmBuild.Instance inst, Transform rt, int side)
        {
            const float half = 7f;
            // dir runs along the chosen wall, and start is the wall's midpoint pulled 5.9 in from
            // the centre. For face 0 that gives dir = (1, 0, 0) and start = (0, 0, 5.9).
            var dir = new Vector3(Dz[side], 0f, -Dx[side]);
            var start = new Vector3(Dx[side], 0f, Dz[side]) * (half - 1.1f);
            for (int i = 0; i < 8; i++)
            {
                // Step heights climb 0.25, 0.65 … 3.05, placed at 1.1 intervals from -4.5 to 3.2
                // along the wall. Each box stands on the floor.
                float hh = 0.25f + i * 0.4f;
                // Each step is taller than the last; the exit sits above the top.
                var pos = start + dir * (-4.5f + i * 1.1f) + Vector3.up * hh / 2f;
                var size = new Vector3(Mathf.Abs(dir.x) > 0.5f ? 1.1f : 1.8f, hh, Mathf.Abs(dir.z) > 0.5f ? 1.1f : 1.8f);
                Box(rt, pos, size, s_mat, "uc_step");
            }
            // The exit block's bottom is at 3.3, just above the top step's 3.05, at 4.3 along the
            // wall.
            var top = Box(rt, start + dir * 4.3f + Vector3.up * 3.9f, new Vector3(1.6f, 1.2f, 1.6f), s_mat, "undercroft_exit");
            UnityEngine.Object.Destroy(top.GetComponent<Collider>());
            // The primitive collider is swapped for a solid unit box. Scaled by the block, it
            // covers 1.6 × 1.2 × 1.6.
            var trig = top.AddComponent<BoxCollider>();
            trig.isTrigger = false;
            trig.size = Vector3.one;
            var lad = top.AddComponent<FefUndercroftLadder>();
            lad.Key = inst.Key;
            lad.Exit = true;
        }

        /// <summary>Level-scaled foes for each hall's wake.</summary>
        public static string[] Foes(int lvl) => lvl >= 8 ? new[] { "Draugr_Elite", "Draugr", "Wraith" }
            : lvl >= 4 ? new[] { "Draugr", "Skeleton_Poison", "Draugr_Ranged" }
            : new[] { "Skeleton", "Skeleton", "Ghost" };

        public static int Spawned;
        /// <summary>Wake a hall's foes once (flag-gated, tagged with the room on
        /// their ZDO). Returns how many were called up.</summary>
        public static int Wake(FefRealmBuild.Instance inst, int room, int lvl)
        {
            // Each room has its own wake flag, named from its index; Text reads the same name to
            // count entered halls.
            string flag = "uc_r" + room;
            if (FefRealmPlus.Has(inst.Key, flag)) return 0;
            // The flag is sent before the range and scene checks, so a call that returns early
            // after this still counts the room as woken.
            FefRealmPlus.Send("set|" + inst.Key + "|" + flag + "|1");
            var plan = PlanFor(inst);
            if (room < 0 || room >= plan.Rooms.Count || ZNetScene.instance == null) return 0;
            var c = Centre(inst, plan.Rooms[room]);
            var foes = Foes(lvl);
            // One foe, plus one per 4 levels, plus one in odd rooms, capped at 3. Level 4 in room
            // 1 gives 1 + 1 + 1 = 3; level 1 in room 2 gives 1.
            int n = Mathf.Clamp(1 + lvl / 4 + room % 2, 1, 3);
            int made = 0;
            for (int i = 0; i < n; i++)
            {
                // Picks rotate through the level's list starting at the room index. A name the
                // scene lacks falls back to Skeleton, and if that is missing too the slot is
                // skipped.
                var prefab = ZNetScene.instance.GetPrefab(foes[(room + i) % foes.Length]) ?? ZNetScene.instance.GetPrefab("Skeleton");
                if (prefab == null) continue;
                // Foes stand 2.5 apart, 2 units toward +z from the centre, turned 180 degrees. The
                // last argument rises by one every 6 levels, from 1 to 3.
                var go = FefDm.SpawnOne(prefab, c + new Vector3(-2.5f + i * 2.5f, 0.5f, 2f), Quaternion.Euler(0f, 180f, 0f),
                    Mathf.Clamp(1 + lvl / 6, 1, 3));
                var ch = go != null ? go.GetComponent<Character>() : null;
                if (ch != null && ch.m_nview != null && ch.m_nview.IsValid())
                    ch.m_nview.GetZDO().Set("fef_undercroft_room", inst.Key + "#" + room);
                // Counts every prefab handed to SpawnOne, whether or not an object came back.
                made++;
            }
            Spawned += made;
            if (made > 0) FefCampaign.Log("REALM", "The dead stir beneath " + inst.Realm.Name + ".");
            return made;
        }

        /// <summary>
        /// The flag name uses the link index, so it matches the trap component's Index and Text's
        /// lookup.
        /// </summary>
        public static string TrapFlag(int i) => "uc_t" + i.ToString(CultureInfo.InvariantCulture);
        /// <summary>The level DC for saving against and disarming a trap.</summary>
        public static int Dc(int lvl) => 10 + lvl / 2;
        public static int Sprung;
        public static string Spring(Player p, string key, int i, int lvl, bool fire)
        {
            // Returns null once the plate is flagged; the sprung flag is written before the save
            // is rolled.
            if (FefRealmPlus.Has(key, TrapFlag(i))) return null;
            FefRealmPlus.Send("set|" + key + "|" + TrapFlag(i) + "|sprung");
            Sprung++;
            // On a failed DEX save the damage is 5 + 3 × level. At level 4 that is 17 fire or
            // pierce.
            bool saved = FefSaves.PlayerSave(p, Abil.DEX, Dc(lvl), false, fire ? "Flame jet" : "Dart trap", out string r);
            if (!saved)
            {
                var h = new HitData { m_point = p.transform.position };
                if (fire) h.m_damage.m_fire = 5f + 3f * lvl;
                else h.m_damage.m_pierce = 5f + 3f * lvl;
                p.Damage(h);
            }
            string msg = "Click - a pressure plate! " + r + (saved ? " - you twist clear."
                : fire ? " - fire roars out of the wall!" : " - darts hiss out of the wall!");
            FefDiceLog.Add(msg);
            return msg;
        }
        public static string Disarm(Player p, string key, int i, int lvl, bool fire)
        {
            if (FefRealmPlus.Has(key, TrapFlag(i))) return "It's already " + FefRealmPlus.Get(key, TrapFlag(i)) + ".";
            bool tools = FefTools.Has(p, "thieves' tools");
            // With thieves' tools the check gets 1 as its last argument. A failed check springs
            // the trap at once; Spring proceeds because the flag was unset just above.
            if (!FefSkills.Check(p, Skill.SleightOfHand, Dc(lvl), "Disarming the plate", out string r, tools ? 1 : 0))
                return "(" + r + ") " + Spring(p, key, i, lvl, fire);
            FefRealmPlus.Send("set|" + key + "|" + TrapFlag(i) + "|disarmed");
            return "(" + r + ") You wedge the plate" + (tools ? " with your picks" : "") + ". The trap is disarmed.";
        }

        /// <summary>Open the side room's cache (flag-gated).</summary>
        public static string OpenCache(Player p, string key)
        {
            if (FefRealmPlus.Has(key, "uc_cache")) return "Empty.";
            FefRealmPlus.Send("set|" + key + "|uc_cache|1");
            // Missing realm data counts as level 1. Coins scale as 10 per level, and level 5 or
            // higher picks the medium stamina mead.
            var lvl = FefRealm.Find(key)?.Realm?.Level ?? 1;
            int lv = Mathf.Max(1, lvl);
            int coins = 10 * lv;
            var inv = ((Humanoid)p).GetInventory();
            var db = ObjectDB.instance;
            if (db != null)
            {
                var cp = db.GetItemPrefab("Coins");
                if (cp != null) inv.AddItem(cp, coins);
                var drink = db.GetItemPrefab(lv >= 5 ? "MeadStaminaMedium" : "MeadStaminaMinor")
                            ?? db.GetItemPrefab("MeadHealthMinor");
                if (drink != null) inv.AddItem(drink, 1);
            }
            // Loot comes from one tier below the level's tier, never below tier 1.
            var g = FefUndercroftC1.GiveLoot(p, Mathf.Max(1, FefUndercroftC1.Tier(lv) - 1), 1);
            return "Behind a loose stone: " + coins + " coins, a stamina mead" + (g.Count > 0 ? " and " + string.Join(", ", g) : "") + ".";
        }

        public static string Text(Player p)
        {
            var inst = p != null ? FefRealm.InstanceAt(p.transform.position) : null;
            if (inst == null || !FefUndercroft.Fits(inst.Realm))
                return "There's no undercroft here (crypts, barrows, tombs and mines have one).";
            var plan = PlanFor(inst);
            int halls = plan.Rooms.Count(r => r.Kind == "hall");
            // A hall counts as entered once its wake flag exists, even if no foes were spawned.
            int cleared = plan.Rooms.Count(r => r.Kind == "hall" && FefRealmPlus.Has(inst.Key, "uc_r" + r.Index));
            // The list holds one entry per trapped link, in link order. Each entry shows the
            // stored flag value or "unknown" when the trap has not been triggered.
            var known = plan.Links.Select((l, i) => new { l, i }).Where(x => x.l.Trap).Select(x =>
                FefRealmPlus.Get(inst.Key, TrapFlag(x.i)) ?? "unknown").ToList();
            return "The undercroft of " + inst.Realm.Name + ": " + plan.Rooms.Count + " rooms. Halls entered " + cleared + "/" + halls
                + "; traps " + (known.Count == 0 ? "none known" : string.Join(", ", known))
                + "; the guardian " + (FefRealmPlus.Get(inst.Key, "undercroft") == "slain" ? "is slain" : "waits")
                + "; the hoard " + (FefRealmPlus.Has(inst.Key, "undercroft_loot") ? "is taken" : "is still there")
                + (plan.Side >= 0 ? "; the side room's cache " + (FefRealmPlus.Has(inst.Key, "uc_cache") ? "is found" : "is hidden somewhere") : "") + ".";
        }
    }
}
