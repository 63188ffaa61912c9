/*
 * Runs an in-game self-test of darkvision as a coroutine of named steps, each handed to the
 * caller's Step function with a check and a wait. The test saves the player's race, the EnvMan
 * debug time and environment, the darkvision setting and the start position, then forces time of
 * day to stage noon, roof, storm, Mistlands, midnight, dusk, underground and spell cases. Objects
 * placed along the way are tracked in one shared list so that ClearSpawned can remove them between
 * groups. Each check throws on failure with the current target, level and state, and a final
 * cleanup step restores everything that was saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// darkvision2: darkvision by the environment only - on at night or
    /// underground, off by day in the open, under a roof, in a storm or in the
    /// Mistlands, and not turned down by a fire or torches.
    /// </summary>
    public static class FefSelfTest256
    {
        /// <summary>
        /// Throws with the given message when a check fails, so the failing step reports that text.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) { throw new Exception(what); } }

        /// <summary>
        /// Holds every object placed by Spawn until ClearSpawned runs; it is static, so entries
        /// left by one run stay until a later clear.
        /// </summary>
        private static readonly List<GameObject> s_spawned = new List<GameObject>();

        /// <summary>
        /// Looks the prefab up by name in ZNetScene and returns null, placing nothing, when the
        /// name is unknown; otherwise the new instance is recorded for cleanup.
        /// </summary>
        private static GameObject Spawn(string prefab, Vector3 at, Quaternion rot)
        {
            GameObject original = ZNetScene.instance.GetPrefab(prefab);
            if (original == null) { return null; }
            GameObject go = UnityEngine.Object.Instantiate(original, at, rot);
            s_spawned.Add(go);
            return go;
        }

        /// <summary>
        /// Removes tracked objects: Unity-null entries (already destroyed) are skipped, networked
        /// ones are claimed before ZNetScene destroys them, and the rest get a plain Destroy.
        /// </summary>
        private static void ClearSpawned()
        {
            foreach (GameObject go in s_spawned)
            {
                if (go == null) { continue; }
                ZNetView view = go.GetComponent<ZNetView>();
                if (view != null && view.IsValid()) { view.ClaimOwnership(); ZNetScene.instance.Destroy(go); }
                else { UnityEngine.Object.Destroy(go); }
            }
            // Emptying the list makes a second call a no-op, which matters because several steps
            // and cleanup all call this.
            s_spawned.Clear();
        }

        /// <summary>
        /// Terrain height under the given XZ point, used to stand pieces and the player on the
        /// ground.
        /// </summary>
        private static float Ground(Vector3 p) { return ZoneSystem.instance.GetGroundHeight(p); }

        /// <summary>
        /// Moves the player without a teleport: the rigidbody gets the new position and zero
        /// velocity so no fall speed carries over, and the transform is set as well.
        /// </summary>
        private static void PlaceAt(Player p, Vector3 to)
        {
            if (p.m_body != null) { p.m_body.position = to; p.m_body.linearVelocity = Vector3.zero; }
            p.transform.position = to;
        }

        /// <summary>
        /// Runs an admin command line through FefAdmin.RunForTest, logs it with its output indented
        /// under it, and returns the trimmed output.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            string result = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + result.Replace("\n", "\n    "));
            return result;
        }

        /// <summary>
        /// Status text used in logs and failure messages, e.g. "target 1.00, level 0.37, state
        /// Night".
        /// </summary>
        private static string Now()
        {
            return "target " + FefDarkvisionEnv.Target.ToString("0.00") + ", level " + FefDarkvisionEnv.Level.ToString("0.00") + ", state " + FefRaceTraits.StateOf(Player.m_localPlayer);
        }

        [FefScopeAttribute("darkvision2", "v256", new string[] { }, Doc = "darkvision by the environment only: night or underground; filter = step-name substring")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log, string filter)
        {
            // Everything read here is restored by the cleanup step; dv0 counts as on when there is
            // no darkvision setting.
            string race0 = Race.Get(player);
            EnvMan env = EnvMan.instance;
            bool dbg0 = env.m_debugTimeOfDay;
            float t0 = env.m_debugTime;
            string envName0 = env.m_debugEnv;
            Vector3 home = player.transform.position;
            bool dv0 = FefRaceTraits.Darkvision == null || FefRaceTraits.Darkvision.Value;
            // A null filter selects every group; otherwise the filter must be a case-insensitive
            // substring of the group key, so "NIGH" selects "night", while setup, the dv report
            // and cleanup always run.
            bool Sel(string name) { return filter == null || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0; }

            yield return Step("darkvision2 setup: a dwarf, outside any realm, noon", delegate ()
            {
                // Forces the darkvision setting on so a turned-off option cannot fail the checks;
                // a realm is left first so the test starts in the normal world.
                if (FefRaceTraits.Darkvision != null) { FefRaceTraits.Darkvision.Value = true; }
                if (FefRealm.InstanceAt(player.transform.position) != null) { FefSelfTest256.Fef("realm leave", Log); }
                Race.Set(player, "Dwarf");
                env.m_debugTimeOfDay = true;
                // Debug time 0.5 is noon and 0 is midnight, as the step names show.
                env.m_debugTime = 0.5f;
            }, 3f);

            // Wait until it has really come back, not read it the same frame.
            yield return Step("darkvision2 back on the ground", delegate () { home = player.transform.position; }, FefRealm.InstanceAt(player.transform.position) != null ? 12f : 0.1f);

            if (Sel("noon"))
            {
                yield return Step("darkvision2 noon: off in the open", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    // At noon in the open the state must be Day and both target and level near
                    // zero.
                    FefSelfTest256.E(FefRaceTraits.StateOf(player) == FefRaceTraits.DvState.Day, "state " + FefRaceTraits.StateOf(player));
                    FefSelfTest256.E(FefDarkvisionEnv.Target < 0.001f && FefDarkvisionEnv.Level < 0.05f, "on at noon: " + FefSelfTest256.Now());
                }, 0.2f);
                yield return Step("darkvision2 noon: build a roof and walls round you", delegate ()
                {
                    Vector3 c = player.transform.position;
                    // The floor sits 2.6 m above the ground over the player's head to act as a
                    // roof.
                    Vector3 at = new Vector3(c.x, FefSelfTest256.Ground(c) + 2.6f, c.z);
                    FefSelfTest256.Spawn("stone_floor_2x2", at, Quaternion.identity);
                    for (int k = 0; k < 4; k++)
                    {
                        // k = 0..3 gives the four directions at 0, 90, 180 and 270 degrees; each
                        // wall stands 1.2 m out from the player facing away from them.
                        Vector3 d = Quaternion.Euler(0f, 90f * k, 0f) * Vector3.forward;
                        FefSelfTest256.Spawn("stone_wall_2x1", new Vector3(c.x, FefSelfTest256.Ground(c), c.z) + d * 1.2f, Quaternion.LookRotation(d));
                    }
                }, 1.5f);
                yield return Step("darkvision2 noon: under a roof with walls it's still off (shadows aren't darkness)", delegate ()
                {
                    // Cover is only logged; the assertion is that a roof and walls alone leave the
                    // target at zero.
                    float cover = FefRaceTraits.CoverAt(player.GetEyePoint());
                    Log("  cover " + cover.ToString("0.00") + "; " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefDarkvisionEnv.Target < 0.001f, "a roof turned it on: " + FefSelfTest256.Now());
                    FefSelfTest256.ClearSpawned();
                }, 0.2f);
            }

            if (Sel("storm"))
            {
                // Forces the ThunderStorm environment and waits for it to blend in before
                // checking.
                yield return Step("darkvision2 noon: a thunderstorm", delegate () { env.m_debugEnv = "ThunderStorm"; }, 4f);
                yield return Step("darkvision2 noon: off in a storm", delegate ()
                {
                    Log("  env " + env.GetCurrentEnvironment()?.m_name + ", ambient " + FefDarkvisionEnv.RawAmbient + "; " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefDarkvisionEnv.Target < 0.001f && FefDarkvisionEnv.Level < 0.05f, "a storm turned it on: " + FefSelfTest256.Now());
                    // Puts back the saved environment name, or an empty one if none was saved.
                    env.m_debugEnv = envName0 ?? "";
                }, 0.2f);
            }

            if (Sel("mist"))
            {
                Vector3 mist = Vector3.zero;
                yield return Step("darkvision2 noon: go to the Mistlands", delegate ()
                {
                    WorldGenerator wg = WorldGenerator.instance;
                    bool found = false;
                    // Searches rings around home from 500 m out to 9750 m in 250 m steps, 48
                    // points per ring 7.5 degrees apart; both loops stop at the first hit.
                    for (float r = 500f; r < 10000f && !found; r += 250f)
                    {
                        for (int k = 0; k < 48 && !found; k++)
                        {
                            // For example k = 12 gives a = pi/2, the point r metres north of home
                            // along +z.
                            float a = k * (float)Math.PI * 2f / 48;
                            float x = home.x + UnityEngine.Mathf.Cos(a) * r;
                            float z = home.z + UnityEngine.Mathf.Sin(a) * r;
                            // Points more than 9500 m from the world origin are skipped.
                            if (new Vector2(x, z).magnitude > 9500f) { continue; }
                            if (wg.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Mistlands) { continue; }
                            // The point and four neighbours 40 m away must all be Mistlands, so
                            // the player lands well inside the biome rather than on its edge.
                            if (wg.GetBiome(x + 40f, z, 0.02f, false) != Heightmap.Biome.Mistlands || wg.GetBiome(x - 40f, z, 0.02f, false) != Heightmap.Biome.Mistlands || wg.GetBiome(x, z + 40f, 0.02f, false) != Heightmap.Biome.Mistlands || wg.GetBiome(x, z - 40f, 0.02f, false) != Heightmap.Biome.Mistlands) { continue; }   // the middle of one
                            // Ground at or below 32 m is skipped, and the player arrives 1 m above
                            // the height found.
                            if (wg.GetHeight(x, z) <= 32f) { continue; }
                            mist = new Vector3(x, wg.GetHeight(x, z) + 1f, z);
                            found = true;
                        }
                    }
                    FefSelfTest256.E(found, "no Mistlands within 10 km");
                    player.TeleportTo(mist, Quaternion.identity, true);
                }, 15f);
                yield return Step("darkvision2 noon: off in the Mistlands", delegate ()
                {
                    Heightmap.Biome biome = Heightmap.FindBiome(player.transform.position);
                    Log("  biome " + biome + "; " + FefSelfTest256.Now());
                    FefSelfTest256.E(biome == Heightmap.Biome.Mistlands, "not in the Mistlands (" + biome + ")");
                    FefSelfTest256.E(FefDarkvisionEnv.Target < 0.001f && FefDarkvisionEnv.Level < 0.05f, "the Mistlands turned it on by day: " + FefSelfTest256.Now());
                    // Returns half a metre above the home position recorded after setup.
                    player.TeleportTo(home + Vector3.up * 0.5f, Quaternion.identity, true);
                }, 15f);
            }

            if (Sel("night"))
            {
                yield return Step("darkvision2 midnight in the open", delegate () { env.m_debugTime = 0f; }, 2.5f);
                yield return Step("darkvision2 midnight: on, level 1 after the fade", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefRaceTraits.StateOf(player) == FefRaceTraits.DvState.Night, "state " + FefRaceTraits.StateOf(player));
                    // After the 2.5 s wait the fade must be complete: target above 0.999 and level
                    // above 0.99.
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.999f && FefDarkvisionEnv.Level > 0.99f, "not fully on at midnight: " + FefSelfTest256.Now());
                    // a big fire close by - the night stays dark
                    Vector3 fp = player.transform.position + player.transform.forward * 2f;
                    fp.y = FefSelfTest256.Ground(fp);
                    GameObject fireplace = FefSelfTest256.Spawn("fire_pit", fp, Quaternion.identity);
                    Fireplace fire = fireplace != null ? fireplace.GetComponent<Fireplace>() : null;
                    // Writes full fuel into the fire pit's ZDO so it burns at full strength for
                    // the next check.
                    if (fire != null && fire.m_nview != null && fire.m_nview.IsValid()) { fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, fire.m_maxFuel); }
                }, 2.0f);
                yield return Step("darkvision2 midnight: still on next to a big fire", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.999f && FefDarkvisionEnv.Level > 0.99f, "a fire turned it down: " + FefSelfTest256.Now());
                    FefSelfTest256.ClearSpawned();
                }, 0.2f);
            }

            if (Sel("dusk"))
            {
                // Starting from noon with a 3 s wait lets the level settle at zero first, so the
                // dusk readings show the rise from there.
                yield return Step("darkvision2 dusk: from noon", delegate () { env.m_debugTime = 0.5f; }, 3.0f);
                float l1 = 0f;
                yield return Step("darkvision2 dusk: 0.74", delegate () { env.m_debugTime = 0.74f; }, 0.7f);
                yield return Step("darkvision2 dusk: part-way and rising", delegate ()
                {
                    // Stored so the next step can compare against it.
                    l1 = FefDarkvisionEnv.Level;
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.2f && FefDarkvisionEnv.Target < 0.8f, "dusk target " + FefDarkvisionEnv.Target.ToString("0.00"));
                    // The level must have started but not overshot: above zero and at most target
                    // + 0.01, so it eases toward the target rather than jumping.
                    FefSelfTest256.E(l1 > 0f && l1 <= FefDarkvisionEnv.Target + 0.01f, "the level didn't start easing in: " + FefSelfTest256.Now());
                }, 0.3f);
                yield return Step("darkvision2 dusk: still rising", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    // Passes if the level grew since l1 or already sits within 0.01 of the target.
                    FefSelfTest256.E(FefDarkvisionEnv.Level > l1 || FefDarkvisionEnv.Level >= FefDarkvisionEnv.Target - 0.01f, "the level stopped: " + FefSelfTest256.Now());
                }, 0.2f);
            }

            if (Sel("underground"))
            {
                Vector3 deep = Vector3.zero;
                // Height 4000 is where Valheim places interiors; the floor check below confirms
                // that FefRaceTraits.Underground agrees.
                yield return Step("darkvision2 underground at noon: a stone room at y 4000 (a Valheim interior)", delegate ()
                {
                    env.m_debugTime = 0.5f;
                    deep = new Vector3(home.x, 4000f, home.z);
                    for (int i = -1; i <= 1; i++)
                    {
                        // A 3 by 3 grid of 2x2 floor pieces, 6 by 6 metres, its centre 0.5 m below
                        // the target point, gives the player something to stand on.
                        for (int c = -1; c <= 1; c++) { FefSelfTest256.Spawn("stone_floor_2x2", deep + new Vector3(i * 2f, -0.5f, c * 2f), Quaternion.identity); }
                    }
                    FefSelfTest256.E(FefRaceTraits.Underground(deep), "y 4000 isn't an interior");
                    Vector3 q = deep + Vector3.up * 0.3f;
                    // Moved directly like PlaceAt, 0.3 m above the point, with velocity cleared.
                    if (player.m_body != null) { player.m_body.position = q; player.m_body.linearVelocity = Vector3.zero; }
                    player.transform.position = q;
                }, 1.5f);
                yield return Step("darkvision2 underground: arrived, let it fade in", delegate ()
                {
                    Log("  at y " + player.transform.position.y.ToString("0") + "; " + FefSelfTest256.Now());
                    // Any height over 3000 is taken as proof the move took effect.
                    FefSelfTest256.E(player.transform.position.y > 3000f, "the teleport didn't land (y " + player.transform.position.y + ")");
                }, 2.5f);
                yield return Step("darkvision2 underground at noon: level 1", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefRaceTraits.StateOf(player) == FefRaceTraits.DvState.Underground, "state " + FefRaceTraits.StateOf(player));
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.999f && FefDarkvisionEnv.Level > 0.99f, "not fully on underground: " + FefSelfTest256.Now());
                    for (int i = 0; i < 3; i++)
                    {
                        // Three torches 120 degrees apart, 1.5 m from the player.
                        FefSelfTest256.Spawn("piece_groundtorch", player.transform.position + Quaternion.Euler(0f, 120f * i, 0f) * Vector3.forward * 1.5f, Quaternion.identity);
                    }
                }, 1f);
                yield return Step("darkvision2 underground: three torches round you keep it at 1", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.999f, "torches turned it down: " + FefSelfTest256.Now());
                    // The undercroft check needs a built Realm Forge place and uses the first one
                    // found; its room centre must count as underground and the point World(0, 0,
                    // 1.5) above it must not.
                    FefRealmBuild.Instance anyInstance = FefRealm.Instances.Values.FirstOrDefault();
                    if (anyInstance != null)
                    {
                        Vector3 under = FefUndercroft.RoomCentre(anyInstance) + Vector3.up * 0.5f;
                        Vector3 topSide = anyInstance.World(0, 0, 1.5f);
                        Log("  undercroft of " + anyInstance.Key + ": underground " + FefRaceTraits.Underground(under) + "; the place itself " + FefRaceTraits.Underground(topSide));
                        FefSelfTest256.E(FefRaceTraits.Underground(under), "the undercroft isn't underground");
                        FefSelfTest256.E(!FefRaceTraits.Underground(topSide), "the place above it counts as underground");
                    }
                    else { Log("  (no Realm Forge place built - undercroft check skipped)"); }
                    // Back to home on the ground before the placed floor is removed.
                    FefSelfTest256.PlaceAt(player, new Vector3(home.x, FefSelfTest256.Ground(home) + 0.5f, home.z));
                    FefSelfTest256.ClearSpawned();
                }, 3f);
            }

            if (Sel("spell"))
            {
                // Switches to a race without darkvision and removes any Darkvision buff so only
                // race and spell decide the outcome.
                yield return Step("darkvision2 a human at midnight", delegate () { Race.Set(player, "Human"); FefBuffs.Remove(player, FairyAbility.Darkvision.ToString()); env.m_debugTime = 0f; }, 2.5f);
                yield return Step("darkvision2 a race without darkvision: 0 at midnight", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(!FefRaceTraits.HasDarkvision(player), "a human has darkvision");
                    FefSelfTest256.E(FefDarkvisionEnv.Target < 0.001f && FefDarkvisionEnv.Level < 0.05f, "on for a human: " + FefSelfTest256.Now());
                    // Adds the Darkvision buff with a duration of 120, long enough to outlast the
                    // next check.
                    FefBuffs.Add(player, FairyAbility.Darkvision.ToString(), 120f);
                }, 2.5f);
                yield return Step("darkvision2 a human with the Darkvision spell: on at night", delegate ()
                {
                    Log("  " + FefSelfTest256.Now());
                    FefSelfTest256.E(FefRaceTraits.HasDarkvision(player), "the spell didn't give darkvision");
                    // The level bound here is 0.9, looser than the 0.99 used elsewhere.
                    FefSelfTest256.E(FefDarkvisionEnv.Target > 0.999f && FefDarkvisionEnv.Level > 0.9f, "the spell didn't turn it on: " + FefSelfTest256.Now());
                    FefBuffs.Remove(player, FairyAbility.Darkvision.ToString());
                }, 0.2f);
            }

            yield return Step("darkvision2 fef dv prints the state", delegate ()
            {
                string report = FefSelfTest256.Fef("dv", Log);
                // The dv command's output must mention Darkvision and report both target and
                // level.
                FefSelfTest256.E(report.Contains("Darkvision:") && report.Contains("target") && report.Contains("level"), "fef dv: " + report);
            }, 0.2f);

            yield return Step("darkvision2 cleanup", delegate ()
            {
                FefSelfTest256.ClearSpawned();
                Race.Set(player, race0);
                env.m_debugEnv = envName0 ?? "";
                env.m_debugTimeOfDay = dbg0;
                env.m_debugTime = t0;
                if (FefRaceTraits.Darkvision != null) { FefRaceTraits.Darkvision.Value = dv0; }
                // If the player is still in an interior, they are moved back to the ground at
                // home.
                if (Character.InInterior(player.transform.position)) { FefSelfTest256.PlaceAt(player, new Vector3(home.x, FefSelfTest256.Ground(home) + 0.5f, home.z)); }
            }, 1f);
        }
    }
}
