/*
 * Plain message types for the app's messenger. Most have no members, so the type alone is the
 * signal. The others carry values set once in the constructor, except SettingsSavedMessage and
 * SplitTunnelingChanged, whose settable properties the sender fills in.
 */
using WinClient.Common.Entities.Customer;
using WinClient.Common.Enums;
using WinClient.Enums;

namespace WinClient.Messages
{
    // Messages of the app, sent and received through WeakReferenceMessenger.Default.

    public class ShowMainWindowMessage { }

    public class ConnectSuccessMessage { }

    public class LoginMessage { }

    public class LoginSuccessMessage { }

    public class LoginSuccessInitFinishedMessage { }

    public class LogoutMessage
    {
        public bool KeepLogin { get; }

        /// <summary>
        /// Without an argument, KeepLogin is false.
        /// </summary>
        public LogoutMessage(bool keepLogin = false)
        {
            KeepLogin = keepLogin;
        }
    }

    public class CreateAccountMessage { }

    public class LanguageChangedMessage { }

    public class PingFailedMessage { }

    public class CometSubscribeFinished { }

    public class DisconnectMessage { }

    public class AccountPasswordResetMessage
    {
        public string Body { get; }

        public AccountPasswordResetMessage(string body)
        {
            Body = body;
        }
    }

    public class ConnectionLimitMessage
    {
        public string ActiveConnectionAccessToken { get; }

        public ConnectionLimitMessage(string activeConnectionAccessToken)
        {
            ActiveConnectionAccessToken = activeConnectionAccessToken;
        }
    }

    /// <summary>
    /// OutTrafficMessage, OutPeriodMessage and UpdateOverquotaMessage share this customer data.
    /// Receivers tell them apart only by type.
    /// </summary>
    public abstract class CustomerDataMessage
    {
        public CustomerData Data { get; }

        protected CustomerDataMessage(CustomerData data)
        {
            Data = data;
        }
    }

    public class OutTrafficMessage : CustomerDataMessage
    {
        public OutTrafficMessage(CustomerData data) : base(data) { }
    }

    public class OutPeriodMessage : CustomerDataMessage
    {
        public OutPeriodMessage(CustomerData data) : base(data) { }
    }

    public class UpdateOverquotaMessage : CustomerDataMessage
    {
        public UpdateOverquotaMessage(CustomerData data) : base(data) { }
    }

    /// <summary>
    /// DnsSettingsModel sends this each time its CurrentState actually changes, carrying the new
    /// state.
    /// </summary>
    public class ControlTowerDnsSettingsMessage
    {
        public DnsSettingsState State { get; }

        public ControlTowerDnsSettingsMessage(DnsSettingsState state)
        {
            State = state;
        }
    }

    public class OpenControlTowerMessage { }

    public class CloseServerListMessage { }

    public class OpenServerListMessage { }

    public class NeedConnectMessage { }

    /// <summary>
    /// Carries the city whose favourite mark changed, whether it is now a favourite, and whether it
    /// is a premium city.
    /// </summary>
    public class FavoriteCityMessage
    {
        public bool IsFavorite { get; }
        public string City { get; }
        public bool IsPremium { get; }

        public FavoriteCityMessage(bool isFavorite, string city, bool isPremium)
        {
            IsFavorite = isFavorite;
            City = city;
            IsPremium = isPremium;
        }
    }

    public class SortingChangedMessage { }

    public class CloseTutorialMessage { }

    /// <summary>
    /// Each flag tells receivers what the save changed. A flag that is left unset reads as false.
    /// </summary>
    public class SettingsSavedMessage
    {
        public bool IsSplitTunnelingChanged { get; set; }
        public bool IsKillSwitchChanged { get; set; }
        public bool RecomputeBestLocation { get; set; }
    }

    public class ChangedProtocolSettingsMessage { }

    public class CloseSettingsWindowMessage { }

    public class OpenSettingsWindowMessage { }

    /// <summary>
    /// A snapshot of the split tunnelling mode, whether it is on, whether user apps are chosen, and
    /// the connection state.
    /// </summary>
    public class SplitTunnelingChanged
    {
        public SplitTunnelingMode SplitTunnelingMode { get; set; }
        public bool IsEnabled { get; set; }
        public bool HasUserApplications { get; set; }
        public bool IsConnected { get; set; }
    }
}
