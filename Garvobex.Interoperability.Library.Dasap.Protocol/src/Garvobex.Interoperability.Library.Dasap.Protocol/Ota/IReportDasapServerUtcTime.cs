using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol.Ota
{
    /// <summary>
    /// Told the UTC time of a DASAP server.
    /// </summary>
    public interface IReportDasapServerUtcTime
    {
        /// <summary>
        /// fromServerCmId identifies the reporting server; utcTime is that server's clock.
        /// </summary>
        void ReportDasapServerUtcTime(ulong fromServerCmId, ServiceProviderType type, DateTime utcTime);
    }
}
