/*
 * Passes toast requests to the injected alert provider. The call is queued onto the main thread,
 * so a caller on any thread returns at once, before the toast shows.
 */
using Xamarin.Essentials;

namespace MPUP2.XamarinForms.Providers
{
    /// <summary>
    /// Shows the platform's toast on the main thread, whichever thread asks.
    /// </summary>
    public class ToastProvider : IToastProvider
    {
        private readonly IAlertProvider _AlertProvider;

        public ToastProvider(IAlertProvider alertProvider)
        {
            _AlertProvider = alertProvider;
        }

        public void ShortToast(string message)
        {
            MainThread.BeginInvokeOnMainThread(() => _AlertProvider.ShowShort(message));
        }

        public void LongToast(string message)
        {
            MainThread.BeginInvokeOnMainThread(() => _AlertProvider.ShowLong(message));
        }
    }
}
