/*
 * Parameterless callback signature, so handlers get no queue, key or item details.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public delegate void OnOtaTxQueueEnqueueDequeueEvent();
}
