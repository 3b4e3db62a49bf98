/*
 * Declares the MachineRegisterRequestType enum, with the default int base type.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public enum MachineRegisterRequestType
    {
    }
}
