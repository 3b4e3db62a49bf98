/*
 * Exercises the DASAP stack over loopback UDP: a full exchange between a test gateway, a pickup
 * point in this process and a second app process, frame splitting and joining, the UDP wrapper,
 * the in-range rules and the start, pause and stop of DasapMain. The units keep static state and
 * the tests bind fixed ports, such as 4391 for the impersonated machine in two tests, so the
 * collection runs them alone. Each test that builds units sets TimeOffsetHandler.Configuration
 * first. PingAsMachine is the probe: it sends a machine ping to a unit's listening port and reads
 * back the CmId the answer carries.
 */
using System;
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

    [Collection("Dasap")]
    public class DasapExchangeTests
    {
        private static int TxQueueCount(MobilePickupPoint pickupPoint)
        {
            // Sums the items left in all transmit queues of the pickup point's executive; the
            // asserts below take zero to mean the gateway has confirmed everything sent.
            return ((MobilePickupPointDasapExecutive)pickupPoint.Executive).GetTxQueues().Sum(q => q.OtaQueueItems.Length);
        }

        /// <summary>Pings the unit on the port as a machine (CmId 77) and gives the originator CmId of its answer, or null.</summary>
        private static ulong? PingAsMachine(UdpClient machine, int port, uint frameSn)
        {
            var ping = new DasapPingBroadcastMessage(ServiceProviderType.Machine, "MpupTest", DateTime.UtcNow);
            // Only the first frame of the ping is serialized and sent, so the ping has to fit into
            // one frame; 77 is the originator CmId it claims.
            byte[] frame = MessageBasedFrameFatory.Serialize(MessageBasedFrameFatory.CreateFrames(frameSn, FrameDataTypeType.Dasap, 77, CarrierType.Udp, DasapMessageFormatter.Serialize(ping))[0]);
            machine.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, port));
            try
            {
                IPEndPoint from = null;
                // Receive blocks until the caller's ReceiveTimeout, then throws a SocketException
                // that turns into null; the first datagram that arrives is taken as the answer.
                byte[] reply = machine.Receive(ref from);
                // The originator CmId of the answer is the CmId the unit uses; a reply that does
                // not deserialize also gives null.
                return MessageBasedFrameFatory.Deserialize(reply, reply.Length, out MessageBasedFrame replyFrame) ? replyFrame.originatorCmId : (ulong?)null;
            }
            catch (SocketException)
            {
                return null;
            }
        }

        /// <summary>Starts the app through its launcher in a process of its own, with the settings in a folder of its own.</summary>
        private static Process StartApp(string settingsJson)
        {
            string folder = TestGateway.NewFolder("mpupapp");
            File.WriteAllText(Path.Combine(folder, "settings.json"), settingsJson);
            // Runs Launcher.dll from the test's output folder under dotnet with standard output
            // redirected.
            var startInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Launcher.dll")}\"") { RedirectStandardOutput = true, UseShellExecute = false };
            // As in AppFixture, this variable sets the app's files folder, so the app reads the
            // settings.json just written.
            startInfo.Environment["XDG_DOCUMENTS_DIR"] = folder;
            Process app = Process.Start(startInfo);
            // The empty handler with BeginOutputReadLine keeps draining the child's output, so a
            // full pipe cannot block the app when it writes.
            app.OutputDataReceived += (s, e) => { };
            app.BeginOutputReadLine();
            return app;
        }

        [Fact]
        public void PickupPointGetsCmIdFromGatewayExampleAndDeliversItsStartupEvent()
        {
            using var gateway = new TestGateway(4181);
            // CMID 0 means the pickup point has no CmId yet and must get one from the gateway at
            // port 4181; its ports differ from the second unit's 4491 and 4490.
            var configuration = new DasapTestConfiguration
            {
                CMID = 0,
                MaxNumberOfOtaMessagesInEachPutRequest = 2,
                ListeningPort = 4281,
                BroadcastPort = 4280,
                ExecutingApplicationDirectory = TestGateway.NewFolder("mpupdasap"),
                GatewayAddress = new IPEndPoint(IPAddress.Loopback, 4181),
            };
            // Set before the pickup point is built, since TimeOffsetHandler keeps its
            // configuration statically.
            TimeOffsetHandler.Configuration = configuration;
            MobilePickupPoint pickupPoint = null;
            Process secondUnit = null;
            var machine = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4391));
            // Bounds each PingAsMachine wait to 1.5 s.
            machine.Client.ReceiveTimeout = 1500;
            Action ping = () => pickupPoint.Client.RequestSendingSingleCastPing(configuration.GatewayAddress, configuration.GatewayAddress.Address);
            try
            {
                // CmId 0: the gateway assigns one; the pickup point then sends (its info event about the CmId).
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                Assert.True(TestGateway.WaitUntil(() => gateway.Printed("event=ArtiqMobileInfoEvent level") > 0, 30000, ping), "no info event after the CmId: " + gateway.Output);
                Assert.True(gateway.Printed("CmId 1000 assigned") > 0);
                // The pickup point writes the assigned CmId back into the configuration; the
                // gateway gives 1000 to this first unit and 1001 to the second.
                Assert.Equal(1000ul, configuration.CMID);
                Assert.Equal(1000ul, PingAsMachine(machine, configuration.ListeningPort, 2)); // its frames carry the CmId it was given

                // A second unit, the app in a process of its own, starts with CmId 0 while the first runs: it gets its own CmId and delivers.
                secondUnit = StartApp("{ \"GatewayAddress\": \"127.0.0.1:4181\", \"MachineSerialNumber\": \"MPUP-TEST-B\", \"CMID\": 0, \"ListeningPort\": 4491, \"BroadcastPort\": 4490 }");
                Assert.True(TestGateway.WaitUntil(() => gateway.Printed("OTA from 1001 #3: OtaPutMachineEventReportRequest event=ArtiqMobileInfoEvent") > 0, 30000, ping), "the second unit: " + gateway.Output);
                Assert.True(gateway.Printed("CmId 1001 assigned to machine serial 'MPUP-TEST-B'") > 0);
                // Zero means the gateway confirmed the first unit's messages while the second unit
                // was registering.
                Assert.True(TestGateway.WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
                pickupPoint.StopPickupPoint();

                // Started again with its CmId: the startup event and the info event reach the gateway (within a minute: the gateway
                // drops frame numbers it has heard from this CmId in the last minute, and the restarted unit numbers from 1 again).
                pickupPoint = new MobilePickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID));
                // Checked right after the start: the startup messages are already queued before
                // any exchange.
                Assert.True(TxQueueCount(pickupPoint) > 0);
                // The info event count must exceed 1 because the first run already printed one; 70
                // s allows for the minute noted above.
                Assert.True(TestGateway.WaitUntil(() => gateway.Printed("event=ArtiqStartupEvent level=Normal") > 0 && gateway.Printed("event=ArtiqMobileInfoEvent level") > 1, 70000, ping), gateway.Output);
                Assert.True(gateway.PrintedAll("OtaPutMachineEventDefinitionRequest event=ArtiqStartupEvent", "OtaPutMachineRegisterDefinitionRequest register=Version",
                    "event=ArtiqStartupEvent level=Normal value=0 time="), gateway.Output);
                Assert.Contains("registers=[Version=0.9.1]", gateway.Output);
                Assert.True(TestGateway.WaitUntil(() => TxQueueCount(pickupPoint) == 0, 30000, ping), "confirmed messages stay in the pickup point's queue");
            }
            finally
            {
                // Runs even when an assert fails; Kill(true) ends the second app's whole process
                // tree.
                pickupPoint?.StopPickupPoint();
                secondUnit?.Kill(true);
                machine.Dispose();
            }
        }

        [Fact]
        public void FrameFactorySplitsAndJoinsAPayloadLargerThanOneFrame()
        {
            // 5000 bytes whose values wrap through the byte cast, for example i = 40 gives 280,
            // stored as 24.
            byte[] payload = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            MessageBasedFrame[] frames = MessageBasedFrameFatory.CreateFrames(42, FrameDataTypeType.Ota, 1000, CarrierType.Udp, payload);

            // Three parts for 5000 bytes: a part holds less than 2500 bytes, or two would do, and
            // at least one holds 1667 or more.
            Assert.Equal(3, frames.Length);
            var received = new MessageBasedFrame[frames.Length];
            // Deserialized in reverse order, so joining must go by PartIndex, not by arrival.
            foreach (MessageBasedFrame frame in frames.Reverse())
            {
                byte[] bytes = MessageBasedFrameFatory.Serialize(frame);
                Assert.True(bytes.Length <= 2048);
                Assert.True(MessageBasedFrameFatory.Deserialize(bytes, bytes.Length, out MessageBasedFrame back));
                // Every part carries the same originator, sequence number, part count and data
                // type.
                Assert.Equal((1000ul, 42u, 3, FrameDataTypeType.Ota), (back.originatorCmId, back.SequenceNumber, back.PartCount, back.FrameDataType));
                received[back.PartIndex] = back;
            }
            Assert.True(MessageBasedFrameFatory.ExtractMessageDataFromFrames(received, out byte[] joined));
            Assert.Equal(payload, joined);

            // A part beyond the count of a one-part frame begun under the same number (a restarted unit) is dropped.
            var handler = new DasapFrameHandler(1);
            byte[] single = MessageBasedFrameFatory.Serialize(MessageBasedFrameFatory.CreateFrames(42, FrameDataTypeType.Ota, 1000, CarrierType.Udp, new byte[1])[0]);
            byte[] last = MessageBasedFrameFatory.Serialize(frames[2]);
            Assert.True(handler.AddReceivedFrame(single, single.Length, null, null));
            Assert.False(handler.AddReceivedFrame(last, last.Length, null, null));
        }

        [Fact]
        public void UdpClientServerSetsTtlOnePollsInSecondsAndIsNotConnectedAfterAFailedBind()
        {
            // Holds port 4395 so that the first Connect fails to bind.
            using var taken = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4395));
            var udp = new UdpClientServer();
            Assert.False(udp.Connect(new IPEndPoint(IPAddress.Loopback, 4395)));
            // A failed bind leaves the wrapper not connected, and it can still connect on another
            // port afterwards.
            Assert.False(udp.IsConnected());
            Assert.True(udp.Connect(new IPEndPoint(IPAddress.Loopback, 4396)));
            // A TTL of 1 keeps the datagrams from passing any router; the test reads the wrapper's
            // socket field directly.
            Assert.Equal(1, (int)udp._udpSocket.GetSocketOption(SocketOptionLevel.IP, SocketOptionName.IpTimeToLive));
            var watch = Stopwatch.StartNew();
            // Nothing is sent, so PollRead(1) waits out its full timeout of one second; the 900 ms
            // bound allows for timer slack.
            Assert.False(udp.PollRead(1));
            Assert.True(watch.ElapsedMilliseconds >= 900, "PollRead(1) waited " + watch.ElapsedMilliseconds + " ms");
            udp.Disconnect();
        }

        [Fact]
        public void UnitsInRangeLetNoOtherUnitsPipesSynchronizeWithAMachineOrAnUnknownUnit()
        {
            var configuration = new DasapTestConfiguration();
            TimeOffsetHandler.Configuration = configuration;
            var unitsInRange = new DasapUnitsInRange(configuration);
            unitsInRange.AddUnitOrUpdate(ServiceProviderType.Machine, 77);
            unitsInRange.AddUnitOrUpdate(ServiceProviderType.MobileApplication, 1000);
            // For a gateway requester, only the mobile application 1000 gives true; the machine 77
            // and the unknown 78 both give false.
            Assert.Equal(new[] { false, true, false }, new ulong[] { 77, 1000, 78 }.Select(cmId => unitsInRange.IsSynchronizationOfOtherUnitsPipesAllowed(cmId, ServiceProviderType.Gateway)));
        }

        [Fact]
        public void DasapMainAnswersPingsAfterResumeAndAfterRestartNotWhilePausedOrStopped()
        {
            // CMID 1 is the CmId the pings below must see in the answers; the ports match those
            // given to DasapMain.
            var configuration = new DasapTestConfiguration { CMID = 1, ListeningPort = 4381, BroadcastPort = 4380, ExecutingApplicationDirectory = TestGateway.NewFolder("mpupdasap") };
            TimeOffsetHandler.Configuration = configuration;
            var queueHandler = new OtaQueueHandler(1, 50);
            var executive = new GatewayDasapExecutive(queueHandler, queueHandler, null, configuration);
            var dasapMain = new DasapMain(executive, 1, false, "MpupTest", 4380, 4381, 5000, 0, false);
            var machine = new UdpClient(new IPEndPoint(IPAddress.Loopback, 4391));
            machine.Client.ReceiveTimeout = 1500;
            // Each ping gets a fresh frame number, since a frame under a number already taken from
            // the same originator can be dropped, as the frame test shows.
            uint frameSn = 2;
            // True only for an answer carrying CmId 1; a timeout or a bad reply gives null and so
            // false.
            Func<bool> pingAnswered = () => PingAsMachine(machine, 4381, frameSn++) == 1;
            try
            {
                dasapMain.Start();
                Assert.True(TestGateway.WaitUntil(pingAnswered, 10000), "no answer after start");
                dasapMain.Pause();
                // The wait comes before the ping, so the ping tests the paused state; it must then
                // stay unanswered for the whole 1.5 s receive timeout.
                Thread.Sleep(1500);
                Assert.False(pingAnswered());
                dasapMain.Resume();
                Assert.True(TestGateway.WaitUntil(pingAnswered, 10000), "no answer after resume");
                dasapMain.Stop();
                Assert.False(pingAnswered());
                // A start after Stop must bind the listening port again for the pings to be
                // answered.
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
