/*
 * Persists OTA transmit queues and their sequence-number state in two files in the application
 * directory so they survive a restart. The constructor subscribes to the queue handler's enqueue
 * and dequeue events and runs RecoverQueue once in startup mode, which reloads per-queue sinks and
 * replays still-live items into the handler. Afterwards each enqueue on an own queue appends a
 * binary record to the queue file, and both events append a text snapshot of all queues to the SN
 * file. Each file is compacted by renaming it to a temp file, reading it back and rewriting only
 * live content. File access is serialized by locking on the type object.
 */
using System;
using Garvobex.Interoperability.Library.Dasap.Protocol.Logic;
using NLog;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;





namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	public class OtaQueuePersistenceHandler
	{

        /// <summary>
        /// Shared by all instances; the value is stored only while the current prefix is non-null.
        /// Each instance reads it once when first building its paths, which the constructor already
        /// does, so set it before construction.
        /// </summary>
        public static string FileNamePrefix
        {
            set {
                if(filenamePrefix != null)
                {
                    filenamePrefix = value;
                }
            }
            get
            {
                return filenamePrefix;
            }
        }

        private static string filenamePrefix = "";

        /// <summary>
        /// One queue's persisted state, written as "key,sink,next,ticks" with the ticks in hex: key
        /// "A", sink 5, next 6 and 255 ticks give "A,5,6,FF", so keys must not contain ',' or ';'.
        /// </summary>
        struct SnInfo
        {
            public string queueKey;
            public uint SnSink;
            public uint nextSN;
            public DateTime queueCreateUTC;

           	public SnInfo(string recoverdString)
			{
				string[]  recoveredSnInfo = recoverdString.Split(',');
				// A record without exactly four fields yields an empty key, zeros and
				// DateTime.MinValue; a non-numeric field still throws.
				if(recoveredSnInfo.Length == 4)
				{
					queueKey = recoveredSnInfo[0];
					SnSink = Convert.ToUInt32(recoveredSnInfo[1]);
					nextSN = Convert.ToUInt32(recoveredSnInfo[2]);

					queueCreateUTC = new DateTime(Int64.Parse(recoveredSnInfo[3],System.Globalization.NumberStyles.HexNumber));
				}
				else
				{
					queueKey = "";
					SnSink = 0;
					nextSN = 0;
					queueCreateUTC = DateTime.MinValue;
				}
			}

			public string ToString()
			{
				return this.queueKey+","+this.SnSink+","+this.nextSN+","+this.queueCreateUTC.Ticks.ToString("X2") ;
			}
        }

		public class SequenseNumberHandler
		{
            public string[] GetQueueNames()
            {
                string[] queues = new string[_sequenseNumbersArray.Count];

                for (int i = 0; i < queues.Length; i++)
				{
					_sequenseNumbersArray.Keys.CopyTo(queues, 0);
				}
                return queues;
            }

			readonly Dictionary<string, SnInfo> _sequenseNumbersArray = new Dictionary<string, SnInfo>();

			public void SetSequenseNumber(string queueKeyName, uint sequenseNumberSink, uint nextSequenseNumber, DateTime queueCreateUTC)
			{
				SnInfo snInfo;

				if (_sequenseNumbersArray.ContainsKey(queueKeyName))
				{
					snInfo = _sequenseNumbersArray[queueKeyName];
					snInfo.SnSink = sequenseNumberSink;
					snInfo.nextSN = nextSequenseNumber;
					snInfo.queueCreateUTC = queueCreateUTC;
					_sequenseNumbersArray[queueKeyName] = snInfo;
				}
				else
				{
					snInfo = new SnInfo() 
                        { queueKey = queueKeyName,
                          SnSink = sequenseNumberSink, 
                          nextSN = nextSequenseNumber, 
                          queueCreateUTC = queueCreateUTC };

					_sequenseNumbersArray.Add(queueKeyName, snInfo);
				}
			}

			/// <summary>
			/// An unknown key yields sink 0, next 1 and DateTime.MinValue, the state of a queue
			/// that has sent nothing.
			/// </summary>
			public void GetSequenseNumber(string queueKeyName, out Sn sequenseNumberSink, out Sn nextSequenseNumber, out DateTime queueCreateUTC)
			{
				queueCreateUTC = DateTime.MinValue;

				if (_sequenseNumbersArray.ContainsKey(queueKeyName))
				{
					SnInfo snInfo = _sequenseNumbersArray[queueKeyName];
					sequenseNumberSink = new Sn(snInfo.SnSink);
					nextSequenseNumber = new Sn(snInfo.nextSN);
					queueCreateUTC = snInfo.queueCreateUTC;
				}
				else
				{
					sequenseNumberSink = new Sn(0);
					nextSequenseNumber = new Sn(1);
				}
			}

			public Sn GetSequenseNumberSink(string queueKeyName)
			{
				GetSequenseNumber(queueKeyName, out Sn sequenseNumberSink, out Sn nextSequenseNumber, out DateTime queueCreateUTC);
				return sequenseNumberSink;
			}
			public Sn GetNextSequenseNumber(string queueKeyName)
			{
				GetSequenseNumber(queueKeyName, out Sn sequenseNumberSink, out Sn nextSequenseNumber, out DateTime queueCreateUTC);
				return nextSequenseNumber;
			}

			/// <summary>
			/// Skips empty pieces such as the one after the trailing ';'. Keys already in the map
			/// are not overwritten, so in-memory state wins over the file.
			/// </summary>
			public void SetSequenseNumberFromRecoveredString(string recoveredString)
			{
				if(recoveredString != string.Empty)
				{
					string[] recoveredPairs = recoveredString.Split(';');

					for (int i = 0; i < recoveredPairs.Length; i++)
					{
						if(recoveredPairs[i].Length > 0)
						{
							SnInfo snInfo = new SnInfo(recoveredPairs[i]);

							if (!_sequenseNumbersArray.ContainsKey(snInfo.queueKey))
							{
								_sequenseNumbersArray.Add(snInfo.queueKey, snInfo);
							}
						}
					}
				}
			}

			/// <summary>
			/// Each record is followed by ';', e.g. "A,5,6,FF;B,0,1,FF;" for two queues.
			/// </summary>
			public string GetSequenceNumbersString()
			{
				string sNString = string.Empty;

				foreach (KeyValuePair<string, SnInfo> entry in _sequenseNumbersArray)
				{
					sNString += entry.Value.ToString() + ";";
				}
				return sNString;
			}

			public int GetPersistedQueuesCount()
			{
				return _sequenseNumbersArray.Count;
			}

			
		}

		private OtaQueueHandler queueHandler;
        private IDasapConfiguration _Configuration;

        string _filePathSNPersistenceFile = "";
        string _filePathSNPersistenceTempFile = "";

        string _filePathQueuePersistenceFile = "";
        string _filePathQueuePersistenceTempFile = "";

		//Handle the SN so that we  can recover them after reset
		private SequenseNumberHandler sequenseNumberHandler = new SequenseNumberHandler();

		/// <summary>
		/// Reset replaces this instance, so a reference obtained earlier goes stale.
		/// </summary>
		public SequenseNumberHandler TestSequensNubmerHandler
		{
			get
			{
				return sequenseNumberHandler;
			}
		}

		/// <summary>
		/// Built on first use from the configured directory, the static prefix and a fixed name,
		/// then cached, so later prefix changes do not move this instance's files; the three paths
		/// below work the same way.
		/// </summary>
		string FilePathSNPersistenceFile
		{
			get
			{
				if (_filePathSNPersistenceFile == "")
				{
					_filePathSNPersistenceFile = _Configuration.ExecutingApplicationDirectory + Path.DirectorySeparatorChar + filenamePrefix + "TxSn.txt";
				}
				return _filePathSNPersistenceFile;
			}
		}

		string FilePathSNPersistenceTempFile
		{
			get
			{
				if (_filePathSNPersistenceTempFile == "")
				{
					_filePathSNPersistenceTempFile = _Configuration.ExecutingApplicationDirectory + Path.DirectorySeparatorChar + filenamePrefix + "TxSnTemp.txt";
				}
				return _filePathSNPersistenceTempFile;
			}
		}

		string FilePathQueuePersistenceFile
		{
			get
			{
				if (_filePathQueuePersistenceFile == "")
				{
					_filePathQueuePersistenceFile = _Configuration.ExecutingApplicationDirectory + Path.DirectorySeparatorChar+ filenamePrefix + "TxQueue.txt";
				}
				return _filePathQueuePersistenceFile;
			}
		}

		string FilePathQueuePersistenceTempFile
		{
			get
			{
				if (_filePathQueuePersistenceTempFile == "")
				{
					_filePathQueuePersistenceTempFile = _Configuration.ExecutingApplicationDirectory + Path.DirectorySeparatorChar + filenamePrefix + "TxQueueTemp.txt";
				}
				return _filePathQueuePersistenceTempFile;
			}
		}

		/// <summary>
		/// -1 means not read yet; the configured threshold is then cached.
		/// </summary>
		int _garbageMessageCountBeforeRewrite = -1;

		int GarbageMessageCountBeforeRewrite
		{
			get
			{
				if(_garbageMessageCountBeforeRewrite == -1)
				{
					_garbageMessageCountBeforeRewrite = _Configuration.PersistenceTimesBeforeRewrite; 
				}
				return _garbageMessageCountBeforeRewrite;
			}
		}

		/// <summary>
		/// True only during the constructor's recovery: live items are then injected into the queue
		/// handler instead of re-appended, and dead records are counted.
		/// </summary>
		bool IsStartUpRecovery;
		/// <summary>
		/// While false, AfterEnqueue skips the SN snapshot and AfterDequeue does nothing.
		/// </summary>
		bool persistencyOfSNEnabled = true;
		/// <summary>
		/// Cleared during RecoverQueue because it calls PersistQueueItem, which would otherwise
		/// start a nested compaction.
		/// </summary>
		bool rewriteEnabled = true;

		/// <summary>
		/// Count of queue-file records already consumed, judged against each queue's sink.
		/// </summary>
		uint garbageMessageCount; 
		int _persistenceTimesBeforeRewriteCounter = 0;

		[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "AfterEnqueueHandler", Justification = "The OtaTxQueueAfterEnqueueHandler is to be treated as a delegate")]
		readonly OtaTxQueueAfterEnqueueHandler AfterEnqueueHandler;
		[SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "AfterDequeueHandler", Justification = "The OtaTxQueueAfterDequeueHandler is to be treated as a delegate")]
		readonly OtaTxQueueAfterDequeueHandler AfterDequeueHandler;

		public OtaQueuePersistenceHandler(OtaQueueHandler queueHandler, IDasapConfiguration configuration)
		{
			this.queueHandler = queueHandler;
            this._Configuration = configuration;
			AfterEnqueueHandler = AfterEnqueue;
			AfterDequeueHandler = AfterDequeue;
			this.queueHandler.AfterEnqueue += AfterEnqueueHandler;
			this.queueHandler.AfterDequeue += AfterDequeueHandler;

			IsStartUpRecovery = true;
			RecoverQueue();
			IsStartUpRecovery = false;
		}

		~OtaQueuePersistenceHandler()
		{
			queueHandler.AfterEnqueue -= AfterEnqueueHandler;
			queueHandler.AfterDequeue -= AfterDequeueHandler;
		}

		/// <summary>
		/// Runs RecoverQueue outside startup mode, so surviving items are re-persisted rather than
		/// added to the new handler.
		/// </summary>
		public OtaQueueHandler QueueHandler
		{
			set
			{
				queueHandler.AfterEnqueue -= AfterEnqueueHandler;
				queueHandler.AfterDequeue -= AfterDequeueHandler;

				queueHandler = value;

				queueHandler.AfterEnqueue += AfterEnqueueHandler;
				queueHandler.AfterDequeue += AfterDequeueHandler;

				RecoverQueue();

			}
			get
			{
				return queueHandler;
			}

		}
		/// <summary>
		/// RecoverQueueFromFile resets garbageMessageCount and, outside startup, counts nothing, so
		/// after a compaction the count restarts at zero.
		/// </summary>
		private void RewriteFiles()
		{
			if (rewriteEnabled && garbageMessageCount > GarbageMessageCountBeforeRewrite)
			{
				RecoverQueue();
				_persistenceTimesBeforeRewriteCounter = 0;
			}
		}

		[Obsolete("Only use this for debug purposes")]
		public void ForceRewriteFiles()
		{
			RecoverQueue();
			RewriteSNPersistanceFile();
			_persistenceTimesBeforeRewriteCounter = 0;
		}

		[Obsolete("Use this for test and debug purposes only!")]
		public void Reset()
		{
			File.Delete(FilePathQueuePersistenceFile);
			File.Delete(FilePathQueuePersistenceTempFile);
			File.Delete(FilePathSNPersistenceFile);
			File.Delete(FilePathSNPersistenceTempFile);
			_persistenceTimesBeforeRewriteCounter = 0;
			sequenseNumberHandler = new SequenseNumberHandler();
			queueHandler.Reset();
		}

		/// <summary>
		/// Only the last line is ever read back, so older lines are dead until
		/// RewriteSNPersistanceFile compacts the file; write failures are swallowed.
		/// </summary>
		public void PersistSN()
		{
			try
			{

				lock (typeof(OtaQueuePersistenceHandler))
				{
					using (StreamWriter fileRow = File.AppendText(FilePathSNPersistenceFile))
					{
						fileRow.WriteLine(sequenseNumberHandler.GetSequenceNumbersString());
						fileRow.Close();
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// If only the temp file survives an interrupted compaction, the rewrite rebuilds the main
		/// file before it is read.
		/// </summary>
		public void RecoverSequenceNumbers()
		{
			lock (typeof(OtaQueuePersistenceHandler))
			{
				if (!File.Exists(FilePathSNPersistenceFile))
				{
					RewriteSNPersistanceFile();
				}

				RecoverSNFromFile(FilePathSNPersistenceFile);
			}
		}

		/// <summary>
		/// Each line is a full snapshot, so only the last one is parsed.
		/// </summary>
		private void RecoverSNFromFile(string file)
		{
			try
			{
				if (File.Exists(file))
				{
					using (StreamReader fileRow = File.OpenText(file))
					{
						string recoveredString = string.Empty;

						while (fileRow.Peek() != -1)
						{
							recoveredString = fileRow.ReadLine();
						}
                        sequenseNumberHandler.SetSequenseNumberFromRecoveredString(recoveredString);
						fileRow.Close();
					}

					// RecoverQueue compacts the SN file before the queue file, so at startup each
					// queue's sink and creation time reach the handler before its items are
					// replayed.
					if (IsStartUpRecovery)
					{
						foreach (string queueKeyName in this.sequenseNumberHandler.GetQueueNames())
						{
							sequenseNumberHandler.GetSequenseNumber(queueKeyName, out Sn sequenseNumberSink, out Sn nextSequenseNumber, out DateTime queueCreateUTC);
							queueHandler.UpdateTxQueue(queueKeyName, sequenseNumberSink.Value, queueCreateUTC);
						}
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Compacts the SN file to one line. An existing temp file means an earlier compaction
		/// stopped midway, so the main file may be partial and is deleted; otherwise the main file
		/// is renamed to the temp name. State is read from the temp file, written fresh by
		/// PersistSN, and the temp file removed.
		/// </summary>
		void RewriteSNPersistanceFile()
		{
			try
			{
				if (!File.Exists(FilePathSNPersistenceFile) && !File.Exists(FilePathSNPersistenceTempFile))
				{
					return;
				}

				if (File.Exists(FilePathSNPersistenceFile) && !File.Exists(FilePathSNPersistenceTempFile))
				{
					File.Move(FilePathSNPersistenceFile, FilePathSNPersistenceTempFile);
				}
				else if (File.Exists(FilePathSNPersistenceTempFile))
				{
					File.Delete(FilePathSNPersistenceFile);
				}

				RecoverSNFromFile(FilePathSNPersistenceTempFile);
				PersistSN();
				File.Delete(FilePathSNPersistenceTempFile);
			}
			catch (Exception)
			{
			}
		}

		public void PersistQueueItem(OtaQueueItem item, string queueKeyName)
		{
			lock (typeof(OtaQueuePersistenceHandler))
			{
				var buffer = OtaMessageFormatter.Serialize(new OtaMessageBase[] { item.Message });

				using (FileStream fileStreamToWrite = new FileStream(FilePathQueuePersistenceFile, FileMode.Append, FileAccess.Write))
				using (BinaryWriter writer = new BinaryWriter(fileStreamToWrite))
				{
					writer.Write(queueKeyName);
					writer.Write(BitConverter.GetBytes(item.SequenceNumber));
					writer.Write(BitConverter.GetBytes(item.CreatedUtcTime.Ticks));
					writer.Write(BitConverter.GetBytes(buffer.Length));
					writer.Write(buffer);
					fileStreamToWrite.Close();
				}
				RewriteFiles();
			}
		}

		/// <summary>
		/// Record layout read back by RecoverQueueFromFile: the key as a length-prefixed
		/// BinaryWriter string, a 4-byte sequence number, 8-byte creation ticks, a 4-byte payload
		/// length and the payload bytes. RecoverQueueFromFile calls this overload during
		/// compaction, possibly under the lock already held by the triggering call, which Monitor
		/// allows on the same thread.
		/// </summary>
		public void PersistQueueItem(Sn sequenceNumber, long createdUtcTimeTicks, byte[] messageBuffer, string queueKeyName)
		{
			lock (typeof(OtaQueuePersistenceHandler))
			{
				using (FileStream fileStreamToWrite = new FileStream(FilePathQueuePersistenceFile, FileMode.Append, FileAccess.Write))
				using (BinaryWriter writer = new BinaryWriter(fileStreamToWrite))
				{
					writer.Write(queueKeyName);
					writer.Write(BitConverter.GetBytes(sequenceNumber.Value));
					writer.Write(BitConverter.GetBytes(createdUtcTimeTicks));
					writer.Write(BitConverter.GetBytes(messageBuffer.Length));
					writer.Write(messageBuffer);
					fileStreamToWrite.Close();
				}
				RewriteFiles();
			}
		}


		/// <summary>
		/// Compacts the SN file first so the sinks used to judge records are current, then applies
		/// the same temp-file steps to the queue file. Read errors are swallowed inside
		/// RecoverQueueFromFile, so the temp file is deleted after whatever part could be read.
		/// </summary>
		private void RecoverQueue()
		{
			try
			{
				rewriteEnabled = false;
				RewriteSNPersistanceFile();

				if (!File.Exists(FilePathQueuePersistenceFile) && !File.Exists(FilePathQueuePersistenceTempFile))
				{
					return;
				}

				if (File.Exists(FilePathQueuePersistenceFile) && !File.Exists(FilePathQueuePersistenceTempFile))
				{
					File.Move(FilePathQueuePersistenceFile, FilePathQueuePersistenceTempFile);
				}
				else if (File.Exists(FilePathQueuePersistenceTempFile))
				{
					File.Delete(FilePathQueuePersistenceFile);
				}

				RecoverQueueFromFile(FilePathQueuePersistenceTempFile);
				File.Delete(FilePathQueuePersistenceTempFile);
			}
			catch (Exception)
			{
			}
			finally
			{
				rewriteEnabled = true;
			}
		}

		private void RecoverQueueFromFile(string file)
		{
			if (File.Exists(file))
			{
				try
				{
					using (FileStream fileStreamToRead = new FileStream(file, FileMode.Open, FileAccess.Read))
					using (BinaryReader reader = new BinaryReader(fileStreamToRead))
					{
						try
						{

							garbageMessageCount = 0;
							persistencyOfSNEnabled = false;//Disable persistency during read from file

							// A record header cut short throws, which the inner catch turns into
							// the end of the loop with earlier records kept.
							while (reader.PeekChar()>-1)
							{
								string queueKeyName;
								Sn sequenceNumber;
								long createdUtcTimeTicks;
								int bufferLength;

									queueKeyName = reader.ReadString();
									sequenceNumber = new Sn( reader.ReadUInt32());
									createdUtcTimeTicks = reader.ReadInt64();
									bufferLength = reader.ReadInt32();
								
								var existingQueueMessageSn = sequenseNumberHandler.GetSequenseNumberSink(queueKeyName);

								var messageBuffer = reader.ReadBytes(bufferLength);
								// Live means after the queue's persisted sink in wraparound order:
								// with sink 5, record 6 is live and 3 to 5 are dead; a queue with
								// no stored state has sink 0.
								if (sequenceNumber > existingQueueMessageSn)
								{
#pragma warning disable DF0000 // Marks undisposed objects assinged to a field, originated from object creation.
									if (IsStartUpRecovery)
									{
										OtaMessageFormatter.Deserialize(messageBuffer, out OtaMessageBase[] otaMessage);
										queueHandler.AddOtaMessageToTxQueue(queueKeyName, otaMessage[0], sequenceNumber, new DateTime(createdUtcTimeTicks),existingQueueMessageSn);
									}
									else
									{
										PersistQueueItem(sequenceNumber, createdUtcTimeTicks, messageBuffer, queueKeyName);
									}
#pragma warning restore DF0000 // Marks undisposed objects assinged to a field, originated from object creation.
								}
								else
								{
									if (IsStartUpRecovery)
									{
										garbageMessageCount++;
									}
								}
							}

						}
						catch(Exception)
						{
						}
						finally 
						{
							fileStreamToRead.Close();
							persistencyOfSNEnabled = true;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public void AfterEnqueue(OtaTxQueue sender, string queueKeyName, OtaQueueItem enqueuedQueueItem)
		{
			OtaQueueHandler.KeyToValues(queueKeyName, out ulong fromCmId, out ulong toCmId, out DateTime creationUTCTime);

			// Only queues whose key encodes this handler's non-zero CmId as source are persisted;
			// the SN snapshot goes out before the item.
			if (fromCmId == queueHandler.CmId && fromCmId != 0)
			{
				if (persistencyOfSNEnabled)
				{
					sequenseNumberHandler.SetSequenseNumber(queueKeyName, sender.SnSink, sender.NextOtaMessageSn, sender.QueueCreationTime);
					PersistSN();
				}
				PersistQueueItem(enqueuedQueueItem, queueKeyName);
			}
		}

		public void AfterDequeue(OtaTxQueue sender, string queueKeyName)
		{
			if (persistencyOfSNEnabled)
			{
				OtaQueueHandler.KeyToValues(queueKeyName, out ulong fromCmId);

				if (fromCmId == queueHandler.CmId && fromCmId != 0)
				{
					Sn oldSn = sequenseNumberHandler.GetSequenseNumberSink(queueKeyName);
					// Distance the sink moved since the last snapshot: stored sink 10 and sender
					// sink 13 add 3 dead records, which RewriteFiles acts on at the next append.
					uint diffSn = Sn.Diff(new Sn(sender.SnSink), oldSn);
					garbageMessageCount += diffSn;
					sequenseNumberHandler.SetSequenseNumber(queueKeyName, sender.SnSink, sender.NextOtaMessageSn, sender.QueueCreationTime);
					PersistSN();
				}
			}
		}
	}
}
