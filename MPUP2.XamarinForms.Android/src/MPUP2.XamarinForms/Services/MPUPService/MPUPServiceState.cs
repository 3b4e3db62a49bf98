/*
 * Service states; Run waits in EnterMachineCodeWait until a machine serial number is set.
 */
namespace MPUP2.XamarinForms.Services.MPUPService
{
    public enum MPUPServiceState
    {
        Stopped,
        Starting,
        Running,
        EnterMachineCodeWait
    }
}
