using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Lantedor.Production.ApplianceDiscovery.Lib
{
    //==================
    // Discovery packet payload.
    //==================
    public class DiscoveryPacket
    {
        public ushort Cmd { get; set; }

        public ushort SeqNum { get; set; }

        public ushort Version { get; set; }

        public byte[] Payload { get; set; }
    }

    // Discovery tool UDP protocol base class.
    //================
    public class DiscoveryUdp : IDisposable
    {
        public static ushort[] SharpDiscoveryAcceptableVersions =
        {
            SharpDiscoveryToolDefaultVersion,
            SharpDiscoveryExtendedProtocolVersion
        };

        public const ushort LenghtLimit = 1024;
        public const ushort SharpDiscoveryExtendedProtocolVersion = 0x0702;
        public const ushort SharpDiscoveryToolDefaultVersion = 0x0701;
        public const int SharpDiscoveryToolUdpPort = 2728;

        //============
        // Private
        //============
        private readonly UdpClient m_udpClient;
        private ushort m_nextSeqNum;

        // Constructor
        //============
        public DiscoveryUdp()
        {
            m_udpClient = new UdpClient();
            m_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 500);
            m_udpClient.EnableBroadcast = true;
            m_nextSeqNum = (ushort)new Random().Next(65535); // pick a random seq number
        }

        // Constructor with timeout.
        public DiscoveryUdp(ushort timeout)
        {
            if (timeout < 500)
                timeout = 500;
            m_udpClient = new UdpClient();
            m_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
            m_udpClient.EnableBroadcast = true;
            m_nextSeqNum = (ushort)new Random().Next(65535); // pick a random seq number
        }

        // IDisposable impl
        //============
        public void Dispose()
        {
            m_udpClient?.Close();
        }

        // Public methods
        //==============

        // AssemblePacket
        // Sharp Discovery protocol header : |(G,S,D,T), 4bytes|(version),2bytes | (Data length),2bytes | (cmd),2bytes | (sequencenum) ,2bytes|(Body),Var| (CRC),2bytes|.
        // Static method, default protocol version
        //==============
        public static byte[] AssemblePacket(byte[] payloadBytes, ushort cmd, ushort seqNum)
        {
            return AssyPkt(payloadBytes, cmd, seqNum, SharpDiscoveryToolDefaultVersion);
        }

        public static byte[] AssemblePacket(byte[] payloadBytes, ushort cmd, ushort seqNum, ushort version)
        {
            return AssyPkt(payloadBytes, cmd, seqNum, version);
        }

        // DisassemblePacket
        // Static method
        //===============                
        public static DiscoveryPacket DisassemblePacket(byte[] packetBytes)
        {
            return DisassyPkt(packetBytes);
        }

        // GetNextSeqNum
        //===============
        public ushort GetNextSeqNum()
        {
            lock (this)
                return m_nextSeqNum++;
        }

        // UdpReceiveAllReplies
        // Receive and filter received packet according to specified values.
        //================ 
        // Instance method, default protocol version
        //================ 
        public Dictionary<IPAddress, byte[]> UdpReceiveAllReplies(IPAddress ipAddr, ushort expectCmd,
            ushort expectSeqNum)
        {
            return ReceiveAllReplies(ipAddr, expectCmd, expectSeqNum, SharpDiscoveryToolDefaultVersion);
        }

        public Dictionary<IPAddress, byte[]> UdpReceiveAllReplies(IPAddress ipAddr, ushort expectCmd,
            ushort expectSeqNum, ushort version)
        {
            return ReceiveAllReplies(ipAddr, expectCmd, expectSeqNum, version);
        }

        // UdpSendCommand
        //================ 
        public void UdpSendCommand(IPAddress ipAddr, byte[] cmdPkt)
        {
            var endPoint = new IPEndPoint(ipAddr, SharpDiscoveryToolUdpPort);
            m_udpClient.Send(cmdPkt, cmdPkt.Length, endPoint);
        }

        //==============
        // Private stuff
        //==============

        // AssyPkt
        // Sharp Discovery protocol header : |(G,S,D,T), 4bytes|(version),2bytes | (Data length),2bytes | (cmd),2bytes | (sequencenum) ,2bytes|(Body),Var| (CRC),2bytes|.
        // Static
        //=================
        private static byte[] AssyPkt(byte[] payloadBytes, ushort cmd, ushort seqNum, ushort version)
        {
            // Control checks
            if (payloadBytes.Length > LenghtLimit)
                throw new Exception("Message payload is too long!");

            // Build header
            var header = ComputeHeader(payloadBytes.Length, cmd, seqNum, version);

            // Reserve for data + 2 bytes for CRC
            var fullLength = header.Length + PaddedLength(payloadBytes.Length);
            var uCmdPkt = new byte[fullLength + Crc16.Size];

            // Copy header and body
            Array.Copy(header, 0, uCmdPkt, 0, header.Length);
            Array.Copy(payloadBytes, 0, uCmdPkt, header.Length, payloadBytes.Length);

            // Compute and add CRC
            var crc16 = new Crc16();
            var crcBytes = crc16.ComputeChecksumBytes(uCmdPkt, fullLength);

            //little Endian, netx value 15 is put first and then ff causing the CRC to be -15...need to inverse the coding.
            uCmdPkt[fullLength] = crcBytes[1];
            uCmdPkt[fullLength + 1] = crcBytes[0];

            return uCmdPkt;
        }

        // CheckCrc
        //=============
        private static void CheckCrc(byte[] packetBytes)
        {
            var dataLength = packetBytes.Length - Crc16.Size;

            // Compute CRC and compare to received
            var crc16 = new Crc16();
            var crcBytes = crc16.ComputeChecksumBytes(packetBytes, dataLength);
            if (crcBytes[0] != packetBytes[dataLength + 1] || crcBytes[1] != packetBytes[dataLength])
                throw new Exception("Bad CRC");
        }

        // CheckHeader
        //==============
        // Validate packet.
        private static void CheckHeader(byte[] packetBytes, out ushort cmd, out ushort seqnum, out ushort version)
        {
            // Check packet size
            if (packetBytes.Length < 12)
                throw new Exception("Header too short");
            if (packetBytes.Length > LenghtLimit)
                throw new Exception("Header too long");

            version = Htons(BitConverter.ToUInt16(packetBytes, 4));
            var dataL = Htons(BitConverter.ToUInt16(packetBytes, 6));
            cmd = Htons(BitConverter.ToUInt16(packetBytes, 8));
            seqnum = Htons(BitConverter.ToUInt16(packetBytes, 10));

            // Check magic
            if (packetBytes[0] != 0x47 || packetBytes[1] != 0x53 || packetBytes[2] != 0x44 || packetBytes[3] != 0x54)
                throw new Exception("Bad magic");

            // Check version
            if (!SharpDiscoveryAcceptableVersions.Contains(version))
                throw new Exception("Bad version");

            // Check datalen + 2 bytes for CRC
            if (packetBytes.Length != (12 + dataL * 4) + Crc16.Size)
                throw new Exception("Bad length");
        }

        // ComputeHeader
        // Compute header from payload.
        //================
        private static byte[] ComputeHeader(int payloadLength, ushort cmd, ushort seqNum, ushort version)
        {
            var header = new byte[12];
            var length = (ushort)(PaddedLength(payloadLength) / 4);

            //we are in BIG ENDIAN. 'G','S','D','T'
            header[0] = 0x47; //(byte)'G'
            header[1] = 0x53; //(byte)'S'
            header[2] = 0x44; //(byte)'D'
            header[3] = 0x54; //(byte)'T'


            header[4] = BitConverter.GetBytes(version)[1];
            header[5] = BitConverter.GetBytes(version)[0];
            header[6] = BitConverter.GetBytes(length)[1];
            header[7] = BitConverter.GetBytes(length)[0];
            header[8] = BitConverter.GetBytes(cmd)[1];
            header[9] = BitConverter.GetBytes(cmd)[0];
            header[10] = BitConverter.GetBytes(seqNum)[1];
            header[11] = BitConverter.GetBytes(seqNum)[0];           
            
            return header;
        }

        // DisassyPkt
        //============
        // Disassemble packet.
        private static DiscoveryPacket DisassyPkt(byte[] packetBytes)
        {
            // Control checks and get values
            ushort cmd;
            ushort seqNum;
            ushort version;
            CheckHeader(packetBytes, out cmd, out seqNum, out version);
            CheckCrc(packetBytes);

            // Extract payload
            var cmdPayloadPkt = new byte[packetBytes.Length - 14];
            Array.Copy(packetBytes, 12, cmdPayloadPkt, 0, cmdPayloadPkt.Length);

            return new DiscoveryPacket { Cmd = cmd, SeqNum = seqNum, Version = version, Payload = cmdPayloadPkt };
        }

        // Htons
        // This is the conversion of the host/network code snippet in "C".
        //============
        private static ushort Htons(ushort x)
        {
            var byte1 = x & 0xff;
            var byte2 = x >> 8;
            return (ushort)((byte1 << 8) | byte2);
        }

        // PaddedLength
        // Compute lenght to use based on payload size.
        //================
        private static int PaddedLength(int payloadLength)
        {
            var rest = payloadLength % 4;
            if (rest != 0)
                rest = 4 - rest; // we will just add 0
            return payloadLength + rest;
        }

        // ReceiveAllReplies
        // Private instance function to process network receive and gather all datagrams.
        //===================
        private Dictionary<IPAddress, byte[]> ReceiveAllReplies(IPAddress ipAddr, ushort expectCmd,
            ushort expectSeqNum, ushort version)
        {
            var receiveEndPoint = new IPEndPoint(ipAddr, SharpDiscoveryToolUdpPort);
            var results = new Dictionary<IPAddress, byte[]>();
            var start = DateTime.Now;
            while (((DateTime.Now - start).TotalMilliseconds) < 1000d)
            {
                byte[] receive;
                try
                {
                    receive = m_udpClient.Receive(ref receiveEndPoint);
                }
                catch 
                {
                    continue;
                }
                // Disassemble packet
                DiscoveryPacket udpPkt;
                try
                {
                    udpPkt = DisassemblePacket(receive);
                }
                catch 
                {
                    continue;
                }
                if (udpPkt.Version != version)
                    continue;
                if (udpPkt.Cmd != expectCmd || udpPkt.SeqNum != expectSeqNum) 
                    continue;
                results[receiveEndPoint.Address] = udpPkt.Payload;
            }
            return results;
        }
    }
}
