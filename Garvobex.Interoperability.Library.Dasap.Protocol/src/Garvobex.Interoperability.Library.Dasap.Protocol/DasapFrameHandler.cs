/*
 * Packs outgoing data into numbered multi-part frames and reassembles received parts into Dasap or
 * OTA messages. On the send side, AddDataBlockToSend and AddMessageToSend queue raw bytes,
 * CreateFramesFromDataBlocks joins every queued block under one new sequence number, and
 * PeekNextFrameToSend and GetNextFrameToSend hand the resulting frames out in order. On the
 * receive side, AddReceivedFrame parses the bytes and drops frames recently delivered from the
 * same originator. It stores each part under an originator and sequence number key.
 * GetReceivedDasapOrOtaMessage then decodes the first complete set, records its sequence number in
 * the duplicate sink and removes the set.
 */
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;


namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class DasapFrameHandler
    {

        /// <summary>
        /// Starts at 1, but GetNewTxFrameSequenceNumber increments before returning, so the first
        /// number issued is 2.
        /// </summary>
        uint _txFrameSequenceNumber = 1;

        /// <summary>
        /// Stamped as the originator on every frame this handler creates.
        /// </summary>
        ulong _originatorCmId;

        /// <summary>
        /// Holds byte arrays waiting to be framed; the non-generic queue means callers must enqueue
        /// only byte arrays, since CreateFramesFromDataBlocks casts each item back.
        /// </summary>
        Queue _txDataBlockQueue;
        /// <summary>
        /// Holds MessageBasedFrame objects ready to send, in creation order.
        /// </summary>
        Queue _txFrameQueue;

        //private key is in format <OriginatorCMId>:<FrameSequenceNumber>
        private Dictionary<string, RxFrameQueueItem> _rxFrameHash;

        /// <summary>
        /// Numbers run from 2 up to uint.MaxValue - 2 and then wrap back to 1. For example, a
        /// counter at 4294967293 yields 1, and the call after that yields 2.
        /// </summary>
        private uint GetNewTxFrameSequenceNumber()
        {
            if (_txFrameSequenceNumber >= uint.MaxValue - 2)
            {
                _txFrameSequenceNumber = 1;
            }
            else
            {
                _txFrameSequenceNumber++;
            }

            return _txFrameSequenceNumber;
        }

        /// <summary>
        /// Age in minutes during which a delivered sequence number blocks repeats from the same
        /// originator, and after which a sink entry may be purged.
        /// </summary>
        readonly int frameBlockMinutes = 1;

        /// <summary>
        /// Counts sink updates so that stale entries are purged only on every 5000th delivery
        /// rather than on each one.
        /// </summary>
        int _updateCounter = 0;
        /// <summary>
        /// Maps originator id to the last delivered sequence number and the time it was recorded,
        /// using TimeOffsetHandler.UtcNow.
        /// </summary>
        Dictionary<ulong, KeyValuePair<uint, DateTime>> _rxFrameSequenceNumberSink = new Dictionary<ulong, KeyValuePair<uint, DateTime>>();

        /// <summary>
        /// Sink ages are computed against TimeOffsetHandler.UtcNow, so a clock shift would distort
        /// them. Clearing lifts all duplicate blocking until new messages are delivered.
        /// </summary>
        public void SystemTimeChanged()
        {
            _rxFrameSequenceNumberSink.Clear();
        }

        /// <summary>
        /// Overwrites the originator's entry with whatever number is passed, even one lower than
        /// before. Every 5000th call it also drops entries older than frameBlockMinutes.
        /// </summary>
        void UpdateRxSink(ulong cmid, uint sequneceNumber)
        {
            _rxFrameSequenceNumberSink[cmid] = new KeyValuePair<uint, DateTime>(sequneceNumber, TimeOffsetHandler.UtcNow);

            _updateCounter++;

            if (_updateCounter == 5000)
            {
                _updateCounter = 0;

                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                Queue<ulong> deleteQueue = new Queue<ulong>();

                foreach (var pair in _rxFrameSequenceNumberSink)
                {
                    if ((TimeOffsetHandler.UtcNow.Subtract(pair.Value.Value).TotalMinutes) > frameBlockMinutes)
                    {
                        deleteQueue.Enqueue(pair.Key);
                    }
                }

                foreach (ulong item in deleteQueue)
                {
                    _rxFrameSequenceNumberSink.Remove(item);
                }
                
            }
            
        }

        /// <summary>
        /// Returns true only when the originator has an entry younger than frameBlockMinutes and
        /// the incoming number compares less than or equal to the stored one through Sn. An unknown
        /// originator or an expired entry always passes.
        /// </summary>
        bool FrameAllreadyReceived(ulong cmid, uint sequenceNumber)
        {
          if (_rxFrameSequenceNumberSink.ContainsKey(cmid))
            {
                if(TimeOffsetHandler.UtcNow.Subtract(_rxFrameSequenceNumberSink[cmid].Value).TotalMinutes < frameBlockMinutes)
                {
                    if (sequenceNumber <= new Sn(_rxFrameSequenceNumberSink[cmid].Key))
                    {
                        return true;
                    }
                }

            }

            return false;
        }


        /// <summary>
        /// Starts with empty send queues and no partial receive sets; the duplicate sink is created
        /// with the field.
        /// </summary>
        public DasapFrameHandler(ulong originatorId)
        {
            _originatorCmId = originatorId;
            _txDataBlockQueue = new Queue();
            _txFrameQueue = new Queue();
            _rxFrameHash = new Dictionary<string, RxFrameQueueItem>();

        }
       
        public ulong OriginatorCmId
        {
            get { return _originatorCmId; }
            set { _originatorCmId = value; }
        }

       
        /// <summary>
        /// The block is not framed until CreateFramesFromDataBlocks runs.
        /// </summary>
        public void AddDataBlockToSend(byte [] dataBlock)
        {
            _txDataBlockQueue.Enqueue(dataBlock);
        }

        public void AddMessageToSend(DasapMessageBase msg)
        {
            // Serialized immediately, so later changes to msg do not affect what is sent.
            byte[] dataBlock = DasapMessageFormatter.Serialize(msg);
            _txDataBlockQueue.Enqueue(dataBlock);
        }

        /// <summary>
        /// Drains every queued block, concatenates them in queue order and frames the whole payload
        /// under a single sequence number. Returns false, consuming no sequence number, when
        /// nothing was queued or every queued block was empty.
        /// </summary>
        public bool CreateFramesFromDataBlocks()
        {
            bool anyFrames = false;

            List<byte> dataBlockList = new List<byte>(1024);
            while (_txDataBlockQueue.Count > 0)
            {
                
                byte[] dataBlock = (byte[])_txDataBlockQueue.Dequeue();
                dataBlockList.AddRange(dataBlock);
            }

            if(dataBlockList.Count > 0)
            {
                byte [] allDataBlocks = dataBlockList.ToArray();

                MessageBasedFrame[] frames = MessageBasedFrameFatory.CreateFrames(GetNewTxFrameSequenceNumber(), FrameDataTypeType.Dasap, _originatorCmId, CarrierType.Udp, allDataBlocks);

                foreach (MessageBasedFrame frame in frames)
                {
                    _txFrameQueue.Enqueue(frame);
                }

                anyFrames = true;

            }

            return anyFrames;
        }

       

        /// <summary>
        /// Returns null when nothing is queued and leaves the frame in the queue, so a failed send
        /// can be retried.
        /// </summary>
        public MessageBasedFrame PeekNextFrameToSend()
        {
            MessageBasedFrame nextFrameToSend = null;

            if(_txFrameQueue.Count > 0)
            {
                nextFrameToSend = (MessageBasedFrame)_txFrameQueue.Peek();
            }

            return nextFrameToSend;
        }

        /// <summary>
        /// Removes the frame it returns; returns null when the queue is empty.
        /// </summary>
        public MessageBasedFrame GetNextFrameToSend()
        {
            MessageBasedFrame nextFrameToSend = null;

            if (_txFrameQueue.Count > 0)
            {
                nextFrameToSend = (MessageBasedFrame)_txFrameQueue.Dequeue();
            }

            return nextFrameToSend;
        }


        /// <summary>
        /// Discards incomplete part sets only; the duplicate sink is left untouched.
        /// </summary>
        public void ClearAllReceivedFrames()
        {
            _rxFrameHash.Clear();
        }

        /// <summary>
        /// Holds the parts of one frame sequence, indexed by PartIndex, with the array size taken
        /// from the PartCount of the first part received for the key.
        /// </summary>
        class RxFrameQueueItem
        {
            public MessageBasedFrame [] Frames;
            public IPEndPoint RxNic;
            public IPEndPoint IPEndPoint;

           
            public RxFrameQueueItem(int partCount, IPEndPoint ipEndPoint)
            {
                this.Frames = new MessageBasedFrame[partCount];
                IPEndPoint = ipEndPoint;
            }
        }

        /// <summary>
        /// Returns true when the bytes parse and the part is stored. It returns false for
        /// unparsable bytes, for recently delivered sequence numbers and for part indexes beyond
        /// the set size. A repeated part overwrites its slot.
        /// </summary>
        public bool AddReceivedFrame(byte [] frameBytes, int frameBytesLength, IPEndPoint rxNic, IPEndPoint ipEndPoint)
        {
            bool frameParsed = MessageBasedFrameFatory.Deserialize(frameBytes, frameBytesLength, out MessageBasedFrame rxFrame);

            if(frameParsed)
            {
                if (FrameAllreadyReceived(rxFrame.originatorCmId, rxFrame.SequenceNumber))
                    return false;


                string key = GetRxFrameKey(rxFrame);

                RxFrameQueueItem rxFrameQueItem;

                if (_rxFrameHash.ContainsKey(key))
                {
                    rxFrameQueItem = _rxFrameHash[key];
                }
                else
                {
                    // Later parts cannot resize the set; a larger PartCount on them is ignored.
                    rxFrameQueItem = new RxFrameQueueItem(rxFrame.PartCount, ipEndPoint);
                    _rxFrameHash.Add(key, rxFrameQueItem);
                }

                // If this rejected the first part of a key, the empty set just added stays in
                // _rxFrameHash until cleared.
                if (rxFrame.PartIndex >= rxFrameQueItem.Frames.Length)
                    return false;

                rxFrameQueItem.Frames[rxFrame.PartIndex] = rxFrame;
                // Both endpoints are overwritten by every part, so they reflect the most recently
                // received part.
                rxFrameQueItem.RxNic = rxNic;
                rxFrameQueItem.IPEndPoint = ipEndPoint;
            }

            return frameParsed;
        }

        /// <summary>
        /// Turns a key such as "12345:67" into "'3039':'43'". A key without exactly one colon gives
        /// "-", and non-numeric parts make Convert.ToUInt64 throw.
        /// </summary>
        public static string KeyToHexCmIdString(string key)
        {
            string[] _splitArray = key.Split(':');
            if (_splitArray.Length == 2)
            {
                var originatorCMId = Convert.ToUInt64(_splitArray[0]);
                var sn = Convert.ToUInt64(_splitArray[1]);

                return string.Format("'{0:X}':'{1:X}'", originatorCMId, sn);
            }
            else
            {
                return "-";
            }
        }

        /// <summary>
        /// Returns the first complete part set that decodes, with metadata from its part 0. When
        /// extraction fails, the set is removed without a message or sink update. When decoding
        /// fails, the set is removed and its number still recorded, and scanning continues.
        /// </summary>
        public bool GetReceivedDasapOrOtaMessage(out uint frameSn, out DasapMessageBase dasapMessage, out OtaMessageBase[] otaMessages, out IPEndPoint rxNic, out IPEndPoint ipEndPoint, out ulong cmId)
        {
            bool messageFound = false;

            frameSn = 0;
            dasapMessage = null;
            otaMessages = null;
            rxNic = null;
            ipEndPoint = null;
            cmId = 0;

            Dictionary<string, RxFrameQueueItem>.Enumerator iter = _rxFrameHash.GetEnumerator();
            while (iter.MoveNext())
            {
                KeyValuePair<string, RxFrameQueueItem> pair = iter.Current;

                var key = pair.Key;
                RxFrameQueueItem item = pair.Value;

                bool allPartOfFrameFound = true;
                for (int i = 0; i < item.Frames.Length; i++)
                {
                    if (item.Frames[i] == null)
                    {
                        allPartOfFrameFound = false;
                        break;
                    }
                }

                if (allPartOfFrameFound)
                {
                    // The message type is chosen from part 0 alone.
                    if (MessageBasedFrameFatory.ExtractMessageDataFromFrames(item.Frames, out byte[] dasapMessageData))
                    {
                        MessageBasedFrame frame = item.Frames[0];
                        rxNic = item.RxNic;
                        ipEndPoint = item.IPEndPoint;
                        cmId = frame.originatorCmId;
                        frameSn = frame.SequenceNumber;

                        if (frame.FrameDataType == FrameDataTypeType.Dasap)
                        {
                            try
                            {
                                DasapMessageFormatter.Deserialize(dasapMessageData, out dasapMessage);

                                if (dasapMessage == null)
                                {
                                    ApplicationLog.WriteError(string.Format("Did not succeed to decode dasap massages from frame! Frame info: OrigId={0}, FrameSn={1}, PartIndex={2}, PartCount={3}", cmId, frameSn, frame.PartIndex, frame.PartCount));
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.WriteError("Failed to deserialize Dasap message from stream! " + ex.Message);
                                dasapMessage = null;
                            }
                        }
                        else if (frame.FrameDataType == FrameDataTypeType.Ota)
                        {
                            try
                            {
                                OtaMessageFormatter.Deserialize(dasapMessageData, out otaMessages);

                                if (otaMessages == null)
                                {
                                    ApplicationLog.WriteError(string.Format("Did not succeed to decode OTA massage from frame! Frame info: OrigId={0}, FrameSn={1}, PartIndex={2}, PartCount={3}", cmId, frameSn, frame.PartIndex, frame.PartCount));
                                }
                            }
                            catch (Exception ex)
                            {
                                ApplicationLog.WriteError("Failed to deserialize OTA message from stream! " + ex.Message);
                                dasapMessage = null;
                            }
                        }
                        else
                        {
                            ApplicationLog.WriteError(string.Format("Frame error!, Received frame was neither OTA or DASAP. Unable to decode"));
                        }

                        // Recorded even when decoding failed, so a retransmission of the same
                        // sequence within frameBlockMinutes is dropped.
                        UpdateRxSink(frame.originatorCmId, frame.SequenceNumber);

                        messageFound = dasapMessage != null || otaMessages != null;
                    }

                    _rxFrameHash.Remove(key);

                    // Removing invalidated the enumerator, so scanning restarts from the
                    // beginning; incomplete sets are simply checked again.
                    iter = _rxFrameHash.GetEnumerator();

                    if (messageFound)
                        break;

                }
            }

            return messageFound;

        }

        /// <summary>
        /// Produces the "&lt;originatorCmId&gt;:&lt;SequenceNumber&gt;" format that
        /// KeyToHexCmIdString parses.
        /// </summary>
        static string GetRxFrameKey(MessageBasedFrame frame)
        {
            return string.Format("{0}:{1}", frame.originatorCmId, frame.SequenceNumber);
        }

        /// <summary>
        /// Frames are returned to the caller instead of queued. An empty serialization yields an
        /// empty array without consuming a sequence number.
        /// </summary>
        public MessageBasedFrame[] CreateStandaloneMessageFrames(DasapMessageBase message)
        {
            byte[] dataBlock = DasapMessageFormatter.Serialize(message);

            if (dataBlock.Length > 0)
            {
                return MessageBasedFrameFatory.CreateFrames(GetNewTxFrameSequenceNumber(), FrameDataTypeType.Dasap, _originatorCmId, CarrierType.Udp, dataBlock);
            }
            else
            {
                return new MessageBasedFrame[0];
            }
        }

        /// <summary>
        /// Same as CreateStandaloneMessageFrames, but serialized by OtaMessageFormatter and marked
        /// with the Ota data type, which selects OTA decoding on the receiving side.
        /// </summary>
        public MessageBasedFrame[] CreateOTAMessageFrames(OtaMessageBase[] message)
        {
            byte[] dataBlock = OtaMessageFormatter.Serialize(message);

            if (dataBlock.Length > 0)
            {
                return MessageBasedFrameFatory.CreateFrames(GetNewTxFrameSequenceNumber(), FrameDataTypeType.Ota, _originatorCmId, CarrierType.Udp, dataBlock);
            }
            else
            {
                return new MessageBasedFrame[0];
            }
        }
    }
}
