using System;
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

    [Collection("Dasap")]
    public class DasapExchangeTests
    {
        private static int TxQueueCount(MobilePickupPoint pickupPoint)
        {
            return ((MobilePickupPointDasapExecutive)pickupPoint.Executive).GetTxQueues().Sum(q => q.OtaQueueItems.Length);
        }

        [Fact]
        public void PickupPointGetsCmIdFromGatewayExampleAndDeliversItsStartupEvent()
        {
            using var gateway = new TestGateway(4181);
            var configuration = new DasapTestConfiguration
            {
                CMID = 0,
                MaxNumberOfOtaMessagesInEachPutRequest = 2,
                ListeningPort = 4281,
                BroadcastPort = 4280,
                ExecutingApplicationDirectory = TestGateway.NewFolder("mpupdasap"),
                GatewayAddress = new IPEndPoint(IPAddress.Loopback, 4181),
            };
            TimeOffsetHandler.Configuration = configuration;
            MobilePickupPoint pickupPoint = null;
            Action ping = () => pickupPoint.Client.RequestSendingSingleCastPing(configuration.GatewayAddress, configuration.GatewayAddress.Address);
            try
            {
                // CmId 0: the gateway assigns one; the pickup point then sends (its info event about the CmId).
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                Assert.True(TestGateway.WaitUntil(() => gateway.Printed("event=ArtiqMobileInfoEvent level") > 0, 30000, ping), "no info event after the CmId: " + gateway.Output);
                Assert.True(gateway.Printed("CmId 1000 assigned") > 0);
                Assert.Equal(1000ul, configuration.CMID);
                Assert.True(TestGateway.WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
                pickupPoint.StopPickupPoint();

                // Started again with its CmId: the startup event and the info event reach the gateway.
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                Assert.True(TxQueueCount(pickupPoint) > 0);
                Assert.True(TestGateway.WaitUntil(() => gateway.Printed("event=ArtiqStartupEvent level=Normal") > 0 && gateway.Printed("event=ArtiqMobileInfoEvent level") > 1, 30000, ping), gateway.Output);
                Assert.True(gateway.PrintedAll("OtaPutMachineEventDefinitionRequest event=ArtiqStartupEvent", "OtaPutMachineRegisterDefinitionRequest register=Version",
                    "event=ArtiqStartupEvent level=Normal value=0 time="), gateway.Output);
                Assert.Contains("registers=[Version=0.9.1]", gateway.Output);
                Assert.True(TestGateway.WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
            }
            finally
            {
                pickupPoint?.StopPickupPoint();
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
            var configuration = new DasapTestConfiguration { CMID = 1, ListeningPort = 4381, BroadcastPort = 4380, ExecutingApplicationDirectory = TestGateway.NewFolder("mpupdasap") };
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
                Assert.True(TestGateway.WaitUntil(pingAnswered, 10000), "no answer after start");
                dasapMain.Pause();
                Thread.Sleep(1500);
                Assert.False(pingAnswered());
                dasapMain.Resume();
                Assert.True(TestGateway.WaitUntil(pingAnswered, 10000), "no answer after resume");
                dasapMain.Stop();
                Assert.False(pingAnswered());
                dasapMain.Start();
                Assert.True(TestGateway.WaitUntil(pingAnswered, 10000), "no answer after restart");
            }
            finally
            {
                dasapMain.Stop();
                machine.Dispose();
            }
        }
    }
}
