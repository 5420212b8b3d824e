// The host stand-in's entry point: starts a session with the given settings, runs frames
// continuously and carries out one command a line from standard input until "quit" or its end.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new HostSession(HostSettings.Parse(args)) { RealTime = true };
            session.Start();
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!lines.IsCompleted)
            {
                session.RunFrame((float)clock.Elapsed.TotalSeconds);
                clock.Restart();
                if (lines.TryTake(out string command, 15))
                {
                    if (command.Trim() == "quit")
                    {
                        break;
                    }

                    string output = session.Execute(command);
                    if (output.Length > 0)
                    {
                        Console.WriteLine(output);
                    }

                    Console.WriteLine("> " + command.Trim() + " done");
                }
            }

            session.Dispose();
            return 0;
        }
    }
}
