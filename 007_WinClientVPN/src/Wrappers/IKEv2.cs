/*
 * Drives a single IKEv2 connection through the Windows RAS phone book via DotRas, keyed by the
 * fixed entry name VPNNAME in the all-users phone book. Connect validates its inputs, creates the
 * entry if it is missing or hangs up any live session on it, then calls AttemptToConnectAsync.
 * That method rewrites the entry's settings, starts an asynchronous dial and polls CurrentState
 * until the dialer event handlers move it off Connecting. ErrorReason and CurrentState are shared
 * by Connect, the handlers and Disconnect, and a timeout or connecting error leads to one
 * disconnect-and-redial retry. The remaining members query, create or remove the entry and report
 * whether it sends all traffic through the tunnel.
 */
#pragma warning disable CA1416
using System;
using System.Linq;
using System.Threading.Tasks;
using DotRas;
using DotRas.Enums;
using DotRas.Exceptions;
using NLog;
using WinClient.Common.Cryptography;
using WinClient.Common.Enums;
using WinClient.Common.Helpers;
using WinClient.SplitTunneling.WinApi;
using WinClient.VPN.Wrappers.Helpers;

namespace WinClient.VPN.Wrappers
{
    public class IKEv2 : IVPN
    {
        /// <summary>
        /// Copied into the entry's RemoteDefaultGateway on every dial;
        /// ActiveConnectionSupportsSplitTunneling later reads that stored option back.
        /// </summary>
        private readonly bool _defaultGateway;
        public static string VPNNAME => "CalroNex (IKEv2)";
        /// <summary>
        /// Any reason other than NoError counts as an error, including Canceled.
        /// </summary>
        public bool IsError => ErrorReason != Common.Entities.ErrorReason.NoError;

        public VPNState CurrentState { get; private set; }
        public Common.Entities.ErrorReason ErrorReason { get; set; } = Common.Entities.ErrorReason.NoError;
        private string Server { get; }
        private string Username { get; }
        private string Password { get; }
        private static readonly Logger _logger = Common.ApplicationDataManager.Instance.GetCurrentClassLogger();
        public IKEv2(string server, string username, string password, bool defaultGateway = true)
        {
            _defaultGateway = defaultGateway;
            Server = server;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Returns Success only when ErrorReason is NoError after at most two dial attempts; an
        /// exception escaping the inner handling is logged and becomes ConnectingError.
        /// </summary>
        public async Task<Common.Entities.ConnectResult> Connect()
        {
            try
            {
                // A reason left by an earlier connect must not fail this one.
                ErrorReason = Common.Entities.ErrorReason.NoError;

                // An empty server, username or password returns BadCredentials before the phone
                // book is touched.
                if (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
                {
                    _logger.Warn("Server or username are null or empty");
                    return new Common.Entities.ConnectResult(Common.Entities.ErrorReason.BadCredentials);
                }

                // Substring(0, 1) cannot throw here, since the check above ensures Username has at
                // least one character.
                _logger.Trace($"IKEv2 Connect to: {Server}, user: {Username.Substring(0, 1)}***");

                //This removes all easy-to-delete files anywhere in config dir
                ConfigDirectory.Clean();

                // An existing entry may still have a live session, which is hung up before
                // dialing; a newly created entry needs no hang-up.
                if (!CheckExist())
                {
                    //Creating connection if missing
                    if (!CreateDevice())
                    {
                        return new Common.Entities.ConnectResult(Common.Entities.ErrorReason.UnableToCreateVPNAdapter);
                    }
                }
                else
                {
                    // should not connect while we already connected
                    await Disconnect().ConfigureAwait(false);
                }

                // IKEV2 can sometimes give false timeout error
                try
                {
                    await AttemptToConnectAsync().ConfigureAwait(false);
                }
                catch (RasException rasException)
                {
                    _logger.Error(rasException);
                    ErrorReason = Common.Entities.ErrorReason.Timeout;
                    CurrentState = VPNState.Connecting;
                }

                // timeout most likely means it failed to establish connection on the first attempt
                if (ErrorReason == Common.Entities.ErrorReason.Timeout ||
                    ErrorReason == Common.Entities.ErrorReason.ConnectionTimeout ||
                    ErrorReason == Common.Entities.ErrorReason.ConnectingError)
                {
                    _logger.Warn("Second attempt to connect IKEv2");
                    await Task.Delay(500).ConfigureAwait(false);
                    await Disconnect().ConfigureAwait(false);
                    await Task.Delay(500).ConfigureAwait(false);
                    ErrorReason = Common.Entities.ErrorReason.NoError;
                    await AttemptToConnectAsync().ConfigureAwait(false);
                }

                return IsError
                    ? new Common.Entities.ConnectResult(ErrorReason)
                    : Common.Entities.ConnectResult.Success;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return new Common.Entities.ConnectResult(Common.Entities.ErrorReason.ConnectingError);
        }

        /// <summary>
        /// Reopens the entry, overwrites its server, protocol, gateway, metric, IPv6 and device
        /// settings, and saves them with Update before dialing, so each attempt applies them again.
        /// The result comes only from the event handlers: the 100 ms poll has no limit of its own
        /// and ends only when a handler sets a state other than Connecting.
        /// </summary>
        private async Task AttemptToConnectAsync()
        {
            using var phoneBook = new RasPhonebook();
            phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));
            FileSecurityExtension.RemoveFileAttributes(phoneBook.Path);

            var rasEntry = GetEntry(phoneBook);
            rasEntry.PhoneNumber = Server;
            rasEntry.EntryType = RasEntryType.Vpn;
            rasEntry.NetworkProtocols.IP = true;
            rasEntry.Options.RemoteDefaultGateway = _defaultGateway;
            //It is necessary to specify the metric for IPv6 adapter otherwise a split tunneling will not be applied to IPv6 adapter
            rasEntry.IPv4InterfaceMetric = 1;

            rasEntry.Options.SecureLocalFiles = true;

            rasEntry.NetworkProtocols.IPv6 = false;
            rasEntry.IPv6InterfaceMetric = 1;
            rasEntry.Options.IPv6RemoteDefaultGateway = true;
            rasEntry.IPv6Address = GenerateRandomIPv6();
            rasEntry.Device = GetDevice();

            rasEntry.Update();

            // Each dial is bounded by a 30000 ms timeout; the path is taken from the entry's
            // owner, so the dialer uses the same all-users phone book that was just updated.
            var dialer = new RasDialer
            {
                EntryName = rasEntry.Name,
                PhonebookPath = rasEntry.Owner.Path,
                Timeout = 30000,
                HangUpPollingInterval = 30000,
                Credentials = new System.Net.NetworkCredential(Username, Password)
            };

            try
            {
                dialer.DialCompleted += Dialer_DialCompleted;
                dialer.StateChanged += Dialer_StateChanged;

                // Must be set before DialAsync starts; otherwise the wait loop could see a state
                // left by an earlier attempt and return before this dial ends.
                CurrentState = VPNState.Connecting;
                dialer.DialAsync();

                while (CurrentState == VPNState.Connecting)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
            }
            finally
            {
                // Handlers are detached before disposal, so a late event from this dialer cannot
                // change CurrentState or ErrorReason after the method returns.
                dialer.DialCompleted -= Dialer_DialCompleted;
                dialer.StateChanged -= Dialer_StateChanged;
                dialer.Dispose();
            }
        }

        public bool CheckExist()
        {
            return IsExist(IKEv2.VPNNAME);
        }

        /// <summary>
        /// Any phone book failure is logged and reported as a missing entry, which leads Connect to
        /// try creating it.
        /// </summary>
        private bool IsExist(string nameConnection)
        {
            try
            {
                using var phoneBook = new RasPhonebook();
                phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));

                if (phoneBook.Entries.FirstOrDefault(x => x.Name == nameConnection) != null)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Adds the entry built by GetEntry to the all-users phone book; a RasException is logged
        /// as a warning and any other exception as an error, both returning false, which Connect
        /// turns into UnableToCreateVPNAdapter.
        /// </summary>
        public bool CreateDevice()
        {
            _logger.Trace("Create IKEv2 Device");

            try
            {
                using var phoneBook = new RasPhonebook();
                phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));

                var rasEntry = GetEntry(phoneBook);
                phoneBook.Entries.Add(rasEntry);

                return true;
            }
            catch (RasException ex)
            {
                _logger.Warn(ex);
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the entry is missing or Remove fails; unlike CheckExist, exceptions
        /// from opening the phone book here reach the caller.
        /// </summary>
        public bool DeleteDevice()
        {
            if (CheckExist())
            {
                using (var phoneBook = new RasPhonebook())
                {
                    phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));

                    var rasEntry = phoneBook.Entries.FirstOrDefault(x => x.Name == VPNNAME);

                    return rasEntry?.Remove() ?? false;
                }
            }

            return false;
        }

        /// <summary>
        /// Hangs up every active connection with this entry name, each on a pool thread via
        /// Task.Run and followed by a 250 ms pause; a failed hang-up is logged and the loop
        /// continues. After the loop it sets Disconnected and returns true, even when nothing was
        /// connected.
        /// </summary>
        public async Task<bool> Disconnect()
        {
            _logger.Trace("Start Disconnect in IKEv2 wrapper");

            var activeConnections = RasConnection.ActiveConnections
                .Where(x => x?.EntryName != null && x.EntryName == VPNNAME)
                .ToList();

            foreach (var connection in activeConnections)
            {
                try
                {
                    await Task.Run(() =>
                    {
                        connection.HangUp();
                    }).ConfigureAwait(false);

                    /*we give some time to check network changes*/
                    await Task.Delay(250).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            }

            CurrentState = VPNState.Disconnected;
            return true;
        }

        /// Tunneling unavailable when connections (VPNState) are IKEv2 and defaultGateway = true 
        public static bool ActiveConnectionSupportsSplitTunneling()
        {
            // Reads the stored entry rather than a live connection: true only when the entry
            // exists and does not route all traffic through the tunnel; a missing entry or any
            // error gives false.
            try
            {
                using var phoneBook = new RasPhonebook();
                phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));

                var rasEntry = phoneBook.Entries.FirstOrDefault(x => x.Name == VPNNAME);

                if (rasEntry != null)
                {
                    return !rasEntry.Options.RemoteDefaultGateway;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Sets one outcome from the completion flags in the order connected, cancelled, timed out,
        /// error; if none is set, CurrentState stays Connecting and the wait loop keeps polling.
        /// </summary>
        private void Dialer_DialCompleted(object sender, DialCompletedEventArgs e)
        {
            _logger.Trace("dialer DialCompleted");

            if (e.Connected)
            {
                _logger.Trace("Connected!");
                CurrentState = VPNState.Connected;
            }
            else if (e.Cancelled)
            {
                ErrorReason = Common.Entities.ErrorReason.Canceled;
                _logger.Trace("Cancelled!");
                CurrentState = VPNState.Error;
            }
            else if (e.TimedOut)
            {
                ErrorReason = Common.Entities.ErrorReason.ConnectionTimeout;
                _logger.Trace("Connection attempt timed out!");
                CurrentState = VPNState.Error;
            }
            else if (e.Error != null)
            {
                ErrorReason = Common.Entities.ErrorReason.ConnectingError;
                _logger.Warn("IKEV2 Dialer_DialCompleted e.Error != null " + e.Error.ToString());
                CurrentState = VPNState.Error;
            }
        }

        /// <summary>
        /// Any positive error code during dialing ends the wait with ConnectingError, which Connect
        /// retries once.
        /// </summary>
        private void Dialer_StateChanged(object sender, StateChangedEventArgs e)
        {
            _logger.Trace("Dialer state changed: " + e.State);

            if (e.ErrorCode > 0)
            {
                ErrorReason = Common.Entities.ErrorReason.ConnectingError;
                _logger.Trace($"Error code: {e.ErrorCode}. Message: {e.ErrorMessage}");
                CurrentState = VPNState.Error;
            }
        }

        /// <summary>
        /// Reuses the RAS device named VPNNAME when present, otherwise creates a VPN device object
        /// with that name.
        /// </summary>
        private static RasDevice GetDevice()
        {
            var devices = RasDevice.Devices;
            var device = devices?.FirstOrDefault(x => x?.Name != null && x.Name == VPNNAME);
            return device ?? RasDevice.Create(VPNNAME, RasDeviceType.Vpn);
        }

        /// <summary>
        /// Opens the all-users phone book on the passed instance, then returns the stored entry or
        /// a new IKEv2-only entry for Server that is not yet in the phone book; CreateDevice adds
        /// such an entry, while AttemptToConnectAsync updates it.
        /// </summary>
        private RasEntry GetEntry(RasPhonebook phoneBook)
        {
            var device = GetDevice();
            phoneBook.Open(RasPhonebook.GetPhonebookPath(RasPhonebookType.AllUsers));

            return phoneBook.Entries.FirstOrDefault(x => x.Name == VPNNAME) ??
                   RasEntry.CreateVpnEntry(VPNNAME, Server, RasVpnStrategy.IkeV2Only, device, true);
        }

        /// <summary>
        /// Sixteen bytes from SecureRandom form the address, so each dial gives the entry a
        /// different IPv6 address.
        /// </summary>
        private static System.Net.IPAddress GenerateRandomIPv6()
        {
            var rndAddress = new byte[16];
            SecureRandom.Generate(rndAddress);

            return new System.Net.IPAddress(rndAddress);
        }

        /// <summary>
        /// Checks only live RAS connections by entry name, independent of CurrentState.
        /// </summary>
        public Task<bool> CheckIsConnected()
        {
            var isConnected = RasConnection.ActiveConnections
                .Any(x => x?.EntryName != null && x.EntryName == VPNNAME);

            return Task.FromResult(isConnected);
        }

        public Common.Entities.VPN.IVPNInfo GetInfo()
        {
            return new Common.Entities.VPN.IKEv2VPNInfo();
        }
    }
}
#pragma warning restore CA1416
