using System;
using System.Diagnostics;
using System.IO;
using WinClient.Common;

namespace WinClient.Common.Tests
{
    /// <summary>
    /// Entry point of this test assembly when started as a separate process: the switches and the
    /// log factory read the process's own command line, so tests start it with chosen arguments.
    /// Prints the parsed switches, logs a marker line and prints the log file path.
    /// </summary>
    public static class ChildProgram
    {
        public static int Main(string[] args)
        {
            var commandLine = new CommandLine();
            Console.WriteLine($"Help={commandLine.Help}");
            Console.WriteLine($"Restart={commandLine.Restart}");
            Console.WriteLine($"NoSave={commandLine.NoSave}");
            Console.WriteLine($"AuthLinkExists={commandLine.AuthLinkExists}");
            Console.WriteLine($"Username={commandLine.Username}");
            Console.WriteLine($"L10n={commandLine.L10n}");
            Console.WriteLine($"Password={commandLine.Password}");

            ApplicationDataManager.Instance.GetCurrentClassLogger().Info("marker " + commandLine.Username);
            ApplicationDataManager.Instance.Flush();
            Console.WriteLine($"LogFile={ApplicationDataManager.AppDataFile}");
            return 0;
        }

        /// <summary>
        /// Runs this assembly with the arguments (through mono off Windows), with a fresh data folder
        /// for the common folder under Mono, and returns its output lines as name=value pairs.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> Run(string arguments)
        {
            // CodeBase, not Location: the test runner may load a shadow copy without its neighbours.
            var exe = new Uri(typeof(ChildProgram).Assembly.CodeBase).LocalPath;
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : exe, onMono ? $"\"{exe}\" {arguments}" : arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            var values = new System.Collections.Generic.Dictionary<string, string>();
            foreach (var line in output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = line.IndexOf('=');
                if (index > 0)
                    values[line.Substring(0, index)] = line.Substring(index + 1);
            }
            return values;
        }
    }
}
