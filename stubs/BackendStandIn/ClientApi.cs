// Backend stand-in (see Program.cs): the client API. Login and create_freemium need no token;
// every other call needs "Authorization: Bearer <token>" from a login, else it answers 2xx with
// reason "Bearer token invalid" (the body the client reads to log in again).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BackendStandIn
{
    internal sealed class ClientApi
    {
        private const string ControlTower = "CONTROLTOWER";
        private readonly Backend _backend;
        private readonly Dictionary<string, Func<Account, Request, (int, object)>> _authorized;

        public ClientApi(Backend backend)
        {
            _backend = backend;
            _authorized = new Dictionary<string, Func<Account, Request, (int, object)>>
            {
                ["POST /v1/get_customer_data/"] = CustomerData,
                ["GET /v2/servers"] = (a, r) => (200, new { status = "OK", data = new { servers = ServerList(r.Query.TryGetValue("nodes", out var nodes) && nodes == "all" ? null : a, Language(r)), protocols = _backend.Servers["protocols"] } }),
                ["POST /v2/ipgeo"] = IpGeo,
                ["GET /v1/objects/get_groups/"] = (a, r) => r.Query.ContainsKey("vpn_username") ? CheckedGroups(a, r) : (200, ThreatGroups(Language(r))),
                ["GET /v1/objects/block_stats/"] = (a, r) => (200, new { status = "OK", data = a.CheckedGroups.Select(g => new { name = g, blocked = 0, unblocked = 0, days = 7 }) }),
                ["GET /v1/objects/public_dns_servers/"] = (a, r) => (200, _backend.DnsServers),
                ["POST /v1/objects/update_customer/"] = (a, r) => UpdateCustomer(a, r.Json, true),
                ["DELETE /v1/objects/update_customer/"] = (a, r) => UpdateCustomer(a, r.Json, false),
            };
        }

        public (int, object) Handle(Request request)
        {
            lock (_backend)
            {
                var route = request.Method + " " + request.Path;
                switch (route)
                {
                    case "POST /":
                        return (403, new { code = "403", reason = "Forbidden" });
                    case "POST /v1/login":
                        return Login(request.Json);
                    case "POST /v1/create_freemium":
                        return CreateFreemium(request.Json);
                }
                if (!_authorized.TryGetValue(route, out var call)) return (404, new { code = "404", reason = "Not found" });

                var account = _backend.ByToken(request.Bearer);
                if (account == null) return (200, new { status = "ERROR", code = "401", reason = "Bearer token invalid" });

                var claimed = (string)request.Json["vpn_username"] ?? (request.Query.TryGetValue("vpn_username", out var user) ? user : null);
                if (claimed != null && claimed != account.VpnUsername)
                    return (200, new { status = "ERROR", code = "403", reason = "vpn_username does not belong to this token" });
                return call(account, request);
            }
        }

        private (int, object) Login(JObject body)
        {
            var login = (string)body["vpn_username"];
            var password = (string)body["vpn_password"];
            if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
                return (400, new { code = "400", reason = "Email and password are required" });

            var account = _backend.FindAccount(login, password);
            if (account == null) return (401, new { code = "401", reason = "Invalid email or password" });
            return (200, new { access_token = _backend.IssueToken(account), username = account.VpnUsername });
        }

        private (int, object) CreateFreemium(JObject body)
        {
            var email = ((string)body["email"] ?? string.Empty).Trim();
            try
            {
                if (new System.Net.Mail.MailAddress(email).Address != email) throw new FormatException();
            }
            catch (FormatException)
            {
                return (400, new { success = false, code = "400", error = "Invalid email address" });
            }
            return _backend.CreateFreemium(email) == null
                ? (409, new { success = false, code = "409", error = "An account with this email already exists" })
                : (200, new { success = true });
        }

        private (int, object) CustomerData(Account account, Request request)
        {
            var servers = ServerList(null, null);
            var free = servers.Where(s => s["groups"].Any(g => ((string)g).IndexOf("freemium", StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            var geo = _backend.Locate(request.RemoteIp);
            var upgrade = account.IsFree || account.Sku.IndexOf("OVERQUOTA", StringComparison.OrdinalIgnoreCase) >= 0;
            var features = new[] { "Unlimited Data", "Unlimited Speed", "Unlimited Devices", "Streaming Support", "Zero-Log", "Ad Blocking" };
            return (200, new
            {
                status = "OK",
                data = new
                {
                    username = account.Email,
                    active_vpn = account.TrafficLeftMb != 0,
                    email = account.Email,
                    vpn_username = account.VpnUsername,
                    login_url = "https://app.vendor.example/login?vpn_username=" + account.VpnUsername,
                    start_date = account.Created,
                    end_date = account.Created.AddYears(1),
                    sku = account.Sku,
                    connections_limit = account.IsFree ? "1" : "10",
                    traffic_total_mb = account.TrafficTotalMb,
                    traffic_left_mb = account.TrafficLeftMb,
                    servers = ServerList(account, null).Select(s => (string)s["name"]),
                    is_default_password = account.DefaultPassword,
                    locations = new
                    {
                        countries_count = servers.Select(s => (string)s["country_code"]).Distinct().Count(),
                        cities_count = servers.Select(s => (string)s["city"]).Distinct().Count(),
                        servers_count = servers.Count,
                        free_countries_count = free.Select(s => (string)s["country_code"]).Distinct().Count(),
                        free_cities_count = free.Select(s => (string)s["city"]).Distinct().Count(),
                        free_servers_count = free.Count
                    },
                    session_id = request.Bearer,
                    country_code = geo.CountryCode,
                    protocols = new { win = new[] { "WIREGUARD", "OPENVPN_UDP", "OPENVPN_TCP", "IKEV2" } },
                    addons = account.Addons,
                    available_addons = new[] { ControlTower },
                    best_location_algorithm = account.BestLocationAlgorithm,
                    settings_account = new
                    {
                        current_plan = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(account.Sku.ToLowerInvariant().Replace('_', ' ')),
                        plan_features = features.ToDictionary(f => f, f => !upgrade || f == "Zero-Log"),
                        upgrade_text = upgrade ? "Upgrade to Premium for unlimited data on every server." : null,
                        upgrade_features = upgrade ? features.ToDictionary(f => f, f => true) : null,
                        upgrade_button = upgrade ? "Upgrade to Premium" : null,
                        show_upgrade_info = upgrade
                    }
                }
            });
        }

        /// <summary>The servers from the data file with names in the language asked for; all of them
        /// when no account is given, else those the account's tier may use.</summary>
        private List<JObject> ServerList(Account account, string language)
        {
            var tier = account == null ? null : account.IsFree ? "freemium"
                : account.Sku.IndexOf("OVERQUOTA", StringComparison.OrdinalIgnoreCase) >= 0 ? "overquota" : null;
            return _backend.Servers["servers"].Cast<JObject>()
                .Where(s => tier == null || s["groups"].Any(g => ((string)g).IndexOf(tier, StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(s =>
                {
                    var server = (JObject)s.DeepClone();
                    server["city_localized"] = Local(s["city_localized"], language, string.Empty);
                    server["country_localized"] = Local(s["country_localized"], language, string.Empty);
                    return server;
                }).ToList();
        }

        private (int, object) IpGeo(Account account, Request request)
        {
            var geo = _backend.Locate(request.RemoteIp);
            return (200, new { status = "OK", ip = request.RemoteIp.ToString(), latitude = geo.Latitude, longitude = geo.Longitude, country_code = geo.CountryCode });
        }

        private JObject ThreatGroups(string language) => new JObject(_backend.Groups.Properties().Select(p =>
        {
            var group = (JObject)p.Value.DeepClone();
            group["category_local"] = Local(p.Value["category_local"], language, (string)p.Value["category"]);
            group["public_name"] = Local(p.Value["public_name"], language, (string)p.Value["public_name"]["en"]);
            return new JProperty(p.Name, group);
        }));

        private (int, object) CheckedGroups(Account account, Request request) =>
            (200, _backend.Groups.Properties().ToDictionary(p => p.Name, p => account.CheckedGroups.Contains(p.Name)));

        private (int, object) UpdateCustomer(Account account, JObject body, bool adds)
        {
            if (!account.Addons.Contains(ControlTower))
                return (200, new { code = "403", reason = "Control Tower is not enabled for this account" });

            if (body["threat_groups"] is JArray groups)
            {
                var ids = groups.Select(g => (string)g).ToList();
                var unknown = ids.FirstOrDefault(id => _backend.Groups[id] == null);
                if (unknown != null) return (400, new { code = "400", reason = "Unknown threat group", error = unknown });
                ids.ForEach(id => { if (adds) account.CheckedGroups.Add(id); else account.CheckedGroups.Remove(id); });
                return (200, new { status = "OK" });
            }

            var deviceId = (string)body["device_id"];
            if (string.IsNullOrEmpty(deviceId) || !IPAddress.TryParse((string)body["external_address"] ?? string.Empty, out var address))
                return (400, new { code = "400", reason = "device_id and a valid external_address are required" });
            account.ExternalAddresses[deviceId] = address.ToString();
            return (200, new { status = "OK" });
        }

        private static string Language(Request request) =>
            (string)request.Json["language"] ?? (request.Query.TryGetValue("language", out var language) ? language : "en");

        private static string Local(JToken names, string language, string fallback) =>
            (language == null ? null : (string)names?[language]) ?? fallback;
    }
}
