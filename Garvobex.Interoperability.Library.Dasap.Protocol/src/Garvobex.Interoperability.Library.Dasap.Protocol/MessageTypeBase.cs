/*
 * Gives eight DasapMessageType members upper-case aliases with the same numeric values, so casting
 * a value between the two enums keeps its meaning. A member added to DasapMessageType has no alias
 * here until one is declared.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// DASAP message type codes, equal to <see cref="DasapMessageType"/>.
    /// </summary>
    public enum MessageTypeBase : byte
    {
        GET_SERVER_PROVIDER_RESPONSE = DasapMessageType.GetServerProviderResponse,
        GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_REQUEST = DasapMessageType.GetReceiveQueueSequenceNumberRequest,
        GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_RESPONSE = DasapMessageType.GetReceiveQueueSequenceNumberResponse,
        PUT_OTA_MESSAGE_DATA_REQUEST = DasapMessageType.PutOtaMessageDataRequest,
        PUT_OTA_MESSAGE_DATA_RESPONSE = DasapMessageType.PutOtaMessageDataResponse,
        OCCUPIED_RESPONSE = DasapMessageType.DasapOccupiedResponse,
        GET_CM_ID_REQUEST = DasapMessageType.GetCmIdRequest,
        GET_CM_ID_RESPONSE = DasapMessageType.GetCmIdResponse
    }
}
