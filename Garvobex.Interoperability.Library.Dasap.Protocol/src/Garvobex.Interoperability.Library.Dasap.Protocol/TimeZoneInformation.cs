using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Time zone conversion wrapper class. 
    /// </summary>
    /// <remarks>
    /// The reason for creating this class is due to the fact that version 3.05
    /// set on the devices must keep its current name: System.CeS70TimeZoneSettings. But it has to 
    /// be named System.TimeZone in Windows 8.
    /// </remarks>
    public sealed class TimeZoneInformation
    {
        private readonly TimeZoneInfo _timeZoneInfo;

        private TimeZoneInformation(TimeZoneInfo timeZoneInfo)
        {
            _timeZoneInfo = timeZoneInfo;
        }

        public string Name
        {
            get { return _timeZoneInfo.Id; }
        }

        public string DisplayName
        {
            get { return _timeZoneInfo.DisplayName; }
        }

        public static TimeZoneInformation Utc
        {
            get { return new TimeZoneInformation(TimeZoneInfo.Utc); }
        }

        public static TimeZoneInformation FromName(string timezoneName)
        {
            TimeZoneInfo timeZoneInfo;

            try
            {
                try
                {
                    // "UTC" is mapped straight to TimeZoneInfo.Utc without a system lookup.
                    timeZoneInfo = timezoneName == "UTC" ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(timezoneName);
                }
                catch (TimeZoneNotFoundException ex)
                {
                    //Note that the log should always return UTC time zone by default.
                    ApplicationLog.WriteError(ex);
                    // An unknown id is logged and falls back to UTC instead of failing. Any other
                    // exception, such as a null name, is logged and rethrown by the outer catch.
                    return new TimeZoneInformation(TimeZoneInfo.Utc);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                throw;
            }

            return timeZoneInfo != null ? new TimeZoneInformation(timeZoneInfo) : null;
        }

        public static TimeZoneInformation[] EnumZones()
        {
            var timezoneList = TimeZoneInfo.GetSystemTimeZones();
            var timeZones = new TimeZoneInformation[timezoneList.Count];
            for (var i = 0; i < timezoneList.Count; i++)
            {
                // Keeps the same order as TimeZoneInfo.GetSystemTimeZones.
                timeZones[i] = new TimeZoneInformation(timezoneList[i]);
            }
            return timeZones;
        }

        public DateTime FromUniversalTime(DateTime utcTime)
        {
            // ConvertTimeFromUtc throws if utcTime has DateTimeKind.Local.
            return TimeZoneInfo.ConvertTimeFromUtc(utcTime, _timeZoneInfo);
        }
        public DateTime FromSpecificLocal(DateTime localTime)
        {
            // Forcing Unspecified makes the value be read as wall-clock time in this zone,
            // whatever its original Kind. A time skipped by a daylight saving jump still throws.
            return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(localTime, DateTimeKind.Unspecified), _timeZoneInfo);
        }

        //Note that this is a hack method for use of recipe time dependencies
        public static DateTime GetLocalNow(string timeZoneName)
        {
            // An unknown zone name yields the current UTC time because of the fallback in
            // FromName.
            return FromName(timeZoneName).FromUniversalTime(DateTime.UtcNow);
        }

        public static string WesternEuropeStandardTimezoneString = "W. Europe Standard Time";
    }
}
