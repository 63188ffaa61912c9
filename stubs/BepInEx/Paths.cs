// Stand-in for BepInEx, written for this plug-in: Paths.
using System;
using System.IO;

namespace BepInEx
{
    /// <summary>
    /// The loader's folders, all under one game root that the host names (Chainloader.Initialize):
    /// root/BepInEx, root/BepInEx/config and root/BepInEx/plugins.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        static Paths()
        {
            SetRoot(Directory.GetCurrentDirectory());
        }

        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
