/*
 * Dresses each newly built Realm Forge place with cosmetic lights, particle effects and shop
 * markers, and shows a banner the first time the player arrives. A Harmony patch on BuildDetails
 * notes in its prefix whether the instance had no Details yet, and only then calls AfterDetails
 * once the details root exists. AfterDetails switches lamps off when Lit reports daytime, walks
 * the layout's structures for window lights and chimney smoke, and then adds shop emblems and mood
 * particles, each in its own try so a failure only logs a warning. All particles share one smoke
 * material that is looked up once from game fire prefabs, and without it no smoke or mood effect
 * is made. OnArrive keeps a per-player list of visited realm keys, calls the other arrival
 * handlers, and then shows the card if ambience is on and the realm is not flagged visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// Realm Forge places that feel like somewhere people live and work: warm windows and chimney
    /// smoke at dusk and night, mood effects that read on their own (mist on haunted steads, drifting
    /// ash at the Burned Village, fireflies at the idyll, flies at the plague steads), shop emblems
    /// beside each seller's stall, and a title card the first time you arrive. All cosmetic, all
    /// harmless, config-able.
    public static class FefRealmLife
    {
        /// <summary>
        /// Null until Init runs, and every check treats null as enabled, so effects stay on when
        /// Init has not been called.
        /// </summary>
        public static ConfigEntry<bool> Ambience;

        public static void Init(ConfigFile cfg)
        {
            // Defaults to on; the description text passes through FairyRacePlugin.AdminOnly.
            Ambience = cfg.Bind("3 Realm Forge", "LivingPlaces", true,
                FairyRacePlugin.AdminOnly("Realm Forge places: lamps lit only at dusk and night, lit windows and chimney smoke, mood effects (mist, ash, fireflies), shop emblems by sellers' doors, townsfolk who turn and greet you, and a title card the first time you arrive."));
        }

        /// <summary>
        /// Module ids that can get a window glow. Smoke also needs the id in Hearths, and because
        /// non-Homes structures are skipped first, a module counts only if it is in both sets.
        /// </summary>
        static readonly HashSet<string> Homes = new HashSet<string>
            { "house", "house_large", "tavern", "longhouse", "hall", "smithy", "keep", "temple", "chapel", "stable", "tower" };
        static readonly HashSet<string> Hearths = new HashSet<string>
            { "house", "house_large", "tavern", "longhouse", "hall", "smithy" };

        /// <summary>
        /// Treats missing realm or time data, deep anchor mode and Night as lit. Otherwise it
        /// matches words in the lowercased time id: "Late_Dusk" becomes "late_dusk", which contains
        /// "dusk" and so returns true, while "noon" returns false.
        /// </summary>
        public static bool Lit(Realm r)
        {
            if (r == null || r.Time == null) return true;
            if (r.AnchorMode == "deep" || r.Time.Night) return true;
            var id = (r.Time.Id ?? "").ToLowerInvariant();
            return id.Contains("dusk") || id.Contains("dawn") || id.Contains("night") || id.Contains("evening")
                || id.Contains("twilight") || id.Contains("midnight");
        }

        /// Lights go out outside night (street lamps; groundtorch bowls). Called from the build hook.
        public static void AfterDetails(FefRealmBuild.Instance inst, Transform parent)
        {
            // Only an explicit false turns the effects off.
            if (Ambience != null && !Ambience.Value) return;
            var r = inst.Realm;
            var lit = Lit(r);
            // The public counters describe only the latest build and are reset at the start of
            // each one.
            LastLampsOff = 0; LastSigns = 0; LastWindows = 0; LastSmoke = 0; LastMood = 0;
            // The lamp-off pass runs only in daylight and also visits inactive children.
            if (!lit)
                foreach (var t in parent.GetComponentsInChildren<Transform>(true))
                {
                    if (t == null) continue;
                    var nm = t.name;
                    // Names must match exactly, and only a Light on that same transform is
                    // disabled; it is counted only when one exists.
                    if (nm == "streetlamp" || nm == "lamp")
                    {
                        var lamp = t.GetComponent<Light>(); if (lamp != null) { lamp.enabled = false; LastLampsOff++; }
                    }
                    else if (nm.StartsWith("tpl_piece_groundtorch", StringComparison.Ordinal))
                    {
                        // A ground torch loses every particle object and light under it but counts
                        // as one lamp off.
                        foreach (var ps in t.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);
                        foreach (var ll in t.GetComponentsInChildren<Light>(true)) ll.enabled = false;
                        LastLampsOff++;
                    }
                }

            // Seeded by the realm seed and the "life" label. A value is drawn only for hearth
            // structures that reach the smoke step.
            var rng = new RealmRng(r.Seed, "life");
            foreach (var s in r.Layout.Structs)
            {
                // Ghost, field, tent and wagon structures never get glow or smoke.
                if (s.Ghost || s.Field || s.Tent || s.Wagon) continue;
                if (!Homes.Contains(s.Module)) continue;
                // Turns local offsets into the structure's facing, using the layout's negated Y
                // rotation.
                var rot = Quaternion.Euler(0f, -s.Rot, 0f);
                var local = new Vector3(s.X, 0f, s.Z);
                // Window glow for every lived-in house (not for the burnt-out ones or the deep realms).
                if (lit && !s.Burnt && LastWindows < 36 && r.AnchorMode != "deep")
                {
                    // Window lights sit 1.6 up at the structure centre. The counter is checked
                    // before each one, so a build has at most 36.
                    const float windowY = 1.6f;
                    var go = new GameObject("window_glow");
                    go.transform.SetParent(parent, false);
                    go.transform.position = inst.World(local.x, local.z, windowY);
                    var lg = go.AddComponent<Light>();
                    lg.type = LightType.Point; lg.color = new Color(1f, 0.66f, 0.32f);
                    // Range is 0.75 of the longer footprint side, clamped to 4..9. W 8 and D 6
                    // give 6, W 14 gives 10.5 and so 9, and W 4, D 3 give 3 and so 4.
                    lg.range = Mathf.Clamp(Math.Max(s.W, s.D) * 0.75f, 4f, 9f); lg.intensity = 0.9f;
                    lg.shadows = LightShadows.None;
                    LastWindows++;
                }
                // Chimney smoke from the hearth-side steads.
                if (Hearths.Contains(s.Module) && !s.Burnt && LastSmoke < 14)
                {
                    // A plain house needs a draw under 0.6; other hearth kinds need a draw under
                    // 1.0. The continue skips only this structure's smoke, which is the last step
                    // in the loop.
                    if (rng.F() >= (s.Module == "house" ? 0.6 : 1.0)) continue;
                    // The chimney spot is offset by 20% of the width and 22% of the depth from the
                    // centre, so W 10 and D 8 give (2, 0, 1.76) before rotation.
                    var off = local + rot * new Vector3(s.W * 0.2f, 0f, s.D * 0.22f);
                    // Height grows with the shorter side: W 10 and D 8 give 3.2 + 8 × 0.45 = 6.8.
                    float y = 3.2f + Math.Min(s.W, s.D) * 0.45f;
                    // Smoke returns false when no material exists, so only real emitters count
                    // toward the cap of 14.
                    if (Smoke(parent, inst.World(off.x, off.z, y), 0.6f, new Color(0.55f, 0.55f, 0.57f, 0.35f)))
                        LastSmoke++;
                }
            }
            // Logs only when the material lookup came back empty and no smoke was made.
            if (s_smokeMat == null && LastSmoke == 0) Jotunn.Logger.LogInfo("Realm Forge: no smoke material found (chimney smoke skipped)");
            // Signs run before Mood, and a throw in either one skips only that step.
            try { Signs(inst, parent); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: signs: " + e.Message); }
            try { Mood(inst, parent, rng); } catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: mood: " + e.Message); }
        }

        /// <summary>
        /// Read-only tallies of the last AfterDetails run.
        /// </summary>
        public static int LastSmoke, LastWindows, LastSigns, LastLampsOff, LastMood;

        /// <summary>
        /// Cached result of SmokeMat; it stays null when the search finds nothing.
        /// </summary>
        static Material s_smokeMat;
        /// <summary>
        /// Set before the search starts, so a failed lookup is never retried. This includes a call
        /// made while ZNetScene.instance is still null.
        /// </summary>
        static bool s_smokeLooked;

        /// A smoke material, found once in a fire prefab's particle renderer.
        static Material SmokeMat()
        {
            if (s_smokeLooked) return s_smokeMat;
            s_smokeLooked = true;
            if (ZNetScene.instance == null) return null;
            // Prefabs are tried in this order, and the first particle renderer whose object name
            // plus material name contains "smoke" supplies the material.
            foreach (var nm in new[] { "fire_pit", "hearth", "bonfire", "piece_brazierfloor01", "smelter", "charcoal_kiln", "piece_groundtorch_wood" })
            {
                var pf = ZNetScene.instance.GetPrefab(nm);
                if (pf == null) continue;
                foreach (var rr in pf.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var m = rr.sharedMaterial;
                    if (m == null) continue;
                    var key = (rr.gameObject.name + " " + m.name).ToLowerInvariant();
                    if (key.Contains("smoke")) { s_smokeMat = m; return m; }
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a stopped, cleared particle system at a world position under the parent, using
        /// the given material. Callers set its modules and then call Play.
        /// </summary>
        static ParticleSystem Particles(Transform parent, Vector3 at, Material mat, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Adding a ParticleSystem makes Unity add its ParticleSystemRenderer, which is why
            // GetComponent finds one here.
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            return ps;
        }

        /// <summary>
        /// Makes a looping smoke plume and returns false without creating anything when no smoke
        /// material is found. At 3 particles a second living 7 seconds, about 21 are alive at once,
        /// under the 40 cap.
        /// </summary>
        static bool Smoke(Transform parent, Vector3 at, float size, Color col)
        {
            var mat = SmokeMat(); if (mat == null) return false;
            var ps = Particles(parent, at, mat, "chimney_smoke");
            var main = ps.main;
            main.loop = true;
            main.startLifetime = 7f;
            main.startSpeed = 0.6f;
            main.startSize = new ParticleSystem.MinMaxCurve(size, size * 2.2f);
            main.startColor = col;
            main.maxParticles = 40;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A small negative gravity lets the smoke drift upward.
            main.gravityModifier = -0.04f;
            var em = ps.emission; em.rateOverTime = 3f;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone; sh.angle = 8f; sh.radius = 0.25f;
            // The cone points along +Z by default; a -90 degree X rotation aims it straight up.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            var so = ps.sizeOverLifetime; so.enabled = true;
            // Size scales from 0.6 to 2.4 times the start size over life, so with size 0.6 a
            // particle starting at 0.6 ends at 1.44.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.4f));
            var col2 = ps.colorOverLifetime; col2.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col2.color = grad;
            ps.Play();
            return true;
        }

        /// Mood effects that read as a feature: creeping mist on haunted steads, drifting ash at the
        /// Burned Village and sieges, firefly glitter at the idyll, flies on plague and famine steads.
        /// Cosmetic, looping.
        static void Mood(FefRealmBuild.Instance inst, Transform parent, RealmRng rng)
        {
            // Effects are chosen independently and can stack; a haunted Burned Village gets both
            // mist and ash. Emitter shapes are sized from half, which is 0.8 of the layout radius.
            var r = inst.Realm;
            var amb = r.Amb != null ? (r.Amb.Id ?? "") : "";
            var biome = r.Biome != null ? (r.Biome.Id ?? "") : "";
            // A site counts as the Burned Village by its id or by its "burnt" layout.
            var burnedVillage = r.Site != null && (r.Site.Id == "burnedvillage" || r.Site.Layout == "burnt");
            // For example, R 30 gives half 24, so the mist circle is scaled 48 across.
            var half = r.Layout.R * 0.8f;
            var mat = SmokeMat();
            // Without the shared smoke material no mood effect is made, and nothing is counted.
            if (mat == null) return;
            // Mist: low drifting veil across the stead on the haunted kinds.
            if (amb == "haunted" || amb == "omen" || amb == "mourning")
            {
                // A low veil 0.8 up at the centre: 10 a second for 12 seconds gives about 120
                // alive, under 140.
                var go = Particles(parent, inst.World(0, 0, 0.8f), mat, "mood_mist");
                var main = go.main;
                main.loop = true; main.startLifetime = 12f; main.startSpeed = 0.15f;
                main.startSize = new ParticleSystem.MinMaxCurve(6f, 11f);
                main.startColor = new Color(0.7f, 0.78f, 0.85f, 0.18f);
                main.maxParticles = 140; main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = go.emission; em.rateOverTime = 10f;
                var sh = go.shape; sh.shapeType = ParticleSystemShapeType.Circle;
                sh.scale = new Vector3(half * 2f, 0.5f, half * 2f);
                go.Play(); LastMood++;
            }
            // Ash: Burned Village everywhere, plus the siege kind.
            if (burnedVillage || amb == "siege")
            {
                // Ash starts 18 up and falls slowly under a small positive gravity; 40 a second
                // for 14 seconds gives about 560, under 600.
                var go = Particles(parent, inst.World(0, 0, 18f), mat, "mood_ash");
                var main = go.main;
                main.loop = true; main.startLifetime = 14f; main.startSpeed = 0.2f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
                main.startColor = new Color(0.3f, 0.3f, 0.3f, 0.9f);
                main.maxParticles = 600; main.gravityModifier = 0.02f;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = go.emission; em.rateOverTime = 40f;
                var sh = go.shape; sh.shapeType = ParticleSystemShapeType.Circle;
                sh.scale = new Vector3(half * 2f, 1f, half * 2f);
                go.Play(); LastMood++;
            }
            // Fireflies at the idyll and the feywild.
            if (biome == "feywild" || amb == "feytouched" || amb == "idyll" || amb == "festival")
            {
                var go = Particles(parent, inst.World(0, 0, 1.5f), mat, "mood_fireflies");
                var main = go.main;
                main.loop = true; main.startLifetime = 6f; main.startSpeed = 0.3f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                // Festival fireflies are warm orange; every other kind is yellow-green.
                main.startColor = amb == "festival" ? new Color(1f, 0.7f, 0.3f, 1f) : new Color(0.75f, 1f, 0.45f, 1f);
                main.maxParticles = 300;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = go.emission; em.rateOverTime = 30f;
                var sh = go.shape; sh.shapeType = ParticleSystemShapeType.Circle;
                sh.scale = new Vector3(half * 1.6f, 2.5f, half * 1.6f);
                // Noise makes the fireflies wander instead of moving in straight lines.
                var noise = go.noise; noise.enabled = true; noise.strength = 0.6f; noise.frequency = 0.4f;
                go.Play(); LastMood++;
            }
            // Plague and famine: swarming flies.
            if (amb == "plague" || amb == "famine")
            {
                // Flies live 3 seconds at 60 a second, so about 180 are alive. Their noise is
                // stronger and faster than the fireflies' to give a jittery swarm.
                var go = Particles(parent, inst.World(0, 0, 1f), mat, "mood_flies");
                var main = go.main;
                main.loop = true; main.startLifetime = 3f; main.startSpeed = 0.8f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.05f);
                main.startColor = new Color(0.1f, 0.1f, 0.08f, 1f);
                main.maxParticles = 300;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var em = go.emission; em.rateOverTime = 60f;
                var sh = go.shape; sh.shapeType = ParticleSystemShapeType.Circle;
                sh.scale = new Vector3(half * 1.4f, 1.5f, half * 1.4f);
                var noise = go.noise; noise.enabled = true; noise.strength = 1.5f; noise.frequency = 1.2f;
                go.Play(); LastMood++;
            }
        }

        /// Emblem beside each seller's stall: a marker pole with a larger instance of the
        /// role's item beside it.
        static void Signs(FefRealmBuild.Instance inst, Transform parent)
        {
            // Places at most one emblem per NPC station label, and only for roles FefShop.Sells
            // accepts.
            var r = inst.Realm;
            var done = new HashSet<string>();
            foreach (var n in r.Npcs ?? new List<RNpc>())
            {
                // The station is marked done before the seller check, so the first listed NPC at a
                // label decides whether that station gets an emblem.
                if (n == null || string.IsNullOrEmpty(n.At) || !done.Add(n.At)) continue;
                if (!FefShop.Sells(n.Role)) continue;
                var st = r.Layout.Structs.FirstOrDefault(x => x.Label == n.At && !x.Ghost);
                // Uses the first non-ghost structure with that label; tents, wagons and missing
                // structures are skipped.
                if (st == null || st.Tent || st.Wagon) continue;
                var icon = Emblem(n.Role);
                var t = FefRealmBuild.Tpl(icon);
                if (t == null) continue;
                var rot = Quaternion.Euler(0f, -st.Rot, 0f);
                // The stall's front-left corner is nudged 0.5 inward and 0.35 outward; W 6 and D 4
                // give local (-2.5, 0, -2.35) before rotation.
                var front = new Vector3(st.X, 0f, st.Z) + rot * new Vector3(-st.W / 2f + 0.5f, 0f, -st.D / 2f - 0.35f);
                // Marker pole.
                var pole = FefRealmBuild.Tpl("wood_pole", "wood_pole_log");
                // The pole is turned 90 degrees about Z. Its Y scale is 0.5 divided by
                // pole.B.size.y, floored at 0.3: a value of 2 gives 0.25, and 0.1 gives about
                // 1.67.
                if (pole != null)
                    FefRealmBuild.PlaceBase(pole, inst.World(front.x, front.z, 2.3f),
                        rot * Quaternion.Euler(0f, 0f, 90f), new Vector3(0.5f, 0.5f / Mathf.Max(0.3f, pole.B.size.y), 0.5f), parent);
                // The icon: the role's item, scaled up.
                var go = FefRealmBuild.PlaceBase(t, inst.World(front.x, front.z, 1.75f), rot * Quaternion.Euler(0f, 90f, 0f),
                    Vector3.one * 1.3f, parent);
                // The icon sits 1.75 up at 1.3 scale. LastSigns counts it even when no pole
                // template was found.
                go.name = "shop_emblem";
                LastSigns++;
            }
        }

        /// Primary-kind emblem per shop role.
        public static string Emblem(string role)
        {
            // Matching is exact after lowercasing, and null becomes "" and falls through to
            // "Coins". The first list that matches wins.
            role = (role ?? "").ToLowerInvariant();
            if (new[] { "smith", "master smith", "runesmith", "armourer", "blacksmith", "quartermaster", "master-at-arms" }.Contains(role)) return "SwordIron";
            if (new[] { "smelter", "assayer", "miner", "prospector", "foreman", "ore trader" }.Contains(role)) return "PickaxeIron";
            if (new[] { "fletcher", "hunter", "trapper", "old hunter", "archer captain", "tracker", "poacher", "master of the hunt", "bounty hunter", "scout" }.Contains(role)) return "Bow";
            if (role == "woodcutter") return "AxeBronze";
            if (new[] { "alewife", "brewer", "brewmaster", "mead-wife", "vintner", "sommelier", "rival brewer" }.Contains(role)) return "MeadTasty";
            if (new[] { "herbalist", "healer", "bog witch", "druid", "camp healer", "völva", "midwife", "shaman", "hermit", "monk", "lay brother", "hosteller monk" }.Contains(role)) return "MeadHealthMinor";
            // "Beekeeper" becomes "Honey"; cook, farmer and the rest of this list become "Bread".
            if (new[] { "cook", "gnome cook", "beekeeper", "farmer", "miller" }.Contains(role)) return role == "beekeeper" ? "Honey" : "Bread";
            if (new[] { "fishmonger", "fishwife" }.Contains(role)) return "FishingRod";
            if (new[] { "tanner" }.Contains(role)) return "LeatherScraps";
            if (new[] { "scribe", "inkmaker", "librarian" }.Contains(role)) return "Feathers";
            // Any role not listed, such as "jeweller", gets "Coins".
            return "Coins";
        }

        /// <summary>
        /// Site line of the last card shown, set even when the banner itself is skipped.
        /// </summary>
        public static string LastCard = "";

        /// Arrival record plus a card: called from the arrive path every time you step into a
        /// Realm Forge build.
        public static void OnArrive(FefRealmBuild.Instance inst, Player p)
        {
            // Runs on every arrival; the visit record and the other handlers ignore the Ambience
            // setting.
            if (inst == null || p == null) return;
            // The record of where you've been is always kept.
            var seen = (CD.Get(p, "fef_realms_seen", "") ?? "").Split(new[] { ',' }).Where(x => x.Length > 0).ToList();
            if (!seen.Contains(inst.Key))
            {
                seen.Add(inst.Key);
                // Only the newest 60 keys are kept, while the count keeps rising. On the 61st new
                // key the oldest key is dropped, and visiting that key again counts it a second
                // time.
                CD.Set(p, "fef_realms_seen", string.Join(",", seen.Skip(Math.Max(0, seen.Count - 60))));
                CD.Set(p, "fef_realms_count", (CD.GetInt(p, "fef_realms_count") + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            // Always-earned consequences first, before the flavour toggle.
            try { FefBackstory.OnArrive(inst, p); } catch { }
            // This handler and the ones around it each sit in their own empty catch, so one
            // failing handler never stops the rest.
            try { FefWorld2.OnArrive(inst, p); } catch { }
            try { FefLieutenant.OnArrive(inst, p); } catch { }
            try { FefDilemma.OnArrive(inst, p); } catch { }
            try { FefRealmMusic.OnArrive(inst, p); } catch { }
            try { FefRival.OnArrive(inst, p); } catch { }
            try { FefStronghold.OnArrive(inst, p); } catch { }
            try { FefV171Story.OnArrive(inst, p); } catch { }
            // Only the card depends on the config and on the "visited" flag.
            if (Ambience != null && !Ambience.Value) return;
            if (FefRealmPlus.Has(inst.Key, "visited")) return;
            var r = inst.Realm;
            // The site name falls back to its id. The mood comes from the ambience's First text
            // when present, otherwise from the time's Mood.
            var site = r.Site != null ? (r.Site.Name ?? r.Site.Id) : "";
            var mood = r.Amb != null && !string.IsNullOrEmpty(r.Amb.First) ? r.Amb.First : (r.Time != null ? r.Time.Mood : "");
            LastCard = r.Name + " / " + site;
            // Trim strips leading and trailing spaces and hyphens: an empty site with mood "Grim"
            // gives " - Grim", which becomes "Grim". The banner is not shown during self-tests.
            if (!FairySelfTest.Running) FefLegendaryHud.Banner(r.Name, (site + (string.IsNullOrEmpty(mood) ? "" : " - " + mood)).Trim(' ', '-'));
        }
    }

    /// <summary>
    /// Hooks the details build so life effects are added right after it.
    /// </summary>
    [HarmonyPatch(typeof(FefRealmBuild), "BuildDetails")]
    public static class FefRealmLife_Build_Patch
    {
        static void Prefix(FefRealmBuild.Instance inst, out bool __state)
        {
            // True only when a real instance had no Details before the build ran.
            __state = inst != null && inst.Details == null;
        }

        static void Postfix(FefRealmBuild.Instance inst, bool __state)
        {
            // Acts only when this call created Details, so rebuilding over existing details adds
            // nothing.
            if (!__state || inst == null || inst.Details == null) return;
            try { FefRealmLife.AfterDetails(inst, inst.Details.transform); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Realm Forge: life: " + e.Message); }
        }
    }
}
