/*
 * Builds, parses and writes a report of one machine event: name, level, node index, a signed
 * value, a timestamp and a counted list of machine registers that travel with the event. Serialize
 * first writes the body into a scratch list so messageLen can be set from its real size before the
 * base header is written in front. The parsing constructor reads the same fields in the same order
 * and builds each register from the stream. ToString lists each register's properties using
 * reflection.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaPutMachineEventReportRequest : OtaMessageBase
    {
        public enum MachineEventLevelType : byte
        {
            Normal,
            Warning,
            Error,
            Trace,
            CurrentState,
            Alarm
        }
        public string MachineEventName { get; private set; }
        public MachineEventLevelType MachineEventLevel { get; private set; }
        public System.UInt16 MachineEventNodeIndex { get; private set; }
        public System.Int16 MachineEventValue { get; private set; }
        public DateTime MachineEventTime { get; private set; }
        /// <summary>
        /// Stored separately from MachineRegisters. The value constructor takes it from the array
        /// length, and the parsing constructor takes it from the stream.
        /// </summary>
        public System.UInt16 MachineRegisterCount { get; private set; }
        public MachineRegister[] MachineRegisters { get; private set; }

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

            // Each register reports its own encoded size through ByteLength; a null array adds
            // nothing.
            if (MachineRegisters != null)
                foreach (var x in MachineRegisters)
                {
                    length += x.ByteLength;
                }

            messageLen = (ushort)(length + OtaMessageFormatter.GetStringSize(new string[] { MachineEventName }));
        }

        public OtaPutMachineEventReportRequest(string machineEventName, MachineEventLevelType machineEventLevel, System.UInt16 machineEventNodeIndex, System.Int16 machineEventValue
            , System.DateTime machineEventTime, MachineRegister[] machineRegisters) : base(0, OtaMessageType.MachineEvent_ReportRequest)
        {
            // Convert.ToUInt16 throws OverflowException when there are more than 65535 registers.
            if (machineRegisters != null)
                MachineRegisterCount = System.Convert.ToUInt16(machineRegisters.Length);
            else
                MachineRegisterCount = 0;

            MachineEventName = machineEventName;
            MachineEventLevel = machineEventLevel;
            MachineEventNodeIndex = machineEventNodeIndex;
            MachineEventValue = machineEventValue;
            MachineEventTime = machineEventTime;
            MachineRegisters = machineRegisters;

            SetLength();
        }

        public OtaPutMachineEventReportRequest(byte[] otaBytes, ref int index) :
            base(otaBytes, ref index)
        {
            MachineEventName = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
            MachineEventLevel = (MachineEventLevelType)ProtocolUtils.StreamToByte(otaBytes, ref index);
            MachineEventNodeIndex = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            MachineEventValue = ProtocolUtils.StreamToInt16(otaBytes, ref index);
            MachineEventTime = ProtocolUtils.StreamToDateTime(otaBytes, ref index);
            MachineRegisterCount = ProtocolUtils.StreamToUInt16(otaBytes, ref index);

            // A count of 0 gives an empty array, so MachineRegisters is never null after parsing.
            MachineRegisters = new MachineRegister[MachineRegisterCount];

            for (int i = 0; i < MachineRegisterCount; i++)
            {
                // Each MachineRegister reads its own fields and advances index, so the registers
                // must be read one after another in order.
                MachineRegisters[i] = new MachineRegister(otaBytes, ref index);
            }
        }

        public override void Serialize(List<byte> totalByteList)
        {
            // Scratch buffer for the body only. The 200 is an initial capacity, not a limit.
            List<byte> byteList = new List<byte>(200);

            ProtocolUtils.AddToStream(byteList, MachineEventName);
            ProtocolUtils.AddToStream(byteList, (byte)MachineEventLevel);
            ProtocolUtils.AddToStream(byteList, MachineEventNodeIndex);
            ProtocolUtils.AddToStream(byteList, MachineEventValue);
            ProtocolUtils.AddToStream(byteList, MachineEventTime);
            ProtocolUtils.AddToStream(byteList, MachineRegisterCount);

            if (MachineRegisters != null)
                foreach (var r in MachineRegisters)
                {
                    r.Serialize(byteList);
                }

            // messageLen is the real body size plus one byte, replacing whatever SetLength
            // computed. Example: a 40-byte body gives messageLen 41.
            messageLen = (ushort)(byteList.Count + 1); // + Priority

            // Must come after messageLen is set, because the base header is written here and the
            // body is appended after it.
            base.Serialize(totalByteList);
            totalByteList.AddRange(byteList);
        }

        /// <summary>
        /// Appends to the base text one block per register, such as "::MachineRegister[0]:, Name =
        /// value". Any property of type Object[] is printed as the register's Values entries in
        /// brackets instead of as a single value.
        /// </summary>
        public override string ToString()
        {
            Type elementType = typeof(MachineRegister);
            string str = base.ToString();
            int index = 0;
            // With no registers, only the base text is returned.
            if (MachineRegisters == null)
                return str;
            foreach (MachineRegister item in MachineRegisters)
            {
                str += string.Format("::{0}[{1}]:", elementType.Name, index++);
                // Iterate over the properties of the element
                foreach (var p1 in elementType.GetProperties())
                {
                    // Values is an array, so its items are printed one by one
                    if (p1.PropertyType.Equals(typeof(Object[])))
                    {
                        str += string.Format(", {0}[", p1.Name);
                        foreach (var p2 in item.Values)
                        {
                            str += string.Format(", {0}", Convert.ToString(p2));
                        }
                        str += "]";
                    }
                    else
                    {
                        // Every other property is printed through Convert.ToString, which turns a
                        // null value into an empty string.
                        str += string.Format(", {0} = {1}", p1.Name, Convert.ToString(p1.GetValue(item)));
                    }
                }
            }
            return str;
        }
    }
}
