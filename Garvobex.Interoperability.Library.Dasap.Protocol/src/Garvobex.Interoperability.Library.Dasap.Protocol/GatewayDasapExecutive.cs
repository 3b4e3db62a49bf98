using System.Net;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Executive fixed to the gateway role. Both constructors hand PipeInfo.GWCmid and
    /// ServiceProviderType.Gateway to DasapExecutiveBase, so the caller can choose neither the
    /// identity nor the role. The second constructor only adds the local endpoints used on the LAN;
    /// the first leaves the choice of endpoint to the base.
    /// </summary>
    public class GatewayDasapExecutive : DasapExecutiveBase
    {
        /// <summary>
        /// 
        /// </summary>
        /// <param name="otaTransmitHandler">The Ota transmit handler.</param>
        /// <param name="otaReceiveHandler">The Ota traffic handler.</param>
        /// <param name="getCmIdProvider"></param>
        /// <param name="configuration"></param>
        public GatewayDasapExecutive(IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IGetCmIdProvider getCmIdProvider, IDasapConfiguration configuration)
            : base(PipeInfo.GWCmid, ServiceProviderType.Gateway, otaTransmitHandler, otaReceiveHandler, getCmIdProvider, configuration)
        {
        }

        /// <summary>
        /// Creates a new instance of the GatewayDasapExecutive class with specific local endpoints.
        /// </summary>
        /// <param name="otaTransmitHandler">The Ota transmit handler.</param>
        /// <param name="otaReceiveHandler">The Ota traffic handler.</param>
        /// <param name="getCmIdProvider"></param>
        /// <param name="localIpEndPoints">The local endpoints to use for communication on the LAN.</param>
        /// <param name="configuration"></param>
        public GatewayDasapExecutive(IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IGetCmIdProvider getCmIdProvider, IPEndPoint[] localIpEndPoints, IDasapConfiguration configuration)
            : base(PipeInfo.GWCmid, ServiceProviderType.Gateway, otaTransmitHandler, otaReceiveHandler, getCmIdProvider, localIpEndPoints, configuration)
        {
        }
    }
}
