/*
 * Declares platform actions that open the hotspot, Wi-Fi and Bluetooth settings.
 */
namespace MPUP2.XamarinForms.Helpers
{
    public interface ISettingsNavigationHelper
    {
        void NavigateToHotspotSettings();
        void NavigateToWifiSetting();
        void NavigateToBluetoothSettings();
    }
}
