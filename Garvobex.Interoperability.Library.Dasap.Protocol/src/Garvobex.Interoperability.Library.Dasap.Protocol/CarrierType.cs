namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// The carrier a frame travels on (one byte on the wire).
    /// </summary>
    public enum CarrierType : byte
    {
        /// <summary>
        /// Each value is the byte written on the wire, so existing numbers must stay as they are.
        /// </summary>
        Udp = 1
    }
}
