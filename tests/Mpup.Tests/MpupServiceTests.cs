/*
 * Tests that drive the MPUP service through IMPUPServiceManager and then poll until its state and
 * its host notifications reach what a test expects. xUnit builds a new instance for each test, so
 * the constructor stops any running service and writes the baseline Settings, and Dispose stops it
 * again afterwards. Each test starts the service, waits with TestGateway.WaitUntil on
 * Service.ServiceState and the Notifications dictionary, and checks the log text, the gateway
 * output or the notification contents. Settings.Instance and the app's service provider are shared
 * by every test, and the "App" collection keeps these tests from running in parallel with the
 * other classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Android.App;
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using MPUP2.XamarinForms;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms.Localization;
using MPUP2.XamarinForms.Services.MPUPService;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// The MPUP service of the launched app: started through the host, it runs the pickup point, shows its notifications and stops.
    /// </summary>
    [Collection("App")]
    public class MpupServiceTests : IDisposable
    {
        /// <summary>
        /// Notification id of the service's own notification, used as a key into Notifications; the
        /// start and stop helpers treat its presence or absence as part of "up" and "down".
        /// </summary>
        private const int ServiceNotification = 1;
        /// <summary>
        /// Notification id under which the request for a machine code appears.
        /// </summary>
        private const int MachineConfirmationNotification = 23432135;

        /// <summary>
        /// Shared app fixture, used here only to read the accumulated log text.
        /// </summary>
        private readonly AppFixture _App;

        /// <summary>
        /// Runs before each test: any service left running is stopped first, so the baseline
        /// settings below are written while nothing is running.
        /// </summary>
        public MpupServiceTests(AppFixture app)
        {
            _App = app;
            StopService();
            // A non-empty serial number lets the service reach Running; the tests that clear it
            // see EnterMachineCodeWait instead.
            Settings.Instance.MachineSerialNumber = "MPUP-SERVICE-TEST";
            Settings.Instance.CMID = 1000;
            Settings.Instance.ListeningPort = 4581;
            Settings.Instance.BroadcastPort = 4580;
            // No gateway by default; tests that need one set the address themselves.
            Settings.Instance.GatewayAddress = null;
        }

        /// <summary>
        /// Resolved from the service provider on every read rather than cached.
        /// </summary>
        private static IMPUPService Service => App.ServiceProvider.GetService<IMPUPService>();

        /// <summary>
        /// Host notifications keyed by id, read from the system NotificationManager each time.
        /// </summary>
        private static IReadOnlyDictionary<int, Notification> Notifications => ((NotificationManager)Application.Context.GetSystemService(Context.NotificationService)).Notifications;

        /// <summary>
        /// Stop's task must finish within 20 s, then both the Stopped state and the removal of the
        /// service notification must be seen together within 5 s.
        /// </summary>
        private static void StopService()
        {
            Assert.True(App.ServiceProvider.GetService<IMPUPServiceManager>().Stop().Wait(20000), "Stop did not return");
            Assert.True(TestGateway.WaitUntil(() => Service.ServiceState == MPUPServiceState.Stopped && !Notifications.ContainsKey(ServiceNotification), 5000), "the service did not stop");
        }

        /// <summary>
        /// The start task gets 5 s, the state 10 s and the service notification 5 s more; the state
        /// check reports the last state seen.
        /// </summary>
        private static void StartServiceUntil(MPUPServiceState state)
        {
            Assert.True(App.ServiceProvider.GetService<IMPUPServiceManager>().Start().Wait(5000));
            Assert.True(TestGateway.WaitUntil(() => Service.ServiceState == state, 10000), "state " + Service.ServiceState);
            Assert.True(TestGateway.WaitUntil(() => Notifications.ContainsKey(ServiceNotification), 5000));
        }

        /// <summary>
        /// Runs after each test, so a failing test still leaves the service stopped and the serial
        /// number empty.
        /// </summary>
        public void Dispose()
        {
            StopService();
            Settings.Instance.MachineSerialNumber = "";
        }

        [Fact]
        public void RunningPickupPointDeliversItsStartupEventToTheGateway()
        {
            // Local gateway on port 4481, the same port the address below points to.
            using var gateway = new TestGateway(4481);
            Settings.Instance.GatewayAddress = "localhost:4481";
            // Synchronization and ping intervals in milliseconds, all kept short.
            Settings.Instance.MinTimeBetweenSynchronizationMillis = 2000;
            Settings.Instance.MinTimeBetweenSynchronizationIfNewDataMillis = 500;
            Settings.Instance.PingBroadcastIntervalMillis = 1000;

            StartServiceUntil(MPUPServiceState.Running);

            // Waits up to 30 s until the gateway has printed a startup event report and the
            // service counts at least one sent message; the gateway output is the failure text.
            Assert.True(TestGateway.WaitUntil(() => gateway.Printed("OtaPutMachineEventReportRequest event=ArtiqStartupEvent") > 0 && Service.SentMessages > 0, 30000), gateway.Output);
            // The expected text is rebuilt from the current counters on every poll, so it matches
            // once the notification has caught up with them.
            Assert.True(TestGateway.WaitUntil(() => Notifications[ServiceNotification].Text == string.Format(AppResources.ServiceRunningIn, Service.ReceivedMessages, Service.SentMessages) && Service.SentMessages > 0, 15000),
                Notifications[ServiceNotification].Text);
            Assert.Equal("MPUP", Notifications[ServiceNotification].Title);
        }

        [Fact]
        public void AGatewayNameThatDoesNotResolveIsLoggedAndLeavesNoPickupPointBehind()
        {
            // A host name that cannot be resolved.
            Settings.Instance.GatewayAddress = "gateway-host:4481";
            const string Error = "The gateway address gateway-host:4481 does not resolve";
            // The log builds up across tests, so only matches beyond this count belong to this
            // test.
            var errors = Regex.Matches(_App.LogText(), Error).Count;
            // Binding a UDP socket on the listening port on every address succeeds only when no
            // other socket holds that port.
            Func<bool> portFree = () =>
            {
                try { new UdpClient(new IPEndPoint(IPAddress.Any, Settings.Instance.ListeningPort)).Dispose(); return true; }
                catch (SocketException) { return false; }
            };

            Assert.True(App.ServiceProvider.GetService<IMPUPServiceManager>().Start().Wait(5000));
            // Start itself completes; the service must then log the error and fall back to Stopped
            // without being told to stop.
            Assert.True(TestGateway.WaitUntil(() => Regex.Matches(_App.LogText(), Error).Count > errors && Service.ServiceState == MPUPServiceState.Stopped, 15000), "state " + Service.ServiceState);
            // The port is checked both after the failed start and after an explicit stop.
            Assert.True(portFree());
            StopService();
            Assert.True(portFree());
        }

        [Fact]
        public void WithoutMachineCodeTheServiceWaitsAndAsksForOne()
        {
            // An empty serial number makes the service wait for a machine code.
            Settings.Instance.MachineSerialNumber = "";

            StartServiceUntil(MPUPServiceState.EnterMachineCodeWait);
            Assert.True(TestGateway.WaitUntil(() => Notifications.ContainsKey(MachineConfirmationNotification), 15000));
            Assert.Equal(AppResources.NotificationMachineConfirmation, Notifications[MachineConfirmationNotification].Text);

            // Setting the serial number while waiting is enough for the service to reach Running
            // without a restart, and the confirmation notification must then go away.
            Settings.Instance.MachineSerialNumber = "MPUP-SERVICE-TEST";
            Assert.True(TestGateway.WaitUntil(() => Service.ServiceState == MPUPServiceState.Running, 10000));
            Assert.True(TestGateway.WaitUntil(() => !Notifications.ContainsKey(MachineConfirmationNotification), 15000));
        }

        [Fact]
        public void StopAndTheNotificationsStopActionBothStopTheService()
        {
            Settings.Instance.MachineSerialNumber = "";
            StartServiceUntil(MPUPServiceState.EnterMachineCodeWait);
            Assert.True(TestGateway.WaitUntil(() => Notifications.ContainsKey(MachineConfirmationNotification), 15000));
            StopService();
            // Stopping also removes the machine code notification.
            Assert.False(Notifications.ContainsKey(MachineConfirmationNotification));

            Settings.Instance.MachineSerialNumber = "MPUP-SERVICE-TEST";
            // Baseline count of the stop log line; each stop below must add exactly one.
            var stopped = Regex.Matches(_App.LogText(), "Pickup point stopped").Count;
            StartServiceUntil(MPUPServiceState.Running);
            StopService();
            Assert.Equal(stopped + 1, Regex.Matches(_App.LogText(), "Pickup point stopped").Count);

            StartServiceUntil(MPUPServiceState.Running);
            // Single fails unless the service notification carries exactly one action.
            var stop = Notifications[ServiceNotification].Actions.Single();
            Assert.Equal(AppResources.Stop, stop.Title);
            // Sending the action's intent stands for tapping Stop in the notification.
            stop.ActionIntent.Send();
            Assert.True(TestGateway.WaitUntil(() => Service.ServiceState == MPUPServiceState.Stopped && !Notifications.ContainsKey(ServiceNotification), 10000));
            Assert.Equal(stopped + 2, Regex.Matches(_App.LogText(), "Pickup point stopped").Count);
        }

        [Fact]
        public void StickyRestartWithANullIntentLeavesTheServiceStoppable()
        {
            Settings.Instance.MachineSerialNumber = "";
            StartServiceUntil(MPUPServiceState.EnterMachineCodeWait);
            // The host restarts its sticky services; the test passes if StopService still succeeds
            // after that.
            AndroidHost.RestartStickyServices();
            StopService();
        }

        [Fact]
        public void StartAsksForNotificationsAndReturnsFalseWhenTheyAreDisabled()
        {
            // Collects everything the host shows; the lock is there because the handler and the
            // assertions may run on different threads.
            var shown = new List<string>();
            Action<string> onShown = text => { lock (shown) shown.Add(text); };
            AndroidHost.Shown += onShown;
            AndroidHost.NotificationsEnabled = false;
            try
            {
                // First the system's request, then, once denied, the app's dialog.
                var request = App.ServiceProvider.GetService<IMPUPServiceManager>().Start();
                // The first Start must complete within 5 s with false once the system permission
                // request has been shown.
                Assert.True(request.Wait(5000) && !request.Result);
                lock (shown) Assert.Contains("[permission request] " + Android.Manifest.Permission.PostNotifications, shown);
                var start = App.ServiceProvider.GetService<IMPUPServiceManager>().Start();
                // Click is polled until a No button exists to press, which also lets the second
                // Start finish.
                Assert.True(TestGateway.WaitUntil(() => AndroidHost.Click(AppResources.No), 5000));
                Assert.True(start.Wait(5000));
                Assert.False(start.Result);
                // After the refusal a long toast asks the user to enable notifications, and the
                // service stays stopped.
                Assert.True(TestGateway.WaitUntil(() => { lock (shown) return shown.Contains("[toast Long] Please enable notifications for MPUP"); }, 5000));
                Assert.Equal(MPUPServiceState.Stopped, Service.ServiceState);
            }
            finally
            {
                // Restored in finally so that later tests run with notifications enabled and
                // without this handler attached.
                AndroidHost.NotificationsEnabled = true;
                AndroidHost.Shown -= onShown;
            }
        }
    }
}
