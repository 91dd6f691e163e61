/*
 * Sends analytics events to Snowplow in four groups: Control Tower, application, connection and
 * account. Each takes an event name plus its own fields, and the trailing fields have defaults.
 */
using WinClient.Common.Enums;

namespace WinClient.Services.Snowplow
{
    public interface ISnowplowService
    {
        void TrackControlTower(string eventName, string value, string vpnStatus = null);
        void TrackApplication(string eventName, string value, string extradata = "");
        void TrackConnection(string eventName, string location, string server, string connectionSource,
            VPNType protocol, string extradata = "");
        void TrackAccount(string eventName, string value, string errorReason = "");
    }
}
