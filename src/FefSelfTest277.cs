/*
 * Runs an in-game self-test of the hippogriff as a chain of harness steps: `Run` only re-yields
 * `Steps`, which yields the step objects made by `Step` plus bare `WaitForSeconds` polls while a
 * flight is under way. The filter string chooses which parts run, and the locals captured by the
 * lambdas (`pf`, `hg`, `go`, `start`, `target`, counter baselines) carry state from one step to
 * the next. So the prefab step and the wild spawn step must run before any part that reads `pf` or
 * `hg`. Flight, wing and sound counters are static on other classes, so each check compares a
 * snapshot taken before the action with the value after it. Photos go through `FefShotView` into
 * `Dir`, and the last step puts back god mode, time of day and the forced environment.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    // the hippogriff in the air: a wild one spawned near you takes off when hurt, flaps, glides and
    // banks, and lands at a distance; a short hop or a perch; a tamed one follows you and lands beside
    // you; the saddle; sounds; feather drops (wild only); no opportunity attacks on a passive creature
    // that leaves your reach; a photo sheet.
    public static class FefSelfTest277
    {
        /// <summary>
        /// Every check in the steps goes through this: a false condition throws with the given
        /// message and stops the rest of that lambda.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }

        /// <summary>
        /// Photos land in fef-photos/hippoflight under the BepInEx root; `Steps` creates the folder
        /// before any shot.
        /// </summary>
        private static string Dir => Path.Combine(Path.Combine(Paths.BepInExRootPath, "fef-photos"), "hippoflight");

        /// <summary>
        /// Height above the surface `FefHippoFlight.Below` reports under the creature; the checks
        /// read over 2.5 m as airborne and under 1.5 m as landed.
        /// </summary>
        private static float Above(Character c) =>
            c.transform.position.y - FefHippoFlight.Below(c.transform.position);

        /// <summary>
        /// Keeps x and z and puts y on `FefHippoFlight.Ground`'s height there; callers add 0.3 m or
        /// 0.05 m so a teleported body doesn't start inside the ground.
        /// </summary>
        private static Vector3 Ground(Vector3 p) { p.y = FefHippoFlight.Ground(p); return p; }

        /// <summary>
        /// Horizontal distance only, e.g. (3, 10, 4) gives 5, so flight altitude doesn't count
        /// toward "how far".
        /// </summary>
        private static float Flat(Vector3 v) { v.y = 0; return v.magnitude; }

        /// <summary>
        /// The photo waits for `FefShotView.AfterPose`'s callback, and the creature may be
        /// destroyed by then, which is why the callback tests `c` again. The offsets passed in are
        /// built from the creature's own forward, right and up axes.
        /// </summary>
        private static void Shot(string file, Character c, Vector3 from)
        {
            FefShotView.AfterPose(c != null ? c.gameObject : null, () =>
            {
                if (c == null) return;
                var w = c.GetComponent<FefHippogriffWings>();
                // Records the wing span at the moment of the shot under the file name, for the log
                // in the landing step; a creature without wings leaves no entry.
                if (w != null) ShotSpans[file] = w.SpanNow();
                FefShotView.Photo(file, c.GetCenterPoint(), from, c.gameObject, 45f, 900, Dir, false);
            });
        }

        /// <summary>
        /// Static, so entries outlive a run; a later shot with the same file name overwrites the
        /// value.
        /// </summary>
        private static readonly Dictionary<string, float> ShotSpans = new Dictionary<string, float>();

        [FefScope("hippoflight", "v277", new string[0], Doc = "the hippogriff in the air: wild bolt flight, flap/glide/bank, perch, tamed follow, ZDO flight mode, sounds, no opportunity attacks on passive creatures")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            foreach (var step in Steps(player, Step, Log, filter)) yield return step;
        }

        /// <summary>
        /// A null or empty filter turns every part on; otherwise parts are joined by '+', trimmed
        /// and matched case-insensitively in full, e.g. "wild + Perch" runs wild and perch but not
        /// follow.
        /// </summary>
        private static bool On(string filter, string part) =>
            string.IsNullOrEmpty(filter)
            || filter.Split('+').Any(f => f.Trim().Equals(part, System.StringComparison.OrdinalIgnoreCase));

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            Directory.CreateDirectory(Dir);
            GameObject pf = null;
            // Snapshots of god mode and the debug clock for the clean-up step; with no `EnvMan`
            // the 0.5 default is never written back, since clean-up also tests for `EnvMan`.
            var god0 = player.InGodMode();
            var dbg0 = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
            var t0 = EnvMan.instance != null ? EnvMan.instance.m_debugTime : 0.5f;
            GameObject go = null, deerGo = null;
            Character hg = null;
            var start = Vector3.zero;
            var target = Vector3.zero;
            // Baselines for the static counters; each is re-read just before its action so only
            // the increase during that part is judged.
            int take0 = 0, land0 = 0, flap0 = 0, glide0 = 0, skip0 = 0, beats0 = 0, air0 = 0;
            float hp0 = 0, ground0 = 0;

            // Always runs whatever the filter, because the spawn and sheet steps instantiate `pf`;
            // only the sound checks are gated.
            yield return Step("v277 the hippogriff prefab and its sound mix", () =>
            {
                pf = ZNetScene.instance.GetPrefab(FefHippogriffMount.PrefabName);
                E(pf != null, "no " + FefHippogriffMount.PrefabName);
                E(pf.GetComponent<FefHippogriffWings>() != null, "no wing driver");
                var chk = pf.GetComponent<Character>();
                var pfAi = pf.GetComponent<BaseAI>();
                Log("  " + FefHippoSounds.Picked);
                Log("  wing whoosh: " + (FefHippoSounds.Whoosh() != null ? FefHippoSounds.Whoosh().name : "none"));
                if (On(filter, "sound"))
                {
                    // The sound mix is judged only by its `Picked` text, which must name both
                    // Volture and Deer.
                    E(FefHippoSounds.Picked.Contains("Volture") && FefHippoSounds.Picked.Contains("Deer"),
                        "the mix wasn't built: " + FefHippoSounds.Picked);
                    E(chk.m_hitEffects.m_effectPrefabs.Length > 0 && chk.m_deathEffects.m_effectPrefabs.Length > 0,
                        "no hit or death effects");
                    // Each enabled death effect whose prefab carries a `Ragdoll` must also carry
                    // `FefCorpse`; effects without a `Ragdoll` pass.
                    E(chk.m_deathEffects.m_effectPrefabs.All(e => !e.m_enabled || e.m_prefab.GetComponent<Ragdoll>() == null
                        || e.m_prefab.GetComponent<FefCorpse>() != null), "the base's ragdoll in its death effects");
                    E(pfAi.m_idleSound.m_effectPrefabs.Length > 0, "no idle cry");
                    var fs = pf.GetComponent<FootStep>();
                    E(fs != null && fs.m_effects.Count > 0 && fs.m_footlessFootsteps, "no hoof steps");
                }
            }, 0.1f);

            // Every part that reads `hg` turns this spawn on; "sound" or "sheet" alone never spawn
            // a wild one.
            if (On(filter, "wild") || On(filter, "perch") || On(filter, "follow") || On(filter, "oa")
                || On(filter, "saddle") || On(filter, "drops"))
            {
                yield return Step("v277 a wild one spawns near you", () =>
                {
                    player.SetGodMode(true);
                    // Debug time 0.5 pins the clock for the whole test; clean-up restores the
                    // snapshot.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
                    var here = FefSelfTest186.ClearSpot(player, 8f, Log) + Vector3.up * 0.3f;
                    var toPlayer = player.transform.position - here; toPlayer.y = 0f;
                    // Faces the player horizontally; if the two are under 0.1 m apart on the flat
                    // plane (squared 0.01), world forward is used instead of a near-zero look
                    // vector.
                    go = Object.Instantiate(pf, here,
                        Quaternion.LookRotation(toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : Vector3.forward));
                    hg = go.GetComponent<Character>();
                    E(hg != null && !hg.IsTamed(), "spawned tame");
                    start = here;
                    // `ModesSeen` and the three maxima are zeroed rather than snapshotted, because
                    // they are a flag set and running maxima, not counters.
                    take0 = FefHippoFlight.WildTakeoffs; land0 = FefHippoFlight.WildLandings;
                    flap0 = FefHippogriffWings.FlapFrames; glide0 = FefHippogriffWings.GlideFrames;
                    beats0 = FefHippoSounds.Beats; air0 = FefHippogriffWings.AirAnimatedFrames;
                    FefHippogriffWings.ModesSeen = 0; FefHippogriffWings.MaxBank = 0f;
                    FefHippogriffWings.MaxPitch = 0f; FefHippogriffWings.MaxTurnRate = 0f;
                    // A wild one must count as passive; the follow step checks that taming turns
                    // this off.
                    E(FefReactions.Passive(hg), "a wild hippogriff doesn't count as passive");
                }, 1.5f);
            }
            var wildFeathers = 0;
            if (On(filter, "drops"))
            {
                yield return Step("v277 a wild one drops Hippogriff Feathers", () =>
                {
                    E(ObjectDB.instance.GetItemPrefab("FEF_SRD_HippogriffFeather") != null,
                        "no FEF_SRD_HippogriffFeather item");
                    var cd = hg.GetComponent<CharacterDrop>();
                    // The feather must be a listed drop before the roll test means anything.
                    E(cd != null && cd.m_drops.Any(d => d.m_prefab != null
                        && d.m_prefab.name == "FEF_SRD_HippogriffFeather"), "the feather isn't in its drop table");
                    // Rolls the drop table 20 times and counts matching entries, not their stack
                    // amounts; at least one feather in 20 rolls passes.
                    for (int k = 0; k < 20; k++) wildFeathers += cd.GenerateDropList()
                        .Count(kv => kv.Key != null && kv.Key.name == "FEF_SRD_HippogriffFeather");
                    Log("  feathers in 20 wild drop rolls: " + wildFeathers);
                    E(wildFeathers > 0, "no feather in 20 rolls");
                }, 0.1f);
            }

            if (On(filter, "wild"))
            {
                yield return Step("v277 hurt, it takes off", () =>
                {
                    // One point of slash from the player's side is enough to make it bolt; the
                    // health snapshot is taken in the next step, so this point isn't counted
                    // against the landing.
                    var hit = new HitData();
                    hit.m_damage.m_slash = 1f;
                    hit.m_point = hg.GetCenterPoint();
                    hit.m_dir = (hg.transform.position - player.transform.position).normalized;
                    hit.SetAttacker(player);
                    hg.Damage(hit);
                }, 0.3f);
                yield return Step("v277 ... (its health)", () => hp0 = hg.GetHealth(), 2.7f);
                yield return Step("v277 ... airborne, the flight mode in the ZDO", () =>
                {
                    var f = FefHippoFlight.Current(hg);
                    Log("  " + FefHippoFlight.LastFlight + "; " + Above(hg).ToString("0.0") + " m up, ZDO mode "
                        + FefHippoFlight.RemoteMode(hg));
                    // Both the takeoff counter and `Current` returning a flight are needed.
                    E(FefHippoFlight.WildTakeoffs > take0 && f != null, "it didn't take off");
                    E(Above(hg) > 2.5f, "it isn't up in the air (" + Above(hg).ToString("0.0") + " m)");
                    // The mode stored in the ZDO is the one `RemoteMode` reads, so the test fails
                    // if only the local side knows it flies.
                    E(FefHippoFlight.RemoteMode(hg) != FefHippoFlight.Mode.Ground,
                        "the ZDO says it's on the ground: another player wouldn't see it fly");
                    E(!hg.IsStaggering(), "flying counts as a stagger");
                    Shot("wild_takeoff.jpg", hg, -hg.transform.forward * 7f + hg.transform.right * 4f + Vector3.up * 1f);
                }, 0.1f);

                var loop0 = Time.time;
                // Polls at most 50 half-seconds (25 s) and stops as soon as it lands or is
                // destroyed; at the seventh poll (about 3 s in) it takes the mid-flight photo.
                for (int i = 0; i < 50 && hg != null && FefHippoFlight.WildFlying(hg); i++)
                {
                    if (i == 6) Shot("wild_flight.jpg", hg,
                        hg.transform.right * 16f - hg.transform.forward * 4f + Vector3.up * 3f);
                    yield return new WaitForSeconds(0.5f);
                }
                yield return Step("v277 ... flaps, glides, banks, and lands at a distance unhurt", () =>
                {
                    E(hg != null && !hg.IsDead(), "it died: " + FefFlyingSteed_Death_Patch.Last);
                    var far = Flat(hg.transform.position - start);
                    var flapF = FefHippogriffWings.FlapFrames - flap0;
                    var glideF = FefHippogriffWings.GlideFrames - glide0;
                    Log("  " + FefHippoFlight.LastFlight);
                    Log("  waited " + (Time.time - loop0).ToString("0.0") + " s for the landing; still flying "
                        + FefHippoFlight.WildFlying(hg) + ", owner " + (hg.m_nview != null && hg.m_nview.IsValid()
                        && hg.m_nview.IsOwner()) + ", ZDO mode " + FefHippoFlight.RemoteMode(hg));
                    Log("  " + far.ToString("0") + " m from where it took off, " + Above(hg).ToString("0.0")
                        + " m up; wing-beat frames " + flapF + ", glide frames " + glideF
                        + ", beats heard " + (FefHippoSounds.Beats - beats0)
                        + "; banked up to " + FefHippogriffWings.MaxBank.ToString("0") + " deg, pitched up to "
                        + FefHippogriffWings.MaxPitch.ToString("0") + " deg; modes seen " + FefHippogriffWings.ModesSeen
                        + "; health " + hp0.ToString("0") + " -> " + hg.GetHealth().ToString("0"));
                    // Landing needs both a rise in the landing counter and the flight state being
                    // cleared.
                    E(FefHippoFlight.WildLandings > land0 && !FefHippoFlight.WildFlying(hg), "it didn't land");
                    E(Above(hg) < 1.5f, "it isn't on the ground");
                    E(far > 25f, "it didn't fly far (" + far.ToString("0") + " m)");
                    E(flapF > 20, "it never beat its wings");
                    E(glideF > 20, "it never glided");
                    // Bits 2 and 4 must both be set in `ModesSeen`; the message ties them to flap
                    // and glide.
                    E((FefHippogriffWings.ModesSeen & (2 | 4)) == (2 | 4), "flap and glide weren't both shown");
                    Log("  turned up to " + FefHippogriffWings.MaxTurnRate.ToString("0")
                        + " deg/s in the air; climbed over something in its way "
                        + FefHippoFlight.ObstacleClimbs + " frames (all flights so far)");
                    // Passes when it banked over 4 degrees, or when it never turned faster than 15
                    // deg/s, so a straight flight isn't failed for having nothing to bank into.
                    E(FefHippogriffWings.MaxBank > 4f || FefHippogriffWings.MaxTurnRate < 15f,
                        "it didn't bank into its turn (" + FefHippogriffWings.MaxTurnRate.ToString("0") + " deg/s)");
                    E(FefHippoSounds.Beats > beats0, "no wing beats counted for the whoosh");
                    // The counter is cumulative, so any earlier end-of-frame shot also satisfies
                    // it.
                    E(FefShotView.EndOfFrameShots > 0, "no photo was rendered after the frame's skinning");
                    // A missing entry leaves 0 in the log value, e.g. when the creature had no
                    // wing driver at the shot.
                    ShotSpans.TryGetValue("wild_flight.jpg", out var cloak);
                    ShotSpans.TryGetValue("wild_takeoff.jpg", out var cloak0);
                    Log("  wingtips at the photos: take-off " + cloak0.ToString("0.00") + ", flight "
                        + cloak.ToString("0.00") + " (folded on the ground "
                        + FefHippogriffWings.GroundSpan.ToString("0.00") + "); airborne frames animated and skinned off-view "
                        + (FefHippogriffWings.AirAnimatedFrames - air0));
                    E(FefHippogriffWings.AirAnimatedFrames - air0 > 20, "the animator / skin weren't forced on in the air");
                    E(FefHippoFlight.RemoteMode(hg) == FefHippoFlight.Mode.Ground,
                        "the ZDO still says it flies");
                    // One point of slack for rounding; any larger loss is blamed on the flight or
                    // landing.
                    E(hg.GetHealth() >= hp0 - 1f, "the flight or landing hurt it: " + FefFlyingSteed_Fall_Patch.LastHurt);
                    // Its `MonsterAI` spawn point must be within 3 m horizontally of where it now
                    // stands, so it stays where it landed.
                    E(Flat(((MonsterAI)hg.GetBaseAI()).m_spawnPoint - hg.transform.position) < 3f, "it didn't settle where it landed");
                    // Looks for a "hips" bone first, then "T_Spine_0"; with neither, the height
                    // stays 0 and fails the 1.1–2 m range below.
                    var hipB = hg.GetComponentsInChildren<Transform>(true)
                        .FirstOrDefault(t => t.name == "hips")
                        ?? hg.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "T_Spine_0");
                    var hipH = hipB != null ? hipB.position.y - hg.transform.position.y : 0f;
                    Log("  hips " + hipH.ToString("0.00") + " m above its feet after landing");
                    E(hipH > 1.1f && hipH < 2f, "the body didn't come back down onto its legs after the flight: hips "
                        + hipH.ToString("0.00") + " m up (bone " + (hipB != null ? hipB.name : "none") + ")");
                    Shot("wild_landed.jpg", hg, hg.transform.forward * 5f + hg.transform.right * 3f + Vector3.up * 1.5f);
                }, 0.1f);
            }

            if (On(filter, "perch"))
            {
                yield return Step("v277 a short flight: up to a perch, or a hop", () =>
                {
                    // Moves the player 30 m from the creature along the line from it to the
                    // player, so the next flight isn't started right beside the player.
                    player.transform.position = Ground(hg.transform.position
                        + (player.transform.position - hg.transform.position).normalized * 30f) + Vector3.up * 0.3f;
                    start = hg.transform.position;
                    ground0 = FefHippoFlight.Ground(start);
                    land0 = FefHippoFlight.WildLandings;
                    // `StartHop` must report a destination; `Current` then exposes its `Target`
                    // and whether it is a perch.
                    E(FefHippoFlight.StartHop(hg, false), "it found nowhere to fly to");
                    var f = FefHippoFlight.Current(hg);
                    target = f.Target;
                    var away = (start - target); away.y = 0f;
                    // The player goes 20 m from the target on the side facing the take-off point,
                    // or along world forward if the two share x and z.
                    var here = Ground(target + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward) * 20f)
                        + Vector3.up * 0.3f;
                    player.transform.position = here;
                    // The rigidbody is moved and stopped too, so physics doesn't carry the old
                    // position or speed into the next frame.
                    player.m_body.position = here;
                    player.m_body.velocity = Vector3.zero;
                    Log("  " + FefHippoFlight.LastFlight + (f.Perch
                        ? " - a perch " + (target.y - ground0).ToString("0.0") + " m higher"
                        : " - a hop (nothing 3 m higher near it)"));
                }, 1f);
                // Waits up to 60 half-seconds (30 s) for this flight.
                for (int i = 0; i < 60 && hg != null && FefHippoFlight.WildFlying(hg); i++) yield return new WaitForSeconds(0.5f);
                yield return Step("v277 ... it lands there", () =>
                {
                    var far = Flat(hg.transform.position - target);
                    Log("  " + FefHippoFlight.LastFlight + "; " + far.ToString("0.0") + " m from the spot it chose, ".ToString()
                        + "ground " + ground0.ToString("0.0") + " -> " + FefHippoFlight.Ground(hg.transform.position).ToString("0.0"));
                    E(FefHippoFlight.WildLandings > land0 && !FefHippoFlight.WildFlying(hg), "it didn't land");
                    // Within 8 m horizontally of the spot it chose counts as landing there; height
                    // is checked separately.
                    E(far < 8f, "it landed " + far.ToString("0") + " m from the spot it chose");
                    E(Above(hg) < 1.5f, "it isn't on the ground");
                    Shot("perched.jpg", hg, hg.transform.forward * 6f + hg.transform.right * 4f + Vector3.up * 2f);
                }, 0.1f);
            }

            if (On(filter, "follow"))
            {
                yield return Step("v277 tamed, it follows you", () =>
                {
                    // Taming must flip `Passive` to false, the opposite of the wild check earlier.
                    hg.GetComponent<Tameable>().Tame();
                    E(hg.IsTamed(), "not tamed");
                    E(!FefReactions.Passive(hg), "a tamed hippogriff still counts as passive");
                    ((MonsterAI)hg.GetBaseAI()).SetFollowTarget(player.gameObject);
                    // Tries 8 directions 45° apart, 55 m out, and takes the first whose ground is
                    // 0.5 m above sea level (30 if there is no `ZoneSystem`).
                    var spot = Enumerable.Range(0, 8).Select(k => Quaternion.Euler(0, k * 45, 0) * Vector3.forward)
                        .Select(dir => Ground(hg.transform.position + dir * 55f))
                        .FirstOrDefault(p => p.y > (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + 0.5f);
                    // `FirstOrDefault` on `Vector3` yields the zero vector when no direction
                    // qualifies, which is what this test catches.
                    E(spot != Vector3.zero, "no dry ground 55 m away");
                    player.transform.position = spot + Vector3.up * 0.3f;
                    player.m_body.position = spot + Vector3.up * 0.3f;
                    player.m_body.velocity = Vector3.zero;
                    // Baselines are taken after the teleport, so only a takeoff caused by this
                    // move counts.
                    take0 = FefHippoFlight.FollowTakeoffs; land0 = FefHippoFlight.FollowLandings;
                }, 3f);
                yield return Step("v277 ... it takes off after you", () =>
                {
                    Log("  " + FefHippoFlight.LastFlight + "; "
                        + Flat(player.transform.position - hg.transform.position).ToString("0") + " m from you");
                    E(FefHippoFlight.FollowTakeoffs > take0, "it didn't take off after you");
                }, 0.1f);
                // Uses the same `WildFlying` test as the wild flights while waiting for the follow
                // flight, up to 25 s.
                for (int i = 0; i < 50 && hg != null && FefHippoFlight.WildFlying(hg); i++) yield return new WaitForSeconds(0.5f);
                yield return Step("v277 ... and lands by you", () =>
                {
                    var far = Flat(player.transform.position - hg.transform.position);
                    Log("  " + FefHippoFlight.LastFlight + "; " + far.ToString("0.0") + " m from you; landing spots moved clear of trees "
                        + FefHippoFlight.ColumnMoves + ", climbed out of a canopy " + FefHippoFlight.Unsticks);
                    E(FefHippoFlight.FollowLandings > land0 && !FefHippoFlight.WildFlying(hg), "it didn't land");
                    // Landing within 15 m of the player passes.
                    E(far < 15f, "it landed " + far.ToString("0") + " m from you");
                    E(Above(hg) < 1.5f, "it isn't on the ground");
                    Shot("followed.jpg", hg, hg.transform.forward * 5f + hg.transform.right * 3f + Vector3.up * 1.5f);
                }, 0.1f);
            }

            if (On(filter, "saddle"))
            {
                yield return Step("v277 saddled: the saddle shows, the seat leans with the body", () =>
                {
                    var t = hg.GetComponent<Tameable>();
                    // Tames only if the follow part didn't already, so "saddle" also works alone.
                    if (!hg.IsTamed()) t.Tame();
                    t.SetSaddle(true);
                }, 1f);
                yield return Step("v277 ... (looked at)", () =>
                {
                    var s = hg.GetComponent<Tameable>();
                    var look = hg.GetComponent<FefHippoSaddleLook>();
                    E(look != null, "no saddle look on it");
                    E(s.m_saddle.gameObject.activeInHierarchy, "not saddled");
                    var seat = s.m_saddle.m_attachPoint;
                    var body = hg.GetComponentInChildren<Animator>().transform;
                    Log("  seat on " + (seat.parent != null ? seat.parent.name : "-") + ", "
                        + (seat.position.y - hg.transform.position.y).ToString("0.00") + " m above its feet; saddle model "
                        + (look.Look != null ? "shown (" + look.Look.GetComponentsInChildren<Renderer>(true).Length + " renderers)"
                           : "none: " + FefHippoSaddleLook.Missing));
                    // The seat must be a direct child of the `Animator`'s transform, so it moves
                    // when the body leans.
                    E(seat.parent == body, "the seat doesn't lean with the body (on "
                        + (seat.parent != null ? seat.parent.name : "-") + ")");
                    // Counts inactive transforms too: exactly one "hips" or "T_Spine_0" in the
                    // whole hierarchy passes.
                    E(hg.GetComponentsInChildren<Transform>(true).Count(
                        t => t.name == "hips" || t.name == "T_Spine_0") == 1,
                        "not exactly one hips bone (hips or T_Spine_0; the saddle's rig copy stayed?): "
                        + hg.GetComponentsInChildren<Transform>(true).Count(
                        t => t.name == "hips" || t.name == "T_Spine_0"));
                    // The saddle model checks and photo run only when `FindPrefab` returns a
                    // prefab; otherwise the log above reports `Missing`.
                    if (FefHippoSaddleLook.FindPrefab() != null)
                    {
                        E(look.Look != null && look.Look.activeInHierarchy, "the saddle model isn't shown: " + FefHippoSaddleLook.Missing);
                        E(FefHippoSaddleLook.Missing == "", FefHippoSaddleLook.Missing);
                        Shot("saddle.jpg", hg, hg.transform.right * 3.5f + hg.transform.forward * 1.5f + Vector3.up * 1.8f);
                    }
                }, 0.1f);
            }

            if (On(filter, "drops"))
            {
                yield return Step("v277 ... a tamed one never does", () =>
                {
                    var tame = hg.GetComponent<Tameable>();
                    // Tames it if no earlier part did, then expects no feather in 20 rolls.
                    if (!hg.IsTamed()) tame.Tame();
                    var cd = hg.GetComponent<CharacterDrop>();
                    var n = 0;
                    for (int k = 0; k < 20; k++) n += cd.GenerateDropList()
                        .Count(kv => kv.Key != null && kv.Key.name == "FEF_SRD_HippogriffFeather");
                    Log("  feathers in 20 tamed drop rolls: " + n);
                    E(n == 0, "a tamed hippogriff dropped feathers");
                }, 0.1f);
            }

            if (On(filter, "oa"))
            {
                yield return Step("v277 a deer runs out of your reach", () =>
                {
                    var pfD = ZNetScene.instance.GetPrefab("Deer");
                    E(pfD != null, "no deer");
                    // The deer starts 1.6 m in front of the player; the next step moves it to 7 m,
                    // out of reach.
                    var at = player.transform.position + player.transform.forward * 1.6f;
                    deerGo = Object.Instantiate(pfD, at, Quaternion.identity);
                    // `SkippedPassive` must rise after that move for the third step to pass.
                    skip0 = FefOpportunity.SkippedPassive;
                }, 0.8f);
                yield return Step("v277 ... (it leaves)", () =>
                {
                    E(FefReactions.Passive(deerGo.GetComponent<Character>()), "a deer doesn't count as passive");
                    deerGo.transform.position = player.transform.position + player.transform.forward * 7f;
                }, 0.8f);
                yield return Step("v277 ... no opportunity attack", () =>
                {
                    Log("  passive creatures that left your reach unstruck: "
                        + (FefOpportunity.SkippedPassive - skip0));
                    E(FefOpportunity.SkippedPassive > skip0, "the deer leaving your reach wasn't let go");
                }, 0.1f);
            }

            // Needs a non-empty filter naming "sheet", because `On` alone is true for an empty
            // filter.
            if (!string.IsNullOrEmpty(filter) && On(filter, "sheet"))
            {
                GameObject sg = null;
                Vector3 c0 = Vector3.zero, side = Vector3.zero, fwd = Vector3.zero;
                // Local photo helper: aims at `at` from `dist` metres along `dir`, passes true as
                // its last argument for shots closer than 5 m, and logs what `FefShotView`
                // reported as blockers and hidden.
                void Sheet(string name, Vector3 dir, float dist, Vector3 at, float fov = 40f)
                {
                    FefShotView.Photo(name + ".jpg", at, dir.normalized * dist, sg, fov, 1280, Dir, dist < 5f);
                    Log("  " + name + ": blockers " + FefShotView.LastBlockers + ", hidden " + FefShotView.LastHidden);
                }
                yield return Step("v277 sheet: it stands by you", () =>
                {
                    player.SetGodMode(true);
                    if (EnvMan.instance != null)
                    { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.SetForceEnvironment("Clear"); }
                    var here = FefSelfTest186.ClearSpot(player, 6f, Log) + Vector3.up * 0.2f;
                    var toPlayer = player.transform.position - here; toPlayer.y = 0f;
                    // `side` points from the creature toward the player, and `fwd` is its
                    // horizontal perpendicular, so the creature stands broadside to that line.
                    side = toPlayer.sqrMagnitude > 0.01f ? toPlayer.normalized : Vector3.forward;
                    fwd = Vector3.Cross(Vector3.up, side);
                    sg = Object.Instantiate(pf, here, Quaternion.LookRotation(fwd, Vector3.up));
                    // The sheet creature is made inert before the player is placed 1.6 m to its
                    // side and 0.6 m forward, facing along `side`.
                    FefSelfTest186.Inert(sg);
                    player.transform.position = Ground(here + fwd * 0.6f + side * 1.6f) + Vector3.up * 0.05f;
                    player.transform.rotation = Quaternion.LookRotation(side, Vector3.up);
                }, 3f);
                yield return Step("v277 sheet: day, night, fog, close-ups", () =>
                {
                    var box = FefSelfTest186.BodyBox(sg);
                    c0 = box.center;
                    // The aim point is halfway between the body centre and a point 0.9 m above the
                    // player's feet, so the wide shots frame both.
                    var mid = (c0 + player.transform.position + Vector3.up * 0.9f) * 0.5f;
                    Log("  body box " + box.size.ToString("0.00") + ", you " + (player.transform.position - c0).ToString("0.0"));
                    Sheet("sheet_day_side", side, 7.5f, mid);
                    Sheet("sheet_day_34", side + fwd * 0.8f + Vector3.up * 0.3f, 7.5f, mid);
                    Sheet("sheet_head", side + fwd * 1.2f + Vector3.up * 0.2f, 2.2f, c0 + fwd * 1.0f + Vector3.up * 0.9f, 35f);
                    Sheet("sheet_wingfold", side + Vector3.up * 0.9f, 3.2f, c0 + Vector3.up * 0.5f);
                    Sheet("sheet_tail_rump", side - fwd * 1.3f + Vector3.up * 0.3f, 3.0f, c0 - fwd * 1.0f + Vector3.up * 0.2f);
                    // Set here so the night step shoots with the clock at 0.02 after this step.
                    if (EnvMan.instance != null) EnvMan.instance.m_debugTime = 0.02f;
                }, 2.5f);
                yield return Step("v277 sheet: ... at night", () =>
                {
                    Sheet("sheet_night_34", side + fwd * 0.8f + Vector3.up * 0.3f, 7.5f,
                        (c0 + player.transform.position + Vector3.up * 0.9f) * 0.5f);
                    // Back to noon and forced "Misty" for the fog shot that follows.
                    if (EnvMan.instance != null) { EnvMan.instance.m_debugTime = 0.5f; EnvMan.instance.SetForceEnvironment("Misty"); }
                }, 4f);
                yield return Step("v277 sheet: ... in fog", () =>
                {
                    Sheet("sheet_fog_34", side + fwd * 0.8f + Vector3.up * 0.3f, 7.5f,
                        (c0 + player.transform.position + Vector3.up * 0.9f) * 0.5f);
                    if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                    // Only the sheet creature is removed here; clean-up handles the wild one and
                    // the deer.
                    if (sg != null) FefSelfTest186.Remove(sg);
                    Log("  sheet photos -> " + Dir + " (sheet_*.jpg)");
                }, 1f);
            }

            // Runs whatever the filter: clears the forced environment, removes spawned creatures
            // if present, and restores god mode and the debug clock from the snapshots.
            yield return Step("v277 clean up", () =>
            {
                if (EnvMan.instance != null) EnvMan.instance.SetForceEnvironment("");
                if (go != null) FefSelfTest186.Remove(go);
                if (deerGo != null) FefSelfTest186.Remove(deerGo);
                player.SetGodMode(god0);
                if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = dbg0; EnvMan.instance.m_debugTime = t0; }
                Log("  photos -> " + Dir);
            }, 0.5f);
        }
    }
}
