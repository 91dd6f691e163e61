/*
 * Contract for the tray icon: its visibility, a status image chosen by TrayStatus, the tooltip and
 * balloon messages, and direct access to the TaskbarIcon.
 */
using System.Drawing;

namespace WinClient.Services.Notification
{
    public interface INotifyIconService
    {
        NotifyIconWpf.TaskbarIcon TaskbarIcon { get; set; }
        void TrayIconVisibility(bool visible);
        void SetIcon(TrayStatus status);
        /// <summary>
        /// The header is optional and defaults to an empty string.
        /// </summary>
        void ShowBalloon(string message, NotifyIconWpf.BalloonIcon balloonIcon, string header = "");
        void ShowBalloonWithIcon(string header, string message, Icon icon);
        void SetToolTip(string text);
    }
}
