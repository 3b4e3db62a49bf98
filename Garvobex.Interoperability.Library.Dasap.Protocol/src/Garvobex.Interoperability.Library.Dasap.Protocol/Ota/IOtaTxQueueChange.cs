namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Raises events when the transmit queues change.
    /// </summary>
    public interface IOtaTxQueueChange
    {
    }
}
