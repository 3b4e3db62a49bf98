using System.Threading;
using System.Threading.Tasks;

namespace MPUP2.XamarinForms.Services.MPUPService
{
    public class MPUPServiceFSM : IMPUPService
    {
        public MPUPServiceState ServiceState { get; private set; }

        public int ReceivedMessages { get; private set; }

        public int SentMessages { get; private set; }

        public Task RunService(CancellationToken token)
        {
            return new Task(() => { });
        }
    }
}
