// Stand-in for two vibration feeders powered on beside the program: each answers search and set-IP on the feeders'
// discovery port until this console is stopped (Ctrl+C). The program does not start it.
using SimDevices;

using var first = new SimFeeder("00-1A-2B-3C-4D-01", "192.168.1.101", 502);
using var second = new SimFeeder("00-1A-2B-3C-4D-02", "192.168.1.102", 502);
foreach (var feeder in new[] { first, second })
{
    feeder.Start();
    Console.WriteLine($"供料器 {feeder.MAC} {feeder.IP}:{feeder.Port}");
}
Console.WriteLine("Ctrl+C 停止");
await Task.Delay(Timeout.Infinite);
