/*
 * Spawns debug clones of creature prefabs in front of the local player and writes text dumps of
 * their animation rigs and weapon/attack data to the BepInEx log, with short status lines on the
 * in-game console. RunAndLog resolves a lowercase species key to a source prefab, gets a cached
 * template through GetTemplate and CreateTemplate, replaces any earlier clone of that species, and
 * passes the new instance to LogRig. The _templates and _lastSpawned dictionaries are shared
 * across calls, so templates are built once and Despawn can remove every clone still tracked.
 * RunAndLogRangedWeapon takes any prefab name, spawns a short-lived instance, and uses reflection
 * helpers (DumpWeaponFields, DumpAttackFields, AllInstanceFields, Describe) to print matching
 * fields before destroying it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// DEBUG-ONLY diagnostic for the Wild Shape rig-swap work.
    ///
    /// Spawns a clone of a creature prefab in front of the local player and dumps
    /// where its Animator lives in the hierarchy, what its Avatar and
    /// RuntimeAnimatorController look like, and which animation clips and events
    /// come attached to it.
    ///
    /// Usage:
    ///   wildshapedebug            -> every species in the table below
    ///   wildshapedebug boar       -> just one (any of the lowercase keys below)
    /// Logs go to BepInEx/LogOutput.log (search for "[WildShapeDebug]"), not the
    /// in-game console - the full rig dump is too large for it.
    /// </summary>
    public static class WildShapeDiagnostics
    {
        // lowercase key -> source prefab the debug template is cloned from. Prefab names
        // starting with "FEF_" are looked up through ZNetScene/PrefabManager instead of
        // being cloned by name.
        private static readonly Dictionary<string, string> SpeciesVanillaNames =
            new Dictionary<string, string>
            {
                { "boar", "Boar" },
                { "bear", "Bjorn" },
                { "wolf", "Wolf" },
                { "deer", "Deer" },
                { "neck", "Neck" },
                { "lox", "Lox" },
                { "moose", "Moose" },
                { "asksvin", "Asksvin" },
                { "gull", "Seagal" },
                { "crow", "Crow" },
                { "bat", "Bat" },
                { "volture", "Volture" },
                { "fish", "Fish1" },
                { "seal", "Seal" },
                { "giantrat", "FEF_GiantRat" },
                { "giantfrog", "FEF_GiantFrog" },
                { "giantsnake", "FEF_GiantPoisonousSnake" },
                { "giantspider", "FEF_GiantSpider" },
                { "stirge", "FEF_Stirge" },
                { "airelemental", "FEF_AirElemental" },
                { "owlbear", "FEF_Owlbear" },
            };
        /// <summary>Whether the given name (case-insensitive) is one of the keys of
        /// SpeciesVanillaNames.</summary>
        public static bool IsKnownSpecies(string species)
        {
            // Lowercases before the lookup because every dictionary key is lowercase, so "Boar"
            // and "BOAR" both match; a null name returns false instead of throwing.
            return species != null && SpeciesVanillaNames.ContainsKey(species.ToLowerInvariant());
        }
        /// <summary>
        /// Each call fully handles one species: it checks the player, validates the key, gets or
        /// builds the template, despawns the previous clone of that species, spawns a new one and
        /// logs its rig. Every failure path prints one console line and returns.
        /// </summary>
        public static void RunAndLog(string species)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("wildshapedebug: no local player.");
                return;
            }

            // Same normalisation as IsKnownSpecies; the normalised key is used for the template
            // cache, the spawn tracking and the distance check below.
            string key = species?.ToLowerInvariant();
            if (key == null || !SpeciesVanillaNames.TryGetValue(key, out string vanillaSource))
            {
                Console.instance?.Print($"wildshapedebug: unknown species \"{species}\".");
                return;
            }

            // Used for console text, the instance name and the log header; for example "giantrat"
            // becomes "Giantrat".
            string label = Capitalize(key);
            // Returns the cached template when one exists; a null result means the source prefab
            // could not be found or cloned, and nothing has been spawned yet.
            GameObject template = GetTemplate(key);
            if (template == null)
            {
                Console.instance?.Print($"wildshapedebug: couldn't clone \"{label}\" (vanilla source \"{vanillaSource}\") - is that still the right vanilla prefab name in this build? See FairyWildShapeDebug.cs's header comment.");
                return;
            }

            // The try wraps despawning, spawning and the rig dump, so an exception there logs the
            // full exception as a warning and prints only a short console pointer.
            try
            {
                // Despawn any previous debug clone of THIS species first, so repeated runs
                // don't stack identical clones in front of the player.
                DespawnOne(key);

                // Lox and Moose are large, so they spawn farther out than the other species.
                float distance = (key == "lox" || key == "moose") ? 8f : 4f;
                // With the player at the origin facing +z, a boar lands at (0, 1.5, 4) and a lox
                // at (0, 1.5, 8); the 1.5 lift keeps the spawn point above the player's feet.
                Vector3 spawnPoint = player.transform.position + player.transform.forward * distance + Vector3.up * 1.5f;

                // Using the player's rotation makes the clone face the same way the player does.
                GameObject instance = UnityEngine.Object.Instantiate(
                    template,
                    spawnPoint,
                    player.transform.rotation);
                // Forces the instance active whatever state the template was left in, so its
                // Animator and components are live while being inspected.
                instance.SetActive(true);
                instance.name = label + "_WildShapeDebugInstance";
                // Recorded after a successful spawn so DespawnOne can destroy exactly this
                // instance on the next run or on Despawn.
                _lastSpawned[key] = instance;

                Console.instance?.Print($"wildshapedebug: spawned a debug {label} a few metres in front of you - full rig dump is going to the BepInEx log now (not the in-game console, it's too much text). Look for \"[WildShapeDebug]\" in LogOutput.log.");

                // Runs after the console message, so the player sees the pointer to the log even
                // when the dump itself throws.
                LogRig(label, instance);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"wildshapedebug: exception while logging {label}'s rig: {e}");
                Console.instance?.Print($"wildshapedebug: hit an exception logging {label} - see the BepInEx log.");
            }
        }

        /// <summary>
        /// Runs the species one after another in AllSpecies order; each spawns its own clone and
        /// writes its own dump block, and a species whose template can't be made only prints a
        /// console line before the loop moves on.
        /// </summary>
        public static void RunAndLogAll()
        {
            foreach (string species in AllSpecies)
            {
                RunAndLog(species);
            }
        }

        public static void Despawn()
        {
            // Taken before the loop because DespawnOne removes entries, which would leave the
            // dictionary empty by the time the message is chosen.
            bool any = _lastSpawned.Count > 0;
            // Iterates a copy of the keys, because DespawnOne removes entries and changing a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (string species in new List<string>(_lastSpawned.Keys))
            {
                DespawnOne(species);
            }
            Console.instance?.Print(any ? "wildshapedebug: despawned the debug clone(s)." : "wildshapedebug: nothing to despawn.");
        }

        private static void DespawnOne(string key)
        {
            // Unity's overloaded null check also skips a clone already destroyed by some other
            // means, so Destroy is never called on a dead object.
            if (_lastSpawned.TryGetValue(key, out GameObject existing) && existing != null)
            {
                UnityEngine.Object.Destroy(existing);
            }
            // Removed even when nothing was destroyed, so stale or destroyed entries don't linger
            // in the tracking map.
            _lastSpawned.Remove(key);
        }

        /// <summary>
        /// Returns null for unknown keys and for failed creation; because failures are not cached,
        /// a later call retries the clone.
        /// </summary>
        internal static GameObject GetTemplate(string species)
        {
            string key = species?.ToLowerInvariant();
            if (key == null || !SpeciesVanillaNames.TryGetValue(key, out string vanillaSource))
            {
                return null;
            }

            // Cached per species key so each template is cloned at most once.
            if (_templates.TryGetValue(key, out GameObject cached) && cached != null)
            {
                // Unity's null check on the cached object means a destroyed template falls through
                // and gets rebuilt.
                return cached;
            }

            // The debug prefab name is derived from the key, for example "boar" gives
            // "FairyRace_WildShapeDebug_Boar", so CreateTemplate can find an earlier registration
            // by that name.
            GameObject template = CreateTemplate("FairyRace_WildShapeDebug_" + Capitalize(key), vanillaSource);
            if (template != null)
            {
                // Only successful templates are stored.
                _templates[key] = template;
            }
            return template;
        }

        private static string Capitalize(string s)
        {
            // Only the first character changes; "giantsnake" becomes "Giantsnake", and null or
            // empty input comes back unchanged.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // Checks PrefabManager first (something may already be registered at this name)
        // before cloning from scratch.
        private static GameObject CreateTemplate(string debugPrefabName, string vanillaSourceName)
        {
            // An existing registration under the debug name is reused as is, even when it fails
            // the Animator check below.
            GameObject prefab = PrefabManager.Instance.GetPrefab(debugPrefabName);
            if (prefab != null)
            {
                // Guards against silently diagnosing the wrong prefab - if this name already
                // belongs to something without an Animator, it likely collided with another prefab.
                bool hasAnimator = prefab.GetComponent<Animator>() != null ||
                                   prefab.GetComponentInChildren<Animator>(true) != null;
                // Only a warning is logged; the existing prefab is still returned and used.
                if (!hasAnimator)
                {
                    Jotunn.Logger.LogWarning($"WildShapeDiagnostics: a prefab named \"{debugPrefabName}\" already exists and has no Animator anywhere on it - this name may have collided with something else (vanilla or another mod). See FenringNPC.cs's round-4 note for the shape of bug this check exists to catch.");
                }
                return prefab;
            }

            // FEF_-prefixed sources are resolved as GameObjects (ZNetScene first, then
            // PrefabManager) and cloned from that object; every other source is cloned by name.
            GameObject clone;
            // FEF_ sources are fetched as objects and cloned from that object, while all other
            // sources go through CreateClonedPrefab's name-based overload.
            if (vanillaSourceName.StartsWith("FEF_"))
            {
                // ZNetScene.instance can be null outside a loaded world, in which case the lookup
                // moves straight to PrefabManager.
                GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(vanillaSourceName) : null;
                if (source == null)
                {
                    source = PrefabManager.Instance.GetPrefab(vanillaSourceName);
                }
                // When neither lookup finds the source, clone stays null and the method returns
                // null below.
                clone = source != null ? PrefabManager.Instance.CreateClonedPrefab(debugPrefabName, source) : null;
            }
            else
            {
                clone = PrefabManager.Instance.CreateClonedPrefab(debugPrefabName, vanillaSourceName);
            }
            // Returning null here keeps GetTemplate from caching a failure.
            if (clone == null)
            {
                return null;
            }

            clone.SetActive(true);
            return clone;
        }

        /// <summary>
        /// Collects the whole dump into one StringBuilder and logs it in a single LogInfo call, so
        /// one species' block stays contiguous in the log file.
        /// </summary>
        private static void LogRig(string label, GameObject instance)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"===== [WildShapeDebug] {label} rig dump =====");

            sb.AppendLine($"-- Root GameObject: {instance.name}");
            sb.AppendLine($"   Root components: {ComponentList(instance)}");

            // Passing true includes inactive children, and GetComponentInChildren checks the root
            // itself first, which is why the onRoot test below can be true.
            Animator animator = instance.GetComponentInChildren<Animator>(true);
            if (animator == null)
            {
                sb.AppendLine("-- No Animator found anywhere under this clone. Unexpected for a living creature - flag this before anything else in Phase 1/2/3.");
            }
            else
            {
                // When false, the log gives the Animator's path relative to the clone root, built
                // by PathFrom.
                bool onRoot = animator.gameObject == instance;
                sb.AppendLine(onRoot
                    ? "-- Animator is on the ROOT GameObject."
                    : $"-- Animator is on a CHILD GameObject at path: \"{PathFrom(instance.transform, animator.transform)}\"");

                if (!onRoot)
                {
                    sb.AppendLine($"   Animator GameObject's own components: {ComponentList(animator.gameObject)}");
                }

                // Avatar, controller, parameters and clips are only read when an Animator exists;
                // otherwise the dump goes straight to renderers and hierarchy.
                Avatar avatar = animator.avatar;
                if (avatar == null)
                {
                    sb.AppendLine("   Avatar: none set on this Animator.");
                }
                else
                {
                    sb.AppendLine($"   Avatar: \"{avatar.name}\", isHuman={avatar.isHuman} " +
                                  (avatar.isHuman ? "(HUMANOID - Unity retargeting may be possible; see the rig-swap doc's Tier 2 note - this would be a genuinely different, likely easier situation than Boar/Bear were expected to be in)" : "(GENERIC - no free retargeting; this is the situation Boar/Bear were already expected to be in)") +
                                  $", isValid={avatar.isValid}");
                }

                RuntimeAnimatorController controller = animator.runtimeAnimatorController;
                if (controller == null)
                {
                    sb.AppendLine("   No RuntimeAnimatorController assigned to this Animator.");
                }
                else
                {
                    sb.AppendLine($"   Controller: \"{controller.name}\"");

                    // Parameters are read from the Animator instance rather than the controller
                    // asset.
                    AnimatorControllerParameter[] parameters = animator.parameters;
                    if (parameters == null || parameters.Length == 0)
                    {
                        sb.AppendLine("   Exposed parameters: none.");
                    }
                    else
                    {
                        sb.AppendLine($"   Exposed parameters ({parameters.Length}):");
                        foreach (AnimatorControllerParameter p in parameters)
                        {
                            sb.AppendLine($"     - \"{p.name}\" : {p.type}");
                        }
                    }

                    AnimationClip[] clips = controller.animationClips;
                    // Null clips are dropped, and clips sharing a name keep only their first
                    // occurrence before sorting by name; for example [walk, attack, walk] becomes
                    // [attack, walk].
                    List<AnimationClip> clipList = clips != null
                        ? clips.Where(c => c != null).GroupBy(c => c.name).Select(g => g.First()).OrderBy(c => c.name).ToList()
                        : new List<AnimationClip>();
                    if (clipList.Count == 0)
                    {
                        sb.AppendLine("   Animation clips: none found on the controller.");
                    }
                    else
                    {
                        sb.AppendLine($"   Animation clips ({clipList.Count}):");
                        foreach (AnimationClip clip in clipList)
                        {
                            sb.AppendLine($"     - {clip.name} (length={clip.length:F2}s)");
                        }
                    }

                    // Matching is by lowercase substring, so "Bite_01" matches "bite" and
                    // "AttackCombo" matches both "attack" and "combo" but is listed once.
                    string[] attackKeywords = { "attack", "bite", "claw", "gore", "slam", "swipe", "charge", "peck", "stomp", "kick", "horn", "combo", "throw", "pounce", "headbutt", "hoof", "hooves" };
                    // Case-sensitive exact matches for clip names the keyword list can't catch
                    // by substring alone.
                    string[] explicitAttackClipNames = { "Armature|ArmatureAction.001" };
                    // A clip counts as attack-shaped if any keyword is found in its lowercased
                    // name or if its exact name is in the explicit list.
                    List<AnimationClip> attackClips = clipList.Where(
                        c => attackKeywords.Any(k => c.name.ToLowerInvariant().Contains(k)) ||
                             explicitAttackClipNames.Contains(c.name)).ToList();
                    if (attackClips.Count == 0)
                    {
                        sb.AppendLine("   Attack-shaped clips (by name keyword): none matched - this species may have no distinct attack animation, or it's named differently than this file's attackKeywords list expects.");
                    }
                    else
                    {
                        sb.AppendLine($"   Attack-shaped clips - embedded AnimationEvents ({attackClips.Count} clip(s)):");
                        foreach (AnimationClip clip in attackClips)
                        {
                            AnimationEvent[] events = clip.events;
                            if (events == null || events.Length == 0)
                            {
                                sb.AppendLine($"     - {clip.name} (length={clip.length:F2}s): no embedded AnimationEvents.");
                            }
                            else
                            {
                                sb.AppendLine($"     - {clip.name} (length={clip.length:F2}s), {events.Length} event(s):");
                                foreach (AnimationEvent ev in events)
                                {
                                    // The time is turned into a fraction of the clip; an event at
                                    // 0.5s in a 2.0s clip gives 0.25, printed as 25 % by P0.
                                    // Zero-length clips give 0 instead of dividing by zero.
                                    float frame = clip.length > 0f ? ev.time / clip.length : 0f;
                                    // The string parameter is appended only when it is non-empty,
                                    // to keep the line short.
                                    sb.AppendLine($"         t={ev.time:F3}s ({frame:P0} of clip) -> function \"{ev.functionName}\"" +
                                        (string.IsNullOrEmpty(ev.stringParameter) ? "" : $", stringParameter=\"{ev.stringParameter}\""));
                                }
                            }
                        }
                    }
                }
            }

            // Passing true counts renderers on inactive objects too.
            Renderer[] renderers = instance.GetComponentsInChildren<Renderer>(true);
            sb.AppendLine($"-- Renderer count (quick visual-scale sanity check): {renderers.Length}");

            sb.AppendLine("-- Full transform hierarchy:");
            // Depth 0 starts the root without indentation; AppendHierarchy recurses through every
            // child.
            AppendHierarchy(sb, instance.transform, 0);

            sb.AppendLine($"===== [WildShapeDebug] end of {label} dump =====");

            Jotunn.Logger.LogInfo(sb.ToString());
        }

        private static string ComponentList(GameObject go)
        {
            // Components that come back null are printed as "(null)" instead of throwing on
            // GetType.
            return string.Join(", ", go.GetComponents<Component>().Select(c => c != null ? c.GetType().Name : "(null)"));
        }

        private static void AppendHierarchy(StringBuilder sb, Transform t, int depth)
        {
            // Two spaces per depth level, so a root R with child A and grandchild B prints "- R",
            // "  - A", "    - B".
            sb.AppendLine(new string(' ', depth * 2) + "- " + t.name);
            for (int i = 0; i < t.childCount; i++)
            {
                AppendHierarchy(sb, t.GetChild(i), depth + 1);
            }
        }

        /// <summary>
        /// Builds the slash-separated path from root down to target, leaving out the root's own
        /// name; with R &gt; A &gt; B, PathFrom(R, B) gives "A/B".
        /// </summary>
        private static string PathFrom(Transform root, Transform target)
        {
            if (target == root)
            {
                // A target that is the root itself returns its own name rather than an empty path.
                return target.name;
            }

            List<string> parts = new List<string>();
            // If target is not under root, the loop stops at the scene root and the result is
            // target's full path from there.
            for (Transform t = target; t != null && t != root; t = t.parent)
            {
                parts.Add(t.name);
            }
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>
        /// Dumps what a vanilla prefab carries for weapons and attacks: its Humanoid's
        /// inventory items' attack fields, plus the Humanoid's own "weapon"/"unarmed"
        /// and "attack" fields.
        ///
        /// Usage: wildshapeweapondebug &lt;vanillaPrefabName&gt; (exact prefab name,
        /// e.g. "Greydwarf", "Greyling", "Hen"). The template is cloned via PrefabManager
        /// the first time each prefab name is requested; the spawned instance is
        /// destroyed again after reading.
        /// </summary>
        public static void RunAndLogRangedWeapon(string vanillaPrefabName)
        {
            // Unlike RunAndLog, this accepts any prefab name and does not use the species table,
            // the template cache or spawn tracking.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance?.Print("wildshapeweapondebug: no local player.");
                return;
            }

            if (string.IsNullOrEmpty(vanillaPrefabName))
            {
                Console.instance?.Print("wildshapeweapondebug <vanillaPrefabName> - e.g. \"wildshapeweapondebug Greydwarf\".");
                return;
            }

            // Debug name derived from the input, for example "Greydwarf" gives
            // "FairyRace_WeaponDebug_Greydwarf", so later runs find and reuse the registered
            // clone.
            string debugPrefabName = "FairyRace_WeaponDebug_" + vanillaPrefabName;
            // An already registered debug prefab is reused; otherwise a new one is cloned by name.
            GameObject template = PrefabManager.Instance.GetPrefab(debugPrefabName)
                                  ?? PrefabManager.Instance.CreateClonedPrefab(debugPrefabName, vanillaPrefabName);
            if (template == null)
            {
                Console.instance?.Print($"wildshapeweapondebug: couldn't clone \"{vanillaPrefabName}\" - is that the right real vanilla prefab name? (Bear needed \"Bjorn\" instead - same risk here.)");
                return;
            }

            template.SetActive(true);
            // Declared outside the try so the finally block can destroy the instance even when
            // inspection throws.
            GameObject instance = null;
            try
            {
                // Same placement rule as RunAndLog at the fixed 4-metre distance.
                Vector3 spawnPoint = player.transform.position + player.transform.forward * 4f + Vector3.up * 1.5f;
                instance = UnityEngine.Object.Instantiate(template, spawnPoint, player.transform.rotation);
                instance.SetActive(true);
                instance.name = vanillaPrefabName + "_WeaponDebugInstance";

                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"===== [WildShapeWeaponDebug] {vanillaPrefabName} ranged-weapon dump =====");
                sb.AppendLine($"Root components: {string.Join(", ", instance.GetComponents<Component>().Select(c => c != null ? c.GetType().Name : "(null)"))}");

                // Checks the root first, then children including inactive ones.
                Humanoid humanoid = instance.GetComponent<Humanoid>() ?? instance.GetComponentInChildren<Humanoid>(true);
                if (humanoid == null)
                {
                    sb.AppendLine("No Humanoid component found anywhere on this clone - this creature may not use the Inventory/ItemData/Attack weapon system at all, and its ranged attack (if any) is likely driven by a different, not-yet-identified component instead.");
                }
                else
                {
                    Inventory inventory = humanoid.GetInventory();
                    if (inventory == null)
                    {
                        sb.AppendLine("Humanoid found, but GetInventory() returned null.");
                    }
                    else
                    {
                        List<ItemDrop.ItemData> items = inventory.GetAllItems();
                        sb.AppendLine($"Inventory has {items.Count} item(s):");
                        foreach (ItemDrop.ItemData item in items)
                        {
                            // Each item's shared data is dumped under the item's m_name label.
                            DumpAttackFields(sb, item.m_shared, item.m_shared.m_name);
                        }
                        // Checked after the loop, so the empty note follows the "0 item(s)" header
                        // line.
                        if (items.Count == 0)
                        {
                            sb.AppendLine("  (empty - this creature's ranged attack, if any, isn't coming from an inventory item)");
                        }
                    }

                    sb.AppendLine("Humanoid's own fields containing \"weapon\" or \"unarmed\":");
                    // Weapon-named fields are listed first, then the Humanoid's own attack-named
                    // fields.
                    DumpWeaponFields(sb, humanoid, "Humanoid");
                    DumpAttackFields(sb, humanoid, "Humanoid");
                }

                sb.AppendLine($"===== [WildShapeWeaponDebug] end of {vanillaPrefabName} dump =====");
                Jotunn.Logger.LogInfo(sb.ToString());
                Console.instance?.Print($"wildshapeweapondebug: dumped {vanillaPrefabName}'s weapon/attack data - see \"[WildShapeWeaponDebug]\" in the BepInEx log.");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"wildshapeweapondebug: exception inspecting {vanillaPrefabName}: {e}");
                Console.instance?.Print($"wildshapeweapondebug: hit an exception - see the BepInEx log.");
            }
            finally
            {
                // Transient instance only - destroyed once its data has been read.
                if (instance != null)
                {
                    // Destroy takes effect at the end of the frame, after the dump has already
                    // been built and logged.
                    UnityEngine.Object.Destroy(instance);
                }
            }
        }

        /// <summary>
        /// Reflects over every instance field in the type hierarchy and prints each one whose
        /// lowercased name contains "weapon" or "unarmed", with its declaring type and value.
        /// </summary>
        private static void DumpWeaponFields(StringBuilder sb, object obj, string label)
        {
            if (obj == null)
            {
                sb.AppendLine($"  - \"{label}\": object is null.");
                return;
            }
            Type t = obj.GetType();
            bool any = false;
            foreach (FieldInfo f in AllInstanceFields(t))
            {
                string lower = f.Name.ToLowerInvariant();
                if (!lower.Contains("weapon") && !lower.Contains("unarmed"))
                {
                    continue;
                }
                any = true;
                object val = f.GetValue(obj);
                sb.AppendLine($"  - \"{label}\".{f.Name} (on {f.DeclaringType?.Name}) : {f.FieldType.Name} = {Describe(val)}");
                // Non-primitive values get one level of nested attack-field dump.
                if (val != null && !f.FieldType.IsPrimitive && f.FieldType != typeof(string))
                {
                    DumpAttackFields(sb, val, $"{label}.{f.Name}");
                }
            }
            // Written only when no field matched anywhere, so an empty section is never silent.
            if (!any)
            {
                sb.AppendLine($"  - \"{label}\": no field with \"weapon\" or \"unarmed\" in its name found anywhere on {t.Name}'s type hierarchy.");
            }
        }

        private static IEnumerable<FieldInfo> AllInstanceFields(Type type)
        {
            // Walk the full base-class chain explicitly, since BindingFlags.FlattenHierarchy
            // only applies to static members and private base-class fields aren't returned otherwise.
            Type t = type;
            // The iterator is lazy; the loop ends after System.Object, whose BaseType is null.
            // Same-named fields at different levels are each yielded.
            while (t != null)
            {
                // DeclaredOnly keeps public inherited fields from being returned again at each
                // level of the walk.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return f;
                }
                t = t.BaseType;
            }
        }

        /// <summary>
        /// Used both for item shared data and for Humanoid instances; the object parameter accepts
        /// any type, and the label sets the printed prefix.
        /// </summary>
        private static void DumpAttackFields(StringBuilder sb, object shared, string itemLabel)
        {
            if (shared == null)
            {
                sb.AppendLine($"  - \"{itemLabel}\": shared data is null.");
                return;
            }
            Type t = shared.GetType();
            bool anyAttackField = false;
            foreach (FieldInfo f in AllInstanceFields(t))
            {
                string lower = f.Name.ToLowerInvariant();
                // Matches in any case, so names such as "m_attack" and "m_secondaryAttack" are
                // both included.
                if (!lower.Contains("attack"))
                {
                    continue;
                }
                anyAttackField = true;
                object val = f.GetValue(shared);
                sb.AppendLine($"  - \"{itemLabel}\".{f.Name} : {f.FieldType.Name} = {Describe(val)}");

                // If this is a nested non-primitive (like ItemData.Attack on a weapon),
                // list its GameObject and projectile-named fields one level deep.
                if (val != null && !f.FieldType.IsPrimitive && f.FieldType != typeof(string))
                {
                    // Uses the value's runtime type rather than the declared field type, so fields
                    // of a derived value are found too.
                    foreach (FieldInfo inner in AllInstanceFields(val.GetType()))
                    {
                        // Only GameObject-typed fields and fields whose lowercased name contains
                        // "proj" are printed, which keeps the nested dump short.
                        if (inner.FieldType == typeof(GameObject) || inner.Name.ToLowerInvariant().Contains("proj"))
                        {
                            object innerVal = inner.GetValue(val);
                            sb.AppendLine($"      -> \"{itemLabel}\".{f.Name}.{inner.Name} : {inner.FieldType.Name} = {Describe(innerVal)}");
                        }
                    }
                }
            }
            // Printed once per object when no attack-named field was found.
            if (!anyAttackField)
            {
                sb.AppendLine($"  - \"{itemLabel}\": no field with \"attack\" in its name found on {t.Name}.");
            }
        }

        /// <summary>
        /// Turns a field value into one printable string: null, Unity objects by name, strings
        /// quoted, collections as bracketed lists, anything else by ToString.
        /// </summary>
        private static string Describe(object val)
        {
            if (val == null)
            {
                return "(null)";
            }
            if (val is UnityEngine.Object uo)
            {
                // Unity's overloaded != separates a live object from a destroyed one that is still
                // referenced.
                return uo != null ? $"\"{uo.name}\"" : "(null UnityEngine.Object)";
            }
            // Strings are checked before IEnumerable because string is enumerable, and would
            // otherwise print as a list of characters.
            if (val is string s)
            {
                return $"\"{s}\"";
            }
            if (val is System.Collections.IEnumerable enumerable)
            {
                List<string> items = new List<string>();
                // Each element is described recursively, so a list of two GameObjects prints as
                // ["A", "B"] and nested lists nest.
                foreach (object o in enumerable)
                {
                    items.Add(Describe(o));
                }
                return items.Count > 0 ? $"[{string.Join(", ", items)}]" : "[] (empty)";
            }
            return val.ToString();
        }

        /// <summary>
        /// Static field initialisers run in textual order, so this works only because
        /// SpeciesVanillaNames is declared above; it captures the keys once, in the dictionary's
        /// enumeration order.
        /// </summary>
        public static readonly string[] AllSpecies = SpeciesVanillaNames.Keys.ToArray();
        // lowercase species key -> the cloned debug template, so each is cloned only once.
        private static readonly Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>();
        // lowercase species key -> the most recently spawned debug instance, so the previous
        // clone can be despawned before spawning a new one.
        private static readonly Dictionary<string, GameObject> _lastSpawned = new Dictionary<string, GameObject>();
    }
}
