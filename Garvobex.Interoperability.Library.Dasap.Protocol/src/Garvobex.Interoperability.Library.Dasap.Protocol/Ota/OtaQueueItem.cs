using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	/// <summary>
	/// Represents on item in the Tx queue handling.
	/// </summary>
	public class OtaQueueItem
	{
		/// <summary>
		/// Defalt constructor.
		/// </summary>
		/// <param name="message">OtaMessageBase instance to include.</param>
		/// <param name="sequenceNumber">Sequence number of the item in the queue.</param>
		public OtaQueueItem(OtaMessageBase message, uint sequenceNumber)
		{
			this.message = message;
			this.sequenceNumber = sequenceNumber;
			// The creation time comes from TimeOffsetHandler.UtcNow rather than the system clock,
			// so every item is stamped on the same clock.
			this.createdUtcTime = TimeOffsetHandler.UtcNow;
		}

		/// <summary>
		/// Advanced construcor for partials, should not be used.
		/// </summary>
		/// <param name="message">OtaMessageBase instance to include.</param>
		/// <param name="sequenceNumber">Sequence number of the item in the queue.</param>
		/// <param name="createdUtcTime">UTC Time when Message was created. The timestamp is copied as given.</param>
		public OtaQueueItem(OtaMessageBase message, uint sequenceNumber, DateTime createdUtcTime)
		{
			this.message = message;
			this.sequenceNumber = sequenceNumber;
			// No conversion is applied, so callers must pass a UTC value or CreatedUtcTime will
			// hold whatever kind was given.
			this.createdUtcTime = createdUtcTime;
		}

		/// <summary>
		/// Holds the OTA message.
		/// </summary>
		private OtaMessageBase message;

		/// <summary>
		/// Gets the message instance related to the queueitem.
		/// </summary>
		public OtaMessageBase Message
		{
			get
			{
				return message;
			}
		}

		/// <summary>
		/// The sequence number of the message.
		/// </summary>
		private uint sequenceNumber;
		
		/// <summary>
		/// Gets or sets the sequence number on the OtaMessage.
		/// </summary>
		public uint SequenceNumber
		{
			get
			{
				return sequenceNumber;
			}
			// The sequence number can change after construction, unlike the creation time.
			set
			{
				sequenceNumber = value;
			}
		}

		/// <summary>
		/// Sets the message of the queued item.
		/// </summary>
		/// <param name="otaMessage">The OtaMessageBase to add to the queue.</param>
		public void SetMessage(OtaMessageBase otaMessage)
		{
			message = otaMessage;
		}

		/// <summary>
		/// Contains the created time for the current ota queue item.
		/// </summary>
		private DateTime createdUtcTime;

		/// <summary>
		/// Gets the creation time for this message. The creation time is time in UTC.
		/// </summary>
		public DateTime CreatedUtcTime
		{
			get
			{
				return createdUtcTime;
			}
		}

		/// <summary>
		/// Reset the message (sets it null).
		/// </summary>
		public void ResetMessage()
		{
			// After this, Message returns null until SetMessage is called.
			message = null;
		}

		/// <summary>
		/// Override ToString method.
		/// </summary>
		/// <returns>Returns string representation of object.</returns>
		public override string ToString()
		{
			// Message may be null after ResetMessage; the null renders as empty, for example
			// "SN=5, OtaMessage=''".
			return string.Format("SN={0}, OtaMessage='{1}'", SequenceNumber, Message?.ToString());
		}

	}
}
