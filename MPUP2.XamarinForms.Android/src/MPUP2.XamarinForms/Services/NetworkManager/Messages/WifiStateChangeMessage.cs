/*
 * Immutable message pairing the network manager that sends it with the status it reports.
 */
namespace MPUP2.XamarinForms.Services.NetworkManager.Messages
{
    public class WifiStateChangeMessage
    {
        public WifiStateChangeMessage(INetworkManager sender, NetworkStatuses status)
        {
            Sender = sender;
            Status = status;
        }

        public INetworkManager Sender { get; }

        public NetworkStatuses Status { get; }
    }
}
