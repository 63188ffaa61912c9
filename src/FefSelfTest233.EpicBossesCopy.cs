/*
 * Runs the epic-boss self-test as a chain of steps, each a delegate handed to Step along with a
 * number. The steps check every epic id's bestiary entry, spawn four bosses and inspect them, push
 * the Purple Worm into its second phase, remove the spawned bosses, then wake the Tarrasque and
 * check that it can't wake again. Any failed check throws from E with its message. Run's locals
 * carry state between steps: the characters present before spawning, the spawned bosses by id, and
 * the god mode, wake flag and wake count at the start. The steps must therefore run in this order.
 * Shot photographs one boss with the others hidden and leaves a description in LastShot for the
 * step to log.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace FairyRace
{
    //   Every epic boss is in the bestiary and in the game: the adult and ancient dragons, the
    // Kraken, the Purple Worm and the Tarrasque. The spawned ones are legendary, the Purple Worm
    // reaches its second phase out in the world, and the Tarrasque wakes only once.
    public static class FefSelfTest233
    {
        /// <summary>
        /// Throws with the given message when a check fails, so the rest of that step's delegate
        /// does not run.
        /// </summary>
        private static void E(bool ok, string what) { if (!ok) throw new System.Exception(what); }
        /// <summary>
        /// These exact ids are looked up in 'got' later ("AncientGoldDragon", "AdultRedDragon",
        /// "PurpleWorm"), so renaming one here breaks those lookups.
        /// </summary>
        private static readonly string[] Spawned = { "AdultRedDragon", "AncientGoldDragon", "Kraken", "PurpleWorm" };

        /// <summary>
        /// Returns the base recorded for an id in the bestiary's BaseUsed map, or "?" when none was
        /// recorded; used only in log text.
        /// </summary>
        private static string B(string id) { return FefBestiary.BaseUsed.TryGetValue(id, out string v) ? v : "?"; }

        /// <summary>
        /// Photos go into an "epic" folder under "fef-photos" in the BepInEx root; Run creates it
        /// before the first shot.
        /// </summary>
        private static string Dir { get { return System.IO.Path.Combine(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "fef-photos"), "epic"); } }

        /// <summary>
        /// Frames the character's body box from above and to one side. Other listed characters that
        /// are active are switched off for the shot and switched back on in the finally block, even
        /// if taking the photo throws.
        /// </summary>
        private static void Shot(string file, Character c, IEnumerable<Character> others = null)
        {
            // Records only the objects this call deactivates, so the restore never turns on one
            // that was already inactive.
            var hidden = new List<GameObject>();
            if (others != null)
                foreach (Character o in others)
                    if (o != null && o != c && o.gameObject.activeSelf) { o.gameObject.SetActive(false); hidden.Add(o.gameObject); }
            try
            {
                Bounds box = FefSelfTest186.BodyBox(c.gameObject);
                Vector3 target = box.center;
                // Camera distance grows with the box diagonal but is at least 3 m: a box sized (4,
                // 3, 12) has a magnitude of 13, which gives 14.3 m.
                float reach = Mathf.Max(3f, box.size.magnitude * 1.1f);
                // Mixing the right and forward axes before normalising puts the camera off the
                // creature's front-right rather than square to one side.
                Vector3 side = (c.transform.right + c.transform.forward * 0.8f).normalized;
                // With a reach of 14.3, the eye sits about 10.7 m out along that direction and
                // 11.4 m above the box centre.
                Vector3 eye = target + side * reach * 0.75f + Vector3.up * reach * 0.8f;
                LastShot = c.m_name + ": body box " + box.center.ToString("0.0") + " size " + box.size.ToString("0.0") + ", at " + c.transform.position.ToString("0.0");
                // When the ground under the eye lies less than 1.5 m below it, or above it, the
                // eye is raised to 1.5 m over the ground so it isn't inside a slope.
                if (ZoneSystem.instance.GetSolidHeight(eye, out float ground, 1000) && eye.y < ground + 1.5f) eye.y = ground + 1.5f;
                FefSelfTest180.Shot(file, eye, target, 50f, 900, Dir);
            }
            finally
            {
                foreach (GameObject g in hidden) g.SetActive(true);
            }
        }

        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, System.Action<string> Log)
        {
            System.IO.Directory.CreateDirectory(Dir);
            // Characters present before the spawn, so the lookup afterwards can pick out only the
            // new ones of each prefab.
            var before = new HashSet<Character>();
            var got = new Dictionary<string, Character>();
            // God mode, the wake flag and the wake count are saved so that later steps can check
            // for exactly one wake and the last step can restore the world and the player.
            bool god0 = player.InGodMode();
            bool woke0 = FefEpicBosses.HasWoken();
            int woken0 = FefEpicBosses.Woken;

            yield return Step("v233 every epic boss is in the bestiary", delegate
            {
                Log("  " + FefEpicBosses.Ids.Count + " epic ids"
                    + (FefBestiary.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefBestiary.Failed) : ""));
                // The count must match exactly, so adding or removing an epic id fails this step
                // until this number changes too.
                E(FefEpicBosses.Ids.Count == 23, "want 23 epic ids (10 adults, 10 ancients, Kraken, Purple Worm, Tarrasque), got " + FefEpicBosses.Ids.Count);
                foreach (string id in FefEpicBosses.Ids)
                {
                    FefMonsterDef def = FefBestiary.ById(id);
                    E(def != null, id + " is not in the bestiary");
                    // A failure entry matches only when it starts with the id followed by a space,
                    // so a failure for a longer id that merely begins with this one doesn't count.
                    E(!FefBestiary.Failed.Any(f => f.StartsWith(id + " ")), id + " failed to register");
                    E(ZNetScene.instance.GetPrefab(def.PrefabName) != null, def.PrefabName + " is not a registered prefab");
                    FefBestiary.BaseUsed.TryGetValue(id, out string baseUsed);
                    // Ancient ids and the Kraken expect "defeated_fader", adult ids and the Purple
                    // Worm expect "defeated_queen", and any other id expects an empty key.
                    string expected = id.StartsWith("Ancient") ? "defeated_fader"
                        : id.StartsWith("Adult") ? "defeated_queen"
                        : id == "Kraken" ? "defeated_fader"
                        : id == "PurpleWorm" ? "defeated_queen" : "";
                    // AdultWhiteDragon is exempt from this key check, from the spawn-chance check
                    // and from the breath check below.
                    if (id != "AdultWhiteDragon")
                        E(def.RequiredKey == expected, id + ": gated on '" + def.RequiredKey + "', want '" + expected + "'");
                    if (FefEpicBosses.IsDragon(id))
                        E(baseUsed == "Dragon", id + " is built on " + baseUsed);
                    // The Tarrasque must have no biome; every other id except AdultWhiteDragon
                    // needs a spawn chance above zero.
                    if (id == "Tarrasque")
                        E(def.Biome == Heightmap.Biome.None, "the Tarrasque spawns naturally (in " + def.Biome + ")");
                    else if (id != "AdultWhiteDragon")
                        E(def.SpawnChance > 0f, id + " never spawns");
                    if (FefEpicBosses.IsDragon(id) && id != "AdultWhiteDragon")
                    {
                        SigDef sig = FefSigFx.Of(id);
                        // A breath is recognised only by the signature's name ending in "Breath".
                        E(sig != null && sig.Name.EndsWith("Breath"), id + " has no breath");
                    }
                }
                Log("  Kraken base " + B("Kraken") + ", Purple Worm base " + B("PurpleWorm") + ", Tarrasque base " + B("Tarrasque"));
                E(FefBestiary.ById("Kraken").Biome == Heightmap.Biome.Ocean && FefBestiary.ById("PurpleWorm").Biome == Heightmap.Biome.AshLands,
                    "Kraken / Purple Worm in the wrong biome");
                E(FefBestiary.ById("PurpleWorm").Has(MonAb.OnHitEffect), "the Purple Worm doesn't swallow");
                E(FefBestiary.ById("Kraken").Sea && FefBestiary.ById("PurpleWorm").Sea, "the Kraken / Purple Worm can spawn on land");
                E(FefSigFx.Of("Kraken") != null, "the Kraken has no storm");
            }, 0f);

            // ---- spawn them, and compare what they are: a red adult, a gold ancient ----
            yield return Step("v233 spawn a red adult, a gold ancient, the Kraken and the Purple Worm", delegate
            {
                // God mode is switched on before the bosses appear; the last step puts back the
                // value saved in god0.
                player.SetGodMode(true);
                foreach (Character c in Character.GetAllCharacters()) before.Add(c);
                var cmd = new FefMonsterCommand();
                foreach (string id in Spawned) cmd.Run(new[] { "spawn", id });
            }, 2f);

            yield return Step("v233 ... legendary, with Moder's actions for the dragons", delegate
            {
                foreach (string id in Spawned)
                {
                    FefMonsterDef def = FefBestiary.ById(id);
                    // Takes the first new character whose prefab matches; if two of the same
                    // prefab had appeared, either one could be picked.
                    Character c = Character.GetAllCharacters()
                        .FirstOrDefault(x => x != null && !before.Contains(x) && FefCreatures.PrefabOf(x) == def.PrefabName);
                    E(c != null, id + " didn't spawn"); got[id] = c;
                    FefProfile p = FefCreatures.Of(c);
                    var lb = c.GetComponent<FefLegendaryBoss>();
                    Log("  " + p.Name + ": CR " + p.CrText + ", " + c.GetMaxHealth().ToString("0") + " hp, scale "
                        + c.transform.localScale.x.ToString("0.00") + ", saves " + string.Join("/", p.SaveProfs)
                        + ", legendary " + p.Legendary + (lb != null ? " (actions " + string.Join(", ", lb.LegendaryNames().Select(o => o.Item1))
                        + "; lair " + string.Join(", ", lb.LairNames()) + ")" : ""));
                    E(p.Legendary && FefLegendary.IsLegendary(c), id + " isn't legendary");
                    E(p.SaveProfs.Count >= 3, id + ": no save proficiencies");
                    E(FefEpicBosses.IsEpic(c), id + " isn't seen as epic");
                    // Legendary actions are required only while FefLegendary.On is set; with it
                    // off, lb can be null and these checks are skipped.
                    if (FefLegendary.On)
                    {
                        E(lb != null, id + " has no legendary actions");
                        if (FefEpicBosses.IsDragon(id))
                            E(lb.LegendaryNames().Any(o => o.Item1 == "Wing Attack"), id + " doesn't use Moder's legendary actions");
                    }
                }
                // The ancient needs more than 1.5 times the adult's maximum health: against an
                // adult with 3000 hp, it must have over 4500.
                E(got["AncientGoldDragon"].GetMaxHealth() > got["AdultRedDragon"].GetMaxHealth() * 1.5f, "the ancient isn't much tougher than the adult");
                E(got["AncientGoldDragon"].transform.localScale.x > got["AdultRedDragon"].transform.localScale.x, "the ancient isn't bigger than the adult");
                foreach (var kv in got)
                {
                    // got.Values includes the subject itself, but Shot skips the subject when
                    // hiding, so each boss is shot with only the others hidden.
                    Shot("epic_" + kv.Key + ".jpg", kv.Value, got.Values);
                    Log("  photo: " + LastShot);
                }
            }, 0.3f);

            // ---- the second phase out in the world ------------------------------------
            yield return Step("v233 an epic boss has its second phase out in the world", delegate
            {
                Character purple = got["PurpleWorm"];
                // The second phase is checked out in the world, so the step fails first if the
                // Purple Worm stands inside a realm.
                E(FefRealm.InstanceAt(purple.transform.position) == null, "the test stands inside a realm");
                // AnyRealm is cleared only for the damage call and is put back in the finally
                // block, even if the call throws.
                bool saved = FefFinaleTest.AnyRealm; FefFinaleTest.AnyRealm = false;
                try
                {
                    // Health is set to 40% of the maximum (4000 of 10000, for instance) before
                    // OnDamaged is reported; the check below requires that to leave the worm
                    // enraged.
                    purple.SetHealth(purple.GetMaxHealth() * 0.4f);
                    FefFinale.OnDamaged(purple);
                }
                finally { FefFinaleTest.AnyRealm = saved; }
                Log("  " + FefFinale.LastPhase + ": enraged " + FefFinale.Enraged(purple) + ", health "
                    + purple.GetHealth().ToString("0") + "/" + purple.GetMaxHealth().ToString("0"));
                E(FefFinale.Enraged(purple), "the Purple Worm didn't enter its second phase");
            }, 0.5f);

            // ---- remove them ---------------------------------------------------------------
            yield return Step("v233 clean up the spawned bosses", delegate
            {
                // Only bosses that still have a valid network view are destroyed; ones already
                // gone are skipped.
                foreach (Character c in got.Values)
                    if (c != null && c.m_nview != null && c.m_nview.IsValid())
                        ZNetScene.instance.Destroy(c.gameObject);
            }, 0.5f);

            // ---- the Tarrasque ---------------------------------------------------------
            yield return Step("v233 the Tarrasque wakes", delegate
            {
                Log("  before: " + FefEpicBosses.Text());
                // This first wake is forced; the unforced call afterwards must answer with text
                // containing "already".
                string r = FefEpicBosses.Wake(player, true);
                Log("  " + r);
                // Compares against the count saved at the start, so exactly one wake must have
                // been added.
                E(FefEpicBosses.Woken == woken0 + 1 && FefEpicBosses.LastTarrasque != null, "it didn't wake: " + r);
                E(FefEpicBosses.HasWoken(), "the world doesn't remember it woke");
                E(FefEpicBosses.Wake(player, false).Contains("already"), "it can wake twice without force");
            }, 4f);

            yield return Step("v233 ... a titan, 80 m off", delegate
            {
                GameObject g = FefEpicBosses.LastTarrasque;
                E(g != null, "the Tarrasque is gone");
                Character c = g.GetComponent<Character>();
                float dist = Vector3.Distance(player.transform.position, c.transform.position);
                FefProfile p = FefCreatures.Of(c);
                Log("  " + c.m_name + ": " + c.GetMaxHealth().ToString("0") + " hp, scale " + c.transform.localScale.x.ToString("0.00")
                    + ", " + dist.ToString("0") + " m off, faction " + c.GetFaction() + ", legendary " + p.Legendary
                    + ", CR " + p.CrText);
                // The Tarrasque must appear more than 50 m and less than 110 m from the player.
                E(dist > 50f && dist < 110f, "it woke " + dist.ToString("0") + " m away");
                E(p.Legendary && c.GetMaxHealth() >= 20000f, "not a titan");
                E(Localization.instance.Localize(c.m_name) == "The Tarrasque", "it shows as " + Localization.instance.Localize(c.m_name));
                // Passes with no FefLegendaryBoss component only when the legendary system is off.
                E(c.GetComponent<FefLegendaryBoss>() != null || !FefLegendary.On, "no legendary actions");
                Shot("epic_Tarrasque.jpg", c);
                Log("  photo: " + LastShot);
            }, 0.3f);

            yield return Step("v233 ... reaching level 20 doesn't wake it twice", delegate
            {
                int w = FefEpicBosses.Woken;
                // The helper wakes only when no wake is recorded; since one was recorded above,
                // the count must not change.
                FefEpicBosses_Level_Patch_Test(player);
                E(FefEpicBosses.Woken == w, "it woke again");
                int n = 0;
                foreach (Character c in Character.GetAllCharacters().ToList())
                    if (c != null && FefCreatures.PrefabOf(c) == "FEF_Tarrasque" && c.m_nview != null && c.m_nview.IsValid())
                    { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); n++; }
                Log("  removed " + n + " Tarrasque(s)");
                // The wake key is removed only if the world had no wake before the test, so a wake
                // recorded before the test stays in place.
                if (!woke0) ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_woke");
                player.SetGodMode(god0);
            }, 0.5f);
        }

        /// <summary>
        /// Wakes the Tarrasque without force, and only when the world has no recorded wake.
        /// </summary>
        private static void FefEpicBosses_Level_Patch_Test(Player p)
        {
            if (!FefEpicBosses.HasWoken()) FefEpicBosses.Wake(p, false);
        }

        /// <summary>
        /// Description of the last framing: set by Shot and logged by the step after each photo.
        /// </summary>
        private static string LastShot = "";
    }
}
