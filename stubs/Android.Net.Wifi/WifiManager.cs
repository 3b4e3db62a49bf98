// Stand-in for the Android host: Wi-Fi, answered from this machine's interfaces.
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.Net.Wifi
{
    public class WifiManager : Java.Lang.Object
    {
        internal WifiManager()
        {
        }

        // Wi-Fi is on when a wlan interface is up.
        public bool IsWifiEnabled => NetworkInterface.GetAllNetworkInterfaces().Any(i => i.Name.StartsWith("wlan") && i.OperationalStatus == OperationalStatus.Up);

        public MulticastLock CreateMulticastLock(string tag)
        {
            return new MulticastLock();
        }

        // The machine's interfaces always receive multicast; the lock has nothing to hold.
        public class MulticastLock : Java.Lang.Object
        {
            internal MulticastLock()
            {
            }

            public void Acquire()
            {
            }

            public void Release()
            {
            }
        }
    }
}
