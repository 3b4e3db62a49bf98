/*
 * Starts the gateway example as a dotnet child process, passing it the listening port, the
 * broadcast port, a temporary folder, the instance name and an optional ping target, and collects
 * the lines it prints under a lock. The constructor blocks until the "listening on port" line
 * appears, and Dispose kills the process and deletes the folder. WaitUntil is a polling helper
 * that the tests use to wait on that output. DasapTestConfiguration supplies fixed intervals and
 * limits and leaves broadcast pinging off, so the tests ping explicitly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Garvobex.Interoperability.Library.Dasap.Protocol;

namespace Mpup.Tests
{
    /// <summary>
    /// The library's gateway example in a process of its own on 127.0.0.1 (broadcast port one below the listening port),
    /// collecting what it prints; with a ping target it pings that unit every 2 seconds.
    /// </summary>
    public sealed class TestGateway : IDisposable
    {
        private readonly Process _process;
        private readonly string _folder = NewFolder("mpupgateway");
        private readonly List<string> _lines = new List<string>();

        public TestGateway(int listeningPort, string pingTarget = "")
        {
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {listeningPort} {listeningPort - 1} \"{_folder}\" MpupTest {pingTarget}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            // Standard error is read and discarded so its redirected pipe is drained and cannot
            // fill up and block the child.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Startup throws after 20 s with whatever was printed so far, rather than letting
            // later waits time out with no clue.
            if (!WaitUntil(() => Printed($"listening on port {listeningPort}") > 0, 20000))
                throw new TimeoutException("the gateway example did not start: " + Output);
        }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        /// <summary>How many printed lines hold the text.</summary>
        public int Printed(string text)
        {
            lock (_lines)
                return _lines.Count(l => l.Contains(text));
        }

        public bool PrintedAll(params string[] texts)
        {
            return texts.All(text => Printed(text) > 0);
        }

        public static string NewFolder(string name)
        {
            // A GUID in "N" form gives every call its own folder, even for the same name.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>Waits for the condition, calling eachSecond (e.g. a ping) once a second.</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMillis, Action eachSecond = null)
        {
            // eachSecond runs at once and then once per elapsed second, while the condition is
            // polled every 100 ms; a 40000 ms wait therefore makes about 40 pings.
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
            // One last check catches a condition met during the final sleep.
            return condition();
        }

        public void Dispose()
        {
            // Kill(true) also ends any processes the child started, so the folder can then be
            // deleted.
            _process.Kill(true);
            _process.WaitForExit(5000);
            Directory.Delete(_folder, true);
        }
    }

    public class DasapTestConfiguration : IDasapConfiguration
    {
        public ulong CMID { get; set; }
        public int BroadcastPort { get; set; }
        public int ListeningPort { get; set; }
        /// <summary>
        /// Broadcast pinging is off, so tests reach units only through explicit single-cast pings.
        /// </summary>
        public bool EnableBroadcastPing => false;
        public string ArtiqInstanceName { get; set; } = "MpupTest";
        public string MachineSerialNumber { get; set; } = "MPUP-TEST-1";
        public int MaxNumberOfOtaMessagesInEachPutRequest { get; set; } = 50;
        /// <summary>
        /// This is the threshold the time adoption test stays within (20 s) and exceeds (one hour).
        /// </summary>
        public int MaxAllowedTimeDiffFromGatewayInSeconds => 30;
        public int PingBroadcastIntervalMillis => 5000;
        public int NicRebindIntervalMillis => 0;
        public int MinTimeBetweenSynchronizationMillis => 2000;
        public int MinTimeBetweenSynchronizationIfNewDataMillis => 500;
        public int UnitInRangeTimeoutMillis => 10000;
        /// <summary>
        /// The default rewrite threshold is 100; the persistence test lowers it to 3 to force a
        /// rewrite.
        /// </summary>
        public int PersistenceTimesBeforeRewrite { get; set; } = 100;
        public string ExecutingApplicationDirectory { get; set; }
        public long TimeOffset { get; set; }
        /// <summary>Where the pickup point pings the gateway.</summary>
        public IPEndPoint GatewayAddress { get; set; }
    }
}
