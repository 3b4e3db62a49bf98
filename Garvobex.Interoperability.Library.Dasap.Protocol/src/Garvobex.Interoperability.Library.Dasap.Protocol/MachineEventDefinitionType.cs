using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	/// <summary>
    /// Machine event definition
	/// </summary>
    public class MachineEventDefinitionType
	{
        /// <summary>
        /// The event name
        /// </summary>
	    public string EventName;
        /// <summary>
        /// The event type
        /// </summary>
	    public MachineEventType EventType;
        /// <summary>
        /// The event description
        /// </summary>
        public string EventDescription;
        /// <summary>
        /// Domain where event is defined
        /// </summary>
	    public MachineDomainType EventDomain;
		/// <summary>
		/// Indicates that this event belongs to a node
		/// </summary>
        public bool IsNodeEvent;
        /// <summary>
        /// If IsNodeEvent=true, this variable contains the node index value
        /// </summary>
	    public int NodeIndex;
        /// <summary>
        /// The event priority
        /// </summary>
	    public MachineTransmissionPriorityType TransmissionPriority;

		/// <summary>
		/// Leaves every field at its default: null strings, IsNodeEvent false, NodeIndex 0 and enum
		/// fields at their zero value.
		/// </summary>
		public MachineEventDefinitionType()
		{
		}

        // Constructer if no node
        public MachineEventDefinitionType(string eventName, string eventDescription, MachineEventType type, MachineDomainType domain)
		{
            EventName = eventName;
            EventDescription = eventDescription;
            EventType = type;
            EventDomain = domain;
            
            // Without a node the event is never a node event, and NodeIndex stays 0.
            IsNodeEvent = false;
            NodeIndex = 0;
            TransmissionPriority = MachineTransmissionPriorityType.Undefined;
		}

        // Constructor if node
        public MachineEventDefinitionType(string eventName, string eventDescription, MachineEventType type, MachineDomainType domain, Byte nodeIndex)
        {
            EventName = eventName;
            EventDescription = eventDescription;
            EventType = type;
            EventDomain = domain;

            // Index 0 means no node, so passing 0 gives the same result as the constructor above.
            // The byte parameter limits indexes to 0..255.
            IsNodeEvent = (nodeIndex == 0 ? false : true);
            NodeIndex = nodeIndex;
            // Both constructors start with priority Undefined. Set TransmissionPriority afterwards
            // to change it.
            TransmissionPriority = MachineTransmissionPriorityType.Undefined;
        }
	}
}
