/*
 * Routes application log messages to one process-wide IArtiqLogger held in a static field, and
 * while Logger is unassigned every Write method skips logging. Each method picks a LogLevelType
 * (Error, Warning, Info or Trace) and can target a named logger, and the exception overloads build
 * their text from the exception's message and stack trace, some through FormatException. Because
 * the field is static, assigning Logger once at startup affects all callers, and reassigning it
 * redirects every later message.
 */
using System;
using System.Text;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Class that can be used by applications to log into Artiq application log
    /// </summary>
    public class ApplicationLog
    {
        /// <summary>
        /// Shared by all callers; null means nothing is logged.
        /// </summary>
        private static IArtiqLogger logger = null;

        public static IArtiqLogger Logger
        {
            get { return logger; }
            set { logger = value; }
        }

        #region WriteError
        
        public static void WriteError(string message)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Error, message);
            }
        }
        
        public static void WriteErrorToLogger(string loggerName, string message)
        {
            if (logger != null)
            {
                logger.Log(loggerName, LogLevelType.Error, message);
            }
        }

        /// <summary>
        /// The current call stack is appended directly after the message with no separator, and it
        /// is captured even when no logger is set.
        /// </summary>
        public static void WriteErrorWithStackTrace(string message)
        {
            message += Environment.StackTrace;

            if (logger != null)
            {
                logger.Log(LogLevelType.Error, message);
            }
        }

        /// <summary>
        /// Joins Message and StackTrace with no separator line, unlike FormatException; exc is only
        /// dereferenced when a logger is set.
        /// </summary>
        public static void WriteError(Exception exc)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Error, exc.Message + exc.StackTrace);
            }
        }
        
        /// <summary>
        /// The exception text is built before the logger check, so it is computed even with no
        /// logger; the logged text is the message, a newline, then the FormatException output with
        /// an "Error: " header.
        /// </summary>
        public static void WriteError(string message, Exception exc)
        {
            string str = FormatException(exc, "Error: ");

            if (logger != null)
            {
                logger.Log(LogLevelType.Error, message + "\n" + str);
            }
        }
        
        public static void WriteErrorToLogger(string loggerName, string message, Exception exc)
        {
            string str = FormatException(exc, "Error: ");

            if (logger != null)
            {
                logger.Log(loggerName, LogLevelType.Error, message + "\n" + str);
            }
        }
        
        #endregion
        #region WriteWarning
        
        public static void WriteWarning(Exception exc)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Warning, exc.Message + exc.StackTrace);
            }
        }

        public static void WriteWarning(string message)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Warning, message);
            }
        }
        
        public static void WriteWarningToLogger(string loggerName, string message)
        {
            if (logger != null)
            {
                logger.Log(loggerName, LogLevelType.Warning, message);
            }
        }
        
        public static void WriteWarningWithStackTrace(string message)
        {
            message += Environment.StackTrace;

            if (logger != null)
            {
                logger.Log(LogLevelType.Warning, message);
            }
        }
        #endregion
        #region WriteInfo
        
        public static void WriteInfo(string message)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Info, message);
            }
        }
        #endregion
        #region WriteTrace

        public static void WriteTrace(string message)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Trace, message);
            }
        }
        
        public static void WriteTraceToLogger(string loggerName, string message)
        {
            if (logger != null)
            {
                logger.Log(loggerName, LogLevelType.Trace, message);
            }
        }

        /// <summary>
        /// Unlike WriteError(Exception), this goes through FormatException, so the text gets a
        /// "Trace: " header line and a CRLF between message and stack.
        /// </summary>
        public static void WriteTrace(Exception exc)
        {
            if (logger != null)
            {
                logger.Log(LogLevelType.Trace, FormatException(exc, "Trace: "));
            }
        }
        #endregion

        #region Formatting
        /// <summary>
        /// Builds the header, message and stack trace separated by CRLF; for example, catchInfo
        /// "Error: " with message "Timeout" gives "Error: \r\nTimeout\r\n" followed by the stack
        /// trace, and an empty catchInfo drops the header line.
        /// </summary>
        public static string FormatException(Exception ex, string catchInfo)
        {
            StringBuilder sb = new StringBuilder();
            if (catchInfo != string.Empty)
            {
                sb.Append(catchInfo).Append("\r\n");
            }

            sb.Append(ex.Message).Append("\r\n").
               Append(ex.StackTrace);
  
            return (sb.ToString());
        }
        #endregion
    }
}
