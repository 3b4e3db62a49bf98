/*
 * Supplies the fixed definitions of the application's built-in system events and a process-wide
 * default acknowledge mode. GetEventDefinition creates a new MachineEventDefinitionType on each
 * call and names it after the enum member through GetName. It then sets a description, the Artiq
 * domain, whether the event is State or Stateless, and IsNodeEvent false. Callers get an
 * independent object each time, so changing one definition does not affect later calls. Values
 * without a case throw ArgumentException.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// This class defines all system specific events that the ARTIQ application uses...
    /// </summary>
    public class MachineSystemEvent
    {	    
        /// <summary>
        /// Default event ack mode (convenience for all ARTIQ machines)
        /// </summary>
	public static EventAckModeType DefaultEventAckMode
	{
	    // Static and shared by the whole process; it starts as Manual from the field initializer,
	    // and any assignment changes the default for every later reader.
	    get{return defaultEventAckMode;}
	    set{defaultEventAckMode = value;}
	}        
        /// <summary>
        /// Get event name/value
        /// </summary>
        /// <param name="systemEvent">Event value</param>
        /// <returns></returns>
		public static string GetName(MachineSystemEventType systemEvent)
		{
			// Returns the enum member's name, for example "ArtiqTrendEvent"; for a numeric value
			// with no matching member Enum.GetName returns null.
			return Enum.GetName(typeof(MachineSystemEventType), systemEvent);
		}
        /// <summary>
        /// Get event definition
        /// </summary>
        /// <param name="systemEvent">Name of event</param>
        /// <returns>Event</returns>
		public static MachineEventDefinitionType GetEventDefinition(MachineSystemEventType systemEvent)
		{
			// Built with the parameterless constructor, so NodeIndex stays 0, and
			// TransmissionPriority is never assigned here, whereas the other constructors set it
			// to Undefined explicitly.
			MachineEventDefinitionType eventDef = new MachineEventDefinitionType();
			switch (systemEvent)
			{
				// Cases differ only in description and in State versus Stateless; startup and
				// shutdown are Stateless.
				case MachineSystemEventType.ArtiqStartupEvent:
					eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Application start";
					eventDef.EventDomain = MachineDomainType.Artiq;
					eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
                case MachineSystemEventType.ArtiqShutdownEvent:
					eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Application shutdown";
                    eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				// Stopped, idle and producing are State events; the same three conditions also
				// exist as Boolean registers in MachineSystemRegister.
				case MachineSystemEventType.ArtiqStoppedEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Is stopped";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqIdleEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Is idle";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
                case MachineSystemEventType.ArtiqProducingEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Is producing";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
				// Trend, snapshot, producing heartbeat and heartbeat events are all Stateless;
				// trend, snapshot, producing and heartbeat names also appear as logset registers
				// in MachineSystemRegister.
				case MachineSystemEventType.ArtiqTrendEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Trend";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqSnapshotEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Snapshot";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqProducingHeartbeatEvent:
					eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Producing hearbeat";
					eventDef.EventDomain = MachineDomainType.Artiq;
					eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqHeartbeatEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Heartbeat Report";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqStopReasonReport:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Stop reason";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				// Job requests, manual data reports and data entry notifications below are all
				// Stateless.
				case MachineSystemEventType.ArtiqGetOperationJobRequestReport:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Job requested";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqManualDataEntryReport:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Manual data report";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				// Maintenance needed is one of the State events outside the stopped, idle and
				// producing group, along with no machine communication and the two quota events
				// below.
				case MachineSystemEventType.ArtiqMaintenanceNeeded:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Maintenance needed";
					eventDef.EventDomain = MachineDomainType.Artiq;
					eventDef.EventType = MachineEventType.State;
                    eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqManualDataEntryNotification:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Enter data notification";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqNoMachineCommunicationEvent:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "No machine communication";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
				// Both quota events are State events; the enum member names are used unchanged for
				// EventName, so their exact spelling becomes the event name.
				case MachineSystemEventType.ArtiqMachineRegisterQuotaExeeded:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Parameter storage quota exceeded";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqMachineRegisterArrayQuotaExeeded:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Parameter array storage quota exceeded";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.State;
					eventDef.IsNodeEvent = false;
					break;
				// Process failure and the three geofence events below are all Stateless.
				case MachineSystemEventType.ArtiqProcessFailure:
                    eventDef.EventName = GetName(systemEvent);
					eventDef.EventDescription = "Process failure for machine";
					eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
					eventDef.IsNodeEvent = false;
					break;
                case MachineSystemEventType.ArtiqGeofenceEntry:
                    eventDef.EventName = GetName(systemEvent);
                    eventDef.EventDescription = "Geofence entry";
		    		eventDef.EventDomain = MachineDomainType.Artiq;
		    		eventDef.EventType = MachineEventType.Stateless;
			    	eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqGeofenceExit:
				    eventDef.EventName = GetName(systemEvent);
				    eventDef.EventDescription = "Geofence exit";
		    		eventDef.EventDomain = MachineDomainType.Artiq;
		    		eventDef.EventType = MachineEventType.Stateless;
			    	eventDef.IsNodeEvent = false;
					break;
				case MachineSystemEventType.ArtiqWithinGeofenceGuardViolation:
				    eventDef.EventName = GetName(systemEvent);
                    eventDef.EventDescription = "Within geofence guard violation";
                    eventDef.EventDomain = MachineDomainType.Artiq;
                    eventDef.EventType = MachineEventType.Stateless;
                    eventDef.IsNodeEvent = false;
                    break;
                default:
					// Reached for any member without a case and for values outside the enum; in
					// the latter case GetName returns null and the message shows empty quotes.
					throw new ArgumentException(string.Format("Event definition for '{0}' not implemented!", GetName(systemEvent)));
			}
			return (eventDef);
		}

        /// <summary>
        /// Backing field for DefaultEventAckMode, initialized to Manual when the type is first
        /// used.
        /// </summary>
        private static EventAckModeType defaultEventAckMode = EventAckModeType.Manual;
    }
}
