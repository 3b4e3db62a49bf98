/*
 * Response that carries a status byte followed by a UTC date and time. The constructor for
 * outgoing messages always reports Success. The stream constructor reads the two fields in the
 * same order that Serialize writes them.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Uni-directional
    /// </summary>
    public class OtaGetUtcDateTimeResponse : OtaMessageBase
    {
        /// <summary>
        /// Per-type cache hiding the base field, filled by the first SetLength call.
        /// </summary>
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            messageLen = staticLength;
        }

        /// <summary>
        /// The execution status, either success or error code.
        /// </summary>
        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        /// <summary>
        /// The UTC date and time.
        /// </summary>
        public DateTime UtcDateTime { get; private set; }

        /// <summary>
        /// The base length of 6 is replaced by the cached fixed size in SetLength.
        /// </summary>
        public OtaGetUtcDateTimeResponse(DateTime utcDateTime)
            : base(6, OtaMessageType.OtaGetUtcDateTimeResponse)
        {
            UtcDateTime = utcDateTime;
            ExecutionStatus = OtaExecutionStatusType.Success;

            SetLength();
        }

        public OtaGetUtcDateTimeResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // The status must be read before the time to match the order Serialize uses.
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            UtcDateTime = ProtocolUtils.StreamToDateTime(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);
            ProtocolUtils.AddToStream(byteList, UtcDateTime);
        }
    }
}
