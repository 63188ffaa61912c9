/*
 * Runs a self-test for three bestiary creatures as a chain of named steps: it checks their table
 * entries and prefabs, spawns them through the monster command, checks the live instances' stats
 * and materials, checks their 5e profiles and legendary actions, and then destroys them. Each step
 * is a lambda handed to Step along with a float. The lambdas share the before and spawned
 * collections, so they only work in the order they are yielded. Any failed check throws out of its
 * lambda with a message describing what was wrong.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace;

// v168: the 5e bestiary: the green hag (swamp), the adult white dragon (mountain, immune to cold, with
// Moder's legendary and lair actions) and the lich (legendary).
public static class FefSelfTest168
{
    /// <summary>
    /// Throws a plain Exception carrying the message when the condition is false, so the first
    /// failed check ends the rest of that step's lambda.
    /// </summary>
    private static void E(bool ok, string what) { if (!ok) throw new Exception(what); }

    /// <summary>
    /// Id is the bestiary key under test, and PrefabName is the base creature that
    /// FefBestiary.BaseUsed must report for it, not the creature's own prefab name.
    /// </summary>
    private static readonly (string Id, string PrefabName)[] New =
    {
        ("GreenHag", "Greydwarf_Shaman"), ("AdultWhiteDragon", "Dragon"), ("Lich", "Charred_Mage"),
    };

    /// <summary>
    /// Wraps the lazy Steps sequence in an IEnumerator so it can be driven as a coroutine, passing
    /// on whatever each Step call returns.
    /// </summary>
    public static IEnumerator Run(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        foreach (var b in Steps(player, Step, Log)) yield return b;
    }

    /// <summary>
    /// Because this is an iterator, each Step call is only made when the enumerator advances, so a
    /// step's lambda can rely on state filled in by earlier steps.
    /// </summary>
    private static IEnumerable<object> Steps(Player player, FefSelfTest120.StepFn Step, Action<string> Log)
    {
        // before holds the characters that existed before spawning, and spawned maps each id to
        // the instance found for it. The spawn step fills before, the stats step fills spawned,
        // and the profile and clean-up steps read spawned.
        var before = new HashSet<Character>();
        var spawned = new Dictionary<string, Character>();

        yield return Step("v168 bestiary: the hag, the adult white dragon and the lich are registered", () =>
        {
            Log("  bestiary: " + FefBestiaryData.All.Count + " creatures" + (FefBestiary.Failed.Count > 0 ? "; failed: " + string.Join(", ", FefBestiary.Failed) : ""));
            foreach (var (id, baseName) in New)
            {
                var def = FefBestiary.ById(id);
                E(def != null, id + " is not in the bestiary table");
                // Matching the id followed by a space keeps a Failed entry for a longer id that
                // shares the same prefix from counting against this one.
                E(!FefBestiary.Failed.Any(f => f.StartsWith(id + " ")), id + " failed to register");
                var prefab = PrefabManager.Instance.GetPrefab(def.PrefabName);
                // The prefab must be known to both Jotunn's PrefabManager and the game's
                // ZNetScene, or spawning would not find it.
                E(prefab != null && ZNetScene.instance.GetPrefab(def.PrefabName) != null, def.PrefabName + " is not a registered prefab");
                // If the id is missing, TryGetValue leaves b null, and the base check below then
                // fails with an empty base name.
                FefBestiary.BaseUsed.TryGetValue(id, out var b);
                Log("  " + def.Name + ": CR " + def.Cr + ", " + def.Kind + ", base " + b + ", " + def.Health + " hp, " + def.Biome + (def.NightOnly ? " (night)" : "") + ", spawn " + def.SpawnChance + "% / " + def.SpawnInterval + " s, abilities " + string.Join(", ", def.Abilities.Select(a => a.Kind + (a.S != null ? "(" + a.S + ")" : ""))));
                E(b == baseName, id + " is built on " + b + ", not " + baseName);
                E(prefab.GetComponent<FefMonster>() != null, id + ": no FefMonster on the prefab");
                E(Localization.instance.Localize("$" + def.Token) == def.Name, id + ": token $" + def.Token + " reads '" + Localization.instance.Localize("$" + def.Token) + "'");
                E(def.Drops.Length >= 1, id + " drops nothing");
            }
            var dragon = FefBestiary.ById("AdultWhiteDragon");
            var wyrmling = FefBestiary.ById("WhiteDragonWyrmling");
            // The wyrmling must still be present on a different prefab, which shows that the adult
            // was added alongside it rather than written over it.
            E(wyrmling != null && wyrmling.PrefabName != dragon.PrefabName, "the adult white dragon replaced the wyrmling");
            var drop = PrefabManager.Instance.GetPrefab(dragon.PrefabName).GetComponent<CharacterDrop>();
            // A prefab without a CharacterDrop yields an empty list, so the drop check below
            // passes in that case.
            var drops = drop != null ? drop.m_drops.Where(x => x.m_prefab != null).Select(x => x.m_prefab.name).ToList() : new List<string>();
            Log("  adult white dragon drops: " + string.Join(", ", drops));
            E(!drops.Contains("DragonTear") && !drops.Contains("TrophyDragonQueen"), "the adult white dragon still drops Moder's tears or trophy");
        }, 0f);

        yield return Step("v168 bestiary: fefmonster spawn brings each one", () =>
        {
            // The snapshot lets the next step tell freshly spawned creatures apart from ones
            // already in the world.
            foreach (var c in Character.GetAllCharacters()) before.Add(c);
            var cmd = new FefMonsterCommand();
            foreach (var (id, _) in New) cmd.Run(new[] { "spawn", id });
        }, 1.5f);

        yield return Step("v168 bestiary: spawned with their stats and recolour", () =>
        {
            foreach (var (id, _) in New)
            {
                var def = FefBestiary.ById(id);
                // Takes the first new character on the creature's prefab; if several were spawned,
                // whichever the enumeration reaches first is used.
                var c = Character.GetAllCharacters().FirstOrDefault(x => x != null && !before.Contains(x) && FefCreatures.PrefabOf(x) == def.PrefabName);
                E(c != null, id + " didn't spawn");
                spawned[id] = c;
                var fm = c.GetComponent<FefMonster>();
                E(fm != null && fm.Def == def, id + ": no FefMonster/def on the spawned creature");
                // The expected health is the table value scaled by the config multiplier. For
                // example, 135 hp with a multiplier of 2 expects 270, within 1 hp.
                var hp = def.Health * FefBestiary.HealthMultiplier.Value;
                Log("  " + def.Name + ": " + c.GetMaxHealth().ToString("0") + " hp (want " + hp.ToString("0") + "), faction " + c.GetFaction() + ", scale " + c.transform.localScale.x.ToString("0.00") + " (want " + (def.Scale * fm.BaseScale).ToString("0.00") + "), boss " + c.IsBoss() + ", AC " + FifthEdCombat.ArmorClass(c));
                E(Mathf.Abs(c.GetMaxHealth() - hp) < 1f, id + ": health " + c.GetMaxHealth());
                E(c.GetFaction() == def.Faction, id + ": faction " + c.GetFaction());
                E(Localization.instance.Localize(c.m_name) == def.Name, id + ": shows as '" + Localization.instance.Localize(c.m_name) + "'");
                // The expected scale is def.Scale times the component's BaseScale. For example,
                // 1.5 × 1.2 expects 1.80, within 0.05.
                E(Mathf.Abs(c.transform.localScale.x - def.Scale * fm.BaseScale) < 0.05f, id + ": scale " + c.transform.localScale.x);
                E(!c.IsBoss() && string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && string.IsNullOrEmpty(c.m_bossEvent), id + " is still a boss");
                // The material checks only apply when no real model was applied for this id;
                // otherwise the model name is just logged.
                if (!FefCreatureModels.Applied.Contains(id))
                {
                    // Particle, trail and line renderers are excluded. Recoloured materials are
                    // recognised by "_" plus the id in their name.
                    var all = c.GetComponentsInChildren<Renderer>(true).Where(r => r is not ParticleSystemRenderer && r is not TrailRenderer && r is not LineRenderer).SelectMany(r => r.sharedMaterials).Where(x => x != null).ToList();
                    var ours = all.Count(x => x.name.Contains("_" + id));
                    // A recoloured material counts as glowing if its emission keyword is on or its
                    // emission colour has any channel above 0.001.
                    var glowing = all.Count(x => x.name.Contains("_" + id) && (x.IsKeywordEnabled("_EMISSION") || (x.HasProperty("_EmissionColor") && x.GetColor("_EmissionColor").maxColorComponent > 0.001f)));
                    Log("    " + all.Count + " materials, " + ours + " recoloured, " + glowing + " glowing");
                    E(ours > 0, id + ": no recoloured material");
                    // A glow is only required when the definition has a non-black emission and at
                    // least one recoloured material has an emission colour property.
                    if (def.Emission.maxColorComponent > 0.001f && all.Any(x => x.name.Contains("_" + id) && x.HasProperty("_EmissionColor"))) E(glowing > 0, id + ": recoloured but no glow");
                }
                else Log("    real model: " + c.GetComponent<FefRealModel>()?.Model);
            }
        }, 1.5f);

        yield return Step("v168 bestiary: 5e profiles, XP and legendary actions", () =>
        {
            foreach (var (id, _) in New)
            {
                var def = FefBestiary.ById(id);
                // E(false, …) always throws, so a missing instance ends this step at the first
                // such id.
                if (!spawned.TryGetValue(id, out var c)) { E(false, id + " wasn't spawned"); continue; }
                var p = FefCreatures.Of(c);
                var lb = c.GetComponent<FefLegendaryBoss>();
                Log("  " + p.Name + ": CR " + p.CrText + " " + p.TypeText + " " + p.Alignment + ", " + FefDm.CrXp(def.Cr) + " XP, mods " + string.Join(" ", p.Mods) + ", saves " + string.Join("/", p.SaveProfs) + ", immune " + string.Join("/", p.Immune) + ", vulnerable " + string.Join("/", p.Vuln) + ", legendary " + p.Legendary + (lb != null ? " (actions " + string.Join(", ", lb.LegendaryNames().Select(o => o.Item1)) + "; lair " + string.Join(", ", lb.LairNames()) + ")" : ""));
                E(p.FromBestiary && Mathf.Approximately(p.Cr, FefCreatures.ParseCr(def.Cr)), id + ": profile CR " + p.Cr);
                // Ability modifiers are only compared for ids that have an entry in SrdMods.
                if (FefCreatures.SrdMods.TryGetValue(id, out var srdm)) E(p.Mods.SequenceEqual(srdm), id + ": ability mods " + string.Join(" ", p.Mods));
            }
            var hag = FefCreatures.Of(spawned["GreenHag"]);
            E(hag.Type == CreatureType.Fey && hag.Alignment == "NE", "hag: " + hag.Type + " " + hag.Alignment);
            E(!hag.Legendary && spawned["GreenHag"].GetComponent<FefLegendaryBoss>() == null, "the hag is legendary");
            // The XP table is checked at fixed points: CR 3 must give 700 and CR 13 must give
            // 10000.
            E(FefDm.CrXp("3") == 700, "hag XP " + FefDm.CrXp("3"));
            var hagDef = FefBestiary.ById("GreenHag");
            E(hagDef.Biome == Heightmap.Biome.Swamp && hagDef.Has(MonAb.Flicker) && hagDef.Has(MonAb.OnHitEffect) && hagDef.Element == "poison", "hag: biome/invisibility/curse/poison missing");
            var drag = FefCreatures.Of(spawned["AdultWhiteDragon"]);
            E(drag.Type == CreatureType.Dragon && drag.Alignment == "CE", "dragon: " + drag.Type + " " + drag.Alignment);
            E(drag.Immune.Contains(Dmg5.Cold), "dragon isn't immune to cold");
            E(drag.Legendary && FefLegendary.IsLegendary(spawned["AdultWhiteDragon"]), "dragon isn't legendary");
            E(new[] { Abil.DEX, Abil.CON, Abil.WIS, Abil.CHA }.All(a => drag.SaveProfs.Contains(a)), "dragon saves " + string.Join("/", drag.SaveProfs));
            E(FefDm.CrXp("13") == 10000, "dragon XP " + FefDm.CrXp("13"));
            E(FefBestiary.ById("AdultWhiteDragon").Biome == Heightmap.Biome.Mountain && FefBestiary.ById("AdultWhiteDragon").Element == "frost", "dragon: not a mountain frost creature");
            // The FefLegendaryBoss component checks run only while FefLegendary.On is set. The
            // lich's Legendary profile flag below is checked either way.
            if (FefLegendary.On)
            {
                var lb = spawned["AdultWhiteDragon"].GetComponent<FefLegendaryBoss>();
                E(lb != null, "the dragon has no legendary actions");
                E(lb.LegendaryNames().Any(o => o.Item1 == "Wing Attack") && lb.LairNames().Contains("Freezing Gale"), "the dragon doesn't use Moder's legendary/lair actions");
                E(spawned["Lich"].GetComponent<FefLegendaryBoss>() != null, "the lich has no legendary actions");
            }
            else Log("  (LegendaryBosses is off: legendary actions not checked)");
            E(FefCreatures.Of(spawned["Lich"]).Legendary, "the lich isn't legendary");
        }, 0f);

        yield return Step("v168 bestiary: clean up", () =>
        {
            // Skips instances that are already gone or whose network view is no longer valid
            // before destroying them through ZNetScene.
            foreach (var c in spawned.Values)
                if (c != null && c.m_nview != null && c.m_nview.IsValid()) ZNetScene.instance.Destroy(c.gameObject);
        }, 0.5f);
    }
}
