// Backend stand-in (see Program.cs): the VPN node API. login checks the VPN username and password
// and hands out a WireGuard key pair and a free client address from 10.8.0.0/24; logout releases
// the address when the public key matches; start checks the access token against machine_id.
using System;
using System.Collections.Generic;
using System.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace BackendStandIn
{
    internal sealed class NodeApi
    {
        private readonly Backend _backend;
        private readonly string _serverAddress;
        private readonly SecureRandom _random = new SecureRandom();
        private readonly string _serverPublicKey;
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();

        public NodeApi(Backend backend, string serverAddress)
        {
            _backend = backend;
            _serverAddress = serverAddress;
            _serverPublicKey = Convert.ToBase64String(new X25519PrivateKeyParameters(_random).GeneratePublicKey().GetEncoded());
        }

        public (int, object) Handle(Request request)
        {
            lock (_backend)
            {
                var body = request.Json;
                switch (request.Method + " " + request.Path)
                {
                    case "POST /api/1.0/login":
                        if (_backend.FindAccount((string)body["machine_id"], (string)body["password"]) == null)
                            return (200, new { Status = "ERROR", ErrorCode = "401", Errmsg = "Invalid credentials" });
                        var address = Enumerable.Range(2, 253).Select(i => "10.8.0." + i).FirstOrDefault(a => !_sessions.ContainsKey(a));
                        if (address == null) return (200, new { Status = "ERROR", ErrorCode = "503", Errmsg = "No free client address" });
                        var key = new X25519PrivateKeyParameters(_random);
                        var publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
                        _sessions[address] = publicKey;
                        return (200, new
                        {
                            Status = "OK", WGIPAddress = address, WGPrivateKey = Convert.ToBase64String(key.GetEncoded()), WGPublicKey = publicKey,
                            ServerIPAddress = _serverAddress, ServerListeningPort = 51820, ServerPublicKey = _serverPublicKey, StaleSessionTimeout = "180"
                        });
                    case "POST /api/1.0/logout":
                        var clientAddress = (string)body["client_address"] ?? string.Empty;
                        if (!_sessions.TryGetValue(clientAddress, out var sessionKey) || sessionKey != (string)body["client_public_key"])
                            return (200, new { Status = "ERROR", ErrorCode = "404", Errmsg = "No session for this address and key" });
                        _sessions.Remove(clientAddress);
                        return (200, new { Status = "OK" });
                    case "POST /api/1.0/start":
                        var account = _backend.ByToken((string)body["access_token"]);
                        return account == null || account.VpnUsername != (string)body["machine_id"]
                            ? (200, new { status = "ERROR", code = "401", reason = "Bearer token invalid" })
                            : (200, (object)new { status = "OK" });
                }
                return (404, new { Status = "ERROR", ErrorCode = "404", Errmsg = "Not found" });
            }
        }
    }
}
