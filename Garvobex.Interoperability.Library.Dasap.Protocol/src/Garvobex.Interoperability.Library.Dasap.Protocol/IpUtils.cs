/*
 * Resolves host names to IP endpoints and keeps one UdpClientServer per local address on a single
 * port. RebindNics first asks NewNicsAvailable whether the addresses DNS returns for this host,
 * plus optionally localhost, differ from those already bound; only then does it disconnect every
 * client, connect a new one per address and fill in subnet masks from a process-wide cache or by
 * scanning the network interfaces. ReleaseNics and FlushData tear down or drain the set, and the
 * array is passed by ref so a rebind replaces the caller's array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class IpUtils
    {
        #region Constructor

        /// <summary>
        /// A private constructor stops instances from being created, leaving only the static
        /// members.
        /// </summary>
        private IpUtils()
        {
        }

        #endregion

        #region Get address

        public static bool GetIpEndPoint(string hostString, int portNumber, out IPEndPoint endPoint)
        {
            bool result = false;
            endPoint = null;

            try
            {
                // Takes the first address in the DNS answer, which may be IPv4 or IPv6 depending
                // on the order the resolver returns.
                IPAddress address = Dns.GetHostEntry(hostString).AddressList[0];
                endPoint = new IPEndPoint(address, portNumber);
                result = true;
            }
            catch (ThreadAbortException ex) {   /// Gateway shutdown only
                throw ex;
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                result = false;
            }

            return result;
        }
        public static IPEndPoint GetIpEndPoint(string hostString, int portNumber)
        {
            // Returns null when resolution fails.
            IPEndPoint ipEndPoint = null;
            IpUtils.GetIpEndPoint(hostString, portNumber, out ipEndPoint);
            return ipEndPoint;
        }

        /// <summary>
        /// Returns the local endpoints of this host at the specified port, optionally including the localhost loopback.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="bindToLocalhost"></param>
        /// <returns></returns>
        public static IPEndPoint[] GetLocalIpEndPoints(int port, bool bindToLocalhost = false)
        {
            if (!bindToLocalhost)
                return GetLocalIpEndPoints(port, Dns.GetHostName());

            return GetLocalIpEndPoints(port, Dns.GetHostName(), "localhost");
        }
        static IPEndPoint[] GetLocalIpEndPoints(int port, params string[] hosts)
        {
            // Addresses from all hosts are merged and Distinct drops any address returned more
            // than once, so each address yields one endpoint at the given port.
            return hosts
                .SelectMany(host => Dns.GetHostEntry(host).AddressList)
                .Distinct()
                .Select(addr => new IPEndPoint(addr, port))
                .ToArray();
        }

        #endregion

        #region Nic handling

        /// <summary>
        /// Determines if the specified nics parameter have all NICs specified as being bound at the specified port.
        /// </summary>
        /// <param name="port"></param>
        /// <param name="udpClientServers">The NICs that are bound</param>
        /// <param name="bindToLocalhost"></param>
        /// <returns><C>True</C> if the system has new NICs available using the specified port that is not in the nics parameter. <C>False</C> otherwise.</returns>
        public static bool NewNicsAvailable(int port, UdpClientServer[] udpClientServers, bool bindToLocalhost)
        {
            // Any change counts, not only additions: with two resolved addresses and one bound
            // client the lengths differ and the result is true, so a removed NIC also triggers a
            // rebind.
            var availableAddresses = GetLocalIpEndPoints(port, bindToLocalhost);
            /// (clientServer.LocalIpEndPoint.Port != port) is not checked in the code since the caller binds to one port, not different under the LifeTime of this instance
            bool result = udpClientServers == null;

            // A null array means nothing is bound yet, so rebinding is always needed.
            if (result)
            {
                return result;
            }

            /// Handle Null pointer as no NIC available.
            if (availableAddresses != null)
            {
                if (availableAddresses.Length != udpClientServers.Length)
                {
                    return true;
                }

                foreach (IPEndPoint endPoint in availableAddresses)
                {
                    bool found = false;

                    foreach (UdpClientServer item in udpClientServers)
                    {
                        // Only the address is compared, not the port, and a client with no local
                        // endpoint never matches.
                        if (item.LocalIpEndPoint != null && item.LocalIpEndPoint.Address.Equals(endPoint.Address))
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        public static void ReleaseNics(ref UdpClientServer[] udpClientServers)
        {
            if (udpClientServers != null)
            {
                foreach (UdpClientServer item in udpClientServers)
                {
                    item.Disconnect();
                }
            }

            // The array is replaced with an empty one rather than null, so a later
            // NewNicsAvailable sees a count mismatch whenever any address exists.
            udpClientServers = new UdpClientServer[0];
        }

        public static bool RebindBroadcastNics(int port, ref UdpClientServer[] udpClientServers, bool bindToLocalhost)
        {
            return RebindNics(port, ref udpClientServers, true, bindToLocalhost);
        }

        public static bool RebindNics(int port, ref UdpClientServer[] udpClientServers, bool bindToLocalhost)
        {
            return RebindNics(port, ref udpClientServers, false, bindToLocalhost);
        }

        static bool RebindNics(int port, ref UdpClientServer[] udpClientServers, bool broadcast, bool bindToLocalhost)
        {
            // Compare addresses and release all nics if IP addresses differ
            if (!NewNicsAvailable(port, udpClientServers, bindToLocalhost))
            {
                return false;
            }
            // Every client is disconnected, including those whose address is still present, and
            // all are recreated below.
            if (udpClientServers != null)
            {
                foreach (UdpClientServer item in udpClientServers)
                {
                    item.Disconnect();
                }
            }

            var availableNics = GetLocalIpEndPoints(port, bindToLocalhost);
            var connectedNics = new List<UdpClientServer>();
            string list = "NIC Rebind to:";
            bool querySubnets = false;

            for (int idx = 0; idx < availableNics.Length; idx++)
            {
                var nicClient = new UdpClientServer();

                // A client that fails to connect is dropped, so the new array can be shorter than
                // the address list and the next rebind check will report a change and try again.
                if (nicClient.Connect(availableNics[idx], broadcast))
                {
                    // A cached mask is reused; one address without a cached mask is enough to
                    // trigger the interface scan below.
                    if (subnetsBuffer.ContainsKey(nicClient.LocalIpEndPoint.Address))
                    {
                        nicClient.SubnetMask = subnetsBuffer[nicClient.LocalIpEndPoint.Address];
                    }
                    else
                    {
                        querySubnets = true;
                    }

                    connectedNics.Add(nicClient);                }
                list += $" {availableNics[idx].ToString()}";
            }

            udpClientServers = connectedNics.ToArray();

            // Query subnet masks and store in buffer
            if (querySubnets)
            {
                try
                {
                    foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                        {
                            foreach (var client in udpClientServers)
                            {
                                // Each unicast address is matched to the client bound on it; the
                                // mask is set on the client each time, but the cache only gains an
                                // entry when the mask is non-null and the address is not yet
                                // stored.
                                if (client.LocalIpEndPoint.Address.Equals(ip.Address))
                                {
                                    client.SubnetMask = ip.IPv4Mask;

                                    // Valid mask?
                                    if (client.SubnetMask == null || subnetsBuffer.ContainsKey(client.LocalIpEndPoint.Address))
                                    {
                                        break;
                                    }

                                    subnetsBuffer.Add(client.LocalIpEndPoint.Address, ip.IPv4Mask);
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed scan leaves some masks unset but the rebind still reports true.
                    ApplicationLog.WriteWarning("Failed to lookup IP Subnet Mask: " + ex.ToString());
                }
            }

            return true;
        }

        /// <summary>
        /// Each client is read until ReceiveFrom returns zero or less, discarding whatever
        /// datagrams are still waiting.
        /// </summary>
        public static void FlushData(UdpClientServer[] udpClientServers)
        {
            if (udpClientServers != null)
            {
                byte[] data;
                IPEndPoint remoteHost;
                foreach (var item in udpClientServers)
                {
                    /// Make sure that all unhandled data is gone before exiting
                    while (item.ReceiveFrom(out data, out remoteHost) > 0)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Address-to-subnet-mask cache, static and therefore shared by every rebind in the
        /// process.
        /// </summary>
        private static Dictionary<IPAddress, IPAddress> subnetsBuffer = new Dictionary<IPAddress, IPAddress>();

        #endregion
    }
}
