using System;
using HarmonyLib;
using UnityEngine;

namespace FairyRace
{
    // Drives the automatic DM: registers its RPCs again whenever the routed RPC instance changes,
    // tells it about a new world, and ticks it every two seconds while a world is loaded.
    public class FefAutoDmRunner : MonoBehaviour
    {
        public static FefAutoDmRunner Inst;
        static float s_next;
        ZNet m_world;
        ZRoutedRpc m_rpc;

        // The next frame ticks right away.
        public static void TickSoon() { s_next = 0f; }

        void Awake() { Inst = this; }

        void Update()
        {
            try
            {
                // A new routed RPC instance has lost earlier handlers, so they are registered
                // again.
                if (ZRoutedRpc.instance != m_rpc) { m_rpc = ZRoutedRpc.instance; FefAutoDm.RegisterRpcs(); }
                // Also fires on the change to null when a world is left.
                if (ZNet.instance != m_world) { m_world = ZNet.instance; FefAutoDm.OnWorld(); FefAiDm.OnWorld(); }
                if (ZNet.instance == null) return;
                if (Time.time < s_next) return;
                // Ticks every 2 seconds; TickSoon zeroes the timer to force the next frame.
                s_next = Time.time + 2f;
                FefAutoDm.Tick();
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("autodm: " + e); }
        }
    }

    // A chat line starting with "@dm" is shouted as usual and the rest of it is put to the DM;
    // the game's own handling of the line is skipped.
    [HarmonyPatch(typeof(Chat), "InputText")]
    public static class FefAutoDm_Chat_Patch
    {
        /// <summary>
        /// High priority runs this before other prefixes, which are skipped when it returns false.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Chat __instance)
        {
            object input = Traverse.Create(__instance).Field("m_input").GetValue();
            // The input is read by reflection, so it works whatever the field's text type is.
            string text = input?.GetType().GetProperty("text")?.GetValue(input, null) as string;
            if (string.IsNullOrEmpty(text)) return true;
            string line = text.TrimStart();
            // "@dm" must stand alone or be followed by whitespace, a comma or a colon; "@dmx" goes
            // through as normal chat.
            if (!line.StartsWith("@dm", StringComparison.OrdinalIgnoreCase)
                || (line.Length > 3 && !char.IsWhiteSpace(line[3]) && line[3] != ',' && line[3] != ':'))
                return true;
            try
            {
                // With no local player the line is not shouted but is still put to the DM.
                if (Player.m_localPlayer != null) __instance.SendText(Talker.Type.Shout, line);
                FefAutoDm.Ask(line.Substring(3).TrimStart(',', ':', ' ', '\t'));
            }
            catch (Exception e) { Jotunn.Logger.LogWarning("autodm: chat: " + e.Message); }
            // Returning false, even after an error, keeps the game from sending the line again.
            return false;
        }
    }
}
