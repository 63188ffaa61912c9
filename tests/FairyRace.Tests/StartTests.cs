using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace FairyRace.Tests
{
    [Collection("game")]
    public class StartTests
    {
        private readonly StartedGame m_game;

        public StartTests(StartedGame game)
        {
            m_game = game;
        }

        [Fact]
        public void HelpListsThePlugInsCommands()
        {
            string help = m_game.Type("help");
            Assert.Contains("fef - ", help);
            Assert.Contains("selftest - ", help);
            Assert.Contains("race - ", help);
        }

        [Fact]
        public void AwakeRanToItsLastLineAndWroteTheSettings()
        {
            string config = Path.Combine(m_game.Root, "BepInEx", "config");
            Assert.True(File.Exists(Path.Combine(config, "alvovex.fifthedition.cfg")));
            Assert.True(File.Exists(Path.Combine(config, "FifthEditionFantasy", "README-settings.txt")));
        }

        [Fact]
        public void ARaceTypedIntoTheConsoleIsTheRaceThePlayerHas()
        {
            m_game.Type("race Tiefling");
            Assert.Contains("Tiefling", m_game.Type("race status"));
            m_game.Type("race none");
        }

        /// <summary>A value written into the .cfg file between two starts is the value the plug-in reads.</summary>
        [Fact]
        public void ASettingEditedBetweenTwoStartsIsReadBack()
        {
            string root = Path.Combine(Path.GetTempPath(), "fairyrace-cfg-" + Guid.NewGuid().ToString("N"));
            RunStart(root, "fef config get MaxSpeed");
            string cfg = Path.Combine(root, "BepInEx", "config", "alvovex.fifthedition.cfg");
            File.WriteAllText(cfg, Regex.Replace(File.ReadAllText(cfg), @"(?m)^MaxSpeed = .*$", "MaxSpeed = 21.5"));
            string second = RunStart(root, "fef config get MaxSpeed");
            Directory.Delete(root, true);
            Assert.Matches(@"MaxSpeed\D*21\.5", second);
        }

        private static string RunStart(string root, string line)
        {
            string dll = typeof(Start.Host).Assembly.Location;
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + root + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine(line);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000));
                return output.Substring(output.IndexOf("> " + line, StringComparison.Ordinal));
            }
        }
    }
}
