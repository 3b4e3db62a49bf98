namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// One value of an enumerated register.
    /// </summary>
    public class MachineRegisterEnumDefinitionType
    {
    }
}
