/*
 * Starts and stops a foreground Android service that runs IMPUPService.RunService and keeps an
 * ongoing notification showing its message counts. On Android 13 and later, Start first makes sure
 * notifications can be posted, then sends the start intent to the nested MPUPServiceRunner. Stop
 * sends the stop intent and waits for IMPUPService to leave its running states. The runner's
 * OnStartCommand switches on the intent action: start posts the foreground notification, launches
 * RunService with a new cancellation token and begins a main-looper refresh loop, while stop
 * undoes all of it. Manager and runner share no fields and meet only through the intents and the
 * IMPUPService resolved from App.ServiceProvider.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Microsoft.Extensions.DependencyInjection;
using MPUP2.XamarinForms.Localization;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.MessagingService;
using MPUP2.XamarinForms.Services.MPUPService;
using Xamarin.Essentials;
using Xamarin.Forms;
using Application = Android.App.Application;

namespace MPUP2.XamarinForms.Droid.Services.MPUPService
{
    public class MPUPServiceManager : IMPUPServiceManager
    {
        private readonly Context _Context;
        /// <summary>
        /// Both intents target MPUPServiceRunner and differ only in their action, which is what
        /// OnStartCommand switches on.
        /// </summary>
        private readonly Intent _StartServiceIntent;
        private readonly Intent _StopServiceIntent;

        public MPUPServiceManager(Context context)
        {
            _Context = context;
            _StartServiceIntent = new Intent(_Context, typeof(MPUPServiceRunner));
            _StartServiceIntent.SetAction(Constants.ActionStartMpupService);

            _StopServiceIntent = new Intent(_Context, typeof(MPUPServiceRunner));
            _StopServiceIntent.SetAction(Constants.ActionStopMpupService);
        }

        /// <summary>
        /// Returns false, without starting anything, when Android 13 or later lacks notification
        /// permission; older versions have no runtime notification permission and start directly.
        /// </summary>
        public async Task<bool> Start()
        {
            if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
            {
                var hasPermission = await CheckAndRequestNotificationPermission();

                if (!hasPermission)
                    return false;
            }

            StartService();
            
            return true;
        }

        /// <summary>
        /// Checks in order whether notifications are already enabled, whether the permission check
        /// passes, and whether a rationale should be shown. Every path after the first two returns
        /// false, so Start has to be called again after the user acts.
        /// </summary>
        private async Task<bool> CheckAndRequestNotificationPermission()
        {
            if (NotificationManagerCompat.From(Application.Context).AreNotificationsEnabled())
                return true;

            var notificationPermission = ContextCompat.CheckSelfPermission(Application.Context, "android.permission-group.NOTIFICATIONS");

            if (notificationPermission == Permission.Granted)
                return true;

            // When no rationale is due, typically on the first request or after the user chose not
            // to be asked again, the system prompt is requested. Its answer arrives in the
            // activity's permission callback, not here, hence the immediate false.
            if (!ActivityCompat.ShouldShowRequestPermissionRationale(MainActivity.Instance, Manifest.Permission.PostNotifications))
            {
                ActivityCompat.RequestPermissions(MainActivity.Instance, new[] { Manifest.Permission.PostNotifications }, 1);
                return false;
            }

            // Yes sends the user to the app's settings page; No only shows a toast.
            var result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(AppResources.NotificationDisabledTitle, AppResources.NotificationDisabledMessage, AppResources.Yes, AppResources.No);

            if (result)
            {
                OpenAppSettings();
                return false;
            }

            var toast = App.ServiceProvider.GetService<IToastProvider>();
            toast.LongToast("Please enable notifications for MPUP");

            return false;
        }

        private void OpenAppSettings()
        {
            Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
            intent.AddCategory(Intent.CategoryDefault);
            intent.SetData(Android.Net.Uri.Parse("package:" + Application.Context.PackageName));
            // NewTask is needed because the activity is started from the application context
            // rather than from an activity.
            intent.SetFlags(ActivityFlags.NewTask);
            Application.Context.StartActivity(intent);
        }

        private void StartService()
        {
            // From Android O, StartForegroundService obliges the service to call StartForeground
            // shortly afterwards, which the runner does in RegisterForegroundService when it
            // handles the start action.
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                _Context.StartForegroundService(_StartServiceIntent);
            else
                _Context.StartService(_StartServiceIntent);
        }

        /// <summary>
        /// Sends the stop intent through a plain StartService, then polls the shared service every
        /// 20 ms. The task completes only once ServiceState is neither Running nor Starting.
        /// </summary>
        public async Task Stop()
        {
            var mpupService = App.ServiceProvider.GetService<IMPUPService>();
            _Context.StartService(_StopServiceIntent);

            while (mpupService.ServiceState == MPUPServiceState.Running || mpupService.ServiceState == MPUPServiceState.Starting)
            {
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Returns true on the first running service whose class name contains "MPUPServiceRunner";
        /// this is a substring test, so any class name containing it counts.
        /// </summary>
        public static bool IsServiceRunning(Context context)
        {
            var manager = (ActivityManager)context.GetSystemService(Context.ActivityService);
            var services = manager.GetRunningServices(int.MaxValue);

            foreach (var service in from service in services where service.Service.ClassName.Contains("MPUPServiceRunner") select service)
                return true;

            return false;
        }

        /// <summary>
        /// The [Service] attribute has Xamarin.Android register this class as an Android service in
        /// the manifest.
        /// </summary>
        [Service]
        private class MPUPServiceRunner : Service
        {
            private static readonly NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();

            private IMPUPService _MpupService;
            private Handler _Handler;
            /// <summary>
            /// _Runnable reposts itself, so once started it repeats every
            /// DelayBetweenNotificationUpdate until StopService clears the handler.
            /// </summary>
            private Action _Runnable;
            /// <summary>
            /// Prevents a second start intent from launching RunService again and posting the
            /// refresh loop twice.
            /// </summary>
            private bool _IsStarted;
            private CancellationTokenSource _CancellationTokenSource;


            public override void OnCreate()
            {
                // Only resolves the shared service and prepares the handler and refresh action;
                // nothing runs until a start intent arrives. Errors are logged and rethrown.
                try
                {
                    _MpupService = App.ServiceProvider.GetService<IMPUPService>();

                    base.OnCreate();
                    _Logger.Debug("Service is created");

                    _Handler = new Handler(Looper.MainLooper);

                    _Runnable = () =>
                    {
                        var notification = CreateNotification();

                        NotificationManager nManager = (NotificationManager)GetSystemService(NotificationService);
                        // Notifying again under the foreground notification's id replaces its text
                        // with the current message counts.
                        nManager.Notify(Constants.MPUPServiceId, notification);

                        // The confirmation notification is shown while the service waits for a
                        // machine code and is cancelled in any other state; cancelling one that
                        // isn't shown has no effect.
                        if (_MpupService.ServiceState == MPUPServiceState.EnterMachineCodeWait)
                        {
                            var confirmNotification = CreateMachineConfirmationNotification();
                            nManager.Notify(Constants.MachineConfirmationNotificationId, confirmNotification);
                        }
                        else
                        {
                            nManager.Cancel(Constants.MachineConfirmationNotificationId);
                        }

                        _Handler.PostDelayed(_Runnable, Constants.DelayBetweenNotificationUpdate);
                    };
                }
                catch (System.Exception e)
                {
                    _Logger.Error(e);

                    throw;
                }
            }

            [return: GeneratedEnum]
            public override StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
            {
                // The null-conditional covers a sticky restart, where Android may pass a null
                // intent; in that case neither branch runs and only Sticky is returned.
                if (intent?.Action == Constants.ActionStartMpupService)
                {
                    if (_IsStarted)
                    {
                        _Logger.Warn("Service requested to start, but already started");
                    }
                    else
                    {
                        _CancellationTokenSource = new CancellationTokenSource();

                        _Logger.Info("Starting service");
                        RegisterForegroundService();
                        // Task.Start throws on a task that has already started, so this relies on
                        // RunService returning an unstarted task.
                        _MpupService.RunService(_CancellationTokenSource.Token).Start();
                        _Handler.PostDelayed(_Runnable, Constants.DelayBetweenNotificationUpdate);
                        _IsStarted = true;
                    }
                }
                else if (intent?.Action == Constants.ActionStopMpupService)
                {
                    // A stop without a prior start is logged, but StopService still runs.
                    if (!_IsStarted)
                    {
                        _Logger.Error("Service requested to stop, but no service is running");
                    }

                    StopService();
                }

                return StartCommandResult.Sticky;
            }

            private void RegisterForegroundService()
            {
                var notification = CreateNotification();
                StartForeground(Constants.MPUPServiceId, notification);
            }

            private PendingIntent BuildIntentToNavigateToMainActivity()
            {
                Intent intent = new Intent(this, typeof(MainActivity));
                intent.SetAction(Intent.ActionMain);
                intent.AddCategory(Intent.CategoryLauncher);
                // Android 12 and later require a mutability flag; request code 0 with an identical
                // intent yields an equivalent PendingIntent each time.
                return PendingIntent.GetActivity(Application.Context, 0, intent, PendingIntentFlags.Mutable);
            }

            private NotificationCompat.Action BuildStopAction()
            {
                // The intent points back at this service with the stop action, so tapping the
                // button lands in OnStartCommand's stop branch.
                Intent intent = new Intent(this, this.GetType());
                intent.SetAction(Constants.ActionStopMpupService);
                PendingIntent stopPendingIntent =
                    PendingIntent.GetService(this, 0, intent, PendingIntentFlags.Mutable);

                NotificationCompat.Action.Builder stopActionBuilder =
                    new NotificationCompat.Action.Builder(Resource.Mipmap.ic_stop, AppResources.Stop,
                        stopPendingIntent);
                return stopActionBuilder.Build();
            }

            public override void OnDestroy()
            {
                _Logger.Debug("MPUPService is being destroyed");
                base.OnDestroy();
            }

            public override IBinder OnBind(Intent intent)
            {
                return null;
            }

            /// <summary>
            /// Runs on every CreateNotification call, which means on each refresh; re-creating an
            /// existing channel doesn't change its importance.
            /// </summary>
            private string CreateNotificationChannel()
            {
                var notificationChannel = new NotificationChannel(Constants.NotificationChannelId, Constants.NotificationChannelName,  NotificationImportance.Low);
                NotificationManager nManager = (NotificationManager)GetSystemService(NotificationService);

                nManager.CreateNotificationChannel(notificationChannel);
                
                return notificationChannel.Id;
            }

            /// <summary>
            /// Cancels the token handed to RunService and drops the foreground and confirmation
            /// notifications, then stops the service. It also removes the pending refresh so
            /// _Runnable stops reposting, and clears _IsStarted so a later start intent works
            /// again.
            /// </summary>
            private void StopService()
            {
                _Logger.Info("Stopping service");
                _CancellationTokenSource?.Cancel();

                StopForeground(StopForegroundFlags.Remove);
                ((NotificationManager)GetSystemService(NotificationService)).Cancel(Constants.MachineConfirmationNotificationId);
                StopSelf();

                _Handler.RemoveCallbacksAndMessages(null);
                _IsStarted = false;
            }

            private Notification CreateNotification()
            {
                var channelId = "";
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    channelId = CreateNotificationChannel();
                }

                // Fills the localized ServiceRunningIn format with ReceivedMessages as argument 0
                // and SentMessages as argument 1.
                var notificationContent = string.Format(AppResources.ServiceRunningIn, _MpupService.ReceivedMessages, _MpupService.SentMessages);

                return new NotificationCompat.Builder(this, channelId)
                    .SetContentTitle("MPUP")
                    .SetStyle(new NotificationCompat.BigTextStyle().BigText(notificationContent))
                    .SetContentText(notificationContent)
                    .SetSmallIcon(Resource.Mipmap.ic_notification)
                    .SetContentIntent(BuildIntentToNavigateToMainActivity())
                    .SetOngoing(true)
                    .AddAction(BuildStopAction())
                    .SetContentIntent(BuildIntentToNavigateToMainActivity())
                    .SetOngoing(true)
                    .SetForegroundServiceBehavior(NotificationCompat.ForegroundServiceImmediate)
                    .Build();
            }

            /// <summary>
            /// Uses the channel id without creating the channel; inside _Runnable,
            /// CreateNotification always runs first and creates it. On Android O and later, the Low
            /// channel importance, not PriorityHigh, governs how this notification is shown.
            /// </summary>
            private Notification CreateMachineConfirmationNotification()
            {
                var channelId = "";
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    channelId = Constants.NotificationChannelId;
                }

                return new NotificationCompat.Builder(this, channelId)
                    .SetContentTitle("MPUP")
                    .SetContentText(AppResources.NotificationMachineConfirmation)
                    .SetSmallIcon(Resource.Mipmap.ic_notification)
                    .SetContentIntent(BuildIntentToNavigateToMainActivity())
                    .SetPriority(NotificationCompat.PriorityHigh)
                    .Build();
            }
        }
    }
}
