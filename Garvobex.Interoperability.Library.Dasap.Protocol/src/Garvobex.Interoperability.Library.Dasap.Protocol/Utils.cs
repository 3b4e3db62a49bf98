/// <summary>
/// This is the main namespace for Dasap.ProtocolLibrary. The subnamespaces contains functionality for the different Dasap levels.
/// </summary>

using System;

using System.Net.Sockets;
using System.Security.Cryptography;
using System.Globalization;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Holds only static helpers. The private constructor keeps it from being instantiated.
    /// </summary>
    public class Utils
    {
        private Utils() { }

        //various general helper functions
        public static String SystemDoubleToDasapString(Double value)
        {
            // en-US formatting always writes '.' as the decimal separator, whatever the device
            // culture is. For example, 1.5 becomes "1.5" and never "1,5".
            CultureInfo ci = new CultureInfo("en-US");
            return value.ToString(ci);
        }

        public static Byte GetHiByte(UInt16 data)
        {
            // Example: GetHiByte(0x1234) is 0x12 and GetLowByte(0x1234) is 0x34. MakeWord(0x12,
            // 0x34) puts them back together as 0x1234.
            return (Byte)(data >> 8);
        }

        public static Byte GetLowByte(UInt16 data)
        {
            return (Byte)(data);
        }

        public static UInt16 MakeWord(Byte highByte, Byte lowByte)
        {
            return (UInt16)((highByte << 8) | lowByte);
        }

        /// <summary>
        /// Swaps first two bytes of a byte array.
        /// </summary>
        /// <param name="data">Byte array that will be swapped</param>
        /// <param name="index">Index of first byte in swap (Bytes swapped will be: data[index] with data[index+1])</param>
        public static void Swap16(Byte[] data, int index)
        {
            // If fewer than two bytes remain from index, the array is left unchanged and no error
            // is raised.
            if (data.Length - index >= 2)
            {
                var firstByte = data[index];
                data[index] = data[1 + index];
                data[1 + index] = firstByte;
            }
        }

        /// <summary>
        /// Reverses the four bytes starting at index, so [a b c d] becomes [d c b a]. If fewer than
        /// four bytes remain, the array is left unchanged.
        /// </summary>
        public static void Swap32(Byte[] data, int index)
        {
            if (data.Length - index >= 4)
            {
                Byte tmp = data[index];
                data[index] = data[3 + index];
                data[3 + index] = tmp;
                tmp = data[1 + index];
                data[1 + index] = data[2 + index];
                data[2 + index] = tmp;
            }
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and start value 0xFFFF, processed most-significant bit
        /// first, with no final XOR. If len is 0 the result is 0xFFFF. The range start..start+len
        /// must lie inside the array.
        /// </summary>
        public static UInt16 ByteRangeCrc16(Byte[] indatablock, Int32 start, Int32 len)
        {
            UInt16 calcCrc = 0xFFFF;
            for (int i = start; i < start + len; i++)
            {
                calcCrc = ByteCrc16(calcCrc, indatablock[i]);
            }
            return (UInt16)(calcCrc & 0xFFFF);
        }

        private static UInt16 ByteCrc16(UInt16 incrc, Byte data)
        {
            UInt16 crc = incrc;
            // Each new byte is XORed into the high eight bits of the register before the eight
            // shift steps.
            crc = (UInt16)((crc ^ (((UInt16)data & 0xFF) << 8)) & 0xFFFF);

            for (int i = 0; i < 8; i++)
            {
                if ((crc & 0x8000) != 0)
                {
                    crc = (UInt16)((((crc << 1) & 0xFFFF) ^ 0x1021) & 0xFFFF);
                }
                else
                {
                    crc = (UInt16)((crc << 1) & 0xFFFF);
                }
            }
            return (UInt16)(crc & 0xFFFF);
        }


    }
}
