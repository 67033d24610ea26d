using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Lantedor.Production.ApplianceDiscovery.Lib.Helpers
{
    public class NetworkHelpers
    {
        /// <summary>
        ///     Get the broadcast address of each local ethernet adapter.
        /// </summary>
        /// <returns></returns>
        public static List<IPAddress> GetAllHostBroadcastAddresses()
        {
            var results = new List<IPAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
            {
                foreach (
                    var ua in nic.GetIPProperties().UnicastAddresses.Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    // Compute the broadcast address
                    if (ua.IPv4Mask != null)
                    {
                        results.Add(GetBroadcastAddress(ua.Address, ua.IPv4Mask));
                        break;
                    }
                }
            }
            return results;
        }
        
        /// <summary>
        ///     Get the ip for all the local ethernet adapters.
        /// </summary>
        /// <returns></returns>
        public static HashSet<IPAddress> GetAllHostIpAddresses()
        {
            var results = new HashSet<IPAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.NetworkInterfaceType == NetworkInterfaceType.Ethernet && i.OperationalStatus == OperationalStatus.Up))
            {
                foreach (var ua in nic.GetIPProperties().UnicastAddresses.Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork))
                {
                    results.Add(ua.Address);
                    break;
                }
            }
            return results;
        }

        /// <summary>
        ///     Compute broadcast adrress from ipadress and subnet mask
        /// </summary>
        /// <param name="ip">IP</param>
        /// <param name="mask">Subnet mask of the NIC</param>
        /// <returns></returns>
        public static IPAddress GetBroadcastAddress(IPAddress ip, IPAddress mask)
        {
            var ipBytes = ip.GetAddressBytes();
            var maskBytes = mask.GetAddressBytes();
            if (ipBytes.Length != maskBytes.Length)
                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
            var broadcastBytes = new byte[ipBytes.Length];
            for (var i = 0; i < broadcastBytes.Length; i++)
                broadcastBytes[i] = (byte)((ipBytes[i] & maskBytes[i]) | (maskBytes[i] ^ 255));
            return new IPAddress(broadcastBytes);
        }

        /// <summary>
        /// Get the Path where the assembly resides.
        /// </summary>
        /// <returns>Returns the Path where the assembly resides.</returns>
        public static string GetExecutingAssemblyPath()
        {
            var uri = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
            var path = Path.GetDirectoryName(uri.LocalPath);

            if (string.IsNullOrEmpty(path))
                throw new Exception("GetExecutingAssemblyPath: Cannot retrieve executing assembly root path.");

            return path.Replace("file:\\", "");
        }

        /// <summary>
        /// Hacky way to get physical address from IP address.
        /// </summary>
        /// <param name="ip">IP address for the host.</param>
        /// <returns>String formated as Mac Address</returns>
        public static string GetMacAddress(IPAddress ip)
        {
            string output;
            using (var pProcess = new Process())
            {

                pProcess.StartInfo.FileName = "arp.exe";
                pProcess.StartInfo.Arguments = "-a " + ip;

                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.Start();
                output = pProcess.StandardOutput.ReadToEnd();
                pProcess.WaitForExit();
            }

            var regex = new Regex(ip + @" +(?<mac>[0-9a-fA-F-]+) +dynamic ");
            if (!regex.Match(output).Success)
                return "00-00-00-00-00-00";
            return regex.Match(output).Result("${mac}").ToUpperInvariant();
        }

        /// <summary>
        /// One quick ping to see if the host is reachable.
        /// </summary>
        /// <param name="hostName">Name or ip of the host to ping.</param>
        /// <param name="delayMs">Delay to wait for the response</param>
        /// <returns>True if it can ping the host under the dela specified.</returns>
        public static Boolean IsHostReachable(string hostName, int delayMs)
        {
            using (var pingSender = new Ping())
            {
                var reply = pingSender.Send(hostName, delayMs);
                return (reply != null && reply.Status == IPStatus.Success);
            }
        }
    }
}
