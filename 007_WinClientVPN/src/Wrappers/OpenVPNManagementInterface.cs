using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WinClient.VPN.Wrappers
{
    /// <summary>
    /// Write-only client of the OpenVPN management interface: each Connect opens a new TCP
    /// session, lines are sent with LF and flushed, and nothing is read back.
    /// </summary>
    public class OpenVPNManagementInterface
    {
        private readonly string _host;
        private readonly int _port;
        private TcpClient _tcpClient;
        private StreamWriter _writer;

        public OpenVPNManagementInterface(string host, int port)
        {
            _host = host;
            _port = port;
        }

        public async Task Connect()
        {
            Disconnect();
            var tcpClient = new TcpClient();
            await tcpClient.ConnectAsync(_host, _port).ConfigureAwait(false);
            _tcpClient = tcpClient;
            _writer = new StreamWriter(tcpClient.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        public async Task WriteLine(string line)
        {
            // Without an open session there is nobody to write to.
            var writer = _writer;
            if (writer != null)
            {
                await writer.WriteLineAsync(line).ConfigureAwait(false);
            }
        }

        public void Disconnect()
        {
            _writer = null;
            _tcpClient?.Close();
            _tcpClient = null;
        }
    }
}
