/*
 * Network link states: none, Wi-Fi or Bluetooth.
 */
namespace MPUP2.XamarinForms.Services.NetworkManager
{
    public enum NetworkStatuses
    {
        NotConnected,
        WifiConnected,
        BluetoothConnected
    }
}
