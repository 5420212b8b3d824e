/*
 * Starts a server and two clients as separate dotnet processes running the host assembly, joins
 * them over loopback, and checks that the server's configuration decides what a client may spawn.
 * HostProcess launches the host with a fresh temporary config directory and collects stdout from a
 * background callback into a locked buffer. It lets the test send commands and wait for text.
 * WaitFor moves a read offset past each match, so later waits and Run calls see only output that
 * follows earlier matches. Calls must therefore come in the order the lines are printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Host;
using Xunit;

namespace VisualItemSpawner.Tests
{
    /// <summary>A server and clients, each a host process, joined over the network stand-in.</summary>
    public class MultiplayerTests
    {
        [Fact]
        public void ServerDecidesAndTheClientDelivers()
        {
            // The server allows a larger request than the client's own setting does.
            string serverConfig = Directory.CreateTempSubdirectory().FullName;
            // Only the server's directory raises the per-request maximum to 500; each client
            // starts from an empty temporary directory. The 300-item request below therefore
            // relies on the server's setting.
            File.WriteAllText(Path.Combine(serverConfig, "visualitemspawner.cfg"), "[04 - Server spawning]\nMaxQuantityPerRequest = 500\n");
            // The server is started with port 0, and the port it reports in its log is read back
            // for the clients to connect to.
            using var server = new HostProcess("--server", "0", "--admin", "alice", "--config", serverConfig);
            string port = Regex.Match(server.WaitFor("listening on port "), "listening on port (\\d+)").Groups[1].Value;
            using var alice = new HostProcess("--connect", "127.0.0.1:" + port, "--name", "alice");
            Assert.Contains("items=True, creatures=True", alice.WaitFor("Server handshake confirmed: mod 1.0.1, admin=True"));

            alice.Run("key F6", "type Search wood", "click Wood", "type Quantity 300", "click Give");
            alice.WaitFor("client delivered");
            // 300 wood arrive as stacks of 50, so exactly six inventory lines must match.
            Assert.Equal(6, Regex.Matches(alice.Run("inventory"), "Wood x50 quality 1 \\(Wood\\)").Count);
            Assert.Contains("text \"given 300 Wood\"", alice.Run("screen"));
            server.WaitFor("spawn approved for alice (admin): Wood x300");

            // Drop sends a ground destination. The server logs the delivery, and its world dump
            // shows the stack placed in the world.
            alice.Run("type Quantity 5", "click Drop");
            server.WaitFor("Wood x5 quality 1 variant 0 -> Ground");
            Assert.Contains("item Wood(Clone) x5 quality 1 at (-0.7, 31, 0)", server.Run("world"));

            // This client is not named with --admin, so the handshake grants it neither
            // permission. Selecting an item then shows the refusal text and no Give button.
            using var bob = new HostProcess("--connect", "127.0.0.1:" + port, "--name", "bob");
            Assert.Contains("items=False, creatures=False", bob.WaitFor("Server handshake confirmed: mod 1.0.1, admin=False"));
            string screen = bob.Run("key F6", "click Wood", "screen");
            Assert.Contains("text \"Server has not granted permission to spawn items.\"", screen);
            Assert.DoesNotContain("button \"Give\"", screen);
        }

        /// <summary>A host process whose output is gathered as it comes.</summary>
        private sealed class HostProcess : IDisposable
        {
            /// <summary>
            /// Every line the process prints, appended from the output callback's thread; every
            /// read and write of it takes the lock on it.
            /// </summary>
            private readonly Process m_process;
            private readonly StringBuilder m_output = new StringBuilder();
            /// <summary>
            /// Offset of the newline that ends the last line WaitFor matched. Searches start here,
            /// so a line already matched is never found again.
            /// </summary>
            private int m_read;

            public HostProcess(params string[] settings)
            {
                // Redirected stdin and stdout let commands be written and output read; .NET
                // requires UseShellExecute to be false for redirection.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
                start.ArgumentList.Add(typeof(HostSession).Assembly.Location);
                start.ArgumentList.Add("--config");
                // A fresh --config directory comes first and the caller's settings follow it, so a
                // server that passes its own --config adds a second one after it.
                start.ArgumentList.Add(Directory.CreateTempSubdirectory().FullName);
                foreach (string setting in settings)
                {
                    start.ArgumentList.Add(setting);
                }

                m_process = Process.Start(start);
                // OutputDataReceived is raised on a pool thread, so each append takes the same
                // lock the readers use.
                m_process.OutputDataReceived += (sender, line) =>
                {
                    lock (m_output)
                    {
                        m_output.AppendLine(line.Data);
                    }
                };
                // Asynchronous reading starts only after the handler is attached, so no line
                // printed at startup is missed.
                m_process.BeginOutputReadLine();
            }

            /// <summary>Waits for a line holding the text and returns it.</summary>
            public string WaitFor(string text)
            {
                // Polls every 50 ms for up to 30 s. AppendLine puts a newline after each line, so
                // a match always has a newline to end at. The method returns the text from the
                // match to that newline and moves m_read there.
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed < TimeSpan.FromSeconds(30))
                {
                    lock (m_output)
                    {
                        string output = m_output.ToString();
                        int found = output.IndexOf(text, m_read, StringComparison.Ordinal);
                        if (found >= 0)
                        {
                            int end = output.IndexOf('\n', found);
                            // For example, with output "a\nlistening on port 5\n" and text
                            // "listening on port ", found is 2 and end is 21, so "listening on
                            // port 5" is returned.
                            m_read = end;
                            return output.Substring(found, end - found);
                        }
                    }

                    Thread.Sleep(50);
                }

                // On timeout the whole buffer goes into the exception message, so a failing test
                // shows everything the process printed.
                lock (m_output)
                {
                    throw new TimeoutException("no \"" + text + "\" in:\n" + m_output);
                }
            }

            /// <summary>Runs the commands one after another and returns what the last one printed.</summary>
            public string Run(params string[] commands)
            {
                string printed = "";
                foreach (string command in commands)
                {
                    // The buffer length before the command is written marks where its output
                    // begins.
                    int start;
                    lock (m_output)
                    {
                        start = m_output.Length;
                    }

                    m_process.StandardInput.WriteLine(command);
                    // The host prints "> command done" after each command, which marks where that
                    // command's output ends.
                    WaitFor("> " + command + " done");
                    lock (m_output)
                    {
                        // The slice runs to the newline after the done marker, so printed holds
                        // the command's output together with that marker line.
                        printed = m_output.ToString(start, m_read - start);
                    }
                }

                return printed;
            }

            public void Dispose()
            {
                // Asks the host to quit and waits up to five seconds before killing it, so a stuck
                // process does not outlive the test.
                m_process.StandardInput.WriteLine("quit");
                if (!m_process.WaitForExit(5000))
                {
                    m_process.Kill();
                }
            }
        }
    }
}
