/*
 * Runs an external network reset tool from the application folder and manages the windows and tray
 * icon around it. ResetIkevExecute brings the window tagged with the ResetIkevWindow name to the
 * front, hides the tray icon, builds the tool arguments from the system-file-check option and the
 * currently selected server, and awaits the process exit; the tray icon is restored whatever the
 * outcome. CancelResetExecute shows the tray icon, closes that window and makes the window tagged
 * CurrentStateWindow the application's main window.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NLog;
using WinClient.Common;
using WinClient.Common.Helpers;
using WinClient.Services.Notification;
using WinClient.View;

namespace WinClient.ViewModel;

public class ResetIkevViewModel : ObservableObject
{
    private bool _isRunCheckSystemFiles;
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private bool _isLoading;
    private readonly INotifyIconService _notifyIconService;

    public bool IsRunCheckSystemFiles
    {
        get => _isRunCheckSystemFiles;
        set
        {
            if (_isRunCheckSystemFiles == value)
            {
                return;
            }

            _isRunCheckSystemFiles = value;
            OnPropertyChanged();
        }
    }

    public bool IsWin10 => AboutOs.IsWindows10;

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            OnPropertyChanged();
        }
    }

    public ResetIkevViewModel(INotifyIconService notifyIconService)
    {
        _notifyIconService = notifyIconService;
    }

    public ICommand ResetIkevCommand => new RelayCommand(async () =>
    {
        await ResetIkevExecute().ConfigureAwait(false);
    });

    public ICommand CancelResetCommand => new RelayCommand(CancelResetExecute);

    private async Task ResetIkevExecute()
    {
        _logger.Info("Start reset network settings Execute");
        IsLoading = true;

        try
        {
            var filename = Path.Combine(AboutApp.ExeFolder, "TorneriaVPN.VPN.ResetIkev2.exe");
            // A missing file is only logged and the run continues; Process.Start then throws
            // Win32Exception, which the first catch logs as a warning.
            if (!File.Exists(filename))
            {
                _logger.Warn("Reset tools not found! Please reinstall software");
            }

            // Find returns null when no window carries this tag, which ends in the general catch,
            // which logs the error; windows without a Tag are skipped.
            var window = Application.Current.Windows.OfType<Window>().ToList()
                .Find(window => window.Tag?.ToString() == nameof(ResetIkevWindow));

            window.Topmost = true;
            window.WindowState = WindowState.Normal;
            window.Show();
            window.Activate();

            // The tray icon stays hidden while the tool runs; the finally block shows it again
            // even after an exception.
            _notifyIconService.TrayIconVisibility(false);

            // Example: with the system file check on and a selected server named X, the arguments
            // become "dism /server:X"; with neither, they are empty.
            var arg = IsRunCheckSystemFiles ? "dism " : "";

            var server = ViewModelLocator.CurrentStateViewModel.SelectedServer;
            if (server != null && !string.IsNullOrEmpty(server.Name))
            {
                arg += $"/server:{server.Name}";
            }

            // IsLoading stays true until the tool's process exits.
            await RunProcessAsync(filename, arg);
        }
        catch (Win32Exception ex)
        {
            _logger.Warn(ex);
        }
        catch (Exception ex)
        {
            _logger.Error(ex);
        }
        finally
        {
            IsLoading = false;
            _notifyIconService.TrayIconVisibility(true);
        }
    }

    private void CancelResetExecute()
    {
        _notifyIconService.TrayIconVisibility(true);

        // ReSharper disable once StringLiteralTypo
        const string currentStateWindowTag = "CurrentStateWindow";

        // Closes the window tagged with the ResetIkevWindow name; the main window is then
        // reassigned to the window tagged CurrentStateWindow, or to null if no window carries that
        // tag.
        Application.Current.Windows.OfType<Window>().ToList()
            .Find(window => window?.Tag != null && window.Tag.ToString() == nameof(ResetIkevWindow))
            .Close();

        // ReSharper disable once PossibleNullReferenceException
        // ReSharper disable once StringCompareIsCultureSpecific.1
        Application.Current.MainWindow = Application.Current.Windows.OfType<Window>().ToList()
            .Find(window => window?.Tag != null && window.Tag.ToString() == currentStateWindowTag);
    }

    /// <summary>
    /// Turns the process exit into an awaitable task through a TaskCompletionSource that completes
    /// with the exit code.
    /// </summary>
    private static Task<int> RunProcessAsync(string fileName, string arg)
    {
        var tcs = new TaskCompletionSource<int>();

        // EnableRaisingEvents must be true, otherwise Exited never fires and the returned task
        // never completes.
        var process = new Process
        {
            StartInfo = { FileName = fileName, Arguments = arg },
            EnableRaisingEvents = true
        };

        process.Exited += (_, _) =>
        {
            // The exit code is captured for the task before the process object is released.
            tcs.SetResult(process.ExitCode);

            process.Dispose();
        };

        // If Start throws, no task is returned and the exception reaches the caller's catch
        // blocks.
        process.Start();

        return tcs.Task;
    }
}
