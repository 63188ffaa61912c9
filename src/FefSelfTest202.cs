/*
 * Runs an in-game self-test of the shrine locations as a coroutine. Each check is passed to the
 * caller's Step as a lambda, and a failed condition throws through E. The checks run in order:
 * prefab materials, a world-wide retrofit after removing some waiting instances, and then a local
 * retrofit near the player. The instances that last retrofit adds are shared through the added
 * list with the photo step and the clean-up. The clean-up deletes their proxies, unregisters them,
 * returns the player to where they started and turns off the debug time of day.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    public static class FefSelfTest202
    {
        /// <summary>
        /// Turns a false condition into an exception carrying the message, so a check stops at its
        /// first failed assertion.
        /// </summary>
        private static void E(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        /// <summary>
        /// Screenshot folder under the BepInEx root. Steps creates it first so CaptureScreenshot in
        /// step (d) has a place to write.
        /// </summary>
        private static string Dir => Path.Combine(Paths.BepInExRootPath, "fef-photos", "shrines");

        /// <summary>
        /// Re-yields everything from Steps, so Step results and WaitForSeconds reach whatever
        /// drives this coroutine.
        /// </summary>
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (var b in Steps(player, Step, Log)) yield return b;
        }

        private static IEnumerable<object> Steps(
            Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            Directory.CreateDirectory(Dir);
            // Captured before any teleport. The clean-up returns the player here, and step (c)
            // samples biomes around this point.
            var start = player.transform.position;
            var startRot = player.transform.rotation;

            yield return Step("v202 (a) shrine parts have real materials", () =>
            {
                foreach (var n in FefShrines.Names)
                {
                    var l = FefShrines.Location(n);
                    E(l != null, n + " isn't a registered location");
                    // Loads the prefab asset so its renderers can be read. The true argument below
                    // also counts inactive children.
                    l.m_prefab.Load();
                    var parts = l.m_prefab.Asset.GetComponentsInChildren<MeshRenderer>(true);
                    // A kind with fewer than three mesh renderers fails, and so does any renderer
                    // whose material IsBroken reports.
                    E(parts.Length >= 3, n + ": only " + parts.Length + " renderers");
                    foreach (var r in parts) E(!FefShrines.IsBroken(r.sharedMaterial),
                        n + "/" + r.name + ": material " + (r.sharedMaterial == null ? "none" : r.sharedMaterial.name
                        + " shader " + r.sharedMaterial.shader?.name));
                    Log("  " + n + ": " + string.Join(", ", parts.Select(
                        r => r.sharedMaterial.name + "[" + r.sharedMaterial.shader.name + "]").Distinct()));
                }
            }, 0.1f);

            yield return Step("v202 (b) retrofit tops each kind up to its quantity", () =>
            {
                Log("  before: " + FefShrines.Status().Replace("\n", " | "));
                foreach (var n in FefShrines.Names)
                {
                    // Takes up to five instances per kind that are not yet marked placed and
                    // unregisters each by its zone, creating a shortfall for the retrofit to fill.
                    var waitingForMe = FefShrines.Instances(n).Where(i => !i.m_placed).Take(5).ToList();
                    foreach (var i in waitingForMe)
                        FefShrines.Unregister(ZoneSystem.GetZone(i.m_position));
                    Log("  took away " + waitingForMe.Count + " waiting " + n);
                }
                // The loop after this call expects every kind to be back to at least its
                // m_quantity. For example, a kind wanting 10 that lost 5 must count 10 again.
                var result = FefShrines.Retrofit(add: -1, near: null, radius: 0f, generatedOnly: false);
                Log("  " + result);
                foreach (var n in FefShrines.Names)
                {
                    var have = FefShrines.Instances(n).Count;
                    var want = FefShrines.Location(n).m_quantity;
                    E(have >= want, n + ": " + have + "/" + want + " after the retrofit");
                }
                Log("  after: " + FefShrines.Status().Replace("\n", " | "));
            }, 0.5f);

            var added = new List<ZoneSystem.LocationInstance>();

            yield return Step("v202 (c) one of each spawned in generated zones near you", () =>
            {
                // Zone keys before the retrofit. Keys that appear afterwards identify exactly the
                // instances this step added.
                var before = new HashSet<Vector2s>(ZoneSystem.instance.m_locationInstances.Keys);
                var savedSpacing = FefShrines.Names.Select(n => FefShrines.Location(n).m_minDistanceFromSimilar)
                    .ToArray();
                // The finally block restores each kind's spacing even if Retrofit throws, so the
                // zeroed values never outlive this step.
                try
                {
                    // Zero spacing keeps nearby shrines of the same kind from blocking the test
                    // spawn.
                    for (int i = 0; i < FefShrines.Names.Length; i++)
                        FefShrines.Location(FefShrines.Names[i]).m_minDistanceFromSimilar = 0f;

                    var lines = FefShrines.Retrofit(add: 1, near: player.transform.position,
                        radius: 400f, generatedOnly: true);
                    Log("  " + lines);
                }
                finally
                {
                    for (int i = 0; i < FefShrines.Names.Length; i++)
                        FefShrines.Location(FefShrines.Names[i]).m_minDistanceFromSimilar = savedSpacing[i];
                }
                added.AddRange(ZoneSystem.instance.m_locationInstances
                    .Where(kv => !before.Contains(kv.Key)).Select(kv => kv.Value));
                foreach (var n in FefShrines.Names)
                {
                    var l = FefShrines.Location(n);

                    var satisfied = false;
                    // Samples up to 3000 random points within 400 m of the start. A point is
                    // enough if its zone is generated and its biome shares a bit with the
                    // location's biome mask. The result decides whether placing this kind nearby
                    // was possible at all.
                    for (int i = 0; i < 3000 && !satisfied; i++)
                    {
                        var rnd = UnityEngine.Random.insideUnitCircle * 400f;
                        var sp = start + new Vector3(rnd.x, 0f, rnd.y);

                        satisfied = ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(sp))
                            && (WorldGenerator.instance.GetBiome(sp) & l.m_biome) != 0;
                    }
                    var inst = added.Any(a => a.m_location.m_prefab.Name == n);
                    Log("  " + n + ": its biome " + (satisfied ? "is" : "isn't") + " in a generated zone within 400 m, placed " + inst);
                    // The wayshrine is always required here, because the test assumes it runs near
                    // the Meadows spawn.
                    if (n == "FEF_Wayshrine") E(inst, "no wayshrine placed near the Meadows spawn");
                    // If no sample matched, the retrofit must not have placed this kind.
                    if (!satisfied) E(!inst, n + " placed with no matching biome near");
                }
                E(added.Count <= 3, added.Count + " new instances, at most 3");
                foreach (var inst in added)
                {
                    var n = inst.m_location.m_prefab.Name;
                    E(inst.m_placed, n + " at " + inst.m_position + " isn't placed");
                    E(ZoneSystem.instance.IsZoneGenerated(ZoneSystem.GetZone(inst.m_position)), n + ": zone not generated");
                    E(!FefShrines.PlayerPieceNear(inst.m_position, 20f), n + ": a player piece within 20 m of " + inst.m_position);
                    Log("  " + n + " at " + inst.m_position.ToString("0") + ", " + Vector3.Distance(inst.m_position, start).ToString("0") + " m away");
                }
            }, 0.2f);

            // If no wayshrine was added, ws has a null m_location. That null picks the first added
            // instance as the photo spot and the file name shrine.png.
            var ws = added.FirstOrDefault(a => a.m_location != null && a.m_location.m_prefab.Name == "FEF_Wayshrine");

            if (added.Count > 0)
            {
                var spot = ws.m_location != null ? ws.m_position : added[0].m_position;

                // Fixes the time of day at 0.50 so the photo's lighting does not depend on when
                // the test runs. The clean-up turns this off.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.50f;
                // The camera stands 7 m along x and 4 m back along z from the spot, on the ground
                // if the height is known, and 0.5 m above it after the teleport.
                var cam = spot + new Vector3(7f, 0f, -4f);
                if (ZoneSystem.instance.GetGroundHeight(cam, out var h)) cam.y = h;
                else cam.y = spot.y;
                player.TeleportTo(cam + Vector3.up * 0.5f, Quaternion.LookRotation(spot - cam), true);

                var t0 = UnityEngine.Time.time;
                // Polls every 0.5 s for up to 20 s until the teleport ends, the zone is loaded and
                // a FairyShrine exists within 15 m. On timeout it goes on anyway, and step (d)
                // then fails on its own check.
                while (UnityEngine.Time.time - t0 < 20f
                    && (player.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(spot)
                        || !UnityEngine.Object.FindObjectsOfType<FairyShrine>().Any(s =>
                            Vector3.Distance(s.transform.position, spot) < 15f)))
                    yield return new WaitForSeconds(0.5f);

                // Scaling by (1,0,1) drops the height difference, so the player turns only
                // horizontally toward the spot.
                player.transform.rotation = Quaternion.LookRotation(Vector3.Scale(
                    spot - player.transform.position, new Vector3(1f, 0f, 1f)));
                yield return new WaitForSeconds(2f);

                yield return Step("v202 (d) the new shrine stands there with real materials", () =>
                {
                    var near = UnityEngine.Object.FindObjectsOfType<FairyShrine>()
                        .Where(s => Vector3.Distance(s.transform.position, spot) < 15f).ToList();
                    E(near.Count > 0, "no altar within 15 m of " + spot.ToString("0") + " (you at "
                        + player.transform.position.ToString("0") + ")");

                    // Uses the altar's parent when it has one, so the renderers of the whole
                    // spawned location are checked, not just the altar.
                    var parts = near[0].transform.parent != null ? near[0].transform.parent.gameObject
                        : near[0].gameObject;
                    var rs = parts.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (var r in rs) E(!FefShrines.IsBroken(r.sharedMaterial),
                        "spawned part " + r.name + " has a broken material " + r.sharedMaterial?.name);
                    Log("  " + near[0].ShrineKind + " with " + rs.Length + " parts, "
                        + Vector3.Distance(near[0].transform.position, player.transform.position).ToString("0.0")
                        + " m from you");

                    var props = spot - player.transform.position;
                    // Aims the view level at the spot with a slight pitch and pulls the camera in
                    // to 2 m before the screenshot.
                    player.m_lookYaw = Quaternion.LookRotation(Vector3.Scale(props, new Vector3(1, 0, 1)));
                    player.m_lookPitch = 8f;
                    player.SetMouseLook(Vector2.zero);
                    GameCamera.instance.m_distance = 2f;
                    ScreenCapture.CaptureScreenshot(Path.Combine(Dir,
                        ((ws.m_location != null ? "wayshrine" : "shrine") + ".png")));
                }, 1f);
            }

            yield return Step("v202 clean-up", () =>
            {
                // A location proxy is matched by its prefab hash and by lying within 2 m of an
                // added instance's position.
                var proxy = "LocationProxy".GetStableHashCode();
                int n = 0;
                foreach (var a in added)
                {
                    var proxies = ZDOMan.instance.m_objectsByID.Values.Where(z => z != null && z.GetPrefab() == proxy
                        && Vector3.Distance(z.GetPosition(), a.m_position) < 2f).ToList();
                    foreach (var z in proxies)
                    {
                        var spawned = ZNetScene.instance.FindInstance(z);
                        var nv = spawned != null ? spawned.GetComponent<ZNetView>() : null;
                        // A live proxy is destroyed through its ZNetView after claiming ownership.
                        // A ZDO with no instance is taken over by this session and destroyed
                        // directly.
                        if (nv != null) { nv.ClaimOwnership(); nv.Destroy(); }
                        else { z.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(z); }
                        n++;
                    }
                    // Drops the zone's registration too, so the test instance no longer counts
                    // toward its kind.
                    FefShrines.Unregister(ZoneSystem.GetZone(a.m_position));
                }
                player.TeleportTo(start, startRot, true);
                EnvMan.instance.m_debugTimeOfDay = false;
                Log("  removed " + added.Count + " test shrines (" + n + " proxies)");
            }, 3f);
        }
    }
}
