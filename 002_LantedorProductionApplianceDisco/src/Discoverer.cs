using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Lantedor.Production.ApplianceDiscovery.Lib.Helpers;

namespace Lantedor.Production.ApplianceDiscovery.Lib
{
    // SandBoxComputer object gets built when the remote machine respond on the discovery query.
    //==============
    public class Discoverer
    {
        // >> Private 
        //============
        private int m_intervalMs;
        private volatile bool m_run;
        private List<DiscoveredNode> m_discoveredNodes;
        private Thread m_thread;

        // ctor
        //===============
        public Discoverer()
        {
            DiscoveredNodes = new List<DiscoveredNode>();
        }

        // Public Methods
        //==================

        // Property
        // Discovery protocol version (default to 0x0701)
        //====================
        public ushort DiscoProtocolVersion
        {
            get { return m_discoProtocolVersion; }
            set { m_discoProtocolVersion = value; }
        }

        // Property
        // Timeout in Ms (default to 500)
        //====================
        public ushort TimeoutMs { get; set; } = 500;

        // Property
        // Time in milliseconds to cycle the discovery service.
        //====================
        public int IntervalMs
        {
            get
            {
                lock (_sync)
                    return m_intervalMs;
            }

            set
            {
                lock (_sync)
                    m_intervalMs = value;
            }
        }

        // Property
        // SandBoxComputer object discovered
        //===========
        public List<DiscoveredNode> DiscoveredNodes
        {
            get
            {
                lock (_sync)
                    return m_discoveredNodes;
            }

            set
            {
                lock (_sync)
                    m_discoveredNodes = value;
            }
        }

        // Property
        // Query the lock status of the device and populate the LockStatus property
        //===========
        public bool WithLockInfo { get; set; }

        // Event
        //=========
        public event EventHandler OperationCycled;

        protected virtual void OnOperationCycle(EventArgs e)
            => OperationCycled?.Invoke(this, e);

        // Static methods
        //==================

        // SandBoxComputer Discovery with the default protocol version.
        public static Dictionary<IPAddress, byte[]> SendCommand(ushort opcode, IPAddress remoteIp, string payload,
            ushort timeout)
            => SendCmd(opcode, remoteIp, payload, timeout, DiscoveryUdp.SharpDiscoveryToolDefaultVersion);

        // SandBoxComputer Discovery with a given protocol version.
        public static Dictionary<IPAddress, byte[]> SendCommand(ushort opcode, IPAddress remoteIp, string payload,
            ushort timeout, ushort version)
            => SendCmd(opcode, remoteIp, payload, timeout, version);

        // PerfomSingleDetection
        // Perform a single discovery operation (don't use a thread)
        //=================
        public void PerfomSingleDetection(List<IPAddress> broadcastAddresses, bool withLock = false)
        {
            if (m_run)
                throw new Exception("Wait for the end of the current detection, (or background automated discovery might be started?)");
            DiscoveryOperation(broadcastAddresses, TimeoutMs, m_discoProtocolVersion, withLock);
        }

        // StartDiscoverer
        // Start the automated discovery service operations
        //=================
        public void StartDiscoverer()
        {
            m_run = true;

            if (m_thread == null)
            {
                m_thread = new Thread(DiscoveryOperations)
                {
                    Name = "GSDT DISCOVERER",
                    IsBackground = true
                };
                m_thread.Start();
            }
        }

        // StopDiscoverer
        // Stop the discovery service from running (Can take up to TimeoutMs)
        //=================
        public void StopDiscoverer()
        {
            m_run = false;

            if (m_thread != null)
            {
                // Bye bye!
                m_thread.Join(5000); // should be long enough for a few discovery cycle...
                m_thread = null;
            }
        }

        //==============
        // Private 
        //==============

        // Discovery
        // this is centric function to perform a discovery
        //===============
        private static IEnumerable<DiscoveredNode> Discovery(IPAddress remoteIp, ushort timeout, ushort version, bool withLock = false)
        {
            var detection = withLock
                ? SendCmd(342, remoteIp, "Lantedor Sharp Discovery Tool V2",
                    timeout, version)
                : SendCmd(341, remoteIp, "Lantedor Sharp Discovery Tool V2", timeout,
                    version);

            var results = new List<DiscoveredNode>();
            if (detection == null)
                return results;

            foreach (var pair in detection)
            {
                var macAddr = NetworkHelpers.GetMacAddress(pair.Key);
                if (string.IsNullOrEmpty(macAddr))
                    continue;                
                //HACK: do a ping...since the computer might not yet be in the arp cache?!
                if (String.Equals(macAddr, "00-00-00-00-00-00", StringComparison.OrdinalIgnoreCase) && NetworkHelpers.IsHostReachable(pair.Key.ToString(), 100))
                {
                    macAddr = NetworkHelpers.GetMacAddress(pair.Key);
                }
                
                var splitMessage = Encoding.Default.GetString(pair.Value).Trim('\0').Split(new [] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                if (splitMessage.Length == 0)
                    continue;
                if (withLock)
                {
                    if (splitMessage.Length == 2)
                    {
                        results.Add(new DiscoveredNode()
                        {
                            Ip = pair.Key, 
                            Name = splitMessage[0], 
                            LockStatus = splitMessage[1],
                            MacAddress = macAddr,
                        });
                    }
                    else
                    {
                        results.Add(new DiscoveredNode()
                        {
                            Ip = pair.Key,
                            Name = splitMessage[0],
                            MacAddress = macAddr,
                        });
                    }
                }
                else
                {
                    //this code add a SBC to the discovered list
                    results.Add(new DiscoveredNode()
                    {
                        Ip = pair.Key, 
                        Name = splitMessage[0],
                        MacAddress = macAddr,
                    });
                }
            }
            return results;
        }

        // SendCmd
        // Local static function to send command and return list of reply in IpPayload.
        //===================
        private static Dictionary<IPAddress, byte[]> SendCmd(ushort opcode, IPAddress remoteIp, string payload,
            ushort timeout, ushort version)
        {
            using (var discoverUdp = new DiscoveryUdp(timeout))
            {
                //Prepare discovery packet.
                var seqNum = discoverUdp.GetNextSeqNum();
                var bytes = DiscoveryUdp.AssemblePacket(Encoding.ASCII.GetBytes(payload), opcode, seqNum, version);
                
                //Send it...
                try
                {
                    discoverUdp.UdpSendCommand(remoteIp, bytes);
                }
                catch
                {
                    return null;
                }

                //Wait for answer.
                try
                {
                    return discoverUdp.UdpReceiveAllReplies(remoteIp, opcode, seqNum, version);
                }
                catch
                {
                    return null;
                }
            }
        }

        // DiscoveryOperation
        // Discover sandbox computers (this is the actual operation, not the service).
        //===================
        private void DiscoveryOperation(IEnumerable<IPAddress> broadcastAddresses, ushort timeout, ushort version, bool withLock = false)
        {           
            var nodes = new List<DiscoveredNode>();
            foreach (var address in broadcastAddresses)
            {
                nodes.AddRange(Discovery(address, timeout, version, withLock));
            }
            DiscoveredNodes = nodes;
            OnOperationCycle(EventArgs.Empty);
        }

        // DiscoveryOperations
        // Using the specified sleep time interval, the method will call DiscoveryOperation continusly.
        // this method is called by the discoverThread and runs until the discoverer is stopped.
        // We just want to make sure that all possible broadcast address for all the host hardware are scan.
        //===================
        private void DiscoveryOperations()
        {
            while (m_run)
            {
                try
                {
                    DiscoveryOperation(NetworkHelpers.GetAllHostBroadcastAddresses(), TimeoutMs, m_discoProtocolVersion, WithLockInfo);
                }
                catch
                    // ReSharper disable once EmptyGeneralCatchClause
                {
                    // A failed cycle is tried again after the interval
                }
                Thread.Sleep(IntervalMs);
            }
        }
        private static readonly object _sync = new object();
        private ushort m_discoProtocolVersion = DiscoveryUdp.SharpDiscoveryToolDefaultVersion;
    }
}
