/*
 * Adapts Microsoft.Extensions.Logging to NLog. The factory passes each category name to its
 * current provider. The default provider wraps the NLog logger of that name in NLogLogger, which
 * converts the level of every call and forwards the formatted message and exception. Scopes carry
 * no state, and every Dispose method here does nothing.
 */
using Microsoft.Extensions.Logging;
using NLog;
using System;

namespace MPUP2.Droid.Providers
{
    public class NLogLogProvider : ILoggerProvider
    {
        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            return new NLogLogger(LogManager.GetLogger(categoryName));
        }

        public void Dispose()
        {
        }
    }

    public class NLogLoggerFactory : ILoggerFactory
    {
        /// <summary>
        /// Starts with the NLog provider, so CreateLogger works before any AddProvider call.
        /// </summary>
        private ILoggerProvider _LoggerProvider = new NLogLogProvider();

        /// <summary>
        /// Replaces rather than adds: only the last non-null provider is used, and a null argument
        /// leaves the current one in place.
        /// </summary>
        public void AddProvider(ILoggerProvider provider)
        {
            if (provider == null)
            {
                return;
            }

            _LoggerProvider = provider;
        }

        public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
        {
            return _LoggerProvider.CreateLogger(categoryName);
        }

        public void Dispose()
        {
        }
    }

    public class NLogLogger : Microsoft.Extensions.Logging.ILogger
    {
        private NLog.Logger _Logger;

        public NLogLogger(NLog.Logger logger)
        {
            _Logger = logger;
        }

        /// <summary>
        /// Returns a do-nothing scope, so the state is dropped but using blocks around the call
        /// still work.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state)
        {
            return new NullScope();
        }

        /// <summary>
        /// Maps the six levels one to one, with Critical becoming Fatal; any other value, such as
        /// None, becomes Off.
        /// </summary>
        private static NLog.LogLevel FromILoggerToNlog(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace:
                    return NLog.LogLevel.Trace;

                case Microsoft.Extensions.Logging.LogLevel.Debug:
                    return NLog.LogLevel.Debug;

                case Microsoft.Extensions.Logging.LogLevel.Information:
                    return NLog.LogLevel.Info;

                case Microsoft.Extensions.Logging.LogLevel.Warning:
                    return NLog.LogLevel.Warn;

                case Microsoft.Extensions.Logging.LogLevel.Error:
                    return NLog.LogLevel.Error;

                case Microsoft.Extensions.Logging.LogLevel.Critical:
                    return NLog.LogLevel.Fatal;

                default:
                    return NLog.LogLevel.Off;
            }
        }

        public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            return _Logger.IsEnabled(FromILoggerToNlog(logLevel));
        }

        public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // The formatter runs before NLog sees the level, and eventId is not passed on.
            _Logger.Log(FromILoggerToNlog(logLevel), exception, formatter(state, exception));
        }

        private class NullScope : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
