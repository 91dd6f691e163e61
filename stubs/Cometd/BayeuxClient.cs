// Stand-in for the CometD .NET client library (not served by NuGet): a Bayeux client that
// handshakes, subscribes and long-polls /meta/connect on a background thread, handing every
// received data message to the listeners of its channel.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cometd.Bayeux;
using Cometd.Bayeux.Client;
using Cometd.Client.Transport;
using Cometd.Common;
using Newtonsoft.Json.Linq;

namespace Cometd.Client
{
    public class BayeuxClient
    {
        private const int RetryDelayMilliseconds = 2000;

        private readonly string _url;
        private readonly ClientTransport _transport;
        private readonly Dictionary<string, ClientSessionChannel> _channels = new Dictionary<string, ClientSessionChannel>();
        private readonly object _sync = new object();
        private volatile bool _aborted;
        private string _clientId;

        public BayeuxClient(string url, IList<ClientTransport> transports)
        {
            _url = url;
            // Only the first transport is used, and the handshake offers only long-polling; the
            // real client negotiates among all the given transports against the connection types
            // the server answers.
            _transport = transports.First();
        }

        /// <summary>
        /// Handshakes once now, then keeps the connection (and re-handshakes when the server
        /// asks) on a background thread until Abort.
        /// </summary>
        public void Handshake()
        {
            _aborted = false;
            TryHandshake();
            new Thread(ConnectLoop) { IsBackground = true, Name = "Bayeux long-polling" }.Start();
        }

        public IClientSessionChannel GetChannel(string channelId)
        {
            lock (_sync)
            {
                if (!_channels.TryGetValue(channelId, out var channel))
                {
                    channel = new ClientSessionChannel(this, channelId);
                    _channels[channelId] = channel;
                }

                return channel;
            }
        }

        public void ResetSubscriptions()
        {
            lock (_sync)
            {
                foreach (var channel in _channels.Values)
                {
                    channel.Listeners.Clear();
                }
            }
        }

        public void Abort()
        {
            _aborted = true;
            _clientId = null;
            _transport.Abort();
        }

        public virtual void OnFailure(Exception exception, IList<IMessage> messages)
        {
        }

        internal void SendSubscribe(string channelId)
        {
            var clientId = _clientId;
            if (clientId == null)
            {
                // Subscribed again after the next successful handshake.
                return;
            }

            var request = new JObject
            {
                ["channel"] = "/meta/subscribe",
                ["clientId"] = clientId,
                ["subscription"] = channelId
            };
            Exchange(request);
        }

        private bool TryHandshake()
        {
            var request = new JObject
            {
                ["channel"] = "/meta/handshake",
                ["version"] = "1.0",
                ["supportedConnectionTypes"] = new JArray("long-polling")
            };

            var json = Exchange(request)?.FirstOrDefault(m => m.Channel == "/meta/handshake")?.Json;
            if (json == null || json.Value<bool?>("successful") != true)
            {
                _clientId = null;
                return false;
            }

            _clientId = json.Value<string>("clientId");

            string[] subscribed;
            lock (_sync)
            {
                subscribed = _channels.Values.Where(c => c.Listeners.Count > 0).Select(c => c.Id).ToArray();
            }

            foreach (var channelId in subscribed)
            {
                SendSubscribe(channelId);
            }

            return true;
        }

        private void ConnectLoop()
        {
            while (!_aborted)
            {
                if (_clientId == null && !TryHandshake())
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                    continue;
                }

                var request = new JObject
                {
                    ["channel"] = "/meta/connect",
                    ["clientId"] = _clientId,
                    ["connectionType"] = "long-polling"
                };

                var messages = Exchange(request);
                if (messages == null)
                {
                    Thread.Sleep(RetryDelayMilliseconds);
                    continue;
                }

                foreach (var message in messages)
                {
                    if (message.Channel == "/meta/connect")
                    {
                        var json = message.Json;
                        // Only a failed connect or a reconnect advice of handshake is acted on, by
                        // re-handshaking; the advice interval is ignored here, and a reconnect
                        // advice of none does not end the loop, whereas the Bayeux protocol has a
                        // client stop polling then.
                        var reconnect = json["advice"]?.Value<string>("reconnect");
                        if (json.Value<bool?>("successful") != true || reconnect == "handshake")
                        {
                            _clientId = null;
                        }
                    }
                    else if (message.Channel != null && !message.Channel.StartsWith("/meta/", StringComparison.Ordinal))
                    {
                        Deliver(message);
                    }
                }
            }
        }

        private void Deliver(IMessage message)
        {
            ClientSessionChannel channel;
            IMessageListener[] listeners;
            lock (_sync)
            {
                if (!_channels.TryGetValue(message.Channel, out channel))
                {
                    return;
                }

                listeners = channel.Listeners.ToArray();
            }

            foreach (var listener in listeners)
            {
                try
                {
                    listener.OnMessage(channel, message);
                }
                catch (Exception exception)
                {
                    OnFailure(exception, new List<IMessage> { message });
                }
            }
        }

        private List<Message> Exchange(JObject request)
        {
            if (_aborted)
            {
                return null;
            }

            try
            {
                return _transport.Send(_url, new JArray(request))
                                 .OfType<JObject>()
                                 .Select(json => new Message(json))
                                 .ToList();
            }
            catch (Exception exception)
            {
                OnFailure(exception, new List<IMessage> { new Message(request) });
                return null;
            }
        }

        private sealed class ClientSessionChannel : IClientSessionChannel
        {
            private readonly BayeuxClient _client;

            public ClientSessionChannel(BayeuxClient client, string id)
            {
                _client = client;
                Id = id;
            }

            public string Id { get; }

            public List<IMessageListener> Listeners { get; } = new List<IMessageListener>();

            public void Subscribe(IMessageListener listener)
            {
                lock (_client._sync)
                {
                    Listeners.Add(listener);
                }

                // A /meta/subscribe goes out on every Subscribe call in this stub, even for a
                // channel that already has listeners; the real client sends it only for a
                // channel's first listener.
                _client.SendSubscribe(Id);
            }
        }
    }
}
