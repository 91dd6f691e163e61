/*
 * Checks the kill switch's file-mask expansion, its per-app and block-all paths, and host-name
 * lookup for allowed servers. The tests set a private engine handle by reflection so the manager
 * acts as opened. Each path is judged by the log lines it adds after a saved count, or by the
 * stack of the exception it ends in. A small UDP server on loopback answers the name queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DnsClient;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;
using WinClient.KillSwitch.Entities;
using Xunit;

namespace WinClient.KillSwitch.Tests
{
    public class KillSwitchTests
    {
        [Theory]
        [InlineData("*.exe", new[] { "a.exe", "b.exe" })]
        [InlineData("missing.exe", new[] { "missing.exe" })]
        public void GetPathFilesByMask_ExpandsAMaskInTheFileNameAndKeepsAPlainPath(string fileName, string[] expected)
        {
            // Uses a fresh folder per run; a.txt lets the test check that the mask matches only
            // .exe files.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ks-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var name in new[] { "a.exe", "b.exe", "a.txt" })
                File.WriteAllText(Path.Combine(folder, name), "");

            // A plain name with no mask comes back as given, even though the file doesn't exist.
            var files = FilterManager.GetPathFilesByMask(Path.Combine(folder, fileName));

            Assert.Equal(expected, files.Select(Path.GetFileName).OrderBy(n => n));
        }

        [Theory]
        [InlineData("")]
        [InlineData("*.exe")]
        [InlineData("/no-such-folder-ks/*.exe")]
        public void GetPathFilesByMask_WithoutAFolderForTheMask_GivesNothing(string path)
        {
            // An empty path, a mask with no folder and a mask in a missing folder each give an
            // empty result.
            Assert.Empty(FilterManager.GetPathFilesByMask(path));
        }

        [Fact]
        public void On_PerApp_NeverBlocksFilesInTheClientsOwnFolder()
        {
            var own = Path.Combine(AboutApp.ExeFolder, "own-" + Guid.NewGuid().ToString("N") + ".exe");
            var other = Path.Combine(Path.GetTempPath(), "other-" + Guid.NewGuid().ToString("N") + ".exe");
            var start = Logs.Count;

            // The per-app rules are built and each file is checked before its native rule.
            WithEngineOpened(() => KillSwitch.On(new KillSwitchSettings(false, null, new[] { own, null, other }, false)));

            var lines = Logs.Since(start);
            Assert.Contains(lines, l => l.Contains("[KS] File not found: " + other));
            // The own file must be skipped before the existence check, so it never produces a
            // not-found line.
            Assert.DoesNotContain(lines, l => l.Contains(Path.GetFileName(own)) && l.Contains("File not found"));
        }

        [Fact]
        public void On_BlockAll_WhenAStepFailsAfterTheOldFiltersWereCleared_StillBlocksAll()
        {
            // Here the first native rule fails; block-all is then tried all the same, and as it
            // fails too, the caller gets the error.
            var error = Record.Exception(() => WithEngineOpened(() => KillSwitch.On(new KillSwitchSettings(true, null, null, false))));

            Assert.Contains("FilterManager.BlockAll", error?.StackTrace);
        }

        /// <summary>
        /// The native engine can't open here; a non-zero handle stands for an opened one.
        /// </summary>
        private static void WithEngineOpened(Action action)
        {
            // The field is declared on FilterEngine and set on the FilterManager singleton. If the
            // field is renamed, GetField returns null and the SetValue below throws.
            var engineHandle = typeof(FilterEngine).GetField("_engineHandle", BindingFlags.NonPublic | BindingFlags.Instance);
            engineHandle.SetValue(FilterManager.Instance, new IntPtr(1));
            try
            {
                action();
            }
            finally
            {
                // Reset in finally so later tests find the engine closed even when the action
                // throws.
                engineHandle.SetValue(FilterManager.Instance, IntPtr.Zero);
            }
        }

        [Theory]
        [InlineData("localhost")]
        [InlineData("https://PUBLIC_KEY@LocalHost:8443/11?x=1")]
        public void AllowServerByHostName_QueriesTheHostOfAUrlAndAllowsItsAddresses(string server)
        {
            using var dns = new LoopbackDnsServer();
            var start = Logs.Count;

            var allow = typeof(FilterManager).GetMethod("AllowServerByHostName", BindingFlags.NonPublic | BindingFlags.Instance);
            // Invoke wraps any exception in TargetInvocationException, which would fail the test,
            // so the failure further down is expected only in the log.
            allow.Invoke(FilterManager.Instance, new object[] { server, new[] { new NameServer(dns.EndPoint) } });

            // Both inputs lead to a single question for lowercase localhost, so the scheme, user
            // info, port, path and query never reach the lookup.
            Assert.Equal(new[] { "localhost" }, dns.Questions);
            // The answer reaches AllowServerByIp, which fails here at loading the native library.
            Assert.Contains(Logs.Since(start), l => l.Contains("TorneriaVPN.KillSwitch.Library.dll"));
        }

        /// <summary>
        /// Answers every A query on 127.0.0.1 with 127.0.0.1 and records the names asked.
        /// </summary>
        private sealed class LoopbackDnsServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, and EndPoint reads it back for the
            /// resolver.
            /// </summary>
            private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Loopback, 0));

            public LoopbackDnsServer()
            {
                Task.Run(Serve);
            }

            /// <summary>
            /// Filled on a pool thread under a lock; tests read it after the lookup has returned.
            /// </summary>
            public List<string> Questions { get; } = new();

            public IPEndPoint EndPoint => (IPEndPoint)_udp.Client.LocalEndPoint;

            private async Task Serve()
            {
                // Closing the socket makes the pending receive throw ObjectDisposedException,
                // which ends the loop quietly.
                try
                {
                    while (true)
                    {
                        var request = await _udp.ReceiveAsync();
                        var query = request.Buffer;
                        var labels = new List<string>();
                        var i = 12;
                        // Each label is a length byte followed by that many ASCII bytes, read from
                        // offset 12 until a zero length. i ends on that zero, and the reply copies
                        // the request up to four bytes past it.
                        for (; query[i] != 0; i += query[i] + 1)
                            labels.Add(Encoding.ASCII.GetString(query, i + 1, query[i]));
                        lock (Questions)
                            Questions.Add(string.Join(".", labels));

                        // Header and question, one answer, no other records.
                        var reply = query.Take(i + 5).ToArray();
                        reply[2] = 0x81;
                        reply[3] = 0x80;
                        reply[7] = 1;
                        reply[8] = reply[9] = reply[10] = reply[11] = 0;
                        reply = reply.Concat(new byte[] { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4, 127, 0, 0, 1 }).ToArray();
                        await _udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            }

            public void Dispose() => _udp.Close();
        }
    }
}
