/*
 * Spawns six small flyers one at a time and checks that each flies. Each flyer spawns 10 m away
 * with AI on; after the wait of 4, it must be flying, not on the ground, more than 0.3 m above the
 * ground and more than 0.5 m from its spawn point. It is then destroyed. Two gliders are then
 * spawned 4 m from the player, with god mode off and health full, and their AI is forced onto the
 * player. Twelve probe steps log the chase and note any moment out of flight. A last step compares
 * the player's health, restores health and god mode, and destroys the creature.
 */
using System.Collections;
using UnityEngine;

namespace FairyRace
{
    // v436, small flyers: Imp, Quasit, the two Mephits, Cloaker and Couatl spawned
    // with AI awake: airborne, off the ground, moving; Cloaker and Couatl also
    // chase the player.
    public static class FefSelfTest436
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        [FefScope("smallflyers", "v436", Doc = "Imp, Quasit, Ice Mephit, Magma Mephit (fly=low), Cloaker and Couatl (glide) spawned one at a time with AI awake: flying, off the ground, moving")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // all flyers: AI awake, they move on their own
            string[] ground = { "Imp", "Quasit", "IceMephit", "MagmaMephit", "Cloaker", "Couatl" };
            foreach (var id in ground)
            {
                // Case-insensitive substring match, so "Mephit" selects both mephits; an empty
                // filter runs all six.
                if (!string.IsNullOrEmpty(filter) && filter.IndexOf(id, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                Character mon = null;
                // Spawn position, kept so the next step can measure how far the flyer moved.
                Vector3 start = Vector3.zero;
                yield return Step(id + ": spawn with AI awake", () =>
                {
                    var d = FefBestiary.ById(id);
                    E(d != null, id + " not in the bestiary");
                    mon = FefBatchSteps.Spawn(d, player, 10f);
                    E(mon != null, id + " no spawn");
                    start = mon.transform.position;
                    var ai = mon.GetComponent<BaseAI>();
                    if (ai != null) { ai.enabled = true; ai.m_randomMoveUpdateTimer = 0f; }
                    E(mon.m_flying, id + ": prefab m_flying is off");
                }, 4f);
                yield return Step(id + ": airborne and moving", () =>
                {
                    E(mon != null, id + " destroyed (killed?)");
                    float gap = -1f;
                    // The ray starts 0.3 m up so it is not cast from inside the ground; gap stays
                    // -1 when nothing is hit within 60 m, which fails the clearance check. A hit
                    // at 2.1 m gives a gap of 1.8 m.
                    if (Physics.Raycast(mon.transform.position + Vector3.up * 0.3f, Vector3.down, out var rh, 60f,
                        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain"), QueryTriggerInteraction.Ignore))
                        gap = rh.distance - 0.3f;
                    float moved = Vector3.Distance(mon.transform.position, start);
                    Log("  " + id + ": flying " + mon.IsFlying() + ", onGround " + mon.IsOnGround() + ", dead " + mon.IsDead() + ", clearance " + gap.ToString("0.00") + " m, moved " + moved.ToString("0.0") + " m, flySlow " + mon.m_flySlowSpeed.ToString("0.0") + " fast " + mon.m_flyFastSpeed.ToString("0.0"));
                    E(mon.IsFlying(), id + ": not flying");
                    E(!mon.IsOnGround(), id + ": on the ground");
                    E(gap > 0.3f, id + ": only " + gap.ToString("0.00") + " m over the ground");
                    E(moved > 0.5f, id + ": did not move (" + moved.ToString("0.00") + " m)");
                }, 0.1f);
                yield return Step(id + ": cleanup", () =>
                {
                    if (mon != null) Object.Destroy(mon.gameObject);
                }, 0.3f);
            }

            // the gliders: target the player, alerted, attacking from the air.
            // Combat runs during the probe (alerted by the test, not waiting for
            // a close sensor): 12 s of chase, then the player's health tells
            // whether the attacks landed.
            string[] gliders = { "Cloaker", "Couatl" };
            foreach (var id in gliders)
            {
                if (!string.IsNullOrEmpty(filter) && filter.IndexOf(id, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                Character mon = null;
                float hp0 = 0f;
                // The player's god mode before the run, restored in the final step.
                bool god0 = false;
                // Set by any probe that sees the creature out of flight, and checked only at the
                // end.
                bool lostFlight = false;
                yield return Step(id + ": spawn beside the player, god mode off", () =>
                {
                    god0 = player.InGodMode();
                    player.SetGodMode(false);
                    player.SetHealth(player.GetMaxHealth());
                    hp0 = player.GetHealth();
                    mon = FefBatchSteps.Spawn(FefBestiary.ById(id), player, 4f);
                    var ai = mon.GetComponent<MonsterAI>();
                    E(ai != null, id + " no MonsterAI");
                    ai.enabled = true;
                    // Sets the hurt timer, the target and the alert directly, so combat starts
                    // without waiting for the creature to notice the player.
                    ai.m_timeSinceHurt = 0f;
                    ai.m_targetCreature = player;
                    ai.SetAlerted(true);
                }, 0.5f);
                // Twelve probes; with a wait of 1 after each, the step names read this as 12 s of
                // chase.
                for (int sec = 0; sec < 12; sec++)
                {
                    // A for loop has one variable for the whole loop, so each closure takes a
                    // copy; probe 3 logs t3 even if it runs after sec has moved on.
                    int s2 = sec;
                    yield return Step(id + ": chase probe " + s2, () =>
                    {
                        // A destroyed creature ends the probe quietly without setting lostFlight.
                        if (mon == null) return;
                        if (!mon.IsFlying()) lostFlight = true;
                        var ai = mon.GetComponent<MonsterAI>();
                        // Only a Humanoid has a weapon to report; others log noweapon.
                        var wpn = (mon as Humanoid)?.GetCurrentWeapon();
                        var tgt = ai != null ? ai.GetTargetCreature() : null;
                        float dist = Vector3.Distance(mon.transform.position, player.transform.position);
                        Log("  probe " + id + " t" + s2 + ": target " + (tgt != null ? tgt.name : "none")
                            + " dist " + dist.ToString("0.0") + " dy " + (mon.transform.position.y - player.transform.position.y).ToString("0.0")
                            + " range " + (wpn != null ? wpn.m_shared.m_aiAttackRange.ToString("0.0") + "/" + wpn.m_shared.m_aiAttackMaxAngle.ToString("0") : "noweapon")
                            + " inAttack " + mon.InAttack() + " alerted " + (ai != null && ai.IsAlerted())
                            + " sinceHurt " + (ai != null ? ai.m_timeSinceHurt.ToString("0.0") : "-")
                            + " flying " + mon.IsFlying() + " hp " + player.GetHealth().ToString("0"));
                    }, 1f);
                }
                yield return Step(id + ": player took damage", () =>
                {
                    // Read before the refill below, so it holds what the chase left.
                    float hp1 = player.GetHealth();
                    Log("  " + id + " attack: player health " + hp0.ToString("0") + " -> " + hp1.ToString("0")
                        + ", creature flying " + (mon != null && mon.IsFlying()));
                    // Health, god mode and the creature are restored before the checks, because a
                    // failing check throws.
                    player.SetHealth(player.GetMaxHealth());
                    player.SetGodMode(god0);
                    if (mon != null) Object.Destroy(mon.gameObject);
                    // hp0 was full health, so any hit in the 12 s makes hp1 smaller.
                    E(hp1 < hp0, id + ": no damage landed on the player in 12 s");
                    E(!lostFlight, id + ": left the air during the chase");
                }, 0.3f);
            }
        }
    }
}
