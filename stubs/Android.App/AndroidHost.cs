// Stand-in for the Android host: the system side of the app (manifest, services, receivers, what the user sees).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace Android.App
{
    public static class AndroidHost
    {
        private static readonly XNamespace _AndroidNamespace = "http://schemas.android.com/apk/res/android";
        private static readonly Lazy<XElement> _Manifest = new Lazy<XElement>(() => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root);
        private static readonly Handler _MainHandler = new Handler(Looper.MainLooper);
        private static readonly Dictionary<Type, Service> _Services = new Dictionary<Type, Service>();
        private static readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> _Receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        private static readonly List<AlertDialog> _Dialogs = new List<AlertDialog>();
        private static readonly Dictionary<string, Java.Lang.Object> _SystemServices = new Dictionary<string, Java.Lang.Object>
        {
            { Context.ActivityService, new ActivityManager() },
            { Context.WifiService, new WifiManager() },
            { Context.ConnectivityService, new ConnectivityManager() },
            { Context.NotificationService, new NotificationManager() }
        };
        private static int _StartId;

        // The user's switch for the app's notifications in the system settings: on, unless a test turns it off.
        public static bool NotificationsEnabled { get; set; } = true;

        // Everything the host shows the user: toasts, dialogs, notifications, started activities.
        public static event Action<string> Shown;

        // Every activity intent; the launcher brings up the app's own activities.
        public static event Action<Intent> ActivityStarted;

        internal static string PackageName => _Manifest.Value.Attribute("package").Value;

        internal static PackageManager PackageManager { get; } = new PackageManager();

        // The host's user clicks the button with this text on the newest open dialog that has one; false if none has.
        public static bool Click(string buttonText)
        {
            AlertDialog dialog;
            lock (_Dialogs)
            {
                dialog = _Dialogs.LastOrDefault(d => d.HasButton(buttonText));
            }

            if (dialog == null)
                return false;

            _MainHandler.Post(() => dialog.Click(buttonText));
            return true;
        }

        // The system's broadcast: every receiver registered for the intent's action gets it on the main thread.
        public static void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> receivers;
            lock (_Receivers)
            {
                // Receivers match on the action alone here; Android also matches the filter's
                // categories and data.
                receivers = _Receivers.Where(r => r.Value.Action == intent.Action).Select(r => r.Key).ToList();
            }

            foreach (var receiver in receivers)
            {
                _MainHandler.Post(() => receiver.OnReceive(Application.Context, intent));
            }
        }

        // The system lost the network of this interface (wlan*, bt-pan*) and tells the connectivity callbacks.
        public static void NetworkLost(string interfaceName)
        {
            ((ConnectivityManager)_SystemServices[Context.ConnectivityService]).Lost(new Network(interfaceName));
        }

        internal static void Show(string text)
        {
            Console.WriteLine(text);
            Shown?.Invoke(text);
        }

        internal static string ManifestValue(string name)
        {
            return _Manifest.Value.Attribute(_AndroidNamespace + name)?.Value;
        }

        internal static bool IsDeclared(string permission)
        {
            return _Manifest.Value.Elements("uses-permission").Any(p => (string)p.Attribute(_AndroidNamespace + "name") == permission);
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            return _SystemServices.TryGetValue(name, out var service) ? service : null;
        }

        internal static void StartActivity(Intent intent)
        {
            Show("[activity] " + intent);
            ActivityStarted?.Invoke(intent);
        }

        // Creates the service once (OnCreate), then hands it each intent (OnStartCommand), on the main thread.
        internal static ComponentName StartService(Intent intent)
        {
            _MainHandler.Post(() =>
            {
                Service service;
                lock (_Services)
                {
                    _Services.TryGetValue(intent.ComponentType, out service);
                }

                if (service == null)
                {
                    service = (Service)Activator.CreateInstance(intent.ComponentType, true);
                    lock (_Services)
                    {
                        _Services[intent.ComponentType] = service;
                    }
                    service.OnCreate();
                }

                service.OnStartCommand(intent, 0, ++_StartId);
            });
            return intent.Component;
        }

        // After killing the process of a started service that returned Sticky, Android re-creates it and calls OnStartCommand with a null intent.
        // The console host cannot kill the app's process: it hands that null intent to each running service, on the main thread.
        public static void RestartStickyServices()
        {
            List<Service> services;
            lock (_Services)
            {
                services = _Services.Values.ToList();
            }
            foreach (var service in services)
            {
                _MainHandler.Post(() => service.OnStartCommand(null, 0, ++_StartId));
            }
        }

        // The stopped service takes no more intents: one sent after this creates a new instance. OnDestroy follows on the main thread.
        internal static void StopService(Service service)
        {
            lock (_Services)
            {
                if (!_Services.Remove(service.GetType()))
                    return;
            }

            _MainHandler.Post(service.OnDestroy);
        }

        internal static IList<Type> RunningServices()
        {
            lock (_Services)
            {
                return _Services.Keys.ToList();
            }
        }

        internal static void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (_Receivers)
            {
                _Receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            }
        }

        internal static void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (_Receivers)
            {
                _Receivers.RemoveAll(r => r.Key == receiver);
            }
        }

        internal static void DialogShown(AlertDialog dialog, string text)
        {
            lock (_Dialogs)
            {
                _Dialogs.Add(dialog);
            }
            Show(text);
        }

        internal static void DialogDismissed(AlertDialog dialog)
        {
            lock (_Dialogs)
            {
                _Dialogs.Remove(dialog);
            }
        }
    }
}
