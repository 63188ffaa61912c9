using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FairyRace.Tests
{
    /// <summary>
    /// The plug-in started once for the test run, the way example/Start starts it: the engine,
    /// the game and the plug-in's state are process-wide, so every test that needs them shares it.
    /// </summary>
    public sealed class StartedGame
    {
        public string Root { get; }

        public StartedGame()
        {
            Root = Path.Combine(Path.GetTempPath(), "fairyrace-tests-" + Guid.NewGuid().ToString("N"));
            // A quiet world to share: no bestiary creature spawns in the wild (the user's setting, written before the start).
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "alvovex.fifthedition.cfg"), "[3 Bestiary]\nNaturalSpawns = false\n");
            Start.Host.Boot(Root);
            Type("devcommands");
            // The shared character has had its first turn: the once-a-session Session Zero prompt would otherwise open
            // over whichever test first holds a class when it polls, and take that test's keys.
            FefSessionZero.ShownThisSession = true;
        }

        /// <summary>Types a line into the game's console and returns what was printed, as one text.</summary>
        public string Type(string line)
        {
            return string.Join("\n", Start.Host.Type(line));
        }

        /// <summary>Runs the start as its own process on root with these typed lines; returns its output from the first line on.</summary>
        public static string RunStart(string root, params string[] lines)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + typeof(Start.Host).Assembly.Location + "\" \"" + root + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(psi))
            {
                foreach (string line in lines)
                {
                    p.StandardInput.WriteLine(line);
                }
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return output.Substring(output.IndexOf("> " + lines[0], StringComparison.Ordinal));
            }
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<StartedGame>
    {
    }
}
