/*
 * Builds, parses and writes a request that asks for one machine register by name and carries a
 * sequence number. The constructor that takes values and the one that parses bytes both fill the
 * same two fields. Serialize writes the base header, then the sequence number, then the UTF-8
 * register name, which is the order the parsing constructor reads them back.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaGetMachineRegisterRequest : OtaMessageBase
    {
        public UInt32 MessageSequenceNumber { get; private set; }
        public string MachineRegister { get; private set; }

        /// <summary>
        /// Fixed part of this message's length. GetThisLength computes it on the first SetLength
        /// call and all instances of this class share it; zero means it has not been computed yet.
        /// </summary>
        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();

            // Adds the encoded size of the register name to the fixed part, so messageLen grows
            // with the name.
            messageLen = (ushort)(staticLength + OtaMessageFormatter.GetStringSize(new string[] { MachineRegister }));
        }

        /// <summary>
        /// A null machineRegister throws here, because its Length is read in the base call before
        /// the body runs.
        /// </summary>
        public OtaGetMachineRegisterRequest(UInt32 messageSequenceNumber, string machineRegister)
            : base(6 + machineRegister.Length, OtaMessageType.GetMachineRegister_Request)
        {
            MessageSequenceNumber = messageSequenceNumber;
            this.MachineRegister = machineRegister;

            // Runs after both properties are assigned because it reads MachineRegister.
            SetLength();
        }

        /// <summary>
        /// index must point at the message inside otaBytes. The base reads the header first, then
        /// each field advances index, so afterwards index sits just past this message.
        /// </summary>
        public OtaGetMachineRegisterRequest(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            MessageSequenceNumber = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            MachineRegister = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, MessageSequenceNumber);
            ProtocolUtils.AddToStream(byteList, MachineRegister);
        }
    }
}
