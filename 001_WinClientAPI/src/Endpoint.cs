/*
 * Splits an address such as "name:443" into Domain "name" and Port "443". If the part before the
 * first colon parses as an IP address, it goes to Ip and Domain stays empty. The derived
 * properties rebuild the domain or IP form with the port when one is present.
 */
using System.Diagnostics;
using System.Net;

namespace WinClient.API
{
    [DebuggerDisplay("{DomainEndpoint} {IpEndpoint}")]
    public class Endpoint
    {
        private readonly string _address = string.Empty;

        public Endpoint(string address)
        {
            // A null or empty address leaves every part empty, so IsValid is false and both
            // endpoint strings are empty.
            if (string.IsNullOrEmpty(address))
            {
                Domain = string.Empty;
                Port = string.Empty;
                Ip = string.Empty;
            }
            else
            {
                _address = address;

                var ip = string.Empty;
                var domain = address;
                var port = string.Empty;

                // The split happens at the first colon only; everything after it becomes Port.
                var index = address.IndexOf(":", System.StringComparison.Ordinal);
                if (index > -1)
                {
                    domain = address[..index];
                    port = address[(index + 1)..];
                }

                if (IPAddress.TryParse(domain, out _))
                {
                    ip = domain;
                    domain = string.Empty;
                }

                Domain = domain;
                Ip = ip;
                Port = port;
            }
        }

        public string Domain { get; }
        public string Port { get; }
        /// <summary>
        /// Ip is settable, so IpEndpoint and HasIpAddress can change after construction, while
        /// Domain and Port cannot.
        /// </summary>
        public string Ip { get; set; }

        public string IpEndpoint => !HasIpAddress
            ? string.Empty
            : !string.IsNullOrEmpty(Port) ? $"{Ip}:{Port}" : $"{Ip}";

        public string DomainEndpoint => !HasDomain
            ? string.Empty
            : !string.IsNullOrEmpty(Port) ? $"{Domain}:{Port}" : $"{Domain}";

        public bool IsValid => HasDomain || HasIpAddress;

        public bool HasDomain => !string.IsNullOrEmpty(Domain);

        public bool HasIpAddress => !string.IsNullOrEmpty(Ip);

        /// <summary>
        /// The hash comes from the original address text, so two endpoints built from the same
        /// string hash alike even if Ip is later changed.
        /// </summary>
        public override int GetHashCode()
        {
            return _address.GetHashCode();
        }
    }
}
