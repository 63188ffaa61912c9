/*
 * Checks the undercroft dungeons: first which boss and tier each level gets, the corridor rule
 * across many generated layouts, and riddle matching, then an actual level-9 crypt built as a
 * realm. After the crypt is built, the test opens it, goes down into it, checks the boss, its room
 * dressing, the rune door and the secret wall against the counters in FefUndercroftC1, and takes
 * screenshots. It then solves the door, searches the wall and opens the reliquary, which must give
 * two magic items. The crypt key is set once in the build step and read by every later step, so
 * the steps must run in order. The last steps leave and remove the crypt and put god mode back as
 * it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Undercroft dungeons (v228): boss and tier by level, a level-9 crypt,
    // its rune door, its secret wall and the magic in its hoard.
    public static class FefSelfTest228
    {
        /// <summary>
        /// Any failed check throws, and the message becomes the step's failure.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Runs an admin command, logs it with its trimmed reply indented under it, continuation
        /// lines included, and returns the reply for checking.
        /// </summary>
        static string Fef(string line, Action<string> Log)
        {
            string a = FefAdmin.RunForTest(line).Trim();
            Log("  > fef " + line + "\n    " + a.Replace("\n", "\n    "));
            return a;
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            foreach (object b in Steps(player, Step, Log)) yield return b;
        }

        static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
        {
            string crypt = null;
            // God mode is turned on for the crypt and set back to this value in the last step.
            bool god0 = player.InGodMode();

            yield return Step("v228 boss and tier by level", delegate
            {
                // Only these six levels are checked; other levels are not pinned down here.
                var bosses = new Dictionary<int, string>
                {
                    { 1, "Skeleton" }, { 4, "FEF_Wight" }, { 6, "FEF_Mummy" },
                    { 9, "FEF_VampireSpawn" }, { 12, "FEF_Medusa" }, { 18, "FEF_Lich" },
                };
                foreach (KeyValuePair<int, string> b in bosses)
                    E(FefUndercroftC1.BossId(b.Key) == b.Value,
                        "level " + b.Key + ": boss " + FefUndercroftC1.BossId(b.Key) + ", want " + b.Value);
                E(FefUndercroftC1.Tier(1) == 1 && FefUndercroftC1.Tier(9) == 3 && FefUndercroftC1.Tier(20) == 7,
                    "tiers " + FefUndercroftC1.Tier(1) + "/" + FefUndercroftC1.Tier(9) + "/" + FefUndercroftC1.Tier(20));

                // Every layout with a boss room needs a corridor from it to
                // the hoard.
                int reach = 0;
                // Sixty seeds at levels 1, 4, 7 and 10 give 240 layouts; those with Guard below
                // zero have no boss room and are skipped, and each of the rest needs a link from
                // the boss room (A) to the hoard (B).
                for (int s = 0; s < 60; s++)
                    for (int lv = 1; lv <= 12; lv += 3)
                    {
                        FefUndercroftDungeon.Plan plan = FefUndercroftDungeon.Layout("seed" + s, lv);
                        if (plan.Guard < 0) continue;
                        reach++;
                        E(plan.Links.Any(l => l.A == plan.Guard && l.B == plan.Hoard),
                            "seed" + s + " level " + lv + ": no corridor from the boss room to the hoard");
                    }
                Log("  " + reach + " layouts with a boss room, each with its rune corridor");

                // An answer inside a longer sentence must be accepted and an unrelated phrase
                // rejected.
                FefDmScenes.Riddle r = FefUndercroftC1.RiddleFor("x");
                E(FefUndercroftC1.IsAnswer(r, "the answer is " + r.A[0]) &&
                  !FefUndercroftC1.IsAnswer(r, "a banana sandwich"), "riddle answers aren't recognised");
            }, 0.2f);

            // ---------------------------------------------------------- build
            yield return Step("v228 build a level-9 crypt", delegate
            {
                player.SetGodMode(true);
                // Earlier self-test dungeons are removed first, and the records are copied before
                // the loop because each removal runs through a command while the records are
                // enumerated.
                foreach (RealmRecord r in FefRealm.Records.ToList()) if (r.Seed.StartsWith("selftest dungeon")) Fef("realm remove " + r.Key, Log);

                string built = Fef("realm build selftest dungeon site=crypt level=9", Log);
                E(built.Contains("Built realm"), "build failed");
                // The key is taken from the last record, so this counts on the new build being
                // appended at the end.
                crypt = FefRealm.Records.Last().Key;

                // The counters are zeroed after building, so what they show after going down
                // counts only this crypt's rooms.
                FefUndercroftC1.BossRooms = 0; FefUndercroftC1.SecretWalls = 0; FefUndercroftC1.RuneDoors = 0;
            }, 2f);

            yield return Step("v228 go in", delegate { Fef("realm open " + crypt, Log); }, 12f);

            yield return Step("v228 down into the dungeon", delegate
            {
                Log("  " + FefUndercroft.Descend(player, crypt));

                FefRealmBuild.Instance r = FefRealm.Find(crypt);
                FefUndercroftDungeon.Plan plan = FefUndercroftDungeon.PlanFor(r);
                Log("  " + plan.Rooms.Count + " rooms: " + string.Join(" ", plan.Rooms.Select(x => x.Kind).ToArray())
                    + "; boss " + FefUndercroftC1.LastBoss + "; rune doors " + FefUndercroftC1.RuneDoors
                    + ", secret walls " + FefUndercroftC1.SecretWalls + ", boss rooms " + FefUndercroftC1.BossRooms);

                // Level 9 must give the same boss as the table in the first step.
                E(FefUndercroftC1.LastBoss == "FEF_VampireSpawn",
                    "the boss is " + FefUndercroftC1.LastBoss + ", want a Vampire Spawn at level 9");
                // The spawned boss must stand within 6 m of its room's guard position.
                E(FefUndercroft.LastGuardian != null
                    && Vector3.Distance(FefUndercroft.LastGuardian.transform.position, FefUndercroftDungeon.GuardPos(r)) < 6f,
                    "the boss isn't in its room");

                // Boss-room checks run only when the layout has a boss room: exactly one dressed,
                // at least four pillars by name in the scene, and one rune door with this crypt's
                // key.
                if (plan.Guard >= 0)
                {
                    E(FefUndercroftC1.BossRooms == 1, "the boss room wasn't dressed");
                    E(UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "uc_pillar") >= 4,
                        "no pillars in the boss room");

                    E(FefUndercroftC1.RuneDoors == 1 && FefRuneDoor.Live.Any(d => d.Key == crypt),
                        "no rune door into the hoard");
                }

                if (plan.Side >= 0)
                {
                    E(FefUndercroftC1.SecretWalls == 1
                        && UnityEngine.Object.FindObjectsOfType<FefSecretWall>().Any(w => w.Key == crypt),
                        "no secret wall before the side room");
                }

                // Screenshots, for a look.
                string dir = Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "dungeon");
                // Screenshots go to a dungeon folder under fef-photos in the BepInEx root, which
                // is created if missing.
                Directory.CreateDirectory(dir);
                if (plan.Guard >= 0)
                {
                    Vector3 bc = FefUndercroftDungeon.Centre(r, plan.Rooms[plan.Guard]);
                    // The camera is offset from the boss room's centre and aimed 1 m above it.
                    FefSelfTest180.Shot("boss_room.jpg", bc + new Vector3(-5.8f, 3.2f, 0.4f), bc + Vector3.up * 1f, 70f, 900, dir);
                    FefRuneDoor door = FefRuneDoor.Live.FirstOrDefault(d => d.Key == crypt);
                    if (door != null)
                        FefSelfTest180.Shot("rune_door.jpg",
                            Vector3.Lerp(bc, door.transform.position, 0.55f) + Vector3.up * 1.6f,
                            door.transform.position, 55f, 900, dir);
                }
                // The secret wall, shot from the room in front of the side room.
                FefSecretWall wall = UnityEngine.Object.FindObjectsOfType<FefSecretWall>().FirstOrDefault(w => w.Key == crypt);
                if (wall != null && plan.Side >= 0)
                {
                    // The room shot from is the one with a link leading into the side room; First
                    // throws if there is none.
                    FefUndercroftDungeon.Room sr = plan.Rooms.First(x => plan.Links.Any(l => l.B == plan.Side && l.A == x.Index));
                    Vector3 sc = FefUndercroftDungeon.Centre(r, sr);
                    FefSelfTest180.Shot("secret_wall.jpg",
                        sc + Vector3.up * 1.7f,
                        wall.transform.position, 70f, 900, dir);
                }

                // Put the boss down again: we are about to go and fetch things.
                Character boss = FefUndercroft.LastGuardian;
                // A living boss is passed to OnDeath before its object is destroyed, and nothing
                // is done when it is already dead or missing.
                if (boss != null && !boss.IsDead()) { FefUndercroft.OnDeath(boss); ZNetScene.instance.Destroy(boss.gameObject); }
            }, 2f);

            // --------------------------------------------------- the rune door
            yield return Step("v228 the rune door", delegate
            {
                FefRuneDoor door = FefRuneDoor.Live.FirstOrDefault(d => d.Key == crypt);
                if (door == null) { Log("  (no boss room in this layout - skipped)"); return; }
                Log("  riddle: " + door.Riddle.Q + " (" + string.Join("/", door.Riddle.A) + ")");

                // A wrong answer must neither open the door nor leave the "uc_rune" mark for this
                // crypt.
                E(!door.TryAnswer(player, "a banana sandwich"), "a wrong answer opened it");
                E(!FefRealmPlus.Has(crypt, "uc_rune"), "a wrong answer was remembered as opening it");

                E(door.TryAnswer(player, door.Riddle.A[0]), "the right answer didn't open it");
            }, 0.6f);

            yield return Step("v228 the rune door is open and remembered", delegate
            {
                // With no rune door dressed, there is nothing to check.
                if (FefUndercroftC1.RuneDoors == 0) return;
                E(FefRealmPlus.Has(crypt, "uc_rune"), "the open door wasn't remembered");
                // The door counts as gone when no active door with this crypt's key is left in the
                // scene.
                E(!UnityEngine.Object.FindObjectsOfType<FefRuneDoor>().Any(d => d.Key == crypt && d.gameObject.activeInHierarchy), "the door still stands");
            }, 0.2f);

            // ------------------------------------------------- the secret wall
            yield return Step("v228 the secret wall", delegate
            {
                FefSecretWall wall = UnityEngine.Object.FindObjectsOfType<FefSecretWall>().FirstOrDefault(w => w.Key == crypt);
                if (wall == null) { Log("  (no side room in this layout - skipped)"); return; }
                Log("  " + wall.Search(player, true));
                // After the search, the wall's doorway object must exist and be active.
                E(wall.Doorway != null && wall.Doorway.activeSelf, "the doorway didn't appear");
            }, 0.6f);

            yield return Step("v228 the passage is open and remembered", delegate
            {
                // With no secret wall dressed, there is nothing to check.
                if (FefUndercroftC1.SecretWalls == 0) return;
                E(FefRealmPlus.Has(crypt, "uc_secret"), "the secret wasn't remembered");
                E(!UnityEngine.Object.FindObjectsOfType<FefSecretWall>().Any(w => w.Key == crypt && w.gameObject.activeInHierarchy),
                  "the wall still stands");
                // A cache, when this crypt has one, is opened too, and the result is only logged.
                if (UnityEngine.Object.FindObjectsOfType<FefUndercroftCache>().FirstOrDefault(c => c.Key == crypt) != null)
                    Log("  cache: " + FefUndercroftDungeon.OpenCache(player, crypt));
            }, 0.3f);

            // ------------------------------------------------------ the magic
            yield return Step("v228 the hoard holds magic of the tier", delegate
            {
                FefReliquary r = UnityEngine.Object.FindObjectsOfType<FefReliquary>().FirstOrDefault(x => x.Key == crypt);
                E(r != null, "no reliquary");
                // Allow stays on only while the hoard is opened and is switched off again at the
                // start of the leave step.
                FefUndercroftTest.Allow = true;

                int before = player.GetInventory().GetAllItems().Count;
                Log("  " + r.Open(player));
                // The change in stack count is only logged; the check itself is on the number of
                // magic items recorded.
                int added = player.GetInventory().GetAllItems().Count - before;
                Log("  magic: " + string.Join(", ", FefUndercroftC1.LastMagic.ToArray()) + " (" + added + " new stacks)");
                E(FefUndercroftC1.LastMagic.Count == 2, FefUndercroftC1.LastMagic.Count + " magic items, want " + 2);
            }, 0.3f);

            // ----------------------------------------------------------- leave
            yield return Step("v228 leave", delegate
            {
                FefUndercroftTest.Allow = false;
                // The player goes back up out of the dungeon before the realm is left.
                FefUndercroft.Ascend(player, crypt);
                Fef("realm leave", Log);
            }, 12f);

            yield return Step("v228 remove the crypt", delegate
            {
                // The crypt is removed only when the build step recorded its key.
                if (crypt != null) Fef("realm remove " + crypt, Log);
                player.SetGodMode(god0);
            }, 0.5f);
        }
    }
}
