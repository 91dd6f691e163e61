/*
 * Contract for checking the connection by ping and exposure, reporting success, measuring latency,
 * with start and stop.
 */
using System.Threading.Tasks;

namespace WinClient.Services.ConnectChecker;

public interface IServiceConnectChecker
{
    Task<bool> CheckOverPing();
    Task<bool> CheckExposed(string serverName);
    Task ConnectionSuccessful(string serverName);
    Task Start();
    void Stop();
    long GetLatency(string host);
}
