namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Data type of a machine register value (one byte on the wire).
    /// </summary>
    public enum MachineDataType : byte
    {
        String = 0,
        Boolean = 1,
        Int32 = 2,
        UInt32 = 3,
        UInt16 = 4,
        Double = 5,
        TrendConfig = 6,
        Logset = 7,
        AnsiString = 8,
        /// <summary>
        /// These aliases share the byte of String or Int32, so they are indistinguishable on the
        /// wire.
        /// </summary>
        ASCII = String,
        CHARN = String,
        INTEGER = Int32
    }
}
