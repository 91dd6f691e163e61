/*
 * Runs the WireGuard service executable as a child process under Mono with different command lines
 * and checks its exit code and standard output. The two command lines without a config path print
 * the service-only text and exit with 0. A missing config file also exits with 0 but without that
 * text, and an existing file gets past the argument checks and exits with 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WinClient.Service.Tests
{
    /// <summary>
    /// Runs the WireGuard service exe (008) under Mono with each kind of command line.
    /// </summary>
    public class WireguardServiceArgumentsTests
    {
        /// <summary>
        /// Tests assert that this output text is present or absent.
        /// </summary>
        private const string ServiceOnlyMessage = "Application must working as Windows service";

        private static (int ExitCode, string Output) Run(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WinClient.Wireguard.Service.exe");
            // Quotes the executable path so that a space in the build folder keeps it a single
            // argument.
            using (var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            }))
            {
                // Reads all output before waiting for exit, so a full output pipe cannot stall the
                // child while the test waits.
                var output = process.StandardOutput.ReadToEnd();
                // Allows 60 seconds; a hang fails the test instead of blocking it.
                Assert.True(process.WaitForExit(60000));
                return (process.ExitCode, output);
            }
        }

        [Theory]
        [InlineData("/service")]
        [InlineData("/install tunnel.conf")]
        public void OtherCommandLines_PrintTheServiceOnlyMessage(string arguments)
        {
            var (exitCode, output) = Run(arguments);

            Assert.Equal(0, exitCode);
            Assert.Contains(ServiceOnlyMessage, output);
        }

        [Fact]
        public void MissingConfigFile_EndsWithoutStartingTheTunnel()
        {
            // The path is quoted so it reaches the executable as one argument after /service.
            var (exitCode, output) = Run("/service \"" + Path.Combine(Path.GetTempPath(), "missing-tunnel.conf") + "\"");

            Assert.Equal(0, exitCode);
            Assert.DoesNotContain(ServiceOnlyMessage, output);
        }

        [Fact]
        public void ExistingConfigFile_GoesOnToTheWireguardFolder()
        {
            // GetTempFileName creates an empty file, so this path exists.
            var config = Path.GetTempFileName();
            try
            {
                // Beside the test exe there is no Wireguard folder for the tunnel libraries: the
                // exe gets past the argument rules and ends through its unhandled-error exit.
                var (exitCode, output) = Run("/service \"" + config + "\"");

                Assert.Equal(1, exitCode);
                Assert.DoesNotContain(ServiceOnlyMessage, output);
            }
            finally
            {
                // Deleted in finally so no temp file is left when an assert fails.
                File.Delete(config);
            }
        }
    }
}
