/*
 * Runs a self-test as a coroutine of timed steps that checks the open-world encounter system. It
 * checks that encounters follow the combat mode and that the wild spawner blocks hostile
 * creatures. It then checks that a sweep clears unmarked creatures but keeps those marked with
 * FefWild.ZEnc, that an encounter spawns marked creatures and starts a turn-based fight, and that
 * the status shows a countdown. Each step hands the Step function a name, an action and a delay.
 * The locals wild, kept, met and far carry state between steps, so the steps depend on running in
 * this order. The combat and wild modes are saved first and restored in the final step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace FairyRace
{
    // The open world is finally emptier than the realms: hostile spawns belong in a fight, and the next
    // encounter is always on the clock.
    public static class FefSelfTest139
    {
        /// <summary>
        /// A failed check throws with the given message, which is how a step reports failure to
        /// whoever runs it.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin command through FefAdmin.RunForTest and logs both the command and its
        /// reply, indenting each reply line to line up under the command, then returns the trimmed
        /// reply.
        /// </summary>
        private static string Fef(string line, Action<string> Log)
        {
            var r = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + r.Replace("\n", "\n    "));
            return r;
        }

        private static Character SpawnAt(string prefab, Vector3 at)
        {
            var p = ZNetScene.instance.GetPrefab(prefab);
            // An unknown prefab yields null, and callers test for null afterwards.
            if (p == null) return null;
            // Puts the creature on solid ground plus 0.3; if the height lookup throws, the given y
            // is kept.
            try { at.y = ZoneSystem.instance.GetSolidHeight(at) + 0.3f; } catch { }
            return UnityEngine.Object.Instantiate(p, at, Quaternion.identity).GetComponent<Character>();
        }

        private static void Kill(Character c)
        {
            if (c == null) return;
            var nview = c.GetComponent<ZNetView>();
            // A valid network view is destroyed through ZNetView so the removal goes through its
            // network object; otherwise only the GameObject is destroyed.
            if (nview != null && nview.IsValid()) nview.Destroy();
            else UnityEngine.Object.Destroy(c.gameObject);
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Steps is lazy, so each step's body and its delay argument are only evaluated when
            // the coroutine resumes to reach it.
            foreach (var s in Steps(player, Step, Log)) yield return s;
        }

        private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            // Both modes are captured here so the clean-up step can put them back.
            var combatMode = FefCombat.ModeName;
            var wildMode = FefWild.Mode.Value;
            Character wild = null, kept = null;
            var met = new List<Character>();
            var far = Vector3.zero;

            yield return Step("v139 start outside", () => { if (FefRealm.InstanceAt(player.transform.position) != null) Fef("realm leave", Log); }, 1f);
            // The delay is read after the start step's wait, so it is 12 s only if the player is
            // still inside a realm then.
            yield return Step("v139 wait for the trip back", () => { }, FefRealm.InstanceAt(player.transform.position) != null ? 12 : 0.1f);

            yield return Step("v139 Auto follows the turn-based mode", () =>
            {
                FefWild.Mode.Value = "Auto";
                Fef("combat mode realms", Log);
                // With the mode set to Auto, encounters are on only when turn-based fights apply
                // everywhere, not just in realms.
                E(!FefWild.On, "encounters on while fights are only turn-based in realms");
                Fef("combat mode everywhere", Log);
                E(FefWild.On, "encounters off while fights are turn-based everywhere");
                Log("  " + Fef("wild", Log));
            }, 0.3f);

            yield return Step("v139 the wild spawner makes no hostiles (harmless animals still allowed)", () =>
            {
                var table = FefWild.Table(player.transform.position);
                Log("  spawn table here: " + string.Join(", ", table.Select(s => s.m_prefab.name + " x" + s.m_groupSizeMin + "-" + s.m_groupSizeMax)));
                E(table.Count > 0, "no spawn table here");
                var ss = SpawnSystem.m_instances.FirstOrDefault();
                E(ss != null, "no spawn system");
                // Spawn is non-public, so it is reached by reflection and called with the first
                // table entry, a point 60 m ahead and false. The Blocked counter must then rise by
                // exactly one.
                var spawn = typeof(SpawnSystem).GetMethod("Spawn", BindingFlags.Instance | BindingFlags.NonPublic);
                var before = Character.GetAllCharacters().Count;
                var blockedBefore = FefWild_Spawn_Patch.Blocked;
                spawn.Invoke(ss, new object[] { table[0], player.transform.position + Vector3.forward * 60f, false });
                Log("  blocked " + (FefWild_Spawn_Patch.Blocked - blockedBefore) + ", characters " + before + " -> " + Character.GetAllCharacters().Count);
                E(FefWild_Spawn_Patch.Blocked == blockedBefore + 1, "the spawn wasn't blocked");
                E(FefWild.Hostile(ZNetScene.instance.GetPrefab("Greyling")) && !FefWild.Hostile(ZNetScene.instance.GetPrefab("Deer")), "hostile test wrong");
            }, 0.5f);

            yield return Step("v139 a wanderer far out, and one we put there on purpose", () =>
            {
                far = player.transform.position + new Vector3(90, 0, 90);
                // Tries 16 headings 22.5° apart at distances cycling 70, 80 and 90 m (i = 4 gives
                // 90° at 80 m) and takes the first point outside any location. If none qualifies,
                // the fixed (90, 0, 90) offset stays.
                for (var i = 0; i < 16; i++)
                {
                    var p = player.transform.position + Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward * (70 + 10 * (i % 3));
                    if (!Location.IsInsideLocation(p, 12) && Location.GetLocation(p, true) == null) { far = p; break; }
                }
                Log("  location at the spot: " + (Location.GetLocation(far, true)?.name ?? "none"));
                wild = SpawnAt("Greyling", far);
                kept = SpawnAt("Greyling", far + Vector3.right * 4);
                // The ZEnc flag on the ZDO is what the sweep has to respect.
                kept.m_nview.GetZDO().Set(FefWild.ZEnc, true);
                E(wild != null && kept != null, "couldn't spawn");
            }, 1f);

            yield return Step("v139 the sweep clears the wanderer, keeps the encounter", () =>
            {
                Log("  wanderer: owner " + wild.m_nview.IsOwner() + ", fightable " + FefCombat.Fightable(wild) + ", kept: " + (FefWild.WhyKept(wild) ?? "no") + "; marked one kept: " + FefWild.WhyKept(kept));
                var cleared = FefWild.Sweep(player, true);
                Log("  swept " + cleared);
                // A destroyed Unity object compares equal to null, so either condition means the
                // creature is gone.
                E(wild == null || !wild.m_nview.IsValid(), "the wild greyling is still there");
                E(kept != null && kept.m_nview.IsValid(), "the marked greyling was cleared");
                Kill(kept); kept = null;
            }, 0.5f);

            yield return Step("v139 an encounter steps out", () =>
            {
                // Snapshot of existing characters, so the newcomers can be picked out afterwards,
                // players excluded.
                var before = new HashSet<Character>(Character.GetAllCharacters());
                var msg = FefWild.Encounter(player, true);
                Log("  " + msg);
                met = Character.GetAllCharacters().Where(c => !before.Contains(c) && !(c is Player)).ToList();
                E(met.Count >= 1, "nobody stepped out");
                E(met.All(c => c.m_nview.GetZDO().GetBool(FefWild.ZEnc, false)), "encounter creatures aren't marked");
                Log("  " + string.Join(", ", met.Select(c => c.name + " " + Vector3.Distance(c.transform.position, player.transform.position).ToString("0") + " m, level " + c.GetLevel())));
            }, 4f);

            yield return Step("v139 ...and the turn-based fight starts", () =>
            {
                Log("  fight " + FefCombat.Active + ", phase " + FefCombat.Phase + ", scan " + FefCombat.ScanWhy);
                E(FefCombat.Active, "the encounter didn't start a fight");
                // Kept must hold for every encounter creature, or a later sweep would remove them
                // mid-fight.
                E(met.All(c => FefWild.Kept(c)), "the sweep would clear encounter creatures");
                // Ends the fight before the countdown and clean-up steps run.
                Fef("combat end", Log);
            }, 1f);

            yield return Step("v139 the clock counts down while you travel", () =>
            {
                var d = FefWild.Travelled;
                FefWild.Travelled = 0;
                // Zero travelled with 400 to go forces a countdown, which the status text must
                // show as "Next in about".
                FefWild.Next = 400;
                Log("  " + FefWild.Status(player));
                E(FefWild.Status(player).Contains("Next in about"), "status has no countdown");
            }, 0.3f);

            yield return Step("v139 clean up", () =>
            {
                foreach (var c in met) Kill(c);
                FefWild.Mode.Value = wildMode;
                Fef("combat mode " + combatMode, Log);
                FefWild.Travelled = 0;
                // A fresh roll replaces the test's 400 so it doesn't linger after the test.
                FefWild.Next = FefWild.Roll();
            }, 0.5f);
        }
    }
}
