/*
 * Declares short and long toast messages shown by the platform.
 */
namespace MPUP2.XamarinForms.Providers
{
    public interface IToastProvider
    {
        void ShortToast(string message);
        void LongToast(string message);
    }
}
