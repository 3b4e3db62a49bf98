using System.Net;

namespace MPUP2.XamarinForms.Services.NetworkManager
{
    public interface INetworkManager
    {
        /// <summary>
        /// PopupPage sends this as the source address of a single-cast ping.
        /// </summary>
        IPAddress IpAddress { get; }
        WifiModes Mode { get; }
        NetworkStatuses Status { get; set; }

        /// <summary>
        /// Whether the phone's Wi-Fi is switched on.
        /// </summary>
        bool IsWifiEnabled();

        /// <summary>
        /// Whether the phone has an active network.
        /// </summary>
        bool IsWifiConnected();

        void RegisterBluetoothCallback();
        void UnregisterBluetoothCallback();
    }
}
