/*
 * Switches the kill switch on, off, or into leak-protection mode. When the process runs as
 * administrator it calls the in-process KillSwitch directly; otherwise it sends an IPC message
 * through the pipe client to a system service. Start builds its settings from config and the
 * cached app list, Stop sends empty settings, and StartLeakProtection allows only the API host.
 * Exceptions are logged and never rethrown, so callers cannot tell whether a call succeeded.
 * Dispose cancels the pipe token and then blocks on Stop.
 */
using System;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Exceptions;
using WinClient.Common.Helpers;
using WinClient.Common.InterProcess;
using WinClient.Common.Interfaces;
using WinClient.Helpers.Pipe;
using WinClient.KillSwitch;
using WinClient.Models.Caches;

namespace WinClient.Services.KillSwitch;

public class ServiceKillSwitch : IServiceKillSwitch, IDisposable
{
    private readonly IConfig _config;
    private readonly KillSwitchCache _killSwitchSettings;

    private readonly IPipeServer _pipeServer;
    private readonly IPipeClient _pipeClient;

    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

    public ServiceKillSwitch(IConfig config, KillSwitchCache killSwitchSettings, IPipeClient pipeClient, IPipeServer pipeServer)
    {
        _config = config;
        _killSwitchSettings = killSwitchSettings;
        _pipeServer = pipeServer;
        _pipeClient = pipeClient;
    }

    public async Task Start(string[] serversToAllow)
    {
        try
        {
            // Whole-system blocking is only on when the kill switch is enabled and per-app mode is
            // off; for example KillSwitch=true with KillSwitchPerApps=true gives isOn=false, and
            // the selected apps are blocked instead.
            var isOn = _config.KillSwitch && !_config.KillSwitchPerApps;

            var filesToBlock = Array.Empty<string>();

            // filesToBlock stays empty unless per-app mode is on; the lambda copies the
            // user-selected apps out of the cache into an array.
            if (_config.KillSwitchPerApps)
                _killSwitchSettings.Execute(s =>
                {
                    filesToBlock = s.UserSelectedApps.ToArray();
                });

            var settings = new WinClient.Common.InterProcess.KillSwitchSettings(isOn, serversToAllow, filesToBlock, _config.KillSwitchAllowLocal);

            if (AboutRights.IsAdministrator)
            {
                WinClient.KillSwitch.KillSwitch.On(settings);
            }
            else
            {
                // If the service is not running, nothing is sent and nothing is logged, so the
                // kill switch state is left unchanged.
                if (SystemServiceHelper.IsRunning("CalroNex.Service"))
                {
                    // Cancels whatever pipe operation holds the previous token, then stores a
                    // fresh source on the pipe server for this send to use.
                    _pipeServer.TokenSource?.Cancel();
                    _pipeServer.TokenSource = new();

                    IIPCMessage msg = new IPCMessageKillSwitch(KillSwitchState.On, settings);

                    await _pipeClient.Send(msg, _pipeServer.TokenSource).ConfigureAwait(false);
                }
            }
        }
        catch (ServiceNotStartedException e)
        {
            _logger.Error(e);
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public async Task Stop()
    {
        try
        {
            if (AboutRights.IsAdministrator)
            {
                WinClient.KillSwitch.KillSwitch.Off();
            }
            else
            {
                if (SystemServiceHelper.IsRunning("CalroNex.Service"))
                {
                    _pipeServer.TokenSource?.Cancel();
                    _pipeServer.TokenSource = new();

                    // The Off message carries settings with nothing allowed or blocked and every
                    // flag false.
                    IIPCMessage msg = new IPCMessageKillSwitch(KillSwitchState.Off, new WinClient.Common.InterProcess.KillSwitchSettings(false, null, null, false));

                    await _pipeClient.Send(msg, _pipeServer.TokenSource).ConfigureAwait(false);
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public async Task StartLeakProtection(string apiServerHostName)
    {
        try
        {
            // Only the API server host is allowed; isOn is false and no apps are listed.
            var settings = new WinClient.Common.InterProcess.KillSwitchSettings(false, new[] { apiServerHostName }, null, false);

            if (AboutRights.IsAdministrator)
            {
                WinClient.KillSwitch.KillSwitch.OnLeakProtection(settings);
            }
            else
            {
                // Unlike Start and Stop, this path does not check that the service is running
                // before sending.
                _pipeServer.TokenSource?.Cancel();
                _pipeServer.TokenSource = new();

                IIPCMessage msg = new IPCMessageKillSwitch(KillSwitchState.LeakProtection, settings);

                await _pipeClient.Send(msg, _pipeServer.TokenSource).ConfigureAwait(false);
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        // Suppress finalization.
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                _pipeServer.TokenSource?.Cancel();
                // Blocks until Stop finishes. Stop logs its own exceptions, so this catch mostly
                // covers the Cancel call above.
                Stop().Wait();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}
