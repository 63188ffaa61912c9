using System;
using System.Collections.Generic;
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
        }

        /// <summary>Types a line into the game's console and returns what was printed, as one text.</summary>
        public string Type(string line)
        {
            return string.Join("\n", Start.Host.Type(line));
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<StartedGame>
    {
    }
}
