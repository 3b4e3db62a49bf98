using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
  /// This is a very simple logger implementation. The focus was on speed and simplicity with a minimum of 
  /// fuzz and dependencies on other classes.
  /// 
  /// Purpose: To be used internal to the framework for logging and for commands to be able to communicate 
  /// with an 'outside world'.
  /// 
  /// Usage: At startup an instance is created for writing to the log. The static method Shutdown() must be 
  /// called when terminating to give the log data a chance to be written, because this is an asynchronous log.
  /// 
  /// Also, to externalise log functionality there is an event interface where you can plug in a handler.
  /// The commands can use the event to be able to talk to the 'outside world'.
  /// See the FastLogger.ExecuteLoggerCommandEventHandler event.
  /// 
  /// When creating a logger with its own name use the constructor with unique name.
  /// 

  public class FastLogger
  {
    /// <summary>
    /// Handlers get the command arguments and may set output, which is passed by ref, to answer the
    /// caller.
    /// </summary>
    public delegate void ExecuteLoggerCommandEventHandler(string[] args, ref string output);
    /// <summary>
    /// Used by the 'fast-logger' command to tap into the event and by that execute 
    /// logger specific stuff without giving the logger the hole 'command' math.
    /// </summary>
    public static event ExecuteLoggerCommandEventHandler ExecuteLoggerCommandEvent;

    /// Constructor for instances with own names.
    /// Name of the instance to be able to separate log texts.
    /// <param name="name">Give the instance a name</param>
    public FastLogger(string name)
    {
      // Levels, sinks, queue and writer thread are static and shared by every instance. The name
      // is the only per-instance state and is stamped on each entry.
      m_instanceName = name;
      // The lock ensures only one writer thread is ever started, however many instances are built
      // concurrently.
      lock (g_instanceLock)
      {
        g_instanceCnt++;
        if (m_logWriteThread == null)
        {
          m_logWriteThread = new Thread(new ThreadStart(WriterThread));
          // A background thread does not keep the process alive, so entries still queued at exit
          // are lost unless Shutdown runs first.
          m_logWriteThread.IsBackground = true;
          m_logWriteThread.Priority = ThreadPriority.BelowNormal;
          m_logWriteThread.Name = "FastLoggerWriter";
          // Start thread
          m_logWriteThread.Start();
        }
      }
    }

    /// Constructor with default name
    public FastLogger()
      : this("QuavarixCF.?")
    {
    }

    private string m_instanceName = "";

    /// <summary>
    /// Reads and writes the port on the single shared TelnetSink; the cast assumes GetInstance
    /// returns a TelnetSink.
    /// </summary>
    public int TelnetPort
    {
      set
      {
        // If the port is changed the logger need to be open anyway because it holds the states.
        TelnetSink obj = (TelnetSink)TelnetSink.GetInstance();
        obj.ServerPort = value;
      }
      get
      {
        TelnetSink obj = (TelnetSink)TelnetSink.GetInstance();
        return obj.ServerPort;
      }
    }

    public bool EnableTelnetLogging
    {
      set
      {
        // Only true has an effect. Setting false never removes a sink already added, and the
        // getter keeps returning true.
        if (value)
        {
          if (m_telnetLogging == false)
          {
            m_telnetLogging = true;
            LogSink obj;
            obj = TelnetSink.GetInstance();
            // The sink is opened before it joins the list, so the writer never sees an unopened
            // sink.
            obj.Open();
            // Added under the same lock the writer holds while iterating the sinks, so the list
            // never changes mid-write.
            lock (m_logSinks)
            {
              m_logSinks.Add(obj);
            }
          }
        }
      }
      get { return m_telnetLogging; }
    }

    /// <summary>
    /// Same rules as telnet logging: it can be enabled once and is never disabled.
    /// </summary>
    public bool EnableConsoleLogging
    {
      set
      {
        if (value)
        {
          if (m_consoleLogging == false)
          {
            m_consoleLogging = true;
            LogSink obj;
            obj = ConsoleSink.GetInstance();
            obj.Open();
            lock (m_logSinks)
            {
              m_logSinks.Add(obj);
            }
          }
        }
      }
      get { return m_consoleLogging; }
    }

    public string FileName
    {
      set
      {
        FileSink obj = (FileSink)FileSink.GetInstance();
        // The value must not be null. Surrounding whitespace is trimmed before the shared FileSink
        // gets it.
        obj.FileName = value.Trim();
      }
      get
      {
        FileSink obj = (FileSink)FileSink.GetInstance();
        return obj.FileName;
      }
    }

    /// <summary>
    /// Like the other sinks, only enabling has an effect.
    /// </summary>
    public bool EnableFileLogging
    {
      set
      {
        if (value)
        {
          if (m_fileLogging == false)
          {
            m_fileLogging = true;
            LogSink obj;
            obj = FileSink.GetInstance();
            obj.Open();
            lock (m_logSinks)
            {
              m_logSinks.Add(obj);
            }
          }
        }
      }
      get { return m_fileLogging; }
    }

    /// <summary>
    /// Set values for individual log level. Log on/off can be set to single values or a combination, a mask.
    /// Single setting: All, Debug, Info, Warning, Error, Fatal
    /// Combined setting: Debug+Info+Warning+Error+Fatal
    /// </summary>
    public string Level
    {
      set
      {
        // The value must not be null. Matching is case-insensitive through ToUpper.
        int idx = value.IndexOf('+');
        

        // A list is built from scratch: all levels go off first, then each named part is enabled.
        // Unknown parts, and ALL or ON, are ignored here. NONE or OFF clears everything named
        // before it, so "debug+off+error" leaves only error.
        if (idx > 0)
        {
          // There are '+'
          IsDebugEnabled = false; IsInfoEnabled = false; IsWarnEnabled = false; IsErrorEnabled = false; IsFatalEnabled = false; IsCommEnabled = false; IsTraceEnabled = false; IsMemoryEnabled = false; IsLoadEnabled = false;
          foreach (string part in value.ToUpper().Split('+'))
          {
            switch (part)
            {
              case "DEBUG": IsDebugEnabled = true; break;
              case "INFO": IsInfoEnabled = true; break;
              case "INFORMATION": IsInfoEnabled = true; break;
              case "WARN": IsWarnEnabled = true; break;
              case "WARNING": IsWarnEnabled = true; break;
              case "ERROR": IsErrorEnabled = true; break;
              case "FATAL": IsFatalEnabled = true; break;
              case "TRACE": IsTraceEnabled = true; break;
              case "COMM": IsCommEnabled = true; break;
              case "COMMUNICATION": IsCommEnabled = true; break;
              case "MEM": IsMemoryEnabled = true; break;
              case "MEMORY": IsMemoryEnabled = true; break;
              case "LOAD": IsLoadEnabled = true; break;
              case "NONE": IsDebugEnabled = false; IsInfoEnabled = false; IsWarnEnabled = false; IsErrorEnabled = false; IsFatalEnabled = false; IsCommEnabled = false; IsTraceEnabled = false; IsMemoryEnabled = false; IsLoadEnabled = false; break;
              case "OFF": IsDebugEnabled = false; IsInfoEnabled = false; IsWarnEnabled = false; IsErrorEnabled = false; IsFatalEnabled = false; IsCommEnabled = false; IsTraceEnabled = false; IsMemoryEnabled = false; IsLoadEnabled = false; break;
              default: break;
            }
          }
        }
        else
        {
          // There are no '+' so no combined logging levels, all levels are mutual exclusive
          switch (value.ToUpper())
          {
            // Apart from OFF, NONE, ALL and ON, a single name enables that level and everything
            // more severe: "WARN" gives warn, error and fatal. Unknown names leave all levels as
            // they were.
            case "OFF":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = false;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "NONE":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = false;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "ALL":
              IsDebugEnabled = true;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = true;
              IsTraceEnabled = true;
              IsMemoryEnabled = true;
              IsLoadEnabled = true;
              break;
            case "ON":
              IsDebugEnabled = true;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = true;
              IsTraceEnabled = true;
              IsMemoryEnabled = true;
              IsLoadEnabled = true;
              break;
            // DEBUG covers debug through fatal, but not trace, comm, mem or load.
            case "DEBUG":
              IsDebugEnabled = true;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "INFO":
              IsDebugEnabled = false;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "INFORMATION":
              IsDebugEnabled = false;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "WARN":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "WARNING":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "ERROR":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "FATAL":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            // TRACE and COMM each add their own level to info through fatal, but not debug.
            case "TRACE":
              IsDebugEnabled = false;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = false;
              IsTraceEnabled = true;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "COMM":
              IsDebugEnabled = false;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = true;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            case "COMMUNICATION":
              IsDebugEnabled = false;
              IsInfoEnabled = true;
              IsWarnEnabled = true;
              IsErrorEnabled = true;
              IsFatalEnabled = true;
              IsCommEnabled = true;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = false;
              break;
            // MEM and LOAD enable only themselves.
            case "MEM":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = false;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = true;
              IsLoadEnabled = false;
              break;
            case "MEMORY":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = false;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = true;
              IsLoadEnabled = false;
              break;
            case "LOAD":
              IsDebugEnabled = false;
              IsInfoEnabled = false;
              IsWarnEnabled = false;
              IsErrorEnabled = false;
              IsFatalEnabled = false;
              IsCommEnabled = false;
              IsTraceEnabled = false;
              IsMemoryEnabled = false;
              IsLoadEnabled = true;
              break;
            default:
              break;
          }
        }
      }
      get 
      { 
        // Parts are listed from most to least severe. For example, warn, error and fatal give
        // "fatal+error+warn"; with none enabled the result is "off".
        string val = "";
        if (IsFatalEnabled)
          val = val + "+" + "fatal";
        if (IsErrorEnabled)
          val = val + "+" + "error";
        if (IsWarnEnabled)
          val = val + "+" + "warn";
        if (IsInfoEnabled)
          val = val + "+" + "info";
        if (IsDebugEnabled)
          val = val + "+" + "debug";
        if (IsTraceEnabled)
          val = val + "+" + "trace";
        if (IsCommEnabled)
          val = val + "+" + "comm";
        if (IsMemoryEnabled)
          val = val + "+" + "mem";
        if (IsLoadEnabled)
          val = val + "+" + "load";

        // Substring drops the leading '+'. Output containing a '+' round-trips through the setter.
        // A single name may not, since "info" alone is read back as info through fatal.
        if (val.Length > 0)
          return val.Substring(1);
        else
          return "off";
      }
    }

    #region Level properties.
    /// <summary>
    /// Guards the one-time start of the writer thread.
    /// </summary>
    static protected object g_instanceLock = new object();
    static protected int g_instanceCnt = 0;
    /// <summary>
    /// Set level for 'debug' messages.
    /// </summary>
    public bool IsDebugEnabled 
    { 
      // The level accessors read and write static fields, so they act on every instance at once.
      get { return m_debugLevel; } 
      set { m_debugLevel = value; } 
    }
    /// <summary>
    /// Set level for 'trace' messages.
    /// </summary>
    public bool IsTraceEnabled 
    { 
      get { return m_traceLevel; } 
      set { m_traceLevel = value; } 
    }
    /// <summary>
    /// Set level for 'comm' messages.
    /// </summary>
    public bool IsCommEnabled 
    { 
      get { return m_commLevel; } 
      set { m_commLevel = value; } 
    }
    /// <summary>
    /// Set level for 'info' messages.
    /// </summary>
    public bool IsInfoEnabled 
    { 
      get { return m_infoLevel; } 
      set { m_infoLevel = value; } 
    }
    /// <summary>
    /// Set level for 'warning' messages.
    /// </summary>
    public bool IsWarnEnabled 
    { 
      get { return m_warnLevel; } 
      set { m_warnLevel = value; } 
    }
    /// <summary>
    /// Set level for 'error' messages.
    /// </summary>
    public bool IsErrorEnabled 
    { 
      get { return m_errorLevel; } 
      set { m_errorLevel = value; } 
    }
    /// <summary>
    /// Set level for 'fatal' messages.
    /// </summary>
    public bool IsFatalEnabled 
    { 
      get { return m_fatalLevel; } 
      set { m_fatalLevel = value; } 
    }
    /// <summary>
    /// Set level for 'memory' messages.
    /// </summary>
    public bool IsMemoryEnabled 
    { 
      get { return m_memoryLevel; } 
      set { m_memoryLevel = value; } 
    }
    /// <summary>
    /// Set level for 'load' messages.
    /// </summary>
    public bool IsLoadEnabled 
    { 
      get { return m_loadLevel; } 
      set { m_loadLevel = value; } 
    }
    #endregion

    #region FastLogger members

    /// <summary>
    /// Log a messages with 'debug' tag.
    /// </summary>
    public void Debug(object message)
    {
      // The level is checked before the entry is built, so a disabled level costs only a flag
      // read.
      if (m_debugLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "DEBUG", m_instanceName);
        // Producers hold the queue lock only to enqueue. The writer takes it per entry, so slow
        // sinks do not block callers.
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'debug' tag.
    /// </summary>
    public void Debug(object message, Exception exception)
    {
      if (m_debugLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "DEBUG", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Just log exactly what's sent to the logger.
    /// </summary>
    public void Write(object message)
    {
      // Write ignores every level flag and always queues, tagged WRITE.
      LogEntry entry = new LogEntry(message, null, "WRITE", m_instanceName);
      lock (m_logQueue)
      {
        m_logQueue.Enqueue(entry);
      }
    }

    /// <summary>
    /// Just log exactly what's sent to the logger.
    /// Also, also log exception details
    /// </summary>
    public void Write(object message, Exception exception)
    {
      LogEntry entry = new LogEntry(message, exception, "WRITE", m_instanceName);
      lock (m_logQueue)
      {
        m_logQueue.Enqueue(entry);
      }
    }

    /// <summary>
    /// Log a messages with 'trace' tag.
    /// </summary>
    public void Trace(object message)
    {
      if (m_traceLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "TRACE", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'trace' tag.
    /// </summary>
    public void Trace(object message, Exception exception)
    {
      if (m_traceLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "TRACE", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'comm' tag.
    /// </summary>
    public void Comm(object message)
    {
      if (m_commLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "COMM", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'comm' tag.
    /// </summary>
    public void Comm(object message, Exception exception)
    {
      if (m_commLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "COMM", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'memory' tag.
    /// </summary>
    public void Memory(object message)
    {
      if (m_memoryLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "MEMORY", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'memory' tag.
    /// </summary>
    public void Memory(object message, Exception exception)
    {
      if (m_memoryLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "MEMORY", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'load' tag.
    /// </summary>
    public void Load(object message)
    {
      if (m_loadLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "LOAD", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'load' tag.
    /// </summary>
    public void Load(object message, Exception exception)
    {
      if (m_loadLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "LOAD", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'info' tag.
    /// </summary>
    public void Info(object message)
    {
      if (m_infoLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "INFO", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'info' tag.
    /// </summary>
    public void Info(object message, Exception exception)
    {
      if (m_infoLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "INFO", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'warn' tag.
    /// </summary>
    public void Warn(object message)
    {
      if (m_warnLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "WARN", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'warn' tag.
    /// </summary>
    public void Warn(object message, Exception exception)
    {
      if (m_warnLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "WARN", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'error' tag.
    /// </summary>
    public void Error(object message)
    {
      if (m_errorLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "ERROR", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'error' tag.
    /// </summary>
    public void Error(object message, Exception exception)
    {
      if (m_errorLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "ERROR", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'fatal' tag.
    /// </summary>
    public void Fatal(object message)
    {
      if (m_fatalLevel == true)
      {
        LogEntry entry = new LogEntry(message, null, "FATAL", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Log a messages with 'fatal' tag.
    /// </summary>
    public void Fatal(object message, Exception exception)
    {
      if (m_fatalLevel == true)
      {
        LogEntry entry = new LogEntry(message, exception, "FATAL", m_instanceName);
        lock (m_logQueue)
        {
          m_logQueue.Enqueue(entry);
        }
      }
    }

    /// <summary>
    /// Will do a rudimentary WAIT blocking the application waiting for the logger queue to be emptied out.
    /// Can be useful for debugging when one wants to be certain that all messages are out of the object.
    /// </summary>
    public static void Shutdown()
    {
      // Give an heads up to all logger clients that they should end their stuff...
      Thread.Sleep(1000);

      // Signal the writer thread to end...
      m_shutdownLogger = true;
      // Requires at least one instance to have been built; otherwise m_logWriteThread is null.
      // Setting the flag makes the writer's next pass drain the whole queue and exit, and raising
      // the priority speeds that drain. ThreadStateException means the thread already ended.
      try
      {
        m_logWriteThread.Priority = ThreadPriority.Normal;
      }
      catch (System.Threading.ThreadStateException)
      {
        // Ignore, the thread is not there anymore.
      }      
      // A second pause gives the writer time to drain before the sinks are closed. The whole
      // sequence takes at least two seconds.
      Thread.Sleep(1000);

      // Close all output loggers
      lock (m_logSinks)
      {
        // Sinks are closed under the list lock, so the writer cannot be mid-batch while they
        // close.
        foreach (LogSink l in m_logSinks)
        {
          l.Close();
        }
      }
      // Join returns once the writer has logged its termination line and broken out of its loop.
      m_logWriteThread.Join();
    }
    #endregion

    #region General Stuff Used Internal

    /// <summary>
    /// Interface for connecting Logger-commands outside itself.
    /// </summary>
    /// <param name="args">argument list</param>
    /// <param name="output">return string for any other output</param>
    internal void OnExecuteLoggerCommand(string[] args, ref string output)
    {
      // The check avoids a NullReferenceException when no handler is subscribed; output is then
      // left unchanged.
      if (ExecuteLoggerCommandEvent != null)
      {
        ExecuteLoggerCommandEvent(args, ref output);
      }
    }

    #endregion

    #region Private Stuff

    /// Define Log level
    private static bool m_debugLevel = false;
    /// <summary>
    /// All levels start off, so nothing but Write is logged until Level or a level property is set.
    /// </summary>
    private static bool m_infoLevel = false;
    private static bool m_warnLevel = false;
    private static bool m_errorLevel = false;
    private static bool m_fatalLevel = false;
    private static bool m_traceLevel = false;
    private static bool m_commLevel = false;
    private static bool m_memoryLevel = false;
    private static bool m_loadLevel = false;
    /// On shutdown() log thread is no longer production ready
    private static bool m_shutdownLogger = false;
    /// Define log sink.
    private static bool m_telnetLogging = false;
    /// <summary>
    /// These flags only record that a sink was added; they are never reset.
    /// </summary>
    private static bool m_fileLogging = false;
    private static bool m_consoleLogging = false;
    /// Log queue used as a buffer between producer and consumer.
    private static Queue<LogEntry> m_logQueue = new Queue<LogEntry>(5000);
    /// <summary>
    /// Set once by the first constructor and never cleared.
    /// </summary>
    private static Thread m_logWriteThread = null;
    /// List of all log out-put methods (ex console, file and out to sockets)
    private static List<LogSink> m_logSinks = new List<LogSink>(3);

    /// <summary>
    /// Writer Thread writes queue entries to the logger sinks.
    /// </summary>
    private void WriterThread()
    {
      // Each pass sleeps 100 ms and then writes at most 50 entries, about 500 per second. The
      // queue has no upper bound, and 5000 is only its initial capacity, so input faster than that
      // keeps it growing.
      while (true)
      {
        // Queue with priority to let the producer allocate the
        // queue and not get blocked. Let the consumer lock the file output as 
        // much as possible to optimise performance.
        Thread.Sleep(100);
        int cnt = 0;
        int queueCnt;
        LogEntry entry;
        lock(m_logQueue)
        {
          // Only entries present at this snapshot are written this pass; later ones wait for the
          // next. The count is read under the same lock the producers use to enqueue.
          queueCnt = m_logQueue.Count;
        }
        // Lock log sinks while write to files etc...
        lock (m_logSinks)
        {
          // Either, process until max queue entries is reached or if logger is about to be shutdown, process whole queue.
          while ((queueCnt > 0 && cnt < 50) || (m_shutdownLogger && queueCnt > 0))
          {
            // For example, 120 queued entries go out as 50, 50 and 20 over about 300 ms. During
            // shutdown, all 120 go in one pass.
            cnt++;
            queueCnt--;
            lock (m_logQueue)
            {
              entry = m_logQueue.Dequeue();
            }
            // Every sink receives every entry, in queue order.
            foreach (LogSink sink in m_logSinks)
            {
              sink.WriteEntry(entry);
            }
          }
          // Checked after the batch, so the queue is drained before each sink gets its termination
          // line.
          if (m_shutdownLogger)
          {
            // Log a message telling I am ending...
            foreach (LogSink sink in m_logSinks)
            {
              // Built directly, so it bypasses the level check in Info.
              sink.WriteEntry(new LogEntry("Terminate logging for " + sink.ToString() + ".", null, "INFO", "Logger"));
            }
            // Leaving the loop ends the thread, which lets the Join in Shutdown return.
            break;
          }
        }
      }
    }
    #endregion
  }
}
