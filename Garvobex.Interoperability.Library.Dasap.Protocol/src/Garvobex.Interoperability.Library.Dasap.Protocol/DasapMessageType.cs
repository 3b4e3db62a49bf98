/*
 * Assigns each DASAP message its one-byte type code; each request and its response take
 * consecutive codes.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Type byte of a DASAP message.
    /// </summary>
    public enum DasapMessageType : byte
    {
        Undefined = 0x00,
        PingBroadcastMessage = 0x01,
        PipeInfoRequest = 0x02,
        PipeInfoResponse = 0x03,
        GetServerProviderRequest = 0x04,
        GetServerProviderResponse = 0x05,
        GetReceiveQueueSequenceNumberRequest = 0x06,
        GetReceiveQueueSequenceNumberResponse = 0x07,
        PutOtaMessageDataRequest = 0x08,
        PutOtaMessageDataResponse = 0x09,
        GetCmIdRequest = 0x0A,
        GetCmIdResponse = 0x0B,
        /// <summary>
        /// Sent instead of an answer by a unit that is in a session with another unit.
        /// </summary>
        DasapOccupiedResponse = 0x0C
    }
}
