using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Lantedor.Production.ApplianceDiscovery.Lib;
using Lantedor.Production.ApplianceDiscovery.Lib.Helpers;
using Xunit;

namespace Lantedor.Production.ApplianceDiscovery.Tests
{
    public class PacketTests
    {
        /// <summary>
        /// Assert.Throws demands exactly Exception, not a subclass. Each rejection case therefore
        /// pins both the exception type and its message.
        /// </summary>
        private static string Rejection(byte[] packet)
            => Assert.Throws<Exception>(() => DiscoveryUdp.DisassemblePacket(packet)).Message;

        [Fact]
        public void PacketsRoundTripAndBadOnesAreRejected()
        {
            var packet = DiscoveryUdp.AssemblePacket(Encoding.ASCII.GetBytes("abcde"), 341, 0xBEEF,
                DiscoveryUdp.SharpDiscoveryExtendedProtocolVersion);
            // Big-endian header, payload padded to 4 bytes, then CRC-16/ARC big-endian.
            Assert.Equal("47534454070200020155BEEF" + "6162636465000000" + "1922",
                BitConverter.ToString(packet).Replace("-", ""));

            // Decoding must give back each header field that went into AssemblePacket.
            var decoded = DiscoveryUdp.DisassemblePacket(packet);
            Assert.Equal(341, decoded.Cmd);
            Assert.Equal(0xBEEF, decoded.SeqNum);
            Assert.Equal(DiscoveryUdp.SharpDiscoveryExtendedProtocolVersion, decoded.Version);
            // The payload comes back padded. The five bytes of "abcde" become eight, with three
            // trailing zeros, so callers must trim the padding themselves.
            Assert.Equal(Encoding.ASCII.GetBytes("abcde\0\0\0"), decoded.Payload);

            var badCrc = (byte[])packet.Clone();
            // The CRC is the big-endian trailer, so this flips the low bit of its last byte.
            badCrc[badCrc.Length - 1] ^= 1;
            Assert.Equal("Bad CRC", Rejection(badCrc));

            var badMagic = (byte[])packet.Clone();
            badMagic[0] = (byte)'X';
            Assert.Equal("Bad magic", Rejection(badMagic));

            // AssemblePacket builds a packet with version 0x0700 without complaint. Only
            // DisassemblePacket rejects that version.
            Assert.Equal("Bad version", Rejection(DiscoveryUdp.AssemblePacket(new byte[4], 341, 1, 0x0700)));
            // Four extra bytes make the header's length disagree with the packet size. The
            // expected message shows that this is reported as a length error, not a CRC error.
            Assert.Equal("Bad length", Rejection(packet.Concat(new byte[4]).ToArray()));
            // The expected header in the byte image above is 12 bytes, so 11 bytes cannot hold
            // one.
            Assert.Equal("Header too short", Rejection(new byte[11]));
            // This call leaves out the version argument, so the size check on the 1025-byte
            // payload applies with the default version.
            Assert.Throws<Exception>(() => DiscoveryUdp.AssemblePacket(new byte[1025], 341, 1));
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another. This keeps two Appliance instances from
    /// binding port 2728 at the same time.
    /// </summary>
    [Collection("Appliance")]
    public class DiscovererTests
    {
        private static readonly List<IPAddress> Broadcasts = new List<IPAddress> { Appliance.Broadcast };

        /// <summary>
        /// Sorting by name makes the string independent of the order in which replies arrive.
        /// </summary>
        private static string Found(IEnumerable<DiscoveredNode> nodes)
            => string.Join(" ", nodes.OrderBy(n => n.Name).Select(n => $"{n.Name}@{n.Ip}"));

        [Fact]
        public void SingleDetectionFindsEachApplianceAndItsLockStatus()
        {
            using (var appliance = new Appliance("alpha", "beta"))
            {
                var discoverer = new Discoverer();
                // Without the second argument, no lock query is sent, so LockStatus stays null.
                discoverer.PerfomSingleDetection(Broadcasts);
                Assert.Equal("alpha@10.27.28.2 beta@10.27.28.3", Found(discoverer.DiscoveredNodes));
                Assert.All(discoverer.DiscoveredNodes, n => Assert.Null(n.LockStatus));

                // A caller still reading the last list is not disturbed by the next detection.
                var reading = discoverer.DiscoveredNodes.GetEnumerator();
                Assert.True(reading.MoveNext());
                discoverer.PerfomSingleDetection(Broadcasts, true);
                // A List enumerator throws once its list is modified. This second MoveNext passes
                // only because the detection installs a new list rather than changing the old one.
                Assert.True(reading.MoveNext());
                Assert.Equal("alpha@10.27.28.2 beta@10.27.28.3", Found(discoverer.DiscoveredNodes));
                Assert.All(discoverer.DiscoveredNodes, n => Assert.Equal("unlocked", n.LockStatus));

                // Replies now carry the query's sequence number plus one, and the discoverer drops
                // every one of them.
                appliance.SeqNumShift = 1;
                discoverer.PerfomSingleDetection(Broadcasts);
                Assert.Empty(discoverer.DiscoveredNodes);
            }
        }

        [Fact]
        public void SendCommandReturnsEachReply()
        {
            using (new Appliance("alpha", "beta"))
            {
                var replies = Discoverer.SendCommand(341, Appliance.Broadcast, "hello", 500);
                // Replies are keyed by sender address, and their payloads keep the zero padding,
                // hence TrimEnd.
                Assert.Equal("10.27.28.2=alpha 10.27.28.3=beta", string.Join(" ", replies
                    .OrderBy(r => r.Key.ToString())
                    .Select(r => $"{r.Key}={Encoding.ASCII.GetString(r.Value).TrimEnd('\0')}")));
            }
        }

        [Fact]
        public void BackgroundDiscoveryCyclesUntilStopped()
        {
            using (new Appliance("alpha", "beta"))
            {
                var discoverer = new Discoverer();
                var cycles = 0;
                var found = new ManualResetEventSlim();
                discoverer.OperationCycled += (sender, e) =>
                {
                    // The handler runs on the discoverer's thread while the test thread reads
                    // cycles, so the count is incremented atomically.
                    Interlocked.Increment(ref cycles);
                    if (Found(discoverer.DiscoveredNodes) == "alpha@10.27.28.2 beta@10.27.28.3")
                        found.Set();
                };
                discoverer.StartDiscoverer();
                Assert.True(found.Wait(10000));
                discoverer.StopDiscoverer();

                var stoppedAt = cycles;
                Thread.Sleep(1500);
                // A cycle runs at least once per 1.5 seconds while discovery is on, so an
                // unchanged count after stopping shows the loop has ended.
                Assert.Equal(stoppedAt, cycles);

                // A cycle that fails still waits the interval before the next one.
                discoverer.IntervalMs = 2000;
                // The earlier handler is still subscribed and runs before this throwing one, so
                // found is still set on a successful cycle.
                discoverer.OperationCycled += (sender, e) => throw new InvalidOperationException();
                found.Reset();
                discoverer.StartDiscoverer();
                Assert.True(found.Wait(10000));
                stoppedAt = cycles;
                Thread.Sleep(1500);
                // The 1.5-second sleep is shorter than the 2000 ms interval. No new cycle may
                // start in it, even though the last cycle ended in an exception.
                Assert.Equal(stoppedAt, cycles);
                discoverer.StopDiscoverer();
            }
        }
    }

    public class NetworkHelpersTests
    {
        [Fact]
        public void BroadcastAddressComesFromAddressAndMask()
        {
            Assert.Equal(IPAddress.Parse("192.0.2.255"),
                NetworkHelpers.GetBroadcastAddress(IPAddress.Parse("192.0.2.77"), IPAddress.Parse("255.255.255.0")));
            // An IPv4 address paired with an IPv6 mask is rejected.
            Assert.Throws<ArgumentException>(() =>
                NetworkHelpers.GetBroadcastAddress(IPAddress.Parse("192.0.2.77"), IPAddress.IPv6Any));
        }

        [Fact]
        public void MacAddressComesFromArp()
        {
            // An address with an ARP entry yields its MAC in dashed form. One without an entry
            // yields all zeros rather than an error.
            Assert.Equal("02-00-00-00-00-09", NetworkHelpers.GetMacAddress(IPAddress.Parse("10.27.28.9")));
            Assert.Equal("00-00-00-00-00-00", NetworkHelpers.GetMacAddress(IPAddress.Parse("10.27.28.8")));
        }
    }
}
