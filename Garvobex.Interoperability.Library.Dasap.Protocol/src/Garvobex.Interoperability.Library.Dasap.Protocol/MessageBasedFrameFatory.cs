/*
 * A sender calls CreateFrames to cut a message into parts of at most MaxDataLength bytes that
 * share one sequence number, then calls Serialize on each part. A receiver calls Deserialize on
 * each datagram, which checks the header against the received length. ExtractMessageDataFromFrames
 * just concatenates the frames as given, so the caller must pass them already complete and in
 * PartIndex order.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Splits message data into frames and joins them again.
    /// Frame: [u8 data type][u8 carrier][u64 originator CmId][u32 sequence number][u16 part index][u16 part count][u16 data length][data].
    /// </summary>
    public static class MessageBasedFrameFatory
    {
        public const int MaxFrameLength = 2048;
        /// <summary>
        /// 20 bytes in total: type 1, carrier 1, CmId 8, sequence number 4, part index 2, part
        /// count 2, data length 2.
        /// </summary>
        public const int HeaderLength = 1 + 1 + 8 + 4 + 2 + 2 + 2;
        /// <summary>
        /// 2048 − 20 = 2028 data bytes per frame.
        /// </summary>
        public const int MaxDataLength = MaxFrameLength - HeaderLength;

        public static MessageBasedFrame[] CreateFrames(uint frameSn, FrameDataTypeType frameDataType, ulong originatorCmId, CarrierType carrier, byte[] data)
        {
            // Ceiling division, with at least one part. 0 bytes give one empty frame, 2028 give 1
            // frame, 2029 give 2, and 5000 give 3, whose last part holds 5000 − 2·2028 = 944
            // bytes.
            int partCount = Math.Max(1, (data.Length + MaxDataLength - 1) / MaxDataLength);
            MessageBasedFrame[] frames = new MessageBasedFrame[partCount];
            for (int i = 0; i < partCount; i++)
            {
                int length = Math.Min(MaxDataLength, data.Length - i * MaxDataLength);
                byte[] part = new byte[length];
                Array.Copy(data, i * MaxDataLength, part, 0, length);
                frames[i] = new MessageBasedFrame { originatorCmId = originatorCmId, SequenceNumber = frameSn, PartIndex = i, PartCount = partCount, FrameDataType = frameDataType, Carrier = carrier, Data = part };
            }
            return frames;
        }

        public static byte[] Serialize(MessageBasedFrame frame)
        {
            List<byte> bytes = new List<byte>(HeaderLength + frame.Data.Length);
            ProtocolUtils.AddToStream(bytes, (byte)frame.FrameDataType);
            ProtocolUtils.AddToStream(bytes, (byte)frame.Carrier);
            ProtocolUtils.AddToStream(bytes, frame.originatorCmId);
            ProtocolUtils.AddToStream(bytes, frame.SequenceNumber);
            // These int fields go out as 16-bit values, as the header layout requires.
            ProtocolUtils.AddToStream(bytes, (ushort)frame.PartIndex);
            ProtocolUtils.AddToStream(bytes, (ushort)frame.PartCount);
            ProtocolUtils.AddToStream(bytes, (ushort)frame.Data.Length);
            bytes.AddRange(frame.Data);
            return bytes.ToArray();
        }

        public static bool Deserialize(byte[] bytes, int length, out MessageBasedFrame frame)
        {
            frame = null;
            // Rejects a null buffer or anything shorter than the 20-byte header before any field
            // is read.
            if (bytes == null || length < HeaderLength)
                return false;
            int index = 0;
            MessageBasedFrame f = new MessageBasedFrame();
            f.FrameDataType = (FrameDataTypeType)ProtocolUtils.StreamToByte(bytes, ref index);
            f.Carrier = (CarrierType)ProtocolUtils.StreamToByte(bytes, ref index);
            f.originatorCmId = ProtocolUtils.StreamToUInt64(bytes, ref index);
            f.SequenceNumber = ProtocolUtils.StreamToUInt32(bytes, ref index);
            f.PartIndex = ProtocolUtils.StreamToUInt16(bytes, ref index);
            f.PartCount = ProtocolUtils.StreamToUInt16(bytes, ref index);
            int dataLength = ProtocolUtils.StreamToUInt16(bytes, ref index);
            // A frame is accepted only if its index is below its count and the stated data length
            // equals exactly the received length minus 20. A count of 0 always fails. A 120-byte
            // datagram must state 100.
            if (f.PartIndex >= f.PartCount || dataLength != length - HeaderLength)
                return false;
            f.Data = new byte[dataLength];
            Array.Copy(bytes, HeaderLength, f.Data, 0, dataLength);
            frame = f;
            return true;
        }

        public static bool ExtractMessageDataFromFrames(MessageBasedFrame[] partsInIndexOrder, out byte[] data)
        {
            List<byte> bytes = new List<byte>();
            foreach (MessageBasedFrame frame in partsInIndexOrder)
            {
                bytes.AddRange(frame.Data);
            }
            data = bytes.ToArray();
            // Returns false when nothing was joined, for example with no frames or only empty
            // ones; data is then an empty array.
            return data.Length > 0;
        }
    }
}
