// Backend stand-in (see Program.cs): the state both APIs share. Accounts are seeded from
// data/accounts.tsv and added by create_freemium; the whole table is written to the accounts-out
// file (same tab-separated columns) at start and after each change, for other stand-ins to read.
// Also access tokens, Control Tower choices per user and the data files: servers, IP geolocation,
// threat groups and public DNS servers. Callers hold the lock on this object.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;

namespace BackendStandIn
{
    internal sealed class Account
    {
        public string Email, Password, VpnUsername, Sku, BestLocationAlgorithm;
        public string[] Addons;
        public DateTime Created;
        public int? TrafficTotalMb, TrafficLeftMb;
        public bool DefaultPassword;
        public readonly HashSet<string> CheckedGroups = new HashSet<string>();
        public readonly Dictionary<string, string> ExternalAddresses = new Dictionary<string, string>();

        public bool IsFree => Sku.IndexOf("FREE", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal sealed class Backend
    {
        private const string Columns = "# email, password, vpn_username, sku, addons (comma list), best_location_algorithm, created, traffic_total_mb, traffic_left_mb (empty: unlimited)";
        private readonly List<Account> _accounts;
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private readonly List<(uint Network, uint Mask, string CountryCode, double Latitude, double Longitude)> _geo;
        private readonly string _accountsOut;

        public readonly JObject Servers, Groups, DnsServers;

        public Backend(string dataFolder, string accountsOut)
        {
            string[] Rows(string file) => File.ReadAllLines(Path.Combine(dataFolder, file))
                .Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();

            _accounts = Rows("accounts.tsv").Select(l => l.Split('\t')).Select(c => new Account
            {
                Email = c[0], Password = c[1], VpnUsername = c[2], Sku = c[3],
                Addons = c[4].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                BestLocationAlgorithm = c[5], Created = DateTime.Parse(c[6], CultureInfo.InvariantCulture),
                TrafficTotalMb = c[7].Length == 0 ? (int?)null : int.Parse(c[7]), TrafficLeftMb = c[8].Length == 0 ? (int?)null : int.Parse(c[8])
            }).ToList();
            _geo = Rows("ipgeo.tsv").Select(l => l.Split('\t')).Select(c =>
            {
                var network = c[0].Split('/');
                var bits = int.Parse(network[1]);
                return (ToUInt(IPAddress.Parse(network[0])), bits == 0 ? 0u : uint.MaxValue << (32 - bits), c[1],
                    double.Parse(c[2], CultureInfo.InvariantCulture), double.Parse(c[3], CultureInfo.InvariantCulture));
            }).ToList();
            Servers = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "servers.json")));
            Groups = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "groups.json")));
            DnsServers = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "public_dns_servers.json")));
            _accountsOut = accountsOut;
            SaveAccounts();
        }

        public Account FindAccount(string login, string password) => _accounts.FirstOrDefault(a =>
            (string.Equals(a.Email, login, StringComparison.OrdinalIgnoreCase) || a.VpnUsername == login) && a.Password == password);

        public string IssueToken(Account account)
        {
            var token = NewSecret(24);
            _tokens[token] = account;
            return token;
        }

        public Account ByToken(string token) => token != null && _tokens.TryGetValue(token, out var account) ? account : null;

        /// <summary>Null when the email already has an account.</summary>
        public Account CreateFreemium(string email)
        {
            if (_accounts.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase))) return null;
            var account = new Account
            {
                Email = email, Password = NewSecret(9), VpnUsername = "vpn" + NewSecret(6).ToLowerInvariant(), Sku = "FREEMIUM",
                Addons = new string[0], BestLocationAlgorithm = "geo", Created = DateTime.UtcNow.Date, DefaultPassword = true,
                TrafficTotalMb = 10240, TrafficLeftMb = 10240
            };
            _accounts.Add(account);
            SaveAccounts();
            return account;
        }

        public (string CountryCode, double Latitude, double Longitude) Locate(IPAddress address)
        {
            var ip = ToUInt(address);
            var row = _geo.Where(g => (ip & g.Mask) == g.Network).OrderByDescending(g => g.Mask).First();
            return (row.CountryCode, row.Latitude, row.Longitude);
        }

        private void SaveAccounts()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_accountsOut)));
            File.WriteAllLines(_accountsOut, new[] { Columns }.Concat(_accounts.Select(a => string.Join("\t",
                a.Email, a.Password, a.VpnUsername, a.Sku, string.Join(",", a.Addons), a.BestLocationAlgorithm,
                a.Created.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), a.TrafficTotalMb, a.TrafficLeftMb))));
        }

        private static uint ToUInt(IPAddress address)
        {
            var bytes = address.MapToIPv4().GetAddressBytes();
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        private static string NewSecret(int bytes)
        {
            var buffer = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buffer);
            return Convert.ToBase64String(buffer).Replace('+', 'x').Replace('/', 'y').TrimEnd('=');
        }
    }
}
