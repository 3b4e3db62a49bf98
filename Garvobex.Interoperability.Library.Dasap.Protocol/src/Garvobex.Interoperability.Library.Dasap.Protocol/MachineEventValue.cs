using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Class used to retrieve events from machine
    /// </summary>
	public class MachineEventValue
	{
		public string EventName;
		public int NodeIndex;
        /// <summary>
        /// Machine id of the machine which this event originated from
        /// </summary>
        public int MachineId = -1;
        /// <summary>
        /// The mevent id
        /// </summary>
        public int MachineEventId = -1;
		/// <summary>
		/// Event value
		/// </summary>
        public int EventValue;
        /// <summary>
        /// Event level
        /// </summary>
		public Byte EventLevel;
        /// <summary>
        /// Time when the event was created
        /// </summary>
        public System.DateTime UtcTime;

        /// <summary>
        /// Identifies the event by id only. MachineId stays -1, EventName stays null and NodeIndex
        /// stays 0.
        /// </summary>
        public MachineEventValue(int machineEventId, int eventValue, Byte eventLevel, System.DateTime utcTime)
        {
            MachineEventId = machineEventId;
            EventValue = eventValue;
            EventLevel = eventLevel;
            UtcTime = utcTime;
        }

        /// <summary>
        /// Id-based like the constructor above, with the source machine also set.
        /// </summary>
        public MachineEventValue(int machineId, int machineEventId, int eventValue, Byte eventLevel, System.DateTime utcTime)
        {
            MachineId = machineId;
            MachineEventId = machineEventId;
            EventValue = eventValue;
            EventLevel = eventLevel;
            UtcTime = utcTime;
        }

        /// <summary>
        /// Identifies the event by name. MachineEventId stays -1 and NodeIndex stays 0.
        /// </summary>
        public MachineEventValue(int machineId, string eventName, int eventValue, Byte eventLevel, System.DateTime utcTime)
        {
            MachineId = machineId;
            EventName = eventName;
            EventValue = eventValue;
            EventLevel = eventLevel;
            UtcTime = utcTime;
        }

        /// <summary>
        /// Only this constructor sets NodeIndex. The others leave it at 0.
        /// </summary>
        public MachineEventValue(int machineId, string eventName, int nodeIndex, int eventValue, Byte eventLevel, System.DateTime utcTime)
        {
            MachineId = machineId;
            EventName = eventName;
            NodeIndex = nodeIndex;
            EventValue = eventValue;
            EventLevel = eventLevel;
            UtcTime = utcTime;
        }
	}
}
