using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Bi-directional
    /// OTA uses this message as a response to a ArtIQ module after a received OtaPutRegisterRequest. Establishes an acknowledged connection for the communication so that the sender knows the message has been sent successfully. This message is optional to be used depending on application.
    /// </summary>
    public class OtaPutRegisterResponse : OtaMessageBase
    {
        /// <summary>
        /// Per-type cache of the fixed-part length, separate from the base field and from other
        /// message types.
        /// </summary>
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            // The optional sequence number adds 4 bytes to the fixed length.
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
        /// Describes the execution status of the command
        /// </summary>
        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        /// <summary>
        /// The register which got updated.
        /// </summary>
        public uint RegisterId { get; set; }

        /// <summary>
        /// Optional message sequence number. Set by master if the message pairs needs to be kept when messages gets mixed up.
        /// </summary>
        public int? MessageSequenceNumber { get; private set; }

        public OtaPutRegisterResponse(uint registerID, OtaExecutionStatusType executionStatus) :
            base(4, OtaMessageType.OtaPutRegisterResponse)
        {
            RegisterId = registerID;
            ExecutionStatus = executionStatus;

            // Runs last because the length depends on MessageSequenceNumber, which stays null in
            // this overload.
            SetLength();
        }

        public OtaPutRegisterResponse(uint registerID, OtaExecutionStatusType executionStatus, int? messageSequenceNumber) :
            base(4, OtaMessageType.OtaPutRegisterResponse)
        {
            RegisterId = registerID;
            ExecutionStatus = executionStatus;
            MessageSequenceNumber = messageSequenceNumber;

            SetLength();
        }

        /// <summary>
        /// The sequence number is read only if the declared length reaches past the bytes consumed
        /// so far. Otherwise it stays null.
        /// </summary>
        public OtaPutRegisterResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // Deserialize registerId
            int startIndex = index;

            RegisterId = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            // The status is one byte on the wire. An enum cast does not validate, so unknown
            // values are kept as they are.
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);

            // If MessageSequenceNumber is used in message
            if (startIndex + MessageLen - 1 > index)
            {
                MessageSequenceNumber = ProtocolUtils.StreamToInt32(otaBytes, ref index);
            }
        }

        /// <summary>
        /// Order must match the deserializing constructor: header, RegisterId, one status byte,
        /// then the optional sequence number.
        /// </summary>
        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, RegisterId);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);

            // If MessageSequenceNumber should be used
            if (MessageSequenceNumber != null)
            {
                ProtocolUtils.AddToStream(byteList, (int)MessageSequenceNumber);
            }
        }
    }
}
