/*
 * Response carrying a register ID, an execution status and raw register bytes, optionally followed
 * by a four-byte message sequence number. The sequence number is stored as the last four bytes of
 * _registerData. It moves into _messageSequenceNumber only when a caller invokes
 * GetMessageSequenceNumber with the size of the register value. From then on RegisterData hides
 * those four bytes and Serialize writes the number separately, so the produced bytes match.
 * SetLength must run after the data and sequence number are in place.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Bi-directional protocol.
    /// Master uses this protocol to respond back to the requester once a get_register_request is received. This includes the provided sequence number as well as register array.
    /// </summary>
    public class OtaGetRegisterResponse : OtaMessageBase
    {
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            // Before GetMessageSequenceNumber has run, the appended sequence bytes are already
            // counted inside RegisterData.Length, so the first branch only applies once the number
            // has been extracted.
            if (_messageSequenceNumber != null)
            {
                messageLen = (ushort)(staticLength + RegisterData.Length + 4);
            }
            else
            {
                messageLen = (ushort)(staticLength + RegisterData.Length);
            }
        }

        /// <summary>
        /// The execution status, either success or error code.
        /// </summary>
        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        public byte[] RegisterData
        {
            get
            {
                // Returns a shortened copy once the sequence number is known. Otherwise it returns
                // the backing array itself, so writes through the indexer change the stored data.
                if (_messageSequenceNumber != null)
                {
                    var newRegisterData = new byte[_registerData.Length - 4];
                    Array.Copy(_registerData, 0, newRegisterData, 0, newRegisterData.Length);
                    return newRegisterData;
                }

                return _registerData;
            }

            private set
            {
                _registerData = value;
            }
        }

        public uint RegisterId { get; private set; }

        private byte[] _registerData;
        private int? _messageSequenceNumber = null;

        public int? GetMessageSequenceNumber(Type RegisterDataDataType)
        {
            var sizeOfRegisterData = OtaMessageFormatter.GetSizeOfType(RegisterDataDataType);
            return GetMessageSequenceNumber(sizeOfRegisterData);
        }

        /// <summary>
        /// Example: a 4-byte register value plus a sequence number gives 8 stored bytes. A call
        /// with 4 finds 8 - 4 = 4 and reads bytes 4 to 7. Later calls see only 4 bytes, skip the
        /// read and return the cached value.
        /// </summary>
        public int? GetMessageSequenceNumber(int byteSizeOfRegisterData)
        {
            if (RegisterData.Length - byteSizeOfRegisterData >= 4)
            {
                _messageSequenceNumber = BitConverter.ToInt32(RegisterData, byteSizeOfRegisterData);
            }

            return _messageSequenceNumber;
        }

        /// <summary>
        /// Appends the number to the data but leaves _messageSequenceNumber null.
        /// </summary>
        private void SetMessageSequenceNumber(int value)
        {
            var newRegisterData = new byte[_registerData.Length + 4];   // Extend to contain the extra bytes for message sequence number

            Array.Copy(_registerData, 0, newRegisterData, 0, _registerData.Length);                                // Copy old register data to the newly created, with the space for message sequence number
            Array.Copy(BitConverter.GetBytes(value), 0, newRegisterData, _registerData.Length, 4);     // Copy message sequence number to last of new register data
            _registerData = newRegisterData;
        }

        /// <summary>
        /// The base length of 0 is overwritten by SetLength, which throws if registerData is null
        /// because it reads its Length.
        /// </summary>
        public OtaGetRegisterResponse(uint registerID, OtaExecutionStatusType executionStatus, byte[] registerData)
            : base(0, OtaMessageType.OtaGetRegisterResponse)
        {
            RegisterId = registerID;
            RegisterData = registerData;
            ExecutionStatus = executionStatus;

            SetLength();
        }

        public OtaGetRegisterResponse(uint registerID, OtaExecutionStatusType executionStatus, byte[] registerData, int messageSequenceNumber)
            : base(0, OtaMessageType.OtaGetRegisterResponse)
        {
            RegisterId = registerID;
            RegisterData = registerData;
            ExecutionStatus = executionStatus;
            // Must follow the RegisterData assignment, since it extends that array, and precede
            // SetLength so the length includes the four extra bytes.
            SetMessageSequenceNumber(messageSequenceNumber);

            SetLength();
        }

        public OtaGetRegisterResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // Deserialize registerId
            int startIndex = index;

            RegisterId = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);

            // The register bytes are whatever the header length leaves after the fixed-size part;
            // a negative or over-long count throws ArgumentException before any copy.
            int dataLength = messageLen - GetThisLength();
            if (dataLength < 0 || dataLength > otaBytes.Length - index)
            {
                throw new ArgumentException("Message length does not match the received data.", nameof(otaBytes));
            }
            RegisterData = new byte[dataLength];
            for (int i = 0; i < dataLength; i++)
            {
                // Writes go through the getter, which still returns the backing array here because
                // no sequence number has been extracted yet.
                RegisterData[i] = otaBytes[index++];
            }

            // If MessageSequenceNumber is used in message
            if (startIndex + MessageLen - 1 > index)
            {
                // A trailing Int32 is read only if the consumed bytes have not yet reached
                // MessageLen - 1 past startIndex, and it is appended to the stored data.
                SetMessageSequenceNumber(ProtocolUtils.StreamToInt32(otaBytes, ref index));
            }
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, RegisterId);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);

            for (int i = 0; i < RegisterData.Length; i++)
            {
                byteList.Add(RegisterData[i]);
            }

            // Set only after GetMessageSequenceNumber has run; until then the number is already
            // inside RegisterData and is written by the loop above.
            if (_messageSequenceNumber != null)
            {
                ProtocolUtils.AddToStream(byteList, (int)_messageSequenceNumber);
            }
        }
    }
}
