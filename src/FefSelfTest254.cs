/*
 * Runs an in-game self-test of the hippogriff mount as a coroutine. Each yield hands the caller's
 * Step function a label and an action, sometimes followed by a number, and any failed check throws
 * through E. Run frees bag space and checks the prefab and the saddle recipe. It then spawns a
 * wild one, checks that it flees without striking, feeds it berries until it is tamed, saddles and
 * mounts it, and drives take-off, level flight and landing through the static test flags on
 * FefFlyingSteed. The steps share the locals declared at the top of Run, so they only work in this
 * order; the baselines captured early are compared or restored later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    // Self-test for the hippogriff mount: taming, saddling, riding and flight.
    public static class FefSelfTest254
    {
        /// <summary>
        /// Throws an Exception carrying the message when the condition is false, so a failing check
        /// ends the step's action at that point and the message becomes the failure text.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// The photo folder is a "hippomount" folder inside "fef-photos" under the BepInEx root;
        /// Run creates it before any shot is taken.
        /// </summary>
        static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "hippomount");

        /// <summary>
        /// Gives the height of the character's origin over the ground below it, as reported by
        /// FefHippoFlight.Below. The take-off check uses it with a 6 m floor and the landing check
        /// with a 1.5 m ceiling.
        /// </summary>
        static float Above(Character c) => c.transform.position.y - FefHippoFlight.Below(c.transform.position);

        /// <summary>
        /// Moves the player by setting both the transform and the rigidbody position, and zeroes
        /// the body's velocity so no momentum carries over to the new spot.
        /// </summary>
        static void Put(Player p, Vector3 at)
        {
            p.transform.position = at;
            if (p.m_body != null) { p.m_body.position = at; p.m_body.linearVelocity = Vector3.zero; }
        }

        /// <summary>
        /// Drops a point onto the solid surface below it when the zone system finds one within the
        /// 1000 limit. Otherwise, for example when ZoneSystem.instance is null, the point comes
        /// back with its height unchanged.
        /// </summary>
        static Vector3 Ground(Vector3 p)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(p, out float h, 1000)) p.y = h;
            return p;
        }

        /// <summary>
        /// Queues a photo centred on the creature, taken once FefShotView.AfterPose calls back. The
        /// null check inside the callback covers a creature destroyed before that happens. Callers
        /// build `from` from the creature's own axes, for example 5 m ahead, 3 m to the right and
        /// 1.5 m up.
        /// </summary>
        static void Shot(string file, Character c, Vector3 from)
        {
            FefShotView.AfterPose(c != null ? c.gameObject : null,
                () => { if (c != null) FefShotView.Photo(file, c.GetCenterPoint(), from, c.gameObject, 45f, 900, Dir, false); });
        }

        /// <summary>
        /// The locals below are captured by the step lambdas and carry state from one step to the
        /// next. The saved counters, health values and settings are read by later steps, so a step
        /// can't be moved ahead of the one that fills in its values.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            GameObject pf = null, go = null;
            Character hg = null;
            Tameable tame = null;
            // God mode, debug time of day and debug time are saved here and written back in the
            // cleanup step; the saved time is 0.5 when EnvMan isn't present.
            bool god0 = player.InGodMode();
            bool dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            float t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            int saddles0 = 0;
            ItemDrop berries = null;
            float hp0 = 0f, dist0 = 0f, hpRide = 0f, view0 = 0f, hear0 = 0f;
            HitData hit0 = null;
            // The counters on the other classes keep growing across runs, so each check compares
            // against the value saved just before its phase rather than against zero.
            int flee0 = 0, take0 = 0, land0 = 0, flap0 = 0, climbs0 = 0, calls0 = 0, hold0 = 0;
            float dt0 = 0f, time0 = 0f;
            Vector3 start = Vector3.zero;
            // Holds the items taken out of the bag to make room for the saddle; cleanup adds each
            // one back and logs any that no longer fit.
            var aside = new List<ItemDrop.ItemData>();
            bool pick0 = Player.m_enableAutoPickup;
            // The old setting in pick0 is put back in the cleanup step.
            Player.m_enableAutoPickup = false;   // loose items get vacuumed straight back otherwise

            // Makes sure the bag has at least two empty slots. With 0 empty, need is 2 and two
            // items are set aside; with 1 empty, one item is set aside; with 2 or more, nothing
            // changes.
            yield return Step("v254 room in the bag for the saddle", () =>
            {
                var inv = player.GetInventory();
                int need = 2 - inv.GetEmptySlots();
                if (need <= 0) return;
                // Only unequipped items are candidates. They are ordered by
                // FefTestInventory.TestMade descending, then by highest grid row, then highest
                // column, so the last cells in the grid go first among equals.
                var loose = inv.GetAllItems().Where(i => !i.m_equipped && !player.IsItemEquiped(i))
                    .OrderByDescending(FefTestInventory.TestMade).ThenByDescending(i => i.m_gridPos.y)
                    .ThenByDescending(i => i.m_gridPos.x).Take(need).ToList();
                // The removed ItemData objects are kept whole in aside, so cleanup can add the
                // same items back with their stacks.
                foreach (var i in loose) { inv.RemoveItem(i); aside.Add(i); }
                Log("  the bag was full: set aside " + string.Join(", ", aside.Select(i =>
                    (i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack).ToArray()) +
                    " (" + inv.GetEmptySlots() + " empty now)");
            });

            yield return Step("v254 the hippogriff prefab", () =>
            {
                // clear raspberries left lying around by earlier tests
                foreach (ItemDrop it in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (it != null && it.name.StartsWith("Raspberry") &&
                        Vector3.Distance(it.transform.position, player.transform.position) < 150f)
                        FefSelfTest186.Remove(it.gameObject);
                // The rest of this step reads components off the prefab itself, so the spawned
                // copy carries the same setup.
                pf = ZNetScene.instance.GetPrefab(FefHippogriffMount.PrefabName);
                E(pf != null, "no " + FefHippogriffMount.PrefabName);
                Log("  base " + (FefBestiary.BaseUsed.TryGetValue("Hippogriff", out var b) ? b : "?") +
                    ", size fix " + FefHippogriffMount.LastSizeFix.ToString("0.00") + " x hips fit " +
                    FefHippogriffMount.LastHipsFit.ToString("0.00") + ", root scale " + pf.transform.localScale.x.ToString("0.00"));
                // The mount must be built on MonsterAI and not on AnimalAI; MonsterAI is also what
                // the berry list and later casts rely on.
                E(pf.GetComponent<AnimalAI>() == null && pf.GetComponent<MonsterAI>() != null, "not on a MonsterAI base");
                E(pf.GetComponent<Humanoid>() != null, "not a Humanoid (the game's taming and riding need one)");
                var fix = pf.GetComponent<FefRealModel>();
                E(fix != null && fix.Model == "HippogriffTripo", "it doesn't wear its own model (" + (fix != null ? fix.Model : "none") + ")");
                var tm = pf.GetComponent<Tameable>();
                E(tm != null && tm.m_commandable, "no Tameable, or not commandable");
                E(tm.m_saddle != null && tm.m_saddle.m_attachPoint != null, "no saddle seat");
                E(tm.m_saddleItem != null && tm.m_saddleItem.name == "FEF_HippogriffSaddle",
                    "saddle item " + (tm.m_saddleItem != null ? tm.m_saddleItem.name : "none"));
                // A null consume list counts as empty, so the check below fails with its message
                // instead of throwing a null reference.
                var eats = (pf.GetComponent<MonsterAI>().m_consumeItems ?? new List<ItemDrop>()).Select(i => i.name).ToList();
                E(eats.Contains("Raspberry") && eats.Contains("Blueberries"), "it doesn't eat berries: " + string.Join(",", eats.ToArray()));
                // Exactly one wing driver is expected: FefHippogriffWings must be present and
                // FefSteedWings absent.
                E(pf.GetComponent<FefHippogriffWings>() != null && pf.GetComponent<FefSteedWings>() == null, "wing driver");
                var c = pf.GetComponent<Character>();
                Log("  speeds " + c.m_speed.ToString("0.0") + " / " + c.m_walkSpeed.ToString("0.0") + " / " + c.m_runSpeed.ToString("0.0") +
                    ", eats " + string.Join(",", eats.ToArray()));
            });

            yield return Step("v254 the saddle and its recipe", () =>
            {
                var prefab = ObjectDB.instance.GetItemPrefab("FEF_HippogriffSaddle");
                E(prefab != null, "no saddle item in the ObjectDB");
                // Takes the first recipe whose item prefab is named FEF_HippogriffSaddle; it must
                // be enabled and made at piece_workbench, and its resources and minimum station
                // level are logged.
                var rc = ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == "FEF_HippogriffSaddle");
                E(rc != null && rc.m_enabled, "no recipe");
                E(rc.m_craftingStation != null && rc.m_craftingStation.name == "piece_workbench",
                    "not at the workbench: " + (rc.m_craftingStation != null ? rc.m_craftingStation.name : "none"));
                Log("  " + Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) + ": " +
                    string.Join(", ", rc.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name).ToArray()) +
                    ", workbench " + rc.m_minStationLevel);
            });

            yield return Step("v254 a wild one spawns near you", () =>
            {
                // God mode keeps the player alive through the test and ghost mode is switched off.
                // Time of day is pinned at 0.5 through the debug-time settings, which cleanup puts
                // back.
                player.SetGodMode(true);
                player.SetGhostMode(false);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                // Other creatures nearby would engage it, so stand it in a cleared area.
                var near = new List<Character>();
                Character.GetCharactersInRange(player.transform.position, 60f, near);
                // Only characters within 60 m that are neither the player, nor a player, nor tamed
                // are removed; tamed creatures are left alone.
                var other = near.Where(x => x != null && x != player && !x.IsPlayer() && !x.IsTamed()).ToList();
                foreach (var o in other) FefSelfTest186.Remove(o.gameObject);
                if (other.Count > 0)
                    Log("  cleared " + other.Count + " creature(s) near you: " + string.Join(", ", other.Select(x => x.m_name).Distinct().Take(6).ToArray()));
                // The spawn point comes from FefSelfTest186.ClearSpot with 7 passed in, raised 0.3
                // m.
                Vector3 at = FefSelfTest186.ClearSpot(player, 7f, Log) + Vector3.up * 0.3f;
                // The spawn faces the player on the horizontal plane. When the two are within 0.1
                // m of each other horizontally (squared length 0.01), world forward is used
                // because a near-zero vector gives no usable look rotation.
                Vector3 toHome = player.transform.position - at;
                toHome.y = 0f;
                go = Object.Instantiate(pf, at, Quaternion.LookRotation(toHome.sqrMagnitude > 0.01f ? toHome.normalized : Vector3.forward));
                hg = go.GetComponent<Character>();
                tame = go.GetComponent<Tameable>();
                E(hg != null && !hg.IsTamed(), "spawned tame");
                // It must start hungry, since the taming path below depends on it eating.
                E(tame.IsHungry(), "it starts fed");
                // These baselines feed the flee check: the player's health, the current last-hit
                // object (compared by reference later), the Flees counter and the starting
                // distance.
                hp0 = player.GetHealth();
                hit0 = player.m_lastHit;
                flee0 = FefHippogriffMount.Flees;
                dist0 = Vector3.Distance(player.transform.position, hg.transform.position);
                Shot("wild.jpg", hg, hg.transform.forward * 5f + hg.transform.right * 3f + Vector3.up * 1.5f);
            }, 5f);

            // a wild one flees from the player instead of attacking
            int flee = 0;
            // Polls every half second, at most 24 times (12 s). It stops once the Flees counter
            // has moved and the distance has grown by more than 3 m; for example, from 8 m it
            // waits until it is past 11 m.
            while (flee < 24 && hg != null && (FefHippogriffMount.Flees == flee0 ||
                   Vector3.Distance(player.transform.position, hg.transform.position) < dist0 + 3f)) { yield return new WaitForSeconds(0.5f); flee++; }
            yield return Step("v254 ... it bolts from you and never strikes", () =>
            {
                float dAfter = Vector3.Distance(player.transform.position, hg.transform.position);
                Log("  your stealth factor " + player.GetStealthFactor().ToString("0.00") + "; distance " + dist0.ToString("0.0") +
                    " -> " + dAfter.ToString("0.0") + " m, fleeing frames " + (FefHippogriffMount.Flees - flee0) +
                    ", alerted " + hg.GetBaseAI().IsAlerted() + ", in attack " + hg.InAttack());
                E(FefHippogriffMount.Flees > flee0, "it didn't flee");
                E(dAfter > dist0 + 3f, "it didn't get away from you");
                var ha = player.m_lastHit;
                Log("  your health " + hp0.ToString("0.0") + " -> " + player.GetHealth().ToString("0.0") + ", last hit by " +
                    (ha != null && ha != hit0 ? (ha.GetAttacker() != null ? ha.GetAttacker().m_name : "nothing") : "none since the spawn"));
                // The check passes when no new hit has been recorded since the spawn, or when the
                // newest hit came from something other than the hippogriff.
                E(ha == hit0 || ha == null || ha.GetAttacker() != hg, "it hurt you");
            });
            // wait out the take-off
            int wait = 0;
            // Waits, at most 40 half-second polls (20 s), while FefHippoFlight.WildFlying still
            // reports it airborne, so the next steps find it on the ground.
            while (wait < 40 && hg != null && FefHippoFlight.WildFlying(hg)) { yield return new WaitForSeconds(0.5f); wait++; }
            yield return Step("v254 you back off", () =>
            {
                // Puts the player 35 m farther out along the flat line from the creature to the
                // player, snapped to the ground plus 0.2 m.
                Vector3 away = player.transform.position - hg.transform.position; away.y = 0f;
                Put(player, Ground(hg.transform.position + away.normalized * 35f) + Vector3.up * 0.2f);
                // Keep it off your back until your scent clears.
                var ai = hg.GetBaseAI();
                // The creature's view and hearing ranges are saved and zeroed so it can't notice
                // the player while being fed. The tamed step puts them back only if the saved view
                // range was above zero.
                view0 = ai.m_viewRange; hear0 = ai.m_hearRange;
                ai.m_viewRange = 0f; ai.m_hearRange = 0f;
                ai.SetAlerted(false);
                // Dropping its current targets together with SetAlerted(false) keeps it from
                // resuming a chase or flight from before.
                if (ai is MonsterAI fmAi) { fmAi.m_targetCreature = null; fmAi.m_targetStatic = null; }
                FefHippogriffMount.Calm(hg);
            }, 7f);

            // ... and drops berries by it once it has calmed down - it comes over and eats.
            yield return Step("v254 ... and drop berries by it once it has calmed down", () =>
            {
                Log("  " + Vector3.Distance(player.transform.position, hg.transform.position).ToString("0") + " m from you, alerted " +
                    hg.GetBaseAI().IsAlerted());
                var berryPf = ObjectDB.instance.GetItemPrefab("Raspberry");
                E(berryPf != null, "no raspberries");
                // The berries land 1.2 m in front of its face, snapped to the ground and raised
                // 0.3 m so they drop onto the surface.
                var dropped = Object.Instantiate(berryPf, Ground(hg.transform.position + hg.transform.forward * 1.2f) + Vector3.up * 0.3f, Quaternion.identity);
                berries = dropped.GetComponent<ItemDrop>();
                berries.SetStack(5);
            }, 12f);
            int hungry = 0;
            // Waits up to 40 half-second polls (20 s) for it to stop being hungry.
            while (hungry < 40 && tame != null && tame.IsHungry()) { yield return new WaitForSeconds(0.5f); hungry++; }
            yield return Step("v254 ... it comes over and eats", () =>
            {
                // The cast holds because the prefab step required a MonsterAI; the logs read its
                // spawn point, path and consume target.
                var ai = (MonsterAI)hg.GetBaseAI();
                Log("  you stand in a no-monster area " + (EffectArea.IsPointInsideNoMonsterArea(player.transform.position) != null) +
                    ", it is " + Vector3.Distance(ai.m_spawnPoint, hg.transform.position).ToString("0") + " m from its home, moving " +
                    hg.GetVelocity().magnitude.ToString("0.0") + " m/s");
                Log("  berries " + (berries != null ? (berries.m_itemData.m_stack + " left, " +
                    Vector3.Distance(berries.transform.position, hg.transform.position).ToString("0.0") + " m from it, path " +
                    ai.HavePath(berries.transform.position)) : "eaten up") +
                    "; it heads for " + (ai.m_consumeTarget != null ? ai.m_consumeTarget.name : "nothing"));
                Log("  hungry " + tame.IsHungry() + ", alerted " + hg.GetBaseAI().IsAlerted() + ", " +
                    Vector3.Distance(player.transform.position, hg.transform.position).ToString("0") + " m from you; status " +
                    Localization.instance.Localize(tame.GetStatusString()));
                E(!hg.GetBaseAI().IsAlerted(), "still frightened");
                E(!tame.IsHungry(), "it didn't eat the berries");
                // This only shortens the time left on the taming meter in the creature's ZDO; the
                // check just above has already required that it ate.
                hg.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 4f);   // tame fast; the taming run tests the meter itself
            }, 8f);
            // Eating can miss the berries it came over for; drop fresh ones and wait.
            int still = 0;
            // At most two retries. Each one removes the stack it walked to and drops a fresh stack
            // of 5 at its mouth.
            while (still < 2 && hg != null && tame != null && tame.IsHungry())
            {
                yield return Step("v254 ... still hungry - fresh berries at its mouth (" + (still + 1) + ")", () =>
                {
                    Log("  still hungry: berries " + (berries != null ? berries.m_itemData.m_stack + " at " +
                        Vector3.Distance(berries.transform.position, hg.transform.position).ToString("0.0") + " m" : "gone"));
                    var pf2 = ObjectDB.instance.GetItemPrefab("Raspberry");
                    if (berries != null) FefSelfTest186.Remove(berries.gameObject);   // the parked stack it walked to
                    var d2 = Object.Instantiate(pf2, Ground(hg.transform.position + hg.transform.forward * 1.2f) + Vector3.up * 0.3f, Quaternion.identity);
                    berries = d2.GetComponent<ItemDrop>();
                    berries.SetStack(5);
                }, 8f);
                still++;
            }

            yield return Step("v254 ... tamed", () =>
            {
                E(hg.IsTamed() && tame.IsTamed(), "not tamed (status " + Localization.instance.Localize(tame.GetStatusString()) + ")");
                var ai = hg.GetBaseAI();
                // The ranges go back only if some were saved, so a zero range from an unusual
                // prefab isn't written over the live values.
                if (view0 > 0f) { ai.m_viewRange = view0; ai.m_hearRange = hear0; }
            });

            yield return Step("v254 saddle it", () =>
            {
                // The creature is moved to a clear spot from ClearSpot with 5 passed in, and its
                // body velocity is zeroed so it stays put next to the player.
                Vector3 spot = FefSelfTest186.ClearSpot(player, 5f, Log) + Vector3.up * 0.3f;
                Log("  it was at " + hg.transform.position.ToString("0") + ", " +
                    Vector3.Distance(hg.transform.position, player.transform.position).ToString("0") + " m from you; brought to " + spot.ToString("0"));
                hg.transform.position = spot;
                hg.m_body.position = spot;
                hg.m_body.velocity = Vector3.zero;
                var inv = player.GetInventory();
                // AddItem returns null when the item couldn't be added; the log then shows whether
                // the prefab exists and how many slots are empty.
                var added = inv.AddItem("FEF_HippogriffSaddle", 1, 1, 0, 0L, "", false, false);
                Log("  saddle added " + (added != null ? added.m_shared.m_name + " (drop prefab " +
                    (added.m_dropPrefab != null ? added.m_dropPrefab.name : "none") + ")" :
                    "NO (prefab " + (ObjectDB.instance.GetItemPrefab("FEF_HippogriffSaddle") != null) + ", " + inv.GetEmptySlots() + " empty slots)"));
                // The count goes by the item's shared name token and serves as the baseline for
                // the "saddled" step, which expects exactly one fewer.
                saddles0 = inv.CountItems("$fef_item_hippogriffsaddle");
                // The saddle is found by its drop prefab name rather than the shared name, then
                // handed to Tameable.UseItem, which must return true.
                var item = inv.GetAllItems().FirstOrDefault(bd => bd.m_dropPrefab != null && bd.m_dropPrefab.name == "FEF_HippogriffSaddle");
                E(item != null, "no saddle in the bag");
                E(tame.UseItem(player, item), "it won't take the saddle");
            }, 1.5f);

            yield return Step("v254 ... saddled", () =>
            {
                E(tame.m_saddle.gameObject.activeInHierarchy, "no saddle on it");
                E(player.GetInventory().CountItems("$fef_item_hippogriffsaddle") == saddles0 - 1,
                    "the saddle is still in the bag (" + saddles0 + " -> " + player.GetInventory().CountItems("$fef_item_hippogriffsaddle") + ")");
                var seat = tame.m_saddle.m_attachPoint;
                // This first measure is a plain world-height difference; on a slope it is replaced
                // below by one taken along the body's own up.
                float seatH = seat.position.y - hg.transform.position.y;
                Log("  seat " + seatH.ToString("0.00") + " m above its feet, body " + hg.GetHeight().ToString("0.00") +
                    " m tall, wingtips " + FefHippogriffWings.GroundSpan.ToString("0.00") + " m apart");
                // The bone list accepts both naming schemes (hips, spine1, spine2, chest, or
                // T_Root and T_Spine_*), so either rig can be measured.
                var chain = hg.GetComponentsInChildren<Transform>(true)
                    .Where(x => x.name == "hips" || x.name == "spine1" || x.name == "spine2" || x.name == "chest" ||
                                x.name == "T_Root" || x.name.StartsWith("T_Spine_")).ToList();
                var box = FefSelfTest186.BodyBox(hg.gameObject);
                Log("  bones above its feet: " + string.Join(", ", chain.Select(x => x.name + " " + (x.position.y - hg.transform.position.y).ToString("0.00")).ToArray()) +
                    "; body box top " + (box.max.y - hg.transform.position.y).ToString("0.00") +
                    "; seat on " + (seat.parent != null ? seat.parent.name : "-"));
                // On a slope a vertical measure is skewed, so project onto the animated root's own up.
                var pose = hg.GetComponentInChildren<Animator>()?.transform;
                if (pose != null)
                    Log("  pose root " + pose.name + " local " + pose.localPosition.ToString("0.00") + " / " + pose.localEulerAngles.ToString("0") +
                        ", parent " + (pose.parent != null ? pose.parent.name : "-"));
                // Falls back to T_Spine_0 when there is no "hips" bone. With neither, hipsH stays
                // 0 and the size check below fails.
                var hipsT = chain.FirstOrDefault(x => x.name == "hips") ?? chain.FirstOrDefault(x => x.name == "T_Spine_0");
                float hipsH = hipsT != null ? hipsT.position.y - hg.transform.position.y : 0f;
                // When the animated root leans more than 5 degrees, feet, hips and seat are turned
                // into its local space. The local feet height is subtracted and the result is
                // scaled by its lossy y scale. Example: local hips 1.4, local feet 0.1 and scale
                // 1.1 give (1.4 - 0.1) * 1.1 = 1.43 m.
                if (pose != null && Vector3.Angle(pose.up, Vector3.up) > 5f)
                {
                    float ps = pose.lossyScale.y;
                    float feetL = pose.InverseTransformPoint(hg.transform.position).y;
                    if (hipsT != null) hipsH = (pose.InverseTransformPoint(hipsT.position).y - feetL) * ps;
                    seatH = (pose.InverseTransformPoint(seat.position).y - feetL) * ps;
                    Log("  tilted " + Vector3.Angle(pose.up, Vector3.up).ToString("0") + " deg on the slope: along its own up hips " +
                        hipsH.ToString("0.00") + ", seat " + seatH.ToString("0.00"));
                }
                // The hips must sit between 1.1 and 2 m up.
                E(hipsH > 1.1f && hipsH < 2f, "it isn't horse-sized: hips " + hipsH.ToString("0.00") + " m up");
                // The seat may sit from 0.3 m below to 0.8 m above the hips; with hips at 1.5 m it
                // must land between 1.2 and 2.3 m.
                E(seatH > hipsH - 0.3f && seatH < hipsH + 0.8f, "the seat isn't on its back: " + seatH.ToString("0.00") + " m, hips " + hipsH.ToString("0.00") + " m");
                Shot("saddled.jpg", hg, hg.transform.forward * 4f + hg.transform.right * 3f + Vector3.up * 1.5f);
            });

            yield return Step("v254 mount it", () =>
            {
                // TestRoll is set to 20 for the ride and set back to -1 in cleanup.
                FefMounted.TestRoll = 20;
                var seat = tame.m_saddle;
                // The player is placed 1.5 m to the creature's right of the saddle before using
                // it.
                Put(player, seat.transform.position + hg.transform.right * 1.5f);
                seat.Interact(player, false, false);
            }, 3f);

            yield return Step("v254 ... in the saddle", () =>
            {
                // Take-off, landing and flap counters plus the hold-frame count are saved here.
                // The leg-tuck count and the widest flight span are zeroed so the take-off step
                // reads only this flight.
                take0 = FefFlyingSteed.Takeoffs; land0 = FefFlyingSteed.Landings; flap0 = FefHippogriffWings.FlapFrames;
                hold0 = FefFlyingSteed.TakeoffHoldFrames;   // a flyer lifts off at once; TakeoffHold 0 is not held back
                FefHippogriffWings.LegTuckFrames = 0; FefHippogriffWings.MaxFlightSpan = 0f;
                // Its health before flying; the landing step allows a loss of at most 1 point from
                // this value.
                hpRide = hg.GetHealth();
                var seat = tame.m_saddle.m_attachPoint;
                Shot("ridden.jpg", hg, hg.transform.right * 11f + hg.transform.forward * 3f + Vector3.up * 2f);   // side view: the closed wings in profile over the back
                Shot("ridden_front.jpg", hg, hg.transform.forward * 7f + Vector3.up * 1.8f);      // the rider's legs over the folded wings
                // close-ups of the rider's hips on the seat from both sides
                Vector3 hipsAt = player.transform.position + Vector3.up * 0.8f;
                FefShotView.AfterPose(hg.gameObject, () => FefShotView.Photo("ridden_seat_r.jpg", hipsAt,
                    hg.transform.right * 4.2f - hg.transform.forward * 0.4f + Vector3.up * 0.3f, hg.gameObject, 40f, 900, Dir, false));
                FefShotView.AfterPose(hg.gameObject, () => FefShotView.Photo("ridden_seat_l.jpg", hipsAt,
                    -hg.transform.right * 4.2f - hg.transform.forward * 0.4f + Vector3.up * 0.3f, hg.gameObject, 40f, 900, Dir, false));
                // Makes it climb at once; the take-off step clears this flag after reading the
                // climb.
                FefFlyingSteed.TestAscend = true;
                Log("  riding " + player.IsRiding() + ", mount " + (FefFlyingSteed.RiddenBy(player)?.gameObject.name ?? "none"));
                E(player.IsRiding() && FefFlyingSteed.RiddenBy(player) == hg, "not riding the hippogriff");
                Log("  rider's feet " + (player.transform.position.y - hg.transform.position.y).ToString("0.00") + " m above its feet");
                // Measure the seat and the back bones in the animated root's own frame.
                Transform pose = hg.GetComponentInChildren<Animator>()?.transform ?? hg.transform;
                float ps = pose.lossyScale.y;
                Vector3 seatL = pose.InverseTransformPoint(seat.position);
                // Bone names are lowercased, so the rider's own "Hips" would also match; bones
                // under the player's transform are dropped for that reason. The rest are sorted
                // front to back by local z.
                List<Vector3> back = hg.GetComponentsInChildren<Transform>()
                    .Where(t => { string n = t.name.ToLowerInvariant(); return n == "hips" || n.StartsWith("spine") || n == "chest"; })
                    .Where(t => !t.IsChildOf(player.transform))
                    .Select(t => pose.InverseTransformPoint(t.position))
                    .OrderBy(v => v.z).ToList();
                E(back.Count >= 2, "no back bones on it");
                float under;
                // The back height under the seat comes from the first bone at or ahead of the
                // seat's z. With none, the last bone is used; with the first bone, that one is
                // used; otherwise the two neighbours are interpolated. Example: bones at z 0.2 (y
                // 1.5) and z 0.6 (y 1.7) with the seat at z 0.4 give 1.6.
                int j = back.FindIndex(v => v.z >= seatL.z);
                if (j <= 0) under = back[j < 0 ? back.Count - 1 : 0].y;
                else { var a = back[j - 1]; var b = back[j]; under = Mathf.Lerp(a.y, b.y, Mathf.InverseLerp(a.z, b.z, seatL.z)); }
                // Scaled to metres by the root's lossy y scale; it must be at least 0.15 m.
                float sDiff = (seatL.y - under) * ps;
                float tilt = Vector3.Angle(pose.up, Vector3.up);
                Log("  seat " + sDiff.ToString("0.00") + " m above the back under it, along its own up (body tilted " +
                    tilt.ToString("0") + " deg; world height over the highest back bone " +
                    (seat.position.y - back.Max(v => pose.TransformPoint(v).y)).ToString("0.00") + ")");
                // the rider's own hips must sit above its back
                var hips = Utils.FindChild(player.transform, "Hips");
                if (hips != null)
                {
                    Vector3 hl = pose.InverseTransformPoint(hips.position);
                    Log("  rider's hips " + ((hl.y - under) * ps).ToString("0.00") + " m above its back, " +
                        ((hl.y - seatL.y) * ps).ToString("0.00") + " m above the seat");
                    // Compares local heights before scaling, so only the sign matters: the rider's
                    // hips must be above the back at the seat's position along the body.
                    E(hl.y > under, "the rider's hips are in its back: " + ((hl.y - under) * ps).ToString("0.00") + " m");
                }
                // the rider's legs must not pass through the folded wing
                int hits = FefHippoRiderLegs.CountHits(hg, player, out string where);
                Log("  rider's legs x folded wing: " + hits + " wing vertices inside (" + where + "); legs turned out yaw " + FefHippoRiderLegs.LastYaw.ToString("0") +
                    " / roll " + FefHippoRiderLegs.LastRoll.ToString("0") + " deg (solver " + FefHippoRiderLegs.LastHitsBefore +
                    " -> " + FefHippoRiderLegs.LastHitsAfter + " points, " + FefHippoRiderLegs.Solves + " solves)");
                E(hits == 0, "the rider's legs go through the folded wing: " + where);
                E(sDiff >= 0.15f, "the seat is low on its back: " + sDiff.ToString("0.00") + " m above it");
                // The seat must sit on the saddle: measure it along the body from the saddle's middle.
                var look = hg.GetComponent<FefHippoSaddleLook>()?.Look;
                if (look != null && look.activeInHierarchy)
                {
                    // The saddle's bounds are the union of all its renderers' bounds. The seat's
                    // signed offset from their centre along the body's forward must be under 0.2 m
                    // either way.
                    var rs = look.GetComponentsInChildren<Renderer>();
                    Bounds sb = rs[0].bounds;
                    foreach (var r in rs) sb.Encapsulate(r.bounds);
                    float fromMid = Vector3.Dot(seat.position - sb.center, hg.transform.forward);
                    Log("  seat " + fromMid.ToString("0.00") + " m along the body from the saddle's middle (moved " +
                        FefSteedSeat.LastSaddleShift.ToString("0.00") + " m onto it); folded wings rolled down " +
                        FefHippogriffWings.LastSaddleFold.ToString("0") + " deg");
                    E(Mathf.Abs(fromMid) < 0.2f, "the seat isn't on the saddle: " + fromMid.ToString("0.00") + " m from its middle");
                }
                else E(false, "no saddle model shows: " + FefHippoSaddleLook.Missing);
                // the folded wings must be rolled down clear of the saddle
                E(FefHippogriffWings.LastSaddleFold > 40.5f,
                    "the folded wings lie over the saddle (rolled " + FefHippogriffWings.LastSaddleFold.ToString("0") + " deg)");
            }, 3f);

            yield return Step("v254 it takes off beating its wings", () =>
            {
                float above = Above(hg);
                Log("  it at " + hg.transform.position.ToString("0.0") + " moving " + hg.m_body.velocity.ToString("0.0") +
                    ", you at " + player.transform.position.ToString("0.0") + ", owner " + hg.m_nview.IsOwner());
                Log("  " + above.ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(hg) + ", wing-beat frames " +
                    (FefHippogriffWings.FlapFrames - flap0) + ", wingtips " + FefHippogriffWings.GroundSpan.ToString("0.00") +
                    " m on the ground, up to " + FefHippogriffWings.MaxFlightSpan.ToString("0.00") + " m in the air");
                // the flight pose from behind and above
                for (int i = 0; i < 3; i++)
                    Shot("flying_" + i + ".jpg", hg, -hg.transform.forward * 6f + hg.transform.right * (i - 1) * 4f + Vector3.up * 2.5f);
                // Ends the forced climb; from here on the heading set in TestMove drives the
                // flight.
                FefFlyingSteed.TestAscend = false;
                // steer towards the lowest ground ahead, preferring a heading with a clear landing
                start = hg.transform.position;
                // These layers count as obstacles in the landing-space check below.
                int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                Vector3 path = player.transform.forward; path.y = 0f; path.Normalize();
                float bestClear = float.MaxValue;
                // Scores 16 headings 22.5 degrees apart by the highest ground 5 to 70 m out,
                // sampled every 5 m (14 samples). Capsules 3 m wide at 12, 15, 18, 21 and 24 m
                // check for open space; any hit adds 1000. Example: a blocked heading at 12 m
                // scores 1012 and loses to a clear one at 40 m.
                for (int k = 0; k < 16; k++)
                {
                    Vector3 dir = Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward;
                    float highest = float.MinValue;
                    for (float d = 5f; d <= 70f; d += 5f) highest = Mathf.Max(highest, Ground(start + dir * d).y);
                    bool basin = true;                                       // an open basin to land in
                    for (float d = 12f; d <= 24f && basin; d += 3f)
                    {
                        Vector3 g = Ground(start + dir * d);
                        // Each capsule runs from 3.5 m above the ground up to the higher of that
                        // point and 2 m above the take-off height, so low ground still gets a tall
                        // enough test volume.
                        basin = !Physics.CheckCapsule(g + Vector3.up * 3.5f, new Vector3(g.x, Mathf.Max(g.y + 3.5f, start.y + 2f), g.z), 3f, mask);
                    }
                    if (!basin) highest += 1000f;                            // prefer a heading with a clear landing
                    if (highest < bestClear) { bestClear = highest; path = dir; }
                }
                // A winning score more than 500 m above the take-off height means every heading
                // carried the 1000 penalty.
                Log("  heading " + Mathf.RoundToInt(Quaternion.LookRotation(path).eulerAngles.y) + " deg, highest ground ahead " + (bestClear - start.y).ToString("0.0") +
                    " m from its height" + (bestClear > start.y + 500f ? " (no heading with a clear landing)" : ", a clear landing"));
                // These flight-control counters and the game time are saved now, so the next step
                // logs only the updates made during level flight.
                climbs0 = FefFlyingSteed.TerrainClimbs; calls0 = FefFlyingSteed.MotionCalls; dt0 = FefFlyingSteed.MotionDt; time0 = Time.time;
                FefFlyingSteed.TestMove = path;
                E(FefFlyingSteed.Takeoffs > take0 && FefFlyingSteed.Flying(hg) && above > 6f, "it didn't take off (" + above.ToString("0.0") + " m)");
                E(FefHippogriffWings.FlapFrames - flap0 > 30, "no wing beat in the air");
                // The take-off hold is per mount: a flyer has no crouch to hold back for
                E(FefFlyingSteed.TakeoffHoldFrames == hold0, "a flyer without TakeoffHold was held on the ground at take-off (" + (FefFlyingSteed.TakeoffHoldFrames - hold0) + " frames)");
                // the Pegasus keeps the crouch of its TakeOff clip
                FefMountDef pegasus = FefMount.Get("Pegasus");
                // The Pegasus definition must keep a take-off hold strictly between 0.3 and 0.8.
                E(pegasus != null && pegasus.TakeoffHold > 0.3f && pegasus.TakeoffHold < 0.8f,
                    "the Pegasus row lost its TakeoffHold (the planted-hoof crouch of its TakeOff clip)");
                // The widest span seen in the air must be more than 15% wider than on the ground;
                // for example, a 3 m ground span needs more than 3.45 m.
                E(FefHippogriffWings.MaxFlightSpan > FefHippogriffWings.GroundSpan * 1.15f, "the wings didn't open in flight");
                Log("  beat frames with the legs tucked " + FefHippogriffWings.LegTuckFrames + "; folded wings rolled " +
                    FefHippogriffWings.LastSaddleFold.ToString("0") + " deg; wings x" + FefHippogriffWings.LastWingScale.ToString("0.00"));
                // More than 10 wing-beat frames must have had the legs tucked.
                E(FefHippogriffWings.LegTuckFrames > 10, "the legs hang under the wing beat (art gate review 1, defect 3)");
                // in the air the wings leave the folded pose
                E(FefHippogriffWings.LastSaddleFold < 1f, "the wings stay rolled down in the air");
                // In flight the wings must be scaled up more than 1.2 times and no longer rolled
                // down for the saddle.
                E(FefHippogriffWings.LastWingScale > 1.2f, "the spread wings keep their folded size (x" + FefHippogriffWings.LastWingScale.ToString("0.00") + ")");
                E(!hg.IsStaggering(), "flying counts as a stagger");
            }, 2.5f);
            yield return Step("v254 it flies ahead and holds its height", () =>
            {
                // hg0 keeps only the flat x and z of the flight, so its length is the distance
                // covered over the ground, apart from any height change.
                Vector3 flown = hg.transform.position - start, hg0 = new Vector2(flown.x, flown.z);
                float ahead = hg0.magnitude;
                Log("  from " + start.ToString("0.0") + " to " + hg.transform.position.ToString("0.0") + " moving " + hg.m_body.velocity.ToString("0.0") +
                    ", you at " + player.transform.position.ToString("0.0") + ", riding " + player.IsRiding());
                Log("  flight control: " + (FefFlyingSteed.MotionCalls - calls0) + " updates over " + (FefFlyingSteed.MotionDt - dt0).ToString("0.00") + " s (" + (Time.time - time0).ToString("0.00") +
                    " s game time), last velocity in " + FefFlyingSteed.LastVelIn.ToString("0.0") + " target " + FefFlyingSteed.LastTarget.ToString("0.0") +
                    ", mass " + hg.m_body.mass.ToString("0") + ", drag " + hg.m_body.drag.ToString("0.0") + ", kinematic " + hg.m_body.isKinematic +
                    ", gravity " + hg.m_body.useGravity + ", time scale " + Time.timeScale.ToString("0.00"));
                Log("  flew " + ahead.ToString("0.0") + " m, height change " + flown.y.ToString("0.0") + " m, " + Above(hg).ToString("0.0") +
                    " m up, climbed over the ground " + (FefFlyingSteed.TerrainClimbs - climbs0) + " frames");
                Shot("flying_ahead.jpg", hg, hg.transform.right * 7f - hg.transform.forward * 3f + Vector3.up * 2f);
                // Steering stops and the forced descent starts, so the landing step finds it
                // coming down.
                FefFlyingSteed.TestMove = Vector3.zero;
                FefFlyingSteed.TestDescend = true;
                E(ahead > 8f, "it didn't fly ahead");
                // Level flight allows a height change of less than 3 m either way from the
                // take-off point.
                E(Mathf.Abs(flown.y) < 3f, "it didn't hold its height");
                E(player.IsRiding(), "the rider fell off in flight");
            }, 10f);
            yield return Step("v254 it lands", () =>
            {
                E(hg != null, "the hippogriff is gone: " + FefFlyingSteed_Death_Patch.Last);
                Log("  " + Above(hg).ToString("0.0") + " m up, flying " + FefFlyingSteed.Flying(hg) + ", health " +
                    hg.GetHealth().ToString("0") + "/" + hg.GetMaxHealth().ToString("0"));
                // Landing means not flying, a new landing counted and the creature within 1.5 m of
                // the ground.
                E(!FefFlyingSteed.Flying(hg) && FefFlyingSteed.Landings > land0 && Above(hg) < 1.5f, "it didn't land");
                // A drop of up to 1 point from the health saved on mounting is tolerated.
                E(hg.GetHealth() >= hpRide - 1f, "the flight or the landing hurt it (" + hpRide.ToString("0") + " -> " +
                    hg.GetHealth().ToString("0") + "): " + FefFlyingSteed_Fall_Patch.LastHurt);
            }, 0.2f);

            yield return Step("v254 dismount and clean up", () =>
            {
                // Clears every flight test flag before dismounting so nothing keeps steering the
                // creature afterwards.
                FefFlyingSteed.TestDescend = false;
                FefFlyingSteed.TestMove = Vector3.zero;
                FefFlyingSteed.TestAscend = false;
                player.StopDoodadControl();
                FefMounted.TestRoll = -1;
                // The creature and any leftover berries are removed, then the player's god mode
                // and auto-pickup are set back to their saved values.
                FefSelfTest186.Remove(go); go = null;
                if (berries != null) FefSelfTest186.Remove(berries.gameObject);
                player.SetGodMode(god0);
                Player.m_enableAutoPickup = pick0;
                // Items set aside at the start go back into the bag one by one; any that can't be
                // added are logged by name.
                foreach (var i in aside)
                    if (!player.GetInventory().AddItem(i)) Log("  couldn't give back " + i.m_shared.m_name);
                aside.Clear();
                // Debug time of day goes back to its saved values only when EnvMan exists.
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos -> " + Dir);
            }, 1f);
        }
    }
}
