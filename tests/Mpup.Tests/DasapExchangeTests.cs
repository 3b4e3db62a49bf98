using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using Xunit;

namespace Mpup.Tests
{
    // DASAP units keep static state (TimeOffsetHandler, DasapMain rebind flag, DasapUdp.BroadcastPort):
    // these tests run alone, and the gateway runs in a process of its own.
    [CollectionDefinition("Dasap", DisableParallelization = true)]
    public class DasapCollection
    {
    }

    public class DasapTestConfiguration : IDasapConfiguration
    {
        public ulong CMID { get; set; }
        public int BroadcastPort { get; set; }
        public int ListeningPort { get; set; }
        public bool EnableBroadcastPing => false;
        public string ArtiqInstanceName { get; set; } = "MpupTest";
        public string MachineSerialNumber { get; set; } = "MPUP-TEST-1";
        public int MaxNumberOfOtaMessagesInEachPutRequest => 2;
        public int MaxAllowedTimeDiffFromGatewayInSeconds => 30;
        public int PingBroadcastIntervalMillis => 5000;
        public int NicRebindIntervalMillis => 0;
        public int MinTimeBetweenSynchronizationMillis => 2000;
        public int MinTimeBetweenSynchronizationIfNewDataMillis => 500;
        public int UnitInRangeTimeoutMillis => 10000;
        public int PersistenceTimesBeforeRewrite => 100;
        public string ExecutingApplicationDirectory { get; set; }
        public long TimeOffset { get; set; }
        /// <summary>Where the pickup point pings the gateway.</summary>
        public IPEndPoint GatewayAddress { get; set; }
    }

    [Collection("Dasap")]
    public class DasapExchangeTests
    {
        private readonly Xunit.Abstractions.ITestOutputHelper _output;

        public DasapExchangeTests(Xunit.Abstractions.ITestOutputHelper output)
        {
            _output = output;
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mpupdasap" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static bool WaitUntil(Func<bool> condition, int timeoutMillis, Action eachSecond = null)
        {
            var watch = Stopwatch.StartNew();
            long nextSecond = 0;
            while (watch.ElapsedMilliseconds < timeoutMillis)
            {
                if (watch.ElapsedMilliseconds >= nextSecond)
                {
                    eachSecond?.Invoke();
                    nextSecond += 1000;
                }
                if (condition())
                    return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        private static int TxQueueCount(MobilePickupPoint pickupPoint)
        {
            return ((MobilePickupPointDasapExecutive)pickupPoint.Executive).GetTxQueues().Sum(q => q.OtaQueueItems.Length);
        }

        [Fact]
        public void PickupPointGetsCmIdFromGatewayExampleAndDeliversItsStartupEvent()
        {
            var gatewayLines = new List<string>();
            string exampleDll = Path.Combine(AppContext.BaseDirectory, "Example.dll");
            var gateway = Process.Start(new ProcessStartInfo("dotnet", $"\"{exampleDll}\" 4181 4180 \"{NewFolder()}\" MpupTest")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            gateway.OutputDataReceived += (s, e) => { if (e.Data != null) lock (gatewayLines) gatewayLines.Add(e.Data); };
            gateway.ErrorDataReceived += (s, e) => { };
            gateway.BeginOutputReadLine();
            gateway.BeginErrorReadLine();
            Func<string, int> printed = text => { lock (gatewayLines) return gatewayLines.Count(l => l.Contains(text)); };

            var configuration = new DasapTestConfiguration
            {
                CMID = 0,
                ListeningPort = 4281,
                BroadcastPort = 4280,
                ExecutingApplicationDirectory = NewFolder(),
                GatewayAddress = new IPEndPoint(IPAddress.Loopback, 4181),
            };
            TimeOffsetHandler.Configuration = configuration;
            MobilePickupPoint pickupPoint = null;
            Action ping = () => pickupPoint.Client.RequestSendingSingleCastPing(configuration.GatewayAddress, configuration.GatewayAddress.Address);
            try
            {
                Assert.True(WaitUntil(() => printed("listening on port 4181") > 0, 20000), "gateway did not start");

                // CmId 0: the gateway assigns one; the pickup point then sends (its info event about the CmId).
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                Assert.True(WaitUntil(() => printed("event=ArtiqMobileInfoEvent level") > 0, 30000, ping), "no info event after the CmId: " + string.Join("\n", gatewayLines));
                Assert.Contains(gatewayLines, l => l.StartsWith("CmId 1000 assigned"));
                Assert.Equal(1000ul, configuration.CMID);
                Assert.True(WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
                pickupPoint.StopPickupPoint();

                // Started again with its CmId: the startup event and the info event reach the gateway.
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                Assert.True(TxQueueCount(pickupPoint) > 0);
                Assert.True(WaitUntil(() => printed("event=ArtiqStartupEvent level=Normal") > 0 && printed("event=ArtiqMobileInfoEvent level") > 1, 30000, ping), string.Join("\n", gatewayLines));
                Assert.Contains(gatewayLines, l => l.Contains("OtaPutMachineEventDefinitionRequest event=ArtiqStartupEvent"));
                Assert.Contains(gatewayLines, l => l.Contains("OtaPutMachineRegisterDefinitionRequest register=Version"));
                Assert.Contains(gatewayLines, l => l.Contains("event=ArtiqStartupEvent") && l.Contains("registers=[Version=0.9.1]"));
                Assert.True(WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
            }
            finally
            {
                pickupPoint?.StopPickupPoint();
                gateway.Kill(true);
                gateway.WaitForExit(5000);
                lock (gatewayLines) gatewayLines.ForEach(_output.WriteLine);
            }
        }

        [Fact]
        public void FrameFactorySplitsAndJoinsAPayloadLargerThanOneFrame()
        {
            byte[] payload = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            MessageBasedFrame[] frames = MessageBasedFrameFatory.CreateFrames(42, FrameDataTypeType.Ota, 1000, CarrierType.Udp, payload);

            Assert.Equal(3, frames.Length);
            var received = new MessageBasedFrame[frames.Length];
            foreach (MessageBasedFrame frame in frames.Reverse())
            {
                byte[] bytes = MessageBasedFrameFatory.Serialize(frame);
                Assert.True(bytes.Length <= 2048);
                Assert.True(MessageBasedFrameFatory.Deserialize(bytes, bytes.Length, out MessageBasedFrame back));
                Assert.Equal((1000ul, 42u, 3, FrameDataTypeType.Ota), (back.originatorCmId, back.SequenceNumber, back.PartCount, back.FrameDataType));
                received[back.PartIndex] = back;
            }
            Assert.True(MessageBasedFrameFatory.ExtractMessageDataFromFrames(received, out byte[] joined));
            Assert.Equal(payload, joined);
        }

        [Fact]
        public void DasapMainAnswersPingsAfterResumeAndAfterRestartNotWhilePausedOrStopped()
        {
            var configuration = new DasapTestConfiguration { CMID = 1, ListeningPort = 4381, BroadcastPort = 4380, ExecutingApplicationDirectory = NewFolder() };
            TimeOffsetHandler.Configuration = configuration;
            var queueHandler = new OtaQueueHandler(1, 50);
            var executive = new GatewayDasapExecutive(queueHandler, queueHandler, null, configuration);
            var dasapMain = new DasapMain(executive, 1, false, "MpupTest", 4380, 4381, 5000, 0, false);
            var machine = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4391));
            machine.Client.ReceiveTimeout = 1500;
            uint frameSn = 2;
            Func<bool> pingAnswered = () =>
            {
                var ping = new DasapPingBroadcastMessage(ServiceProviderType.Machine, "MpupTest", DateTime.UtcNow);
                byte[] frame = MessageBasedFrameFatory.Serialize(MessageBasedFrameFatory.CreateFrames(frameSn++, FrameDataTypeType.Dasap, 77, CarrierType.Udp, DasapMessageFormatter.Serialize(ping))[0]);
                machine.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 4381));
                try
                {
                    IPEndPoint from = null;
                    byte[] reply = machine.Receive(ref from);
                    return MessageBasedFrameFatory.Deserialize(reply, reply.Length, out MessageBasedFrame replyFrame) && replyFrame.originatorCmId == 1;
                }
                catch (SocketException)
                {
                    return false;
                }
            };
            try
            {
                dasapMain.Start();
                Assert.True(WaitUntil(pingAnswered, 10000), "no answer after start");
                dasapMain.Pause();
                Thread.Sleep(1500);
                Assert.False(pingAnswered());
                dasapMain.Resume();
                Assert.True(WaitUntil(pingAnswered, 10000), "no answer after resume");
                dasapMain.Stop();
                Assert.False(pingAnswered());
                dasapMain.Start();
                Assert.True(WaitUntil(pingAnswered, 10000), "no answer after restart");
            }
            finally
            {
                dasapMain.Stop();
                machine.Dispose();
            }
        }
    }
}
