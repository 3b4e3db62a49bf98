/*
 * Byte-sized priority levels, ordered from no priority at 0 to the highest at 4.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    public enum TransmissionPriorityType : byte
    {
        NoPriority          = 0,
        LowPriority         = 1,
        mediumPriority    = 2,
        HighPriority        = 3,
        UltraHighPriority   = 4
    }
}
