/*
 * Declares 26 system registers whose int values run from 0 to 25 in declaration order, from
 * ArtiqIdleState through ArtiqProcessFailureMessage. The summary says the member names are the
 * wire names. So a rename changes what is sent, and inserting or reordering members changes the
 * numbers of those that follow.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// ARTIQ system registers; the names are register names on the wire.
    /// </summary>
    public enum MachineSystemRegisterType
    {
        ArtiqIdleState,
        ArtiqTrendConfig,
        ArtiqTrendLogset,
        ArtiqSnapshotLogset,
        ArtiqProducingLogset,
        ArtiqHeartbeatLogset,
        ArtiqHeartbeatInterval,
        ArtiqProducingInterval,
        ArtiqStopReason,
        ArtiqStopReasonIsEquipmentRelated,
        ArtiqProducingState,
        ArtiqStoppedState,
        ArtiqClientVersion,
        ArtiqRequestLogsetData,
        ArtiqMachineType,
        ArtiqRequestAllEventDefinitions,
        ArtiqRequestAllRegisterDefinitions,
        ArtiqAccumulatedMaintenanceCost,
        ArtiqTotalInsertedRegisters,
        ArtiqTotalInsertedRegisterArrays,
        ArtiqDailyInsertedRegisters,
        ArtiqDailyInsertedRegisterArrays,
        ArtiqExternalIpAddress,
        ArtiqMachineMeterReading,
        ArtiqAlarmAck,
        ArtiqProcessFailureMessage
    }
}
