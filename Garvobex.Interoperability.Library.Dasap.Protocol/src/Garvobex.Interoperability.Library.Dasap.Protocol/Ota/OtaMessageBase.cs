using System.Collections.Generic;
using System.Reflection;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public abstract class OtaMessageBase
    {
        /// <summary>
        /// Derived classes hide this with their own static so cached sizes are not shared between
        /// types.
        /// </summary>
        protected static ushort staticLength = 0;

        protected abstract void SetLength();

        /// <summary>
        /// Sums static property sizes by reflection on this instance; SetLength calls it once per
        /// type.
        /// </summary>
        protected virtual ushort GetThisLength()
        {
            return OtaMessageFormatter.GetSizeOfStaticPropertiesFromObject(this);
        }

        protected ushort messageLen;

        protected OtaMessageType messageType;

        public OtaMessageBase(int messageLen, OtaMessageType messageType)
        {
            this.messageLen = (ushort)messageLen;
            this.messageType = messageType;
        }

        /// <summary>
        /// Header is a 2-byte length then a 1-byte type; index advances past both.
        /// </summary>
        public OtaMessageBase(byte[] otaBytes, ref int index)
        {
            messageLen = ProtocolUtils.StreamToUInt16(otaBytes, ref index);
            messageType = (OtaMessageType)ProtocolUtils.StreamToByte(otaBytes, ref index);
        }

        /// <summary>
        /// Derived Serialize calls this first so the header precedes the payload.
        /// </summary>
        public virtual void Serialize(List<byte> byteList)
        {
            ProtocolUtils.AddToStream(byteList, messageLen);
            ProtocolUtils.AddToStream(byteList, (byte)messageType);
        }

        /// <summary>
        /// Returns the Message Type
        /// </summary>
        public OtaMessageType MessageType
        {
            get { return messageType; }
        }
        /// <summary>
        /// Returns the Message Length
        /// </summary>
        public int MessageLen
        {
            get { return messageLen; }
        }

        /// <summary>
        /// Returns the message type from the byte following the message length in the ArtIQ message
        /// </summary>
        /// <param name="byteArray">Bytes from the message</param>
        /// <returns>Message Type</returns>
        public static OtaMessageType GetMessageType(byte[] byteArray, int startIndex)
        {
            // The type byte follows the 2-byte length, hence +2; throws IndexOutOfRangeException
            // with fewer than 3 bytes from startIndex.
            return (OtaMessageType)byteArray[startIndex + 2];
        }

        /// <summary>
        /// Returns the message length (L)
        /// </summary>
        /// <param name="byteArray">Bytes from the message</param>
        /// <returns>message length</returns>
        public static ushort GetMessageLen(byte[] byteArray, int startIndex)
        {
            // Works on a copy so the caller's position is not moved.
            var tmpIndex = startIndex;
            return ProtocolUtils.StreamToUInt16(byteArray, ref tmpIndex);
        }

        /// <summary>
        /// Returns the properties on the message object (used for debug and error logs)
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var type = GetType();
            var properties = type.GetProperties();

            // Each property adds ", Name = value", with null written out literally.
            string toString = base.ToString() + " PROPERTIES:";

            foreach (PropertyInfo property in properties)
            {
                if (property.GetValue(this, null) != null)
                    toString += string.Format(", {0} = {1}", property.Name, property.GetValue(this, null));
                else
                {
                    toString += ", " + property.Name + " = null";
                }
            }
            return toString;
        }
    }
}
