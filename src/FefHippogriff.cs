/*
 * Defines the hippogriff creature: its prefab setup, a craftable saddle, skittish behaviour while
 * wild, and a saddle model shown when it is saddled. FefHippogriffMount sizes and rigs the prefab
 * from the Deer prefab and registers the saddle item. Harmony patches on MonsterAI clear targets
 * and attacks for untamed hippogriffs and pass each AI update to Skittish. Skittish keeps
 * per-instance fear state in dictionaries keyed by instance ID. Another patch strips feather drops
 * from tamed ones, and FefHippoSaddleLook, added in Rig, reparents the saddle attach point and
 * builds the saddle model once the saddle is active.
 */
using System; using System.Collections.Generic; using System.Linq; using HarmonyLib;
using Jotunn.Managers; using UnityEngine;
namespace FairyRace
{
    public static class FefHippogriffMount
    {
        public const string Id = "Hippogriff";
        public static string PrefabName { get { return "FEF_Hippogriff"; } }
        public const string SaddlePrefab = "FEF_HippogriffSaddle";
        public const string SizeFrom = "Deer";
        /// <summary>
        /// Ranges are world distances that Skittish multiplies by the player's stealth factor;
        /// ScaredFor is how long a scare lasts after its latest trigger and how recent a hit must
        /// be to startle.
        /// </summary>
        public const float FleeRange = 14f;
        public const float NoticeRange = 9f;
        public const float ScaredFor = 4f;
        /// <summary>
        /// Taming and fed durations handed to the Tameable in Rig.
        /// </summary>
        public const float TamingTime = 900f;
        public const float FedFor = 300f;
        /// <summary>
        /// Target height of the hips bone above the prefab root, used by FitHips.
        /// </summary>
        public const float HipsHeight = 1.5f;
        public static readonly string[] Foods = { "Raspberry", "Blueberries", "Cloudberry" };
        public static int Flees;
        /// <summary>
        /// Factors from the latest SizeFix and FitHips calls, reset to 1 at the start of each call.
        /// </summary>
        public static float LastSizeFix = 1f;
        public static float LastHipsFit = 1f;
        /// <summary>
        /// Fear state per Character instance ID: when the current scare ends, where the threat was,
        /// and when the scare episode began.
        /// </summary>
        private static readonly Dictionary<int, float> s_scaredUntil = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector3> s_scaredOf = new Dictionary<int, Vector3>();
        private static readonly Dictionary<int, float> s_scaredSince = new Dictionary<int, float>();
        private static readonly Dictionary<int, bool> s_is = new Dictionary<int, bool>();
        public static void Calm(Character c)
        {
            if (c == null) return;
            int id = c.GetInstanceID();
            s_scaredUntil.Remove(id);
            s_scaredSince.Remove(id);
            s_scaredOf.Remove(id);
        }
        /// <summary>
        /// since falls back to the current time and from to the zero vector when nothing is
        /// recorded; the result is true only while the scare's end time is still ahead.
        /// </summary>
        public static bool Scared(Character c, out float since, out Vector3 from)
        {
            int id = c != null ? c.GetInstanceID() : 0;
            since = s_scaredSince.TryGetValue(id, out float s) ? s : Time.time;
            from = s_scaredOf.TryGetValue(id, out Vector3 f) ? f : Vector3.zero;
            return c != null && s_scaredUntil.TryGetValue(id, out float u) && Time.time < u;
        }
        public static bool Is(Character c)
        {
            if (c == null) return false;
            int id = c.GetInstanceID();
            if (s_is.TryGetValue(id, out bool known)) return known;
            // The cache is emptied outright once it holds more than 4096 entries, so it stays
            // bounded as instances come and go.
            if (s_is.Count > 4096) s_is.Clear();
            string n = c.gameObject.name;
            // Matches the exact prefab name or a clone name such as "FEF_Hippogriff(Clone)", but
            // not "FEF_HippogriffSaddle", since the character after the prefix must be '('.
            bool result = n == PrefabName || (n.StartsWith(PrefabName, StringComparison.Ordinal) && n.Length > PrefabName.Length && n[PrefabName.Length] == '(');
            s_is[id] = result;
            return result;
        }
        /// <summary>
        /// Returns the scale that would make the prefab's Visual as tall as the Deer's, clamped to
        /// 0.5–4, without applying it: deer height 1.6 and own height 0.8 give 2. It returns 1 when
        /// the Deer, either Visual or a usable height is missing, or when the prefab has an
        /// AnimalAI.
        /// </summary>
        public static float SizeFix(GameObject prefab)
        {
            LastSizeFix = 1f;
            GameObject deer = PrefabManager.Instance.GetPrefab(SizeFrom);
            if (deer == null || prefab.GetComponent<AnimalAI>() != null) return 1f;
            Transform hv = prefab.transform.Find("Visual");
            Transform dv = deer.transform.Find("Visual");
            if (hv == null || dv == null) return 1f;
            float deerH = FefCreatureModels.WorldHeight(dv.gameObject);
            float ownH = FefCreatureModels.WorldHeight(hv.gameObject);
            if (deerH < 0.05f || ownH < 0.05f) return 1f;
            LastSizeFix = Mathf.Clamp(deerH / ownH, 0.5f, 4f);
            return LastSizeFix;
        }
        /// <summary>
        /// Unlike SizeFix, this scales the prefab itself so the hips bone ("hips", else
        /// "T_Spine_0") sits HipsHeight above the root: hips at 0.6 give 1.5 / 0.6 = 2.5, clamped
        /// to 0.2–5. Hips below 0.05 leave the scale unchanged.
        /// </summary>
        public static float FitHips(GameObject prefab)
        {
            LastHipsFit = 1f;
            Transform hips = prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "hips")
                          ?? prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "T_Spine_0");
            if (hips == null) return 1f;
            float hipsY = hips.position.y - prefab.transform.position.y;
            if (hipsY < 0.05f) return 1f;
            LastHipsFit = Mathf.Clamp(HipsHeight / hipsY, 0.2f, 5f);
            prefab.transform.localScale *= LastHipsFit;
            return LastHipsFit;
        }
        public static void Rig(GameObject prefab)
        {
            var ai = prefab.GetComponent<MonsterAI>();
            // The Tameable is added before the MonsterAI check, so it exists even when rigging
            // stops early.
            var tame = prefab.GetComponent<Tameable>() ?? prefab.AddComponent<Tameable>();
            if (ai == null) { Jotunn.Logger.LogWarning("Hippogriff: no MonsterAI on its base - it can't be tamed or ridden"); return; }
            GameObject deer = PrefabManager.Instance.GetPrefab(SizeFrom);
            var hippoChar = prefab.GetComponent<Character>();
            var deerChar = deer != null ? deer.GetComponent<Character>() : null;
            if (hippoChar != null && deerChar != null)
            {
                hippoChar.m_speed = Mathf.Max(deerChar.m_speed, 2.5f);
                hippoChar.m_walkSpeed = deerChar.m_walkSpeed;
                hippoChar.m_runSpeed = deerChar.m_runSpeed;
                hippoChar.m_turnSpeed = deerChar.m_turnSpeed;
                hippoChar.m_runTurnSpeed = deerChar.m_runTurnSpeed;
                hippoChar.m_acceleration = deerChar.m_acceleration;
                // These fixed values replace the speeds copied just above; turn speeds and
                // acceleration stay the Deer's.
                hippoChar.m_walkSpeed = 1.6f;
                hippoChar.m_speed = 1.6f;
                hippoChar.m_runSpeed = 4.5f;
            }
            var deerAI = deer != null ? deer.GetComponent<BaseAI>() : null;
            if (deerAI != null)
            {
                ai.m_pathAgentType = deerAI.m_pathAgentType;
                ai.m_viewRange = deerAI.m_viewRange;
                ai.m_viewAngle = deerAI.m_viewAngle;
                ai.m_hearRange = deerAI.m_hearRange;
                ai.m_randomMoveRange = deerAI.m_randomMoveRange;
                ai.m_randomMoveInterval = deerAI.m_randomMoveInterval;
                ai.m_fleeRange = deerAI.m_fleeRange;
                ai.m_fleeAngle = deerAI.m_fleeAngle;
                ai.m_fleeInterval = deerAI.m_fleeInterval;
                ai.m_avoidWater = deerAI.m_avoidWater;
                ai.m_idleSound = deerAI.m_idleSound;
                ai.m_idleSoundInterval = deerAI.m_idleSoundInterval;
                ai.m_idleSoundChance = deerAI.m_idleSoundChance;
            }
            // Alert range matches FleeRange, hunting and attacks on player objects are off, and
            // low-health fleeing is set to 0; fleeing of wild ones runs through Skittish.
            ai.m_alertRange = FleeRange;
            ai.m_enableHuntPlayer = false;
            ai.m_attackPlayerObjects = false;
            ai.m_fleeIfLowHealth = 0f;
            // Food names that resolve to no prefab or no ItemDrop are dropped, so the list may be
            // shorter than Foods.
            ai.m_consumeItems = Foods.Select(n => PrefabManager.Instance.GetPrefab(n)?.GetComponent<ItemDrop>()).Where(x => x != null).ToList();
            ai.m_consumeSearchRange = 12f; ai.m_consumeSearchInterval = 3f; ai.m_consumeRange = 2.5f;
            tame.m_tamingTime = TamingTime;
            tame.m_fedDuration = FedFor;
            tame.m_commandable = true;
            // SaddleItem is null if the saddle is not registered yet; RegisterSaddle later calls
            // LinkSaddle to set the Tameable's saddle item.
            FefFlyingSteed.Rig(prefab, Id, false, SaddleItem());
            prefab.AddComponent<FefHippogriffWings>();
            if (prefab.GetComponent<FefHippoSaddleLook>() == null) prefab.AddComponent<FefHippoSaddleLook>();
            // Sounds are mixed last, after the Deer's idle sound was copied above, so the Volture
            // cries replace it when both prefabs exist.
            FefHippoSounds.Mix(prefab);
        }
        public static ItemDrop SaddleItem() { return PrefabManager.Instance.GetPrefab(SaddlePrefab)?.GetComponent<ItemDrop>(); }
        /// <summary>
        /// Returns at once if the saddle prefab exists, so it registers at most once; otherwise it
        /// clones SaddleLox with a workbench level 2 recipe of 4 DeerHide, 8 LeatherScraps and 6
        /// Feathers, and fills the two localization keys.
        /// </summary>
        public static void RegisterSaddle(Dictionary<string, string> loc)
        {
            if (PrefabManager.Instance.GetPrefab(SaddlePrefab) != null) return;
            var cfg = new Jotunn.Configs.ItemConfig { Name = "$fef_item_hippogriffsaddle", Description = "$fef_item_hippogriffsaddle_desc", CraftingStation = Jotunn.Configs.CraftingStations.Workbench, MinStationLevel = 2, Amount = 1 };
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig("DeerHide", 4, 0, true));
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig("LeatherScraps", 8, 0, true));
            cfg.AddRequirement(new Jotunn.Configs.RequirementConfig("Feathers", 6, 0, true));
            var custom = new Jotunn.Entities.CustomItem(SaddlePrefab, "SaddleLox", cfg);
            FefPotionModels.ApplyExtra(custom, SaddlePrefab, newIcon: true);
            var sh = custom.ItemDrop.m_itemData.m_shared;
            sh.m_weight = 6f;
            sh.m_maxStackSize = 1;
            sh.m_teleportable = true;
            ItemManager.Instance.AddItem(custom);
            loc["fef_item_hippogriffsaddle"] = "Hippogriff Saddle";
            loc["fef_item_hippogriffsaddle_desc"] = "A light riding saddle with a high cantle, cut to sit behind a hippogriff's wings. Use it on a tame hippogriff, then ride it: Ascend takes it into the air.";
            LinkSaddle();
        }
        /// <summary>
        /// Sets the hippogriff prefab's saddle item only when both prefabs exist, so it can be
        /// called again once they do.
        /// </summary>
        public static void LinkSaddle()
        {
            var go = PrefabManager.Instance.GetPrefab(PrefabName);
            var tame = go != null ? go.GetComponent<Tameable>() : null;
            var item = SaddleItem();
            if (tame != null && item != null) tame.m_saddleItem = item;
        }
        /// <summary>
        /// Clears both targets and sets the target update timer to 5, so a new target isn't picked
        /// straight away.
        /// </summary>
        public static void NoTarget(MonsterAI ai) { ai.m_targetCreature = null; ai.m_targetStatic = null; ai.m_updateTargetTimer = 5f; }
        /// <summary>
        /// A scare starts from a hit within ScaredFor seconds or from the nearest player within 16
        /// units, if not in ghost or debug fly mode. That player counts if, after their radius is
        /// subtracted, they are within FleeRange times stealth and visible, or within NoticeRange
        /// times stealth at all: with stealth 0.5, 7 units seen or 4.5 unseen.
        /// </summary>
        public static void Skittish(MonsterAI ai, Character c, float dt)
        {
            int key = c.GetInstanceID();
            bool startled = ai.m_timeSinceHurt < ScaredFor;
            bool player = false;
            Player p = Player.GetClosestPlayer(c.transform.position, 16f);
            if (p != null && !p.InGhostMode() && !p.InDebugFlyMode())
            {
                float d = Vector3.Distance(p.transform.position, c.transform.position) - p.GetRadius();
                float stealth = p.GetStealthFactor();
                player = (d < FleeRange * stealth && ai.CanSeeTarget(p)) || d < NoticeRange * stealth;
            }
            if (startled || player)
            {
                Character from = player ? p : (c.m_lastHit?.GetAttacker());
                // The start time is set only when no scare is running, so repeat triggers extend
                // one episode; each trigger pushes the end ScaredFor ahead and records the
                // threat's position, or a point just behind the creature if none is known.
                if (!s_scaredUntil.TryGetValue(key, out float run) || Time.time >= run) s_scaredSince[key] = Time.time;
                s_scaredUntil[key] = Time.time + ScaredFor;
                s_scaredOf[key] = from != null ? from.transform.position : c.transform.position - c.transform.forward;
            }
            float until;
            // While scared, the AI is kept alerted and flees from the recorded position each
            // update, and the rest of the method is skipped.
            if (s_scaredUntil.TryGetValue(key, out until) && Time.time < until)
            {
                if (!ai.IsAlerted()) ai.SetAlerted(true);
                Vector3 awayFrom;
                ai.Flee(dt, s_scaredOf.TryGetValue(key, out awayFrom) ? awayFrom : c.transform.position - c.transform.forward);
                Flees++;
                return;
            }
            s_scaredSince.Remove(key);
            // Remove returning true marks the update where a scare just ended: the spawn point
            // moves to where the creature stopped, saved to its ZDO only by the owner, the food
            // search timer is set to its interval, and movement stops.
            if (s_scaredUntil.Remove(key))
            {
                ai.m_spawnPoint = c.transform.position;
                if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.IsOwner()) c.m_nview.GetZDO().Set(ZDOVars.s_spawnPoint, ai.m_spawnPoint);
                ai.m_consumeSearchTimer = ai.m_consumeSearchInterval;
                ai.StopMoving();
            }
            s_scaredOf.Remove(key);
            // Outside a scare the alert state is cleared every update.
            if (ai.IsAlerted()) ai.SetAlerted(false);
        }
    }
    /// <summary>
    /// Prefix clears targets before each AI update of an untamed hippogriff; Postfix runs Skittish
    /// only when UpdateAI returned true and logs any exception instead of letting it escape.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    public static class FefHippogriff_Skittish_Patch
    {
        static void Prefix(MonsterAI __instance)
        {
            var c = __instance.m_character;
            if (c != null && !c.IsTamed() && FefHippogriffMount.Is(c)) FefHippogriffMount.NoTarget(__instance);
        }
        static void Postfix(MonsterAI __instance, float dt, bool __result)
        {
            if (!__result) return;
            var c = __instance.m_character;
            if (c == null || c.IsTamed() || !FefHippogriffMount.Is(c)) return;
            try { FefHippogriffMount.Skittish(__instance, c, dt); } catch (Exception e) { Jotunn.Logger.LogWarning("hippogriff: " + e.Message); }
        }
    }
    [HarmonyPatch(typeof(MonsterAI), "SelectBestAttack")]
    public static class FefHippogriff_NoAttack_Patch
    {
        static void Postfix(MonsterAI __instance, ref ItemDrop.ItemData __result)
        {
            var c = __instance.m_character;
            // Untamed hippogriffs never get an attack chosen; tamed ones keep the original result.
            if (__result != null && c != null && !c.IsTamed() && FefHippogriffMount.Is(c)) __result = null;
        }
    }
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class FefHippoFlight_Drops_Patch
    {
        public const string Feather = "FEF_SRD_HippogriffFeather";
        static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            var c = __instance != null ? __instance.GetComponent<Character>() : null;
            // Only tamed hippogriffs with a valid network view lose their feather drops; other
            // drops and other creatures are left as they are.
            if (__result == null || c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.IsTamed() || !FefHippogriffMount.Is(c)) return;
            __result.RemoveAll(kv => kv.Key != null && kv.Key.name == Feather);
        }
    }
    /// <summary>
    /// Its LateUpdate runs after scripts with a lower execution order, managing the saddle model
    /// while the Tameable's saddle is active.
    /// </summary>
    [DefaultExecutionOrder(3100)]
    public class FefHippoSaddleLook : MonoBehaviour
    {
        /// <summary>
        /// Missing holds the latest failed fit report, emptied on success; Shown counts successful
        /// builds across all instances.
        /// </summary>
        public static string Missing = "";
        public static int Shown;

        public const string Prefab = "FEF_Gear_HippogriffSaddle";

        /// <summary>
        /// Bone names for the anchor and wing roots, plus seat, cloth, skirt, girth and stirrup
        /// sizes, handed to FefSaddleFit.BuildOn.
        /// </summary>
        public static readonly SaddleStyle Style = new SaddleStyle
        {
            Name = "hippogriff",
            Anchor = new[] { "T_Spine_2", "spine2" },
            WingRoots = new[] { "W_Upper_L", "W_Upper_R" },
            WingClear = 0.07f,
            SeatLen = 0.52f, SeatHalfW = 0.15f,
            PommelH = 0.08f, CantleH = 0.10f,
            ClothPadFront = 0.05f, ClothPadBack = 0.11f, ClothDrop = 0.40f,
            SkirtDrop = 0.28f, SkirtLen = 0.32f,
            GirthBack = 0.1f, StirrupDrop = 0.62f
        };
        public static GameObject FindPrefab()
        {
            return FefBundles.Find<GameObject>(Prefab, "fefgear");
        }

        private Tameable m_tame;
        private GameObject m_look;
        /// <summary>
        /// Stops a failed build from being retried every frame until Refit clears it.
        /// </summary>
        private bool m_tried;
        private Transform m_pose;

        public GameObject Look { get { return m_look; } }
        public FefSaddleRig Rig { get { return m_look != null ? m_look.GetComponent<FefSaddleRig>() : null; } }
        private void LateUpdate()
        {
            if (m_tame == null) m_tame = GetComponent<Tameable>();
            var saddle = m_tame != null ? m_tame.m_saddle : null;
            if (saddle == null) return;
            bool on = saddle.gameObject.activeInHierarchy;
            var attach = saddle.m_attachPoint;
            if (attach != null)
            {
                if (m_pose == null)
                {
                    var anim = GetComponentInChildren<Animator>();
                    m_pose = anim != null ? anim.transform : null;
                }
                // The attach point is moved under the Animator's transform once, keeping its world
                // pose, and only while it is still a direct child of the root.
                if (m_pose != null && m_pose != transform && attach.parent == transform) attach.SetParent(m_pose, true);
            }
            // The model is built at most once per Refit, on the first frame the saddle is active,
            // and is afterwards only shown or hidden to match it.
            if (on && m_look == null && !m_tried) Build();
            if (m_look != null && m_look.activeSelf != on) m_look.SetActive(on);
        }
        /// <summary>
        /// Destroys the current model and allows a new build on the next LateUpdate in which the
        /// saddle is active.
        /// </summary>
        public void Refit()
        {
            if (m_look != null) Destroy(m_look);
            m_look = null; m_tried = false;
        }
        private void Build()
        {
            m_tried = true;
            var ch = GetComponent<Character>();
            var rig = ch != null
                ? FefSaddleFit.BuildOn(ch, Style)
                : null;
            // On failure Missing records FefSaddleFit's report and m_look stays null.
            if (rig == null) { Missing = "saddle fit: " + FefSaddleFit.LastReport; return; }
            m_look = rig.gameObject;
            m_look.name = "fef_hippogriff_saddle";
            Missing = "";
            Shown++;
        }
    }
}
