// Stand-in for AndroidX Core on the Android host: a permission is granted when the app's manifest declares it
// (on Android 13 the switch for the app's notifications is its POST_NOTIFICATIONS permission).
using Android.App;
using Android.Content;
using Android.Content.PM;

namespace AndroidX.Core.Content
{
    public static class ContextCompat
    {
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return AndroidHost.IsDeclared(permission) && (permission != Android.Manifest.Permission.PostNotifications || AndroidHost.NotificationsEnabled) ? Permission.Granted : Permission.Denied;
        }
    }
}
