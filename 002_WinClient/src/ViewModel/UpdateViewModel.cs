/*
 * Shows the update dialogs and messages requested by the NetSparkle update worker, which calls
 * these members off the UI thread. Each window is created or closed on the UI thread through
 * Executers.ExecuteInUiThreadSync, then shown through the window helper. The asking members reset
 * _accepted, show a dialog and return the answer that AcceptCommand records. Download progress
 * opens a single window in the downloading stage and later calls only update its percent.
 * MessageWindowClosed is invoked after the up-to-date message, after a declined question, and when
 * an error box closes.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NetSparkle;
using NetSparkle.Interfaces;
using WinClient.Services.TrayApp;
using WinClient.ThreadExecuters;
using WinClient.View.Update;

namespace WinClient.ViewModel;

/// <summary>
/// The update UI: up-to-date, update available, download progress and install. Called from the
/// update worker; the asking members block until the user answers. MessageWindowClosed runs
/// whenever an update dialog ends without an install.
/// </summary>
public class UpdateViewModel : ObservableObject, IUIFactory
{
    /// <summary>
    /// Shows the update windows, as dialogs or without waiting, and the error message boxes.
    /// </summary>
    private readonly IWindowHelper _windowHelper;
    /// <summary>
    /// The open update window, or null; AskInWindow and ShowDownloadProgress replace it, and
    /// CloseUpdateWindows clears it on the UI thread.
    /// </summary>
    private UpdateWindow? _window;
    /// <summary>
    /// The answer to the current question; AskInWindow resets it and only AcceptCommand sets it.
    /// </summary>
    private bool _accepted;
    private string _version = string.Empty;
    private int _downloadPercent;
    private bool _isDownloading;
    private bool _isDownloaded;

    public UpdateViewModel(IWindowHelper windowHelper)
    {
        _windowHelper = windowHelper;
    }

    public Action MessageWindowClosed { get; set; }

    public string Version
    {
        get => _version;
        private set => SetProperty(ref _version, value);
    }

    public int DownloadPercent
    {
        get => _downloadPercent;
        private set => SetProperty(ref _downloadPercent, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetProperty(ref _isDownloading, value);
    }

    public bool IsDownloaded
    {
        get => _isDownloaded;
        private set => SetProperty(ref _isDownloaded, value);
    }

    /// <summary>
    /// True only in the "update available" stage; it has no field, so SetStage raises its change
    /// notification by hand.
    /// </summary>
    public bool IsAvailable => !IsDownloading && !IsDownloaded;

    public ICommand AcceptCommand => new RelayCommand(() =>
    {
        _accepted = true;
        // Hiding ends the blocking ShowWindow in AskInWindow, which then reads _accepted and
        // closes the window.
        _window?.Hide();
    });

    public void ShowVersionIsUpToDate()
    {
        UpToDateMessageWindow? window = null;
        // WPF windows must be created on the UI thread, but this method runs on the update worker.
        Executers.ExecuteInUiThreadSync(() => window = new UpToDateMessageWindow());
        _windowHelper.ShowWindow(window!);
        Executers.ExecuteInUiThreadSync(() => window!.Close());
        MessageWindowClosed?.Invoke();
    }

    public void ShowCannotDownloadAppcast(string appcastUrl)
    {
        ShowError(Resources.Localization.NetSparkle_ShowCannotDownloadAppcastMessage);
    }

    public bool ShowUpdateAvailable(AppCastItem item)
    {
        Version = item.Version;
        SetStage(downloading: false, downloaded: false);
        return AskInWindow();
    }

    public void ShowDownloadProgress(AppCastItem item, int percent)
    {
        // Set before the stage changes, so a newly opened window already shows the current
        // percent.
        DownloadPercent = percent;
        // Only the first report opens the window, shown without waiting; reports of 0, 40 and 100
        // open it at 0 and then only move the bar.
        if (!IsDownloading)
        {
            SetStage(downloading: true, downloaded: false);
            Executers.ExecuteInUiThreadSync(() => _window = new UpdateWindow { DataContext = this });
            _windowHelper.ShowWindow(_window!, false);
        }
    }

    public bool AskInstallAndRelaunch(AppCastItem item)
    {
        // Closes the progress window left from the download before asking.
        CloseUpdateWindows();
        SetStage(downloading: false, downloaded: true);
        return AskInWindow();
    }

    public void ShowDownloadErrorMessage(string message)
    {
        CloseUpdateWindows();
        ShowError(Resources.Localization.NetSparkle_ShowDownloadErrorMessage);
    }

    public void ShowInvalidSignatureMessage()
    {
        CloseUpdateWindows();
        ShowError(Resources.Localization.NetSparkle_ShowInvalidSignatureMessage);
    }

    public void ShowUnknownInstallerFormatMessage(string fileName)
    {
        CloseUpdateWindows();
        ShowError(string.Format(Resources.Localization.NetSparkle_ShowUnknownInstallerFormatMessageText, fileName));
    }

    public void CloseUpdateWindows()
    {
        Executers.ExecuteInUiThreadSync(() =>
        {
            _window?.Close();
            _window = null;
        });
    }

    private void SetStage(bool downloading, bool downloaded)
    {
        IsDownloading = downloading;
        IsDownloaded = downloaded;
        // IsAvailable is derived from the two flags above.
        OnPropertyChanged(nameof(IsAvailable));
    }

    /// <summary>
    /// Shows the update window as a dialog; true when the user pressed its accept button.
    /// </summary>
    private bool AskInWindow()
    {
        _accepted = false;
        // The UI call runs synchronously, so _window is set before ShowWindow reads it.
        Executers.ExecuteInUiThreadSync(() => _window = new UpdateWindow { DataContext = this });
        _windowHelper.ShowWindow(_window!);
        CloseUpdateWindows();
        if (!_accepted)
        {
            // Runs only when the user declined; an accepted update continues the update flow
            // without it.
            MessageWindowClosed?.Invoke();
        }

        return _accepted;
    }

    private void ShowError(string message)
    {
        // MessageWindowClosed is handed over as the close callback, so it runs only once the user
        // dismisses the error box.
        _windowHelper.Message(message, Resources.Localization.NetSparkle_ErrorTitle, MessageBoxButton.OK,
            MessageBoxImage.Error, windowClosed: MessageWindowClosed);
    }
}
