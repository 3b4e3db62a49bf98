/*
 * Builds, parses and writes a request that defines a machine register: name, data type, node
 * index, description, unit, an array flag and size, then up to four optional trailing bytes. The
 * optional bytes form a chain: register type, value type, number of decimals, transmission
 * priority. A later one is sent only if every earlier one is set. SetLength counts the chain the
 * same way Serialize writes it, and the parsing constructor reads as many as the message length
 * leaves room for, so all three must keep the same order.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineRegisterDefinitionRequest : OtaMessageBase
    {
        public string MachineRegisterName { get; private set; }
        public MachineDataType MachineRegisterDataType { get; private set; }
        public string MachineRegisterDescription { get; private set; }
        public string Unit { get; private set; }
        public bool IsArray { get; private set; }
        public ushort ArraySize { get; private set; }

        public enum RegisterTypeType : byte
        {
            DefaultRegister = 0,
            NormalRegister = 1,
            RunningPartRegister = 2,
            RunningTotalRegister = 3,
            ProducingPartRegister = 4,
            ProducingTotalRegister = 5,
            WarningRegister = 6,
            ErrorRegister = 7
        }
        /// <summary>
        /// The first link of the optional chain. While it is null, none of the later optional bytes
        /// are sent.
        /// </summary>
        public RegisterTypeType? RegisterType { get; private set; }

        public enum RegisterValueTypeType : byte
        {
            Undefined = 0,
            AccumulatedIncreasing = 1,
            Delta = 2,
            Statistical = 3
        }
        public RegisterValueTypeType? RegisterValueType { get; private set; }
        public byte? NumberOfDecimals { get; private set; }
        public TransmissionPriorityType? TransmissionPriority { get; private set; }
        public byte NodeIndex { get; private set; }

        /// <summary>
        /// Fixed part of the length, shared by all instances and computed once; zero means it has
        /// not been computed yet.
        /// </summary>
        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
                staticLength = GetThisLength();

            ushort length = staticLength;

            // Counts one byte per optional field, stopping at the first null. Example:
            // RegisterType and RegisterValueType set, NumberOfDecimals null and
            // TransmissionPriority set adds 2, because the priority is cut off by the null before
            // it.
            if (RegisterType != null)
            {
                length++;
                if (RegisterValueType != null)
                {
                    length++;
                    if (NumberOfDecimals != null)
                    {
                        length++;
                        if (TransmissionPriority != null)
                        {
                            length++;
                        }
                    }
                }
            }

            // All three strings add their encoded sizes on top of the fixed and optional bytes.
            messageLen = (ushort)(length + OtaMessageFormatter.GetStringSize(new string[] { MachineRegisterName, MachineRegisterDescription, Unit }));
        }

        /// <summary>
        /// Leaves all four optional fields null, so only the fixed fields are sent.
        /// </summary>
        public OtaPutMachineRegisterDefinitionRequest(string machineRegisterName, MachineDataType machineRegisterDataType, int NodeIndex, string description, String unit, bool isArray = false, ushort arraySize = 0) : base(0, OtaMessageType.MachineRegister_DefinitionRequest)
        {
            MachineRegisterName = machineRegisterName;
            MachineRegisterDataType = machineRegisterDataType;
            MachineRegisterDescription = description;
            Unit = unit;
            IsArray = isArray;
            ArraySize = arraySize;
            // The int node index is cast to byte, so only its low 8 bits are kept; for example,
            // 300 becomes 44.
            this.NodeIndex = (byte)NodeIndex;

            SetLength();
        }

        public OtaPutMachineRegisterDefinitionRequest(string machineRegisterName, MachineDataType machineRegisterDataType, int NodeIndex, string description, String unit, bool isArray,
            ushort arraySize, RegisterTypeType? registerType, RegisterValueTypeType? registerValueType, byte? numberOfDecimals, TransmissionPriorityType? transmissionPriority)
            : base(0, OtaMessageType.MachineRegister_DefinitionRequest)
        {
            MachineRegisterName = machineRegisterName;
            MachineRegisterDataType = machineRegisterDataType;
            this.NodeIndex = (byte)NodeIndex;
            MachineRegisterDescription = description;
            Unit = unit;
            IsArray = isArray;
            ArraySize = arraySize;
            // A null argument leaves the property null, which ends the optional chain at that
            // point when serializing.
            if (registerType != null)
                RegisterType = registerType;
            if (registerValueType != null)
                RegisterValueType = registerValueType;
            if (numberOfDecimals != null)
                NumberOfDecimals = numberOfDecimals;
            if (transmissionPriority != null)
                TransmissionPriority = transmissionPriority;

            SetLength();
        }

        public OtaPutMachineRegisterDefinitionRequest(byte[] otaBytes, ref int index) :
            base(otaBytes, ref index)
        {
            // Marks where the body starts after the base header, so the loop below can tell how
            // many body bytes remain.
            int startOfMessage = index;
            MachineRegisterName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            MachineRegisterDataType = (MachineDataType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            NodeIndex = ProtocolUtils.StreamToByte(otaBytes, ref index);
            MachineRegisterDescription = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            Unit = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            IsArray = (ProtocolUtils.StreamToByte(otaBytes, ref index) == 1);
            ArraySize = ProtocolUtils.StreamToUInt16(otaBytes, ref index);

            int nMax = 4;
            // Reads optional bytes in chain order while fewer than MessageLen - 1 body bytes are
            // used, up to four. Example: if the fixed fields leave MessageLen - 3 bytes used, only
            // RegisterType and RegisterValueType are read.
            for (int ic = 0; ((index - startOfMessage) < (MessageLen - 1)) && ic < nMax; ic++)
            {
                switch (ic)
                {
                    case 0:
                        RegisterType = (RegisterTypeType?)ProtocolUtils.StreamToByte(otaBytes, ref index);
                        break;
                    case 1:
                        RegisterValueType = (RegisterValueTypeType?)ProtocolUtils.StreamToByte(otaBytes, ref index);
                        break;
                    case 2:
                        NumberOfDecimals = ProtocolUtils.StreamToByte(otaBytes, ref index);
                        break;
                    case 3:
                        TransmissionPriority = (TransmissionPriorityType?)ProtocolUtils.StreamToByte(otaBytes, ref index);
                        break;
                }
            }
        }

        public override void Serialize(List<byte> byteList)
        {
            // Recomputes messageLen from the current fields before the header is written, so the
            // length matches the optional bytes actually emitted.
            SetLength();
            base.Serialize(byteList);

            ProtocolUtils.AddToStream(byteList, MachineRegisterName);
            ProtocolUtils.AddToStream(byteList, (byte)MachineRegisterDataType);
            ProtocolUtils.AddToStream(byteList, NodeIndex);
            ProtocolUtils.AddToStream(byteList, MachineRegisterDescription);
            ProtocolUtils.AddToStream(byteList, Unit);
            ProtocolUtils.AddToStream(byteList, (byte)(IsArray ? 1 : 0));
            ProtocolUtils.AddToStream(byteList, ArraySize);

            // Each optional byte is written only if all earlier ones were written. The first null
            // returns, leaving every later field off the wire even if it is set.
            if (RegisterType == null)
            {
                return;
            }
            else
            {
                ProtocolUtils.AddToStream(byteList, (byte)RegisterType);
            }
            if (RegisterValueType == null)
            {
                return;
            }
            else
            {
                ProtocolUtils.AddToStream(byteList, (byte)RegisterValueType);
            }
            if (NumberOfDecimals == null)
            {
                return;
            }
            else
            {
                ProtocolUtils.AddToStream(byteList, (byte)NumberOfDecimals);
            }
            if (TransmissionPriority == null)
            {
                return;
            }
            else
            {
                ProtocolUtils.AddToStream(byteList, (byte)TransmissionPriority);
            }
        }
    }
}
