using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WinClient.API;
using WinClient.Common;
using WinClient.Common.Entities;
using Xunit;

namespace WinClient.API.Tests
{
    /// <summary>
    /// Starts the backend stand-in (client API on a free port, node API on 127.0.0.1:31121, the port the
    /// client names) and builds BackendService as the app's DI does, with the real Config pointed at it.
    /// </summary>
    public sealed class BackendStandInFixture : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();

        public readonly string AccountsFile = Path.Combine(Path.GetTempPath(), "BackendStandIn-" + Guid.NewGuid().ToString("N"), "accounts.tsv");
        public readonly Config Config = new Config();
        public readonly BackendService Backend;
        public string Endpoint { get; private set; }

        public BackendStandInFixture()
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackendStandIn.exe");
            var onMono = Type.GetType("Mono.Runtime") != null;
            _process = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe,
                $"{(onMono ? $"\"{exe}\" " : "")}--port 0 --accounts-out \"{AccountsFile}\" --until-stdin-closes")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            _process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
                if (e.Data.StartsWith("READY "))
                {
                    Endpoint = "127.0.0.1:" + e.Data.Split(' ')[1];
                    _ready.Set();
                }
            };
            _process.BeginOutputReadLine();
            if (!_ready.Wait(TimeSpan.FromSeconds(60)))
                throw new InvalidOperationException("The backend stand-in did not start: " + string.Join("\n", _lines));

            Config.AppLanguage = "en";
            Backend = new BackendService(new BaseWebService(Config), Config, new CommandLine());
        }

        /// <summary>Signs in as LoginViewModel does: through the stand-in, keeping what it returns.</summary>
        public async Task<AuthorizationAnswer> LogIn(string login, string password)
        {
            Config.PreviousUsedEndpoint = Endpoint;
            var answer = await Backend.Login(login, password);
            Config.AccessToken = answer?.AccessToken;
            Config.Login = login;
            Config.Username = answer?.Username;
            Config.Password = password;
            return answer;
        }

        /// <summary>Lines reach us through a pipe, so both wait a moment for the last ones to arrive.</summary>
        public int Mark => Lines().Length;

        /// <summary>The requests the stand-in logged ("METHOD /path status") since a mark.</summary>
        public string[] Requests(int mark) => Lines().Skip(mark).ToArray();

        private string[] Lines()
        {
            Thread.Sleep(150);
            lock (_lines) return _lines.ToArray();
        }

        public string PasswordOf(string email) => File.ReadAllLines(AccountsFile)
            .Select(l => l.Split('\t')).First(c => c[0] == email)[1];

        public void Dispose()
        {
            try
            {
                _process.StandardInput.Close();
                if (!_process.WaitForExit(5000)) _process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            Directory.Delete(Path.GetDirectoryName(AccountsFile), true);
        }
    }

    [CollectionDefinition("BackendStandIn")]
    public class BackendStandInCollection : ICollectionFixture<BackendStandInFixture>
    {
    }
}
