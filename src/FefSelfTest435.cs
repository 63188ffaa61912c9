/*
 * Runs live checks of the player debug commands, then spawns race-body creatures. The player
 * checks cover plmortal (god and ghost off, health refilled), plmax holding through a SetMaxHealth
 * reset, plhp listing a status effect, plheal answering ok, and the keepsaves option. Each
 * restores what it changed: modes, max health, the Wet effect and the session death-save flag. The
 * command-script check spans two steps that share an output list. The first starts the script as a
 * coroutine, and the second reads what it wrote. Each creature id then gets three steps: spawn
 * facing the player with AI off, check the facing and switch AI on, then check the target and
 * alert state.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    // v435, spawn faces the player (bestiary RaceBody creatures), plus the
    // live-debug checks: plmortal, plmax, plhp, plheal, command scripts and the
    // session death saves.
    public static class FefSelfTest435
    {
        private static void E(bool ok, string what)
        {
            if (!ok) throw new System.Exception(what);
        }

        [FefScope("racebodyaggro", "v435", Doc = "race-body creatures (default Troll,Yeti,Ogre,Goblin; filter = ids) face the player when spawned and, AI on, target the player and go alerted within 8 s")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log, string filter)
        {
            // --- live-debug fixes: plain-player checks ---
            yield return Step("plmortal: god False, ghost False and health equal to max afterwards", () =>
            {
                // The starting modes are kept so that only modes that were on before get switched
                // back on.
                bool g0 = player.InGodMode();
                bool gh0 = player.InGhostMode();
                // Dropping health to 1 makes the refill visible: without it, an unchanged full
                // health would pass the max-health check.
                player.SetHealth(1f);
                var mortal = FefDevLoop.PlayerMortal(player, false);
                bool g1 = player.InGodMode();
                bool gh1 = player.InGhostMode();
                float h = player.GetHealth();
                float mx = player.GetMaxHealth();
                // Modes are restored before the checks below, because a failing check throws and
                // would otherwise leave the player mortal.
                if (g0) player.SetGodMode(true);
                if (gh0) player.SetGhostMode(true);
                Log("  " + mortal);
                E(!g1, "god still on after plmortal");
                E(!gh1, "ghost still on after plmortal");
                E(Mathf.Approximately(h, mx), "health " + h + " is not max " + mx);
            }, 0.2f);

            yield return Step("plmax 5000 holds when the game re-derives max health (SetMaxHealth 300), plhp lists a status effect", () =>
            {
                // Taken before the override so the finally block can return the player to it.
                float baseMax = player.GetMaxHealth();
                try
                {
                    FefDevLoop.PlayerMaxCmd(player, new[] { "plmax", "5000" });
                    // mirror the game resetting max health on its food tick
                    player.SetMaxHealth(300f, false);
                    // Passes only if the plmax override wins over the 300 just set.
                    E(Mathf.Approximately(player.GetMaxHealth(), 5000f), "max health " + player.GetMaxHealth() + " after UpdateFood-style reset, wanted 5000");
                    // plhp used to fail with no status effects at all,
                    // list a temporary one now
                    player.GetSEMan().AddStatusEffect("Wet".GetStableHashCode(), false, 0, 0f);
                    var hp = FefDevLoop.PlayerHpCmd(player);
                    Log("  " + hp);
                    E(hp.Contains("effects") && hp.Contains("Wet"), "plhp has no Wet effect: " + hp);
                    var heal = FefDevLoop.PlayerHealCmd(player, new[] { "plheal", "10" });
                    Log("  " + heal);
                    E(heal.StartsWith("ok plheal"), heal);
                }
                finally
                {
                    // Clears the override first: while it is set, SetMaxHealth is overridden, as
                    // the check above shows, so the reset to baseMax would not hold.
                    FefDevLoop.PlMaxOverride = 0f;
                    player.SetMaxHealth(baseMax, false);
                    player.SetHealth(baseMax);
                    player.GetSEMan().RemoveStatusEffect("Wet".GetStableHashCode(), false);
                }
            }, 0.2f);

            // --- command scripts ---
            var outp2 = new System.Collections.Generic.List<string>();
            // Holds the real LastSpawn so the next step can put it back.
            GameObject keep2 = null;
            yield return Step("command list started: LastSpawn is a destroyed object, then cshot dd side and plhp run as a coroutine", () =>
            {
                keep2 = FefDevLoop.LastSpawn;
                // Destroying at once leaves a reference that Unity treats as equal to null, so
                // cshot gets a subject that is set but gone.
                var dead = new GameObject("devdead-subject");
                Object.DestroyImmediate(dead);
                FefDevLoop.LastSpawn = dead;
                // Started on the plugin rather than inside this step, so the script keeps running
                // while the step's wait of 3 passes; the next step reads outp2.
                FairyRacePlugin.Instance.StartCoroutine(FefDevLoop.Run(new System.Collections.Generic.List<string> { "cshot dd side", "plhp" }, outp2));
            }, 3f);
            yield return Step("cshot on a destroyed subject answers FAIL cshot, the next command still runs, the list finishes", () =>
            {
                // Restored before the checks so a failed check does not leave the destroyed object
                // as LastSpawn.
                FefDevLoop.LastSpawn = keep2;
                Log("  " + string.Join(" | ", outp2));
                E(outp2.Any(l => l.StartsWith("FAIL cshot")), "no FAIL cshot line: " + string.Join(" | ", outp2));
                E(outp2.Any(l => l.StartsWith("ok plhp")), "plhp did not run after the failed cshot");
                // The summary must count both commands and exactly the one cshot failure.
                E(outp2.Any(l => l.StartsWith("done 2 commands, 1 failed")), "list did not finish: " + string.Join(" | ", outp2));
            }, 0.2f);

            // --- plmortal keepsaves ---
            yield return Step("plmortal keepsaves leaves death saves on, plmortal alone turns them off for the session", () =>
            {
                // Saved and restored in finally, so the session flag ends as it began even if a
                // check throws.
                bool was = FifthEdCombat.SessionNoDeathSaves;
                try
                {
                    // Starting from false makes the keepsaves check show that the command left the
                    // flag alone.
                    FifthEdCombat.SessionNoDeathSaves = false;
                    var kept = FefDevLoop.PlayerMortalCmd(player, new[] { "plmortal", "keepsaves" });
                    Log("  " + kept);
                    E(!FifthEdCombat.SessionNoDeathSaves && kept.Contains("sessionNoDeathSaves False"), "keepsaves turned the death saves off: " + kept);
                    var def = FefDevLoop.PlayerMortalCmd(player, new[] { "plmortal" });
                    E(FifthEdCombat.SessionNoDeathSaves, "plmortal did not turn the session death saves off: " + def);
                }
                finally { FifthEdCombat.SessionNoDeathSaves = was; }
            }, 0.2f);

            // --- FaceSpawn: race-body creatures ---
            string[] ids = (string.IsNullOrEmpty(filter) ? "Troll,Yeti,Ogre,Goblin" : filter)
                .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
            // Ids come from the filter split on commas with empty entries dropped, e.g.
            // "Troll,,Yeti" gives two ids; an empty filter uses the four defaults.
            foreach (var id in ids)
            {
                GameObject go = null;
                MonsterAI ai = null;
                // The spot is 12 m along world +Z from the player, not along the player's facing;
                // rot looks back along -Z toward the player.
                var pos = player.transform.position + Vector3.forward * 12f;
                var look = -Vector3.forward; // toward the player
                var rot = Quaternion.LookRotation(look, Vector3.up);
                yield return Step(id + ": spawned AI-off with FaceSpawn it keeps facing the player", () =>
                {
                    var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no bestiary entry " + id);
                    E(!string.IsNullOrEmpty(def.RaceBody), id + " is not a race-body creature");
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // put the spot on the ground
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float gh))
                        pos.y = Mathf.Max(gh, pos.y - 2f);
                    // pos was moved to the ground height but no lower than 2 m under its start,
                    // e.g. player at y 30: ground 25 gives 28, ground 29 gives 29.
                    go = Object.Instantiate(prefab, pos, rot);
                    ai = go.GetComponent<MonsterAI>();
                    // AI off: no wandering, the facing is the creature's own
                    E(ai != null, id + " has no MonsterAI");
                    // With AI off there is no wandering, so any later facing comes from the spawn
                    // rotation and FaceSpawn alone.
                    ai.enabled = false;
                    FefDevLoop.FaceSpawn(go, rot);
                }, 2.5f);
                yield return Step(id + ": facing within 45 degrees of the player after 2.5 s, then AI on: target is the player and alerted within 8 s", () =>
                {
                    E(go != null, "no spawn");
                    // The angle between the creature's forward and the direction to the player; 0
                    // means it looks straight at the player.
                    float ang = Vector3.Angle(player.transform.position - go.transform.position, go.transform.forward);
                    Log("  " + id + ": angle to the player " + ang.ToString("0") + " deg, dist " + Vector3.Distance(player.transform.position, go.transform.position).ToString("0.0"));
                    E(ang < 45f, id + " turned away from the player: " + ang.ToString("0") + " deg");
                    // AI goes on only after the facing check; the step's wait of 8 gives it time
                    // to find the player before the next step checks.
                    ai.enabled = true;
                }, 8f);
                yield return Step(id + ": took the player as target and is alerted", () =>
                {
                    // The message lists view range, view angle and whether BaseAI counts the
                    // player as an enemy, to show why no target was taken.
                    E(ai != null && ai.m_targetCreature == player, id + ": target " + (ai != null && ai.m_targetCreature != null ? ai.m_targetCreature.name : "none") + " (view " + ai.m_viewRange + "/" + ai.m_viewAngle + ", enemy " + BaseAI.IsEnemy(ai.GetComponent<Character>(), player) + ")");
                    E(ai.IsAlerted(), id + ": target set but not alerted");
                    Log("  " + id + ": target " + ai.m_targetCreature.name + " alerted " + ai.IsAlerted());
                }, 0.2f);
                // Runs after the creature's three steps, so each id is removed before the next one
                // spawns.
                if (go != null) Object.Destroy(go);
            }
        }
    }
}
