// Stand-in for the Android host: java.net network interfaces, answered from this machine's interfaces.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Java.Util;

namespace Java.Net
{
    public class NetworkInterface : Java.Lang.Object
    {
        private readonly System.Net.NetworkInformation.NetworkInterface _Interface;

        private NetworkInterface(System.Net.NetworkInformation.NetworkInterface networkInterface)
        {
            _Interface = networkInterface;
        }

        public static IEnumeration NetworkInterfaces => new Enumeration(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(i => new NetworkInterface(i)));

        public string Name => _Interface.Name;

        public IList<InterfaceAddress> InterfaceAddresses
        {
            get
            {
                var loopback = _Interface.NetworkInterfaceType == NetworkInterfaceType.Loopback;
                return _Interface.GetIPProperties().UnicastAddresses
                    .Select(a => new InterfaceAddress(new InetAddress(a.Address), BroadcastOf(a, loopback)))
                    .ToList();
            }
        }

        private static InetAddress BroadcastOf(UnicastIPAddressInformation address, bool loopback)
        {
            if (loopback || address.Address.AddressFamily != AddressFamily.InterNetwork || address.IPv4Mask == null)
                return null;

            var ip = address.Address.GetAddressBytes();
            var mask = address.IPv4Mask.GetAddressBytes();
            for (var i = 0; i < ip.Length; i++)
            {
                ip[i] = (byte)(ip[i] | ~mask[i]);
            }
            return new InetAddress(new IPAddress(ip));
        }

        private class Enumeration : Java.Lang.Object, IEnumeration
        {
            private readonly Queue<NetworkInterface> _Items;

            public Enumeration(IEnumerable<NetworkInterface> items)
            {
                _Items = new Queue<NetworkInterface>(items);
            }

            public bool HasMoreElements => _Items.Count > 0;

            public Java.Lang.Object NextElement()
            {
                // Past the end this throws InvalidOperationException, where Java throws
                // NoSuchElementException.
                return _Items.Dequeue();
            }
        }
    }

    public class InterfaceAddress : Java.Lang.Object
    {
        internal InterfaceAddress(InetAddress address, InetAddress broadcast)
        {
            Address = address;
            Broadcast = broadcast;
        }

        public InetAddress Address { get; }

        public InetAddress Broadcast { get; }
    }

    public class InetAddress : Java.Lang.Object
    {
        private readonly IPAddress _Address;

        internal InetAddress(IPAddress address)
        {
            _Address = address;
        }

        /// <summary>
        /// IPv6 addresses come out in .NET's compressed form here (::1), while Java writes all
        /// eight groups (0:0:0:0:0:0:0:1).
        /// </summary>
        public string HostAddress => _Address.ToString();

        // Java's form: host name, a slash, the address (no host name was looked up).
        public override string ToString()
        {
            return "/" + HostAddress;
        }
    }
}
