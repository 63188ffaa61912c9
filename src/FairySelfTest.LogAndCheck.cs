using System;
using System.Collections.Generic;
using UnityEngine;

namespace FairyRace
{
    public static partial class FairySelfTest
    {
        /// <summary>True from the start of a run until its restore is done.</summary>
        public static bool Running { get; private set; }

        /// <summary>Every line of the current run, in order; the autostart writes them to its result file.</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Unity errors and exceptions logged while a run is going.</summary>
        private static readonly List<string> _unityErrors = new List<string>();

        /// <summary>
        /// One line of the run: kept in Lines and written to the log as a [SELFTEST] line.
        /// FefCoverage patches this method and counts the PASS and FAIL lines.
        /// </summary>
        public static void Log(string line)
        {
            Lines.Add(line);
            Jotunn.Logger.LogInfo("[SELFTEST] " + line);
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                _unityErrors.Add(condition);
        }

        /// <summary>A check inside a step: a false condition fails the step with the message.</summary>
        private static void Check(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
        }

        private static void cyl(bool ok, string what) => Check(ok, what);

        /// <summary>A custom data value of the player, or null when the key is absent.</summary>
        private static string CD_Get(Player player, string key) => CD.Get(player, key, null);

        private static string RaceId(RaceDef r) => r.Id;

        private static string WildShapeFormKey(FefWildShapeForms.Form f) => f.Key;

        /// <summary>The closure of a test run, as the item and cast steps of FairySelfTest.4 use it.</summary>
        private sealed class kj
        {
            public Player player;
            public Character dummy;
            public HashSet<FairyAbility> damaging;
            /// <summary>Gives the item and returns it.</summary>
            public Func<SrdItemDef, ItemDrop.ItemData> exr;
            /// <summary>Runs after an item is worn.</summary>
            public Action exq;
            /// <summary>Makes the player ready to cast.</summary>
            public Action euz;
            /// <summary>Aims the player at a point.</summary>
            public Action<Vector3> evb;
        }

        private sealed partial class lt
        {
            public FairyTraits tr;
            public kj fcg;
            public string dir;
            public WildShapeVisual ws;
            public string clsBefore;
        }
    }
}
