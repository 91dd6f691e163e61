/*
 * Obtains a WireGuard session from the backend for a chosen server and later releases it.
 * ExternalLogin requests credentials and rejects an assigned client address that already exists on
 * a local IPv4 interface. It keeps the last response in _serverInfo. ExternalLogout and the
 * session-ending handler use that stored value to call the backend logout, then clear it. A
 * response is accepted only with status "OK" and all required fields filled.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Helpers;
using WinClient.VPN.Wrappers.Helpers.Wireguard;

namespace WinClient.VPN.Wrappers;

public class WireguardIntegration
{
    private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
    private readonly IBackendService _backendService;
    private WireguardServerInfo _serverInfo;

    public WireguardIntegration(IBackendService backendService)
    {
        _backendService = backendService;
        // Subscribed for the object's lifetime, so a Windows logoff or shutdown still sends a
        // logout for an open session.
        SystemEvents.SessionEnding += SystemEventsOnSessionEnding;
    }

    private void SystemEventsOnSessionEnding(object sender, SessionEndingEventArgs args)
    {
        if (_serverInfo != null)
        {
            // Blocks the event thread for up to 3 s; the session info is dropped whether or not
            // the logout finished.
            Logout(_serverInfo).Wait(3000);
            _serverInfo = null;
        }
    }

    public async Task<WireguardServerInfo> ExternalLogin(VpnServer vpnServer)
    {
        try
        {
            var allNetworkInterfaces = await ApplicationNetwork.GetAllNetworkInterfacesAsync(false).ConfigureAwait(false);
            // Local IPv4 addresses are collected once, before any request, from every interface
            // the helper returns.
            var localAddresses = allNetworkInterfaces
                .SelectMany(i => i.GetIPProperties().UnicastAddresses
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString()))
                .ToArray();

            var tries = 3;

            // Up to three requests. A backend failure returns null at once, and three colliding
            // addresses in a row fall through to null.
            while (tries > 0)
            {
                _serverInfo = await GetRemoteServerClientConfiguration(vpnServer).ConfigureAwait(false);
                if (_serverInfo == null)
                    return null;

                if (!localAddresses.Contains(_serverInfo.ClientAddress))
                    return _serverInfo;

                _logger.Warn("Client address " + _serverInfo.ClientAddress + " in use");
                tries--;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
        return null;
    }

    public async Task ExternalLogout(Func<VPNState> vpnStateCallback)
    {
        try
        {
            if (_serverInfo != null)
            {
                // StartNew with an async lambda yields a nested task, so this await ends when the
                // lambda reaches its first pending await, not when logout finishes. _serverInfo is
                // read inside the lambda before that point, so clearing it afterwards does not
                // affect the running loop.
                await Task.Factory.StartNew(async () => {
                    await LogoutLoop(_serverInfo, vpnStateCallback).ConfigureAwait(false);
                }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default).ConfigureAwait(false);
                _serverInfo = null;
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }
    }

    /// <summary>
    /// Polls every 200 ms, with no limit, until the VPN state settles on Connected, Disconnected or
    /// Error, then tries the logout. It allows up to five attempts, with 500 ms between them after
    /// a false result. An exception also uses up an attempt, and the state wait repeats on each
    /// attempt.
    /// </summary>
    private async Task LogoutLoop(WireguardServerInfo serverInfo, Func<VPNState> vpnStateCallback)
    {
        if (serverInfo == null)
            return;

        var tries = 5;

        while (tries > 0)
        {
            try
            {
                while (true)
                {
                    var currentState = vpnStateCallback.Invoke();
                    if (currentState == VPNState.Connected || currentState == VPNState.Disconnected || currentState == VPNState.Error)
                        break;

                    await Task.Delay(200).ConfigureAwait(false);
                }

                // ReSharper disable once MethodSupportsCancellation
                var loggedOut = await Logout(serverInfo).ConfigureAwait(false);
                if (loggedOut)
                    break;

                await Task.Delay(500).ConfigureAwait(false);
            }
            catch
            {
                // ignored
            }

            tries--;
        }
    }

    /// <summary>
    /// Returns false, which makes LogoutLoop retry, only when the backend gave no response or the
    /// call threw. Incomplete session info and an "ERROR" status both return true, so they are not
    /// retried.
    /// </summary>
    private async Task<bool> Logout(WireguardServerInfo server)
    {
        try
        {
            if (server == null || string.IsNullOrEmpty(server.ServerAddress) ||
                string.IsNullOrEmpty(server.ClientAddress) || string.IsNullOrEmpty(server.SessionPublicKey))
            {
                _logger.Warn("Service info is null");
                return true;
            }

            _logger.Info("Logging out Wireguard [" + server.ClientAddress + "]");
            var response = await _backendService.WireguardLogout(server.ServerAddress, server.ClientAddress, server.SessionPublicKey).ConfigureAwait(false);
            if (response is null)
            {
                _logger.Warn($"Unable to disconnect [{server.ClientAddress}] [{server.SessionPublicKey}]");
                return false;
            }

            var errorCode = response.ErrorCode ?? string.Empty;
            var errorMessage = response.Errmsg ?? string.Empty;
            var status = response.Status ?? string.Empty;

            switch (status)
            {
                case "OK":
                    _logger.Info("Logout [" + server.ClientAddress + "] has successful");
                    break;
                case "ERROR":
                    _logger.Warn($"Logout [{server.ClientAddress}] response error: (code: {errorCode}) {errorMessage}");
                    break;
                default:
                    _logger.Warn(
                        $"Logout [{server.ClientAddress}] unknown status value: {status} {errorCode}) {errorMessage}");
                    break;
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }

    /// <summary>
    /// Maps a login response to WireguardServerInfo. A null response, any status other than "OK" or
    /// a failed ValidateResponse gives null.
    /// </summary>
    private async Task<WireguardServerInfo> GetRemoteServerClientConfiguration(VpnServer server)
    {
        _logger.Trace($"Getting Wireguard settings: [{server.IpAddress}] [{server.City}] [{server.Name}]");
        var response = await _backendService.WireguardLogin(server.IpAddress).ConfigureAwait(false);
        if (response is null)
        {
            _logger.Warn("Wireguard: Login unable to get credential");
            return null;
        }

        if (response.Status == "ERROR")
        {
            _logger.Warn("Wireguard: Login response error: (code: " + response.ErrorCode + ") " + response.Errmsg);
            return null;
        }

        if (response.Status != "OK")
        {
            _logger.Warn($"Wireguard: Login unknown status value: {response.Status} {response.ErrorCode}) {response.Errmsg}");
            return null;
        }
            
        if (!ValidateResponse(response)) return null;

        var endpoint = response.ServerIPAddress + ":" + response.ServerListeningPort;
        _logger.Info("Wireguard: Login status: " + response.Status + ", Client IP: " + response.WGIPAddress);
        return new WireguardServerInfo(endpoint, response.WGIPAddress, response.ServerPublicKey,
            response.WGPrivateKey, response.StaleSessionTimeout, response.WGPublicKey, server.Name);
    }

    /// <summary>
    /// Checks every required field before reporting, so one warning lists all the missing ones. A
    /// port of zero or below counts as missing.
    /// </summary>
    private bool ValidateResponse(WireguardLogin login)
    {
        var errors = new System.Collections.Generic.List<string>();

        if (string.IsNullOrWhiteSpace(login.ServerIPAddress))
            errors.Add(nameof(login.ServerIPAddress));
            
        if (login.ServerListeningPort <= 0)
            errors.Add(nameof(login.ServerListeningPort));

        if (string.IsNullOrWhiteSpace(login.WGIPAddress))
            errors.Add(nameof(login.WGIPAddress));

        if (string.IsNullOrWhiteSpace(login.ServerPublicKey))
            errors.Add(nameof(login.ServerPublicKey));

        if (string.IsNullOrWhiteSpace(login.WGPrivateKey))
            errors.Add(nameof(login.WGPrivateKey));

        if (errors.Count > 0)
            _logger.Warn("Login fields are empty: " + string.Join(", ", errors));

        return errors.Count == 0;
    }
}
