// Stand-in for the Snowplow .NET tracker (not served by NuGet): builds tracker-protocol
// payloads for self-describing events and hands them to the emitter, which posts them to the
// collector.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Snowplow.Emitters;
using Snowplow.Logging;
using Snowplow.Models;
using Snowplow.Models.Events;

namespace Snowplow
{
    public enum Platform
    {
        Pc
    }

    public static class Utils
    {
        /// <summary>A random id for this run of the app.</summary>
        public static string GUID { get; } = Guid.NewGuid().ToString();
    }

    public class Subject
    {
        internal Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public Subject SetPlatform(Platform platform)
        {
            Values["p"] = platform.ToString().ToLowerInvariant();
            return this;
        }

        public Subject SetUserId(string userId)
        {
            Values["uid"] = userId;
            return this;
        }

        public Subject SetUseragent(string userAgent)
        {
            Values["ua"] = userAgent;
            return this;
        }

        public Subject SetLang(string lang)
        {
            Values["lang"] = lang;
            return this;
        }
    }

    public class Tracker
    {
        private const string UnstructEventSchema = "iglu:com.snowplowanalytics.snowplow/unstruct_event/jsonschema/1-0-0";

        private readonly object _sync = new object();
        private IEmitter _emitter;
        private Subject _subject;
        private string _namespace;
        private string _appId;

        public static Tracker Instance { get; } = new Tracker();

        public bool Started { get; private set; }

        /// <summary>
        /// This stub ignores clientSession and logger. In the Snowplow tracker, a client session
        /// adds session context to each event.
        /// </summary>
        public void Start(IEmitter emitter, Subject subject, object clientSession, string trackerNamespace, string appId, ILogger logger = null)
        {
            lock (_sync)
            {
                _emitter = emitter;
                _subject = subject;
                _namespace = trackerNamespace;
                _appId = appId;
                _emitter.Start();
                Started = true;
            }
        }

        public void Track(IEvent newEvent)
        {
            lock (_sync)
            {
                if (!Started)
                {
                    throw new InvalidOperationException("Tracker is not started");
                }

                // The tracker version "tv" is a fixed value here, while the Snowplow tracker sends
                // its own version string.
                var payload = new Dictionary<string, string>(_subject?.Values ?? new Dictionary<string, string>())
                {
                    ["e"] = "ue",
                    ["eid"] = Guid.NewGuid().ToString(),
                    ["dtm"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                    ["tv"] = "net-stub",
                    ["tna"] = _namespace,
                    ["aid"] = _appId,
                    ["ue_px"] = Base64Url(JsonConvert.SerializeObject(new SelfDescribingJson(UnstructEventSchema, newEvent.EventData)))
                };
                _emitter.Input(payload);
            }
        }

        public void Flush()
        {
            _emitter?.Flush();
        }

        public void Stop()
        {
            lock (_sync)
            {
                _emitter?.Stop();
                Started = false;
            }
        }

        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}

namespace Snowplow.Logging
{
    public interface ILogger
    {
    }

    public class NoLogging : ILogger
    {
    }
}

namespace Snowplow.Models
{
    public class SelfDescribingJson
    {
        public SelfDescribingJson(string schema, object data)
        {
            Schema = schema;
            Data = data;
        }

        [JsonProperty("schema")]
        public string Schema { get; }

        [JsonProperty("data")]
        public object Data { get; }
    }
}

namespace Snowplow.Models.Events
{
    public interface IEvent
    {
        SelfDescribingJson EventData { get; }
    }

    public class SelfDescribing : IEvent
    {
        public SelfDescribingJson EventData { get; private set; }

        public SelfDescribing SetEventData(SelfDescribingJson eventData)
        {
            EventData = eventData;
            return this;
        }

        public SelfDescribing Build()
        {
            if (EventData == null)
            {
                throw new ArgumentException("Event data is required");
            }

            return this;
        }
    }
}

namespace Snowplow.Models.Adapters
{
    public interface IPayloadToString
    {
        string ToString(Dictionary<string, string> payload);
        Dictionary<string, string> FromString(string text);
    }

    public class PayloadToJsonString : IPayloadToString
    {
        public string ToString(Dictionary<string, string> payload)
        {
            return JsonConvert.SerializeObject(payload);
        }

        public Dictionary<string, string> FromString(string text)
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
        }
    }
}
