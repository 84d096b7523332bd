/*
 * Holds the line-controller link settings loaded from Communication.json and a single lazily
 * created TcpClient. Send connects on first use under the lock and writes one newline-terminated
 * UTF-8 line. On any exception it logs, disposes the client and sets it to null, so the next Send
 * reconnects from scratch.
 */
using System.Net.Sockets;
using System.Text;

namespace BelreTo.Communication
{
    /// <summary>线体控制器链接设置（Communication.json）；Host 为空表示未配置。</summary>
    public class CommunicationSettings
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
    }

    /// <summary>与线体控制器的 TCP 链接：按需连接，每次发送一行（UTF-8，以 \n 结尾）。线程安全。</summary>
    public class CommunicationService
    {
        private const int ConnectTimeoutMs = 2000;
        private readonly object _sync = new object();
        private readonly CommunicationSettings _settings;
        private TcpClient _client;

        public CommunicationService()
        {
            _settings = JsonFile.Load<CommunicationSettings>(PathHelper.ConfigurationFile("Communication.json"));
        }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(_settings.Host);

        public string Name => $"{_settings.Host}:{_settings.Port}";

        public bool IsConnected
        {
            // TcpClient.Connected reports the state as of the last socket operation, not a live
            // check of the peer.
            get { lock (_sync) return _client?.Connected == true; }
        }

        /// <summary>发送一行；未连接时先连接。任何失败返回 false 并丢弃该连接。</summary>
        public bool Send(string line)
        {
            // Checked outside the lock: an unconfigured link fails immediately, without logging
            // and without creating a client.
            if (!IsConfigured) return false;
            lock (_sync)
            {
                try
                {
                    if (_client == null)
                    {
                        _client = new TcpClient();
                        // 连接超时：心跳在定时器中调用，不能长时间阻塞
                        if (!_client.ConnectAsync(_settings.Host, _settings.Port).Wait(ConnectTimeoutMs))
                            throw new TimeoutException("连接超时");
                    }
                    // For example, Send("OK") writes the three bytes 0x4F 0x4B 0x0A.
                    var bytes = Encoding.UTF8.GetBytes(line + "\n");
                    _client.GetStream().Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"通讯发送失败: {Name}", ex, "Communication");
                    _client?.Dispose();
                    _client = null;
                    return false;
                }
            }
        }
    }
}
