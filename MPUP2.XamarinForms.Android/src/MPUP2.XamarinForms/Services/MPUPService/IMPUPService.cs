using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvobex.Interoperability.Library.Dasap.Protocol;

namespace MPUP2.XamarinForms.Services.MPUPService
{
    public interface IMPUPService
    {
        /// <summary>
        /// Set by the running task and read from other threads.
        /// </summary>
        MPUPServiceState ServiceState { get; }
        int ReceivedMessages { get; }
        int SentMessages { get; }

        /// <summary>
        /// Returns a new task, not yet started, that runs the pickup point until the token is cancelled.
        /// </summary>
        Task RunService(CancellationToken token);

        void RequestSendingSingleCastPing(IPEndPoint target, IPAddress adapter);

        /// <summary>
        /// The units the running pickup point has heard from lately; none while it does not run.
        /// </summary>
        DasapUnitInfo[] GetUnitsInRange();
    }
}
