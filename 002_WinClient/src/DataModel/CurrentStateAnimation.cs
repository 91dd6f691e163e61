namespace WinClient.DataModel
{
    /// <summary>
    /// Connection state shown by the main window's logo animation.
    /// </summary>
    public enum CurrentStateAnimation
    {
        ClickToConnect,
        Connecting,
        Connected,
        Disconnecting,
        Canceling,
        Reconnecting
    }
}
