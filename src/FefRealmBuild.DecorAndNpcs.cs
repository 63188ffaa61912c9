/*
 * Builds a realm's scene content from its layout data under a parent transform: single decoration
 * entries, the realm's people, lamps, a rock dome and the entry gate. Decor branches on the
 * entry's type string and looks up a template from candidate names. It then hands that template to
 * Settle or PlaceBase, and gives up on the entry when no template or clear spot turns up. Npcs
 * adds tavern patrons to the listed people and places each one inside or in front of a home
 * structure, seating tavern guests and moving others away from beds. TreeBlocked, TreeClips,
 * NearBed and TentInLane are spot checks, and the two tree checks call SyncTransforms first so
 * objects placed moments earlier are seen by physics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FairyRace
{
    /// <summary>
    /// Makes the realm a place to live in, not a diorama.
    /// </summary>
    public static partial class FefRealmBuild
    {
        // Decoration, one entry of RLayout.Decor
        // --------------------------------------------------------------------
        static void Decor(Instance inst, RDecor d, RealmRng rng, Transform parent)
        {
            // Loose stone in front of the gate would block the way in.
            if ((d.T == "rubble" || d.T == "stone" || d.T == "rock" || d.T == "boulder") && NearGate(inst, d.X, d.Z, 4.5)) { return; }
            // Every case that uses a model gets it from Tpl over a list of candidate names and
            // returns without placing anything when that gives null. A type string with no case
            // places nothing. Random values come from the passed rng in call order, so adding,
            // removing or reordering a draw changes every later value drawn from it.
            switch (d.T)
            {
                case "stone":
                {
                    RealmTpl tpl = Tpl(new[] { "stone_pillar", "HeathRockPillar" });
                    if (tpl == null) { return; }
                    // A fallen stone is tipped 80 degrees onto its side; both variants draw
                    // exactly one yaw value.
                    Quaternion rot = d.Fallen ? Quaternion.Euler(80f, (float)rng.Range(0d, 360d), 0f) : Quaternion.Euler(0f, (float)rng.Range(0d, 360d), 0f);
                    float grow = inst.Realm.Site != null && inst.Realm.Site.Id == "stones" ? 2.2f : 1f;
                    // Height is normalised against the template's own height, floored at 0.5. With
                    // S of 2, grow 1 and a template 4 tall, the y scale is 3.2 / 4 = 0.8, so the
                    // pillar ends about 3.2 tall. On the "stones" site grow is 2.2, so width
                    // becomes 1.5 * 1.48 ≈ 2.2 and the target height 7.04.
                    Vector3 scale = new Vector3(1.5f * Mathf.Sqrt(grow), (float)d.S * 1.6f * grow / Mathf.Max(0.5f, tpl.B.size.y), 1.5f * Mathf.Sqrt(grow));
                    // Fallen stones go straight to ground height 0 through PlaceBase and skip
                    // Settle's upright settling.
                    if (d.Fallen) { PlaceBase(tpl, inst.World(d.X, d.Z, 0f), rot, scale, parent); return; }
                    Settle(inst, tpl, (float)d.X, (float)d.Z, rot, scale, parent, SettleKind.Upright, 0.1f, null);
                    return;
                }
                case "rubble":
                {
                    RealmTpl tpl = Tpl(new[] { "Rock_3", "rock4_forest", "stone_wall_1x1" });
                    if (tpl == null) { return; }
                    // Rubble tilts up to 30 degrees and is scaled to 0.12 to 0.3 of the template.
                    Quaternion rot = Quaternion.Euler((float)rng.Range(0d, 30d), (float)rng.Range(0d, 360d), 0f);
                    float size = (float)rng.Range(0.12, 0.3);
                    // The final argument grows with the rock's scaled height, a quarter of
                    // template height times size.
                    Settle(inst, tpl, (float)d.X, (float)d.Z, rot, Vector3.one * size, parent, SettleKind.Small, 0.25f * tpl.B.size.y * size, null);
                    return;
                }
                case "fire":
                {
                    RealmTpl tpl = Tpl(new[] { "fire_pit", "bonfire" });
                    double fx, fz;
                    // ClearSpot may return a nearby position in fx, fz. When it finds none within
                    // the 1.8 radius, no fire is placed.
                    if (tpl == null || !ClearSpot(inst, d.X, d.Z, 1.8f, out fx, out fz)) { return; }
                    Settle(inst, tpl, (float)fx, (float)fz, Quaternion.identity, Vector3.one, parent, SettleKind.Upright, 0.05f, null);
                    return;
                }
                case "bigtree":
                {
                    RealmTpl tpl = Tpl(new[] { "Oak1", "Beech1" });
                    if (tpl == null) { return; }
                    // Required room follows the template's radius at the 1.8 scale it is placed
                    // at, never less than 3.
                    float room = Mathf.Max(3f, Radius(tpl, 1.8f));
                    double tx, tz;
                    if (!ClearSpot(inst, d.X, d.Z, room, out tx, out tz)) { return; }
                    bool crowded = false;
                    foreach (RWall wall in inst.Realm.Layout.Walls)
                    {
                        // A tree whose trunk point lies closer than the room distance to any wall
                        // segment is dropped.
                        if (FefRealmGen.SegDist(tx, tz, wall.A, wall.B) < room) { crowded = true; break; }
                    }
                    if (!crowded)
                    {
                        foreach (RDecor other in inst.Realm.Layout.Decor)
                        {
                            if (other == null || (other.T != "stone" && other.T != "bigtree") || ReferenceEquals(other, d)) { continue; }
                            // Squared distances avoid a square root. With room 3, another stone or
                            // big tree within 4.5 units rejects this one. The entry itself is
                            // skipped by reference so it cannot block itself.
                            if ((other.X - tx) * (other.X - tx) + (other.Z - tz) * (other.Z - tz) < (room + 1.5) * (room + 1.5)) { crowded = true; break; }
                        }
                    }
                    // Blocking geometry is searched within at least 3 units, or 60 percent of the
                    // room distance when that is larger.
                    if (crowded || InStepRock((float)tx, (float)tz, room) || TreeBlocked(inst, parent, (float)tx, (float)tz, Mathf.Max(3f, 0.6f * room))) { return; }
                    Settle(inst, tpl, (float)tx, (float)tz, Quaternion.identity, Vector3.one * 1.8f, parent, SettleKind.Tree, 0.3f, null);
                    return;
                }
                case "ribbon":
                {
                    RealmTpl tpl = Tpl(new[] { "piece_banner10", "piece_banner01" });
                    if (tpl == null) { return; }
                    double dist = Math.Sqrt(d.X * d.X + d.Z * d.Z);
                    // The ribbon is pushed onto a ring of radius 5.5 around the realm centre, in
                    // line with the decoration point. An entry at (11, 0) gives k = 0.5 and lands
                    // at (5.5, 0). Within 0.1 of the centre k is 0 and the banner sits at the
                    // centre.
                    double k = dist > 0.1 ? 5.5 / dist : 0d;
                    float bx = (float)(d.X * k), bz = (float)(d.Z * k);
                    if (!Room(bx, bz, 0.4f, 0.5f, null)) { return; }
                    Vector3 facing = new Vector3(bx, 0f, bz);
                    // The tiny forward bias keeps the look direction non-zero when the banner sits
                    // at the centre and facing normalises to zero.
                    Settle(inst, tpl, bx, bz, Quaternion.LookRotation(facing.normalized + Vector3.forward * 0.0001f), Vector3.one * 0.8f, parent, SettleKind.Upright, 0.05f, null);
                    // The 0.4 radius is reserved after placement, so later Room checks keep other
                    // things off the banner.
                    Claim(bx, bz, 0.4f);
                    return;
                }
                case "wisp":
                {
                    GameObject wisp = new GameObject("wisp");
                    wisp.transform.SetParent(parent, false);
                    // A wisp is only a point light 1.5 above the ground, with no model or
                    // collider.
                    wisp.transform.position = inst.World(d.X, d.Z, 1.5f);
                    Light glow = wisp.AddComponent<Light>();
                    glow.color = new Color(0.7f, 0.95f, 1f);
                    glow.range = 6f;
                    glow.intensity = 1.6f;
                    return;
                }
                case "garden":
                {
                    RealmTpl tpl = Tpl(new[] { "Pickable_Mushroom_Magecap", "Pickable_Dandelion" });
                    if (tpl == null) { return; }
                    Settle(inst, tpl, (float)d.X, (float)d.Z, Quaternion.identity, Vector3.one * 1.5f, parent, SettleKind.Small, -1f, null);
                    return;
                }
                case "pier":
                {
                    // A pier needs at least two points; n points make n - 1 boardwalk segments
                    // between consecutive pairs.
                    if (d.Poly == null || d.Poly.Count < 2) { return; }
                    for (int p = 0; p < d.Poly.Count - 1; p++)
                    {
                        Boardwalk(inst, d.Poly[p], d.Poly[p + 1], inst.Realm.Kit, parent);
                    }
                    return;
                }
                case "yard":
                {
                    // Scatter spread is half the entry size, never below 1.5.
                    float spread = Mathf.Max(1.5f, (float)d.S * 0.5f);
                    RealmTpl tree = Tpl(new[] { "Beech_small1", "Birch1", "FirTree_small", "Bush01" });
                    if (tree != null)
                    {
                        // The tree stays within half the spread of the yard centre. Its four draws
                        // happen only when a tree template exists.
                        float tx = (float)(d.X + rng.Range(-spread, spread) * 0.5);
                        float tz = (float)(d.Z + rng.Range(-spread, spread) * 0.5);
                        Settle(inst, tree, tx, tz, Quaternion.Euler(0f, (float)rng.Range(0d, 360d), 0f), Vector3.one * (float)rng.Range(0.8, 1.1), parent, SettleKind.Tree, -1f, null);
                    }
                    RealmTpl bush = Tpl(new[] { "Bush01", "Bush02_en", "Pickable_Dandelion" });
                    // With F below 1, this gives one to three bushes. For example, F of 0.5 gives
                    // 1 + (int)1.25 = 2.
                    int bushes = 1 + (int)(rng.F() * 2.5);
                    for (int b = 0; b < bushes && bush != null; b++)
                    {
                        float bx = (float)(d.X + rng.Range(-spread, spread));
                        float bz = (float)(d.Z + rng.Range(-spread, spread));
                        Quaternion rot = Quaternion.Euler(0f, (float)rng.Range(0d, 360d), 0f);
                        float size = (float)rng.Range(0.6, 0.9);
                        // Bush sinking scales with its height but is capped at 0.1.
                        Settle(inst, bush, bx, bz, rot, Vector3.one * size, parent, SettleKind.Small, Mathf.Min(0.1f, 0.25f * bush.B.size.y * size), null);
                    }
                    RealmTpl fence = Tpl(new[] { "wood_fence", "piece_sharpstakes" });
                    // The 60 percent fence roll is drawn only when a fence template was found,
                    // because the null test short-circuits first.
                    if (fence == null || !(rng.F() < 0.6)) { return; }
                    // The fence runs along the yard's R angle or at right angles to it, chosen by
                    // a coin flip.
                    float yaw = (float)d.R + (rng.F() < 0.5 ? 0 : 90);
                    Quaternion frot = Quaternion.Euler(0f, -yaw, 0f);
                    for (int s = -1; s <= 1; s++)
                    {
                        // Three pieces, 2 units apart along the rotated x axis, form one straight
                        // side pushed spread units out along the rotated z axis.
                        Vector3 off = frot * new Vector3(s * 2f, 0f, spread);
                        Settle(inst, fence, (float)d.X + off.x, (float)d.Z + off.z, frot, Vector3.one, parent, SettleKind.Rigid, -1f, null);
                    }
                    return;
                }
                case "bones":
                case "weapon":
                {
                    // Only a quarter of bones and weapon entries produce anything, and then only a
                    // small rock at 0.12 scale.
                    if (!(rng.F() < 0.25)) { return; }
                    RealmTpl tpl = Tpl(new[] { "Rock_3" });
                    if (tpl == null) { return; }
                    Settle(inst, tpl, (float)d.X, (float)d.Z, Quaternion.Euler(0f, (float)rng.Range(0d, 360d), 0f), Vector3.one * 0.12f, parent, SettleKind.Small, 0.25f * tpl.B.size.y * 0.12f, null);
                    return;
                }
                case "stair":
                {
                    RealmTpl tpl = Tpl(new[] { "stone_stair", "wood_stair" });
                    // Stairs are placed 1.4 below ground height with no rotation or settling.
                    if (tpl != null) { PlaceBase(tpl, inst.World(d.X, d.Z, -1.4f), Quaternion.identity, Vector3.one, parent); }
                    return;
                }
            }
        }

        // Whether a tent's footprint, as placed, reaches into the door lane of the building it stands by.
        static bool TentInLane(Transform t, float w, float d)
        {
            // Without a current instance there is no doorway to test, so the tent counts as clear.
            if (CurInst == null) { return false; }
            for (int a = -2; a <= 2; a++)
            {
                for (int b = -2; b <= 2; b++)
                {
                    // A 5 by 5 grid from -w/2 to +w/2 and -d/2 to +d/2 across the tent's local
                    // footprint is carried into world space.
                    Vector3 p = t.TransformPoint(new Vector3(a * w / 4f, 0f, b * d / 4f));
                    // World points are made realm-local by subtracting the anchor. The door owner
                    // is WallOwner when set, otherwise CurStruct.
                    if (InDoorway(CurInst, p.x - CurInst.Anchor.x, p.z - CurInst.Anchor.z, 0.6f, WallOwner ?? CurStruct, 0f)) { return true; }
                }
            }
            return false;
        }

        // Anything already placed near the spot that is not plant, rock or animal blocks a tree.
        static bool TreeBlocked(Instance inst, Transform details, float x, float z, float r)
        {
            // Transforms moved earlier in the same frame are pushed to physics, so just-placed
            // objects are found by the overlap query.
            Physics.SyncTransforms();
            Vector3 at = inst.World(x, z, 0f);
            // Two spheres, at 1 and 3 above the ground, catch both low pieces and raised ones.
            foreach (float h in new[] { 1f, 3f })
            {
                foreach (Collider c in Physics.OverlapSphere(at + Vector3.up * h, r, -1, QueryTriggerInteraction.Ignore))
                {
                    // Only colliders under the details transform count; anything else in the scene
                    // is ignored.
                    if (c == null || !c.transform.IsChildOf(details)) { continue; }
                    bool natural = false;
                    // The collider and each ancestor up to details are checked by lowercase name.
                    // Any natural keyword along that chain excuses the collider.
                    for (Transform t = c.transform; t != null && t != details; t = t.parent)
                    {
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("oak") || n.Contains("beech") || n.Contains("pine") || n.Contains("birch") || n.Contains("tree") || n.Contains("bush") || n.Contains("rock") || n.Contains("grass") || n.Contains("pickable") || n.Contains("shrub") || n.Contains("herd") || n.Contains("animal") || n.Contains("field"))
                        { natural = true; break; }
                    }
                    // The first collider with no natural name on its chain blocks the tree.
                    if (!natural) { return true; }
                }
            }
            return false;
        }

        // Whether a placed tree sinks deeper than limit into anything built (plants, rocks and animals do not count).
        static bool TreeClips(GameObject go, Transform details, float limit)
        {
            Physics.SyncTransforms();
            int checkedCount = 0;
            foreach (Collider mine in go.GetComponentsInChildren<Collider>())
            {
                if (!mine.enabled || mine.isTrigger) { continue; }
                // At most six enabled, solid colliders of the tree are tested, keeping the cost
                // bounded for complex trees.
                if (++checkedCount > 6) { break; }
                Bounds b = mine.bounds;
                foreach (Collider other in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, -1, QueryTriggerInteraction.Ignore))
                {
                    // Triggers, the tree's own parts and terrain are skipped. Unlike TreeBlocked,
                    // colliders outside details are not excluded here.
                    if (other == null || other.isTrigger || other.transform.IsChildOf(go.transform) || other is TerrainCollider) { continue; }
                    MeshCollider mm = mine as MeshCollider;
                    MeshCollider om = other as MeshCollider;
                    // Pairs where both sides are non-convex mesh colliders are skipped without a
                    // penetration test.
                    if (mm != null && !mm.convex && om != null && !om.convex) { continue; }
                    bool natural = false;
                    for (Transform t = other.transform; t != null && t != details; t = t.parent)
                    {
                        string n = t.name.ToLowerInvariant();
                        if (n.Contains("oak") || n.Contains("beech") || n.Contains("pine") || n.Contains("birch") || n.Contains("tree") || n.Contains("bush") || n.Contains("rock") || n.Contains("grass") || n.Contains("pickable") || n.Contains("shrub") || n.Contains("herd") || n.Contains("animal") || n.Contains("field"))
                        { natural = true; break; }
                    }
                    if (natural) { continue; }
                    try
                    {
                        Vector3 dir;
                        float depth;
                        // Only overlap deeper than limit counts as clipping. A penetration call
                        // that throws is swallowed and treated as no clip for that pair.
                        if (Physics.ComputePenetration(mine, mine.transform.position, mine.transform.rotation, other, other.transform.position, other.transform.rotation, out dir, out depth) && depth > limit) { return true; }
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a bed object overlaps a small sphere half a unit above the point.
        /// </summary>
        static bool NearBed(Vector3 p)
        {
            foreach (Collider c in Physics.OverlapSphere(p + Vector3.up * 0.5f, 0.45f, -1, QueryTriggerInteraction.Ignore))
            {
                // The walk stops before the root transform, so the root's own name is never
                // checked.
                for (Transform t = c.transform; t != null && t.parent != null; t = t.parent)
                {
                    // A name matches on "bed" anywhere, case-insensitive, unless it also contains
                    // "bedr"; "piece_bed02", for example, matches.
                    if (t.name.IndexOf("bed", StringComparison.OrdinalIgnoreCase) >= 0 && t.name.IndexOf("bedr", StringComparison.OrdinalIgnoreCase) < 0) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Positions every NPC of the realm, plus generated tavern patrons, relative to a home
        /// structure and builds a townsfolk figure or a fallback model for each. Indoor structures
        /// use a per-house arrival count to pick a spot, and outdoor ones place the NPC by the
        /// front edge.
        /// </summary>
        static void Npcs(Instance inst, Transform parent)
        {
            Realm realm = inst.Realm;
            // A copy is taken so patrons added below never enter realm.Npcs.
            List<RNpc> npcs = new List<RNpc>(realm.Npcs);
            RCulture culture;
            // Patrons are added only for a tavern realm whose culture, or "common" when unset, has
            // an entry in Cultures.
            if (realm.Tavern != null && FefRealmData.Cultures.TryGetValue(realm.Culture ?? "common", out culture))
            {
                // A generator seeded from the realm seed and "patrons" makes patron names and
                // races repeat for the same realm.
                RealmRng prng = new RealmRng(realm.Seed, "patrons");
                foreach (string trait in realm.Tavern.Patrons)
                {
                    bool female = prng.Chance(0.5);
                    // Each patron trait becomes one "regular" NPC placed at the title of the
                    // realm's first key, so Keys must not be empty.
                    npcs.Add(new RNpc { Name = prng.Pick<string>(female ? culture.F : culture.M), Race = prng.Pick<string>(FefRealmData.Races), Role = "regular", Trait = trait, Want = "", Secret = "", At = realm.Keys[0].Title });
                }
            }
            Dictionary<string, int> perHouse = new Dictionary<string, int>();
            for (int i = 0; i < npcs.Count; i++)
            {
                RNpc n = npcs[i];
                // The home is the structure whose label equals At, else the first structure; with
                // no structures the NPC is skipped.
                RStruct home = realm.Layout.Structs.FirstOrDefault(x => x.Label == n.At) ?? realm.Layout.Structs.FirstOrDefault();
                if (home == null) { continue; }
                if (Indoors.Contains(home.Module))
                {
                    int r;
                    // r is how many NPCs this house already had, 0 for the first. The count rises
                    // even if the NPC is skipped later for lack of a model.
                    perHouse.TryGetValue(home.Label ?? "", out r);
                    perHouse[home.Label ?? ""] = r + 1;
                    float w = (float)home.W;
                    float depth = (float)home.D;
                    // Later NPCs get an integer yaw of i * 67 mod 360, so i = 3 gives 201 degrees.
                    float yaw = r == 0 ? 90f : i * 67 % 360;
                    // The first NPC stands 1.1 in from the left wall and 3.6 in from the back.
                    // Later ones alternate sides and step deeper every two arrivals. With r = 1, x
                    // = -1.2 and z = -depth/2 + 2.2. With r = 2, x = +2.1 and z = -depth/2 + 4.3.
                    // With r = 3, x = -0.3 at the same depth.
                    Vector3 local = r == 0
                        ? new Vector3(-w / 2f + 1.1f, 0f, depth / 2f - 3.6f)
                        : new Vector3((r % 2 == 0 ? 1 : -1) * (0.3f + r % 3 * 0.9f), 0f, -depth / 2f + 2.2f + r / 2 * 2.1f);
                    if (r > 0 && home.Module == "tavern")
                    {
                        List<Vector3> seats = TavernSeats(w, depth);
                        if (seats.Count > 0)
                        {
                            // Seats are shared out by (r - 1 + i) modulo the seat count, so the
                            // same house slot can map to different seats for different NPCs. The
                            // seat's y component is its yaw.
                            Vector3 seat = seats[(r - 1 + i) % seats.Count];
                            local = new Vector3(seat.x, 0f, seat.z);
                            yaw = seat.y;
                        }
                    }
                    Quaternion turn = Quaternion.Euler(0f, -(float)home.Rot, 0f);
                    // Only townsfolk people facing about ±90 degrees sit, meaning table seats.
                    // Counter seats face 180 or 90 degrees, so the 90-degree one passes this test
                    // while the 180-degree one stays standing.
                    bool seated = r > 0 && home.Module == "tavern" && FefTownsfolk.On && !FefTownsfolk.NotAPerson(n.Role) && Mathf.Abs(Mathf.Abs(yaw) - 90f) < 1f;
                    // Sitters shift 0.55 along local x, toward positive x when yaw is positive.
                    // The shift is applied before rotation into world space.
                    if (seated) { local.x += yaw > 0f ? 0.55f : -0.55f; }
                    Vector3 flat = new Vector3((float)home.X, 0f, (float)home.Z) + turn * local;
                    // Indoor height follows the structure floor from StructY, not terrain, plus
                    // 0.12 and the bench seat height when seated.
                    Vector3 pos = inst.Anchor + new Vector3(flat.x, StructY(inst, home) + 0.12f + (seated ? FefGameTavern.SeatHeight("piece_bench01", 0.42f) : 0f), flat.z);
                    Quaternion rot = turn * Quaternion.Euler(0f, yaw, 0f);
                    if (!seated)
                    {
                        // Nobody stands in a bed: spiral outward until the spot is clear.
                        Physics.SyncTransforms();
                        // Only the starting spot is rechecked each step because pos changes only
                        // when a clear alternative is found. Up to nine candidates spiral out 0.9
                        // radians and 0.35 units apart; step 0 tries 0.7 units along +x. When all
                        // are blocked, the NPC stays where it was.
                        for (int step = 0; step < 9 && NearBed(pos); step++)
                        {
                            float ang = step * 0.9f;
                            float rad = 0.7f + 0.35f * step;
                            Vector3 alt = pos + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                            if (!NearBed(alt)) { pos = alt; break; }
                        }
                    }
                    // Folk returns null when townsfolk are off or the role is not a person. A
                    // template model at 0.95 scale then stands in, and with no model the NPC is
                    // skipped.
                    GameObject go = Folk(n, realm, i, pos, rot, parent, seated);
                    if (go == null)
                    {
                        RealmTpl model = PickNpcModel(n, i);
                        if (model == null) { continue; }
                        go = PlacePivot(model, pos, rot, Vector3.one * 0.95f, parent);
                    }
                    // The first NPC of a house is marked keeper when the realm has a tavern or the
                    // house itself is one.
                    SetupNpc(go, pos, n, realm, i, r == 0 && (realm.Tavern != null || home.Module == "tavern"));
                }
                else
                {
                    // On stilts the NPC stands 1.2 inside the front edge and is raised to at least
                    // the floor height plus 0.12. Otherwise it stands 1.6 outside, staggered 0.4
                    // by the parity of i.
                    bool stilts = OnStilts(inst, home);
                    Vector3 local = stilts
                        ? new Vector3(0f, 0f, -(float)home.D / 2f + 1.2f)
                        : new Vector3(0f, 0f, -(float)home.D / 2f - 1.6f + i % 2 * 0.4f);
                    Quaternion turn = Quaternion.Euler(0f, -(float)home.Rot, 0f);
                    Vector3 flat = new Vector3((float)home.X, 0f, (float)home.Z) + turn * local;
                    Vector3 pos = inst.World(flat.x, flat.z, 0f);
                    if (stilts) { pos.y = Mathf.Max(pos.y, inst.Anchor.y + StructY(inst, home) + 0.12f); }
                    // Outdoor NPCs are turned 180 degrees relative to the structure's facing.
                    Quaternion rot = turn * Quaternion.Euler(0f, 180f, 0f);
                    GameObject go = Folk(n, realm, i, pos, rot, parent, false);
                    if (go == null)
                    {
                        RealmTpl model = PickNpcModel(n, i);
                        if (model == null) { continue; }
                        go = PlacePivot(model, pos, rot, Vector3.one * 0.95f, parent);
                    }
                    SetupNpc(go, pos, n, realm, i, false);
                }
            }
        }

        // Seat spots as (x, yaw, z): one on each side of every table, plus two by the counter in a deep room.
        static List<Vector3> TavernSeats(float w, float d)
        {
            List<Vector3> seats = new List<Vector3>();
            Vector2 counter;
            // Each table yields two seats on opposite sides, 1.75 out along x, offset 0.5 in z and
            // facing each other (90 and -90). The counter position comes back through the out
            // parameter.
            foreach (Vector2 t in FefRealmDecor.TavernTables(w, d, out counter))
            {
                seats.Add(new Vector3(t.x - 1.75f, 90f, t.y + 0.5f));
                seats.Add(new Vector3(t.x + 1.75f, -90f, t.y - 0.5f));
            }
            // Counter seats are added only for rooms deeper than 10 and only when games are off.
            if (d > 10f && !FefGames.On)
            {
                seats.Add(new Vector3(counter.x, 180f, counter.y + 1.7f));
                seats.Add(new Vector3(counter.x - 1.7f, 90f, counter.y));
            }
            return seats;
        }

        /// <summary>
        /// Builds a townsfolk figure for a person role and stores the chosen look on the NPC for
        /// later use.
        /// </summary>
        static GameObject Folk(RNpc n, Realm r, int i, Vector3 pos, Quaternion rot, Transform parent, bool seated = false)
        {
            if (!FefTownsfolk.On || FefTownsfolk.NotAPerson(n.Role)) { return null; }
            // The key combines index and name, so two NPCs sharing a name still get separate
            // looks. Patrons, role "regular", are flagged separately.
            FolkLook look = FefTownsfolk.LookFor(n.Name, n.Race, n.Role, r.Culture, r.Seed, "npc" + i + "|" + n.Name, n.Role == "regular", FefHire.Tier());
            n.Look = look;
            return FefTownsfolk.Make(look, pos, rot, parent, seated);
        }

        /// <summary>
        /// Fallback model choice. Witch-like roles try the witch model first, and other NPCs
        /// alternate which of two models is tried first.
        /// </summary>
        static RealmTpl PickNpcModel(RNpc n, int i)
        {
            string role = (n.Role ?? "").ToLowerInvariant();
            bool witchy = role.Contains("witch") || role.Contains("hag") || role.Contains("druid") || role.Contains("herbalist");
            // Parity of index plus name length spreads the two models across NPCs
            // deterministically.
            bool even = (i + n.Name.Length) % 2 == 0;
            if (witchy) { return Tpl(new[] { "BogWitch", "Hildir", "Haldor" }); }
            return even ? Tpl(new[] { "Hildir", "Haldor" }) : Tpl(new[] { "Haldor", "Hildir" });
        }

        /// <summary>
        /// Gives the NPC object its name, a body collider, the network character layer and a
        /// FefRealmNpc component holding its data.
        /// </summary>
        static void SetupNpc(GameObject go, Vector3 pos, RNpc n, Realm r, int i, bool keeper)
        {
            go.name = "npc_" + n.Name;
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.height = 1.9f;
            body.radius = 0.45f;
            // The capsule centre is converted into the object's local space, so its middle sits
            // 0.95 above the placed position whatever the model's pivot.
            body.center = go.transform.InverseTransformPoint(pos + Vector3.up * 0.95f);
            go.layer = LayerMask.NameToLayer("character_net");
            FefRealmNpc npc = go.AddComponent<FefRealmNpc>();
            npc.Npc = n;
            npc.Realm = r;
            npc.Index = i;
            // Keeper also comes from the role by substring regex, so "shopkeeper" matches through
            // "keeper".
            npc.Keeper = keeper || Regex.IsMatch(n.Role ?? "", "keeper|innkeeper|alewife|mead-wife|brewmaster|trader|host");
        }

        /// <summary>
        /// Puts warm lamps in front of keyed structures, and in deep realms adds brighter ranges
        /// and scattered blue glows.
        /// </summary>
        static void Lights(Instance inst, Transform parent)
        {
            Realm realm = inst.Realm;
            bool deep = realm.AnchorMode == "deep";
            int lamps = 0;
            // Only structures with a positive key that are not ghosts get a lamp.
            foreach (RStruct s in realm.Layout.Structs.Where(x => x.Key > 0 && !x.Ghost))
            {
                Quaternion turn = Quaternion.Euler(0f, -(float)s.Rot, 0f);
                // Each lamp hangs 1.2 beyond the structure's front edge, turned with the
                // structure, at 2.6 above ground.
                Vector3 flat = new Vector3((float)s.X, 0f, (float)s.Z) + turn * new Vector3(0f, 0f, -(float)s.D / 2f - 1.2f);
                GameObject lamp = new GameObject("lamp");
                lamp.transform.SetParent(parent, false);
                lamp.transform.position = inst.World(flat.x, flat.z, 2.6f);
                Light light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.72f, 0.42f);
                light.range = deep ? 18f : 9f;
                light.intensity = deep ? 1.6f : 1.1f;
                light.shadows = LightShadows.None;
                // The check follows creation, so at most eight lamps are made.
                if (++lamps >= 8) { break; }
            }
            if (!deep) { return; }
            RealmRng lrng = new RealmRng(realm.Seed, "lights");
            for (int i = 0; i < 10; i++)
            {
                double ang = lrng.Range(0d, Math.PI * 2.0);
                // Taking the square root of the uniform draw spreads glows evenly over the disc's
                // area instead of bunching them at the centre. A draw of 0.25 puts the glow at
                // half of 0.9 R.
                double dist = Math.Sqrt(lrng.F()) * realm.Layout.R * 0.9;
                GameObject go = new GameObject("glow");
                go.transform.SetParent(parent, false);
                go.transform.position = inst.World(Math.Cos(ang) * dist, Math.Sin(ang) * dist, 4f);
                Light glow = go.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(0.45f, 0.7f, 1f);
                glow.range = 26f;
                glow.intensity = 1.3f;
                glow.shadows = LightShadows.None;
            }
        }

        // A rough rock dome over the whole realm, with noise pushed into the rings.
        static void Ceiling(Instance inst, Transform parent)
        {
            Material mat = MainMaterial(Tpl(new[] { "Rock_4", "Rock_3", "rock4_forest" }));
            if (mat == null) { return; }
            // The dome starts 5 percent wider than the realm radius and rises 38 above its 4-unit
            // base.
            float radius = inst.Radius * 1.05f;
            float height = 38f;
            int slots = RingSlots;
            int rings = 10;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            for (int j = 0; j <= rings; j++)
            {
                for (int k = 0; k <= slots; k++)
                {
                    // t runs from 0 at the rim to 1 at the top. Radius follows cos and height
                    // follows sin of a quarter turn, so the top ring collapses to about one point.
                    float t = (float)j / rings;
                    float ang = k * Mathf.PI * 2f / slots;
                    float rr = radius * Mathf.Cos(t * Mathf.PI / 2f);
                    float y = height * Mathf.Sin(t * Mathf.PI / 2f) + 4f;
                    // Noise of up to 5 units pushes each vertex outward by the same amount it
                    // lowers it.
                    float noise = Mathf.PerlinNoise(k * 0.4f, j * 0.4f) * 5f;
                    // Each ring stores slots + 1 vertices, with the last at the same angle as the
                    // first, so UVs can run past 1 without wrapping back.
                    verts.Add(new Vector3(Mathf.Cos(ang) * (rr + noise), y - noise, Mathf.Sin(ang) * (rr + noise)));
                    uvs.Add(new Vector2(k * 0.5f, j * 0.5f));
                }
            }
            for (int j = 0; j < rings; j++)
            {
                for (int k = 0; k < slots; k++)
                {
                    // Each quad joins vertex a and its neighbour b on one ring to c and e directly
                    // above on the next ring. For j = 0 and k = 0 these are 0, 1, slots + 1 and
                    // slots + 2.
                    int a = j * (slots + 1) + k;
                    int b = a + 1;
                    int c = a + slots + 1;
                    int e = c + 1;
                    // The two triangles a-b-c and b-e-c share the diagonal b-c, with the same
                    // winding across the whole mesh.
                    tris.AddRange(new[] { a, b, c, b, e, c });
                }
            }
            Mesh mesh = new Mesh { name = "realm_ceiling" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            GameObject go = new GameObject("ceiling");
            go.transform.SetParent(parent, false);
            go.transform.position = inst.Anchor;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Places the exit gate behind the realm entry and makes it a trigger-sized sphere tagged
        /// with the instance key.
        /// </summary>
        static void Gate(Instance inst, Transform parent)
        {
            RealmTpl tpl = Tpl(new[] { "portal_wood", "portal" });
            // The gate sits 0.6 below the entry point, and the template and fallback are both
            // offset 3 units toward -z.
            Vector3 at = inst.Entry + Vector3.down * 0.6f;
            GameObject go;
            if (tpl != null)
            {
                go = PlaceBase(tpl, at + new Vector3(0f, 0f, -3f), Quaternion.identity, Vector3.one, parent);
            }
            else
            {
                // Without a template a plain cylinder is raised 1 so it stands on the ground.
                go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go.transform.SetParent(parent, false);
                go.transform.position = at + new Vector3(0f, 1f, -3f);
            }
            SphereCollider trigger = go.AddComponent<SphereCollider>();
            trigger.radius = 1.6f;
            // The sphere centre is given in the gate's local space, so it stays 1.4 above the base
            // point whatever object was created.
            trigger.center = go.transform.InverseTransformPoint(at + new Vector3(0f, 1.4f, -3f));
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            go.name = "realm_gate";
            // The key lets the gate's component know which instance it leads out of.
            go.AddComponent<FefRealmGate>().Key = inst.Key;
        }
    }
}
