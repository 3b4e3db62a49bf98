/*
 * Declares the queue operations the sender uses. Each pipe is identified by a sender CmId, a
 * receiver CmId and a creation time. The operations list queue items and pipes, store a message
 * under a sequence number, fetch messages between two sequence numbers, clean up a pipe against a
 * receiver's sequence number, and report when contact with a server is gained or lost.
 */
using System;
using System.Collections.Generic;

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
        DateTime LastQueueChangedTime { get; }
        PipeInfo[] GetTxQueuePipes();
        void UpdateTxQueueMetaData(ulong fromCmId, ulong toCmId, uint snSink, DateTime queueCreateTime, DateTime lastChangedByOriginator, params KeyValuePair<string, string>[] extendedParameters);
        /// <summary>
        /// Besides the bool result, the out values give the fetched messages, how many remain, and
        /// the sequence number of the first message fetched.
        /// </summary>
        bool GetOtaMessagesFromTxQueue(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime, Sn txSnSink, Sn txSnTop, out OtaMessageBase[] messages, out int totalNumberOfMessagesLeft, out uint messagesStartTxSn);
        int CleanupTxQueue(ulong fromOtaCmId, ulong toOtaCmId, uint rxQSnSink, DateTime queueCreateTime);
        void ReportGotContactWithServer(ulong serverCmId);
        void ReportLostContactWithServer(ulong serverCmId);
    }
}
