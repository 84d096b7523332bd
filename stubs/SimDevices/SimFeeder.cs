// Stand-in for a vibration feeder's network interface: a UDP responder on a loopback port answering FeederIpScanner's
// discovery and set-IP-by-MAC requests.
using System.Net;
using System.Net.Sockets;
using System.Text;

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

        /// <summary>开始在 127.0.0.1 的空闲端口上应答，返回该端点。</summary>
        public IPEndPoint Start()
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            _ = Task.Run(ServeAsync);
            return (IPEndPoint)_udp.Client.LocalEndPoint;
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
