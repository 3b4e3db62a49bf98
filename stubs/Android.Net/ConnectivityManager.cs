// Stand-in for the Android host: connectivity, answered from this machine's interfaces.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.Net
{
    public enum TransportType
    {
        Wifi = 1,
        Bluetooth = 2,
        Ethernet = 3
    }

    public class Uri : Java.Lang.Object
    {
        private readonly string _Text;

        private Uri(string text)
        {
            _Text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return _Text;
        }
    }

    public class Network : Java.Lang.Object
    {
        internal Network(string interfaceName)
        {
            InterfaceName = interfaceName;
        }

        internal string InterfaceName { get; }
    }

    public class NetworkCapabilities : Java.Lang.Object
    {
        private readonly TransportType _Transport;

        internal NetworkCapabilities(TransportType transport)
        {
            _Transport = transport;
        }

        /// <summary>
        /// Each network here has a single transport, read from its interface name, while Android's
        /// capabilities can list several.
        /// </summary>
        public bool HasTransport(TransportType transportType)
        {
            return _Transport == transportType;
        }
    }

    public class NetworkRequest : Java.Lang.Object
    {
        private NetworkRequest(TransportType transport)
        {
            Transport = transport;
        }

        internal TransportType Transport { get; }

        public class Builder : Java.Lang.Object
        {
            private TransportType _Transport;

            public Builder AddTransportType(TransportType transportType)
            {
                // A later call replaces the transport here, where Android's builder adds each one
                // to the request.
                _Transport = transportType;
                return this;
            }

            public NetworkRequest Build()
            {
                return new NetworkRequest(_Transport);
            }
        }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        private readonly Dictionary<NetworkCallback, NetworkRequest> _Callbacks = new Dictionary<NetworkCallback, NetworkRequest>();

        internal ConnectivityManager()
        {
        }

        // The first interface that is up and not the loopback.
        public Network ActiveNetwork
        {
            get
            {
                var active = NetworkInterface.GetAllNetworkInterfaces()
                    .FirstOrDefault(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                return active == null ? null : new Network(active.Name);
            }
        }

        // The transport is read from the interface's name, as Android names them (wlan*, bt-pan*).
        public NetworkCapabilities GetNetworkCapabilities(Network network)
        {
            return network == null ? null : new NetworkCapabilities(TransportOf(network.InterfaceName));
        }

        public void RegisterNetworkCallback(NetworkRequest request, NetworkCallback networkCallback)
        {
            lock (_Callbacks)
            {
                // Registering the same callback again silently replaces its request here, while
                // Android throws IllegalArgumentException for a callback already registered; nor
                // is any network already up reported, as Android does through OnAvailable.
                _Callbacks[networkCallback] = request;
            }
        }

        public void UnregisterNetworkCallback(NetworkCallback networkCallback)
        {
            if (networkCallback == null)
                throw new Java.Lang.NullPointerException("networkCallback");

            lock (_Callbacks)
            {
                if (!_Callbacks.Remove(networkCallback))
                    throw new Java.Lang.IllegalArgumentException("NetworkCallback was not registered");
            }
        }

        // The host lost this network: the callbacks registered for its transport hear it on the host's (connectivity) thread.
        internal void Lost(Network network)
        {
            List<NetworkCallback> callbacks;
            lock (_Callbacks)
            {
                callbacks = _Callbacks.Where(c => c.Value.Transport == TransportOf(network.InterfaceName)).Select(c => c.Key).ToList();
            }

            foreach (var callback in callbacks)
            {
                callback.OnLost(network);
            }
        }

        private static TransportType TransportOf(string interfaceName)
        {
            if (interfaceName.StartsWith("wlan"))
                return TransportType.Wifi;
            if (interfaceName.StartsWith("bt-pan"))
                return TransportType.Bluetooth;
            return TransportType.Ethernet;
        }

        public class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnLost(Network network)
            {
            }
        }
    }
}
