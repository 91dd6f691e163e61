// Stand-in for the NetSparkle update library (not served by NuGet): reads the RSS appcast,
// compares the newest item with the running version, downloads the installer, checks it with
// the signature verifier and runs it with the custom arguments before the app closes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NetSparkle.Enums;
using NetSparkle.Interfaces;

namespace NetSparkle.Enums
{
    public enum UpdateStatus
    {
        UpdateAvailable,
        UpdateNotAvailable,
        CouldNotDetermine
    }
}

namespace NetSparkle
{
    public class AppCastItem
    {
        public string Version { get; set; }
        public string DownloadLink { get; set; }
        public string Signature { get; set; }
        /// <summary>The update must be shown to the user, never installed silently.</summary>
        public bool NeedNotify { get; set; }
    }

    public class UpdateInfo
    {
        public UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
        {
            Status = status;
            Updates = updates;
        }

        public UpdateStatus Status { get; }
        public List<AppCastItem> Updates { get; }
    }

    public class Configuration
    {
        public DateTime LastCheckTime { get; set; }
    }

    public class Sparkle : IDisposable
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";

        private readonly string _appcastUrl;
        private readonly ISignatureVerifier _signatureVerifier;
        private readonly HttpClient _httpClient = new HttpClient();
        private CancellationTokenSource _loopCancellation;
        private UpdateInfo _lastUpdateInfo;

        public Sparkle(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            _appcastUrl = appcastUrl;
            _signatureVerifier = signatureVerifier;
        }

        public IUIFactory UIFactory { get; set; }
        public string CustomInstallerArguments { get; set; }
        /// <summary>
        /// This stub stores the culture but never reads it, whereas NetSparkle uses it as the
        /// culture of its update windows.
        /// </summary>
        public CultureInfo UiCultureInfo { get; set; }
        public Configuration Configuration { get; } = new Configuration();
        public bool IsUpdateLoopRunning => _loopCancellation != null;

        public event CancelEventHandler AboutToExitForInstallerRun;
        public event Action CloseApplication;

        /// <summary>
        /// Checks every interval on a background task and asks the user when an update exists.
        /// </summary>
        public void StartLoop(bool doInitialCheck, bool forceInitialCheck, TimeSpan checkFrequency)
        {
            StopLoop();
            var cancellation = _loopCancellation = new CancellationTokenSource();
            Task.Run(async () =>
            {
                // Here a forced and an unforced initial check act the same. NetSparkle skips the
                // unforced one when the last check lies within the check frequency. This stub
                // writes LastCheckTime but never reads it back.
                var check = doInitialCheck || forceInitialCheck;
                while (!cancellation.IsCancellationRequested)
                {
                    if (check)
                    {
                        var info = await CheckForUpdatesQuietly().ConfigureAwait(false);
                        if (info.Status == UpdateStatus.UpdateAvailable)
                        {
                            ShowUpdateNeededUI(info);
                        }
                    }

                    check = true;
                    await Task.Delay(checkFrequency, cancellation.Token).ConfigureAwait(false);
                }
            }, cancellation.Token);
        }

        public async Task CheckForUpdatesAtUserRequest()
        {
            var info = await CheckForUpdatesQuietly().ConfigureAwait(false);
            switch (info.Status)
            {
                case UpdateStatus.UpdateAvailable:
                    ShowUpdateNeededUI(info);
                    break;
                case UpdateStatus.CouldNotDetermine:
                    UIFactory?.ShowCannotDownloadAppcast(_appcastUrl);
                    break;
                default:
                    UIFactory?.ShowVersionIsUpToDate();
                    break;
            }
        }

        public async Task<UpdateInfo> CheckForUpdatesQuietly()
        {
            Configuration.LastCheckTime = DateTime.Now;
            try
            {
                var appcast = await _httpClient.GetStringAsync(_appcastUrl).ConfigureAwait(false);
                var current = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
                var updates = ParseAppcast(appcast)
                              .Where(i => Version.TryParse(i.Version, out var v) && v > current)
                              .OrderByDescending(i => new Version(i.Version))
                              .ToList();
                return _lastUpdateInfo = new UpdateInfo(updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable, updates);
            }
            catch (Exception)
            {
                return _lastUpdateInfo = new UpdateInfo(UpdateStatus.CouldNotDetermine, new List<AppCastItem>());
            }
        }

        /// <summary>Shows the newest update found by the last check.</summary>
        public void ShowUpdateNeededUI()
        {
            var info = _lastUpdateInfo;
            if (info != null)
            {
                Task.Run(() => ShowUpdateNeededUI(info));
            }
        }

        public void CloseUpdateAvailableWindow()
        {
            UIFactory?.CloseUpdateWindows();
        }

        /// <summary>Downloads and verifies the installer of the item; null when that fails.</summary>
        public async Task<string> DownloadHotfixUpdateFile(AppCastItem item)
        {
            var filePath = await Download(item, null).ConfigureAwait(false);
            return filePath != null && Verify(item, filePath) ? filePath : null;
        }

        public void Dispose()
        {
            StopLoop();
            _httpClient.Dispose();
        }

        private void StopLoop()
        {
            _loopCancellation?.Cancel();
            _loopCancellation = null;
        }

        private void ShowUpdateNeededUI(UpdateInfo info)
        {
            var item = info.Updates?.FirstOrDefault();
            if (item == null || UIFactory == null || !UIFactory.ShowUpdateAvailable(item))
            {
                return;
            }

            Task.Run(async () =>
            {
                var filePath = await Download(item, p => UIFactory.ShowDownloadProgress(item, p)).ConfigureAwait(false);
                if (filePath == null)
                {
                    UIFactory.ShowDownloadErrorMessage(item.DownloadLink);
                    return;
                }

                if (!Verify(item, filePath))
                {
                    UIFactory.ShowInvalidSignatureMessage();
                    return;
                }

                if (!string.Equals(Path.GetExtension(filePath), ".msi", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
                {
                    UIFactory.ShowUnknownInstallerFormatMessage(Path.GetFileName(filePath));
                    return;
                }

                if (UIFactory.AskInstallAndRelaunch(item))
                {
                    RunInstaller(filePath);
                }
            });
        }

        private void RunInstaller(string filePath)
        {
            var args = new CancelEventArgs();
            AboutToExitForInstallerRun?.Invoke(this, args);
            if (args.Cancel)
            {
                return;
            }

            var startInfo = string.Equals(Path.GetExtension(filePath), ".msi", StringComparison.OrdinalIgnoreCase)
                ? new ProcessStartInfo("msiexec", $"/i \"{filePath}\" {CustomInstallerArguments}")
                : new ProcessStartInfo(filePath, CustomInstallerArguments);
            startInfo.UseShellExecute = true;
            Process.Start(startInfo);
            CloseApplication?.Invoke();
        }

        private bool Verify(AppCastItem item, string filePath)
        {
            try
            {
                return _signatureVerifier == null || _signatureVerifier.VerifySignature(item.Signature, filePath);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private async Task<string> Download(AppCastItem item, Action<int> progress)
        {
            try
            {
                var fileName = Path.GetFileName(new Uri(item.DownloadLink).LocalPath);
                var filePath = Path.Combine(Path.GetTempPath(), fileName);
                using (var response = await _httpClient.GetAsync(item.DownloadLink, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? 0;
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = File.Create(filePath))
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                            received += read;
                            if (total > 0)
                            {
                                progress?.Invoke((int)(received * 100 / total));
                            }
                        }
                    }
                }

                return filePath;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IEnumerable<AppCastItem> ParseAppcast(string appcast)
        {
            foreach (var item in XDocument.Parse(appcast).Descendants("item"))
            {
                var enclosure = item.Element("enclosure");
                if (enclosure == null)
                {
                    continue;
                }

                var needNotify = item.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, "NeedNotify", StringComparison.OrdinalIgnoreCase));
                yield return new AppCastItem
                {
                    Version = (string)enclosure.Attribute(SparkleNamespace + "version"),
                    DownloadLink = (string)enclosure.Attribute("url"),
                    Signature = (string)enclosure.Attribute(SparkleNamespace + "signature"),
                    NeedNotify = needNotify != null && bool.TryParse(needNotify.Value, out var notify) && notify
                };
            }
        }
    }
}
