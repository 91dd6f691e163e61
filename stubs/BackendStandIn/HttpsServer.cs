// Backend stand-in (see Program.cs): a minimal HTTP/1.1 server over TcpListener + SslStream
// (HttpListener needs certificate bindings that Mono does not share): one request per connection,
// JSON replies, "Connection: close".
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendStandIn
{
    internal sealed class Request
    {
        public string Method;
        public string Path;
        public readonly Dictionary<string, string> Query = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = string.Empty;
        public IPAddress RemoteIp;

        public JObject Json => string.IsNullOrWhiteSpace(Body) ? new JObject() : JObject.Parse(Body);

        public string Bearer => Headers.TryGetValue("Authorization", out var value) && value.StartsWith("Bearer ") ? value.Substring(7) : null;
    }

    internal static class HttpsServer
    {
        private static readonly object LogLock = new object();

        public static void Log(string line)
        {
            lock (LogLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        public static TcpListener Start(IPAddress address, int port, X509Certificate2 certificate, Func<Request, (int Status, object Body)> handler)
        {
            var listener = new TcpListener(address, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var connection = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    // A thread of its own per connection: the blocking TLS handshake must not wait for the pool to grow.
                    new Thread(() => Serve(connection, certificate, handler)) { IsBackground = true }.Start();
                }
            });
            return listener;
        }

        private static void Serve(TcpClient connection, X509Certificate2 certificate, Func<Request, (int Status, object Body)> handler)
        {
            using (connection)
            using (var ssl = new SslStream(connection.GetStream()))
            {
                Request request = null;
                try
                {
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    request = Read(ssl, ((IPEndPoint)connection.Client.RemoteEndPoint).Address);
                    (int Status, object Body) reply;
                    try
                    {
                        reply = handler(request);
                    }
                    catch (JsonException e)
                    {
                        reply = (400, new { code = "400", reason = "Bad request: " + e.Message });
                    }
                    Log($"{request.Method} {request.Path} {reply.Status}");
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body));
                    var head = $"HTTP/1.1 {reply.Status} {(HttpStatusCode)reply.Status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                               $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    ssl.Write(Encoding.ASCII.GetBytes(head));
                    ssl.Write(body);
                    ssl.Flush();
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is FormatException)
                {
                    Log($"{request?.Method} {request?.Path} connection error: {e.Message}");
                }
            }
        }

        private static Request Read(Stream stream, IPAddress remoteIp)
        {
            string ReadLine()
            {
                var line = new List<byte>();
                int b;
                while ((b = stream.ReadByte()) >= 0 && b != '\n')
                {
                    if (b != '\r') line.Add((byte)b);
                }
                if (b < 0 && line.Count == 0) throw new IOException("connection closed");
                return Encoding.ASCII.GetString(line.ToArray());
            }

            var parts = ReadLine().Split(' ');
            var target = parts[1].Split(new[] { '?' }, 2);
            var request = new Request { Method = parts[0], Path = target[0], RemoteIp = remoteIp };
            if (target.Length > 1)
            {
                foreach (var pair in target[1].Split('&'))
                {
                    var keyValue = pair.Split(new[] { '=' }, 2);
                    request.Query[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : string.Empty;
                }
            }

            for (var line = ReadLine(); line.Length > 0; line = ReadLine())
            {
                var colon = line.IndexOf(':');
                if (colon > 0) request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            if (request.Headers.TryGetValue("Content-Length", out var lengthText) && int.TryParse(lengthText, out var length) && length > 0)
            {
                var body = new byte[length];
                for (var read = 0; read < length;)
                {
                    var count = stream.Read(body, read, length - read);
                    if (count <= 0) throw new IOException("body cut short");
                    read += count;
                }
                request.Body = Encoding.UTF8.GetString(body);
            }
            return request;
        }
    }
}
