/*
 * Sends every log entry, as a UTF-8 line ending in CRLF, to all TCP clients connected at that
 * moment. Open starts a listener on ServerPort and a background thread that adds accepted clients
 * to m_clients until the listener stops. WriteEntry drops any client whose write fails. Close
 * stops the listener and closes every client. m_clients is locked wherever it is used, because the
 * accept thread and the log writers run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
  /// <summary>
  /// Write Log-entries to telnet clients connected to ServerPort.
  /// </summary>
  class TelnetSink : LogSink
  {
    #region LogSink Members

    public static LogSink GetInstance()
    {
      // Locking the type object makes concurrent first calls share one instance.
      lock (typeof(TelnetSink))
      {
        if (m_instance == null)
        {
          m_instance = new TelnetSink();
        }
      }
      return m_instance;
    }

    public int ServerPort { get; set; } = 23;

    public override string ToString()
    {
      return "Telnet Logger";
    }

    public void Open()
    {
      // A second Open while listening does nothing, and ServerPort is read only here.
      if (m_listener == null)
      {
        m_listener = new TcpListener(IPAddress.Any, ServerPort);
        m_listener.Start();
        Thread t = new Thread(AcceptClients);
        t.IsBackground = true;
        t.Name = "TelnetSink";
        t.Start(m_listener);
      }
    }

    public bool Close()
    {
      if (m_listener != null)
      {
        m_listener.Stop();
        m_listener = null;
      }
      lock (m_clients)
      {
        foreach (TcpClient c in m_clients)
        {
          c.Close();
        }
        m_clients.Clear();
      }
      return true;
    }

    public void WriteEntry(LogEntry entry)
    {
      byte[] line = Encoding.UTF8.GetBytes(entry.ToString() + "\r\n");
      lock (m_clients)
      {
        // A copy is iterated because clients whose write fails are removed from the list inside
        // the loop.
        foreach (TcpClient c in m_clients.ToArray())
        {
          try
          {
            c.GetStream().Write(line, 0, line.Length);
          }
          catch
          {
            // Client has gone.
            c.Close();
            m_clients.Remove(c);
          }
        }
      }
    }

    #endregion
    #region Private stuff

    private void AcceptClients(object listener)
    {
      try
      {
        while (true)
        {
          TcpClient client = ((TcpListener)listener).AcceptTcpClient();
          lock (m_clients)
          {
            m_clients.Add(client);
          }
        }
      }
      catch (SocketException)
      {
        // Listener stopped.
      }
      catch (ObjectDisposedException)
      {
      }
    }

    // Private members
    private TcpListener m_listener;
    private readonly List<TcpClient> m_clients = new List<TcpClient>();
    // Singleton
    private static TelnetSink m_instance;
    // Constructor
    private TelnetSink()
    {
    }

    #endregion
  }
}
