namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// What the data of a frame holds (one byte on the wire).
    /// </summary>
    public enum FrameDataTypeType : byte
    {
        /// <summary>
        /// The numbers are the byte on the wire, so existing members must keep their values.
        /// </summary>
        Dasap = 1,
        Ota = 2
    }
}
