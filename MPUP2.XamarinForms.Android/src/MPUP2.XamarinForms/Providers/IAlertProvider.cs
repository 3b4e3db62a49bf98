/*
 * Declares long and short message alerts shown by the platform.
 */
namespace MPUP2.XamarinForms.Providers
{
    public interface IAlertProvider
    {
        void ShowLong(string message);
        void ShowShort(string message);
    }
}
