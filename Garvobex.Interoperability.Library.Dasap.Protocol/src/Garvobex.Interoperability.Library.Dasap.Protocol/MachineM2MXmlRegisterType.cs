namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// M2M XML registers; the names are register names on the wire.
    /// </summary>
    public enum MachineM2MXmlRegisterType
    {
        /// <summary>
        /// Keep the spelling; the member name serves as the register name.
        /// </summary>
        RecieveCommand
    }
}
