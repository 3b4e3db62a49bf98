/*
 * Builds, parses and writes a request that defines the named values of an enumerated machine
 * register: the register name, a count, then one pair per entry. Each entry is written as a 16-bit
 * value followed by its UTF-8 description, and the parsing constructor reads them back in that
 * same order. SetLength sizes each entry as the size of a short plus the encoded description.
 */
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineRegisterEnumDefinitionRequest : OtaMessageBase
    {
        public string MachineRegisterName { get; private set; }
        public ushort EnumCount { get; private set; }

        /// <summary>
        /// Unlike the other properties, this one has a public setter. SetLength and Serialize read
        /// it directly, while EnumCount keeps the length it had at construction or parsing.
        /// </summary>
        public EnumerationValue[] Enumeration { get; set; }

        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();

            ushort length = staticLength;

            // Every entry's value takes the size of a short, taken once outside the loop.
            ushort valueSize = (ushort)OtaMessageFormatter.GetSizeOfType(typeof(short));
            foreach (var x in Enumeration)
            {
                length += OtaMessageFormatter.GetStringSize(new string[] { x.Description });
                length += valueSize;
            }

            messageLen = (ushort)(length + OtaMessageFormatter.GetStringSize(new string[] { MachineRegisterName }));
        }


        public OtaPutMachineRegisterEnumDefinitionRequest(string machineRegisterName, EnumerationValue[] enumeration) : base(0, OtaMessageType.MachineRegister_EnumerationDefinitionRequest)
        {
            MachineRegisterName = machineRegisterName;
            // Taken from the array length at construction. Convert.ToUInt16 throws
            // OverflowException above 65535 entries, and a null array throws here.
            EnumCount = System.Convert.ToUInt16(enumeration.Length);
            Enumeration = enumeration;

            SetLength();
        }

        public OtaPutMachineRegisterEnumDefinitionRequest(byte[] otaBytes, ref int index) :
            base(otaBytes, ref index)
        {
            MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            EnumCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);

            // The count read from the stream sets the array size; entries are then filled in
            // place, value before description.
            Enumeration = new EnumerationValue[EnumCount];
            for (int ix = 0; ix < EnumCount; ix++)
            {
                Enumeration[ix].value = ProtocolUtils.StreamToInt16(otaBytes, ref index);
                Enumeration[ix].Description = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            }
        }


        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, EnumCount);

            // The loop follows Enumeration.Length, while the count written above is EnumCount.
            for (int ix = 0; ix < Enumeration.Length; ix++)
            {
                ProtocolUtils.AddToStream(byteList, Enumeration[ix].value);
                ProtocolUtils.AddToStream(byteList, Enumeration[ix].Description);
            }
        }
    }
}
