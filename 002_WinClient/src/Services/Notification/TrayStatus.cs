namespace WinClient.Services.Notification
{
    /// <summary>
    /// Icon shown in the tray: Default shows the app icon, Null hides the tray icon.
    /// </summary>
    public enum TrayStatus
    {
        Default,
        Connected,
        ConnectChanging,
        Disconnected,
        Null
    }
}
