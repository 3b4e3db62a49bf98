/*
 * Shows Android toasts on the activity that Xamarin.Essentials reports as current; the long and
 * short variants share one helper and differ only in duration.
 */
using Android.Widget;
using MPUP2.Droid.Providers;
using Xamarin.Essentials;

namespace MPUP2.XamarinForms.Providers
{
    public class AlertProvider : IAlertProvider
    {
        public AlertProvider()
        {
        }

        public void ShowLong(string message)
        {
            ShowToast(message, ToastLength.Long);
        }

        public void ShowShort(string message)
        {
            ShowToast(message, ToastLength.Short);
        }

        private void ShowToast(string message, ToastLength length)
        {
            // The null-conditional skips Show when MakeText returns null.
            Toast.MakeText(Platform.CurrentActivity, message, length)?.Show();
        }
    }
}
