/*
 * Receive queue built on the transmit queue, handing out stored items one at a time from the front
 * of the inherited message list.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	public class OtaRxQueue : OtaTxQueue
	{
		public OtaRxQueue() : base()
		{

		}

		public OtaRxQueue(DateTime queueCreateTime, uint snSink) : base(queueCreateTime, snSink)
		{

		}

		public OtaQueueItem DequeueOtaMessage()
		{
			OtaQueueItem otaMessage = null;

			if (this._otaMessageList.Count > 0)
			{
				otaMessage = this._otaMessageList.Values[0];
				this._otaMessageList.RemoveAt(0);
			}

			// Advances on every call, even when the list is empty and null is returned.
			SnSink++;
			return otaMessage;
		}
	}
}
