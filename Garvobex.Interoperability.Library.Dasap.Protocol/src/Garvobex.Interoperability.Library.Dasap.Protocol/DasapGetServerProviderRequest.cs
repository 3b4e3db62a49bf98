/*
 * A request with no body: its length is 1 and its type is GetServerProviderRequest, and the byte
 * constructor reads only the shared header.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapGetServerProviderRequest : DasapMessageBase
    {
        public DasapGetServerProviderRequest() : base(1, DasapMessageType.GetServerProviderRequest)
        {
        }

        public DasapGetServerProviderRequest(byte[] bytes, ref int index) : base(bytes, ref index)
        {

        }
    }
}
