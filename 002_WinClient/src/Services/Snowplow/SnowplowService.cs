/*
 * Sends telemetry events to a Snowplow collector through the shared Tracker singleton. Each public
 * Track method builds a key-value payload, wraps it in a SelfDescribingJson under its own schema
 * URI, and hands it to TrackAsync without waiting for it. TrackAsync reads the CrashReports
 * setting on every call: when it is off, the tracker is stopped and the event dropped; otherwise
 * the tracker is started on demand through Initialize. Dispose flushes and stops the tracker,
 * waiting at most one second.
 */
using NLog;
using Snowplow;
using Snowplow.Emitters;
using Snowplow.Endpoints;
using Snowplow.Logging;
using Snowplow.Models;
using Snowplow.Models.Adapters;
using Snowplow.Models.Events;
using Snowplow.Queues;
using Snowplow.Storage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using WinClient.Common;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.Common.Interfaces;

namespace WinClient.Services.Snowplow
{
    /// <summary>
    ///     Track Events via Snowplow
    /// </summary>
    public class SnowplowService : ISnowplowService, IDisposable
    {
        /// <summary>
        /// Read on every event, so changing CrashReports takes effect on the next Track call
        /// without recreating the service.
        /// </summary>
        private readonly IConfig _config;
        private readonly Logger _logger = ApplicationDataManager.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Emitter, storage and subject are created on first Initialize and reused if the tracker
        /// is started again after an opt-out stop.
        /// </summary>
        private AsyncEmitter _emitter;
        private MemoryDBStorage _storage;
        private Subject _subject;

        public SnowplowService(IConfig config)
        {
            try
            {
                _config = config;
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        public void TrackControlTower(string eventName, string value, string vpnStatus = null)
        {
            try
            {
                // Timestamps use the "o" format on UtcNow, giving round-trip ISO 8601 text that
                // ends in "Z".
                var data = new Dictionary<string, object>
                {
                    { "name", eventName },
                    { "value", value },
                    { "appversion", AboutApp.CurrentVersion },
                    { "timestamp", DateTime.UtcNow.ToString("o") },
                };
                
                // The vpn_status key is left out entirely, rather than sent as null or empty, when
                // no status is given.
                if (!string.IsNullOrEmpty(vpnStatus))
                {
                    data.Add("vpn_status", vpnStatus);
                }

                var eventData = new SelfDescribingJson("iglu:io.torneria/apps-controltower/jsonschema/1-0-0", data);
                // TrackAsync is not awaited, so its exceptions end up in the returned task instead
                // of the surrounding catch; this continuation logs them only when the task faults.
                TrackAsync(eventData).ContinueWith(t => { _logger.Warn(t.Exception); },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                // This catch only sees failures while building the payload, since tracking errors
                // surface through the continuation above.
                _logger.Warn(e);
            }
        }

        public void TrackApplication(string eventName, string value, string extradata = "")
        {
            try
            {
                var data = new Dictionary<string, object>
                {
                    { "name", eventName },
                    { "value", value },
                    { "extradata",extradata },
                    { "appversion", AboutApp.CurrentVersion },
                    { "timestamp", DateTime.UtcNow.ToString("o") },
                };
                var eventData = new SelfDescribingJson("iglu:io.torneria/apps-application/jsonschema/1-0-0", data);
                TrackAsync(eventData).ContinueWith(t => { _logger.Warn(t.Exception); },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                _logger.Warn(e);
            }
        }

        public void TrackConnection(string eventName, string location, string server, string connectionSource,
            VPNType protocol,
            string extradata = "")
        {
            try
            {
                // A null or empty source is sent as the literal text "null", so the source field
                // always holds a string.
                var source = string.IsNullOrEmpty(connectionSource)
                    ? "null"
                    : connectionSource;
                var data = new Dictionary<string, object>
                {
                    { "name", eventName },
                    { "vpnlocation", location },
                    { "vpnserver", server },
                    { "vpnprotocol", protocol.ToString().ToUpperInvariant() },
                    { "extradata", extradata },
                    { "appversion", AboutApp.CurrentVersion },
                    { "timestamp", DateTime.UtcNow.ToString("o") },
                    { "source",  source},
                };
                var eventData = new SelfDescribingJson("iglu:io.torneria/apps-vpnconnection/jsonschema/1-0-1", data);
                TrackAsync(eventData).ContinueWith(t => { _logger.Warn(t.Exception); },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                _logger.Warn(e);
            }
        }

        /// <summary>
        /// The error reason is sent under the shared extradata key, not under a field of its own.
        /// </summary>
        public void TrackAccount(string eventName, string value, string errorReason = "")
        {
            try
            {
                var data = new Dictionary<string, object>
                {
                    { "name", eventName },
                    { "value", value },
                    { "extradata", errorReason },
                    { "appversion", AboutApp.CurrentVersion },
                    { "timestamp", DateTime.UtcNow.ToString("o") },
                };
                var eventData = new SelfDescribingJson("iglu:io.torneria/apps-account/jsonschema/1-0-0", data);

                TrackAsync(eventData).ContinueWith(t => { _logger.Warn(t.Exception); },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                _logger.Warn(e);
            }
        }

        /// <summary>
        ///     Start sending events to Snowplow collector
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        private async Task TrackAsync(SelfDescribingJson eventData)
        {
            // With reporting disabled, a running tracker is stopped here, so turning the setting
            // off also stops events already in progress from being sent by this service.
            if (_config.CrashReports == false)
            {
                if (Tracker.Instance.Started)
                {
                    Tracker.Instance.Stop();
                }

                return;
            }

            // Lazy start: the first event after startup, or after re-enabling reporting, triggers
            // Initialize before tracking.
            if (!Tracker.Instance.Started)
            {
                Initialize();
            }

            // No await comes before this point, so the body runs synchronously on the caller's
            // thread up to Track.
            var eventTrack = new SelfDescribing().SetEventData(eventData).Build();
            Tracker.Instance.Track(eventTrack);
        }

        private void Initialize()
        {
            var logger = new NoLogging();
            const string endpoint = "https://telemetry.collector.example";
            var httpCollectorEndpoint = new SnowplowHttpCollectorEndpoint(endpoint, HttpProtocol.HTTPS);
            // Null checks keep one storage, emitter and subject for the service's lifetime, even
            // across repeated Initialize calls.
            if (_storage == null)
            {
                _storage = new MemoryDBStorage();
            }

            var queue = new PersistentBlockingQueue(_storage, new PayloadToJsonString());
            if (_emitter == null)
            {
                _emitter = new AsyncEmitter(httpCollectorEndpoint, queue, 10, 1000, logger: logger);
            }

            // The user id comes from the library's GUID helper rather than from any account data.
            var guid = global::Snowplow.Utils.GUID;
            var userAgent = AboutApp.UserAgent;
            if (_subject == null)
            {
                _subject = new Subject()
                    .SetPlatform(Platform.Pc)
                    .SetUserId(guid)
                    .SetUseragent(userAgent)
                    .SetLang(RegionInfo.CurrentRegion.TwoLetterISORegionName);
            }

            // Starts the singleton with the stored emitter and subject, so events tracked before
            // Dispose share the same identity.
            Tracker.Instance.Start(_emitter, _subject, null, "sp_win", "WIN", logger: logger);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Work runs on the thread pool and Wait returns after one second even if flushing
                // is still going, so Dispose never blocks longer than that.
                Task.Run(() =>
                {
                    // The null-conditional and the ?? false handle a missing instance, treating it
                    // as not started.
                    if ((Tracker.Instance?.Started ?? false))
                    {
                        Tracker.Instance.Flush();
                        Tracker.Instance.Stop();
                    }

                    // The emitter is disposed even when the tracker was never started, but only if
                    // one was created.
                    _emitter?.Dispose();
                }).Wait(TimeSpan.FromSeconds(1));
            }
        }
    }
}
