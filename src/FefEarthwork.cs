/*
 * Holds the Earthwork job's setting and checks for companions, and draws the job's section of the
 * companion dashboard. Init binds the workbench rule, and InStation reads it: before Init runs, or
 * with the rule off, every point passes. The tool tests recognise a hoe or cultivator by its
 * shared item name or its drop prefab name. DrawSection lists the owner's valid, ready plans
 * within the chest's range, each with a status.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Companions on the Earthwork job: the job's settings, the tool tests and the dashboard section.
    public static class FefEarthwork
    {
        // Whether companions only work plans inside a workbench's range.
        public static ConfigEntry<bool> NeedsStation;

        public const float HoeStep = 0.5f;
        public const float PickStep = 1f;
        public const float DeepCut = 1f;
        public const float StonePerMetre = 0.5f;
        public const float StuckSeconds = 40f;

        public static int Applied;
        public static int StoneUsed;
        public static int Painted;

        public static void Init(ConfigFile cfg)
        {
            // Defaults to on, so plans are only worked near a workbench unless an admin turns this
            // off.
            NeedsStation = cfg.Bind("3 Companions", "EarthworkNeedsStation", true,
                FairyRacePlugin.AdminOnly("Companions on the Earthwork job only work plans inside a workbench's range "
                    + "(like building)."));
        }

        /// <summary>
        /// Only when the rule is on does this search for a workbench in range of the point; a null
        /// station result means the point fails.
        /// </summary>
        public static bool InStation(Vector3 p) => NeedsStation == null || !NeedsStation.Value
                                                    || CraftingStation.HaveBuildStationInRange("$piece_workbench", p) != null;

        /// <summary>
        /// A null item or missing shared data gives false; otherwise either the name token or the
        /// prefab name is enough.
        /// </summary>
        public static bool IsHoe(ItemDrop.ItemData it) => it?.m_shared != null
            && (it.m_shared.m_name == "$item_hoe" || (it.m_dropPrefab != null && it.m_dropPrefab.name == "Hoe"));
        public static bool IsCultivator(ItemDrop.ItemData it) => it?.m_shared != null
            && (it.m_shared.m_name == "$item_cultivator" || (it.m_dropPrefab != null && it.m_dropPrefab.name == "Cultivator"));

        // The key of the ~3 m patch a point falls in, per plan.
        public static string PatchKey(FefEarthPlan pl, float x, float z)
            => pl.Id + ":" + Mathf.FloorToInt(x / 3f) + ":" + Mathf.FloorToInt(z / 3f);

        // The companion dashboard's Earthwork section: the plans in range of the chest and how far along each is.
        public static void DrawSection(FefHireling h, JobConfig cfg, float full)
        {
            GUILayout.Space(6);
            GUILayout.Label(FefLoc.L("Earthwork"), FefImgui.Header);
            // The plan filter measures from the chest, so without one the section stops here.
            if (!cfg.HasChest)
            {
                GUILayout.Label(FefLoc.L("Build them a chest (or pick one) first: they work the plans within range of it."),
                    FefImgui.Small, GUILayout.Width(full));
                return;
            }
            var plans = FefEarthPlan.All.Where(p => p != null && p.Valid && p.Owner == h.OwnerId && p.Ready
                                                    && Utils.DistanceXZ(p.Center, cfg.ChestPos) <= cfg.Range).ToList();
            if (plans.Count == 0)
                GUILayout.Label(FefLoc.L("No plans in range. Draw some with the Groundwright's Rod (a workbench makes it: "
                    + "4 wood, 1 bronze, 2 leather scraps)."), FefImgui.Small, GUILayout.Width(full));
            foreach (var pl in plans)
            {
                // Done outranks a block reason, which outranks started, so a finished plan never
                // shows as blocked.
                var what = pl.Done ? "done" : pl.Why.Length > 0 ? "blocked: " + pl.Why : pl.Started ? "in progress" : "not started";
                // The distance is rounded to whole metres, so a plan 12.6 m away reads "13 m".
                GUILayout.Label(FefLoc.L(FefGroundwright.ModeName(pl.Mode) + ", " + Mathf.RoundToInt(Utils.DistanceXZ(pl.Center, cfg.ChestPos))
                    + " m from the chest - " + what), FefImgui.Small, GUILayout.Width(full));
            }
            GUILayout.Label(FefLoc.L(NeedsStation == null || NeedsStation.Value
                ? "Only plans inside a workbench's range are worked." : "Plans are worked anywhere in range."), FefImgui.Small, GUILayout.Width(full));
        }
    }
}
