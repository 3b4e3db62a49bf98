/*
 * Declares four log levels; NLogArtiqLogger maps each to an NLog level.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public enum LogLevelType
    {
        Error,
        Warning,
        Info,
        Trace
    }
}
