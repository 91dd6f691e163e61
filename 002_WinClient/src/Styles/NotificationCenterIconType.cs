namespace WinClient.Styles
{
    /// <summary>
    /// Icon in the centre of the main window's title: the notification bell, or back while the
    /// server list is open.
    /// </summary>
    public enum NotificationCenterIconType
    {
        Bell,
        Back
    }
}
