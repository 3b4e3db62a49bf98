using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// The transmit side of the OTA queues, used by the DASAP executive.
    /// </summary>
    public interface IOtaTransmitHandler
    {
        OtaQueueInfo[] GetTxQueueItems();
        PipeInfo GetTxQueuePipe(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime);
        void ResetTxQueueMessages(ulong fromCmId, ulong toCmId, DateTime creationTime);
        void ResetOtherTxQueueMessages(ulong fromCmId, ulong toCmId);
        void SetMessage(ulong fromCmId, ulong toCmId, DateTime creationTime, uint sequenceNumber, OtaMessageBase otaMessage);
        void Reset();
    }
}
