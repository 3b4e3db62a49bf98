using System;
using System.Net;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using NLog;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	#region PipeInfo

	/// <summary>
	/// Pipeinfo describes the pipe between two communication managers
	/// </summary>
	public class PipeInfo
	{
		#region Constants

		/// <summary>
		/// A CM id of 1 marks the gateway end of a pipe; IsFromGateway, UnitCMID and GwOrFromCMID
		/// all compare FromCMID with it.
		/// </summary>
		public const ulong GWCmid = 1;

		#endregion Constants

		#region Fields

		private Ota.Sn _sessionSessionInitialSnSink;

		#endregion Fields

		#region Constructors

		public PipeInfo()
		{
			SessionSessionSnTop = default(Ota.Sn);
			SessionCounterpartSnTop = default(Ota.Sn);
			SessionSessionInitialSnSink = default(Ota.Sn);
			SessionSessionCurrentSnSink = default(Ota.Sn);
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Timestamp when this pipe was created.
		/// </summary>
		public DateTime Created { get; set; }

		/// <summary>
		/// Communication manager id for the local unit
		/// </summary>
		public ulong FromCMID { get; set; }

		/// <summary>
		/// The UTC when the pipe was last changed by the originator of the pipe ie "LastChanged"
		/// </summary>
		public DateTime LastChangedByOriginator { get; set; }

		/// <summary>
		/// Timestamp for when the pipe was last updated.
		/// </summary>
		public DateTime LastChanged { get; set; }

		public string MachineName { get; set; }
		public string MachineSerial { get; set; }

		/// <summary>
		/// The total number of messages left in the queue
		/// </summary>
		/// <remarks>
		/// Reflects the messages in the unit ready for transmittal. This shall always be equal to or less than the messages in the 
		/// queue we are synchronizing to as we only count the messages told to us by CmSynchronizationStart or <see cref="OtaSynchronizationUpdate"/>.
		/// </remarks>
		public ushort MessageCount { get; set; }

		/// <summary>
		/// If true the pipe has been accepted and running.
		/// </summary>
		public bool Accepted { get; set; }

		/// <summary>
		/// Last session's first sequence number.
		/// </summary>
		public uint SnSink { get; set; }

		/// <summary>
		/// Communication manager id for the remote unit
		/// </summary>
		public ulong ToCMID { get; set; }

		/// <summary>
		/// Setting the initial sink also resets the current sink to the same value, so assigning it
		/// restarts session progress, and IsComplete and the left count are recomputed from the new
		/// start.
		/// </summary>
		public Ota.Sn SessionSessionInitialSnSink
		{
			get { return _sessionSessionInitialSnSink; }
			set
			{
				_sessionSessionInitialSnSink = value;
				SessionSessionCurrentSnSink = _sessionSessionInitialSnSink;
			}
		}
		public Ota.Sn SessionSessionCurrentSnSink { get; set; }

		public Ota.Sn SessionSessionSnTop { get; set; }
		public Ota.Sn SessionCounterpartSnTop { get; set; }
		public uint SessionOurExpectedSnTop { get; set; }
		public uint SessionOurActualSnTop { get; set; }

		public int SessionMessagesTransferedCount { get { return SessionTotalMessagesToTransferCount - SessionMessagesLeftToTransferCount; } }
		public int SessionTotalMessagesToTransferCount
		{
			get
			{
				// The result is capped at ushort.MaxValue, which keeps it well within range for
				// Convert.ToInt32.
				var result = SessionSessionSnTop - SessionSessionInitialSnSink;

				if (result.Value > ushort.MaxValue)
					return ushort.MaxValue;

				return Convert.ToInt32(result.Value);
			}
		}
		public int SessionMessagesLeftToTransferCount
		{
			get
			{
				var result = SessionSessionSnTop - SessionSessionCurrentSnSink;
				if (result.Value > ushort.MaxValue)
					return ushort.MaxValue;

				return Convert.ToInt32(result.Value);
			}
		}

		public ushort ByteLength
		{
			get
			{
				// String lengths are counted in characters. Serial "AB123456" (8) and name "PUMP1"
				// (5) give 28 + 8 + 1 + 5 + 1 + 2 = 45. Throws NullReferenceException if either
				// string is null, and OverflowException above 65535.
				return Convert.ToUInt16(28 + MachineSerial.Length + 1 + MachineName.Length + 1 + 2);
			}
		}

		/// <summary>
		/// True if all messages are transmitted
		/// </summary>
		public bool IsComplete { get { return SessionSessionSnTop == SessionSessionCurrentSnSink; } }

		/// <summary>
		/// True if this class is handling a pipe connected to the gateway
		/// </summary>
		public bool IsFromGateway { get { return FromCMID == GWCmid; } }
		/// <summary>
		/// Unit-Id of the unit
		/// <para>If the local unit is the Gatway then it's the recieving part of the pipe else it's the sending part of the pipe</para>
		/// </summary>
		/// <returns>The id of the unit (/CM)</returns>
		public ulong UnitCMID { get { return FromCMID == GWCmid ? ToCMID : FromCMID; } }

		/// <summary>
		/// Gateway-Id if the unit is a pipe-endpoint, else unit-id if the local unit is the pipe-endpoint
		/// <para>If the local unit is the gateway then it's the sending part of the pipe else it's the receiving part of the pipe</para>
		/// </summary>
		/// <returns>The id of the unit's partner (if the unit is the gateway), else the id of the gateway</returns>
		public ulong GwOrFromCMID { get { return FromCMID == GWCmid ? FromCMID : ToCMID; } }

		#endregion Properties

		#region Methods

		#region Public Methods

		/// <summary>
		/// If the SN is lower in the new PipeInfo's memory, then we must change the left MessageCount and set the SnSink to the lower value.
		/// </summary>
		/// <param name="snSink"></param>
		public void UpdateSnSink(uint snSink)
		{
			// SnSink only moves forward: nothing changes unless snSink is ahead of the current
			// SnSink by the Sn comparison. MessageCount shrinks by the distance advanced, since
			// those messages now lie behind the new sink.
			var newSN = new Ota.Sn(snSink);
			var oldSN = new Ota.Sn(SnSink);
			if (oldSN < newSN)
			{
				var messagesSame = Ota.Sn.Diff(newSN, oldSN);
				var newMessageCount = Convert.ToInt32(MessageCount - (int)messagesSame);
				// Clamping keeps Convert.ToUInt16 from throwing: a count of 3 advanced by 5
				// becomes 0.
				if (newMessageCount < 0)
					newMessageCount = 0;
				else if (newMessageCount > ushort.MaxValue)
					newMessageCount = ushort.MaxValue;
				MessageCount = Convert.ToUInt16(newMessageCount);
				SnSink = newSN.Value;
			}
		}
		public override string ToString()
		{
			double lastChanged;
			try
			{
				// ToFileTimeUtc throws ArgumentOutOfRangeException for dates before year 1601, and
				// the Year < 1601 checks below guard the other timestamps the same way. Dividing
				// its 100-ns ticks by 10,000,000 gives seconds.
				lastChanged = LastChanged.ToFileTimeUtc() / 10000000.0;
			}
			catch (ArgumentOutOfRangeException)
			{
				lastChanged = 0;
			}
			string allText = "";

			allText += "\n\t\t\t{";

			allText += $"'ToCMID':{ToCMID}, 'FromCMID':{FromCMID}, 'SnSink':{SnSink}, " +
						$"'MessageCount':{MessageCount}, 'LastChangedByOriginator':{(LastChangedByOriginator.Year < 1601 ? 0 : LastChangedByOriginator.ToFileTimeUtc() / 10000000.0)}, " +
						$"'Created':{(Created.Year < 1601 ? 0 : Created.ToFileTimeUtc() / 10000000.0)}, 'LastChangedLocal':{lastChanged}, " +
						$"'MachineName':'{MachineName}', 'Serial':'{MachineSerial}'," +
						"";

			if (SessionCounterpartSnTop.Initated)
			{
				allText += $"\n\t\t\t\t'Session':\n" +
							$"\t\t\t\t{{'top':{SessionCounterpartSnTop.Value}, 'sending':{SessionIsSending}, " +
							$"'receiving':{SessionIsReceiving}, 'left':{SessionMessagesLeftToTransferCount}}}";
			}
			allText += "}";

			return allText;
		}

		#endregion Public Methods

		#endregion Methods

		/// <summary>
		/// A pipe is sending while our session top is past the counterpart's top, and receiving
		/// while the two tops are equal. Both turn false once the current sink reaches the session
		/// top.
		/// </summary>
		public bool SessionIsSending { get { return SessionSessionSnTop > SessionCounterpartSnTop && !IsComplete; } }
		public bool SessionIsReceiving { get { return SessionSessionSnTop == SessionCounterpartSnTop && !IsComplete; } }

		/// <summary>
		/// Diff the received PInfo with the local queue
		/// </summary>
		/// <returns>The pipe holding the session sequence numbers</returns>
		public static PipeInfo Diff(PipeInfo localQueue, PipeInfo receivedPipeInfo)
		{
			// Both arguments are modified. With a local queue, that same object is updated and
			// returned; otherwise receivedPipeInfo itself is returned. receivedPipeInfo must not
			// be null in either branch.
			if (localQueue != null)
			{
				PipeInfo returnValue = localQueue;
				// Each side is advanced to the other's SnSink, so both start from the later of the
				// two. If they still differ, the error is only logged and the diff continues from
				// the local SnSink.
				returnValue.UpdateSnSink(receivedPipeInfo.SnSink);
				receivedPipeInfo.UpdateSnSink(localQueue.SnSink);
				if (receivedPipeInfo.SnSink != returnValue.SnSink)
					ApplicationLog.WriteError("synchronization failed! Could not match the starting points of receivedPipeInfo and local queues");

				// The smaller MessageCount, taken after the advances above, is the shared part and
				// is skipped; the difference forms the session. Local 10 and received 14 give
				// localMessageCount 10 and sessionMessageCount 4. Equal counts give 0 and 0, so
				// the session starts and ends at SnSink.
				ushort localMessageCount, sessionMessageCount = 0;
				if (receivedPipeInfo.MessageCount > localQueue.MessageCount)
				{
					localMessageCount = localQueue.MessageCount;
					sessionMessageCount = Convert.ToUInt16(receivedPipeInfo.MessageCount - localMessageCount);
				}
				else if (receivedPipeInfo.MessageCount == localQueue.MessageCount)
					localMessageCount = 0;
				else
				{
					localMessageCount = receivedPipeInfo.MessageCount;
					sessionMessageCount = Convert.ToUInt16(localQueue.MessageCount - localMessageCount);
				}

				Ota.Sn sessionStartSn, sessionEndSn, counterpartTopSn;

				sessionStartSn = new Ota.Sn(returnValue.SnSink);
				sessionStartSn += localMessageCount;
				sessionEndSn = new Ota.Sn(sessionStartSn);
				sessionEndSn += sessionMessageCount;
				counterpartTopSn = new Ota.Sn(receivedPipeInfo.SnSink);
				counterpartTopSn += receivedPipeInfo.MessageCount;

				// The initial sink is set first; its setter resets the current sink, so the fresh
				// session starts with nothing transferred.
				returnValue.SessionSessionInitialSnSink = sessionStartSn;
				returnValue.SessionCounterpartSnTop = counterpartTopSn;
				returnValue.SessionSessionSnTop = sessionEndSn;

				return returnValue;
			}

			// Without a local queue the whole received range is the session: the initial sink is
			// at SnSink, and both tops are set to SnSink advanced by MessageCount.
			PipeInfo rbuilt = receivedPipeInfo;
			Ota.Sn topSn = new Ota.Sn(receivedPipeInfo.SnSink);
			topSn += receivedPipeInfo.MessageCount;
			rbuilt.SessionSessionInitialSnSink = new Ota.Sn(receivedPipeInfo.SnSink);
			rbuilt.SessionCounterpartSnTop = topSn;
			rbuilt.SessionSessionSnTop = topSn;

			return rbuilt;
		}
	}

	/// <summary>
	/// Struct sent by the gateway to units, describes with how many messages each unit is behind.
	/// </summary>
	public struct RxQueueCmSequenceNumberType
	{
		#region Fields

		/// <summary>
		/// Each entry takes 20 bytes on the wire (8 + 8 + 4), the size the sequence number response
		/// uses in its length and its bounds check.
		/// </summary>
		public ulong FromCmId;
		public ulong ToCmId;
		public uint RxQueueSequenceNumber;

		#endregion Fields

		#region Constructors

		public RxQueueCmSequenceNumberType(ulong fromCmId, ulong toCmId, uint rxQueueSequenceNumber)
		{
			FromCmId = fromCmId;
			ToCmId = toCmId;
			RxQueueSequenceNumber = rxQueueSequenceNumber;
		}

		#endregion Constructors
	}

	public class DasapUdp
	{
		#region Fields

		/// <summary>
		/// listeningPort is initialized from broadcastPort when the type is initialized, so both
		/// start at 4080. Setting BroadcastPort later does not change listeningPort.
		/// </summary>
		private static int broadcastPort = 4080;
		private static int listeningPort = broadcastPort;

		#endregion Fields

		#region Properties

		/// <summary>
		/// DEPRECATED: The port the Client should listen to
		/// <para>Preferably set to the same value as BroadcastPort</para>
		/// <para>Default: 4080</para>
		/// </summary>
		[Obsolete("This shall no longer be used.", false)]
		public static int BroadcastPort
		{
			get { return broadcastPort; }
			set
			{
				broadcastPort = value;
			}
		}

		/// <summary>
		/// DEPRECATED: The port the Server should listen for broadcasts on
		/// <para>Default: 4080</para>
		/// </summary>
		[Obsolete("This shall no longer be used", true)]
		public static int ListeningPort
		{
			// The Obsolete attribute has error set to true, so any use of ListeningPort fails to
			// compile.
			get { return listeningPort; }
			set
			{
				listeningPort = value;
			}
		}

		#endregion Properties
	}

	/// <summary>
	/// The info for the unit that is connected to our unit.
	/// </summary>
	public class DasapUnitInfo
	{
		#region Fields

		public ServiceProviderType ServiceProvider;
		public string ArtiqInstance;
		public DateTime UtcTime;
		public ulong ServerCmId;
		public int NumberOfCommunicationErrors;
		public DateTime LastSynchronizationCompleteUtcTime;
		public DateTime LastSynchronizationStartedUtcTime;
		public bool ForceSynchronization;
		public string MachineName;
		public string MachineSerial;

		/// <summary>
		/// Both endpoints share this one timestamp. Setting either refreshes both, and an expired
		/// read of either clears it, so both then return null until one is set again.
		/// </summary>
		private DateTime _networkUpdated = DateTime.MinValue; // Default value to set when network properties are outdated
		private IPEndPoint _unitEndPoint;
		private IPEndPoint _localIpEndPoint;

		#endregion Fields

		#region Properties

		/// <summary>
		/// An IPEndPoint for the DasapUnitInfo object. Returns null if not updated within 10 minutes.
		/// </summary>
		public IPEndPoint UnitEndPoint
		{
			get
			{
				// The getter has a side effect: at 10 minutes or more since the last set, it
				// resets _networkUpdated to MinValue and returns null.
				if ((_networkUpdated != DateTime.MinValue))
				{
					if (TimeOffsetHandler.UtcNow.Subtract(_networkUpdated).TotalMinutes < (10D))
						return _unitEndPoint;
				}
				_networkUpdated = DateTime.MinValue;
				return null;
			}
			set
			{
				_unitEndPoint = value;
				_networkUpdated = TimeOffsetHandler.UtcNow;
			}
		}

		/// <summary>
		/// An IPEndPoint representing an ip-address of our own unit used when communicating with the partner unit. Returns null if not updated within 10 minutes.
		/// </summary>
		public IPEndPoint LocalIpEndPoint
		{
			get
			{
				if ((_networkUpdated != DateTime.MinValue))
				{
					if (TimeOffsetHandler.UtcNow.Subtract(_networkUpdated).TotalMinutes < (10D))
						return _localIpEndPoint;
				}
				_networkUpdated = DateTime.MinValue;
				return null;
			}
			set
			{
				_localIpEndPoint = value;
				_networkUpdated = TimeOffsetHandler.UtcNow;
			}
		}

		#endregion Properties
	}

	public class DasapServerPresentationInfo
	{
		public ServiceProviderType ServiceProvider;
		public int NumberOfMachinesConnected;

		public DasapServerPresentationInfo()
		{
			ServiceProvider = ServiceProviderType.Machine;
			NumberOfMachinesConnected = 0;
		}
	}

	#endregion PipeInfo
}
