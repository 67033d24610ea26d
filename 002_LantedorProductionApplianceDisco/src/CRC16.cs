/*
 * Computes a 16-bit table-driven CRC over a byte range. The constructor fills a 256-entry table
 * once. Each byte is then folded in by indexing that table with the low byte of the running
 * checksum XOR the data byte. The checksum starts at 0 and gets no final XOR.
 */
using System;
using System.Collections.Generic;

namespace Lantedor.Production.ApplianceDiscovery.Lib
{
    class Crc16
    {
        private const ushort Polynomial = 0xA001;
        private readonly ushort[] m_table = new ushort[256];

        public static short Size
        {
            get { return 2; }
        }

        public Crc16()
        {
            for (ushort additive = 0; additive < m_table.Length; ++additive)
            {
                ushort checksum = 0;
                var thebytes = additive;
                for (byte i = 0; i < 8; ++i)
                {
                    // Reflected, low-bit-first step: when the low bits differ, the value is
                    // shifted right and XORed with the polynomial.
                    if (((checksum ^ thebytes) & 0x01) != 0)
                        checksum = (ushort) ((checksum >> 1) ^ Polynomial);
                    else
                        checksum >>= 1;


                    thebytes >>= 1;
                }
                m_table[additive] = checksum;
            }
        }

        public byte[] ComputeChecksumBytes(byte[] bytes, int length)
        {
            return BitConverter.GetBytes(ComputeChecksum(bytes, length));
        }

        private ushort ComputeChecksum(IList<byte> bytes, int length)
        {
            ushort checksum = 0;
            // A length beyond the list returns 0 rather than throwing.
            if (length > bytes.Count)
                return 0;
            for (var i = 0; i < length; ++i)
            {
                var index = (byte)(checksum ^ bytes[i]);                
                checksum = (ushort)((checksum >> 8) ^ m_table[index]);
            }
            return checksum;
        }
    }
}
