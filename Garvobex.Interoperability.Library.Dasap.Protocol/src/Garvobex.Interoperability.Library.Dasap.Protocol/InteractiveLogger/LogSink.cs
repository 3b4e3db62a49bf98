namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
  /// <summary>
  /// A destination for log entries.
  /// </summary>
  internal interface LogSink
  {
    /// <summary>
    /// The implementations shown treat a repeated Open as a no-op.
    /// </summary>
    void Open();
    bool Close();
    void WriteEntry(LogEntry entry);
  }
}
