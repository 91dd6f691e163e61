/*
 * Watches network reachability by pinging two DNS hosts, and asks the backend whether a VPN
 * connection is working. Start runs a loop that, every 60 seconds, tries Ping2Attempts on DNS1 and
 * then DNS2. If those fail, it sends a burst of ten parallel pings to each host, and it sends a
 * PingFailedMessage only when everything fails. Stop and Dispose cancel the shared
 * CancellationTokenSource, and Stop also resets pingResult, which ends the loop at its next check.
 * CheckExposed and ConnectionSuccessful query the backend and log failures as exceptions enriched
 * with VPN, config and proxy details.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Exceptions;
using WinClient.Common.Interfaces;
using WinClient.Messages;
using WinClient.Providers;
using WinClient.Services.VPN;

namespace WinClient.Services.ConnectChecker;

public class ServiceConnectChecker : IServiceConnectChecker, IDisposable
{
    private readonly IBackendService _backendService;
    private readonly CustomerInfoProvider _customerInfo;
    private readonly IServiceVPN _serviceVpn;
    private readonly IConfig _config;
    private static readonly Logger Logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    /// <summary>
    /// 60 000 ms, so each check cycle begins one minute after the previous one ends.
    /// </summary>
    private const int DelayBetweenChecks = 60 * 1000;
    /// <summary>
    /// 2500 ms, used both as the timeout for each async ping and as the pause between retries and
    /// between hosts.
    /// </summary>
    private const int DelayPing = 2500;

    /// <summary>
    /// Started keeps the monitoring loop running; Failed ends it after a failure message;
    /// NotStarted is what Stop sets.
    /// </summary>
    private enum PingResult
    {
        NotStarted,
        Started,
        Failed,
    }

    private PingResult pingResult;
    private CancellationTokenSource connectCheckerToken;


    public ServiceConnectChecker(IBackendService backendService,
        CustomerInfoProvider customerInfo,
        IServiceVPN serviceVpn,
        IConfig config)
    {
        _backendService = backendService;
        _customerInfo = customerInfo;
        _serviceVpn = serviceVpn;
        _config = config;
    }


    /// <summary>
    /// The local token is never cancelled, so both hosts get their full retry sequence; the worst
    /// case is roughly 2500 + 2550 + 2500 ms per host plus a 2500 ms pause, about 17.6 s.
    /// </summary>
    public async Task<bool> CheckOverPing()
    {
        using var token = new CancellationTokenSource();
        if (await Ping2Attempts(Constants.DNS1, token).ConfigureAwait(false))
        {
            return true;
        }

        await Task.Delay(DelayPing).ConfigureAwait(false);

        if (await Ping2Attempts(Constants.DNS2, token).ConfigureAwait(false))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns false only when the backend reports Exposed; a null response or a thrown call leaves
    /// the answer true.
    /// </summary>
    public async Task<bool> CheckExposed(string serverName)
    {
        var answer = true;
        try
        {
            var check = await _backendService.CheckExposed().ConfigureAwait(false);
            if (check == null)
            {
                return answer;
            }

            answer = !check.Exposed; 
            if (check.Exposed)
            {
                SendExposedException(serverName);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }

        return answer;
    }

    /// <summary>
    /// The exception is never thrown; it exists only to carry diagnostic fields into the error log.
    /// </summary>
    private void SendExposedException(string serverName)
    {
        var ex = new CheckOverHttpException("CheckExposed - Server returned EXPOSED on active connection");
        ex.Data.Add("ServerName", serverName);
        ex.Data.Add("KillSwitch", _config.KillSwitch);
        ex.Data.Add("SplitTunneling", _config.IsSplitTunnelingEnabled ? _config.TunnelMode : "OFF");
        ex.Data.Add("CustomerType", ((CustomerData)_customerInfo).GetCustomerType().ToString());
        ex.Data.Add("VPNType", _serviceVpn.CurrentVPNInfo.VPNType.ToString());
        ex.Data.Add("CurrentState", _serviceVpn.CurrentState.ToString());

        try
        {
            // Proxy state is read from the current user's Internet Settings; only whether an
            // auto-config URL exists is logged, not the URL itself.
            using var registry = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
            if (registry != null)
            {
                var proxyEnabled = Convert.ToBoolean(registry.GetValue("ProxyEnable", 0));
                var proxyAutoConfigURL = registry.GetValue("AutoConfigURL", "")?.ToString();
                var hasAutoConfigURL = (!string.IsNullOrWhiteSpace(proxyAutoConfigURL));
                ex.Data.Add("ProxyEnable", proxyEnabled);
                ex.Data.Add("ProxyAutoConfigURL", hasAutoConfigURL);
            }
        }
        catch (Exception proxyEx)
        {
            // A registry failure is recorded in the data, so the exposure report is still logged.
            ex.Data.Add("ProxyError", proxyEx.Message);
        }

        Logger.Error(ex);
    }

    /// <summary>
    /// Fire-and-forget: the backend call runs on the thread pool and the method returns at once, so
    /// callers never see its outcome except in the log.
    /// </summary>
    public async Task ConnectionSuccessful(string serverName)
    {
        _ = Task.Run(
            async () =>
            {
                try
                {
                    var response = await _backendService.ConnectionSuccessful(serverName).ConfigureAwait(false);
                    if (response?.Status == "OK")
                    {
                        return;
                    }

                    var ex= new StartException("StartException - Server returned START error");
                    ex.Data.Add("ServerName", serverName);
                    // A null response is logged as an inaccessible server, while an error response
                    // logs its Error, Status and Reason fields.
                    if (response == null)
                    {
                        ex.Data.Add("Error", "Server inaccessible");
                    }
                    else
                    {
                        ex.Data.Add("Error", response.Error);
                        ex.Data.Add("Status", response.Status);
                        ex.Data.Add("Reason", response.Reason);
                    }

                    Logger.Error(ex);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            });
    }

    public async Task Start()
    {
        pingResult = PingResult.Started;
        // Each loop watches its own token, so one left from before a Stop ends at its next check
        // even when Start has run again meanwhile.
        var token = connectCheckerToken = new CancellationTokenSource();
        while (pingResult == PingResult.Started)
        {
            // The delay comes first, so the first ping happens 60 s after Start, not immediately.
            await Task.Delay(DelayBetweenChecks).ConfigureAwait(false);
            if (token.IsCancellationRequested)
            {
                break;
            }

            var result = await Ping2Attempts(Constants.DNS1, token).ConfigureAwait(false);
            if (!result)
            {
                result = await Ping2Attempts(Constants.DNS2, token).ConfigureAwait(false);
            }

            if (result)
            {
                // Any success restarts the cycle; the loop leaves only through a break or after
                // pingResult becomes Failed or NotStarted.
                pingResult = PingResult.Started;
                continue;
            }

            //Second chance for ping
            if (Ping10Attempts(Constants.DNS1) || Ping10Attempts(Constants.DNS2))
            {
                // Reached when any of up to twenty synchronous one-second pings succeeded; these
                // pings ignore the token.
                pingResult = PingResult.Started;
                continue;
            }

            if (token.IsCancellationRequested)
            {
                pingResult = PingResult.NotStarted;
                break;
            }

            if (pingResult == PingResult.NotStarted)
            {
                continue;
            }

            if (token.IsCancellationRequested)
            {
                continue;
            }

            // Setting Failed ends the while loop, so one Start yields at most one
            // PingFailedMessage, and monitoring resumes only after Start is called again.
            pingResult = PingResult.Failed;
            Logger.Warn("Lost Test Pings - Requires Reconnect!");
            WeakReferenceMessenger.Default.Send<PingFailedMessage>();
        }

    }

    public void Stop()
    {
        try
        {
            if (connectCheckerToken != null)
            {
                // Cancelling lets the running loop's own token stop its pings; disposing and
                // nulling means a second Stop does nothing.
                connectCheckerToken.Cancel();
                connectCheckerToken.Dispose();
                connectCheckerToken = null;
            }

        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }

        // Outside the try, so the loop condition is cleared even when cancelling throws.
        pingResult = PingResult.NotStarted;
    }

    /// <summary>
    /// Tries twice with a one-second timeout each; 9999 is returned when both fail or an exception
    /// occurs. For example, a first timeout followed by a 40 ms reply returns 40.
    /// </summary>
    public long GetLatency(string host)
    {
        try
        {
            using var ping = new Ping();
            var pingResult = ping.Send(host, 1000);
            if (pingResult == null || pingResult.Status != IPStatus.Success)
            {
                pingResult = ping.Send(host, 1000);
            }

            return pingResult is { Status: IPStatus.Success } ? pingResult.RoundtripTime : 9999;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex);
            return 9999;
        }
    }

    /// <summary>
    /// A cancelled or null token counts as success, so stopping never turns into a reported
    /// failure.
    /// </summary>
    private async Task<bool> Ping2Attempts(string host, CancellationTokenSource pingToken)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, DelayPing).ConfigureAwait(false);
            if ((pingToken?.IsCancellationRequested ?? true) || reply?.Status == IPStatus.Success)
            {
                return true;
            }

            // Safe to read pingToken.Token here because a null token already returned true above.
            // ContinueWith swallows the cancellation of the delay, so the code falls through to
            // the check below instead of the catch.
            await Task.Delay(DelayPing + 50, pingToken.Token).ContinueWith(_ => { }).ConfigureAwait(false);

            // The reply has not been re-sent yet, so this check only catches a cancellation during
            // the wait.
            if ((pingToken?.IsCancellationRequested ?? true) || reply?.Status == IPStatus.Success)
            {
                return true;
            }

            if (reply == null || reply.Status != IPStatus.Success)
            {
                reply = await ping.SendPingAsync(host, DelayPing).ConfigureAwait(false);
            }
            
            if ((pingToken?.IsCancellationRequested ?? true) || reply?.Status == IPStatus.Success)
            {
                return true;
            }

            if (reply == null)
            {
                return false;
            }

            return reply.Status == IPStatus.Success;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex);
            return false;
        }
    }

    /// <summary>
    /// Ten parallel pings to the same host with a one-second timeout each; the first success sets
    /// the result and Break stops further iterations from starting.
    /// </summary>
    private bool Ping10Attempts(string host)
    {
        try
        {
            var result = false;
            // Builds an array of ten copies of the host so that Parallel.ForEach fans out ten
            // identical pings.
            Parallel.ForEach(new string[10].Select(_ => host).ToArray(), (server, state) =>
            {
                try
                {
                    using var ping = new Ping();
                    var pingReply = ping.Send(server, 1000);
                    if (pingReply?.Status == IPStatus.Success)
                    {
                        result = true;
                        state.Break();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex);
                }
            });
            return result;
        }
        catch (Exception ex)
        {
            Logger.Warn(ex);
            return false;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cancels the token like Stop does, but leaves pingResult unchanged; a running loop still
    /// exits at its token check after its current delay.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;

        try
        {
            if (connectCheckerToken != null)
            {
                connectCheckerToken.Cancel();
                connectCheckerToken.Dispose();
                connectCheckerToken = null;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex);
        }
    }
}
