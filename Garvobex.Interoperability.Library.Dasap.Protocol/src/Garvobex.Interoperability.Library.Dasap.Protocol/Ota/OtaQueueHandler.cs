/*
 * Keeps the outgoing (Tx) and incoming (Rx) OTA message queues for one device, each keyed by a
 * "from:to:creationSeconds" string built by GetKey and split again by KeyToValues. Messages made
 * here or forwarded from other devices go into Tx queues, and those queues are trimmed when the
 * far end reports its received sequence number through CleanupTxQueue or the metadata updates.
 * Messages addressed to this device land in Rx queues, and DequeueOtaRxQueueMessage hands them out
 * one at a time, copying the Rx sink back into the Tx queue of the same key. Each dictionary is
 * guarded by locking on itself; the only nesting is Rx then Tx, inside DequeueOtaRxQueueMessage.
 * Changing CmId rekeys every queue that carries the old id, so later lookups keep working.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public class OtaQueueHandler : IOtaTransmitHandler, IOtaReceiveHandler, IReportCmIdAssigned, IOtaTxQueueChange
    {
        #region Fields
        /// <summary>
        /// This device's own id, compared with the from and to parts of keys to decide whether a
        /// pipe starts here, ends here or is only passing through; change it through the CmId
        /// property so queue keys are moved with it.
        /// </summary>
        ulong cmId;
        /// <summary>
        /// Updated from the LastChanged of whichever subscribed Tx queue raised OnQueueChanged most
        /// recently.
        /// </summary>
        DateTime _lastQueueChangedTime = TimeOffsetHandler.UtcNow;

        /// <summary>
        /// Tx queues keyed "from:to:creationSeconds", covering pipes that start here as well as
        /// pipes being forwarded; every read or write of the dictionary happens under
        /// lock(txQueueHash).
        /// </summary>
        readonly Dictionary<string, OtaTxQueue> txQueueHash = new Dictionary<string, OtaTxQueue>();
        /// <summary>
        /// Remembers, per server and pipe, how far messages have been sent; only the obsolete fetch
        /// overload reads it, and Reset replaces it.
        /// </summary>
        OtaTxSessionHandler txSessionHandler;
        /// <summary>
        /// Rx queues with the same key format, created only for pipes whose to part equalled this
        /// device's id at the time; guarded by lock(rxQueueHash).
        /// </summary>
        readonly Dictionary<string, OtaRxQueue> rxQueueHash = new Dictionary<string, OtaRxQueue>();

        /// <summary>
        /// Upper bound passed to GetOtaMessagesToSend by the non-obsolete fetch overload.
        /// </summary>
        readonly int _maximumNumberOfOtaMessagesInEachPutRequest;

        #endregion

        #region Events

        /// <summary>
        /// Raised outside the lock with the queue, its key and the new item after a successful
        /// enqueue through either AddOtaMessageToTxQueue overload.
        /// </summary>
        public event OtaTxQueueAfterEnqueueHandler AfterEnqueue;
        public event OtaTxQueueAfterDequeueHandler AfterDequeue;

        public event OnOtaTxQueueEnqueueDequeueEvent OnOtaTxQueueEnqueue;
        /// <summary>
        /// Raised by CleanupTxQueue only when at least one item was removed.
        /// </summary>
        public event OnOtaTxQueueEnqueueDequeueEvent OnOtaTxQueueDequeue;

        /// <summary>
        /// Raised by ReportLostContactWithServer after the session data for that server has been
        /// cleared.
        /// </summary>
        public event OnDasapServerChange OnLostDasapServer;
        public event OnDasapServerChange OnGotDasapServer;

        #endregion

        #region Utility functions

        /// <summary>
        /// Truncates the creation time to whole seconds since the Windows file-time epoch, because
        /// file time and TimeSpan ticks are both 100 ns units. Example: a file time of
        /// 132,000,000,005,000,000 divides to 13,200,000,000, so the half second is dropped and
        /// times within the same second give the same key.
        /// </summary>
        public static string GetKey(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime)
        {
            var creationTimeSeconds = (ulong)creationTime.ToFileTimeUtc() / TimeSpan.TicksPerSecond;
            return GetKey(fromOtaCmId, toOtaCmId, creationTimeSeconds);
        }

        /// <summary>
        /// Builds the three-part key, e.g. from 5, to 9 and 13200000000 become "5:9:13200000000".
        /// </summary>
        public static string GetKey(ulong fromOtaCmId, ulong toOtaCmId, ulong creationTime)
        {
            return $"{fromOtaCmId}:{toOtaCmId}:{creationTime}";
        }

        /// <summary>
        /// Two-part "from:to" form with no time; ResetOtherTxQueueMessages uses it as a key prefix.
        /// </summary>
        public static string GetKey(ulong fromOtaCmId, ulong toOtaCmId)
        {
            return $"{fromOtaCmId}:{toOtaCmId}";
        }

        /// <summary>
        /// Reverses GetKey: splits on ':' and turns the third part back into a whole-second UTC
        /// DateTime. A key with fewer than three parts throws IndexOutOfRangeException and a
        /// non-numeric part throws FormatException, so callers use this both to read a key and to
        /// check its shape.
        /// </summary>
        public static void KeyToValues(string key, out ulong fromCmId, out ulong toCmId, out DateTime creationTime)
        {
            var values = key.Split(":".ToCharArray());
            fromCmId = Convert.ToUInt64(values[0]);
            toCmId = Convert.ToUInt64(values[1]);
            var creationTimeSeconds = Convert.ToUInt64(values[2]);
            var creationTime100Ns = creationTimeSeconds * TimeSpan.TicksPerSecond;
            creationTime = DateTime.FromFileTimeUtc((long)creationTime100Ns);
        }

        /// <summary>
        /// Parses only the first (from) part and ignores the rest, so it also accepts a two-part
        /// key.
        /// </summary>
        public static void KeyToValues(string key, out ulong fromCmId)
        {
            var values = key.Split(":".ToCharArray());
            fromCmId = Convert.ToUInt64(values[0]);
        }

        #endregion

        #region Private Properties
        /// <summary>
        /// Read at each use, so log names follow the current cmId, including the new id during
        /// SetNewCmId.
        /// </summary>
        private string DasapServerLoggerName => $"DasapServerCmId={cmId}";
        private string DasapClientLoggerName => $"DasapClientCmId={cmId}";
        #endregion

        #region Public Constructors

        /// <summary>
        /// Reset runs here so the constructor and later resets go through the same initialization.
        /// </summary>
        public OtaQueueHandler(ulong cmId, int maximumNumberOfOtaMessagesInEachPutRequest)
        {
            this.cmId = cmId;
            _maximumNumberOfOtaMessagesInEachPutRequest = maximumNumberOfOtaMessagesInEachPutRequest;
            Reset();
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Reset the queue handler to a clean state. 
        /// </summary>
        public void Reset()
        {
            //Release event handlers first
            lock (txQueueHash)
            {
                // Unsubscribing before Clear stops discarded queues, which may still be referenced
                // elsewhere, from moving LastQueueChangedTime.
                foreach (var item in txQueueHash)
                {
                    item.Value.OnQueueChanged -= Tx_OnQueueChanged;
                }
                //Then reinitialize the object state; the dictionaries stay the objects that are locked.
                txQueueHash.Clear();
            }
            // A fresh session handler drops every sent-up-to position, so the obsolete fetch
            // overload no longer has any recorded progress.
            txSessionHandler = new OtaTxSessionHandler();
            lock (rxQueueHash)
            {
                rxQueueHash.Clear();
            }
        }

        /// <summary>
        /// Reset all Tx Queues except those that the self-cm-id is the fromCmId
        /// and except those that exists in fromCmId:toCmId
        /// </summary>
        /// <param name="fromCmId">Keep fromCmId</param>
        /// <param name="toCmId">Keep toCmId</param>
        public void ResetOtherTxQueueMessages(ulong fromCmId, ulong toCmId)
        {
            // Prefix "self:" matches every pipe that starts at this device; queues matching it, or
            // the given from:to prefix, are kept and all others are reset.
            string skipMyKey = $"{CmId}:";
            string skipKey = GetKey(fromCmId, toCmId);

            // The LINQ query is deferred, so it is only evaluated by the foreach below, which runs
            // inside the lock.
            var queueItems = from x in txQueueHash
                             where
                               !x.Key.StartsWith(skipMyKey)
                               && !x.Key.StartsWith(skipKey)
                             select x;

            lock (txQueueHash)
            {
                foreach (KeyValuePair<string, OtaTxQueue> x in queueItems)
                {
                    x.Value.ResetAllMessages();
                }
            }
        }

        /// <summary>
        /// Does nothing when no queue has exactly this key, so a creation time in a different
        /// second misses the queue.
        /// </summary>
        public void ResetTxQueueMessages(ulong fromCmId, ulong toCmId, DateTime creationTime)
        {
            string keyName = GetKey(fromCmId, toCmId, creationTime);
            lock (txQueueHash)
            {
                if (txQueueHash.ContainsKey(keyName))
                    txQueueHash[keyName].ResetAllMessages();
            }
        }

        /// <summary>
        /// Uses the dictionary indexer, so a missing key throws KeyNotFoundException rather than
        /// creating a queue.
        /// </summary>
        public void SetMessage(ulong fromCmId, ulong toCmId, DateTime creationTime, uint sequenceNumber, OtaMessageBase otaMessage)
        {
            string keyName = GetKey(fromCmId, toCmId, creationTime);
            lock (txQueueHash)
            {
                txQueueHash[keyName].SetMessage(sequenceNumber, otaMessage);
            }
        }

        /// <summary>
        /// Like SetMessage, throws KeyNotFoundException when no queue has this key.
        /// </summary>
        public OtaMessageBase GetMessage(ulong fromCmId, ulong toCmId, DateTime creationTime, uint sequenceNumber)
        {
            string keyName = GetKey(fromCmId, toCmId, creationTime);
            lock (txQueueHash)
            {
                return txQueueHash[keyName].GetMessage(sequenceNumber);
            }
        }
        #endregion

        #region Public Properties
        public ulong CmId
        {
            get { return cmId; }
            // The new value is stored before SetNewCmId runs, and rekeying only happens on a real
            // change, which also keeps SetNewCmId's restart loop from revisiting moved entries.
            set
            {
                ulong currentCmId = cmId;
                ulong newCmId = value;
                cmId = value;

                if (newCmId != currentCmId)
                    SetNewCmId(currentCmId, newCmId);
            }
        }

        public DateTime LastQueueChangedTime => _lastQueueChangedTime;

        #endregion

        #region Private methods

        /// <summary>
        /// Every queue made through either factory is subscribed to Tx_OnQueueChanged, which is the
        /// only way LastQueueChangedTime moves.
        /// </summary>
        private OtaTxQueue CreateNewTxQueue()
        {
            OtaTxQueue queue = new OtaTxQueue();
            queue.OnQueueChanged += Tx_OnQueueChanged;
            return queue;
        }

        private OtaTxQueue CreateNewTxQueue(DateTime queueCreateTime, uint snSink)
        {
            OtaTxQueue queue = new OtaTxQueue(queueCreateTime, snSink);
            queue.OnQueueChanged += Tx_OnQueueChanged;
            return queue;
        }

        /// <summary>
        /// Assumes the sender is an OtaTxQueue, which holds because the handler is only attached by
        /// the two CreateNewTxQueue overloads.
        /// </summary>
        private void Tx_OnQueueChanged(object sender, EventArgs args)
        {
            _lastQueueChangedTime = (sender as OtaTxQueue).LastChanged;
        }

        #endregion

        #region IOtaTransmitHandler members

        /// <summary>
        /// A queue with a strictly newer creation time from the other end replaces the stored one;
        /// an equal or older time keeps it. In every case the sink of whichever queue ends up
        /// stored is raised.
        /// </summary>
        public void UpdateTxQueue(string keyName, uint snSink, DateTime queueCreateTime)
        {
            lock (txQueueHash)
            {
                OtaTxQueue txQueue;
                if (txQueueHash.ContainsKey(keyName))
                {
                    txQueue = txQueueHash[keyName];
                    // Example: stored time 10:00:00 and incoming 10:00:05 give a new queue; an
                    // incoming 09:59:00 leaves the current queue in place and only raises its
                    // sink.
                    if (txQueue.QueueCreationTime < queueCreateTime)
                    {
                        //A new queue with same @from and @to has been created at the other end
                        txQueue = CreateNewTxQueue(queueCreateTime, snSink);
                        txQueueHash[keyName] = txQueue;
                    }
                }
                else
                {
                    txQueue = CreateNewTxQueue(queueCreateTime, snSink);
                    txQueueHash[keyName] = txQueue;
                }
                txQueue.RaiseSink(snSink);
            }
        }

        /// <summary>
        /// Called while DequeueOtaRxQueueMessage holds the Rx lock; if no Tx queue exists for the
        /// key it creates one without the key's creation time, then raises its sink.
        /// </summary>
        private void UpdateTxQueueMetaData(string keyName, uint snSink)
        {
            lock (txQueueHash)
            {
                OtaTxQueue txQueue;
                if (!txQueueHash.ContainsKey(keyName))
                {
                    txQueue = CreateNewTxQueue();
                    txQueueHash[keyName] = txQueue;
                }
                else
                {
                    txQueue = txQueueHash[keyName];
                }
                txQueue.RaiseSink(snSink);
            }
        }

        //This method is used when the pipe is a "receive" pipe, seen from the self-device, e.g. sent from mc to gateway
        //OtaServer calls this function when the PC number exists in the received Sequence Number (e.g. "PC1=1" in "@from=M;@to=1;S1=8;PC1=1")
        public void UpdateTxQueueMetaData(ulong fromCmId, ulong toCmId, uint snSink, DateTime queueCreateTime,
            DateTime lastChangedByOriginator, params KeyValuePair<string, string>[] extendedParameters)
        {
            // The key uses the supplied creation time, and it stays the stored key even when the
            // queue made below carries a different time of its own.
            string keyName = GetKey(fromCmId, toCmId, queueCreateTime);

            lock (txQueueHash)
            {
                OtaTxQueue txQueue;
                // First update the TxQueue
                if (!txQueueHash.ContainsKey(keyName))
                {
                    //The queue has not been created yet, never received a message on this queue. This happens when the 
                    //list of Queue metadata contain a queue that has not gets its metadata updated.
                    //This is because OtaRxQueue:s are only created when the queue positions are decided.
                    if (fromCmId == cmId)
                    {
                        //This server is the owner of the pipe. Create a queue at the originator.
                        txQueue = CreateNewTxQueue();
                        // The local queue's own creation time replaces the supplied one, so the Rx
                        // part further down is keyed in time by this queue.
                        queueCreateTime = txQueue.QueueCreationTime;

                        txQueue.LastChangedByOriginator = lastChangedByOriginator;
                    }
                    else
                    {
                        //Create a pipe for transmitting messages back to the originator
                        txQueue = CreateNewTxQueue(queueCreateTime, snSink);
                        txQueue.LastChangedByOriginator = lastChangedByOriginator;
                        // A queue built for a remote originator takes both the originator's
                        // creation time and its sink.
                        txQueue.RaiseSink(snSink);
                    }
                }
                else
                {
                    //Queue exists. Check if there is a re-initialization on this one (time is newer).
                    // -> take it down and restart queue.
                    txQueue = txQueueHash[keyName];
                    // A newer remote creation time means the pipe was restarted at the other end,
                    // so a fresh queue replaces the old one and the old messages are dropped.
                    if (txQueue.QueueCreationTime < queueCreateTime)
                    {
                        txQueue = CreateNewTxQueue(queueCreateTime, snSink);
                    }
                    // Sink and originator time are applied only when the times now match; if the
                    // stored queue is newer than the incoming time, only the extended parameters
                    // below are applied.
                    if (txQueue.QueueCreationTime == queueCreateTime)
                    {
                        txQueue.LastChangedByOriginator = lastChangedByOriginator;
                        txQueue.RaiseSink(snSink);
                    }
                }
                // Extended parameters are applied to whichever queue is about to be stored,
                // whether new or existing.
                foreach (var extP in extendedParameters)
                {
                    txQueue.AddExtendedProperty(extP.Key, extP.Value);
                }
                // Written back every time, which also stores a queue just created in either
                // branch.
                txQueueHash[keyName] = txQueue;
            }

            // Normally the createTime has a current or how-ever new Created-time to it which indicates a restart/newly created queue at other end. 
            // If the Created Time is equal as the currently hosted then it containts a Created Time 
            // that says which time the queue was created, e.g. its parent's time.

            //Now prepare also the Rx queue, on the special condition that the queue-create-time given
            //is newer than existing queue at same key.
            if (toCmId == CmId)
            {
                // The Tx lock has already been released here, so the Rx update takes only its own
                // lock.
                lock (rxQueueHash)
                {
                    OtaRxQueue rxQueue;
                    if (!rxQueueHash.ContainsKey(keyName))
                    {
                        rxQueue = new OtaRxQueue(queueCreateTime, snSink);
                        rxQueueHash[keyName] = rxQueue;
                    }
                    else
                    {
                        rxQueue = rxQueueHash[keyName];
                        // Only a strictly newer creation time resets the Rx queue; otherwise the
                        // existing queue keeps its items and only its sink is raised below.
                        if (rxQueue.QueueCreationTime < queueCreateTime)
                        {
                            //The sender has restarted the queue! Start clean on receiver side also.
                            rxQueue = new OtaRxQueue(queueCreateTime, snSink);
                            rxQueueHash[keyName] = rxQueue;
                        }
                    }
                    // Runs for new, replaced and existing Rx queues alike.
                    rxQueue.RaiseSink(snSink);
                }
            }
        }

        /// <summary>
        /// Sends a message from this device: finds this device's queue toward toOtaCmId, creating
        /// one if none exists, adds any extended properties, then enqueues.
        /// </summary>
        public void AddOtaMessageToTxQueue(ulong toOtaCmId, OtaMessageBase otaMessage, params KeyValuePair<string, string>[] extendedProperties)
        {
            OtaTxQueue queue;
            ulong fromOtaCmId = cmId;

            //Find if there is an already created Queue for communication with given toOtaCmId.
            //If many are found here, alas there are many "creation time"-entries in same queue then it is an "Fatal Error".
            string keyName = "";
            // The trailing colon keeps a destination of 9 from matching keys for 90 or 91; the
            // first matching key found in dictionary enumeration order is used.
            string keyStart = $"{fromOtaCmId}:{toOtaCmId}:";

            OtaQueueItem queueItem = null;
            lock (txQueueHash)
            {
                foreach (string key in txQueueHash.Keys)
                {
                    if (key.StartsWith(keyStart))
                    {
                        keyName = key;
                        break;
                    }
                }

                if (string.IsNullOrEmpty(keyName))
                {
                    //No queue was found, create a new one!
                    queue = CreateNewTxQueue();
                    // The key for a new queue takes the creation time of the queue itself, so it
                    // matches the time that queue reports later.
                    keyName = GetKey(cmId, toOtaCmId, queue.QueueCreationTime);
                    txQueueHash[keyName] = queue;
                }
                else
                {
                    //Since there was something in the queue..it exists in the hash-queue hashtable.
                    queue = txQueueHash[keyName];
                }
                foreach (KeyValuePair<string, string> extP in extendedProperties)
                {
                    queue.AddExtendedProperty(extP.Key, extP.Value);
                }
                //The call to EnqueuMessage will also increase the queue sequence number server side for this queue to a new value.
                queueItem = queue.EnqueueMessage(otaMessage);
            }

            // Events are raised outside the lock, and only when EnqueueMessage returned an item.
            if (queueItem != null)
            {
                //We don't need to know that this queueItem has a new SN. We will send them all in a Content Length since it was also the intention when Enqueue was called before.
                AfterEnqueue?.Invoke(queue, keyName, queueItem);
                //Raise the event that the server tx queue has changed
                OnOtaTxQueueEnqueue?.Invoke();
            }
        }

        /// <summary>
        /// Places a message with a sequence number and creation time given by the caller into the
        /// queue named by keyName, creating that queue from the message time and sink if needed.
        /// </summary>
        public void AddOtaMessageToTxQueue(string keyName, OtaMessageBase otaMessage, Sn sequenceNumber, DateTime otaMessageCreatedUtcTime, Sn snSink)
        {
            OtaTxQueue queue;
            // The parsed values are thrown away; the call only makes a malformed key throw before
            // any queue is created.
            KeyToValues(keyName, out _, out _, out _);

            OtaQueueItem queueItem = null;
            lock (txQueueHash)
            {
                if (!txQueueHash.ContainsKey(keyName))
                {
                    //No queue was found, create a new one!
                    //New: Use the createTime as received on the pipe instead!
                    queue = CreateNewTxQueue(otaMessageCreatedUtcTime, snSink.Value);
                    // The new queue takes the received creation time and sink, so it lines up with
                    // the sender's numbering.
                    txQueueHash[keyName] = queue;
                }
                else
                {
                    //Since there was something in the queue..it exists in the hash-queue hashtable.
                    queue = txQueueHash[keyName];
                }

                //The call to EnqueuMessage will also increase the queue sequence number server side for this queue to a new value.
                queueItem = queue.EnqueueMessage(otaMessage, sequenceNumber.Value, otaMessageCreatedUtcTime);
            }

            // Only AfterEnqueue is raised here, not OnOtaTxQueueEnqueue.
            if (queueItem != null)
            {
                //We don't need to know that this queueItem has a new SN. We will send them all in a Content Length since it was also the intention when Enqueue was called before.
                AfterEnqueue?.Invoke(queue, keyName, queueItem);
                //Do not raise OnOtaTxQueueEnqueue when an notification message was added
            }
        }

        /// <summary>
        /// Returns null when no queue has exactly this from, to and whole-second creation time.
        /// </summary>
        public PipeInfo GetTxQueuePipe(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime)
        {
            string keyName = GetKey(fromOtaCmId, toOtaCmId, creationTime);

            PipeInfo pipe = null;
            lock (txQueueHash)
            {
                if (txQueueHash.ContainsKey(keyName))
                {
                    OtaTxQueue txQueue = txQueueHash[keyName];
                    pipe = new PipeInfo
                    {
                        FromCMID = fromOtaCmId,
                        ToCMID = toOtaCmId,
                        SnSink = txQueue.SnSink,
                        Created = txQueue.QueueCreationTime,
                        LastChangedByOriginator = txQueue.LastChangedByOriginator,
                        LastChanged = txQueue.LastChanged,
                        MessageCount = txQueue.QueueItemsCountShort,
                        MachineName = txQueue.GetExtendedProperty("MACHINE_NAME"),
                        MachineSerial = txQueue.GetExtendedProperty("MACHINE_SERIAL")
                    };
                }
            }
            return pipe;
        }

        /// <summary>
        /// Keeps pipes where either end equals cmIdFilter.
        /// </summary>
        public PipeInfo[] GetTxQueuePipes(ulong cmIdFilter)
        {
            return GetTxQueuePipes(true, cmIdFilter);
        }

        public PipeInfo[] GetTxQueuePipes()
        {
            return GetTxQueuePipes(false, 0);
        }

        /// <summary>
        /// From, to and creation time come from parsing each key, while the other fields come from
        /// the stored queue; with restrictByCmID false every queue is listed.
        /// </summary>
        private PipeInfo[] GetTxQueuePipes(bool restrictByCmID, ulong cmIdFilter)
        {
            lock (txQueueHash)
            {
                // A FIFO buffer sized to the dictionary, so the array keeps the enumeration order.
                Queue<PipeInfo> pipes = new Queue<PipeInfo>(txQueueHash.Count);
                foreach (KeyValuePair<string, OtaTxQueue> item in txQueueHash)
                {
                    string key = item.Key;
                    KeyToValues(key, out ulong fromOtaCmIdLocal, out ulong toOtaCmIdLocal, out DateTime crTime);

                    if (!restrictByCmID || fromOtaCmIdLocal == cmIdFilter || toOtaCmIdLocal == cmIdFilter)
                    {
                        PipeInfo pipe = new PipeInfo
                        {
                            FromCMID = fromOtaCmIdLocal,
                            ToCMID = toOtaCmIdLocal,
                            SnSink = item.Value.SnSink,
                            Created = item.Value.QueueCreationTime,
                            LastChangedByOriginator = item.Value.LastChangedByOriginator,
                            LastChanged = item.Value.LastChanged,
                            MessageCount = item.Value.QueueItemsCountShort,
                            MachineName = item.Value.GetExtendedProperty("MACHINE_NAME"),
                            MachineSerial = item.Value.GetExtendedProperty("MACHINE_SERIAL")
                        };
                        pipes.Enqueue(pipe);
                    }
                }
                return pipes.ToArray();
            }
        }

        /// <summary>
        /// Takes a snapshot of every Tx queue under the lock; the first sequence number passed is
        /// the sink plus one, the first number not yet confirmed.
        /// </summary>
        public OtaQueueInfo[] GetTxQueueItems()
        {
            lock (txQueueHash)
            {
                OtaQueueInfo[] result = new OtaQueueInfo[txQueueHash.Count];
                Dictionary<string, OtaTxQueue>.Enumerator enumerator = txQueueHash.GetEnumerator();
                int index = 0;
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current.Key;
                    OtaTxQueue value = enumerator.Current.Value;
                    KeyToValues(key, out ulong fromOtaCmId, out ulong toOtaCmId, out DateTime createdTime);

                    OtaQueueInfo info = new OtaQueueInfo(fromOtaCmId,
                                                        toOtaCmId,
                                                        value.NextOtaMessageSn,
                                                        value.GetTxOtaMessageSnSink() + 1,
                                                        value.GetQueueItems(),
                                                        value.ExtendedProperties,
                                                        value.QueueCreationTime,
                                                        value.LastChanged);
                    result[index++] = info;
                }
                return result;
            }
        }

        /// <summary>
        /// Total number of queued items across every Tx queue, whatever its direction.
        /// </summary>
        public Int32 GetTxOtaMessagesInQueues()
        {
            Int32 sum = 0;
            lock (txQueueHash)
            {
                var enumerator = txQueueHash.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var txQueue = enumerator.Current.Value;
                    sum += txQueue.QueueItemsCount;
                }
            }
            return sum;
        }

        /// <summary>
        /// Counts only items passing through toward gwCmId: the pipe's to part must equal gwCmId
        /// and its from part must not be this device.
        /// </summary>
        public Int32 GetTxOtaMessagesToGWInQueues(ulong gwCmId)
        {
            Int32 sum = 0;
            lock (txQueueHash)
            {
                var enumerator = txQueueHash.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    KeyToValues(enumerator.Current.Key, out ulong fromCmIdInPipeKey, out ulong gwCmIdInPipeKey, out _);
                    if (gwCmIdInPipeKey == gwCmId && fromCmIdInPipeKey != CmId)
                    {
                        sum += enumerator.Current.Value.QueueItemsCount;
                    }
                }
            }
            return sum;
        }

        //Remove an item from the local Tx queue list, this indicates that the item has been sent and confirmed.
        public int CleanupTxQueue(ulong fromOtaCmId, ulong toOtaCmId, uint rxQSnSink, DateTime queueCreateTime)
        {
            // A pipe that ends at this device is never trimmed here and always returns 0.
            if (toOtaCmId == cmId)
            {
                return 0;
            }
            int cleanupCount = 0;
            string keyName = GetKey(fromOtaCmId, toOtaCmId, queueCreateTime);

            // A sink of 0 confirms nothing, so the method returns 0 without taking the lock.
            if (rxQSnSink != 0)
            {
                OtaTxQueue txQueue = null;
                lock (txQueueHash)
                {
                    //Make sure that any queue with the given creation time is cleared
                    //to avoid old queues (including messages) in the queue
                    if (txQueueHash.ContainsKey(keyName))
                    {
                        txQueue = txQueueHash[keyName];
                        // Confirmations for a different creation time are ignored, so an
                        // acknowledgement for an older incarnation of the pipe cannot trim a newer
                        // one.
                        if (txQueue.QueueCreationTime == queueCreateTime)
                        {
                            // RaiseSink moves the queue's sink up to rxQSnSink; the count it
                            // returns is what this method returns.
                            cleanupCount = txQueue.RaiseSink(rxQSnSink);
                        }
                    }
                }

                // txQueue is still set when the key existed but the time did not match;
                // cleanupCount is then 0, so no event or log follows.
                if (txQueue != null)
                {
                    //Do not call FireAfterDequeue if toCmId == this.OtaCmId
                    if (fromOtaCmId == cmId && cleanupCount > 0)
                    {
                        //Force a queue changed check
                        AfterDequeue?.Invoke(txQueue, keyName);
                    }

                    //Do not call OnOtaTxQueueDequeue if no queue was altered
                    if (cleanupCount > 0)
                    {
                        OnOtaTxQueueDequeue?.Invoke();
                    }
                    if (cleanupCount > 0)
                    {
                        // GetTxOtaMessagesInQueues takes the Tx lock again, so the logged total is
                        // read after the cleanup.
                        ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"{DasapClientLoggerName}:Cleared {cleanupCount} items in TxQueue with keyName={keyName} up to RxQSN={rxQSnSink}, Total TxQueueCount after Cleanup={GetTxOtaMessagesInQueues()}");
                    }
                }
            }
            return cleanupCount;
        }

        //List all queues that should be sent and add them in a list
        public bool GetOtaMessagesFromTxQueue(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime, Sn txSnSink, Sn txSnTop, out OtaMessageBase[] messages, out int totalNumberOfMessagesLeft, out uint messagesStartTxSn)
        {
            // Fetches the next contiguous batch after txSnSink from one exact queue, up to the
            // per-request maximum, and reports how many messages are left past the sink.
            messages = null;
            bool result = false;
            string keyName = GetKey(fromOtaCmId, toOtaCmId, creationTime);
            OtaQueueItem[] items;
            lock (txQueueHash)
            {
                if (!txQueueHash.TryGetValue(keyName, out OtaTxQueue txQueue))
                {
                    //The queue was replaced or is not created yet: nothing to send from it.
                    totalNumberOfMessagesLeft = 0;
                    // With no queue for the key, the start is reported as the caller's sink and
                    // nothing is returned.
                    messagesStartTxSn = txSnSink.Value;
                    return false;
                }
                result = txQueue.GetOtaMessagesToSend(txSnSink, txSnTop, _maximumNumberOfOtaMessagesInEachPutRequest, out items, out messagesStartTxSn);
                totalNumberOfMessagesLeft = txQueue.GetNumberOfMessagesLeft(txSnSink);
            }
            if (result)
            {
                // The start sequence number is always taken from the first returned item,
                // overwriting the value GetOtaMessagesToSend gave.
                messagesStartTxSn = items[0].SequenceNumber;
                ArrayList sendList = new ArrayList();

                for (int i = 0; i < items.Length; i++)
                {
                    uint snTmp = items[i].SequenceNumber;
                    // Stops at the first gap in sequence numbers. Example: items 7, 8, 10 with
                    // sink 6 start at 7; 7 and 8 match 7+0 and 7+1, 10 does not match 9, so only
                    // two are sent and 10 waits for the next batch.
                    if ((uint)(messagesStartTxSn + i) != snTmp)
                    {
                        ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"{DasapClientLoggerName}:Splitted up data to send - more data is available. First batch=StartSn={messagesStartTxSn}, LastSn={messagesStartTxSn + i}, Next batch to follow=StartSn={snTmp}");
                        break;
                    }
                    // Items at or below the sink are already confirmed and are skipped, though
                    // they still count toward the contiguity check.
                    if (snTmp > txSnSink)
                    {
                        sendList.Add(items[i].Message);
                    }
                }
                messages = (OtaMessageBase[])sendList.ToArray(typeof(OtaMessageBase));
                // Returns false when every item was skipped, even though the queue had items.
                result = (messages.Length > 0);
            }
            return result;
        }

        //List all queues that should be sent and add them in a list
        [Obsolete]
        public bool GetOtaMessagesFromTxQueue(ulong serverCmIdToSendTo, out ulong fromOtaCmId, out ulong toOtaCmId, out DateTime creationTime, out OtaMessageBase[] messages, out uint startTxSn)
        {
            // Scans every Tx queue and returns the first contiguous batch found; the key parts
            // written to the outputs are those of the last key visited, even when nothing is
            // found.
            bool result = false;
            fromOtaCmId = 0;
            toOtaCmId = 0;
            creationTime = DateTime.FromFileTimeUtc(0);
            messages = null;
            startTxSn = 0;

            lock (txQueueHash)
            {
                var enumerator = txQueueHash.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current.Key;
                    OtaTxQueue value = enumerator.Current.Value;
                    KeyToValues(key, out fromOtaCmId, out toOtaCmId, out creationTime);
                    //For pipes where the self-device is the fromId a given GW (serverCmIdToSendTo) 
                    //is also the toCm of the pipe.
                    if (fromOtaCmId != serverCmIdToSendTo)
                    {
                        //Get the last sent message number
                        var txSnSink = new Sn(txSessionHandler.GetSentUpToSN(serverCmIdToSendTo, fromOtaCmId, toOtaCmId));
                        // Requests from one below the sent position up to 50 past it, with at most
                        // 50 items, so the item at the sent position itself can be returned again.
                        result = value.GetOtaMessagesToSend(txSnSink - 1, txSnSink + 50, 50, out OtaQueueItem[] items, out uint messagesStartTxSn);
                        if (result)
                        {
                            List<OtaMessageBase> sendList = new List<OtaMessageBase>();
                            for (int i = 0; i < items.Length; i++)
                            {
                                uint snTmp = items[i].SequenceNumber;
                                if ((uint)(messagesStartTxSn + i) != snTmp)
                                {
                                    ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"{DasapClientLoggerName}:Splitted up data to send - more data is available. First batch=StartSn={messagesStartTxSn}, LastSn={messagesStartTxSn + i}, Next batch to follow=StartSn={snTmp}");
                                    break;
                                }
                                if (snTmp > txSnSink)
                                {
                                    // startTxSn is the first sequence number actually added, not
                                    // the first item returned.
                                    if (startTxSn == 0)
                                    {
                                        startTxSn = snTmp;
                                    }

                                    sendList.Add(items[i].Message);
                                }
                            }
                            messages = sendList.ToArray();
                            result = (messages.Length > 0);
                        }
                        // The search ends at the first queue that yields any message; dictionary
                        // enumeration order decides which queue that is.
                        if (result)
                        {
                            break;
                        }
                    }
                }

            }
            return result;
        }

        //Useful for filtering idle connection attempts
        public bool IsOtaMessagesFromTxQueueAvailable(ulong serverCmId)
        {
            // Runs the full obsolete fetch and throws away everything but the yes or no answer.
            return GetOtaMessagesFromTxQueue(serverCmId,
                                                    out _,
                                                    out _,
                                                    out _,
                                                    out OtaMessageBase[] _,
                                                    out _);
        }

        /// <summary>
        /// Records progress for one server and pipe; the obsolete fetch reads it back on its next
        /// call.
        /// </summary>
        public void ReportOtaMessagesSentFromTxQueue(ulong sentToServerCmId, ulong fromOtaCmId, ulong toOtaCmId, uint sentUpToSn)
        {
            txSessionHandler.SetSentUpToSN(sentToServerCmId, fromOtaCmId, toOtaCmId, sentUpToSn);
        }

        public void ReportLostContactWithServer(ulong serverCmId)
        {
            // Session data is cleared before subscribers hear of the lost server.
            txSessionHandler.ClearDataForServer(serverCmId);
            OnLostDasapServer?.Invoke(serverCmId);
            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"{DasapClientLoggerName}: Lost contact with DasapServerCmId={serverCmId}");
        }

        public void ReportGotContactWithServer(ulong serverCmId)
        {
            OnGotDasapServer?.Invoke(serverCmId);
            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"{DasapClientLoggerName}: Got contact with DasapServerCmId={serverCmId}");
        }

        #endregion

        #region IOtaReceiveHandler members
        //IOtaReceiveHandler, no validation made here, put direct in queues.
        public bool ReportReceivingOtaMessage(ulong fromCmId, ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime, uint otaMessageSn, OtaMessageBase otaMessage)
        {
            // Messages addressed to this device go to an Rx queue; any other message is forwarded
            // by placing it in the Tx queue with the same key.
            bool result = false;
            string keyName = GetKey(fromOtaCmId, toOtaCmId, creationTime);

            OtaRxQueue rxQueue;

            if (toOtaCmId == cmId)
            {
                //Receiving to this device
                //lock on this object for thread safety
                bool enqueueResult = false;
                // Only the lookup and possible creation hold the Rx lock; the enqueue below runs
                // after the lock is released.
                lock (rxQueueHash)
                {
                    if (!rxQueueHash.ContainsKey(keyName))
                    {
                        // A queue created here uses the parameterless constructor, without the
                        // key's creation time or any sink.
                        rxQueueHash[keyName] = new OtaRxQueue();
                    }
                    rxQueue = rxQueueHash[keyName];
                }
                // An exception from EnqueueMessage is swallowed: result stays false and the
                // rejection warning below is logged.
                try
                {
                    //GKP-725 Frequent crashes when I transfer data from MC to tablet.
                    enqueueResult = rxQueue.EnqueueMessage(otaMessage, otaMessageSn);
                    // result turns true whenever EnqueueMessage returns without throwing, even if
                    // it rejected the message, so callers cannot tell a rejected message from an
                    // accepted one.
                    result = true;
                }
                catch { }

                if (!enqueueResult)
                {
                    // The warning includes a dump of every Rx queue, which takes the Rx lock
                    // again.
                    ApplicationLog.WriteWarningToLogger(DasapServerLoggerName, $"CmId:'{cmId:X}'-OtaRxQueue: Rejected OTA message={otaMessage.MessageType.ToString()}, SN={otaMessageSn} from CmId={fromCmId}, to CmId={toOtaCmId}, RxQueueDump={GetRxQueuesStringDump()}");
                }
            }
            else
            {
                //Receiving for transmission to next link in ToCmId (e.g. "send to gateway")
                //lock on this object for thread safety
                lock (txQueueHash)
                {
                    if (!txQueueHash.ContainsKey(keyName))
                    {
                        //Use this rather that failing:
                        txQueueHash[keyName] = CreateNewTxQueue();
                        // The new pipe keeps the received creation time in its key but not in the
                        // queue itself.
                        ApplicationLog.WriteWarning("Received a message for a pipe that did not exist. Pipe sync must have failed. Created a new pipe without created time info");
                    }
                    result = txQueueHash[keyName].EnqueueMessage(otaMessage, otaMessageSn);
                }
                //Raise the event that the server tx queue has changed
                OnOtaTxQueueEnqueue?.Invoke();
            }
            return result;
        }

        //has implementation for multiple pipes but it is enough with one for our current system since
        //it can only receive from one gw at a time.
        public RxQueueCmSequenceNumberType[] GetOtaRxQueueSequenceNumbers()
        {
            // One entry per Rx queue with from, to and sink; the creation time in each key is
            // parsed and dropped.
            List<RxQueueCmSequenceNumberType> list = new List<RxQueueCmSequenceNumberType>();
            lock (rxQueueHash)
            {
                foreach (KeyValuePair<string, OtaRxQueue> item in rxQueueHash)
                {
                    string key = item.Key;
                    uint snSink = (item.Value).SnSink;
                    KeyToValues(key, out ulong fromCmId, out ulong toCmId, out DateTime _);
                    RxQueueCmSequenceNumberType rqSnInfo = new RxQueueCmSequenceNumberType(fromCmId, toCmId, snSink);
                    list.Add(rqSnInfo);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Snapshot of all Rx queues taken under the Rx lock; extended properties and times are not
        /// included, unlike the Tx form.
        /// </summary>
        public OtaQueueInfo[] GetRxQueueItems()
        {
            lock (rxQueueHash)
            {
                OtaQueueInfo[] result = new OtaQueueInfo[rxQueueHash.Count];
                Dictionary<string, OtaRxQueue>.Enumerator enumerator = rxQueueHash.GetEnumerator();
                int index = 0;
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current.Key;
                    OtaRxQueue value = enumerator.Current.Value;
                    KeyToValues(key, out ulong fromOtaCmId, out ulong toOtaCmId, out _);
                    OtaQueueInfo info = new OtaQueueInfo(fromOtaCmId, toOtaCmId, value.NextOtaMessageSn, value.FirstOtaMessageSn, value.GetQueueItems());
                    result[index++] = info;
                }
                return result;
            }
        }

        /// <summary>
        /// Dequeues one item from the first non-empty Rx queue in dictionary enumeration order and
        /// returns false if every queue is empty.
        /// </summary>
        public bool DequeueOtaRxQueueMessage(out ulong fromCmId, out OtaQueueItem otaQueueItem)
        {
            bool result = false;
            fromCmId = 0;
            otaQueueItem = null;
            lock (rxQueueHash)
            {
                var enumerator = rxQueueHash.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string keyName = enumerator.Current.Key;
                    OtaRxQueue rxQueue = enumerator.Current.Value;
                    KeyToValues(keyName, out ulong queueFromCmId, out _, out _);
                    if (rxQueue.QueueItemsCount > 0)
                    {
                        fromCmId = queueFromCmId;
                        otaQueueItem = rxQueue.DequeueOtaMessage();
                        // Copies the Rx sink into the Tx queue of the same key, creating one if
                        // needed, while the Rx lock is still held, so here the Tx lock is taken
                        // inside the Rx lock.
                        UpdateTxQueueMetaData(keyName, rxQueue.SnSink);
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        #endregion

        #region IReportCmIdAssigned members

        //From IReportCmIdAssigned
        public void ReportCmIdAssigned(ulong assignedCmId)
        {
            ulong oldCmId = CmId;
            // Assigning through the property, not the field, makes SetNewCmId rekey the queues.
            CmId = assignedCmId;

            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"OtaQueueHandler: Got new assigned CmId. Old CmId={oldCmId}, New CmId={CmId}");
        }

        #endregion

        /// <summary>
        /// Same shape as GetTxQueuePipes but for Rx queues, with no machine fields and no
        /// filtering.
        /// </summary>
        public PipeInfo[] GetRxQueuePipes()
        {
            lock (rxQueueHash)
            {
                PipeInfo[] pipes = new PipeInfo[rxQueueHash.Count];
                Dictionary<string, OtaRxQueue>.Enumerator enumerator = rxQueueHash.GetEnumerator();
                int index = 0;
                while (enumerator.MoveNext())
                {
                    string key = enumerator.Current.Key;
                    OtaRxQueue value = enumerator.Current.Value;
                    KeyToValues(key, out var fromOtaCmId, out var toOtaCmId, out _);

                    PipeInfo pipe = new PipeInfo
                    {
                        FromCMID = fromOtaCmId,
                        ToCMID = toOtaCmId,
                        SnSink = value.SnSink,
                        Created = value.QueueCreationTime,
                        LastChangedByOriginator = value.LastChangedByOriginator,
                        LastChanged = value.LastChanged,
                        MessageCount = value.QueueItemsCountShort
                    };
                    pipes[index++] = pipe;
                }
                return pipes;
            }
        }

        #region Dump methods
        /// <summary>
        /// Any exception is swallowed, leaving an empty or partial string, so the dump can be built
        /// inside logging calls without throwing.
        /// </summary>
        public string GetTxQueuesStringDump()
        {
            string result = "";
            try
            {
                OtaQueueInfo[] infoArray = GetTxQueueItems();
                if (infoArray != null)
                {
                    foreach (OtaQueueInfo info in infoArray)
                    {
                        result += info.ToString();
                    }
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// Each queue's text comes from OtaQueueInfo.ToString, joined with no separator.
        /// </summary>
        public string GetRxQueuesStringDump()
        {
            string result = "";
            try
            {
                OtaQueueInfo[] infoArray = GetRxQueueItems();
                if (infoArray != null)
                {
                    foreach (OtaQueueInfo info in infoArray)
                    {
                        result += info.ToString();
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// One line per Rx queue, giving the raw key and its sink.
        /// </summary>
        public string GetRxSnStringDump()
        {
            string result = "";
            try
            {
                lock (rxQueueHash)
                {
                    foreach (KeyValuePair<string, OtaRxQueue> item in rxQueueHash)
                    {
                        string key = item.Key;
                        uint sn = (item.Value).SnSink;
                        result += $"FromCmId:ToCmId={key}, SNSink={sn}\n";
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception) { }
            return result;
        }

        /// <summary>
        /// One summary line per Tx queue; the key is formatted by OtaUtils.KeyToHexCmIdString.
        /// </summary>
        public string GetTxQueueSummaryStringDump()
        {
            string result = "";
            try
            {
                lock (txQueueHash)
                {
                    var enumerator = txQueueHash.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        string key = enumerator.Current.Key;
                        OtaTxQueue value = enumerator.Current.Value;

                        //Print things
                        result += $"Fr:To={OtaUtils.KeyToHexCmIdString(key)},Queue Items={value.QueueItemsCount},SnSink={value.SnSink},MSN='{value.GetExtendedProperty("MACHINE_SERIAL")}',Name='{value.GetExtendedProperty("MACHINE_NAME")}',Changed={value.LastChanged},created={value.QueueCreationTime}\n";
                    }
                }
            }
            catch (InvalidOperationException) { }
            catch (Exception) { }
            return result;
        }
        #endregion

        #region SetNewCmId methods

        /// <summary>
        /// Replaces the array with a copy one element longer; used to gather log lines while a lock
        /// is held.
        /// </summary>
        private static void AddStringToQueue(ref string[] queue, string value)
        {
            var newQueue = new string[queue.Length + 1];
            Array.Copy(queue, newQueue, queue.Length);
            newQueue[queue.Length] = value;
            queue = newQueue;
        }
        /// <summary>
        /// Moves Tx queues whose from part is the old id, and Rx queues whose to part is the old
        /// id, to keys with the new id, keeping each queue object and its creation time.
        /// </summary>
        private void SetNewCmId(ulong oldCmId, ulong newCmId)
        {
            string[] txQueueHashQueue = new string[0];
            DateTime creationTime;
            lock (txQueueHash)
            {
                var enumerator = txQueueHash.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    var key = enumerator.Current.Key;
                    var txQueue = enumerator.Current.Value;

                    // Shares the creationTime variable declared outside the loop, since each pass
                    // overwrites it before use.
                    KeyToValues(key, out ulong fromOtaCmId, out ulong toOtaCmId, out creationTime);

                    if (fromOtaCmId == oldCmId)
                    {
                        string keyNewCmId = GetKey(newCmId, toOtaCmId, creationTime);
                        // Add and remove change the dictionary, which invalidates the running
                        // enumerator, so a fresh one is taken and the scan starts over from the
                        // beginning.
                        txQueueHash[keyNewCmId] = txQueue;
                        txQueueHash.Remove(key);
                        // The restart ends because moved entries no longer carry the old id; the
                        // setter calls this method only when the two ids differ.
                        enumerator = txQueueHash.GetEnumerator();

                        AddStringToQueue(ref txQueueHashQueue, $"Moved TxQueue with keyName={key} to keyName={keyNewCmId}");
                    }
                }
            }

            //HandOver this log entry until after when all threads has been exited 
            foreach (string s in txQueueHashQueue)
            {
                // Log lines are written only after the Tx lock is released.
                ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, s);
            }

            // -- Same for RxQueues: ---
            string[] rxQueueHashQueue = new string[0];
            // GetTxQueuesStringDump takes the Tx lock again through GetTxQueueItems.
            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"TxQueueDump=\n{GetTxQueuesStringDump()}");

            lock (rxQueueHash)
            {
                var enumerator = rxQueueHash.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var key = enumerator.Current.Key;
                    var rxQueue = enumerator.Current.Value;

                    KeyToValues(key, out ulong fromOtaCmId, out ulong toOtaCmId, out creationTime);
                    // Only the to part is rewritten for Rx queues, because these pipes end at this
                    // device.
                    if (toOtaCmId == oldCmId)
                    {
                        string keyNewCmId = GetKey(fromOtaCmId, newCmId, creationTime);
                        rxQueueHash[keyNewCmId] = rxQueue;
                        rxQueueHash.Remove(key);
                        // The scan restarts for the same reason as in the Tx loop above.
                        enumerator = rxQueueHash.GetEnumerator();
                        AddStringToQueue(ref rxQueueHashQueue, $"Moved RxQueue with keyName={key} to keyName={keyNewCmId}");
                    }
                }
            }
            //HandOver this log entry until after when all threads has been exited 
            foreach (string s in rxQueueHashQueue)
            {
                ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, s);
            }

            // Both dumps run after the Rx lock is released, since each takes that lock again.
            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"RxQueueDump=\n{GetRxQueuesStringDump()}");
            ApplicationLog.WriteTraceToLogger(DasapClientLoggerName, $"RxSnDump=\n{GetRxSnStringDump()}");
        }
        #endregion
    }
}
