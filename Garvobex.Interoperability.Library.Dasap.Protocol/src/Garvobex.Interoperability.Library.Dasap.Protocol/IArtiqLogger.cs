namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// The application's logger that ApplicationLog writes to.
    /// </summary>
    public interface IArtiqLogger
    {
        /// <summary>
        /// The second overload also names the logger the message is filed under.
        /// </summary>
        void Log(LogLevelType level, string message);
        void Log(string loggerName, LogLevelType level, string message);
    }
}
