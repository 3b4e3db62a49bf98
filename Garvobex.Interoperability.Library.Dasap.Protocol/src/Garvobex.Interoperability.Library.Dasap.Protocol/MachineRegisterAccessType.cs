/*
 * Declares register access kinds: ReadOnly is 0 and WriteOnly is 1.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    public enum MachineRegisterAccessType
    {
        ReadOnly,
        WriteOnly
    }
}
