/*
 * Opens a Bayeux long-polling connection for an authorized session, attaches three listeners to
 * it, and tears it down again on unsubscribe or dispose. Subscribe moves the blocking connect work
 * onto a thread-pool thread. Each attempt first drops any existing client, so repeated calls
 * replace the connection rather than stacking new ones. A CometSubscribeFinished message is sent
 * after every attempt so that waiting code can continue. Failures are logged as warnings rather
 * than thrown.
 */
using Cometd.Client;
using Cometd.Client.Transport;
using Cometd.Common;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using WinClient.Common;
using WinClient.Common.Interfaces;
using WinClient.Messages;
using WinClient.Serenity;
using WinClient.Services.Session;

namespace WinClient.Services.Comet
{
    public class ServiceComet : IServiceComet, IDisposable
    {
        private readonly IConfig _config;
        private readonly ISession _session;
        private readonly CustomerSkuService _customerSkuService;
        private readonly BackendEventBroadcaster _backendEventBroadcaster;
        private readonly UserFireflyEventsListener _userFireflyEventsListener;
        private BayeuxClient _client;

        private static readonly Logger Logger = ApplicationDataManager.Instance.GetCurrentClassLogger();

        public ServiceComet(IConfig config, 
            ISession session, 
            CustomerSkuService customerSkuService,
            BackendEventBroadcaster backendEventBroadcaster,
            UserFireflyEventsListener userFireflyEventsListener)
        {
            _config = config;
            _session = session;
            _customerSkuService = customerSkuService;
            _backendEventBroadcaster = backendEventBroadcaster;
            _userFireflyEventsListener = userFireflyEventsListener;
        }

        /// <summary>
        /// Builds a new client from scratch, handshakes, and then subscribes the listeners in a
        /// fixed order.
        /// </summary>
        private void CometSubscribe()
        {
            try
            {
                // Runs before the authorization check, so an unauthorized call still leaves no
                // client from an earlier session behind.
                Disconnect();
                if (!_session.IsAuthorized)
                {
                    return;
                }

                // The configured access token goes to the transport, so a token change needs a
                // fresh subscribe to take effect.
                var transport = new LongPollingTransport(_config.AccessToken, null);
                var transports = new List<ClientTransport> { transport };

                _client = new BayeuxClientEx("https://serenity.example/faye", transports);
                _client.Handshake();


                // Only the last listener is given the client; the other two subscribe without
                // receiving it.
                _backendEventBroadcaster.Subscribe();
                _customerSkuService.Subscribe();
                _userFireflyEventsListener.Subscribe(_client);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
            finally
            {
                // Sent from finally, so it fires after success, after the early return for an
                // unauthorized session, and after a caught exception.
                WeakReferenceMessenger.Default.Send(new CometSubscribeFinished());
            }
        }

        public async Task Subscribe()
        {
            await Task.Run(CometSubscribe).ConfigureAwait(false);
        }

        public void Unsubscribe()
        {
            // Besides closing the client, only the broadcaster is unsubscribed here.
            Disconnect();
            _backendEventBroadcaster.Unsubscribe();
        }

        private void Disconnect()
        {
            try
            {
                if (_client != null)
                {
                    // Subscriptions are reset before Abort, and the field is cleared afterwards,
                    // so a second Disconnect finds nothing to do.
                    _client.ResetSubscriptions();
                    _client.Abort();
                    _client = null;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // On the finalizer path nothing is released.
            if (!disposing) return;

            Disconnect();
        }
    }
}
