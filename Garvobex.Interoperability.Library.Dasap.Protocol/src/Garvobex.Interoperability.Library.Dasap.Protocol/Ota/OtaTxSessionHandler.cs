using System;
using System.Collections;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	/// <summary>
	/// Provides storage for saving or handling the last sent sn number or other Ota Tx session data to create reconnect behaivors.
	/// </summary>
	public class OtaTxSessionHandler
	{
		#region Private member fields and methods

		/// <summary>
		/// Instance for storage of Tx keys.
		/// </summary>
		private Dictionary<string, uint> otaTxSession;

		/// <summary>
		/// Creates a Key from the specified Pair.
		/// </summary>
		/// <param name="serverCmId">Server Id.</param>
		/// <param name="fromOtaCmId">From Ota Service key.</param>
		/// <param name="toOtaCmId">To Ota Service Key.</param>
		/// <returns>Created key.</returns>
		private string GetKey(ulong serverCmId, ulong fromOtaCmId, ulong toOtaCmId)
		{
			//Key delimiter is ':' in this case
			return string.Format("{0}:{1}:{2}", serverCmId, fromOtaCmId, toOtaCmId);

		}

		/// <summary>
		/// Converts the key to OTA numbers, key delimiter ':'
		/// </summary>
		/// <param name="key">Key to use.</param>
		/// <param name="serverCmId">Server CmId returned.</param>
		/// <param name="fromOtaCmId">From (local) CmId returned.</param>
		/// <param name="toOtaCmId">To_remote CmId returned.</param>
		private void KeyToValues(string key, out ulong serverCmId, out ulong fromOtaCmId, out ulong toOtaCmId)
		{
			// Keys only come from GetKey, so they always have three decimal parts, for example
			// "7:12:34" gives 7, 12 and 34. Any other shape makes Convert.ToUInt64 throw
			// FormatException or the indexing throw IndexOutOfRangeException.
			string[] keySplit = key.Split(":".ToCharArray());
			serverCmId = Convert.ToUInt64(keySplit[0]);
			fromOtaCmId = Convert.ToUInt64(keySplit[1]);
			toOtaCmId = Convert.ToUInt64(keySplit[2]);
		}

		#endregion
	
		/// <summary>
		/// Instantiates the SessionHandler for Ota message Tx/Rx.
		/// </summary>
		public OtaTxSessionHandler()
		{
			otaTxSession = new Dictionary<string, uint>();
		}

		/// <summary>
		/// Getter method for last assigned Sn for specified Pair.
		/// </summary>
		/// <param name="serverCmId">Server Id.</param>
		/// <param name="fromOtaCmId">From Ota Service key.</param>
		/// <param name="toOtaCmId">To (remote) Ota Service Key.</param>
		/// <returns>Last sn assigned.</returns>
		public uint GetSentUpToSN(ulong serverCmId, ulong fromOtaCmId, ulong toOtaCmId)
		{
			// A pair that was never set, or was removed, reads as 0, the same as a stored 0.
			uint r = 0;
			// Every read and write of the dictionary takes this lock, because Dictionary is not
			// safe for concurrent use.
			lock (otaTxSession)
			{
				string key = GetKey(serverCmId, fromOtaCmId, toOtaCmId);
				if (otaTxSession.ContainsKey(key))
				{
					r = otaTxSession[key];
				}
			}
			return r;
		}

		/// <summary>
		/// Setter method for the last assigned Sn for specified Pair.
		/// </summary>
		/// <param name="serverCmId">Server Id.</param>
		/// <param name="fromOtaCmId">From Ota Service key.</param>
		/// <param name="toOtaCmId">To Ota Service Key.</param>
		/// <param name="sentUpToSn">Sequence number sent up to.</param>
		public void SetSentUpToSN(ulong serverCmId, ulong fromOtaCmId, ulong toOtaCmId, uint sentUpToSn)
		{
			lock (otaTxSession)
			{
				string key = GetKey(serverCmId, fromOtaCmId, toOtaCmId);
				// Overwrites any earlier value without checking that the sequence number grows.
				otaTxSession[key] = sentUpToSn;
			}
		}

		/// <summary>
		/// Removes the key, leading to a new OtaQueueItem will be assigned.
		/// </summary>
		/// <param name="serverCmId">Server Id.</param>
		/// <param name="fromOtaCmId">From Ota Service key.</param>
		/// <param name="toOtaCmId">To Ota Service Key.</param>
		public void RemoveSN(ulong serverCmId, ulong fromOtaCmId, ulong toOtaCmId)
		{
			lock (otaTxSession)
			{
				string key = GetKey(serverCmId, fromOtaCmId, toOtaCmId);
				// Removing a key that is not present does nothing.
				otaTxSession.Remove(key);
			}
		}

		/// <summary>
		/// Clears all data for the given Server ON.
		/// </summary>
		/// <param name="serverCmIdToClear">Server CMID.</param>
		public void ClearDataForServer(ulong serverCmIdToClear)
		{
			lock (otaTxSession)
			{
				// The cast boxes the enumerator, which lets the variable be replaced after a
				// removal.
				IDictionaryEnumerator idEnumerator = (IDictionaryEnumerator)otaTxSession.GetEnumerator();
				while (idEnumerator.MoveNext())
				{
					string keyString = (string)idEnumerator.Key;

					ulong serverCmId = 0;
					ulong fromOtaCmId = 0;
					ulong toOtaCmId = 0;

					KeyToValues(keyString, out serverCmId, out fromOtaCmId, out toOtaCmId);

					if (serverCmId == serverCmIdToClear)
					{
						otaTxSession.Remove(keyString);
						// Removing an entry invalidates the running enumerator, so a fresh one is
						// taken and the scan restarts from the first key. Keys already checked are
						// parsed again, so many matches cost quadratic time.
						idEnumerator = (IDictionaryEnumerator)otaTxSession.GetEnumerator();
					}
				}
			}
		}

		/// <summary>
		/// Overrided to string method.
		/// </summary>
		/// <returns>Returns string representation of object.</returns>
		public override string ToString()
		{
			string retval = "";

			lock (otaTxSession)
			{
				foreach (KeyValuePair<string, uint> keyValuePair in otaTxSession)
				{
					string key = keyValuePair.Key;
					uint value = keyValuePair.Value;
					retval += string.Format("ServerCmId:FromOtaCmId:ToOtaCmId={0}, SentUpToSN={1}",
						OtaUtils.KeyToHexCmIdString(key),
						value);
				}
			}
			return retval;
		}
	}
}
