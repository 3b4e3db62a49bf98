using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// The receive side of the OTA queues, used by the DASAP executive.
    /// </summary>
    public interface IOtaReceiveHandler
    {
        /// <summary>
        /// A pipe is identified by its from and to OtaCmIds plus creationTime, and otaMessageSn
        /// orders messages within it.
        /// </summary>
        bool ReportReceivingOtaMessage(ulong fromCmId, ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime, uint otaMessageSn, OtaMessageBase otaMessage);
        PipeInfo[] GetRxQueuePipes();
        RxQueueCmSequenceNumberType[] GetOtaRxQueueSequenceNumbers();
    }
}
