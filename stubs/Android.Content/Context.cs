// Stand-in for the Android host: a context reaches the system through the host.
using Android.App;
using Android.Content.PM;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string WifiService = "wifi";
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";

        public string PackageName => AndroidHost.PackageName;

        public PackageManager PackageManager => AndroidHost.PackageManager;

        public Context ApplicationContext => Application.Context;

        public Java.Lang.Object GetSystemService(string name)
        {
            return AndroidHost.GetSystemService(name);
        }

        public void StartActivity(Intent intent)
        {
            AndroidHost.StartActivity(intent);
        }

        public ComponentName StartForegroundService(Intent service)
        {
            return AndroidHost.StartService(service);
        }

        public ComponentName StartService(Intent service)
        {
            return AndroidHost.StartService(service);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            AndroidHost.RegisterReceiver(receiver, filter);
            // Always null here; Android returns the last sticky broadcast that matches the filter,
            // if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            AndroidHost.UnregisterReceiver(receiver);
        }
    }
}
