using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Keeps track of all Dasap UUTs in range, and have right to initiate synchronization.
    /// </summary>
    public class DasapUnitsInRange : IDasapUnitsInRange
    {
        /// <summary>
        /// Kept from the constructor argument; the timeouts below are copied out of it once and
        /// never re-read.
        /// </summary>
        IDasapConfiguration _Configuration;
        private readonly TimeSpan _synchronizationBlockTimeoutIfNoNewData;
        private readonly TimeSpan _synchronizationBlockTimeoutIfNewData;
        private readonly TimeSpan _inRangeTimeout;


        /// <summary>
        /// A new (In range) server has occured in the propability buffer list
        /// In both UI updates and Discovery Server filtering
        /// </summary>
        public event EventHandler<DasapUnitInfo> NewUnitAdded;

        /// <summary>
        /// Raise new unit event safely
        /// </summary>
        /// <param name="addedUnit"></param>
        protected virtual void RaiseNewUnitAddedEvent(DasapUnitInfo addedUnit)
        {
            this.NewUnitAdded?.Invoke(this, addedUnit);
        }


        public event EventHandler<DasapUnitInfo> UnitWentOnline;

        protected virtual void RaiseUnitWentOnlineEvent(DasapUnitInfo unit)
        {
            this.UnitWentOnline?.Invoke(this, unit);
        }


        public event EventHandler<DasapUnitInfo> UnitUpdated;

        protected virtual void RaiseUnitUpdatedEvent(DasapUnitInfo updatedUnit)
        {
            this.UnitUpdated?.Invoke(this, updatedUnit);
        }

        /// <summary>
        /// Keyed by unit CmId. Entries are only ever added, never removed, so a silent unit stays
        /// here and just drops out of the in-range checks once its UtcTime is older than
        /// _inRangeTimeout. Access is not synchronized; the checks are meant to run on the single
        /// Dasap Connector thread.
        /// </summary>
        private Dictionary<ulong, DasapUnitInfo> _dasapServerInfos = new Dictionary<ulong, DasapUnitInfo>();

        public DasapUnitsInRange(IDasapConfiguration configuration)
        {
            this._Configuration = configuration;

            // Any exception while reading the configuration resets all three timeouts to their
            // defaults, including values that were already read successfully.
            try
            {
                var minTimeBetweenSynchronization
                    = configuration.MinTimeBetweenSynchronizationMillis;
                // Milliseconds to TimeSpan, e.g. 30000 gives 30 seconds.
                this._synchronizationBlockTimeoutIfNoNewData
                    = new TimeSpan(0, 0, 0, 0, minTimeBetweenSynchronization);

                minTimeBetweenSynchronization
                    = configuration.MinTimeBetweenSynchronizationIfNewDataMillis;
                this._synchronizationBlockTimeoutIfNewData
                    = new TimeSpan(0, 0, 0, 0, minTimeBetweenSynchronization);

                var unitInRangeTimeout
                    = configuration.UnitInRangeTimeoutMillis;
                this._inRangeTimeout
                    = new TimeSpan(0, 0, 0, 0, unitInRangeTimeout);
            }
            catch
            {
                ApplicationLog.WriteError("Unable to read synchronization timeout settings from configuration file. Invalid values!");
                this._synchronizationBlockTimeoutIfNoNewData
                    = new TimeSpan(0, 0, 0, 0, 30000); //Defaults to 30 seconds

                this._synchronizationBlockTimeoutIfNewData
                    = new TimeSpan(0, 0, 0, 0, 5000); //Defaults to 5 seconds

                this._inRangeTimeout
                    = new TimeSpan(0, 0, 0, 0, 10000); //Defaults to 10 seconds
            }
        }

        /// <summary>
        /// This method should be called in order to ensure that the specified Dasap unit is in the list of known units in range.
        /// </summary>
        /// <param name="dasapUnitCmId">The unit to handle.</param>
        /// <param name="rxNic"></param>
        /// <param name="ipEndPoint"></param>
        public void AddUnitOrUpdate(UInt64 dasapUnitCmId, IPEndPoint rxNic, IPEndPoint ipEndPoint)
        {
            // Forwards with provider type Undefined; an existing entry keeps its stored type, and
            // an Undefined entry takes the first real type reported later.
            this.AddUnitOrUpdate(ServiceProviderType.Undefined, rxNic, ipEndPoint, dasapUnitCmId);
        }
        
        /// <summary>
        /// This method should be called in order to ensure that the specified Dasap unit is in the list of known units in range.
        /// </summary>
        /// <param name="serviceProviderType">The type of service provider unit.</param>
        /// <param name="dasapUnitCmId">The unit to handle.</param>
        public void AddUnitOrUpdate(ServiceProviderType serviceProviderType, UInt64 dasapUnitCmId)
        {
            // Null endpoints leave the stored endpoints of an existing unit unchanged.
            this.AddUnitOrUpdate(serviceProviderType, null, null, dasapUnitCmId, null, null);
        }

        /// <summary>
        /// This method should be called in order to ensure that the specified Dasap unit is in the list of known units in range.
        /// </summary>
        /// <param name="serviceProviderType">The type of service provider unit.</param>
        /// <param name="rxNic"></param>
        /// <param name="ipEndPoint"></param>
        /// <param name="dasapUnitCmId">The unit to handle.</param>
        public void AddUnitOrUpdate(ServiceProviderType serviceProviderType, IPEndPoint rxNic, IPEndPoint ipEndPoint, UInt64 dasapUnitCmId)
        {
            this.AddUnitOrUpdate(serviceProviderType, rxNic, ipEndPoint, dasapUnitCmId, null, null);
        }

        /// <summary>
        /// Adds a unit on first sight and raises NewUnitAdded. For a known unit it refreshes its
        /// last-seen time and fills in whatever is supplied. Both sync timestamps start at
        /// DateTime.MinValue, so a new unit sorts first in the synchronization queue and passes the
        /// block timeouts.
        /// </summary>
        public void AddUnitOrUpdate(ServiceProviderType serviceProviderType, IPEndPoint rxNic, IPEndPoint ipEndPoint, UInt64 dasapUnitCmId, string machineName, string machineSerial)
        {
            DasapUnitInfo newUnitInfo;

            if (!this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                newUnitInfo = new DasapUnitInfo();
                newUnitInfo.ServiceProvider = serviceProviderType;
                newUnitInfo.UtcTime = TimeOffsetHandler.UtcNow;
                newUnitInfo.LocalIpEndPoint = rxNic;
                newUnitInfo.UnitEndPoint = ipEndPoint;
                newUnitInfo.ServerCmId = dasapUnitCmId;
                newUnitInfo.LastSynchronizationCompleteUtcTime = DateTime.MinValue;
                newUnitInfo.LastSynchronizationStartedUtcTime = DateTime.MinValue;
                newUnitInfo.MachineName = machineName;
                newUnitInfo.MachineSerial = machineSerial;

                // Stored before the event is raised, so handlers can already look the unit up.
                this._dasapServerInfos.Add(dasapUnitCmId, newUnitInfo);
                ApplicationLog.WriteTrace($"Added unit {dasapUnitCmId} with name {machineName} and serial {machineSerial}");

                this.RaiseNewUnitAddedEvent(newUnitInfo);
            }
            else   //Update existing
            {
                var info = this._dasapServerInfos[dasapUnitCmId];
                var unitUpdated = false;

                // A null or empty name never overwrites a known one, and only a real change raises
                // UnitUpdated.
                if ((info.MachineName != machineName) && !String.IsNullOrEmpty(machineName))
                {
                    info.MachineName = machineName;
                    unitUpdated = true;
                }

                if ((info.MachineSerial != machineSerial) && !String.IsNullOrEmpty(machineSerial))
                {
                    info.MachineSerial = machineSerial;
                    unitUpdated = true;
                }

                // Must run before UtcTime is refreshed below, otherwise the elapsed time would
                // always be near zero. Example: with a 10 s in-range timeout and the unit last
                // seen 12 s ago, UnitWentOnline fires.
                if (TimeOffsetHandler.UtcNow.Subtract(info.UtcTime).Ticks > this._inRangeTimeout.Ticks)
                {
                    info.UtcTime = TimeOffsetHandler.UtcNow;
                    this.RaiseUnitWentOnlineEvent(info);
                }
                // The provider type is set once; after it is no longer Undefined, a different
                // reported type is ignored.
                if (info.ServiceProvider == ServiceProviderType.Undefined)
                {
                    info.ServiceProvider = serviceProviderType;
                }
                if (ipEndPoint != null)
                {
                    info.UnitEndPoint = ipEndPoint;
                }
                if (rxNic != null)
                {
                    info.LocalIpEndPoint = rxNic;
                }
                // Refreshed on every call, and this is what keeps the unit in range.
                info.UtcTime = TimeOffsetHandler.UtcNow;

                // UnitWentOnline and UnitUpdated can both fire for the same call.
                if (unitUpdated)
                {
                    ApplicationLog.WriteTrace($"Updated unit {dasapUnitCmId} with name {machineName} and serial {machineSerial}");
                    this.RaiseUnitUpdatedEvent(info);
                }
            }
        }

        /// <summary>
        /// Unlike AddUnitOrUpdate, this neither refreshes UtcTime nor raises events, and unknown
        /// ids are ignored.
        /// </summary>
        public void UpdateUnitInfo(UInt64 dasapUnitCmId, string machineName, string machineSerial)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var info = this._dasapServerInfos[dasapUnitCmId];

                if(!string.IsNullOrEmpty(machineName))
                {
                    info.MachineName = machineName;
                }

                if (!string.IsNullOrEmpty(machineSerial))
                {
                    info.MachineSerial = machineSerial;
                }
            }
        }

        /// <summary>
        /// This unit is updated after a synchronization is complete
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        public void UpdateSynchronizationCompleteTimestamp(UInt64 dasapUnitCmId)
        {
            // Unknown ids are ignored. A forced synchronization is cleared only here, when a sync
            // completes, not when it starts.
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var info = this._dasapServerInfos[dasapUnitCmId];
                info.LastSynchronizationCompleteUtcTime = TimeOffsetHandler.UtcNow;
                info.ForceSynchronization = false;
            }
        }

        /// <summary>
        /// This unit is updated when a synchronization is started
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        public void UpdateSynchronizationStartedTimestamp(UInt64 dasapUnitCmId)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var info = this._dasapServerInfos[dasapUnitCmId];
                info.LastSynchronizationStartedUtcTime = TimeOffsetHandler.UtcNow;
            }
        }

        /// <summary>
        /// Only known units can be forced; the unit must have been added first.
        /// </summary>
        public void ForceSynchronizationWithUnit(UInt64 dasapUnitCmId)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var info = this._dasapServerInfos[dasapUnitCmId];
                info.ForceSynchronization = true;
            }
        }

        /// <summary>
        /// Returns unit info. Null if the unit is not known.
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        /// <returns></returns>
        public DasapUnitInfo GetUnit(UInt64 dasapUnitCmId)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                return this._dasapServerInfos[dasapUnitCmId];
            }
            return null;
        }

        /// <summary>
        /// Returns a collection of all Dasap units in range.
        /// </summary>
        /// <returns>a collection of all Dasap units in range</returns>
        public DasapUnitInfo[] GetUnitsInRange()
        {
            // Result order follows dictionary enumeration, which is not specified.
            var unitsInRange = new Queue<DasapUnitInfo>();
            var utcNow = TimeOffsetHandler.UtcNow;

            foreach (var item in this._dasapServerInfos)
            {
                // Inclusive bound: a unit last seen exactly _inRangeTimeout ago still counts as in
                // range.
                if (utcNow.Subtract(item.Value.UtcTime).Ticks <= this._inRangeTimeout.Ticks)
                {
                    unitsInRange.Enqueue(item.Value);
                }
            }

            return unitsInRange.ToArray();
        }

        public DasapUnitInfo[] GetUnits()
        {
            // Includes units that are out of range.
            return this._dasapServerInfos.Select(x => x.Value).ToArray();
        }

        /// <summary>
        /// Allow for specification of a longer in range timeout. Used in GetUnitInfoRequest timewindow.
        /// </summary>
        /// <param name="additionalTimeoutMilliseconds"></param>
        /// <returns>True if there is any unit in range.</returns>
        public bool IsUnitsInRange(int additionalTimeoutMilliseconds)
        {
            var utcNow = TimeOffsetHandler.UtcNow;
            // Example: a 10000 ms in-range timeout plus 5000 additional gives a 15 s window. A
            // negative argument shortens the window.
            var inRangeTimeoutTicks = this._inRangeTimeout.Add(new TimeSpan(0, 0, 0, 0, additionalTimeoutMilliseconds)).Ticks;

            foreach (var item in this._dasapServerInfos)
            {
                if (utcNow.Subtract(item.Value.UtcTime).Ticks <= inRangeTimeoutTicks)
                {
                    return true;
                }
            }

            // Also false when no unit is known.
            return false;
        }
        /// <summary>
        /// Determines whether the specified unit to synchronize with can be granted the Dasap service, or if 
        /// any other unit should have the lock (because it has been waiting for a longer time).
        /// 
        /// This method should be called from the single Dasap Connector thread.
        /// </summary>
        /// <param name="unitCmid">The unit to add to the synchronization queue.</param>
        /// <returns>True if the unit can have the lock, otherwise false.</returns>
        public bool IsUnitNextInSynchronizationQueue(UInt64 unitCmid)
        {
            // The GWCmid unit bypasses the queue and is always granted.
            if (unitCmid == PipeInfo.GWCmid) return true; /// If unitCmId = 1 and we only have a few units, it is possible to enter priority queue.

            // Sorted ascending by when the last sync started, so the unit that has waited longest
            // comes first. Units that have never started a sync have MinValue and lead.
            var prioritizedSynchronizationQueue = new SortedList<DateTime, DasapUnitInfo>();
            var utcNow = TimeOffsetHandler.UtcNow;

            foreach (var item in this._dasapServerInfos)
            {
                if (utcNow.Subtract(item.Value.UtcTime).Ticks <= this._inRangeTimeout.Ticks)
                {
                    // SortedList keys must be unique, so ties are broken by moving the unit's
                    // stored start time forward 1 ms. This changes the stored value permanently.
                    // Example: two new units both at MinValue become MinValue and MinValue + 1 ms,
                    // in dictionary enumeration order.
                    while (prioritizedSynchronizationQueue.ContainsKey(item.Value.LastSynchronizationStartedUtcTime))
                    {
                        item.Value.LastSynchronizationStartedUtcTime = item.Value.LastSynchronizationStartedUtcTime.AddMilliseconds(1);
                    }
                    prioritizedSynchronizationQueue.Add(item.Value.LastSynchronizationStartedUtcTime, item.Value);
                }
            }

            // With no unit in range, any caller is granted, even one that is itself out of range.
            if (prioritizedSynchronizationQueue.Count == 0)
                return true;

            var nextUnit = prioritizedSynchronizationQueue.Values[0];   // This will the unit that has been waiting for the longest time (since last sync. started)
            // An out-of-range unit is never in the queue, so it gets false whenever the queue is
            // not empty.
            return (nextUnit.ServerCmId == unitCmid);
        }

        /// <summary>
        /// This method should be called from the single Dasap Connector thread.
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        /// <returns></returns>
        public bool IsUnitInRange(UInt64 dasapUnitCmId)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var utcNow = TimeOffsetHandler.UtcNow;
                var info = this._dasapServerInfos[dasapUnitCmId];
                if (utcNow.Subtract(info.UtcTime).Ticks <= this._inRangeTimeout.Ticks)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method should be called from the single Dasap Connector thread.
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        /// <param name="unitInfo">The unit that was specified if it is in range.</param>
        /// <returns></returns>
        public bool IsUnitInRange(UInt64 dasapUnitCmId, out DasapUnitInfo unitInfo)
        {
            // unitInfo is set for any known unit, even when the method returns false because it is
            // out of range. It is null only for unknown ids.
            unitInfo = null;
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var utcNow = TimeOffsetHandler.UtcNow;
                var info = this._dasapServerInfos[dasapUnitCmId];
                unitInfo = info;
                if (utcNow.Subtract(info.UtcTime).Ticks <= this._inRangeTimeout.Ticks)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method should be called from the single Dasap Connector thread.
        /// </summary>
        /// <param name="dasapUnitCmId"></param>
        /// <param name="lastUpdateOfCounterpartsQueues">The UTC time timestamp of the latest update of the queues of the unit that we want to synchronize with.</param>
        /// <param name="lastUpdateOfLocalQueues">The UTC time timestamp of the latest update of the local queues.</param>
        /// <returns></returns>
        public bool IsSynchronizationAllowed(ulong dasapUnitCmId, DateTime lastUpdateOfCounterpartsQueues, DateTime lastUpdateOfLocalQueues)
        {
            if (this._dasapServerInfos.ContainsKey(dasapUnitCmId))
            {
                var info = this._dasapServerInfos[dasapUnitCmId];
                var msSinceLastSynchCompleted = TimeOffsetHandler.UtcNow.Subtract(info.LastSynchronizationCompleteUtcTime).TotalMilliseconds;
                // Absolute value, so a completion time later than now still counts as elapsed
                // time. With a completion time of MinValue, the difference exceeds both block
                // timeouts.
                msSinceLastSynchCompleted = (msSinceLastSynchCompleted < 0) ? (msSinceLastSynchCompleted * -1) : msSinceLastSynchCompleted;

                // Checked before the queue and the timeouts. The flag stays set until
                // UpdateSynchronizationCompleteTimestamp.
                if (info.ForceSynchronization)
                {
                    return true;    /// Do not check if we are next in queue - we want to synch specifically with this unit, e.g. the result of a call from other API e.g. GetEstimatedRouteTime
                }

                // The queue check can shift stored start times.
                if(!this.IsUnitNextInSynchronizationQueue(dasapUnitCmId))
                {
                    return false;
                }

                // In order to justify a new synchnronization, we required new data in either side (local side or counterpart).
                if ((lastUpdateOfCounterpartsQueues.Ticks > info.LastSynchronizationCompleteUtcTime.Ticks) ||
                    (lastUpdateOfLocalQueues.Ticks >= info.LastSynchronizationCompleteUtcTime.Ticks))
                {
                    // New data means the counterpart updated strictly after the last completion,
                    // or the local side updated at or after it. Example with defaults: a sync
                    // completed 8 s ago is repeated now if there is new data (5 s block), but
                    // without new data only after 30 s. Both comparisons are strict, so exactly
                    // 5000 ms is not enough.
                    if (msSinceLastSynchCompleted > this._synchronizationBlockTimeoutIfNewData.TotalMilliseconds)
                    {
                        return true;
                    }
                } else
                {
                    if (msSinceLastSynchCompleted > this._synchronizationBlockTimeoutIfNoNewData.TotalMilliseconds)
                        /// There are no new data to update. We still need to check with the other unit, since we cannot tell have recieved ALL data.
                        /// This kind of junction should only occur "sometimes" for slow OTA connections...
                    {
                        return true;
                    }
                }
            }
            else
            {
                // A unit not yet known is always allowed.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Defines the logic for whether the Gateway should synchronize pipes of other units with each other.
        /// E.g. if the unit counterpart is Machine then another moble device should not be forced to synchronize new data with the Radio
        /// This method is part of an optimize network usage.
        /// OBS - "synchronization" includes pulling and pushing data
        /// Should be called from the single Dasap Connector thread.
        /// </summary>
        /// <param name="counterpartCmId">The unit </param>
        /// <param name="ourServiceProviderType"></param>
        /// <returns>True if a synchronization between two units should be initiated</returns>
        public bool IsSynchronizationOfOtherUnitsPipesAllowed(UInt64 counterpartCmId, ServiceProviderType ourServiceProviderType)
        {
            var returnVal = true;

            // When we are a Machine, this is always allowed. Otherwise it is refused for an
            // unknown counterpart or a Machine counterpart.
            if (ourServiceProviderType != ServiceProviderType.Machine)
            {
                var unit = this.GetUnit(counterpartCmId);
                if (unit == null || unit.ServiceProvider == ServiceProviderType.Machine)
                {
                    returnVal = false;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Defines in which situations a unit should respond to OTA data addressed to the unit's provider type
        /// </summary>
        /// <param name="counterpartCmId"></param>
        /// <param name="ourServiceProviderType"></param>
        /// <returns></returns>
        public bool IsSendOtaDataToProviderTypeAllowed(ulong counterpartCmId, ServiceProviderType ourServiceProviderType)
        {
            var unit = this.GetUnit(counterpartCmId);

            // An unknown counterpart is refused, while a known counterpart of type Undefined is
            // allowed.
            return unit == null ? false : IsSendOtaDataToProviderTypeAllowed(unit.ServiceProvider, ourServiceProviderType);
        }
        /// <summary>
        /// Defines in which situations a unit should respond to OTA data addressed to the unit's provider type
        /// </summary>
        /// <param name="counterpartUnitServiceProviderType"></param>
        /// <param name="ourServiceProviderType"></param>
        /// <returns></returns>
        public bool IsSendOtaDataToProviderTypeAllowed(ServiceProviderType counterpartUnitServiceProviderType, ServiceProviderType ourServiceProviderType)
        {
            // Each known type accepts every other type plus Undefined, but not its own type. An
            // Undefined local unit accepts all types. Any other enum value gives false.
            var returnVal = false;

            switch (ourServiceProviderType)
            {
                case ServiceProviderType.Gateway:
                    if (counterpartUnitServiceProviderType == ServiceProviderType.Undefined ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Machine ||
                        counterpartUnitServiceProviderType == ServiceProviderType.MobilePickupPoint ||
                        counterpartUnitServiceProviderType == ServiceProviderType.ModemPickupPoint)
                    {
                        returnVal = true;
                    }
                    break;
                case ServiceProviderType.Machine:
                    if (counterpartUnitServiceProviderType == ServiceProviderType.Undefined ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Gateway ||
                        counterpartUnitServiceProviderType == ServiceProviderType.MobilePickupPoint ||
                        counterpartUnitServiceProviderType == ServiceProviderType.ModemPickupPoint)
                    {
                        returnVal = true;
                    }
                    break;
                case ServiceProviderType.MobilePickupPoint:
                    if (counterpartUnitServiceProviderType == ServiceProviderType.Undefined ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Gateway ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Machine ||
                        counterpartUnitServiceProviderType == ServiceProviderType.ModemPickupPoint)
                    {
                        returnVal = true;
                    }
                    break;
                case ServiceProviderType.ModemPickupPoint:
                    if (counterpartUnitServiceProviderType == ServiceProviderType.Undefined ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Gateway ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Machine ||
                        counterpartUnitServiceProviderType == ServiceProviderType.MobilePickupPoint)
                    {
                        returnVal = true;
                    }
                    break;
                case ServiceProviderType.Undefined:
                    // Logged on every call while the local type is Undefined.
                    ApplicationLog.WriteWarning("Current unit is of provider type Undefined!");
                    if (counterpartUnitServiceProviderType == ServiceProviderType.Gateway ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Machine ||
                        counterpartUnitServiceProviderType == ServiceProviderType.MobilePickupPoint ||
                        counterpartUnitServiceProviderType == ServiceProviderType.ModemPickupPoint ||
                        counterpartUnitServiceProviderType == ServiceProviderType.Undefined)
                    {
                        returnVal = true;
                    }
                    break;
                default:
                    break;
            }

            return returnVal;
        }
    }
}
