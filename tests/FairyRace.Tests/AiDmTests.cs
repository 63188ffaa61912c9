/*
 * Runs the AiService program as a separate dotnet process and points the game's AI DM at it. The
 * test then drives the game with typed commands and stepped frames until the DM's exchanges
 * finish. The opening beat must complete before the call count and spend are read, so that the
 * later changes belong to the player's line alone. The finally block undoes each setting and kills
 * the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace FairyRace.Tests
{
    /// <summary>
    /// Being in xUnit's "game" collection, these tests never run alongside the other classes marked
    /// with it.
    /// </summary>
    [Collection("game")]
    public class AiDmTests
    {
        private readonly StartedGame m_game;

        public AiDmTests(StartedGame game)
        {
            m_game = game;
        }

        /// <summary>
        /// With AiUrl pointed at the local AI service stand-in and a key in the key file, a player's
        /// line to the DM goes out, the narrate tool call that comes back runs, its result goes back,
        /// and the turn's closing text reaches the table; the calls and their cost are counted.
        /// </summary>
        [Fact]
        public void APlayersLineRunsOneExchangeThroughTheAiService()
        {
            // Binding port 0 lets the system pick a free port; the listener is stopped at once so
            // the service can take that port as its only argument.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The assembly path is quoted so that a path with spaces stays one argument to dotnet.
            var psi = new ProcessStartInfo("dotnet", "\"" + typeof(AiService.Program).Assembly.Location + "\" " + port)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            using (Process service = Process.Start(psi))
            {
                try
                {
                    // ReadLine blocks until the service prints its first line, so no request goes
                    // out before it listens.
                    Assert.Contains("listening", service.StandardOutput.ReadLine());
                    FefAiDm.AiUrl.Value = "http://127.0.0.1:" + port + "/v1/messages";
                    Directory.CreateDirectory(Path.GetDirectoryName(FefAiDm.KeyFile));
                    File.WriteAllText(FefAiDm.KeyFile, "# the stand-in only checks that a key is sent\nlocal-test-key\n");
                    // Switching the brain to ai reports whether a key was read, so the key file
                    // has to be written first.
                    Assert.Contains("API key found", m_game.Type("fef autodm brain ai"));
                    m_game.Type("fef autodm start ember 4 3");
                    // An assistant message last in FefAiDm.Messages marks the opening beat's
                    // reply; the 600-frame cap keeps a silent service from hanging the test.
                    for (int i = 0; i < 600 && (FefAiDm.Messages.Count == 0 || FefStrictJson.Str(FefAiDm.Messages.Last(), "role") != "assistant"); i++)
                    {
                        Start.Host.RunFrames(1); // the opening beat's exchange
                    }
                    // Read after the opening exchange, so calls + 2 below counts only the player's
                    // line: one call brings back the narrate tool call and one returns its result.
                    int calls = FefAiDm.Calls;
                    double spent = FefAiDm.DollarsSession;

                    string said = m_game.Type("fef dm I search the room");
                    for (int i = 0; i < 600 && FefAutoDm.LastReply != "Narrated."; i++)
                    {
                        Start.Host.RunFrames(1);
                    }
                    // Lines printed while the frames ran come from the host and the chat, so both
                    // are appended to the command's own reply.
                    said += string.Join("\n", Start.Host.Drain()) + string.Join("\n", Chat.instance.DrainOutput());

                    Assert.Contains("Announced: Player: I search the room", said);
                    // The optional </color> lets the speaker's name be wrapped in a color tag.
                    Assert.Matches(@"Dungeon Master(</color>)?: Narrated\.", said);
                    Assert.Contains(FefDmTalk.Lines, l => l.Kind == "beat" && l.Text == "Player: I search the room");
                    Assert.Equal(calls + 2, FefAiDm.Calls);
                    Assert.True(FefAiDm.DollarsSession > spent);
                    Assert.Equal(0, FefAiDm.Failures);
                    // [1-9] requires the token count to start with a nonzero digit, so at least
                    // one token was counted.
                    Assert.Matches(@"calls \d+, tokens in [1-9]", m_game.Type("fef autodm status"));
                }
                finally
                {
                    // Each step undoes one change made above, so even a failed assert leaves the
                    // director brain, the default URL and no key file.
                    m_game.Type("fef autodm stop");
                    m_game.Type("fef autodm brain director");
                    File.Delete(FefAiDm.KeyFile);
                    FefAiDm.AiUrl.Value = FefAiDm.DefaultUrl;
                    service.Kill();
                }
            }
        }
    }
}
