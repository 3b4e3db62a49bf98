using System;
using System.Globalization;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
	/// <summary>
	/// Class for holding trend configurations.
	/// </summary>
	public class MachineTrendConfig
	{
		#region Private members
		/// <summary>
		/// The same format and culture are used for parsing and serializing, so Serialize output
		/// parses back, but sub-second parts are dropped. Parsed times have
		/// DateTimeKind.Unspecified, not Utc.
		/// </summary>
		private const string ARTIQ_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss";
		private CultureInfo usCultureInfo = new CultureInfo("en-US");
		#endregion Private members

		#region Public members
		/// <summary>Start UTC time for when the trend should start.</summary>
		public System.DateTime UtcStartTime;
		/// <summary>Stop Utc time for when the trend should stop.</summary>
		public System.DateTime UtcStopTime;
		/// <summary>Sample interval of trend in seconds.</summary>
		public int SampleInterval;
		#endregion Public members

		/// <summary>
		/// Constructor with config properties.
		/// </summary>
		/// <param name="sampleIntervalInSeconds">Sample interval in seconds.</param>
		/// <param name="startUtcTime">Start time in UTC of trend.</param>
		/// <param name="endUtcTime">End time in UTC of trend.</param>
		public MachineTrendConfig(int sampleIntervalInSeconds, System.DateTime startUtcTime, System.DateTime endUtcTime)
		{
			UtcStartTime = startUtcTime;
			UtcStopTime = endUtcTime;
			SampleInterval = sampleIntervalInSeconds;
		}

		/// <summary>
		/// Constructor from a serialized config string.
		/// <para>Format is interval;utcStartTime;utcStopTime</para>
		/// </summary>
		/// <param name="serializedStringObj">Serialized config string.</param>
		public MachineTrendConfig(object serializedStringObj)
		{
			// Fewer than three ';'-separated parts throws IndexOutOfRangeException and extra parts
			// are ignored. A malformed number or time throws FormatException.
			string[] splitted = Convert.ToString(serializedStringObj).Split(';');
			SampleInterval = Int32.Parse(splitted[0]);
			UtcStartTime = DateTime.ParseExact(splitted[1], ARTIQ_DATETIME_FORMAT, usCultureInfo);
			UtcStopTime = DateTime.ParseExact(splitted[2], ARTIQ_DATETIME_FORMAT, usCultureInfo);
		}

		/// <summary>
		/// Serialize members to a string.
		/// <para>Format is interval;utcStartTime;utcStopTime</para>
		/// </summary>
		/// <returns>Serialized string.</returns>
		public string Serialize()
		{
			return string.Format("{0};{1};{2}",SampleInterval, UtcStartTime.ToString(ARTIQ_DATETIME_FORMAT, usCultureInfo), UtcStopTime.ToString(ARTIQ_DATETIME_FORMAT, usCultureInfo));
		}
	}
}
