/*
 * Holds a sample interval and UTC start and stop times and converts them to and from an
 * "interval;start;stop" string. The times use the fixed "yyyy-MM-dd HH:mm:ss" pattern with en-US
 * culture, so both sides agree whatever the machine's culture is.
 */
using System;
using System.Globalization;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class MachineTrendConfigType
    {
        private const string ARTIQ_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
        public DateTime UtcStartTime;
        public DateTime UtcStopTime;
        public int SampleInterval;
        private readonly CultureInfo usCultureInfo = new CultureInfo("en-US");

        public MachineTrendConfigType(int sampleIntervalInSeconds, DateTime startUtcTime, DateTime endUtcTime)
        {
            UtcStartTime = startUtcTime;
            UtcStopTime = endUtcTime;
            SampleInterval = sampleIntervalInSeconds;
        }

        public MachineTrendConfigType(string serializedString)
        {
            // Only the first three fields are read: extra fields are ignored and fewer than three
            // throws. Fractional seconds never survive a round trip because the format stops at
            // whole seconds.
            var split = serializedString.Split(';');
            SampleInterval = int.Parse(split[0]);
            UtcStartTime = DateTime.ParseExact(split[1], ARTIQ_DATETIME_FORMAT, usCultureInfo);
            UtcStopTime = DateTime.ParseExact(split[2], ARTIQ_DATETIME_FORMAT, usCultureInfo);
        }

        public string Serialize()
        {
            return string.Format("{0};{1};{2}", SampleInterval, UtcStartTime.ToString(ARTIQ_DATETIME_FORMAT, usCultureInfo), UtcStopTime.ToString(ARTIQ_DATETIME_FORMAT, usCultureInfo));
        }
    }
}
