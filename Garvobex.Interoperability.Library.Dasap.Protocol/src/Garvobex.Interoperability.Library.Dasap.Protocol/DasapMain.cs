/*
 * Runs a UDP messaging loop on a background thread. It keeps one socket set bound to the listening
 * port and one to the broadcast port, and drains received datagrams into a frame handler. Complete
 * requests go to the executive, whose replies are sent back out of the matching interface; OTA
 * batches are raised as a static event on new threads. The same loop sends periodic broadcast
 * pings, one-off single-cast pings and queued online OTA requests, and rebinds sockets when the
 * static rebind flag is set. Start must come first; when Stop sets the exit flag, the loop ends
 * and stops the executive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using System.Collections;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapMain
    {
        /// <summary>
        /// Used both as the worker thread's name and as the logger name for ping traces, so each CM
        /// id logs separately.
        /// </summary>
        private string DasapClientLoggerName => $"DasapClientCmId={_thisCmId}";

        /// <summary>
        /// When true, CheckForRebind returns at once and leaves the rebind flag set, so a pending
        /// rebind runs only after this is cleared.
        /// </summary>
        public bool PauseRebind;

        private readonly bool _isWinCE;

        private readonly ulong _thisCmId;
        private DasapFrameHandler _frameHandler;

        /// <summary>
        /// Sockets bound to the listening port; they receive unicast frames and carry every send.
        /// They start empty, so nothing is received or sent until the loop's first rebind.
        /// </summary>
        protected UdpClientServer[] _udpClientServers = new UdpClientServer[0];

        /// <summary>
        /// Sockets bound to the broadcast port; they are only read from, in CheckServerRequests.
        /// </summary>
        protected UdpClientServer[] _udpBroadcastClientServers = new UdpClientServer[0];

        /// <summary>
        /// Checked at the top of each loop pass and inside the receive loop; Stop sets it and Start
        /// clears it.
        /// </summary>
        private bool _doExit;
        private Thread _clientThread;

        private readonly bool _enableBroadcastPing;

        private readonly DasapExecutiveBase _dasapExecutive;
        private readonly int _broadcastPort;
        private readonly int _listeningPort;
        private readonly int _pingBroadcastIntervalMillisec;
        private readonly int _rebindNicsIntervalMillisec;
        private readonly bool _bindToLocalhost;

        /// <summary>
        /// Guards the single-cast ping fields below, which RequestSendingSingleCastPing writes from
        /// any thread and the loop copies and clears.
        /// </summary>
        object singleCastPingLock = new object();
        bool singleCastPingSend = false;
        System.Net.IPEndPoint singleCastPingTarget;
        System.Net.IPAddress singleCastPingSendAdapter;

        /// <summary>
        /// Static, so all instances share these two job queues; each queue has its own mutex, and
        /// callers give up after a timeout instead of blocking.
        /// </summary>
        private static Mutex SubnetMaskLookupJobMutex = new Mutex();
        private static Mutex SubnetMaskLookupJobResponseMutex = new Mutex();
        private static Queue<IPAddress> SubnetMaskLookupJobQueue = new Queue<IPAddress>();
        private static Queue<SubnetMaskLookupJobResponseItem> SubnetMaskLookupJobResponseQueue = new Queue<SubnetMaskLookupJobResponseItem>();
        /// <summary>
        /// Static: a rebind requested through any instance sets it, and the first instance whose
        /// loop reaches CheckForRebind clears it.
        /// </summary>
        private static bool doRebind = false;

        /// <summary>
        /// Only the latest request is kept: a second call before the loop's next pass overwrites
        /// the target and adapter, and just one ping is sent.
        /// </summary>
        public void RequestSendingSingleCastPing(IPEndPoint targetServer, IPAddress sedingAdapter)
        {
            lock (singleCastPingLock)
            {
                singleCastPingTarget = targetServer;
                singleCastPingSendAdapter = sedingAdapter;
                singleCastPingSend = true;
            }
        }

        /// <summary>
        /// If the mutex isn't acquired within 5 seconds, the response is dropped without notice.
        /// </summary>
        public static void AddSubnetMaskLookupJobResponse(IPAddress ipAddress, IPAddress subnetMask)
        {
            if (SubnetMaskLookupJobResponseMutex.WaitOne(5000, false))
            {
                SubnetMaskLookupJobResponseQueue.Enqueue(new SubnetMaskLookupJobResponseItem { IpAddress = ipAddress, SubnetMask = subnetMask });
                SubnetMaskLookupJobResponseMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Returns null when the queue is empty or the mutex isn't acquired within one second, so
        /// callers must treat null as no work.
        /// </summary>
        public static IPAddress DequeueIpAddressForSubnetMaskLookup()
        {
            IPAddress ipAddress = null;
            if (SubnetMaskLookupJobMutex.WaitOne(1000, false))
            {
                if (SubnetMaskLookupJobQueue.Count > 0)
                {
                    ipAddress = SubnetMaskLookupJobQueue.Dequeue();
                }
                SubnetMaskLookupJobMutex.ReleaseMutex();
            }
            return ipAddress;
        }

        /// <summary>
        /// Carries one received OTA batch to its own thread; Run reads the static event when that
        /// thread runs, so the handler list is the one current at that moment, not at the raise.
        /// </summary>
        public class AsyncThread
        {
            public ulong fromCmId;
            public Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaMessageBase[] receivedMessages;

            public void Run()
            {
                EventHandler handler = ReceivedOTAMessage;
                if (handler != null) handler(fromCmId, receivedMessages, new EventArgs());
            }
        }

        public delegate void EventHandler(ulong sender, Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaMessageBase[] receivedMessages, EventArgs e);
        /// <summary>
        /// Static, so handlers receive batches from every instance; the sender argument is the
        /// originating CM id, not an object.
        /// </summary>
        public static event EventHandler ReceivedOTAMessage;
        /// <summary>
        /// Starts one new thread per batch, so handlers run alongside the loop and each other, and
        /// batches can reach handlers out of arrival order.
        /// </summary>
        protected virtual void RaiseReceivedOTAMessagesEvent(ulong fromCmId, Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaMessageBase[] receivedMessages)
        {
            if (ReceivedOTAMessage != null)
            {
                AsyncThread obj = new AsyncThread();
                obj.fromCmId = fromCmId;
                obj.receivedMessages = receivedMessages;
                System.Threading.Thread oThread = new System.Threading.Thread(new System.Threading.ThreadStart(obj.Run));
                oThread.Start();
            }
        }

        /// <summary>
        /// Set by Pause or SoftPause and read by the loop; IsPaused becomes true only once the loop
        /// has seen it, so IsPaused confirms the loop is idling.
        /// </summary>
        private bool paused;
        /// <summary>
        /// Stops processing and also releases both socket sets; only Resume then requests new
        /// sockets.
        /// </summary>
        public void Pause()
        {
            paused = true;
            IpUtils.ReleaseNics(ref _udpClientServers);
            IpUtils.ReleaseNics(ref _udpBroadcastClientServers);
        }

        /// <summary>
        /// Stops processing but keeps the sockets bound.
        /// </summary>
        public void SoftPause()
        {
            paused = true;
        }

        public bool IsPaused { get; private set; } = false;


        /// <summary>
        /// Only sets the rebind flag; the sockets are bound on the loop's next pass through
        /// CheckForRebind, and not at all while PauseRebind is true.
        /// </summary>
        public void Resume()
        {
            RebindNics();
            paused = false;
            IsPaused = false;
        }

        /// <summary>
        /// Clears the pause without rebinding, so after Pause the socket arrays stay empty until a
        /// rebind is requested.
        /// </summary>
        public void SoftResume()
        {
            paused = false;
            IsPaused = false;
        }

        /// <summary>
        /// Sets the exit flag and, if the thread was running, waits one second so the loop can
        /// leave on its own. It then interrupts the thread to wake it from any Sleep and releases
        /// both socket sets. It does not join the thread.
        /// </summary>
        public void Stop()
        {
            bool isAlive = IsAlive;
            IsAlive = false;
            _doExit = true;
            if (_clientThread != null)
            {
                if(isAlive) Thread.Sleep(1000);
                _clientThread.Interrupt();
            }
            IpUtils.ReleaseNics(ref _udpClientServers);
            IpUtils.ReleaseNics(ref _udpBroadcastClientServers);
        }

        /// <summary>
        /// Stamped by the loop on each pass that gets past the heartbeat check; IsAliveThread
        /// compares it with the current time.
        /// </summary>
        public DateTime threadClock = DateTime.UtcNow;
        public bool IsAlive { get; private set; } = false;
        /// <summary>
        /// Becomes false once threadClock is over 30 seconds old, for example when the heartbeat
        /// keeps failing (each failure sleeps 5 s without stamping) or one pass blocks; paused
        /// passes still stamp it.
        /// </summary>
        public bool IsAliveThread
        {
            get
            {
                TimeSpan elapsed = DateTime.UtcNow - threadClock;
                TimeSpan tmo = new TimeSpan(0, 0, 30);
                if (elapsed > tmo)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// If already started, stops the old thread first. It then clears the exit flag, starts the
        /// executive and runs Run on a new background thread, which does not keep the process
        /// alive.
        /// </summary>
        public void Start()
        {
            if (_clientThread != null)
            {
                Stop();
            }
            _doExit = false;
            _dasapExecutive.Start(false, true);
            _clientThread = new Thread(Run);
            _clientThread.IsBackground = true;
            _clientThread.Name = DasapClientLoggerName;
            _clientThread.Start();
            IsAlive = true;
        }

        /// <summary>
        /// Where Thread.Abort throws PlatformNotSupportedException, as on .NET Core and later, this
        /// falls back to Stop; the returned text says which path was taken.
        /// </summary>
        public string AbortThread()
        {
            string returnValue = "DasapMain: Aborting thread\n";
            if (_clientThread != null)
            {
                try
                {
                    _clientThread.Abort();
                }
                catch (ThreadAbortException ex)
                {
                    returnValue += "ThreadAbortException caught\n";                    
                }
                catch (PlatformNotSupportedException)
                {
                    Stop();
                    returnValue += "Thread.Abort not supported, thread stopped\n";
                }
            }
            else
            {
                returnValue += "Could not abort thread (thread ref is null)\n";
            }
            return returnValue;
        }

        public int BroadcastPort => _broadcastPort;
        public int ListeningPort => _listeningPort;

        /// <summary>
        /// Static and flag-only, so it can be called from any thread; the work happens in
        /// CheckForRebind on a loop thread.
        /// </summary>
        public static void RebindNics()
        {
            doRebind = true;
        }

        /// <summary>
        /// The flag is cleared before rebinding, so a request made during the rebind is kept for
        /// the next pass; one trace line is logged if either socket set changed.
        /// </summary>
        private void CheckForRebind()
        {
            if (!doRebind || PauseRebind)
            {
                return;
            }
            doRebind = false;
            bool rebinded = IpUtils.RebindBroadcastNics(_listeningPort, ref _udpClientServers, _bindToLocalhost);
            rebinded = IpUtils.RebindBroadcastNics(_broadcastPort, ref _udpBroadcastClientServers, _bindToLocalhost) | rebinded;
            if (rebinded)
            {
                ApplicationLog.WriteTrace("Nics rebinded");
            }
        }

        /// <summary>
        /// Stores settings only; no socket or thread exists until Start. It also writes the static
        /// DasapUdp.BroadcastPort, which the loop uses to spot broadcast-received frames, so the
        /// last constructed instance sets it for all.
        /// </summary>
        public DasapMain(DasapExecutiveBase dasapExecutive, ulong CmId, bool enableBroadcastPing, string artiqInstance, int BroadcastPort, int ListeningPort, int pingBroadcastInterval, int rebindNicsIntervalMillisec, bool bindToLocalhost)
        {
            _isWinCE = Environment.OSVersion.Platform == PlatformID.WinCE;

            _dasapExecutive = dasapExecutive;
            _dasapExecutive.ArtiqInstance = artiqInstance;
            _thisCmId = CmId;
            _enableBroadcastPing = enableBroadcastPing;
            _broadcastPort = BroadcastPort;
            _listeningPort = ListeningPort;
            DasapUdp.BroadcastPort = BroadcastPort;
            _pingBroadcastIntervalMillisec = pingBroadcastInterval;
            _rebindNicsIntervalMillisec = rebindNicsIntervalMillisec;
            _bindToLocalhost = bindToLocalhost;
        }

        /// <summary>
        /// Any exception escaping Runner is logged, marks the instance not alive and delays 10
        /// seconds, after which the thread ends; Run itself does not loop.
        /// </summary>
        public void Run()
        {
            ApplicationLog.WriteInfo("--- DasapClientApp started --- ");
            try
            {
                Runner();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError($"Main Dasap thread exception! Will restart in 10 sec.", ex);
                IsAlive = false;
                Thread.Sleep(10000);
            }
            ApplicationLog.WriteInfo("--- DasapClientApp Ended --- ");
        }

        /// <summary>
        /// Each pass waits for the executive's heartbeat and stamps threadClock, then idles if
        /// paused, applies rebinds, and drains and answers received frames. It then sends any
        /// pending single-cast ping, a due broadcast ping and at most one queued online OTA
        /// request, and sleeps 10 ms.
        /// </summary>
        private void Runner()
        {
            _frameHandler = new DasapFrameHandler(_thisCmId);

            long pingBroadcastIntervalTicks = new TimeSpan(0, 0, 0, 0, _pingBroadcastIntervalMillisec).Ticks;
            // Backdated by one interval so the first pass already pings: set at time t with a 5000
            // ms interval, the test t-5000 < now-5000 holds as soon as the clock has moved.
            DateTime lastPingBroadcast = new DateTime(DateTime.UtcNow.Ticks - pingBroadcastIntervalTicks);  // Someday in the past to make ping fast!

            // Zero means periodic rebinding is off; the check in the loop also tests the setting
            // directly.
            long rebindIntervalTicks = 0;
            if(_rebindNicsIntervalMillisec > 0)
            {
                rebindIntervalTicks =  new TimeSpan(0, 0, 0, 0, _rebindNicsIntervalMillisec).Ticks;
            }

            // Requests the initial binding; the sockets are created in CheckForRebind on this
            // loop's first active pass.
            RebindNics();

            DateTime lastNicsRebind = TimeOffsetHandler.UtcNow;

            while (!_doExit)
            {
                // Nothing, not even threadClock, is updated while the executive reports no
                // heartbeat; the loop retries every 5 seconds.
                if (!_dasapExecutive.CheckHeartBeat())
                {
                    Thread.Sleep(5000);
                    continue;
                }

                threadClock = DateTime.UtcNow;

                if (paused)
                {
                    IsPaused = true;
                    Thread.Sleep(1000);
                    continue;
                }

                CheckForRebind();

                bool SessionInProgress = this._dasapExecutive.IsSessionInProgress;

                // Periodic rebinds are only requested while no session is in progress, so sockets
                // aren't replaced mid-session; with 60000 ms, a request is made about once a
                // minute when idle and applied on the next pass.
                if (_rebindNicsIntervalMillisec > 0 && !SessionInProgress && lastNicsRebind.Ticks < TimeOffsetHandler.UtcNow.Ticks - rebindIntervalTicks )
                {
                    RebindNics();
                    lastNicsRebind = TimeOffsetHandler.UtcNow;
                }

                // Keeps reading while any socket returned data, and after each read round handles
                // every message the frame handler has completed; the executive's queued work runs
                // once per round.
                while(CheckServerRequests() && !_doExit)
                { 
                    while(_frameHandler.GetReceivedDasapOrOtaMessage(out uint frameSn, out DasapMessageBase dasapRequest, out OtaMessageBase[] otaMessages, out IPEndPoint receiveEp, out IPEndPoint destEp, out ulong senderCmId))
                    {
                        // Messages whose sender CM id equals the executive's own are ignored.
                        if (senderCmId != _dasapExecutive.CmId)
                        {
                            if (dasapRequest != null)
                            {
                                DasapMessageBase[] dasapResponse = _dasapExecutive.HandleDasapServerRequest(frameSn, dasapRequest, receiveEp, destEp, senderCmId);
                                _frameHandler.OriginatorCmId = _dasapExecutive.CmId;

                                if (dasapResponse != null && dasapResponse.Length > 0 && dasapResponse[0] != null)
                                {
                                    // A request received on a broadcast socket is answered through
                                    // the listening socket bound to the same address, because
                                    // SendResponse only matches listening sockets' local
                                    // endpoints, port included.
                                    if (receiveEp.Port == DasapUdp.BroadcastPort)
                                    {
                                        foreach (UdpClientServer udpClientServer in this._udpClientServers)
                                        {
                                            if (receiveEp.Address.Equals(udpClientServer.LocalIpEndPoint.Address))
                                            {
                                                receiveEp = udpClientServer.LocalIpEndPoint;
                                                break;
                                            }
                                        }
                                    }

                                    // If no interface is known, the executive picks one for the
                                    // sender's CM id.
                                    if(receiveEp == null)
                                    {
                                        receiveEp = GetTxNicForUnit(senderCmId);
                                    }
                                    SendResponse(frameSn, dasapResponse, receiveEp, destEp);
                                }
                            }
                            else if (otaMessages != null)
                            {
                                // OTA batches go to the static event; no reply is sent from here.
                                RaiseReceivedOTAMessagesEvent(senderCmId, otaMessages);
                            }
                        }
                    }
                    _dasapExecutive.HandleReceivedMessages();
                }
                
                // The flag is read without the lock as a quick check; the values are copied under
                // the lock and the flag cleared, so the send itself runs outside the lock.
                if(singleCastPingSend)
                {
                    IPEndPoint targetEP;
                    IPAddress targetIP;
                    lock (singleCastPingLock)
                    {
                        targetEP = new IPEndPoint(singleCastPingTarget.Address, singleCastPingTarget.Port);
                        targetIP = new IPAddress(singleCastPingSendAdapter.GetAddressBytes());
                        singleCastPingSend = false;
                    }
                    SendPingSingleCast(targetEP, targetIP);
                }

                // Broadcast pings pause while the executive reports its sync limit reached.
                if (_enableBroadcastPing && !_dasapExecutive.SyncLimitReached)
                {
                    if (lastPingBroadcast.Ticks < DateTime.UtcNow.Ticks - pingBroadcastIntervalTicks)
                    {
                        SendPingBroadcast();
                        lastPingBroadcast = DateTime.UtcNow;
                    }
                }

                // Sends at most one queued online request per pass, so a backlog drains at one
                // request per loop pass.
                ProcessOtaOnlineRequests();
                Thread.Sleep(10); 
            }

            // Reached when the exit flag ends the loop, not after an exception.
            _dasapExecutive.Stop();
        }

        protected IPEndPoint GetTxNicForUnit(ulong cmid)
        {
            return _dasapExecutive.GetTxNicForUnit(cmid);
        }

        /// <summary>
        /// Reads one datagram per socket, broadcast sockets first, and returns true if any read
        /// produced a frame. A broadcast read counts only when the frame handler accepts the frame,
        /// and its exceptions are logged per socket. A listening read counts on any data, and its
        /// exceptions propagate to Run.
        /// </summary>
        protected bool CheckServerRequests()
        {
            bool somethingReceived = false;

            IPEndPoint receiveFromEndPoint;

            byte[] dasapRequestBuffer;

            if (_udpBroadcastClientServers != null)
            {
                foreach (UdpClientServer udpClientServer in this._udpBroadcastClientServers)
                {
                    try
                    {
                        int receivedLen = udpClientServer.ReceiveFrom(out dasapRequestBuffer, out receiveFromEndPoint);

                        if (receivedLen > 0 && receiveFromEndPoint != null)
                        {
                            // Drops broadcasts sent from one of our own listening sockets, which
                            // are the sockets SendPingBroadcast sends from.
                            if (IsFromOurself(receiveFromEndPoint))
                            {
                                continue;
                            }

                            if (_frameHandler.AddReceivedFrame(dasapRequestBuffer, dasapRequestBuffer.Length, udpClientServer.LocalIpEndPoint, receiveFromEndPoint))
                                somethingReceived = true;
                        }
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                    }
                }
            }
            
            if(_udpClientServers != null)
            {
                foreach (UdpClientServer udpClientServer in this._udpClientServers)
                {
                    int receivedLen = udpClientServer.ReceiveFrom(out dasapRequestBuffer, out receiveFromEndPoint);

                    if (receivedLen > 0 && receiveFromEndPoint != null)
                    {
                        _frameHandler.AddReceivedFrame(dasapRequestBuffer, dasapRequestBuffer.Length, udpClientServer.LocalIpEndPoint, receiveFromEndPoint);
                        somethingReceived = true;
                    }
                }
            }
            return somethingReceived;
        }

        /// <summary>
        /// Compares by string form, so both address and port must match a listening socket's local
        /// endpoint.
        /// </summary>
        private bool IsFromOurself(IPEndPoint receivedFromEndPoint)
        {
            foreach (UdpClientServer cs in this._udpClientServers)
            {
                if(receivedFromEndPoint.ToString().Equals(cs.LocalIpEndPoint.ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        private bool BelongesToSameSubnet(IPAddress localAddress, IPAddress localSubnetMask, IPAddress receivedAddress)
        {
            byte[] mask = localSubnetMask.GetAddressBytes();
            byte[] localIp = localAddress.GetAddressBytes();
            byte[] receivedIp = receivedAddress.GetAddressBytes();

            byte[] broadcastBitmask = new byte[4] { 255, 255, 255, 255 };
            bool isbroadcast = true;
            for(int i = broadcastBitmask.Length - 1; i >= 0; i--)
            {
                if(broadcastBitmask[i] != mask[i])
                {
                    isbroadcast = false;
                }
            }
            if(isbroadcast)
            {
                mask = new byte[4] { 255, 255, 255, 0 };
            }

            BitArray bitIp = new BitArray(localIp);
            BitArray bitMask = new BitArray(mask);
            BitArray invertedMask = bitMask.Not();
            byte[] invMask = new byte[4];
            invertedMask.CopyTo(invMask, 0);
            uint invMaskValue = BitConverter.ToUInt32(invMask, 0);

            byte[] subnetFirstByteArray = new byte[4];
            BitArray subnetFirstAddress = bitIp.Or(bitMask);
            subnetFirstAddress.CopyTo(subnetFirstByteArray, 0);

            uint subnetFirstAddrValue = BitConverter.ToUInt32(subnetFirstByteArray, 0);

            uint subnetLastAddrValue = subnetFirstAddrValue - invMaskValue;
            byte[] subnetLastAddress = BitConverter.GetBytes(subnetLastAddrValue);

            for(int i = 0; i < 4; i++)
            {
                if(receivedIp[i] < subnetLastAddress[i] || receivedIp[i] > subnetFirstByteArray[i])
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Each message is split into frames, and each frame is serialized on its own. With a
        /// txNic, every frame goes out of the one listening socket whose local endpoint equals it;
        /// with null, it goes out of every listening socket. Returns true if any send reported
        /// bytes sent, and false also when no socket matched.
        /// </summary>
        public bool SendResponse(uint frameSn, DasapMessageBase[] dasapResponse, IPEndPoint txNic, IPEndPoint ipEndPoint)
        {
            bool sendSuccess = false;
            
            foreach (DasapMessageBase msg in dasapResponse)
            {
                if(msg != null)
                {
                    var frames = _frameHandler.CreateStandaloneMessageFrames(msg);
                    foreach (var frame in frames)
                    {
                        var dasapResponseFrame = MessageBasedFrameFatory.Serialize(frame);

                        bool found = txNic != null;
                        foreach (UdpClientServer udpClientServer in this._udpClientServers)
                        {
                            if (!found || udpClientServer.LocalIpEndPoint.Equals(txNic))
                            {
                                if (udpClientServer.SendTo(dasapResponseFrame, ipEndPoint) > 0)
                                    sendSuccess = true;
                                if(found)
                                    break;
                            }
                        }
                    }
                }
            }
            return sendSuccess;
        }

        /// <summary>
        /// Sends every ping frame through the first listening socket whose address equals
        /// fromAdapter; returns true if at least one frame was sent, and false when no socket has
        /// that address.
        /// </summary>
        private bool SendPingSingleCast(IPEndPoint targetServer, IPAddress fromAdapter)
        {
            bool sendFailed = true;
            DasapMessageBase dasapPingMessage = _dasapExecutive.GetPingMessage();

            MessageBasedFrame[] pingFrames = _frameHandler.CreateStandaloneMessageFrames(dasapPingMessage);
            foreach (var frame in pingFrames)
            {
                var dasapPingFrame = MessageBasedFrameFatory.Serialize(frame);
                foreach (UdpClientServer udpClientServer in this._udpClientServers)
                {
                    if (udpClientServer.LocalIpEndPoint.Address.Equals(fromAdapter))
                    {
                        int sentLen = udpClientServer.SendTo(dasapPingFrame, targetServer);
                        sendFailed = sendFailed && (sentLen <= 0);

                        ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"ThisCmId:'{_thisCmId:X}'-SendPing: Sent Udp frame ({sentLen} bytes-{dasapPingMessage.MessageType.ToString()}) from adapter: {udpClientServer.LocalIpEndPoint.ToString()} to address: {targetServer.ToString()}");
                        break;
                    }
                }
            }
            return !sendFailed;
        }

        /// <summary>
        /// Sends each ping frame from every listening socket to the broadcast port. A socket whose
        /// send fails skips its remaining frames, and a result of -1 also requests a rebind.
        /// Returns true only if at least one send ran and none failed, so an empty socket set gives
        /// false.
        /// </summary>
        public bool SendPingBroadcast()
        {
            bool success = false;
            bool anyFailed = false;
            
            DasapMessageBase dasapPingMessage = _dasapExecutive.GetPingMessage();

            MessageBasedFrame[] broadcastFrames = _frameHandler.CreateStandaloneMessageFrames(dasapPingMessage);
            foreach (UdpClientServer udpClientServer in this._udpClientServers)
            {
                foreach (var frame in broadcastFrames)
                {
                    var dasapPingBrodcastFrame = MessageBasedFrameFatory.Serialize(frame);
                    int sentLen = udpClientServer.SendBroadcast(dasapPingBrodcastFrame, _broadcastPort);
                    success = sentLen > 0;
                    if (!success)
                    {
                        anyFailed = true;
                        if (sentLen == -1)
                        {
                            RebindNics();
                        }
                        string addr = udpClientServer.LocalIpEndPoint == null ? "null" : udpClientServer.LocalIpEndPoint.ToString();
                        ApplicationLog.WriteWarningWithStackTrace($"Unable to send broadcast to: " + _broadcastPort.ToString() + " From:" + addr);
                        break;
                    }
                }
            }
            return success && !anyFailed;
        }

        /// <summary>
        /// Dequeues under the lock, then builds and sends outside it, so callers of
        /// SendOnlineRequest wait only for the queue. The interface is chosen as in SendResponse:
        /// one matching listening socket, or all of them when the executive knows none. Send
        /// results are not checked.
        /// </summary>
        public void ProcessOtaOnlineRequests()
        {
            OtaOnlineRequest msg;
            lock (otaOnlineRequestQueue)
            {
                if (otaOnlineRequestQueue.Count == 0)
                    return;

                msg = otaOnlineRequestQueue.Dequeue();
            }
            var nic = GetTxNicForUnit(msg.cmId);
            ApplicationLog.WriteTrace("Send " + msg.otaMessages.Length.ToString() + " OTA messages to unit" + msg.ipEndPoint.ToString());

            if (msg.otaMessages != null && msg.ipEndPoint != null)
            {
                var frames = _frameHandler.CreateOTAMessageFrames(msg.otaMessages);
                foreach (var frame in frames)
                {
                    var otaResponseFrame = MessageBasedFrameFatory.Serialize(frame);
                    bool found = nic != null;
                    foreach (UdpClientServer udpClientServer in _udpClientServers)
                    {
                        if (!found || udpClientServer.LocalIpEndPoint.Equals(nic))
                        {
                            udpClientServer.SendTo(otaResponseFrame, msg.ipEndPoint);
                            if (found)
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One queued online OTA send: the target unit's CM id, used to pick the interface, plus
        /// the messages and the destination.
        /// </summary>
        struct OtaOnlineRequest
        {
            public ulong cmId;
            public OtaMessageBase[] otaMessages;
            public IPEndPoint ipEndPoint;
        }
        
        /// <summary>
        /// Filled by SendOnlineRequest from any thread and emptied by the loop; both sides lock on
        /// the queue itself.
        /// </summary>
        Queue<OtaOnlineRequest> otaOnlineRequestQueue = new Queue<OtaOnlineRequest>();
        /// <summary>
        /// Looks up the unit's endpoint through the executive; unknown units and exceptions are
        /// logged and give false.
        /// </summary>
        public bool SendOnlineRequest(ulong cmId, Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaMessageBase[] otaMessages)
        {
            try
            {
                DasapUnitInfo unitInfo = _dasapExecutive.GetUnitInfo(cmId);
                if (unitInfo != null)
                {
                    return SendOnlineRequest(cmId, otaMessages, unitInfo.UnitEndPoint);
                }
                else
                {
                    ApplicationLog.WriteError("Tried to send an online OTA message to an unknown unit with CmID = " + cmId.ToString());
                    return false;
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError("Failed to send an online OTA message to CmID = " + cmId.ToString(), e);
            }
            return false;
        }

        /// <summary>
        /// Only queues the request, so true means queued, not sent; a null message array or
        /// endpoint gives false and queues nothing.
        /// </summary>
        public bool SendOnlineRequest(ulong cmId, Garvobex.Interoperability.Library.Dasap.Protocol.Ota.OtaMessageBase[] otaMessages, IPEndPoint ipEndPoint)
        {
            if (otaMessages != null && ipEndPoint != null)
            {
                OtaOnlineRequest msg = new OtaOnlineRequest();
                msg.cmId = cmId;
                msg.otaMessages = otaMessages;
                msg.ipEndPoint = ipEndPoint;
                lock (otaOnlineRequestQueue)
                {
                    otaOnlineRequestQueue.Enqueue(msg);
                }
                return true;
            }
            return false;
        }

        private UdpClientServer GetUdpClientServer(System.Net.IPEndPoint txNic)
        {
            UdpClientServer returnValue = null;
            if (_udpClientServers != null)
            {
                foreach (UdpClientServer cs in _udpClientServers)
                {
                    if (cs.LocalIpEndPoint.Address.Equals(txNic.Address))
                    {
                        returnValue = cs;
                        break;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Lists the listening sockets, then the broadcast sockets, each with its connected state.
        /// </summary>
        public string GetNicsStringDump()
        {
            string dumpString = "Bound local nics" + Environment.NewLine;
            foreach(UdpClientServer ucs in _udpClientServers)
            {
                dumpString += ucs.LocalIpEndPoint.ToString() + " is connected: " + ucs.IsConnected().ToString() + Environment.NewLine;
            }
            dumpString += Environment.NewLine;
            dumpString += "Bound Broadcast nics" + Environment.NewLine;

            foreach (UdpClientServer ucs in _udpBroadcastClientServers)
            {
                dumpString += ucs.LocalIpEndPoint.ToString() + " is connected: " + ucs.IsConnected().ToString()+ Environment.NewLine;
            }
            return dumpString;
        }

        /// <summary>
        /// Item for the response queue, pairing an address with its looked-up mask.
        /// </summary>
        public struct SubnetMaskLookupJobResponseItem
        {
            public IPAddress IpAddress;
            public IPAddress SubnetMask;
        }

        Dictionary<string, DateTime> blockedIPs = new Dictionary<string, DateTime>();
        Dictionary<string, DateTime> knownIPs = new Dictionary<string, DateTime>();
    }
}
