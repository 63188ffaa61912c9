using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    /// <summary>
    /// The Mimic: a dungeon treasure chest that can turn out to be a creature. Each chest is decided
    /// once (while it fills, or when first opened) and the answer lives on its network object, so it
    /// is the same for everyone and across sessions. Opening a mimic removes the chest; the creature
    /// springs where it stood, bites, holds the opener fast with its adhesive, wears the chest's look
    /// and carries the chest's loot, which it drops when it dies. A mimic hovers like any chest
    /// (false appearance).
    /// </summary>
    public static class FefMimic
    {
        public const string PrefabName = "FEF_Mimic";

        /// <summary>The share of dungeon treasure chests that are mimics.</summary>
        public static ConfigEntry<float> Chance;
        /// <summary>Self-test share: 0-1 forces it, below 0 lets self-tests roll nothing.</summary>
        public static float TestChance = -1f;

        /// <summary>The chest's state: 0 undecided, 1 a chest, 2 a mimic.</summary>
        public static readonly int ZState = "fef_mimic_state".GetStableHashCode();
        /// <summary>The 1.0.7 mimic's rolled flag: such a chest was decided, as a chest.</summary>
        public static readonly int ZOldRolled = "fef_mimic_rolled".GetStableHashCode();
        /// <summary>On the creature: the chest's inventory it carries.</summary>
        public static readonly int ZLoot = "fef_mimic_loot".GetStableHashCode();
        /// <summary>On the creature: the chest prefab it looks like.</summary>
        public static readonly int ZLook = "fef_mimic_look".GetStableHashCode();

        public static Character LastMimic;
        public static float LastBite;

        public static void Init(ConfigFile cfg)
        {
            Chance = cfg.Bind("2 House Rules", "MimicChance", 0.08f, FairyRacePlugin.AdminOnly(
                "Share of dungeon treasure chests that turn out to be a Mimic when opened (0 = none).",
                new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>Makes the bestiary's Mimic prefab a mimic: the chest look and the loot it carries; never tameable.</summary>
        public static void Rig(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }
            Tameable t = prefab.GetComponent<Tameable>();
            if (t != null)
            {
                UnityEngine.Object.DestroyImmediate(t);
            }
            if (prefab.GetComponent<FefMimicLook>() == null)
            {
                prefab.AddComponent<FefMimicLook>();
            }
            if (prefab.GetComponent<FefMimicBody>() == null)
            {
                prefab.AddComponent<FefMimicBody>();
            }
        }

        /// <summary>0 in the Meadows, up to 7 in the Deep North.</summary>
        public static int BiomeTier(Vector3 at)
        {
            Heightmap.Biome b = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : Heightmap.FindBiome(at);
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return 1;
                case Heightmap.Biome.Swamp: return 2;
                case Heightmap.Biome.Mountain: return 3;
                case Heightmap.Biome.Plains: return 4;
                case Heightmap.Biome.Mistlands: return 5;
                case Heightmap.Biome.AshLands: return 6;
                case Heightmap.Biome.DeepNorth: return 7;
                default: return 0;
            }
        }

        private static GameObject Root(Container c) => c.m_nview != null ? c.m_nview.gameObject : c.gameObject;

        /// <summary>Whether this chest can be a mimic: a dungeon treasure chest, not buried, not built by a player.</summary>
        public static bool Eligible(Container c, out string why)
        {
            why = null;
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                why = "no networked chest";
                return false;
            }
            string name = PrefabNames.Of(Root(c));
            if (!name.StartsWith("TreasureChest", StringComparison.Ordinal))
            {
                why = "not a treasure chest (" + name + ")";
                return false;
            }
            if (name.IndexOf("buried", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                why = "buried treasure (" + name + ")";
                return false;
            }
            Piece piece = c.GetComponent<Piece>() ?? c.GetComponentInParent<Piece>();
            if (piece != null && piece.m_creator != 0L)
            {
                why = "built by a player";
                return false;
            }
            Vector3 at = c.transform.position;
            // Dungeon interiors stand far above the world; crypts and caves are locations.
            if (at.y < 3000f && Location.GetLocation(at, true) == null)
            {
                why = "out in the open, not in a dungeon";
                return false;
            }
            return true;
        }

        public static int StateOf(Container c)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            {
                return 0;
            }
            ZDO z = c.m_nview.GetZDO();
            int s = z.GetInt(ZState, 0);
            if (s == 0 && z.GetBool(ZOldRolled, false))
            {
                return 1;
            }
            return s;
        }

        public static bool IsMimicChest(Container c) => StateOf(c) == 2;

        private static void SetState(Container c, int state)
        {
            if (!c.m_nview.IsOwner())
            {
                c.m_nview.ClaimOwnership();
            }
            c.m_nview.GetZDO().Set(ZState, state, false);
        }

        /// <summary>Settle a chest as a mimic or not (the DM, and the self-test).</summary>
        public static void Force(Container c, bool mimic)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
            {
                SetState(c, mimic ? 2 : 1);
            }
        }

        /// <summary>The share in force: the test's when set, none inside other self-tests, else the setting.</summary>
        private static float Share()
        {
            if (TestChance >= 0f)
            {
                return TestChance;
            }
            if (FairySelfTest.Running)
            {
                return -1f;
            }
            return Chance != null ? Chance.Value : 0f;
        }

        /// <summary>
        /// Decides a chest once: a decided chest keeps its answer; a chest that can't be a mimic is
        /// settled as a chest when opened; an eligible one rolls the share. Returns the state (0 when
        /// still undecided).
        /// </summary>
        public static int Decide(Container c, bool opening)
        {
            int s = StateOf(c);
            if (s != 0)
            {
                return s;
            }
            if (!Eligible(c, out string _))
            {
                if (!opening || c == null || c.m_nview == null || !c.m_nview.IsValid())
                {
                    return 0;
                }
                SetState(c, 1);
                return 1;
            }
            float share = Share();
            if (share < 0f)
            {
                return 0;
            }
            s = UnityEngine.Random.value < share ? 2 : 1;
            SetState(c, s);
            return s;
        }

        /// <summary>The chest opens into a mimic: the chest goes, the creature springs, bites and holds.</summary>
        internal static bool Spring(Container chest, Player p)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                return false;
            }
            Transform at = chest.transform;
            GameObject go = UnityEngine.Object.Instantiate(prefab, at.position, at.rotation);
            Character mimic = go.GetComponent<Character>();
            ZNetView nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid())
            {
                // The chest's loot and look go with the creature.
                var pkg = new ZPackage();
                chest.GetInventory().Save(pkg);
                nv.GetZDO().Set(ZLoot, pkg.GetBase64());
                nv.GetZDO().Set(ZLook, PrefabNames.Of(Root(chest)));
            }
            chest.GetInventory().RemoveAll();
            ZNetView cv = chest.m_nview;
            cv.ClaimOwnership();
            ZNetScene.instance.Destroy(cv.gameObject);

            // The bite: a d8-ish pierce that grows with how deep the world is.
            int tier = BiomeTier(at.position);
            LastBite = 7f + tier * 6f;
            HitData hit = new HitData
            {
                m_point = p.GetCenterPoint(),
                m_dir = (p.transform.position - at.position).normalized,
                m_pushForce = 20f,
            };
            hit.m_damage.m_pierce = LastBite;
            if (mimic != null)
            {
                hit.SetAttacker(mimic);
            }
            p.Damage(hit);
            p.Message(MessageHud.MessageType.Center, FefLoc.L("The chest bares its teeth! A MIMIC!"));

            // The adhesive: a STR save or held fast.
            FefMonsterDef def = FefBestiary.ById("Mimic");
            int dc = def != null && def.SaveDC > 0 ? def.SaveDC : 13;
            if (!FefSaves.PlayerSave(p, Abil.STR, dc, true, "Mimic adhesive", out string line))
            {
                p.GetSEMan()?.AddStatusEffect(FefMonsterSE.Hash("Webbed"), true);
            }
            if (mimic != null)
            {
                MonsterAI ai = mimic.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.SetAlerted(true);
                    ai.m_targetCreature = p;
                }
            }
            LastMimic = mimic;
            FairyJournal.Log(p, "Was ambushed by a mimic");
            return true;
        }
    }

    /// <summary>Eligible chests are decided while they fill.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.AddDefaultItems))]
    public static class FefMimic_Fill_Patch
    {
        private static void Postfix(Container __instance)
        {
            try { FefMimic.Decide(__instance, false); }
            catch { } // a failed roll leaves the chest undecided, to be decided on opening
        }
    }

    /// <summary>Opening a chest decides it; a mimic springs instead of the chest opening.</summary>
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    public static class FefMimic_Open_Patch
    {
        private static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal)
            {
                return false;
            }
            if (hold || character is not Player p || p != Player.m_localPlayer)
            {
                return true;
            }
            if (FefMimic.Decide(__instance, true) != 2 || !FefMimic.Spring(__instance, p))
            {
                return true;
            }
            __result = true;
            return false;
        }
    }
}
