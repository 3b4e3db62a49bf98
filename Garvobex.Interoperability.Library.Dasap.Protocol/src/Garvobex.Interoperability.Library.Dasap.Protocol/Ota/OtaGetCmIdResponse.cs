using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Uni-directional
    /// 1000. 64-bix CMID. This number is globally unique, assigned to each machine in compliance with the manufacturer's rules.
    /// </summary>
    public class OtaGetCmIdResponse : OtaMessageBase
    {
        /// <summary>
        /// Per-type cache of the fixed size; 0 means not yet computed.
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
        /// CM ID from machine
        /// </summary>
        public ulong CmId { get; private set; }

        /// <summary>
        /// Status from the reply
        /// </summary>
        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        /// <summary>
        /// The base length 6 is overwritten by the cached size in SetLength.
        /// </summary>
        public OtaGetCmIdResponse(ulong cmId) :
            base(6, OtaMessageType.OtaGetCmIdResponse)
        {
            CmId = cmId;
            // Built this way the response always reports Success.
            ExecutionStatus = OtaExecutionStatusType.Success;

            SetLength();
        }

        public OtaGetCmIdResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // CmId comes before the status byte; keep this order in step with Serialize.
            CmId = ProtocolUtils.StreamToUInt64(otaBytes, ref index);
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, CmId);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);
        }
    }
}
