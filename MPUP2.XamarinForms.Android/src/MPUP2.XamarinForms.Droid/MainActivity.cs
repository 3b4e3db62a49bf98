using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Runtime;
using Android.OS;
using AndroidX.AppCompat.App;
using Xamarin.Essentials;
using MPUP2.Droid.Services.AuthService;
using MPUP2.XamarinForms.Droid.Services.NetworkManager;
using MPUP2.XamarinForms.Droid.Services.MPUPService;
using MPUP2.Droid.Providers;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.AuthService;
using MPUP2.XamarinForms.Services.Database;
using MPUP2.XamarinForms.Services.NetworkManager;
using MPUP2.XamarinForms.Services.MPUPService;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.Extensions.Logging;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms;
using MPUP2.XamarinForms.Droid.Providers;

namespace MPUP2.XamarinForms.Droid
{
    [Activity(Label = "MPUP", Theme = "@style/AppTheme.SplashScreen", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        private static readonly NLog.Logger _Logger = NLog.LogManager.GetCurrentClassLogger();
        public static MainActivity Instance;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            AppCompatDelegate.DefaultNightMode = AppCompatDelegate.ModeNightNo;
            SetTheme(Resource.Style.MainTheme);
            base.OnCreate(savedInstanceState);
            Instance = this;
#if DEBUG
            Android.Webkit.WebView.SetWebContentsDebuggingEnabled(true);
#endif
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            Xamarin.Forms.FormsMaterial.Init(this, savedInstanceState);
            LoadApplication(new App(RegisterPlatformServices));

            foreach (var r in NLog.LogManager.Configuration.LoggingRules)
            {
                r.SetLoggingLevels(Settings.Instance.LogLevel, NLog.LogLevel.Fatal);
            }
            NLog.LogManager.ReconfigExistingLoggers();

            _Logger.Info("MPUP is started");

        }

        private void RegisterPlatformServices(IServiceCollection servicecollection)
        {
            servicecollection.AddSingleton<IPathProvider, PathProvider>();
            servicecollection.AddSingleton<IDatabase, Database>();
            servicecollection.AddSingleton<ISecureStorage, MPUP2.Droid.Services.AuthService.SecureStorage>();

            servicecollection.AddScoped<INetworkManager, MPUP2.XamarinForms.Droid.Services.NetworkManager.NetworkManager>(x => new MPUP2.XamarinForms.Droid.Services.NetworkManager.NetworkManager(Android.App.Application.Context));
            servicecollection.AddSingleton<IMPUPService, MPUP2.XamarinForms.Services.MPUPService.MPUPServiceFSM>();
            servicecollection.AddSingleton<IMPUPServiceManager, MPUPServiceManager>(x => new MPUPServiceManager(Android.App.Application.Context));

            servicecollection.AddScoped<ISettingsNavigationHelper, MPUP2.XamarinForms.Droid.Helpers.SettingsNavigationHelper>(x => new MPUP2.XamarinForms.Droid.Helpers.SettingsNavigationHelper(this.ApplicationContext));
            servicecollection.AddScoped<IAlertProvider, AlertProvider>();
            servicecollection.AddScoped<MPUP2.XamarinForms.Providers.IToastProvider, MPUP2.XamarinForms.Providers.ToastProvider>();

            servicecollection.AddSingleton<IVersionNumberProvider, VersionNumberProvider>();
            servicecollection.AddSingleton<IAuthService, MPUP2.XamarinForms.Services.AuthService.AuthService>();
            servicecollection.AddSingleton<IDialogProvider, DialogProvider>();

            servicecollection.AddSingleton<Microsoft.Extensions.Logging.ILoggerProvider, NLogLogProvider>();

        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
