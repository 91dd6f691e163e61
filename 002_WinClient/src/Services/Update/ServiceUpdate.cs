/*
 * Wraps NetSparkle to check for and apply application updates in three ways: a background loop on
 * a 24-hour interval, checks started by the user or by the app, and a silent hotfix path. The
 * constructor builds one long-lived Sparkle for on-demand checks and, outside silent mode, a
 * separate loop Sparkle. Both come from Init and share the feed, UI factory, verifier and UI
 * culture, and a language-change message updates both. The silent path downloads a build-only
 * increment and sends its file path over the pipe client instead of running the installer itself.
 * Each check path looks for a running installer process, which warns the user and stops that
 * check.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using NetSparkle;
using NetSparkle.Enums;
using NetSparkle.Interfaces;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;
using WinClient.Common.Interfaces;
using WinClient.Helpers;
using WinClient.Helpers.Pipe;
using WinClient.Helpers.Languages;
using WinClient.Messages;
using WinClient.Resources;
using WinClient.Services.TrayApp;
using WinClient.ThreadExecuters;

namespace WinClient.Services.Update;

public class ServiceUpdate : IServiceUpdate, IDisposable
{
    private readonly IConfig _config;
    private readonly IPipeClient _pipeClient;
    private readonly IPipeServer _pipeServer;
    private readonly ICommandLine _commandLine;
    private readonly IWindowHelper _windowHelper;

    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    private readonly ISignatureVerifier _signatureVerifier;
    private readonly IUIFactory _uiFactory;

    /// <summary>
    /// Nullable because RunPeriodicCheckUpdate creates or replaces it and StopPeriodicCheckUpdate
    /// disposes and clears it; _updateSparkle is created once and kept for the object's lifetime.
    /// </summary>
    private Sparkle? _loopSparkle;
    private readonly Sparkle _updateSparkle;

    public ServiceUpdate(
        IConfig config,
        IPipeClient pipeClient,
        IPipeServer pipeServer,
        IUIFactory uiFactory,
        ISignatureVerifier signatureVerifier,
        ICommandLine commandLine,
        IWindowHelper windowHelper)
    {
        _config = config;
        _pipeClient = pipeClient;
        _pipeServer = pipeServer;

        _commandLine = commandLine;
        _windowHelper = windowHelper;

        _signatureVerifier = signatureVerifier;
        _uiFactory = uiFactory;

        // This runs before _updateSparkle is assigned, which is harmless because the loop builds
        // its own instance through Init.
        if (!_config.SilentMode)
        {
            RunPeriodicCheckUpdate();
        }

        _updateSparkle = Init();

        // Both instances are created with the culture current at Init, so a language change must
        // be pushed into each one or their update windows keep the old language.
        WeakReferenceMessenger.Default.Register<LanguageChangedMessage>(this, (_, _) =>
        {
            CultureInfo cultureInfo = GetCurrentCultureInfo();
            if (_loopSparkle != null)
            {
                _loopSparkle.UiCultureInfo = cultureInfo;
            }
            if (_updateSparkle != null)
            {
                _updateSparkle.UiCultureInfo = cultureInfo;
            }
        });
    }

    public void RunPeriodicCheckUpdate()
    {
        // A loop that is already running is left alone, so repeated calls never start a second
        // timer.
        if (_loopSparkle != null && _loopSparkle.IsUpdateLoopRunning)
        {
            return;
        }

        try
        {
            // Disposes a loop instance that exists but has stopped before a fresh one replaces it.
            StopPeriodicCheckUpdate();

            _loopSparkle = Init();
            _loopSparkle.StartLoop(false, false, TimeSpan.FromHours(24));
        }
        catch (AggregateException exAggregate)
        {
            foreach (Exception ex in exAggregate.InnerExceptions)
            {
                _logger.Warn(ex);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }

    public void StopPeriodicCheckUpdate()
    {
        try
        {
            if (_loopSparkle != null)
            {
                _loopSparkle.Dispose();
                _loopSparkle = null;
            }
        }
        catch (AggregateException exAggregate)
        {
            foreach (Exception ex in exAggregate.InnerExceptions)
            {
                _logger.Warn(ex);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }

    public async Task CheckUpdateAtUserRequest(Action windowClosed)
    {
        try
        {
            // Both Sparkle instances share the same UI factory object, so assigning
            // MessageWindowClosed here also changes the callback seen by the loop instance.
            if (_updateSparkle != null && !CheckIfInstallerRun())
            {
                _updateSparkle.UIFactory.MessageWindowClosed = windowClosed;
                await _updateSparkle.CheckForUpdatesAtUserRequest().ConfigureAwait(false);
            }
        }
        catch (AggregateException exAggregate)
        {
            foreach (Exception ex in exAggregate.InnerExceptions)
            {
                _logger.Warn(ex);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }

    public async Task CheckUpdateAutomatic(Action windowClosed, bool connectFlow)
    {
        try
        {
            if (_updateSparkle != null)
            {
                // Connect-triggered checks are throttled: if the last check was 40 minutes ago, 40
                // < 60 minutes and the method returns without checking or touching the callback.
                if (connectFlow && DateTime.Now - _updateSparkle.Configuration.LastCheckTime < TimeSpan.FromHours(1.0))
                {
                    return;
                }
                _updateSparkle.UIFactory.MessageWindowClosed = windowClosed;
                UpdateInfo updateInfo = await _updateSparkle.CheckForUpdatesQuietly().ConfigureAwait(false);
                // The installer test comes after the quiet check, so the network check still
                // happens even when an installer is running.
                if (CheckIfInstallerRun())
                {
                    _logger.Trace("Skips auto update: Another installer is running");
                }
                else if (updateInfo.Status == UpdateStatus.UpdateAvailable)
                {
                    _updateSparkle.ShowUpdateNeededUI();
                }
                else
                {
                    _logger.Trace($"Skips auto update: {updateInfo.Status}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn(ex);
        }
    }

    public async Task CheckUpdateSilent()
    {
        try
        {
            // Silent updates need both the AutoUpdate setting and an autostart launch; either
            // false skips the whole path.
            if (!_config.AutoUpdate || !_commandLine.Autostart)
            {
                _logger.Trace($"Skips silent update: AutoUpdate [{_config.AutoUpdate}], Autostart [{_commandLine.Autostart}]");
                return;
            }

            // The named Windows service applies the update, so without it running nothing is
            // downloaded.
            if (!SystemServiceHelper.IsRunning("CalroNex.Service"))
            {
                _logger.Warn("Service is not running, unable to apply update");
                return;
            }

            string? filePath = await GetUpdateFilePath(_updateSparkle).ConfigureAwait(false);
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return;
            }

            _logger.Info("Application hotfix has been downloaded");

            // Cancels any pending pipe operation and stores a new token source that both the pipe
            // server and this send use.
            _pipeServer.TokenSource?.Cancel();
            _pipeServer.TokenSource = new();

            // The receiving process gets only the downloaded installer path and applies it.
            IIPCMessage ipcMessage = new IPCMessageAppUpdate(filePath);
            await _pipeClient.Send(ipcMessage, _pipeServer.TokenSource).ConfigureAwait(false);
            // Callers awaiting this method see it complete only 30 seconds after the message is
            // sent.
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
    }

    public void CloseAllWindows()
    {
        _updateSparkle?.CloseUpdateAvailableWindow();
        _loopSparkle?.CloseUpdateAvailableWindow();
    }

    /// <summary>
    /// Any failed condition or exception yields null, which CheckUpdateSilent treats as nothing to
    /// apply.
    /// </summary>
    private async Task<string?> GetUpdateFilePath(Sparkle sparkle)
    {
        try
        {
            if (_config.KillSwitch)
                return null;
            if (_config.ApplicationAutoConnect)
                return null;
            if (!AppUpdate.IsMsiExecFree())
                return null;
            if (CheckIfInstallerRun())
                return null;

            UpdateInfo? update = await sparkle.CheckForUpdatesQuietly().ConfigureAwait(false);
            if (update == null)
                return null;
            if (update.Status != UpdateStatus.UpdateAvailable)
                return null;

            // Only the first appcast item is considered.
            AppCastItem? item = update.Updates?.FirstOrDefault();
            if (item == null || string.IsNullOrEmpty(item.Version))
                return null;
            Version curVersion = Assembly.GetExecutingAssembly().GetName().Version!;
            _logger.Info($"AppUpdate available: {curVersion} -> {item.Version}, NeedNotify: {item.NeedNotify}");
            // Items marked NeedNotify are left for the interactive path and are not installed
            // silently.
            if (item.NeedNotify)
                return null;
            Version updVersion = new(item.Version);
            if (curVersion > updVersion)
                return null;
            if (updVersion == curVersion)
                return null;
            // Only hotfixes qualify: with current 2.3.5, an update to 2.3.7 passes, 2.4.0 fails on
            // the minor number, and 2.3.5 fails as equal.
            if (updVersion.Major != curVersion.Major || updVersion.Minor != curVersion.Minor)
                return null;
            if (updVersion.Build <= curVersion.Build)
                return null;

            _logger.Info("Download update to " + item.Version);
            return await sparkle.DownloadHotfixUpdateFile(item).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        return null;
    }

    private CultureInfo GetCurrentCultureInfo()
    {
        return LanguageUtils.GetCultureInfoOrDefault(_config.AppLanguage);
    }

    private Sparkle Init()
    {
        // Every instance uses this feed and these installer arguments, so the loop and on-demand
        // checks behave the same.
        Sparkle sparkle = new("https://calronex.com/apps/win/arm/appcast.xml", _signatureVerifier)
        {
            UIFactory = _uiFactory,
            CustomInstallerArguments = "UPDATELAUCH=YES /install /passive",
            UiCultureInfo = GetCurrentCultureInfo(),
        };
        sparkle.AboutToExitForInstallerRun += (object _, System.ComponentModel.CancelEventArgs _) => _logger.Info("AboutToExitForInstallerRun");
        // When NetSparkle asks the host to close, for example before running an installer, the
        // client exits through ExitClient.
        sparkle.CloseApplication += Sparkle_CloseApplication;

        return sparkle;
    }

    private void Sparkle_CloseApplication()
    {
        ExitClient.Run("Sparkle_CloseApplication");
    }

    /// <summary>
    /// Besides returning true, finding the installer process shows a warning, so each caller that
    /// gets true has already informed the user.
    /// </summary>
    private bool CheckIfInstallerRun()
    {
        try
        {
            const string installerProcess = "Setup_CalroNex_latest";
            if (Process.GetProcessesByName(installerProcess).Length > 0)
            {
                _logger.Info("Installer process founded");
                // Runs synchronously on the UI thread, so the method returns only after the user
                // dismisses the message; pressing OK also brings the main window forward.
                Executers.ExecuteInUiThreadSync(() =>
                {
                    if (_windowHelper.Message(
                        Localization.ActiveUpdateProcessDetected,
                        Localization.Warning,
                        MessageBoxButton.OK, MessageBoxImage.Warning) == MessageBoxResult.OK)
                    {
                        WeakReferenceMessenger.Default.Send(new ShowMainWindowMessage());
                    }
                });
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        return false;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Both Sparkle instances are disposed only on the explicit Dispose path.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _loopSparkle?.Dispose();
            _updateSparkle?.Dispose();
        }
    }
}
