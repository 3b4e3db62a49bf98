using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Bi-directional
    /// An ArtIQ module uses this message as a request to a OTA replies the array of numbers using the same Sequence Number provided by the ArtIQ module.
    /// </summary>
    public class OtaGetRegisterRequest : OtaMessageBase
    {
        /// <summary>
        /// With new, this class keeps its own cache, so another message type's fixed length is
        /// never reused here.
        /// </summary>
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            // The extra 4 bytes are the Int32 sequence number that Serialize writes only when it
            // is set.
            if (MessageSequenceNumber != null)
            {
                messageLen = (ushort)(staticLength + 4);
            }
            else
            {
                messageLen = staticLength;
            }
        }

        /// <summary>
        /// DASAP register ID.
        /// </summary>
        public uint RegisterId { get; private set; }

        /// <summary>
        /// Optional message sequence number. Set by master if the message pairs needs to be kept when messages gets mixed up.
        /// </summary>
        public int? MessageSequenceNumber { get; private set; }

        public OtaGetRegisterRequest(uint registerId)
            : base(3, OtaMessageType.OtaGetRegisterRequest)
        {
            RegisterId = registerId;
            MessageSequenceNumber = null;

            SetLength();
        }

        public OtaGetRegisterRequest(uint registerID, int? messageSequenceNumber) :
            base(3, OtaMessageType.OtaGetRegisterRequest)
        {
            RegisterId = registerID;
            MessageSequenceNumber = messageSequenceNumber;

            SetLength();
        }

        public OtaGetRegisterRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // Deserialize registerId
            int startIndex = index;

            RegisterId = ProtocolUtils.StreamToUInt32(otaBytes, ref index);

            // If MessageSequenceNumber is used in message
            if (startIndex + MessageLen - 1 > index)
            {
                // The sequence number is optional on the wire; it is read only when the declared
                // length still covers bytes past the register ID.
                MessageSequenceNumber = ProtocolUtils.StreamToInt32(otaBytes, ref index);
            }
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, RegisterId);

            // If MessageSequenceNumber should be used
            if (MessageSequenceNumber != null)
            {
                // Must agree with SetLength, which adds the same 4 bytes only when a number is
                // present.
                ProtocolUtils.AddToStream(byteList, (int)MessageSequenceNumber);
            }
        }
    }
}
