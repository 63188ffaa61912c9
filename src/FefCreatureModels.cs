/*
 * Reskins creature prefabs with rigged models loaded from asset bundles, driven by a static table
 * of entries keyed by creature id. Apply looks up the entry and picks a bundle, either the entry's
 * own or the shared "fefcreatures" one. It then either moves the model's parts under the prefab's
 * Animator transform and gives that Animator the model's controller and avatar, or, for BaseRig
 * entries, rebinds the model's skinned meshes onto the prefab's existing bones through a fitted
 * similarity transform. Materials are rebuilt from a template taken from the prefab or a vanilla
 * donor, then adjusted by per-part tints and normal strengths that a text file can override while
 * the game runs. Helpers give creatures a cloned melee bite, silence particle haze and attack gas,
 * and re-swap models on prefabs and live characters when the shared bundle reloads; failures go to
 * Problems instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FairyRace
{
    /// <summary>
    /// Reskins creature prefabs with rigged models from asset bundles. The
    /// prefab keeps its gameplay rig - Animator, hitbox - and the model is
    /// placed under "Visual", its Animator driven by the model's controller.
    /// </summary>
    public static class FefCreatureModels
    {
        /// <summary>
        /// Target height in metres for the Basilisk entry; internal, so code outside this class can
        /// read the same value.
        /// </summary>
        internal const float BasiliskHeight = 1.25f;
        /// <summary>
        /// Base length that the wolf-like entries multiply by their own factor, e.g. Worg gets 2.57
        /// × 1.3 = 3.341 m and BlinkDog 2.57 × 0.85 ≈ 2.18 m.
        /// </summary>
        const float WolfFamilyLength = 2.57f;

        /// <summary>
        /// Cached shared "fefcreatures" bundle, filled by Bundle() and DevReapply; null until a
        /// load succeeds. Rebuild also falls back to it for materials and atlas textures.
        /// </summary>
        static AssetBundle s_bundle;
        /// <summary>
        /// Set by the first Bundle() call, so the reload hook is registered and a load failure is
        /// reported only once.
        /// </summary>
        static bool s_tried;
        /// <summary>
        /// Number of pixels the most recent EyeMask call kept as glowing; a cached mask leaves it
        /// unchanged.
        /// </summary>
        public static int LastEyePixels;
        /// <summary>
        /// Summary of the latest successful ApplyOnBaseRig call; each success overwrites it.
        /// </summary>
        public static string BaseRigInfo = "";

        /// <summary>
        /// Ids reskinned successfully by either apply path. Nothing here clears it, so applying the
        /// same id twice lists it twice.
        /// </summary>
        public static readonly List<string> Applied = new List<string>();
        /// <summary>
        /// Readable failure notes from every path, appended and never cleared here; DevReapply
        /// quotes the last three of them.
        /// </summary>
        public static readonly List<string> Problems = new List<string>();
        /// <summary>
        /// Silenced weapon clones keyed by item name + "_FEFQuiet" + creature id, so each creature
        /// gets its own clone, created and registered with ItemManager once.
        /// </summary>
        static readonly Dictionary<string, GameObject> s_quietItems = new Dictionary<string, GameObject>();
        /// <summary>
        /// Silenced spawn and projectile clones keyed by source name + "_FEFQuiet" only, so
        /// creatures with the same source share one clone.
        /// </summary>
        static readonly Dictionary<string, GameObject> s_quietSpawns = new Dictionary<string, GameObject>();
        /// <summary>
        /// Per creature id, "material name / shader name" of the template Apply chose, or "none"
        /// when no template was found.
        /// </summary>
        public static readonly Dictionary<string, string> TemplateInfo = new Dictionary<string, string>();
        /// <summary>
        /// Recoloured textures keyed by "textureName:mode"; DevReapply empties it so a reloaded
        /// atlas is recoloured again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> s_recolored = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Eye masks keyed by the source texture object; an entry whose mask has been destroyed is
        /// rebuilt.
        /// </summary>
        static readonly Dictionary<Texture, Texture2D> s_eyeMask = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Per model name, the shader name and the properties MatteAll cleared.
        /// </summary>
        public static readonly Dictionary<string, string> MatteInfo = new Dictionary<string, string>();
        /// <summary>
        /// Overrides parsed from the part-tint file, keyed by model name, ignoring case; OverrideOf
        /// replaces the whole dictionary whenever the file's write time changes.
        /// </summary>
        static Dictionary<string, PartOverride> s_partOv = new Dictionary<string, PartOverride>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File write time when s_partOv was last parsed; MinValue means no file was seen.
        /// DevReapply resets it so an existing file is read again on the next lookup.
        /// </summary>
        static DateTime s_partOvStamp = DateTime.MinValue;
        /// <summary>
        /// Entries taken out of Map by SwitchEntry, kept so switching back on restores the same
        /// settings.
        /// </summary>
        static readonly Dictionary<string, Entry> s_switchedOff = new Dictionary<string, Entry>();
        /// <summary>
        /// Entries taken out of Map by SwitchModelEntry; a separate store from s_switchedOff, so
        /// neither switch restores an entry the other removed.
        /// </summary>
        static readonly Dictionary<string, Entry> s_basiliskOff = new Dictionary<string, Entry>();
        /// <summary>
        /// The six ids whose entries ModelsRouted writes into Map.
        /// </summary>
        public static readonly string[] RoutedIds = { "Wyvern", "Manticore", "Chimera", "Hydra", "PurpleWorm", "Cockatrice" };

        /// <summary>
        /// Creature id to the model that reskins it, with its bundle override,
        /// target height and material settings.
        /// </summary>
        static readonly Dictionary<string, Entry> Map = WithBatches(new Dictionary<string, Entry>
        {
            { "Owlbear",          new Entry { Model = "OwlbearTripo",     Bundle = "fefbody_owlbear",   Complete = true, KeepNormal = true, PlainMaterial = true, Height = 2.4f, PoseHeight = true } },
            { "GiantSpider",      new Entry { Model = "Spider" } },
            { "PhaseSpider",      new Entry { Model = "Spider", Tint = new Color(0.75f, 0.8f, 1.35f) } },
            { "GiantFrog",        new Entry { Model = "GiantFrog", Bundle = "fefbody_giantfrog", Complete = true, KeepNormal = true, Height = 0.94f } },
            { "GiantPoisonousSnake", new Entry { Model = "Snake", HeightFactor = 0.45f } },
            { "Basilisk",          new Entry { Model = "BasiliskTripo", Bundle = "fefbody_basilisk", Complete = true, KeepNormal = true,
                                               Height = BasiliskHeight, EyeGlow = 1.3f } },
            { "Hippogriff",          new Entry { Model = "HippogriffTripo", Bundle = "fefbody_hippogriff", Complete = true, KeepNormal = true } },
            { "PolarBear",          new Entry { Model = "PolarBear", Complete = true, KeepNormal = true, Gloss = 0f, Height = 3.2f } },
            { "Unicorn",          new Entry { Model = "Unicorn", Complete = true, KeepNormal = true } },
            { "DireWolf",          new Entry { Model = "DireWolf", Complete = true, KeepNormal = true, Height = 3.084f } },
            { "WinterWolf",          new Entry { Model = "WinterWolf", Complete = true, KeepNormal = true, Height = WolfFamilyLength * 1.35f } },
            { "HellHound",          new Entry { Model = "HellHound", Complete = true, KeepNormal = true, Height = 2.9555f } },
            { "Gorgon",          new Entry { Model = "Gorgon", Complete = true, KeepNormal = true, Height = 2.4f } },
            { "Worg",          new Entry { Model = "Worg", Complete = true, KeepNormal = true, Height = WolfFamilyLength * 1.3f } },
            { "BlinkDog",          new Entry { Model = "BlinkDog", Complete = true, KeepNormal = true, Height = WolfFamilyLength * 0.85f } },
            { "GiantBoar",          new Entry { Model = "GiantBoar", Complete = true, KeepNormal = true, Height = 2.6f } },
            { "GiantCrab",          new Entry { Model = "GiantCrab", Bundle = "fefbody_giantcrab", Complete = true, KeepNormal = true, Height = 1.3f } },
            { "RustMonster",          new Entry { Model = "RustMonster", Bundle = "fefbody_rustmonster", Complete = true, KeepNormal = true, Height = 1.5f } },
            { "Ankheg",          new Entry { Model = "Ankheg", Bundle = "fefbody_ankheg", Complete = true, KeepNormal = true, Height = 2.9f } },
            { "Behir",            new Entry { Model = "Behir", Bundle = "fefbody_behir", Complete = true, KeepNormal = true, Height = 9.3f,
                      CapsuleDir = 2, CapsuleLength = 9.2f, CapsuleRadius = 0.7f, CapsuleCentre = new Vector3(0f, 0.7f, 0.3f) } },
            { "Tarrasque",          new Entry { Model = "Tarrasque", Bundle = "fefbody_tarrasque", Complete = true, KeepNormal = true, PlainMaterial = true, Height = 10.4f } },
            { "Couatl",          new Entry { Model = "Couatl", Bundle = "fefbody_couatl", Complete = true, KeepNormal = true, PlainMaterial = true, VisualToRoot = true, VisualLift = 0.12f, Height = 4f, BiteFrom = "Wolf", BiteRange = 3.2f } },
            { "Kraken",          new Entry { Model = "Kraken", Bundle = "fefbody_kraken", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 16f, Sink = 0.6f } },
            { "Remorhaz",          new Entry { Model = "Remorhaz", Bundle = "fefbody_remorhaz", Complete = true, KeepNormal = true, Height = 3f } },
            { "GibberingMouther",          new Entry { Model = "GibberingMouther", Bundle = "fefbody_mouther", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 1.4f } },
            { "WillOWisp",          new Entry { Model = "WillOWisp", Bundle = "fefbody_willowisp", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true,
                      Height = 0.5f,
                      Tint = new Color(0.92f, 0.98f, 1f), Glow = new Color(0.55f, 0.78f, 0.95f),
                      LightRange = 4.5f,
                      FlyMin = 1.2f, FlyMax = 1.8f } },
            { "Darkmantle",          new Entry { Model = "Darkmantle", Bundle = "fefbody_darkmantle", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 1.2f } },
            { "GrayOoze",          new Entry { Model = "GrayOoze", Bundle = "fefbody_grayooze", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 0.75f } },
            { "OchreJelly",          new Entry { Model = "OchreJelly", Bundle = "fefbody_ochrejelly", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 0.9f } },
            { "GelatinousCube",          new Entry { Model = "GelatinousCube", Bundle = "fefbody_gelatinouscube", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 1.68f } },
            { "Bulette",          new Entry { Model = "Bulette", Bundle = "fefbody_bulette", Complete = true, KeepNormal = true, Height = 4f } },
            { "Cloaker",          new Entry { Model = "Cloaker", Bundle = "fefbody_cloaker", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Height = 2.25f, BiteFrom = "Wolf", BiteRange = 3.2f } },
            { "SaberToothedTiger",          new Entry { Model = "SaberToothedTiger", Complete = true, KeepNormal = true, Height = WolfFamilyLength * 1.35f } },
            { "Stirge",          new Entry { Model = "Stirge", Bundle = "fefbody_stirge", Complete = true, KeepNormal = true, PlainMaterial = true, Height = 0.37f } },
            { "Pegasus",          new Entry { Model = "Pegasus", Complete = true, KeepNormal = true } },
            { "Gryphon",          new Entry { Model = "Gryphon", Bundle = "fefbody_gryphon", Complete = true, KeepNormal = true, Height = 2.8f } },
            { "GryphonSteed",     new Entry { Model = "Gryphon", Bundle = "fefbody_gryphon", Complete = true, KeepNormal = true, Height = 3.66f } },
            { "Roc",              new Entry { Model = "RocTripo", Bundle = "fefbody_roc", Complete = true, KeepNormal = true, Height = 5.5f,
                                              BiteFrom = "Volture", BiteRange = 4.6f, BiteHeight = 0.9f, BiteWidth = 0.6f } },
        });

        /// <summary>
        /// Spare models for creatures without an entry of their own; they are
        /// only applied through <see cref="ApplyCandidate" />.
        /// </summary>
        static readonly Dictionary<string, Entry> Candidates = new Dictionary<string, Entry>
        {
            { "Gryphon",      new Entry { Model = "Gryphon", Bundle = "fefbody_gryphon", Complete = true, KeepNormal = true, Height = 2.8f } },
            { "GryphonSteed", new Entry { Model = "Gryphon", Bundle = "fefbody_gryphon", Complete = true, KeepNormal = true, Height = 3.66f } },
            { "Harpy",        new Entry { Model = "Harpy", Complete = true, KeepNormal = true, Gloss = 0.1f,
                                          PartTints = "Harpy_LP=1.45,1.3,1.15;Wing=1,1,1;Tail=1.3,1.3,1.3;Claws=1,1,1;Hair=1.6,1.6,1.6",
                                          PartNormal = "Harpy_LP=1.5;Hair=1.5" } },
            { "Roc",          new Entry { Model = "Roc", Complete = true, KeepNormal = true,
                                          PartTints = "Wing=1.1,1.1,1.1;__Tail=1.4,1.3,1.2" } },
            { "Wight",        new Entry { Model = "Wight", Complete = true, KeepNormal = true,
                                          PartTints = "Wight=1.435,1.287,1.048", Gloss = 0.15f, PartNormal = "Wight=1.4" } },
        };

        /// <summary>
        /// First of the batches that WithBatches runs on the initial table; like the rest, it
        /// assigns by key, so it replaces any entry with the same id.
        /// </summary>
        static void ModelsB4(Dictionary<string, Entry> map)
        {
            // Gloss 0.1 is passed through EffGloss to Rebuild, which then sets _Glossiness to 0.1
            // and _Metallic to 0 on materials that have those properties.
            map["Plesiosaurus"] = new Entry { Model = "Plesiosaurus", Bundle = "fefbody_plesiosaurus", Complete = true, KeepNormal = true, Gloss = 0.1f, Height = 2.5f };
            // PlainMaterial makes Apply use VanillaCreatureMaterial as the template even when the
            // prefab has a usable material; NoHaze makes QuietHaze and QuietAttackGas act on this
            // creature.
            map["Merfolk"] = new Entry { Model = "MerfolkTripo", Bundle = "fefbody_merfolk", Complete = true, KeepNormal = true, PlainMaterial = true, NoHaze = true, Gloss = 0.3f, Height = 2f };
            map["GiantShark"] = new Entry { Model = "GiantShark", Bundle = "fefbody_giantshark", Complete = true, KeepNormal = true, Gloss = 0.1f, Height = 4.5f };
        }

        static void ModelsB5(Dictionary<string, Entry> map)
        {
            // Gloss 0 sets the template's _Glossiness to zero, unlike the default -1, which leaves
            // the template's value alone.
            map["Mammoth"] = new Entry { Model = "Mammoth", Complete = true, KeepNormal = true, Gloss = 0f, Height = 5.6f };
        }

        static void ModelsB6(Dictionary<string, Entry> map)
        {
            // Sink 0.8 makes Apply lower the model by 0.8 of its vertical extent, e.g. an 8 m
            // extent at prefab scale 1 moves the root down 6.4 units.
            map["Aboleth"] = new Entry { Model = "AbolethTripo", Bundle = "fefbody_aboleth", Complete = true, KeepNormal = true, PlainMaterial = true, Gloss = 0.1f, Height = 8f, Sink = 0.8f };
        }

        /// <summary>
        /// Builds a new ten-element array on each read.
        /// </summary>
        static string[] DragonColours => new[] { "Red", "Blue", "Green", "Black", "Brass", "Bronze", "Copper", "Gold", "Silver", "White" };

        /// <summary>
        /// Adds the dragon entries, all drawn from the "fefbody_dragon" bundle.
        /// </summary>
        static void ModelsDragon(Dictionary<string, Entry> map)
        {
            map["AdultRedDragon"] = new Entry { Model = "DragonOwn", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true };
            map["AdultBlueDragon"] = new Entry { Model = "DragonOwnBlue", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true };
            foreach (string colour in DragonColours)
            {
                // Red and Blue use the DragonOwn and DragonOwnBlue models; their Adult entries are
                // written just above, so here only the Ancient one is added.
                if (colour == "Red" || colour == "Blue")
                {
                    map["Ancient" + colour + "Dragon"] = new Entry { Model = colour == "Red" ? "DragonOwn" : "DragonOwnBlue", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true };
                    continue;
                }
                // The five metallic colours get gloss 0.45; the rest get -1, which leaves the
                // template gloss as it is.
                bool metallic = colour == "Brass" || colour == "Bronze" || colour == "Copper" || colour == "Gold" || colour == "Silver";
                // E.g. "Gold" adds AdultGoldDragon and AncientGoldDragon, both showing the model
                // DragonOwnGold.
                foreach (string age in new[] { "Adult", "Ancient" })
                    map[age + colour + "Dragon"] = new Entry { Model = "DragonOwn" + colour, Bundle = "fefbody_dragon", Complete = true, KeepNormal = true, Gloss = metallic ? 0.45f : -1f };
            }
            // VisualToRoot with lift 0.12 makes Apply set the root's world height to the prefab
            // origin's height plus 0.12.
            map["RedDragonWyrmling"] = new Entry { Model = "DragonOwn", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true, VisualToRoot = true, VisualLift = 0.12f };
            map["WhiteDragonWyrmling"] = new Entry { Model = "DragonOwnWhite", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true, VisualToRoot = true, VisualLift = 0.12f };
            // ColliderScale 0.4 shrinks the prefab capsule, FlyMin and FlyMax set the flying
            // altitude range on BaseAI, and BiteFrom lets GiveBite clone a Wolf melee attack with
            // range 0.7.
            map["Pseudodragon"] = new Entry { Model = "DragonOwnPseudo", Bundle = "fefbody_dragon", Complete = true, KeepNormal = true, VisualToRoot = true, VisualLift = 0.12f,
                                              Height = 0.8f, ColliderScale = 0.4f, FlyMin = 0.6f, FlyMax = 2.5f, BiteFrom = "Wolf", BiteRange = 0.7f };
        }

        /// <summary>
        /// Writes the six entries listed in RoutedIds into the map.
        /// </summary>
        static void ModelsRouted(Dictionary<string, Entry> map)
        {
            var routed = new Dictionary<string, Entry>
            {
                { "Wyvern",     new Entry { Model = "Wyvern", Bundle = "fefbody_wyvern", Complete = true, KeepNormal = true, Height = 2.9f } },
                { "Manticore",  new Entry { Model = "Manticore", Bundle = "fefbody_manticore", Complete = true, KeepNormal = true, Height = 2.4f } },
                { "Chimera",    new Entry { Model = "Chimera", Bundle = "fefbody_chimera", Complete = true, KeepNormal = true, Height = 2.6f } },
                { "Hydra",      new Entry { Model = "Hydra", Bundle = "fefbody_hydra", Complete = true, KeepNormal = true, Height = 5f } },
                { "PurpleWorm", new Entry { Model = "PurpleWorm", Bundle = "fefbody_purpleworm", Complete = true, KeepNormal = true, Gloss = 0.1f, DropToCapsule = true, Height = 5.85f } },
                { "Cockatrice", new Entry { Model = "Cockatrice", Bundle = "fefbody_cockatrice", Complete = true, KeepNormal = true, Height = 1f } },
            };
            // Plain assignment, so an existing entry with one of these ids is replaced.
            foreach (var kv in routed) map[kv.Key] = kv.Value;
        }

        static void ModelsGiantRat(Dictionary<string, Entry> map)
        {
            // Gives GiantRat its own bundle and a 1.4 m target height.
            map["GiantRat"] = new Entry { Model = "GiantRat", Bundle = "fefbody_giantrat", Complete = true, KeepNormal = true, Height = 1.4f };
        }

        static void ModelsSnake(Dictionary<string, Entry> map)
        {
            // Replaces the GiantPoisonousSnake entry from the initializer, so its HeightFactor
            // 0.45 and "Snake" model no longer apply; this entry scales by Height instead.
            map["GiantPoisonousSnake"] = new Entry { Model = "GiantSnake", Bundle = "fefbody_giantsnake", Complete = true, KeepNormal = true, PlainMaterial = true, Gloss = 0.15f, Height = 3f };
        }

        static void ModelsSpider(Dictionary<string, Entry> map)
        {
            // Replaces both spider entries from the initializer, so the "Spider" model and
            // PhaseSpider's Tint no longer apply. PoseHeight measures the skinned pose rather than
            // the mesh bounds.
            map["GiantSpider"] = new Entry { Model = "GiantSpider", Bundle = "fefbody_giantspider", Complete = true, KeepNormal = true, Gloss = 0f, PoseHeight = true, Height = 1.27f };
            map["PhaseSpider"] = new Entry { Model = "PhaseSpider", Bundle = "fefbody_giantspider", Complete = true, KeepNormal = true, Gloss = 0f, PoseHeight = true, Height = 1.27f };
        }

        /// <summary>
        /// Runs each batch on the table built by the initializer and returns that same dictionary
        /// instance as Map.
        /// </summary>
        static Dictionary<string, Entry> WithBatches(Dictionary<string, Entry> map)
        {
            // The order matters: a later batch overwrites ids set by an earlier one or by the
            // initializer.
            var batches = new Action<Dictionary<string, Entry>>[] { ModelsB4, ModelsB5, ModelsB6, ModelsDragon, ModelsRouted, ModelsGiantRat, ModelsSnake, ModelsSpider };
            foreach (var batch in batches) batch(map);
            return map;
        }

        /// <summary>
        /// Distinct model names across all entries, as a new set on each read.
        /// </summary>
        public static IEnumerable<string> Models => new HashSet<string>(Map.Values.Select(v => v.Model));
        public static bool Wants(string id) => Map.ContainsKey(id);
        /// <summary>
        /// False both for unknown ids and for entries without Complete.
        /// </summary>
        public static bool IsComplete(string id) => Map.TryGetValue(id, out var e) && e.Complete;
        /// <summary>
        /// Creature id paired with its model name, read live from Map, so switched-off entries are
        /// absent.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Uses => Map.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.Model));
        /// <summary>
        /// True only once some call has fetched the shared bundle successfully.
        /// </summary>
        public static bool BundleLoaded => s_bundle != null;
        /// <summary>
        /// Unlike BundleLoaded, this triggers the load, and on the first call the reload hook as
        /// well.
        /// </summary>
        public static AssetBundle LoadedBundle() => Bundle();
        public static bool IsHazeFree(string id) => Map.TryGetValue(id, out var e) && e.NoHaze;
        /// <summary>
        /// Returns 0 for unknown ids and for entries that leave Pitch unset.
        /// </summary>
        public static float PitchOf(string id) => Map.TryGetValue(id, out var e) ? e.Pitch : 0f;
        internal static float SinkOf(string id) => Map.TryGetValue(id, out var e) ? e.Sink : 0f;
        internal static float RowHeight(string id) => Map.TryGetValue(id, out var e) ? e.Height : 0f; // target height in metres (0 = none)

        /// <summary>
        /// Fetches and caches the shared bundle. The first call fetches it, registers DevReapply
        /// for reloads and reports a failure. Later calls take the fast path when the bundle is
        /// loaded, and otherwise fetch it again without reporting.
        /// </summary>
        static AssetBundle Bundle()
        {
            // Fast path after the first try; the result is still reassigned, so a reloaded bundle
            // replaces the cached one.
            if (s_tried && FefBundles.Loaded("fefcreatures")) return s_bundle = FefBundles.Get("fefcreatures");
            bool first = !s_tried;
            s_tried = true;
            s_bundle = FefBundles.Get("fefcreatures");
            // Registering here runs once, so reloads call DevReapply a single time.
            if (first) DevHook();
            // A recorded load error goes to Problems; without one, the bundle is just absent,
            // which is logged as information instead.
            if (s_bundle == null && first)
            {
                if (FefBundles.Error("fefcreatures") != null) Problems.Add("bundle: " + FefBundles.Error("fefcreatures"));
                else Jotunn.Logger.LogInfo("Bestiary models: fefcreatures bundle not embedded yet - creatures keep their reskin look.");
            }
            return s_bundle;
        }

        /// <summary>
        /// Reskins one prefab from its Map entry and returns whether it succeeded. Missing pieces
        /// return false with a note in Problems, and any exception inside the try is caught and
        /// recorded the same way. BaseRig entries branch off early; the rest replace the model
        /// under the Animator transform.
        /// </summary>
        public static bool Apply(GameObject prefab, string id)
        {
            if (!Map.TryGetValue(id, out Entry e)) return false;
            // The shared bundle is fetched even when the entry names its own, which keeps s_bundle
            // set for Rebuild's fallbacks.
            AssetBundle bundle = Bundle();
            // An entry's own bundle replaces the shared one; if it can't be found, the apply fails
            // instead of using the shared bundle.
            if (!string.IsNullOrEmpty(e.Bundle))
            {
                bundle = FefBundles.Get(e.Bundle);
                if (bundle == null) Problems.Add(id + ": bundle " + e.Bundle + " not found");
            }
            if (bundle == null) return false;
            try
            {
                // Model prefabs are looked up by the name "FEF_Model_" followed by the entry's
                // Model.
                GameObject model = bundle.LoadAsset<GameObject>("FEF_Model_" + e.Model);
                if (model == null) { Problems.Add(id + ": FEF_Model_" + e.Model + " not in bundle"); return false; }
                // BaseRig entries keep the prefab's skeleton and rebind the model onto it instead
                // of replacing the hierarchy.
                if (e.BaseRig) return ApplyOnBaseRig(prefab, id, e, bundle, model);

                // Find only searches direct children, so the Visual object must sit right under
                // the prefab root.
                Transform visual = prefab.transform.Find("Visual");
                if (visual == null) { Problems.Add(id + ": base has no Visual"); return false; }
                Animator anim = visual.GetComponent<Animator>();
                // The Animator may sit on Visual or deeper; its transform becomes the root that
                // receives the model's parts.
                if (anim == null) anim = visual.GetComponentInChildren<Animator>(true);
                Animator modelAnim = model.GetComponent<Animator>();
                // Both Animators are required: the model's controller and avatar are copied onto
                // the prefab's one below.
                if (anim == null || modelAnim == null) { Problems.Add(id + ": missing Animator"); return false; }
                Transform root = anim.transform;

                // Across the whole prefab, removes components whose type name starts with "Magica"
                // or equals "Tail", matching on the type name string only.
                foreach (Component comp in prefab.GetComponentsInChildren<Component>(true))
                    if (comp != null && (comp.GetType().Name.StartsWith("Magica") || comp.GetType().Name == "Tail"))
                        Object.DestroyImmediate(comp);

                // Measured before the old renderers are destroyed, so HeightFactor scaling can
                // compare the new model to the old look.
                float baseHeight = WorldHeight(visual.gameObject);
                Material template = null;
                int layer = root.gameObject.layer;
                // Picks the template material: the first renderer with a material is taken, but
                // the scan continues so a later SkinnedMeshRenderer can replace it, and stops at
                // the first skinned one. E.g. a MeshRenderer prop followed by the skinned body
                // yields the body's material and layer.
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r.sharedMaterial == null) continue;
                    // Once a template is set, only a skinned renderer can replace it.
                    if (template != null && !(r is SkinnedMeshRenderer)) continue;
                    template = r.sharedMaterial;
                    layer = r.gameObject.layer;
                    if (r is SkinnedMeshRenderer) break;
                }
                // PlainMaterial, no material, or a shader the current platform can't run all
                // switch to a donor material from a vanilla creature.
                if (e.PlainMaterial || template == null || template.shader == null || !template.shader.isSupported)
                    template = VanillaCreatureMaterial(ref layer);
                TemplateInfo[id] = template != null ? template.name + " / " + template.shader.name : "none";

                // LOD groups under Visual are removed because they reference renderers that are
                // about to be destroyed.
                foreach (LODGroup lod in visual.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);

                // Saves each transform name under Visual with its position in prefab space,
                // keeping the first of any duplicate names. After the swap, names the model lacks
                // are recreated as empty objects at those positions.
                var joints = new Dictionary<string, Vector3>();
                foreach (Transform t in visual.GetComponentsInChildren<Transform>(true))
                    if (t != visual && t != root && !joints.ContainsKey(t.name))
                        joints[t.name] = prefab.transform.InverseTransformPoint(t.position);

                // Everything to delete: each direct child of root, plus, when root sits below
                // Visual, renderers under Visual outside root's subtree.
                var old = new List<GameObject>();
                foreach (Transform t in root) old.Add(t.gameObject);
                if (root != visual)
                    foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true))
                        if (!r.transform.IsChildOf(root) && !root.IsChildOf(r.transform) && !(r is ParticleSystemRenderer))
                            old.Add(r.gameObject);
                // The null check skips entries already destroyed along with a parent destroyed
                // earlier in the list.
                foreach (GameObject go in old) if (go != null) Object.DestroyImmediate(go);

                // The model is instantiated, its top-level children are moved under root, and the
                // instance shell is destroyed, so the model's own root transform is dropped.
                GameObject inst = Object.Instantiate(model);
                LODGroup modelLod = inst.GetComponent<LODGroup>();
                // The LOD levels are read before the shell is destroyed; the renderers they list
                // are the moved children, so they stay valid.
                LOD[] lods = modelLod != null ? modelLod.GetLODs() : null;
                var parts = new List<Transform>();
                foreach (Transform t in inst.transform) parts.Add(t);
                // Root is reset to the entry's pitch and yaw, zero offset and unit scale, so the
                // height measured below is the model's unscaled size.
                root.localRotation = Quaternion.Euler(e.Pitch, e.Yaw, 0f);
                root.localPosition = Vector3.zero;
                root.localScale = Vector3.one;
                // Passing false keeps each part's local transform, so parts sit under root exactly
                // as they sat under the model root.
                foreach (Transform t in parts) t.SetParent(root, false);
                Object.DestroyImmediate(inst);
                // A group is rebuilt only when the model has more than one LOD level.
                if (lods != null && lods.Length > 1)
                {
                    LODGroup group = root.GetComponent<LODGroup>() ?? root.gameObject.AddComponent<LODGroup>();
                    group.SetLODs(lods);
                    group.RecalculateBounds();
                }

                // The prefab's Animator now plays the model's controller through the model's
                // avatar, binding to the newly parented bones.
                anim.runtimeAnimatorController = modelAnim.runtimeAnimatorController;
                anim.avatar = modelAnim.avatar;
                // Root motion is turned off, so animation clips can't move the creature; the
                // prefab stays where its movement code puts it.
                anim.applyRootMotion = false;
                // Offscreen, the Animator skips updating transforms.
                anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                // Every new object takes the layer of the renderer the template came from, or the
                // donor's layer.
                SetLayer(root.gameObject, layer);

                // main becomes the first skinned renderer, which is later given to LevelEffects.
                SkinnedMeshRenderer main = null;
                Material fallback = null;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (main == null && r is SkinnedMeshRenderer first) main = first;
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // A null slot is filled with the bundle's "<Model>_Mat", loaded at most
                        // once per call; if that is missing too, the slot stays null and Rebuild
                        // is left to resolve it.
                        if (mats[i] == null)
                        {
                            if (fallback == null) fallback = bundle.LoadAsset<Material>(e.Model + "_Mat");
                            if (fallback != null) mats[i] = fallback;
                            else Problems.Add(id + ": a renderer has no material and " + e.Model + "_Mat is not in the bundle");
                        }
                        // Each slot, including a still-null one, is rebuilt as a copy of the
                        // template carrying the model's texture and colour.
                        mats[i] = Rebuild(template, mats[i], e);
                        // Runs after Rebuild, which turns emission off. E.g. WillOWisp's Glow
                        // (0.55, 0.78, 0.95) has max 0.95 > 0.001, so emission is enabled with the
                        // main texture as emission map, making bright texels glow in that colour.
                        if (e.Glow.maxColorComponent > 0.001f && mats[i] != null && mats[i].HasProperty("_EmissionColor"))
                        {
                            mats[i].EnableKeyword("_EMISSION");
                            mats[i].SetColor("_EmissionColor", e.Glow);
                            if (mats[i].HasProperty("_EmissionMap") && mats[i].mainTexture != null)
                                mats[i].SetTexture("_EmissionMap", mats[i].mainTexture);
                        }
                    }
                    // Eye glow replaces any emission map with the green-pixel mask; e.g.
                    // Basilisk's 1.3 gives an emission colour of (1.3, 1.3, 1.3), so only the
                    // masked eye texels light up.
                    if (e.EyeGlow > 0f)
                    {
                        for (int i = 0; i < mats.Length; i++)
                        {
                            if (mats[i] == null || !mats[i].HasProperty("_EmissionColor") || mats[i].mainTexture == null) continue;
                            Texture2D mask = EyeMask(mats[i].mainTexture);
                            if (mask == null) continue;
                            mats[i].EnableKeyword("_EMISSION");
                            mats[i].SetTexture("_EmissionMap", mask);
                            mats[i].SetColor("_EmissionColor", Color.white * e.EyeGlow);
                        }
                    }
                    // Tints run after Rebuild because they multiply the colour Rebuild set.
                    ApplyPartTints(r, mats, e);
                    // Renderer.sharedMaterials returns a copy of the array, so the edited array
                    // has to be assigned back.
                    r.sharedMaterials = mats;
                    if (r is SkinnedMeshRenderer skin) skin.updateWhenOffscreen = false;
                }

                // PoseHeight entries measure the skinned vertices; a result of 0.01 m or less
                // falls back to the bounds measure.
                float modelHeight = e.PoseHeight ? PoseHeight(root.gameObject) : 0f;
                if (modelHeight <= 0.01f) modelHeight = WorldHeight(root.gameObject);
                // E.g. Owlbear has Height 2.4; a model measuring 1.2 gets scale 2. Without Height,
                // base 2 and model 1 with factor 1 also give 2. If either measure is 0.01 or less,
                // the scale stays 1.
                if (baseHeight > 0.01f && modelHeight > 0.01f)
                    root.localScale = Vector3.one * (e.Height > 0f ? e.Height / modelHeight : baseHeight / modelHeight * e.HeightFactor);

                // A light is added only when the entry has both glow and range, and only if root
                // doesn't already carry one by that name.
                if (e.Glow.maxColorComponent > 0.001f && e.LightRange > 0f && root.Find("fef_wisp_light") == null)
                {
                    var lightGo = new GameObject("fef_wisp_light");
                    lightGo.transform.SetParent(root, false);
                    // The 0.17 offset is in root's local units, so it scales with the model.
                    lightGo.transform.localPosition = new Vector3(0f, 0.17f, 0f);
                    Light light = lightGo.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(e.Glow.r, e.Glow.g, e.Glow.b);
                    light.intensity = 0.8f;
                    light.range = e.LightRange;
                    light.shadows = LightShadows.None;
                    // The flicker component gets the light plus a base of 0.8, matching the
                    // intensity set above, and a flicker of 0.25.
                    FefFxLight fxLight = lightGo.AddComponent<FefFxLight>();
                    fxLight.L = light;
                    fxLight.Base = 0.8f;
                    fxLight.Flicker = 0.25f;
                }

                // FlyMax is raised to FlyMin when lower, and the absolute minimum altitude is
                // cleared; e.g. Pseudodragon flies between 0.6 and 2.5.
                if (e.FlyMin > 0f)
                {
                    BaseAI ai = prefab.GetComponent<BaseAI>();
                    if (ai != null)
                    {
                        ai.m_flyAltitudeMin = e.FlyMin;
                        ai.m_flyAltitudeMax = Mathf.Max(e.FlyMax, e.FlyMin);
                        ai.m_flyAbsMinAltitude = 0f;
                        ai.m_randomFly = false;
                    }
                }
                // Shrinks the existing capsule; height is kept at least the new diameter. E.g.
                // radius 0.5, height 1.2 and scale 0.4 give radius 0.2 and height max(0.48, 0.4) =
                // 0.48.
                if (e.ColliderScale > 0f)
                {
                    CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
                    if (cap != null)
                    {
                        cap.radius *= e.ColliderScale;
                        cap.height = Mathf.Max(cap.height * e.ColliderScale, cap.radius * 2f);
                        cap.center *= e.ColliderScale;
                    }
                }
                // Sets an exact capsule in world metres by dividing by the prefab's x scale.
                // Direction 2 is the Z axis, so Behir gets a 9.2 m body along its length. E.g. at
                // prefab scale 2, radius 0.7 becomes 0.35 locally.
                if (e.CapsuleDir >= 0)
                {
                    CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
                    if (cap != null)
                    {
                        float s = Mathf.Max(0.01f, prefab.transform.lossyScale.x);
                        cap.direction = e.CapsuleDir;
                        cap.radius = e.CapsuleRadius / s;
                        cap.height = Mathf.Max(e.CapsuleLength / s, cap.radius * 2f);
                        cap.center = e.CapsuleCentre / s;
                    }
                }
                // Only the world y changes: root is put VisualLift above the prefab origin,
                // keeping its x and z.
                if (e.VisualToRoot)
                    root.position = new Vector3(root.position.x, prefab.transform.position.y + e.VisualLift, root.position.z);
                // The capsule bottom is center.y - max(height/2, radius); e.g. center 1 and height
                // 4 give -1, so root moves to local y -1. A bottom at -0.05 or higher leaves root
                // alone.
                if (e.DropToCapsule)
                {
                    CapsuleCollider cap = prefab.GetComponent<CapsuleCollider>();
                    float bottom = cap != null ? cap.center.y - Mathf.Max(cap.height * 0.5f, cap.radius) : 0f;
                    if (bottom < -0.05f) root.localPosition = new Vector3(0f, bottom, 0f);
                }
                // Lowers root by Sink times the world vertical extent, divided by the prefab's y
                // scale to get local units; e.g. Kraken's 0.6 with a 16 m extent at scale 1 moves
                // it down 9.6.
                if (e.Sink > 0f)
                {
                    float extent = YExtent(root.gameObject);
                    float sy = Mathf.Max(0.01f, prefab.transform.lossyScale.y);
                    if (extent > 0.01f) root.localPosition = new Vector3(0f, root.localPosition.y - e.Sink * extent / sy, 0f);
                }

                // Names in the new hierarchy; a saved joint whose name already exists there gets
                // no placeholder.
                var names = new HashSet<string>(root.GetComponentsInChildren<Transform>(true).Select(t => t.name));
                // Container for the placeholder joints; SwapModel keeps a child with this name
                // when it swaps models.
                Transform jointRoot = new GameObject("fef_joints").transform;
                jointRoot.SetParent(root, false);
                foreach (var kv in joints)
                {
                    if (names.Contains(kv.Key)) continue;
                    Transform joint = new GameObject(kv.Key).transform;
                    joint.SetParent(jointRoot, false);
                    // Each placeholder returns to the spot its namesake held in prefab space
                    // before the swap.
                    joint.position = prefab.transform.TransformPoint(kv.Value);
                }

                // Wing and flight helpers report what they did as text; empty text means nothing
                // to log.
                string wings = FefCreatureWings.Attach(root.gameObject, prefab.GetComponent<Character>(), root.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                if (wings != "") Jotunn.Logger.LogInfo("creature wings " + id + ": " + wings);
                string flight = FefWingedWalkers.Apply(prefab, id);
                if (flight != "") Jotunn.Logger.LogInfo("creature flight " + id + ": " + flight);

                // Any existing animation event receiver on root is replaced by a fresh one.
                CharacterAnimEvent animEvent = root.GetComponent<CharacterAnimEvent>();
                if (animEvent != null) Object.DestroyImmediate(animEvent);
                root.gameObject.AddComponent<CharacterAnimEvent>();

                // The new main renderer is handed over and the level setups are emptied, so no
                // per-level setup applies to the new model.
                LevelEffects levels = prefab.GetComponent<LevelEffects>();
                if (levels != null)
                {
                    levels.m_mainRender = main;
                    levels.m_levelSetups = new List<LevelEffects.LevelSetup>();
                }
                // Every FootStep component on the prefab is removed.
                foreach (FootStep step in prefab.GetComponentsInChildren<FootStep>(true)) Object.DestroyImmediate(step);

                // Death effects whose prefab carries a Ragdoll are turned off.
                Character character = prefab.GetComponent<Character>();
                if (character != null && character.m_deathEffects?.m_effectPrefabs != null)
                    foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                        if (effect?.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                            effect.m_enabled = false;
                // When FefCorpse.Rig succeeds, the corpse death effects are set to scale with the
                // creature.
                if (FefCorpse.Rig(prefab, id, visual))
                    foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                        if (effect?.m_prefab != null && effect.m_prefab.GetComponent<FefCorpse>() != null)
                        {
                            effect.m_scale = true;
                            effect.m_inheritParentScale = true;
                        }

                // HornLong from 0 to 1 sets the "HornLong" blend shape on each skinned renderer
                // that has it, e.g. 0.5 gives weight 50; the default -1 leaves the shapes alone.
                if (e.HornLong >= 0f)
                    foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        int shape = smr.sharedMesh != null ? smr.sharedMesh.GetBlendShapeIndex("HornLong") : -1;
                        if (shape >= 0) smr.SetBlendShapeWeight(shape, e.HornLong * 100f);
                    }

                (prefab.GetComponent<FefRealModel>() ?? prefab.AddComponent<FefRealModel>()).Model = e.Model;
                // Reached only when every step above ran without an exception.
                Applied.Add(id);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception stops the apply part-way; it is recorded and false is returned,
                // and the prefab keeps whatever changes were already made.
                Problems.Add(id + ": " + ex.GetType().Name + " " + ex.Message);
                Jotunn.Logger.LogWarning("Bestiary models: " + id + " failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Keeps the prefab's bones and animation, and binds the model's skinned meshes to them. It
        /// reconstructs each base bone's world bind matrix and fits the model's bones onto them by
        /// shared names. Each model bone slot is then pointed at a live base bone, at a bone made
        /// earlier, or at a new bone. Old renderers are then removed and the materials rebuilt.
        /// </summary>
        static bool ApplyOnBaseRig(GameObject prefab, string id, Entry e, AssetBundle bundle, GameObject model)
        {
            Transform visual = prefab.transform.Find("Visual");
            if (visual == null) { Problems.Add(id + ": base has no Visual"); return false; }
            Animator anim = visual.GetComponent<Animator>() ?? visual.GetComponentInChildren<Animator>(true);
            if (anim == null) { Problems.Add(id + ": base has no Animator"); return false; }
            Transform root = anim.transform;
            // Only skinned renderers with a mesh count; the one with the most bones is the body,
            // whose root bone and bounds the new skins use.
            List<SkinnedMeshRenderer> baseSkins = root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null).ToList();
            SkinnedMeshRenderer body = baseSkins.OrderByDescending(r => r.bones.Length).FirstOrDefault();
            if (body == null) { Problems.Add(id + ": base has no skinned body"); return false; }

            // bindW maps a bone name to that bone's world matrix at bind time: renderer
            // local-to-world times the inverse bindpose. The first skin that lists a name sets it.
            var bindW = new Dictionary<string, Matrix4x4>();
            foreach (SkinnedMeshRenderer baseSkin in baseSkins)
            {
                Matrix4x4[] bp = baseSkin.sharedMesh.bindposes;
                for (int i = 0; i < baseSkin.bones.Length && i < bp.Length; i++)
                    if (baseSkin.bones[i] != null && !bindW.ContainsKey(baseSkin.bones[i].name))
                        bindW[baseSkin.bones[i].name] = baseSkin.transform.localToWorldMatrix * bp[i].inverse;
            }
            // live maps each name to the first transform with that name under root; MakeBone adds
            // the bones it creates.
            Dictionary<string, Transform> live = root.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());

            // The body's material is the template unless PlainMaterial or an unusable shader
            // switches to the vanilla donor.
            Material template = body.sharedMaterial;
            int layer = body.gameObject.layer;
            if (e.PlainMaterial || template == null || template.shader == null || !template.shader.isSupported)
                template = VanillaCreatureMaterial(ref layer);
            TemplateInfo[id] = template != null ? template.name + " / " + template.shader.name : "none";

            // Instantiated under root, keeping its local transform, so its bones have world
            // positions to compare against.
            GameObject inst = Object.Instantiate(model, root, false);
            inst.name = "fef_baserig_" + e.Model;
            Dictionary<string, Transform> imported = inst.GetComponentsInChildren<Transform>(true).GroupBy(t => t.name).ToDictionary(g => g.Key, g => g.First());
            // Shared bone names are those in both rigs with bind data; transforms that carry a
            // renderer are left out.
            List<string> shared = imported.Keys.Where(n => bindW.ContainsKey(n) && imported[n].GetComponent<Renderer>() == null).ToList();
            // With fewer than four shared bones, no fit is attempted; the instance is destroyed
            // and the apply fails.
            if (shared.Count < 4)
            {
                Problems.Add(id + ": the model's rig shares " + shared.Count + " bones with the base");
                Object.DestroyImmediate(inst);
                return false;
            }
            // fit maps the model's current world bone positions onto the base's bind positions;
            // scale and rms are only reported in BaseRigInfo.
            Matrix4x4 fit = Similarity(shared.Select(n => imported[n].position).ToList(),
                                       shared.Select(n => (Vector3)bindW[n].GetColumn(3)).ToList(), out float scale, out float rms);

            int matched = 0, made = 0;
            List<SkinnedMeshRenderer> skins = inst.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.sharedMesh != null).ToList();
            var moved = new List<Transform>();
            var madeBones = new HashSet<Transform>();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                Transform[] src = skin.bones;
                var bones = new Transform[src.Length];
                var binds = new Matrix4x4[src.Length];
                // Maps mesh-local vertices into the base rig's bind-time world space.
                Matrix4x4 toBase = fit * skin.transform.localToWorldMatrix;
                for (int i = 0; i < src.Length; i++)
                {
                    // Empty bone slots bind to the body's root bone with an identity bindpose.
                    if (src[i] == null)
                    {
                        bones[i] = body.rootBone;
                        binds[i] = Matrix4x4.identity;
                        continue;
                    }
                    string boneName = src[i].name;
                    // A bone in both rigs: the new bindpose is inverse(base bind world) × toBase,
                    // so a vertex lands in that base bone's bind space and follows it when it
                    // animates.
                    if (live.TryGetValue(boneName, out Transform liveBone) && bindW.ContainsKey(boneName))
                    {
                        bones[i] = liveBone;
                        binds[i] = bindW[boneName].inverse * toBase;
                        matched++;
                    }
                    else if (liveBone != null && madeBones.Contains(liveBone))
                    {
                        bones[i] = liveBone;
                        binds[i] = liveBone.localToWorldMatrix.inverse * toBase;
                    }
                    else
                    {
                        // Bones with no counterpart are created and added to live inside MakeBone,
                        // so later skins and child bones find them.
                        Transform newBone = MakeBone(src[i], live, fit, root);
                        madeBones.Add(newBone);
                        bones[i] = newBone;
                        binds[i] = newBone.localToWorldMatrix.inverse * toBase;
                        made++;
                    }
                }
                // The mesh is copied first, so the bundle's mesh asset keeps its original
                // bindposes.
                Mesh mesh = Object.Instantiate(skin.sharedMesh);
                mesh.name = skin.sharedMesh.name;
                mesh.bindposes = binds;
                skin.sharedMesh = mesh;
                skin.bones = bones;
                skin.rootBone = body.rootBone;
                // Starts from the body's bounds and grows each axis of their size by their
                // diagonal length, e.g. size (1, 2, 2) with diagonal 3 becomes (4, 5, 5).
                Bounds localBounds = body.localBounds;
                localBounds.Expand(localBounds.size.magnitude);
                skin.localBounds = localBounds;
                skin.updateWhenOffscreen = false;
                // Keeping the world pose moves the skin out of the instance before the instance is
                // destroyed.
                skin.transform.SetParent(root, true);
                moved.Add(skin.transform);
            }
            // Destroys what is left of the model's own hierarchy; the skins and the bones they use
            // now sit in the base rig.
            Object.DestroyImmediate(inst);

            // Both helpers receive the live map, which now includes the bones created above.
            int follow = FefFollowBones.Attach(root.gameObject, live);
            // An optional text asset named "<model>_drive" feeds the head driver; when absent,
            // null is passed.
            TextAsset drive = bundle.LoadAsset<TextAsset>(model.name + "_drive");
            int driven = FefHeadDriver.Attach(root.gameObject, live, drive != null ? drive.text : null, out string driveInfo);
            string wings = FefCreatureWings.Attach(root.gameObject, prefab.GetComponent<Character>(), moved.Select(t => t.GetComponent<SkinnedMeshRenderer>()));

            // Old renderers leave: a leaf renderer object other than root is destroyed whole,
            // while one with children, or root itself, only loses the component, so bones below it
            // survive.
            foreach (LODGroup lod in visual.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(lod);
            foreach (Renderer r in visual.GetComponentsInChildren<Renderer>(true).ToList())
            {
                // The list is a snapshot, so destroying objects doesn't disturb the loop; moved
                // skins are skipped.
                if (r == null || r is ParticleSystemRenderer || moved.Contains(r.transform)) continue;
                if (r.transform.childCount == 0 && r.transform != root) Object.DestroyImmediate(r.gameObject);
                else Object.DestroyImmediate(r);
            }

            // Material pass for the moved skins: null slots load "<Model>_Mat" from the entry's
            // bundle, then go through Rebuild and the part tints. Glow and eye glow are not
            // applied on this path.
            SkinnedMeshRenderer main = null;
            foreach (Transform t in moved)
            {
                SkinnedMeshRenderer skin = t.GetComponent<SkinnedMeshRenderer>();
                if (main == null) main = skin;
                // Only the skin's own object takes the layer; bones created above keep theirs.
                t.gameObject.layer = layer;
                Material[] mats = skin.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) mats[i] = bundle.LoadAsset<Material>(e.Model + "_Mat");
                    mats[i] = Rebuild(template, mats[i], e);
                }
                ApplyPartTints(skin, mats, e);
                skin.sharedMaterials = mats;
            }

            // Same hand-over as in Apply: main renderer set, level setups emptied, ragdoll death
            // effects turned off.
            LevelEffects levels = prefab.GetComponent<LevelEffects>();
            if (levels != null)
            {
                levels.m_mainRender = main;
                levels.m_levelSetups = new List<LevelEffects.LevelSetup>();
            }
            Character character = prefab.GetComponent<Character>();
            if (character != null && character.m_deathEffects?.m_effectPrefabs != null)
                foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                    if (effect?.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                        effect.m_enabled = false;
            (prefab.GetComponent<FefRealModel>() ?? prefab.AddComponent<FefRealModel>()).Model = e.Model;

            // E.g. a fit rms of 0.0123 m is shown as "12.3 mm".
            BaseRigInfo = id + ": " + matched + " bone slots matched, " + made + " made, " + shared.Count + " shared heads, "
                + follow + " follow bones, " + driven + " driven chains"
                + (driven > 0 ? " (" + driveInfo + ")" : "")
                + (wings.Length > 0 ? ", " + wings : "")
                + ", G scale " + scale.ToString("0.####") + ", fit rms " + (rms * 1000f).ToString("0.#") + " mm";
            Jotunn.Logger.LogInfo("Bestiary models (base rig): " + BaseRigInfo);
            Applied.Add(id);
            return true;
        }

        /// <summary>
        /// Creates a base-rig bone for a model bone that has no counterpart. It climbs the model
        /// hierarchy to the nearest ancestor whose name is in live and parents there, or under
        /// fallback when there is none. Its world pose is the model bone's pose mapped through G.
        /// </summary>
        static Transform MakeBone(Transform src, Dictionary<string, Transform> live, Matrix4x4 G, Transform fallback)
        {
            Transform parent = src.parent;
            while (parent != null && !live.ContainsKey(parent.name)) parent = parent.parent;
            Transform bone = new GameObject(src.name).transform;
            bone.SetParent(parent != null ? live[parent.name] : fallback, false);
            // LookRotation uses only the directions of the z and y columns, so G's uniform scale
            // doesn't distort the rotation; the new bone keeps unit local scale.
            Matrix4x4 m = G * src.localToWorldMatrix;
            bone.position = m.GetColumn(3);
            bone.rotation = Quaternion.LookRotation(m.GetColumn(2), m.GetColumn(1));
            // Registered under the model's bone name, so child bones and later skins attach to or
            // reuse it.
            live[src.name] = bone;
            return bone;
        }

        /// <summary>Best rotation, uniform scale and offset mapping <paramref name="p" /> onto <paramref name="q" />.</summary>
        internal static Matrix4x4 Similarity(List<Vector3> p, List<Vector3> q, out float scale, out float rms)
        {
            // Centres both point sets and builds their cross-covariance sums. The symmetric 4×4
            // matrix k built from these has, as its largest eigenvector, the unit quaternion of
            // the best rotation, found by power iteration. Scale and offset then follow in closed
            // form.
            int n = p.Count;
            Vector3 cp = Vector3.zero, cq = Vector3.zero;
            for (int i = 0; i < n; i++) { cp += p[i]; cq += q[i]; }
            cp /= n;
            cq /= n;
            double sxx = 0, sxy = 0, sxz = 0, syx = 0, syy = 0, syz = 0, szx = 0, szy = 0, szz = 0, pp = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 a = p[i] - cp, b = q[i] - cq;
                sxx += a.x * b.x; sxy += a.x * b.y; sxz += a.x * b.z;
                syx += a.y * b.x; syy += a.y * b.y; syz += a.y * b.z;
                szx += a.z * b.x; szy += a.z * b.y; szz += a.z * b.z;
                // pp sums the squared distances of p from its centroid, the denominator of the
                // scale.
                pp += a.sqrMagnitude;
            }
            double[,] k =
            {
                { sxx + syy + szz, syz - szy, szx - sxz, sxy - syx },
                { syz - szy, sxx - syy - szz, sxy + syx, szx + sxz },
                { szx - sxz, sxy + syx, -sxx + syy - szz, syz + szy },
                { sxy - syx, szx + sxz, syz + szy, -sxx - syy + szz },
            };
            // The sum of absolute entries bounds k's eigenvalues, so adding it times the identity
            // makes them all non-negative; power iteration then converges to k's largest
            // eigenvalue.
            double shift = 0;
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++) shift += Math.Abs(k[r, c]);
            // Starts from the identity quaternion and runs a fixed 200 steps.
            double[] v = { 1, 0, 0, 0 };
            for (int iter = 0; iter < 200; iter++)
            {
                var next = new double[4];
                for (int r = 0; r < 4; r++)
                {
                    next[r] = shift * v[r];
                    for (int c = 0; c < 4; c++) next[r] += k[r, c] * v[c];
                }
                double norm = Math.Sqrt(next.Sum(x => x * x));
                // A zero vector can't be normalised, so iteration stops and v keeps its last
                // value.
                if (norm < 1e-12) break;
                for (int r = 0; r < 4; r++) v[r] = next[r] / norm;
            }
            // v[0] is the scalar part; Unity's constructor takes x, y, z first and w last.
            var rot = new Quaternion((float)v[1], (float)v[2], (float)v[3], (float)v[0]);
            double dot = 0;
            for (int i = 0; i < n; i++) dot += Vector3.Dot(q[i] - cq, rot * (p[i] - cp));
            // Least-squares scale Σ q'·R p' / Σ|p'|²; when all p coincide (pp near zero), the
            // scale falls back to 1.
            scale = pp > 1e-12 ? (float)(dot / pp) : 1f;
            // The result maps p to scale·R·p + t, with t chosen so p's centroid lands on q's
            // centroid.
            Matrix4x4 m = Matrix4x4.TRS(cq - rot * (cp * scale), rot, Vector3.one * scale);
            double err = 0;
            for (int i = 0; i < n; i++) err += (m.MultiplyPoint3x4(p[i]) - q[i]).sqrMagnitude;
            // rms is the root mean square distance, in q's units, between mapped p and q.
            rms = (float)Math.Sqrt(err / n);
            return m;
        }

        /// <summary>
        /// Turns off every particle system in the prefab and returns how many it touched. Three
        /// slime ids qualify unconditionally, other ids only through a NoHaze entry; a null prefab
        /// returns 0.
        /// </summary>
        public static int QuietHaze(GameObject prefab, string id)
        {
            bool slime = id == "GelatinousCube" || id == "OchreJelly" || id == "GrayOoze";
            if (prefab == null || !slime && (!Map.TryGetValue(id, out Entry e) || !e.NoHaze)) return 0;
            int count = 0;
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Each system has play on awake, emission and its renderer switched off, so it
                // neither starts nor draws.
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
                ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                if (pr != null) pr.enabled = false;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Gives the creature one melee item cloned from a donor creature's weapons, with the
        /// entry's range, height and width. The clone is created and registered once under
        /// "FEF_&lt;id&gt;_Bite"; later calls reuse it as it is, without reapplying the entry's
        /// values.
        /// </summary>
        public static void GiveBite(GameObject prefab, string id)
        {
            if (prefab == null || !Map.TryGetValue(id, out Entry e) || string.IsNullOrEmpty(e.BiteFrom)) return;
            Humanoid self = prefab.GetComponent<Humanoid>();
            Humanoid donor = PrefabManager.Instance.GetPrefab(e.BiteFrom)?.GetComponent<Humanoid>();
            if (self == null || donor == null)
            {
                Jotunn.Logger.LogWarning("Bestiary: bite for " + id + ": no Humanoid or donor " + e.BiteFrom);
                return;
            }
            GameObject melee = null;
            // break ends only the inner loop, so a melee item in m_randomWeapon replaces one found
            // in m_defaultItems.
            foreach (GameObject[] list in new[] { donor.m_defaultItems, donor.m_randomWeapon })
                foreach (GameObject item in list ?? new GameObject[0])
                {
                    Attack attack = item?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
                    // A melee item is any attack that is neither a projectile nor a trigger
                    // projectile.
                    if (attack != null && attack.m_attackType != Attack.AttackType.Projectile && attack.m_attackType != Attack.AttackType.TriggerProjectile)
                    {
                        melee = item;
                        break;
                    }
                }
            if (melee == null)
            {
                Jotunn.Logger.LogWarning("Bestiary: bite for " + id + ": no melee item on " + e.BiteFrom);
                return;
            }
            string biteName = "FEF_" + id + "_Bite";
            GameObject bite = PrefabManager.Instance.GetPrefab(biteName);
            if (bite == null)
            {
                bite = PrefabManager.Instance.CreateClonedPrefab(biteName, melee);
                ItemDrop.ItemData.SharedData shared = bite.GetComponent<ItemDrop>().m_itemData.m_shared;
                if (e.BiteRange > 0f && shared.m_attack != null) shared.m_attack.m_attackRange = e.BiteRange;
                if (e.BiteHeight > 0f && shared.m_attack != null) shared.m_attack.m_attackHeight = e.BiteHeight;
                if (e.BiteWidth > 0f && shared.m_attack != null) shared.m_attack.m_attackRayWidth = e.BiteWidth;
                ItemManager.Instance.AddItem(new CustomItem(bite, false));
            }
            // The bite becomes the whole loadout: random weapons and random sets are emptied.
            self.m_defaultItems = new[] { bite };
            self.m_randomWeapon = new GameObject[0];
            self.m_randomSets = new Humanoid.ItemSet[0];
            Jotunn.Logger.LogInfo("Bestiary: " + id + " bite from " + e.BiteFrom + " (" + melee.name + ")");
        }

        /// <summary>
        /// For NoHaze entries with their own bundle, replaces each weapon in the creature's
        /// loadouts with a silenced clone. The clones have empty hit, start, trigger and trail
        /// effect lists, and spawn and projectile prefabs whose particles are off. Failures are
        /// logged and leave the arrays assigned so far.
        /// </summary>
        public static void QuietAttackGas(GameObject prefab, string id)
        {
            if (prefab == null || !Map.TryGetValue(id, out Entry e) || !e.NoHaze || string.IsNullOrEmpty(e.Bundle)) return;
            Humanoid humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid == null) return;
            try
            {
                humanoid.m_defaultItems = Fix(humanoid.m_defaultItems);
                humanoid.m_randomWeapon = Fix(humanoid.m_randomWeapon);
                if (humanoid.m_randomSets != null)
                    foreach (Humanoid.ItemSet set in humanoid.m_randomSets)
                        if (set != null) set.m_items = Fix(set.m_items);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Bestiary: attack gas strip for " + id + " failed: " + ex.Message);
            }

            // Clones a spawned prefab once per source name and disables its particle emission and
            // renderers; null passes through.
            GameObject QuietSpawn(GameObject src)
            {
                if (src == null) return null;
                string key = src.name + "_FEFQuiet";
                if (s_quietSpawns.TryGetValue(key, out GameObject clone)) return clone;
                clone = PrefabManager.Instance.CreateClonedPrefab(key, src);
                foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.enabled = false;
                    ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                    if (pr != null) pr.enabled = false;
                }
                s_quietSpawns[key] = clone;
                return clone;
            }

            // Works on a copy of the array; slots without an ItemDrop are kept as they are.
            GameObject[] Fix(GameObject[] arr)
            {
                if (arr == null) return null;
                var copy = (GameObject[])arr.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    ItemDrop drop = copy[i]?.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    // The key includes the creature id, so creatures sharing a weapon each get
                    // their own silenced clone.
                    string key = drop.name + "_FEFQuiet" + id;
                    if (!s_quietItems.TryGetValue(key, out GameObject quiet))
                    {
                        quiet = PrefabManager.Instance.CreateClonedPrefab(key, drop.gameObject);
                        ItemDrop.ItemData.SharedData shared = quiet.GetComponent<ItemDrop>().m_itemData.m_shared;
                        shared.m_hitEffect = new EffectList();
                        shared.m_hitTerrainEffect = new EffectList();
                        shared.m_startEffect = new EffectList();
                        shared.m_holdStartEffect = new EffectList();
                        shared.m_triggerEffect = new EffectList();
                        shared.m_trailStartEffect = new EffectList();
                        if (shared.m_attack != null)
                        {
                            shared.m_attack.m_spawnOnTrigger = QuietSpawn(shared.m_attack.m_spawnOnTrigger);
                            shared.m_attack.m_attackProjectile = QuietSpawn(shared.m_attack.m_attackProjectile);
                        }
                        ItemManager.Instance.AddItem(new CustomItem(quiet, false));
                        s_quietItems[key] = quiet;
                    }
                    copy[i] = quiet;
                }
                return copy;
            }
        }

        /// <summary>
        /// Takes the first material on a skinned renderer of the Boar, Wolf, Deer or Neck prefab,
        /// in that order, and reports that renderer's layer. If none is found, it makes a new
        /// material from the "Custom/Creature" shader, leaving layer unchanged, or returns null
        /// when that shader is missing.
        /// </summary>
        static Material VanillaCreatureMaterial(ref int layer)
        {
            foreach (string donor in new[] { "Boar", "Wolf", "Deer", "Neck" })
            {
                GameObject go = PrefabManager.Instance.GetPrefab(donor);
                if (go == null) continue;
                foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.sharedMaterial != null)
                    {
                        layer = r.gameObject.layer;
                        return r.sharedMaterial;
                    }
            }
            Shader shader = Shader.Find("Custom/Creature");
            return shader != null ? new Material(shader) : null;
        }

        /// <summary>
        /// Height estimate from renderer bounds. A skinned renderer contributes its mesh bounds
        /// size times the absolute lossy scale, centred on its transform. Returns max(height, half
        /// the depth along z), so a long, low body counts by half its length; e.g. y 1 and z 4 give
        /// 2. With no renderers it returns 0.
        /// </summary>
        internal static float WorldHeight(GameObject go)
        {
            bool any = false;
            Bounds all = default(Bounds);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Bounds b;
                if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    Vector3 s = skin.transform.lossyScale;
                    b = new Bounds(skin.transform.position, Vector3.Scale(skin.sharedMesh.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
                }
                else b = r.bounds;
                if (!any) { all = b; any = true; } else all.Encapsulate(b);
            }
            return any ? Mathf.Max(all.size.y, all.size.z * 0.5f) : 0f;
        }

        /// <summary>
        /// Unlike WorldHeight, this transforms all eight corners of each skinned mesh's bounds, so
        /// rotation is taken into account, and it returns only the world y size.
        /// </summary>
        internal static float YExtent(GameObject go)
        {
            bool any = false;
            Bounds all = default(Bounds);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                Bounds b;
                if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    Bounds mb = skin.sharedMesh.bounds;
                    Matrix4x4 m = skin.transform.localToWorldMatrix;
                    b = new Bounds(m.MultiplyPoint3x4(mb.center), Vector3.zero);
                    // Bits 0, 1 and 2 of the corner index choose the sign of the x, y and z
                    // extents, covering all eight corners.
                    for (int corner = 0; corner < 8; corner++)
                        b.Encapsulate(m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                            new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f))));
                }
                else b = r.bounds;
                if (!any) { all = b; any = true; } else all.Encapsulate(b);
            }
            return any ? all.size.y : 0f;
        }

        /// <summary>
        /// Sets the layer on the object and every descendant, inactive ones included.
        /// </summary>
        static void SetLayer(GameObject go, int layer)
        {
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
        }

        /// <summary>
        /// Cut-out materials are recognised by the alpha-test keyword or a name ending in
        /// "_CardMat"; Rebuild keeps them as copies of themselves instead of rebuilding them from
        /// the template.
        /// </summary>
        internal static bool IsCardMaterial(Material src)
        {
            if (src == null) return false;
            return src.IsKeywordEnabled("_ALPHATEST_ON") || src.name.EndsWith("_CardMat");
        }

        /// <summary>
        /// Copies the source material with a new texture and colour and forces alpha testing. A
        /// cutoff of 0 or less becomes 0.5, and the render queue is set to 2450, Unity's AlphaTest
        /// queue.
        /// </summary>
        internal static Material CardCopy(Material src, Texture tex, Color c)
        {
            var m = new Material(src) { name = "fef_" + src.name };
            if (tex != null && m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_Cutoff") && m.GetFloat("_Cutoff") <= 0f) m.SetFloat("_Cutoff", 0.5f);
            m.EnableKeyword("_ALPHATEST_ON");
            m.renderQueue = 2450;
            return m;
        }

        /// <summary>
        /// Makes the material for one slot: a copy of template with src's texture, colour and, when
        /// KeepNormal is set, its normal map. Gloss, matte, tint and recolour come from the entry,
        /// and emission ends up black and off. With no template it returns src unchanged; card
        /// materials become CardCopy copies instead.
        /// </summary>
        static Material Rebuild(Material template, Material src, Entry e)
        {
            // A null slot falls back to "<Model>_Mat" from the shared bundle, not the entry's own
            // bundle.
            if (src == null && s_bundle != null && !string.IsNullOrEmpty(e.Model))
                src = s_bundle.LoadAsset<Material>(e.Model + "_Mat");
            // Without a _Color property, a fixed brown-grey is used.
            Color colour = src != null && src.HasProperty("_Color") ? src.color : new Color(0.6f, 0.55f, 0.5f);
            Texture tex = src != null && src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            // A material whose name contains "Atlas" but has no texture takes "Atlas_Monsters"
            // from the shared bundle.
            if (tex == null && src != null && src.name.Contains("Atlas"))
                tex = s_bundle?.LoadAsset<Texture2D>("Atlas_Monsters");
            // With no texture, the colour alone carries the look, so it is converted from linear
            // to gamma space, with alpha kept.
            if (tex == null)
            {
                float alpha = colour.a;
                colour = colour.gamma;
                colour.a = alpha;
            }
            else if (!string.IsNullOrEmpty(e.Recolor) && tex is Texture2D atlas)
            {
                tex = Recolored(atlas, e.Recolor);
            }
            // The entry's tint multiplies each channel, e.g. WillOWisp's (0.92, 0.98, 1) dims red
            // and green slightly; alpha is untouched.
            colour = new Color(colour.r * e.Tint.r, colour.g * e.Tint.g, colour.b * e.Tint.b, colour.a);
            if (template == null) return src;
            if (IsCardMaterial(src)) return CardCopy(src, tex, colour);

            var m = new Material(template) { name = "fef_" + (src != null ? src.name : "mat") };
            // A missing texture becomes plain white, so the colour alone shows.
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex != null ? tex : Texture2D.whiteTexture);
            if (m.HasProperty("_BumpMap"))
            {
                Texture normal = e.KeepNormal && src != null && src.HasProperty("_BumpMap") ? src.GetTexture("_BumpMap") : null;
                // Always written: when KeepNormal is off or src has no normal map, the template's
                // normal map is cleared.
                m.SetTexture("_BumpMap", normal);
                if (normal != null) m.EnableKeyword("_NORMALMAP");
            }
            // Gloss -1 from the entry and any override leaves the template's gloss and metallic
            // values as they are.
            float gloss = EffGloss(e);
            if (gloss >= 0f)
            {
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            }
            // The metallic/gloss map is always cleared, so the float values alone decide shine.
            if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
            if (e.Matte && m.shader != null) MatteAll(m, e.Model);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);
            if (m.HasProperty("_Color")) m.SetColor("_Color", colour);
            if (m.HasProperty("_EmissionColor"))
            {
                // Emission is always reset here; Apply adds glow or eye emission afterwards.
                m.SetColor("_EmissionColor", Color.black);
                m.DisableKeyword("_EMISSION");
            }
            return m;
        }

        /// <summary>A mask of the bright green pixels of <paramref name="src" />, used as an emission map for glowing eyes.</summary>
        public static Texture2D EyeMask(Texture src)
        {
            if (src == null) return null;
            if (s_eyeMask.TryGetValue(src, out Texture2D cached) && cached != null) return cached;
            RenderTexture rt = RenderTexture.GetTemporary(1024, 1024, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var mask = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, false);
            mask.ReadPixels(new Rect(0f, 0f, 1024f, 1024f), 0, 0);
            mask.Apply();
            // The previously active render texture is restored and the temporary one released, so
            // other rendering isn't affected.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            Color32[] px = mask.GetPixels32();
            int lit = 0;
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                if (c.g > 150 && c.g > c.r + 40 && c.g > c.b + 70) lit++;
                else { c.r = 0; c.g = 0; c.b = 0; }
                px[i] = c;
            }
            mask.SetPixels32(px);
            mask.Apply();
            LastEyePixels = lit;
            // Cached per source texture, so later materials sharing the texture reuse the mask.
            s_eyeMask[src] = mask;
            Jotunn.Logger.LogInfo("Bestiary: eye mask for " + src.name + ": " + lit + " glowing pixels of " + (1024 * 1024));
            return mask;
        }

        /// <summary>
        /// Zeroes every shader property whose lower-case name contains one of the keywords: floats
        /// and ranges become 0, colours black, textures null. The cleared names are recorded in
        /// MatteInfo under the model name.
        /// </summary>
        static void MatteAll(Material m, string model)
        {
            Shader shader = m.shader;
            var cleared = new List<string>();
            string[] keys = { "gloss", "smooth", "metal", "spec", "rim", "fresnel", "reflect" };
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string prop = shader.GetPropertyName(i);
                string lower = prop.ToLowerInvariant();
                if (!keys.Any(k => lower.Contains(k))) continue;
                UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                {
                    m.SetFloat(prop, 0f);
                    cleared.Add(prop);
                }
                else if (type == UnityEngine.Rendering.ShaderPropertyType.Color)
                {
                    m.SetColor(prop, Color.black);
                    cleared.Add(prop + "(c)");
                }
                else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    m.SetTexture(prop, null);
                    cleared.Add(prop + "(t)");
                }
            }
            MatteInfo[model ?? "?"] = shader.name + ": " + (cleared.Count > 0 ? string.Join(" ", cleared.ToArray()) : "none");
        }

        /// <summary>
        /// Returns a recoloured copy of an atlas, cached per texture name and mode. An unreadable
        /// source is recorded as a problem and returned unchanged. Each distinct RGB value is
        /// converted once through HSV and kept in a local cache; alpha always stays the source's.
        /// </summary>
        static Texture2D Recolored(Texture2D src, string mode)
        {
            string key = src.name + ":" + mode;
            if (s_recolored.TryGetValue(key, out Texture2D done)) return done;
            if (!src.isReadable)
            {
                Problems.Add("atlas not readable for recolour " + mode);
                return src;
            }
            Color32[] px = src.GetPixels32();
            var cache = new Dictionary<int, Color32>();
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                // Packs r, g and b into one int as the cache key, e.g. (1, 2, 3) gives 0x010203.
                int rgb = c.r << 16 | c.g << 8 | c.b;
                if (!cache.TryGetValue(rgb, out Color32 recoloured))
                {
                    Color.RGBToHSV(c, out float h, out float s, out float v);
                    switch (mode)
                    {
                        case "white":
                            s *= 0.12f;
                            v = Mathf.Clamp01(v * 0.6f + 0.42f);
                            h = 0.58f;
                            break;
                        // Squeezes hue into a narrow band near red and raises saturation to at
                        // least 0.65; e.g. hue 0.5 becomes 0.5 × 0.15 - 0.02 = 0.055.
                        case "red":
                            h = Mathf.Repeat(h * 0.15f - 0.02f, 1f);
                            s = Mathf.Max(s, 0.65f);
                            break;
                        case "ochre":
                            h = 0.1f;
                            s = Mathf.Clamp01(s * 0.8f + 0.25f);
                            break;
                        case "grey":
                            s *= 0.08f;
                            break;
                        case "pale":
                            s *= 0.2f;
                            v = Mathf.Clamp01(v * 0.5f + 0.5f);
                            h = 0.5f;
                            break;
                        case "dark":
                            s *= 0.25f;
                            v *= 0.3f;
                            break;
                    }
                    // An unknown mode leaves h, s and v as they were, so the pixel comes back
                    // close to its original colour.
                    Color outColour = Color.HSVToRGB(h, s, v);
                    // Multiplying by 255 and casting truncates, so a channel of 0.999 gives 254.
                    recoloured = new Color32((byte)(outColour.r * 255f), (byte)(outColour.g * 255f), (byte)(outColour.b * 255f), c.a);
                    cache[rgb] = recoloured;
                }
                px[i] = new Color32(recoloured.r, recoloured.g, recoloured.b, c.a);
            }
            var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = key };
            // Point filtering keeps atlas texels sharp; the second argument to Apply frees the CPU
            // copy once uploaded.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = src.wrapMode;
            tex.SetPixels32(px);
            tex.Apply(false, true);
            s_recolored[key] = tex;
            return tex;
        }

        /// <summary>
        /// Applies the two override-aware specs. Normal specs are "Part=scale;…" and set
        /// _BumpScale; tint specs are "Part=r,g,b;…" and multiply _Color. A part matches when its
        /// name occurs anywhere in the renderer's name, ignoring case. E.g.
        /// "Harpy_LP=1.45,1.3,1.15" turns a colour of (0.5, 0.5, 0.5) on a renderer named
        /// "Harpy_LP_Body" into (0.725, 0.65, 0.575).
        /// </summary>
        static void ApplyPartTints(Renderer r, Material[] mats, Entry e)
        {
            string normals = EffPartNormal(e);
            string tints = EffPartTints(e);
            if (r != null && !string.IsNullOrEmpty(normals))
            {
                foreach (string part in normals.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    // A segment without "=", with nothing before it, or with an unparsable number
                    // is skipped; when several match, the last one's scale stays.
                    if (eq > 0 && r.name.IndexOf(part.Substring(0, eq).Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                        && float.TryParse(part.Substring(eq + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float bump))
                    {
                        foreach (Material m in mats)
                            if (m != null && m.HasProperty("_BumpScale")) m.SetFloat("_BumpScale", bump);
                    }
                }
            }
            if (string.IsNullOrEmpty(tints) || r == null) return;
            foreach (string part in tints.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Every matching tint applies in turn, so two matching parts multiply together.
                if (eq <= 0 || r.name.IndexOf(part.Substring(0, eq).Trim(), StringComparison.OrdinalIgnoreCase) < 0) continue;
                string[] v = part.Substring(eq + 1).Split(',');
                if (v.Length < 3) continue;
                // A channel that fails to parse counts as 1, leaving that channel unchanged; fewer
                // than three values skip the part.
                float Channel(int i) => float.TryParse(v[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 1f;
                foreach (Material m in mats)
                {
                    if (m == null || !m.HasProperty("_Color")) continue;
                    Color c = m.color;
                    m.color = new Color(c.r * Channel(0), c.g * Channel(1), c.b * Channel(2), c.a);
                }
            }
        }

        /// <summary>
        /// Makes DevReapply run whenever the "fefcreatures" bundle reloads.
        /// </summary>
        static void DevHook()
        {
            FefBundles.OnReload("fefcreatures", "creatures", DevReapply);
        }

        /// <summary>
        /// Runs after a reload of the shared bundle and returns a status line. It refetches the
        /// bundle, drops recoloured textures and forces the override file to be reread. It then
        /// swaps models on registered prefabs and live characters that were already reskinned from
        /// the shared bundle. Entries with a different bundle of their own are skipped.
        /// </summary>
        internal static string DevReapply()
        {
            s_bundle = FefBundles.Get("fefcreatures");
            s_recolored.Clear();
            s_partOvStamp = DateTime.MinValue;
            if (s_bundle == null) return "FAIL no bundle";
            int prefabs = 0, creatures = 0;
            var failed = new List<string>();
            foreach (FefMonsterDef def in FefBestiaryData.All)
            {
                if (!Map.TryGetValue(def.Id, out Entry e)) continue;
                if (!string.IsNullOrEmpty(e.Bundle) && e.Bundle != "fefcreatures") continue;
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(def.PrefabName) : null;
                // Only prefabs Apply already reskinned, which carry FefRealModel, are swapped.
                if (prefab == null || prefab.GetComponent<FefRealModel>() == null) continue;
                if (SwapModel(prefab, def.Id, e, false)) prefabs++;
                else failed.Add(def.Id);
            }
            foreach (Character c in Character.GetAllCharacters())
            {
                FefMonster monster = c != null ? c.GetComponent<FefMonster>() : null;
                if (monster == null || c.GetComponent<FefRealModel>() == null || !Map.TryGetValue(monster.DefId, out Entry e)) continue;
                if (!string.IsNullOrEmpty(e.Bundle) && e.Bundle != "fefcreatures") continue;
                if (SwapModel(c.gameObject, monster.DefId, e, true)) creatures++;
                else failed.Add(monster.DefId + " (live)");
            }
            // The text starts with "FAIL " when anything failed, and then names the failed ids and
            // the last three problem notes.
            return (failed.Count == 0 ? "" : "FAIL ") + prefabs + " prefabs, " + creatures + " live creatures swapped"
                + (failed.Count > 0
                    ? "; failed: " + string.Join(", ", failed.Distinct()) + " (" + string.Join("; ", Problems.Skip(Mathf.Max(0, Problems.Count - 3))) + ")"
                    : "");
        }

        /// <summary>
        /// Replaces the parts of an already reskinned object with the model from the reloaded
        /// shared bundle. Objects attached under old bones are carried over to the new bones of the
        /// same name, and the world height is kept. Root rotation, position and the collider are
        /// left as they were; for live instances the Animator is rebound at once.
        /// </summary>
        static bool SwapModel(GameObject go, string id, Entry e, bool instance)
        {
            try
            {
                GameObject model = s_bundle.LoadAsset<GameObject>("FEF_Model_" + e.Model);
                if (model == null)
                {
                    Problems.Add(id + ": FEF_Model_" + e.Model + " not in the reloaded bundle");
                    return false;
                }
                Transform visual = go.transform.Find("Visual");
                Animator anim = visual != null ? visual.GetComponent<Animator>() ?? visual.GetComponentInChildren<Animator>(true) : null;
                Animator modelAnim = model.GetComponent<Animator>();
                if (anim == null || modelAnim == null)
                {
                    Problems.Add(id + ": missing Animator (swap)");
                    return false;
                }
                Transform root = anim.transform;
                // Measured with the current scale, so the new model can be scaled to the same
                // world height.
                float oldHeight = WorldHeight(root.gameObject);
                Material template = null;
                int layer = root.gameObject.layer;
                // The first skinned material under root is usually an "fef_" material Rebuild made
                // earlier, so rebuilding copies that.
                foreach (SkinnedMeshRenderer r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.sharedMaterial != null)
                    {
                        template = r.sharedMaterial;
                        layer = r.gameObject.layer;
                        break;
                    }
                if (template == null) template = VanillaCreatureMaterial(ref layer);

                GameObject inst = Object.Instantiate(model);
                var parts = new List<Transform>();
                foreach (Transform t in inst.transform) parts.Add(t);
                var modelNames = new HashSet<string>(inst.GetComponentsInChildren<Transform>(true).Select(t => t.name));

                // A root child is old when it shares a name with a model part or contains a
                // skinned renderer; the "fef_joints" container always stays.
                var old = new List<Transform>();
                foreach (Transform child in root)
                    if (child.name != "fef_joints"
                        && (parts.Any(p => p.name == child.name) || child.GetComponentInChildren<SkinnedMeshRenderer>(true) != null))
                        old.Add(child);

                // Carried objects are those in the old parts whose name the new model lacks, that
                // have no skinned renderer, and whose parent's name the new model has; e.g. an
                // effect attached under a bone named "Head" moves to the new "Head".
                var carried = new List<KeyValuePair<Transform, string>>();
                foreach (Transform part in old)
                    foreach (Transform t in part.GetComponentsInChildren<Transform>(true))
                        if (t != part && !modelNames.Contains(t.name) && t.parent != null && modelNames.Contains(t.parent.name)
                            && t.GetComponent<SkinnedMeshRenderer>() == null)
                            carried.Add(new KeyValuePair<Transform, string>(t, t.parent.name));
                // Moved to root with their world pose kept, so they survive the destruction of the
                // old parts.
                foreach (var kv in carried) kv.Key.SetParent(root, true);

                Vector3 oldScale = root.localScale;
                // Unit scale lets the new model's height be measured unscaled.
                root.localScale = Vector3.one;
                foreach (Transform part in old)
                {
                    part.SetParent(null, false);
                    Object.DestroyImmediate(part.gameObject);
                }
                LODGroup modelLod = inst.GetComponent<LODGroup>();
                LOD[] lods = modelLod != null ? modelLod.GetLODs() : null;
                foreach (Transform t in parts) t.SetParent(root, false);
                Object.DestroyImmediate(inst);
                LODGroup group = root.GetComponent<LODGroup>();
                if (lods != null && lods.Length > 1)
                {
                    if (group == null) group = root.gameObject.AddComponent<LODGroup>();
                    group.SetLODs(lods);
                    group.RecalculateBounds();
                }
                else if (group != null) Object.DestroyImmediate(group);

                anim.runtimeAnimatorController = modelAnim.runtimeAnimatorController;
                anim.avatar = modelAnim.avatar;
                anim.applyRootMotion = false;
                SetLayer(root.gameObject, layer);

                SkinnedMeshRenderer main = null;
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    // Carried objects keep their own materials.
                    if (r is ParticleSystemRenderer || carried.Any(kv => r.transform.IsChildOf(kv.Key))) continue;
                    if (main == null && r is SkinnedMeshRenderer first) main = first;
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) mats[i] = Rebuild(template, mats[i], e);
                    ApplyPartTints(r, mats, e);
                    r.sharedMaterials = mats;
                }
                float newHeight = WorldHeight(root.gameObject);
                // Scales to keep the old world height; e.g. an old 2.4 m and a new 1.2 m at unit
                // scale give scale 2. If either measure is too small, the previous scale comes
                // back.
                root.localScale = oldHeight > 0.01f && newHeight > 0.01f ? Vector3.one * (oldHeight / newHeight) : oldScale;

                foreach (var kv in carried)
                {
                    // The new parent is the first transform with the saved name that isn't inside
                    // the carried object itself; if none exists, the object stays under root.
                    Transform parent = root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == kv.Value && !t.IsChildOf(kv.Key));
                    if (parent != null) kv.Key.SetParent(parent, true);
                }

                LevelEffects levels = go.GetComponent<LevelEffects>();
                if (levels != null) levels.m_mainRender = main;
                if (instance)
                {
                    // Live characters need Rebind and a zero-time Update so the Animator binds to
                    // the new bones right away.
                    anim.Rebind();
                    anim.Update(0f);
                }
                return true;
            }
            catch (Exception ex)
            {
                Problems.Add(id + ": swap " + ex.GetType().Name + " " + ex.Message);
                Jotunn.Logger.LogWarning("Bestiary models: swap " + id + " failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// A spare model applies only to ids that have no Map entry.
        /// </summary>
        public static bool IsCandidate(string id) => Candidates.ContainsKey(id) && !Map.ContainsKey(id);
        /// <summary>
        /// True when some candidate with no Map entry uses this model and no Map entry uses it.
        /// </summary>
        public static bool IsCandidateModel(string model) => Candidates.Any(c => c.Value.Model == model && !Map.ContainsKey(c.Key)) && !Map.Any(kv => kv.Value.Model == model);

        /// <summary>
        /// Applies a spare model by putting its entry into Map for the duration of one Apply call;
        /// the finally block removes it again, even after an exception. Objects named "fef_cpart_…"
        /// are removed first.
        /// </summary>
        internal static bool ApplyCandidate(GameObject copy, string id)
        {
            if (Map.ContainsKey(id)) return Apply(copy, id); // a real entry outranks a spare model
            if (!Candidates.TryGetValue(id, out Entry e)) return false;
            // Parts a previous pass left behind are cleared first.
            var stale = new List<GameObject>();
            foreach (Transform c in copy.GetComponentsInChildren<Transform>(true))
                if (c != null && c.name.StartsWith("fef_cpart_"))
                    stale.Add(c.gameObject);
            foreach (GameObject g in stale)
                if (g != null) Object.DestroyImmediate(g);
            Map[id] = e;
            try { return Apply(copy, id); }
            finally { Map.Remove(id); }
        }

        /// <summary>
        /// The override file sits in the BepInEx root folder; null when that path can't be built.
        /// </summary>
        static string PartOverridePath { get { try { return System.IO.Path.Combine(Paths.BepInExRootPath, "fef-part-tints.txt"); } catch { return null; } } }
        /// <summary>
        /// Parses lines of "model|partTints|partNormal|gloss". Blank lines, lines starting with
        /// "#", and lines without a "|" or a model name are skipped. Empty fields stay unset, so
        /// the entry's own value applies, and a repeated model name keeps the last line. E.g.
        /// "Harpy|Wing=1.2,1.2,1.2||0.2" sets tints and gloss but no normal spec.
        /// </summary>
        internal static Dictionary<string, PartOverride> ParsePartOverrides(string text)
        {
            var d = new Dictionary<string, PartOverride>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) return d;
            foreach (string raw in text.Split('\n'))
            {
                // Trim also drops a trailing carriage return, so files with Windows line endings
                // parse the same way.
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split('|');
                if (p.Length < 2 || p[0].Trim().Length == 0) continue;
                var o = new PartOverride();
                if (p.Length > 1 && p[1].Trim().Length > 0) o.PartTints = p[1].Trim();
                if (p.Length > 2 && p[2].Trim().Length > 0) o.PartNormal = p[2].Trim();
                if (p.Length > 3 && float.TryParse(p[3].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float gl)) o.Gloss = gl;
                d[p[0].Trim()] = o;
            }
            return d;
        }
        /// <summary>
        /// Checks the file's write time on every call and reparses when it differs from the stored
        /// stamp. A missing file gives an empty table; an error keeps the previous one. Lookups are
        /// by the entry's model name, not the creature id.
        /// </summary>
        static PartOverride OverrideOf(Entry e)
        {
            try { string pp = PartOverridePath; var stamp = (pp != null && System.IO.File.Exists(pp)) ? System.IO.File.GetLastWriteTimeUtc(pp) : DateTime.MinValue;
                  if (stamp != s_partOvStamp) { s_partOv = stamp == DateTime.MinValue ? new Dictionary<string, PartOverride>(StringComparer.OrdinalIgnoreCase) : ParsePartOverrides(System.IO.File.ReadAllText(pp)); s_partOvStamp = stamp; } }
            catch { }
            return e != null && e.Model != null && s_partOv.TryGetValue(e.Model, out var o) ? o : null;
        }
        /// <summary>
        /// Each of these three reads the override first and falls back to the entry; gloss
        /// overrides count only when 0 or above.
        /// </summary>
        static string EffPartTints(Entry e) { var o = OverrideOf(e); return (o != null && o.PartTints != null) ? o.PartTints : e.PartTints; }
        static string EffPartNormal(Entry e) { var o = OverrideOf(e); return (o != null && o.PartNormal != null) ? o.PartNormal : e.PartNormal; }
        static float EffGloss(Entry e) { var o = OverrideOf(e); return (o != null && o.Gloss >= 0f) ? o.Gloss : e.Gloss; }
        /// <summary>
        /// Turning an id off moves its entry into s_switchedOff; turning it on moves it back.
        /// Repeating either has no further effect, and the return value is whether Map holds the id
        /// afterwards.
        /// </summary>
        internal static bool SwitchEntry(string id, bool off)
        {
            if (off && Map.TryGetValue(id, out var e)) { s_switchedOff[id] = e; Map.Remove(id); }
            else if (!off && s_switchedOff.TryGetValue(id, out var v)) { Map[id] = v; s_switchedOff.Remove(id); }
            return Map.ContainsKey(id);
        }
        /// <summary>
        /// Same as SwitchEntry, but with s_basiliskOff as the store.
        /// </summary>
        internal static bool SwitchModelEntry(string id, bool off)
        {
            if (off && Map.TryGetValue(id, out var e)) { s_basiliskOff[id] = e; Map.Remove(id); }
            else if (!off && s_basiliskOff.TryGetValue(id, out var v)) { Map[id] = v; s_basiliskOff.Remove(id); }
            return Map.ContainsKey(id);
        }
        /// <summary>Vertical span of the skinned vertices in the current pose: catches parts the mesh bounds miss.</summary>
        internal static float PoseHeight(GameObject go)
        {
            // Skins each vertex's y on the CPU: the y from each weighted bone is blended by weight
            // and divided by the weight total. E.g. weights 0.75 at y 1.0 and 0.25 at y 2.0 give
            // 1.25. The result is the span between lowest and highest vertex, or 0 when no vertex
            // counts.
            float minY = float.MaxValue, maxY = float.MinValue;
            foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m = r != null ? r.sharedMesh : null;
                if (m == null) continue;
                Vector3[] vs = m.vertices; BoneWeight[] bw = m.boneWeights; Matrix4x4[] bp = m.bindposes; Transform[] bones = r.bones;
                // Meshes without vertices, with bone weights that don't match the vertex count, or
                // without bones are skipped.
                if (vs.Length == 0 || bw.Length != vs.Length || bones.Length == 0) continue;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length && b < bp.Length; b++) skin[b] = bones[b] != null ? bones[b].localToWorldMatrix * bp[b] : Matrix4x4.identity;
                for (int i = 0; i < vs.Length; i++)
                {
                    BoneWeight w = bw[i];
                    float y = 0f, wt = 0f;
                    if (w.weight0 > 0f && w.boneIndex0 < skin.Length) { y += w.weight0 * skin[w.boneIndex0].MultiplyPoint3x4(vs[i]).y; wt += w.weight0; }
                    if (w.weight1 > 0f && w.boneIndex1 < skin.Length) { y += w.weight1 * skin[w.boneIndex1].MultiplyPoint3x4(vs[i]).y; wt += w.weight1; }
                    if (w.weight2 > 0f && w.boneIndex2 < skin.Length) { y += w.weight2 * skin[w.boneIndex2].MultiplyPoint3x4(vs[i]).y; wt += w.weight2; }
                    if (w.weight3 > 0f && w.boneIndex3 < skin.Length) { y += w.weight3 * skin[w.boneIndex3].MultiplyPoint3x4(vs[i]).y; wt += w.weight3; }
                    if (wt <= 0f) continue;
                    y /= wt;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
            return maxY > minY ? maxY - minY : 0f;
        }
        /// <summary>Whole-rig audit: body box and skin-vertex footprint.</summary>
        internal static void AuditParts(GameObject go, out float meshY, out float meshZHalf, out float skX, out float skZ)
        {
            // Outputs the bounds height and half depth, measured like WorldHeight, and the x and z
            // spans of skinned vertices. For speed, the spans sample every third vertex and use
            // only its first bone.
            bool any = false; Bounds mb = new Bounds();
            Vector3 mn = new Vector3(1e9f, 1e9f, 1e9f), mx = -mn;
            foreach (SkinnedMeshRenderer r in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh m = r != null ? r.sharedMesh : null;
                if (m == null) continue;
                Vector3 s = r.transform.lossyScale;
                var wb = new Bounds(r.transform.position, Vector3.Scale(m.bounds.size, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
                if (!any) { mb = wb; any = true; } else mb.Encapsulate(wb);
                // Skin-vertex extents: where the mesh really is, even when no box is.
                Vector3[] vs = m.vertices; BoneWeight[] bw = m.boneWeights; Matrix4x4[] bp = m.bindposes; Transform[] bones = r.bones;
                if (vs.Length == 0 || bw.Length != vs.Length || bones.Length == 0) continue;
                var skin = new Matrix4x4[bones.Length];
                for (int b = 0; b < bones.Length && b < bp.Length; b++) skin[b] = bones[b] != null ? bones[b].localToWorldMatrix * bp[b] : Matrix4x4.identity;
                for (int i = 0; i < vs.Length; i += 3)
                {
                    BoneWeight w = bw[i];
                    if (w.weight0 <= 0f || w.boneIndex0 >= skin.Length) continue;
                    Vector3 p = skin[w.boneIndex0].MultiplyPoint3x4(vs[i]);
                    mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p);
                }
            }
            meshY = any ? mb.size.y : 0f; meshZHalf = any ? mb.size.z * 0.5f : 0f;
            // Each span is 0 when no vertex was sampled.
            skX = mx.x > mn.x ? mx.x - mn.x : 0f; skZ = mx.z > mn.z ? mx.z - mn.z : 0f;
        }
        /// <summary>
        /// True only for entries that measure height from the skinned pose.
        /// </summary>
        internal static bool RowPoseFlag(string id) => Map.TryGetValue(id, out var e) && e.PoseHeight;
        /// <summary>
        /// Ids whose entries set a target height in metres.
        /// </summary>
        internal static List<string> RowIds()
        {
            var l = new List<string>();
            foreach (var kv in Map) if (kv.Value.Height > 0f) l.Add(kv.Key);
            return l;
        }

        /// <summary>
        /// Settings for one reskin. Zero, false or null values mean "off". Fields with other
        /// defaults: HeightFactor 1 and Tint white leave size and colour unchanged, Gloss -1 keeps
        /// the template's gloss, HornLong -1 leaves blend shapes alone, and CapsuleDir -1 leaves
        /// the capsule alone.
        /// </summary>
        class Entry
        {
            /// <summary>
            /// Asset name suffix: the model loads as "FEF_Model_&lt;Model&gt;" and its fallback
            /// material as "&lt;Model&gt;_Mat".
            /// </summary>
            public string Model;
            /// <summary>
            /// Bundle name to load from; empty means the shared "fefcreatures" bundle.
            /// </summary>
            public string Bundle;
            public float Yaw;
            public float Pitch;
            public string Recolor;
            public bool PlainMaterial;
            public bool NoHaze;
            /// <summary>
            /// Read here only by IsComplete.
            /// </summary>
            public bool Complete;
            public bool KeepNormal;
            public bool PoseHeight;
            /// <summary>
            /// Target height in metres; 0 means scale by the old model's height times HeightFactor.
            /// </summary>
            public float Height;
            public bool Matte;
            public string PartNormal;
            public bool DropToCapsule;
            public float Sink;
            public bool VisualToRoot;
            public string BiteFrom;
            public float BiteRange;
            public float BiteHeight;
            public float BiteWidth;
            public float VisualLift;
            /// <summary>
            /// Chooses ApplyOnBaseRig, which keeps the prefab's skeleton.
            /// </summary>
            public bool BaseRig;
            public Color Glow;
            public float EyeGlow;
            public float LightRange;
            public float CapsuleLength;
            public float CapsuleRadius;
            public Vector3 CapsuleCentre;
            public float ColliderScale;
            public float FlyMin;
            public float FlyMax;
            public string PartTints;
            /// <summary>
            /// Used only when Height is 0: scale = old height / model height × this factor.
            /// </summary>
            public float HeightFactor = 1f;
            public Color Tint = Color.white;
            public float Gloss = -1f;
            public float HornLong = -1f;
            public int CapsuleDir = -1;
        }

        /// <summary>
        /// One line of the override file; a null spec or a Gloss below 0 means the entry's own
        /// value is used.
        /// </summary>
        internal sealed class PartOverride
        {
            public string PartTints;
            public string PartNormal;
            public float Gloss = -1f;
        }
    }
}
