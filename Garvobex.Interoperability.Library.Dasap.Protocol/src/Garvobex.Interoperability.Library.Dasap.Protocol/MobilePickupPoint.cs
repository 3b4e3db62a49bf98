/*
 * Runs a mobile DASAP pickup point. StartPickupPoint reads settings from IDasapConfiguration,
 * builds an OtaQueueHandler whose data is restored through OtaQueuePersistenceHandler, wires a
 * MobilePickupPointDasapExecutive to it and starts a DasapMain client around that executive.
 * Machine events are never sent directly; they are queued on the OtaQueueHandler for GatewayCmid,
 * each as definition messages followed by a report. While the point runs, the executive's
 * clock-update and info events are routed back into these queueing methods. StopPickupPoint
 * detaches those handlers, queues a shutdown event, stops the executive and client and drops the
 * queue handler, so the event methods need a successful start first.
 */
using System;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota.Extensions;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class MobilePickupPoint
    {

        private DasapMain _dasapClient;
        /// <summary>
        /// Null until StartPickupPoint builds it and null again after StopPickupPoint; the Send
        /// methods use it without checking.
        /// </summary>
        private OtaQueueHandler _queueHandler;
        public DasapExecutiveBase Executive { get { return executive; } }
        private DasapExecutiveBase executive;
        public DasapMain Client { get { return _dasapClient; } }
        /// <summary>
        /// Static, so every instance shares one counter. SendInfoEvent post-increments it, so the
        /// first info report carries 0, the next 1, and so on.
        /// </summary>
        static short infoEventValue = 0;
        /// <summary>
        /// Destination cmid for every message queued by the Send methods below.
        /// </summary>
        private uint GatewayCmid = 1;
        IDasapConfiguration _Configuration;

        public MobilePickupPoint(IDasapConfiguration configuration)
        {
            _Configuration = configuration;
        }


        /// <summary>
        /// Logs and returns false if any setting cannot be read or any later setup step throws.
        /// Returns true only once the client has started and, for a nonzero CmId, the startup
        /// messages are queued. cmId is passed to both the queue handler and DasapMain.
        /// </summary>
        public bool StartPickupPoint(ulong cmId)
        {
            ApplicationLog.WriteTrace("Pickup Point Starting");

            bool enableBroadcastPing;
            int dasapBroadcastPort, dasapListeningPort, maxNumberOfOtaMessagesInEachPutRequest;
            string artiqInstance;

            // The settings are read in their own try, so a configuration failure is reported
            // separately and returns before any queue, executive or client exists.
            try
            {
                enableBroadcastPing = _Configuration.EnableBroadcastPing;
                artiqInstance = _Configuration.ArtiqInstanceName;
                dasapBroadcastPort = _Configuration.BroadcastPort;
                dasapListeningPort = _Configuration.ListeningPort;
                maxNumberOfOtaMessagesInEachPutRequest = _Configuration.MaxNumberOfOtaMessagesInEachPutRequest;
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError("Failed to load initial setting from configuration file. Unable to start!", exception);
                return false;
            }

            try
            {
				// Create queue handler for the OTA handling
                _queueHandler = new OtaQueueHandler(cmId, maxNumberOfOtaMessagesInEachPutRequest); // (Mobile machine, send PutMachineReportsInTxQueue in chunks)

                ApplicationLog.WriteTrace("Restoring data from file...");
                // The instance is not kept; constructing it with the queue handler and
                // configuration is the restore step announced by the surrounding trace lines.
                new OtaQueuePersistenceHandler(_queueHandler, _Configuration); // Start persistence!

                ApplicationLog.WriteTrace("Restoring done!");

                // The queue handler fills two parameters, so the executive uses one object for
                // both roles. Handlers are attached before DasapMain starts, so clock and info
                // events raised by the running client reach this class.
                executive = new MobilePickupPointDasapExecutive(_queueHandler, _queueHandler, _Configuration);
                Executive.SystemClockUpdated += MobilePickupPointDasapExecutive_SystemClockUpdated;
                Executive.SendInfoEvent += MobilePickupPointDasapExecutive_SendInfoEvent;
                // The executive takes its CmId from the queue handler rather than from the cmId
                // argument.
                executive.CmId = _queueHandler.CmId;
                executive.MachineSerialNumber = _Configuration.MachineSerialNumber;


                int pingBroadcastIntervalMillis = _Configuration.PingBroadcastIntervalMillis;
                int nicRebindIntervalMillis = _Configuration.NicRebindIntervalMillis;

                _dasapClient = new DasapMain(Executive, cmId, enableBroadcastPing, artiqInstance, dasapBroadcastPort, dasapListeningPort, pingBroadcastIntervalMillis, nicRebindIntervalMillis, false);
                _dasapClient.Start();

                // Startup messages are queued only for a nonzero CmId; the same test gates the
                // shutdown event in StopPickupPoint.
                if (_queueHandler.CmId != 0)
                {
                    SendStartupEvent(_queueHandler, GatewayCmid);
                    // The constants and literal text are joined into one format string. {0}
                    // receives the system UTC time and {1} the offset-adjusted TimeOffsetHandler
                    // time, so both clocks appear in one info message.
                    SendInfoEvent(string.Format(DasapExecutiveBase.INFOSTRING_SENDING_STARTUP_TIME_INFO + ". " + DasapExecutiveBase.INFOSTRING_MY + DasapExecutiveBase.INFOSTRING_DATE_TIME_UTC_NOW + ": {0}. " + DasapExecutiveBase.INFOSTRING_MY + DasapExecutiveBase.INFOSTRING_TIME_OFFSET_HANDLER_UTC_NOW + ": {1}.", DateTime.UtcNow, TimeOffsetHandler.UtcNow), OtaPutMachineEventReportRequest.MachineEventLevelType.Normal);
                }
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError("Error on Pickup Point Starting: " + exception.ToString());
                return false;
            }
            ApplicationLog.WriteTrace("Pickup Point init done");

            return true; // It's all okay
        }

        /// <summary>
        /// Ignores its arguments; each clock update queues a NewTimeSync event carrying the current
        /// offset.
        /// </summary>
        private void MobilePickupPointDasapExecutive_SystemClockUpdated(ulong counterpartUnitCmid, EventArgs e)
        {
            SendNewTimeSyncEvent();
        }

        private void MobilePickupPointDasapExecutive_SendInfoEvent(string message, EventArgs e)
        {
            // A null message is dropped instead of being queued as an info register value.
            if (message != null)
                SendInfoEvent(message, OtaPutMachineEventReportRequest.MachineEventLevelType.Normal);
        }


        public void StopPickupPoint()
        {
            ApplicationLog.WriteTrace("Pickup Point stopping");

            // Exceptions are logged and not rethrown, so the method returns normally after
            // logging.
            try
            {
                // Detaching first keeps executive events from reaching the Send methods during
                // shutdown. Those methods use _queueHandler, which is set to null below.
                Executive.SystemClockUpdated -= MobilePickupPointDasapExecutive_SystemClockUpdated;
                Executive.SendInfoEvent -= MobilePickupPointDasapExecutive_SendInfoEvent;

                if (_queueHandler != null && _queueHandler.CmId != 0)
                {
                    // The shutdown event is queued before the executive and client are stopped.
                    SendShutdownEvent(_queueHandler, GatewayCmid);
                }
                if (executive != null)
                    executive.Stop();

				if (_dasapClient!= null)
                _dasapClient.Stop();

                executive = null;
                _queueHandler = null;

                // Lets do a garbage collect, we're closing down!
                GC.Collect();
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError("Error on Pickup Point Closing: " + exception.ToString());
            }
            ApplicationLog.WriteTrace("Pickup Point stopped");
        }





        #region Events (Artiq Specific!)

        /// <summary>
        /// Queues three messages in order: the event definition, the Version register definition,
        /// then the report whose single register holds versionNumber. The report refers to both by
        /// the same name strings.
        /// </summary>
        private void SendStartupEvent(OtaQueueHandler queueHandler, uint ToCmID)
        {
            string versionNumber = "0.9.1";

            ApplicationLog.WriteTraceToLogger("PickupPoint", "SendStartupEvent");

            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("ArtiqStartupEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Application start");
            OtaPutMachineRegisterDefinitionRequest eventRegisterVersion = new OtaPutMachineRegisterDefinitionRequest("Version", MachineDataType.ASCII, 0, "Version", "");

            MachineRegister[] machineRegisters = new MachineRegister[1] {
                new MachineRegister("Version", 0, MachineDataType.ASCII, new object[] { versionNumber })
            };

            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("ArtiqStartupEvent", OtaPutMachineEventReportRequest.MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, machineRegisters);

            
            queueHandler.AddOtaMessageToTxQueue(ToCmID, machineEvent);
            queueHandler.AddOtaMessageToTxQueue(ToCmID, eventRegisterVersion);
            queueHandler.AddOtaMessageToTxQueue(ToCmID, MachineEventReport);
        }

        /// <summary>
        /// Shutdown carries no register, so only the definition and a report with an empty register
        /// array are queued.
        /// </summary>
        private void SendShutdownEvent(OtaQueueHandler queueHandler, uint ToCmID)
        {
            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("ArtiqShutdownEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Application shutdown");
            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("ArtiqShutdownEvent", OtaPutMachineEventReportRequest.MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0]);
            
            queueHandler.AddOtaMessageToTxQueue(ToCmID, machineEvent);
            queueHandler.AddOtaMessageToTxQueue(ToCmID, MachineEventReport);
        }


        /// <summary>
        /// Call only between a successful StartPickupPoint and StopPickupPoint, because
        /// _queueHandler is null outside that span.
        /// </summary>
        public void SendPowerDownEvent()
        {
            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("ArtiqPowerDownEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Device suspended");
            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("ArtiqPowerDownEvent", OtaPutMachineEventReportRequest.MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0]);

            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, machineEvent);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, MachineEventReport);
        }

        /// <summary>
        /// Mirrors SendPowerDownEvent with its own event name and description.
        /// </summary>
        public void SendPowerUpEvent()
        {
            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("ArtiqPowerUpEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Device unsuspended");
            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("ArtiqPowerUpEvent", OtaPutMachineEventReportRequest.MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0]);

            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, machineEvent);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, MachineEventReport);
        }

        /// <summary>
        /// Reached from the SystemClockUpdated handler. The register value is
        /// TimeOffsetHandler.OffsetInSeconds, read when the event is built.
        /// </summary>
        private void SendNewTimeSyncEvent()
        {
            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("NewTimeSync", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "New DASAP time sync received");
            OtaPutMachineRegisterDefinitionRequest eventRegisterDasapSyncOffset = new OtaPutMachineRegisterDefinitionRequest("DasapSyncOffset", MachineDataType.INTEGER, 0, "DASAP sync offset", "");
            MachineRegister[] machineRegisters = new MachineRegister[1] {
                new MachineRegister("DasapSyncOffset", 0, MachineDataType.INTEGER, new object[] { TimeOffsetHandler.OffsetInSeconds })
            };
            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("NewTimeSync", OtaPutMachineEventReportRequest.MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, machineRegisters);

            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, machineEvent);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, eventRegisterDasapSyncOffset);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, MachineEventReport);
        }

        /// <summary>
        /// Each call queues a fresh definition, register definition and report. For example, the
        /// first call's report gets sequence value 0 from infoEventValue and the second gets 1. The
        /// info argument is not checked here; the executive's handler filters out null before
        /// calling.
        /// </summary>
        public void SendInfoEvent(string info, OtaPutMachineEventReportRequest.MachineEventLevelType severityLevel)
        {
            OtaPutMachineEventDefinitionRequest machineEvent = new OtaPutMachineEventDefinitionRequest("ArtiqMobileInfoEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "Mobile Info Event");
            OtaPutMachineRegisterDefinitionRequest eventRegister = new OtaPutMachineRegisterDefinitionRequest("InfoMessage", MachineDataType.ASCII, 0, "InfoMessage", "");
            MachineRegister[] machineRegisters = new MachineRegister[1] { new MachineRegister("InfoMessage", 0, MachineDataType.ASCII, new object[] { info }), };

            OtaPutMachineEventReportRequest MachineEventReport = new OtaPutMachineEventReportRequest("ArtiqMobileInfoEvent", severityLevel, 0, infoEventValue++, TimeOffsetHandler.UtcNow, machineRegisters);

            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, machineEvent);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, eventRegister);
            _queueHandler.AddOtaMessageToTxQueue(GatewayCmid, MachineEventReport);
        }
        #endregion
    }
}
