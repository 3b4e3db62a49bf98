/*
 * Runs a modem pickup point. StartPickupPoint reads the configuration and builds one
 * OtaQueueHandler, which a persistence handler and a ModemPickupPointDasapExecutive share. It then
 * starts a DasapMain client over that executive and queues startup messages. Each Send...Event
 * method builds OTA event definition requests, sometimes a register definition, and a report, then
 * adds them to that queue for sending, addressed to GatewayCmid. The executive's clock and info
 * events are routed back into these senders. ReportDasapServerUtcTime sets the system clock
 * depending on the executive's role, and StopPickupPoint queues shutdown messages before it stops
 * the executive and the client.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using System;
using static Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaPutMachineEventReportRequest;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class ModemPickupPoint
    {
        private OtaQueuePersistenceHandler persistencyHandler;
        private DasapMain _dasapClient;
        private OtaQueueHandler queueHandler;
        private DasapExecutiveBase executive;
        /// <summary>
        /// Static, so the running value placed in info-event reports is shared by every instance of
        /// this class and is not reset by StopPickupPoint or by a new start.
        /// </summary>
        private static short infoEventValue = 0;
        private readonly IDasapConfiguration _Configuration;

        public DasapExecutiveBase Executive => executive;
        public OtaQueueHandler QueueHandler => queueHandler;
        public DasapMain Client => _dasapClient;
        /// <summary>
        /// Tolerance in seconds that ReportDasapServerUtcTime allows before a pickup point accepts
        /// a gateway's time.
        /// </summary>
        private int AllowedTimeDiff = 30;
        /// <summary>
        /// Destination id for every event this class queues, including the startup and shutdown
        /// messages passed in as ToCmID.
        /// </summary>
        private UInt32 GatewayCmid = 1;

        public ModemPickupPoint(IDasapConfiguration configuration)
        {
            _Configuration = configuration;
        }

        /// <summary>
        /// Returns false, with error filled and the failure logged, if a setting can't be read or
        /// any build or start step throws. On success it returns true with error null. cmId goes
        /// both to the queue handler and to the DasapMain client.
        /// </summary>
        public bool StartPickupPoint(ulong cmId, out string error)
        {
            error = null;
            ApplicationLog.WriteTrace("Pickup Point Starting");

            bool EnableBroadcastPing;
            int BroadcastPort;
            int ListeningPort;
            string ArtiqInstanceName;
            int MaxNumberOfOtaMessagesInEachPutRequest;

            // Updated before each setting is read so the catch below can name the setting that
            // threw. For example, a throw while reading BroadcastPort yields "Failed to load
            // initial setting BroadcastPort ...". A null instance name also lands there, because
            // calling ToString on it throws.
            string settingName = "";
            try
            {
                ApplicationLog.WriteTrace("Loading settings");
                settingName = "EnableBroadcastPing";
                EnableBroadcastPing = _Configuration.EnableBroadcastPing;
                ApplicationLog.WriteTrace("EnableBroadcastPing " + EnableBroadcastPing.ToString());

                settingName = "ArtiqInstance";
                ArtiqInstanceName = _Configuration.ArtiqInstanceName;               
                ApplicationLog.WriteTrace("ArtiqInstance " + ArtiqInstanceName.ToString());

                settingName = "BroadcastPort";
                BroadcastPort = _Configuration.BroadcastPort;
                ApplicationLog.WriteTrace("BroadcastPort " + BroadcastPort.ToString());

                settingName = "ListeningPort";
                ListeningPort = _Configuration.ListeningPort;
                ApplicationLog.WriteTrace("ListeningPort " + ListeningPort.ToString());

                settingName = "MaxNumberOfOtaMessagesInEachPutRequest";
                MaxNumberOfOtaMessagesInEachPutRequest = _Configuration.MaxNumberOfOtaMessagesInEachPutRequest;
                ApplicationLog.WriteTrace("MaxNumberOfOtaMessagesInEachPutRequest " + MaxNumberOfOtaMessagesInEachPutRequest.ToString());
            }
            catch (Exception cfgEx)
            {
                error = "Failed to load initial setting " + settingName + " from configuration file. Unable to start!";
                ApplicationLog.WriteError("Failed to load initial setting " + settingName + " from configuration file. Unable to start!", cfgEx);
                return false;
            }

            try
            {
                // Created first because the persistence handler and the executive are both given
                // this queue.
                queueHandler = new OtaQueueHandler(cmId, MaxNumberOfOtaMessagesInEachPutRequest);

                ApplicationLog.WriteTrace("Restoring data from file...");
                persistencyHandler =
                  new OtaQueuePersistenceHandler(queueHandler, _Configuration);
                ApplicationLog.WriteTrace("Restoring done!");

                executive =
                  new ModemPickupPointDasapExecutive(
                    queueHandler.CmId,
                    queueHandler, // the queue holding the transmit messages will be used as transmit handler
                    queueHandler, // same queue is used for receiving messages
                    _Configuration);


                executive.CmId = queueHandler.CmId;
                executive.MachineSerialNumber = _Configuration.MachineSerialNumber;

                // Subscribed before the client starts, so clock updates and info messages raised
                // once it runs become queued events. StopPickupPoint removes these same two
                // handlers.
                Executive.SystemClockUpdated += ModemPickupPointDasapExecutive_SystemClockUpdated;
                Executive.SendInfoEvent += ModemPickupPointDasapExecutive_SendInfoEvent;

                // These two settings are read outside the first try, so a failure here is reported
                // as a start error and not as a setting-load error.
                int BroadcastMillis = _Configuration.PingBroadcastIntervalMillis;
                int NicRebindIntervalMillis = _Configuration.NicRebindIntervalMillis;

                _dasapClient = new DasapMain(executive, cmId, EnableBroadcastPing, ArtiqInstanceName, BroadcastPort, ListeningPort, BroadcastMillis, NicRebindIntervalMillis, false);

                _dasapClient.Start();

                // Startup messages are queued only after the client has started and only when the
                // queue handler's CmId is nonzero. StopPickupPoint applies the same test to
                // shutdown messages.
                if (queueHandler.CmId != 0)
                {
                    SendStartupEvent(queueHandler, GatewayCmid);
                }
            }
            catch (Exception e)
            {
                error = "Error when starting Pickup Point: " + e.Message;
                ApplicationLog.WriteError("Error on Pickup Point Starting: " + e.ToString());
                return false;
            }
            ApplicationLog.WriteTrace("Pickup Point init done");
            return true;
        }
        /// <summary>
        /// Every clock update, whatever the counterpart, queues a NewTimeSync event.
        /// </summary>
        void ModemPickupPointDasapExecutive_SystemClockUpdated(ulong counterpartUnitCmid, EventArgs e)
        {
            SendNewTimeSyncEvent();
        }

        /// <summary>
        /// Null messages are dropped; any other message goes out as a Normal-level info event.
        /// </summary>
        void ModemPickupPointDasapExecutive_SendInfoEvent(string message, EventArgs e)
        {
            if (message != null)
            {
                SendInfoEvent(message, OtaPutMachineEventReportRequest.MachineEventLevelType.Normal);
            }
        }

        /// <summary>
        /// All steps run in order inside one try. Handlers are detached, shutdown messages are
        /// queued while the queue still exists, the executive and then the client are stopped, and
        /// the executive and queue references are cleared. An exception is logged and not rethrown,
        /// and the steps after it are skipped.
        /// </summary>
        public void StopPickupPoint()
        {
            ApplicationLog.WriteTrace("Pickup Point stopping");
            try
            {
                Executive.SystemClockUpdated -= ModemPickupPointDasapExecutive_SystemClockUpdated;
                Executive.SendInfoEvent -= ModemPickupPointDasapExecutive_SendInfoEvent;

                if (queueHandler != null)
                {
                    if (queueHandler.CmId != 0)
                    {
                        SendShutdownEvent(queueHandler, GatewayCmid);
                    }
                }

                if (executive != null)
                {
                    executive.Stop();
                }

                if (_dasapClient != null)
                {
                    _dasapClient.Stop();
                }

                // disable this object and let the garbage collector collect it
                executive = null;
                // From here on, Executive and QueueHandler return null until StartPickupPoint runs
                // again.
                queueHandler = null;

                GC.Collect();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError("Error on Pickup Point Closing: " + e.ToString());
            }

            ApplicationLog.WriteTrace("Pickup Point stopped");
        }

        /// <summary>
        /// Only the executive's role decides. A Machine always takes utcTime. A mobile or modem
        /// pickup point takes it only from a Gateway, and only when the local clock differs by more
        /// than AllowedTimeDiff seconds. Other roles and sources leave the clock alone.
        /// </summary>
        public void ReportDasapServerUtcTime(ulong fromServerCmId, ServiceProviderType type, DateTime utcTime)
        {
            ApplicationLog.WriteTrace("ReportDasapServerUtcTime");
            if (executive.ServiceProvider == ServiceProviderType.Machine)
            {
                TimeFunctions.SetSystemTime(utcTime);
            }
            else if (executive.ServiceProvider == ServiceProviderType.MobilePickupPoint || executive.ServiceProvider == ServiceProviderType.ModemPickupPoint)
            {
                if (type == ServiceProviderType.Gateway)
                {
                    // Positive when the local clock is ahead. With the 30 s tolerance, a clock 45
                    // s ahead gives 45 and is reset, and one 20 s behind gives -20 and is kept. A
                    // difference of exactly 30 or -30 is also kept.
                    double timediff = TimeOffsetHandler.UtcNow.Subtract(utcTime).TotalSeconds;
                    if (timediff > AllowedTimeDiff || timediff < -AllowedTimeDiff)
                    {
                        TimeFunctions.SetSystemTime(utcTime);
                    }
                }
            }

        }

        /// <summary>
        /// Queues three messages in order: the startup event definition, the Version register
        /// definition, and a report that carries the version string in that register.
        /// </summary>
        private void SendStartupEvent(OtaQueueHandler queueHandler, UInt32 ToCmID)
        {
            string assemblyVersionString = "0.9.1";
            ApplicationLog.WriteTrace("SendStartupEvent");

            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqStartupEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "Application start", 0);
            OtaPutMachineRegisterDefinitionRequest putMachineRegisterDefinitionVersion = new OtaPutMachineRegisterDefinitionRequest("Version", MachineDataType.CHARN, 0, "Version", "", false, 0);
            Ota.MachineRegister[] registers = new Ota.MachineRegister[1] { new MachineRegister("Version", 0, MachineDataType.CHARN, new object[1] { assemblyVersionString }) };
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqStartupEvent", MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, registers);

            queueHandler.AddOtaMessageToTxQueue(ToCmID, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(ToCmID, putMachineRegisterDefinitionVersion, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(ToCmID, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Works like SendStartupEvent but without a register: the definition, then a report with
        /// an empty register array.
        /// </summary>
        private void SendShutdownEvent(OtaQueueHandler queueHandler, UInt32 ToCmID)
        {
            ApplicationLog.WriteTrace("SendShutdownEvent");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqShutdownEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "Application shutdown", 0);
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqShutdownEvent", MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0] { });

            queueHandler.AddOtaMessageToTxQueue(ToCmID, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(ToCmID, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Connected and disconnected share one event name, type and description. They differ only
        /// in the report's fourth argument, which is 1 here and 0 in SendModemDisconnectedEvent.
        /// Like every public sender, this one uses the queue created by StartPickupPoint.
        /// </summary>
        public void SendModemConnectedEvent()
        {
            ApplicationLog.WriteTrace("SendModemConnectedEvent");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqModemConnectedEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Status, "Application modem connection", 0);
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqModemConnectedEvent", MachineEventLevelType.Normal, 0, 1, TimeOffsetHandler.UtcNow, new MachineRegister[0] { });

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        public void SendModemDisconnectedEvent()
        {
            ApplicationLog.WriteTrace("SendModemDisconnectedEvent");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqModemConnectedEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Status, "Application modem connection", 0);
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqModemConnectedEvent", MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0] { });

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Both definitions are queued again on every call, ahead of each report.
        /// </summary>
        public void SendInfoEvent(string info, MachineEventLevelType severityLevel)
        {
            ApplicationLog.WriteTrace("SendArtiqModemInfoEvent");
            OtaPutMachineEventDefinitionRequest putArtiqModemInfoEefinitionRequest = new OtaPutMachineEventDefinitionRequest("ArtiqModemInfoEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "Modem Info Event", 0);
            OtaPutMachineRegisterDefinitionRequest putMachineRegisterDefinitionInfoMessage = new OtaPutMachineRegisterDefinitionRequest("InfoMessage", MachineDataType.CHARN, 0, "InfoMessage", "", false, 0);
            Ota.MachineRegister[] registers = new Ota.MachineRegister[1] { new MachineRegister("InfoMessage", 0, MachineDataType.CHARN, new object[1] { info }) };
            // Post-increment, so the first report in the process carries 0, the next carries 1,
            // and so on across all instances.
            OtaPutMachineEventReportRequest putArtiqModemInfoEventReportRequest = new OtaPutMachineEventReportRequest("ArtiqModemInfoEvent", severityLevel, 0, infoEventValue++, TimeOffsetHandler.UtcNow, registers);

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putArtiqModemInfoEefinitionRequest, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineRegisterDefinitionInfoMessage, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putArtiqModemInfoEventReportRequest, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Uses the same register layout as SendInfoEvent, but with its own event name, Warning
        /// level and a fixed value of 0.
        /// </summary>
        public void SendModemConnectionFailedEvent(string message)
        {
            ApplicationLog.WriteTrace("SendModemConnectionFailedEvent");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqModemFailEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "Application modem connection failed", 0);
            OtaPutMachineRegisterDefinitionRequest putMachineRegisterDefinitionInfoMessage = new OtaPutMachineRegisterDefinitionRequest("InfoMessage", MachineDataType.CHARN, 0, "InfoMessage", "", false, 0);
            Ota.MachineRegister[] registers = new Ota.MachineRegister[1] { new MachineRegister("InfoMessage", 0, MachineDataType.CHARN, new object[1] { message }) };
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqModemFailEvent", MachineEventLevelType.Warning, 0, 0, TimeOffsetHandler.UtcNow, registers);

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineRegisterDefinitionInfoMessage, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Sent at Alarm level with no registers.
        /// </summary>
        public void SendDeviceRebootedEvent()
        {
            ApplicationLog.WriteTrace("SendDeviceRebooted");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("ArtiqModemRebootEvent", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "Application modem failed and forced a reboot", 0);
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("ArtiqModemRebootEvent", MachineEventLevelType.Alarm, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0] { });

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }

        /// <summary>
        /// Called from the SystemClockUpdated handler as well as directly.
        /// </summary>
        public void SendNewTimeSyncEvent()
        {
            ApplicationLog.WriteTrace("SendNewTimeSync");
            OtaPutMachineEventDefinitionRequest putEventDefinition = new OtaPutMachineEventDefinitionRequest("NewTimeSync", OtaPutMachineEventDefinitionRequest.MachineEventType.Time, "New DASAP time sync received", 0);
            OtaPutMachineEventReportRequest putMachineEventReport = new OtaPutMachineEventReportRequest("NewTimeSync", MachineEventLevelType.Normal, 0, 0, TimeOffsetHandler.UtcNow, new MachineRegister[0] { });

            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putEventDefinition, new System.Collections.Generic.KeyValuePair<string, string>[] { });
            queueHandler.AddOtaMessageToTxQueue(GatewayCmid, putMachineEventReport, new System.Collections.Generic.KeyValuePair<string, string>[] { });
        }
    }
}
