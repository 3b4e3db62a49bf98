/*
 * Callback signature that passes the sending OtaTxQueue and a queue key name.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public delegate void OtaTxQueueAfterDequeueHandler(OtaTxQueue sender, string queueKeyName);
}
