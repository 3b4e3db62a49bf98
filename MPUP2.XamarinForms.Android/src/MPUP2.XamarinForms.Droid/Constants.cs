/*
 * Compile-time values shared across the Android layer: ids, intent action and extra-key strings,
 * notification channel details, a lock tag and a refresh interval.
 */
namespace MPUP2.XamarinForms.Droid
{
    public static class Constants
    {
        public const int MPUPServiceId                  = 1;
        public const string NotificationBroadcastAction = "NotificationBroadcastAction";
        public const string BroadcastMessageKey         = "BroadcastMessageKey";
        /// <summary>
        /// Ten seconds between notification refreshes.
        /// </summary>
        public const int DelayBetweenNotificationUpdate = 10000; // ms
        public const string ActionStartMpupService      = "StartMPUPService";
        public const string ActionStopMpupService       = "StopMPUPService";
        public const string ServiceStartedKey           = "MPUPServiceStarted"; //Has the service already started?
        public const string NotificationChannelId       = "MPUPServiceChannel";
        public const string NotificationChannelName     = "MPUP Service channel";
        public const string MulticastLock               = "MpupMulticastLock";

        public const int MachineConfirmationNotificationId = 23432135;
    }
}
