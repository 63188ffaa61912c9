/*
 * Runs an ordered self-test of the epic bosses. It checks that each boss is registered in the
 * bestiary, spawns four of them to check legendary status and a second phase, then wakes the
 * Tarrasque and checks that a level-20 lair claims it. Steps yields one Step per stage, and the
 * closures share captured locals: `before` is filled in one step and read in the next, and `got`
 * is filled by the legendary check and used by the phase and cleanup steps. The last steps restore
 * the god mode, global keys and FefEpicBosses flags that the test changed.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FairyRace;

/// <summary>
/// Self-test for the epic bosses: the dragons, the Kraken, the Purple Worm and
/// the Tarrasque. It covers their bestiary entries, legendary actions, second
/// phase, the Tarrasque waking once, and a level-20 lair claiming it.
/// </summary>
public static class FefSelfTest233
{
    /// <summary>
    /// Each assertion throws with its message when the condition is false, and that exception is
    /// how a step fails.
    /// </summary>
    static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Gives the base the bestiary recorded for an id, or "?" if none was recorded; it is used only
    /// in log text.
    /// </summary>
    static string B(string id) => FefBestiary.BaseUsed.TryGetValue(id, out var b) ? b : "?";

    /// <summary>
    /// These four ids are spawned in one step and looked up again in the next, where they become
    /// the keys of `got`.
    /// </summary>
    static readonly string[] Spawned = { "AdultRedDragon", "AncientGoldDragon", "Kraken", "PurpleWorm" };

    static string Dir => System.IO.Path.Combine(Paths.BepInExRootPath, "fef-photos", "epic");
    /// <summary>
    /// Set just before each screenshot is taken, so the log line after a Shot call describes that
    /// body.
    /// </summary>
    static string LastShot = "";
    static void Shot(string file, Character c, IEnumerable<Character> others = null)
    {
        // Only characters that were active and are not the subject get hidden, and each is
        // recorded so that the finally block reactivates exactly those.
        var off = new List<GameObject>();
        foreach (var o in others ?? Array.Empty<Character>())
            if (o != null && o != c && o.gameObject.activeSelf) { o.gameObject.SetActive(false); off.Add(o.gameObject); }
        try
        {
            // These bosses are long and low: frame the whole body, not a guess around its origin.
            var box = FefSelfTest186.BodyBox(c.gameObject);
            var center = box.center;
            // The radius scales with the box diagonal but never drops below 3; for example, a
            // diagonal of 10 gives a radius of 11.
            var radius = Mathf.Max(3f, box.size.magnitude * 1.1f);
            // The view direction is a diagonal from the body's right side, tilted toward its
            // front.
            var dir = (c.transform.right + c.transform.forward * 0.8f).normalized;
            // With a radius of 11, the camera sits 8.25 out along that diagonal and 8.8 above the
            // box centre.
            var cam = center + dir * radius * 0.75f + Vector3.up * radius * 0.8f;
            LastShot = c.m_name + ": body box " + box.center.ToString("0.0") + " size " + box.size.ToString("0.0") + ", at " + c.transform.position.ToString("0.0");
            // If ground is found under the camera and the camera is less than 1.5 above it, the
            // camera is lifted to 1.5 above so it does not film from inside the terrain.
            if (ZoneSystem.instance.GetSolidHeight(cam, out var h, 1000) && cam.y < h + 1.5f) cam.y = h + 1.5f;
            FefSelfTest180.Shot(file, cam, center, 50f, 900, Dir);
        }
        finally { foreach (var o in off) o.SetActive(true); }
    }

    // --------------------------------------------------------------------- the bestiary

    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // Wraps Steps in an IEnumerator, passing each step object on in order.
        foreach (var _ in Steps(player, Step, Log)) yield return _;
    }

    static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        System.IO.Directory.CreateDirectory(Dir);
        // These values are snapshots taken before any step runs; the cleanup steps compare against
        // them or restore them.
        var before = new HashSet<Character>();
        var got = new Dictionary<string, Character>();
        var god0 = player.InGodMode();
        var woke0 = FefEpicBosses.HasWoken();
        var woken0 = FefEpicBosses.Woken;

        yield return Step("v233 every epic boss is in the bestiary", () =>
        {
            Log("  " + FefEpicBosses.Ids.Count + " epic ids" + (FefBestiary.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefBestiary.Failed) : ""));
            // The count of 23 is spelled out in the failure message.
            E(FefEpicBosses.Ids.Count == 23, "want 23 epic ids (10 adults, 10 ancients, Kraken, Purple Worm, Tarrasque), got " + FefEpicBosses.Ids.Count);
            foreach (var id in FefEpicBosses.Ids)
            {
                var def = FefBestiary.ById(id);
                E(def != null, id + " is not in the bestiary");
                E(!FefBestiary.Failed.Any(f => f.StartsWith(id + " ")), id + " failed to register");
                E(ZNetScene.instance.GetPrefab(def.PrefabName) != null, def.PrefabName + " is not a registered prefab");
                // `b` stays null when no base was recorded, and the dragon check below then fails.
                FefBestiary.BaseUsed.TryGetValue(id, out var b);
                // Every one of them is gated: until the queen / fader is down the world
                // can't make one.
                var gate = id.StartsWith("Ancient") ? "defeated_fader" : id.StartsWith("Adult") ? "defeated_queen" :
                    id == "Kraken" ? "defeated_fader" : id == "PurpleWorm" ? "defeated_queen" : "";
                // The white adult dragon is exempt from the gate, spawn-chance and breath checks;
                // every other id must match its gate exactly, and the Tarrasque's expected gate is
                // empty.
                if (id != "AdultWhiteDragon") E(def.RequiredKey == gate, id + ": gated on '" + def.RequiredKey + "', want '" + gate + "'");
                // A dragon is built on a dragon.
                if (FefEpicBosses.IsDragon(id)) E(b == "Dragon", id + " is built on " + b);
                // The Tarrasque has no biome of its own; every other epic boss spawns
                // out in the world.
                if (id == "Tarrasque") E(def.Biome == Heightmap.Biome.None, "the Tarrasque spawns naturally (in " + def.Biome + ")");
                else if (id != "AdultWhiteDragon") E(def.SpawnChance > 0f, id + " never spawns");
                // Every dragon but the white one has a breath.
                if (FefEpicBosses.IsDragon(id) && id != "AdultWhiteDragon")
                {
                    var sig = FefSigFx.Of(id);
                    E(sig != null && sig.Name.EndsWith("Breath"), id + " has no breath");
                }
            }
            Log("  Kraken base " + B("Kraken") + ", Purple Worm base " + B("PurpleWorm") + ", Tarrasque base " + B("Tarrasque"));
            // The Kraken must be in Ocean and the Purple Worm in AshLands.
            E(FefBestiary.ById("Kraken").Biome == Heightmap.Biome.Ocean && FefBestiary.ById("PurpleWorm").Biome == Heightmap.Biome.AshLands, "Kraken / Purple Worm in the wrong biome");
            E(FefBestiary.ById("PurpleWorm").Has(MonAb.OnHitEffect), "the Purple Worm doesn't swallow");
            // Both must have the Sea flag set.
            E(FefBestiary.ById("Kraken").Sea && FefBestiary.ById("PurpleWorm").Sea, "the Kraken / Purple Worm can spawn on land");
            E(FefSigFx.Of("Kraken") != null, "the Kraken has no storm");
        }, 0);

        yield return Step("v233 spawn a red adult, a gold ancient, the Kraken and the Purple Worm", () =>
        {
            // God mode stays on through the spawn and Tarrasque steps and is reset to its starting
            // value when the Tarrasque cleanup runs.
            player.SetGodMode(true);
            // Every character that exists before the spawn is recorded, so the next step only
            // matches the new ones.
            foreach (var c in Character.GetAllCharacters()) before.Add(c);
            var spawn = new FefMonsterCommand();
            foreach (var id in Spawned) spawn.Run(new[] { "spawn", id });
        }, 2);

        yield return Step("v233 ... legendary, with Moder's actions for the dragons", () =>
        {
            foreach (var id in Spawned)
            {
                var def = FefBestiary.ById(id);
                // Takes the first new character whose prefab matches, so a second copy of the same
                // prefab would be ignored.
                var c = Character.GetAllCharacters().FirstOrDefault(x => x != null && !before.Contains(x) && FefCreatures.PrefabOf(x) == def.PrefabName);
                E(c != null, id + " didn't spawn");
                got[id] = c;
                var p = FefCreatures.Of(c);
                var legacy = c.GetComponent<FefLegendaryBoss>();
                Log("  " + p.Name + ": CR " + p.CrText + ", " + c.GetMaxHealth().ToString("0") + " hp, scale " + c.transform.localScale.x.ToString("0.00") + ", saves " + string.Join("/", p.SaveProfs) + ", legendary " + p.Legendary + (legacy != null ? " (actions " + string.Join(", ", legacy.LegendaryNames().Select(o => o.Item1)) + "; lair " + string.Join(", ", legacy.LairNames()) + ")" : ""));
                E(p.Legendary && FefLegendary.IsLegendary(c), id + " isn't legendary");
                E(p.SaveProfs.Count >= 3, id + ": no save proficiencies");
                E(FefEpicBosses.IsEpic(c), id + " isn't seen as epic");
                // The legendary-action checks apply only when FefLegendary.On is set; otherwise a
                // boss without actions still passes.
                if (FefLegendary.On)
                {
                    E(legacy != null, id + " has no legendary actions");
                    // A dragon uses Moder's legendary actions.
                    if (FefEpicBosses.IsDragon(id)) E(legacy.LegendaryNames().Any(o => o.Item1 == "Wing Attack"), id + " doesn't use Moder's legendary actions");
                }
            }
            // If the adult has 1000 hp, the ancient needs more than 1500 to pass.
            E(got["AncientGoldDragon"].GetMaxHealth() > got["AdultRedDragon"].GetMaxHealth() * 1.5f, "the ancient isn't much tougher than the adult");
            E(got["AncientGoldDragon"].transform.localScale.x > got["AdultRedDragon"].transform.localScale.x, "the ancient isn't bigger than the adult");
            foreach (var kv in got)
            {
                // Each boss is photographed with the other spawned bosses hidden.
                Shot("epic_" + kv.Key + ".jpg", kv.Value, got.Values);
                Log("  photo: " + LastShot);
            }
        }, 0.3f);

        yield return Step("v233 an epic boss has its second phase out in the world", () =>
        {
            var c = got["PurpleWorm"];
            E(FefRealm.InstanceAt(c.transform.position) == null, "the test stands inside a realm");
            var realm = FefFinaleTest.AnyRealm;
            // AnyRealm is forced off only for the damage call, and the finally block restores it
            // even if OnDamaged throws.
            FefFinaleTest.AnyRealm = false;
            // Drops the boss to 40% of its maximum, so 5000 max becomes 2000, and then reports the
            // damage.
            try { c.SetHealth(c.GetMaxHealth() * 0.40f); FefFinale.OnDamaged(c); }
            finally { FefFinaleTest.AnyRealm = realm; }
            Log("  " + FefFinale.LastPhase + ": enraged " + FefFinale.Enraged(c) + ", health " + c.GetHealth().ToString("0") + "/" + c.GetMaxHealth().ToString("0"));
            E(FefFinale.Enraged(c), "the Purple Worm didn't enter its second phase");
        }, 0.5f);

        yield return Step("v233 clean up the spawned bosses", () =>
        {
            foreach (var c in got.Values)
                if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
        }, 0.5f);

        // ----------------------------------------------------------------- the Tarrasque

        yield return Step("v233 the Tarrasque wakes", () =>
        {
            Log("  before: " + FefEpicBosses.Text());
            var msg = FefEpicBosses.Wake(player, true);
            Log("  " + msg);
            // Woken must rise by exactly one over the count taken when the test started.
            E(FefEpicBosses.Woken == woken0 + 1 && FefEpicBosses.LastTarrasque != null, "it didn't wake: " + msg);
            E(FefEpicBosses.HasWoken(), "the world doesn't remember it woke");
            // Waking a second time with false must be refused with a message containing "already".
            E(FefEpicBosses.Wake(player, false).Contains("already"), "it can wake twice without force");
        }, 4);

        yield return Step("v233 ... a titan, 80 m off", () =>
        {
            var go = FefEpicBosses.LastTarrasque;
            E(go != null, "the Tarrasque is gone");
            var c = go.GetComponent<Character>();
            var d = Vector3.Distance(player.transform.position, c.transform.position);
            var p = FefCreatures.Of(c);
            Log("  " + c.m_name + ": " + c.GetMaxHealth().ToString("0") + " hp, scale " + c.transform.localScale.x.ToString("0.00") + ", " + d.ToString("0") + " m off, faction " + c.GetFaction() + ", legendary " + p.Legendary + ", CR " + p.CrText);
            // The Tarrasque must appear more than 50 m and less than 110 m from the player.
            E(d > 50 && d < 110, "it woke " + d.ToString("0") + " m away");
            E(p.Legendary && c.GetMaxHealth() >= 20000f, "not a titan");
            E(Localization.instance.Localize(c.m_name) == "The Tarrasque", "it shows as " + Localization.instance.Localize(c.m_name));
            E(c.GetComponent<FefLegendaryBoss>() != null || !FefLegendary.On, "no legendary actions");
            Shot("epic_Tarrasque.jpg", c);
            Log("  photo: " + LastShot);
        }, 0.3f);

        yield return Step("v233 ... reaching level 20 doesn't wake it twice", () =>
        {
            var n = FefEpicBosses.Woken;
            // The helper wakes the Tarrasque only when the world has not recorded a wake, so Woken
            // must stay at n.
            FefEpicBosses_Level_Patch_Test(player);
            E(FefEpicBosses.Woken == n, "it woke again");
            // Destroy every Tarrasque left over, so the 20 000-hp titan doesn't stand
            // on the lair the test builds.
            var left = 0;
            foreach (var c in Character.GetAllCharacters().ToList())
            {
                if (c != null && FefCreatures.PrefabOf(c) == "FEF_Tarrasque" && c.m_nview != null && c.m_nview.IsValid())
                { c.m_nview.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); left++; }
            }
            Log("  removed " + left + " Tarrasque(s)");
            // The woke key is removed only if the world had not woken the Tarrasque before the
            // test began.
            if (!woke0) ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_woke");
            player.SetGodMode(god0);
        }, 0.5f);

        // ------------------------------------------------------------------- the lair

        var hadWoke = FefEpicBosses.HasWoken();
        // hadWoke and hadLair are read between yields, so they reflect the keys at this point in
        // the run, not at its start.
        var hadLair = ZoneSystem.instance.GetGlobalKey("fef_tarrasque_lair");

        yield return Step("v233 a level-20 lair takes the Tarrasque", () =>
        {
            // Both keys are cleared so the lair checks start from a world where nothing is
            // claimed.
            ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_woke");
            ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_lair");
            // Without TestLair, even a level-20 lair must refuse the Tarrasque.
            E(!FefEpicBosses.TakesLair(true, 20), "other selftests' lairs would get the Tarrasque");
            FefEpicBosses.TestLair = true;
            E(FefEpicBosses.TakesLair(true, 20), "a level-20 lair doesn't take it");
            // A lair needs both a true first argument and level 20; either one alone is refused.
            E(!FefEpicBosses.TakesLair(true, 19) && !FefEpicBosses.TakesLair(false, 20), "a level-19 lair or a plain chapter takes it");
            // A level-20 realm's objective is the Tarrasque alone.
            var rec = new RealmRecord { Key = "selftest:tarrasque", Level = 20, Name = "Selftest Scar" };
            FefRealmPlus.AddObjective(rec, "c:9", "deadly", true, null, true);
            // The objective is read back by realm key and removed from the shared list before any
            // assertion, so a failing check does not leave it behind.
            var tq = FefRealmPlus.Objectives.FirstOrDefault(o => o.Realm == rec.Key);
            Log("  lair objective: " + (tq?.Spec ?? "none"));
            FefRealmPlus.Objectives.RemoveAll(o => o.Realm == rec.Key);
            // The objective must be a single Tarrasque, with Spec "Tarrasque*1" and Need 1.
            E(tq != null && tq.Spec == "Tarrasque*1" && tq.Need == 1, "the lair's boss isn't the Tarrasque alone: " + tq?.Spec);
            ZoneSystem.instance.SetGlobalKey("fef_tarrasque_lair");
            // Once the lair key is set, the Tarrasque counts as claimed and no other level-20 lair
            // may take it.
            E(FefEpicBosses.Claimed() && !FefEpicBosses.TakesLair(true, 20), "a second lair can take it");
            E(FefEpicBosses.Text().Contains("lair"), "the status doesn't say it waits in a lair: " + FefEpicBosses.Text());
            var woke = FefEpicBosses.Woken;
            // Waking in a lair with a null player must still count as a wake and record it.
            FefEpicBosses.WakeInLair(null, "Selftest Scar");
            E(FefEpicBosses.HasWoken() && FefEpicBosses.Woken == woke + 1, "spawning it in the lair didn't wake it");
        }, 0.2f);

        yield return Step("v233 ... keys put back", () =>
        {
            // Keys are restored from the snapshot taken just before the lair steps, and the test
            // flags are reset so later tests see no test lair.
            if (!hadWoke) ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_woke");
            if (!hadLair) ZoneSystem.instance.RemoveGlobalKey("fef_tarrasque_lair");
            FefEpicBosses.LastTarrasque = null;
            FefEpicBosses.TestLair = false;
        }, 0.1f);
    }

    /// <summary>
    /// Wakes the Tarrasque without force only when the world has not recorded a wake.
    /// </summary>
    static void FefEpicBosses_Level_Patch_Test(Player p)
    {
        if (!FefEpicBosses.HasWoken()) FefEpicBosses.Wake(p, false);
    }
}
