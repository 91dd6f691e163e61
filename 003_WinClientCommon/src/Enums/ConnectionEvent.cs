/*
 * Connection state changes: connected, disconnected, unstable and destroy.
 */
namespace WinClient.Common.Enums;

public enum ConnectionEvent
{
    Connected,
    Disconnected,
    Unstable,
    Destroy
}
