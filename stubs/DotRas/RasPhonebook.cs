// Stand-in for the DotRas library (a wrapper of Windows RAS, rasapi32), which NuGet does not serve
// and this machine could not run. Only the members the IKEv2 wrapper calls. Entries are kept in the
// phonebook file (rasphone.pbk under the common application data folder for all users) as INI
// sections; a dial completes for an entry of that file with the user name and password of an
// account of the backend stand-in (see RasDialer.cs) and the connection stays active in this
// process until hung up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DotRas.Enums;

namespace DotRas
{
    public class RasPhonebook : IDisposable
    {
        public string Path { get; private set; }

        public RasEntryCollection Entries { get; private set; }

        public static string GetPhonebookPath(RasPhonebookType phonebookType)
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return System.IO.Path.Combine(folder, "Microsoft", "Network", "Connections", "Pbk", "rasphone.pbk");
        }

        /// <summary>Loads the entries of the file; opening again reloads them.</summary>
        public void Open(string phonebookPath)
        {
            Path = phonebookPath;
            Entries = new RasEntryCollection(this);
            if (!File.Exists(phonebookPath))
                return;

            RasEntry entry = null;
            foreach (var line in File.ReadAllLines(phonebookPath).Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    entry = new RasEntry(line.Substring(1, line.Length - 2)) { Owner = this };
                    Entries.Items.Add(entry);
                }
                else if (entry != null && line.IndexOf('=') > 0)
                {
                    entry.Read(line.Substring(0, line.IndexOf('=')), line.Substring(line.IndexOf('=') + 1));
                }
            }
        }

        /// <summary>
        /// The whole file is rewritten with only the keys Write emits, as enum names and True/False
        /// text, and Read takes no other keys; Windows RAS keeps many more keys per entry in
        /// rasphone.pbk, with numeric codes, and a save here drops those keys.
        /// </summary>
        internal void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllLines(Path, Entries.SelectMany(e => e.Write()));
        }

        public void Dispose()
        {
        }
    }

    public class RasEntryCollection : IEnumerable<RasEntry>
    {
        private readonly RasPhonebook _owner;
        internal readonly List<RasEntry> Items = new();

        internal RasEntryCollection(RasPhonebook owner)
        {
            _owner = owner;
        }

        public void Add(RasEntry entry)
        {
            if (Items.Any(e => e.Name == entry.Name))
                throw new ArgumentException($"An entry named '{entry.Name}' already exists in the phonebook.");

            entry.Owner = _owner;
            Items.Add(entry);
            _owner.Save();
        }

        internal bool Remove(RasEntry entry)
        {
            var removed = Items.Remove(entry);
            if (removed)
                _owner.Save();
            return removed;
        }

        public IEnumerator<RasEntry> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RasEntry
    {
        public RasEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string PhoneNumber { get; set; }
        public RasEntryType EntryType { get; set; }
        public RasVpnStrategy VpnStrategy { get; set; }
        public RasNetworkProtocols NetworkProtocols { get; } = new();
        public RasEntryOptions Options { get; } = new();
        public int IPv4InterfaceMetric { get; set; }
        public int IPv6InterfaceMetric { get; set; }
        public IPAddress IPv6Address { get; set; }
        public RasDevice Device { get; set; }
        public RasPhonebook Owner { get; internal set; }

        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device, bool useRemoteDefaultGateway)
        {
            var entry = new RasEntry(name) { PhoneNumber = serverAddress, EntryType = RasEntryType.Vpn, VpnStrategy = strategy, Device = device };
            entry.NetworkProtocols.IP = true;
            entry.Options.RemoteDefaultGateway = useRemoteDefaultGateway;
            return entry;
        }

        /// <summary>Writes the entry's properties back to its phonebook file.</summary>
        public bool Update()
        {
            if (Owner == null)
                throw new InvalidOperationException("The entry does not belong to a phonebook.");
            Owner.Save();
            return true;
        }

        public bool Remove() => Owner != null && Owner.Entries.Remove(this);

        internal IEnumerable<string> Write()
        {
            yield return $"[{Name}]";
            yield return $"Type={EntryType}";
            yield return $"PhoneNumber={PhoneNumber}";
            yield return $"VpnStrategy={VpnStrategy}";
            yield return $"Device={Device?.Name}";
            yield return $"DeviceType={Device?.DeviceType}";
            yield return $"IP={NetworkProtocols.IP}";
            yield return $"IPv6={NetworkProtocols.IPv6}";
            yield return $"RemoteDefaultGateway={Options.RemoteDefaultGateway}";
            yield return $"SecureLocalFiles={Options.SecureLocalFiles}";
            yield return $"IPv6RemoteDefaultGateway={Options.IPv6RemoteDefaultGateway}";
            yield return $"IPv4InterfaceMetric={IPv4InterfaceMetric}";
            yield return $"IPv6InterfaceMetric={IPv6InterfaceMetric}";
            yield return $"IPv6Address={IPv6Address}";
            yield return "";
        }

        internal void Read(string key, string value)
        {
            switch (key)
            {
                case "Type": EntryType = (RasEntryType)Enum.Parse(typeof(RasEntryType), value); break;
                case "PhoneNumber": PhoneNumber = value; break;
                case "VpnStrategy": VpnStrategy = (RasVpnStrategy)Enum.Parse(typeof(RasVpnStrategy), value); break;
                case "Device": Device = value.Length == 0 ? null : new RasDevice(value, Device?.DeviceType ?? RasDeviceType.Vpn); break;
                case "DeviceType": if (Device != null && value.Length > 0) Device = new RasDevice(Device.Name, (RasDeviceType)Enum.Parse(typeof(RasDeviceType), value)); break;
                case "IP": NetworkProtocols.IP = bool.Parse(value); break;
                case "IPv6": NetworkProtocols.IPv6 = bool.Parse(value); break;
                case "RemoteDefaultGateway": Options.RemoteDefaultGateway = bool.Parse(value); break;
                case "SecureLocalFiles": Options.SecureLocalFiles = bool.Parse(value); break;
                case "IPv6RemoteDefaultGateway": Options.IPv6RemoteDefaultGateway = bool.Parse(value); break;
                case "IPv4InterfaceMetric": IPv4InterfaceMetric = int.Parse(value); break;
                case "IPv6InterfaceMetric": IPv6InterfaceMetric = int.Parse(value); break;
                case "IPv6Address": IPv6Address = value.Length == 0 ? null : IPAddress.Parse(value); break;
            }
        }
    }

    public class RasNetworkProtocols
    {
        public bool IP { get; set; }
        public bool IPv6 { get; set; }
    }

    public class RasEntryOptions
    {
        public bool RemoteDefaultGateway { get; set; }
        public bool SecureLocalFiles { get; set; }
        public bool IPv6RemoteDefaultGateway { get; set; }
    }

    public class RasDevice
    {
        internal RasDevice(string name, RasDeviceType deviceType)
        {
            Name = name;
            DeviceType = deviceType;
        }

        public string Name { get; }
        public RasDeviceType DeviceType { get; }

        /// <summary>The machine's RAS devices: this machine has none.</summary>
        public static IEnumerable<RasDevice> Devices => Array.Empty<RasDevice>();

        public static RasDevice Create(string name, RasDeviceType deviceType) => new(name, deviceType);
    }
}
