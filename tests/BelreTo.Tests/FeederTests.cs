/*
 * Runs a simulated feeder that answers the scanner's broadcast, then checks FeederIpScanner's
 * discovery, its remote IP change and its subnet-prefix helper. The feeder and scanner are
 * disposed through using declarations at the end of each test.
 */
using System.Diagnostics;
using System.Net;
using BelreTo.Feeder.Network;
using SimDevices;

namespace BelreTo.Tests
{
    /// <summary>Feeders answer the scanner's subnet broadcast on the discovery port, as in SearchFeederWindow.</summary>
    public class FeederTests
    {
        /// <summary>
        /// Scan results are filtered by this MAC, so other replies on the network do not upset
        /// Assert.Single.
        /// </summary>
        private const string Mac = "00-1A-2B-3C-4D-5E";

        [Fact]
        public async Task ScanFindsFeederAndSetIpShowsInNextScan()
        {
            using var feeder = new SimFeeder(Mac, "198.51.100.50", 502);
            feeder.Start();
            using var scanner = new FeederIpScanner();

            var f = Assert.Single(await scanner.ScanAsync(), x => x.MAC == Mac);
            Assert.Equal(("198.51.100.50", 502, "255.255.255.0"), (f.IP, f.Port, f.Subnet));
            // The feeder is found, but it is not accessible while its address does not share the
            // adapter's first three octets.
            Assert.False(f.IsAccessible);

            var own = f.Network.IPv4Address.GetAddressBytes();
            string ip = $"{own[0]}.{own[1]}.{own[2]}.20";
            Assert.True(await scanner.SetFeederIpAsync(f.MAC, ip, 503, "255.255.255.0", f.Network));

            var g = Assert.Single(await scanner.ScanAsync(), x => x.MAC == Mac);
            Assert.Equal((ip, 503), (g.IP, g.Port));
            Assert.True(g.IsAccessible);
        }

        [Fact]
        public async Task SetIp_ForUnknownMac_IsFalseWithinBound()
        {
            using var feeder = new SimFeeder(Mac, "198.51.100.50", 502);
            feeder.Start();
            using var scanner = new FeederIpScanner();

            var sw = Stopwatch.StartNew();
            // No feeder answers this MAC, so the call returns false only after waiting, and the
            // wait must fall between 1.4 and 4 seconds.
            Assert.False(await scanner.SetFeederIpAsync("00-00-00-00-00-01", "198.51.100.20", 502, "255.255.255.0", null));
            Assert.InRange(sw.ElapsedMilliseconds, 1400, 4000);
            // The real feeder's address must be left unchanged by the failed request.
            Assert.Equal("198.51.100.50", Assert.Single(await scanner.ScanAsync(), x => x.MAC == Mac).IP);
        }

        [Fact]
        public void AreFirstThreeOctetsEqual_ComparesIPv4Prefix()
        {
            using var scanner = new FeederIpScanner();
            Assert.True(scanner.AreFirstThreeOctetsEqual(IPAddress.Parse("192.168.1.50"), IPAddress.Parse("192.168.1.7")));
            Assert.False(scanner.AreFirstThreeOctetsEqual(IPAddress.Parse("192.168.2.50"), IPAddress.Parse("192.168.1.50")));
            // An IPv6 address does not match the IPv4 loopback.
            Assert.False(scanner.AreFirstThreeOctetsEqual(IPAddress.IPv6Loopback, IPAddress.Loopback));
        }
    }
}
