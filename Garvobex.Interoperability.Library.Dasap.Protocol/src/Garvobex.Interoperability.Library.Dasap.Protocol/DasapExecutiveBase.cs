/*
 * Drives one unit's side of the DASAP exchange, one received message at a time. A driver hands
 * each frame to HandleDasapServerRequest. Its reply is the next step of the session, and a chain
 * of such replies walks through the stages of the session. All session state sits in one
 * SessionInfo, replaced whenever a session begins. Units in range are tracked by the injected
 * IDasapUnitsInRange. CheckHeartBeat and HandleReceivedMessages are meant to be called
 * periodically: the first reports servers that went out of range, the second ends sessions that
 * went quiet. Stop makes CheckHeartBeat return false and ends the session and any loop started by
 * Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public delegate void SystemClockUpdatedEventHandler(ulong counterpartUnitCmid, EventArgs e);
    public delegate void SendInfoEventHandler(string message, EventArgs e);

    /// <summary>
    /// The DASAP session logic of a unit. It answers the requests of other units and, towards a unit of a
    /// higher rank (machine, pickup point, gateway), runs the session that moves the OTA messages both ways:
    /// ping (answered by a ping) -> GetServerProvider (time) -> [GetCmId] -> PipeInfo -> PutOtaMessageData ... -> GetReceiveQueueSequenceNumber (cleanup).
    /// </summary>
    public abstract class DasapExecutiveBase
    {
        public const string INFOSTRING_SENDING_STARTUP_TIME_INFO = "Sending startup time info";
        public const string INFOSTRING_MY = "My ";
        public const string INFOSTRING_DATE_TIME_UTC_NOW = "DateTime.UtcNow";
        public const string INFOSTRING_TIME_OFFSET_HANDLER_UTC_NOW = "TimeOffsetHandler.UtcNow";

        protected IOtaTransmitHandler otaTransmitHandler;
        protected IOtaReceiveHandler otaReceiveHandler;
        protected IDasapConfiguration Configuration { get; }
        protected IDasapUnitsInRange _dasapUnitsInRange;
        /// <summary>
        /// Holds only one session at a time; BeginSession replaces the whole object, so its pipe
        /// tables and flags go with it.
        /// </summary>
        protected SessionInfo _sessionInfo = new SessionInfo();

        private readonly IGetCmIdProvider _getCmIdProvider;
        /// <summary>
        /// Stays empty unless the constructor with local endpoints is used, in which case
        /// GetTxNicForUnit falls back to the first of them.
        /// </summary>
        private readonly IPEndPoint[] _localIpEndPoints = new IPEndPoint[0];
        /// <summary>
        /// Servers reported as in contact to the transmit handler; added by HandlePing and removed
        /// by CheckHeartBeat.
        /// </summary>
        private readonly HashSet<ulong> _serversInContact = new HashSet<ulong>();
        private DasapMain _ownClient;
        private bool _stopped;
        /// <summary>
        /// While true, a failure in handling a request is logged before the session is dropped.
        /// </summary>
        private bool _execExceptions = true;

        public event SystemClockUpdatedEventHandler SystemClockUpdated;
        public event SendInfoEventHandler SendInfoEvent;

        public ulong CmId { get; set; }
        public string MachineSerialNumber { get; set; } = "";
        public string ArtiqInstance { get; set; } = "";
        public ServiceProviderType ServiceProvider { get; }

        /// <summary>
        /// True while the session flag is set and the last activity lies within
        /// UnitInRangeTimeoutMillis. With the gateway's 10000 ms, activity 9.9 s ago still counts
        /// and 10 s ago does not.
        /// </summary>
        public bool IsSessionInProgress => _sessionInfo.IsActive(Configuration.UnitInRangeTimeoutMillis);
        public bool SyncLimitReached => IsSessionInProgress;

        /// <summary>
        /// Uses a units-in-range tracker built from the configuration. Without a CmId provider, a
        /// GetCmIdRequest gets no reply.
        /// </summary>
        protected DasapExecutiveBase(ulong cmId, ServiceProviderType serviceProvider, IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IDasapConfiguration configuration)
            : this(cmId, serviceProvider, otaTransmitHandler, otaReceiveHandler, configuration, new DasapUnitsInRange(configuration))
        {
        }

        protected DasapExecutiveBase(ulong cmId, ServiceProviderType serviceProvider, IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IDasapConfiguration configuration, IDasapUnitsInRange unitsInRange)
        {
            CmId = cmId;
            ServiceProvider = serviceProvider;
            this.otaTransmitHandler = otaTransmitHandler;
            this.otaReceiveHandler = otaReceiveHandler;
            Configuration = configuration;
            _dasapUnitsInRange = unitsInRange;
        }

        protected DasapExecutiveBase(ulong cmId, ServiceProviderType serviceProvider, IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IGetCmIdProvider getCmIdProvider, IDasapConfiguration configuration)
            : this(cmId, serviceProvider, otaTransmitHandler, otaReceiveHandler, configuration)
        {
            _getCmIdProvider = getCmIdProvider;
        }

        protected DasapExecutiveBase(ulong cmId, ServiceProviderType serviceProvider, IOtaTransmitHandler otaTransmitHandler, IOtaReceiveHandler otaReceiveHandler, IGetCmIdProvider getCmIdProvider, IPEndPoint[] localIpEndPoints, IDasapConfiguration configuration)
            : this(cmId, serviceProvider, otaTransmitHandler, otaReceiveHandler, getCmIdProvider, configuration)
        {
            _localIpEndPoints = localIpEndPoints;
        }

        #region Running

        /// <summary>
        /// Wakes the executive; with runOwnLoop it also runs its own DASAP loop (thread and UDP sockets) from the configuration.
        /// </summary>
        public void Start(bool runOwnLoop, bool execExceptions)
        {
            // Clears the stopped flag. An own loop is created only if none is running, so repeated
            // Start calls never start a second one.
            _stopped = false;
            _execExceptions = execExceptions;
            if (runOwnLoop && _ownClient == null)
            {
                _ownClient = new DasapMain(this, CmId, Configuration.EnableBroadcastPing, Configuration.ArtiqInstanceName, Configuration.BroadcastPort, Configuration.ListeningPort, Configuration.PingBroadcastIntervalMillis, Configuration.NicRebindIntervalMillis, false);
                _ownClient.Start();
            }
        }

        /// <summary>
        /// Puts the executive to sleep (its driver stops calling it) and ends its own loop, if any. May be called more than once.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            _sessionInfo.Active = false;
            // The client is cleared before it is stopped, so a second Stop finds null and a later
            // Start can create a new loop.
            DasapMain ownClient = _ownClient;
            _ownClient = null;
            ownClient?.Stop();
        }

        public bool CheckHeartBeat()
        {
            if (_stopped)
                return false;
            // ToArray takes a snapshot first, because removing from the set while enumerating it
            // would throw.
            foreach (ulong serverCmId in _serversInContact.Where(id => !_dasapUnitsInRange.IsUnitInRange(id)).ToArray())
            {
                _serversInContact.Remove(serverCmId);
                otaTransmitHandler.ReportLostContactWithServer(serverCmId);
            }
            return true;
        }

        public void HandleReceivedMessages()
        {
            // A session still flagged active with no activity within the timeout is logged and
            // closed here.
            if (_sessionInfo.Active && !IsSessionInProgress)
            {
                ApplicationLog.WriteWarning($"DASAP session with CmId={_sessionInfo.CounterpartCmId} timed out");
                _sessionInfo.Active = false;
            }
        }

        #endregion

        #region Unit information

        /// <summary>
        /// Every non-machine unit in range is reported with the same count of machines in range;
        /// e.g. 3 machines, a gateway and a pickup point give two entries, each with 3.
        /// </summary>
        public DasapServerPresentationInfo[] GetConnectedDasapServersInfo()
        {
            DasapUnitInfo[] units = _dasapUnitsInRange.GetUnitsInRange();
            int machines = units.Count(u => u.ServiceProvider == ServiceProviderType.Machine);
            return units.Where(u => u.ServiceProvider != ServiceProviderType.Machine)
                .Select(u => new DasapServerPresentationInfo { ServiceProvider = u.ServiceProvider, NumberOfMachinesConnected = machines })
                .ToArray();
        }

        public DasapMessageBase GetPingMessage()
        {
            return new DasapPingBroadcastMessage(ServiceProvider, ArtiqInstance, otaTransmitHandler.LastQueueChangedTime);
        }

        /// <summary>
        /// Prefers the endpoint on which the unit was heard, then the first local endpoint, and
        /// otherwise returns null.
        /// </summary>
        public IPEndPoint GetTxNicForUnit(ulong cmId)
        {
            return GetUnitInfo(cmId)?.LocalIpEndPoint ?? _localIpEndPoints.FirstOrDefault();
        }

        public DasapUnitInfo GetUnitInfo(ulong cmId)
        {
            return _dasapUnitsInRange.GetUnit(cmId);
        }

        public DasapUnitInfo[] GetUnitsInRange()
        {
            return _dasapUnitsInRange.GetUnitsInRange();
        }

        /// <summary>
        /// Gateway ranks 2, both pickup point types rank 1, and every other type ranks 0, machines
        /// and Undefined among them.
        /// </summary>
        private static int Rank(ServiceProviderType serviceProvider)
        {
            if (serviceProvider == ServiceProviderType.Gateway)
                return 2;
            return serviceProvider == ServiceProviderType.MobilePickupPoint || serviceProvider == ServiceProviderType.ModemPickupPoint ? 1 : 0;
        }

        #endregion

        #region Requests

        /// <summary>
        /// Handles a DASAP message from the unit senderCmId and returns the messages to send back to it.
        /// </summary>
        public DasapMessageBase[] HandleDasapServerRequest(uint frameSn, DasapMessageBase request, IPEndPoint rxNic, IPEndPoint senderEp, ulong senderCmId)
        {
            // Any exception drops the current session and sends nothing back; it is logged only
            // when Start allowed it.
            try
            {
                DasapMessageBase response = HandleRequest(request, rxNic, senderEp, senderCmId);
                return response == null ? new DasapMessageBase[0] : new[] { response };
            }
            catch (Exception ex)
            {
                if (_execExceptions)
                    ApplicationLog.WriteError($"Failed to handle DASAP {request.MessageType} from CmId={senderCmId}", ex);
                _sessionInfo.Active = false;
                return new DasapMessageBase[0];
            }
        }

        private DasapMessageBase HandleRequest(DasapMessageBase request, IPEndPoint rxNic, IPEndPoint senderEp, ulong senderCmId)
        {
            // Only a ping or a server-provider response carries the sender's type; for every other
            // message the tracker is updated with Undefined.
            ServiceProviderType senderType = request is DasapPingBroadcastMessage ping ? ping.ServiceProviderType
                : request is DasapGetServerProviderResponse provider ? provider.ServiceProviderType : ServiceProviderType.Undefined;
            // Read before the update, so HandlePing can tell a unit newly come into range from one
            // already known.
            bool wasInRange = _dasapUnitsInRange.IsUnitInRange(senderCmId);
            _dasapUnitsInRange.AddUnitOrUpdate(senderType, rxNic, senderEp, senderCmId);
            // A session with another unit blocks the requests that would start or feed a session;
            // they get a DasapOccupiedResponse.
            bool busyWithOther = IsSessionInProgress && _sessionInfo.CounterpartCmId != senderCmId;

            switch (request.MessageType)
            {
                case DasapMessageType.PingBroadcastMessage:
                    return HandlePing((DasapPingBroadcastMessage)request, senderCmId, wasInRange);

                // Server side: begins a non-client session with the sender and answers with this
                // unit's type and current time.
                case DasapMessageType.GetServerProviderRequest:
                    if (busyWithOther)
                        return new DasapOccupiedResponse();
                    BeginSession(senderCmId, false);
                    return new DasapGetServerProviderResponse(ServiceProvider, ArtiqInstance, TimeOffsetHandler.UtcNow);

                // Client side: only a gateway's time is adopted. A unit without a CmId (0) asks
                // the gateway for one first; otherwise it goes straight to the pipe exchange.
                case DasapMessageType.GetServerProviderResponse:
                    var providerResponse = (DasapGetServerProviderResponse)request;
                    _sessionInfo.MaintainSession(senderCmId);
                    if (providerResponse.ServiceProviderType == ServiceProviderType.Gateway)
                    {
                        AdoptTime(senderCmId, providerResponse.UtcTime);
                        if (CmId == 0)
                            return new DasapGetCmIdRequest(MachineSerialNumber ?? "");
                    }
                    return new DasapPipeInfoRequestMessage(ServiceProvider, 0, GetPipeInfos(senderCmId));

                // Without a CmId provider the request gets no reply at all.
                case DasapMessageType.GetCmIdRequest:
                    if (_getCmIdProvider == null)
                        return null;
                    var cmIdResponse = new DasapGetCmIdResponse(_getCmIdProvider.GetCmId(((DasapGetCmIdRequest)request).MachineSerialNumber));
                    // When busy with another unit, the provider still answers, but the current
                    // session's counterpart is left unchanged.
                    if (!busyWithOther)
                        _sessionInfo.CounterpartCmId = cmIdResponse.CmId; // the unit goes on under the CmId it is given
                    return cmIdResponse;

                // The sender here is the unit that assigned the CmId; the client takes the new id
                // and continues with its pipe information.
                case DasapMessageType.GetCmIdResponse:
                    ReportCmIdAssigned(senderCmId, ((DasapGetCmIdResponse)request).CmId);
                    return new DasapPipeInfoRequestMessage(ServiceProvider, 0, GetPipeInfos(senderCmId));

                // Server side: takes in the client's pipes, which may begin a new session, and
                // answers with its own pipes.
                case DasapMessageType.PipeInfoRequest:
                    if (busyWithOther)
                        return new DasapOccupiedResponse();
                    HandleIncomingPipeInformation((DasapPipeInfoRequestMessage)request, senderCmId);
                    return new DasapPipeInfoResponseMessage(ServiceProvider, 0, GetPipeInfos(senderCmId));

                // The client starts sending its OTA chunks. With nothing to send, it sends an
                // empty put so the server learns this side is done.
                case DasapMessageType.PipeInfoResponse:
                    HandleIncomingPipeInformation((DasapPipeInfoRequestMessage)request, senderCmId);
                    return GetPutOTAMessageDataRequestMessage(senderCmId) ?? EmptyPutRequest();

                case DasapMessageType.PutOtaMessageDataRequest:
                    if (busyWithOther)
                        return new DasapOccupiedResponse();
                    var put = (DasapPutOtaMessageDataRequest)request;
                    ReceivePutOtaMessageData(put, senderCmId);
                    // A put with zero messages is the counterpart's sign that it has nothing more
                    // to send.
                    if (put.OtaMessageCount == 0)
                        _sessionInfo.ReceivedPutMessageData = true;
                    // The client always answers with a put, an empty one when it has nothing left.
                    // The server answers with its own chunk or, when none is left, a
                    // PutOtaMessageDataResponse. This keeps the two sides alternating until both
                    // are done.
                    if (_sessionInfo.IsClient)
                        return GetPutOTAMessageDataRequestMessage(senderCmId) ?? EmptyPutRequest();
                    return (DasapMessageBase)GetPutOTAMessageDataRequestMessage(senderCmId) ?? new DasapPutOtaMessageDataResponse();

                // The server has nothing more to send, so the client sends its remaining chunks
                // and then asks for the receive-queue sequence numbers.
                case DasapMessageType.PutOtaMessageDataResponse:
                    _sessionInfo.ReceivedPutMessageData = true;
                    return (DasapMessageBase)GetPutOTAMessageDataRequestMessage(senderCmId) ?? new DasapGetReceiveQueueSequenceNumberRequest();

                // Marks both directions done, which closes the session here, and returns this
                // unit's receive-queue sequence numbers.
                case DasapMessageType.GetReceiveQueueSequenceNumberRequest:
                    _sessionInfo.ReceivedPutMessageData = _sessionInfo.SentPutMessageData = true;
                    UpdateSessionStatus(senderCmId);
                    return new DasapGetReceiveQueueSequenceNumberResponse(otaReceiveHandler.GetOtaRxQueueSequenceNumbers());

                case DasapMessageType.GetReceiveQueueSequenceNumberResponse:
                    // Only pipes in this session's TxPipes are cleaned up; any other numbers in
                    // the reply are ignored.
                    foreach (RxQueueCmSequenceNumberType rx in ((DasapGetReceiveQueueSequenceNumberResponse)request).RxQueueCmSequenceNumbers)
                    {
                        if (_sessionInfo.TxPipes.TryGetValue(OtaQueueHandler.GetKey(rx.FromCmId, rx.ToCmId), out PipeInfo pipe))
                            otaTransmitHandler.CleanupTxQueue(rx.FromCmId, rx.ToCmId, rx.RxQueueSequenceNumber, pipe.Created);
                    }
                    _sessionInfo.ReceivedPutMessageData = _sessionInfo.SentPutMessageData = true;
                    UpdateSessionStatus(senderCmId);
                    return null;

                // The other unit is busy with someone else, so this session is dropped.
                case DasapMessageType.DasapOccupiedResponse:
                    ApplicationLog.WriteTrace($"CmId={senderCmId} is occupied, the session ends");
                    _sessionInfo.Active = false;
                    return null;
            }
            return null;
        }

        private DasapMessageBase HandlePing(DasapPingBroadcastMessage ping, ulong senderCmId, bool wasInRange)
        {
            // A lower-ranked sender gets this unit's ping back and an equal-ranked one gets
            // nothing. Only a higher-ranked sender reaches the session start below. E.g. a gateway
            // (2) answers a machine's (0) ping with its own ping, and the machine answering that
            // gateway ping opens the session.
            if (Rank(ping.ServiceProviderType) < Rank(ServiceProvider))
                return GetPingMessage();
            if (Rank(ping.ServiceProviderType) == Rank(ServiceProvider))
                return null;

            // The sender serves us: we run the session with it.
            if (!wasInRange && _serversInContact.Add(senderCmId))
                otaTransmitHandler.ReportGotContactWithServer(senderCmId);
            // Contact is reported only for a unit not in range before and not already in the set.
            // No session starts while another is in progress, or when the tracker disallows
            // sending to this unit or disallows synchronization, judged from the ping's
            // LastPipeUpdate and this unit's last queue change.
            if (IsSessionInProgress
                || !_dasapUnitsInRange.IsSendOtaDataToProviderTypeAllowed(senderCmId, ServiceProvider)
                || !_dasapUnitsInRange.IsSynchronizationAllowed(senderCmId, ping.LastPipeUpdate, otaTransmitHandler.LastQueueChangedTime))
                return null;
            BeginSession(senderCmId, true);
            return new DasapGetServerProviderRequest();
        }

        /// <summary>
        /// Starts with empty pipe tables and cleared flags, refreshes the activity time and records
        /// when synchronization with this unit began.
        /// </summary>
        private void BeginSession(ulong counterpartCmId, bool isClient)
        {
            _sessionInfo = new SessionInfo { CounterpartCmId = counterpartCmId, IsClient = isClient, Active = true };
            _sessionInfo.MaintainSession(counterpartCmId);
            _dasapUnitsInRange.UpdateSynchronizationStartedTimestamp(counterpartCmId);
        }

        /// <summary>
        /// Ignored for any unit other than the current counterpart. Once both put directions are
        /// done, it records the completion time and ends the session.
        /// </summary>
        protected void UpdateSessionStatus(ulong counterpartCmId)
        {
            if (!IsSessionInProgress || _sessionInfo.CounterpartCmId != counterpartCmId)
                return;
            _sessionInfo.MaintainSession(counterpartCmId);
            if (_sessionInfo.ReceivedPutMessageData && _sessionInfo.SentPutMessageData)
            {
                _dasapUnitsInRange.UpdateSynchronizationCompleteTimestamp(counterpartCmId);
                _sessionInfo.Active = false;
            }
        }

        private void AdoptTime(ulong gatewayCmId, DateTime gatewayUtcTime)
        {
            // With the allowed difference at 30 s: local 12:00:00 against gateway 12:00:45 gives
            // 45 s, so the clock is set and the event raised; a 20 s difference changes nothing.
            double diffSeconds = Math.Abs(TimeOffsetHandler.UtcNow.Subtract(gatewayUtcTime).TotalSeconds);
            if (diffSeconds > Configuration.MaxAllowedTimeDiffFromGatewayInSeconds)
            {
                TimeOffsetHandler.SetTime(gatewayUtcTime);
                SystemClockUpdated?.Invoke(gatewayCmId, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Replaces the unit's CmId in the executive and in the configuration. Handlers
        /// implementing IReportCmIdAssigned are told, and the receive handler is skipped when it is
        /// the same object, so it is not told twice.
        /// </summary>
        private void ReportCmIdAssigned(ulong gatewayCmId, ulong assignedCmId)
        {
            CmId = assignedCmId;
            Configuration.CMID = assignedCmId;
            (otaTransmitHandler as IReportCmIdAssigned)?.ReportCmIdAssigned(assignedCmId);
            if (!ReferenceEquals(otaReceiveHandler, otaTransmitHandler))
                (otaReceiveHandler as IReportCmIdAssigned)?.ReportCmIdAssigned(assignedCmId);
            SendInfoEvent?.Invoke($"CmId {assignedCmId} assigned by CmId {gatewayCmId}", EventArgs.Empty);
        }

        #endregion

        #region Pipes and OTA message data

        /// <summary>True for a transmit pipe that this unit hands on to the counterpart.</summary>
        private bool IsOutgoing(PipeInfo pipe, ulong counterpartCmId)
        {
            // With this unit 5 and counterpart 1: pipe 5→1 is outgoing, 7→1 is outgoing too, and
            // 1→5 and 7→5 are not.
            return pipe.FromCMID != counterpartCmId && pipe.ToCMID != CmId;
        }

        /// <summary>
        /// The pipes for the counterpart: those this unit sends (its transmit queues) and its view of those it receives.
        /// </summary>
        private PipeInfo[] GetPipeInfos(ulong counterpartCmId)
        {
            List<PipeInfo> pipes = new List<PipeInfo>();
            foreach (PipeInfo pipe in otaTransmitHandler.GetTxQueuePipes())
            {
                if (IsOutgoing(pipe, counterpartCmId))
                {
                    pipes.Add(pipe);
                    // The first time a pipe key shows up in a session, its window is computed
                    // against a view that has the local SnSink and no messages. The counterpart's
                    // own view replaces it in HandleIncomingPipeInformation.
                    if (!_sessionInfo.TxPipes.ContainsKey(OtaQueueHandler.GetKey(pipe.FromCMID, pipe.ToCMID)))
                        AddTxSessionPipe(otaTransmitHandler.GetTxQueuePipe(pipe.FromCMID, pipe.ToCMID, pipe.Created), new PipeInfo { SnSink = pipe.SnSink, MessageCount = 0 });
                }
                else if (pipe.ToCMID != CmId && (pipe.FromCMID == counterpartCmId || _sessionInfo.RxPipes.ContainsKey(OtaQueueHandler.GetKey(pipe.FromCMID, pipe.ToCMID))))
                {
                    // Transmit pipes that are not outgoing and not addressed to this unit are
                    // listed only when they come from the counterpart or are already known as
                    // receive pipes of the session.
                    pipes.Add(pipe);
                }
            }
            foreach (PipeInfo pipe in otaReceiveHandler.GetRxQueuePipes())
            {
                // Receive pipes are listed for the counterpart's own pipes and for pipes it
                // already announced; null machine name and serial become empty strings before
                // sending.
                if (pipe.FromCMID == counterpartCmId || _sessionInfo.RxPipes.ContainsKey(OtaQueueHandler.GetKey(pipe.FromCMID, pipe.ToCMID)))
                {
                    pipe.MachineName = pipe.MachineName ?? "";
                    pipe.MachineSerial = pipe.MachineSerial ?? "";
                    pipes.Add(pipe);
                }
            }
            return pipes.ToArray();
        }

        private void AddTxSessionPipe(PipeInfo localPipe, PipeInfo counterpartView)
        {
            // A null local pipe adds nothing; a repeated key overwrites the earlier window.
            if (localPipe != null)
                _sessionInfo.TxPipes[OtaQueueHandler.GetKey(localPipe.FromCMID, localPipe.ToCMID)] = PipeInfo.Diff(localPipe, counterpartView);
        }

        /// <summary>
        /// Takes in the pipes of a PipeInfo request or response: the counterpart's view of the pipes this unit sends
        /// (cleans up what it confirms and sets the session window) and the pipes the counterpart sends (prepares the queues).
        /// </summary>
        protected void HandleIncomingPipeInformation(DasapPipeInfoRequestMessage message, ulong fromCmId)
        {
            // Pipe information from a unit other than the current counterpart, or after a timeout,
            // starts a fresh non-client session and discards the old state.
            if (!IsSessionInProgress || _sessionInfo.CounterpartCmId != fromCmId)
                BeginSession(fromCmId, false);
            _sessionInfo.MaintainSession(fromCmId);
            foreach (PipeInfo pipe in message.Pipes)
            {
                // For pipes this unit sends, the transmit queue is cleaned up to the counterpart's
                // SnSink, and the session window is recomputed from what remains.
                if (IsOutgoing(pipe, fromCmId))
                {
                    otaTransmitHandler.CleanupTxQueue(pipe.FromCMID, pipe.ToCMID, pipe.SnSink, pipe.Created);
                    AddTxSessionPipe(otaTransmitHandler.GetTxQueuePipe(pipe.FromCMID, pipe.ToCMID, pipe.Created), pipe);
                }
                else
                {
                    // Every other pipe updates the transmit handler's metadata and is recorded in
                    // RxPipes; ReceivePutOtaMessageData accepts messages only for pipes recorded
                    // there.
                    otaTransmitHandler.UpdateTxQueueMetaData(pipe.FromCMID, pipe.ToCMID, pipe.SnSink, pipe.Created, pipe.LastChangedByOriginator);
                    _sessionInfo.RxPipes[OtaQueueHandler.GetKey(pipe.FromCMID, pipe.ToCMID)] = pipe;
                }
            }
        }

        private static DasapPutOtaMessageDataRequest EmptyPutRequest()
        {
            // Zero count, zero CmIds, zero start number and no data: it tells the counterpart this
            // side has nothing left to send.
            return new DasapPutOtaMessageDataRequest(0, 0, 0, 0, new byte[0]);
        }

        /// <summary>
        /// The next chunk of OTA messages of the session for the counterpart, or null when all are sent.
        /// </summary>
        protected DasapPutOtaMessageDataRequest GetPutOTAMessageDataRequestMessage(ulong counterpartCmId)
        {
            // Walks the session's pipes in order and returns the first chunk found. Later calls
            // carry on from the advanced window. Once every pipe is complete or empty, it marks
            // this side's sending done and returns null.
            foreach (PipeInfo pipe in _sessionInfo.TxPipes.Values)
            {
                if (pipe.IsComplete)
                    continue;
                if (GetOtaMessagesFromTxQueue(pipe.FromCMID, pipe.ToCMID, pipe.Created, pipe.SessionSessionCurrentSnSink, pipe.SessionSessionSnTop, out OtaMessageBase[] messages, out _, out uint startSn))
                {
                    // The window moves to the last sequence number sent, e.g. start 11 with 5
                    // messages gives 15.
                    pipe.SessionSessionCurrentSnSink = new Sn(startSn + (uint)messages.Length - 1);
                    _sessionInfo.MaintainSession(counterpartCmId);
                    return new DasapPutOtaMessageDataRequest((ushort)messages.Length, pipe.FromCMID, pipe.ToCMID, startSn, OtaMessageFormatter.Serialize(messages));
                }
                // A pipe with nothing left in its window is moved to its top, so it yields no
                // chunk on later calls.
                pipe.SessionSessionCurrentSnSink = pipe.SessionSessionSnTop;
            }
            _sessionInfo.SentPutMessageData = true;
            return null;
        }

        private void ReceivePutOtaMessageData(DasapPutOtaMessageDataRequest put, ulong fromCmId)
        {
            _sessionInfo.MaintainSession(fromCmId);
            // Empty puts and puts for pipes not announced in the pipe exchange are dropped, but
            // they still count as session activity.
            if (put.OtaMessageCount == 0 || !_sessionInfo.RxPipes.TryGetValue(OtaQueueHandler.GetKey(put.FromOtaCmId, put.ToOtaCmId), out PipeInfo pipe))
                return;
            OtaMessageFormatter.Deserialize(put.OtaMessageData, out OtaMessageBase[] messages);
            for (int i = 0; i < messages.Length; i++)
            {
                // Messages carry consecutive numbers from the start number, e.g. start 20 with 3
                // messages gives 20, 21 and 22. Each accepted one moves the pipe's SnSink up to
                // its number.
                uint sn = put.StartOtaSequenceNumber + (uint)i;
                bool accepted = otaReceiveHandler.ReportReceivingOtaMessage(fromCmId, put.FromOtaCmId, put.ToOtaCmId, pipe.Created, sn, messages[i]);
                _sessionInfo.ReceivedPipeMessage(fromCmId, put.FromOtaCmId, put.ToOtaCmId, sn, accepted);
            }
        }

        /// <summary>
        /// Virtual, so a subclass can supply the chunk itself; by default the transmit handler
        /// does.
        /// </summary>
        protected virtual bool GetOtaMessagesFromTxQueue(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime, Sn txSnSink, Sn txSnTop, out OtaMessageBase[] messages, out int totalNumberOfMessagesLeft, out uint messagesStartTxSn)
        {
            return otaTransmitHandler.GetOtaMessagesFromTxQueue(fromOtaCmId, toOtaCmId, creationTime, txSnSink, txSnTop, out messages, out totalNumberOfMessagesLeft, out messagesStartTxSn);
        }

        #endregion

        /// <summary>
        /// The state of the current session with one counterpart.
        /// </summary>
        protected class SessionInfo
        {
            public ulong CounterpartCmId;
            public bool IsClient;
            public bool Active;
            public DateTime LastActivity;
            public bool ReceivedPutMessageData { get; set; }
            public bool SentPutMessageData { get; set; }
            /// <summary>Pipes this unit sends in the session, with their session window, by "from:to".</summary>
            public readonly Dictionary<string, PipeInfo> TxPipes = new Dictionary<string, PipeInfo>();
            /// <summary>Pipes the counterpart sends in the session, by "from:to".</summary>
            public readonly Dictionary<string, PipeInfo> RxPipes = new Dictionary<string, PipeInfo>();

            /// <summary>
            /// Needs both the flag and recent activity; a flagged session that has gone quiet reads
            /// as inactive.
            /// </summary>
            public bool IsActive(int timeoutMillis)
            {
                return Active && DateTime.UtcNow.Subtract(LastActivity).TotalMilliseconds < timeoutMillis;
            }

            /// <summary>
            /// Activity from any unit other than the counterpart does not keep the session alive.
            /// </summary>
            public void MaintainSession(ulong counterpartCmId)
            {
                if (counterpartCmId == CounterpartCmId)
                    LastActivity = DateTime.UtcNow;
            }

            public void ReceivedPipeMessage(ulong fromCmId, ulong fromOtaCmId, ulong toOtaCmId, uint sn, bool accepted)
            {
                MaintainSession(fromCmId);
                // Rejected messages leave SnSink where it was.
                if (accepted && RxPipes.TryGetValue(OtaQueueHandler.GetKey(fromOtaCmId, toOtaCmId), out PipeInfo pipe))
                    pipe.SnSink = sn;
            }
        }
    }
}
