/*
 * Defines the three-byte header every message starts with: a 16-bit length, then a one-byte type.
 * Subclasses call the byte constructor first so the header is consumed before their own fields,
 * and call base Serialize first so the header is written first.
 */
using System;
using System.Collections.Generic;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Base class 
    /// </summary>
    public abstract class DasapMessageBase
    {
        public DasapMessageType MessageType { get; protected set; }

        /// <summary>
        /// Total length of this massage (including this length var).
        /// </summary>
        public UInt16 MessageLen { get; set; }

        public DasapMessageBase(UInt16 messageLen, DasapMessageType messageType)
        {
            this.MessageLen = messageLen;
            this.MessageType = messageType;
        }

        public DasapMessageBase(byte[] bytes, ref int index)
        {
            this.MessageLen = ProtocolUtils.StreamToUInt16(bytes, ref index);
            this.MessageType = (DasapMessageType)ProtocolUtils.StreamToByte(bytes, ref index);
        }

        public virtual void Serialize(List<byte> byteList)
        {
            ProtocolUtils.AddToStream(byteList, this.MessageLen);
            ProtocolUtils.AddToStream(byteList, (byte)this.MessageType);
        }

        /// <summary>
        /// Peeks at the type byte two bytes after startIndex without moving any index; fewer than
        /// three bytes from startIndex give Undefined, as with a 5-byte array and startIndex 3.
        /// </summary>
        public static DasapMessageType GetMessageType(byte[] byteArray, int startIndex)
        {
            if (byteArray == null || startIndex < 0 || startIndex > byteArray.Length - 3)
            {
                return DasapMessageType.Undefined;
            }
            return (DasapMessageType)byteArray[startIndex + 2];
        }
    }
}
