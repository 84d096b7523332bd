// Stand-in for a vibration feeder's network interface: a UDP responder on FeederIpScanner.DiscoveryPort of every local
// IPv4 address (the port shared, so several stand-in feeders run on one machine) answering discovery and set-IP-by-MAC.
using System.Net;
using System.Net.Sockets;
using System.Text;
using BelreTo.Feeder.Network;

namespace SimDevices
{
    public class SimFeeder : IDisposable
    {
        private UdpClient _udp;

        public string MAC { get; }
        public string IP { get; private set; }
        public int Port { get; private set; }
        public string Mask { get; private set; } = "255.255.255.0";

        public SimFeeder(string mac, string ip, int port)
        {
            MAC = mac;
            IP = ip;
            Port = port;
        }

        /// <summary>开始在本机所有 IPv4 地址的 DiscoveryPort 上应答（与其他供料器共用该端口）。</summary>
        public void Start()
        {
            _udp = new UdpClient();
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _udp.Client.Bind(new IPEndPoint(IPAddress.Any, FeederIpScanner.DiscoveryPort));
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            try
            {
                while (true)
                {
                    UdpReceiveResult r;
                    // Windows 以 ConnectionReset 报告上一个应答的接收方已关闭，照常继续
                    try { r = await _udp.ReceiveAsync(); }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    var p = Encoding.ASCII.GetString(r.Buffer).Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // 改 IP：只认自己的 MAC 与合法地址、端口
                    if (p.Length == 6 && p[0] == "FEEDER" && p[1] == "SETIP" && p[2] == MAC
                        && IPAddress.TryParse(p[3], out _) && int.TryParse(p[4], out int port))
                    {
                        IP = p[3];
                        Port = port;
                        Mask = p[5];
                    }
                    else if (p.Length != 1 || p[0] != "FEEDER?") continue;
                    await _udp.SendAsync(Encoding.ASCII.GetBytes($"FEEDER {MAC} {IP} {Port} {Mask}"), r.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        public void Dispose() => _udp?.Dispose();
    }
}
