/*
 * Reads the UTC system clock through the native GetSystemTime. It tries the kernel32 entry point
 * first and the Windows CE coredll one if that call throws, and falls back to
 * TimeOffsetHandler.UtcNow when neither works. Setting the time is passed to TimeOffsetHandler,
 * which keeps a persisted offset instead.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    using System;
    using System.Runtime.InteropServices;

    public class TimeFunctions
    {
        [DllImport("kernel32.dll", EntryPoint = "GetSystemTime")]
        static extern void GetSystemTimeStruct(ref SYSTEMTIME lpSystemTime);

        [DllImport("kernel32.dll", EntryPoint = "SetSystemTime")]
        static extern uint SetSystemTimeStruct(ref SYSTEMTIME lpSystemTime);

        [DllImport("coredll.dll", EntryPoint = "GetSystemTime")]
        static extern void GetSystemTimeCEStruct(ref SYSTEMTIME lpSystemTime);
        [DllImport("coredll.dll", EntryPoint = "SetSystemTime")]
        static extern uint SetSystemTimeCEStruct(ref SYSTEMTIME lpSystemTime);

        private TimeFunctions()
        {

        }
        public static DateTime GetSystemTime()
        {

            try
            {
                SYSTEMTIME sysTime = new SYSTEMTIME();

                try
                {
                    GetSystemTimeStruct(ref sysTime);
                }
                catch
                {
                    // Reached when the kernel32 call throws, for example when that library or
                    // entry point does not exist on the device.
                    GetSystemTimeCEStruct(ref sysTime);
                }


                // wDayOfWeek is not needed to rebuild the moment, and the result is marked Utc
                // because GetSystemTime reports UTC. Field values out of range make the
                // constructor throw, which also ends in the fallback below.
                return
                    new DateTime(sysTime.wYear, sysTime.wMonth, sysTime.wDay, sysTime.wHour, sysTime.wMinute,
                                 sysTime.wSecond, sysTime.wMilliseconds, DateTimeKind.Utc);
            }
            catch
            {
                // The offset-corrected managed clock, used when both native calls fail or the
                // fields are invalid.
                return TimeOffsetHandler.UtcNow;
            }
        }

        /// <summary>
        /// Any exception is swallowed, including the one TimeOffsetHandler.SetTime throws when
        /// Configuration is unset, so the caller gets no sign of failure.
        /// </summary>
        public static void SetSystemTime(DateTime dateTime)
        {
            try
            {
                SYSTEMTIME sysTime = new SYSTEMTIME();
                sysTime.wYear = Convert.ToUInt16(dateTime.Year);
                sysTime.wMonth = Convert.ToUInt16(dateTime.Month);
                sysTime.wDay = Convert.ToUInt16(dateTime.Day);
                sysTime.wHour = Convert.ToUInt16(dateTime.Hour);
                sysTime.wMinute = Convert.ToUInt16(dateTime.Minute);
                sysTime.wSecond = Convert.ToUInt16(dateTime.Second);
                sysTime.wMilliseconds = Convert.ToUInt16(dateTime.Millisecond);
                TimeOffsetHandler.SetTime(dateTime); // the library's clock (GetSystemTime falls back to it)
            }
            catch
            {}
        }

        /// <summary>
        /// Sequential layout keeps the eight 16-bit fields in the Win32 SYSTEMTIME order that the
        /// native calls fill, so the fields must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }
    }
}
