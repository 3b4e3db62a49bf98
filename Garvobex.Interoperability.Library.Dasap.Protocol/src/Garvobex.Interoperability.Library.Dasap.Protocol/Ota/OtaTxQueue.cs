using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	/// <summary>
	/// Transmission queue for Ota-messages.
	/// </summary>
	public class OtaTxQueue
	{
		/// <summary>
		/// Keeps track of the latest sent or acked message sequence number.
		/// </summary>
		private Sn _snSink;

		/// <summary>
		/// Delegate type for queue changed events.
		/// </summary>
		public delegate void QueueChanged(object sender, EventArgs args);

		/// <summary>
		/// Default constructor.
		/// </summary>
		public OtaTxQueue()
		{
			// Top starts equal to the sink, so the first number accepted is sink + 1, which is 1
			// here.
			_snSink = new Sn(0);
			_topOtaTxOtaMessageSn = _snSink;
			DateTime now = TimeOffsetHandler.UtcNow;
			QueueCreationTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second); // Remove millisecs
			LastChangedByOriginator = QueueCreationTime;
			SetHasChanged();
			// Casting the difference to int orders keys by wrap distance, so 0xFFFFFFFF sorts
			// before 0 because (int)(0xFFFFFFFF - 0) = -1. The order holds only while all keys lie
			// within half the range of each other.
			_otaMessageList = new SortedList<uint, OtaQueueItem>(Comparer<uint>.Create((a, b) => ((int)(a - b)).CompareTo(0))); // sequence numbers wrap around
		}

		/// <summary>
		/// Advanced constructor. Consumers creating a new session shall use this constructor to initialize Queue tracking. If the queue CreateTime is in
		/// the past (order from the past) on a future request, a new Queue shall be created on the instance.
		/// </summary>
		/// <param name="queueCreateTime">The time the queue initally was created. (Time at instance of the queue creation in UTC.)</param>
		/// <param name="snSink">The initial value of the sink where any remote Ack or Nack should not be evaluated from any value below.</param>
		public OtaTxQueue(DateTime queueCreateTime, uint snSink)
		{
			_snSink = new Sn(snSink);
			_topOtaTxOtaMessageSn = _snSink;
			QueueCreationTime = queueCreateTime;
			LastChangedByOriginator = QueueCreationTime;
			SetHasChanged();
			_otaMessageList = new SortedList<uint, OtaQueueItem>(Comparer<uint>.Create((a, b) => ((int)(a - b)).CompareTo(0))); // sequence numbers wrap around
		}

		/// <summary>
		/// Gets the next Ota message sequence number to use.
		/// </summary>
		public uint NextOtaMessageSn
		{
			get
			{
				return (_topOtaTxOtaMessageSn + 1).Value;
			}
		}

		/// <summary>
		/// Gets the first This Tx message sequence number.
		/// </summary>
		public uint FirstOtaMessageSn
		{
			get
			{
				return _snSink.Value + 1;
			}
		}

		/// <summary>
		/// Gets/Sets the current Tx Sn sink value, i.e the latest acked message. If the specified value is lower than the
		/// previous, the sink shall not be updated.
		/// </summary>
		public uint SnSink
		{
			get
			{
				return _snSink.Value;
			}
			set
			{
				// Avoid lowering sink
				if (!_snSink.Initated || value > _snSink)
				{
					_snSink = new Sn(value);
				}
			}
		}
		
		/// <summary>
		/// Gets the time instance for when the queue was created. The creation time is time in UTC.
		/// </summary>
		public DateTime QueueCreationTime { get; private set; }

		/// <summary>
		/// Set that the changes took place (sets the LastChanged to DateTime.Now) to know when something has been changed.
		/// </summary>
		private void SetHasChanged()
		{
			DateTime now = TimeOffsetHandler.UtcNow;
			LastChanged = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second); // Remove millisecs
		}

		/// <summary>
		/// Backstore for last changed by originator time property.
		/// </summary>
		private DateTime _lastChangedByOriginator;

		/// <summary>
		/// Gets the time instance for when the queue was last changed by an originator.
		/// </summary>
		public DateTime LastChangedByOriginator
		{
			get
			{
				return _lastChangedByOriginator;
			}
			set
			{
				// Avoid lowering
				if (value > _lastChangedByOriginator)
				{
					_lastChangedByOriginator = value;
				}
			}
		}

		/// <summary>
		/// Gets the time instance for when the queue last had any changes.
		/// </summary>
		public DateTime LastChanged { get; private set; }
		
		private readonly Dictionary<string, string> _extendedProperties = new Dictionary<string, string>();

		public Dictionary<string, string> ExtendedProperties
		{
			get { return _extendedProperties; }
		}

		/// <summary>
		/// Retrieves the number of messages currently in queue.
		/// </summary>
		public int QueueItemsCount
		{
			get { return _otaMessageList.Count; }
		}
		
		/// <summary>
		/// Occurs when the OtaTxQueue changes in any way, i.e ExtendedProperties changed or messages are queued.
		/// </summary>
		public event QueueChanged OnQueueChanged;

		/// <summary>
		/// Report that the queue has been changed.
		/// </summary>
		private void ReportQueueChanged()
		{
			SetHasChanged();
			if (OnQueueChanged != null)
				OnQueueChanged(this, new EventArgs());
		}

		/// <summary>
		/// Add or update the extended properties. If value does not equal previous, the OnQueueChanged shall be raised.
		/// </summary>
		/// <param name="key">Key used for the property.</param>
		/// <param name="value">Value for the associated key.</param>
		public void AddExtendedProperty(string key, string value)
		{
			if (!_extendedProperties.ContainsKey(key))
			{
				_extendedProperties.Add(key, value);
				ReportQueueChanged();
			}
			else
			{
				// String != compares contents, so storing the same value again raises no event.
				if (_extendedProperties[key] != value)
				{
					_extendedProperties[key] = value;
					ReportQueueChanged();
				}
			}
		}

		/// <summary>
		/// Gets the value for the specified property key.
		/// </summary>
		/// <param name="key">Key for the value to get.</param>
		/// <returns>Value for the specified key or an empty string if key is not found.</returns>
		public string GetExtendedProperty(string key)
		{
			if (_extendedProperties.ContainsKey(key))
				return _extendedProperties[key];
			return string.Empty;
		}

		/// <summary>
		/// This queue holds which Ota-sequence number should next get assigned to the newest queued Ota-message.
		/// </summary>
		private Sn _topOtaTxOtaMessageSn;

		public SortedList<uint, OtaQueueItem> _otaMessageList;

		/// <summary>
		/// Method that is used for internal insertion in the Ota Tx queue.
		/// </summary>
		/// <param name="otaQueueItemToAdd"></param>
		/// <returns>True is message was added, false if not.</returns>
		private bool InsertOtaQueueItem(OtaQueueItem otaQueueItemToAdd)
		{
			// Check if trying to overflow queue...
			if (_otaMessageList.Count == int.MaxValue)
			{
				ApplicationLog.WriteError("Overflow Error! The message list has reached its maximum capacity. First message in list will be deleted to make from for new message.");
				DequeueMessage();
			}

			Boolean messageQueued = false;
			if (!_otaMessageList.ContainsKey(otaQueueItemToAdd.SequenceNumber))
			{
				// Only the exact next number is accepted, which keeps the keys consecutive. With
				// top 5, only 6 goes in; gaps and repeats return false and raise no event.
				if (otaQueueItemToAdd.SequenceNumber == NextOtaMessageSn)
				{
					_otaMessageList.Add(otaQueueItemToAdd.SequenceNumber, otaQueueItemToAdd);
					messageQueued = true;
					// The key equals top + 1 here, so this moves top forward by one.
					if (otaQueueItemToAdd.SequenceNumber > _topOtaTxOtaMessageSn)
					{
						_topOtaTxOtaMessageSn = new Sn(otaQueueItemToAdd.SequenceNumber);
					}
					ReportQueueChanged();
				}
			}

			return messageQueued;
		}

		/// <summary>
		/// Gets the next tx sequence number.
		/// </summary>
		/// <returns>next Sn</returns>
		public uint GetNextTxOtaMessageSn()
		{
			return NextOtaMessageSn;
		}

		/// <summary>
		/// Gets the Ota message data sequence number sink for when OtaMessage registered to an specific Ota Service Remote Service Id.
		/// </summary>
		/// <returns>SnSink</returns>
		public uint GetTxOtaMessageSnSink()
		{
			// Side effect: raises the sink to one below the oldest queued number. The setter never
			// lowers it.
			if (_otaMessageList.Count > 0)
			{
				uint sequenceNumberSent = _otaMessageList.Values[0].SequenceNumber;
				SnSink = sequenceNumberSent - 1;
			}
			return SnSink;
		}

		/// <summary>
		/// Enqueues a new message and assigns a new sequence number to it. The created Ota Queue item is returned.
		/// </summary>
		/// <param name="message">Message to be queued.</param>
		/// <returns>Created OtaQueueItem.</returns>
		public OtaQueueItem EnqueueMessage(OtaMessageBase message)
		{
			// The number is taken from NextOtaMessageSn, so it satisfies the next-number rule in
			// InsertOtaQueueItem.
			uint seqNumber = NextOtaMessageSn;
			OtaQueueItem otaQueueItem = new OtaQueueItem(message, seqNumber);
			InsertOtaQueueItem(otaQueueItem);
			return otaQueueItem;
		}

		/// <summary>
		/// Enqueues a remote message using ANOTHER sid/sn from the remote origin. I.e remote messages are numbered locally
		/// when received and therefore often require tracking of a remote Service and Local Service tx Service Ids together with Ota Sequence Numbers.
		/// </summary>
		/// <param name="message">Ota Message.</param>
		/// <param name="otaMessageSn">Sid/Sn source Sequence number if the message.</param>
		/// <returns>True is message was added, false if it was not added, i.e duplicate messages or origin sid/sn mismatch. </returns>
		public bool EnqueueMessage(OtaMessageBase message, uint otaMessageSn)
		{
			OtaQueueItem otaQueueItem = new OtaQueueItem(message, otaMessageSn);
			return InsertOtaQueueItem(otaQueueItem);
		}

		/// <summary>
		/// Enqueues a new message using an other Time as createdTime.
		/// </summary>
		/// <param name="message">Message to be queued.</param>
		/// <param name="otaMessageSn">Sequence number to use.</param>
		/// <param name="createdUtcTime">Not local time, rather OtaHost time or Ota Time with other origin.</param>
		/// <returns>Created OtaQueueItem, or null if it was not queued (duplicate or not the next sequence number).</returns>
		public OtaQueueItem EnqueueMessage(OtaMessageBase message, uint otaMessageSn, DateTime createdUtcTime)
		{
			OtaQueueItem otaQueueItem = new OtaQueueItem(message, otaMessageSn, createdUtcTime);
			return InsertOtaQueueItem(otaQueueItem) ? otaQueueItem : null;
		}
		
		/// <summary>
		/// Removes the first enqueued message in the list. If the queue is empty, no message will be dequeued and null shall be returned.
		/// </summary>
		/// <returns>Dequeued message or null if queue is empty.</returns>
		public OtaQueueItem DequeueMessage()
		{
			OtaQueueItem retval = null;
			if (_otaMessageList.Count > 0)
			{
				// The call before removal aligns sink and top with the current contents; the call
				// after moves the sink to one below the new oldest item. On an empty queue neither
				// changes, so sink and top keep their last values.
				UpdateEndpointKeys();
				retval = _otaMessageList.Values[0];
				_otaMessageList.RemoveAt(0);
				ReportQueueChanged();
			}
			UpdateEndpointKeys(); // Not really important unless the queue for some reason is not updated after a add/remove, to make sure its never 0..
			return retval;
		}

		/// <summary>
		/// Updates the endpoint tx/rx of Data Identifiers, lowest acccording to out queue and highest according to dequeue (peek last message) on queue.
		/// </summary>
		private void UpdateEndpointKeys()
		{
			if (_otaMessageList.Count > 0)
			{
				{
					// Wraps for key 0, giving 0xFFFFFFFF. It goes through the setter, so the sink
					// is only ever raised here.
					SnSink = _otaMessageList.Values[0].SequenceNumber - 1;
				}
				{
					_topOtaTxOtaMessageSn = new Sn(_otaMessageList.Values[_otaMessageList.Count - 1].SequenceNumber);
				}
			}
		}

		/// <summary>
		/// Gets a snapshot of the OtaQueueItems in this queue.
		/// </summary>
		/// <returns>Array of OtaQueueItems.</returns>
		public OtaQueueItem[] GetQueueItems()
		{
			OtaQueueItem[] queueItems = new OtaQueueItem[_otaMessageList.Count];
			IList<OtaQueueItem> queueItemsEnum = _otaMessageList.Values;
			for (int i = 0; i < queueItems.Length; i++)
				queueItems[i] = queueItemsEnum[i];
			return queueItems;
		}
		
		/// <summary>
		/// Gets current valid index of message with message ota sn onwards. If the ota massage exactly is present in the queue, it shall be the value being given. If not, the messages
		/// following are evaluated. Note, that parameter fromSn in fact should be the last acked from backend side.
		/// </summary>
		/// <param name="fromTxSn">Current Sn value to search for.</param>
		/// <returns>Index of message to be used froward.</returns>
		private int GetIndexOfSn(Sn fromTxSn)
		{			
			int returnIndex = -1;			
			if (_otaMessageList.Count > 0)
			{
				UpdateEndpointKeys();
				// Check if we are hitting before current index outside
				if (SnSink >= fromTxSn)
				{
					fromTxSn = _snSink + 1;
				}
				returnIndex = _otaMessageList.IndexOfKey(fromTxSn.Value);

				if (returnIndex == -1)
				{
					// Scans in list order for the first key that is numerically at least fromTxSn,
					// using plain uint comparison. The index stays -1 if none is found.
					foreach (KeyValuePair<uint, OtaQueueItem> kvp in _otaMessageList)
					{
						if (kvp.Key >= fromTxSn.Value)
						{
							returnIndex = _otaMessageList.IndexOfKey(kvp.Key);
							break;
						}
					}
				}
			}
			return returnIndex;
		}

		/// <summary>
		/// Gets the number of messages left from the specfied Ota Sequence number to Top.
		/// </summary>
		/// <param name="fromTxSn">Ota Sequence number to count from.</param>
		/// <returns>Number of remaining messages.</returns>
		public int GetNumberOfMessagesLeft(Sn fromTxSn)
		{
			int index = GetIndexOfSn(fromTxSn);
			if (index == -1)
				return 0;
			// Counts from the found index to the end, e.g. 10 items and index 3 give 7.
			return _otaMessageList.Count - index;
		}

		/// <summary>
		/// Gets the current amount of messages in the queue as ushort.
		/// </summary>
		public ushort QueueItemsCountShort
		{
			get
			{
				// Clamps at 65535 so Convert.ToUInt16 cannot throw.
				if (_otaMessageList.Count <= ushort.MaxValue)
					return System.Convert.ToUInt16(_otaMessageList.Count);
				return ushort.MaxValue;
			}
		}

		/// <summary>
		/// Gets messages to send. Starting with specified Sn sink, not including the sink. Meaning that the tx Sn window must be calculated externally.
		/// </summary>
		/// <param name="txSnSink">The sequence number of the last mesasge acked.</param>
		/// <param name="txSnTop">Last Sn value to use.</param>
		/// <param name="maxNumberOfMessages">Number of messages wanted.</param>
		/// <param name="messages">Returns an array of messages not including the txSnSink.</param>
		/// <param name="startTxSn">Start Sn for for first message in returned array.</param>
		/// <returns>True if some messages were found, false if we retrieved no messages.</returns>
		public bool GetOtaMessagesToSend(Sn txSnSink, Sn txSnTop, int maxNumberOfMessages, out OtaQueueItem[] messages, out uint startTxSn)
		{
			startTxSn = txSnSink.Value;
			messages = null;

			if (_otaMessageList.Count > 0)
			{
				bool first = true;
				// Walks consecutive numbers from sink + 1, at most maxNumberOfMessages steps,
				// skipping numbers not present. It stops after txSnTop. Example: sink 4, top 6,
				// items 5..9 give 5 and 6, with startTxSn 5. If nothing is found, startTxSn stays
				// at the sink.
				Sn tmpSn = new Sn(txSnSink);
				tmpSn++;
				Queue<OtaQueueItem> selectedItems = new Queue<OtaQueueItem>();
				for (int i = 0; i < maxNumberOfMessages; i++)
				{
					if (_otaMessageList.ContainsKey(tmpSn.Value))
					{
						if (first)
						{
							startTxSn = tmpSn.Value;
							first = false;
						}
						selectedItems.Enqueue(_otaMessageList[tmpSn.Value]);
					}
					// Sn equality needs both sides initialised; a default txSnTop never matches,
					// so the loop then runs the full maxNumberOfMessages steps.
					if (tmpSn == txSnTop)
						break;
					tmpSn++;
				}
				messages = selectedItems.ToArray();
				return messages.Length > 0;
			}
			return false;
		}

		/// <summary>
		/// Raises the Queue sink for the current instance to give snSink value.
		/// </summary>
		/// <param name="upToSequenceNumber">Sn value to raise Tx queues sink down to.</param>
		/// <returns>Returns the number of messages removed from queue with related data.</returns>
		public int RaiseSink(uint upToSequenceNumber)
		{			
			Sn LastAcknowledgedSn = new Sn(upToSequenceNumber);

			int messagesRemovedFromQueue = 0;

			Sn SnPlusOneSink = _snSink + 1;
			// Trims only when the ack is at or after sink + 1 in wrap order; older or repeated
			// acks remove nothing.
			if (_otaMessageList.Count > 0 && SnPlusOneSink <= LastAcknowledgedSn)
			{				
				messagesRemovedFromQueue = _otaMessageList.Count;
				// An ack that is not a key clears the whole list.
				int removalIndex = _otaMessageList.IndexOfKey(LastAcknowledgedSn.Value);

				if (removalIndex == -1)
				{
					_otaMessageList.Clear();
				}
				else
				{
					int moveIndex = removalIndex + 1;
					OtaQueueItem[] itemArray = new OtaQueueItem[_otaMessageList.Count - moveIndex];

					for (int idx = 0; idx < itemArray.Length; idx++)
						itemArray[idx] = _otaMessageList[LastAcknowledgedSn.Value + 1 + (uint)idx];

					_otaMessageList.Clear();

					for (int idx = 0; idx < itemArray.Length; idx++)
						_otaMessageList.Add(itemArray[idx].SequenceNumber, itemArray[idx]);
				}
				// Count before minus count after. With items 5..9 and ack 7, items 8 and 9 are
				// kept and 3 is returned.
				messagesRemovedFromQueue -= _otaMessageList.Count;
			}

			if (_snSink < LastAcknowledgedSn)
			{
				SnSink = upToSequenceNumber;
				// Realigns the sink to one below the oldest remaining item when the queue is not
				// empty.
				GetTxOtaMessageSnSink();
				ReportQueueChanged();
			}

			// Important to not break Top (this isn't thread safe, and other threads may be trying to enqueue data to the queue but unable
			// to because of sink must not be higher than top.
			if (_topOtaTxOtaMessageSn < _snSink)
			{
				_topOtaTxOtaMessageSn = _snSink;
			}
			return messagesRemovedFromQueue;
		}

		/// <summary>
		/// Resets the message of every item in the queue.
		/// </summary>
		public void ResetAllMessages()
		{
			// Raises no OnQueueChanged and leaves LastChanged as it was; SetMessage behaves the
			// same way.
			foreach (KeyValuePair<uint, OtaQueueItem> item in _otaMessageList)
			{
				item.Value.ResetMessage();
			}
		}

		/// <summary>
		/// Resets the message for an item in the queue by a given sequence number key.
		/// </summary>
		/// <param name="sequenceNumber">Sequence Number to reset.</param>
		/// <param name="otaMessage">OtaMessageBase message fetched from external source.</param>
		public void SetMessage(uint sequenceNumber, OtaMessageBase otaMessage)
		{
			if (_otaMessageList.ContainsKey(sequenceNumber))
			{
				_otaMessageList[sequenceNumber].SetMessage(otaMessage);
			}
		}

		/// <summary>
		/// Gets a message instance by given sequence number
		/// </summary>
		/// <param name="sequenceNumber">Sequence Number to get the message for.</param>
		/// <returns>OtaMessageBase (null if key not found).</returns>
		public OtaMessageBase GetMessage(uint sequenceNumber)
		{
			if (_otaMessageList.ContainsKey(sequenceNumber))
			{
				return _otaMessageList[sequenceNumber].Message;
			}
			return null;
		}

		/// <summary>
		/// Renumbers all enqueued items to the specified starting number whilst keeping original order.
		/// </summary>
		/// <remarks>Method not supported any more since enqueing is now restricted for single messages.</remarks>
		/// <param name="startingNumber">Sequence number to use.</param>
		[Obsolete("This method shall no longer be used", true)]
		public void Renumber(uint startingNumber)
		{
			for (int i = 0; i < _otaMessageList.Count; i++)
			{
				_otaMessageList.Values[i].SequenceNumber = (uint)i + startingNumber;
			}
		}

	}
}
