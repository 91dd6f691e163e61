// Stand-in for the backends the client talks to, which cannot be had here: the client API
// (/v1, /v2 and the POST / probe) and the VPN node API (/api/1.0/login|logout|start). Serves
// HTTPS on 127.0.0.1 with a self-signed certificate it makes at start. Usage:
//   BackendStandIn.exe [--port 8443] [--node-host 127.0.0.1] [--node-port 31121] [--data DIR]
//                      [--accounts-out FILE] [--until-stdin-closes]
// Port 0 takes a free port. Prints "READY <port> <node-port>" once both listen, then one line per request.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace BackendStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string Arg(string name, string fallback)
            {
                var index = Array.IndexOf(args, name);
                return index >= 0 && index + 1 < args.Length ? args[index + 1] : fallback;
            }

            var dataFolder = Arg("--data", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            var accountsOut = Arg("--accounts-out", Path.Combine(Path.GetTempPath(), "BackendStandIn", "accounts.tsv"));
            var backend = new Backend(dataFolder, accountsOut);
            var certificate = MakeCertificate();

            var client = HttpsServer.Start(IPAddress.Loopback, int.Parse(Arg("--port", "8443")), certificate, new ClientApi(backend).Handle);
            var nodeHost = Arg("--node-host", "127.0.0.1");
            var node = HttpsServer.Start(IPAddress.Parse(nodeHost), int.Parse(Arg("--node-port", "31121")), certificate, new NodeApi(backend, nodeHost).Handle);
            HttpsServer.Log($"READY {((IPEndPoint)client.LocalEndpoint).Port} {((IPEndPoint)node.LocalEndpoint).Port}");

            if (args.Contains("--until-stdin-closes"))
            {
                while (Console.In.ReadLine() != null) { }
                return 0;
            }
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            return 0;
        }

        private static X509Certificate2 MakeCertificate()
        {
            var random = new SecureRandom();
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            var keys = generator.GenerateKeyPair();

            var name = new X509Name("CN=127.0.0.1");
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(keys.Public);
            var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("standin", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using var pfx = new MemoryStream();
            store.Save(pfx, "standin".ToCharArray(), random);
            return new X509Certificate2(pfx.ToArray(), "standin", X509KeyStorageFlags.Exportable);
        }
    }
}
