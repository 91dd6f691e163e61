/*
 * Looks up the client's IP geolocation from the backend while the VPN is disconnected and keeps it
 * in ClientIpGeo for BestLocation's Geo algorithm.
 */
using System;
using System.Threading.Tasks;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Services.VPN;
using WinClient.VPN;

namespace WinClient.Services.Location
{
    public class GeoData : IGeoData
    {
        private readonly IServiceVPN _serviceVpn;
        private readonly IBackendService _backendService;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public GeoData(IServiceVPN serviceVpn, IBackendSynchronousRequestsService backendService)
        {
            _serviceVpn = serviceVpn;
            _backendService = backendService;
        }

        public IpGeo ClientIpGeo { get; private set; }

        public async Task Update()
        {
            // Once a value is stored, later calls return at once, so the location is never
            // refreshed.
            if (ClientIpGeo != null)
            {
                return;
            }

            // Any state other than Disconnected skips the lookup.
            if (_serviceVpn.CurrentState != VPNState.Disconnected)
            {
                return;
            }

            try
            {
                var ipGeo = await _backendService.IpGeo().ConfigureAwait(false);
                if (ipGeo == null)
                {
                    // A null first answer gets exactly one retry. If that is null too, ClientIpGeo
                    // stays null, and the next Update tries again.
                    ipGeo = await _backendService.IpGeo().ConfigureAwait(false);
                }

                ClientIpGeo = ipGeo;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }
    }
}
