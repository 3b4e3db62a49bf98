/*
 * Declares the values a DASAP unit reads from the application that hosts it. Only CMID and
 * TimeOffset can also be set through the interface. Helpers.Settings implements it from
 * settings.json, with defaults such as BroadcastPort 4080, ListeningPort 4081 and
 * PingBroadcastIntervalMillis 5000.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Settings of a DASAP unit, handed in by the application that runs it.
    /// </summary>
    public interface IDasapConfiguration
    {
        ulong CMID { get; set; }
        int BroadcastPort { get; }
        int ListeningPort { get; }
        bool EnableBroadcastPing { get; }
        string ArtiqInstanceName { get; }
        string MachineSerialNumber { get; }
        int MaxNumberOfOtaMessagesInEachPutRequest { get; }
        int MaxAllowedTimeDiffFromGatewayInSeconds { get; }
        int PingBroadcastIntervalMillis { get; }
        int NicRebindIntervalMillis { get; }
        int MinTimeBetweenSynchronizationMillis { get; }
        int MinTimeBetweenSynchronizationIfNewDataMillis { get; }
        int UnitInRangeTimeoutMillis { get; }
        int PersistenceTimesBeforeRewrite { get; }
        string ExecutingApplicationDirectory { get; }
        long TimeOffset { get; set; }
    }
}
