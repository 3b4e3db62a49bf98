using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
	/// <summary>
	/// OtaMessage utilities.
	/// </summary>
	public class OtaUtils
	{
		private OtaUtils() {}
		
		#region Helper Functions

		/// <summary>
		/// Parses a string of known format of the form "cmid:cmid:cmid" and returns hexadecimal strung containing this tuple enclosed in ' and separated with : (Old format '...' is kept for compatibillty)
		/// </summary>
		/// <param name="key">Original string containg key.</param>
		/// <returns>Hex Parsed string.</returns>
		public static string KeyToHexCmIdString(string key)
		{
			// Only keys with exactly three parts are converted; any other count gives "-". Each
			// part is parsed as decimal, and Convert.ToUInt64 throws on non-numeric or too-large
			// parts. Example: "10:255:16" gives "'A':'FF':'10'".
			string[] stringSplit = key.Split(new char[] {':'});
			if (stringSplit.Length == 3)
			{
				ulong serverCmId = Convert.ToUInt64(stringSplit[0]);
				ulong fromOtaCmId = Convert.ToUInt64(stringSplit[1]);
				ulong toOtaCmId = Convert.ToUInt64(stringSplit[2]);
				return string.Format("'{0:X}':'{1:X}':'{2:X}'", serverCmId, fromOtaCmId, toOtaCmId);
			}
			return "-";
		}

		/// <summary>
		/// Converts a Unix Epoch OTA time (seconds since 1970-1-1 UTC) to a .Net object covering EpochTime.
		/// </summary>
		/// <param name="otaTime">Ota time in seconds since 1970.</param>
		/// <returns>Seconds since 1970 in DateTime.</returns>
		public static DateTime OtaTimeToDateTime(uint otaTime)
		{
			// A uint number of seconds spans about 136 years, so the result always fits in
			// DateTime. Example: 86400 gives one day after the epoch.
			TimeSpan tspan = TimeSpan.FromSeconds(otaTime);
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			return epoch.AddTicks(tspan.Ticks);
		}		
		
		/// <summary>
		/// Converts an Ota Time to general String representation.
		/// </summary>
		/// <param name="otaTime">Ota Time to convert.</param>
		/// <returns>String representation of specified time.</returns>
		public static string OTATimeToStringConvert(uint otaTime)
		{
			DateTime convertedOtaTime = OtaTimeToDateTime(otaTime);
			return convertedOtaTime.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Translates a DateTime to OTA time (seconds since 1970-1-1).
		/// </summary>
		/// <param name="dateTime">DateTime UTC to convert.</param>
		/// <returns>OTA 32-bit DateTime.</returns>
		public static uint DateTimeToOTATime(DateTime dateTime)
		{
			// This epoch has DateTimeKind.Unspecified and Subtract ignores Kind, so the input is
			// treated as UTC whatever its Kind. The cast drops fractional seconds.
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
			return (uint)(dateTime.Subtract(epoch)).TotalSeconds;	
		}

		/// <summary>
		/// Translates System.Dateime int format to OTA DateTime format.
		/// </summary>
		/// <param name="dateTime">DateTime to convert.</param>
		/// <returns>OTA 32-bit DateTime.</returns>
		public static uint DateTimeToOTADateTime(DateTime dateTime)
		{
			// Packs the fields into bits: year - 2000 in bits 26-31 (so 2000-2063), month in
			// 22-25, day in 17-21, hour in 12-16, minute in 6-11 and second in 0-5. Example: hour
			// 14, minute 30 and second 15 fill the low 17 bits with (14<<12)+(30<<6)+15 = 59279.
			return (uint)((0 + (((dateTime.Year - 2000) << 26))
				+ (dateTime.Month << 22)
				+ (dateTime.Day << 17)
				+ (dateTime.Hour << 12)
				+ (dateTime.Minute << 6)
				+ (dateTime.Second)));
		}

		
		/// <summary>
		/// Translates OTA DateTime format to System.Datetime .Net format.
		/// </summary>
		/// <param name="otaDateTime">Ota DateTime as uint value.</param>
		/// <returns>.NET DateTime object.</returns>
		public static DateTime OtaDateTimeToDateTime(uint otaDateTime)
		{
			// The masks use the same widths as DateTimeToOTADateTime. Out-of-range fields, such as
			// month 0 or day 0, make the DateTime constructor throw.
			int year = ((int)(otaDateTime >> 26) & ((1 << 6) - 1)) + 2000;
			int month = ((int)(otaDateTime >> 22) & ((1 << 4) - 1));
			int day = ((int)(otaDateTime >> 17) & ((1 << 5) - 1));
			int hour = ((int)(otaDateTime >> 12) & ((1 << 5) - 1));
			int min = ((int)(otaDateTime >> 6) & ((1 << 6) - 1));
			int sec = ((int)(otaDateTime) & ((1 << 6) - 1));

			try
			{
				return new DateTime(year, month, day, hour, min, sec, 0, DateTimeKind.Utc);
			}
			catch (System.Threading.ThreadAbortException abortEx)
			{
				throw abortEx;
			}
			catch (Exception)
			{
				ApplicationLog.WriteWarning("Error when converting OTADateTime to .NET DateTime. Setting time to Epoch DateTime. OtaDateTime: " + otaDateTime.ToString());
				return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			}
		}
		

		/// <summary>
		/// Converts an Ota DateTime to general String representation.
		/// </summary>
		/// <param name="otaDateTime">Ota DateTime to convert.</param>
		/// <returns>String representation of specified time.</returns>
		public static string OTADateTimeToStringConvert(uint otaDateTime)
		{
			DateTime convertedOtaTime = OtaDateTimeToDateTime(otaDateTime);
			return convertedOtaTime.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>
		/// Each reader advances index past what it reads. An unhandled type returns null and leaves
		/// index unchanged.
		/// </summary>
		public static object GetObjectFromStream(MachineDataType type, byte[] otaBytes, ref int index)
		{
			object rVal = null;
			switch (type)
			{
				case MachineDataType.String:
					rVal = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
					break;
				case MachineDataType.Boolean:
					rVal = ProtocolUtils.StreamToBool(otaBytes, ref index);
					break;
				case MachineDataType.Int32:
					rVal = ProtocolUtils.StreamToInt32(otaBytes, ref index);
					break;
				case MachineDataType.UInt32:
					rVal = ProtocolUtils.StreamToUInt32(otaBytes, ref index);
					break;
				case MachineDataType.UInt16:
					rVal = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
					break;
				case MachineDataType.Double:
					rVal = ProtocolUtils.StreamToDouble(otaBytes, ref index);
					break;
				case MachineDataType.TrendConfig:
					rVal = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
					break;
				case MachineDataType.Logset:
					rVal = ProtocolUtils.StreamToLogset(otaBytes, ref index);
					break;
				case MachineDataType.AnsiString:
					rVal = ProtocolUtils.StreamToUtf8String(otaBytes, ref index);
					break;
				default:
					break;
			}
			return rVal;
		}

		/// <summary>
		/// Retrieves the length of an ota object within an array.
		/// </summary>
		/// <param name="type">Machine data type of object to retrieve length for.</param>
		/// <param name="value">Ota object to retrieve length for.</param>
		/// <returns>Byte length of ota object.</returns>
		private static ushort GetByteLengthFromSingleObject(MachineDataType type, object value)
		{
			switch (type)
			{
				case MachineDataType.String:
					// Counts UTF-16 characters plus one, not encoded UTF-8 bytes, so non-ASCII
					// text can differ from the bytes on the wire.
					return Convert.ToUInt16(Convert.ToString(value).Length + 1);
				case MachineDataType.Boolean:
					return 1;
				case MachineDataType.Double:
					return Convert.ToUInt16((Utils.SystemDoubleToDasapString(Convert.ToDouble(value))).Length + 1);
				case MachineDataType.Int32:
					return 4;
				case MachineDataType.UInt32:
					return 4;
				case MachineDataType.UInt16:
					return 2;
				case MachineDataType.TrendConfig:
					return Convert.ToUInt16(Convert.ToString(value).Length + 1);
				case MachineDataType.Logset:
					return Convert.ToUInt16(Convert.ToString(value).Length + 1);
				case MachineDataType.AnsiString:
					return Convert.ToUInt16(Convert.ToString(value).Length + 1);
			}
			return 0;
		}

		/// <summary>
		/// Retrieves the length of an ota object within an array.
		/// </summary>
		/// <param name="value">Ota object to retrieve length for.</param>
		/// <returns>Byte length of ota object.</returns>
		private static ushort GetByteLengthFromSingleObject(object value)
		{
			// Chooses the size by runtime type. DateTime counts as 4 bytes, matching the 32-bit
			// OTA time, and unlisted types count as 0.
			if (value is byte || value is bool)
			{
				return 1;
			}
			else if (value is int || value is uint || value is System.DateTime)
			{
				return 4;
			}
			else if (value is string)
			{
				return Convert.ToUInt16(Convert.ToString(value).Length + 1);
			}
			else if (value is ushort || value is short)
			{
				return 2;
			}
			else if (value is double)
			{
				return Convert.ToUInt16((Utils.SystemDoubleToDasapString(Convert.ToDouble(value))).Length + 1);
			}
			return 0;
		}

		/// <summary>
		/// Retrieves the length of an array of ota objects.
		/// </summary>
		/// <param name="type">Machine data type of object to retrieve length for.</param>
		/// <param name="values">Array of ota objects to retrieve length for.</param>
		/// <returns>Byte length of ota objects.</returns>
		public static ushort GetByteLengthFromObject(MachineDataType type, params object[] values)
		{
			ushort byteSize = 0;
			if (values == null)
			{
				return 0;
			}
			foreach (object value in values)
			{
				// The sum is a ushort, so totals above 65535 wrap in an unchecked context.
				byteSize += GetByteLengthFromSingleObject(type, value);
			}
			return byteSize;
		}

		/// <summary>
		/// Retrieves the length of an array of ota objects.
		/// </summary>
		/// <param name="values">Array of ota objects to retrieve length for.</param>
		/// <returns>Byte length of ota objects.</returns>
		public static ushort GetByteLengthFromObject(params object[] values)
		{
			ushort byteSize = 0;
			foreach (object value in values)
			{
				byteSize += GetByteLengthFromSingleObject(value);
			}
			return byteSize;
		}
		#endregion
	}
}
