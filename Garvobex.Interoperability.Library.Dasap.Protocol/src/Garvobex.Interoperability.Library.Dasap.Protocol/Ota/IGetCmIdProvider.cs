namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Hands out CmIds to units by their machine serial number (gateway side).
    /// </summary>
    public interface IGetCmIdProvider
    {
        /// <summary>
        /// Maps one machine serial number to the ulong CmId used on the queues.
        /// </summary>
        ulong GetCmId(string machineSerialNumber);
    }
}
