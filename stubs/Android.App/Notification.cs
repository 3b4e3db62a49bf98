// Stand-in for the Android host: notifications are kept and printed; a pending intent is sent as a tap would.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public enum NotificationImportance
    {
        Low = 2
    }

    [System.Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x02000000
    }

    public class Notification : Java.Lang.Object
    {
        internal Notification(string title, string text, PendingIntent contentIntent, IList<Action> actions)
        {
            Title = title;
            Text = text;
            ContentIntent = contentIntent;
            Actions = actions.ToArray();
        }

        public string Title { get; }

        public string Text { get; }

        public PendingIntent ContentIntent { get; }

        public Action[] Actions { get; }

        public override string ToString()
        {
            return $"{Title}: {Text}" + string.Concat(Actions.Select(a => $" [{a.Title}]"));
        }

        public class Action : Java.Lang.Object
        {
            internal Action(string title, PendingIntent actionIntent)
            {
                Title = title;
                ActionIntent = actionIntent;
            }

            public string Title { get; }

            public PendingIntent ActionIntent { get; }
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// The name and importance are dropped in this stub; Android's channel keeps both and uses
        /// the importance to rank the channel's notifications.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<int, Notification> _Notifications = new Dictionary<int, Notification>();

        internal NotificationManager()
        {
        }

        // What the status bar holds now, by notification id.
        public IReadOnlyDictionary<int, Notification> Notifications
        {
            get
            {
                lock (_Notifications)
                {
                    return new Dictionary<int, Notification>(_Notifications);
                }
            }
        }

        public void Notify(int id, Notification notification)
        {
            lock (_Notifications)
            {
                _Notifications[id] = notification;
            }
            AndroidHost.Show($"[notification {id}] {notification}");
        }

        public void Cancel(int id)
        {
            bool removed;
            lock (_Notifications)
            {
                removed = _Notifications.Remove(id);
            }
            if (removed)
                AndroidHost.Show($"[notification {id}] removed");
        }

        // Channels only group notifications; the console host shows them all alike.
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private readonly Context _Context;
        private readonly Intent _Intent;
        private readonly bool _IsService;

        private PendingIntent(Context context, Intent intent, bool isService)
        {
            _Context = context;
            _Intent = intent;
            _IsService = isService;
        }

        /// <summary>
        /// The request code and flags are ignored here. On Android, the request code tells apart
        /// pending intents whose intents are equal, and an app targeting Android 12 or later that
        /// passes neither the mutable nor the immutable flag makes this throw.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(context, intent, false);
        }

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(context, intent, true);
        }

        // Sends the intent, as the user's tap on the notification or its action does.
        public void Send()
        {
            if (_IsService)
                _Context.StartService(_Intent);
            else
                _Context.StartActivity(_Intent);
        }
    }
}
