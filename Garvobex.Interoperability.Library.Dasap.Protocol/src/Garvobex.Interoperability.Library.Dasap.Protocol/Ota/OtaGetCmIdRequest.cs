/*
 * Request that carries one machine serial number string after the common OTA header; its length is
 * a per-type cached fixed size plus the string's encoded size.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Uni-directional
    /// </summary>
    public class OtaGetCmIdRequest : OtaMessageBase
    {
        /// <summary>
        /// Hides the base field so this type keeps its own cached fixed length, filled on the first
        /// SetLength call.
        /// </summary>
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            messageLen = (ushort)(staticLength + OtaMessageFormatter.GetStringSize(MachineSerialNumber));
        }

        public string MachineSerialNumber { get; private set; }

        /// <summary>
        /// The length passed to the base is replaced by SetLength, which must run after
        /// MachineSerialNumber is set because it measures that string.
        /// </summary>
        public OtaGetCmIdRequest(string machineSerialNumber)
            : base(1 + machineSerialNumber.Length + 1, OtaMessageType.OtaGetCmIdRequest)
        {
            MachineSerialNumber = machineSerialNumber;

            SetLength();
        }

        /// <summary>
        /// The length here comes from the wire header, so SetLength is not called.
        /// </summary>
        public OtaGetCmIdRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            MachineSerialNumber = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, MachineSerialNumber);
        }
    }
}
