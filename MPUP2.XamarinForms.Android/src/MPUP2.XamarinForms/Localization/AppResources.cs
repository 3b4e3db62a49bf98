/*
 * Holds the user-visible texts as read-only properties that return constant strings.
 * ServiceRunningIn takes the received and sent message counts as {0} and {1}. PingWaiting,
 * PingAnswered and PingNoAnswer take one value as {0}, for string.Format.
 */
namespace MPUP2.XamarinForms.Localization
{
    /// <summary>
    /// The app's texts (English).
    /// </summary>
    public static class AppResources
    {
        public static string BluetoothLostMessage => "The Bluetooth connection was lost";
        public static string NotificationDisabledTitle => "Notifications are disabled";
        public static string NotificationDisabledMessage => "MPUP shows its state in a notification. Open the settings to enable notifications?";
        public static string Yes => "Yes";
        public static string No => "No";
        public static string Stop => "Stop";
        public static string NotificationMachineConfirmation => "Enter or confirm the machine code";
        public static string ServiceRunningIn => "Received messages: {0}, sent messages: {1}";
        public static string PingWaiting => "{0}: waiting for an answer";
        public static string PingAnswered => "{0} answered";
        public static string PingNoAnswer => "{0} did not answer";
        public static string PingNoUnit => "No unit to ping";
    }
}
