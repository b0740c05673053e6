/*
 * Checks the listener's start-up from the outside. RunProgram launches the built program under a
 * terminal and answers each prompt once it appears. The other tests drive a client against the
 * Listener helper's server, whose counters show the outcome. They cover retries while the server
 * is down, login and database errors, licence refusals, and disposal ending the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Ascon.Pilot.Common;
using Ascon.Pilot.Transport;
using PilotRengaListener;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one after another, not in parallel.
    /// </summary>
    [Collection("files")]
    public class StartTests
    {
        /// <summary>
        /// Runs the listener in a terminal, answering each prompt when it appears.
        /// </summary>
        private static string RunProgram(string args, params string[] promptsAndAnswers)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "PilotRengaListener.dll");
            // The script utility gives the program a pseudo terminal: -c runs the command, -e
            // returns its exit status, -f flushes output, -q drops script's own messages, and
            // /dev/null discards the transcript.
            var start = new ProcessStartInfo("script", $"-qfec \"dotnet {dll} {args}\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.Environment["TERM"] = "xterm";
            using (var process = Process.Start(start))
            {
                var output = new StringBuilder();
                // Reads one character at a time so prompts without a trailing newline become
                // visible; the lock is needed because the prompt loop reads output concurrently.
                var reading = Task.Run(() =>
                {
                    int c;
                    while ((c = process.StandardOutput.Read()) >= 0)
                        lock (output)
                            output.Append((char)c);
                });
                // Arguments come in pairs, a prompt then its answer; an odd count would index past
                // the end.
                for (var i = 0; i < promptsAndAnswers.Length; i += 2)
                {
                    // Each answer is written only once the output ends with its prompt, so
                    // keystrokes never arrive early.
                    Listener.WaitFor(() => { lock (output) return output.ToString().EndsWith(promptsAndAnswers[i]); });
                    process.StandardInput.Write(promptsAndAnswers[i + 1]);
                    process.StandardInput.Flush();
                }
                // The exit must come within 30 seconds; waiting on the reader afterwards ensures
                // all output is appended before it is returned.
                Assert.True(process.WaitForExit(30000));
                reading.Wait();
                return output.ToString();
            }
        }

        [Fact]
        public void J1_ConnectPromptsMasksAndSavesThenLaterStartReadsSettings()
        {
            using (var listener = new Listener())
            {
                // Answers end with \r as Enter does in a terminal; the password keys are DEL on
                // empty input, x, DEL, then secret.
                var output = RunProgram("connect", "server: ", listener.Url + "demo\r", "login: ", "admin\r", "password: ", "\x7fx\x7fsecret\r");
                // Traced echo: the first DEL prints nothing, x prints *, the second DEL erases it
                // with backspace-space-backspace, and secret prints six stars.
                Assert.Contains("password: *\b \b******", output);
                Assert.Contains("No licence", output);
                var saved = ConnectionSettingsReader.Read();
                Assert.Equal((listener.Url + "demo", "admin", "secret"), (saved.Server, saved.UserName, saved.PasswordText));

                // A start with no arguments must not ask for the server, so it runs from the saved
                // settings and meets the licence refusal again.
                output = RunProgram("");
                Assert.DoesNotContain("server:", output);
                Assert.Contains("No licence", output);
                // One refusal per run, so both runs reached the server.
                Assert.Equal(2, listener.Server.LicenceRefusals);
            }
        }

        [Fact]
        public void J2_RetriesEveryFiveSecondsUntilTheServerIsUpThenMeetsTheLicenceRefusal()
        {
            // The server is not started, so every connection attempt fails until it is.
            using (var listener = new Listener(start: false))
            {
                var client = listener.NewClient();
                var failures = new List<DateTime>();
                client.ConnectionStateChanged += (sender, e) =>
                {
                    Assert.IsType<TransportException>(e.DisconnectException);
                    lock (failures)
                        failures.Add(DateTime.UtcNow);
                };
                var start = Task.Run(() => client.StartListen(listener.Settings()));
                Listener.WaitFor(() => { lock (failures) return failures.Count == 2; });
                // The gap between the first two failures must be about five seconds.
                Assert.InRange((failures[1] - failures[0]).TotalSeconds, 4.5, 6);
                listener.Server.Start();
                // Once the server is up, the pending start ends by throwing the licence refusal.
                Listener.WaitFor(() => start.IsCompleted, 10);
                Assert.Contains("No licence with code 92", Assert.IsType<PilotException>(start.Exception.InnerException).Message);
            }
        }

        [Fact]
        public void J2_WrongPasswordOrDatabaseEndsTheStartWithThatReason()
        {
            using (var listener = new Listener())
            {
                var error = Assert.Throws<PilotException>(() => listener.NewClient().StartListen(listener.Settings(password: "wrong")));
                Assert.Equal("Invalid login or password", error.Message);
                error = Assert.Throws<PilotException>(() => listener.NewClient().StartListen(listener.Settings(database: "other")));
                Assert.Equal("Database 'other' not found", error.Message);
                // Neither failed start counted a licence refusal.
                Assert.Equal(0, listener.Server.LicenceRefusals);
            }
        }

        [Fact]
        public void J14_DisposeEndsTheSessionAndStopsListening()
        {
            using (var listener = new Listener())
            {
                // Connecting opens one server session, and Dispose closes it.
                var client = listener.Connect();
                Assert.Equal(1, listener.Server.SessionCount);
                client.Dispose();
                Assert.Equal(0, listener.Server.SessionCount);
                listener.SetMode(Ascon.Pilot.BimConverters.Core.SourceFilesProcessingType.Auto);
                var source = listener.Add("house.rnp", 10);
                System.Threading.Thread.Sleep(500);
                // A source file added in Auto mode after disposal gets no relations and its change
                // stays pending, so the disposed client no longer handles changes.
                Assert.Empty(listener.Server.GetObject(source).Relations);
                Assert.Equal(1, listener.Server.PendingChanges);
            }
        }
    }
}
