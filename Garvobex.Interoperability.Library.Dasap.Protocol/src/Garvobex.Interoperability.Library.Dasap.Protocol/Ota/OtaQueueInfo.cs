using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	/// <summary>
	/// Debug and tracking information for the queue item, holding from Ota and to Ota cmid information and next sn to assign. And the actual content in the Ota Queue.
	/// </summary>
	public class OtaQueueInfo
	{
		/// <summary>
		/// Values for sid and message in ota queue.
		/// </summary>
		private ulong fromCmId, toCmId;
		private uint nextSn;
		private uint firstSn;
		private OtaQueueItem[] otaQueueItems;

		private DateTime _created;
		private DateTime _lastChanged;
		private Dictionary<string, string> _extendedProperties = new Dictionary<string, string>();

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="fromCmId">From OTA-ID.</param>
		/// <param name="toCmId">To OTA-ID.</param>
		/// <param name="nextSn">Next sequence number to use.</param>
		/// <param name="firstSn">First sequence number to use.</param>
		/// <param name="otaQueueItems">Ota Queue item holding OtaMessage.</param>
		public OtaQueueInfo(ulong fromCmId, ulong toCmId, uint nextSn, uint firstSn, OtaQueueItem[] otaQueueItems, Dictionary<string, string> extendedProperties, DateTime queueCreated, DateTime queueLastChanged)
		{
			this.fromCmId = fromCmId;
			this.toCmId = toCmId;
			this.nextSn = nextSn;
			this.firstSn = firstSn;
			// Kept by reference and may be null; ToString treats null the same as an empty array.
			this.otaQueueItems = otaQueueItems;
			_created = queueCreated;
			_lastChanged = queueLastChanged;
			// The caller's dictionary is kept by reference, so later changes to it show here; it
			// must not be null, because GetExtendedProperty reads it without a check.
			_extendedProperties = extendedProperties;
		}

		/// <summary>
		/// Constructor without extended properties; creation and change times are set to the current time.
		/// </summary>
		/// <param name="fromCmId">From OTA-ID.</param>
		/// <param name="toCmId">To OTA-ID.</param>
		/// <param name="nextSn">Next sequence number to use.</param>
		/// <param name="firstSn">First sequence number to use.</param>
		/// <param name="otaQueueItems">Ota Queue item holding OtaMessage.</param>
		public OtaQueueInfo(ulong fromCmId, ulong toCmId, uint nextSn, uint firstSn, OtaQueueItem[] otaQueueItems)
		{
			this.fromCmId = fromCmId;
			this.toCmId = toCmId;
			this.nextSn = nextSn;
			this.firstSn = firstSn;
			this.otaQueueItems = otaQueueItems;
			_created = TimeOffsetHandler.UtcNow;
			_lastChanged = TimeOffsetHandler.UtcNow;
			_extendedProperties = new Dictionary<string, string>();
		}
	
		/// <summary>
		/// Gets the value for the specified property key.
		/// </summary>
		/// <param name="key">Key for the value to get.</param>
		/// <returns>Value for the specified key or an empty string if key is not found.</returns>
		public string GetExtendedProperty(string key)
		{
			// An absent key and a key stored with an empty value both give an empty string. A null
			// key makes the dictionary throw ArgumentNullException.
			if (_extendedProperties.ContainsKey(key))
				return _extendedProperties[key];
			return string.Empty;
		}
		
		/// <summary>
		/// Gets the From Cm ID.
		/// </summary>
		public ulong FromCmId
		{
			get
			{
				return fromCmId;
			}

		}

		/// <summary>
		/// Gets the To Cm Id.
		/// </summary>
		public ulong ToCmId
		{
			get
			{
				return toCmId;
			}
		}

		/// <summary>
		/// Gets the Next Sn.
		/// </summary>
		public uint NextSn
		{
			get
			{
				return nextSn;
			}
		}

		/// <summary>
		/// Gets the first Sn.
		/// </summary>
		public uint FirstSn
		{
			get
			{
				return firstSn;
			}
		}

		/// <summary>
		/// Gets the Sn sink. I.e one step behind the firsts Sn.
		/// </summary>
		public uint SnSink
		{
			get
			{
				// In the default unchecked context a FirstSn of 0 wraps to 4294967295
				// (uint.MaxValue); otherwise, for example, FirstSn 5 gives 4.
				return firstSn - 1;
			}
		}

		/// <summary>
		/// Gets the Sn top, i.e one step behind Next Sn.
		/// </summary>
		public uint SnTop
		{
			get
			{
				// Wraps the same way: NextSn 0 gives 4294967295, NextSn 10 gives 9.
				return nextSn - 1;
			}
		}

		/// <summary>
		/// Gets the Ota Queue items of the local Queue.
		/// </summary>
		public OtaQueueItem[] OtaQueueItems
		{
			get
			{
				return otaQueueItems;
			}
		}

		/// <summary>
		/// Gets the time instance for when the queue was created. The creation time is time in UTC.
		/// </summary>
		public DateTime Created
		{
			get { return _created; }
		}

		/// <summary>
		/// Gets the time instance for when the queue was last changed.
		/// </summary>
		public DateTime LastChanged
		{
			get { return _lastChanged; }
		}

		/// <summary>
		/// Override ToString method.
		/// </summary>
		/// <returns>Returns string representation of object.</returns>
		public override string ToString()
		{
			string queueItemsString = "";
			if (OtaQueueItems != null)
			{
				for (int i = 0; i < OtaQueueItems.Length; i++)
				{
					// Each entry must be non-null, or this throws NullReferenceException.
					queueItemsString += string.Format("Index={0}: {1}\n", i, OtaQueueItems[i].ToString());
				}
			}
			// Reached both for a null array and for a zero-length one.
			if (queueItemsString == "")
				queueItemsString = "Queue empty!\n";
			return string.Format("FromCmId:ToCmId={0}:{1} NextTxSn={2}\n{3}",
				FromCmId, ToCmId, NextSn,
				queueItemsString);
		}

	}
}
