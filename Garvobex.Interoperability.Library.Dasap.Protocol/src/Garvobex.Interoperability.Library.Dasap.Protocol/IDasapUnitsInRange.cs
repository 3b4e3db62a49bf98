/*
 * Declares how the unit keeps track of other DASAP units, keyed by their CmId. A unit is added or
 * refreshed either with or without two endpoints. Units can be looked up singly or all at once.
 * The interface also decides whether synchronization or sending OTA data to a counterpart is
 * allowed, and records when a synchronization starts and completes.
 */
using System;
using System.Net;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// The DASAP units this unit has heard from.
    /// </summary>
    public interface IDasapUnitsInRange
    {
        void AddUnitOrUpdate(ServiceProviderType serviceProviderType, ulong dasapUnitCmId);
        void AddUnitOrUpdate(ServiceProviderType serviceProviderType, IPEndPoint rxNic, IPEndPoint ipEndPoint, ulong dasapUnitCmId);
        DasapUnitInfo GetUnit(ulong dasapUnitCmId);
        DasapUnitInfo[] GetUnitsInRange();
        bool IsUnitInRange(ulong dasapUnitCmId);
        bool IsSynchronizationAllowed(ulong dasapUnitCmId, DateTime lastUpdateOfCounterpartsQueues, DateTime lastUpdateOfLocalQueues);
        bool IsSendOtaDataToProviderTypeAllowed(ulong counterpartCmId, ServiceProviderType ourServiceProviderType);
        void UpdateSynchronizationStartedTimestamp(ulong dasapUnitCmId);
        void UpdateSynchronizationCompleteTimestamp(ulong dasapUnitCmId);
    }
}
