/*
 * Implements ISettingsNavigationHelper by launching system settings screens through the Context
 * passed in at construction. Each method builds an Intent, marks it to start a new task, and
 * starts it from that Context.
 */
using Android.Content;
using Android.Net;
using MPUP2.XamarinForms.Helpers;

namespace MPUP2.XamarinForms.Droid.Helpers
{
    public class SettingsNavigationHelper : ISettingsNavigationHelper
    {
        private readonly Context _Context;

        public SettingsNavigationHelper(Context ctx)
        {
            _Context = ctx;
        }

        public void NavigateToHotspotSettings()
        {
            Intent intent = new Intent(Intent.ActionMain, null);
            intent.AddCategory(Intent.CategoryLauncher);
            // An explicit component names the tethering settings activity in the
            // com.android.settings package directly instead of resolving an action.
            ComponentName component = new ComponentName("com.android.settings", "com.android.settings.TetherSettings");
            intent.SetComponent(component);
            // NewTask lets the activity start even when the stored Context is not an Activity.
            intent.SetFlags(ActivityFlags.NewTask);
            _Context.StartActivity(intent);
        }

        public void NavigateToWifiSetting()
        {
            // Same action string as Settings.ActionWifiSettings.
            Intent intent = new Intent("android.settings.WIFI_SETTINGS");
            intent.SetFlags(ActivityFlags.NewTask);
            _Context.StartActivity(intent);
        }

        public void NavigateToBluetoothSettings()
        {
            Intent intent = new Intent("android.settings.BLUETOOTH_SETTINGS");
            intent.SetFlags(ActivityFlags.NewTask);
            _Context.StartActivity(intent);
        }
    }
}
