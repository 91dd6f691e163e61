namespace WinClient.Common.Interfaces
{
    /// <summary>
    /// Startup switches of the process.
    /// </summary>
    public interface ICommandLine
    {
        bool Help { get; }
        bool Restart { get; }
        bool NoSave { get; }
        bool Undock { get; }
        bool NoSupportData { get; }
        bool RemoveAdapters { get; }
        bool FullServers { get; }
        bool AuthLinkExists { get; }
        string AuthLink { get; }
        bool Autostart { get; }
        bool RunMinimized { get; }
        string Username { get; }
        string L10n { get; }
        string Password { get; }
        string AutoConnectToCity { get; }
        string VpnProtocol { get; }
    }
}
