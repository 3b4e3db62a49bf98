/*
 * A pipe info response: the same layout and fields as the request, written with the
 * PipeInfoResponse type byte; the byte constructor takes the type from the data as given.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapPipeInfoResponseMessage : DasapPipeInfoRequestMessage
    {
        public DasapPipeInfoResponseMessage(ServiceProviderType serviceProviderType, UInt32 gatewayTimeSyncAge, PipeInfo[] pipeInfos) : base(serviceProviderType, gatewayTimeSyncAge, pipeInfos, DasapMessageType.PipeInfoResponse)
        {
        }
        
        public DasapPipeInfoResponseMessage(byte[] bytes, ref int index) : base(bytes, ref index)
        {
        }
    }
}
