/*
 * Builds, parses and writes a request that defines a machine event: name, event type, description,
 * node index and an optional one-byte transmission priority at the end. The priority is optional
 * on the wire. It is written only when set, counted in the length only when set, and read back
 * only when the message length shows an extra byte left after the node index.
 */
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineEventDefinitionRequest : OtaMessageBase
    {
        public enum MachineEventType : byte
        {
            Stateless = 0x00,
            State,
            BatchState,
            Message,
            Event,
            Status,
            Time
        }

        public string MachineEventName { get; private set; }
        public MachineEventType EventType { get; private set; }
        public string EventDescription { get; private set; }
        public bool IsNodeEvent { get; private set; }
        public byte NodeIndex { get; private set; }

        /// <summary>
        /// Null means no priority byte is sent, and none was found when parsing.
        /// </summary>
        public byte? TransmissionPriority { get; private set; }

        /// <summary>
        /// Fixed part of the length, shared by all instances and computed on first use; zero means
        /// it has not been computed.
        /// </summary>
        protected static ushort staticLength = 0;

        protected override void SetLength()
        {
            // On first use the fixed part is reduced by one. One byte is then added back below
            // only when TransmissionPriority is set, so the optional byte is counted only when
            // present.
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
                staticLength--;
            }

            // Both strings add their encoded sizes; the priority byte adds one more only when it
            // is set.
            if (TransmissionPriority == null)
                messageLen = (ushort)(staticLength + OtaMessageFormatter.GetStringSize(new string[] { MachineEventName, EventDescription }));
            else
                messageLen = (ushort)(staticLength + OtaMessageFormatter.GetStringSize(new string[] { MachineEventName, EventDescription }) + 1); // Memberpriority
        }
        /// <summary>
        /// Leaves TransmissionPriority null, so no priority byte is written. A null name or
        /// description throws in the base call because their Length is read there.
        /// </summary>
        public OtaPutMachineEventDefinitionRequest(string machineEventName, MachineEventType eventType, string eventDescription, byte nodeIndex = 0) : base(1 + machineEventName.Length + 1 + 1 + eventDescription.Length + 1 + 1, OtaMessageType.MachineEvent_DefinitionRequest)
        {
            MachineEventName = machineEventName;
            EventType = eventType;
            EventDescription = eventDescription;
            NodeIndex = nodeIndex;

            // A node index of 0 means the event does not belong to a node; IsNodeEvent is derived
            // from the index and has no byte of its own on the wire.
            if (nodeIndex > 0)
                IsNodeEvent = true;
            else
                IsNodeEvent = false;

            SetLength();
        }

        /// <summary>
        /// Same as the constructor above, but sets a transmission priority, so Serialize appends
        /// the extra byte.
        /// </summary>
        public OtaPutMachineEventDefinitionRequest(string machineEventName, MachineEventType eventType, string eventDescription, byte nodeIndex, byte transmissionPriority)
            : base(1 + machineEventName.Length + 1 + 1 + eventDescription.Length + 1 + 1 + 1, OtaMessageType.MachineEvent_DefinitionRequest)
        {
            MachineEventName = machineEventName;
            EventType = eventType;
            EventDescription = eventDescription;
            NodeIndex = nodeIndex;

            if (nodeIndex > 0)
                IsNodeEvent = true;
            else
                IsNodeEvent = false;

            TransmissionPriority = transmissionPriority;

            SetLength();
        }

        public OtaPutMachineEventDefinitionRequest(byte[] otaBytes, ref int index) :
            base(otaBytes, ref index)
        {
            // Marks where the body starts after the base header. The priority byte is read only
            // while fewer than MessageLen - 1 body bytes have been consumed. Example:
            // startOfMessage 100 and MessageLen 10 mean the byte is read only if index is below
            // 109 after the node index.
            int startOfMessage = index;
            MachineEventName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            EventType = (MachineEventType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            EventDescription = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            NodeIndex = ProtocolUtils.StreamToByte(otaBytes, ref index);

            if (NodeIndex > 0)
                IsNodeEvent = true;
            else
                IsNodeEvent = false;

            // If the TransmissionPriority available
            if (startOfMessage + MessageLen - 1 > index)
                TransmissionPriority = ProtocolUtils.StreamToByte(otaBytes, ref index);
        }

        public override void Serialize(List<byte> byteList)
        {
            base.Serialize(byteList);

            ProtocolUtils.AddToStream(byteList, MachineEventName);
            ProtocolUtils.AddToStream(byteList, (byte)EventType);
            ProtocolUtils.AddToStream(byteList, EventDescription);
            ProtocolUtils.AddToStream(byteList, NodeIndex);

            // Written last, so its absence does not shift any other field.
            if (TransmissionPriority != null)
                ProtocolUtils.AddToStream(byteList, (byte)TransmissionPriority);
        }
    }
}
