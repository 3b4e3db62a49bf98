// Stand-in for AndroidX Core on the Android host: builds the host's notifications.
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public const int ForegroundServiceImmediate = 1;
        public const int PriorityHigh = 1;

        public class Style : Java.Lang.Object
        {
        }

        public class BigTextStyle : Style
        {
            /// <summary>
            /// The text is dropped here; in AndroidX, BigText sets the long text shown when the
            /// notification is expanded.
            /// </summary>
            public BigTextStyle BigText(string cs)
            {
                return this;
            }
        }

        public class Action : Java.Lang.Object
        {
            /// <summary>
            /// The icon is ignored here, while AndroidX keeps it on the action.
            /// </summary>
            private Action(int icon, string title, PendingIntent intent)
            {
                Title = title;
                ActionIntent = intent;
            }

            internal string Title { get; }

            internal PendingIntent ActionIntent { get; }

            public class Builder : Java.Lang.Object
            {
                private readonly Action _Action;

                public Builder(int icon, string title, PendingIntent intent)
                {
                    _Action = new Action(icon, title, intent);
                }

                public Action Build()
                {
                    return _Action;
                }
            }
        }

        // The console host prints title, text and actions; icons, style, priority and behaviour do not show.
        public class Builder : Java.Lang.Object
        {
            private readonly List<Notification.Action> _Actions = new List<Notification.Action>();
            private string _Title;
            private string _Text;
            private PendingIntent _ContentIntent;

            /// <summary>
            /// Context and channel id are ignored here; the AndroidX builder keeps the channel id
            /// for the notification it builds.
            /// </summary>
            public Builder(Context context, string channelId)
            {
            }

            public Builder SetContentTitle(string title)
            {
                _Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _Text = text;
                return this;
            }

            public Builder SetStyle(Style style)
            {
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                _ContentIntent = intent;
                return this;
            }

            /// <summary>
            /// Ignored here; AndroidX sets the ongoing flag on the built notification.
            /// </summary>
            public Builder SetOngoing(bool ongoing)
            {
                return this;
            }

            public Builder AddAction(Action action)
            {
                _Actions.Add(new Notification.Action(action.Title, action.ActionIntent));
                return this;
            }

            public Builder SetForegroundServiceBehavior(int behavior)
            {
                return this;
            }

            public Builder SetPriority(int pri)
            {
                return this;
            }

            public Notification Build()
            {
                return new Notification(_Title, _Text, _ContentIntent, _Actions);
            }
        }
    }

    public class NotificationManagerCompat : Java.Lang.Object
    {
        private NotificationManagerCompat()
        {
        }

        public static NotificationManagerCompat From(Context context)
        {
            return new NotificationManagerCompat();
        }

        // The host's user has not turned the app's notifications off.
        public bool AreNotificationsEnabled()
        {
            return AndroidHost.NotificationsEnabled;
        }
    }

    public static class ActivityCompat
    {
        private static readonly HashSet<string> _Denied = new HashSet<string>();

        // Android asks for the app's rationale once the user has denied the permission at a request.
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission)
        {
            lock (_Denied)
            {
                return _Denied.Contains(permission);
            }
        }

        // The host grants what the manifest declares and answers the activity on the main thread.
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            // Results come straight from CheckSelfPermission; on Android a dialog asks the user
            // and the results report what the user chose.
            var results = System.Array.ConvertAll(permissions, p => Content.ContextCompat.CheckSelfPermission(activity, p));
            lock (_Denied)
            {
                for (var i = 0; i < permissions.Length; i++)
                {
                    if (results[i] == Android.Content.PM.Permission.Denied)
                        _Denied.Add(permissions[i]);
                }
            }
            AndroidHost.Show("[permission request] " + string.Join(", ", permissions));
            activity.RunOnUiThread(() => activity.OnRequestPermissionsResult(requestCode, permissions, results));
        }
    }
}
