/*
 * Declares MachineTransmissionPriorityType; Undefined, value 0, is its only member.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public enum MachineTransmissionPriorityType
    {
        Undefined
    }
}
