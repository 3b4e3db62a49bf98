using System;
using System.Diagnostics;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
	/// <summary>
	/// Creates new Fast Debug Listener class.
	/// </summary>
	internal class FastTraceListener : TraceListener
	{
		/// <summary>
		/// Reference to fast logger instance that is used.
		/// </summary>
		protected FastLogger m_log;

		/// <summary>
		/// Store current line.
		/// </summary>
		protected string m_currentLine = "";

		/// <summary>
		/// Guards the current line.
		/// </summary>
		private readonly object m_currentLineLock = new object();

		/// <summary>
		/// Binds listener to specified fast logger name.
		/// </summary>
		/// <param name="name"> The name of the FastLogger to which messages are sent.</param>
		public FastTraceListener(string name)
		{
			// Each listener owns its own FastLogger. Building one also starts the shared writer
			// thread if none runs yet.
			m_log = new FastLogger(name);
		}

		/// <summary>
		/// Write failure to the log.
		/// </summary>
		/// <param name="message">Message.</param>
		public override void Fail(String message)
		{
			WriteLine(string.Format("Fail {0}", message));
		}

		/// <summary>
		/// Write failure with details to the log.
		/// </summary>
		/// <param name="message">Message.</param>
		/// <param name="detailMessage">Detail message.</param>
		public override void Fail(string message, String detailMessage)
		{
			// If either part is null, the details are dropped and only the message is written.
			if (message != null && detailMessage != null)
				WriteLine(string.Format("Fail {0}. Details, \"{1}\".", message, detailMessage));
			else
				WriteLine(string.Format("Fail {0}", message));
		}

		/// <summary>
		/// Write object to the log.
		/// </summary>
		/// <param name="o">Any kind of object.</param>
		public override void Write(object o)
		{
			if (o != null)
				Write(o.ToString());
			else
				Write("\"null\"");
		}

		/// <summary>
		/// Write object and category to the log.
		/// </summary>
		/// <param name="o">Any kind of object.</param>
		/// <param name="category">Tracing/Debugging category.</param>
		public override void Write(object o, string category)
		{
			// With no category, the object overload handles null by writing the text "null".
			if ((category != null) && (o != null))
				Write(string.Format("[{0}] Oject is \"{1}\"", category, o.ToString()));
			else if (category != null)
				Write(string.Format("[{0}] Oject is \"null\"", category));
			else
				Write(o);
		}

		/// <summary>
		/// Write string and category to the log.
		/// </summary>
		/// <param name="message">Message text.</param>
		/// <param name="category">Tracing/Debugging category.</param>
		public override void Write(string message, string category)
		{
			// A null message falls through to Write(string), which ignores it.
			if (category != null && message != null)
				Write(string.Format("[{0}] ", category) + message);
			else
				Write(message);
		}

		/// <summary>
		/// Write object and new line to the log.
		/// </summary>
		/// <param name="o">Any kind of object.</param>
		public override void WriteLine(object o)
		{
			if (o != null)
				WriteLine(string.Format("Oject is \"{0}\".", o.ToString()));
			else
				WriteLine("Oject is \"null\".");
		}

		/// <summary>
		/// Write object, category and new line to the log.
		/// </summary>
		/// <param name="o">Any kind of object.</param>
		/// <param name="category">Tracing/Debugging category.</param>
		public override void WriteLine(object o, string category)
		{
			if ((category != null) && (o != null))
				WriteLine(string.Format("[{0}] Oject is \"{1}\"", category, o.ToString()));
			else if (category != null)
				WriteLine(string.Format("[{0}] Oject is \"null\"", category));
			else
				WriteLine(o);
		}

		/// <summary>
		/// Write string, category and new line to the log.
		/// </summary>
		/// <param name="message">Message text.</param>
		/// <param name="category">Tracing/Debugging category.</param>
		public override void WriteLine(string message, string category)
		{
			if (category != null && message != null)
				WriteLine(string.Format("[{0}] ", category) + message);
			else
				WriteLine(message);
		}

		/// <summary>
		/// Write string to the log.
		/// </summary>
		/// <param name="message">Message text.</param>
		public override void Write(string message)
		{
			if (message != null)
			{
				// The lock keeps concurrent writers from interleaving or losing parts of the
				// buffered line.
				lock (this.m_currentLineLock)
				{
					this.m_currentLine += message;

					// Only a trailing CR LF flushes. Text that ends in a bare LF, or has no line
					// end, stays buffered until a later write completes it. The flushed text keeps
					// its CR LF.
					if (this.m_currentLine.EndsWith("\r\n"))
					{
						WriteLine(this.m_currentLine);
						this.m_currentLine = "";
					}
				}
			}
		}

		/// <summary>
		/// Write string and new line to the log.
		/// </summary>
		/// <param name="message">Message text.</param>
		public override void WriteLine(string message)
		{
			// Routes to the trace level, so nothing appears unless the shared trace level is
			// enabled.
			if (this.m_log != null)
			{
				this.m_log.Trace(message);
			}
		}
	}

	/// <summary>
	/// Creates new Fast Debug Listener class.
	/// </summary>
	internal class FastDebugListener : FastTraceListener
	{
		/// <summary>
		/// Binds listener to specified fast logger name.
		/// </summary>
		/// <param name="name">The name of the FastLogger to which messages are sent.</param>
		public FastDebugListener(string name)
			:
			base(name)
		{
		}

		/// <summary>
		/// Write debug trace.
		/// </summary>
		/// <param name="message">Message text.</param>
		public override void WriteLine(string message)
		{
			// Every message this listener gets, whether from Trace or Debug, is logged at the
			// debug level.
			if (this.m_log != null)
			{
				this.m_log.Debug(message);
			}
		}
	}

	/// <summary>
	/// Creates new Fast Console Listener class.
	/// </summary>
	internal class FastConsoleListener : FastTraceListener
	{
		/// <summary>
		/// Binds listener to specified fast logger name.
		/// </summary>
		/// <param name="name">The name of the FastLogger to which messages are sent.</param>
		public FastConsoleListener(string name)
			:
			base(name)
		{
		}

		/// <summary>
		/// Write console info.
		/// </summary>
		/// <param name="message">Message text.</param>
		public override void WriteLine(string message)
		{
			// Logged through Write, which ignores the level flags.
			if (this.m_log != null)
			{
				this.m_log.Write(message);
			}
		}
	}

	/// <summary>
	/// Wasy for associating different Traces to Fast logger.
	/// </summary>
	public class AssoicateListeners
	{
		/// <summary>
		/// Tests the presence of the a Debugger.
		/// </summary>
		private static bool m_blAssociatedDebugger = false;

		/// <summary>
		/// Tests the presence of the a Console.
		/// </summary>
		private static bool m_blAssociatedConsole = false;

		/// <summary>
		/// Tests the presence of the a Trace object.
		/// </summary>
		private static bool m_blAssociatedTrace = false;

		/// <summary>
		/// Private, so the class is used only through its static methods.
		/// </summary>
		private AssoicateListeners()
		{
		}

		/// <summary>
		/// Adds a Debug listener that writes to the FastLogger output sink if no debugger attached.
		/// </summary>
		/// <param name="force">If true place listener regardless, otherwise only add if no debugger attached.</param>
		/// <returns>Returns true if Fast Debug Listener to FastLogger added, false if association failed.</returns>
		public static bool TieDebuggerToFastLogger(bool force)
		{
			// The non-short-circuit | evaluates both sides but gives the same result as ||. With
			// force set, the listener is added even under a debugger.
			if (!Debugger.IsAttached | force)
			{
				// The static flag lets the listener be added once per process; later calls return
				// false.
				if (!m_blAssociatedDebugger)
				{
					m_blAssociatedDebugger = true;
					Trace.Listeners.Add(new FastDebugListener("")); // Debug output goes to the same listeners as Trace
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Redirect Standard Input, Standard Output and Standard Error to FastLogger output sinks.
		/// </summary>
		/// <returns>Returns true if Fast Console Listener to FastLogger added, false if association failed.</returns>
		public static bool TieStandardStreamsToFastLogger()
		{
			if (!m_blAssociatedConsole)
			{
				m_blAssociatedConsole = true;
				new FastConsoleListener("");
			}
			throw new System.NotImplementedException("TieStandardStreamsToFastLogger is not implemented yet");
		}

		/// <summary>
		/// Redirect Debug and Trace output to FastLogger output sinks.
		/// </summary>
		/// <returns>Returns true if Trace Output to FastLogger added, false if association failed.</returns>
		public static bool TieTraceOutputToFastLogger()
		{
			// Once per process, like the debugger tie. If both are tied, each Trace message
			// reaches both listeners and is logged once at trace level and once at debug level.
			if (!m_blAssociatedTrace)
			{
				m_blAssociatedTrace = true;
				Trace.Listeners.Add(new FastTraceListener(""));
				return true;
			}
			return false;
		}
	}
}
