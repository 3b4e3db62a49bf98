/*
 * Start and Stop are asynchronous, and Start yields a bool.
 */
using System.Threading.Tasks;

namespace MPUP2.XamarinForms.Services.MPUPService
{
    public interface IMPUPServiceManager
    {
        Task<bool> Start();
        Task Stop();
    }
}
