/*
 * Routes log entries to standard output through one shared sink: GetInstance lazily creates it
 * under a type lock, Open and Close flip one flag, and WriteEntry prints an entry's text only
 * while that flag is set.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
  /// <summary>
  /// Write Log-entries to Console.
  /// </summary>
  class ConsoleSink : LogSink
  {
    #region LogSink Members

    public static LogSink GetInstance()
    {
      lock (typeof(ConsoleSink))
      {
        if (m_instance == null)
        {
          m_instance = new ConsoleSink();
        }
      }
      return m_instance;
    }

    public override string ToString()
    {
      return "Console Logger";
    }

    public void Open()
    {
      m_boolOpen = true;
    }

    public bool Close()
    {
      m_boolOpen = false;
      return true;
    }

    public void WriteEntry(LogEntry entry)
    {
      // The sink starts closed, so entries written before Open are dropped, not buffered.
      if (m_boolOpen)
      {
        Console.WriteLine(entry.ToString());
      }
    }

    public bool IsOpen()
    {
      return m_boolOpen;
    }

    #endregion
    #region Private stuff

    // Private members
    private bool m_boolOpen;
    // Singleton
    private static ConsoleSink m_instance;
    // Constructor
    private ConsoleSink()
    {
    }

    #endregion
  }
}
