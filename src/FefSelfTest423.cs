/*
 * Checks in-game that killed creatures leave no corpse. For each selected bestiary id it clears
 * nearby loot, spawns the prefab beside the player, gives it a guaranteed LeatherScraps drop,
 * records the drop and vanish counts, and sets its health to zero. The next step then expects the
 * object destroyed, no Ragdoll or FefCorpse within 8 m, one more drop within 6 m, and
 * FefNoCorpse.Vanished raised by exactly one. For DireWolf it then kills two more, once with
 * FefNoCorpse.On off and once with KeepCorpse set, and expects a corpse each time. God mode and
 * the switch are saved first and restored at the end.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace FairyRace
{
    /// <summary>FEF_423: a creature without a corpse vanishes instantly. Three monsters are killed:
    /// Mammoth on its own rig, Orc with a race body, and DireWolf, an older monster. A second later
    /// there is no Ragdoll and no FefCorpse within 8 m, the creature is gone, its drop lies on the
    /// ground and a vanish effect played.</summary>
    public static class FefSelfTest423
    {
        /// <summary>
        /// Assertion helper: a false condition throws an Exception carrying the given message.
        /// </summary>
        static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

        /// <summary>
        /// Ids run in this order. The filter argument can narrow them to a comma-separated subset.
        /// </summary>
        static readonly string[] Ids = { "Mammoth", "Orc", "DireWolf" };

        /// <summary>
        /// Counts every ItemDrop within 6 m of the spot. It is taken before and after the death, so
        /// going from 0 to 1 shows the kill dropped its loot.
        /// </summary>
        static int Drops(Vector3 at) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .Count(d => d != null && (d.transform.position - at).magnitude < 6.0f);
        // A corpse either way: vanilla's Ragdoll or a FefCorpse.
        static int Corpses(Vector3 at) =>
            UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                .Count(r => r != null && (r.transform.position - at).magnitude < 8.0f)
            + UnityEngine.Object.FindObjectsByType<FefCorpse>(FindObjectsSortMode.None)
                .Count(r => r != null && (r.transform.position - at).magnitude < 8.0f);

        /// <summary>
        /// Removes every ItemDrop within r metres of the point, so leftovers from an earlier run do
        /// not inflate the drop count. Networked drops go through ZNetScene.Destroy. Others, or any
        /// drop when no scene exists, are destroyed locally.
        /// </summary>
        static void ClearLoot(Vector3 at, float r)
        {
            foreach (var c in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            {
                if (c == null || (c.transform.position - at).magnitude > r) continue;
                var zn = c.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid() && ZNetScene.instance != null)
                    ZNetScene.instance.Destroy(c.gameObject);
                else
                    UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        [FefScope("nocorpse", "v423", new string[] { }, Doc = "no corpses: Mammoth (own rig), Orc (race body) and Dire Wolf (older) are killed; after 1 s no Ragdoll/FefCorpse near the spot, the creature is gone, its drop lies there, a vanish effect played; FefNoCorpse.On off and FefMonsterDef.KeepCorpse bring the corpse back")]
        public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step,
            Action<string> Log, string filter)
        {
            // God mode and FefNoCorpse.On are captured before anything changes, so the final step
            // can put both back.
            bool god0 = player.InGodMode();
            bool on0 = FefNoCorpse.On;
            yield return Step("nocorpse: default switch is ON", () =>
            {
                // The feature must default to on. God mode then keeps the player from taking
                // damage during the kills.
                E(on0, "FefNoCorpse.On is off at the start (the default must be ON)");
                player.SetGodMode(true);
            }, 0.1f);

            foreach (var id in Ids)
            {
                // An empty filter runs all ids. Otherwise an id runs only if a comma-separated
                // entry equals it ignoring case, so 'orc,mammoth' skips DireWolf.
                if (!string.IsNullOrEmpty(filter) && !filter.Split(',').Any(f => string.Equals(f, id,
                        StringComparison.OrdinalIgnoreCase))) continue;
                // These values are filled by the spawn step's closure and read by the check step
                // that follows. Each id starts with fresh ones.
                GameObject go = null;
                Vector3 deathAt = Vector3.zero;
                int drops0 = 0, vanished0 = 0;
                yield return Step("nocorpse " + id + ": clear earlier loot", () =>
                {
                    ClearLoot(player.transform.position, 25.0f);
                }, 0.4f);
                yield return Step("nocorpse " + id + ": spawn and kill", () =>
                {
                    // The bestiary entry supplies the prefab name. A missing entry or an
                    // unregistered prefab fails the step.
                    var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == id);
                    E(def != null, "no " + id + " in the bestiary");
                    var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                    E(prefab != null, def.PrefabName + " not registered");
                    // The spot comes from FefSelfTest186.ClearSpot with 7 as its distance
                    // argument, lifted 0.2 m. The creature spawns facing the player's right.
                    var at = FefSelfTest186.ClearSpot(player, 7.0f, Log) + Vector3.up * 0.2f;
                    go = UnityEngine.Object.Instantiate(prefab, at,
                        Quaternion.LookRotation(player.transform.right, Vector3.up));
                    FefSelfTest186.Inert(go);
                    // a real drop, so killing the creature leaves a visible loot lump
                    var cd = go.GetComponent<CharacterDrop>() ?? go.AddComponent<CharacterDrop>();
                    if (cd.m_drops == null) cd.m_drops = new System.Collections.Generic.List<CharacterDrop.Drop>();
                    cd.m_drops.Add(new CharacterDrop.Drop {
                        m_prefab = ZNetScene.instance.GetPrefab("LeatherScraps"),
                        m_amountMin = 1, m_amountMax = 1, m_chance = 1.0f
                    });
                    // Baselines are taken right before the kill: drops at the spot, the global
                    // Vanished counter, and a check that no corpse lies nearby. This way the later
                    // checks measure only this death.
                    deathAt = go.transform.position;
                    drops0 = Drops(deathAt);
                    vanished0 = FefNoCorpse.Vanished;
                    E(Corpses(deathAt) == 0, "a corpse already lies near the spawn spot");
                    // Zero health starts the death. The 1.0 passed to Step is the time allowed
                    // before the check step reads the result.
                    go.GetComponent<Character>().SetHealth(0.0f);
                }, 1.0f);
                yield return Step("nocorpse " + id + ": 1 s after death no ragdoll or corpse, creature"
                    + " gone, drop on the ground, vanish effect played", () =>
                {
                    // A destroyed Unity object compares equal to null, so this holds once the game
                    // object is gone.
                    E(go == null, "the creature still exists");
                    int corpses = Corpses(deathAt);
                    E(corpses == 0, corpses + " ragdoll/corpse object(s) within 8 m after 1 s");
                    E(Drops(deathAt) > drops0, "no drop at the death spot (before " + drops0
                        + ", now " + Drops(deathAt) + ")");
                    // Exactly one more is required: zero means the vanish path never ran, and two
                    // means it ran twice for one death.
                    E(FefNoCorpse.Vanished == vanished0 + 1, "the vanish path did not run");
                    Log("  nocorpse " + id + ": gone, 0 corpses, drops " + drops0 + " -> " + Drops(deathAt)
                        + ", vanish effect '" + FefNoCorpse.LastEffect + "'");
                    // LastEffect is logged first, then it must be non-empty, meaning a vanish
                    // effect prefab was found.
                    E(FefNoCorpse.LastEffect.Length > 0, "no vanish effect prefab found");
                }, 0.1f);
            }

            // FefMonsterDef.KeepCorpse brings the corpse back, and switching the feature off does too
            if (string.IsNullOrEmpty(filter) || filter.Split(',').Any(f => string.Equals(f, "DireWolf",
                    StringComparison.OrdinalIgnoreCase)))
            {
                // DireWolf is killed twice more: first with the global switch off, then with the
                // switch on but KeepCorpse set on its bestiary entry. Either way a corpse should
                // remain.
                var def = FefBestiaryData.All.FirstOrDefault(d => d.Id == "DireWolf");
                foreach (var mode in new[] { "switch off", "KeepCorpse" })
                {
                    GameObject go = null;
                    Vector3 deathAt = Vector3.zero;
                    yield return Step("nocorpse DireWolf: " + mode + " brings the corpse back", () =>
                    {
                        if (mode == "switch off") FefNoCorpse.On = false; else def.KeepCorpse = true;
                        var prefab = ZNetScene.instance.GetPrefab(def.PrefabName);
                        // Loot is cleared here as well, though these two rounds check no drop
                        // count.
                        ClearLoot(player.transform.position, 25.0f);
                        var at = FefSelfTest186.ClearSpot(player, 7.0f, Log) + Vector3.up * 0.2f;
                        go = UnityEngine.Object.Instantiate(prefab, at,
                            Quaternion.LookRotation(player.transform.right, Vector3.up));
                        FefSelfTest186.Inert(go);
                        deathAt = go.transform.position;
                        go.GetComponent<Character>().SetHealth(0.0f);
                    }, 1.0f);
                    yield return Step("nocorpse DireWolf: " + mode + ": a corpse lies at the spot", () =>
                    {
                        // Both switches are reset before the assertion, so a failure does not
                        // leave the feature off or KeepCorpse set for later rounds.
                        FefNoCorpse.On = true;
                        def.KeepCorpse = false;
                        // The count is taken before the ragdolls are removed. Networked ones near
                        // the spot are then destroyed through ZNetScene, so the next round starts
                        // without them.
                        int corpses = Corpses(deathAt);
                        // remove the networked ragdolls left near the spot
                        foreach (var r in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None)
                                     .Where(r => r != null && (r.transform.position - deathAt).magnitude < 8.0f)
                                     .ToList()) { if (ZNetScene.instance != null && r.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(r.gameObject); }
                        E(corpses > 0, "no corpse with " + mode);
                    }, 0.1f);
                }
            }

            // Puts the switch back to its saved value and leaves god mode on only if the player
            // had it before.
            yield return Step("nocorpse: restore", () =>
            {
                FefNoCorpse.On = on0;
                if (!god0) player.SetGodMode(false);
            }, 0.1f);
        }
    }
}
