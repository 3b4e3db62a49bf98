/*
 * Tests for the network manager that create and remove links named wlan0 and bt-pan with the ip
 * tool, then send Wi-Fi broadcast intents through AndroidHost and watch what the manager
 * publishes. Messages subscribes a BlockingCollection to WifiStateChangeMessage and stamps each
 * message with its arrival time, and Next takes the first message that arrived at or after a given
 * moment. Shown records the host's toast and popup texts from an action until an end marker
 * appears. Each test follows the same order: build the links, send a broadcast, wait for the
 * message, check the manager's properties, and remove the links in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content;
using Microsoft.Extensions.DependencyInjection;
using MPUP2.XamarinForms;
using MPUP2.XamarinForms.Helpers;
using MPUP2.XamarinForms.Localization;
using MPUP2.XamarinForms.Providers;
using MPUP2.XamarinForms.Services.MessagingService;
using MPUP2.XamarinForms.Services.MPUPService;
using MPUP2.XamarinForms.Services.NetworkManager;
using MPUP2.XamarinForms.Services.NetworkManager.Messages;
using Xunit;

namespace Mpup.Tests
{
    /// <summary>
    /// The network manager reads the interfaces the tests give the host inside the test run's own network namespace.
    /// An ifb link, like a dummy one, carries nothing.
    /// </summary>
    [Collection("App")]
    public class NetworkTests
    {
        /// <summary>
        /// Shorthand for resolving a service from the app's provider.
        /// </summary>
        private static T Get<T>() => App.ServiceProvider.GetService<T>();

        // Changes the links of the test run's own network namespace (tests/run), never the machine's.
        private static void Ip(params string[] commands)
        {
            // Guard: Assert.All fails if any interface has a name other than lo, wlan0 or bt-pan,
            // so the commands below only run where no other links exist.
            Assert.All(System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces(), i => Assert.Contains(i.Name, new[] { "lo", "wlan0", "bt-pan" }));
            foreach (var command in commands)
            {
                // Each command runs to completion; a non-zero exit fails the test and the
                // remaining commands are not run.
                using var ip = Process.Start("ip", command);
                ip.WaitForExit();
                Assert.Equal(0, ip.ExitCode);
            }
        }

        /// <summary>
        /// The collection itself is the subscriber key; each message is stored with the UTC time at
        /// which it arrived.
        /// </summary>
        private static BlockingCollection<(DateTime At, WifiStateChangeMessage Message)> Messages()
        {
            var messages = new BlockingCollection<(DateTime, WifiStateChangeMessage)>();
            Get<IMessageService>().Subscribe<WifiStateChangeMessage>(messages, (sender, message) => messages.Add((DateTime.UtcNow, message)));
            return messages;
        }

        /// <summary>
        /// Messages stamped before after are dropped. The default after, DateTime.MinValue, accepts
        /// the first message. The timeout applies to each TryTake separately, so the total wait can
        /// be longer while older messages keep arriving.
        /// </summary>
        private static (DateTime At, WifiStateChangeMessage Message) Next(BlockingCollection<(DateTime At, WifiStateChangeMessage Message)> messages, int timeout, DateTime after = default)
        {
            while (messages.TryTake(out var message, timeout))
            {
                if (message.At >= after)
                    return message;
            }
            // Reached only when a TryTake times out with nothing left in the queue.
            throw new TimeoutException("no WifiStateChangeMessage");
        }

        // What the host shows from the action on, until it shows the given text (at most 10 s).
        private static List<string> Shown(Action action, string last)
        {
            var shown = new List<string>();
            Action<string> onShown = text => { lock (shown) shown.Add(text); };
            AndroidHost.Shown += onShown;
            // The handler is attached before the action runs, so nothing the action shows is
            // missed.
            action();
            // The SpinUntil result is ignored; if the end text never appears, the list gathered so
            // far is returned and the caller's assertion fails on it.
            SpinWait.SpinUntil(() => { lock (shown) return shown.Contains(last); }, 10000);
            AndroidHost.Shown -= onShown;
            return shown;
        }

        [Fact]
        public void WifiStatusIsPublishedTwoSecondsAfterEachWifiBroadcastAndEveryTenSeconds()
        {
            var network = Get<INetworkManager>();
            var messages = Messages();
            // Up to 11 s for one periodic message, since they come every ten seconds; its time
            // anchors the timing check at the end.
            var periodic = Next(messages, 11000);

            Ip("link add wlan0 type ifb", "addr add 10.99.0.2/24 brd + dev wlan0", "link set wlan0 up");
            try
            {
                var sent = DateTime.UtcNow;
                AndroidHost.SendBroadcast(new Intent("android.net.wifi.WIFI_STATE_CHANGED"));
                var connected = Next(messages, 3000);

                // The delay from broadcast to message must lie between 1.9 and 3 s, which is the
                // two-second delay plus some slack.
                Assert.InRange(connected.At - sent, TimeSpan.FromSeconds(1.9), TimeSpan.FromSeconds(3));
                Assert.Same(network, connected.Message.Sender);
                Assert.Equal(NetworkStatuses.WifiConnected, connected.Message.Status);
                Assert.Equal(NetworkStatuses.WifiConnected, network.Status);
                Assert.Equal(IPAddress.Parse("10.99.0.2"), network.IpAddress);
                Assert.True(network.IsWifiEnabled());
                Assert.True(network.IsWifiConnected());
                Assert.Equal(WifiModes.Station, network.Mode);
            }
            finally
            {
                // Removed in finally so that a failed assertion does not leave the link behind for
                // the other tests.
                Ip("link del wlan0");
            }

            // With wlan0 gone, a different Wi-Fi action makes the manager report NotConnected and
            // IPAddress.None.
            AndroidHost.SendBroadcast(new Intent("android.net.wifi.STATE_CHANGE"));
            Assert.Equal(NetworkStatuses.NotConnected, Next(messages, 3000).Message.Status);
            Assert.Equal(IPAddress.None, network.IpAddress);
            Assert.False(network.IsWifiEnabled());
            Assert.False(network.IsWifiConnected());

            // The next message must be the periodic one, arriving 10 s after the first periodic
            // message to within half a second.
            Assert.InRange(Next(messages, 9000).At - periodic.At, TimeSpan.FromSeconds(9.5), TimeSpan.FromSeconds(10.5));
        }

        [Fact]
        public void BluetoothModeTakesTheSecondAddressOfBtPan()
        {
            var network = Get<INetworkManager>();
            var messages = Messages();
            Settings.Instance.EnableBluetooth = true;
            Ip("link add bt-pan type ifb", "addr add 10.98.0.1/24 dev bt-pan", "addr add 10.98.0.2/24 dev bt-pan", "link set bt-pan up");
            try
            {
                var sent = DateTime.UtcNow;
                AndroidHost.SendBroadcast(new Intent("android.net.wifi.WIFI_STATE_CHANGED"));

                // Passing sent skips any periodic message that arrived before the broadcast.
                Assert.Equal(NetworkStatuses.BluetoothConnected, Next(messages, 3000, sent).Message.Status);
                Assert.Equal(IPAddress.Parse("10.98.0.2"), network.IpAddress);
                // In Bluetooth mode both Wi-Fi checks report false.
                Assert.False(network.IsWifiEnabled());
                Assert.False(network.IsWifiConnected());
            }
            finally
            {
                // Bluetooth mode is switched off before the link is deleted.
                Settings.Instance.EnableBluetooth = false;
                Ip("link del bt-pan");
            }
        }

        [Fact]
        public void LosingTheBluetoothNetworkShowsOneToastWhileTheCallbackIsRegistered()
        {
            var network = Get<INetworkManager>();
            // Unregistering first gives a known starting point; registering twice must still
            // produce only one toast per loss.
            network.UnregisterBluetoothCallback();
            network.RegisterBluetoothCallback();
            network.RegisterBluetoothCallback();

            // Losing wlan0 shows nothing and losing bt-pan shows one short toast. The trailing
            // "done" toast ends the capture, so the list proves no second Bluetooth toast came
            // before it.
            Assert.Equal(new[] { "[toast Short] " + AppResources.BluetoothLostMessage, "[toast Short] done" },
                Shown(() => { AndroidHost.NetworkLost("wlan0"); AndroidHost.NetworkLost("bt-pan"); Get<IToastProvider>().ShortToast("done"); }, "[toast Short] done"));

            // A second unregister is harmless, and afterwards a bt-pan loss shows nothing but the
            // marker toast.
            network.UnregisterBluetoothCallback();
            network.UnregisterBluetoothCallback();
            Assert.Equal(new[] { "[toast Short] done" }, Shown(() => { AndroidHost.NetworkLost("bt-pan"); Get<IToastProvider>().ShortToast("done"); }, "[toast Short] done"));
        }

        [Fact]
        public void PingPopupShowsWhetherTheUnitAnswered()
        {
            // Local gateway on UDP port 4791, the endpoint that the first ping targets.
            using var gateway = new TestGateway(4791);
            var network = Get<INetworkManager>();
            var messages = Messages();
            // The units on this machine talk over 127.0.0.1 (the pickup point binds the host name's address): it is the phone's Wi-Fi address here.
            Ip("link add wlan0 type ifb", "addr add 127.0.0.1/8 brd + dev wlan0", "link set wlan0 up");
            try
            {
                var sent = DateTime.UtcNow;
                AndroidHost.SendBroadcast(new Intent("android.net.wifi.WIFI_STATE_CHANGED"));
                Next(messages, 3000, sent);
                // The manager now reports loopback as the phone's Wi-Fi address.
                Assert.Equal(IPAddress.Loopback, network.IpAddress);
                // /proc/net/udp lists each socket's local address and port in hex; the failure
                // message names the endpoint being waited for.
                Assert.True(SpinWait.SpinUntil(() => File.ReadAllText("/proc/net/udp").Contains("0100007F:12B7"), 20000), "the gateway did not bind 127.0.0.1:4791");
                Settings.Instance.MachineSerialNumber = "MPUP-PING-TEST";
                Settings.Instance.CMID = 1000;
                Settings.Instance.ListeningPort = 4891;
                Settings.Instance.BroadcastPort = 4890;
                Settings.Instance.GatewayAddress = null;
                // Result blocks until Start completes, and the start must succeed.
                Assert.True(Get<IMPUPServiceManager>().Start().Result);
                Assert.True(SpinWait.SpinUntil(() => Get<IMPUPService>().ServiceState == MPUPServiceState.Running, 10000));
                Assert.True(SpinWait.SpinUntil(() => File.ReadAllText("/proc/net/udp").Contains("0100007F:131B"), 20000), "the pickup point did not bind 127.0.0.1:4891");

                var dialogs = Get<IDialogProvider>();
                // Only popup texts are compared: the dialog first shows that it is waiting, then
                // that the gateway answered.
                Assert.Equal(new[] { "[popup] 127.0.0.1:4791: waiting for an answer", "[popup] 127.0.0.1:4791 answered" },
                    Shown(() => dialogs.PingDialog(new IPEndPoint(IPAddress.Loopback, 4791)), "[popup] 127.0.0.1:4791 answered").Where(s => s.StartsWith("[popup]")));
                // Nothing listens on 4799. A PingDialog call without an endpoint shows "No unit to
                // ping" while the first ping is still waiting, and the "did not answer" text
                // follows after it.
                Assert.Equal(new[] { "[popup] 127.0.0.1:4799: waiting for an answer", "[popup] No unit to ping", "[popup] 127.0.0.1:4799 did not answer" },
                    Shown(() => { dialogs.PingDialog(new IPEndPoint(IPAddress.Loopback, 4799)); dialogs.PingDialog(); }, "[popup] 127.0.0.1:4799 did not answer").Where(s => s.StartsWith("[popup]")));
            }
            finally
            {
                // Clean-up in finally: stop the service, clear the serial number, then remove the
                // loopback wlan0 link.
                Assert.True(Get<IMPUPServiceManager>().Stop().Wait(20000));
                Settings.Instance.MachineSerialNumber = "";
                Ip("link del wlan0");
            }
        }
    }
}
