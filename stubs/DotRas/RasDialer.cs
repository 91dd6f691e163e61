// Stand-in for the DotRas library (Windows RAS): dialing and active connections. A dial completes
// when the phonebook file holds the entry, its server name resolves and the user name (email or
// VPN username) and password are an account of the backend stand-in (the file named by
// OPENVPN_STANDIN_ACCOUNTS, else the backend's live table $TMPDIR/BackendStandIn/accounts.tsv and
// its seed file, copied to data/ by the build, as the OpenVPN stand-in reads them); the connection then stays in
// ActiveConnections (this process) until HangUp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DotRas.Enums;
using DotRas.Exceptions;

namespace DotRas
{
    public class RasDialer : IDisposable
    {
        public string EntryName { get; set; }
        public string PhonebookPath { get; set; }
        public int Timeout { get; set; }
        public int HangUpPollingInterval { get; set; }
        public NetworkCredential Credentials { get; set; }

        public event EventHandler<DialCompletedEventArgs> DialCompleted;
        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// Timeout and HangUpPollingInterval are never read, so a dial is never cut short, and only
        /// OpenPort followed by Connected or Disconnected is raised, where Windows RAS reports many
        /// intermediate states.
        /// </summary>
        public void DialAsync()
        {
            Task.Run(() =>
            {
                StateChanged?.Invoke(this, new StateChangedEventArgs(RasConnectionState.OpenPort, 0, null));
                var error = Dial();
                if (error != null)
                {
                    StateChanged?.Invoke(this, new StateChangedEventArgs(RasConnectionState.Disconnected, error.ErrorCode, error.Message));
                    DialCompleted?.Invoke(this, new DialCompletedEventArgs(false, error));
                    return;
                }

                StateChanged?.Invoke(this, new StateChangedEventArgs(RasConnectionState.Connected, 0, null));
                DialCompleted?.Invoke(this, new DialCompletedEventArgs(true, null));
            });
        }

        private RasException Dial()
        {
            var phonebook = new RasPhonebook();
            phonebook.Open(PhonebookPath);
            var entry = phonebook.Entries.FirstOrDefault(e => e.Name == EntryName);
            if (entry == null)
                return new RasException(623, "The system could not find the phone book entry for this connection.");

            try
            {
                if (string.IsNullOrEmpty(entry.PhoneNumber) || Dns.GetHostAddresses(entry.PhoneNumber).Length == 0)
                    throw new ArgumentException(entry.PhoneNumber);
            }
            catch (Exception)
            {
                return new RasException(868, "The remote connection was not made because the name of the remote access server did not resolve.");
            }

            if (string.IsNullOrEmpty(Credentials?.UserName) || string.IsNullOrEmpty(Credentials.Password) || !AccountExists())
                return new RasException(691, "The remote connection was denied because the user name and password combination you provided is not recognized.");

            RasConnection.Add(new RasConnection(EntryName));
            return null;
        }

        private bool AccountExists()
        {
            var named = Environment.GetEnvironmentVariable("OPENVPN_STANDIN_ACCOUNTS");
            var files = named != null ? new[] { named } : new[]
            {
                Path.Combine(Path.GetTempPath(), "BackendStandIn", "accounts.tsv"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "accounts.tsv")
            };
            return files.Where(File.Exists).SelectMany(File.ReadLines).Select(l => l.Split('\t'))
                .Any(c => c.Length > 2 && (string.Equals(c[0], Credentials.UserName, StringComparison.OrdinalIgnoreCase) || c[2] == Credentials.UserName)
                    && c[1] == Credentials.Password);
        }

        public void Dispose()
        {
        }
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> Active = new();

        internal RasConnection(string entryName)
        {
            EntryName = entryName;
        }

        public string EntryName { get; }

        public static IEnumerable<RasConnection> ActiveConnections
        {
            get
            {
                lock (Active)
                    return Active.ToList();
            }
        }

        internal static void Add(RasConnection connection)
        {
            lock (Active)
                Active.Add(connection);
        }

        /// <summary>
        /// HangUp only drops the connection from this process's list; in DotRas it ends the RAS
        /// connection in the operating system.
        /// </summary>
        public void HangUp()
        {
            lock (Active)
                Active.Remove(this);
        }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        internal DialCompletedEventArgs(bool connected, Exception error)
        {
            Connected = connected;
            Error = error;
        }

        public bool Connected { get; }
        /// <summary>
        /// Cancelled and TimedOut are always false in this stub.
        /// </summary>
        public bool Cancelled { get; }
        public bool TimedOut { get; }
        public Exception Error { get; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        internal StateChangedEventArgs(RasConnectionState state, int errorCode, string errorMessage)
        {
            State = state;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public RasConnectionState State { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
    }
}

namespace DotRas.Enums
{
    public enum RasPhonebookType
    {
        AllUsers
    }

    public enum RasEntryType
    {
        Vpn
    }

    public enum RasVpnStrategy
    {
        IkeV2Only
    }

    public enum RasDeviceType
    {
        Vpn
    }

    public enum RasConnectionState
    {
        OpenPort,
        Connected,
        Disconnected
    }
}

namespace DotRas.Exceptions
{
    public class RasException : Exception
    {
        public RasException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
