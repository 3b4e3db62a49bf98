/*
 * Runs the app in-process once and checks what it sets up. AppFixture points XDG_DOCUMENTS_DIR at
 * a new temporary folder, writes settings.json there, starts the launcher's Main on a background
 * thread and polls the NLog file until the start line appears. Dispose quits the main looper,
 * waits for that thread and deletes the folder. The tests reach the app's services through the
 * static App.ServiceProvider and watch the host through the static AndroidHost events Shown and
 * ActivityStarted, subscribed only while each check runs. Because the fixture and these statics
 * are shared, the tests of the App collection run one at a time against the same running app.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MPUP2.Droid.Providers;
using MPUP2.XamarinForms;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.AuthService;
using MPUP2.XamarinForms.Services.Database;
using MPUP2.XamarinForms.Services.MessagingService;
using MPUP2.XamarinForms.Services.MPUPService;
using MPUP2.XamarinForms.Services.NetworkManager;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// Starts the app once through the launcher, with its files folder in a temporary folder holding settings.json.
    /// Every test that needs the running app joins the "App" collection.
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// Runs the launcher's Main; as a background thread it cannot keep the test process alive
        /// if Main has not returned.
        /// </summary>
        private readonly Thread _Launcher;

        public AppFixture()
        {
            Folder = Directory.CreateTempSubdirectory("mpup-").FullName;
            // The app takes its files folder from this variable, so it must be set before the
            // launcher starts; PathsLieInTheAppFilesFolder relies on settings, database and logs
            // landing under Folder.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Folder);
            // Written before the start so that the app loads LogLevel Debug, which the first test
            // and the Debug line of MicrosoftLoggingReachesNLog expect.
            File.WriteAllText(Path.Combine(Folder, "settings.json"), "{ \"LogLevel\": \"Debug\" }");
            _Launcher = new Thread(() => Launcher.Program.Main(new string[0])) { IsBackground = true };
            _Launcher.Start();
            // SpinUntil gives false after 20 s without throwing and the result is ignored, so a
            // slow or failed start shows up only as failing asserts in the tests.
            SpinWait.SpinUntil(() => LogText().Contains("MPUP is started"), 20000);
        }

        public string Folder { get; }

        public string LogText()
        {
            // Gives "" until NLog has created logs/nlog.txt.
            var path = Path.Combine(Folder, "logs", "nlog.txt");
            if (!File.Exists(path))
                return "";

            // NLog still holds the file open for writing, so the read must share ReadWrite or the
            // open fails with an IOException; Delete sharing keeps the file from blocking deletion
            // while it is read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Quits the looper first so that Main can return, waits up to 5 s for it, and only then
        /// deletes the folder the app writes its log and database into.
        /// </summary>
        public void Dispose()
        {
            Android.OS.Looper.MainLooper.Quit();
            _Launcher.Join(5000);
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>
    /// xUnit creates one AppFixture for every class in the "App" collection, hands it to their
    /// constructors and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    [Collection("App")]
    public class AppStartTests
    {
        private readonly AppFixture _App;

        public AppStartTests(AppFixture app)
        {
            _App = app;
        }

        /// <summary>
        /// GetService gives null for a type that is not registered, so a missing registration
        /// surfaces as a null dereference in the test.
        /// </summary>
        private static T Get<T>() => App.ServiceProvider.GetService<T>();

        /// <summary>
        /// Collects every text the host shows while the action runs, waiting up to 5 s for until to
        /// hold. Shown can be raised on another thread, so the list is locked both on add and on
        /// read. The result is returned even when until never held, leaving the caller's asserts to
        /// fail. The handler is removed in finally so that later tests do not collect into this
        /// list.
        /// </summary>
        private static List<string> Watch(Action action, Func<List<string>, bool> until)
        {
            var shown = new List<string>();
            Action<string> onShown = text => { lock (shown) shown.Add(text); };
            AndroidHost.Shown += onShown;
            try
            {
                action();
                SpinWait.SpinUntil(() => { lock (shown) return until(shown); }, 5000);
                lock (shown) return shown.ToList();
            }
            finally
            {
                AndroidHost.Shown -= onShown;
            }
        }

        [Fact]
        public void AppStartsWithEveryRegistrationAndTheLogLevelOfSettings()
        {
            // The line has the layout "LEVEL logger message", with the logger named by the full
            // type name of the activity.
            Assert.Contains("INFO MPUP2.XamarinForms.Droid.MainActivity MPUP is started", _App.LogText());
            Assert.IsType<Xamarin.Forms.Shell>(Xamarin.Forms.Application.Current.MainPage);
            Assert.Equal(NLog.LogLevel.Debug, Settings.Instance.LogLevel);
            // Every rule enables exactly Debug to Fatal: the minimum of settings.json applies and
            // Trace stays off.
            Assert.All(NLog.LogManager.Configuration.LoggingRules, r => Assert.Equal(new[] { "Debug", "Info", "Warn", "Error", "Fatal" }, r.Levels.Select(l => l.Name)));
            // Each type must resolve to non-null; resolving a logger for the test's own type shows
            // loggers resolve for categories outside the app too.
            Assert.All(new[] { typeof(IPathProvider), typeof(IDatabase), typeof(ISecureStorage), typeof(INetworkManager), typeof(IMPUPService), typeof(IMPUPServiceManager),
                typeof(ISettingsNavigationHelper), typeof(IAlertProvider), typeof(IToastProvider), typeof(IVersionNumberProvider), typeof(IAuthService), typeof(IDialogProvider),
                typeof(IMessageService), typeof(ILogger<AppStartTests>) }, t => Assert.NotNull(App.ServiceProvider.GetService(t)));
        }

        [Fact]
        public void MissingSettingsFileGivesTheDefaults()
        {
            // The folder "absent" does not exist: Load gives the defaults instead of throwing, and
            // still takes the settings file's folder as ExecutingApplicationDirectory.
            var settings = Settings.Load(Path.Combine(_App.Folder, "absent", "settings.json"));

            Assert.Equal(NLog.LogLevel.Info, settings.LogLevel);
            Assert.False(settings.EnableBluetooth);
            Assert.Null(settings.GatewayAddress);
            Assert.Equal(4080, settings.BroadcastPort);
            Assert.Equal(Path.Combine(_App.Folder, "absent"), settings.ExecutingApplicationDirectory);
        }

        [Fact]
        public void PathsLieInTheAppFilesFolder()
        {
            var paths = Get<IPathProvider>();

            Assert.Equal(Path.Combine(_App.Folder, "settings.json"), paths.SettingsPath);
            Assert.Equal(Path.Combine(_App.Folder, "local.litedb"), paths.DatabasePath);
            Assert.Equal(Path.Combine(_App.Folder, "logs", "mergedLog.txt"), paths.MergedLogPath);
            // The file exists because the app has already logged its start line.
            Assert.True(File.Exists(paths.LogFilePath));
        }

        [Fact]
        public void VersionAndBuildComeFromTheManifest()
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml")).Root;
            var versions = Get<IVersionNumberProvider>();

            // The int cast throws ArgumentNullException when versionCode is missing, while the
            // string cast for versionName would give null.
            Assert.Equal((int)manifest.Attribute(android + "versionCode"), versions.GetBuild());
            Assert.Equal((string)manifest.Attribute(android + "versionName"), versions.GetVersion());
        }

        [Fact]
        public void ToastsAreShownByTheHost()
        {
            // The alert provider's ShowLong also ends up as a toast, so the wait is for two
            // "[toast" entries.
            var shown = Watch(() =>
            {
                Get<IAlertProvider>().ShowLong("long alert");
                Get<IToastProvider>().ShortToast("short toast");
            }, s => s.Count(t => t.StartsWith("[toast")) == 2);

            // Other host output, such as popups, is filtered out; the order shows the toasts
            // appear in the order they were called.
            Assert.Equal(new[] { "[toast Long] long alert", "[toast Short] short toast" }, shown.Where(t => t.StartsWith("[toast")));
        }

        [Fact]
        public void DialogsAnswerWithTheClickedButton()
        {
            var dialogs = Get<IDialogProvider>();

            var okCancel = dialogs.OkCancelDialog("Title", "Proceed?", "OK", "Cancel");
            // Click presses the shown button with that text; if it gives false, && skips the wait
            // and the assert fails at once instead of after 5 s.
            Assert.True(AndroidHost.Click("Cancel") && okCancel.Wait(5000));
            Assert.Equal(DialogResult.Cancel, okCancel.Result);

            var ok = dialogs.OkDialog("Title", "Done", "OK");
            Assert.True(AndroidHost.Click("OK") && ok.Wait(5000));
            Assert.Equal(DialogResult.Ok, ok.Result);

            var yesNo = dialogs.YesNoDialog("Title", "Sure?", "Yes", "No", "sure");
            // A second YesNoDialog under the same key "sure" while the first is open gives back
            // the same task, so the dialog is not shown twice.
            Assert.Same(yesNo, dialogs.YesNoDialog("Title", "Sure?", "Yes", "No", "sure"));
            Assert.Equal(new[] { "sure" }, dialogs.ShownDialogs().ToList());
            Assert.True(AndroidHost.Click("Yes") && yesNo.Wait(5000));
            Assert.Equal(DialogResult.Yes, yesNo.Result);
            // Once answered, the key leaves the list of shown dialogs.
            Assert.Empty(dialogs.ShownDialogs().ToList());
        }

        [Fact]
        public void MicrosoftLoggingReachesNLog()
        {
            // The category is the full name of the type argument, Mpup.Tests.AppStartTests, as the
            // asserts below expect.
            Get<ILogger<AppStartTests>>().LogWarning("warning through the provider");
            Get<ILogger<AppStartTests>>().LogDebug("debug through the provider"); // LogLevel Debug in settings.json
            Get<ILogger<AppStartTests>>().LogInformation("information through the provider");
            // LogCritical appears as FATAL and LogInformation as INFO: the Microsoft levels are
            // mapped onto NLog's names.
            Get<ILogger<AppStartTests>>().LogCritical("critical through the provider");
            // A factory made outside the container still writes into the same nlog.txt, under the
            // category given to CreateLogger.
            new NLogLoggerFactory().CreateLogger("Factory").LogError("error through the factory");

            var log = _App.LogText();
            Assert.Contains("WARN Mpup.Tests.AppStartTests warning through the provider", log);
            Assert.Contains("DEBUG Mpup.Tests.AppStartTests debug through the provider", log);
            Assert.Contains("INFO Mpup.Tests.AppStartTests information through the provider", log);
            Assert.Contains("FATAL Mpup.Tests.AppStartTests critical through the provider", log);
            Assert.Contains("ERROR Factory error through the factory", log);
        }

        [Fact]
        public void SecureStorageKeepsValuesInTheAppFolder()
        {
            var storage = Get<ISecureStorage>();

            storage.Store("token", "secret").Wait();
            Assert.Equal("secret", storage.Retrieve("token").Result);
            // Single fails the test if the folder holds no such file or more than one.
            Assert.Contains("secret", File.ReadAllText(Directory.GetFiles(_App.Folder, "*.xamarinessentials.json").Single()));
            storage.Remove("token");
            // Once the key is removed, Retrieve gives null.
            Assert.Null(storage.Retrieve("token").Result);
        }

        [Fact]
        public void SettingsNavigationIntentsReachTheHostWithNewTask()
        {
            // ActivityStarted must be raised before each navigation call returns, since the list
            // is checked right after the three calls without waiting.
            var intents = new List<Intent>();
            Action<Intent> onStarted = intent => intents.Add(intent);
            AndroidHost.ActivityStarted += onStarted;
            var navigation = Get<ISettingsNavigationHelper>();
            navigation.NavigateToHotspotSettings();
            navigation.NavigateToWifiSetting();
            navigation.NavigateToBluetoothSettings();
            AndroidHost.ActivityStarted -= onStarted;

            // Only the hotspot intent names a component, the tether settings of the settings app;
            // Component?.ClassName gives null for the two that have none.
            Assert.Equal(new[] { "com.android.settings.TetherSettings", null, null }, intents.Select(i => i.Component?.ClassName));
            // The hotspot intent uses ACTION_MAIN with that component, while Wi-Fi and Bluetooth
            // are reached by their settings actions alone.
            Assert.Equal(new[] { Intent.ActionMain, "android.settings.WIFI_SETTINGS", "android.settings.BLUETOOTH_SETTINGS" }, intents.Select(i => i.Action));
            // Equal, not a flag test: each intent carries NewTask and no other flag.
            Assert.All(intents, i => Assert.Equal(ActivityFlags.NewTask, i.Flags));
        }
    }
}
