using System;
using System.IO;
using System.Linq;
using Host;

namespace VisualItemSpawner.Tests
{
    /// <summary>A single-player session of the host with a configuration folder of its own, its log captured.</summary>
    internal sealed class HostRun : IDisposable
    {
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_console = Console.Out;

        public HostRun(params (string File, string Text)[] configFiles)
        {
            ConfigDirectory = Directory.CreateTempSubdirectory().FullName;
            foreach ((string file, string text) in configFiles)
            {
                File.WriteAllText(Path.Combine(ConfigDirectory, file), text);
            }

            Console.SetOut(m_log);
            Session = new HostSession(new HostSettings { Config = ConfigDirectory });
            Session.Start();
            Session.Wait(0.2);
        }

        public HostSession Session { get; }

        public string ConfigDirectory { get; }

        public string Log => m_log.ToString();

        public string ConfigFile => File.ReadAllText(Path.Combine(ConfigDirectory, "visualitemspawner.cfg"));

        /// <summary>Runs the commands and returns what the last one printed.</summary>
        public string Do(params string[] commands)
        {
            return commands.Select(Session.Execute).ToList().Last();
        }

        /// <summary>The labels of the buttons with a picture, which are the grid's cells.</summary>
        public string[] CellNames(string screen)
        {
            return screen.Split('\n').Where(line => line.Contains("] button \"") && line.Contains("<")).Select(line => line.Split('"')[1]).ToArray();
        }

        public int Cells(string screen)
        {
            return CellNames(screen).Length;
        }

        public void Dispose()
        {
            Session.Dispose();
            Console.SetOut(m_console);
        }
    }
}
