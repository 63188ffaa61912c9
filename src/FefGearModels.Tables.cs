using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FefGearModels
    {
        // ---- head: the skull core fit ----
        /// <summary>When set, FitHeadCore writes the head's points to fef-head-&lt;HeadDump&gt;.txt.</summary>
        public static string HeadDump;
        /// <summary>Fit the head from its skull core first (then the ray-and-section fit).</summary>
        public static bool HeadCore = true;
        public static string LastHead = "";

        /// <summary>
        /// The skull core of one row of the head grid (rows[j]: cells ia * 1024 + ib, ia the
        /// |x| column, ib the z column + 512): the block of cells joined to the middle column.
        /// st gives its half width in columns, and its back and front z in grid units.
        /// </summary>
        static bool CoreRow(int j, out Vector3 st, Dictionary<int, HashSet<int>> rows, Dictionary<int, Vector3> memo,
            HashSet<int> cells, HashSet<int> seenC, Stack<int> stk, int[] lo, int[] hi)
        {
            if (memo.TryGetValue(j, out st)) return !float.IsNaN(st.x);
            st = new Vector3(float.NaN, 0f, 0f);
            memo[j] = st;
            if (!rows.TryGetValue(j, out HashSet<int> row)) return false;
            cells.Clear(); seenC.Clear(); stk.Clear();
            foreach (int c in row) cells.Add(c);
            // Start at the middle column's cell nearest the row's median depth.
            int start = -1;
            var mid = new List<int>();
            foreach (int c in cells) if (c / 1024 == 0) mid.Add(c);
            if (mid.Count == 0) return false;
            mid.Sort();
            start = mid[mid.Count / 2];
            for (int i = 0; i < lo.Length; i++) { lo[i] = int.MaxValue; hi[i] = int.MinValue; }
            stk.Push(start); seenC.Add(start);
            while (stk.Count > 0)
            {
                int c = stk.Pop(), ia = c / 1024, ib = c % 1024;
                if (ib < lo[ia]) lo[ia] = ib;
                if (ib > hi[ia]) hi[ia] = ib;
                foreach (int n in new[] { c - 1, c + 1, c - 1024, c + 1024 })
                    if (n >= 0 && cells.Contains(n) && seenC.Add(n)) stk.Push(n);
            }
            int w = 0;
            while (w < lo.Length && lo[w] != int.MaxValue) w++;
            if (w < 2) return false;
            // Grid cells are 1.5 units wide; the core's depth is read at the middle column.
            st = new Vector3(w * 1.5f, (lo[0] - 512) * 1.5f, (hi[0] - 512 + 1) * 1.5f);
            memo[j] = st;
            return true;
        }

        // ---- helm wrap table ----
        /// <summary>
        /// "Race g: mode [drop]" per body: on wraps the helm round the head, open leaves the face,
        /// off keeps the vanilla seat; drop moves the helm down (in helm heights).
        /// </summary>
        static readonly string[] HelmWrapSource =
        {
            "Dwarf m: on 1.0",
            "Tiefling m: on 1.2",
            "Owlkin f: on 1.0",
            "HalfElf m: on 1.2",
            "Windkin f: on 1.2",
        };
        public static readonly Dictionary<string, float> HelmWrapDrops = new Dictionary<string, float>();
        public static readonly Dictionary<string, int> HelmWrapRows = BuildHelmWrapRows();
        /// <summary>The per-body wrap table decides (else the global RaceModel.HelmWrap switches).</summary>
        public static bool HelmWrapTable = true;
        /// <summary>A dev override: the global switches win over the table.</summary>
        public static bool HelmWrapDev;
        /// <summary>Bodies whose helmet face is drawn skinned to the head.</summary>
        public static readonly HashSet<string> HelmFaceSkinnedRows = new HashSet<string>();

        // ---- circlets ----
        public static string LastCircletInfo = "", LastProfile = "", LastWrap = "";
        /// <summary>Circlets wrap the measured skull (else a row or the ellipsoid ring).</summary>
        public static bool CircletWrap = true;
        /// <summary>On race skulls, the ring follows the skull direction by direction.</summary>
        public static bool CircletFollow = true;
        /// <summary>A circlet row's front is fitted to the forehead.</summary>
        public static bool CircletFrontFit = true;
        public static bool CircletDiagOn;
        /// <summary>Lower the ring where the band under it is wide.</summary>
        public static bool CircletLower;
        /// <summary>A snout rising more than this above the ring refuses the front fit (0 = never).</summary>
        public static float SnoutDrop = 0.035f;
        /// <summary>Gap between skull and wrapped ring, and whether the ring takes the middle of each pair.</summary>
        public static float WrapGap = 0.002f;
        public static bool WrapMid = true;
        /// <summary>The dev lift of a wrapped circlet, used instead of the table when WrapLiftDev.</summary>
        public static float WrapLift;
        public static bool WrapLiftDev;
        /// <summary>Per-body lift of a wrapped circlet in mm ("none" = vanilla body).</summary>
        public static readonly Dictionary<string, int> WrapLiftRows = new Dictionary<string, int>
        {
            { "none", 25 },
            { "FEF_Race_Runeforged_M", 75 },
            { "FEF_Race_Serpentblood_F", 60 },
            { "FEF_Race_DragonbornRed_F", 50 },
            { "FEF_Race_DragonbornBlue_F", -50 },
            { "FEF_Race_Harefolk_F", 250 },
            { "FEF_Race_OrcFemale", 50 },
        };
        /// <summary>Circlet rows per body (centre in mm, radii in mm, pitch), and the live dev rows that win over them.</summary>
        public static readonly Dictionary<string, CircletRow> CircletTable = new Dictionary<string, CircletRow>();
        public static readonly Dictionary<string, CircletRow> CircletLive = new Dictionary<string, CircletRow>();

        // ---- neck pieces ----
        public static string ChinInfo = "";
        /// <summary>Tall bodies seat the chain on the collar.</summary>
        public static bool CollarSeat = true;
        static float s_chainLift = 0.004f, s_chainK = 1f, s_chainCollar = float.NaN;

        /// <summary>The neck piece's fit, in units of k, for the log.</summary>
        static void NeckLog(GearBody b, string id, float k, float z, float y)
        {
            Jotunn.Logger.LogInfo("neck " + id + " " + (b.RacePrefab ?? "vanilla") + ": k " + k.ToString("0.000") + " front " + (z / k).ToString("0.000")
                + "k drop " + (y / k).ToString("0.000") + "k lift " + s_chainLift.ToString("0.000") + " chain x" + s_chainK.ToString("0.0")
                + (float.IsNaN(s_chainCollar) ? "" : " collar " + s_chainCollar.ToString("0.000")) + " | " + ChinInfo);
        }

        // ---- belts and boots ----
        /// <summary>The size factor of the belt being built, for its deferred parts.</summary>
        static float StrapK = 1f;
        /// <summary>Boot pieces whose dev diagnostics are on (space-separated names).</summary>
        public static string BootDiag = "";

        /// <summary>What the boot shaft's fit closure captures.</summary>
        private sealed partial class bpw
        {
            public float k;
            public Matrix4x4 shin;
            public GearBody b;
            public string other;
            public bool left;
            public BootFootFit ffit;
            public BootStyle st;
            public bool softBoot;
            public float shaftHq;
        }
    }
}
