using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Bi-directional
    /// An ArtIQ module uses this message to send the register array to the ID specified by Register ID  with or without response. In case OTA is requested the OTA will use register_put_response message as a response with the same sequence number as received in the request message. 
    /// </summary>
    public class OtaPutRegisterRequest : OtaMessageBase
    {
        /// <summary>
        /// Hides the base field so this message type caches its own fixed-part length, computed
        /// once on first SetLength.
        /// </summary>
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            // When a sequence number is known, RegisterData leaves out the trailing 4
            // sequence-number bytes, so they are added back here. With a fixed part of 10 and 2
            // data bytes this gives 10 + 2 + 4 = 16.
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
        /// Register ID, see DASAP register overview for details
        /// </summary>
        public uint RegisterId { get; private set; }

        /// <summary>
        /// Defines if the sender expects a response follow on the register put command.
        /// 0x00 = Do not send response message
        /// or
        /// 0x01 = Expects response message
        /// </summary>
        public bool RequestResponse { get; private set; }

        /// <summary>
        /// Defines the new value for the register.
        /// </summary>
        public byte[] RegisterData
        {
            get
            {
                // When a sequence number is known, _registerData ends with its 4 bytes. The getter
                // strips them and returns a fresh array. Otherwise it returns the stored array
                // itself.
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

        private byte[] _registerData;
        private int? _messageSequenceNumber = null;

        public int? GetMessageSequenceNumber(Type RegisterDataDataType)
        {
            var sizeOfRegisterData = OtaMessageFormatter.GetSizeOfType(RegisterDataDataType);
            return GetMessageSequenceNumber(sizeOfRegisterData);
        }

        public int? GetMessageSequenceNumber(int byteSizeOfRegisterData)
        {
            // The 4 bytes right after the register value are read as the sequence number only if
            // at least 4 remain. For example, 8 bytes with a 4-byte register type give an int from
            // bytes 4 to 7. Once this is set, RegisterData starts dropping the last 4 bytes.
            if (RegisterData.Length - byteSizeOfRegisterData >= 4)
            {
                _messageSequenceNumber = BitConverter.ToInt32(RegisterData, byteSizeOfRegisterData);
            }

            // If too few bytes remain, the value found earlier is returned, which may be null.
            return _messageSequenceNumber;
        }

        /// <summary>
        /// Appends the value after the register bytes in BitConverter's byte order, which follows
        /// the machine's endianness.
        /// </summary>
        private void SetMessageSequenceNumber(int value)
        {
            var newRegisterData = new byte[_registerData.Length + 4];   // Extend to contain the extra bytes for message sequence number

            Array.Copy(_registerData, 0, newRegisterData, 0, _registerData.Length);                                // Copy old register data to the newly created, with the space for message sequence number
            Array.Copy(BitConverter.GetBytes(value), 0, newRegisterData, _registerData.Length, 4);     // Copy message sequence number to last of new register data
            _registerData = newRegisterData;
        }

        /// <summary>
        /// SetLength must run after RegisterData is assigned because the length depends on its
        /// size.
        /// </summary>
        public OtaPutRegisterRequest(uint registerID, bool requestResponse, byte[] registerData)
            : base(0, OtaMessageType.OtaPutRegisterRequest)
        {
            RegisterId = registerID;
            RegisterData = registerData;
            RequestResponse = requestResponse;

            SetLength();
        }

        public OtaPutRegisterRequest(uint registerID, byte[] registerData, bool requestResponse, int messageSequenceNumber)
            : base(0, OtaMessageType.OtaPutRegisterRequest)
        {
            RegisterId = registerID;
            RegisterData = registerData;
            RequestResponse = requestResponse;
            // Must follow the RegisterData assignment, because it extends that array.
            SetMessageSequenceNumber(messageSequenceNumber);

            SetLength();
        }

        public OtaPutRegisterRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // Deserialize registerId
            int startIndex = index;

            RegisterId = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            RequestResponse = ProtocolUtils.StreamToBool(otaBytes, ref index);

            // Variable data is whatever the declared length leaves after the fixed part. For
            // example, messageLen 15 with a fixed part of 10 gives 5 bytes. A negative result or
            // one past the buffer end is rejected before any copy.
            int dataLength = messageLen - GetThisLength();
            if (dataLength < 0 || dataLength > otaBytes.Length - index)
            {
                throw new ArgumentException("Message length does not match the received data.", nameof(otaBytes));
            }
            RegisterData = new byte[dataLength];
            for (int i = 0; i < dataLength; i++)
            {
                RegisterData[i] = otaBytes[index++];
            }

            // If MessageSequenceNumber is used in message
            if (startIndex + MessageLen - 1 > index)
            {
                SetMessageSequenceNumber(ProtocolUtils.StreamToInt32(otaBytes, ref index));
            }
        }

        /// <summary>
        /// Field order must mirror the deserializing constructor: header, RegisterId,
        /// RequestResponse, register bytes, then the optional sequence number.
        /// </summary>
        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, RegisterId);
            ProtocolUtils.AddToStream(byteList, RequestResponse);

            for (int i = 0; i < RegisterData.Length; i++)
            {
                byteList.Add(RegisterData[i]);
            }

            if (_messageSequenceNumber != null)
            {
                ProtocolUtils.AddToStream(byteList, (int)_messageSequenceNumber);
            }
        }
    }
}
