using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Devices;
using NativeMiniserverFinder;
using Xunit;

namespace Tests
{
    public class FinderTests
    {
        /// <summary>
        /// A static constructor runs once, before the first test, so the Controller binds its
        /// loopback ports only once for the whole class.
        /// </summary>
        static FinderTests()
        {
            Environment.SetEnvironmentVariable("SSDP_MULTICAST_IP", "127.0.0.1");
            Environment.SetEnvironmentVariable("UDP_BROADCAST_IP", "127.0.0.1");
            Controller.Start(new[] { "Kitchen", "Garage" });
        }

        static readonly string[] Expected = { "Kitchen at 127.0.0.1", "Garage at 127.0.0.1", "Kitchen at 127.0.0.1:80", "Garage at 127.0.0.1:80" };

        static Func<bool> FoundAll(List<string> found) => () => Array.TrueForAll(Expected, Wait.Snapshot(found).Contains);

        [Fact]
        public void FindsBothWaysStopsAndFindsAgain()
        {
            var finder = new MSFinder();
            var found = new List<string>();
            finder.startFinder((name, ip) => { lock (found) found.Add(name + " at " + ip); });
            Assert.True(Wait.Until(FoundAll(found)), string.Join(", ", Wait.Snapshot(found)));

            bool? stopped = null;
            finder.stopFinder(finished => stopped = finished);
            // Passes only if the stop callback ran with true before stopFinder returned; otherwise
            // stopped is still null.
            Assert.True(stopped);

            Thread.Sleep(500);
            int count = Wait.Snapshot(found).Count;
            var again = new List<string>();
            finder.startFinder((name, ip) => { lock (again) again.Add(name + " at " + ip); });
            Assert.True(Wait.Until(FoundAll(again)), string.Join(", ", Wait.Snapshot(again)));
            // After the half-second pause, the first list must stop growing while the new search
            // fills the second one.
            Assert.Equal(count, Wait.Snapshot(found).Count);
            finder.stopFinder(finished => { });
            Thread.Sleep(500);
        }

        [Fact]
        public void TakenListenPortLogsError()
        {
            UdpClient blocker = null;
            // Retries while the bind throws SocketException, since the port may still be held; ??=
            // keeps the first client that binds.
            Wait.Until(() => { try { blocker ??= new UdpClient(new IPEndPoint(IPAddress.Any, 7071)); } catch (SocketException) { } return blocker != null; });
            using (blocker)
            {
                var finder = new MSFinder();
                var log = new List<string>();
                finder.setLogCallback(msg => { lock (log) log.Add(msg); });
                finder.startFinder((name, ip) => { });
                Assert.True(Wait.Until(() => Wait.Snapshot(log).Exists(m => m.StartsWith("NativeMiniserverFinder: Error, couldn't find Miniservers! "))));
                finder.stopFinder(finished => { });
            }
        }
    }
}
