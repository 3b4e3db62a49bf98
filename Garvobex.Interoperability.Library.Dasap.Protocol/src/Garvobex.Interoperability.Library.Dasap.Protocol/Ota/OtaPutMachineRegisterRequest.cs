/*
 * Builds, parses and writes a request that writes values into a named machine register. It carries
 * a request-response flag, a sequence number, the name, node index, data type and a counted list
 * of values encoded by data type. Like the event report, Serialize writes the body into a scratch
 * list first, sets messageLen from its size plus one, and only then writes the base header and
 * appends the body. The parsing constructor reads the fields in the same order, flag first.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineRegisterRequest : OtaMessageBase
    {
        public UInt32 MessageSequenceNumber { get; private set; }
        public bool RequestResponse { get; private set; }
        public string MachineRegisterName { get; private set; }
        public UInt16 NodeIndex { get; private set; }
        public MachineDataType MachineDataType { get; private set; }
        /// <summary>
        /// Always derived from Values, so the written count matches the values that follow; a null
        /// Values gives 0, and more than 65535 values make Convert.ToUInt16 throw.
        /// </summary>
        public UInt16 ValueCount
        {
            get
            {
                if (Values != null)
                    return Convert.ToUInt16(Values.Length);
                else
                    return 0;
            }
        }
        public Object[] Values { get; private set; }

        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();

            // Value bytes depend on MachineDataType, so the data type and values must agree for
            // the length to be right.
            ushort valueByteLength = OtaUtils.GetByteLengthFromObject(MachineDataType, Values);
            messageLen = (ushort)(staticLength + valueByteLength + OtaMessageFormatter.GetStringSize(new string[] { MachineRegisterName }));
        }

        public OtaPutMachineRegisterRequest(uint messageSequenceNumber, bool requestResponse, string machineRegisterName, ushort nodeIndex, MachineDataType machineDataType, object[] values)
            : base(1, OtaMessageType.PutMachineRegister_Request)
        {
            MessageSequenceNumber = messageSequenceNumber;
            RequestResponse = requestResponse;
            MachineRegisterName = machineRegisterName;
            NodeIndex = nodeIndex;
            MachineDataType = machineDataType;
            Values = values;

            SetLength();
        }

        public OtaPutMachineRegisterRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            // The flag comes before the sequence number, matching Serialize.
            RequestResponse = ProtocolUtils.StreamToBool(otaBytes, ref index);
            MessageSequenceNumber = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            NodeIndex = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            MachineDataType = (MachineDataType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            UInt16 valueCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);

            // Sized from the stream count; each value below is decoded using the data type already
            // read.
            Values = new object[valueCount];

            for (int i = 0; i < valueCount; i++)
            {
                Values[i] = OtaUtils.GetObjectFromStream(MachineDataType, otaBytes, ref index);
            }
        }

        public override void Serialize(List<byte> totalByteList)
        {
            // Scratch buffer for the body only; 200 is an initial capacity, not a limit.
            List<byte> byteList = new List<byte>(200);

            ProtocolUtils.AddToStream(byteList, RequestResponse);
            ProtocolUtils.AddToStream(byteList, MessageSequenceNumber);
            ProtocolUtils.AddToStream(byteList, MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, NodeIndex);
            ProtocolUtils.AddToStream(byteList, (byte)MachineDataType);
            ProtocolUtils.AddToStream(byteList, ValueCount);

            if (Values != null)
                foreach (var v in Values)
                    ProtocolUtils.AddToStream(byteList, v);

            // Overwrites the length from SetLength with the real body size plus one byte. Example:
            // a 25-byte body gives 26.
            messageLen = (ushort)(byteList.Count + 1); // + Priority

            // The header is written only now, after messageLen is final, and the body is appended
            // behind it.
            base.Serialize(totalByteList);
            totalByteList.AddRange(byteList);
        }
    }
}
