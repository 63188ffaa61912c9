/*
 * Runs an in-game check of the mount and companion tables as one coroutine, Run, which a self-test
 * runner drives by yielding Step calls and FefSelfWait waits. Run first checks every matched row's
 * prefab rigging against the lox as a baseline, then switches the CreatureMounts rule off and back
 * on. It then finds a quiet open spot and, for each mount row, spawns a wild one, lets it eat and
 * tame, saddles it, rides it and, for flyers, lifts it off; for each companion it tests
 * befriending by evil and non-evil players, follow, stay and fighting. State shared across steps
 * lives in locals that the step lambdas capture, and the final step restores the player's modes,
 * alignment, auto pickup and set-aside items. The helpers Ready, ClearHeading and QuietSpot find
 * ground that is loaded, navigable and open before anything is spawned or ridden.
 */
namespace FairyRace;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

// The mount table at runtime: every row tames with its food and only that, takes its saddle, is
// ridden at its pace and tires by its stamina; flyers take off. Companions: befriended by feeding,
// commandable, no saddle.
public static class FefSelfTest273 {
    /// <summary>
    /// Fails the current step by throwing with the given message whenever a check is false; the
    /// steps collect no partial result after a throw.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// A null filter matches every row; otherwise a case-insensitive substring test, so a filter of
    /// "boar" matches the id "GiantBoar".
    /// </summary>
    private static bool Match(string id, string filter)
        => filter == null || id.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Snaps a point's height to the solid ground under it; with no zone system, or no solid height
    /// found, the point comes back unchanged.
    /// </summary>
    private static Vector3 Ground(Vector3 p) {
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out var y, 1000)) p.y = y;
        return p;
    }

    // Poll until the ground between two points is loaded and has a navmesh (and the beast, if any,
    // stands settled on it); show what wasn't ready when the cap hits.
    private static IEnumerator Ready(string what, Vector3 at, Vector3 to, Pathfinding.AgentType agent,
        Character beast, FefSelfTest120.StepFn Step, Action<string> Log, float max = 30f) {
        // Waits are measured in game time, so the loop ends only if time advances between the
        // yielded steps.
        float t0 = Time.time;
        float until = Time.time + max;
        string why = "";
        bool ok = false;
        // Each pass re-asks ReadyWhy and yields a 0.5 step that shows the current reason; an empty
        // reason ends the wait early.
        while (Time.time < until) {
            why = ReadyWhy(at, to, agent, beast);
            if (why.Length == 0) { ok = true; break; }
            yield return Step("tame: " + what + " - waiting for the ground (" + why + ")", () => { }, 0.5f);
        }
        // The closing step always runs, ready or not, and only logs; a timeout does not fail the
        // test, and the log carries the last reason seen.
        float took = Time.time - t0;
        yield return Step("tame: " + what + " - the ground is ready", () =>
            Log("  " + what + ": " + (ok ? "ready after " + took.ToString("0.0") + " s"
                : "NOT ready after " + max + " s (" + why + ")")), 0.1f);
    }

    /// <summary>
    /// Returns the first unmet condition as text, checked in order: active area, both zones, a
    /// navmesh path between the two points for the agent type, then the beast's footing and speed;
    /// an empty string means all hold.
    /// </summary>
    private static string ReadyWhy(Vector3 at, Vector3 to, Pathfinding.AgentType agent, Character beast) {
        var zs = ZoneSystem.instance;
        if (zs == null || !zs.IsActiveAreaLoaded()) return "the area around you is loading";
        if (!zs.IsZoneLoaded(at) || !zs.IsZoneLoaded(to)) return "the zone is loading";
        if (Pathfinding.instance == null || !Pathfinding.instance.HavePath(at, to, agent))
            return "no navmesh yet for " + agent;
        if (beast != null) {
            if (!beast.IsOnGround()) return "it isn't on the ground";
            // Above 0.6 speed it still counts as moving, so a beast dropped from a spawn or
            // teleport is waited out until it stops.
            if (beast.GetVelocity().magnitude > 0.6f) return "it's still settling";
        }
        return "";
    }

    // Teleport: position, and the body too.
    private static void Put(Player p, Vector3 at) {
        // The rigidbody is moved and stopped as well, since moving only the transform would leave
        // the body's position and speed to pull the player back or carry it on.
        p.transform.position = at;
        if (p.m_body != null) { p.m_body.position = at; p.m_body.linearVelocity = Vector3.zero; }
    }

    // Height of a character's feet above the ground.
    private static float Above(Character c) {
        // Starts from the feet's own height, so when no solid height is found the result is 0.
        float y = c.transform.position.y;
        if (ZoneSystem.instance.GetSolidHeight(c.transform.position, out var g, 1000)) y = g;
        return c.transform.position.y - y;
    }

    // The bearing to run toward: sweep the ring around the preferred forward for the first heading
    // whose first 30 m are flat dry ground with nothing in the way at chest height or low down;
    // return that heading and a why.
    private static Vector3 ClearHeading(Vector3 pos, Vector3 pref, out string why) {
        // The preferred direction is flattened; a near-zero one falls back to world forward.
        pref.y = 0f;
        pref = pref.sqrMagnitude > 0.01f ? pref.normalized : Vector3.forward;
        // The sweep hits these layers; terrain is included here but stripped for the low probe
        // below.
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "terrain", "vehicle", "tree");
        string near = null;
        for (int i = 0; i < 16; i++) {
            // Alternates sides at widening angles: i = 0, 1, 2, 3 give 0, -22.5, 22.5, -45
            // degrees, up to i = 15 at -180, so the 16 tries cover the whole ring nearest-first.
            float deg = (i % 2 == 0 ? 1f : -1f) * ((i + 1) / 2) * 22.5f;
            Vector3 fwd = Quaternion.Euler(0f, deg, 0f) * pref;
            string bad = null;
            float gy = Ground(pos).y;
            // Samples ground every 2 m out to 30 m (15 samples); each sample is compared with the
            // previous one, so a rise of more than 0.6 m between neighbours 2 m apart, or ground
            // within 0.3 m of the water level, rejects the heading.
            for (float s = 2f; s <= 30f && bad == null; s += 2f) {
                float gs = Ground(pos + fwd * s).y;
                if (gs < ZoneSystem.instance.m_waterLevel + 0.3f) bad = "water at " + s.ToString() + " m";
                else if (Mathf.Abs(gs - gy) > 0.6f) bad = "a " + (gs - gy).ToString("0.0") + " m step at "
                    + s.ToString() + " m";
                // Carrying the last height forward makes this a step test, not a test against the
                // start: a steady gentle slope passes.
                gy = gs;
            }
            // a wall or rock at chest height
            if (bad == null
                && Physics.SphereCast(pos + Vector3.up * 1.2f, 0.7f, fwd, out var hit, 25f, solid))
                bad = hit.collider.name + " at " + hit.distance.ToString("0") + " m";
            // and a low rock or stump the run would knock the mount's own feet on
            if (bad == null) {
                // Terrain is left out here because this probe sits just 0.6 m above the ground and
                // would otherwise hit the ground itself on any rise.
                int noTerrain = solid & ~LayerMask.GetMask("terrain");
                // The probe starts 1.5 m ahead of the position so it does not hit the beast
                // standing there.
                if (Physics.SphereCast(Ground(pos + fwd * 1.5f) + Vector3.up * 0.6f, 0.35f, fwd,
                        out var step, 24f, noTerrain))
                    bad = "low " + step.collider.name + " at " + step.distance.ToString("0") + " m";
            }
            if (bad == null) {
                // The reason notes what blocked the straight-on heading when a turned one was
                // chosen; callers test it for the "none" prefix.
                why = deg.ToString("0") + " deg off its facing" + (near != null ? " (straight on: " + near + ")" : "");
                return fwd;
            }
            // Only the first blocking reason is kept, which is the straight-on one since i = 0 is
            // tried first.
            if (near == null) near = bad;
        }
        // With nothing clear the caller still gets the preferred heading, and a reason starting
        // with "none" so it can react.
        why = "none clear (" + near + "), straight on";
        return pref; // straight on anyway
    }

    // A spot within 160 m: dry ground, no sanctuary, base or fire near it, open, with a clear
    // heading out and back.
    private static Vector3 QuietSpot(Vector3 from, out Vector3 heading, out string why) {
        // Terrain is not in this mask, so the open-space sphere below ignores hills and only
        // catches objects, pieces and trees.
        int solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
            "vehicle", "tree");
        // Rings every 20 m out to 160 m, one point at the centre and 12 points 30 degrees apart on
        // each other ring: 1 + 8 × 12 = 97 candidates, nearest first.
        for (float r = 0f; r <= 160f; r += 20f) {
            for (int a = 0; a < (r == 0f ? 1 : 12); a++) {
                Vector3 p = from + Quaternion.Euler(0f, a * 30f, 0f) * Vector3.forward * r;
                if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(p, out float y, 1000))
                    continue;
                p.y = y;
                // Ground less than 0.5 m above the water level is skipped.
                if (y < ZoneSystem.instance.m_waterLevel + 0.5f) continue;
                if (EffectArea.IsPointCloseToNoMonsterArea(p) != null) continue;
                if (EffectArea.IsPointInsideNoMonsterArea(p) != null) continue;
                // Fire, player base and burning areas within 30 m rule a point out.
                if (EffectArea.IsPointInsideArea(p, EffectArea.Type.Fire | EffectArea.Type.PlayerBase
                    | EffectArea.Type.Burning, 30f) != null) continue;
                // A 4 m sphere centred 2 m up must touch nothing solid, so the point has open room
                // around it.
                if (Physics.CheckSphere(p + Vector3.up * 2f, 4f, solid)) continue;
                // The point needs a clear run both ways: ClearHeading from world forward gives the
                // outward heading, and the reverse of that must also come back with a heading that
                // is not "none".
                Vector3 h = ClearHeading(p, Vector3.forward, out string bad);
                if (bad.StartsWith("none")) continue;
                ClearHeading(p, -h, out string bad0);
                if (bad0.StartsWith("none")) continue;
                heading = h;
                why = "heading " + bad;
                return p;
            }
        }
        // When nothing qualifies the caller gets its own position and world forward, and the
        // reason says so.
        heading = Vector3.forward;
        why = "none found within 160 m - where you stand";
        return from;
    }

    [FefScope("tame", "v273",
        Doc = "the FefMount table: each mount tames with its food, takes its saddle, is ridden at its pace; flyers take off; CreatureMounts off; filter = mount id text")]
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter) {
        // Rows split by the Companion flag: ridden mounts go through the saddle and ride steps,
        // companions through the befriend and command steps.
        var listed = FefMount.Table.Where(m => Match(m.Id, filter)).ToList();
        var rows = listed.Where(m => !m.Companion).ToList();
        var pals = listed.Where(m => m.Companion).ToList();
        // The player's alignment before the test, null if unset; every cleanup restores it, with
        // an empty code when it was null.
        string align0 = CD.Get(player, "fef_alignment", null);
        // Alignment is written both with CD.Set and CD.Mirror, and every change in this test goes
        // through this helper.
        Action<string> SetAlign = code => {
            CD.Set(player, "fef_alignment", code);
            CD.Mirror(player, "fef_alignment", code);
        };
        // The lox prefab, its Character and its saddle are the baseline that row pace and stamina
        // ratios are measured against.
        var lox = ZNetScene.instance.GetPrefab("Lox");
        var lc = lox != null ? lox.GetComponent<Character>() : null;
        var ls = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
        // God and ghost mode are saved here and put back after each row and at the end.
        bool god0 = player.InGodMode();
        bool ghost0 = player.InGhostMode();

        // Several steps drop a saddle or food in the bag: keep free slots, and give back every item
        // set aside at the end.
        var aside = new List<ItemDrop.ItemData>();
        // Auto pickup is off for the whole run so items lying near the player stay where they are;
        // the last step restores the saved value.
        bool pick0 = Player.m_enableAutoPickup;
        Player.m_enableAutoPickup = false;

        // Keeps at least 4 empty slots for saddles and food.
        yield return Step("tame: room in the bag for saddles and food", () => {
            Inventory inv = player.GetInventory();
            // If the bag has 1 empty slot, need is 3 and three items are taken out; with 4 or more
            // empty, nothing moves.
            int need = 4 - inv.GetEmptySlots();
            if (need <= 0) return;
            // Equipped items never move; the rest are ranked first by FefTestInventory.TestMade,
            // then from the bottom row and the rightmost column, and fewer than need move if fewer
            // qualify.
            var move = inv.GetAllItems().Where(i => !i.m_equipped && !player.IsItemEquiped(i))
                .OrderByDescending(FefTestInventory.TestMade).ThenByDescending(i => i.m_gridPos.y)
                .ThenByDescending(i => i.m_gridPos.x).Take(need).ToList();
            foreach (var i in move) {
                inv.RemoveItem(i);
                aside.Add(i);
            }
            Log("  the bag was full: set aside " + string.Join(", ",
                aside.Select(i => (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name)
                    + " x" + i.m_stack).ToArray()) + " (" + inv.GetEmptySlots() + " empty now)");
        }, 0.1f);

        // Problems for all rows are gathered into one list, logged as BREAK lines and thrown once,
        // so a single run reports every mismatch rather than the first.
        yield return Step("tame: every row is rigged (Tameable, foods, clock, saddle, pace, stamina)", () => {
            // Without the lox prefab and its saddle there is no baseline, so the step fails before
            // any row is checked.
            E(lc != null && ls != null, "no lox to compare with");
            var bad = new List<string>();
            foreach (var m in rows) {
                var pf = ZNetScene.instance.GetPrefab(m.PrefabName);
                if (pf == null) { bad.Add(m.Id + ": no creature " + m.PrefabName); continue; }
                // Any problem FefMount recorded for the row is reported, but the checks go on.
                if (FefMount.Problems.TryGetValue(m.Id, out var prob)) bad.Add(m.Id + ": " + prob);
                var tame = pf.GetComponent<Tameable>();
                var ai = pf.GetComponent<MonsterAI>();
                var c = pf.GetComponent<Character>();
                // A row whose creature is not a Humanoid with Tameable and MonsterAI skips its
                // remaining checks.
                if (tame == null || ai == null || !(c is Humanoid)) {
                    bad.Add(m.Id + ": not a tameable MonsterAI Humanoid");
                    continue;
                }
                // A null consume list counts as empty, and null entries are dropped before the
                // names are compared.
                var eats = (ai.m_consumeItems ?? new List<ItemDrop>()).Where(x => x != null)
                    .Select(x => x.name).ToList();
                // A food with no item prefab in ObjectDB is not checked; only foods that exist
                // must be in the creature's consume list.
                foreach (string f in m.Foods) {
                    if (ObjectDB.instance.GetItemPrefab(f) != null && !eats.Contains(f))
                        bad.Add(m.Id + " doesn't eat " + f);
                }
                // Row minutes against prefab seconds with 1 s of slack: a 30-minute row needs a
                // taming time within 1 s of 1800.
                if (Mathf.Abs(tame.m_tamingTime - m.TamingMinutes * 60f) > 1f)
                    bad.Add(m.Id + ": taming time " + tame.m_tamingTime);
                // The prefab must take exactly the row's saddle item, compared by reference.
                var saddle = FefMount.SaddleItem(m);
                if (saddle == null) bad.Add(m.Id + ": no saddle item " + m.SaddlePrefab);
                else if (tame.m_saddleItem != saddle) bad.Add(m.Id + ": takes " + (tame.m_saddleItem != null
                    ? tame.m_saddleItem.name : "no saddle"));
                // the saddle recipe: station and level from the row
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null
                    && r.m_item.name == m.SaddlePrefab);
                if (recipe == null || !recipe.m_enabled) bad.Add(m.Id + ": no saddle recipe");
                else if (recipe.m_craftingStation == null || recipe.m_craftingStation.name != m.SaddleStation
                    || recipe.m_minStationLevel != m.SaddleLevel)
                    bad.Add(m.Id + ": saddle made at " + (recipe.m_craftingStation != null
                        ? recipe.m_craftingStation.name : "hand") + " " + recipe.m_minStationLevel);
                // The pace, stamina and flyer checks sit inside the else, so they run only for a
                // row whose seat has an attach point.
                if (tame.m_saddle == null || tame.m_saddle.m_attachPoint == null)
                    bad.Add(m.Id + ": no seat");
                else {
                    // The seat keeps one sphere collider of its own (the mount stash aside); the lox
                    // saddle's colliders drag on the ground.
                    var sats = tame.m_saddle.GetComponentsInChildren<Collider>(true)
                        .Where(q => q.gameObject.name != "fef_mount_stash").ToArray();
                    // Exactly one collider may remain and it must be a sphere.
                    if (sats.Length != 1 || !(sats[0] is SphereCollider))
                        bad.Add(m.Id + ": the seat keeps the lox saddle's colliders (" + sats.Length
                            + ") - they drag on the ground");
                    // Expected run speed is the lox run speed times the row's ratio, within 0.05:
                    // with a lox run speed of 9 and a ratio of 1.2, the row needs 10.75 to 10.85.
                    if (Mathf.Abs(c.m_runSpeed - lc.m_runSpeed * m.RunVsLox) > 0.05f)
                        bad.Add(m.Id + ": run " + c.m_runSpeed.ToString("0.00") + " (lox "
                            + lc.m_runSpeed.ToString("0.00") + ")");
                    // Saddle stamina follows the same ratio rule against the lox saddle, within
                    // 0.5.
                    if (Mathf.Abs(tame.m_saddle.m_maxStamina - ls.m_maxStamina * m.StaminaVsLox) > 0.5f)
                        bad.Add(m.Id + ": stamina " + tame.m_saddle.m_maxStamina);
                    // The row's Flies flag must agree with FefFlyingSteed.IsFlyer in both
                    // directions.
                    if (m.Flies != FefFlyingSteed.IsFlyer(c))
                        bad.Add(m.Id + (m.Flies ? " doesn't fly" : " counts as a flyer"));
                    Log("  " + m.Id + ": eats " + string.Join(",", eats.ToArray())
                        + ", " + m.TamingMinutes + " min, run "
                        + c.m_runSpeed.ToString("0.0") + " (lox " + lc.m_runSpeed.ToString("0.0") + "), stamina "
                        + tame.m_saddle.m_maxStamina.ToString("0") + " (lox " + ls.m_maxStamina.ToString("0") + ")"
                        + (m.Flies ? ", flies" : ""));
                }
            }
            // what sets the giant boar and the dire wolf apart from the lox is pace and stamina
            var boar = FefMount.Get("GiantBoar");
            var wolf = FefMount.Get("DireWolf");
            // The giant boar row must be below the lox in both ratios and have no extra stash.
            if (boar.RunVsLox >= 1f || boar.StaminaVsLox >= 1f || boar.ExtraStash)
                bad.Add("the giant boar isn't slower, lower in stamina and stash-less next to the lox (answers Q22)");
            // The dire wolf must run faster than the lox and have a lower stamina ratio than the
            // giant boar.
            if (wolf.RunVsLox <= 1f || wolf.StaminaVsLox >= boar.StaminaVsLox)
                bad.Add("the dire wolf isn't fast with low stamina");
            foreach (string b in bad) Log("  BREAK " + b);
            E(bad.Count == 0, bad.Count + " problems (see the log)");
        }, 0.1f);

        // The worg and unicorn prefabs may be absent, but if present neither may carry a Tameable,
        // and neither may have a mount row.
        yield return Step("tame: not tameable - the worg; rows still waiting for their creature", () => {
            var wp = ZNetScene.instance.GetPrefab("FEF_Worg");
            E(wp == null || wp.GetComponent<Tameable>() == null, "the worg is tameable");
            var up = ZNetScene.instance.GetPrefab("FEF_Unicorn");
            E(up == null || up.GetComponent<Tameable>() == null,
                "the unicorn is tameable");
            E(FefMount.Get("Unicorn") == null && FefMount.Get("Worg") == null,
                "the unicorn or the worg has a FefMount row");
            Log("  foals at a nest wait for breeding (§6.3)");
        }, 0.1f);

        // Runs only when the filter matched at least one companion row.
        if (pals.Count > 0) yield return Step("tame: companions are rigged (Tameable, foods, commandable, no saddle, no clock)", () => {
            var bad = new List<string>();
            foreach (var m in pals) {
                var pf = ZNetScene.instance.GetPrefab(m.PrefabName);
                if (pf == null) { bad.Add(m.Id + ": no creature " + m.PrefabName); continue; }
                if (FefMount.Problems.TryGetValue(m.Id, out var prob)) bad.Add(m.Id + ": " + prob);
                var tame = pf.GetComponent<Tameable>();
                var ai = pf.GetComponent<MonsterAI>();
                if (tame == null || ai == null) { bad.Add(m.Id + ": not a tameable MonsterAI"); continue; }
                var eats = (ai.m_consumeItems ?? new List<ItemDrop>()).Where(x => x != null)
                    .Select(x => x.name).ToList();
                foreach (string f in m.Foods) {
                    if (ObjectDB.instance.GetItemPrefab(f) != null && !eats.Contains(f))
                        bad.Add(m.Id + " doesn't eat " + f);
                }
                // Companions must accept follow and stay commands and must have no saddle, no
                // saddle item and no flyer status.
                if (!tame.m_commandable) bad.Add(m.Id + ": can't be told to follow or stay");
                if (tame.m_saddle != null || tame.m_saddleItem != null) bad.Add(m.Id + ": has a saddle - companions aren't ridden");
                if (FefMount.SaddleItem(m) != null) bad.Add(m.Id + ": a saddle item exists");
                if (FefFlyingSteed.IsFlyer(pf.GetComponent<Character>())) bad.Add(m.Id + ": counts as a flying steed");
                Log("  " + m.Id + ": eats " + string.Join(",", eats.ToArray())
                    + ", befriend DC " + m.BefriendDc + " for evil players");
            }
            foreach (string b in bad) Log("  BREAK " + b);
            E(bad.Count == 0, bad.Count + " problems (see the log)");
        }, 0.1f);

        // The rule is switched off and LinkSaddles re-applied, then each mount row must lose its
        // saddle item, its recipe and its taming.
        yield return Step("tame: CreatureMounts off - no saddle, no recipe, no taming; back on", () => {
            E(FefCreatureRules.Mounts != null, "no CreatureMounts house rule");
            bool on = FefCreatureRules.Mounts.Value;
            try {
                FefCreatureRules.Mounts.Value = false;
                FefMount.LinkSaddles();
                foreach (var m in rows) {
                    var tame = ZNetScene.instance.GetPrefab(m.PrefabName)?.GetComponent<Tameable>();
                    var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null
                        && r.m_item != null && r.m_item.name == m.SaddlePrefab);
                    // With the rule off, a missing creature or Tameable also fails here.
                    E(tame != null && tame.m_saddleItem == null,
                        m.Id + " still takes a saddle with the rule off");
                    E(recipe == null || !recipe.m_enabled, m.Id + "'s saddle recipe is still on");
                    E(!FefMount.CanTame(tame), m.Id + " still tames with the rule off");
                }
            } finally {
                // The finally puts the rule and the saddle links back even when a check throws, so
                // a failure here leaves no row unsaddled.
                FefCreatureRules.Mounts.Value = on;
                FefMount.LinkSaddles();
            }
            // Once relinked, each row's prefab must again take exactly its own saddle item.
            foreach (var m in rows) {
                var tame = ZNetScene.instance.GetPrefab(m.PrefabName)?.GetComponent<Tameable>();
                E(tame?.m_saddleItem == FefMount.SaddleItem(m), m.Id + "'s saddle didn't come back");
            }
        }, 0.1f);

        // Pick the spot: somewhere quiet enough that nothing walks up while the test is set up.
        var quiet = player.transform.position;
        // These locals are filled in by the step lambda below and read by later steps and Ready
        // calls, which are made only after that step has been yielded.
        var heading = Vector3.forward;
        var home = player.transform.position;
        // Logs whether the starting point is near a sanctuary, base or fire, then picks the quiet
        // spot and its clear heading.
        yield return Step("tame: a quiet spot (no sanctuary, base or fire near it; open ground)", () => {
            Vector3 here = player.transform.position;
            Log("  you start at " + here.ToString("F0") + ": sanctuary "
                + (EffectArea.IsPointCloseToNoMonsterArea(here) != null) + ", base/fire near "
                + (EffectArea.IsPointInsideArea(here, EffectArea.Type.Fire | EffectArea.Type.PlayerBase
                    | EffectArea.Type.Burning, 25f) != null));
            quiet = FefSelfTest273.QuietSpot(here, out heading, out string why);
            Log("  quiet spot " + quiet.ToString("F0") + ", " + Vector3.Distance(here, quiet).ToString("0")
                + " m away: " + why);
            // The player is made invulnerable and unseen, and placed 40 m back from the spot
            // against the heading, out of the way of the run.
            player.SetGodMode(true);
            player.SetGhostMode(true);
            Put(player, Ground(quiet - heading * 40f) + Vector3.up * 0.2f);
        }, 4f);

        // Waits up to 45 s for a humanoid path from the spot 25 m along the heading; the nested
        // coroutine is pumped by hand so its steps pass through to the caller's runner.
        var spotReady = FefSelfTest273.Ready("the quiet spot", Ground(quiet),
            Ground(quiet + heading * 25f), Pathfinding.AgentType.Humanoid, null, Step, Log, 45f);
        while (spotReady.MoveNext()) yield return spotReady.Current;

        // companions whose AI is off while a row is tamed; back on when the row is done
        var parked = new List<BaseAI>();

        // These locals carry one row's creature, food, ride start point, starting stamina and
        // counters from step to step.
        foreach (var m in rows) {
            GameObject go = null;
            Character c = null;
            Tameable tame = null;
            ItemDrop food = null;
            Vector3 start = Vector3.zero;
            float st0 = 0f;
            int take0 = 0;
            int tilt0 = 0;
            FefMountProbe probe = null;

            // The path check uses the creature's own agent type, falling back to Humanoid when the
            // prefab has no AI.
            var agent = ZNetScene.instance.GetPrefab(m.PrefabName)?.GetComponent<BaseAI>()?.m_pathAgentType
                ?? Pathfinding.AgentType.Humanoid;
            // The path checked runs from the spot to the food point 1.5 m behind it against the
            // heading.
            var wait = FefSelfTest273.Ready(m.Id + "'s spot", Ground(quiet), Ground(quiet - heading * 1.5f),
                agent, null, Step, Log, 30f);
            while (wait.MoveNext()) yield return wait.Current;

            yield return Step("tame " + m.Id + ": spawned wild, you unseen, food dropped by it", () => {
                // God and ghost are set again because the previous row's cleanup restored the
                // saved modes.
                player.SetGodMode(true);
                player.SetGhostMode(true);
                var pf = ZNetScene.instance.GetPrefab(m.PrefabName);
                E(pf != null, "no " + m.PrefabName);
                var spot = Ground(quiet) + Vector3.up * 0.3f;
                var near = new List<Character>();
                // Within 90 m, wild non-boss creatures are removed so nothing fights or eats the
                // bait.
                Character.GetCharactersInRange(spot, 90f, near);
                var alive = near.Where(x => x != null && !x.IsPlayer() && !x.IsTamed() && !x.IsBoss()).ToList();
                foreach (var x in alive) FefSelfTest186.Remove(x.gameObject);
                if (alive.Count > 0) Log("  cleared from the spot: " + string.Join(", ",
                    alive.Select(x => x.m_name).ToArray()));
                // tame companions near the spot would come for the food: park their AI until this
                // row finishes
                foreach (var t in near.Where(x => x != null && !x.IsPlayer() && x.IsTamed())) {
                    var ba = t.GetBaseAI();
                    if (ba != null && ba.enabled) { ba.enabled = false; parked.Add(ba); }
                }
                if (parked.Count > 0) Log("  tame companions parked (AI off) while it is tamed: "
                    + string.Join(", ", parked.Select(b => b.GetComponent<Character>()?.m_name
                        ?? ((Component)b).name).ToArray()));
                // It faces against the heading, toward where the player stands, and the food lands
                // 1.5 m in front of it.
                go = UnityEngine.Object.Instantiate(pf, spot, Quaternion.LookRotation(-heading));
                c = go.GetComponent<Character>();
                tame = go.GetComponent<Tameable>();
                // The fresh spawn must be wild and hungry, or the taming step would prove nothing.
                E(c != null && tame != null && !c.IsTamed(), "not a wild tameable");
                E(tame.IsHungry(), "it starts fed");
                var bait = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(m.Foods[0]),
                    Ground(spot - heading * 1.5f) + Vector3.up * 0.3f, Quaternion.identity);
                food = bait.GetComponent<ItemDrop>();
                // Five of the row's first food, watched by FefTameFoodWatch.
                food.SetStack(5);
                bait.AddComponent<FefTameFoodWatch>();
                // you stand far off, and it can neither see nor hear you
                Put(player, Ground(spot - heading * 40f) + Vector3.up * 0.2f);
                var near2 = new List<Character>();
                Character.GetCharactersInRange(spot, 50f, near2);
                Log("  near it: " + string.Join(", ", near2.Where(x => x != c && x != player).Select(x
                    => x.m_name + (x.IsTamed() ? " (tame)" : "") + " "
                    + Vector3.Distance(x.transform.position, spot).ToString("0") + " m").ToArray()));
                // Zero sight and hearing, no alert and no targets, so the far-off player cannot
                // turn it from the food.
                var ai = c.GetBaseAI();
                ai.m_viewRange = 0f;
                ai.m_hearRange = 0f;
                ai.SetAlerted(false);
                if (ai is MonsterAI m0) { m0.m_targetCreature = null; m0.m_targetStatic = null; }
                go.AddComponent<FefTameCalm>();
                // FefTameAte counts meals through the AI's consumed-item event, and that count is
                // logged if it stays hungry.
                var ate = go.AddComponent<FefTameAte>();
                var mai = go.GetComponent<MonsterAI>();
                if (mai != null) mai.m_onConsumedItem += ate.Ate;
            }, 14f);

            // Up to two extra tries, stopping as soon as it has eaten or is gone.
            for (int tries = 0; tries < 2; tries++) {
                if (c == null || !tame.IsHungry()) break;
                yield return Step("tame " + m.Id + ": still hungry - fresh food at its mouth (" + (tries + 1) + ")", () => {
                    // Counts drops of the food within 40 m of it, for the log only.
                    var drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                        .Where(x => x != null && x.m_itemData.m_dropPrefab != null
                            && x.m_itemData.m_dropPrefab.name == m.Foods[0]
                            && Vector3.Distance(x.transform.position, c.transform.position) < 40f).ToList();
                    Log("  still hungry: food " + (food != null ? food.m_itemData.m_stack.ToString()
                        + " at " + Vector3.Distance(food.transform.position, c.transform.position).ToString("0.0")
                        + " m" : "gone") + ", " + m.Foods[0] + " drops within 40 m: " + drops.Count
                        + ", it stands at " + c.transform.position.ToString("F1")
                        + (c.IsOnGround() ? "" : " (not on the ground)") + ", alerted "
                        + c.GetBaseAI().IsAlerted() + "; it ate "
                        + (go.GetComponent<FefTameAte>()?.Count ?? -1) + " times, Tameables "
                        + go.GetComponents<Tameable>().Length + ", fed for " + tame.m_fedDuration.ToString("0")
                        + " s, last fed " + (ZNet.instance.GetTime()
                            - new DateTime(c.m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds.ToString("0") + " s ago");
                    // fresh food at the mouth each time
                    var proto = ObjectDB.instance.GetItemPrefab(m.Foods[0]);
                    // The old food is removed and a fresh stack of five is dropped 1.2 m in front
                    // of where it now faces.
                    Vector3 fat = Ground(c.transform.position + c.transform.forward * 1.2f) + Vector3.up * 0.3f;
                    if (food != null) FefSelfTest186.Remove(food.gameObject);
                    food = UnityEngine.Object.Instantiate(proto, fat, Quaternion.identity).GetComponent<ItemDrop>();
                    food.SetStack(5);
                    food.gameObject.AddComponent<FefTameFoodWatch>();
                }, 8f);
            }

            // It must no longer be hungry; the logs show its alert state and any times FefTameCalm
            // had to calm it.
            yield return Step("tame " + m.Id + ": it eats, and tames", () => {
                E(c != null, "it's gone");
                Log("  hungry " + tame.IsHungry() + ", alerted " + c.GetBaseAI().IsAlerted()
                    + ", food left " + (food != null ? food.m_itemData.m_stack.ToString() : "none"));
                var cm = go != null ? go.GetComponent<FefTameCalm>() : null;
                if (cm != null && cm.Calmed > 0)
                    Log("  calmed " + cm.Calmed + " times; first alerted by " + cm.First);
                E(!tame.IsHungry(), "it didn't eat " + m.Foods[0]);
                // cut the taming clock short
                c.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 2f);
            }, 4f);

            // Ghost mode comes off and the player stands 2.5 m to its right, then the saddle goes
            // into the bag and must be accepted through UseItem.
            yield return Step("tame " + m.Id + ": tamed; it takes its saddle", () => {
                E(c.IsTamed(), "not tamed (" + Localization.instance.Localize(tame.GetStatusString()) + ")");
                var calmComp = go.GetComponent<FefTameCalm>();
                // Removing FefTameCalm before the ride leaves the tamed beast's own behaviour in
                // charge.
                if (calmComp != null) UnityEngine.Object.Destroy(calmComp);
                player.SetGhostMode(false);
                Vector3 ride = Ground(c.transform.position + c.transform.right * 2.5f) + Vector3.up * 0.2f;
                Put(player, ride);
                Inventory inv = player.GetInventory();
                inv.AddItem(m.SaddlePrefab, 1, 1, 0, 0L, "", false, false);
                var saddle = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                    && i.m_dropPrefab.name == m.SaddlePrefab);
                E(saddle != null, "no saddle in the bag");
                E(tame.UseItem(player, saddle), "it won't take the saddle");
            }, 1.5f);

            // Thirty drop-list rolls on the tamed creature must produce none of the wild-only
            // items; the log then says whether the drop table lists them at all.
            if (m.WildOnlyDrops != null) yield return Step("tame " + m.Id + ": a tamed one never drops "
                + string.Join(", ", m.WildOnlyDrops), () => {
                var cd = c.GetComponent<CharacterDrop>();
                E(cd != null, "no drops at all");
                int hits = 0;
                for (int roll = 0; roll < 30; roll++)
                    hits += cd.GenerateDropList().Count(kv => kv.Key != null && m.WildOnlyDrops.Contains(kv.Key.name));
                E(hits == 0, "a tamed " + m.Id + " dropped a wild-only part " + hits + " times in 30 rolls");
                bool inTable = cd.m_drops.Any(dr => dr.m_prefab != null && m.WildOnlyDrops.Contains(dr.m_prefab.name));
                Log("  30 rolls tamed: none" + (inTable ? " (the wild drop table lists it)"
                    : " - the drop table doesn't list it at all"));
            }, 0.1f);

            // Sets a chaotic evil alignment and forces the roll to 20, then mounting must be
            // refused: the refusal counter goes up and the player is not riding.
            if (m.RefusesEvil) yield return Step("tame " + m.Id + ": it won't carry you while you're evil-aligned", () => {
                E(tame.m_saddle.gameObject.activeInHierarchy, "no saddle on it");
                int r0 = FefMount_Rider_Patch.Refused;
                SetAlign("CE");
                try {
                    E(FefBestiaryBatch.IsEvil(player), "the alignment didn't take");
                    FefMounted.TestRoll = 20;
                    Put(player, tame.m_saddle.transform.position + c.transform.right * 1.5f);
                    tame.m_saddle.Interact(player, false, false);
                    E(FefMount_Rider_Patch.Refused > r0, "no refusal");
                    E(!player.IsRiding(), "it carried an evil rider");
                } finally {
                    SetAlign(align0 ?? "");
                    if (player.IsRiding()) player.StopDoodadControl();
                }
                Log("  refused (alignment back to " + FefAlignment.Get(player) + ")");
            }, 1f);

            // Before the ride, waits for a path 25 m along the heading with its own agent type and
            // for the beast itself to be grounded and still.
            if (c != null) {
                wait = FefSelfTest273.Ready(m.Id + " before the ride", Ground(c.transform.position),
                    Ground(c.transform.position + heading * 25f), c.GetBaseAI().m_pathAgentType, c, Step, Log, 30f);
                while (wait.MoveNext()) yield return wait.Current;
            }

            yield return Step("tame " + m.Id + ": mounted", () => {
                E(tame.m_saddle.gameObject.activeInHierarchy, "no saddle on it");
                // An evil player is switched to neutral good so a row that refuses evil riders can
                // still be mounted here.
                if (m.RefusesEvil && FefBestiaryBatch.IsEvil(player)) SetAlign("NG");
                FefMounted.TestRoll = 20;
                var seat = tame.m_saddle;
                Put(player, seat.transform.position + c.transform.right * 1.5f);
                seat.Interact(player, false, false);
            }, 2.5f);

            // If no heading is clear from where it stands, it is moved back onto the quiet spot
            // and the heading is taken from there.
            yield return Step("tame " + m.Id + ": ridden - it runs at its pace and tires", () => {
                E(player.IsRiding() && FefFlyingSteed.RiddenBy(player) == c, "not riding it");
                Vector3 dir = ClearHeading(c.transform.position, c.transform.forward, out string why);
                if (why.StartsWith("none")) {
                    var back = Ground(quiet) + Vector3.up * 0.3f;
                    c.transform.position = back;
                    if (c.m_body != null) { c.m_body.position = back; c.m_body.linearVelocity = Vector3.zero; }
                    dir = ClearHeading(back, heading, out why);
                    Log("  off the quiet spot (" + why + "): stood back on it");
                }
                Log("  heading " + why);
                // Faces it along the chosen heading and records the start point, stamina and
                // ground-tilt counter before sending forward input along it.
                c.transform.rotation = Quaternion.LookRotation(dir);
                start = c.transform.position;
                st0 = tame.m_saddle.GetStamina();
                tilt0 = FefMount_GroundTilt_Patch.Fixed;
                // FefMountProbe is added for the run; its lines are logged and it is destroyed in
                // the next step.
                probe = go.AddComponent<FefMountProbe>();
                tame.m_saddle.ApplyControlls(Vector3.forward, dir, true, false, false);
            }, 4f);

            // failing fast if the ride ends or never runs
            yield return FefSelfWait.Until(() => !player.IsRiding() || probe == null
                || (new Vector2(c.transform.position.x - start.x, c.transform.position.z - start.z)
                        .magnitude > c.m_runSpeed * 4f * 0.4f
                    && tame.m_saddle.GetStamina() < st0 - 1f), 20f, "the steed to run off and tire", Log);

            // The pass mark is 40% of four seconds at run speed: with a run speed of 10 it must
            // cover more than 16 m across the ground, and lose more than 1 stamina.
            yield return Step("tame " + m.Id + ": ... how far and how tired", () => {
                var moved = c.transform.position - start;
                float run = new Vector2(moved.x, moved.z).magnitude;
                float stamAfter = tame.m_saddle.GetStamina();
                Log("  ran " + run.ToString("0.0") + " m in 4 s (run speed "
                    + c.m_runSpeed.ToString("0.0") + "), stamina " + st0.ToString("0") + " -> "
                    + stamAfter.ToString("0") + " of " + tame.m_saddle.m_maxStamina.ToString("0"));
                if (probe != null) {
                    foreach (string line in probe.Lines) Log("    " + line);
                    UnityEngine.Object.Destroy(probe);
                    probe = null;
                }
                Log("  scale " + c.transform.localScale.x.ToString("0.00")
                    + ", ground-tilt normal kept unit-length " + (FefMount_GroundTilt_Patch.Fixed - tilt0)
                    + " times, sliding " + c.m_sliding);
                // Sliding is read before the brake input below, which changes how it moves.
                bool sliding = c.m_sliding;
                // Backward input brakes it before the checks, so a failed check does not leave it
                // running.
                if (player.IsRiding()) tame.m_saddle.ApplyControlls(Vector3.back,
                    c.transform.forward, false, false, false);
                E(!sliding, "it slides on the flat while ridden (the scaled ground-tilt normal)");
                E(run > c.m_runSpeed * 4f * 0.4f, "it didn't run off (" + run.ToString("0.0") + " m)");
                E(stamAfter < st0 - 1f, "running cost no stamina");
            }, 0.5f);

            // Flyers only: hold ascend, then check that it is airborne.
            if (m.Flies) {
                yield return Step("tame " + m.Id + ": Ascend held", () => {
                    // if the ride ended in the water, stand it back on the quiet spot before the lift
                    var spot = FefSelfTest273.Ground(quiet) + Vector3.up * 0.3f;
                    // Ground within 0.5 m of the water level, a body within 0.3 m of it, or
                    // swimming counts as being in the water.
                    if (FefSelfTest273.Ground(c.transform.position).y < ZoneSystem.instance.m_waterLevel + 0.5f
                        || c.transform.position.y < ZoneSystem.instance.m_waterLevel + 0.3f || c.IsSwimming()) {
                        Log("  it ended the ride in the water (y " + c.transform.position.y.ToString("0.0")
                            + "): stood back on the quiet spot for the takeoff");
                        c.transform.position = spot;
                        if (c.m_body != null) { c.m_body.position = spot; c.m_body.linearVelocity = Vector3.zero; }
                    }
                    // The takeoff counter is recorded before ascend is held, so the next step can
                    // see whether it rose.
                    take0 = FefFlyingSteed.Takeoffs;
                    FefFlyingSteed.TestAscend = true;
                }, 3f);

                // It must be more than 4 m above the ground, flying, and counted as a new takeoff.
                yield return Step("tame " + m.Id + ": it takes off", () => {
                    float above = Above(c);
                    Log("  " + above.ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(c));
                    Log("  takeoffs +" + (FefFlyingSteed.Takeoffs - take0)
                        + ", stamina " + (tame.m_saddle != null ? tame.m_saddle.GetStamina().ToString("0.0") : "-")
                        + ", velocity " + (c.m_body != null ? c.m_body.velocity.ToString("0.0") : "-")
                        + ", on " + c.transform.position.ToString("0") + ", ground "
                        + FefSelfTest273.Ground(c.transform.position).y.ToString("0.0")
                        + ", water level " + ZoneSystem.instance.m_waterLevel.ToString("0.0"));
                    E(FefFlyingSteed.Takeoffs > take0 && FefFlyingSteed.Flying(c) && above > 4f,
                        "it didn't take off (" + above.ToString("0.0") + " m)");
                    // Ascend is swapped for descend so it comes back down before dismounting.
                    FefFlyingSteed.TestAscend = false;
                    FefFlyingSteed.TestDescend = true;
                }, 8f);
            }

            // Clears all test flags and the forced roll, removes the creature and its food,
            // re-enables parked AI and restores the player's modes and alignment.
            yield return Step("tame " + m.Id + ": dismount and clean up", () => {
                FefFlyingSteed.TestAscend = false;
                FefFlyingSteed.TestDescend = false;
                FefFlyingSteed.TestMove = Vector3.zero;
                player.StopDoodadControl();
                FefMounted.TestRoll = -1;
                if (go != null) FefSelfTest186.Remove(go);
                if (food != null) FefSelfTest186.Remove(food.gameObject);
                foreach (var b in parked) {
                    if (b != null) b.enabled = true;
                }
                parked.Clear();
                player.SetGhostMode(ghost0);
                player.SetGodMode(god0);
                SetAlign(align0 ?? "");
            }, 1f);
        }

        // The companions: fed by an evil or a good player, then told to follow and stay.
        foreach (var m in pals) {
            // Shared between this companion's steps: the first spawn, the second spawn, the
            // greyling, and its starting health.
            Character c = null, c2 = null, foe = null;
            Tameable tame = null, tame2 = null;
            float foeHp = 0f;

            // the companion's food from the bag, five more if there is none
            ItemDrop.ItemData MakeFood() {
                Inventory inv = player.GetInventory();
                var held = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                    && i.m_dropPrefab.name == m.Foods[0]);
                if (held == null) {
                    inv.AddItem(m.Foods[0], 5, 1, 0, 0L, "", false, false);
                    held = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null
                        && i.m_dropPrefab.name == m.Foods[0]);
                }
                return held;
            }

            // a wild one on the ground, facing you, that can neither see nor hear
            Character Spawn(Vector3 at) {
                var beast = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(m.PrefabName),
                    Ground(at) + Vector3.up * 0.5f, Quaternion.LookRotation(-heading)).GetComponent<Character>();
                var sense = beast.GetBaseAI();
                sense.m_viewRange = 0f;
                sense.m_hearRange = 0f;
                return beast;
            }

            var agent = ZNetScene.instance.GetPrefab(m.PrefabName)?.GetComponent<BaseAI>()?.m_pathAgentType
                ?? Pathfinding.AgentType.Humanoid;
            // The path is checked 6 m along the heading, past where the player stands 3 m out.
            var wait = FefSelfTest273.Ready(m.Id + "'s spot", Ground(quiet), Ground(quiet + heading * 6f),
                agent, null, Step, Log, 30f);
            while (wait.MoveNext()) yield return wait.Current;

            // Ghost mode is off so the player can feed it by hand.
            yield return Step("tame " + m.Id + ": an evil player's feed - a low Animal Handling roll fails, a high one befriends", () => {
                player.SetGodMode(true);
                player.SetGhostMode(false);
                E(ZNetScene.instance.GetPrefab(m.PrefabName) != null, "no " + m.PrefabName);
                Put(player, Ground(quiet + heading * 3f) + Vector3.up * 0.2f);
                c = Spawn(quiet);
                tame = c.GetComponent<Tameable>();
                E(tame != null && !c.IsTamed(), "not a wild tameable");
                // A neutral evil alignment makes the befriending roll decide the feed.
                SetAlign("NE");
                try {
                    int r0 = FefMount.Refused;
                    var food = MakeFood();
                    int st0 = food.m_stack;
                    FefMount.TestRoll = 4; // a roll that fails on any row
                    E(tame.UseItem(player, food), "it won't take " + m.Foods[0] + " from your hand");
                    E(FefMount.Refused > r0 && !c.IsTamed(), "a failed roll befriended it ("
                        + FefMount.LastBefriend + ")");
                    // If the feed used up the last item, the old stack has left the bag and
                    // MakeFood hands back a new one; otherwise the old stack must be smaller.
                    E(MakeFood() != food || food.m_stack < st0, "the food wasn't eaten");
                    // A forced roll of 18 on the second feed must befriend it.
                    FefMount.TestRoll = 18;
                    E(tame.UseItem(player, MakeFood()), "it won't take a second feed");
                    E(c.IsTamed(), "a high roll didn't befriend it (" + FefMount.LastBefriend + ")");
                    Log("  " + FefMount.LastBefriend);
                } finally {
                    // The forced roll and the alignment are reset even if a check throws.
                    FefMount.TestRoll = -1;
                    SetAlign(align0 ?? "");
                }
            }, 1f);

            // The second one spawns 4 m to the right of the heading, clear of the first.
            yield return Step("tame " + m.Id + ": a non-evil player befriends one on the first feed (not with CreatureMounts off)", () => {
                if (FefBestiaryBatch.IsEvil(player)) SetAlign("NG");
                c2 = Spawn(quiet + Vector3.Cross(Vector3.up, heading) * 4f);
                tame2 = c2.GetComponent<Tameable>();
                bool on = FefCreatureRules.Mounts.Value;
                try {
                    // switched off, the feeding can't befriend at all
                    FefCreatureRules.Mounts.Value = false;
                    tame2.UseItem(player, MakeFood());
                    E(!c2.IsTamed(), "befriended with CreatureMounts off");
                } finally {
                    FefCreatureRules.Mounts.Value = on;
                }
                // With the rule back on, one feed from a non-evil player must befriend it, and it
                // must not take a saddle.
                E(tame2.UseItem(player, MakeFood()), "it won't take " + m.Foods[0]);
                E(c2.IsTamed(), "one feed didn't befriend it (" + FefMount.LastBefriend + ")");
                E(tame2.m_saddle == null && !tame2.HaveSaddle(), "it takes a saddle");
            }, 1.2f);

            // The first Use must set the player as its follow target.
            yield return Step("tame " + m.Id + ": Use - it follows you", () => {
                var ai = c2.GetComponent<MonsterAI>();
                tame2.Interact(player, false, false);
                E(ai.GetFollowTarget() == player.gameObject, "it doesn't follow you");
            }, 1.3f);

            // it stays, gets its senses back, and a sturdy greyling is set beside it
            yield return Step("tame " + m.Id + ": Use again - it stays", () => {
                var ai = c2.GetComponent<MonsterAI>();
                tame2.Interact(player, false, false);
                E(ai.GetFollowTarget() == null, "it still follows you");
                var hai = ZNetScene.instance.GetPrefab(m.PrefabName).GetComponent<BaseAI>();
                var cai = c2.GetBaseAI();
                // Sight and hearing are restored to the prefab's values, and never less than 20 m,
                // so it can notice the greyling.
                cai.m_viewRange = Mathf.Max(hai.m_viewRange, 20f);
                cai.m_hearRange = Mathf.Max(hai.m_hearRange, 20f);
                // The player goes unseen so the greyling's attention stays on the companion.
                player.SetGhostMode(true);
                var crowd = new List<Character>();
                Character.GetCharactersInRange(c2.transform.position, 40f, crowd);
                // Wild non-boss creatures within 40 m, other than the two spawns, are removed so
                // only the greyling is near.
                foreach (var x in crowd.Where(x => x != null && x != c && x != c2
                    && !x.IsPlayer() && !x.IsTamed() && !x.IsBoss()).ToList()) FefSelfTest186.Remove(x.gameObject);
                var g = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greyling"),
                    Ground(c2.transform.position + c2.transform.forward * 3f) + Vector3.up * 0.3f, Quaternion.identity);
                foe = g.GetComponent<Character>();
                foeHp = foe.GetHealth();
                // 2000 health keeps the greyling alive long enough to see whether the companion
                // attacks it.
                foe.SetMaxHealth(2000f);
                foe.SetHealth(2000f);
                foeHp = 2000f;
            }, 8f);

            // Passes if the greyling is gone, dead, has lost more than 0.5 health, or is the
            // companion's current target.
            yield return Step("tame " + m.Id + ": it fights the monster beside it", () => {
                var ai = c2.GetComponent<MonsterAI>();
                bool killed = foe != null && foe.GetHealth() < foeHp - 0.5f;
                var tgt = ai.GetTargetCreature();
                Log("  target " + (tgt != null ? tgt.m_name : "none") + ", greyling health "
                    + (foe != null ? foe.GetHealth().ToString("0") : "gone") + " of " + foeHp.ToString("0"));
                E(foe == null || foe.IsDead() || killed || tgt == foe, "it ignored the greyling");
            }, 0.1f);

            // Removes both spawns and the greyling and restores the player's alignment and modes.
            yield return Step("tame " + m.Id + ": clean up", () => {
                foreach (var x in new[] { c, c2, foe })
                    if (x != null) FefSelfTest186.Remove(x.gameObject);
                SetAlign(align0 ?? "");
                player.SetGhostMode(ghost0);
                player.SetGodMode(god0);
            }, 0.5f);
        }

        // Returns the player to the starting ground, restores alignment, modes and auto pickup,
        // and puts back every set-aside item, logging any that no longer fit.
        yield return Step("tame: back where you started", () => {
            Put(player, Ground(home) + Vector3.up * 0.3f);
            SetAlign(align0 ?? "");
            player.SetGhostMode(ghost0);
            player.SetGodMode(god0);
            Player.m_enableAutoPickup = pick0;
            foreach (var item in aside) {
                if (!player.GetInventory().AddItem(item))
                    Log("  couldn't give back " + item.m_shared.m_name);
            }
            aside.Clear();
        }, 2f);
    }
}
