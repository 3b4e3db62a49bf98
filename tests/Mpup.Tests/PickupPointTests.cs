/*
 * Tests drive the pickup point and its OTA queue handler, mostly against the gateway example
 * running as a child process. They check that events reach the gateway, that queue counts and
 * server lists are reported, and that sequence numbers run in order across the 32-bit wrap. They
 * also check that persisted and dumped queues come back after a restart. Each test first calls
 * Configure, which makes a fresh folder and installs the configuration in the static
 * TimeOffsetHandler, so Configure must run before any queue or pickup point is built. Tests that
 * reach the gateway use their own port pairs and poll its printed output with WaitUntil.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using Xunit;

namespace Mpup.Tests
{
    // The library keeps the clock offset (TimeOffsetHandler), the DASAP rebind flag and the broadcast port in static
    // fields: these tests run alone, one at a time; a gateway runs in a process of its own.
    [CollectionDefinition("Pickup points", DisableParallelization = true)]
    public class PickupPointCollection
    {
    }

    [Collection("Pickup points")]
    public class PickupPointTests
    {
        /// <summary>
        /// A fixed UTC creation time makes pipe keys and pipe file names reproducible; the expected
        /// pipe file name embeds this value in seconds.
        /// </summary>
        private static readonly DateTime Created = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// A new folder on each call keeps files persisted by an earlier test from being restored
        /// into this one; CMID 1000 is the unit's own id throughout.
        /// </summary>
        private static DasapTestConfiguration Configure(string folderName = "mpupqueues")
        {
            var configuration = new DasapTestConfiguration { CMID = 1000, MachineSerialNumber = "MPUP-TEST-2", ExecutingApplicationDirectory = TestGateway.NewFolder(folderName) };
            TimeOffsetHandler.Configuration = configuration;
            return configuration;
        }

        /// <summary>
        /// The event name is the only part the tests read back, so every message they inspect must
        /// be of this request type or the cast in Names throws.
        /// </summary>
        private static OtaMessageBase Event(string name)
        {
            return new OtaPutMachineEventDefinitionRequest(name, OtaPutMachineEventDefinitionRequest.MachineEventType.Event, "test", 0);
        }

        private static string[] Names(OtaMessageBase[] messages)
        {
            return messages.Select(m => ((OtaPutMachineEventDefinitionRequest)m).MachineEventName).ToArray();
        }

        /// <summary>
        /// Folds the first sequence number and the message order into one string, e.g. startSn 5
        /// with E, F and G gives "5:E,F,G".
        /// </summary>
        private static string Sent(uint startSn, OtaMessageBase[] messages)
        {
            return startSn + ":" + string.Join(",", Names(messages));
        }

        [Fact]
        public void ModemPickupPointEventsReachTheGatewayExampleAndItAdoptsTheGatewaysTime()
        {
            // The gateway listens on 4511 with broadcast 4510, and the pickup point uses 4521 and
            // 4520, which keeps these ports apart from the theory's ports.
            using var gateway = new TestGateway(4511);
            DasapTestConfiguration configuration = Configure();
            configuration.ListeningPort = 4521;
            configuration.BroadcastPort = 4520;
            var gatewayAddress = new IPEndPoint(IPAddress.Loopback, 4511);
            ModemPickupPoint pickupPoint = null;
            // The lambda captures the variable, not the instance, so after the restart below it
            // pings the new pickup point; it is only invoked once pickupPoint has been assigned.
            Action ping = () => pickupPoint.Client.RequestSendingSingleCastPing(gatewayAddress, gatewayAddress.Address);
            try
            {
                pickupPoint = new ModemPickupPoint(configuration);
                // A failed start returns false and its error text becomes the assertion message.
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID, out string error), error);
                pickupPoint.SendModemConnectedEvent();
                pickupPoint.SendModemDisconnectedEvent();
                pickupPoint.SendModemConnectionFailedEvent("no carrier");
                pickupPoint.SendDeviceRebootedEvent();
                pickupPoint.SendInfoEvent("signal weak", OtaPutMachineEventReportRequest.MachineEventLevelType.Warning);

                // A gateway time within the allowed 30 s is left alone, one an hour off is adopted.
                pickupPoint.ReportDasapServerUtcTime(1, ServiceProviderType.Gateway, TimeOffsetHandler.UtcNow.AddSeconds(20));
                // The 20 s difference lies within MaxAllowedTimeDiffFromGatewayInSeconds (30), so
                // the offset stays near zero; the range of ±1 absorbs rounding.
                Assert.InRange(TimeOffsetHandler.OffsetInSeconds, -1, 1);
                // This is based on the real clock rather than TimeOffsetHandler.UtcNow, so the
                // adopted offset is about 3600 s.
                pickupPoint.ReportDasapServerUtcTime(1, ServiceProviderType.Gateway, DateTime.UtcNow.AddHours(1));
                Assert.InRange(TimeOffsetHandler.OffsetInSeconds, 3599, 3601);

                // In its session the gateway's own time is taken back, which is reported as a new time sync.
                Assert.True(TestGateway.WaitUntil(() => gateway.PrintedAll("event=ArtiqStartupEvent level=Normal", "event=ArtiqModemConnectedEvent level=Normal value=1",
                    "event=ArtiqModemConnectedEvent level=Normal value=0", "event=ArtiqModemFailEvent level=Warning", "registers=[InfoMessage=no carrier]",
                    "event=ArtiqModemRebootEvent level=Alarm", "event=ArtiqModemInfoEvent level=Warning", "registers=[InfoMessage=signal weak]", "event=NewTimeSync"), 40000, ping),
                    gateway.Output);
                // The offset returns to about zero once the gateway's own time is taken back in
                // the session.
                Assert.InRange(TimeOffsetHandler.OffsetInSeconds, -1, 1);

                // The shutdown event is queued at the stop and sent after the next start.
                pickupPoint.StopPickupPoint();
                // The same configuration and folder let the new instance find the shutdown event
                // queued by the stop.
                pickupPoint = new ModemPickupPoint(configuration);
                Assert.True(pickupPoint.StartPickupPoint(configuration.CMID, out error), error);
                Assert.True(TestGateway.WaitUntil(() => gateway.PrintedAll("event=ArtiqShutdownEvent"), 40000, ping), gateway.Output);
            }
            finally
            {
                // The null check covers a constructor that throws before pickupPoint is assigned.
                pickupPoint?.StopPickupPoint();
                // The offset is static, so the time is set back to the real clock to keep it from
                // leaking into later tests.
                TimeOffsetHandler.SetTime(DateTime.UtcNow);
            }
        }

        [Theory]
        [InlineData(PickupPoint.PickupPointType.MobilePickupPoint, 4611)]
        [InlineData(PickupPoint.PickupPointType.ModemPickupPoint, 4631)]
        public void PickupPointRunsItsExecutiveReportsQueueCountsAndServersAndDumpsItsQueues(PickupPoint.PickupPointType type, int port)
        {
            // For port 4611, the gateway broadcasts on 4610 and pings the pickup point at 4621,
            // which listens there and broadcasts on 4620.
            using var gateway = new TestGateway(port, $"127.0.0.1:{port + 10}");
            DasapTestConfiguration configuration = Configure();
            configuration.ListeningPort = port + 10;
            configuration.BroadcastPort = port + 9;
            var counts = new List<(int toMachines, int toGateway)>();
            var servers = new List<string>();
            var pickupPoint = new PickupPoint(configuration);
            // The handlers may be raised off the test thread, hence the locks around both lists.
            pickupPoint.OnQueueStatusUpdateEvent += (toMachines, toGateway) => { lock (counts) counts.Add((toMachines, toGateway)); };
            pickupPoint.OnServerStatusUpdateEvent += infos => { lock (servers) servers.Add(string.Join(",", infos.Select(i => i.ServiceProvider))); };
            try
            {
                pickupPoint.StartPickupPoint(type);
                // Messages of the gateway: one for machine 2000, carried by the pickup point, and one for the pickup point.
                foreach (ulong to in new ulong[] { 2000, 1000 })
                {
                    // Setting the pipe from gateway 1 to `to` at sequence number 0 makes 1 the
                    // next number, so the message reported below is accepted.
                    pickupPoint.QueueHandler.UpdateTxQueueMetaData(1, to, 0, Created, Created);
                    pickupPoint.QueueHandler.ReportReceivingOtaMessage(1, 1, to, Created, 1, Event("To" + to));
                }
                // The last reported counts are one toward machines and two in the second figure;
                // after the executive runs, that figure is expected to fall to zero.
                Assert.Equal((1, 2), counts.Last());
                // The relayed message for 2000 sits in the transmit dump and the one for this unit
                // in the receive dump, each leaving 2 as the next number.
                Assert.Contains("FromCmId:ToCmId=1:2000 NextTxSn=2", pickupPoint.GetTxQueueStringDump());
                Assert.Contains("FromCmId:ToCmId=1:1000 NextTxSn=2", pickupPoint.GetRxQueueStringDump());

                // Its executive runs by itself: the gateway confirms the startup event; its timer takes in the message for it.
                Assert.True(TestGateway.WaitUntil(() => gateway.PrintedAll("event=ArtiqStartupEvent level=CurrentState") && counts.Last() == (1, 0)
                    && pickupPoint.GetRxSnStringDump().Contains("SNSink=1"), 40000), gateway.Output);
                // Distinct keeps first-seen order, so the reports must start with an empty server
                // list and later name only the gateway.
                lock (servers)
                    Assert.Equal(new[] { "", "Gateway" }, servers.Distinct());
            }
            finally
            {
                pickupPoint.StopPickupPoint();
            }
            // After the stop the transmit dump is just "-".
            Assert.Equal("-", pickupPoint.GetTxQueueStringDump());
        }

        [Fact]
        public void OtaQueuesNumberEachPipeInOrderAcrossTheWrapCleanUpAcknowledgedAndReceiveOnlyTheNextNumber()
        {
            Configure();
            var queues = new OtaQueueHandler(0, 50);
            // The pipe to 1 is preset at 0xFFFFFFFD, so the next four messages get 0xFFFFFFFE,
            // 0xFFFFFFFF, 0 and 1; the wrap reuses 0.
            queues.UpdateTxQueue(OtaQueueHandler.GetKey(0, 1, Created), 0xFFFFFFFD, Created);
            foreach (string name in new[] { "A", "B", "C", "D" })
                queues.AddOtaMessageToTxQueue(1, Event(name));
            // This pipe has no preset, so its first message gets 1.
            queues.AddOtaMessageToTxQueue(2000, Event("M"));
            queues.ReportCmIdAssigned(1000);
            queues.ReportCmIdAssigned(1000); // the same CmId again keeps the queues

            Assert.Equal(new uint[] { 0xFFFFFFFE, 0xFFFFFFFF, 0, 1 }, queues.GetTxQueueItems().Single(q => q.ToCmId == 1).OtaQueueItems.Select(i => i.SequenceNumber));
            Assert.Equal(1u, queues.GetTxQueueItems().Single(q => q.ToCmId == 2000).OtaQueueItems.Single().SequenceNumber);
            // The range starts after 0xFFFFFFFD, so the batch begins at 0xFFFFFFFE (4294967294).
            Assert.True(queues.GetOtaMessagesFromTxQueue(1000, 1, Created, new Sn(0xFFFFFFFD), new Sn(1), out OtaMessageBase[] messages, out _, out uint startSn));
            Assert.Equal("4294967294:A,B,C,D", Sent(startSn, messages)); // a batch goes on across the wrap
            // Acknowledging up to 0xFFFFFFFF removes A and B.
            Assert.Equal(2, queues.CleanupTxQueue(1000, 1, 0xFFFFFFFF, Created));
            Assert.True(queues.GetOtaMessagesFromTxQueue(1000, 1, Created, new Sn(0xFFFFFFFF), new Sn(1), out messages, out _, out startSn));
            Assert.Equal("0:C,D", Sent(startSn, messages));
            // Acknowledging 1, past the wrap, removes C and D and leaves the pipe empty.
            Assert.Equal(2, queues.CleanupTxQueue(1000, 1, 1, Created));
            Assert.Empty(queues.GetTxQueueItems().Single(q => q.ToCmId == 1).OtaQueueItems);
            int reported = 0;
            queues.AfterEnqueue += (queue, key, item) => reported++;
            // Sequence number 5 after 0 is not the next number, so the message is refused and
            // AfterEnqueue is not raised.
            queues.AddOtaMessageToTxQueue(OtaQueueHandler.GetKey(1000, 1, Created), Event("gap"), new Sn(5), Created, new Sn(0));
            Assert.Equal(0, reported); // not the next number: not queued, and not reported as queued

            // The gateway's pipe to this unit: only the next number is taken, in order, across the wrap.
            queues.UpdateTxQueueMetaData(1, 1000, 0xFFFFFFFE, Created, Created);
            // Trace: 0 "early" is refused, 0xFFFFFFFF X is taken, 0xFFFFFFFF "again" is a
            // duplicate, 1 "gap" skips 0, and 0 Y is taken.
            foreach ((uint sn, string name) in new[] { (0u, "early"), (0xFFFFFFFFu, "X"), (0xFFFFFFFFu, "again"), (1u, "gap"), (0u, "Y") })
                queues.ReportReceivingOtaMessage(1, 1, 1000, Created, sn, Event(name));
            var received = new System.Collections.Generic.List<string>();
            while (queues.DequeueOtaRxQueueMessage(out ulong fromCmId, out OtaQueueItem item))
                received.Add(fromCmId + ":" + item.SequenceNumber + ":" + Names(new[] { item.Message })[0]);
            Assert.Equal(new[] { "1:4294967295:X", "1:0:Y" }, received);
            // The receive pipe's number has followed the wrap to 0.
            Assert.Equal(0u, queues.GetOtaRxQueueSequenceNumbers().Single().RxQueueSequenceNumber);
            Assert.Contains("'LastChangedByOriginator':0, 'Created':0,", new PipeInfo { FromCMID = 1, ToCMID = 1000 }.ToString()); // dates never set
        }

        [Fact]
        public void PersistedMessagesNotConfirmedBeforeAStopAreRestoredAfterARestartAndTheFilesAreRewritten()
        {
            DasapTestConfiguration configuration = Configure();
            // With a rewrite threshold of 3, the sequence number file first grows past three lines
            // and then collapses to one line when G is added.
            configuration.PersistenceTimesBeforeRewrite = 3;
            string snFile = Path.Combine(configuration.ExecutingApplicationDirectory, "TxSn.txt");
            var queues = new OtaQueueHandler(1000, 50);
            // Constructing the persistence handler is all the test does with it; it persists and
            // restores through the queue handler it is given.
            new OtaQueuePersistenceHandler(queues, configuration);
            foreach (string name in new[] { "A", "B", "C", "D", "E", "F" })
                queues.AddOtaMessageToTxQueue(1, Event(name));
            // The pipe's own creation time is read back, because the pipe key and the restore
            // depend on it.
            DateTime created = queues.GetTxQueuePipes().Single().Created;
            // Acknowledging through 4 removes A to D, which leaves E and F.
            Assert.Equal(4, queues.CleanupTxQueue(1000, 1, 4, created));
            Assert.True(File.ReadAllLines(snFile).Length > 3);
            queues.AddOtaMessageToTxQueue(1, Event("G"));
            Assert.Single(File.ReadAllLines(snFile));

            // Restart: a new queue handler restores E, F and G from the folder, with their numbers.
            var restarted = new OtaQueueHandler(1000, 50);
            new OtaQueuePersistenceHandler(restarted, configuration);
            // Asking from 4 to 7 yields the three unconfirmed messages starting at 5.
            Assert.True(restarted.GetOtaMessagesFromTxQueue(1000, 1, created, new Sn(4), new Sn(7), out OtaMessageBase[] messages, out _, out uint startSn));
            Assert.Equal("5:E,F,G", Sent(startSn, messages));

            // An SN rewrite cut off after moving the file aside: the next start rewrites the file from that copy alone.
            string snLine = File.ReadAllText(snFile);
            File.Move(snFile, Path.Combine(configuration.ExecutingApplicationDirectory, "TxSnTemp.txt"));
            // The truncated line leaves only the moved-aside TxSnTemp.txt complete, so the restore
            // has to take its data from that copy.
            File.WriteAllText(snFile, "1000:1:");
            new OtaQueuePersistenceHandler(new OtaQueueHandler(1000, 50), configuration);
            Assert.Equal(snLine, File.ReadAllText(snFile));
        }

        [Fact]
        public void RelayedPipesAreDumpedToPipeFilesAndReloadedAfterARestartInAFolderWithUnderscores()
        {
            // Underscores in the folder name must not disturb the parsing of pipe file names,
            // whose fields are also separated by underscores.
            DasapTestConfiguration configuration = Configure("mpup_relay_");
            var queues = new OtaQueueHandler(1000, 50);
            var executive = new MobilePickupPointDasapExecutive(queues, queues, configuration);
            // This makes a relayed pipe from 2000 to 1, starting at 0 so that 1, 2 and 3 are all
            // accepted.
            queues.UpdateTxQueueMetaData(2000, 1, 0, Created, Created);
            for (uint sn = 1; sn <= 3; sn++)
                queues.ReportReceivingOtaMessage(2000, 2000, 1, Created, sn, Event("R" + sn));

            executive.DumpTxQueues();
            string pipeFile = Directory.GetFiles(configuration.ExecutingApplicationDirectory).Single();
            // The fields are the sender 2000, the target 1, the creation time in whole seconds,
            // and then 1 and 4 around the stored numbers 1 to 3.
            Assert.Equal($"_pipe_2000_1_{Created.ToFileTimeUtc() / TimeSpan.TicksPerSecond}_1_4_.bin", Path.GetFileName(pipeFile));
            // Dumping clears the messages held in memory and keeps the queue items.
            Assert.All(executive.GetTxQueues().Single().OtaQueueItems, i => Assert.Null(i.Message));
            Assert.Equal(new[] { 1, 2, 3, 3 }, executive.ReloadMessagesFromFile(2000, 1, Created, new Sn(1)).ToArray());
            Assert.Equal(new[] { "R1", "R2", "R3" }, Names(executive.GetTxQueues().Single().OtaQueueItems.Select(i => i.Message).ToArray()));

            // Restart: the pipe and its messages come back from the pipe file.
            var restarted = new OtaQueueHandler(1000, 50);
            var restartedExecutive = new MobilePickupPointDasapExecutive(restarted, restarted, configuration);
            restartedExecutive.RestoreTxQueueInfos();
            // After RestoreTxQueueInfos, asking from 0 to 3 returns R1 to R3 starting at 1.
            Assert.True(restarted.GetOtaMessagesFromTxQueue(2000, 1, Created, new Sn(0), new Sn(3), out OtaMessageBase[] messages, out _, out uint startSn));
            Assert.Equal("1:R1,R2,R3", Sent(startSn, messages));

            // A relayed message on a pipe whose metadata never came: no pipe file marks it as stored.
            restarted.ReportReceivingOtaMessage(3000, 3000, 1, Created, 1, Event("N"));
            restartedExecutive.DumpTxQueues();
            // Dumping writes nothing for pipe 3000, whose metadata was never set.
            Assert.Empty(Directory.GetFiles(configuration.ExecutingApplicationDirectory, "_pipe_3000_*"));
        }
    }
}
