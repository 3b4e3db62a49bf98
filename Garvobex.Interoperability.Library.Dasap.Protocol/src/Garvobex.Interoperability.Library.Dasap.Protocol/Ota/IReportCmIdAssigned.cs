namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Told when the gateway assigns this unit a CmId.
    /// </summary>
    public interface IReportCmIdAssigned
    {
        /// <summary>
        /// Receives the CmId the gateway assigned, as an unsigned 64-bit value.
        /// </summary>
        void ReportCmIdAssigned(ulong assignedCmId);
    }
}
