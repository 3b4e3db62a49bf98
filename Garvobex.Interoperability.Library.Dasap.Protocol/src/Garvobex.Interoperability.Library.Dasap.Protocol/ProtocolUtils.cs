/*
 * Encodes and decodes the protocol's binary fields. The StreamTo methods each read one value from
 * a byte array at an index passed by ref and move it forward, and the AddToStream overloads append
 * the matching encoding to a byte list. 16- and 32-bit integers and OTA times go least significant
 * byte first: bytes are combined high to low and then reversed by Swap. Strings and doubles are
 * zero-terminated text, and a logset is a UInt16 count followed by that many strings. Fields must
 * be read in the order they were written, since each read starts where the previous one stopped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using Garvobex.Interoperability.Library.Dasap.Protocol.Ota;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public class ProtocolUtils
    {
        /// <summary>
        /// Returns 0 and leaves index unchanged when fewer than two bytes remain, so a truncated
        /// stream reads as zero instead of throwing.
        /// </summary>
        public static UInt16 StreamToUInt16(Byte[] bytes, ref Int32 index)
        {
            if (index + 2 <= bytes.Length)
            {
                // The first byte ends up as the low one: {0x34, 0x12} combines to 0x3412, and the
                // swap turns that into 0x1234.
                UInt16 val = (UInt16)Swap(bytes[index] << 8 | bytes[index + 1], 2);
                index += 2;
                return val;
            }
            return 0;
        }

        /// <summary>
        /// Read Int16 value from bytestream. Index is increased by 2 every time this method is called.
        /// </summary>
        /// <param name="bytes"> byte array represent input bytestream</param>
        /// <param name="index">The index of first byte in bytestream that should be read</param>
        /// <returns>Int16 represenation of bytestream</returns>
        public static Int16 StreamToInt16(Byte[] bytes, ref Int32 index)
        {
            if (index + 2 <= bytes.Length)
            {
                // Same byte order as StreamToUInt16; the Int16 cast turns results from 0x8000 up
                // into negatives, so {0xFF, 0xFF} reads as -1.
                Int16 val = (Int16)Swap(bytes[index] << 8 | bytes[index + 1], 2);
                index += 2;
                return val;
            }
            return 0;
        }

        public static UInt32 StreamToUInt32(Byte[] bytes, ref Int32 index)
        {
            if (index + 4 <= bytes.Length)
            {
                // The index++ steps run left to right, so bytes[index] lands in the top byte
                // before Swap reverses all four: {0x78, 0x56, 0x34, 0x12} gives 0x78563412 and
                // then 0x12345678. Index moves by four only on this path.
                return (UInt32)Swap((bytes[index++] << 24) | (bytes[index++] << 16) | (bytes[index++] << 8) | bytes[index++], 4);
            }
            return 0;
        }

        public static UInt64 StreamToUInt64(Byte[] bytes, ref Int32 index)
        {
            if (index + 8 <= bytes.Length)
            {
                // BitConverter uses the host byte order rather than the explicit swap used for the
                // smaller types; AddToStream(UInt64) also uses BitConverter, so the two match on
                // the same platform.
                UInt64 val = BitConverter.ToUInt64(bytes, index);
                index += 8;
                return val;
            }
            return 0;
        }

        public static Int32 StreamToInt32(Byte[] bytes, ref Int32 index)
        {
            if (index + 4 <= bytes.Length)
            {
                // Signed form of StreamToUInt32 with the same byte order; a last byte of 0x80 or
                // more gives a negative result.
                return Swap((bytes[index++] << 24) | (bytes[index++] << 16) | (bytes[index++] << 8) | bytes[index++], 4);
            }
            return 0;
        }

        public static Byte StreamToByte(Byte[] bytes, ref Int32 index)
        {
            // Past the end it returns 0 and does not move index.
            if (index < bytes.Length)
            {
                return bytes[index++];
            }
            return 0;
        }

        public static Boolean StreamToBool(Byte[] bytes, ref Int32 index)
        {
            // Any nonzero byte counts as true; a missing byte reads as 0 and so as false.
            if (ProtocolUtils.StreamToByte(bytes, ref index) > 0)
                return true;
            return false;
        }

        public static Double StreamToDouble(Byte[] bytes, ref Int32 index)
        {
            Int32 bytesRead = 0;
            Int32 firstIndex = index;
            // Scans to the first zero byte. Index ends just past that byte, or at bytes.Length
            // when there is none, and bytesRead counts only the text bytes.
            while (index < bytes.Length)
            {
                if (bytes[index++] == 0)
                    break;
                bytesRead++;
            }
            String valueStr = new ASCIIEncoding().GetString(bytes, firstIndex, bytesRead);
            // en-US matches SystemDoubleToDasapString on the write side, so the decimal separator
            // is '.' whatever the current culture is.
            CultureInfo ci = new System.Globalization.CultureInfo("en-US");
            Double outValue;
            try
            {
                outValue = Double.Parse(valueStr, ci);
            }
            catch (Exception)
            {
                // Empty or non-numeric text yields NaN instead of an exception.
                outValue = Double.NaN;
            }
            return outValue;
        }

        /// <summary>
        /// Same terminator handling as StreamToDouble; a zero byte at once, or the end of the
        /// array, gives an empty string.
        /// </summary>
        public static String StreamToUtf8String(Byte[] bytes, ref Int32 index)
        {
            Int32 bytesRead = 0;
            Int32 firstIndex = index;
            while (index < bytes.Length)
            {
                if (bytes[index++] == 0)
                    break;
                bytesRead++;
            }
            return new UTF8Encoding().GetString(bytes, firstIndex, bytesRead);
        }

        public static MachineLogsetType StreamToLogset(Byte[] bytes, ref Int32 index)
        {
            // On a truncated stream the count reads as 0 and the logset is empty; names past the
            // end come back as empty strings.
            UInt16 registerCount = StreamToUInt16(bytes, ref index);
            MachineLogsetType logset = new MachineLogsetType(registerCount);
            for (Int32 regIx = 0; regIx < registerCount; regIx++)
            {
                logset.RegisterNames[regIx] = StreamToUtf8String(bytes, ref index);
            }
            return logset;
        }

        public static MachineTrendConfigType StreamToTrendConfig(Byte[] bytes, ref Int32 index)
        {
            // Reads the single string that AddToStream writes from Serialize() and hands it to the
            // constructor.
            string trendCfg = StreamToUtf8String(bytes, ref index);
            return new MachineTrendConfigType(trendCfg);
        }

        public static DateTime StreamToDateTime(Byte[] bytes, ref Int32 index)
        {
            // Unlike the other readers this has no length check, so the caller must make sure four
            // bytes remain. The OTA value uses the same byte order as StreamToUInt32 before
            // OtaUtils converts it.
            return OtaUtils.OtaDateTimeToDateTime((UInt32)Swap((bytes[index++] << 24) | (bytes[index++] << 16) | (bytes[index++] << 8) | bytes[index++], 4));
        }

        #region ToStream (to ByteStream)
        /// <summary>
        /// Chooses the typed overload from the runtime type. Null, or any type not listed here
        /// (Int64 and UInt64 among them), appends nothing.
        /// </summary>
        public static void AddToStream(List<Byte> byteList, Object data)
        {
            if (data is Byte)
            {
                Byte val = (Byte)data;
                AddToStream(byteList, val);
            }
            else if (data is Boolean)
            {
                Boolean val = (Boolean)data;
                AddToStream(byteList, val);
            }
            else if (data is DateTime)  //Boolean before DateTime
            {
                DateTime val = (DateTime)data;
                AddToStream(byteList, val);
            }
            else if (data is String)
            {
                AddToStream(byteList, data as String);
            }
            else if (data is Int32)
            {
                Int32 val = (Int32)data;
                AddToStream(byteList, val);
            }
            else if (data is UInt32)
            {
                UInt32 val = (UInt32)data;
                AddToStream(byteList, val);
            }
            else if (data is Int16)
            {
                Int16 val = (Int16)data;
                AddToStream(byteList, val);
            }
            else if (data is UInt16)
            {
                UInt16 val = (UInt16)data;
                AddToStream(byteList, val);
            }
            else if (data is Double)
            {
                Double val = (Double)data;
                AddToStream(byteList, val);
            }
            else if (data is MachineLogsetType)
            {
                MachineLogsetType val = (MachineLogsetType)data;
                AddToStream(byteList, val);
            }
            else if (data is MachineTrendConfigType)
            {
                AddToStream(byteList, data as MachineTrendConfigType);
            }
        }

        /// <summary>
        /// Swapping and then writing the high byte first puts the low byte on the wire first:
        /// 0x1234 becomes 0x3412 and is written as 0x34, 0x12, which StreamToUInt16 reads back as
        /// 0x1234.
        /// </summary>
        public static void AddToStream(List<Byte> byteList, UInt16 data)
        {
            data = (UInt16)Swap(data, 2);
            byteList.Add((Byte)(data >> 8));
            byteList.Add((Byte)data);
        }

        /// <summary>
        /// Same byte order as the UInt16 overload; the sign-extending shift does no harm because
        /// each Byte cast keeps only the low eight bits.
        /// </summary>
        public static void AddToStream(List<Byte> byteList, Int16 data)
        {
            data = (Int16)Swap(data, 2);
            byteList.Add((Byte)(data >> 8));
            byteList.Add((Byte)data);
        }

        public static void AddToStream(List<Byte> byteList, Int32 data)
        {
            // Writes the least significant byte first: 0x12345678 is swapped to 0x78563412 and
            // written as 0x78, 0x56, 0x34, 0x12.
            data = Swap(data, 4);
            byteList.Add((Byte)(data >> 24));
            byteList.Add((Byte)(data >> 16));
            byteList.Add((Byte)(data >> 8));
            byteList.Add((Byte)data);
        }

        public static void AddToStream(List<Byte> byteList, UInt32 data)
        {
            // Goes through the Int32 Swap; the casts reinterpret the bits, so values above
            // Int32.MaxValue keep their bit pattern.
            data = (UInt32)Swap((Int32)data, 4);
            byteList.Add((Byte)(data >> 24));
            byteList.Add((Byte)(data >> 16));
            byteList.Add((Byte)(data >> 8));
            byteList.Add((Byte)data);
        }

        public static void AddToStream(List<Byte> byteList, UInt64 data)
        {
            // Host byte order, the inverse of StreamToUInt64.
            Byte[] tmp = BitConverter.GetBytes(data);
            byteList.AddRange(tmp);
        }

        public static void AddToStream(List<Byte> byteList, Int64 data)
        {
            Byte[] tmp = BitConverter.GetBytes(data);
            byteList.AddRange(tmp);
        }

        public static void AddToStream(List<Byte> byteList, Byte data)
        {
            byteList.Add(data);
        }

        public static void AddToStream(List<Byte> byteList, Boolean data)
        {
            // Written as 1 or 0; StreamToBool accepts any nonzero byte as true.
            if (data)
                byteList.Add(1);
            else
                byteList.Add(0);
        }

        public static void AddToStream(List<Byte> byteList, String str)
        {
            // A zero byte follows the text, so a string holding a NUL character would be cut short
            // there when StreamToUtf8String reads it back.
            Byte[] tmp = new System.Text.UTF8Encoding().GetBytes(str);
            byteList.AddRange(tmp);
            byteList.Add(0);
        }

        public static void AddToStream(List<Byte> byteList, Double data)
        {
            // en-US text plus a zero terminator, the inverse of StreamToDouble; NaN is written as
            // the text NaN and parses back to NaN.
            String tmp = Utils.SystemDoubleToDasapString(data);
            Byte[] tmpByteArr = new ASCIIEncoding().GetBytes(tmp);
            byteList.AddRange(tmpByteArr);
            byteList.Add(0);
        }

        public static void AddToStream(List<Byte> byteList, DateTime dateTime)
        {
            // The OTA value is written in the same four-byte, low-byte-first layout as an Int32,
            // which StreamToDateTime undoes.
            Int32 otaDateTime = (Int32)OtaUtils.DateTimeToOTADateTime(dateTime);
            otaDateTime = Swap(otaDateTime, 4);
            byteList.Add((Byte)(otaDateTime >> 24));
            byteList.Add((Byte)(otaDateTime >> 16));
            byteList.Add((Byte)(otaDateTime >> 8));
            byteList.Add((Byte)otaDateTime);
        }

        public static void AddToStream(List<Byte> byteList, MachineLogsetType Logset)
        {
            // Convert.ToUInt16 throws OverflowException for more than 65535 names, because the
            // count field is 16 bits.
            UInt16 registerCount = Convert.ToUInt16(Logset.RegisterNames.Length);
            AddToStream(byteList, registerCount);
            foreach (String registerName in Logset.RegisterNames)
            {
                AddToStream(byteList, registerName);
            }
        }

        public static void AddToStream(List<Byte> byteList, MachineTrendConfigType TrendConfig)
        {
            AddToStream(byteList, TrendConfig.Serialize());
        }

        /// <summary>
        /// Swaps data into correct networktype.
        /// </summary>
        private static Int32 Swap(Int32 inData, Int32 byteLength)
        {
            // Any length other than 2 or 4 returns the input unchanged.
            Int32 outData = inData;
            if (byteLength == 2)
            {
                Byte hiByte = (Byte)(((Byte)(outData >> 8)) & 0xFF);
                // Only the low 16 bits survive: 0x00AB1234 becomes 0x3412.
                outData = ((Byte)(outData & 0xFF)) << 8;
                outData |= hiByte;
            }
            else if (byteLength == 4)
            {
                Byte hiByteBit24 = (Byte)((outData >> 24) & 0xFF);
                Byte indHiByteBit16 = (Byte)((outData >> 16) & 0xFF);
                Byte indLoByteBit16 = (Byte)((outData >> 8) & 0xFF);
                // Reverses all four bytes: 0x12345678 becomes 0x78563412.
                outData = ((Byte)(outData & 0xFF)) << 24;
                outData |= indLoByteBit16 << 16;
                outData |= indHiByteBit16 << 8;
                outData |= hiByteBit24;
            }
            return outData;
        }

        private static Int64 Swap(Int64 inData, Int32 byteLength)
        {
            // 64-bit form that also reverses all eight bytes when the length is 8; any other
            // length besides 2 and 4 leaves the value unchanged.
            Int64 outData = inData;
            if (byteLength == 2)
            {
                Byte hiByte = (Byte)(((Byte)(outData >> 8)) & 0xFF);
                outData = ((Byte)(outData & 0xFF)) << 8;
                outData |= hiByte;
            }
            else if (byteLength == 4)
            {
                Byte hiByteBit24 = (Byte)((outData >> 24) & 0xFF);
                Byte indHiByteBit16 = (Byte)((outData >> 16) & 0xFF);
                Byte indLoByteBit16 = (Byte)((outData >> 8) & 0xFF);
                outData = ((Byte)(outData & 0xFF)) << 24;
                outData |= (Int64)indLoByteBit16 << 16;
                outData |= (Int64)indHiByteBit16 << 8;
                outData |= hiByteBit24;
            }
            else if (byteLength == 8)
            {
                Byte Byte56 = (Byte)((outData >> 56) & 0xFF);
                Byte Byte48 = (Byte)((outData >> 48) & 0xFF);
                Byte Byte40 = (Byte)((outData >> 40) & 0xFF);
                Byte Byte32 = (Byte)((outData >> 32) & 0xFF);
                Byte Byte24 = (Byte)((outData >> 24) & 0xFF);
                Byte Byte16 = (Byte)((outData >> 16) & 0xFF);
                Byte Byte8 = (Byte)((outData >> 8) & 0xFF);
                outData = (Int64)((Byte)(outData & 0xFF)) << 56;
                outData |= (Int64)Byte8 << 48;
                outData |= (Int64)Byte16 << 40;
                outData |= (Int64)Byte24 << 32;
                outData |= (Int64)Byte32 << 24;
                outData |= (Int64)Byte40 << 16;
                outData |= (Int64)Byte48 << 8;
                outData |= Byte56;
            }
            return outData;
        }
        #endregion
    }
}
