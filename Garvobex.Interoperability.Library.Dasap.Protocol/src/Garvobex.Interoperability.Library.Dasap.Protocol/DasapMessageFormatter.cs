/*
 * Turns bytes into typed messages and back. The single-message Deserialize peeks at the type byte,
 * lets the matching subclass constructor read from the index, and returns the index after the
 * message; the array form calls it repeatedly. Serialize lets each message append its own bytes.
 */
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapMessageFormatter
    {
        /// <summary>
        /// Deserializes a DasapMessageBase from buffer, starting at startIndex.
        /// </summary>
        public static int Deserialize(byte[] bytes, int startIndex, out DasapMessageBase dasapMessage)
        {
            int index = startIndex;
            dasapMessage = null;

            DasapMessageType type = DasapMessageBase.GetMessageType(bytes, startIndex);

            try
            {
                switch (type)
                {
                    case DasapMessageType.PingBroadcastMessage:
                        dasapMessage = new DasapPingBroadcastMessage(bytes, ref index);
                        break;
                    case DasapMessageType.PipeInfoRequest:
                        dasapMessage = new DasapPipeInfoRequestMessage(bytes, ref index);
                        break;
                    case DasapMessageType.PipeInfoResponse:
                        dasapMessage = new DasapPipeInfoResponseMessage(bytes, ref index);
                        break;
                    case DasapMessageType.GetServerProviderRequest:
                        dasapMessage = new DasapGetServerProviderRequest(bytes, ref index);
                        break;
                    case DasapMessageType.GetServerProviderResponse:
                        dasapMessage = new DasapGetServerProviderResponse(bytes, ref index);
                        break;
                    case DasapMessageType.GetReceiveQueueSequenceNumberRequest:
                        dasapMessage = new DasapGetReceiveQueueSequenceNumberRequest(bytes, ref index);
                        break;
                    case DasapMessageType.GetReceiveQueueSequenceNumberResponse:
                        dasapMessage = new DasapGetReceiveQueueSequenceNumberResponse(bytes, ref index);
                        break;
                    case DasapMessageType.PutOtaMessageDataRequest:
                        dasapMessage = new DasapPutOtaMessageDataRequest(bytes, ref index);
                        break;
                    case DasapMessageType.PutOtaMessageDataResponse:
                        dasapMessage = new DasapPutOtaMessageDataResponse(bytes, ref index);
                        break;
                    case DasapMessageType.GetCmIdRequest:
                        dasapMessage = new DasapGetCmIdRequest(bytes, ref index);
                        break;
                    case DasapMessageType.GetCmIdResponse:
                        dasapMessage = new DasapGetCmIdResponse(bytes, ref index);
                        break;
                    case DasapMessageType.DasapOccupiedResponse:
                        dasapMessage = new DasapOccupiedResponse(bytes, ref index);
                        break;
                    case DasapMessageType.Undefined:
                        ApplicationLog.WriteError("Tried to deserialize DASAP message of type Undefined(0)!");
                        break;
                    default:
                        ApplicationLog.WriteError("Tried to deserialize a DASAP message with an invalid message type! type = " + ((byte)type).ToString());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                ApplicationLog.WriteError("Failed to deserialize a DASAP message of type = " + ((byte)type).ToString(), ex);
                dasapMessage = null;
                // Resets the index so a partly read message doesn't leave the caller positioned in
                // the middle of it.
                index = startIndex;
            }

            return index;
        }

        public static int Deserialize(byte[] bytes, out DasapMessageBase dasapMessage)
        {
            return Deserialize(bytes, 0, out dasapMessage); ;
        }

        /// <summary>
        /// Reads messages back to back until the buffer ends or one fails to parse. Messages parsed
        /// before a failure are kept and the later bytes are dropped, so two valid messages
        /// followed by a byte with an unknown type give a two-element array. An empty buffer gives
        /// an empty array.
        /// </summary>
        public static void Deserialize(byte[] bytes, out DasapMessageBase[] dasapMessages)
        {
            List<DasapMessageBase> messages = new List<DasapMessageBase>();

            int startIndex = 0;
            while (startIndex < bytes.Length)
            {
                int startIndexBefore = startIndex;
                DasapMessageBase dasapMessage;
                startIndex = Deserialize(bytes, startIndex, out dasapMessage);
                // Stops when the index makes no progress, which also keeps the loop from spinning
                // on the same offset.
                if(startIndex == startIndexBefore)
                {
                    break;
                }
                messages.Add(dasapMessage);
            }
            dasapMessages = messages.ToArray();
        }

        /// <summary>
        /// Serializes DasapMessabeBase into buffer.
        /// </summary>
        public static byte[] Serialize(DasapMessageBase dasapMessage)
        {
            List<byte> ret = new List<byte>();
            dasapMessage.Serialize(ret);
            return ret.ToArray();
        }

        /// <summary>
        /// Serializes an array of DasapMessageBase into buffer.
        /// </summary>
        public static byte[] Serialize(DasapMessageBase[] dasapMessages)
        {
            List<byte> ret = new List<byte>();

            foreach(DasapMessageBase dasapMessage in dasapMessages)
            {
                dasapMessage.Serialize(ret);
            }
            return ret.ToArray();
        }
    }
}
