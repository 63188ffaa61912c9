/*
 * Builds the bestiary. It binds its config, then clones vanilla creatures into new ones once
 * Jotunn reports vanilla creatures available. Each clone's prefab is then reshaped: stats,
 * faction, size, body, tint and projectiles. A later pass adds the part drops that need the mod's
 * own items. Definitions come from FefBestiaryData.All and are found by prefab name through a map
 * filled in Init, so Init must run before ByPrefab or OnKill. At run time it records kills in the
 * player's custom data, routes status effects and corrosion to the peer that owns the target, and
 * offers damage helpers for other hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>C3: the SRD bestiary.</summary>
    public static class FefBestiary
    {
        // --- config ---
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Read only during RegisterCreatures, where it decides whether a creature gets any spawn
        /// config at all.
        /// </summary>
        public static ConfigEntry<bool> NaturalSpawns;
        /// <summary>
        /// Scales each creature's SpawnChance before the result is clamped to 0..100, e.g. 20 × 0.5
        /// gives 10. A value of zero or less adds no spawns at all.
        /// </summary>
        public static ConfigEntry<float> SpawnChanceMultiplier;
        public static ConfigEntry<float> CoinDropMultiplier;
        /// <summary>
        /// Applied in Customize with a floor of 0.05, so even 0 leaves a creature at a twentieth of
        /// its listed health.
        /// </summary>
        public static ConfigEntry<float> HealthMultiplier;
        public static ConfigEntry<float> DamageMultiplier;
        /// <summary>
        /// Comma-separated ids read by IsDisabled. Matching trims spaces and ignores case.
        /// </summary>
        public static ConfigEntry<string> Disabled;
        public static ConfigEntry<bool> ScaleRagdolls;
        /// <summary>Passive water creatures attack a player who is in the water.</summary>
        public static ConfigEntry<bool> MerfolkHostileInWater;
        /// <summary>Dungeon chests and bestiary creatures can drop SRD gear (potions, wondrous items, enchanted weapons/armor).</summary>
        public static ConfigEntry<bool> MagicLoot;

        /// <summary>
        /// Maps a clone's prefab name to its definition. It is filled in Init and read by ByPrefab,
        /// so lookups before Init return null.
        /// </summary>
        private static readonly Dictionary<string, FefMonsterDef> s_byPrefab = new Dictionary<string, FefMonsterDef>();
        /// <summary>
        /// Records, per creature id, which base prefab the creature was cloned from, or
        /// FEF_GiantBase for the giant build. Written only when registration of that creature
        /// succeeds.
        /// </summary>
        public static readonly Dictionary<string, string> BaseUsed = new Dictionary<string, string>();
        /// <summary>
        /// Readable failure notes gathered during registration and drop wiring, joined into the
        /// registration log line.
        /// </summary>
        public static readonly List<string> Failed = new List<string>();
        /// <summary>
        /// Custom-data key holding the comma-separated ids of creatures the player has killed at
        /// least once.
        /// </summary>
        public const string BestiaryKey = "fef_bestiary";
        /// <summary>
        /// Set as soon as registration starts, so a second call does nothing, even when the first
        /// one stopped because the bestiary was disabled.
        /// </summary>
        public static bool Registered;
        private static bool s_modDropsAdded;

        /// <summary>Comma-separated list of the bestiary creature ids, for config descriptions.</summary>
        private static string CreatureIdList()
        {
            // Ids are sorted alphabetically. Any exception while reading the data yields an empty
            // string, so binding the config never fails on it.
            try { return " Creature ids: " + string.Join(", ", FefBestiaryData.All.Select(d => d.Id).OrderBy(x => x)) + "."; }
            catch { return ""; }
        }

        // --- setup (config is bound early; creatures register later) ---
        public static void Init(ConfigFile cfg)
        {
            FefLootRules.Init(cfg);
            // Rules first: the foods follow its CreatureFoods setting.
            FefCreatureRules.Init(cfg);
            FefCreatureFoods.Init();
            FefCreatureDrops.Init();
            // Several of these settings are read only in RegisterCreatures and Customize, which
            // run once, so a later change doesn't alter creatures already built.
            Enabled = cfg.Bind("3 Bestiary", "Enabled", true, FairyRacePlugin.AdminOnly("Adds the SRD bestiary creatures (built from vanilla Valheim creatures). Needs a restart."));
            NaturalSpawns = cfg.Bind("3 Bestiary", "NaturalSpawns", true, FairyRacePlugin.AdminOnly("Bestiary creatures spawn in the wild in their biomes. Off = only through the fefmonster console command. Needs a restart."));
            SpawnChanceMultiplier = cfg.Bind("3 Bestiary", "SpawnChanceMultiplier", 1f, FairyRacePlugin.AdminOnly("Multiplies every bestiary creature's spawn chance (0.5 = half as often). Needs a restart."));
            CoinDropMultiplier = cfg.Bind("3 Bestiary", "CoinDropMultiplier", 0.5f, FairyRacePlugin.AdminOnly("Multiplies the coins bestiary creatures drop (1.2.5: default 0.5, was effectively 1). 0 = no coins."));
            HealthMultiplier = cfg.Bind("3 Bestiary", "HealthMultiplier", 1f, FairyRacePlugin.AdminOnly("Multiplies bestiary creatures' health. Needs a restart."));
            DamageMultiplier = cfg.Bind("3 Bestiary", "DamageMultiplier", 1f, FairyRacePlugin.AdminOnly("Multiplies the damage bestiary creatures deal."));
            // The description ends with every creature id from CreatureIdList, so the config file
            // shows which values are valid.
            Disabled = cfg.Bind("3 Bestiary", "DisabledCreatures", "", FairyRacePlugin.AdminOnly("Comma-separated creature ids that never spawn naturally (see 'fefmonster list'), e.g. Lich,Bulette." + CreatureIdList()));
            MerfolkHostileInWater = cfg.Bind("3 Bestiary", "MerfolkHostileInWater", false, FairyRacePlugin.AdminOnly("Off (default): the passive Merfolk ignore a player until hurt. On: a Merfolk (any passive water-only creature) notices and attacks a player who is swimming or standing at the water's edge."));
            ScaleRagdolls = cfg.Bind("3 Bestiary", "ScaleRagdolls", true, FairyRacePlugin.AdminOnly("Resize a big or small creature's body when it dies to match its size."));
            MagicLoot = cfg.Bind("3 Items", "MagicLoot", true, FairyRacePlugin.AdminOnly("Dungeon chests and bestiary creatures can drop SRD potions, wondrous items and enchanted weapons/armor."));
            // If two definitions share a prefab name, the later one wins.
            foreach (var d in FefBestiaryData.All) s_byPrefab[d.PrefabName] = d;
            FefMonsterSE.RegisterAll();
            // Registration waits for this event because every bestiary creature is cloned from a
            // vanilla creature, and those exist only from that point on.
            CreatureManager.OnVanillaCreaturesAvailable += RegisterCreatures;
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new FefMonsterCommand());
        }

        /// <summary>
        /// A null or unknown prefab name gives null rather than throwing.
        /// </summary>
        public static FefMonsterDef ByPrefab(string prefab) { FefMonsterDef d; return prefab != null && s_byPrefab.TryGetValue(prefab, out d) ? d : null; }
        /// <summary>
        /// Matches the id ignoring case. It also matches the display name with spaces, apostrophes
        /// and hyphens removed against the input with only spaces removed: input 'bigcat' matches a
        /// name 'Big-Cat'. The first match in data order wins.
        /// </summary>
        public static FefMonsterDef ById(string id) => FefBestiaryData.All.FirstOrDefault(d =>
            d.Id.Equals(id, StringComparison.OrdinalIgnoreCase) || d.Name.Replace(" ", "").Replace("'", "").Replace("-", "").Equals(id.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// Reads the definition through the FefMonster component that Customize adds, so only
        /// bestiary clones return non-null.
        /// </summary>
        public static FefMonsterDef Of(Character c) => c == null ? null : c.GetComponent<FefMonster>()?.Def;
        /// <summary>
        /// An empty or unbound setting disables nothing. Otherwise each comma-separated entry is
        /// trimmed and compared to the id ignoring case, so ' lich' matches Lich.
        /// </summary>
        internal static bool IsDisabled(FefMonsterDef d) => (Disabled?.Value ?? "").Length > 0
            && Disabled.Value.Split(',').Any(s => s.Trim().Equals(d.Id, StringComparison.OrdinalIgnoreCase));

        // --- registration (C3b) ---
        public static void RegisterCreatures()
        {
            // Unsubscribes first, so the event handler fires once. The Registered flag then guards
            // against any direct second call.
            CreatureManager.OnVanillaCreaturesAvailable -= RegisterCreatures;
            if (Registered) return;
            Registered = true;

            // English names keyed by localization token, handed to FefLoc in one batch after the
            // loop.
            var engName = new Dictionary<string, string>();   // token -> English
            // When the bestiary is disabled, nothing is registered and no English names are added.
            if (!Enabled.Value) { Jotunn.Logger.LogInfo("Bestiary: disabled in config."); return; }
            int ok = 0;
            foreach (var d in FefBestiaryData.All)
            {
                // The name is recorded before the try, so it is localized even when this creature
                // fails to register.
                engName[d.Token] = d.Name;
                try
                {
                    // Bases are tried in listed order, and the first one the PrefabManager can
                    // find is used.
                    string baseName = d.Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
                    // A creature with no available base is noted in Failed and skipped, and the
                    // others still register.
                    if (baseName == null) { Failed.Add(d.Id + " (no base: " + string.Join("/", d.Bases) + ")"); continue; }
                    // The display name is a $ token, so the game resolves it through localization.
                    var cfg = new CreatureConfig { Name = "$" + d.Token, Faction = d.Faction };
                    foreach (var raw in d.Drops)
                    {
                        // PrefabName:min:max:chance - the creature's own FEF_SRD_ parts are added later, in AddModItemDrops.
                        var p = raw.Split(':');
                        // Entries with fewer than four fields are ignored. int.Parse and
                        // float.Parse throw on malformed numbers, and the outer catch turns that
                        // into a failed creature. The chance is parsed with the invariant culture,
                        // so '0.5' reads the same on every locale.
                        if (p.Length >= 4 && !p[0].StartsWith("FEF_SRD_"))
                            cfg.AddDropConfig(new DropConfig { Item = p[0], MinAmount = int.Parse(p[1]), MaxAmount = int.Parse(p[2]), Chance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture), LevelMultiplier = true });
                    }
                    // A spawn is attached only when natural spawns are on, the creature has a
                    // biome, it isn't listed as disabled and the multiplier is positive. Otherwise
                    // the creature can appear only through the console command.
                    if (NaturalSpawns.Value && d.Biome != 0 && !IsDisabled(d) && SpawnChanceMultiplier.Value > 0)
                    {
                        // SpawnAtDay and SpawnAtNight are the inverses of NightOnly and DayOnly,
                        // so a creature with neither flag spawns at both times. Sea creatures need
                        // an ocean depth of 10 to 1000, while land creatures pass 0 for both
                        // depths.
                        cfg.AddSpawnConfig(new SpawnConfig
                        {
                            Name = "FEF_Spawn_" + d.Id,
                            Biome = d.Biome,
                            SpawnChance = Mathf.Clamp(d.SpawnChance * SpawnChanceMultiplier.Value, 0, 100),
                            SpawnInterval = d.SpawnInterval,
                            MaxSpawned = d.MaxSpawned,
                            MinGroupSize = d.GroupMin,
                            MaxGroupSize = d.GroupMax,
                            SpawnAtDay = !d.NightOnly,
                            SpawnAtNight = !d.DayOnly,
                            MinLevel = 1, MaxLevel = d.MaxLevel,
                            HuntPlayer = d.HuntPlayer,
                            RequiredGlobalKey = d.RequiredKey,
                            MinOceanDepth = d.Sea ? 10 : 0,
                            MaxOceanDepth = d.Sea ? 1000 : 0,
                            MinAltitude = MinAltitudeFor(d),
                            MaxAltitude = d.MaxAltitude
                        });
                        // Any further spawn entries for this creature come from the batch helper,
                        // after the main one.
                        FefBestiaryBatch.AddMoreSpawns(cfg, d);
                    }
                    // A creature that wants the giant build is cloned from FefGiantBody's base
                    // object instead of its listed base, and BaseUsed then records FEF_GiantBase.
                    GameObject giantBase = FefGiantBody.Wants(d.Id) ? FefGiantBody.Base() : null;
                    if (giantBase != null) baseName = "FEF_GiantBase";
                    // The giant path clones the base GameObject directly. The other path lets
                    // CustomCreature clone by base prefab name.
                    var cc = giantBase != null
                        ? new CustomCreature(PrefabManager.Instance.CreateClonedPrefab(d.PrefabName, giantBase), false, cfg)
                        : new CustomCreature(d.PrefabName, baseName, cfg);
                    // Customize works on the cloned prefab before AddCreature, so every spawned
                    // instance inherits its changes.
                    Customize(cc.Prefab, d);
                    CreatureManager.Instance.AddCreature(cc);
                    // Reached only when nothing above threw, so BaseUsed and ok count successes
                    // only.
                    BaseUsed[d.Id] = baseName;
                    ok++;
                }
                catch (Exception e) { Failed.Add(d.Id + " (" + e.GetType().Name + ": " + e.Message + ")"); Jotunn.Logger.LogWarning("Bestiary: couldn't register " + d.Id + ": " + e); }
            }
            // All English names collected in the loop, including those of failed creatures, are
            // added at once.
            FefLoc.AddEnglish(LocalizationManager.Instance.GetLocalization(), engName);
            Jotunn.Logger.LogInfo("Bestiary: registered " + ok + " of " + FefBestiaryData.All.Count + " creatures" + (Failed.Count > 0 ? "; failed: " + string.Join(", ", Failed) : "") + ".");
        }

        // sea creatures get the full depth range; land creatures stay above their biome's floor
        public static float MinAltitudeFor(FefMonsterDef d) => d.Sea ? -1000f : Mathf.Max(d.MinAltitude, LandFloor(d.Biome));
        /// <summary>
        /// Swamp allows down to -1, and every other biome floors at 0.
        /// </summary>
        public static float LandFloor(Heightmap.Biome b) => b == Heightmap.Biome.Swamp ? -1f : 0f;

        /// <summary>Part-material drops vanilla creatures don't have, added to the clones.</summary>
        public static void AddModItemDrops()
        {
            // A separate pass from RegisterCreatures. It adds only the FEF_SRD_ drops that
            // registration left out, looking each item up as a prefab.
            int added = 0;
            foreach (var d in FefBestiaryData.All)
            {
                var prefab = PrefabManager.Instance.GetPrefab(d.PrefabName);
                // A creature that failed to register has no prefab and is skipped without a note.
                if (prefab == null) continue;
                foreach (var drop in d.Drops)
                {
                    var p = drop.Split(':');
                    if (p.Length < 4 || !p[0].StartsWith("FEF_SRD_")) continue;
                    var item = PrefabManager.Instance.GetPrefab(p[0]);
                    // A missing mod item is noted in Failed, and the rest of that creature's drops
                    // still continue.
                    if (item == null) { Failed.Add(d.Id + " drop " + p[0] + " missing"); continue; }
                    // A CharacterDrop component is added if the clone has none.
                    var cd = prefab.GetComponent<CharacterDrop>() ?? prefab.AddComponent<CharacterDrop>();
                    if (cd.m_drops.Any(x => x.m_prefab == item)) continue;   // never add a source twice
                    // The data's percentage becomes a 0..1 chance: an entry ending ':1:3:25' gives
                    // 1 to 3 items at chance 0.25.
                    cd.m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_amountMin = int.Parse(p[1]), m_amountMax = int.Parse(p[2]), m_chance = float.Parse(p[3], System.Globalization.CultureInfo.InvariantCulture) / 100f, m_levelMultiplier = true });
                    added++;
                }
            }
            if (added > 0) s_modDropsAdded = true;
            Jotunn.Logger.LogInfo("Bestiary: added " + added + " creature-part drops.");
            // Saddles are linked after the part drops. The per-creature drop and loot rules run
            // last, so they see the finished drop lists.
            FefHippogriffMount.LinkSaddle();
            FefMount.LinkSaddles();
            foreach (var d in FefBestiaryData.All)
            {
                // Drop rules and loot rules are wrapped separately, so one failing doesn't stop
                // the other or the remaining creatures.
                try { FefCreatureDrops.Apply(d, PrefabManager.Instance.GetPrefab(d.PrefabName)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Creature drops: " + d.Id + ": " + e.Message); }
                try { FefLootRules.Fix(d, PrefabManager.Instance.GetPrefab(d.PrefabName)); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Loot rules: " + d.Id + ": " + e.Message); }
            }
        }

        // --- prefab tweaks ---
        internal static void Customize(GameObject prefab, FefMonsterDef d)
        {
            // A voice failure is logged and does not stop the rest of the customizing.
            try { FefCreatureVoice.Apply(prefab, d); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Creature voice: " + d.Id + ": " + e.Message); }
            var ch = prefab.GetComponent<Character>();
            // For a base that was a boss, its spawn, death and alert messages are blanked; the
            // boss flag itself is cleared further down.
            if (ch != null && ch.m_boss)
            {
                var bossAi = prefab.GetComponent<BaseAI>();
                if (bossAi != null) bossAi.m_spawnMessage = bossAi.m_deathMessage = bossAi.m_alertedMessage = "";
            }
            var mAi = prefab.GetComponent<MonsterAI>();
            // A sleeping base is woken only when its custom model is complete.
            if (mAi != null && mAi.m_sleeping && FefCreatureModels.IsComplete(d.Id)) mAi.m_sleeping = false;

            if (ch != null)
            {
                ch.m_name = "$" + d.Token;
                // Health is the definition's value times the multiplier, with two floors: 0.05 on
                // the multiplier and 1 on the result. With 300 and a multiplier of 0, the health
                // is 300 × 0.05 = 15.
                ch.m_health = Mathf.Max(1f, d.Health * Mathf.Max(0.05f, HealthMultiplier.Value));
                // SpeedMult scales the base's speeds first. A positive RunSpeed or WalkSpeed then
                // replaces the scaled value outright, and WalkSpeed sets both m_walkSpeed and
                // m_speed.
                ch.m_speed *= d.SpeedMult; ch.m_walkSpeed *= d.SpeedMult; ch.m_runSpeed *= d.SpeedMult;
                if (d.RunSpeed > 0) ch.m_runSpeed = d.RunSpeed;
                if (d.WalkSpeed > 0) { ch.m_walkSpeed = d.WalkSpeed; ch.m_speed = d.WalkSpeed; }
                ch.m_flySlowSpeed *= d.SpeedMult; ch.m_flyFastSpeed *= d.SpeedMult;
                ch.m_faction = d.Faction;
                ch.m_boss = false;                                     // no boss health bar
                // Clearing these keeps a kill from starting the base's boss event or setting its
                // defeat global key.
                ch.m_bossEvent = ""; ch.m_defeatSetGlobalKey = "";
                // The definition's Mods override only the damage types they name; every other type
                // keeps the base's value.
                ch.m_damageModifiers = ParseMods(ch.m_damageModifiers, d.Mods);
                if (d.Has(MonAb.Aura) && d.Get(MonAb.Aura).S == "fire")
                    ch.m_tolerateFire = true;   // a fire aura doesn't burn its own bearer
            }
            var baseAi = prefab.GetComponent<BaseAI>();
            if (baseAi != null)
            {
                // leveled vanilla creatures turn hostile when hit - bestiary creatures stay what they are
                baseAi.m_aggravatable = false;
                baseAi.m_passiveAggresive = false;
            }
            FefWaterOnly.Apply(prefab, d);
            FefSmallFlyers.Apply(prefab, d);
            var tm = prefab.GetComponent<Tameable>();
            // The Tameable component is kept only for ids that FefFlyingSteed or FefMount claim.
            if (tm != null && !FefFlyingSteed.KeepsTameable(d.Id) && !FefMount.KeepsTameable(d.Id))
                UnityEngine.Object.DestroyImmediate(tm);   // not tameable
            var pr = prefab.GetComponent<Procreation>();   // bestiary creatures don't breed in the wild
            if (pr != null) UnityEngine.Object.DestroyImmediate(pr);
            // The base's own x scale is the starting point for resizing.
            float baseSize = prefab.transform.localScale.x;
            // The Hippogriff gets a size correction from its mount helper; every other creature
            // starts with 1.
            float extra = d.Id == "Hippogriff" ? FefHippogriffMount.SizeFix(prefab) : 1f;
            bool giant = prefab.GetComponent<FefGiantLook>() != null;                       // the giant build brings its own size fix
            if (giant) extra = FefGiantBody.SizeFix(d);
            // The final scale is base × Scale × extra on every axis: base 1.2, Scale 2 and extra 1
            // give 2.4. A non-uniform base scale therefore becomes uniform.
            prefab.transform.localScale = Vector3.one * baseSize * d.Scale * extra;
            if (d.Sea && d.Scale > 1f)   // a big sea creature's alert range grows with it, up to its view range
            {
                var ai = prefab.GetComponent<MonsterAI>();
                // With alert range 10, Scale 3 and view range 25, the result is min(30, 25) = 25.
                if (ai != null) ai.m_alertRange = Mathf.Min(ai.m_alertRange * d.Scale, ai.m_viewRange);
            }
            // a purpose-built 3D body replaces the palette-swapped vanilla one
            bool built = !giant && FefCreatureModels.Apply(prefab, d.Id);
            if (built && d.Id == "Hippogriff") extra *= FefHippogriffMount.FitHips(prefab);
            // At most one body route applies: giant, purpose-built model or race-body rig. When
            // none of them applies, the vanilla body is tinted instead.
            bool raced = !giant && !built && FefCreatureRaceBody.Rig(prefab, d.RaceBody);
            if (raced)
            {
                var flew = FefWingedWalkers.Apply(prefab, d.Id);
                if (flew != "") Jotunn.Logger.LogInfo("creature flight " + d.Id + ": " + flew);
            }
            // Animation speed is changed only for race-body creatures, and only when it differs
            // from 1.
            if (raced && d.AnimSpeed != 1f) prefab.AddComponent<FefAnimSpeed>().Speed = d.AnimSpeed;
            if (giant) FefGiantBody.Rig(prefab, d);
            else if (!built && !raced) Tint(prefab, d);
            // These three calls run for every creature. Each is given the id, and any per-creature
            // behaviour is decided inside FefCreatureModels.
            FefCreatureModels.QuietHaze(prefab, d.Id);
            FefCreatureModels.GiveBite(prefab, d.Id);
            FefCreatureModels.QuietAttackGas(prefab, d.Id);
            if (!giant && !raced) // those bodies already carry their own wings and limbs - no primitive parts over them
                if (!built || !FefCreatureModels.IsComplete(d.Id)) FefCreatureParts.Apply(prefab, d.Id);  // a complete body stands alone
            FefLichModel.Rig(prefab, d.Id);
            // True only when a built model is also marked complete. It decides whether the Gryphon
            // steed rig adds its own wings and whether the hippogriff wing component is added.
            bool modelComplete = built && FefCreatureModels.IsComplete(d.Id);
            if (d.Id == "GryphonSteed") FefFlyingSteed.Rig(prefab, "Gryphon steed", !modelComplete);
            if (d.Id == "GryphonSteed" && modelComplete && prefab.GetComponent<FefHippogriffWings>() == null)
                prefab.AddComponent<FefHippogriffWings>();
            if (d.Id == "Hippogriff") FefHippogriffMount.Rig(prefab);
            FefMount.Rig(prefab, d);
            if (d.Id == "Mimic") FefMimic.Rig(prefab);
            // The weapon changes come after all the body work: melee-only filtering first, then
            // projectiles matched to the element.
            MeleeOnly(prefab, d.Id);
            MatchProjectiles(prefab, d);
            // Added last so that Of can find the definition id. BaseScale keeps the size without
            // d.Scale: base 1.2 with extra 1 stores 1.2.
            FefMonster fm = prefab.AddComponent<FefMonster>();
            fm.DefId = d.Id;
            fm.BaseScale = baseSize * extra;
        }

        /// <summary>The Tarrasque and the Wyvern don't fight at a distance: take their projectile weapons away.</summary>
        static void MeleeOnly(GameObject prefab, string id)
        {
            // the tarrasque and the wyvern fight in melee; every other creature keeps whatever projectile weapons its base brought
            if (id != "Tarrasque" && id != "Wyvern") return;
            // Only Humanoid bases carry weapon lists; any other base is left untouched.
            var h = prefab.GetComponent<Humanoid>(); if (h == null) return;
            int removed = 0;
            // A local predicate that counts what it filters out. An item counts as a projectile
            // weapon when its attack type is Projectile or TriggerProjectile, or when it names a
            // projectile prefab. Null entries are kept.
            bool projectile(GameObject g)
            {
                var atk = g != null ? g.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
                bool p = atk != null && (atk.m_attackType == Attack.AttackType.Projectile || atk.m_attackType == Attack.AttackType.TriggerProjectile || atk.m_attackProjectile != null);
                if (p) removed++;
                return p;
            }
            if (h.m_defaultItems != null) h.m_defaultItems = h.m_defaultItems.Where(g => !projectile(g)).ToArray();
            if (h.m_randomWeapon != null) h.m_randomWeapon = h.m_randomWeapon.Where(g => !projectile(g)).ToArray();
            // Each random set is filtered on its own, and null sets or null item lists are
            // skipped.
            if (h.m_randomSets != null)
                foreach (var set in h.m_randomSets) if (set?.m_items != null) set.m_items = set.m_items.Where(g => !projectile(g)).ToArray();
            // The logged count covers all three lists together.
            Jotunn.Logger.LogInfo("Bestiary: " + id + ": took out " + removed + " projectile attack item(s) (melee only)");
        }

        /// <summary>The projectile for an element, borrowed from a vanilla creature.</summary>
        private static GameObject ElementProjectile(string element)
        {
            // Poison has its own search. Fire borrows from Surtling and frost from Hatchling, and
            // any other element gets null.
            if (element == "poison") return PoisonProjectile();
            string donor = element == "fire" ? "Surtling" : element == "frost" ? "Hatchling" : null;
            if (donor == null) return null;
            var h = PrefabManager.Instance.GetPrefab(donor)?.GetComponent<Humanoid>(); if (h == null) return null;
            // Returns the first projectile found in the donor's default items, then its random
            // weapons; random sets are not searched here.
            foreach (var g in (h.m_defaultItems ?? new GameObject[0]).Concat(h.m_randomWeapon ?? new GameObject[0]))
            {
                var proj = g?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
                if (proj != null) return proj;
            }
            return null;
        }

        /// <summary>
        /// Cached result of PoisonProjectile; it stays null when every route failed.
        /// </summary>
        private static GameObject s_poisonProj;
        /// <summary>
        /// Set on the first call, so the search and any cloning happen once, and a failure is not
        /// retried.
        /// </summary>
        private static bool s_poisonTried;
        /// <summary>
        /// Describes where the poison projectile came from, as donor/item -&gt; projectile or as
        /// the recoloured frost projectile.
        /// </summary>
        public static string PoisonProjectileSource = "";
        /// <summary>
        /// The green used to recolour the frost projectile; its brightest channel is 0.85.
        /// </summary>
        public static readonly Color PoisonGreen = new Color(0.35f, 0.85f, 0.2f);

        /// <summary>A poison projectile, searched before made: 1) a poison projectile of the Greydwarf Shaman, 2) of the Queen Seeker, and only then a frost projectile recoloured green.</summary>
        public static GameObject PoisonProjectile()
        {
            if (s_poisonTried) return s_poisonProj;
            s_poisonTried = true;
            try
            {
                // 1 and 2: a vanilla poison projectile, if one of the donors carries it
                foreach (string donor in new[] { "Greydwarf_Shaman", "SeekerQueen" })
                {
                    // Donors that are missing or have no Humanoid are skipped.
                    var dh = PrefabManager.Instance.GetPrefab(donor)?.GetComponent<Humanoid>();
                    if (dh == null) continue;
                    foreach (var g in AllItems(dh))
                    {
                        var shared = g?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                        var proj = shared?.m_attack?.m_attackProjectile; if (proj == null) continue;
                        var s = proj.GetComponent<Projectile>(); if (s == null || s.m_spawnOnHit != null) continue;             // never a Seeker brood
                        if (s.m_randomSpawnOnHit != null && s.m_randomSpawnOnHit.Count > 0) continue;                          // ...nor Egg Pods
                        // Poison counts if either the item's damage or the projectile's own damage
                        // carries it.
                        bool poison = shared.m_damages.m_poison > 0f || s.m_damage.m_poison > 0f;
                        if (!poison) continue;
                        PoisonProjectileSource = donor + "/" + g.name + " -> " + proj.name;
                        return s_poisonProj = proj;
                    }
                }
                // 3: a frost projectile recoloured green
                var frost = ElementProjectile("frost");
                if (frost == null) return null;
                // The clone has a fixed name, and because this method runs once, it is created at
                // most once.
                var poisonP = PrefabManager.Instance.CreateClonedPrefab("FEF_PoisonSpit_projectile", frost);
                if (poisonP == null) return null;
                GreenUp(poisonP);
                PrefabManager.Instance.AddPrefab(new CustomPrefab(poisonP, false));
                PoisonProjectileSource = "recoloured " + frost.name;
                return s_poisonProj = poisonP;
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Bestiary: poison projectile failed: " + e.Message); return null; }
        }

        /// <summary>Every item a Humanoid may carry or wield.</summary>
        private static IEnumerable<GameObject> AllItems(Humanoid h)
        {
            // Lazily yields default items, then random weapons, then the items of every random
            // set. Null arrays give nothing, while null entries inside them are passed through.
            foreach (var g in h.m_defaultItems ?? new GameObject[0]) yield return g;
            foreach (var g in h.m_randomWeapon ?? new GameObject[0]) yield return g;
            if (h.m_randomSets != null) foreach (var set in h.m_randomSets)
                    if (set?.m_items != null) foreach (var g in set.m_items) yield return g;
        }

        /// <summary>Turn a projectile green in place: particles, materials and lights; its frost hit effects are switched off.</summary>
        private static void GreenUp(GameObject go)
        {
            // Keeps each colour's brightness but replaces its hue: the brightest channel, floored
            // at 0.35, scales PoisonGreen, and alpha is kept. A colour whose brightest channel is
            // 0.2 becomes (0.1225, 0.2975, 0.07).
            Color G(Color c)
            {
                float v = Mathf.Max(c.maxColorComponent, 0.35f);     // keep each particle's own lightness
                return new Color(PoisonGreen.r * v, PoisonGreen.g * v, PoisonGreen.b * v, c.a);
            }
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // ParticleSystem modules are structs that write through to their system, so
                // assigning to this copy changes the particles.
                var main = ps.main;
                var col = main.startColor;
                // A two-colour start colour keeps both ends, each turned green; any other mode
                // collapses to one green colour.
                main.startColor = col.mode == ParticleSystemGradientMode.TwoColors
                    ? new ParticleSystem.MinMaxGradient(G(col.colorMin), G(col.colorMax)) : new ParticleSystem.MinMaxGradient(G(col.color));
                var col2 = ps.colorOverLifetime;
                col2.enabled = false;                 // the fade colours would wash the green out as it flies
            }
            // each material gets one green copy, shared between the renderers that use it
            var mats = new Dictionary<Material, Material>();
            // Includes inactive children.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var shared = r.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    var src = shared[i]; if (src == null) continue;
                    // Only _Color, _TintColor and _EmissionColor are turned green, and only where
                    // the shader has them; textures stay untouched.
                    if (!mats.TryGetValue(src, out var m)) { m = new Material(src) { name = src.name + "_fefpoison" }; foreach (string prop in new[] { "_Color", "_TintColor", "_EmissionColor" }) if (m.HasProperty(prop)) m.SetColor(prop, G(m.GetColor(prop))); mats[src] = m; }
                    shared[i] = m;
                }
                // sharedMaterials returns a copy of the array, so the edited array must be written
                // back.
                r.sharedMaterials = shared;
            }
            // Every light, active or not, takes the pure PoisonGreen.
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = PoisonGreen;
            // the impact stops being a frost explosion
            if (go.GetComponent<Projectile>() is Projectile pr && pr.m_hitEffects?.m_effectPrefabs != null)
                foreach (var e in pr.m_hitEffects.m_effectPrefabs)
                    if (e?.m_prefab != null && (e.m_prefab.name.IndexOf("ice", StringComparison.OrdinalIgnoreCase) >= 0
                        || e.m_prefab.name.IndexOf("frost", StringComparison.OrdinalIgnoreCase) >= 0)) e.m_enabled = false;
        }

        /// <summary>
        /// Cloned weapon items keyed by the original item's name plus _FEF and the element. They
        /// are shared between creatures, so each variant is built once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_swapped = new Dictionary<string, GameObject>();
        /// <summary>
        /// One note per replaced slot, in the form 'id: item -&gt; projectile'.
        /// </summary>
        public static readonly List<string> ProjectileSwaps = new List<string>();
        /// <summary>
        /// An item already fits when it deals the wanted element, or when it deals no other
        /// elemental damage and fires no projectile. For fire: fire 10 fits; frost 10 doesn't;
        /// slash only, with a projectile, doesn't. Any element other than fire or poison is read as
        /// frost.
        /// </summary>
        private static bool ItemMatches(ItemDrop.ItemData.SharedData sh, string element)
        {
            var dmg = sh.m_damages;
            float wanted = element == "fire" ? dmg.m_fire : element == "poison" ? dmg.m_poison : dmg.m_frost;
            float elemental = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison - wanted;
            return wanted > 0 || (elemental <= 0 && sh.m_attack.m_attackProjectile == null);
        }

        private static void MatchProjectiles(GameObject prefab, FefMonsterDef d)
        {
            // Only fire, frost and poison creatures get their projectiles swapped; every other
            // creature keeps its base's weapons.
            if (d.Element != "fire" && d.Element != "frost" && d.Element != "poison") return;
            var h = prefab.GetComponent<Humanoid>(); if (h == null) return;
            var want = ElementProjectile(d.Element);
            // Works on a copy of the array and returns it, leaving the original untouched. Only
            // slots holding a projectile-firing item that doesn't already fit are replaced.
            GameObject[] Swap(GameObject[] arr)
            {
                if (arr == null) return null;
                var cp = (GameObject[])arr.Clone();
                for (int i = 0; i < cp.Length; i++)
                {
                    var drop = cp[i]?.GetComponent<ItemDrop>();
                    var sh = drop?.m_itemData?.m_shared;
                    if (sh?.m_attack?.m_attackProjectile == null) continue;
                    if (sh.m_attack.m_attackProjectile == want) continue;   // already the element's ball
                    if (ItemMatches(sh, d.Element)) continue;
                    if (drop.name.IndexOf("summon", StringComparison.OrdinalIgnoreCase) >= 0) continue; // Summon Egg Pod: keep its orbiting pod
                    var key = drop.name + "_FEF" + d.Element;
                    GameObject custom;
                    if (!s_swapped.TryGetValue(key, out custom))
                    {
                        // The clone's attack is pointed at the element's projectile, and the clone
                        // is registered with the ItemManager once per key.
                        custom = PrefabManager.Instance.CreateClonedPrefab(key, drop.gameObject);
                        custom.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile = want;
                        ItemManager.Instance.AddItem(new CustomItem(custom, false));
                        s_swapped[key] = custom;
                    }
                    ProjectileSwaps.Add(d.Id + ": " + drop.name + " -> " + want.name);
                    cp[i] = custom;
                }
                return cp;
            }
            // Swap is only invoked after this check, so the comparisons and the swap note never
            // meet a null projectile.
            if (want == null) return;
            // If one list throws, the lists already reassigned stay changed, the rest are left
            // alone, and the failure is logged.
            try
            {
                h.m_defaultItems = Swap(h.m_defaultItems);
                h.m_randomWeapon = Swap(h.m_randomWeapon);
                if (h.m_randomSets != null)
                    foreach (var set in h.m_randomSets) if (set != null) set.m_items = Swap(set.m_items);
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("Bestiary: projectile swap for " + d.Id + " failed: " + e.Message); }
        }

        /// <summary>Turn a creature's non-physical attack damage into its element.</summary>
        public static void ConvertElemental(HitData hit, string element)
        {
            // The damage value is edited as a copy and written back to the hit at the end.
            var dmg = hit.m_damage;
            // Spirit and physical damage are left as they are. With element 'frost', fire 5 and
            // poison 3 become frost 8; an unknown element falls back to fire.
            float other = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison;
            // A hit with no elemental damage has nothing to convert.
            if (other <= 0) return;
            dmg.m_fire = dmg.m_frost = dmg.m_lightning = dmg.m_poison = 0f;
            switch (element)
            {
                case "fire": dmg.m_fire = other; break;
                case "frost": dmg.m_frost = other; break;
                case "lightning": dmg.m_lightning = other; break;
                case "poison": dmg.m_poison = other; break;
                default: dmg.m_fire = other; break;
            }
            hit.m_damage = dmg;
        }

        /// <summary>"slash:Immune,fire:Resistant" -> mods merged over the prefab's own (the prefab's resistances then hold).</summary>
        public static HitData.DamageModifiers ParseMods(HitData.DamageModifiers mods, string spec)
        {
            if (string.IsNullOrEmpty(spec)) return mods;
            // A pair that doesn't split into exactly two parts, or whose modifier isn't a
            // DamageModifier name (case ignored), is skipped, and unknown type names fall through
            // the switch. 'physical' sets blunt, slash and pierce together. Later pairs overwrite
            // earlier ones, so 'physical:Resistant,slash:Weak' leaves slash Weak.
            foreach (var part in spec.Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !Enum.TryParse(kv[1].Trim(), true, out HitData.DamageModifier m)) continue;
                switch (kv[0].Trim().ToLowerInvariant())
                {
                    case "blunt": mods.m_blunt = m; break;
                    case "slash": mods.m_slash = m; break;
                    case "pierce": mods.m_pierce = m; break;
                    case "physical": mods.m_blunt = mods.m_slash = mods.m_pierce = m; break;
                    case "chop": mods.m_chop = m; break;
                    case "pickaxe": mods.m_pickaxe = m; break;
                    case "fire": mods.m_fire = m; break;
                    case "frost": mods.m_frost = m; break;
                    case "lightning": mods.m_lightning = m; break;
                    case "poison": mods.m_poison = m; break;
                    case "spirit": mods.m_spirit = m; break;
                }
            }
            return mods;
        }

        private static void Tint(GameObject prefab, FefMonsterDef d)
        {
            // Nothing is copied when the definition has no tint, full alpha, no recolour and no
            // emission.
            bool tinted = d.Tint != Color.white || d.Alpha < 1f || d.Recolor.a > 0f;
            bool emitting = d.Emission.maxColorComponent > 0.001f;
            if (!tinted && !emitting) return;
            // One tinted copy per source material, named after the creature id and shared across
            // renderers.
            var cache = new Dictionary<Material, Material>();
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle, trail and line renderers keep their own materials.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i]; if (m == null) continue;
                    if (!cache.TryGetValue(m, out var nm))
                    {
                        nm = new Material(m) { name = m.name + "_" + d.Id };
                        TintMaterial(nm, d);
                        cache[m] = nm;
                    }
                    mats[i] = nm; changed = true;
                }
                if (changed) r.sharedMaterials = mats;
            }
        }

        public static void TintMaterial(Material m, FefMonsterDef d)
        {
            if (m == null) return;
            // The recolour runs first, then _Color is multiplied: _Color (1, 0.8, 0.6, 1) with
            // Tint (0.5, 0.5, 1) and Alpha 0.5 gives (0.5, 0.4, 0.6, 0.5).
            FefRecolor.Apply(m, d);
            if ((d.Tint != Color.white || d.Alpha < 1f) && m.HasProperty("_Color"))
            {
                var c = m.GetColor("_Color");
                m.SetColor("_Color", new Color(c.r * d.Tint.r, c.g * d.Tint.g, c.b * d.Tint.b, c.a * d.Alpha));
            }
            if (d.Emission.maxColorComponent > 0.001f && m.HasProperty("_EmissionColor"))
            {
                // Standard-type shaders use the emission colour only when this keyword is on.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", d.Emission);
                if (m.HasProperty("_EmissionMap") && m.GetTexture("_EmissionMap") == null && m.mainTexture != null)
                    m.SetTexture("_EmissionMap", m.mainTexture);   // the glow follows the main texture
            }
        }

        // --- bookkeeping ---
        public static void OnKill(Player p, string prefab)
        {
            var d = ByPrefab(prefab);   // the killed clone is a different UnityEngine.Object than the registered prefab - find its definition by name
            // A kill of a non-bestiary creature, a null player or missing custom data changes
            // nothing.
            if (p == null || d == null || p.m_customData == null) return;
            // The tally grows on every kill; the known list, message and journal entry below
            // change only on the first kill.
            AddKill(p, d.Id);
            string keys;
            p.m_customData.TryGetValue(BestiaryKey, out keys);
            // The stored list is rebuilt as a set without empty entries, so rejoining it after an
            // add keeps one copy of each id.
            var set = new HashSet<string>((keys ?? "").Split(',').Where(s => s.Length > 0));
            if (set.Add(d.Id))
            {
                p.m_customData[BestiaryKey] = string.Join(",", set);
                // The count is known ids out of all defined creatures, e.g. 5/42.
                p.Message(MessageHud.MessageType.Center, FefLoc.L("Bestiary: " + d.Name + " (" + set.Count + "/" + FefBestiaryData.All.Count + ")"), 0, null);
                // the first kill of each creature goes into the journal
                FairyJournal.Log(p, "Slew my first " + d.Name);
            }
        }

        // --- kill registry: how many of each, kept in the player's custom data ---
        public const string KillsKey = "fef_bestiary_n";
        /// <summary>
        /// Rewrites the whole tally each time as 'id:n' pairs joined by commas. Custom data must be
        /// non-null, which OnKill checks before calling this.
        /// </summary>
        private static void AddKill(Player p, string id)
        {
            var counts = KillCounts(p);
            counts.TryGetValue(id, out int n); counts[id] = n + 1;
            p.m_customData[KillsKey] = string.Join(",", counts.Select(kv => kv.Key + ":" + kv.Value));
        }
        public static Dictionary<string, int> KillCounts(Player p)
        {
            var d = new Dictionary<string, int>();
            // A missing player, missing data or missing key gives an empty map.
            if (p?.m_customData == null || !p.m_customData.TryGetValue(KillsKey, out var s) || string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(','))
            {
                // Splitting at the last colon keeps an id that itself contains a colon. Entries
                // with no id or a non-numeric count are dropped, and a repeated id keeps its last
                // count.
                int i = part.LastIndexOf(':'); if (i <= 0) continue;
                if (int.TryParse(part.Substring(i + 1), out int n)) d[part.Substring(0, i)] = n;
            }
            return d;
        }
        /// <summary>Kills of one creature. Bestiaries recorded before the tally existed carry the sighting, not a count - never below one.</summary>
        public static int KillCount(Player p, string id)
        {
            KillCounts(p).TryGetValue(id ?? "", out int n);
            // An id in the known list with no tally counts as 1; otherwise the tally is returned,
            // which is 0 for creatures never killed.
            return n == 0 && Known(p, id) ? 1 : n;
        }
        public static int KnownCount(Player p)
        { string keys; if (p?.m_customData == null || !p.m_customData.TryGetValue(BestiaryKey, out keys)) return 0; return keys.Split(',').Count(s => s.Length > 0); }
        public static bool Known(Player p, string id)
        { string keys; return p?.m_customData != null && p.m_customData.TryGetValue(BestiaryKey, out keys) && keys.Split(',').Contains(id); }

        // --- multiplayer sync ---
        public const string RpcEffect = "FEF_MonEffect";   // (target peer, effect hash, DC int, source)
        public const string RpcCorrode = "FEF_MonCorrode"; // (target peer, fraction, weaponOnly)

        public static void RegisterRpcs()
        {
            // Returns early while ZRoutedRpc.instance is not set.
            if (ZRoutedRpc.instance == null) return;
            // An ArgumentException from a registration is swallowed, so calling this more than
            // once doesn't stop the remaining registrations.
            try { ZRoutedRpc.instance.Register<int, int, string>(RpcEffect, OnRpcEffect); } catch (ArgumentException) { }
            try { ZRoutedRpc.instance.Register<float, bool>(RpcCorrode, OnRpcCorrode); } catch (ArgumentException) { }
            FefBestiaryBatch.RegisterRpcs();
        }

        /// <summary>Apply an effect to a character wherever it is, valid on dedicated servers: deliver to the process that owns its ZDO.</summary>
        public static void SendEffect(Character target, string effectId, int dc, string source)
        {
            if (target == null || ZRoutedRpc.instance == null) return;
            // The effect travels as the hash from FefMonsterSE.Hash, and the receiver passes it
            // straight to AddStatusEffect.
            int hash = FefMonsterSE.Hash(effectId);
            // Order matters: the local player and characters owned by this process are handled
            // here, and only players owned elsewhere go over the RPC.
            if (target == Player.m_localPlayer) { ApplyEffectLocal(target, hash, dc, source); return; }
            var zn = target.m_nview;
            if (zn == null || !zn.IsValid()) return;
            if (zn.IsOwner()) { ApplyEffectLocal(target, hash, dc, source); return; }
            // The RPC names a peer, not a character. The receiving process applies the effect to
            // its own local player, so only a player target is routed this way; any other
            // character is handed to its SEMan, which forwards the effect to the owner.
            if (!(target is Player)) { ApplyEffectLocal(target, hash, dc, source); return; }
            // Routed to the peer that owns the ZDO, whose OnRpcEffect applies it to that peer's
            // local player. A null source is sent as an empty string.
            ZRoutedRpc.instance.InvokeRoutedRPC(zn.GetZDO().GetOwner(), RpcEffect, hash, dc, source ?? "");
        }
        private static void OnRpcEffect(long sender, int hash, int dc, string source)
        {
            // The sender is ignored; the target is implied by which peer receives the call.
            var p = Player.m_localPlayer; if (p != null) ApplyEffectLocal(p, hash, dc, source);
        }
        public static void ApplyEffectLocal(Character c, int hash, int dc, string source)
        {
            var se = c?.GetSEMan(); if (se == null) return;
            // The pending DC and source are set only around AddStatusEffect, so the effect can
            // read them while it is added. They are reset afterwards so later effects don't
            // inherit them.
            FefMonsterSE.PendingDC = dc; FefMonsterSE.PendingSource = source;
            se.AddStatusEffect(hash, true);
            FefMonsterSE.PendingDC = 0; FefMonsterSE.PendingSource = null;
        }

        public static void SendCorrode(Character target, float fraction, bool weaponOnly)
        {
            // Only players can corrode; any other character is ignored.
            var p = target as Player; if (p == null || ZRoutedRpc.instance == null) return;
            if (p == Player.m_localPlayer) { Corrode(p, fraction, weaponOnly); return; }
            var zn = p.m_nview; if (zn == null || !zn.IsValid()) return;
            // Mirrors SendEffect: the owner peer's local player is the one corroded.
            ZRoutedRpc.instance.InvokeRoutedRPC(zn.GetZDO().GetOwner(), RpcCorrode, fraction, weaponOnly);
        }
        private static void OnRpcCorrode(long sender, float fraction, bool weaponOnly)
        {
            var p = Player.m_localPlayer; if (p != null) Corrode(p, fraction, weaponOnly);
        }

        public static bool IsMetal(ItemDrop.ItemData it)
        {
            // Decided by the drop prefab's name; an item without one is never counted as metal.
            if (it == null || it.m_dropPrefab == null) return false;
            string n = it.m_dropPrefab.name;
            if (n.Contains("Carapace")) return false;      // Carapace is not metal
            // A substring match ignoring case, so any name containing 'Iron' counts.
            return Metals.Any(m => n.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        private static readonly string[] Metals = { "Bronze", "Iron", "Copper", "Silver", "Blackmetal", "Flametal", "Tin", "Steel", "Chain", "Carapace" };

        public static int Corrode(Player p, float fraction, bool weaponOnly)
        {
            if (p == null) return 0;
            int n = 0;
            // With weaponOnly, only the current weapon is checked, and that may be null; otherwise
            // every equipped item is checked.
            var items = weaponOnly ? new List<ItemDrop.ItemData> { p.GetCurrentWeapon() } : p.GetInventory().GetEquippedItems();
            foreach (var it in items)
            {
                if (it == null || !it.m_shared.m_useDurability || !IsMetal(it)) continue;
                // Loses a fraction of maximum durability but never drops below 0: with a maximum
                // of 200, a fraction of 0.25 removes 50.
                it.m_durability = Mathf.Max(0, it.m_durability - it.GetMaxDurability() * fraction);
                n++;
            }
            // One message per call, shown only when at least one metal item lost durability. The
            // return value is the number of items corroded.
            if (n > 0) p.Message(MessageHud.MessageType.Center, FefLoc.L(weaponOnly ? "Your weapon corrodes!" : "Your metal gear corrodes!"), 0, null);
            return n;
        }

        // --- project hook points ---
        public static float TypeDamage(HitData hit, string type)
        {
            // Type names are lower-case. Any other name reads as 0 here and is ignored by
            // SetTypeDamage.
            switch (type)
            {
                case "fire": return hit.m_damage.m_fire;
                case "frost": return hit.m_damage.m_frost;
                case "poison": return hit.m_damage.m_poison;
                case "lightning": return hit.m_damage.m_lightning;
                case "spirit": return hit.m_damage.m_spirit;
                case "slash": return hit.m_damage.m_slash;
                case "blunt": return hit.m_damage.m_blunt;
                case "pierce": return hit.m_damage.m_pierce;
            }
            return 0f;
        }
        public static void SetTypeDamage(HitData hit, string type, float v)
        {
            switch (type)
            {
                case "fire": hit.m_damage.m_fire = v; break;
                case "frost": hit.m_damage.m_frost = v; break;
                case "poison": hit.m_damage.m_poison = v; break;
                case "lightning": hit.m_damage.m_lightning = v; break;
                case "spirit": hit.m_damage.m_spirit = v; break;
                case "slash": hit.m_damage.m_slash = v; break;
                case "blunt": hit.m_damage.m_blunt = v; break;
                case "pierce": hit.m_damage.m_pierce = v; break;
            }
        }
        /// <summary>
        /// Read, add, write back; an unknown type stays unchanged.
        /// </summary>
        public static void AddTypeDamage(HitData hit, string type, float v) => SetTypeDamage(hit, type, TypeDamage(hit, type) + v);
        /// <summary>
        /// Level 1 or below gives 1, and each further level adds 0.5, so level 3 gives 2.
        /// </summary>
        public static float LevelFactor(Character c) => c == null ? 1f : 1f + 0.5f * (Mathf.Max(1, c.GetLevel()) - 1);

        /// <summary>Daylight at a position that is not up in a dungeon (dungeons sit above 3000 m).</summary>
        public static bool IsOutdoorDaylight(Vector3 pos)
        {
            // Combines the height check with the global daylight state; the position is not used
            // for anything else.
            return pos.y < 3000f && EnvMan.IsDaylight();
        }
        /// <summary>A standalone body for the viewer: the creature's base cloned and trimmed, with the same code-made parts the game gives its real instances. The caller owns the object.</summary>
        internal static GameObject CodeBuiltLook(FefMonsterDef d, Vector3 pos, Quaternion rot)
        {
            // The same base choice as registration: the first base that exists. With no base, the
            // result is null.
            string baseName = d.Bases.FirstOrDefault(b => PrefabManager.Instance.GetPrefab(b) != null);
            var donor = baseName != null ? PrefabManager.Instance.GetPrefab(baseName) : null;
            if (donor == null) return null;
            // the clone stays inside an inactive holder while it is trimmed, so its scripts don't wake up
            var holder = new GameObject("fef_codebuilt_holder"); holder.SetActive(false);
            var o = UnityEngine.Object.Instantiate(donor, holder.transform) as GameObject;
            o.name = d.PrefabName + "_codebuilt";
            // Tameable and Procreation are stripped, as on the registered clones.
            foreach (var c in o.GetComponents<Tameable>()) UnityEngine.Object.DestroyImmediate(c);
            foreach (var c in o.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(c);
            // Uses the donor's x scale times Scale, without the extra size fixes that Customize
            // applies.
            o.transform.localScale = Vector3.one * donor.transform.localScale.x * d.Scale;
            Tint(o, d);
            FefCreatureModels.QuietHaze(o, d.Id);
            FefCreatureParts.Apply(o, d.Id);          // still inside the holder
            // With worldPositionStays false the local transform is kept. Once out of the inactive
            // holder, the clone becomes active if its own flag is on.
            o.transform.SetParent(null, false);
            o.transform.SetPositionAndRotation(pos, rot);
            // Destroy is deferred to the end of the frame, and by then the holder is already
            // empty.
            UnityEngine.Object.Destroy(holder);
            return o;
        }
    }
}
