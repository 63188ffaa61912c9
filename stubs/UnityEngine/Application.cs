// Stand-in for UnityEngine, written for this plug-in: Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// The game's folders live under one folder the host names with SetHostFolder (default: a folder in the
    /// system temp directory): dataPath = root/Game_Data, persistentDataPath = root/persistent,
    /// temporaryCachePath = root/cache. Quit raises quitting, calls OnApplicationQuit, saves PlayerPrefs and
    /// sets EngineLoop.QuitRequested; the process keeps running.
    /// </summary>
    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static string s_Root;
        private static LogCallback s_LogHandlers;

        /// <summary>Host call: the folder under which the game's data, persistent and cache folders are made.</summary>
        public static void SetHostFolder(string root)
        {
            s_Root = Path.GetFullPath(root);
            Directory.CreateDirectory(s_Root);
        }

        private static string Sub(string name)
        {
            if (s_Root == null) SetHostFolder(Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId));
            string p = Path.Combine(s_Root, name);
            Directory.CreateDirectory(p);
            return p;
        }

        public static string dataPath { get { return Sub("Game_Data"); } }
        public static string persistentDataPath { get { return Sub("persistent"); } }
        public static string temporaryCachePath { get { return Sub("cache"); } }
        public static string unityVersion { get { return "2022.3.62f1"; } }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        public static event Action quitting;

        public static event LogCallback logMessageReceived
        {
            add { s_LogHandlers += value; }
            remove { s_LogHandlers -= value; }
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            LogCallback h = s_LogHandlers;
            if (h == null) return;
            try
            {
                h(condition, stackTrace, type);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine("[Exception] in a log handler: " + e.Message);
            }
        }

        /// <summary>Opens nothing; writes the address to the log.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("OpenURL: " + url);
        }

        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            if (EngineLoop.QuitRequested) return;
            Action q = quitting;
            if (q != null)
            {
                try
                {
                    q();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            EngineLoop.ApplicationQuit();
            PlayerPrefs.Save();
        }
    }
}
