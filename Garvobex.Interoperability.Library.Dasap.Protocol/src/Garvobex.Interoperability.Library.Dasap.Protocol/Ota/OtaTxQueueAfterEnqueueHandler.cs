/*
 * Callback signature that passes the sending queue, the key name and the enqueued item.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public delegate void OtaTxQueueAfterEnqueueHandler(OtaTxQueue sender, string queueKeyName, OtaQueueItem enqueuedQueueItem);
}
