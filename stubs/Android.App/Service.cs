// Stand-in for the Android host: services, created and driven by the host.
using Android.Content;
using Android.OS;

namespace Android.App
{
    public enum StartCommandResult
    {
        Sticky = 1
    }

    public enum StartCommandFlags
    {
    }

    public enum StopForegroundFlags
    {
        Remove = 1
    }

    public abstract class Service : Context
    {
        private int _ForegroundId;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public virtual void OnDestroy()
        {
        }

        public abstract IBinder OnBind(Intent intent);

        public void StartForeground(int id, Notification notification)
        {
            _ForegroundId = id;
            ((NotificationManager)GetSystemService(NotificationService)).Notify(id, notification);
        }

        /// <summary>
        /// The flags are ignored, so the foreground notification is always cancelled; Android keeps
        /// it in place when Remove is not passed.
        /// </summary>
        public void StopForeground(StopForegroundFlags flags)
        {
            ((NotificationManager)GetSystemService(NotificationService)).Cancel(_ForegroundId);
        }

        public void StopSelf()
        {
            AndroidHost.StopService(this);
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        internal ActivityManager()
        {
        }

        public System.Collections.Generic.IList<RunningServiceInfo> GetRunningServices(int maxNum)
        {
            var services = new System.Collections.Generic.List<RunningServiceInfo>();
            foreach (var type in AndroidHost.RunningServices())
            {
                services.Add(new RunningServiceInfo { Service = new ComponentName(AndroidHost.PackageName, type.FullName) });
            }
            return services;
        }

        public class RunningServiceInfo : Java.Lang.Object
        {
            public ComponentName Service { get; internal set; }
        }
    }
}
