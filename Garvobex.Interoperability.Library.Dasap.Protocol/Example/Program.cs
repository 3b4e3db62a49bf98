/*
 * Runs a console gateway. It reads two ports, a folder, an optional instance name and an optional
 * "host:port" ping target from the command line. From these it builds a GatewayConfiguration and
 * wires one queue handler, as both transmit and receive handler, into a gateway executive driven
 * by a DasapMain. The main thread then polls every 100 ms until Ctrl+C. Each pass prints what the
 * receive queue holds and, with a target, sends it a single-cast ping at most every 2 seconds. On
 * exit it stops the executive and then the DasapMain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

// A DASAP gateway (CmId 1) that prints every OTA message it receives.
// Usage: Example <listeningPort> <broadcastPort> <folder> [instanceName] [pingTarget host:port]
// With a ping target it also pings that unit by single-cast every 2 seconds.
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With fewer than three arguments it prints the usage line and returns exit code 2
            // without building anything.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: Example <listeningPort> <broadcastPort> <folder> [instanceName] [pingTarget host:port]");
                return 2;
            }
            // int.Parse throws on a non-numeric port. The folder is made absolute against the
            // current directory, and the instance name falls back to "Example" when the fourth
            // argument is absent.
            var configuration = new GatewayConfiguration
            {
                ListeningPort = int.Parse(args[0]),
                BroadcastPort = int.Parse(args[1]),
                ExecutingApplicationDirectory = Path.GetFullPath(args[2]),
                ArtiqInstanceName = args.Length > 3 ? args[3] : "Example",
            };
            // The folder is created before any handler gets the configuration; an existing folder
            // is left as it is.
            Directory.CreateDirectory(configuration.ExecutingApplicationDirectory);
            IPEndPoint pingTarget = args.Length > 4 ? IpUtils.GetIpEndPoint(args[4].Split(':')[0], int.Parse(args[4].Split(':')[1])) : null;

            // The static configuration and logger are set before the queue, persistence and
            // executive objects are built.
            TimeOffsetHandler.Configuration = configuration;
            ApplicationLog.Logger = new ConsoleLogger();

            // This same instance is passed twice to the executive below, once as transmit handler
            // and once as receive handler.
            var queueHandler = new OtaQueueHandler(configuration.CMID, configuration.MaxNumberOfOtaMessagesInEachPutRequest);
            new OtaQueuePersistenceHandler(queueHandler, configuration);
            // The first machine serial number to ask for a CmId gets 1000; later new serial
            // numbers get 1001, 1002 and so on.
            var executive = new GatewayDasapExecutive(queueHandler, queueHandler, new SerialNumberCmIdProvider(1000), configuration);
            var dasapMain = new DasapMain(executive, configuration.CMID, configuration.EnableBroadcastPing, configuration.ArtiqInstanceName,
                configuration.BroadcastPort, configuration.ListeningPort, configuration.PingBroadcastIntervalMillis, configuration.NicRebindIntervalMillis, true);

            var exit = new ManualResetEvent(false);
            // Setting e.Cancel keeps the process alive after Ctrl+C. Exit.Set then ends the wait
            // loop, so the shutdown calls below still run.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; exit.Set(); };
            dasapMain.Start();
            Console.WriteLine($"Gateway CmId {configuration.CMID} listening on port {configuration.ListeningPort}, instance '{configuration.ArtiqInstanceName}'");

            DateTime nextPing = DateTime.UtcNow;
            // WaitOne(100) returns false after each 100 ms timeout and true once exit is set,
            // which ends the loop.
            while (!exit.WaitOne(100))
            {
                // Drains the receive queue on every pass until the dequeue returns false; null
                // items are skipped silently.
                while (queueHandler.DequeueOtaRxQueueMessage(out ulong fromCmId, out OtaQueueItem item))
                {
                    if (item != null)
                        Console.WriteLine($"OTA from {fromCmId} #{item.SequenceNumber}: {Describe(item.Message)}");
                }
                // nextPing starts at now, so the first ping goes out on the first pass; after each
                // ping the next one is due 2 seconds later.
                if (pingTarget != null && DateTime.UtcNow >= nextPing)
                {
                    dasapMain.RequestSendingSingleCastPing(pingTarget, pingTarget.Address);
                    nextPing = DateTime.UtcNow.AddSeconds(2);
                }
            }
            // The executive is stopped before the DasapMain that drives it.
            executive.Stop();
            dasapMain.Stop();
            return 0;
        }

        /// <summary>
        /// Type patterns never match null, so a null message falls to the default branch and prints
        /// "(no message)"; unknown types print their ToString().
        /// </summary>
        private static string Describe(OtaMessageBase message)
        {
            switch (message)
            {
                case OtaPutMachineEventDefinitionRequest definition:
                    return $"{message.GetType().Name} event={definition.MachineEventName} type={definition.EventType} description={definition.EventDescription}";
                case OtaPutMachineRegisterDefinitionRequest register:
                    return $"{message.GetType().Name} register={register.MachineRegisterName} dataType={register.MachineRegisterDataType} description={register.MachineRegisterDescription}";
                case OtaPutMachineEventReportRequest report:
                    // Null register arrays and null value arrays count as empty. Values are joined
                    // by "|", e.g. register "Temp" with values 1 and 2 prints "Temp=1|2".
                    string registers = string.Join(", ", (report.MachineRegisters ?? new MachineRegister[0])
                        .Select(r => $"{r.MachineRegisterName}={string.Join("|", r.Values ?? new object[0])}"));
                    // The ":u" format prints the event time in the universal sortable form.
                    return $"{message.GetType().Name} event={report.MachineEventName} level={report.MachineEventLevel} value={report.MachineEventValue} time={report.MachineEventTime:u} registers=[{registers}]";
                default:
                    return message?.ToString() ?? "(no message)";
            }
        }
    }

    /// <summary>
    /// Hands out CmIds to units by machine serial number, counting up from a first CmId; a serial number keeps its CmId.
    /// </summary>
    public class SerialNumberCmIdProvider : IGetCmIdProvider
    {
        /// <summary>
        /// Maps each serial number seen to its CmId; entries are never removed, so an id is never
        /// handed out twice.
        /// </summary>
        private readonly Dictionary<string, ulong> _cmIds = new Dictionary<string, ulong>();
        private ulong _nextCmId;

        public SerialNumberCmIdProvider(ulong firstCmId)
        {
            _nextCmId = firstCmId;
        }

        /// <summary>
        /// With first CmId 1000: "A" gets 1000 and is printed, "B" gets 1001, and "A" again returns
        /// 1000 with no print. A null serial number throws from the dictionary lookup.
        /// </summary>
        public ulong GetCmId(string machineSerialNumber)
        {
            if (!_cmIds.TryGetValue(machineSerialNumber, out ulong cmId))
            {
                // The post-increment hands out the current value and moves the counter on by one.
                cmId = _nextCmId++;
                _cmIds[machineSerialNumber] = cmId;
                Console.WriteLine($"CmId {cmId} assigned to machine serial '{machineSerialNumber}'");
            }
            return cmId;
        }
    }

    /// <summary>
    /// Only the ports, the instance name, the folder, CMID and TimeOffset are settable; every other
    /// setting is a fixed value. CMID starts as PipeInfo.GWCmid.
    /// </summary>
    public class GatewayConfiguration : IDasapConfiguration
    {
        public ulong CMID { get; set; } = PipeInfo.GWCmid;
        public int BroadcastPort { get; set; }
        public int ListeningPort { get; set; }
        public bool EnableBroadcastPing => false;
        public string ArtiqInstanceName { get; set; }
        public string MachineSerialNumber => "Gateway";
        public int MaxNumberOfOtaMessagesInEachPutRequest => 50;
        public int MaxAllowedTimeDiffFromGatewayInSeconds => 30;
        public int PingBroadcastIntervalMillis => 5000;
        public int NicRebindIntervalMillis => 0;
        public int MinTimeBetweenSynchronizationMillis => 2000;
        public int MinTimeBetweenSynchronizationIfNewDataMillis => 1000;
        public int UnitInRangeTimeoutMillis => 10000;
        public int PersistenceTimesBeforeRewrite => 100;
        public string ExecutingApplicationDirectory { get; set; }
        public long TimeOffset { get; set; }
    }

    /// <summary>
    /// Writes the library's log, without its trace, to the standard error stream.
    /// </summary>
    public class ConsoleLogger : IArtiqLogger
    {

        /// <summary>
        /// Logs without a logger name by passing an empty one to the overload below.
        /// </summary>
        public void Log(LogLevelType level, string message)
        {
            Log("", level, message);
        }

        public void Log(string loggerName, LogLevelType level, string message)
        {
            // Trace entries are dropped; every other level is written with a UTC time of day to
            // millisecond precision.
            if (level != LogLevelType.Trace)
                Console.Error.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {level} {loggerName} {message}");
        }
    }
}
