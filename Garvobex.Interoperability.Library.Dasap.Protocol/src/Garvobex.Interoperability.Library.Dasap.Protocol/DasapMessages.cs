/*
 * Each class here is one message type with two constructors. The sending constructor passes the
 * base a length and a type code, and the base's fixed part counts as 1. For example, a message
 * with no fields passes 1. The parsing constructor lets the base read the header from a byte
 * array, then reads this class's fields, advancing the shared index so that later data can be
 * parsed from the same buffer. Serialize writes the base header and then the fields in the same
 * order the parsing constructor reads them, so the two must be changed together.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	/// <summary>
	/// Message: 'GET_SERVER_PROVIDER_RESPONSE'
	/// Functionality: Responds with what provider is available.
	/// </summary>
	public class DasapGetServerProviderResponse : DasapMessageBase
	{
		#region Fields

		private readonly string _artiqInstance = "-";
		private readonly DateTime _utcTime;
		private readonly ServiceProviderType _serviceProviderType = ServiceProviderType.Gateway;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The length is 6 plus the UTF-8 byte count of the instance string plus 1. For an instance
		/// "-" (one byte) this gives 8. Using the byte count rather than the character count keeps
		/// the length right for multi-byte characters.
		/// </summary>
		public DasapGetServerProviderResponse(ServiceProviderType serviceProviderType, string artiqInstance, DateTime utcTime)
			: base((ushort)(6 + System.Text.Encoding.UTF8.GetByteCount(artiqInstance) + 1), (DasapMessageType)MessageTypeBase.GET_SERVER_PROVIDER_RESPONSE)
		{
			_serviceProviderType = serviceProviderType;
			_artiqInstance = artiqInstance;
			_utcTime = utcTime;
		}

		/// <summary>
		/// The base constructor runs first and moves index past the header, so these reads start at
		/// the provider byte.
		/// </summary>
		public DasapGetServerProviderResponse(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
			// The read order here, which is provider byte, UTF-8 string, then time, must match the
			// write order in Serialize.
			_serviceProviderType = (ServiceProviderType)ProtocolUtils.StreamToByte(bytes, ref index);
			_artiqInstance = ProtocolUtils.StreamToUtf8String(bytes, ref index);
			_utcTime = ProtocolUtils.StreamToDateTime(bytes, ref index);
		}

		public ServiceProviderType ServiceProviderType
		{
			get
			{
				return _serviceProviderType;
			}
		}

		public string ArtiqInstance
		{
			get
			{
				return _artiqInstance;
			}
		}

		public DateTime UtcTime
		{
			get
			{
				return _utcTime;
			}
		}

		#endregion Constructors

		#region Methods

		#region Public Methods

		public override void Serialize(List<byte> byteList)
		{
			base.Serialize(byteList);

			ProtocolUtils.AddToStream(byteList, (byte)_serviceProviderType);
			ProtocolUtils.AddToStream(byteList, _artiqInstance);
			ProtocolUtils.AddToStream(byteList, _utcTime);
		}

		#endregion Public Methods

		#endregion Methods
	}

	/// <summary>
	/// Message: 'GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_REQUEST'
	/// </summary>
	public class DasapGetReceiveQueueSequenceNumberRequest : DasapMessageBase
	{
		#region Constructors

		/// <summary>
		/// No fields follow the header, so only the fixed 1 is passed and neither constructor reads
		/// or writes anything beyond the base.
		/// </summary>
		public DasapGetReceiveQueueSequenceNumberRequest()
			: base(1, (DasapMessageType)MessageTypeBase.GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_REQUEST)
		{
		}

		public DasapGetReceiveQueueSequenceNumberRequest(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
		}

		#endregion Constructors
	}

	/// <summary>
	/// Message: 'GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_RESPONSE'
	/// </summary>
	public class DasapGetReceiveQueueSequenceNumberResponse : DasapMessageBase
	{
		#region Fields

		private readonly RxQueueCmSequenceNumberType[] _rxQueueCmSequenceNumbers;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// Each entry costs 20 bytes (two 8-byte ids and a 4-byte sequence number), and 3 covers
		/// the fixed 1 plus the 2-byte entry count. Two entries give 3 + 40 = 43.
		/// </summary>
		public DasapGetReceiveQueueSequenceNumberResponse(RxQueueCmSequenceNumberType[] rxQueueCmSequenceNumbers)
			: base((ushort)(3 + rxQueueCmSequenceNumbers.Length * 20), (DasapMessageType)MessageTypeBase.GET_RECEIVE_QUEUE_SEQUENCE_NUMBER_RESPONSE)
		{
			_rxQueueCmSequenceNumbers = rxQueueCmSequenceNumbers;
		}

		public DasapGetReceiveQueueSequenceNumberResponse(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
			// The entry count is sent as a 16-bit value ahead of the entries, matching the ushort
			// cast in Serialize.
			ushort cmSequenceNumberLength = ProtocolUtils.StreamToUInt16(bytes, ref index);
			// The claimed count is checked against the bytes left before allocating, so a corrupt
			// count cannot force a large array or read past the buffer. The long cast keeps count
			// × 20 from overflowing. For example, a count of 3 needs at least 60 remaining bytes.
			if (index < 0 || (long)cmSequenceNumberLength * (sizeof(ulong) + sizeof(ulong) + sizeof(uint)) > bytes.Length - index)
				throw new ArgumentException("Sequence number count does not match the available data.", nameof(bytes));
			_rxQueueCmSequenceNumbers = new RxQueueCmSequenceNumberType[cmSequenceNumberLength];

			for (int i = 0; i < cmSequenceNumberLength; i++)
			{
				// The struct is assigned fresh, then its three fields are filled in wire order:
				// from-id, to-id, sequence number.
				_rxQueueCmSequenceNumbers[i] = new RxQueueCmSequenceNumberType();
				_rxQueueCmSequenceNumbers[i].FromCmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
				_rxQueueCmSequenceNumbers[i].ToCmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
				_rxQueueCmSequenceNumbers[i].RxQueueSequenceNumber = ProtocolUtils.StreamToUInt32(bytes, ref index);
			}
		}

		#endregion Constructors

		#region Properties

		public RxQueueCmSequenceNumberType[] RxQueueCmSequenceNumbers
		{
			get
			{
				return _rxQueueCmSequenceNumbers;
			}
		}

		#endregion Properties

		#region Methods

		#region Public Methods

		public override void Serialize(List<byte> byteList)
		{
			base.Serialize(byteList);

			// The count is truncated to ushort. It is the value the parsing constructor uses to
			// decide how many 20-byte entries to read.
			ProtocolUtils.AddToStream(byteList, (ushort)_rxQueueCmSequenceNumbers.Length);
			foreach (RxQueueCmSequenceNumberType rx in _rxQueueCmSequenceNumbers)
			{
				ProtocolUtils.AddToStream(byteList, rx.FromCmId);
				ProtocolUtils.AddToStream(byteList, rx.ToCmId);
				ProtocolUtils.AddToStream(byteList, rx.RxQueueSequenceNumber);
			}
		}

		#endregion Public Methods

		#endregion Methods
	}

	/// <summary>
	/// Message: 'PUT_OTA_MESSAGE_REQUEST'
	/// Functionality: 	When a message should be sent to a units
	/// </summary>
	public class DasapPutOtaMessageDataRequest : DasapMessageBase
	{
		#region Fields

		private readonly ulong _fromOtaCmId;
		private readonly ushort _otaMessageCount;
		private readonly byte[] _otaMessageData;
		private readonly uint _startOtaSequenceNumber;
		private readonly ulong _toOtaCmId;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The fixed part is 1 + 2 + 8 + 8 + 4 = 23 bytes, followed by the raw payload. A 10-byte
		/// payload gives 33.
		/// </summary>
		public DasapPutOtaMessageDataRequest(ushort otaMessageCount, ulong fromOtaCmId, ulong toOtaCmId, UInt32 startOtaSequenceNumber, byte[] otaMessageData)
			: base((ushort)(1 + 2 + 8 + 8 + 4 + otaMessageData.Length), (DasapMessageType)MessageTypeBase.PUT_OTA_MESSAGE_DATA_REQUEST)
		{
			_otaMessageCount = otaMessageCount;
			_fromOtaCmId = fromOtaCmId;
			_toOtaCmId = toOtaCmId;
			_startOtaSequenceNumber = startOtaSequenceNumber;
			_otaMessageData = otaMessageData;
		}

		public DasapPutOtaMessageDataRequest(byte[] bytes, ref int index)
			  : base(bytes, ref index)
		{
			_otaMessageCount = ProtocolUtils.StreamToUInt16(bytes, ref index);
			_fromOtaCmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
			_toOtaCmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
			_startOtaSequenceNumber = ProtocolUtils.StreamToUInt32(bytes, ref index);

			// The payload carries no length prefix of its own. Its size is recovered as the
			// header's length minus the 23 fixed bytes, so 33 gives 10. A length under 23 goes
			// negative and is rejected below.
			int streamLen = MessageLen - 1 - 2 - sizeof(ulong) - sizeof(ulong) - 4;
			// This rejects a negative payload size and one larger than the bytes remaining after
			// index, so the copy loop never runs off the array.
			if (streamLen < 0 || index < 0 || streamLen > bytes.Length - index)
				throw new ArgumentException("Message length does not match the available data.", nameof(bytes));
			_otaMessageData = new byte[streamLen];
			for (int i = 0; i < streamLen; i++)
			{
				// Copying also advances the shared index past the payload, leaving it at the start
				// of whatever follows.
				_otaMessageData[i] = bytes[index++];
			}
		}

		#endregion Constructors

		#region Properties

		public ushort OtaMessageCount
		{
			get
			{
				return this._otaMessageCount;
			}
		}

		public ulong FromOtaCmId
		{
			get
			{
				return this._fromOtaCmId;
			}
		}

		public ulong ToOtaCmId
		{
			get
			{
				return this._toOtaCmId;
			}
		}

		public UInt32 StartOtaSequenceNumber
		{
			get
			{
				return this._startOtaSequenceNumber;
			}
		}

		public byte[] OtaMessageData
		{
			get
			{
				return this._otaMessageData;
			}
		}

		#endregion Properties

		#region Methods

		#region Public Methods

		/// <summary>
		/// Serializes the DasapPutOtaMessageDataRequest object to the list of bytes.
		/// </summary>
		/// <param name="byteList">The list of bytes to add bytes to</param>
		public override void Serialize(List<byte> byteList)
		{
			base.Serialize(byteList);

			ProtocolUtils.AddToStream(byteList, _otaMessageCount);
			ProtocolUtils.AddToStream(byteList, _fromOtaCmId);
			ProtocolUtils.AddToStream(byteList, _toOtaCmId);
			ProtocolUtils.AddToStream(byteList, _startOtaSequenceNumber);
			// Payload bytes are appended with no length marker, so the length passed to the base
			// when the message was built is the only thing a reader has to find where the payload
			// ends.
			foreach (byte b in _otaMessageData)
			{
				ProtocolUtils.AddToStream(byteList, b);
			}
		}

		#endregion Public Methods

		#endregion Methods
	}

	/// <summary>
	/// Message: 'PUT_OTA_MESSAGE_RESPONSE'
	/// Functionality: 	Response to the from unit
	/// </summary>
	public class DasapPutOtaMessageDataResponse : DasapMessageBase
	{
		#region Constructors

		/// <summary>
		/// This is the reply to a put request and carries only the header.
		/// </summary>
		public DasapPutOtaMessageDataResponse()
			: base(1, (DasapMessageType)MessageTypeBase.PUT_OTA_MESSAGE_DATA_RESPONSE)
		{
		}

		public DasapPutOtaMessageDataResponse(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
		}

		#endregion Constructors
	}

	/// <summary>
	/// Message: 'OCCUPIED_RESPONSE'
	/// </summary>
	public class DasapOccupiedResponse : DasapMessageBase
	{
		#region Constructors

		/// <summary>
		/// This message has no body, so its whole meaning is its type code.
		/// </summary>
		public DasapOccupiedResponse()
			: base(1, (DasapMessageType)MessageTypeBase.OCCUPIED_RESPONSE)
		{
		}

		public DasapOccupiedResponse(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
		}

		#endregion Constructors
	}

	/// <summary>
	/// Message: 'GET_CM_ID_REQUEST'
	/// Functionality: Request for the CM identification
	/// </summary>
	public class DasapGetCmIdRequest : DasapMessageBase
	{
		#region Fields

		private readonly string _machineSerialNumber;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The length is 1 plus the serial's character count plus 1, so a 6-character serial gives
		/// 8.
		/// </summary>
		public DasapGetCmIdRequest(string machineSerialNumber)
			: base((ushort)(1 + machineSerialNumber.Length + 1), (DasapMessageType)MessageTypeBase.GET_CM_ID_REQUEST)
		{
			_machineSerialNumber = machineSerialNumber;
		}

		public DasapGetCmIdRequest(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
			// The serial is read as a UTF-8 string, matching the string overload of AddToStream
			// used in Serialize.
			_machineSerialNumber = ProtocolUtils.StreamToUtf8String(bytes, ref index);
		}

		#endregion Constructors

		#region Properties

		public string MachineSerialNumber
		{
			get
			{
				return _machineSerialNumber;
			}
		}

		#endregion Properties

		#region Methods

		#region Public Methods

		public override void Serialize(List<byte> byteList)
		{
			base.Serialize(byteList);

			ProtocolUtils.AddToStream(byteList, _machineSerialNumber);
		}

		#endregion Public Methods

		#endregion Methods
	}

	/// <summary>
	/// Message: 'GET_CM_ID_RESPONSE'
	/// Functionality: Response to the CM identification request
	/// </summary>
	public class DasapGetCmIdResponse : DasapMessageBase
	{
		#region Fields

		private readonly ulong _cmId;

		#endregion Fields

		#region Constructors

		/// <summary>
		/// The 9 is the fixed 1 plus the 8-byte id that Serialize appends.
		/// </summary>
		public DasapGetCmIdResponse(ulong cmId)
			: base(9, (DasapMessageType)MessageTypeBase.GET_CM_ID_RESPONSE)
		{
			_cmId = cmId;
		}

		public DasapGetCmIdResponse(byte[] bytes, ref int index)
			: base(bytes, ref index)
		{
			_cmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
		}

		#endregion Constructors

		#region Properties

		public ulong CmId
		{
			get
			{
				return _cmId;
			}
		}

		#endregion Properties

		#region Methods

		#region Public Methods

		public override void Serialize(List<byte> byteList)
		{
			base.Serialize(byteList);

			ProtocolUtils.AddToStream(byteList, _cmId);
		}

		#endregion Public Methods

		#endregion Methods
	}
}
