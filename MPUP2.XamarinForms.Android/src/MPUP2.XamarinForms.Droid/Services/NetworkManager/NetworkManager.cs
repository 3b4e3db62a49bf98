/*
 * Tracks whether the device is connected, and its IP address, over Wi‑Fi or over a Bluetooth
 * network depending on Settings.Instance.EnableBluetooth, and publishes every re-evaluation as a
 * WifiStateChangeMessage. CheckConnectionState does this work. A timer triggers it every 10 s, and
 * Wi‑Fi broadcast intents caught by the nested receiver trigger it 2 s after they arrive. Those
 * checks rewrite IpAddress and Status for callers to read, while Mode queries access-point state
 * on demand. A separate network callback, registered and unregistered by callers, shows a toast
 * when a Bluetooth network is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Java.Lang;
using Java.Net;
using Java.Util;
using Microsoft.Extensions.DependencyInjection;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms.Localization;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.MessagingService;
using MPUP2.XamarinForms.Services.NetworkManager;
using MPUP2.XamarinForms.Services.NetworkManager.Messages;
using NLog;
using StringComparison = System.StringComparison;

namespace MPUP2.XamarinForms.Droid.Services.NetworkManager
{
    public class NetworkManager : INetworkManager
    {
        /// <summary>
        /// Gives the interface time to get its address after a broadcast before the IP is read
        /// again.
        /// </summary>
        private const int _ReadIpDelayFromWifiStateChange = 2000; //ms
        private const int _PeriodicWifiStateCheckInterval = 10000; //ms


        public IPAddress IpAddress { get; private set; }

        /// <summary>
        /// Looks up the non-public isWifiApEnabled method by reflection and invokes it; if no such
        /// method is declared, the mode is Station.
        /// </summary>
        public WifiModes Mode
        {
            get
            {
                var adHocStatus = false;
                var methods = _WifiManager.Class.GetDeclaredMethods();

                foreach (var i in methods)
                    if (i.Name.Equals("isWifiApEnabled"))
                        adHocStatus = (bool)i.Invoke(_WifiManager);

                return adHocStatus ? WifiModes.Adhoc : WifiModes.Station;
            }
        }

        public NetworkStatuses Status { get; set; }

        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();
        private readonly IMessageService _Messenger;
        private readonly Context _Context;
        private readonly WifiManager _WifiManager;
        private readonly ConnectivityManager _ConnectivityManager;
        private readonly NetworkStatusUpdateReceiver _NetworkStatusUpdateReceiver;
        private readonly System.Threading.Timer _ConnectionStateTimer;
        private readonly WifiManager.MulticastLock _MulticastLock;

        private NetworkRequest _NetworkRequest;
        private BluetoothCallback _BluetoothCallback;

        public NetworkManager(Context context)
        {
            _Messenger = App.ServiceProvider.GetService<IMessageService>();
            _Context = context;
            _WifiManager = (WifiManager)_Context.GetSystemService(Context.WifiService);
            _ConnectivityManager = (ConnectivityManager)_Context.GetSystemService(Context.ConnectivityService);
            _NetworkStatusUpdateReceiver = new NetworkStatusUpdateReceiver();
            // Both filters feed the same receiver, so each Wi‑Fi state broadcast or network state
            // broadcast schedules one delayed check.
            _Context.RegisterReceiver(_NetworkStatusUpdateReceiver, new IntentFilter("android.net.wifi.WIFI_STATE_CHANGED"));
            _Context.RegisterReceiver(_NetworkStatusUpdateReceiver, new IntentFilter("android.net.wifi.STATE_CHANGE"));
            _NetworkStatusUpdateReceiver.NetworkStatusChanged += NetworkStatusUpdateReceiver_NetworkStatusChanged;

            // Held so that Android doesn't filter out multicast packets arriving over Wi‑Fi; it is
            // released only in the finalizer.
            _MulticastLock = _WifiManager.CreateMulticastLock(Constants.MulticastLock);
            _MulticastLock.Acquire();

            // The first check runs after 10 s, then every 10 s on a thread-pool thread.
            _ConnectionStateTimer = new System.Threading.Timer(CheckConnectionState, null, _PeriodicWifiStateCheckInterval, _PeriodicWifiStateCheckInterval);

            // Only the IP is read here; Status keeps its default until the first check.
            IpAddress = GetIPAddress();
        }

        ~NetworkManager()
        {
            // Runs on the finalizer thread when the object is collected: it releases the lock,
            // unregisters the receiver through the application context and disposes the timer.
            _MulticastLock.Release();

            Application.Context.UnregisterReceiver(_NetworkStatusUpdateReceiver);

            _ConnectionStateTimer.Dispose();
        }

        /// <inheritdoc />
        public bool IsWifiEnabled()
        {
            return _WifiManager.IsWifiEnabled;
        }

        /// <inheritdoc />
        public bool IsWifiConnected()
        {
            // Null capabilities, as when there is no active network, count as not connected.
            var capabilities = _ConnectivityManager.GetNetworkCapabilities(_ConnectivityManager.ActiveNetwork);
            return capabilities != null && capabilities.HasTransport(TransportType.Wifi);
        }

        /// <summary>
        /// Registers a callback that notifies the user when the bluetooth network is lost
        /// </summary>
        public void RegisterBluetoothCallback()
        {
            // Repeated calls register the callback only once.
            if (_BluetoothCallback != null)
                return;

            _NetworkRequest = new NetworkRequest.Builder()
                .AddTransportType(TransportType.Bluetooth)
                .Build();

            _BluetoothCallback = new BluetoothCallback();

            _ConnectivityManager.RegisterNetworkCallback(_NetworkRequest, _BluetoothCallback);
        }

        public void UnregisterBluetoothCallback()
        {
            // Android throws when the callback is null or was never registered; those cases just
            // clear the field, so a second call ends the same way. Other errors are logged and
            // rethrown.
            try
            {
                _ConnectivityManager.UnregisterNetworkCallback(_BluetoothCallback);
                _BluetoothCallback = null;
            }
            catch (NullPointerException)
            {
                _BluetoothCallback = null;
            }
            catch (IllegalArgumentException)
            {
                _BluetoothCallback = null;
            }
            catch (System.Exception e)
            {
                _Logger.Log(LogLevel.Error, e);
                throw;
            }
        }

        /// <summary>
        /// The Bluetooth setting decides which transport counts: with EnableBluetooth on and the
        /// active network on Wi‑Fi, Status becomes NotConnected. A message is published on every
        /// check, whether or not anything changed.
        /// </summary>
        private void CheckConnectionState(object state = null)
        {
            IpAddress = GetIPAddress();
            var nc = _ConnectivityManager.GetNetworkCapabilities(_ConnectivityManager.ActiveNetwork);

            if (Settings.Instance.EnableBluetooth)
            {
                if (nc != null && nc.HasTransport(TransportType.Bluetooth))
                    Status = NetworkStatuses.BluetoothConnected;
                else
                    Status = NetworkStatuses.NotConnected;
            }
            else
            {
                if (nc != null && nc.HasTransport(TransportType.Wifi))
                    Status = NetworkStatuses.WifiConnected;
                else
                    Status = NetworkStatuses.NotConnected;
            }

            _Messenger.Publish(this, new WifiStateChangeMessage(this, Status));
        }


        [BroadcastReceiver]
        private class NetworkStatusUpdateReceiver : BroadcastReceiver
        {
            public override void OnReceive(Context context, Intent intent)
            {
                // The intent's content is ignored; every broadcast just raises the event.
                NetworkStatusChanged?.Invoke(this, EventArgs.Empty);
            }

            public event EventHandler NetworkStatusChanged;

        }

        /// <summary>
        ///     Returns the current IP address of the device
        /// </summary>
        private IPAddress GetIPAddress()
        {
            if (Settings.Instance.EnableBluetooth)
            {
                // In Bluetooth mode, takes the second address (index 1) of the first interface
                // whose name contains "bt-pan". With fewer than two addresses the loop stops and
                // None is returned.
                foreach (var iface in Collections.List(NetworkInterface.NetworkInterfaces))
                {
                    if (iface is not NetworkInterface @interface)
                        continue;

                    if (@interface.Name.IndexOf("bt-pan", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var ifaceAddresses = @interface.InterfaceAddresses;

                        if (ifaceAddresses == null || ifaceAddresses.Count <= 1)
                            break;

                        // TrimStart drops the slash that precedes the address literal in Java's
                        // host/address text form.
                        return IPAddress.Parse(ifaceAddresses[1].Address.ToString().TrimStart('/'));
                    }
                }
            }
            else
            {
                foreach (var iface in Collections.List(NetworkInterface.NetworkInterfaces))
                {
                    if (iface is not NetworkInterface @interface)
                        continue;

                    // In Wi‑Fi mode, returns the first address that has a broadcast address, which
                    // in Java means an IPv4 one, on an interface whose name contains "wlan0".
                    if (@interface.Name.IndexOf("wlan0", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (var ifaceAddress in @interface.InterfaceAddresses)
                        {
                            if (ifaceAddress.Broadcast == null)
                                continue;

                            return IPAddress.Parse(ifaceAddress.Address.HostAddress);
                        }
                    }
                }

                _Logger.Info("Could not find any network interface");
            }

            // Reached when no matching interface or address is found.
            return IPAddress.None;
        }

        /// <summary>
        /// async void because it is an event handler; ConfigureAwait(false) lets the check run on a
        /// thread-pool thread after the delay.
        /// </summary>
        private async void NetworkStatusUpdateReceiver_NetworkStatusChanged(object sender, EventArgs e)
        {
            await Task.Delay(_ReadIpDelayFromWifiStateChange).ConfigureAwait(false);
            CheckConnectionState();
        }

        private class BluetoothCallback : ConnectivityManager.NetworkCallback
        {
            /// <summary>
            /// Only shows a short toast; Status isn't changed here and waits for the next check.
            /// </summary>
            public override void OnLost(Network network)
            {
                var toastProvider = App.ServiceProvider.GetService<IToastProvider>();
                toastProvider.ShortToast(AppResources.BluetoothLostMessage);
            }
        }
    }
}
