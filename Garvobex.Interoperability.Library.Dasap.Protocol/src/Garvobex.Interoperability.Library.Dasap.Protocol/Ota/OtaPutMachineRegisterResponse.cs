/*
 * Builds, parses and writes the reply to a register write: sequence number, register name and a
 * one-byte execution status after the base header. Serialize and the parsing constructor use that
 * same order, and SetLength adds the name's encoded size to a fixed part computed once for the
 * class.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineRegisterResponse : OtaMessageBase
    {
        /// <summary>
        /// Fixed part of the length, shared by all instances and computed on first use; zero means
        /// it has not been computed yet.
        /// </summary>
        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();
            messageLen = (ushort)(staticLength + OtaMessageFormatter.GetStringSize(new string[] { MachineRegister }));
        }

        public UInt32 MessageSequenceNumber { get; private set; }
        public string MachineRegister { get; private set; }
        public OtaExecutionStatusType ExecutionStatus { get; private set; }

        /// <summary>
        /// A null machineRegister throws in the base call, because its Length is read there.
        /// </summary>
        public OtaPutMachineRegisterResponse(uint messageSequenceNumber, string machineRegister, OtaExecutionStatusType executionStatus)
            : base(6 + machineRegister.Length, OtaMessageType.PutMachineRegister_Response)
        {
            MessageSequenceNumber = messageSequenceNumber;
            MachineRegister = machineRegister;
            ExecutionStatus = executionStatus;
            // Runs last because the length depends on the register name assigned just above.
            SetLength();
        }

        public OtaPutMachineRegisterResponse(byte[] otaBytes, ref int index)
            : base(otaBytes, ref index)
        {
            MessageSequenceNumber = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
            MachineRegister = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            ExecutionStatus = (OtaExecutionStatusType)ProtocolUtils.StreamToByte(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);
            ProtocolUtils.AddToStream(byteList, MessageSequenceNumber);
            ProtocolUtils.AddToStream(byteList, MachineRegister);
            ProtocolUtils.AddToStream(byteList, (byte)ExecutionStatus);
        }
    }
}
