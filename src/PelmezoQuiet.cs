using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using UnityEngine;

namespace FairyRace
{
    /// Mutes the game's audio on studio and automated test installs: the BepInEx
    /// root path contains "ValheimSlots", a pelmezo-studio.flag file sits in it, or
    /// pelmezo-autoselftest.txt there holds anything but "off".
    /// The flag is read once and then kept for the session.
    public static class FefQuiet
    {
        /// <summary>
        /// -1 until first read, then 0 (audio on) or 1 (muted); read once and kept for the session.
        /// </summary>
        private static int s_on = -1;

        public static bool On
        {
            get
            {
                if (s_on < 0)
                {
                    s_on = 0;
                    try
                    {
                        // A null root path is treated as empty, so the checks below run against
                        // the bare file names.
                        var root = Paths.BepInExRootPath ?? "";
                        if (root.IndexOf("ValheimSlots", StringComparison.OrdinalIgnoreCase) >= 0)
                            s_on = 1;
                        else if (File.Exists(Path.Combine(root, "pelmezo-studio.flag")))
                            s_on = 1;
                        else
                        {
                            string f = Path.Combine(root, "pelmezo-autoselftest.txt");
                            if (File.Exists(f))
                            {
                                // An empty or whitespace-only file leaves audio on, as does "off"
                                // in any letter case.
                                string t = File.ReadAllText(f).Trim();
                                if (t.Length > 0 && !string.Equals(t, "off", StringComparison.OrdinalIgnoreCase))
                                    s_on = 1;
                            }
                        }
                    }
                    catch { s_on = 0; }
                }
                return s_on == 1;
            }
        }

        public static void Apply()
        {
            // Sets the global listener volume, so every sound source is silenced at once.
            try { if (On) AudioListener.volume = 0f; } catch { }
        }
    }

    /// Applies the mute once the audio manager has started.
    [HarmonyPatch(typeof(AudioMan), "Start")]
    static class FefQuiet_AudioManStart
    {
        static void Postfix() { FefQuiet.Apply(); }
    }
}
