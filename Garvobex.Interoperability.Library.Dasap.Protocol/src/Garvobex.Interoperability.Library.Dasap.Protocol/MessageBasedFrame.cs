namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// One part of a message sent in one datagram. All parts of a message share the sequence number.
    /// </summary>
    public class MessageBasedFrame
    {
        public ulong originatorCmId;
        public uint SequenceNumber;
        /// <summary>
        /// Runs from 0 to PartCount - 1; both are written to the wire as ushort.
        /// </summary>
        public int PartIndex;
        public int PartCount;
        public FrameDataTypeType FrameDataType;
        public CarrierType Carrier;
        public byte[] Data;
    }
}
