/*
 * Wi-Fi modes: station (joins an access point) or ad hoc.
 */
namespace MPUP2.XamarinForms.Services.NetworkManager
{
    public enum WifiModes
    {
        Station,
        Adhoc
    }
}
