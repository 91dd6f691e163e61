/*
 * Startup cache for three backend reads: customer data, the VPN server list and IP geolocation.
 * StartupStart fetches all three in parallel through the BackendService methods and stores each
 * result in a field. Each field has a ManualResetEvent that tells readers the fetch is finished.
 * Calls through IBackendService wait on that event, then serve the stored value or fall back to a
 * live request. StartupFinished drops the stored values, so later calls always go to the backend.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using WinClient.API.Interfaces;
using WinClient.Common;
using WinClient.Common.Entities;
using WinClient.Common.Entities.Customer;
using WinClient.Common.Interfaces;

namespace WinClient.API
{
    public class BackendSynchronousRequestsService : BackendService, IBackendSynchronousRequestsService
    {
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        private List<VpnServer> _servers;
        /// <summary>
        /// Each event pairs with the field above it. It stays unset from ResetEvents until the
        /// matching startup task ends, whether it succeeds or fails, and GetResult blocks on it.
        /// </summary>
        private readonly System.Threading.ManualResetEvent _serversEvent = new(false);
        private CustomerMessage _customerMessage;
        private readonly System.Threading.ManualResetEvent _customerMessageEvent = new(false);
        private IpGeo _ipGeo;
        private readonly System.Threading.ManualResetEvent _ipGeoEvent = new(false);

        public BackendSynchronousRequestsService(IBaseWebService baseWebService, IConfig config, ICommandLine commandLine)
            : base(baseWebService, config, commandLine)
        {
        }

        /// <summary>
        /// Inside this class, an unqualified GetCustomerData, Servers or IpGeo binds to the
        /// BackendService method rather than the explicit implementations below, so the startup
        /// tasks never wait on their own events. Each .Result blocks its pool thread until the
        /// request completes.
        /// </summary>
        public void StartupStart()
        {
            try
            {
                // Resetting first makes an interface call that arrives now wait for the new result
                // instead of reading an old or cleared field.
                ResetEvents();

                var actions = new Action[]
                {
                    () => { Call(() => { _customerMessage = GetCustomerData().Result; }, _customerMessageEvent); },
                    () => { Call(() => { _servers = Servers().Result; }, _serversEvent); },
                    () => { Call(() => { _ipGeo = IpGeo().Result; }, _ipGeoEvent); }
                };

                Array.ForEach(actions,
                    it => Task.Factory.StartNew(it, System.Threading.CancellationToken.None, TaskCreationOptions.None,
                        TaskScheduler.Default));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        /// <summary>
        /// The events stay set, so later interface calls pass WaitOne at once, find null and make a
        /// live request.
        /// </summary>
        public void StartupFinished()
        {
            _servers = null;
            _customerMessage = null;
            _ipGeo = null;
        }

        Task<List<VpnServer>> IBackendService.Servers()
        {
            return GetResult(_serversEvent, () => base.Servers(), () => _servers);
        }

        Task<CustomerMessage> IBackendService.GetCustomerData()
        {
            return GetResult(_customerMessageEvent, () => base.GetCustomerData(), () => _customerMessage);
        }

        Task<IpGeo> IBackendService.IpGeo()
        {
            return GetResult(_ipGeoEvent, () => base.IpGeo(), () => _ipGeo);
        }

        #region Private methods

        /// <summary>
        /// The event is set even when the action throws, for example an AggregateException from
        /// .Result. Waiting callers are then released, the field stays null, and GetResult falls
        /// back to getSource.
        /// </summary>
        private void Call(Action action, System.Threading.EventWaitHandle actionEvent)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            actionEvent.Set();
        }

        private void ResetEvents()
        {
            _serversEvent.Reset();
            _customerMessageEvent.Reset();
            _ipGeoEvent.Reset();
        }

        /// <summary>
        /// Blocks the caller until the event is set; if StartupStart has not run since
        /// construction, the call waits indefinitely. A non-null cached value is returned in an
        /// already completed task. Null, from a failed fetch or after StartupFinished, makes it
        /// start getSource instead.
        /// </summary>
        private static Task<TResult> GetResult<TResult>(
            System.Threading.WaitHandle eventLock,
            Func<Task<TResult>> getSource,
            Func<TResult> cache)
        {
            eventLock.WaitOne();
            var cached = cache();
            return cached == null ? getSource() : Task.FromResult(cached);
        }

        #endregion
    }
}
