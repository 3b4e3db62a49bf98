/*
 * Keys for OTA tuning values; members take implicit ordinals 0 through 4, so reordering them
 * changes their numbers.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public enum OTASettings
    {
        MaxNumberOfOtaMessagesInEachPutRequest,
        MinMillisecondsBetweenSynchronization,
        MinMillisecondsBetweenSynchronizationIfNewData,
        UnitInRangeTimeOutMillisec,
        PersistenceTimesBeforeRewrite
    }

}
