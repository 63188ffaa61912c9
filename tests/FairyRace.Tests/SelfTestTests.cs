using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>The self-test typed into the console: a scope runs its steps and logs PASS and FAIL lines.</summary>
    [Collection("game")]
    public class SelfTestTests
    {
        private readonly StartedGame m_game;

        public SelfTestTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>Runs frames until the run and its restore are done; returns what the console printed meanwhile.</summary>
        private static string FinishSelftest()
        {
            for (int i = 0; i < 6000 && FairySelfTest.Running; i += 10)
            {
                Start.Host.RunFrames(10);
            }
            Assert.False(FairySelfTest.Running, "selftest still running");
            return string.Join("\n", Start.Host.Drain());
        }

        private string LogOutput()
        {
            using (var s = new FileStream(Path.Combine(m_game.Root, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }

        [Fact]
        public void ASelftestScopeRunsItsStepsAndLogsPassLines()
        {
            string printed = m_game.Type("selftest ScopesSelf");
            Assert.Contains("selftest: running scope 'scopesself'", printed);
            Assert.True(FairySelfTest.Running);
            string again = m_game.Type("selftest scopesself");
            Assert.StartsWith("selftest: already running.", again);
            printed += again + FinishSelftest();

            Assert.Contains("selftest done: 3 passed, 0 failed", printed);
            Assert.Equal("start scope=scopesself", FairySelfTest.Lines[0].Substring(0, 22));
            Assert.Contains("PASS scopesself: the registry sees this scope", FairySelfTest.Lines);
            Assert.Contains("PASS scopesself: a nested run through the registry gets its filter", FairySelfTest.Lines);
            Assert.Contains("[SELFTEST] PASS scopesself: the filter is passed through", LogOutput());
        }

        /// <summary>
        /// With the squeeze-off table switched off, sqset's first step must fail: its FAIL line carries
        /// the reason, the later steps still run, and the summary counts both and repeats the failure.
        /// </summary>
        [Fact]
        public void AFailingStepLogsAFailLineWithItsReasonAndTheRunGoesOn()
        {
            RaceModel.SqSetOn = false;
            string printed;
            try
            {
                printed = m_game.Type("selftest sqset") + FinishSelftest();
            }
            finally
            {
                RaceModel.SqSetOn = true;
            }

            string fail = "FAIL sqset: rowed pairs return off: MoonbloodHide_m bronze not off";
            Assert.Contains(fail, FairySelfTest.Lines);
            Assert.Contains("PASS sqset: dev switch off ignores the table", FairySelfTest.Lines);
            Assert.Contains("selftest done: 2 passed, 1 failed, 0 damaging spells hit nothing.\n  " + fail, printed);
            Assert.Contains("[SELFTEST] " + fail, LogOutput());
        }

        /// <summary>A scope is found by its name or number in any case, with or without a filter; an unknown one is reported.</summary>
        [Fact]
        public void ScopesAreFoundByNameOrNumberAndAnUnknownOneIsReported()
        {
            Assert.Empty(FefScopes.Problems);
            FefScopes.Entry e = FefScopes.Get("scopesself");
            Assert.Equal("FefSelfTest275.Run", e.Where);
            Assert.All(new[] { "v275", "SCOPESSELF", " ScopesSelf ", "scopesself:Red+Gold" }, s => Assert.Same(e, FefScopes.Get(s)));
            Assert.All(new[] { "nosuchscope", "", null, ":scopesself", "scopes" }, s => Assert.False(FefScopes.Has(s)));
            Assert.Equal(FefScopes.All.Count, FefScopes.All.Select(x => x.Name.ToLowerInvariant()).Distinct().Count());
            Assert.Equal("scopesself", FefScopes.Base("scopesself:a:b"));
            Assert.Equal("a:b", FefScopes.Filter("scopesself:a:b"));
            Assert.Null(FefScopes.Filter("scopesself:"));

            var log = new List<string>();
            FefSelfTest120.StepFn step = (name, action, wait) => { log.Add("step " + name); return Enumerable.Empty<object>().GetEnumerator(); };
            IEnumerator run = FefScopes.Run("nosuchscope:x", Start.Host.LocalPlayer, step, log.Add);
            Assert.False(run.MoveNext());
            Assert.Equal(new[] { "FAIL no scope nosuchscope:x" }, log);
        }
    }
}
