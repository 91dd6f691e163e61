namespace WinClient.Common.InterProcess
{
    /// <summary>
    /// A message between the client and the service over the named pipe. The service picks the
    /// handler by the message type; Command names the action.
    /// </summary>
    public interface IIPCMessage
    {
        string Command { get; }
    }
}
