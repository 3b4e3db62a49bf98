namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// One value of an enumerated machine register, as it goes on the wire.
    /// </summary>
    public struct EnumerationValue
    {
        /// <summary>
        /// 16 bits, so values run from -32768 to 32767.
        /// </summary>
        public short value;
        public string Description;
    }
}
