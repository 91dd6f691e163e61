/*
 * While Control Tower is open, loads the DNS status from the backend in the background, updates
 * the external address from it, and then picks the public DNS servers closest to the client's
 * location. Activated starts a run and Deactivated cancels it, and each run holds its own token,
 * so a run from an earlier opening stops before it sets the state.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using GeoCoordinatePortable;
using WinClient.API.Interfaces;
using WinClient.Common.Entities.ControlTower;
using WinClient.DataModel;
using WinClient.Enums;
using WinClient.Messages;
using WinClient.Services.ControlTower;
using WinClient.Services.Location;

namespace WinClient.Models.ControlTower
{
    /// <summary>
    /// The DNS set-up part of Control Tower: while the panel is open it checks whether this
    /// device uses the filtering DNS, and offers the two public DNS servers nearest to the user.
    /// </summary>
    public class DnsSettingsModel : ExtendedViewModelBase
    {
        private readonly IBackendService _backendService;
        private readonly IGeoData _geoData;
        private readonly ControlTowerExternalAddressUpdater _externalAddressUpdater;
        private CancellationTokenSource _activeCancellation;
        private DnsSettingsState _currentState = DnsSettingsState.Checking;
        private string _preferredDnsServer;
        private string _alternateDnsServer;

        public DnsSettingsModel(IBackendService backendService, IGeoData geoData, ControlTowerExternalAddressUpdater externalAddressUpdater)
        {
            _backendService = backendService;
            _geoData = geoData;
            _externalAddressUpdater = externalAddressUpdater;
        }

        /// <summary>
        /// This model does not read this property itself.
        /// </summary>
        public ControlTowerModel ControlTowerModel { get; set; }

        public DnsSettingsState CurrentState
        {
            get => _currentState;
            private set
            {
                if (SetField(ref _currentState, value, nameof(CurrentState)))
                {
                    // SetField returns false when the value is unchanged, so the message goes out
                    // only on a real change. Setting Checking again while Checking sends nothing.
                    WeakReferenceMessenger.Default.Send(new ControlTowerDnsSettingsMessage(value));
                }
            }
        }

        public string PreferredDnsServer
        {
            get => _preferredDnsServer;
            private set => SetField(ref _preferredDnsServer, value, nameof(PreferredDnsServer));
        }

        public string AlternateDnsServer
        {
            get => _alternateDnsServer;
            private set => SetField(ref _alternateDnsServer, value, nameof(AlternateDnsServer));
        }

        public void Activated()
        {
            // Cancels any run still going from a previous activation.
            Deactivated();
            // The local copy stays with this run, so a later Deactivated, which nulls the field,
            // still cancels this token.
            var cancellation = _activeCancellation = new CancellationTokenSource();
            CurrentState = DnsSettingsState.Checking;
            Task.Run(async () =>
            {
                try
                {
                    var status = await _backendService.GetDnsSettings().ConfigureAwait(false);
                    // If the panel was closed or reopened while the settings loaded, this run
                    // stops before it sets the state.
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // A null status counts as NotConfigured.
                    CurrentState = status?.DnsSet == true ? DnsSettingsState.Correct : DnsSettingsState.NotConfigured;
                    if (status != null)
                    {
                        await _externalAddressUpdater.UpdateExternalAddress(status).ConfigureAwait(false);
                    }

                    SetNearestServers(await _backendService.GetDnsServers().ConfigureAwait(false));
                }
                catch (Exception e)
                {
                    _logger.Error(e);
                }
            });
        }

        public void Deactivated()
        {
            // Only the token is cancelled. The current state and server addresses are kept.
            _activeCancellation?.Cancel();
            _activeCancellation = null;
        }

        private void SetNearestServers(PublicDnsServer[] servers)
        {
            // With no servers, the previous addresses stay as they are.
            if (servers == null || servers.Length == 0)
            {
                return;
            }

            var ipGeo = _geoData.ClientIpGeo;
            // Without client geodata, the backend's order is used. Otherwise servers are sorted by
            // great-circle distance from the client, so servers 100 km, 20 km and 500 km away give
            // the 20 km one as preferred and the 100 km one as alternate.
            var ordered = ipGeo == null
                ? servers
                : servers.OrderBy(s => new GeoCoordinate(ipGeo.Latitude, ipGeo.Longitude)
                                           .GetDistanceTo(new GeoCoordinate(s.Latitude, s.Longitude))).ToArray();

            PreferredDnsServer = ordered[0].Address;
            // With only one server, there is no alternate.
            AlternateDnsServer = ordered.Length > 1 ? ordered[1].Address : null;
        }
    }
}
