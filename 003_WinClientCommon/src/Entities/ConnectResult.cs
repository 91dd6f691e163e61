/*
 * The outcome of a connect attempt: Success gives a connected result with ErrorReason.None, while
 * the constructor gives an unconnected result.
 */
namespace WinClient.Common.Entities;

public class ConnectResult
{
    public static ConnectResult Success => new ConnectResult(ErrorReason.None) { IsConnected = true };

    public ConnectResult(ErrorReason errorReason)
    {
        ErrorReason = errorReason;
    }

    public bool IsConnected { get; private set; }

    public ErrorReason ErrorReason { get; }
}
