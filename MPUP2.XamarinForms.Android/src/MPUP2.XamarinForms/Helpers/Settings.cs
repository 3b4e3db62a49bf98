using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garvobex.Interoperability.Library.Dasap.Protocol;
using NLog;

namespace MPUP2.XamarinForms.Helpers
{
    /// <summary>
    /// The app's settings, read from settings.json; a missing file or value gives the default.
    /// </summary>
    public class Settings : IDasapConfiguration
    {
        private string _Directory;

        /// <summary>
        /// Set by App's constructor; null before it.
        /// </summary>
        public static Settings Instance { get; internal set; }

        [JsonIgnore]
        public LogLevel LogLevel => LogLevel.FromString(LogLevelName);

        [JsonPropertyName("LogLevel")]
        public string LogLevelName { get; set; } = "Info";

        public bool EnableBluetooth { get; set; }

        /// <summary>
        /// The gateway's address ("host:port", by default the DASAP listening port), pinged single-cast where broadcasts do not reach it; none by default.
        /// </summary>
        public string GatewayAddress { get; set; }

        /// <summary>
        /// CMID and TimeOffset are 0 when the file does not give them.
        /// </summary>
        public ulong CMID { get; set; }
        public int BroadcastPort { get; set; } = 4080;
        public int ListeningPort { get; set; } = 4081;
        public bool EnableBroadcastPing { get; set; } = true;
        public string ArtiqInstanceName { get; set; } = "";
        public string MachineSerialNumber { get; set; } = "";
        public int MaxNumberOfOtaMessagesInEachPutRequest { get; set; } = 50;
        public int MaxAllowedTimeDiffFromGatewayInSeconds { get; set; } = 30;
        public int PingBroadcastIntervalMillis { get; set; } = 5000;
        public int NicRebindIntervalMillis { get; set; } = 60000;
        public int MinTimeBetweenSynchronizationMillis { get; set; } = 30000;
        public int MinTimeBetweenSynchronizationIfNewDataMillis { get; set; } = 5000;
        public int UnitInRangeTimeoutMillis { get; set; } = 10000;
        public int PersistenceTimesBeforeRewrite { get; set; } = 100;
        public long TimeOffset { get; set; }

        /// <summary>
        /// The folder of settings.json, where the pickup point keeps its queues.
        /// </summary>
        [JsonIgnore]
        public string ExecutingApplicationDirectory => _Directory;

        /// <summary>
        /// A relative path resolves against the current directory. JSON keys must match property
        /// names case-sensitively, and "LogLevel" fills LogLevelName.
        /// </summary>
        public static Settings Load(string settingsPath)
        {
            var fullPath = Path.GetFullPath(settingsPath);
            var settings = File.Exists(fullPath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(fullPath)) : new Settings();
            // The folder is kept outside JSON and set after reading, whether the file existed or
            // not.
            settings._Directory = Path.GetDirectoryName(fullPath);

            return settings;
        }
    }
}
