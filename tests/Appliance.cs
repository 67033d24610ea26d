/*
 * Plays the appliances for the tests, inside the test network namespace that tests/run.sh makes:
 * listens on 0.0.0.0:2728 and answers each query once from each of its addresses, first to last,
 * with that address's name (name:unlocked for the lock query 342) under the query's cmd, sequence
 * number and version.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lantedor.Production.ApplianceDiscovery.Lib;
using Lantedor.Production.ApplianceDiscovery.Lib.Helpers;
using Xunit;

namespace Lantedor.Production.ApplianceDiscovery.Tests
{
    [CollectionDefinition("Appliance")]
    public class ApplianceCollection
    {
    }

    public sealed class Appliance : IDisposable
    {
        public static readonly IPAddress Broadcast = IPAddress.Parse("10.27.28.255");
        public static readonly IPAddress First = IPAddress.Parse("10.27.28.2");
        public static readonly IPAddress Second = IPAddress.Parse("10.27.28.3");

        private readonly UdpClient m_listener;
        private readonly Thread m_thread;
        private volatile bool m_run = true;

        public ConcurrentDictionary<IPAddress, string> Names { get; } = new ConcurrentDictionary<IPAddress, string>();

        public int SeqNumShift { get; set; }

        public Appliance(string firstName, string secondName)
        {
            // Discovery broadcasts: refuse to run anywhere but in the test namespace.
            Assert.Equal(new[] { Broadcast }, NetworkHelpers.GetAllHostBroadcastAddresses());
            Names[First] = firstName;
            Names[Second] = secondName;
            m_listener = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryUdp.SharpDiscoveryToolUdpPort));
            m_listener.Client.ReceiveTimeout = 100;
            m_thread = new Thread(Answer) { IsBackground = true };
            m_thread.Start();
        }

        public void Dispose()
        {
            m_run = false;
            m_thread.Join();
            m_listener.Close();
        }

        private void Answer()
        {
            while (m_run)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] query;
                try
                {
                    query = m_listener.Receive(ref from);
                }
                catch (SocketException)
                {
                    continue;
                }
                var packet = DiscoveryUdp.DisassemblePacket(query);
                foreach (var address in new[] { First, Second })
                {
                    var text = packet.Cmd == 342 ? Names[address] + ":unlocked" : Names[address];
                    var reply = DiscoveryUdp.AssemblePacket(Encoding.ASCII.GetBytes(text), packet.Cmd,
                        (ushort)(packet.SeqNum + SeqNumShift), packet.Version);
                    using (var socket = new UdpClient(new IPEndPoint(address, 0)))
                        socket.Send(reply, reply.Length, from);
                }
            }
        }
    }
}
