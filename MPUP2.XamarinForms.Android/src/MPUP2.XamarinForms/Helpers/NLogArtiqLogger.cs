/*
 * Adapts IArtiqLogger to NLog. The one-argument form logs under the name "ApplicationLog". Levels
 * map Error to Error, Warning to Warn and Info to Info.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol;
using NLog;

namespace MPUP2.XamarinForms.Helpers
{
    /// <summary>
    /// Writes the library's application log (ApplicationLog) to NLog, under the library's logger names.
    /// </summary>
    public class NLogArtiqLogger : IArtiqLogger
    {
        public void Log(LogLevelType level, string message)
        {
            Log(nameof(ApplicationLog), level, message);
        }

        public void Log(string loggerName, LogLevelType level, string message)
        {
            // The logger is looked up by name on every call, so NLog's rules for that name decide
            // what is written.
            LogManager.GetLogger(loggerName).Log(ToNLogLevel(level), message);
        }

        private static LogLevel ToNLogLevel(LogLevelType level)
        {
            switch (level)
            {
                case LogLevelType.Error:
                    return LogLevel.Error;
                case LogLevelType.Warning:
                    return LogLevel.Warn;
                case LogLevelType.Info:
                    return LogLevel.Info;
                // Trace, and any other value, becomes NLog Trace.
                default:
                    return LogLevel.Trace;
            }
        }
    }
}
