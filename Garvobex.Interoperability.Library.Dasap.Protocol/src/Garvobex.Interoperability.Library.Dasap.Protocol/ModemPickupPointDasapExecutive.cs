/*
 * Executive for the pickup point. It passes its arguments to DasapExecutiveBase with the role
 * fixed to ModemPickupPoint and exposes two static, writable port numbers shared process-wide.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// This class is used as an Executive object in DasapMain
    /// </summary>
    public class ModemPickupPointDasapExecutive : DasapExecutiveBase
    {
        public ModemPickupPointDasapExecutive(ulong cmId, IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IDasapConfiguration configuration)
                    : base(cmId, ServiceProviderType.ModemPickupPoint, otaTransmitHandler, otaReceiveHandler, configuration)
        {
        }

        public static int DasapClientRxPort = 4096;
        public static int DasapServerRxPort = 4097;

    }
}
