// The start: plays the loader's part for FairyRacePlugin, then plays the player's part with each line of standard input (console, chat and the player's own "!" lines).
using System;
using System.IO;

namespace Start
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "start-data");
            Host.Boot(root);
            foreach (string l in Host.Drain())
            {
                System.Console.WriteLine(l);
            }
            string line;
            while (!UnityEngine.EngineLoop.QuitRequested && (line = System.Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                System.Console.WriteLine("> " + line);
                foreach (string l in Host.Type(line))
                {
                    System.Console.WriteLine(l);
                }
            }
            return 0;
        }
    }
}
