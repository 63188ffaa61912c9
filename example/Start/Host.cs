// The loader's and the game's part, shared by the start program and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using FairyRace;
using UnityEngine;

namespace Start
{
    /// <summary>Loads the plug-in the way BepInEx does, wakes the game stand-in and types console lines.</summary>
    public static class Host
    {
        /// <summary>Frames run after each typed line, so Update loops, coroutines and OnGUI get their turn.</summary>
        public const int FramesPerLine = 10;

        public static Player LocalPlayer { get; private set; }

        /// <summary>
        /// Points the data folders at root, loads Jotunn and then FairyRacePlugin onto the loader's
        /// GameObject (their Awake runs there), then wakes the game as entering a world does.
        /// </summary>
        public static void Boot(string root)
        {
            root = Path.GetFullPath(root);
            Directory.CreateDirectory(root);
            Application.SetHostFolder(Path.Combine(root, "unity"));
            Utils.SaveDataRoot = Path.Combine(root, "saves");
            Chainloader.Initialize(root);
            Chainloader.LoadPlugin(typeof(Jotunn.Main));
            Chainloader.LoadPlugin(typeof(FairyRacePlugin));
            EngineLoop.RunFrame();

            new GameObject("_ZNet").AddComponent<ZNet>();
            new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            new GameObject("_Game").AddComponent<Game>();
            RunFrames(2);
            LocalPlayer = Game.instance.SpawnPlayer(new Vector3(0f, ZoneSystem.s_groundHeight, 0f));
            RunFrames(FramesPerLine);
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n && !EngineLoop.QuitRequested; i++)
            {
                EngineLoop.RunFrame();
            }
        }

        /// <summary>Types one line into the game's console, runs some frames and returns what the console and the message HUD printed.</summary>
        public static List<string> Type(string line)
        {
            try
            {
                global::Console.instance.TryRunCommand(line);
            }
            catch (Exception e)
            {
                // As the engine does with an exception in a frame: it is logged and the game goes on.
                Debug.LogException(e);
            }
            RunFrames(FramesPerLine);
            return Drain();
        }

        /// <summary>What the console and the message HUD printed since the last call.</summary>
        public static List<string> Drain()
        {
            var lines = new List<string>(global::Console.instance.DrainOutput());
            if (MessageHud.instance != null)
            {
                lines.AddRange(MessageHud.instance.DrainMessages());
            }
            return lines;
        }
    }
}
