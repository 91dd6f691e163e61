// Stand-in for the Snowplow .NET tracker (not served by NuGet): the queue, its storage, the
// collector endpoint and the emitter that posts queued events to the collector in batches.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Snowplow.Endpoints;
using Snowplow.Logging;
using Snowplow.Models;
using Snowplow.Models.Adapters;
using Snowplow.Queues;

namespace Snowplow.Storage
{
    public interface IStorage
    {
        void Put(string item);
        List<string> TakeLast(int count);
        int TotalItems { get; }
    }

    public class MemoryDBStorage : IStorage
    {
        private readonly List<string> _items = new List<string>();

        public int TotalItems
        {
            get { lock (_items) return _items.Count; }
        }

        public void Put(string item)
        {
            lock (_items) _items.Add(item);
        }

        /// <summary>Removes and returns up to count of the oldest items.</summary>
        public List<string> TakeLast(int count)
        {
            lock (_items)
            {
                var taken = _items.Take(count).ToList();
                _items.RemoveRange(0, taken.Count);
                return taken;
            }
        }
    }
}

namespace Snowplow.Queues
{
    public class PersistentBlockingQueue
    {
        private readonly Storage.IStorage _storage;
        private readonly IPayloadToString _payloadToString;
        private readonly SemaphoreSlim _available = new SemaphoreSlim(0);

        public PersistentBlockingQueue(Storage.IStorage storage, IPayloadToString payloadToString)
        {
            _storage = storage;
            _payloadToString = payloadToString;
        }

        public void Enqueue(Dictionary<string, string> payload)
        {
            _storage.Put(_payloadToString.ToString(payload));
            _available.Release();
        }

        /// <summary>Waits up to the timeout for an item, then returns up to count items.</summary>
        public List<Dictionary<string, string>> Dequeue(int count, int millisecondsTimeout)
        {
            if (_storage.TotalItems == 0 && !_available.Wait(millisecondsTimeout))
            {
                return new List<Dictionary<string, string>>();
            }

            return _storage.TakeLast(count).Select(_payloadToString.FromString).ToList();
        }
    }
}

namespace Snowplow.Endpoints
{
    public enum HttpProtocol
    {
        HTTPS
    }

    public class SnowplowHttpCollectorEndpoint
    {
        private const string PostPath = "/com.snowplowanalytics.snowplow/tp2";
        private const string PayloadSchema = "iglu:com.snowplowanalytics.snowplow/payload_data/jsonschema/1-0-4";
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private readonly string _url;

        /// <summary>The host may be given with or without a scheme; HTTPS is used.</summary>
        public SnowplowHttpCollectorEndpoint(string host, HttpProtocol protocol = HttpProtocol.HTTPS)
        {
            var bareHost = host.Contains("://") ? host.Substring(host.IndexOf("://", StringComparison.Ordinal) + 3) : host;
            _url = "https://" + bareHost.TrimEnd('/') + PostPath;
        }

        public bool Send(List<Dictionary<string, string>> payloads)
        {
            var stm = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
            foreach (var payload in payloads)
            {
                payload["stm"] = stm;
            }

            var body = JsonConvert.SerializeObject(new SelfDescribingJson(PayloadSchema, payloads));
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = HttpClient.PostAsync(_url, content).GetAwaiter().GetResult())
            {
                return response.IsSuccessStatusCode;
            }
        }
    }
}

namespace Snowplow.Emitters
{
    public interface IEmitter
    {
        void Start();
        void Input(Dictionary<string, string> payload);
        void Flush();
        void Stop();
    }

    /// <summary>
    /// Sends queued events on its own thread, at most sendLimit per request; failed batches go
    /// back to the queue.
    /// </summary>
    public class AsyncEmitter : IEmitter, IDisposable
    {
        private readonly SnowplowHttpCollectorEndpoint _endpoint;
        private readonly PersistentBlockingQueue _queue;
        private readonly int _sendLimit;
        private readonly int _stopPollIntervalMs;
        private readonly object _sendSync = new object();
        private volatile bool _running;
        private Thread _thread;

        /// <summary>
        /// The logger is ignored here, whereas the Snowplow tracker writes its diagnostics through
        /// it.
        /// </summary>
        public AsyncEmitter(SnowplowHttpCollectorEndpoint endpoint, PersistentBlockingQueue queue, int sendLimit = 100,
            int stopPollIntervalMs = 300, ILogger logger = null)
        {
            _endpoint = endpoint;
            _queue = queue;
            _sendLimit = sendLimit;
            _stopPollIntervalMs = stopPollIntervalMs;
        }

        public void Start()
        {
            if (_running)
            {
                return;
            }

            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "Snowplow emitter" };
            _thread.Start();
        }

        public void Input(Dictionary<string, string> payload)
        {
            _queue.Enqueue(payload);
        }

        public void Flush()
        {
            List<Dictionary<string, string>> batch;
            while ((batch = _queue.Dequeue(_sendLimit, 0)).Count > 0 && SendBatch(batch))
            {
            }
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join(_stopPollIntervalMs * 2);
        }

        public void Dispose()
        {
            Stop();
        }

        private void Run()
        {
            while (_running)
            {
                var batch = _queue.Dequeue(_sendLimit, _stopPollIntervalMs);
                if (batch.Count > 0 && !SendBatch(batch))
                {
                    Thread.Sleep(_stopPollIntervalMs);
                }
            }
        }

        private bool SendBatch(List<Dictionary<string, string>> batch)
        {
            bool sent;
            lock (_sendSync)
            {
                try
                {
                    sent = _endpoint.Send(batch);
                }
                catch (Exception)
                {
                    sent = false;
                }
            }

            if (!sent)
            {
                batch.ForEach(_queue.Enqueue);
            }

            return sent;
        }
    }
}
