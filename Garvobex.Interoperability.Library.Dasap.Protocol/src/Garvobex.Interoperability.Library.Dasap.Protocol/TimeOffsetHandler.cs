/*
 * Adds a tick offset to DateTime.UtcNow on every UtcNow read. The offset is saved to
 * Configuration.TimeOffset and loaded from it on the first read, so Configuration must be assigned
 * first.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class TimeOffsetHandler
    {
        private enum TimeOffsetHandlerSettings
        {
            TimeOffset
        }
        static bool inited;
        static long offsetInTicks;

        public static IDasapConfiguration Configuration { get; set; }

        public static long Offset
        {
            get { return TimeOffsetHandler.offsetInTicks; }
        }
        public static Int32 OffsetInSeconds
        {
            get
            {
                // Truncates toward zero: -15,000,000 ticks is -1.5 s and gives -1.
                return ((Int32)(offsetInTicks / 10000000.0));
            }
        }
        public static void SetTime(DateTime correctTime)
        {
            // A correct time 90 s ahead of the local clock stores 900,000,000 ticks.
            TimeOffsetHandler.offsetInTicks = correctTime.Subtract(DateTime.UtcNow).Ticks;
            TimeOffsetHandler.Configuration.TimeOffset = offsetInTicks;
        }

        public static DateTime UtcNow
        {
            get 
            {
                if (TimeOffsetHandler.inited == false)
                {
                    TimeOffsetHandler.offsetInTicks = TimeOffsetHandler.Configuration.TimeOffset;
                    TimeOffsetHandler.inited = true;
                }
                return DateTime.UtcNow.AddTicks(TimeOffsetHandler.offsetInTicks);
            }
        }
    }
}
