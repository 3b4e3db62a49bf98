namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Event type, same values as OtaPutMachineEventDefinitionRequest.MachineEventType.
    /// </summary>
    public enum MachineEventType : byte
    {
        /// <summary>
        /// These byte values must stay equal to the request's event type field.
        /// </summary>
        Stateless = 0x00,
        State = 0x01
    }
}
