// 供料器搜索与改 IP。协议：UDP 上的 ASCII 文本，字段以空格分隔，供料器监听 DiscoveryPort。
//   搜索：  FEEDER?
//   改 IP： FEEDER SETIP <MAC> <IP> <端口> <掩码>   （按 MAC 寻址，MAC 不符者不回应）
//   回应：  FEEDER <MAC> <IP> <端口> <掩码>         （回给发送方；改 IP 后回新地址）
// 向每个已启用 IPv4 网卡的子网广播。
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace BelreTo.Feeder.Network
{
    /// <summary>本机网卡。</summary>
    public class NetworkAdapterInfo
    {
        public string Name { get; set; } = "";
        public IPAddress IPv4Address { get; set; }
        public IPAddress Mask { get; set; }
    }

    /// <summary>搜索到的供料器。</summary>
    public class FeederNetworkInfo
    {
        public string IP { get; set; } = "";
        public string MAC { get; set; } = "";
        public int Port { get; set; }
        public string Subnet { get; set; } = "";
        /// <summary>
        /// The local adapter whose channel received this answer.
        /// </summary>
        public NetworkAdapterInfo Network { get; set; }
        /// <summary>与本机网卡前三段相同。</summary>
        public bool IsAccessible { get; set; }
    }

    /// <summary>以 UDP 搜索供料器并按 MAC 修改其 IP。</summary>
    public class FeederIpScanner : IDisposable
    {
        /// <summary>
        /// Destination port for every request; replies come back to the ephemeral port that each
        /// UdpClient binds.
        /// </summary>
        public const int DiscoveryPort = 48800;

        /// <summary>
        /// Each exchange waits at most this long; a confirming SETIP answer ends it sooner.
        /// </summary>
        private readonly TimeSpan _timeout = TimeSpan.FromMilliseconds(1500);
        /// <summary>
        /// Dispose cancels this token; every exchange links to it, so disposing stops any scan in
        /// progress.
        /// </summary>
        private readonly CancellationTokenSource _life = new CancellationTokenSource();

        /// <summary>在限定时间内收集应答（同一 MAC 只记一次）。</summary>
        public Task<List<FeederNetworkInfo>> ScanAsync() =>
            ExchangeAsync("FEEDER?", Channels(null), _ => false);

        /// <summary>仅当该 MAC 的供料器在限定时间内以新 IP 回应时为 true。</summary>
        public async Task<bool> SetFeederIpAsync(string mac, string ip, int port, string subnet, NetworkAdapterInfo network)
        {
            // A confirmation must match both the MAC and the requested IP, so an answer from that
            // MAC that still shows another IP does not count.
            bool Confirms(FeederNetworkInfo f) => f.MAC == mac && f.IP == ip;
            var answers = await ExchangeAsync($"FEEDER SETIP {mac} {ip} {port} {subnet}", Channels(network), Confirms);
            // ExchangeAsync returns every distinct answer it received, so the result is checked
            // again here; an empty result, for example when no adapter matches network.Name, gives
            // false.
            return answers.Any(Confirms);
        }

        public bool AreFirstThreeOctetsEqual(IPAddress a, IPAddress b)
        {
            byte[] x = a.GetAddressBytes(), y = b.GetAddressBytes();
            return x.Length == 4 && y.Length == 4 && x[0] == y[0] && x[1] == y[1] && x[2] == y[2];
        }

        public void Dispose()
        {
            _life.Cancel();
            _life.Dispose();
        }

        #region 收发

        /// <summary>经由每个通道发出请求，收集应答直到超时、释放或 done 成立。</summary>
        private async Task<List<FeederNetworkInfo>> ExchangeAsync(string request, List<(NetworkAdapterInfo Adapter, IPEndPoint To)> channels,
            Func<FeederNetworkInfo, bool> done)
        {
            var found = new List<FeederNetworkInfo>();
            // Linked to the scanner's lifetime token and limited by the timeout; cancelling it
            // ends every channel's receive loop at once.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
            cts.CancelAfter(_timeout);
            byte[] data = Encoding.ASCII.GetBytes(request);
            // All channels run concurrently and share the found list; the method returns only
            // after every channel loop has ended.
            await Task.WhenAll(channels.Select(ch => ExchangeOnAsync(data, ch.Adapter, ch.To, found, done, cts)));
            return found;
        }

        private async Task ExchangeOnAsync(byte[] data, NetworkAdapterInfo adapter, IPEndPoint to, List<FeederNetworkInfo> found,
            Func<FeederNetworkInfo, bool> done, CancellationTokenSource cts)
        {
            try
            {
                // Binding to the adapter's own address sends the broadcast out through that
                // adapter and receives its replies on the same socket.
                using var udp = new UdpClient(new IPEndPoint(adapter.IPv4Address, 0)) { EnableBroadcast = true };
                await udp.SendAsync(data, to, cts.Token);
                while (true)
                {
                    UdpReceiveResult r;
                    try { r = await udp.ReceiveAsync(cts.Token); }
                    // Windows 以 ConnectionReset 报告目的端口不可达，继续等
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                    var info = Parse(Encoding.ASCII.GetString(r.Buffer), adapter);
                    if (info == null) continue;
                    lock (found)
                    {
                        // Deduplication uses only the MAC, across all channels; a feeder heard
                        // through two adapters is kept with whichever adapter reported it first.
                        if (found.Any(f => f.MAC == info.MAC)) continue;
                        found.Add(info);
                    }
                    // Cancel makes each channel's pending ReceiveAsync throw
                    // OperationCanceledException, which the catch below absorbs.
                    if (done(info)) cts.Cancel();
                }
            }
            catch (OperationCanceledException) { }
            // 该网卡无法收发：它没有应答，其余照常
            catch (SocketException) { }
        }

        /// <summary>不是应答时为 null。</summary>
        private FeederNetworkInfo Parse(string text, NetworkAdapterInfo adapter)
        {
            var p = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length != 5 || p[0] != "FEEDER" || !int.TryParse(p[3], out int port)) return null;
            return new FeederNetworkInfo
            {
                MAC = p[1],
                IP = p[2],
                Port = port,
                Subnet = p[4],
                Network = adapter,
                IsAccessible = IPAddress.TryParse(p[2], out var ip) && AreFirstThreeOctetsEqual(ip, adapter.IPv4Address),
            };
        }

        /// <summary>(本机网卡, 目的)：各网卡（network 非空时仅它）的子网广播。</summary>
        private List<(NetworkAdapterInfo Adapter, IPEndPoint To)> Channels(NetworkAdapterInfo network) =>
            Adapters()
                .Where(a => network == null || a.Name == network.Name)
                .Select(a => (a, new IPEndPoint(Broadcast(a), DiscoveryPort)))
                .ToList();

        /// <summary>已启用的非回环网卡的 IPv4 地址。</summary>
        private static IEnumerable<NetworkAdapterInfo> Adapters() =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses
                    .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(u => new NetworkAdapterInfo { Name = n.Name, IPv4Address = u.Address, Mask = u.IPv4Mask }));

        /// <summary>
        /// Computes the subnet-directed broadcast address used as each channel's destination.
        /// </summary>
        private static IPAddress Broadcast(NetworkAdapterInfo a)
        {
            byte[] ip = a.IPv4Address.GetAddressBytes(), mask = a.Mask.GetAddressBytes();
            for (int i = 0; i < 4; i++) ip[i] |= (byte)~mask[i];
            return new IPAddress(ip);
        }

        #endregion
    }
}
