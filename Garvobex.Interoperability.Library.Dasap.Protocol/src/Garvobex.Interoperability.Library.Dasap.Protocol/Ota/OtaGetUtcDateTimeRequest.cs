/*
 * Header-only request whose length is the cached fixed size computed on first use.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Uni-directional
    /// </summary>
    public class OtaGetUtcDateTimeRequest : OtaMessageBase
    {
        protected static new ushort staticLength = 0;

        protected override void SetLength()
        {
            if (staticLength == 0)
            {
                staticLength = GetThisLength();
            }

            messageLen = staticLength;
        }

        /// <summary>
        /// The base length of 1 is replaced by SetLength.
        /// </summary>
        public OtaGetUtcDateTimeRequest()
            : base(1, OtaMessageType.OtaGetUtcDateTimeRequest)
        {
            SetLength();
        }

        /// <summary>
        /// Reads only the message length and type from the stream.
        /// </summary>
        public OtaGetUtcDateTimeRequest(byte[] streamData, ref int index)
            : base(streamData, ref index)
        { }
    }
}
