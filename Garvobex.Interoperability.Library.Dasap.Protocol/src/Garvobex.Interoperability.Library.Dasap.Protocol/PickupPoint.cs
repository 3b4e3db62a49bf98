/*
 * Wires a pickup point together: StartPickupPoint builds an OtaQueueHandler from the
 * configuration, restores persisted queue data into it, subscribes to its transmit-queue and
 * server-change events, and creates a mobile or modem executive that shares that handler. A
 * one-second timer drains the receive queue into the trace log. Queue changes reach subscribers as
 * message counts, and server changes as the list of connected servers. StartPickupPoint must run
 * before the Send*, UpdateQueueStatus and ReportCmIdAssigned paths, which use queueHandler or
 * executive without null checks. StopPickupPoint queues a shutdown event, stops the executive and
 * clears both fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Receives server UTC time reports and CMID assignments through the two interfaces; both
    /// handlers use executive or queueHandler, so they depend on StartPickupPoint having run.
    /// </summary>
    public class PickupPoint : IReportDasapServerUtcTime, IReportCmIdAssigned
    {
        public enum PickupPointType { MobilePickupPoint = 0, ModemPickupPoint }
        /// <summary>
        /// UpdateQueueStatus passes the count of transmit-queue items addressed to any CMID other
        /// than GatewayCmid first, and the count addressed to GatewayCmid second.
        /// </summary>
        public delegate void QueueStatusUpdateEvent(int toMachinesCount, int toGatewayCount);
        public delegate void ServerStatusUpdateEvent(DasapServerPresentationInfo[] dasapServerPresentationInfo);
        public event QueueStatusUpdateEvent OnQueueStatusUpdateEvent;
        public event ServerStatusUpdateEvent OnServerStatusUpdateEvent;

        /// <summary>
        /// Created in StartPickupPoint; null before start and after StopPickupPoint, which is why
        /// the getters and dump methods check it.
        /// </summary>
        private OtaQueueHandler queueHandler; // The master list of queues.
        private DasapExecutiveBase executive;
        private System.Threading.Timer rxDequeueTimer;

        // Configuration values
        private IDasapConfiguration _Configuration;
        /// <summary>
        /// Holds 30 until StartPickupPoint overwrites it with the configured value;
        /// ReportDasapServerUtcTime uses it as a symmetric window around the local clock.
        /// </summary>
        private int AllowedTimeDiff = 30; // In seconds
        /// <summary>
        /// Every event message built here is addressed to this CMID, and UpdateQueueStatus counts
        /// queues to it as gateway traffic.
        /// </summary>
        private uint GatewayCmid = 1;


        public PickupPoint(IDasapConfiguration configuration)
        {
            this._Configuration = configuration;
        }

        /// <summary>
        /// Runs on a timer thread once a second and dequeues until the handler reports nothing
        /// left, so one tick drains every pending message; received items are only written to the
        /// trace log here.
        /// </summary>
        private void OnRxDequeueTimer(object sender)
        {
            OtaQueueHandler queueHandler = this.queueHandler; // StopPickupPoint may set the field to null meanwhile
            if (queueHandler != null)
            {
                ulong fromCmId;
                OtaQueueItem queueItem;
                while (queueHandler.DequeueOtaRxQueueMessage(out fromCmId, out queueItem))
                {
                    ApplicationLog.WriteTraceToLogger("PickupPoint", string.Format("FromCmId={0}, QueueItem={1}",
                                                      fromCmId, queueItem.ToString()));
                }
            }
        }

        public DasapExecutiveBase DasapExecutive
        {
            get { return executive; }
        }
        public OtaQueueHandler QueueHandler
        {
            get { return queueHandler; }
        }


        /// <summary>
        /// Order matters: the queue handler must exist before the persistence handler and the
        /// executives take it, and the executive's CmId is copied from the handler afterwards.
        /// Exceptions are logged and rethrown, and any fields assigned before the failure keep
        /// their values.
        /// </summary>
        public void StartPickupPoint(PickupPointType pickupPointType)
        {
            ApplicationLog.WriteTrace("Pickup Point Starting");
            try
            {
                DasapUdp.BroadcastPort = _Configuration.BroadcastPort;

                int maxOtaMessagesInEachPutRequest = _Configuration.MaxNumberOfOtaMessagesInEachPutRequest;
                ulong cmId = _Configuration.CMID;
                queueHandler = new OtaQueueHandler(cmId, maxOtaMessagesInEachPutRequest);
                
                ApplicationLog.WriteTrace("Restoring data from file...");
                // The log lines around it make this construction the restore step; the instance is
                // not kept in a field.
                OtaQueuePersistenceHandler queuePersistenceHandler = new OtaQueuePersistenceHandler(queueHandler, _Configuration);
                ApplicationLog.WriteTrace("Restoring done!");

                // Enqueue and dequeue share one handler, so every transmit-queue change refreshes
                // the published counts.
                queueHandler.OnOtaTxQueueDequeue += new OnOtaTxQueueEnqueueDequeueEvent(TxQueueOnChangeEvent);
                queueHandler.OnOtaTxQueueEnqueue += new OnOtaTxQueueEnqueueDequeueEvent(TxQueueOnChangeEvent);
                queueHandler.OnGotDasapServer += new OnDasapServerChange(QueueHandler_OnGotDasapServer);
                queueHandler.OnLostDasapServer += new OnDasapServerChange(QueueHandler_OnLostDasapServer);

                // Any value other than MobilePickupPoint selects the modem executive; in both
                // branches the queue handler is passed for two constructor roles.
                if (pickupPointType == PickupPointType.MobilePickupPoint)
                {
                    executive = new MobilePickupPointDasapExecutive(queueHandler, queueHandler, _Configuration);
                }
                else
                {
                    executive = new ModemPickupPointDasapExecutive(queueHandler.CmId, queueHandler, queueHandler, _Configuration);
                }
                executive.CmId = queueHandler.CmId;
                executive.MachineSerialNumber = _Configuration.MachineSerialNumber;

                // First tick one second after start, then once a second until StopPickupPoint
                // disposes the timer.
                this.rxDequeueTimer = new Timer(this.OnRxDequeueTimer, null, TimeSpan.FromMilliseconds(1000), TimeSpan.FromMilliseconds(1000));

                AllowedTimeDiff = _Configuration.MaxAllowedTimeDiffFromGatewayInSeconds;

                // Start the state machine.
                executive.Start(true, true); // execExceptions set to true to get information if any exception occurs.

                // A CmId of 0 skips the startup event, so nothing is queued to the gateway until a
                // CMID is known.
                if (queueHandler.CmId != 0)
                {
                    SendStartupEvent(queueHandler, GatewayCmid);
                }
                // Call update state call back.
                OnServerStatusUpdateEvent?.Invoke(executive.GetConnectedDasapServersInfo());
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError("Error on Pickup Point Starting: " + e.ToString());
                throw;
            }
            ApplicationLog.WriteTrace("Pickup Point init done");
        }

        /// <summary>
        /// The server CMID is ignored; the full connected-server list is published again.
        /// QueueHandler_OnGotDasapServer below does the same.
        /// </summary>
        private void QueueHandler_OnLostDasapServer(ulong serverCmId)
        {
            OnServerStatusUpdateEvent?.Invoke(executive.GetConnectedDasapServersInfo());
        }

        private void QueueHandler_OnGotDasapServer(ulong serverCmId)
        {
            OnServerStatusUpdateEvent?.Invoke(executive.GetConnectedDasapServersInfo());
        }

        /// <summary>
        /// UpdateQueueStatus invokes the event without its own null check, so this test keeps it
        /// from being called with no subscriber.
        /// </summary>
        private void TxQueueOnChangeEvent()
        {
            if (OnQueueStatusUpdateEvent != null)
                UpdateQueueStatus();
        }

        /// <summary>
        /// The shutdown event is queued before executive.Stop so that it is in the queue when the
        /// executive stops. Errors are logged and not rethrown, unlike in StartPickupPoint;
        /// afterwards the Send* methods would hit a null queueHandler.
        /// </summary>
        public void StopPickupPoint()
        {
            ApplicationLog.WriteTrace("Pickup Point stopping");
            try
            {
                if (queueHandler != null)
                {
                    if (queueHandler.CmId != 0)
                    {
                        SendShutdownEvent(queueHandler, GatewayCmid);
                    }
                }

                if (executive != null)
                {
                    // This will make the current executive to go to sleep, 
                    // and together with send of the event, the logg event will be saved on disk
                    executive.Stop();
                }
                executive = null; // Make sure GC will collect the executive.
                queueHandler = null; 
                // A timer callback already running keeps its local copy of the handler, so
                // clearing the field first does not break it.
                if (this.rxDequeueTimer != null)
                    this.rxDequeueTimer.Dispose();
                this.rxDequeueTimer = null;

                System.GC.Collect();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError("Error on Pickup Point Closing: " + e.ToString());
            }
            ApplicationLog.WriteTrace("Pickup Point stopped");
        }


        /// <summary>
        /// Returns "-" while the pickup point is not started; the two methods below follow the same
        /// rule.
        /// </summary>
        public string GetRxQueueStringDump()
        {
            string rxQueueString = "-";
            if (queueHandler != null)
            {
                rxQueueString = queueHandler.GetRxQueuesStringDump();
            }
            return rxQueueString;
        }
        public string GetTxQueueStringDump()
        {
            string txQueueString = "-"; 
            if (queueHandler != null)
            {
                txQueueString = queueHandler.GetTxQueuesStringDump();
            }
            return txQueueString;
        }
        public string GetRxSnStringDump()
        {
            string rxSnString = "-";
            if (queueHandler != null)
            {
                rxSnString = queueHandler.GetRxSnStringDump();
            }
            return rxSnString;
        }

        /// <summary>
        /// Queues a definition message, then a report message with value 0 stamped with
        /// TimeOffsetHandler.UtcNow, in that order, to ToCmID; the shutdown and modem event methods
        /// below follow the same two-message pattern.
        /// </summary>
        private void SendStartupEvent(OtaQueueHandler queueHandler, uint ToCmID)
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendStartupEvent");
            var logg_def = new OtaPutMachineEventDefinitionRequest(
                    "ArtiqStartupEvent",
                    OtaPutMachineEventDefinitionRequest.MachineEventType.BatchState,
                    "Application start",
					0);
            var logg_rep = new OtaPutMachineEventReportRequest(
                    "ArtiqStartupEvent",
                    OtaPutMachineEventReportRequest.MachineEventLevelType.CurrentState,
                    0,
                    0,
                    TimeOffsetHandler.UtcNow,
                    new MachineRegister[0]);

            queueHandler.AddOtaMessageToTxQueue(ToCmID, logg_def, new KeyValuePair<string, string>[0]);
            queueHandler.AddOtaMessageToTxQueue(ToCmID, logg_rep, new KeyValuePair<string, string>[0]);

        }

        private void SendShutdownEvent(OtaQueueHandler queueHandler, uint ToCmID)
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendShutdownEvent");
            var logg_def = new OtaPutMachineEventDefinitionRequest(
                "ArtiqShutdownEvent",
                OtaPutMachineEventDefinitionRequest.MachineEventType.BatchState,
                "Application shutdown",
				0);
            var logg_rep = new OtaPutMachineEventReportRequest(
                "ArtiqShutdownEvent",
                OtaPutMachineEventReportRequest.MachineEventLevelType.CurrentState,
                0,
                0,
                TimeOffsetHandler.UtcNow,
                new MachineRegister[0]);

            queueHandler.AddOtaMessageToTxQueue(ToCmID, logg_def, new KeyValuePair<string, string>[0]);
            queueHandler.AddOtaMessageToTxQueue(ToCmID, logg_rep, new KeyValuePair<string, string>[0]);

        }
        /// <summary>
        /// Reports value 1 for the modem connection event; SendModemDisconnectedEvent reuses the
        /// same event name and definition with value 0, so both states share one event.
        /// </summary>
        public void SendModemConnectedEvent()
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendModemConnectedEvent");
            var logg_def = new OtaPutMachineEventDefinitionRequest(
                "ArtiqModemConnectedEvent",
                OtaPutMachineEventDefinitionRequest.MachineEventType.Message,
                "Application modem connection",
				0);
            var logg_rep = new OtaPutMachineEventReportRequest(
                "ArtiqModemConnectedEvent",
                OtaPutMachineEventReportRequest.MachineEventLevelType.CurrentState,
                0,
                1,
                TimeOffsetHandler.UtcNow,
                new MachineRegister[0]);

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_def, new KeyValuePair<string, string>[0]);
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_rep, new KeyValuePair<string, string>[0]);

        }
        public void SendModemDisconnectedEvent()
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendModemDisconnectedEvent");
            var logg_def = new OtaPutMachineEventDefinitionRequest(
                "ArtiqModemConnectedEvent",
                OtaPutMachineEventDefinitionRequest.MachineEventType.Message,
                "Application modem connection",
				0);
            var logg_rep = new OtaPutMachineEventReportRequest(
                "ArtiqModemConnectedEvent",
                OtaPutMachineEventReportRequest.MachineEventLevelType.CurrentState,
                0,
                0,
                TimeOffsetHandler.UtcNow,
                new MachineRegister[0]);

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_def, new KeyValuePair<string, string>[0]);
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_rep, new KeyValuePair<string, string>[0]);
        }
        /// <summary>
        /// A separate failure event with value 0, defined as BatchState like the startup and
        /// shutdown events rather than Message like the connection event.
        /// </summary>
        public void SendModemConnectionFailedEvent()
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendModemConnectionFailedEvent");
            var logg_def = new OtaPutMachineEventDefinitionRequest(
                "ArtiqModemFailEvent",
                OtaPutMachineEventDefinitionRequest.MachineEventType.BatchState,
                "Application modem connection failed",
				0);
            var logg_rep = new OtaPutMachineEventReportRequest(
                "ArtiqModemFailEvent",
                OtaPutMachineEventReportRequest.MachineEventLevelType.CurrentState,
                0,
                0,
                TimeOffsetHandler.UtcNow,
                new MachineRegister[0]);

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_def, new KeyValuePair<string, string>[0]);
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, logg_rep, new KeyValuePair<string, string>[0]);
        }

        //called when queues are modified
        private void UpdateQueueStatus() //call OnQueueStatusUpdateEvent delegate to update GUI with latest queue status
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "updateQueueStatus");
            // Example: a queue to CMID 1 holding 3 items and a queue to CMID 5 holding 2 items
            // give txToServerCount 3 and txToMachineCount 2.
            OtaQueueInfo[] txQueueItems = queueHandler.GetTxQueueItems();

            int txToServerCount = 0;
            int txToMachineCount = 0;
            foreach (OtaQueueInfo queueInfo in txQueueItems)
            {
                if (queueInfo.ToCmId == GatewayCmid)
                {
                    txToServerCount = txToServerCount + queueInfo.OtaQueueItems.Length;
                }
                else
                {
                    txToMachineCount = txToMachineCount + queueInfo.OtaQueueItems.Length;
                }
            }
            // The machine count goes first to match the delegate's parameter order.
            this.OnQueueStatusUpdateEvent(txToMachineCount, txToServerCount);
        }

        /// <summary>
        /// A Machine provider sets the clock to any reported time from any sender type. Both pickup
        /// point types adopt only Gateway time, and only outside the allowed window; any other
        /// provider type ignores the report.
        /// </summary>
        public void ReportDasapServerUtcTime(ulong fromServerCmId, ServiceProviderType type, DateTime utcTime)
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "ReportDasapServerUtcTime");
            if (executive.ServiceProvider == ServiceProviderType.Machine)
            {
                // Adjust computer time to the reported server time.
                TimeFunctions.SetSystemTime(utcTime);
                return;
            }
            if (executive.ServiceProvider == ServiceProviderType.MobilePickupPoint || executive.ServiceProvider == ServiceProviderType.ModemPickupPoint)
            {
                // Adopt time from gateway
                if (type == ServiceProviderType.Gateway)
                {
                    // Positive when the local clock is ahead. Example: window 30, local 12:00:45,
                    // gateway 12:00:00 gives dT 45, which is outside the window, so the clock is
                    // set; a dT of exactly 30 leaves it alone.
                    double dT = TimeOffsetHandler.UtcNow.Subtract(utcTime).TotalSeconds;
                    if (dT > AllowedTimeDiff || dT < (-AllowedTimeDiff))
                    {
                        TimeFunctions.SetSystemTime(utcTime);
                    }
                }
            }
        }

        /// <summary>
        /// The queue handler is updated before the configuration value, and both steps need
        /// StartPickupPoint to have run.
        /// </summary>
        public void ReportCmIdAssigned(ulong assignedCmId)
        {
            ApplicationLog.WriteTraceToLogger("PickupPoint", "ReportCmIdAssigned");
            this.queueHandler.ReportCmIdAssigned(assignedCmId);
            this._Configuration.CMID = assignedCmId;
        }
    }
}
