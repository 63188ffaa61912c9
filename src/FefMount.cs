/*
 * Makes the table's beasts rideable and the companion beasts befriendable, and applies the mounts
 * house rule to them. Rig edits each beast's prefab: it sets feeding and taming, speeds and saddle
 * stamina scaled from the stock Lox, the seat collider and an optional stash. RegisterSaddles adds
 * one saddle item per mount and then calls LinkSaddles, which attaches or detaches those saddles
 * and enables their recipes as the rule reads. The Harmony patches gate the stock taming pass,
 * hand-feeding, mounting and drops. Shared static state (Problems, TestRoll, LastBefriend and the
 * counters) is filled here and read back elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// Beasts that can be fed, tamed, saddled and ridden, and small companions that are befriended by feeding them.
    /// </summary>
    public static class FefMount
    {
        /// <summary>
        /// Each Id is matched against a spawned prefab named FEF_&lt;Id&gt; through Of. Foods are
        /// prefab names that Rig resolves, and the speed and stamina values are multipliers on the
        /// stock Lox. The last two entries are companions: they have no saddle and are skipped by
        /// every saddle loop.
        /// </summary>
        public static readonly List<FefMountDef> Table = new List<FefMountDef>
        {
            new FefMountDef
            {
                // Rig turns TamingMinutes into seconds for the Tameable, so 20 minutes becomes a
                // taming time of 1200.
                Id = "GiantBoar", Foods = new[] { "Carrot", "Mushroom", "MushroomYellow" }, TamingMinutes = 20f,
                SaddleName = "Giant Boar Saddle",
                SaddleDesc = "A broad, low saddle strapped behind a giant boar's bristling shoulders. Use it on a tame giant boar, then ride it: sturdy and steady, if not fast.",
                SaddleRecipe = "TrollHide:2,DeerHide:6,LeatherScraps:8", SaddleStation = "piece_workbench", SaddleLevel = 2,
                RunVsLox = 0.85f, WalkVsLox = 0.9f, StaminaVsLox = 0.7f, DrainVsLox = 1.00f, Hover = "Giant boar",
            },
            new FefMountDef
            {
                Id = "DireWolf", Foods = new[] { "RawMeat", "DeerMeat", "WolfMeat" }, TamingMinutes = 25f,
                SaddleName = "Dire Wolf Saddle",
                SaddleDesc = "A light hunting saddle with a high horn to grip. Use it on a tame dire wolf, then ride it: very fast, but it tires quickly.",
                SaddleRecipe = "TrollHide:4,LeatherScraps:10,Bronze:2", SaddleStation = "piece_workbench", SaddleLevel = 3,
                RunVsLox = 1.25f, WalkVsLox = 1.10f, StaminaVsLox = 0.5f, DrainVsLox = 1.3f, Hover = "Dire wolf",
            },
            new FefMountDef
            {
                Id = "Gryphon", Foods = new[] { "RawMeat", "LoxMeat" }, TamingMinutes = 30f,
                SaddleName = "Gryphon Saddle",
                SaddleDesc = "A war saddle with stirrups set behind a gryphon's wings. Use it on a tame gryphon, then ride it: Ascend takes it into the air, and it fights from there.",
                SaddleRecipe = "WolfPelt:4,Iron:4,LeatherScraps:10", SaddleStation = "forge", SaddleLevel = 3,
                RunVsLox = 1.10f, WalkVsLox = 1.00f, StaminaVsLox = 0.9f, DrainVsLox = 1.0f, Flies = true, Hover = "Gryphon",
            },
            new FefMountDef
            {
                Id = "Pegasus", Foods = new[] { "Barley", "Cloudberry" }, TamingMinutes = 30f,
                SaddleName = "Pegasus Saddle",
                SaddleDesc = "A light silver-buckled saddle that sits between a pegasus's wings. Use it on a tame pegasus, then ride it: Ascend takes it into the sky. A pegasus won't carry an evil rider.",
                SaddleRecipe = "LoxPelt:2,LinenThread:12,Silver:4", SaddleStation = "forge", SaddleLevel = 4,
                RunVsLox = 1.20f, WalkVsLox = 1.05f, StaminaVsLox = 1.0f, DrainVsLox = 0.9f, Flies = true, RefusesEvil = true, Hover = "Pegasus", SeatBack = 0.1684f, SeatUp = 0.1053f, TakeoffHold = 0.5f, RiderLegs = new[] { 62f, 22f, 25f, 15f }, WildOnlyDrops = new[] { "FEF_SRD_PegasusFeather" },
            },
            new FefMountDef
            {
                Id = "SaberToothedTiger", Foods = new[] { "RawMeat", "DeerMeat", "WolfMeat" }, TamingMinutes = 30f,
                SaddleName = "Sabertooth Saddle",
                SaddleDesc = "A stout hunting saddle with a fang-carved cantle. Use it on a tame saber-toothed tiger, then ride it: hard-hitting and quick, but it tires.",
                SaddleRecipe = "WolfPelt:4,BlackMetal:6,LeatherScraps:10", SaddleStation = "blackforge", SaddleLevel = 1,
                RunVsLox = 1.15f, WalkVsLox = 1.05f, StaminaVsLox = 0.6f, DrainVsLox = 1.2f, Hover = "Saber-toothed tiger",
            },
            new FefMountDef
            {
                Id = "Mammoth", Foods = new[] { "Barley", "Carrot", "Turnip" }, TamingMinutes = 40f,
                SaddleName = "Mammoth Saddle",
                SaddleDesc = "A great pack saddle with deep panniers slung either side. Use it on a tame mammoth, then ride it: slow and tireless, and the panniers (use them from the ground) hold a stash.",
                SaddleRecipe = "LoxPelt:4,BlackMetal:12,Flax:20", SaddleStation = "blackforge", SaddleLevel = 1,
                RunVsLox = 0.75f, WalkVsLox = 0.85f, StaminaVsLox = 1.5f, DrainVsLox = 0.8f, ExtraStash = true, Hover = "Mammoth",
            },
            new FefMountDef { Id = "BlinkDog",     Foods = new[] { "RawMeat", "DeerMeat", "NeckTail", "WolfMeat" }, Companion = true },
            new FefMountDef { Id = "Pseudodragon", Foods = new[] { "Honey" },                                       Companion = true },
        };

        public static FefMountDef Get(string id)
        {
            // The match ignores case and the first matching entry wins. A null id returns null
            // without scanning the table.
            return id == null ? null : Table.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Which def a spawned beast is (its prefab is FEF_&lt;id&gt;).</summary>
        public static FefMountDef Of(Character c)
        {
            if (c == null) return null;
            string n = c.gameObject.name;
            // Cutting at the first '(' strips a clone suffix, so "FEF_Gryphon(Clone)" becomes
            // "FEF_Gryphon". Get("Gryphon") then finds the entry. A name without the FEF_ prefix
            // gives null.
            int cut = n.IndexOf('(');
            if (cut >= 0) n = n.Substring(0, cut);
            return n.StartsWith("FEF_") ? Get(n.Substring(4)) : null;
        }

        // ---------------------------------------------------------------
        public static bool On => FefCreatureRules.Mounts == null || FefCreatureRules.Mounts.Value;

        /// <summary>
        /// True for companions as well as mounts, since it only asks whether the id is in the
        /// table.
        /// </summary>
        public static bool KeepsTameable(string id) { return Get(id) != null; }

        /// <summary>Whether the beast carries you aloft.</summary>
        public static bool Flies(Character c) { FefMountDef m = Of(c); return m != null && m.Flies; }

        /// <summary>A mount keeps Tameable and gains MonsterAI + the means to ride it.</summary>
        public static void Rig(GameObject prefab, FefMonsterDef d)
        {
            FefMountDef m = Get(d.Id);
            // Prefabs not in the table are left untouched.
            if (m == null) return;
            MonsterAI ai = prefab.GetComponent<MonsterAI>();

            if (m.Companion)
            {
                // The reason is recorded in Problems and logged, and nothing else is applied to
                // the prefab.
                if (ai == null) { Problems[d.Id] = "no MonsterAI: it can't be befriended"; Jotunn.Logger.LogWarning("Companion " + d.Id + ": " + Problems[d.Id]); return; }
                // An existing Tameable is reused; one is added only when missing.
                Tameable tame = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
                // Food names that resolve to no prefab or no ItemDrop are dropped, so the list can
                // end up empty.
                ai.m_consumeItems = m.Foods.Select(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>())
                    .Where(x => x != null).ToList();
                // These three lines only widen: the search range is at least 10, the consume range
                // at least 2, and the search interval at most 4 seconds.
                ai.m_consumeSearchRange = Mathf.Max(ai.m_consumeSearchRange, 10f);
                ai.m_consumeRange = Mathf.Max(ai.m_consumeRange, 2f);
                ai.m_consumeSearchInterval = Mathf.Min(ai.m_consumeSearchInterval, 4f);
                // Companion taming does not use this timer: FefMount_Taming_Patch skips the stock
                // pass for companions, so they become tame through Befriend.
                tame.m_tamingTime = 3600f;
                tame.m_fedDuration = m.FedMinutes * 60f;
                tame.m_commandable = true;
                // With no saddle or saddle item, a companion can be commanded but not ridden.
                tame.m_saddle = null;
                tame.m_saddleItem = null;
                return;
            }

            // A mount needs both MonsterAI and Humanoid. Otherwise it is recorded and logged as a
            // problem and left unchanged.
            if (ai == null || prefab.GetComponent<Humanoid>() == null)
            { Problems[d.Id] = "not a MonsterAI on a Humanoid: it can't be tamed or ridden"; Jotunn.Logger.LogWarning("Mount " + d.Id + ": " + Problems[d.Id]); return; }

            Tameable t = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            ai.m_consumeItems = m.Foods.Select(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>())
                .Where(x => x != null).ToList();
            ai.m_consumeSearchRange = Mathf.Max(ai.m_consumeSearchRange, 10f);
            ai.m_consumeRange = Mathf.Max(ai.m_consumeRange, 2f);
            ai.m_consumeSearchInterval = Mathf.Min(ai.m_consumeSearchInterval, 4f);
            // Boar: 20 × 60 = 1200.
            t.m_tamingTime = m.TamingMinutes * 60f;
            t.m_fedDuration = m.FedMinutes * 60f;
            t.m_commandable = true;

            // What it rides at, in lox-speeds.
            GameObject lox = PrefabManager.Cache.GetPrefab<GameObject>("Lox");
            // Speeds are set only when both the Lox and this prefab have a Character. Otherwise
            // the prefab keeps its own speeds.
            Character loxC = lox != null ? lox.GetComponent<Character>() : null;
            Character me = prefab.GetComponent<Character>();
            if (loxC != null && me != null)
            {
                // For the giant boar, run speed is the Lox run speed × 0.85 and walk speed is the
                // Lox walk speed × 0.9. m_speed is then raised to at least the new walk speed.
                me.m_runSpeed = loxC.m_runSpeed * m.RunVsLox;
                me.m_walkSpeed = loxC.m_walkSpeed * m.WalkVsLox;
                me.m_speed = Mathf.Max(me.m_speed, me.m_walkSpeed);
            }

            // Flapping wings need a flyer with a positive SeatBack and a complete model. In the
            // table only the Pegasus sets SeatBack. The hover flag passed to FefFlyingSteed.Rig is
            // true only for a flyer that does not get the wings.
            bool flaps = m.Flies && m.SeatBack > 0f && FefCreatureModels.IsComplete(d.Id);
            FefFlyingSteed.Rig(prefab, m.Hover, m.Flies && !flaps, SaddleItem(m));
            if (flaps && prefab.GetComponent<FefHippogriffWings>() == null) prefab.AddComponent<FefHippogriffWings>();

            // The seat steps below run only when the Tameable has a saddle.
            Sadle seat = t.m_saddle;
            if (seat != null) SeatCollider(seat);

            if (seat != null && FefSaddleFit.StyleFor(d.Id) != null && prefab.GetComponent<FefSaddleLook>() == null)
                prefab.AddComponent<FefSaddleLook>();

            // Only the Mammoth entry sets ExtraStash.
            if (seat != null && m.ExtraStash) AddStash(seat);

            // Searches inactive children too, so the stock Lox saddle is found even when disabled.
            Sadle vanilla = lox != null ? lox.GetComponentInChildren<Sadle>(true) : null;
            if (seat != null && vanilla != null)
            {
                // For the giant boar, max stamina is the Lox value × 0.7 and drain is × 1.00.
                // Regen rates are copied unchanged from the Lox.
                seat.m_maxStamina = vanilla.m_maxStamina * m.StaminaVsLox;
                seat.m_runStaminaDrain = vanilla.m_runStaminaDrain * m.DrainVsLox;
                seat.m_swimStaminaDrain = vanilla.m_swimStaminaDrain * m.DrainVsLox;
                seat.m_staminaRegen = vanilla.m_staminaRegen;
                seat.m_staminaRegenHungry = vanilla.m_staminaRegenHungry;
            }
        }

        /// <summary>Replaces the seat's colliders with one sphere sized against the seat's scale.</summary>
        public static void SeatCollider(Sadle seat)
        {
            // Includes inactive children, and all of those colliders are removed. The layer of the
            // first one is kept for the new sphere.
            Collider[] hit = seat.GetComponentsInChildren<Collider>(true);
            int layer = hit.Length > 0 ? hit[0].gameObject.layer : seat.gameObject.layer;
            foreach (Collider c in hit) UnityEngine.Object.DestroyImmediate(c);
            SphereCollider s = seat.gameObject.AddComponent<SphereCollider>();
            seat.gameObject.layer = layer;
            // Dividing by the seat's world x-scale keeps the world radius near SeatRadius. At
            // scale 2 the local radius is 0.225. The 0.05 floor prevents dividing by zero or
            // near-zero scales.
            float sc = Mathf.Max(0.05f, seat.transform.lossyScale.x);
            s.radius = SeatRadius / sc;
            // The centre sits 0.1 world units above the seat origin, scaled the same way.
            s.center = Vector3.up * (0.1f / sc);
        }

        // ---------------------------------------------------------------
        public const float SeatRadius = 0.45f;
        /// <summary>
        /// A 5 × 3 grid gives a 15-slot stash.
        /// </summary>
        public const int StashW = 5;
        public const int StashH = 3;

        public static void AddStash(Sadle seat)
        {
            // Looking the stash up by name keeps repeated calls from adding a second one.
            if (seat.transform.Find("fef_mount_stash") != null) return;
            ZNetView root = seat.GetComponentInParent<ZNetView>(true);
            if (root == null) return;     // Container dies on a null rootObjectOverride
            GameObject box = new GameObject("fef_mount_stash");
            // In Unity, a component added to an inactive object waits until activation to Awake.
            // Every Container field is therefore set before the box is switched on.
            box.SetActive(false);
            box.layer = seat.gameObject.layer;
            box.transform.SetParent(seat.transform, false);
            // The box sits to the side of the seat, one seat radius out.
            box.transform.localPosition = new Vector3(SeatRadius, 0.1f, 0f);
            box.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.4f, 0.5f);
            Container c = box.AddComponent<Container>();
            c.m_name = "$fef_mount_stash";
            c.m_width = StashW;
            c.m_height = StashH;
            c.m_autoDestroyEmpty = false;
            // Points the container at the mount's ZNetView.
            c.m_rootObjectOverride = root;
            box.SetActive(true);
        }

        public static Container StashOf(Character c)
        {
            if (c == null) return null;
            // StashOf finds the stash by its fixed name, including an inactive one, and returns
            // null if there is none.
            return c.GetComponentsInChildren<Container>(true).FirstOrDefault(x => x.name == "fef_mount_stash");
        }

        // ---------------------------------------------------------------
        public static ItemDrop SaddleItem(FefMountDef m) { return PrefabManager.Instance.GetPrefab(m.SaddlePrefab)?.GetComponent<ItemDrop>(); }

        /// <summary>
        /// Maps a beast id to the reason Rig gave up on it. Nothing in this class clears it.
        /// </summary>
        public static readonly System.Collections.Generic.Dictionary<string, string> Problems = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>The saddles the monsters above are tamed and ridden with.</summary>
        public static void RegisterSaddles(System.Collections.Generic.Dictionary<string, string> loc)
        {
            foreach (FefMountDef m in Table)
            {
                if (m.Companion) continue;
                // A saddle prefab that already exists is skipped, so calling this again registers
                // no duplicate.
                if (PrefabManager.Instance.GetPrefab(m.SaddlePrefab) != null) continue;
                // The recipe starts enabled or disabled by the rule as it reads at registration.
                // LinkSaddles re-applies the rule later.
                ItemConfig cfg = new ItemConfig { Name = "$" + m.SaddleToken, Description = "$" + m.SaddleToken + "_desc", CraftingStation = m.SaddleStation, MinStationLevel = m.SaddleLevel, Amount = 1, Enabled = On };
                foreach (string req in m.SaddleRecipe.Split(','))
                {
                    // "TrollHide:2" gives item TrollHide with amount 2. int.Parse throws on a
                    // malformed amount.
                    string[] p = req.Split(':');
                    cfg.AddRequirement(new RequirementConfig(p[0].Trim(), int.Parse(p[1]), 0, true));
                }
                // Each saddle is cloned from the stock Lox saddle item.
                var item = new CustomItem(m.SaddlePrefab, "SaddleLox", cfg);
                var shared = item.ItemDrop.m_itemData.m_shared;
                // Saddles weigh 8, stack to 1 and can be teleported.
                shared.m_weight = 8f; shared.m_maxStackSize = 1; shared.m_teleportable = true;
                ItemManager.Instance.AddItem(item);
                // Localization keys are stored without the "$" that the item config uses.
                loc[m.SaddleToken] = m.SaddleName;
                loc[m.SaddleToken + "_desc"] = m.SaddleDesc;
            }
            // Attaches the new saddles to the mount prefabs straight away.
            LinkSaddles();
        }

        /// <summary>Re-pointed when the rule flips, and once after the saddles are registered.</summary>
        public static void LinkSaddles()
        {
            foreach (FefMountDef m in Table)
            {
                if (m.Companion) continue;
                // Mounts whose prefab or Tameable is missing, or whose saddle item is not
                // registered, keep their current saddle item.
                GameObject prefab = PrefabManager.Instance.GetPrefab(m.PrefabName);
                Tameable t = prefab != null ? prefab.GetComponent<Tameable>() : null;
                ItemDrop saddle = SaddleItem(m);
                // Rule off: the Tameable gets no saddle item. Rule on: it gets the registered
                // saddle.
                if (t != null && saddle != null) t.m_saddleItem = On ? saddle : null;
                // Before ObjectDB exists no recipe is found, so only the Tameable link changes.
                Recipe recipe = ObjectDB.instance != null
                    ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r != null && r.m_item != null && r.m_item.name == m.SaddlePrefab)
                    : null;
                // Recipes are matched by the name of the item they produce.
                if (recipe != null) recipe.m_enabled = On;
            }
        }

        /// <summary>The rule: off, these beasts can't be tamed; every other creature tames as it always did.</summary>
        public static bool CanTame(Tameable t)
        {
            // Taming is refused only when the rule is off and the creature is one of the table's
            // beasts.
            return On || t == null || Of(t.GetComponent<Character>()) == null;
        }

        public static bool IsCompanion(Tameable t)
        {
            // A null Tameable, or a creature that is not in the table, gives false.
            return t != null && Of(t.GetComponent<Character>())?.Companion == true;
        }

        /// <summary>Is the item what a companion eats. By prefab or shared name.</summary>
        public static bool Eats(FefMountDef m, ItemDrop.ItemData item)
        {
            if (m == null || item == null) return false;
            // An item with no drop prefab can still match through its shared name.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            // A food matches by prefab name, or by the shared name of that food's ObjectDB prefab.
            return m.Foods.Any(f => f == prefab || ObjectDB.instance?.GetItemPrefab(f)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name == item.m_shared.m_name);
        }

        /// <summary>
        /// A companion goes from hostile to following when it has eaten. An evil player has to pass an
        /// Animal Handling check against the companion's DC; anyone else befriends it outright.
        /// </summary>
        public static bool Befriend(Tameable t, Player p)
        {
            Character c = t != null ? t.GetComponent<Character>() : null;
            FefMountDef m = Of(c);
            // Non-companions and companions that are already tame return false. A null character
            // gives a null def first, so IsTamed is never called on null.
            if (m == null || !m.Companion || c.IsTamed()) return false;

            string name = Localization.instance.Localize(c.m_name);
            // With the rule off, only LastBefriend changes; no counter moves.
            if (!On) { LastBefriend = "rule off"; return false; }

            bool ok; string roll = "";
            // Only an evil player rolls. Anyone else, including a null player, befriends outright.
            if (p != null && FefBestiaryBatch.IsEvil(p))
            {
                // A fixed TestRoll is compared directly to the DC: a TestRoll of 12 against a DC
                // of 13 refuses.
                if (TestRoll >= 0) { int t20 = TestRoll; ok = t20 >= m.BefriendDc; roll = $" (Animal Handling {t20} vs DC {m.BefriendDc})"; }
                else { ok = FefSkills.Check(p, Skill.AnimalHandling, m.BefriendDc, "Befriending", out roll); roll = $" ({roll})"; }
            }
            else ok = true;
            // A refusal counts in Refused, records the roll and shows the player a centred
            // message.
            if (!ok)
            {
                Refused++; LastBefriend = "refused" + roll;
                if (p != null) p.Message(MessageHud.MessageType.Center, $"{name}: {FefLoc.L("it eats, but keeps its distance")}" + roll);
                return false;
            }

            // Takes network ownership before taming when another peer holds it.
            if (t.m_nview != null && t.m_nview.IsValid() && !t.m_nview.IsOwner()) t.m_nview.ClaimOwnership();
            t.Tame();
            Befriended++; LastBefriend = "befriended" + roll;
            if (p != null) p.Message(MessageHud.MessageType.Center, $"{name}: {FefLoc.L("it trusts you now, follows and fights beside you")}" + roll);
            // Returns whether the creature is tame after Tame ran, not just that it was attempted.
            return c.IsTamed();
        }

        // ---------------------------------------------------------------
        // Counters for the tool to read back
        // ---------------------------------------------------------------

        /// <summary>-1: the real roll. 0..20: that roll, for tests.</summary>
        public static int TestRoll = -1;

        /// <summary>
        /// Befriend sets this to "rule off", "refused" or "befriended", with any roll text
        /// appended.
        /// </summary>
        public static string LastBefriend = "";   // befriended / refused, for the report
        /// <summary>
        /// Incremented only in Befriend and never reset in this class.
        /// </summary>
        public static int Befriended, Refused;    // counters for the report and the tool
    }

    /// <summary>
    /// Keeps the ground-tilt normal of a ridden beast normalized.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
    public static class FefMount_GroundTilt_Patch
    {
        /// <summary>
        /// Counts how many tilt normals the postfix has rescaled.
        /// </summary>
        public static int Fixed;
        static void Postfix(Character __instance)
        {
            // Runs only for creatures that use ground tilt and have a rider.
            if (__instance.m_groundTilt == Character.GroundTiltType.None || !__instance.HaveRider()) return;
            Vector3 n = __instance.m_groundTiltNormal;
            float m = n.magnitude;
            // A near-zero normal is left alone. A normal of length 0.9 is divided by 0.9 to bring
            // it back to length 1.
            if (m > 0.001f && Mathf.Abs(m - 1f) > 0.001f) { __instance.m_groundTiltNormal = n / m; Fixed++; }
        }
    }

    // ---------------------------------------------------------------
    // hooks
    // ---------------------------------------------------------------

    /// <summary>
    /// The stock taming pass.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
    public static class FefMount_Taming_Patch
    {
        static bool Prefix(Tameable __instance)
        {
            // Returning false skips the stock taming pass for table beasts while the rule is off.
            if (!FefMount.CanTame(__instance)) return false;
            // Companions always skip the stock pass; Befriend tames them instead.
            if (FefMount.IsCompanion(__instance)) return false; // a friend, not a pet
            return true;
        }
    }

    /// <summary>
    /// Feeding a companion by hand: the food is what it eats, and befriending is a check.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    public static class FefMount_Feed_Patch
    {
        static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            FefMountDef m = FefMount.Of(__instance.GetComponent<Character>());
            // Non-companions, tame companions and other creatures take the stock UseItem.
            if (m == null || !m.Companion || __instance.IsTamed()) return true;      // the stock thing, for everything else
            // Food the companion does not eat also goes to the stock path.
            if (!FefMount.Eats(m, item)) return true;

            // One item is used up even if the befriending roll then fails.
            user.GetInventory().RemoveOneItem(item);
            if (__instance.m_sootheEffect != null) __instance.m_sootheEffect.Create(__instance.transform.position, Quaternion.identity);
            __instance.ResetFeedingTimer();
            // The Befriend result is ignored: the feeding counts as handled whether the companion
            // accepts or refuses.
            FefMount.Befriend(__instance, user as Player);
            __result = true;
            // Skips the stock UseItem, with __result already set to true.
            return false;
        }
    }

    /// <summary>
    /// A companion that eats on its own is befriended by the closest player.
    /// </summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    public static class FefMount_Ate_Patch
    {
        static void Postfix(Tameable __instance)
        {
            // Only untamed companions react to food they ate on their own.
            if (!FefMount.IsCompanion(__instance) || __instance.IsTamed()) return;
            // The closest player within 20 units gets the credit. With no one in range the player
            // is null, and Befriend then tames outright.
            FefMount.Befriend(__instance, Player.GetClosestPlayer(__instance.transform.position, 20f));
        }
    }

    /// <summary>
    /// A mount that refuses evil riders won't let an evil player into the saddle, and tells the player why.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
    public static class FefMount_Rider_Patch
    {
        public static int Refused;
        static bool Prefix(Sadle __instance, Humanoid character, bool repeat, ref bool __result)
        {
            // Repeat interactions and non-player users pass through to the stock Interact.
            if (repeat || !(character is Player p)) return true;
            FefMountDef m = FefMount.Of(__instance.GetCharacter());
            // Only mounts with RefusesEvil turn away evil players; in the table that is just the
            // Pegasus.
            if (m == null || !m.RefusesEvil || !FefBestiaryBatch.IsEvil(p)) return true;
            Refused++;
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The pegasus shies away: it won't carry an evil rider."));
            // Refuses the interaction and skips the stock Interact.
            __result = false;
            return false;
        }
    }

    /// <summary>Drops that only a wild beast gives: a tamed or summoned one drops none of them.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    public static class FefMount_WildDrops_Patch
    {
        static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            Character c = __instance.m_character;
            FefMountDef m = FefMount.Of(c);
            // Wild, unsummoned beasts keep their full drop list. Entries without WildOnlyDrops are
            // never changed.
            if (m == null || m.WildOnlyDrops == null || __result == null || (!c.IsTamed() && !FefSummons.IsSummon(c))) return;
            // Drops are matched by prefab name and removed from the generated list in place.
            __result.RemoveAll(kv => kv.Key != null && m.WildOnlyDrops.Contains(kv.Key.name));
        }
    }
}
