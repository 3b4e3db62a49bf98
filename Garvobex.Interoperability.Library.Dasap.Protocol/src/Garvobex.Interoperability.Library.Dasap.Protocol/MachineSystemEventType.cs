/*
 * Declares 21 system events whose int values run from 0 to 20 in declaration order. The summary
 * says the member names are what goes on the wire. So renaming a member changes the sent text, and
 * inserting one shifts the number of every later member.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// ARTIQ system events; the names are event names on the wire.
    /// </summary>
    public enum MachineSystemEventType
    {
        ArtiqStartupEvent,
        ArtiqShutdownEvent,
        ArtiqStoppedEvent,
        ArtiqIdleEvent,
        ArtiqProducingEvent,
        ArtiqTrendEvent,
        ArtiqSnapshotEvent,
        ArtiqProducingHeartbeatEvent,
        ArtiqHeartbeatEvent,
        ArtiqStopReasonReport,
        ArtiqGetOperationJobRequestReport,
        ArtiqManualDataEntryReport,
        ArtiqMaintenanceNeeded,
        ArtiqManualDataEntryNotification,
        ArtiqNoMachineCommunicationEvent,
        ArtiqMachineRegisterQuotaExeeded,
        ArtiqMachineRegisterArrayQuotaExeeded,
        ArtiqProcessFailure,
        ArtiqGeofenceEntry,
        ArtiqGeofenceExit,
        ArtiqWithinGeofenceGuardViolation
    }
}
