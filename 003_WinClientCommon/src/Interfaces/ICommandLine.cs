/*
 * A read-only view of the parsed startup switches: the flags are booleans, while L10n and
 * AutoConnectToCity carry text.
 */
namespace WinClient.Common.Interfaces
{
    /// <summary>
    /// Startup switches of the process.
    /// </summary>
    public interface ICommandLine
    {
        bool Help { get; }
        bool RemoveAdapters { get; }
        bool FullServers { get; }
        bool Autostart { get; }
        bool RunMinimized { get; }
        string L10n { get; }
        string AutoConnectToCity { get; }
    }
}
