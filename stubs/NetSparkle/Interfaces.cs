// Stand-in for the NetSparkle update library (not served by NuGet): the hooks the app hands in,
// a UI factory that shows each step of an update and a signature check of the downloaded file.
using System;

namespace NetSparkle.Interfaces
{
    /// <summary>
    /// The update UI. Called from a worker thread; the Ask/Show-with-result members block until
    /// the user answers.
    /// </summary>
    public interface IUIFactory
    {
        /// <summary>Called by the UI when a message window it showed has been closed.</summary>
        Action MessageWindowClosed { get; set; }

        void ShowVersionIsUpToDate();

        void ShowCannotDownloadAppcast(string appcastUrl);

        /// <summary>A newer version exists; true = download and install it now.</summary>
        bool ShowUpdateAvailable(AppCastItem item);

        void ShowDownloadProgress(AppCastItem item, int percent);

        /// <summary>The installer is downloaded; true = close the app and run it.</summary>
        bool AskInstallAndRelaunch(AppCastItem item);

        void ShowDownloadErrorMessage(string message);

        void ShowInvalidSignatureMessage();

        void ShowUnknownInstallerFormatMessage(string fileName);

        /// <summary>Closes whatever update window is open.</summary>
        void CloseUpdateWindows();
    }

    public interface ISignatureVerifier
    {
        /// <summary>True when the downloaded file may be run.</summary>
        bool VerifySignature(string signature, string filePath);
    }
}
