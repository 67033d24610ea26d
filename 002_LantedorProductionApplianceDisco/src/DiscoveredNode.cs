/*
 * Plain data record for one discovered host: IP address, lock status, MAC address and name.
 */
using System.Net;

namespace Lantedor.Production.ApplianceDiscovery.Lib
{
    public class DiscoveredNode
    {
        public IPAddress Ip { get; set; }

        public string LockStatus { get; set; }

        public string MacAddress { get; set; }

        public string Name { get; set; }
    }
}
