/*
 * Exercises the Garvobex library's static logging and clock services, time zones, geodesy,
 * validators, hashing, formatting, CRC, object streamers, application settings and a pausable
 * timer. LibraryStaticsTests replace the library's static logger, the console writer and the time
 * configuration, and put them back in finally blocks. They share the non-parallel "Library
 * statics" collection so they never see each other's replacements. LibraryJobsTests sit outside
 * that collection. The logger test borrows MailServers.FreePort from the mail tests to pick a
 * telnet port, and tests that write temporary folders or files delete them afterwards, even when
 * an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// The library keeps its logger, console sink and clock offset in static fields: the tests that use them run one at a time.
    /// </summary>
    [CollectionDefinition("Library statics", DisableParallelization = true)]
    public class LibraryStaticsCollection
    {
    }

    /// <summary>
    /// Each test stores the static it replaces and restores it in finally, so a failed assertion
    /// does not leave a logger, console writer or time offset in place for later tests.
    /// </summary>
    [Collection("Library statics")]
    public class LibraryStaticsTests
    {
        /// <summary>
        /// Records each call as one string, either level and message or logger name, level and
        /// message, joined by '|', so assertions can match exact entries. The lock guards the list
        /// against other threads logging at the same time.
        /// </summary>
        private class RecordingLogger : IArtiqLogger
        {
            public readonly List<string> Entries = new List<string>();
            public void Log(LogLevelType level, string message) { lock (Entries) Entries.Add(level + "|" + message); }
            public void Log(string loggerName, LogLevelType level, string message) { lock (Entries) Entries.Add(loggerName + "|" + level + "|" + message); }
        }

        /// <summary>
        /// Sends entries through every sink of one FastLogger at level WARN. Each sink must get the
        /// same filtered text, including entries written across a file roll, a debugger entry and
        /// the shutdown notice.
        /// </summary>
        [Fact]
        public void FastLoggerWritesEntriesAtAndAboveItsLevelToConsoleRollingFileAndTelnetThenShutsDown()
        {
            // A fresh temp folder keeps the log file and its rolled copy apart from other runs;
            // the finally block deletes it.
            string folder = Directory.CreateTempSubdirectory("fastlogger-").FullName;
            string file = Path.Combine(folder, "unit.log");
            var console = new StringWriter();
            TextWriter originalOut = Console.Out;
            // The console sink writes to Console.Out, so a StringWriter here captures what it
            // printed; the original writer is put back in finally.
            Console.SetOut(console);
            try
            {
                var log = new FastLogger("PickupPoint");
                log.Level = "WARN";
                log.FileName = file;
                log.TelnetPort = MailServers.FreePort();
                log.EnableConsoleLogging = true;
                // Enabling the file sink runs on its own thread so it can start while the writer
                // thread is held inside the console sink.
                var enablingFile = new Thread(() => log.EnableFileLogging = true);
                // Console.SetOut wraps the writer in a synchronized writer that locks on itself,
                // so holding this lock blocks the console write of 'console entry'. The first
                // sleep lets the writer reach that point, and the second lets the enabling thread
                // run while it waits.
                lock (Console.Out) // the writer thread waits in the console sink while the file sink is enabled
                {
                    log.Warn("console entry");
                    Thread.Sleep(300);
                    enablingFile.Start();
                    Thread.Sleep(300);
                }
                // The join comes after the lock is released, so the test does not wait on a thread
                // that may itself be waiting for the blocked console write.
                enablingFile.Join();
                log.EnableTelnetLogging = true;
                // The ten-second receive timeout bounds the ReadToEnd below if the sink never
                // closes the connection.
                using var telnet = new TcpClient("127.0.0.1", log.TelnetPort) { ReceiveTimeout = 10000 };
                Thread.Sleep(500); // the sink accepts the client on its own thread

                // With the level at WARN, every sink must drop the debug and info entries and keep
                // the three higher ones.
                log.Debug("debug entry");
                log.Info("info entry");
                log.Warn("warn entry");
                log.Error("error entry");
                log.Fatal("fatal entry");
                // Seventy blocks of 1000 characters make 70,000 characters. The current file is
                // asserted to stay under 256 × 252 = 64,512 bytes, so the file sink must have
                // rolled at least once.
                string block = new string('x', 1000);
                for (int i = 0; i < 70; i++)
                    log.Write(block);
                // Routes Debug.WriteLine output into FastLogger. The entry shows up only because
                // the level is lowered to DEBUG around it, and only in builds that define DEBUG.
                // The empty brackets in the pattern below show it carries no logger name.
                Assert.True(AssoicateListeners.TieDebuggerToFastLogger(true));
                log.Level = "DEBUG";
                Debug.WriteLine("debugger entry");
                log.Level = "WARN";
                // Shutdown must put a 'Terminate logging' entry in every sink and close the telnet
                // connection, which lets ReadToEnd return.
                FastLogger.Shutdown();

                string telnetText = new StreamReader(telnet.GetStream()).ReadToEnd();
                // Together the rolled file and the current file hold every entry the file sink
                // wrote; if no roll had happened, reading the rolled file would throw.
                string fileText = File.ReadAllText(file + ".rolled") + File.ReadAllText(file);
                foreach (string text in new[] { console.ToString(), fileText, telnetText })
                {
                    Assert.Matches(@"WARN\t \[[^\]]*\]\[PickupPoint\] warn entry", text);
                    Assert.Matches(@"ERROR\t \[[^\]]*\]\[PickupPoint\] error entry", text);
                    Assert.Matches(@"FATAL\t \[[^\]]*\]\[PickupPoint\] fatal entry", text);
                    Assert.DoesNotContain("info entry", text);
                    Assert.DoesNotContain("debug entry", text);
                    // Splitting on the block gives one more piece than there are occurrences, so
                    // 71 pieces mean each of the 70 blocks reached this sink exactly once, with
                    // none lost or doubled at the roll.
                    Assert.Equal(70, text.Split(block).Length - 1);
                    Assert.Contains("Terminate logging", text);
                    Assert.Matches(@"DEBUG\t \[[^\]]*\]\[\] debugger entry", text);
                }
                Assert.True(new FileInfo(file).Length < 256 * 252);
            }
            finally
            {
                // Restoring Console.Out before deleting the folder keeps later output out of this
                // StringWriter.
                Console.SetOut(originalOut);
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Swaps in a RecordingLogger and checks the exact text ApplicationLog hands it for each
        /// level, with and without a logger name. Nothing may be sent once the logger is null.
        /// </summary>
        [Fact]
        public void ApplicationLogForwardsEveryLevelWithTheLoggerNameToTheCallersLogger()
        {
            IArtiqLogger previous = ApplicationLog.Logger;
            var logger = new RecordingLogger();
            ApplicationLog.Logger = logger;
            try
            {
                ApplicationLog.WriteError("queue file is missing");
                ApplicationLog.WriteErrorToLogger("Persistence", "cannot rewrite TxSn.txt");
                // With an exception, the entry is the message, a newline, 'Error: ', CRLF and the
                // exception's message, as the StartsWith below pins down.
                ApplicationLog.WriteError("sending failed", new InvalidOperationException("socket closed"));
                ApplicationLog.WriteWarning("gateway time differs");
                ApplicationLog.WriteWarningToLogger("Dasap", "unit out of range");
                ApplicationLog.WriteInfo("pickup point started");
                ApplicationLog.WriteTrace("ping sent");
                ApplicationLog.WriteTraceToLogger("Dasap", "frame 12 received");
                // A null logger must silence ApplicationLog without throwing; the entry written
                // after it must be missing from the recording.
                ApplicationLog.Logger = null;
                ApplicationLog.WriteError("nobody hears this");
            }
            finally
            {
                ApplicationLog.Logger = previous;
            }

            string[] entries;
            // Copying under the same lock the logger uses gives a stable array to search.
            lock (logger.Entries)
                entries = logger.Entries.ToArray(); // other units' threads may log too
            Assert.Contains("Error|queue file is missing", entries);
            Assert.Contains("Persistence|Error|cannot rewrite TxSn.txt", entries);
            Assert.Contains(entries, e => e.StartsWith("Error|sending failed\nError: \r\nsocket closed"));
            Assert.Contains("Warning|gateway time differs", entries);
            Assert.Contains("Dasap|Warning|unit out of range", entries);
            Assert.Contains("Info|pickup point started", entries);
            Assert.Contains("Trace|ping sent", entries);
            Assert.Contains("Dasap|Trace|frame 12 received", entries);
            Assert.DoesNotContain(entries, e => e.Contains("nobody hears this"));
        }

        /// <summary>
        /// Points TimeOffsetHandler at a test configuration and sets a gateway time two hours
        /// ahead, then checks the stored offset, the Offset property and UtcNow. It then sets the
        /// real time and checks GetSystemTime.
        /// </summary>
        [Fact]
        public void TimeOffsetHandlerKeepsUtcPlusTheOffsetStoredInTheConfiguration()
        {
            // The configuration and the current offset are both saved so the finally block can put
            // the handler back as it was.
            IDasapConfiguration previous = TimeOffsetHandler.Configuration;
            long previousOffset = TimeOffsetHandler.Offset;
            var configuration = new DasapTestConfiguration();
            TimeOffsetHandler.Configuration = configuration;
            try
            {
                DateTime gatewayTime = DateTime.UtcNow.AddHours(2);
                // SetTime stores, in ticks, the difference between the given time and the system's
                // UTC; two hours is 72,000,000,000 ticks.
                TimeOffsetHandler.SetTime(gatewayTime);

                // A one-second margin on each side covers the time between reading DateTime.UtcNow
                // here and inside SetTime.
                Assert.InRange(configuration.TimeOffset, TimeSpan.FromHours(2).Ticks - TimeSpan.TicksPerSecond, TimeSpan.FromHours(2).Ticks + TimeSpan.TicksPerSecond);
                Assert.Equal(configuration.TimeOffset, TimeOffsetHandler.Offset);
                Assert.InRange((TimeOffsetHandler.UtcNow - DateTime.UtcNow.AddTicks(configuration.TimeOffset)).TotalSeconds, -1, 1);

                // Setting the current UTC time brings the offset back to about zero, after which
                // GetSystemTime must agree with DateTime.UtcNow.
                TimeOffsetHandler.SetTime(DateTime.UtcNow);
                Assert.InRange((TimeFunctions.GetSystemTime() - DateTime.UtcNow).TotalSeconds, -1, 1);
            }
            finally
            {
                // Setting a time previousOffset ticks ahead of now stores previousOffset again,
                // apart from the few ticks between the two clock reads.
                TimeOffsetHandler.SetTime(DateTime.UtcNow.AddTicks(previousOffset));
                TimeOffsetHandler.Configuration = previous;
            }
        }
    }

    public class LibraryJobsTests
    {
        [Fact]
        public void TimeZoneInformationConvertsBetweenUtcAndANamedZone()
        {
            // The zone is UTC+1 in January and UTC+2 in July, so noon UTC becomes 13:00 and 14:00.
            // FromSpecificLocal takes the July local time back to noon UTC.
            TimeZoneInformation zone = TimeZoneInformation.FromName(TimeZoneInformation.WesternEuropeStandardTimezoneString);

            Assert.Equal(new DateTime(2026, 1, 15, 13, 0, 0), zone.FromUniversalTime(new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(2026, 7, 15, 14, 0, 0), zone.FromUniversalTime(new DateTime(2026, 7, 15, 12, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(2026, 7, 15, 12, 0, 0), zone.FromSpecificLocal(new DateTime(2026, 7, 15, 14, 0, 0)));
            // America/New_York is five hours behind UTC in January, so noon becomes 07:00. This
            // lookup and the Europe/Stockholm one show that FromName and EnumZones use IANA zone
            // ids.
            Assert.Equal(new DateTime(2026, 1, 15, 7, 0, 0), TimeZoneInformation.FromName("America/New_York").FromUniversalTime(new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc)));
            Assert.Contains(TimeZoneInformation.EnumZones(), z => z.Name == "Europe/Stockholm");
        }

        [Fact]
        public void AnUnknownTimeZoneNameGivesUtc()
        {
            // An unknown name yields a UTC zone instead of an exception, so conversion leaves the
            // time unchanged.
            TimeZoneInformation zone = TimeZoneInformation.FromName("Nowhere/Atlantis");

            Assert.Equal(TimeZoneInfo.Utc.Id, zone.Name);
            Assert.Equal(new DateTime(2026, 7, 15, 12, 0, 0), zone.FromUniversalTime(new DateTime(2026, 7, 15, 12, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void Wgs84ConvertsDegreesRadiansEcefAndHaversineDistance()
        {
            // Setting degrees must fill the radian properties and the other way round, so each
            // point is set in one form and read in the other.
            var pole = new WGS84LatLongClass { LatDeg = 90, LongDeg = 0 };
            var east = new WGS84LatLongClass { LatRad = 0, LongRad = Math.PI / 2, Height = 100 };
            var origin = new WGS84LatLongClass { LatDeg = 0, LongDeg = 0 };
            var oneDegreeEast = new WGS84LatLongClass { LatDeg = 0, LongDeg = 1 };

            Assert.Equal(Math.PI / 2, pole.LatRad, 12);
            Assert.Equal(90, east.LongDeg, 12);
            // At the pole the ECEF point lies on the Z axis at the semi-minor axis. At latitude 0,
            // longitude 90°, it lies on the Y axis at the semi-major axis plus height.
            WGS84XYZClass poleXyz = pole.ToWGS84XYZ();
            Assert.Equal(0, poleXyz.X, 3);
            Assert.Equal(6356752.314, poleXyz.Z, 3); // WGS84 semi-minor axis
            WGS84XYZClass eastXyz = east.ToWGS84XYZ();
            Assert.Equal(6378137 + 100, eastXyz.Y, 3); // WGS84 semi-major axis plus height
            Assert.Equal(0, eastXyz.Z, 3);
            // The haversine results fit a sphere of radius 6,371,000 m: one degree is 6,371,000 ×
            // π / 180 ≈ 111,194.927 m, and a quarter meridian is 6,371,000 × π / 2 ≈
            // 10,007,543.398 m.
            Assert.Equal(111194.927, WGS84LatLongClass.CalculateDistanceHaversine(origin, oneDegreeEast), 3);
            Assert.Equal(10007543.398, WGS84LatLongClass.CalculateDistanceHaversine(origin, pole), 3);
            // The inverse helpers turn the same 111,194.927 m back into 1 degree of latitude. At
            // latitude 60° the same distance is 2 degrees of longitude, because cos 60° = 0.5
            // halves the length of a degree.
            Assert.Equal(1, WGS84LatLongClass.GetLatitudialDegreesForMeters(111194.927, origin), 6);
            Assert.Equal(2, WGS84LatLongClass.GetLongitudialDegreesForMeters(111194.927, new WGS84LatLongClass { LatDeg = 60 }), 6);
        }

        /// <summary>
        /// Both validators must agree on every case. Spaces, dashes and digits pass, while a single
        /// quote, a semicolon, an empty string or null fail.
        /// </summary>
        [Theory]
        [InlineData("Pump 1 - pressure", true)]
        [InlineData("SN-2026-0042", true)]
        [InlineData("x'; DROP TABLE Machine", false)]
        [InlineData("a;b", false)]
        [InlineData("", false)]
        [InlineData(null, false)]
        public void StringValidatorRejectsQuotesSemicolonsAndEmptyValues(string value, bool valid)
        {
            Assert.Equal(valid, StringValidator.IsValidMachineRegister(value));
            Assert.Equal(valid, StringValidator.IsSomeWhatSqlInjectionSafe(value));
        }

        [Fact]
        public void SecurityHashesInHexAndCodesBase64()
        {
            // Expected digests are upper-case hex with no separators.
            Assert.Equal("A98DD75BD4EA27CA8DCDFD604F907E06161E6CFE", Security.GetHashedPasswordInHex("abc"));
            Assert.Equal("536D09B0753F4A07C257A23F73C04AAA07509430", Security.GetHashedPasswordInHex("åäö")); // one byte a character
            Assert.Equal("B3E7F3FDBCF7638E1B42DD1207D8D91A913EBA5E", Security.GetHashedPasswordInHex("ключ")); // beyond 255: UTF-8
            Assert.Equal("R2Fydm9iZXggw6XDpMO2", Security.EncodeToBase64("Garvobex åäö"));
            Assert.Equal("Garvobex åäö", Security.DecodeFromBase64("R2Fydm9iZXggw6XDpMO2"));
            // Input that is not valid base64 surfaces as a FormatException, not as a null or empty
            // result.
            Assert.Throws<FormatException>(() => Security.DecodeFromBase64("not base64!"));
        }

        /// <summary>
        /// Each unit has its own number of decimals: °C rounds 1234.5678 to two and adds a group
        /// separator, s shows none, and bar keeps three. A null value becomes '-' whatever the
        /// unit.
        /// </summary>
        [Theory]
        [InlineData(1234.5678, "°C", "1,234.57")]
        [InlineData(21.0, "s", "21")]
        [InlineData(12.345, "bar", "12.345")]
        [InlineData(null, "kW", "-")]
        [InlineData(null, "bar", "-")]
        public void FormatUtilsFormatsAValueWithTheDecimalsOfItsUnit(object value, string unit, string expected)
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Pinning the invariant culture makes the separators ',' and '.' whatever the
            // machine's settings; the original culture is restored in finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(expected, FormatUtils.GetValueAsString(value, unit));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Crc16OfTheStandardCheckStringIs29B1()
        {
            // The '#' markers check that ByteRangeCrc16 reads only the range asked for: starting
            // at 2 and taking 9 bytes covers exactly '123456789'.
            byte[] data = Encoding.ASCII.GetBytes("##123456789##");

            Assert.Equal(0x29B1, Utils.ByteRangeCrc16(data, 2, 9));
        }

        /// <summary>
        /// Mixes signed, unsigned, byte, float and string fields, a string with LengthSize 0, an
        /// array with LengthSize 2 and a nested object, so one round trip exercises each kind.
        /// </summary>
        public class Reading
        {
            public int Id;
            public ushort Register;
            public byte Quality;
            public float Value;
            public string Machine;
            [StringRep(LengthSize = 0)] public string Unit;
            [ArrayRep(LengthSize = 2)] public short[] History;
            public Position Where;
        }

        public class Position
        {
            public uint Zone;
            public string Name;
        }

        /// <summary>
        /// A property-based type for the XML streamer, including a DateTime and a list.
        /// </summary>
        public class Pickup
        {
            public string Serial { get; set; }
            public DateTime Collected { get; set; }
            public List<int> Registers { get; set; }
        }

        /// <summary>
        /// Round-trips a Reading through the binary streamer and a Pickup through the XML streamer,
        /// then checks that damaged input of each kind is rejected.
        /// </summary>
        [Fact]
        public void BinaryAndXmlStreamersRoundTripAnObject()
        {
            var reading = new Reading
            {
                Id = -42, Register = 513, Quality = 7, Value = 21.5f, Machine = "Crusher å1", Unit = "°C",
                History = new short[] { 1, -2, 300 }, Where = new Position { Zone = 9, Name = "North" },
            };
            // ToNetwork advances length past the bytes it writes and ToHost advances index past
            // the bytes it reads, so equal values show the decoder consumed exactly what was
            // encoded.
            var buffer = new byte[256];
            int length = 0;
            BinaryObjectStreamer.ToNetwork(reading, buffer, ref length);
            int index = 0;
            Reading back = BinaryObjectStreamer.ToHost<Reading>(buffer.Take(length).ToArray(), ref index);

            Assert.Equal(length, index);
            Assert.Equal(new object[] { -42, (ushort)513, (byte)7, 21.5f, "Crusher å1", "°C", 9u, "North" },
                new object[] { back.Id, back.Register, back.Quality, back.Value, back.Machine, back.Unit, back.Where.Zone, back.Where.Name });
            Assert.Equal(new short[] { 1, -2, 300 }, back.History);
            byte[] cut = buffer.Take(length).ToArray();
            index = 0;
            // 0xFF in both bytes claims 65,535 elements. A short array that long takes 131,070
            // bytes, so allocating less than 65,535 × 2 bytes shows the length is checked against
            // the remaining data before any array is made.
            cut[30] = cut[31] = 0xFF; // History's length: far more than the rest of the message holds
            long allocated = GC.GetAllocatedBytesForCurrentThread();
            Assert.Throws<ArgumentException>(() => BinaryObjectStreamer.ToHost<Reading>(cut, ref index));
            Assert.True(GC.GetAllocatedBytesForCurrentThread() - allocated < 65535 * 2, "an array of the claimed length was allocated");

            var pickup = new Pickup { Serial = "MPUP-17", Collected = new DateTime(2026, 12, 10, 8, 30, 0, DateTimeKind.Utc), Registers = new List<int> { 3, 5 } };
            string xml = XMLObjectStreamer<Pickup>.ObjectToXml(pickup);
            Pickup pickupBack = XMLObjectStreamer<Pickup>.XmlToObject(xml);

            Assert.Contains("<Serial>MPUP-17</Serial>", xml);
            Assert.Equal(pickup.Serial, pickupBack.Serial);
            Assert.Equal(pickup.Collected, pickupBack.Collected);
            Assert.Equal(pickup.Registers, pickupBack.Registers);
            // Truncated XML yields null rather than an exception.
            Assert.Null(XMLObjectStreamer<Pickup>.XmlToObject("<Pickup><Serial>"));
        }

        /// <summary>
        /// Writes a config file beside the entry assembly, then reads and updates settings through
        /// ConfigurationSettings. It then points the class at an external copy of the file.
        /// </summary>
        [Fact]
        public void ConfigurationSettingsReadsAndWritesASettingInTheApplicationsConfigFile()
        {
            // The file is named after the entry assembly plus '.config'. The section is named
            // after the assembly's file name without extension plus '.Properties.Settings', which
            // is the layout ConfigurationSettings reads.
            string application = Assembly.GetEntryAssembly().Location;
            string name = Path.GetFileNameWithoutExtension(application);
            string configFile = application + ".config";
            string otherFolder = Directory.CreateTempSubdirectory("settings-").FullName;
            new XDocument(new XElement("configuration", new XElement("applicationSettings", new XElement(name + ".Properties.Settings",
                new XElement("setting", new XAttribute("name", "CommissioningServerPath"), new XAttribute("serializeAs", "String"), new XElement("value", "http://gateway.example/commission?unit=7&mode=full")),
                new XElement("setting", new XAttribute("name", "ListeningPort"), new XAttribute("serializeAs", "String"), new XElement("value", "4181")))))).Save(configFile);
            try
            {
                Assert.Equal(Path.GetDirectoryName(application), ConfigurationSettings.GetExecutingApplicationDirectoryPath());
                Assert.Equal(configFile, ConfigurationSettings.GetSettingsFilePath());
                // The stored value contains '&', which the XML writer escapes; reading it back
                // whole shows the value is unescaped on read.
                Assert.Equal("http://gateway.example/commission?unit=7&mode=full", ConfigurationSettings.GetSetting(ConfigurationSettings.Setting2.CommissioningServerPath));

                // Setting an existing name replaces its value in place, while a name not yet in
                // the file is appended as a new setting, which the order check below relies on.
                ConfigurationSettings.SetSetting(ConfigurationSettings.Setting2.ListeningPort, "4281");
                ConfigurationSettings.SetSetting(ConfigurationSettings.Setting2.LogLevel, "Warn");

                XElement settings = XDocument.Load(configFile).Root.Element("applicationSettings").Element(name + ".Properties.Settings");
                Assert.Equal(new[] { "http://gateway.example/commission?unit=7&mode=full", "4281", "Warn" }, settings.Elements("setting").Select(s => s.Element("value").Value));
                Assert.Equal("LogLevel", (string)settings.Elements("setting").Last().Attribute("name"));
                Assert.Equal("4281", ConfigurationSettings.GetSetting("ListeningPort"));

                // The external path names an application file, not its config:
                // ConfigurationSettings adds '.config', so the copy is written under that name.
                ConfigurationSettings.UseExternalApplicationConfigFileFilePath = Path.Combine(otherFolder, Path.GetFileName(application));
                // Renaming ListeningPort to SyncStationPort in the copy means 4281 can only have
                // come from the external file.
                File.WriteAllText(ConfigurationSettings.UseExternalApplicationConfigFileFilePath + ".config", File.ReadAllText(configFile).Replace("ListeningPort", "SyncStationPort"));
                Assert.Equal("4281", ConfigurationSettings.GetSetting(ConfigurationSettings.Setting2.SyncStationPort));
            }
            finally
            {
                // Clearing the external path keeps later reads on the entry assembly's own config
                // file.
                ConfigurationSettings.UseExternalApplicationConfigFileFilePath = null;
                Directory.Delete(otherFolder, true);
                File.Delete(configFile);
            }
        }

        /// <summary>
        /// Checks that the timer ticks, that Pause holds the count, that Continue resumes it, and
        /// that Continue after Stop does not restart it.
        /// </summary>
        [Fact]
        public void NovaTimerFiresPausesContinuesAndStops()
        {
            int ticks = 0;
            // AutoReset makes Elapsed fire repeatedly, and the handler counts with Interlocked
            // because the timer raises it off the test thread.
            using var timer = new NovaTimerLightCF { Interval = 20, AutoReset = true };
            timer.Elapsed += (s, e) => Interlocked.Increment(ref ticks);
            // waitForTicks polls for up to five seconds; settled waits 100 ms so a tick already
            // under way lands before the count is taken.
            Func<int, bool> waitForTicks = n => SpinWait.SpinUntil(() => Volatile.Read(ref ticks) >= n, 5000);
            Func<int> settled = () => { Thread.Sleep(100); return Volatile.Read(ref ticks); };

            timer.Start();
            Assert.True(waitForTicks(3));

            timer.Pause();
            int paused = settled();
            // No tick may arrive during the next 200 ms while paused.
            Thread.Sleep(200);
            Assert.Equal(paused, Volatile.Read(ref ticks));

            timer.Continue();
            Assert.True(waitForTicks(paused + 3));

            timer.Stop();
            int stopped = settled();
            // Continue after Stop must not bring the timer back.
            timer.Continue();
            Thread.Sleep(200);
            Assert.Equal(stopped, Volatile.Read(ref ticks));
        }
    }
}
