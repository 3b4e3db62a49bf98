/*
 * Holds one named register's node index, data type and values, and converts it to and from the OTA
 * byte stream. The array constructor works out ByteLength up front from the name and each value.
 * The stream constructor reads the name, node index, type byte, count and values in that order and
 * records how many bytes it consumed. Serialize writes the same fields in the same order.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public struct MachineRegister
    {
        /// <summary>
        /// This is the count captured at construction and written by Serialize, while ValueCount is
        /// recomputed from Values on each read and is 0 for a default struct whose Values is null.
        /// </summary>
        private readonly ushort _valueCount;

        public string MachineRegisterName { get; private set; }
        public ushort NodeIndex { get; private set; }
        public MachineDataType DataType { get; private set; }
        public ushort ValueCount { get { return Values != null ? Convert.ToUInt16(Values.Length) : (ushort)0; } }
        public object[] Values { get; private set; }
        public ushort ByteLength { get; private set; }

        public MachineRegister(string machineRegisterName, ushort nodeIndex, MachineDataType dataType, object[] values)
            : this()
        {
            MachineRegisterName = machineRegisterName;
            NodeIndex = nodeIndex;
            DataType = dataType;
            Values = values;
            _valueCount = Convert.ToUInt16(values.Length);
            // The fixed part is the name's character count plus six bytes, so a 12-character name
            // starts at 18 before the per-value lengths are added; values must be non-null here.
            ByteLength = Convert.ToUInt16(machineRegisterName.Length + 1 + 2 + 1 + 2);
            for (var i = 0; i < values.Length; i++)
            {
                ByteLength += OtaUtils.GetByteLengthFromObject(dataType, values[i]);
            }
        }

        public MachineRegister(byte[] otaBytes, ref int index)
            : this()
        {
            var startIndex = index;
            ByteLength = 0;
            MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            NodeIndex = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            DataType = (MachineDataType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            _valueCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            Values = new object[_valueCount];
            for (int i = 0; i < _valueCount; i++)
            {
                // Values past the end of the buffer stay null, so a truncated message still yields
                // an array of the advertised count.
                if (index < otaBytes.Length) // if the total set of register in message wasn't sent
                {
                    Values[i] = OtaUtils.GetObjectFromStream(DataType, otaBytes, ref index);
                }
            }
            // ByteLength is the number of bytes actually consumed, which lets a caller step
            // through registers packed one after another.
            ByteLength = Convert.ToUInt16(index - startIndex);
        }

        public void Serialize(List<byte> byteList)
        {
            ProtocolUtils.AddToStream(byteList, MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, NodeIndex);
            ProtocolUtils.AddToStream(byteList, (byte)DataType);
            ProtocolUtils.AddToStream(byteList, _valueCount);
            foreach (var value in Values)
            {
                ProtocolUtils.AddToStream(byteList, value);
            }
        }
    }
}
