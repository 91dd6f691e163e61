/*
 * Tracks the client API servers and which one is in use, and gives out the current one as a domain
 * or IP endpoint. The first access to Current builds a default list: a fixed host followed by the
 * valid configured mirrors. It then starts a background DNS lookup of mirror IPs that signals an
 * event when it finishes. Callers can replace the list and connect mode, and in IP mode they wait
 * briefly for that lookup. NextServer moves through the list for failover, and ResetDefault goes
 * back to the first entry.
 */
using DnsClient;
using DnsClient.Protocol;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;

namespace WinClient.API
{
    public sealed class BackendEndpoint
    {
        private static readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        private static BackendEndpoint _current = null;

        /// <summary>
        /// Index into _clientApiServers. It stays in range because NextServer only increments below
        /// the last slot, and swapping the list resets it to 0 first.
        /// </summary>
        int _serverIndex = 0;

        Endpoint[] _clientApiServers = null;

        ConnectMode _connectMode;

        readonly object _syncObject = new object();
        /// <summary>
        /// Set once when the background lookup ends, whether or not it succeeded. It is never
        /// reset, so later waits return at once.
        /// </summary>
        readonly ManualResetEvent _prepareMirrorAddressesEvent = new ManualResetEvent(false);
        /// <summary>
        /// Configured mirrors that fail IsValid are dropped here.
        /// </summary>
        public readonly Endpoint[] ClientApiMirrors = Constants.CLIENTAPIMIRRORS
                                                   .Select(m => new Endpoint(m))
                                                   .Where(m => m.IsValid)
                                                   .ToArray();

        private BackendEndpoint()
        {
            // The default host is entry 0. Union leaves out any mirror that equals an earlier
            // entry under Endpoint's equality.
            _clientApiServers = new Endpoint[] { new Endpoint("client-api.vpn-service.example") }.Union(ClientApiMirrors).ToArray();

            ResetDefault();

            LoadMirrorAddresses();
        }

        private void LoadMirrorAddresses()
        {
            Task.Run(() =>
            {
                try
                {
                    Parallel.ForEach(ClientApiMirrors, mirror =>
                    {
                        try
                        {
                            // One try, a 500 ms timeout, no cache and no throwing on DNS errors,
                            // so a dead resolver costs each mirror about half a second.
                            var client = new LookupClient(new LookupClientOptions
                            {
                                Retries = 0,
                                Timeout = TimeSpan.FromMilliseconds(500),
                                ThrowDnsErrors = false,
                                UseCache = false,
                            });
                            // Only mirrors with a domain and no IP are looked up, and the first A
                            // record wins.
                            if (!mirror.HasIpAddress && mirror.HasDomain)
                            {
                                var dnsResult = client.Query(mirror.Domain, QueryType.A, QueryClass.IN);
                                if (dnsResult?.Answers?.Any() == true)
                                {
                                    foreach (var record in dnsResult.Answers.ARecords())
                                    {
                                        mirror.Ip = record.Address.ToString();
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Trace($"Mirror resolve {mirror.Domain} error, {ex.Message}");
                        }
                    });
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
                finally
                {
                    // Set in finally so waiters are released even if the loop throws.
                    _prepareMirrorAddressesEvent.Set();
                }
            });
        }

        public static BackendEndpoint Current => _current ?? (_current = new BackendEndpoint());
        public string Server
        {
            get
            {
                lock (_syncObject)
                {
                    var server = _clientApiServers[_serverIndex];
                    if (_connectMode == ConnectMode.Domain)
                    {
                        return server.DomainEndpoint;
                    }
                    return server.IpEndpoint;
                }
            }
        }

        public Endpoint ServerEndpoint => _clientApiServers[_serverIndex];

        public void SetClientApiServers(Endpoint[] apiServers, ConnectMode connectMode)
        {
            lock (_syncObject)
            {
                // A null or empty list is ignored, and the current list, mode and index are kept.
                if (apiServers != null && apiServers.Length > 0)
                {
                    // The index is reset before the list is swapped so it never points past the
                    // end of a shorter list.
                    ResetDefault();

                    _connectMode = connectMode;

                    _clientApiServers = apiServers;

                    if (connectMode == ConnectMode.Ip)
                    {
                        // The wait runs while holding the lock, so other threads calling Server or
                        // NextServer also block for up to 3 s.
                        WaitMirrorsIpResolve();
                    }
                }
            }
        }

        public void WaitMirrorsIpResolve()
        {
            // Returns when the event is set or after 3000 ms, whichever comes first. The result is
            // ignored, so some mirrors may still have no IP.
            _prepareMirrorAddressesEvent.WaitOne(3000);
        }

        public DecompressWebClient CreateWebClient(bool ignoreCertificateValidation = false)
        {
            lock (_syncObject)
            {
                // In IP mode the caller's flag is overridden and true is always passed.
                if (_connectMode == ConnectMode.Ip)
                {
                    ignoreCertificateValidation = true;
                }
                return new DecompressWebClient(ignoreCertificateValidation);
            }
        }

        public void ResetDefault()
        {
            lock (_syncObject)
            {
                _serverIndex = 0;
            }
        }

        public bool NextServer()
        {
            lock (_syncObject)
            {
                // With three servers the index goes 0, 1, 2. The next call returns false and
                // leaves it at 2.
                if (_serverIndex + 1 < _clientApiServers.Length)
                {
                    _serverIndex++;
                    return true;
                }
                return false;
            }
        }
    }
}
