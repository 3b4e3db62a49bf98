/*
 * Persists the transmit queues of pipes whose sender is another unit to binary files in the
 * application directory, restores them at startup, and streams stored messages back into the
 * transmit queue in chunks when they are requested. DumpTxQueues writes each sequence range not
 * yet stored to a new file whose name encodes sender, receiver, creation second and the half-open
 * range firstSn to nextSn, then empties the in-memory queue. RestoreTxQueueInfos replays the files
 * in sorted order as if the pipe information and messages had just been received.
 * GetOtaMessagesFromTxQueue drives a lazy reload iterator, kept in reloadEnumerator and tied to
 * previousPipeId, so only about one put request's worth of messages is loaded per call. The
 * restoreTxQueueInfos flag makes the delete methods and sending return early while a restore runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary> Mobile Pickup point Dasap executive. </summary>
    public class MobilePickupPointDasapExecutive : DasapExecutiveBase
    {
        /// <summary>
        /// Limit on how far past the sink GetOtaMessagesFromTxQueue loads messages from file per
        /// call; the 50 is replaced by the configured value in LoadSettings.
        /// </summary>
        private int maximumNumberOfOtaMessagesInEachPutRequest = 50;
        /// <summary>
        /// Every file operation here goes through this handler: creating, listing, opening and
        /// deleting pipe files.
        /// </summary>
        private IFileHandler _FileHandler;
        /// <summary>
        /// Queue key of the pipe last served by GetOtaMessagesFromTxQueue; empty when there is
        /// none. It decides whether reloadEnumerator belongs to the pipe now being asked for.
        /// </summary>
        private string previousPipeId = "";
        /// <summary>
        /// True only while RestoreTxQueueInfos runs; the delete methods and
        /// GetOtaMessagesFromTxQueue return early while it is set.
        /// </summary>
        bool restoreTxQueueInfos;
        /// <summary>
        /// Paused ReloadMessagesFromFile iterator for the pipe in previousPipeId, or null when no
        /// reload is in progress. Keeping it lets consecutive requests continue reading where the
        /// last one stopped.
        /// </summary>
        private IEnumerator<int> reloadEnumerator;
        /// <summary>
        /// Set only by FinalizeReloaderEnumerator while it drains reloadEnumerator, so the iterator
        /// abandons the file it is reading after its next yielded message.
        /// </summary>
        private bool stopReload;

        /// <summary>
        /// Creates a default FileHandler and leaves the units-in-range tracker to the base class.
        /// </summary>
        public MobilePickupPointDasapExecutive(IOtaTransmitHandler otaTransmitHandler,
            IOtaReceiveHandler otaReceiveHandler, IDasapConfiguration configuration)
            :
            base(
                configuration.CMID,
                ServiceProviderType.MobileApplication,
                otaTransmitHandler,
                otaReceiveHandler,
                configuration)
        {
            _FileHandler = new FileHandler();
            LoadSettings();
        }

        /// <summary>
        /// Lets the caller supply the units-in-range tracker and the file handler used for all pipe
        /// files.
        /// </summary>
        public MobilePickupPointDasapExecutive(IOtaTransmitHandler otaTransmitHandler,
            IOtaReceiveHandler otaReceiveHandler, IDasapConfiguration configuration,
            IDasapUnitsInRange unitsInRange, IFileHandler fileHandler)
            :
            base(configuration.CMID, ServiceProviderType.MobileApplication, otaTransmitHandler, otaReceiveHandler,
                configuration, unitsInRange)
        {
            _FileHandler = fileHandler;
            LoadSettings();
        }

        private void LoadSettings()
        {
            maximumNumberOfOtaMessagesInEachPutRequest = Configuration.MaxNumberOfOtaMessagesInEachPutRequest;
        }

        /// <summary>
        /// Parses a name of the form _pipe_{from}_{to}_{creationSeconds}_{firstSn}_{nextSn}_.bin:
        /// splitting on '_' leaves an empty part 0 and "pipe" in part 1, so the fields start at
        /// index 2. A name of another shape makes the indexing or Convert throw. Example:
        /// "_pipe_7_3_13250000001_25_40_.bin" gives from 7, to 3, creation 13250000001, firstSn 25,
        /// nextSn 40.
        /// </summary>
        private static void GetPipeInfoPartsFromFileName(string pipeFileName, out ulong fromCmId, out ulong toCmId,
            out ulong creationTime, out uint firstSn, out uint nextSn)
        {
            var parts = Path.GetFileName(pipeFileName).Split('_');
            fromCmId = Convert.ToUInt64(parts[2]);
            toCmId = Convert.ToUInt64(parts[3]);
            creationTime = Convert.ToUInt64(parts[4]);
            firstSn = Convert.ToUInt32(parts[5]);
            nextSn = Convert.ToUInt32(parts[6]);
        }

        /// <summary>
        /// The creation field holds whole seconds of Windows file time (100 ns ticks since 1601
        /// UTC); multiplying back gives ticks, e.g. 13250000001 seconds becomes 132500000010000000
        /// ticks. Sub-second parts were dropped when the name was made, so the restored time falls
        /// on a whole second.
        /// </summary>
        private static void GetPipeInfoPartsFromFileName(string pipeFileName, out ulong fromCmId, out ulong toCmId,
            out DateTime creationTime, out uint firstSn, out uint nextSn)
        {
            ulong fileTime;
            GetPipeInfoPartsFromFileName(pipeFileName, out fromCmId, out toCmId, out fileTime, out firstSn, out nextSn);
            creationTime = DateTime.FromFileTimeUtc((long)fileTime * TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Reads only the exclusive end of the stored range.
        /// </summary>
        private static void GetPipeInfoPartsFromFileName(string pipeFileName, out uint nextSn)
        {
            var parts = Path.GetFileName(pipeFileName).Split('_');
            nextSn = Convert.ToUInt32(parts[6]);
        }
        /// <summary>
        /// Reads both range bounds, for the exact-match check in DeleteEmptyPersistedPipes.
        /// </summary>
        private static void GetPipeInfoPartsFromFileName(string pipeFileName, out uint firstSn, out uint nextSn)
        {
            var parts = Path.GetFileName(pipeFileName).Split('_');
            firstSn = Convert.ToUInt32(parts[5]);
            nextSn = Convert.ToUInt32(parts[6]);
        }


        /// <summary>
        /// Returns the highest nextSn among the pipe's existing files, which is the first sequence
        /// number not yet on disk, or 0 when the pipe has no file.
        /// </summary>
        private uint NextSnToStore(ulong fromCmId, ulong toCmId, DateTime creationTime)
        {
            var pipeFileNames = GetPipeFileNames(fromCmId, toCmId, creationTime);
            uint nextSn;
            uint maxSn = 0;
            foreach (var fn in pipeFileNames)
            {
                GetPipeInfoPartsFromFileName(fn, out nextSn);
                if (nextSn > maxSn)
                {
                    maxSn = nextSn;
                }
            }
            return maxSn;
        }

        /// <summary>
        /// Builds a JSON-like listing with single-quoted keys and trailing commas, one entry per tx
        /// queue; Created uses DateTime's default, culture-dependent formatting.
        /// </summary>
        public string TxQueueItemsToString()
        {
            var retVal = "'pipes':[\n";
            foreach (var q in otaTransmitHandler.GetTxQueueItems())
            {
                retVal += "\t{\'FromCmId\':" +
                          q.FromCmId + ", \'ToCmId\':" + q.ToCmId +
                          ", \'Created\':" + q.Created +
                          ", \'FirstSn\':" + q.FirstSn +
                          ", \'NextSn\':" + q.NextSn +
                          "}, \n";
            }
            retVal += "\t\t], \n";
            return retVal;
        }

        public OtaQueueInfo[] GetTxQueues()
        {
            return otaTransmitHandler.GetTxQueueItems();
        }

        /// <summary>
        /// Skips queues sent by this unit or by the gateway. For every other queue whose NextSn
        /// lies beyond what is on disk, writes the missing range to a new file and then clears the
        /// queue's messages; a queue with nothing new gets no file and is not reset.
        /// </summary>
        public void DumpTxQueues()
        {
            foreach (var q in otaTransmitHandler.GetTxQueueItems())
            {
                if (q.FromCmId != CmId && q.FromCmId != PipeInfo.GWCmid)
                {
                    //Dump the messages in the tx queue to disk, to prevent loss of messages if program is shut down 
                    //Dump from the sink
                    var firstToStoreSn = q.FirstSn;
                    //Find the lowest Sn which should be covered by a new pipefile

                    var nextSnToStore = NextSnToStore(q.FromCmId, q.ToCmId, q.Created);

                    // The new file starts where the stored ones end, unless the queue already
                    // begins later. Example: FirstSn 10, files up to 25, NextSn 40 gives a file
                    // named _25_40_ with a count of 15; with no files nextSnToStore is 0 and the
                    // file starts at FirstSn.
                    if (nextSnToStore > 0 && firstToStoreSn < nextSnToStore)
                    {
                        firstToStoreSn = nextSnToStore;
                    }
                    if (q.NextSn > nextSnToStore)
                    {
                        var pipeKey = OtaQueueHandler.GetKey(q.FromCmId, q.ToCmId, q.Created);
                        // Colons become underscores so the key's fields are separate '_' parts of
                        // the name, as the name parser and the search patterns expect.
                        pipeKey = pipeKey.Replace(':', '_');

                        var nextSn = q.NextSn;
                        var snRange = firstToStoreSn + "_" + nextSn;
                        var fileName = Path.Combine(Configuration.ExecutingApplicationDirectory,
                            "_pipe_" + pipeKey + "_" + snRange + "_.bin");
                        //Without the pipe no file is written: a file's name marks its range as stored
                        var pipeProperty = otaTransmitHandler.GetTxQueuePipe(q.FromCmId, q.ToCmId, q.Created);
                        if (pipeProperty == null)
                        {
                            continue;
                        }
                        // CreateNew throws if a file with this exact name and range already
                        // exists, so an existing file is never overwritten.
                        using (var binaryFilestream = _FileHandler.Open(fileName, FileMode.CreateNew,
                            FileAccess.Write, FileShare.Read))
                        {
                            using (var bin = new BinaryWriter(binaryFilestream))
                            {
                                // Header layout, read back in this order by RestoreTxQueueInfo and
                                // ReloadMessagesFromFile: file time of the last change, machine
                                // name and serial as length-prefixed strings, then a 4-byte
                                // message count.
                                bin.Write(q.LastChanged.ToFileTimeUtc());
                                bin.Write(pipeProperty.MachineName);
                                bin.Write(pipeProperty.MachineSerial);
                                var nrOfMessages = nextSn - firstToStoreSn;
                                // Writing the GetBytes array emits raw 4 bytes with no length
                                // prefix, which ReadInt32 reads back as the count; the value is
                                // the width of the range, nextSn minus firstToStoreSn.
                                bin.Write(BitConverter.GetBytes(nrOfMessages));
                                // Each record is a 4-byte sequence number, a 4-byte length and
                                // that many serialized bytes; items without a message are left
                                // out.
                                foreach (var item in
                                    q.OtaQueueItems.Where(x =>
                                        x.SequenceNumber >= nextSnToStore && x.Message != null))
                                {
                                    //Write index and PutOTAMessageData here
                                    var serializedData =
                                        OtaMessageFormatter.Serialize(new[] {item.Message});
                                    bin.Write(BitConverter.GetBytes(item.SequenceNumber));
                                    //Array of length and data
                                    bin.Write(BitConverter.GetBytes(serializedData.Length));
                                    bin.Write(serializedData);
                                }
                            }
                        }
                        //Clear out the Tx queue in order to release some memory
                        ResetTxQueue(q.FromCmId, q.ToCmId, q.Created);
                        //If this pipe is being reloaded, stop the reload
                        if (OtaQueueHandler.GetKey(q.FromCmId, q.ToCmId, q.Created) == previousPipeId)
                        {
                            // The reloader would otherwise keep reading this pipe while its files
                            // grow; draining it and clearing previousPipeId makes the next request
                            // start a fresh reload.
                            FinalizeReloaderEnumerator();
                            previousPipeId = "";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns early during a restore. Deletes files of queues from other senders whose whole
        /// range ends before the queue's FirstSn; a file with nextSn equal to FirstSn is kept.
        /// </summary>
        public void DeleteObsolitePersistedPipes()
        {
            if (restoreTxQueueInfos)
            {
                return;
            }
            foreach (var q in otaTransmitHandler.GetTxQueueItems())
            {
                if (q.FromCmId != CmId)
                {
                    var pipeFiles = GetPipeFileNames(q.FromCmId, q.ToCmId, q.Created);
                    foreach (var fn in pipeFiles)
                    {
                        uint nextSn;
                        GetPipeInfoPartsFromFileName(fn, out nextSn);
                        if (nextSn < q.FirstSn)
                        {
                            _FileHandler.Delete(fn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns early during a restore. For queues from other senders that hold no messages,
        /// keeps only a file whose range is exactly SnSink+1 to NextSn and deletes the pipe's other
        /// files. Example: SnSink 39 and NextSn 55 keep _40_55_ and delete _25_40_.
        /// </summary>
        public void DeleteEmptyPersistedPipes()
        {
            if (restoreTxQueueInfos)
            {
                return;
            }
            foreach (var q in otaTransmitHandler.GetTxQueueItems())
            {
                if (q.FromCmId != CmId && q.OtaQueueItems.Length == 0)
                {
                    var pipeFiles = GetPipeFileNames(q.FromCmId, q.ToCmId, q.Created);
                    foreach (var fn in pipeFiles)
                    {
                        uint first, next;
                        GetPipeInfoPartsFromFileName(fn, out first, out next);
                        if (q.SnSink + 1 != first || q.NextSn != next)
                        {
                            _FileHandler.Delete(fn);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops the queued messages of one pipe in the transmit handler; DumpTxQueues calls it
        /// once they are on disk.
        /// </summary>
        public void ResetTxQueue(ulong fromCmId, ulong toCmId, DateTime creationTime)
        {
            otaTransmitHandler.ResetTxQueueMessages(fromCmId, toCmId, creationTime);
        }

        /// <summary>
        /// RestoreTxQueueInfo and GetOtaMessagesFromTxQueue call this for the two units before
        /// loading messages of their pipe.
        /// </summary>
        public void ResetOtherTxQueueMessages(ulong fromCmId, ulong toCmId)
        {
            otaTransmitHandler.ResetOtherTxQueueMessages(fromCmId, toCmId);
        }

        /// <summary>
        /// Orders names by the numeric values of sender, receiver, creation second, firstSn and
        /// nextSn, in that priority, so 9 sorts before 10 unlike a text sort. Each pipe's files end
        /// up together in sequence order, which restore and reload rely on.
        /// </summary>
        private class PipeFilesSorter : System.Collections.IComparer
        {
            int System.Collections.IComparer.Compare(object x, object y)
            {
                ulong fromCmId, toCmId, creationTime, fromCmId2, toCmId2, creationTime2;
                uint firstSn, nextSn, firstSn2, nextSn2;
                GetPipeInfoPartsFromFileName(x as string, out fromCmId, out toCmId, out creationTime, out firstSn,
                    out nextSn);
                GetPipeInfoPartsFromFileName(y as string, out fromCmId2, out toCmId2, out creationTime2, out firstSn2,
                    out nextSn2);
                if (fromCmId < fromCmId2)
                {
                    return -1;
                }
                if (fromCmId > fromCmId2)
                {
                    return 1;
                }
                if (toCmId < toCmId2)
                {
                    return -1;
                }
                if (toCmId > toCmId2)
                {
                    return 1;
                }
                if (creationTime < creationTime2)
                {
                    return -1;
                }
                if (creationTime > creationTime2)
                {
                    return 1;
                }
                if (firstSn < firstSn2)
                {
                    return -1;
                }
                if (firstSn > firstSn2)
                {
                    return 1;
                }
                if (nextSn < nextSn2)
                {
                    return -1;
                }
                if (nextSn > nextSn2)
                {
                    return 1;
                }
                return 0;
            }
        }

        /// <summary>
        /// Every pipe file, in replay order.
        /// </summary>
        private string[] CreateReplayOrder()
        {
            var res = GetPipeFileNames();
            var cmp = new PipeFilesSorter();
            Array.Sort(res, cmp);
            return res;
        }

        /// <summary>
        /// Files matching cmid as sender or receiver, in replay order.
        /// </summary>
        private string[] CreateReplayOrder(ulong cmid)
        {
            var res = GetPipeFileNames(cmid);
            var cmp = new PipeFilesSorter();
            Array.Sort(res, cmp);
            return res;
        }

        /// <summary>
        /// Replays every stored file through RestoreTxQueueInfo, sharing one dictionary so a pipe
        /// spread over several files builds one PipeInfo. A file that throws is logged and the
        /// remaining files still run.
        /// </summary>
        public void RestoreTxQueueInfos()
        {
            restoreTxQueueInfos = true;
            var replaylist = CreateReplayOrder();
            var currentPipes = new Dictionary<string, PipeInfo>();
            foreach (var fn in replaylist)
            {
                try
                {
                    RestoreTxQueueInfo(fn, currentPipes);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                }
            }
            restoreTxQueueInfos = false;
        }

        /// <summary>
        /// Same replay, limited to files found for cmid.
        /// </summary>
        public void RestoreTxQueueInfos(ulong cmid)
        {
            restoreTxQueueInfos = true;
            var replaylist = CreateReplayOrder(cmid);
            var currentPipes = new Dictionary<string, PipeInfo>();
            foreach (var fn in replaylist)
            {
                try
                {
                    RestoreTxQueueInfo(fn, currentPipes);
                }
                catch (Exception x)
                {
                    ApplicationLog.WriteError(x);
                }
            }
            restoreTxQueueInfos = false;
        }

        /// <summary>
        /// Rebuilds one file's pipe as if its sender had just announced it and sent its messages:
        /// pipe information goes through HandleIncomingPipeInformation, messages through the
        /// receive handler, and session status is updated around both.
        /// </summary>
        private void RestoreTxQueueInfo(string pipeFileName, Dictionary<string, PipeInfo> currentPipes)
        {
            ulong fromCmId, toCmId;
            DateTime creationTime;
            uint firstSn, nextSn;
            GetPipeInfoPartsFromFileName(pipeFileName, out fromCmId, out toCmId, out creationTime, out firstSn, out nextSn);
            ResetOtherTxQueueMessages(fromCmId, toCmId);
            using (var binaryFilestream = _FileHandler.Open(pipeFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var bin = new BinaryReader(binaryFilestream))
                {
                    var lastChanged = DateTime.FromFileTimeUtc(bin.ReadInt64());
                    var machineName = bin.ReadString();
                    var machineSerial = bin.ReadString();
                    var qKey = OtaQueueHandler.GetKey(fromCmId, toCmId, creationTime);
                    // In sorted order a pipe's first file has its lowest firstSn, so it sets
                    // SnSink one below it along with the machine data; later files only add to
                    // MessageCount. Example: files _10_40_ and _40_55_ give SnSink 9 and
                    // MessageCount 30, then 45.
                    if (!currentPipes.ContainsKey(qKey))
                    {
                        currentPipes[qKey] = new PipeInfo
                        {
                            FromCMID = fromCmId,
                            ToCMID = toCmId,
                            SnSink = firstSn - 1,
                            Created = creationTime,
                            LastChangedByOriginator = lastChanged,
                            MachineSerial = machineSerial,
                            MachineName = machineName,
                            MessageCount = 0
                        };
                    }
                    var pInfo = currentPipes[qKey];

                    pInfo.MessageCount += (ushort)(nextSn - firstSn);
                    var data = new[] { pInfo };
                    // The sender is registered as in range before its pipe information is handled.
                    _dasapUnitsInRange.AddUnitOrUpdate(ServiceProviderType.RemoteOperation, fromCmId);
                    var message = new DasapPipeInfoRequestMessage(ServiceProviderType.RemoteOperation, 0,
                        data);
                    HandleIncomingPipeInformation(message, fromCmId);
                    UpdateSessionStatus(fromCmId);

                    _sessionInfo.ReceivedPutMessageData = true;
                    //Read number of messages
                    var num = bin.ReadInt32();
                    //If zero messages, send very special PutOTAMessageDataRequest-message
                    if (num == 0)
                    {
                        // A file with no messages is replayed as an empty put request with
                        // placeholder endpoints of address 0 and port 0.
                        var request = new DasapPutOtaMessageDataRequest(0, fromCmId, toCmId, 0, new byte[0]);
                        HandleDasapServerRequest(0, request, new System.Net.IPEndPoint(0, 0), new System.Net.IPEndPoint(0, 0), fromCmId);
                    }
                    else //send a regular PutOTAMessageDataRequest message
                    {
                        for (var i = 0; i < num; i++)
                        {
                            try
                            {
                                // Session status is refreshed at i = 0, 1000, 2000 and so on while
                                // a large file is read.
                                if (i % 1000 == 0)
                                {
                                    UpdateSessionStatus(fromCmId);
                                }
                                var sn = bin.ReadUInt32();
                                var length = bin.ReadInt32();
                                var dataBytes = bin.ReadBytes(length);
                                OtaMessageBase otaMessage;
                                OtaMessageFormatter.Deserialize(dataBytes, out otaMessage);
                                // fromCmId fills both sender parameters; only messages the handler
                                // accepts are recorded as received in the session.
                                var ret = otaReceiveHandler.ReportReceivingOtaMessage(fromCmId, fromCmId, toCmId,
                                    creationTime, sn, otaMessage);
                                if (ret)
                                {
                                    _sessionInfo.ReceivedPipeMessage(fromCmId, fromCmId, toCmId, sn, true);
                                }
                            }
                            catch (Exception x)
                            {
                                // A bad record is logged and reading goes on with the next one.
                                ApplicationLog.WriteError(x);
                            }
                        }
                        // Called once after all of the file's records have been reported.
                        GetPutOTAMessageDataRequestMessage(fromCmId);
                    }
                }
            }
            _sessionInfo.SentPutMessageData = true;
            UpdateSessionStatus(fromCmId);
        }


        /// <summary>
        /// All pipe files in the application directory.
        /// </summary>
        private string[] GetPipeFileNames()
        {
            return _FileHandler.GetFiles(Configuration.ExecutingApplicationDirectory, "_pipe_*.bin").ToArray();
        }

        /// <summary>
        /// The first pattern matches cmid right after the prefix, the second matches it after a
        /// later underscore; Union drops names matched by both.
        /// </summary>
        private string[] GetPipeFileNames(ulong cmid)
        {
            var q1 = _FileHandler.GetFiles(Configuration.ExecutingApplicationDirectory,
                        $"_pipe_{cmid}_*.bin");
            var q2 = _FileHandler.GetFiles(Configuration.ExecutingApplicationDirectory,
                $"_pipe_*_{cmid}_*.bin");
            return q1.Union(q2).ToArray();
        }

        /// <summary>
        /// Prefix match on sender, receiver and creation second; the trailing wildcard covers the
        /// range part.
        /// </summary>
        private string[] GetPipeFileNames(ulong fromCmId, ulong toCmId, ulong creationTime)
        {
            return
                _FileHandler.GetFiles(Configuration.ExecutingApplicationDirectory,
                    $"_pipe_{fromCmId}_{toCmId}_{creationTime}*.bin").ToArray();
        }

        /// <summary>
        /// Converts to whole seconds of Windows file time, the unit used in the names; e.g.
        /// 132500000017500000 ticks becomes 13250000001.
        /// </summary>
        private string[] GetPipeFileNames(ulong fromCmId, ulong toCmId, DateTime creationTime)
        {
            return GetPipeFileNames(fromCmId, toCmId, (ulong)creationTime.ToFileTimeUtc() / TimeSpan.TicksPerSecond);
        }

        /// <summary>
        /// Lazy iterator that loads the pipe's stored messages from fromSn onward into the transmit
        /// queue, yielding each sequence number as it is set, and -1 when nothing was loaded or a
        /// read failed. Files are read in sorted order and opened only when the enumerator reaches
        /// them, so the caller can pause between messages.
        /// </summary>
        public IEnumerable<int> ReloadMessagesFromFile(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime,
            Sn fromSn)
        {
            var result = -1;
            var pipeFileNames = GetPipeFileNames(fromOtaCmId, toOtaCmId, creationTime);
            if (pipeFileNames.Length == 0)
            {
                //If none, we are done
                yield return result;
            }
            var cmp = new PipeFilesSorter();
            //Sort the files by age
            Array.Sort(pipeFileNames, cmp);
            //Loop over the files
            foreach (var fn in pipeFileNames)
            {
                //Get the info parts of the filename
                uint nextInFileSn;
                GetPipeInfoPartsFromFileName(fn, out nextInFileSn);
                // Files whose range ends at or below fromSn hold nothing wanted and are not
                // opened. Example: fromSn 30 skips _10_30_ and opens _30_55_.
                if (nextInFileSn > fromSn.Value)
                {
                    using (var binaryFilestream = _FileHandler.Open(fn, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var bin = new BinaryReader(binaryFilestream))
                        {
                            //Read time stamp
                            var lastChanged = DateTime.FromFileTimeUtc(bin.ReadInt64());
                            //Read machine serial and name
                            var machineName = bin.ReadString();
                            var machineSerial = bin.ReadString();

                            //Read number of messages
                            var num = bin.ReadInt32();
                            var messageCount = 0;
                            while (messageCount < num)
                            {
                                messageCount++;
                                var sn = (uint)0;
                                OtaMessageBase otaMessage = null;
                                try
                                {
                                    sn = bin.ReadUInt32();
                                    var dataLength = bin.ReadInt32();
                                    var dataBytes = bin.ReadBytes(dataLength);
                                    // Records below fromSn are read past to keep the stream
                                    // aligned but are neither deserialized nor set; they still
                                    // count toward num.
                                    if (sn >= fromSn.Value)
                                    {
                                        OtaMessageFormatter.Deserialize(dataBytes, out otaMessage);
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception x)
                                {
                                    // A failed read ends this file only; the result becomes -1 and
                                    // the next file is still tried.
                                    ApplicationLog.WriteError(x);
                                    result = -1;
                                    break;
                                }
                                // The message is handed to the transmit handler before the yield,
                                // so it is queued by the time the caller sees its number.
                                otaTransmitHandler.SetMessage(fromOtaCmId, toOtaCmId, creationTime, sn, otaMessage);
                                result = (int)sn;
                                yield return result;
                                // Only the current file is abandoned; while the flag stays set,
                                // each remaining file still yields at most one message before this
                                // check ends it.
                                if (stopReload)
                                {
                                    break;
                                }
                            }
                        }

                    }
                }
            }
            // Last value: the last sequence number loaded, or -1.
            yield return result;
        }

        /// <summary>
        /// Drains reloadEnumerator to its end with stopReload set, so the iterator leaves its using
        /// blocks and closes its open file, then clears both fields so a new reload can start. With
        /// no reload running it only resets the fields.
        /// </summary>
        private void FinalizeReloaderEnumerator()
        {
            //The reloading of pipe files needs to be stopped if we are extending the pipe file that is currently being reloaded
            stopReload = true;
            //Let the reloader clean up
            do
            {
            } while (reloadEnumerator != null && reloadEnumerator.MoveNext());
            stopReload = false;
            reloadEnumerator = null;
        }

        /// <summary>
        /// Returns false with empty outputs during a restore. For pipes whose sender is another
        /// unit, first loads stored messages from file into the transmit queue, then lets the base
        /// class select the messages to send.
        /// </summary>
        protected override bool GetOtaMessagesFromTxQueue(ulong fromOtaCmId, ulong toOtaCmId, DateTime creationTime,
            Sn txSnSink,
            Sn txSnTop, out OtaMessageBase[] messages, out int totalNumberOfMessagesLeft, out uint messagesStartTxSn)
        {
            messages = null;
            totalNumberOfMessagesLeft = 0;
            messagesStartTxSn = 0;
            if (restoreTxQueueInfos)
            {
                return false;
            }
            var qKey = OtaQueueHandler.GetKey(fromOtaCmId, toOtaCmId, creationTime);
            // The first sequence number after the sink, where loading from file starts.
            var sn = txSnSink + 1;
            // Loading from file happens only when the pipe's sender differs from this unit.
            if (fromOtaCmId != CmId) //Only reload messages if local id is the sender
            {
                ResetOtherTxQueueMessages(fromOtaCmId, toOtaCmId);
                //Check if the reload needs interuption
                if (string.IsNullOrEmpty(previousPipeId) == true || qKey != previousPipeId)
                {
                    // A reload of another pipe, or with no recorded pipe, is drained and dropped
                    // first; for the same pipe the paused iterator continues where it stopped.
                    FinalizeReloaderEnumerator();
                }
                if (reloadEnumerator == null)
                {
                    //Start the reload
                    reloadEnumerator =
                        ReloadMessagesFromFile(fromOtaCmId, toOtaCmId, creationTime, sn)
                            .GetEnumerator();
                }
                //Now, loop over the reloaded messages and poke me
                while (reloadEnumerator.MoveNext())
                {
                    // Each loaded message keeps the session with the receiver maintained.
                    _sessionInfo.MaintainSession(toOtaCmId);
                    // Stops once a yielded number reaches sn plus the limit. Example: sink 99
                    // gives sn 100 and, with a limit of 50, loading stops after 150 is set; -1
                    // never meets the bound, so on failure the iterator runs to its end.
                    if (reloadEnumerator.Current >= sn.Value + maximumNumberOfOtaMessagesInEachPutRequest)
                    {
                        break;
                    }
                }
            }
            //Send the messages that are prepared
            var res = base.GetOtaMessagesFromTxQueue(fromOtaCmId, toOtaCmId, creationTime, txSnSink, txSnTop, out messages, out totalNumberOfMessagesLeft, out messagesStartTxSn);
            //Save the key for the queue that we are working on
            previousPipeId = qKey;
            // previousPipeId now holds this pipe's key, so the next call can tell whether
            // reloadEnumerator belongs to the same pipe.
            return res;
        }

        /// <summary>
        /// Resets the transmit handler only; the pipe files and the reload fields here are left as
        /// they are.
        /// </summary>
        public void Reset()
        {
            otaTransmitHandler.Reset();
        }

    }
}
