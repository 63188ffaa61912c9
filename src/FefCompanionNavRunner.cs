/*
 * Keeps a single persistent object whose Update polls the companion recall key every frame. Ensure
 * creates it once, and later calls do nothing. Exceptions from polling are logged as warnings, not
 * thrown.
 */
using Jotunn.Extensions;
using Jotunn.Utils;
using BepInEx;
using HarmonyLib;
using System;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

namespace FairyRace
{
    public class FefCompanionNavRunner : MonoBehaviour
    {
        private static FefCompanionNavRunner s_inst;
        public static void Ensure()
        {
            if ((UnityEngine.Object)s_inst != (UnityEngine.Object)null) return;
            GameObject go = new GameObject("FEF_CompanionNavRunner");
            DontDestroyOnLoad(go);
            s_inst = go.AddComponent<FefCompanionNavRunner>();
        }
        void Update()
        {
            try { FefCompanionNav.PollKey(); }
            catch (Exception e) { Jotunn.Logger.LogWarning("Companion recall key: " + e.Message); }
        }
    }
}
