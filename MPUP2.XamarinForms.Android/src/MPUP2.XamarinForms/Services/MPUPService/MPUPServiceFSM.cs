using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using MPUP2.XamarinForms.Helpers;

namespace MPUP2.XamarinForms.Services.MPUPService
{
    /// <summary>
    /// Runs the library's mobile pickup point with the app's settings: waits for a machine code, starts the pickup point,
    /// pings the gateway and counts the OTA messages the pickup point receives and delivers, until the token is cancelled.
    /// </summary>
    public class MPUPServiceFSM : IMPUPService
    {
        private static readonly NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

        // The highest sequence number seen in each tx queue (received) and the highest one the peer confirmed (delivered).
        private readonly Dictionary<string, uint> _QueueTops = new Dictionary<string, uint>();
        private readonly Dictionary<string, uint> _QueueSinks = new Dictionary<string, uint>();
        private MobilePickupPoint _PickupPoint;

        public MPUPServiceState ServiceState { get; private set; }

        public int ReceivedMessages { get; private set; }

        public int SentMessages { get; private set; }

        /// <summary>
        /// The task is cold: the caller must Start it. Awaiting it without starting never
        /// completes.
        /// </summary>
        public Task RunService(CancellationToken token)
        {
            return new Task(() => Run(token));
        }

        /// <summary>
        /// Pings a unit single-cast from the running pickup point; nothing while it does not run.
        /// </summary>
        public void RequestSendingSingleCastPing(IPEndPoint target, IPAddress adapter)
        {
            _PickupPoint?.Client.RequestSendingSingleCastPing(target, adapter);
        }

        public DasapUnitInfo[] GetUnitsInRange()
        {
            return _PickupPoint?.Executive?.GetUnitsInRange() ?? new DasapUnitInfo[0];
        }

        private void Run(CancellationToken token)
        {
            try
            {
                ServiceState = MPUPServiceState.Starting;
                // Library statics are set on each run, before the pickup point reads them.
                TimeOffsetHandler.Configuration = Settings.Instance;
                ApplicationLog.Logger = new NLogArtiqLogger();

                // Checks once a second for a machine code. Cancelling while waiting returns, and
                // the state becomes Stopped.
                while (string.IsNullOrEmpty(Settings.Instance.MachineSerialNumber))
                {
                    ServiceState = MPUPServiceState.EnterMachineCodeWait;
                    if (token.WaitHandle.WaitOne(1000))
                        return;
                }

                ServiceState = MPUPServiceState.Starting;
                var settings = Settings.Instance;

                // Broadcasts do not reach every unit: the gateway, if set, is pinged single-cast ("host:port", by default the DASAP listening port).
                var gatewayAddress = (settings.GatewayAddress ?? "").Split(':');
                IPEndPoint gateway = null;
                if (gatewayAddress[0] != "")
                {
                    // "gw:4090" gives port 4090, and "gw" gives ListeningPort (4081 by default). A
                    // non-numeric port throws; the error is logged and the run stops.
                    gateway = IpUtils.GetIpEndPoint(gatewayAddress[0], gatewayAddress.Length > 1 ? int.Parse(gatewayAddress[1]) : settings.ListeningPort);
                    if (gateway == null)
                    {
                        _Logger.Error($"The gateway address {settings.GatewayAddress} does not resolve");
                        return;
                    }
                }

                _PickupPoint = new MobilePickupPoint(settings);
                // On a failed start the field is cleared, so pings and GetUnitsInRange act as if
                // nothing runs.
                if (!_PickupPoint.StartPickupPoint(settings.CMID))
                {
                    _Logger.Error("The pickup point did not start");
                    _PickupPoint = null;
                    return;
                }

                ServiceState = MPUPServiceState.Running;
                _Logger.Info($"Pickup point started, CmId {settings.CMID}");

                // Queues present at start become baselines only, so their messages are not
                // counted.
                CountMessages(true);
                var nextPing = DateTime.UtcNow;
                // One tick per second. The first gateway ping goes on the first tick, then after
                // PingBroadcastIntervalMillis (5000 by default) has passed, so roughly every 5 to
                // 6 s.
                while (!token.WaitHandle.WaitOne(1000))
                {
                    if (gateway != null && DateTime.UtcNow >= nextPing)
                    {
                        _PickupPoint.Client.RequestSendingSingleCastPing(gateway, gateway.Address);
                        nextPing = DateTime.UtcNow.AddMilliseconds(settings.PingBroadcastIntervalMillis);
                    }
                    CountMessages(false);
                }

                _PickupPoint.StopPickupPoint();
                _PickupPoint = null;
                _Logger.Info("Pickup point stopped");
            }
            catch (Exception e)
            {
                _Logger.Error(e);
                _PickupPoint?.StopPickupPoint();
                _PickupPoint = null;
            }
            finally
            {
                // Every exit path ends Stopped, including cancellation, a failed start and errors.
                ServiceState = MPUPServiceState.Stopped;
            }
        }

        // Counts from the pickup point's tx queues: messages that came from other units (received, to carry on)
        // and messages the peer confirmed (sent). Queues restored from earlier runs count from where they stand.
        private void CountMessages(bool atStart)
        {
            // An executive of another type throws here, and Run logs the error and stops.
            var executive = (MobilePickupPointDasapExecutive)_PickupPoint.Executive;
            foreach (var queue in executive.GetTxQueues())
            {
                // Creation ticks are part of the key, so a queue recreated between the same two
                // units counts as new.
                var key = $"{queue.FromCmId}:{queue.ToCmId}:{queue.Created.Ticks}";
                // NextSn 13 and FirstSn 8 give top 12 (last appended) and sink 7 (last confirmed),
                // with five messages pending.
                var top = queue.NextSn - 1;
                var sink = queue.FirstSn - 1;

                if (!_QueueSinks.ContainsKey(key))
                {
                    _QueueSinks[key] = sink;
                    // A queue first seen mid-run from another unit starts at its sink, so messages
                    // already in it count as received. For example, FirstSn 1 and NextSn 4 add 3.
                    _QueueTops[key] = atStart || queue.FromCmId == executive.CmId ? top : sink;
                }

                // Queues this unit sends from never count as received.
                if (queue.FromCmId != executive.CmId && top > _QueueTops[key])
                    ReceivedMessages += (int)(top - _QueueTops[key]);
                if (sink > _QueueSinks[key])
                    SentMessages += (int)(sink - _QueueSinks[key]);

                // Baselines only move up, so a lower reading later does not cause recounting.
                _QueueTops[key] = Math.Max(top, _QueueTops[key]);
                _QueueSinks[key] = Math.Max(sink, _QueueSinks[key]);
            }
        }
    }
}
