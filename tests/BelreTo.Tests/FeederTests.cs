using System.Diagnostics;
using System.Net;
using BelreTo.Feeder.Network;
using SimDevices;

namespace BelreTo.Tests
{
    public class FeederTests
    {
        private const string Mac = "00-1A-2B-3C-4D-5E";

        [Fact]
        public async Task Scan_FindsFeederWithMacIpAndAccessibility()
        {
            using var feeder = new SimFeeder(Mac, "192.168.1.50", 502);
            using var scanner = new FeederIpScanner(feeder.Start(), 800);

            var f = Assert.Single(await scanner.ScanAsync());
            Assert.Equal((Mac, "192.168.1.50", 502, "255.255.255.0"), (f.MAC, f.IP, f.Port, f.Subnet));
            Assert.Equal(IPAddress.Loopback, f.Network.IPv4Address);
            Assert.False(f.IsAccessible); // 192.168.1.x 与 127.0.0.x 不同网段
        }

        [Fact]
        public async Task SetIp_ChangesWhatNextScanReports()
        {
            using var feeder = new SimFeeder(Mac, "192.168.1.50", 502);
            using var scanner = new FeederIpScanner(feeder.Start(), 800);
            var f = Assert.Single(await scanner.ScanAsync());

            Assert.True(await scanner.SetFeederIpAsync(f.MAC, "127.0.0.20", 503, "255.255.255.0", f.Network));

            var g = Assert.Single(await scanner.ScanAsync());
            Assert.Equal(("127.0.0.20", 503), (g.IP, g.Port));
            Assert.True(g.IsAccessible);
        }

        [Fact]
        public async Task SetIp_ForUnknownMac_IsFalseWithinBound()
        {
            using var feeder = new SimFeeder(Mac, "192.168.1.50", 502);
            using var scanner = new FeederIpScanner(feeder.Start(), 800);

            var sw = Stopwatch.StartNew();
            Assert.False(await scanner.SetFeederIpAsync("00-00-00-00-00-01", "127.0.0.20", 502, "255.255.255.0", null));
            Assert.InRange(sw.ElapsedMilliseconds, 750, 3000);
            Assert.Equal("192.168.1.50", Assert.Single(await scanner.ScanAsync()).IP);
        }

        [Fact]
        public void AreFirstThreeOctetsEqual_ComparesIPv4Prefix()
        {
            using var scanner = new FeederIpScanner();
            Assert.True(scanner.AreFirstThreeOctetsEqual(IPAddress.Parse("192.168.1.50"), IPAddress.Parse("192.168.1.7")));
            Assert.False(scanner.AreFirstThreeOctetsEqual(IPAddress.Parse("192.168.2.50"), IPAddress.Parse("192.168.1.50")));
            Assert.False(scanner.AreFirstThreeOctetsEqual(IPAddress.IPv6Loopback, IPAddress.Loopback));
        }
    }
}
