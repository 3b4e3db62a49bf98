/*
 * Sets up logging and services in order: NLog loads NLog.config from the base directory, then the
 * service provider is built from logging, the message service and the platform's registrations.
 * Settings are loaded only after that, because their path comes from a platform service.
 */
using System;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.MessagingService;
using MPUP2.XamarinForms.Services.MPUPService;
using NLog;
using Xamarin.Forms;

namespace MPUP2.XamarinForms
{
    public class App : Application
    {
        public static IServiceProvider ServiceProvider { get; private set; }

        public App(Action<IServiceCollection> registerPlatformServices)
        {
            LogManager.Setup().LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "NLog.config"));

            var serviceCollection = new ServiceCollection();
            serviceCollection.AddLogging(builder => builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace)); // NLog's rules decide
            serviceCollection.AddSingleton<IMessageService, MessageService>();
            registerPlatformServices(serviceCollection);
            ServiceProvider = serviceCollection.BuildServiceProvider();

            // If the platform registers no IPathProvider, GetService returns null and this line
            // throws.
            Settings.Instance = Settings.Load(ServiceProvider.GetService<IPathProvider>().SettingsPath);

            MainPage = new Shell();
        }

        // The app's purpose is its foreground service: it starts with the app (or asks for notifications first).
        protected override void OnStart()
        {
            // The task is discarded, so an exception from Start is not observed here.
            _ = ServiceProvider.GetService<IMPUPServiceManager>().Start();
        }
    }
}
