/*
 * Contract to start the kill switch with servers to allow, stop it, and start leak protection.
 */
using System.Threading.Tasks;

namespace WinClient.Services.KillSwitch;

public interface IServiceKillSwitch
{
    Task Start(string[] serversToAllow);
    Task Stop();
    Task StartLeakProtection(string apiServerHostName);
}
